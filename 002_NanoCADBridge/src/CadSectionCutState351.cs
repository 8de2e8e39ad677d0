/*
 * Reads a native two-point Plane section and its associated drawing views, plans an edit that
 * moves its cut line, and checks the drawing after the edit. Section resolves the Multicad section
 * to its drawing entity, checks that it is in scope and builds a JSON-shaped snapshot that
 * includes the Settings output. It hashes that snapshot into a token. Describe wraps this as a
 * read result or an error text. Prepare checks the requested views, dependents and cut geometry
 * against one drawing snapshot. Verify takes a Plan captured before the edit and one captured
 * after it, and allows only the cut vertices and top sources to differ.
 */
using Teigha.DatabaseServices;
using Multicad; using Multicad.DatabaseServices; using Multicad.Geometry; using Multicad.Mc3D;
using NanoCAD.Contracts; using NanoCAD.Ipc; using System.Diagnostics.CodeAnalysis; using System.Security.Cryptography; using System.Text.Json; using System.Text.Json.Nodes;

namespace NanoCADBridge;
/// <summary>Reads, plans and verifies edits of a native two-point Plane section cut line and its associated Drawing Views.</summary>
internal static class CadSectionCutState351 {
 /// <summary>
 /// Throws a non-retryable DomainException carrying the code and message. The DoesNotReturnIf
 /// attribute lets nullable flow analysis treat the checked condition as true after the call.
 /// </summary>
 internal static void Require([DoesNotReturnIf(false)] bool value, string code,string message){if(!value)throw new DomainException(code,message,false,null);}
 /// <summary>
 /// Optional maps a null ObjectId to null, so an absent reference serializes as null rather than as
 /// a normalized handle.
 /// </summary>
 static string H(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString()); static string? Optional(ObjectId id)=>id.IsNull?null:H(id);
 /// <summary>
 /// Flattens a color into method, index, RGB and name fields, so a change in any one of them
 /// changes the serialized snapshot and the token.
 /// </summary>
 static object Color(Teigha.Colors.Color color)=>new{color_method=color.ColorMethod.ToString(),index=color.ColorIndex,red=color.Red,green=color.Green,blue=color.Blue,named=color.HasColorName,color_name=color.ColorName,book_name=color.BookName};
 /// <summary>
 /// Builds the serializable snapshot of the settings object that Section embeds under "settings"
 /// before hashing. It covers ownership, reactors, and each section type with its geometry display
 /// properties.
 /// </summary>
 internal static object Settings(Teigha.DatabaseServices.Section native,Transaction tx,Action cancel){
  // A section without settings yields only a null owner, keeping the shape stable for hashing.
  if(native.Settings.IsNull)return new{owner=(string?)null};
  // An id that refers to an object which is gone is rejected instead of being read.
  ObjectId owner=native.Settings;Require(!CadDrawingViewEditState.Gone(owner),"SECTION_SETTINGS_UNAVAILABLE","Retained native Section settings are unavailable.");
  // The binding re-resolves the settings object, and the id comparison rejects any object other
  // than the exact one the Section references.
  using var related=SectionNativeBinding357.Settings(tx.GetObject(owner,OpenMode.ForRead),native.Database,cancel);var s=related.Value;Require(s.ObjectId==owner,"SECTION_SETTINGS_UNAVAILABLE","Retain exact native Section settings in this drawing.");
  // One budget receives every geometry member, every definition and every xdata buffer item across
  // all section types.
  using var xdata=s.XData;using var reactors=s.GetPersistentReactorIds();var budget=new ModelInventoryBudget(cancel);var refs=new List<string>();
  // Every persistent reactor must be live. Their handles are sorted later, so enumeration order
  // does not affect the hash.
  foreach(ObjectId r in reactors){cancel();Require(!r.IsNull&&!CadDrawingViewEditState.Gone(r),"SECTION_SETTINGS_UNAVAILABLE","Section settings contain an unavailable persistent reference.");refs.Add(H(r));}
  // Three section types times five geometry kinds gives 15 geometry members per settings snapshot.
  SectionType[] types={SectionType.LiveSection,SectionType.Section2d,SectionType.Section3d}; SectionGeometry[] geoms={SectionGeometry.IntersectionBoundary,SectionGeometry.IntersectionFill,SectionGeometry.BackgroundGeometry,SectionGeometry.ForegroundGeometry,SectionGeometry.CurveTangencyLines};
  // Source objects are fetched per section type, and each type gets its own sourceBudget.
  var definitions=new List<object>(); foreach(var ty in types){cancel();using var sources=new ObjectIdCollection();s.GetSourceObjects(ty,sources);var sourceRefs=new List<string>();var sourceBudget=new ModelInventoryBudget(cancel);
   // Source handles keep their stored order; unlike reactor handles, they are not sorted.
   foreach(ObjectId source in sources){cancel();Require(!source.IsNull&&!CadDrawingViewEditState.Gone(source),"SECTION_SETTINGS_UNAVAILABLE","Section generation has an unavailable stored source reference.");sourceBudget.Add(H(source));sourceRefs.Add(H(source));}
   // Numeric scales and angles go through NativeOwnedMetadata.Value before serialization. Each
   // member is added both to the shared budget and to this type's list.
   var submembers=new List<object>();foreach(var g in geoms){cancel();using var color=s.Color(ty,g);var member=new{geometry=g.ToString(),visible=s.Visibility(ty,g),color=Color(color),layer=s.Layer(ty,g),linetype=s.Linetype(ty,g),linetype_scale=NativeOwnedMetadata.Value(s.LinetypeScale(ty,g)),line_weight=s.LineWeight(ty,g).ToString(),plot_style=s.PlotStyleName(ty,g),face_transparency=s.FaceTransparency(ty,g),edge_transparency=s.EdgeTransparency(ty,g),hatch_visible=s.HatchVisibility(ty,g),hatch_pattern_type=s.GetHatchPatternType(ty,g).ToString(),hatch_name=s.GetHatchPatternName(ty,g),hatch_angle=NativeOwnedMetadata.Value(s.HatchAngle(ty,g)),hatch_scale=NativeOwnedMetadata.Value(s.HatchScale(ty,g)),hatch_spacing=NativeOwnedMetadata.Value(s.HatchSpacing(ty,g)),hidden_lines=s.HiddenLine(ty,g),division_lines=s.DivisionLines(ty,g)};budget.Add(member);submembers.Add(member);} 
   var definition=new{kind=ty.ToString(),generation=s.GenerationOptions(ty).ToString(),destination_block_id=Optional(s.DestinationBlock(ty)),destination_file=s.DestinationFile(ty),sources=sourceRefs.ToArray(),geometry_members=submembers};budget.Add(definition);definitions.Add(definition);} 
  // When there is no xdata, resulting_buffers is null rather than an empty list.
  return new{handle=H(owner),owner=Optional(s.OwnerId),class_name=s.GetType().FullName,CurrentSectionType=s.CurrentSectionType,has_fields=s.HasFields,extension_dictionary_id=Optional(s.ExtensionDictionary),owned_metadata=NativeOwnedMetadata.Capture(s,tx,cancel),resulting_buffers=xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer"),persistent_reactor_ids=refs.OrderBy(v=>v,StringComparer.Ordinal).ToArray(),modes=definitions};
 }
 /// <summary>
 /// All JSON comparisons in this class, including every check in Verify, go through this shared
 /// equality.
 /// </summary>
 internal static bool Same(JsonElement a,JsonElement b)=>SectionViewState.Same(a,b);
 /// <summary>
 /// Both values must be arrays of exactly three finite numbers, and each coordinate pair may differ
 /// by at most 1e-8. For example, [1,2,3] and [1,2,3.000000001] match. A NaN or a non-number
 /// returns false, the same as a real difference.
 /// </summary>
 static bool Point(JsonElement a,JsonElement b)=>a.ValueKind==JsonValueKind.Array&&b.ValueKind==JsonValueKind.Array&&a.GetArrayLength()==3&&b.GetArrayLength()==3&&a.EnumerateArray().Zip(b.EnumerateArray()).All(pair=>pair.First.TryGetDouble(out var x)&&pair.Second.TryGetDouble(out var y)&&double.IsFinite(x)&&double.IsFinite(y)&&Math.Abs(x-y)<=1e-8);
 /// <summary>
 /// Compares point lists pairwise after requiring equal length, so two empty arrays compare as
 /// equal.
 /// </summary>
 static bool Points(JsonElement a,JsonElement b)=>a.ValueKind==JsonValueKind.Array&&b.ValueKind==JsonValueKind.Array&&a.GetArrayLength()==b.GetArrayLength()&&a.EnumerateArray().Zip(b.EnumerateArray()).All(pair=>Point(pair.First,pair.Second));
 /// <summary>Resident Section state: its view metadata, its owned native state and the hash token over both.</summary>
 internal sealed record SectionState(Multicad.Mc3D.Section Native,ObjectId Entity,JsonElement Metadata,JsonElement Owned,string Token);
 /// <summary>
 /// Produces the resident state and its token. Every precondition failure throws a DomainException
 /// with a specific code.
 /// </summary>
 internal static SectionState Section(Multicad.Mc3D.Section section,DocumentState state,Transaction tx,Action cancel){
  var ctx=CadDrawingViewEditState.Context(state);cancel();var idValue=((McObject)section).ID.Handle;ObjectId entity=ObjectId.Null;
  // The handle must be non-zero and map to a live drawing entity. Mapping that handle back through
  // the context must give the same Multicad ID, so the entity is exactly this section's
  // representation.
  Require(idValue!=0&&state.Document.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(idValue),out entity)&&!entity.IsNull&&!CadDrawingViewEditState.Gone(entity)&&McObjectId.FromHandle(entity.Handle.Value,((McObject)ctx).ID)==((McObject)section).ID,"OBJECT_IDENTITY_MISMATCH","The Section has no exact current resident drawing representation.");
  // The `as` cast gives null when the owner is not a block table record, and the next check
  // rejects that case.
  using var retained=SectionNativeBinding357.Section(tx.GetObject(entity,OpenMode.ForRead),state.Document.Database,cancel);var native=retained.Value;var owner=tx.GetObject(native.OwnerId,OpenMode.ForRead)as BlockTableRecord;
  // The owner must be a layout record directly in this database's block table and must actually
  // contain the entity. It must not be dependent or come from an external or overlay reference.
  Require(owner!=null&&owner.IsLayout&&owner.OwnerId==state.Document.Database.BlockTableId&&owner.Cast<ObjectId>().Contains(entity)&&!owner.IsDependent&&!owner.IsFromExternalReference&&!owner.IsFromOverlayReference,"OBJECT_IDENTITY_MISMATCH","Section ownership is not a retained local layout space.");
  var layer=(LayerTableRecord)tx.GetObject(native.LayerId,OpenMode.ForRead);Require(!layer.IsLocked&&!layer.IsDependent,"LAYER_UNAVAILABLE","The Section layer must be local and unlocked.");var boundary=native.Boundary;
  // Scope is checked through string names: status "Ok", not suppressed, state "Plane", live
  // sectioning off, no associated planar object, and a boundary of exactly two points.
  Require(((McObject)section).ID.ToString().Length>0&&((Multicad.Mc3D.HistoryItem)section).Status.ToString()=="Ok"&&!((Multicad.Mc3D.HistoryItem)section).IsSuppressed&&section.State.ToString()=="Plane"&&!section.LiveSectionEnabled&&section.AssociatedPlanarObjectID.IsNull&&boundary!=null&&boundary.Count==2,"OUT_OF_SCOPE","Use a healthy non-live independent two-point Plane section; support-driven, jogged, boundary or volume sections need their owning geometry adapter.");
  var meta=SectionViewState.Read(section,cancel);var vertices=meta.GetProperty("vertices");Require(vertices.GetArrayLength()==2,"OUT_OF_SCOPE","The actual retained Plane section must report two cut-line vertices.");
  // Each native boundary point must equal the matching metadata vertex within 1e-8 per coordinate,
  // so the metadata and the entity describe the same cut line.
  for(int i=0;i<2;i++){cancel();var p=boundary[i];Require(Point(vertices[i],Wire.Element(new[]{p.X,p.Y,p.Z})),"OBJECT_IDENTITY_MISMATCH","Native Section representation and model cut vertices disagree.");}
  // Reactors on the section entity are checked here under SECTION_DEPENDENTS, while settings
  // reactors fail under SECTION_SETTINGS_UNAVAILABLE.
  var owned=NativeOwnedMetadata.Capture(native,tx,cancel);using var xdata=native.XData;using var reactors=native.GetPersistentReactorIds();var budget=new ModelInventoryBudget(cancel);var refs=new List<string>();foreach(ObjectId r in reactors){cancel();Require(!r.IsNull&&!CadDrawingViewEditState.Gone(r),"SECTION_DEPENDENTS","A Section persistent reference is unavailable.");refs.Add(H(r));}
  using var emit=native.IndicatorFillColor;
  var self=Wire.Element(new{entity_id=H(entity),owner_id=H(native.OwnerId),class_name=native.GetType().FullName,stored=EntityAdapter.StoredProperties(native),has_fields=native.HasFields,extension_dictionary_id=native.ExtensionDictionary.IsNull?null:H(native.ExtensionDictionary),owned_metadata=owned,name=native.Name,state=native.State.ToString(),live_enabled=native.IsLiveSectionEnabled,indicator_fill_color=Color(emit),indicator_fill_opacity=native.IndicatorTransparency,settings=Settings(native,tx,cancel),resulting_buffers=xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer"),persistent_reactor_ids=refs.OrderBy(v=>v,StringComparer.Ordinal).ToArray()});
  // The combined object is passed to the lifecycle Bytes check with a limit of 8388608. The token
  // is the SHA-256 of the same object serialized with Wire.Json, written as 64 uppercase hex
  // characters.
  CadDrawingViewLifecycleState345.Bytes(new{view=meta,self},cancel,8388608);return new(section,entity,meta,self,Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{view=meta,self},Wire.Json))));
 }
 /// <summary>
 /// Returns either a read or an error text, never both. DomainExceptions with the two
 /// response-limit codes are not caught and propagate to the caller.
 /// </summary>
 internal static (SectionCutRead351? Read,string? Error) Describe(Multicad.Mc3D.Section section,DocumentState state,Transaction tx,string instance,Action cancel){
  // The read carries the instance, the document id, the entity handle, the section id, the token
  // and a fixed kind label.
  try{var current=Section(section,state,tx,cancel);return(new(new(instance,state.Id,H(current.Entity)),((McObject)section).ID.ToString(),current.Token,"resident_two_point_native_plane_section_complete_root_state"),null);}
  catch(DomainException x) when(x.Error.code!="RESPONSE_LIMIT_EXCEEDED"&&x.Error.code!="RESPONSE_TOO_LARGE"){return(null,x.Error.code+": "+x.Error.message);}
  catch(Teigha.Runtime.Exception x){cancel();return(null,"Native Section cut metadata unavailable: "+x.ErrorStatus);}
  catch(NotSupportedException){cancel();return(null,"Native Section cut representation is unavailable.");}
 }
 /// <summary>Cut-edit plan binding the requested edit, the drawing snapshot, the Section state, the selected associated view group and each view's owned data.</summary>
 internal sealed record Plan(SetSectionViewCut351 Edit,CadDrawingViewEditState.Snapshot Drawing,SectionState Section,CadDrawingViewEditState.View[] Views,Dictionary<McObjectId,JsonElement> Owned);
 /// <summary>
 /// The admission flag enables the token and NO_CHANGE checks and chooses the lifecycle resolver.
 /// Without it, targets resolve through the edit-state resolver.
 /// </summary>
 internal static Plan Prepare(StructureWriteArguments args,DocumentState state,Transaction tx,Action cancel,bool admission=true){
  // Exactly one operation is accepted, and it must be a section cut edit.
  Require(args.Operations!=null&&args.Operations.Length==1&&args.Operations[0]is SetSectionViewCut351,"INVALID_OPERATION_ORDER","Supply one retained Section cut edit.");
  // Both the request and the drawing's INSUNITS must be millimeters, because the cut points are
  // taken as WCS millimeters.
  Require(args.Units=="Millimeters"&&state.Document.Database.Insunits==UnitsValue.Millimeters,"UNIT_CONTEXT_MISMATCH","Section WCS cut points require Millimeters in this named drawing.");
  // One snapshot is captured and its tree validated; every later lookup uses this same snapshot.
  var edit=(SetSectionViewCut351)args.Operations[0];var snapshot=CadDrawingViewLifecycleState345.Capture(state,tx,cancel);CadDrawingViewEditState.Tree(snapshot,cancel);
  var views=edit.Targets.Select(target=>admission?CadDrawingViewLifecycleState345.Resolve(target,snapshot,tx,cancel):CadDrawingViewEditState.Resolve(target.Target,snapshot,tx,cancel)).ToArray();
  // The group is the set of resolved target ids. Associated views are matched by their SectionID
  // string, ignoring case.
  var group=views.Select(view=>view.Id).ToHashSet();var associated=snapshot.Views.Where(view=>view.Native.SectionID.ToString().Equals(edit.SectionId,StringComparison.OrdinalIgnoreCase)).ToArray();Require(associated.Length>0,"SECTION_NOT_FOUND","No current native view references the exact section_id.");
  // The section is looked up through the first associated view, and the type check rejects a
  // different object behind that id.
  McObjectId sid=associated[0].Native.SectionID;var native=sid.GetObjectOfType<Multicad.Mc3D.Section>();Require(native!=null&&((McObject)native).ID==associated[0].Native.SectionID,"OBJECT_IDENTITY_MISMATCH","Section lookup returned another native object.");
  var section=Section(native,state,tx,cancel);if(admission)Require(section.Token==edit.SectionToken,"PRECONDITION_FAILED","Section state changed; refresh its section_cut token.");
  var backlinks=native.GetViews();Require(backlinks!=null&&backlinks.ToHashSet().SetEquals(associated.Select(view=>view.Id)),"SECTION_DEPENDENTS","Section/view backlinks do not identify the same complete associated group.");
  // A depth-first walk over ChildViews adds every descendant, and the Add result prevents
  // revisiting. Single throws if a child is missing from the snapshot or appears twice.
  var actual=associated.Select(view=>view.Id).ToHashSet();var queue=new Stack<CadDrawingViewEditState.View>(associated);while(queue.Count>0){cancel();foreach(McObjectId child in queue.Pop().Native.ChildViews){cancel();if(actual.Add(child))queue.Push(snapshot.Views.Single(view=>view.Id==child));}}
  // For example, if only V1 references the section and V1 has child V2, then the targets must be
  // exactly {V1, V2}.
  Require(actual.SetEquals(group),"SECTION_DEPENDENTS","Explicitly select every associated Section view and descendant, and no unrelated view.");
  // Every native dependent of the section must be a selected view.
  var sectionDependents=((Multicad.Mc3D.HistoryItem)native).GetAllDependent(false);Require(sectionDependents!=null&&sectionDependents.All(group.Contains),"SECTION_DEPENDENTS","Section has a native dependent outside the selected view group.");
  // The only reactors allowed on the affected roots are the section entity itself and the selected
  // view entities.
  var ownedAll=new Dictionary<McObjectId,JsonElement>();var allowed=new HashSet<ObjectId>{section.Entity};foreach(var view in views)allowed.Add(view.Entity);
  void Externals(Entity entity){using var reactors=entity.GetPersistentReactorIds();foreach(ObjectId reactor in reactors){cancel();Require(allowed.Contains(reactor),"SECTION_DEPENDENTS","An affected root has an external persistent association requiring its owning cut-edit route.");}}
  // For each view: check its placement, reject slice-related views, require a non-empty source
  // set, and require that dependents and owned children stay inside the group. Then check its
  // reactors and capture its owned data. Dictionary.Add throws on a repeated view id.
  Externals((Entity)tx.GetObject(section.Entity,OpenMode.ForRead));foreach(var view in views){cancel();CadDrawingViewEditState.Placement(view);Require(!view.Native.DependsOnSlice&&!view.Native.IsSlice,"OUT_OF_SCOPE","Slice-derived followers require their own cut adapter.");var sourceScope=CadDrawingViewLifecycleState345.SourceRefs(view.Native.GetTop3dEntitiesInView(),state.Document.Database,tx,args.BridgeId,args.DocumentId,cancel);Require(sourceScope.Item1!=null&&sourceScope.Item1.Length>0,"DRAWING_VIEW_SOURCE_UNAVAILABLE","Each retained view needs its exact addressable Model source set.");var dependents=((Multicad.Mc3D.HistoryItem)view.Native).GetAllDependent(false);Require(dependents!=null&&dependents.All(group.Contains)&&((McEntity)view.Native).DbEntity.ChildrenIds.All(group.Contains),"SECTION_DEPENDENTS","View has an unselected native follower or owned child.");var entity=(Entity)tx.GetObject(view.Entity,OpenMode.ForRead);Externals(entity);ownedAll.Add(view.Id,CadDrawingViewLifecycleState345.Owned(view,tx,cancel));}
  // cross is the vertical direction crossed with the viewing direction, and chord runs from the
  // first requested point to the second.
  var normal=native.VerticalDirection;var viewing=native.ViewingDirection;var cross=normal.CrossProduct(viewing);var a=edit.SectionLine[0];var b=edit.SectionLine[1];var chord=new Vector3d(b.X-a.X,b.Y-a.Y,b.Z-a.Z);
  // Both basis vectors must be unit length and orthogonal. The chord must lie along the cross
  // product by at least 0.001 and be perpendicular to both vectors within 1e-8. With vertical
  // (0,0,1) and viewing (0,1,0), the cross product is (-1,0,0). A line from (10,0,0) to (0,0,0)
  // gives 10 and passes, while the reversed line gives -10 and fails.
  Require(Math.Abs(normal.Length-1)<=1e-8&&Math.Abs(viewing.Length-1)<=1e-8&&Math.Abs(normal.DotProduct(viewing))<=1e-8&&chord.DotProduct(cross)>=0.001&&Math.Abs(chord.DotProduct(normal))<=1e-8&&Math.Abs(chord.DotProduct(viewing))<=1e-8,"INVALID_GEOMETRY","Cut line must retain viewing/vertical basis and follow vertical cross viewing for at least0.001mm.");
  // A request that matches the current vertices within tolerance is rejected as NO_CHANGE.
  if(admission)Require(!Points(section.Metadata.GetProperty("vertices"),Wire.Element(edit.SectionLine.Select(p=>new[]{p.X,p.Y,p.Z}).ToArray())),"NO_CHANGE","The native Section line is already at the requested position.");
  return new(edit,snapshot,section,views,ownedAll);
 }
 /// <summary>Checks that only the requested cut vertices and the derived top sources of the Section changed, and that views, owned view data, bodies and other Sections are unchanged.</summary>
 internal static void Verify(CadSectionCutState351.Plan before,CadSectionCutState351.Plan after,Action cancel){
  // The owned snapshot includes the settings, stored properties and reactors, so any change there
  // fails here.
  Require(before.Section.Entity==after.Section.Entity&&((McObject)before.Section.Native).ID==((McObject)after.Section.Native).ID&&Same(before.Section.Owned,after.Section.Owned),"SECTION_UPDATE_MISMATCH","Section identity, owner, display or owned data changed.");
  // The after vertices are compared with the points requested in the before plan, within the same
  // 1e-8 tolerance.
  var v=after.Section.Metadata;Require(Points(v.GetProperty("vertices"),Wire.Element(before.Edit.SectionLine.Select(p=>new[]{p.X,p.Y,p.Z}).ToArray())),"SECTION_UPDATE_MISMATCH","Native cut vertices differ from the requested WCS points.");
  // The before metadata is copied and its vertices and top_source_ids are replaced with the after
  // values. The result must then equal the after metadata, so a change in any other key is
  // detected.
  var without=System.Text.Json.Nodes.JsonNode.Parse(before.Section.Metadata.GetRawText())!.AsObject();without["vertices"]=System.Text.Json.Nodes.JsonNode.Parse(after.Section.Metadata.GetProperty("vertices").GetRawText());without["top_source_ids"]=System.Text.Json.Nodes.JsonNode.Parse(after.Section.Metadata.GetProperty("top_source_ids").GetRawText());Require(Same(Wire.Element(without),after.Section.Metadata),"SECTION_UPDATE_MISMATCH","Unrequested Section direction/state/support/backlinks changed.");
  // Only view and body counts are compared here; identity and content are checked one by one
  // below.
  Require(Same(before.Drawing.Context,after.Drawing.Context)&&Same(before.Drawing.Layouts,after.Drawing.Layouts)&&Same(before.Drawing.Entities,after.Drawing.Entities)&&before.Drawing.Views.Length==after.Drawing.Views.Length&&before.Drawing.Bodies.Length==after.Drawing.Bodies.Length,"SECTION_UPDATE_MISMATCH","Cut editing changed drawing/layout/entity membership or stored appearance.");
  // Each view from before must still exist once, with the same entity, layout, space and metadata.
  foreach(var baseline in before.Drawing.Views){cancel();var now=after.Drawing.Views.SingleOrDefault(item=>item.Id==baseline.Id);Require(now!=null&&now.Entity==baseline.Entity&&now.Layout==baseline.Layout&&now.Space==baseline.Space&&Same(baseline.Metadata,now.Metadata),"SECTION_UPDATE_MISMATCH","View identity, source/tree/history, plane/scale/settings changed.");}
  foreach(var view in before.Views){cancel();Require(after.Owned.TryGetValue(view.Id,out var owner)&&Same(before.Owned[view.Id],owner),"SECTION_UPDATE_MISMATCH","A retained view lost root/owned data.");}
  // Bodies are matched by entity, and then their id, last item, content set, nodes and geometry
  // must be unchanged.
  foreach(var baseline in before.Drawing.Bodies){cancel();var now=after.Drawing.Bodies.SingleOrDefault(item=>item.Entity==baseline.Entity);Require(now!=null&&now.Id==baseline.Id&&now.Last==baseline.Last&&now.Contents.ToHashSet().SetEquals(baseline.Contents)&&Same(baseline.Nodes,now.Nodes)&&Same(baseline.Geometry,now.Geometry),"SECTION_UPDATE_MISMATCH","Cut editing changed a source body or retained feature history.");}
  // The edited section is skipped. Every other section present after the edit must exist before it
  // with equal data, and the count check catches removed sections. ToDictionary throws if two
  // sections share an id.
  var old=before.Drawing.Sections.EnumerateArray().ToDictionary(v=>v.GetProperty("id").GetString()!,StringComparer.Ordinal);foreach(var section in after.Drawing.Sections.EnumerateArray()){cancel();var id=section.GetProperty("id").GetString();if(id!=((McObject)before.Section.Native).ID.ToString())Require(old.TryGetValue(id!,out var baseline)&&Same(baseline,section),"SECTION_UPDATE_MISMATCH","An unrelated Section changed.");}Require(before.Drawing.Sections.GetArrayLength()==after.Drawing.Sections.GetArrayLength(),"SECTION_UPDATE_MISMATCH","Section inventory changed.");
 }
}
