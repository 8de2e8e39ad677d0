/*
 * Immutable records holding the data for creating a sketch on a body, editing sketch element
 * geometry, and reporting the body's volume before and after a change.
 */
namespace NanoCAD.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// mobility_plan defaults to null, and is then left out of the serialized JSON.
/// </summary>
public sealed record ModelSketchCreation410(EntityRef body_ref, string body_mc_id, string sketch_id, string profile_id, string feature_id, string last_item_id, NativeSketchCreated385[] native_objects, SketchConstraintChange[] constraint_changes, string distance_variable_id, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchMobilityReport mobility_plan = null);
public sealed record ModelSketchElementEdit(string ElementId, JsonElement ExpectedGeometry, JsonElement Geometry);
/// <summary>
/// Passes the fixed operation name "set_model_sketch_geometry" and its Targets to the EditSpec
/// base.
/// </summary>
public sealed record ModelSketchEdit(string[] Targets, string ExpectedLastItemId, string SketchId, ModelSketchElementEdit[] Elements) : EditSpec("set_model_sketch_geometry", Targets);
public sealed record ModelSketchChange(EntityRef body_ref, string sketch_id, string[] element_ids, double volume_before, double volume_after);
