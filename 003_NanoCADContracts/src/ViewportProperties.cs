/*
 * Declares the viewport property record and static validators for layout and viewport metadata.
 * The validators reject missing or oversized text, invalid Unicode, non-finite numbers, wrong
 * coordinate counts and references from another bridge instance or document. Most failures throw
 * DomainException with OBJECT_READ_FAILED. Viewport validation checks identities, coordinates and
 * the clip boundary, then walks the frozen layers and finally bounds the serialized payload size.
 * An optional callback runs before, between and after these steps, and any exception it throws
 * stops validation.
 */
namespace NanoCAD.Contracts;
using System.Text.Json;
public sealed record ViewportProperties(
    EntityRef layout,
    int number,
    double[] center,
    double width,
    double height,
    double[] view_center,
    double[] view_target,
    double[] view_direction,
    double view_height,
    double twist_angle,
    bool is_on,
    bool is_locked,
    bool is_perspective,
    double custom_scale,
    int standard_scale_native_value,
    double lens_length,
    bool front_clip_on,
    bool back_clip_on,
    bool front_clip_at_eye,
    double front_clip_distance,
    double back_clip_distance,
    bool non_rect_clip_on,
    StructureDependency clip_boundary,
    StructureDependency[] frozen_layers);
public static class LayoutMetadata
{
    /// <summary>
    /// The limit is measured in UTF-16 code units through string.Length, not UTF-8 bytes, so a
    /// 4096-char string passes and 4097 fails.
    /// </summary>
    public const int MaxText = 4096;
    /// <summary>
    /// These are the only reasons accepted for an "unavailable" dependency.
    /// </summary>
    public static readonly string[] Reasons = {"invalid_id", "erased", "wrong_type", "wrong_owner", "read_failed"};
    /// <summary>
    /// With no BOM and throwOnInvalid set to true, unpaired surrogates throw
    /// EncoderFallbackException instead of being replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Fail always throws, so callers use value! after it without a null path.
    /// </summary>
    private static void Fail(string text) => throw new DomainException(
        "OBJECT_READ_FAILED",
        text,
        false);
    public static string Text(string? value)
    {
        if (value is null) throw new DomainException(
            "OBJECT_READ_FAILED",
            "Missing layout/viewport metadata text.",
            false);
        if (value.Length > MaxText) throw new DomainException(
            "ENTITY_TOO_LARGE",
            "Layout/viewport text exceeds 4096 UTF-16 units; no truncation.",
            false);
        // The byte count is discarded; the call only probes encodability, and the original string
        // is returned untouched.
        try { StrictUtf8.GetByteCount(value); }
        catch (System.Text.EncoderFallbackException) { Fail("Invalid layout/viewport Unicode."); }
        return value;
    }
    public static double Number(double value)
    {
        // Rejects NaN and both infinities.
        if (!double.IsFinite(value)) Fail("Non-finite layout/viewport metadata.");
        return value;
    }
    private static void Point(double[]? value, int count)
    {
        // Null arrays and wrong lengths both fail, and each coordinate must also be finite.
        if (value is null || value.Length != count) Fail("Invalid layout/viewport coordinate count.");
        foreach (var coordinate in value!) Number(coordinate);
    }
    public static void Identity(EntityRef? value, EntityRef? owner = null)
    {
        // Both lifetime ids must parse as hyphenated "D"-format GUIDs and be non-empty.
        if (value is null
            || !System.Guid.TryParseExact(value.bridge_instance_id, "D", out var instance)
            || instance == System.Guid.Empty
            || !System.Guid.TryParseExact(value.document_id, "D", out var document)
            || document == System.Guid.Empty)
            Fail("Invalid structure reference lifetime.");
        try
        {
            // The handle must already be in normalized form, and an exception from NormalizeHandle
            // is reported the same way.
            if (value!.handle is null || Validation.NormalizeHandle(value.handle) != value.handle)
                Fail("Invalid structure handle.");
        }
        catch (DomainException) { Fail("Invalid structure handle."); }
        // The ids are compared as raw strings, so GUID text differing only in letter case counts
        // as foreign.
        if (owner is not null && (value.bridge_instance_id != owner.bridge_instance_id
            || value.document_id != owner.document_id))
            Fail("Foreign structure reference lifetime.");
    }
    public static int FrozenCount(int count)
    {
        if (count < 0) Fail("Negative frozen layer count.");
        return count;
    }
    public static void Dependency(EntityRef? owner,
        StructureDependency? value,
        string kind)
    {
        if (value is null || value.target_kind != kind)
            Fail("Invalid viewport dependency type.");
        // In the "resolved" state the dependency needs a valid identity in the owner's lifetime,
        // valid label text and no reason.
        if (value!.state == "resolved")
        {
            Identity(value.@ref, owner);
            Text(value.label);
            if (value.reason is not null) Fail("Resolved dependency has a failure reason.");
        }
        else if (value.state is "null" or "unavailable")
        {
            // "null" forbids ref, label and reason, while "unavailable" forbids ref and label but
            // needs a listed reason, e.g. "erased" passes and a null reason fails.
            if (value.@ref is not null || value.label is not null
                || (value.state == "null" ? value.reason is not null
                    : value.reason is null || !System.MemoryExtensions.Contains(Reasons, value.reason)))
                Fail("Unresolved dependency claims an identity or invalid reason.");
        }
        else Fail("Unknown viewport dependency state.");
    }
    public static LayoutProperties Validate(EntityRef? owner, LayoutProperties? value)
    {
        // The owner is checked on its own first, then used as the lifetime that nested references
        // must match.
        Identity(owner);
        Identity(value!.block_record, owner);
        Point(value.limits_min, 2); Point(value.limits_max, 2);
        var plot = value.plot ?? throw new DomainException(
            "OBJECT_READ_FAILED", "Missing plot metadata.", false);
        // Any null plot name fails through Text.
        foreach (var text in new[] { plot.configuration_name, plot.canonical_media_name,
            plot.style_sheet, plot.settings_name, plot.view_name }) Text(text);
        foreach (var point in new[] { plot.paper_size, plot.origin, plot.paper_margins_min,
            plot.paper_margins_max, plot.window_min, plot.window_max }) Point(point, 2);
        Number(plot.standard_scale); Number(plot.custom_scale_numerator);
        Number(plot.custom_scale_denominator);
        return value;
    }
    public static ViewportProperties Validate(EntityRef? owner,
        ViewportProperties? value,
        System.Action? check = null)
    {
        // The callback's exceptions propagate, so it can cancel validation at any of its three
        // call sites.
        check?.Invoke();
        Identity(owner);
        Identity(value!.layout, owner);
        foreach (var point in new[] { value.center, value.view_target, value.view_direction })
            Point(point, 3);
        Point(value.view_center, 2);
        foreach (var number in new[] { value.width, value.height, value.view_height,
            value.twist_angle, value.custom_scale, value.lens_length,
            value.front_clip_distance, value.back_clip_distance }) Number(number);
        Dependency(owner, value.clip_boundary, "entity");
        if (value.frozen_layers is null) Fail("Missing viewport frozen layer list.");
        FrozenCount(value.frozen_layers.Length);
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var layer in value.frozen_layers)
        {
            check?.Invoke();
            Dependency(owner, layer, "layer");
            // Frozen layers may not be "null". Only resolved entries carry a ref, so duplicates
            // are detected by ordinal handle, while "unavailable" entries are never deduplicated.
            if (layer.state == "null" || layer.@ref is not null && !seen.Add(layer.@ref.handle))
                Fail("Null or repeated frozen layer.");
        }
        // Fail before transmission when the actual UTF-8 property payload of an
        // in-range frozen-layer graph is too large. Never pre-truncate entries.
        if (JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length
            > 237568)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED",
                "Viewport metadata exceeds the actual serialized payload budget; no frozen-layer entries were truncated.",
                false);
        // This runs once more after the costly serialization step.
        check?.Invoke();
        return value;
    }
}
