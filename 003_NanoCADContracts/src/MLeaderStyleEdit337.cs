/*
 * Immutable records: an edit that wraps optional style property changes and passes Kind to
 * StructureEdit, plus two result shapes.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Every property is nullable, and the last six default to null, so positional callers may omit
/// them.
/// </summary>
public sealed record MLeaderStyleChanges337(
    string? TextStyleHandle,
    double? TextHeight,
    double? ArrowSize,
    double? LandingGap,
    double? DoglegLength,
    bool? EnableLanding,
    bool? EnableDogleg,
    double? Scale,
    string? LeaderLinetypeHandle,
    int? LeaderLineweight,
    int? LeaderColorAci,
    RgbColor? LeaderColorRgb,
    int? TextColorAci,
    RgbColor? TextColorRgb,
    bool? EnableFrameText = null,
    string? TextAlignment = null,
    string? TextAttachmentType = null,
    string? TextAngleType = null,
    string? TextAttachmentLeft = null,
    string? TextAttachmentRight = null);

/// <summary>
/// Kind is forwarded to the StructureEdit base constructor, and Name and ExpectedName may be
/// omitted.
/// </summary>
public sealed record MLeaderStyleEdit337(
    string Kind,
    string SourceHandle,
    string SourceToken,
    MLeaderStyleChanges337 Properties,
    string? Name = null,
    string? ExpectedName = null) : StructureEdit(Kind);

public sealed record MLeaderStyleEditing337(string style_token);

/// <summary>
/// effective_settings holds arbitrary JSON, and the mask flag is false unless set.
/// </summary>
public sealed record MLeaderStyleLeaderRead337(
    EntityRef style_ref,
    JsonElement effective_settings,
    bool complete_override_mask_available = false);
