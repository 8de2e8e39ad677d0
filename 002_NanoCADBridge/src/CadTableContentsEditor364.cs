/*
 * Edits the indexed contents of a native Table's cells and proves the result: Prepare checks a
 * list of actions against a captured snapshot and builds, for every cell, the ordered slots it
 * expects afterwards. CheckSource runs only the checks and the font preflight; Apply also makes
 * the native calls in action order. Apply then captures the table twice, once straight after the
 * calls and once after layout regeneration, and compares each capture with the plan. Only the
 * requested fields may differ. The cancel callback runs between steps, mismatches end the run with
 * a DomainException, and a deduplicated list of warnings is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Teigha.Colors;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    /// <summary>
    /// The only entry points are CheckSource and Apply. Both run Prepare and Source, so a dry run
    /// and a real edit reject the same input in the same way.
    /// </summary>
    internal static class CadTableContentsEditor364
    {
        /// <summary>
        /// Compares two values by their serialized JSON under the shared Wire options, not by
        /// reference or record equality. Snapshot records, nested formats, colors and arrays
        /// therefore count as equal only when every serialized member matches.
        /// </summary>
        private static bool Exact(object a, object b)
        {
            return JsonSerializer.Serialize(a, Wire.Json) ==
                JsonSerializer.Serialize(b, Wire.Json);
        }

        /// <summary>
        /// Every failure after the edit starts goes through this helper under the
        /// NATIVE_TABLE_MISMATCH code. Details carry the row, column and, where known, the slot
        /// index and origin for the report.
        /// </summary>
        private static void Fail(string message, object details = null)
        {
            throw new DomainException("NATIVE_TABLE_MISMATCH", message, false, details);
        }

        /// <summary>
        /// Reads the action's JSON value as the CLR scalar the native SetValue call receives.
        /// "String" and "Long" are read directly; any other data type, including "Double", is read
        /// as a double.
        /// </summary>
        private static object Scalar(TableContentAction364 action)
        {
            return action.DataType switch
            {
                "String" => action.Value.Value.GetString(),
                "Long" => action.Value.Value.GetInt32(),
                _ => action.Value.Value.GetDouble()
            };
        }
        /// <summary>
        /// Gives the text whose glyphs the font coverage check tests for a slot. A planned value
        /// wins: strings as they are, numbers as invariant-culture text, so 1.5 becomes "1.5".
        /// Without one, the stored text of the prior slot is used.
        /// </summary>
        private static string CoverageText(Expected expected)
        {
            var value = expected.Value;
            // An inserted block slot has neither a value nor a prior slot, so its text is the
            // empty string.
            if (value == null) return expected.Prior?.stored_text ?? "";
            return value.DataType == "String"
                ? value.Value.Value.GetString()
                : Convert.ToString(Scalar(value), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Replays the actions on a copy of each cell's slot list to build the expected end state.
        /// Each slot keeps its Origin, the content index it had before the edit, so the result can
        /// be checked against TableContentSequence364's independent plan. Native objects are not
        /// changed here, except that block definitions and literals are resolved through
        /// CadTableBlockContents384 in the same transaction.
        /// </summary>
        private static Plan Prepare(
            Table table,
            CadTableContentsReader364.Snapshot before,
            TableContentsEditing364 edit,
            Transaction tr,
            Action cancel)
        {
            // The caller's contents_token must equal the token of the current capture. Index-based
            // actions computed from an older read would otherwise point at the wrong slots.
            CadTableContentsReader364.Need(
                before.Token == edit.ContentsToken,
                "Native contents_token changed; inspect current indexed Table contents.",
                "STALE_TABLE_STATE");

            // Lists, per flat cell, the content_index of every existing slot. Only these are
            // passed to the sequence planner.
            var origins = before.Contents.Select(slots => slots.Select(
                slot => slot.content_index).ToArray()).ToArray();
            // final holds the independently planned origin list of each cell. It is compared with
            // the replayed expectedSlots after the loop.
            var final = TableContentSequence364.Plan(origins, before.Columns,
                edit.Actions, cancel);
            // The block selection starts lazily on the first action that touches a block, and the
            // same Selection is shared by every later block action and by Source's verification.
            CadTableBlockContents384.Selection blocks = null;
            var blockActions = new Dictionary<int, CadTableBlockContents384.Definition>();
            var blockValues = new Dictionary<int,
                Dictionary<string, string>>();
            // Starts each cell's expectation as its existing slots, each keeping its own prior
            // snapshot. The Expected fields stay null until an action asks for a change.
            var expectedSlots = before.Contents.Select(slots =>
                slots.Select(slot => new Expected(
                    slot.content_index, slot)).ToList()).ToArray();
            // Ordinal comparison means Field handles that differ only in case are kept as separate
            // entries.
            var fieldDeletionHandles =
                new HashSet<string>(StringComparer.Ordinal);
            var formattedCells = new HashSet<int>();
            var layouts = new Dictionary<int, string>();
            var appearance = new Dictionary<int, TableCellFormatChanges>();
            // Actions are replayed in the order given, and each one indexes the slot list as
            // changed by the actions before it. An insert at index 0 therefore shifts the indexes
            // used by every later action on that cell.
            for (var action = 0; action < edit.Actions.Length; action++)
            {
                cancel();
                var item = edit.Actions[action];
                // Row-major flat index. For example, row 2, column 3 in a 5-column table gives
                // 2*5+3 = 13. checked turns an overflowing product into an OverflowException.
                var flat = checked(item.Row * before.Columns + item.Column);
                var cell = before.Cells[flat];
                var slots = expectedSlots[flat];
                // Only the top-left anchor of a merged range can be edited. A covered cell is
                // rejected before any slot work.
                CadTableContentsReader364.Need(
                    CadTableContentsReader364.Anchor(cell),
                    "Select a merged cell by its top-left anchor.",
                    "MERGED_CELL_COVERED");
                // Layout, format and cell-format actions need the cell's format to be editable;
                // every other action needs its content to be editable.
                CadTableContentsReader364.Need(
                    item.Action is "set_format" or "set_layout"
                        or "set_cell_format"
                        ? cell.format_editable
                        : cell.content_editable,
                    "Native cell content/format protection forbids this action.",
                    "CELL_PROTECTED");
                // Layout and cell-appearance actions only record cell-level expectations and never
                // change the slot list. A later action on the same cell overwrites or merges into
                // the recorded entry.
                if (item.Action == "set_layout")
                {
                    layouts[flat] = item.ContentLayout;
                    continue;
                }
                if (item.Action == "set_cell_format")
                {
                    // Several set_cell_format actions on one cell are merged into one combined
                    // change set, and VerifyContents later checks against that combined set.
                    appearance[flat] = CadTableContentsAppearance365.Merge(
                        appearance.GetValueOrDefault(flat), item.CellFormat);
                    continue;
                }
                // Typed value writes also call SetDataFormat, so they need format editability on
                // top of the content check above.
                if (item.Action is "set_value" or "insert_value")
                    CadTableContentsReader364.Need(cell.format_editable,
                        "Typed value edits also set an explicit native scalar format.",
                        "CELL_PROTECTED");
                if (item.Action == "insert_value")
                {
                    // Inserted slots get the negative origin -1-action: action 0 gives -1 and
                    // action 4 gives -5. These can never collide with an existing content_index,
                    // which is zero or more. Mask 3 marks the value and format bits as allowed to
                    // change.
                    slots.Insert(item.ContentIndex,
                        new Expected(checked(-1 - action), null, item,
                            item.DataFormat, null, null, 3));
                    formattedCells.Add(flat);
                }
                else if (item.Action == "insert_block")
                {
                    // Begins the shared block selection the first time a block is inserted. A
                    // later block edit reuses it through ??=.
                    if (blocks == null)
                        blocks = CadTableBlockContents384.Begin(table, before,
                            tr, cancel);
                    // Resolves the requested block definition and records it under this action's
                    // index, where Apply finds it again by the same index.
                    var definition = CadTableBlockContents384.Remember(blocks,
                        item.BlockHandle, table.Database, tr, cancel);
                    blockActions.Add(action, definition);
                    // Uses the attribute values the caller supplied when present. Otherwise every
                    // nonconstant attribute definition gets its own default text, turned into a
                    // literal. ToDictionary throws if two entries share a handle.
                    var literal = item.BlockAttributes?
                        .ToDictionary(value => value.AttributeDefinitionHandle,
                            value => value.Value,
                            StringComparer.Ordinal) ??
                        definition.Attributes.Values.Where(
                            value => !value.Constant)
                            .ToDictionary(value => value.Handle,
                                value => TableEditingValidation.Literal(
                                    Wire.Element(value.Text),
                                    "native_attribute_default"),
                                StringComparer.Ordinal);
                    // The set of literal handles must equal the set of nonconstant definition
                    // handles exactly. A missing or extra handle, or one that names a constant
                    // attribute, is rejected. Defaults built on the fallback path always pass.
                    CadTableContentsReader364.Need(literal.Keys.ToHashSet(
                        StringComparer.Ordinal).SetEquals(
                            definition.Attributes.Values.Where(value =>
                                !value.Constant).Select(value => value.Handle)),
                        "Block insertion requires every actual nonconstant attribute definition exactly once; constant values remain unchanged.",
                        "UNSUPPORTED_TABLE_BLOCK_CONTENT");
                    // Each literal is passed to CadTableBlockContents384.Literal with the
                    // definition before it is stored for Apply.
                    foreach (var value in literal)
                    {
                        cancel();
                        CadTableBlockContents384.Literal(definition,
                            value.Key, value.Value, tr);
                    }
                    blockValues.Add(action, literal);
                    // The inserted block slot expects the action's block binding and the attribute
                    // set built from the definition plus these literals. Its Mask stays 0.
                    slots.Insert(item.ContentIndex,
                        new Expected(checked(-1 - action), null, null,
                            null, null, null, 0, null, null, null, item,
                            CadTableBlockContents384.Attributes(
                                definition, literal)));
                }
                else
                {
                    // Existing-slot actions address the slot at its current position in the
                    // replayed list, which may hold a slot inserted earlier in the same edit.
                    var expected = slots[item.ContentIndex];
                    // The block handle comes from a planned insert in this edit, or from the
                    // native block bound to the prior slot. A null handle means the slot holds no
                    // block.
                    var blockHandle = expected.Block?.BlockHandle ??
                        expected.Prior?.block_handle;
                    var deleteBlock = item.Action == "delete" &&
                        blockHandle != null;
                    if (deleteBlock || item.Action == "set_block_attribute")
                    {
                        CadTableContentsReader364.Need(blockHandle != null,
                            "Select a current native Block slot for a block attribute edit.",
                            "UNSUPPORTED_TABLE_BLOCK_CONTENT");
                        // A block delete and an attribute edit both load the bound definition
                        // first, so a slot bound to a definition the selection cannot resolve is
                        // rejected.
                        blocks ??= CadTableBlockContents384.Begin(table,
                            before, tr, cancel);
                        var definition = CadTableBlockContents384.Remember(
                            blocks, blockHandle, table.Database, tr, cancel);
                        if (item.Action == "set_block_attribute")
                        {
                            blockActions.Add(action, definition);
                            // Chained attribute edits on one slot build on each other. The second
                            // starts from the first edit's result, not from the prior native
                            // attributes.
                            var source = expected.Attributes ??
                                expected.Prior.block_attributes!.Value;
                            // The slot stays in place with only its expected attributes replaced,
                            // so the scalar checks below are skipped for this action.
                            slots[item.ContentIndex] = expected with {
                                Attributes = CadTableBlockContents384.Change(
                                    source, definition,
                                    item.AttributeDefinitionHandle,
                                    item.AttributeValue, tr)};
                            continue;
                        }
                    }
                    // A delete of a slot that holds a Field and no block collects the Field
                    // handle. Deletion of all collected Fields is prepared together after the
                    // loop.
                    var deleteField = item.Action == "delete" &&
                        expected.Prior is
                        {
                            field_handle: not null,
                            block_handle: null
                        };
                    // Apart from Field and block deletes, every remaining action needs a plain
                    // scalar slot. That is either an inserted value slot, which has no prior, or a
                    // prior that the reader judges ordinary.
                    if (deleteField)
                        fieldDeletionHandles.Add(
                            expected.Prior.field_handle!);
                    else if (!deleteBlock)
                        CadTableContentsReader364.Need(
                            expected.Block == null &&
                            (expected.Prior == null ||
                            CadTableContentsReader364.Ordinary(
                                expected.Prior)),
                            "Selected scalar action requires an ordinary native value. Use set_block_attribute for literal block attributes; explicit delete selects an eligible native Field or static block slot. Field/block movement and Field assignment need their owning adapter.",
                            "UNSUPPORTED_TABLE_CONTENT");
                    if (item.Action == "delete")
                        slots.RemoveAt(item.ContentIndex);
                    else if (item.Action == "move")
                    {
                        // A move takes the slot out, then inserts it at the destination, indexed
                        // in the list after the removal. In [A,B,C], moving index 0 to 2 gives
                        // [B,C,A].
                        slots.RemoveAt(item.ContentIndex);
                        slots.Insert(item.DestinationIndex!.Value, expected);
                    }
                    else if (item.Action == "set_value")
                    {
                        // set_value keeps the slot's origin and prior but expects the new value
                        // and format, so ORing in 3 allows those bits to change.
                        slots[item.ContentIndex] = expected with {
                            Value = item, Format = item.DataFormat,
                            Mask = expected.Mask | 3};
                        formattedCells.Add(flat);
                    }
                    else
                    {
                        // Scale is only accepted on an existing slot whose prior has automatic
                        // scaling off. An inserted slot has no prior, so the pattern match fails
                        // for it.
                        CadTableContentsReader364.Need(item.Scale == null ||
                            expected.Prior is { auto_scale: false },
                            "Explicit scale editing requires an existing nonautomatic scalar slot.",
                            "OUT_OF_SCOPE");
                        // A format-style action records only the properties it sets, and each one
                        // adds its own bit to Mask: format 2, rotation 4, scale 8, color 32, font
                        // 64, height 128. A format plus a rotation gives Mask |= 6. Unset fields
                        // keep earlier expectations.
                        slots[item.ContentIndex] = expected with {
                            Format = item.DataFormat ?? expected.Format,
                            Rotation = item.Rotation ?? expected.Rotation,
                            Scale = item.Scale ?? expected.Scale,
                            Mask = expected.Mask | (item.DataFormat != null ? 2 : 0) |
                                (item.Rotation != null ? 4 : 0) |
                                (item.Scale != null ? 8 : 0) |
                                (item.TextHeight != null ? 128 : 0) |
                                (item.TextStyleHandle != null ? 64 : 0) |
                                ((item.ColorAci != null || item.ColorRgb != null) ?
                                    32 : 0),
                            Height = item.TextHeight ?? expected.Height,
                            Font = item.TextStyleHandle ?? expected.Font,
                            Color = item.ColorAci != null || item.ColorRgb != null
                                ? CadTableContentsAppearance365.ExpectedColor(
                                    item.ColorAci, item.ColorRgb)
                                : expected.Color};
                        // Only a new data format marks the cell as formatted. Rotation, scale or
                        // appearance alone does not relax the cell format and override comparisons
                        // tied to FormattedCells.
                        if (item.DataFormat != null) formattedCells.Add(flat);
                    }
                }
            }
            // Cross-checks the replay against TableContentSequence364. For every cell, the origins
            // in slot order must equal the planned list. For example, [0,1] after an insert at 0
            // by action 2 must read [-3,0,1].
            CadTableContentsReader364.Need(
                expectedSlots.Select((slots, i) =>
                    slots.Select(slot => slot.Origin).SequenceEqual(
                        final[i])).All(value => value),
                "Managed content origin plan is inconsistent.",
                "INVALID_OPERATION_ORDER");
            // Cell border changes requested through set_cell_format are checked against the before
            // snapshot once all actions are merged.
            CadTableContentsAppearance365.ValidateBorders(before, appearance, cancel);
            // Field deletion is prepared only when a Field delete was planned. Otherwise
            // FieldDeletion stays null and Apply checks metadata through
            // CadTableContentsMetadata364 instead.
            var fieldDeletion = fieldDeletionHandles.Count == 0 ? null :
                CadTableFieldDeletion379.Prepare(table, before,
                    fieldDeletionHandles, tr, cancel);
            // Turns each cell's list into a fixed array; VerifyContents later indexes these by
            // position.
            return new Plan(expectedSlots.Select(slots => slots.ToArray())
                .ToArray(), final, formattedCells, layouts, appearance,
                fieldDeletion, blocks, blockActions, blockValues);
        }

        /// <summary>
        /// A dry run: it captures, plans and preflights exactly as Apply does, then stops before
        /// any native edit call.
        /// </summary>
        internal static void CheckSource(
            Table table,
            TableContentsEditing364 edit,
            Database db,
            Transaction tr,
            Action cancel)
        {
            var source = CadTableContentsReader364.Capture(table, tr, cancel);
            var plan = Prepare(table, source, edit, tr, cancel);
            Source(table, source, plan, db, tr, cancel);
        }

        /// <summary>
        /// Preflight run before any edit: the table must be resident in the given database and
        /// carry no persistent reactors. Planned blocks must still verify, and planned fonts and
        /// strings must pass glyph coverage.
        /// </summary>
        private static void Source(
            Table table,
            CadTableContentsReader364.Snapshot before,
            Plan plan,
            Database db,
            Transaction tr,
            Action cancel)
        {
            // Requires a database-resident Table, checked by a non-null ObjectId, owned by the
            // same native database as db.
            CadTableContentsReader364.Need(
                !table.ObjectId.IsNull &&
                table.Database?.UnmanagedObject == db.UnmanagedObject,
                "Indexed editing requires the exact resident local Table.",
                "OUT_OF_SCOPE");
            // The reactor id collection is disposed right after it is counted. Any persistent
            // reactor is rejected as out of scope.
            using (var reactors = table.GetPersistentReactorIds())
                CadTableContentsReader364.Need(reactors.Count == 0,
                    "Persistent Table dependencies require their owning adapter.",
                    "OUT_OF_SCOPE");
            if (plan.Blocks != null)
                CadTableBlockContents384.Verify(plan.Blocks, table, before, db,
                    tr, cancel);
            // Checks each planned slot, inserted ones included, before any change is made.
            for (var flat = 0; flat < plan.Slots.Length; flat++)
            {
                foreach (var expected in plan.Slots[flat])
                {
                    cancel();
                    // The font used for the string check is the planned font if set, otherwise the
                    // prior slot's text style, otherwise the cell format's text style.
                    var font = expected.Font ??
                        expected.Prior?.text_style_handle ??
                        before.Cells[flat].format.text_style_handle;
                    // The coverage helper runs only for slots with an explicit new font. Its
                    // returned warnings are ignored here because Apply collects them itself.
                    if (expected.Font != null)
                        CadTableContentsAppearance365.Coverage(font,
                            CoverageText(expected), db, tr, cancel);
                    // A planned string value must be fully covered by the font it will display in;
                    // FontCoverage.Require is given the text style record that db resolves for
                    // that font.
                    if (expected.Value is { DataType: "String" })
                        FontCoverage.Require(tr,
                            CadStructureWriter.Find(db, font),
                            expected.Value.Value.Value.GetString());
                }
            }
        }

        /// <summary>
        /// Plans and preflights, then applies every action to the native table in order, then
        /// re-reads and verifies twice. It returns the distinct warnings from coverage checks,
        /// layout reflow and block or Field scope.
        /// </summary>
        internal static string[] Apply(
            Table table,
            TableContentsEditing364 edit,
            Database db,
            Transaction tr,
            Action cancel)
        {
            var before = CadTableContentsReader364.Capture(table, tr, cancel);
            var plan = Prepare(table, before, edit, tr, cancel);
            Source(table, before, plan, db, tr, cancel);
            // Collects the coverage warnings of every font-changed slot before any native call.
            var warnings = new List<string>();
            for (var flat = 0; flat < plan.Slots.Length; flat++)
            {
                foreach (var expected in plan.Slots[flat])
                {
                    cancel();
                    // Slots without an explicit font give no warning at this stage. Their string
                    // coverage was already enforced in Source.
                    if (expected.Font == null) continue;
                    var text = CoverageText(expected);
                    warnings.AddRange(
                        CadTableContentsAppearance365.Coverage(expected.Font,
                            text, db, tr, cancel));
                    // For numeric values the checked text is the raw digits, not the formatted
                    // display, so this stage adds an advisory warning.
                    if (expected.Value is { DataType: "Long" or "Double" })
                        warnings.Add("TABLE_NUMERIC_DISPLAY_COVERAGE_UNVERIFIED: Preflight checks native raw numeric digits; native formatted glyphs are checked from actual post-edit scalar display and require rendered review.");
                }
            }

            // Identity and owner are recorded before any edit and compared after layout
            // regeneration.
            var ownId = table.ObjectId;
            var owner = table.OwnerId;
            // Each action goes through two separate if-chains. The first handles layout, cell
            // format and CreateContent; the second writes content. set_layout and set_cell_format
            // also reach the second chain's final else, where each property call runs only if its
            // field is set.
            for (var action = 0; action < edit.Actions.Length; action++)
            {
                var item = edit.Actions[action];
                cancel();
                var r = item.Row;
                var c = item.Column;
                var i = item.ContentIndex;
                if (item.Action == "set_layout")
                    table.SetContentLayout(r, c, Enum.Parse<CellContentLayout>(item.ContentLayout));
                else if (item.Action == "set_cell_format")
                    CadTableContentsAppearance365.Apply(table, r, c, item.CellFormat, db, tr, cancel);
                else if (item.Action is "insert_value" or "insert_block")
                    CadTableContentsReader364.Need(
                        table.CreateContent(r, c, i) == i,
                        "Native CreateContent returned a different slot index.",
                        "NATIVE_TABLE_MISMATCH");
                // After CreateContent, a block insert binds the definition with its AutoFit input,
                // then writes every prepared literal value using the attribute ids of the same
                // definition.
                if (item.Action == "insert_block")
                {
                    var definition = plan.BlockActions[action];
                    table.SetBlockTableRecordId(r, c, i, definition.Id,
                        item.AutoFit!.Value);
                    cancel();
                    foreach (var value in plan.BlockValues[action])
                    {
                        cancel();
                        table.SetBlockAttributeValue(r, c, i,
                            definition.Attributes[value.Key].Id, value.Value);
                    }
                }
                else if (item.Action == "set_block_attribute")
                {
                    var definition = plan.BlockActions[action];
                    // Before the attribute write, the slot must still hold a Block bound to the
                    // definition resolved during Prepare, so an earlier action in this edit cannot
                    // have rebound it.
                    CadTableContentsReader364.Need(
                        table.GetContentTypes(r, c, i) ==
                        CellContentTypes.Block &&
                        table.GetBlockTableRecordId(r, c, i) == definition.Id,
                        "Current indexed block binding differs from the prepared native attribute source.",
                        "NATIVE_TABLE_MISMATCH");
                    table.SetBlockAttributeValue(r, c, i,
                        definition.Attributes[
                            item.AttributeDefinitionHandle].Id,
                        item.AttributeValue);
                }
                else if (item.Action is "set_value" or "insert_value")
                {
                    // The value, its data type with unit, and the explicit data format are written
                    // in that order. VerifyContents later checks all three on the slot.
                    table.SetValue(r, c, i, Scalar(item));
                    cancel();
                    table.SetDataType(r, c, i, new DataTypeParameter(
                        Enum.Parse<DataType>(item.DataType),
                        Enum.Parse<UnitType>(item.UnitType)));
                    cancel();
                    table.SetDataFormat(r, c, i, item.DataFormat);
                }
                else if (item.Action == "delete")
                    table.DeleteContent(r, c, i);
                else if (item.Action == "move")
                    table.MoveContent(r, c, i, item.DestinationIndex!.Value);
                else
                {
                    // Each property is written only when the action supplies it, with cancel after
                    // each native call.
                    if (item.DataFormat != null)
                    {
                        table.SetDataFormat(r, c, i, item.DataFormat);
                        cancel();
                    }
                    if (item.Rotation != null)
                    {
                        table.SetRotation(r, c, i, item.Rotation.Value);
                        cancel();
                    }
                    if (item.Scale != null)
                    {
                        table.SetScale(r, c, i, item.Scale.Value);
                        cancel();
                    }
                    if (item.TextHeight != null)
                    {
                        table.SetTextHeight(r, c, i, item.TextHeight.Value);
                        cancel();
                    }
                    if (item.TextStyleHandle != null)
                    {
                        table.SetTextStyleId(r, c, i,
                            CadTableContentsAppearance365.Font(item.TextStyleHandle,
                                db, tr, cancel));
                        cancel();
                    }
                    if (item.ColorAci != null || item.ColorRgb != null)
                    {
                        // The native color object is disposed once the content color is set.
                        using var color = CadTableContentsAppearance365.NativeColor(item.ColorAci, item.ColorRgb);
                        table.SetContentColor(r, c, i, color);
                    }
                }
            }

            // The first post-edit capture is taken before layout regeneration. It is verified with
            // no stored baseline, so inserted slots are only checked against their requested
            // fields.
            var after = CadTableContentsReader364.Capture(table, tr, cancel);
            VerifyContents(before, after, plan, null, cancel, warnings);
            cancel();
            // Layout generation and table block recomputation run only after the first
            // verification passes, with cancel between the steps.
            table.GenerateLayout();
            cancel();
            table.RecomputeTableBlock(true);
            cancel();
            // stored is the state after regeneration; the second verification and every later
            // check read it.
            var stored = CadTableContentsReader364.Capture(table, tr, cancel);
            // After regeneration, planned strings are checked against the text style the stored
            // slot actually holds, which may differ from the one predicted in Source. Plan and
            // stored share slot positions because the slot counts were verified equal.
            for (var flat = 0; flat < plan.Slots.Length; flat++)
            {
                for (var i = 0; i < plan.Slots[flat].Length; i++)
                {
                    cancel();
                    var value = plan.Slots[flat][i].Value;
                    if (value is { DataType: "String" })
                        FontCoverage.Require(tr, CadStructureWriter.Find(db,
                            stored.Contents[flat][i].text_style_handle),
                            value.Value.Value.GetString());
                }
            }
            // Font-changed slots are checked again using the stored text after layout, not the
            // planned text.
            for (var flat = 0; flat < plan.Slots.Length; flat++)
            {
                for (var i = 0; i < plan.Slots[flat].Length; i++)
                {
                    cancel();
                    if (plan.Slots[flat][i].Font != null)
                        warnings.AddRange(
                            CadTableContentsAppearance365.Coverage(
                                stored.Contents[flat][i].text_style_handle,
                                stored.Contents[flat][i].stored_text,
                                db, tr, cancel));
                }
            }
            // Neither the edit nor the layout recompute may change the Table's object id or the
            // space that owns it.
            CadTableContentsReader364.Need(
                table.ObjectId == ownId && table.OwnerId == owner,
                "Indexed contents editing changed Table identity or owning space.",
                "NATIVE_TABLE_MISMATCH");
            // The second pass passes after as the stored baseline, so inserted slots with no prior
            // are compared in full against their first observed state.
            VerifyContents(before, stored, plan, after, cancel, warnings);
            // Blocks are verified against the regenerated snapshot, and a scope warning follows.
            if (plan.Blocks != null)
            {
                CadTableBlockContents384.Verify(plan.Blocks, table, stored,
                    db, tr, cancel);
                warnings.Add("TABLE_BLOCK_CONTENT_SCOPE: Native indexed block bindings and literal attribute values were edited; existing definition geometry/members/metadata and all other slots remain retained. autoFit is the native assignment input; current scale/automatic scaling are observed, not calculated. Native generated cell-block display may reflow inside the exact exclusive Table layout. No source definition, Field or foreign object was erased or rewritten; auxiliary cleanup and Undo are not guaranteed.");
            }
            // With Field deletion, its retirement and Field metadata are verified and two scope
            // warnings are added. Without it, content metadata is checked against the planned
            // origins.
            if (plan.FieldDeletion != null)
            {
                CadTableFieldDeletion379.VerifyRetirement(table,
                    plan.FieldDeletion, tr, cancel);
                CadTableFieldDeletionMetadata379.Verify(before, stored,
                    plan.Origins, plan.FieldDeletion, cancel);
                warnings.Add($"TABLE_FIELD_BINDING_DELETED: Native DeleteContent removed {plan.FieldDeletion.Fields.Count} selected unique Field binding(s). {(plan.FieldDeletion.Retained.Count == 0 ? "Only proved exclusively owned selected storage/carriers may retire; unused surviving selected storage remains observed." : "Selected nonretirable storage, actual child definitions and typed persistent dependencies were retained exactly.")} Every other slot/Field/data remains guarded. No Field erase, purge, reuse or property-evaluator freshness is claimed.");
                warnings.Add("TABLE_FIELD_AUXILIARY_CLEANUP_UNPROVED: This operation removes native cell content, not private Field storage. Native cleanup/Undo is not guaranteed; a started failure may leave partial changes. Inspect current bindings and retained data before another edit; unknown never means rollback.");
            }
            else
                CadTableContentsMetadata364.Verify(before, stored,
                    plan.Origins, cancel);
            // Row heights and column widths are compared pairwise by position. Both snapshots have
            // equal row and column counts, as checked in VerifyContents.
            if (before.RowHeights.Zip(stored.RowHeights).Any(pair =>
                    !TableSizeVerification.Equal(pair.First, pair.Second)) ||
                before.ColumnWidths.Zip(stored.ColumnWidths).Any(pair =>
                    !TableSizeVerification.Equal(pair.First, pair.Second)))
                warnings.Add("TABLE_NATIVE_LAYOUT_REFLOWED: Native scalar/style layout changed observed row heights or column widths. Read current geometry.row_heights/column_widths and inspect readability/spacing; topology, stored raw values/types/units/formulas, merge/protection, explicit appearance, identity/owner and requested style remain checked. Explicit resize requests retain their own size verification.");
            // The Field observation warning is added whenever any stored slot still holds a Field
            // binding, deleted or not.
            if (stored.Contents.SelectMany(slots => slots)
                .Any(slot => slot.field_handle != null))
                warnings.Add("TABLE_RETAINED_FIELD_OBSERVATION: Actual indexed native Field bindings, readable definitions, owning graph and unselected content are checked. Private child/evaluator state is not a complete inventory; no Field was created, edited or evaluated directly.");
            // Duplicate warnings, common when several slots add the same one, are removed with an
            // ordinal comparison.
            return warnings.Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Builds the expected state of an unchanged slot. A plain slot must match its prior
        /// exactly. A formula or Field slot may re-evaluate, so its text, value, double bits and
        /// unavailable reason are taken from the actual slot.
        /// </summary>
        private static CadTableContentsReader364.Slot Evaluation(
            CadTableContentsReader364.Slot prior,
            CadTableContentsReader364.Slot actual)
        {
            if (!prior.has_formula && prior.field_handle == null)
                return prior;
            // Scale is taken from the actual slot only when both the prior and the actual slot use
            // automatic scaling; otherwise the prior scale must hold.
            return prior with {
                stored_text = actual.stored_text,
                native_value = actual.native_value,
                double_bits = actual.double_bits,
                evaluation_unavailable_reason =
                    actual.evaluation_unavailable_reason,
                scale = prior.auto_scale && actual.auto_scale
                    ? actual.scale : prior.scale
            };
        }
        /// <summary>
        /// Compares one post-edit capture, after, with the plan. stored is null on the first pass
        /// and the first post-edit capture on the second, where it serves as the prior for inserted
        /// slots. Every difference the plan does not allow fails, and tolerated native changes add
        /// warnings.
        /// </summary>
        private static void VerifyContents(
            CadTableContentsReader364.Snapshot before,
            CadTableContentsReader364.Snapshot after,
            Plan plan,
            CadTableContentsReader364.Snapshot stored,
            Action cancel,
            List<string> warnings)
        {
            // Identity, row and column counts, and the common table state must be unchanged. Every
            // later per-cell loop relies on the before and after arrays being the same shape.
            if (before.Identity != after.Identity || before.Rows != after.Rows || before.Columns != after.Columns || !Exact(before.Common, after.Common))
                Fail("Indexed editing changed Table topology, placement, style or root appearance.");
            for (var flat = 0; flat < before.Cells.Length; flat++)
            {
                cancel();
                // The expected cell is the before cell with its slot count replaced by the planned
                // count and its layout by any requested layout. Every other cell field must match.
                var expectedCell = before.Cells[flat] with {
                    content_count = plan.Slots[flat].Length};
                if (plan.Layouts.TryGetValue(flat, out var layout))
                    expectedCell = expectedCell with {
                        content_layout = layout};
                // A cell whose slot got a new data format adopts the observed cell-level
                // data_format, which the native call may also change.
                if (plan.FormattedCells.Contains(flat) &&
                    expectedCell.format is { } preparedFormat &&
                    after.Cells[flat].format is { } actualFormat)
                    expectedCell = expectedCell with {
                        format = preparedFormat with {
                            data_format = actualFormat.data_format}};
                if (expectedCell.format is { } expectedFormat &&
                    after.Cells[flat].format is { } observedFormat)
                {
                    var first = plan.Slots[flat].FirstOrDefault();
                    // resetExisting is true when the first planned slot is not the original slot 0
                    // (an inserted slot has a negative origin) or when the cell was empty. In that
                    // case, and when the first slot has a requested font, height or color, the
                    // cell format may take that slot's value.
                    var resetExisting = first != null && (first.Origin != 0 ||
                        before.Contents[flat].Length == 0);
                    var actualSlot = after.Contents[flat].FirstOrDefault();
                    if (actualSlot != null && first != null)
                    {
                        // Each cell format property is accepted only when the observed value
                        // equals the first actual slot's value, so a change unrelated to that slot
                        // still fails.
                        if ((resetExisting || first.Font != null) &&
                            observedFormat.text_style_handle ==
                                actualSlot.text_style_handle)
                            expectedFormat = expectedFormat with {
                                text_style_handle =
                                    observedFormat.text_style_handle};
                        if ((resetExisting || first.Height != null) &&
                            TableSizeVerification.Equal(
                            observedFormat.text_height,
                            actualSlot.text_height))
                            expectedFormat = expectedFormat with {
                                text_height =
                                    observedFormat.text_height};
                        if ((resetExisting || first.Color != null) &&
                            Exact(observedFormat.content_color,
                            actualSlot.content_color))
                            expectedFormat = expectedFormat with {
                                content_color =
                                    observedFormat.content_color};
                    }
                    // The cell-level appearance requested by set_cell_format is then checked
                    // against before and observed by the appearance helper, which returns the
                    // format to expect.
                    expectedCell = expectedCell with {format =
                        CadTableContentsAppearance365.VerifyFormat(
                            before, before.Cells[flat], expectedFormat,
                            observedFormat, plan.Appearance, cancel)};
                }
                // Any remaining cell difference, such as merge range, protection or unrequested
                // appearance, fails with the cell coordinates.
                if (!Exact(expectedCell, after.Cells[flat]))
                    Fail("Indexed editing changed merge/protection or unrequested cell/grid appearance.",
                        new { row = before.Cells[flat].row, column = before.Cells[flat].column });
                // Override ids are compared as lists after removing the ones this edit may change.
                // For formatted cells, id 148 is removed from both lists.
                var expectedOverrides = before.CellOverrides[flat];
                var actualOverrides = after.CellOverrides[flat];
                if (plan.FormattedCells.Contains(flat))
                {
                    expectedOverrides = expectedOverrides.Where(
                        value => value != 148).ToArray();
                    actualOverrides = actualOverrides.Where(
                        value => value != 148).ToArray();
                }
                // Allowed ids start from those the requested cell appearance permits. A planned
                // slot height adds 135, a font adds 134 and a color adds 133.
                var allowed = CadTableContentsAppearance365.CellOverrideIds(
                    before, before.Cells[flat], plan.Appearance, cancel);
                foreach (var expected in plan.Slots[flat])
                {
                    if (expected.Height != null) allowed.Add(135);
                    if (expected.Font != null) allowed.Add(134);
                    if (expected.Color != null) allowed.Add(133);
                }
                expectedOverrides = expectedOverrides.Where(
                    value => !allowed.Contains(value)).ToArray();
                actualOverrides = actualOverrides.Where(
                    value => !allowed.Contains(value)).ToArray();
                if (!Exact(expectedOverrides, actualOverrides))
                    Fail("Indexed editing changed unrelated cell override inventory.",
                        new { row = before.Cells[flat].row, column = before.Cells[flat].column });
                // The slot count must match before slots are compared by position. Every later
                // index i relies on this.
                if (after.Contents[flat].Length != plan.Slots[flat].Length)
                    Fail("Indexed editing produced an incorrect native slot count.",
                        new { row = before.Cells[flat].row, column = before.Cells[flat].column });
                for (var i = 0; i < plan.Slots[flat].Length; i++)
                {
                    cancel();
                    var expected = plan.Slots[flat][i];
                    var actual = after.Contents[flat][i];
                    // An existing slot is compared with its original capture. An inserted slot has
                    // none on the first pass and uses the first post-edit capture on the second.
                    var prior = expected.Prior ?? stored?.Contents[flat][i];
                    // A requested scalar must be ordinary, with the requested type, unit and JSON
                    // value. A Double must also match bit for bit: 1.5 must be stored as the hex
                    // bits "3FF8000000000000".
                    if (expected.Value != null &&
                        (!CadTableContentsReader364.Ordinary(actual) ||
                        actual.data_type != expected.Value.DataType ||
                        actual.unit_type != expected.Value.UnitType ||
                        !Exact(actual.native_value,
                            Wire.Element(Scalar(expected.Value))) ||
                        expected.Value.DataType == "Double" &&
                        actual.double_bits != BitConverter.DoubleToInt64Bits(
                            expected.Value.Value.Value.GetDouble()).ToString("X16")))
                        Fail("Indexed native scalar storage/type/unit differs from the requested value.",
                            new { row = before.Cells[flat].row, column = before.Cells[flat].column, index = i });
                    // An inserted block slot must be a Block bound to the requested handle, with
                    // no Field, no formula, an empty formula string and a null scalar value.
                    if (expected.Block != null &&
                        (actual.native_content_type != "Block" ||
                        actual.block_handle != expected.Block.BlockHandle ||
                        actual.field_handle != null || actual.has_formula ||
                        actual.formula != "" || actual.native_value.ValueKind !=
                        JsonValueKind.Null))
                        Fail("Native block assignment did not retain the requested existing definition binding.",
                            new { row = before.Cells[flat].row,
                                column = before.Cells[flat].column, index = i,
                                handle = expected.Block.BlockHandle });
                // The attribute set observed on the slot must serialize exactly like the set built
                // in Prepare.
                if (expected.Attributes != null &&
                    !Exact(actual.block_attributes, expected.Attributes.Value))
                    Fail("Native cell-block attributes differ from the requested literal values or retained definitions/tags/constants.",
                        new { row = before.Cells[flat].row, column = before.Cells[flat].column, index = i });
                // A nonempty requested format must be stored exactly. An empty request may resolve
                // to a native default, which only adds a warning.
                if (expected.Format is { Length: > 0 } &&
                    actual.data_format != expected.Format)
                    Fail("Explicit indexed data format was not retained.",
                        new { row = before.Cells[flat].row,
                            column = before.Cells[flat].column, index = i });
                if (expected.Format == "" && actual.data_format != "")
                    warnings.Add("TABLE_NATIVE_DEFAULT_FORMAT_RESOLVED: Empty requested indexed format resolved to a nonempty native default; current stored format is readable.");
                // Rotation is compared modulo a full turn within 1e-9. An actual 2π+0.1 against a
                // requested 0.1 leaves a remainder near zero and passes.
                if (expected.Rotation != null &&
                    Math.Abs(Math.IEEERemainder(actual.rotation -
                        expected.Rotation.Value, 2 * Math.PI)) > 1e-9)
                    Fail("Requested indexed rotation was not retained.");
                if (expected.Scale != null && !TableSizeVerification.Equal(actual.scale,
                    expected.Scale.Value))
                    Fail("Requested indexed scale was not retained.");
                if (expected.Height != null && !TableSizeVerification.Equal(
                    actual.text_height, expected.Height.Value))
                    Fail("Requested indexed text height was not retained.");
                if (expected.Font != null && actual.text_style_handle !=
                    expected.Font)
                    Fail("Requested indexed font identity was not retained.");
                if (expected.Color != null && !Exact(
                    actual.content_color, expected.Color))
                    Fail("Requested indexed content color was not retained.");
                // With no baseline (an inserted slot on the first pass), only the requested-field
                // checks above apply.
                if (prior == null) continue;
                // The expected full slot starts from the baseline, with re-evaluation allowed and
                // the index set to the slot's new position. Each requested field is then copied
                // from actual, so only unrequested fields take part in the final comparison.
                var expectedSlot = Evaluation(prior, actual) with {
                    content_index = i};
                if (expected.Attributes != null)
                {
                    expectedSlot = expectedSlot with {
                        block_attributes = expected.Attributes,
                        stored_text = actual.stored_text};
                    // After an attribute change, scale may reflow only when both sides use
                    // automatic scaling, and a changed scale adds a warning.
                    if (expectedSlot.auto_scale && actual.auto_scale)
                    {
                        if (!TableSizeVerification.Equal(expectedSlot.scale, actual.scale))
                            warnings.Add("TABLE_BLOCK_AUTOFIT_REFLOW: Native automatic block scaling changed after literal attribute/layout regeneration; current scale is observed. Review symbol fit and attribute readability.");
                        expectedSlot = expectedSlot with {
                            scale = actual.scale};
                    }
                }
                // With autoFit, the native layout decides both scale and the automatic-scaling
                // flag. Both are taken from actual, and a change only warns.
                if (expected.Block is { AutoFit: true })
                {
                    if (!TableSizeVerification.Equal(expectedSlot.scale, actual.scale) ||
                        expectedSlot.auto_scale != actual.auto_scale)
                        warnings.Add("TABLE_NATIVE_BLOCK_FIT_OBSERVED: Requested native autoFit resolved during layout; current block scale/automatic scaling are observed without an assumed numerical fit ratio.");
                    expectedSlot = expectedSlot with {
                        scale = actual.scale,
                        auto_scale = actual.auto_scale};
                }
                if (expected.Value != null)
                    expectedSlot = expectedSlot with {
                        data_type = actual.data_type,
                        unit_type = actual.unit_type,
                        native_value = actual.native_value,
                        double_bits = actual.double_bits,
                        stored_text = actual.stored_text
                    };
                if (expected.Format != null)
                    expectedSlot = expectedSlot with {
                        data_format = actual.data_format,
                        stored_text = actual.stored_text};
                if (expected.Rotation != null)
                    expectedSlot = expectedSlot with {
                        rotation = actual.rotation};
                if (expected.Scale != null)
                    expectedSlot = expectedSlot with {scale = actual.scale};
                if (expected.Height != null)
                    expectedSlot = expectedSlot with {
                        text_height = actual.text_height};
                if (expected.Font != null)
                    expectedSlot = expectedSlot with {
                        text_style_handle = actual.text_style_handle};
                if (expected.Color != null)
                    expectedSlot = expectedSlot with {
                        content_color = actual.content_color};
                // A new height or font may change an automatically scaled slot's scale, so the
                // actual scale is accepted there.
                if (expected.Height != null || expected.Font != null)
                {
                    if (expectedSlot.auto_scale && actual.auto_scale)
                        expectedSlot = expectedSlot with {
                            scale = actual.scale};
                }
                // Overrides are left out of the record comparison and checked below under a bit
                // mask.
                expectedSlot = expectedSlot with {
                    overrides = actual.overrides};
                // Override bits that may change are the planned Mask, 16384 when the cell's layout
                // was set, and the content bits the cell appearance allows. autoFit adds 8 and
                // 256. With Mask 6, bits 2 and 4 may differ and all others must match.
                var maxMask = expected.Mask |
                    (plan.Layouts.ContainsKey(flat) ? 16384 : 0) |
                    CadTableContentsAppearance365.ContentMask(
                        plan.Appearance.GetValueOrDefault(flat));
                if (expected.Block is { AutoFit: true }) maxMask |= 8 | 256;
                // Both the full-slot JSON comparison and the masked override comparison must pass,
                // otherwise the error reports the slot's origin.
                if (!Exact(expectedSlot, actual) || (prior.overrides &
                    ~maxMask) != (actual.overrides & ~maxMask))
                    Fail("Indexed editing changed an unselected slot, binding, readable Field/block data, layout or unrelated content override.",
                        new {
                            row = before.Cells[flat].row,
                            column = before.Cells[flat].column,
                            index = i,
                            origin = expected.Origin
                        });
                }
            }
        }
        /// <summary>
        /// One planned slot. Origin is its content index before the edit, or -1-action for an
        /// insert, and Prior is its captured state, null for inserts. The other fields are
        /// requested changes, where null means unchanged, and Mask holds the override bits allowed
        /// to change.
        /// </summary>
        private sealed record Expected(
            int Origin,
            CadTableContentsReader364.Slot Prior,
            TableContentAction364 Value = null,
            string Format = null,
            double? Rotation = null,
            double? Scale = null,
            int Mask = 0,
            double? Height = null,
            string Font = null,
            CadTableContentsReader364.ColorValue Color = null,
            TableContentAction364 Block = null,
            System.Text.Json.JsonElement? Attributes = null);

        /// <summary>
        /// The product of Prepare that every later step reads. Slots and Origins are indexed by
        /// flat cell, then slot position. FormattedCells, Layouts and Appearance are keyed by flat
        /// cell, and BlockActions and BlockValues by action index.
        /// </summary>
        private sealed record Plan(
            Expected[][] Slots,
            int[][] Origins,
            HashSet<int> FormattedCells,
            Dictionary<int, string> Layouts,
            Dictionary<int, TableCellFormatChanges> Appearance,
            CadTableFieldDeletion379.Selection FieldDeletion,
            CadTableBlockContents384.Selection Blocks,
            Dictionary<int, CadTableBlockContents384.Definition> BlockActions,
            Dictionary<int, Dictionary<string, string>> BlockValues);
    }
}
