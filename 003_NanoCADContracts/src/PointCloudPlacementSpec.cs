/*
 * Edit request tagged transform_point_cloud applying one transform to target handles.
 */
namespace NanoCAD.Contracts;

public sealed record PointCloudPlacementSpec(string[] Targets, SolidEditTransform Transform) : EditSpec("transform_point_cloud", Targets);
