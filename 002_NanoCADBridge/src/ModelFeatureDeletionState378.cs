/*
 * Decides whether the terminal forming feature of a native part can be deleted without disturbing
 * the rest of the part, and captures what was observed as a Snapshot. Capture runs the scope
 * checks in order, then collects the feature's drivers, its dependency inventory and a storage
 * proof. Dependencies classifies every retained item's critical inputs through Critical and
 * CriticalInput, and for mirrors through MirrorSources. ExpectedDesign later derives, from that
 * Snapshot, the preserved design that should remain after the delete. Every rejection is a
 * DomainException raised through Need, and the cancel callback is invoked inside each loop so long
 * inventories can be interrupted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;
internal static partial class ModelFeatureDeletionState378
{
 internal const string CleanupScope="Actual history/driver/storage scope observed at native commit. Native auxiliary cleanup can be deferred; refresh current history before another dependent edit. Undo and rollback are not guaranteed.";
 internal sealed record Snapshot(ModelFeatureReorderState345.Snapshot Part, Multicad.McObjectId Feature,string Kind,Multicad.McObjectId RemainingLast,string[] Drivers,
  JsonElement Dependencies,string Token,ModelSketchBodyStorage364.Proof Storage,ModelFeatureProfileRetention384.Binding RetainedProfile);
 /// <summary>
 /// DoesNotReturnIf(false) tells nullable analysis that the condition held once Need returns, so a
 /// value tested as non-null in the condition is treated as non-null afterwards.
 /// </summary>
 internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code,string message){if(!ok)throw new DomainException(code,message);}
 /// <summary>
 /// Every identity comparison and every hashed or sorted list in this class uses this string form,
 /// mostly compared with OrdinalIgnoreCase.
 /// </summary>
 internal static string Key(Multicad.McObjectId id)=>id.ToString();
 /// <summary>
 /// Both the exact runtime type and a successful typed lookup must agree; subclasses do not match.
 /// The first match wins, ThicknessFeature is reported as "shell", and any other type yields null,
 /// which Capture rejects.
 /// </summary>
 private static string Kind(Multicad.McObjectId id)
 {
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.FilletFeature)&&id.GetObjectOfType<Multicad.Mc3D.FilletFeature>()!=null)return "fillet";
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.ChamferFeature)&&id.GetObjectOfType<Multicad.Mc3D.ChamferFeature>()!=null)return "chamfer";
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.ThicknessFeature)&&id.GetObjectOfType<Multicad.Mc3D.ThicknessFeature>()!=null)return "shell";
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.ExtrudeFeature)&&id.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>()!=null)return "extrusion";
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.RevolveFeature)&&id.GetObjectOfType<Multicad.Mc3D.RevolveFeature>()!=null)return "revolution";
  if(id.QueryObjectType()==typeof(Multicad.Mc3D.MirrorFeature)&&id.GetObjectOfType<Multicad.Mc3D.MirrorFeature>()!=null)return "mirror";
  return null;
 }
 /// <summary>
 /// Checks run from runtime and space, through entity, layer and body identity, to history
 /// position, ownership and dependencies. Each Need throws on the first failed condition, so later
 /// lookups can rely on the earlier ones.
 /// </summary>
 internal static Snapshot Capture(string handle,string featureId,ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action cancel)
 {
  // Only assemblies already loaded in the AppDomain are inspected; nothing is loaded here.
  var loaded=System.AppDomain.CurrentDomain.GetAssemblies().Select(v=>v.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
  Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD runtime must already be loaded.");
  Need(args.TargetSpace=="model","OUT_OF_SCOPE","Native feature deletion requires Model Space.");
  var document=ModelFeatureReorderState345.Scope(state,tx);var id=CadStructureWriter.Find(state.Document.Database,handle);
  var entity=tx.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead)as Teigha.DatabaseServices.Solid3d;
  Need(entity!=null && entity.GetType()==typeof(Teigha.DatabaseServices.Solid3d),"UNSUPPORTED_ENTITY_TYPE","Select one native part representation.");
  var layer=(Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(entity.LayerId,Teigha.DatabaseServices.OpenMode.ForRead);
  Need(!layer.IsLocked && !layer.IsDependent && !layer.IsFrozen && !layer.IsOff,"LAYER_UNAVAILABLE","The selected part layer is unavailable.");
  // The native id is rebuilt from the Teigha handle and the scoped document, and the resolved
  // solid must report that same id back.
  Multicad.Mc3D.Mc3dSolid body;var bodyId=Multicad.McObjectId.FromHandle(id.Handle.Value,document.ID);
  Need((body=bodyId.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>())!=null && body.ID==bodyId,"OBJECT_IDENTITY_MISMATCH","Select the exact current native part.");
  // The match ignores case. Two matching history entries make SingleOrDefault throw, and none
  // yields the default id, which is rejected as absent.
  var feature=ModelInventoryBudget.History(body,cancel).SingleOrDefault(v=>Key(v).Equals(featureId,StringComparison.OrdinalIgnoreCase));
  Need(!feature.IsNull,"OUT_OF_SCOPE","The selected forming feature is absent from this current part history.");
  var item=feature.GetObjectOfType<Multicad.Mc3D.HistoryItem>();var kind=Kind(feature);
  Need(!feature.IsNull && item!=null && item.ID==feature && kind!=null,"OUT_OF_SCOPE","Select a terminal Fillet, Chamfer, Shell, extrusion, revolution or feature Mirror; profile-consuming deletion requires exact retained-profile release scope.");
  // The feature id is passed to the reorder capture only for a mirror whose status reads
  // "NeedUpdate"; in every other case Null is passed.
  var mirrorTarget=kind=="mirror" && item.Status.ToString()=="NeedUpdate"?feature:Multicad.McObjectId.Null;
  var before=ModelFeatureReorderState345.Capture(body,id,args,state,tx,cancel,true,mirrorTarget,true);
  Need(before.Contents.Contains(feature) && ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel)==id,"OBJECT_IDENTITY_MISMATCH","Select the unique current representation and exact current history feature.");
  // More than one feature is needed, so a base always remains. The feature must be last in the
  // captured list, the body's last part item and the views' last model item, and the part must
  // have no drawing-view followers.
  Need(before.Features.Length>1 && Key(feature).Equals(before.Features[^1],StringComparison.OrdinalIgnoreCase) && body.LastPartItemID==feature && before.Views.LastModelItem==feature && !before.Views.HasFollowers,
   "OUT_OF_SCOPE","Keep the base and all other features fixed; select the actual terminal feature of a part without drawing-view followers.");
  // Single throws if the captured contents hold zero or several items keyed like the
  // second-to-last feature. That item becomes RemainingLast.
  var previousId=before.Contents.Single(v=>Key(v).Equals(before.Features[^2],StringComparison.OrdinalIgnoreCase));
  // The history link must point directly at that retained forming feature. An intermediate
  // non-forming item between them fails this check.
  Need(item.OrderObjBefore==previousId,"OUT_OF_SCOPE","The selected terminal requires its actual immediately preceding retained forming feature; nonforming marker chains need a separate adapter.");
  var owner=ModelProfileDiscovery348.OwnerDocument(body,state);
  Need(item.HostSolidID==body.ID && item.DbEntity.Document!=null && item.DbEntity.Document.ID==owner.ID,"DEPENDENCY_OWNERSHIP_MISMATCH","The selected typed feature is not in this current body's actual owner document.");
  // Only profile-consuming kinds get a retained-profile binding; for the other kinds it stays
  // null, which later checks and ExpectedDesign treat as having no profile to release.
  var retainedProfile=kind is "extrusion" or "revolution"?ModelFeatureProfileRetention384.Capture(before,feature,owner,state,tx,cancel):null;
  var drivers=Drivers(feature,before.Preserved,cancel);var dependencies=Dependencies(feature,before,owner,drivers,retainedProfile,cancel);
  var storage=Storage(item,body,owner,document,id,state,tx,cancel);
  // The JSON is built with sorted lists (previous options, constraints, inventory handles) so that
  // the same observed state yields the same SHA-256 hex token, and any change in the hashed fields
  // changes it.
  var token=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{
   body=Key(body.ID),feature=Key(feature),kind,previous=Key(previousId),document=before.NativeDocument,preserved=before.Preserved,properties=before.Properties,metadata=before.BodyMetadata,
   features=before.Features,previous_options=before.Previous.OrderBy(v=>v.Key,StringComparer.OrdinalIgnoreCase).ToArray(),constraints=before.Constraints.OrderBy(v=>v.Key,StringComparer.OrdinalIgnoreCase).Select(v=>new{key=v.Key,value=v.Value}).ToArray(),
   inventory=before.Inventory.Select(v=>v.Handle.ToString()).OrderBy(v=>v,StringComparer.OrdinalIgnoreCase).ToArray(),dependencies,drivers,storage,retained_profile=retainedProfile==null?null:new{
    profile=retainedProfile.Profile.Stored,dependents=retainedProfile.Dependents,autoerase=retainedProfile.Autoerase}}  ,Wire.Json)));
  return new(before,feature,kind,previousId,drivers,dependencies,token,storage,retainedProfile);
 }
 /// <summary>
 /// Dependents of the feature may only be the body or retained same-part items; the feature itself
 /// may appear, but no other forming feature may. No retained item may critically need the feature,
 /// its drivers or subentities it created. The returned JSON is also part of the token.
 /// </summary>
 private static JsonElement Dependencies(Multicad.McObjectId feature,ModelFeatureReorderState345.Snapshot before,Multicad.DatabaseServices.McDocument owner,string[] drivers,ModelFeatureProfileRetention384.Binding retainedProfile,Action cancel)
 {
  // The body is added because it is an allowed dependent even though it is not in the contents
  // list.
  var retainedParts=before.Contents.ToHashSet();retainedParts.Add(before.Body.ID);
  var item=feature.GetObjectOfType<Multicad.Mc3D.HistoryItem>();Need(item!=null,"HISTORY_UNAVAILABLE","The selected feature disappeared.");
  var direct=((Multicad.DatabaseServices.McEntity)item).GetDependent();var recursive=item.GetAllDependent(false);var critical=item.GetCriticalDependsOn();var criticalAll=item.GetCriticalAllDependsOn();
  // A null list is treated as unknown and rejected rather than read as "no dependents".
  Need(direct!=null && recursive!=null && critical!=null && criticalAll!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","Selected native direct/recursive/critical dependency inventories are unavailable; no empty-cascade claim is made.");
  foreach(var list in new[]{direct,recursive,critical,criticalAll})ModelInventoryBudget.Ids(list,cancel);
  // Direct and recursive dependents are checked together; an id in both is simply checked twice.
  foreach(var dependent in direct.Concat(recursive)){
   cancel();Need(!dependent.IsNull && retainedParts.Contains(dependent),"DEPENDENCY_OWNERSHIP_MISMATCH","A selected feature has a foreign or unclassified dependent.");
   if(dependent!=before.Body.ID){var other=dependent.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
    Need(other!=null && other.ID==dependent && other.HostSolidID==before.Body.ID && other.DbEntity.Document!=null && other.DbEntity.Document.ID==owner.ID,"DEPENDENCY_OWNERSHIP_MISMATCH","A selected dependent is not an actual same-part native history item.");
    Need(dependent==feature || !ModelFeatureReorderState345.Forming(dependent),"OUT_OF_SCOPE","Another forming feature depends on this selected feature; explicit cascade deletion is outside this terminal adapter.");}}
  var criticalJson=Critical(before,owner,cancel);
  // The feature's own row is skipped because its critical inputs go away with it.
  foreach(var row in criticalJson.EnumerateArray()){cancel();if(row.GetProperty("id").GetString()==Key(feature))continue;
   // Drivers are always rejected here. Because && binds tighter than ||, the feature id itself is
   // allowed only in the row of the retained profile. Example: with no retained profile, any other
   // row listing the feature fails.
   foreach(var field in new[]{"critical","critical_all"})Need(!row.GetProperty(field).EnumerateArray().Any(value=>drivers.Contains(value.GetString(),StringComparer.OrdinalIgnoreCase)||value.GetString()==Key(feature)&&(retainedProfile==null||row.GetProperty("id").GetString()!=Key(retainedProfile.Profile.Profile.ID))),"OUT_OF_SCOPE","Deleting this feature or retiring a selected driver would critically cascade into a retained native item or body.");
   // Subentity bindings are rows carrying creating_feature_id (see Critical). One produced by this
   // feature would leave a retained item without its face, edge or vertex.
   Need(!row.GetProperty("subentity_bindings").EnumerateArray().Any(value=>value.GetProperty("creating_feature_id").GetString()==Key(feature)),"OUT_OF_SCOPE","A retained native item critically requires a subentity created by the selected feature; this terminal deletion cannot remove that source.");
   // Document construction bindings (existing GCS planes) carry their own critical lists, which
   // must not name the feature or a driver.
   foreach(var value in row.GetProperty("document_construction_bindings").EnumerateArray())foreach(var field in new[]{"critical","critical_all"})Need(!value.GetProperty(field).EnumerateArray().Any(entry=>entry.GetString()==Key(feature)||drivers.Contains(entry.GetString(),StringComparer.OrdinalIgnoreCase)),"OUT_OF_SCOPE","A retained document construction critically requires the selected feature or driver; this terminal deletion cannot remove that source.");}
  var mirror=feature.GetObjectOfType<Multicad.Mc3D.MirrorFeature>();
  // The mirror entry is null for every non-mirror feature. The sorted arrays keep this element
  // stable for hashing.
  var dependencies=Wire.Element(new{feature=Key(feature),direct=direct.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray(),recursive=recursive.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray(),retained_critical_inputs=criticalJson,
   mirror=mirror==null?(JsonElement?)null:MirrorSources(mirror,before,owner,cancel)});new ModelInventoryBudget(cancel).Add(dependencies);return dependencies;
 }
 /// <summary>
 /// Accepts only mirrors of sub-features, with at least one source. Each source must be the body or
 /// a healthy same-part retained item, and at least one dependency must be a retained same-part
 /// feature entity.
 /// </summary>
 private static JsonElement MirrorSources(Multicad.Mc3D.MirrorFeature mirror,ModelFeatureReorderState345.Snapshot part,Multicad.DatabaseServices.McDocument owner,Action cancel)
 {
  Need(mirror.HasSubFeatureItems && !mirror.HasWholeSolidsItems && !mirror.HasBlockReferenceItems && mirror.SourceItemsCount>0,"OUT_OF_SCOPE","Terminal Mirror deletion supports retained same-part feature sources; whole solids and block sources require their own preservation scope.");
  var sources=new List<object>();var budget=new ModelInventoryBudget(cancel);
  // Each source is read by index together with its source feature; both ids must be non-null.
  for(var index=0;index<mirror.SourceItemsCount;index++){cancel();var source=mirror.GetSourceItem(index);var sourceFeature=mirror.GetSourceItemFeature(index);
   var sourceItem=source.IsNull?null:source.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
   // The body is exempt from the status test. Other sources must read "Ok" or pass
   // HealthySuppressed, and none may lie beyond the end of the part.
   bool currentSource=!source.IsNull && !sourceFeature.IsNull && source!=mirror.ID && sourceItem!=null && sourceItem.ID==source &&
    (source==part.Body.ID || part.Contents.Contains(source) && sourceItem.HostSolidID==part.Body.ID) && sourceItem.DbEntity.Document?.ID==owner.ID &&
    (source==part.Body.ID || sourceItem.Status.ToString()=="Ok" || ProjectedHistorySources.HealthySuppressed(sourceItem)) && !sourceItem.IsBeyondEndOfPart;
   Need(currentSource,"DEPENDENCY_OWNERSHIP_MISMATCH","A Mirror source object must be an exact retained part/body object in its actual owner document; native source-feature IDs are not substituted for it.");
   var record=new{index,source=Key(source),feature=Key(sourceFeature)};budget.Add(record);sources.Add(record);}
  var dependencies=mirror.GetDependsOn(false,false);
  Need(dependencies!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","The selected Mirror's actual input dependencies are unavailable.");
  ModelInventoryBudget.Ids(dependencies,cancel);
  // Only dependencies that are exact FeatureEntity objects, held in the part contents, hosted by
  // the body and owned by the same document count as forming sources.
  var forming=dependencies.Where(id=>part.Contents.Contains(id) && id!=mirror.ID && id.GetObjectOfType<Multicad.Mc3D.FeatureEntity>() is {} source &&
   source.ID==id && source.HostSolidID==part.Body.ID && source.DbEntity.Document?.ID==owner.ID).ToArray();
  Need(forming.Length>0,"DEPENDENCY_OWNERSHIP_MISMATCH","The selected feature Mirror needs actual retained forming-source dependencies in this part.");
  return Wire.Element(new{direct_sources=sources,dependencies=forming.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray()});
 }
 /// <summary>
 /// Builds one row per retained item (contents plus body), ordered by key. Inputs that are not
 /// retained identities are classified once and cached, so an input shared by several owners gets
 /// the same element.
 /// </summary>
 internal static JsonElement Critical(ModelFeatureReorderState345.Snapshot part,Multicad.DatabaseServices.McDocument owner,Action cancel)
  {var retaining=part.Contents.ToHashSet();retaining.Add(part.Body.ID);
   var rows=new List<object>();var budget=new ModelInventoryBudget(cancel);
   // The retained key set also admits preserved native source ids and variable ids, so inputs that
   // point to them need no classification.
   var retainedParts=retaining.Select(Key).Concat(part.Preserved.GetProperty("native_source_ids").EnumerateArray().Select(value=>value.GetString()))
    .Concat(part.Preserved.GetProperty("variables").EnumerateArray().Select(value=>value.GetProperty("mc_id").GetString())).ToHashSet(StringComparer.OrdinalIgnoreCase);
   var inputs=new Dictionary<Multicad.McObjectId,JsonElement>();
   // The document GCS inventory is read lazily, at most once per call, and only when some input
   // needs it.
   HashSet<Multicad.McObjectId> existingGcs=null;
   bool ExistingGcs(Multicad.McObjectId input)
   {
    if(existingGcs==null)
    {
     cancel();var history=owner.Get3dHistory();
     Need(history!=null && history.DocumentID==owner.ID && history.Document?.ID==owner.ID,"DEPENDENCY_OWNERSHIP_MISMATCH","The existing GCS inventory must belong to this part's exact actual owner document.");
     var ids=history.GetExistingGCSElementsIDs();
     Need(ids!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","The existing document GCS inventory is unavailable; no coordinate objects are created to complete it.");
     ModelInventoryBudget.Ids(ids,cancel);existingGcs=ids.ToHashSet();
    }
    return existingGcs.Contains(input);
   }
   foreach(var owner_in_part in retaining.OrderBy(Key,StringComparer.OrdinalIgnoreCase))
   {
    cancel();var owner_item=owner_in_part.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
    // A content item with no history item is skipped, but the body must have one.
    if(owner_item==null){Need(owner_in_part!=part.Body.ID,"HISTORY_UNAVAILABLE","The current body critical dependency inventory is unavailable.");continue;}
    Need(owner_item.ID==owner_in_part && (owner_in_part==part.Body.ID||owner_item.HostSolidID==part.Body.ID) && owner_item.DbEntity.Document!=null && owner_item.DbEntity.Document.ID==owner.ID,
     "DEPENDENCY_OWNERSHIP_MISMATCH","A retained critical-input owner is not an exact current same-part history item.");
    var critical=owner_item.GetCriticalDependsOn();var criticalAll=owner_item.GetCriticalAllDependsOn();
    Need(critical!=null && criticalAll!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","A retained critical-input list is null/unavailable; this is not a claim of an empty native cascade.");
    ModelInventoryBudget.Ids(critical,cancel);ModelInventoryBudget.Ids(criticalAll,cancel);
    var lists=new Dictionary<Multicad.McObjectId,JsonElement>();
    foreach(var (field,values) in new[]{("critical",critical),("critical_all",criticalAll)})
          foreach(var input in values)
          {
           cancel();
           // A null input is not skipped here; CriticalInput rejects it as null_input.
           if(!input.IsNull && retainedParts.Contains(Key(input)))continue;
           // The cache spans owners; lists is per owner and keyed by input, so an input in both
           // critical and critical_all appears once in a row.
           if(!inputs.TryGetValue(input,out var value))
           {
            value=CriticalInput(input,owner_in_part,field,part,owner,ExistingGcs,cancel);
            inputs.Add(input,value);
           }
           lists[input]=value;
          }
    // Entries are split by whether they carry creating_feature_id: subentity results do and GCS
    // plane results do not.
    var row=new{id=Key(owner_in_part),critical=critical.Select(Key).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),critical_all=criticalAll.Select(Key).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),
     subentity_bindings=lists.OrderBy(pair=>Key(pair.Key),StringComparer.OrdinalIgnoreCase).Select(pair=>pair.Value).Where(value=>value.TryGetProperty("creating_feature_id",out _)).ToArray(),
     document_construction_bindings=lists.OrderBy(pair=>Key(pair.Key),StringComparer.OrdinalIgnoreCase).Select(pair=>pair.Value).Where(value=>!value.TryGetProperty("creating_feature_id",out _)).ToArray()};
    budget.Add(row);rows.Add(row);}
   var criticalJson=Wire.Element(rows);
   new ModelInventoryBudget(cancel).Add(criticalJson);return criticalJson;} 
 /// <summary>
 /// Clones the preserved JSON and edits it into the expected post-delete state. last becomes the
 /// remaining feature; the feature's node and construction entries, the retired variables and all
 /// links to the feature or retired ids are removed. The retention step then adjusts the result for
 /// the released profile.
 /// </summary>
 internal static JsonElement ExpectedDesign(Snapshot before,string[] retired,Action cancel)
 {var value=System.Text.Json.Nodes.JsonNode.Parse(before.Part.Preserved.GetRawText())!.AsObject();var feature=Key(before.Feature);
  var gone=retired.ToHashSet(StringComparer.OrdinalIgnoreCase);value["last"]=Key(before.RemainingLast);
  // Walks backwards so RemoveAt does not shift unvisited entries. Example: removing the item at
  // index 1 of [a,f,b] after b was checked leaves [a,b] with nothing skipped.
  void Remove(string field,string key,Func<string,bool> should)
  {var values=value[field]!.AsArray();for(var i=values.Count-1;i>=0;i--){cancel();if(should(values[i]![key]!.GetValue<string>()))values.RemoveAt(i);}}
  Remove("nodes","mc_id",id=>id.Equals(feature,StringComparison.OrdinalIgnoreCase));
  Remove("construction","id",id=>id.Equals(feature,StringComparison.OrdinalIgnoreCase));
  Remove("variables","mc_id",gone.Contains);
  // A row whose link field is missing or not an array is left unchanged.
  foreach(var row in value["variables"]!.AsArray()){cancel();foreach(var field in new[]{"downstream_objects","downstream_variables"})
    if(row![field]is System.Text.Json.Nodes.JsonArray values)for(var link=values.Count-1;link>=0;link--){var id=values[link]!.GetValue<string>();
     if(id.Equals(feature,StringComparison.OrdinalIgnoreCase)||gone.Contains(id))values.RemoveAt(link);}}
  return ModelFeatureProfileRetention384.Expected(Wire.Element(value),before.RetainedProfile,before.Feature,cancel);}
 /// <summary>
 /// Classifies one critical input that is not a retained identity. It must be either an existing,
 /// healthy GCS WorkPlane of the owner document or a face, edge or vertex of this body created by a
 /// retained same-part feature. Anything else becomes a DEPENDENCY_OWNERSHIP_MISMATCH carrying the
 /// observed type, parent, host and document.
 /// </summary>
 private static JsonElement CriticalInput(Multicad.McObjectId input,Multicad.McObjectId consumer,string field,ModelFeatureReorderState345.Snapshot part,Multicad.DatabaseServices.McDocument owner,Func<Multicad.McObjectId,bool> existingGcs,Action cancel)
 {cancel();
  string type=null,parent=null,creating=null,hostDocument=null;
  static double[] Point(Multicad.Geometry.Point3d point)=>new[]{point.X,point.Y,point.Z};
  static double[] Vector(Multicad.Geometry.Vector3d vector)=>new[]{vector.X,vector.Y,vector.Z};
  static double Dot(double[] a,double[] b)=>a.Zip(b).Sum(pair=>pair.First*pair.Second);
  // The message and payload read type, parent, creating and hostDocument at throw time, so they
  // show whatever was observed before the failure.
  NanoCAD.Contracts.DomainException Unclassified(string reason)=>new("DEPENDENCY_OWNERSHIP_MISMATCH",
   $"Unclassified native critical input: consumer={Key(consumer)}; field={field}; input={Key(input)}; type={type??"unavailable"}; parent={parent??"null"}; host_feature_or_parent={creating??"null"}; id_host_document={hostDocument??"null"}; reason={reason}.",
   false,new{consumer=Key(consumer),field,input=Key(input),type,parent,host_feature_or_parent=creating,id_host_document=hostDocument,reason});
  try
  {
  if(input.IsNull)throw Unclassified("null_input");
  // Faces, edges and vertices are typed from their id flags; other inputs use the runtime type
  // name.
  bool subentity=input.IsFace||input.IsEdge||input.IsVertex;
  type=subentity?(input.IsFace?"native_face":input.IsEdge?"native_edge":"native_vertex"):input.QueryObjectType()?.FullName;
  var directParent=input.GetParentId(false);parent=directParent.IsNull?null:Key(directParent);
  var hostOrParent=input.GetHostFeatureOrParentId(false);creating=hostOrParent.IsNull?null:Key(hostOrParent);
  var host=input.IdHostDoc;hostDocument=host.IsNull?null:Key(host);
  if(!subentity)
  {
   var plane=input.GetObjectOfType<Multicad.Mc3D.WorkPlane>();
   // The plane must be in the lazily read GCS inventory, hosted by no solid or by this body, and
   // status "Ok", not suppressed and not beyond the end of the part.
   if(plane!=null && plane.ID==input && plane.DbEntity.Document?.ID==owner.ID && plane.IsGCSObject && existingGcs(input) && (plane.HostSolidID.IsNull||plane.HostSolidID==part.Body.ID) &&
    plane.Status.ToString()=="Ok" && !plane.IsSuppressed && !plane.IsBeyondEndOfPart)
   {
    // The position object is disposed in the finally block below, whichever way classification
    // ends.
    var document=plane.Position ?? throw Unclassified("existing_GCS_plane_position_unavailable");
    try{
    var origin=Point(document.Origin);var u=Vector(document.DirU);var v=Vector(document.DirV);var normal=Vector(document.Normal);var dirZ=Vector(plane.Normal);
    // Cross product u×v, compared component-wise with the stored normal below.
    var cross=new[]{u[1]*v[2]-u[2]*v[1],u[2]*v[0]-u[0]*v[2],u[0]*v[1]-u[1]*v[0]};
    // Rejects non-finite values. Through Requested it checks that u, v and normal have squared
    // length 1, that u·v is 0, and that the normal equals both u×v and the plane's own normal.
    // Example: u=(1,0,0), v=(0,1,0) gives cross (0,0,1).
    if(!origin.Concat(u).Concat(v).Concat(normal).Concat(dirZ).All(double.IsFinite)||!ModelDatumPlaneState353.Requested(Dot(u,u),1)||
     !ModelDatumPlaneState353.Requested(Dot(v,v),1)||!ModelDatumPlaneState353.Requested(Dot(normal,normal),1)||!ModelDatumPlaneState353.Requested(Dot(u,v),0)||
     !cross.Zip(normal).All(pair=>ModelDatumPlaneState353.Requested(pair.First,pair.Second))||!normal.Zip(dirZ).All(pair=>ModelDatumPlaneState353.Requested(pair.First,pair.Second)))
     throw Unclassified("existing_GCS_plane_has_no_finite_coherent_oriented_frame");
    var dependencies=plane.GetDependsOn(false,false);var criticalDependencies=plane.GetCriticalDependsOn();var criticalAll=plane.GetCriticalAllDependsOn();
    if(dependencies==null||criticalDependencies==null||criticalAll==null)throw Unclassified("existing_GCS_plane_dependencies_unavailable");
    foreach(var list in new[]{dependencies,criticalDependencies,criticalAll})ModelInventoryBudget.Ids(list,cancel);
    // A plane driven by a parameter must have that variable preserved with this plane as its host.
    var parameter=plane.ParamVarID;if(!parameter.IsNull && !part.Preserved.GetProperty("variables").EnumerateArray().Any(value=>
     value.GetProperty("mc_id").GetString()==Key(parameter)&&value.GetProperty("host_object_id").GetString()==Key(input)))
     throw Unclassified("existing_GCS_plane_parameter_lacks_its_actual_owner_network_binding");
    var result=Wire.Element(new{input=Key(input),type="existing_document_GCS_plane",owner_document=Key(owner.ID),runtime=plane.GetType().FullName,gcs_item_type=plane.GCSItemType.ToString(),
     is_gcs=plane.IsGCSObject,is_fixed_def=plane.IsFixedDef,name=plane.Name,def_type=plane.DefinitionType.ToString(),param=parameter.IsNull?null:Key(parameter),
     host_solid=plane.HostSolidID.IsNull?null:Key(plane.HostSolidID),order_before=plane.OrderObjBefore.IsNull?null:Key(plane.OrderObjBefore),status=plane.Status.ToString(),
     suppressed=plane.IsSuppressed,beyond_part=plane.IsBeyondEndOfPart,entity=new{layer=plane.DbEntity.Layer,visibility=plane.DbEntity.Visibility},
     frame=new{origin,dir_u=u,dir_v=v,normal},dependencies=dependencies.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray(),
     critical=criticalDependencies.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray(),critical_all=criticalAll.Select(Key).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray()});
    new ModelInventoryBudget(cancel).Add(result);return result;}
    finally{document.Dispose();}
   }
   // Non-subentity inputs that are not such planes fall through to here.
   throw Unclassified("not_an_exact_existing_GCS_WorkPlane_in_the_actual_owner");
  }
  // Subentities must belong directly to this body, and the body must sit in the owner document.
  if(directParent!=part.Body.ID||part.Body.DbEntity.Document?.ID!=owner.ID)throw Unclassified("FEV_parent_is_not_the_exact_selected_part_in_its_actual_owner");
  var creator=hostOrParent.IsNull?null:hostOrParent.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
  // The creating feature must be a retained same-part history item, not the body itself.
  if(hostOrParent!=part.Body.ID&&part.Contents.Contains(hostOrParent)&&creator!=null&&creator.ID==hostOrParent&&creator.HostSolidID==part.Body.ID
   &&creator.DbEntity.Document?.ID==owner.ID&&!creator.IsBeyondEndOfPart)
  {
   var geometry=Multicad.Mc3D.Service.GetFEVGeometry(input,Multicad.Mc3D.FEVGeometryQueryMode.FEVAllInfo);
   try{
   if(geometry==null)throw Unclassified("exact_current_FEV_geometry_unavailable");
   // For circular and elliptical edges the additional check is called for its possible exception;
   // its return value is not used.
   if(input.IsEdge && (geometry.GeometryType == Multicad.Geometry.EntityGeomType.Circle || geometry.GeometryType == Multicad.Geometry.EntityGeomType.Ellipse))
    ModelSketchNativeReferences410.Geometry(input,part.Body.ID,cancel);
   var result=Wire.Element(new{input=Key(input),type,parent=Key(directParent),creating_feature_id=Key(hostOrParent),owner_document=Key(owner.ID),geometry_type=geometry.GeometryType.ToString()});
   new ModelInventoryBudget(cancel).Add(result);return result;
   } finally { geometry?.Dispose(); }
  }
  throw Unclassified("FEV_creating_feature_is_unresolved_or_outside_the_actual_part");
  }
  catch(OperationCanceledException){throw;}
  catch(DomainException error)when(error.Error.code!="DEPENDENCY_OWNERSHIP_MISMATCH") { throw Unclassified($"native_observation_rejected_{error.Error.code}"); }
  catch(DomainException){throw;}
  catch(Exception error)when(error is not OutOfMemoryException) { throw Unclassified($"native_observation_failed_{error.GetType().Name}"); }
 }
 /// <summary>
 /// Drivers are the preserved variables hosted by the feature. Each may feed only the feature or
 /// other drivers of it. Example: d1 feeding d2 passes if d2 is also hosted by the feature, and
 /// fails if d2 is hosted elsewhere.
 /// </summary>
 private static string[] Drivers(Multicad.McObjectId feature,JsonElement preserved,Action cancel)
 {var target=Key(feature);var drivers=preserved.GetProperty("variables").EnumerateArray().Where(v=>v.GetProperty("host_object_id").GetString()==target).ToArray();
  var ids=drivers.Select(v=>v.GetProperty("mc_id").GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
  foreach(var row in drivers){cancel();var objects=row.GetProperty("downstream_objects");var variables=row.GetProperty("downstream_variables");
   Need(objects.ValueKind==JsonValueKind.Array&&variables.ValueKind==JsonValueKind.Array,"VARIABLE_DEPENDENCIES_UNAVAILABLE","A selected native driver needs complete actual downstream identities.");
   Need(objects.EnumerateArray().All(value=>value.GetString()==target)&&variables.EnumerateArray().All(value=>ids.Contains(value.GetString())),"OUT_OF_SCOPE","A selected feature-owned driver is consumed outside the requested erase scope.");}
  // Returned sorted and deduplicated without regard to case, which keeps the token stable.
  return ids.OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray();}
 /// <summary>
 /// Flatten to [X,Y,Z]. Dot sums pairwise products over the shorter array, e.g.
 /// Dot([1,0,0],[0.6,0.8,0]) = 0.6.
 /// </summary>
 internal static double[] Point(Multicad.Geometry.Point3d point)=>new[]{point.X,point.Y,point.Z};
 internal static double[] Vector(Multicad.Geometry.Vector3d vector)=>new[]{vector.X,vector.Y,vector.Z};
 internal static double Dot(double[] a,double[] b)=>a.Zip(b).Sum(pair=>pair.First*pair.Second);
 /// <summary>
 /// Builds a storage proof from the observation's ids and handle, copying the path list into an
 /// array; ref passes the struct without copying it.
 /// </summary>
 private static ModelSketchBodyStorage364.Proof Unavailable(bool proved,string reason,ref Observation a)=>
  new(Key(a.feature.ID),Key(a.owner.ID),a.handle,a.path.ToArray(),proved,reason);
 /// <summary>
 /// Mutable struct gathering the feature, owner document, handle and path used to build a proof.
 /// </summary>
 private struct Observation
 {
  public Multicad.Mc3D.HistoryItem feature;
  public Multicad.DatabaseServices.McDocument owner;
  public string handle;
  public List<string> path;
 }
}
