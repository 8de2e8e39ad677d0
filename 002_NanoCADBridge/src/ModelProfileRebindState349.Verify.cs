/*
 * Checks a profile rebind by comparing two part snapshots taken before and after the extrusion is
 * repointed. It checks identity, the new profile link and consumer retention, then the history,
 * nodes, variables, peer profiles, constraints, storage, display, Model Space and views. Only the
 * two rebound profiles and their construction are exempt from the equivalence checks. Any mismatch
 * throws through Need. The single possible warning is returned for the caller.
 */
using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelProfileRebindState349
{
    /// <summary>
    /// After the ProfileID setter and rebuild, the part must read back with the same identity,
    /// documents, order, drivers and constraints; the extrusion must consume exactly the requested
    /// next profile, both profiles keep their other consumers, and every history item, variable,
    /// peer profile, source and body record outside the two rebound profiles stays equivalent.
    /// Changed directly bound native storage is reported as a warning, not certified preserved.
    /// </summary>
    internal static string[] Verify(Snapshot before, Snapshot after, ExtrudeFeature feature, ModelProfileRebindSpec349 edit, Action cancel)
    {
        // Can gain at most one entry, from the storage comparison below.
        var warnings = new List<string>();
        Need(after.Body.ID == before.Body.ID && after.DrawingDocument == before.DrawingDocument && after.OwnerDocument == before.OwnerDocument,
            "OBJECT_IDENTITY_MISMATCH", "The selected part identity or its native documents changed during the profile rebind.");
        // Both directions are pinned: the feature, the before snapshot and the after snapshot
        // agree on the next profile, which must be the requested one, and the old profile must be
        // the one the edit expected to replace.
        Need(feature.ProfileID == before.Next.Profile.ID && after.Next.Profile.ID == before.Next.Profile.ID && Same(after.Next.Profile.ID, edit.ProfileId) &&
            after.Old.Profile.ID == before.Old.Profile.ID && Same(after.Old.Profile.ID, edit.ExpectedCurrentProfileId) &&
            feature.HostSolidID == before.Body.ID && after.Contents.Contains(feature.ID),
            "PROFILE_OWNERSHIP_MISMATCH", "The retained extrusion does not consume exactly the requested next profile.");
        // The owner document is read from the live next profile and compared by key with the
        // stored owner id.
        var owner = after.Next.Profile.DbEntity.Document;
        Need(owner is not null && Key(owner.ID) == before.OwnerDocument, "DOCUMENT_CONTEXT_MISMATCH", "The next profile left the actual owner document.");
        // The feature ID goes in the last slot for the next profile, which now consumes it, and in
        // the slot before it for the old profile, which it left.
        ModelProfileConsumers410.VerifyRetained(before.NextConsumers, after.Next.Profile, owner, cancel, default, feature.ID);
        // When the old and next profiles are the same object, the single consumer check above
        // covers it.
        if (after.Old.Profile.ID != after.Next.Profile.ID)
            ModelProfileConsumers410.VerifyRetained(before.OldConsumers, after.Old.Profile, owner, cancel, feature.ID, default);
        // The two rebound profiles (with their sketches, projections and sources) may change their
        // backlinks; the old construction may leave the history and the next may join it.
        var oldConstruction = Construction(before.Old);
        // The union of both constructions covers every history item that may join the history.
        var rebound = Construction(before.Next); rebound.UnionWith(oldConstruction);
        var beforeContents = before.Contents.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var afterContents = after.Contents.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For example, the old profile's sketch may drop out of the history and the next profile's
        // sketch may enter it, but an unrelated item may do neither.
        Need(beforeContents.Where(id => !oldConstruction.Contains(id)).All(afterContents.Contains) &&
            afterContents.Where(id => !beforeContents.Contains(id)).All(rebound.Contains),
            "MODEL_STATE_UNAVAILABLE", "The profile rebind changed the part's history composition beyond the rebound profiles.");
        Need(after.FeatureOrder.SequenceEqual(before.FeatureOrder, StringComparer.OrdinalIgnoreCase) &&
            after.Drivers.SequenceEqual(before.Drivers, StringComparer.OrdinalIgnoreCase), "MODEL_ORDER_MISMATCH",
            "The profile rebind changed the feature order or the extrusion's native drivers.");
        // NodeDesign gets these keys so that references to the feature and to the two profiles can
        // be normalized before nodes are compared.
        string featureId = Key(feature.ID), oldProfile = Key(before.Old.Profile.ID), nextProfile = Key(before.Next.Profile.ID);
        var afterNodes = after.Parameters.GetProperty("nodes").EnumerateArray()
            .ToDictionary(node => node.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (var node in before.Parameters.GetProperty("nodes").EnumerateArray())
        {
            cancel(); var id = node.GetProperty("mc_id").GetString()!;
            // Rebound construction is skipped entirely, because its backlinks are expected to
            // change.
            if (rebound.Contains(id)) continue;
            Need(afterNodes.TryGetValue(id, out var current) &&
                Equivalent(NodeDesign(node, featureId, oldProfile, nextProfile, cancel), NodeDesign(current, featureId, oldProfile, nextProfile, cancel), cancel),
                "MODEL_STATE_UNAVAILABLE", "The profile rebind changed an existing history item's identity, parameters, dependencies or order.");
        }
        var afterVariables = after.Parameters.GetProperty("variables").EnumerateArray()
            .ToDictionary(value => value.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        // The extrusion is the only consumer a variable may gain or lose.
        var consumers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { featureId };
        foreach (var variable in before.Parameters.GetProperty("variables").EnumerateArray())
        {
            cancel();
            Need(afterVariables.TryGetValue(variable.GetProperty("mc_id").GetString()!, out var current) &&
                ModelProfileConsumers410.RetainedVariable(variable, current, consumers, cancel),
                "MODEL_STATE_UNAVAILABLE", "The profile rebind changed an existing variable, formula, owner or consumer.");
        }
        // Peer profiles other than the two rebound ones must be unchanged.
        var afterProfiles = after.Profiles.EnumerateArray().ToDictionary(value => value.GetProperty("profile_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (var peer in before.Profiles.EnumerateArray())
        {
            cancel(); var id = peer.GetProperty("profile_id").GetString()!;
            // The two rebound profiles are excluded, and every other peer must still exist and be
            // equivalent.
            if (id.Equals(oldProfile, StringComparison.OrdinalIgnoreCase) || id.Equals(nextProfile, StringComparison.OrdinalIgnoreCase)) continue;
            Need(afterProfiles.TryGetValue(id, out var current) && Equivalent(peer, current, cancel), "PROFILE_GEOMETRY_MISMATCH",
                "The profile rebind changed an unrelated retained profile, parent sketch or source binding.");
        }
        Need(ConstraintsRetained(before.ConstraintObservations, after.ConstraintObservations, cancel), "SKETCH_CONSTRAINT_CHANGED",
            "The profile rebind changed the observed constraints of the old or next parent sketch.");
        // Compare returns a retained flag, the design and body records to check against the before
        // state, and a changed flag.
        var storage = ModelSketchConstraintMetadata379.Compare(before.Sources, after.Sources, before.BodyMetadata, after.BodyMetadata,
            before.StorageBindings, after.StorageBindings, cancel);
        Need(storage.retained && Equivalent(before.Sources, storage.design, cancel) && Equivalent(before.BodyMetadata, storage.body, cancel),
            "PROFILE_SOURCE_CHANGED", "The profile rebind changed a retained source, body owned metadata or foreign reference.");
        // Changed bound storage that is otherwise retained does not fail the check; it only adds
        // the warning.
        if (storage.changed) warnings.Add(ModelSketchConstraintMetadata379.Warning);
        Need(Equivalent(before.Display, after.Display, cancel), "MODEL_STATE_UNAVAILABLE", "The profile rebind changed the body display properties.");
        // Model Space may only swap the body's representation.
        Need(after.Inventory.Except(before.Inventory).All(id => id == after.Representation) &&
            before.Inventory.Except(after.Inventory).All(id => id == before.Representation), "MODEL_STATE_UNAVAILABLE",
            "The profile rebind added or removed an unrelated Model Space object.");
        // The view followers are checked against the views captured before the edit.
        ModelViewFollowers.CheckStandalone(after.Body, before.Views, cancel);
        return warnings.ToArray();
    }
}
