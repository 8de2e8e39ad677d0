/*
 * Validates JSON requests that bind, rebind or detach a dimension's defining points to source
 * geometry, and declares the records that carry those edits and their results. Parse checks one
 * edit item, using Shape and Text for strict field checks and ParseBindings for the two
 * role/source/snap bindings. Batch then checks that association edits are not mixed with other
 * edits and that each targets a distinct dimension. CheckSourceRemovals rejects edits that would
 * delete a source handle in a given retained set. Every rejection is a DomainException carrying an
 * error code, and argument errors also carry the JSON path.
 */
namespace NanoCAD.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Per-dimension result of an association edit, pairing the dimension with its association token
/// and handle, its bound source handles and any warnings.
/// </summary>
public sealed record DimensionAssociationChange385(
    int operation_index,
    EntityRef dimension_ref,
    string association_token,
    string association_handle,
    string[] source_handles,
    string[] warnings);

public sealed record DimensionAssociationOutput385(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    DimensionAssociationChange385[] dimension_association_changes);

public static class DimensionAssociationValidation385
{
    public static readonly string[] Actions =
    [
        "associate_dimension",
        "update_dimension_association",
        "detach_dimension_association"
    ];
    public static readonly string[] Roles = ["xline1", "xline2", "center", "chord", "far_chord"];
    public static readonly string[] Snaps =
    [
        "start", "end", "midpoint", "center",
        "quadrant_x_positive", "quadrant_y_positive",
        "quadrant_x_negative", "quadrant_y_negative"
    ];

    /// <summary>
    /// Every argument error shares the INVALID_ARGUMENT code and carries the offending JSON path,
    /// such as items[0].bindings[1].snap, as detail.
    /// </summary>
    private static DomainException Bad(string path, string message) => new(
        "INVALID_ARGUMENT",
        message,
        false,
        new { path });

    /// <summary>
    /// Requires an object whose field set is exactly the listed fields: no extras, no repeats, none
    /// missing.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Bad(path, "Expected an object.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // The set catches a name repeated within the object, which TryGetProperty alone would
            // not reveal.
            if (!names.Add(property.Name) || Array.IndexOf(fields, property.Name) < 0)
                throw Bad($"{path}.{property.Name}", "Unknown or duplicate field.");
        }
        foreach (var field in fields)
        {
            if (!value.TryGetProperty(field, out _))
                throw Bad($"{path}.{field}", "Required field.");
        }
    }

    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String)
            throw Bad(path, "Expected a string.");
        return value.GetString()!;
    }

    /// <summary>
    /// Returns exactly two bindings. Roles and snaps must come from the published lists, and source
    /// handles are normalized before they are stored.
    /// </summary>
    public static DimensionSourcePoint385[] ParseBindings(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2)
            throw Bad(path, "Supply the two actual defining-point roles of an aligned, rotated, radial or diametric dimension.");
        var bindings = value.EnumerateArray().Select((item, index) =>
        {
            var item_path = $"{path}[{index}]";
            Shape(item, item_path, "role", "source_handle", "snap");
            var role = Text(item.GetProperty("role"), $"{item_path}.role");
            var snap = Text(item.GetProperty("snap"), $"{item_path}.snap");
            if (Array.IndexOf(Roles, role) < 0 || Array.IndexOf(Snaps, snap) < 0)
                throw Bad(item_path, "Use a published native defining-point role and supported ordinary source snap.");
            return new DimensionSourcePoint385(
                role,
                Validation.NormalizeHandle(Text(item.GetProperty("source_handle"), $"{item_path}.source_handle")),
                snap);
        }).ToArray();
        // Two bindings that both use "xline1" pass the per-item checks but collapse to one
        // distinct role here, so the call throws.
        if (bindings.Select(item => item.Role).Distinct(StringComparer.Ordinal).Count() != 2)
            throw Bad(path, "Defining-point roles must be distinct.");
        return bindings;
    }

    public static DimensionAssociationEdit385 Parse(
        JsonElement item,
        string path,
        string[] handles,
        string action)
    {
        // associate_dimension always requires bindings and update_dimension_association accepts
        // them if present. Any other action, such as detach, treats a bindings field as unknown,
        // so Shape rejects it.
        var with_bindings = action == "associate_dimension" ||
                            (action == "update_dimension_association" && item.TryGetProperty("bindings", out _));
        Shape(item, path, with_bindings
            ? ["operation", "handles", "association_token", "bindings"]
            : ["operation", "handles", "association_token"]);
        if (handles.Length != 1)
            throw Bad($"{path}.handles", "Address one current dimension per association edit.");
        var token = Text(item.GetProperty("association_token"), $"{path}.association_token");
        // The token must be exactly 64 hex characters in either case. It is upper-cased on return,
        // so "ab…" and "AB…" produce the same stored token.
        if (token.Length != 64 || token.Any(value => !Uri.IsHexDigit(value)))
            throw Bad($"{path}.association_token", "Read the current geometry.association.association_token.");
        return new(
            action,
            handles,
            token.ToUpperInvariant(),
            with_bindings ? ParseBindings(item.GetProperty("bindings"), $"{path}.bindings") : null);
    }

    public static void Batch(IReadOnlyCollection<EditSpec> edits)
    {
        // Batches without association edits are left alone. Otherwise every edit must be an
        // association edit, and the distinct handle count must equal the edit count, so two edits
        // naming the same dimension give 1 ≠ 2 and throw.
        if (!edits.Any(edit => edit is DimensionAssociationEdit385)) return;
        if (edits.Any(edit => edit is not DimensionAssociationEdit385) ||
            edits.SelectMany(edit => edit.Handles)
                 .Distinct(StringComparer.Ordinal)
                 .Count() != edits.Count)
        {
            throw new DomainException(
                "INVALID_OPERATION_ORDER",
                "Use a dedicated association batch with distinct dimension targets; source geometry is retained.");
        }
    }

    // Source-removing routes must not compete with dimensions referencing
    // those retained sources in the same all-or-nothing edit.
    public static void CheckSourceRemovals(
        IEnumerable<EditSpec> edits,
        IReadOnlySet<string> retainedSources)
    {
        foreach (var edit in edits)
        {
            // Erase and trim edits always count as removing their handles; contour finishing,
            // contour assembly and explode count only when their erase or replace option is set.
            var removes = edit is EraseSpec or TrimCurveSpec ||
                          (edit is NativeContourFinishingSpec342 contour && contour.EraseSource) ||
                          (edit is ContourAssemblySpec assembly && assembly.EraseSources) ||
                          (edit is NativeExplode386 explode && explode.SourceMode == "replace");
            if (!removes) continue;
            // The first handle found in the retained set aborts the check, and the error names the
            // operation and that handle.
            foreach (var handle in edit.Handles)
            {
                if (retainedSources.Contains(handle))
                    throw new DomainException(
                        "INVALID_OPERATION_ORDER",
                        "This edit would remove a source required by a dimension on the edited contour.",
                        false,
                        new { operation = edit.Operation, source_handle = handle });
            }
        }
    }
}

// Native defining-point dimension creation.
public sealed record DimensionSpec(
    string Kind,
    Point2 First,
    Point2 Second,
    Point2 DimLinePoint,
    double Rotation,
    double LeaderLength,
    string? DimensionStyle,
    string? TextOverride,
    string? LayerName,
    DimensionSourcePoint385[]? Associations = null)
    : EntitySpec("Dimension", LayerName), IDimensionCreation;
