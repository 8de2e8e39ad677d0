/*
 * Parses and validates a JSON request that rewrites chosen vertices on one leader line of a single
 * multileader, and builds a typed edit bound to a geometry token. Shape rejects unknown or
 * repeated fields before any value is read, and Parse then checks each field in turn, throwing
 * INVALID_ARGUMENT with the dotted path of the failing field. Batch keeps this edit alone in its
 * batch, and Token turns any object into an uppercase SHA-256 hex fingerprint of its serialized
 * JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The handles become Targets, and the base EditSpec always gets the operation name
/// set_mleader_vertices.
/// </summary>
public sealed record MLeaderGeometryEdit388(
    string[] Targets, string ExpectedGeometryToken, int LeaderLineIndex, MLeaderVertexEdit388[] Vertices)
    : EditSpec("set_mleader_vertices", Targets);

public static class MLeaderGeometryValidation388
{
    /// <summary>
    /// Every failure puts the JSON path before the message and repeats it in the details object, so
    /// callers can point at the exact field.
    /// </summary>
    private static DomainException Bad(string path, string message) =>
        new("INVALID_ARGUMENT", path + ": " + message, false, new { path });

    private static JsonElement Required(JsonElement value, string name, string path) =>
        value.TryGetProperty(name, out var result) ? result : throw Bad(path + "." + name, "Required field is missing.");

    /// <summary>
    /// Names are compared ordinally, so "Index" is unknown where "index" is allowed, and a key
    /// repeated in the raw JSON fails at its second occurrence.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] allowed)
    {
        if (value.ValueKind is not JsonValueKind.Object) { throw Bad(path, "Expected object."); }
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name) || !allowed.Contains(property.Name, StringComparer.Ordinal))
            {
                throw Bad(path + "." + property.Name, "Unknown or duplicate field.");
            }
        }
    }

    private static string Text(JsonElement value, string path)
        => value.ValueKind is JsonValueKind.String ? value.GetString()!
            : throw Bad(path, "Expected string.");

    /// <summary>
    /// TryGetInt32 rejects fractions such as 1.5 and values above int.MaxValue, and negatives are
    /// refused afterwards: 3 passes, while -1 and 2147483648 throw.
    /// </summary>
    private static int Index(JsonElement value, string path)
        => value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out int result) && result >= 0
            ? result : throw Bad(path, "Expected a nonnegative native Int32 index.");

    public static MLeaderGeometryEdit388 Parse(JsonElement value, string path, string[] handles)
    {
        Shape(value, path, "operation", "handles", "expected_geometry_token", "leader_line_index", "vertices");
        // The count of handles is checked before any field value is read.
        if (handles.Length != 1)
        {
            throw Bad(path + ".handles", "Select one existing exact native MText-content MLeader.");
        }
        if (Text(Required(value, "operation", path), path + ".operation") != "set_mleader_vertices")
        {
            throw Bad(path + ".operation", "Expected set_mleader_vertices.");
        }
        string expected = Text(Required(value, "expected_geometry_token", path), path + ".expected_geometry_token");
        if (expected.Length != 64 || expected.Any(c => !Uri.IsHexDigit(c)))
        {
            throw Bad(path + ".expected_geometry_token", "Read current geometry.leader_editing.geometry_token.");
        }
        int index = Index(Required(value, "leader_line_index", path), path + ".leader_line_index");
        JsonElement vertices = Required(value, "vertices", path);
        // An empty array is rejected as well as a value that is not an array.
        if (vertices.ValueKind is not JsonValueKind.Array || vertices.GetArrayLength() is 0)
        {
            throw Bad(path + ".vertices", "Supply nonempty distinct actual vertex indices and WCS XY/Z0 points.");
        }
        List<MLeaderVertexEdit388> parsed = [];
        HashSet<int> seen = [];
        int position = 0;
        foreach (var item in vertices.EnumerateArray())
        {
            // The position increments per element, so errors name paths such as path.vertices[2].
            string child = path + ".vertices[" + position++ + "]";
            Shape(item, child, "index", "point_wcs");
            int vertex = Index(Required(item, "index", child), child + ".index");
            if (!seen.Add(vertex)) { throw Bad(child + ".index", "Vertex indices must be distinct."); }
            JsonElement point = Required(item, "point_wcs", child);
            if (point.ValueKind is not JsonValueKind.Array || point.GetArrayLength() is not 3)
            {
                throw Bad(child + ".point_wcs", "Expected WCS XYZ drawing-length point.");
            }
            // A throw inside Select runs only when ToArray enumerates it, and its path names the
            // failing coordinate, e.g. point_wcs[1] for Y.
            var values = point.EnumerateArray().Select((v, i) =>
                v.ValueKind is JsonValueKind.Number && v.TryGetDouble(out double result) && double.IsFinite(result) && Math.Abs(result) <= 1e6
                    ? result : throw Bad(child + ".point_wcs[" + i + "]", "Expected finite drawing-length coordinate within +/-1000000 mm.")).ToArray();
            if (values[2] != 0d) { throw Bad(child + ".point_wcs[2]", "This ordinary leader edit preserves WCS XY/Z0."); }
            parsed.Add(new(vertex, new(values[0], values[1], 0d)));
        }
        // Uppercasing matches the uppercase hex that Convert.ToHexString gives in Token.
        MLeaderGeometryEdit388 result = new(handles, expected.ToUpperInvariant(), index, parsed.ToArray());
        // Checked against the 8388608 limit with no cancel callback.
        SerializedCapacity357.Check(result, 8388608L, null);
        return result;
    }

    public static void Batch(IReadOnlyList<EditSpec> operations)
    {
        // An empty list passes, and a list that holds this edit and anything else throws.
        if (operations.Any(e => e is MLeaderGeometryEdit388) && operations.Count != 1)
        {
            throw new DomainException(
                "INVALID_OPERATION_ORDER", "Native leader geometry requires its sole token-bound operation; inspect the retained result before subsequent edits.", false, null);
        }
    }

    /// <summary>
    /// cancel runs between the capacity check, serialization and hashing, so a cancellation can
    /// stop the work between stages.
    /// </summary>
    public static string Token<T>(T complete, Action cancel)
    {
        SerializedCapacity357.Check(complete, 8388608L, cancel);
        cancel();
        // The bytes depend on Wire.Json options, so changing them changes every token.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(complete, Wire.Json);
        cancel();
        string result = Convert.ToHexString(SHA256.HashData(json));
        cancel();
        return result;
    }
}
