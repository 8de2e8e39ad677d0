/*
 * Holds the requested property changes for one viewport and wraps them in a "set_viewport_view"
 * structure edit.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Null members are left unchanged.
/// </summary>
public sealed record ViewportViewChanges(double[] ViewCenter, double? ViewHeight, double? TwistAngle, bool? IsLocked, double[]? Center = null, double? Width = null, double? Height = null, bool? IsOn = null, double[]? ViewDirection = null, double[]? ViewTarget = null, string[]? FrozenLayerHandles = null);

public sealed record SetViewportViewEdit(string LayoutHandle, string Handle, ViewportViewChanges Properties) : StructureEdit("set_viewport_view");
