/*
 * Stores a chosen set of top-level Model solids as the source objects of a new native Section's
 * settings, then checks that the stored settings and the generated root Section view kept exactly
 * that set. RequireSupportedScope runs first on a JSON snapshot and stops subset requests while
 * other visible Model solids are left unselected. Configure needs a `before` Inventory taken
 * before the Section existed, because it rejects any handle already in that inventory. Configure
 * writes all three generation modes in one transaction and returns a Plan, which Verify checks
 * after regeneration. Retained compares `before` with a later Inventory so that only the one new
 * Section differs.
 */
using System.Diagnostics.CodeAnalysis; using System.Linq.Expressions; using System.Security.Cryptography;
using System.Text.Json; using System.Text.Json.Nodes; using Multicad; using NanoCAD.Contracts;
using HostMgd.ApplicationServices; using Teigha.DatabaseServices; using Teigha.Runtime;

namespace NanoCADBridge;

internal static class SectionSourceSelection357 {
 /// <summary>
 /// Label copied into every SectionSourceSelectionRead357 that Read returns.
 /// </summary>
 internal const string Scope="stored_native_SectionSettings_source_selection_by_generation_mode; separate_from_actual_complete_projection_and_sliced_intersection_inventories";
 /// <summary>
 /// The three generation modes that Configure writes and Read reports. Configure's expected JSON
 /// must hold exactly one mode entry for each of them.
 /// </summary>
 private static readonly SectionType[] Kinds={SectionType.LiveSection,SectionType.Section2d,SectionType.Section3d};
 /// <summary>
 /// Result of Configure that Verify checks against. SourceHandles is sorted ordinally, and Sources
 /// keeps the caller's order.
 /// </summary>
 internal sealed record Plan(McObjectId SectionId,ObjectId SectionEntity,ObjectId SettingsId,JsonElement ExpectedSettings,string[] SourceHandles,McObjectId[] Sources);
 /// <summary>
 /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, so later
 /// code may use patterns such as `btr` without further null checks.
 /// </summary>
 private static void Need([DoesNotReturnIf(false)] bool value,string message,string code="MODEL_UPDATE_FAILED") { if(!value)throw new DomainException(code,message); }
 /// <summary>
 /// Gone treats null, invalid and erased ids, including ids erased through an erased owner, as
 /// absent. H turns an id's handle into the normalized handle string used as a key throughout.
 /// </summary>
 private static bool Gone(ObjectId id)=>id.IsNull||!id.IsValid||id.IsErased||id.IsEffectivelyErased; private static string H(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
 /// <summary>
 /// Reads bodies, entities and layers from the snapshot's "common" section. A body handle or layer
 /// handle missing from those lookups throws KeyNotFoundException instead of a DomainException.
 /// </summary>
 internal static void RequireSupportedScope(CreateSectionViewEdit spec,JsonElement snapshot,Action cancel){
  cancel(); var common=snapshot.GetProperty("common"); var selected=spec.SourceHandles.ToHashSet(StringComparer.Ordinal);
  var entities=common.GetProperty("entities").EnumerateArray().ToDictionary(row=>row.GetProperty("handle").GetString()!,StringComparer.Ordinal);
  var layers=common.GetProperty("layers").EnumerateArray().ToDictionary(row=>row.GetProperty("handle").GetString()!,StringComparer.Ordinal);
  // Builds diagnostic payloads that always carry the count and a SHA-256 of the serialized rows.
  // The rows are inlined only while the UTF-8 JSON is at most 2048 bytes; for example, 3000 bytes
  // gives rows=null, first=rows[0] and a truncated_reason.
  object Detail(List<object> rows){
   cancel(); var b=JsonSerializer.SerializeToUtf8Bytes(rows,Wire.Json);
   return new{count=rows.Count,sha256=Convert.ToHexString(SHA256.HashData(b)),rows=b.Length<=2048?rows:null,first=b.Length<=2048?null:rows[0],truncated_reason=b.Length<=2048?null:"full_inventory_exceeds_diagnostic_byte_slice"};}
  var remaining=new List<object>();var stored=new List<object>();
  foreach(var row in common.GetProperty("bodies").EnumerateArray()){
   cancel();var handle=row.GetProperty("handle").GetString()!;var entity=entities[handle];var layer=layers[entity.GetProperty("layer").GetString()!];
   // A body counts as displayed only if its entity is visible and its layer is neither off nor
   // frozen.
   bool included=entity.GetProperty("visible").GetBoolean()&&!layer.GetProperty("off").GetBoolean()&&!layer.GetProperty("frozen").GetBoolean();
   var cells=new{handle,projection_id=row.GetProperty("projection_id"),entity_type=entity.GetProperty("type"),visible_and_displayed=included,layer=entity.GetProperty("layer"),off=layer.GetProperty("off"),frozen=layer.GetProperty("frozen")};
   // Selected bodies are recorded whatever their visibility. Unselected bodies block the request
   // only when they are displayed.
   if(selected.Contains(handle))stored.Add(cells);else if(included)remaining.Add(cells);}
  // With bodies A, B and C, where A and B are selected and C sits on a frozen layer, `remaining`
  // is empty and the request is allowed.
  if(remaining.Count==0)return;
  throw new DomainException("SECTION_SOURCE_SELECTION_UNSUPPORTED","This native root Section path has not retained selected subsets when other visible Model solids remain. Use it only when the complete native Model solid scope is intended; this subset request is stopped before changing objects.",
   details:new{path="root_Section_view_with_unselected_visible_top_level_Model_solids",stored_native_settings_by_generation_mode=Detail(stored),remaining_visible_top_level_model_solids=Detail(remaining),native_reason="SDK root Section views derive participants from Section; actual361 view top/complex sources expanded despite exact selected settings",retained_fields="No source visibility, geometry, layer, ownership or existing view is edited; exact post-regeneration view participants remain mandatory for admitted requests"});
 }
 /// <summary>
 /// Resolves the Multicad Section to its native Section and returns a binding that the caller must
 /// dispose.
 /// </summary>
 private static SectionNativeBinding357.Binding<Section> Native(Multicad.Mc3D.Section section,DocumentState state,Transaction tx,Action cancel){
  cancel();var mc=CadDrawingViewEditState.Context(state);var db=state.Document.Database;var id=ObjectId.Null;
  // The handle must resolve to a live ObjectId that maps back to the same McObjectId in this
  // document's context, so an id from another document or a reused handle fails.
  Need(section.ID.Handle!=0&&db.TryGetObjectId(new Handle(section.ID.Handle),out id)&&!Gone(id)&&McObjectId.FromHandle(id.Handle.Value,mc.ID)==section.ID,"The Section has no exact resident native identity.","OBJECT_IDENTITY_MISMATCH");
  var binding=SectionNativeBinding357.Section(tx.GetObject(id,OpenMode.ForRead),db,cancel);var raw=binding.Value;
  try{var btr=tx.GetObject(raw.OwnerId,OpenMode.ForRead) as BlockTableRecord;
   // The owner must be a local layout record held directly by the block table, and not dependent,
   // external or overlaid. It must list the Section exactly once and map to the Section's document
   // ID.
   Need(btr is not null&&btr.IsLayout&&btr.OwnerId==db.BlockTableId&&!btr.IsDependent&&!btr.IsFromExternalReference&&!btr.IsFromOverlayReference
    &&btr.Cast<ObjectId>().Count(member=>{cancel();return member==id;})==1&&McObjectId.FromHandle(btr.Handle.Value,mc.ID)==section.DbEntity.DocumentID,
    "The native Section is not uniquely resident in its exact local layout sheet.","OBJECT_IDENTITY_MISMATCH");return binding;
  }catch{binding.Dispose();throw;}}
 /// <summary>
 /// Opens the Section's settings in the requested mode and checks the object id, that the owner
 /// lives in the same database (compared by unmanaged pointer), and that write access was really
 /// granted when ForWrite was asked for.
 /// </summary>
 private static SectionNativeBinding357.Binding<SectionSettings> Settings(Section raw,Transaction tx,OpenMode mode,Action cancel){
  cancel();var sid=raw.Settings;Need(!Gone(sid),"Native Section settings are unavailable.","SECTION_SETTINGS_UNAVAILABLE");
  var binding=SectionNativeBinding357.Settings(tx.GetObject(sid,mode),raw.Database,cancel);var settings=binding.Value;
  try{Need(settings.ObjectId==sid&&!Gone(settings.OwnerId)&&tx.GetObject(settings.OwnerId,OpenMode.ForRead).Database?.UnmanagedObject==raw.Database.UnmanagedObject,
   "Section settings must retain an exact resident local owner.","SECTION_SETTINGS_UNAVAILABLE");
   Need(mode!=OpenMode.ForWrite||settings.IsWriteEnabled,"Selected native Section settings are not actually open for writing.","SECTION_SETTINGS_UNAVAILABLE");return binding;
  }catch{binding.Dispose();throw;}}
 /// <summary>
 /// Snapshots every Section in every block table record, not only Model space, with its owner, its
 /// settings handle (null when unset) and its current settings.
 /// </summary>
 internal static JsonElement Inventory(Document document,Transaction tx,Action cancel){
  var db=document.Database;var model=(BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead);var rows=new List<object>();var budget=new ModelInventoryBudget(cancel);
  foreach(ObjectId block in model){cancel();var btr=(BlockTableRecord)tx.GetObject(block,OpenMode.ForRead);foreach(ObjectId id in btr){cancel();if(Gone(id))continue;
    var obj=tx.GetObject(id,OpenMode.ForRead);if(!SectionNativeBinding357.IsSection(obj,cancel))continue;
    using var binding=SectionNativeBinding357.Section(obj,db,cancel);var raw=binding.Value;Need(raw.ObjectId==id&&raw.OwnerId==block&&raw.Database?.UnmanagedObject==db.UnmanagedObject,"An existing Section has inconsistent native membership.","OBJECT_IDENTITY_MISMATCH");
    var row=new{section_handle=H(id),owner_handle=H(block),settings_handle=raw.Settings.IsNull?(string?)null:H(raw.Settings),current=CadSectionCutState351.Settings(raw,tx,cancel)};budget.Add(row);rows.Add(row);}}
  // Sorting by each row's serialized JSON makes the output independent of enumeration order, so
  // Retained can compare two inventories by raw text. The result then goes through a byte-size
  // check.
  var json=Wire.Element(rows.OrderBy(row=>JsonSerializer.Serialize(row,Wire.Json),StringComparer.Ordinal).ToArray());CadDrawingViewLifecycleState345.Bytes(json,cancel,8388608);return json;}
 internal static void Retained(JsonElement before,JsonElement after,string addedSection,Action cancel){
  // Handles are keyed case-insensitively. ToDictionary throws if one inventory lists the same
  // handle twice.
  var old=before.EnumerateArray().ToDictionary(row=>row.GetProperty("section_handle").GetString()!,StringComparer.OrdinalIgnoreCase);
  var now=after.EnumerateArray().ToDictionary(row=>row.GetProperty("section_handle").GetString()!,StringComparer.OrdinalIgnoreCase);
  // With two Sections before, exactly three must exist afterwards, and the extra one must be
  // addedSection.
  Need(now.Count==old.Count+1&&now.ContainsKey(addedSection),"Section settings membership changed outside the one new Section.");
  // Each old row must match byte for byte, so any change to an existing Section's owner, settings
  // handle or settings snapshot fails.
  foreach(var pair in old){cancel();Need(now.TryGetValue(pair.Key,out var value)&&pair.Value.GetRawText()==value.GetRawText(),"An existing Section's native settings or ownership changed.");}}
 internal static Plan Configure(Multicad.Mc3D.Section section,Multicad.DatabaseServices.McDocument sheet,McObjectId[] sources,JsonElement before,DocumentState state,Action cancel){
  // The transaction is committed only at the end, so any failed check disposes it without a
  // commit.
  cancel();using var tx=state.Document.Database.TransactionManager.StartTransaction();using var binding=Native(section,state,tx,cancel);var raw=binding.Value;
  var db=state.Document.Database;var mc=CadDrawingViewEditState.Context(state);
  var model=((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
  // Only a Section in this drawing's Model space, on a Model sheet with the same top document, may
  // be configured.
  Need(raw.OwnerId==model&&section.DbEntity.DocumentID==sheet.ID&&sheet.IsModel&&sheet.TopDoc.ID==mc.TopDoc.ID,"Configure only the fresh Section owned by this drawing's Model sheet.","DOCUMENT_CONTEXT_MISMATCH");
  var handle=H(raw.ObjectId);Need(before.EnumerateArray().All(row=>row.GetProperty("section_handle").GetString()!=handle),"Section source configuration cannot edit an existing Section.","OBJECT_IDENTITY_MISMATCH");
  // Both the new Section and its settings must be absent from `before`, so an existing object
  // cannot be edited through this path.
  using var sb=Settings(raw,tx,OpenMode.ForWrite,cancel);var settings=sb.Value;var settingsId=settings.ObjectId;Need(before.EnumerateArray().All(row=>row.GetProperty("settings_handle").GetString()!=H(settingsId)),"Fresh Section reused existing native settings.","OBJECT_IDENTITY_MISMATCH");
  // The same transaction is re-inventoried so that no other resident Section shares these
  // settings.
  var existing=Inventory(state.Document,tx,cancel);Need(existing.EnumerateArray().Count(row=>row.GetProperty("settings_handle").GetString()==H(settingsId))==1,"Fresh Section settings are shared by another resident Section.","OBJECT_IDENTITY_MISMATCH");
  using var ids=new ObjectIdCollection();var hs=new List<string>();var budget=new ModelInventoryBudget(cancel);
  foreach(var source in sources){cancel();ObjectId id=ObjectId.Null;Need(!source.IsNull&&source.Handle!=0&&db.TryGetObjectId(new Handle(source.Handle),out id)&&!Gone(id)
   &&McObjectId.FromHandle(id.Handle.Value,mc.ID)==source,"Selected source has no exact native drawing identity.","SOURCE_SCOPE_MISMATCH");
   // The exact type check rejects subclasses of Solid3d, and the owner check rejects solids inside
   // blocks.
   Need(tx.GetObject(id,OpenMode.ForRead) as Solid3d is {} body&&body.GetType()==typeof(Solid3d)&&body.Database==db&&body.OwnerId==model,"Select exact current top-level Model solids.","SOURCE_SCOPE_MISMATCH");
   budget.Add(H(id));ids.Add(id);hs.Add(H(id));}
  // The request is rejected when no source is given or when one source is repeated.
  Need(ids.Count>0&&ids.Cast<ObjectId>().Distinct().Count()==ids.Count,"Selected source identities are empty or repeated.","SOURCE_SCOPE_MISMATCH");
  // The expected state starts from the current settings snapshot, so every field that is not
  // changed here must read back unchanged.
  var currentWire=Wire.Element(CadSectionCutState351.Settings(raw,tx,cancel));var expectedNode=JsonNode.Parse(currentWire.GetRawText())!.AsObject();
  // Mirrors the CurrentSectionType assignment made after the loop.
  expectedNode["CurrentSectionType"]=JsonValue.Create((int)SectionType.Section2d);var modes=expectedNode["modes"]!.AsArray();
  // Clears the all-objects source flag and sets the selected-objects flag, keeping every other
  // generation flag as it was.
  foreach(var kind in Kinds){cancel();var generation=(settings.GenerationOptions(kind)&~SectionGeneration.SourceAllObjects)|SectionGeneration.SourceSelectedObjects;
   settings.SetSourceObjects(kind,ids);settings.SetGenerationOptions(kind,generation);
   // Single throws unless the snapshot has exactly one mode entry for this kind. Sources are
   // written in selection order because SameSettings sorts them before comparing.
   var mode=modes.Single(item=>item!["kind"]!.GetValue<string>()==kind.ToString())!.AsObject();mode["sources"]=JsonSerializer.SerializeToNode(hs.ToArray(),Wire.Json);mode["generation"]=generation.ToString();}
  settings.CurrentSectionType=SectionType.Section2d;
  // Reads the settings back inside the same transaction, so a mismatch stops the process before
  // the commit.
  var expected=Wire.Element(expectedNode);ExactSettings(expected,Wire.Element(CadSectionCutState351.Settings(raw,tx,cancel)),"fresh_configuration",cancel);
  // Changing source settings must not switch the Section to live sectioning or move it out of the
  // Plane state.
  Need(section.State==Multicad.Mc3D.Section.StateType.Plane&&!section.LiveSectionEnabled,"Source selection must not enable live sectioning or change the cut state.","MODEL_UPDATE_FAILED");
  // The Plan stores sorted handles and a copy of the source array.
  tx.Commit();return new(section.ID,raw.ObjectId,settingsId,expected,hs.OrderBy(value=>value,StringComparer.Ordinal).ToArray(),sources.ToArray());}
 /// <summary>
 /// viewOwner defaults to the Section's own owner when the view is expected on the same sheet.
 /// </summary>
 internal static void Verify(Plan plan,Multicad.Mc3D.Section section,Multicad.Mc3D.DrawingView view,DocumentState state,Action cancel,ObjectId? viewOwner=null){
  cancel();using var tx=state.Document.Database.TransactionManager.StartTransaction();using var binding=Native(section,state,tx,cancel);var raw=binding.Value;
  Need(section.ID==plan.SectionId&&raw.ObjectId==plan.SectionEntity&&raw.Settings==plan.SettingsId,"New native Section/settings identity changed.","OBJECT_IDENTITY_MISMATCH");
  // The settings must still equal the Plan after regeneration, not only at configuration time.
  ExactSettings(plan.ExpectedSettings,Wire.Element(CadSectionCutState351.Settings(raw,tx,cancel)),"regenerated_configuration",cancel);
  var db=state.Document.Database;var mc=CadDrawingViewEditState.Context(state);var viewId=ObjectId.Null;
  // The view must resolve through the same identity round trip, and it must not be the Section
  // itself.
  Need(!view.ID.IsNull&&view.ID!=plan.SectionId&&view.ID.Handle!=0&&db.TryGetObjectId(new Handle(view.ID.Handle),out viewId)&&!Gone(viewId)&&McObjectId.FromHandle(viewId.Handle.Value,mc.ID)==view.ID,"The selected Section view has no exact resident native identity.","OBJECT_IDENTITY_MISMATCH");
  var raw_view=tx.GetObject(viewId,OpenMode.ForRead);
  // The view must sit on the "VIEWS" layer, share the Section's top document, and be a non-slice
  // root view based on the planned Section.
  Need(raw_view.ObjectId==viewId&&raw_view.Database.UnmanagedObject==db.UnmanagedObject&&raw_view.OwnerId==(viewOwner ?? raw.OwnerId)&&raw_view is Entity view_entity&&view_entity.Layer=="VIEWS"&&view.DbEntity.DocumentID==McObjectId.FromHandle(raw_view.OwnerId.Handle.Value,mc.ID)&&view.DbEntity.Document.TopDoc.ID==section.DbEntity.Document.TopDoc.ID&&
   view.SectionID==plan.SectionId&&view.IsBasedOnSection&&view.IsRootSectionView&&!view.IsSlice,"The exact resident view does not belong to its selected Section and local sheet.","OBJECT_IDENTITY_MISMATCH");
  // `observed` comes from the Section and `actual` from the view. Only `actual` is compared with
  // the planned sources, and `observed` appears only in the diagnostics.
  var observed=DrawingViewSources356.Capture(section,cancel);var actual=DrawingViewSources356.Capture(view,cancel);
  Need(observed.native_owner_document_id==section.DbEntity.DocumentID.ToString()&&actual.native_owner_document_id==view.DbEntity.DocumentID.ToString(),"Section processing and selected view observations belong to different native sheets.","OBJECT_IDENTITY_MISMATCH");
  // Any DomainException from this check is rethrown with its original code, plus the configuration
  // digest and both source diagnostics.
  try{Need(actual.complex_sources is not null,"Selected Section view has no complete native projection participation inventory.","VIEW_SOURCE_SELECTION_UNVERIFIED");DrawingViewSources356.Exact(actual,plan.Sources,cancel);}
  catch(DomainException failure){throw new DomainException(failure.Error.code,"Native Section view did not retain the configured exact selected projection participants.",
   details:new{config=ConfigurationDiagnostic(plan.ExpectedSettings,cancel),processing_observation=new{observation="configuration_derived_processing_observation_not_selected_view_comparison",value=DrawingViewSources356.Diagnostic(CadDrawingViewEditState.Ids(plan.Sources,"Requested Section sources"),observed,cancel)},view=DrawingViewSources356.Diagnostic(CadDrawingViewEditState.Ids(plan.Sources,"Requested Section view sources"),actual,cancel)});}}
 /// <summary>
 /// Reports, for each generation mode, the stored source handles and flags. Every stored source
 /// must be live and belong to the Section's database.
 /// </summary>
 internal static SectionSourceSelectionRead357 Read(Multicad.Mc3D.Section section,DocumentState state,Transaction tx,Action cancel){
  using var sectionBinding=Native(section,state,tx,cancel);var raw=sectionBinding.Value;using var settingsBinding=Settings(raw,tx,OpenMode.ForRead,cancel);var settings=settingsBinding.Value;
  var modes=new List<SectionSourceModeRead357>();var budget=new ModelInventoryBudget(cancel);
  foreach(var kind in Kinds){cancel();using var ids=new ObjectIdCollection();settings.GetSourceObjects(kind,ids);var handles=new List<string>();
   foreach(ObjectId id in ids){cancel();Need(!Gone(id)&&tx.GetObject(id,OpenMode.ForRead).Database==raw.Database,"Stored Section source belongs to an unavailable/foreign drawing.","SECTION_SETTINGS_UNAVAILABLE");budget.Add(H(id));handles.Add(H(id));}
   var generation=settings.GenerationOptions(kind);var row=new SectionSourceModeRead357(kind.ToString(),(int)generation,generation.ToString(),handles.ToArray());budget.Add(row);modes.Add(row);}
  var read=new SectionSourceSelectionRead357(section.ID.ToString(),H(raw.ObjectId),H(settings.ObjectId),H(settings.OwnerId),settings.CurrentSectionType.ToString(),modes.ToArray(),Scope);budget.Add(read);return read;}
 private static bool SameSettings(JsonElement expected,JsonElement actual,Action cancel){
  // Parses a copy of the settings so the caller's elements are left unchanged.
  JsonElement Normalize(JsonElement value){var node=JsonNode.Parse(value.GetRawText())!.AsObject();foreach(var item in node["modes"]!.AsArray()){cancel();
    // A repeated handle, compared case-insensitively, throws MODEL_UPDATE_FAILED instead of making
    // the result false.
    var handles=item!["sources"]!.AsArray().Select(item=>item!.GetValue<string>()).ToArray();Need(handles.Distinct(StringComparer.OrdinalIgnoreCase).Count()==handles.Length,"Native Section generation sources contain repeated identities.");
    item["sources"]=JsonSerializer.SerializeToNode(handles.OrderBy(id=>id,StringComparer.Ordinal).ToArray(),Wire.Json);}return Wire.Element(node);}
  // Apart from source order, the comparison is exact raw JSON text, so any other difference in
  // value or property order counts as a mismatch.
  return Normalize(expected).GetRawText()==Normalize(actual).GetRawText();}
 private static void ExactSettings(JsonElement expected,JsonElement actual,string stage,Action cancel){if(!SameSettings(expected,actual,cancel))throw new DomainException("MODEL_UPDATE_FAILED","Fresh native Section source configuration or retained destination/appearance/settings differs.",details:new{stage,expected=ConfigurationDiagnostic(expected,cancel),actual=ConfigurationDiagnostic(actual,cancel)});}
 private static object ConfigurationDiagnostic(JsonElement value,Action cancel){
  var modes=new List<object>();foreach(var mode in value.GetProperty("modes").EnumerateArray()){cancel();var sources=mode.GetProperty("sources");var bytes=JsonSerializer.SerializeToUtf8Bytes(sources,Wire.Json);
   // Each mode always carries its source count and hash. The source array itself is inlined only
   // while its JSON is at most 512 bytes.
   modes.Add(new{kind=mode.GetProperty("kind").GetString(),generation=mode.GetProperty("generation").GetString(),count=sources.GetArrayLength(),sha256=Convert.ToHexString(SHA256.HashData(bytes)),sources=bytes.Length<=512?sources:(object?)null,truncated_reason=bytes.Length<=512?null:"full_source_array_exceeds_diagnostic_byte_slice"});}
  // The outer hash covers the whole settings value, so diagnostics stay comparable even when
  // source arrays are omitted.
  return new{handle=value.GetProperty("handle").GetString(),owner=value.GetProperty("owner").GetString(),current_source_type=value.GetProperty("CurrentSectionType"),sha256=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json))),modes};}
}
