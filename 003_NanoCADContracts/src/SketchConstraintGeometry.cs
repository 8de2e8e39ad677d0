/*
 * Checks that requested sketch relations already hold for the current geometry rather than solving
 * for them. Each constraint looks up its elements by id, measures line direction, length, radius
 * or a point, and compares the result within a mixed absolute/relative tolerance. A mismatch
 * throws a DomainException with SKETCH_RELATION_MISMATCH, and an unknown relation kind throws one
 * with INVALID_ARGUMENT.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The checks below read only Kind, Start, End, Center and Radius, and the optional shapes are left
/// out of written JSON when null.
/// </summary>
public sealed record SketchConstraintCurve(string Id, string Kind, Point2? Start = null, Point2? End = null,
  Point2? Center = null, double Radius = 0, double Sweep = 0,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PolylineShape? Polyline = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CurveSplineGeometry445? Spline = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Point2? StartTangent = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Point2? EndTangent = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] NativeSketchEllipseGeometry445? Ellipse = null);
public static class SketchConstraintGeometry {
  public static void Validate(SketchConstraintSpec[] constraints, SketchConstraintCurve[] geometry) {
    Require(geometry.Length > 0, "Expected a nonempty current sketch element set.");
    SerializedCapacity357.Check(geometry, 8388608L, null);
    // Ids match case-insensitively, so two elements whose ids differ only by case make
    // ToDictionary throw.
    var byId = geometry.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
    // The tolerance is 1e-7 absolute, or 1e-9 relative for large values: for 1000 and 1000.0000005
    // the limit is 1e-6, so they count as equal; NaN or infinity never matches.
    bool Near(double r, double s) => double.IsFinite(r) && double.IsFinite(s) &&
      Math.Abs(r - s) <= Math.Max(1e-7, 1e-9 * Math.Max(Math.Abs(r), Math.Abs(s)));
    foreach (var relation in constraints) {
      Require(byId.TryGetValue(relation.First, out var first), "First element is outside the current sketch.");
      SketchConstraintCurve? second = null;
      if (relation.Second != null) Require(byId.TryGetValue(relation.Second, out second), "Second element is outside the current sketch.");
      var a = first!; var b = second!;
      switch (relation.Kind) {
        case "horizontal": Length(a); Require(Near(a.Start!.Y, a.End!.Y), "Line is not horizontal in sketch coordinates."); break;
        case "vertical": Length(a); Require(Near(a.Start!.X, a.End!.X), "Line is not vertical in sketch coordinates."); break;
        case "parallel": case "perpendicular": {
          // Directions are normalized so the tests do not depend on scale: parallel needs a zero
          // cross product and perpendicular a zero dot product. For example, (0,0)-(2,0) and
          // (0,0)-(0,3) give (1,0) and (0,1), with dot 0 and cross 1.
          var at = Length(a); var bt = Length(b); Require(at >= 1e-3 && bt >= 1e-3, "Degenerate line.");
          var x1 = (a.End!.X - a.Start!.X) / at; var y1 = (a.End!.Y - a.Start!.Y) / at;
          var x2 = (b.End!.X - b.Start!.X) / bt; var y2 = (b.End!.Y - b.Start!.Y) / bt;
          Require(Near(relation.Kind == "parallel" ? x1*y2-y1*x2 : x1*x2+y1*y2, 0), "Lines do not already satisfy the requested angular relation.");
          break; }
        case "equal": Require(a.Kind == b.Kind && (a.Kind == "line" || a.Kind == "circle"), "Equality requires two lines or two circles.");
          Require(Near(a.Kind == "line" ? Length(a) : a.Radius, b.Kind == "line" ? Length(b) : b.Radius), "Elements do not have equal lengths/radii."); break;
        case "concentric": Require(a.Kind == "circle" && b.Kind == "circle" && a.Center != null && b.Center != null, "Concentricity requires complete circles.");
          Require(Near(a.Center!.X, b.Center!.X) && Near(a.Center.Y, b.Center.Y), "Circle centers differ."); break;
        case "coincident": { var p = Point(a, relation.FirstPoint!); var q = Point(b, relation.SecondPoint!);
          Require(Near(p.X, q.X) && Near(p.Y, q.Y), "Selected sketch points do not coincide."); break; }
        case "length": Require(Near(Length(a), relation.Value!.Value), "Requested length differs from the existing line."); break;
        // The stored radius is doubled for diameter, so radius 2.5 matches a diameter value of 5.
        case "diameter": case "radius": Require(a.Kind == "circle", "Radial dimensions require a complete circle.");
          Require(Near(a.Radius * (relation.Kind == "diameter" ? 2 : 1), relation.Value!.Value), "Requested radial dimension differs from the existing circle."); break;
        default: throw new DomainException("INVALID_ARGUMENT", "Unsupported sketch relation.");
      }
    }
  }
  internal static void Require(bool valid, string message) { if (!valid) throw new DomainException("SKETCH_RELATION_MISMATCH", message); }
  /// <summary>
  /// Requires a line with both endpoints that is at least 1e-3 long, so every check using it also
  /// rejects short or incomplete lines.
  /// </summary>
  internal static double Length(SketchConstraintCurve c) {
    Require(c.Kind == "line" && c.Start != null && c.End != null, "A complete line is required.");
    var value = Math.Sqrt(Math.Pow(c.End!.X-c.Start!.X,2)+Math.Pow(c.End.Y-c.Start.Y,2));
    Require(double.IsFinite(value) && value >= 1e-3, "Degenerate line.");
    return value;
  }
  /// <summary>
  /// Only line start, line end and circle center can be addressed; any other pairing, or a missing
  /// point, throws.
  /// </summary>
  internal static Point2 Point(SketchConstraintCurve c, string which) => (c, which) switch {
    ({ Kind: "line", Start: { } s }, "start") => s,
    ({ Kind: "line", End: { } e }, "end") => e,
    ({ Kind: "circle", Center: { } m }, "center") => m,
    _ => throw new DomainException("SKETCH_RELATION_MISMATCH", "Point reference does not belong to this curve type.")
  };
}
