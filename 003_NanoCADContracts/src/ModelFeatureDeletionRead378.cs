/*
 * Two immutable records carry a feature deletion read: whether deletion is eligible, its token, id
 * lists and scopes, plus an optional nested profile record.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

/// <summary>
/// Positional record; retained_profile defaults to null so callers can omit it, and
/// dependency_observations stays unparsed JSON or null.
/// </summary>
public sealed record ModelFeatureDeletionRead378(
    EntityRef source,
    string body_mc_id,
    string feature_id,
    string feature_kind,
    bool eligible,
    string deletion_token,
    string unavailable_reason,
    string resulting_last_item_id,
    string[] required_deleted_ids,
    string[] retirable_driver_ids,
    string[] retained_forming_ids,
    JsonElement? dependency_observations,
    bool storage_retirement_proved,
    string storage_retirement_reason,
    string effect_scope,
    string cleanup_scope,
    ModelFeatureDeletionProfile384? retained_profile = null
);

/// <summary>
/// Referenced only as the optional retained_profile of the deletion read.
/// </summary>
public sealed record ModelFeatureDeletionProfile384(
    string profile_id,
    string sketch_id,
    string owner_document_id,
    string profile_token,
    string profile_host_solid_id,
    string sketch_host_solid_id,
    string[] source_ids,
    string[] projection_ids,
    string disposition
);
