/*
 * Replaces the stored shape of a native CAD curve (line, circle, arc, ellipse or spline) with a
 * requested planar specification, then confirms the stored result. Apply runs a geometry check and
 * requires the entity to still hold the expected geometry. It then writes new values according to
 * the concrete entity type, checks again and requires the stored curve to match the request.
 * Require compares lines, circles and arcs within 1e-7 and hands ellipses and splines to dedicated
 * matchers. Requests carrying a workplane go to a separate editor instead.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static class CadCurveGeometryEditor
{
    internal static void Apply(Entity entity, CurveGeometrySpec edit, Action cancel, bool localPlane = false)
    {
        void Check()
        {
            if (localPlane) CadPlaneCurveGeometry393.CheckLocal(entity, cancel);
            else CadModifier.CheckGeometry(entity, cancel);
        }
        // Every requested point is placed on the z = 0 plane, so edits on this path are planar.
        Teigha.Geometry.Point3d Point(Point2 p) => new(p.X, p.Y, 0);
        // Workplane requests leave before either check or either Require call on this path runs.
        if (edit.Workplane is not null)
        {
            CadExplicitCurveGeometry388.Apply(entity, edit, cancel);
            return;
        }
        Check();
        // If the entity no longer holds ExpectedGeometry, this throws GEOMETRY_CHANGED before
        // anything is written.
        Require(entity, edit.ExpectedGeometry, "GEOMETRY_CHANGED", cancel, localPlane);
        if (entity is Line line)
        {
            line.StartPoint = Point(edit.Geometry.Start);
            line.EndPoint = Point(edit.Geometry.End);
        }
        else if (entity is Circle circle)
        {
            circle.Center = Point(edit.Geometry.Center);
            circle.Radius = edit.Geometry.Radius;
        }
        else if (entity is Arc arc)
        {
            arc.Center = Point(edit.Geometry.Center);
            arc.Radius = edit.Geometry.Radius;
            arc.StartAngle = edit.Geometry.StartAngle;
            // The end angle is derived as start plus sweep passed through ContourGeometry.Angle,
            // not taken directly from the request.
            arc.EndAngle = ContourGeometry.Angle(edit.Geometry.StartAngle + edit.Geometry.SweepAngle);
        }
        else if (entity is Ellipse ellipse)
        {
            EllipseSpec value = edit.Geometry.Ellipse;
            // The ellipse is first set as a closed curve with a Z normal over parameters 0 to 2π.
            ellipse.Set(Point(value.Center), Vector3d.ZAxis,
                new Vector3d(value.MajorAxis.X, value.MajorAxis.Y, 0), value.RadiusRatio, 0,
                System.Math.PI * 2);
            // Only a sweep that differs exactly from 2π sets parameters, so a sweep off by
            // rounding counts as partial.
            if (value.SweepParameter != System.Math.PI * 2)
            {
                CadEllipseCreator.SetParameter(ellipse, "set_StartParam", value.StartParameter);
                double end = value.StartParameter + value.SweepParameter;
                // The end wraps once past 2π: a start of 5 and a sweep of 2 give 7, stored as 7 −
                // 2π ≈ 0.717.
                CadEllipseCreator.SetParameter(ellipse, "set_EndParam", end > System.Math.PI * 2 ? end - System.Math.PI * 2 : end);
            }
        }
        else if (entity is Spline spline)
        {
            using Spline replacement = CadSplineCreator.Create(edit.Geometry.Spline);
            NurbsData nurbs = replacement.NurbsData;
            // cancel() runs before NurbsData is assigned, so a cancellation thrown there leaves
            // the spline unchanged.
            using (nurbs.GetControlPoints()) { cancel(); spline.NurbsData = nurbs; }
        }
        else throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Geometry replacement requires native Line, Circle, Arc, Ellipse or Spline.");
        Check();
        // Reading the entity back catches values the CAD object altered or rejected after
        // assignment.
        Require(entity, edit.Geometry, "NATIVE_GEOMETRY_MISMATCH", cancel, localPlane);
    }
    internal static void Require(Entity entity, CurveEditGeometry geometry, string error, Action cancel, bool localPlane = false)
    {
        bool Point(Teigha.Geometry.Point3d point, Point2 expected) => point.DistanceTo(new Teigha.Geometry.Point3d(expected.X, expected.Y, 0)) <= 1e-7;
        // Runtime types must match exactly, so a subclass of Ellipse or Spline goes on to the
        // comparison below and fails there.
        bool ok = entity.GetType() == typeof(Ellipse) && geometry.Type == "Ellipse" || entity.GetType() == typeof(Spline) && geometry.Type == "Spline" ? true : false;
        if (ok)
        {
            try
            {
                // Splines get a 1e-7 tolerance on a local plane and 0 otherwise.
                if (entity is Ellipse ellipse) EllipseCreation.RequireMatch(geometry.Ellipse, CadEllipseReader.Read(ellipse, cancel));
                else SplineCreation.RequireMatch(geometry.Spline, CadSplineReader.Read((Spline)entity, cancel), localPlane ? 1e-7 : 0);
            }
            catch (DomainException ex) when (ex.Error.code == "NATIVE_ELLIPSE_MISMATCH" || ex.Error.code == "NATIVE_SPLINE_MISMATCH") { throw new DomainException(error, "Stored curve definition differs from requested axes/parameters or complete NURBS geometry."); }
            return;
        }
        // Arcs are checked by sweep and by recomputed start and end points, so a rotated arc with
        // the right sweep still fails.
        ok = entity.GetType() == typeof(Line) && geometry.Type == "Line" && entity is Line line &&
            Point(line.StartPoint, geometry.Start) && Point(line.EndPoint, geometry.End) ||
            entity.GetType() == typeof(Circle) && geometry.Type == "Circle" && entity is Circle circle &&
            Point(circle.Center, geometry.Center) && System.Math.Abs(circle.Radius - geometry.Radius) <= 1e-7 ||
            entity.GetType() == typeof(Arc) && geometry.Type == "Arc" && entity is Arc arc &&
            Point(arc.Center, geometry.Center) && System.Math.Abs(arc.Radius - geometry.Radius) <= 1e-7 &&
            System.Math.Abs(ContourGeometry.Angle(arc.EndAngle - arc.StartAngle) - geometry.SweepAngle) <= 1e-7 &&
            Point(arc.StartPoint, new(geometry.Center.X + geometry.Radius * System.Math.Cos(geometry.StartAngle),
                geometry.Center.Y + geometry.Radius * System.Math.Sin(geometry.StartAngle))) &&
            Point(arc.EndPoint, new(geometry.Center.X + geometry.Radius * System.Math.Cos(geometry.StartAngle + geometry.SweepAngle),
                geometry.Center.Y + geometry.Radius * System.Math.Sin(geometry.StartAngle + geometry.SweepAngle)));
        if (!ok) throw new DomainException(error, "Curve differs from the requested exact type and geometry.");
    }
}
