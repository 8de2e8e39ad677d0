/*
 * Record pairing Min and Max coordinate arrays; array lengths are not checked here.
 */
namespace NanoCAD.Contracts;

public sealed record PointCloudRegion(double[] Min, double[] Max);
