/*
 * Turns references to segments and vertices of native Polylines into plain line and arc curves so
 * that constraint specs can be checked and rewritten. Resolve builds one segment, chosen by
 * zero-based index, as a line or an arc from the vertex bulge, and VertexIndex, Role and Point
 * build on it. Canonical folds a distance between the two ends of one straight segment into a
 * length, ForMobility rewrites vertex references into segment-and-role form, and Validate resolves
 * every referenced segment before calling DrawingProfileGeometry.Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCAD.Contracts;

/// <summary>Canonical explicit Polyline operands and their validation.</summary>
public static class DrawingConstraintOperands431 {
  /// <summary>
  /// Gives the vertex a start or end role names, or null otherwise; Resolve runs first so a bad
  /// segment throws. End wraps: on a closed four-vertex Polyline, segment 3 end is vertex 0.
  /// </summary>
  public static int? VertexIndex(SketchConstraintCurve source, int? segment, string role)
    => source.Kind is not "polyline" || segment is null || role is not ("start" or "end")
        ? null : (Resolve(source, segment), source.Polyline!).Item2.Vertices.Length is var n ? role is "start" ? segment.Value : (segment.Value + 1) % n : null;

  public static SketchConstraintSpec Canonical(SketchConstraintSpec spec, IReadOnlyDictionary<string, SketchConstraintCurve> sources) {
    // Only a distance between two points of one Polyline can be folded; every other spec passes
    // through unchanged.
    if (spec.Kind is not "distance" || spec.Second != spec.First || !sources.TryGetValue(spec.First, out var source) || source.Kind is not "polyline") return spec;
    var firstVertex = VertexIndex(source, spec.FirstSegmentIndex, spec.FirstPoint); var secondVertex = VertexIndex(source, spec.SecondSegmentIndex, spec.SecondPoint);
    // A closed Polyline has one segment per vertex, an open one has one fewer.
    if (firstVertex is null || secondVertex is null || firstVertex == secondVertex) return spec; var p = source.Polyline!; int edges = p.Closed ? p.Vertices.Length : p.Vertices.Length - 1;
    int?edge = null; foreach (var argument in new[] { firstVertex.Value, secondVertex.Value }.Distinct()) {
      // A vertex qualifies only if it starts a straight segment ending at the other vertex; on an
      // open three-vertex Polyline, vertices 1 and 2 give edge 1.
      if ((argument >= 0 && argument < edges && p.Vertices[argument].Bulge == 0) is not true) continue; var successor = (argument + 1) % p.Vertices.Length;
      // If both vertices qualify, as on a closed two-vertex Polyline, the match is ambiguous and
      // the spec is kept.
      if (!(argument == firstVertex && successor == secondVertex) && !(argument == secondVertex && successor == firstVertex)) continue; if (edge != null) return spec; edge = argument;
    }
    return edge is null ? spec : spec with {
      Kind = "length", Second = null, FirstPoint = null, SecondPoint = null, FirstSegmentIndex = edge, SecondSegmentIndex = null };
  }

  /// <summary>Converts selected Polyline vertex references to a segment index and an endpoint role.</summary>
  public static SketchConstraintSpec ForMobility(SketchConstraintSpec spec, IReadOnlyDictionary<string, SketchConstraintCurve> curves) {
    spec = Canonical(spec, curves);
    if (spec.Kind is not ("coincident" or "fix_point" or "distance" or "distance_x" or "distance_y")) return spec;
    (int?, string?) by(string? id, int? segment, string? role) {
      if (id is null || !curves.TryGetValue(id, out var source) || VertexIndex(source, segment, role) is not int i) return (segment, role);
      // A vertex becomes the start of its own segment, except the last vertex of an open Polyline,
      // which becomes the end of the segment before it: with four open vertices, vertex 3 maps to
      // segment 2 end.
      var last = source.Polyline!.Vertices.Length - 1; var (edge, point) = !source.Polyline.Closed && i == last ? (last - 1, "end") : (i, "start"); return (edge, point);
    }
    var first = by(spec.First, spec.FirstSegmentIndex, spec.FirstPoint);
    var second = by(spec.Second, spec.SecondSegmentIndex, spec.SecondPoint);
    return spec with { FirstSegmentIndex = first.Item1, FirstPoint = first.Item2, SecondSegmentIndex = second.Item1, SecondPoint = second.Item2 };
  }

  /// <summary>
  /// References match when they name one object and either the same segment and role or the same
  /// vertex; segment 0 end and segment 1 start both name vertex 1.
  /// </summary>
  public static bool SameReference(string? first, int? firstSegment, string? firstPoint, string? second, int? secondSegment, string? secondPoint,
      IReadOnlyDictionary<string,SketchConstraintCurve> sources)
    => first == second && ((firstSegment, secondSegment) is (var left, var right) && left == right && firstPoint == secondPoint ||
       first is not null && sources.TryGetValue(first, out var source) && VertexIndex(source, firstSegment, firstPoint) is var x && x is not null &&
         x == VertexIndex(source, secondSegment, secondPoint));

  /// <summary>Resolves a Polyline segment's current line or arc geometry from native vertices and bulge.</summary>
  public static SketchConstraintCurve Resolve(SketchConstraintCurve source, int? index) {
    // A curve that is not a Polyline is returned as it is only when no index is given.
    if (source.Kind is not "polyline") return index is null ? source : throw new DomainException("INVALID_ARGUMENT", "A segment index applies only to an actual native Polyline.");
    if (source.Polyline is null || index is null) throw new DomainException("INVALID_ARGUMENT", "Select an explicit zero-based segment of the native Polyline.");
    var p = source.Polyline; int segments = p.Closed ? p.Vertices.Length : p.Vertices.Length - 1;
    if (index < 0 || index >= segments) throw new DomainException("OBJECT_NOT_FOUND", "Polyline segment index is outside its current actual geometry.");
    var v = p.Vertices[index.Value]; var from = v.Position; var to = p.Vertices[(index.Value + 1) % p.Vertices.Length].Position;
    double chord = DrawingProfileGeometry.Distance(from, to), bulge = v.Bulge; string id = source.Id + "#" + index.Value;
    if (!double.IsFinite(chord) || chord < .001 || !double.IsFinite(bulge)) throw new DomainException("INVALID_GEOMETRY", "Selected native Polyline segment is degenerate.");
    if (bulge == 0) return new(id, "line", from, to, null, 0, 0, null);
    // The factor named sagitta scales the center's perpendicular offset from the chord midpoint:
    // with bulge 1 it is 0, so the radius is half the chord and the sweep is pi.
    double sagitta = (1 - bulge * bulge) / (4 * bulge);
    double radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
    var center = new Point2((from.X+to.X)/2 - (to.Y-from.Y) * sagitta, (from.Y+to.Y)/2 + (to.X-from.X) * sagitta);
    double sweep = 4 * Math.Atan(Math.Abs(bulge));
    // A negative bulge swaps the endpoints, so sweep stays positive; Role swaps start and end to
    // match.
    var arc = new SketchConstraintCurve(id, "arc", bulge > 0 ? from : to, bulge > 0 ? to : from, center, radius, sweep, null);
    DrawingArcContours.ValidateArc(arc);
    return arc;
  }

  public static string Role(SketchConstraintCurve source, int? index, string role) {
    // Resolve runs first so an invalid index throws before the vertex is read.
    var resolved = Resolve(source, index); string native = source.Kind is "polyline" && source.Polyline!.Vertices[index!.Value].Bulge < 0
      ? role is "start" ? "end" : role is "end" ? "start" : role : role;
    return native;
  }

  public static Point2 Point(SketchConstraintCurve source, int? index, string role)
    => DrawingProfileGeometry.Point(Resolve(source, index), Role(source, index, role));

  public static void Validate(SketchConstraintSpec[] specs, SketchConstraintCurve[] curves) {
    // Ids whose spelling differs only in letter case collide here, so ToDictionary throws on them.
    var sources = curves.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
    SketchConstraintCurve Source(string id)
      => sources.TryGetValue(id, out var value) ? value : throw new DomainException("DRAWING_RELATION_MISMATCH", "Selected source unavailable.");

    foreach (var spec in specs) {
      var source = Source(spec.First);
      if (spec.Kind is "fix" && source.Kind is "polyline") {
        if (spec.FirstSegmentIndex is not null) throw new DomainException("INVALID_ARGUMENT", "Whole-object fix cannot select one Polyline segment.");
        if (source.Polyline is null) throw new DomainException("DRAWING_RELATION_MISMATCH", "Complete Polyline geometry is unavailable.");
        // A whole-Polyline fix is checked as topology and skips the per-segment path.
        PolylineTopologyGeometry.Validate(source.Polyline); continue;
      }
      // TryAdd keeps a single entry when two references resolve to the same segment id.
      var first = Resolve(source, spec.FirstSegmentIndex); var dictionary=new Dictionary<string,SketchConstraintCurve>(StringComparer.OrdinalIgnoreCase){{first.Id,first}};
      SketchConstraintCurve? second = null;
      if (spec.Second is not null) { second = Resolve(Source(spec.Second), spec.SecondSegmentIndex); dictionary.TryAdd(second.Id,second); }
      SketchConstraintCurve? third = null;
      if (spec.Third is not null) { third = Resolve(Source(spec.Third), spec.ThirdSegmentIndex); dictionary.TryAdd(third.Id,third); }
      // The rewritten spec names resolved curves by derived id, uses native roles and drops
      // segment indices.
      var native = spec with { First=first.Id, Second=second?.Id, Third=third?.Id, FirstPoint=Role(source,spec.FirstSegmentIndex,spec.FirstPoint), SecondPoint=spec.Second is null?null:Role(Source(spec.Second),spec.SecondSegmentIndex,spec.SecondPoint), FirstSegmentIndex=null,SecondSegmentIndex=null,ThirdSegmentIndex=null };
      DrawingProfileGeometry.Validate([native], dictionary.Values.ToArray());
    }
  }
}
