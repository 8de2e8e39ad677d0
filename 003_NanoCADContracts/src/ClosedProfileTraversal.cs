using System.Globalization;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

/// <summary>
/// Traversal direction of a closed Line/Arc boundary read in element order, and the alignment
/// that lets two reads of one boundary be compared when only their direction differs.
/// </summary>
public static class ClosedProfileTraversal
{
    /// <summary>
    /// 1 for a counterclockwise and -1 for a clockwise traversal in element order; 0 when the
    /// elements do not run head to tail into one closed loop or enclose no area. Each element
    /// leaves through the end it shares with the next one; arcs add their segment area.
    /// </summary>
    public static int Winding(SketchConstraintCurve[] curves, Action? cancel = null)
    {
        if (curves.Length < 2 || curves.Any(c => c.Kind is not ("line" or "arc") || c.Start is null || c.End is null)) return 0;
        var next = curves[1];
        // The first element runs backwards only when its Start alone meets the next element.
        var entry = Meets(curves[0].End, next) ? curves[0].Start : Meets(curves[0].Start, next) ? curves[0].End : null;
        if (entry is null) return 0;
        var first = entry;
        double twice = 0;
        foreach (var c in curves)
        {
            cancel?.Invoke();
            bool forward = DrawingProfileGeometry.Same(c.Start, entry);
            if (!forward && !DrawingProfileGeometry.Same(c.End, entry)) return 0;
            var exit = forward ? c.End : c.Start;
            twice += entry.X * exit.Y - exit.X * entry.Y;
            // Arcs are stored counterclockwise, so a forward arc adds its segment and a reversed
            // one removes it.
            if (c.Kind == "arc") twice += (forward ? 1 : -1) * c.Radius * c.Radius * (c.Sweep - Math.Sin(c.Sweep));
            entry = exit;
        }
        if (!DrawingProfileGeometry.Same(entry, first) || DrawingProfileGeometry.Near(twice, 0)) return 0;
        return twice > 0 ? 1 : -1;

        static bool Meets(Point2 p, SketchConstraintCurve c) =>
            DrawingProfileGeometry.Same(p, c.Start!) || DrawingProfileGeometry.Same(p, c.End!);
    }

    /// <summary>
    /// When the two sides run in opposite directions, the clockwise side is turned
    /// counterclockwise: its elements are reversed, renumbered in boundary order, and each arc's
    /// normal is negated, since a reversed arc runs the other way about its axis. Sides with the
    /// same or an unknown (0) winding are left as they are.
    /// </summary>
    public static void AlignForComparison(JsonObject profile, int own, int other, Action? cancel = null)
    {
        if (own >= 0 || other <= 0 || profile["elements"] is not JsonArray elements) return;
        var items = elements.ToArray();
        elements.Clear();
        for (int i = items.Length - 1; i >= 0; i--)
        {
            cancel?.Invoke();
            var item = items[i];
            if (item is JsonObject element)
            {
                element["element_id"] = (items.Length - 1 - i).ToString(CultureInfo.InvariantCulture);
                if (element["geometry"] is JsonObject geometry && geometry["normal"] is JsonArray normal)
                    for (int k = 0; k < normal.Count; k++)
                        if (normal[k] is JsonValue v && v.TryGetValue<double>(out var d)) normal[k] = -d;
            }
            elements.Add(item);
        }
    }
}
