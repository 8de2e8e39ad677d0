/*
 * Validates a JSON request to set the bounded regions of one native part's profile and describes
 * the result records for that edit. Parse runs each check in turn and throws an INVALID_ARGUMENT
 * DomainException, carrying the offending JSON path, at the first failure. Accepted IDs and the
 * region token come back uppercased in a ModelProfileRegionsSpec350. Batch is a separate check on
 * the full edit list: it rejects any batch in which this spec is mixed with other edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts {public sealed record ModelProfileRegionsChange350(int operation_index,EntityRef source,EntityRef body_ref,string body_mc_id,string feature_id,string profile_id,string parent_sketch_id,string region_token,string mc_document_id,string last_item_id,bool source_representation_replaced,int region_count,int hole_count,EntityRef[] added_source_refs,string[] added_projection_ids,int retained_downstream_count,string downstream_history_sha256,JsonElement constraint_observation);
/// <summary>
/// One entry in model_profile_regions is expected per processed edit.
/// </summary>
public sealed record ModelProfileRegionsOutput350(string operation_id,string status,bool replayed,EntityRef[] modified,EntityRef[] erased,EntityRef[] created,CopyMapping[] copies,string undo_history,ModelProfileRegionsChange350[] model_profile_regions);
public static class ModelProfileRegionsValidation350
{
static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",message,false,new[]{path});
/// <summary>
/// A missing key and a non-string value give the same error, at path plus key.
/// </summary>
static string Text(JsonElement item,string key,string path)=>item.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()!:throw Invalid(path+"."+key,"Expected a string.");
/// <summary>
/// Only the braced "B" GUID form parses, and the empty GUID is refused. The ID is returned braced
/// and uppercased, so lowercase input still compares equal later.
/// </summary>
static string Id(JsonElement item,string key,string path){var raw=Text(item,key,path);if(!Guid.TryParseExact(raw,"B",out var id)||id==Guid.Empty)throw Invalid(path+"."+key,"Read the current exact native ID.");return id.ToString("B").ToUpperInvariant();}
/// <summary>
/// There must be exactly one body handle; it is used later as handles[0].
/// </summary>
public static EditSpec Parse(JsonElement item,string path,string[] handles)
{if(item.ValueKind!=JsonValueKind.Object||handles.Length!=1)throw Invalid(path,"Select one existing native part.");
var allowed=new HashSet<string>(new[]{"operation","handles","feature_id","profile_id","expected_sketch_id","expected_region_token","expected_last_item_id","add_source_handles","region_points"},StringComparer.Ordinal);
// Each property name is checked, so a repeated key is refused rather than one copy being ignored.
var names=new HashSet<string>(StringComparer.Ordinal);foreach(var p in item.EnumerateObject()){if(!allowed.Contains(p.Name)||!names.Add(p.Name))throw Invalid(path+"."+p.Name,"Unknown or duplicate field.");}
if(Text(item,"operation",path)!= "set_model_profile_regions")throw Invalid(path+".operation","Use set_model_profile_regions.");
// The token must be exactly 64 hex digits in either case; it is uppercased on return.
var token=Text(item,"expected_region_token",path);if(token.Length!=64||!token.All(Uri.IsHexDigit))throw Invalid(path+".expected_region_token","Read current exact profile_region_ids editing metadata.");
var sources=new List<string>();var seen=new HashSet<string>(StringComparer.Ordinal);
// add_source_handles is optional; if absent, the source list stays empty.
if(item.TryGetProperty("add_source_handles",out var list)){if(list.ValueKind!=JsonValueKind.Array)throw Invalid(path+".add_source_handles","Expected committed drawing handles.");
// Handles are normalized before the checks, so two spellings of the same handle count as a
// duplicate.
foreach(var raw in list.EnumerateArray()){if(raw.ValueKind!=JsonValueKind.String)throw Invalid(path+".add_source_handles","Expected a committed source handle.");var h=Validation.NormalizeHandle(raw.GetString());if(h==handles[0]||!seen.Add(h))throw Invalid(path+".add_source_handles","Use distinct sources separate from the body.");sources.Add(h);}}
if(!item.TryGetProperty("region_points",out var points)||points.ValueKind!=JsonValueKind.Array||points.GetArrayLength()==0)throw Invalid(path+".region_points","Select each desired bounded region by one interior WCS point.");
// Each coordinate must be a finite number with absolute value at most 1000000. For example,
// 1000000 passes and 1000000.5 fails.
var outPoints=new List<Point3>();foreach(var p in points.EnumerateArray()){if(p.ValueKind!=JsonValueKind.Array||p.GetArrayLength()!=3)throw Invalid(path+".region_points","Use WCS [x,y,z] points.");var value=new double[3];for(int i=0;i<3;i++){if(p[i].ValueKind!=JsonValueKind.Number||!p[i].TryGetDouble(out value[i])||!double.IsFinite(value[i])||Math.Abs(value[i])>1000000)throw Invalid(path+".region_points","Use finite drawing millimeters within ±1e6.");}outPoints.Add(new Point3(value[0],value[1],value[2]));}
return new ModelProfileRegionsSpec350(handles,Id(item,"feature_id",path),Id(item,"profile_id",path),Id(item,"expected_sketch_id",path),token.ToUpperInvariant(),Id(item,"expected_last_item_id",path),sources.ToArray(),outPoints.ToArray());}
/// <summary>
/// A batch of one such spec passes. A batch with this spec plus any other edit fails with
/// INVALID_OPERATION_ORDER.
/// </summary>
public static void Batch(IReadOnlyList<EditSpec> edits){if(edits.Any(edit=>edit is ModelProfileRegionsSpec350)&&edits.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","A native profile region edit must be the sole operation.",false,null);}
}}
