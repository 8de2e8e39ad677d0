/*
 * Checks that a dimension's serialized metadata after recompute matches the earlier object
 * everywhere except xdata. In xdata, every earlier application group must still be there,
 * byte-identical and in the same relative order, and at least one new group must have been added.
 * Apps splits the flat list of code/value pairs into named groups. Nonreferential then limits what
 * each new group may contain. On success, added holds the new groups as name/items pairs. The
 * cancel callback runs before each step; since it returns nothing, it can stop the scan only by
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace NanoCAD.Contracts;

/// <summary>Accepts only ordinary serializer-owned application groups added by native dimension recompute.</summary>
public static class DimensionAddedXData358 {
    /// <summary>
    /// Items includes the group's own leading 1001 name entry and is cloned, so it stays usable
    /// after the source document is disposed.
    /// </summary>
    private sealed record App(string Name,JsonElement[] Items);

    /// <summary>
    /// Compares raw JSON text, so a different property order or spacing counts as a change:
    /// {"a":1,"b":2} differs from {"b":2,"a":1}.
    /// </summary>
    private static bool Exact(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();

    private static bool Apps(JsonElement data,Action cancel,out App[] apps) {
        List<App> list=[];HashSet<string>names=new(StringComparer.Ordinal);string? current=null;List<JsonElement> items=[];apps=[];
        // Null xdata means no groups and succeeds with an empty array.
        if(data.ValueKind==JsonValueKind.Null)return true;
        if(data.ValueKind!=JsonValueKind.Array)return false;
        foreach(JsonElement pair in data.EnumerateArray()) {
            cancel();
            if(pair.ValueKind!=JsonValueKind.Object||!pair.TryGetProperty("code",out JsonElement codeElement)||codeElement.ValueKind!=JsonValueKind.Number||
                !codeElement.TryGetInt32(out int code)||!pair.TryGetProperty("value",out JsonElement value))return false;
            // A 1001 entry needs a non-empty, previously unseen name without control characters,
            // and it closes the group in progress; any entry before the first name fails the whole
            // list.
            if(code==1001) {
                if(value.ValueKind!=JsonValueKind.String||string.IsNullOrEmpty(value.GetString())||value.GetString()!.Any(char.IsControl)||!names.Add(value.GetString()!))return false;
                if(current!=null)list.Add(new App(current,items.ToArray()));
                current=value.GetString();items=[];
            } else if(current==null)return false;
            items.Add(pair.Clone());
        }
        // Flushes the last group, which no later 1001 entry closes.
        if(current!=null)list.Add(new App(current,items.ToArray()));
        apps=list.ToArray();return true;
    }

    /// <summary>
    /// Searches depth-first through objects and arrays for any object whose native_type is
    /// "ObjectId".
    /// </summary>
    private static bool ObjectReference(JsonElement value,Action cancel) {
        cancel();
        if(value.ValueKind==JsonValueKind.Object) {
            if(value.TryGetProperty("native_type",out JsonElement tagged)&&tagged.GetString()=="ObjectId")return true;
            foreach(JsonProperty property in value.EnumerateObject()){cancel();if(ObjectReference(property.Value,cancel))return true;}
        } else if(value.ValueKind==JsonValueKind.Array)
            foreach(JsonElement item in value.EnumerateArray()){cancel();if(ObjectReference(item,cancel))return true;}
        return false;
    }

    private static bool Nonreferential(App app,Action cancel) {
        int depth=0;
        // Skip(1) passes over the name entry; code and value lookups cannot fail here because Apps
        // already checked them.
        foreach(JsonElement item in app.Items.Skip(1)) {
            cancel();JsonElement codeElement=item.GetProperty("code");int code=codeElement.GetInt32();JsonElement value=item.GetProperty("value");
            if(code is not (1000 or 1002 or 1004 or 1010 or 1011 or 1012 or 1013 or 1040 or 1041 or 1042 or 1070 or 1071)||ObjectReference(value,cancel))return false;
            if(code==1002) {
                if(value.ValueKind!=JsonValueKind.String)return false;
                // Example: "{","{","}","}" ends at depth 0 and passes; a leading "}" drops depth
                // to -1 and fails; any other 1002 string fails.
                if(value.GetString()=="{")depth++; else if(value.GetString()=="}"&&--depth<0)return false; else if(value.GetString()!="}")return false;
            }
        }
        return depth==0;
    }

    public static bool MetadataPreserved(JsonElement before,JsonElement after,Action cancel,out JsonElement added) {
        // Set first, so every false return leaves added as an empty array.
        cancel();added=Wire.Element(Array.Empty<object>());
        if(before.ValueKind!=JsonValueKind.Object||after.ValueKind!=JsonValueKind.Object)return false;
        // Together with the next loop, this requires both objects to have the same property names.
        foreach(JsonProperty property in before.EnumerateObject()) {
            cancel();if(!after.TryGetProperty(property.Name,out JsonElement v)||(property.Name!="xdata"&&!Exact(property.Value,v)))return false;
        }
        foreach(JsonProperty property in after.EnumerateObject()) {
            cancel();if(!before.TryGetProperty(property.Name,out _))return false;
        }
        if(!before.TryGetProperty("xdata",out JsonElement x)||!after.TryGetProperty("xdata",out JsonElement y)||!Apps(x,cancel,out App[] xs)||!Apps(y,cancel,out App[] ys))return false;
        HashSet<string>oldNames=xs.Select(app=>app.Name).ToHashSet(StringComparer.Ordinal);
        App[]oldInAfter=ys.Where(app=>oldNames.Contains(app.Name)).ToArray();
        // Names are unique, so equal counts mean no earlier group was dropped.
        if(oldInAfter.Length!=xs.Length)return false;
        // Compared by position, so earlier groups must keep their relative order, while new groups
        // may sit among them: before [A,B] and after [A,N,B] passes, but [B,A] fails.
        for(int i=0;i<xs.Length;i++) {
            cancel();if(xs[i].Name!=oldInAfter[i].Name||xs[i].Items.Length!=oldInAfter[i].Items.Length)return false;
            for(int j=0;j<xs[i].Items.Length;j++){cancel();if(!Exact(xs[i].Items[j],oldInAfter[i].Items[j]))return false;}
        }
        // An xdata change that adds no group is rejected.
        App[]added0=ys.Where(app=>!oldNames.Contains(app.Name)).ToArray();if(added0.Length==0)return false;
        foreach(App app in added0){cancel();if(!Nonreferential(app,cancel))return false;}
        added=Wire.Element(added0.Select(app=>new{name=app.Name,items=app.Items}).ToArray());return true;
    }
}
