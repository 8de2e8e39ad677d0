/*
 * Validates the JSON request for editing one native feature-control frame and also supplies
 * geometry checks for arc and jog dimension inputs. ParseTolerance uses Shape to reject unknown or
 * repeated fields, then checks each requested property with the matching helper, using Codes,
 * Text, Number or Point. Each check throws a DomainException with code INVALID_ARGUMENT and the
 * failing JSON path. The parsed values themselves are discarded; the result keeps the uppercased
 * token and a cloned copy of the raw properties object.
 */
using System.Text;
using System.Text.Json;
namespace NanoCAD.Contracts;
public sealed record ToleranceFrameRead356(string annotation_kind, JsonElement geometry, bool editable, string tolerance_token, string unavailable_reason, string observation_scope);
public sealed record ToleranceFrameChange356(int operation_index, EntityRef source_ref, ToleranceFrameRead356 before, ToleranceFrameRead356 after);
public static class ExtendedAnnotationValidation356
{
    static DomainException Bad(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message);
    static JsonElement R(JsonElement v, string n, string p) => v.TryGetProperty(n, out var x) ? x : throw Bad(p + "." + n, "Required field.");
    /// <summary>
    /// Field names are compared ordinally, so a differently cased name counts as unknown. The
    /// HashSet catches a name that appears twice in the same object.
    /// </summary>
    static void Shape(JsonElement v, string p, params string[] fields) {
        if (v.ValueKind != JsonValueKind.Object) throw Bad(p, "Expected object.");
        var seen = new HashSet<string>();
        foreach (var field in v.EnumerateObject()) if (!seen.Add(field.Name) || !fields.Contains(field.Name, StringComparer.Ordinal)) throw Bad(p + "." + field.Name, "Unknown/duplicate field.");
    }
    public static string Codes(JsonElement value, string path) {
        if (value.ValueKind != JsonValueKind.String) throw Bad(path, "Expected native feature-control-frame codes.");
        string s = value.GetString()!;
        // A strict UTF-8 encoder throws on unpaired surrogates, so counting bytes is enough to
        // reject such strings without keeping any output.
        try { new UTF8Encoding(false, true).GetByteCount(s); } catch (EncoderFallbackException) { throw Bad(path, "Invalid Unicode."); }
        // Codes may span several rows, so carriage return and line feed are let through, while
        // Text rejects every control character.
        if (s.Length == 0 || s.Contains("%<") || s.Any(c => char.IsControl(c) && c != '\n' && c != '\r')) throw Bad(path, "Use nonempty native feature-control-frame text/codes without fields or control bytes; native rows/newlines are permitted.");
        return s;
    }
    static string Text(JsonElement v, string p) => v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) && !v.GetString()!.Any(char.IsControl) ? v.GetString()! : throw Bad(p, "Expected visible native style/token text.");
    /// <summary>
    /// With positive set, zero is rejected as well as negatives; 1e10 fails the magnitude limit
    /// whatever the flag.
    /// </summary>
    static double Number(JsonElement v, string p, bool positive = false) => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) && double.IsFinite(d) && Math.Abs(d) <= 1000000000 && (!positive || d > 0) ? d : throw Bad(p, "Expected finite native value within +/-1e9 and declared sign.");
    static Point2 Point(JsonElement v, string p) => v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2 ? new(Number(v[0], p), Number(v[1], p)) : throw Bad(p, "Use WCS/sheet XY millimeters.");
    public static void ArcGeometry(Point2 center,Point2 first,Point2 second,Point2 arc,string path){
        double r1=AngularDimensionGeometry.Length(center,first),r2=AngularDimensionGeometry.Length(center,second),t=AngularDimensionGeometry.Turn(AngularDimensionGeometry.Difference(first,center),AngularDimensionGeometry.Difference(second,center));
        // Radii must agree within 1e-7, and the swept turn must stay short of both zero and a full
        // circle by 1e-8. The arc point must sit off the center and inside the sector that starts
        // at the first endpoint.
        if(r1<=1e-7||Math.Abs(r1-r2)>1e-7||t<=1e-8||t>=2*Math.PI-1e-8||AngularDimensionGeometry.Length(center,arc)<=1e-7||!AngularDimensionGeometry.InSector(center,AngularDimensionGeometry.Difference(first,center),arc,t))throw Bad(path,"Use distinct equal-radius circular endpoints ordered counterclockwise and an arc placement point strictly inside that selected sector.");
    }
    public static void JogGeometry(Point2 center,Point2 chord,Point2 fake,Point2 jog,double angle,string path)
    {
        if(AngularDimensionGeometry.Length(center,chord)<=1e-7||AngularDimensionGeometry.Length(fake,jog)<=1e-7||angle<=0||angle>=Math.PI)throw Bad(path,"Use a nonzero native radius, distinct override-center/jog points and jog_angle radians strictly between0 and pi.");
    }
    public static EditSpec ParseTolerance(JsonElement v, string path, string[] handles)
    {
        Shape(v, path, "operation", "handles", "tolerance_token", "properties");
        if (handles.Length != 1) throw Bad(path, "Address one exact native feature-control frame.");
        // The token must be exactly 64 hexadecimal digits. It is uppercased on return, so
        // lowercase input is accepted.
        string token = Text(R(v, "tolerance_token", path), path); if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Bad(path, "Read the complete current tolerance_token.");
        var properties = R(v, "properties", path); Shape(properties, path + ".properties", "codes", "position", "rotation", "dimension_style_handle", "text_height", "dimension_scale", "text_gap");
        // An empty properties object would pass Shape, so it is rejected here.
        if (!properties.EnumerateObject().Any()) throw Bad(path, "Request at least one native frame property.");
        foreach (var field in properties.EnumerateObject()) switch (field.Name)
            {
                case "codes": Codes(field.Value, path); break;
                case "position": Point(field.Value, path); break;
                case "dimension_style_handle": Validation.NormalizeHandle(Text(field.Value, path)); break;
                case "text_height": case "dimension_scale": Number(field.Value, path, true); break;
                // Because Shape limits the names, only rotation and text_gap reach this branch,
                // and they may take either sign.
                default: Number(field.Value, path); break;
            }
        // Cloning lets the properties element outlive the JsonDocument that the request was parsed
        // from.
        return new ToleranceEdit356(handles, token.ToUpperInvariant(), properties.Clone());
    }
}
