/*
 * Reads one planar point from a JSON object, either as a literal coordinate under the field name
 * or as a native snap under that name plus "_snap".
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record PlanarPointInput(Point2? Point, NativeCurveSnap? Snap)
{
    public static PlanarPointInput Parse(JsonElement item, string field, string path)
    {
        bool plain = item.TryGetProperty(field, out JsonElement coordinate),
            with = item.TryGetProperty(field + "_snap", out JsonElement snap);
        // Equality catches both cases: both keys present or neither, e.g. no "center" and no
        // "center_snap".
        if (plain == with)
            throw InputError.Create(path + '.' + field,
              "Supply exactly one coordinate or " + field + "_snap.", null,
              "INVALID_ARGUMENT");
        return plain
          ? new(CreateValidation.PlanarLiteralPoint(item, field, path), null)
          : new(null, NativeCurveSnap.Parse(snap, path + '.' + field + "_snap"));
    }
}
