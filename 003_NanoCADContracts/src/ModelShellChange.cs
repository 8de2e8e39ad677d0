/*
 * Carries the outcome of a model shell operation as an immutable positional record.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Only previous_thickness is nullable; thickness is always set.
/// </summary>
public sealed record ModelShellChange(
    string operation,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string open_face_id,
    double thickness,
    double? previous_thickness,
    double volume_before,
    double volume_after,
    bool source_representation_replaced,
    string[] open_face_ids);
