/*
 * Validates arguments for two solid analysis modes and packs them into GeometryAnalysisArguments:
 * containment takes one body handle plus a WCS XYZ point, and interference takes two handles and
 * no point. Also declares the record shapes for solid imprint edits, their reported changes and
 * face-based solid measurements. Every rejection is a DomainException with code INVALID_ARGUMENT
 * and false as its third argument.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class SolidGeometryAnalysisValidation
{
    public static IReadOnlyList<string> Modes { get; } = Array.AsReadOnly(new[] { "solid_containment", "solid_interference" });
    public static bool Handles(string mode) => Modes.Contains(mode);
    /// <summary>
    /// Checks run in a fixed order: mode, the required read fields, absence of workplane, handle
    /// count, then point. The first rule that fails decides the message.
    /// </summary>
    public static GeometryAnalysisArguments Parse(Arguments read, string mode, JsonElement input)
    {
        if (!Handles(mode)) throw new DomainException("INVALID_ARGUMENT", "Unknown solid analysis mode.", false);
        if (read.BridgeId is null || read.DocumentId is null || read.ExpectedRevision is null || read.Handles is null) throw new DomainException("INVALID_ARGUMENT", "Solid analysis requires explicit bridge/document/revision and body handles.", false);
        if (input.TryGetProperty("workplane", out _)) throw new DomainException("INVALID_ARGUMENT", "Solid analysis uses WCS geometry; workplane is not applicable.", false);
        // Only the count is compared. For example, containment with handles ["A","B"] fails here
        // before the point is examined.
        if (read.Handles.Length != (mode == "solid_containment" ? 1 : 2)) throw new DomainException("INVALID_ARGUMENT", mode == "solid_containment" ? "Solid containment requires one body handle and a WCS point." : "Solid interference requires exactly two distinct body handles.", false);
        double[]? point = null;
        if (mode == "solid_containment")
        {
            if (!input.TryGetProperty("point", out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3) throw new DomainException("INVALID_ARGUMENT", "Solid containment requires a WCS XYZ point.", false);
            // The throw inside Select runs while ToArray enumerates. For example, [0, 1e13, 2] is
            // rejected at its second element because 1e13 exceeds 1e12.
            point = value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) && Math.Abs(d) <= 1e12 ? d : throw new DomainException("INVALID_ARGUMENT", "Point coordinates must be finite numbers within ±1e12 drawing units.", false)).ToArray();
        }
        else if (input.TryGetProperty("point", out _)) throw new DomainException("INVALID_ARGUMENT", "Solid interference does not accept a point.", false);
        // Point stays null for interference, and the last argument is always null here.
        return new GeometryAnalysisArguments(read, mode, point, null);
    }
}

public sealed record SolidImprintCurve393(string Handle, string CurveToken);
/// <summary>
/// Passes the fixed kind "imprint_solid" and the same Targets array to the EditSpec base.
/// </summary>
public sealed record SolidImprintEditSpec393(string[] Targets, string TopologyToken, SolidImprintCurve393[] SourceCurves) : EditSpec("imprint_solid", Targets);
public sealed record SolidImprintSource393(EntityRef source, string curve_token);
public sealed record SolidImprintTopology393(string snapshot_token, int faces, int edges);
/// <summary>
/// Pairs before and after topology snapshots (token, face and edge counts) for one target with the
/// sources imprinted on it.
/// </summary>
public sealed record SolidImprintChange393(int operation_index, EntityRef target, SolidImprintSource393[] sources, SolidImprintTopology393 before, SolidImprintTopology393 after, bool topology_token_changed, int native_calls_completed, string observation_scope);
public sealed record SolidFaceSelection409(string Handle, string NativeId);
public sealed record SolidMeasurement409(string Mode, SolidFaceSelection409[] Faces, double[] Point);
