/*
 * Validates and applies explicit-workplane edits to native Line and Circle entities, and hands any
 * entity claimed by CadPlaneCurveGeometry393 to that class instead. Frame picks the one workplane
 * that every edit on a handle must share. Apply runs Check, compares the entity with the expected
 * geometry, writes the new points through World, then repeats Check and the comparison on the
 * result.
 */
using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadExplicitCurveGeometry388
{
    /// <summary>
    /// Returns null when no workplane edit targets the handle. Otherwise every other operation on
    /// that handle must be a PropertiesSpec or a CurveGeometrySpec with the same frame. A curve
    /// edit with a null workplane also fails, because null differs from the chosen frame.
    /// </summary>
    internal static SketchPlaneSpec? Frame(EditSpec[] operations, string handle)
    {
        EditSpec[] targeted = operations.Where(op => op.Handles.Contains(handle)).ToArray();
        CurveGeometrySpec[] explicit_edits = targeted.OfType<CurveGeometrySpec>()
            .Where(op => op.Workplane != null).ToArray();
        if (explicit_edits.Length == 0) return null;
        SketchPlaneSpec frame = explicit_edits[0].Workplane!;
        if (targeted.Any(op => op is not PropertiesSpec
            && (op is not CurveGeometrySpec curve || curve.Workplane != frame)))
        {
            throw new DomainException("INVALID_OPERATION_ORDER",
                "An explicit workplane geometry edit cannot share a target with legacy transforms or a different frame.", false);
        }
        return frame;
    }

    private static Point3d World(SketchPlaneSpec frame, Point2 p)
    {
        var w = DrawingWorkplane.World(frame, p);
        return new Point3d(w.X, w.Y, w.Z);
    }

    internal static void Check(Entity entity, SketchPlaneSpec frame, Action cancel)
    {
        // A normal passes only when all three components are finite and its length is within 1e-10
        // of 1.
        static bool Finite(Vector3d n) => double.IsFinite(n.X) && double.IsFinite(n.Y)
            && double.IsFinite(n.Z) && Math.Abs(n.Length - 1.0) <= 1e-10;
        cancel();
        if (CadPlaneCurveGeometry393.Handles(entity))
        {
            CadPlaneCurveGeometry393.Check(entity, frame, cancel);
            return;
        }
        // Comparing with GetType rejects subclasses of Line and Circle, not only other curve
        // kinds.
        if (entity.GetType() != typeof(Line) && entity.GetType() != typeof(Circle))
        {
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE",
                "Explicit-plane geometry replacement supports exact independent native Line/Circle/Arc/Ellipse/Spline.", false);
        }
        CadCurveWorkplane.Require((Curve)entity, frame, cancel);
        if (entity is Line line)
        {
            double length = line.StartPoint.DistanceTo(line.EndPoint);
            // Thickness beyond 1e-9, or endpoints closer than 1e-9, is refused outright; the
            // entity is never altered to make it pass.
            if (!double.IsFinite(line.Thickness) || Math.Abs(line.Thickness) > 1e-9
                || !Finite(line.Normal) || !double.IsFinite(length) || length < 1e-9)
            {
                throw new DomainException("INVALID_GEOMETRY",
                    "Line requires finite distinct points, a finite unit normal and zero thickness; no flattening is performed.", false);
            }
        }
        else if (entity is Circle circle && (!double.IsFinite(circle.Radius) || circle.Radius < 1e-9
            || circle.Radius > 1e9 || !double.IsFinite(circle.Thickness)
            || Math.Abs(circle.Thickness) > 1e-9 || !Finite(circle.Normal)))
        {
            throw new DomainException("INVALID_GEOMETRY",
                "Circle requires a finite positive radius, a finite unit normal and zero thickness.", false);
        }
    }

    private static void Require(Entity entity, CurveEditGeometry geometry, SketchPlaneSpec frame, string error)
    {
        // Each 2D point is lifted through the frame and must lie within 1e-7 of the entity's
        // point; the radius must agree within 1e-7. The Type string must name the entity's own
        // kind, so a Line spec never matches a Circle.
        bool Same(Point3d p, Point2 q) => p.DistanceTo(World(frame, q)) <= 1e-7;
        bool ok = entity is Line line && geometry.Type == "Line" && Same(line.StartPoint, geometry.Start)
            && Same(line.EndPoint, geometry.End)
            || entity is Circle circle && geometry.Type == "Circle" && Same(circle.Center, geometry.Center)
            && Math.Abs(circle.Radius - geometry.Radius) <= 1e-7;
        if (!ok) throw new DomainException(error, "Current curve differs from the explicit-frame expected native geometry.", false);
    }

    internal static void Apply(Entity entity, CurveGeometrySpec edit, Action cancel)
    {
        SketchPlaneSpec frame = edit.Workplane
            ?? throw new DomainException("INVALID_ARGUMENT", "An explicit workplane is required.", false);
        if (CadPlaneCurveGeometry393.Handles(entity))
        {
            CadPlaneCurveGeometry393.Apply(entity, edit, cancel);
            return;
        }
        Check(entity, frame, cancel);
        // The entity must still equal ExpectedGeometry before anything is written; otherwise
        // GEOMETRY_CHANGED is raised and no setter runs.
        Require(entity, edit.ExpectedGeometry, frame, "GEOMETRY_CHANGED");
        // The normal is captured before the setters so that a setter which reorients the curve can
        // be detected afterwards.
        Vector3d normal = entity is Line l ? l.Normal : ((Circle)entity).Normal;
        if (entity is Line line)
        {
            line.StartPoint = World(frame, edit.Geometry.Start);
            line.EndPoint = World(frame, edit.Geometry.End);
        }
        else
        {
            var circle = (Circle)entity;
            circle.Center = World(frame, edit.Geometry.Center);
            circle.Radius = edit.Geometry.Radius;
        }
        // Checking again catches a result that left the frame or became degenerate; Require then
        // confirms the native values match the requested geometry within 1e-7.
        Check(entity, frame, cancel);
        Require(entity, edit.Geometry, frame, "NATIVE_GEOMETRY_MISMATCH");
        Vector3d after = entity is Line l2 ? l2.Normal : ((Circle)entity).Normal;
        if ((after - normal).Length > 1e-10)
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The native direct setter changed the source normal.", false);
    }
}
