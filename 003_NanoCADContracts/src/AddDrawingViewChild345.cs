using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Native request to add a projected child view under a current parent view.</summary>
public sealed record AddDrawingViewChild345(
    DrawingViewLifecycleTarget345 Parent,
    string Name,
    string Direction,
    Point2 Origin,
    double ModelScale,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool AlignOnParent = false)
    : StructureEdit("add_drawing_view_child");
