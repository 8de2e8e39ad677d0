/*
 * Validates one JSON edit item that replaces a Hatch boundary and builds a SetHatchBoundarySpec349
 * from it, alongside records for the read, change and output shapes. Parse checks the item's exact
 * field set with Shape and requires a 64-hex-digit token. It then parses the outer loop and each
 * hole through Loop, which uses Point and Number for coordinates. Each failure in these helpers
 * raises an INVALID_ARGUMENT DomainException carrying the JSON path of the bad field. Batch
 * separately checks a whole collection of parsed edits.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record HatchBoundaryRead349(bool candidate, string scope, string[] required_inputs, string coordinate_system);

public sealed record HatchBoundaryChange349(int operation_index, EntityRef hatch_ref, string hatch_token, int previous_loop_count, int loop_count, int hole_count, string boundary_scope, string[] warnings);

public sealed record HatchBoundaryOutput349(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, HatchBoundaryChange349[] hatch_boundary_changes);

/// <summary>Independent OCS <c>double[2]</c> wire contract for native exact PTH boundary replacement.</summary>
public static class HatchBoundaryValidation349
{
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });

    /// <summary>
    /// Rejects any property outside fields or seen twice, since a JsonElement can hold repeated
    /// names and the HashSet catches them. It then requires every listed field. For example, fields
    /// kind and vertices with an object holding kind, vertices and extra fails at path.extra.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected an object.");
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            if (!names.Add(property.Name) || !fields.Contains(property.Name))
                throw Invalid($"{path}.{property.Name}", "Unknown or duplicate field.");
        foreach (string field in fields)
            if (!value.TryGetProperty(field, out _))
                throw Invalid($"{path}.{field}", "Required field.");
    }

    /// <summary>
    /// Also fails when item is not an object, so Loop can read kind before Shape picks the allowed
    /// field set.
    /// </summary>
    private static string Text(JsonElement item, string field, string path)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(field, out JsonElement property) || property.ValueKind != JsonValueKind.String)
            throw Invalid($"{path}.{field}", "Expected a string.");
        return property.GetString()!;
    }

    private static double Number(JsonElement value, string path)
    {
        // NaN, infinities and magnitudes above 1e9 fail, while exactly 1e9 passes.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number) || !double.IsFinite(number) || Math.Abs(number) > 1e9)
            throw Invalid(path, "Expected a finite native coordinate within +/-1e9.");
        // The constant pattern matches -0.0 as well, so negative zero comes back as plain 0.
        return number is 0 ? 0 : number;
    }

    private static Point2 Point(JsonElement value, string path)
    {
        // Three-element XYZ arrays are rejected as well as shorter ones.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2) throw Invalid(path, "Use an OCS XY pair.");
        return new(Number(value[0], $"{path}[0]"), Number(value[1], $"{path}[1]"));
    }

    private static HatchBoundaryLoop349 Loop(JsonElement value, string path)
    {
        string kind = Text(value, "kind", path);
        if (kind == "polygon")
        {
            Shape(value, path, "kind", "vertices");
            JsonElement vertices = value.GetProperty("vertices");
            if (vertices.ValueKind != JsonValueKind.Array || vertices.GetArrayLength() < 3) throw Invalid($"{path}.vertices", "Use at least three polygon vertices without a repeated closing vertex.");
            // Polygon loops carry vertices, a null center and radius 0, and each point's error
            // path names its index.
            return new(kind, [.. vertices.EnumerateArray().Select((point, index) => Point(point, $"{path}.vertices[{index}]"))], null, 0);
        }
        if (kind == "circle")
        {
            Shape(value, path, "kind", "center", "radius");
            double radius = Number(value.GetProperty("radius"), $"{path}.radius");
            // Zero passes Number but fails here.
            if (radius <= 0) throw Invalid($"{path}.radius", "Circle radius must be positive.");
            return new(kind, null, Point(value.GetProperty("center"), $"{path}.center"), radius);
        }
        throw Invalid($"{path}.kind", "Use polygon or circle. Native curves are not sampled into polygons.");
    }

    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, "operation", "handles", "hatch_token", "outer_loop", "holes");
        // handles comes from the caller rather than the item and must hold exactly one entry.
        if (Text(item, "operation", path) != "set_hatch_boundary" || handles.Length != 1)
            throw Invalid(path, "Address one exact native Hatch per boundary operation.");
        string token = Text(item, "hatch_token", path);
        if (token.Length != 64 || !token.All(Uri.IsHexDigit)) throw Invalid($"{path}.hatch_token", "Read the current exact geometry.editing.hatch_token.");
        JsonElement holes = item.GetProperty("holes");
        if (holes.ValueKind != JsonValueKind.Array) throw Invalid($"{path}.holes", "Use an array; empty explicitly removes all holes.");
        return new SetHatchBoundarySpec349(
            handles,
            token.ToUpperInvariant(),
            Loop(item.GetProperty("outer_loop"), $"{path}.outer_loop"),
            [.. holes.EnumerateArray().Select((hole, index) => Loop(hole, $"{path}.holes[{index}]"))]);
    }

    public static void Batch(IReadOnlyCollection<EditSpec> edits)
    {
        // Batches without boundary edits are left unrestricted.
        if (!edits.Any(edit => edit is SetHatchBoundarySpec349)) return;
        // The distinct count equals the edit count only when no handle repeats, given one handle
        // per edit. Two edits on the same handle give 1 against 2 and fail.
        if (edits.Any(edit => edit is not SetHatchBoundarySpec349) ||
            edits.SelectMany(edit => edit.Handles).Distinct(StringComparer.Ordinal).Count() != edits.Count)
            throw new DomainException("INVALID_OPERATION_ORDER", "Boundary replacement uses a dedicated batch of distinct Hatches; read each token after any preceding operation.", false, null);
    }
}
