/*
 * Declares immutable records for datum planes: a full per-plane read, a four-field identity, and
 * an inventory that groups identities with a completion flag and cursor.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;

/// <summary>
/// Geometry, driver and bindings stay as raw JsonElement values, so their structure is not checked
/// here; source_relationship defaults to null when omitted.
/// </summary>
public sealed record ModelDatumPlaneRead353(
    string plane_id,
    string name,
    string mc_document_id,
    string datum_token,
    string definition_type,
    JsonElement plane_wcs,
    double? native_parameter,
    string parameter_variable_id,
    JsonElement? driver,
    JsonElement definition_bindings,
    string host_solid_id,
    bool in_selected_body_contents,
    string native_order_before_id,
    string status,
    bool suppressed,
    bool beyond_end_of_part,
    string[] dependency_ids,
    string[] direct_consumer_ids,
    string[] downstream_consumer_ids,
    JsonElement? representation,
    string geometry_scope,
    ModelFaceDatumPlaneRelationRead356? source_relationship = null);

/// <summary>
/// Carries four of the full read's fields, with matching names and types.
/// </summary>
public sealed record ModelDatumPlaneIdentity353(
    string plane_id,
    string name,
    string definition_type,
    string host_solid_id);

/// <summary>
/// Nothing in this record ties complete or next_cursor to the length of items.
/// </summary>
public sealed record ModelDatumPlaneInventory353(
    string mc_document_id,
    string scope,
    ModelDatumPlaneIdentity353[] items,
    bool complete,
    string next_cursor);
