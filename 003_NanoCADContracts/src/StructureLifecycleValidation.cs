/*
 * Parses and classifies lifecycle edits on single native structure records: making a style
 * current, renaming a style, or deleting a layer, style or layout. Parse reads the operation first
 * because it decides which properties Shape allows, then normalizes handles and checks names. The
 * helper predicates derive the action and record kind from the operation's prefix and suffix.
 * Batch then requires any such edit to be alone in its request.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;public sealed record StructureLifecycleEdit(string Kind,string Handle,string ExpectedName,string? Name=null,string? ExpectedCurrentHandle=null):StructureEdit(Kind);
public static class StructureLifecycleValidation
{
 /// <summary>
 /// Handles compares ordinally, so an operation matches only with exact case.
 /// </summary>
 public static readonly string[] Operations=["set_current_text_style","set_current_dimension_style","rename_text_style","rename_dimension_style","delete_layer","delete_text_style","delete_dimension_style","delete_layout"];
 public static bool Handles(string operation)=>Operations.Contains(operation,StringComparer.Ordinal);
 public static bool IsCurrent(StructureLifecycleEdit edit)=>edit.Operation.StartsWith("set_current_",StringComparison.Ordinal);
 public static bool IsRename(StructureLifecycleEdit edit)=>edit.Operation.StartsWith("rename_",StringComparison.Ordinal);
 public static bool IsDelete(StructureLifecycleEdit edit)=>edit.Operation.StartsWith("delete_",StringComparison.Ordinal);
 /// <summary>
 /// Anything not ending in a style suffix and not delete_layer falls to "layout"; among the listed
 /// operations only delete_layout reaches that branch.
 /// </summary>
 public static string Kind(StructureLifecycleEdit edit)=>edit.Operation.EndsWith("dimension_style",StringComparison.Ordinal)?"dimension_style":edit.Operation.EndsWith("text_style",StringComparison.Ordinal)?"text_style":edit.Operation=="delete_layer"?"layer":"layout";
 public static StructureLifecycleEdit Parse(JsonElement input,string path)
 {
  // The operation is capped at 32 characters and must be listed before any other property is read.
  string operation=StructureWriteValidation.Text(input,"operation",path,32,false);if(!Handles(operation))throw StructureWriteValidation.Invalid(path+".operation","Unknown ordinary native structure lifecycle operation.","INVALID_ARGUMENT");
  bool setCurrent=operation.StartsWith("set_current_",StringComparison.Ordinal),rename=operation.StartsWith("rename_",StringComparison.Ordinal);
  // Set-current edits add expected_current_handle, renames add name, and deletes allow only the
  // three base properties.
  StructureWriteValidation.Shape(input,path,setCurrent?new[]{"operation","handle","expected_name","expected_current_handle"}:rename?new[]{"operation","handle","expected_name","name"}:new[]{"operation","handle","expected_name"});
  // Handles are capped at 16 characters before normalization.
  string handle=Validation.NormalizeHandle(StructureWriteValidation.Text(input,"handle",path,16,false));string expected=StructureWriteValidation.Text(input,"expected_name",path,255,false);if(!BlockWriteValidation.OrdinaryName(expected))throw StructureWriteValidation.Invalid(path+".expected_name","Use an ordinary unqualified native record name.","INVALID_ARGUMENT");
  // The comparison ignores case, so a rename that only changes letter case is rejected along with
  // a no-op rename.
  string? name=null,current=null;if(rename){name=StructureWriteValidation.Text(input,"name",path,255,false);if(!BlockWriteValidation.OrdinaryName(name)||String.Equals(name,expected,StringComparison.OrdinalIgnoreCase))throw StructureWriteValidation.Invalid(path+".name","Use a distinct ordinary unused name; no case-only/no-op rename.","INVALID_ARGUMENT");}
  if(setCurrent)current=Validation.NormalizeHandle(StructureWriteValidation.Text(input,"expected_current_handle",path,16,false));return new StructureLifecycleEdit(operation,handle,expected,name,current);}
 /// <summary>
 /// Example: a lifecycle edit together with any other edit, even a second lifecycle edit, throws; a
 /// lone lifecycle edit or a batch without one passes.
 /// </summary>
 public static void Batch(IReadOnlyCollection<StructureEdit> edits){if(edits.Any(edit=>edit is StructureLifecycleEdit)&&edits.Count!=1)throw StructureWriteValidation.Invalid("operations","Select, rename or safely delete one existing native structure record in a separate request.","INVALID_OPERATION_ORDER");}
}
