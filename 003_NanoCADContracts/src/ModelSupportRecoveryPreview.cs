/*
 * Parses an optional JSON object that names a replacement WorkPlane by braced GUID. The GUID is
 * upper-cased, and the frame reference policy defaults to "preserve" when omitted.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Validated optional preview for replacing a missing WorkPlane with an exact current WorkPlane.</summary>
public sealed record ModelSupportRecoveryPreview(string PlaneId, string FrameReferencePolicy)
{
    public static ModelSupportRecoveryPreview Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new DomainException("INVALID_ARGUMENT", "support_recovery_preview requires a selected WorkPlane.");
        string plane = null, policy = null;
        foreach (var property in value.EnumerateObject())
        {
            // Each branch also requires that its field has not been seen yet, so a repeated name,
            // a wrong type, a malformed or all-zero GUID, an unlisted policy or an unknown name
            // all fall through to the throw.
            if (property.Name == "plane_id" && plane == null && property.Value.ValueKind == JsonValueKind.String && System.Guid.TryParseExact(property.Value.GetString(), "B", out var id) && id != System.Guid.Empty)
                plane = id.ToString("B").ToUpperInvariant();
            else if (property.Name == "frame_reference_policy" && policy == null && property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() is "preserve" or "use_target_datum")
                policy = property.Value.GetString();
            else throw new DomainException("INVALID_ARGUMENT", "Invalid, missing or repeated support recovery field: " + property.Name);
        }
        // plane_id is required, and an empty object fails here.
        if (plane == null) throw new DomainException("INVALID_ARGUMENT", "Select a specific replacement WorkPlane by its current plane_id.");
        return new ModelSupportRecoveryPreview(plane, policy ?? "preserve");
    }
}
