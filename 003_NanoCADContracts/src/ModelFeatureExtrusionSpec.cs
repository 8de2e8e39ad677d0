/*
 * Declares immutable records for adding a model extrusion: the request passes the kind
 * "add_model_extrusion" and its Targets to EditSpec, and the mapping records ids and volumes per
 * operation.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelFeatureExtrusionSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string PartOperation,
    ModelExtrusionSpec Definition,
    string[]? SourceHandles = null
) : EditSpec("add_model_extrusion", Targets);

/// <summary>
/// Only source_refs has the JsonIgnore attribute, so System.Text.Json leaves it out of written JSON
/// while it is null.
/// </summary>
public sealed record ModelFeatureMapping(
    int operation_index,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string sketch_id,
    string profile_id,
    string feature_id,
    string distance_variable_id,
    string part_operation,
    double volume_before,
    double volume_after,
    bool source_representation_replaced,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EntityRef[]? source_refs = null
);
