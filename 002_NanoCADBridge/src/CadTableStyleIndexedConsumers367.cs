/*
 * Guards table-style edits on tables whose cells can hold several content slots. It captures such
 * a table before the edit, checks that it is still unchanged, and after the edit verifies that
 * stored values, override bits and owned data survived, while inherited appearance moved only to
 * the requested new style defaults. Capture builds a Consumer from a contents snapshot and per-row
 * roles; VerifyCurrent, CheckFonts and the Verify entry points all take that Consumer along with
 * the style properties stored before and after the edit. Every inherited property is judged by the
 * one rule in Inherited. Harmless native reflow is reported as deduplicated advisory notes rather
 * than as a failure.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Contracts = NanoCAD.Contracts;
using DB = Teigha.DatabaseServices;

internal static class CadTableStyleIndexedConsumers367 {
    /// <summary>
    /// DoesNotReturnIf(false) lets flow analysis treat the condition as true after the call; a
    /// false condition throws a DomainException carrying the given code.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool good, string reason, string code = "NATIVE_TABLE_STYLE_MISMATCH") {
        if (!good) throw new Contracts.DomainException(code, reason);
    }
    /// <summary>
    /// Compares the two values by their serialized JSON text using the shared wire options, so
    /// records, arrays and JsonElements of different CLR types compare by content. For example, a
    /// slot record and a candidate built with `with` are equal when every serialized field matches.
    /// </summary>
    static bool Same(object a, object b) => JsonSerializer.Serialize(a, Contracts.Wire.Json) == JsonSerializer.Serialize(b, Contracts.Wire.Json);
    /// <summary>
    /// Scans row by row and returns true at the first cell with more than one content slot, so a
    /// table whose cells hold at most one slot returns false. It checks for cancellation once per
    /// cell.
    /// </summary>
    internal static bool HasMultiple(DB.Table table, Action cancel) {
        for (int row = 0; row < table.Rows.Count; row++)
            for (int column = 0; column < table.Columns.Count; column++) {
                cancel();
                if (table.Cells[row, column].Contents.Count > 1) return true;
            }
        return false;
    }
    /// <summary>
    /// Refuses any table that cannot be handled by slot-level comparison. Such tables include those
    /// with Table Fields, any slot that is not a plain Value, or a slot that is linked to a field
    /// or holds a formula. Each rejection raises UNSUPPORTED_TABLE_STYLE_CONSUMER.
    /// </summary>
    internal static Consumer Capture(DB.Table table, DB.Transaction tr, Action cancel) {
        Need(!table.HasFields, "Multiple-content style inheritance requires ordinary scalar slots; Table Fields need their owning propagation adapter.", "UNSUPPORTED_TABLE_STYLE_CONSUMER");
        for (int r = 0; r < table.Rows.Count; r++) for (int c = 0; c < table.Columns.Count; c++) for (int s = 0; s < table.Cells[r, c].Contents.Count; s++) { cancel(); Need(table.GetContentTypes(r, c, s) == DB.CellContentTypes.Value && table.GetFieldId(r, c, s).IsNull && !table.Cells[r, c].Contents[s].HasFormula, "Multiple-content TableStyle consumers require unlinked ordinary scalar content; Field/block/formula slots retain their existing propagation barrier.", "UNSUPPORTED_TABLE_STYLE_CONSUMER"); }
        // The snapshot is taken only after the per-slot checks pass. It must then also show every
        // slot as Ordinary in datatype, unit and binding.
        var before = CadTableContentsReader364.Capture(table, tr, cancel);
        Need(before.Contents.SelectMany(s=>s).All(CadTableContentsReader364.Ordinary), "A multiple-content consumer has an unsupported native scalar datatype/unit/binding.", "UNSUPPORTED_TABLE_STYLE_CONSUMER");
        DB.DBObject style = tr.GetObject(table.TableStyle, DB.OpenMode.ForRead);
        // The exact-type test rejects subclasses of TableStyle. The owner test requires the style
        // to sit directly in this database's table style dictionary.
        Need(style.GetType() == typeof(DB.TableStyle) && style is DB.TableStyle local && local.OwnerId == table.Database.TableStyleDictionaryId, "Indexed consumer style must remain an exact current local native style.", "UNSUPPORTED_TABLE_STYLE_CONSUMER");
        var sv = CadTableStyleWriter337.Properties((DB.TableStyle)style, cancel);
        var roles = CadTableStyleTextInheritance373.RowRoles(table, cancel);
        // The resolved defaults are discarded here; resolution runs for each formatted cell so
        // that it has already been exercised against the current style at capture time.
        foreach (var cell in before.Cells) { cancel(); if (cell.format != null) CadTableStyleTextInheritance373.Resolve(sv, roles[cell.row], cell.format.cell_style, CadTableStyleTextInheritance373.Handle(table.ObjectId), cell.row, cell.column, "indexed_capture_defaults", cancel); }
        return new Consumer(table.ObjectId, before, roles);
    }
    /// <summary>
    /// Recaptures the table, so every Capture rejection applies again. It then requires the same
    /// object id, the same snapshot token and identical row roles; otherwise it throws
    /// TABLE_STATE_CHANGED.
    /// </summary>
    internal static void VerifyCurrent(Consumer before, DB.Table table, DB.Transaction tr, Action cancel) {
        var after = Capture(table, tr, cancel);
        Need(before.Id == after.Id && before.Before.Token == after.Before.Token && Same(before.RowRoles, after.RowRoles), "An indexed Table consumer changed since the complete style preflight.", "TABLE_STATE_CHANGED");
    }
    /// <summary>
    /// Decides whether an observed value may differ from its prior value. Inheritance counts as
    /// proved only when the property was selected, not explicit, the old and new defaults differ,
    /// and the prior value equalled the old default. In that case actual may be the prior value or
    /// the new default; in every other case actual must equal prior. Example: with prior 2.5, old
    /// default 2.5 and new default 3.0, selected and not explicit, actual 3.0 or 2.5 passes and 4.0
    /// throws. With prior 2.0, actual must stay 2.0.
    /// </summary>
    static T Inherited<T>(T prior, T actual, T oldDefault, T newDefault, bool enabled, bool explicitValue, string reason) {
        if (!((explicitValue || !enabled || Same(oldDefault, newDefault) || !Same(prior, oldDefault)) ? Same(actual, prior) : Same(actual, prior) || Same(actual, newDefault)))
            throw new Contracts.DomainException("NATIVE_TABLE_STYLE_MISMATCH", reason,
                details: new { prior, actual, oldDefault, newDefault, enabled, explicitValue, rule = "explicit_unselected_or_unproved_inheritance_retains_prior; proved_selected_default_accepts_prior_or_actual_requested_default" });
        // Returns the observed value so callers can copy it into a candidate record that is then
        // compared as a whole.
        return actual;
    }
    /// <summary>
    /// Collects font-coverage results for slot text; it runs only when some row edit sets a text
    /// style. With no after snapshot it runs before the edit and also checks the font each
    /// inheriting slot is about to receive. With an after snapshot it only checks fonts that
    /// already differ from the stored handle.
    /// </summary>
    internal static string[] CheckFonts(Consumer consumer, CadTableStyleWriter337.Stored beforeStyle, CadTableStyleWriter337.Stored afterStyle, Contracts.TableStyleProperties337 edit, DB.Database db, DB.Transaction tr, Action cancel, CadTableContentsReader364.Snapshot? after = null) {
        // Returns an empty list when no row edit names a text style handle, including when Rows is
        // null.
        if (edit.Rows?.Any(row => row.TextStyleHandle != null) != true) return [];
        var key = new List<string>(); var saved = after ?? consumer.Before;
        foreach (var cell in saved.Cells) {
            cancel();
            // Only anchor cells that carry a format are checked.
            if (!CadTableContentsReader364.Anchor(cell) || cell.format == null) continue;
            // The flat index is row * Columns + column; for example, row 2, column 3 in a 5-column
            // table gives 13. The checked context throws on overflow instead of wrapping.
            int flat = checked(cell.row * saved.Columns + cell.column);
            var be = consumer.Before.Cells[flat];
            var role = consumer.RowRoles[cell.row];
            string view = CadTableStyleTextInheritance373.Handle(consumer.Id);
            var oldCell = CadTableStyleTextInheritance373.Resolve(beforeStyle, role, be.format.cell_style, view, cell.row, cell.column, "indexed_before_defaults", cancel);
            var newCell = CadTableStyleTextInheritance373.Resolve(afterStyle, role, be.format.cell_style, view, cell.row, cell.column, "indexed_requested_defaults", cancel);
            var cellOverrides = consumer.Before.CellOverrides[flat];
            var global = consumer.Before.Common.GetProperty("table_overrides").EnumerateArray().Select(v => v.GetInt32()).ToHashSet();
            // Maps the row role to an offset added to the global override codes: TitleRow 0,
            // HeaderRow 1, any other role 2.
            int roleBit = role == "TitleRow" ? 0 : role == "HeaderRow" ? 1 : 2;
            var table = (DB.Table)tr.GetObject(consumer.Id, DB.OpenMode.ForRead);
            foreach (var oldSlot in saved.Contents[flat]) {
                cancel();
                var beforeSlot = consumer.Before.Contents[flat][oldSlot.content_index];
                // A slot's font counts as locally fixed when any of three marks is set: slot
                // override bit 64, cell override 134, or the table-wide font override 18 plus the
                // role offset (20 for a data row).
                bool local = (beforeSlot.overrides & 64) != 0 || cellOverrides.Contains(134) || global.Contains(18 + roleBit);
                string effective = CadTableStyleTextInheritance373.EffectiveFont(
                    table, cell.row, cell.column,
                    oldSlot.content_index, db, tr, cancel);
                // The font actually in effect differs from the stored handle, so coverage is
                // checked against the font that is really drawn.
                if (effective != beforeSlot.text_style_handle) key.AddRange(CadTableContentsAppearance365.Coverage(effective,
                    oldSlot.stored_text, db, tr, cancel));
                // Only before the edit, and only when the slot is not local and its stored font
                // equals the resolved old cell default. Then a requested font that differs from
                // both the effective and the stored font is the one the slot will inherit, so its
                // coverage is checked too.
                if (after == null && !local && beforeSlot.text_style_handle == oldCell.Font && newCell.Font is { } requested
                    && requested != effective && requested != beforeSlot.text_style_handle)
                    key.AddRange(CadTableContentsAppearance365.Coverage(requested,
                        beforeSlot.stored_text, db, tr, cancel));
            }
        }
        // Duplicate results from several slots or cells collapse to one entry, in first-seen
        // order.
        return key.Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Full verification, which also checks the owned metadata graph; formula slots are never
    /// accepted.
    /// </summary>
    internal static string[] Verify(Consumer consumer, CadTableContentsReader364.Snapshot after, CadTableStyleWriter337.Stored beforeStyle, CadTableStyleWriter337.Stored afterStyle, Contracts.TableStyleProperties337 edit, Action cancel) =>
        VerifyCore(consumer, after, beforeStyle, afterStyle, edit, cancel, false);
    /// <summary>
    /// Single mode accepts slots whose formula and field handle are identical before and after, and
    /// it skips the metadata graph check.
    /// </summary>
    internal static string[] VerifySingle(Consumer consumer, CadTableContentsReader364.Snapshot after, CadTableStyleWriter337.Stored beforeStyle, CadTableStyleWriter337.Stored afterStyle, Contracts.TableStyleProperties337 edit, Action cancel) =>
        VerifyCore(consumer, after, beforeStyle, afterStyle, edit, cancel, true);
    /// <summary>
    /// Walks the table-wide common defaults, then each cell and its slots. Each property that may
    /// inherit is replaced in a candidate copy of the before value. The whole candidate must then
    /// equal the after value, so any change not allowed by Inherited fails. The returned strings
    /// are advisory notes.
    /// </summary>
    static string[] VerifyCore(Consumer consumer, CadTableContentsReader364.Snapshot after, CadTableStyleWriter337.Stored beforeStyle, CadTableStyleWriter337.Stored afterStyle, Contracts.TableStyleProperties337 edit, Action cancel, bool single) {
        var before = consumer.Before;
        var key = new List<string>();
        string handle = CadTableStyleTextInheritance373.Handle(consumer.Id);
        // Tracks the cell and slot being checked. These fields feed the diagnostics in NeedContext
        // and in the final catch, and -1 means no cell or slot has been reached yet.
        int observedRow = -1, observedColumn = -1, slotIndex = -1;
        // Like Need, but the thrown exception already carries context with the current position
        // and the expected and actual values. This keeps the outer catch from wrapping it a second
        // time.
        void NeedContext(object expected, object actual, string reason, string phase) {
            if (!Same(expected, actual))
                throw CadTableStyleConsumerPreservation375.Diagnostics(new Contracts.DomainException(
                        "NATIVE_TABLE_STYLE_MISMATCH", reason), handle, phase,
                    new { observedRow, observedColumn, slotIndex, expected },
                    new { observedRow, observedColumn, slotIndex, actual }, cancel);
        }
        // Builds the diagnostic view of a snapshot around one flat offset. The cell and slots are
        // null when the offset is out of range, including -1.
        object ConsumerContext(CadTableContentsReader364.Snapshot value, int offset) {
            return new {
                value.Identity, value.Rows, value.Columns, observedRow, observedColumn,
                slotIndex, value.Common,
                cell = offset >= 0 && offset < value.Cells.Length ? value.Cells[offset] : null,
                slots = offset >= 0 && offset < value.Contents.Length ? value.Contents[offset] : null
            };
        }
        try {
            // Identity, row and column counts and cell count must match before any cell-by-cell
            // comparison is meaningful.
            Need(before.Identity == after.Identity && before.Rows == after.Rows && before.Columns == after.Columns && before.Cells.Length == after.Cells.Length, "Indexed style inheritance changed Table identity or topology.");
            // A mutable copy of the before common defaults. Each accepted change is written into
            // it, so the final whole-object comparison flags only unrelated changes.
            var oldCommon = before.Common.EnumerateObject().ToDictionary(v => v.Name, v => v.Value.Clone(), StringComparer.Ordinal);
            // Table-wide override codes; a code present here marks the matching default as
            // explicitly set on the table.
            var globalOverrides = before.Common.GetProperty("table_overrides").EnumerateArray()
                .Select(v => v.GetInt32()).ToHashSet();
            // The horizontal margin uses global override code 4 and the vertical margin uses 5.
            // Either one is selected only when the edit supplies a value for it.
            foreach (var row in new[] { ("horizontal_margin", 4, edit.HorizontalMargin, beforeStyle.horizontal_margin, afterStyle.horizontal_margin),
                ("vertical_margin", 5, edit.VerticalMargin, beforeStyle.vertical_margin, afterStyle.vertical_margin) }) {
                cancel(); var old = oldCommon[row.Item1].GetDouble(); var next = after.Common.GetProperty(row.Item1).GetDouble();
                Inherited(old, next, row.Item4, row.Item5, row.Item3.HasValue, globalOverrides.Contains(row.Item2), "Indexed inherited margin or explicit table margin changed incorrectly.");
                // The observed margin replaces the old one so it does not trip the later
                // comparison of the whole common object.
                oldCommon[row.Item1] = after.Common.GetProperty(row.Item1).Clone();
            }
            var newRows = new List<JsonElement>(); int roleIndex = 0;
            // Row defaults are matched to the style's rows by position. roleIndex is added to each
            // base override code; for example, text height for the second entry checks code 22.
            foreach (var oldDefault in before.Common.GetProperty("row_defaults").EnumerateArray()) {
                cancel(); var actual = after.Common.GetProperty("row_defaults")[roleIndex];
                var old = beforeStyle.rows[roleIndex]; var next = afterStyle.rows[roleIndex];
                // SingleOrDefault throws if the edit lists the same row type twice.
                var one = edit.Rows?.SingleOrDefault(value => value.RowType == old.row_type);
                var row = oldDefault.EnumerateObject().ToDictionary(
                    property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal);
                // Checks one row-default property against the style's old and new values. It then
                // stores the observed value in the rebuilt row.
                void RowDefault(string name, object old, object next, bool enabled, int mask) {
                    var desired = oldDefault.GetProperty(name);
                    var current = actual.GetProperty(name);
                    Inherited(desired, current, Contracts.Wire.Element(old), Contracts.Wire.Element(next),
                        enabled, globalOverrides.Contains(mask + roleIndex), "Indexed row-default changed an explicit/unrequested property: " + name);
                    row[name] = current.Clone();
                }
                RowDefault("text_height", old.text_height, next.text_height, one?.TextHeight.HasValue==true, 21);
                RowDefault("text_style_handle", old.text_style_handle, next.text_style_handle, one?.TextStyleHandle != null, 18);
                RowDefault("alignment", old.alignment, next.alignment, one?.Alignment != null, 15);
                RowDefault("content_color", old.content_color, next.content_color, one?.ColorAci.HasValue == true || one?.ColorRgb != null, 6);
                RowDefault("background_none", old.background_none, next.background_none, one?.Background != null, 9);
                // Background colour counts as selected only when the edit's background is present
                // and not None.
                RowDefault("background_color", old.background_color, next.background_color, one?.Background is { None:false }, 12);
                var grids = new List<JsonElement>(); int line = 0;
                foreach (var oldGrid in oldDefault.GetProperty("grids").EnumerateArray()) {
                    var actualGrid = actual.GetProperty("grids")[line]; var oldGridDefault = old.grids[line]; var nextGridDefault = next.grids[line];
                    string name = oldGrid.GetProperty("line").GetString();
                    var changed = one?.Grids?.SingleOrDefault(value => value.Line == name);
                    var desiredGrid = System.Linq.Enumerable.ToDictionary(oldGrid.EnumerateObject(),
                        property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal);
                    // Grid override codes are 40 for color, 70 for lineweight and 100 for
                    // visibility, plus roleIndex * 6 plus the line position. For example, the
                    // third line of the second row entry checks color code 40 + 6 + 2 = 48.
                    foreach (var item in new[] { ("color", changed?.ColorAci.HasValue == true || changed?.ColorRgb != null, 40),
                        ("lineweight", changed?.Lineweight.HasValue == true, 70), ("visible", changed?.Visible.HasValue == true, 100) }) {
                        bool markedSet = globalOverrides.Contains(item.Item3 + roleIndex * 6 + line);
                        Inherited(oldGrid.GetProperty(item.Item1), actualGrid.GetProperty(item.Item1),
                            oldGridDefault.GetProperty(item.Item1), nextGridDefault.GetProperty(item.Item1), item.Item2, markedSet,
                            "Indexed row grid changed an explicit/unrequested property.");
                        desiredGrid[item.Item1] = actualGrid.GetProperty(item.Item1).Clone();
                    }
                    // After the three inheritable properties are taken from the observed grid,
                    // every other grid field must be unchanged.
                    Need(Same(Contracts.Wire.Element(desiredGrid), actualGrid), "Indexed row grid changed an unrelated property.");
                    grids.Add(Contracts.Wire.Element(desiredGrid));
                    line++;
                }
                row["grids"] = Contracts.Wire.Element(grids);
                // The rebuilt row, with grids included, must equal the observed row, which catches
                // changes to stored type, unit or unlisted fields.
                Need(Same(Contracts.Wire.Element(row), actual), "Indexed row defaults changed stored type/unit or unrelated fields.");
                newRows.Add(Contracts.Wire.Element(row)); roleIndex++;
            }
            oldCommon["row_defaults"] = Contracts.Wire.Element(newRows);
            NeedContext(Contracts.Wire.Element(oldCommon), after.Common,
                "Style inheritance changed source/header/root/layout/override state.", "consumer_common_defaults");
            for (int flat = 0; flat < before.Cells.Length; flat++) {
                cancel();
                var beforeCell = before.Cells[flat]; var afterCell = after.Cells[flat];
                observedRow = beforeCell.row; observedColumn = beforeCell.column; slotIndex = -1;
                // Everything in the cell except its format must match exactly: position, content
                // layout, merge and protection.
                var styleTopologyAndOwner = beforeCell with { format = afterCell.format };
                Need(Same(styleTopologyAndOwner, afterCell) && Same(before.CellOverrides[flat], after.CellOverrides[flat]),
                    "Indexed style inheritance changed content count/order/layout, merge/protection or cell override inventory.");
                Need(before.Contents[flat].Length == after.Contents[flat].Length,
                    "Native style changed indexed slot count.");
                // Single throws unless exactly one style row matches the cell's recorded role.
                var role = beforeStyle.rows.Single(value => value.row_type == consumer.RowRoles[beforeCell.row]);
                var newRole = afterStyle.rows.Single(value => value.row_type == role.row_type);
                var one = edit.Rows?.SingleOrDefault(value => value.RowType == role.row_type);
                var local = new HashSet<int>(before.CellOverrides[flat]);
                // The cell-level role offset is taken from the row type name, with the same
                // mapping as in CheckFonts.
                int roleBit = role.row_type == "TitleRow" ? 0 : role.row_type == "HeaderRow" ? 1 : 2;
                // True only for a formatted cell whose assigned cell style name is empty.
                // Alignment, color, fill and grid inheritance are allowed only for such cells.
                bool namedEffective = beforeCell.format?.cell_style.Length == 0;
                // Resolved old and new defaults exist only for formatted cells. Otherwise the
                // role's row defaults stand in for font and height below.
                var oldCell = beforeCell.format == null ? null :
                    CadTableStyleTextInheritance373.Resolve(beforeStyle, role.row_type, beforeCell.format.cell_style,
                        CadTableStyleTextInheritance373.Handle(consumer.Id), beforeCell.row, beforeCell.column, "indexed_before_defaults", cancel);
                var newCell = beforeCell.format == null ? null :
                    CadTableStyleTextInheritance373.Resolve(afterStyle, role.row_type, beforeCell.format.cell_style,
                        CadTableStyleTextInheritance373.Handle(consumer.Id), beforeCell.row, beforeCell.column, "indexed_after_defaults", cancel);
                for (int slotOffset = 0; slotOffset < before.Contents[flat].Length; slotOffset++) {
                    cancel();
                    var old = before.Contents[flat][slotOffset]; var next = after.Contents[flat][slotOffset];
                    slotIndex = slotOffset;
                    // In single mode, a formula slot is accepted only when formula text and field
                    // handle are unchanged on both sides.
                    bool addedFormula = single && old.has_formula && next.has_formula &&
                        old.formula == next.formula && old.field_handle == next.field_handle;
                    Need(CadTableContentsReader364.Ordinary(old) && CadTableContentsReader364.Ordinary(next)
                        || addedFormula, "Native style changed scalar/formula binding/index/override bits.");
                    // Content index and override bits must be identical, whatever else is
                    // accepted.
                    Need(old.content_index == next.content_index && old.overrides == next.overrides, "Native style changed scalar/formula binding/index/override bits.");
                    string oldFont = oldCell?.Font ?? role.text_style_handle, newFont = newCell?.Font ?? newRole.text_style_handle;
                    // A font counts as requested only when some row edit sets a text style and the
                    // resolved default for this cell actually changes.
                    bool selected = edit.Rows?.Any(value => value.TextStyleHandle != null) == true && oldFont != newFont;
                    // The font is explicit if slot override bit 64, cell override 134 or global
                    // code 18 plus the role offset is set.
                    string font = Inherited(old.text_style_handle, next.text_style_handle, oldFont, newFont, selected,
                        (old.overrides & 64) != 0 || local.Contains(134) || globalOverrides.Contains(18 + roleBit), "Indexed explicit/unrequested font identity changed.");
                    double oldHeight = oldCell?.Height ?? role.text_height, newHeight = newCell?.Height ?? newRole.text_height;
                    // Height follows the same pattern with slot bit 128, cell override 135 and
                    // global code 21 plus the role offset.
                    double height = Inherited(old.text_height, next.text_height, oldHeight, newHeight,
                        edit.Rows?.Any(value => value.TextHeight.HasValue) == true && oldHeight != newHeight,
                        (old.overrides & 128) != 0 || local.Contains(135) || globalOverrides.Contains(21 + roleBit), "Indexed explicit/unrequested text height changed.");
                    // Color inherits only for cells with an empty style name and a row edit that
                    // sets a color. Its explicit marks are bit 32, cell override 133 and global
                    // code 6 plus the role offset.
                    var color = Inherited(old.content_color, next.content_color, WireColor(role.content_color), WireColor(newRole.content_color),
                        namedEffective && (one?.ColorAci.HasValue == true || one?.ColorRgb != null),
                        (old.overrides & 32) != 0 || local.Contains(133) || globalOverrides.Contains(6 + roleBit), "Indexed explicit/unrequested content color changed.");
                    var candidate = old with { text_style_handle = font, text_height = height, content_color = color };
                    // For an accepted formula slot, the evaluated value, bits, display text and
                    // unavailability reason may all change.
                    if (addedFormula) {
                        candidate = candidate with {
                            native_value = next.native_value, double_bits = next.double_bits, stored_text = next.stored_text,
                            evaluation_unavailable_reason = next.evaluation_unavailable_reason
                        };
                    }
                    else if (old.data_type is "Long" or "Double" && old.stored_text != next.stored_text) {
                        candidate = candidate with { stored_text = next.stored_text };
                        key.Add("TABLE_NUMERIC_DISPLAY_REFLOWED: Native numeric display text is observed separately; exact raw value/type/unit/bits/dataformat and bindings remain checked.");
                    }
                    // A new scale is accepted only when both sides use automatic scaling and slot
                    // override bit 8 is clear.
                    if (old.auto_scale && next.auto_scale && (old.overrides & 8) == 0 && old.scale != next.scale) {
                        candidate = candidate with { scale = next.scale };
                        key.Add("TABLE_NATIVE_AUTO_SCALE_REFLOWED: Native style layout reflowed unoverridden automatic scale; manual scale/auto mode/rotation/override bits and exact stored inputs remain checked.");
                    }
                    // Any difference left between the candidate and the observed slot is a real
                    // change and fails with slot context.
                    NeedContext(candidate, next, "Native style changed raw values/types/units/bits/formats, rotation/manual scale, bindings or unselected presentation.", "consumer_native_content");
                }
                // Resets the slot position so errors in the format checks below report only the
                // cell.
                slotIndex = -1;
                var format = beforeCell.format;
                if (format != null && afterCell.format is { } afterFormat) {
                    // Cell format overrides are read from the first slot's bits; a cell with no
                    // slots uses 0, so only cell and global codes can mark a value explicit.
                    int slotOverrides = before.Contents[flat].FirstOrDefault()?.overrides ?? 0;
                    var font = oldCell?.Font ?? role.text_style_handle; var newFont = newCell?.Font ?? newRole.text_style_handle;
                    var height = oldCell?.Height ?? role.text_height; var newHeight = newCell?.Height ?? newRole.text_height;
                    var candidate = format with {
                        text_style_handle = Inherited(format.text_style_handle, afterFormat.text_style_handle, font, newFont,
                            edit.Rows?.Any(value => value.TextStyleHandle != null) == true && font != newFont,
                            (slotOverrides & 64) != 0 || local.Contains(134) || globalOverrides.Contains(18 + roleBit), "Explicit/unrequested cell font changed."),
                        text_height = Inherited(format.text_height, afterFormat.text_height, height, newHeight,
                            edit.Rows?.Any(value => value.TextHeight.HasValue) == true && height != newHeight,
                            (slotOverrides & 128) != 0 || local.Contains(135) || globalOverrides.Contains(21 + roleBit), "Explicit/unrequested cell height changed."),
                        alignment = Inherited(format.alignment, afterFormat.alignment, role.alignment, newRole.alignment,
                            namedEffective && one?.Alignment != null,
                            (slotOverrides & 16) != 0 || local.Contains(130) || globalOverrides.Contains(15 + roleBit), "Explicit/unrequested cell alignment changed."),
                        content_color = Inherited(format.content_color, afterFormat.content_color, WireColor(role.content_color), WireColor(newRole.content_color),
                            namedEffective && (one?.ColorAci.HasValue == true || one?.ColorRgb != null),
                            (slotOverrides & 32) != 0 || local.Contains(133) || globalOverrides.Contains(6 + roleBit), "Explicit/unrequested cell color changed."),
                        background_none = Inherited(format.background_none, afterFormat.background_none, role.background_none, newRole.background_none,
                            namedEffective && one?.Background != null,
                            (slotOverrides & 512) != 0 || local.Contains(131) || globalOverrides.Contains(9 + roleBit), "Explicit/unrequested fill state changed."),
                        background_color = Inherited(format.background_color, afterFormat.background_color, WireColor(role.background_color), WireColor(newRole.background_color),
                            namedEffective && one?.Background is { None: false },
                            (slotOverrides & 512) != 0 || local.Contains(132) || globalOverrides.Contains(12 + roleBit), "Explicit/unrequested fill color changed.")
                    };
                    // If the first slot's font, height or color changed and the cell format now
                    // shows that same new value, the format is accepted as following its first
                    // slot.
                    if (before.Contents[flat].Length != 0) {
                        var firstBefore = before.Contents[flat][0]; var firstAfter = after.Contents[flat][0];
                        if (firstBefore.text_style_handle != firstAfter.text_style_handle && afterFormat.text_style_handle == firstAfter.text_style_handle)
                            candidate = candidate with { text_style_handle = afterFormat.text_style_handle };
                        if (firstBefore.text_height != firstAfter.text_height && afterFormat.text_height == firstAfter.text_height)
                            candidate = candidate with { text_height = afterFormat.text_height };
                        if (!Same(firstBefore.content_color, firstAfter.content_color) && Same(afterFormat.content_color, firstAfter.content_color))
                            candidate = candidate with { content_color = afterFormat.content_color };
                    }
                    // Margin positions 0 and 2 are vertical and 1 and 3 are horizontal. Their slot
                    // override bits are 11, 10, 13 and 12, and the global codes are 5 for vertical
                    // and 4 for horizontal.
                    double[] margins = format.margins.ToArray();
                    for (int i = 0; i < margins.Length; i++) {
                        bool vertical = i is 0 or 2; var sel = vertical ? edit.VerticalMargin : edit.HorizontalMargin;
                        // Uses the resolved named margin when the cell style exposes one.
                        // Otherwise it uses the style's margin for that direction.
                        var map = oldCell?.Named?.GetProperty("margins")[i].GetDouble() ?? (vertical ? beforeStyle.vertical_margin : beforeStyle.horizontal_margin);
                        var setting = newCell?.Named?.GetProperty("margins")[i].GetDouble() ?? (vertical ? afterStyle.vertical_margin : afterStyle.horizontal_margin);
                        int mask = 1 << (i switch { 0 => 11, 1 => 10, 2 => 13, _ => 12 });
                        margins[i] = Inherited(margins[i], afterFormat.margins[i], map, setting, sel.HasValue,
                            (slotOverrides & mask) != 0 || globalOverrides.Contains(vertical ? 5 : 4), "Explicit/unrequested indexed cell margin changed.");
                    }
                    var newGrids = new List<CadTableContentsReader364.GridValue>();
                    foreach (var grid in format.grids) {
                        // Single throws unless the after format has exactly one grid for the same
                        // line.
                        var selected = afterFormat.grids.Single(value => value.line == grid.line);
                        var mapDefault = role.grids.EnumerateArray().Single(value => value.GetProperty("line").GetString() == grid.line);
                        var settingDefault = newRole.grids.EnumerateArray().Single(value => value.GetProperty("line").GetString() == grid.line);
                        var changed = one?.Grids?.SingleOrDefault(value => value.Line == grid.line);
                        // Position of the line in the fixed six-line order, used in the global
                        // code roleBit * 6 + row. A line outside this list gives -1.
                        int row = Array.IndexOf(new[] { "HorizontalTop", "HorizontalInside", "HorizontalBottom", "VerticalLeft", "VerticalInside", "VerticalRight" }, grid.line);
                        // Only the four outer lines have cell-level override codes: top 0, right
                        // 1, bottom 2, left 3. The inside lines get -1 and skip the cell check.
                        int bit = grid.line switch { "HorizontalTop" => 0, "VerticalRight" => 1, "HorizontalBottom" => 2, "VerticalLeft" => 3, _ => -1 };
                        // Grid override bits are 8 for color, 2 for lineweight and 16 for
                        // visibility. The cell codes are 136, 140 and 144 plus the edge bit, and
                        // the global codes are 40, 70 and 100 plus roleBit * 6 + row.
                        var g = grid with {
                            color = Inherited(grid.color, selected.color, JsonColor(mapDefault.GetProperty("color")), JsonColor(settingDefault.GetProperty("color")),
                                namedEffective && (changed?.ColorAci.HasValue == true || changed?.ColorRgb != null),
                                (grid.overrides & 8) != 0 || (bit >= 0 && local.Contains(136 + bit)) || globalOverrides.Contains(40 + roleBit * 6 + row), "Explicit/unrequested grid color changed."),
                            lineweight = Inherited(grid.lineweight, selected.lineweight, mapDefault.GetProperty("lineweight").GetInt32(), settingDefault.GetProperty("lineweight").GetInt32(),
                                namedEffective && changed?.Lineweight.HasValue == true,
                                (grid.overrides & 2) != 0 || (bit >= 0 && local.Contains(140 + bit)) || globalOverrides.Contains(70 + roleBit * 6 + row), "Explicit/unrequested grid weight changed."),
                            visibility = Inherited(grid.visibility, selected.visibility, mapDefault.GetProperty("visible").GetBoolean() ? "Visible" : "Invisible", settingDefault.GetProperty("visible").GetBoolean() ? "Visible" : "Invisible",
                                namedEffective && changed?.Visible.HasValue == true,
                                (grid.overrides & 16) != 0 || (bit >= 0 && local.Contains(144 + bit)) || globalOverrides.Contains(100 + roleBit * 6 + row), "Explicit/unrequested grid visibility changed.")
                        };
                        // Any grid field other than the three inherited ones must match exactly.
                        Need(Same(g, selected), "Native style changed grid overrides/linetype/style/spacing or unrelated border data.");
                        newGrids.Add(g);
                    }
                    candidate = candidate with { margins = margins, grids = newGrids.ToArray() };
                    NeedContext(candidate, afterFormat,
                        "Native style changed cell-style name/dataformat or unrelated cell appearance.",
                        "consumer_cell_format");
                }
                else Need(beforeCell.format == null && afterCell.format == null, "Native style changed covered/anchor format availability.");
            }
            // Every slot keeps its original position, so the metadata check expects an identity
            // mapping from old to new slot indexes.
            var layout = before.Contents.Select(slots => Enumerable.Range(0, slots.Length).ToArray()).ToArray();
            if (!single) {
                // A nested failure is rethrown with the before and after metadata as context, not
                // the cell context.
                try { CadTableContentsMetadata364.Verify(before, after, layout, cancel); }
                catch (Contracts.DomainException nested) {
                    throw CadTableStyleConsumerPreservation375.Diagnostics(nested, handle,
                        "indexed_owned_graph_after_native_layout",
                        before.Metadata, after.Metadata, cancel);
                }
            }
            // Changed row heights or column widths are reported, not rejected.
            if (!Same(before.RowHeights, after.RowHeights) || !Same(before.ColumnWidths, after.ColumnWidths))
                key.Add("TABLE_NATIVE_LAYOUT_REFLOWED: Native scalar/style layout changed observed row heights or column widths. Read current geometry.row_heights/column_widths and inspect readability/spacing; topology, stored raw values/types/units/formulas, merge/protection, explicit appearance, identity/owner and requested style remain checked. Explicit resize requests retain their own size verification.");
            if (before.Cells.Any(cell => cell.format?.cell_style == ""))
                key.Add("TABLE_INDEXED_UNNAMED_CELL_STYLE: Actual empty assigned names retain their observed RowType and use native role font/height defaults with actual override/effective-value guards. No named alias or automatic inheritance of unchanged values is inferred.");
            if (before.Cells.Any(cell => cell.format?.cell_style.Length > 0))
                key.Add("TABLE_NAMED_APPEARANCE_LINEAGE_UNOBSERVED: Exact named font/height/margins are observed; no named-to-RowType alias is inferred for unexposed named alignment/color/fill/grid defaults. Those effective properties retain their prior values.");
            // This note is always added, so a successful verification never returns an empty list.
            key.Add("TABLE_INDEXED_STYLE_INHERITANCE: All scalar order/storage/overrides/owned data retained. Equal-valued inheritance provenance is unobserved; effective values can retain prior or take actual requested native defaults. Review every arranged line and landing in the shared image.");
            return key.Distinct(StringComparer.Ordinal).ToArray();
        } catch (Contracts.DomainException exception) when (!CadTableStyleConsumerPreservation375.HasContext(exception)) {
            int offset = observedRow >= 0 && observedColumn >= 0 ? checked(observedRow * before.Columns + observedColumn) : -1;
            throw CadTableStyleConsumerPreservation375.Diagnostics(exception, handle,
                "consumer_defaults_or_content_after_native_layout",
                ConsumerContext(before, offset), ConsumerContext(after, offset), cancel);
        }
    }
    static CadTableContentsReader364.ColorValue WireColor(Contracts.TableStyleColor337 value) => new(value.method, value.aci, value.rgb);
    /// <summary>
    /// Reads method, aci and rgb from a JSON color object. A JSON null for aci or rgb becomes a
    /// null member, and rgb otherwise becomes an int array.
    /// </summary>
    static CadTableContentsReader364.ColorValue JsonColor(JsonElement value) => new(
        value.GetProperty("method").GetString(),
        value.GetProperty("aci").ValueKind == JsonValueKind.Null ? null : value.GetProperty("aci").GetInt32(),
        value.GetProperty("rgb").ValueKind == JsonValueKind.Null ? null :
            value.GetProperty("rgb").EnumerateArray().Select(item=>item.GetInt32()).ToArray());
    /// <summary>
    /// RowRoles is indexed by table row, and Before is the snapshot every later comparison uses as
    /// its baseline.
    /// </summary>
    internal sealed record Consumer(DB.ObjectId Id, CadTableContentsReader364.Snapshot Before, string[] RowRoles);
}
