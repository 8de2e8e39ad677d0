/*
 * Validates native camera and capture geometry and turns it into the value records sent over the
 * wire. CameraViews.Create checks the camera numbers, builds an orthographic CameraView with an
 * empty token, then sets the token to a SHA-256 hex digest of that view together with the bridge,
 * document and revision. CaptureWorldBounds reads a strict {min,max,z} JSON object and writes the
 * same shape back. CaptureViewportPixels compares the viewport size with the logical and physical
 * window sizes to get the capture's pixel size and scale. Any mismatch is reported as a
 * DomainException with its own code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record CameraView(
    string camera_token, int viewport_number, string viewport_handle, double[] target_wcs, double[] direction_wcs,
    double[] center_view, double width, double height, double twist_radians, string projection,
    bool front_clip_enabled, bool back_clip_enabled, double front_clip_distance, double back_clip_distance,
    string render_mode = "unknown", string? visual_style_handle = null);

public static class CameraViews
{
    // The camera token is excluded from its own cryptographic preimage.
    public static CameraView Create(string bridge, string document, string revision, int viewport, string handle,
        double[] target, double[] direction, double[] center, double width, double height, double twist,
        double frontDistance, double backDistance, string renderMode = "unknown", string? visualStyleHandle = null,
        CameraRendererState370? nativeCamera = null)
    {
        // Target and direction need exactly three finite values and center needs two. An all-zero
        // direction is rejected, and viewport numbers start at 1.
        if (!V(target, 3) || !V(direction, 3) || !V(center, 2) || direction.All(v => v == 0d) ||
            !new[] { width, height, twist, frontDistance, backDistance }.All(double.IsFinite) ||
            width <= 0d || height <= 0d || viewport < 1)
            throw new DomainException("VIEW_UNAVAILABLE", "The native camera returned invalid coordinates or viewport identity.");
        // The token starts as an empty string, so the hash is computed over a fixed value in that
        // field. ToArray copies the caller's arrays into the record.
        CameraView unsigned = new("", viewport, handle, target.ToArray(), direction.ToArray(), center.ToArray(),
            width, height, twist, "orthographic", false, false, frontDistance, backDistance, renderMode, visualStyleHandle);
        // The native camera state is part of the preimage only when it is supplied, so the same
        // view with or without it gets a different token. The serializer options in Wire.Json also
        // shape the bytes that are hashed.
        var preimage = nativeCamera is null
            ? JsonSerializer.SerializeToUtf8Bytes(new { bridge, document, revision, camera = unsigned }, Wire.Json)
            : JsonSerializer.SerializeToUtf8Bytes(new { bridge, document, revision, camera = unsigned, native_camera = nativeCamera }, Wire.Json);
        // SHA-256 gives 32 bytes, which become 64 hex characters.
        return unsigned with { camera_token = Convert.ToHexString(SHA256.HashData(preimage)) };
    }

    static bool V(double[] a, int count) => a.Length == count && a.All(double.IsFinite);
}

// A two-dimensional WCS capture rectangle at a fixed Z elevation.
public sealed record CaptureWorldBounds(double MinX, double MinY, double MaxX, double MaxY, double Z)
{
    /// <summary>
    /// Produces the same min/max/z shape that Parse accepts.
    /// </summary>
    public object ToWire() => new { min = new[] { MinX, MinY }, max = new[] { MaxX, MaxY }, z = Z };

    public static CaptureWorldBounds Parse(JsonElement input)
    {
        double[] Point(string name)
        {
            // A point must be an array of exactly two elements. A missing, non-array, or wrongly
            // sized value fails on the field name, such as $.bounds.min.
            if (!input.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2)
                throw Invalid("." + name, "Expected exactly two finite WCS coordinates [x,y].");
            return value.EnumerateArray().Select((value, index) => Value(value, $".{name}[{index}]")).ToArray();
        }
        if (input.ValueKind != JsonValueKind.Object)
            throw Invalid("", "bounds must be a WCS rectangle object.");
        // Names are compared case-sensitively, so "Min" is rejected as unknown, and a repeated
        // name is an error.
        HashSet<string> fields = new(StringComparer.Ordinal);
        foreach (JsonProperty property in input.EnumerateObject())
        {
            if (property.Name is not ("min" or "max" or "z"))
                throw Invalid("." + property.Name, "Unknown bounds field.");
            if (!fields.Add(property.Name)) throw Invalid("." + property.Name, "Duplicate bounds field.");
        }
        double[] min = Point("min"), max = Point("max");
        // Both axes must strictly increase. For example, min [0,0] with max [5,0] fails at
        // $.bounds.max[1].
        for (int axis = 0; axis < 2; axis++)
            if (min[axis] >= max[axis]) throw Invalid($".max[{axis}]", "Each maximum must be greater than its corresponding minimum.");
        // z is optional and defaults to 0.
        return new(min[0], min[1], max[0], max[1], input.TryGetProperty("z", out var z) ? Value(z, ".z") : 0d);
    }

    /// <summary>
    /// The relative path is appended to $.bounds, so ".min[1]" is reported as "$.bounds.min[1]".
    /// </summary>
    static DomainException Invalid(string field, string rule) =>
        new("INVALID_ARGUMENT", rule, details: new { field = "$.bounds" + field });

    static double Value(JsonElement value, string field)
    {
        // Strings, a failed double conversion and non-finite results are all rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double result) || !double.IsFinite(result))
            throw Invalid(field, "Expected a finite WCS coordinate.");
        return result;
    }
}

// Physical dimensions and logical-to-physical scale of a native capture viewport.
public readonly record struct CaptureViewportPixels(int Width, int Height, double Scale)
{
    public static CaptureViewportPixels Whole(int viewportWidth, int viewportHeight,
        int logicalWidth, int logicalHeight, int physicalWidth, int physicalHeight)
    {
        // An unscaled whole window is used as it is.
        if (viewportWidth > 0 && viewportHeight > 0 &&
            viewportWidth == physicalWidth && viewportHeight == physicalHeight)
            return new(physicalWidth, physicalHeight, 1d);
        // If the viewport does not exactly match the physical window, it must exactly match the
        // logical window.
        if (viewportWidth != logicalWidth || viewportHeight != logicalHeight)
            throw new DomainException("CAPTURE_VIEWPORT_UNAVAILABLE",
                "The native drawing window includes pixels outside the active viewport. Its complete drawing rectangle is unavailable.",
                details: new { viewport = new[] { viewportWidth, viewportHeight },
                    logical_window = new[] { logicalWidth, logicalHeight },
                    physical_window = new[] { physicalWidth, physicalHeight } });
        // Otherwise the scale is derived from the logical-to-physical window mapping.
        CaptureViewportPixels bound = Bind(viewportWidth, viewportHeight, logicalWidth, logicalHeight, physicalWidth, physicalHeight);
        // The whole window is captured, so the full physical height is kept instead of Bind's
        // floored height.
        return new(physicalWidth, physicalHeight, bound.Scale);
    }

    public static CaptureViewportPixels Bind(int viewportWidth, int viewportHeight,
        int logicalWidth, int logicalHeight, int physicalWidth, int physicalHeight)
    {
        DomainException Failure() =>
            new("CAPTURE_BOUNDS_UNAVAILABLE",
                "The native viewport and its logical-to-physical window mapping could not be verified.",
                details: new
                {
                    viewport = new[] { viewportWidth, viewportHeight },
                    logical_window = new[] { logicalWidth, logicalHeight },
                    physical_window = new[] { physicalWidth, physicalHeight }
                });

        // Widths must match exactly, but the viewport may be shorter than the logical window.
        if (viewportWidth < 1 || viewportHeight < 1 || viewportWidth != logicalWidth ||
            viewportHeight > logicalHeight || physicalWidth < 1 || physicalHeight < 1)
            throw Failure();
        // Example: viewport 800x560, logical 800x600, physical 1600x1200 gives a scale of 2. The
        // check 600*2 = 1200 passes, and the height is min(1200, floor(1120)) = 1120.
        double scale = (double)physicalWidth / logicalWidth;
        // Vertical scaling may differ from horizontal scaling by at most 2 physical pixels over
        // the full logical height.
        if (Math.Abs(logicalHeight * scale - physicalHeight) > 2) throw Failure();
        int height = (int)Math.Min(physicalHeight, Math.Floor(viewportHeight * scale));
        // A small scale can floor a short viewport to zero pixels, for example a height of 1 at
        // scale 0.5.
        if (height < 1) throw Failure();
        return new(physicalWidth, height, scale);
    }
}
