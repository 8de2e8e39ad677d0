/*
 * Builds JSON Schema fragments for native annotations: create variants for arc-length dimensions,
 * jogged radial dimensions and feature control frames, an edit schema for one frame, and read and
 * change result shapes. Each private helper returns a new JsonObject on every call, because a
 * JsonNode can have only one parent and attaching a shared node twice would throw. Object marks
 * every listed field as required. Optional fields are therefore added to "properties" after Object
 * returns, which keeps them out of "required".
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ExtendedAnnotationSchema356
{
    private static JsonObject Text() => new() { ["type"]="string" };
    private static JsonObject InputStyle() => new(){["type"]="string",["minLength"]=1,["maxLength"]=255};
    private static JsonObject InputCodes() => new(){["type"]="string",["minLength"]=1,["description"]="Supplied native frame codes/text, including native rows/newlines; no fields or other control bytes. Whole request byte budget applies."};
    private static JsonObject Number() => new(){["type"]="number"};
    /// <summary>
    /// Input numbers are limited to ±1e9, while Number, used for read-back output, has no bounds.
    /// </summary>
    private static JsonObject InputNumber() => new(){["type"]="number",["minimum"]=-1e9,["maximum"]=1e9};
    private static JsonObject Point(int size=2) => new(){["type"]="array",["minItems"]=size,["maxItems"]=size,["items"]=Number()};
    private static JsonObject InputPoint() => new(){["type"]="array",["minItems"]=2,["maxItems"]=2,["items"]=InputNumber()};
    /// <summary>
    /// Every field passed in becomes required and extra properties are rejected; for example,
    /// Object(("a",x),("b",y)) gives required ["a","b"].
    /// </summary>
    private static JsonObject Object(params (string Name,JsonNode Schema)[] fields)=>new(){["type"]="object",["additionalProperties"]=false,["required"]=new JsonArray(fields.Select(f=>(JsonNode)JsonValue.Create(f.Name)).ToArray()),["properties"]=new JsonObject(fields.Select(f=>new KeyValuePair<string,JsonNode?>(f.Name,f.Schema)))};
    /// <summary>
    /// The property stays required wherever it is used, but it accepts either the wrapped schema or
    /// null.
    /// </summary>
    private static JsonObject Nullable(JsonObject value)=>new(){["anyOf"]=new JsonArray(value,new JsonObject{["type"]="null"})};
    internal static IEnumerable<JsonObject> Creates()
    {
        // Yields exactly three schemas in order: arc_length, jogged_radial, then Tolerance.
        foreach (var kind in new[]{"arc_length","jogged_radial"})
        {
            var f=new List<(string,JsonNode)>{("type",new JsonObject{["const"]="Dimension"}),("kind",new JsonObject{["const"]=kind}),("dimension_style",InputStyle())};
            // The kind selects which four required XY points are added; all use the bounded
            // InputPoint.
            foreach (var name in kind=="arc_length"?new[]{"center","xline1","xline2","arc_point"}:new[]{"center","chord_point","override_center","jog_point"}) f.Add((name,InputPoint()));
            // jog_angle is required only for jogged_radial and must lie strictly between 0 and π
            // radians.
            if(kind=="jogged_radial")f.Add(("jog_angle",new JsonObject{["type"]="number",["exclusiveMinimum"]=0,["exclusiveMaximum"]=Math.PI,["description"]="Native jog angle in radians, selected for the intended drawing."}));
            var o=Object(f.ToArray());
            // Added after Object, so layer and text_override are optional; a text_override of at
            // least two characters can hold the <> marker.
            o["properties"]!["layer"]=InputStyle();o["properties"]!["text_override"]=new JsonObject{["type"]="string",["minLength"]=2,["maxLength"]=256,["description"]="Plain literal affixes around exactly one <> measurement marker; no fields or format codes."};
            o["description"]=kind=="arc_length"?"Actual native ArcDimension in WCS/sheet XY. Equal-radius endpoint rays are ordered counterclockwise; arc_point selects placement inside that sector. Measurement is native arc length, not chord length. Plain <> affixes preserve the measurement. No source association is created.":"Actual native RadialDimensionLarge. center and chord_point define the real radius; override_center and jog_point control the drawing representation without moving source geometry. jog_angle is radians. No guessed default standard or source association.";
            yield return o;
        }

        // type, codes, position and dimension_style are required; rotation and layer are attached
        // afterwards, so they are optional.
        var t=Object(("type",new JsonObject{["const"]="Tolerance"}),("codes",InputCodes()),("position",InputPoint()),("dimension_style",InputStyle()));t["properties"]!["rotation"]=InputNumber();t["properties"]!["layer"]=InputStyle();t["description"]="Actual native FeatureControlFrame with supplied raw native codes/text, existing local dimension style and WCS/sheet XY position/rotation radians. Native rows/newlines are accepted; fields/control bytes are excluded. Request byte budget applies. The adapter does not select or validate GD&T/GOST/ISO semantics; use the drawing requirements and inspect actual glyphs. No lines/text reconstruction or automatic source association.";
        yield return t;
    }
    internal static JsonObject Edit()
    {
        // Each editable property is optional on its own, and minProperties below requires at least
        // one of them.
        var props=new JsonObject{["codes"]=InputCodes(),["position"]=InputPoint(),["rotation"]=InputNumber(),["dimension_style_handle"]=BasicModelingSchema.Handle(),["text_height"]=InputNumber(),["dimension_scale"]=InputNumber(),["text_gap"]=InputNumber()};
        // text_height and dimension_scale must be greater than zero on top of the ±1e9 bound,
        // while text_gap may be zero or negative within that range.
        props["text_height"]!.AsObject()["exclusiveMinimum"]=0;
        props["dimension_scale"]!.AsObject()["exclusiveMinimum"]=0;
        var value=new JsonObject{["type"]="object",["additionalProperties"]=false,["minProperties"]=1,["properties"]=props};
        // Exactly one handle is accepted per edit.
        var handles=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=BasicModelingSchema.Handle()};
        // The token must be exactly 64 hexadecimal characters in either case.
        var o=Object(("operation",new JsonObject{["const"]="set_tolerance"}),("handles",handles),("tolerance_token",new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{64}$"}),("properties",value));
        o["description"]="Edit one current independent native FeatureControlFrame using its complete fresh geometry.tolerance_token. Native codes, XY placement, radians rotation, existing dimension-style link and effective text height/scale/gap are editable. A style assignment adopts the native frame's observed effective style behavior; all unrequested fields and shared styles stay checked. Associated/field/annotative frames need their owning adapter. No association or invented tolerance interpretation. Target must have only this operation; native preview and post-Commit fresh-read checks accompany uncertain recovery/Undo.";
        return o;
    }
    /// <summary>
    /// Start and end parameters and both 3D leader points may be null, while the flags and symbol
    /// type are always present.
    /// </summary>
    internal static JsonObject ArcDetails()=>Object(("is_partial",new JsonObject{["type"]="boolean"}),("arc_start_parameter",Nullable(Number())),("arc_end_parameter",Nullable(Number())),("arc_symbol_type",new JsonObject{["type"]="integer"}),("has_leader",new JsonObject{["type"]="boolean"}),("leader1_point",Nullable(Point(3))),("leader2_point",Nullable(Point(3))),("scope",Text()));
    private static JsonObject NativeColor()=>Object(("method",Text()),("ColorIndex",new JsonObject{["type"]="integer"}),("Red",new JsonObject{["type"]="integer"}),("Green",new JsonObject{["type"]="integer"}),("Blue",new JsonObject{["type"]="integer"}),("HasColorName",new JsonObject{["type"]="boolean"}),("ColorName",Text()),("BookName",Text()));
    /// <summary>
    /// Read-back geometry uses unbounded 3D points for position, normal and direction; the token
    /// and the unavailable reason may be null.
    /// </summary>
    internal static JsonObject Read()=>Object(("annotation_kind",new JsonObject{["const"]="FeatureControlFrame"}),("geometry",Object(("codes",Text()),("position",Point(3)),("normal",Point(3)),("direction",Point(3)),("dimension_style_handle",Nullable(Text())),("text_style_handle",Nullable(Text())),("text_height",Number()),("dimension_scale",Number()),("text_gap",Number()),("border_color",NativeColor()),("text_color",NativeColor()))),("editable",new JsonObject{["type"]="boolean"}),("tolerance_token",Nullable(Text())),("unavailable_reason",Nullable(Text())),("observation_scope",Text()));
    /// <summary>
    /// The caller's reference is deep-cloned so that it can be attached here without being detached
    /// from its own parent; before and after each get separate Read trees.
    /// </summary>
    internal static JsonObject Change(JsonNode reference)=>Object(("operation_index",new JsonObject{["type"]="integer"}),("source_ref",reference.DeepClone()),("before",Read()),("after",Read()));
}
