/*
 * Keeps a single cumulative warning, found by its fixed prefix, for dimensions whose native
 * recompute added xdata. Each call reads the existing entry if there is one. It then adds the new
 * observation to a count, a byte total and a SHA-256 chain, and replaces the entry or appends it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class DimensionAddedXDataWarning358 {
    public const int SerializedWarningByteBudget=4096;
    private const string Prefix="DIMENSION_NATIVE_XDATA_ADDED: Verified requested geometry/effective style and all previous readable groups, identities, owned data and links remain exact. Native recompute added nonreferential groups; private-state completeness is unobserved. ";
    public static void Append(List<string> warnings,string handle,JsonElement added,Action cancel) {
        cancel();
        // Only the first warning with the prefix is reused.
        int index=warnings.FindIndex(value=>value.StartsWith(Prefix,StringComparison.Ordinal));long count=0,total=0;string chain="";
        string Render(JsonElement? value)=>Prefix+JsonSerializer.Serialize(new{observation_count=count,actual_typed_bytes=total,ordered_observation_sha256=chain,bounded_sample_complete=false,typed_sample=value,coverage="ordered captured additions; bounded sample; no rollback or private-state claim"},Wire.Json);
        JsonElement? sample=null;
        // Restores the running state from the earlier warning's JSON.
        if(index>=0) {using JsonDocument old=JsonDocument.Parse(warnings[index][Prefix.Length..]);JsonElement r=old.RootElement;count=r.GetProperty("observation_count").GetInt64();total=r.GetProperty("actual_typed_bytes").GetInt64();chain=r.GetProperty("ordered_observation_sha256").GetString()!;if(r.GetProperty("typed_sample").ValueKind!=JsonValueKind.Null)sample=r.GetProperty("typed_sample").Clone();}
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(added,Wire.Json);cancel();string sha=Convert.ToHexString(SHA256.HashData(bytes));
        // Each link hashes the previous chain hex, the handle, the byte length and then the
        // payload bytes, so both order and handles change the result; the first call starts from
        // an empty chain.
        byte[] prefix=Encoding.UTF8.GetBytes(chain+":"+handle+":"+bytes.Length+":");byte[] joined=new byte[prefix.Length+bytes.Length];prefix.CopyTo(joined,0);bytes.CopyTo(joined,prefix.Length);chain=Convert.ToHexString(SHA256.HashData(joined));
        count++;total+=bytes.Length;
        cancel();
        // Only the first observation sets the sample; payloads over 1024 bytes keep just their
        // length and hash.
        if(count==1)sample=bytes.Length<=1024?Wire.Element(new{focal_handle=handle,typed_sample_complete=true,actual_serialized_byte_length=bytes.Length,serialized_utf8_sha256=sha,sample=added.Clone()}):Wire.Element(new{focal_handle=handle,typed_sample_complete=false,actual_serialized_byte_length=bytes.Length,serialized_utf8_sha256=sha,sample_note="Typed sample exceeds its actual serialized-byte budget; complete managed observation was hashed."});
        string warning=Render(sample);
        cancel();
        // If the JSON-encoded warning exceeds 4096 bytes, it is re-rendered without the sample,
        // and later calls then carry none.
        if(JsonSerializer.SerializeToUtf8Bytes(warning,Wire.Json).Length>SerializedWarningByteBudget)warning=Render(null);
        if(index<0)warnings.Add(warning);else warnings[index]=warning;
        cancel();
    }
}
