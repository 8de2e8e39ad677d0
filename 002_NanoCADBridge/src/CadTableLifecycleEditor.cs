/*
 * Checks and performs native table edits on a Teigha Table inside the caller's transaction. The
 * edits are row/column insert and delete, merge and unmerge, literal text edits, and cell
 * formatting. Each path captures a snapshot, checks the table token, and runs Validate before
 * anything changes. Apply then captures again, and Verify compares the two snapshots cell by cell
 * so that only the requested change is accepted. CheckSource runs the same checks without
 * mutating, and cancel is invoked inside loops so long edits can be aborted.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using System.Linq;
using static NanoCADBridge.CadTableEditingReader;

namespace NanoCADBridge;

internal static class CadTableLifecycleEditor
{
    /// <summary>
    /// Routes every TableEditingSpec here, whatever its Operation string.
    /// </summary>
    internal static bool Handles(EditSpec edit) => edit is TableEditingSpec;

    /// <summary>
    /// Formatting and topology-validated operations request the detailed capture flags, and the
    /// third flag is off only for set_table_cell_format. Apply calls this before and after mutating
    /// with the same edit, so both snapshots use identical flags and can be compared.
    /// </summary>
    internal static CadTableEditingReader.Snapshot CaptureEdit(Table table, TableEditingSpec edit, Action cancel){bool detailed=edit.Operation=="set_table_cell_format"||TableTopologyValidation354.Handles(edit.Operation);return CadTableEditingReader.Capture(table,cancel,edit.Operation!="set_table_cell_format",detailed,detailed,detailed);}

    /// <summary>
    /// Performs the same capture, token check and validation as Apply, plus the topology editor's
    /// own check for operations it handles, without modifying the table.
    /// </summary>
    internal static void CheckSource(Table table, TableEditingSpec edit, Database db,Transaction tr, Action cancel)
    {
        var before = CaptureEdit(table,edit,cancel);
        RequireToken(table,before,edit,cancel);
        Validate(table,before,edit,db,tr,cancel);
        if(TableTopologyValidation354.Handles(edit.Operation))CadTableTopologyEditor354.CheckSource(table,edit,tr,cancel);
    }
    private static void RequireToken(Table table,CadTableEditingReader.Snapshot before,TableEditingSpec edit,Action cancel)=>CadTableToken349.Require(table,before,edit.TableToken,edit.Operation,cancel);
    /// <summary>
    /// Bounds-checks against the snapshot, then reads row-major storage: with 4 columns, cell (2,3)
    /// is element 11. The checked multiplication turns overflow into an exception instead of a
    /// wrong index.
    /// </summary>
    private static CadTableEditingReader.CellValue Cell(CadTableEditingReader.Snapshot before,int row,int column)
    {CadTableEditingReader.Need(row >= 0 && column >= 0 && row < before.Rows && column < before.Columns,"Cell is outside current table dimensions.","CELL_OUT_OF_RANGE"); return before.Cells[checked(row*before.Columns+column)];}
    /// <summary>
    /// Compares by serialized JSON form under the wire options, so values count as equal when their
    /// serialized content is equivalent, not by reference.
    /// </summary>
    private static bool Same(object first,object second)=>ModelParameterSnapshot.Equivalent(JsonSerializer.SerializeToElement(first,Wire.Json),JsonSerializer.SerializeToElement(second,Wire.Json));
    /// <summary>
    /// Fails with TABLE_FORMULA_REFERENCE_REMOVED when a delete would strip inputs from formulas
    /// that survive it. Cells that have a supplied replacement are exempt.
    /// </summary>
    private static void CheckDeletedReferences(CadTableEditingReader.Snapshot before,TableEditingSpec edit,bool rows,int index,int count,IReadOnlyList<TableCellRangeSpec> crossedMerges,Action cancel)
    {
        // A null replacement list counts as empty; lookups are keyed by (Row, Column).
        var replacements=(edit.FormulaReplacements??Array.Empty<TableFormulaReplacement354>()).Select(cell=>(cell.Row,cell.Column)).ToHashSet();
        List<object> impactedReferences=new();
        ModelInventoryBudget topologyBudget=new(cancel);
        foreach(var cell in before.Cells)
        {
            cancel();
            // The long comparison keeps index+count from overflowing. Cells inside the deleted
            // band disappear, so their formulas are not examined.
            int value=rows?cell.row:cell.column; if(value>=index&&value<(long)index+count)continue;
            if(replacements.Contains((cell.row,cell.column)))continue;
            var formula=before.Values[checked(cell.row*before.Columns+cell.column)]?.formula;
            if(formula is null)continue;
            // Remapping serves only as a probe: its result is discarded and only the
            // removed-reference error is collected, so every broken formula is reported together
            // instead of failing on the first.
            try{NativeTableFormula350.RemapStructural(formula,rows,false,index,count,cancel);}
            catch(DomainException error)when(error.Error.code=="TABLE_FORMULA_REFERENCE_REMOVED"){var issue=new{row=cell.row,column=cell.column,cell=NativeTableFormula343.CellName(new(cell.row,cell.column)),formula};topologyBudget.Add(issue);impactedReferences.Add(issue);}
        }
        // Crossed merges go into the same error payload, so both problems can be resolved in one
        // retry.
        if(impactedReferences.Count!=0){
            topologyBudget.Add(crossedMerges);
            throw new DomainException("TABLE_FORMULA_REFERENCE_REMOVED","Deletion removes inputs of the listed retained formulas. Supply replacements at the listed original anchors in final table coordinates and resolve any intersected merges.",false,new{impactedReferences,mergeRangesToResolve=crossedMerges});
        }
    }
    /// <summary>
    /// Accepts only the exact TextStyleTableRecord type owned by this database's text style table
    /// that is not dependent, not a shape file and not vertical; anything else fails as
    /// STYLE_UNAVAILABLE.
    /// </summary>
    private static ObjectId ResolveStyle(string handle,Database db,Transaction tr){var id=CadStructureWriter.Find(db,handle);var record=tr.GetObject(id,OpenMode.ForRead)as TextStyleTableRecord;CadTableEditingReader.Need(record is not null&&record.GetType()==typeof(TextStyleTableRecord)&&record.OwnerId==db.TextStyleTableId&&!record.IsDependent&&!record.IsShapeFile&&!record.IsVertical,"Cell text style must be an existing ordinary local native text style.","STYLE_UNAVAILABLE");return id;}
    private static void Validate(Table table,CadTableEditingReader.Snapshot before,TableEditingSpec edit,Database db,Transaction tr,Action cancel,List<string>? nativeFormatWarnings=null)
    {
        // Any persistent reactor on the table blocks every operation, including formatting.
        using(var reactors=table.GetPersistentReactorIds())CadTableEditingReader.Need(reactors.Count==0,"Native table lifecycle cannot modify unclassified persistent dependencies.","UNSUPPORTED_TABLE_CONTENT");
        // The kind is read from the name: an insert_ or delete_ prefix, and a _rows suffix selects
        // the row axis, otherwise columns.
        bool insert=edit.Operation.StartsWith("insert_",StringComparison.Ordinal),delete=edit.Operation.StartsWith("delete_",StringComparison.Ordinal),rows=edit.Operation.EndsWith("_rows",StringComparison.Ordinal);
        // Insert may use index equal to length, which appends; delete needs index < length and
        // index+count <= length. Example: on a 3x4 table, inserting 2 columns needs 3 value arrays
        // of 2 strings, and inserting 2 rows needs 2 arrays of 4.
        if(insert||delete){int length=rows?before.Rows:before.Columns;int index=edit.Index!.Value,count=edit.Count!.Value;CadTableEditingReader.Need(index<=length&&(insert||(index<length&&(long)index+count<=length)),"Row/column range is outside current table dimensions.","CELL_OUT_OF_RANGE");CadTableEditingReader.Need(!delete||count<length,"Leave at least one row/column; erase the Table itself to remove it completely.","INVALID_ARGUMENT");CadTableEditingReader.Need(!insert||(long)length+count<=int.MaxValue,"Native row/column count exceeds the SDK integer representation.","INVALID_ARGUMENT");if(insert)CadTableEditingReader.Need(rows?edit.Values.Length==count&&edit.Values.All(r=>r.Length==before.Columns):edit.Values.Length==before.Rows&&edit.Values.All(r=>r.Length==count),"Inserted literal values must cover the actual existing table's opposite axis.","INVALID_ARGUMENT");
            // A merge is crossed when an insert lands strictly inside it, or a delete overlaps it
            // without covering it all. With a merge over rows 2–4, inserting at 3 crosses it but
            // inserting at 2 or 5 does not. Deleting row 3 crosses it, while deleting rows 1–5
            // removes it whole.
            var crossedMerges=new List<TableCellRangeSpec>(); foreach(var merged in before.Cells.Select(c=>c.merged_range).OfType<TableCellRangeSpec>().Distinct()){int first=rows?merged.TopRow:merged.LeftColumn,last=rows?merged.BottomRow:merged.RightColumn;bool crosses=insert?index>first&&index<=last:index<=last&&(long)index+count-1>=first&&(index>first||(long)index+count-1<last);if(crosses)crossedMerges.Add(merged);}
            // Runs before the merge check so a formula error can also report the crossed merges.
            if(delete)CheckDeletedReferences(before,edit,rows,index,count,crossedMerges,cancel);
            CadTableEditingReader.Need(crossedMerges.Count==0,"The selected row/column change cuts an existing merged range; unmerge that exact range first.","INVALID_ARGUMENT");
            // Protection is checked only on anchor cells inside the deleted band.
            foreach(var cell in before.Cells.Where(c=>delete&&CadTableEditingReader.Anchor(c)&&(rows?c.row:c.column)>=index&&(rows?c.row:c.column)<(long)index+count)){cancel();CadTableEditingReader.Need(cell.content_editable&&cell.format_editable,"A selected native cell has protected content or formatting.","UNSUPPORTED_TABLE_CONTENT");}return;}
        var range=edit.Range;
        // Both corners are bounds-checked first. Merge needs every cell unmerged and editable,
        // with text only at the top-left. Any other operation here is treated as unmerge, which
        // needs every cell to report exactly this range and every non-anchor cell to be empty.
        if(range is not null){Cell(before,range.TopRow,range.LeftColumn);Cell(before,range.BottomRow,range.RightColumn);foreach(var cell in before.Cells.Where(c=>CadTableEditingReader.Contains(range,c.row,c.column))){cancel();if(edit.Operation=="merge_table_cells"){CadTableEditingReader.Need(cell.merged_range is null,"Merge selects an unmerged rectangle; unmerge an existing range explicitly first.","INVALID_ARGUMENT");CadTableEditingReader.Need(cell.content_editable&&cell.format_editable,"Selected cell has protected content or formatting.","UNSUPPORTED_TABLE_CONTENT");CadTableEditingReader.Need((cell.row==range.TopRow&&cell.column==range.LeftColumn)||cell.text.Length==0,"Merge would hide non-anchor text; move/delete that text explicitly before merging.","TABLE_CONTENT_WOULD_BE_LOST");}else{CadTableEditingReader.Need(cell.merged_range==range,"Unmerge must name exactly one complete native merged range.","INVALID_ARGUMENT");if(CadTableEditingReader.Anchor(cell))CadTableEditingReader.Need(cell.content_editable&&cell.format_editable,"Merged anchor has protected content or formatting.","UNSUPPORTED_TABLE_CONTENT");CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell)||cell.text.Length==0,"Hidden secondary merged content needs an explicit content adapter before unmerge.","UNSUPPORTED_TABLE_CONTENT");}}return;}
        if (edit.TextCells is { } textCells)
        {
            // Font coverage is checked here only for cells with exactly one content. Empty cells
            // receive content in Apply, which checks coverage after creating it.
            foreach(var edited in textCells){cancel();var cell=Cell(before,edited.Row,edited.Column);CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell),"Edit a merged cell's text by its top-left native anchor only.","INVALID_ARGUMENT");CadTableEditingReader.Need(cell.content_editable,"Selected native cell has protected content.","UNSUPPORTED_TABLE_CONTENT");if(cell.content_count==1)FontCoverage.Require(tr,table.GetTextStyleId(edited.Row,edited.Column,0),edited.Text);}return;
        }
        foreach(var format in edit.Cells){cancel();var cell=Cell(before,format.Row,format.Column);CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell),"Format a merged cell by its top-left native anchor only.","INVALID_ARGUMENT");CadTableEditingReader.Need(cell.format_editable,"Selected native cell has protected formatting.","UNSUPPORTED_TABLE_CONTENT");
            // Coverage warnings are kept only when the caller passed a list; ResolveStyle still
            // rejects unusable styles before any change.
            if(format.Properties.TextStyleHandle is { } styleHandle){var warnings=CadTableValueEditor336.CheckFontCoverage(table,cell,ResolveStyle(styleHandle,db,tr),tr,cancel);nativeFormatWarnings?.AddRange(warnings);}
            CadTableAppearanceEditor.Validate(format.Properties,db,tr,cancel);}
    }

    /// <summary>
    /// checkToken=false skips only the token check; Validate always runs before mutation, so a
    /// rejected edit leaves the table untouched.
    /// </summary>
    internal static void Apply(Table table,TableEditingSpec edit,Database db,Transaction tr,Action cancel,bool regenerate,bool checkToken=true,List<string>? nativeFormatWarnings=null)
    {
        var before=CaptureEdit(table,edit,cancel);
        if(checkToken)RequireToken(table,before,edit,cancel);
        Validate(table,before,edit,db,tr,cancel,nativeFormatWarnings);bool insert=edit.Operation.StartsWith("insert_",StringComparison.Ordinal),delete=edit.Operation.StartsWith("delete_",StringComparison.Ordinal),rows=edit.Operation.EndsWith("_rows",StringComparison.Ordinal);
        cancel();
        // edit.Size is the height or width given to each new row or column, and Verify expects
        // exactly that size at each inserted position.
        if(insert){if(rows)table.InsertRows(edit.Index!.Value,edit.Size!.Value,edit.Count!.Value);else table.InsertColumns(edit.Index!.Value,edit.Size!.Value,edit.Count!.Value);
            // New cells become unitless strings. The inserted axis is offset by Index, while the
            // other axis starts at 0.
            for(int rowOffset=0;rowOffset<edit.Values.Length;rowOffset++)for(int columnOffset=0;columnOffset<edit.Values[rowOffset].Length;columnOffset++){cancel();int row=rows?edit.Index!.Value+rowOffset:rowOffset,column=rows?columnOffset:edit.Index!.Value+columnOffset;CadTableEditingReader.Need(table.IsContentEditable(row,column)&&table.IsFormatEditable(row,column),"Inserted native cell has protected content or formatting.","UNSUPPORTED_TABLE_CONTENT");table.SetDataType(row,column,DataType.String,UnitType.Unitless);table.SetTextString(row,column,edit.Values[rowOffset][columnOffset]);FontCoverage.Require(tr,table.GetTextStyleId(row,column,0),edit.Values[rowOffset][columnOffset]);}}
        else if(delete){if(rows)table.DeleteRows(edit.Index!.Value,edit.Count!.Value);else table.DeleteColumns(edit.Index!.Value,edit.Count!.Value);}
        else if(edit.Range is { } range)
        {
            // Verify later requires the merge state to match edit.Range exactly.
            var native=CellRange.Create(table,range.TopRow,range.LeftColumn,range.BottomRow,range.RightColumn);
            if(edit.Operation=="merge_table_cells")table.MergeCells(native);else table.UnmergeCells(native);
        }
        else if(edit.TextCells != null) foreach(var edited in edit.TextCells){cancel();if(table.Cells[edited.Row,edited.Column].Contents.Count==0){table.SetDataType(edited.Row,edited.Column,DataType.String,UnitType.Unitless);table.SetTextString(edited.Row,edited.Column,"");}FontCoverage.Require(tr,table.GetTextStyleId(edited.Row,edited.Column,0),edited.Text);table.SetTextString(edited.Row,edited.Column,0,edited.Text);}
        else foreach(var format in edit.Cells){cancel();var properties=format.Properties;
            // Enum.Parse throws on a name that is not a CellAlignment member.
            if (properties.Alignment is { } alignment) table.SetAlignment(format.Row, format.Column, Enum.Parse<CellAlignment>(alignment));
            // Cells without content use the cell-level height and style setters; cells with
            // content are changed on content 0.
            bool emptyCell = table.Cells[format.Row, format.Column].Contents.Count == 0;
            if (properties.TextHeight is { } height)
            {
                if (emptyCell) table.SetTextHeight(format.Row, format.Column, height);
                else table.SetTextHeight(format.Row, format.Column, 0, height);
            }
            if (properties.TextStyleHandle is { } styleHandle)
            {
                // The style is resolved again with the same checks Validate applied.
                if (emptyCell) table.SetTextStyle(format.Row, format.Column, ResolveStyle(styleHandle, db, tr));
                else table.SetTextStyleId(format.Row, format.Column, 0, ResolveStyle(styleHandle, db, tr));
            }
            // Grid and background changes are delegated; VerifyCell checks them after capture.
            CadTableAppearanceEditor.Apply(table, format.Row, format.Column, properties, db, tr, cancel);
        }
        // The layout is generated before the block is recomputed, with cancellation checks between
        // the two steps.
        if(regenerate){cancel();table.GenerateLayout();cancel();table.RecomputeTableBlock(true);}
        // The same flags as the first capture make the before/after comparison like for like.
        var after=CaptureEdit(table,edit,cancel);
        if(edit.Operation=="set_table_cell_format")CadTableValueEditor336.VerifyAppearanceContents(before,after,edit,cancel);
        Verify(before,after,edit,cancel,nativeFormatWarnings);
        // Formula evaluation is observed only for formatting edits and only when warnings are
        // being collected.
        if(edit.Operation=="set_table_cell_format"&&nativeFormatWarnings!=null)CadTableFormulaEditor343.ObserveEvaluation(before,after,cancel,nativeFormatWarnings);
    }
    /// <summary>
    /// Checks every surviving cell of before against after at its shifted position; only selected
    /// cells may differ, and only as the edit asks.
    /// </summary>
    private static void Verify(CadTableEditingReader.Snapshot before,CadTableEditingReader.Snapshot after,TableEditingSpec edit,Action cancel,List<string>? nativeFormatWarnings)
    {
        // Identity, owner and common table properties must match exactly for every operation.
        Need(before.Identity==after.Identity,"Native table entity identity or owner changed.","OBJECT_IDENTITY_MISMATCH");Need(Same(before.Common,after.Common),"Table lifecycle changed table style, placement, direction or stored display properties.","NATIVE_TABLE_MISMATCH");
        bool insert=edit.Operation.StartsWith("insert_",StringComparison.Ordinal),delete=edit.Operation.StartsWith("delete_",StringComparison.Ordinal),rows=edit.Operation.EndsWith("_rows",StringComparison.Ordinal);int index=edit.Index.GetValueOrDefault(),count=edit.Count.GetValueOrDefault();
        // Example: a 5x3 table with insert_rows count 2 expects 7x3, and delete_columns count 1
        // expects 5x2. Index and count default to 0 for other operations.
        int expectedRows=before.Rows+(rows?(insert?count:delete?-count:0):0),expectedColumns=before.Columns+(!rows?(insert?count:delete?-count:0):0);
        Need(after.Rows==expectedRows&&after.Columns==expectedColumns,"Native row/column operation did not retain the requested dimensions.","NATIVE_TABLE_MISMATCH");
        // Expected sizes are the before list with count copies of edit.Size inserted at index, or
        // count entries removed.
        bool exactSizes=Same(AdjustSizes(before.RowHeights,rows&&(insert||delete)),after.RowHeights)&&Same(AdjustSizes(before.ColumnWidths,!rows&&(insert||delete)),after.ColumnWidths);
        // Size drift is tolerated only for formatting a table that already held a formula, and a
        // warning is added in that case.
        bool hasFormula=edit.Operation=="set_table_cell_format"&&before.Values.Any(value=>value?.formula!=null);
        Need(exactSizes||hasFormula,"Native table dimensions were clamped or unselected row/column sizes changed.","NATIVE_TABLE_MISMATCH");
        if(!exactSizes)nativeFormatWarnings?.Add("TABLE_FORMULA_LAYOUT_REFLOWED: Native formula-aware cell formatting changed observed row/column sizes; inspect the actual table. Explicit requested formatting, independent raw inputs, topology and placement remain checked.");
        // Cells removed by a delete map to null and are skipped. SingleOrDefault below throws if
        // an edit names the same cell twice.
        foreach(var old in before.Cells){cancel();int? row=rows&&(insert||delete)?Adjust(old.row):old.row,column=!rows&&(insert||delete)?Adjust(old.column):old.column;if(row is not{} rowValue||column is not{} columnValue)continue;var current=Cell(after,rowValue,columnValue);var expected=old with{row=rowValue,column=columnValue,merged_range=AdjustRange(old.merged_range)};
            // Inside the merged or unmerged range, text must stay unchanged. The merge state must
            // equal the range after a merge and be null after an unmerge.
            if(edit.Range is{} editedRange&&CadTableEditingReader.Contains(editedRange,old.row,old.column)){Need(current.text==old.text,"Merging/unmerging changed literal text.","NATIVE_TABLE_MISMATCH");Need(current.merged_range==(edit.Operation=="merge_table_cells"?edit.Range:null),"Native merge state differs from the requested complete range.","NATIVE_TABLE_MISMATCH");
            // The anchor's format is compared with grids copied from current, so only grid
            // settings may change.
            if(CadTableEditingReader.Anchor(old)&&old.row==edit.Range.TopRow&&old.column==edit.Range.LeftColumn&&old.format is not null)Need(current.format is not null&&Same(old.format with{grids=current.format.grids},current.format),"Native merge/unmerge changed the retained anchor text/background formatting.","NATIVE_TABLE_MISMATCH");}
            else if(edit.TextCells?.SingleOrDefault(c=>c.Row==old.row&&c.Column==old.column) is{} textEdit)
            {var expectedText=expected with{text=textEdit.Text,content_count=1};if(old.content_count==0)expectedText=expectedText with{format=current.format};var cellValue=after.Values[checked(current.row*after.Columns+current.column)];Need(cellValue?.data_type=="String"&&cellValue.unit_type=="Unitless"&&cellValue.native_value.GetString()==textEdit.Text,"Native literal cell storage differs from the supplied text.","NATIVE_TABLE_MISMATCH");Need(Same(expectedText,current),"Native cell text differs from the supplied literal or changed formatting/merge state.","NATIVE_TABLE_MISMATCH");}
            else if(edit.Cells?.SingleOrDefault(c=>c.Row==old.row&&c.Column==old.column) is{} formatEdit)
            CadTableAppearanceEditor.VerifyCell(old,current,formatEdit.Properties,before,edit,cancel);
            else if(edit.Operation=="set_table_cell_format"&&old.format is not null)CadTableAppearanceEditor.VerifyCell(old,current,null,before,edit,cancel);
            else Need(Same(expected,current),"Native table editing changed an unselected cell's content, formatting or merge state.","NATIVE_TABLE_MISMATCH");}
        // Each inserted cell must hold the supplied text as its single content and must not be
        // merged.
        if(insert)for(int rowOffset=0;rowOffset<edit.Values.Length;rowOffset++)for(int columnOffset=0;columnOffset<edit.Values[rowOffset].Length;columnOffset++){cancel();var cell=Cell(after,rows?index+rowOffset:rowOffset,rows?columnOffset:index+columnOffset);Need(cell.text==edit.Values[rowOffset][columnOffset]&&cell.content_count==1&&cell.merged_range is null,"Inserted native cells differ from supplied literal values or are unexpectedly merged.","NATIVE_TABLE_MISMATCH");}
        // Example: inserting 2 at index 3 maps 3 to 5 and leaves 2 unchanged. Deleting 2 at index
        // 1 maps 1 and 2 to null and 3 to 1.
        int? Adjust(int value){if(delete&&value>=index&&value<(long)index+count)return null;return insert&&value>=index?value+count:delete&&value>=index+count?value-count:value;}
        double[] AdjustSizes(double[] source,bool edited){if(!edited)return source;var values=source.ToList();if(insert)values.InsertRange(index,Enumerable.Repeat(edit.Size!.Value,count));else if(delete)values.RemoveRange(index,count);return values.ToArray();}
        // Only corners on the edited axis shift. Because crossed merges were rejected, a merge is
        // either shifted whole or lies entirely in deleted lines, in which case a null corner
        // makes the range null.
        TableCellRangeSpec? AdjustRange(TableCellRangeSpec? range){if(range is null||(!insert&&!delete))return range;int? top=rows?Adjust(range.TopRow):range.TopRow,bottom=rows?Adjust(range.BottomRow):range.BottomRow,left=rows?range.LeftColumn:Adjust(range.LeftColumn),right=rows?range.RightColumn:Adjust(range.RightColumn);return top is null||bottom is null||left is null||right is null?null:new(top.Value,left.Value,bottom.Value,right.Value);}
    }
}
