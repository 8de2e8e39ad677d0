/*
 * Computes reference measurements for a straight extrusion of a planar profile: profile area,
 * volume, centroid, world-space axis-aligned bounding box and plane normal, returned as an
 * ExtrusionOracle. World places a 2D sketch point on the sketch plane as origin plus the two basis
 * axes scaled by its coordinates. Measure passes the profile to ProfileGeometryBudget.Profile
 * first. It then gets area, 2D centroid and base-face box separately for circle, polycurve and
 * vertex-polygon profiles, and finally sweeps them along the normal by the signed distance. The
 * cancel callback is handed to each helper and invoked per vertex in the polygon path.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class ModelExtrusionGeometry
{
    public static Point3 World(SketchPlaneSpec plane, Point2 p) => new(
        plane.Origin.X + plane.XAxis.X * p.X + plane.YAxis.X * p.Y,
        plane.Origin.Y + plane.XAxis.Y * p.X + plane.YAxis.Y * p.Y,
        plane.Origin.Z + plane.XAxis.Z * p.X + plane.YAxis.Z * p.Y);

    public static ExtrusionOracle Measure(ModelExtrusionSpec spec, Action? cancel = null)
    {
        ProfileGeometryBudget.Profile(spec.Profile, cancel);
        var axisU = spec.Plane.XAxis;
        var axisV = spec.Plane.YAxis;
        // Cross product of the plane axes; for orthonormal axes it is a unit normal, for example
        // U=(1,0,0), V=(0,1,0) gives (0,0,1).
        var normal = new Point3(
            axisU.Y * axisV.Z - axisU.Z * axisV.Y,
            axisU.Z * axisV.X - axisU.X * axisV.Z,
            axisU.X * axisV.Y - axisU.Y * axisV.X);
        double profileArea;
        Point2 profileCenter;
        Point3 baseProfileMinimum;
        Point3 baseProfileMaximum;
        if (spec.Profile.Kind == "circle")
        {
            profileArea = Math.PI * spec.Profile.Radius * spec.Profile.Radius;
            profileCenter = spec.Profile.Center;
            var center = World(spec.Plane, profileCenter);
            var radius = spec.Profile.Radius;
            // A circle's exact extrema in each orthonormal world axis from that axis' plane-basis components.
            var extent = new Point3(
                radius * Math.Sqrt(axisU.X * axisU.X + axisV.X * axisV.X),
                radius * Math.Sqrt(axisU.Y * axisU.Y + axisV.Y * axisV.Y),
                radius * Math.Sqrt(axisU.Z * axisU.Z + axisV.Z * axisV.Z));
            // For example, with U=(1,0,0), V=(0,1,0) and radius 2 the extent is (2,2,0), so the
            // base circle's box is flat in Z.
            baseProfileMinimum = new(center.X - extent.X, center.Y - extent.Y, center.Z - extent.Z);
            baseProfileMaximum = new(center.X + extent.X, center.Y + extent.Y, center.Z + extent.Z);
        }
        else if (spec.Profile.Kind == "polycurve")
        {
            var curves = ModelPolycurve.Curves(spec.Profile, cancel);
            // Area and centroid come from the contour measurement in plane coordinates, while the
            // world box comes from ModelPolycurve.Bounds.
            var field = DrawingArcContours.Measure(curves, 1, cancel);
            profileArea = field.Area;
            profileCenter = new(field.Centroid.X, field.Centroid.Y);
            (var minimum, var maximum) = ModelPolycurve.Bounds(curves, spec.Plane, cancel);
            baseProfileMinimum = minimum;
            baseProfileMaximum = maximum;
        }
        else
        {
        // Shoelace sums use coordinates relative to the first vertex, and the modulo wraps the
        // last edge back to the start. For the square (0,0),(2,0),(2,2),(0,2) the cross terms are
        // 0,4,4,0, so area sums to 8 (profile area 4), and cx and cy each sum to 24, giving
        // centroid (1,1).
        var points = spec.Profile.Vertices;
        var first = points[0];
        var area = 0.0;
        var cx = 0.0;
        var cy = 0.0;
        for (var index = 0; index < points.Length; index++)
        {
            cancel?.Invoke();
            var b = points[index];
            var n = points[(index + 1) % points.Length];
            var x0 = b.X - first.X;
            var y0 = b.Y - first.Y;
            var x1 = n.X - first.X;
            var y1 = n.Y - first.Y;
            var cross = x0 * y1 - x1 * y0;
            area += cross;
            cx += (x0 + x1) * cross;
            cy += (y0 + y1) * cross;
        }
        profileArea = Math.Abs(area) * 0.5;
        // The signed area is the divisor, so reversing the vertex order flips numerator and
        // denominator together and leaves the centroid unchanged.
        profileCenter = new(first.X + cx / (3 * area), first.Y + cy / (3 * area));
        var worldPoints = points.Select(point => { cancel?.Invoke(); return World(spec.Plane, point); }).ToArray();
        // Straight edges reach their extremes at vertices, so the vertex min and max give the
        // polygon's exact box.
        baseProfileMinimum = new(worldPoints.Min(point => point.X), worldPoints.Min(point => point.Y), worldPoints.Min(point => point.Z));
        baseProfileMaximum = new(worldPoints.Max(point => point.X), worldPoints.Max(point => point.Y), worldPoints.Max(point => point.Z));
        }
        // Any direction other than "positive" extrudes against the normal.
        var signedHeight = spec.Direction == "positive" ? spec.Distance : -spec.Distance;
        var profileCenterWorld = World(spec.Plane, profileCenter);
        var offset = new Point3(normal.X * signedHeight, normal.Y * signedHeight, normal.Z * signedHeight);
        // Volume uses the unsigned distance and the centroid sits halfway along the offset. The
        // box grows only on the side the offset points, so an offset of (0,0,-5) lowers min Z by 5
        // and leaves max Z.
        return new(profileArea, profileArea * spec.Distance, new(
                profileCenterWorld.X + offset.X * 0.5,
                profileCenterWorld.Y + offset.Y * 0.5,
                profileCenterWorld.Z + offset.Z * 0.5),
            new(baseProfileMinimum.X + Math.Min(0, offset.X), baseProfileMinimum.Y + Math.Min(0, offset.Y), baseProfileMinimum.Z + Math.Min(0, offset.Z)),
            new(baseProfileMaximum.X + Math.Max(0, offset.X), baseProfileMaximum.Y + Math.Max(0, offset.Y), baseProfileMaximum.Z + Math.Max(0, offset.Z)),
            normal);
    }
}
