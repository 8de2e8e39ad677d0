namespace NanoCAD.Contracts;

/// <summary>Ellipse in XY with explicit angular parameter interval.</summary>
public sealed record EllipseSpec(
    Point2 Center,
    Point2 MajorAxis,
    double RadiusRatio,
    double StartParameter,
    double SweepParameter,
    string LayerName)
    : EntitySpec("Ellipse", LayerName);
