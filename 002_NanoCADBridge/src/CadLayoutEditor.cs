/*
 * Plans and applies one rename or tab reorder of a paper layout in three stages that must run in
 * order on the same drawing. Resolve snapshots every layout and builds the expected end state.
 * Preview re-reads each layout and fails on any drift. Apply checks again, writes the change, then
 * verifies every layout against the expected state. The Resolved record carries the snapshot and
 * plan between the stages, and every failure is raised as a DomainException with a code string.
 */
using NanoCAD.Contracts; using NanoCAD.Ipc; using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class CadLayoutEditor{
/// <summary>
/// Keeps the bridge and document ids of the context but points at the given object's normalized
/// handle.
/// </summary>
static EntityRef Ref(EntityRef context,ObjectId id)=>new(context.bridge_instance_id,context.document_id,Validation.NormalizeHandle(id.Handle.ToString()));
/// <summary>
/// The same check delegate fills both callback slots of ReadLayout.
/// </summary>
static LayoutProperties Read(Layout layout,Resolved resolved,Transaction tr,Database db,Action check)=>LayoutMetadataReader.ReadLayout(layout,tr,db,id=>Ref(resolved.Context,id),check,check);
/// <summary>
/// Snapshots every layout of the drawing and plans one edit of a paper layout picked by handle and
/// expected name. A rename must not collide (ignoring case) with another layout; a tab move takes
/// the target out of the paper tab sequence and puts it back at the requested position, so the
/// paper layouts keep the orders 1..n.
/// </summary>
public static Resolved Resolve(StructureWriteArguments args,StructureEdit edit,Database db,Transaction tr,Action check){
// Only rename and property edits carry a handle and expected name, so any other edit is rejected
// before the drawing is read.
var (handle,expectedName)=edit switch{RenameLayoutEdit rename=>(rename.Handle,rename.ExpectedName),SetLayoutPropertiesEdit set=>(set.Handle,set.ExpectedName),_=>throw new DomainException("INVALID_ARGUMENT","Unsupported layout edit.")};
var context=new EntityRef(args.BridgeId,args.DocumentId,handle);var dictionary=(DBDictionary)tr.GetObject(db.LayoutDictionaryId,OpenMode.ForRead);var existing=new List<Existing>();
// Each entry must be exactly a Layout, not a subclass, owned by this dictionary and named as its
// key; otherwise the whole edit fails instead of skipping the entry.
foreach(DBDictionaryEntry entry in dictionary){check();if(tr.GetObject(entry.Value,OpenMode.ForRead) is not Layout layout||layout.GetType()!=typeof(Layout)||layout.OwnerId!=dictionary.ObjectId||layout.LayoutName!=entry.Key)throw new DomainException("UNSUPPORTED_LAYOUT","Layout dictionary has unsupported objects or inconsistent names.");
existing.Add(new(layout.ObjectId,layout.LayoutName,LayoutMetadataReader.ReadLayout(layout,tr,db,id=>Ref(context,id),check,check)));}
// Fails when the handle matches no snapshotted layout; the model layout is rejected on the next
// line.
var target=CadStructureWriter.Find(db,handle);var current=existing.SingleOrDefault(item=>item.Id==target)??throw new DomainException("LAYOUT_UNAVAILABLE","Handle must refer to an existing native paper layout.");
if(current.Properties.is_model)throw new DomainException("LAYOUT_UNAVAILABLE","Handle must refer to an existing native paper layout.");
if(current.Name!=expectedName)throw new DomainException("STRUCTURE_NAME_MISMATCH","Layout name differs from expected_name; refresh get_structure layouts.");
// Expected starts as a copy of every snapshot, so layouts the edit leaves alone must read back
// unchanged after Apply.
var expected=existing.ToDictionary(item=>item.Id,item=>item.Properties);var name=current.Name;
// The collision test skips the target itself, so changing only the letter case of its own name is
// allowed.
if(edit is RenameLayoutEdit renamed){if(existing.Any(item=>item.Id!=target&&string.Equals(item.Name,renamed.Name,StringComparison.OrdinalIgnoreCase)))throw new DomainException("LAYOUT_EXISTS","Layout name already exists; rename never overwrites it.");name=renamed.Name;}
else{var tab=((SetLayoutPropertiesEdit)edit).Properties.TabOrder;var paper=existing.Where(item=>!item.Properties.is_model).OrderBy(item=>item.Properties.tab_order).ThenBy(item=>item.Name,StringComparer.Ordinal).ToList();
if(tab>paper.Count)throw new DomainException("INVALID_ARGUMENT","tab_order is beyond the last paper layout tab.");
// Example: paper A(1), B(2), C(3) and C moved to tab 1 gives removal to [A,B], insertion at index
// 0 to [C,A,B], and new orders C=1, A=2, B=3.
paper.Remove(current);paper.Insert(tab-1,current);for(var i=0;i<paper.Count;i++)expected[paper[i].Id]=paper[i].Properties with{tab_order=i+1};}
// Records the current space and tile mode so the later stages can reject any change to the active
// space.
return new Resolved(target,dictionary.ObjectId,db.CurrentSpaceId,db.TileMode,context,edit,existing.ToArray(),expected,name);}
/// <summary>
/// Writes nothing; it compares each layout's type, owner, name and properties with the snapshot,
/// plus the active space and tile mode.
/// </summary>
public static void Preview(Resolved resolved,Transaction tr,List<DBObject> owned,Action check){foreach(var current in resolved.Existing){check();var layout=tr.GetObject(current.Id,OpenMode.ForRead) as Layout;if(layout is null||layout.GetType()!=typeof(Layout)||layout.OwnerId!=resolved.Dictionary||layout.LayoutName!=current.Name||layout.Database is null)throw new DomainException("API_EXCEPTION","Layout identity or name changed before resident editing.");LayoutCreateValidation.RequireSame(current.Properties,Read(layout,resolved,tr,layout.Database,check));if(layout.Database.CurrentSpaceId!=resolved.ActiveSpace||layout.Database.TileMode!=resolved.TileMode)throw new DomainException("API_EXCEPTION","Layout editing context changed before resident editing.");}}
public static StructureChange Apply(int index,Resolved resolved,Transaction tr,Database db,WriteJob job){
// After repeating the drift check, a rename touches only the target. A tab move opens for write
// the target and each layout whose order changes, and sets TabOrder only where it differs.
foreach(var current in resolved.Existing){job.CheckCancellation();var layout=(Layout)tr.GetObject(current.Id,OpenMode.ForRead);if(layout.OwnerId!=resolved.Dictionary||layout.LayoutName!=current.Name)throw new DomainException("API_EXCEPTION","Layout identity or name changed before apply.");LayoutCreateValidation.RequireSame(current.Properties,Read(layout,resolved,tr,db,job.CheckCancellation));}if(resolved.Edit is RenameLayoutEdit)((Layout)tr.GetObject(resolved.Target,OpenMode.ForWrite)).LayoutName=resolved.Name;else foreach(var current in resolved.Existing){var expected=resolved.Expected[current.Id];if(current.Id!=resolved.Target&&expected.tab_order==current.Properties.tab_order)continue;job.CheckCancellation();var layout=(Layout)tr.GetObject(current.Id,OpenMode.ForWrite);if(expected.tab_order!=current.Properties.tab_order)layout.TabOrder=expected.tab_order;}
// Each layout must be found in the dictionary under its final name with the same object id and
// must match Expected, so side effects on other layouts also fail the edit.
var dictionary=(DBDictionary)tr.GetObject(resolved.Dictionary,OpenMode.ForRead);foreach(var current in resolved.Existing){job.CheckCancellation();var layout=(Layout)tr.GetObject(current.Id,OpenMode.ForRead);var name=current.Id==resolved.Target?resolved.Name:current.Name;if(layout.OwnerId!=resolved.Dictionary||layout.LayoutName!=name||!dictionary.Contains(name)||dictionary.GetAt(name)!=current.Id)throw new DomainException("API_EXCEPTION","Layout name or dictionary identity differs after edit.");LayoutCreateValidation.RequireSame(resolved.Expected[current.Id],Read(layout,resolved,tr,db,job.CheckCancellation));}if(db.CurrentSpaceId!=resolved.ActiveSpace||db.TileMode!=resolved.TileMode)throw new DomainException("API_EXCEPTION","Layout edit changed the active Model/Paper space.");return new StructureChange(index,resolved.Edit.Operation,resolved.Context,"layout",resolved.Name, false);}
internal sealed record Existing(ObjectId Id,string Name,LayoutProperties Properties);
/// <summary>
/// Name is the target's final name, which stays the current name for a tab move.
/// </summary>
internal sealed record Resolved(ObjectId Target,ObjectId Dictionary,ObjectId ActiveSpace,bool TileMode,EntityRef Context,StructureEdit Edit,Existing[] Existing,Dictionary<ObjectId,LayoutProperties> Expected,string Name);
}
