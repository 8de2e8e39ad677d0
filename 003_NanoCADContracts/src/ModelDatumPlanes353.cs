/*
 * Declares the datum plane creation edit, sent as "create_model_datum_plane", optionally carrying
 * a sketch and its expected support for recovery.
 */
namespace NanoCAD.Contracts;

public sealed record ModelSketchSupportRecoveryContext440(string SketchId, string ExpectedSupportId);

public sealed record ModelDatumPlaneCreate353(string[] Targets, string ExpectedLastItemId, string Name, SketchPlaneSpec Plane, ModelSketchSupportRecoveryContext440? RecoveryContext = null) : EditSpec("create_model_datum_plane", Targets);
