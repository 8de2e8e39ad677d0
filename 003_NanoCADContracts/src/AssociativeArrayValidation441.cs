/*
 * Turns a JSON request to create or edit a native associative polar or path array into a typed
 * edit record, throwing an INVALID_ARGUMENT DomainException that carries the request path at the
 * first problem found. Parse reads the create-or-edit mode and the polar-or-path kind from the
 * operation name. It then rejects fields outside a per-operation allow-list and checks the
 * handles, the count and, for edits, the array token. Local helpers read numbers, booleans and 2D
 * points from the same input and share the create flag, so creation makes fields mandatory that
 * edits may omit. Handles recognizes the four record kinds Parse returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Validates native associative polar and path array create/edit requests.</summary>
public static class AssociativeArrayValidation441
{
    public static bool Handles(EditSpec edit) => edit is CreateAssociativePolarArray441 or SetAssociativePolarArray441 or CreateAssociativePathArray441 or SetAssociativePathArray441;
    public static EditSpec Parse(JsonElement input, string path, string[] handles, string operation)
    {
        // The create flag is computed before the operation name is validated, and Flag closes over
        // it, so every boolean field becomes mandatory on creation.
        var create = operation.StartsWith("create_", StringComparison.Ordinal);
        DomainException Bad(string message) => new("INVALID_ARGUMENT", message, false, new { path });
        double? Number(string field, bool positive, bool required)
        {
            if (!input.TryGetProperty(field, out var value))
            {
                if (required) throw Bad(field + " is required.");
                return null;
            }
            // Rejects strings, NaN and infinities, and, when positive is set, zero or negatives;
            // for example radius 0 fails while start_angle_degrees -90 passes.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || positive && number <= 0) throw Bad(field + " must be a finite " + (positive ? "positive " : "") + "number.");
            return number;
        }
        bool? Flag(string field)
        {
            if (!input.TryGetProperty(field, out var value))
            {
                if (create) throw Bad(field + " is required.");
                return null;
            }
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Bad(field + " must be boolean.");
            return value.GetBoolean();
        }
        Point2 Point(string field)
        {
            // Points are always required: a missing field, a length other than two, a non-number
            // or any coordinate beyond ±1e6 fails, so [0, 1000001] is rejected.
            if (!input.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2 || value.EnumerateArray().Any(static v => v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var c) || !double.IsFinite(c) || Math.Abs(c) > 1e6)) throw Bad(field + " requires explicit WCSXY drawing-millimeter coordinates.");
            return new Point2(value[0].GetDouble(), value[1].GetDouble());
        }
        var polar = operation.EndsWith("polar_array", StringComparison.Ordinal);
        if (operation is not ("create_associative_polar_array" or "set_associative_polar_array" or "create_associative_path_array" or "set_associative_path_array")) throw Bad("Choose an actual supported native associative-array operation.");
        // Edits take array_token in place of base_point, polar edits may only change step and
        // rotation, and both path create and path edit share path_handle, item_spacing and
        // align_items.
        string[] allowed = [.. (create ? new[] { "operation", "handles", "base_point", "count" } : new[] { "operation", "handles", "array_token", "count" }).Concat(polar ? create ? new[] { "center", "radius", "start_angle_degrees", "angle_step_degrees", "rotate_items" } : new[] { "angle_step_degrees", "rotate_items" } : new[] { "path_handle", "item_spacing", "align_items" })];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The set catches a field repeated in the JSON object, which TryGetProperty alone would
        // not report.
        foreach (var property in input.EnumerateObject())
            if (!seen.Add(property.Name) || !allowed.Contains(property.Name)) throw Bad("Unknown or duplicate array field: " + property.Name + ".");
        // Creation needs at least one source handle, while an edit needs exactly one, the array
        // root.
        if (handles.Length == 0 || !create && handles.Length != 1) throw Bad("Choose source geometry for creation, or exactly one retained native array root for editing.");
        int? count = null;
        if (input.TryGetProperty("count", out var countValue))
        {
            // TryGetInt32 fails on fractions and on values beyond Int32, so 3.5 and 3000000000 are
            // both rejected; the count includes the seed item.
            if (countValue.ValueKind != JsonValueKind.Number || !countValue.TryGetInt32(out var parsed) || parsed < 1) throw Bad("count must be a positive native Int32 including the seed; no artificial count ceiling.");
            count = parsed;
        }
        else if (create) throw Bad("count is required and includes the seed.");
        var token = "";
        if (!create)
        {
            // The token must be exactly 64 hex digits and is stored upper-cased, so lower- and
            // upper-case spellings give the same token.
            if (!input.TryGetProperty("array_token", out var tokenValue) || tokenValue.ValueKind != JsonValueKind.String || tokenValue.GetString() is not { Length: 64 } raw || !raw.All(Uri.IsHexDigit)) throw Bad("Read the actual native array's current array_token.");
            token = raw.ToUpperInvariant();
        }
        if (polar)
        {
            var step = Number("angle_step_degrees", false, create);
            // Comparing null with 0 is false, so an omitted step on an edit passes this check.
            if (step == 0) throw Bad("Use a nonzero signed angle step in degrees; negative means clockwise.");
            var rotate = Flag("rotate_items");
            // On creation Number and Flag have already thrown for any missing field, so these
            // .Value reads never see null.
            if (create) return new CreateAssociativePolarArray441(handles, Point("base_point"), Point("center"), Number("radius", true, true)!.Value, Number("start_angle_degrees", false, true)!.Value, count!.Value, step!.Value, rotate!.Value);
            // An edit carrying only handles and token would change nothing, so it is refused.
            if (count is null && step is null && rotate is null) throw Bad("Supply at least one count, angle_step_degrees or rotate_items change.");
            return new SetAssociativePolarArray441(handles, token, count, step, rotate);
        }
        var spacing = Number("item_spacing", true, create);
        var align = Flag("align_items");
        string? pathHandle = null;
        if (input.TryGetProperty("path_handle", out var pathValue))
        {
            if (pathValue.ValueKind != JsonValueKind.String) throw Bad("Supply an explicit actual native path_handle string; omit it to keep the current path.");
            pathHandle = Validation.NormalizeHandle(pathValue.GetString());
            // The comparison ignores case, so the path cannot be one of the sources or the edited
            // root under a different spelling.
            if (handles.Contains(pathHandle, StringComparer.OrdinalIgnoreCase)) throw Bad("The path must be separate from acquired sources or the selected array root.");
        }
        // A null pathHandle is an error on creation but means keep the current path on an edit.
        if (create) return new CreateAssociativePathArray441(handles, Point("base_point"), pathHandle ?? throw Bad("Supply the exact live native path_handle."), count!.Value, spacing!.Value, align!.Value);
        if (count is null && spacing is null && align is null && pathHandle is null) throw Bad("Supply at least one count, item_spacing, align_items or explicit path_handle change.");
        return new SetAssociativePathArray441(handles, token, count, spacing, align, pathHandle);
    }
}
