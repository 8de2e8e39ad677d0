/*
 * Builds a sketch-constraint description of a drawing spline in the coordinates of a chosen
 * workplane. It reads the spline's native data and exact geometry, rejects non-planar splines, and
 * converts the endpoints into 2D workplane points. Endpoint tangents come from the native first
 * derivative, projected onto the frame axes. The caller's cancel action is invoked between steps
 * so a long read can be aborted.
 */
using Drawing = Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class DrawingSplineConstraints445
{
    internal static NanoCAD.Contracts.SketchConstraintCurve Capture(
        string handle,
        Drawing.Spline spline,
        NanoCAD.Contracts.SketchPlaneSpec frame,
        Action cancel
    )
    {
        cancel();
        // The cap passed here bounds the native read; cancel is also passed through so the read
        // itself can stop early.
        var native = CadNativeCurveInspection342.ReadSpline(
            spline,
            cancel,
            8_388_608
        );
        var exact = NanoCAD.Contracts.CurveSplineGeometry445.FromNative(native);
        NanoCAD.Contracts.SplineConstraintGeometry445.Complete(exact);
        // Planarity comes from the native reading, not from the frame; the result is rejected
        // rather than flattened.
        if (!native.planar)
        {
            throw new NanoCAD.Contracts.DomainException(
                "PLANAR_GEOMETRY_REQUIRED",
                "Drawing Spline constraints require actual planar native geometry in the selected workplane; no projection is performed.",
                retryable: false
            );
        }
        NanoCAD.Contracts.Point2 Local(double[] point)
        {
            return NanoCAD.Contracts.DrawingWorkplane.Local(
                frame,
                new NanoCAD.Contracts.Point3(point[0], point[1], point[2])
            );
        }

        NanoCAD.Contracts.Point2 Tangent(double parameter)
        {
            cancel();
            // A Teigha exception from the derivative call means "no tangent" (null) rather than
            // failure, but cancel still gets a chance to abort first.
            Vector3d native_derivative;
            try
            {
                native_derivative = spline.GetFirstDerivative(parameter);
            }
            catch (Teigha.Runtime.Exception)
            {
                cancel();
                return null;
            }
            var derivative = new NanoCAD.Contracts.Point3(
                native_derivative.X,
                native_derivative.Y,
                native_derivative.Z
            );
            // The tolerance scales with the derivative length: for length 5 the out-of-plane
            // component may reach 5e-7, while for length 0.2 it stays at 1e-7.
            if (
                !new[] { derivative.X, derivative.Y, derivative.Z }.All(double.IsFinite)
                || Math.Abs(
                    NanoCAD.Contracts.DrawingWorkplane.Dot(
                        derivative,
                        NanoCAD.Contracts.DrawingWorkplane.Normal(frame)
                    )
                ) > 1e-7 * Math.Max(1d, native_derivative.Length)
            )
            {
                throw new NanoCAD.Contracts.DomainException(
                    "NATIVE_SPLINE_TANGENT_UNAVAILABLE",
                    "The complete native endpoint derivative must lie in the selected workplane.",
                    retryable: false
                );
            }
            return new NanoCAD.Contracts.Point2(
                NanoCAD.Contracts.DrawingWorkplane.Dot(derivative, frame.XAxis),
                NanoCAD.Contracts.DrawingWorkplane.Dot(derivative, frame.YAxis)
            );
        }

        // Every control point, then every fit point if present, goes through the same workplane
        // conversion as the endpoints, with a cancellation check before each, before the curve is
        // built.
        foreach (var control_point in native.control_points)
        {
            cancel();
            Local(control_point);
        }
        if (native.native_inspection.fit_data is { } fit)
        {
            foreach (var control_point in fit.points)
            {
                cancel();
                Local(control_point);
            }
        }
        // Closed or periodic splines get no endpoint tangents; both tangent slots are then null.
        var end_receiver_accepted = !native.closed && !native.periodic;
        return new NanoCAD.Contracts.SketchConstraintCurve(
            handle,
            "spline",
            Local(native.start_point),
            Local(native.end_point),
            null,
            0d,
            0d,
            null,
            exact,
            end_receiver_accepted ? Tangent(native.start_parameter) : null,
            end_receiver_accepted ? Tangent(native.end_parameter) : null,
            null
        );
    }
}
