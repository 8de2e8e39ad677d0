/*
 * Defines the request and result records for renaming a model parameter, and parses the optional
 * scope_handles list of body handles, which must include the primary handle.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelParameterNameEdit(string[] Targets,string VariableId,string ExpectedName,string Name,string[]? ScopeHandles=null):EditSpec("name_model_parameter",Targets);
public sealed record ModelParameterNameChange(EntityRef body_ref,string variable_id,string previous_name,string name,string[] rewritten_expression_ids);
public static class ModelParameterScope{
 /// <summary>
 /// Returns null when scope_handles is absent. Otherwise it must be a non-empty array of strings,
 /// each unique after normalization (ignoring case), with one matching primary (ignoring case), or
 /// INVALID_ARGUMENT is thrown. Input order is kept, so the primary need not come first.
 /// </summary>
 public static string[] Parse(JsonElement input,string primary){static void Need(bool ok){if(!ok)throw new DomainException("INVALID_ARGUMENT","scope_handles must explicitly list distinct body handles including the primary handle.");} if(!input.TryGetProperty("scope_handles",out var scope))return null!;Need(scope.ValueKind==JsonValueKind.Array&&scope.GetArrayLength()>=1);var values=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(JsonElement item in scope.EnumerateArray()){Need(item.ValueKind==JsonValueKind.String);var handle=Validation.NormalizeHandle(item.GetString());Need(seen.Add(handle));values.Add(handle);}Need(values.Contains(primary,StringComparer.OrdinalIgnoreCase));return values.ToArray();}
}
public sealed record ModelPatternDirectionBinding439(string native_id,double parameter,int gs_marker,long data,string spacing_mode,bool reversed);
