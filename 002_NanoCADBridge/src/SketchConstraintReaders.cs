/*
 * Reads the parametric history and 2D constraints of one MultiCAD sketch and returns them as
 * anonymous response objects. Read checks the bridge document, then hands the body handle to
 * ReadMultiCad. ReadMultiCad matches the active MultiCAD document, finds the sketch in the body's
 * part contents or among the document's free-standing sketches, and opens its constraints manager.
 * It then lists each constraint with its operands and parameter. It can also assess proposed
 * constraints, compare native full-constraint status with the computed remaining freedom, and
 * measure smooth joints. Most failures in the optional parts go into reason fields instead of
 * aborting the read.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using NanoCAD.Contracts;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Ipc;
using Mc3D = Multicad.Mc3D;
namespace NanoCADBridge;
/// <summary>
/// Returns null when the node is not a sheet-metal solid. It throws when the interface's feature or
/// solid ids differ from the requested node and body. It reports variable ids only, not values.
/// </summary>
static class SheetMetalHistory{public static object? Read(McObjectId nodeId,McObjectId bodyId){var n=nodeId.GetObject();if(n is not Mc3D.ISmSolid s)return null;if(n.ID!=nodeId||s.FeatureEnt.ID!=nodeId||s.Solid.ID!=bodyId)throw new DomainException("OBJECT_IDENTITY_MISMATCH","Sheet metal interface does not match the requested feature and body.");return new{kind="sheet_solid",sketch=OptionalId(s.ProfileID),extrusion=s.ExtrusionType.ToString(),reversed_direction=s.IsReversedDirection,distance=OptionalId(s.Dist1VarID),second_distance=OptionalId(s.Dist2VarID),thickness=OptionalId(s.ThicknessVarID),bend_radius=OptionalId(s.RadiusVarID),variable_reader="get_model_variables in the same context; variable role depends on profile and extrusion mode"};}
    /// <summary>
    /// Maps a null MultiCAD id to null so absent variables serialize as null rather than as an id
    /// string.
    /// </summary>
    internal static string? OptionalId(McObjectId id)=>id.IsNull?null:id.ToString();
}
static class SketchConstraintsReader{
 /// <summary>
 /// The first handle is parsed as hexadecimal, for example "1A" becomes 26. It must resolve to a
 /// live, unerased entity whose owner is modelId. The MultiCAD assemblies must already be loaded by
 /// name before any MultiCAD type is touched.
 /// </summary>
 public static object Read(Arguments args,DocumentState state,Transaction tx,ObjectId modelId,string instance,CancellationToken cancellation){var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);if(!loaded.Contains("mapimgd")||!loaded.Contains("MapiBaseTypes"))throw new DomainException("CAPABILITY_UNAVAILABLE","MultiCAD runtime is not already loaded.");var raw=(long)ulong.Parse(args.Handles[0],NumberStyles.HexNumber,CultureInfo.InvariantCulture);if(!state.Document.Database.TryGetObjectId(new Handle(raw),out var oid)||oid.IsNull||!oid.IsValid)throw new DomainException("OBJECT_NOT_FOUND","Body not found.");if(oid.IsErased||oid.IsEffectivelyErased)throw new DomainException("OBJECT_ERASED","Body was erased.");if(tx.GetObject(oid,OpenMode.ForRead)is not Entity e||e.OwnerId!=modelId)throw new DomainException("OUT_OF_SCOPE","A top-level Model Space body is required.");return ReadMultiCad(args,state,tx,raw,instance,cancellation);}
 /// <summary>
 /// Because this method cannot be inlined, the MultiCAD types it references are bound only when it
 /// is compiled on first call, which comes after Read's assembly check.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] private static object ReadMultiCad(Arguments args,DocumentState state,Transaction tx,long handle,string instance,CancellationToken cancellation){void cancel()=>cancellation.ThrowIfCancellationRequested();
 // Full paths are compared case-insensitively, so an unnamed drawing or a different active drawing
 // is rejected before any MultiCAD id is built.
 var current=McDocument.ActiveDocument;if(current==null||!state.Document.IsNamedDrawing||!string.Equals(Path.GetFullPath(current.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase))throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","MultiCAD active document differs from the requested document.");
 // The same handle is reinterpreted inside the active MultiCAD document. The returned object's ID
 // must equal the requested id.
 var id=McObjectId.FromHandle(handle,current.ID);var body=id.GetObjectOfType<Mc3D.Mc3dSolid>();if(body==null||body.ID!=id)throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Source is not a matching Mc3dSolid.");
 var contents=body.GetPartContents(false);cancel();if(contents==null)throw new DomainException("ANALYSIS_LIMIT_EXCEEDED","Body history is unavailable.");
 // Exactly one string match in the body's history selects that sketch. With no match and document
 // scope allowed, a document sketch is accepted only if it has no host solid. Two or more matches,
 // or no match without document scope, are out of scope.
 var candidates=contents.Where(x=>x.ToString()==args.ModelObjectId).ToArray();Mc3D.PlanarSketch? sketch;if(candidates.Length==1)sketch=candidates[0].GetObjectOfType<Mc3D.PlanarSketch>();else if(candidates.Length==0&&args.DocumentSketchScope){sketch=ModelSketchLifecycleReader362.Resolve(args.ModelObjectId,((McDbObject)body.DbEntity).Document,cancel);if(!sketch.HostSolidID.IsNull)throw new DomainException("OUT_OF_SCOPE","Choose an independent construction sketch or a sketch from the selected body's current history.");}else throw new DomainException("OUT_OF_SCOPE","Sketch is not in this body's current history.");
 if(sketch==null||sketch.ID.ToString()!=args.ModelObjectId)throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Selected item is not the requested PlanarSketch.");
 // The sketch and the body must belong to the same MultiCAD document object.
 var sketchId=sketch.ID;if(sketch.DbEntity?.Document?.ID!=((McDbObject)body.DbEntity).Document.ID)throw new DomainException("CONSTRAINT_SCOPE_MISMATCH","The exact sketch and body owner differ.");
 // The manager is disposed when the using block ends. Its reported sketch id must equal the
 // requested one; on mismatch the error details carry the native ids for diagnosis.
 using(var manager=NativeSketchMembers385.Manager(sketch)){cancel();if(manager==null)throw new DomainException("CAPABILITY_UNAVAILABLE","MCS constraints manager is unavailable.");var type=manager.ConstraintsNetworkType;var nativeScope=manager.PlanarSketchId;if(nativeScope!=sketchId)throw new DomainException("CONSTRAINT_SCOPE_MISMATCH","Native manager does not identify the requested sketch and document scope.",details:new{expected=sketchId.ToString(),actual=nativeScope.IsNull?null:nativeScope.ToString(),constraint_network_type=type.ToString(),scope_id=manager.ScopeId.IsNull?null:manager.ScopeId.ToString(),document_id=manager.DocumentId.IsNull?null:manager.DocumentId.ToString()});
 var inventory=NativeSketchInventory.Read(manager,sketch,cancel);var ids=inventory.Ids;
 // Every non-null operand of every proposed constraint must name a member captured in the
 // snapshot. One unknown id rejects the whole proposal.
 object? measurement=null;SketchMobilityReport? proposed=null;string? preflightReason=null;if(args.ProposedConstraints is{Length:>0}requested)try{var snapshot=NativeSketchMembers385.Capture(sketch,state,tx,cancel,manager,inventory.Ids);var bound=new HashSet<string>(snapshot.Members.Select(m=>m.Id.ToString()),StringComparer.Ordinal);if(!requested.SelectMany(s=>new[]{s.First,s.Second,s.Third}.OfType<string>()).All(bound.Contains))throw new DomainException("SKETCH_BINDING_UNAVAILABLE","At least one operand has no exact native edit binding in this sketch.");
// Planning failures downgrade to editable=false with a reason. RESPONSE_LIMIT_EXCEEDED and
// INVALID_ARGUMENT are not caught and abort the whole read.
NativeSketchMembers385.ValidateInputs(requested,snapshot);var supplied=NativeSketchMobility.Plan(snapshot,manager,inventory.Ids,inventory.Complete,requested,cancel,null,args.PreserveMotion);proposed=supplied;measurement=new{editable=inventory.Complete,reason=inventory.Complete?null:inventory.Reason};}catch(DomainException e) when(e.Error.code is not "RESPONSE_LIMIT_EXCEEDED" and not "INVALID_ARGUMENT"){measurement=new{editable=false,reason=e.Message};}catch(Teigha.Runtime.Exception e){measurement=new{editable=false,reason=e.Message};}
       // Runs only if the planning above produced no report. Its own failure is stored in
       // preflightReason instead of being thrown.
       try{proposed??=NativeSketchMobilityReader.Read(sketch,manager,inventory,args.ProposedConstraints,args.PreserveMotion,cancel);}catch(DomainException e) when(e.Error.code is not "RESPONSE_LIMIT_EXCEEDED" and not "INVALID_ARGUMENT"){preflightReason=e.Message;
}catch(Teigha.Runtime.Exception e){preflightReason=e.Message;}
 // A native check that throws leaves native_fully_constrained null rather than failing the whole read.
 bool? native=null;try{native=sketch.IsFullyConstrained();}catch(System.Exception e) when(e is Teigha.Runtime.Exception or NotSupportedException or NotImplementedException or COMException){}
 // For example, native=true with remaining_dof=0 gives "agrees", and native=true with
 // remaining_dof=2 gives "differs". If either side is missing the result is "unavailable".
 string preflightAgreement=native is {} complete&&proposed?.remaining_dof is int remaining?(complete==(remaining==0)?"agrees":"differs"):"unavailable";
 // The smooth list exists only when requested. The member snapshot for smooth measurement is
 // captured lazily, at most once.
 var constraints=new List<object>();var smooth=args.MeasureSmooth?new List<object>():null;NativeSketchMembers385.Snapshot? smoothInputs=null;string? smoothCaptureFailure=null;
 // A missing constraint info is skipped when the inventory is already incomplete but is fatal
 // otherwise. A failed snapshot capture is remembered, so later smooth constraints reuse the
 // failure instead of retrying.
 for(var i=0;i<ids.Count;i++){cancel();using var info=manager.GetConstraintInfo(ids[i]);if(info==null&&!inventory.Complete)continue;if(info==null)throw new DomainException("CONSTRAINTS_UNAVAILABLE","Constraint details are unavailable.");if(smooth!=null&&info.Type==ConstraintType.Smooth){if(smoothInputs==null&&smoothCaptureFailure==null)try{smoothInputs=NativeSketchMembers385.Capture(sketch,state,tx,cancel,manager,ids);}catch(DomainException e) when(e.Error.code!="RESPONSE_LIMIT_EXCEEDED"){smoothCaptureFailure=e.Message;}catch(Teigha.Runtime.Exception e){smoothCaptureFailure=e.Message;}
 smooth.Add(smoothInputs==null?new{constraint=ids[i].ToString(),status="unavailable",reason=smoothCaptureFailure}:MeasureSmooth(ids[i].ToString(),smoothInputs,info.FirstObject,info.SecondObject));}
 // The parameter is reported only for dimensional constraints with a finite value. Linear types
 // are in drawing units, Angle in radians, and other dimensional types in unspecified native
 // units.
 double parameter=info.Param;constraints.Add(new{mc_id=ids[i].ToString(),type=info.Type.ToString(),is_geometrical=info.IsGeometrical,is_dimensional=info.IsDimensional,first=PointRef(info.FirstObject),second=PointRef(info.SecondObject),third=PointRef(info.ThirdObject),parameter_value=info.IsDimensional&&double.IsFinite(parameter)?parameter:(double?)null,parameter_value_unit=info.Type is ConstraintType.Length or ConstraintType.HorizontalLength or ConstraintType.VerticalLength or ConstraintType.Radius or ConstraintType.Diameter ?"drawing_units":info.Type==ConstraintType.Angle ?"radians":info.IsDimensional ?"native_constraint_units":"not_applicable",variable_id=optText(info.VarId),variable_name=Text(info.VarName),variable_expression=Text(info.VarExpression),dimension_id=optText(info.DimId)});
 }
            // One last cancellation check, so the presentation probe and response build do not
            // start after a cancel request.
            cancel();
            // The membership label follows how the sketch was found: a single history match gives
            // "body_history", otherwise the document-scope path was taken.
            return new{source_ref=new EntityRef(instance,state.Id,args.Handles[0]),sketch_id=sketchId.ToString(),sketch_membership=candidates.Length==1?"body_history":"same_document_construction",network=type.ToString(),manager_document_id=optText(manager.DocumentId),scope_id=optText(manager.ScopeId),identity_scope="bridge_document_revision",reference_coordinate_system="native_constraint_reference",solver_status="not_evaluated",constraints_complete=inventory.Complete,native_fully_constrained=native,native_mobility_agreement=preflightAgreement,inventory_source=inventory.Source,inventory_routes=inventory.Routes,proposal_binding=measurement,inventory_unavailable_reason=inventory.Reason,mobility=proposed,mobility_unavailable_reason=preflightReason,constraints=constraints,smooth_measurements=smooth,presentation=SketchVisibilityState436.Observe(body,sketch,cancel)};}}
/// <summary>
/// Both operands must resolve to a unique start or end point. The gap is their Euclidean distance,
/// for example (0,0,0) and (3,4,0) give 5.
/// </summary>
private static object MeasureSmooth(string constraint,NativeSketchMembers385.Snapshot inputs,IConstraintObjectInfo first,IConstraintObjectInfo second){
    try{var a=Endpoint(first,inputs);var b=Endpoint(second,inputs);var joint=Math.Sqrt(a.Point.Zip(b.Point,(x,y)=>(x-y)*(x-y)).Sum());
        double? angle=null;string? boundaryReason=null;
        // A failed angle evaluation still keeps the measured gap, so the entry becomes "partial"
        // rather than "unavailable".
        try{angle=NanoCAD.Contracts.SplineConstraintGeometry445.ContinuationAngle(a.Member.Curve,a.PointName,b.Member.Curve,b.PointName);}catch(NanoCAD.Contracts.DomainException e){boundaryReason=e.Message;}
        return new{constraint,status=angle==null?"partial":"measured",reason=boundaryReason,first=new{member=a.Member.Id.ToString(),selector=a.Selector,point=a.Point},second=new{member=b.Member.Id.ToString(),selector=b.Selector,point=b.Point},position_gap=joint,position_units="drawing_units",continuation_angle=angle,angle_units="radians"};}
    catch(DomainException e){return new{constraint,status="unavailable",reason=e.Message};}
    catch(Teigha.Runtime.Exception e){return new{constraint,status="unavailable",reason=e.ErrorStatus.ToString()};}}
 /// <summary>
 /// Passes null and texts of up to 8192 characters unchanged; anything longer fails the whole read.
 /// </summary>
 static string? Text(string? text)=>text!=null&&text.Length>8192?throw new DomainException("ENTITY_TOO_LARGE","Constraint text exceeds8192 characters."):text;
 internal static string? optText(McObjectId id)=>id.IsNull?null:id.ToString();
 /// <summary>
 /// Coordinates are returned only when all three are finite. All-NaN is reported as a whole-object
 /// or unspecified reference, and any other mix as non-finite.
 /// </summary>
 internal static object? PointRef(IConstraintObjectInfo? info){if(info==null||info.ObjectId.IsNull)return null;Point3d p=info.PointRefOnObject;var xyz=new[]{p.X,p.Y,p.Z};var finite=xyz.All(double.IsFinite);return new{object_id=info.ObjectId.ToString(),subentity_id=optText(info.SubentId),polyline_segment_index=info.PolylineSegmentIndex,point=finite?xyz:null,point_unavailable_reason=finite?null:xyz.All(double.IsNaN)?"whole_object_or_unspecified_native_point":"non_finite_native_reference"};}
 /// <summary>Resolve a native smooth constraint operand to a unique current sketch endpoint.</summary>
 private static (NativeSketchMembers385.Member Member,string Selector,string PointName,double[] Point) Endpoint(IConstraintObjectInfo? reference,NativeSketchMembers385.Snapshot inputs){if(reference==null||reference.ObjectId.IsNull)throw new DomainException("SMOOTH_ENDPOINT_UNAVAILABLE","The native constraint has no operand reference.");var matches=inputs.Members.Where(m=>m.Id==reference.ObjectId||(m.ObjectId==reference.ObjectId&&(m.Segment is not int s||s==reference.PolylineSegmentIndex))).ToArray();if(matches.Length!=1)throw new DomainException("SMOOTH_ENDPOINT_UNAVAILABLE","The native operand does not identify one current sketch member.");var member=matches[0];var selector=NativeSketchMembers385.PointRole(inputs,member,reference);if(selector is not ("start" or "end"))throw new DomainException("SMOOTH_ENDPOINT_UNAVAILABLE","The native selector does not identify a unique current endpoint.");var point=NativeSketchMembers385.Point(inputs,member,selector);return (member,selector,NativeSketchMembers385.EndpointName(inputs,member,selector),new[]{point.X,point.Y,point.Z});}
}
