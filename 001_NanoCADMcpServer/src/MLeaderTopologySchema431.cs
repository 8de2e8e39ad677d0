/*
 * Builds the JSON Schema that validates a single edit_mleader_topology request. Operation
 * assembles the top-level object and, for the edits array, calls Action once per action name to
 * get one sub-schema each. Action in turn draws on Index and Point for its property shapes. Every
 * helper returns a freshly built node, so no child node is shared within the finished tree.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class MLeaderTopologySchema431
{
    /// <summary>
    /// A new object is built on each call because a System.Text.Json node can belong to only one
    /// parent, and handing the same instance to two properties would throw.
    /// </summary>
    private static JsonObject Index() =>
        new() { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue };

    /// <summary>
    /// Describes a WCS point as exactly three numbers: x and y each within -1e6..1e6, and z fixed
    /// at 0, so only points on the XY plane pass. Setting items to false rejects any element beyond
    /// the three prefixItems.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 3,
        ["maxItems"] = 3,
        ["prefixItems"] = new JsonArray(
            new JsonObject
            {
                ["type"] = "number",
                ["minimum"] = -1e6,
                ["maximum"] = 1e6
            },
            new JsonObject
            {
                ["type"] = "number",
                ["minimum"] = -1e6,
                ["maximum"] = 1e6
            },
            new JsonObject { ["const"] = 0 }),
        ["items"] = false
    };

    /// <summary>
    /// Each action name yields a closed object schema whose action property is a const of that
    /// name, so no request can match two of the five branches inside the oneOf in Operation.
    /// </summary>
    private static JsonObject Action(string action)
    {
        JsonObject props = new()
        {
            ["action"] = new JsonObject { ["const"] = action }
        };
        JsonArray required = new("action");
        // leader_index is not added to required here, so add_line accepts it as an index, as null,
        // or left out.
        if (action == "add_line")
        {
            props["leader_index"] = new JsonObject
            {
                ["anyOf"] = new JsonArray(Index(), new JsonObject { ["type"] = "null" }),
                ["description"] =
                    "Existing branch index, or null/omitted to create a new " +
                    "native branch."
            };
            props["vertices_wcs"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 2,
                ["items"] = Point()
            };
            required.Add("vertices_wcs");
        }
        else if (action == "remove_branch")
        {
            props["leader_index"] = Index();
            required.Add("leader_index");
        }
        else
        {
            props["leader_line_index"] = Index();
            required.Add("leader_line_index");
            // Both vertex actions need leader_line_index and vertex_index. For example,
            // remove_vertex stops after vertex_index, while insert_vertex also requires point_wcs.
            if (action != "remove_line")
            {
                props["vertex_index"] = Index();
                required.Add("vertex_index");
                if (action == "insert_vertex")
                {
                    props["point_wcs"] = Point();
                    required.Add("point_wcs");
                }
            }
        }
        // Because additionalProperties is false, a key that belongs to another action fails this
        // branch. For example, point_wcs sent with remove_vertex is rejected.
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = props,
            ["required"] = required
        };
    }

    /// <summary>
    /// Every property named in required must be present, and any other top-level key is rejected.
    /// </summary>
    internal static JsonObject Operation() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject
            {
                ["const"] = "edit_mleader_topology"
            },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                }
            },
            ["expected_geometry_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$"
            },
            ["edits"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["oneOf"] = new JsonArray(
                        Action("add_line"), Action("remove_line"),
                        Action("remove_branch"), Action("insert_vertex"),
                        Action("remove_vertex"))
                }
            }
        },
        ["required"] = new JsonArray(
            "operation", "handles", "expected_geometry_token", "edits"),
        ["description"] =
            "Edit native branch/line/vertex topology of one existing ordinary " +
            "straight XY MText-content MLeader; retain its real object, raw " +
            "content, style and owned data. Read complete " +
            "geometry.leader_editing.geometry_token and actual native indices first. " +
            "Edits are ordered; existing indices refer to the current state at that " +
            "point. add_line accepts arrow-first ordered vertices and an existing " +
            "leader_index, or creates a new branch when omitted/null; inspect the " +
            "resulting actual IDs before referring to the new line in another " +
            "request. insert_vertex inserts before vertex_index (count appends); " +
            "remove_vertex removes the actual indexed point. Native line IDs are " +
            "retained for vertex edits. At least one line and two vertices per " +
            "surviving line are necessary; erase removes the complete callout. " +
            "Native text/dogleg/landing may reflow; inspect actual result. No " +
            "artificial branch/vertex-count ceiling. Sole operation; Undo/recovery " +
            "is not guaranteed and does not require extra consent."
    };
}
