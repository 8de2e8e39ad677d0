/*
 * Resolves the corner of two projected line segments for an angular dimension. It finds the one
 * endpoint the segments share, builds rays from that point to their far ends, and picks whichever
 * of the two sectors contains the placement point. Every rejected input raises DomainException
 * with INVALID_GEOMETRY.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Resolved corner of two projected lines: the indices of the shared endpoints,
/// whether the sector is measured from the second ray, and the sweep in radians.
/// </summary>
public sealed record ProjectedCornerGeometry(
    int FirstVertex,
    int SecondVertex,
    bool ReverseRays,
    double Sweep)
{
    /// <summary>Tolerance for detecting a shared endpoint.</summary>
    public const double EndpointTolerance = 1e-7;

    /// <summary>Resolves an exact shared vertex and unambiguous native sector.</summary>
    public static ProjectedCornerGeometry Resolve(
        Point2 a,
        Point2 b,
        Point2 c,
        Point2 d,
        Point2 placement)
    {
        var first = new[] { a, b };
        var second = new[] { c, d };
        if (AngularDimensionGeometry.Length(a, b) < 0.001 ||
            AngularDimensionGeometry.Length(c, d) < 0.001)
            throw new DomainException("INVALID_GEOMETRY", "Both projected rays must have nonzero length.");
        // Tests all four endpoint pairings; if b coincides with c, contacts is [(1, 0)].
        var contacts = new[] { 0, 1 }.SelectMany(i => new[] { 0, 1 }, (i, j) => new { i, j })
            .Where(n => AngularDimensionGeometry.Length(first[n.i], second[n.j]) <= EndpointTolerance)
            .Select(o => (o.i, o.j)).ToArray();
        // No shared endpoint, or two, as with identical segments, is rejected.
        if (contacts.Length != 1)
            throw new DomainException("INVALID_GEOMETRY", "Select two projected lines with one shared native endpoint.");
        var (f, g) = contacts[0];
        var center = first[f]; var e = AngularDimensionGeometry.Difference(first[1 - f], center);
        var d0 = AngularDimensionGeometry.Difference(second[1 - g], center); var auto = AngularDimensionGeometry.Turn(e, d0);
        // A sine near zero means the rays are collinear or opposite, leaving no sector to choose.
        if (AngularDimensionGeometry.Length(center, placement) < 0.001 ||
            !double.IsFinite(auto) || Math.Abs(Math.Sin(auto)) < 1e-5)
            throw new DomainException("INVALID_GEOMETRY", "Select two non-collinear projected rays and place the dimension away from their vertex.");
        if (AngularDimensionGeometry.InSector(center, e, placement, auto)) return new(f, g, false, auto);
        // Complementary sector measured from the second ray; auto = π/2 gives 3π/2.
        var reverse = 2 * Math.PI - auto;
        if (AngularDimensionGeometry.InSector(center, d0, placement, reverse)) return new(f, g, true, reverse);
        throw new DomainException("INVALID_GEOMETRY", "Place dimline_point strictly inside the desired angular sector.");
    }
}
