/*
 * Parses one JSON edit object for a native profile operation, either creating a profile or
 * extruding an existing one, into a typed EditSpec. Parse checks fields against a per-operation
 * whitelist, then validates each value through the Text and Id helpers. Every rejection is raised
 * through Invalid with the offending JSON path. Batch is applied to the parsed list and keeps
 * either profile operation alone in its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class ModelProfileLifecycleValidation340
{
    /// <summary>
    /// The failing JSON path, such as "edits[0].name", becomes the exception's single detail entry.
    /// </summary>
    static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",message,false,new[]{path});
    static string Text(JsonElement item,string key,string path,int max)
    {
        // A missing property and a non-string value get the same error at path.key.
        if(!item.TryGetProperty(key,out var j)||j.ValueKind!=JsonValueKind.String)throw Invalid(path+"."+key,"Expected a string.");
        string value;try{value=j.GetString()!;}catch(InvalidOperationException){throw Invalid(path+"."+key,"Expected valid Unicode.");}
        // Whitespace-only text, text over max characters and text with any control character, such
        // as a tab or newline, are all rejected.
        if(string.IsNullOrWhiteSpace(value)||value.Length>max||value.Any(char.IsControl))throw Invalid(path+"."+key,"Expected a nonempty bounded string without control characters.");
        return value;
    }
    static string Id(JsonElement item,string key,string path)
    {
        // Only the braced "B" form of exactly 38 characters parses, and the all-zero GUID is
        // refused.
        if(!Guid.TryParseExact(Text(item,key,path,38),"B",out var g)||g==Guid.Empty)throw Invalid(path+"."+key,"Read a current nonempty native history ID.");
        // Returns the ID in uppercase braced form, so different letter case in the input yields
        // the same ID.
        return g.ToString("B").ToUpperInvariant();
    }
    public static EditSpec Parse(JsonElement item,string path,string[]handles)
    {
        // The handles array must hold exactly one entry, the target body, which later checks
        // compare against.
        if(item.ValueKind!=JsonValueKind.Object||handles.Length!=1)throw Invalid(path,"Select exactly one existing native body.");
        var operation=Text(item,"operation",path,64);
        // An unknown operation throws here, before any field is inspected.
        var fields=operation switch{
            "create_model_profile"=>new[]{"operation","handles","expected_last_item_id","source_handles","plane","name"},
            "add_model_extrusion_from_profile"=>new[]{"operation","handles","expected_last_item_id","profile_id","expected_sketch_id","expected_profile_token","part_operation","distance","direction","name"},
            _=>throw Invalid(path+".operation","Unknown profile lifecycle operation.")};
        var seen=new HashSet<string>(StringComparer.Ordinal);
        // Each property may appear once and must be on the operation's whitelist, so a repeated
        // key cannot carry a second value.
        foreach(var p in item.EnumerateObject())if(!fields.Contains(p.Name)||!seen.Add(p.Name))throw Invalid(path+"."+p.Name,"Unknown or duplicate field.");
        var expected=Id(item,"expected_last_item_id",path);
        // When name is omitted, a default is chosen by operation: "Reusable profile" for creation
        // and "Profile extrusion" for extrusion.
        var name=item.TryGetProperty("name",out _)?Text(item,"name",path,64):operation=="create_model_profile"?"Reusable profile":"Profile extrusion";
        if(operation=="create_model_profile")
        {
            if(!item.TryGetProperty("source_handles",out var src)||src.ValueKind!=JsonValueKind.Array||src.GetArrayLength()==0)throw Invalid(path+".source_handles","Select committed Circle or complete closed Line/Arc source geometry.");
            var sources=new List<string>();var seenSource=new HashSet<string>(StringComparer.Ordinal);int index=0;
            foreach(var s in src.EnumerateArray()){
                var sp=path+".source_handles["+(index++).ToString()+"]";if(s.ValueKind!=JsonValueKind.String)throw Invalid(sp,"Expected a committed source handle.");
                string raw;try{raw=s.GetString()!;}catch(InvalidOperationException){throw Invalid(sp,"Expected valid Unicode.");}
                // Handles are normalized before comparison, so two spellings of the same handle
                // count as a duplicate, and none may match the body handle.
                var handle=Validation.NormalizeHandle(raw);if(handle==handles[0]||!seenSource.Add(handle))throw Invalid(sp,"Source handles must be distinct and separate from the body.");sources.Add(handle);
            }
            if(!item.TryGetProperty("plane",out var plane))throw Invalid(path+".plane","Supply the explicit source workplane.");
            return new ModelProfileCreate340(handles,expected,sources.ToArray(),DrawingWorkplane.Parse(plane),name);
        }
        // The token must be exactly 64 hex digits; it is uppercased when the spec is built.
        var token=Text(item,"expected_profile_token",path,64);if(token.Length!=64||!token.All(Uri.IsHexDigit))throw Invalid(path+".expected_profile_token","Read the current native profile token from inspect_model_history using profile_ids, or use the fresh creation result.");
        // The length cap of 8 fits every accepted value; longer input fails in Text before the
        // word checks.
        var boolean=Text(item,"part_operation",path,8);var direction=Text(item,"direction",path,8);
        if(boolean is not("join" or "cut"))throw Invalid(path+".part_operation","Use join or cut.");
        if(direction is not("positive" or "negative"))throw Invalid(path+".direction","Direction is relative to the native sketch plane normal.");
        // Accepts 0 < distance <= 1000000, so 0, -5 and 1000001 are rejected, while 1000000
        // passes.
        if(!item.TryGetProperty("distance",out var distance)||distance.ValueKind!=JsonValueKind.Number||!distance.TryGetDouble(out var value)||!double.IsFinite(value)||value<=0d||value>1000000d)throw Invalid(path+".distance","Use a positive finite distance, at most1e6 drawing millimeters.");
        // The profile_id and expected_sketch_id values are validated only here, after the token,
        // operation, direction and distance checks.
        return new ModelProfileExtrude340(handles,expected,Id(item,"profile_id",path),Id(item,"expected_sketch_id",path),token.ToUpperInvariant(),boolean,value,direction,name);
    }
    /// <summary>
    /// If any profile operation appears, the list must hold exactly one edit; a profile creation
    /// plus any other edit fails with INVALID_OPERATION_ORDER.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec>edits){if(edits.Any(e=>e is ModelProfileCreate340||e is ModelProfileExtrude340)&&edits.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","A native profile lifecycle operation must be the sole operation in its request.",false,null);}
}
