/*
 * Reads and applies native stretch-point edits on exact Line and Polyline entities. On the read
 * side, ReadProperties validates the type, takes the curve shape and the full GetStretchPoints
 * inventory, and wraps them with tokens in a size-checked observation; TryReadProperties turns
 * native read failures into an "unsupported" message. On the write side, Preview and Apply both go
 * through Prepare, which checks ownership and context, captures a State snapshot, matches the
 * stretch token supplied by the caller and derives the expected points. Run then calls
 * MoveStretchPointsAt and checks every resulting point against the expected one, along with the
 * retained invariants and appearance. Preview runs the move on a detached clone and confirms the
 * resident source is unchanged, while Apply upgrades the source to write and runs it in place.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System;
using System.Linq;
namespace NanoCADBridge;
static class CadNativeStretch345
{
    /// <summary>
    /// Always the first entry in the warnings Run returns, whether or not any arc bulges changed.
    /// </summary>
    internal const string Warning=
        "NATIVE_STRETCH_NON_DRIVING: Selected native points move in place; incident curve/arc geometry may change. "+
        "This does not create or update driving associations. Inspect the retained curve and engineering result. Native Undo/recovery is not guaranteed.";
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable analysis that the condition holds after
    /// the call returns, so later code can rely on it without extra null checks.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool valid,string message,string code="OUT_OF_SCOPE")
    {
        if(!valid)throw new NanoCAD.Contracts.DomainException(code,message);
    }

    /// <summary>
    /// Uses exact type equality rather than `is`, so subclasses of Line or Polyline are rejected.
    /// </summary>
    internal static bool Supported(Type type) => type==typeof(Line)||type==typeof(Polyline);

    /// <summary>
    /// Returns null for a null ObjectId; otherwise returns the handle text as normalized by the
    /// contracts layer.
    /// </summary>
    static string? Id(ObjectId id)=>id.IsNull?null:NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares the raw JSON text, so both sides must be produced by the same serializer path for
    /// equal values to match.
    /// </summary>
    static bool Same(System.Text.Json.JsonElement a,System.Text.Json.JsonElement b)=>a.GetRawText()==b.GetRawText();
    /// <summary>
    /// Any NaN or infinite coordinate throws NATIVE_STRETCH_READ_FAILED, which is the code
    /// TryReadProperties converts into an unsupported result.
    /// </summary>
    static double[] Point(Point3d value)
    {
        var result=new[]{value.X,value.Y,value.Z};
        Need(System.Linq.Enumerable.All(result,double.IsFinite),
            "Native stretch point is nonfinite.",
            "NATIVE_STRETCH_READ_FAILED");
        return result;
    }
    /// <summary>
    /// Routes vectors through Point so they get the same finiteness check and error code.
    /// </summary>
    static double[] Vector(Vector3d value)=>
        Point(new Point3d(value.X,value.Y,value.Z));
    static bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=Tolerance.Global.EqualPoint;
    static Point3d Point(double[] value)=>new(value[0],value[1],value[2]);
    /// <summary>
    /// Row indices are positions in the GetStretchPoints collection, in native order; nothing here
    /// maps them to vertices or grips.
    /// </summary>
    static NanoCAD.Contracts.NativeStretchPoint345[] Points(Curve source,Action cancel)
    {
        cancel();
        using var values=new Point3dCollection();
        source.GetStretchPoints(values);
        cancel();
        Need(values.Count>=0,"Native stretch point count is negative.","NATIVE_STRETCH_READ_FAILED");
        var rows=new System.Collections.Generic.List<NanoCAD.Contracts.NativeStretchPoint345>();
        // Every row is added to a CadContourBudget344 built with the cancel callback and the limit
        // 8388608L before the row is kept.
        var budget=new CadContourBudget344(cancel,8388608L);
        for(var index=0;index<values.Count;index++)
        {
            cancel();
            var row=new NanoCAD.Contracts.NativeStretchPoint345(
                index,
                Point(values[index]));
            budget.Add(row);
            rows.Add(row);
        }
        var result=rows.ToArray();
        // Validation runs on the complete array only after every point has been read.
        NanoCAD.Contracts.NativeStretchRead345.Validate(result,cancel);
        return result;
    }
    internal static NanoCAD.Contracts.NativeStretchObservation345 ReadProperties(
        Curve source,
        Action cancel)
    {
        cancel();
        Need(Supported(source.GetType()),
            "Native stretch inspection supports exact Line/Polyline.",
            "UNSUPPORTED_ENTITY_TYPE");
        // The shape is read before the points, and both feed the stretch token so the token covers
        // shape and point inventory together.
        var shape=CadNativeCurveInspection342.Shape(source,cancel);
        var points=Points(source,cancel);
        var result=new NanoCAD.Contracts.NativeStretchObservation345(
            NanoCAD.Contracts.NativeStretchRead345.Token(shape,points,cancel),
            NanoCAD.Contracts.NativeCurveRead342.Token(shape,cancel),
            source.GetType().FullName,
            points.Length,
            true,
            points,
            "Complete actual native GetStretchPoints indices/XYZ; "+
            "point indices are not assumed vertex/grip ordinals. "+
            "This read does not establish independent ownership or write admission.");
        // The whole serialized observation is checked against the limit 237568 before it is
        // returned.
        NanoCAD.Contracts.NativeCurveRead342.CheckSerializedBudget(
            result,
            237568,
            cancel);
        return result;
    }
    internal static (NanoCAD.Contracts.NativeStretchObservation345? Value,string? Unsupported)
        TryReadProperties(Curve source,Action cancel)
    {
        // Only native Teigha exceptions and NATIVE_STRETCH_READ_FAILED domain errors are
        // converted; type errors such as UNSUPPORTED_ENTITY_TYPE still propagate. Each catch calls
        // cancel() first, so a pending cancellation wins over an unsupported result.
        try { return (ReadProperties(source,cancel),null); }
        catch(Teigha.Runtime.Exception e)
        {
            cancel();
            return (null,"NATIVE_STRETCH_POINTS_UNAVAILABLE: "+e.ErrorStatus);
        }
        catch(NanoCAD.Contracts.DomainException
            e)when(e.Error.code=="NATIVE_STRETCH_READ_FAILED")
        {
            cancel();
            return (null,e.Error.code+": "+e.Message);
        }
    }
    /// <summary>
    /// Appearance snapshot (layer and linetype handles, color index, stored properties); Run and
    /// Apply compare it before and after to show the stretch left appearance untouched.
    /// </summary>
    static System.Text.Json.JsonElement Display(Curve source)=>NanoCAD.Contracts.Wire.Element(new
    {
        layer=Id(source.LayerId),linetype=Id(source.LinetypeId),color=source.ColorIndex,data=EntityAdapter.StoredProperties(source)
    });
    /// <summary>
    /// Identity snapshot: handle, owner, runtime type, fields, annotative state, extension
    /// dictionary, XData and reactor handles, plus owned metadata. Reactor handles and XData are
    /// added to one shared budget.
    /// </summary>
    static System.Text.Json.JsonElement Metadata(Curve source,Transaction tr,Action cancel)
    {
        var budget=new CadContourBudget344(cancel,8388608L);
        // Both the XData buffer and the reactor id collection are disposed when the method exits.
        using var xdata=source.XData;using var reactors=source.GetPersistentReactorIds();
        var reactorIds=new System.Collections.Generic.List<string>();
        foreach(ObjectId id in reactors)
        {
            // The null-forgiving operator assumes that ids enumerated from the reactor collection
            // are never null.
            cancel();var handle=Id(id);budget.Add(handle);reactorIds.Add(handle!);
        }
        var result=NanoCAD.Contracts.Wire.Element(new
        {
            identity=new{id=Id(source.ObjectId),
                owner=Id(source.OwnerId),
                application=source.GetType().FullName,
                fields=source.HasFields,
                annotative=source.Annotative.ToString(),
                xDictionary=Id(source.ExtensionDictionary),
                xData=xdata==null?null:NativeOwnedMetadata.Buffer(
                    xdata,cancel,budget.Add,"buffer"),
                reactors=reactorIds},
            owned=NativeOwnedMetadata.Capture(source,tr,cancel)
        });
        CadContourBudget344.Check(result,cancel);
        return result;
    }
    /// <summary>
    /// Captures only properties a stretch must not change: plane, thickness and closed state, and
    /// for polylines also elevation, constant width, vertex count and per-vertex widths. Points and
    /// bulges are left out because a stretch is allowed to change them.
    /// </summary>
    static System.Text.Json.JsonElement Invariant(Curve source,Action cancel)
    {
        if(source is Line line) return NanoCAD.Contracts.Wire.Element(new
        {
            normal=Vector(line.Normal),thickness=line.Thickness,closed=line.Closed
        });
        // The direct cast depends on the caller having already limited the source to Line or
        // Polyline, as Capture does through Geometry.
        var polyline=(Polyline)source;
        var budget=new CadContourBudget344(cancel,8388608L);
        var widths=new System.Collections.Generic.List<object>();
        for(var i=0;i<polyline.NumberOfVertices;i++)
        {
            cancel();
            var entry=new{start=polyline.GetStartWidthAt(i),end=polyline.GetEndWidthAt(i)};
            budget.Add(entry);widths.Add(entry);
        }
        var result=NanoCAD.Contracts.Wire.Element(new
        {
            normal=Vector(polyline.Normal),elevation=polyline.Elevation,
            thickness=polyline.Thickness,width=polyline.ConstantWidth,
            closed=polyline.Closed,vertices=polyline.NumberOfVertices,
            vertexWidths=widths
        });
        CadContourBudget344.Check(result,cancel);return result;
    }
    /// <summary>
    /// Preconditions checked before and after a stretch. The geometry must be finite, lie in WCS XY
    /// with Z=0 and +Z normal, have zero thickness, and contain no collapsed segments.
    /// </summary>
    static void Geometry(Curve source,Action cancel)
    {
        // |X| and |Y| may be at most 1e9 and |Z| must be within EqualPoint; for example (5e8, 2,
        // 0) passes, but (2e9, 0, 0) or any point with Z=1 fails.
        static bool XY(Point3d p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z)&&
            Math.Abs(p.X)<=1e9&&Math.Abs(p.Y)<=1e9&&Math.Abs(p.Z)<=Tolerance.Global.EqualPoint;
        // The normal must equal +Z within global tolerance, so a flipped normal (0,0,-1) is
        // rejected.
        static bool Normal(Vector3d n)=>n.IsEqualTo(Vector3d.ZAxis,Tolerance.Global);cancel();
        Need(Supported(source.GetType()),"Native stretch requires an exact Line/Polyline.","UNSUPPORTED_ENTITY_TYPE");
        // A Line also fails if its start and end points lie within EqualPoint of each other.
        if(source is Line line)Need(XY(line.StartPoint)&&XY(line.EndPoint)&&Normal(line.Normal)&&
            line.Thickness==0&&!Near(line.StartPoint,line.EndPoint),
            "Native Line stretch requires a finite noncollapsed WCS XY/Z=0 zero-thickness source.","INVALID_GEOMETRY");
        else
        {
            var p=(Polyline)source;
            Need(p.NumberOfVertices>=2&&Normal(p.Normal)&&
                Math.Abs(p.Elevation)<=Tolerance.Global.EqualPoint&&p.Thickness==0,
                "Native Polyline stretch requires at least two vertices in WCS XY/Z=0 with zero thickness.","INVALID_GEOMETRY");
            Need(double.IsFinite(p.ConstantWidth),"Polyline width is nonfinite.","INVALID_GEOMETRY");
            for(var i=0;i<p.NumberOfVertices;i++)
            {
                cancel();
                Need(XY(p.GetPoint3dAt(i))&&double.IsFinite(p.GetBulgeAt(i))&&
                    double.IsFinite(p.GetStartWidthAt(i))&&double.IsFinite(p.GetEndWidthAt(i)),
                    "Polyline has nonfinite stored geometry.","INVALID_GEOMETRY");
                // Open polylines check each pair i to i+1; closed ones also check the wrap-around
                // through the modulo. For example, three closed vertices give the pairs (0,1),
                // (1,2) and (2,0).
                if(i+1<p.NumberOfVertices||p.Closed)Need(!Near(p.GetPoint3dAt(i),p.GetPoint3dAt((i+1)%p.NumberOfVertices)),
                    "Native stretch may not collapse a Polyline segment.","DEGENERATE_GEOMETRY");
            }
        }
        // The shape result is discarded; the call is made only for whatever checks the shape read
        // itself performs.
        _ = CadNativeCurveInspection342.Shape(source,cancel);
    }
    /// <summary>
    /// Geometry runs first so the snapshot is only taken of valid sources; the assembled State is
    /// then checked against the budget as a whole.
    /// </summary>
    internal static State Capture(Curve source,Transaction tr,Action cancel)
    {
        Geometry(source,cancel);
        var shape=CadNativeCurveInspection342.Shape(source,cancel);
        var points=Points(source,cancel);
        var result=new State(shape,points,Metadata(source,tr,cancel),Display(source),Invariant(source,cancel));
        CadContourBudget344.Check(result,cancel);return result;
    }
    /// <summary>
    /// Write-admission gate. The entity must be live and resident in db, db must be the active
    /// document, the owner must be the write space for its kind, and the entity must have no
    /// fields, reactors or annotative state. Native-model checks are added only when the Multicad
    /// assemblies are loaded.
    /// </summary>
    internal static void Ownership(Curve source,Database db,Transaction tr,Action cancel)
    {
        cancel();
        Need(!source.Database.IsNull&&ReferenceEquals(source.Database,db)&&!source.ObjectId.IsNull&&
            source.ObjectId.IsValid&&!source.ObjectId.IsErased&&!source.ObjectId.IsEffectivelyErased&&
            Supported(source.GetType()),
            "Requires an exact live resident native Line/Polyline.","UNSUPPORTED_ENTITY_TYPE");
        Need(ReferenceEquals(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database,db),
            "Native stretch document is not active.","DOCUMENT_CONTEXT_MISMATCH");
        var scope=CadBlockSpace.RequireSpace(db,tr,source.OwnerId);
        Need(CadBlockSpace.RequireWriteSpace(db,tr,scope.Kind,cancel)==source.OwnerId,
            "Native stretch source is outside the requested active ordinary space.","OUT_OF_SCOPE");
        // The reactor collection is disposed in finally, so it is released even when a Need
        // throws.
        var reactors=source.GetPersistentReactorIds();
        try
        {
            Need(!source.HasFields&&reactors.Count==0&&source.Annotative==AnnotativeStates.False,
                "Fields/reactors/annotative or associated curves require their owning edit route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            _=NativeOwnedMetadata.Capture(source,tr,cancel,false);
            var names=System.Linq.Enumerable.ToHashSet(
                AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name)!,
                StringComparer.OrdinalIgnoreCase);
            // Both assembly names must be loaded, matched case-insensitively, before NativeOwner
            // is called.
            if(names.Contains("mapimgd")&&names.Contains("MapiBaseTypes"))NativeOwner(source,db,tr,cancel);
        }
        finally{reactors?.Dispose();}
    }

    /// <summary>
    /// NoInlining keeps the Multicad type references out of Ownership's compiled body, so they are
    /// resolved only when NativeOwner actually runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void NativeOwner(Curve source,Database db,Transaction tr,Action cancel)
    {
        var active=Multicad.DatabaseServices.McDocument.ActiveDocument;
        // An unsaved database (empty Filename) is accepted; otherwise its full path must match the
        // active Multicad document's path, ignoring case.
        Need(active!=null&&(string.IsNullOrEmpty(db.Filename)||
            System.IO.Path.GetFullPath(db.Filename).Equals(System.IO.Path.GetFullPath(active.Path),StringComparison.OrdinalIgnoreCase)),
            "Cannot bind the current native model document.","DOCUMENT_CONTEXT_MISMATCH");
        var curveId=Multicad.McObjectId.FromHandle(source.Handle.Value,active.ID);
        // A null id means the curve has no native model counterpart, so no history checks apply.
        if(curveId.IsNull)return;
        Need(curveId.GetObjectOfType<Multicad.Mc3D.HistoryItem>()==null,
            "Source is part of native model history; use its owning model/sketch route.","UNSUPPORTED_CURVE_DEPENDENCIES");
        var modelSpace=((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var budget=new CadContourBudget344(cancel);
        // Scans every live model-space entity, checking only Solid3d objects with an Mc3dSolid
        // counterpart. The curve is rejected if it is a history item, the source of a projection
        // sketch, a revolve axis, or a path/sketch source referenced by that history; those
        // references are compared as strings.
        foreach(ObjectId objectId in (BlockTableRecord)tr.GetObject(modelSpace,OpenMode.ForRead))
        {
            cancel();
            if(objectId.IsNull||!objectId.IsValid||objectId.IsErased||objectId.IsEffectivelyErased)continue;
            budget.Add(Id(objectId));
            if(tr.GetObject(objectId,OpenMode.ForRead) is not Solid3d)continue;
            var support=Multicad.McObjectId.FromHandle(objectId.Handle.Value,active.ID).GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
            if(support==null)continue;
            var ids=ModelInventoryBudget.History(support,cancel);
            foreach(var itemId in ids)
            {
                cancel();budget.Add(itemId.ToString());
                Need(itemId!=curveId&&itemId.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>()?.SrcObjectID!=curveId&&
                    itemId.GetObjectOfType<Multicad.Mc3D.RevolveFeature>()?.Axis.ID!=curveId,
                    "Curve is consumed by native model history; use its owning edit route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            }
            foreach(var referenced in NativePathSources.ReferencedIds(ids,cancel))
            {
                budget.Add(referenced);
                Need(referenced!=curveId.ToString(),
                    "Curve supports native model sketch/path geometry; use its owning edit route.","UNSUPPORTED_CURVE_DEPENDENCIES");
            }
        }
    }
    /// <summary>
    /// Shared by Preview, Apply and CheckSource. A token mismatch means the caller's read is stale
    /// and yields GEOMETRY_CHANGED.
    /// </summary>
    static State Prepare(
        Curve source,
        NanoCAD.Contracts.NativeStretchEdit345 edit,
        Database db,
        Transaction tr,
        Action cancel)
    {
        Ownership(source,db,tr,cancel);
        var before=Capture(source,tr,cancel);
        Need(NanoCAD.Contracts.NativeStretchRead345.Token(before.Shape,before.Points,cancel)==
            edit.ExpectedStretchToken,
            "Native stretch shape/point inventory changed; read its current complete token.","GEOMETRY_CHANGED");
        // The result is discarded here; Run calls Expected again on the same points to get the
        // target positions.
        NanoCAD.Contracts.NativeStretchRead345.Expected(before.Points,edit,cancel);
        return before;
    }
    /// <summary>
    /// Runs the full Prepare checks without moving anything.
    /// </summary>
    internal static void CheckSource(
        Entity source,
        NanoCAD.Contracts.NativeStretchEdit345 edit,
        Database db,
        Transaction tr,
        Action cancel)
    {
        Need(source is Curve&&Supported(source.GetType()),
            "Native stretch supports an exact Line/Polyline.",
            "UNSUPPORTED_ENTITY_TYPE");
        Prepare((Curve)source,edit,db,tr,cancel);
    }
    /// <summary>
    /// Moves the selected stretch points, then re-runs Geometry. It requires the same point count
    /// and that each point i lies within EqualPoint of expected[i], so unselected points must stay
    /// in place.
    /// </summary>
    internal static string[] Run(
        Curve source,
        State before,
        NanoCAD.Contracts.NativeStretchEdit345 edit,
        Action cancel)
    {
        var expected=NanoCAD.Contracts.NativeStretchRead345.Expected(before.Points,edit,cancel);
        // Each requested index is copied into the native IntegerCollection in the edit's order.
        var indices=new IntegerCollection();foreach(var index in edit.Indices){cancel();indices.Add(index);}
        cancel();source.MoveStretchPointsAt(indices,
            new Vector3d(edit.DisplacementWcs.X,edit.DisplacementWcs.Y,edit.DisplacementWcs.Z));
        cancel();Geometry(source,cancel);
        var after=Points(source,cancel);
        Need(after.Length==expected.Length,"Native stretch changed the point inventory/topology.","NATIVE_STRETCH_MISMATCH");
        for(var i=0;i<after.Length;i++)
        {
            cancel();
            Need(Near(Point(after[i].point_wcs),Point(expected[i].point_wcs)),
                "Native stretch failed a selected displacement or moved an unselected native point.","NATIVE_STRETCH_MISMATCH");
        }
        // Widths, plane, closed state and appearance must survive the move; only positions and
        // bulges may change.
        Need(NanoCAD.Contracts.BlockMoveGeometry.SameProperties(before.Invariant,Invariant(source,cancel))&&
            Same(before.Display,Display(source)),"Native stretch changed retained plane/closed state/explicit widths or appearance.","NATIVE_STRETCH_MISMATCH");
        var warnings=new System.Collections.Generic.List<string>{Warning};
        if(source is Polyline polyline)
        {
            var changed=0;var first=-1;
            // Bulges are compared with the pre-stretch shape JSON at 1e-12. For example, before
            // [0, 0.5, 0] and after [0, 0.4, 0.1] gives changed=2 and first=1.
            var vertices=before.Shape.GetProperty("geometry").GetProperty("vertices");
            for(var i=0;i<polyline.NumberOfVertices;i++)
            {
                cancel();
                if(Math.Abs(vertices[i].GetProperty("bulge").GetDouble()-polyline.GetBulgeAt(i))>1e-12)
                {
                    if(first<0)first=i;changed++;
                }
            }
            if(changed>0)warnings.Add("NATIVE_STRETCH_ARC_OBSERVATION: Native stretch changed "+
                changed+" stored bulge(s), first vertex "+first+". Selected/unselected native point requirements passed; inspect the incident arc shape against the engineering intent.");
        }
        return warnings.ToArray();
    }
    /// <summary>
    /// Dry run. Prepare checks the resident source, Run moves a detached clone, and the resident
    /// source is then recaptured to show its shape, metadata and display are unchanged. Single()
    /// throws unless there is exactly one operation.
    /// </summary>
    internal static void Preview(NanoCAD.Contracts.ModifyArguments args,CadModifier.Resolved resolved,
        Transaction tr,Action cancel)
    {
        var edit=(NanoCAD.Contracts.NativeStretchEdit345)args.Operations.Single();
        var source=(Curve)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead);
        var before=Prepare(source,edit,source.Database,tr,cancel);
        // The detached clone is disposed when Preview exits.
        using var clone=CadContourBudget344.Detached(source);
        Run((Curve)clone,before,edit,cancel);
        var after=Capture(source,tr,cancel);
        Need(Same(before.Shape,after.Shape)&&Same(before.Metadata,after.Metadata)&&
            Same(before.Display,after.Display),
            "Native stretch preview changed its resident source.","NATIVE_STRETCH_MISMATCH");
    }
    /// <summary>
    /// The source must be owned by resolved.Model, and that must be the write space for the
    /// requested target space. The result is built and output-checked before UpgradeOpen, so an
    /// oversized result fails before anything is modified.
    /// </summary>
    internal static NanoCAD.Contracts.ModifiedEntities Apply(NanoCAD.Contracts.ModifyArguments args,
        CadModifier.Resolved resolved,Transaction tr,NanoCAD.Ipc.WriteJob job,
        System.Collections.Generic.List<string>? warnings=null)
    {
        var edit=(NanoCAD.Contracts.NativeStretchEdit345)args.Operations.Single();
        var source=(Curve)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead);
        Need(source.OwnerId==resolved.Model&&CadBlockSpace.RequireWriteSpace(source.Database,
            tr,args.TargetSpace,job.CheckCancellation)==resolved.Model,
            "Native stretch source differs from requested Model/Paper space.","OUT_OF_SCOPE");
        var before=Prepare(source,edit,source.Database,tr,job.CheckCancellation);
        var source_ref=new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,edit.Handles[0]);
        var result=new NanoCAD.Contracts.ModifiedEntities(args.OperationId,"committed",false,
            new[]{source_ref},Array.Empty<NanoCAD.Contracts.EntityRef>(),
            Array.Empty<NanoCAD.Contracts.EntityRef>(),
            Array.Empty<NanoCAD.Contracts.CopyMapping>(),"not_guaranteed");
        CadContourBudget344.Output(result,job.CheckCancellation);
        source.UpgradeOpen();
        var emitted=Run(source,before,edit,job.CheckCancellation);
        // Shape is not compared here because the stretch is meant to change it; identity, owned
        // data and appearance must still match.
        var after=Capture(source,tr,job.CheckCancellation);
        Need(Same(before.Metadata,after.Metadata)&&Same(before.Display,after.Display),
            "Native stretch changed source identity/owner/application or classified owned data.","NATIVE_STRETCH_MISMATCH");
        // Run's warnings are passed on only when the caller supplies a list.
        warnings?.AddRange(emitted);
        return result;
    }
    /// <summary>
    /// Snapshot taken by Capture. Points keep native GetStretchPoints order, and the JSON parts are
    /// compared as raw text through Same.
    /// </summary>
    internal sealed record State(System.Text.Json.JsonElement Shape,
        NanoCAD.Contracts.NativeStretchPoint345[] Points,
        System.Text.Json.JsonElement Metadata,System.Text.Json.JsonElement Display,
        System.Text.Json.JsonElement Invariant);
}
