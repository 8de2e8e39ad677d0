/*
 * Holds the outcome of a camera change: the views before and after, a restore token, replay and
 * save flags, and optional renderer snapshots that default to null.
 */
namespace NanoCAD.Contracts;

public sealed record CameraChangeResult(
    string operation_id,
    string status,
    bool replayed,
    CameraView before,
    CameraView after,
    string restore_token,
    string scope,
    bool saved,
    CameraRendererState370? renderer_before = null,
    CameraRendererState370? renderer_after = null,
    string renderer_scope = "editor_view_only; native_renderer_unobserved"
);
