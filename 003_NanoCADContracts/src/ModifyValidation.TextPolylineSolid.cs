/*
 * Validates and converts JSON edit items into typed edit specs for MText content and formatting,
 * point cloud placement, point positions, polyline geometry, corners and vertices, Region and
 * solid booleans, sketch constraints and solid transforms. Each parser takes the item element, a
 * JSON path used to build error locations, and the handle array that goes into the returned spec.
 * Each parser checks field shape, handle count and value ranges, and throws an Invalid error with
 * the failing path. Values are then normalized where needed, such as uppercased tokens and ordered
 * index lists, and passed into the spec record.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
    private static ReplaceMTextSpec ParseReplaceMText(
        JsonElement item,
        string path,
        string[] handles)
    {
        // Reads one required paragraph array for this item and rejects it if it is not an array,
        // is empty, or holds any non-string element. Encode is called with the visible flag before
        // the array is returned. Its result is discarded, so the method returns the raw strings
        // unchanged.
        string[] Paragraphs(string name, bool visible)
        {
            var value = Required(item, name, path);
            if (value.ValueKind != JsonValueKind.Array ||
                value.GetArrayLength() < 1 ||
                value.EnumerateArray().Any(static v => v.ValueKind != JsonValueKind.String))
                throw Invalid(path + "." + name,
                    "Expected a nonempty array of literal strings.",
                    "INVALID_ARGUMENT");
            var paragraphs = value.EnumerateArray().Select(static v => v.GetString()!).ToArray();
            MTextEditContent.Encode(paragraphs, visible);
            return paragraphs;
        }
        // The field list is checked before the handle count, so a wrong field reports before a
        // wrong selection.
        Shape(item, path, [
            "operation", "handles", "expected_paragraphs",
            "paragraphs"]);
        if (handles.Length != 1)
            throw Invalid(path + ".handles",
                "MText replacement requires exactly one native MText handle.",
                "INVALID_ARGUMENT");
        // The arguments are evaluated left to right, so expected_paragraphs is validated with
        // visible false before paragraphs is validated with visible true. An error in both arrays
        // therefore reports the expected one.
        return new ReplaceMTextSpec(handles,
            Paragraphs("expected_paragraphs", false),
            Paragraphs("paragraphs", true));
    }

    private static SetMTextFormatSpec ParseMTextFormat(
        JsonElement item,
        string path,
        string[] handles)
    {
        Shape(item, path, ["operation", "handles", "mtext_token", "properties"]);
        if (handles.Length != 1)
            throw Invalid(path + ".handles",
                "Select one existing MText for its fresh token-bound format edit.",
                "INVALID_ARGUMENT");
        // Text is capped at 64 characters. The length test below still rejects shorter tokens, so
        // exactly 64 hex digits pass. The token is uppercased at the end, which makes lowercase
        // and uppercase input produce the same spec.
        var token = Text(item, "mtext_token", path, 64);
        if (token.Length != 64 || token.Any(static c => !Uri.IsHexDigit(c)))
            throw Invalid(path + ".mtext_token",
                "Read the64-hex mtext_token from inspect_objects geometry.formatting.editing.",
                "INVALID_ARGUMENT");
        var properties = Required(item, "properties", path);
        var propertyPath = path + ".properties";

        // Reads an optional number within 0 to 1000000 and then also rejects 0, so the accepted
        // range is above 0 up to 1000000. It returns null when the field is absent. It is only
        // invoked while building the changes at the end, so its errors come after those of the
        // other properties.
        double? Positive(string field)
        {
            if (!properties.TryGetProperty(field, out var value)) return null;
            var number = Number(value, propertyPath + "." + field, 0, 1000000);
            if (number <= 0)
                throw Invalid(propertyPath + "." + field,
                    "Use a positive native value.",
                    "INVALID_ARGUMENT");
            return number;
        }

        Shape(properties, propertyPath, [
            "text_style_handle", "text_height", "width", "attachment",
            "line_spacing_style", "line_spacing_factor", "direction_wcs"]);
        // An empty properties object passes the field check but would change nothing, so it is
        // rejected here.
        if (!properties.EnumerateObject().Any())
            throw Invalid(propertyPath,
                "Supply at least one format/layout field.",
                "INVALID_ARGUMENT");
        var style = properties.TryGetProperty("text_style_handle", out var styleValue)
            ? Validation.NormalizeHandle(Text(properties, "text_style_handle", propertyPath, 16))
            : null;
        // Width goes through Number with a lower bound of 0 and no positive check, so 0 is
        // accepted here, unlike text_height.
        var width = properties.TryGetProperty("width", out var widthValue)
            ? (double?)Number(widthValue, propertyPath + ".width", 0, 1000000)
            : null;
        var attachment = properties.TryGetProperty("attachment", out var attachmentValue)
            ? Text(properties, "attachment", propertyPath, 20)
            : null;
        // Only these nine anchor names pass. Any other string up to 20 characters is rejected, and
        // an absent attachment stays null.
        if (attachment is not null and not (
            "top_left" or "top_center" or "top_right" or
            "middle_left" or "bottom_left" or
            "middle_center" or "bottom_center" or
            "middle_right" or "bottom_right"))
            throw Invalid(propertyPath + ".attachment",
                "Use an ordinary top/middle/bottom left/center/right anchor.",
                "INVALID_ARGUMENT");
        var spacingStyle = properties.TryGetProperty("line_spacing_style", out var spacingValue)
            ? Text(properties, "line_spacing_style", propertyPath, 16)
            : null;
        if (spacingStyle != null && spacingStyle != "at_least" && spacingStyle != "exactly")
            throw Invalid(propertyPath + ".line_spacing_style",
                "Use at_least or exactly.", "INVALID_ARGUMENT");
        Point3? direction = null;
        if (properties.TryGetProperty("direction_wcs", out var directionValue))
        {
            if (directionValue.ValueKind != JsonValueKind.Array ||
                directionValue.GetArrayLength() != 3)
                throw Invalid(propertyPath + ".direction_wcs",
                    "Supply a WCS XYZ unit direction.", "INVALID_ARGUMENT");
            // Each component is bounded to -1..1 before the length test, so a value such as 2
            // fails in Number before the unit check runs.
            direction = new(
                Number(directionValue[0], propertyPath + ".direction_wcs", -1, 1),
                Number(directionValue[1], propertyPath + ".direction_wcs", -1, 1),
                Number(directionValue[2], propertyPath + ".direction_wcs", -1, 1));
            // The squared length must be within 1e-10 of 1. For example, (0.6, 0.8, 0) gives 0.36
            // + 0.64 = 1 and passes. (1, 1, 0) gives 2 and is rejected rather than scaled down.
            if (Math.Abs(direction.X * direction.X + direction.Y * direction.Y +
                         direction.Z * direction.Z - 1) > 1e-10)
                throw Invalid(propertyPath + ".direction_wcs",
                    "Supply an explicit unit vector; no implicit scaling or normalization.",
                    "INVALID_ARGUMENT");
        }
        // Absent properties stay null in the changes, so only supplied fields are carried into the
        // spec.
        var changes = new MTextFormatChanges(
            style, Positive("text_height"), width, attachment, spacingStyle,
            Positive("line_spacing_factor"), direction);
        return new SetMTextFormatSpec(handles, token.ToUpperInvariant(), changes);
    }

    private static PointCloudPlacementSpec ParsePointCloudPlacement(
        JsonElement item, string path, string[] handles)
    {
        Shape(item, path, ["operation", "handles", "transform"]);
        var value = Required(item, "transform", path);
        // Triple captures path as a variable. It is only called after path gains ".transform"
        // below, so its error locations already include that suffix. Coordinates are bounded to
        // ±1000000000.
        Point3 Triple(string field)
        {
            var point = Required(value, field, path);
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw Invalid(path + "." + field, "Expected WCS XYZ triple.",
                    "INVALID_ARGUMENT");
            return new(
                Number(point[0], path + "." + field, -1000000000, 1000000000),
                Number(point[1], path + "." + field, -1000000000, 1000000000),
                Number(point[2], path + "." + field, -1000000000, 1000000000));
        }
        path += ".transform";
        // The kind is read before Shape, because the allowed field list depends on it.
        var kind = Text(value, "kind", path, 16);
        if (kind == "translation")
        {
            Shape(value, path, ["kind", "displacement"]);
            // A translation fills only the displacement slot. It uses angle 0 and factor 1, the
            // same layout ParseSolidEdit uses for its translation.
            return new PointCloudPlacementSpec(handles,
                new SolidEditTransform(kind, Triple("displacement"), null, null, 0, 1));
        }
        if (kind == "rotation")
        {
            Shape(value, path, ["kind", "axis_origin", "axis_direction", "angle"]);
            // The axis is parsed and checked for a nonzero length before the origin, so a zero
            // axis reports before a bad origin. The angle is limited to one full turn either way.
            var axis = Triple("axis_direction");
            if (Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z) < 1e-9)
                throw Invalid(path + ".axis_direction",
                    "Rotation axis must be nonzero.", "INVALID_ARGUMENT");
            return new PointCloudPlacementSpec(handles, new SolidEditTransform(kind,
                null, Triple("axis_origin"), axis,
                Number(Required(value, "angle", path), path + ".angle",
                    -2 * Math.PI, 2 * Math.PI), 1));
        }
        throw Invalid(path + ".kind",
            "Use translation or rotation of the cloud insertion; cloud data is not edited.",
            "INVALID_ARGUMENT");
    }

    private static PointPositionEdit408 ParsePointPosition408(
        JsonElement item, string path, string[] handles)
    {
        Shape(item, path, [
            "operation", "handles", "expected_position", "position",
            "workplane"]);
        // Only a single handle is accepted. Several points need several items in the batch.
        if (handles.Length != 1)
            throw Invalid(path + ".handles",
                "Use one Point per position edit; batch multiple edits for distinct points.",
                "INVALID_ARGUMENT");
        var expected = PointCoordinates408.Parse(
            Required(item, "expected_position", path), path + ".expected_position");
        var target = PointCoordinates408.Parse(
            Required(item, "position", path), path + ".position");
        var workplane = item.TryGetProperty("workplane", out var plane)
            ? DrawingWorkplane.Parse(plane) : null;
        // The World results are not kept. The spec stores the parsed coordinates and the workplane
        // as given, or null when no workplane is supplied.
        PointCoordinates408.World(expected, workplane);
        PointCoordinates408.World(target, workplane);
        return new PointPositionEdit408(handles, expected, target, workplane);
    }

    private static EditSpec ParsePolylineTopology(
        JsonElement item,
        string path,
        string[] handles,
        string kind)
    {
        // Parses one closed flag and vertex list. At least two vertices are required, because the
        // closing segment comes from closed rather than a repeated first vertex. The finished
        // shape is passed to PolylineTopologyGeometry.Validate before it is returned.
        PolylineShape ParseShape(string name)
        {
            var shapePath = path + "." + name;
            var shape = Required(item, name, path);
            Shape(shape, shapePath, ["closed", "vertices"]);
            var closedValue = Required(shape, "closed", shapePath);
            if (closedValue.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw Invalid(shapePath + ".closed", "Expected Boolean.", "INVALID_ARGUMENT");
            var vertices = Required(shape, "vertices", shapePath);
            if (vertices.ValueKind != JsonValueKind.Array ||
                vertices.GetArrayLength() < 2)
                throw Invalid(shapePath + ".vertices",
                    "Use at least two explicit vertices; do not repeat the first vertex to close a contour.",
                    "INVALID_ARGUMENT");
            var parsed = new List<PolylineShapeVertex>();
            foreach (var vertex in vertices.EnumerateArray())
            {
                // parsed.Count equals the current array position, because each pass either adds
                // one vertex or throws. Error paths therefore name the right element.
                var vertexPath = shapePath + ".vertices[" + parsed.Count + "]";
                Shape(vertex, vertexPath, [
                    "position", "bulge", "start_width", "end_width"]);
                // Bulge ranges over ±1000000. The widths range from 0 to 1000000, so zero width is
                // allowed here, unlike in the vertex edits below.
                parsed.Add(new PolylineShapeVertex(
                    Point(vertex, "position", vertexPath),
                    Number(Required(vertex, "bulge", vertexPath), vertexPath + ".bulge",
                        -1000000, 1000000),
                    Number(Required(vertex, "start_width", vertexPath),
                        vertexPath + ".start_width", 0, 1000000),
                    Number(Required(vertex, "end_width", vertexPath),
                        vertexPath + ".end_width", 0, 1000000)));
            }
            var result = new PolylineShape(closedValue.GetBoolean(), parsed.ToArray());
            PolylineTopologyGeometry.Validate(result);
            return result;
        }

        if (handles.Length != 1) throw Invalid(path + ".handles",
            "Choose one native Polyline.", "INVALID_ARGUMENT");
        // The allowed fields depend on the operation kind. Only set_polyline_geometry may carry
        // geometry and only set_polyline_corners may carry corners. Any other kind gets the base
        // list.
        Shape(item, path, kind == "set_polyline_geometry"
            ? ["operation", "handles", "expected_geometry", "geometry", "workplane"]
            : kind == "set_polyline_corners"
            ? ["operation", "handles", "expected_geometry", "corners", "workplane"]
            : ["operation", "handles", "expected_geometry", "workplane"]);
        var workplane = item.TryGetProperty("workplane", out var wp)
            ? DrawingWorkplane.Parse(wp) : null;
        // expected_geometry is parsed for every kind, before the target, so its errors report
        // first. Any kind other than set_polyline_geometry and reverse_polyline goes on to the
        // corner parsing below.
        var expected = ParseShape("expected_geometry");
        if (kind == "set_polyline_geometry")
            return new PolylineGeometrySpec(handles, expected, ParseShape("geometry"), workplane);
        if (kind == "reverse_polyline")
            return new PolylineReverseSpec(handles, expected, workplane);

        var corners = Required(item, "corners", path);
        if (corners.ValueKind != JsonValueKind.Array ||
            corners.GetArrayLength() < 1)
            throw Invalid(path + ".corners",
                "Choose distinct original vertex indices.", "INVALID_ARGUMENT");
        var parsedCorners = new List<PolylineCorner>();
        var seenIndices = new HashSet<int>();
        foreach (var corner in corners.EnumerateArray())
        {
            var cornerPath = path + ".corners[" + parsedCorners.Count + "]";
            // The corner kind is read first, because it decides whether radius or the two
            // distances form the allowed field list.
            var cornerKind = Text(corner, "kind", cornerPath, 16);
            if (cornerKind != "fillet" && cornerKind != "chamfer")
                throw Invalid(cornerPath + ".kind", "Use fillet or chamfer.",
                    "INVALID_ARGUMENT");
            Shape(corner, cornerPath, cornerKind == "fillet"
                ? ["index", "kind", "radius"]
                : ["index", "kind", "incoming_distance", "outgoing_distance"]);
            var indexValue = Required(corner, "index", cornerPath);
            // The index must be a JSON number that fits Int32, lie in 0 to the expected vertex
            // count minus one, and not repeat. HashSet.Add returning false catches duplicates.
            // With three expected vertices, indices 0 to 2 pass and 3 fails.
            if (indexValue.ValueKind != JsonValueKind.Number ||
                !indexValue.TryGetInt32(out var index) || index < 0 ||
                index >= expected.Vertices.Length || !seenIndices.Add(index))
                throw Invalid(cornerPath + ".index",
                    "Use distinct indices in expected_geometry.", "INVALID_ARGUMENT");
            // Sizes start at 0.001, so zero-size fillets or chamfers are rejected.
            double Size(string name) => Number(Required(corner, name, cornerPath),
                cornerPath + "." + name, 0.001, 1000000);
            // A fillet stores its radius with both distances 0. A chamfer stores radius 0 and its
            // two distances.
            parsedCorners.Add(cornerKind == "fillet"
                ? new(index, cornerKind, Size("radius"), 0, 0)
                : new(index, cornerKind, 0, Size("incoming_distance"),
                    Size("outgoing_distance")));
        }
        // Corners are sorted by index whatever their input order. For example, input indices 3
        // then 1 become 1 then 3. The sorted list is then passed, together with the expected
        // shape, to PolylineTopologyGeometry.Corners.
        var edits = parsedCorners.OrderBy(c => c.Index).ToArray();
        PolylineTopologyGeometry.Corners(expected, edits);
        return new PolylineCornersSpec(handles, expected, edits, workplane);
    }

    private static PolylineVerticesSpec ParsePolylineVertices(
        JsonElement item, string path, string[] handles)
    {
        Shape(item, path, ["operation", "handles", "vertices", "workplane"]);
        if (handles.Length != 1) throw Invalid(path + ".handles",
            "Vertex edits require one native Polyline.", "INVALID_ARGUMENT");
        var vertices = Required(item, "vertices", path);
        if (vertices.ValueKind != JsonValueKind.Array ||
            vertices.GetArrayLength() < 1)
            throw Invalid(path + ".vertices",
                "Choose distinct vertices.", "INVALID_ARGUMENT");
        var edits = new List<PolylineVertexEdit>();
        var seenIndices = new HashSet<int>();
        foreach (var vertex in vertices.EnumerateArray())
        {
            var vertexPath = path + ".vertices[" + edits.Count + "]";
            Shape(vertex, vertexPath, ["index", "expected_position", "position",
                "expected_bulge", "bulge", "expected_start_width", "start_width",
                "expected_end_width", "end_width"]);
            var indexValue = Required(vertex, "index", vertexPath);
            // Only the type, the sign and uniqueness of the index are checked here. No vertex
            // count is available in this method.
            if (indexValue.ValueKind != JsonValueKind.Number ||
                !indexValue.TryGetInt32(out var index) || index < 0 || !seenIndices.Add(index))
                throw Invalid(vertexPath + ".index",
                    "Use distinct nonnegative Int32 indices within the source vertex count.",
                    "INVALID_ARGUMENT");
            var hasBulge = vertex.TryGetProperty("expected_bulge", out var expectedBulgeValue);
            var hasBulgeTarget = vertex.TryGetProperty("bulge", out var bulgeValue);
            // A bulge edit needs both the expected and the target value, so supplying only one is
            // rejected.
            if (hasBulge != hasBulgeTarget)
                throw Invalid(vertexPath, "expected_bulge and bulge must be supplied together.",
                    "INVALID_ARGUMENT");
            // Each width field is optional on its own and stays null when absent. A supplied width
            // must be from 0.001 to 1000000.
            double? Width(string name)
            {
                if (!vertex.TryGetProperty(name, out var value))
                    return null;
                return Number(value, vertexPath + "." + name, 0.001, 1000000);
            }
            var expectedStartWidth = Width("expected_start_width");
            var startWidth = Width("start_width");
            var expectedEndWidth = Width("expected_end_width");
            var endWidth = Width("end_width");
            // Both positions are required on every vertex edit. Bulges and widths stay null when
            // they are not supplied.
            edits.Add(new(index, Point(vertex, "expected_position", vertexPath),
                Point(vertex, "position", vertexPath),
                hasBulge
                    ? Number(expectedBulgeValue, vertexPath + ".expected_bulge",
                        -1000000, 1000000)
                    : null,
                hasBulgeTarget
                    ? Number(bulgeValue, vertexPath + ".bulge",
                        -1000000, 1000000)
                    : null,
                expectedStartWidth, startWidth, expectedEndWidth, endWidth));
        }
        // The workplane is parsed after the vertex loop, so vertex errors report before workplane
        // errors.
        var workplane = item.TryGetProperty("workplane", out var wp)
            ? DrawingWorkplane.Parse(wp) : null;
        return new PolylineVerticesSpec(handles,
            edits.OrderBy(e => e.Index).ToArray(), workplane);
    }

    private static RegionBooleanEditSpec ParseRegionBooleanEdit(
        JsonElement item,
        string path,
        string[] handles)
    {
        if (handles.Length != 1)
            throw Invalid(path + ".handles",
                "Select exactly one existing native target Region.",
                "INVALID_ARGUMENT");
        Shape(item, path, ["operation", "handles", "operator", "tool_handles"]);
        var @operator = Text(item, "operator", path, 16);
        if (@operator is not ("union" or "intersection" or "subtract"))
            throw Invalid(path + ".operator",
                "Expected union, intersection or subtract.", "INVALID_ARGUMENT");
        var tools = Required(item, "tool_handles", path);
        if (tools.ValueKind != JsonValueKind.Array || tools.GetArrayLength() < 1)
            throw Invalid(path + ".tool_handles",
                "Select at least one committed coplanar tool Region.",
                "INVALID_ARGUMENT");
        var parsedTools = new List<string>();
        var seenTools = new HashSet<string>(StringComparer.Ordinal);
        var toolOrdinal = 0;
        foreach (var tool in tools.EnumerateArray())
        {
            // The ordinal increments on every element, so the path names the element's position in
            // the array.
            var toolPath = path + ".tool_handles[" + toolOrdinal++ + "]";
            if (tool.ValueKind != JsonValueKind.String)
                throw Invalid(toolPath, "Expected a native Region handle.",
                    "INVALID_ARGUMENT");
            string raw;
            // A GetString failure becomes a path-specific INVALID_ARGUMENT error instead of
            // escaping as InvalidOperationException.
            try { raw = tool.GetString()!; }
            catch (InvalidOperationException)
            {
                throw Invalid(toolPath, "Expected a valid Unicode handle.",
                    "INVALID_ARGUMENT");
            }
            var normalized = Validation.NormalizeHandle(raw);
            // Duplicates are detected after normalization with ordinal comparison. Two raw
            // spellings that normalize to the same handle count as one repeated tool.
            if (!seenTools.Add(normalized))
                throw Invalid(toolPath, "Tool handles must be distinct.",
                    "INVALID_ARGUMENT");
            // The normalized tool is compared with handles[0] exactly as that handle was passed
            // in.
            if (normalized == handles[0])
                throw Invalid(toolPath,
                    "The target cannot also be its own tool Region.",
                    "INVALID_ARGUMENT");
            parsedTools.Add(normalized);
        }
        return new RegionBooleanEditSpec(handles, @operator, parsedTools.ToArray());
    }

    private static SketchConstraintsEdit ParseSketchConstraints(
        JsonElement item,
        string path,
        string[] handles)
    {
        // Parses the field as a braced GUID ("B" format), whose text is 38 characters: 32 hex
        // digits, 4 hyphens and 2 braces. This matches the Text limit. An empty GUID is rejected,
        // and the ID is returned braced and uppercased.
        static string Identity(JsonElement value, string field, string location)
        {
            if (!Guid.TryParseExact(
                    Text(value, field, location, 38), "B", out var id) ||
                id == Guid.Empty)
                throw Invalid(location + "." + field,
                    "Use an opaque nonempty MCS ID from the current sketch geometry.",
                    "INVALID_ARGUMENT");
            return id.ToString("B").ToUpperInvariant();
        }
        Shape(item, path, [
            "operation", "handles", "sketch_id", "constraints",
            "expected_binding_token", "preserve_motion",
            "require_verified_constraints"]);
        // The handle count error is reported at the item path, not at its handles field.
        if (handles.Length != 1)
            throw Invalid(path, "Choose one native model body.", "INVALID_ARGUMENT");
        var sketchId = Identity(item, "sketch_id", path);
        var values = Required(item, "constraints", path);
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < 1)
            throw Invalid(path, "Use a nonempty array of sketch constraints.",
                "INVALID_ARGUMENT");
        // A binding token is required. It must be a string of exactly 64 hex digits, and it is
        // stored uppercased.
        if (!item.TryGetProperty("expected_binding_token", out var tokenValue) ||
            tokenValue.ValueKind != JsonValueKind.String ||
            tokenValue.GetString() is not { Length: 64 } token ||
            token.Any(static c => !Uri.IsHexDigit(c)))
            throw Invalid(path,
                "Read native_inputs.binding_token from inspect_model_history(sketch_ids).",
                "INVALID_ARGUMENT");

        // The verified-constraints flag is set in the initializer, then a with-expression adds
        // PreserveMotion. When preserve_motion is absent, Read receives null.
        var spec = new SketchConstraintsEdit(handles, sketchId,
            SketchConstraintValidation385.Parse(values, path + ".constraints", true),
            token.ToUpperInvariant()) {
                RequireVerifiedConstraints =
                    SketchMotionInput.RequireProof(item)
            };
        spec = spec with { PreserveMotion = SketchMotionInput.Read(
            item.TryGetProperty("preserve_motion", out var motion) ? motion : null,
            SketchMotionInput.NativeId) };
        return spec;
    }

    private static SolidBooleanEditSpec ParseSolidBooleanEdit(
        JsonElement item, string path, string[] handles)
    {
        if (handles.Length != 1)
            throw Invalid(path + ".handles",
                "Select exactly one direct target solid.", "INVALID_ARGUMENT");
        Shape(item, path, ["operation", "handles", "operator", "tool_handles"]);
        var @operator = Text(item, "operator", path, 16);
        if (@operator is not ("union" or "intersection" or "subtract"))
            throw Invalid(path + ".operator",
                "Expected union, intersection or subtract.", "INVALID_ARGUMENT");
        var value = Required(item, "tool_handles", path);
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < 1)
            throw Invalid(path + ".tool_handles",
                "Select at least one committed tool solid.", "INVALID_ARGUMENT");
        // Select is lazy; ToArray forces it, so a non-string element throws here. The error path
        // names the whole tool_handles array rather than one element.
        var tools = value.EnumerateArray().Select(area =>
        {
            if (area.ValueKind != JsonValueKind.String)
                throw Invalid(path + ".tool_handles",
                    "Expected native tool handles.", "INVALID_ARGUMENT");
            return Validation.NormalizeHandle(area.GetString());
        }).ToArray();
        // Duplicates are found by comparing the distinct ordinal count with the array length after
        // normalization. For example, three handles that reduce to two distinct ones fail.
        if (tools.Distinct(StringComparer.Ordinal).Count() != tools.Length)
            throw Invalid(path + ".tool_handles",
                "Tool handles must be distinct.", "INVALID_ARGUMENT");
        if (tools.Contains(handles[0], StringComparer.Ordinal))
            throw Invalid(path + ".tool_handles",
                "The target cannot also be its own tool solid.", "INVALID_ARGUMENT");
        return new SolidBooleanEditSpec(handles, @operator, tools);
    }

    private static TransformSolidSpec ParseSolidEdit(
        JsonElement item,
        string path,
        string[] handles)
    {
        // Euclidean length, used to limit translation distance and to reject zero directions.
        static double Length(Point3 p) => Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
        Shape(item, path, ["operation", "handles", "transform"]);
        var value = Required(item, "transform", path);
        // Like the point cloud version, this captures path and runs after ".transform" is
        // appended. Here the range is ±1000000 and shape errors use INVALID_GEOMETRY.
        Point3 Triple(string field)
        {
            var v = Required(value, field, path);
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 3)
                throw Invalid(path + "." + field, "Expected WCS XYZ triple.",
                    "INVALID_GEOMETRY");
            return new(
                Number(v[0], path + "." + field, -1000000, 1000000),
                Number(v[1], path + "." + field, -1000000, 1000000),
                Number(v[2], path + "." + field, -1000000, 1000000));
        }
        path += ".transform";
        // The object check comes before reading kind, so a non-object transform gets a direct
        // error.
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid(path, "Expected transform object.", "INVALID_ARGUMENT");
        var kind = Text(value, "kind", path, 16);
        SolidEditTransform transform;
        if (kind == "translation")
        {
            Shape(value, path, ["kind", "displacement"]);
            var displacement = Triple("displacement");
            // Each component may reach 1000000, but the vector length may not. For example,
            // (1000000, 1000000, 0) has length about 1414214 and is rejected.
            if (Length(displacement) > 1000000)
                throw Invalid(path, "Translation exceeds 1000000 mm.",
                    "INVALID_GEOMETRY");
            transform = new(kind, displacement, null, null, 0, 1);
        }
        else if (kind == "scale")
        {
            Shape(value, path, ["kind", "center", "factor"]);
            // Scale stores the center in the origin slot and the factor, from 0.000001 to 1000000,
            // in the last slot. No displacement, direction or angle is used.
            transform = new(kind, null, Triple("center"), null, 0,
                Number(Required(value, "factor", path), path + ".factor",
                    0.000001, 1000000));
        }
        else if (kind is "rotation" or "mirror")
        {
            // Rotation and mirror share one path. Only the field names, the extra angle for
            // rotation and the stored angle differ, so a mirror always stores angle 0.
            var originField = kind == "rotation" ? "axis_origin" : "plane_origin";
            var directionField = kind == "rotation" ? "axis_direction" : "plane_normal";
            if (kind == "rotation")
                Shape(value, path, ["kind", originField, directionField, "angle"]);
            else Shape(value, path, ["kind", originField, directionField]);
            // The direction is checked for a nonzero length before the origin is parsed, so a zero
            // axis or normal reports first.
            var direction = Triple(directionField);
            if (Length(direction) < 1e-9)
                throw Invalid(path + "." + directionField,
                    "Direction must be nonzero.", "INVALID_GEOMETRY");
            transform = new(kind, null, Triple(originField), direction,
                kind == "rotation"
                    ? Number(Required(value, "angle", path), path + ".angle",
                        -2 * Math.PI, 2 * Math.PI)
                    : 0,
                1);
        }
        else throw Invalid(path + ".kind",
            "Use translation, rotation, mirror or positive uniform scale.",
            "INVALID_ARGUMENT");
        // Every branch either assigns transform or throws, so transform is always set here. Every
        // kind but scale stores factor 1.
        return new(handles, transform);
    }
}
