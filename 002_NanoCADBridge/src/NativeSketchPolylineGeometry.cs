/*
 * Serializes one native polyline into a JSON element holding its kind, its logical closed flag and
 * its segments in source order. Each segment is sent by type to the line, arc, spline or ellipse
 * serializer. Any other segment type throws, so the result never leaves out a segment. A budget
 * weighs each segment as it is made, and a fresh budget weighs the finished element.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Multicad.Geometry;

namespace NanoCADBridge;

/// <summary>Serializes one native polyline in its complete source segment order.</summary>
internal static class NativeSketchPolylineGeometry
{
    internal static JsonElement Read(EntityGeometry geometry, Action cancel)
    {
        cancel();
        // Any geometry other than a polyline is rejected with a domain error.
        if (geometry.GeometryType != Multicad.EntityGeometryType.GT_POLYLINE)
            throw new NanoCAD.Contracts.DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "A native polyline is required for this observation.");
        using var polyline = geometry.Polyline;
        using var segments = polyline.Segments;
        var values = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        for (var i = 0; i < segments.Count; i++)
        {
            cancel();
            object value;
            // Segment indices are cast to uint for the native accessors; each native segment is
            // disposed right after it is converted.
            switch (segments.SegType((uint)i))
            {
                case SegPlType.Line:
                    using (var line = segments.GetLineSegAt((uint)i)) value = SketchGeometryReader.Line(line);
                    break;
                case SegPlType.Arc:
                    using (var arc = segments.GetArcSegAt((uint)i)) value = SketchGeometryReader.Arc(arc);
                    break;
                case SegPlType.NurbCurve:
                    using (var nurb = segments.GetNurbSegAt((uint)i)) value = NativeSketchCurveGeometry445.Spline(nurb, cancel);
                    break;
                case SegPlType.Ellipse:
                    using (var ellipse = segments.GetEllipsSegAt((uint)i)) value = NativeSketchCurveGeometry445.Ellipse(ellipse, cancel);
                    break;
                default:
                    throw new NanoCAD.Contracts.DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "The native polyline requires its complete segment adapter.");
            }
            budget.Add(value);
            values.Add(value);
        }
        var value_ = NanoCAD.Contracts.Wire.Element(new { kind = "polyline", closed = polyline.ClosedLogically, segments = values });
        // A new budget weighs the whole assembled element on its own, apart from the running
        // per-segment total.
        new ModelInventoryBudget(cancel).Add(value_);
        return value_;
    }
}
