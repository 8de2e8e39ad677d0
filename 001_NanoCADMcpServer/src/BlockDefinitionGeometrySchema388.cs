/*
 * Builds JSON Schema documents, as System.Text.Json nodes, for a block-definition geometry edit:
 * Input describes the request, and Read describes the inspection result for a definition's
 * members. Small factory methods create each fragment anew, and Object assembles closed objects
 * whose listed fields are all required. Geometry yields a oneOf over six curve shapes told apart
 * by a constant type field. Read asks for it in reading mode, so Strip removes every minimum and
 * maximum and reported values are not held to the edit ranges, while Input keeps them.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Every helper returns a new node on each call because a System.Text.Json node can belong to only
/// one parent; attaching one instance in two places would throw on the second attach.
/// </summary>
internal static class BlockDefinitionGeometrySchema388
{
    private static JsonObject Text()
    {
        return new JsonObject { ["type"] = "string" };
    }

    /// <summary>
    /// Accepts 1 to 16 hex digits in either case; the length keywords give the same limit the
    /// pattern already enforces.
    /// </summary>
    private static JsonObject Handle()
    {
        return new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
            ["minLength"] = 1,
            ["maxLength"] = 16
        };
    }

    /// <summary>
    /// A tuple of exactly three numbers: prefixItems bounds x and y to ±1e9 and pins z to ±1e-9,
    /// and items false forbids any entry past the third. So [1, 2, 0.5] fails on z and [1, 2, 0, 4]
    /// fails on length.
    /// </summary>
    private static JsonObject Point()
    {
        return new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["prefixItems"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "number",
                    ["minimum"] = -1e9,
                    ["maximum"] = 1e9
                },
                new JsonObject
                {
                    ["type"] = "number",
                    ["minimum"] = -1e9,
                    ["maximum"] = 1e9
                },
                new JsonObject
                {
                    ["type"] = "number",
                    ["minimum"] = -0.000000001,
                    ["maximum"] = 0.000000001
                }
            },
            ["items"] = false,
            ["description"] =
                "Definition-local XY coordinates [x,y,0], before every insertion transform; third coordinate is zero within native 1e-9 tolerance."
        };
    }

    /// <summary>
    /// Produces a closed object: additionalProperties is false and every name passed is listed in
    /// required, in the given order. Optional fields cannot be expressed here, and callers that
    /// need extra keywords, such as Input's description, add them to the result.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach ((string name, JsonObject schema) in fields)
        {
            properties[name] = schema;
            required.Add(name);
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    /// <summary>
    /// Bounds are inclusive, as JSON Schema minimum and maximum are.
    /// </summary>
    private static JsonObject Number(double low, double high)
    {
        return new JsonObject { ["type"] = "number", ["minimum"] = low, ["maximum"] = high };
    }

    /// <summary>
    /// oneOf requires exactly one alternative to match, and the const on type makes the six
    /// mutually exclusive. A Circle payload with an extra start key fails every branch, because
    /// each branch forbids additional properties.
    /// </summary>
    private static JsonObject Geometry(bool reading = false)
    {
        // Polyline vertices need at least two entries; bulge and widths are only range-checked
        // here.
        JsonObject vertices = new()
        {
            ["type"] = "array",
            ["minItems"] = 2,
            ["items"] = Object(("position", Point()), ("bulge", Number(-1000000, 1000000)),
                ("start_width", Number(0, 1000000)), ("end_width", Number(0, 1000000)))
        };
        // Arc sweep stays 1e-9 inside (0, 2π), so a full 2π turn cannot be an Arc, whereas Ellipse
        // sweep_parameter admits exactly 2π. Spline knots are only checked for at least four
        // entries in [0, 1]. The count rule of control count plus degree plus one (4 controls at
        // degree 3 give 8 knots) appears only in the description text. The same holds for weights,
        // which has no length limit and may be empty.
        JsonArray alternatives =
        [
            Object(("type", new JsonObject { ["const"] = "Line" }), ("start", Point()), ("end", Point())),
            Object(("type", new JsonObject { ["const"] = "Circle" }), ("center", Point()),
                ("radius", Number(0.000000001, 1000000000))),
            Object(("type", new JsonObject { ["const"] = "Arc" }), ("center", Point()),
                ("radius", Number(0.000000001, 1000000000)), ("start_angle", Number(-2 * Math.PI, 2 * Math.PI)),
                ("sweep_angle", Number(0.000000001, 2 * Math.PI - 0.000000001))),
            Object(("type", new JsonObject { ["const"] = "Polyline" }), ("closed", new JsonObject { ["type"] = "boolean" }),
                ("vertices", vertices)),
            Object(("type", new JsonObject { ["const"] = "Ellipse" }), ("center", Point()),
                ("major_axis", Point()), ("radius_ratio", Number(0.01, 1)),
                ("start_parameter", Number(0, 2 * Math.PI)), ("sweep_parameter", Number(0.000001, 2 * Math.PI))),
            Object(("type", new JsonObject { ["const"] = "Spline" }), ("degree",
                    new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 5 }),
                ("closed", new JsonObject { ["type"] = "boolean" }), ("control_points",
                    new JsonObject { ["type"] = "array", ["minItems"] = 2, ["items"] = Point() }),
                ("knots", new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 4,
                    ["items"] = Number(0, 1),
                    ["description"] =
                        "Complete clamped knot vector, control count+degree+1; endpoints repeated degree+1 times at 0 and 1. Internal multiplicity <= degree. Distinct knots separated by at least 1e-6."
                }),
                ("weights", new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = Number(0.01, 100),
                    ["description"] =
                        "Empty for nonrational, otherwise one weight per control. Closed clamped curves repeat their first control at the end."
                }))
        ];
        // Reading mode strips numeric ranges from the whole oneOf. Inspection output such as an
        // imported spline weight of 200 or a z of 0.5 therefore still validates against the read
        // schema.
        if (reading)
        {
            Strip(alternatives);
        }

        return new JsonObject { ["oneOf"] = alternatives };
    }

    /// <summary>
    /// The request schema for set_block_definition_geometry, converted to a JsonElement for
    /// callers. The token pattern admits only uppercase hex, unlike Handle, so a lowercase token is
    /// rejected.
    /// </summary>
    internal static JsonElement Input()
    {
        var schema = Object(
            ("operation", new JsonObject
                { ["type"] = "string", ["const"] = "set_block_definition_geometry" }),
            ("definition_handle", Handle()),
            ("expected_definition_token", new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-F]{64}$"
            }),
            ("members", new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = Object(("handle", Handle()), ("geometry", Geometry()))
            }));
        // Object has no parameter for a description, so it is set on the finished node before
        // serialization.
        schema["description"] =
            "Edit existing direct native Line/Circle/Arc/Polyline/Ellipse/Spline members of one ordinary local static shared block definition. Read inspect_block by definition handle or an insertion: definition_editing supplies the current definition_token and member IDs. Coordinates are local XY [x,y,0] parent_definition coordinates, before every insertion transform, in a Millimeters drawing and a Unitless/Millimeters definition; preserve native +Z normal and zero thickness. Selected and related definitions are ordinary observed XY2D graphs: Line/Circle/Arc/Ellipse/Polyline/Spline, literal Text/MText/AttributeDefinition and local static nested BlockReference/MInsert. Native model/3D/custom/Field-bearing members in those actual definitions require their owning route; a ModelSpace-only scan does not establish nested independence. Changes affect all actual existing Model/Paper/nested insertions; their placement and literal attribute definitions/values remain. Complete geometry replacement preserves the exact native entity type and handle. Polyline vertices/bulges/widths and closed state are explicit; Spline replacement retains the established editable clamped source scope and uses complete clamped NURBS grammar, not a fit-data edit. Wider fit/periodic sources remain observable and retain their data as unselected members. Existing inspection can report an imported NURBS definition outside that replacement grammar. Native members, definition and attributes are never recreated, reassigned or synchronized. Use member handles from that exact definition, each once, and one operation in a separate request. Source curves with Fields, native constraints/model references or persistent associations need their owning edit route; dynamic/xref/foreign/annotative affected insertions and Field-bearing attributes are protected. Selected member and affected insertion layers must be writable for native graphics notification. Result changes.children lists edited members and actual insertions marked for redraw; refresh inspect_block. Cached bounding boxes/private evaluated graphics are not a geometry oracle, and unselected owned private payloads are not exhaustively observed. Inspect one useful shared-symbol view. Undo/rollback is not guaranteed.";
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// The result schema for reading a definition. reference is the caller's schema for an entity
    /// reference, used for the definition, for each member and for each entry of references.
    /// </summary>
    internal static JsonObject Read(JsonObject reference)
    {
        // Round-trips reference through its JSON text to get a detached deep copy per use.
        // Attaching the caller's node directly would fail once it has a parent, and the three uses
        // need three copies.
        JsonObject Ref()
        {
            return JsonNode.Parse(reference.ToJsonString())!.AsObject();
        }

        // Built in reading mode, so member geometry carries no numeric bounds; it is attached only
        // once, inside member.
        JsonObject geometry = Geometry(true);
        JsonObject member = Object(
            ("ref", Ref()),
            ("geometry", geometry),
            ("eligible", new JsonObject { ["type"] = "boolean" }),
            ("unavailable_reason", new JsonObject
                { ["anyOf"] = new JsonArray { Text(), new JsonObject { ["type"] = "null" } } }));

        // definition_token and unavailable_reason allow null, so a definition that cannot be
        // edited still yields a valid result while can_edit stays required.
        return Object(
            ("definition_ref", Ref()),
            ("definition_name", Text()),
            ("coordinate_system", new JsonObject { ["const"] = "parent_definition" }),
            ("definition_token", new JsonObject
            {
                ["anyOf"] = new JsonArray
                {
                    new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
                    new JsonObject { ["type"] = "null" }
                }
            }),
            ("can_edit", new JsonObject { ["type"] = "boolean" }),
            ("unavailable_reason", new JsonObject
                { ["anyOf"] = new JsonArray { Text(), new JsonObject { ["type"] = "null" } } }),
            ("members", new JsonObject
                { ["type"] = "array", ["items"] = member }),
            ("references", new JsonObject
                { ["type"] = "array", ["items"] = Ref() }));
    }

    /// <summary>
    /// Recursively deletes minimum and maximum from every object in the tree, in place; all other
    /// keywords, such as minItems, pattern and const, survive. Non-container values, including the
    /// false under items and null children, fall through both type tests and are left alone.
    /// </summary>
    internal static void Strip(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            obj.Remove("minimum");
            obj.Remove("maximum");
            // The two removals happen before the children are listed, so the removed bounds are
            // never visited.
            foreach (JsonNode child in obj.Select(p => p.Value).ToArray())
            {
                Strip(child);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (JsonNode? child in array)
            {
                Strip(child!);
            }
        }
    }
}
