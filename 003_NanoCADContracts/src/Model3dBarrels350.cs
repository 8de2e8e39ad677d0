/*
 * Declares records for rebinding a model extrusion's profile: an edit request that EditSpec
 * receives as set_model_extrusion_profile, and two snake_case records describing a profile's
 * disposition and a rebind read.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// ReplacementRegions defaults to null, and a null value is left out of serialized JSON.
/// </summary>
public sealed record ModelProfileRebindSpec349(
    string[] Targets,
    string FeatureId,
    string ExpectedCurrentProfileId,
    string ExpectedLastItemId,
    string ProfileId,
    string ExpectedSketchId,
    string ExpectedProfileToken,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Point3[] ReplacementRegions = null)
    : EditSpec("set_model_extrusion_profile", Targets);

public sealed record ModelProfileDisposition349(
    string profile_id,
    string parent_sketch_id,
    string mc_document_id,
    string profile_host_solid_id,
    string sketch_host_solid_id,
    string dependent_feature_id,
    bool in_body_history,
    string disposition,
    string reuse_scope);

public sealed record ModelProfileRebindRead349(
    bool candidate,
    string current_profile_id,
    string[] required_inputs,
    string scope);
