/*
 * Turns the raw JSON describing one paper-space dimension's projected association into a Snapshot,
 * and compares two snapshots to report whether the dimension's stored anchors changed. Read
 * accepts only complete stored anchors on a single healthy view with one source body and a
 * paper-space measurement; any other shape throws a DomainException coded
 * PROJECTED_DIMENSION_ASSOCIATION_UNAVAILABLE. Read also sets nominal-length and scale-factor
 * statuses on a ParameterDimensionReading. A snapshot taken before an edit later calls Compare
 * with the snapshot read afterwards, or with null when that read failed.
 */
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelParameterDimensionBinding
{
    internal static DomainException Unavailable(string handle, string reason) => new(
        "PROJECTED_DIMENSION_ASSOCIATION_UNAVAILABLE",
        $"Dimension {handle}: {reason}");

    /// <summary>
    /// The tolerance is the larger of 1e-7 absolute and 1e-9 relative, so for expected 50 it is
    /// 1e-7 and for expected 1e6 it is 1e-3; a non-finite value or a non-positive expected length
    /// never matches.
    /// </summary>
    internal static bool NominalMatches(double nominal, double expected) =>
        double.IsFinite(nominal)
        && double.IsFinite(expected)
        && expected > 0
        && Math.Abs(nominal - expected) <= Math.Max(1e-7, Math.Abs(expected) * 1e-9);

    internal static Snapshot Read(string handle, string layoutHandle, JsonElement raw)
    {
        var links = raw.GetProperty("links");
        if (!raw.GetProperty("links_complete").GetBoolean()
            || !raw.GetProperty("stored_anchor_parameters_available").GetBoolean()
            || links.GetArrayLength() != 1)
        {
            throw Unavailable(handle, "Expected complete local stored anchors on one projection view.");
        }

        var link = links[0];
        var sources = link.GetProperty("source_mc_ids");
        if (!link.GetProperty("healthy").GetBoolean() || sources.GetArrayLength() != 1)
            throw Unavailable(handle, "Expected a healthy view with one identified source body.");

        var measurement = raw.GetProperty("measurement");
        if (measurement.ValueKind != JsonValueKind.Object
            || !measurement.TryGetProperty("sheet_unit", out var sheetUnit)
            || sheetUnit.GetString() != "drawing_units")
        {
            throw Unavailable(handle, "A paper-space length measurement is unavailable.");
        }

        // Returns null when the property is missing, is not a JSON number, or is NaN or infinite,
        // so later checks only need to test for null and sign.
        double? optional(string name) => measurement.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
            && double.IsFinite(number)
                ? number
                : null;
        var sheet = optional("sheet_geometry");
        var expected = optional("physical_length_from_projection");
        var scale = optional("view_scale_denominator");
        var nativeNominal = optional("native_nominal_length");
        var nativeFactor = optional("native_measurement_factor");
        // Anything other than a JSON true or false gives null, and the nominal status below then
        // treats the value as not valid.
        bool? nativeValid = measurement.TryGetProperty("native_value_is_valid", out var validMarker)
            && validMarker.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? validMarker.GetBoolean()
                : null;
        // A null value fails the `is > 0` pattern, so all three values must be present and
        // positive.
        var scaleValid = expected is > 0 && scale is > 0 && sheet is > 0;
        // The status is unavailable unless the scale is valid, a native nominal exists and the
        // native value is marked exactly true; otherwise NominalMatches decides between match and
        // mismatch.
        var nominalStatus = !scaleValid || nativeNominal is null || nativeValid != true
            ? "unavailable"
            : NominalMatches(nativeNominal.Value, expected.Value) ? "match" : "mismatch";
        // The factor must equal the scale denominator exactly, so 2.0 against 2.0 is a match but
        // 2.0000001 is a mismatch; scale cannot be null here because scaleValid checked it.
        var factorStatus = scaleValid && nativeFactor is not null
            ? nativeFactor.Value == scale!.Value ? "match" : "mismatch"
            : "unavailable";
        var viewRef = link.GetProperty("view_ref");
        var viewHandle = viewRef.GetProperty("handle").GetString();
        var viewId = link.GetProperty("view_mc_id").GetString();
        // A reason is reported only when the sheet length is missing and the JSON supplies one.
        var reason = sheet is not null || !measurement.TryGetProperty("unavailable_reason", out var reasonElement)
            ? null
            : reasonElement.GetString();
        var reading = new ParameterDimensionReading(
            layoutHandle,
            viewHandle,
            link.GetProperty("source_refs")[0].GetProperty("handle").GetString(),
            sheet,
            reason,
            expected,
            scale,
            nativeFactor,
            nativeNominal,
            nativeValid,
            nominalStatus,
            factorStatus,
            measurement.GetProperty("text_mode").GetString());
        // Null anchors are dropped, and source ids are upper-cased so that later anchor equality
        // does not depend on letter case.
        var anchors = raw.GetProperty("anchors").EnumerateArray()
            .Where(a => !a.GetProperty("is_null").GetBoolean())
            .Select(a => new Anchor(
                a.GetProperty("slot").GetInt32(),
                a.GetProperty("source_mc_id").GetString()!.ToUpperInvariant(),
                a.GetProperty("gs_marker").GetInt32(),
                a.GetProperty("parameter").ValueKind == JsonValueKind.Number
                    ? a.GetProperty("parameter").GetDouble()
                    : null,
                a.GetProperty("data").GetString()!))
            .ToArray();
        // An empty anchor list is rejected as well as one where any anchor comes from a source
        // other than the view; this comparison ignores case because viewId itself is not
        // upper-cased.
        if (anchors.Length == 0 || anchors.Any(anchor =>
                !string.Equals(anchor.Source, viewId, StringComparison.OrdinalIgnoreCase)))
        {
            throw Unavailable(handle, "Expected stored anchors from the selected view.");
        }

        return new Snapshot(
            handle,
            layoutHandle,
            viewHandle!,
            raw.GetProperty("dimension_mc_id").GetString()!,
            viewId!,
            sources[0].GetString()!,
            anchors,
            reading);
    }

    /// <summary>
    /// Record equality compares every field, including an exact comparison of Parameter, and
    /// SameLinks relies on it.
    /// </summary>
    internal sealed record Anchor(int Slot, string Source, int Marker, double? Parameter, string Data);
    internal sealed record Snapshot(
        string DimensionHandle,
        string LayoutHandle,
        string ViewHandle,
        string DimensionId,
        string ViewId,
        string BodyId,
        Anchor[] Anchors,
        ParameterDimensionReading Reading)
    {
        /// <summary>
        /// A missing current read is reported as unavailable with the caller's code, or
        /// OBSERVATION_UNAVAILABLE by default. Any anchor without a parameter on either side also
        /// gives unavailable. Only when both sides have all parameters are the links compared.
        /// </summary>
        internal ParameterDimensionObservation Compare(Snapshot? current, string? unavailableCode = null) =>
            current is null
                ? new ParameterDimensionObservation(DimensionHandle, "unavailable", Reading, null,
                    unavailableCode ?? "OBSERVATION_UNAVAILABLE")
                : Anchors.Any(a => a.Parameter is null) || current.Anchors.Any(a => a.Parameter is null)
                    ? new ParameterDimensionObservation(DimensionHandle, "unavailable", Reading, current.Reading,
                        "ANCHOR_PARAMETER_UNAVAILABLE")
                    : new ParameterDimensionObservation(DimensionHandle,
                        SameLinks(current) ? "same_stored_anchors" : "stored_anchors_changed",
                        Reading, current.Reading, null);

        /// <summary>
        /// The dimension handle itself is not compared. Anchors are compared in order, so the same
        /// anchors in a different order count as changed.
        /// </summary>
        private bool SameLinks(Snapshot other) =>
            LayoutHandle == other.LayoutHandle && ViewHandle == other.ViewHandle
            && DimensionId == other.DimensionId && ViewId == other.ViewId && BodyId == other.BodyId
            && Anchors.SequenceEqual(other.Anchors);
    }
}
