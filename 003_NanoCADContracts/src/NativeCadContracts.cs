/*
 * Declares records for native explode results and owned-data association, plus helpers that
 * validate explode requests, format native handles as metadata and compare metadata JSON. Parse
 * checks one explode operation; Batch then checks the whole edit list, so explodes run only in
 * batches of explode operations whose source handles never repeat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record NativeOwnedDataAssociationExpected(
    string Drawing, string TopDocument, string OwnerDocument, string Root, string Data);

public sealed record NativeExplodeObject386(EntityRef @ref,string runtime_type,string owner_handle,string layer);
public sealed record NativeExplodeChange386(
    int operation_index,EntityRef source,string source_mode,
    bool source_erased,NativeExplodeObject386[] generated,string[] warnings);
public sealed record NativeExplodeOutput386(
    string operation_id,string status,bool replayed,EntityRef[] modified,EntityRef[] erased,
    EntityRef[] created,CopyMapping[] copies,string undo_history,
    NativeExplodeChange386[] native_explode_changes);

public static class NativeExplodeValidation386
{
    /// <summary>
    /// Rejects any field besides operation, handles and source_mode, and any name seen twice; the
    /// handles argument is passed through rather than read from the JSON.
    /// </summary>
    public static NativeExplode386 Parse(JsonElement value,string path,string[] handles)
    {
        var names=new HashSet<string>(StringComparer.Ordinal);
        foreach(var property in value.EnumerateObject())
        {
            if(!names.Add(property.Name) ||
               property.Name is not ("operation" or "handles" or "source_mode"))
                throw new DomainException(
                    "INVALID_ARGUMENT",path+"."+property.Name+": Unknown or duplicate field.");
        }
        // source_mode must be a JSON string equal to retain or replace; missing, null or other
        // values throw, so there is no default.
        return value.TryGetProperty("source_mode",out var mode)&&
               mode.ValueKind==JsonValueKind.String&&
               mode.GetString() is "retain" or "replace"?
               new NativeExplode386(handles,mode.GetString()!):
               throw new DomainException(
                   "INVALID_ARGUMENT",path+".source_mode: Explicit retain or replace required.");
    }
    public static void Batch(IEnumerable<EditSpec> operations)
    {
        var items=operations.ToArray();
        if(!items.Any(value=>value is NativeExplode386))
            return;
        // Two explodes sharing handle A give one distinct handle against two in total and throw;
        // mixing an explode with any other edit also throws.
        if(items.Any(value=>value is not NativeExplode386)||
           items.SelectMany(value=>value.Handles).Distinct(StringComparer.Ordinal).Count()!=
           items.Sum(value=>value.Handles.Length))
            throw new DomainException(
                "INVALID_OPERATION_ORDER",
                "Native explode requires a dedicated batch of distinct existing sources; use returned generated handles only in a later request.");
    }
}

public static class NativeMetadataValues
{
    /// <summary>
    /// Uppercase hexadecimal with no prefix or padding, so 255 becomes FF.
    /// </summary>
    public static object Handle(long nativeValue)=>
        new { Kind="Handle", Value=nativeValue.ToString("X",CultureInfo.InvariantCulture) };
}

public static class NativeMetadataEquality
{
    /// <summary>
    /// Values match only when FirstDifference returns null.
    /// </summary>
    public static bool Same(JsonElement expected,JsonElement actual)=>
        LibraryBlockMetadataComparison.FirstDifference(expected,actual)is null;
}
