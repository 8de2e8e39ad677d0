/*
 * Describes the request for creating a section view as a strict JSON Schema and returns it as a
 * serialized JsonElement. Create builds the root object with its required fields and its pairing
 * rule for the two directions. It then fills in the properties using the vector helpers Number and
 * Coordinate, and finally attaches a long description for the caller. Each call builds a new tree,
 * so two results share no nodes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Exact JSON Schema for the production Section-view creation path.</summary>
internal static class SectionViewSchema
{
    /// <summary>
    /// Rebuilds the whole schema on every call instead of caching it, then hands back a serialized
    /// form rather than the mutable node tree.
    /// </summary>
    public static JsonElement Create()
    {
        // layout_handle, viewing_direction and vertical_direction are the only properties left out
        // of required. dependentRequired makes the two directions all-or-nothing, so a request
        // carrying only viewing_direction is rejected.
        var schema = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false,
            ["required"] = new JsonArray("operation", "source_handles", "name",
                "section_line", "origin", "scale"),
            ["dependentRequired"] = new JsonObject
            {
                ["viewing_direction"] = new JsonArray("vertical_direction"),
                ["vertical_direction"] = new JsonArray("viewing_direction")
            }
        };

        // Sets the property limits: source_handles needs at least one hex handle with no exact
        // repeats, section_line two 3D points, origin one XY pair, and scale a value from 0.001 to
        // 1000. The direction vectors are only length-3 arrays here; unit length and
        // perpendicularity are not expressed in the schema.
        schema["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["type"] = "string", ["const"] = "create_section_view" },
            ["source_handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            },
            ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["section_line"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
                ["items"] = Number(3) },
            ["viewing_direction"] = Number(3), ["vertical_direction"] = Number(3),
            ["layout_handle"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                ["description"] = "With target_space paper, the exact active Paper layout for the generated view. The cut and sources stay in Model." },
            ["origin"] = Number(2), ["scale"] = new JsonObject
            {
                ["type"] = "number", ["minimum"] = 0.001, ["maximum"] = 1000
            }
        };

        // Carries rules that the schema itself does not check, such as perpendicular unit
        // directions and a cut plane that crosses a selected body.
        schema["description"] = "Add one planar Model Section and its associated root view " +
            "in Model or on the selected active Paper layout of the same named Millimeters DWG. Existing healthy sections/views are retained; use an unused view name. Sole operation; current layer0 and pre-created VIEWS must be available. source_handles declares the intended nonempty current top-level direct Solid3d/native Model body composition. This root Section path derives view participants from the Section and is applicable when the complete native Model solid composition is intended. A selected subset with other visible Model solids on on/thawed layers is not retained and returns SECTION_SOURCE_SELECTION_UNSUPPORTED before object changes. Hidden/off/frozen state alone does not establish a narrower saved source scope; only exact complete native view participation can prove it. The newly resident Section has unique native generation settings recording the requested sources in Live/2D/3D modes, with current type2D and live sectioning disabled; those stored settings alone do not prove projection selection. Destinations/appearance and all existing Section settings are retained. Actual complete view sources must exactly match the requested composition, separately from configuration-derived Section processing and sliced intersections; an unselected projection participant is a failure. Unselected block insertions/Paper views are retained rather than used as sources. Optional viewing_direction/vertical_direction must be supplied together as perpendicular unit WCS vectors; omit both for +X/+Z. The two section_line points follow vertical cross viewing for at least0.001 mm; the resulting plane must cross a selected body's bounds. origin places the view in WCS XY. Scale is native DScale denominator (2 draws at one-half size); design scale1. No pure slice, live-section change, existing-section edit, source mutation or save. Multi-body follower changes require their owning route. Recovery is verified when possible; Undo grouping is not guaranteed.";
        // Serializing copies the finished tree into an immutable JsonElement, so later changes to
        // the nodes cannot reach the caller.
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Bounds each coordinate to ±1,000,000, the same point limit used in the section-cut schema.
    /// </summary>
    internal static JsonObject Coordinate() => new() { ["type"] = "number", ["minimum"] = -1000000, ["maximum"] = 1000000 };

    /// <summary>
    /// Returns a vector of exactly n coordinates: Number(3) requires three numbers for a 3D point,
    /// and Number(2) requires two for the XY origin. Each call creates its own Coordinate node, so
    /// the result can be placed under any parent.
    /// </summary>
    internal static JsonObject Number(int n) => new()
    {
        ["type"] = "array", ["minItems"] = n, ["maxItems"] = n,
        ["items"] = Coordinate()
    };
}
