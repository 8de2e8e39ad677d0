/*
 * Declares one immutable positional record bundling identifiers, distances, angles and raw JSON
 * fragments held as JsonElement.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The two trailing identifiers default to null and may be omitted; generated equality compares the
/// array members by reference.
/// </summary>
public sealed record ModelExtrusionExtentsRead351(string feature_id, string profile_id, string parent_sketch_id, string mc_document_id, string extent_token, string direction, string extent, string extent2, double native_distance, double taper_angle, double? native_distance2, double? taper_angle2, string distance_variable_id, string taper_angle_variable_id, string distance2_variable_id, string taper_angle2_variable_id, JsonElement driver_state, JsonElement plane, JsonElement body_bounds_wcs, string length_semantics, string secondary_driver_scope, JsonElement[] constraint_observations, NativeAssocManagerObservationRead356[] owned_metadata_observations, string expression_edit_scope, string owned_metadata_revision_scope, string? terminal_entity_id = null, string? terminal_entity2_id = null);
