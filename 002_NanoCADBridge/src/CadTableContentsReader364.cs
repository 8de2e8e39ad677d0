/*
 * Reads one native Table inside a caller's transaction and turns its topology, cell formats,
 * per-content slots, Field and block bindings and owner metadata into a Snapshot. Any shape it
 * cannot represent is rejected by throwing DomainException through Need. Capture walks every cell
 * row by row and builds one slot array per cell. A second pass fills in the override flags, then
 * the whole publication is serialized under an 8 MiB cap and hashed with SHA-256 into a token.
 * TryRead opens its own transaction, calls Capture, and adds row roles and per-slot editing
 * availability. It returns either that metadata or a code-and-message reason instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Reads the indexed contents of one exact native Table.</summary>
internal static class CadTableContentsReader364 {
/// <summary>
/// The byte budget is 8 × 1024 × 1024 bytes, or 8 MiB. Need throws a DomainException whenever its
/// condition is false; the code defaults to UNSUPPORTED_TABLE_CONTENT.
/// </summary>
private const int SnapshotByteBudget = 8_388_608; internal static void Need(bool value,string message,string code="UNSUPPORTED_TABLE_CONTENT")
{if(!value) throw new NanoCAD.Contracts.DomainException(code,message);}
/// <summary>
/// Accepts finite values with a magnitude of at most 1e9 and returns them unchanged, so reads can
/// be wrapped inline. For example, 1e9 passes, while 1e9+1, NaN or infinity throw INVALID_GEOMETRY.
/// </summary>
private static double Number(double value){Need(double.IsFinite(value)&&Math.Abs(value)<=1_000_000_000,"Native table contains nonfinite/excessive geometry.","INVALID_GEOMETRY");return value;}
/// <summary>
/// Each coordinate is checked in X, Y, Z order, and the first bad one aborts the read.
/// </summary>
private static double[] Point(Teigha.Geometry.Point3d point)=>new[] {Number(point.X),Number(point.Y),Number(point.Z)};
private static double[] Vector(Teigha.Geometry.Vector3d vector)=>new[] {Number(vector.X),Number(vector.Y),Number(vector.Z)};
internal sealed record ColorValue(string method,int? aci,int[] rgb);
/// <summary>
/// The first flag that holds wins, in the order by_layer, by_block, aci, true_color; otherwise the
/// ColorMethod name is used. aci is set only for ACI colors and rgb only for true colors, and both
/// are null otherwise.
/// </summary>
private static ColorValue Color(Teigha.Colors.Color color)=>
    new(color.IsByLayer?"by_layer":color.IsByBlock?"by_block":color.IsByAci?"aci":color.IsByColor?"true_color":color.ColorMethod.ToString(),
        color.IsByAci?color.ColorIndex:null,color.IsByColor?new int[] {color.Red,color.Green,color.Blue}:null);
/// <summary>
/// Rejects null, invalid, erased or effectively erased ids before normalizing. It is used for every
/// handle here, including the table, owner and Field ids, not only for styles.
/// </summary>
private static string Handle(Teigha.DatabaseServices.ObjectId id)
{Need(!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"Table style/text style identity is unavailable.");
 return NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());}
/// <summary>Plain literal only; formatting/fields fail rather than losing stored styling.</summary>
private static string Literal(string text)
{
// Accepts at most 4096 characters, with no control characters, no backslash or braces, and neither
// "%<" nor "%%". For example, text containing "%%c" or "{\\L" is rejected instead of being stored
// without its codes.
Need(text.Length <= 4096 && !text.Any(char.IsControl) && text.IndexOfAny(['\\', '{', '}']) < 0 && !text.Contains("%<") && !text.Contains(
    "%%"), "Lifecycle editing supports plain literal text without formatting/field codes.");
return text;}
/// <summary>
/// Produces three entries, one each for the title, header and data roles, in that order. Each entry
/// carries the role colors, alignment, text style, height and six grid-line descriptions.
/// </summary>
private static object[] RowDefaults(Teigha.DatabaseServices.Table table,Action cancel)
{
var rows = new List<object>();
foreach (var role in new[] {Teigha.DatabaseServices.RowType.TitleRow, Teigha.DatabaseServices.RowType.HeaderRow, Teigha.DatabaseServices.RowType.DataRow})
{
// The using declarations dispose the native colors at the end of each role iteration, so Color
// must copy their values before then.
cancel(); using var content=table.ContentColor(role); using var background=table.BackgroundColor(role);
var grids=new List<object>();
foreach(var line in new[] {Teigha.DatabaseServices.GridLineType.HorizontalTop,
 Teigha.DatabaseServices.GridLineType.HorizontalInside,Teigha.DatabaseServices.GridLineType.HorizontalBottom,
 Teigha.DatabaseServices.GridLineType.VerticalLeft,Teigha.DatabaseServices.GridLineType.VerticalInside,Teigha.DatabaseServices.GridLineType.VerticalRight })
{cancel();using var color=table.GridColor(line,role);grids.Add(new{line=line.ToString(),color=Color(color),lineweight=(int)
 table.GridLineWeight(line,role),visible=table.GridVisibility(line,role)});}
// The text style handle is null only for a null style id; a non-null but erased id throws through
// Handle. The data type and format are always null, and the observation string records why.
rows.Add(new{role=role.ToString(),content_color=Color(content),background_none= table.IsBackgroundColorNone(role),
 background_color= Color(background),alignment=table.Alignment(role).ToString(),text_style_handle=table.TextStyle(role).IsNull?null:Handle(table.TextStyle(role)),text_height=Number(table.TextHeight(role)),table_data_type=(string)null,table_data_format=(string)null,observation="legacy_row_role_type_getters_unavailable; actual_per_cell_GetDataType_remains_observed",grids=grids.ToArray()});}
return rows.ToArray();}
internal sealed record FormatValue(string cell_style,string data_format,string alignment,double text_height,
    string? text_style_handle,ColorValue content_color,bool background_none,ColorValue? background_color,
    double[] margins,GridValue[] grids);
internal sealed record GridValue(string line,string visibility,int lineweight,string? linetype_handle,string line_style,
    double double_spacing,int overrides,ColorValue color);
/// <summary>
/// Bounds are inclusive on all four sides. For example, a range covering rows 1–2 and columns 0–3
/// contains (2,3) but not (3,0).
/// </summary>
internal static bool Contains(NanoCAD.Contracts.TableCellRangeSpec range,int row,int column)=>
	row>=range.TopRow&&row<=range.BottomRow&&column>=range.LeftColumn&&column<=range.RightColumn;
/// <summary>
/// An unmerged cell counts as its own anchor; a merged cell is the anchor only at the top-left
/// corner of its range.
/// </summary>
internal static bool Anchor(CellValue cell)=>cell.merged_range is null||
	(cell.merged_range.TopRow==cell.row&&cell.merged_range.LeftColumn==cell.column);
/// <summary>Separate CLR read of the native merge metadata; no write/merge/unmerge method used.</summary>
internal static NanoCAD.Contracts.TableCellRangeSpec? MergedRange(Teigha.DatabaseServices.Table table,int row,int
	column,Action cancel)
	{cancel();var cell=table.Cells[row,column];
	// IsMerged is nullable: false means not merged and returns null, null means unknown and throws
	// OBJECT_READ_FAILED, and only true continues.
	if(cell.IsMerged is false)return null;Need(cell.IsMerged==true,"Native cell merge state is unavailable.",
		"OBJECT_READ_FAILED");
	// A merged cell without a readable range is treated as a read failure, not as an unmerged
	// cell.
	var native=cell.GetMergeRange();if(native is null)throw new NanoCAD.Contracts.DomainException(
		"OBJECT_READ_FAILED","Native merged range is unavailable.");
	var range=new NanoCAD.Contracts.TableCellRangeSpec(native.TopRow,native.LeftColumn,native.BottomRow,native.
		RightColumn);
	// The range must lie inside the table, contain the asking cell and span more than one cell.
	// For example, in a 5×4 table a range of (1,0)–(1,0) fails as a single cell, and a range
	// ending at row 5 fails as out of bounds.
	Need(range.TopRow>=0&&range.LeftColumn>=0&&range.BottomRow>=range.TopRow&&range.RightColumn>=range.LeftColumn&&
		range.BottomRow<table.Rows.Count&&range.RightColumn<table.Columns.Count&&Contains(range,row,column)&&
		(range.BottomRow>range.TopRow||range.RightColumn>range.LeftColumn),"Native merged range is inconsistent.",
		"OBJECT_READ_FAILED");return range;}
/// <summary>
/// Only a null id maps to null; a non-null id that is erased or invalid still throws through
/// Handle.
/// </summary>
private static string? Reference(Teigha.DatabaseServices.ObjectId id)=>id.IsNull?null:Handle(id);
/// <summary>
/// Equality is decided by the JSON text under the shared options, so property order and number
/// formatting take part in the comparison.
/// </summary>
private static bool Exact(object a,object b)=>JsonSerializer.Serialize(a, NanoCAD.Contracts.Wire.Json) ==
									JsonSerializer.Serialize(b, NanoCAD.Contracts.Wire.Json);
/// <summary>Only specification-listed unformatted scalar slot may authorize a scalar contents edit.</summary>
internal static bool Ordinary(Slot slot)=>slot.native_content_type=="Value" && slot.field_handle is null&&
	slot.block_handle is null&&!slot.has_formula&&string.IsNullOrEmpty(slot.formula)
	&&NanoCAD.Contracts.TableValueEditingValidation336.DataTypes.Contains(slot.data_type,StringComparer.Ordinal)&&
NanoCAD.Contracts.TableValueEditingValidation336.UnitTypes.Contains(slot.unit_type,StringComparer.Ordinal);
/// <summary>Field getters only; no evaluate/update/fieldcode-set method. Private children and evaluator data are
/// not enumerated.</summary>
internal static JsonElement Definition(Teigha.DatabaseServices.Field field)=>NanoCAD.Contracts.Wire.Element(new{
	field_handle=Handle(field.ObjectId),owner_handle=Handle(field.OwnerId),native_type=field.GetType().FullName!,
	field_code=field.GetFieldCode(),
	expression=field.GetFieldCode(Teigha.DatabaseServices.FieldCodeFlags.AddMarkers|
		Teigha.DatabaseServices.FieldCodeFlags.EvaluatedChildren|Teigha.DatabaseServices.FieldCodeFlags.DetachChildren),
	evaluator_id=field.EvaluatorId,format=field.Format,evaluation_option=field.EvaluationOption.ToString(),
	filing_option=field.FilingOption.ToString(),is_text_field=field.IsTextField,has_fields=field.HasFields,
	children_enumerated=false,
	observation="retained_actual_indexed_native_Field_binding_and_readable_definition; private_children_and_evaluator_data_unobserved; no_Field_write_or_evaluation"});
/// <summary>The indexed local BlockTableRecord owns static block contents; attribute values are only read.</summary>
private static System.Text.Json.JsonElement Attributes(Teigha.DatabaseServices.Table table,int row,int column,int index,Teigha.DatabaseServices.ObjectId block,Teigha.DatabaseServices.Transaction tr,Action cancel)
{var owner=tr.GetObject(block,Teigha.DatabaseServices.OpenMode.ForRead);Need(owner.GetType()==
	typeof(Teigha.DatabaseServices.BlockTableRecord)&&
	owner.Database?.UnmanagedObject==table.Database?.UnmanagedObject&&owner.OwnerId==table.Database.BlockTableId,
	"A retained block content binding needs an actual local block-table member.","OUT_OF_SCOPE");
	// Only ordinary local block definitions are read. External-reference records and layout
	// records are rejected with OUT_OF_SCOPE.
	var record=(Teigha.DatabaseServices.BlockTableRecord)owner;Need(!record.IsFromExternalReference&&!record.IsLayout,
	"External or layout block cell contents need their owning adapter.","OUT_OF_SCOPE");var attributes=new List<object>();
	// Each call gets its own budget, so attribute output is limited per block content and not
	// across the whole table.
	var budget=new ModelInventoryBudget(cancel);
	// Every member is opened for read, and each one must belong to the same database and be owned
	// by this block record before it is inspected further.
	foreach(var id in record){cancel();var member=tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead);
		Need(member.Database?.UnmanagedObject==table.Database?.UnmanagedObject&&member.OwnerId==block,
			"Block definition member ownership is inconsistent.","OBJECT_READ_FAILED");
		// Members that are not attribute definitions, such as lines or text, are skipped silently.
		if(member is not Teigha.DatabaseServices.AttributeDefinition definition)continue;
		// Subclasses of AttributeDefinition are rejected rather than read as plain definitions.
		Need(definition.GetType()==typeof(Teigha.DatabaseServices.AttributeDefinition),
			"Derived block attribute definition needs its owning adapter.","OUT_OF_SCOPE");
		// A constant attribute reports the definition's own text. Any other attribute reports the
		// value stored in this cell's content at the given index, looked up by the definition id.
		var value=new{attribute_definition_handle=Handle(id),block_table_record_handle=Handle(block),
			definition.Tag,static_attribute=definition.Constant,value=definition.Constant?definition.TextString:
									table.Cells[row,column].Contents[index].GetBlockAttributeValue(id)};
		// Each entry is charged to the budget before it is kept, so an oversized block fails
		// before the list grows further.
		budget.Add(value);attributes.Add(value);}
	// The resulting JSON array follows the block record's enumeration order.
	return NanoCAD.Contracts.Wire.Element(attributes);}
/// <summary>
/// formula, evaluation_unavailable_reason and native_formula_field are redeclared with
/// WhenWritingNull, so they drop out of the JSON when they are null.
/// </summary>
internal sealed record ContentValue(string data_type,string unit_type,JsonElement native_value,string double_bits,int overrides,
    double rotation,double scale,bool auto_scale,string? formula=null,string? evaluation_unavailable_reason=null,
    string native_content_type="Value",NanoCAD.Contracts.NativeTableFormulaFieldRead358? native_formula_field=null)
{[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
 public string? formula{get;init;}=formula;
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
 public string? evaluation_unavailable_reason{get;init;}=evaluation_unavailable_reason;
 /// <summary>
 /// native_content_type is redeclared without the ignore attribute, so it is always written,
 /// defaulting to "Value".
 /// </summary>
 public string native_content_type{get;init;}=native_content_type;
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
 public NanoCAD.Contracts.NativeTableFormulaFieldRead358? native_formula_field{get;init;}=native_formula_field;
}
/// <summary>
/// In Capture, text is always an empty string, and format is null for every merged cell that is not
/// the anchor.
/// </summary>
internal sealed record CellValue(int row,int column,string text,int content_count,int state,
    bool content_editable,bool format_editable,NanoCAD.Contracts.TableCellRangeSpec? merged_range,
    FormatValue format,string content_layout);
/// <summary>One actual native contents slot in content index order.</summary>
internal sealed record Slot(int content_index,string native_content_type,string stored_text,string data_type,string unit_type,
    JsonElement native_value,string double_bits,string data_format,double rotation,double scale,bool auto_scale,int overrides,
    double text_height,string? text_style_handle,ColorValue content_color,bool has_formula,string formula,
    string? field_handle,string? block_handle,JsonElement? field_definition,JsonElement? block_attributes,
    string? evaluation_unavailable_reason,string? native_value_source=null,
    [property:System.Text.Json.Serialization.JsonIgnore]string? stored_text_unavailable_reason=null);
/// <summary>
/// Cells, Contents and CellOverrides are parallel arrays in row-major order, so entry i in each of
/// them describes the same cell.
/// </summary>
internal sealed record Snapshot(JsonElement Common,int Rows,int Columns,double[] RowHeights,
    double[] ColumnWidths,CellValue[] Cells,string Identity,string Token,Slot[][] Contents,int[][] CellOverrides,
    JsonElement Metadata);
internal sealed record ReadFormat(string alignment,double text_height,string? text_style_handle,ColorValue content_color,
    int appearance_id);
internal sealed record AppearanceValue(string cell_style,string data_format,bool background_none,ColorValue? background_color,
    double[] margins,GridValue[] grids);
internal sealed record ReadAppearance(int id,string cell_style,string data_format,bool background_none,
    ColorValue? background_color,double[] margins,GridValue[] grids);
internal sealed record ReadCell(int row,int column,string text,int content_count,int state,bool content_editable,
    bool format_editable,NanoCAD.Contracts.TableCellRangeSpec? merged_range,ReadFormat format,string data_type,
    string unit_type,JsonElement? native_value,ReadContentLayout content_layout,
    [property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? formula=null,
    [property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? evaluation_unavailable_reason=null,string native_content_type="Value",
    [property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    NanoCAD.Contracts.NativeTableFormulaFieldRead358? native_formula_field=null);
internal sealed record ReadContentLayout(double rotation,double scale,bool auto_scale);
internal sealed record ReadValue(string table_token,string table_style_handle,ReadCell[] cells,
    ReadAppearance[] appearance_formats,NanoCAD.Contracts.TableFormulaWorkflowRead350? formula_workflows=null,
    NanoCAD.Contracts.TableTopologyWorkflow354? topology_workflows=null,object? layout_workflow=null);
/// <summary>Read-only; uses the caller's transaction and disposes every temporary native child.</summary>
internal static Snapshot Capture(Teigha.DatabaseServices.Table table,Teigha.DatabaseServices.Transaction tr,
	Action cancel)
{cancel();Need(table.GetType()==typeof(Teigha.DatabaseServices.Table),"Expected exact native Table.",
	"UNSUPPORTED_ENTITY_TYPE");int rows=table.Rows.Count,columns=table.Columns.Count;
		// Empty topology is rejected before any per-row or per-column array is allocated.
		Need(rows>0&&columns>0,"Native Table has no usable topology.");
	// The link collection is disposed right after the count check. Any data link at all rejects
	// the table.
	using(var links=table.GetDataLink())
		Need(links.Count==0,"Data-linked native Tables require their owning adapter.","OUT_OF_SCOPE");
	// Position, direction and normal are captured here but only checked by Point and Vector later,
	// when tableValue is built.
	var position=table.Position;var normal=((Teigha.DatabaseServices.BlockReference)table).Normal;
	// Width and Height are validated only for range and finiteness; their values are discarded.
	var direction=table.Direction;Number(table.Width);Number(table.Height);
	var rowDefaults=RowDefaults(table,cancel);var common=(object?)(EntityAdapter.StoredProperties(table));
	// Each row height and column width must pass Number, so one bad size aborts the whole capture.
	var heights=new double[rows];
	for(int row=0;row<rows;row++)
	{cancel();heights[row]=Number(table.RowHeight(row));}
	var widths=new double[columns];
	for(int column=0;column<columns;column++)
	{cancel();widths[column]=Number(table.ColumnWidth(column));}
	bool titleSuppressed=table.IsTitleSuppressed,headerSuppressed=table.IsHeaderSuppressed;
	var flow=table.FlowDirection.ToString();double hMargin=Number(table.HorizontalCellMargin),vMargin=Number(table.VerticalCellMargin);
	// cells, merges and rowMetadata grow together, one entry per cell in row-major order, with
	// index row*columns+column. For example, with three columns, cell (1,2) sits at index 5.
	// merges holds each cell's slots.
	var cells=new List<CellValue>();
	var merges=new List<Slot[]>();
	var rowMetadata=new List<int[]>();
	// Keyed by ObjectId, so a Field bound to several slots is opened, defined and budgeted only
	// once. The same dictionary is later passed to ObserveUnbound and to the ownership capture.
	var fields=new Dictionary<Teigha.DatabaseServices.ObjectId,JsonElement>();
	var budget=new ModelInventoryBudget(cancel);
	for(int row=0;row<rows;row++)
	for(int column=0;column<columns;column++)
	{cancel();Need(!table.IsLinked(row,column),"Linked cell contents require their owning adapter.","OUT_OF_SCOPE");
		var mergedRange = MergedRange(table,row,column,cancel);
		// The anchor is computed the same way as Anchor, but from the range just read instead of
		// from a CellValue.
		bool anchor=mergedRange is null||(mergedRange.TopRow==row&&mergedRange.LeftColumn==column);int count=table.Cells[row,column].Contents.Count;
		Need(count>=0,"Native content count is negative.","OBJECT_READ_FAILED");var slots=new List<Slot>();
		for(int content=0;content<count;content++)
		{cancel();var nativeContent=table.Cells[row,column].Contents[content];
			// Only the exact values Value, Field or Block are accepted; any combined or other flag
			// value is rejected.
			var nativeType=table.GetContentTypes(row,column,content);
			Need(nativeType is Teigha.DatabaseServices.CellContentTypes.Value or Teigha.DatabaseServices.CellContentTypes.Field or Teigha.DatabaseServices.CellContentTypes.Block,"Combined/unknown native cell content needs its adapter.","OUT_OF_SCOPE");
			// Block slots never query a FieldId, and other slots never query a block record id;
			// the skipped id stays Null.
			var fieldId=nativeType==Teigha.DatabaseServices.CellContentTypes.Block?
				Teigha.DatabaseServices.ObjectId.Null:table.GetFieldId(row,column,content);
			var blockId=nativeType==Teigha.DatabaseServices.CellContentTypes.Block?
				table.GetBlockTableRecordId(row,column,content):Teigha.DatabaseServices.ObjectId.Null;
			// A Field slot needs a FieldId, and a Block slot needs a block record.
			Need(nativeType!=Teigha.DatabaseServices.CellContentTypes.Field||!fieldId.IsNull,
				"Native Field slot has no actual FieldId.","OBJECT_READ_FAILED");
			Need(nativeType!=Teigha.DatabaseServices.CellContentTypes.Block||!blockId.IsNull,
				"Native block slot has no actual block identity.","OBJECT_READ_FAILED");
			// Block slots must have no FieldId. For other slots the block id is always Null here,
			// so a Value slot may still carry a FieldId and is then read like a Field slot.
			Need(nativeType==Teigha.DatabaseServices.CellContentTypes.Block?fieldId.IsNull:blockId.IsNull,
				"Native content type disagrees with its Field/block bindings.","OBJECT_READ_FAILED");
			JsonElement? field=null;JsonElement? blockAttributes=null;
			// A cached definition is reused for later slots that share the same FieldId.
			if(!fieldId.IsNull)
				{if(!fields.TryGetValue(fieldId,out var definition))
			{var fieldObject=tr.GetObject(fieldId,Teigha.DatabaseServices.OpenMode.ForRead);
				// The bound object must be exactly a Field from the same database with an owner
				// before its definition is read.
				Need(fieldObject.GetType()==typeof(Teigha.DatabaseServices.Field)&&
					fieldObject.Database?.UnmanagedObject==table.Database?.UnmanagedObject&&!fieldObject.OwnerId.IsNull,
					"Retained Field is not an actual local exact Field.","OUT_OF_SCOPE");
			definition=Definition((Teigha.DatabaseServices.Field)fieldObject);
			budget.Add(definition);fields.Add(fieldId,definition);}
				field=definition;}
			// Block attributes are read again for every block slot; they are not cached like
			// Fields.
			if(!blockId.IsNull)blockAttributes=Attributes(table,row,column,content,blockId,tr,cancel);
			var type=table.GetDataType(row,column,content);
			// The formula flag is never true for Block slots, and their stored formula is forced
			// to an empty string.
			var formula=nativeType!=Teigha.DatabaseServices.CellContentTypes.Block&&nativeContent.HasFormula;
			var storedFormula=nativeType==Teigha.DatabaseServices.CellContentTypes.Block?
				"":table.GetFormula(row,column,content);
			// The flag and the text must agree. A formula needs non-blank text, and no formula
			// needs null or empty text; for example, a false flag with "=A1" stored throws.
			Need(formula?!string.IsNullOrWhiteSpace(storedFormula): string.IsNullOrEmpty(storedFormula),
				"Native formula flag and stored expression disagree.","OBJECT_READ_FAILED");
			object? native=null;string? nativeMeaning=null;
			// A field sample is taken only when a FieldId exists, and the stored formula is passed
			// only when the formula flag is set.
			var fieldSample=fieldId.IsNull?null:CadTableFieldCache365.Read(table,fieldId,tr,cancel,formula?storedFormula:null);
			// Block slots keep native as null, and only the explanatory reason is recorded.
			if(nativeType==Teigha.DatabaseServices.CellContentTypes.Block) nativeMeaning=
				"Block content has retained actual binding and attribute values; no scalar value is substituted.";
			else
				{try{native=fieldSample is null?table.GetValue(row,column,content):fieldSample.Value;
					nativeMeaning=fieldSample?.ValueReason;NativeOwnedMetadata.Value(native);}
				// A non-ordinary cached Field/formula value is still evidence.
				catch(OperationCanceledException){throw;}catch(Exception exception) when((formula||!fieldId.IsNull)&&
					exception is not NanoCAD.Contracts.DomainException)
				{native=null;nativeMeaning=
					"Retained Field/formula scalar cache unavailable: "+exception.GetType().Name;}}
			// An ordinary Value slot, with no Field and no formula, must be String with Unitless
			// and a string value, Long with an int, or Double with a finite double. For example, a
			// Double cell holding NaN, or a Long cell holding a string, is rejected as
			// OUT_OF_SCOPE.
			Need(!(nativeType==Teigha.DatabaseServices.CellContentTypes.Value&&fieldId.IsNull&&!formula)||
				(type.DataType==Teigha.DatabaseServices.DataType.String&&type.UnitType==Teigha.DatabaseServices.UnitType.Unitless&&
				native is string)||(type.DataType==Teigha.DatabaseServices.DataType.Long&&
				native is int)||(type.DataType==Teigha.DatabaseServices.DataType.Double&&
				native is double d&&double.IsFinite(d)),
				"Ordinary indexed values currently support native String/Unitless, Long/Double scalars.","OUT_OF_SCOPE");
			// The content color is disposed when this content iteration ends, after Color has
			// copied it into the slot.
			using var contentColor = table.GetContentColor(row, column, content);
			// Stored text comes from the field sample when present. Strings, ints, bools and
			// finite doubles are serialized as they are; anything else goes through
			// NativeOwnedMetadata.Value. double_bits is the 16-digit uppercase hex IEEE 754
			// pattern, so 1.0 gives "3FF0000000000000". Ordinary Value slots carry no evaluation
			// reason.
			var slot=new Slot(content,nativeType.ToString(),fieldSample is null?table.GetTextString(row,column,content):fieldSample.Text,
				type.DataType.ToString(),type.UnitType.ToString(),
				NanoCAD.Contracts.Wire.Element(native is string or int or bool||native is double d2 && double.IsFinite(d2)?
					native:NativeOwnedMetadata.Value(native)),
				native is double bits?BitConverter.DoubleToInt64Bits(bits).ToString("X16"):null,table.GetDataFormat(row,column,content),Number(nativeContent.Rotation),
				Number(nativeContent.Scale),nativeContent.IsAutoScale,0, // filled below from native overrides
				Number(table.GetTextHeight(row,column,content)),
				Handle(table.GetTextStyleId(row,column,content)),Color(contentColor),formula,storedFormula,
				fieldId.IsNull?null:Handle(fieldId),blockId.IsNull?null:Handle(blockId),field,blockAttributes,
				(nativeType==Teigha.DatabaseServices.CellContentTypes.Value&&fieldId.IsNull&&!formula)?null:nativeMeaning,
				fieldSample?.ValueSource,fieldSample?.TextReason);budget.Add(slot);
			slots.Add(slot);}
		// Cell-level format is read only for anchors, so the covered cells of a merge keep a null
		// format.
		FormatValue? format=null;
		if(anchor)
		using(var contents=table.ContentColor(row,column)){using var background=table.BackgroundColor(row,column);
			var grids=new List<GridValue>();
			foreach(var line in new[] {Teigha.DatabaseServices.GridLineType.HorizontalTop,
 Teigha.DatabaseServices.GridLineType.HorizontalInside,Teigha.DatabaseServices.GridLineType.HorizontalBottom,
 Teigha.DatabaseServices.GridLineType.VerticalLeft,Teigha.DatabaseServices.GridLineType.VerticalInside,Teigha.DatabaseServices.GridLineType.VerticalRight })
			{cancel(); using var grid=table.GetGridColor(row,column,line);var linetype=table.GetGridLinetype(row,column,line);
				grids.Add(new(line.ToString(),table.GetGridVisibility(row,column,line).ToString(),
					(int)table.GetGridLineWeight(row,column,line),Reference(linetype),
					table.GetGridLineStyle(row,column,line).ToString(),Number(table.GetGridDoubleLineSpacing(row,column,line)),
					(int)table.GetOverrides(row,column,line),Color(grid)));}
			// Margins are listed in the fixed order Top, Left, Bottom, Right, and each one is
			// checked by Number.
			format=new FormatValue(table.GetCellStyle(row,column),table.GetDataFormat(row,column),
				table.Alignment(row,column).ToString(),Number(table.TextHeight(row,column)),
				Handle(table.TextStyle(row,column)),Color(contents),table.IsBackgroundColorNone(row,column),
				Color(background),[.. new[]{Teigha.DatabaseServices.CellMargins.Top,
					Teigha.DatabaseServices.CellMargins.Left,Teigha.DatabaseServices.CellMargins.Bottom,
					Teigha.DatabaseServices.CellMargins.Right}.Select(m=>Number(table.GetMargin(row,column,m)))],
				grids.ToArray());}
		// Each cell is charged to the budget after all of its slots have been charged.
		var cell=new CellValue(row,column,"",count,(int)table.GetCellState(row,column),
			table.IsContentEditable(row,column),table.IsFormatEditable(row,column), mergedRange,format,
			table.GetContentLayout(row,column).ToString());budget.Add(cell);cells.Add(cell);merges.Add([.. slots]);
		// An empty placeholder keeps rowMetadata aligned with cells until the second pass replaces
		// it.
		rowMetadata.Add([]);}
	// The second pass runs only after every cell has been read. Because Slot is immutable, each
	// array element is replaced with a copy whose overrides come from GetOverrides at that content
	// index.
	for(int old=0;old<cells.Count;old++){cancel();var cell=cells[old];
		for(int item=0;item<merges[old].Length;item++)merges[old][item]=merges[old][item] with{overrides=(int)
			table.GetOverrides(cell.row,cell.column,item)};
		// Cell style overrides are stored as integers sorted ascending, so their order does not
		// depend on enumeration.
		rowMetadata[old]=[.. table.CellStyleOverrides(cell.row,cell.column).Select(m=>(int)m).OrderBy(v=>v)];}
	// Runs once every indexed Field binding has been collected in the fields dictionary.
	CadTableFieldDeletion379.ObserveUnbound(table,tr,fields,cancel);
	// Actual absence only when the persistent Field bit is clear; any readback failure above is fatal.
	Need(fields.Count>0||!((Teigha.DatabaseServices.DBObject)table).HasFields,"Field-bearing Table without actual indexed cell bindings requires its owning adapter.","OUT_OF_SCOPE");
	// Actual GetTableStyleOverrides can deliberately establish zero overrides; do not treat that
	// native zero as a failed read.
	var tableValue=NanoCAD.Contracts.Wire.Element(new{
		table_style_handle=Handle(table.TableStyle),position=Point(position),direction=Vector(direction),normal=Vector(normal),
		owned_storage=common,table_overrides=table.TableStyleOverrides().Select(m=>(int)m).OrderBy(v=>v).ToArray(),
		title_cell_style_suppressed=titleSuppressed,
		header_cell_style_suppressed=headerSuppressed,flow_direction=flow,
		horizontal_margin=hMargin,vertical_margin=vMargin,row_defaults=rowDefaults
	});
	// XData and the reactor collection are disposed in nested finally blocks, so they are released
	// even when serialization or a Need check throws.
	var xdata=((Teigha.DatabaseServices.DBObject)table).XData;
	try{var reactors=((Teigha.DatabaseServices.DBObject)table).GetPersistentReactorIds();
	try{var metadataValue=NanoCAD.Contracts.Wire.Element(new
		{handle=Handle(table.ObjectId),owner_handle=Handle(table.OwnerId),
			extension=Reference(((Teigha.DatabaseServices.DBObject)table).ExtensionDictionary),xdata=xdata==null?null:
				NativeOwnedMetadata.Buffer(xdata,cancel,value=>budget.Add(value),"buffer"),
			reactor_handles=reactors.Cast<Teigha.DatabaseServices.ObjectId>().Select(Reference)
				.OrderBy(v=>v,StringComparer.Ordinal).ToArray(),owned=CadTableContentsOwnership364.Capture(table,
				tr,cancel,fields)
	});
	// The size check runs after all reads, so an oversized table fails as a whole and nothing is
	// truncated.
	var publication=NanoCAD.Contracts.Wire.Element(new{table_value=tableValue,rows=rows,columns=columns,
		row_heights=heights,column_widths=widths,cells=cells,cell_metadata=merges,
		row_metadata=rowMetadata,metadata=metadataValue});Need(JsonSerializer.
		SerializeToUtf8Bytes(publication, NanoCAD.Contracts.Wire.Json).Length<=
		SnapshotByteBudget,"Complete indexed Table snapshot exceeds actual8MiB serialized memory budget; no content-count truncation occurred.","RESPONSE_LIMIT_EXCEEDED");
	// Identity joins the table handle and the owner handle with a colon.
	var identity=Handle(table.ObjectId)+":"+Handle(table.OwnerId);
	// The token is the uppercase hex SHA-256 of the serialized identity and publication, 64
	// characters long. Any change to a captured value or to the owner yields a different token.
	string token=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
			new{identity,publication},NanoCAD.Contracts.Wire.Json)));
	// The returned arrays are fresh copies of the lists built above, still in row-major order.
	return new Snapshot(tableValue,rows,columns,heights,widths,[.. cells],identity,token,[.. merges],
		[.. rowMetadata],metadataValue);}finally{reactors?.Dispose();}}finally{if(xdata!=null)xdata.Dispose();}}
/// <summary>Reads inside its own transaction, which is never committed; no write.</summary>
internal static (object? metadata,string? reason) TryRead(Teigha.DatabaseServices.Table table,Action cancel)
{ Teigha.DatabaseServices.Transaction? tr=null; try{ tr=table.Database.TransactionManager.StartTransaction();
// Row roles are read after Capture has succeeded, one per row.
var value=Capture(table,tr,cancel);var rowTypes=new string[value.Rows];
for(int row=0;row < rowTypes.Length;row++){cancel();rowTypes[row]=table.RowType(row).ToString();}
	// Cell i pairs with Contents[i] because both come from the same row-major capture.
	// can_edit_scalar, field_delete and block_editing are worked out for every slot.
	var metadata=new {contents_token=value.Token,table_style_handle=value.Common.GetProperty(
		"table_style_handle").GetString(),
		row_roles=rowTypes,
		scope=
		"actual_indexed_native_Table_contents; actual_Field_binding_and_owned_storage; selected_Field_delete_and_static_block_content_availability; no_link_refresh",
		cells=value.Cells.Select((cell,i)=>new{cell.row,cell.column,cell.content_count,cell.content_layout,cell.content_editable,cell.format_editable,cell.merged_range,cell.format,
			contents=value.Contents[i].Select(slot=>new{slot.content_index,slot.native_content_type,slot.stored_text,slot.data_type,
				slot.unit_type,slot.native_value,slot.double_bits,slot.data_format,slot.rotation,slot.scale,slot.auto_scale,slot.overrides,slot.text_height,
				slot.text_style_handle,slot.content_color,slot.has_formula,slot.formula,slot.field_handle,slot.block_handle,
				slot.field_definition,slot.block_attributes,slot.evaluation_unavailable_reason,slot.native_value_source,slot.stored_text_unavailable_reason,
				can_edit_scalar=Ordinary(slot),
				field_delete=CadTableFieldDeletion379.Read(table,tr,value,cell,slot,cancel),
				block_editing=CadTableBlockContents384.Read(table,value,cell,slot,tr,cancel) }).ToArray()}).ToArray(),
		actions=new[] {"set_value","set_format","set_layout","set_cell_format","insert_value","insert_block","set_block_attribute","move","delete"},
		indices="zero_based; actions_in_order; destination_is_final_index_in_same_cell; layout_and_cell_format_are_cell_scoped",
		preservation="all_retained_slots; exact_raw_storage_and_bindings; native_display_cache_may_recalculate; private_Field_state_not_claimed_complete"
	};
	// Editing metadata is capped at 229,376 bytes, which is 224 KiB; over that, no metadata or
	// token is returned.
	Need(JsonSerializer.SerializeToUtf8Bytes(metadata, NanoCAD.Contracts.Wire.Json).Length<=229_376,
		"Indexed contents editing data exceeds actual response-byte budget; no partial editing token is published.",
		"RESPONSE_LIMIT_EXCEEDED");
	// Exactly one element of the result is non-null. Cancellation is rethrown, a DomainException
	// becomes "code: message", and any other failure reports only its exception type name.
	return (metadata,null); }catch(OperationCanceledException){throw;}catch(NanoCAD.Contracts.DomainException exception)
	{return(null,exception.Error.code+": "+exception.Error.message);}catch(Exception exception)
	{return(null,"Native indexed contents editing data unavailable: "+exception.GetType().Name);}
	finally{tr?.Dispose();}}
}
