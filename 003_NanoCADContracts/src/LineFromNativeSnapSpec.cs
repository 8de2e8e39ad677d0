namespace NanoCAD.Contracts;

/// <summary>
/// Line endpoint owner after public snap. StartSnap/EndSnap name the selected native
/// curve snap for each end and are null for explicit points.
/// </summary>
public sealed record LineFromNativeSnapSpec(
    Point2 Start, Point2 End, NativeCurveSnap? StartSnap, NativeCurveSnap? EndSnap,
    string LayerName) : EntitySpec("Line", LayerName);

/// <summary>
/// Already-resolved line whose endpoints were taken from native snaps. Resolution and
/// validation must finish before this value is constructed.
/// </summary>
public sealed record ResolvedNativeSnapLineSpec(Point3 Start, Point3 End, string LayerName)
    : EntitySpec("Line", LayerName);
