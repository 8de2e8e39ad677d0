/*
 * Declares two model profile edits: one creates a profile from source handles on a sketch plane,
 * the other extrudes an existing profile.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelProfileCreate340(string[] Targets, string ExpectedLastItemId, string[] SourceHandles, SketchPlaneSpec Plane, string Name) : EditSpec("create_model_profile", Targets);
public sealed record ModelProfileExtrude340(string[] Targets, string ExpectedLastItemId, string ProfileId, string ExpectedSketchId, string ExpectedProfileToken, string PartOperation, double Distance, string Direction, string Name) : EditSpec("add_model_extrusion_from_profile", Targets);
