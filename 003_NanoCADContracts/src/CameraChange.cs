/*
 * Parses a JSON camera-change request under a closed grammar into CameraChangeArguments, and
 * compares camera views for equality within a tolerance. Every malformed input throws
 * DomainException with code INVALID_ARGUMENT. Parse first copies the allowed top-level keys into a
 * dictionary. It then reads the identifiers, revision and token, then the fields for the chosen
 * action, then an optional framing source, and last the padding, which depends on which framing
 * source was given. SameUntwistedOrthographicProjection reuses SameState, with the target and
 * center swapped out, to test whether two views differ only by a pan.
 */
using System.Globalization;
using System.Text.Json;

namespace NanoCAD.Contracts;

// Native, non-serialized bounds of an entity set. Corners are finite drawing-unit
// WCS coordinates. This is never a diagnostic text string.
public sealed record CameraBounds(Point3 Min, Point3 Max);

public static class CameraChangeValidation
{
    /// <summary>
    /// Parse checks the requested preset against these names, and each of them has a matching case
    /// in Direction.
    /// </summary>
    public static readonly string[] Presets =
    [
        "top", "bottom", "front", "back", "left", "right", "isometric"
    ];

    /// <summary>
    /// The local helpers read the fields dictionary, so they only see keys after the loop below has
    /// filled it; a missing key fails the same way as a value of the wrong type.
    /// </summary>
    public static CameraChangeArguments Parse(JsonElement input)
    {
        // Closed grammar: split malformed input from well-formed evaluation refusals.
        void Need(bool c, string m)
        {
            if (!c)
            {
                throw new DomainException("INVALID_ARGUMENT", m);
            }
        }

        Need(input.ValueKind == JsonValueKind.Object, "Expected camera change object.");
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        string Text(string key, int max)
        {
            // GetString cannot return null here because the value kind was already confirmed as
            // String.
            Need(fields.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String, $"Missing string: {key}");
            var s = v.GetString()!;
            // Rejects empty strings and strings longer than max; for example, an "action" max of 7
            // admits "restore" but nothing longer.
            Need(s.Length > 0 && s.Length <= max, $"Invalid length: {key}");
            return s;
        }
        string Id(string key)
        {
            // The 36-character cap is the length of the hyphenated "D" form, and ParseExact
            // accepts only that form. The all-zero Guid is rejected, and the value is returned
            // re-formatted in lowercase "D" form.
            Need(Guid.TryParseExact(Text(key, 36), "D", out var g) && g != Guid.Empty,
                $"Expected UUID: {key}");
            return g.ToString("D");
        }

        foreach (var field in input.EnumerateObject())
        {
            // TryAdd runs only for allowed names, and it returns false on a repeated key, so
            // duplicates fail instead of the last value silently winning.
            Need(field.Name is "bridge_instance_id" or "document_id" or "expected_revision"
                or "operation_id" or "expected_camera_token" or "action" or "preset"
                or "restore_token" or "display_style" or "frame_handles" or "frame_padding" or "frame_bounds_wcs"
                && fields.TryAdd(field.Name, field.Value),
                "Unknown or duplicate camera argument.");
        }

        var bridgeInstanceId = Id("bridge_instance_id");
        var documentId = Id("document_id");
        var operationId = Id("operation_id");
        var revision = Text("expected_revision", 20);
        // The digit check rejects signs, spaces and separators; ulong.TryParse then rejects
        // 20-digit values above ulong.MaxValue. Leading zeros pass here and are stripped when the
        // result is built.
        Need(revision.All(c => c is >= '0' and <= '9') &&
            ulong.TryParse(revision, NumberStyles.None, CultureInfo.InvariantCulture, out _),
            "Invalid revision.");
        var cameraToken = Text("expected_camera_token", 64);
        // Text caps the token at 64 characters, and this requires exactly 64 uppercase hexadecimal
        // characters, so lowercase hex is refused.
        Need(cameraToken.Length == 64 && cameraToken.All(c =>
            c is >= '0' and <= '9' or >= 'A' and <= 'F'),
            "Expected current camera token.");

        // A framing corner is three finite JSON numbers in drawing units.
        // A structural validity predicate, not evaluation.
        Point3 Corner(JsonElement value)
        {
            // A number too large for a double fails either TryGetDouble or the finite check, so
            // GetDouble on the next line only sees finite values.
            Need(value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 3 &&
                value.EnumerateArray().All(n => n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var d) &&
                    double.IsFinite(d)), "Each framing corner requires three finite coordinates in drawing units.");
            return new Point3(value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());
        }

