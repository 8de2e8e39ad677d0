/*
 * Carries the settings for one visual capture request, and RequiresViewport is worked out from the
 * flags that need a viewport.
 */
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

public sealed record VisualCaptureArguments(
    string BridgeId,
    string DocumentId,
    string Revision,
    int MaxEdge,
    string? CameraToken = null)
{
    public string SelectedSource { get; init; } = "windows_graphics_capture";
    public bool NativeGraphics { get; init; }
    public bool ExternalPng { get; init; }
    public bool ViewportOnly { get; init; }
    public CaptureWorldBounds? Bounds { get; init; }
    /// <summary>
    /// With all three flags unset, the result is false whatever the selected source is.
    /// </summary>
    public bool RequiresViewport => NativeGraphics || ViewportOnly || Bounds is not null;
}
