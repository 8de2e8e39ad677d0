namespace NanoCAD.Contracts;

/// <summary>Identifies one open drawing-view proxy in Paper Space without creating a view.</summary>
public sealed record DrawingViewTarget(string LayoutHandle, string Handle, string ExpectedName);
/// <summary>Bounded predictable properties of an open drawing-view proxy.</summary>
public sealed record SetDrawingViewPropertiesEdit(DrawingViewTarget Target, Point2 Origin, double? ModelScale, bool? ShowHiddenLines, bool? ShowHatches, bool? ShowTangentEdges) : StructureEdit("set_drawing_view_properties")
{
    /// <summary>
    /// This is init-only and not a positional parameter, so it stays null unless a caller sets it
    /// in an object initializer.
    /// </summary>
    public bool? PreviewMode { get; init; }
}
/// <summary>Identifies exactly one persisted drawing-view section.</summary>
public sealed record DrawingViewSectionRetirementTarget(string SectionId, string SectionToken);
/// <summary>Refreshes open drawing-view proxies without editing source geometry.</summary>
public sealed record RefreshDrawingViewsEdit(DrawingViewTarget[] Targets) : StructureEdit("refresh_drawing_views");
