/*
 * Checks and parses a JSON request that changes one dynamic block property, and builds the result
 * expected from that change. Parse checks the exact field set through Shape, normalizes the single
 * handle and checks the 64-hex token and the index. It then hands the value to ParseValue, which
 * rebuilds it as a fresh element for its declared native type. Batch requires such an edit to be
 * the only operation in its request. SameValue compares parsed values exactly, the two Retained
 * methods strip fields from snapshot copies, and ProjectedResult uses the parsed spec to build a
 * committed ModifiedEntities record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

/// <summary>
/// Validation for the single-representation editor's current mutator.
/// </summary>
public static class DynamicBlockPropertiesValidation
{
    public const string Operation = "set_dynamic_block_property";
    /// <summary>
    /// ProjectedResult copies this text unchanged into every DynamicBlockPropertyChange it builds.
    /// </summary>
    public const string ComparisonScope = "before_selector_and_immediate_native_wrapper_witness; fresh_inventory_ordinal_comparison_is_not_persistent_identity";

    public static bool Handles(string? operation) => operation == Operation;

    /// <summary>
    /// Each validation failure uses code INVALID_ARGUMENT, puts the JSON path in front of the
    /// message and also carries the path as a separate member.
    /// </summary>
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message, false, new { path });

    /// <summary>
    /// Shape rejects names that are not listed and names that repeat, but it does not require any
    /// field. Presence is checked later by Required, so a missing field and an extra field fail
    /// with different messages.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        // Ordinal comparison makes names case-sensitive, so "Type" is rejected where "type" is
        // expected. A second "type" fails at the point where Add returns false.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || !fields.Contains(property.Name, StringComparer.Ordinal)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
    }

    private static JsonElement Required(JsonElement value, string field, string path)
        => value.TryGetProperty(field, out var result) ? result : throw Invalid(path + "." + field, "Required field is missing.");

    private static string Text(JsonElement value, string field, string path)
        => Required(value, field, path) is { ValueKind: JsonValueKind.String } item ? ReadString(item, path + "." + field) : throw Invalid(path + "." + field, "Expected string.");

    private static string ReadString(JsonElement value, string path)
    {
        // GetString throws InvalidOperationException for text it cannot decode, and this catch
        // turns that into the same INVALID_ARGUMENT shape as the other checks.
        try { return value.GetString()!; }
        catch (InvalidOperationException) { throw Invalid(path, "Invalid Unicode string."); }
    }

    private static double Number(JsonElement value, string path)
    {
        // JSON strings such as "1.5" are rejected even when they contain a number, because the
        // element must be a JSON number. The finite check also rejects any result that is not
        // finite.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result))
            throw Invalid(path, "Expected a finite native numeric value; no unit conversion is performed.");
        // Negative zero compares equal to zero, so "-0.0" comes back as positive 0 and each zero
        // is stored the same way.
        return result != 0d ? result : 0d;
    }

    public static DynamicBlockPropertyValue ParseValue(JsonElement input, string path)
    {
        // Both "type" and "value" are needed, and no other field is allowed.
        Shape(input, path, "type", "value");
        var type = Text(input, "type", path);
        var raw = Required(input, "value", path);
        JsonElement value;
        // The type name is matched exactly and case-sensitively, so "Double" reaches the default
        // case.
        switch (type)
        {
            case "double":
                value = Wire.Element(Number(raw, path + ".value"));
                break;
            case "int16":
                // TryGetInt16 fails for values outside the Int16 range or with a fraction, so
                // 40000 and 1.5 are both rejected rather than clamped or rounded.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt16(out var int16)) throw Invalid(path + ".value", "Expected an exact Int16 native value.");
                value = Wire.Element(int16);
                break;
            case "int32":
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt32(out var int32)) throw Invalid(path + ".value", "Expected an exact Int32 native value.");
                value = Wire.Element(int32);
                break;
            case "string":
                if (raw.ValueKind != JsonValueKind.String) throw Invalid(path + ".value", "Expected the exact native string.");
                value = Wire.Element(ReadString(raw, path + ".value"));
                break;
            case "point2d":
            case "point3d":
                var dimensions = type == "point2d" ? 2 : 3;
                // The array length must match the type exactly, so [1,2] given as point3d fails
                // before any coordinate is read.
                if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() != dimensions) throw Invalid(path + ".value", "Use the exact native parameter point dimension, without frame conversion.");
                value = Wire.Element(raw.EnumerateArray()
                    .Select((number, index) => Number(number, path + ".value[" + index.ToString(CultureInfo.InvariantCulture) + "]")).ToArray());
                break;
            default:
                throw Invalid(path + ".type", "Use the observed editable native value type: double, int16, int32, string, point2d or point3d.");
        }
        return new DynamicBlockPropertyValue(type, value);
    }

    public static SetDynamicBlockPropertySpec Parse(JsonElement input, string path)
    {
        // All six fields may appear, and the Text and Required calls below make each one
        // mandatory.
        Shape(input, path, "operation", "handles", "expected_properties_token", "property_index", "property_name", "value");
        if (Text(input, "operation", path) != Operation) throw Invalid(path + ".operation", "Select set_dynamic_block_property.");
        var handles = Required(input, "handles", path);
        // The handle list must hold exactly one string, so both an empty list and a list of two
        // handles are rejected.
        if (handles.ValueKind != JsonValueKind.Array || handles.GetArrayLength() != 1 || handles[0].ValueKind != JsonValueKind.String)
            throw Invalid(path + ".handles", "Select one actual existing dynamic BlockReference.");
        var handle = ReadString(handles[0], path + ".handles[0]");
        // A normalization failure is raised again under the element's path, keeping the original
        // message.
        try { handle = Validation.NormalizeHandle(handle); }
        catch (DomainException error) { throw Invalid(path + ".handles[0]", error.Error.message); }
        var token = Text(input, "expected_properties_token", path);
        // Uri.IsHexDigit accepts both cases, and the token is uppercased below, so tokens that
        // differ only in case are stored the same way.
        if (token.Length != 64 || token.Any(character => !Uri.IsHexDigit(character)))
            throw Invalid(path + ".expected_properties_token", "Use the current complete property inventory's SHA-256 token.");
        var indexValue = Required(input, "property_index", path);
        // Only the lower bound is checked here. ProjectedResult indexes before.properties
        // directly, so callers must keep the index within that inventory.
        if (indexValue.ValueKind != JsonValueKind.Number || !indexValue.TryGetInt32(out var index) || index < 0)
            throw Invalid(path + ".property_index", "Use the observed zero-based current snapshot index.");
        return new SetDynamicBlockPropertySpec(handle, token.ToUpperInvariant(), index, Text(input, "property_name", path),
            ParseValue(Required(input, "value", path), path + ".value"));
    }

    public static void Batch(IReadOnlyList<EditSpec> operations)
    {
        // A list with no property edit passes untouched, while a property edit mixed with other
        // operations, or two property edits, is rejected.
        if (operations!.Any(item => item is SetDynamicBlockPropertySpec) &&
            (operations.Count != 1 || operations[0] is not SetDynamicBlockPropertySpec))
            throw Invalid("$.operations", "Set one observed property in a separate request, then refresh its native collection before another property change.");
    }

    /// <summary>Compares one admitted value without applying a tolerance or rounding.</summary>
    public static bool SameValue(DynamicBlockPropertyValue first, DynamicBlockPropertyValue second)
    {
        // Different type labels are never equal, so int16 5 and int32 5 compare as different.
        if (first.type != second.type) return false;
        // Each parsed kind is compared by its own typed getter, and point coordinates are compared
        // in order.
        return first.type switch
        {
            "double" => first.value.GetDouble() == second.value.GetDouble(),
            "int16" => first.value.GetInt16() == second.value.GetInt16(),
            "int32" => first.value.GetInt32() == second.value.GetInt32(),
            "string" => string.Equals(first.value.GetString(), second.value.GetString(), StringComparison.Ordinal),
            "point2d" or "point3d" => first.value.GetArrayLength() == second.value.GetArrayLength() &&
                first.value.EnumerateArray().Select(number => number.GetDouble()).SequenceEqual(second.value.EnumerateArray().Select(number => number.GetDouble())),
            _ => first.value.GetRawText() == second.value.GetRawText(),
        };
    }

    /// <summary>Removes visible state that is evaluated by each fresh native wrapper observation.</summary>
    public static JsonElement RetainedAttributeState(JsonElement snapshot)
    {
        // The raw text is parsed again into a separate mutable node, so the caller's snapshot
        // stays unchanged. A snapshot that is not an object makes AsObject throw.
        var value = JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        // Names are removed case-sensitively, and names that are absent are skipped without error.
        foreach (var field in new[] { "position", "alignment", "normal", "Rotation", "Invisible", "IsMirroredInX", "IsMirroredInY" }) value.Remove(field);
        // The nested "visible" is removed only when "display" and "common" are both objects.
        if (value["display"]?["common"] is JsonObject display) display.Remove("visible");
        if (value["multiline"] is JsonObject multiline)
        {
            foreach (var field in new[] { "position", "normal", "direction" }) multiline.Remove(field);
            if (multiline["properties"]?["common"] is JsonObject properties) properties.Remove("visible");
        }
        return Wire.Element(value);
    }

    /// <summary>Removes the only identifier prepared to be allocated by this native operation.</summary>
    public static JsonElement RetainedRootState(JsonElement snapshot)
    {
        // The copy works as in RetainedAttributeState, and only the top-level "attribute_ids" is
        // removed.
        var value = JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        value.Remove("attribute_ids");
        return Wire.Element(value);
    }

    public static ModifiedEntities ProjectedResult(ModifyArguments args, SetDynamicBlockPropertySpec edit,
        DynamicBlockPropertiesInventory before, EntityRef[]? attributes = null)
    {
        // The all-F handle is built in the caller's bridge and document.
        static EntityRef MaximumRef(ModifyArguments args) => new(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
        // The caller must give an index inside before.properties.
        var previousProperty = before.properties[edit.PropertyIndex];
        var projectedProperty = previousProperty with { value = edit.Value };
        // The array is copied, so replacing one entry leaves the inventory passed in unchanged.
        var properties = before.properties.ToArray();
        properties[edit.PropertyIndex] = projectedProperty;
        // The projected inventory keeps every other field of before but points both representation
        // references at the all-F handle.
        var beforeRepresentation = before with
        {
            representation_ref = MaximumRef(args),
            anonymous_representation_ref = MaximumRef(args),
            properties = properties,
        };
        // The requested and native values are both edit.Value, and the old and new attribute
        // orders are both the given attributes, or empty when none are passed.
        var change = new DynamicBlockPropertyChange(0, before.instance_ref, before.dynamic_definition_ref, before.representation_ref,
            MaximumRef(args), edit.PropertyIndex, edit.PropertyName, edit.Value, edit.Value, ComparisonScope,
            new[] { new DynamicBlockObservedPropertyChange(edit.PropertyIndex, edit.PropertyName, previousProperty, projectedProperty, true) },
            Array.Empty<DynamicBlockAttributeChange>(), attributes ?? Array.Empty<EntityRef>(), attributes ?? Array.Empty<EntityRef>(),
            beforeRepresentation);
        // The status is "committed" and only the instance is listed as modified, while the other
        // entity lists and copy mappings stay empty.
        return new ModifiedEntities(args.OperationId, "committed", false, new[] { before.instance_ref }, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(),
            Array.Empty<CopyMapping>(), "not_guaranteed") { dynamic_block_changes = new[] { change } };
    }
}

/// <summary>One property-local change, with only immediately retained attribute relations.</summary>
public sealed record DynamicBlockPropertyChange(int operation_index, EntityRef source,
    EntityRef dynamic_definition, EntityRef previous_representation, EntityRef representation, int property_index, string property_name,
    DynamicBlockPropertyValue requested_value, DynamicBlockPropertyValue native_value, string comparison_scope,
    DynamicBlockObservedPropertyChange[] property_changes, DynamicBlockAttributeChange[] attribute_changes,
    EntityRef[] previous_attribute_order, EntityRef[] attribute_order, DynamicBlockPropertiesInventory inventory);
