/*
 * Deletes a selected extrusion or revolution while keeping its profile and parent sketch. Capture
 * proves the feature is the sole consumer of a profile hosted on the same part body, and stores
 * the profile snapshot, its sorted dependent inventories and the sketch autoerase flag in a
 * Binding. Release uses that Binding to clear the link from feature to profile and the link back,
 * then checks that the profile no longer critically depends on the feature. Expected and
 * ExpectedCritical rewrite design and critical-dependency JSON into the shape expected once the
 * feature is gone. Verify re-reads the profile after the removal and compares it against the
 * captured Binding.
 */
namespace NanoCADBridge;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

/// <summary>One profile whose only confirmed retained consumer is selected.</summary>
internal static class ModelFeatureProfileRetention384 {
    internal const string Warning =
        "NATIVE_PROFILE_RETENTION: This erase first releases the selected extrusion/revolution's exact profile links. Retained profile/sketch/source/control data are verified at native commit; later reuse requires a fresh current profile read. Native auxiliary cleanup, Undo and rollback are not guaranteed.";
    /// <summary>
    /// Plain labels: Describe copies whichever disposition string it is given into its result
    /// unchanged.
    /// </summary>
    internal const string BeforeDisposition = "explicit_profile_and_sketch_retention_after_selected_consumer_release";
    internal const string AfterDisposition = "unused_same_owner_profile_and_sketch_retained;_refresh_before_reuse";

    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that execution continues past this call
    /// only when ok is true.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelFeatureDeletionState378.Need(ok, code, message);
    /// <summary>
    /// Ids are handled as their ToString text, so native ids can be matched against JSON snapshot
    /// values through Same.
    /// </summary>
    private static string Key(Multicad.McObjectId id) => id.ToString();
    /// <summary>
    /// string.Equals treats two nulls as equal and null against any text as different, so an absent
    /// JSON field never matches a real id.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only extrusions and revolutions are recognised; any other feature type, or an id that
    /// resolves to nothing, yields McObjectId.Null, which Capture rejects.
    /// </summary>
    internal static Multicad.McObjectId ProfileId(Multicad.McObjectId feature) => feature.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>()?.ProfileID
        ?? feature.GetObjectOfType<Multicad.Mc3D.RevolveFeature>()?.ProfileID
        ?? Multicad.McObjectId.Null;

