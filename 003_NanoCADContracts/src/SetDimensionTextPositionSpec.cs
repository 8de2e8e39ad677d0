namespace NanoCAD.Contracts;

/// <summary>
/// Direct TextPosition assignment for a dimension.
/// </summary>
public sealed record SetDimensionTextPositionSpec(string[] Targets, Point2 Expected, Point2 Position)
        : EditSpec("set_dimension_text_position", Targets);
