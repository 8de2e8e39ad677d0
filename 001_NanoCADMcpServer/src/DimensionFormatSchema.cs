/*
 * Builds JSON Schema trees for a request that edits the format of one dimension and for the format
 * data read back from one. Edit puts together small local factories and BoundedNumber into a
 * request schema, while Read returns an output schema that gives types only. Every shared fragment
 * comes from a factory call rather than a reused instance, because a System.Text.Json node can
 * have only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class DimensionFormatSchema
{
    /// <summary>
    /// The target object is both the property map of the returned schema and the holder of the
    /// format schema, which is attached under its own "properties" key.
    /// </summary>
    internal static JsonObject Edit()
    {
        // Non-empty string of at most 255 characters, used for dimension_style.
        static JsonObject S() => new()
        {
            ["type"]="string",
            ["minLength"]=1,
            ["maxLength"]=255
        };
        // Digit counts from 0 to 8, shared by the linear, angular and tolerance precision fields.
        static JsonObject Precision() => new()
        {
            ["type"]="integer",
            ["minimum"]=0,
            ["maximum"]=8
        };
        // Deviations share the signed range from BoundedNumber() and differ only in their description. The
        // lower one is stored negated, so 0.1 becomes a DIMTM of -0.1.
        static JsonObject Deviation(string description)
        {
            // Each call gets a fresh node, so setting the description changes only this property's
            // schema.
            JsonObject n=BoundedNumber();
            n["description"]=description;
            return n;
        }
        // Exactly one handle of 1 to 16 hex digits: "1F3" passes, while an empty string or 17
        // digits fail.
        JsonObject target=new() {["operation"]=new JsonObject{["type"]="string",["const"]="set_dimension_format"},["handles"]=new JsonObject{
            ["type"]="array",["minItems"]=1,["maxItems"]=1,
            ["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}
        } };
        // An empty format object is rejected by minProperties, and unknown keys are rejected by
        // additionalProperties.
        JsonObject format=new() {
            ["type"]="object",["additionalProperties"]=false,["minProperties"]=1,
            ["properties"]=new JsonObject {
                ["dimension_style"]=S(),["text_height"]=BoundedNumber(true),["arrow_size"]=new JsonObject{
                    ["type"]="number",["minimum"]=0,["maximum"]=1e9
                },
                ["dimension_scale"]=BoundedNumber(true),
                ["linear_precision"]=Precision(),["angular_precision"]=Precision(),
                ["decimal_separator"]=new JsonObject{["enum"]=new JsonArray(".",",")},
                ["tolerance_mode"]=new JsonObject{["enum"]=new JsonArray("none","deviation","limits")},
                ["upper_deviation"]=Deviation("Signed native DIMTP value; no measurement-unit or DIMLFAC conversion is applied."),
                ["lower_deviation"]=Deviation("Signed lower deviation stored as negative DIMTM; no measurement-unit or DIMLFAC conversion is applied."),
                ["tolerance_precision"]=Precision()
            }
        };
        target["properties"]=format;
        // All three top-level fields are required and no others are allowed.
        return new() {
            ["type"]="object",["additionalProperties"]=false,
            ["properties"]=target,
            ["required"]=new JsonArray("operation","handles","properties"),
            ["description"]="Edit the format of one existing native aligned, rotated, radial, diametric, angular or ordinate dimension. Read inspect_objects geometry.format and actual dimension_styles first. Text/arrow sizes are drawing millimeters; dimension_scale is dimensionless. Assigning dimension_style preserves existing per-object overrides; provide desired effective fields explicitly. Deviations are literal native DIMTP and signed negative DIMTM values, NOT universally millimeters or geometry.measurement radians; no DIMLFAC or angular/display-unit conversion is applied. Use the dimension's actual unit convention; do not infer it from measurement_unit. Supply both deviations and select deviation/limits. No invented tolerances: use the task or applicable standard. Measurement references, source geometry and text override are retained; native label placement may adapt. Does not create a driving constraint or associative link. A target must have only format edits in this batch; distinct dimensions may be formatted together. Unknown custom Dimension types/fields are excluded; no manual label-movement policy is changed."
        };
    }

    /// <summary>
    /// Output schema with types only and no ranges; deviation_units is a fixed label telling
    /// readers that deviations are raw native values.
    /// </summary>
    internal static JsonObject Read()
    {
        // Each call returns a new node, so one instance is never attached to two parents.
        static JsonObject N()=>new(){["type"]="number"};
        static JsonObject I()=>new(){["type"]="integer"};
        return new() {["type"]="object",["additionalProperties"]=false,
            ["properties"]=new JsonObject{
                ["text_height"]=N(),["arrow_size"]=N(),["dimension_scale"]=N(),
                ["linear_precision"]=I(),["angular_precision"]=I(),
                ["decimal_separator"]=new JsonObject{["type"]="string"},
                ["tolerance_mode"]=new JsonObject{["type"]="string"},
                ["upper_deviation"]=N(),["lower_deviation"]=N(),["tolerance_precision"]=I(),
                ["deviation_units"]=new JsonObject{["type"]="string",["const"]="native_DIMTP_signed_DIMTM_no_conversion"},
                ["linear_factor"]=N(),["linear_unit_format"]=I(),["angular_unit_format"]=I(),
                ["text_style_handle"]=new JsonObject{["type"]="string"}
            }};
    }

    /// <summary>
    /// With positive set the range is (0, 1e9], so 0 fails; otherwise it is [-1e9, 1e9], so 0 and
    /// negative values pass.
    /// </summary>
    internal static JsonObject BoundedNumber(bool positive=false)
    {
        if(positive) return new(){["type"]="number",["exclusiveMinimum"]=0,["maximum"]=1e9};
        return new(){["type"]="number",["minimum"]=-1e9,["maximum"]=1e9};
    }
}
