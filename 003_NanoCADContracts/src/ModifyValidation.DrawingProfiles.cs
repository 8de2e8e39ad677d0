/*
 * Validates JSON edit items for drawing-profile, drawing-variable, solid-drill and hatch
 * operations and turns each into a typed spec, throwing Invalid with a JSON path and an error code
 * on the first rule it breaks. ParseDrawingProfileCore dispatches on the action string to removal,
 * variable, revolve, extrude, dimension or relation-adding branches, handing variable actions to
 * ParseDrawingVariable and relation lists to ParseDrawingRelations. Each branch gives Shape the
 * field list that action accepts, then reads values through shared helpers such as Text, Number,
 * Required, BracedNativeId, NativeNumber, Selector and NativeEnum. Native IDs that are parsed as
 * GUIDs are re-emitted as upper-case braced GUIDs, so later comparisons see one spelling. The
 * drill and both hatch parsers each demand exactly one handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
    /// <summary>
    /// Every branch returns the same 17-argument DrawingProfileEdit, filling only the slots its
    /// action uses and passing null in the rest, so argument position decides meaning.
    /// </summary>
    private static DrawingProfileEdit ParseDrawingProfileCore(JsonElement item, string path,
        string[] handles, string action)
    {
        // Errors from Id report the item path, not the array element, so a bad entry in
        // constraint_ids is reported against the whole item.
        string Id(JsonElement value) => BracedNativeId.Parse(value, path);
        double NativeValue(string field) => NativeNumber(item, field, path);
        if (action is "remove_drawing_constraints" or "remove_drawing_variable")
        {
            // remove_drawing_variable is handled here, before the DrawingVariablePlanning check,
            // so that check never sees this action.
            if (action == "remove_drawing_variable")
            {
                Shape(item, path, ["operation", "handles", "variable_id",
                    "expected_name", "expected_expression", "expected_value"]);
                // The expected name, expression and value are carried into the edit beside the
                // variable ID; the value must lie within ±1e12.
                var variableId = Id(Required(item, "variable_id", path));
                var expectedName = Text(item, "expected_name", path, 128);
                var expression = Text(item, "expected_expression", path, 8192);
                return new(action, handles, null, null, expression,
                    Number(Required(item, "expected_value", path), path + ".expected_value",
                        -1e12, 1e12), null, null, null, null, variableId, expectedName,
                    null, null, null, null, null);
            }
            Shape(item, path, ["operation", "handles", "constraint_ids"]);
            var selected = Required(item, "constraint_ids", path);
            // A non-array or an empty array is rejected, so a removal always names at least one
            // constraint.
            if (selected.ValueKind != JsonValueKind.Array || selected.GetArrayLength() < 1)
                throw Invalid(path, "Use at least one selected constraint ID.", "INVALID_ARGUMENT");
            var ids = selected.EnumerateArray().Select(Id).ToArray();
            // Id already returns upper-case text, so two spellings of one GUID such as {ab…} and
            // {AB…} count as a duplicate here.
            if (ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Length)
                throw Invalid(path, "Duplicate constraint ID.", "INVALID_ARGUMENT");
            return new(action, handles, null, null, null, null, null, null, null, null, null, null,
                null, null, ids, null, null);
        }
        if (DrawingVariablePlanning.IsAction(action))
            return ParseDrawingVariable(item, path, handles, action);
        if (action == "revolve_drawing_profile")
        {
            Shape(item, path, ["operation", "handles", "axis_handle", "name", "angle_degrees"]);
            // The axis handle is normalised before the case-insensitive check, so it cannot also
            // appear among the profile sources under a different case.
            var axisHandle = Validation.NormalizeHandle(Text(item, "axis_handle", path, 16));
            if (handles.Contains(axisHandle, StringComparer.OrdinalIgnoreCase))
                throw Invalid(path, "The axis Line handle must be separate from the selected profile sources.",
                    "INVALID_ARGUMENT");
            var name = Text(item, "name", path, 128);
            // angle_degrees is optional: when absent the slot is null, when present it must lie
            // between 0.1 and 360.
            return new(action, handles, null, null, null, null, null, null, null, name, null, null,
                null, axisHandle, null,
                item.TryGetProperty("angle_degrees", out var a)
                    ? Number(a, path + ".angle_degrees", 0.1, 360) : null, null);
        }
        if (action == "extrude_drawing_profile")
        {
            Shape(item, path, ["operation", "handles", "distance", "direction", "name"]);
            // The length cap of 8 fits both accepted words exactly; any other text, including
            // other casing, is rejected.
            var direction = Text(item, "direction", path, 8);
            if (direction is not ("positive" or "negative"))
                throw Invalid(path, "Direction is positive or negative relative to the selected workplane normal.",
                    "INVALID_ARGUMENT");
            return new(action, handles, null, null, null, null, null, NativeValue("distance"),
                direction, Text(item, "name", path, 128), null, null, null, null, null, null, null);
        }
        if (action == "set_drawing_dimension")
        {
            Shape(item, path, ["operation", "handles", "constraint_id", "expected_expression",
                "expected_value", "value"]);
            // The constraint ID must parse in braced "B" form and be non-empty, and is stored
            // upper-case; e.g. "{0000…0001}" passes, the empty GUID fails.
            if (!Guid.TryParseExact(Text(item, "constraint_id", path, 38), "B", out var id) ||
                id == Guid.Empty)
                throw Invalid(path, "Use a current opaque constraint ID.", "INVALID_ARGUMENT");
            return new(action, handles, null, id.ToString("B").ToUpperInvariant(),
                Text(item, "expected_expression", path, 8192),
                NativeValue("expected_value"),
                NativeValue("value"), null, null, null, null, null, null, null, null, null, null);
        }
        // Any action not matched above is treated as adding drawing relations; the motion flags
        // are set through init properties from SketchMotionInput.
        Shape(item, path, ["operation", "handles", "constraints", "preserve_motion", "require_verified_constraints"]);
        var relations = Required(item, "constraints", path);
        return new(action, handles, ParseDrawingRelations(relations,
                path + ".constraints", handles), null, null, null, null, null, null, null, null,
            null, null, null, null, null, null)
        {
            RequireVerifiedConstraints = SketchMotionInput.RequireProof(item),
            PreserveMotion = SketchMotionInput.Drawing(item.TryGetProperty("preserve_motion", out var m)
                ? m : (JsonElement?)null, handles)
        };
    }

    /// <summary>
    /// Returns one SketchConstraintSpec per array entry, in input order, or throws on the first
    /// invalid or duplicate entry.
    /// </summary>
    internal static SketchConstraintSpec[] ParseDrawingRelations(JsonElement array,
        string path, string[] handles)
    {
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < 1)
            throw Invalid(path, "Use at least one drawing constraint.", "INVALID_ARGUMENT");
        // Source membership is checked case-insensitively against this edit's handles, but the
        // returned source keeps the caller's spelling.
        var selected = handles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<SketchConstraintSpec>();
        // Keys in seen are compared ordinally, so the key built below must already be in a
        // canonical form.
        var seen = new HashSet<string>();
        foreach (var entry in array.EnumerateArray())
        {
            // result.Count equals the entry's position, because every earlier entry was either
            // added or threw.
            var p = path + "[" + result.Count + "]";
            Shape(entry, p, ["kind", "first", "second", "third", "first_point",
                "second_point", "value", "first_segment_index", "second_segment_index",
                "third_segment_index"]);
            var kind = Text(entry, "kind", p, 24);
            string Source(string name)
            {
                // Source text is capped at the braced-ID length of 38 characters but is not parsed
                // as a GUID.
                var source = Text(entry, name, p, BracedNativeId.Length);
                if (!selected.Contains(source))
                    throw Invalid(p + "." + name, "Every relation source must be in this edit's handles.",
                        "INVALID_ARGUMENT");
                return source;
            }
            var first = Source("first");
            string? second = null;
            string? third = null;
            string? firstPoint = null;
            string? secondPoint = null;
            double? value = null;
            // All three selectors are read for every kind; later checks reject selectors that have
            // no matching source.
            var first_selector = Selector("first_segment_index", entry, p);
            var second_selector = Selector("second_segment_index", entry, p);
            var third_selector = Selector("third_segment_index", entry, p);
            // Kinds fall into overlapping groups: distance_x, distance_y, distance and angle are
            // both pair and dimension; radius, diameter and length are dimension only; horizontal,
            // vertical, fix and fix_point take one source and no value.
            var sourceMetric = kind is "distance_x" or "distance_y";
            var pair = sourceMetric || kind is "parallel" or "perpendicular" or "tangent" or "concentric" or "equal"
                or "symmetric" or "coincident" or "collinear" or "angle" or "smooth" or "distance";
            var dimension = sourceMetric || kind is "radius" or "diameter" or "length" or "distance" or "angle";
            if (!pair && !dimension && kind is not ("horizontal" or "vertical" or "fix" or "fix_point"))
                throw Invalid(p, "Unsupported drawing constraint kind.", "INVALID_ARGUMENT");
            if (pair)
            {
                second = Source("second");
                // A pair may reuse one source when the segment selectors differ, e.g. two segments
                // of one Polyline; distance_x and distance_y skip this check and are checked by
                // point below.
                if (first == second &&
                    first_selector == second_selector && !sourceMetric)
                    throw Invalid(p, "Pair relations need distinct source curves or Polyline segments.",
                        "INVALID_ARGUMENT");
            }
            else if (entry.TryGetProperty("second", out _))
                throw Invalid(p, "Unexpected second source.", "INVALID_ARGUMENT");
            if (kind == "symmetric")
            {
                third = Source("third");
                // Because && binds tighter than ||, the axis is rejected if it matches either the
                // first or the second source together with its selector.
                if (third == first && third_selector == first_selector ||
                    third == second && third_selector == second_selector)
                    throw Invalid(p, "Symmetry needs a separate Line curve or segment axis.",
                        "INVALID_ARGUMENT");
            }
            else if (entry.TryGetProperty("third", out _))
                throw Invalid(p, "Unexpected third source.", "INVALID_ARGUMENT");
            // A second or third selector is only meaningful when the matching source was read for
            // this kind.
            if (second_selector is not null && second is null ||
                third_selector is not null && third is null)
                throw Invalid(p, "A segment selector requires its corresponding source.",
                    "INVALID_ARGUMENT");
            if (kind == "fix" && first_selector is not null)
                throw Invalid(p, "fix anchors the complete source; use fix_point for a selected Polyline segment endpoint.", "INVALID_ARGUMENT");
            // first_point is required for distance_x, distance_y, coincident, smooth, distance and
            // fix_point; any other kind must omit it.
            if (sourceMetric || kind is "coincident" or "smooth" or "distance" or "fix_point") firstPoint = NativeEnum(entry, "first_point", ["start", "end", "center", "midpoint"], p);
            else if (entry.TryGetProperty("first_point", out _)) throw Invalid(p, "Unexpected first point.", "INVALID_ARGUMENT");
            // second_point uses the same set minus fix_point, which addresses a single point.
            if (sourceMetric || kind is "coincident" or "smooth" or "distance") secondPoint = NativeEnum(entry, "second_point", ["start", "end", "center", "midpoint"], p);
            else if (entry.TryGetProperty("second_point", out _)) throw Invalid(p, "Unexpected second point.", "INVALID_ARGUMENT");
            if (kind == "smooth" && (firstPoint is not ("start" or "end") || secondPoint is not ("start" or "end")))
                throw Invalid(p, "Smooth currently selects actual open-curve endpoints, using start/end on both sources.", "INVALID_ARGUMENT");
            // With the same source, selector and point on both sides, a coordinate dimension would
            // measure one point against itself, e.g. distance_x from A end to A end.
            if (sourceMetric && first == second && first_selector == second_selector &&
                firstPoint == secondPoint)
                throw Invalid(p, "Coordinate dimensions need two distinct points.",
                    "INVALID_ARGUMENT");
            // Angles must lie between 0.1 and 179.9 degrees; every other dimension between 1e-3
            // and 1e6.
            if (dimension)
                value = Number(Required(entry, "value", p), p + ".value", kind == "angle" ? 0.1 : 1e-3,
                    kind == "angle" ? 179.9 : 1e6);
            else if (entry.TryGetProperty("value", out _))
                throw Invalid(p, "Geometric relation has no numeric value.", "INVALID_ARGUMENT");
            // Null parts concatenate as empty text, so a single-source kind's other side becomes
            // "::".
            var endpoint = first + ":" + first_selector + ":" + firstPoint;
            var other = second + ":" + second_selector + ":" + secondPoint;
            // Ordering the two sides ordinally makes swapped pairs equal: parallel A/B and
            // parallel B/A both give "parallel|A::|B::|:" and the second is rejected.
            if (pair && StringComparer.Ordinal.Compare(endpoint, other) > 0)
                (endpoint, other) = (other, endpoint);
            // The third source and selector only differ from ":" for symmetric, so the axis takes
            // part in the key only there.
            if (!seen.Add(kind + "|" + endpoint + "|" + other + "|" + third + ":" + third_selector))
                throw Invalid(p, "Duplicate relation.", "INVALID_ARGUMENT");
            result.Add(new(kind, first, second, firstPoint, secondPoint, value, third,
                first_selector, second_selector, third_selector));
        }
        return [.. result];
    }

    /// <summary>
    /// create_drawing_variable needs no existing variable; name_drawing_parameter and the remaining
    /// expression update both need a current variable ID.
    /// </summary>
    private static DrawingProfileEdit ParseDrawingVariable(JsonElement item, string path,
        string[] handles, string action)
    {
        string Name(string field)
        {
            // A name is at most 64 characters and must be accepted by ModelArithmetic as exactly
            // one identifier, so expressions like "a+b" are refused.
            var value = Text(item, field, path, 64);
            if (!ModelArithmetic.Parse(value).IsExactIdentifier(value))
                throw Invalid(path, "Use an exact arithmetic identifier.", "INVALID_ARGUMENT");
            return value;
        }
        double Scalar(string field) => Number(Required(item, field, path), path + "." + field,
            -1e12, 1e12);
        if (action == "create_drawing_variable")
        {
            Shape(item, path, ["operation", "handles", "name", "value"]);
            var name = Name("name");
            return new(action, handles, null, null, null, null, Scalar("value"), null, null, name,
                null, null, null, null, null, null, null);
        }
        // The ID check sits after the create branch because creation has no ID to check.
        if (!Guid.TryParseExact(Text(item, "variable_id", path, 38), "B", out var guid) ||
            guid == Guid.Empty)
            throw Invalid(path, "Use a current native variable ID from inspect_constraints(include_variables=true).",
                "INVALID_ARGUMENT");
        if (action == "name_drawing_parameter")
        {
            Shape(item, path, ["operation", "handles", "variable_id", "expected_name", "name"]);
            var oldName = Text(item, "expected_name", path, 128);
            var newName = Name("name");
            // Comparing without case rejects both an unchanged name and a case-only rename such as
            // width to Width.
            if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
                throw Invalid(path, "Use a different name; case-only rename is unsupported.",
                    "INVALID_ARGUMENT");
            return new(action, handles, null, null, null, null, null, null, null, newName,
                guid.ToString("B").ToUpperInvariant(), oldName, null, null, null, null, null);
        }
        // Any variable action reaching this point, other than create and rename, is handled as an
        // expression update.
        Shape(item, path, ["operation", "handles", "variable_id", "expected_expression",
            "expected_value", "expression"]);
        var expression = Text(item, "expression", path, 1024);
        // The parsed result is not kept; the call runs the new expression through ModelArithmetic
        // before the edit is built.
        ModelArithmetic.Parse(expression);
        return new(action, handles, null, null, Text(item, "expected_expression", path, 8192),
            Scalar("expected_value"), null, null, null, null, guid.ToString("B").ToUpperInvariant(),
            null, expression, null, null, null, null);
    }

    /// <summary>
    /// Direction is only checked to be nonzero and is passed on unnormalised; each coordinate must
    /// lie within ±1e6.
    /// </summary>
    private static SolidDrillEditSpec ParseSolidDrill(JsonElement item, string path,
        string[] handles)
    {
        Point3 Triple(string name)
        {
            var array = Required(item, name, path);
            if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() != 3)
                throw Invalid(path + "." + name, "Expected WCS XYZ triple.", "INVALID_GEOMETRY");
            return new(Number(array[0], path + "." + name + "[0]", -1e6, 1e6),
                Number(array[1], path + "." + name + "[1]", -1e6, 1e6),
                Number(array[2], path + "." + name + "[2]", -1e6, 1e6));
        }
        // The handle count is checked before Shape, so a multi-handle item reports the handle
        // error first.
        if (handles.Length != 1)
            throw Invalid(path + ".handles", "Drill exactly one direct solid per operation.",
                "INVALID_ARGUMENT");
        Shape(item, path, ["operation", "handles", "start", "direction", "radius", "depth"]);
        var start = Triple("start");
        var direction = Triple("direction");
        var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        // Length is the Euclidean norm; e.g. direction (0, 0, 1e-10) has length 1e-10, below 1e-9,
        // and is rejected.
        if (length < 1e-9) throw Invalid(path + ".direction", "Drill direction must be nonzero.", "INVALID_GEOMETRY");
        return new(handles, start, direction, Number(Required(item, "radius", path), path + ".radius", 1e-3, 1e6),
            Number(Required(item, "depth", path), path + ".depth", 1e-3, 1e6));
    }

    private static SetHatchPatternSpec ParseHatchPattern(JsonElement item, string path, string[] handles)
    {
        // Angles must lie in [0, 2π) radians and scales in [0.01, 100].
        static double Read(JsonElement root, string name, bool angle, string p)
        {
            var value = Required(root, name, p);
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) ||
                !double.IsFinite(number) || (angle ? number < 0 || number >= Math.PI * 2 : number < .01 || number > 100))
                throw Invalid(p + "." + name, "Angle must be0..2pi exclusive; scale0.01..100.", "INVALID_GEOMETRY");
            // Returning 0 for a zero value turns -0.0, which passes the angle range check, into
            // +0.0.
            return number == 0 ? 0 : number;
        }
        Shape(item, path, ["operation", "handles", "expected_angle", "expected_scale", "angle", "scale"]);
        if (handles.Length != 1) throw Invalid(path, "Exactly one native ANSI31 Hatch handle required.", "INVALID_ARGUMENT");
        // The expected and new values are read the same way, so both pairs share one set of
        // ranges.
        return new(handles, Read(item, "expected_angle", true, path), Read(item, "expected_scale", false, path), Read(item, "angle", true, path), Read(item, "scale", false, path));
    }

    private static SetHatchPropertiesSpec ParseHatchProperties(JsonElement item, string path, string[] handles)
    {
        Shape(item, path, ["operation", "handles", "hatch_token", "properties"]);
        if (handles.Length != 1) throw Invalid(path + ".handles", "Address one exact native Hatch per operation.", "INVALID_ARGUMENT");
        var token = Text(item, "hatch_token", path, 64);
        // The token must be exactly 64 hex digits; it is stored upper-case, so lower- and
        // upper-case digests compare equal afterwards.
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Invalid(path + ".hatch_token", "Use the fresh SHA256 hatch_token from inspect_objects geometry.editing.", "INVALID_ARGUMENT");
        static double Finite(JsonElement value, string name)
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number)) throw Invalid(name, "Expected a finite native property value.", "INVALID_GEOMETRY");
            return number == 0 ? 0 : number;
        }
        var properties = Required(item, "properties", path);
        var prop = path + ".properties";
        Shape(properties, prop, ["pattern_name", "pattern_angle", "pattern_scale", "pattern_space", "origin_ocs", "hatch_style", "pattern_double"]);
        // An empty properties object is rejected, so every accepted edit changes at least one
        // property.
        if (!properties.EnumerateObject().Any()) throw Invalid(prop, "At least one hatch property is required.", "INVALID_ARGUMENT");
        var name = properties.TryGetProperty("pattern_name", out var n) ? Text(properties, "pattern_name", prop, 255) : null;
        // A pattern name with surrounding whitespace or any of \ / : | is refused.
        if (name is not null && (name.Trim() != name || name.IndexOfAny(['\\', '/', ':', '|']) >= 0))
            throw Invalid(prop + ".pattern_name", "Use an installed predefined pattern name (or SOLID), not a file/path or external-qualified name.", "INVALID_ARGUMENT");
        // This local Number hides the class-level Number helper inside this method and yields null
        // when the property is absent.
        double? Number(string propertyName) => properties.TryGetProperty(propertyName, out var value) ? Finite(value, prop + "." + propertyName) : null;
        var angle = Number("pattern_angle"); var scale = Number("pattern_scale"); var space = Number("pattern_space");
        // An absent angle is null, and the pattern match fails for null, so only a present value
        // outside [0, 2π) throws.
        if (angle is < 0 or >= Math.PI * 2) throw Invalid(prop + ".pattern_angle", "Use OCS radians in [0,2pi).", "INVALID_ARGUMENT");
        // Lifted comparison with null yields false, so an absent scale or spacing passes and only
        // a present value of zero or below throws.
        if (scale <= 0) throw Invalid(prop + ".pattern_scale", "Native pattern scale must be positive.", "INVALID_ARGUMENT");
        if (space <= 0) throw Invalid(prop + ".pattern_space", "Native user-defined pattern spacing must be positive.", "INVALID_ARGUMENT");
        Point2? origin = null;
        if (properties.TryGetProperty("origin_ocs", out var o))
        {
            // The origin must be a two-element array of finite numbers; no range is applied.
            if (o.ValueKind != JsonValueKind.Array || o.GetArrayLength() != 2) throw Invalid(prop + ".origin_ocs", "Use a native hatch-plane OCS XY pair.", "INVALID_ARGUMENT");
            origin = new(Finite(o[0], prop + ".origin_ocs[0]"), Finite(o[1], prop + ".origin_ocs[1]"));
        }
        var style = properties.TryGetProperty("hatch_style", out var s) ? Text(properties, "hatch_style", prop, 16) : null;
        // An absent style stays null; a present one must be normal, outer or ignore, matched
        // case-sensitively.
        if (style is not null and not ("normal" or "outer" or "ignore")) throw Invalid(prop + ".hatch_style", "Use normal, outer or ignore native island handling.", "INVALID_ARGUMENT");
        bool? doublePattern = null;
        if (properties.TryGetProperty("pattern_double", out var d))
        {
            if (d.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid(prop + ".pattern_double", "Expected Boolean.", "INVALID_ARGUMENT");
            doublePattern = d.GetBoolean();
        }
        return new(handles, token.ToUpperInvariant(), new(name, angle, scale, space, origin, style, doublePattern));
    }

    /// <summary>Native IDs are braced GUIDs, 38 characters long.</summary>
    private static class BracedNativeId
    {
        /// <summary>
        /// Also serves as the text cap when relation sources are read.
        /// </summary>
        internal const int Length = 38;

        /// <summary>Reads a string element as a nonempty braced GUID, returned upper-case.</summary>
        internal static string Parse(JsonElement value, string path) =>
            value.ValueKind == JsonValueKind.String && value.GetString() is { Length: Length } text &&
            Guid.TryParseExact(text, "B", out var id) && id != Guid.Empty
                ? id.ToString("B").ToUpperInvariant()
                : throw Invalid(path, "Use a current exact nonempty native ID.", "INVALID_ARGUMENT");
    }

    /// <summary>A required finite native value within +/-1e12.</summary>
    private static double NativeNumber(JsonElement item, string field, string path) =>
        Number(Required(item, field, path), path + "." + field, -1e12, 1e12);

    /// <summary>An optional segment index: null when absent, otherwise a nonnegative Int32.</summary>
    private static int? Selector(string field, JsonElement entry, string path)
    {
        // Fractional or out-of-range numbers such as 1.5 fail TryGetInt32 and are rejected like
        // negative ones.
        if (!entry.TryGetProperty(field, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var index) || index < 0)
            throw Invalid(path + "." + field, "Use a nonnegative Polyline segment index.", "INVALID_ARGUMENT");
        return index;
    }

    /// <summary>A required string that must be one of choices, compared ordinally.</summary>
    private static string NativeEnum(JsonElement entry, string field, string[] choices, string path)
    {
        // Matching is ordinal, so "Start" is rejected where "start" is accepted.
        var value = Text(entry, field, path, 32);
        if (!choices.Contains(value, StringComparer.Ordinal))
            throw Invalid(path + "." + field, "Use one of: " + string.Join(", ", choices) + ".", "INVALID_ARGUMENT");
        return value;
    }
}
