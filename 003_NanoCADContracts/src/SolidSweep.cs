/*
 * Declares a swept solid spec whose path record holds both line and arc fields, and checks ruled
 * circular lofts: Mass sums frustum slices into volume and centroid, while VerifySurface rejects
 * empty or nonfinite sampled faces.
 */
namespace NanoCAD.Contracts;

public sealed record SolidSweepPath(
    string Kind,
    Point3 Start,
    Point3 End,
    Point3 Center,
    double Radius,
    double StartAngle,
    double SweepAngle);

public sealed record SweptSolidSpec(
    double Radius,
    SolidSweepPath Path,
    string LayerName) : EntitySpec("Solid3d", LayerName);

public static class RuledLoftGeometry
{
    public static (double Volume, Point3 Centroid) Mass(CircularLoftSection[] sections)
    {
        double volume = 0d, cx = 0d, cy = 0d, cz = 0d;
        // Moments are taken relative to the first section's center and added back at the end,
        // keeping terms small far from the origin.
        var anchor = sections[0].Center;
        for (var i = 1; i < sections.Length; i++)
        {
            var lower = sections[i - 1];
            var upper = sections[i];
            var r0 = lower.Radius; var r1 = upper.Radius;
            // Each consecutive pair is a frustum, V = πh(r0²+r0r1+r1²)/3, with signed h from the Z
            // gap.
            var q = (r0 * r0) + (r0 * r1) + (r1 * r1);
            var sliceVolume = Math.PI * (upper.Center.Z - lower.Center.Z) * q / 3d;
            // Centroid's fraction of slice height: equal radii give 6/12 = 0.5, r1 = 0 gives 1/4.
            var localZ = (((r0 * r0) + (2d * r0 * r1) + (3d * r1 * r1)) /
                (4d * q));
            volume += sliceVolume;
            cx += sliceVolume * (lower.Center.X - anchor.X + ((upper.Center.X - lower.Center.X) * localZ));
            cy += sliceVolume * (lower.Center.Y - anchor.Y + ((upper.Center.Y - lower.Center.Y) * localZ));
            cz += sliceVolume * (lower.Center.Z - anchor.Z + ((upper.Center.Z - lower.Center.Z) * localZ));
        }
        // A single section or zero or negative net height ends here; an empty array fails at
        // sections[0].
        if (!double.IsFinite(volume) || volume <= 0d)
            throw new DomainException("INVALID_GEOMETRY", "Invalid ruled loft mass bounds.", false);
        return (volume, new Point3(anchor.X + (cx / volume), anchor.Y + (cy / volume), anchor.Z + (cz / volume)));
    }

    public static void VerifySurface(CircularLoftSection[] sections, IReadOnlyList<Point3[]> faces)
    {
        if (faces.Count < 1)
            throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Native loft surface inventory is empty.", false);
        foreach (var face in faces)
            if (face.Length < 25 || face.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
                throw new DomainException("INVALID_GEOMETRY", "Native loft has nonfinite sampled surface geometry.", false);
        SerializedCapacity357.Check(faces, 8388608L);
    }
}
