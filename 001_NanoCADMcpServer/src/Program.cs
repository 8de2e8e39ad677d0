/*
 * Builds JSON Schemas for native Point creation and position edits, and for whole-contour,
 * reversal and corner edits of one Polyline. It also adds width pairs and a workplane to an
 * existing vertex-edit schema, and holds the process entry point. The schema classes only return
 * or mutate JsonObject trees; their workplane and snap pieces come from WorkplaneSchema and
 * NativeCurveSnapSchema. Main wires an MCP stdio server whose list and call handlers delegate to
 * McpPresentation, ToolCatalog and a single ToolService.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using NanoCAD.Ipc;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NanoCAD.McpServer;

internal static class PointSchema408
{
    /// <summary>
    /// Shared description text. PositionEdit uses it unchanged, while Create carries its own copy
    /// with two extra sentences about position_snap, so a wording change must be made in both
    /// places.
    /// </summary>
    internal const string Scope = "Native Point is an actual DBPoint. Create Points singly or together through create_entities. Position uses three finite millimeter coordinates: WCS by default; with workplane, local XYZ uses x_axis, y_axis and their cross-product normal. Use set_point_position for an exact coordinate change, preserving the native identity and other geometry/display properties; expected_position uses the same declared frame. Batch distinct position edits in one modify_entities request. Ordinary move/copy/rotate/scale/mirror and grouped copies operate on the complete native Point geometry, including stored Z, normal, thickness and ECS rotation, with actual created identity mappings. Their displacement/center/axis pairs remain WCS XY unless workplane is declared. Native uniform scale also scales the normal-coordinate distance from its center; no point is projected onto a plane. Independent top-level native Points in the requested space are supported; model-owned, constrained, Field-bearing or otherwise dependent points require their owning adapter. set_properties and erase retain their existing meanings. Point appearance follows the drawing's current point display settings.";
    /// <summary>
    /// Exactly three numbers, with no numeric bounds in the schema; JSON text itself cannot encode
    /// NaN or infinity.
    /// </summary>
    private static JsonObject Triple() =>
        new()
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JsonObject
            {
                ["type"] = "number"
            },
            ["description"] = "Finite XYZ coordinates in millimeters; WCS by default, local XYZ with workplane (local Z follows x_axis cross y_axis)."
        };
    /// <summary>
    /// Only type is required, and layer (1–255 characters) defaults to "0". The oneOf accepts
    /// either position without position_snap, or position_snap without workplane; a request with
    /// neither fails both branches.
    /// </summary>
    internal static JsonObject Create() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject
        {
            ["type"] = new JsonObject { ["type"] = "string", ["const"] = "Point" },
            ["layer"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255, ["default"] = "0" },
            ["position"] = Triple(),
            ["workplane"] = WorkplaneSchema.Input(),
            ["position_snap"] = NativeCurveSnapSchema.Input()
        },
        ["required"] = new JsonArray("type"),
        ["oneOf"] = new JsonArray(
            new JsonObject
            {
                ["required"] = new JsonArray("position"),
                ["not"] = new JsonObject { ["required"] = new JsonArray("position_snap") }
            },
            new JsonObject
            {
                ["required"] = new JsonArray("position_snap"),
                ["not"] = new JsonObject { ["required"] = new JsonArray("workplane") }
            }),
        ["description"] = "Native Point is an actual DBPoint. Create Points singly or together through create_entities. Position uses three finite millimeter coordinates: WCS by default; with workplane, local XYZ uses x_axis, y_axis and their cross-product normal. Use set_point_position for an exact coordinate change, preserving the native identity and other geometry/display properties; expected_position uses the same declared frame. Batch distinct position edits in one modify_entities request. Ordinary move/copy/rotate/scale/mirror and grouped copies operate on the complete native Point geometry, including stored Z, normal, thickness and ECS rotation, with actual created identity mappings. Their displacement/center/axis pairs remain WCS XY unless workplane is declared. Native uniform scale also scales the normal-coordinate distance from its center; no point is projected onto a plane. Independent top-level native Points in the requested space are supported; model-owned, constrained, Field-bearing or otherwise dependent points require their owning adapter. set_properties and erase retain their existing meanings. Point appearance follows the drawing's current point display settings. To place a new Point at an existing native curve snap, supply position_snap instead of position and omit workplane. The created Point is independent."
    };
    /// <summary>
    /// Edit schema for one Point. The handle array holds exactly one hex string of 1 to 16 digits,
    /// expected_position and position are both mandatory triples, and workplane is optional.
    /// </summary>
    internal static JsonObject PositionEdit() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["type"] = "string", ["const"] = "set_point_position" },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } },
            ["expected_position"] = Triple(),
            ["position"] = Triple(),
            ["workplane"] = WorkplaneSchema.Input()
        },
        ["required"] = new JsonArray("operation", "handles", "expected_position", "position"),
        ["description"] = Scope
    };
}
/// <summary>
/// Builds Polyline edit schemas keyed by an operation name, all sharing one complete-contour shape
/// for expected and new geometry.
/// </summary>
internal static class PolylineTopologySchema
{
    /// <summary>
    /// Same closed-object rule as the other schema builders: required is taken from the keys
    /// present now, so keys added later stay optional.
    /// </summary>
    private static JsonObject Object(JsonObject fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray(fields.Select(p => JsonValue.Create(p.Key)!).ToArray()),
        ["properties"] = fields
    };
    private static JsonObject Number(double min, double max) => new() { ["type"] = "number", ["minimum"] = min, ["maximum"] = max };
    /// <summary>
    /// Complete contour shape. closed and vertices are required, and vertices needs at least two
    /// entries. Each vertex must give an XY position, a bulge and both widths. Coordinates and
    /// bulge lie within ±1e6, and widths within 0 to 1e6.
    /// </summary>
    private static JsonObject Shape() => Object(new()
    {
        ["closed"] = new JsonObject { ["type"] = "boolean" },
        ["vertices"] = new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 2,
            ["items"] = Object(new()
            {
                ["position"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Number(-1e6, 1e6) },
                ["bulge"] = Number(-1e6, 1e6),
                ["start_width"] = Number(0, 1e6),
                ["end_width"] = Number(0, 1e6)
            })
        }
    });

    /// <summary>
    /// One corner treatment: index is a non-negative int and kind is fixed to the given value. A
    /// fillet requires radius; any other kind, here chamfer, requires incoming_distance and
    /// outgoing_distance. All of these have a 0.001 floor.
    /// </summary>
    private static JsonObject Corner(string kind)
    {
        var fields = new JsonObject
        {
            ["index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
            ["kind"] = new JsonObject { ["const"] = kind }
        };
        if (kind == "fillet")
        {
            fields["radius"] = Number(0.001, 1e6);
        }
        else
        {
            fields["incoming_distance"] = Number(0.001, 1e6);
            fields["outgoing_distance"] = Number(0.001, 1e6);
        }
        return Object(fields);
    }
    /// <summary>
    /// kind becomes the operation constant and picks the extra field. set_polyline_geometry adds a
    /// required geometry, and set_polyline_corners adds a required non-empty corners array. Any
    /// other name, such as reverse_polyline, has only operation, handles and expected_geometry.
    /// </summary>
    internal static JsonObject Operation(string kind)
    {
        var f = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = kind },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } },
            ["expected_geometry"] = Shape()
        };
        if (kind == "set_polyline_geometry") f["geometry"] = Shape();
        // Each corner's kind is a constant, so at most one oneOf branch can match a corner; for
        // example, {index:2,kind:"fillet",radius:5} matches only the fillet branch.
        if (kind == "set_polyline_corners") f["corners"] = new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 1,
            ["items"] = new JsonObject { ["oneOf"] = new JsonArray(Corner("fillet"), Corner("chamfer")) }
        };
        var s = Object(f);
        // f is already the properties node of s here, so workplane is added after the required
        // list was taken and stays optional.
        f["workplane"] = WorkplaneSchema.Input();
        // The discard arm supplies the corner text, so any kind other than the two named arms
        // receives it. The common prefix and the trailing sentence wrap every variant.
        s["description"] = "Edit one independent exact native Polyline, keeping its handle/display properties and native plane. Default coordinates use WCSXY/Z0 normal+Z: read position from point_ocs, plus bulge/start_width/end_width. Optional workplane expresses all positions and signed bulges in that explicit oriented frame; read actual point_wcs and convert to the frame, and negate stored bulges when its normal opposes the Polyline normal. Normals may be parallel or antiparallel. No projection, resident transform or UCS change occurs. A framed target may share only appearance edits or Polyline edits with the same frame. expected_geometry must match the complete ordered source including closed after earlier edits. Coordinates +/-1e6mm, at least two vertices; do not duplicate the first point for closure. Complete requests and results are bounded by actual serialized bytes, without truncating geometry to a vertex count. Fields, persistent dependencies and native model source ownership require the owning adapter. " + kind switch
        {
            "set_polyline_geometry" => "Replace explicit segment geometry to insert/remove vertices, reshape the contour, change widths or open/close it. All vertex fields are required; bulge is tan(signed sweep/4),0 straight. Widths describe the outgoing segment. An open terminal vertex stores metadata but has no outgoing segment. Reject collapsed segments; no automatic joining, intersection repair or inference of omitted widths. Self-intersecting contours are not automatically made simple.",
            "reverse_polyline" => "Reverse traversal without changing the physical contour: reverse vertex order, negate/reindex bulges, swap outgoing segment endpoint widths. Closure and open terminal metadata are retained. Corner indices subsequently refer to the reversed order.",
            _ => "Apply fillets/chamfers simultaneously using distinct indices of expected_geometry. A fillet uses radius; a chamfer uses distances measured from the corner along incoming/outgoing segments. Each chosen corner needs two straight zero-width segments; open endpoints/straight continuations/U-turns and overlapping adjacent treatments are rejected. Unselected segments, including arcs/widths elsewhere, are retained. Supports either winding and concave corners, without tessellation. Does not promise a globally simple outline for arbitrary input: inspect intersections and the image when the task requires a simple region."
        } + " Refresh vertex indices after topology edits; inspect API geometry and a visual checkpoint after a meaningful group.";
        return s;
    }
}
/// <summary>
/// Augments an already built vertex-edit operation in place. It reads properties.vertices.items and
/// that node's own properties map.
/// </summary>
internal static class PolylineVertexSchema431
{
    internal static void Extend(JsonObject operation)
    {
        // Only added to properties, not to any required list.
        operation["properties"]["workplane"] = WorkplaneSchema.Input();
        var i = operation["properties"]["vertices"]["items"];
        // Starts from the items' existing dependentRequired object when there is one, otherwise
        // from an empty one.
        var dr = i["dependentRequired"] as JsonObject ?? new JsonObject();
        foreach (var p in new[] { "start_width", "end_width" })
        {
            i["properties"][p] = WidthNumber();
            i["properties"]["expected_" + p] = WidthNumber();
            // Both directions are recorded, so a width and its expected_ twin must appear
            // together: start_width alone fails, and so does expected_start_width alone.
            dr[p] = new JsonArray("expected_" + p);
            dr["expected_" + p] = new JsonArray(p);
        }
        i["dependentRequired"] = dr;
        // Appends to the operation's existing description, read first as a string.
        operation["description"] = (string)operation["description"] + " Optional paired expected_start_width/start_width and expected_end_width/end_width change the selected outgoing segment taper without resending the full contour. Omit each pair to preserve it. For width-only edits repeat the unchanged expected_position as position. An open terminal vertex has no outgoing segment. Curvature/width changes require independent sources. Optional workplane makes positions and signed bulges local to an explicit oriented plane, preserving root normal/elevation; convert actual point_wcs into that frame and negate stored bulges if normals oppose. No projection, root transform or UCS change. Framed targets must be independent and may share only appearance edits or Polyline edits in the same frame.";
    }

    /// <summary>
    /// Width bound shared by the new and expected widths: 0 to 1,000,000 inclusive.
    /// </summary>
    internal static JsonObject WidthNumber()
    {
        return new JsonObject
        {
            ["type"] = "number",
            ["minimum"] = 0,
            ["maximum"] = 1e6
        };
    }
}

/// <summary>
/// Starts the MCP server over stdio. stdout carries the protocol, so every log line goes to stderr.
/// tools/list publishes McpPresentation.ListTools(); tools/call resolves the published name through
/// ToolCatalog and runs ToolService.CallAsync, which answers get_guidance itself.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // Clears the default providers, since the default console output goes to stdout and would
        // mix with protocol messages.
        builder.Logging.ClearProviders();
        // Trace is the lowest log level, so this threshold sends every console message to stderr.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        // One ToolService instance serves every call, so any state it keeps is shared across
        // requests.
        builder.Services.AddSingleton<ToolService>();
        builder.Services
            .AddMcpServer(options =>
            {
                // Name and version are reported to the client at initialization; the version comes
                // from ServerGuidance.
                options.ServerInfo = new Implementation { Name = "nanocad", Version = ServerGuidance.Version };
                options.ServerInstructions = ServerGuidance.Instructions;
            })
            .WithStdioServerTransport()
            .WithListToolsHandler((request, cancellationToken) =>
                ValueTask.FromResult(new ListToolsResult { Tools = McpPresentation.ListTools() }))
            .WithCallToolHandler(async (request, cancellationToken) =>
            {
                // Params may be null, in which case name is null and the call is rejected on the
                // next line.
                var name = request.Params?.Name;
                // A missing or unresolved name is reported as InvalidParams with the name echoed;
                // a null name is interpolated as empty quotes.
                if (name is null || !ToolCatalog.TryResolveOperation(name, out var operation))
                    throw new ModelContextProtocol.McpProtocolException($"Unknown tool: '{name}'.", ModelContextProtocol.McpErrorCode.InvalidParams);
                // The ToolService singleton registered above is resolved from the request's
                // services. The Arguments are forwarded as received, possibly null, together with
                // the call's cancellation token.
                return await request.Services!.GetRequiredService<ToolService>().CallAsync(operation, request.Params!.Arguments, cancellationToken);
            });
        // Runs the server until the host shuts down.
        await builder.Build().RunAsync();
    }
}
