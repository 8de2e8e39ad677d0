/*
 * Applies sparse vertex edits to a PolylineShape in two passes. The first pass checks every edit's
 * index, uniqueness and expected current values. The second pass writes all edits into a copy of
 * the vertex array. Because no write happens until every check passes, a failing edit leaves
 * nothing applied. The resulting shape is then validated as a whole. The optional cancel callback
 * runs on each iteration and is passed on to validation.
 */
namespace NanoCAD.Contracts;

public static class PolylineSparseGeometry431 {
    public static PolylineShape Apply(PolylineShape source, PolylineVertexEdit[] edits, Action? cancel = null) {
        // The copy keeps the source shape's array untouched.
        var vertices = source.Vertices.ToArray();
        var seen = new HashSet<int>();
        foreach (var edit in edits) {
            cancel?.Invoke();
            // A second edit naming the same index, such as two edits for index 2, is rejected.
            if (edit.Index < 0 || edit.Index >= vertices.Length || !seen.Add(edit.Index)) throw new DomainException("VERTEX_NOT_FOUND", "Select distinct indices in the current Polyline vertex inventory.");
            var current = vertices[edit.Index];
            // Position is compared within 1e-7, bulge within 1e-12 and widths within 1e-9; a null
            // expected bulge or width skips that comparison.
            if (Math.Abs(current.Position.X - edit.ExpectedPosition.X) > 1e-7 || Math.Abs(current.Position.Y - edit.ExpectedPosition.Y) > 1e-7 ||
                edit.ExpectedBulge is { } bulge && Math.Abs(current.Bulge - bulge) > 1e-12 ||
                edit.ExpectedStartWidth is { } start && Math.Abs(current.StartWidth - start) > 1e-9 ||
                edit.ExpectedEndWidth is { } end && Math.Abs(current.EndWidth - end) > 1e-9) throw new DomainException("GEOMETRY_CHANGED", "Selected vertex position, curvature or widths differ from their expected values after preceding edits.");
            // On an open four-vertex Polyline, index 3 may move but not set bulge or widths; a
            // closed shape allows it because the last segment wraps to the first vertex.
            if (!source.Closed && edit.Index == vertices.Length - 1 && (edit.Bulge.HasValue || edit.StartWidth.HasValue || edit.EndWidth.HasValue)) throw new DomainException("SEGMENT_NOT_FOUND", "The last vertex of an open Polyline has no outgoing segment to change.");
        }
        foreach (var edit in edits) {
            cancel?.Invoke();
            var current = vertices[edit.Index];
            // Position is always replaced, while bulge and widths change only when the edit
            // supplies them.
            vertices[edit.Index] = current with { Position = edit.Position, Bulge = edit.Bulge ?? current.Bulge, StartWidth = edit.StartWidth ?? current.StartWidth, EndWidth = edit.EndWidth ?? current.EndWidth };
        }
        var result = source with { Vertices = vertices };
        PolylineTopologyGeometry.Validate(result, cancel);
        return result;
    }
}

/// <summary>
/// Bulge and widths describe the segment leaving this vertex.
/// </summary>
public sealed record PolylineShapeVertex(Point2 Position, double Bulge, double StartWidth, double EndWidth);

public sealed record PolylineShape(bool Closed, PolylineShapeVertex[] Vertices);
