/*
 * Applies a batch of per-cell layout edits (cell style, margins, data format, rotation, automatic
 * scale, manual scale) to a native Table, then proves that nothing else changed. CheckSource runs
 * the same reads and checks that Apply performs before writing, so problems show up without any
 * write. Apply takes a before snapshot and validates it. It records identity, owner, document
 * defaults, owned metadata and, when a cell style is requested, the style's captured token. It
 * then writes each change, regenerates the layout, rereads, and compares everything. Verify
 * rebuilds an expected copy of the before snapshot from the requested changes and requires the
 * after snapshot to match, turning tolerated native reflow into warnings. cancel is invoked
 * between steps so a long edit can stop at any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using static NanoCADBridge.CadTableEditingReader;

namespace NanoCADBridge;
static class CadTableCellLayoutEditor340 {
 /// <summary>
 /// Order is Top, Left, Bottom, Right, the same order Margins returns and MarginBits uses, so index
 /// i names one side in all three arrays.
 /// </summary>
 static readonly CellMargins[] Sides = {
  CellMargins.Top, CellMargins.Left, CellMargins.Bottom, CellMargins.Right
 };
 /// <summary>
 /// Mask ORs bit i in when side i is requested; for example, requesting only Left and Right gives
 /// 1024 | 4096 = 5120.
 /// </summary>
 static readonly int[] MarginBits = {
  2048, 1024, 8192, 4096
 };
 /// <summary>
 /// Used for both the before and after snapshots, so both are captured with the same flags and can
 /// be compared field by field.
 /// </summary>
 static Snapshot Read(Table table, Action cancel) =>
  CadTableEditingReader.Capture(
   table, cancel, false, true, true, true);
 /// <summary>
 /// Compares serialized JSON text under Wire.Json, so equality is structural over the serialized
 /// members rather than by reference.
 /// </summary>
 static bool Exact(object first, object second) =>
  JsonSerializer.Serialize(first, Wire.Json) ==
  JsonSerializer.Serialize(second, Wire.Json);
 /// <summary>
 /// Indexes the row-major cell array after a bounds check; with 3 columns, row 2 column 1 maps to
 /// 2*3+1 = 7, and checked raises OverflowException if the product overflows.
 /// </summary>
 static CellValue Cell(Snapshot state, int row, int column) {
  Need(row >= 0 && column >= 0 && row < state.Rows && column < state.Columns,
    "Selected cell is outside the current native table.",
    "CELL_OUT_OF_RANGE");
  return state.Cells[checked(row * state.Columns + column)];
 }
 static int Offset(Snapshot state, CellValue cell) =>
  checked(cell.row * state.Columns + cell.column);
 /// <summary>
 /// A null margins object yields four nulls, which callers read as "leave every side unchanged".
 /// </summary>
 static double?[] Margins(TableCellMargins340? margins) =>
  new double?[] { margins?.Top, margins?.Left, margins?.Bottom, margins?.Right };
 /// <summary>
 /// Apply compares the raw JSON text of this value before and after writing, requiring that the
 /// edit left the current layer, styles, tile mode and current space unchanged.
 /// </summary>
 static JsonElement Defaults(Database db) => Wire.Element(new {
  layer = db.Clayer.Handle.ToString(),
  text_style = db.Textstyle.Handle.ToString(),
  dim_style = db.Dimstyle.Handle.ToString(),
  table_style = db.Tablestyle.Handle.ToString(),
  mleader_style = db.MLeaderstyle.Handle.ToString(),
  db.TileMode,
  block = db.CurrentSpaceId.Handle.ToString()
 });
 /// <summary>
 /// Builds the set of content override bits a request may change; Verify clears these with ~mask
 /// before comparing. Setting DataFormat and Rotation gives 2|4 = 6. A CellStyle request adds no
 /// bit.
 /// </summary>
 static int Mask(TableCellLayoutProperties340 p) {
  int mask = (p.DataFormat is null ? 0 : 2) |
   (p.Rotation is null ? 0 : 4) |
   (p.Scale is null ? 0 : 8) |
   (p.AutoScale is null ? 0 : 256);
  var margins = Margins(p.Margins);
  for (int i = 0; i < 4; i++) if (margins[i] is not null) mask |= MarginBits[i];
  return mask;
 }
 /// <summary>
 /// Accepts only a style whose runtime type is exactly TableStyle, owned by this drawing's
 /// table-style dictionary. The loop visits every entry, so each key that maps to the style must
 /// lack '|', and at least one key must map to it.
 /// </summary>
 static TableStyle Style(Table table, Database db,
  Transaction tr, Action cancel) {
  cancel();
  var style = tr.GetObject(table.TableStyle, OpenMode.ForRead);
  Need(style is TableStyle && style.GetType() == typeof(TableStyle) &&
   style.OwnerId == db.TableStyleDictionaryId,
   "Cell-style defaults require the current exact local TableStyle.",
   "STYLE_UNAVAILABLE");
  bool indexed = false;
  var dictionary = (DBDictionary)tr.GetObject(
   db.TableStyleDictionaryId, OpenMode.ForRead);
  foreach (DBDictionaryEntry entry in dictionary) {
   cancel();
   if (entry.Value == table.TableStyle) {
    Need(!entry.Key.Contains('|'),
     "External TableStyle requires its owning route.",
     "STYLE_UNAVAILABLE");
    indexed = true;
   }
  }
  Need(indexed,
   "Current TableStyle is not indexed by this drawing's native dictionary.",
   "STYLE_UNAVAILABLE");
  return (TableStyle)style;
 }
 /// <summary>
 /// Checks that the table is resident in this database, that the token matches, and that there are
 /// no persistent reactors, then checks each requested cell. The style is looked up lazily, at most
 /// once. Returns deduplicated warnings.
 /// </summary>
 static string[] Validate(Table table, Snapshot before,
  TableCellLayoutEdit340 edit, Database db,
  Transaction tr, Action cancel) {
  Need(table.ObjectId.IsNull == false && table.Database == db,
   "Cell layout requires the exact resident native Table.",
   "OUT_OF_SCOPE");
  CadTableToken349.Require(
   table, before, edit.TableToken, edit.Operation, cancel);
  using (var reactors = table.GetPersistentReactorIds())
   Need(reactors.Count == 0,
    "Persistent table dependencies require their owning adapter.",
    "UNSUPPORTED_TABLE_CONTENT");
  TableStyle style = null;
  var warnings = new List<string>();
  foreach (var change in edit.Cells) {
   cancel();
   var cell = Cell(before, change.Row, change.Column);
   var p = change.Properties;
   Need(Anchor(cell), "Select merged cell layout by its top-left native anchor.",
    "INVALID_ARGUMENT");
   Need(cell.format_editable && cell.format is not null,
    "Selected cell has protected/unavailable native formatting.",
    "UNSUPPORTED_TABLE_CONTENT");
   // Apply writes these three properties to Contents[0], so exactly one existing content is
   // required.
   if (p.Rotation is not null || p.Scale is not null || p.AutoScale is not null)
    Need(cell.content_count == 1,
     "Rotation/scale/auto_scale requires one existing native scalar; do not invent content in an empty cell.",
     "INVALID_ARGUMENT");
   if (p.CellStyle is not null) {
    style ??= Style(table, db, tr, cancel);
    Need(style.CellStyles.Contains(p.CellStyle),
     "Select an exact existing cell-style name from the current TableStyle.",
     "STYLE_UNAVAILABLE");
    int index = Offset(before, cell);
    // Selects a table-level override code for the row type; other row types get 0, which the
    // comparison below then looks for.
    int fontOverride = table.RowType(cell.row) switch {
     RowType.TitleRow => 18,
     RowType.HeaderRow => 19,
     RowType.DataRow => 20,
     _ => 0
    };
    // The font coverage check against the requested style's text style runs only when none of
    // these override indicators is present and the cell holds one content.
    bool readerObservesPrototype =
     ((before.Values[index]?.overrides ?? 0) & 64) != 0 ||
     before.CellOverrides[index].Contains(134) ||
     before.Common.GetProperty("table_overrides").EnumerateArray()
      .Any(value => value.GetInt32() == fontOverride);
    if (!readerObservesPrototype && cell.content_count == 1)
     warnings.AddRange(CadTableValueEditor336.CheckFontCoverage(
      table, cell, style.TextStyle(p.CellStyle), tr, cancel));
   }
  }
  return warnings.Distinct(StringComparer.Ordinal).ToArray();
 }
 /// <summary>
 /// Discards the warnings: this path only has to hit the same failures Apply would hit before any
 /// write.
 /// </summary>
 internal static void CheckSource(Table table, TableCellLayoutEdit340 edit,
  Database db, Transaction tr, Action cancel) {
  var before = Read(table, cancel);
  Validate(table, before, edit, db, tr, cancel);
  CadTableValueEditor336.Metadata(table, tr, cancel);
  if (edit.Cells.Any(cell => cell.Properties.CellStyle is not null))
   CadTableStyleWriter337.Capture(Style(table, db, tr, cancel), tr, cancel);
 }
 internal static string[] Apply(Table table, TableCellLayoutEdit340 edit,
  Database db, Transaction tr, Action cancel) {
  var before = Read(table, cancel);
  var warnings = Validate(table, before, edit, db, tr, cancel).ToList();
  // Captured before any write so that the checks after recompute compare against the untouched
  // state.
  var owned = CadTableValueEditor336.Metadata(table, tr, cancel);
  var handle = table.ObjectId;
  var owner = table.OwnerId;
  var prototypes = Defaults(db);
  var styleBefore = edit.Cells.Any(
    cell => cell.Properties.CellStyle is not null)
   ? CadTableStyleWriter337.Capture(
    Style(table, db, tr, cancel), tr, cancel)
   : null;
  foreach (var change in edit.Cells) {
   cancel();
   int row = change.Row, col = change.Column;
   var p = change.Properties;
   // Style assignment comes before margin and format writes, so explicit values in the same change
   // are written after it.
   if (p.CellStyle is string styleName) {
    table.SetCellStyle(row, col, styleName);
    cancel();
   }
   var margins = Margins(p.Margins);
   for (int i = 0; i < 4; i++) if (margins[i] is double margin) {
    cancel();
    table.SetMargin(row, col, Sides[i], margin);
   }
   if (p.DataFormat is string format) {
    cancel();
    // An empty cell uses the cell-level overload; otherwise the format goes to content index 0.
    if (table.Cells[row, col].Contents.Count == 0)
     table.SetDataFormat(row, col, format);
    else
     table.SetDataFormat(row, col, 0, format);
   }
   if (p.Rotation is double angle) {
    cancel();
    // IEEERemainder wraps the angle into [-π, π]; for example, 7 becomes about 7 - 6.283 = 0.717.
    // Verify compares sine and cosine, so the wrapped value still matches the request.
    table.SetRotation(row, col, 0, Math.IEEERemainder(angle, Math.PI * 2));
   }
   if (p.AutoScale is bool auto) {
    cancel();
    table.Cells[row, col].Contents[0].IsAutoScale = auto;
   }
   if (p.Scale is double scale) {
    cancel();
    table.Cells[row, col].Contents[0].Scale = scale;
   }
  }
  cancel();
  // Layout generation and block recompute run before the reread, so the after snapshot reflects
  // the recomputed table.
  table.GenerateLayout();
  cancel();
  table.RecomputeTableBlock(true);
  cancel();
  var after = Read(table, cancel);
  Need(table.ObjectId == handle && table.OwnerId == owner &&
   prototypes.GetRawText() == Defaults(db).GetRawText() &&
   owned.GetRawText() ==
    CadTableValueEditor336.Metadata(table, tr, cancel).GetRawText(),
   "Native cell layout changed table identity/owner, document current defaults/context or retained owned metadata.",
   "NATIVE_TABLE_MISMATCH");
  // Assigning a cell style must not change the reusable TableStyle itself, so its captured token
  // has to stay the same.
  if (styleBefore is not null)
   Need(styleBefore.Token == CadTableStyleWriter337.Capture(
     Style(table, db, tr, cancel), tr, cancel).Token,
    "Native cell-style assignment altered captured stored properties/metadata of its reusable TableStyle.",
    "NATIVE_TABLE_MISMATCH");
  Verify(before, after, edit, cancel, warnings);
  foreach (var change in edit.Cells) {
   cancel();
   var old = Cell(before, change.Row, change.Column);
   var now = Cell(after, change.Row, change.Column);
   // Only cells whose text style handle changed are checked again, using the old format together
   // with the new text style resolved from the drawing.
   if (now.content_count == 1 && old.format?.text_style_handle !=
      now.format?.text_style_handle)
    warnings.AddRange(CadTableValueEditor336.CheckFontCoverage(
     table, now with { format = old.format },
     CadStructureWriter.Find(db, now.format.text_style_handle),
     tr, cancel));
  }
  CadTableFormulaEditor343.ObserveEvaluation(
   before, after, cancel, warnings);
  // When any before value has a formula, the warnings go through the formula editor's bounding;
  // otherwise they are only deduplicated.
  return before.Values.Any(value => value?.formula is not null)
   ? CadTableFormulaEditor343.BoundedWarnings(warnings, cancel)
   : warnings.Distinct(StringComparer.Ordinal).ToArray();
 }
 /// <summary>
 /// Rows, columns and the common table block must match exactly. Every cell must then equal its
 /// expected form: the before cell plus its requested changes, with each requested property checked
 /// against the native result.
 /// </summary>
 static void Verify(Snapshot before, Snapshot after,
  TableCellLayoutEdit340 edit, Action cancel, List<string> warnings) {
  Need(before.Rows == after.Rows &&
   before.Columns == after.Columns &&
   before.Common.GetRawText() == after.Common.GetRawText(),
   "Native cell layout changed table topology/placement/root display or table-wide defaults.",
   "NATIVE_TABLE_MISMATCH");
  // Keyed by (Row, Column); duplicate coordinates in edit.Cells make ToDictionary throw.
  var requests = edit.Cells.ToDictionary(
   cell => (cell.Row, cell.Column));
  // Shallow copies whose slots are replaced by expected entries, giving the snapshot that
  // VerifyStyle compares against.
  var originalCells = (CellValue[])before.Cells.Clone();
  var originalValues = (ContentValue[])before.Values.Clone();
  var originalOverrides = (int[][])before.CellOverrides.Clone();
  foreach (var old in before.Cells) {
   cancel();
   int index = Offset(before, old);
   var now = Cell(after, old.row, old.column);
   var oldValue = before.Values[index];
   var newValue = after.Values[index];
   requests.TryGetValue((old.row, old.column), out var change);
   var p = change?.Properties;
   int mask = p is null ? 0 : Mask(p);
   // Applies to every cell, requested or not: the legacy override inventory must not change.
   Need(Exact(before.CellOverrides[index], after.CellOverrides[index]),
    "Native cell layout changed unrelated legacy cell override inventory.",
    "NATIVE_TABLE_MISMATCH");
   var format = old.format;
   if (p is not null) {
    Need(format is not null && now.format is not null,
     "Native cell formatting became unavailable.",
     "NATIVE_TABLE_MISMATCH");
    var nowFormat = now.format!;
    // Copied so that the before format is not mutated; each requested side adopts the observed
    // value only after the tolerance check passes.
    var margins = (double[])format.margins.Clone();
    var requestedMargins = Margins(p.Margins);
    for (int side = 0; side < 4; side++)
     if (requestedMargins[side] is double requested) {
      Need(TableSizeVerification.Equal(
        requested, nowFormat.margins[side]),
       "Native cell margin differs from the request.",
       "NATIVE_TABLE_MISMATCH");
      margins[side] = nowFormat.margins[side];
     }
    var dataFormat = format.data_format;
    if (p.DataFormat is string requested2) {
     // An empty request accepts whatever native format is stored, with a warning when that result
     // is non-empty.
     Need(requested2.Length == 0 || requested2 == nowFormat.data_format,
      "Native scalar data format differs from the explicit request.",
      "NATIVE_TABLE_MISMATCH");
     dataFormat = nowFormat.data_format;
     if (requested2.Length == 0 && dataFormat.Length != 0)
      warnings.Add(
       "TABLE_DEFAULT_FORMAT_NORMALIZED: Empty/default format resolved to native stored format at cell "
       + old.row + "," + old.column +
       "; inspect rendered value.");
    }
    if (p.CellStyle is string requestedStyle)
     Need(nowFormat.cell_style == requestedStyle,
      "Native cell-style name differs from the selected current style.",
      "NATIVE_TABLE_MISMATCH");
    format = format with {
     margins = margins,
     data_format = dataFormat,
     cell_style = p.CellStyle ?? format.cell_style
    };
   }
   // Layout edits must neither create nor remove scalar content.
   Need((oldValue is null) == (newValue is null),
    "Native layout created/removed scalar content.",
    "NATIVE_TABLE_MISMATCH");
   if (oldValue is not null && newValue is not null) {
    // With mask 6, bits 2 and 4 may differ; every other bit must be equal.
    Need((oldValue.overrides & ~mask) == (newValue.overrides & ~mask),
     "Native cell layout changed unrelated content override bits.",
     "NATIVE_TABLE_MISMATCH");
    // Starts from the normalized evaluation with the new override bits; each requested property
    // then adopts the observed value once it has been checked.
    var expected = CadTableFormulaEditor343.NormalizeEvaluation(
      oldValue, newValue) with { overrides = newValue.overrides };
    if (p?.Rotation is double requested) {
     // Comparing sine and cosine treats angles that differ by whole turns as equal.
     Need(TableSizeVerification.Equal(Math.Sin(requested),
       Math.Sin(newValue.rotation)) && TableSizeVerification.Equal(Math.Cos(requested),
       Math.Cos(newValue.rotation)),
      "Native rotation differs from requested radians.",
      "NATIVE_TABLE_MISMATCH");
     expected = expected with { rotation = newValue.rotation };
    }
    if (p?.AutoScale is bool auto) {
     Need(newValue.auto_scale == auto,
      "Native automatic scale flag differs from the request.",
      "NATIVE_TABLE_MISMATCH");
     expected = expected with { auto_scale = auto };
    }
    if (p?.Scale is double requestedScale) {
     Need(TableSizeVerification.Equal(
       requestedScale, newValue.scale),
      "Native manual content scale differs from the request.",
      "NATIVE_TABLE_MISMATCH");
     expected = expected with { scale = newValue.scale };
    } else if (newValue.auto_scale && oldValue.scale != newValue.scale) {
     // AutoScale is resolved by native content each time the parent table block
     // is recomputed; preserve the bounded observed result, but never widen the
     // raw scalar, position, format, formula, or unselected cell layout.
     expected = expected with { scale = newValue.scale };
     warnings.Add(
      "TABLE_AUTOMATIC_SCALE_REFLOWED: Native automatic content scale changed at cell "
      + old.row + "," + old.column +
      "; raw scalar content remains checked.");
    }
    originalValues[index] = expected;
    // With a style request, many format fields may change, so the exact check is skipped; the
    // expected value is still stored for VerifyStyle.
    if (p?.CellStyle is null)
     Need(Exact(expected, newValue),
      "Native layout changed raw scalar values/types/units or unrequested scalar formatting.",
      "NATIVE_TABLE_MISMATCH");
   }
   var expectedCell = old with {
    format = format,
    // Native GenerateLayout/dependency recompute may replace a formula's
    // visible evaluated text even when the stored formula scalar and selectors
    // are unchanged.
    text = oldValue?.formula is not null || p?.DataFormat is not null ||
     p?.CellStyle is not null ? now.text : old.text
   };
   originalCells[index] = expectedCell;
   if (p?.CellStyle is null)
    Need(Exact(expectedCell, now),
     "Native layout changed unselected content/merge/protection or unrequested cell/grid formatting.",
     "NATIVE_TABLE_MISMATCH");
  }
  var originalSnapshot = before with {
   Cells = originalCells, Values = originalValues,
   CellOverrides = originalOverrides
  };
  var nowSnapshot = after;
  var handle = before.Common.GetProperty("table_style_handle");
  CadTableValueEditor336.VerifyStyle(
   originalSnapshot, nowSnapshot, handle.GetString(), cancel);
  // Size reflow only produces a warning; topology and placement were already required to match
  // exactly.
  if (!Exact(before.RowHeights, after.RowHeights) ||
    !Exact(before.ColumnWidths, after.ColumnWidths))
   warnings.Add(
    "TABLE_MINIMUM_SIZE_REFLOWED: Native layout changed observed row/column sizes after requested cell layout; inspect actual table readability. Root placement/topology/raw values remain checked.");
 }
}
