/*
 * Holds a snapshot of a view's renderer camera. Its array members compare by reference, so two
 * snapshots holding equal coordinates in separate arrays are not equal as records.
 */
namespace NanoCAD.Contracts;

public sealed record CameraRendererState370(
    string view_document_id,
    string view_window_handle,
    double[] eye_mm,
    double[] target_mm,
    double[] up_direction_wcs,
    bool perspective,
    double native_scale_or_angle,
    double pixel_size_mm,
    double[] viewport_pixels,
    bool? requested_projection_matches,
    string observation_scope
);
