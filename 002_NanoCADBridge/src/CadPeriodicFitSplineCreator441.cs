/*
 * Builds a detached native Spline that passes through 2D fit points and closes smoothly, then
 * checks the result against the request. CreateLocal places the fit points at Z = 0, builds a
 * cubic NurbCurve3d with the periodic flag, sets its fit tolerance, closes it with MakeClosed and
 * turns it into a Spline entity. After each native stage it records a snapshot of degree, closure
 * and periodicity. VerifyCreated reads the spline back and rejects it unless its NURBS data
 * agrees, its control points lie on the workplane, every fit point is within the fit tolerance,
 * and the seam matches in position and tangent direction. Each rejection is a DomainException with
 * one mismatch code, and the caller's cancel action runs between stages and samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teigha.DatabaseServices;
using Teigha.Geometry;

using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Direct native producer for "Spline Fit and Close Spline". The ObjectARX
/// NurbCurve3d(deg, fitPts, periodic=True) constructor assigns no user data and
/// there is no uniform-close-after-fit API. Therefore this creator uses the same
/// native constructor followed by the native FitTolerance setter and MakeClosed.
/// The caller supplies cancellation at stage/sample boundaries. Native abortion is
/// a short operation; no managed wall-clock deadline is imposed at native stages.
/// </summary>
internal static class CadPeriodicFitSplineCreator441
{
    /// <summary>
    /// Double-precision machine epsilon. VerifyCreated multiplies it by 32 and by the largest
    /// control-point coordinate to widen the 1e-7 tolerance when coordinates are large.
    /// </summary>
    private const double MachineEpsilon = 2.220446049250313e-16;
    /// <summary>
    /// One code for every failed check, so CreateLocal can recognise a mismatch raised by
    /// VerifyCreated and re-wrap it.
    /// </summary>
    private const string MismatchCode = "NATIVE_CLOSED_FIT_SPLINE_MISMATCH";

    /// <summary>
    /// When the condition is false, throws a DomainException with the mismatch code and puts
    /// details into the structured error payload.
    /// </summary>
    private static void Require(bool condition, string message, object? details = null)
    {
        if (!condition)
        {
            throw new DomainException(MismatchCode, message, false, details);
        }
    }

    /// <summary>
    /// True only when no coordinate is NaN or infinite. It is applied to the closest points and
    /// seam derivatives that native evaluators return.
    /// </summary>
    private static bool Finite(Point3d point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    private static bool Finite(Vector3d vector)
        => double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z);

    /// <summary>
    /// Each control point read from CadSplineReader must have at least three entries (X, Y, Z); any
    /// further entries are ignored.
    /// </summary>
    private static Point3d Point(double[] value)
        => new(value[0], value[1], value[2]);

    /// <summary>
    /// Snapshot of the curve after one native stage. The accumulated list goes into failure
    /// details, so a mismatch shows at which stage closure or periodicity changed.
    /// </summary>
    private sealed record NativeConstruction(
        string stage,
        int degree,
        bool closed,
        bool periodic);

    /// <summary>
    /// Calls cancel before and after each accessor, so a cancellation request waits for at most one
    /// short native call. The period that IsPeriodic returns is discarded.
    /// </summary>
    private static NativeConstruction Observe(
        NurbCurve3d curve, string stage, Action cancel)
    {
        // Native geometry accessors are already synchronous. A cancellation token
        // supplied before a short accessor is observed before and after that accessor.
        cancel();
        var degree = curve.Degree;
        cancel();
        var closed = curve.IsClosed();
        cancel();
        var periodic = curve.IsPeriodic(out _);
        cancel();
        return new(stage, degree, closed, periodic);
    }

    internal static Spline CreateLocal(PeriodicFitSplineSpec441 spec, Action? check = null)
    {
        // A missing check becomes a no-op, so the rest of the method can call cancel
        // unconditionally.
        Action cancel = check ?? (() => { });
        cancel();
        var natives = new Point3d[spec.FitPoints.Length];
        for (var sample = 0; sample < natives.Length; sample++)
        {
            cancel();
            // Only X and Y of each fit point are used; Z is always 0.
            natives[sample] = new Point3d(spec.FitPoints[sample].X, spec.FitPoints[sample].Y, 0.0);
        }

        // The collection, the carrier polyline and the fitted curve are disposed when the method
        // returns. Only the Spline produced by CreateFromGeCurve outlives the method.
        using var collection = new Point3dCollection(natives);
        using var carrier = new PolylineCurve3d(collection);
        // Degree 3 with the periodic flag set, built from the polyline of fit points. The first
        // observation records what this constructor alone produced.
        using var curve = new NurbCurve3d(3, carrier, true);
        var observations = new List<NativeConstruction>
        {
            Observe(curve, "after_periodic_fit_constructor", cancel)
        };

        cancel();
        // Keeps the global vector tolerance and replaces the point tolerance with the requested
        // fit tolerance. VerifyCreated also uses that value as the allowed distance to each fit
        // point.
        curve.FitTolerance = new Tolerance(Tolerance.Global.EqualVector, spec.FitTolerance);
        observations.Add(Observe(curve, "after_fit_tolerance", cancel));

        // No before/after pair is an owner cancellation contract because native
        // ObjectARX exposes no cancellable UniformClose/ChangeClosure API and this
        // operation has bounded constant work. A native Teigha.Runtime.Exception is
        // translated into an exact structured mismatch below. Cancellation at the
        // managed boundaries cannot be durably reported after this native mutation.
        cancel();
        try
        {
            // Mutates the curve in place. A native failure becomes a mismatch whose details hold
            // the error status and the observations so far.
            curve.MakeClosed();
        }
        catch (Teigha.Runtime.Exception cause)
        {
            // If cancel throws here, its exception is raised instead of the mismatch.
            cancel();
            throw new DomainException(MismatchCode, "Native smooth closure failed.", false, new
            {
                stage = "native_make_closed",
                native_error = cause.ErrorStatus.ToString(),
                observations
            });
        }

        // After MakeClosed the degree must stay positive and the curve must be closed. Periodicity
        // is recorded but not required.
        var postClose = Observe(curve, "after_native_make_closed", cancel);
        observations.Add(postClose);
        Require(
            postClose.degree > 0 && postClose.closed,
            "Native smooth closure did not retain a closed curve of positive degree.",
            new { observations });

        // This is the only production that records Spline Fit and Close; no
        // transform entity mutator is applied after it.
        var detached = Curve.CreateFromGeCurve(curve);
        try
        {
            Require(
                detached != null && detached.GetType() == typeof(Spline) &&
                    detached.ObjectId.IsNull && detached.OwnerId.IsNull,
                "Native closed fitting did not return a detached exact Spline.",
                new { type = detached?.GetType().FullName, id_null = detached?.ObjectId.IsNull,
                    owner_null = detached?.OwnerId.IsNull, observations });
            // On return the caller owns the spline. Any exception below disposes it in the outer
            // catch.
            var spline = (Spline)detached!;
            try
            {
                // The workplane is cleared so that verification checks against XY, where the fit
                // points were placed at Z = 0.
                VerifyCreated(
                    spline,
                    spec with { Workplane = null },
                    cancel);
            }
            catch (DomainException exception) when (exception.Error.code == MismatchCode)
            {
                // Re-raises the verification mismatch with the construction observations next to
                // the original details. Other exceptions pass through unchanged.
                throw new DomainException(
                    exception.Error.code,
                    exception.Message,
                    false,
                    new { observations, inner = exception.Error.details });
            }

            return spline;
        }
        catch
        {
            // Also catches the re-wrapped mismatch, so a rejected Spline is disposed before the
            // exception propagates.
            detached?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns normally only when every check passes; otherwise fails with the mismatch code. It
    /// can also be called on its own with a spec that carries a workplane.
    /// </summary>
    internal static void VerifyCreated(
        Spline spline,
        PeriodicFitSplineSpec441 spec,
        Action cancel)
    {
        cancel();
        Require(
            spline.GetType() == typeof(Spline) && !spline.IsNull,
            "Creation did not return a complete native Spline.",
            new { type = spline.GetType().FullName });

        // The reader supplies both the reported curve data and the entity definition, and the
        // first check requires the two to agree on degree and control-point count.
        var geometry = CadSplineReader.ReadReported(spline, cancel);
        var definition = geometry.native_inspection.entity_definition;
        // The payload attached to every failure raised by this method.
        var facts = new
        {
            construction = spec.Construction,
            requested_fit_degree = 3,
            degree = geometry.degree,
            closed = geometry.closed,
            periodic = geometry.periodic,
            planar = geometry.planar,
            entity_definition = definition
        };
        void fail(string message)
            => Require(false, message, facts);

        if (geometry.degree <= 0 || definition.degree != geometry.degree ||
            definition.control_point_count != geometry.control_points.Length ||
            !definition.closed)
        {
            fail("Creation did not retain an actually closed native Spline with consistent degree and control-point observations.");
        }
        // Requires control points, at least two nondecreasing knots and a nonempty parameter
        // range. Weights must be positive and one per control point, but a non-rational curve may
        // instead report no weights.
        var hasCompleteFiniteDefinition =
            geometry.control_points.Length > 0 &&
            geometry.knots.Length > 1 &&
            geometry.end_parameter > geometry.start_parameter &&
            geometry.knots.Zip(geometry.knots.Skip(1), (a, b) => a <= b).All(value => value) &&
            (geometry.rational
                ? geometry.weights.Length == geometry.control_points.Length &&
                    geometry.weights.All(weight => weight > 0.0)
                : geometry.weights.Length == 0 ||
                    (geometry.weights.Length == geometry.control_points.Length &&
                     geometry.weights.All(weight => weight > 0.0)));
        if (!hasCompleteFiniteDefinition)
        {
            fail("Native closed fitted curve has an incomplete or inconsistent finite NURBS definition.");
        }

        var plane = spec.Workplane ?? DrawingWorkplane.XY;
        var nativePlanePoint = new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z);
        var normal = DrawingWorkplane.Normal(plane);
        var nativeNormal = new Vector3d(normal.X, normal.Y, normal.Z);
        // Starts at 1e-7 and is raised to 32 epsilons of the largest absolute coordinate. A
        // coordinate of 1e10 gives about 7.1e-5; a coordinate of 1000 gives about 7.1e-12, so 1e-7
        // stays.
        var tolerance = 1e-7;
        foreach (var point in geometry.control_points)
        {
            cancel();
            tolerance = Math.Max(
                tolerance,
                MachineEpsilon * 32.0 * point.Max(Math.Abs));
        }
        foreach (var point in geometry.control_points)
        {
            cancel();
            // Takes the offset from the plane origin along the plane normal. The test is written
            // as !(x <= tol) so that a NaN distance also fails.
            if (!(Math.Abs((Point(point) - nativePlanePoint).DotProduct(nativeNormal)) <= tolerance))
            {
                fail("Native closed fitted curve left the explicitly requested workplane; no projection is performed.");
            }
        }

        // This is the recorded curve's own closed-B-spline evaluator, not a
        // monomial polynomial evaluator.
        foreach (var requested in spec.FitPoints)
        {
            cancel();
            // Each fit point is mapped to world coordinates on the workplane and compared with the
            // closest point on the unextended curve. The allowance is the fit tolerance plus the
            // numeric tolerance.
            var target = Plane(requested, plane);
            var closest = spline.GetClosestPointTo(target, false);
            cancel();
            if (!Finite(closest) || !((closest - target).Length <= spec.FitTolerance + tolerance))
            {
                fail("Actual native closed fitted curve misses a requested fit point beyond its specified fit tolerance.");
            }
        }
        if (!((spline.StartPoint - spline.EndPoint).Length <= tolerance))
        {
            fail("Actual native closed seam is not position-continuous.");
        }
        // The derivatives at the start and end parameters must be finite and nonzero before their
        // directions can be compared.
        var forward = spline.GetFirstDerivative(spline.StartParam);
        cancel();
        var backward = spline.GetFirstDerivative(spline.EndParam);
        cancel();
        if (!Finite(forward) || !Finite(backward) ||
            !double.IsFinite(forward.Length) || !double.IsFinite(backward.Length) ||
            forward.Length <= 0.0 || backward.Length <= 0.0)
        {
            fail("Actual native closed seam has no finite nonzero tangent.");
        }
        // Only unit directions are compared, so a seam whose tangent magnitude differs on each
        // side still passes.
        if (!((forward.GetNormal() - backward.GetNormal()).Length <= 1e-7))
        {
            fail("Actual native closed seam does not retain the same forward tangent direction.");
        }
        cancel();
    }

    /// <summary>
    /// Maps a workplane-local 2D point to a world Point3d through DrawingWorkplane.
    /// </summary>
    private static Point3d Plane(Point2 local, SketchPlaneSpec plane)
    {
        var world = DrawingWorkplane.World(plane, local);
        return new Point3d(world.X, world.Y, world.Z);
    }
}
