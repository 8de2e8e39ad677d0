/*
 * Resizes the rows and columns of a resident local Table whose cells hold only plain scalar
 * values, then proves that nothing but the sizes changed. Capture validates the Table, its owner,
 * plane and cells, and snapshots the contents, row types and physical sizes into a State.
 * Preflight runs a batch of edits through the expected-size calculation without touching the
 * Table. Apply captures a State, sets heights and widths, regenerates the layout and block,
 * captures again and passes both States to Verify. Any broken rule throws a DomainException
 * through Need.
 */
using System.Text.Json; using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;internal static class CadTableIndexedSize371{static void Need(bool good,string reason,string code="UNSUPPORTED_TABLE_CONTENT",object? details=null){if(!good)throw new NanoCAD.Contracts.DomainException(code,reason,false,details);}
/// <summary>
/// Structural equality: both values are serialized with the shared wire options and the strings are
/// compared, so property order and formatting count.
/// </summary>
static bool Same(object?a,object?b)=>JsonSerializer.Serialize(a,NanoCAD.Contracts.Wire.Json)==JsonSerializer.Serialize(b,NanoCAD.Contracts.Wire.Json);
/// <summary>
/// Returns true as soon as a cell has zero or several content slots. A table with no rows or
/// columns returns false.
/// </summary>
internal static bool UsesIndexed(Table table,Action cancel){for(int r=0;r<table.Rows.Count;r++)for(int c=0;c<table.Columns.Count;c++){cancel();if(table.Cells[r,c].Contents.Count!=1)return true;}return false;}
/// <summary>
/// Sizes is the JSON of the counts, the width, the height and the per-row and per-column sizes.
/// RowRoles holds each row's type name by row index.
/// </summary>
internal sealed record State(CadTableContentsReader364.Snapshot Contents,JsonElement Sizes,string[]RowRoles);
/// <summary>
/// The Table must be exactly of type Table and live in db. Its owner must sit directly in db's
/// block table and must not be dependent or externally referenced. The Table must lie at Z 0 with a
/// Z-axis normal, and must have no fields and no persistent reactors.
/// </summary>
internal static State Capture(Table table,Database db,Transaction tr,Action cancel){cancel();Need(table.GetType()==typeof(Table)&&!table.ObjectId.IsNull&&table.ObjectId.IsValid&&!table.ObjectId.IsErased&&!table.ObjectId.IsEffectivelyErased&&table.Database?.UnmanagedObject==db.UnmanagedObject,"Indexed resizing requires the exact current resident local Table.");Need(!table.OwnerId.IsNull&&table.OwnerId.IsValid&&!table.OwnerId.IsErased&&!table.OwnerId.IsEffectivelyErased,"Native Table owner is unavailable.");DBObject o=tr.GetObject(table.OwnerId,OpenMode.ForRead);Need(o.GetType()==typeof(BlockTableRecord)&&o is BlockTableRecord owner&&owner.OwnerId==db.BlockTableId&&!owner.IsDependent&&!owner.IsFromExternalReference&&!owner.IsFromOverlayReference&&owner.Database?.UnmanagedObject==db.UnmanagedObject,"Indexed resizing requires actual ordinary local block ownership.");Need(Math.Abs(table.Position.Z)<=1e-9&&table.Normal.IsEqualTo(Vector3d.ZAxis)&&Math.Abs(table.Direction.Z)<=1e-9,"Table sizing retains its existing native WCS XY/Z0 scope.","OUT_OF_SCOPE");Need(!table.HasFields,"Table sizing retains its non-Field scalar scope.");using(ObjectIdCollection reactors=table.GetPersistentReactorIds())Need(reactors.Count==0,"Table sizing does not edit persistent root dependencies.");
// Each cell must be unmerged, unlinked and editable. Each slot must be a pure Value with no field
// or formula. A cell with no slots passes the inner loop unchecked.
for(int r=0;r<table.Rows.Count;r++)for(int c=0;c<table.Columns.Count;c++){cancel();Cell cell=table.Cells[r,c];Need(cell.IsMerged==false&&!table.IsLinked(r,c)&&table.IsContentEditable(r,c)&&table.IsFormatEditable(r,c),"Table sizing requires unmerged, unlinked and content/format-editable cells.");for(int i=0;i<cell.Contents.Count;i++){cancel();Need(table.GetContentTypes(r,c,i)==CellContentTypes.Value&&table.GetFieldId(r,c,i).IsNull&&!cell.Contents[i].HasFormula&&string.IsNullOrEmpty(table.GetFormula(r,c,i)),"Table sizing supports ordinary indexed scalar slots; Field/block/formula bindings require their sizing adapter.");}}
var raw=CadTableContentsReader364.Capture(table,tr,cancel);Need(raw.Contents.SelectMany(slots=>slots).All(CadTableContentsReader364.Ordinary),"Indexed resizing requires actual ordinary scalar storage/types/units.");
string[]roles=new string[raw.Rows];for(int r=0;r<roles.Length;r++){cancel();roles[r]=table.RowType(r).ToString();}
// Width and height must be finite and lie in (0, 1e9]. Otherwise the code is INVALID_GEOMETRY
// rather than the default.
double width=table.Width,height=table.Height;Need(double.IsFinite(width)&&double.IsFinite(height)&&width>0&&height>0&&width<=1e9&&height<=1e9,"Native Table physical sizes are unavailable or invalid.","INVALID_GEOMETRY");
return new State(raw,NanoCAD.Contracts.Wire.Element(new{raw.Rows,raw.Columns,width,height,row_heights=raw.RowHeights,column_widths=raw.ColumnWidths}),roles);}
/// <summary>
/// Each edit is evaluated against the sizes the earlier edits would produce, so a whole batch is
/// checked before any change.
/// </summary>
internal static void Preflight(Table table,IEnumerable<NanoCAD.Contracts.ResizeTableSpec>edits,Database db,Transaction tr,Action cancel){JsonElement current=Capture(table,db,tr,cancel).Sizes;foreach(var edit in edits){cancel();current=NanoCAD.Contracts.TableSizeVerification.Expected(current,edit);}}
/// <summary>
/// Omits RowHeights and ColumnWidths, which a resize is expected to change and which Verify checks
/// separately through the sizes.
/// </summary>
static object Stored(CadTableContentsReader364.Snapshot raw,CadTableContentsReader364.Slot[][]contents)=>new{raw.Identity,raw.Common,raw.Rows,raw.Columns,raw.Cells,Contents=contents,raw.CellOverrides};
static string[]Verify(State before,State after,JsonElement expectedSizes,Action cancel){cancel();NanoCAD.Contracts.TableSizeVerification.Verify(expectedSizes,after.Sizes);Need(Same(before.RowRoles,after.RowRoles)&&before.Contents.Rows==after.Contents.Rows&&before.Contents.Columns==after.Contents.Columns&&before.Contents.Contents.Length==after.Contents.Contents.Length,"Native resizing changed indexed row roles or topology.","NATIVE_TABLE_MISMATCH");
// Each old slot is kept as is. The exception is a slot that is auto-scaled both before and after
// and has overrides bit 3 clear: it takes the new scale. For example, a scale going from 1.0 to
// 0.8 with overrides 0 sets autoReflow, while with overrides 8 the old scale is kept and the
// comparison below fails.
var contents=new CadTableContentsReader364.Slot[before.Contents.Contents.Length][];bool autoReflow=false;for(int r=0;r<contents.Length;r++){cancel();var oldSlots=before.Contents.Contents[r];var newSlots=after.Contents.Contents[r];Need(oldSlots.Length==newSlots.Length,"Native resizing changed indexed slot count/order.","NATIVE_TABLE_MISMATCH");contents[r]=new CadTableContentsReader364.Slot[oldSlots.Length];for(int i=0;i<oldSlots.Length;i++){cancel();contents[r][i]=oldSlots[i];if(oldSlots[i].auto_scale&&newSlots[i].auto_scale&&(oldSlots[i].overrides&(1<<3))==0){autoReflow|=!(oldSlots[i].scale==newSlots[i].scale);contents[r][i]=oldSlots[i]with{scale=newSlots[i].scale};}}}
// The diagnostics are labelled with the part of the identity before its first colon.
object expected=Stored(before.Contents,contents),actual=Stored(after.Contents,after.Contents.Contents);if(!Same(expected,actual))throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_MISMATCH","Native resizing changed retained scalar value/type/unit/bits/order/format/overrides, cell layout, style or placement.",false,CadTableStyleCloneDiagnostics367.Capture("resize_table",before.Contents.Identity.Split(':')[0],NanoCAD.Contracts.Wire.Element(expected),NanoCAD.Contracts.Wire.Element(actual),cancel,"resident_Table_resize_retained_indexed_scalars","retained_raw_indexed_scalar_state","actual_native_indexed_scalar_state"));
// Slot i before maps to slot i after in every row. The warning is returned only when some
// generated scale actually changed.
int[][]values=before.Contents.Contents.Select(slots=>Enumerable.Range(0,slots.Length).ToArray()).ToArray();CadTableContentsMetadata364.Verify(before.Contents,after.Contents,values,cancel);return autoReflow?new[]{"TABLE_NATIVE_AUTO_SCALE_REFLOWED: Native resizing reflowed generated scale of an unoverridden automatic scalar slot; raw storage, auto mode and explicit formatting are retained."}:Array.Empty<string>();}
/// <summary>
/// The expected sizes are computed before editing. GenerateLayout and RecomputeTableBlock run
/// before the second capture so that it reads the regenerated geometry.
/// </summary>
internal static string[] Apply(Table table,NanoCAD.Contracts.ResizeTableSpec edit,Database db,Transaction tr,Action cancel){State before=Capture(table,db,tr,cancel);JsonElement expected=NanoCAD.Contracts.TableSizeVerification.Expected(before.Sizes,edit);foreach(var row in edit.Rows){cancel();table.SetRowHeight(row.Index,row.Size);}foreach(var column in edit.Columns){cancel();table.SetColumnWidth(column.Index,column.Size);}cancel();table.GenerateLayout();cancel();table.RecomputeTableBlock(true);cancel();State after=Capture(table,db,tr,cancel);return Verify(before,after,expected,cancel);}
}
