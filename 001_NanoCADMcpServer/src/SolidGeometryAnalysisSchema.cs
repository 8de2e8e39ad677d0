/*
 * Widens a shared tool schema with two solid analysis modes. Extend appends the mode names to the
 * input mode enum and adds one conditional rule per mode to allOf. ExtendOutput appends one closed
 * result shape per mode to oneOf. Both change the passed schema in place and expect it to already
 * hold those arrays, so they run after the base schema is built; calling them again on the same
 * schema appends duplicates.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class SolidGeometryAnalysisSchema
{
    /// <summary>Adds the solid analysis modes and their request rules.</summary>
    internal static void Extend(JsonObject schema)
    {
        // The null-forgiving indexers and the cast throw if properties.mode.enum is missing or is
        // not an array, and nothing is checked first.
        JsonArray modes = (JsonArray)schema["properties"]!["mode"]!["enum"]!;
        foreach (string mode in SolidGeometryAnalysisValidation.Modes)
        {
            modes.Add(mode);
        }

        JsonArray rules = (JsonArray)schema["allOf"]!;
        // Containment needs a point, exactly one handle and no workplane. In JSON Schema,
        // properties inside if passes when mode is absent, so these then constraints also reach a
        // request that omits mode.
        rules.Add(JsonNode.Parse("""
{"if":{"properties":{"mode":{"const":"solid_containment"}}},
 "then":{"description":"Classify a WCS point against one top-level Solid3d. Native bounds can prove exclusion. Points within the bounds need whole-body B-rep classification, which can be unavailable on the host.","required":["point"],"properties":{"handles":{"minItems":1,"maxItems":1}},"not":{"required":["workplane"]}}}
""")!);
        // Interference takes exactly two handles and rejects both point and workplane, so one
        // request can't carry the inputs of both modes.
        rules.Add(JsonNode.Parse("""
{"if":{"properties":{"mode":{"const":"solid_interference"}}},
 "then":{"description":"Check two top-level Solid3d bodies for material interference using detached copies. Clearance and touching are outside this measurement.","properties":{"handles":{"minItems":2,"maxItems":2}},
         "allOf":[{"not":{"required":["point"]}},{"not":{"required":["workplane"]}}]}}
""")!);
    }

    /// <summary>Declares each mode's complete output shape.</summary>
    internal static void ExtendOutput(JsonObject schema)
    {
        // Each helper returns a fresh node on every call. A System.Text.Json node can have only
        // one parent, so reusing one instance in two places would throw.
        static JsonObject Text() => new() { ["type"] = "string" };
        static JsonObject Flag() => new() { ["type"] = "boolean" };
        static JsonObject Const(string value) => new() { ["type"] = "string", ["const"] = value };
        static JsonObject Nullable(JsonObject value) => new() { ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" }) };
        static JsonObject Ref() => new() { ["$ref"] = "#/$defs/ref" };
        static JsonObject Common(string mode, string solver) => new()
        {
            ["mode"] = Const(mode),
            ["coordinate_system"] = Const("WCS"),
            ["solver"] = Const(solver),
            ["units"] = BasicModelingSchema.Obj(new JsonObject { ["name"] = Text(), ["value"] = new JsonObject { ["type"] = "integer" } }),
        };

        JsonObject contains = Common("solid_containment", "native_bounds_and_body_brep");
        contains["body"] = Ref();
        contains["point"] = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = new JsonObject { ["type"] = "number" } };
        contains["classification"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("inside", "outside", "boundary") };
        contains["method"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("conservative_native_bounds_exclusion", "native_body_brep_point_containment") };
        contains["native_classification"] = Nullable(Text());
        contains["container_available"] = Nullable(Flag());
        contains["tolerance_policy"] = Const("native_kernel_with_conservative_bounds_exclusion");

        JsonObject interference = Common("solid_interference", "native_solid_check_interference");
        interference["first"] = Ref();
        interference["second"] = Ref();
        interference["interference"] = Flag();
        // Pinned to false, so every interference result states that contact and distance were not
        // evaluated.
        interference["contact_evaluated"] = new JsonObject { ["const"] = false };
        interference["distance_evaluated"] = new JsonObject { ["const"] = false };
        interference["warning"] = Text();

        ((JsonArray)schema["oneOf"]!).Add(BasicModelingSchema.Obj(contains));
        ((JsonArray)schema["oneOf"]!).Add(BasicModelingSchema.Obj(interference));
    }
}
