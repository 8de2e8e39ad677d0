/*
 * Declares two immutable positional records for a profile-elements change; the outer record
 * carries an array of the removed-element records along with added references and counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Positional record whose snake_case parameter names become its property names, which
/// System.Text.Json writes as given unless a naming policy is set.
/// </summary>
public sealed record ModelRemovedElement358(
    string element_id,
    string source_object_id,
    EntityRef retained_source_ref,
    bool geometry_present,
    bool containing_membership,
    bool body_membership,
    bool document_projection_membership,
    string? observed_host_sketch_id,
    string? observed_host_solid_id,
    string disposition);

/// <summary>
/// constraint_observation holds raw JSON as a JsonElement; generated equality compares the array
/// fields by reference, not by content.
/// </summary>
public sealed record ModelProfileElementsChange358(
    int operation_index,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string profile_id,
    string parent_sketch_id,
    string? mc_document_id,
    string? feature_id,
    string element_token,
    string last_item_id,
    bool source_representation_replaced,
    ModelRemovedElement358[] removed_elements,
    EntityRef[] added_source_refs,
    string[] added_projection_ids,
    JsonElement constraint_observation,
    int selected_region_count,
    int selected_hole_count,
    string? selected_geometry_sha256,
    string scope);
