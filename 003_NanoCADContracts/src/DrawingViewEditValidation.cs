/*
 * Validates JSON input for the three drawing-view structure operations and turns it into typed
 * edit records. Parse dispatches on the operation text and rejects unexpected keys through
 * StructureWriteValidation.Shape. It reads view targets through Target and Handle, and returns
 * handles and section ids in ordinal sort order so that equal requests give equal records. Batch
 * then checks the parsed list as a whole: a refresh or a deletion must stand alone, and property
 * edits may only be grouped with other property edits on distinct views.
 */
using System.Text.Json;
using System.Linq;

namespace NanoCAD.Contracts;

/// <summary>
/// Identifies exactly one persisted drawing-view section.
/// Both fields are stored canonically: SectionId as the upper-case braced GUID and SectionToken as
/// 64 upper-case hex digits.
/// </summary>
public sealed record DrawingViewSectionRetirementTarget(string SectionId, string SectionToken);

/// <summary>
/// Bounded predictable properties of an open drawing-view proxy.
/// A null property means the property is not requested. Parse returns this only when at least one
/// of these or PreviewMode is set.
/// </summary>
public sealed record SetDrawingViewPropertiesEdit(
    DrawingViewTarget Target,
    Point2? Origin,
    double? ModelScale,
    bool? ShowHiddenLines,
    bool? ShowHatches,
    bool? ShowTangentEdges) : StructureEdit("set_drawing_view_properties")
{
    /// <summary>
    /// Kept outside the positional parameters; Parse sets it from preview_mode and leaves it null
    /// when that key is absent.
    /// </summary>
    public bool? PreviewMode { get; init; }
}

/// <summary>
/// Deletes a set of view targets, which Parse holds in ordinal handle order with no handle
/// repeated.
/// </summary>
public sealed record DeleteDrawingViewsEdit(
    DrawingViewTarget[] Targets) : StructureEdit("delete_drawing_views")
{
    /// <summary>
    /// Defaults to empty, which is also what Parse yields when section_targets is omitted or is an
    /// empty array; otherwise Parse sorts the entries by SectionId.
    /// </summary>
    public DrawingViewSectionRetirementTarget[] Sections { get; init; } = [];
}

public static class DrawingViewEditValidation {
    /// <summary>
    /// Answers whether Parse accepts the operation name; any other name makes Parse throw.
    /// </summary>
    public static bool Handles(string operation) => operation is "set_drawing_view_properties"
        or "refresh_drawing_views" or "delete_drawing_views";

    /// <summary>
    /// Reads at most 16 characters and then normalizes. Only INVALID_HANDLE failures are rethrown,
    /// with the path and key joined; other domain errors pass through unchanged.
    /// </summary>
    static string Handle(JsonElement input, string key, string path) {
        var value = StructureWriteValidation.Text(input, key, path, 16);
        try { return Validation.NormalizeHandle(value); }
        catch (DomainException error) when (error.Error.code == "INVALID_HANDLE") {
            throw StructureWriteValidation.Invalid(path + "." + key, error.Error.message, "INVALID_HANDLE");
        }
    }

    /// <summary>
    /// Both handles are normalized here, so the duplicate checks and sorting in Parse compare
    /// normalized forms; expected_name is read as text of up to 4096 characters.
    /// </summary>
    static DrawingViewTarget Target(JsonElement input, string path) => new(
        Handle(input, "layout_handle", path),
        Handle(input, "handle", path),
        StructureWriteValidation.Text(input, "expected_name", path, 4096));

