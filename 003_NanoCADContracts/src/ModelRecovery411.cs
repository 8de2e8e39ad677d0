/*
 * Defines JSON data contracts for sketch and modeling records. The revolution edit request and the
 * sketch read record are separate types with no call order between them. Sketch reads hold
 * geometry and constraint observations as raw JsonElement values, and native_support is left out
 * of written JSON when it is null. Inventory rows carry only sketch id, host solid id and name.
 * They come in an envelope with a completeness flag and a next_cursor string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Each instance passes the fixed operation name "add_model_revolution_from_profile" and its own
/// Targets up to EditSpec. The remaining fields, including AngleDegrees, are held only on this
/// record.
/// </summary>
public sealed record ModelProfileRevolution411(
    string[] Targets,
    string ExpectedLastItemId,
    string ProfileId,
    string ExpectedSketchId,
    string ExpectedProfileToken,
    string PartOperation,
    string AxisHandle,
    double AngleDegrees,
    string Name)
    : EditSpec(
        "add_model_revolution_from_profile",
        Targets);

/// <param name="scope">Explicit visibility scope.</param>
public sealed record ModelSketchRead362(
    string sketch_id,
    string mc_document_id,
    string host_solid_id,
    string support_id,
    string sketch_token,
    ModelProfilePlane340 plane,
    JsonElement geometry,
    string[] profile_ids,
    string[] projection_ids,
    string[] source_object_ids,
    JsonElement constraint_observation,
    string scope,
    ModelSketchGeometryBindings365? geometry_bindings = null,
    NativeSketchBindings385? native_inputs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ModelSketchNativeSupport396? native_support = null);

/// <summary>
/// Sketch inventory row. It carries routing/naming identity, not coordinates or sketch data.
/// </summary>
public sealed record ModelSketchIdentity362(
    string sketch_id,
    string host_solid_id,
    string name);

/// <summary>
/// Sketch inventory envelope.
/// </summary>
public sealed record ModelSketchInventory362(
    string mc_document_id,
    string scope,
    ModelSketchIdentity362[] items,
    bool complete,
    string next_cursor);
