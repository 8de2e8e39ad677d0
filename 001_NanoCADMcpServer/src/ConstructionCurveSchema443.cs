/*
 * Builds the JSON Schema for one unbounded construction-curve entity whose type value is fixed by
 * the caller, and attaches a shared scope text as its description; each Create call returns a
 * fresh, independent object.
 */
namespace NanoCAD.McpServer;

using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ConstructionCurveSchema443
{
    /// <summary>
    /// Attached verbatim as the description of every contract Create returns, so the curve limits
    /// sit beside the fields.
    /// </summary>
    internal const string Scope =
        "Ray and Xline are real unbounded native construction curves, not long finite Lines. base_point uses WCS XYZ millimeters; direction uses a finite nonzero WCS XYZ vector and is normalized without changing its sign. Ray starts at its base and extends only along that direction; Xline extends both ways. Basic move/rotate/copy/erase and ordinary set_properties operate on independent top-level entities in Model or active ordinary Paper; Paper creation uses base/direction Z0. Placement uses the existing operation's declared XY/workplane frame. No endpoint trimming, array source acquisition, length/area or finite bounds is implied. Find existing objects by type/handle/selection; frame finite drawing objects rather than an infinite entity. Dependent, model-owned, nested or Field-bearing entities need their owning adapter. Missing Undo alone does not block authorized work; reconcile any unknown before another write.";

    /// <summary>
    /// kind becomes a const on type, so one method serves each curve kind; for example,
    /// Create("Ray") accepts only objects whose type is exactly "Ray".
    /// </summary>
    internal static JsonObject Create(string kind)
    {
        // Returns a new node per call because a JsonNode can have only one parent; one shared
        // instance for base_point and direction would throw when attached the second time.
        static JsonObject Point() => new()
        {
            ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
            ["items"] = new JsonObject { ["type"] = "number" }
        };
        // additionalProperties false rejects unknown keys; layer may be omitted and defaults to
        // "0", while type, base_point and direction must be present.
        var contract = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["type"] = new JsonObject { ["const"] = kind },
                ["layer"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255, ["default"] = "0" },
                ["base_point"] = Point(), ["direction"] = Point()
            },
            ["required"] = new JsonArray("type", "base_point", "direction")
        };
        contract["description"] = Scope;
        return contract;
    }
}
