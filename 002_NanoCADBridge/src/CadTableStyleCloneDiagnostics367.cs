/*
 * Builds a size-bounded JSON diff report between two JSON documents. Capture walks both trees
 * through Visit, which descends into matching objects and arrays, hands a subtree present on one
 * side only to WholeObject, and records each differing leaf through Add. The walking methods share
 * one DiffState passed by ref, so the change count and byte budget carry across the recursion, and
 * the cancel callback runs at each step. Result then packages the counts, whole-document hashes
 * and kept changes, and drops the change list entirely if the report would exceed 4096 bytes.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;

internal static class CadTableStyleCloneDiagnostics367 {
    private static string Hash(JsonElement value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
    /// <summary>
    /// Turns a property name into a path segment. Names over 80 UTF-16 chars become a hash of their
    /// UTF-8 bytes, and the rest get JSON Pointer escaping. The ~ is replaced before the / so that
    /// the ~1 made for a slash is not re-escaped to ~01.
    /// </summary>
    private static string Segment(string value) => value.Length>80 ?
        "@sha256="+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))) :
        value.Replace("~","~0").Replace("/","~1");
    /// <summary>
    /// Inlines a value only when its serialized form fits in 256 bytes; a larger or absent value
    /// yields null and is carried by its hash alone.
    /// </summary>
    private static JsonElement? Small(JsonElement? value) => !value.HasValue ||
        JsonSerializer.SerializeToUtf8Bytes(value.Value,Wire.Json).Length>256 ? null : value;
    internal static object Capture(string operation, string source, JsonElement before, JsonElement clone,
        Action cancel, string stage="detached_TableStyle_clone_before_requested_setters",
        string beforeSemantics="actual_source_defaults", string actualSemantics="actual_detached_clone_defaults") {
        var c=new DiffState{cancel=cancel,before=before,clone=clone,stage=stage,operation=operation,source=source,
            beforeSemantics=beforeSemantics,actualSemantics=actualSemantics,changes=new List<object>(),count=0,used=1024};
        Visit("",c.before,c.clone,ref c);
        var report=Result(true,ref c);
        // The count and hashes survive either way; only the change list is dropped when the
        // detailed report overflows 4096 bytes.
        return JsonSerializer.SerializeToUtf8Bytes(report,Wire.Json).Length>4096?Result(false,ref c):report;
    }
    /// <summary>
    /// Reads root[array][index][key] when each step exists and the value is a string, and returns
    /// null otherwise; strings over 96 UTF-8 bytes are replaced by their SHA-256.
    /// </summary>
    internal static string? Branch(JsonElement root, string array, int index, string key) =>
        root.TryGetProperty(array,out var rows)&&rows.ValueKind==JsonValueKind.Array&&index<rows.GetArrayLength()&&
        rows[index].TryGetProperty(key,out var role)&&role.ValueKind==JsonValueKind.String?
        (Encoding.UTF8.GetByteCount(role.GetString()!)>96?
        "@sha256="+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(role.GetString()!))):
        role.GetString()) : null;
    private static void Add(string path, JsonElement? before, JsonElement? clone, ref DiffState c) {
        // Paths start with '/', so parts[0] is empty, parts[1] is the top-level key and parts[2]
        // is the index; for /rows/3/height, rows[3].row_type is looked up in both documents. count
        // rises before the budget check, so dropped entries are still counted.
        c.cancel();c.count++; var parts=path.Split('/');
        string? oldRole=null,cloneRole=null,oldName=null,cloneName=null;
        if(parts.Length>2 && int.TryParse(parts[2],out var i)){
            if(parts[1]=="rows"){oldRole=Branch(c.before,"rows",i,"row_type");cloneRole=Branch(c.clone,"rows",i,"row_type");}
            if(parts[1]=="named_cell_styles"){oldName=Branch(c.before,"named_cell_styles",i,"name");
                cloneName=Branch(c.clone,"named_cell_styles",i,"name");}
        }
        // The role lookup above uses the unhashed path, so it must run before paths over 256 bytes
        // are replaced by their hash.
        if(Encoding.UTF8.GetByteCount(path)>256) path="/@path-sha256="+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        var change=new{path,row_role_before=oldRole,row_role_after=cloneRole,cell_style_name_before=oldName,
            cell_style_name_after=cloneName,before_kind=before?.ValueKind.ToString(),after_kind=clone?.ValueKind.ToString(),
            before=Small(before),after=Small(clone),before_sha256=before is null?null:Hash(before.Value),
            after_sha256=clone is null?null:Hash(clone.Value),before_hash_only=before is not null && Small(before) is null,
            after_hash_only=clone is not null && Small(clone) is null};
        var cost=JsonSerializer.SerializeToUtf8Bytes(change,Wire.Json).Length+1;
        // An entry that does not fit is skipped, not stopped on, so later smaller entries can
        // still be admitted.
        if(c.used+cost>3584)return;c.changes!.Add(change);c.used+=cost;
    }
    /// <summary>
    /// Expands a one-sided subtree into one change per leaf; added puts the leaf in the after slot,
    /// otherwise in the before slot. Empty objects and arrays are reported as a single leaf.
    /// </summary>
    private static void WholeObject(string path, JsonElement value, bool added, ref DiffState c) {
        c.cancel();
        if(value.ValueKind==JsonValueKind.Object && value.EnumerateObject().Any()){
            foreach(var property in value.EnumerateObject())WholeObject(path+"/"+Segment(property.Name),property.Value,added,ref c);
            return;
        }
        if(value.ValueKind==JsonValueKind.Array && value.GetArrayLength()>0){
            for(var i=0;i<value.GetArrayLength();i++)WholeObject(path+"/"+i,value[i],added,ref c);
            return;
        }
        Add(path,added?null:value,added?value:null,ref c);
    }
    private static void Visit(string path,JsonElement a,JsonElement b,ref DiffState c){
        // Equal raw text ends the walk here, which prunes unchanged subtrees.
        c.cancel(); if(a.GetRawText()==b.GetRawText())return;
        if(a.ValueKind==JsonValueKind.Object&&b.ValueKind==JsonValueKind.Object){
            foreach(var p in a.EnumerateObject()){
                if(b.TryGetProperty(p.Name,out var child))
                    Visit(path+"/"+Segment(p.Name),p.Value,child,ref c);
                else WholeObject(path+"/"+Segment(p.Name),p.Value,false,ref c);
            }
            foreach(var p in b.EnumerateObject())
                if(!a.TryGetProperty(p.Name,out var _)) WholeObject(path+"/"+Segment(p.Name),p.Value,true,ref c);
            return;
        }
        if(a.ValueKind==JsonValueKind.Array&&b.ValueKind==JsonValueKind.Array){
            // Arrays are compared by position, so one insertion near the front reports each later
            // index as changed and the last element as added.
            for(var i=0;i<Math.Max(a.GetArrayLength(),b.GetArrayLength());i++)
                if(i>=a.GetArrayLength())WholeObject(path+"/"+i,b[i],true,ref c);
                else if(i>=b.GetArrayLength())WholeObject(path+"/"+i,a[i],false,ref c);
                else Visit(path+"/"+i,a[i],b[i],ref c);
            return;
        }
        // Reached for differing scalars or a change of value kind, such as an object replaced by a
        // string, which is recorded as one change with no descent.
        Add(path,a,b,ref c);
    }
    private static object Result(bool details,ref DiffState c) => new{
        stage=c.stage,operation=c.operation,source=c.source,before_semantics=c.beforeSemantics,
        actual_semantics=c.actualSemantics,waiver_semantics="actual_completed_native_default_observations; no_inert_field_or_metadata_waiver",
        before_sha256=Hash(c.before),actual_sha256=Hash(c.clone),different_path_count=c.count,
        changes=details?c.changes!.ToArray():Array.Empty<object>(),
        omitted_change_count=c.count-(details?c.changes!.Count:0),waiver_scope=details?null:"actual4096_byte_detail_budget; complete_counts_and_hashes_retained"
    };
    /// <summary>
    /// A struct passed by ref through the recursion so count and used updates reach the caller;
    /// changes is one list shared by every step.
    /// </summary>
    private struct DiffState {
        public Action cancel; public long count;
        public JsonElement before;public JsonElement clone; public int used;
        public List<object>? changes;public string? stage,operation,source,beforeSemantics,actualSemantics;
    }
}