    /// <summary>
    /// Rejects non-numbers, values that do not fit a double and non-finite results; when positive
    /// is set, zero and negative values also fail.
    /// </summary>
    static double Number(JsonElement value, string path, bool positive = false) {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result) || positive && result <= 0)
            throw StructureWriteValidation.Invalid(path, positive ? "Expected a finite positive native model-scale denominator." : "Expected a finite coordinate in millimeters.");
        // Maps negative zero to positive zero: -0 compares equal to 0, so a JSON -0 comes back as
        // 0 and records built from it stay equal.
        return result == 0 ? 0 : result;
    }

    /// <summary>
    /// Returns null for an absent key, so a missing flag means not requested rather than false.
    /// </summary>
    static bool? Boolean(JsonElement input, string key, string path) {
        if (!input.TryGetProperty(key, out var value)) return null;
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw StructureWriteValidation.Invalid(path + "." + key, "Expected a boolean.");
        return value.GetBoolean();
    }

    /// <summary>
    /// Reads the operation as text of at most 32 characters; each branch rejects unknown keys
    /// before it reads any values.
    /// </summary>
    public static StructureEdit Parse(JsonElement input, string path) {
        var operation = StructureWriteValidation.Text(input, "operation", path, 32);
        if (operation == "refresh_drawing_views") {
            StructureWriteValidation.Shape(input, path, ["operation", "targets"]);
            var targets = StructureWriteValidation.Required(input, "targets", path);
            if (targets.ValueKind != JsonValueKind.Array || targets.GetArrayLength() == 0)
                throw StructureWriteValidation.Invalid(path + ".targets", "Select a nonempty explicit set of current native drawing views.");
            var parsed = new List<DrawingViewTarget>();
            foreach (var item in targets.EnumerateArray()) {
                // parsed.Count equals the current index because every earlier item was either
                // added or threw.
                var itemPath = path + ".targets[" + parsed.Count + "]";
                StructureWriteValidation.Shape(item, itemPath, ["layout_handle", "handle", "expected_name"]);
                parsed.Add(Target(item, itemPath));
            }
            // Duplicates are found after normalization, so two spellings of one handle still
            // collide.
            if (parsed.Select(item => item.Handle).Distinct(StringComparer.Ordinal).Count() != parsed.Count)
                throw StructureWriteValidation.Invalid(path + ".targets", "Each drawing view handle must be selected once.");
            // The ordinal sort makes the record independent of input order.
            return new RefreshDrawingViewsEdit([.. parsed.OrderBy(item => item.Handle, StringComparer.Ordinal)]);
        }

        if (operation == "delete_drawing_views") {
            StructureWriteValidation.Shape(input, path, ["operation", "targets", "section_targets"]);
            var targets = StructureWriteValidation.Required(input, "targets", path);
            if (targets.ValueKind != JsonValueKind.Array || targets.GetArrayLength() == 0)
                throw StructureWriteValidation.Invalid(path + ".targets", "Select a nonempty explicit native view leaf/subtree.");
            var parsed = new List<DrawingViewTarget>();
            foreach (var item in targets.EnumerateArray()) {
                var itemPath = path + ".targets[" + parsed.Count + "]";
                StructureWriteValidation.Shape(item, itemPath, ["layout_handle", "handle", "expected_name"]);
                parsed.Add(Target(item, itemPath));
            }
            if (parsed.Select(item => item.Handle).Distinct(StringComparer.Ordinal).Count() != parsed.Count)
                throw StructureWriteValidation.Invalid(path + ".targets", "Each drawing view handle must be selected once.");
            var sections = new List<DrawingViewSectionRetirementTarget>();
            var sectionIds = new HashSet<Guid>();
            // Omitting section_targets leaves Sections empty; an empty array is accepted as well.
            if (input.TryGetProperty("section_targets", out var sectionValues)) {
                if (sectionValues.ValueKind != JsonValueKind.Array)
                    throw StructureWriteValidation.Invalid(path + ".section_targets", "Select an array of exact native Sections, or omit it to retain the Sections.");
                foreach (var item in sectionValues.EnumerateArray()) {
                    var itemPath = path + ".section_targets[" + sections.Count + "]";
                    StructureWriteValidation.Shape(item, itemPath, ["section_id", "section_token"]);
                    // Format B needs the braced form, which is 38 characters long; Guid.Empty is
                    // refused.
                    if (!Guid.TryParseExact(StructureWriteValidation.Text(item, "section_id", itemPath, 38), "B", out var id) || id == Guid.Empty)
                        throw StructureWriteValidation.Invalid(itemPath + ".section_id", "Read the exact nonempty native section_id in braces, not a drawing handle.");
                    // Duplicates are compared as GUID values, so ids that differ only in letter
                    // case are still caught.
                    if (!sectionIds.Add(id)) throw StructureWriteValidation.Invalid(itemPath + ".section_id", "Select each native Section once.");
                    var token = StructureWriteValidation.Text(item, "section_token", itemPath, 64);
                    // Text caps the token at 64 characters, and this check requires exactly 64 hex
                    // digits in either case.
                    if (token.Length != 64 || token.Any(character => !Uri.IsHexDigit(character)))
                        throw StructureWriteValidation.Invalid(itemPath + ".section_token", "Read the current complete section_cut token.");
                    // Stores the upper-case forms, so the ordinal sort below and record equality
                    // do not depend on input casing.
                    sections.Add(new(id.ToString("B").ToUpperInvariant(), token.ToUpperInvariant()));
                }
            }
            return new DeleteDrawingViewsEdit([.. parsed.OrderBy(item => item.Handle, StringComparer.Ordinal)]) {
                Sections = [.. sections.OrderBy(section => section.SectionId, StringComparer.Ordinal)]
            };
        }

        // Only set_drawing_view_properties continues past this point; any other operation name
        // fails here.
        if (operation != "set_drawing_view_properties")
            throw StructureWriteValidation.Invalid(path + ".operation", "Unknown existing native drawing-view operation.");
        StructureWriteValidation.Shape(input, path, ["operation", "layout_handle", "handle", "expected_name", "origin", "model_scale", "show_hidden_lines", "show_hatches", "show_tangent_edges", "preview_mode"]);
        Point2? origin = null;
        if (input.TryGetProperty("origin", out var value)) {
            // Requires exactly two elements. Each goes through Number without the positive check,
            // so zero and negative coordinates are allowed.
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2)
                throw StructureWriteValidation.Invalid(path + ".origin", "Expected WCS [x,y] in millimeters; the native view plane axes and Z stay unchanged.");
            origin = new(Number(value[0], path + ".origin[0]"), Number(value[1], path + ".origin[1]"));
        }
        // model_scale must be a positive finite number: 2 passes, while 0 or -1 fail.
        var scale = input.TryGetProperty("model_scale", out value) ? Number(value, path + ".model_scale", true) : default(double?);
        var hidden = Boolean(input, "show_hidden_lines", path);
        var hatch = Boolean(input, "show_hatches", path);
        var tangent = Boolean(input, "show_tangent_edges", path);
        var preview = Boolean(input, "preview_mode", path);
        // At least one property must be present; a target with nothing to change is an error.
        if (origin is null && scale is null && hidden is null && hatch is null && tangent is null && preview is null)
            throw StructureWriteValidation.Invalid(path, "Provide at least one placement, scale or display property.");
        // Target is read last, so property-value errors are reported before a missing or bad
        // handle.
        return new SetDrawingViewPropertiesEdit(Target(input, path), origin, scale, hidden, hatch, tangent) { PreviewMode = preview };
    }

    /// <summary>
    /// Checks a whole batch after each of its edits has been parsed.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> edits) {
        // Batches without any drawing-view edit pass unchecked.
        if (!edits.Any(edit => edit is SetDrawingViewPropertiesEdit or DeleteDrawingViewsEdit or RefreshDrawingViewsEdit)) return;
        // A refresh or delete on its own is accepted; in a longer batch it falls through and fails
        // the next check.
        if (edits.Count == 1 && edits[0] is DeleteDrawingViewsEdit or RefreshDrawingViewsEdit) return;
        // Any edit other than a property edit, whether a drawing-view edit or not, rejects the
        // batch, for example [set, refresh] or [set, other].
        if (edits.Any(edit => edit is not SetDrawingViewPropertiesEdit))
            throw StructureWriteValidation.Invalid("$.operations", "Drawing-view property edits form their own native group; refresh or deletion must be the sole operation.", "INVALID_OPERATION_ORDER");
        var handles = edits.Cast<SetDrawingViewPropertiesEdit>().Select(edit => edit.Target.Handle);
        // Each property edit must name a distinct view handle; two edits on one handle must be
        // merged into a single operation.
        if (handles.Distinct(StringComparer.Ordinal).Count() != edits.Count)
            throw StructureWriteValidation.Invalid("$.operations", "Combine requested properties of each native view in one operation.", "INVALID_OPERATION_ORDER");
    }
}