        var action = Text("action", 7);
        Need(action is "preset" or "restore", "Unknown camera action.");
        string? preset = null;
        string? restore = null;
        // Restore keeps this default, which its argument object therefore always carries.
        var displayStyle = "preserve";
        if (action == "preset")
        {
            preset = Text("preset", 10);
            // A preset and a restore_token are mutually exclusive.
            Need(Presets.Contains(preset) && !fields.ContainsKey("restore_token"),
                "Expected one named preset.");
            // The cap of 12 matches the longest allowed style; "shaded_edges" and "wireframe_2d"
            // are both 12 characters.
            if (fields.ContainsKey("display_style")) displayStyle = Text("display_style", 12);
            Need(displayStyle is "preserve" or "shaded_edges" or "wireframe_2d",
                "Unknown display style.");
        }
        else
        {
            restore = Id("restore_token");
            Need(!fields.ContainsKey("preset") && !fields.ContainsKey("display_style"),
                "Restore uses only the stored view and display style.");
        }

        string[]? frameHandles = null;
        // This default stays in the result even when no framing source is given.
        double framePadding = 0.1;
        if (fields.TryGetValue("frame_handles", out var handles))
        {
            // Handle framing is valid only with a preset and needs at least one handle.
            Need(action == "preset" && handles.ValueKind == JsonValueKind.Array &&
                handles.GetArrayLength() >= 1, "Framing requires a nonempty handle set with a preset.");
            var listed = new List<string>();
            foreach (var value in handles.EnumerateArray())
            {
                Need(value.ValueKind == JsonValueKind.String, "Expected hex framing handles.");
                var handle = Validation.NormalizeHandle(value.GetString()!);
                // Duplicates are compared after normalization, not on the raw text; the list keeps
                // the caller's order.
                Need(!listed.Contains(handle), "Duplicate framing handle.");
                listed.Add(handle);
            }
            frameHandles = listed.ToArray();
        }

        // Native bounds are a second, mutually exclusive framing source naming the
        // inspection area. They require a preset, cannot be combined with entity
        // handles, and must be two finite corners ordered minimum to maximum that
        // do not coincide.
        CameraBounds? frameBounds = null;
        if (fields.TryGetValue("frame_bounds_wcs", out var bounds))
        {
            // Handles are parsed first, so a non-null frameHandles here means both framing sources
            // were supplied.
            Need(action == "preset" && frameHandles == null && bounds.ValueKind == JsonValueKind.Array &&
                bounds.GetArrayLength() == 2, "frame_bounds_wcs requires a preset and two WCS corners, " +
                    "without frame_handles.");
            frameBounds = new CameraBounds(Corner(bounds[0]), Corner(bounds[1]));
            // Flat boxes pass; for example, (0,0,0) to (10,5,0) is accepted because only the two
            // corners being equal is refused.
            Need(frameBounds.Min.X <= frameBounds.Max.X && frameBounds.Min.Y <= frameBounds.Max.Y &&
                frameBounds.Min.Z <= frameBounds.Max.Z && frameBounds.Min != frameBounds.Max,
                "Supply ordered minimum and maximum corners spanning the area to inspect.");
        }

        // Padding is read after both framing sources so it can require that one of them exists.
        if (fields.TryGetValue("frame_padding", out var pad))
        {
            Need((frameHandles != null || frameBounds != null) && pad.ValueKind == JsonValueKind.Number &&
                pad.TryGetDouble(out _), "frame_padding requires framing bounds or handles and a number.");
            framePadding = pad.GetDouble();
            // The range 0 to 1 is inclusive at both ends.
            Need(double.IsFinite(framePadding) && framePadding >= 0 && framePadding <= 1,
                "Framing padding is a per-side fraction0–1; default0.1.");
        }

        // The revision is re-printed in canonical form, so "007" becomes "7".
        return new CameraChangeArguments(
            bridgeInstanceId,
            documentId,
            ulong.Parse(revision, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            operationId,
            cameraToken,
            action,
            preset,
            restore,
            displayStyle,
            frameHandles,
            framePadding,
            frameBounds);
    }

    // The view direction is eye-from-target.
    public static double[] Direction(string preset) => preset switch
    {
        "top" => [0, 0, 1],
        "bottom" => [0, 0, -1],
        "front" => [0, -1, 0],
        "back" => [0, 1, 0],
        "left" => [-1, 0, 0],
        "right" => [1, 0, 0],
        "isometric" => [1, -1, 1],
        _ => throw new DomainException("INVALID_ARGUMENT", "Unknown view preset.")
    };

