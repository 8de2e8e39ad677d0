/*
 * Builds and checks the appearance side of table cell edits: it resolves a text style by handle,
 * warns where font glyph coverage cannot be confirmed, merges successive format requests, applies
 * them, and then verifies the native readback. Cells are keyed by row*Columns+column against a
 * before snapshot, and grid edits on one cell can also change the neighbour that shares that
 * physical border. ValidateBorders rejects conflicting requests up front. VerifyFormat and
 * CellOverrideIds accept the edits of neighbouring cells on a shared border as explaining changes
 * seen on this cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.Colors;
using Teigha.DatabaseServices;
using static NanoCADBridge.CadTableContentsReader364;
namespace NanoCADBridge;
internal static class CadTableContentsAppearance365 {
 /// <summary>
 /// Compares by serializing both values with the shared Wire.Json options, so structurally equal
 /// records match even when they are distinct instances.
 /// </summary>
 static bool Same(object a, object b) => System.Text.Json.JsonSerializer.Serialize(a, Wire.Json) == System.Text.Json.JsonSerializer.Serialize(b, Wire.Json);
 /// <summary>
 /// With no RGB, ACI 0 maps to ByBlock and 256 to ByLayer, and any other index is kept as a plain
 /// ACI. The index must be non-null in that branch.
 /// </summary>
 internal static Color NativeColor(int? aci, RgbColor rgb) => rgb is null ? Color.FromColorIndex(aci == 0 ? ColorMethod.ByBlock : aci == 256 ? ColorMethod.ByLayer : ColorMethod.ByAci, (short)aci!.Value) : Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue);
 /// <summary>
 /// Builds the wire form that readback should show. ByBlock and ByLayer carry no index, so ACI 5
 /// gives ("aci", 5, null) while ACI 0 gives ("by_block", null, null).
 /// </summary>
 internal static ColorValue ExpectedColor(int? aci, RgbColor rgb) => rgb is null ? new(aci == 0 ? "by_block" : aci == 256 ? "by_layer" : "aci", aci is 0 or 256 ? null : aci, null) : new("true_color", null, rgb.Channels());
 internal static ObjectId Font(string handle, Database db, Transaction tr, Action cancel) {
  cancel();
  ObjectId id = CadStructureWriter.Find(db, handle); var record = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
  // Rejects xref-dependent, shape-file, vertical and '|'-named styles, and also records owned by
  // another table or of a derived type.
  Need(record?.GetType() == typeof(TextStyleTableRecord) && record.OwnerId == db.TextStyleTableId && !record.IsDependent && !record.IsShapeFile && !record.IsVertical && !record.Name.Contains('|'),"Indexed font must be an existing ordinary horizontal local native text style.","STYLE_UNAVAILABLE");
  return id;
 }
 internal static string[] Coverage(string font, string raw, Database db, Transaction tr, Action cancel) {
  // Re-resolves the style through Font so that the same style checks and the cancel call come
  // first.
  var id = Font(font,db,tr,cancel); var record=(TextStyleTableRecord)tr.GetObject(id,OpenMode.ForRead); var warnings=new System.Collections.Generic.List<string>();
  // A big font or a blank typeface ends the check early with one warning, and no glyph check runs.
  if (!string.IsNullOrEmpty(record.BigFontFileName) || string.IsNullOrWhiteSpace(record.Font.TypeFace)) { return new[]{"TABLE_FONT_COVERAGE_UNVERIFIED: Retained SHX/big-font or unresolved typeface needs its existing coverage adapter; review rendered text."}; }
  // Scans for \F or \f font switches. Complex formatting means a non-empty argument ends in ';'
  // before any backslash or brace, as in \Farial;, but not \F;. The inner loop skips the key
  // character by pre-incrementing i.
  cancel(); string visible=MTextContent.PlainText(raw); cancel(); bool complexFormatting=false; for(int i=0;i<raw.Length-1;i++) { cancel(); if(raw[i]=='\\') { char key=raw[++i]; if(key=='F' || key=='f') { for(int j=i+1;j<raw.Length;j++) { cancel(); if(raw[j]==';') { complexFormatting = j>i+1; break; } if(raw[j]=='\\' || raw[j]=='{' || raw[j]=='}') break; } if(complexFormatting) break; } } }
  // The empty-string check tests the typeface itself. Visible text is checked only when it is
  // known and not switched to other fonts. Only FONT_CHECK_UNAVAILABLE is turned into a warning,
  // and other domain errors still propagate.
  try { FontCoverage.Require(tr,id,string.Empty); if(visible!=null && !complexFormatting) FontCoverage.Require(tr,id,visible); } catch(DomainException e) when(e.Error.code=="FONT_CHECK_UNAVAILABLE") { warnings.Add("TABLE_FONT_COVERAGE_UNVERIFIED: Existing font availability/glyph engine could not verify this typeface; review rendered text."); }
  if(visible==null || complexFormatting) warnings.Add("TABLE_INLINE_FONT_COVERAGE_UNVERIFIED: Raw contents/runs are retained; conservative visible text or per-run font coverage is unavailable. Review actual rendered text.");
  return warnings.ToArray();
 }
 internal static TableCellFormatChanges Merge(TableCellFormatChanges before, TableCellFormatChanges after) {
  // Grid edits are keyed by line name with ordinal comparison. A repeated line within before.Grids
  // makes ToDictionary throw.
  if(before is null) return after; var byLine=(before.Grids??Array.Empty<TableGridFormatChanges>()).ToDictionary(g=>g.Line,StringComparer.Ordinal);
  // Non-null fields of the later edit win. Colour is replaced as an ACI/RGB pair, so a later ACI
  // clears an earlier RGB.
  foreach(var edit in after.Grids??Array.Empty<TableGridFormatChanges>()) { if(!byLine.TryGetValue(edit.Line,out var old)) byLine.Add(edit.Line,edit); else { bool color=edit.ColorAci.HasValue || edit.ColorRgb is not null; byLine[edit.Line]=old with{Visible=edit.Visible??old.Visible,Lineweight=edit.Lineweight??old.Lineweight,ColorAci=color?edit.ColorAci:old.ColorAci,ColorRgb=color?edit.ColorRgb:old.ColorRgb}; } }
  return before with{Alignment=after.Alignment??before.Alignment,Background=after.Background??before.Background,Grids=byLine.Values.ToArray()};
 }
 /// <summary>
 /// Sets 16 when alignment is requested and 512 when a background is requested, giving 528 for
 /// both.
 /// </summary>
 internal static int ContentMask(TableCellFormatChanges value) => (value?.Alignment is null ? 0 : 16)|(value?.Background is null ? 0 : 512);
 /// <summary>
 /// Alignment is parsed by its CellAlignment member name. Background and grids are left to
 /// CadTableAppearanceEditor.
 /// </summary>
 internal static void Apply(Table t,int row,int col,TableCellFormatChanges p,Database db,Transaction tr,Action c){ if(p.Alignment!=null){ c(); t.SetAlignment(row,col,Enum.Parse<CellAlignment>(p.Alignment)); } CadTableAppearanceEditor.Apply(t,row,col,p,db,tr,c); }
 static TableCellRangeSpec Bounds(CellValue c)=>c.merged_range??new(c.row,c.column,c.row,c.column);
 /// <summary>
 /// Two edges are one physical border when they face each other across adjacent rows or columns and
 /// the spans overlap. For example, a cell at row 3, columns 1 to 2 has a top edge shared with the
 /// bottom of a cell at row 2, column 2, because 2+1==3, 2&lt;=2 and 1&lt;=2.
 /// </summary>
 static bool Shared(CellValue a,string line,CellValue b,string other)=>((line,other) switch{("HorizontalTop","HorizontalBottom")=>Bounds(b).BottomRow+1==Bounds(a).TopRow && Bounds(b).LeftColumn<=Bounds(a).RightColumn && !(Bounds(a).LeftColumn>Bounds(b).RightColumn),("HorizontalBottom","HorizontalTop")=>Bounds(a).BottomRow+1==Bounds(b).TopRow && Bounds(b).LeftColumn<=Bounds(a).RightColumn && !(Bounds(a).LeftColumn>Bounds(b).RightColumn),("VerticalLeft","VerticalRight")=>Bounds(b).RightColumn+1==Bounds(a).LeftColumn && Bounds(b).TopRow<=Bounds(a).BottomRow && !(Bounds(a).TopRow>Bounds(b).BottomRow),("VerticalRight","VerticalLeft")=>Bounds(a).RightColumn+1==Bounds(b).LeftColumn && Bounds(b).TopRow<=Bounds(a).BottomRow && !(Bounds(a).TopRow>Bounds(b).BottomRow),_=>false});
 /// <summary>
 /// Lineweight sets 2, colour sets 8 and visibility sets 16. These match the grid override bits
 /// that Matches allows to change.
 /// </summary>
 static int Mask(TableGridFormatChanges edit)=>(edit.Lineweight.HasValue?2:0)|((edit.ColorAci.HasValue||edit.ColorRgb is not null)?8:0)|(edit.Visible.HasValue?16:0);
 internal static bool HasColor(TableGridFormatChanges edit)=>edit.ColorAci.HasValue||edit.ColorRgb is not null;
 static bool Matches(GridValue old,GridValue actual,TableGridFormatChanges? direct,TableGridFormatChanges[] shared)
 { int bits=((direct is null)?shared:shared.Prepend(direct).ToArray()).Aggregate(0,(bits,edit)=>bits|Mask(edit)); if((old.overrides&~bits)!=(actual.overrides&~bits)) return false;
  // A direct colour must be read back exactly. Without one, the colour may stay unchanged or take
  // the value of any neighbour edit on the shared border.
  bool color=direct is not null && HasColor(direct) ? Same(actual.color,ExpectedColor(direct.ColorAci,direct.ColorRgb)) : Same(actual.color,old.color)||shared.Any(edit=>HasColor(edit)&&Same(actual.color,ExpectedColor(edit.ColorAci,edit.ColorRgb)));
  bool lw=direct?.Lineweight is {} d ? actual.lineweight==d : actual.lineweight==old.lineweight||shared.Any(edit=>edit.Lineweight==actual.lineweight);
  bool vis=direct?.Visible is {} v ? actual.visibility==(v?"Visible":"Invisible") : actual.visibility==old.visibility||shared.Any(edit=>edit.Visible is {} bit && actual.visibility==(bit?"Visible":"Invisible"));
  // After the four editable fields are copied over, every other grid property must be identical to
  // the old value.
  return color && lw && vis && Same(old with{overrides=actual.overrides,color=actual.color,lineweight=actual.lineweight,visibility=actual.visibility},actual);
 }
 internal static void ValidateBorders(Snapshot before,Dictionary<int,TableCellFormatChanges> changes,Action cancel)
 { foreach(var left in changes) foreach(var right in changes) { cancel(); if(left.Key>=right.Key)continue;
   // Properties left null on either side never conflict. Colours conflict only when both edits set
   // one and their expected wire forms differ.
   foreach(var a in left.Value.Grids??Array.Empty<TableGridFormatChanges>()) foreach(var b in right.Value.Grids??Array.Empty<TableGridFormatChanges>()) { cancel(); if(Shared(before.Cells[left.Key],a.Line,before.Cells[right.Key],b.Line)) Need(!(a.Visible is {} sameVisible && b.Visible is {} otherVisible && sameVisible!=otherVisible) && !(a.Lineweight is {} sameWeight && b.Lineweight is {} otherWeight && sameWeight!=otherWeight) && (!(HasColor(a) && HasColor(b)) || Same(ExpectedColor(a.ColorAci,a.ColorRgb),ExpectedColor(b.ColorAci,b.ColorRgb))),"Final cell requests assign conflicting appearance to the same physical shared border.","INVALID_ARGUMENT"); } } }
 internal static FormatValue VerifyFormat(Snapshot before,CellValue cell,FormatValue prior,FormatValue actual,Dictionary<int,TableCellFormatChanges> changes,Action cancel)
 { changes.TryGetValue(checked(cell.row*before.Columns+cell.column),out var request); var expected=prior with{alignment=request?.Alignment??prior.alignment}; if(request?.Background is {} background) expected=expected with{background_none=background.None,background_color=background.None?actual.background_color:ExpectedColor(background.ColorAci,background.ColorRgb)}; Need(Same(expected with{grids=actual.grids},actual),"Native cell appearance changed an unrequested default/margin or failed alignment/background readback.","NATIVE_TABLE_MISMATCH");
   // Each prior line must appear exactly once in actual. Shared edits come from every changed
   // cell, but a cell's own edges never satisfy the adjacency test.
   foreach(var old in prior.grids) { cancel(); var now=actual.grids.Single(g=>g.line==old.line); var direct=request?.Grids?.SingleOrDefault(g=>g.Line==old.line); var shared=new List<TableGridFormatChanges>(); foreach(var entry in changes) { cancel(); foreach(var edit in entry.Value.Grids??Array.Empty<TableGridFormatChanges>()) if(Shared(before.Cells[entry.Key],edit.Line,cell,old.line)) shared.Add(edit); } Need(Matches(old,now,direct,shared.ToArray()),"Native grid appearance failed requested properties or changed an unrelated line/property.","NATIVE_TABLE_MISMATCH"); }
  return expected with{grids=actual.grids}; }
 internal static HashSet<int> CellOverrideIds(Snapshot before,CellValue cell,Dictionary<int,TableCellFormatChanges> changes,Action cancel)
 { var ids=new HashSet<int>(); changes.TryGetValue(checked(cell.row*before.Columns+cell.column),out var direct); if(direct?.Alignment is not null) ids.Add(130); if(direct?.Background is not null) { ids.Add(131); ids.Add(132); }
  // The offset i is 0 for top, 1 for right, 2 for bottom and 3 for left. Colour, lineweight and
  // visibility add 136+i, 140+i and 144+i, from this cell's own edit on that line or from a
  // neighbour's edit on the shared border.
  foreach(var entry in changes) foreach(var edit in entry.Value.Grids??Array.Empty<TableGridFormatChanges>()) foreach(var line in new[]{"HorizontalTop","VerticalRight","HorizontalBottom","VerticalLeft"}){ cancel(); if(entry.Key==cell.row*before.Columns+cell.column && edit.Line==line || Shared(before.Cells[entry.Key],edit.Line,cell,line)) { int i=line switch{"HorizontalTop"=>0,"VerticalRight"=>1,"HorizontalBottom"=>2,_=>3}; if(edit.ColorAci is not null||edit.ColorRgb is not null) ids.Add(136+i); if(edit.Lineweight is not null) ids.Add(140+i); if(edit.Visible is not null) ids.Add(144+i); } }
  return ids; }
}
