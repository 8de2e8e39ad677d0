/*
 * Parses and validates a request to fill a rectangle of table cells with one formula, producing a
 * TableFormulaRangeSpec350, and describes the workflow to callers. Parse first checks the object's
 * field set. It then reads operation, token, range, formula, relative flag, unit and the optional
 * format in that order. At the first failure it raises an INVALID_ARGUMENT DomainException
 * carrying a dotted path. Batch separately requires such an edit to be the only one in its list.
 */
using System.Text; using System.Text.Json;
namespace NanoCAD.Contracts;
public sealed record TableFormulaRangeReference350(TableFormulaReference343 First,TableFormulaReference343 Last);
public sealed record TableFormulaWorkflowRead350(string[] operations,string[] aggregate_functions,string range_scope,string relative_fill,string evaluated_values);
/// <summary>
/// The printed form lists every positional member after whatever the base record prints, adding a
/// separator only when the base wrote something.
/// </summary>
public sealed record TableFormulaRangeSpec350(string[] Targets,string TableToken,int FirstRow,int LastRow,int FirstColumn,int LastColumn,string Formula,bool RelativeReferences,string UnitType,string? DataFormat):EditSpec("fill_table_formula_range",Targets){protected override bool PrintMembers(StringBuilder builder){if(base.PrintMembers(builder))builder.Append(", ");builder.Append($"Targets = {Targets}, TableToken = {TableToken}, FirstRow = {FirstRow}, LastRow = {LastRow}, FirstColumn = {FirstColumn}, LastColumn = {LastColumn}, Formula = {Formula}, RelativeReferences = {RelativeReferences}, UnitType = {UnitType}, DataFormat = {DataFormat}");return true;}}
public static class TableFormulaRangeValidation350
{
 public const string Operation="fill_table_formula_range"; static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",message,false,path);
 static JsonElement Required(JsonElement value,string key,string path){if(!value.TryGetProperty(key,out var item))throw Invalid(path+"."+key,"Required field.");return item;}
 static void Shape(JsonElement value,string path,params string[] keys)
 {
  if(value.ValueKind != JsonValueKind.Object)throw Invalid(path,"Use an object."); var seen=new HashSet<string>(StringComparer.Ordinal);
  // Enumerating the object yields repeated names, so the set catches a key sent twice, as well as
  // any name outside the allowed list; missing keys are left to Required.
  foreach(var item in value.EnumerateObject()){if(!keys.Contains(item.Name)||!seen.Add(item.Name))throw Invalid(path+"."+item.Name,"Unknown or duplicate field.");}
 }
 static string Text(JsonElement value,string path)
 {
  if(value.ValueKind != JsonValueKind.String)throw Invalid(path,"Use a string.");string? text;
  // The strict encoder throws on unpaired surrogates, so text that cannot be encoded as UTF-8 is
  // reported as an argument error rather than as a raw exception.
  try{text=value.GetString();new UTF8Encoding(false,true).GetByteCount(text!);}catch(Exception error) when(error is InvalidOperationException or EncoderFallbackException){throw Invalid(path,"Use valid Unicode scalar text.");}
  // char.IsControl also matches tab, carriage return and line feed, so multi-line text is
  // rejected.
  if(text!.Any(char.IsControl))throw Invalid(path,"Control characters are not native formula/format text."); return text!;
 }
 /// <summary>
 /// Fractions such as 2.5, values above int.MaxValue and negatives all fail the same check.
 /// </summary>
 static int Index(JsonElement value,string path){int item;if(value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out item)||item<0)throw Invalid(path,"Use a nonnegative native cell index.");return item;}
 public static TableFormulaRangeSpec350 Parse(JsonElement input,string path,string[] handles)
 {
  Shape(input,path,"operation","handles","table_token","range","formula","relative_references","unit_type","data_format");
  if(handles.Length!=1||Text(Required(input,"operation",path),path)!=Operation)throw Invalid(path,"Select one existing Table formula range.");
  // Lowercase hex or any length other than 64 is rejected.
  var token=Text(Required(input,"table_token",path),path+".table_token");if(token.Length!=64||!token.All(ch=>"0123456789ABCDEF".Contains(ch)))throw Invalid(path+".table_token","Use the fresh complete uppercase native table_token.");
  var range=Required(input,"range",path);Shape(range,path+".range","first_row","last_row","first_column","last_column");var firstRow=Index(Required(range,"first_row",path),path);var lastRow=Index(Required(range,"last_row",path),path);var firstColumn=Index(Required(range,"first_column",path),path);var lastColumn=Index(Required(range,"last_column",path),path);
  // Bounds are inclusive, so equal first and last values select a single row, column or cell,
  // while rows 2 to 1 fail.
  if(lastRow<firstRow||lastColumn<firstColumn)throw Invalid(path+".range","Use an inclusive rectangle from top-left to bottom-right.");
  var formula=Text(Required(input,"formula",path),path+".formula");NativeTableFormula350.Inspect(formula,null);
  // Only JSON true or false is accepted, and a string such as "true" fails.
  var relative=Required(input,"relative_references",path);if(relative.ValueKind is not (JsonValueKind.True or JsonValueKind.False))throw Invalid(path+".relative_references","Choose explicit relative or repeated references.");
  var unit=Text(Required(input,"unit_type",path),path+".unit_type");if(!TableValueEditingValidation336.UnitTypes.Contains(unit,StringComparer.Ordinal))throw Invalid(path+".unit_type","Use a published native result unit, without implicit conversion.");
  // data_format may be omitted, giving null, but if present it must be a valid string.
  var format=input.TryGetProperty("data_format",out var item)?Text(item,path+".data_format"):null;return new TableFormulaRangeSpec350(handles,token,firstRow,lastRow,firstColumn,lastColumn,formula,relative.GetBoolean(),unit,format);
 }
 /// <summary>
 /// Two range fills in one list also fail, since the count must be exactly one.
 /// </summary>
 public static void Batch(IReadOnlyList<EditSpec> edits){if(edits.Any(edit=>edit is TableFormulaRangeSpec350)&&edits.Count!=1)throw Invalid("operations","Native formula range filling must be the sole operation.");}
 public static TableFormulaWorkflowRead350 Describe()=>new(["set_table_cell_formula",Operation],NativeTableFormula350.Functions,"same_table_A1_numeric_arithmetic_and_aggregate_rectangles_or_individual_cells","formula_is_written_for_range_top_left_relative_fill_preserves_dollar_row_and_column_anchors","native_kernel_only_observed_cache_can_be_unavailable_no_external_value_substitution");
}
