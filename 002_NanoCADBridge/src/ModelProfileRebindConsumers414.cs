/*
 * Checks that rebinding a sketch profile changes only what the selected feature may change.
 * Capture builds a sorted snapshot of the extrusions, revolutions, sweeps and lofts in the owner
 * document that reference the profile. VerifyDelta compares two such snapshots, so that only the
 * selected feature may appear or disappear. RequireAcyclic rejects a replacement profile or sketch
 * whose upstream dependencies reach the selected extrusion or its downstream set.
 * VariablesRetained compares variable rows from before and after, and tolerates downstream_objects
 * drift only where affected ids explain it. Failed checks in the first three methods go through
 * Need, and the cancel callback runs inside every loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelProfileRebindConsumers414
{
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat ok as true after the call, so the null checks
    /// folded into ok carry over to later dereferences. Every failure uses the code
    /// PROFILE_OWNERSHIP_MISMATCH, whatever the message.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string message)
    {
        if (!ok)
        {
            throw new DomainException("PROFILE_OWNERSHIP_MISMATCH", message);
        }
    }

    /// <summary>
    /// Ids are compared as these strings. Plain == is ordinal, while the sets and sorting below
    /// ignore case.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    internal static ModelProfileConsumers410.Snapshot Capture(
        SketchProfile profile,
        McDocument owner,
        Mc3dSolid body,
        McObjectId releasedConsumer,
        System.Action cancel)
    {
        // The profile's entity must live in the same document as owner before anything is
        // inventoried.
        Need(profile.DbEntity?.Document?.ID == owner.ID, "The exact profile owner changed.");
        var uses = new List<ModelProfileConsumers410.Consumer>();
        // The ownership check runs for every candidate, but a feature whose profile list lacks
        // profile.ID returns early and skips the stricter rules. For example, an extrusion built
        // on another profile is checked only for ownership. A real consumer must sit on body, have
        // status Ok or be a healthy suppressed item, and have no null profile ids.
        void Add(McObjectId id, HistoryItem? feature, string kind, McObjectId[] profiles)
        {
            cancel();
            Need(feature is not null && feature.ID == id && feature.DbEntity?.Document?.ID == owner.ID,
                "A typed profile consumer inventory is unavailable.");
            if (!profiles.Contains(profile.ID))
            {
                return;
            }
            Need(feature!.HostSolidID == body.ID && (feature.Status.ToString() == "Ok" || ProjectedHistorySources.HealthySuppressed(feature)) && profiles.All(p => !p.IsNull),
                "A real profile consumer has foreign ownership, unavailable bindings or unhealthy state.");
            uses.Add(new ModelProfileConsumers410.Consumer(Key(id), kind,
                Key(feature.HostSolidID), profiles.Select(Key).ToArray()));
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<ExtrudeFeature>(owner, cancel))
        {
            ExtrudeFeature? feature = id.GetObjectOfType<ExtrudeFeature>();
            // A null feature gets an empty list here, but Add then fails on the feature is not
            // null check.
            Add(id, feature, "extrusion", feature is null ? Array.Empty<McObjectId>() : new[] { feature.ProfileID });
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<RevolveFeature>(owner, cancel))
        {
            RevolveFeature? feature = id.GetObjectOfType<RevolveFeature>();
            Add(id, feature, "revolution", feature is null ? Array.Empty<McObjectId>() : new[] { feature.ProfileID });
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(owner, cancel))
        {
            ExtrudeAlongPathFeature? feature = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            Add(id, feature, "sweep", feature is null ? Array.Empty<McObjectId>() : new[] { feature.ProfileID });
        }
        foreach (McObjectId id in ModelProfileDiscovery348.Ids<LoftFeature>(owner, cancel))
        {
            LoftFeature? feature = id.GetObjectOfType<LoftFeature>();
            // The loft is checked before Add because InventoryProfiles needs a non-null feature to
            // read its profile list.
            Need(feature is not null && feature.ID == id, "A typed loft consumer is unavailable.");
            Add(id, feature, "loft", ModelProfileLoftNative446.InventoryProfiles(feature!, cancel));
        }
        // Sorting by FeatureId gives snapshots a stable order, so two captures can be compared
        // element by element.
        ModelProfileConsumers410.Consumer[] consumers = uses.OrderBy(item => item.FeatureId, StringComparer.OrdinalIgnoreCase).ToArray();
        string? backlink = ModelProfileDiscovery348.Id(profile.Dependent3dFeatureID);
        // A backlink may be absent, may name a current forward consumer, or may name the consumer
        // released by this rebind. Anything else is rejected.
        Need(backlink is null || consumers.Any(item => item.FeatureId == backlink) ||
             (!releasedConsumer.IsNull && backlink == Key(releasedConsumer)),
            "The observed profile backlink is neither an actual forward consumer nor the exact selected consumer just released by this rebind.");
        var snapshot = new ModelProfileConsumers410.Snapshot(
            Key(profile.ID), Key(profile.ParentSketchID), Key(owner.ID),
            ModelProfileDiscovery348.Id(profile.HostSolidID) ?? consumers.FirstOrDefault()?.BodyId,
            backlink, consumers);
        ModelProfileConsumers410.RequireBody(snapshot, body);
        return snapshot;
    }

    internal static void VerifyDelta(ModelProfileConsumers410.Snapshot before,
        ModelProfileConsumers410.Snapshot after, McObjectId selected, bool adding, System.Action cancel)
    {
        Need(before.ProfileId == after.ProfileId && before.SketchId == after.SketchId && before.DocumentId == after.DocumentId,
            "A retained profile or parent owner identity changed.");
        // Each prior consumer other than the selected one must appear exactly once afterwards and
        // serialize equivalently, profile order included.
        foreach (var prior in before.Consumers.Where(item => item.FeatureId != Key(selected)))
        {
            cancel();
            ModelProfileConsumers410.Consumer? current = after.Consumers.SingleOrDefault(item => item.FeatureId == prior.FeatureId);
            Need(current is not null && ModelParameterSnapshot.Equivalent(Wire.Element(prior), Wire.Element(current)),
                "An unselected real consumer or its ordered profile list changed.");
        }
        // The expected after-set is the prior consumers without selected, plus selected when
        // adding. For example, before is {A, S}, S is selected and adding is false, so the
        // after-set must be exactly {A}.
        var actual = before.Consumers.Where(item => item.FeatureId != Key(selected)).Select(item => item.FeatureId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (adding)
        {
            actual.Add(Key(selected));
        }
        Need(actual.SetEquals(after.Consumers.Select(item => item.FeatureId)),
            "The actual profile forward-consumer change exceeds the selected extrusion.");
    }

    internal static void RequireAcyclic(ExtrudeFeature selected, ModelProfileLifecycleState340.Snapshot next, string[] downstream, System.Action cancel)
    {
        // The downstream ids and the selected extrusion are forbidden. The host solid id is
        // removed, so an upstream dependency on the host solid alone is not treated as a cycle.
        var forbidden = downstream.ToHashSet(StringComparer.OrdinalIgnoreCase);
        forbidden.Add(Key(selected.ID));
        forbidden.Remove(Key(selected.HostSolidID));
        // The profile and its sketch are each checked, both for being forbidden themselves and for
        // their upstream lists.
        foreach (McObjectId id in new[] { next.Profile.ID, next.Sketch.ID })
        {
            cancel();
            HistoryItem? item = id.GetObjectOfType<HistoryItem>();
            Need(item is not null && item.ID == id, "The replacement profile/sketch lacks its exact native history identity.");
            Need(!forbidden.Contains(Key(item!.ID)), "The replacement profile/sketch already depends on the selected extrusion.");
            List<McObjectId>? upstream = item.GetAllDependsOn(false);
            // A null upstream list fails rather than being read as no dependencies.
            Need(upstream is not null, "The replacement profile/sketch upstream dependency inventory is unavailable; no acyclic claim is made.");
            ModelInventoryBudget.Ids(upstream!, cancel);
            Need(!upstream!.Any(id => forbidden.Contains(Key(id))), "The replacement profile/sketch uses the selected extrusion or one of its downstream consumers; rebind would create a native cycle.");
        }
    }

    internal static bool VariablesRetained(JsonElement before, JsonElement after,
        ModelProfileLifecycleState340.Snapshot old, ModelProfileLifecycleState340.Snapshot next,
        IReadOnlySet<string> beforeAffected, IReadOnlySet<string> afterAffected, System.Action cancel)
    {
        // Rows are keyed by mc_id, ignoring case. A duplicate id makes ToDictionary throw, and
        // differing id sets return false.
        Dictionary<string, JsonElement> oldRows = before.EnumerateArray().ToDictionary(row => row.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, JsonElement> rows = after.EnumerateArray().ToDictionary(row => row.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        if (!oldRows.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(rows.Keys))
        {
            return false;
        }
        // Computes a closure over oldRows. It starts with rows whose host_object_id or sketch_id
        // equals sketch, then keeps adding any row whose downstream_variables names a member,
        // until a pass adds nothing. For example, if v1 has sketch_id S and v2 lists v1, the first
        // pass adds v2 and the second pass stops.
        HashSet<string> beforeConsumer(string sketch)
        {
            HashSet<string> result = oldRows.Where(pair => new[] { "host_object_id", "sketch_id" }.Any(field => pair.Value.TryGetProperty(field, out JsonElement value) && value.GetString() == sketch)).Select(pair => pair.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool changed;
            do
            {
                changed = false;
                foreach (KeyValuePair<string, JsonElement> pair in oldRows)
                {
                    cancel();
                    if (!result.Contains(pair.Key))
                    {
                        // GetProperty throws when a row lacks downstream_variables. Non-array
                        // values are skipped.
                        JsonElement dependencies = pair.Value.GetProperty("downstream_variables");
                        if (dependencies.ValueKind == JsonValueKind.Array && dependencies.EnumerateArray()
                            .Any(value => result.Contains(value.GetString()!)))
                        {
                            changed |= result.Add(pair.Key);
                        }
                    }
                }
            }
            while (changed);
            return result;
        }
        HashSet<string> oldDownstream = beforeConsumer(Key(old.Sketch.ID));
        // This closure is also built from oldRows, seeded with the replacement sketch's id.
        HashSet<string> newDownstream = beforeConsumer(Key(next.Sketch.ID));
        foreach (KeyValuePair<string, JsonElement> pair in oldRows)
        {
            cancel();
            // Parsing into JsonObject copies gives mutable nodes whose fields can be rewritten
            // below without touching the inputs.
            JsonObject a = JsonNode.Parse(pair.Value.GetRawText())!.AsObject();
            JsonObject b = JsonNode.Parse(rows[pair.Key].GetRawText())!.AsObject();
            foreach (string field in new[] { "downstream_variables", "downstream_objects" })
            {
                // When either side is not an array, the two serialized values must match exactly,
                // missing on both sides included.
                if (a[field] is not JsonArray aa || b[field] is not JsonArray ba)
                {
                    if (a[field]?.ToJsonString() != b[field]?.ToJsonString())
                    {
                        return false;
                    }
                    continue;
                }
                var left = aa.Select(value => value!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var right = ba.Select(value => value!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                string[] missing = left.Except(right, StringComparer.OrdinalIgnoreCase).ToArray();
                string[] added = right.Except(left, StringComparer.OrdinalIgnoreCase).ToArray();
                if (missing.Length > 0 || added.Length > 0)
                {
                    // Any change to downstream_variables fails. Removed downstream_objects need
                    // the row in the old sketch closure, with every removed id in beforeAffected.
                    // Added ones need the row in the new closure, with every added id in
                    // afterAffected.
                    bool unexplained = field != "downstream_objects" ||
                        missing.Length > 0 && (!oldDownstream.Contains(pair.Key) || missing.Any(id => !beforeAffected.Contains(id))) ||
                        added.Length > 0 && (!newDownstream.Contains(pair.Key) || added.Any(id => !afterAffected.Contains(id)));
                    if (unexplained)
                    {
                        return false;
                    }
                }
                // Both sides are overwritten with the sorted intersection, so explained drift and
                // element order no longer affect the final comparison.
                string[] stable = left.Intersect(right, StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
                a[field] = JsonSerializer.SerializeToNode(stable, Wire.Json);
                b[field] = JsonSerializer.SerializeToNode(stable, Wire.Json);
            }
            // Every other field of the row must still be equivalent for the variables to count as
            // retained.
            if (!ModelParameterSnapshot.Equivalent(Wire.Element(a), Wire.Element(b)))
            {
                return false;
            }
        }
        return true;
    }
}
