/*
 * Builds a detached lightweight Polyline of lines and arcs that follows ordered 2D source points
 * within a fit tolerance, then reads it back and checks it. CreateLocal first tries a native
 * spline-to-polyline conversion for open, corner-free requests of three or more points. When that
 * path is rejected it falls back to biarcs from SmoothPolylineGeometry409.Fit. Both paths pass
 * their result through ReadLocal, Observe and RequireEndpointDirections and record how it was made
 * in Origins. VerifyCreated later needs that record, re-reads the entity against the spec's
 * workplane and returns a fit report with a digest of the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class CadSmoothPolylineCreator409
{
    /// <summary>
    /// Provenance stored for each created polyline: the construction method, the reason the native
    /// path was rejected (null when it succeeded), and the vertex indices that hold marked corners.
    /// </summary>
    private sealed record Origin(string Method, string? NativeRejection, int[] CornerVertices);
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its polyline alive; VerifyCreated fails for
    /// any polyline that CreateLocal did not register here.
    /// </summary>
    private static readonly ConditionalWeakTable<Teigha.DatabaseServices.Polyline, Origin> Origins = new();
    /// <summary>
    /// Holds converted wrappers whose ownership checks failed. They stay referenced with
    /// finalization suppressed, so neither disposal nor the finalizer releases their native object.
    /// </summary>
    private static readonly List<Teigha.DatabaseServices.Curve> QuarantinedConversionWrappers = [];
    /// <summary>
    /// Every failure uses the SMOOTH_POLYLINE_FIT_MISMATCH code, which CreateLocal's native path
    /// catches to fall back to fitted biarcs. DoesNotReturnIf(false) lets the compiler treat the
    /// condition as true after the call.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message) { if (!condition) throw new DomainException("SMOOTH_POLYLINE_FIT_MISMATCH", message, false); }
    /// <summary>
    /// Reads a polyline back into plane-local segments. It rejects the polyline unless widths,
    /// closure, normal, planarity and marked corners all match the spec.
    /// </summary>
    private static SmoothPolylineGeometry409.Plan ReadLocal(Teigha.DatabaseServices.Polyline polyline, SmoothPolylineSpec409 spec, int[] corners, Action cancel, bool inWorld)
    {
        cancel();
        Need(polyline.GetType() == typeof(Teigha.DatabaseServices.Polyline) && polyline.Closed == spec.Closed && polyline.Thickness == 0 && polyline.ConstantWidth == 0, "Smooth construction requires an actual zero-width native arc/line Polyline with the requested closure.");
        // Only the verification pass (inWorld true) uses the spec's workplane; during creation the
        // entity is checked in plain XY.
        var plane = inWorld ? spec.Workplane ?? DrawingWorkplane.XY : DrawingWorkplane.XY;
        var normal = DrawingWorkplane.Normal(plane); var normalizedPlane = DrawingWorkplaneNative.Matrix(plane).Inverse();
        Need((polyline.Normal - new Teigha.Geometry.Vector3d(normal.X, normal.Y, normal.Z)).Length <= 1e-9, "Smooth Polyline changed its requested plane normal.");
        var resolution = SmoothPolylineGeometry409.Resolution(spec.SourcePoints);
        // The tolerance is floored by a fixed factor times the largest absolute origin coordinate,
        // or 1 if that is larger. Distant workplanes are then not judged more finely than their
        // coordinates allow: for origin (1000, -5000, 20) the floor is about 7.1e-11.
        resolution = Math.Max(resolution, 1.4210854715202004e-14*Math.Max(1, Math.Max(Math.Abs(plane.Origin.X), Math.Max(Math.Abs(plane.Origin.Y), Math.Abs(plane.Origin.Z)))));
        var actual = new List<Point2>(); var bulges = new List<double>(); var budget = new ModelInventoryBudget(cancel);
        Need(polyline.NumberOfVertices >= 2, "Native conversion returned insufficient Polyline vertices.");
        for (var index = 0; index < polyline.NumberOfVertices; index++) {
            cancel(); Need(polyline.GetStartWidthAt(index) == 0 && polyline.GetEndWidthAt(index) == 0, "Smooth conversion introduced unrequested segment widths.");
            var vertex = polyline.GetPoint3dAt(index);
            var relative = new Point3(vertex.X-plane.Origin.X, vertex.Y-plane.Origin.Y, vertex.Z-plane.Origin.Z);
            // Each vertex's distance from the plane along the normal is measured before
            // transforming, and an off-plane vertex is rejected instead of being flattened.
            Need(double.IsFinite(vertex.X) && double.IsFinite(vertex.Y) && double.IsFinite(vertex.Z) && Math.Abs(DrawingWorkplane.Dot(relative, normal)) <= resolution, "Actual Polyline vertex left the requested workplane; no projection occurs.");
            var localVertex = vertex.TransformBy(normalizedPlane);
            var point = new Point2(localVertex.X, localVertex.Y);
            var bulge = polyline.GetBulgeAt(index);
            // Each vertex and its bulge are charged to the budget, which also receives the cancel
            // callback.
            budget.Add(new { point, bulge });
            actual.Add(point); bulges.Add(bulge);
        }
        // corners[i] is the polyline vertex for source point spec.CornerIndices[i]. For example,
        // corners [5] with CornerIndices [2] compares vertex 5 with source point 2.
        Need(corners.Length == spec.CornerIndices.Length, "Native fit lost an explicitly marked source corner.");
        for (var index = 0; index < corners.Length; index++)
        {
            cancel(); Need(corners[index] >= 0 && corners[index] < actual.Count, "Native corner identity lies outside its Polyline vertices.");
            var got = actual[corners[index]]; var want = spec.SourcePoints[spec.CornerIndices[index]];
            Need(Math.Sqrt((got.X-want.X)*(got.X-want.X)+(got.Y-want.Y)*(got.Y-want.Y)) <= resolution, "Native fit moved an explicitly marked source corner.");
        }
        // An open polyline with 4 vertices yields 3 segments. A closed one yields 4, and the
        // modulo makes the last run from vertex 3 back to vertex 0.
        var segmentCount = spec.Closed ? actual.Count : actual.Count - 1;
        var segments = new SmoothPolylineGeometry409.Segment[segmentCount];
        // The last constructor argument is true when the segment's start vertex index is listed in
        // corners.
        for (var index = 0; index < segmentCount; index++) { cancel(); segments[index] = new(actual[index], actual[(index + 1) % actual.Count], bulges[index], -1, -1, corners.Contains(index)); }
        return new(segments, spec.Closed, corners);
    }
    /// <summary>
    /// Only these status names count as a rejected conversion that may fall back to biarcs; any
    /// other native error propagates.
    /// </summary>
    private static bool RecoverableConversion(Teigha.Runtime.Exception error) => error.ErrorStatus.ToString() is "NotApplicable" or "NotImplementedYet" or "NotImplemented" or "InvalidInput" or "DegenerateGeometry" or "GeneralModelingFailure";
    /// <summary>
    /// Returns a polyline that is not in any database; ownership passes to the caller. Without a
    /// check callback, cancellation checks do nothing.
    /// </summary>
    internal static Teigha.DatabaseServices.Polyline CreateLocal(SmoothPolylineSpec409 spec, Action? check = null)
    {
        var cancel = check ?? (() => {}); cancel(); string? smoothRejection = null;
        var sourceResolution = SmoothPolylineGeometry409.Resolution(spec.SourcePoints);
        // Both checks run before either path, so neither path fits points closer together than
        // their coordinates can resolve.
        Need(spec.FitTolerance >= sourceResolution, "Requested sample tolerance is below the numerical resolution of its coordinates.");
        for (var index = 1; index < spec.SourcePoints.Length; index++) { cancel(); var previous = spec.SourcePoints[index-1]; var current = spec.SourcePoints[index]; Need(Math.Sqrt((previous.X-current.X)*(previous.X-current.X)+(previous.Y-current.Y)*(previous.Y-current.Y)) > sourceResolution, "Consecutive source spacing is below coordinate resolution."); }
        // Native conversion runs only for open requests with no marked corners and at least three
        // points; all others go straight to the biarc fit.
        if (!spec.Closed && spec.CornerIndices.Length == 0 && spec.SourcePoints.Length >= 3)
        {
            Teigha.DatabaseServices.Curve? convertedRaw = null;
            try
            {
                var points = new Teigha.Geometry.Point3d[spec.SourcePoints.Length];
                // Source points are placed at z = 0, so the conversion works in local XY.
                for (var index = 0; index < points.Length; index++) { cancel(); var point = spec.SourcePoints[index]; points[index] = new Teigha.Geometry.Point3d(point.X,point.Y,0); }
                using var collection = new Teigha.Geometry.Point3dCollection(points);
                // Tangents are applied only when both are given. With just one, the spline is
                // built without tangents, and RequireEndpointDirections checks the result later.
                using var spline = spec.StartTangent is null || spec.EndTangent is null ? new Teigha.DatabaseServices.Spline(collection, 3, 0) : new Teigha.DatabaseServices.Spline(collection, new Teigha.Geometry.Vector3d(spec.StartTangent.X, spec.StartTangent.Y, 0), new Teigha.Geometry.Vector3d(spec.EndTangent.X, spec.EndTangent.Y, 0), 3, 0);
                cancel(); var converted = spline.ToPolyline(true, true);
                try
                {
                    // The result must be a live object with no database, owner or ID. It must also
                    // not share the spline's native object, which the using declaration disposes.
                    if ((Teigha.Runtime.DisposableWrapper)converted == null || converted.UnmanagedObject == IntPtr.Zero || !converted.ObjectId.IsNull || !converted.OwnerId.IsNull || converted.Database != null || converted.UnmanagedObject == spline.UnmanagedObject) throw new DomainException("UNSAFE_NATIVE_SMOOTH_CONVERSION", "Native arc conversion ownership is unproved.", false);
                    convertedRaw = converted;
                }
                catch (Exception error)
                {
                    // A wrapper whose ownership could not be established is quarantined rather
                    // than disposed. The rethrown UNSAFE_NATIVE_SMOOTH_CONVERSION code matches
                    // neither outer filter, so no fallback runs.
                    if ((Teigha.Runtime.DisposableWrapper)converted != null) {
                        System.GC.SuppressFinalize(converted);
                        QuarantinedConversionWrappers.Add(converted);
                    }
                    throw new DomainException("UNSAFE_NATIVE_SMOOTH_CONVERSION", "Native arc conversion ownership is unproved; its wrapper was quarantined without disposal.", false, new { code = error is DomainException domain ? domain.Error.code : error.GetType().Name });
                }
                Need(converted != null, "Native conversion did not return a curve."); cancel();
                // Failures from here on are fit mismatches: they are caught below, finally
                // disposes the converted curve, and the biarc fit runs.
                Need(converted.GetType() == typeof(Teigha.DatabaseServices.Polyline) && !converted.HasFields && converted.ExtensionDictionary.IsNull, "Native arc conversion did not return an ordinary lightweight Polyline.");
                var smoothPolyline = (Teigha.DatabaseServices.Polyline)converted!;
                // The corner list is empty because this path runs only when the spec marks no
                // corners.
                var read = ReadLocal(smoothPolyline, spec, [], cancel, false);
                SmoothPolylineGeometry409.Observe(read, spec.SourcePoints, spec.FitTolerance, false, cancel);
                SmoothPolylineGeometry409.RequireEndpointDirections(read, spec.StartTangent, spec.EndTangent);
                Origins.Add(smoothPolyline, new("native_fit_spline_arc_conversion", null, []));
                // Clearing convertedRaw stops the finally block from disposing the polyline being
                // returned.
                convertedRaw = null;
                return smoothPolyline;
            }
            catch (DomainException error) when (error.Error.code is "SMOOTH_POLYLINE_FIT_MISMATCH" or "RESPONSE_LIMIT_EXCEEDED") { smoothRejection = error.Message; }
            catch (Teigha.Runtime.Exception error) when (RecoverableConversion(error)) { smoothRejection = "Native arc conversion returned " + error.ErrorStatus + " for this detached request."; }
            finally { convertedRaw?.Dispose(); }
        }
        // A recorded native rejection is kept; otherwise the message explains why the native path
        // was skipped.
        smoothRejection ??= spec.Closed ? "Native open fit conversion does not establish a tangent-continuous closed seam." : spec.CornerIndices.Length != 0 ? "Explicit source corners need separately fitted smooth spans." : "Two source endpoints define an exact line or a directed biarc.";
        cancel(); var budget = new ModelInventoryBudget(cancel);
        var fit = SmoothPolylineGeometry409.Fit(spec.SourcePoints, spec.FitTolerance, spec.Closed, spec.CornerIndices, spec.StartTangent, spec.EndTangent, cancel, s => budget.Add(s));
        // Capacity is one vertex per segment, plus the end vertex of an open shape: 5 segments
        // give 6 vertices open and 5 closed.
        var polyline = new Teigha.DatabaseServices.Polyline(fit.Segments.Length + (spec.Closed ? 0 : 1));
        try
        {
            // Each segment's bulge is stored on its start vertex, with zero widths.
            for (var index = 0; index < fit.Segments.Length; index++) { cancel(); var segment = fit.Segments[index]; polyline.AddVertexAt(index, new Teigha.Geometry.Point2d(segment.Start.X, segment.Start.Y), segment.Bulge, 0,0); }
            // The final vertex of an open shape gets bulge 0 because no segment starts there.
            if (!spec.Closed) { var end = fit.Segments[^1].End; polyline.AddVertexAt(fit.Segments.Length, new Teigha.Geometry.Point2d(end.X, end.Y), 0,0,0); }
            // Closure is set after all vertices exist, so ReadLocal sees the requested flag.
            polyline.Closed = spec.Closed; var read = ReadLocal(polyline, spec, fit.CornerVertexIndices, cancel, false);
            SmoothPolylineGeometry409.Observe(read, spec.SourcePoints, spec.FitTolerance, false, cancel);
            SmoothPolylineGeometry409.RequireEndpointDirections(read, spec.StartTangent, spec.EndTangent); Origins.Add(polyline, new("deterministic_tangent_biarcs", smoothRejection, fit.CornerVertexIndices));
            return polyline;
        }
        catch { polyline.Dispose(); throw; }
    }
    /// <summary>
    /// Re-reads a registered polyline in its declared workplane and builds the fit report from that
    /// reading.
    /// </summary>
    internal static SmoothPolylineFit409 VerifyCreated(Teigha.DatabaseServices.Polyline polyline, SmoothPolylineSpec409 spec, int entityIndex, Action cancel)
    {
        cancel(); if (!Origins.TryGetValue(polyline, out var origin)) throw new DomainException("SMOOTH_POLYLINE_FIT_MISMATCH", "Smooth creation provenance is unavailable for this result.", false);
        // Corner vertices come from the recorded provenance, not from a new fit.
        var plan = ReadLocal(polyline, spec, origin.CornerVertices, cancel, true);
        var observation = SmoothPolylineGeometry409.Observe(plan, spec.SourcePoints, spec.FitTolerance, spec.IncludeSampleDetails, cancel);
        SmoothPolylineGeometry409.RequireEndpointDirections(plan, spec.StartTangent, spec.EndTangent);
        // The digest is SHA-256 over the JSON of source points, workplane (XY when none), closure
        // and corner indices, written as hexadecimal. Equal requests give equal digests.
        var base64 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { spec.SourcePoints, Workplane = spec.Workplane ?? DrawingWorkplane.XY, spec.Closed, spec.CornerIndices }, Wire.Json)));
        var fit = new SmoothPolylineFit409(entityIndex, origin.Method, "ordered_request_points", base64, spec.SourcePoints.Length, spec.FitTolerance, "ordered_correspondence_witness", observation.Resolution, observation.MaximumDistance, observation.RmsDistance, observation.LargestChord, observation.MaximumJoinAngle, observation.LineCount, observation.ArcCount, spec.Closed, spec.CornerIndices, origin.CornerVertices, false, "source_points local to declared workplane; returned entity geometry is WCS", origin.NativeRejection, observation.Samples);
        // The report must pass SerializedCapacity357.Check with the limit 229376 before it is
        // returned.
        SerializedCapacity357.Check(fit, 229376L, cancel); return fit;
    }
}
