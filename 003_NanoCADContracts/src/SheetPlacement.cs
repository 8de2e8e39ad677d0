/*
 * Turns a JSON sheet placement request into a validated SheetPlacementRequest, and finds the
 * nearest collision-free translation for a box on paper. Parse rejects unknown or repeated fields,
 * checks types and ranges, and ties optional fields to modes. label_handle limits the request to a
 * label check, and include_aligned_group gates margins, sides, compact spacing, frame and reserved
 * areas. Every rejection goes through Invalid as a non-retryable INVALID_ARGUMENT DomainException.
 * SheetPlacementSolver.Nearest is independent of the parser: it tries candidate x translations
 * ordered by distance from a preferred point, and for each one moves y out of the blocked band
 * that covers the preferred y.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Parse fills Start and Size with defaults of 0 and 100, and sets the init-only members below
/// through its closing object initializer.
/// </summary>
public sealed record SheetPlacementRequest(
    string View,
    Point2? Proposed,
    SheetBox? Area,
    double Clearance,
    int Start,
    int Size)
{
    public string View { get; init; } = View;
    public Point2? Proposed { get; init; } = Proposed;
    public SheetBox? Area { get; init; } = Area;
    public double Clearance { get; init; } = Clearance;
    public int Start { get; init; } = Start;
    public int Size { get; init; } = Size;
    public bool CompactSpacing { get; init; }
    public string? FrameHandle { get; init; }
    public string? LabelHandle { get; init; }
    public Point2? LabelPosition { get; init; }
    public bool IncludeAlignedGroup { get; init; }
    public SheetBox[] ReservedAreas { get; init; } = [];
    public double AnnotationMargin { get; init; }
    public Dictionary<string, string> MemberSides { get; init; } = new(StringComparer.Ordinal);

    public static SheetPlacementRequest Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("expected an object.");
        }
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
        {
            // Each name must be on the allowed list and may be added only once. JsonElement
            // enumeration reports repeated property names, so TryAdd fails on a second occurrence,
            // and unknown and repeated keys share one error.
            if (property.Name is not ("view_handle" or "start_index" or "proposed_origin"
                or "compact_spacing" or "available_area" or "reserved_areas"
                or "label_position" or "clearance" or "page_size" or "include_aligned_group"
                or "annotation_margin" or "member_sides" or "frame_handle" or "label_handle")
                || !fields.TryAdd(property.Name, property.Value))
            {
                throw Invalid($"unknown or duplicate field {property.Name}");
            }
        }
        if (!fields.TryGetValue("view_handle", out var view)
            || view.ValueKind != JsonValueKind.String)
        {
            throw Invalid("view_handle must identify a view on the selected paper layout.");
        }
        var proposed = Coordinates("proposed_origin", 2, fields);
        var areaValues = Coordinates("available_area", 4, fields);
        SheetBox? area = areaValues is null ? null : new SheetBox(areaValues[0], areaValues[1],
            areaValues[2], areaValues[3]);
        // Coordinates has already enforced exactly four finite numbers. HasArea, per the message,
        // additionally requires positive width and height.
        if (area is { HasArea: false })
        {
            throw Invalid("available_area must have positive width and height.");
        }
        var clearance = fields.TryGetValue("clearance", out var clearanceValue) ? Number(clearanceValue) : 0;
        if (clearance < 0)
        {
            throw Invalid("clearance must be nonnegative.");
        }
        string? label = null;
        var labelPosition = Coordinates("label_position", 2, fields);
        if (fields.TryGetValue("label_handle", out var labelValue))
        {
            // A label check is a separate mode: besides label_handle, only label_position,
            // view_handle and clearance may appear. For example, adding page_size to a label
            // request fails here.
            if (labelValue.ValueKind != JsonValueKind.String || fields.Keys.Any(k => k
                is not ("label_handle" or "label_position" or "view_handle" or "clearance")))
            {
                throw Invalid("For a label check supply view_handle, label_handle and optional "
                    + "label_position and clearance.");
            }
            label = Validation.NormalizeHandle(labelValue.GetString());
        }
        else if (labelPosition is not null)
        {
            throw Invalid("label_position requires label_handle.");
        }
        // An absent field means false. A present non-boolean throws from inside the conditional
        // expression instead of being coerced.
        var groupMode = fields.TryGetValue("include_aligned_group", out var groupValue)
            && (groupValue.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? groupValue.GetBoolean()
                : throw Invalid("include_aligned_group must be a boolean."));
        var margin = fields.TryGetValue("annotation_margin", out var marginValue) ? Number(marginValue) : 0;
        // Margin defaults to 0. Both annotation_margin and member_sides are refused outside group
        // mode even when their values are valid, so {"annotation_margin": 0} without
        // include_aligned_group true fails.
        if (margin < 0 || (!groupMode && (fields.ContainsKey("annotation_margin") || fields.ContainsKey("member_sides"))))
        {
            throw Invalid("annotation_margin and member_sides require group mode and a nonnegative margin.");
        }
        var compact = false;
        string? frame = null;
        if (fields.TryGetValue("compact_spacing", out var compactValue))
        {
            if (!groupMode || compactValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Invalid("compact_spacing requires group mode and a boolean.");
            }
            compact = compactValue.GetBoolean();
        }
        if (fields.TryGetValue("frame_handle", out var frameValue))
        {
            if (!groupMode || frameValue.ValueKind != JsonValueKind.String)
            {
                throw Invalid("frame_handle requires group mode and the sheet border block handle.");
            }
            frame = Validation.NormalizeHandle(frameValue.GetString());
        }
        var reserved = new List<SheetBox>();
        if (fields.TryGetValue("reserved_areas", out var reservedValue))
        {
            if (!groupMode || reservedValue.ValueKind != JsonValueKind.Array)
            {
                throw Invalid("reserved_areas is an array of fixed paper rectangles in group mode.");
            }
            foreach (var item in reservedValue.EnumerateArray())
            {
                // Each reserved area must be a four-element array of finite numbers, the same
                // shape as available_area.
                if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 4)
                {
                    throw Invalid("A reserved area needs four coordinates.");
                }
                var box = new SheetBox(Number(item[0]), Number(item[1]), Number(item[2]), Number(item[3]));
                if (!box.HasArea)
                {
                    throw Invalid("A reserved area must have positive width and height.");
                }
                reserved.Add(box);
            }
        }
        var sides = new Dictionary<string, string>(StringComparer.Ordinal);
        if (fields.TryGetValue("member_sides", out var sidesValue))
        {
            if (sidesValue.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("member_sides must map child handles to paper sides.");
            }
            foreach (var item in sidesValue.EnumerateObject())
            {
                // Keys are normalized before insertion, so two JSON names that normalize to the
                // same handle count as a duplicate and are rejected.
                if (item.Value.ValueKind != JsonValueKind.String || item.Value.GetString() is not
                    ("left" or "right" or "above" or "below") || !sides.TryAdd(
                        Validation.NormalizeHandle(item.Name), item.Value.GetString()!))
                {
                    throw Invalid("Each child handle must specify one of left, right, above or below.");
                }
            }
        }
        // start_index must be an integer of at least 0 (default 0), and page_size an integer of at
        // least 1 (default 100).
        return new SheetPlacementRequest(Validation.NormalizeHandle(view.GetString()),
            proposed is null ? null : new Point2(proposed[0], proposed[1]), area, clearance,
            OptionalInt("start_index", 0, 0, fields), OptionalInt("page_size", 100, 1, fields))
        {
            IncludeAlignedGroup = groupMode,
            AnnotationMargin = margin,
            CompactSpacing = compact,
            FrameHandle = frame,
            MemberSides = sides,
            ReservedAreas = [.. reserved],
            LabelHandle = label,
            LabelPosition = labelPosition is null ? null : new Point2(labelPosition[0], labelPosition[1]),
        };
    }

    internal static DomainException Invalid(string reason) =>
        new("INVALID_ARGUMENT", "sheet_placement: " + reason, false, null);

    /// <summary>
    /// Accepts only JSON numbers that fit a finite double. Anything else, including a string that
    /// holds digits, fails with the same message.
    /// </summary>
    internal static double Number(JsonElement n) =>
        n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var value) && double.IsFinite(value)
            ? value : throw Invalid("coordinates and clearance must be finite numbers.");

    /// <summary>
    /// Returns null when the key is absent, so callers can tell an omitted value from a supplied
    /// one. A present value must be an array of exactly count finite numbers.
    /// </summary>
    private static double[]? Coordinates(string key, int count, Dictionary<string, JsonElement> f)
    {
        if (!f.TryGetValue(key, out var value)) return null;
        return value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != count
            ? throw Invalid(key + " has the wrong coordinate count.")
            : [.. value.EnumerateArray().Select(Number)];
    }

    /// <summary>
    /// A present key that is not an Int32 at or above minimum throws instead of falling back. For
    /// example, page_size 0 or 2.5 fails, while an absent page_size yields 100.
    /// </summary>
    private static int OptionalInt(string key, int fallback, int minimum,
        Dictionary<string, JsonElement> f) => f.TryGetValue(key, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) && parsed >= minimum
            ? parsed : f.ContainsKey(key) ? throw Invalid("invalid " + key) : fallback;
}

public static class SheetPlacementSolver
{
    /// <summary>
    /// Treats translations as the allowed range of offsets for target. Returns the offset nearest
    /// to preferred by squared distance at which target, spaced by gap, overlaps no fixed box, or
    /// null if the range is not Valid or no candidate works. check runs on every loop step so the
    /// caller can interrupt a long search.
    /// </summary>
    public static Point2? Nearest(SheetBox target, IReadOnlyList<SheetBox> fixedBoxes,
        SheetBox translations, Point2 preferred, double gap, Action check)
    {
        if (!translations.Valid) return null;
        var preferredX = Math.Clamp(preferred.X, translations.Left, translations.Right);
        var preferredY = Math.Clamp(preferred.Y, translations.Bottom, translations.Top);
        // Candidate x offsets are the clamped preferred x plus, for each fixed box, the offsets
        // that put target just left or just right of it with gap between. For example, a target
        // spanning 0..10 and a box spanning 20..30 with gap 2 give 8 and 32.
        var xs = new HashSet<double> { preferredX };
        foreach (var box in fixedBoxes)
        {
            check();
            xs.Add(Math.Clamp(box.Left - gap - target.Right, translations.Left, translations.Right));
            xs.Add(Math.Clamp(box.Right + gap - target.Left, translations.Left, translations.Right));
        }
        Point2? best = null;
        var bestScore = double.PositiveInfinity;
        // Candidates are visited by distance from preferred x, ties going to the smaller value.
        // Once dx squared alone exceeds the best score, no later candidate can win, so the loop
        // stops.
        foreach (var x in xs.OrderBy(value => Math.Abs(value - preferred.X)).ThenBy(value => value))
        {
            check();
            var dx = x - preferred.X; if (dx * dx > bestScore) break;
            var intervals = new List<(double Low, double High)>();
            foreach (var box in fixedBoxes)
            {
                check();
                // The strict comparisons treat a box exactly gap away as clear. Each box
                // overlapping the target in x contributes the band of y offsets it blocks.
                if (x > box.Left - gap - target.Right && x < box.Right + gap - target.Left)
                {
                    intervals.Add((box.Bottom - gap - target.Top, box.Top + gap - target.Bottom));
                }
            }
            intervals.Sort();
            var y = preferredY;
            for (var i = 0; i < intervals.Count; i++)
            {
                check();
                var (low, high) = intervals[i];
                // Sorted intervals whose low lies strictly below the current high are merged into
                // one blocked band. Bands that merely touch stay separate, and their shared edge
                // is a usable offset.
                while (i + 1 < intervals.Count && intervals[i + 1].Low < high)
                {
                    high = Math.Max(high, intervals[++i].High);
                }
                // Only the band strictly containing the clamped preferred y matters; if none does,
                // y keeps that value. The nearer edge inside the translation range is chosen, low
                // on a tie. A band with neither edge in range makes this x unusable.
                if (low < preferredY && preferredY < high)
                {
                    var canLow = low >= translations.Bottom;
                    var canHigh = high <= translations.Top;
                    if (!canLow && !canHigh) { y = double.NaN; break; }
                    y = canLow && (!canHigh || preferredY - low <= high - preferredY) ? low : high;
                    break;
                }
            }
            if (!double.IsFinite(y)) continue;
            // dy is measured from the unclamped preferred y, so the score is the true distance. A
            // score of 0 cannot be beaten and ends the search.
            var dy = y - preferred.Y; var score = dx * dx + dy * dy;
            if (score < bestScore) { bestScore = score; best = new Point2(x, y); if (score == 0) break; }
        }
        return best;
    }
}