    /// <summary>
    /// Near treats exact equality as equal, which covers matching infinities, and otherwise allows
    /// a difference of 1e-10 times the larger magnitude, with a floor of 1. For example, 1000 and
    /// 1000.00000005 differ by 5e-8, which is within the 1e-7 tolerance.
    /// </summary>
    public static bool SameState(CameraView a, CameraView b)
    {
        // Geometric state only: revision and current-view markers are not
        // camera state. Unit directions are compared because an AutoCAD
        // orthographic setView direction carries the view height as its magnitude.
        bool Near(double x, double y) =>
            x == y || Math.Abs(x - y) <= 1e-10 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
        // Arrays of different lengths never match.
        bool Points(double[] x, double[] y) => x.Length == y.Length &&
            x.Zip(y, Near).All(v => v);
        double[] Direction(double[] v)
        {
            // Dividing by the largest component first keeps the squared sum from overflowing;
            // [0,0,-250] becomes [0,0,-1] with length 1. An all-zero vector yields NaN components,
            // which never compare as near.
            var max = v.Max(Math.Abs);
            var scaled = v.Select(x => x / max).ToArray();
            var length = Math.Sqrt(scaled.Sum(x => x * x));
            return scaled.Select(x => x / length).ToArray();
        }

        // Identity, projection, style and clip flags must match exactly; only the numeric geometry
        // uses the tolerance.
        return a.viewport_number == b.viewport_number && a.viewport_handle == b.viewport_handle &&
            a.projection == b.projection && a.render_mode == b.render_mode &&
            a.visual_style_handle == b.visual_style_handle &&
            a.front_clip_enabled == b.front_clip_enabled && a.back_clip_enabled == b.back_clip_enabled &&
            Points(a.target_wcs, b.target_wcs) && Points(Direction(a.direction_wcs), Direction(b.direction_wcs)) && Points(a.center_view, b.center_view) &&
            Near(a.width, b.width) && Near(a.height, b.height) && Near(a.twist_radians, b.twist_radians) &&
            Near(a.front_clip_distance, b.front_clip_distance) && Near(a.back_clip_distance, b.back_clip_distance);
    }

    // True when the only camera difference is a translation of the target
    // (and its center) parallel to the view plane spanned by the given
    // orthonormal basis, whose normal must match the view direction. Only an
    // untwisted orthographic view without clipping qualifies.
    public static bool SameUntwistedOrthographicProjection(CameraView a, CameraView b, Point3 viewX,
        Point3 viewY)
    {
        static double Dot(Point3 x, Point3 y) => x.X * y.X + x.Y * y.Y + x.Z * y.Z;
        // Only view a is checked here; SameState below forces b to match a's projection and clip
        // flags.
        if (a.projection != "orthographic" || a.front_clip_enabled || a.back_clip_enabled ||
            a.twist_radians != 0 || b.twist_radians != 0)
        {
            return false;
        }
        // SameState with the target and center removed from the comparison, so
        // every non-translatory factor remains exact.
        if (!SameState(a with { target_wcs = b.target_wcs, center_view = b.center_view }, b))
        {
            return false;
        }

        // The basis must be finite and orthonormal within 1e-10.
        if (!new[] { viewX.X, viewX.Y, viewX.Z, viewY.X, viewY.Y, viewY.Z }.All(double.IsFinite) ||
            Math.Abs(Dot(viewX, viewX) - 1) > 1e-10 || Math.Abs(Dot(viewY, viewY) - 1) > 1e-10 ||
            Math.Abs(Dot(viewX, viewY)) > 1e-10)
        {
            return false;
        }

        // This is the cross product viewX × viewY.
        var normal = new Point3(viewX.Y * viewY.Z - viewX.Z * viewY.Y,
            viewX.Z * viewY.X - viewX.X * viewY.Z,
            viewX.X * viewY.Y - viewX.Y * viewY.X);
        var max = a.direction_wcs.Max(Math.Abs);
        var dir = new Point3(a.direction_wcs[0] / max, a.direction_wcs[1] / max, a.direction_wcs[2] / max);
        // The normalized direction must point along the normal, not opposite it. For example,
        // direction [0,0,5] with viewX (1,0,0) and viewY (0,1,0) gives a dot product of 1 and
        // passes.
        if (Math.Abs(Dot(normal, dir) / Math.Sqrt(Dot(dir, dir)) - 1) > 1e-10)
        {
            return false;
        }

        var delta = new Point3(a.target_wcs[0] - b.target_wcs[0], a.target_wcs[1] - b.target_wcs[1],
            a.target_wcs[2] - b.target_wcs[2]);
        // The target shift projected onto the view axes must cancel the center change. For
        // example, with viewX (1,0,0), target a (5,0,0) against b (0,0,0) needs a.center_view[0]
        // to be 5 less than b's.
        var centerX = Dot(delta, viewX) + a.center_view[0] - b.center_view[0];
        var centerY = Dot(delta, viewY) + a.center_view[1] - b.center_view[1];
        // The tolerance scales with the view width or height, with a floor of 1.
        return double.IsFinite(centerX) && double.IsFinite(centerY) &&
            Math.Abs(centerX) <= 1e-10 * Math.Max(1, a.width) &&
            Math.Abs(centerY) <= 1e-10 * Math.Max(1, a.height);
    }
}
