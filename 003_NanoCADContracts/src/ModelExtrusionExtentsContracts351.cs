/*
 * Validates a JSON request that revises a native extrusion into a two-sided "different" or
 * "symmetric" distance extent, and turns it into a ModelExtrusionExtentsSpec351. Selects tells
 * callers whether an item belongs here, Parse checks its shape, IDs, token and numbers in a fixed
 * order, and Batch rejects any batch that mixes this spec with other edits. Every failure is an
 * INVALID_ARGUMENT DomainException carrying the JSON path of the faulty field. The two records
 * give the shape of the per-operation result and of the whole operation output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;
/// <summary>
/// Result for one revised extrusion: the source and body references, the checked IDs, the extents
/// read back, and the variable IDs that were changed, created, retained or not observed.
/// </summary>
public sealed record ModelExtrusionExtentsChange351(
    int operation_index, EntityRef source, EntityRef body_ref,
    string body_mc_id, string feature_id, string profile_id,
    string parent_sketch_id, string mc_document_id, string last_item_id,
    bool source_representation_replaced,
    ModelExtrusionExtentsRead351 extents,
    string[] changed_variable_ids, string[] downstream_variable_ids,
    string[] created_variable_ids, string[] retained_downstream_ids,
    string[] unobserved_geometry_ids,
    ModelExtrusionOwnedMetadataChange357 owned_metadata_change);
/// <summary>
/// Operation output: status, whether it was replayed, the modified, erased and created entities,
/// copy mappings, undo history, and one change record per revised extrusion.
/// </summary>
public sealed record ModelExtrusionExtentsOutput351(
    string operation_id, string status, bool replayed,
    EntityRef[] modified, EntityRef[] erased, EntityRef[] created,
    CopyMapping[] copies, string undo_history,
    ModelExtrusionExtentsChange351[] model_extrusion_extents);
public static class ModelExtrusionExtentsValidation351
{
    /// <summary>
    /// Only builds the exception; callers throw it, so a ternary or expression body can use it.
    /// </summary>
    static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", message, false, new { path });
    /// <summary>
    /// Rejects a missing key and any non-string value, including null, and names the path as
    /// "path.key".
    /// </summary>
    static string Text(JsonElement item, string key, string path) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : throw Invalid(path + "." + key, "Expected a string.");
    static string Id(JsonElement item, string key, string path)
    {
        // Accepts only the braced "B" GUID form and rejects the all-zero GUID; the result is
        // braced and upper-cased, so "{ab…}" comes back as "{AB…}".
        if (!Guid.TryParseExact(Text(item, key, path), "B", out var id) || id == Guid.Empty)
            throw Invalid(path + "." + key, "Read the current native ID.");
        return id.ToString("B").ToUpperInvariant();
    }
    /// <summary>
    /// Only checks that field names are allowed and not repeated; it does not require any of them
    /// to be present.
    /// </summary>
    static void Shape(JsonElement item, string path, string[] fields)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw Invalid(path, "Expected an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in item.EnumerateObject())
            if (!fields.Contains(property.Name) || !seen.Add(property.Name))
                throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
    }
    /// <summary>
    /// Lets a dispatcher route an item here before Parse runs; items with a one-sided direction or
    /// no definition object return false.
    /// </summary>
    public static bool Selects(JsonElement item) =>
        item.TryGetProperty("definition", out var definition) && definition.ValueKind == JsonValueKind.Object
        && definition.TryGetProperty("direction", out var direction) && direction.ValueKind == JsonValueKind.String
        && direction.GetString() is "different" or "symmetric";
    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, new[]{"operation","handles","feature_id","expected_profile_id",
            "expected_sketch_id","expected_extent_token","expected_last_item_id","definition"});
        // Exactly one handle is required, so an empty list or two parts both fail here.
        if (handles.Length != 1) throw Invalid(path, "Select one current native part.");
        var token = Text(item, "expected_extent_token", path);
        // The token must be exactly 64 hex digits in either case; it is upper-cased when the spec
        // is built.
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c)))
            throw Invalid(path, "Read the current extrusion_extent_ids extent_token.");
        if (!item.TryGetProperty("definition", out var definition))
            throw Invalid(path, "definition is required.");
        var at = path + ".definition";
        // Bounds are inclusive, so with a minimum of .001 a distance of 0.001 passes and 0.0005
        // fails; NaN, infinity and non-numbers all fail.
        double Number(string key, double min, double max)
        {
            if (!definition.TryGetProperty(key, out var part) || part.ValueKind != JsonValueKind.Number
                || !part.TryGetDouble(out var value) || !double.IsFinite(value)
                || value < min || value > max)
                throw Invalid(at + "." + key, "Finite value outside the supported drawing range.");
            return value;
        }
        Shape(definition, at, new[]{"extent","direction","native_distance","taper_angle",
            "native_distance2","taper_angle2","replace_driver_formulas","extent2"});
        const double radians = 1.5707953267948966;
        var direction = Text(definition, "direction", at);
        if (direction is not ("different" or "symmetric"))
            throw Invalid(at, "Use native different or symmetric direction.");
        if (Text(definition, "extent", at) != "distance")
            throw Invalid(at, "This branch selects native Dist extent; existing one-sided termination remains available.");
        var distance = Number("native_distance", .001, 1e6);
        var taper = Number("taper_angle", -radians, radians);
        double? secondary = null, secondaryTaper = null;
        // When extent2 is absent it defaults to "distance", so a symmetric spec always carries
        // "distance".
        var extent2 = definition.TryGetProperty("extent2", out _)
            ? Text(definition, "extent2", at) : "distance";
        if (direction == "different")
        {
            if (extent2 is not ("distance" or "through_all"))
                throw Invalid(at + ".extent2", "Use distance or through_all on the negative side; terminal-face conversion is separate.");
            // With "distance" a second length is required; with through_all, giving one is an
            // error, so secondary stays null.
            if (extent2 == "distance") secondary = Number("native_distance2", .001, 1e6);
            else if (definition.TryGetProperty("native_distance2", out _))
                throw Invalid(at + ".native_distance2", "ThroughAll has no requested finite secondary length.");
            // The second taper is required for both negative-side extents.
            secondaryTaper = Number("taper_angle2", -radians, radians);
        }
        else if (definition.TryGetProperty("extent2", out _)
                 || definition.TryGetProperty("native_distance2", out _)
                 || definition.TryGetProperty("taper_angle2", out _))
            throw Invalid(at, "Native Symmetric uses one retained length/taper parameter; secondary values are not independent inputs.");
        // Optional flag that defaults to false; a string such as "true" is rejected.
        var replace = false;
        if (definition.TryGetProperty("replace_driver_formulas", out var flag))
        {
            if (flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid(at, "replace_driver_formulas must be boolean.");
            replace = flag.GetBoolean();
        }
        // The ID arguments are checked left to right, so a bad feature_id is reported before the
        // profile, sketch and last-item IDs.
        return new ModelExtrusionExtentsSpec351(handles, Id(item, "feature_id", path),
            Id(item, "expected_profile_id", path), Id(item, "expected_sketch_id", path),
            token.ToUpperInvariant(), Id(item, "expected_last_item_id", path), direction,
            distance, taper, secondary, secondaryTaper, replace, extent2);
    }
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A lone spec passes, and batches without this spec are not affected.
        if (edits.Any(edit => edit is ModelExtrusionExtentsSpec351) && edits.Count != 1)
            throw Invalid("$.operations", "A native two-sided extrusion revision must be the sole operation; refresh resulting body refs.");
    }
}
