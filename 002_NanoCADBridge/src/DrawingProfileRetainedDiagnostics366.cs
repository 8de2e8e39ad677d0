/*
 * Builds a size-bounded report of how a retained graph changed between two JSON snapshots. Walk
 * compares the before and after trees recursively. AddAll expands an added or removed subtree into
 * its leaves, and Add records each leaf as its value kinds plus SHA-256 fingerprints. All three
 * share the changes counter and a byte tally that caps the kept rows. Capture first tries a
 * summary with the kept rows and falls back to counts and fingerprints alone if that exceeds 4096
 * bytes.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class DrawingProfileRetainedDiagnostics366
{
    /// <summary>
    /// Fingerprints hash the serialized form produced with Wire.Json, not the raw input text.
    /// </summary>
    private static string Hash(JsonElement value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json)));
    /// <summary>
    /// Names over 96 characters become a hash so that paths stay short. Shorter names get JSON
    /// Pointer escaping, with "~" escaped before "/" so that an inserted "~1" is not escaped again.
    /// </summary>
    private static string Segment(string value)=>value.Length>96?"@sha256="+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))):value.Replace("~","~0").Replace("/","~1");
    internal static object Capture(string body,string sketch,string source,string constraint,JsonElement before,JsonElement after,Action cancel)
    {var leaves=new List<object>();long changes=0; int used=1024;
        void Add(string path,JsonElement? old,JsonElement? current)
        {cancel(); changes++; if(path.Length>384)path="/@path-sha256="+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path)));var row=new{path,old=old.HasValue?old.Value.ValueKind.ToString():null,current=current.HasValue?current.Value.ValueKind.ToString():null,oldFp=old.HasValue?Hash(old.Value):null,currentFp=current.HasValue?Hash(current.Value):null};int bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(row,NanoCAD.Contracts.Wire.Json).Length+1;if(used+bytes<=3584){leaves.Add(row);used+=bytes;}}
        void AddAll(string path,JsonElement value,bool added)
        {cancel(); if(value.ValueKind==JsonValueKind.Object&&value.EnumerateObject().Any())foreach(var p in value.EnumerateObject())AddAll(path+"/"+Segment(p.Name),p.Value,added); else if(value.ValueKind==JsonValueKind.Array&&value.GetArrayLength()>0)for(int i=0;i<value.GetArrayLength();i++)AddAll(path+"/"+i.ToString(),value[i],added);else Add(path,added?null:value,added?value:null);}
        void Walk(string path,JsonElement old,JsonElement current)
        {cancel(); if(old.GetRawText()==current.GetRawText())return
            ;if(old.ValueKind==JsonValueKind.Object&&current.ValueKind==JsonValueKind.Object){foreach(var p in old.EnumerateObject()){if(current.TryGetProperty(p.Name,out var n))Walk(path+"/"+Segment(p.Name),p.Value,n);else AddAll(path+"/"+Segment(p.Name),p.Value,false);}foreach(var p in current.EnumerateObject())if(!old.TryGetProperty(p.Name,out _))AddAll(path+"/"+Segment(p.Name),p.Value,true);}
            else if(old.ValueKind==JsonValueKind.Array&&current.ValueKind==JsonValueKind.Array){for(int i=0;i<Math.Max(old.GetArrayLength(),current.GetArrayLength());i++){if(i>=old.GetArrayLength())AddAll(path+"/"+i.ToString(),current[i],true);else if(i>=current.GetArrayLength())AddAll(path+"/"+i.ToString(),old[i],false);else Walk(path+"/"+i.ToString(),old[i],current[i]);}}
            else Add(path,old,current);}
        Walk("/protected_retained_graph",before,after);
        object Summary(bool details)=>new{status="completed_managed_retained_graph_raw_leaf_fingerprints; no_cache_or_revision_waiver",body,sketch,source,constraint,beforeFingerprint=Hash(before),afterFingerprint=Hash(after),rawDeltaCount=changes,leaves=details?leaves.ToArray():Array.Empty<object>(),truncatedLeafCount=changes-(details?leaves.Count:0),omittedDetails=details?null:"actual_complete_detail_exceeds4096_byte_budget; identities_fingerprints_and_counts_retained"};
        var complete=Summary(true);
        // For example, with 10 changes and 6 kept rows, the detailed form reports
        // truncatedLeafCount 4. If it serializes to more than 4096 bytes, the fallback reports 10
        // and drops all rows.
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(complete,Wire.Json).Length<=4096?complete:Summary(false);
    }
}
