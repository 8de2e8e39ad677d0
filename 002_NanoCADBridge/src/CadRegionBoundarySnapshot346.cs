/*
 * Turns the native boundary curve of a Region into a flat node list whose serialized size stays
 * within 8 MiB. Capture walks the curve graph with an explicit stack. Enqueue reserves each node's
 * index and a null slot, and the pop loop later fills that slot with a composite, external or
 * primitive description. Child curves taken from composites and external curves are disposed after
 * the walk, whether it succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadRegionBoundarySnapshot346
{
    private const long MaxBytes = 8L * 1024 * 1024;
    /// <summary>
    /// The attribute tells nullable analysis that a false argument never returns, so code after a
    /// passing check may treat the checked condition as true.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message)
    {
        if (!value) throw new DomainException("REGION_GEOMETRY_UNAVAILABLE", message, false);
    }
    private static double Number(double value)
    {
        if (!double.IsFinite(value)) throw new DomainException("INVALID_GEOMETRY", "Native Region boundary contains a nonfinite value.", false);
        // The constant pattern compares with ==, so negative zero also matches and is written as
        // 0, keeping -0.0 out of the output.
        return value is 0 ? 0 : value;
    }
    private static double[] Point(Point3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    private static double[] Vector(Vector3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    private static object Interval(Curve3d curve)
    {
        // The interval is disposed on return; only its flags and bounds are copied out, and an
        // unbounded side is reported as null rather than read.
        using var interval = curve.GetInterval();
        Need(interval != null, "Native Region boundary parameter interval is unavailable.");
        return new
        { bounded_below = interval!.IsBoundedBelow, bounded_above = interval.IsBoundedAbove, lower = interval.IsBoundedBelow ? Number(interval.LowerBound) : (double?)null, upper = interval.IsBoundedAbove ? Number(interval.UpperBound) : (double?)null };
    }
    /// <summary>
    /// Unlisted curve types are refused rather than described partially; a LineSegment3d is matched
    /// before the broader linear case so it reports endpoints, not a point and direction.
    /// </summary>
    private static object Primitive(Curve3d curve, Action cancel, Budget budget) => curve switch
    {
        LineSegment3d line => new { start = Point(line.StartPoint), end = Point(line.EndPoint) },
        LinearEntity3d entity => new { point = Point(entity.PointOnLine), direction = Vector(entity.Direction) },
        CircularArc3d arc => new { center = Point(arc.Center), normal = Vector(arc.Normal), reference = Vector(arc.ReferenceVector), radius = Number(arc.Radius), start_angle = Number(arc.StartAngle), end_angle = Number(arc.EndAngle) },
        EllipticalArc3d ellipse => new { center = Point(ellipse.Center), normal = Vector(ellipse.Normal), major_axis = Vector(ellipse.MajorAxis), minor_axis = Vector(ellipse.MinorAxis), major_radius = Number(ellipse.MajorRadius), minor_radius = Number(ellipse.MinorRadius), start_angle = Number(ellipse.StartAngle), end_angle = Number(ellipse.EndAngle) },
        NurbCurve3d nurb => Definition(nurb, cancel, budget),
        _ => throw new DomainException("REGION_GEOMETRY_UNAVAILABLE", "Native Region boundary curve type has no complete stored-geometry reader.", false, new { managed_type = curve.GetType().FullName }),
    };
    /// <summary>
    /// Each control point, knot and weight is charged to the shared budget as it is read, so an
    /// oversized definition stops early; Capture later replaces these provisional charges with the
    /// size of the finished node.
    /// </summary>
    private static object Definition(NurbCurve3d curve, Action cancel, Budget budget)
    {
        var data = curve.DefinitionData;
        using var points = data.ControlPoints;
        using var knots = data.Knots;
        var weights = data.Weights;
        Need(data.Degree >= 1 && points.Count > 0 && knots.Count > 0, "Native Region boundary NURBS definition is unavailable.");
        var p = new List<double[]>(); var k = new List<double>(); var w = new List<double>();
        for (int i = 0; i < points.Count; i++) { cancel(); var v = Point(points[i]); budget.Add(v); p.Add(v); }
        for (int i = 0; i < knots.Count; i++) { cancel(); var v = Number(knots[i]); budget.Add(v); k.Add(v); }
        for (int i = 0; i < weights.Count; i++) { cancel(); var v = Number(weights[i]); budget.Add(v); w.Add(v); }
        return new { degree = data.Degree, rational = data.Rational, periodic = data.Periodic, knot_tolerance = Number(knots.Tolerance), control_points = p, knots = k, weights = w };
    }
    /// <summary>
    /// The stored shape of one Region boundary curve as a node list: composite and external
    /// curves name their children by index, every other node carries its primitive geometry.
    /// Children handed out by the native curve are owned here and released at the end; a child
    /// seen twice (by native pointer) is refused, so a cyclic or shared graph cannot be read.
    /// </summary>
    internal static object Capture(Curve3d curve, Action cancel)
    {
        var budget = new Budget();
        // identities is a second Budget that counts only the index-and-pointer records made by
        // Enqueue, capping how many nodes can be queued before their contents are read.
        var state = new Traversal { pointers = new(), owned = new(), cancel = cancel, nodes = new(), identities = new Budget(), pending = new() };
        try
        {
            // The root gets index 0 and never enters owned, so the caller keeps ownership of the
            // curve it passed in.
            Enqueue(curve, ref state);
            while (state.pending.Count > 0)
            {
                cancel();
                // Pops are last-in-first-out but indices were fixed at enqueue: a composite root 0
                // with children A and B gives them 1 and 2, B is filled first, and each lands in
                // its own slot.
                var (node, index) = state.pending.Pop();
                // Identity is the native pointer, so two managed wrappers over one native curve
                // count as a repeat.
                Need(state.pointers.Add(node.UnmanagedObject), "Native Region boundary curve graph is cyclic or shared.");
                // Bytes charged while building this node are rolled back to mark and replaced by
                // the serialized size of the whole node.
                var mark = budget.Bytes;
                object value;
                if (node is CompositeCurve3d composite)
                {
                    var children = new List<int>();
                    // Each child enters owned before it is enqueued, so it is still disposed if a
                    // later step throws.
                    foreach (var child in composite.GetCurves()) { state.owned.Add(child); children.Add(Enqueue(child, ref state)); }
                    value = new { kind = "composite", interval = Interval(node), children };
                }
                else if (node is ExternalCurve3d { IsNativeCurve: true } external)
                {
                    var native = external.NativeCurve;
                    state.owned.Add(native);
                    value = new { kind = "external", interval = Interval(node), native = Enqueue(native, ref state) };
                }
                else value = new { kind = node.GetType().Name, interval = Interval(node), primitive = Primitive(node, cancel, budget) };
                budget.Finish(mark, value);
                state.nodes[index] = value;
            }
            return new { nodes = state.nodes };
        }
        finally
        {
            foreach (var owned in state.owned) owned.Dispose();
        }
    }
    private sealed class Budget
    {
        /// <summary>
        /// Starts at 2 and adds one byte per entry beyond its serialized length, counting an
        /// enclosing pair and a separator per item.
        /// </summary>
        internal long Bytes = 2;
        internal void Add(object value) { Bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1; if (Bytes > MaxBytes) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native Region boundary snapshot exceeds the actual8MiB serialized-byte budget.", false); }
        internal void Finish(long mark, object value) { Bytes = mark; Add(value); }
    }
    private struct Traversal
    {
        public HashSet<nint> pointers;
        public List<Curve3d> owned;
        public Action cancel;
        public List<object?> nodes;
        public Budget identities;
        public Stack<(Curve3d, int)> pending;
    }
    /// <summary>
    /// The null placeholder reserves the index, so a parent can name a child before the child's
    /// description exists.
    /// </summary>
    private static int Enqueue(Curve3d child, ref Traversal state)
    { state.cancel(); int index = state.nodes.Count; state.identities.Add(new { index, unmanaged = child.UnmanagedObject.ToString("X") }); state.nodes.Add(null); state.pending.Push((child, index)); return index; }
}
