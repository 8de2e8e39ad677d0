using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// A native planar section of one Solid3d: the section region, its exploded boundary curves and
/// the section-local frame (origin, X, Y, normal = X × Y). The section owns the region and the
/// curves and releases them on Dispose; the solid itself is only read.
/// </summary>
internal sealed class CadPlanarSection : IDisposable
{
    readonly Solid3d _body;
    readonly Region _region;
    readonly Curve[] _boundaries;
    readonly DBObjectCollection _ownership;
    readonly Point3d _origin;
    readonly Vector3d _x, _y;

    CadPlanarSection(Solid3d body, Region region, Curve[] boundaries, DBObjectCollection ownership, Point3d origin, Vector3d x, Vector3d y)
    {
        _body = body; _region = region; _boundaries = boundaries; _ownership = ownership; _origin = origin; _x = x; _y = y;
        Normal = x.CrossProduct(y).GetNormal();
    }

    internal Vector3d Normal { get; }

    /// <summary>The section-local frame in which Local and World coordinates are given.</summary>
    internal object Status => new
    {
        kind = "section_local",
        origin = new[] { _origin.X, _origin.Y, _origin.Z },
        x_axis = new[] { _x.X, _x.Y, _x.Z },
        y_axis = new[] { _y.X, _y.Y, _y.Z },
        normal = new[] { Normal.X, Normal.Y, Normal.Z },
    };

    static void Need(bool condition, string code, string message)
    {
        if (!condition) throw new DomainException(code, message, false, null);
    }

    /// <summary>
    /// Cuts the solid by the plane of the placement. The placement axes must be finite, nonzero and
    /// perpendicular within 1e-9; an empty cut is refused rather than reported as no boundary.
    /// </summary>
    internal static CadPlanarSection Open(Solid3d body, SketchPlaneSpec placement, Action check, List<string>? warnings = null)
    {
        check();
        var origin = new Point3d(placement.Origin.X, placement.Origin.Y, placement.Origin.Z);
        var x = new Vector3d(placement.XAxis.X, placement.XAxis.Y, placement.XAxis.Z);
        var y = new Vector3d(placement.YAxis.X, placement.YAxis.Y, placement.YAxis.Z);
        Need(new[] { origin.X, origin.Y, origin.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z }.All(double.IsFinite) && x.Length > 1e-12 && y.Length > 1e-12,
            "INVALID_GEOMETRY", "The section plane needs a finite origin and nonzero axes.");
        x = x.GetNormal(); y = y.GetNormal();
        Need(Math.Abs(x.DotProduct(y)) <= 1e-9, "INVALID_GEOMETRY", "The section plane axes must be perpendicular.");
        Need(!body.IsNull, "DEGENERATE_GEOMETRY", "Solid is empty.");
        Region? region;
        using (var plane = new Plane(origin, x.CrossProduct(y)))
        {
            try { region = body.GetSection(plane); }
            catch (Teigha.Runtime.Exception error)
            {
                throw new DomainException("NATIVE_SECTION_UNAVAILABLE", "The native kernel could not section this solid by the requested plane.", false, new { status = error.ErrorStatus.ToString() });
            }
        }
        Need(region is not null && !region.IsNull, "EMPTY_SECTION", "The requested plane does not cut the solid.");
        try
        {
            var (boundaries, ownership) = ReadBoundaries(region!, check);
            return new(body, region!, boundaries, ownership, origin, x, y);
        }
        catch
        {
            region!.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Explodes a region into its boundary curves. The caller owns the returned collection and
    /// releases it with DisposeBoundaryObjects; a piece that is not a curve is refused.
    /// </summary>
    internal static (Curve[] boundaries, DBObjectCollection ownership) ReadBoundaries(Region region, Action cancel)
    {
        cancel();
        var pieces = new DBObjectCollection();
        try
        {
            region.Explode(pieces);
            var curves = new List<Curve>();
            foreach (DBObject piece in pieces)
            {
                cancel();
                Need(piece is Curve, "UNSUPPORTED_GEOMETRY", "A region boundary piece is not a native curve.");
                curves.Add((Curve)piece);
            }
            Need(curves.Count > 0, "EMPTY_SECTION", "The region has no boundary curves.");
            return (curves.ToArray(), pieces);
        }
        catch
        {
            DisposeBoundaryObjects(pieces);
            throw;
        }
    }

    internal static void DisposeBoundaryObjects(DBObjectCollection ownership)
    {
        foreach (DBObject piece in ownership) piece.Dispose();
        ownership.Dispose();
    }

    internal IReadOnlyList<Curve> BoundaryCurves() => _boundaries;

    internal double Area => _region.Area;
    internal double Perimeter => _region.Perimeter;

    /// <summary>
    /// The section clipped to a local rectangle (minimum and maximum corners) as its own section in
    /// the same frame; its boundary can include the window's edges.
    /// </summary>
    internal CadPlanarSection Clip(Point2 min, Point2 max, Action check)
    {
        check();
        Point3d[] corners = [World(min), World(new Point2(max.X, min.Y)), World(max), World(new Point2(min.X, max.Y))];
        var edges = new DBObjectCollection();
        Region window;
        try
        {
            for (var i = 0; i < 4; i++) edges.Add(new Line(corners[i], corners[(i + 1) % 4]));
            var regions = Region.CreateFromCurves(edges);
            Need(regions.Count == 1, "INVALID_GEOMETRY", "The section window does not form one region.");
            window = (Region)regions[0];
        }
        finally { DisposeBoundaryObjects(edges); }
        var clipped = (Region)_region.Clone();
        try
        {
            using (window)
            {
                try { clipped.BooleanOperation(BooleanOperationType.BoolIntersect, window); }
                catch (Teigha.Runtime.Exception error)
                {
                    throw new DomainException("NATIVE_SECTION_UNAVAILABLE", "The native kernel could not clip the section to the window.", false, new { status = error.ErrorStatus.ToString() });
                }
            }
            Need(!clipped.IsNull, "EMPTY_SECTION", "The section has no area inside the window.");
            var (boundaries, ownership) = ReadBoundaries(clipped, check);
            return new(_body, clipped, boundaries, ownership, _origin, _x, _y);
        }
        catch
        {
            clipped.Dispose();
            throw;
        }
    }

    internal Point3d World(Point2 local) => _origin + _x * local.X + _y * local.Y;

    internal double[] Local(Point3d point)
    {
        var offset = point - _origin;
        return [offset.DotProduct(_x), offset.DotProduct(_y)];
    }

    /// <summary>
    /// Classifies the point's projection onto the section plane against the solid: "material"
    /// inside, "void" outside, "boundary" on its surface.
    /// </summary>
    internal string Classify(Point3d point)
    {
        var onPlane = point - Normal * (point - _origin).DotProduct(Normal);
        using var brep = new Brep(_body);
        Need(!brep.IsNull, "NATIVE_CONTAINMENT_MISMATCH", "Native body B-rep is unavailable.");
        using var hit = brep.GetPointContainment(onPlane, out var containment);
        return containment switch
        {
            Teigha.BoundaryRepresentation.PointContainment.Inside => "material",
            Teigha.BoundaryRepresentation.PointContainment.Outside => "void",
            Teigha.BoundaryRepresentation.PointContainment.OnBoundary => "boundary",
            _ => throw new DomainException("NATIVE_CONTAINMENT_MISMATCH", "The native containment of the point is undetermined.", false, null),
        };
    }

    public void Dispose()
    {
        DisposeBoundaryObjects(_ownership);
        _region.Dispose();
    }
}
