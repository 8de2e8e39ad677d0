/*
 * Records for an edit to a model profile's elements and for reading that profile back, with
 * geometry kept as raw JsonElement values rather than typed shapes.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Passes Targets to EditSpec under the fixed operation name edit_model_profile_elements.
/// </summary>
public sealed record ModelProfileElementsSpec358(
    string[] Targets,
    string ProfileId,
    string ExpectedSketchId,
    string ExpectedElementToken,
    string ExpectedLastItemId,
    string[] RemoveElementIds,
    string[] AddSourceHandles,
    Point3[] RegionPoints)
    : EditSpec("edit_model_profile_elements", Targets);

public sealed record ModelProfileElement358(
    string element_id,
    string geometry_type,
    string source_object_id,
    EntityRef source_ref,
    JsonElement geometry);

/// <summary>
/// Holds its elements as ModelProfileElement358 entries.
/// </summary>
public sealed record ModelProfileElementsRead358(
    string profile_id,
    string parent_sketch_id,
    string mc_document_id,
    string feature_id,
    string element_token,
    ModelProfilePlane340 plane,
    ModelProfileElement358[] elements,
    JsonElement selected_profile_geometry,
    JsonElement constraint_observation,
    string scope);
