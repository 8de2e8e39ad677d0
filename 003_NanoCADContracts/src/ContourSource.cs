namespace NanoCAD.Contracts;

/// <summary>One ordered contour source: its native entity type and its planar polyline shape.</summary>
public sealed record ContourSource(string Type, PolylineShape Shape);
