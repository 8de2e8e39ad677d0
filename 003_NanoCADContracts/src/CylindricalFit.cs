/*
 * Tests the axial and radial fit of a shaft in a bore, and tests whether a set of arcs covers a
 * full circle.
 */
namespace NanoCAD.Contracts;

public sealed record CylindricalFit(
    double axial_overlap,
    double axial_gap,
    double? minimum_radial_clearance,
    string fit_status)
{
    public static CylindricalFit Measure(
        double shaftStart, double shaftEnd,
        double boreStart, double boreEnd,
        double shaftRadius, double boreRadius,
        double offset, double tolerance)
    {
        double[] numbers = [shaftStart, shaftEnd, boreStart, boreEnd, shaftRadius, boreRadius, offset, tolerance];
        // NaN or infinite inputs, reversed or empty bands, non-positive radii and negative offset
        // or tolerance all throw before any measurement.
        if (!numbers.All(double.IsFinite) || shaftStart >= shaftEnd || boreStart >= boreEnd
            || shaftRadius <= 0d || boreRadius <= 0d || offset < 0d || tolerance < 0d)
            throw new DomainException("INVALID_GEOMETRY",
                "Cylindrical fit requires finite ordered bands, positive radii and a nonnegative offset and tolerance.", false);
        // The axial overlap of the two bands is signed; a negative value is the gap. For example,
        // shaft 0..4 and bore 5..20 give 4 - 5 = -1.
        double overlap = Math.Min(shaftEnd, boreEnd) - Math.Max(shaftStart, boreStart);
        // With overlap -1 and tolerance 0.1, the result is overlap 0, gap 1, status
        // axially_separated; an overlap within ±tolerance is reported as end contact.
        if (overlap <= tolerance)
            return new(Math.Max(0d, overlap), Math.Max(0d, -overlap), null,
                overlap < -tolerance ? "axially_separated" : "end_contact_within_tolerance");
        // Once the axis offset reaches the bore radius, no radial clearance is computed.
        if (offset >= boreRadius)
            return new(overlap, 0d, null, "shaft_axis_outside_bore");
        // For bore radius 5, shaft radius 4.9 and offset 0.05, clearance is 0.05. With tolerance
        // 0.01 that reports "clearance".
        double clearance = boreRadius - shaftRadius - offset;
        return new(overlap, 0d, clearance, clearance > tolerance ? "clearance"
            : clearance < -tolerance ? "interference" : "contact_within_tolerance");
    }

    /// <summary>True when one or more oriented spans cover the complete circular rim modulo tolerance.</summary>
    public static bool CoversRim(IEnumerable<(double Start, double SweepRadians)> spans, double angularTolerance)
    {
        var normalized = new List<(double Start, double End)>();
        foreach (var (start, sweep) in spans)
        {
            if (!double.IsFinite(start) || !double.IsFinite(sweep) || sweep == 0d || Math.Abs(sweep) > Math.Tau + angularTolerance)
                return false;
            // Spans are reoriented to start at their lower angle and wrapped into [0, τ). For
            // example, start -π/2 with sweep π becomes first 3π/2 and last 5π/2.
            double first = (sweep < 0d ? start + sweep : start) % Math.Tau;
            if (first < 0d) first += Math.Tau;
            double last = first + Math.Abs(sweep);
            normalized.Add((first, Math.Min(last, Math.Tau)));
            // A span running past τ is split at zero, so that example yields (3π/2, τ) and (0,
            // π/2).
            if (last > Math.Tau) normalized.Add((0d, last - Math.Tau));
        }
        double reached = 0d;
        foreach (var range in normalized.OrderBy(static item => item.Start))
        {
            // Coverage is swept upward from 0 in order of start angle, and any gap wider than the
            // tolerance fails at once.
            if (range.Start - reached > angularTolerance) return false;
            reached = Math.Max(reached, range.End);
        }
        // An empty span list never covers the rim.
        return normalized.Count == 0 ? false : Math.Abs(reached - Math.Tau) <= angularTolerance;
    }
}
