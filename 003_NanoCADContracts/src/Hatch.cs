/*
 * Request and result shapes for a hatch fill edit: the spec names targets plus a fill token, kind,
 * gradient and pattern, and the output adds hatch fill change entries to the usual modified,
 * erased, created and copied lists.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Space is nullable, so a pattern may omit it.
/// </summary>
public sealed record HatchFillPattern377(
    string Type,
    string Name,
    double Angle,
    double Scale,
    Point2 Origin,
    bool Double,
    double? Space);

/// <summary>
/// Fixes the base operation name to set_hatch_fill.
/// </summary>
public sealed record SetHatchFill377(
    string[] Targets,
    string FillToken,
    string Kind,
    HatchGradient377 Gradient,
    HatchFillPattern377 Pattern)
    : EditSpec("set_hatch_fill", Targets);

public sealed record HatchFillChange377(
    int operation_index,
    EntityRef hatch_ref,
    string fill_token,
    string fill_kind,
    string[] source_handles,
    string[] warnings);

public sealed record HatchFillOutput377(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    HatchFillChange377[] hatch_fill_changes);
