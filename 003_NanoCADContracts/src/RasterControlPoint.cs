namespace NanoCAD.Contracts;

/// <summary>A fitted or checked observation held in raster-pixel and drawing coordinates.</summary>
public sealed record RasterControlPoint(Point2 Pixel,Point2 Drawing);
