/*
 * Declares the request for an add_model_revolution edit, which passes its Targets to the EditSpec
 * base under that kind string. It also declares a result record holding the ids, references, angle
 * and volumes captured for one applied operation.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Native Part add-feature: revolved boss, revolved protrusion, or angle-driven Cut on one solid body.</summary>
public sealed record ModelFeatureRevolutionSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string PartOperation,
    string[] SourceHandles,
    string AxisHandle,
    SketchPlaneSpec Plane,
    double AngleDegrees,
    string Name
) : EditSpec("add_model_revolution", Targets);

/// <summary>
/// Its snake_case members become the property names as written, unlike the PascalCase members of
/// the spec record.
/// </summary>
public sealed record ModelFeatureRevolutionMapping(
    int operation_index,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string sketch_id,
    string profile_id,
    string feature_id,
    string angle_variable_id,
    string part_operation,
    double angle_degrees,
    EntityRef axis_ref,
    EntityRef[] source_refs,
    double volume_before,
    double volume_after,
    bool source_representation_replaced
);
