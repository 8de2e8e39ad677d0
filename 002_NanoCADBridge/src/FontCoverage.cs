/*
 * Checks that text drawn with a text style can be decoded and measured by the GDI font check
 * before a typeface change, then applies the change. Resolve validates the target style, walks
 * every entity in every block record through Visit, collects the strings drawn with that style and
 * runs GdiFontCoverage.Require on them with the requested typeface. Visit sorts an entity by kind:
 * it sends checkable text to a visit callback and reasons it could not check to an unverified
 * callback. RequireEntity reuses Visit to check one entity against its own styles, Apply sets the
 * new family, and RefreshDimensions recomputes the dimensions tied to a style.
 */
namespace NanoCADBridge;

using System; using System.Collections.Generic;
using NanoCAD.Contracts; using Teigha.DatabaseServices; using Teigha.GraphicsInterface;

/// <summary>Refuses text style changes unless GDI can decode and measure every concrete rendered glyph.</summary>
static class FontCoverage
{
  public static void Require(Transaction tr, ObjectId style, string text)
  {
    // A null style id means there is nothing to check, so the method returns without error.
    if (style.IsNull) return;
    var record = (TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead);
    var font = record.Font;
    // Shape-file and big-font styles skip the GDI check silently here; RequireEntity screens them
    // first so that they raise a warning instead.
    if (!record.IsShapeFile && string.IsNullOrEmpty(record.BigFontFileName))
      GdiFontCoverage.Require(font.TypeFace, font.Bold, font.Italic, text);
  }
  public static ObjectId DimensionStyle(Dimension dimension)
  { using var data = dimension.GetDimstyleData(); return data.Dimtxsty; }
  public static TextStyleTableRecord Resolve(SetTextStyleFontEdit edit, Database db, Transaction tr, Action cancel, Action<string>? warning = null)
  {
    var style = tr.GetObject(CadStructureWriter.Find(db, edit.Handle), OpenMode.ForRead) as TextStyleTableRecord;
    // Only a local, horizontal, non-shape style owned by this database's text style table and
    // without a big font can be changed.
    if (style == null || style.IsDependent || style.IsVertical || style.IsShapeFile || style.OwnerId != db.TextStyleTableId || !string.IsNullOrEmpty(style.BigFontFileName))
      throw new DomainException("UNSUPPORTED_STYLE_TYPE", "Font change requires an ordinary horizontal local text style without a big font.");
    // Refuses the edit when the style's current typeface no longer matches what the caller
    // expected, for example after another change to the style.
    if (TextStyleMetadata.DescribeTypeface(style.Font.TypeFace) != edit.ExpectedTypeface)
      throw new DomainException("STYLE_CHANGED", "Typeface differs from expected_typeface.");
    // The required text starts the string to check, and each string collected later is also passed
    // to the budget.
    var text = new System.Text.StringBuilder(edit.RequiredText); var budget = new ModelInventoryBudget(cancel); budget.Add(edit.RequiredText);
    // Ordinal set so that each distinct unverified reason reaches warning once.
    var notices = new HashSet<string>(StringComparer.Ordinal);
    var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
    foreach (ObjectId bid in blocks)
      foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead))
      { cancel(); FontCoverage.Visit(tr, tr.GetObject(id, OpenMode.ForRead), (styleId, value) => {
        // Only text rendered with the target style is collected; text in other styles is ignored.
        if (styleId == style.ObjectId) { budget.Add(value); text.Append(value); } },
        (styleId, reason) => { if (styleId == style.ObjectId && notices.Add(reason)) warning?.Invoke(reason); }, cancel); }
    // Glyphs are measured in the requested typeface with the style's bold and italic flags. Only
    // an unavailable check is turned into a warning; any other DomainException propagates.
    try { GdiFontCoverage.Require(edit.Typeface, style.Font.Bold, style.Font.Italic, text.ToString()); }
    catch (DomainException exception) when (exception.Error.code == "FONT_CHECK_UNAVAILABLE")
    { warning?.Invoke("FONT_CHECK_UNAVAILABLE: Requested font availability or required glyph coverage could not be verified; review actual rendered text."); }
    return style;
  }
  public static void Visit(Transaction tr, DBObject entity, Action<ObjectId, string> visit, Action<ObjectId, string>? unverified = null, Action? cancel = null)
  {
    void MTextValue(MText text)
    {
      var contents = text.Contents; new ModelInventoryBudget(cancel).Add(contents); cancel?.Invoke();
      var plain = MTextContent.PlainText(contents); cancel?.Invoke();
      // A null plain text means the contents could not be decoded, so the text is reported as
      // unverified and never visited.
      if (plain == null) unverified?.Invoke(text.TextStyleId, "MTEXT_VISIBLE_TEXT_UNVERIFIED: Stored Contents cannot be fully decoded by the conservative text adapter; raw control codes were not checked as glyphs. Review actual rendered text.");
      else if (InlineFont(contents, cancel)) unverified?.Invoke(text.TextStyleId, "MTEXT_INLINE_FONT_COVERAGE_UNVERIFIED: Base font availability is checked separately; retained inline font runs are not verified as base-style glyphs. Review actual rendered text.");
      else visit(text.TextStyleId, plain);
    }
    cancel?.Invoke();
    // Release runs in finally, so the acquired MText is released even when it is null or
    // MTextValue throws.
    if (entity is DBText t && NativeAttributeMText377.IsMultiline(t)) { var text = NativeAttributeMText377.Acquire(t); try { if (text != null) MTextValue(text); } finally { NativeAttributeMText377.Release(text); } }
    else if (entity is DBText single) visit(single.TextStyleId, single.TextString);
    else if (entity is MText mtext) MTextValue(mtext);
    else if (entity is FeatureControlFrame tolerance) unverified?.Invoke(tolerance.TextStyleId, "TOLERANCE_NATIVE_GLYPHS_UNVERIFIED: Native GD&T control codes/glyph runs are not interpreted as literal base-font text; review actual native frame glyphs.");
    else if (entity is Dimension dimension) visit(DimensionStyle(dimension), dimension.DimensionText);
    else if (entity is MLeader leader && leader.ContentType == ContentType.MTextContent)
    {
      var text = leader.MText;
      // Only a wrapper without a database id is accepted, so the using block disposes an object no
      // database owns.
      if (text != null && !text.ObjectId.IsNull) throw new DomainException("API_EXCEPTION", "MLeader.MText returned a resident wrapper; native ownership is unresolved.");
      using (text) { if (text != null) MTextValue(text); }
    }
    else if (entity is Table table) { for (int row = 0; row < table.Rows.Count; row++) for (int col = 0; col < table.Columns.Count; col++) for (int content = 0; content < table.Cells[row, col].Contents.Count; content++) { cancel?.Invoke(); if (table.GetContentTypes(row, col, content) == CellContentTypes.Value) visit(table.GetTextStyleId(row, col, content), table.GetTextString(row, col, content)); } }
    else if (entity is BlockReference block) foreach (ObjectId id in block.AttributeCollection) FontCoverage.Visit(tr, tr.GetObject(id, OpenMode.ForRead), visit, unverified, cancel);
  }
  static bool InlineFont(string contents, Action? cancel)
  {
    // The loop stops one short of the end, so contents[++index] stays in range after a trailing
    // backslash.
    for (int index = 0; index < contents.Length - 1; index++)
    {
      cancel?.Invoke();
      if (contents[index] != '\\') continue;
      char code = contents[++index]; if (code is not ('F' or 'f')) continue;
      for (int cursor = index + 1; cursor < contents.Length; cursor++)
      {
        cancel?.Invoke();
        // A semicolon ends the run, and a non-empty name counts as an inline font: "\Farial;" has
        // its ';' at 7, and 7 > 2 gives true. "\F;" gives false.
        if (contents[cursor] == ';') return cursor > index + 1;
        // A new code or brace before any ';' ends this run unterminated, and the outer scan moves
        // on.
        if (contents[cursor] is '\\' or '{' or '}') break;
      }
    }
    return false;
  }
  public static void RequireEntity(Transaction tr, DBObject entity, Action<string>? warning = null, Action? cancel = null)
  {
    var notices = new HashSet<string>(StringComparer.Ordinal);
    void Ack(string reason) { if (notices.Add(reason)) warning?.Invoke(reason); }
    // A null style id, a shape or big-font style, or a blank typeface only adds a warning; every
    // other style is sent through Require.
    void Check(ObjectId id, string value) { if (id.IsNull) Ack("FONT_CHECK_UNAVAILABLE: Native base text style is unresolved; review actual rendered text."); else { var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
      if (style.IsShapeFile || !string.IsNullOrEmpty(style.BigFontFileName) || string.IsNullOrWhiteSpace(style.Font.TypeFace))
        Ack("FONT_CHECK_UNAVAILABLE: SHX/big-font availability and glyph coverage need their native font adapter; review actual rendered text.");
      else try { FontCoverage.Require(tr, id, value); }
        catch (DomainException exception) when (exception.Error.code == "FONT_CHECK_UNAVAILABLE") { Ack("FONT_CHECK_UNAVAILABLE: Base font availability or glyph coverage could not be verified; review actual rendered text."); } } }
    // Unverified text still runs Check with empty text, so the base style is examined before the
    // reason itself is reported.
    Visit(tr, entity, Check,
      (id, reason) => { Check(id, string.Empty); Ack(reason); }, cancel);
  }
  public static void RefreshDimensions(Database db, Transaction tr, ObjectId style, Action cancel)
  {
    // Matching dimensions are gathered during a read-only scan and opened for write only in the
    // second loop.
    var ids = new List<ObjectId>();
    var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
    foreach (ObjectId bid in blocks)
      foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead))
      { cancel(); var entity = tr.GetObject(id, OpenMode.ForRead) as Dimension; if (entity != null && DimensionStyle(entity) == style) ids.Add(id); }
    foreach (ObjectId id in ids) { cancel(); ((Dimension)tr.GetObject(id, OpenMode.ForWrite)).RecomputeDimensionBlock(true); }
  }
  public static void Apply(TextStyleTableRecord style, SetTextStyleFontEdit edit)
  {
    var old = style.Font;
    // Only the family changes; bold, italic, character set and pitch are copied from the current
    // descriptor.
    style.Font = new FontDescriptor(edit.Typeface, old.Bold, old.Italic, old.CharacterSet, old.PitchAndFamily);
    // Reading the font back confirms the setter kept the requested family; otherwise the edit
    // fails with FONT_UNAVAILABLE.
    if (style.Font.TypeFace != edit.Typeface) throw new DomainException("FONT_UNAVAILABLE", "Native font setter did not retain the requested family.");
  }
}
