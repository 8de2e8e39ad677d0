using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// One canonical retained shape in a complete 2D retention certificate. A driven member is not a
/// source delta; it must have recomputed to exactly the requested radius after solving.
/// </summary>
public sealed record DrawingRetainedShape366(string key, JsonElement geometry, bool driven);

/// <summary>
/// Shape validation for set-radius on a concentric circle that is a programmatic source or one
/// material contour/boundary of an actual dimensional part.
/// </summary>
public static class DrawingRetainedCircleEdit366
{
    public static bool Verify(
        DrawingRetainedShape366[] before, DrawingRetainedShape366[] after, double radius,
        Func<JsonElement, JsonElement, bool> same, Action cancel, out string reason)
    {
        reason = "retained_shape_inventory_changed";
        // A non-finite, zero or negative requested radius fails before any shape is read, so the
        // reason stays the inventory default.
        if (!double.IsFinite(radius) || radius <= 0) return false;
        // The caller must bind complete before/offered/after capabilities and mapping rows elsewhere.
        // Repeat the one sketch-local invariant it is able to make: all keys are unique in both
        // the before certificate and the post-write certificate, and the member counts match.
        if (before.Select(s => s.key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != before.Length
            || after.Select(s => s.key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != after.Length) return false;
        var afterByKey = after.ToDictionary(s => s.key, StringComparer.OrdinalIgnoreCase);
        // Strips only the top-level "radius" member so the comparator sees centre, plane and every
        // other field; nested radius members are kept.
        JsonElement WithoutRadius(JsonElement value) => Wire.Element(value.EnumerateObject()
            .Where(p => p.Name != "radius").ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal));
        // Keys are unique on both sides, so equal counts plus every before key found in after
        // means the two sets match exactly; an extra after key fails here.
        if (afterByKey.Count != before.Length) return false;
        var drivenObserved = false;
        foreach (var old in before) {
            // Runs once per shape so a long certificate can be abandoned between members.
            cancel();
            // An absent or extra key is a topology/certificate failure for this capability row; no
            // neighboring item, edge id, scale, translation, or derived geometry is healed.
            if (!afterByKey.TryGetValue(old.key, out var next) || old.driven != next.driven) return false;
            // Undriven shapes must compare equal in full, radius included.
            if (!old.driven) {
                // Equality is the comparator supplied by the caller. Geometry must not be
                // translated/scaled/healed to satisfy this check.
                if (!same(old.geometry, next.geometry)) { reason = "unrequested_shape_changed: " + old.key; return false; }
                continue;
            }
            // A driven contour/offset must already be owned and recomputed as an exact circle with
            // the requested finite positive radius. It must not be offset, translated, scaled, or
            // healed by this tool before or after the source sketch is re-solved.
            if (old.geometry.ValueKind != JsonValueKind.Object
                    || next.geometry.ValueKind != JsonValueKind.Object
                    || !old.geometry.TryGetProperty("radius", out var oldRadius)
                    || !next.geometry.TryGetProperty("radius", out var observedRadius)
                    || oldRadius.ValueKind != JsonValueKind.Number || observedRadius.ValueKind != JsonValueKind.Number
                    || !double.IsFinite(oldRadius.GetDouble()) || oldRadius.GetDouble() <= 0
                    || !double.IsFinite(observedRadius.GetDouble())
                    || !DrawingProfileGeometry.Near(observedRadius.GetDouble(), radius)) {
                // The old radius must itself be a finite positive number; the observed one only
                // needs to be finite and near the request.
                reason = "requested_source_or_contour_radius_not_observed: " + old.key;
                return false;
            }
            // Center, plane, construction flag, and all unrequested members remain owned. Only the
            // radius scalar of the actual dimensional member may change under this tool.
            if (!same(WithoutRadius(old.geometry), WithoutRadius(next.geometry))) {
                reason = "radius_edit_changed_center_plane_or_unrequested_geometry: " + old.key;
                return false;
            }
            // At least one driven member must pass, otherwise an edit with no driven shape reports
            // failure.
            drivenObserved = true;
        }
        // On success the reason text is replaced; every earlier exit keeps its own reason.
        reason = drivenObserved
            ? "actual_source_projection_and_selected_contour_radii_observed; peers_retained"
            : "no_proved_driven_shape";
        return drivenObserved;
    }
}
