/*
 * Validates a JSON edit request that defines a datum plane by a planar face, a line lying in it
 * and an angle, and turns it into a ModelFaceDatumPlaneCreate356 spec. Selects lets a caller route
 * requests whose definition.kind is "face_angle" to Parse. Parse checks the outer field set, the
 * single target handle and the name, then the nested definition's fields, angle, tokens and ids.
 * The first failure throws an INVALID_ARGUMENT DomainException that carries the dotted JSON path
 * of the offending field.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Creates exactly one datum plane from one exact current native planar face,
/// one exact line lying in that face, and one finite native angular parameter.
/// </summary>
public sealed record ModelFaceDatumPlaneCreate356(string[] Targets, string ExpectedLastItemId, string Name, string FaceToken, string FaceId, string EdgeToken, string EdgeId, double NativeAngleRadians) : EditSpec("create_model_datum_plane", Targets);

/// <summary>
/// Native read of a line lying in a planar face and its relation to that face.
/// </summary>
public sealed record ModelFaceDatumPlaneRelationRead356(
    string kind, string source_body_id, string face_id, string edge_id,
    JsonElement face_geometry, JsonElement edge_geometry,
    string source_token, double unsigned_dihedral_radians,
    double? observed_native_parameter_radians, string angle_scope);

public static class ModelFaceDatumPlaneValidation356
{
    /// <summary>
    /// Every validation failure in this class goes through here, so callers always get the same
    /// error code with a path such as "edit.definition.face_token".
    /// </summary>
    private static DomainException Bad(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    private static string Text(JsonElement value, string key, string path)
    {
        if (!value.TryGetProperty(key, out var item) || item.ValueKind != JsonValueKind.String) throw Bad(path + "." + key, "Expected a string.");
        return item.GetString()!;
    }
    /// <summary>
    /// Only rejects names outside the list or names seen twice; it does not require any listed
    /// field to be present, so required fields are enforced later by the Text, Token and Id reads.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Bad(path, "Expected an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateObject()) if (!names.Contains(item.Name) || !seen.Add(item.Name)) throw Bad(path + "." + item.Name, "Unknown or duplicate field.");
    }
    /// <summary>
    /// Accepts exactly 64 hex digits in either case and returns them upper-cased, so "ab…" and
    /// "AB…" yield the same stored token.
    /// </summary>
    private static string Token(JsonElement value, string key, string path)
    {
        var token = Text(value, key, path);
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Bad(path + "." + key, "Read the current native face/edge inventory token.");
        return token.ToUpperInvariant();
    }
    /// <summary>
    /// Returns false when definition is absent, is not an object, or has a kind that is not the
    /// string "face_angle".
    /// </summary>
    public static bool Selects(JsonElement value) => value.TryGetProperty("definition", out var d) && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == "face_angle";
    public static EditSpec Parse(JsonElement value, string path, string[] handles)
    {
        Shape(value, path, "operation", "handles", "expected_last_item_id", "name", "definition");
        // The datum is created in exactly one part, so any other handle count is refused before
        // the rest of the body is read.
        if (handles.Length != 1) throw Bad(path, "Choose one exact current native part.");
        var name = Text(value, "name", path);
        if (name.Length > 255 || !BlockWriteValidation.OrdinaryName(name)) throw Bad(path + ".name", "Choose an ordinary native datum name.");
        var d = value.GetProperty("definition"); var dp = path + ".definition";
        Shape(d, dp, "kind", "face_token", "face_id", "edge_token", "edge_id", "native_angle_radians");
        if (Text(d, "kind", dp) != "face_angle") throw Bad(dp, "Use the native planar-face/lying-line/angular definition.");
        // Both bounds are inclusive, so -pi and pi are accepted; NaN, infinities and numbers that
        // do not fit a double are rejected.
        if (!d.TryGetProperty("native_angle_radians", out var angle) || angle.ValueKind != JsonValueKind.Number || !angle.TryGetDouble(out var angleValue) || !double.IsFinite(angleValue) || angleValue is < -Math.PI or > Math.PI) throw Bad(dp + ".native_angle_radians", "Use a finite native angular parameter in radians between -pi and pi.");
        // Arguments are evaluated left to right, so when several ids or tokens are bad, the error
        // reports the first in this order.
        return new ModelFaceDatumPlaneCreate356(
            handles,
            ModelDatumPlaneValidation353.Id(value, "expected_last_item_id", path),
            name,
            Token(d, "face_token", dp),
            ModelDatumPlaneValidation353.Id(d, "face_id", dp),
            Token(d, "edge_token", dp),
            ModelDatumPlaneValidation353.Id(d, "edge_id", dp),
            angleValue);
    }
}
