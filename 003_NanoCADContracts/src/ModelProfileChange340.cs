/*
 * Carries one change to a model profile as an immutable record that System.Text.Json can
 * serialize.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The property: target puts JsonIgnore on each generated property, so the three null-defaulted
/// optional values are left out of written JSON.
/// </summary>
public sealed record ModelProfileChange340(int operation_index, string operation, EntityRef source, EntityRef body_ref, string body_mc_id, string sketch_id, string profile_id, string profile_token, string last_item_id, EntityRef[] source_refs, bool source_representation_replaced, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? feature_id = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? distance_variable_id = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelProfileOwnership348? profile_ownership = null);
