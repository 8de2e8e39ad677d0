/*
 * Checks the JSON argument objects for model-editing requests and turns them into typed edit
 * specs, throwing a path-tagged DomainException or input error at the first rule broken. Each
 * Parse method first calls Shape to reject unknown or repeated fields, then reads fields through
 * Required, Text and Number, and checks the rules that link fields together. History and feature
 * IDs must be braced GUIDs that are not empty, and each is stored in uppercase "B" form. Sketch
 * edits hand each geometry object to SketchGeometry, which checks it and returns a clone that the
 * sketch edit keeps.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static partial class ModifyValidation
{
private static ModelPatternElementSpec ParseModelPatternElement(JsonElement item, string path, string[] handles)
{
    // Text caps the string at 38 characters, the exact length of a braced "B" GUID, so a
    // well-formed ID such as "{0a1b…}" passes and comes back as "{0A1B…}".
    string Id(string field)
    {
        if (!Guid.TryParseExact(Text(item, field, path, 38), "B", out var id) || id == Guid.Empty) throw Invalid(path + "." + field, "Use an exact current native history ID.");
        return id.ToString("B").ToUpperInvariant();
    }
    // Count requires at least 1 and Index requires at least 0; a JSON number with a fraction or
    // beyond Int32 fails TryGetInt32 and gives the same error.
    int Count(string field) { var value = Required(item, field, path); if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var count) || count < 1) throw Invalid(path + "." + field, "Use a positive native Int32 count."); return count; }
    int Index(string field) { var value = Required(item, field, path); if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var index) || index < 0) throw Invalid(path + "." + field, "Use a nonnegative native Int32 index."); return index; }
    bool Flag(string field) { var value = Required(item, field, path); if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw Invalid(path + "." + field, "Expected boolean."); return value.GetBoolean(); }
    // Shape runs before any field is read, so an unknown field is reported ahead of any missing or
    // malformed one.
    Shape(item, path, "operation", "handles", "expected_last_item_id", "feature_id", "expected_source_feature_id", "expected_count_x", "expected_count_y", "expected_step_x", "expected_step_y", "index_x", "index_y", "expected_suppressed", "suppressed");
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select exactly one native model body.");
    var expectedLast = Id("expected_last_item_id");
    var feature = Id("feature_id");
    var sourceFeature = Id("expected_source_feature_id");
    // IDs are compared after uppercasing, so the same GUID written with different letter case is
    // still treated as the same feature.
    if (sourceFeature == feature) throw Invalid(path, "Use the pattern and its distinct source feature.");
    var countX = Count("expected_count_x"); var countY = Count("expected_count_y");
    // With double.MinValue and double.MaxValue as bounds, Number only enforces that the step is
    // finite, so zero and negative steps are accepted.
    var stepX = Number(Required(item, "expected_step_x", path), path + ".expected_step_x", double.MinValue, double.MaxValue);
    var stepY = Number(Required(item, "expected_step_y", path), path + ".expected_step_y", double.MinValue, double.MaxValue);
    var indexX = Index("index_x"); var indexY = Index("index_y");
    // The index must lie inside the grid and must not be the origin cell (0,0). For counts 3×2,
    // (2,1) passes, while (3,0) and (0,0) are rejected.
    if (indexX >= countX || indexY >= countY || (indexX == 0 && indexY == 0)) throw Invalid(path, "Select one non-origin array position inside the current pattern.");
    var expectedSuppressed = Flag("expected_suppressed"); var suppressed = Flag("suppressed");
    if (expectedSuppressed == suppressed) throw Invalid(path, "The requested element state must change.");
    return new ModelPatternElementSpec(handles, expectedLast, feature, sourceFeature, countX, countY, stepX, stepY, indexX, indexY, expectedSuppressed, suppressed);
}

private static ModelPlacementEdit ParseModelPlacement(JsonElement item, string path, string[] handles, string operation)
{
    // Read builds one placement. "move" keeps only a displacement and a null center; "rotate"
    // stores angles_degrees in the first slot and the center in the second.
    static ModelPlacement Read(JsonElement value, string at)
    {
        static Point3 P(JsonElement v, string name, string p, double limit)
        {
            var q = Required(v, name, p);
            if (q.ValueKind != JsonValueKind.Array || q.GetArrayLength() != 3) throw Invalid(p + "." + name, "Expected an XYZ triple.");
            // Each coordinate is checked against ±limit under the parent path: ±1e6 for
            // displacements and centers, ±360 for rotation angles.
            return new Point3(Number(q[0], p, -limit, limit), Number(q[1], p, -limit, limit), Number(q[2], p, -limit, limit));
        }
        var kind = Text(value, "kind", at, 16);
        if (kind == "move") { Shape(value, at, "kind", "displacement"); return new ModelPlacement(kind, P(value, "displacement", at, 1e6), null); }
        if (kind == "rotate") { Shape(value, at, "kind", "center", "angles_degrees"); return new ModelPlacement(kind, P(value, "angles_degrees", at, 360), P(value, "center", at, 1e6)); }
        throw Invalid(at, "Use move or rotate; no scaling, reflection or copy.");
    }
    // Only set_model_placement allows and requires expected_placement; for any other operation the
    // field is rejected by Shape and expected stays null.
    var resultOnly = operation == "set_model_placement";
    Shape(item, path, resultOnly ? ["operation", "handles", "expected_last_item_id", "placement", "expected_placement"] : ["operation", "handles", "expected_last_item_id", "placement"]);
    if (handles.Length != 1) throw Invalid(path, "Place one native model per request.");
    if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var expectedLast) || expectedLast == Guid.Empty) throw Invalid(path, "Read a nonempty current last_item_id from inspect_model_history.");
    var final = Read(Required(item, "placement", path), path + ".placement");
    var expected = resultOnly ? Read(Required(item, "expected_placement", path), path + ".expected_placement") : null;
    // Only the kind and the center must match; the displacement or angles may differ. For two
    // moves both centers are null.
    if (expected is not null && (expected.Kind != final.Kind || expected.Center != final.Center)) throw Invalid(path, "Edit the same final placement kind and retain its rotation center. Append another placement to rotate around a new center.");
    return new ModelPlacementEdit(operation, handles, expectedLast.ToString("B").ToUpperInvariant(), final, expected);
}

/// <summary>
/// Accepts exactly the operation, handles and expected_last_item_id fields and returns the handles
/// with the normalized ID.
/// </summary>
private static ModelRebuildSpec419 ParseModelRebuild419(JsonElement item, string path, string[] handles)
{
    Shape(item, path, "operation", "handles", "expected_last_item_id");
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select one current native part representation.");
    if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var last) || last == Guid.Empty) throw Invalid(path + ".expected_last_item_id", "Read the exact current last_item_id from inspect_model_history.");
    return new ModelRebuildSpec419(handles, last.ToString("B").ToUpperInvariant());
}

private static ModelRevolutionEdit ParseModelRevolution(JsonElement item, string path, string[] handles)
{
// Number first limits the angle to [0, 360]. The second test then rejects zero and any tiny
// positive value whose conversion to radians underflows to zero.
double Angle(string key)
{
var angle = Number(Required(item, key, path), path + "." + key, 0d, 360d);
if (angle <= 0d || angle * Math.PI / 180d <= 0d) throw Invalid(path + "." + key, "Use a positive angle representable in native radians, at most360 degrees.");
return angle;
}
Shape(item, path, "operation", "handles", "expected_last_item_id", "expected_angle_degrees", "angle_degrees");
if (handles.Length != 1) throw Invalid(path, "Choose one native body.");
if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var last) || last == Guid.Empty) throw Invalid(path, "Read a current braced last_item_id.");
// Arguments are evaluated left to right, so an invalid expected_angle_degrees is reported before
// angle_degrees. The two angles are not compared with each other.
return new ModelRevolutionEdit(handles, last.ToString("B").ToUpperInvariant(), Angle("expected_angle_degrees"), Angle("angle_degrees"));
}

private static ModelShellSpec ParseModelShell(JsonElement item, string path, string[] handles)
{
    Shape(item, path, "operation", "handles", "expected_last_item_id", "face_token", "open_face_id", "open_face_ids", "thickness");
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select exactly one native model body.");
    if (!Guid.TryParseExact(Text(item, "expected_last_item_id", path, 38), "B", out var last) || last == Guid.Empty) throw Invalid(path + ".expected_last_item_id", "Use the current terminal history ID.");
    var token = Text(item, "face_token", path, 64);
    // Text already caps the token at 64, so this check makes it exactly 64 hex digits; it is
    // stored in uppercase.
    if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Invalid(path + ".face_token", "Use the exact current native face token.");
    var hasSingle = item.TryGetProperty("open_face_id", out _);
    var hasMany = item.TryGetProperty("open_face_ids", out var many);
    // Shape allows both fields, so this is where the choice is enforced: both present or both
    // absent gives the same error.
    if (hasSingle == hasMany) throw Invalid(path, "Supply exactly one of open_face_id or open_face_ids.");
    // A single open_face_id keeps its text exactly as read. Array entries must be non-blank
    // strings of at most 128 characters and are trimmed. A non-array or empty array reaches the
    // throw expression.
    string[] openings = hasSingle
        ? [Text(item, "open_face_id", path, 128)]
        : many.ValueKind == JsonValueKind.Array && many.GetArrayLength() > 0
            ? many.EnumerateArray().Select((face, index) =>
            {
                var value = face.ValueKind == JsonValueKind.String ? face.GetString() : null;
                if (string.IsNullOrWhiteSpace(value) || value.Length > 128) throw Invalid(path + ".open_face_ids[" + index + "]", "Use a current native model_face_id.");
                return value.Trim();
            }).ToArray()
            : throw Invalid(path + ".open_face_ids", "Select a nonempty set of actual native opening face IDs.");
    // Duplicates are found after trimming and without regard to case, so " F1" and "f1" collide.
    if (openings.Distinct(StringComparer.OrdinalIgnoreCase).Count() != openings.Length) throw Invalid(path + ".open_face_ids", "Select distinct current native opening faces.");
    var thick = Number(Required(item, "thickness", path), path + ".thickness", 0.001, 1000000d);
    return new ModelShellSpec(handles, last.ToString("B").ToUpperInvariant(), token.ToUpperInvariant(), openings, thick);
}

private static ModelShellThicknessSpec ParseModelShellThickness(JsonElement item, string path, string[] handles)
{
    string Id(string field)
    {
        if (!Guid.TryParseExact(Text(item, field, path, 38), "B", out var value) || value == Guid.Empty) throw Invalid(path + "." + field, "Use the exact current native history ID.");
        return value.ToString("B").ToUpperInvariant();
    }
    // replace_driver_formulas is the only optional field here; it defaults to false when absent.
    Shape(item, path, "operation", "handles", "expected_last_item_id", "feature_id", "expected_thickness", "thickness", "replace_driver_formulas");
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select exactly one native model body.");
    var last = Id("expected_last_item_id");
    var feature = Id("feature_id");
    var expected = Number(Required(item, "expected_thickness", path), path + ".expected_thickness", 0.001, 1000000d);
    var requested = Number(Required(item, "thickness", path), path + ".thickness", 0.001, 1000000d);
    // The change must exceed max(1e-9, larger × 1e-10). For example, 5 → 5.0000000001 differs by
    // 1e-10, under the 1e-9 floor, so it is rejected. At 1e6 the tolerance becomes 1e-4.
    if (Math.Abs(expected - requested) <= Math.Max(1e-9, Math.Max(expected, requested) * 1e-10)) throw Invalid(path + ".thickness", "Requested native thickness must change.");
    var replace = false;
    if (item.TryGetProperty("replace_driver_formulas", out var flag))
    {
        if (flag.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw Invalid(path + ".replace_driver_formulas", "Use a boolean.");
        replace = flag.GetBoolean();
    }
    return new ModelShellThicknessSpec(handles, last, feature, expected, requested, replace);
}

private static ModelSketchEdit ParseModelSketch(JsonElement item, string path, string[] handles)
{
    // Id takes the object and the path as arguments, so it serves both the top-level item and each
    // element entry.
    string Id(JsonElement o, string key, string at)
    {
        if (!Guid.TryParseExact(Text(o, key, at, 38), "B", out var g) || g == Guid.Empty) throw Invalid(at + "." + key, "Use a fresh nonempty braced GUID from inspect_model_history.");
        return g.ToString("B").ToUpperInvariant();
    }
    Shape(item, path, "operation", "handles", "expected_last_item_id", "sketch_id", "elements");
    if (handles.Length != 1) throw Invalid(path, "Edit one sketch in one model per request.");
    var last = Id(item, "expected_last_item_id", path);
    var sketch = Id(item, "sketch_id", path);
    var array = Required(item, "elements", path);
    // The elements value must be a non-empty array; entries are edits to existing elements, never
    // additions or removals.
    if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < 1) throw Invalid(path + ".elements", "Change at least one existing element, preserving its identity and geometry type.");
    var elements = new List<ModelSketchElementEdit>();
    foreach (var element in array.EnumerateArray())
    {
        // Error paths for element fields use the request path rather than an indexed path.
        Shape(element, path, "element_id", "expected_geometry", "geometry");
        var id = Id(element, "element_id", path);
        var expected = SketchGeometry(Required(element, "expected_geometry", path), path + ".expected_geometry");
        var geometry = SketchGeometry(Required(element, "geometry", path), path + ".geometry");
        // SketchGeometry has already required a kind of line or circular_arc, so this only checks
        // that both sides have the same kind.
        if (expected.GetProperty("kind").GetString() != geometry.GetProperty("kind").GetString()) throw Invalid(path, "Keep each element's geometry type; creation/deletion is outside this edit.");
        elements.Add(new ModelSketchElementEdit(id, expected, geometry));
    }
    // IDs are already uppercased by Id, so this case-insensitive test finds the same duplicates an
    // ordinal test would.
    if (elements.Select(e => e.ElementId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != elements.Count) throw Invalid(path, "Duplicate element IDs.");
    return new ModelSketchEdit(handles, last, sketch, elements.ToArray());
}

// Closed element grammar. line/circular_arc only. Arc normal & reference unit and perpendicular; sweep any sign within (0, 2*pi]. angle_unit always "radians".
private static JsonElement SketchGeometry(JsonElement g, string path)
{
// The first Shape call accepts the union of both kinds' fields; each case below then narrows the
// set, so a line with a radius fails inside the line case.
Shape(g, path, "kind", "start", "end", "center", "radius", "normal", "reference_direction", "start_angle", "end_angle", "angle_unit");
var kind = Text(g, "kind", path, 16);
switch (kind)
{
    case "line":
        Shape(g, path, "kind", "start", "end");
        var s = Point2(g, "start", path); var e = Point2(g, "end", path);
        // Points come from Point2 as three coordinates, so this is the squared 3D distance.
        // Endpoints closer than 1e-6 count as equal.
        if (s.Zip(e).Sum(v => Math.Pow(v.Item1 - v.Item2, 2)) < 1e-12) throw Invalid(path, "A line must have distinct endpoints.", "INVALID_GEOMETRY");
        break;
    case "circular_arc":
        Shape(g, path, "kind", "center", "radius", "normal", "reference_direction", "start_angle", "end_angle", "angle_unit");
        // The center and radius are only validated here and not kept; the clone returned below
        // holds them. Radius must lie in [1e-3, 1e6].
        Point2(g, "center", path); Number(Required(g, "radius", path), path, 1e-3, 1e6);
        var n = Point2(g, "normal", path); var u = Point2(g, "reference_direction", path);
        // Squared lengths within 1e-9 of 1 count as unit length, and a dot product within 1e-9 of
        // zero counts as perpendicular.
        if (Math.Abs(n.Sum(v => v * v) - 1d) > 1e-9 || Math.Abs(u.Sum(v => v * v) - 1d) > 1e-9 || Math.Abs(n.Zip(u).Sum(p => p.Item1 * p.Item2)) > 1e-9) throw Invalid(path, "Arc normal and reference_direction must be perpendicular unit vectors.", "INVALID_GEOMETRY");
        var a0 = Number(Required(g, "start_angle", path), path, -1e6, 1e6); var a1 = Number(Required(g, "end_angle", path), path, -1e6, 1e6);
        // The sweep is |end − start|, so its sign is free. For example, 0 → −π gives π and is
        // accepted; a sweep under 1e-10, or over 2π by more than 1e-9, fails.
        if (Math.Abs(a1 - a0) < 1e-10 || Math.Abs(a1 - a0) > System.Math.PI * 2d + 1e-9) throw Invalid(path, "Arc sweep must be nonzero and at most one full turn.", "INVALID_GEOMETRY");
        if (Text(g, "angle_unit", path, 16) != "radians") throw Invalid(path, "Arc angles use radians.");
        break;
    default: throw Invalid(path, "Only line and circular_arc geometry returned by inspect_model_history is editable.");
}
// Clone gives an element that no longer depends on the JsonDocument that was parsed, so the edit
// record can outlive it.
return g.Clone();
}

private static ModelUserVariableEdit ParseUserVariable(JsonElement item, string path, string[] handles)
{
    Shape(item, path, "operation", "handles", "name", "value");
    if (handles.Length != 1) throw Invalid(path + ".handles", "Select one native model as the document variable network context.");
    var name = Text(item, "name", path, 64);
    // The name must be at most 64 characters and pass ModelArithmetic's IsExactIdentifier check on
    // its own parse result.
    if (!ModelArithmetic.Parse(name).IsExactIdentifier(name)) throw Invalid(path + ".name", "Use one arithmetic identifier.");
    // The value is read directly instead of through Number, so a missing value reports ".value"
    // with this message and the limit is ±1e12 inclusive.
    if (!item.TryGetProperty("value", out var raw) || raw.ValueKind != JsonValueKind.Number || !raw.TryGetDouble(out var value) || !double.IsFinite(value) || Math.Abs(value) > 1e12) throw Invalid(path + ".value", "Use a finite scalar within +/-1e12 native variable units.");
    return new ModelUserVariableEdit(handles, name, value);
}
/// <summary>
/// Every error built here carries the path in its message and in an anonymous details object. The
/// code defaults to INVALID_ARGUMENT unless the caller passes one.
/// </summary>
private static DomainException Invalid(string path, string message, string code = "INVALID_ARGUMENT") => new(code, path + ": " + message, false, new { path });
private static void Shape(JsonElement value, string path, params string[] allowed)
{
    if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
    var seen = new HashSet<string>(StringComparer.Ordinal);
    // Names are compared ordinally and case-sensitively. The HashSet catches a name repeated in
    // the JSON text, which the reader itself accepts.
    foreach (var property in value.EnumerateObject()) if (!seen.Add(property.Name) || !allowed.Contains(property.Name, StringComparer.Ordinal)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
}
private static JsonElement Required(JsonElement value, string name, string path)
{
    // Only checks that the property exists; a JSON null still counts as present, and its type is
    // checked by the caller.
    if (!value.TryGetProperty(name, out var required)) throw Invalid(path + "." + name, "Required field is missing.");
    return required;
}
private static string Text(JsonElement value, string name, string path, int max = int.MaxValue)
{
    var required = Required(value, name, path);
    if (required.ValueKind != JsonValueKind.String) throw Invalid(path + "." + name, "Expected string.");
    string result;
    // An InvalidOperationException from GetString is rethrown as an INVALID_ARGUMENT error on this
    // field.
    try { result = required.GetString()!; }
    catch (InvalidOperationException) { throw Invalid(path + "." + name, "Invalid Unicode string."); }
    // Empty strings, strings longer than max and strings with any control character are all
    // rejected.
    if (result.Length == 0 || result.Length > max || result.Any(char.IsControl)) throw Invalid(path + "." + name, "Invalid string.");
    return result;
}
private static double Number(JsonElement value, string path, double min = -1e9, double max = 1e9)
{
    // Range errors go through InputError with code INVALID_GEOMETRY and report min and max, not
    // through Invalid.
    if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result) || result < min || result > max) throw InputError.Create(path, "Expected a finite number in the supported range.", new { min, max }, "INVALID_GEOMETRY");
    // Returning the literal 0 turns −0.0 into +0.0, because −0.0 == 0 is true.
    return result == 0 ? 0 : result;
}
private static Point2 Point(JsonElement value, string name, string path)
{
    var required = Required(value, name, path);
    // Needs a two-element array; each coordinate uses Number's default ±1e9 range and an indexed
    // path such as ".start[1]".
    if (required.ValueKind != JsonValueKind.Array || required.GetArrayLength() != 2) throw Invalid(path + "." + name, "Expected WCS XY pair.", "INVALID_GEOMETRY");
    return new(Number(required[0], path + "." + name + "[0]"), Number(required[1], path + "." + name + "[1]"));
}
/// <summary>
/// Reads a WCS XYZ triple as three finite numbers. The method name does not hide the Point2 type,
/// which is only looked up in type contexts.
/// </summary>
private static double[] Point2(JsonElement g, string name, string path)
{
    var required = Required(g, name, path);
    if (required.ValueKind != JsonValueKind.Array || required.GetArrayLength() != 3) throw Invalid(path + "." + name, "Expected WCS XYZ.", "INVALID_GEOMETRY");
    // Each coordinate gets an indexed path like ".normal[2]" and is checked against Number's
    // default ±1e9 range.
    return [Number(required[0], path + "." + name + "[0]"), Number(required[1], path + "." + name + "[1]"), Number(required[2], path + "." + name + "[2]")];
}
}
