/*
 * Checks and applies native formula edits to table cells, then verifies that nothing else in the
 * table changed. Validate walks every formula reachable from the requested cells and rejects bad
 * anchors, non-numeric operands and cycles before anything is written. CheckSource runs only those
 * checks. Apply runs them again, writes each formula, regenerates the layout and compares before
 * and after snapshots cell by cell. Snapshots are flat row-major arrays indexed by
 * row*Columns+column, and the warnings they produce are collected, deduplicated and capped before
 * being returned.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; using Teigha.DatabaseServices; using NanoCAD.Contracts;
namespace NanoCADBridge{internal static class CadTableFormulaEditor343{
/// <summary>
/// Takes the snapshot with the fixed flag set that every comparison in this class relies on, so
/// before and after captures stay comparable.
/// </summary>
internal static CadTableEditingReader.Snapshot Read(Table table,Action cancel)=>CadTableEditingReader.Capture(table,cancel,false,true,true,true);
/// <summary>
/// Compares by serialized JSON text with the shared wire options rather than by reference or record
/// equality, so nested arrays and anonymous shapes compare by content.
/// </summary>
internal static bool Exact(object?a,object?b)=>JsonSerializer.Serialize(a,NanoCAD.Contracts.Wire.Json)==JsonSerializer.Serialize(b,NanoCAD.Contracts.Wire.Json);
/// <summary>
/// Deduplicates with ordinal comparison and keeps warnings in order until their total JSON size
/// would pass 32768 bytes. The count starts at 2 for the array brackets, and each entry adds its
/// serialized length plus 1 for a separator. For example, a plain "abc" costs 5+1=6, which brings
/// used to 8. A later warning that does not fit is skipped and counted, but smaller ones after it
/// can still be kept.
/// </summary>
internal static string[] BoundedWarnings(IEnumerable<string>warnings,Action cancel){const int limit=32768;List<string>result=new();HashSet<string>seen=new(StringComparer.Ordinal);int used=2,omitted=0;foreach(string warning in warnings){cancel();if(!seen.Add(warning))continue;int size=JsonSerializer.SerializeToUtf8Bytes(warning,NanoCAD.Contracts.Wire.Json).Length+1;if(used+size<=limit){result.Add(warning);used+=size;continue;}omitted++;}
// The summary is appended after the budget loop, so it is not counted against the limit.
if(omitted>0)result.Add("TABLE_DIAGNOSTICS_COMPACTED: "+omitted+" additional distinct warning details exceed the actual32KiB diagnostic budget; stored native data was not truncated. Inspect current formula/evaluation metadata and the resulting table.");return result.ToArray();}
/// <summary>
/// Lets an unselected formula cell differ only in its re-evaluated result when its expression is
/// unchanged. The new value, source, bits and unavailability reason are taken from after. Scale is
/// taken from after only when both sides were auto-scaled. If the formulas differ or before has
/// none, before is returned unchanged.
/// </summary>
internal static CadTableEditingReader.ContentValue NormalizeEvaluation(CadTableEditingReader.ContentValue before,CadTableEditingReader.ContentValue after)=>before.formula!=null&&before.formula==after.formula?before with{native_value=after.native_value,native_value_source=after.native_value_source,double_bits=after.double_bits,evaluation_unavailable_reason=after.evaluation_unavailable_reason,scale=before.auto_scale&&after.auto_scale?after.scale:before.scale}:before;
/// <summary>
/// Uses the row-major index, so row 2, column 1 of a 4-column table is index 9. The checked
/// multiplication throws on overflow instead of wrapping.
/// </summary>
internal static bool FormulaCell(CadTableEditingReader.Snapshot snapshot,CadTableEditingReader.CellValue cell)=>snapshot.Values[checked(cell.row*snapshot.Columns+cell.column)]?.formula!=null;
/// <summary>
/// Reports formula cells whose stored expression, value, unavailability reason or scale changed,
/// plus cells whose evaluation could not be observed. Findings are added to the caller's warning
/// list.
/// </summary>
internal static void ObserveEvaluation(CadTableEditingReader.Snapshot before,CadTableEditingReader.Snapshot after,Action cancel,List<string> warnings)
{if(before.Values.Any(value=>value?.native_formula_field!=null)||after.Values.Any(value=>value?.native_formula_field!=null))warnings.Add("TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.");
List<object>observations=new();long used=0;int omitted=0;bool unverified=false;
// Cells without a formula after the edit are skipped. Any formula cell with an unavailability
// reason marks the whole table unverified, even if that cell is otherwise unchanged.
for(int index=0;index<before.Values.Length;index++){cancel();CadTableEditingReader.ContentValue? oldValue=before.Values[index],newValue=after.Values[index];if(newValue?.formula==null)continue;unverified|=newValue.evaluation_unavailable_reason!=null;
// A cell is unchanged only when the formula, serialized value, reason and scale all match, so
// unchanged cells produce no observation.
if(oldValue?.formula==newValue.formula&&Exact(oldValue.native_value,newValue.native_value)&&oldValue.evaluation_unavailable_reason==newValue.evaluation_unavailable_reason&&oldValue.scale==newValue.scale)continue;
// Observations are kept while their combined JSON size stays within 16384 bytes. Any that do not
// fit are only counted.
var cell=after.Cells[index];var observation=new{row=cell.row,column=cell.column,formula=newValue.formula,before=oldValue?.native_value,value=newValue.native_value,evaluation_unavailable=newValue.evaluation_unavailable_reason,scale=oldValue?.scale,native_scale=newValue.scale,scale_computed_by_native=newValue.auto_scale};int size=JsonSerializer.SerializeToUtf8Bytes(observation,NanoCAD.Contracts.Wire.Json).Length;if(used+size<=16384){observations.Add(observation);used+=size;}else omitted++;}
// The summary is tied to the after snapshot's identity hash, so it can be matched to the table
// state it describes.
if(observations.Count>0||omitted>0)warnings.Add("TABLE_FORMULA_EVALUATED_VALUES: Native formula observations="+JsonSerializer.Serialize(new{sha256=after.Identity,observations,omitted},NanoCAD.Contracts.Wire.Json)+". Inspect stored expressions, displayed values and table readability.");
if(unverified)warnings.Add("TABLE_FORMULA_EVALUATION_UNVERIFIED: A stored native formula has no observable finite scalar result; inspect evaluation_unavailable_reason and the rendered table. No external value was substituted.");
}
/// <summary>
/// Checks the reference against both bounds before indexing, so an out-of-range reference fails
/// with CELL_OUT_OF_RANGE rather than an array exception.
/// </summary>
static CadTableEditingReader.CellValue Cell(CadTableEditingReader.Snapshot state,TableFormulaReference343 reference){CadTableEditingReader.Need(reference.Row>=0&&reference.Column>=0&&reference.Row<state.Rows&&reference.Column<state.Columns,"Native formula reference "+NativeTableFormula343.CellName(reference)+" is outside this table.","CELL_OUT_OF_RANGE");return state.Cells[checked(reference.Row*state.Columns+reference.Column)];}
/// <summary>
/// Throws through Need when a check fails and returns normally otherwise. It writes nothing to the
/// table.
/// </summary>
static void Validate(Table table,CadTableEditingReader.Snapshot before,TableFormulaEditingSpec343 edit,Database db,Action cancel)
{ObjectId self=table.ObjectId;CadTableEditingReader.Need(!self.IsNull&&((DBObject)table).Database==db,"Formula editing requires the exact resident native Table.","OUT_OF_SCOPE");CadTableToken349.Require(table,before,edit.TableToken,edit.Operation,cancel);using(ObjectIdCollection reactors=((DBObject)table).GetPersistentReactorIds())CadTableEditingReader.Need(reactors.Count==0,"Persistent table dependencies require their owning adapter.","UNSUPPORTED_TABLE_CONTENT");
// Keys by row and column, so a duplicate pair in the request makes ToDictionary throw. Each target
// must be a merge anchor whose content and format are editable and whose format is readable.
var selected=edit.Cells.ToDictionary(c=>new TableFormulaReference343(c.Row,c.Column));foreach(var cell in edit.Cells){cancel();var written=Cell(before,new(cell.Row,cell.Column));CadTableEditingReader.Need(CadTableEditingReader.Anchor(written),"Select merged formula cells by their top-left native anchor.","INVALID_ARGUMENT");CadTableEditingReader.Need(written.content_editable&&written.format_editable&&written.format!=null,"Selected formula cell has protected or unavailable native content/format.","UNSUPPORTED_TABLE_CONTENT");}
// Sets up a depth-first walk from the selected cells. dependencies doubles as the visited set,
// texts collects non-formula leaves, and staticReferences collects cells used directly in
// arithmetic rather than only inside an aggregate.
var dependencies=new Dictionary<TableFormulaReference343,TableFormulaReference343[]>();var pending=new Stack<TableFormulaReference343>(selected.Keys);var budget=new ModelInventoryBudget(cancel);var texts=new Dictionary<TableFormulaReference343,CadTableEditingReader.ContentValue>();var staticReferences=new HashSet<TableFormulaReference343>();
while(pending.Count>0){cancel();TableFormulaReference343 current=pending.Pop();if(dependencies.ContainsKey(current))continue;CadTableEditingReader.Need(CadTableEditingReader.Anchor(Cell(before,current)),"Native formula references must address visible merged anchors, not covered cells.","INVALID_ARGUMENT");var value=before.Values[checked(current.Row*before.Columns+current.Column)];string? text=selected.TryGetValue(current,out var selectedValue)?selectedValue.Formula:value?.formula;
// A cell without a formula becomes a leaf with no dependencies. Its content is kept so the
// operand-type rules after the walk can check it.
if(text==null){texts.Add(current,value);dependencies.Add(current,Array.Empty<TableFormulaReference343>());budget.Add(new{reference=current});continue;}
// Selected cells are exempt from this check because Apply stores them as Double. An existing
// formula that is referenced but not selected must already be Long or Double.
CadTableEditingReader.Need(selectedValue!=null||(value!=null&&value.data_type is "Long"or"Double"),"Referenced native formula has no numeric storage datatype.","UNSUPPORTED_TABLE_FORMULA");
// Range references are expanded against the table size. References that appear only inside
// aggregates are set apart from those used directly.
var syntax=NativeTableFormula350.Expand(NativeTableFormula343.Inspect(text,cancel),before.Rows,before.Columns,cancel);var aggregateOnly=(syntax.AggregateOnlyReferences??Array.Empty<TableFormulaReference343>()).ToHashSet();var aggregate=syntax.References;
// Every dependency is pushed, including ones already visited. The ContainsKey check at the top of
// the loop discards repeats.
foreach(var reference in aggregate){cancel();if(!aggregateOnly.Contains(reference))staticReferences.Add(reference);}dependencies.Add(current,aggregate);budget.Add(new{reference=current,dependencies=aggregate});foreach(var reference in aggregate){cancel();pending.Push(reference);}}
// A leaf used directly in arithmetic must be a numeric scalar. An empty cell fails here because
// its value is null.
foreach(var(reference,value)in texts){cancel();if(staticReferences.Contains(reference))CadTableEditingReader.Need(value!=null&&value.data_type is "Long"or"Double","Native arithmetic references require an existing numeric scalar or selected/native numeric formula anchor.","UNSUPPORTED_TABLE_FORMULA");
else CadTableEditingReader.Need(value==null||value.data_type is "String"or"Long"or"Double","Native aggregates require ordinary empty/String or numeric scalar cells; other content needs its adapter.","UNSUPPORTED_TABLE_FORMULA");}
// Cycle detection runs after the graph is complete, starting from the selected cells.
NativeTableFormula343.RequireAcyclic(dependencies,selected.Keys,cancel);
}
/// <summary>
/// Runs the same validation as Apply and checks that the snapshot and metadata together fit the
/// inventory budget, without writing anything.
/// </summary>
internal static void CheckSource(Table table,TableFormulaEditingSpec343 edit,Database db,Transaction tr,Action cancel){var before=Read(table,cancel);Validate(table,before,edit,db,cancel);var metadata=CadTableValueEditor336.Metadata(table,tr,cancel);new ModelInventoryBudget(cancel).Add(new{before,metadata});}
/// <summary>
/// Validation and budgeting repeat here against a fresh snapshot, so a stale result from
/// CheckSource is not relied on.
/// </summary>
internal static string[] Apply(Table table,TableFormulaEditingSpec343 edit,Database db,Transaction tr,Action cancel,int operationIndex,EntityRef target,out TableCellChange change)
{var before=Read(table,cancel);Validate(table,before,edit,db,cancel);var beforeMetadata=CadTableValueEditor336.Metadata(table,tr,cancel);new ModelInventoryBudget(cancel).Add(new{before,metadata=beforeMetadata});
// An empty cell first gets the value 0. This gives it a content at index 0 before the calls below
// address that index.
ObjectId self=table.ObjectId;ObjectId owner=table.OwnerId;foreach(var cell in edit.Cells){cancel();int row=cell.Row,column=cell.Column;if(table.Cells[row,column].Contents.Count==0){table.SetValue(row,column,0d);cancel();}
// Enum.Parse throws on an unrecognized unit name. A null DataFormat leaves the format untouched,
// while an empty string is still written.
table.SetDataType(row,column,0,new DataTypeParameter(DataType.Double,Enum.Parse<UnitType>(cell.UnitType)));cancel();string? requestedFormat=cell.DataFormat;if(requestedFormat!=null){table.SetDataFormat(row,column,0,requestedFormat);cancel();}
// After SetFormula the data type is read back. If it is no longer Double with the requested unit,
// it is set again.
table.SetFormula(row,column,0,NativeTableFormula343.NativeExpression(cell.Formula,cancel));cancel();var dataType=table.GetDataType(row,column,0);var unit=Enum.Parse<UnitType>(cell.UnitType);if(dataType.DataType!=DataType.Double||dataType.UnitType!=unit){table.SetDataType(row,column,0,new DataTypeParameter(DataType.Double,unit));cancel();}}
// Layout and block regeneration run before the after snapshot, so displayed text and sizes reflect
// the new formulas.
table.GenerateLayout();cancel();table.RecomputeTableBlock(true);cancel();
// The after snapshot is refreshed by AfterWrite before field metadata is verified against the
// before state.
var after=Read(table,cancel);var warnings=new List<string>();var selected=edit.Cells.Select(cell=>(cell.Row,cell.Column)).ToArray();after=CadTableFormulaEvaluation.AfterWrite(table,tr,after,selected,warnings,cancel);var requested=edit.Cells.ToDictionary(c=>(c.Row,c.Column));CadTableFormulaField358.Verify(beforeMetadata,CadTableValueEditor336.Metadata(table,tr,cancel),before,after,selected,selected,cancel);
// This text is identical to the one ObserveEvaluation adds later. BoundedWarnings keeps only one
// copy.
if(before.Values.Any(value=>value?.native_formula_field!=null)||after.Values.Any(value=>value?.native_formula_field!=null))warnings.Add("TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.");
CadTableEditingReader.Need(table.ObjectId==self&&table.OwnerId==owner,"Native formula editing changed table identity/owner or retained owned metadata.","NATIVE_TABLE_MISMATCH");
// The comparison is on the raw JSON of the table-wide section, so any textual difference counts as
// a change.
CadTableEditingReader.Need(before.Rows==after.Rows&&before.Columns==after.Columns&&before.Common.GetRawText()==after.Common.GetRawText(),"Native formula editing changed table topology/placement/root display or table-wide defaults.","NATIVE_TABLE_MISMATCH");
// For an unselected cell, only the displayed text of an existing formula cell may change, because
// re-evaluation can alter it. Overrides must match exactly, and content must match once
// re-evaluated results are taken into account.
for(int index=0;index<before.Cells.Length;index++){cancel();var old=before.Cells[index];var actual=after.Cells[index];var oldContent=before.Values[index];var newContent=after.Values[index];if(!requested.TryGetValue((old.row,old.column),out var expected)){var expectedCell=old with{text=oldContent?.formula!=null?actual.text:old.text};CadTableEditingReader.Need(Exact(expectedCell,actual)&&Exact(before.CellOverrides[index],after.CellOverrides[index])&&(oldContent==null?newContent==null:newContent!=null&&Exact(NormalizeEvaluation(oldContent,newContent),newContent)),"Native formula editing changed an unselected stored expression, independent raw input, merge/protection or cell appearance.","NATIVE_TABLE_MISMATCH");continue;}
var content=newContent??throw new DomainException("NATIVE_TABLE_MISMATCH","Requested formula has no native content.",false);var format=actual.format??throw new DomainException("NATIVE_TABLE_MISMATCH","Requested formula has no native cell format.",false);
// The error details carry only a SHA-256 of the requested formula, not its text.
string stored=content.formula??throw new DomainException("NATIVE_TABLE_MISMATCH","Requested formula was not stored as a native formula.",false,new{row=actual.row,column=actual.column,expected_sha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(expected.Formula))),expected_datatype=content.data_type,expected_unit_type=content.unit_type,actual_formula_present=false,snapshot=before.Token,current=after.Token,transaction_state="completed_managed_native_formula_snapshot; no_rollback_claim"});
// The content must be exactly one Double content in the requested unit.
if(content.data_type!="Double"||content.unit_type!=expected.UnitType||actual.content_count!=1)throw new DomainException("NATIVE_TABLE_MISMATCH","Native formula/type/unit storage differs from the explicit request.",false,new{row=actual.row,column=actual.column,expected_datatype="Double",expected_unit_type=expected.UnitType,expected_content_count=1,actual_datatype=content.data_type,actual_unit_type=content.unit_type,actual_content_count=actual.content_count,actual_formula_sha256=stored,successful_native_operation="Table.SetFormula/GenerateLayout/RecomputeTableBlock",requested_formula=expected.Formula,transaction_state="post_native_layout",snapshot=before.Token,current=after.Token});
// Differences in text alone are allowed as long as arithmetic and references are equivalent. In
// that case a warning is added.
CadTableEditingReader.Need(NativeTableFormula343.SameMeaning(expected.Formula,stored,cancel),"Native stored formula changed the requested arithmetic or local cell references.","NATIVE_TABLE_MISMATCH");if(expected.Formula!=stored)warnings.Add("TABLE_FORMULA_NORMALIZED: Native formula text was normalized; read each selected cell's actual stored formula. Arithmetic/reference association and absolute-anchor flags remain checked.");
// A non-empty requested format must match exactly. An empty one accepts whatever default the
// native side chose.
if(expected.DataFormat!=null)CadTableEditingReader.Need(expected.DataFormat.Length==0||format.data_format==expected.DataFormat,"Native explicit formula data format differs from the request.","NATIVE_TABLE_MISMATCH");
if(expected.DataFormat==""&&format.data_format!="")warnings.Add("TABLE_DEFAULT_FORMAT_NORMALIZED: Empty formula format resolved to an observed native default; inspect data_format and rendered value.");
// The cell must equal its old state except for text, a content count of 1, and data_format when a
// format was requested. Override entries equal to 148 are left out of the comparison.
var appearance=old.format==null?null:old.format with{data_format=expected.DataFormat!=null?format.data_format:old.format.data_format};var expectedCellChange=old with{text=actual.text,content_count=1,format=appearance};CadTableEditingReader.Need(Exact(expectedCellChange,actual)&&Exact(before.CellOverrides[index].Where(bit=>bit!=148).ToArray(),after.CellOverrides[index].Where(bit=>bit!=148).ToArray()),"Native formula editing changed merge/protection or unrequested cell/grid appearance.","NATIVE_TABLE_MISMATCH");
// Fields that the write is expected to change are taken from the new content, and everything else
// must be unchanged. The mask is 1, or 3 when a format was requested. Override bits outside the
// mask must match.
if(oldContent!=null){int formatMask=1|(expected.DataFormat!=null?2:0);var expectedContent=oldContent with{data_type=content.data_type,unit_type=content.unit_type,native_value=content.native_value,double_bits=content.double_bits,formula=stored,native_value_source=content.native_value_source,evaluation_unavailable_reason=content.evaluation_unavailable_reason,overrides=content.overrides,native_content_type=content.native_content_type,native_formula_field=content.native_formula_field,scale=oldContent.auto_scale&&content.auto_scale?content.scale:oldContent.scale};CadTableEditingReader.Need(Exact(expectedContent,content)&&(oldContent.overrides&~formatMask)==(content.overrides&~formatMask),"Native formula changed unrequested content placement/scales/override bits.","NATIVE_TABLE_MISMATCH");}
}
ObserveEvaluation(before,after,cancel,warnings);
// Size changes only produce a warning. They are not treated as a mismatch.
if(!Exact(before.RowHeights,after.RowHeights)||!Exact(before.ColumnWidths,after.ColumnWidths))warnings.Add("TABLE_MINIMUM_SIZE_REFLOWED: Native formula layout changed observed row/column sizes; inspect actual table readability. Stored content, topology and placement remain checked.");
// The change record covers all cells listed in the request.
change=CadTableEditingReader.ObservedChanges(operationIndex,target,before,after,edit.Cells.Select(cell=>(cell.Row,cell.Column)),cancel);return BoundedWarnings(warnings,cancel);}
}}
