/*
 * Builds JSON Schema objects for the native stretch-curve request and for the inspection data it
 * relies on. Point and WindowPoint supply coordinate fragments. IndexedOperation describes a
 * single-source request that picks points by index. Operation adds a multi-source variant that
 * picks points with a selection window, then wraps both variants in an exclusive oneOf under a
 * merged property list. ReadProperties describes the inspected stretch data whose token and point
 * indices feed those requests. Every method builds new nodes on each call, and no state is shared
 * between calls.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Provider/schema-facing definition for the native stretch operation. It combines
/// the single-source indexed operation and the independent-source selection-window
/// batch through an exclusive oneOf.
/// </summary>
internal static class NativeStretchSchema345
{
    /// <summary>
    /// Returns a three-number array schema. The default output form accepts any numbers. The input
    /// form bounds X and Y to ±1e6, fixes Z to 0, and uses items false to forbid a fourth element.
    /// For example, [5, -2, 0] passes the input form, while [5, -2, 1] fails it.
    /// </summary>
    private static JsonObject Point(bool input = false)
    {
        // A new JsonObject is created on each call because a System.Text.Json node can belong to
        // only one parent. Reusing one instance under two properties would throw when it is
        // attached the second time.
        return !input ? new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JsonObject
            {
                ["type"] = "number"
            }
        } : new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["prefixItems"] = new JsonArray
            {
                new JsonObject
                {
                    // Only X and Y carry range bounds. The third entry is pinned by const, which
                    // matches the zero-Z scope stated in the operation description.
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
                new JsonObject
                {
                    ["const"] = 0
                }
            },
            ["items"] = false
        };
    }
    /// <summary>
    /// Builds the single-source variant. handles must hold exactly one hex string. The token must
    /// be exactly 64 hex characters in either case. indices must be a non-empty list of unique,
    /// non-negative integers.
    /// </summary>
    private static JsonObject IndexedOperation()
    {
        JsonObject operation = new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false
        };
        // Handle strings are 1 to 16 hex digits. The index bounds stop at int.MaxValue so that
        // every accepted index fits a 32-bit int.
        operation["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "stretch_curve" },
            ["mode"] = new JsonObject { ["const"] = "native" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            },
            ["expected_stretch_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$",
                ["description"] = "Current geometry.native_stretch.stretch_token from complete native point/shape inspection in the same original document revision."
            },
            ["indices"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["uniqueItems"] = true,
                ["items"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = int.MaxValue
                },
                ["description"] = "Actual ordered indices from geometry.native_stretch.points; these are not assumed Polyline vertex or generic grip indices."
            },
            ["displacement_wcs"] = Point(input: true)
        };
        // All six fields are required and additionalProperties is false. As a result, an object
        // carrying selection_window or expected_stretch_tokens can never match this variant.
        operation["required"] = new JsonArray("operation", "mode", "handles", "expected_stretch_token", "indices", "displacement_wcs");
        operation["description"] = "Stretch selected native points of one independent exact Line/Polyline in Model or active ordinary Paper, retaining its native root. Initial scope is WCS XY/Z=0/zero thickness with zero Z displacement. Use complete inspected native point indices and a fresh token; all unselected native points, closed state, plane, explicit widths, appearance and classified owned/application data remain retained. Native incident curve/arc shape may change; read the actual result. This does not drive associated dimensions, sketches or model consumers. Fields/reactors/unsupported owning relationships need their dedicated route. Sole operation per request; returned modified ref is the same source, with no copies or source erasure. Native recovery is not guaranteed.";
        return operation;
    }
    /// <summary>
    /// Window corners are two-dimensional XY pairs, each coordinate within ±1e6. A Z value would
    /// fail maxItems.
    /// </summary>
    private static JsonObject WindowPoint() => new()
    {
        ["type"] = "array",
        ["minItems"] = 2,
        ["maxItems"] = 2,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e6, ["maximum"] = 1e6 }
    };
    /// <summary>
    /// Combines the indexed variant with the selection-window variant. Callers receive a single
    /// schema whose oneOf accepts exactly one of the two.
    /// </summary>
    internal static JsonObject Operation()
    {
        JsonObject indexed = IndexedOperation();
        // The window variant accepts one or more unique handles with no upper count. It pairs them
        // with a token array and an inclusive XY rectangle instead of explicit indices.
        JsonObject exact = new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false
        };
        exact["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "stretch_curve" },
            ["mode"] = new JsonObject { ["const"] = "native" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" },
                ["description"] = "Explicit independent Line/Polyline candidates in one current Model/active ordinary Paper space. No scene-wide automatic entity selection."
            },
            ["expected_stretch_tokens"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
                ["description"] = "One current complete geometry.native_stretch.stretch_token per handle, in exactly the same order and current original document revision."
            },
            ["selection_window"] = new JsonObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["properties"] = new JsonObject { ["min"] = WindowPoint(), ["max"] = WindowPoint() },
                ["required"] = new JsonArray("min", "max"),
                ["description"] = "Inclusive WCS XY rectangle in millimeters; min.X < max.X and min.Y < max.Y. Selects actual native stretch points inside or on its edges, not whole entities by bbox. Window direction has no different crossing/polygon-selection meaning."
            },
            ["displacement_wcs"] = Point(input: true)
        };
        // Each variant requires a field the other forbids: expected_stretch_token and indices
        // here, expected_stretch_tokens and selection_window in the other. With
        // additionalProperties false on both, at most one oneOf branch can match.
        exact["required"] = new JsonArray("operation", "mode", "handles", "expected_stretch_tokens", "selection_window", "displacement_wcs");
        JsonObject properties = new();
        // Merges both variants' properties into a single top-level map so that consumers reading
        // only top-level properties see every field. DeepClone is required because indexed and
        // exact are also attached under oneOf, and a node cannot have two parents.
        foreach (KeyValuePair<string, JsonNode?> item in ((JsonObject)indexed["properties"]!))
        {
            properties[item.Key] = item.Value?.DeepClone();
        }
        // Runs second, so shared keys (operation, mode, handles, displacement_wcs) take the window
        // variant's definitions. The top-level handles entry therefore shows the multi-handle
        // form, without maxItems 1.
        foreach (KeyValuePair<string, JsonNode?> item in ((JsonObject)exact["properties"]!))
        {
            properties[item.Key] = item.Value?.DeepClone();
        }
        // The top level sets no additionalProperties or required list. Field restrictions come
        // entirely from the oneOf branches.
        JsonObject schema = new()
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["oneOf"] = new JsonArray(indexed, exact)
        };
        // The null-forgiving access relies on IndexedOperation having set description. The indexed
        // text comes first and the group behavior is appended after it.
        schema["description"] = indexed["description"]!.GetValue<string>()
            + " Alternatively selection_window with aligned expected_stretch_tokens stretches one or more explicit independent sources as one native group. All complete snapshots and result/warning bytes are checked before mutation. Candidates with no selected points remain unchanged and have no modified ref; at least one actual point must be selected across the group. Every selected point receives the same displacement and all other points remain. Returned modified refs are the affected original roots in input order, with no source erasure or copies. The complete group retains each source's plane/closed state/explicit widths/appearance/owned application data; native incident bulge/arc changes are disclosed. This is ordinary non-driving geometric editing: associated dimensions, Fields, sketches/model consumers and foreign owners need their dedicated routes. No arbitrary source/point count ceiling; actual request/result/snapshot bytes and cancellation bound the group. Sole operation per request. Plan the connected engineering outline and assess its native result; recovery/Undo is not guaranteed.";
        return schema;
    }
    /// <summary>
    /// Describes the inspection result object. All seven properties are required and no others are
    /// allowed. complete is fixed to true, so only full inspections fit this shape.
    /// </summary>
    internal static JsonObject ReadProperties()
    {
        JsonObject schema = new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false
        };
        // Both tokens here are 64 uppercase hex characters. The request patterns also accept
        // lowercase, so a token copied from this output always passes them.
        schema["properties"] = new JsonObject
        {
            ["stretch_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
            ["curve_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
            ["runtime_type"] = new JsonObject { ["type"] = "string" },
            ["point_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["complete"] = new JsonObject { ["const"] = true },
            ["points"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = false,
                    ["properties"] = new JsonObject { ["index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 }, ["point_wcs"] = Point() },
                    ["required"] = new JsonArray("index", "point_wcs")
                }
            },
            ["scope"] = new JsonObject
            {
                ["type"] = "string"
            }
        };
        // point_count is not tied to the length of points by the schema. Each points entry pairs
        // an index with an unrestricted three-number WCS point from the default Point form.
        schema["required"] = new JsonArray("stretch_token", "curve_token", "runtime_type", "point_count", "complete", "points", "scope");
        return schema;
    }
}
