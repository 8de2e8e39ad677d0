/*
 * Builds JSON Schema fragments as System.Text.Json JsonObject trees that describe the native
 * sketch tool inputs (constraints, initial geometry, motions to preserve) and outputs (read,
 * created and change results). Small private factories such as Text, Id, Enum, Object, Array,
 * Nullable and Vector each return a new node. The internal builders combine them into larger
 * schemas, and InitialConstraints reuses Constraint. Object seals every object with
 * additionalProperties false, so oneOf branches are told apart by their kind enums and required
 * fields. Nothing is cached: every call builds a fresh tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class NativeSketchSchema385
{
    private static JsonObject Text() => new()
    { ["type"] = "string" };

    /// <summary>
    /// Accepts only a GUID wrapped in braces, with 8-4-4-4-12 hex digits of either case. Because
    /// the pattern is anchored, an unbraced GUID or one with extra characters fails.
    /// </summary>
    private static JsonObject Id() => new()
    { ["type"] = "string", ["pattern"] = @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$" };

    /// <summary>
    /// Builds a new JsonValue for each entry, because a JsonNode can belong to only one parent.
    /// Shared nodes would throw when they are attached a second time.
    /// </summary>
    private static JsonObject Enum(params string[] values) => new()
    { ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()) };

    /// <summary>
    /// Every object schema rejects properties it does not list. Required names come from the params
    /// list, so a call without them gives an empty required array.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) => new()
    { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = fields, ["required"] = new JsonArray(required.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()) };

    /// <summary>
    /// minimum defaults to 0, so Array(x) allows an empty array, while Array(Text(), 1) needs at
    /// least one entry.
    /// </summary>
    private static JsonObject Array(JsonObject value, int minimum = 0) => new()
    { ["type"] = "array", ["minItems"] = minimum, ["items"] = value };

    /// <summary>
    /// Nullability is written as anyOf the given schema or type null. This keeps a pattern or enum
    /// on the non-null side intact.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new()
    { ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" }) };

    private static JsonObject Any() => new()
    { ["type"] = "object", ["additionalProperties"] = true };

    /// <summary>
    /// A point is exactly three numbers, each within plus or minus 1,000,000 inclusive.
    /// </summary>
    private static JsonObject Vector() => new()
    {
        ["type"] = "array",
        ["minItems"] = 3,
        ["maxItems"] = 3,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1000000.0, ["maximum"] = 1000000.0 }
    };

    internal static JsonObject RequireVerified() => new()
    {
        ["type"] = "boolean",
        ["description"] = "Set true for automatic selection. The entire group requires proven independence for each new driving condition. A geometric relation already proved redundant can be omitted."
    };

    /// <summary>
    /// Each motion entry must give all four fields and at least one object id. The schema itself
    /// puts no bound on dx or dy.
    /// </summary>
    internal static JsonObject PreserveMotion() => new()
    {
        ["type"] = "array",
        ["description"] = "Optional in-plane translations that must remain possible. Give a name, the moving members and their nonzero direction. Use drawing handles, retained sketch member IDs or initial geometry keys according to the operation. Unlisted members stay still during this specified motion.",
        ["items"] = Object(new()
        {
            ["name"] = Text(),
            ["object_ids"] = Array(Text(), 1),
            ["dx"] = new JsonObject { ["type"] = "number" },
            ["dy"] = new JsonObject { ["type"] = "number" }
        }, "name", "object_ids", "dx", "dy")
    };

    // "fix" is a native Fix condition: it has no point selector, so an unrelated
    // start/end/center pair cannot be serialized beside it.
    internal static JsonObject Constraint(bool nativeIds = true)
    {
        // The smooth branch is built first so its point selectors can be narrowed afterwards.
        // Branch offers start/end/center, and the next two lines replace both with start/end only.
        var c = Branch(new[] { "smooth" }, second: true, firstPoint: true, secondPoint: true);
        c["properties"]!["first_point"] = Enum("start", "end");
        c["properties"]!["second_point"] = Enum("start", "end");
        c["description"] = "Retained native Smooth at explicit start/end endpoints of at least one open Spline and an adjacent curve. Initially match endpoint positions and tangent continuation. Keep constraints independent. Drive supported shape changes through the existing native sketch controls; use current returned IDs/fresh control tokens and verify the rebuilt curve/profile/body. No G2 or universal deformation guarantee.";
        // The kind lists of the nine branches do not overlap, so a constraint matches at most one
        // branch by kind and must then carry exactly that branch's fields. For example, a
        // coincident entry needs second, first_point and second_point; adding value fails because
        // extra properties are rejected.
        return new() { ["oneOf"] = new JsonArray(
            Branch(new[] { "horizontal", "vertical", "fix" }),
            Branch(new[] { "parallel", "perpendicular", "collinear", "tangent", "equal", "concentric" }, second: true),
            Branch(new[] { "symmetric" }, second: true, third: true),
            Branch(new[] { "coincident" }, second: true, firstPoint: true, secondPoint: true),
            c,
            Branch(new[] { "fix_point" }, firstPoint: true),
            Branch(new[] { "radius", "diameter", "length" }, value: true),
            Branch(new[] { "distance", "distance_x", "distance_y" }, second: true, firstPoint: true, secondPoint: true, value: true),
            Branch(new[] { "angle" }, second: true, value: true)) };

        // With nativeIds set, operands must be braced GUIDs. Otherwise any string of 1 to 64
        // characters is allowed, the same length range as geometry keys.
        JsonObject OperandId() => nativeIds
            ? Id()
            : new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 };

        // kind and first are always required. Each flag adds one field and marks it required, so a
        // branch never has optional fields.
        JsonObject Branch(string[] kinds, bool second = false,
            bool firstPoint = false, bool secondPoint = false, bool value = false, bool third = false)
        {
            var fields = new JsonObject
            {
                ["kind"] = Enum(kinds), ["first"] = OperandId()
            };
            var required = new List<string> { "kind", "first" };
            if (second) { fields["second"] = OperandId(); required.Add("second"); }
            if (firstPoint) { fields["first_point"] = Enum("start", "end", "center"); required.Add("first_point"); }
            if (secondPoint) { fields["second_point"] = Enum("start", "end", "center"); required.Add("second_point"); }
            // The description is set on the node OperandId has just returned, so no other branch's
            // third field is changed.
            if (third) { fields["third"] = OperandId(); fields["third"]!["description"] = "Actual separate native Line member used as the symmetry axis."; required.Add("third"); }
            if (value)
            {
                // The value must be strictly positive. For angle it must also stay below π
                // radians, so both 0 and π are rejected, while π/2 ≈ 1.5708 passes.
                fields["value"] = new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0.0 };
                // The cap applies only when the kind list is exactly the single entry angle. A
                // list holding angle among other kinds would not get it.
                if (kinds.Length == 1 && kinds[0] == "angle")
                    fields["value"]!["exclusiveMaximum"] = System.Math.PI;
                required.Add("value");
            }
            return Object(fields, required.ToArray());
        }
    }

    /// <summary>
    /// The geometry array needs at least one member. Each branch fixes its kind and point count: a
    /// line has 2 points, a circle has 1 point plus a radius, an arc has 3 points. Since extra
    /// properties are rejected, an arc that carries a radius matches no branch.
    /// </summary>
    internal static JsonObject Geometry() => Array(new JsonObject
    {
        // One discriminated branch per supportable member; no all-fields member shape.
        ["oneOf"] = new JsonArray(Object(new JsonObject
        {
            ["key"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["kind"] = Enum("line"),
            ["points"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Vector() }
        }, "key", "kind", "points"), Object(new JsonObject
        {
            ["key"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["kind"] = Enum("circle"),
            ["points"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = Vector() },
            ["radius"] = new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0.0, ["maximum"] = 1000000.0 }
        }, "key", "kind", "points", "radius"), Object(new JsonObject
        {
            ["key"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["kind"] = Enum("arc"),
            ["points"] = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Vector(), ["description"] = "Ordered actual native Arc start, through and end WCS points in the explicit sketch plane; three distinct noncollinear points. Radius follows those points; no radius field. Clockwise and counterclockwise arcs are supported." }
        }, "key", "kind", "points"), NativeSketchCurveSchema445.Spline(), NativeSketchCurveSchema445.Ellipse()) }, 1);

    // Exact authored first/second/third operands: own native member keys, or later-created
    // same-sketch projection GUIDs declared in reference_ids. Branches stay concrete so
    // selector/value affinity is schema-visible and no all-values member shape.
    internal static JsonObject InitialConstraints(bool allowReferenceIds = false)
    {
        // Reuses Constraint with free-form operand strings that line up with geometry keys.
        // minItems 0 means an empty list is valid. allowReferenceIds changes only the description
        // text, not the structure.
        var schema = Array(Constraint(nativeIds: false), 0);
        schema["description"] = allowReferenceIds
            ? "Initial first/second/third operands are own native_geometry keys or exact braced source GUIDs supplied in reference_ids. A source GUID binds the real newly created same-sketch projection; never invent a projection ID, drawing handle or alias. At least one paired operand must be own geometry; projections remain immutable. fix fixes one complete owned Line/Circle/Arc without point selectors. symmetric relates two Lines or two Circles about a separate actual Line supplied as third. Point selectors use actual start/end/center geometry in the observed native sketch frame; linear controls millimeters and angles radians."
            : "Initial first/second/third operands are own native_geometry keys from this request. fix fixes one complete owned Line/Circle/Arc without point selectors. symmetric relates two Lines or two Circles about a separate actual Line supplied as third. Point selectors use actual start/end/center geometry in the observed native sketch frame; linear controls millimeters and angles radians.";
        return schema;
    }

    /// <summary>
    /// mobility and reference_only are listed but not required, so a read result may leave them
    /// out. unavailable_reason must always be present, even when it is null.
    /// </summary>
    internal static JsonObject Read() => Object(new()
    {
        ["mobility"] = OutputSchemas.Mobility(), ["complete"] = new JsonObject { ["type"] = "boolean" }, ["unavailable_reason"] = Nullable(Text()), ["binding_token"] = Text(),
        ["members"] = Array(Object(new()
        {
            ["member_id"] = Id(), ["object_id"] = Id(), ["native_type"] = Text(), ["segment_index"] = Nullable(new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
            ["geometry"] = Any(), ["independently_owned"] = new JsonObject { ["type"] = "boolean" },
            ["reference_only"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "True for a proved immutable same-sketch native projection operand. At least one relation operand must be independently owned; reference geometry/source are retained, never directly driven or rewritten by the internal solver." },
            ["unavailable_reason"] = Nullable(Text())
        }, "member_id", "object_id", "native_type", "segment_index", "geometry", "independently_owned", "unavailable_reason")),
        ["identity_scope"] = Text(), ["scope"] = Text()
    }, "complete", "unavailable_reason", "binding_token", "members", "identity_scope", "scope");

    /// <summary>
    /// A created entry links a request key to one object id and at least one member id; the outer
    /// list may be empty.
    /// </summary>
    internal static JsonObject Created() => Array(Object(new()
    { ["key"] = Text(), ["object_id"] = Id(), ["member_ids"] = Array(Id(), 1) }, "key", "object_id", "member_ids"), 0);

    internal static JsonObject Changes()
    {
        // second_element_id, variable_id and value must be present but may be null.
        // third_element_id is neither nullable nor required here.
        var c = Object(new()
        {
            ["sketch_id"] = Id(), ["constraint_id"] = Id(), ["kind"] = Text(), ["first_element_id"] = Id(),
            ["second_element_id"] = Nullable(Id()), ["third_element_id"] = Id(), ["variable_id"] = Nullable(Id()),
            ["value"] = Nullable(new JsonObject { ["type"] = "number" })
        }, "sketch_id", "constraint_id", "kind", "first_element_id", "second_element_id", "variable_id", "value");
        // When kind equals symmetric, third_element_id becomes required; other kinds may leave it
        // out. The condition looks only at kind, which the base object already requires.
        c["allOf"] = new JsonArray(new JsonObject
        {
            ["if"] = new JsonObject { ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = "symmetric" } } },
            ["then"] = new JsonObject { ["required"] = new JsonArray { (JsonNode)"third_element_id" } }
        });
        // The list of changes may be empty, because Array defaults minItems to 0.
        return Array(c);
    }
}
