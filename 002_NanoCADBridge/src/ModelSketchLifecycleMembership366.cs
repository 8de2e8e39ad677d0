/*
 * Checks that a sketch's captured projections still match the live native objects, and builds a
 * size-bounded diagnostic of how an identity set changed. ProjectionSources re-reads each captured
 * projection and compares it with both the live sketch and the captured JSON bindings. It returns
 * the distinct source IDs, and any mismatch throws through Need. Describe diffs a before and after
 * ID list against an allowed set, probes each differing ID into a row, and trims rows and samples
 * to fit a 4096-byte serialized limit. Both call the supplied cancel callback inside every loop.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Transaction = Teigha.DatabaseServices.Transaction;
namespace NanoCADBridge;
internal static class ModelSketchLifecycleMembership366
{
    /// <summary>
    /// Every comparison, dictionary key and digest in this class uses this string form of an ID.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, so null
    /// checks passed to Need also clear nullable warnings on later lines.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message)
    {
        if (!value) throw new DomainException("OBJECT_IDENTITY_MISMATCH", message);
    }
    internal static McObjectId[] ProjectionSources(ModelSketchLifecycleReader362.Snapshot after, Action cancel)
    {
        McDocument drawing = after.Sketch.DbEntity.Document; Need(drawing is not null && !drawing.ID.IsNull, "The selected sketch's current actual native owner document is unavailable.");
        // Keys compare ignoring case, so ToDictionary throws if two bindings share an id that
        // differs only in case.
        var expected = after.Projections.Bindings.EnumerateArray().ToDictionary(row=>row.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase); var sources = new HashSet<McObjectId>();
        foreach (var id in after.Projections.Ids)
        {
            // The live projection must still have the same ID, host sketch, source, document and
            // planar support as the captured sketch, an Ok status, and must not be suppressed.
            cancel(); var projection = id.GetObjectOfType<ProjectionSketchEnt>(); Need(projection is not null && projection.ID == id && projection.HostSketchID == after.Sketch.ID && !projection.SrcObjectID.IsNull && projection.DbEntity.Document is not null && projection.DbEntity.Document.ID == drawing.ID && projection.PlanarObjectID == after.Sketch.PlanarEntityID && projection.Status.ToString()=="Ok" && !projection.IsSuppressed, "A selected projection changed its actual native identity, parent, source or support after capture.");
            // The captured binding for this ID must name the same host sketch and the same live
            // source.
            Need(expected.TryGetValue(Key(id), out var binding) && binding.GetProperty("host_sketch_id").GetString()==Key(after.Sketch.ID) && binding.GetProperty("source_object_id").GetString()==Key(projection.SrcObjectID), "A current projection no longer matches its captured actual source binding."); sources.Add(projection.SrcObjectID);
        }
        // Checks both directions: the bindings cover exactly the captured projection IDs, and the
        // sources seen equal the captured source ids plus native references, so an extra or
        // missing entry on either side fails. The returned order comes from the HashSet and is not
        // sorted.
        Need(expected.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Projections.Ids.Select(Key)) && sources.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Projections.Sources.Select(source=>source.id).Concat(after.Projections.NativeReferences.Select(Key))), "Selected projection/source identities differ from the exact captured native inventory."); return sources.ToArray();
    }
    /// <summary>
    /// Hex SHA-256 of the JSON form, so a full ID list can be compared even when only a sample is
    /// sent.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
    internal static object Describe(string scope, McObjectId[] before, McObjectId[] after, HashSet<McObjectId> allowed, McObjectId body, McObjectId sketch, McObjectId? profile, McObjectId? feature, McDocument drawing, McDocument owner, DocumentState state, Transaction? tx, Action cancel)
    {
        var beforeSet = before.ToHashSet(); var afterSet = after.ToHashSet();
        // Ordinal sorting makes the added and missing order, and so their digests, independent of
        // HashSet order.
        var added = afterSet.Except(beforeSet).OrderBy(Key, StringComparer.Ordinal).ToArray(); var missing = beforeSet.Except(afterSet).OrderBy(Key, StringComparer.Ordinal).ToArray();
        // Unexpected IDs are the added ones outside the allowed set, and keep the sorted order.
        var unexpected = added.Where(id => !allowed.Contains(id)).ToArray();
        // Starts at 2048 to reserve room for the header; with the 3840 cap, rows get at most 1792
        // bytes.
        var rows = new List<object>(); var used = 2048;
        // Unexpected IDs come first, then missing, then the other added ones; Distinct drops
        // repeats because every unexpected ID is also added.
        foreach (var id in unexpected.Concat(missing).Concat(added).Distinct())
        {
            // Fields stay null unless a probe fills them, so a row shows which reads succeeded.
            cancel(); string? type = null, typedId = null, hosting = null, hostSolidId = null, parentSketchId = null, featureId = null, sourceId = null, hostSketchId = null, profileId = null, handle = null, rx = null, ro = null, failure = null;
            bool? currentRead = null, currentOwner = null;
            // Cancellation is rethrown; any other exception only records its type name in failure,
            // so one unreadable object doesn't abort the whole diagnostic.
            try
            {
                type = id.QueryObjectType()?.FullName;
                if (id.GetObjectOfType<HistoryItem>() is { } item) { typedId = Key(item.ID); hosting = item.DbEntity.Document?.ID.ToString(); hostSolidId = item.HostSolidID.IsNull ? null : Key(item.HostSolidID); }
                else if (id.GetObjectOfType<DbGeometry>() is { } g) { typedId = Key(g.ID); hosting = g.DbEntity.Document?.ID.ToString(); }
                if (id.GetObjectOfType<ProjectionSketchEnt>() is { } p) { sourceId = p.SrcObjectID.IsNull ? null : Key(p.SrcObjectID); hostSketchId = p.HostSketchID.IsNull ? null : Key(p.HostSketchID); }
                if (id.GetObjectOfType<SketchProfile>() is { } sp) { parentSketchId = sp.ParentSketchID.IsNull ? null : Key(sp.ParentSketchID); featureId = sp.Dependent3dFeatureID.IsNull ? null : Key(sp.Dependent3dFeatureID); }
                if (id.GetObjectOfType<ExtrudeAlongPathFeature>() is { } f) profileId = f.ProfileID.IsNull ? null : Key(f.ProfileID);
                // Only a non-zero handle that resolves to a live, non-erased object in the
                // document database is opened, through tx.
                if (id.Handle != 0 && state.Document.Database.TryGetObjectId(new Handle(id.Handle), out var oid) && !oid.IsNull && !oid.IsErased && !oid.IsEffectivelyErased)
                {
                    var obj = tx!.GetObject(oid, OpenMode.ForRead); handle = oid.Handle.ToString(); rx = obj.GetType().FullName; ro = obj.OwnerId.IsNull ? null : obj.OwnerId.Handle.ToString();
                    // Each flag is true when rebuilding an ID from the handle in that document
                    // gives back the same ID.
                    currentRead = McObjectId.FromHandle(oid.Handle.Value, drawing.ID) == id; currentOwner = McObjectId.FromHandle(oid.Handle.Value, owner.ID) == id;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { failure = exception.GetType().Name; }
            var row = new { id = Key(id), added = added.Contains(id), missing = missing.Contains(id), allowed = allowed.Contains(id), type, typedId, hosting, hostSolidId, parentSketchId, featureId, sourceId, hostSketchId, profileId, handle, rx, ro, currentRead, currentOwner, failure };
            // The extra byte counts the separating comma.
            var cost = JsonSerializer.SerializeToUtf8Bytes(row, Wire.Json).Length + 1;
            // Stops at the first row that doesn't fit, so smaller rows after it are not tried.
            if (used + cost > 3840) break;
            rows.Add(row); used += cost;
        }
        var addedIds = added.Select(Key).ToArray();var missingIds=missing.Select(Key).ToArray();var unexpectedIds=unexpected.Select(Key).ToArray();
        var addedSample=Fit(addedIds, 512);var missingSample=Fit(missingIds, 512);var unexpectedSample=Fit(unexpectedIds, 1024);
        var result = Build();
        // Build captures rows and the sample counts, so each pass trims one item and rebuilds. It
        // drops rows from the end first, then added, missing and unexpected samples. It throws
        // only when nothing is left to drop.
        while (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 4096) {cancel();if(rows.Count>0) rows.RemoveAt(rows.Count-1);else if(addedSample>0) addedSample--;else if(missingSample>0) missingSample--;else if(unexpectedSample>0) unexpectedSample--;else throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native lifecycle membership diagnostic identity header exceeds its actual byte budget.");result = Build();}
        return result;
        int Fit(string[] ids, int budget)
        {
            // Size starts at 2 for the array brackets. For example, with IDs that serialize to 38
            // bytes, each costs 39, and a 512 budget fits 13, because 2 + 13 × 39 = 509.
            var count = 0; var size = 2;
            foreach (var value in ids) { cancel(); var length = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1; if (size + length > budget) break; size += length; count++; }
            return count;
        }
        // Counts and digests always cover the full lists while only samples are truncated, and the
        // Omitted fields report what was cut. complete is always false.
        object Build() => new {
            scope,body=Key(body),sketch=Key(sketch),profile=profile is {} profileValue?Key(profileValue):null,feature=feature is {} featureValue?Key(featureValue):null,drawing=Key(drawing.ID),owner=Key(owner.ID),
            before=before.Length,beforeIdentityDigest=Hash(before.Select(Key).ToArray()),after=after.Length,afterIdentityDigest=Hash(after.Select(Key).ToArray()),allowed=allowed.Count,allowedIdentityDigest=Hash(allowed.Select(Key).OrderBy(id=>id,StringComparer.Ordinal).ToArray()),added=addedIds.Length,addedIdentityDigest=Hash(addedIds),addedSample=addedIds.Take(addedSample).ToArray(),addedOmitted=addedIds.Length-addedSample,missing=missingIds.Length,missingIdentityDigest=Hash(missingIds),missingSample=missingIds.Take(missingSample).ToArray(),missingOmitted=missingIds.Length-missingSample,unexpected=unexpectedIds.Length,unexpectedIdentityDigest=Hash(unexpectedIds),unexpectedSample=unexpectedIds.Take(unexpectedSample).ToArray(),unexpectedOmitted=unexpectedIds.Length-unexpectedSample,rows=rows.ToArray(),rowsOmitted=unexpected.Concat(missing).Concat(added).Distinct().Count()-rows.Count,identitySetSource="actual_selected_native_IDs_and_current_typed_owner_bindings; diagnostic_only_no_membership_waiver",complete=false
        };
    }
}
