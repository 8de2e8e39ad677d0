/*
 * Reads, creates and edits native polar and path associative arrays in ordinary Model space,
 * verifying each write. Execute opens a transaction and calls Resolve to turn the single requested
 * operation into a Plan. Create then builds a new array, or Set replaces only the requested fields
 * on an existing one, after which MarkExistingController441 asks that array's controller to
 * re-evaluate. After the network is evaluated, the array is read back through the same observation
 * shape that Read produces, and Verify rejects any drift from the inputs or the before-state. Two
 * callbacks are shared by all steps: `at` records the current stage and checks cancellation, and
 * `begin` flags that native mutation started, which turns later failures into an unknown outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static class CadAssociativeArray441
{
    /// <summary>
    /// Stored in every observation and therefore part of the hashed array_token, so changing this
    /// text changes every token clients hold.
    /// </summary>
    const string Expressions="unavailable: installed managed expression/evaluator getter arguments are passed by value; requested numeric setters replace only their own fields with literals";
    /// <summary>
    /// Added to the warnings of every result, success or failure, because the path-identity and
    /// rollback limits apply whichever branch ran.
    /// </summary>
    const string Warning="NATIVE_ASSOCIATIVE_ARRAY: Native polar/path action network acquires source geometry. Use actual returned root/source IDs. For path arrays inspect path_binding_observation: a null path_handle means the native source identity is unavailable, including after DWG reopen; readable item geometry does not prove that identity. Sparse numeric changes replace requested fields with literals; unrequested native parameters remain. Undo/rollback is not guaranteed; inspect unknown without replay.";
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable flow analysis treat the condition as true
    /// after the call. That is why casts and member access after a Need need no further null
    /// checks. Failures default to OUT_OF_SCOPE unless a more specific code is passed.
    /// </summary>
    static void Need([DoesNotReturnIf(false)]bool ok,string message,string code="OUT_OF_SCOPE"){if(!ok)throw new DomainException(code,message,false,null);}
    /// <summary>
    /// An id counts as live only when it is non-null, valid, not erased itself and not erased
    /// through its owner.
    /// </summary>
    static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
    /// <summary>
    /// Handles go through the shared normalizer, so string comparisons against request handles and
    /// observation fields use the same form.
    /// </summary>
    static string Id(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
    static double[] Point(Point3d value)=>[value.X,value.Y,value.Z];
    static double[] Vector(Vector3d value)=>[value.X,value.Y,value.Z];
    /// <summary>
    /// The tolerance is relative, 1e-8 of the larger magnitude, and becomes an absolute 1e-8 below
    /// 1. For example, 1000 and 1000.000005 differ by 5e-6, which is within the limit of 1e-5, so
    /// they are near.
    /// </summary>
    static bool Near(double a,double b)=>Math.Abs(a-b)<=1e-8*Math.Max(1.0,Math.Max(Math.Abs(a),Math.Abs(b)));
    /// <summary>
    /// Maps any angle into [0,360) even for negative input, because C# % keeps the sign. For
    /// example, -90 gives (-90+360)%360 = 270, and 720 gives (0+360)%360 = 0.
    /// </summary>
    static double Angle(double value)=>((value%360.0)+360.0)%360.0;
    /// <summary>
    /// The second test covers values that straddle the wrap. After normalizing, 359.9999999999 and
    /// 0 differ by almost 360, which Near accepts as 360, so they count as the same angle.
    /// </summary>
    static bool SameAngle(double a,double b)=>Near(Angle(a),Angle(b))||Near(Math.Abs(Angle(a)-Angle(b)),360.0);
    /// <summary>
    /// Only the two create operations return true; the set operations work on an existing root.
    /// </summary>
    static bool Creates(EditSpec edit)=>edit is CreateAssociativePolarArray441 or CreateAssociativePathArray441;
    /// <summary>
    /// Hashes the observation together with the root's stored properties into an uppercase hex
    /// SHA-256 string. Resolve compares this token with the one a client echoes back. The
    /// evaluation and item-geometry fields are stripped first, so evaluation results never change
    /// the token. array_token is still empty when the hash is taken.
    /// </summary>
    static string Token(object observed,Entity root)
    {
        var document=JsonSerializer.SerializeToNode(observed,Wire.Json)!.AsObject();
        document.Remove("evaluation_observation");
        document.Remove("item_geometry_observation");
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{document,root=EntityAdapter.StoredProperties(root)},Wire.Json)));
    }
    /// <summary>
    /// The exact-type test sends only true Spline instances to the NURBS checks; every other
    /// entity, including Spline subclasses, goes through the general CadModifier check.
    /// </summary>
    static void CheckGeometry441(Entity entity,System.Action cancel)
    {
        if(entity.GetType()!=typeof(Spline))
        {
            CadModifier.CheckGeometry(entity,cancel,false,null);
            return;
        }
        // The spline read is bounded by the same 8388608 budget used elsewhere for native reads.
        var spline=CadNativeCurveInspection342.ReadSpline((Spline)entity,cancel,8388608);
        NativeCurveRead342.RequireFinite(spline,cancel);
        // This needs a positive degree, some control points, at least two knots, a start parameter
        // below the end parameter and knots that never decrease; repeated knots pass. A rational
        // spline needs one weight per control point, while a non-rational one may carry none or
        // exactly one per control point. For example, 4 control points with 3 weights fail.
        Need(spline.degree>0&&spline.control_points.Length>0&&spline.knots.Length>1&&spline.end_parameter>spline.start_parameter&&spline.knots.Zip(spline.knots.Skip(1),static(a,b)=>a<=b).All(static value=>value)&&
            (spline.rational?spline.weights.Length==spline.control_points.Length:spline.weights.Length==0||spline.weights.Length==spline.control_points.Length),"Native array Spline needs its complete finite NURBS definition and increasing parameter domain.","INVALID_GEOMETRY");
        // Control points, end points, fit points and even fit tangents all have to pass the same
        // three-coordinate, |Z|<=1e-9 rule, with a cancellation check on each.
        foreach(var point in spline.control_points)Point(point);
        Point(spline.start_point);
        Point(spline.end_point);
        var fit=spline.native_inspection.fit_data;
        if(fit is not null)
        {
            foreach(var point in fit.points)Point(point);
            if(fit.start_tangent is not null)Point(fit.start_tangent);
            if(fit.end_tangent is not null)Point(fit.end_tangent);
        }
        // Nothing is projected. A single point with Z of 1e-6 rejects the whole spline with
        // PLANAR_GEOMETRY_REQUIRED.
        void Point(double[] point)
        {
            cancel();
            Need(point.Length==3&&Math.Abs(point[2])<=1e-9,"The complete native array Spline must lie in WCS XY/Z=0; no projection is performed.","PLANAR_GEOMETRY_REQUIRED");
        }
    }
    /// <summary>
    /// Produces a JSON snapshot of a path curve. Verify compares these snapshots by raw text to
    /// detect any change in path geometry between planning and readback.
    /// </summary>
    static System.Text.Json.JsonElement PathGeometry441(Curve path,System.Action cancel)=>path.GetType()==typeof(Spline)?CadRetainedSolidPath392.StableShape(path,cancel):Wire.Element(CadContourBudget344.Geometry(path,cancel));
    /// <summary>
    /// Every probe is kept as a nullable value, so facts that were never read stay null in the
    /// observation and are not reported as false. Identity is granted only when the binding is
    /// simple and not external, the leaf is live, opens as a Curve, and shares the root's owner and
    /// database. Native and wrapper failures become an unavailable reason instead of propagating.
    /// </summary>
    static (string?Handle,AssociativePathBindingObservation441 Observation) ReadPathBinding441(AssocArrayPathParameters path,Entity root,Transaction tr,System.Action cancel)
    {
        bool? simple=null,external=null,space=null,database=null,live=null;
        string? handle=null,identity=null,unavailable=null;
        try
        {
            cancel();
            // Both the held edge reference and its compound id are disposed when the try block
            // ends, including on exceptions.
            using var held=path.Path;using var binding=((SubentRef)held).Entity;
            var leaf=binding.LeafId;
            live=Live(leaf);
            // The raw handle is still reported for a valid but erased or foreign leaf, even though
            // identity may be withheld.
            handle=leaf.IsNull||!leaf.IsValid?null:Id(leaf);
            simple=binding.IsSimpleObjectId;
            external=binding.IsExternal;
            // The leaf is opened only when it is simple, local and live; otherwise item stays null
            // and the owner and database facts stay null.
            var item=simple.GetValueOrDefault()&&external==false&&live.GetValueOrDefault()?tr.GetObject(leaf,OpenMode.ForRead)as Entity:null;
            if(item is not null)
            {
                space=item.OwnerId==root.OwnerId;
                database=ReferenceEquals(item.Database,root.Database);
            }
            // The first failed condition in this chain gives the reason. For example, a live,
            // simple, local leaf that opens as text yields native_target_not_curve. A leaf that
            // could not be opened also lands there, because a null item is not a Curve.
            if(simple.GetValueOrDefault()&&external==false&&live.GetValueOrDefault()&&item is Curve&&space.GetValueOrDefault()&&database.GetValueOrDefault())identity=Id(leaf);
            else unavailable=simple!=true?"native_identity_not_simple":external==true?"native_identity_external":live!=true?"native_leaf_not_live":item is not Curve?"native_target_not_curve":database!=true?"native_target_database_mismatch":"native_target_space_mismatch";
        }
        catch(Teigha.Runtime.Exception exception)
        {
            // Cancellation is checked before recording the failure, so a cancel always wins over a
            // read-failure reason.
            cancel();
            unavailable="native_identity_read_failed: "+exception.ErrorStatus;
        }
        catch(InvalidOperationException)
        {
            cancel();
            unavailable="native_identity_read_failed: invalid_native_state";
        }
        cancel();
        // The state is "live_identity" only when identity was set; in every other case the reason
        // explains which check failed.
        return(identity,new AssociativePathBindingObservation441(identity is null?"unavailable":"live_identity",unavailable,simple,external,handle,live,space,database,null,
            "not_observed; native item geometry and a readable source-curve identity are separate observations"));
    }
    /// <summary>
    /// Returns the array's source handles. Each source must be live, open as an Entity and share
    /// the root's database. The budget counts the handle strings against the 8388608 limit, and the
    /// list must be non-empty with no duplicates under ordinal comparison; any failure throws
    /// NATIVE_ARRAY_UNAVAILABLE.
    /// </summary>
    static string[] Sources(AssocArray array,Entity root,Transaction tr,System.Action cancel)
    {
        using var ids=array.SourceEntities;
        var result=new List<string>();
        var bound=new CadContourBudget344(cancel,8388608L);
        foreach(ObjectId id in ids)
        {
            cancel();
            Need(Live(id)&&tr.GetObject(id,OpenMode.ForRead)is Entity entity&&ReferenceEquals(entity.Database,root.Database),"A native array source identity is unavailable.","NATIVE_ARRAY_UNAVAILABLE");
            var handle=Id(id);
            bound.Add(handle);
            result.Add(handle);
        }
        Need(result.Count>0&&result.Distinct(StringComparer.Ordinal).Count()==result.Count,"Native array source identities are empty or duplicated.","NATIVE_ARRAY_UNAVAILABLE");
        return result.ToArray();
    }
    /// <summary>
    /// Returns null for parameter kinds other than polar and path, such as rectangular arrays, so
    /// callers can tell "not this kind" apart from a failure. The root must be a BlockReference,
    /// because its position, scale and rotation form the reported placement.
    /// </summary>
    internal static object? Read(Entity entity,AssocArray array,AssocArrayParameters raw,Transaction tr,System.Action cancel)
    {
        if(raw is not AssocArrayPolarParameters and not AssocArrayPathParameters)return null;
        Need(entity is BlockReference,"Native associative array lacks its actual insertion placement.","NATIVE_ARRAY_UNAVAILABLE");
        var block=(BlockReference)entity;
        var common=(AssocArrayCommonParameters)raw;
        // The base-point reference is held outside the try block so the finally clause disposes it
        // whichever branch returns or throws.
        var held=common.BasePoint;
        try
        {
            var basePoint=Point(held.Point);
            var normal=Vector(common.BaseNormal);
            var position=Point(block.Position);
            var scale=new[]{block.ScaleFactors.X,block.ScaleFactors.Y,block.ScaleFactors.Z};
            var sources=Sources(array,entity,tr,cancel);
            // This needs row and level counts above zero and every frame number finite; NaN or
            // infinity anywhere rejects the whole read.
            Need(common.RowCount>0&&common.LevelCount>0&&basePoint.Concat(normal).Concat(position).Concat(scale).Concat([common.RowSpacing,common.LevelSpacing,common.RowElevation,block.Rotation]).All(double.IsFinite),"Native array count/frame/common parameters are invalid.","NATIVE_ARRAY_UNAVAILABLE");
            if(raw is AssocArrayPolarParameters polar)
            {
                Need(polar.Direction is AssocArrayPolarParameters.ArcDirection.Clockwise or AssocArrayPolarParameters.ArcDirection.CounterClockwise,"The native polar direction enum is unavailable.","NATIVE_ARRAY_UNAVAILABLE");
                Need(polar.ItemCount>0&&new[]{polar.Radius,polar.StartAngle,polar.AngleBetweenItems,polar.FillAngle}.All(double.IsFinite),"Native polar array parameters are invalid.","NATIVE_ARRAY_UNAVAILABLE");
                // Direction is folded into the sign of the step, so clockwise 30 degrees is
                // reported as -30. This mirrors Create and Set, where a negative requested step
                // selects Clockwise.
                var delta=polar.Direction==AssocArrayPolarParameters.ArcDirection.Clockwise?-polar.AngleBetweenItems:polar.AngleBetweenItems;
                var observation=new AssociativePolarArrayObservation441("","polar",Id(entity.ObjectId),sources,polar.ItemCount,common.RowCount,common.LevelCount,polar.Radius,polar.StartAngle,delta,polar.FillAngle,polar.RotateItems,common.RowSpacing,common.LevelSpacing,common.RowElevation,basePoint,normal,position,scale,block.Rotation,Expressions);
                // The token is computed over the observation with an empty token field and then
                // stored with a `with` copy.
                var polarObserved=observation with{array_token=Token(observation,entity)};
                // The finished observation is checked against the contour budget before it is
                // returned.
                CadContourBudget344.Check(polarObserved,cancel);
                return polarObserved;
            }
            var path=(AssocArrayPathParameters)raw;
            Need(path.Method is AssocArrayPathParameters.MethodType.Divide or AssocArrayPathParameters.MethodType.Measure,"The native path method enum is unavailable.","NATIVE_ARRAY_UNAVAILABLE");
            var identity=ReadPathBinding441(path,entity,tr,cancel);
            Need(path.ItemCount>0&&new[]{path.ItemSpacing,path.StartOffset,path.EndOffset}.All(double.IsFinite),"Native path-array parameters are invalid.","NATIVE_ARRAY_UNAVAILABLE");
            // path_handle comes from the binding identity and is null whenever ReadPathBinding441
            // withholds identity, even if the raw handle is known.
            var observed=new AssociativePathArrayObservation441("","path",Id(entity.ObjectId),sources,identity.Handle,path.ItemCount,common.RowCount,common.LevelCount,path.ItemSpacing,path.Method.ToString(),path.AlignItems,path.StartOffset,path.EndOffset,common.RowSpacing,common.LevelSpacing,common.RowElevation,basePoint,normal,position,scale,block.Rotation,
                "unavailable: installed managed PathDirection exposes a setter only; no current direction flag is inferred",Expressions,identity.Observation,null,null);
            // The evaluation observation is attached after the token is taken, and Token strips it
            // anyway, so evaluation results never change the token.
            observed=observed with{array_token=Token(observed,entity),evaluation_observation=CadArrayEvaluationObservation446.Read(entity,tr,cancel)};
            CadContourBudget344.Check(observed,cancel);
            return observed;
        }
        finally{((IDisposable?)held)?.Dispose();}
    }
    /// <summary>
    /// For creates, Root and Before are null and Sources holds the source ids. For edits, Sources
    /// is empty and Root and Before describe the selected array. Path and PathGeometry are set only
    /// when a path curve is involved.
    /// </summary>
    sealed record Plan(EditSpec Edit,ObjectId Space,ObjectId[] Sources,Curve? Path,JsonElement? PathGeometry,Entity? Root,object? Before);
    /// <summary>
    /// Resolve does all validation and reads, and performs no writes. It is shared by Preflight and
    /// Execute, so both apply exactly the same rules.
    /// </summary>
    static Plan Resolve(ModifyArguments args,DocumentState state,Transaction tr,System.Action cancel)
    {
        AssociativeArrayValidation431.Batch(args.Operations);
        WriteSpace.Check(args);
        // Exactly one operation is accepted, and it must be one the 441 validator handles.
        Need(args.Operations.Length==1&&AssociativeArrayValidation441.Handles(args.Operations.Single()),"Use one supported native polar/path array operation.");
        Need(args.TargetSpace=="model","Native2D arrays use ordinary Model space.");
        var db=state.Document.Database;
        var space=CadWriteSpace.Resolve(db,tr,args.TargetSpace);
        // Every referenced handle passes through this local function. The entity must sit in the
        // resolved Model space of this database, its layer must be neither locked nor dependent,
        // and it must carry no fields and not be annotative.
        Entity Entity(string handle)
        {
            cancel();
            var id=CadStructureWriter.Find(db,handle);
            var entity=tr.GetObject(id,OpenMode.ForRead)as Entity;
            Need(entity is not null&&entity.OwnerId==space&&ReferenceEquals(entity.Database,db),"Native array/source/path must belong to the current ordinary Model space.");
            var layer=(LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead);
            Need(!layer.IsLocked&&!layer.IsDependent,"Native array/source/path needs an unlocked local layer.","LAYER_UNAVAILABLE");
            Need(!entity.HasFields&&entity.Annotative!=AnnotativeStates.True,"Field-bearing or annotative array content requires its owning adapter.","UNSUPPORTED_ARRAY_SOURCE");
            return entity;
        }
        var edit=args.Operations.Single();
        if(Creates(edit))
        {
            var sources=new List<ObjectId>();
            foreach(var handle in edit.Handles)
            {
                var entity=Entity(handle);
                // The exact-type comparisons reject subclasses of these six curve types.
                Need(entity.GetType()==typeof(Line)||entity.GetType()==typeof(Circle)||entity.GetType()==typeof(Arc)||
                    entity.GetType()==typeof(Polyline)||entity.GetType()==typeof(Ellipse)||entity.GetType()==typeof(Spline),
                    "Acquire independent ordinary2D Line/Circle/Arc/Polyline/Ellipse/Spline sources.","UNSUPPORTED_ARRAY_SOURCE");
                CheckGeometry441(entity,cancel);
                CadIndependentCurve.Require(entity,db,tr,cancel);
                sources.Add(entity.ObjectId);
            }
            Curve? path=null;JsonElement? path441=null;
            if(edit is CreateAssociativePathArray441 create)
            {
                var curve=Entity(create.PathHandle);
                // The path must be a curve that is not also one of the sources.
                Need(curve is Curve&&!sources.Contains(curve.ObjectId),"Use a separate actual native curve as the retained array path.","UNSUPPORTED_ARRAY_PATH");
                path=(Curve)curve;
                CheckGeometry441(path,cancel);
                CadIndependentCurve.Require(path,db,tr,cancel);
                path441=PathGeometry441(path,cancel);
            }
            return new(edit,space,sources.ToArray(),path,path441,null,null);
        }
        // An edit names exactly one handle, the array root; Single throws if there are more.
        var root=Entity(args.Operations.Single().Handles.Single());
        var before=CadAssociativeArray431.Read(root,tr,cancel);
        // The edit kind must match the kind of array actually observed, so a polar edit on a path
        // array, or any edit on an array type without a polar or path observation, is refused.
        Need(edit is SetAssociativePolarArray441&&before is AssociativePolarArrayObservation441
            ||edit is SetAssociativePathArray441&&before is AssociativePathArrayObservation441,
            "Select the actual matching polar/path associative array root, not a rectangular array, MInsert or copies.","UNSUPPORTED_ARRAY_TYPE");
        var requested=edit is SetAssociativePolarArray441 polar?polar.ArrayToken:((SetAssociativePathArray441)edit).ArrayToken;
        var expected=before is AssociativePolarArrayObservation441 beforePolar?beforePolar.array_token:((AssociativePathArrayObservation441)before).array_token;
        // This is an optimistic concurrency check. Any change to parameters, sources, placement or
        // root properties since the client read the token causes ARRAY_STATE_CHANGED, and the
        // client must read again.
        Need(expected==requested,"Native array state changed; refresh its actual array_token.","ARRAY_STATE_CHANGED");
        Curve? target=null;JsonElement? observation=null;
        // Only path edits that name a new path open a target curve. Its geometry snapshot is kept
        // so Verify can prove the binding left the curve untouched.
        if(edit is SetAssociativePathArray441 set&&set.PathHandle is string targetHandle)
        {
            var item=Entity(targetHandle);
            Need(item is Curve,"Choose an actual live same-space native curve as the explicit target path.","UNSUPPORTED_ARRAY_PATH");
            target=(Curve)item;
            CheckGeometry441(target,cancel);
            observation=PathGeometry441(target,cancel);
        }
        return new(edit,space,[],target,observation,root,before);
    }
    /// <summary>
    /// This runs the full validation inside the caller's transaction and discards the plan, so
    /// problems surface before any native work.
    /// </summary>
    internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tr,System.Action cancel)=>Resolve(args,state,tr,cancel);
    /// <summary>
    /// Builds the native parameter object, applies the requested values, opens the sources for
    /// write and calls the array factory with the sources and the requested base point at Z=0. It
    /// then positions the new root. Each property write is preceded by a stage name, so a failure
    /// reports exactly which setter failed.
    /// </summary>
    static Entity Create(Plan plan,Database db,Transaction tr,System.Action cancel,System.Action begin,Action<string> at)
    {
        var basePoint=plan.Edit is CreateAssociativePolarArray441 polarCreate?polarCreate.BasePoint:((CreateAssociativePathArray441)plan.Edit).BasePoint;
        at("native_source_collection");
        using var sources=new ObjectIdCollection(plan.Sources);
        at("native_source_anchor");
        using var basePointObject=new VertexRef(new Point3d(basePoint.X,basePoint.Y,0));
        at(plan.Edit is CreateAssociativePolarArray441?"native_polar_parameters_constructor":"native_path_parameters_constructor");
        // The step's sign is removed here because direction is set separately from that sign.
        var parameters=plan.Edit is CreateAssociativePolarArray441 polarEdit?new AssocArrayPolarParameters(Math.Abs(polarEdit.AngleStepDegrees),1.0,1.0,polarEdit.Count,1,1,0.0):(AssocArrayCommonParameters)new AssocArrayPathParameters(((CreateAssociativePathArray441)plan.Edit).ItemSpacing,1.0,1.0,((CreateAssociativePathArray441)plan.Edit).Count,1,1,0);
        try
        {
            at("native_parameters_base_normal");
            parameters.BaseNormal=Vector3d.ZAxis;
            at("native_parameters_origin");
            using var origin=new VertexRef(Point3d.Origin);
            at("native_parameters_base_point");
            parameters.BasePoint=origin;
            if(parameters is AssocArrayPolarParameters polar)
            {
                var create=(CreateAssociativePolarArray441)plan.Edit;
                at("native_polar_radius");
                polar.Radius=create.Radius;
                at("native_polar_start_angle");
                // The start angle is normalized first; for example, -90 is stored as 270.
                polar.StartAngle=Angle(create.StartAngleDegrees);
                at("native_polar_direction");
                // For example, a requested step of -45 becomes a 45-degree step with Clockwise
                // direction.
                polar.Direction=create.AngleStepDegrees<0?AssocArrayPolarParameters.ArcDirection.Clockwise:AssocArrayPolarParameters.ArcDirection.CounterClockwise;
                at("native_polar_rotate_items");
                polar.RotateItems=create.RotateItems;
            }
            else
            {
                var create=(CreateAssociativePathArray441)plan.Edit;
                var path=(AssocArrayPathParameters)parameters;
                at("native_path_edge_reference_constructor");
                using(var edge=new EdgeRef(plan.Path!))
                {
                    at("native_path_edge_reference_verification");
                    using(var target=edge.Entity)
                    using(var curve=edge.Curve)
                    {
                        // Before binding, the edge reference has to resolve back to exactly the
                        // planned curve, as a simple local live id in this database and space with
                        // readable curve geometry.
                        Need(target.IsSimpleObjectId&&!target.IsExternal&&Live(target.LeafId)&&target.LeafId==plan.Path!.ObjectId&&
                            ReferenceEquals(plan.Path.Database,db)&&plan.Path.OwnerId==plan.Space&&curve is not null,
                            "The native path edge reference must retain the exact resident curve identity and geometry.","NATIVE_ARRAY_PATH_UNAVAILABLE");
                        at("native_path_binding");
                        path.Path=edge;
                        at("native_path_method");
                        // Measure is always used, which is the method Set later requires for
                        // sparse count and spacing edits.
                        path.Method=AssocArrayPathParameters.MethodType.Measure;
                        at("native_path_item_spacing");
                        path.ItemSpacing=create.ItemSpacing;
                        at("native_path_item_count");
                        path.ItemCount=create.Count;
                        at("native_path_align_items");
                        path.AlignItems=create.AlignItems;
                        at("native_path_direction");
                        // The direction flag is fixed here. Read reports the current direction as
                        // unavailable because it cannot be read back.
                        path.PathDirection=true;
                    }
                }
            }
            at("native_sources_write_open");
            // Sources are opened for write inside this transaction before the factory call that
            // acquires them.
            foreach(var id in plan.Sources)
            {
                cancel();
                tr.GetObject(id,OpenMode.ForWrite);
            }
            at("native_array_factory");
            // From here on, any failure is reported as WRITE_OUTCOME_UNKNOWN, since the factory
            // may have changed the database.
            begin();
            var action=AssocArray.CreateArray(sources,basePointObject,parameters);
            // The factory must return an action whose entity id is live.
            Need(action is not null&&Live(action.EntityId),"Native factory did not return a live polar/path array.","NATIVE_ARRAY_CREATION_FAILED");
            at("native_array_root_acquisition");
            var root=tr.GetObject(action.EntityId,OpenMode.ForWrite)as BlockReference;
            // The root has to be a BlockReference in the planned space of this database.
            Need(root is not null&&root.OwnerId==plan.Space&&ReferenceEquals(root.Database,db),"Native array root has an unexpected owner/type.","NATIVE_ARRAY_CREATION_FAILED");
            at("native_array_root_position");
            // A polar root is placed at the requested center with Z=0, while a path root stays at
            // the origin. Verify checks the polar position for exact equality with the center.
            root.Position=plan.Edit is CreateAssociativePolarArray441 create2?new Point3d(create2.Center.X,create2.Center.Y,0):Point3d.Origin;
            // For path arrays, the path is bound again on the parameters owned by the new action,
            // using a fresh edge reference verified the same way. The ownership check makes sure
            // that binding reaches this action and no other.
            if(plan.Edit is CreateAssociativePathArray441)
            {
                at("native_owned_path_parameters_acquisition");
                using var owned=action.GetParameters();
                Need(owned is AssocArrayPathParameters&&owned.Owner is not null&&owned.Owner.EntityId==action.EntityId,
                    "The native path parameters must belong to this newly created array action.","NATIVE_ARRAY_PATH_DEPENDENCY_UNAVAILABLE");
                at("native_owned_path_reference_constructor");
                using var ownedEdge=new EdgeRef(plan.Path!);
                at("native_owned_path_reference_verification");
                using var ownedTarget=ownedEdge.Entity;
                using var ownedCurve=ownedEdge.Curve;
                Need(ownedTarget.IsSimpleObjectId&&!ownedTarget.IsExternal&&Live(ownedTarget.LeafId)&&ownedTarget.LeafId==plan.Path!.ObjectId&&
                    ReferenceEquals(plan.Path.Database,db)&&plan.Path.OwnerId==plan.Space&&ownedCurve is not null,
                    "The owned path edge reference must retain the exact resident curve identity and geometry.","NATIVE_ARRAY_PATH_UNAVAILABLE");
                at("native_owned_path_binding");
                ((AssocArrayPathParameters)owned).Path=ownedEdge;
            }
            return root;
        }
        finally{(parameters as IDisposable)?.Dispose();}
    }
    /// <summary>
    /// Applies only the fields the edit supplies to the parameters owned by the root's action,
    /// leaving every other native parameter as it was. begin() runs before each write, so a failure
    /// after any setter counts as an unknown outcome.
    /// </summary>
    static void Set(Entity root,Plan plan,System.Action begin,Action<string> at)
    {
        var edit=plan.Edit;
        at("native_array_root_write_open");
        root.UpgradeOpen();
        at("native_array_owner_acquisition");
        var action=AssocArray.GetAssociativeArray(root.ObjectId);
        at("native_owned_parameters_acquisition");
        using var owned=action.GetParameters();
        if(edit is SetAssociativePolarArray441 polarSet&&owned is AssocArrayPolarParameters polar)
        {
            if(polarSet.Count is int count)
            {
                at("native_owned_polar_item_count");
                begin();polar.ItemCount=count;
            }
            if(polarSet.AngleStepDegrees is double step)
            {
                at("native_owned_polar_angle_step");
                begin();
                // This follows the same sign convention as Create. For example, a step of -20
                // stores 20 with Clockwise direction.
                polar.AngleBetweenItems=Math.Abs(step);
                at("native_owned_polar_direction");
                polar.Direction=step<0?AssocArrayPolarParameters.ArcDirection.Clockwise:AssocArrayPolarParameters.ArcDirection.CounterClockwise;
            }
            if(polarSet.RotateItems is bool rotate)
            {
                at("native_owned_polar_rotate_items");
                begin();polar.RotateItems=rotate;
            }
            return;
        }
        if(edit is SetAssociativePathArray441 pathSet&&owned is AssocArrayPathParameters path)
        {
            at("native_owned_path_method_verification");
            // Divide arrays are refused before anything is written.
            Need(path.Method==AssocArrayPathParameters.MethodType.Measure,
                "Sparse count/spacing edits require the actual native Measure path method; Divide has different parameter semantics.","UNSUPPORTED_ARRAY_METHOD");
            if(pathSet.PathHandle is not null)
            {
                at("native_explicit_path_reference_constructor");
                // The explicit target is verified as in Create before it replaces the current path
                // binding.
                using var edge=new EdgeRef(plan.Path!);
                at("native_explicit_path_reference_verification");
                using var target=edge.Entity;
                using var curve=edge.Curve;
                Need(target.IsSimpleObjectId&&!target.IsExternal&&Live(target.LeafId)&&target.LeafId==plan.Path!.ObjectId&&
                    plan.Path.OwnerId==plan.Space&&ReferenceEquals(plan.Path.Database,root.Database)&&curve is not null,
                    "Explicit path binding must retain the exact selected resident curve identity and geometry.","NATIVE_ARRAY_PATH_UNAVAILABLE");
                at("native_explicit_path_binding");
                begin();path.Path=edge;
            }
            if(pathSet.ItemSpacing is double spacing)
            {
                at("native_owned_path_item_spacing");
                begin();path.ItemSpacing=spacing;
            }
            if(pathSet.Count is int count)
            {
                at("native_owned_path_item_count");
                begin();path.ItemCount=count;
            }
            if(pathSet.AlignItems is bool align)
            {
                at("native_owned_path_align_items");
                begin();path.AlignItems=align;
            }
            return;
        }
        // This is reached when the kind of the owned parameters no longer matches the edit that
        // Resolve accepted.
        throw new DomainException("ARRAY_STATE_CHANGED","Native array kind changed before its owned parameter setter.",false,null);
    }
    /// <summary>
    /// Only these statuses allow a new evaluation request. Any other status is left alone rather
    /// than reset.
    /// </summary>
    static bool CanRequestEvaluation441(AssocStatus status)=>status is AssocStatus.IsUpToDateAssocStatus or AssocStatus.ChangedDirectlyAssocStatus or AssocStatus.ChangedTransitivelyAssocStatus or AssocStatus.ChangedNoDifferenceAssocStatus;
    /// <summary>
    /// Returns a warning string and never throws for native or wrapper failures. It marks the
    /// controller dirty only when exactly one live local write controller, which is not a proxy,
    /// not evaluating and in an allowed status, owns a simple write dependency that resolves back
    /// to the exact root. Any doubt returns a pending text and skips the marking.
    /// </summary>
    static string MarkExistingController441(Entity root,Transaction tr,System.Action cancel,System.Action begin,Action<string> at)
    {
        string Pending(string reason)=>"NATIVE_ARRAY_CONTROLLER_PENDING: "+reason+"; ordinary native evaluation continues without guessing a controller. Inspect actual item geometry.";
        AssocAction? action=null;
        var dependency=ObjectId.Null;
        var status=AssocStatus.IsUpToDateAssocStatus;
        try
        {
            at("native_array_controller_lookup");
            using var controllers=AssocAction.GetActionsDependentOnObject(root,false,true);
            var distinct=new HashSet<ObjectId>();
            foreach(ObjectId id in controllers)
            {
                cancel();
                // A single non-live or foreign controller id stops the lookup, even if the other
                // ids are fine.
                if(!Live(id)||!ReferenceEquals(id.Database,root.Database))return Pending("selected-root write-controller identity is not live in the current database");
                distinct.Add(id);
            }
            // The count is reported; for example, zero or two distinct controllers each give a
            // pending result.
            if(distinct.Count!=1)return Pending("selected root has "+distinct.Count+" distinct native write controllers; one exact controller is required for dirty marking");
            var controllerId=distinct.Single();
            at("native_array_controller_read");
            action=tr.GetObject(controllerId,OpenMode.ForRead)as AssocAction;
            if(action is null||!ReferenceEquals(action.Database,root.Database)||action.ObjectId!=controllerId||action.IsActionBodyAProxy||action.IsActionEvaluationInProgress)
                return Pending("selected-root controller is unavailable, foreign, a proxy or already evaluating");
            status=action.Status;
            if(!CanRequestEvaluation441(status))return Pending("selected-root controller status "+status+" is preserved; no failed, erased, suppressed or unknown status is reset");
            at("native_array_controller_reverse_dependencies");
            using var dependencies=action.GetDependencies(false,true);
            foreach(ObjectId id in dependencies)
            {
                cancel();
                if(!Live(id)||!ReferenceEquals(id.Database,root.Database))return Pending("native reverse write-dependency inventory is not completely local and live");
                var item=tr.GetObject(id,OpenMode.ForRead)as AssocDependency;
                // Every reverse dependency must be owned by the chosen controller and have the
                // write role; one inconsistent entry stops the process.
                if(item is null||!ReferenceEquals(item.Database,root.Database)||item.OwningAction!=controllerId||!item.IsWriteDependency)
                    return Pending("native reverse write-dependency ownership or write role is inconsistent");
                // The dependency on the root must be attached, in an allowed status, and must
                // resolve through a simple, local, live compound id to the root itself. When
                // several match, the last one is reported.
                if(item.DependentOnObject==root.ObjectId)
                {
                    using var compound=item.DependentOnCompoundObject;
                    if(!item.IsAttachedToObject||!CanRequestEvaluation441(item.Status)||!compound.IsSimpleObjectId||compound.IsExternal||
                        !Live(compound.LeafId)||compound.LeafId!=root.ObjectId||!ReferenceEquals(compound.LeafId.Database,root.Database))
                        return Pending("selected-root reverse write dependency is inactive, compound, external or does not retain the exact live root");
                    dependency=id;
                }
            }
            if(dependency.IsNull)return Pending("no actual local simple write dependency reverses to the exact selected root");
            at("native_array_controller_write_open");
            // Status and identity are read again after the upgrade to write, because they may have
            // changed since the read-only checks.
            if(!action.IsWriteEnabled)action.UpgradeOpen();
            status=action.Status;
            if(!Live(action.ObjectId)||!ReferenceEquals(action.Database,root.Database)||!CanRequestEvaluation441(status)||action.IsActionBodyAProxy||action.IsActionEvaluationInProgress)
                return Pending("controller identity or admissible status changed before dirty marking");
        }
        catch(Teigha.Runtime.Exception exception)
        {
            // Cancellation is checked first, so a cancel wins over turning the failure into a
            // pending warning.
            cancel();
            return Pending("public controller/dependency observation failed: "+exception.ErrorStatus);
        }
        catch(InvalidOperationException)
        {
            cancel();
            return Pending("public controller/dependency observation has invalid native state");
        }
        at("native_array_controller_dirty_mark");
        // Marking the status is native mutation, so the outcome becomes unknown if anything fails
        // after this point.
        begin();
        action.SetStatus(AssocStatus.ChangedDirectlyAssocStatus,true,false);
        return "NATIVE_ARRAY_CONTROLLER_MARKED: Exact selected-root write controller "+Id(action.ObjectId)+" verified by native dependency "+Id(dependency)+
            "; checked evaluation request sent from status "+status+" with owning-network notification. Actual regenerated item geometry still needs inspection.";
    }
    /// <summary>
    /// Creates are checked field by field against the explicit inputs. Edits serialize the before
    /// and after observations, remove every requested field from both and then require the
    /// remaining JSON to match exactly.
    /// </summary>
    static void Verify(Plan plan,object observed,Transaction tr,System.Action cancel)
    {
        if(plan.Edit is CreateAssociativePolarArray441 create&&observed is AssociativePolarArrayObservation441 polar)
        {
            // The signed observed step is compared with the signed requested step; for example, a
            // request of -30 and an observed clockwise 30, reported as -30, agree. The start angle
            // is compared modulo 360, and the position must equal the center at Z=0 exactly.
            Need(polar.source_handles.Length==plan.Sources.Length&&polar.count==create.Count&&Near(polar.radius,create.Radius)&&
                SameAngle(polar.start_angle_degrees,create.StartAngleDegrees)&&Near(polar.angle_step_degrees,create.AngleStepDegrees)&&
                polar.rotate_items==create.RotateItems&&polar.rows==1&&polar.levels==1&&polar.position_wcs.SequenceEqual([create.Center.X,create.Center.Y,0]),
                "Native polar count/placement/rotation/angle/radius differs from explicit inputs.","NATIVE_ARRAY_MISMATCH");
            return;
        }
        if(plan.Edit is CreateAssociativePathArray441 pathCreate&&observed is AssociativePathArrayObservation441 path)
        {
            Need(path.source_handles.Length==plan.Sources.Length&&path.path_handle==pathCreate.PathHandle&&
                path.path_binding_observation.state=="live_identity"&&
                path.count==pathCreate.Count&&Near(path.item_spacing,pathCreate.ItemSpacing)&&path.method=="Measure"&&path.align_items==pathCreate.AlignItems&&
                path.rows==1&&path.levels==1,
                "Native current path binding/count/spacing/alignment differs from explicit inputs.","NATIVE_ARRAY_MISMATCH");
            // The path curve is checked again by id, owner and raw geometry JSON, so any change
            // made to it during acquisition is caught.
            Need(Live(plan.Path!.ObjectId)&&plan.Path.OwnerId==plan.Space&&PathGeometry441(plan.Path,cancel).GetRawText()==plan.PathGeometry!.Value.GetRawText(),
                "The retained native path identity/owner/geometry changed during acquisition.","NATIVE_ARRAY_MISMATCH");
            return;
        }
        // Token and evaluation fields are always removed, because they change with every
        // evaluation.
        var before=JsonSerializer.SerializeToNode(plan.Before,Wire.Json)!.AsObject();
        var after=JsonSerializer.SerializeToNode(observed,Wire.Json)!.AsObject();
        void Requested(string field){before.Remove(field);after.Remove(field);}
        Requested("array_token");Requested("evaluation_observation");Requested("item_geometry_observation");
        if(plan.Edit is SetAssociativePolarArray441 polarSet&&observed is AssociativePolarArrayObservation441 observedPolar)
        {
            if(polarSet.Count is int count)
            {
                Need(observedPolar.count==count,"Native count setter did not retain its requested value.","NATIVE_ARRAY_MISMATCH");
                // fill_angle_degrees is excluded whenever the count or the step is requested, so
                // its change is not counted as unrequested drift.
                Requested("count");Requested("fill_angle_degrees");
            }
            if(polarSet.AngleStepDegrees is double step)
            {
                Need(Near(observedPolar.angle_step_degrees,step),"Native polar step differs from requested value.","NATIVE_ARRAY_MISMATCH");
                Requested("angle_step_degrees");Requested("fill_angle_degrees");
            }
            if(polarSet.RotateItems is bool rotate)
            {
                Need(observedPolar.rotate_items==rotate,"Native rotation flag differs.","NATIVE_ARRAY_MISMATCH");
                Requested("rotate_items");
            }
        }
        if(plan.Edit is SetAssociativePathArray441 pathSet&&observed is AssociativePathArrayObservation441 observedPath)
        {
            if(pathSet.PathHandle is string target)
            {
                Need(observedPath.path_handle==target&&observedPath.path_binding_observation.state=="live_identity",
                    "The native path setter did not retain the exact explicitly selected live target.","NATIVE_ARRAY_MISMATCH");
                Need(Live(plan.Path!.ObjectId)&&Id(plan.Path.ObjectId)==target&&plan.Path.OwnerId==plan.Space&&
                    ReferenceEquals(plan.Path.Database,plan.Root!.Database)&&
                    PathGeometry441(plan.Path,cancel).GetRawText()==plan.PathGeometry!.Value.GetRawText(),
                    "Explicit native path assignment changed the target curve identity, owner or complete observed geometry.","NATIVE_ARRAY_MISMATCH");
                // Both the handle and the whole binding observation are excluded, since the
                // binding is expected to change with the target.
                Requested("path_handle");Requested("path_binding_observation");
            }
            if(pathSet.Count is int count)
            {
                Need(observedPath.count==count,"Native path count differs.","NATIVE_ARRAY_MISMATCH");
                Requested("count");
            }
            if(pathSet.ItemSpacing is double spacing)
            {
                Need(Near(observedPath.item_spacing,spacing),"Native path spacing differs.","NATIVE_ARRAY_MISMATCH");
                Requested("item_spacing");
            }
            if(pathSet.AlignItems is bool align)
            {
                Need(observedPath.align_items==align,"Native path alignment differs.","NATIVE_ARRAY_MISMATCH");
                Requested("align_items");
            }
        }
        // Anything still different counts as drift. For example, a spacing-only edit that also
        // changed the count, source handles or root position fails here.
        Need(before.ToJsonString()==after.ToJsonString(),"Native array changed unrequested parameters, source/path identity or insertion placement.","NATIVE_ARRAY_MISMATCH");
    }
    /// <summary>
    /// Runs the whole write under one transaction, except for path edits, which commit parameters
    /// before evaluation. stage records the last step reached, and started records whether native
    /// mutation began. Every exception is captured and turned into an error result that shows the
    /// stage.
    /// </summary>
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
    {
        Transaction? transaction=null;Exception? original=null;var started=false;var stage="preparation";
        try
        {
            stage="native_transaction_start";
            var database=state.Document.Database;
            transaction=database.TransactionManager.StartTransaction();
            stage="native_plan_resolution";
            var plan=Resolve(args,state,transaction,job.CheckCancellation);
            // The `begin` lambda sets started, and the `at` lambda updates stage; both check
            // cancellation first.
            var root=Creates(plan.Edit)?Create(plan,database,transaction,job.CheckCancellation,()=>{job.CheckCancellation();started=true;},step=>{stage=step;job.CheckCancellation();}):plan.Root!;
            if(!Creates(plan.Edit))Set(root,plan,()=>{job.CheckCancellation();started=true;},step=>{stage=step;job.CheckCancellation();});
            // Only existing arrays get controller marking; a new array has no prior controller
            // state to request.
            var controllerState=Creates(plan.Edit)?null:MarkExistingController441(root,transaction,job.CheckCancellation,()=>{job.CheckCancellation();started=true;},step=>{stage=step;job.CheckCancellation();});
            // Path edits commit the parameter transaction before evaluation and read back in a new
            // transaction. Creates and polar edits evaluate while the original transaction stays
            // open.
            bool itemRegeneration=plan.Edit is SetAssociativePathArray441;
            // The ancestor request returns warning strings, which are empty for anything but path
            // edits.
            var ancestorRequest=itemRegeneration?CadArrayAncestorRequest446.Apply(root,transaction,job.CheckCancellation,()=>{job.CheckCancellation();started=true;},step=>{stage=step;job.CheckCancellation();}):[];
            var rootId=root.ObjectId;
            if(itemRegeneration)
            {
                stage="native_array_parameter_transaction_close446";
                job.CheckCancellation();
                transaction.Commit();
                transaction.Dispose();
                transaction=null;
            }
            stage="native_array_evaluation";job.CheckCancellation();
            // The boolean result only chooses between the evaluated and pending warnings; it is
            // not treated as success.
            var evaluation=AssocManager.EvaluateTopLevelNetwork(database,null,0);
            if(itemRegeneration)
            {
                stage="native_array_fresh_read_transaction446";
                transaction=database.TransactionManager.StartTransaction();
                Need(Live(rootId)&&transaction.GetObject(rootId,OpenMode.ForRead)is BlockReference,"The evaluated native array root is unavailable.","NATIVE_ARRAY_MISMATCH");
                root=(BlockReference)transaction.GetObject(rootId,OpenMode.ForRead);
                Need(ReferenceEquals(root.Database,database)&&root.OwnerId==plan.Space,"Native evaluation changed the selected array owner.","NATIVE_ARRAY_MISMATCH");
                Curve? path=null;
                if(plan.Edit is SetAssociativePathArray441 changed&&changed.PathHandle is string target)
                    path=transaction.GetObject(CadStructureWriter.Find(database,target),OpenMode.ForRead)as Curve;
                // The plan is rebuilt with objects opened in the new transaction. Path stays null
                // if no explicit target was named.
                plan=plan with{Root=root,Path=path};
            }
            // This guards readback against the transaction being closed without reopening.
            if(transaction==null)throw new DomainException("NATIVE_ARRAY_UNAVAILABLE","Native array readback requires the reopened transaction.",false,null);
            stage="native_array_readback";
            var observed=CadAssociativeArray431.Read(root,transaction,job.CheckCancellation)!;
            Need(observed is not null,"Native array disappeared after evaluation.","NATIVE_ARRAY_MISMATCH");
            stage="native_array_verification";
            Verify(plan,observed,transaction,job.CheckCancellation);
            string? itemObservationMismatch=null;
            // Path edits also record the actual item storage. The requested total is computed in
            // BigInteger so count×rows×levels cannot overflow; for example, 10×2×1 requests 20
            // items.
            if(plan.Edit is SetAssociativePathArray441&&observed is AssociativePathArrayObservation441 observedPath)
            {
                stage="native_array_item_observation446";
                try
                {
                    var array=AssocArray.GetAssociativeArray(root.ObjectId);
                    var items=CadArrayItemGeometry446.Read(array,(BlockReference)root,transaction,job.CheckCancellation);
                    observed=observedPath with{item_geometry_observation=items};
                    var requestedItems=(System.Numerics.BigInteger)observedPath.count*observedPath.rows*observedPath.levels;
                    // A difference only adds a warning; the parameters were already verified, so
                    // the write still commits.
                    if(requestedItems!=items.native_item_count)
                        itemObservationMismatch="NATIVE_ARRAY_ITEM_REGENERATION_UNCONFIRMED: Actual native item storage contains "+items.native_item_count+
                            " locators while stored count/rows/levels request "+requestedItems+
                            ". This is a current observation, not a rollback or successful rendered-regeneration claim. Inspect the actual image.";
                }
                catch(Teigha.Runtime.Exception exception)
                {
                    // Cancellation is checked before turning the read failure into an unavailable
                    // warning.
                    job.CheckCancellation();
                    itemObservationMismatch="NATIVE_ARRAY_ITEM_OBSERVATION_UNAVAILABLE: Current native item storage could not be observed: "+
                        exception.ErrorStatus+"; no zero/empty result is inferred. Inspect the actual image.";
                }
                catch(InvalidOperationException)
                {
                    job.CheckCancellation();
                    itemObservationMismatch="NATIVE_ARRAY_ITEM_OBSERVATION_UNAVAILABLE: Current native item storage has an unavailable wrapper state; no zero/empty result is inferred. Inspect the actual image.";
                }
            }
            var root441=observed is AssociativePolarArrayObservation441 polarObserved?polarObserved.source_handles:((AssociativePathArrayObservation441)observed).source_handles;
            var rootRef=new EntityRef(args.BridgeId,args.DocumentId,Id(root.ObjectId));
            EntityRef Ref(string handle)=>new(args.BridgeId,args.DocumentId,handle);
            EntityRef SourceRef(ObjectId id)=>new(args.BridgeId,args.DocumentId,Id(id));
            var requested=plan.Edit.Handles.Select(Ref).ToArray();
            // Sources that the factory erased are listed separately and left out of the retained
            // handles.
            var erased=plan.Sources.Where(id=>id.IsErased||id.IsEffectivelyErased).Select(SourceRef).ToArray();
            // For creates, the first list holds the requested handles that were not erased and the
            // root goes in the third list. For edits, the root fills the first list and the third
            // stays empty.
            var write=new AssociativeArrayWriteResult431(args.OperationId,"committed",false,
                Creates(plan.Edit)?requested.Where(value=>!erased.Any(gone=>gone.handle==value.handle)).ToArray():[rootRef],erased,Creates(plan.Edit)?[rootRef]:[],
                System.Array.Empty<CopyMapping>(),"not_guaranteed",
                [new AssociativeArrayChange431(plan.Edit.Operation,rootRef,Creates(plan.Edit)?requested:[],root441.Select(Ref).ToArray(),true,observed)]);
            var warnings=new List<string>{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning};
            if(controllerState is not null)warnings.Add(controllerState);
            warnings.AddRange(ancestorRequest);
            if(itemObservationMismatch is not null)warnings.Add(itemObservationMismatch);
            warnings.Add(evaluation
                ?"NATIVE_ARRAY_EVALUATED: Public native network evaluation reports that some evaluation occurred; this does not certify the requested regenerated item geometry."
                :"NATIVE_ARRAY_EVALUATION_PENDING: Public native network evaluation reports that no evaluation occurred; this is not a native error status. Actual parameters are read, but requested item regeneration remains unproved.");
            var success=Result.Ok(job.OriginalRequestId,write,context,warnings.ToArray());
            // The serialized size is checked against 241664 before commit, so an oversized result
            // fails while nothing is committed yet.
            NativeCurveRead342.CheckSerializedBudget(success,241664,job.CheckCancellation);
            stage="native_commit";
            // BeginCommit, Commit and RecordCommit follow in this order, so the job records
            // success only after the transaction commits.
            job.BeginCommit();
            transaction.Commit();
            job.RecordCommit(success);
        }
        catch(Exception exception){original=exception;}

        // If this call returns a result, that result is returned; otherwise an error is built from
        // the captured exception and cleanup state.
        var completion=NativeTransactionCompletion.DisposeAndGetCommit(
            transaction,job,"POST_COMMIT_CLEANUP_FAILED: Native array commit recorded; inspect current ownership/rendering.",out var cleanup);
        if(completion is not null)return completion;
        var domain=original as DomainException;
        // The code comes from a DomainException when there is one, CANCELLED for cancellation, and
        // NATIVE_ARRAY_FAILED otherwise.
        var code=domain is not null?domain.Error.code:original is OperationCanceledException?"CANCELLED":"NATIVE_ARRAY_FAILED";
        // If native work began or cleanup failed, the error becomes WRITE_OUTCOME_UNKNOWN with
        // outcome "unknown"; otherwise it keeps its own code as "not_started". Path details are
        // attached only for NATIVE_ARRAY_PATH_UNAVAILABLE.
        var unknown=started||cleanup is not null;
        return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native polar/path array mutation started or cleanup failed. Inspect exact root/source/path ownership; do not replay with a new operation_id.":original?.Message??
            "Native array did not start.",unknown?"unknown":"not_started",context,
            new{retrieval_id=code,stage,exception_type=original?.GetType().FullName,ex_errorstatus=(original as Teigha.Runtime.Exception)?.ErrorStatus.ToString(),details=domain?.Error.code=="NATIVE_ARRAY_PATH_UNAVAILABLE"?domain.Error.details:null,post_commit=cleanup?.GetType().Name}) with
        {warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning]};
    }
}
