/*
 * Edits scalar cell values, or reassigns the TableStyle, of a resident native Table, then proves
 * from a fresh read that only the requested things changed. Apply reads a snapshot, runs Validate,
 * captures Metadata, writes through the native Table API, regenerates layout, reads again, and
 * compares the two snapshots with VerifyValues or VerifyStyle plus the formula-field, topology and
 * identity checks. CheckSource runs the same read, validation and metadata steps without writing.
 * Comparisons serialise both sides with the shared Wire.Json options, and a failed check raises
 * NATIVE_TABLE_MISMATCH, which Apply rethrows with layout diagnostics. Cancellation is polled
 * between native calls and inside the per-cell, per-row and per-grid loops.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using AcGe = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadTableValueEditor336
{
    /// <summary>
    /// Compares two values by their JSON serialisation under Wire.Json, so records, arrays and
    /// JsonElements are equal only when every serialised property matches in value and in order.
    /// </summary>
    private static bool Exact(object first,object second) =>
        JsonSerializer.Serialize(first,Wire.Json)==JsonSerializer.Serialize(second,Wire.Json);
    /// <summary>
    /// Captures a snapshot with one fixed set of reader flags; the before, after and CheckSource
    /// reads all use it, so the snapshots they produce are comparable field by field.
    /// </summary>
    private static CadTableEditingReader.Snapshot Read(Table table,Action cancel) =>
        CadTableEditingReader.Capture(table,cancel,false,true,true,true);
    /// <summary>
    /// Looks up a cell in the row-major Cells array: with 3 columns, row 2 column 1 is index
    /// 2*3+1=7. Out-of-range coordinates fail with CELL_OUT_OF_RANGE instead of an index exception.
    /// </summary>
    private static CadTableEditingReader.CellValue Cell(CadTableEditingReader.Snapshot snapshot,int row,int column)
    {
        CadTableEditingReader.Need(row>=0 && column>=0 && row<snapshot.Rows && column<snapshot.Columns,
            "Selected cell is outside the current native table.","CELL_OUT_OF_RANGE");
        return snapshot.Cells[row*snapshot.Columns+column];
    }
    /// <summary>
    /// Returns the cell's content record from Values using the same row-major index, with no bounds
    /// check, so the cell must come from Cell or from the snapshot's own Cells. Callers treat a
    /// null entry as a cell without content.
    /// </summary>
    private static CadTableEditingReader.ContentValue Data(CadTableEditingReader.Snapshot snapshot,
        CadTableEditingReader.CellValue cell) => snapshot.Values[cell.row*snapshot.Columns+cell.column];
    /// <summary>
    /// Returns the cell's list of native override codes, indexed row-major like Cells; the
    /// verifiers compare these lists as a whole.
    /// </summary>
    private static int[] Overrides(CadTableEditingReader.Snapshot snapshot,CadTableEditingReader.CellValue cell) =>
        snapshot.CellOverrides[cell.row*snapshot.Columns+cell.column];
    /// <summary>
    /// Resolves a handle and accepts it only when the object is exactly a TableStyle (not a
    /// subclass), is owned by the drawing's table-style dictionary, and is listed there under a key
    /// without '|'. The walk continues after a match, so every entry pointing at the same id is
    /// checked for '|'.
    /// </summary>
    private static ObjectId Style(string handle,Database db,Transaction tr,Action cancel)
    {
        cancel();
        var id=CadStructureWriter.Find(db,handle);
        var styles=(DBDictionary)tr.GetObject(db.TableStyleDictionaryId,OpenMode.ForRead);
        var object_=tr.GetObject(id,OpenMode.ForRead) as TableStyle;
        CadTableEditingReader.Need(object_!=null && object_.GetType()==typeof(TableStyle) &&
            object_.OwnerId==db.TableStyleDictionaryId,
            "Select an existing local native TableStyle from get_structure table_styles.","STYLE_UNAVAILABLE");
        var indexed=false;
        foreach(DBDictionaryEntry entry in styles)
        {
            cancel();
            if(entry.Value!=id)
                continue;
            CadTableEditingReader.Need(!entry.Key.Contains('|'),
                "External TableStyle references need their owning adapter.","STYLE_UNAVAILABLE");
            indexed=true;
        }
        // A style owned by the dictionary but reachable through no entry is still refused.
        CadTableEditingReader.Need(indexed,"TableStyle is not indexed by this drawing's native style dictionary.",
            "STYLE_UNAVAILABLE");
        return id;
    }
    /// <summary>
    /// Builds a JSON record of the table's handle, owner, extension dictionary handle, buffered
    /// XData and formula-field ownership; Apply uses it as the baseline that
    /// CadTableFormulaField358.Verify compares after the write. Size is capped twice at 8388608
    /// bytes (8 MiB): a running total during buffering fails early, then the whole element is
    /// checked.
    /// </summary>
    internal static JsonElement Metadata(Table table,Transaction tr,Action cancel)
    {
        // The XData buffer is disposed on exit; a null buffer gives a null xdata field, not an
        // empty array.
        using var value=table.XData;
        long usedBytes=0;
        object[]? xdata=value==null?null:NativeOwnedMetadata.Buffer(value,cancel,item=>
        {
            cancel();
            // The total is captured by the callback and grows by each buffered item's serialised
            // size, e.g. items of 5 and 7 bytes leave it at 12.
            usedBytes+=JsonSerializer.SerializeToUtf8Bytes(item,Wire.Json).Length;
            CadTableEditingReader.Need(usedBytes<=8388608,
                "Table metadata exceeds the actual8MiB snapshot budget.","RESPONSE_LIMIT_EXCEEDED");
        },"buffer");
        // Bindings are read first because Owned takes them as input.
        var bindings=CadTableFormulaField358.Bindings(table,tr,cancel);
        var fieldOwned=CadTableFormulaField358.Owned(table,tr,cancel,bindings);
        var element=Wire.Element(new {handle=table.Handle.ToString(),owner_handle=table.OwnerId.Handle.ToString(),
            extension=table.ExtensionDictionary.IsNull?null:table.ExtensionDictionary.Handle.ToString(),
            xdata,owned=fieldOwned});
        // This second check covers the whole record, including handles and field ownership that
        // the per-item total does not count.
        CadTableEditingReader.Need(
            JsonSerializer.SerializeToUtf8Bytes(element,Wire.Json).Length<=8388608,
            "Table metadata exceeds the actual8MiB snapshot budget.","RESPONSE_LIMIT_EXCEEDED");
        return element;
    }
    /// <summary>
    /// Returns true at the first \F or \f run that reaches ';' with a non-empty name before any
    /// backslash or brace. In "a\Farial;b" the name starts at index 3 and ';' is at 8, so 8&gt;3
    /// gives true; the first run closed by ';' decides the result. The loop stops one short of the
    /// end so the character after a backslash always exists.
    /// </summary>
    private static bool InlineFont(string contents,Action cancel)
    {
        // Native MTEXT inline font runs start with \F or \f and end with ';'.
        // A visible-text check cannot prove every run, so the caller warns after checking text.
        for(var i=0;i<contents.Length-1;i++)
        {
            cancel();
            if(contents[i]!='\\')
                continue;
            // The pre-increment consumes the command letter, so an escaped backslash pair is
            // skipped as a unit and never opens a run.
            var command=contents[++i];
            if(command!='F' && command!='f')
                continue;
            var start=i+1;
            for(var j=start;j<contents.Length;j++)
            {
                cancel();
                if(contents[j]==';')
                    return j>start;
                // A backslash or brace before ';' ends this attempt, and the outer loop resumes
                // from the character after the command letter.
                if(contents[j] is '\\' or '{' or '}')
                    break;
            }
        }
        return false;
    }
    /// <summary>
    /// Adds warnings about glyph coverage of a cell's visible text (MTEXT formatting ignored) in a
    /// given text style, after passing that text through a fresh ModelInventoryBudget. A null
    /// style, or an SHX, big-font or typeface-less font, gives one warning and returns without a
    /// glyph check.
    /// </summary>
    private static void Coverage(Table table,CadTableEditingReader.CellValue cell,ObjectId style,
        Transaction tr,Action cancel,List<string> warnings)
    {
        cancel();
        var inline=InlineFont(cell.text,cancel);
        var text=table.GetTextString(cell.row,cell.column,0,FormatOption.IgnoreMtextFormat)!;
        new ModelInventoryBudget(cancel).Add(text);
        if(style.IsNull)
        {
            warnings.Add("TABLE_FONT_COVERAGE_UNVERIFIED: Native inherited text style is unresolved; review actual rendered text.");
            return;
        }
        var record=(TextStyleTableRecord)tr.GetObject(style,OpenMode.ForRead);
        if(record.IsShapeFile || !string.IsNullOrEmpty(record.BigFontFileName) ||
            string.IsNullOrWhiteSpace(record.Font.TypeFace))
        {
            warnings.Add("TABLE_FONT_COVERAGE_UNVERIFIED: Retained SHX/big-font or unresolved font needs its coverage adapter; review actual rendered text.");
            return;
        }
        // The empty-string call runs the style-level check on its own before the text is checked.
        // An unavailable check always becomes a warning; missing glyphs become one only when
        // inline font runs exist, since the base font is then not the only font in use, and
        // otherwise propagate and stop the edit.
        try
        {
            FontCoverage.Require(tr,style,string.Empty);
            cancel();
            FontCoverage.Require(tr,style,text);
        }
        catch(DomainException caught) when(caught.Error.code=="FONT_CHECK_UNAVAILABLE" ||
            (inline && caught.Error.code=="FONT_GLYPHS_MISSING"))
        {
            warnings.Add(caught.Error.code+": Table base-style glyph coverage is not fully verified; review actual rendered text.");
        }
        // Added even when the base-style check passed, because that check covers the base font
        // only.
        if(inline)
            warnings.Add("TABLE_INLINE_FONT_COVERAGE_UNVERIFIED: Native inline font runs remain retained; the visible-text base-font check does not prove coverage of each run. Review actual rendered text.");
    }
    /// <summary>
    /// Returns no warnings when the cell has no content, or when a non-null style equals the cell's
    /// current text style handle. An empty cell still calls FontCoverage.Require with an empty
    /// string, so a style-level failure still throws. Otherwise Coverage runs and duplicate
    /// warnings are removed by ordinal comparison.
    /// </summary>
    internal static string[] CheckFontCoverage(Table table,CadTableEditingReader.CellValue cell,ObjectId style,
        Transaction tr,Action cancel)
    {
        if(cell.content_count==0 || !style.IsNull && style.Handle.ToString()==cell.format?.text_style_handle)
        {
            if(cell.content_count==0)
                FontCoverage.Require(tr,style,string.Empty);
            return Array.Empty<string>(); // No stored visible text or actual format change was supplied.
        }
        var warnings=new List<string>();
        Coverage(table,cell,style,tr,cancel,warnings);
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Runs the pre-write checks and collects font-coverage warnings. The table must be resident in
    /// db, match the supplied token and have no persistent reactors. A style assignment needs
    /// format-editable anchor cells and a resolvable cell style for each content cell that inherits
    /// its text style; value edits need editable anchor cells and, for strings, glyphs in the
    /// cell's style.
    /// </summary>
    private static string[] Validate(Table table,CadTableEditingReader.Snapshot before,
        TableValueEditingSpec edit,Database db,Transaction tr,Action cancel)
    {
        var warnings=new List<string>();
        var id=table.ObjectId;
        CadTableEditingReader.Need(!id.IsNull && table.Database==db,
            "Value/style editing requires the exact resident native table.","OUT_OF_SCOPE");
        CadTableToken349.Require(table,before,edit.TableToken,edit.Operation,cancel);
        // Reactor ids are disposed after counting; any persistent reactor refuses the edit.
        using(var dependencies=table.GetPersistentReactorIds())
            CadTableEditingReader.Need(dependencies.Count==0,
                "Persistent table dependencies need their owning adapter.","UNSUPPORTED_TABLE_CONTENT");
        var style=edit.TableStyleHandle;
        if(style!=null)
        {
            // The handle is resolved with the full Style checks here, so an unusable style fails
            // before any write.
            var tableStyle=(TableStyle)tr.GetObject(Style(style,db,tr,cancel),OpenMode.ForRead);
            foreach(var cell in before.Cells)
            {
                cancel();
                // Only anchor cells are checked; the other cells of a merged range are skipped.
                if(!CadTableEditingReader.Anchor(cell))
                    continue;
                CadTableEditingReader.Need(cell.format_editable,
                    "TableStyle assignment touches protected native formatting.","UNSUPPORTED_TABLE_CONTENT");
                // Empty cells and cells without a format record have no text to check, so they
                // need no cell-style or font check.
                if(cell.content_count==0 || cell.format==null)
                    continue;
                // Maps the row type to its table_overrides code: title 18, header 19, data 20,
                // anything else 0. VerifyStyle tests the same codes as 18 plus the row-default
                // index for text_style_handle.
                var fontOverride=table.RowType(cell.row) switch
                {
                    RowType.TitleRow=>18,RowType.HeaderRow=>19,RowType.DataRow=>20,_=>0
                };
                // The cell keeps its own text style, and is skipped, when its content flags carry
                // bit 64, its override list holds 134, or the table overrides hold the row code;
                // VerifyStyle treats bit 64 and code 134 as an explicit text style too.
                var explicitFont=((Data(before,cell)?.overrides??0) & 64)!=0 ||
                    Overrides(before,cell).Contains(134) ||
                    before.Common.GetProperty("table_overrides").EnumerateArray()
                        .Any(value=>value.GetInt32()==fontOverride);
                if(explicitFont)
                    continue;
                var name=cell.format.cell_style;
                // A cell style name that is inherited but missing from the new TableStyle is
                // rejected before any write, so assignment never leaves a cell without a
                // resolvable style. An empty name falls back to the cell's row type.
                CadTableEditingReader.Need(name.Length==0 || tableStyle.CellStyles.Contains(name),
                    "The selected TableStyle lacks an inherited native cell-style name used by this table; choose a compatible style.","STYLE_UNAVAILABLE");
                // An empty name resolves by row type, a named cell style by that name; a null
                // result or a handle differing from the current one means the rendered font can
                // change, so Coverage runs.
                var after=name.Length==0 ? tableStyle.TextStyle(table.RowType(cell.row)) : tableStyle.TextStyle(name);
                if(after.IsNull || after.Handle.ToString()!=cell.format.text_style_handle)
                    Coverage(table,cell,after,tr,cancel,warnings);
            }
        }
        else
            foreach(var item in edit.Cells!)
            {
                cancel();
                // Coordinates are checked against the pre-edit snapshot, so a cell outside the
                // table fails before any write.
                var cell=Cell(before,item.Row,item.Column);
                CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell),
                    "Select a merged scalar cell by its top-left native anchor.","INVALID_ARGUMENT");
                CadTableEditingReader.Need(cell.content_editable && cell.format_editable,
                    "Selected scalar cell has protected native content or format.","UNSUPPORTED_TABLE_CONTENT");
                // Only String values are glyph-checked: an empty cell uses its cell-level text
                // style, a filled cell the style of content item 0. Nothing is caught here, so a
                // failure from Require stops the edit instead of warning.
                if(item.DataType=="String")
                    FontCoverage.Require(tr,cell.content_count==0 ?
                        table.TextStyle(item.Row,item.Column) :
                        table.GetTextStyleId(item.Row,item.Column,0),item.Value.GetString()!);
            }
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Runs Apply's pre-write steps (snapshot, Validate, Metadata) without writing; the warnings
    /// and the metadata record are discarded, so only a thrown failure reports a problem.
    /// </summary>
    internal static void CheckSource(Table table,TableValueEditingSpec edit,Database db,Transaction tr,Action cancel)
    {
        var snapshot=Read(table,cancel);
        Validate(table,snapshot,edit,db,tr,cancel);
        Metadata(table,tr,cancel);
    }
    /// <summary>
    /// Checks after an appearance edit that each cell's content is unchanged apart from what
    /// NormalizeEvaluation adjusts and the override bits the request names: alignment 16, colour
    /// 32, text style 64, height 128, background 512. A request with only TextHeight gives 128, so
    /// bit 128 may change while a change in bit 16 fails.
    /// </summary>
    internal static void VerifyAppearanceContents(CadTableEditingReader.Snapshot before,
        CadTableEditingReader.Snapshot after,TableEditingSpec edit,Action cancel)
    {
        // Equal lengths let the row-major lookups below address the same cell in both snapshots.
        CadTableEditingReader.Need(before.Values.Length==after.Values.Length,
            "Native appearance changed cell-content dimensions.","NATIVE_TABLE_MISMATCH");
        foreach(var cell in before.Cells)
        {
            cancel();
            var old=Data(before,cell);var current=Data(after,Cell(after,cell.row,cell.column));
            // SingleOrDefault throws if the request lists the same cell twice; an unrequested cell
            // gets mask 0, so none of its override bits may change.
            var request=edit.Cells?.SingleOrDefault(value=>value.Row==cell.row &&
                value.Column==cell.column)?.Properties;
            var explicitBit=request==null?0:(request.Alignment==null?0:16)|
                (request.ColorAci==null&&request.ColorRgb==null?0:32)|
                (request.TextStyleHandle==null?0:64)|
                (request.TextHeight==null?0:128)|
                (request.Background==null?0:512);
            // Current's override word is copied into the normalised old record, so Exact checks
            // everything else and the overrides are compared separately outside the allowed mask.
            // A cell with no old content must still have none.
            var contentMatch=old!=null ? current!=null &&
                Exact(CadTableFormulaEditor343.NormalizeEvaluation(old,current)
                    with{overrides=current.overrides},current) &&
                (old.overrides & ~explicitBit)==(current.overrides & ~explicitBit) :
                current==null;
            CadTableEditingReader.Need(contentMatch,
                "Native appearance changed raw scalar values/types/units, rotation/scale or unrelated content overrides.",
                "NATIVE_TABLE_MISMATCH");
        }
    }
    /// <summary>
    /// Performs the edit in the given transaction and returns warnings, with change holding the
    /// observed cell changes. It validates, records metadata and identity, writes either the
    /// TableStyle or each cell's value, type and format, regenerates layout and block, reads again,
    /// refreshes formula evaluation for edited cells, then verifies. Any failed check throws before
    /// return.
    /// </summary>
    internal static string[] Apply(Table table,TableValueEditingSpec edit,Database db,Transaction tr,
        Action cancel,int operationIndex,EntityRef target,out TableCellChange change)
    {
        var before=Read(table,cancel);
        var warnings=Validate(table,before,edit,db,tr,cancel).ToList();
        var initialMetadata=Metadata(table,tr,cancel);
        // Id and owner are recorded so the write can be proven to have edited the table in place.
        var original=table.ObjectId;
        var originalOwner=table.OwnerId;
        if(edit.TableStyleHandle!=null)
        {
            cancel();
            // The style is resolved again at write time with the same checks Validate ran.
            table.TableStyle=Style(edit.TableStyleHandle,db,tr,cancel);
        }
        else
            foreach(var item in edit.Cells!)
            {
                cancel();
                // Reads the JSON value as the type matching DataType: String as string, Long as
                // Int32, anything else as double; a value that does not fit makes the JsonElement
                // getter throw.
                object value=item.DataType switch
                {
                    "String"=>item.Value.GetString()!,
                    "Long"=>item.Value.GetInt32(),
                    _=>item.Value.GetDouble()
                };
                // A formula is cleared first so the new value is stored as plain content;
                // VerifyValues later requires formula to be null.
                if(Data(before,Cell(before,item.Row,item.Column))?.formula!=null)
                {
                    table.SetFormula(item.Row,item.Column,0,string.Empty);cancel();
                }
                // An empty cell takes the cell-level SetValue; a cell with contents has content
                // index 0 replaced.
                if(table.Cells[item.Row,item.Column].Contents.Count==0)
                    table.SetValue(item.Row,item.Column,value);
                else
                    table.SetValue(item.Row,item.Column,0,value);
                cancel();
                // The value must exist before typed native content can accept the required unit.
                table.SetDataType(item.Row,item.Column,0,
                    new DataTypeParameter(Enum.Parse<DataType>(item.DataType),
                        Enum.Parse<UnitType>(item.UnitType)));
                cancel();
                // The format is written even when empty; VerifyValues then accepts the stored
                // format the table resolves and warns about it.
                table.SetDataFormat(item.Row,item.Column,0,item.DataFormat);
            }
        // Layout and block are regenerated before the second read so row heights, column widths
        // and generated text in the after snapshot reflect the edit.
        cancel();table.GenerateLayout();
        cancel();table.RecomputeTableBlock(true);
        cancel();var after=Read(table,cancel);
        // For value edits, the edited cells go through formula evaluation, which may add warnings
        // and returns the snapshot used from here on.
        if(edit.Cells!=null)
            after=CadTableFormulaEvaluation.AfterWrite(table,tr,after,
                edit.Cells.Select(cell=>(cell.Row,cell.Column)),warnings,cancel);
        try
        {
        // After a style assignment, each single-content anchor cell whose text style handle
        // changed is checked against its new style, from the actual result rather than Validate's
        // pre-write estimate.
        if(edit.TableStyleHandle!=null)
            foreach(var cell in after.Cells)
            {
                cancel();
                if(!CadTableEditingReader.Anchor(cell) || cell.content_count!=1 || cell.format==null)
                    continue;
                if(Cell(before,cell.row,cell.column).format?.text_style_handle!=cell.format.text_style_handle)
                    Coverage(table,cell,CadStructureWriter.Find(db,cell.format.text_style_handle),
                        tr,cancel,warnings);
            }
        // Values are verified from a regenerated read, never from the requested flags/order.
        var changed=edit.TableStyleHandle==null ? edit.Cells!.Select(cell=>(cell.Row,cell.Column)).ToArray() :
            Array.Empty<(int,int)>();
        // changed holds the edited coordinates for value edits and is empty for style assignment;
        // it is passed twice here and again to ObservedChanges. Warnings reach Verify only for
        // value edits, and the returned snapshot is the baseline VerifyValues compares against.
        var finalSnapshot=CadTableFormulaField358.Verify(initialMetadata,Metadata(table,tr,cancel),before,after,changed,changed,
            cancel,edit.Cells==null?null:warnings);
        // Added whenever either snapshot holds a native formula field, whether or not this edit
        // touched that cell.
        if(before.Values.Any(value=>value?.native_formula_field!=null) ||
            after.Values.Any(value=>value?.native_formula_field!=null))
            warnings.Add("TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.");
        // Unchanged id and owner show the table was neither replaced nor moved to another space.
        CadTableEditingReader.Need(table.ObjectId==original && table.OwnerId==originalOwner,
            "Native scalar/style editing changed table identity, owning space or retained owned metadata.",
            "NATIVE_TABLE_MISMATCH");
        // A true result means row heights or column widths changed; that is reported as a warning,
        // not a failure.
        if(CadTableNativeLayout356.VerifyTopology(before,after,cancel))
            warnings.Add("TABLE_NATIVE_LAYOUT_REFLOWED: Native scalar/style layout changed observed row heights or column widths. Read current geometry.row_heights/column_widths and inspect readability/spacing; topology, stored raw values/types/units/formulas, merge/protection, explicit appearance, identity/owner and requested style remain checked. Explicit resize requests retain their own size verification.");
        // Style edits compare the raw before and after snapshots; value edits use finalSnapshot
        // from Verify as the before side.
        if(edit.TableStyleHandle!=null)
            VerifyStyle(before,after,edit.TableStyleHandle,cancel);
        else VerifyValues(finalSnapshot,after,edit.Cells!,cancel,warnings);
        CadTableFormulaEditor343.ObserveEvaluation(before,after,cancel,warnings);
        change=CadTableEditingReader.ObservedChanges(operationIndex,target,before,after,changed,cancel);
        // When either snapshot holds a formula, warnings pass through BoundedWarnings; otherwise
        // they are only de-duplicated ordinally.
        return before.Values.Any(value=>value?.formula!=null) || after.Values.Any(value=>value?.formula!=null)
            ? CadTableFormulaEditor343.BoundedWarnings(warnings,cancel)
            : warnings.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch(DomainException failure) when(failure.Error.code=="NATIVE_TABLE_MISMATCH")
        {
            // Only mismatch failures are rethrown with diagnostics from both snapshots; other
            // exceptions, and those raised before the try, propagate unchanged.
            throw CadTableNativeLayout356.WithDiagnostics(failure,before,after,cancel);
        }
    }
    /// <summary>
    /// Proves a value edit changed only the selected cells, and only as requested. The table-level
    /// common JSON must be identical as raw text. Unselected cells must match apart from
    /// formula-driven text and evaluation, with identical override lists; selected cells must hold
    /// one non-formula content with the requested type, unit, format and raw value, keeping their
    /// other content fields and cell properties.
    /// </summary>
    private static void VerifyValues(CadTableEditingReader.Snapshot before,CadTableEditingReader.Snapshot after,
        TableNumericCellEdit[] selected,Action cancel,List<string> warnings)
    {
        CadTableEditingReader.Need(before.Common.GetRawText()==after.Common.GetRawText(),
            "Native scalar edit changed table placement, root display, style or unrelated defaults.",
            "NATIVE_TABLE_MISMATCH");
        // ToDictionary throws on a repeated coordinate, so one cell cannot be requested twice.
        var requested=selected.ToDictionary(cell=>(cell.Row,cell.Column));
        foreach(var old in before.Cells)
        {
            cancel();
            var current=Cell(after,old.row,old.column);
            if(!requested.TryGetValue((old.row,old.column),out var request))
            {
                var previous=Data(before,old);var now=Data(after,current);
                // Text of a cell whose old content had a formula can be regenerated by
                // recomputation, so current text is substituted before comparing.
                var projectedOld=old with {text=previous?.formula!=null?current.text:old.text};
                var formulaNormalized=previous==null ? now==null :
                    now!=null && Exact(CadTableFormulaEditor343.NormalizeEvaluation(previous,now),now);
                CadTableEditingReader.Need(Exact(projectedOld,current) &&
                    formulaNormalized && Exact(Overrides(before,old),Overrides(after,current)),
                    "Native scalar edit changed an unselected stored expression, independent raw input or stored formatting.",
                    "NATIVE_TABLE_MISMATCH");
                continue;
            }
            var content=Data(after,current);
            // An empty requested format accepts whatever format the table stored; a non-empty one
            // must match exactly.
            CadTableEditingReader.Need(content!=null && content.formula==null &&
                content.data_type==request.DataType && content.unit_type==request.UnitType &&
                current.content_count==1 && current.format!=null &&
                (request.DataFormat.Length==0 || current.format.data_format==request.DataFormat),
                "Native scalar datatype, unit or format differs from the explicit request.",
                "NATIVE_TABLE_MISMATCH");
            if(request.DataFormat.Length==0 && current.format.data_format.Length!=0)
                warnings.Add("TABLE_DEFAULT_FORMAT_NORMALIZED: Native empty/default format resolved to an observed stored format at cell "+
                    "" + request.Row + "," + request.Column +
                    "; inspect its data_format and rendered value. This is not a raw-value mismatch.");
            // Doubles are compared by their 64-bit pattern as 16 uppercase hex digits, so 0.0 and
            // -0.0 differ; 1.0 must be stored as 3FF0000000000000. Strings and Int32 values
            // compare by value.
            CadTableEditingReader.Need(request.DataType=="String" ? content.native_value.GetString()==request.Value.GetString() :
                request.DataType=="Long" ? content.native_value.GetInt32()==request.Value.GetInt32() :
                content.double_bits==BitConverter.DoubleToInt64Bits(request.Value.GetDouble()).ToString("X16"),
                "Native scalar raw value differs from the supplied value.","NATIVE_TABLE_MISMATCH");
            var oldContent=Data(before,old);
            if(oldContent!=null)
            {
                // expected starts from the old content, takes from the new the fields a value
                // write changes, and must then equal the new content exactly. Scale comes from the
                // new content only when a formula was replaced and both sides use automatic scale.
                var expected=oldContent with
                {
                    data_type=content.data_type,unit_type=content.unit_type,
                    native_value=content.native_value,double_bits=content.double_bits,
                    overrides=content.overrides,formula=null,evaluation_unavailable_reason=null,
                    native_content_type="Value",native_formula_field=null,
                    scale=oldContent.formula!=null && oldContent.auto_scale && content.auto_scale ? content.scale : oldContent.scale
                };
                // overrides was copied into expected, so it is checked here: only the low two bits
                // may differ, e.g. old 0x41 to new 0x42 passes, old 0x41 to new 0x01 fails.
                CadTableEditingReader.Need(Exact(expected,content) &&
                    (oldContent.overrides & ~3)==(content.overrides & ~3),
                    "Numeric replacement changed unrequested native content formatting/override bits.",
                    "NATIVE_TABLE_MISMATCH");
                // Do not compare explicit scale flags across the arbitrary formula
                // baseline: an automatic formula scale is not exact user INTENT.
                if(oldContent.formula!=null && oldContent.auto_scale && content.auto_scale &&
                   oldContent.scale!=content.scale)
                    warnings.Add("TABLE_AUTOMATIC_SCALE_REFLOWED: Native automatic scale changed after intentional formula-to-scalar replacement; the requested raw value, stored format and unrelated overrides remain checked.");
            }
            // Code 148 is dropped from both lists, so it alone may appear or vanish on a selected
            // cell; the other codes must match in the same order.
            var oldOverrides=Overrides(before,old).Where(value=>value!=148).ToArray();
            var newOverrides=Overrides(after,current).Where(value=>value!=148).ToArray();
            // The cell record must equal the old one except for text, a content count of 1 and the
            // data_format inside format.
            var cleaned=old with {text=current.text,content_count=1,format=old.format!=null ?
                old.format with{data_format=current.format.data_format}:null};
            CadTableEditingReader.Need(Exact(oldOverrides,newOverrides) && Exact(cleaned,current),
                "Numeric replacement changed merge state, protection or unrequested cell/grid appearance.",
                "NATIVE_TABLE_MISMATCH");
        }
    }
    /// <summary>
    /// Asserts equality only for an explicitly overridden property; inherited properties may take
    /// the new style's value.
    /// </summary>
    private static void Explicit(bool selected,object? old,object? current,string message)
    {
        if(selected)
            CadTableEditingReader.Need(Exact(old,current),message,"NATIVE_TABLE_MISMATCH");
    }
    /// <summary>
    /// Proves a TableStyle assignment changed only inherited appearance. An expected copy of the
    /// old common JSON gets the new style handle, and each global, row-default and grid property
    /// whose code is absent from table_overrides takes its value from after; the result must equal
    /// after.Common exactly. Each cell must then keep its content, merge, protection and override
    /// list, and its explicitly overridden format properties.
    /// </summary>
    internal static void VerifyStyle(CadTableEditingReader.Snapshot before,
        CadTableEditingReader.Snapshot after,string style,Action cancel)
    {
        var expectedCommon=before.Common.EnumerateObject().ToDictionary(p=>p.Name,
            p=>p.Value.Clone(),StringComparer.Ordinal);
        expectedCommon["table_style_handle"]=Wire.Element(style);
        // Despite its name, this set holds the table's override codes: a property may take the new
        // style's value only when its code is absent.
        var inherited=before.Common.GetProperty("table_overrides").EnumerateArray()
            .Select(value=>value.GetInt32()).ToHashSet();
        // Global codes are fixed at 1 to 5 with no row offset.
        foreach(var (global,code) in new[]{("is_title_suppressed",1),("is_header_suppressed",2),
            ("flow_direction",3),("horizontal_cell_margin",4),("vertical_cell_margin",5)})
            if(!inherited.Contains(code))
                expectedCommon[global]=after.Common.GetProperty(global).Clone();
        var rowDefaults=new List<JsonElement>();
        var row=0;
        foreach(var preRow in before.Common.GetProperty("row_defaults").EnumerateArray())
        {
            cancel();
            // Rows and grids of after are paired by position, so counts and order must match; an
            // extra trailing entry in after is caught by the final Exact.
            var postRow=after.Common.GetProperty("row_defaults")[row];
            var expectedRow=preRow.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone(),
                StringComparer.Ordinal);
            // Row codes are base plus row index, e.g. text_style_handle in row 2 is 18+2=20;
            // data_type and unit_type share base 24, so one code holds both.
            foreach(var (name,code) in new[]{("content_color",6),("background_none",9),
                ("background_color",12),("alignment",15),("text_style_handle",18),("text_height",21),
                ("data_type",24),("unit_type",24)})
                if(!inherited.Contains(code+row))
                    expectedRow[name]=postRow.GetProperty(name).Clone();
            var rowGrids=new List<JsonElement>();
            var grid=0;
            foreach(var preGrid in preRow.GetProperty("grids").EnumerateArray())
            {
                cancel();
                var postGrid=postRow.GetProperty("grids")[grid];
                var expectedGrid=preGrid.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone(),
                    StringComparer.Ordinal);
                // Grid codes are base plus row*6 plus grid index, with bases 40 colour, 70
                // lineweight and 100 visibility; row 1 grid 2 colour is 40+6+2=48.
                if(!inherited.Contains(40+row*6+grid))
                    expectedGrid["color"]=postGrid.GetProperty("color").Clone();
                // Row 0 grid 4 lineweight is also held when code 73 is present, which is 70+0*6+3,
                // the code of row 0 grid 3.
                if(!inherited.Contains(70+row*6+grid) &&
                    !(row==0 && grid==4 && inherited.Contains(73)))
                    expectedGrid["lineweight"]=postGrid.GetProperty("lineweight").Clone();
                if(!inherited.Contains(100+row*6+grid))
                    expectedGrid["visibility"]=postGrid.GetProperty("visibility").Clone();
                rowGrids.Add(Wire.Element(expectedGrid));grid++;
            }
            expectedRow["grids"]=Wire.Element(rowGrids);rowDefaults.Add(Wire.Element(expectedRow));row++;
        }
        expectedCommon["row_defaults"]=Wire.Element(rowDefaults);
        CadTableEditingReader.Need(Exact(Wire.Element(expectedCommon),after.Common),
            "TableStyle assignment changed placement/root appearance or explicit native table overrides.",
            "NATIVE_TABLE_MISMATCH");
        foreach(var old in before.Cells)
        {
            cancel();
            var current=Cell(after,old.row,old.column);
            var oldContent=Data(before,old);
            var newContent=Data(after,current);
            // Text is taken from current when content exists, since restyling can regenerate it,
            // and format is taken from current so only the explicit checks below constrain it.
            var oldProjected=old with
            {
                text=oldContent!=null ? current.text : old.text,
                format=current.format
            };
            CadTableEditingReader.Need(Exact(oldProjected,current) &&
               Exact(Overrides(before,old),Overrides(after,current)),
               "TableStyle assignment changed raw content/types/units, merge state, protection or explicit override inventory.",
               "NATIVE_TABLE_MISMATCH");
            if(oldContent!=null && newContent!=null)
            {
                // Explicit static content survives native reassignment; only
                // inherited formatting may correctly change throughout the table.
                var expected=CadTableFormulaEditor343.NormalizeEvaluation(oldContent,newContent) with
                {
                    rotation=(oldContent.overrides & 4)!=0 ? oldContent.rotation : newContent.rotation,
                    scale=(oldContent.overrides & 8)!=0 ? oldContent.scale : newContent.scale,
                    auto_scale=(oldContent.overrides & 256)!=0 ? oldContent.auto_scale : newContent.auto_scale
                };
                CadTableEditingReader.Need(Exact(expected,newContent),
                    "TableStyle assignment changed raw native content or explicit content overrides.",
                    "NATIVE_TABLE_MISMATCH");
            }
            else CadTableEditingReader.Need(oldContent==null && newContent==null,
                "Native style assignment created or removed cell content.","NATIVE_TABLE_MISMATCH");
            var oldFormat=old.format;
            if(oldFormat!=null && current.format is {} newFormat)
            {
                // Each property counts as explicit when either the content flag bit or the cell
                // override code marks it; fill state and fill colour share bit 512 but use codes
                // 131 and 132.
                var explicitOverrides=new HashSet<int>(Overrides(before,old));
                var explicitFlags=oldContent?.overrides ?? 0;
                Explicit((explicitFlags & 2)!=0,oldFormat.data_format,newFormat.data_format,
                    "TableStyle assignment changed an explicit scalar data format.");
                Explicit((explicitFlags & 16)!=0 || explicitOverrides.Contains(130),oldFormat.alignment,
                    newFormat.alignment,"Explicit cell alignment changed.");
                Explicit((explicitFlags & 32)!=0 || explicitOverrides.Contains(133),oldFormat.content_color,
                    newFormat.content_color,"Explicit content color changed.");
                Explicit((explicitFlags & 64)!=0 || explicitOverrides.Contains(134),oldFormat.text_style_handle,
                    newFormat.text_style_handle,"Explicit text style changed.");
                Explicit((explicitFlags & 128)!=0 || explicitOverrides.Contains(135),oldFormat.text_height,
                    newFormat.text_height,"Explicit text height changed.");
                Explicit((explicitFlags & 512)!=0 || explicitOverrides.Contains(131),oldFormat.background_none,
                    newFormat.background_none,"Explicit fill state changed.");
                Explicit((explicitFlags & 512)!=0 || explicitOverrides.Contains(132),oldFormat.background_color,
                    newFormat.background_color,"Explicit fill color changed.");
                for(var edge=0;edge<4;edge++)
                {
                    // Edges 0 to 3 test content bits 11, 10, 13 and 12 in that order; edge 0 needs
                    // bit 1<<11, which is 2048.
                    var flag=edge switch{0=>11,1=>10,2=>13,_=>12};
                    Explicit((explicitFlags & (1<<flag))!=0,oldFormat.margins[edge],
                        newFormat.margins[edge],"Explicit cell margin changed.");
                }
                foreach(var grid in oldFormat.grids)
                {
                    cancel();
                    // Each old grid line must appear exactly once in the new format with an
                    // unchanged override word, and each set bit from 1 to 32 holds its matching
                    // line property.
                    var newGrid=newFormat.grids.Single(value=>value.line==grid.line);
                    CadTableEditingReader.Need(grid.overrides==newGrid.overrides,
                        "Native style assignment removed explicit grid overrides.","NATIVE_TABLE_MISMATCH");
                    Explicit((grid.overrides & 1)!=0,grid.line_style,newGrid.line_style,
                        "Explicit grid line style changed.");
                    Explicit((grid.overrides & 2)!=0,grid.lineweight,newGrid.lineweight,
                        "Explicit grid weight changed.");
                    Explicit((grid.overrides & 4)!=0,grid.linetype_handle,newGrid.linetype_handle,
                        "Explicit grid linetype changed.");
                    Explicit((grid.overrides & 8)!=0,grid.color,newGrid.color,"Explicit grid color changed.");
                    Explicit((grid.overrides & 16)!=0,grid.visibility,newGrid.visibility,
                        "Explicit grid visibility changed.");
                    Explicit((grid.overrides & 32)!=0,grid.double_spacing,newGrid.double_spacing,
                        "Explicit grid spacing changed.");
                }
            }
        }
    }
}
