/*
 * Turns the JSON items of modify operations into typed specs and throws `Invalid`, with a dotted
 * JSON path, on unknown fields, wrong JSON kinds or out-of-range values. It covers contour join,
 * split and explode, curve offset, trim and extend, copy transforms, polar repeats, curve geometry
 * replacement, dimension format, line, text and text position, and drawing circle and profile
 * edits. Each parser calls `Shape` with the fields its form accepts, checks the handle count, then
 * reads values through the shared `Required`, `Text`, `Number` and `Point` helpers. Where a
 * `workplane` is allowed but the core parser's field list lacks it, the plane is parsed first,
 * removed from the element, and attached afterwards with a `with` expression.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation {
    /// <summary>
    /// Reads the optional workplane before core parsing, because the core's `Shape` lists never
    /// include `workplane` and would reject the item if the frame were left in.
    /// </summary>
    private static ContourAssemblySpec ParseContourAssembly(JsonElement item, string path, string[] handles, string kind) {
        SketchPlaneSpec? workplane = item.TryGetProperty("workplane", out var workplaneElement)
            ? DrawingWorkplane.Parse(workplaneElement) : null;
        // `WithoutFrame` is applied whether or not a workplane was present, so the core always
        // sees an element without that field.
        var result = ParseContourAssemblyCore(DrawingWorkplane.WithoutFrame(item), path, handles, kind)!;
        // Attaches the plane afterwards. The workplane stays null when the item has none.
        result = result with { Workplane = workplane };
        return result;
    }

    /// <summary>
    /// Checks the field set for the kind and pairs one expected source geometry with each handle,
    /// normalising every source to a `PolylineShape`. It then reads the kind-specific options and
    /// calls `ContourAssemblyGeometry.Plan` on the finished spec before returning it, so a failure
    /// raised there stops the parse.
    /// </summary>
    private static ContourAssemblySpec ParseContourAssemblyCore(JsonElement input, string path, string[] handles, string kind) {
        // Accepts only a JSON `true` or `false`. The string "true", a number or null are rejected,
        // and an absent field fails inside `Required`.
        bool Flag(JsonElement obj, string name, string at) {
            var value = Required(obj, name, at);
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid($"{at}.{name}", "Expected Boolean.");
            return value.GetBoolean();
        }

        // `join_curves` adds `closed` and `reverse`, and `split_curve` adds `distances`. Any other
        // kind, such as explode, accepts only the four common fields.
        Shape(input, path, kind == "join_curves" ? new[] { "operation", "handles", "expected_sources", "erase_sources", "closed", "reverse" }
            : kind == "split_curve" ? new[] { "operation", "handles", "expected_sources", "erase_sources", "distances" }
            : new[] { "operation", "handles", "expected_sources", "erase_sources" });
        // Join needs at least two handles. Every other kind needs exactly one, so a split with two
        // handles or a join with one is rejected here.
        if (kind == "join_curves" ? handles.Length < 2 : handles.Length != 1)
            throw Invalid($"{path}.handles", "Join uses at least two ordered curves; split/explode uses one curve.");
        var expected = Required(input, "expected_sources", path);
        // The count must equal the handle count, so `sources[i]` always describes `handles[i]` in
        // the same order.
        if (expected.ValueKind != JsonValueKind.Array || expected.GetArrayLength() != handles.Length)
            throw Invalid($"{path}.expected_sources", "Supply one complete source geometry for each ordered handle.");
        var sources = new List<ContourSource>();
        foreach (var source in expected.EnumerateArray()) {
            // `sources.Count` serves as the array index, because it equals the number of entries
            // already processed.
            var sourcePath = $"{path}.expected_sources[{sources.Count}]";
            var type = Text(source, "type", sourcePath, 16);
            PolylineShape shape; // Line/arc/polyline normalization reuses canonical bulge contract.
            if (type == "Line") {
                Shape(source, sourcePath, "type", "start", "end");
                // A Line becomes an open two-vertex polyline with zero bulge and zero widths.
                shape = new PolylineShape(false, [new PolylineShapeVertex(Point(source, "start", sourcePath), 0, 0, 0), new PolylineShapeVertex(Point(source, "end", sourcePath), 0, 0, 0)]);
            } else if (type == "Arc") {
                Shape(source, sourcePath, "type", "center", "radius", "start_angle", "sweep_angle");
                var center = Point(source, "center", sourcePath);
                var radius = Number(Required(source, "radius", sourcePath), $"{sourcePath}.radius", 1e-3, 1e6);
                // Maps an angle in radians to the point on the arc's circle, for example angle 0
                // gives (center.X + radius, center.Y).
                Point2 P(double angle) => new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                var start = Number(Required(source, "start_angle", sourcePath), $"{sourcePath}.start_angle", -2 * Math.PI, 2 * Math.PI);
                // The sweep must be positive and stop short of a full turn, so a zero-length arc
                // or a whole circle cannot be expressed as an Arc source.
                var sweep = Number(Required(source, "sweep_angle", sourcePath), $"{sourcePath}.sweep_angle", 1e-7, 2 * Math.PI - 1e-5);
                // The bulge on the start vertex is tan(sweep/4). For example, a sweep of π gives
                // tan(π/4) = 1 (a semicircle), and π/2 gives about 0.414. The end vertex is placed
                // at start + sweep.
                shape = new PolylineShape(false, [new PolylineShapeVertex(P(start), Math.Tan(sweep / 4), 0, 0), new PolylineShapeVertex(P(start + sweep), 0, 0, 0)]);
            } else if (type == "Polyline") {
                Shape(source, sourcePath, "type", "closed", "vertices");
                var values = Required(source, "vertices", sourcePath);
                // A non-array or a list with fewer than two vertices is rejected before any vertex
                // is read.
                if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < 2) throw Invalid(sourcePath, "Use at least two explicit vertices.");
                var vertices = new List<PolylineShapeVertex>();
                foreach (var value in values.EnumerateArray()) {
                    var vertexPath = $"{sourcePath}.vertices[{vertices.Count}]";
                    Shape(value, vertexPath, "position", "bulge", "start_width", "end_width");
                    // Every vertex must carry all four fields. Bulge may be negative within ±1e6,
                    // while widths must lie in 0..1e6.
                    vertices.Add(new(Point(value, "position", vertexPath),
                        Number(Required(value, "bulge", vertexPath), $"{vertexPath}.bulge", -1e6, 1e6),
                        Number(Required(value, "start_width", vertexPath), $"{vertexPath}.start_width", 0, 1e6),
                        Number(Required(value, "end_width", vertexPath), $"{vertexPath}.end_width", 0, 1e6)));
                }
                // The `closed` flag is read only after all vertices validate, so a vertex error is
                // reported first.
                shape = new PolylineShape(Flag(source, "closed", sourcePath), [.. vertices]);
            } else throw Invalid($"{sourcePath}.type", "Use exact native Line, Arc or Polyline.");
            // Each normalised source is checked for valid topology before it is added, whatever
            // its original type.
            PolylineTopologyGeometry.Validate(shape);
            sources.Add(new ContourSource(type, shape));
        }
        // Defaults for kinds that lack these fields: explode and split keep `closed` false and
        // `reverse` empty, and only split fills the distances.
        bool closed = false; var reverse = Array.Empty<bool>(); var joinDistances = Array.Empty<double>();
        if (kind == "join_curves") {
            closed = Flag(input, "closed", path);
            var modes = Required(input, "reverse", path);
            // Requires an array of exactly one boolean per handle. Any non-boolean element fails
            // the whole list.
            if (modes.ValueKind != JsonValueKind.Array || modes.GetArrayLength() != handles.Length || modes.EnumerateArray().Any(v => v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)))
                throw Invalid($"{path}.reverse", "One direction flag per ordered handle.");
            reverse = [.. modes.EnumerateArray().Select(v => v.GetBoolean())];
        }
        if (kind == "split_curve") {
            var cuts = Required(input, "distances", path);
            // At least one distance is required. Each must lie in 0..1e9, and the element index
            // goes into the error path.
            if (cuts.ValueKind != JsonValueKind.Array || cuts.GetArrayLength() < 1) throw Invalid($"{path}.distances", "Use increasing distances along the stored direction.");
            joinDistances = [.. cuts.EnumerateArray().Select((v,i) => Number(v, $"{path}.distances[{i}]", 0, 1e9))];
        }
        // `erase_sources` is required for every kind and is read last, after all geometry has
        // validated.
        var result = new ContourAssemblySpec(kind, handles, [.. sources], Flag(input, "erase_sources", path), closed, reverse, joinDistances);
        ContourAssemblyGeometry.Plan(result);
        return result;
    }

    /// <summary>
    /// Returns an offset, trim or extend spec for one source curve. Any operation other than
    /// `offset_curve` or `trim_curve` takes the extend path and must supply `end`.
    /// </summary>
    private static EditSpec ParseContourEdit(JsonElement item, string path, string[] handles) {
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Contour operations require exactly one source curve.");
        var operation = Text(item, "operation", path, 32);
        if (operation == "offset_curve") {
            Shape(item, path, "operation", "handles", "distance", "side", "mode");
            var side = Text(item, "side", path, 16);
            // Only these four side words are accepted. The message describes which curve types
            // each pair is meant for.
            if (side is not ("left" or "right" or "inward" or "outward")) throw Invalid($"{path}.side", "Use left/right for a directed Line, inward/outward for circles, arcs and closed convex straight polylines.");
            return new OffsetCurveSpec(handles, Number(Required(item, "distance", path), $"{path}.distance", 1e-3, 1e6), side);
        }
        // Trim accepts a `pick_point`, and the extend path accepts an `end` instead. Both accept
        // `boundary_handles`.
        if (operation == "trim_curve") Shape(item, path, "operation", "handles", "boundary_handles", "pick_point", "mode");
        else Shape(item, path, "operation", "handles", "boundary_handles", "end", "mode");
        var boundariesValue = Required(item, "boundary_handles", path);
        if (boundariesValue.ValueKind != JsonValueKind.Array || boundariesValue.GetArrayLength() < 1) throw Invalid($"{path}.boundary_handles", "Use distinct existing boundary handles.");
        var boundaries = new List<string>();
        // Ordinal comparison on normalised handles catches repeated boundaries that are written
        // the same way after normalisation.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in boundariesValue.EnumerateArray()) {
            if (value.ValueKind != JsonValueKind.String) throw Invalid($"{path}.boundary_handles", "Expected hex handles.");
            var handle = Validation.NormalizeHandle(value.GetString());
            // A boundary equal to the source handle, or one seen earlier in the list, is rejected.
            // For example, source "2A" with boundaries ["2A"] fails.
            if (handles.Contains(handle, StringComparer.Ordinal) || !seen.Add(handle)) throw Invalid($"{path}.boundary_handles", "Source and boundary handles must be distinct.");
            boundaries.Add(handle);
        }
        if (operation == "trim_curve") return new TrimCurveSpec(handles, [.. boundaries], Point(item, "pick_point", path));
        var end = Text(item, "end", path, 16);
        if (end is not ("start" or "end")) throw Invalid($"{path}.end", "Use start or end in the source's stored direction.");
        return new ExtendCurveSpec(handles, [.. boundaries], end);
    }

    /// <summary>
    /// Every transform field is optional and defaults to identity: center and translation (0,0),
    /// rotation 0 and scale 1. The scale range starts at 1e-9, which excludes zero and negative
    /// scales.
    /// </summary>
    private static CopyTransform2d407 ParseCopyTransform407(
        JsonElement input, string path, string[] handles) {
        Shape(input, path, "operation", "handles", "center", "translation", "rotation", "scale");
        return new(handles,
            input.TryGetProperty("center", out _) ? Point(input, "center", path) : new Point2(0, 0),
            input.TryGetProperty("translation", out _) ? Point(input, "translation", path) : new Point2(0, 0),
            input.TryGetProperty("rotation", out var rotation) ? Number(rotation, path + ".rotation", -1e9, 1e9) : 0,
            input.TryGetProperty("scale", out var scale) ? Number(scale, path + ".scale", 1e-9, 1e9) : 1);
    }

    /// <summary>
    /// Builds a polar repeat in which `count` includes the original seed, so 1 produces only the
    /// seed. `center` and `angle_step` are required.
    /// </summary>
    private static PolarRepeat2d407 ParsePolarRepeat407(
        JsonElement input, string path, string[] handles) {
        Shape(input, path, "operation", "handles", "center", "count", "angle_step", "rotate_items", "base_point");
        var count = Required(input, "count", path);
        // `TryGetInt32` rejects fractional or out-of-range numbers such as 2.5, and the `n < 1`
        // test rejects zero and negatives.
        if (count.ValueKind != JsonValueKind.Number || !count.TryGetInt32(out var n) || n < 1)
            throw Invalid(path + ".count", "Expected a positive integer instance count including the original seed.");
        // Items rotate with the pattern unless `rotate_items` is explicitly false.
        bool rotate = true;
        if (input.TryGetProperty("rotate_items", out var rotateValue)) {
            if (rotateValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid(path + ".rotate_items", "Expected boolean.");
            rotate = rotateValue.GetBoolean();
        }
        Point2? basePoint = input.TryGetProperty("base_point", out _) ? Point(input, "base_point", path) : null;
        // When orientation is kept, copies need a base point to place the group, so its absence is
        // rejected only in that case.
        if (!rotate && basePoint is null)
            throw Invalid(path + ".base_point", "An explicit group base point is required when orientation is retained.");
        return new(handles, Point(input, "center", path), n,
            Number(Required(input, "angle_step", path), path + ".angle_step", -1e9, 1e9),
            rotate, basePoint);
    }

    /// <summary>
    /// Replaces one curve's geometry only when the expected and replacement descriptions share a
    /// native type. Here `workplane` is in the `Shape` list, so it is parsed in place rather than
    /// stripped.
    /// </summary>
    private static CurveGeometrySpec ParseCurveGeometry(JsonElement item, string path, string[] handles) {
        Shape(item, path, "operation", "handles", "expected_geometry", "geometry", "workplane");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Geometry replacement requires one native Line, Circle, Arc, Ellipse or Spline.");
        var expected = Geometry(item, path, "expected_geometry");
        var replacement = Geometry(item, path, "geometry");
        if (expected.Type != replacement.Type) throw Invalid(path, "Expected and replacement geometry must have the same native type.");
        SketchPlaneSpec? workplane = item.TryGetProperty("workplane", out var workplaneElement)
            ? DrawingWorkplane.Parse(workplaneElement) : null;
        return new CurveGeometrySpec(handles, expected, replacement, workplane);

        // Reads one geometry object under `owner.field` and dispatches on `type`. Only the Line,
        // Circle and Arc fields are filled directly, and Ellipse and Spline defer to the
        // create-side parsers.
        CurveEditGeometry Geometry(JsonElement container, string owner, string field) {
            var value = Required(container, field, owner);
            var gpath = owner + "." + field;
            if (value.ValueKind != JsonValueKind.Object) throw Invalid(gpath, "Expected geometry object.");
            var type = Text(value, "type", gpath, 16);
            if (type == "Line") {
                Shape(value, gpath, "type", "start", "end");
                var start = Point(value, "start", gpath); var end = Point(value, "end", gpath);
                // Endpoints closer than 1e-9 in Euclidean distance are rejected with the
                // `INVALID_GEOMETRY` code.
                if (Math.Sqrt(Math.Pow(start.X - end.X, 2) + Math.Pow(start.Y - end.Y, 2)) < 1e-9) throw Invalid(gpath, "Line endpoints must differ.", "INVALID_GEOMETRY");
                return new(type, start, end, null, 0, 0, 0, null);
            }
            if (type == "Circle") {
                Shape(value, gpath, "type", "center", "radius");
                return new(type, null, null, Point(value, "center", gpath),
                    Number(Required(value, "radius", gpath), $"{gpath}.radius", 1e-9, 1e9), 0, 0, null);
            }
            if (type == "Arc") {
                Shape(value, gpath, "type", "center", "radius", "start_angle", "sweep_angle");
                // The start angle is stored after `ContourGeometry.Angle` processes it, while the
                // sweep, limited to (0, 2π), is stored unchanged.
                var start = Number(Required(value, "start_angle", gpath), $"{gpath}.start_angle", -2 * Math.PI, 2 * Math.PI);
                var sweep = Number(Required(value, "sweep_angle", gpath), $"{gpath}.sweep_angle", 1e-9, 2 * Math.PI - 1e-9);
                return new(type, null, null, Point(value, "center", gpath),
                    Number(Required(value, "radius", gpath), $"{gpath}.radius", 1e-9, 1e9),
                    ContourGeometry.Angle(start), sweep, null);
            }
            if (type is "Ellipse" or "Spline") {
                // `layer` is checked for explicitly before calling the create parsers, which are
                // passed "0" as the layer argument.
                if (value.TryGetProperty("layer", out _)) throw Invalid(gpath + ".layer", "Geometry edits preserve display properties; layer is not a geometry field.");
                if (type == "Ellipse") return new(type, null, null, null, 0, 0, 0, CreateValidation.ParseEllipse(value, gpath, "0"));
                // The spline must carry `closed`. Its presence is required here before
                // `ParseSpline` reads the rest.
                Required(value, "closed", gpath);
                return new(type, null, null, null, 0, 0, 0, null, CreateValidation.ParseSpline(value, gpath, "0"));
            }
            throw Invalid(gpath + ".type", "Use Line, Circle, Arc, Ellipse or Spline; no entity conversion.");
        }
    }
    /// <summary>
    /// Builds a partial dimension format in which each absent property stays null. The `properties`
    /// object must contain at least one key.
    /// </summary>
    private static DimensionFormatSpec ParseDimensionFormat(JsonElement item, string path, string[] handles) {
        Shape(item, path, "operation", "handles", "properties");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Address one existing dimension per operation.");
        var properties = Required(item, "properties", path);
        var properties_path = path + ".properties";
        Shape(properties, properties_path, "dimension_style", "text_height", "arrow_size", "dimension_scale", "linear_precision", "angular_precision", "decimal_separator", "tolerance_mode", "upper_deviation", "lower_deviation", "tolerance_precision");
        if (!properties.EnumerateObject().Any()) throw Invalid(properties_path, "At least one dimension format property is required.");
        // Returns null when the property is absent. Otherwise it must be text, read without an
        // explicit length limit.
        string? Option(string name) => properties.TryGetProperty(name, out _) ? Text(properties, name, properties_path) : null;
        // The `positive` flag raises the lower bound from -1e9 to 1e-6, so text height and
        // dimension scale cannot be zero.
        double? Amount(string name, bool positive) {
            if (!properties.TryGetProperty(name, out var v)) return null;
            return Number(v, properties_path + "." + name, positive ? 1e-6 : -1e9, 1e9);
        }
        // A value that is not an Int32 number yields null, exactly as if the property were absent.
        int? Precision(string name) => properties.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
        var separator = Option("decimal_separator");
        if (separator is not null && separator is not ("." or ",")) throw Invalid(properties_path + ".decimal_separator", "Use dot or comma.");
        var mode = Option("tolerance_mode");
        if (mode is not null && mode is not ("none" or "deviation" or "limits")) throw Invalid(properties_path + ".tolerance_mode", "Use none, deviation or limits.");
        var upper = Amount("upper_deviation", false); var lower = Amount("lower_deviation", false);
        // Deviations come as a pair. Supplying only `upper_deviation` fails here.
        if (upper.HasValue != lower.HasValue) throw Invalid(properties_path, "Supply both signed deviations together.");
        // For example, upper 0.1 and lower -0.05 pass only with mode `deviation` or `limits`. The
        // same pair with `none`, or with no mode given, is rejected.
        if (upper is not null && lower is not null && (upper.Value < lower.Value || mode is not ("deviation" or "limits"))) throw Invalid(properties_path, "Signed upper deviation must be >= lower deviation; select deviation or limits mode explicitly.");
        var arrow = Amount("arrow_size", false);
        // `arrow_size` is read with a signed range, so this check narrows it to zero or more.
        if (arrow is < 0) throw Invalid(properties_path + ".arrow_size", "Arrow size cannot be negative.");
        return new(handles, new(Option("dimension_style"), Amount("text_height", true), arrow, Amount("dimension_scale", true), Precision("linear_precision"), Precision("angular_precision"), separator, mode, upper, lower, Precision("tolerance_precision")));
    }
    /// <summary>
    /// Reads the expected and new dimension-line points for one dimension. Each coordinate must lie
    /// within ±1,000,000 or it fails with `INVALID_GEOMETRY`.
    /// </summary>
    private static SetDimensionLineSpec ParseDimensionLine(JsonElement item, string path, string[] handles) {
        Shape(item, path, "operation", "handles", "expected_dimline_point", "dimline_point");
        if (handles.Length != 1) throw Invalid(path, "One aligned/rotated dimension handle required.");
        Point2 Read(string field) {
            var p = Point(item, field, path);
            if (Math.Abs(p.X) > 1_000_000 || Math.Abs(p.Y) > 1_000_000)
                throw Invalid(path + "." + field, "Coordinates exceed +/-1000000mm.", "INVALID_GEOMETRY");
            return p;
        }
        return new(handles, Read("expected_dimline_point"), Read("dimline_point"));
    }

    /// <summary>
    /// Reads the expected and replacement dimension text. The expected text may hold up to 4096
    /// plain characters, and the replacement up to 256.
    /// </summary>
    private static ReplaceDimensionTextSpec ParseDimensionText(JsonElement item, string path, string[] handles) {
        Shape(item, path, "operation", "handles", "expected_text", "text");
        if (handles.Length != 1) throw Invalid(path, "Dimension text replacement requires one handle.");
        string ReadText(string name, int limit) {
            var raw = Required(item, name, path);
            // Both strings pass through `DimensionTextContent.IsPlain` with their own limit, so a
            // non-string value or a disallowed form fails with the same message.
            if (raw.ValueKind != JsonValueKind.String || !DimensionTextContent.IsPlain(raw.GetString(), limit))
                throw Invalid(path + "." + name,
                    $"Use at most {limit} plain characters with at most one <> measurement token and no fields, formatting or controls.");
            return raw.GetString()!;
        }
        var expected = ReadText("expected_text", 4096);
        var text = ReadText("text", 256);
        // The replacement must additionally keep the measurement, per `PreservesMeasurement`. The
        // message names an empty string or one `<>` token with plain text around it.
        if (!DimensionTextContent.PreservesMeasurement(text))
            throw Invalid(path + ".text", "Use an empty string for the native value or one <> token with a plain prefix/suffix.");
        return new(handles, expected, text);
    }

    /// <summary>
    /// Reads the expected and new text positions for one dimension. Coordinates beyond ±1,000,000
    /// fail.
    /// </summary>
    private static SetDimensionTextPositionSpec ParseDimensionTextPosition(
        JsonElement item, string path, string[] handles) {
        Shape(item, path, "operation", "handles",
            "expected_text_position", "text_position", "movement_mode");
        if (handles.Length != 1) throw Invalid(path, "One dimension is required.");
        // A `Number` range of 2..2 already forces the value to be exactly 2, and this comparison
        // confirms it.
        if (Number(Required(item, "movement_mode", path), path + ".movement_mode", 2, 2) != 2)
            throw Invalid(path, "Explicit movement_mode=2 is required.");
        Point2 Read(string field) {
            var p = Point(item, field, path);
            if (Math.Abs(p.X) > 1_000_000 || Math.Abs(p.Y) > 1_000_000)
                throw Invalid(path, "Text position exceeds coordinate bounds.");
            return p;
        }
        return new(handles, Read("expected_text_position"), Read("text_position"));
    }
    /// <summary>
    /// Handles three circle actions that share `expected_radius`. `add_drawing_radius` takes a
    /// verification flag, and `set_drawing_radius` takes a constraint ID, expression and new
    /// radius. Any other action is read with `distance`, `direction` and `name`.
    /// </summary>
    private static DrawingCircleEdit ParseDrawingCircle(JsonElement item, string path, string[] handles, string action) {
        // Every radius field shares the 1e-3..1e6 range.
        double Radius(string field) => Number(Required(item, field, path), path + "." + field, 1e-3, 1e6);
        if (handles.Length != 1) throw Invalid(path, "Choose exactly one source Circle.");
        var expected = Radius("expected_radius");
        if (action == "add_drawing_radius") {
            Shape(item, path, "operation", "handles", "expected_radius", "require_verified_constraints");
            return new(action, handles, expected, null, null, null, null, null, null) {
                RequireVerifiedConstraints = SketchMotionInput.RequireProof(item) };
        }
        if (action == "set_drawing_radius") {
            Shape(item, path, "operation", "handles", "expected_radius", "constraint_id", "expected_expression", "radius");
            // The ID must parse in brace ("B") GUID format and be non-empty. It is stored
            // re-formatted as braces in upper case.
            if (!Guid.TryParseExact(Text(item, "constraint_id", path, 38), "B", out var id) || id == Guid.Empty) throw Invalid(path + ".constraint_id", "Use a current opaque constraint ID from inspect_constraints.");
            return new(action, handles, expected, Radius("radius"), id.ToString("B").ToUpperInvariant(), Text(item, "expected_expression", path, 8192), null, null, null);
        }
        // The fallback action takes a distance, a positive or negative direction and a name of up
        // to 128 characters.
        Shape(item, path, "operation", "handles", "expected_radius", "distance", "direction", "name");
        var direction = Text(item, "direction", path, 8);
        if (direction is not ("positive" or "negative")) throw Invalid(path, "Direction must be positive or negative WCS Z.");
        return new(action, handles, expected, null, null, null, Number(Required(item, "distance", path), path + ".distance", 1e-3, 1e6), direction, Text(item, "name", path, 128));
    }
    /// <summary>
    /// Unlike `ParseContourAssembly`, this strips the frame only when a `workplane` is present,
    /// then attaches the parsed plane, or null, after the core parse.
    /// </summary>
    private static DrawingProfileEdit ParseDrawingProfile(JsonElement item, string path, string[] handles, string action) {
        SketchPlaneSpec? profilePlane = null;
        if (item.TryGetProperty("workplane", out var profilePlaneElement)) {
            profilePlane = DrawingWorkplane.Parse(profilePlaneElement);
            item = DrawingWorkplane.WithoutFrame(item);
        }
        var result = ParseDrawingProfileCore(item, path, handles, action)!;
        result = result with { Workplane = profilePlane };
        return result;
    }
}
