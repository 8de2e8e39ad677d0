/*
 * Immutable JSON contracts for reading a model profile: the parent sketch, whether the profile can
 * be reused for editing, and optional plane, source, geometry, ownership and consumer data. The
 * read record nests the other four records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;
/// <summary>
/// Every optional member is dropped from written JSON when null, so missing data produces no key at
/// all; contour_geometry stays a raw JsonElement, so its shape is not fixed here.
/// </summary>
public sealed record ModelProfileRead340(string kind,string parent_sketch_id,ModelProfileEditing340 profile_editing,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ModelProfilePlane340? plane=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string[]? source_object_ids=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string[]? projection_ids=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]JsonElement? contour_geometry=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? dependent_feature_id=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? profile_id=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ModelProfileOwnership348? ownership=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? support_id=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ModelProfileConsumer411[]? forward_consumers=null);
/// <summary>
/// Token and reason are independent optional strings; nothing here ties either one to reusable.
/// </summary>
public sealed record ModelProfileEditing340(bool reusable,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? profile_token=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? unavailable_reason=null);
/// <summary>
/// Array lengths are not enforced; each vector is whatever doubles the caller supplies.
/// </summary>
public sealed record ModelProfilePlane340(double[] origin_wcs,double[] x_axis_wcs,double[] y_axis_wcs,double[] normal_wcs);
public sealed record ModelProfileOwnership348(string mc_document_id,string profile_host_solid_id,string sketch_host_solid_id,string scope);
/// <summary>
/// Each consumer names a feature and body plus the profile ids it uses.
/// </summary>
public sealed record ModelProfileConsumer411(string feature_id,string kind,string body_mc_id,string[] profile_ids);
