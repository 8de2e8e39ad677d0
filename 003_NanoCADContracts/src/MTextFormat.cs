/*
 * Describes MText formatting as serializable records: a reported format state, editing metadata, a
 * change set whose fields are all optional, and an edit spec bound to an MText token. A batch
 * check rejects any batch where another edit names the first handle of an MText format edit.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record MTextFormatChange(
    EntityRef source_ref, string mtext_token, EntityRef text_style_ref,
    double text_height, double width, string attachment,
    string line_spacing_style, double line_spacing_factor,
    double[] direction_wcs, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[] warnings = null);
/// <summary>
/// When the token or unavailable reason is null, that property is left out of the written JSON.
/// </summary>
public sealed record MTextEditingMetadata(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string mtext_token, bool editable,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string unavailable_reason = null);

/// <summary>
/// Each field defaults to null, so a change set can carry any subset of properties.
/// </summary>
public sealed record MTextFormatChanges(
    string TextStyleHandle = null, double? TextHeight = null,
    double? Width = null, string Attachment = null,
    string LineSpacingStyle = null, double? LineSpacingFactor = null,
    Point3 DirectionWcs = null);
public sealed record SetMTextFormatSpec(string[] Targets, string MTextToken,
                                        MTextFormatChanges Properties)
    : EditSpec("set_mtext_format", Targets)
{
    public string[] Targets { get; init; } = Targets;
}

// An MText format edit owns the target's whole current token. Separate fields
// in parallel requests create avoidable ordering races and cannot be repeated
// until a refresh; require one requested combined conversion.
public static class MTextFormatValidation
{
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // Handles compare case-insensitively, so a format edit on "1A" beside any other edit on
        // "1a" throws.
        foreach (var edit in edits.OfType<SetMTextFormatSpec>())
            if (edits.Any(other => !ReferenceEquals(other, edit)
                && other.Handles.Contains(edit.Handles[0], StringComparer.OrdinalIgnoreCase)))
                throw new DomainException("INVALID_OPERATION_ORDER",
                    "Combine all requested MText format fields in one token-bound edit per target; refresh its token before another edit.");
    }
}
