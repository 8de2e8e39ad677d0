/*
 * Polar repeat edit of Count instances, seed included, stepped by AngleStep around Center.
 */
namespace NanoCAD.Contracts;

public sealed record PolarRepeat2d407(
    string[] Targets,
    Point2 Center,
    int Count,
    double AngleStep,
    bool RotateItems,
    Point2 BasePoint)
    : EditSpec("polar_repeat", Targets);
