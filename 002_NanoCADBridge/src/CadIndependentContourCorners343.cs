/*
 * Creates a fillet arc or chamfer line between the chosen ends of two ordinary Line/Arc curves,
 * and can trim those sources in place. Preview and ApplyCore both call Prepare, which snapshots
 * each source through Capture/CheckSource and finds the shared corner point and plane normal.
 * ApplyCore then builds a detached connector with Connector and, when trimming, splits each source
 * with RetainedPiece. It checks the response size before writing anything, then rewrites the
 * sources, appends the connector to model space and compares every source against its snapshot
 * again. Detached wrappers collect in the caller's owned list, and native pointer sets keep
 * factories from handing back aliases. Each Budget caps serialized inventory, and Apply attaches
 * the last stage name to unexpected failures.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NanoCADBridge;

internal static partial class CadIndependentContourCorners343
{
    /// <summary>
    /// Throws DomainException with the given code when valid is false. DoesNotReturnIf(false) lets
    /// nullable flow analysis treat the condition as true after the call. Most checks in this class
    /// go through this helper.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid,string message,string code="OUT_OF_SCOPE"){if(!valid)throw new DomainException(code,message);}
    /// <summary>
    /// A null ObjectId maps to null. Any other handle goes through Validation.NormalizeHandle, so
    /// CheckSource compares it with edit.Handles in that form.
    /// </summary>
    private static string Id(ObjectId value)=>value.IsNull?null:Validation.NormalizeHandle(value.Handle.ToString());
    /// <summary>
    /// Rejects NaN and infinity with INVALID_GEOMETRY. Every coordinate that Point/Vector
    /// serialize, and every length used in setback arithmetic, passes through here.
    /// </summary>
    private static double Finite(double value){Need(double.IsFinite(value),"Native corner geometry contains a nonfinite value.","INVALID_GEOMETRY");return value;}
    private static double[] Point(Point3d p)=>new[]{Finite(p.X),Finite(p.Y),Finite(p.Z)};
    private static double[] Vector(Vector3d v)=>new[]{Finite(v.X),Finite(v.Y),Finite(v.Z)};
    /// <summary>
    /// Endpoint matching in this class uses the global EqualPoint tolerance, not exact equality.
    /// </summary>
    private static bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=Tolerance.Global.EqualPoint;
    /// <summary>
    /// Compares raw JSON text, so two snapshots match only when they serialize identically,
    /// including property order and number formatting.
    /// </summary>
    private static bool Exact(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
    /// <summary>
    /// Any value other than "start" selects EndPoint.
    /// </summary>
    private static Point3d Endpoint(Curve curve,string end)=>end=="start"?curve.StartPoint:curve.EndPoint;
    /// <summary>
    /// Anything that is not an Arc is cast to Line. Callers pass only sources that CheckSource has
    /// already limited to exact Line/Arc types.
    /// </summary>
    private static Vector3d StoredNormal(Curve curve)=>curve is Arc arc?arc.Normal:((Line)curve).Normal;

    /// <summary>
    /// The layer handle plus the stored entity properties. Connector and ApplyCore use it to prove
    /// the connector copied the first source's display, and VerifySource uses it to prove the
    /// sources kept theirs.
    /// </summary>
    private static JsonElement Display(Entity source)=>Wire.Element(new{layer=Id(source.LayerId),properties=EntityAdapter.StoredProperties(source)});

    /// <summary>
    /// Type, normal and thickness for Lines, plus center and radius for Arcs. VerifySource compares
    /// this frame through BlockMoveGeometry.SameProperties instead of raw text.
    /// </summary>
    private static JsonElement Frame(Curve curve)
    {
        if(curve is not Arc arc)return Wire.Element(new{type=curve.GetType().FullName,normal=Vector(((Line)curve).Normal),thickness=((Line)curve).Thickness});
        return Wire.Element(new{type=curve.GetType().FullName,normal=Vector(arc.Normal),thickness=arc.Thickness,center=Point(arc.Center),radius=arc.Radius});
    }

    /// <summary>
    /// Snapshots the observable identity of a source: handle, owner, fields flag, annotative state,
    /// extension dictionary, XData, persistent reactors and nested owned metadata. When mutation is
    /// false, an UNSUPPORTED_OWNED_METADATA failure is downgraded: nestedOwned stays null, the
    /// reason is recorded and a notice is added if a list was given. When mutation is true the
    /// error propagates, because trimming needs the full inspection. Finish resets the byte counter
    /// to 2 before adding the final object, so the 8 MiB cap applies to the returned snapshot, and
    /// the earlier Adds guard the accumulation.
    /// </summary>
    private static JsonElement Metadata(Curve curve,Transaction tr,bool mutation,Action cancel,List<string> notices)
    {
        // Both collections are disposed when the method returns.
        var budget=new Budget(cancel);using var data=curve.XData;using var reactors=curve.GetPersistentReactorIds();
        // Each reactor handle is counted in the budget before it is kept. The handles are sorted
        // later, so the snapshot does not depend on enumeration order.
        var reactorIds=new List<string>();foreach(ObjectId id in reactors){cancel();budget.Add(Id(id));reactorIds.Add(Id(id));}
        // budget.Add is handed to the XData buffer reader as its size callback. A source without
        // XData records null.
        var xdata=data==null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add,"buffer");JsonElement? nested=null;string reason=null;
        try{nested=NativeOwnedMetadata.Capture(curve,tr,cancel);}
        catch(DomainException error) when(!mutation&&error.Error.code=="UNSUPPORTED_OWNED_METADATA")
        {reason=error.Error.code;notices?.Add("CORNER_RETAINED_OWNED_DATA_UNVERIFIED: Source "+Id(curve.ObjectId)+" is read-only; root identity/XData/reactors/extension link remain checked, but unclassified owned internals require their adapter for deep inspection.");}
        // The reactor handles are sorted ordinally so repeated snapshots of the same reactor set
        // compare equal under Exact.
        return budget.Finish(2,new{id=Id(curve.ObjectId),owner=Id(curve.OwnerId),hasFields=curve.HasFields,annotative=curve.Annotative.ToString(),extensionDictionary=Id(curve.ExtensionDictionary),xdata,reactors=reactorIds.OrderBy(v=>v,StringComparer.Ordinal).ToArray(),nestedOwned=nested,nestedOwnedUnsupportedReason=reason});
    }

    /// <summary>
    /// Rejects any source that this corner route cannot handle. It requires an exact Line or Arc
    /// type (subclasses fail the GetType comparison), live and resident in db, open, with zero
    /// thickness and, for an Arc, a positive radius. The source must also appear in edit.Handles
    /// with a matching shape token and have a nondegenerate parameter interval. In-place trimming
    /// adds stricter dependency checks. Capture calls this again for every source it snapshots, so
    /// Preview and ApplyCore both enforce it.
    /// </summary>
    internal static void CheckSource(Entity entity,NativeCornerCurveSpec343 edit,Database db,Transaction tr,Action cancel)
    {
        // Checks cancellation first.
        cancel();
        Need(entity.GetType()==typeof(Line)||entity.GetType()==typeof(Arc),"Two-curve corners currently use exact ordinary Line/Arc sources.","UNSUPPORTED_ENTITY_TYPE");
        var curve=(Curve)entity;
        Need(curve.Database==db&&!curve.ObjectId.IsNull&&curve.ObjectId.IsValid&&!curve.IsErased&&!curve.ObjectId.IsEffectivelyErased,"Requires the actual live resident source.","INVALID_SOURCE_OWNERSHIP");
        Need(curve.Closed==false&&(curve is Arc arcSource?arcSource.Thickness==0&&arcSource.Radius>0:((Line)curve).Thickness==0),"Corner sources must be finite open zero-thickness native curves.","OUT_OF_SCOPE");
        var typed=CadNativeCurveInspection342.Shape(curve,cancel);
        // The handle's position in edit.Handles selects which expected token to compare. A source
        // that is not listed fails here.
        int index=Array.IndexOf(edit.Handles,Id(curve.ObjectId));Need(index>=0,"Source differs from the explicit ordered pair.","INVALID_SOURCE_OWNERSHIP");
        // A token mismatch means the drawing changed after the caller read it, so the caller is
        // told to re-read rather than act on stale geometry.
        Need(NativeCurveRead342.Token(typed,cancel)==edit.ExpectedCurveTokens[index],"Source native shape differs from its expected_curve_token; read current geometry/context.","GEOMETRY_CHANGED");
        // Requires StartParam < EndParam and endpoints farther apart than EqualPoint, so a curve
        // whose ends coincide is refused.
        Need(curve.EndParam>curve.StartParam&&!Near(curve.StartPoint,curve.EndPoint),"Corner source has a collapsed finite interval.","INVALID_GEOMETRY");
        // Called only for its checks and budget. Passing TrimSources as mutation makes unsupported
        // owned metadata fatal only when sources will be rewritten. Passing a null notices list
        // means the read-only notice is collected later by Capture, not here.
        Metadata(curve,tr,edit.TrimSources,cancel,null);
        if(edit.TrimSources)
        {
            using var reactors=curve.GetPersistentReactorIds();
            // Fields, persistent reactors and an annotative state of True all block in-place
            // trimming. A non-trimming corner leaves the sources unchanged, so it skips these
            // checks.
            Need(!curve.HasFields&&reactors.Count==0&&curve.Annotative!=AnnotativeStates.True,"In-place corner trim needs independent sources; fields/reactors/annotation contexts require their owning route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            // Model-history inspection runs only when both named assemblies are already loaded in
            // the process. Otherwise CheckModels is never entered.
            var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes"))CheckModels(curve,db,tr,cancel);
        }
    }

    /// <summary>
    /// NoInlining keeps CheckModels and its Multicad types out of CheckSource's own JIT
    /// compilation, so CheckSource still runs when those assemblies are absent. The method refuses
    /// to trim a curve that native 3D model history uses: a history item, a projection-sketch
    /// source, a revolve axis, or a referenced sketch/path id.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CheckModels(Curve source,Database db,Transaction tr,Action cancel)
    {
        // The active document's database must be db, a Multicad document must be active, and
        // either db has no file name or both full paths match case-insensitively. Otherwise
        // Multicad ids from the wrong document could be compared.
        var document=McDocument.ActiveDocument;Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database==db&&document!=null&&(string.IsNullOrEmpty(db.Filename)||string.Equals(Path.GetFullPath(db.Filename),Path.GetFullPath(document.Path),StringComparison.OrdinalIgnoreCase)),"Cannot establish the matching native source document.","DOCUMENT_CONTEXT_MISMATCH");
        // When the handle has no Multicad id in this document, no model dependency can refer to it
        // and the check ends.
        var sourceId=McObjectId.FromHandle(source.Handle.Value,document.ID);if(sourceId.IsNull)return;
        Need(sourceId.GetObjectOfType<HistoryItem>()==null,"Curve belongs to native feature history; use its owning route.","UNSUPPORTED_CURVE_DEPENDENCIES");
        // Only model space is scanned. Each live entity id is counted in the budget, even when it
        // is not a solid.
        var space=((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];var budget=new Budget(cancel);
        // Null, invalid and erased ids are skipped. Only Solid3d entities are inspected further.
        foreach(ObjectId entityId in(BlockTableRecord)tr.GetObject(space,OpenMode.ForRead)){cancel();if(entityId.IsNull||!entityId.IsValid||entityId.IsErased||entityId.IsEffectivelyErased)continue;budget.Add(Id(entityId));if(tr.GetObject(entityId,OpenMode.ForRead)is not Solid3d)continue;
            // Solids with no Mc3dSolid counterpart are skipped. ModelInventoryBudget.History
            // supplies the ids whose dependencies are checked below.
            var solid=McObjectId.FromHandle(entityId.Handle.Value,document.ID).GetObjectOfType<Mc3dSolid>();if(solid==null)continue;var mcIds=ModelInventoryBudget.History(solid,cancel);
            foreach(var dependent in mcIds)
            {
                // The source's own id appearing in the history is not by itself treated as a
                // dependency.
                cancel();budget.Add(dependent.ToString());if(dependent==sourceId)continue;
                // Fails when a projection sketch takes its source object from this curve, or when
                // a revolve feature uses it as its axis.
                Need((dependent.GetObjectOfType<ProjectionSketchEnt>()?.SrcObjectID!=sourceId)&&dependent.GetObjectOfType<RevolveFeature>()?.Axis.ID!=sourceId,"Curve is consumed by native model history; use its owning route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            }
            foreach(var owned in NativePathSources.ReferencedIds(mcIds,cancel))
            {
                budget.Add(owned);
                // Referenced ids arrive as strings, so they are compared with the source id's
                // string form.
                Need(owned!=sourceId.ToString(),"Curve supports a native model sketch/path; use its owning route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            }
        }
    }

    /// <summary>
    /// Runs CheckSource, then snapshots shape, display, metadata and frame for later comparison.
    /// Opposite is the unselected endpoint: Ends[index] "start" yields EndPoint, and anything else
    /// yields StartPoint. The combined snapshot must also fit the 8 MiB budget.
    /// </summary>
    private static SourceState Capture(Curve curve,NativeCornerCurveSpec343 edit,int index,Database db,Transaction tr,Action cancel,List<string> notices)
    {
        CheckSource(curve,edit,db,tr,cancel);var budget=new Budget(cancel);
        var shape=CadNativeCurveInspection342.Shape(curve,cancel);budget.Add(shape);
        var display=Display(curve);budget.Add(display);
        var metadata=Metadata(curve,tr,edit.TrimSources,cancel,notices);budget.Add(metadata);
        var frame=Frame(curve);budget.Finish(2,new{shape,display,metadata,frame});
        return new SourceState(curve,shape,display,metadata,frame,Endpoint(curve,edit.Ends[index]=="start"?"end":"start"));
    }

    /// <summary>
    /// Resolves the corner for the ordered pair. In supporting_line_intersection mode it intersects
    /// two Lines. Otherwise the two selected endpoints must already coincide. It then derives the
    /// corner-plane normal and the gap from each selected endpoint to the corner. Preview stops
    /// here, and ApplyCore builds everything else from the returned PairState.
    /// </summary>
    private static PairState Prepare(NativeCornerCurveSpec343 edit,Func<string,Entity> read,Database db,Transaction tr,Action cancel)
    {
        List<string> notices=new();var sources=new SourceState[2];var budget=new Budget(cancel);
        // read maps each handle to an opened entity. Both sources are captured in edit.Handles
        // order, and their snapshots share one budget.
        for(int i=0;i<2;i++){sources[i]=Capture((Curve)read(edit.Handles[i]),edit,i,db,tr,cancel,notices);budget.Add(new{sources[i].Shape,sources[i].Display,sources[i].Metadata,sources[i].Frame});}
        Curve first=sources[0].Curve,second=sources[1].Curve;Point3d corner;
        if(edit.CornerMode=="supporting_line_intersection")
        {
            Need(first is Line&&second is Line,"Supporting-line corners require two exact ordinary Lines; separated Arc corners need their own native solution scope.","UNSUPPORTED_ENTITY_TYPE");
            // Separated Lines get their corner from the intersection of their supporting lines,
            // taking the selected ends into account.
            corner=CadSupportingLineCorner386.Intersection((Line)first,(Line)second,edit.Ends,cancel);
            // For chamfers in this mode, the requested distances are checked against each Line
            // before any geometry is built.
            if(edit.Kind=="chamfer_curves")
                for(int i=0;i<2;i++)CadSupportingLineCorner386.Setback((Line)sources[i].Curve,edit.Ends[i],corner,edit.Distances[i]);
        }
        else
        {
            // The corner is the first source's selected endpoint, and the second source's selected
            // endpoint must lie within EqualPoint of it.
            corner=Endpoint(first,edit.Ends[0]);
            Need(Near(corner,Endpoint(second,edit.Ends[1])),"Selected source ends must meet at one actual corner; choose supporting_line_intersection explicitly for two separated Lines.","NO_COMMON_CORNER");
        }
        Vector3d normal;
        // If either source is an Arc, the plane comes from that Arc (the first source when both
        // are Arcs), and both curves must lie in it.
        if(first is Arc||second is Arc)
        {
            // The normal is first read only to test its length. It is then replaced by its unit
            // form, so the dot products below measure true distances from the plane.
            Arc reference=first as Arc??(Arc)second;cancel();using var plane=reference.GetPlane();Need(plane!=null&&(normal=plane.Normal).Length>0,"Arc native plane is unavailable.","CURVE_PLANE_UNAVAILABLE");normal=plane.Normal.GetNormal();
            foreach(var source in new[]{first,second})
            {
                // Require both actual source endpoints on the common plane and non-conflicting Arc normals.
                bool coplanar=Math.Abs((source.StartPoint-plane.PointOnPlane).DotProduct(normal))<=Tolerance.Global.EqualPoint&&Math.Abs((source.EndPoint-plane.PointOnPlane).DotProduct(normal))<=Tolerance.Global.EqualPoint;
                Need(coplanar,"Sources lie in different native planes.","CURVE_PLANE_MISMATCH");
                // The cross product ignores sign, so an Arc whose normal is opposite to the
                // reference plane's normal still passes. Its center must also lie on the plane.
                if(source is Arc arc2){var cross=arc2.Normal.GetNormal().CrossProduct(normal);Need(cross.Length<=Tolerance.Global.EqualVector&&Math.Abs((arc2.Center-plane.PointOnPlane).DotProduct(normal))<=Tolerance.Global.EqualPoint,"Arc source planes differ.","CURVE_PLANE_MISMATCH");}
            }
        }
        else
        {
            // Two Lines define the plane by the cross product of their directions. For example,
            // d1=(1,0,0) and d2=(0,1,0) give n=(0,0,1). Parallel or collinear Lines give a
            // near-zero n and are refused.
            var d1=(first.EndPoint-first.StartPoint).GetNormal();var d2=(second.EndPoint-second.StartPoint).GetNormal();var n=d1.CrossProduct(d2);Need(n.Length>Tolerance.Global.EqualVector,"Collinear Lines do not define an unambiguous corner plane.","AMBIGUOUS_CORNER");normal=n.GetNormal();
        }
        // Duplicate notices collapse. SourceCornerGaps is about zero in endpoint mode and positive
        // when intersection mode joins separated Lines.
        return new PairState(sources,corner,normal,notices.Distinct(StringComparer.Ordinal).ToArray(),sources.Select((value,i)=>Finite(Endpoint(value.Curve,edit.Ends[i]).DistanceTo(corner))).ToArray());
    }

    /// <summary>
    /// Opens everything read-only and runs only Prepare. Every planning check is applied, but no
    /// connector is created and no source is changed.
    /// </summary>
    internal static void Preview(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,Action cancel)
    {
        var edit=(NativeCornerCurveSpec343)args.Operations.Single();
        Entity first=(Entity)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead);
        Prepare(edit,h=>(Entity)tr.GetObject(resolved.Sources[h],OpenMode.ForRead),first.Database,tr,cancel);
    }

    /// <summary>
    /// Requires no fields, no extension dictionary, no reactors, and absent or empty XData. Such
    /// data is refused, never removed.
    /// </summary>
    private static void Independent(Entity value,Action cancel)
    {
        cancel();using var reactors=value.GetPersistentReactorIds();using var data=value.XData;
        Need(!value.HasFields&&value.ExtensionDictionary.IsNull&&reactors.Count==0&&(data==null||data.AsArray().Length==0),"Generated geometry has an unclassified dependency/application graph; no data was stripped.","UNSUPPORTED_CORNER_RESULT");
    }

    /// <summary>
    /// Turns a point on a source into a parameter and a setback length measured from the selected
    /// end. Example: a source with distances 0 to 10, attached at distance 3 with end "end", has
    /// setback 10-3=7. The same point with end "start" gives 3. The point must lie on the finite
    /// curve (no extension), strictly inside its parameter range and away from both endpoints.
    /// </summary>
    private static Attachment Attach(Curve source,Point3d point,string end,Action cancel)
    {
        cancel();Need(Near(source.GetClosestPointTo(point,false),point),"Connector attachment lies outside its finite selected source; no extension was requested.","NATIVE_CORNER_MISMATCH");
        double parameter=Finite(source.GetParameterAtPoint(point));
        Need(parameter>source.StartParam&&parameter<source.EndParam&&!Near(point,source.StartPoint)&&!Near(point,source.EndPoint),"Attachment must leave a noncollapsed retained source and remove part of its selected end.","INVALID_CORNER_SETBACK");
        double start=Finite(source.GetDistanceAtParameter(source.StartParam)),end2=Finite(source.GetDistanceAtParameter(source.EndParam)),at=Finite(source.GetDistanceAtParameter(parameter));
        // 0 < setback < total length guarantees that part of the selected end is removed and part
        // of the source is kept.
        double setback=end=="start"?at-start:end2-at;Need(setback>0&&setback<end2-start,"Native attachment setback is not interior to the selected source.","INVALID_CORNER_SETBACK");
        return new Attachment(point,parameter,setback);
    }

    /// <summary>
    /// Builds the detached connector: a fillet Arc or a chamfer Line. attachments gets one entry
    /// per source, in source order. forbidden holds native pointers of the sources, of owned
    /// wrappers and of every temporary GE curve, so Adopt refuses any factory result that aliases
    /// them. Each adopted result is added to owned. The result is then checked for type,
    /// independence, radius, tangency, display and plane before it is returned.
    /// </summary>
    private static Curve Connector(PairState pair,NativeCornerCurveSpec343 edit,List<Entity> owned,Action cancel,Action<string> stage,out Attachment[] attachments)
    {
        var curves=pair.Sources.Select(s=>s.Curve).ToArray();HashSet<nint> forbidden=new(curves.Select(c=>c.UnmanagedObject).Concat(owned.Select(c=>c.UnmanagedObject)));
        Curve Adopt(Curve candidate){Need(candidate!=null&&Detached(candidate,forbidden),"Connector factory returned a resident/source/owned alias; unsafe wrapper was not adopted/disposed.","INVALID_CORNER_OWNERSHIP");owned.Add(candidate);return candidate;}
        Point3d P(double[]a)=>new(a[0],a[1],a[2]);Vector3d V(double[]a)=>new(a[0],a[1],a[2]);
        // Finds an interior seed parameter on each GE curve, offset from the selected end by
        // min(radius, half length). Example: length 10 with radius 3 places the seed 3 in from the
        // chosen end, and radius 8 places it 5 in.
        double Seed(Curve source,Curve3d geometry,string end)
        {
            double start=Finite(source.GetDistanceAtParameter(source.StartParam)),stop=Finite(source.GetDistanceAtParameter(source.EndParam)),length=stop-start;Need(length>Tolerance.Global.EqualPoint,"A source has no finite interior.","INVALID_GEOMETRY");
            // The native fillet API needs interior seeds. Derive them from each source's selected endpoint and validate them against the GE curve.
            double distance=end=="start"?start+Math.Min(edit.Radius!.Value,length/2):stop-Math.Min(edit.Radius!.Value,length/2);var point=source.GetPointAtParameter(source.GetParameterAtDistance(distance));double value=Finite(geometry.GetParameterOf(point));Need(Near(geometry.EvaluatePoint(value),point),"Native tangency seed does not identify the selected finite source.","NATIVE_CORNER_MISMATCH");return value;
        }
        bool On(Curve source,Point3d lf)=>Near(source.GetClosestPointTo(lf,false),lf);
        attachments=new Attachment[2];Curve result;
        if(edit.Kind=="fillet_curves")
        {
            // Two Lines go through the fillet planner. Any pair containing an Arc uses the GE
            // circular-arc solver instead.
            if(curves[0] is Line&&curves[1] is Line)
            {
                // Exact-Line pairs use the planner; pairs with an Arc use the generic GE contract.
                stage("fillet_plan_straight_tangencies");
                // The planner works from the corner and both opposite endpoints, with the
                // requested radius and the global tolerances.
                var plan=IndependentFilletGeometry349.BetweenLines(Point(pair.Corner),Point(pair.Sources[0].Opposite),Point(pair.Sources[1].Opposite),edit.Radius!.Value,Tolerance.Global.EqualPoint,Tolerance.Global.EqualVector);cancel();
                stage("fillet_allocate_exact_native_arc");
                // The GE arc spans parameters 0 to plan.Sweep around the planned center. Its
                // pointer is forbidden so that CreateFromGeCurve cannot hand back the same native
                // object.
                using var exact=new CircularArc3d(P(plan.Center),V(plan.Normal),V(plan.ReferenceDirection),edit.Radius.Value,0,plan.Sweep);forbidden.Add(exact.UnmanagedObject);
                stage("fillet_create_database_curve");result=Adopt(Curve.CreateFromGeCurve(exact,V(plan.Normal)));
            }
            else
            {
                // Geometry yields GE copies of the sources. Each pointer is forbidden once it is
                // obtained, so no later factory result can alias it.
                stage("fillet_get_first_gecurve");using var g0=Geometry(curves[0],forbidden,cancel);forbidden.Add(g0.UnmanagedObject);
                stage("fillet_get_second_gecurve");using var g1=Geometry(curves[1],forbidden,cancel);
                stage("fillet_get_interior_seed_parameters");double p0=Seed(curves[0],g0,edit.Ends[0]),p1=Seed(curves[1],g1,edit.Ends[1]);forbidden.Add(g1.UnmanagedObject);cancel();
                // The arc is solved from both GE curves, the radius and the two seed parameters.
                // The database curve takes its normal from pair.Normal.
                stage("fillet_allocate_ge_arc");using var corner=new CircularArc3d();forbidden.Add(corner.UnmanagedObject);stage("fillet_set_ge_arc");corner.Set(g0,g1,edit.Radius!.Value,p0,p1);cancel();
                stage("fillet_create_database_curve");result=Adopt(Curve.CreateFromGeCurve(corner,pair.Normal));
            }
        }
        else
        {
            for(int i=0;i<2;i++)
            {
                // In intersection mode the setback needed on a Line is derived from the requested
                // corner distance. In endpoint mode the requested distance is the setback itself.
                Curve source=curves[i];double required=edit.CornerMode=="supporting_line_intersection"?CadSupportingLineCorner386.Setback((Line)source,edit.Ends[i],pair.Corner,edit.Distances[i]):edit.Distances[i];double parameter;
                // Converts the setback at the selected end into an absolute distance along the
                // source.
                double distance=IndependentContourCornersValidation343.TargetDistance(edit.Ends[i],Finite(source.GetDistanceAtParameter(source.StartParam)),Finite(source.GetDistanceAtParameter(source.EndParam)),required);
                cancel();parameter=Finite(source.GetParameterAtDistance(distance));attachments[i]=Attach(source,source.GetPointAtParameter(parameter),edit.Ends[i],cancel);
                // A setback that differs from the request by more than EqualPoint is refused.
                Need(Math.Abs(attachments[i].Setback-required)<=Tolerance.Global.EqualPoint,"Native finite-source setback differs from the requested corner dimension.","NATIVE_CORNER_MISMATCH");
                // In intersection mode the attachment must also sit at the requested distance from
                // the computed corner, not merely at the requested distance along the source.
                if(edit.CornerMode=="supporting_line_intersection")Need(Math.Abs(attachments[i].Point.DistanceTo(pair.Corner)-edit.Distances[i])<=Tolerance.Global.EqualPoint,"Native chamfer attachment differs from its requested supporting-intersection dimension.","NATIVE_CORNER_MISMATCH");
            }
            // Attachments that coincide would produce a zero-length chamfer, so they are refused.
            Need(!Near(attachments[0].Point,attachments[1].Point),"Chamfer attachments collapse to one point.","INVALID_GEOMETRY");result=Adopt(new Line(attachments[0].Point,attachments[1].Point));
        }
        // The connector must be exactly an Arc for a fillet and exactly a Line for a chamfer.
        stage("verify_connector_native_geometry");Need(result.GetType()==(edit.Kind=="fillet_curves"?typeof(Arc):typeof(Line)),"Native corner factory returned another geometry type.","UNSUPPORTED_CORNER_RESULT");Independent(result,cancel);
        if(edit.Kind=="fillet_curves")
        {
            var arc=(Arc)result;Need(Math.Abs(arc.Radius-edit.Radius!.Value)<=Tolerance.Global.EqualPoint&&!Near(arc.StartPoint,arc.EndPoint),"Native fillet did not retain the requested radius/finite endpoints.","NATIVE_CORNER_MISMATCH");
            // all and swapped must differ. Exactly one orientation of the arc may join curves[0]
            // to curves[1]. If both hold or neither holds, the pairing is ambiguous.
            bool all=On(curves[0],arc.StartPoint)&&On(curves[1],arc.EndPoint),swapped=On(curves[0],arc.EndPoint)&&On(curves[1],arc.StartPoint);Need(all!=swapped,"Native fillet attachments do not identify exactly one ordered finite source pair.","AMBIGUOUS_CORNER");
            // The fillet attachments are recomputed from the arc's real endpoints, ordered so that
            // points[i] lies on curves[i].
            var points=all?new[]{arc.StartPoint,arc.EndPoint}:new[]{arc.EndPoint,arc.StartPoint};attachments=new Attachment[2];
            for(int i=0;i<2;i++)
            {
                // Tangency compares unit first derivatives through the length of their cross
                // product. Opposite directions still count as tangent.
                attachments[i]=Attach(curves[i],points[i],edit.Ends[i],cancel);var sourceTangent=curves[i].GetFirstDerivative(attachments[i].Parameter);var fillet=arc.GetFirstDerivative(arc.GetParameterAtPoint(points[i]));bool tangent=sourceTangent.Length>0&&fillet.Length>0&&sourceTangent.GetNormal().CrossProduct(fillet.GetNormal()).Length<=Tolerance.Global.EqualVector;Need(tangent,"Native fillet is not tangent to the corresponding selected source.","NATIVE_CORNER_MISMATCH");
            }
        }
        // Properties are copied from the first source. The dependency check is repeated after the
        // copy, and the resulting display must equal the first source's snapshot exactly.
        stage("copy_connector_display");result.SetPropertiesFrom(pair.Sources[0].Curve);Independent(result,cancel);Need(Exact(pair.Sources[0].Display,Display(result)),"Connector did not retain first-source display/layer.","NATIVE_CORNER_MISMATCH");
        // Both connector endpoints must lie within EqualPoint of the plane through the corner with
        // pair.Normal.
        bool cap=Math.Abs((result.StartPoint-pair.Corner).DotProduct(pair.Normal))<=Tolerance.Global.EqualPoint&&Math.Abs((result.EndPoint-pair.Corner).DotProduct(pair.Normal))<=Tolerance.Global.EqualPoint;Need(cap,"Native connector left the selected corner plane.","NATIVE_CORNER_MISMATCH");
        return result;
    }

    /// <summary>
    /// Splits a source at the attachment parameter and picks the one piece that runs from the
    /// opposite endpoint to the attachment point, in either direction. Every returned piece must be
    /// detached, distinct, of the source's exact type and free of dependencies. All pieces are
    /// returned as owned so the caller can dispose them. On any failure the split collection is
    /// released and each collected piece disposed. If cleanup also throws, an AggregateException
    /// reports the primary error first.
    /// </summary>
    private static TrimPieces RetainedPiece(Curve source,Attachment attachment,Point3d opposite,HashSet<nint> forbidden,Action cancel)
    {
        cancel();
        // Keep every adopted wrapper disposable until exactly one retained piece is selected.
        var split=source.GetSplitCurves(new DoubleCollection(new[]{attachment.Parameter}))??throw new DomainException("NO_SPLIT_RESULT","Native source trim returned no split collection.");
        var candidates=new List<DBObject>();var seen=new HashSet<nint>();bool releaseAttempted=false;
        void Release(){releaseAttempted=true;split.Dispose();}
        try
        {
            // Every item is collected before the first stored failure is thrown, so the catch
            // below can dispose all of them.
            Exception validation=null;int count=split.Count;
            for(int i=0;i<count;i++)
            {
                // Continue draining every wrapper before surfacing the first failure.
                try
                {
                    var item=split[i];Need(item!=null&&Detached(item,forbidden),"Source trim returned a resident/source/owned alias; unsafe wrapper was not adopted/disposed.","INVALID_CORNER_OWNERSHIP");Need(seen.Add(item.UnmanagedObject),"Source trim returned repeated native identity.","INVALID_CORNER_OWNERSHIP");candidates.Add(item);
                }
                catch(Exception error){validation??=error;}
            }
            if(validation!=null)throw validation;
            var budget=new Budget(cancel);var retained=new List<Curve>();
            foreach(DBObject item in candidates)
            {
                // Each piece adds its pointer, type and shape to the budget.
                cancel();budget.Add(new{id=item.UnmanagedObject.ToString("X"),type=item.GetType().FullName});Need(item is Curve curve&&item.GetType()==source.GetType(),"Source trim returned another native type; no temporary piece was silently dropped.","UNSUPPORTED_CORNER_RESULT");Curve piece=(Curve)item;Independent(piece,cancel);budget.Add(CadNativeCurveInspection342.Shape(piece,cancel));
                if((Near(piece.StartPoint,opposite)&&Near(piece.EndPoint,attachment.Point))||(Near(piece.EndPoint,opposite)&&Near(piece.StartPoint,attachment.Point)))retained.Add(piece);
            }
            // Zero or several matching pieces are both refused.
            Need(retained.Count==1,"Native retained piece is not uniquely identified by the opposite endpoint and actual attachment.","AMBIGUOUS_CORNER");
            var value=new TrimPieces(candidates.Cast<Entity>().ToArray(),retained[0]);Release();return value;
        }
        catch(Exception primary)
        {
            var recovery=new List<Exception>();
            // releaseAttempted keeps a Release that already ran, and possibly threw, on the
            // success path from being called a second time.
            if(!releaseAttempted)try{Release();}catch(Exception error){recovery.Add(error);}
            foreach(var item in candidates)try{item.Dispose();}catch(Exception error){recovery.Add(error);}
            if(recovery.Count>0)throw new AggregateException("Native corner split cleanup failed; recovery is unknown.",new[]{primary}.Concat(recovery));
            throw;
        }
    }

    /// <summary>
    /// Display and metadata must match their snapshots as exact JSON, and the frame must pass
    /// SameProperties. Shape is checked separately by callers, since trimming is expected to change
    /// it.
    /// </summary>
    private static void VerifySource(SourceState before,Transaction tr,bool mutation,Action cancel)
    {
        Need(Exact(before.Display,Display(before.Curve))&&Exact(before.Metadata,Metadata(before.Curve,tr,mutation,cancel,null))&&BlockMoveGeometry.SameProperties(before.Frame,Frame(before.Curve)),"Corner changed retained source identity/frame/display/observable metadata.","NATIVE_CORNER_MISMATCH");
    }

    /// <summary>
    /// Builds diagnostics capped at 8192 serialized bytes. 1536 bytes are reserved for the other
    /// fields, and each stack line costs its JSON-encoded UTF-8 length plus 1. For example, a
    /// 100-character ASCII line with no escapes costs 103. Lines that do not fit are counted in
    /// omittedStackFrames. The full trace is also identified by its SHA-256 hex hash. If
    /// serialization throws or the object still exceeds 8192 bytes, a minimal object without stack
    /// data is returned.
    /// </summary>
    private static object FailureDetails(Exception error,string stage)
    {
        try
        {
            string raw=error.StackTrace??string.Empty;var lines=new List<string>();int omitted=0,bytes=1536;
            foreach(var line in raw.Split('\n'))
            {
                if(line.Length==0)continue;int size=JsonSerializer.SerializeToUtf8Bytes(line,Wire.Json).Length+1;
                if(bytes+size<=8192){lines.Add(line);bytes+=size;}else omitted++;
            }
            var details=new{exceptionType=error.GetType().Name,operation="independent_contour_corner",stage,nativeState="Last attempted stage; native/managed cleanup may execute during exception unwinding.",stackHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))),stackAvailable=raw.Length>0,stackFrames=lines.ToArray(),omittedStackFrames=omitted};
            if(JsonSerializer.SerializeToUtf8Bytes(details,Wire.Json).Length<=8192)return details;
        }
        catch(Exception) { }
        return new{exceptionType=error.GetType().Name,operation="independent_contour_corner",stage,diagnostics="Managed exception details were unavailable or exceeded their byte budget."};
    }

    /// <summary>
    /// Runs ApplyCore with a callback that records the current stage name. Unexpected exceptions
    /// become API_EXCEPTION carrying that stage.
    /// </summary>
    internal static ModifiedEntities Apply(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,List<Entity> owned,NanoCAD.Ipc.WriteJob job,List<string> warnings=null)
    {
        string stage="apply_entry";
        try{return ApplyCore(args,resolved,tr,owned,job,warnings,value=>stage=value);}
        // Preserve our already-mapped public errors and the native Runtime.Exception instead of rebranding it as an unexpected API exception.
        catch(OperationCanceledException){throw;}
        catch(DomainException){throw;}
        catch(Teigha.Runtime.Exception){throw;}
        catch(Exception error){throw new DomainException("API_EXCEPTION","Unexpected write failure; see bridge diagnostics.",false,FailureDetails(error,stage));}
    }

    /// <summary>
    /// The order matters. Plan the pair, build and verify the connector, and split the sources
    /// while nothing in the database has changed. Then check response size and source snapshots,
    /// rewrite the trimmed sources, append the connector, and verify everything again. Every size,
    /// ownership and shape failure before set_source_geometry leaves the drawing untouched.
    /// </summary>
    private static ModifiedEntities ApplyCore(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,List<Entity> owned,NanoCAD.Ipc.WriteJob job,List<string> warnings,Action<string> stage)
    {
        // The database comes from the first source. CheckSource later requires both sources to
        // belong to it.
        var edit=(NativeCornerCurveSpec343)args.Operations.Single();Database db=((Entity)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead)).Database;
        stage("capture_pair");var pair=Prepare(edit,h=>(Entity)tr.GetObject(resolved.Sources[h],OpenMode.ForRead),db,tr,job.CheckCancellation);
        stage("create_connector");var connector=Connector(pair,edit,owned,job.CheckCancellation,stage,out var attachments);
        // This budget counts both source snapshots, the connector shape and every split piece
        // shape together against the 8 MiB cap.
        var extra=new Budget(job.CheckCancellation);foreach(var s in pair.Sources)extra.Add(new{s.Shape,s.Display,s.Metadata,s.Frame});stage("capture_connector_shape");var connectorShape=CadNativeCurveInspection342.Shape(connector,job.CheckCancellation);extra.Add(connectorShape);
        var trim=new TrimPieces[2];
        // forbidden is rebuilt for each source because owned has grown by the connector and
        // earlier pieces. Every split piece is moved into owned.
        if(edit.TrimSources)
            for(int i=0;i<2;i++){stage("split_source_"+i);var forbidden=new HashSet<nint>(pair.Sources.Select(v=>v.Curve.UnmanagedObject).Concat(owned.Select(v=>v.UnmanagedObject)));trim[i]=RetainedPiece(pair.Sources[i].Curve,attachments[i],pair.Sources[i].Opposite,forbidden,job.CheckCancellation);owned.AddRange(trim[i].Owned);foreach(var piece in trim[i].Owned)extra.Add(CadNativeCurveInspection342.Shape((Curve)piece,job.CheckCancellation));}
        // V projects the receipt for any root. Sources are listed as changed only when trimming.
        // The corner result records attachment points, parameters, setbacks, radius, mode, corner
        // and gaps.
        var sourceRefs=edit.Handles.Select(h=>new EntityRef(args.BridgeId,args.DocumentId,h)).ToArray();stage("project_complete_result");ModifiedEntities V(EntityRef root)=>new(args.OperationId,"committed",false,edit.TrimSources?sourceRefs:Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),new[]{root},Array.Empty<CopyMapping>(),"not_guaranteed",sourceRefs.Select(s=>new ContourMapping(0,edit.Kind,s,new[]{root},false)).ToArray(),null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,new[]{new ContourCornerResult343(0,edit.Kind,sourceRefs,edit.Ends,root,edit.TrimSources,attachments.Select(v=>Point(v.Point)).ToArray(),attachments.Select(v=>v.Parameter).ToArray(),attachments.Select(v=>v.Setback).ToArray(),edit.Radius,edit.CornerMode,Point(pair.Corner),pair.SourceCornerGaps)},null,null,null,null,null,null,null,null);
        // The receipt is built before anything is written, so its serialized size can be checked
        // first.
        var returned=V(sourceRefs[0] with{handle="FFFFFFFFFFFFFFFF"});job.CheckCancellation();
        // 229376 bytes is 224 KiB. An oversized result fails while the sources are unchanged and
        // no connector has been appended.
        Need(JsonSerializer.SerializeToUtf8Bytes(new{result=returned,pair.Warnings},Wire.Json).Length<=229376,"Complete corner pair/result provenance exceeds actual transport bytes; no root was appended or source changed.","RESPONSE_LIMIT_EXCEEDED");
        stage("verify_sources_before_write");
        // Planning must not have changed any source's shape, display, metadata or frame.
        foreach(var s in pair.Sources){VerifySource(s,tr,edit.TrimSources,job.CheckCancellation);Need(Exact(s.Shape,CadNativeCurveInspection342.Shape(s.Curve,job.CheckCancellation)),"Native corner planning changed a read-only source.","NATIVE_CORNER_MISMATCH");}
        // For each source: take a GE copy of the kept piece, upgrade the source to write, and
        // replace its geometry using its stored normal. The selected end must now sit at the
        // attachment and the other end at Opposite. The kept piece's mid-parameter point must lie
        // on the rewritten source. Identity, display and metadata must still match the snapshot.
        if(edit.TrimSources)for(int i=0;i<2;i++){stage("get_retained_gecurve_"+i);var source=pair.Sources[i];var piece=trim[i].Kept;using var ge=Geometry(piece,new HashSet<nint>(pair.Sources.Select(v=>v.Curve.UnmanagedObject).Concat(owned.Select(v=>v.UnmanagedObject))),job.CheckCancellation);stage("set_source_geometry_"+i);source.Curve.UpgradeOpen();job.CheckCancellation();source.Curve.SetFromGeCurve(ge,StoredNormal(source.Curve));job.CheckCancellation();stage("verify_trimmed_source_"+i);Need(Near(Endpoint(source.Curve,edit.Ends[i]),attachments[i].Point)&&Near(Endpoint(source.Curve,edit.Ends[i]=="start"?"end":"start"),source.Opposite),"In-place native trim lost requested attachment/opposite endpoint.","NATIVE_CORNER_MISMATCH");Point3d piecePoint=piece.GetPointAtParameter((piece.StartParam/2)+(piece.EndParam/2));Need(Near(source.Curve.GetClosestPointTo(piecePoint,false),piecePoint),"In-place native trim did not retain the selected native piece.","NATIVE_CORNER_MISMATCH");VerifySource(source,tr,true,job.CheckCancellation);}
        // The connector is appended to the resolved model space and registered with the
        // transaction as newly created.
        stage("append_connector");var model=(BlockTableRecord)tr.GetObject(resolved.Model,OpenMode.ForWrite);job.CheckCancellation();model.AppendEntity(connector);tr.AddNewlyCreatedDBObject(connector,true);
        // The appended connector must belong to db and model space, stay free of dependencies, and
        // keep its pre-append shape and the first source's display.
        stage("verify_appended_connector");Need(connector.Database==db&&connector.OwnerId==resolved.Model&&!connector.ObjectId.IsNull,"Corner connector was appended to another owner/document.","INVALID_CORNER_OWNERSHIP");Independent(connector,job.CheckCancellation);Need(Exact(connectorShape,CadNativeCurveInspection342.Shape(connector,job.CheckCancellation))&&Exact(pair.Sources[0].Display,Display(connector)),"Appended connector differs from native factory geometry/display.","NATIVE_CORNER_MISMATCH");
        // Sources that were not trimmed must keep their exact original shape.
        stage("verify_final_sources");foreach(var s in pair.Sources){VerifySource(s,tr,edit.TrimSources,job.CheckCancellation);if(!edit.TrimSources)Need(Exact(s.Shape,CadNativeCurveInspection342.Shape(s.Curve,job.CheckCancellation)),"Source-retaining corner changed its source geometry.","NATIVE_CORNER_MISMATCH");}
        warnings?.AddRange(pair.Warnings);warnings?.Add("INDEPENDENT_CORNER: Sources/connector are ordinary geometry without a new automatic association. Native recovery/Undo is not guaranteed; inspect the final corner shape and retained source portions.");
        // The final receipt replaces the earlier root with the appended connector's real handle.
        stage("create_returned_receipt");return V(new EntityRef(args.BridgeId,args.DocumentId,Id(connector.ObjectId)));
    }

    /// <summary>
    /// Opposite is the endpoint that trimming keeps. The JSON fields are snapshots taken before any
    /// change.
    /// </summary>
    private sealed record SourceState(Curve Curve,JsonElement Shape,JsonElement Display,JsonElement Metadata,JsonElement Frame,Point3d Opposite);
    /// <summary>
    /// Normal is a unit vector. Warnings are the deduplicated notices. SourceCornerGaps holds one
    /// distance per source, in edit order.
    /// </summary>
    private sealed record PairState(SourceState[] Sources,Point3d Corner,Vector3d Normal,string[] Warnings,double[] SourceCornerGaps);
    /// <summary>
    /// Parameter is on the source curve. Setback is the length removed from the selected end.
    /// </summary>
    private sealed record Attachment(Point3d Point,double Parameter,double Setback);
    /// <summary>
    /// Owned holds every split piece for disposal. Kept is the single retained piece among them.
    /// </summary>
    private sealed record TrimPieces(Entity[] Owned,Curve Kept);

    /// <summary>
    /// A running total of serialized bytes, starting at 2. Each Add checks cancellation and adds
    /// the value's JSON length plus 1, so a 10-byte value takes 2 to 13. The total may not exceed
    /// 8388608 bytes (8 MiB). Finish resets the total to mark, adds the final object and returns it
    /// as a JsonElement.
    /// </summary>
    private sealed class Budget
    {
        private readonly Action cancel;private long bytes=2;internal Budget(Action check)=>cancel=check;internal long Mark=>bytes;
        internal void Add(object value){cancel();bytes+=JsonSerializer.SerializeToUtf8Bytes<object>(value,Wire.Json).Length+1;Need(bytes<=8388608,"Two-curve corner inventory exceeds actual8MiB serialized bytes.","RESPONSE_LIMIT_EXCEEDED");}
        internal JsonElement Finish(long mark,object value){bytes=mark;Add(value);return Wire.Element(value);}
    }
}
