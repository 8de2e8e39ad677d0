/*
 * Measurement record with a required Kind; every other member defaults to null.
 */
namespace NanoCAD.Contracts;

public sealed record PointCloudMeasurement(
    string Kind,
    ulong? PointIndex = null,
    ulong? SecondPointIndex = null,
    double[]? PlaneOrigin = null,
    double[]? PlaneNormal = null,
    uint? FeatureId = null);