    /// <summary>Find all typed profile consumers by native owner/exact profile predicates,
    /// including every section of loft/multisection features without invoking erase.</summary>
    internal static string[] Owners(Multicad.DatabaseServices.McDocument owner, Multicad.McObjectId profile, Action cancel) {
        // Case-insensitive set, so a feature reached through several paths is counted once.
        HashSet<string> consumers = new(StringComparer.OrdinalIgnoreCase);
        // Every inventory item, whether or not it uses the profile, must resolve to its own id in
        // the owner document; a missing or foreign item throws instead of being skipped, so no
        // consumer can be missed silently.
        void Inspect(Multicad.Mc3D.HistoryItem? item, Multicad.McObjectId id, bool uses) {
            cancel();
            Need(item is not null && item.ID == id
                && item.DbEntity.Document is not null && item.DbEntity.Document.ID == owner.ID,
                "PROFILE_DISCOVERY_UNAVAILABLE", "A current typed native profile-consumer inventory item has no exact owner identity.");
            if (uses) consumers.Add(Key(id));
        }
        foreach (Multicad.McObjectId id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.ExtrudeFeature>(owner, cancel)) {
            Multicad.Mc3D.ExtrudeFeature? item = id.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>(); Inspect(item, id, item is not null && item.ProfileID == profile);
        }
        foreach (Multicad.McObjectId id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.RevolveFeature>(owner, cancel)) {
            Multicad.Mc3D.RevolveFeature? item = id.GetObjectOfType<Multicad.Mc3D.RevolveFeature>(); Inspect(item, id, item is not null && item.ProfileID == profile);
        }
        foreach (Multicad.McObjectId id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.ExtrudeAlongPathFeature>(owner, cancel)) {
            Multicad.Mc3D.ExtrudeAlongPathFeature? item = id.GetObjectOfType<Multicad.Mc3D.ExtrudeAlongPathFeature>();
            Inspect(item, id, item is not null && item.ProfileID == profile);
        }
        // A loft counts as a consumer if its own ProfileID or any one of its sections matches; a
        // loft that failed to resolve still reaches Inspect, which throws.
        foreach (Multicad.McObjectId id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.LoftFeature>(owner, cancel)) {
            Multicad.Mc3D.LoftFeature? item = id.GetObjectOfType<Multicad.Mc3D.LoftFeature>();
            bool uses = item is not null && item.ProfileID == profile;
            if (item is not null) for (int n = 0; n < item.SectionsCount; n++) {
                cancel();
                Multicad.Mc3D.SketchProfile section = item.GetSection(n);
                // A null section aborts discovery rather than being treated as "does not use".
                Need(section is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A current loft profile section is unavailable.");
                uses |= section.ID == profile;
            }
            Inspect(item, id, uses);
        }
        // Sorting makes the result comparable as a sequence, as Capture does against the single
        // selected key.
        return consumers.OrderBy(static id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static Binding Capture(ModelFeatureReorderState345.Snapshot part, Multicad.McObjectId feature,
        Multicad.DatabaseServices.McDocument owner, DocumentState state, Transaction tx, Action cancel) {
        Multicad.McObjectId profile = ProfileId(feature);
        Need(!profile.IsNull, "PROFILE_OWNERSHIP_MISMATCH", "The selected typed profile-consuming feature has no current profile.");
        Multicad.Mc3D.SketchProfile current = ModelProfileDiscovery348.Resolve(Key(profile), owner, cancel);
        // Snapshot taken before any link is touched; Verify later derives the expected
        // post-removal state from it.
        ModelProfileLifecycleState340.Snapshot before = ModelProfileLifecycleState340.Capture(current, part.Body, state, tx, cancel);
        // Owners must return exactly the selected feature: an empty result, or any extra
        // extrusion, revolution, path extrusion or loft using this profile, fails.
        Need(current.Dependent3dFeatureID == feature && current.HostSolidID == part.Body.ID && before.Sketch.HostSolidID == part.Body.ID
            && part.Contents.Contains(current.ID) && part.Contents.Contains(before.Sketch.ID)
            && Owners(owner, profile, cancel).SequenceEqual(new[] { Key(feature) }, StringComparer.OrdinalIgnoreCase),
            "PROFILE_OWNERSHIP_MISMATCH", "The selected feature must be the exact sole native consumer of its actual same-part profile and parent sketch.");
        List<Multicad.McObjectId> direct = current.GetDependent();
        List<Multicad.McObjectId> all = current.GetAllDependent(false);
        Need(direct is not null && all is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The selected retained profile needs actual complete current dependent inventories.");
        ModelInventoryBudget.Ids(direct!, cancel); ModelInventoryBudget.Ids(all!, cancel);
        // Both inventories are walked together; an id present in both is checked twice, which only
        // repeats read-only checks.
        foreach (Multicad.McObjectId id in direct!.Concat(all!)) {
            cancel();
            Need(id == part.Body.ID || part.Contents.Contains(id), "DEPENDENCY_OWNERSHIP_MISMATCH", "The retained profile has a foreign or unclassified dependent.");
            // The body itself passes without further checks; every other dependent must be a
            // history item hosted on the same body in the same document.
            if (id != part.Body.ID) {
                Multicad.Mc3D.HistoryItem? other = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
                Need(other is not null && other.ID == id && other.HostSolidID == part.Body.ID
                    && other.DbEntity.Document is not null && other.DbEntity.Document.ID == owner.ID,
                    "DEPENDENCY_OWNERSHIP_MISMATCH", "A retained profile dependent lacks exact same-part native ownership.");
                // Only the selected feature may be a forming feature; for example, a second
                // extrusion depending on this profile fails with OUT_OF_SCOPE.
                Need(id == feature || !ModelFeatureReorderState345.Forming(id), "OUT_OF_SCOPE", "Another forming feature depends on the selected retained profile; this is one leaf consumer release.");
            }
        }
        // Sorted id strings make the stored inventory independent of native ordering, so Verify
        // can compare it with a fresh read.
        var dependents = NanoCAD.Contracts.Wire.Element(new {
            direct = direct!.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            all = all!.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()
        });
        new ModelInventoryBudget(cancel).Add(dependents);
        // The parent sketch's autoerase flag is kept so Verify can confirm the removal did not
        // change it.
        return new Binding(before, dependents, before.Sketch.AutoeraseOfInclObjects);
    }

    internal static NanoCAD.Contracts.ModelFeatureDeletionProfile384 Describe(Binding binding, string disposition) {
        ModelProfileLifecycleState340.Snapshot p = binding.Profile;
        string profile = Key(p.Profile.ID), sketch = Key(p.Sketch.ID);
        // GetProperty throws KeyNotFoundException if the stored snapshot lacks any of these three
        // fields.
        return new(profile, sketch, p.Stored.GetProperty("mc_document_id").GetString(), p.Token,
            p.Stored.GetProperty("profile_host_solid_id").GetString(), p.Stored.GetProperty("sketch_host_solid_id").GetString(),
            p.Sources.Select(static source => source.id).ToArray(), p.ProjectionIds.Select(Key).ToArray(), disposition);
    }

    /// <summary>Native-release the selected exact consumer's forward and backward
    /// profile links only after the explicit retention gate has captured the edge.</summary>
    internal static void Release(Binding binding, Multicad.McObjectId feature, Action cancel) {
        cancel();
        Multicad.Mc3D.SketchProfile profile = binding.Profile.Profile;
        Multicad.McObjectId pid = profile.ID;
        // Both link directions must still match what Capture saw; any change since then stops
        // here, before anything is modified.
        Need(ProfileId(feature) == pid && profile.Dependent3dFeatureID == feature, "PRECONDITION_FAILED", "The selected forward/backward profile links changed before release.");
        // Handles the same two feature types as ProfileId; anything else throws instead of leaving
        // a link in place.
        Multicad.Mc3D.ExtrudeFeature? ex = feature.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>();
        if (ex is not null) {
            // The TryModify result is discarded; whether the setter took effect is checked after
            // both links are cleared.
            _ = ex.TryModify(2);
            ex.ProfileID = Multicad.McObjectId.Null;
        } else {
            Multicad.Mc3D.RevolveFeature rev = feature.GetObjectOfType<Multicad.Mc3D.RevolveFeature>()
                ?? throw new NanoCAD.Contracts.DomainException("PROFILE_OWNERSHIP_MISMATCH", "The selected typed profile consumer disappeared before release.", false, null);
            _ = rev.TryModify(2);
            rev.ProfileID = Multicad.McObjectId.Null;
        }
        // The profile's backward link is cleared only after the feature's forward link.
        _ = profile.TryModify(2);
        profile.Dependent3dFeatureID = Multicad.McObjectId.Null;
        // Also confirms the profile still points at the captured parent sketch after its dependent
        // link was cleared.
        Need(ProfileId(feature).IsNull && profile.Dependent3dFeatureID.IsNull && profile.ParentSketchID == binding.Profile.Sketch.ID,
            "PROFILE_RELEASE_FAILED", "The native setters did not release the exact selected consumer links.");
        List<Multicad.McObjectId> direct = profile.GetCriticalDependsOn();
        List<Multicad.McObjectId> all = profile.GetCriticalAllDependsOn();
        Need(direct is not null && all is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The released profile critical inventories are unavailable; Erase is not called.");
        ModelInventoryBudget.Ids(direct!, cancel); ModelInventoryBudget.Ids(all!, cancel);
        // A remaining direct or transitive critical dependency on the feature means the release
        // did not take, and this throws.
        Need(!direct.Concat(all).Contains(feature), "PROFILE_RELEASE_FAILED", "The retained profile still critically requires the selected feature after link release; Erase is not called.");
    }

    internal static JsonElement Expected(JsonElement design, Binding? binding, Multicad.McObjectId feature, Action cancel) {
        // Without a binding, no profile was retained, so the design is returned unchanged.
        if (binding is null) return design;
        // Edits a parsed copy, leaving the caller's element untouched.
        JsonObject root = JsonNode.Parse(design.GetRawText())!.AsObject();
        string profile = Key(binding.Profile.Profile.ID), selected = Key(feature);
        foreach (JsonNode? p in root["profiles"]!.AsArray()) {
            cancel();
            if (Same(p!["profile_id"]?.GetValue<string>(), profile)) {
                // Each profile entry with the retained id must name the selected feature as its
                // dependent before that field is nulled and the feature is dropped from its
                // dependencies.
                Need(Same(p["dependent_feature_id"]?.GetValue<string>(), selected), "PROFILE_OWNERSHIP_MISMATCH", "The retained profile snapshot does not identify the selected consumer.");
                p["dependent_feature_id"] = null;
                Remove(p["dependencies"] as JsonArray, selected, cancel);
            }
        }
        foreach (JsonNode? n in root["nodes"]!.AsArray()) {
            cancel();
            // Graph nodes for the retained profile lose only the selected feature from their
            // dependency list; every other node stays as is.
            if (Same(n!["mc_id"]?.GetValue<string>(), profile)) Remove(n["dependencies"] as JsonArray, selected, cancel);
        }
        return NanoCAD.Contracts.Wire.Element(root);
    }
    private static void Remove(JsonArray? values, string selected, Action cancel) {
        if (values is null) return;
        // Iterates backwards so RemoveAt does not skip entries: removing S from [A, S, S] deletes
        // index 2, then index 1, leaving [A].
        for (int i = values.Count - 1; i >= 0; i--) {
            cancel();
            if (Same(values[i]?.GetValue<string>(), selected)) values.RemoveAt(i);
        }
    }
    /// <summary>
    /// The selected feature's own observation is dropped entirely. With a binding, the retained
    /// profile's critical and critical_all lists also lose the feature; without one, only the drop
    /// happens.
    /// </summary>
    internal static JsonElement ExpectedCritical(JsonElement observations, Binding? binding, Multicad.McObjectId feature, Action cancel) {
        JsonArray values = JsonNode.Parse(observations.GetRawText())!.AsArray();
        string selected = Key(feature);
        for (int i = values.Count - 1; i >= 0; i--) {
            cancel();
            JsonNode node = values[i]!;
            string? id = node["id"]?.GetValue<string>();
            if (Same(id, selected)) values.RemoveAt(i);
            else if (binding is not null && Same(id, Key(binding.Profile.Profile.ID))) {
                Remove(node["critical"] as JsonArray, selected, cancel);
                Remove(node["critical_all"] as JsonArray, selected, cancel);
            }
        }
        return NanoCAD.Contracts.Wire.Element(values);
    }

    internal static Binding Verify(Binding before, ModelFeatureReorderState345.Snapshot after, Multicad.McObjectId removed,
        DocumentState state, Transaction tx, Action cancel) {
        // The profile is re-resolved in the document that owns the body now, rather than reusing
        // the object captured earlier.
        Multicad.DatabaseServices.McDocument document = ModelProfileDiscovery348.OwnerDocument(after.Body, state);
        Multicad.Mc3D.SketchProfile profile = ModelProfileDiscovery348.Resolve(Key(before.Profile.Profile.ID), document, cancel);
        ModelProfileLifecycleState340.Snapshot after340 = ModelProfileLifecycleState340.Capture(profile, after.Body, state, tx, cancel);
        // The profile must keep its id and parent sketch, have no dependent feature, stay hosted
        // on the body with an unchanged autoerase flag, and have no consumer at all according to
        // Owners.
        Need(profile.ID == before.Profile.Profile.ID && profile.ParentSketchID == before.Profile.Sketch.ID
            && profile.Dependent3dFeatureID.IsNull && profile.HostSolidID == after.Body.ID && after340.Sketch.HostSolidID == after.Body.ID
            && after340.Sketch.AutoeraseOfInclObjects == before.Autoerase && Owners(document, profile.ID, cancel).Length == 0,
            "PROFILE_RETENTION_FAILED", "The released profile/parent was lost, transferred or consumed by another native feature.");
        // The expected stored state is the earlier snapshot with the same two edits Release made:
        // no dependent feature, and the removed id gone from its dependencies.
        var expectedStored = JsonNode.Parse(before.Profile.Stored.GetRawText())!.AsObject();
        expectedStored["dependent_feature_id"] = null;
        Remove(expectedStored["dependencies"] as JsonArray, Key(removed), cancel);
        Need(ModelFeatureReorderState345.Equivalent(NanoCAD.Contracts.Wire.Element(expectedStored), after340.Stored, cancel),
            "PROFILE_RETENTION_FAILED", "The retained unused profile changed its parent, selected contour, support, source, host, name or geometry after the selected consumer release.");
        List<Multicad.McObjectId> direct = profile.GetDependent();
        List<Multicad.McObjectId> all = profile.GetAllDependent(false);
        Need(direct is not null && all is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "Released profile dependent inventories are unavailable.");
        ModelInventoryBudget.Ids(direct!, cancel); ModelInventoryBudget.Ids(all!, cancel);
        // Expected inventories are the captured ones minus the removed feature; any other addition
        // or loss fails the comparison below.
        var expectedDependents = JsonNode.Parse(before.Dependents.GetRawText())!.AsObject();
        foreach (string name in new[] { "direct", "all" }) Remove(expectedDependents[name] as JsonArray, Key(removed), cancel);
        JsonElement actual = NanoCAD.Contracts.Wire.Element(new {
            direct = direct!.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            all = all!.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()
        });
        Need(ModelFeatureReorderState345.Equivalent(NanoCAD.Contracts.Wire.Element(expectedDependents), actual, cancel),
            "PROFILE_RETENTION_FAILED", "Native erase changed another retained profile dependent relationship.");
        // The returned binding carries the post-removal snapshot and the actual inventories, plus
        // the autoerase flag already proven unchanged above.
        return new Binding(after340, actual, before.Autoerase);
    }
    /// <summary>
    /// Profile snapshot, sorted direct and all dependent inventories, and the parent sketch's
    /// autoerase flag, as captured by Capture or Verify.
    /// </summary>
    internal sealed record Binding(ModelProfileLifecycleState340.Snapshot Profile, JsonElement Dependents, bool Autoerase);
}
