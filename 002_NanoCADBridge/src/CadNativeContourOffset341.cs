/*
 * Reads planar Line, Arc, Circle, Polyline, Ellipse and Spline curves into JSON snapshots and runs
 * the native signed offset on a resident source curve. The source's geometry, display properties
 * and extension-dictionary graph are snapshotted before the offset and again afterwards, and the
 * two must match byte for byte. Each returned piece must be a new, unattached curve in the source
 * plane with the source's display properties, or all of them are disposed. Snapshot size is
 * tracked by a shared Budget, and duplicate warnings are folded by Notices. CheckSource, Create,
 * CheckProjectedResultBudget, VerifyAppended and VerifySource are the entry points for callers
 * that append the results.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static partial class CadNativeContourOffset341
{
    /// <summary>
    /// Central guard: throws a DomainException with the given code when the condition is false,
    /// using OUT_OF_SCOPE if no code is passed.
    /// </summary>
    private static void Need(bool condition, string message, string code = "OUT_OF_SCOPE")
    {
        if (!condition) throw new DomainException(code, message);
    }
    /// <summary>
    /// Rejects NaN and infinities so every number placed in a snapshot is finite and serializes to
    /// stable JSON.
    /// </summary>
    private static double Number(double value)
    {
        Need(double.IsFinite(value), "Native curve contains a nonfinite stored value.", "INVALID_GEOMETRY");
        return value;
    }

    private static double[] Point(Point3d value) => new[] { Number(value.X), Number(value.Y), Number(value.Z) };
    private static double[] Vector(Vector3d value) => new[] { Number(value.X), Number(value.Y), Number(value.Z) };
    /// <summary>
    /// Yields null for a null id and the normalized handle string otherwise, so snapshots hold
    /// handles rather than session-bound ObjectIds.
    /// </summary>
    private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares raw JSON text, so property order and number formatting count; both sides must come
    /// from the same snapshot code to be equal.
    /// </summary>
    private static bool Exact(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    private static Point3d P(double[] p) => new(p[0], p[1], p[2]);
    private static Vector3d V(double[] p) => new(p[0], p[1], p[2]);

    /// <summary>
    /// Resolves the plane an offset is checked against. With a frame, the frame's origin and unit
    /// normal win, and the curve's endpoints, plus its own plane for non-Line curves, must agree
    /// with it. Without a frame, the curve's own plane is used.
    /// </summary>
    private static PlaneValue Plane(Curve curve, Action cancel, SketchPlaneSpec? frame = null)
    {
        if (frame is not null)
        {
            var frameNormal = DrawingWorkplane.Normal(frame);
            var point = new[] { frame.Origin.X, frame.Origin.Y, frame.Origin.Z };
            var expected = new PlaneValue(point, Vector(new Vector3d(frameNormal.X, frameNormal.Y, frameNormal.Z).GetNormal()));
            // Both endpoints must lie within the point tolerance of the declared plane before any
            // other plane check runs.
            Need(InPlane(expected, Point(curve.StartPoint)) && InPlane(expected, Point(curve.EndPoint)),
                "Native source endpoints are outside the declared offset plane.", "CURVE_PLANE_MISMATCH");
            // A Line has no plane of its own, so only its endpoints can be checked; other types
            // must also have a parallel plane lying on the frame.
            if (curve.GetType() != typeof(Line))
            {
                var source = Plane(curve, cancel);
                var cross = V(source.normal).CrossProduct(V(expected.normal));
                // Parallel unit normals give a cross product of near zero length, and this holds
                // whether the normals point the same way or opposite ways.
                Need(cross.Length <= Tolerance.Global.EqualVector && InPlane(expected, source.point),
                    "Native source plane differs from the declared offset plane.", "CURVE_PLANE_MISMATCH");
            }
            return expected;
        }
        // Every plane through a line contains it, so a Line is refused here rather than given an
        // arbitrary plane.
        if (curve.GetType() == typeof(Line)) throw new DomainException("INVALID_ARGUMENT", "A Line has no unique offset plane; supply the intended workplane for its native signed offset.");
        cancel();
        // The plane is disposed at the end of the method, after its point and normal have been
        // copied into plain arrays.
        using var plane = curve.GetPlane() ?? throw new DomainException("CURVE_PLANE_UNAVAILABLE", "Native planar curve has no available plane.");
        var normal = plane.Normal;
        // Checks that the length is finite before the zero test, because NaN would fail "> 0" with
        // a misleading message.
        Number(normal.Length);
        Need(normal.Length > 0, "Native curve plane has zero normal.", "INVALID_GEOMETRY");
        return new(Point(plane.PointOnPlane), Vector(normal.GetNormal()));
    }

    /// <summary>
    /// Distance of the point from the plane is the dot product of (point − plane point) with the
    /// unit normal. For example, plane point (0,0,0), normal (0,0,1) and point (3,4,0.5) give 0.5,
    /// which passes only if the point tolerance is at least 0.5.
    /// </summary>
    private static bool InPlane(PlaneValue plane, double[] point)
        => Math.Abs((P(point) - P(plane.point)).DotProduct(V(plane.normal))) <= Tolerance.Global.EqualPoint;

    /// <summary>
    /// Builds a snapshot of one curve: parameter range, length, endpoints, plane and a
    /// type-specific shape. A non-null expectedPlane only adds in-plane checks and changes nothing
    /// in the output, so a snapshot taken with a plane can later be compared to one taken without.
    /// </summary>
    private static JsonElement Shape(Curve curve, Action cancel, Budget budget, PlaneValue? expectedPlane = null)
    {
        // The mark is taken first so that Finish can replace the per-vertex and per-knot counts
        // added below with the size of the whole record.
        long markAtStart = budget.Mark;
        cancel();
        Type type = curve.GetType();
        object shape;
        double start = Number(curve.StartParam), end = Number(curve.EndParam);
        double length = Number(curve.GetDistanceAtParameter(end) - curve.GetDistanceAtParameter(start));
        cancel();
        // A curve whose parameter interval or arc length is zero or negative is rejected before
        // any type-specific reading.
        Need(end > start && length > 0, "Native curve has a collapsed or unavailable finite parameter interval/length.", "INVALID_GEOMETRY");
        double[] startPoint, endPoint;
        PlaneValue? plane;
        if (type == typeof(Polyline))
        {
            var p = (Polyline)curve;
            // Only polylines with at least two vertices and no thickness or constant width are
            // accepted; per-vertex widths are checked inside the loop.
            Need(p.NumberOfVertices >= 2 && p.Thickness == 0 && p.ConstantWidth == 0,
                "Native offset uses planar zero-thickness/zero-width Polylines with real segments.");
            var vertices = new List<object>();
            for (int i = 0; i < p.NumberOfVertices; i++)
            {
                cancel(); Need(p.GetStartWidthAt(i) == 0 && p.GetEndWidthAt(i) == 0, "Native polyline offset does not claim variable-width edge semantics.");
                var point = Point(p.GetPoint3dAt(i));
                Need(expectedPlane is null || InPlane(expectedPlane, point), "Native offset result left the source plane.", "NATIVE_OFFSET_MISMATCH");
                var vertex = new { point2d = new[] { Number(p.GetPoint2dAt(i).X), Number(p.GetPoint2dAt(i).Y) }, point, bulge = Number(p.GetBulgeAt(i)),
                    startWidth = p.GetStartWidthAt(i), endWidth = p.GetEndWidthAt(i) };
                // Each vertex is counted as soon as it is read, so a huge polyline trips the 8 MiB
                // limit during the loop rather than after it.
                budget.Add(vertex);
                vertices.Add(vertex);
            }
            shape = new { normal = Vector(p.Normal), elevation = Number(p.Elevation), thickness = p.Thickness, constantWidth = p.ConstantWidth, vertices };
        }
        else if (type == typeof(Ellipse)) { var e = (Ellipse)curve; shape = new { center = Point(e.Center), majorAxis = Vector(e.MajorAxis), minorAxis = Vector(e.MinorAxis), normal = Vector(e.Normal), majorRadius = Number(e.MajorRadius), minorRadius = Number(e.MinorRadius), radiusRatio = Number(e.RadiusRatio) }; }
        else if (type == typeof(Spline))
        {
            var spline = (Spline)curve;
            Need(spline.IsPlanar, "Native offset supports planar Spline sources/results.");
            var data = spline.NurbsData;
            // The control point collection is disposable and is released when the Spline branch
            // ends.
            using var controls = data.GetControlPoints();
            var kn = data.GetKnots(); var w = data.GetWeights();
            var points = new List<double[]>(); var knots = new List<double>(); var weights = new List<double>();
            for (int i = 0; i < controls.Count; i++)
            {
                cancel(); var point = Point(controls[i]);
                Need(expectedPlane is null || InPlane(expectedPlane, point), "Native offset NURBS control polygon left the source plane.", "NATIVE_OFFSET_MISMATCH");
                budget.Add(point); points.Add(point);
            }
            // Knots must be non-decreasing; equal neighbours are allowed, so repeated knots pass.
            for (int i = 0; i < kn.Count; i++) { cancel(); var k = Number(kn[i]); Need(i == 0 || kn[i - 1] <= k, "Native spline knot sequence is unordered.", "INVALID_GEOMETRY"); budget.Add(k); knots.Add(k); }
            for (int i = 0; i < w.Count; i++) { cancel(); var value = Number(w[i]); budget.Add(value); weights.Add(value); }
            // Degree, control points and knots must be present; weights may be empty.
            Need(data.Degree > 0 && points.Count > 0 && knots.Count > 0, "Native spline NURBS definition is unavailable.", "INVALID_GEOMETRY");
            shape = new { degree = data.Degree, rational = data.Rational, periodic = data.Periodic, closed = data.Closed, hasFitData = spline.HasFitData, controlPoints = points, knots, weights, controlPointTolerance = Number(data.ControlPointTolerance), knotTolerance = Number(data.KnotTolerance) };
        }
        else if (type == typeof(Line)) { var l = (Line)curve; Need(l.Thickness == 0, "Native offset returned a thick Line.", "NATIVE_OFFSET_MISMATCH"); shape = new { startPoint = Point(l.StartPoint), endPoint = Point(l.EndPoint), normal = Vector(l.Normal), thickness = l.Thickness }; }
        else if (type == typeof(Arc)) { var a = (Arc)curve; Need(a.Radius > 0 && a.Thickness == 0, "Native offset returned an invalid/thick Arc.", "NATIVE_OFFSET_MISMATCH"); shape = new { center = Point(a.Center), radius = Number(a.Radius), normal = Vector(a.Normal), startAngle = Number(a.StartAngle), endAngle = Number(a.EndAngle), thickness = a.Thickness }; }
        else if (type == typeof(Circle)) { var c = (Circle)curve; Need(c.Radius > 0 && c.Thickness == 0, "Native offset returned an invalid/thick Circle.", "NATIVE_OFFSET_MISMATCH"); shape = new { center = Point(c.Center), radius = Number(c.Radius), normal = Vector(c.Normal), thickness = c.Thickness }; }
        else throw new DomainException("UNSUPPORTED_OFFSET_RESULT", "Native offset returned an unclassified curve type; no returned piece was silently discarded.", false, new { type = type.FullName });
        startPoint = Point(curve.StartPoint); endPoint = Point(curve.EndPoint);
        Need(expectedPlane is null || InPlane(expectedPlane, startPoint) && InPlane(expectedPlane, endPoint), "Native offset endpoints left the source plane.", "NATIVE_OFFSET_MISMATCH");
        // A Line gets a null plane here because Plane would throw for it without a frame.
        plane = type == typeof(Line) ? null : Plane(curve, cancel);
        if (expectedPlane is not null && plane is not null)
        {
            var cross = V(plane.normal).CrossProduct(V(expectedPlane.normal));
            Need(cross.Length <= Tolerance.Global.EqualVector && InPlane(expectedPlane, plane.point), "Native offset curve plane differs from its source plane.", "NATIVE_OFFSET_MISMATCH");
        }
        // Casting the parameters to double keeps the anonymous type's members as doubles, so the
        // serialized form stays the same from call to call.
        return budget.Finish(markAtStart, new { typeName=type.FullName,isClosed=curve.Closed,startParam=(double)start,endParam=(double)end,length=(double)length,startPoint,endPoint,plane,shape });
    }
    /// <summary>
    /// Layer handle plus the stored entity properties, used to prove that results and appended
    /// copies keep the source's display.
    /// </summary>
    private static JsonElement Display(Entity entity)
        => Wire.Element(new { layerId=Id(entity.LayerId), stored=EntityAdapter.StoredProperties(entity) });

    /// <summary>
    /// Snapshots the source's XData, persistent reactors and everything reachable through owned
    /// extension dictionaries. It walks that graph depth first with an explicit stack and refuses
    /// erased, foreign-database, misowned or repeated objects.
    /// </summary>
    private static JsonElement Metadata(Curve source, Transaction tr, Action cancel, Budget budget, Notices? warnings)
    {
        long section = budget.Mark;
        // Same value as section; Finish at the next step resets the count here and replaces the
        // per-reactor counts with the size of the whole data block.
        long xdData = budget.Mark;
        using var buffer = source.XData;
        using var reactors = source.GetPersistentReactorIds();
        // Reactor handles are sorted with ordinal order below, so their enumeration order cannot
        // change the snapshot.
        var identifiers = new List<string>(); foreach (ObjectId reactor in reactors) { cancel(); budget.Add(Id(reactor)!); identifiers.Add(Id(reactor)!); }
        var dataValue = new { id = Id(source.ObjectId), owner = Id(source.OwnerId), hasFields = source.HasFields, extensionDictionary = Id(source.ExtensionDictionary), xdata = buffer == null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, budget.Add, "buffer"), reactors = identifiers.OrderBy(v=>v,StringComparer.Ordinal).ToArray() };
        budget.Finish(xdData, dataValue);
        var pending = new Stack<(ObjectId id, ObjectId owner)>(); var seen = new HashSet<ObjectId>(); var nodes = new List<object>(); var identities = new Budget(cancel);
        void OwnedRoot(ObjectId id, ObjectId owner)
        {
            identities.Add(new { id = Id(id), owner = Id(owner) });
            pending.Push((id, owner));
        }

        // The extension dictionary is the only root; objects are pushed with the owner they are
        // expected to report.
        if (!source.ExtensionDictionary.IsNull) OwnedRoot(source.ExtensionDictionary, source.ObjectId);
        while (pending.Count>0)
        {
            cancel(); var (id, expectedOwner) = pending.Pop();
            Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "Source owned metadata identity is invalid.", "INVALID_SOURCE_OWNERSHIP");
            // A second visit to the same id fails, which catches both cycles and shared ownership.
            Need(seen.Add(id), "Source owned metadata has a cycle or repeated ownership path.", "INVALID_SOURCE_OWNERSHIP");
            var obj = tr.GetObject(id, OpenMode.ForRead); Need(obj.Database==source.Database && obj.OwnerId==expectedOwner, "Source owned metadata has inconsistent owner/document.", "INVALID_SOURCE_OWNERSHIP");
            // Per-node mark: this node's reactor and buffer counts are replaced by the node's full
            // record when it is finished.
            long node = budget.Mark;
            using var data = obj.XData; using var objects = obj.GetPersistentReactorIds(); var list = new List<string>(); foreach (ObjectId reactor in objects) { cancel(); budget.Add(Id(reactor)!); list.Add(Id(reactor)!); }
            var common = new { id = Id(obj.ObjectId), owner = Id(obj.OwnerId), type = obj.GetType().FullName, hasFields = obj.HasFields, extensionDictionary = Id(obj.ExtensionDictionary), xdata = data == null ? null : NativeOwnedMetadata.Buffer(data, cancel, budget.Add, "buffer"), reactors = list.OrderBy(v=>v,StringComparer.Ordinal).ToArray() };
            object specific;
            if (obj.GetType()==typeof(DBDictionary) && obj is DBDictionary dictionary)
            {
                var entries = new List<object>(); var children = new List<(ObjectId id,string key)>();
                // Every entry is recorded, but only children in the same database owned by this
                // dictionary are queued for traversal; other entries keep only their identity and
                // type.
                foreach (DBDictionaryEntry entry in dictionary) { cancel(); Need(!entry.Value.IsNull && entry.Value.IsValid && !entry.Value.IsErased && !entry.Value.IsEffectivelyErased,"Source dictionary child identity is invalid.","INVALID_SOURCE_OWNERSHIP"); var child=tr.GetObject(entry.Value,OpenMode.ForRead); var entryValue=new{key=entry.Key,id=Id(entry.Value),owner=Id(child.OwnerId),type=child.GetType().FullName,owned=child.Database==source.Database && child.OwnerId==obj.ObjectId}; budget.Add(entryValue); entries.Add(entryValue); if(child.Database==source.Database && child.OwnerId==obj.ObjectId) children.Add((entry.Value,entry.Key)); }
                // Pushed in descending key order so that the stack pops them in ascending order,
                // which makes node order deterministic.
                foreach (var child in children.OrderByDescending(v=>v.key,StringComparer.Ordinal)) OwnedRoot(child.id,obj.ObjectId);
                specific=new{common,treatElementsAsHard=dictionary.TreatElementsAsHard,entries};
            }
            else if (obj.GetType()==typeof(Xrecord) && obj is Xrecord record)
            {
                using var body=record.Data; specific=new{common,xlateReferences=record.XlateReferences,mergeStyle=record.MergeStyle.ToString(),data=body == null ? null : NativeOwnedMetadata.Buffer(body, cancel, budget.Add, "buffer")};
            }
            else { specific=new{common,support="unclassified_read_only"}; warnings?.Add("OFFSET_SOURCE_OWNED_DATA_UNVERIFIED: Read-only owned path owner="+Id(obj.OwnerId)+"/object="+Id(obj.ObjectId)+" ("+obj.GetType().FullName+") retains observed identities/flags/metadata; its internal content is not deeply verified."); }
            if (!obj.ExtensionDictionary.IsNull) OwnedRoot(obj.ExtensionDictionary, obj.ObjectId);
            nodes.Add(budget.Finish(node, specific));
        }
        return budget.Finish(section,new{data=dataValue,ownedNodes=nodes});
    }

    /// <summary>
    /// Full source snapshot: it checks that the curve is resident in this database and of an
    /// allowed exact type, then combines shape, display and owned metadata. The result is compared
    /// verbatim before and after the offset.
    /// </summary>
    private static JsonElement Source(Curve source, Database db, Transaction tr, Action cancel, Notices? warnings = null, SketchPlaneSpec? workplane = null)
    {
        cancel(); Need(!source.ObjectId.IsNull && source.Database == db, "Native offset requires the exact resident source.");
        Type type=source.GetType(); Need(type==typeof(Line)||type==typeof(Arc)||type==typeof(Circle)||type==typeof(Polyline)||type==typeof(Ellipse)||type==typeof(Spline), "Explicit native-sign offset supports exact planar Line/Arc/Circle/Polyline/Ellipse/Spline sources.", "UNSUPPORTED_ENTITY_TYPE");
        var budget=new Budget(cancel);
        var plane=Plane(source,cancel, workplane);
        var shape=Shape(source,cancel,budget,plane);
        // The display element is already built, so it is only counted here; the budget stays
        // within the 8 MiB limit for the whole source snapshot.
        var display=Display(source); budget.Add(display);
        var owned=Metadata(source,tr,cancel,budget,warnings);
        if(source.HasFields) warnings?.Add("OFFSET_SOURCE_FIELDS_UNVERIFIED: The source is read-only and its field flag/references/observable geometry remain checked; referenced field internals are not cloned or universally deeply verified.");
        if(source is Spline fitSpline && fitSpline.HasFitData) warnings?.Add("OFFSET_SOURCE_SPLINE_FIT_UNVERIFIED: Exact current NURBS shape and HasFitData are retained; original fit constraints/tolerances are not fully inspected by this read-only factory adapter.");
        // Resetting to the initial mark of 2 makes the final count the size of the combined record
        // alone.
        return budget.Finish(2,new{shape,display,owned});
    }

    /// <summary>
    /// Pre-flight check: the source must snapshot cleanly against the workplane, and the distance
    /// must be finite and non-zero.
    /// </summary>
    internal static void CheckSource(Entity entity, NativeOffsetCurveSpec341 edit, Database db, Transaction tr, Action cancel)
    {
        Need(entity is Curve, "Native offset requires a curve.", "UNSUPPORTED_ENTITY_TYPE");
        Source((Curve)entity, db, tr, cancel, null, edit.Workplane);
        Need(NativeContourOffsetValidation341.HandlesSide(edit.Side) && double.IsFinite(edit.SignedDistance) && edit.SignedDistance != 0,
            "Invalid native offset sign/distance.", "INVALID_ARGUMENT");
    }

    /// <summary>
    /// A result must carry no fields, extension dictionary, reactors or non-empty XData. It is
    /// checked both before and after properties are copied from the source.
    /// </summary>
    private static void Independent(Entity item, Action cancel)
    {
        cancel(); using var reactors = item.GetPersistentReactorIds(); using var data = item.XData;
        Need(!item.HasFields && item.ExtensionDictionary.IsNull && reactors.Count==0 && (data==null || data.AsArray().Length==0), "Native offset result inherited fields/reactors/XData/owned data; its graph was not stripped or attached.", "UNSUPPORTED_OFFSET_RESULT");
    }

    /// <summary>
    /// Curves and Shapes are parallel arrays by index; Display and Source hold the pre-offset
    /// snapshots used by VerifyAppended and VerifySource.
    /// </summary>
    internal sealed record Generated(Entity[] Curves, JsonElement[] Shapes, JsonElement Display, JsonElement Source, string[] Warnings);

    internal static Generated Create(Entity entity, NativeOffsetCurveSpec341 edit, Database db, Transaction tr, Action cancel)
    {
        CheckSource(entity, edit, db, tr, cancel);
        // The snapshot is taken with notices collecting warnings; the later re-snapshot passes
        // null, so its warnings are not duplicated.
        var source=(Curve)entity; var notices=new Notices(); var before=Source(source,db,tr,cancel,notices,edit.Workplane); var plane=Plane(source,cancel, edit.Workplane);
        var display=Display(source);
        var residentIdentity=source.UnmanagedObject;
        cancel();
        // Without a workplane the native plane-inferring offset is used; with one, the offset is
        // taken along the declared plane's normal.
        var collection=edit.Workplane is null ? source.GetOffsetCurves(edit.SignedDistance) : source.GetOffsetCurvesGivenPlaneNormal(V(plane.normal),edit.SignedDistance);
        if (collection is null) throw new DomainException("NO_OFFSET_RESULT", "Native offset returned no collection.");
        var returned = collection;
        var adopted = new List<DBObject>();
        var adoptedIdentities = new HashSet<nint>();
        // Sized separately from the shape budget; it counts one small identity record per adopted
        // piece.
        var returnedValue = new Budget(cancel);
        bool collectionReleaseAttempted = false;
        // The flag is set before Dispose, so a throwing Dispose is not retried in the catch block.
        void ReleaseCollection()
        {
            collectionReleaseAttempted = true;
            returned.Dispose();
        }
        try
        {
            Exception? adoptionFailure = null;
            int returnedCount = returned.Count;
            // Every returned item is examined even after a failure; only the first failure is
            // kept, and valid items still go into adopted so that the catch block disposes them.
            for (int i = 0; i < returnedCount; i++)
            {
                try
                {
                    var item = returned[i] ?? throw new DomainException("UNSUPPORTED_OFFSET_RESULT", "Native offset contains an unavailable result wrapper.");
                    Need(Detached(item, residentIdentity), "Native offset returned a source/resident/owned alias; it was not adopted or disposed.", "INVALID_OFFSET_OWNERSHIP");
                    // Native pointers identify the wrappers; two wrappers over one native object
                    // would otherwise be disposed twice.
                    Need(adoptedIdentities.Add(item.UnmanagedObject), "Native offset returned duplicate native identities.", "INVALID_OFFSET_OWNERSHIP");
                    adopted.Add(item);
                }
                catch (Exception error)
                {
                    adoptionFailure ??= error;
                }
            }
            if (adoptionFailure is not null) throw adoptionFailure;
            foreach (var item in adopted) returnedValue.Add(new
            {
                identity = item.UnmanagedObject.ToString("X"), type = item.GetType().FullName
            });
            // An empty result is an error, not a silent no-op.
            Need(adopted.Count>0, "Native offset produced no curve for this source/distance.", "NO_OFFSET_RESULT");

            var generated=new List<Entity>(); var shapes=new List<JsonElement>(); var budget=new Budget(cancel);
            foreach(var value in adopted)
            {
                cancel(); if(value is not Curve curve) throw new DomainException("UNSUPPORTED_OFFSET_RESULT", "Native offset returned a non-curve object; no returned piece was discarded.", false, new{type=value.GetType().FullName});
                Independent(curve, cancel);
                // The check runs again after SetPropertiesFrom to prove that copying display
                // properties attached no fields, reactors or XData.
                curve.SetPropertiesFrom(source); cancel(); Independent(curve, cancel);
                // Comparison is against the display snapshot taken before the offset, so layer and
                // stored properties must match exactly.
                Need(Exact(display,Display(curve)),"Generated native curve did not retain requested source display properties/layer.", "NATIVE_OFFSET_MISMATCH");
                shapes.Add(Shape(curve,cancel,budget,plane)); generated.Add(curve);
                if(curve.GetType() == typeof(Spline)) notices.Add("OFFSET_RESULT_SPLINE_DETAIL_SCOPE: Complete reported native Spline NURBS data can be inspected within the actual response budget; optional fit/plane observations can be unavailable. Creation, transforms, geometry replacement and paired analysis retain their operation-specific scope; inspection does not certify broader editing.");
            }
            // The source is snapshotted again after the native call, and any difference in
            // geometry, handles or owned metadata rejects the whole result.
            Need(Exact(before,Source(source,db,tr,cancel,null,edit.Workplane)),"Native offset changed its read-only source geometry/identity/observed metadata.", "NATIVE_OFFSET_MISMATCH");
            var result=new Generated(generated.ToArray(),shapes.ToArray(),display,before,notices.Read());
            // The collection is released only after the result is built; the adopted curves pass
            // to the caller inside Generated.
            ReleaseCollection();
            return result;
        }
        catch(Exception outer)
        {
            var failures=new List<Exception>();
            // If the collection was not yet released, it is released first, then each adopted
            // piece is disposed. If any cleanup throws, the original error comes first in the
            // AggregateException.
            if(!collectionReleaseAttempted) { try { ReleaseCollection(); } catch(Exception e){failures.Add(e);} }
            foreach(var item in adopted) { try { item.Dispose(); } catch(Exception e){failures.Add(e);} }
            if(failures.Count>0) throw new AggregateException("Native offset cleanup failed; recovery is unknown.", new[]{outer}.Concat(failures));
            // A bare rethrow keeps the original stack trace when cleanup succeeded.
            throw;
        }
    }

    /// <summary>
    /// Estimates the response before anything is appended. Each curve adds twice the serialized
    /// size of the source reference, using a sixteen-digit handle, plus 2 bytes to a running total.
    /// A full response-shaped object with those references and the warnings must then also fit the
    /// same 229,376-byte limit.
    /// </summary>
    internal static void CheckProjectedResultBudget(Generated generated, int operationIndex, EntityRef source, Action cancel)
    {
        var affected=new List<EntityRef>();
        long total=0;
        foreach(var entity in generated.Curves)
        {
            cancel();
            // The total is a long and is checked after each curve, so the loop stops at the first
            // curve that pushes it over the limit.
            var provisional=source with{handle="FFFFFFFFFFFFFFFF"}; total += 2L*JsonSerializer.SerializeToUtf8Bytes(
                provisional,Wire.Json).Length+2; Need(total<=229_376, "Complete native offset mappings exceed the actual transport budget; no result was appended or omitted.",
                "RESPONSE_LIMIT_EXCEEDED");
            affected.Add(provisional);
        }
        var value=new { status = "committed", transactionId = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            created = Array.Empty<EntityRef>(), affected, deleted = Array.Empty<EntityRef>(),
            mappings = new[]{new ContourMapping(operationIndex,"offset_curve",source,affected.ToArray(),false)}, undo = "not_guaranteed", warnings = generated.Warnings };
        cancel(); Need(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length <= 229_376,
            "Complete native offset mappings/warnings exceed the actual transport budget; no result was appended or omitted.",
            "RESPONSE_LIMIT_EXCEEDED");
    }

    /// <summary>
    /// After append, the entity must be a curve owned by the given space and still independent. Its
    /// fresh snapshot is taken without a plane, which is valid because the plane adds no content.
    /// </summary>
    internal static void VerifyAppended(Entity entity, JsonElement shape, JsonElement display, ObjectId owner, Action cancel)
    {
        Need(entity is Curve && !entity.ObjectId.IsNull && entity.OwnerId == owner, "Native offset root was not appended to the intended owning space.", "INVALID_OFFSET_OWNERSHIP");
        Independent(entity, cancel);
        Need(Exact(shape,Shape((Curve)entity,cancel,new Budget(cancel))) && Exact(display,Display(entity)),"Appended native curve differs from its factory geometry/display.", "NATIVE_OFFSET_MISMATCH");
    }

    /// <summary>
    /// Takes a new source snapshot with the same workplane and requires it to equal the one stored
    /// in Generated.Source.
    /// </summary>
    internal static void VerifySource(Entity entity, JsonElement before, Database db, Transaction tr, Action cancel, SketchPlaneSpec? workplane = null)
        => Need(entity is Curve && Exact(before,Source((Curve)entity,db,tr,cancel, null, workplane)),
            "Native offset changed its retained source state.", "NATIVE_OFFSET_MISMATCH");

    /// <summary>
    /// Point on the plane plus a unit normal, both as plain arrays so they serialize directly.
    /// </summary>
    private sealed record PlaneValue(double[] point, double[] normal);

    /// <summary>
    /// Warning collector: it drops exact duplicates and keeps at most 16,384 UTF-8 bytes. A message
    /// that does not fit sets the omitted flag, but a later, smaller one can still be accepted.
    /// </summary>
    private sealed class Notices
    {
        private readonly List<string> items = new();
        private readonly HashSet<string> seen = new(StringComparer.Ordinal);
        private long bytes;
        private bool omitted;
        internal void Add(string value)
        {
            if (seen.Contains(value)) return;
            int size=Encoding.UTF8.GetByteCount(value);
            // Example: with 16,000 bytes held, a 500-byte message is dropped and marked as
            // omitted, while a following 300-byte message still fits.
            if (bytes + size > 16_384) { omitted=true; return; }
            seen.Add(value);bytes+=size;items.Add(value);
        }

        /// <summary>
        /// When anything was dropped, one fixed limit notice is appended at read time; the stored
        /// list itself is not changed.
        /// </summary>
        internal string[] Read() => omitted ? items.Append(
            "OFFSET_VERIFICATION_NOTICE_LIMIT: Further diagnostic details exceeded16KiB; source owned internals/public spline detail may remain unverified, and no curve/model data was truncated.").ToArray() : items.ToArray();
    }
    /// <summary>
    /// Running estimate of serialized size. It starts at 2 bytes, and each Add adds the value's
    /// JSON length plus 1. The running estimate may not pass 8,388,608 bytes.
    /// </summary>
    private sealed class Budget
    {
        private readonly Action cancel;
        private long bytes = 2;
        internal long Mark => bytes;
        internal Budget(Action check) => cancel = check;
        internal void Add(object value)
        {
            // Example: on a new budget, adding a value that serializes to 10 bytes makes the count
            // 2 + 10 + 1 = 13.
            cancel(); bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length+1;
            Need(bytes <= 8_388_608L, "Native offset snapshot exceeds the actual8MiB serialized-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
        }

        internal JsonElement Finish(long mark, object value)
        {
            // Rolls back to the mark and counts the finished value once, so its earlier per-item
            // counts are not added twice; the value is then turned into a JsonElement.
            bytes = mark; Add(value); return Wire.Element(value);
        }
    }
}
