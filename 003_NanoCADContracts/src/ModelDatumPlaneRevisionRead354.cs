/*
 * Records the state read back for one datum plane: its owning body and revision token, the datum
 * itself, mirror features that consume it directly, downstream ids and the body geometry, which is
 * held as raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// One mirror feature that consumes the datum, with its source items, dependencies and the id it
/// sits before in native order.
/// </summary>
public sealed record ModelDatumMirrorConsumer354(
    string feature_id,
    string[] source_item_ids,
    bool has_sub_feature_items,
    string native_order_before_id,
    string[] dependency_ids);

/// <summary>
/// The two trailing optional properties are left out of the serialized JSON when they are null.
/// </summary>
public sealed record ModelDatumPlaneRevisionRead354(
    EntityRef body_ref,
    string body_mc_id,
    string last_item_id,
    string revision_token,
    ModelDatumPlaneRead353 datum,
    ModelDatumMirrorConsumer354[] direct_mirrors,
    string[] downstream_ids,
    JsonElement body_geometry,
    string geometry_scope,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? direct_sketches = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? direct_consumer_ids = null);
