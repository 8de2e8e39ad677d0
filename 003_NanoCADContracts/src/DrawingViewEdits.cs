namespace NanoCAD.Contracts;

/// <summary>Identifies one open drawing-view proxy in Paper Space without creating a view.</summary>
public sealed record DrawingViewTarget(string LayoutHandle, string Handle, string ExpectedName);
/// <summary>Refreshes open drawing-view proxies without editing source geometry.</summary>
public sealed record RefreshDrawingViewsEdit(DrawingViewTarget[] Targets) : StructureEdit("refresh_drawing_views");
