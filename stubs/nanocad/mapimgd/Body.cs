// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
// The body of a part, computed with plain formulas from profiles (straight and circular edges) and feature values.
using Multicad.DatabaseServices;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    /// <summary>A closed loop of a sketch: its world curves and a polygon in sketch (u, v) coordinates.</summary>
    internal sealed class Loop
    {
        public readonly List<Curve3d> Curves = new(); public readonly List<(double X, double Y)> Poly = new();
        public double Area; public (double X, double Y) Inside; public (double X, double Y) Centroid;
        public static (double X, double Y) ToPlane(Point3d p, Plane3d f) { var d = p - f.Origin; return (d.DotProduct(f.DirU), d.DotProduct(f.DirV)); }
        public bool Contains((double X, double Y) q)
        {
            bool c = false; for (int i = 0, j = Poly.Count - 1; i < Poly.Count; j = i++)
                if ((Poly[i].Y > q.Y) != (Poly[j].Y > q.Y) && q.X < (Poly[j].X - Poly[i].X) * (q.Y - Poly[i].Y) / (Poly[j].Y - Poly[i].Y) + Poly[i].X) c = !c;
            return c;
        }
        static IEnumerable<Curve3d> Curves3(EntityGeometry g) => g?.AsCurve() is { } c ? new[] { c } : g?.Polyline?.Segments.Select(s => s.Curve) ?? Enumerable.Empty<Curve3d>();
        static List<Point3d> Sample(Curve3d c) { if (c is LineSeg3d) return new() { c.StartPoint }; var r = new List<Point3d>(); for (int i = 0; i < 32; i++) { r.Add(c.PointAt(c is CircArc3d a ? a.StartAng + (a.EndAng - a.StartAng) * i / 32 : i / 32.0)); } return r; }
        /// <summary>Chains the curves end to end into closed loops; full circles and ellipses are loops by themselves.</summary>
        public static List<Loop> Build(IEnumerable<EntityGeometry> items, Plane3d frame)
        {
            var open = items.SelectMany(Curves3).ToList(); var loops = new List<Loop>();
            foreach (var c in open.Where(c => (c.StartPoint - c.EndPoint).Length < 1e-7 && c is not LineSeg3d).ToList()) { var l = new Loop(); l.Curves.Add(c); loops.Add(l); open.Remove(c); }
            while (open.Count > 0)
            {
                var l = new Loop(); var first = open[0]; open.RemoveAt(0); l.Curves.Add(first); var start = first.StartPoint; var tip = first.EndPoint; var rev = new List<bool> { false };
                while ((tip - start).Length > 1e-7)
                {
                    int k = open.FindIndex(c => (c.StartPoint - tip).Length < 1e-7 || (c.EndPoint - tip).Length < 1e-7); if (k < 0) break;
                    var c = open[k]; open.RemoveAt(k); var r = (c.StartPoint - tip).Length >= 1e-7; l.Curves.Add(c); rev.Add(r); tip = r ? c.StartPoint : c.EndPoint;
                }
                if ((tip - start).Length > 1e-7) continue;
                for (int i = 0; i < l.Curves.Count; i++) { var pts = Sample(l.Curves[i]); if (rev[i]) { pts.Add(l.Curves[i].EndPoint); pts.Reverse(); pts.RemoveAt(pts.Count - 1); } l.Poly.AddRange(pts.Select(p => ToPlane(p, frame))); }
                loops.Add(l);
            }
            foreach (var l in loops)
            {
                if (l.Poly.Count == 0) l.Poly.AddRange(Sample(l.Curves[0]).Select(p => ToPlane(p, frame)));
                var (sa, sx, sy) = Shoelace(l.Poly); l.Area = Math.Abs(sa); l.Centroid = sa == 0 ? l.Poly[0] : (sx, sy);
                if (l.Curves.Count == 1 && l.Curves[0] is CircArc3d ci) { l.Area = Math.PI * ci.Radius * ci.Radius; l.Centroid = ToPlane(ci.Center, frame); }
                else if (l.Curves.Any(c => c is CircArc3d) && l.Curves.All(c => c is LineSeg3d or CircArc3d)) l.Exact(frame);
                l.Inside = l.Contains(l.Centroid) ? l.Centroid : Enumerable.Range(0, l.Poly.Count).Select(i => ((l.Poly[i].X + l.Poly[(i + 1) % l.Poly.Count].X + l.Poly[(i + 2) % l.Poly.Count].X) / 3, (l.Poly[i].Y + l.Poly[(i + 1) % l.Poly.Count].Y + l.Poly[(i + 2) % l.Poly.Count].Y) / 3)).FirstOrDefault(l.Contains, l.Centroid);
            }
            return loops;
        }
        /// <summary>Where each arc of the loop starts in Poly (an arc is sampled with 32 points, a line with its start point).</summary>
        public IEnumerable<(int At, CircArc3d Arc)> ArcRuns() { int i = 0; foreach (var c in Curves) { if (c is CircArc3d a) yield return (i, a); i += c is LineSeg3d ? 1 : 32; } }
        /// <summary>Exact area and centroid of a loop of lines and arcs: the polygon of its curves' ends plus, for each arc, the segment between arc and chord
        /// (area r^2/2 (t - sin t) for the signed turn t, centroid 4 r sin^3(t/2) / (3 (t - sin t)) from the centre towards the arc's middle).</summary>
        void Exact(Plane3d frame)
        {
            var ends = new List<(double X, double Y)>(); int k = 0; foreach (var c in Curves) { ends.Add(Poly[k]); k += c is LineSeg3d ? 1 : 32; }
            var (s, ex, ey) = Shoelace(ends); double mx = s * ex, my = s * ey;
            foreach (var (at, a) in ArcRuns())
            {
                var st = ToPlane(a.StartPoint, frame); var forward = Math.Abs(st.X - Poly[at].X) + Math.Abs(st.Y - Poly[at].Y) < 1e-6;
                var t = (a.EndAng - a.StartAng) * (a.Normal.DotProduct(frame.Normal) >= 0 ? 1 : -1) * (forward ? 1 : -1); var r = a.Radius; var seg = r * r / 2 * (t - Math.Sin(t));
                var c = ToPlane(a.Center, frame); var m = ToPlane(a.PointAt((a.StartAng + a.EndAng) / 2), frame); var u = Math.Abs(t); var d = u < 1e-12 ? 0 : 4 * r * Math.Pow(Math.Sin(u / 2), 3) / (3 * (u - Math.Sin(u)));
                s += seg; mx += seg * (c.X + (m.X - c.X) / r * d); my += seg * (c.Y + (m.Y - c.Y) / r * d);
            }
            if (Math.Abs(s) < 1e-300) return; Area = Math.Abs(s); Centroid = (mx / s, my / s);
        }
        /// <summary>Signed area and centroid of a polygon (zeros when it has no area).</summary>
        internal static (double A, double X, double Y) Shoelace(List<(double X, double Y)> q)
        {
            double a = 0, cx = 0, cy = 0; for (int i = 0, j = q.Count - 1; i < q.Count; j = i++) { var cr = q[j].X * q[i].Y - q[i].X * q[j].Y; a += cr; cx += (q[j].X + q[i].X) * cr; cy += (q[j].Y + q[i].Y) * cr; }
            return a == 0 ? (0, 0, 0) : (a / 2, cx / (3 * a), cy / (3 * a));
        }
        public Polyline3d ToPolyline(Plane3d frame) { var p = new Polyline3d(); foreach (var c in Curves) p.Segments.Add(new PolylineSegment { Type = c is LineSeg3d ? SegPlType.Line : SegPlType.Arc, Curve = c }); return p; }
    }

    /// <summary>The computed body: volume, centroid, bounds, and faces/edges keyed by display marker (with the feature that made each).</summary>
    public sealed class SolidBody
    {
        internal readonly SortedDictionary<long, (char Kind, EntityGeometry Geometry, McObjectId Creator)> items = new();
        internal double Volume; internal Point3d Centroid, Min, Max;
        /// <summary>The same body as the drawing's Solid3d carries it (shapes combined in feature order), or null when empty.</summary>
        internal Teigha.DatabaseServices.SolidBody Shape;
        public long[] GetFaces() => items.Where(i => i.Value.Kind == 'F').Select(i => i.Key).ToArray();
        public long[] GetEdges() => items.Where(i => i.Value.Kind == 'E').Select(i => i.Key).ToArray();
        internal char Kind(long m) => items.TryGetValue(m, out var i) ? i.Kind : ' ';
        internal EntityGeometry Geometry(long m) => items.TryGetValue(m, out var i) ? i.Geometry : null;
        internal McObjectId Creator(long m) => items.TryGetValue(m, out var i) ? i.Creator : McObjectId.Null;
        internal IEnumerable<long> MarkersOf(McObjectId feature) => items.Where(i => i.Value.Creator == feature).Select(i => i.Key);
        internal List<EntityGeometry> EdgeGeometry() => items.Values.Where(i => i.Kind == 'E').Select(i => i.Geometry).ToList();
    }

    internal sealed class BodyBuilder
    {
        sealed class Prim { public Teigha.DatabaseServices.SolidBody Shape; public bool Cut; public double Volume; public Point3d Centroid; public List<Point3d> Hull = new(); public List<(char Kind, EntityGeometry G)> Items = new(); public McObjectId Creator; }
        readonly List<Prim> prims = new(); readonly Mc3dSolid solid; Prim current;
        BodyBuilder(Mc3dSolid s) { solid = s; }
        public static SolidBody Build(Mc3dSolid s)
        {
            var b = new BodyBuilder(s); s.building = b;
            try { foreach (var id in s.items) { if (id.GetObject() is not FeatureEntity f || f.IsSuppressed) continue; f.Build(b); if (id == s.LastPartItemID) break; } }
            finally { s.building = null; }
            return b.Result();
        }
        Prim Start(HistoryItem creator, bool cut) { current = new Prim { Cut = cut, Creator = creator.ID }; prims.Add(current); return current; }
        void Face(EntityGeometry g) => current.Items.Add(('F', g));
        void Edge(Curve3d c) => current.Items.Add(('E', new EntityGeometry(c)));
        /// <summary>Extent of the joined material along a direction (for through-all).</summary>
        public double Span(Vector3d n) { var h = prims.Where(p => !p.Cut).SelectMany(p => p.Hull).Select(p => new Vector3d(p.X, p.Y, p.Z).DotProduct(n.GetNormal())).ToList(); return h.Count == 0 ? 0 : h.Max() - h.Min(); }
        public void Prism(HistoryItem f, SketchProfile p, double lo, double hi, bool cut)
        {
            var fr = p.Frame; var n = fr.Normal; Point3d W((double X, double Y) q, double h) => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y + n * h;
            // a cut removes only the material within the joined body's extent: its depth and its outline are trimmed to the body's box in the sketch's frame
            var mass = cut ? prims.Where(q => !q.Cut).SelectMany(q => q.Hull).ToList() : new();
            // A cut is clipped to the axis-aligned box of the joined material taken in the
            // sketch's frame. Its depth, area and centroid are those of the profile inside that
            // box, not of the material the cut actually meets; the host subtracts the cut from the
            // modeled solid itself.
            if (mass.Count > 0) { var along = mass.Select(q => (q - fr.Origin).DotProduct(n)).ToList(); lo = Math.Max(lo, along.Min()); hi = Math.Max(lo, Math.Min(hi, along.Max())); }
            // a joined end that stands on the material already there is no face of the part (its outline stays an edge)
            var before = cut ? null : Result().Shape; bool OnMaterial(Point3d q) => before != null && before.Contains(new Teigha.Geometry.Point3d(q.X, q.Y, q.Z));
            foreach (var (outer, holes) in p.Regions())
            {
                var pr = Start(f, cut); var area = outer.Area - holes.Sum(h => h.Area);
                var circle = holes.Count == 0 && outer.Curves.Count == 1 && outer.Curves[0] is CircArc3d oc ? oc.Radius : -1;
                pr.Shape = Teigha.DatabaseServices.SolidBody.Prism(Frame(fr.Origin + n * lo, fr.DirU, fr.DirV, n), holes.Prepend(outer).Select(l => l.Poly.Select(P2).ToList()).ToList(), hi - lo, circle);
                if (circle < 0) pr.Shape.Arcs = outer.ArcRuns().Select(x => (x.At, 32, P2(Loop.ToPlane(x.Arc.Center, fr)), x.Arc.Radius)).ToList(); // each arc edge of the outline: one cylindrical side face
                var c2 = ((outer.Centroid.X * outer.Area - holes.Sum(h => h.Centroid.X * h.Area)) / area, (outer.Centroid.Y * outer.Area - holes.Sum(h => h.Centroid.Y * h.Area)) / area);
                if (mass.Count > 0)
                {
                    var us = mass.Select(q => (q - fr.Origin).DotProduct(fr.DirU)).ToList(); var vs = mass.Select(q => (q - fr.Origin).DotProduct(fr.DirV)).ToList();
                    var parts = holes.Prepend(outer).Select((l, i) => (Part: Within(l, us.Min(), us.Max(), vs.Min(), vs.Max()), Sign: i == 0 ? 1 : -1)).ToList();
                    area = parts.Sum(x => x.Sign * x.Part.A); if (area > 1e-12) c2 = (parts.Sum(x => x.Sign * x.Part.A * x.Part.X) / area, parts.Sum(x => x.Sign * x.Part.A * x.Part.Y) / area); else area = 0;
                }
                pr.Volume = area * (hi - lo);
                pr.Centroid = W(c2, (lo + hi) / 2); if (pr.Shape.Arcs.Count > 0 && mass.Count == 0) pr.Shape.WithFigures(pr.Volume, new Teigha.Geometry.Point3d(pr.Centroid.X, pr.Centroid.Y, pr.Centroid.Z)); pr.Hull.AddRange(outer.Poly.SelectMany(q => new[] { W(q, lo), W(q, hi) }));
                if (!OnMaterial(W(outer.Inside, lo) - n * 1e-6)) Face(new EntityGeometry(new Plane3d(fr.Origin + n * lo, -n))); if (!OnMaterial(W(outer.Inside, hi) + n * 1e-6)) Face(new EntityGeometry(new Plane3d(fr.Origin + n * hi, n)));
                foreach (var loop in holes.Prepend(outer))
                    foreach (var c in loop.Curves)
                    {
                        var down = Shift(c, n * lo); var up = Shift(c, n * hi); Edge(down); Edge(up);
                        if (c is CircArc3d a) Face(new EntityGeometry(new Cylinder { Origin = a.Center + n * lo, Axis = n, Radius = a.Radius, Height = hi - lo }));
                        else { var d = (c.EndPoint - c.StartPoint).GetNormal(); Face(new EntityGeometry(new Plane3d(c.StartPoint + n * lo, d, n))); }
                        if (!(c is CircArc3d ca && ca.IsClosed())) Edge(new LineSeg3d(c.StartPoint + n * lo, c.StartPoint + n * hi));
                    }
            }
        }
        /// <summary>Area and centroid of the part of a loop inside the rectangle [x0, x1] x [y0, y1] of its plane: a circle by integrating its chords, a polygon clipped side by side.</summary>
        static (double A, double X, double Y) Within(Loop l, double x0, double x1, double y0, double y1)
        {
            if (l.Curves.Count == 1 && l.Curves[0] is CircArc3d c && c.IsClosed())
            {
                double r = c.Radius, cx = l.Centroid.X, cy = l.Centroid.Y, b0 = y0 - cy, b1 = y1 - cy, lo = Math.Max(x0 - cx, -r), hi = Math.Min(x1 - cx, r);
                if (lo <= -r && hi >= r && b0 <= -r && b1 >= r) return (l.Area, cx, cy);
                double S(double x) => (x * Math.Sqrt(Math.Max(0, r * r - x * x)) + r * r * Math.Asin(Math.Clamp(x / r, -1, 1))) / 2; double T(double x) => -Math.Pow(Math.Max(0, r * r - x * x), 1.5) / 3; double U(double x) => r * r * x - x * x * x / 3;
                var cuts = new List<double> { lo, hi }; foreach (var b in new[] { b0, b1 }) if (Math.Abs(b) < r) cuts.AddRange(new[] { -Math.Sqrt(r * r - b * b), Math.Sqrt(r * r - b * b) });
                var xs = cuts.Where(x => x >= lo && x <= hi).Distinct().OrderBy(x => x).ToList(); double a = 0, mx = 0, my = 0;
                for (int i = 0; i + 1 < xs.Count; i++)
                {
                    double p = xs[i], q = xs[i + 1], m = (p + q) / 2, s = Math.Sqrt(r * r - m * m); bool flatTop = b1 < s, flatBottom = b0 > -s; if (Math.Min(b1, s) <= Math.Max(b0, -s)) continue;
                    double top = flatTop ? b1 * (q - p) : S(q) - S(p), bottom = flatBottom ? b0 * (q - p) : -(S(q) - S(p)); a += top - bottom;
                    mx += (flatTop ? b1 * (q * q - p * p) / 2 : T(q) - T(p)) - (flatBottom ? b0 * (q * q - p * p) / 2 : -(T(q) - T(p)));
                    my += ((flatTop ? b1 * b1 * (q - p) : U(q) - U(p)) - (flatBottom ? b0 * b0 * (q - p) : U(q) - U(p))) / 2;
                }
                return a <= 0 ? (0, cx, cy) : (a, cx + mx / a, cy + my / a);
            }
            if (l.Poly.All(q => q.X >= x0 && q.X <= x1 && q.Y >= y0 && q.Y <= y1)) return (l.Area, l.Centroid.X, l.Centroid.Y); // wholly inside: the loop's own (exact) figures
            var poly = l.Poly.ToList();
            foreach (var (ax, k, keepAbove) in new[] { (true, x0, true), (true, x1, false), (false, y0, true), (false, y1, false) })
            {
                double V((double X, double Y) q) => (ax ? q.X : q.Y) - k; bool In((double X, double Y) q) => keepAbove ? V(q) >= 0 : V(q) <= 0; var next = new List<(double X, double Y)>();
                for (int i = 0; i < poly.Count; i++)
                {
                    var e = poly[i]; var b = poly[(i + 1) % poly.Count];
                    if (In(e)) next.Add(e); if (In(e) != In(b)) { var t = V(e) / (V(e) - V(b)); next.Add((e.X + (b.X - e.X) * t, e.Y + (b.Y - e.Y) * t)); }
                }
                poly = next;
            }
            var (pa, px, py) = Loop.Shoelace(poly); return Math.Abs(pa) < 1e-300 ? (0, 0, 0) : (Math.Abs(pa), px, py);
        }
        static Teigha.Geometry.Point2d P2((double X, double Y) q) => new(q.X, q.Y);
        /// <summary>Teigha matrix whose X, Y, Z axes and origin are the given ones.</summary>
        static Teigha.Geometry.Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new(new[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });
        static Curve3d Shift(Curve3d c, Vector3d v) => c switch
        {
            CircArc3d a => new CircArc3d(a.Center + v, a.Normal, a.RefVector, a.Radius, a.StartAng, a.EndAng),
            _ => new LineSeg3d(c.StartPoint + v, c.EndPoint + v),
        };
        public void Revolve(HistoryItem f, SketchProfile p, Point3d o, Vector3d axis, double angle, bool cut)
        {
            var fr = p.Frame;
            foreach (var (outer, holes) in p.Regions())
            {
                var pr = Start(f, cut); var area = outer.Area - holes.Sum(h => h.Area);
                var cw = fr.Origin + fr.DirU * outer.Centroid.X + fr.DirV * outer.Centroid.Y; var rv = cw - o; var r = (rv - axis * rv.DotProduct(axis)).Length;
                // Volume follows Pappus's theorem, area × angle × distance of the outer loop's
                // centroid from the axis, even when holes move the real centroid. The centroid is
                // left at the profile's own centroid, not the revolved body's; the host measures
                // both from the modeled solid.
                pr.Volume = area * angle * r; pr.Centroid = cw;
                var x0 = (cw - o) - axis * (cw - o).DotProduct(axis); var xa = x0.Length < 1e-12 ? fr.DirU : x0.GetNormal(); Point3d Wp((double X, double Y) q) => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y;
                pr.Shape = Teigha.DatabaseServices.SolidBody.Revolution(Frame(o, xa, axis.CrossProduct(xa), axis), holes.Prepend(outer).Select(l => l.Poly.Select(q => new Teigha.Geometry.Point2d((Wp(q) - o).DotProduct(xa), (Wp(q) - o).DotProduct(axis))).ToList()).ToList(), angle);
                foreach (var q in outer.Poly)
                {
                    var w = fr.Origin + fr.DirU * q.X + fr.DirV * q.Y; var v = w - o; var along = axis * v.DotProduct(axis); var radial = v - along; var rr = radial.Length; var c = o + along;
                    for (int k = 0; k <= 16; k++) { var t = angle * k / 16; pr.Hull.Add(c + radial * Math.Cos(t) + axis.CrossProduct(radial) * Math.Sin(t)); }
                    if (rr > 1e-9) Edge(new CircArc3d(c, axis, radial, rr, 0, angle));
                }
                foreach (var c in outer.Curves) Face(new EntityGeometry(new Cylinder { Origin = o, Axis = axis, Radius = ((c.StartPoint - o) - axis * (c.StartPoint - o).DotProduct(axis)).Length }));
                if (angle < 2 * Math.PI - 1e-9) { Face(new EntityGeometry(new Plane3d(fr.Origin, fr.Normal))); Face(new EntityGeometry(new Plane3d(fr.Origin, fr.Normal))); }
            }
        }
        public void Hole(HistoryItem f, IppDefinition placement, double diameter, double depth)
        {
            var at = placement.Resolve(); if (at == null || diameter <= 0) return; var (p, n) = at.Value; var d = -n.GetNormal();
            if (double.IsNaN(depth)) depth = Span(d); var r = diameter / 2; var pr = Start(f, true); pr.Volume = Math.PI * r * r * depth; pr.Centroid = p + d * (depth / 2);
            var hx = new Plane3d(p, d).DirU; pr.Shape = Teigha.DatabaseServices.SolidBody.Prism(Frame(p, hx, d.CrossProduct(hx), d), new() { Enumerable.Range(0, 64).Select(i => new Teigha.Geometry.Point2d(r * Math.Cos(i * Math.PI / 32), r * Math.Sin(i * Math.PI / 32))).ToList() }, depth, r);
            Face(new EntityGeometry(new Cylinder { Origin = p, Axis = d, Radius = r, Height = depth })); Edge(new CircArc3d(p, d, r)); Edge(new CircArc3d(p + d * depth, d, r));
            if (!f.IsFullDepth) Face(new EntityGeometry(new Plane3d(p + d * depth, -d)));
        }
        public void Loft(HistoryItem f, SketchProfile a, SketchProfile b, bool cut)
        {
            var ra = a.Regions(); var rb = b.Regions(); if (ra.Count == 0 || rb.Count == 0) return;
            double A1 = ra.Sum(x => x.Outer.Area), A2 = rb.Sum(x => x.Outer.Area), h = Math.Abs(b.Frame.SignedDistanceTo(a.Frame.Origin));
            if (ra.Count == rb.Count) // the sections' regions paired in order of place, one piece each
            {
                List<Loop> Placed(List<(Loop Outer, List<Loop> Holes)> r) => r.Select(x => x.Outer).OrderBy(l => Math.Round(l.Centroid.X, 6)).ThenBy(l => Math.Round(l.Centroid.Y, 6)).ToList();
                var pa = Placed(ra); var pb = Placed(rb); for (int i = 0; i < pa.Count; i++) LoftPiece(f, a.Frame, pa[i], b.Frame, pb[i], h, cut); return;
            }
            // With unequal region counts the sections become one piece with no shape. Its volume
            // is the frustum formula over the summed outer areas (holes ignored) and its centroid
            // sits halfway between the sketch origins. Squares of area 4 and 16 three apart give
            // 3/3 × (4 + 16 + 8) = 28. The host lofts the actual sections.
            var pr = Start(f, cut); pr.Volume = h / 3 * (A1 + A2 + Math.Sqrt(A1 * A2)); pr.Centroid = a.Frame.Origin + (b.Frame.Origin - a.Frame.Origin) * 0.5;
            foreach (var (s, fr) in new[] { (ra, a.Frame), (rb, b.Frame) }) { Face(new EntityGeometry(fr)); foreach (var c in s.SelectMany(x => x.Outer.Curves)) Edge(c); pr.Hull.AddRange(s.SelectMany(x => x.Outer.Poly).Select(q => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y)); }
            foreach (var c in ra.SelectMany(x => x.Outer.Curves)) Face(new EntityGeometry(new Plane3d(c.StartPoint, (c.EndPoint - c.StartPoint).GetNormal(), b.Frame.Origin - a.Frame.Origin)));
        }
        /// <summary>One outline to another: the first, scaled about its centroid, carried to the second's centroid (a circle to a circle: a frustum with a conical side).</summary>
        void LoftPiece(HistoryItem f, Plane3d fa, Loop o, Plane3d fb, Loop q, double h, bool cut)
        {
            double A1 = o.Area, A2 = q.Area; Point3d C(Loop l, Plane3d fr) => fr.Origin + fr.DirU * l.Centroid.X + fr.DirV * l.Centroid.Y; var c0 = C(o, fa); var c1 = C(q, fb);
            var pr = Start(f, cut); pr.Volume = h / 3 * (A1 + A2 + Math.Sqrt(A1 * A2)); pr.Centroid = c0 + (c1 - c0) * 0.5;
            // The shape is the first outline swept to the second centroid and scaled uniformly by
            // √(A2/A1). A circle of radius 1 lofted to one of radius 2 gets TopScale 2, but the
            // second outline's own form is not used, unlike the host's loft between the two actual
            // sections.
            pr.Shape = Teigha.DatabaseServices.SolidBody.Prism(Frame(c0, fa.DirU, fa.DirV, c1 - c0), new() { o.Poly.Select(x => P2((x.X - o.Centroid.X, x.Y - o.Centroid.Y))).ToList() }, 1, o.Curves.Count == 1 && o.Curves[0] is CircArc3d oc ? oc.Radius : -1);
            pr.Shape.TopScale = A1 == 0 ? 1 : Math.Sqrt(A2 / A1);
            foreach (var (l, fr) in new[] { (o, fa), (q, fb) }) { Face(new EntityGeometry(fr)); foreach (var c in l.Curves) Edge(c); pr.Hull.AddRange(l.Poly.Select(x => fr.Origin + fr.DirU * x.X + fr.DirV * x.Y)); }
            foreach (var c in o.Curves) Face(c is CircArc3d ? new EntityGeometry { GeometryType = GeomKind.Surface } : new EntityGeometry(new Plane3d(c.StartPoint, (c.EndPoint - c.StartPoint).GetNormal(), c1 - c0))); // an arc's side is no plane (a cone's)
            foreach (var c in o.Curves.OfType<LineSeg3d>()) { var x = Loop.ToPlane(c.StartPoint, fa); Edge(new LineSeg3d(c.StartPoint, c1 + (fa.DirU * (x.X - o.Centroid.X) + fa.DirV * (x.Y - o.Centroid.Y)) * pr.Shape.TopScale)); } // the side edges from corner to corner
        }
        public void Sweep(HistoryItem f, SketchProfile p, double length, Curve3d along, bool cut, List<Curve3d> pieces = null)
        {
            var fr = p.Frame; if (along == null && pieces?.Count > 1) { SweepPieces(f, p, pieces, cut); return; }
            if (along is LineSeg3d ln && (ln.EndPoint - ln.StartPoint).GetNormal().CrossProduct(fr.Normal).Length < 1e-9 && p.Regions().FirstOrDefault().Outer is { } first) // a straight path normal to the profile: a prism from the end the profile stands at
            {
                var at = fr.Origin + fr.DirU * first.Centroid.X + fr.DirV * first.Centroid.Y; var h = (ln.EndPoint - ln.StartPoint).DotProduct(fr.Normal) * ((at - ln.StartPoint).Length <= (at - ln.EndPoint).Length ? 1 : -1);
                Prism(f, p, Math.Min(0, h), Math.Max(0, h), cut); return;
            }
            foreach (var (outer, holes) in p.Regions())
            {
                // In this branch the volume is net area × the given length and the centroid is the
                // sketch origin whatever the path. Only a straight or arc path gets a shape, and
                // the side faces are cylinders at each curve's start with no radius set, whereas
                // the host sweeps the profile along the real path.
                var pr = Start(f, cut); pr.Volume = (outer.Area - holes.Sum(h => h.Area)) * length; pr.Centroid = fr.Origin;
                var loops = holes.Prepend(outer).ToList(); var circle = holes.Count == 0 && outer.Curves.Count == 1 && outer.Curves[0] is CircArc3d oc ? oc.Radius : -1;
                var cw = fr.Origin + fr.DirU * outer.Centroid.X + fr.DirV * outer.Centroid.Y;
                var end = Matrix3d.Displacement(fr.Normal * length); // where the profile ends up
                if (along is LineSeg3d ls) { var d = (ls.EndPoint - ls.StartPoint) * ((cw - ls.StartPoint).Length <= (cw - ls.EndPoint).Length ? 1 : -1); end = Matrix3d.Displacement(d); pr.Shape = Teigha.DatabaseServices.SolidBody.Prism(Frame(fr.Origin, fr.DirU, fr.DirV, d), loops.Select(l => l.Poly.Select(P2).ToList()).ToList(), 1, circle); } // a straight path: the profile carried along it
                else if (along is CircArc3d arc) // an arc path: the profile turned about the arc's axis, from the end it stands at
                {
                    Point3d Wp((double X, double Y) q) => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y;
                    var axis = (cw - arc.StartPoint).Length <= (cw - arc.EndPoint).Length ? arc.Normal : -arc.Normal; var x0 = (cw - arc.Center) - axis * (cw - arc.Center).DotProduct(axis); var xa = x0.Length < 1e-12 ? arc.RefVector : x0.GetNormal();
                    pr.Shape = Teigha.DatabaseServices.SolidBody.Revolution(Frame(arc.Center, xa, axis.CrossProduct(xa), axis), loops.Select(l => l.Poly.Select(q => new Teigha.Geometry.Point2d((Wp(q) - arc.Center).DotProduct(xa), (Wp(q) - arc.Center).DotProduct(axis))).ToList()).ToList(), Math.Abs(arc.EndAng - arc.StartAng));
                    pr.Shape.CircleR = circle; end = Rotation(arc.Center, axis, Math.Abs(arc.EndAng - arc.StartAng));
                }
                pr.Hull.AddRange(outer.Poly.Select(q => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y)); Face(new EntityGeometry(fr)); Face(Move(new EntityGeometry(fr), end));
                foreach (var c in outer.Curves) { Edge(c); current.Items.Add(('E', Move(new EntityGeometry(c), end))); Face(new EntityGeometry(new Cylinder { Origin = c.StartPoint, Axis = fr.Normal })); }
            }
        }
        /// <summary>A path of several curves: from the end nearest the profile, each line carries the profile along it and each arc turns it about its axis;
        /// at a corner the profile turns to stay normal to the path. The body is the pieces together, the volume the sum of theirs (area times length).</summary>
        void SweepPieces(HistoryItem f, SketchProfile p, List<Curve3d> pieces, bool cut)
        {
            var fr = p.Frame;
            foreach (var (outer, holes) in p.Regions())
            {
                var pr = Start(f, cut); var area = outer.Area - holes.Sum(h => h.Area); var loops = holes.Prepend(outer).ToList(); var circle = holes.Count == 0 && outer.Curves.Count == 1 && outer.Curves[0] is CircArc3d oc ? oc.Radius : -1;
                var at = fr.Origin + fr.DirU * outer.Centroid.X + fr.DirV * outer.Centroid.Y; var m = Matrix3d.Identity; var dir = fr.Normal; var left = pieces.ToList(); double vol = 0; var sum = new Vector3d(); bool first = true;
                Face(new EntityGeometry(fr)); foreach (var c in outer.Curves) Edge(c); pr.Hull.AddRange(outer.Poly.Select(q => fr.Origin + fr.DirU * q.X + fr.DirV * q.Y));
                while (left.Count > 0)
                {
                    var k = Enumerable.Range(0, left.Count).OrderBy(i => Math.Min((left[i].StartPoint - at).Length, (left[i].EndPoint - at).Length)).First(); var c = left[k]; left.RemoveAt(k);
                    var fwd = (c.StartPoint - at).Length <= (c.EndPoint - at).Length; var from = fwd ? c.StartPoint : c.EndPoint; var to = fwd ? c.EndPoint : c.StartPoint;
                    var arc = c as CircArc3d; var t = arc != null ? (fwd ? arc.Normal.CrossProduct(from - arc.Center) : (from - arc.Center).CrossProduct(arc.Normal)).GetNormal() : (to - from).GetNormal();
                    if (first) { if (dir.DotProduct(t) < 0) dir = -dir; first = false; }
                    else if (dir.CrossProduct(t).Length > 1e-9) { var turn = Rotation(from, dir.CrossProduct(t).GetNormal(), Math.Atan2(dir.CrossProduct(t).Length, dir.DotProduct(t))); m = turn * m; dir = t; } // a corner: the profile turns to the new direction
                    Point3d Wp((double X, double Y) q) => (fr.Origin + fr.DirU * q.X + fr.DirV * q.Y).TransformBy(m); var centre = Wp(outer.Centroid);
                    Teigha.DatabaseServices.SolidBody piece; Matrix3d step; Point3d mid;
                    if (arc == null)
                    {
                        var d = to - from; piece = Teigha.DatabaseServices.SolidBody.Prism(Frame(Wp((0, 0)), fr.DirU.TransformBy(m), fr.DirV.TransformBy(m), d), loops.Select(l => l.Poly.Select(P2).ToList()).ToList(), 1, circle);
                        step = Matrix3d.Displacement(d); mid = centre + d * 0.5;
                        foreach (var e in outer.Curves) { var g = Move(new EntityGeometry(e), m).AsCurve(); Face(g is CircArc3d ga ? new EntityGeometry(new Cylinder { Origin = ga.Center, Axis = d.GetNormal(), Radius = ga.Radius, Height = d.Length }) : new EntityGeometry(new Plane3d(g.StartPoint, (g.EndPoint - g.StartPoint).GetNormal(), d.GetNormal()))); }
                    }
                    else
                    {
                        var axis = fwd ? arc.Normal : -arc.Normal; var sweep = Math.Abs(arc.EndAng - arc.StartAng); var x0 = (centre - arc.Center) - axis * (centre - arc.Center).DotProduct(axis); var xa = x0.Length < 1e-12 ? arc.RefVector : x0.GetNormal();
                        piece = Teigha.DatabaseServices.SolidBody.Revolution(Frame(arc.Center, xa, axis.CrossProduct(xa), axis), loops.Select(l => l.Poly.Select(q => new Teigha.Geometry.Point2d((Wp(q) - arc.Center).DotProduct(xa), (Wp(q) - arc.Center).DotProduct(axis))).ToList()).ToList(), sweep); piece.CircleR = circle;
                        step = Rotation(arc.Center, axis, sweep); var half = Rotation(arc.Center, axis, sweep / 2); var r0 = centre - arc.Center; var along = axis * r0.DotProduct(axis);
                        mid = arc.Center + along + ((centre.TransformBy(half) - arc.Center) - along) * (sweep < 1e-12 ? 1 : Math.Sin(sweep / 2) / (sweep / 2));
                        foreach (var e in outer.Curves) Face(new EntityGeometry { GeometryType = GeomKind.Surface }); // turned about the arc's axis: no plane or cylinder
                    }
                    pr.Shape = pr.Shape == null ? piece : Teigha.DatabaseServices.SolidBody.Combine(pr.Shape, piece, false);
                    vol += area * c.Length; sum += new Vector3d(mid.X, mid.Y, mid.Z) * (area * c.Length); m = step * m; dir = dir.TransformBy(step); at = to;
                    pr.Hull.AddRange(outer.Poly.Select(q => Wp(q).TransformBy(step)));
                    foreach (var e in outer.Curves) current.Items.Add(('E', Move(new EntityGeometry(e), m))); // the profile's outline where the piece ends
                }
                pr.Volume = vol; pr.Centroid = vol == 0 ? fr.Origin : Point3d.Origin + sum * (1 / vol); if (pr.Shape != null) pr.Shape = pr.Shape.WithFigures(vol, new Teigha.Geometry.Point3d(pr.Centroid.X, pr.Centroid.Y, pr.Centroid.Z));
                Face(Move(new EntityGeometry(fr), m));
            }
        }
        public void Shell(HistoryItem f, double t, int openFaces)
        {
            var all = prims.Where(p => !p.Cut).SelectMany(p => p.Hull).ToList(); if (all.Count == 0 || t <= 0) return;
            double dx = all.Max(p => p.X) - all.Min(p => p.X), dy = all.Max(p => p.Y) - all.Min(p => p.Y), dz = all.Max(p => p.Z) - all.Min(p => p.Z);
            // The removed volume is a box: the extents of the joined material's hull less two
            // walls in x and y, and one or two in z depending on open faces. A 10 × 10 × 10 block
            // with t = 1 and an open face loses 8 × 8 × 9 = 576. The host shells the actual faces
            // instead.
            double ix = dx - 2 * t, iy = dy - 2 * t, iz = dz - (openFaces > 0 ? t : 2 * t); if (ix <= 0 || iy <= 0 || iz <= 0) return;
            var pr = Start(f, true); pr.Volume = ix * iy * iz; pr.Centroid = new Point3d(all.Average(p => p.X), all.Average(p => p.Y), all.Average(p => p.Z));
            for (int i = 0; i < 6 - Math.Max(0, openFaces); i++) Face(new EntityGeometry(new Plane3d()));
        }
        public void EdgeBlend(HistoryItem f, List<McObjectId> edges, double size, bool round)
        {
            var pr = Start(f, true); var lengths = edges.Select(e => Geometry(e)?.AsCurve()?.Length ?? 0).ToList();
            // Removed volume is an estimate from the total edge length: length × size² × (1 − π/4)
            // for a round or × 0.5 for a chamfer. A 10-long edge with size 2 gives about 8.58 or
            // 20. The centroid is put at the origin, while the host blends the modeled edges.
            pr.Volume = lengths.Sum() * size * size * (round ? 1 - Math.PI / 4 : 0.5); pr.Centroid = Point3d.Origin;
            foreach (var e in edges) { var l = Geometry(e)?.LineSeg; if (l == null) continue; Face(round ? new EntityGeometry(new Cylinder { Origin = l.StartPoint, Axis = (l.EndPoint - l.StartPoint).GetNormal(), Radius = size }) : new EntityGeometry(new Plane3d(l.StartPoint, Vector3d.ZAxis))); Edge(new LineSeg3d(l.StartPoint, l.EndPoint)); Edge(new LineSeg3d(l.StartPoint, l.EndPoint)); }
        }
        EntityGeometry Geometry(McObjectId edge) => edge.ParentId == solid.ID ? Result().Geometry(edge.GsMarker) : Service.GetFEVGeometry(edge);
        /// <summary>Copies of the source features' material, moved by each transform.</summary>
        void Copies(HistoryItem f, IEnumerable<McObjectId> sources, IEnumerable<Matrix3d> moves)
        {
            var src = prims.Where(p => sources.Contains(p.Creator)).ToList();
            foreach (var m in moves) foreach (var s in src)
            {
                var pr = Start(f, s.Cut); pr.Volume = s.Volume; pr.Centroid = s.Centroid.TransformBy(m); pr.Hull.AddRange(s.Hull.Select(p => p.TransformBy(m)));
                pr.Shape = s.Shape?.Copy(); pr.Shape?.Transform(new Teigha.Geometry.Matrix3d(Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4]).ToArray())); // the copy's own shape, so the body's faces show it
                foreach (var (k, g) in s.Items) pr.Items.Add((k, Move(g, m)));
            }
        }
        static EntityGeometry Move(EntityGeometry g, Matrix3d m)
        {
            if (g.Plane is { } pl) return new EntityGeometry(new Plane3d(pl.Origin.TransformBy(m), pl.DirU.TransformBy(m), pl.DirV.TransformBy(m)));
            if (g.CylinderSurf is { } cy) return new EntityGeometry(new Cylinder { Origin = cy.Origin.TransformBy(m), Axis = cy.Axis.TransformBy(m), Radius = cy.Radius, Height = cy.Height });
            if (g.AsCurve() is CircArc3d a) { var c = new CircArc3d(a.Center, a.Normal, a.RefVector, a.Radius, a.StartAng, a.EndAng); c.TransformBy(m); return new EntityGeometry(c); }
            if (g.AsCurve() is { } l) return new EntityGeometry(new LineSeg3d(l.StartPoint.TransformBy(m), l.EndPoint.TransformBy(m)));
            if (g.GeometryType == GeomKind.Surface) return new EntityGeometry { GeometryType = GeomKind.Surface }; // a cone's or a swept side stays a surface
            return new EntityGeometry(g.Point.TransformBy(m));
        }
        public void Pattern(ArrayFeature a)
        {
            var moves = new List<Matrix3d>();
            if (a is RectangularPatternFeature)
            {
                for (int i = 0; i < Math.Max(1, a.SizeX); i++) for (int j = 0; j < Math.Max(1, a.SizeY); j++)
                    if ((i, j) != (0, 0) && !a.suppressedElements.Contains(new ArrayElementIndex(i, j))) moves.Add(Matrix3d.Displacement(a.dirX * (a.DistancesX * i) + a.dirY * (a.DistancesY * j)));
            }
            else if (a.Path?.GetGeometry()?.LineSeg is { } axis)
            {
                var full = Math.Abs(a.Angle - 2 * Math.PI) < 1e-9 || a.Angle == 0; var step = a.Size <= 1 ? 0 : (full ? 2 * Math.PI : a.Angle) / (full ? a.Size : a.Size - 1);
                for (int i = 1; i < a.Size; i++) if (!a.suppressedElements.Contains(new ArrayElementIndex(i, 0))) moves.Add(Rotation(axis.StartPoint, (axis.EndPoint - axis.StartPoint).GetNormal(), step * i));
            }
            Copies(a, a.objects, moves);
        }
        /// <summary>Moves the material built so far (a placement feature).</summary>
        public void Place(Matrix3d m)
        {
            var d = new Teigha.Geometry.Matrix3d(Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4]).ToArray());
            foreach (var p in prims) { p.Shape?.Transform(d); p.Centroid = p.Centroid.TransformBy(m); for (int i = 0; i < p.Hull.Count; i++) p.Hull[i] = p.Hull[i].TransformBy(m); for (int i = 0; i < p.Items.Count; i++) p.Items[i] = (p.Items[i].Kind, Move(p.Items[i].G, m)); }
        }
        public void Mirror(HistoryItem f, List<McObjectId> sources, Plane3d plane)
        {
            var n = plane.Normal.GetNormal(); var o = plane.Origin; var k = 2 * new Vector3d(o.X, o.Y, o.Z).DotProduct(n);
            var m = new Matrix3d(new[] { 1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, k * n.X, -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, k * n.Y, -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, k * n.Z, 0, 0, 0, 1 });
            Copies(f, sources, new[] { m });
        }
        internal static Matrix3d Rotation(Point3d o, Vector3d u, double t)
        {
            double c = Math.Cos(t), s = Math.Sin(t), x = u.X, y = u.Y, z = u.Z, C = 1 - c;
            var r = new Matrix3d(new[] { c + x * x * C, x * y * C - z * s, x * z * C + y * s, 0, y * x * C + z * s, c + y * y * C, y * z * C - x * s, 0, z * x * C - y * s, z * y * C + x * s, c + z * z * C, 0, 0, 0, 0, 1 });
            return Matrix3d.Displacement(new Vector3d(o.X, o.Y, o.Z)) * r * Matrix3d.Displacement(new Vector3d(-o.X, -o.Y, -o.Z));
        }
        /// <summary>The body built so far (what a feature being built sees of the part).</summary>
        internal SolidBody Result()
        {
            var b = new SolidBody(); double v = 0, cx = 0, cy = 0, cz = 0;
            foreach (var p in prims) { var s = p.Cut ? -p.Volume : p.Volume; v += s; cx += s * p.Centroid.X; cy += s * p.Centroid.Y; cz += s * p.Centroid.Z; }
            b.Volume = v; b.Centroid = v == 0 ? Point3d.Origin : new Point3d(cx / v, cy / v, cz / v);
            foreach (var p in prims.Where(p => p.Shape != null)) b.Shape = b.Shape == null ? (p.Cut ? null : p.Shape) : Teigha.DatabaseServices.SolidBody.Combine(b.Shape, p.Shape, p.Cut);
            if (b.Shape != null && (b.Shape.Kind == Teigha.DatabaseServices.SolidBody.K.Bool || prims.Any(p => p.Shape == null))) b.Shape = b.Shape.Copy().WithFigures(v, new Teigha.Geometry.Point3d(b.Centroid.X, b.Centroid.Y, b.Centroid.Z)); // features without a shape (edge blends, shells, sweeps along other paths, lofts of more sections, copies) still count in the figures
            var hull = prims.Where(p => !p.Cut).SelectMany(p => p.Hull).ToList();
            if (hull.Count > 0) { b.Min = new Point3d(hull.Min(p => p.X), hull.Min(p => p.Y), hull.Min(p => p.Z)); b.Max = new Point3d(hull.Max(p => p.X), hull.Max(p => p.Y), hull.Max(p => p.Z)); }
            foreach (var g in prims.GroupBy(p => p.Creator))
            {
                long serial = g.Key.Entry?.Serial ?? 0, i = 0;
                foreach (var (k, geo) in g.SelectMany(p => p.Items)) { var m = serial * 1000 + ++i; geo.GSMarker = (int)m; b.items[m] = (k, geo, g.Key); }
            }
            return b;
        }
    }
}
