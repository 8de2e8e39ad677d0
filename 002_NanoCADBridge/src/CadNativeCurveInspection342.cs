/*
 * Reads native geometry from an exact set of CAD curve types into plain serializable observations.
 * Reported doubles pass through Number, which rejects non-finite values, collection counts are
 * checked for negativity, and a cancellation callback is polled between native reads. Shape builds
 * a per-type geometry object plus common fields (parameters, endpoints, length, plane), checks its
 * serialized size and turns it into a JsonElement. ReadPropertiesFromShape parses that element
 * back into a NativeCurveObservation342 carrying a token. Splines go through ReadSpline, which
 * gathers control points, knots, weights and optional fit data under a byte budget. Plane, length
 * and spline-fit failures become reason strings instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using NanoCAD.Contracts;
using Tg = Teigha;

namespace NanoCADBridge
{
    internal static class CadNativeCurveInspection342
    {
        /// <summary>
        /// Compares exact runtime types, so subclasses of these types are rejected. Because
        /// &amp;&amp; binds tighter than ||, the last three conditions form a single alternative: a
        /// Polyline3d qualifies only when it is exactly that type and its PolyType is SimplePoly.
        /// </summary>
        internal static bool Supported(Tg.DatabaseServices.Curve curve)
        {
            return curve.GetType() == typeof(Tg.DatabaseServices.Line) ||
                curve.GetType() == typeof(Tg.DatabaseServices.Arc) ||
                curve.GetType() == typeof(Tg.DatabaseServices.Circle) ||
                curve.GetType() == typeof(Tg.DatabaseServices.Polyline) ||
                curve.GetType() == typeof(Tg.DatabaseServices.Ellipse) ||
                curve.GetType() == typeof(Tg.DatabaseServices.Spline) ||
                (curve as Tg.DatabaseServices.Polyline3d) is Tg.DatabaseServices.Polyline3d polyLine &&
                polyLine.GetType() == typeof(Tg.DatabaseServices.Polyline3d) &&
                polyLine.PolyType == Tg.DatabaseServices.Poly3dType.SimplePoly;
        }

        /// <summary>
        /// Returns the value unchanged when finite; NaN or infinity throws
        /// NATIVE_CURVE_READ_FAILED. Callers that catch that code turn the failure into an
        /// unavailable reason instead of failing the whole read.
        /// </summary>
        private static double Number(double value)
        {
            if (!double.IsFinite(value))
                throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native curve contains a nonfinite reported value.");
            return value;
        }
        private static double[] Point(Tg.Geometry.Point3d value) => new[] { Number(value.X), Number(value.Y), Number(value.Z) };
        private static double[] Vector(Tg.Geometry.Vector3d value) => new[] { Number(value.X), Number(value.Y), Number(value.Z) };
        /// <summary>
        /// Rejects a negative count before any loop uses it as a bound.
        /// </summary>
        private static void Count(int count)
        {
            if (count < 0) throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native curve reported a negative collection count.");
        }

        /// <summary>
        /// Returns either a plane or a reason, never both. A Line is refused before GetPlane
        /// because it lies in no single plane, and non-planar curves are refused next. Only native
        /// errors and NATIVE_CURVE_READ_FAILED become reasons; other DomainException codes,
        /// including any thrown by cancel, propagate.
        /// </summary>
        internal static NativeCurvePlaneObservation342 ObservePlane(Tg.DatabaseServices.Curve curve, Action cancel)
        {
            cancel();
            if (curve.GetType() == typeof(Tg.DatabaseServices.Line))
                return new NativeCurvePlaneObservation342(null, "line_has_no_unique_plane");
            if (!curve.IsPlanar) return new NativeCurvePlaneObservation342(null, "native_curve_is_non_planar");
            try
            {
                cancel();
                // The native plane object is disposed once its point and normal have been copied.
                using (var plane = curve.GetPlane())
                {
                    if (plane == null) return new NativeCurvePlaneObservation342(null, "native_plane_getter_returned_null");
                    var observed = new NativeCurvePlane342(Point(plane.PointOnPlane), Vector(plane.Normal));
                    cancel();
                    return new NativeCurvePlaneObservation342(observed, null);
                }
            }
            catch (Tg.Runtime.Exception e)
            {
                // A native failure is reported through its ErrorStatus instead of being rethrown.
                cancel(); return new NativeCurvePlaneObservation342(null, "NATIVE_PLANE_UNAVAILABLE: " + e.ErrorStatus);
            }
            catch (DomainException e) when (e.Error.code == "NATIVE_CURVE_READ_FAILED")
            {
                // A non-finite point or normal rejected by Number ends up here, with the
                // DomainException message as the reason.
                cancel(); return new NativeCurvePlaneObservation342(null, "NATIVE_PLANE_UNAVAILABLE: " + e.Message);
            }
        }

        /// <summary>
        /// Each fit point is charged to the shared budget from ReadSpline. Failures while reading
        /// fit points propagate, so the caller can roll back the budget. A failed tangent getter
        /// only records a reason and yields null, so the points and tolerance already read stay
        /// intact.
        /// </summary>
        private static NativeSplineFit342 Fit(Tg.DatabaseServices.Spline spline, Budget budget, Action cancel, out string partialReason)
        {
            cancel(); var fit = spline.FitData; using var points = fit.GetFitPoints(); Count(points.Count);
            var fitPoints = new List<double[]>();
            for (var index = 0; index < points.Count; index++) { cancel(); var observed = Point(points[index]); budget.Add(observed); fitPoints.Add(observed); }
            var reasons = new List<string>();
            // Local helper that collects tangent failures into reasons, which partialReason is
            // built from below.
            double[] Tangent(Func<Tg.Geometry.Vector3d> getter, string name)
            {
                try { cancel(); return Vector(getter()); }
                catch (Tg.Runtime.Exception e) { cancel(); reasons.Add(name + ": " + e.ErrorStatus); return null; }
                catch (DomainException e) when (e.Error.code == "NATIVE_CURVE_READ_FAILED") { cancel(); reasons.Add(name + ": " + e.Message); return null; }
            }
            // Tangents are read only when the fit data reports that they exist; otherwise both
            // stay null and no reason is added.
            var start = fit.TangentsExist ? Tangent(() => spline.StartFitTangent, "start_fit_tangent") : null;
            var end = fit.TangentsExist ? Tangent(() => spline.EndFitTangent, "end_fit_tangent") : null;
            // Example: if the start getter fails with status S and the end getter succeeds, the
            // result is "NATIVE_SPLINE_FIT_TANGENTS_UNAVAILABLE: start_fit_tangent: S". It stays
            // null when nothing failed.
            partialReason = reasons.Count == 0 ? null : "NATIVE_SPLINE_FIT_TANGENTS_UNAVAILABLE: " + string.Join("; ", reasons);
            // KnotParam is stored as its ToString text.
            cancel(); return new NativeSplineFit342(fit.Degree, fitPoints.ToArray(), Number(fit.FitTolerance), fit.TangentsExist, start, end, fit.KnotParam.ToString());
        }

        /// <summary>
        /// The default limit of 237568 bytes applies when called directly; Shape passes 8388608.
        /// </summary>
        internal static NativeSplineGeometry342 ReadSpline(Tg.DatabaseServices.Spline spline, Action cancel, int maxSerializedBytes = 237568)
        {
            cancel();
            // Only the exact Spline type is accepted, so subclasses are refused here just as in
            // Supported.
            if (spline.GetType() != typeof(Tg.DatabaseServices.Spline) || spline.IsNull)
                throw new DomainException("UNSUPPORTED_SPLINE", "Native detail requires an exact non-null Spline; no reconstruction is performed.");
            var budget = new Budget(cancel, maxSerializedBytes);
            var data = spline.NurbsData;
            // All three counts are validated before any loop runs.
            using var control = data.GetControlPoints(); Count(control.Count); var knotCollection = data.GetKnots(); var weightCollection = data.GetWeights();
            Count(knotCollection.Count); Count(weightCollection.Count);
            var points = new List<double[]>(); var knots = new List<double>(); var weights = new List<double>();
            // Every control point, knot and weight is checked for finiteness and charged to the
            // budget before it is kept, so an oversize spline fails rather than being truncated.
            for (var index = 0; index < control.Count; index++) { cancel(); var observed = Point(control[index]); budget.Add(observed); points.Add(observed); }
            for (var index = 0; index < knotCollection.Count; index++) { cancel(); var observed = Number(knotCollection[index]); budget.Add(observed); knots.Add(observed); }
            for (var index = 0; index < weightCollection.Count; index++) { cancel(); var observed = Number(weightCollection[index]); budget.Add(observed); weights.Add(observed); }
            cancel(); var hasFit = spline.HasFitData; NativeSplineFit342 fit = null; string fitReason = null;
            if (hasFit)
            {
                // If reading the fit data fails, the budget is restored to this mark, so bytes
                // charged for fit points that are then discarded do not count against the limit.
                var mark = budget.Mark;
                try { fit = Fit(spline, budget, cancel, out fitReason); }
                catch (Tg.Runtime.Exception e) { cancel(); budget.Restore(mark); fitReason = "NATIVE_SPLINE_FIT_UNAVAILABLE: " + e.ErrorStatus; }
                catch (DomainException e) when (e.Error.code == "NATIVE_CURVE_READ_FAILED") { cancel(); budget.Restore(mark); fitReason = "NATIVE_SPLINE_FIT_UNAVAILABLE: " + e.Message; }
            }
            // The spline's plane is observed with the same rules as any other curve.
            var plane = ObservePlane(spline, cancel);
            var inspection = new NativeSplineInspection342(
                "complete_reported_native_nurbs", plane.plane, plane.unavailable_reason, fit, fitReason,
                "Reported native fit points/tolerance/tangent flag and knot parameterization when available. Optional tangent getter failure leaves the readable fit data intact, with null vectors and an explicit unavailable reason; no complete external constraint/association graph is certified.",
                "Read detail does not extend legacy creation, transform, geometry replacement or paired-analysis admission.",
                new NativeSplineEntityObservation342(spline.Degree, spline.NumControlPoints, spline.IsRational, spline.Closed));
            var result = new NativeSplineGeometry342(
                data.Degree, data.Rational, data.Periodic, data.Closed, spline.IsPlanar, hasFit,
                points.ToArray(), knots.ToArray(), weights.ToArray(), Number(data.ControlPointTolerance), Number(data.KnotTolerance),
                Number(spline.StartParam), Number(spline.EndParam), Point(spline.StartPoint), Point(spline.EndPoint), inspection);
            NativeCurveRead342.RequireFinite(result, cancel);
            // Per-item charges cover only the arrays, so the complete result is checked against
            // the same limit as well.
            budget.Finish(result); return result;
        }

        internal static JsonElement Shape(Tg.DatabaseServices.Curve curve, Action cancel, NativeSplineGeometry342 observedSpline = null)
        {
            cancel();
            if (!Supported(curve)) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Native curve inspection supports exact Line, Arc, Circle, Polyline, simple Polyline3d, Ellipse and Spline.");
            // 8388608 is 8 × 1024 × 1024 bytes, the same limit handed to ReadSpline below.
            var budget = new Budget(cancel, 8388608);
            // A pre-read spline definition is only valid for a Spline curve.
            if (observedSpline != null && curve.GetType() != typeof(Tg.DatabaseServices.Spline))
                throw new DomainException("NATIVE_CURVE_READ_FAILED", "A sampled Spline definition cannot describe a different curve type.");
            object observation;
            // Branch order matters: Supported already limits curve to seven types and six are
            // handled explicitly, so the final else can cast to Line.
            if (curve is Tg.DatabaseServices.Spline spline) observation = observedSpline ?? ReadSpline(spline, cancel, 8388608);
            else if (curve is Tg.DatabaseServices.Polyline3d polyLine) observation = CadSpatialCurveCreator441.ReadPolyline3d(polyLine, cancel);
            else if (curve is Tg.DatabaseServices.Polyline poly)
            {
                // NumberOfVertices is checked before it bounds the loop.
                var count = poly.NumberOfVertices; Count(count);
                var vertices = new List<object>();
                for (var index = 0; index < count; index++)
                {
                    cancel();
                    var point2d = poly.GetPoint2dAt(index);
                    // Each vertex stores both its 3D and 2D position, its bulge and its start and
                    // end widths, with every value checked for finiteness.
                    var vertex = new { point = Point(poly.GetPoint3dAt(index)), point2d = new[] { Number(point2d.X), Number(point2d.Y) }, bulge = Number(poly.GetBulgeAt(index)), start_width = Number(poly.GetStartWidthAt(index)), end_width = Number(poly.GetEndWidthAt(index)) };
                    // Each vertex is charged to the budget as it is read, so an oversize polyline
                    // fails part-way instead of being fully built first.
                    budget.Add(vertex); vertices.Add(vertex);
                }
                observation = new { vertices, normal = Vector(poly.Normal), elevation = Number(poly.Elevation), thickness = Number(poly.Thickness), constant_width = Number(poly.ConstantWidth) };
            }
            else if (curve is Tg.DatabaseServices.Ellipse ellipse) observation = new { center = Point(ellipse.Center), major_axis = Vector(ellipse.MajorAxis), minor_axis = Vector(ellipse.MinorAxis), major_radius = Number(ellipse.MajorRadius), minor_radius = Number(ellipse.MinorRadius), radius_ratio = Number(ellipse.RadiusRatio), normal = Vector(ellipse.Normal) };
            else if (curve is Tg.DatabaseServices.Arc arc) observation = new { center = Point(arc.Center), radius = Number(arc.Radius), normal = Vector(arc.Normal), start_angle = Number(arc.StartAngle), end_angle = Number(arc.EndAngle), total_angle = Number(arc.TotalAngle), thickness = Number(arc.Thickness) };
            else if (curve is Tg.DatabaseServices.Circle circle) observation = new { center = Point(circle.Center), radius = Number(circle.Radius), normal = Vector(circle.Normal), thickness = Number(circle.Thickness) };
            else { var line = (Tg.DatabaseServices.Line)curve; observation = new { start = Point(curve.StartPoint), end = Point(curve.EndPoint), normal = Vector(line.Normal), thickness = Number(line.Thickness) }; }
            cancel();
            var plane = ObservePlane(curve, cancel);
            // Native parameters, not drawing distances.
            var start = Number(curve.StartParam);
            var end = Number(curve.EndParam);
            double? distance = null;
            string lengthReason = null;
            try
            {
                cancel();
                // Length is the distance at the end parameter minus the distance at the start
                // parameter. For example, distances of 0 at start and 12.5 at end give 12.5.
                distance = Number(curve.GetDistanceAtParameter(end) - curve.GetDistanceAtParameter(start));
                cancel();
            }
            catch (Tg.Runtime.Exception e)
            {
                // A native length failure leaves length null and records the ErrorStatus.
                cancel(); lengthReason = "NATIVE_LENGTH_UNAVAILABLE: " + e.ErrorStatus;
            }
            catch (DomainException e) when (e.Error.code == "NATIVE_CURVE_READ_FAILED")
            {
                // A non-finite distance leaves length null, with the message recorded as the
                // reason.
                cancel(); lengthReason = "NATIVE_LENGTH_UNAVAILABLE: " + e.Message;
            }
            // These property names must match the ones ReadPropertiesFromShape reads back, and the
            // plane must serialize with point and normal members.
            var result = new { runtime_type = curve.GetType().FullName, closed = curve.Closed, planar = curve.IsPlanar, start_parameter = start, end_parameter = end, start_point = Point(curve.StartPoint), end_point = Point(curve.EndPoint), length = distance, length_unavailable_reason = lengthReason, plane = plane.plane, plane_unavailable_reason = plane.unavailable_reason, geometry = observation };
            // The whole shape is checked against the 8388608-byte limit before it becomes a
            // JsonElement.
            budget.Finish(result); cancel(); return Wire.Element(result);
        }

        internal static NativeCurveObservation342 ReadProperties(Tg.DatabaseServices.Curve curve, Action cancel, NativeSplineGeometry342 observedSpline = null)
            => ReadPropertiesFromShape(Shape(curve, cancel, observedSpline), cancel);

        /// <summary>
        /// GetProperty throws when a property is missing, so the input must have the layout Shape
        /// produces. A JSON null plane or length becomes a null plane or null length.
        /// </summary>
        internal static NativeCurveObservation342 ReadPropertiesFromShape(JsonElement shape, Action cancel)
        {
            double[] PointValue(JsonElement value) => value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            var planeElement = shape.GetProperty("plane");
            var plane = planeElement.ValueKind == JsonValueKind.Null ? null : new NativeCurvePlane342(PointValue(planeElement.GetProperty("point")), PointValue(planeElement.GetProperty("normal")));
            var lengthElement = shape.GetProperty("length");
            // The token is computed from the complete shape, geometry included, although the
            // geometry itself is not copied into the observation.
            var token = NativeCurveRead342.Token(shape, cancel);
            var runtime = shape.GetProperty("runtime_type").GetString(); var start = shape.GetProperty("start_parameter").GetDouble(); var end = shape.GetProperty("end_parameter").GetDouble();
            var closed = shape.GetProperty("closed").GetBoolean(); var planar = shape.GetProperty("planar").GetBoolean();
            var startPoint = PointValue(shape.GetProperty("start_point")); var endPoint = PointValue(shape.GetProperty("end_point"));
            var observation = new NativeCurveObservation342(token, runtime, start, end, closed, planar, startPoint, endPoint,
                lengthElement.ValueKind == JsonValueKind.Null ? (double?)null : lengthElement.GetDouble(), shape.GetProperty("length_unavailable_reason").GetString(),
                plane, shape.GetProperty("plane_unavailable_reason").GetString(),
                "Token covers the complete reported native shape in this read; ownership, fields and external association graphs are separate. Parameter values are native parameters, not drawing lengths.");
            // The observation holds no geometry arrays, so it is held to the smaller 237568-byte
            // limit.
            NativeCurveRead342.CheckSerializedBudget(observation, 237568, cancel);
            return observation;
        }

        /// <summary>
        /// Running total of serialized bytes, checked after each addition. The shared cancel
        /// callback is polled on every Add and Finish.
        /// </summary>
        private sealed class Budget
        {
            private readonly int limit;
            private readonly Action cancel;
            /// <summary>
            /// Starts at 2, and each Add charges the item's serialized length plus 1. For example,
            /// three items of 10 bytes each bring the total to 2 + 33 = 35.
            /// </summary>
            private long bytes = 2;
            internal Budget(Action check, int maxBytes) { cancel = check; limit = maxBytes; }
            internal long Mark => bytes;
            /// <summary>
            /// Rolls the total back to an earlier Mark; used when partially read fit data is
            /// discarded.
            /// </summary>
            internal void Restore(long mark) => bytes = mark;
            internal void Add(object value)
            {
                cancel();
                // Exceeding the limit throws at once; earlier entries are not trimmed to make
                // room.
                bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1; if (bytes > limit) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete native curve arrays exceed the actual serialized-byte budget; no entries were truncated.");
            }
            /// <summary>
            /// Finish checks the full serialized value against the limit, independently of the
            /// running total.
            /// </summary>
            internal void Finish(object value) { NativeCurveRead342.CheckSerializedBudget(value, limit, cancel); }
        }
    }
}
