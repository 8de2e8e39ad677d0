/*
 * Describes the JSON shape of a table style as read back, and the report for one table style
 * write. Null optional arrays and null lifecycle data are left out when written rather than
 * written as null.
 */
namespace NanoCAD.Contracts;
public sealed record TableStyleRead337(string description, double horizontal_margin, double vertical_margin, TableStyleRowRead337[] rows, TableStyleEditing337 editing, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string[] cell_style_names = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] NativeStyleLifecycleRead352 lifecycle = null);
/// <summary>
/// changed_named_cell_styles and warnings default to null, so a caller can build a change without
/// them and the keys are then absent from serialized output.
/// </summary>
public sealed record TableStyleChange337(int operation_index, EntityRef style_ref, EntityRef source_ref, string table_style_token, int affected_table_count, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string[] changed_named_cell_styles = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string[] warnings = null);
