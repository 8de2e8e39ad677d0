/*
 * Builds edit requests for dimension formatting and for moving a dimension line, and computes the
 * JSON definition a dimension-line edit should produce. Expected checks that the current
 * definition already sits at the expected point, checks the new point against the axis from Axis,
 * then returns a copy rewritten by At.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

public sealed record DimensionFormatChanges(
    string? DimensionStyle, double? TextHeight, double? ArrowSize, double? DimensionScale,
    int? LinearPrecision, int? AngularPrecision, string? DecimalSeparator,
    string? ToleranceMode, double? UpperDeviation, double? LowerDeviation, int? TolerancePrecision);

public sealed record DimensionFormatSpec(string[] Targets, DimensionFormatChanges Properties) : EditSpec("set_dimension_format", Targets);

public sealed record SetDimensionLineSpec(string[] Targets, Point2 ExpectedPoint, Point2 Point) : EditSpec("set_dimension_line", Targets);

public static class DimensionLineGeometry
{
    public static JsonElement At(JsonElement definition, Point2 point)
    {
        // Parses a fresh node from the raw text so the input element stays unchanged; z is always
        // written as 0.
        JsonNode? node = JsonNode.Parse(definition.GetRawText());
        node!["dimline_point"] = new JsonArray { (JsonNode)point.X, point.Y, 0 };
        return Wire.Element(node);
    }

    public static (double X, double Y, double Measurement) Axis(JsonElement definition)
    {
        var first = definition.GetProperty("xline1_point"); var second = definition.GetProperty("xline2_point");
        double dx = second[0].GetDouble() - first[0].GetDouble(); double dy = second[1].GetDouble() - first[1].GetDouble(); double length = Math.Sqrt(dx*dx + dy*dy);
        if (!double.IsFinite(length) || length < 1e-3) throw new DomainException("INVALID_GEOMETRY", "Dimension endpoints coincide or are too close.");
        double ux = dx / length, uy = dy / length;
        // With a rotation in radians, the axis follows that angle and the measurement becomes the
        // endpoint difference projected onto it; e.g. dx=3, dy=4, rotation 0 gives 3.
        if (definition.TryGetProperty("rotation", out var rotation)) { ux = Math.Cos(rotation.GetDouble()); uy = Math.Sin(rotation.GetDouble()); length = Math.Abs(dx * ux + dy * uy); }
        if (!double.IsFinite(length) || length < 1e-3) throw new DomainException("INVALID_GEOMETRY", "Dimension projected measurement is too small.");
        return (ux, uy, length);
    }

    public static JsonElement Expected(JsonElement before, SetDimensionLineSpec edit)
    {
        // Rewriting before with the expected point and comparing catches any dimension-line change
        // made by earlier edits.
        if (!DimensionTextGeometry.SameDefinition(before, At(before, edit.ExpectedPoint)))
            throw new DomainException("DIMENSION_LINE_CHANGED", "Dimension line differs from expected_dimline_point after preceding edits.");
        var axis = Axis(before); var first = before.GetProperty("xline1_point");
        // Cross product of the point's offset from the first definition point with the unit axis:
        // its signed distance from the axis line.
        double offset = (edit.Point.X-first[0].GetDouble()) * axis.Y-(edit.Point.Y-first[1].GetDouble()) * axis.X;
        if (!double.IsFinite(offset) || Math.Abs(offset) < 1e-3) throw new DomainException("INVALID_GEOMETRY", "Dimension line must be at least0.001mm from the first definition point along its normal.");
        return At(before, edit.Point);
    }
}
