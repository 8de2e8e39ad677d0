/*
 * Declares records for the results of solid operations: source-to-part mappings for separation and
 * slicing, an offset edit, and a stock change holding before and after geometry. SolidShellSide353
 * reads a shell side from JSON and turns a thickness into a signed native offset distance.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

public sealed record SolidSeparationMapping(int operation_index, EntityRef source, EntityRef[] parts);
public sealed record SolidSliceMapping(int operation_index, EntityRef source, EntityRef positive, EntityRef negative);

/// <summary>
/// Passes the fixed kind "offset_solid" and the same Targets up to EditSpec.
/// </summary>
public sealed record SolidOffsetEdit353(string[] Targets, string TopologyToken, double Distance) : EditSpec("offset_solid", Targets);
public sealed record SolidStockBounds353(double[] min, double[] max);

public sealed record SolidStockGeometry353(
    double volume,
    SolidStockBounds353 bounds_wcs,
    bool? native_brep_validated,
    string native_brep_validation_unavailable_reason);

public sealed record SolidStockChange353(
    int operation_index,
    string operation,
    EntityRef source_ref,
    string boundary_mode,
    string side,
    double native_offset_distance,
    string[] removed_face_ids,
    SolidStockGeometry353 before,
    SolidStockGeometry353 after,
    string observation_scope = "actual whole-body WCS bounds and native volume; no general wall-thickness or clearance measurement",
    string construction_method = "native_shell_body");

public static class SolidShellSide353
{
    /// <summary>
    /// A missing "side" property yields "inward"; a non-string or any other string throws, with
    /// path prefixed to the message.
    /// </summary>
    public static string Parse(JsonElement item, string path)
    {
        if (!item.TryGetProperty("side", out var element))
        {
            return "inward";
        }

        if (element.ValueKind == JsonValueKind.String &&
            element.GetString() is "inward" or "outward")
        {
            return element.GetString();
        }

        throw new DomainException("INVALID_ARGUMENT", path + ".side: Use inward or outward.", false, null);
    }

    /// <summary>
    /// Inward shells offset negatively, so thickness 2 inward gives -2 and outward gives 2; any
    /// other side throws.
    /// </summary>
    public static double NativeOffset(string side, double thickness) => side switch
    {
        "inward" => -thickness,
        "outward" => thickness,
        _ => throw new DomainException("INVALID_ARGUMENT", "Unknown shell side.", false, null),
    };
}
