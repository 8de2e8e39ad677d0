/*
 * Builds the JSON Schema for the input of a batch edit request and returns it as a JsonElement.
 * Small private helpers each return a fresh JsonObject for a string, number, point, closed object
 * or operation branch. Input composes them into per-operation branches, collects those and
 * branches from other schema classes into one JsonArray, and patches descriptions in ordered
 * passes. The array becomes the oneOf of the "operations" items. Helpers must be called again for
 * every use, because a System.Text.Json node can have only one parent; shared nodes are
 * deep-cloned before reuse.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

/// <summary>
/// Stateless schema factory. Every helper builds a new tree per call, so callers may freely mutate
/// what they get back, e.g. add "pattern" or override "minLength".
/// </summary>
internal static class ModifySchema
{
    /// <summary>
    /// Non-empty string of at most max characters. Callers that need empty strings reset
    /// "minLength" to 0 afterwards, as CellText and the replace_text expected value do.
    /// </summary>
    static JsonObject Text(int max) => new()
    {
        ["type"]="string",
        ["minLength"]=1,
        ["maxLength"]=max
    };

    /// <summary>
    /// Number with inclusive bounds on both ends. Number(0.001,1_000_000) accepts 0.001 and 1000000
    /// but rejects 0 and 0.0009.
    /// </summary>
    static JsonObject Number(double min,double max)=>new()
    {["type"]="number",["minimum"]=min,["maximum"]=max};

    /// <summary>
    /// 2D coordinate pair: exactly two numbers, each within ±1e9. Unlike DimensionPoint and Point3,
    /// which are limited to ±1e6, this wider range is shared by move, copy, rotate, scale, polyline
    /// vertices, curve geometry and trim pick points.
    /// </summary>
    static JsonObject Point()=>new()
    {
        ["type"]="array",
        ["minItems"]=2,
        ["maxItems"]=2,
        ["items"]=Number(-1_000_000_000,1_000_000_000)
    };

    /// <summary>
    /// Closed object: "additionalProperties" false rejects any key not listed in properties. The
    /// required array is built from the names in the order given. Properties added to the
    /// "properties" node after this call are accepted but stay optional, because "required" is not
    /// updated. Input relies on this for workplane, scope_handles, expected_name and the bulge
    /// fields. With no names, "required" is an empty array.
    /// </summary>
    static JsonObject Object(JsonObject properties,params string[] required)=> new()
    {
        ["type"]="object",
        ["additionalProperties"]=false,
        ["properties"]=properties,
        ["required"]=new JsonArray(required.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray())
    };

    /// <summary>
    /// Builds one discriminated operation branch. "operation" is pinned to name by "const", and
    /// "handles" is a non-empty array of distinct hex handles with no upper bound. Each extra field
    /// is added under its own name and also made required. Single-target operations later cap
    /// "handles" with maxItems 1 on the returned object.
    /// </summary>
    static JsonObject Operation(string name,params (string Name,JsonObject Schema)[] fields)
    {
        // The handle item starts as a string of at most 16 characters. The pattern then limits it
        // to 1–16 hex digits in either case, so "1A2b" passes and "" or "G1" fail.
        var handle=Text(16);
        handle["pattern"]="^[0-9A-Fa-f]{1,16}$";
        // The fixed members come first, so a field passed as "operation" or "handles" would
        // overwrite them in the loop below.
        var properties=new JsonObject
        {
            ["operation"]=new JsonObject
            {["type"]="string",["const"]=name},
            ["handles"]=new JsonObject
            {
                ["type"]="array",
                ["minItems"]=1,
                ["uniqueItems"]=true,
                ["items"]=handle
            }
        };
        // Field schemas are inserted as given, not cloned. Each tuple must therefore carry a node
        // that has no parent yet, which is why callers pass fresh helper results.
        foreach(var (fieldName,fieldSchema) in fields)
            properties[fieldName]=fieldSchema;
        // The collection expression spreads the field names after the two fixed names. For
        // example, Operation("rotate",("center",…),("angle",…)) yields required
        // ["operation","handles","center","angle"].
        return Object(properties,["operation","handles",..fields.Select(f=>f.Name)]);
    }

    /// <summary>
    /// Identifier string limited to 36 characters, the length of a hyphenated UUID, with the
    /// "format" annotation "uuid". It is used for the bridge, document and operation IDs at the top
    /// level.
    /// </summary>
    static JsonObject Id()
    {
        var id=Text(36);
        id["format"]="uuid";
        return id;
    }

    /// <summary>
    /// Non-negative integer index up to maximum. Every caller here passes int.MaxValue, so the
    /// effective rule is just "integer, at least 0".
    /// </summary>
    static JsonObject CellIndex(int maximum)=>new()
    {
        ["type"]="integer",
        ["minimum"]=0,
        ["maximum"]=maximum
    };

    /// <summary>
    /// Table cell text of at most 4096 characters. It is based on Text but with minLength lowered
    /// to 0, so an empty cell can be named as the expected value and can also be written as the new
    /// value.
    /// </summary>
    static JsonObject CellText()
    {
        var text=Text(4096);
        text["minLength"]=0;
        return text;
    }

    /// <summary>
    /// At least one paragraph, with no upper count. Each item is a string of at most 2048
    /// characters with no minLength, so empty paragraphs inside the list are accepted.
    /// </summary>
    static JsonObject Paragraphs() => new()
    {
        ["type"]="array",
        ["minItems"]=1,
        ["items"]=new JsonObject
        {["type"]="string",["maxLength"]=2048}
    };

    /// <summary>
    /// String with only an upper bound, so "" passes. The replace_dimension_text description relies
    /// on an empty text to restore the native value.
    /// </summary>
    static JsonObject DimensionText(int limit)=>new()
    {
        ["type"]="string",
        ["maxLength"]=limit
    };

    /// <summary>
    /// Sparse list of size edits. Each item is a closed object with a non-negative index, the
    /// current expected_size and the new size, both 0.001..1000000. The array has no minItems, so
    /// an empty list passes here; resize_table adds its own anyOf to demand at least one edit.
    /// </summary>
    static JsonObject Sizes(int max)=>new()
    {
        ["type"]="array",
        ["items"]=Object(new JsonObject
        {
            ["index"]=CellIndex(int.MaxValue),
            ["expected_size"]=Number(0.001,1_000_000),
            ["size"]=Number(0.001,1_000_000)
        },"index","expected_size","size")
    };

    /// <summary>
    /// Dimension-related 2D point with coordinates limited to ±1e6, narrower than Point's ±1e9.
    /// </summary>
    static JsonObject DimensionPoint() => new()
    {
        ["type"]="array",
        ["minItems"]=2,
        ["maxItems"]=2,
        ["items"]=Number(-1_000_000,1_000_000)
    };

    /// <summary>
    /// Hatch angle in radians in the half-open range [0, 2π). The value 0 passes and 2π itself
    /// fails, so one orientation has exactly one spelling.
    /// </summary>
    static JsonObject HatchAngle() => new()
    {
        ["type"]="number",
        ["minimum"]=0,
        ["exclusiveMaximum"]=Math.PI*2
    };

    /// <summary>
    /// 3D point or vector for solid operations: exactly three numbers, each within ±1e6.
    /// </summary>
    static JsonObject Point3()=>new()
    {
        ["type"]="array",
        ["minItems"]=3,
        ["maxItems"]=3,
        ["items"]=Number(-1_000_000,1_000_000)
    };
    /// <summary>
    /// 3D point for point-cloud transforms. It has the same shape as Point3 but the wider ±1e9
    /// range per component.
    /// </summary>
    static JsonObject CloudPoint()=>new()
    {
        ["type"]="array",["minItems"]=3,["maxItems"]=3,
        ["items"]=Number(-1_000_000_000,1_000_000_000)
    };

    /// <summary>
    /// Native ID as a decimal string with no leading zero and 1 to 19 digits. "42" passes, while
    /// "0", "042" and "-1" fail.
    /// </summary>
    static JsonObject NativeId() => new()
    {
        ["type"]="string",
        ["pattern"]="^[1-9][0-9]{0,18}$"
    };

    /// <summary>
    /// Builds the fillet_solid, chamfer_solid or shell_solid branch. Fillet gets topology_token,
    /// edges (at least one) and radius. Chamfer gets topology_token, edges, base_face,
    /// base_distance and other_distance. Shell gets topology_token, remove_faces (may be empty),
    /// thickness and an optional side. Any name other than the two tested below takes the fillet
    /// shape.
    /// </summary>
    static JsonObject SolidFinish(string operation)
    {
        // Two flags select the variant; when neither is set, the branch is the fillet form.
        var shell=operation=="shell_solid";
        var chamfer=operation=="chamfer_solid";
        // Topology token of exactly 64 uppercase hex characters. Unlike handles, lowercase is
        // rejected here, so "ab…" fails even at the right length.
        var token=Text(64);
        token["pattern"]="^[0-9A-F]{64}$";
        // The second member's name and minItems depend on the variant. Shell uses "remove_faces"
        // with minItems 0, so [] asks for a closed shell. The others use "edges" with minItems 1.
        // Items are unique native IDs either way.
        var members=new List<(string,JsonObject)>
        {
            ("topology_token",token),
            (shell?"remove_faces":"edges",new JsonObject
            {
                ["type"]="array",
                ["minItems"]=shell?0:1,
                ["uniqueItems"]=true,
                ["items"]=NativeId()
            })
        };
        // Chamfer takes a face and two positive distances instead of a single size. Fillet takes
        // "radius" and shell takes "thickness", both 0.001..1000000.
        if(chamfer)
        {
            members.Add(("base_face",NativeId()));
            members.Add(("base_distance",
                Number(0.001,1_000_000)));
            members.Add(("other_distance",
                Number(0.001,1_000_000)));
        }
        else
            members.Add((shell?"thickness":"radius",
                Number(0.001,1_000_000)));
        // "side" has an enum and a default but no "type"; the enum alone limits it to "inward" or
        // "outward".
        if(shell)
        {
            members.Add(("side",new JsonObject
            {
                ["enum"]=new JsonArray("inward","outward"),
                ["default"]="inward"
            }));
        }

        // Operation marks every member as required, including shell's "side". The shell block
        // further down replaces "required" to make side optional.
        var result=Operation(operation,members.ToArray());
        // Editing remains one existing native body at a time.
        result["properties"]["handles"]["maxItems"]=1;
        // The base description is assigned before the shell branch runs. The shell branch reads
        // this value back and appends to it, so the two steps must stay in this order.
        result["description"]=
            "Finish one existing independent native Solid3d in place, preserving its handle, "+
            "layer and display properties. First inspect_solid_topology and supply its exact "+
            "current token and native edge/face IDs. Fillet uses radius; chamfer uses adjacent base_face and two distances; shell uses positive thickness with optional inward(default)/outward side; empty remove_faces requests a closed shell without opening faces. Detached preview and native readback require finite nonempty solid geometry; the native kernel determines the result, including concave fillets. No body-count ceiling; a finished handle cannot have another edit in that batch. Parametric feature histories, fields and unknown dependencies are excluded. Healthy drawing views/sections on a nonparametric body are retained and refreshed after commit; inspect any post-commit verification warning. This does not create a parametric feature. ROLLBACK_NOT_GUARANTEED: a started failure can leave a changed body; inspect it and never assume Undo. Reacquire topology after success.";
        // Shell only: trims "required" and extends the description. Fillet and chamfer keep the
        // full required list produced by Operation.
        if(shell)
        {
            // A new JsonArray replaces the old one. It lists every shell member except "side", so
            // an omitted side is valid and falls back to the declared default "inward".
            result["required"]=new JsonArray(
                "operation","handles","topology_token","remove_faces","thickness");
            // The "!" assumes the description set just above is present. GetValue<string> reads
            // that text, and the shell-specific paragraph is then concatenated onto it.
            result["description"]=
                result["description"]!.GetValue<string>()+
                " Direct independent native Solid3d wall/stock editing retains its "+
                "handle and root display/XData/dependency identities. Native geometry "+
                "is checked on detached preview before resident editing and as "+
                "finite nonempty geometry afterwards, including actual BRep "+
                "validation when the native modeler implements it. An explicitly "+
                "unavailable BRep check is disclosed, not treated as invalid "+
                "geometry; a false validation or other actual failure remains an "+
                "error. Healthy owned drawing views/sections use the existing "+
                "post-Commit refresh route. Native histories, fields and unknown "+
                "dependencies require their owning adapter. No "+
                "scale approximation, target replacement or parametric feature. Started "+
                "writes have no guaranteed rollback/Undo; preserve and inspect an "+
                "unresolved outcome. Reacquire current topology after every shape "+
                "change. Whole-body volume/WCS bounds are observations, not "+
                "general wall-thickness or clearance measurements. Native "+
                "geometry/modeler applicability remains case dependent.";
        }

        return result;
    }

    /// <summary>
    /// Returns a oneOf over three closed curve shapes, discriminated by a "type" const of Line,
    /// Circle or Arc. Each call builds new nodes, which is why Input calls it twice for the
    /// expected and replacement geometry.
    /// </summary>
    static JsonObject CurveGeometry()
    {
        // Line is two Point endpoints; zero-length lines are not excluded by the schema itself.
        var line=Object(new()
        {
            ["type"]=new JsonObject{["const"]="Line"},
            ["start"]=Point(),["end"]=Point()
        },"type","start","end");
        // Circle radius must be at least 1e-9 and at most 1e9, which excludes zero and negative
        // radii.
        var circle=Object(new()
        {
            ["type"]=new JsonObject{["const"]="Circle"},
            ["center"]=Point(),
            ["radius"]=Number(1e-9,1_000_000_000)
        },"type","center","radius");
        // Arc sweep lies in [1e-9, 2π−1e-9], so both an empty arc and a full circle fail.
        // start_angle may be any value in ±2π; for example, start −π/2 with sweep π is valid.
        var arc=Object(new()
        {
            ["type"]=new JsonObject{["const"]="Arc"},
            ["center"]=Point(),
            ["radius"]=Number(1e-9,1_000_000_000),
            ["start_angle"]=Number(-Math.PI*2,Math.PI*2),
            ["sweep_angle"]=Number(1e-9,Math.PI*2-1e-9)
        },"type","center","radius","start_angle","sweep_angle");
        // With distinct "type" constants and additionalProperties false, a given object can
        // satisfy at most one branch, so "oneOf" and "anyOf" would accept the same inputs here.
        var geometry=new JsonObject
        {
            ["oneOf"]=new JsonArray(line,circle,arc)
        };
        return geometry;
    }

    /// <summary>
    /// List of boundary handles for trim and extend. It has at least one entry, all distinct, and
    /// each is 1–16 hex digits in either case, the same rule as the operation handles.
    /// </summary>
    static JsonObject Boundaries() => new()
    {
        ["type"]="array",
        ["minItems"]=1,
        ["uniqueItems"]=true,
        ["items"]=new JsonObject
        {
            ["type"]="string",
            ["pattern"]="^[0-9A-Fa-f]{1,16}$"
        }
    };

    /// <summary>
    /// Assembles the complete input schema. Order matters in five stages: build local branches,
    /// list them in the operations array, patch field and description text in the loops, append
    /// branches from other schema classes, then wrap everything in the top-level request object and
    /// serialize it.
    /// </summary>
    public static JsonElement Input()
    {
        // Revision is a string of 1 to 20 decimal digits. Leading zeros are allowed here, unlike
        // in NativeId.
        var revision=Text(20);
        revision["pattern"]="^[0-9]{1,20}$";
        // Display-property bag for set_properties. Object is called with no required names, so
        // every key is optional. The minProperties below then forces at least one key, so {} is
        // rejected.
        var entityProperties=Object(new()
        {
            ["layer"]=Text(255),
            ["color_aci"]=new JsonObject
            {
                ["type"]="integer",["minimum"]=0,["maximum"]=256,
                ["description"]="0=ByBlock, 1-255=ACI color, 256=ByLayer."
            },
            ["linetype"]=Text(255),
            ["linetype_scale"]=new JsonObject
            {
                ["type"]="number",["exclusiveMinimum"]=0,
                ["description"]=
                    "Positive per-object dash/pattern scale; does not change "+
                    "geometry or the drawing-wide linetype scale."
            },
            ["visible"]=new JsonObject
            {
                ["type"]="boolean",
                ["description"]=
                    "Stored visibility of this entity, independent of layer visibility."
            },
            ["lineweight_hundredth_mm"]=new JsonObject
            {
                ["type"]="integer",
                ["enum"]=new JsonArray(ModifyValidation.Lineweights
                    .Select(w=>(JsonNode?)JsonValue.Create(w)).ToArray()),
                ["description"]=
                    "-1=ByLayer, -2=ByBlock, -3=default; nonnegative values in hundredths of a millimeter."
            }
        });
        // Without this, an empty properties object would satisfy the closed schema and request an
        // edit that changes nothing.
        entityProperties["minProperties"]=1;
        // The object is passed by reference before it is embedded in the set_properties branch.
        // Anything this call adds to it therefore ends up in that branch.
        AppearancePropertySchema.ExtendInput(entityProperties,false);
        // Expected text may be empty and up to 16384 characters, while the new text must be
        // 1..4096. For example, an empty TEXT can be named as expected "", but it cannot be
        // replaced with "".
        var replacement=Text(16384);
        replacement["minLength"]=0;
        // Single-target text replacement. Both text fields become required through Operation.
        var replaceText=Operation(
            "replace_text",
            ("expected_text",replacement),
            ("text",Text(4096)));
        // Like most content edits, this one caps handles at one entity. By contrast, move, copy,
        // rotate, scale, erase, set_properties and transform_solid leave handles unbounded.
        replaceText["properties"]["handles"]["maxItems"]=1;
        replaceText["description"]=
            "Replace the literal of native TEXT while preserving its existing "+
            "justification, meaningful alignment anchors, style and format. "+
            "Native Align/Fit may adjust glyph sizing to retain its two anchors. "+
            "No fields or annotative contexts.";
        // Each cell edit names a row, a column, the current text and the new text, all required.
        // Both texts may be empty through CellText. The list needs at least one cell and has no
        // upper count.
        var replaceTableText=Operation(
            "replace_table_text",
            ("cells",new JsonObject
            {
                ["type"]="array",
                ["minItems"]=1,
                ["items"]=Object(new()
                {
                    ["row"]=CellIndex(int.MaxValue),
                    ["column"]=CellIndex(int.MaxValue),
                    ["expected_text"]=CellText(),
                    ["text"]=CellText()
                },"row","column","expected_text","text")
            }));
        replaceTableText["properties"]["handles"]["maxItems"]=1;
        // Expected and new paragraph lists use the same shape, so both need at least one
        // paragraph.
        var replaceMText=Operation(
            "replace_mtext",
            ("expected_paragraphs",Paragraphs()),
            ("paragraphs",Paragraphs()));
        replaceMText["properties"]["handles"]["maxItems"]=1;
        replaceMText["description"]=
            "Replace literal paragraphs of native MTEXT while retaining "+
            "attachment, location, background and one uniform inline formatting "+
            "run. Read existing literal paragraphs first; mixed formatting runs, "+
            "fields and columns require a separate owning content route.";
        // Expected text may be up to 4096 characters, but the new prefix/suffix text is capped at
        // 256. Both may be empty.
        var replaceDimensionText=Operation(
            "replace_dimension_text",
            ("expected_text",DimensionText(4096)),
            ("text",DimensionText(256)));
        replaceDimensionText["properties"]["handles"]["maxItems"]=1;
        replaceDimensionText["description"]=
            "Plain dimension prefix/suffix preserving measurement: text must "+
            "contain exactly one <> or be empty to restore the native value. One "+
            "exact automatic-placement aligned/rotated/radial Dimension handle, "+
            "or a manual diametric Dimension with existing effective DIMTMOVE=2, "+
            "no persistent dependencies, fields, controls or CAD formatting. "+
            "Measured endpoints/style/orientation and the dimension line remain "+
            "unchanged; DimLinePoint may slide along that same line; automatic "+
            "native text placement may adapt; manual diametric TextPosition and "+
            "its existing movement policy remain unchanged. Expected text must "+
            "match after preceding edits. only set_dimension_line may share an "+
            "aligned/rotated target.";

        // Both arrays become required, since Operation adds them; each may be empty at this point.
        var resizeTable=Operation(
            "resize_table",
            ("rows",Sizes(64)),
            ("columns",Sizes(32)));
        resizeTable["properties"]["handles"]["maxItems"]=1;
        // anyOf adds minItems 1 to rows in one branch and to columns in the other. So
        // {rows:[],columns:[]} fails, while {rows:[…one item…],columns:[]} passes.
        resizeTable["anyOf"]=new JsonArray(
            new JsonObject{["properties"]=new JsonObject{
                ["rows"]=new JsonObject{["minItems"]=1}}},
            new JsonObject{["properties"]=new JsonObject{
                ["columns"]=new JsonObject{["minItems"]=1}}});
        resizeTable["description"]=
            "Set sparse row heights/column widths by zero-based index; both "+
            "arrays required, at least one edit. expected_size must match after "+
            "prior edits; sizes0.001..1000000mm. Exact native unmerged "+
            "WCS XY/Z0 Table with ordinary String/Long/Double Value slots, "+
            "including empty and multiple-content cells; no fields, blocks, "+
            "formulas, links, persistent root dependencies or locked formatting. "+
            "Preserve native scalar type/unit/raw bits/value/order/data format, "+
            "cell Flow/stacking, style/appearance/overrides, placement, owned "+
            "metadata and unedited sizes. An unoverridden automatic slot scale "+
            "may reflow and is reported; explicit scale and auto mode stay. "+
            "Indexed resizing uses actual resident snapshots/setters; a request "+
            "containing an indexed Table must use resize_table operations only. "+
            "Native clamping is an error. May combine with replace_table_text "+
            "within its literal-cell scope; complete batch admission by actual "+
            "serialized bytes. Independent native Table placement/copy uses "+
            "move/rotate/scale/copy; cell-size editing has its own scope.";

        // movement_mode is an integer pinned to 2, so any other value fails; the description tells
        // callers to send exactly that.
        var setDimensionTextPosition=Operation(
            "set_dimension_text_position",
            ("expected_text_position",DimensionPoint()),
            ("text_position",DimensionPoint()),
            ("movement_mode",new JsonObject
            {
                ["type"]="integer",
                ["const"]=2
            }));
        setDimensionTextPosition["properties"]["handles"]["maxItems"]=1;
        setDimensionTextPosition["description"]=
            "Move the label of one plain WCS XY aligned, rotated, radial or diametric dimension. "+
            "Supply the current geometry.text_position as expected_text_position "+
            "and movement_mode=2. Independent dimensions accept manual placement with "+
            "DIMTMOVE=2. A diametric dimension linked to a local Circle requires an existing "+
            "effective DIMTMOVE=2 and verified native quadrant references. The editor preserves its measured endpoints, "+
            "native association, label text and style. Select a clear label location "+
            "and inspect the group image. Use a separate batch for other edits to the same dimension. Field-bearing dimensions and other persistent dependencies require their owning editor.";

        // Moves the dimension line by naming the current and new defining point, both as ±1e6
        // DimensionPoint pairs.
        var dimensionLine=Operation(
            "set_dimension_line",
            ("expected_dimline_point",DimensionPoint()),
            ("dimline_point",DimensionPoint()));
        dimensionLine["properties"]["handles"]["maxItems"]=1;
        dimensionLine["description"]=
            "Place the dimension line of one native aligned/rotated Dimension in "+
            "WCSXY/Z0. expected_dimline_point identifies the current line after "+
            "preceding edits; points on the same line are equivalent within1e-7mm. "+
            "New point specifies line offset, "+
            "native layout may move its stored point along the same line. "+
            "Coordinates +/-1e6mm; nonzero measurement and at least0.001mm "+
            "perpendicular distance from the "+
            "first endpoint. Preserve measured endpoints, rotation, text/style "+
            "and measurement. Automatic text placement only, no fields/"+
            "persistent dependencies. May combine with replace_dimension_text; "+
            "Independent native annotation placement/copy uses move/rotate/scale/copy in a separate target batch.";

        // Four required values: the current angle and scale to match, and the new ones. Angles are
        // in [0, 2π) and scales are in 0.01..100.
        var setHatchPattern=Operation(
            "set_hatch_pattern",
            ("expected_angle",HatchAngle()),
            ("expected_scale",Number(0.01,100)),
            ("angle",HatchAngle()),
            ("scale",Number(0.01,100)));
        setHatchPattern["properties"]["handles"]["maxItems"]=1;
        setHatchPattern["description"]=
            "Legacy ANSI31-only angle/scale edit with narrow polygon family "+
            "admission. Prefer set_hatch_properties for general native stored "+
            "pattern edits, SOLID conversion, local associations and OCS plane "+
            "preservation. This legacy contract remains compatible: angle "+
            "radians0..2pi exclusive, scale0.01..100"+
            "; exact expected values; non-associative normal-style WCSXY/Z0 "+
            "simple straight-vertex outer loop and polygon/two-semicircle holes; "+
            "no fields/reactors/pattern_double; complete topology/observation "+
            "bytes and native nonempty fill are checked; a density estimate is "+
            "not a geometry acceptance oracle.";

        // The expected text is built inline with the same 0..16384 bounds as the replace_text
        // expected value. The new text uses Text(4096), so it cannot be empty.
        var replaceMLeaderText= Operation(
            "replace_mleader_text",
            ("expected_text",new JsonObject
            {
                ["type"]="string",
                ["minLength"]=0,
                ["maxLength"]=16384
            }),
            ("text",Text(4096)));
        replaceMLeaderText["properties"]["handles"]["maxItems"]=1;
        replaceMLeaderText["description"]=
            "Replace single-line literal text of one native straight non-"+
            "annotative MText-content MLeader with all actual branches/arrows "+
            "retained; no branch-count ceiling. Native glyph layout can adjust "+
            "text insertion while meaningful leader connections, style and "+
            "vertices remain. No fields/formatting/columns. Complete batch/source observations "+
            "are admitted by actual serialized bytes. Text edits cannot share "+
            "their target with other edit types in this request; independent "+
            "native move/copy/rotate/positive uniform scale uses a separate request.";
        // Solid transform: one "transform" object whose oneOf picks translation, rotation, mirror
        // or scale through a "kind" const built by Transform. Rotation angles are in ±2π and scale
        // factors are in 1e-6..1e6. Handles stay unbounded. The transform node is later passed to
        // BasicModelingSchema.FaceOperations, so it must exist before that call.
        var transformSolid=Operation(
            "transform_solid",
            ("transform",new JsonObject
            {
                ["oneOf"]=new JsonArray(
                    Transform("translation",
                    ("displacement",Point3())),
                    Transform("rotation",("axis_origin",Point3()),
                    ("axis_direction",Point3()),
                    ("angle",Number(
                        -Math.PI*2,Math.PI*2))),
                    Transform("mirror",("plane_origin",Point3()),
                    ("plane_normal",Point3())),
                    Transform("scale",("center",Point3()),
                    ("factor",Number(1e-6,1_000_000))))
            }));
        // Point-cloud transform offers only translation and rotation. It uses CloudPoint's ±1e9
        // range rather than Point3's ±1e6.
        var transformCloud=Operation(
            "transform_point_cloud",
            ("transform",new JsonObject
            {
                ["oneOf"]=new JsonArray(
                    Transform("translation",("displacement",CloudPoint())),
                    Transform("rotation",
                    ("axis_origin",CloudPoint()),
                    ("axis_direction",CloudPoint()),
                    ("angle",Number(-Math.PI*2,Math.PI*2))))
            }));
        // The cloud description is assigned here and the solid description below. They are
        // separate objects, so the order of these two assignments has no effect.
        transformCloud["description"]=
            "Move or rotate existing native PointCloud insertions in Model in "+
            "place, preserving their handles and shared cloud definitions. "+
            "WCS XYZ displacement or arbitrary axis with nonzero length "+
            ">=1e-9 and angle in radians. This transforms only drawing "+
            "insertion placement; no point/source data, loading, clipping edit, "+
            "copy, scale or storage rewrite. Sources may already be loaded or "+
            "unloaded; drawing and layer must be writable. Re-read metadata/"+
            "points with fresh revision and cursors after placement. Ordinary "+
            "move/rotate also accept cloud insertions in WCS XY/about Z without "+
            "workplane; use this branch for full3D placement. Native transform "+
            "executes once on the resident insertion, without cloning/importing "+
            "it.";
        transformSolid["description"]=
            "Transform existing direct native Solid3d in place, preserving its "+
            "handle. WCS XYZ translation, arbitrary-axis rotation in radians, "+
            "plane mirror or positive uniform scale. Finite geometry/volume/"+
            "centroid checked before and after. Parametric feature histories, "+
            "fields and unknown persistent dependencies require the owning "+
            "adapter. Healthy downstream drawing views and sections on a nonparametric "+
            "body are retained and refreshed after commit; copy/deletion of "+
            "their sources is a separate ownership change. Documented edits "+
            "have no guaranteed rollback; inspect any post-commit verification "+
            "warning. Refresh geometry/topology references after modification. "+
            "Existing erase/set_properties also accept these direct solids; "+
            "ordinary move/copy/rotate/scale retain their XY/Z-axis semantics.";
        // Drill is defined by a 3D start, a 3D direction, a radius and a depth. The two sizes are
        // 0.001..1e6 and handles are capped at one solid.
        var drillSolid=Operation(
            "drill_solid",
            ("start",Point3()),("direction",Point3()),
            ("radius",Number(0.001,1_000_000)),
            ("depth",Number(0.001,1_000_000)));
        drillSolid["properties"]["handles"]["maxItems"]=1;
        drillSolid["description"]=
            "Drill one existing independent direct Solid3d in place, preserving "+
            "its handle and display properties. WCS start and nonzero direction "+
            "define a cylindrical cut of positive radius/depth; the cut runs from "+
            "start along direction. Detached preview requires measurable material "+
            "removal and finite nonempty geometry. Cutter-volume comparison is "+
            "diagnostic, not a universal acceptance oracle. Machining operations "+
            "in a batch must target different solids. No countersink, thread or "+
            "parametric Hole feature. Parametric feature histories, fields and "+
            "unknown dependencies are excluded. Healthy drawing views/sections on "+
            "a nonparametric body are retained and refreshed after commit; inspect "+
            "any post-commit verification warning. ROLLBACK_NOT_GUARANTEED: started "+
            "failure may leave a changed body; inspect the result, never assume "+
            "Undo. Refresh geometry/topology after success.";
        // Each vertex edit names a non-negative index, the expected current position and the new
        // position. At least one edit is required.
        var setPolylineVertices=Operation(
            "set_polyline_vertices",
            ("vertices",new JsonObject
            {
                ["type"]="array",
                ["minItems"]=1,
                ["items"]=Object(new()
                {
                    ["index"]=CellIndex(int.MaxValue),
                    ["expected_position"]=Point(),["position"]=Point()
                },"index","expected_position","position")
            }));
        setPolylineVertices["properties"]["handles"]["maxItems"]=1;
        // Reaches into the item schema after Operation has built it, so the bulge fields can be
        // added as optional members.
        var polylineVertexItems=setPolylineVertices["properties"]["vertices"]["items"]!;
        // Added after Object's required list was fixed, so both bulge fields are allowed but not
        // required. Their range is ±1e6.
        polylineVertexItems["properties"]["expected_bulge"]=Number(-1_000_000.0,1_000_000.0);
        polylineVertexItems["properties"]["bulge"]=Number(-1_000_000.0,1_000_000.0);
        // dependentRequired makes each bulge field require the other. An item with "bulge" but no
        // "expected_bulge" fails; an item with neither passes and keeps the old bulge.
        polylineVertexItems["dependentRequired"]=new JsonObject
        {
            ["expected_bulge"]=new JsonArray((JsonNode?)"bulge"),
            ["bulge"]=new JsonArray((JsonNode?)"expected_bulge")
        };
        setPolylineVertices["description"]=
            "Move selected zero-based vertices of one native WCSXY/Z0 Polyline in place. "+
            "expected_position must match after earlier operations. Optional paired "+
            "expected_bulge/bulge "+
            "changes the outgoing segment curvature (tan(signed sweep/4),0="+
            "straight); positions may remain equal for curvature-only edits. "+
            "Omit both to preserve the old bulge. Last vertex of an open "+
            "polyline has no outgoing segment. Distinct native zero-based "+
            "indices within the current source are required; this edit does not insert or remove vertices. Preserve closure, widths and untouched vertices/segments; reject collapsed adjacent segments. "+
            "Bulge changes require no fields/persistent dependencies or native "+
            "model ownership; use constraints/model adapters for linked curves. "+
            "Position-only edits retain prior scope. Read geometry and inspect "+
            "the image after a meaningful group; rollback is not guaranteed for "+
            "linked legacy vertex edits.";
        // Called after the description is set, and it receives the whole branch by reference.
        PolylineVertexSchema431.Extend(setPolylineVertices);
        // Two separate calls give the expected and replacement slots their own node trees. A
        // single shared tree could not be attached under two parents.
        var expectedGeometry=CurveGeometry();
        var replacementGeometry=CurveGeometry();
        // Each geometry node is handed over separately before it is embedded, so changes made by
        // the call apply to that slot only.
        ExtendedCurveEditSchema.Add(expectedGeometry);
        ExtendedCurveEditSchema.Add(replacementGeometry);
        var setCurveGeometry=Operation(
            "set_curve_geometry",
            ("expected_geometry",expectedGeometry),
            ("geometry",replacementGeometry));
        // workplane is inserted after Operation, so it is optional, and additionalProperties false
        // now admits it.
        setCurveGeometry["properties"]["workplane"]=WorkplaneSchema.Input();
        setCurveGeometry["properties"]["handles"]["maxItems"]=1;
        setCurveGeometry["description"]=
            "Change endpoints of an exact native Line, Circle center/radius, or Arc "+
            "center/radius/start_angle/sweep_angle in WCSXY/Z0 normal+Z by "+
            "default. Optional workplane makes Line/Circle/Arc/Ellipse "+
            "coordinates and Spline control points local to the explicit "+
            "orthonormal WCS frame, preserving that plane and the native root; "+
            "independent sources only, without Fields, persistent dependencies "+
            "or model ownership. A workplane edit target cannot share legacy transforms or "+
            "a different workplane in the batch. It may share appearance edits. Read "+
            "actual WCS points and convert into the selected frame before stating expected_geometry. "+
            "For Arc/Ellipse select frame axes whose normal matches the retained "+
            "native normal; angles/parameters are relative to those axes. Exact "+
            "detached previews normalize only for the established expected/readback checks; "+
            "the resident curve and its display/owned properties are never transformed. Spline retains the existing complete clamped NURBS input/edit scope in that explicit plane. "+
            "Arc angles are radians; sweep is "+
            $"counterclockwise, positive and less than2*pi; crossing angle0 is "+
            $"supported. Expected and replacement have the same native type and "+
            $"handle; expected_geometry must match after earlier edits. Arc "+
            $"expectations compare actual endpoints and sweep, allowing "+
            $"equivalent angle0/2*pi. No layer/style changes. For an existing "+
            $"associative Hatch in WCS XY, edit its ordinary Line/Arc boundary "+
            $"members or Circle hole by handle. Submit all changed endpoints "+
            $"and arcs in the same batch so the final outer loop and holes "+
            $"remain closed and disjoint. Native Hatch and supported ordinary "+
            $"dimension associations retain their source handles. An ordinary "+
            $"WCS XY Arc with supported native source dimensions may also be "+
            "edited without a Hatch. For a constrained model sketch use its "+
            "driving dimensions or set_model_sketch_geometry. This is direct "+
            "geometry editing, not a "+
            $"solver or entity conversion. Ellipse: replace "+
            $"center, major_axis vector, radius_ratio and "+
            $"start_parameter/sweep_parameter in radians (ellipse parameter, "+
            $"not polar angle); full sweep2*pi requires start0, partial "+
            $"intervals may cross0. Spline: full degree1..5,at least degree+1 "+
            $"control_points, clamped knots over0..1, positive weights "+
            $"(empty for nonrational) and explicit closed; controls, "+
            $"degree/count/knots/weights and closure may change while "+
            $"retaining the Spline entity. No fit or unclamped periodic source; "+
            $"closed curves require repeated first/last controls. Full expected "+
            $"definition required; read current axes/domain or NURBS first. "+
            $"Ellipse and Spline replacements require independent ordinary "+
            $"sources. Complete request/source/result bytes bound admission. "+
            "Display properties retained. Legacy Line/Circle dependencies still "+
            "need readback after commit and may prevent guaranteed rollback.";

        // Trim names its cutting boundaries and a 2D pick point, and acts on exactly one source
        // handle.
        var trimCurve=Operation(
            "trim_curve",
            ("boundary_handles",Boundaries()),
            ("pick_point",Point()));
        trimCurve["properties"]["handles"]["maxItems"]=1;
        trimCurve["description"]=
            "Remove the interval containing pick_point from one native "+
            "Line/Arc/Circle, cut by existing finite Line/Arc/Circle or straight "+
            "zero-width Polyline boundaries. WCSXY/Z0; point must lie on the "+
            "source within0.00001"+
            " mm and away from cuts. Circle needs two distinct cuts; coincident "+
            "supports are ambiguous. Creates1-2 independent retained pieces and "+
            "erases the source, so its old handle cannot be used later in this "+
            "batch. Source fields/persistent dependencies require their adapter; "+
            "generated pieces retain display properties, not associations or "+
            "XData. Boundaries are unchanged, may be on "+
            "locked layers, and see earlier ordered edits. Results expose "+
            "source -> generated references in contour_results; no silent "+
            "boundary extension. Finite coordinates/radii remain within1e6"+
            " mm; choose the affected source and boundaries for the intended "+
            "drawing change.";
        // "end" has an enum of "start" and "end" and no type keyword; the enum alone restricts the
        // value.
        var extendCurve=Operation(
            "extend_curve",
            ("boundary_handles",Boundaries()),
            ("end",new JsonObject
            {
                ["enum"]=new JsonArray("start","end")
            }));
        extendCurve["properties"]["handles"]["maxItems"]=1;
        extendCurve["description"]=
            "Extend the stored start or end of one native Line/Arc to the "+
            "nearest finite boundary beyond that endpoint. Same finite boundary "+
            "types as trim_curve; boundaries are not extended. Retains source "+
            "handle, opposite endpoint, line support or circle center/radius. "+
            "Arc stays counterclockwise and shorter "+
            "than a full circle. No intersection, coincident supports or "+
            "collapsed result are explicit errors before write-open. Linked "+
            "dependents need readback; their rollback may not be guaranteed. "+
            "Uses preceding ordered geometry and returns contour_results provenance.";
        // Offset distance is 0.001..1e6. "side" allows four words; which of them apply to which
        // curve type is stated only in the description.
        var offsetCurve=Operation(
            "offset_curve",
            ("distance",Number(0.001,1_000_000)),
            ("side",new JsonObject
            {
                ["enum"]=new JsonArray("left","right","inward","outward")
            }));
        offsetCurve["properties"]["handles"]["maxItems"]=1;
        offsetCurve["description"]=
            "Create one independent parallel/concentric contour while "+
            "retaining its source. Native WCSXY/Z0 Line: left/right relative to "+
            "stored start -> end. Circle/Arc: inward/outward radius change, arc "+
            "angular extent retained. Closed strictly convex straight zero-width "+
            "Polyline (at least three vertices): inward/outward with sharp "+
            "miter corners, independent of winding. Concave, collinear, "+
            "self-intersecting or collapsing polygon offsets are explicit "+
            "unsupported/geometry errors; no hidden simplification. Positive "+
            "distance0.001-1e6mm. Copies display properties only, not "+
            "XData/fields/associations. Generated refs appear in created and "+
            "contour_results; copies retains its ordinary copy meaning.";
        // Receives the fully described branch, including handles maxItems 1.
        NativeContourOffsetSchema341.Extend(offsetCurve);

        // variable_id must be a braced GUID of 8-4-4-4-12 hex groups, e.g.
        // {0123ABCD-0000-0000-0000-00000000ABCD}. expected_name may be up to 128 characters, but
        // the new name only up to 64.
        var nameModelParameter=Operation(
            "name_model_parameter",
            ("variable_id",new JsonObject
            {
                ["type"]="string",
                ["pattern"]=
                    "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-"+
                    "[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
            }),
            ("expected_name",new JsonObject
            {
                ["type"]="string",
                ["minLength"]=1,
                ["maxLength"]=128
            }),
            ("name",new JsonObject
            {
                ["type"]="string",
                ["minLength"]=1,
                ["maxLength"]=64
            }));
        nameModelParameter["properties"]["handles"]["maxItems"]=1;
        // scope_handles is added after Operation, so it is optional. When present it is a
        // non-empty list of distinct hex handles.
        nameModelParameter["properties"]["scope_handles"]=new JsonObject
        {
            ["type"]="array",
            ["minItems"]=1,
            ["uniqueItems"]=true,
            ["items"]=new JsonObject
            {
                ["type"]="string",
                ["pattern"]="^[0-9A-Fa-f]{1,16}$"
            }
        };
        nameModelParameter["description"]=
            "Give an existing User driver, bound extrusion Distance, proven revolution Angle or terminal fillet/chamfer size a useful name, e.g. Depth, preserving its ID/value and rewriting native dependent formulas. Exactly one body and sole operation. Read variable_id and expected_name from get_model_variables. New name is one arithmetic identifier of up to"+
            "64 characters; case-only renaming/collisions are rejected. Optional scope_handles explicitly includes the primary body and the selected model handles in one owning MCS network, allowing a shared driver rename with its formulas in those bodies. Omitting it preserves the single-body boundary. Connected related User scalars/first-Distance/degree-Angle/terminal finishing-size variables inside the selected body scope; dependent expressions must use supported arithmetic. No new variable or sketch dimension is created. Geometry, values, owners and dependency IDs are checked after native rename. ROLLBACK_NOT_GUARANTEED; unknown outcome requires inspection of affected variables and models. Result model_parameter_names lists rewritten expression IDs.";
        // Creates a variable from a 1..64 character name and a value within ±1e12; handles are
        // capped at one model handle.
        var createModelVariable=Operation(
            "create_model_variable",
            ("name",Text(64)),
            ("value",Number(-1e12,1e12)));
        createModelVariable["properties"]["handles"]["maxItems"]=1;
        createModelVariable["description"]=
            "Create one named scalar User variable in the selected native model owner document MCS network. The model handle chooses document context; no geometry or constraint is created. Sole operation, unique arithmetic identifier up to"+
            "64 characters, finite value +/-"+
            "1e12 native variable units. Bind existing Distance expressions to its name using set_model_parameter expression, then edit this driver with expression and propagate=true. References and IDs must be read again after reopening DWG. ROLLBACK_NOT_GUARANTEED; result model_variables_created identifies the new variable, created entity refs stay empty. Does not create an angular variable or solve sketch constraints.";

        // Created into a local and placed second in the list; it gets no further changes here.
        var mirrorAnnotation=MirrorAnnotationSchema340.Operation();
        // Order in this array is the order of the oneOf branches. Only these initial entries are
        // seen by the two description loops and by PlaneCurveTransformSchema.Enrich; branches
        // appended later get none of that treatment.
        var operations=new JsonArray(
                NativeExplodeSchema386.Operation(),
                mirrorAnnotation,
                SolidSliceSchema.Separate(),
                SolidSliceSchema.Operation(),
                ModelRevolutionSchema.Operation(),
                ContourAssemblySchema.Operation("join_curves"),
                ContourAssemblySchema.Operation("split_curve"),
                ContourAssemblySchema.Operation("explode_polyline"),
                ModelPlacementSchema.Operation(false),
                ModelPlacementSchema.Operation(true),
                PolylineTopologySchema.Operation("set_polyline_geometry"),
                PolylineTopologySchema.Operation("set_polyline_corners"),
                PolylineTopologySchema.Operation("reverse_polyline"),
                createModelVariable,
                nameModelParameter,
                ModelFeatureSchema.Operation(),
                ModelPatternSchema.Operation(false),
                ModelPatternSchema.Operation(true),
                ModelPatternSchema.ElementOperation(),
                ModelShellSchema.Operation(),
                ModelShellSchema.ThicknessOperation(),
                ModelFeatureSuppressionSchema.Operation(),
                ModelEdgeFeatureSchema.Operation("add_model_fillet"),
                ModelEdgeFeatureSchema.Operation("add_model_chamfer"),
                ModelSketchSchema.Operation(),
                transformSolid,
                SolidFinish("fillet_solid"),
                SolidFinish("chamfer_solid"),
                SolidFinish("shell_solid"),
                drillSolid,
                setPolylineVertices,
                setCurveGeometry,
                trimCurve,
                extendCurve,
                offsetCurve,
                replaceMLeaderText,
                replaceText,
                replaceTableText,
                resizeTable,
                replaceMText,
                replaceDimensionText,
                dimensionLine,
                setDimensionTextPosition,
                setHatchPattern,
                Operation("move",("displacement",Point())),
                Operation("copy",("displacement",Point())),
                Operation("rotate",("center",Point()),("angle",Number(-Math.PI*2,Math.PI*2))),
                Operation("scale",("center",Point()),("factor",Number(1e-6,1_000_000))),
                Operation("erase"),
                Operation("set_properties",("properties",entityProperties)));
        // First pass attaches per-field descriptions to the basic transform branches and lets the
        // contour finishing schema extend trim, split and extend.
        foreach(var value in operations.OfType<JsonObject>())
        {
            // The null-conditional chain yields null for any branch without a constant operation
            // name. Such branches simply match none of the cases below.
            var operationName=value["properties"]?["operation"]?["const"]?.GetValue<string>();
            // Indexing without "?" assumes a branch named move or copy has a "displacement"
            // property, as the Operation calls near the end of the list build it.
            if(operationName is "move" or "copy")
            {
                value["properties"]["displacement"]["description"]=
                    "[dx,dy] in millimeters in WCS XY when workplane is omitted, "+
                    "or in the explicit workplane axes. This is a vector, not a "+
                    "destination point.";
            }
            // Rotate and scale both carry "center", so one description covers both before each
            // gets its own second field text.
            if(operationName is "rotate" or "scale")
            {
                value["properties"]["center"]["description"]=
                    "[x,y] pivot in millimeters in WCS XY when workplane is "+
                    "omitted, or in the explicit workplane coordinates.";
            }
            if(operationName=="rotate")
            {
                value["properties"]["angle"]["description"]=
                    "Signed rotation in radians about the positive plane normal "+
                    "(WCS +Z by default, explicit workplane normal otherwise). "+
                    "This field is not degrees.";
            }
            if(operationName=="scale")
            {
                value["properties"]["factor"]["description"]=
                    "Positive dimensionless uniform scale factor; pivot "+
                    "coordinates retain their declared distance units and plane.";
            }
            // split_curve comes from ContourAssemblySchema. The other two are the local trimCurve
            // and extendCurve branches, which already carry their descriptions.
            if(operationName is "trim_curve" or "split_curve" or "extend_curve")
                NativeContourFinishingSchema342.Extend(value,operationName);
        }
        // Second pass replaces the branch-level descriptions of erase and set_properties. Any
        // description those branches had before is overwritten, not appended to.
        foreach(var value in operations.OfType<JsonObject>())
        {
            // Only the branch built by Operation("erase") has this name among the local branches.
            // Operation gives it no description, so this assignment is its first.
            if(value["properties"]?["operation"]?["const"]?.GetValue<string>()=="erase")
                value["description"]=
                    "Delete selected supported top-level entities. For Model Space targets, "+
                    "first call inspect_objects with erase_assessment=true and the full intended "+
                    "handles together; this explicit read assesses current native erase admission "+
                    "without writing. That flag is not applicable to ordinary Paper erase, which retains "+
                    "its existing supported active-space, owner and dependency checks. Before requesting erase, make the evidence visible: "+
                    "identify each selected handle's actual creation provenance, current role, retained consumers and "+
                    "the deliverable bodies that will remain. Reuse actual creation/Boolean-result receipts; a construction-layer "+
                    "name, hidden display or creation during this task alone does not prove disposability. Removing the task's own proven-unused temporary construction belongs to that modeling task. An eligible assessment is technical admission for its observed context, not user authorization or an override of "+
                    "external review; blocked or unavailable is not clearance. Do not repeat a rejected erase until its exact concern is resolved by new evidence or narrow explicit user approval; approval does not replace missing "+
                    "dependency evidence. For a complete native parametric model root, erase dispatches through its owning model entity, including a Sweep body; delete_model_feature instead removes one eligible feature while retaining its part. "+
                    "Batch whole-model erasures separately from other edits; native roots and ordinary erase targets can share the erase-only batch. "+
                    "Inspect actual external consumers before removing obsolete auxiliaries: retained model dependencies and shared sketch inputs are protected. Explicitly select external included source curves only when their removal is intended; native-owned construction follows native cleanup, with any observed residual history reported. "+
                    "Native Table, MLeader, seven supported Dimension types, Region, curves and Hatch (associative, solid or patterned) remain supported. For Hatch select its handle, not its boundaries; unselected boundary geometry is preserved. "+
                    "Ordinary targets may combine erase with set_properties; whole-model erasure uses an erase-only batch. "+
                    "Unguaranteed Undo/rollback is a warning, never by itself a refusal or extra-permission requirement. Locked layers and actual document/space ownership checks still apply.";
            // set_properties gets its description after entityProperties was extended, so the text
            // covers the branch as a whole rather than any one field.
            if(value["properties"]?["operation"]?["const"]?.GetValue<string>()=="set_properties")
                value["description"]=
                    "Set native display properties (layer, color, linetype, lineweight, per-object linetype_scale "+
                    "and visible) on supported curves, text, Table, Hatch, MLeader, Dimension "+
                    "and Region. Does not change cell content, measured geometry, boundary geometry "+
                    "or feature parameters. Dedicated content-edit restrictions do not apply to display "+
                    "properties. Existing layer/ownership checks apply.";
        }
        // Runs after both description passes, so it sees the erase and set_properties texts
        // already in place, and before the erase text is extended below.
        PlaneCurveTransformSchema.Enrich(operations);
        // Appends a further paragraph to the erase description. If the description were missing,
        // the null would concatenate as an empty string and only the new text would remain.
        foreach(var value in operations.OfType<JsonObject>().Where(value=>
            value["properties"]?["operation"]?["const"]?.GetValue<string>()=="erase"))
        {
            value["description"]=value["description"]?.GetValue<string>()+
                " Ray and Xline are real unbounded native construction curves, not "+
                "long finite Lines. base_point uses WCS XYZ millimeters; direction uses a "+
                "finite nonzero WCS XYZ vector and is normalized without changing its sign. "+
                "Ray starts at its base and extends only along that direction; Xline extends "+
                "both ways. Basic move/rotate/copy/erase and ordinary set_properties operate on "+
                "independent top-level entities in Model or active ordinary Paper; Paper creation "+
                "uses base/direction Z0. Placement uses the existing operation's declared XY/workplane "+
                "frame. No endpoint trimming, array source acquisition, length/area or finite bounds "+
                "is implied. Find existing objects by type/handle/selection; frame finite drawing "+
                "objects rather than an infinite entity. Dependent, model-owned, nested or "+
                "Field-bearing entities need their owning adapter. Missing Undo alone does not "+
                "block authorized work; reconcile any unknown before another write.";
        }
        // The transform_solid "transform" node is passed by reference as a JsonObject. The cast
        // throws if it is not an object.
        foreach(var value in BasicModelingSchema.FaceOperations((JsonObject)transformSolid["properties"]["transform"]!))
            operations.Add(value);
        foreach(var value in ModelManufacturingSchema.Operations())
            operations.Add(value);
        // The name must contain at least one non-whitespace character. "A" passes, but "   " fails
        // even though minLength 1 is met.
        var nameBody=Operation(
            "name_model_body",
            ("name",new JsonObject
            {
                ["type"]="string",["minLength"]=1,["pattern"]="\\S"
            }));
        nameBody["properties"]["handles"]["maxItems"]=1;
        // Added after Operation, so it is optional. It has no minLength, so "" is a legal value
        // for an unnamed solid.
        nameBody["properties"]["expected_name"]=new JsonObject
        {
            ["type"]="string",
            ["description"]=
                "Optional exact effective body name before renaming. Use an empty string for an unnamed solid."
        };
        nameBody["description"]=
            "Set the top-level 3D History caption of a parametric Model Space body. Select one body handle per name. A direct nonparametric DWG solid causes BODY_NAME_PERSISTENCE_UNAVAILABLE before the group is edited. The result includes part_name and the underlying history item name.";
        // From here on, branches are appended after the patching loops and keep exactly the text
        // their builders gave them.
        operations.Add(nameBody);
        operations.Add(transformCloud);
        operations.Add(DimensionFormatSchema.Edit());
        foreach(var value in TableEditingSchema.Operations())
            operations.Add(value);
        operations.Add(TableContentsSchema364.Operation());
        foreach(var value in TableValueEditingSchema336.Operations())
            operations.Add(value);
        foreach(var value in IndependentContourCornersSchema343.Operations())
            operations.Add(value);
        operations.Add(TableFormulaSchema343.Operation());
        operations.Add(TableFormulaRangeSchema350.Operation());
        operations.Add(NativeStretchSchema345.Operation());
        operations.Add(MLeaderGeometrySchema388.Operation());
        operations.Add(ModelFeatureReorderSchema345.Operation());
        operations.Add(ModelRebuildSchema419.Operation());
        operations.Add(ModelFeatureDeletionSchema378.Operation());
        operations.Add(ModelProfileRebindSchema349.Operation());
        operations.Add(ModelProfileRegionsSchema350.Operation());
        operations.Add(ModelProfileElementsSchema358.Operation());
        operations.Add(ModelExtrusionExtentsSchema351.Operation());
        operations.Add(ModelDatumPlaneSchema353.Create());
        operations.Add(ModelDatumPlaneRevisionSchema354.Operation());
        operations.Add(ModelDatumPlaneSchema353.MirrorOperation());
        operations.Add(TableCellLayoutSchema340.Operation());
        operations.Add(TableGridLayoutSchema341.Operation());
        operations.Add(ExtendedAnnotationSchema356.Edit());
        operations.Add(DimensionEditingSchema341.DisplayOperation());
        operations.Add(DimensionEditingSchema341.DefinitionOperation());
        // Each branch is deep-cloned before insertion, so the copy added here has no parent,
        // whatever else still holds the original.
        foreach(var value in ModelProfileLifecycleSchema340.Operations())
            operations.Add(value.DeepClone());
        operations.Add(ModelProfileLoftSchema446.Operation());
        foreach(var value in ModelSketchLifecycleSchema362.Operations())
            operations.Add(value.DeepClone());
        operations.Add(SketchConstraintSchema.Operation());
        operations.Add(ModelSketchConstraintParameterSchema379.Operation());
        operations.Add(ModelSketchConstraintRemovalSchema430.Operation());
        operations.Add(ModelSketchVisibilitySchema436.Operation());
        operations.Add(MTextFormatSchema.Operation());
        operations.Add(TextFormatSchema442.Operation());
        operations.Add(MLeaderInstanceSchema442.Operation());
        operations.Add(DynamicBlockPropertiesSchema.Operation());
        operations.Add(HatchPropertiesSchema.Edit());
        foreach(var value in HatchFillSchema377.Operations())
            operations.Add(value.DeepClone());
        foreach(var value in DimensionAssociationSchema385.Operations())
            operations.Add(value.DeepClone());
        operations.Add(HatchBoundarySchema349.Operation());
        // The association schema is one object whose variants sit in its own "oneOf", with a
        // shared description on the parent.
        var hatchAssociation=HatchAssociationSchema358.Operation();
        // The variants are flattened into top-level branches, so each becomes a direct alternative
        // of the operations oneOf.
        foreach(var value in hatchAssociation["oneOf"].AsArray())
        {
            // Cloning is required: each variant already belongs to the hatchAssociation oneOf
            // array and cannot be added to a second parent.
            var variant=value!.DeepClone().AsObject();
            // The parent's description is copied onto every variant, since a flattened branch
            // would otherwise carry none. It is cloned for the same single-parent reason.
            variant["description"]=hatchAssociation["description"]!.DeepClone();
            operations.Add(variant);
        }
        operations.Add(SolidImprintSchema393.Operation());
        operations.Add(BasicModelingSchema.BooleanOperation());
        operations.Add(SolidStockSchema353.OffsetOperation());
        operations.Add(SolidReplacementSchema409.Operation());
        operations.Add(RegionBooleanSchema.Edit());
        operations.Add(ModelFeatureRevolutionSchema.Operation());
        foreach(var value in DrawingCircleSchema.Operations())
            operations.Add(value);
        foreach(var value in DrawingProfileSchema.Operations())
            operations.Add(value);
        foreach(var value in CopyTransforms2dSchema407.Operations())
            operations.Add(value);
        operations.Add(DrawOrderSchema407.Operation());
        operations.Add(PointSchema408.PositionEdit());
        operations.Add(LegacyPolylineEditingSchema408.Operation());
        operations.Add(MLeaderTopologySchema431.Operation());
        operations.Add(WipeoutSchema431.Edit());
        operations.Add(AssociativeArraySchema431.Operation(true));
        operations.Add(AssociativeArraySchema431.Operation(false));
        foreach(var value in AssociativeArraySchema441.Creates())
            operations.Add(value);
        foreach(var value in AssociativeArraySchema441.Edits())
            operations.Add(value);
        // Top-level request: three UUID-shaped IDs, a digit-string revision, an optional
        // target_space, a units value fixed to Millimeters and a non-empty ordered operations
        // list. target_space is left out of "required" and defaults to "model". SerializeToElement
        // turns the finished node tree into a JsonElement.
        return JsonSerializer.SerializeToElement(Object(new()
        {
            ["bridge_instance_id"]=Id(),
            ["document_id"]=Id(),
            ["operation_id"]=Id(),
            ["expected_revision"]=revision,
            ["target_space"]=new JsonObject
            {
                ["enum"]=new JsonArray("model","paper"),
                ["default"]="model",
                ["description"]=
                    "Default Model; explicit paper edits only top-level entities owned by the active sheet, "+
                    "never model objects seen through a viewport or other layouts. Paper supports ordinary placement/properties, independent curve and polyline geometry edits, "+
                    "trim/extend/offset, native Region Boolean, dedicated annotation edits and ordinary "+
                    "static BlockReference root placement/copy/erase/appearance and the "+
                    "dedicated existing dynamic-property route. Block attributes use modify_structure with target_space=paper. Paper block placement requires CVPORT1. No "+
                    "model features, solids or contour assembly."
            },
            ["units"]=new JsonObject
            {
                ["type"]="string",
                ["const"]="Millimeters"
            },
            ["operations"]=new JsonObject
            {
                ["type"]="array",
                ["minItems"]=1,
                ["items"]=new JsonObject
                {
                    ["oneOf"]=operations
                },
                ["description"]=
                    "Ordered edits of existing handles; payload bytes and actual per-family scope apply, without a general source/body-count ceiling. Recovery is operation-specific. Copy sees prior edits; returned copied handles are available after this batch. No use after erase. Operations requiring a fresh ownership/topology/table snapshot are sole operations as described by their branches."
            }
        },"bridge_instance_id","document_id","operation_id","expected_revision",
        "units","operations"));
    }

    /// <summary>
    /// Builds one closed transform variant with "kind" pinned by const. Every supplied field is
    /// required after "kind"; for example,
    /// Transform("mirror",("plane_origin",…),("plane_normal",…)) requires kind, plane_origin and
    /// plane_normal.
    /// </summary>
    internal static JsonObject Transform(string kind,
        params (string Name,JsonObject Schema)[] fields)
    {
        // "kind" carries both "type" and "const", so a missing or non-string kind fails before the
        // const comparison.
        var properties=new JsonObject
        {
            ["kind"]=new JsonObject{["type"]="string",["const"]=kind}
        };
        // Field nodes are attached directly, so each call must pass freshly built schemas.
        foreach(var field in fields)
            properties[field.Name]=field.Schema;
        // As in Operation, the spread keeps the given field order, so the required list reads
        // "kind" followed by the field names.
        return Object(properties,
            ["kind",..fields.Select(field=>field.Name)]);
    }
}
