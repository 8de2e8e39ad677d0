/*
 * Inserts or deletes native Table rows or columns while keeping the meaning of each retained
 * formula. Build maps each retained cell to its final coordinate and remaps or replaces its
 * formula. It then walks the reference graph against the final Table size and checks the receipt
 * size, all before any write; CheckSource runs only that planning. Apply repeats the plan, makes
 * the native edit, fills inserted cells with String literals that have a verified font, and
 * rewrites formulas the edit did not remap. It then lays out the Table again and compares a fresh
 * snapshot, cell by cell, against the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
/// <summary>Native structural Table edits while preserving independent formulas.</summary>
internal static partial class CadTableTopologyEditor354 {
    /// <summary>
    /// Serialized into both the pre-write size estimate and the final receipt, so its length counts
    /// toward both byte limits.
    /// </summary>
    const string ReferencePolicy = "retained_native_cell_identity; structural_A1_mapping_moves_relative_and_dollar_anchors; inserted_ranges_expand_and_partial_deleted_ranges_contract; removed_references_require_explicit_final_coordinate_replacements";
    const string Evaluation = "native_Table_only; caches_display_text_and_auto_scale_observed_after_native_layout; no_external_value_substitution_or_evaluation_claim";
    /// <summary>
    /// One retained formula cell: its pre-edit cell and content, its final Row and Column, the
    /// formula text to store there, and the Action that Build chose for it.
    /// </summary>
    sealed record Formula(CadTableEditingReader.CellValue Cell, CadTableEditingReader.ContentValue Value,int Row,int Column,string Planned,string Action);
    /// <summary>
    /// Everything derived from the request before any write; FinalRows and FinalColumns are the
    /// pre-edit sizes plus or minus Count on the edited axis only.
    /// </summary>
    sealed record Plan(CadTableEditingReader.Snapshot Before,System.Text.Json.JsonElement Metadata,bool Rows,bool Insert,int Index,int Count,int FinalRows,int FinalColumns,Formula[] Formulas);
    static bool Exact(object a,object b)=>CadTableFormulaEditor343.Exact(a,b);
    /// <summary>
    /// Maps one pre-edit index on the edited axis to its final index, or to null when a deletion
    /// removes it. With Index 2 and Count 3, deleting maps 1→1, 3→null and 5→2, while inserting
    /// maps 2→5 and leaves 1 as 1. The long comparison keeps index+count from overflowing, and
    /// checked makes an inserted index overflow throw.
    /// </summary>
    static int? Map(int value,bool insert,int index,int count) => insert||value<index||value>=(long)index+count
        ? insert&&value>=index ? checked(value+count) : !insert&&value>=(long)index+count ? value-count : value : (int?)null;
    /// <summary>
    /// Only the coordinate on the edited axis moves; the other one is copied unchanged.
    /// </summary>
    static (int? row,int? column) MapCell(CadTableEditingReader.CellValue cell,Plan plan)=>(plan.Rows?Map(cell.row,plan.Insert,plan.Index,plan.Count):cell.row,plan.Rows?cell.column:Map(cell.column,plan.Insert,plan.Index,plan.Count));
    /// <summary>
    /// Maps all four edges of a merged range; if any edge lies in a deleted span the whole range
    /// becomes null, so Apply then expects that retained cell to report no merged range.
    /// </summary>
    static NanoCAD.Contracts.TableCellRangeSpec MapRange(NanoCAD.Contracts.TableCellRangeSpec range,Plan plan) {
        if(range is null)return null;var top=plan.Rows?Map(range.TopRow,plan.Insert,plan.Index,plan.Count):(int?)range.TopRow;var bottom=plan.Rows?Map(range.BottomRow,plan.Insert,plan.Index,plan.Count):(int?)range.BottomRow;
        var left=plan.Rows?(int?)range.LeftColumn:Map(range.LeftColumn,plan.Insert,plan.Index,plan.Count);var right=plan.Rows?(int?)range.RightColumn:Map(range.RightColumn,plan.Insert,plan.Index,plan.Count);
        return top.HasValue&&bottom.HasValue&&left.HasValue&&right.HasValue?new NanoCAD.Contracts.TableCellRangeSpec(top.Value,left.Value,bottom.Value,right.Value):null;
    }
    /// <summary>
    /// Requires edit.Index and edit.Count, whose ! accesses throw when they are missing. The
    /// operation text decides the mode: a _rows suffix edits rows, otherwise columns; an insert_
    /// prefix inserts, otherwise the span is deleted.
    /// </summary>
    static Plan Build(Table table,NanoCAD.Contracts.TableEditingSpec edit,Transaction tx,System.Action cancel) {
        // The captured snapshot must still match the request's TableToken, so no plan is built for
        // a Table that differs from the one the caller read.
        var before=CadTableLifecycleEditor.CaptureEdit(table,edit,cancel);CadTableToken349.Require(table,before,edit.TableToken,edit.Operation,cancel);var metadata=CadTableValueEditor336.Metadata(table,tx,cancel);
        bool rows=edit.Operation.EndsWith("_rows",System.StringComparison.Ordinal),insert=edit.Operation.StartsWith("insert_",System.StringComparison.Ordinal);var index=edit.Index!.Value;var count=edit.Count!.Value;
        var plan=new Plan(before,metadata,rows,insert,index,count,before.Rows+(rows?insert?count:-count:0),before.Columns+(rows?0:insert?count:-count),Array.Empty<Formula>());
        // Replacements are keyed by pre-edit coordinates, and ToDictionary throws on two
        // replacements for one cell. Each entry is removed when it meets a retained formula, so
        // any leftover is caught after the loop.
        var replacements=(edit.FormulaReplacements??Array.Empty<NanoCAD.Contracts.TableFormulaReplacement354>()).ToDictionary(item=>(item.Row,item.Column));var model=new List<Formula>();
        // exact maps each final coordinate of a retained or inserted cell to its origin; the
        // reference walk uses it to reject references outside the final Table. budget is given
        // every inventoried item.
        var budget=new ModelInventoryBudget(cancel);budget.Add(new{before,metadata});var exact=new Dictionary<NanoCAD.Contracts.TableFormulaReference343,(CadTableEditingReader.CellValue cell,CadTableEditingReader.ContentValue value)>();
        // Cells removed by a deletion are skipped before their replacement is looked up. Values
        // are row-major: cell (2,1) of a 4-column snapshot is at index 9.
        foreach(var cell in before.Cells){cancel();var mapped=MapCell(cell,plan);if(mapped.row is null||mapped.column is null)continue;var value=before.Values[checked(cell.row*before.Columns+cell.column)];
            // Literal cells stop here once they are recorded in exact; only formulas stored as
            // Long or Double continue.
            exact.Add(new(mapped.row.Value,mapped.column.Value),(cell,value));if(value?.formula is null)continue;CadTableEditingReader.Need(value.data_type is "Long" or "Double","Structural formula editing requires ordinary numeric formula storage; external/field/block content needs its owning adapter.","UNSUPPORTED_TABLE_FORMULA");
            // A replacement is allowed only on an editable merge anchor, because Apply may have to
            // write it directly.
            var removed=replacements.Remove((cell.row,cell.column),out var replacement);if(removed)CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell)&&cell.content_editable&&cell.format_editable,"An explicit retained formula replacement needs an editable visible anchor.","UNSUPPORTED_TABLE_CONTENT");
            // Action names where the planned text came from: replaced for an explicit replacement,
            // preserved when remapping returns the stored text unchanged, otherwise remapped.
            var planned=removed?replacement.Formula:NanoCAD.Contracts.NativeTableFormula350.RemapStructural(value.formula,rows,insert,index,count,cancel);var item=new Formula(cell,value,mapped.row.Value,mapped.column.Value,planned,removed?"replaced":planned==value.formula?"preserved":"remapped");
            budget.Add(item);model.Add(item);
        }
        // Any replacement still left aimed at a deleted cell, an empty cell or a literal cell.
        CadTableEditingReader.Need(replacements.Count==0,"formula_replacements must select existing retained formula anchors, not deleted, empty or literal cells.","INVALID_ARGUMENT");
        // Inserted literals go at Index+r and column c when rows are inserted, or at row r and
        // Index+c for columns. They enter exact as String, Unitless values with no originating
        // cell, so formulas may reference them.
        if(insert)for(var r=0;r<edit.Values.Length;r++)for(var c=0;c<edit.Values[r].Length;c++){cancel();var key=new NanoCAD.Contracts.TableFormulaReference343(rows?index+r:r,rows?c:index+c);
            exact.Add(key,(null,new CadTableEditingReader.ContentValue("String","Unitless",NanoCAD.Contracts.Wire.Element(edit.Values[r][c]),null,0,0.0,1.0,false,null,null,"Value",null,null)));budget.Add(key);
        }
        // formulas is keyed by final coordinate; graph holds each visited coordinate's references,
        // and sourceValues holds the content of each visited non-formula cell.
        var formulas=model.ToDictionary(item=>new NanoCAD.Contracts.TableFormulaReference343(item.Row,item.Column));var graph=new Dictionary<NanoCAD.Contracts.TableFormulaReference343,NanoCAD.Contracts.TableFormulaReference343[]>();var sourceValues=new Dictionary<NanoCAD.Contracts.TableFormulaReference343,CadTableEditingReader.ContentValue>();
        // Depth-first walk seeded with every planned formula; a coordinate already in graph is
        // skipped, so a shared reference is visited once.
        var arithmeticReferences=new HashSet<NanoCAD.Contracts.TableFormulaReference343>();var stack=new Stack<NanoCAD.Contracts.TableFormulaReference343>(formulas.Keys);
        while(stack.Count>0){cancel();var key=stack.Pop();if(graph.ContainsKey(key))continue;CadTableEditingReader.Need(exact.TryGetValue(key,out var source),"A planned native formula reference is outside the final Table.","CELL_OUT_OF_RANGE");CadTableEditingReader.Need(source.cell is null||CadTableEditingReader.Anchor(source.cell),"Formula references must address visible native merged anchors, not covered cells.","INVALID_ARGUMENT");
            // A non-formula cell is a leaf with no outgoing references; its value is kept for the
            // type checks below.
            if(!formulas.TryGetValue(key,out var item)){graph.Add(key,Array.Empty<NanoCAD.Contracts.TableFormulaReference343>());sourceValues.Add(key,source.value);budget.Add(key);continue;}
            // The planned text, not the stored one, is parsed and expanded against the final
            // dimensions, so references are checked where they will point after the edit.
            var syntax=NanoCAD.Contracts.NativeTableFormula350.Expand(NanoCAD.Contracts.NativeTableFormula350.Inspect(item.Planned,cancel),plan.FinalRows,plan.FinalColumns,cancel);
            // A target stays out of arithmeticReferences only if every formula reaching it uses it
            // inside an aggregate alone.
            var aggregateOnly=(syntax.AggregateOnlyReferences??Array.Empty<NanoCAD.Contracts.TableFormulaReference343>()).ToHashSet();foreach(var target in syntax.References){cancel();if(!aggregateOnly.Contains(target))arithmeticReferences.Add(target);stack.Push(target);}
            graph.Add(key,syntax.References);budget.Add(new{key,syntax.References});
        }
        // Leaves used in arithmetic must be numeric, while aggregate-only leaves may also be empty
        // or String. A formula cell reached as a reference is not a leaf and is not checked here.
        foreach(var (key,sourceValue) in sourceValues){cancel();if(arithmeticReferences.Contains(key))CadTableEditingReader.Need(sourceValue is not null&&sourceValue.data_type is "Long" or "Double","Arithmetic structural references need retained numeric native cells; aggregate-only references may include ordinary empty/String cells.","UNSUPPORTED_TABLE_FORMULA");
            else CadTableEditingReader.Need(sourceValue is null||sourceValue.data_type is "Long" or "Double" or "String","Native aggregate references need ordinary scalar cells.","UNSUPPORTED_TABLE_FORMULA");}
        // Cycles are rejected over the planned references before the formulas are stored into the
        // plan.
        NanoCAD.Contracts.NativeTableFormula343.RequireAcyclic(graph,formulas.Keys,cancel);plan=plan with{Formulas=model.ToArray()};
        // Sizes a receipt in which each formula's planned text fills both the planned and actual
        // slots, with double.MinValue as the value and a 192-character reason. It rejects the
        // request above 212,992 bytes before any native write.
        CadTableEditingReader.Need(JsonSerializer.SerializeToUtf8Bytes(new{changes=model.Select(item=>new NanoCAD.Contracts.TableFormulaTopologyChange354(item.Cell.row,item.Cell.column,item.Row,item.Column,item.Action,item.Value.formula,item.Planned,item.Planned,item.Value.data_type,item.Value.unit_type,NanoCAD.Contracts.Wire.Element(double.MinValue),new string('X',192))).ToArray(),ReferencePolicy,Evaluation},NanoCAD.Contracts.Wire.Json).Length<=212_992,"The complete formula-remapping receipt exceeds actual transport bytes; no native structural write occurred.","RESPONSE_LIMIT_EXCEEDED");
        return plan;
    }
    /// <summary>
    /// Runs the full planning and validation without writing and discards the plan; any failed
    /// check throws.
    /// </summary>
    internal static void CheckSource(Table table,NanoCAD.Contracts.TableEditingSpec edit,Transaction tx,System.Action cancel)=>Build(table,edit,tx,cancel);
    /// <summary>
    /// A null actual formula, or an unsupported-formula error from the comparison, counts as a
    /// different meaning; other errors propagate.
    /// </summary>
    static bool Meaning(string wanted,string actual,System.Action cancel){if(actual is null)return false;try{return NanoCAD.Contracts.NativeTableFormula343.SameMeaning(wanted,actual,cancel);}catch(NanoCAD.Contracts.DomainException exception)when(exception.Error.code=="UNSUPPORTED_TABLE_FORMULA"){return false;}}
    /// <summary>
    /// Row-major lookup; the caller must pass coordinates inside that snapshot.
    /// </summary>
    static CadTableEditingReader.CellValue Cell(CadTableEditingReader.Snapshot snapshot,int row,int column)=>snapshot.Cells[checked(row*snapshot.Columns+column)];
    /// <summary>
    /// Writes one inserted String literal and makes its content's text style cover the text.
    /// Returns false when the content already had its own text style, or true when a style had to
    /// be resolved and stored; Apply counts the true results for its warning.
    /// </summary>
    static bool SetInsertedLiteral(Table table,int row,int column,CadTableEditingReader.CellValue sourceCell,string text,Database db,Transaction tx,System.Action cancel) {
        // phase and the style variables are updated as work proceeds, so Failure reports how far
        // the cell got.
        cancel();string fontSource="indexed_content",name=null;var role=default(RowType);var cell=ObjectId.Null;var indexed=ObjectId.Null;var inherited=ObjectId.Null;var phase="create_inserted_literal";
        NanoCAD.Contracts.DomainException Failure(string reason){return new("TABLE_INSERTED_CELL_STYLE_UNAVAILABLE",reason,false,new{table=table.Handle.ToString(),row,column,content=0,phase,fontSource,effective=Reference(table.TableStyle),rowStyleName=name,rowStyleRole=role.ToString(),indexed=Reference(indexed),effectiveCell=Reference(cell),resolvedSource=Reference(inherited),sourceRow=sourceCell.row,sourceColumn=sourceCell.column,sourceIndexed=sourceCell.format?.text_style_handle});}
        // Only native Teigha exceptions are turned into Failure; DomainExceptions raised inside
        // pass through unchanged.
        try{
            // The destination counts as empty when its single content has type Value, or has an
            // unknown type in a cell the Table reports empty.
            var target=table.Cells[row,column];var contents=target.Contents.Count;var contentTypes=contents==1?table.GetContentTypes(row,column,0):CellContentTypes.Unknown;var empty=contentTypes==CellContentTypes.Value||contentTypes==CellContentTypes.Unknown&&table.IsEmpty(row,column);
            // IsMerged!=false also rejects a merge state of null.
            if(target.IsMerged!=false||table.IsLinked(row,column)||contents>1||(contents==1&&(!empty||target.Contents[0].HasFormula||!table.GetFieldId(row,column,0).IsNull||!string.IsNullOrEmpty(table.GetFormula(row,column,0)))))throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_INSERT_INHERITED_CONTENT","Native format inheritance produced a merged, linked, multi-content, field, formula or non-scalar destination.",false,new{table=table.Handle.ToString(),row,column,sourceRow=sourceCell.row,sourceColumn=sourceCell.column,after=contents,type=contents==1?contentTypes.ToString():null,merged=target.IsMerged,linked=table.IsLinked(row,column),edit="before_inserted_literal"});
            CadTableEditingReader.Need(table.IsContentEditable(row,column)&&table.IsFormatEditable(row,column),"Inserted native cells have protected content or formatting.","UNSUPPORTED_TABLE_CONTENT");
            table.SetDataType(row,column,DataType.String,UnitType.Unitless);table.SetTextString(row,column,text);cancel();
            // If setting the text string left the cell with no content, content 0 is created and
            // filled directly; either route must end with exactly one content.
            if(table.Cells[row,column].Contents.Count==0){CadTableEditingReader.Need(table.CreateContent(row,column,0)==0,"Native Table did not create the inserted literal's first content.","NATIVE_TABLE_MISMATCH");table.SetValue(row,column,0,text);table.SetDataType(row,column,0,new DataTypeParameter(DataType.String,UnitType.Unitless));cancel();}
            CadTableEditingReader.Need(table.Cells[row,column].Contents.Count==1,"A newly inserted literal needs exactly one native content.","NATIVE_TABLE_MISMATCH");
            phase="read_inserted_content_font";indexed=table.GetTextStyleId(row,column,0);
            // A text style already on the content is kept as it is and only checked for font
            // coverage.
            if(!indexed.IsNull){FontCoverage.Require(tx,WorkingId(indexed),text);return false;}
            // From here the style is resolved in order: first the cell's effective text style,
            // then the text style observed on the pre-edit source cell of the inheritance.
            phase="resolve_inserted_effective_font";name=table.GetCellStyle(row,column);role=table.RowType(row);cell=table.TextStyle(row,column);
            if(!cell.IsNull){fontSource="effective_cell";inherited=WorkingId(cell);}
            else{fontSource="original_inheritance_source_cell";var sourceIndexed=sourceCell.format?.text_style_handle??throw Failure("The source cell of the native format inheritance has no observed text style.");try{inherited=WorkingId(CadStructureWriter.Find(db,sourceIndexed));}catch(NanoCAD.Contracts.DomainException exception) when(exception.Error.code is "OBJECT_NOT_FOUND" or "OBJECT_ERASED"){throw Failure("The observed font of the original source cell no longer resolves in its drawing: "+exception.Error.code+".");}}
            // The style is stored and then read back; if the Table does not keep it, the call
            // fails.
            phase="store_inserted_content_font";FontCoverage.Require(tx,inherited,text);table.SetTextStyleId(row,column,0,inherited);cancel();indexed=table.GetTextStyleId(row,column,0);
            if(indexed!=inherited)throw Failure("The inserted content did not retain its resolved native text style.");
            return true;
        }catch(Teigha.Runtime.Exception exception){throw Failure("Native Table inserted-cell style operation returned "+exception.ErrorStatus.ToString()+".");}
    }
    /// <summary>
    /// A text style id usable for the working table: a live local text-style record of its own
    /// drawing, opened through the current transaction.
    /// </summary>
    static ObjectId WorkingId(ObjectId id){var tx=id.Database?.TransactionManager.TopTransaction;
        // The transaction is taken from the id's own database, and the owner check requires the
        // record to belong to that database's text style table.
        if(id.IsNull||!id.IsValid||id.IsErased||tx is null||tx.GetObject(id,OpenMode.ForRead) is not TextStyleTableRecord style||style.OwnerId!=id.Database!.TextStyleTableId)
            throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_MISMATCH","The content text style is not a live local text style of this drawing.");
        return id;}
    /// <summary>
    /// Plans again, edits natively, then verifies against a fresh snapshot; any mismatch throws,
    /// and this method undoes nothing itself.
    /// </summary>
    internal static NanoCAD.Contracts.TableTopologyChange354 Apply(Table table,NanoCAD.Contracts.TableEditingSpec edit,Database db,Transaction tx,System.Action cancel,int operationIndex,NanoCAD.Contracts.EntityRef source,List<string> warnings) {
        // Build runs again here, so the token, replacements, reference graph and size limit are
        // checked against the Table as it is in this transaction.
        CadTableLifecycleEditor.CheckSource(table,edit,db,tx,cancel);var plan=Build(table,edit,tx,cancel);var before=plan.Before;
        // Field expression handles from before the edit, used later to decide which structural
        // slots are bound.
        var originalExpressions=CadTableFormulaStructuralBindings.LocalExpressions(table,tx,before,cancel);
        // The formatting source is the pre-edit row or column at Index, or the last one when
        // inserting at the end: with 5 rows, inserting at 2 copies row 2 and inserting at 5 copies
        // row 4.
        var copySource=Math.Min(plan.Index,(plan.Rows?before.Rows:before.Columns)-1);
        cancel();
        if(plan.Insert){if(plan.Rows)table.InsertRowsAndInherit(plan.Index,copySource,plan.Count);else table.InsertColumnsAndInherit(plan.Index,copySource,plan.Count);
            // After inheritance, each inserted row height or column width is set to edit.Size.
            for(var offset=0;offset<plan.Count;offset++){cancel();var item=plan.Index+offset;if(plan.Rows)table.SetRowHeight(item,edit.Size!.Value);else table.SetColumnWidth(item,edit.Size!.Value);}}
        else if(plan.Rows)table.DeleteRows(plan.Index,plan.Count); else table.DeleteColumns(plan.Index,plan.Count);
        cancel();
        var inheritedChanged=0;
        if(plan.Insert)
            for(var row=0;row<edit.Values.Length;row++)
                for(var column=0;column<edit.Values[row].Length;column++){
                    cancel();var targetRow=plan.Rows?plan.Index+row:row;var targetColumn=plan.Rows?column:plan.Index+column;
                    // The source cell comes from the pre-edit snapshot: for rows, the copied row
                    // at the same column; for columns, the copied column at the same row, whose
                    // index does not change.
                    var sourceCell=Cell(before,plan.Rows?copySource:targetRow,plan.Rows?targetColumn:copySource);
                    if(SetInsertedLiteral(table,targetRow,targetColumn,sourceCell,edit.Values[row][column],db,tx,cancel))inheritedChanged++;
                }
        if(plan.Insert&&warnings!=null)warnings.Add($"TABLE_INSERT_FORMAT_INHERITANCE: Inserted {(plan.Rows?"rows":"columns")} used the pre-edit {(plan.Rows?"row":"column")} at index {copySource} as their native formatting source. The requested physical size was applied separately. {inheritedChanged} new contents required an explicit verified font from the cell or its original formatting source.");
        // A formula whose native text already has the planned meaning is left as stored; otherwise
        // it is rewritten, which needs editable content and format.
        foreach(var item in plan.Formulas){
            cancel();var current=table.GetFormula(item.Row,item.Column,0);
            if(!Meaning(item.Planned,current,cancel)){CadTableEditingReader.Need(table.IsContentEditable(item.Row,item.Column)&&table.IsFormatEditable(item.Row,item.Column),"The native structural change did not remap a protected formula; its intended stored references remain unverified.","NATIVE_TABLE_MISMATCH");table.SetFormula(item.Row,item.Column,0,NanoCAD.Contracts.NativeTableFormula343.NativeExpression(item.Planned,cancel));}
        }
        // Layout and the block are regenerated before the after snapshot, so cached text and auto
        // scale are read after native layout.
        cancel();table.GenerateLayout();cancel();table.RecomputeTableBlock(true);cancel();
        var after=CadTableLifecycleEditor.CaptureEdit(table,edit,cancel);
        if(after.Rows!=plan.FinalRows||after.Columns!=plan.FinalColumns)throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_MISMATCH","Native structural table dimensions differ from the request.",false,new{wantedRows=plan.FinalRows,wantedColumns=plan.FinalColumns,actualRows=after.Rows,actualColumns=after.Columns,index=plan.Index,count=plan.Count});
        // Only formulas that were moved or given new text are sent for evaluation after the write.
        var modified=plan.Formulas.Where(item=>item.Action!="preserved"||item.Row!=item.Cell.row||item.Column!=item.Cell.column).Select(item=>(item.Row,item.Column)).ToArray();
        if(modified.Length!=0)after=CadTableFormulaEvaluation.AfterWrite(table,tx,after,modified,warnings??new(),cancel);
        // Pre-edit coordinates of every formula cell, deleted ones included, paired below with the
        // final coordinates of the retained formulas.
        var nonliteralCoordinates=before.Cells.Where(cell=>before.Values[checked(cell.row*before.Columns+cell.column)]?.formula!=null).Select(cell=>(cell.row,cell.column)).ToArray();
        var formulaCoordinates=plan.Formulas.Select(item=>(item.Row,item.Column)).ToArray();
        var originalTargetExpressions=CadTableFormulaStructuralBindings.LocalExpressions(table,tx,after,cancel);
        // A slot counts as bound only when both the old and the new formula field handles exist
        // and each appears among the local expressions read before and after the edit.
        var structuralSlots=plan.Formulas.Select(item=>{var target=after.Values[checked(item.Row*after.Columns+item.Column)];var source=item.Value.native_formula_field?.handle;var targetHandle=target?.native_formula_field?.handle;
            return new CadTableFormulaStructuralBindings.Slot(item.Cell.row,item.Cell.column,item.Row,item.Column,source,targetHandle,item.Value.formula,item.Planned,target?.formula,source!=null&&targetHandle!=null&&originalExpressions.Contains(source)&&originalTargetExpressions.Contains(targetHandle));}).ToArray();
        CadTableFormulaField358.Verify(plan.Metadata,CadTableValueEditor336.Metadata(table,tx,cancel),before,after,nonliteralCoordinates,formulaCoordinates,cancel,warnings??new(),structuralSlots,handle=>CadTableFormulaStructuralBindings.ReactorTarget(db,tx,handle,cancel));
        if(before.Values.Any(value=>value?.native_formula_field!=null)||after.Values.Any(value=>value?.native_formula_field!=null))warnings?.Add("TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.");
        // Equal lengths, and every pair within the shared size tolerance.
        bool Near(double[] wanted,double[] actual)=>wanted.Length==actual.Length&&wanted.Zip(actual).All(pair=>NanoCAD.Contracts.TableSizeVerification.Equal(pair.First,pair.Second));
        // Expected sizes for one axis: the other axis stays unchanged; insertion adds Count copies
        // of edit.Size at Index, deletion removes the span. Rows [1,2,3], deleting 1 row at index
        // 1, gives [1,3].
        double[] Sizes(double[] old,bool edited){if(!edited)return old;var list=old.ToList();if(plan.Insert)list.InsertRange(plan.Index,Enumerable.Repeat(edit.Size!.Value,plan.Count));else list.RemoveRange(plan.Index,plan.Count);return list.ToArray();}
        // Table identity and the shared Table properties must survive the edit exactly.
        if(before.Identity!=after.Identity||!Exact(before.Common,after.Common))throw CadTableFormulaStructuralBindings.Mismatch("Native structural editing changed retained Table identity, owner, placement, style or defaults.",new{identity=before.Identity,common=before.Common},new{identity=after.Identity,common=after.Common});
        var wantedRows=Sizes(before.RowHeights,plan.Rows);var wantedColumns=Sizes(before.ColumnWidths,!plan.Rows);
        if(!Near(wantedRows,after.RowHeights)||!Near(wantedColumns,after.ColumnWidths))throw CadTableFormulaStructuralBindings.Mismatch("Native structural row/column sizes were clamped or another stored size changed.",new{rows=wantedRows,columns=wantedColumns},new{rows=after.RowHeights,columns=after.ColumnWidths});
        var changes=new List<NanoCAD.Contracts.TableFormulaTopologyChange354>();
        var formulas=plan.Formulas.ToDictionary(item=>(item.Cell.row,item.Cell.column));
        // Each retained cell is compared at its mapped position; afterIndex uses the new column
        // count.
        foreach(var beforeCell in before.Cells){cancel();var mapped=MapCell(beforeCell,plan);if(mapped.row is null||mapped.column is null)continue;var beforeIndex=checked(beforeCell.row*before.Columns+beforeCell.column);var afterIndex=checked(mapped.row.Value*after.Columns+mapped.column.Value);var beforeValue=before.Values[beforeIndex];var afterValue=after.Values[afterIndex];
            // A formula cell takes its expected text from the after snapshot, since that text is a
            // display cache; a literal cell must keep its own text.
            var expected=beforeCell with{row=mapped.row.Value,column=mapped.column.Value,merged_range=MapRange(beforeCell.merged_range,plan),text=beforeValue?.formula is null?beforeCell.text:Cell(after,mapped.row.Value,mapped.column.Value).text};
            if(!Exact(expected,Cell(after,mapped.row.Value,mapped.column.Value))||!Exact(before.CellOverrides[beforeIndex],after.CellOverrides[afterIndex]))throw CadTableFormulaStructuralBindings.Mismatch("Native structural editing changed a retained cell's literal text, merge/protection or stored appearance/override flags.",new{cell=expected,overrides=before.CellOverrides[beforeIndex]},new{cell=Cell(after,mapped.row.Value,mapped.column.Value),overrides=after.CellOverrides[afterIndex]},beforeCell.row,beforeCell.column,mapped.row,mapped.column);
            // A literal's whole content record must match exactly.
            if(beforeValue?.formula is null)CadTableEditingReader.Need(Exact(beforeValue,afterValue),"Native structural editing changed an independent retained raw scalar/type/unit/content-layout flag.","NATIVE_TABLE_MISMATCH");
            else{var item=formulas[(beforeCell.row,beforeCell.column)];var actual=afterValue??throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_MISMATCH","A retained native formula lost its content.",false);
                CadTableEditingReader.Need(actual.formula!=null&&Meaning(item.Planned,actual.formula,cancel),"Native formula meaning differs from its structural plan or explicit replacement.","NATIVE_TABLE_MISMATCH");
                // Only the formula text, cached value and source, double bits, evaluation reason,
                // content type and field may differ. Scale may differ only when auto scale was on
                // both before and after; every other property must keep its pre-edit value.
                var normalized=beforeValue with{formula=actual.formula,native_value=actual.native_value,native_value_source=actual.native_value_source,double_bits=actual.double_bits,evaluation_unavailable_reason=actual.evaluation_unavailable_reason,scale=beforeValue.auto_scale&&actual.auto_scale?actual.scale:beforeValue.scale,native_content_type=actual.native_content_type,native_formula_field=actual.native_formula_field};
                // The receipt records both the planned text and the text the Table actually
                // stored.
                if(!Exact(normalized,actual))throw CadTableFormulaStructuralBindings.Mismatch("Native structural editing changed an unrequested formula datatype/unit/rotation/override/layout flag.",normalized,actual,beforeCell.row,beforeCell.column,mapped.row,mapped.column);changes.Add(new(beforeCell.row,beforeCell.column,mapped.row.Value,mapped.column.Value,item.Action,beforeValue.formula,item.Planned,actual.formula,actual.data_type,actual.unit_type,actual.native_value,actual.evaluation_unavailable_reason));
                // Planned and stored text may differ in spelling yet were checked above for the
                // same meaning.
                if(item.Planned!=actual.formula)warnings?.Add("TABLE_FORMULA_NORMALIZED: Native structural formula text normalized while arithmetic/reference and dollar-anchor meaning remained checked.");
                if(actual.evaluation_unavailable_reason!=null)warnings?.Add("TABLE_FORMULA_EVALUATION_UNVERIFIED: A retained structural formula has no observed finite native value. Read its actual expression/cache and inspect the Table; no external value was substituted.");
            }
        }
        // Each inserted cell must hold exactly one unmerged String, Unitless content with no
        // formula, whose text and native value both equal the requested literal.
        if(plan.Insert)for(var row=0;row<edit.Values.Length;row++)for(var column=0;column<edit.Values[row].Length;column++){cancel();var targetRow=plan.Rows?plan.Index+row:row;var targetColumn=plan.Rows?column:plan.Index+column;var actual=Cell(after,targetRow,targetColumn);var value=after.Values[checked(targetRow*after.Columns+targetColumn)];CadTableEditingReader.Need(actual.content_count==1&&actual.merged_range is null&&actual.text==edit.Values[row][column]&&value is not null&&value.data_type=="String"&&value.unit_type=="Unitless"&&value.formula is null&&value.native_value.GetString()==edit.Values[row][column],"Inserted native cells differ from their explicit literal matrix/type or unexpectedly acquired a merge/formula.","NATIVE_TABLE_MISMATCH");}
        warnings?.Add("NATIVE_TABLE_TOPOLOGY_CHANGED: Existing numeric inputs, explicit formats/layout/grids and stored formula meaning were retained through native row/column edits. Inspect actual formula caches and the readable engineering schedule. Legacy row-role datatype/unit defaults are unavailable; actual per-cell values/types/units stay observed. Recovery/Undo are not guaranteed.");
        var result=new NanoCAD.Contracts.TableTopologyChange354(operationIndex,source,edit.Operation,plan.Index,plan.Count,before.Rows,before.Columns,after.Rows,after.Columns,after.Token,changes.ToArray(),ReferencePolicy,Evaluation);
        // The final receipt, with observed values, may be up to 229,376 bytes, a larger limit than
        // the 212,992 used for the estimate in Build.
        CadTableEditingReader.Need(JsonSerializer.SerializeToUtf8Bytes(result,NanoCAD.Contracts.Wire.Json).Length<=229_376,"Actual native formula-remapping receipt exceeds transport bytes; retain the truthful owning write outcome.","RESPONSE_LIMIT_EXCEEDED");
        return result;
    }
    /// <summary>
    /// Gives null for a null or invalid id and otherwise the handle text, so diagnostics can carry
    /// missing styles.
    /// </summary>
    internal static string Reference(ObjectId id)=>!id.IsNull&&id.IsValid?id.Handle.ToString():null;
}
