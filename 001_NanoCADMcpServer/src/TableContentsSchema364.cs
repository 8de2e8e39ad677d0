/*
 * Builds JSON Schema documents as System.Text.Json.Nodes trees: Operation describes the accepted
 * edit_table_contents request, and Read describes the shape of the contents_editing read-back.
 * Small local helpers produce primitive, enum, array, nullable and closed-object schemas, and
 * Action adds the shared addressing fields to each action. Enum values come from the validation
 * classes, and the cell background and grid schemas come from the statically imported
 * TableStyleSchema337. Each call builds a fresh tree. A node already placed in one tree is
 * deep-cloned before it is used again, because a JsonNode can belong to only one parent.
 */
namespace NanoCAD.McpServer;

using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using static TableStyleSchema337;

// JSON schemas for the edit_table_contents operation and for the contents_editing read-back of a resident Table.
internal static class TableContentsSchema364
{
 /// <summary>
 /// Index accepts any non-negative integer up to int.MaxValue, so a row, column or slot index
 /// always fits a C# int.
 /// </summary>
 static JsonObject Text()=>new(){["type"]="string"};static JsonObject Number()=>new(){["type"]="number"};
 static JsonObject Bool()=>new(){["type"]="boolean"};static JsonObject Index()=>new(){["type"]="integer",["minimum"]=0,["maximum"]=int.MaxValue};
 /// <summary>
 /// Each string is turned into a JsonNode through the implicit conversion, so the enum array keeps
 /// the caller's order and duplicates.
 /// </summary>
 static JsonObject Enum(params string[] values)=>new(){["type"]="string",["enum"]=new JsonArray(values.Select(value=>(JsonNode)value).ToArray())};
 /// <summary>
 /// Nullable uses anyOf with a null schema, so the field must still be present but may carry null.
 /// </summary>
 static JsonObject Array(JsonObject item)=>new(){["type"]="array",["items"]=item};static JsonObject Nullable(JsonObject item)=>new(){["anyOf"]=new JsonArray(item,new JsonObject(){["type"]="null"})};
 /// <summary>
 /// Produces a closed object: additionalProperties is false and every listed field is required.
 /// Callers that need optional fields overwrite or remove "required" afterwards. For example,
 /// Object(("a",Text())) rejects {} and {"a":"x","b":1}.
 /// </summary>
 static JsonObject Object(params(string Name,JsonObject Schema)[] fields)
 {var properties=new JsonObject();foreach(var item in fields)properties[item.Name]=item.Schema;
  return new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=properties,["required"]=new JsonArray(fields.Select(field=>(JsonNode)field.Name).ToArray())};
 }
 /// <summary>
 /// Puts action as a const, then row, column and content_index, before the extra fields, so all
 /// four are required unless the caller overwrites "required".
 /// </summary>
 static JsonObject Action(string action,params(string Name,JsonObject Schema)[] fields)=>Object(new(string,JsonObject)[]{
  ("action",new(){["const"]=action}),("row",Index()),("column",Index()),("content_index",Index())}.Concat(fields).ToArray());
 internal static JsonObject Operation()
 {
  // set_value and insert_value share this shape and differ only in their action const. The allOf
  // if/then rules narrow value by data_type: String needs a string of at most 4096 characters and
  // unit_type Unitless, Long needs an integer in Int32 range, and Double needs a number. Any other
  // data_type keeps the base string-or-number value.
  JsonObject SupportedValue(string action)
  {var schema=Action(action,("data_type",Enum(TableValueEditingValidation336.DataTypes)),("unit_type",Enum(TableValueEditingValidation336.UnitTypes)),("value",new JsonObject(){["anyOf"]=new JsonArray(Text(),Number())}),("data_format",Text()));
   schema["allOf"]=new JsonArray(
    new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["data_type"]=new JsonObject{["const"]="String"}}},["then"]=new JsonObject{["properties"]=new JsonObject{["value"]=new JsonObject{["type"]="string",["maxLength"]=4096},["unit_type"]=new JsonObject{["const"]="Unitless"}}}},
    new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["data_type"]=new JsonObject{["const"]="Long"}}},["then"]=new JsonObject{["properties"]=new JsonObject{["value"]=new JsonObject{["type"]="integer",["minimum"]=int.MinValue,["maximum"]=int.MaxValue}}}},
    new JsonObject{["if"]=new JsonObject{["properties"]=new JsonObject{["data_type"]=new JsonObject{["const"]="Double"}}},["then"]=new JsonObject{["properties"]=new JsonObject{["value"]=Number()}}});
   return schema;
  }
  // exclusiveMinimum 0 makes scale and text_height strictly positive: 0 is rejected and 0.01 is
  // accepted.
  var scale=Number();scale["exclusiveMinimum"]=0;var height=Number();height["exclusiveMinimum"]=0;
  // Allows one to sixteen hex digits in either case, so a handle holds at most a 64-bit value.
  var handle=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"};
  // color_aci accepts 0 through 256. color_rgb needs exactly three integers, each 0 through 255.
  var set=Action("set_format",("data_format",Text()),("rotation",Number()),("scale",scale),("text_height",height),("text_style_handle",handle),("color_aci",new(){["type"]="integer",["minimum"]=0,["maximum"]=256}),("color_rgb",new(){["type"]="array",["minItems"]=3,["maxItems"]=3,["items"]=new JsonObject{["type"]="integer",["minimum"]=0,["maximum"]=255}}));
  // Replacing required leaves only the four addressing fields mandatory. The anyOf then demands at
  // least one formatting field, and the not rule rejects color_aci and color_rgb together. For
  // example, {color_aci:7} with the addressing fields passes, while no formatting field, or both
  // colors, fails.
  set["required"]=new JsonArray("action","row","column","content_index");
  set["anyOf"]=new JsonArray(new[]{"data_format","rotation","scale","text_height","text_style_handle","color_aci","color_rgb"}.Select(name=>(JsonNode)new JsonObject{["required"]=new JsonArray((JsonNode)name)}).ToArray());
  set["not"]=new JsonObject{["required"]=new JsonArray("color_aci","color_rgb")};
  // Object would require all three keys. Removing required and setting minProperties 1 turns this
  // into "at least one of alignment, background, grids", while additionalProperties false still
  // rejects unknown keys.
  var styleProperties=Object(("alignment",Enum(TableEditingValidation.Alignments)),("background",RoleBackground()),("grids",RoleGrids()));
  styleProperties.Remove("required");styleProperties["minProperties"]=1;
  // set_cell_format and set_layout are built with Object instead of Action, so they have no
  // content_index, and the closed object rejects one if it is sent.
  var style=Object(("action",new JsonObject{["const"]="set_cell_format"}),("row",Index()),("column",Index()),("properties",styleProperties));
  var layout=Object(("action",new JsonObject{["const"]="set_layout"}),("row",Index()),("column",Index()),("content_layout",Enum(TableContentsValidation364.Layouts)));
  var text=new JsonObject{["type"]="string",["maxLength"]=4096};
 // handle already sits inside set's properties, so it is cloned before being attached here. Both
 // fields of each override entry are required.
 var overrides=Array(Object(("attribute_definition_handle",handle.DeepClone().AsObject()),("value",text.DeepClone().AsObject())));
 overrides["description"]="Optional complete initial values keyed by actual nonconstant ATTDEF handles. Omit to explicitly use their current ordinary single-line definition defaults; [] is complete only for a definition without nonconstant attributes. Constants remain untouched.";
 var insert=Action("insert_block",("block_handle",handle.DeepClone().AsObject()),("auto_fit",Bool()),("attributes",overrides));
 // attributes is left out of required, so omitting it is allowed, while block_handle and auto_fit
 // become mandatory.
 insert["required"]=new JsonArray("action","row","column","content_index","block_handle","auto_fit");
 insert["description"]="Insert a native block slot at current index0..count. Select an existing ordinary named static local BlockTableRecord from get_structure section=blocks; no definition is created or edited. auto_fit passes the native assignment autoFit boolean; current scale and automatic scaling are read back rather than calculated. Source geometry, ATTDEF/member metadata and all other slots remain retained.";
 // Keeps Action's default, so the attribute definition handle and value are both required
 // alongside the addressing fields.
 var setAttribute=Action("set_block_attribute",("attribute_definition_handle",handle.DeepClone().AsObject()),("value",text.DeepClone().AsObject()));
 setAttribute["description"]="Edit one literal nonconstant single-line attribute value of the actual current block slot. Read block_attributes and block_editing first; use its actual attribute_definition_handle. No shared ATTDEF, source definition or other occurrence is rewritten.";
 // Each schema carries a different action const, so oneOf matches at most one of them for any
 // item. move and delete use the plain Action shape with all fields required.
 var actions=new JsonArray(SupportedValue("set_value"),SupportedValue("insert_value"),insert,setAttribute,set,layout,style,Action("move",("destination_index",Index())),Action("delete"));
  // minItems 1 rejects an empty action list.
  var items=Array(new JsonObject(){["oneOf"]=actions});items["minItems"]=1;
  // minItems and maxItems of 1 limit the request to exactly one table handle.
  var resident=Array(new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"});resident["minItems"]=1;resident["maxItems"]=1;
  // Unlike handles, the token pattern allows only uppercase hex and needs exactly 64 characters,
  // so a lowercase copy fails validation.
  var token=new JsonObject{["type"]="string",["pattern"]="^[0-9A-F]{64}$",["description"]="Exact fresh inspect_objects geometry.contents_editing.contents_token. Includes all actual indexed slots/order, native storage/type/unit/format/overrides, Field/block bindings and readable owned metadata, frame/topology and resident identity. Legacy geometry.editing.table_token is a different token."};
  var operation=Object(("operation",new JsonObject{["const"]="edit_table_contents"}),("handles",resident),("contents_token",token),("actions",items));
  operation["description"]="Edit actual ordered native contents of one resident Table in Model or active ordinary Paper; sole operation. Read geometry.contents_editing first. Actions execute in listed order with zero-based current indices. insert_value and insert_block accept index0 through current count; move destination is the final index in the same cell and must be less than pre-move count. Scalar actions select ordinary String/Unitless, Int32 Long or finite Double slots. delete also selects a fresh field_delete.eligible native Field/formula slot by its sole current local binding. Native DeleteContent removes cell content; the application never erases, purges or reparents its Field. Actual GetChildren definitions and current owners are observed. Only proved exclusively owned selected storage may retire; otherwise selected storage, child definitions and supported typed persistent references must survive exactly. An unobserved/foreign native storage class, shared slot binding, referenced-not-owned child reports its scoped boundary. delete also removes an eligible ordinary native block slot by current binding, without erasing its existing definition. insert_block assigns an existing local static definition and initial ordinary single-line attribute values; set_block_attribute changes a current occurrence value. Read block_editing. Native generated block-reference display is admitted only through exact exclusive Table layout ownership/current source bindings and absence of foreign Field/XData/extension/reactor metadata. Nested source definitions, dynamic/annotative/Field-bearing source members and multiline attributes retain their scoped adapter boundary. Every other Field/block binding/definition/attribute remains retained when indices shift. set_format also selects a scalar slot font/positive drawing-millimeter text height/ACI or RGB content color. Actual local horizontal text-style handles come from get_structure; the existing font/glyph engine checks readable visible text and discloses unavailable run coverage. set_cell_format has no content_index and selects cell alignment/background/six grid visibility/color/native lineweight; scalar and dependent slots share cell appearance while their storage and bindings remain. Opposite shared physical borders cannot receive conflicting final properties. set_layout selects the cell's native Flow, StackedHorizontal or StackedVertical arrangement and has no content_index; retained dependent slots may share that cell. Strings are plain literals; no formatting/Field-code parsing. Typed values pass in native storage units, without implicit conversion. Data format is the native scalar format string; empty may resolve to readable native default with a warning. Rotation uses native radians; positive Scale edits require an existing nonautomatic scalar slot. Select merged anchors; native content/format protection is enforced. No table reconstruction, Field assignment/reuse, arbitrary Field code construction/evaluation, source block redefinition, external links or link refresh. Block replacement uses ordered delete and insert_block at the intended current index; block movement and scalar set_format are not block attribute operations. Before deleting a Field, allow for unproved auxiliary cleanup and nonguaranteed Undo: a started failure may leave partial changes. A deleted binding does not prove that unused Field storage was physically erased; actual surviving MText-owned storage remains observed. Persistent Table-root dependencies and actual indexless TableContent ownership that cannot prove multi-slot Field membership remain scoped barriers. Native layout can reflow physical sizes; read the new contents token and current frame, then review useful text/order/readability in the combined view. Actual selected child ownership is observed for deletion; private child/evaluator payload remains unobserved. Recovery/Undo is not guaranteed; unknown is not success or rollback.";
  return operation;
 }
 /// <summary>
 /// Every nested object here is closed with all properties required. Optional data is expressed
 /// through Nullable, so those keys must still appear, with null as their value.
 /// </summary>
 internal static JsonObject Read()
 {var handle=Nullable(Text());var value=new JsonObject{["anyOf"]=new JsonArray(Text(),Number(),Bool(),new JsonObject(){["type"]="object"},new JsonObject(){["type"]="null"})};
  // color is used directly once inside the cell schema and cloned for the border, content and
  // background uses below.
  var color=Object(("method",Text()),("aci",Nullable(Index())),("rgb",Nullable(Array(Index()))));
  // private_state_complete is a const false, so the read-back can never claim the private field
  // state is complete.
  var definition=Object(("handle",Text()),("owner_handle",Text()),("runtime_type",Text()),("field_code",Text()),("object_reference_code",Text()),("evaluator_id",Text()),("format",Text()),("evaluation_options",Text()),("filing_options",Text()),("is_text_field",Bool()),("has_fields",Bool()),("private_state_complete",new JsonObject{["const"]=false}),("scope",Text()));
  var attributeDefinition=Object(("definition_handle",Text()),("owner_handle",Text()),("tag",Text()),("constant",Bool()),("value",Text()));
  // Both diagnostics are nullable objects. When present, they report eligibility, an optional
  // reason and a scope, and the block diagnostic also lists editable attribute definition handles.
  var deleteDiagnostic=Nullable(Object(("eligible",Bool()),("reason",Nullable(Text())),("scope",Text())));
  var blockDiagnostic=Nullable(Object(("eligible",Bool()),("reason",Nullable(Text())),("scope",Text()),("editable_attribute_definition_handles",Array(Text()))));
  // field_handle and block_handle take clones of the same nullable handle schema, since one node
  // cannot sit under two properties.
  var cell=Object(("content_index",Index()),("native_content_type",Enum("Value","Field","Block")),("stored_text",Text()),("data_type",Text()),("unit_type",Text()),("native_value",value),("double_bits",Nullable(Text())),("data_format",Text()),("rotation",Number()),("scale",Number()),("auto_scale",Bool()),("overrides",Index()),("text_height",Number()),("text_style_handle",Text()),("content_color",color),("has_formula",Bool()),("formula",Text()),("field_handle",handle.DeepClone().AsObject()),("block_handle",handle.DeepClone().AsObject()),("field_definition",Nullable(definition)),("block_attributes",Nullable(Array(attributeDefinition))),("evaluation_unavailable_reason",Nullable(Text())),("native_value_source",Nullable(Text())),("stored_text_unavailable_reason",Nullable(Text())),("can_edit_scalar",Bool()),("field_delete",deleteDiagnostic),("block_editing",blockDiagnostic));
  var merged=Object(("top_row",Index()),("left_column",Index()),("bottom_row",Index()),("right_column",Index()));
  // lineweight is any integer, with no range, unlike the index fields.
  var borderProperties=Object(("line",Text()),("visibility",Text()),("lineweight",new JsonObject{["type"]="integer"}),("linetype_handle",Nullable(Text())),("line_style",Text()),("double_spacing",Number()),("overrides",Index()),("color",color.DeepClone().AsObject()));
  var style=Object(("cell_style",Text()),("data_format",Text()),("alignment",Text()),("text_height",Number()),("text_style_handle",Text()),("content_color",color.DeepClone().AsObject()),("background_none",Bool()),("background_color",color.DeepClone().AsObject()),("margins",Array(Number())),("grids",Array(borderProperties)));
  // Each cell entry holds its address, slot count, layout, editability flags, an optional merged
  // range and format, and its ordered content slots.
  var formatMembers=Object(("row",Index()),("column",Index()),("content_count",Index()),("content_layout",Text()),("content_editable",Bool()),("format_editable",Bool()),("merged_range",Nullable(merged)),("format",Nullable(style)),("contents",Array(cell)));
  var tableStyle=Text();tableStyle["description"]="Current exact native TableStyle handle, from the complete indexed snapshot; resolve reusable defaults with get_structure table_styles.";
  var rowRoles=Array(Text());rowRoles["description"]="Native Table.RowType for each current row, in row order; native named cell-style assignment is independent and no localized name alias is inferred.";
  // The top-level read-back requires all eight keys. cells is an array of per-cell entries, and
  // actions, indices and preservation are plain strings.
  return Object(("contents_token",Text()),("table_style_handle",tableStyle),("row_roles",rowRoles),("scope",Text()),("cells",Array(formatMembers)),("actions",Array(Text())),("indices",Text()),("preservation",Text()));
 }
}
