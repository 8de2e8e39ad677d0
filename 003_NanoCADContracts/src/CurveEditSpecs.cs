/*
 * Edit specifications for trimming, extending and offsetting curves, each passing its fixed kind
 * string and targets to EditSpec.
 */
namespace NanoCAD.Contracts
{
    public sealed record TrimCurveSpec(string[] Targets, string[] BoundaryHandles,
        Point2 PickPoint) : EditSpec("trim_curve", Targets);

    public sealed record ExtendCurveSpec(string[] Targets, string[] BoundaryHandles,
        string End) : EditSpec("extend_curve", Targets);

    public sealed record OffsetCurveSpec(string[] Targets, double Distance,
        string Side) : EditSpec("offset_curve", Targets);
}
