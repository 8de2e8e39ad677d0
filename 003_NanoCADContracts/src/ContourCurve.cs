/*
 * One contour curve, stored as a Kind string plus optional endpoint, centre-angle and vertex
 * fields that default to null, zero or false.
 */
namespace NanoCAD.Contracts;

public sealed record ContourCurve(string Kind, Point2? Start = null, Point2? End = null, Point2? Center = null, double Radius = 0.0, double StartAngle = 0.0, double Sweep = 0.0, Point2[]? Vertices = null, bool Closed = false);
