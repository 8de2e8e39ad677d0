/*
 * Checks and applies one manufacturing-feature request against a native 3D body's history, for
 * sketch frame or support, extrusion extent, loft, sweep, hole, thread and mirror; requests whose
 * kind ends in "_circular_pattern" are handed to ModelPatternWriter instead. Preflight and Execute
 * both go through Resolve, which checks the document, body, history anchor and every referenced
 * face, edge, profile and driver, and packs the results into a Binding. Execute runs Resolve in a
 * short transaction that it closes before writing. It then opens an undo point, writes the
 * feature, rebuilds, and checks the result from several angles before building the Result. Every
 * failed check throws DomainException through Need. Execute's catch reports an unknown outcome
 * once the write phase has begun.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
/// <summary>
/// The class keeps no fields. Per-request data travels in Binding records and in the locals of
/// Execute.
/// </summary>
internal static class ModelManufacturingWriter
{
 /// <summary>
 /// This claims a request if any operation is a manufacturing edit. Preflight and Execute then call
 /// Single() and cast, so a request with extra operations or a different operation type throws at
 /// that point.
 /// </summary>
 internal static bool Handles(ModifyArguments a) => a.Operations.Any(e=>e is ModelManufacturingEdit);
 /// <summary>
 /// Need throws a DomainException carrying the given code and message when ok is false.
 /// DoesNotReturnIf(false) tells the compiler that the condition held afterwards, which is why
 /// later lines dereference values whose null checks sit inside Need. Same compares an ID's string
 /// form with a client-supplied string, ignoring case.
 /// </summary>
 static void Need([DoesNotReturnIf(false)]bool ok,string code,string message){ if(!ok) throw new DomainException(code,message,false,null); } static bool Same(McObjectId id,string value)=>id.ToString().Equals(value,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// These read required definition properties. A missing key or a wrong JSON kind throws from
 /// System.Text.Json, and Execute's catch reports that as MODEL_MANUFACTURING_FAILED. S returns
 /// null for a JSON null despite the null-forgiving operator.
 /// </summary>
 static double N(JsonElement d,string k)=>d.GetProperty(k).GetDouble(); static bool B(JsonElement d,string k)=>d.GetProperty(k).GetBoolean(); static string S(JsonElement d,string k)=>d.GetProperty(k).GetString()!;
 /// <summary>
 /// Converts a degree value in the definition to radians. For example, 90 becomes π/2 ≈ 1.5708.
 /// </summary>
 static double R(JsonElement d,string k)=>N(d,k)*Math.PI/180;
 // The native context's canonical datum names are XY, YZ, and XZ. Do not
 // trim or otherwise reinterpret the requested name.
 static McObjectId ReferencePlane(string name){var h=McDocumentsManager.GetActiveSheet().Get3dHistory();return h.GetGCSElement(name is "XY"?GCSElementType.XOY:name is "YZ"?GCSElementType.YOZ:GCSElementType.XOZ).ID;}
 /// <summary>
 /// Confirms that a finite thread length can be switched to full length without losing anything,
 /// and returns its current numeric value. The length variable must be hosted by this thread, and
 /// its expression must parse as a finite invariant-culture number: "12.5" passes, a formula fails
 /// with PARAMETER_HAS_EXPRESSION. No other variable and no other 3D object may depend on it. The
 /// stored value must match the parsed literal within 1e-8. Resolve calls this before writing, and
 /// Execute calls it again on the live thread afterwards.
 /// </summary>
 static double IndependentThreadLength(ThreadFeature thread){using(var manager=thread.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.C2D_3DNet)){var lengthId=thread.LengthVarID;var info=manager?.GetVariableInfo(lengthId);Need(manager!=null&&info!=null&&manager.GetVariableHostObjectId(lengthId)==thread.ID,"MODEL_STATE_UNAVAILABLE","The native finite length driver has no verified Thread owner.");var scope=new{scope="thread_length",feature_id=thread.ID.ToString(),variable_id=lengthId.ToString()};if(!double.TryParse(info.Expression,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _)||!double.IsFinite(double.Parse(info.Expression,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture)))throw new DomainException("PARAMETER_HAS_EXPRESSION","Full-length mode can replace the finite length expression with the length of its supporting cylinder. Keep finite mode to retain the formula.",false,scope);var dependentVariables=manager.GetDependentOnVariables(lengthId);var dependent3d=manager.GetDependentOn3dObjects(lengthId);if(dependentVariables==null||dependent3d==null||dependentVariables.Count>0||dependent3d.Any(consumer=>consumer!=thread.ID))throw new DomainException("PARAMETER_HAS_DEPENDENTS","Full-length mode can change this finite length driver. Preserve the current mode while another variable or object depends on the driver, or its consumers are unavailable.",false,scope);if(!manager.GetVariableValue(lengthId,out var value)||!double.IsFinite(value)||Math.Abs(value-double.Parse(info.Expression,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture))>1e-8)throw new DomainException("MODEL_STATE_UNAVAILABLE","The native Thread length variable and its literal do not agree.",false,scope);return value;}}
 /// <summary>
 /// Looks up the model-space block record through the block table. Resolve compares it with the
 /// current space and the body's owner.
 /// </summary>
 static ObjectId Space(Database db,Transaction tx)=>((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
 /// <summary>
 /// Takes a snapshot of every entity ID in model space. Execute compares snapshots taken before and
 /// after the write to find entities that were added or removed.
 /// </summary>
 static HashSet<ObjectId> Inventory(Database db,Transaction tx)=>((BlockTableRecord)tx.GetObject(Space(db,tx),OpenMode.ForRead)).Cast<ObjectId>().ToHashSet();
 /// <summary>
 /// Everything Resolve found, handed to Execute. It holds the body and its source entity, the
 /// layer, ordered history contents, view followers, and the chosen feature, face, edges, plane and
 /// ordered sources. It also holds the model-space inventory and the external source IDs as
 /// strings, which are excluded from history comparisons, plus the driver expressions to preserve.
 /// The optional tail is filled only for the kinds that need it: datum mirror, profile consumers,
 /// suppression flags, hole offsets, thread drivers and concentric source.
 /// </summary>
 sealed record Binding(Mc3dSolid Body,ObjectId Source,string Layer,McObjectId[] Contents,ModelViewFollowers.Snapshot Views,McObjectId Feature,McObjectId Face,McObjectId Edge1,McObjectId Edge2,McObjectId Plane,McObjectId[] Sources,HashSet<ObjectId> Inventory,HashSet<string> ExternalSources,Dictionary<McObjectId,string> RetainedDriverExpressions,ModelDatumPlaneMirror353.Binding? Datum=null,
  ProfileBinding410[]? ProfileConsumers=null,Dictionary<McObjectId,bool>? Suppression=null,ModelHoleParameter412.NumericEdit? HoleOffsets=null,ThreadDrivers? Thread=null,
  ModelConcentricHole.Source? Concentric=null);
 /// <summary>
 /// Validates a request without writing. Pattern kinds are translated and passed to the pattern
 /// writer. Other kinds run Resolve in the caller's transaction with prepareConcentricSource set to
 /// false, so no concentric source is captured. The Binding is discarded and only the exceptions
 /// matter.
 /// </summary>
 internal static void Preflight(ModifyArguments a,DocumentState s,Transaction t,Action? cancel=null){ if(((ModelManufacturingEdit)a.Operations.Single()).Kind.EndsWith("_circular_pattern",StringComparison.Ordinal))ModelPatternWriter.Preflight(ModelPatternRequest439.Translate(a),s,t,cancel);else Resolve((ModelManufacturingEdit)a.Operations.Single(),a,s,t,cancel,prepareConcentricSource:false); }
 /// <summary>
 /// The thread's pitch and length variable IDs as they were before the edit. ToFullLength is set
 /// when a finite thread that has a length variable is being switched to full length.
 /// </summary>
 sealed record ThreadDrivers(McObjectId Pitch,McObjectId Length,bool ToFullLength);
 /// <summary>
 /// A profile, its owning document, and a snapshot of that profile's consumers taken before the
 /// write. VerifyRetained later compares the snapshot against the live state.
 /// </summary>
 sealed record ProfileBinding410(SketchProfile Profile,McDocument Owner,ModelProfileConsumers410.Snapshot Before);
 /// <summary>
 /// The guards run in order: exactly one operation, Model Space active, and the active drawing's
 /// full path equal to the document name, ignoring case. Next, the handle must be a nonempty
 /// top-level Solid3d on a usable layer, and the body's last part item must still equal
 /// ExpectedLastItemId, so a concurrent history change fails as PRECONDITION_FAILED. The history,
 /// view followers and projected sources are then read. For set_model_hole, the edited feature ID
 /// is passed to Healthy, exempting it from that check. Projected source IDs and native path
 /// sources together form the external set.
 /// </summary>
 static Binding Resolve(ModelManufacturingEdit edit,ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null,bool prepareConcentricSource=true){Need(args.Operations.Length==1,"INVALID_ARGUMENT","One native history operation per request.");var db=state.Document.Database;var active=McDocument.ActiveDocument;Need(db.CurrentSpaceId==Space(db,tx),"OUT_OF_SCOPE","Activate Model Space.");Need(state.Document.IsNamedDrawing&&active!=null&&!string.IsNullOrWhiteSpace(active.Path)&&string.Equals(Path.GetFullPath(active.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the exact active named drawing.");var handleObject=CadStructureWriter.Find(db,edit.Handles.Single());Need(tx.GetObject(handleObject,OpenMode.ForRead) is Solid3d,"UNSUPPORTED_ENTITY_TYPE","Select a native model body.");var solid=(Solid3d)tx.GetObject(handleObject,OpenMode.ForRead);Need(solid.OwnerId==db.CurrentSpaceId&&!solid.IsNull,"OUT_OF_SCOPE","Use a nonempty top-level body.");var layer=(LayerTableRecord)tx.GetObject(solid.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsDependent,"LAYER_UNAVAILABLE","Body layer is unavailable.");var id=McObjectId.FromHandle(handleObject.Handle.Value,active.ID);var body=id.GetObjectOfType<Mc3dSolid>();Need(body!=null&&body.ID==id&&Same(body.LastPartItemID,edit.ExpectedLastItemId),"PRECONDITION_FAILED","Body or history anchor changed.");var contents=ModelInventoryBudget.History(body,cancel).ToArray();Need(contents.Length!=0,"HISTORY_UNAVAILABLE","Native history is unavailable.");var views=ModelViewFollowers.Resolve(body,contents,cancel);var graphs=ProjectedHistorySources.Read(body,contents,state,tx,cancel);ProjectedHistorySources.Healthy(contents,graphs,edit.Kind=="set_model_hole"?edit.FeatureId:null);var external=graphs.Select(x=>x.id).ToHashSet(StringComparer.OrdinalIgnoreCase);external.UnionWith(NativePathSources.Read(contents,cancel));
  // These IDs start as McObjectId.Null and are set only by the branches for kinds that use them.
  // Later checks, such as the mirror's plane check, reject a Null left behind.
  McObjectId feature=McObjectId.Null,face=McObjectId.Null,edge1=McObjectId.Null,edge2=McObjectId.Null,plane=McObjectId.Null;McObjectId[] sources=Array.Empty<McObjectId>();var d=edit.Definition;
  // Finds a frame edge by comparing the ID built from each edge's marker with the request string,
  // not by model_edge_id. SingleOrDefault throws if two edges match.
  McObjectId FrameEdge(ModelEdgeReader.Snapshot snapshot,string key){var edge=snapshot.edges.SingleOrDefault(x=>Same(McObjectId.FromGsMarker(id,long.Parse(x.marker,System.Globalization.CultureInfo.InvariantCulture)),S(d,key)));Need(edge!=null,"SUBENTITY_NOT_FOUND","Frame edge is not current.");return McObjectId.FromGsMarker(id,long.Parse(edge.marker,System.Globalization.CultureInfo.InvariantCulture));}
  // Finds a selected edge by its model_edge_id, ignoring case. It returns a sub-entity ID rebuilt
  // from that edge's marker on this body.
  McObjectId SelectedEdge(ModelEdgeReader.Snapshot snapshot,string key){var edge=snapshot.edges.SingleOrDefault(e=>e.model_edge_id.Equals(S(d,key),StringComparison.OrdinalIgnoreCase));Need(edge!=null,"SUBENTITY_NOT_FOUND","Selected edge is not current.");return McObjectId.FromGsMarker(id,long.Parse(edge.marker,System.Globalization.CultureInfo.InvariantCulture));}
  // Kinds starting with "add_" create a new feature. Every other kind edits the existing feature
  // named by FeatureId.
  bool inserting=edit.Kind.StartsWith("add_");
  // For insertion, view followers are prepared here with true, and Execute repeats the call with
  // false once the undo point is open. For edits, the feature must be in this body's history and
  // hosted by it. Its status must be Ok or a healthy suppression, and for set_model_hole an
  // unsuppressed NeedUpdate is also accepted. The kind switch ties each editor to its native type,
  // and any kind not listed is checked as a MirrorFeature.
  if(inserting)ModelViewFollowers.PrepareInsertion(views,true);
  else{feature=contents.SingleOrDefault(x=>Same(x,edit.FeatureId));var owner=feature.IsNull?null:feature.GetObjectOfType<HistoryItem>();Need(owner!=null&&owner.HostSolidID==id&&(owner.Status.ToString()=="Ok"||ProjectedHistorySources.HealthySuppressed(owner)||(edit.Kind=="set_model_hole"&&!owner.IsSuppressed&&owner.Status.ToString()=="NeedUpdate")),"PRECONDITION_FAILED","Select a healthy feature owned by this body; intentional suppression will remain stored.");Need(edit.Kind switch{"set_model_sketch_frame"or"set_model_sketch_support"=>feature.GetObjectOfType<PlanarSketch>()!=null,"set_model_extrusion_extent"=>feature.GetObjectOfType<ExtrudeFeature>()!=null,"set_model_loft"=>feature.GetObjectOfType<LoftFeature>()!=null,"set_model_sweep"=>feature.GetObjectOfType<ExtrudeAlongPathFeature>()!=null,"set_model_hole"=>feature.GetObjectOfType<HoleFeature>()!=null,"set_model_thread"=>feature.GetObjectOfType<ThreadFeature>()!=null,"set_model_circular_pattern"=>feature.GetObjectOfType<CircularPatternFeature>()!=null,_=>feature.GetObjectOfType<MirrorFeature>()!=null},"INVALID_ARGUMENT","Feature type differs from requested editor.");if(edit.Kind is "set_model_sketch_frame" or "set_model_sketch_support")DrawingViewSketchWriteScope282.RequireSupported(feature.GetObjectOfType<PlanarSketch>());if(edit.Kind=="set_model_circular_pattern"){var circular=feature.GetObjectOfType<CircularPatternFeature>();using(var variables=body.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.C2D_3DNet)){var angleInfo=variables?.GetVariableInfo(circular!.AngleParamVarID);Need(variables!=null&&!circular!.AngleParamVarID.IsNull&&variables.GetVariableHostObjectId(circular.AngleParamVarID)==feature&&angleInfo!=null&&double.TryParse(angleInfo.Expression,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _),"MODEL_STATE_UNAVAILABLE","Read the owning angular expression before replacing a formula-driven pattern angle.");}}}
   // Each topology read returns a token, and a token that differs from the request means the
   // client's IDs are stale. A sketch frame takes origin and axis edges from the same edge
   // snapshot. A to_face extent reads the faces of the target body, which may be a different body,
   // and builds the face ID from that body's handle. An inserted hole needs a planar support face,
   // and an inserted thread needs a cylindrical face.
   if(edit.Kind=="set_model_sketch_frame"){var frame=ModelEdgeReader.Capture(handleObject,state,args.BridgeId,System.Threading.CancellationToken.None,cancel);Need(frame.edge_token==S(d,"edge_token"),"STALE_TOPOLOGY","Read current model edges before attaching the sketch frame.");edge1=FrameEdge(frame,"origin_edge_id");var axis=FrameEdge(frame,"axis_edge_id");edge2=axis;ModelSketchFrame.Preflight(feature.GetObjectOfType<PlanarSketch>(),edge1,axis,d);}if(edit.Kind=="set_model_extrusion_extent"){var extrusion=feature.GetObjectOfType<ExtrudeFeature>();ModelExtrusionExtentEditor.Validate(extrusion!,d);Need(S(d,"extent")!="through_all"||extrusion!.PartOperation==PartFeatureOperation.Cut,"INVALID_GEOMETRY","Through-all requires a subtractive extrusion with material to cut.");if(S(d,"extent")=="to_face"){var target=CadStructureWriter.Find(db,S(d,"target_body_handle"));var faces=Wire.Element(ModelFaceReader.Capture(target,state,args.BridgeId,System.Threading.CancellationToken.None,cancel));Need(S(faces,"face_token")==S(d,"face_token"),"STALE_TOPOLOGY","Read current target model faces.");var terminal=faces.GetProperty("faces").EnumerateArray().SingleOrDefault(x=>S(x,"model_face_id").Equals(S(d,"face_id"),StringComparison.OrdinalIgnoreCase));Need(terminal.ValueKind==JsonValueKind.Object,"SUBENTITY_NOT_FOUND","Requested terminal face is not current.");var targetId=McObjectId.FromHandle(target.Handle.Value,active.ID);face=McObjectId.FromGsMarker(targetId,long.Parse(S(terminal,"marker"),System.Globalization.CultureInfo.InvariantCulture));}}if(inserting&&d.TryGetProperty("face_id",out _)){var faces=Wire.Element(ModelFaceReader.Capture(handleObject,state,args.BridgeId,System.Threading.CancellationToken.None,cancel));Need(S(faces,"face_token")==S(d,"face_token"),"STALE_TOPOLOGY","Read current native model faces.");var sel=faces.GetProperty("faces").EnumerateArray().Where(x=>S(x,"model_face_id").Equals(S(d,"face_id"),StringComparison.OrdinalIgnoreCase)).ToArray();Need(sel.Length==1,"SUBENTITY_NOT_FOUND","Selected face is not current.");var f=sel[0];face=McObjectId.FromGsMarker(id,long.Parse(S(f,"marker"),System.Globalization.CultureInfo.InvariantCulture));Need(edit.Kind.EndsWith("_hole")?f.GetProperty("plane").ValueKind==JsonValueKind.Object:f.TryGetProperty("cylinder",out var cyl)&&cyl.ValueKind==JsonValueKind.Object,"UNSUPPORTED_FACE_TYPE","Hole requires a planar support; thread requires a cylindrical face.");}
   // This stays null when Preflight sets prepareConcentricSource to false, or when no concentric
   // edge is requested.
   ModelConcentricHole.Source? concentric=null;
   // A concentric hole uses one edge. Other holes need two straight edges on the support face that
   // are not parallel within Service.Tol3d. A thread's start edge must be a spline edge of the
   // thread face. The remaining edge_token case is a pattern axis, which must be straight with
   // positive length. Each source ID that is not in history resolves to McObjectId.Null and fails
   // the health check that follows.
   if(inserting&&d.TryGetProperty("edge_token",out _)){var snapshot=ModelEdgeReader.Capture(handleObject,state,args.BridgeId,System.Threading.CancellationToken.None,cancel);Need(snapshot.edge_token==S(d,"edge_token"),"STALE_TOPOLOGY","Read current native model edges.");if(edit.Kind.EndsWith("_hole")&&d.TryGetProperty("concentric_edge_id",out _)){edge1=SelectedEdge(snapshot,"concentric_edge_id");if(prepareConcentricSource)concentric=ModelConcentricHole.Capture(id,face,edge1,false);}else if(edit.Kind.EndsWith("_hole")){edge1=SelectedEdge(snapshot,"first_edge_id");edge2=SelectedEdge(snapshot,"second_edge_id");var sourceEdges=Service.GetLinkedFEVsToObject(face,EntityGeomType.EntityGeomType_LineSeg);Need(sourceEdges!=null&&sourceEdges.Contains(edge1)&&sourceEdges.Contains(edge2),"INVALID_ARGUMENT","Both straight datum edges must belong to the support face.");var distanceGeometry=Service.GetFEVGeometry(edge1).LineSeg;var angleGeometry=Service.GetFEVGeometry(edge2).LineSeg;Need(distanceGeometry!=null&&angleGeometry!=null&&!distanceGeometry.IsParallelTo(angleGeometry,Service.Tol3d),"INVALID_GEOMETRY","Hole datum edges must not be parallel.");}else if(edit.Kind.EndsWith("_thread")){edge1=SelectedEdge(snapshot,"front_edge_id");var sourceEdges=Service.GetLinkedFEVsToObject(face,EntityGeomType.EntityGeomType_Spline);Need(sourceEdges!=null&&sourceEdges.Contains(edge1),"INVALID_ARGUMENT","Choose a circular boundary edge of the thread face as its start.");}else{edge1=SelectedEdge(snapshot,"axis_edge_id");var axis=snapshot.edges.Single(x=>Same(edge1,x.model_edge_id));Need(axis.circle==null&&axis.length>0&&Service.GetFEVGeometry(edge1).GeometryType==EntityGeomType.EntityGeomType_LineSeg,"INVALID_ARGUMENT","Pattern axis must be a straight native model edge.");}}if(inserting&&d.TryGetProperty("source_feature_ids",out var srcs)){sources=srcs.EnumerateArray().Select(v=>contents.SingleOrDefault(x=>Same(x,v.GetString()!))).ToArray();foreach(var src in sources){var item=src.IsNull?null:src.GetObjectOfType<FeatureEntity>();Need(item!=null&&item.HostSolidID==id&&!item.IsSuppressed&&item.Status.ToString()=="Ok","INVALID_ARGUMENT","Pattern sources must be healthy features of this body.");}}
   // A datum-plane mirror resolves and records its datum through ModelDatumPlaneMirror353, taking
   // the plane from it. A plane_id must name a WorkPlane in history. If neither is given, the
   // plane stays Null until Execute applies reference_plane.
   ModelDatumPlaneMirror353.Binding? datumBinding=null;if(edit.Kind=="add_model_mirror"&&d.TryGetProperty("datum_plane_id",out _)){datumBinding=ModelDatumPlaneMirror353.Resolve(S(d,"datum_plane_id"),S(d,"expected_datum_token"),body,args,state,tx,cancel??(()=>{}),views);plane=datumBinding.Datum.Plane.ID;}if(edit.Kind.EndsWith("_mirror")&&d.TryGetProperty("plane_id",out _)){plane=contents.FirstOrDefault(x=>Same(x,S(d,"plane_id")));Need(!plane.IsNull&&plane.GetObjectOfType<WorkPlane>()!=null,"INVALID_ARGUMENT","Use a native work-plane ID from model history, or reference_plane for a document datum.");}
   // The order of profile_ids is kept: the first becomes the loft profile and the rest become
   // sections. Execute later checks the section order against this array. Only regular lofts can
   // be edited.
   if(edit.Kind.EndsWith("_loft")){sources=d.GetProperty("profile_ids").EnumerateArray().Select(p=>contents.SingleOrDefault(x=>Same(x,p.GetString()!))).ToArray();foreach(var profile in sources){Need(!profile.IsNull&&profile.GetObjectOfType<SketchProfile>()!=null&&profile.GetObjectOfType<SketchProfile>()!.HostSolidID==id,"INVALID_ARGUMENT","Loft profiles must belong to this body.");}if(!inserting)Need(feature.GetObjectOfType<LoftFeature>()!.LoftType==LoftType.Regular,"INVALID_ARGUMENT","This section editor preserves regular lofts; guided loft must retain its guide bindings.");}
   // The sweep sources are the profile followed by the resolved path IDs, in request order. On
   // edits the new taper is validated first, and the formula-replacement flag comes from the
   // definition.
   if(edit.Kind.EndsWith("_sweep")){if(!inserting)ModelSweepFactory.ValidateTaper(feature.GetObjectOfType<ExtrudeAlongPathFeature>()!,N(d,"taper_angle"),ModelExtrusionExtentEditor.ReplacesFormulas(d));var arc=contents.SingleOrDefault(x=>Same(x,S(d,"profile_id")));Need(!arc.IsNull&&arc.GetObjectOfType<SketchProfile>()!=null&&arc.GetObjectOfType<SketchProfile>()!.HostSolidID==id,"INVALID_ARGUMENT","Sweep profile must belong to the selected body's native history.");var paths=ModelSweepFactory.ResolvePaths(d.GetProperty("path_handles").EnumerateArray().Select(x=>x.GetString()!).ToArray(),state,tx);sources=new[]{arc}.Concat(paths).ToArray();}
   // Collects the new profiles plus, for edits, the feature's current profile and every loft
   // section. This lets consumers of profiles that are being dropped be checked as well. A missing
   // section fails with PROFILE_DISCOVERY_UNAVAILABLE.
   var profileConsumers=new List<ProfileBinding410>();if(edit.Kind.EndsWith("_loft")||edit.Kind.EndsWith("_sweep")){var profiles=sources.Where(x=>x.GetObjectOfType<SketchProfile>()!=null).ToList();if(!inserting){if(feature.GetObjectOfType<ExtrudeAlongPathFeature>() is {} sweep)profiles.Add(sweep.ProfileID);if(feature.GetObjectOfType<LoftFeature>() is {} loft){profiles.Add(loft.ProfileID);for(int i=0;i<loft.SectionsCount;i++){cancel?.Invoke();var section=loft.GetSection(i);Need(section!=null,"PROFILE_DISCOVERY_UNAVAILABLE","A retained loft section is unavailable.");profiles.Add(section!.ID);}}}
    // Distinct prevents a second snapshot when the old and new selections share a profile. Each
    // profile must live in the body's own document, and the snapshot must show that this body
    // consumes it.
    foreach(var profileId in profiles.Distinct()){cancel?.Invoke();var profile=profileId.GetObjectOfType<SketchProfile>();Need(profile!=null,"PROFILE_DISCOVERY_UNAVAILABLE","An actual old/new selected profile is unavailable.");var owner=profile!.DbEntity.Document;Need(owner!=null&&owner.ID==body.DbEntity.Document.ID,"PROFILE_OWNERSHIP_MISMATCH","Selected profiles must belong to this actual native owner document.");var consumerSnapshot=ModelProfileConsumers410.Capture(profile,owner!,cancel??(()=>{}));ModelProfileConsumers410.RequireBody(consumerSnapshot,body);profileConsumers.Add(new ProfileBinding410(profile,owner!,consumerSnapshot));}
   }var suppression=contents.Where(x=>x.GetObjectOfType<HistoryItem>()!=null).ToDictionary(x=>x,x=>x.GetObjectOfType<HistoryItem>()!.IsSuppressed);
   // For edits, this records which driver expressions must survive; RetainedExpression returning
   // null means there is nothing to keep. Taper angles are compared in degrees, so 0.1 rad becomes
   // 5.7296°. A distance is requested only in ByValue mode. A thread switching from finite to full
   // length skips AddThread and runs IndependentThreadLength instead. AddThread reissues
   // PARAMETER_HAS_EXPRESSION with the role and a set_model_parameter hint. A hole with a center
   // must already have Placement3D placement. A hole without one prepares numeric offsets, and
   // each variable's change scope is checked against the matching First or Second value.
   var retained=new Dictionary<McObjectId,string>();ModelHoleParameter412.NumericEdit? retainedHoleParameters=null;ThreadDrivers? threadDrivers=null;if(!inserting){var host=feature.GetObjectOfType<HistoryItem>()!;if(edit.Kind=="set_model_extrusion_extent"){var extent=feature.GetObjectOfType<ExtrudeFeature>()!;void Add(McObjectId variable,double? requested){var value=ModelNumericDriverEditor.RetainedExpression(host,variable,requested);if(value!=null)retained.Add(variable,value);}Add(extent.DistanceParamVarID,ModelExtrusionExtentEditor.Mode(d)==ExtrudeParamExtType.ByValue?N(d,"distance"):null);Add(extent.TaperAngleParamVarID,N(d,"taper_angle")*180/Math.PI);}else if(edit.Kind=="set_model_sweep"){var sweep=feature.GetObjectOfType<ExtrudeAlongPathFeature>()!;var value=ModelNumericDriverEditor.RetainedExpression(host,sweep.TaperAngleParamVarID,N(d,"taper_angle")*180/Math.PI);if(value!=null)retained.Add(sweep.TaperAngleParamVarID,value);}else if(edit.Kind=="set_model_thread"){var thread=feature.GetObjectOfType<ThreadFeature>()!;var logical=!thread.IsFullLength&&B(d,"full_length")&&!thread.LengthVarID.IsNull;threadDrivers=new ThreadDrivers(thread.PitchVarID,thread.LengthVarID,logical);void AddThread(string role,McObjectId variable,double? requested){if(variable.IsNull)return;var value=ModelNumericDriverEditor.RetainedExpression(host,variable,requested);if(value!=null)retained.Add(variable,value);if(requested is double literal){try{ModelNumericDriverEditor.Validate(thread,variable,literal);}catch(DomainException error)when(error.Error.code=="PARAMETER_HAS_EXPRESSION"){throw new DomainException("PARAMETER_HAS_EXPRESSION","The thread parameter is formula-driven. Preserve its current value or edit the owning variable through set_model_parameter.",false,new{role,feature_id=thread.ID.ToString(),variable_id=variable.ToString(),tool="set_model_parameter"});}ModelNumericDriverEditor.ValidateChangeScope(thread,variable,literal,body,contents,views,cancel);}}AddThread("thread_pitch",thread.PitchVarID,N(d,"pitch"));if(logical){IndependentThreadLength(thread);}else AddThread("thread_length",thread.LengthVarID,B(d,"full_length")?null:N(d,"length"));
   }else if(edit.Kind=="set_model_hole"&&d.TryGetProperty("center",out _)){using var current=feature.GetObjectOfType<HoleFeature>()!.GetPlacement();Need(current is{DefType:IppDefinitionType.Placement3D},"INVALID_ARGUMENT","A fixed center requires an existing Fixed placement. Read this hole's placement_type before editing.");}else if (edit.Kind=="set_model_hole"&&!d.TryGetProperty("center",out _)){retainedHoleParameters=ModelHoleParameter412.PrepareNumeric(feature.GetObjectOfType<HoleFeature>()!,d,cancel);foreach(var variable in retainedHoleParameters.ExpectedExpressions.Keys)ModelNumericDriverEditor.ValidateChangeScope(host,variable,variable==retainedHoleParameters.FirstVariable?retainedHoleParameters.First:retainedHoleParameters.Second,body,contents,views,cancel);}}
   // The inventory is read inside the caller's transaction, so it reflects the state before any
   // write.
   return new Binding(body,handleObject,solid.Layer,contents,views,feature,face,edge1,edge2,plane,sources,Inventory(db,tx),external,retained,datumBinding,profileConsumers.ToArray(),suppression,retainedHoleParameters,threadDrivers,concentric);}
 /// <summary>
 /// Checks that history items keep the suppression flags recorded in Resolve; an item that no
 /// longer resolves also fails. It then checks each profile's consumers against their snapshot.
 /// Execute calls this both before and after the undo point closes.
 /// </summary>
 static void VerifyRetained(Binding binding,McObjectId feature,bool add,Action cancel)
 {foreach(var entry in binding.Suppression??new Dictionary<McObjectId,bool>()){cancel();var item=entry.Key.GetObjectOfType<HistoryItem>();Need(item!=null&&item.IsSuppressed==entry.Value,"MODEL_STATE_UNAVAILABLE","An existing intentional suppression flag changed during the feature edit.");}
  // When adding, the feature is passed in the last argument and the earlier argument is default.
  // When editing, the positions are swapped.
  foreach(var consumer in binding.ProfileConsumers??Array.Empty<ProfileBinding410>())ModelProfileConsumers410.VerifyRetained(consumer.Before,consumer.Profile,consumer.Owner,cancel,add?default(McObjectId):feature,add?feature:default(McObjectId));
 }
 /// <summary>
 /// Writes a hole's definition onto a native HoleFeature. updatePlacement is false for newly
 /// created holes, whose placement is already set. deferBlindDepth leaves depth to the later native
 /// extent call. offsets moves placement edits onto the numeric variables. retainThroughExtent
 /// keeps a through hole's extent and skips unchanged writes.
 /// </summary>
 static void Hole(HoleFeature h,JsonElement d,bool updatePlacement,bool deferBlindDepth,ModelHoleParameter412.NumericEdit? offsets=null,bool retainThroughExtent=false)
 {HoleSeatType seat;
  // In retain mode the placement is rewritten only when the requested center differs from the
  // stored one. SequenceEqual compares doubles exactly, so even a 1e-12 difference triggers a
  // write.
  if(retainThroughExtent)
  {
   using var current=h.GetPlacement();
   // This assumes the existing placement is fixed. Resolve required Placement3D for center edits.
   var frame=ModelManufacturingHistory.FixedPlacement(current)!;
   // A through hole without a readable center stops here rather than comparing against null.
   Need(frame.Center!=null,"MODEL_STATE_UNAVAILABLE","The existing through Hole has no readable fixed center.");
   // The comparison result replaces the caller's updatePlacement flag.
   updatePlacement=!frame.Center.SequenceEqual(d.GetProperty("center").EnumerateArray().Select(value=>value.GetDouble()));
  }
  // With prepared numeric offsets, placement changes go through driver variables instead of a new
  // placement definition.
  if(updatePlacement&&offsets!=null)
  {
   // Applies the offsets prepared in Resolve; Execute checks them again after writing.
   ModelHoleParameter412.ApplyNumeric(h,offsets);
  }
  else if(updatePlacement)
  {
   // Placement is read again here; a missing placement stops the edit before anything is changed.
   var current=h.GetPlacement();Need(current!=null,"MODEL_STATE_UNAVAILABLE","Hole placement is unavailable.");
   // A center edit outside retain mode starts from a fresh Placement3D and copies the target
   // plane. Any other case clones the current definition so that its associations are kept.
   var fixedCenter=d.TryGetProperty("center",out _);var value=fixedCenter&&!retainThroughExtent?IppDefinition.Create(IppDefinitionType.Placement3D):(IppDefinition)current.Clone();if(fixedCenter)value.TargetPlaneId=current.TargetPlaneId;
   // Chooses between a fixed-center edit and an edge-offset edit.
   if(d.TryGetProperty("center",out var c))
   {
     // Even though a new Placement3D is built, the existing placement must already be fixed, so
     // edge constraints are never swapped for a center.
     Need(current.DefType==IppDefinitionType.Placement3D,"INVALID_ARGUMENT","Fixed center edits require an existing fixed placement; edge constraints are not silently discarded.");
     // A center rejected by the native definition fails the edit before SetPlacement runs.
     Need(value.SetFixedPosition(new Point3d(c[0].GetDouble(),c[1].GetDouble(),c[2].GetDouble())).IsSuccess(),"MODEL_UPDATE_FAILED","Native fixed placement rejected its center.");
   }
   else
   {
     // The cloned definition must already be TwoEdges. Only offset1, offset2 and sector change;
     // the edge associations stay as they were.
     Need(value.DefType==IppDefinitionType.TwoEdges,"INVALID_ARGUMENT","Edge-offset edits require TwoEdges placement.");value.Param1=N(d,"offset1");value.Param2=N(d,"offset2");value.Sector=d.GetProperty("sector").GetInt32();
   }
   // The new or cloned definition takes effect only when SetPlacement accepts it.
   Need(h.SetPlacement(value),"MODEL_UPDATE_FAILED","Hole placement was rejected.");
  }
  // Retain mode leaves IsFullDepth alone and writes diameter and seat only when they differ. Depth
  // is written only for blind holes whose extent is not deferred. The seat is read back because
  // the native object can refuse it, and seat diameter applies to both counterbores and
  // countersinks.
  if(!retainThroughExtent||h.Diameter!=N(d,"diameter"))h.Diameter=N(d,"diameter");if(!retainThroughExtent)h.IsFullDepth=B(d,"through");if(!h.IsFullDepth&&!deferBlindDepth)h.Depth=N(d,"depth");seat=RequestedSeat(d);if(!retainThroughExtent||h.SeatType!=seat)h.SeatType=seat;Need(h.SeatType==seat,"MODEL_UPDATE_FAILED","Native hole rejected the requested seat type.");if(seat != HoleSeatType.None)h.SeatDiameter=N(d,"seat_diameter");
  // Seat depth applies only to counterbores.
  if(seat==HoleSeatType.Counterbore)h.SeatDepth=N(d,"seat_depth");
  // A countersink angle arrives in degrees and is stored in radians, so 90 becomes π/2.
  if(seat==HoleSeatType.Countersink)h.SeatAngle=R(d,"seat_angle_degrees");
  // The bottom angle is written only when the request is blind and the bottom is not flat. It
  // tests the request's through flag rather than the stored depth mode.
  if(!retainThroughExtent||h.FlatBottom!=B(d,"flat_bottom"))h.FlatBottom=B(d,"flat_bottom");if(!B(d,"through")&&!h.FlatBottom)h.BottomAngle=R(d,"bottom_angle_degrees");
 }
 /// <summary>
 /// Maps "counterbore" and "countersink" to their seat types. Any other string, including a
 /// misspelling, means no seat.
 /// </summary>
 static HoleSeatType RequestedSeat(JsonElement definition)=>S(definition,"seat")=="counterbore"?HoleSeatType.Counterbore:S(definition,"seat")=="countersink"?HoleSeatType.Countersink:HoleSeatType.None;
 /// <summary>
 /// Writes handedness and internal flags only when they differ from the stored values.
 /// </summary>
 static void Thread(ThreadFeature t,JsonElement d,bool add){if(t.IsRight!=B(d,"right_handed"))t.IsRight=B(d,"right_handed");if(t.IsInternal!=B(d,"internal"))t.IsInternal=B(d,"internal");
  // An edited thread that has a pitch variable changes through ModelNumericDriverEditor.Set, so
  // the variable stays the driver. Otherwise the property is written for new threads, or when it
  // differs by more than 1e-8.
  double pitch=N(d,"pitch");if(!add&&!t.PitchVarID.IsNull)ModelNumericDriverEditor.Set(t,t.PitchVarID,pitch);else if(add||Math.Abs(t.Pitch-pitch)>1e-8)t.Pitch=pitch;
  // The full-length flag is set before the length, so the length below is written only for finite
  // threads.
  if(t.IsFullLength!=B(d,"full_length"))t.IsFullLength=B(d,"full_length");
  // Follows the same driver-versus-property rule as pitch, using the same 1e-8 tolerance.
  if(!t.IsFullLength){double length=N(d,"length");if(!add&&!t.LengthVarID.IsNull)ModelNumericDriverEditor.Set(t,t.LengthVarID,length);else if(add||Math.Abs(t.Length-length)>1e-8)t.Length=length;}
 }
 /// <summary>
 /// Reads back the stored feature and throws MODEL_UPDATE_FAILED if any requested parameter did not
 /// persist. Floating values are compared with NearlyEqual. For holes, the placement kind must match the
 /// request: TwoEdges with its offsets and sector, a Placement3D center, or Concentric when a
 /// concentric source was used.
 /// </summary>
 static void VerifyValues(McObjectId id,ModelManufacturingEdit edit,ModelConcentricHole.Source? concentric)
 {var d=edit.Definition;bool ok;
  // A sketch frame is checked only for its type, with the frame edges verified elsewhere. A loft
  // must remain Regular with the requested operation. A sweep compares its taper angle in radians
  // against the raw definition value. A hole's placement must be the kind the request implies, and
  // bottom angle is skipped for through or flat-bottom holes.
  if(edit.Kind=="set_model_sketch_frame")ok=id.GetObjectOfType<PlanarSketch>()!=null;else if(edit.Kind=="set_model_sketch_support")ok=ModelSketchSupport.Verify(id.GetObjectOfType<PlanarSketch>()!,d);else if(edit.Kind=="set_model_extrusion_extent")ok=ModelExtrusionExtentEditor.Verify(id.GetObjectOfType<ExtrudeFeature>()!,d);else if(edit.Kind.EndsWith("_loft")){var f=id.GetObjectOfType<LoftFeature>()!;ok=f.LoftType==LoftType.Regular&&f.PartOperation==(S(d,"part_operation")=="cut"?PartFeatureOperation.Cut:PartFeatureOperation.Add);}else if(edit.Kind.EndsWith("_sweep")){var f=id.GetObjectOfType<ExtrudeAlongPathFeature>()!;ok=Same(f.ProfileID,S(d,"profile_id"))&&NearlyEqual(f.Angle,N(d,"taper_angle"))&&f.ProfileOrientation==(S(d,"orientation")=="normal_to_path"?SweepProfileOrientation.NormalToPath:SweepProfileOrientation.ProfilePlane)&&f.PartOperation==(S(d,"part_operation")=="cut"?PartFeatureOperation.Cut:PartFeatureOperation.Add);}else if(edit.Kind.EndsWith("_hole",StringComparison.Ordinal)){var h=id.GetObjectOfType<HoleFeature>()!;var seat=RequestedSeat(d);using(var p=h.GetPlacement()){ok=h.SeatType==seat&&NearlyEqual(h.Diameter,N(d,"diameter"))&&h.IsFullDepth==B(d,"through")&&(h.IsFullDepth||NearlyEqual(h.Depth,N(d,"depth")))&&h.FlatBottom==B(d,"flat_bottom")&&(h.IsFullDepth||h.FlatBottom||NearlyEqual(h.BottomAngle,R(d,"bottom_angle_degrees")))&&p!=null&&(concentric==null?!d.TryGetProperty("center",out var c)?
  p.DefType==IppDefinitionType.TwoEdges&&NearlyEqual(p.Param1,N(d,"offset1"))&&NearlyEqual(p.Param2,N(d,"offset2"))&&p.Sector==d.GetProperty("sector").GetInt32():p.DefType==IppDefinitionType.Placement3D&&ModelManufacturingHistory.FixedPlacement(p).Center is{} actual&&c.EnumerateArray().Select((v,i)=>NearlyEqual(actual[i],v.GetDouble())).All(m=>m):p.DefType==IppDefinitionType.Concentric);
  // A concentric placement is also handed to ModelConcentricHole, which verifies it against the
  // host solid.
  if(concentric!=null&&p!=null)ModelConcentricHole.Verify(p,h.HostSolidID,concentric);
  // Seat checks run only if the earlier checks passed: counterbores compare depth, countersinks
  // compare angle in radians.
  if(ok&&seat!=HoleSeatType.None)ok=NearlyEqual(h.SeatDiameter,N(d,"seat_diameter"))&&(seat==HoleSeatType.Counterbore?NearlyEqual(h.SeatDepth,N(d,"seat_depth")):NearlyEqual(h.SeatAngle,R(d,"seat_angle_degrees")));}}else if(edit.Kind.EndsWith("_thread")){var t=id.GetObjectOfType<ThreadFeature>()!;ok=NearlyEqual(t.Pitch,N(d,"pitch"))&&t.IsRight==B(d,"right_handed")&&t.IsInternal==B(d,"internal")&&t.IsFullLength==B(d,"full_length")&&(t.IsFullLength||NearlyEqual(t.Length,N(d,"length")));
  }else if(edit.Kind.EndsWith("_circular_pattern")){var f=id.GetObjectOfType<CircularPatternFeature>()!;
  // The pattern count must match exactly, and the angle is compared in radians with NearlyEqual.
  ok=f.Size==d.GetProperty("count").GetInt32()&&NearlyEqual(f.Angle,R(d,"angle_degrees"));}
  else ok=id.GetObjectOfType<MirrorFeature>()!=null;Need(ok,"MODEL_UPDATE_FAILED","Native feature did not retain requested parameters.");
 }
 /// <summary>
 /// Runs the full write. Pattern kinds are forwarded to ModelPatternWriter before any local state
 /// is created.
 /// </summary>
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
 {if(((ModelManufacturingEdit)args.Operations.Single()).Kind.EndsWith("_circular_pattern",StringComparison.Ordinal))return ModelPatternWriter.Execute(ModelPatternRequest439.Translate(args),state,job,context,log);
  // tracker holds the open undo point. commit turns true once writing starts, and phase names the
  // current stage for the failure log. In the catch, an already recorded commit result is
  // returned. Otherwise the undo point is stopped, and either a set commit flag or a failed stop
  // turns the error into WRITE_OUTCOME_UNKNOWN. StopT clears tracker before stopping it, so a
  // repeated call does nothing, and Dispose runs even if Stop throws.
  McUndoPoint? tracker=null;Binding? native=null;bool commit=false;var id=McObjectId.Null;string phase="preflight";void StopT()
  {var p=tracker;tracker=null;if(p!=null)try{p.Stop();}finally{p.Dispose();}}
  // Datums created by the sketch frame or support writers. They are accepted as new model-space
  // entities and counted as path sources during verification.
  var createdDatums=new HashSet<McObjectId>();
  // A model-space entity that appeared during the write is accepted if it is one of the created
  // datums, or the mirror plane when that plane is a WorkPlane.
  bool Authored(ObjectId x){var handleId=McObjectId.FromHandle(x.Handle.Value,McDocument.ActiveDocument.ID);return createdDatums.Contains(handleId)||(!native!.Plane.IsNull&&native.Plane.GetObjectOfType<WorkPlane>()!=null&&handleId==native.Plane);}
  // Resolve runs in its own transaction, which is closed before any native write; the Binding
  // carries its results past that point. Cancellation is checked through the job.
  try{var edit=(ModelManufacturingEdit)args.Operations.Single();var d=edit.Definition;bool add=edit.Kind.StartsWith("add_");using(var preflight=state.Document.Database.TransactionManager.StartTransaction()){native=Resolve(edit,args,state,preflight,()=>job.CheckCancellation());}
     // The concentric placement is rebuilt from the source captured in Resolve. The using block
     // disposes it after the writes and checks.
     var concentric=native.Concentric==null?null:ModelConcentricHole.Prepare(native.Body.ID,native.Face,native.Edge1,native.Concentric);using(concentric)
     {if(native.Datum!=null)ModelDatumPlaneMirror353.PreWrite(native.Datum,args,state,()=>job.CheckCancellation());
       // A hole qualifies here only for a through set_model_hole edit with a fixed center on a
       // feature that is the body's last model item.
       HoleFeature? fromStockFace=edit.Kind=="set_model_hole"&&B(d,"through")&&d.TryGetProperty("center",out _)&&native.Feature==native.Views.LastModelItem?native.Feature.GetObjectOfType<HoleFeature>():null;
       // A plain, unsuppressed, full-depth hole keeps its extent: Hole runs in retain mode and the
       // clear-passage check runs after the rebuild.
       bool sourceOnlyStockFace=fromStockFace is{IsFullDepth:true,IsSuppressed:false,HoleType:HoleFeatureType.Hole};
       NativeModelHistory421.SetHoleExtent? retainedHoleExtent=null;
       // Other holes that are through, or that were full-depth before the edit, get their extent
       // from a native call loaded here. A non-null result also makes Hole defer the blind depth.
       if(!sourceOnlyStockFace&&edit.Kind.EndsWith("_hole",StringComparison.Ordinal)&&(B(d,"through")||(!add&&native.Feature.GetObjectOfType<HoleFeature>()!.IsFullDepth)))
       {
         // The delegate is only loaded here; it is called after the feature is written.
         retainedHoleExtent=NativeModelHistory421.LoadHoleExtent();
       }
       // This is the last cancellation point at which nothing has been written.
       job.CheckCancellation();
       // Checks the view followers against the body before the undo point opens.
       ModelViewFollowers.CheckStandalone(native.Body,native.Views,()=>job.CheckCancellation());
       // From here on commit is true, so any failure is reported as an unknown outcome rather than
       // as not started.
       tracker=new McUndoPoint(false);tracker.Start();commit=true;phase="native_write";
       // The second insertion step for view followers, now inside the undo point.
       if(add)ModelViewFollowers.PrepareInsertion(native.Views,false);
       // id starts as the edited feature, and the add branches replace it with the new feature's
       // ID. On a loft edit, trailing sections are removed until the count does not exceed the
       // source count, then the profile is set and sections 1 onward are set or appended. A new
       // loft uses Sources[0] as its profile and the rest as sections.
       id=native.Feature;
       // A sweep passes every source after the profile as a path parameter, and new sweeps always
       // replace the taper formula. A new hole uses the concentric definition, a fixed center, or
       // TwoEdges offsets on the support face. A new thread gets its front edge and an entity
       // update before Thread runs. An edited pattern angle is stored as an "R"-formatted
       // invariant degree expression. reference_plane replaces the mirror's plane through a record
       // copy.
       if(edit.Kind=="set_model_sketch_frame")ModelSketchFrame.Apply(id.GetObjectOfType<PlanarSketch>()!,native.Edge1,native.Edge2,d,createdDatums);
       else if(edit.Kind=="set_model_sketch_support")ModelSketchSupport.Apply(id.GetObjectOfType<PlanarSketch>()!,d,createdDatums);else if(edit.Kind=="set_model_extrusion_extent")ModelExtrusionExtentEditor.Apply(id.GetObjectOfType<ExtrudeFeature>()!,d,native.Face);
       else if(edit.Kind.EndsWith("_loft")){var loft=add?native.Body.AddLoftFeature(native.Sources[0],native.Sources.Skip(1).ToArray()):id.GetObjectOfType<LoftFeature>()!;Need(loft!=null,"MODEL_UPDATE_FAILED","Native loft feature creation failed.");id=loft.ID;if(!add){while(loft.SectionsCount>native.Sources.Length)Need(loft.RemoveSection(loft.SectionsCount-1),"MODEL_UPDATE_FAILED","Loft rejected section removal.");loft.ProfileID=native.Sources[0];for(int i=1;i<native.Sources.Length;i++)Need(i<loft.SectionsCount?loft.SetSection(i,native.Sources[i]):loft.AddSection(native.Sources[i]),"MODEL_UPDATE_FAILED","Loft rejected a section.");}loft.LoftType=LoftType.Regular;loft.PartOperation=S(d,"part_operation")=="cut"?PartFeatureOperation.Cut:PartFeatureOperation.Add;}
       else if(edit.Kind.EndsWith("_sweep")){var path=native.Sources.Skip(1).Select(source=>new McGeomParam{ID=source}).ToList();var sweep=add?native.Body.AddExtrudeAlongPathFeature(native.Sources[0],path):id.GetObjectOfType<ExtrudeAlongPathFeature>()!;Need(sweep!=null,"MODEL_UPDATE_FAILED","Native sweep feature creation failed.");id=sweep.ID;sweep.ProfileID=native.Sources[0];if(!add)Need(sweep.SetPath(path),"MODEL_UPDATE_FAILED","Native sweep rejected changed path.");sweep.ProfileOrientation=S(d,"orientation")=="normal_to_path"?SweepProfileOrientation.NormalToPath:SweepProfileOrientation.ProfilePlane;ModelSweepFactory.SetTaper(sweep,N(d,"taper_angle"),add||ModelExtrusionExtentEditor.ReplacesFormulas(d));sweep.PartOperation=S(d,"part_operation")=="cut"?PartFeatureOperation.Cut:PartFeatureOperation.Add;}
       else if(edit.Kind.EndsWith("_hole")){HoleFeature h;if(add){var fromHardware=d.TryGetProperty("center",out _);var value=concentric??IppDefinition.Create(fromHardware?IppDefinitionType.Placement3D:IppDefinitionType.TwoEdges);if(native.Concentric==null){value.TargetPlaneId=native.Face;if(fromHardware){Need(value.SetFixedPosition(new Point3d(d.GetProperty("center")[0].GetDouble(),d.GetProperty("center")[1].GetDouble(),d.GetProperty("center")[2].GetDouble())).IsSuccess(),"MODEL_UPDATE_FAILED","Native fixed placement rejected its center.");}else{value.SetAssocParams(new McGeomParam{ID=native.Edge1},new McGeomParam{ID=native.Edge2});value.Param1=N(d,"offset1");value.Param2=N(d,"offset2");value.Sector=d.GetProperty("sector").GetInt32();}}h=native.Body.AddHoleFeature(HoleFeatureType.Hole,value)!;Need(h!=null,"MODEL_UPDATE_FAILED","Native hole creation failed.");id=h.ID;}else h=id.GetObjectOfType<HoleFeature>()!;Hole(h,d,!add,retainedHoleExtent!=null,native.HoleOffsets,sourceOnlyStockFace);}else if(edit.Kind.EndsWith("_thread")){var thread=add?native.Body.AddThreadFeature(native.Face,B(d,"right_handed")):id.GetObjectOfType<ThreadFeature>()!;Need(thread!=null,"MODEL_UPDATE_FAILED","Native thread creation failed.");id=thread.ID;if(add){thread.FrontEdgeId=native.Edge1;thread.DbEntity.Update();}Thread(thread,d,add);
    }else if(edit.Kind.EndsWith("_circular_pattern")){var pattern=!add?id.GetObjectOfType<CircularPatternFeature>():native.Body.AddCircularPatternFeature(native.Sources,new McGeomParam{ID=native.Edge1},d.GetProperty("count").GetInt32(),R(d,"angle_degrees"));Need(pattern!=null,"MODEL_UPDATE_FAILED","Native circular pattern creation failed.");id=pattern.ID;pattern.Size=d.GetProperty("count").GetInt32();if(add)pattern.Angle=R(d,"angle_degrees");else{using var variables=native.Body.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.C2D_3DNet);Need(variables!=null&&variables.SetVariableExpression(pattern.AngleParamVarID,N(d,"angle_degrees").ToString("R",System.Globalization.CultureInfo.InvariantCulture)),"MODEL_UPDATE_FAILED","Native pattern angle expression was rejected.");}}
    else {if(d.TryGetProperty("reference_plane",out var refPlane))native=native with{Plane=ReferencePlane(refPlane.GetString()!)};var mirror=add?native.Body.AddMirrorFeature(native.Sources,native.Plane):id.GetObjectOfType<MirrorFeature>()!;Need(mirror!=null,"MODEL_UPDATE_FAILED","Native mirror creation failed.");id=mirror.ID;Need(mirror.SetPlane(native.Plane),"MODEL_UPDATE_FAILED","Native mirror plane was rejected.");}
    // A new feature is moved before the view followers' anchor item when it does not already
    // follow it, and the followers are then completed around it.
    var item=id.GetObjectOfType<HistoryItem>()!;if(add){if(item.OrderObjBefore!=native.Views.LastModelItem)Need(item.SetOrderObjBefore(native.Views.LastModelItem,false),"MODEL_UPDATE_FAILED","Feature predecessor was rejected.");ModelViewFollowers.CompleteInsertion(native.Views,id);}
     // The native extent call runs after the feature exists, because it needs the feature's ID.
     if(retainedHoleExtent!=null){
      // phase is recorded for the failure log.
      phase="set_hole_extent";
      var through=B(d,"through");
      // The native call takes the document, body and feature IDs as strings, with 1 meaning
      // through and 0 meaning blind.
      int extentResult=retainedHoleExtent(native.Body.DbEntity.Document.ID.ToString(),native.Body.ID.ToString(),id.ToString(),through?1:0);
      // A nonzero result is shown in hex, so -2147467259 would appear as 0x80004005.
      Need(extentResult==0,"MODEL_UPDATE_FAILED",$"Native hole extent was not confirmed (HRESULT 0x{extentResult:X8}).");
      // Depth was deferred in Hole, so it is written only after the extent has switched to blind.
      if(!through)id.GetObjectOfType<HoleFeature>()!.Depth=N(d,"depth");
     }
     // Pushes the feature's changes to its database entity before the global update.
     item.DbEntity.Update();
     phase="rebuild";
     // Global object update. Edits then get a part rebuild and a second update, while new features
     // rely on this update alone.
     McObjectManager.UpdateAll();
     if(!add){Need(native.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native model rebuild failed.");McObjectManager.UpdateAll();}
     // After rebuilding, a retained through hole on a stock face must still leave a clear passage
     // through the body.
     if(sourceOnlyStockFace)
     {phase="verify_through_passage";ModelThroughHole.EnsureClear(native.Body,fromStockFace!,state,()=>job.CheckCancellation());}
     job.CheckCancellation();
     phase="verify";
     // Every history item that existed before, other than external sources, must still exist, and
     // the new or edited feature must be present. Projected sources are read again in a fresh
     // transaction with no exemption, so an edited hole must now be healthy. VerifyValues then
     // checks the stored parameters.
     var current=ModelInventoryBudget.History(native.Body,()=>job.CheckCancellation());Need(native.Contents.Where(x=>!native.ExternalSources.Contains(x.ToString())).All(current.Contains)&&current.Contains(id),"MODEL_STATE_UNAVAILABLE","Existing history was lost.");var currentPaths=NativePathSources.Read(current,()=>job.CheckCancellation());currentPaths.UnionWith(createdDatums.Select(x=>x.ToString()));using(var verification=state.Document.Database.TransactionManager.StartTransaction())ProjectedHistorySources.Healthy(current.ToArray(),ProjectedHistorySources.Read(native.Body,current.ToArray(),state,verification,()=>job.CheckCancellation()),null);VerifyValues(id,edit,native.Concentric);
    // The thread must keep the IDs of any pitch or length drivers it had. After a switch to full
    // length, the retained length variable is checked again and its value must match the live
    // length within 1e-8.
    if(native.Thread!=null){var live=id.GetObjectOfType<ThreadFeature>()!;Need((native.Thread.Pitch.IsNull||live.PitchVarID==native.Thread.Pitch)&&(native.Thread.Length.IsNull||live.LengthVarID==native.Thread.Length),"MODEL_STATE_UNAVAILABLE","The native thread changed the identity of its existing pitch or length driver.");if(native.Thread.ToFullLength){var actualLength=IndependentThreadLength(live);Need(live.IsFullLength&&Math.Abs(actualLength-live.Length)<=1e-8,"MODEL_UPDATE_FAILED","The native full-length value and its retained local length driver differ.");}}
   // Confirms that the numeric offset drivers hold the values prepared in Resolve.
   if(native.HoleOffsets!=null)ModelHoleParameter412.VerifyNumeric(id.GetObjectOfType<HoleFeature>()!,native.HoleOffsets);
   // Retained driver expressions, suppression flags and profile consumers are checked. Loft
   // sections must match the ordered sources exactly, counting from section 0. Sweep paths must
   // match every source after the profile, in order.
   ModelNumericDriverEditor.VerifyRetained(item,native.RetainedDriverExpressions);VerifyRetained(native,id,add,()=>job.CheckCancellation());if(edit.Kind.EndsWith("_loft")){var loft=id.GetObjectOfType<LoftFeature>()!;Need(Enumerable.Range(0,loft.SectionsCount).Select(i=>loft.GetSection(i)!.ID).SequenceEqual(native.Sources),"MODEL_UPDATE_FAILED","Loft lost ordered section bindings.");}if(edit.Kind.EndsWith("_sweep")){Need(id.GetObjectOfType<ExtrudeAlongPathFeature>()!.GetPath().Select(p=>p.ID).SequenceEqual(native.Sources.Skip(1)),"MODEL_UPDATE_FAILED","Sweep lost ordered path bindings.");}
    // The body's last part item must be the new feature when it was added with no view followers,
    // and the recorded last history item otherwise. For edits, history excluding path and external
    // sources must contain exactly the same IDs as before.
    Need(item.HostSolidID==native.Body.ID&&native.Body.LastPartItemID==(add&&native.Views.ViewIds.Length==0?id:native.Views.LastHistoryItem),"MODEL_STATE_UNAVAILABLE","Feature ownership or final history link changed.");if(!add)Need(current.Where(x=>!currentPaths.Contains(x.ToString())&&!native.ExternalSources.Contains(x.ToString())).ToHashSet().SetEquals(native.Contents.Where(x=>!native.ExternalSources.Contains(x.ToString()))),"MODEL_STATE_UNAVAILABLE","Editing parameters changed existing history identities.");
    // A new feature that was given sources must list all of them among its dependencies. Any
    // mirror must depend on its plane.
    if(add&&native.Sources.Length!=0){var dependsOn=item.GetDependsOn(false,false)??new List<McObjectId>();Need(native.Sources.All(dependsOn.Contains),"MODEL_STATE_UNAVAILABLE","Pattern lost a requested source dependency.");}if(edit.Kind.EndsWith("_mirror")){Need(item.GetDependsOn(false,false)?.Contains(native.Plane)??false,"MODEL_STATE_UNAVAILABLE","Mirror did not retain the requested plane dependency.");}if(native.Views.HasFollowers)
    {
     // New features use the insertion-specific follower check, and edits use the general one.
     if(add)ModelViewFollowers.VerifyAfterInsertion(native.Body,native.Views,id,()=>job.CheckCancellation());
     else ModelViewFollowers.Verify(native.Body,native.Views,()=>job.CheckCancellation());
    }
    // Exactly one Solid3d in model space may map to the body's ID. Entities added during the write
    // must be that solid or authored datums. The only entity allowed to disappear is the original
    // source, whose handle can change when the body is replaced. The resulting solid must be
    // nonempty and keep its layer.
    EntityRef target;using(var verify=state.Document.Database.TransactionManager.StartTransaction()){var inventory=Inventory(state.Document.Database,verify);var matches=inventory.Where(x=>verify.GetObject(x,OpenMode.ForRead) is Solid3d&&McObjectId.FromHandle(x.Handle.Value,McDocument.ActiveDocument.ID)==native.Body.ID).ToArray();Need(matches.Length==1,"OBJECT_IDENTITY_MISMATCH","Native representation is not unique.");Need(inventory.Except(native.Inventory).All(x=>x==matches[0]||Authored(x))&&native.Inventory.Except(inventory).All(x=>x==native.Source),"MODEL_STATE_UNAVAILABLE","Unrelated entities changed membership.");var result=(Solid3d)verify.GetObject(matches[0],OpenMode.ForRead);Need(!result.IsNull&&result.Layer==native.Layer,"MODEL_UPDATE_FAILED","Resulting body is empty or changed layer.");target=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(matches[0].Handle.ToString()));}
    // For datum mirrors, the parameters and mirror metadata serialized together must stay under
    // 245760 bytes, which is 240 × 1024.
    var current_parameters=ModelManufacturingHistory.Parameters(id,null,false);Need(current_parameters!=null,"MODEL_STATE_UNAVAILABLE","Result feature parameters are unavailable.");var post_parameters=Wire.Element(current_parameters);ModelDatumPlaneRead353? post_mirror=null;if(native.Datum is not null){using(var datumcontext=state.Document.Database.TransactionManager.StartTransaction()){post_mirror=ModelDatumPlaneMirror353.Verify(native.Datum,native.Body,id,args,state,datumcontext,()=>job.CheckCancellation());Need(JsonSerializer.SerializeToUtf8Bytes(new{parameters=post_parameters,mirror=post_mirror},Wire.Json).Length<245760,"ENTITY_TOO_LARGE","Actual native mirror/datum metadata exceeds the common transport budget; use focused reads.");}}
    // BeginCommit is called before the undo point closes. Suppression, consumers and hole offsets
    // are then checked again against the state after closing.
    job.BeginCommit();StopT();VerifyRetained(native,id,add,()=>job.CheckCancellation());if(native.HoleOffsets!=null)ModelHoleParameter412.VerifyNumeric(id.GetObjectOfType<HoleFeature>()!,native.HoleOffsets);
    // Datum mirrors are checked again after closing, and the target and parameters are refreshed
    // from the current representation.
    if(native.Datum!=null){phase="verify_after_native_close";using var closed=state.Document.Database.TransactionManager.StartTransaction();post_mirror=ModelDatumPlaneMirror353.Verify(native.Datum,native.Body,id,args,state,closed,()=>job.CheckCancellation());var representation=ModelHistoryEditGuard.CurrentRepresentation(native.Body,state,closed,()=>job.CheckCancellation());target=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(representation.Handle.ToString()));var closed_parameters=ModelManufacturingHistory.Parameters(id,null,false);Need(closed_parameters!=null,"MODEL_STATE_UNAVAILABLE","Native mirror parameters are unavailable after native closure.");post_parameters=Wire.Element(closed_parameters);}
    // A target handle that differs from the requested handle is reported as a replacement.
    var originalReference=new EntityRef(args.BridgeId,args.DocumentId,edit.Handles[0]);var replacement=originalReference.handle!=target.handle;var committedChange=new ModelManufacturingChange(edit.Kind,target,native.Body.ID.ToString(),id.ToString(),post_parameters,post_mirror);
    // The replaced and replacement lists are filled only for a replacement.
    var change=new ModifiedEntities(args.OperationId,"committed",false,new[]{target},replacement?new[]{originalReference}:Array.Empty<EntityRef>(),replacement?new[]{target}:Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,new[]{committedChange},null,null,null,null,null,null,null,null,null,null,null,null,null);
    // Warnings are made distinct with ordinal comparison. The full receipt is size-checked for
    // datum mirrors before follower warnings are added and the commit is recorded.
    var warnings=new List<string>{
      "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
      "NATIVE_FEATURE_CHANGED: Review the resulting feature group and its dependent geometry; retained parameters alone do not establish engineering correctness."};if(native.Datum!=null)warnings.AddRange(native.Datum.Part.Warnings);if(edit.Kind.EndsWith("_thread"))warnings.Add("THREAD_REPRESENTATION_UNVERIFIED: Native ThreadFeature is stored. This does not certify a physical helical B-rep; do not claim physical helical geometry from feature metadata alone.");var r=Result.Ok(job.OriginalRequestId,change,context,warnings.Distinct(StringComparer.Ordinal).ToArray());if(native.Datum!=null)Need(JsonSerializer.SerializeToUtf8Bytes(r,Wire.Json).Length<=245760,"ENTITY_TOO_LARGE","Actual native mirror/datum receipt exceeds the common transport budget.");r=ModelViewFollowers.WithWarnings(r,new[]{native.Views});job.RecordCommit(r);return r;}}
  catch(System.Exception error)
  {var committed=job.CommittedResult;if(committed!=null)return committed;System.Exception? rollbackError=null;try{StopT();}catch(System.Exception stopError){rollbackError=stopError;}var unknown=commit||rollbackError!=null;{var rollbackNote="ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";var code=error is DomainException de?de.Error.code:error is OperationCanceledException?"CANCELLED":"MODEL_MANUFACTURING_FAILED";log.Write(job.Operation,job.OriginalRequestId,"manufacturing_failure",0,phase,job.OperationId);return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native feature outcome is unverified. Inspect body/history before dependent work.":error.Message,unknown?"unknown":"not_started",context,new{operation_kind=code,phase,message=error.Message,affected_entity=native==null?null:native.Body.ID.ToString(),feature_id=id.ToString(),details=(error as DomainException)?.Error.details,cleanup_outcome=rollbackError?.Message}) with{warnings=new[]{rollbackNote}};}}}
 /// <summary>
 /// The tolerance is relative above magnitude 1 and absolute below it. For example, 1000 and
 /// 1000.000005 differ by 5e-6, which is within 1e-5, so they count as equal; 0.5 and 0.50000002
 /// differ by 2e-8, which exceeds 1e-8, so they do not.
 /// </summary>
 internal static bool NearlyEqual(double x,double y)=>Math.Abs(x-y)<=1e-8*Math.Max(1,Math.Max(Math.Abs(x),Math.Abs(y)));
}
