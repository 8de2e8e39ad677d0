/*
 * Edit request that sets a model datum plane to a new sketch plane.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Pins the base operation to "set_model_datum_plane" and forwards Targets as the base Handles.
/// </summary>
public sealed record ModelDatumPlaneRevisionSpec354(
    string[] Targets,
    string PlaneId,
    string ExpectedDatumToken,
    string ExpectedRevisionToken,
    string ExpectedLastItemId,
    string[] ExpectedMirrorIds,
    SketchPlaneSpec Plane,
    string[]? ExpectedDirectConsumerIds = null)
    : EditSpec(Operation: "set_model_datum_plane", Handles: Targets);
