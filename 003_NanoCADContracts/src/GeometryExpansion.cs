/*
 * Declares contract records for lofted solids, mirror edits and multileader vertex edits, and
 * parses the arguments of the loft guide contact analysis. Parse accepts either one guide handle
 * or a list of guide handles. It passes the bridge, document, revision and section handles on to
 * the shared inspect_objects parser. It then checks that the caller supplied exactly one guide
 * form and that no guide is also a section.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record CircularLoftSection(Point3 Center, double Radius);

public sealed record LoftedSolidSpec(string Interpolation, CircularLoftSection[] Sections, string LayerName)
    : EntitySpec("Solid3d", LayerName);

public static class LoftGuideContacts
{
    public const string Mode = "loft_guide_contacts";
    /// <summary>
    /// Property names are tracked so a repeated key is rejected instead of silently overwritten;
    /// "mode" is accepted but not stored.
    /// </summary>
    internal static GeometryAnalysisArguments Parse(JsonElement input)
    {
        var names = new HashSet<string>(StringComparer.Ordinal); var supplied = new Dictionary<string, JsonElement>(); string? single = null; string[]? guides = null;
        foreach (var property in input.EnumerateObject())
        {
            if (!names.Add(property.Name)) throw Invalid("Duplicate argument: " + property.Name);
            switch (property.Name) { case "guide_handle": if (property.Value.ValueKind != JsonValueKind.String) throw Invalid("guide_handle must be a handle string."); single = Validation.NormalizeHandle(property.Value.GetString()); break;
                // Each list entry is normalized before the distinctness check, so two spellings
                // that normalize to the same handle count as duplicates.
                case "guide_handles": if (property.Value.ValueKind != JsonValueKind.Array || property.Value.GetArrayLength() == 0) throw Invalid("guide_handles must contain at least one guide."); guides = property.Value.EnumerateArray().Select(handle => handle.ValueKind == JsonValueKind.String ? Validation.NormalizeHandle(handle.GetString()) : throw Invalid("Each guide must be a handle string.")).ToArray(); if (guides.Distinct().Count() != guides.Length) throw Invalid("Guide handles must be distinct."); break;
                case "bridge_instance_id": case "document_id": case "expected_revision": case "handles": supplied.Add(property.Name, property.Value); break;
                default: throw Invalid("Unknown loft guide argument: " + property.Name);
                case "mode": break; } }
        // Only the four forwarded properties reach the shared parser, so its own rules for bridge,
        // document, revision and handles apply unchanged.
        var parsed = Validation.Parse("inspect_objects", Wire.Element(supplied));
        // Comparing the two null tests rejects both "neither guide form" and "both guide forms" in
        // one condition.
        if ((single is null) == (guides is null) || parsed.BridgeId is null || parsed.DocumentId is null || parsed.ExpectedRevision is null || parsed.Handles is not { Length: > 0 }) throw Invalid("Supply exactly one of guide_handle or guide_handles, ordered section handles and an explicit bridge, document and revision.");
        // After the previous check exactly one guide form is set, so the fallback wraps the single
        // handle into a one-element list.
        if (parsed.Handles.Intersect(guides ?? [single!]).Any()) throw Invalid("The guide cannot also be a section.");
        return new GeometryAnalysisArguments(parsed, Mode, null, null) { GuideHandle = single, GuideHandles = guides };
    }
    private static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);
}

public sealed record MLeaderVertexEdit388(int Index, Point3 PointWcs);

public sealed record Mirror2dSpec(
    string[] Targets, Point2 Start, Point2 End, bool Copy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null) : EditSpec("mirror", Targets);
