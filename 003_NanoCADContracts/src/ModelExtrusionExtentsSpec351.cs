/*
 * Edit request for the set_model_extrusion_extent operation: Targets go to the EditSpec base,
 * alongside expected ids, direction, distances and taper angles.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Second-side distance and taper may be null.
/// </summary>
public sealed record ModelExtrusionExtentsSpec351(
    string[] Targets,
    string FeatureId,
    string ExpectedProfileId,
    string ExpectedSketchId,
    string ExpectedExtentToken,
    string ExpectedLastItemId,
    string Direction,
    double NativeDistance,
    double TaperAngle,
    double? NativeDistance2,
    double? TaperAngle2,
    bool ReplaceDriverFormulas,
    // Omitted treats as "distance".
    string Extent2 = "distance")
    : EditSpec("set_model_extrusion_extent", Targets);
