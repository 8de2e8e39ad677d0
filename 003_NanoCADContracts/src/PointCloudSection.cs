/*
 * Record of origin, normal and x-axis arrays plus a thickness, none of them validated.
 */
namespace NanoCAD.Contracts;

public sealed record PointCloudSection(double[] Origin, double[] Normal, double[] XAxis, double Thickness);
