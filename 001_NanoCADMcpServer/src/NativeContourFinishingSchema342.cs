/*
 * Rewrites a tool's input schema in place so it accepts either its earlier (legacy) shape or a
 * native curve-finishing shape. The native shape is for trim_curve, for split_curve, or, for any
 * other kind, for extending an endpoint. Extend clones the incoming schema before clearing it,
 * builds the native property set for the kind and derives the required list from it. It then
 * merges both property sets into one top-level object whose oneOf holds the two alternatives.
 * Point supplies the shared three-coordinate shape, and property nodes reused in the merged list
 * are deep copies.
 */
using System.Text.Json.Nodes;
using System.Linq;
namespace NanoCAD.McpServer;

internal static class NativeContourFinishingSchema342
{
    /// <summary>
    /// Shape of a WCS XYZ point: exactly three numbers, each between -1e6 and 1e6. A new object is
    /// built on each call because a System.Text.Json node can belong to only one parent.
    /// </summary>
    private static JsonObject Point()
    {
        return new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e6, ["maximum"] = 1e6 }
        };
    }

    /// <summary>
    /// Mutates existing into the combined schema, and kind selects the native fields and the added
    /// description text. existing must hold a properties object, which is read when legacy
    /// properties are merged and, for kinds other than split_curve, gets the legacy mode constant.
    /// </summary>
    internal static void Extend(JsonObject existing, string kind)
    {
        // The clone is taken before existing.Clear() below, so the legacy branch and its
        // description survive the rewrite.
        var legacy = (JsonObject)existing.DeepClone();
        var legacyDescription = legacy["description"]?.GetValue<string>() ?? "";
        // Pins the legacy branch to mode "legacy", so an input with mode "native" cannot match it.
        // For split_curve the legacy branch keeps whatever mode definition it had.
        if (kind != "split_curve")
            legacy["properties"]!["mode"] = new JsonObject { ["const"] = "legacy" };

        // Fields shared by every native kind: the operation name, exactly one hex handle of 1 to
        // 16 digits, the native mode constant and a 64-hex-digit curve token.
        var nativeProperties = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = kind },
            ["handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            },
            ["mode"] = new JsonObject { ["const"] = "native" },
            ["expected_curve_token"] = new JsonObject
            {
                ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$",
                ["description"] = "Current geometry.native_curve.curve_token, read together with original document/revision/context. This binds complete native shape, not a copied metadata graph."
            }
        };
        if (kind == "trim_curve")
        {
            // At least one boundary, with no repeated handle.
            nativeProperties["boundary_handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            };
            nativeProperties["pick_point_wcs"] = Point();
            nativeProperties["pick_snap"] = NativeCurveSnapSchema.Input();
            // Left out of the required list below, so it acts only as a guard when supplied.
            nativeProperties["expected_kept_pieces"] = new JsonObject
            {
                ["type"] = "integer", ["minimum"] = 1,
                ["description"] = "Optional guard using the native trim preview count. A mismatch stops before the resident edit."
            };
        }
        else if (kind == "split_curve")
        {
            nativeProperties["cut_parameters"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "number" },
                ["description"] = "Strictly increasing actual native parameters from the inspected source interval, not arc lengths or normalized fractions. Open curves require interior cuts; closed curves may include the start seam and never end_parameter."
            };
            nativeProperties["erase_sources"] = new JsonObject { ["type"] = "boolean" };
        }
        else
        {
            // Any kind other than trim_curve and split_curve gets the endpoint-extension fields:
            // which end to move and the target point.
            nativeProperties["end"] = new JsonObject { ["enum"] = new JsonArray { "start", "end" } };
            nativeProperties["target_point_wcs"] = Point();
        }
        // Required keys are every native key except mode, the two pick forms and
        // expected_kept_pieces. For trim_curve that gives operation, handles, expected_curve_token
        // and boundary_handles. For split_curve it gives operation, handles, expected_curve_token,
        // cut_parameters and erase_sources.
        var nativeRequired = new JsonArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable
            .Where(nativeProperties, p => p.Key is not ("mode" or "pick_point_wcs" or "pick_snap"
                or "expected_kept_pieces")).Select(p => (JsonNode)p.Key)));
        // Optional declared-plane form is described below and appended before
        // constructing this schema copy.
        nativeProperties["workplane"] = WorkplaneSchema.Input();
        // Overwrites the description on the object WorkplaneSchema.Input() returned. workplane is
        // added after nativeRequired was built, so it never becomes required.
        nativeProperties["workplane"]!["description"] =
            "Optional declared physical plane. All points remain WCS XYZ and native cuts remain actual parameters, never local XY coordinates. Requires source, cutting boundaries and results to lie in that plane. Circular/curved sources otherwise use their actual native plane. A Line has no unique plane; without this field native finite intersections and collinear endpoint extension operate on its actual WCS locus.";
        // additionalProperties false rejects any key outside nativeProperties, so inputs using
        // legacy-only keys cannot match the native branch.
        var nativeSchema = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false,
            ["properties"] = nativeProperties, ["required"] = nativeRequired
        };
        if (kind == "trim_curve")
        {
            // oneOf makes the two pick forms exclusive: exactly one of pick_point_wcs or pick_snap
            // must be present. Supplying both or neither fails the native branch.
            nativeSchema["oneOf"] = new JsonArray
            {
                new JsonObject { ["required"] = new JsonArray { (JsonNode)"pick_point_wcs" } },
                new JsonObject { ["required"] = new JsonArray { (JsonNode)"pick_snap" } }
            };
        }

        // Clearing removes every original key, and only type, properties, oneOf and description
        // are written back.
        existing.Clear();
        existing["type"] = "object";
        var mergedProperties = new JsonObject();
        // Legacy properties go in first and native ones second, so the native definition wins on
        // any shared key. Each value is deep cloned because its node already belongs to legacy or
        // nativeSchema, and a node cannot be attached to a second parent.
        foreach (var p in legacy["properties"]!.AsObject())
            mergedProperties[p.Key] = p.Value?.DeepClone();
        foreach (var p in nativeProperties)
            mergedProperties[p.Key] = p.Value?.DeepClone();
        existing["properties"] = mergedProperties;
        // For trim and extend kinds, top-level mode accepts both values. For split_curve, mode
        // stays the native constant copied in above.
        if (kind != "split_curve")
            mergedProperties["mode"] = new JsonObject { ["enum"] = new JsonArray("native", "legacy") };
        // The two branches are attached without cloning, since legacy and nativeSchema have no
        // parent yet.
        existing["oneOf"] = new JsonArray { legacy, nativeSchema };
        // Built from the legacy text, then the native summary common to all kinds, then a
        // paragraph chosen by kind (trim, split, or extend for any other kind), then shared
        // ownership, rollback and review notes.
        existing["description"] = legacyDescription + " Native geometry inputs select native mode when mode is omitted. Existing legacy inputs retain their behavior. Native mode uses exact Line/Arc/Circle/Polyline/Ellipse/Spline in Model or active ordinary Paper using a fresh complete native shape token. Points are WCS XYZ, including shifted/tilted planes. Optional workplane imposes a declared coplanar frame without projection or coordinate conversion. Circular/curved sources use their actual native plane, and a Line has no unique plane. Closed curves have no extendable endpoints. " +
            (kind == "trim_curve" ? "Native finite Line/Arc/Circle/Polyline/Ellipse/Spline boundaries remain read-only and must lie in the selected declared or actual curved-source plane when one exists. A Line without workplane uses actual finite WCS intersections without a unique plane. Native intersections and split results define the kept pieces and the single removed piece containing the resolved pick. Supply pick_point_wcs or pick_snap. The pick must lie on the source away from cuts. Validate-only reports the expected_kept_pieces count and actual planned piece geometry without erasing the source. A committed trim replaces the source (source_erased=true)." :
             kind == "split_curve" ? "Native GetSplitCurves consumes cut_parameters and returns every independent real piece, without guessed count/order/type. erase_sources=false retains exact source; true replaces it explicitly." :
             "Native Extend(start/end,target_point_wcs) changes the selected open endpoint in place. Target lies outside the finite source locus and in its selected declared or actual curved-source plane when one exists. A Line target must lie on its original infinite support. Retains source handle/opposite endpoint/display/observable metadata; verifies actual requested endpoint and sampled original native locus. Native feasibility is kernel-specific; no arbitrary extrapolation/tessellation is constructed.") +
            " Source replacement/mutation requires actual independent ownership (no fields/reactors/native model consumers); replacement also refuses application XData/owned dictionaries rather than silently discarding them. Read-only split-copy may retain richer source data with specific observation warnings. All returned roots retain source display and have independent clean dependency graphs; complete refs are returned in contour_results/created. No artificial curve/vertex/control/result ceiling or analytic bbox/area oracle. One native finishing operation per request; actual bytes/cancellation bound inventories. Native rollback/Undo is not guaranteed; meaningful final visual review is required.";
    }
}
