/*
 * Predicts and checks extrusion feature results on solids that sit outside the drawing database.
 * Tool builds a closed profile on the spec's plane and extrudes it along the measured normal.
 * Apply unites it with or subtracts it from a detached solid, and fails unless the volume changed
 * in the requested direction. Expected runs Apply on a clone, so the source solid is never
 * modified. Read turns a solid into volume, centroid and bounds, and Same compares two such
 * readings within a tolerance.
 */
namespace NanoCADBridge;

using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices; using Teigha.Geometry;
internal static class ModelFeatureOracle
{
    internal sealed record Metrics(
        double Volume,
        Point3 Centroid,
        Point3 Min,
        Point3 Max);

    internal static Metrics Read(Solid3d solid)
    {
        static Point3 P(Point3d p) => new(p.X, p.Y, p.Z);
        if (solid.IsNull)
            throw new DomainException(
                "EMPTY_SOLID_RESULT", "Feature would leave an empty body.", false);
        var mass = solid.MassProperties;
        var bounds = solid.GeometricExtents;
        var values = new[]
        {
            mass.Volume, mass.Centroid.X, mass.Centroid.Y, mass.Centroid.Z,
            bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z,
            bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MaxPoint.Z
        };
        // Any NaN or infinite component, or a volume at or below 1e-12, is rejected as an unusable
        // body.
        if (!values.All(double.IsFinite) || mass.Volume <= 1e-12)
            throw new DomainException(
                "INVALID_GEOMETRY", "Feature result has no finite positive mass/bounds.", false);
        return new Metrics(
            mass.Volume,
            P(mass.Centroid),
            P(bounds.MinPoint),
            P(bounds.MaxPoint));
    }

    internal static bool Same(Metrics a, Metrics b)
    {
        // Tolerance is the larger of 1e-6 absolute and 1e-8 relative to the bigger magnitude; for
        // 1000 and 1000.000005 the difference 5e-6 is within max(1e-6, 1e-5), so they match.
        bool Number(double x, double y) => Math.Abs(x - y) <= Math.Max(
            1e-6, Math.Max(Math.Abs(x), Math.Abs(y)) * 1e-8);
        bool Point(Point3 x, Point3 y) => Number(x.X, y.X) && Number(x.Y, y.Y)
                                                 && Number(x.Z, y.Z);
        return Number(a.Volume, b.Volume) && Point(a.Centroid, b.Centroid)
               && Point(a.Min, b.Min) && Point(a.Max, b.Max);
    }

    internal static Solid3d Tool(ModelExtrusionSpec spec, Action cancel)
    {
        static Point3d Point(Point3 p) => new(p.X, p.Y, p.Z);
        static Vector3d Vector(Point3 p) => new(p.X, p.Y, p.Z);
        var normal = ModelExtrusionGeometry.Measure(spec, cancel).Normal;
        // A circle is placed directly in world coordinates; every other kind becomes a polyline
        // built in local XY and moved onto the plane below.
        using var curve = spec.Profile.Kind == "circle"
            ? (Curve)new Circle(
                Point(ModelExtrusionGeometry.World(
                    spec.Plane, spec.Profile.Center)),
                Vector(normal), spec.Profile.Radius)
            : new Polyline(spec.Profile.Vertices.Length);
        if (curve is Polyline polyline)
        {
            for (var i = 0; i < spec.Profile.Vertices.Length; i++)
            {
                cancel();
                var v = spec.Profile.Vertices[i];
                // Bulges are read only for "polycurve"; other polylines get straight segments.
                polyline.AddVertexAt(i, new Point2d(v.X, v.Y),
                    spec.Profile.Kind == "polycurve" ? spec.Profile.Bulges[i] : 0,
                    0, 0);
            }
            polyline.Closed = true;
            // Maps the world axes onto the plane origin and axes, with the measured normal as Z,
            // so the 2D vertices land on the sketch plane.
            polyline.TransformBy(Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                Point(spec.Plane.Origin), Vector(spec.Plane.XAxis),
                Vector(spec.Plane.YAxis), Vector(normal)));
        }
        using var sweep = new SweepOptions();
        var result = new Solid3d();
        try
        {
            result.RecordHistory = false;
            cancel();
            // The normal is scaled by the distance and negated unless the direction is "positive".
            result.CreateExtrudedSolid((Entity)curve,
                Vector(normal) * (spec.Direction == "positive"
                    ? spec.Distance
                    : -spec.Distance),
                sweep);
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    internal static void Apply(Solid3d detached, ModelExtrusionSpec spec,
        string operation, Action cancel)
    {
        // A null ObjectId marks a solid that is not stored in a database.
        if (!detached.ObjectId.IsNull)
            throw new DomainException("OUT_OF_SCOPE", "Boolean oracle only accepts detached solids.", false);
        var before = Read(detached);
        using var tool = Tool(spec, cancel);
        cancel();
        // Any operation other than "cut" is treated as a union.
        detached.BooleanOperation(operation == "cut"
            ? BooleanOperationType.BoolSubtract
            : BooleanOperationType.BoolUnite, tool);
        var after = Read(detached);
        // For a starting volume of 1e6 the tolerance is 1e-4, so a cut must remove more than 1e-4.
        var tolerance = Math.Max(1e-8, before.Volume * 1e-10);
        if ((operation == "cut"
                ? after.Volume >= before.Volume - tolerance
                : after.Volume <= before.Volume + tolerance))
            throw new DomainException(
                "NO_MATERIAL_CHANGE",
                "The profile does not produce the requested nonempty added/removed material.", false);
    }

    internal static Metrics Expected(Solid3d source, ModelExtrusionSpec spec,
        string operation, Action cancel)
    {
        // Work happens on a clone that is disposed on return, after Read has copied out its
        // numbers.
        using var working = (Solid3d)source.Clone();
        working.RecordHistory = false;
        cancel();
        Apply(working, spec, operation, cancel);
        return Read(working);
    }
}
