using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Edit spec for set_model_profile_regions.
/// </summary>
public sealed record ModelProfileRegionsSpec350(
    string[] Targets,
    string FeatureId,
    string ProfileId,
    string ExpectedSketchId,
    string ExpectedRegionToken,
    string ExpectedLastItemId,
    string[]? AddSourceHandles,
    Point3[]? RegionPoints)
    : EditSpec("set_model_profile_regions", Targets);

/// <summary>Result of a CIRCLE loop element.</summary>
public sealed record ModelCircleLoop350(
    string element_id,
    Point2 center,
    double radius,
    string source_object_id);

/// <summary>Result of a CIRCLE region — outer with optional holes.</summary>
public sealed record ModelCircleRegion350(
    string outer_element_id,
    string[] hole_element_ids);

/// <summary>Response body for set_model_profile_regions: loops as an array, plus regions.</summary>
public sealed record ModelProfileRegionsRead350(
    string profile_id,
    string parent_sketch_id,
    string mc_document_id,
    string feature_id,
    string region_token,
    ModelProfilePlane340 plane,
    ModelCircleLoop350[] loops,
    ModelCircleRegion350[] regions,
    string scope,
    JsonElement constraint_observation);
