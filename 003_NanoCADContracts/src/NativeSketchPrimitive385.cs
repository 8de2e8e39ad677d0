using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>A complete actual object in an actual named compatibility-sketch view.</summary>
public sealed record NativeSketchPrimitive385(
    string Key, string Kind, Point3[] Points, double? Radius,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NativeSketchSpline445? Spline = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NativeSketchEllipse445? Ellipse = null);
