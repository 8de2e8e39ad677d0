/*
 * Validates a JSON request that sets a section view cut and turns it into a SetSectionViewCut351
 * edit. Parse checks the operation name and a braced, non-empty GUID section id. It requires a
 * non-empty target list whose normalized handles are distinct and which carries 64-hex-digit
 * tokens. It also requires exactly two finite 3D points. Batch then keeps such an edit from
 * sharing a batch with any other operation.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

public sealed record SectionCutOutput351(string operation_id, string status, bool replayed, StructureChange[] changes, string undo_history, DrawingViewLifecycleChange345[] drawing_view_lifecycle_changes, SectionCutChange351[] section_cut_changes);

public static class SectionCutValidation351 {
    static string Token(JsonElement value, string key, string path) {
        var text = StructureWriteValidation.Text(value, key, path, 64);
        // Text caps the value at 64 characters, so this check rejects shorter values and non-hex
        // characters; the result is uppercased so later comparisons don't depend on the caller's
        // letter case.
        if (text.Length != 64 || !text.All(Uri.IsHexDigit)) throw StructureWriteValidation.Invalid(path + "." + key, "Read the current complete native token.", "INVALID_ARGUMENT");
        return text.ToUpperInvariant();
    }
    public static StructureEdit Parse(JsonElement value, string path) {
        StructureWriteValidation.Shape(value, path, ["operation", "section_id", "section_token", "targets", "section_line"]);
        if (StructureWriteValidation.Text(value, "operation", path, 32) != "set_section_view_cut") throw StructureWriteValidation.Invalid(path, "Expected set_section_view_cut.", "INVALID_ARGUMENT");
        // The "B" format accepts only the braced 38-character form, such as
        // {00112233-4455-6677-8899-AABBCCDDEEFF}, and the all-zero GUID is refused separately.
        if (!Guid.TryParseExact(StructureWriteValidation.Text(value, "section_id", path, 38), "B", out var id) || id == Guid.Empty) throw StructureWriteValidation.Invalid(path + ".section_id", "Read the exact section_id, not a DWG handle.", "INVALID_ARGUMENT");
        var targetsElement = StructureWriteValidation.Required(value, "targets", path);
        if (targetsElement.ValueKind != JsonValueKind.Array || targetsElement.GetArrayLength() == 0) throw StructureWriteValidation.Invalid(path + ".targets", "Select all associated section views and their descendants with current tokens.", "INVALID_ARGUMENT");
        var targets = new List<DrawingViewLifecycleTarget345>(); var handles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in targetsElement.EnumerateArray()) {
            // targets.Count equals this element's array index, because every earlier element was
            // either added or caused a throw.
            var item = path + ".targets[" + targets.Count + "]"; StructureWriteValidation.Shape(target, item, ["layout_handle", "handle", "expected_name", "view_token"]);
            // Duplicates are detected after normalization with ordinal comparison, so two
            // spellings that normalize to the same handle are rejected as a repeat.
            var handle = Validation.NormalizeHandle(StructureWriteValidation.Text(target, "handle", item, 16)); if (!handles.Add(handle)) throw StructureWriteValidation.Invalid(item, "Select each native view once.", "INVALID_ARGUMENT");
            targets.Add(new(new(Validation.NormalizeHandle(StructureWriteValidation.Text(target, "layout_handle", item, 16)), handle, StructureWriteValidation.Text(target, "expected_name", item, 4096)), Token(target, "view_token", item)));
        }
        var lineElement = StructureWriteValidation.Required(value, "section_line", path);
        if (lineElement.ValueKind != JsonValueKind.Array || lineElement.GetArrayLength() != 2) throw StructureWriteValidation.Invalid(path + ".section_line", "Supply two WCS points for the existing native Plane section.", "INVALID_ARGUMENT");
        var line = new List<Point3>();
        foreach (var point in lineElement.EnumerateArray()) {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3) throw StructureWriteValidation.Invalid(path + ".section_line", "Use WCS [x,y,z].", "INVALID_ARGUMENT");
            var values = new double[3];
            // Each coordinate must be a JSON number, finite, and within ±1e6: 1000000 passes,
            // 1000000.5 fails.
            for (var i = 0; i < 3; ++i) if (point[i].ValueKind != JsonValueKind.Number || !point[i].TryGetDouble(out values[i]) || !double.IsFinite(values[i]) || Math.Abs(values[i]) > 1_000_000) throw StructureWriteValidation.Invalid(path + ".section_line", "Use finite drawing millimeters within1e6.", "INVALID_ARGUMENT");
            line.Add(new(values[0], values[1], values[2]));
        }
        // Sorting targets ordinally by handle makes the same set of views yield the same edit
        // whatever order the request listed them in; the section token is validated only after all
        // targets and points pass.
        return new SetSectionViewCut351(id.ToString("B").ToUpperInvariant(), Token(value, "section_token", path), [.. targets.OrderBy(item => item.Target.Handle, StringComparer.Ordinal)], [.. line]);
    }
    /// <summary>
    /// With a cut present, a batch of two or more edits fails, and a batch without any cut is not
    /// checked here.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> edits) { if (edits.Any(edit => edit is SetSectionViewCut351) && edits.Count != 1) throw StructureWriteValidation.Invalid("$.operations", "A retained section cut must be the sole operation.", "INVALID_OPERATION_ORDER"); }
}
