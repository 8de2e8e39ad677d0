/*
 * Converts stored polylines into bulge segments and back, and plans three edits from them: joining
 * open curves end to end, exploding one Polyline into Line and Arc pieces, and splitting one curve
 * at distances along its length. Segments and Shape validate topology on the way in and out. Each
 * construction loop feeds a fresh ContourGeometryBudget344, and Plan also runs the static Check on
 * the whole spec and on its result. Segment holds the arc math that splitting relies on. The
 * cancel callback is invoked inside every loop.
 */
namespace NanoCAD.Contracts
{
    /// <summary>
    /// Assembly geometry over stored polyline topology: joining, exploding
    /// and splitting. Every input polyline must pass topology validation,
    /// and gaps between curves are never bridged.
    /// </summary>
    public static class ContourAssemblyGeometry
    {
        /// <summary>
        /// Used for endpoint coincidence, split distance bounds and the minimum slice length.
        /// </summary>
        public const double Tolerance = 1e-7;
        /// <summary>One stored source span with its bulge; arcs derive center
        /// and sweep from the bulge, and widths taper linearly along the span.</summary>
        public sealed record Segment(Point2 Start, Point2 End, double Bulge,
            double StartWidth, double EndWidth)
        {
            /// <summary>
            /// Bulge is the tangent of a quarter of the included angle, so bulge 1 gives 4·atan(1)
            /// = π, a semicircle; the sign carries the turning direction.
            /// </summary>
            public double Sweep => 4 * Math.Atan(Bulge);
            /// <summary>
            /// For chord d and bulge b, r = d(1+b²)/(4|b|); chord 2 with bulge 1 gives 2·2/4 = 1.
            /// Length only reads this when Bulge is nonzero.
            /// </summary>
            public double Radius => Distance(Start, End) * (1 + Bulge * Bulge) / (4 * Math.Abs(Bulge));
            public double Length => Bulge == 0 ? Distance(Start, End) : Math.Abs(Sweep) * Radius;
            /// <summary>
            /// Moves the chord midpoint along the chord's left normal by (1−b²)/(4b) of the chord
            /// vector. For start (0,0), end (2,0) and bulge 1 the offset is 0, so the center is
            /// (1,0). At reads this only on the arc path.
            /// </summary>
            public Point2 Center => new(
                (Start.X + End.X) / 2 - (End.Y - Start.Y) * (1 - Bulge * Bulge) / (4 * Bulge),
                (Start.Y + End.Y) / 2 + (End.X - Start.X) * (1 - Bulge * Bulge) / (4 * Bulge));
            /// <summary>
            /// Fraction is a share of the sweep angle, which for a circular arc is also a share of
            /// arc length.
            /// </summary>
            public Point2 At(double fraction)
            {
                // Exact endpoints are returned at 0 and 1, so slices that meet at a vertex keep
                // identical coordinates.
                if (fraction == 0) return Start; if (fraction == 1) return End;
                if (Bulge == 0) return new(Start.X + (End.X - Start.X) * fraction,
                    Start.Y + (End.Y - Start.Y) * fraction);
                // Rotates the start vector about the center by the partial sweep.
                var c = Center; var angle = Sweep * fraction;
                var x = Start.X - c.X; var y = Start.Y - c.Y;
                return new(c.X + x * Math.Cos(angle) - y * Math.Sin(angle),
                    c.Y + x * Math.Sin(angle) + y * Math.Cos(angle));
            }
            /// <summary>
            /// The sub-arc sweeps Sweep·(to−from), and its bulge is tan of a quarter of that. Bulge
            /// 1 sliced from 0 to 0.5 gives sweep π/2 and bulge tan(π/8) ≈ 0.414. Widths are
            /// interpolated at both cut fractions.
            /// </summary>
            public Segment Slice(double from, double to) => new(At(from), At(to),
                Bulge == 0 ? 0 : Math.Tan(Sweep * (to - from) / 4),
                StartWidth + (EndWidth - StartWidth) * from,
                StartWidth + (EndWidth - StartWidth) * to);
        }
        static DomainException Bad(string message,
            string code = "INVALID_GEOMETRY") => new(code, message, false);
        static double Distance(Point2 a, Point2 b) => Math.Sqrt(
            Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        /// <summary>
        /// Budget entries for segments are these five stored fields, not the derived properties.
        /// </summary>
        static object StoredSegment(Segment s) => new
        {
            s.Start, s.End, s.Bulge, s.StartWidth, s.EndWidth
        };
        /// <summary>
        /// An open polyline with n vertices gives n−1 spans and a closed one gives n, the last
        /// wrapping to vertex 0 through the modulo. Each span takes its bulge and widths from its
        /// starting vertex.
        /// </summary>
        public static Segment[] Segments(PolylineShape shape,
            Action? cancel = null)
        {
            PolylineTopologyGeometry.Validate(shape, cancel);
            int count = shape.Closed
                ? shape.Vertices.Length : shape.Vertices.Length - 1;
            var result = new Segment[count];
            var admitted = new ContourGeometryBudget344(cancel);
            for (int i = 0; i < count; i++)
            {
                cancel?.Invoke();
                var vertex = shape.Vertices[i];
                var segment = new Segment(vertex.Position,
                    shape.Vertices[(i + 1) % shape.Vertices.Length].Position,
                    vertex.Bulge, vertex.StartWidth, vertex.EndWidth);
                admitted.Add(StoredSegment(segment));
                result[i] = segment;
            }
            return result;
        }
        /// <summary>
        /// Each segment contributes only its start vertex, so segments are taken to be contiguous.
        /// An open shape adds the last segment's end, which requires at least one segment. A closed
        /// shape wraps back to the first start instead.
        /// </summary>
        public static PolylineShape Shape(Segment[] segments, bool closed = false,
            Action? cancel = null)
        {
            var vertices = new List<PolylineShapeVertex>();
            var admitted = new ContourGeometryBudget344(cancel);
            foreach (var segment in segments)
            {
                cancel?.Invoke();
                var vertex = new PolylineShapeVertex(segment.Start, segment.Bulge,
                    segment.StartWidth, segment.EndWidth);
                admitted.Add(vertex);
                vertices.Add(vertex);
            }
            if (!closed)
            {
                // The endpoint carries zero trailing metadata.
                var end = new PolylineShapeVertex(segments[^1].End, 0, 0, 0);
                admitted.Add(end);
                vertices.Add(end);
            }
            var shape = new PolylineShape(closed, vertices.ToArray());
            PolylineTopologyGeometry.Validate(shape, cancel);
            return shape;
        }
        /// <summary>
        /// Every source is validated and admitted before the spec-level Check. Any Kind other than
        /// join_curves or explode_polyline falls through to splitting.
        /// </summary>
        public static ContourSource[] Plan(ContourAssemblySpec edit,
            Action? cancel = null)
        {
            var preAdmitted = new ContourGeometryBudget344(cancel);
            foreach (var source in edit.Sources)
            {
                cancel?.Invoke();
                PolylineTopologyGeometry.Validate(source.Shape, cancel);
                preAdmitted.Add(source);
            }
            ContourGeometryBudget344.Check(edit, cancel);

            if (edit.Kind == "join_curves")
            {
                var segments = new List<Segment>();
                var admitted = new ContourGeometryBudget344(cancel);
                for (int i = 0; i < edit.Sources.Length; i++)
                {
                    cancel?.Invoke();
                    if (edit.Sources[i].Shape.Closed)
                        throw Bad("Join requires open sources.", "CLOSED_JOIN_SOURCE");
                    // Reversal is applied before segmenting, so current[0].Start is the end that
                    // must meet the previous curve.
                    var current = Segments(
                        edit.Reverse[i]
                            ? PolylineTopologyGeometry.Reverse(
                                edit.Sources[i].Shape, cancel)
                            : edit.Sources[i].Shape, cancel);
                    // Endpoints 1e-6 apart already exceed Tolerance and are rejected rather than
                    // bridged.
                    if (segments.Count > 0 && Distance(segments[^1].End,
                        current[0].Start) > Tolerance)
                        throw Bad("Ordered curve endpoints do not coincide; no gaps are bridged.",
                            "CONTOUR_GAP");
                    foreach (var s in current) { admitted.Add(StoredSegment(s)); segments.Add(s); }
                }
                // The last segment's end is not stored in a closed shape, so it must already sit
                // on the first start.
                if (edit.Closed && Distance(segments[^1].End,
                    segments[0].Start) > Tolerance)
                    throw Bad("Last endpoint must coincide with the first to close the joined contour.",
                        "CONTOUR_GAP");
                var joined = new[]
                {
                    new ContourSource("Polyline",
                        Shape(segments.ToArray(), edit.Closed, cancel))
                };
                ContourGeometryBudget344.Check(joined, cancel);
                return joined;
            }

            // Single throws unless explode and split receive exactly one source.
            var source0 = edit.Sources.Single();
            var segs = Segments(source0.Shape, cancel);
            if (edit.Kind == "explode_polyline")
            {
                if (source0.Type != "Polyline")
                    throw Bad("Explode requires one native Polyline.",
                        "UNSUPPORTED_ENTITY_TYPE");
                var pieces = new List<ContourSource>();
                var admitted = new ContourGeometryBudget344(cancel);
                foreach (var s in segs)
                {
                    cancel?.Invoke();
                    // Line/Arc have no width record, so a piece with widths
                    // is rejected instead of losing them.
                    if (s.StartWidth != 0 || s.EndWidth != 0)
                        throw Bad("Line/Arc cannot retain polyline widths; split the Polyline instead.",
                            "UNSUPPORTED_CURVE_WIDTH");
                    // Each span becomes its own two-vertex open shape, typed by whether it is
                    // straight.
                    var piece = new ContourSource(s.Bulge == 0 ? "Line" : "Arc",
                        Shape([s], false, cancel));
                    admitted.Add(piece);
                    pieces.Add(piece);
                }
                var output = pieces.ToArray();
                ContourGeometryBudget344.Check(output, cancel);
                return output;
            }

            double length = 0;
            foreach (var s in segs) { cancel?.Invoke(); length += s.Length; }
            var distances = edit.Distances;
            for (int i = 0; i < distances.Length; i++)
            {
                cancel?.Invoke();
                // Open length 10 accepts [3, 7]. It rejects [0, 5] because the distance must
                // exceed Tolerance on an open source, and [3, 3] because the distances do not
                // strictly increase. Every distance must stay below length − Tolerance.
                if (distances[i] < 0 || distances[i] >= length - Tolerance
                    || (!source0.Shape.Closed && distances[i] <= Tolerance)
                    || (i > 0 && distances[i] - distances[i - 1] <= Tolerance))
                    throw Bad("Distances must increase strictly within curve length; only closed sources allow distance0.",
                        "INVALID_SPLIT_DISTANCE");
            }

            var boundaries = new List<(double From, double To)>();
            // Each distance starts a piece that runs to the next distance. The last piece wraps
            // past the seam to distances[0] + length, so length 10 with [2, 6] gives (2, 6) and
            // (6, 12).
            if (source0.Shape.Closed)
            {
                for (int i = 0; i < distances.Length; i++)
                {
                    cancel?.Invoke();
                    boundaries.Add((distances[i], i + 1 < distances.Length
                        ? distances[i + 1] : distances[0] + length));
                }
            }
            else
            {
                // Pieces run between consecutive cuts plus both ends, so length 10 with [3, 7]
                // gives (0, 3), (3, 7) and (7, 10).
                double start = 0;
                foreach (var distance in distances)
                {
                    cancel?.Invoke();
                    boundaries.Add((start, distance));
                    start = distance;
                }
                boundaries.Add((start, length));
            }

            var shapes = new List<ContourSource>();
            var splitAdmitted = new ContourGeometryBudget344(cancel);
            foreach (var boundary in boundaries)
            {
                cancel?.Invoke();
                var pieces = new List<Segment>();
                var admitted = new ContourGeometryBudget344(cancel);
                // A piece that ends beyond length needs a second pass with origin shifted by
                // length. For (6, 12), the first pass covers 6–10 and the second covers 10–12.
                for (int period = 0; period < (boundary.To > length ? 2 : 1); period++)
                {
                    double origin = period * length;
                    foreach (var segment in segs)
                    {
                        cancel?.Invoke();
                        double next = origin + segment.Length;
                        // Intersects the piece with this segment's span. Overlaps no longer than
                        // Tolerance are skipped, so a cut at a vertex adds no zero-length slice.
                        double from = Math.Max(boundary.From, origin);
                        double to = Math.Min(boundary.To, next);
                        if (to - from > Tolerance)
                        {
                            // Clamping keeps float drift at span ends inside 0 to 1.
                            var slice = segment.Slice(
                                Math.Clamp((from - origin) / segment.Length, 0, 1),
                                Math.Clamp((to - origin) / segment.Length, 0, 1));
                            admitted.Add(StoredSegment(slice));
                            pieces.Add(slice);
                        }
                        origin = next;
                    }
                }
                if (pieces.Count == 0)
                    throw Bad("Split produced a collapsed piece.");
                // Split pieces keep the source's entity type and are always open.
                var shape = new ContourSource(source0.Type,
                    Shape(pieces.ToArray(), false, cancel));
                splitAdmitted.Add(shape);
                shapes.Add(shape);
            }
            var split = shapes.ToArray();
            ContourGeometryBudget344.Check(split, cancel);
            return split;
        }
    }
}
