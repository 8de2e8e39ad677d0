/*
 * Checks that rebinding a sketch to another WorkPlane (datum) support changed nothing outside that
 * relationship, by turning each part into normalized JSON and requiring the before and after forms
 * to match. RequireConsumerScope runs first and requires every actual dependent of the plane to
 * belong to the selected part. Verify then compares two Snapshot values in stages: part identity
 * and feature order, history contents, affected sets and predecessors, and finally a combined
 * design from Design and InputDesign. In that design, sketch geometry is moved into plane-local
 * coordinates and the rebound support ids become fixed placeholders. SupportAcquisition and
 * DetachedSupport check the newly bound datum and the previous one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mc3 = Multicad.Mc3D;
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class ModelDatumDependents411
{
    /// <summary>
    /// State of one part captured on one side of a support edit; Verify compares two of these.
    /// Affected holds the downstream object ids, Inputs the sketch member snapshots keyed by id,
    /// and MovingSources the part-edge source ids whose geometry may differ between sides.
    /// </summary>
    internal sealed record Snapshot(ModelFeatureReorderState345.Snapshot Part, McObjectId[] Roots, HashSet<string> Affected,
        Dictionary<string, NativeSketchMembers385.Snapshot> Inputs, ModelSketchConstraintMetadata379.Binding[] Storage, HashSet<string> MovingSources);

    /// <summary>
    /// One sketch moved from support Previous to support Current. Verify checks Datum for presence
    /// in the part contents, while the string Current is what gets removed from affected sets,
    /// dependency lists and node lists.
    /// </summary>
    internal sealed record SupportChange(string Sketch, string Previous, string Current, McObjectId Datum);

    /// <summary>
    /// Generic two-field record used only to serialize the design and the ordered sketch inputs
    /// together as one JSON value for comparison.
    /// </summary>
    sealed record Pair<TFirst, TSecond>(TFirst First, TSecond Second);

    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable analysis that code after a call runs
    /// only when ok was true; the failure itself is raised by ModelDatumPlaneState353.Need with the
    /// given code.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelDatumPlaneState353.Need(ok, code, message);
    /// <summary>
    /// Object ids are compared as their string form here, matching the mc_id and id strings stored
    /// in the JSON.
    /// </summary>
    static string Key(McObjectId id) => id.ToString();
    static bool Equal(JsonElement a, JsonElement b, Action cancel) => ModelFeatureReorderState345.Equivalent(a, b, cancel);

    /// <summary>
    /// Refuses the edit unless every actual dependent of the plane, other than the body itself and
    /// objects owned by the body's view followers, is a healthy history item of this body in this
    /// document, or a witnessed sketch helper of one of the selected features.
    /// </summary>
    internal static void RequireConsumerScope(Mc3.WorkPlane plane, Mc3.Mc3dSolid body, McDocument owner, Action cancel)
    {
        var selectedFeatures = ModelInventoryBudget.History(body, cancel).ToHashSet();
        var selected = ModelViewFollowers.Resolve(body, [.. selectedFeatures], cancel, true);
        // A null inventory fails at once, so no plane is ever treated as unshared just because its
        // consumers could not be read.
        var dependents = plane.GetAllDependent(false);
        Need(dependents is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "Actual WorkPlane consumers are unavailable; no unshared-plane claim is made.");
        ModelInventoryBudget.Ids(dependents!, cancel);
        NativePathSources.Inspection? foreignSources = null;
        foreach (var id in dependents!)
        {
            // The body and view-follower-owned objects are expected consumers and skip every check
            // below.
            cancel(); if (id == body.ID || ModelViewFollowers.OwnsDependent(selected, id)) continue;
            var history = id.GetObjectOfType<Mc3.HistoryItem>();
            if (history is not null)
            {
                // A history item passes if it has no host solid, or if it is hosted by this body
                // and is one of the selected features; it must also resolve to itself and live in
                // the owning document.
                Need(history.ID == id && history.DbEntity.Document?.ID == owner.ID
                    && (history.HostSolidID.IsNull || (history.HostSolidID == body.ID && selectedFeatures.Contains(id))),
                    "DEPENDENCY_OWNERSHIP_MISMATCH", "The selected WorkPlane also serves another native part/document; its shared foreign consumers are not changed.");
                // Status is compared by name: only "Ok" or a suppression accepted by
                // HealthySuppressed passes, and an item beyond End Of Part fails even when
                // healthy.
                Need((history.Status.ToString() == "Ok" || ProjectedHistorySources.HealthySuppressed(history))
                    && !history.IsBeyondEndOfPart,
                    "MODEL_STATE_UNAVAILABLE", "An actual WorkPlane consumer is unhealthy or beyond End Of Part.");
            }
            else
            {
                // The source inspection is built lazily, at most once per call, and only when a
                // non-history dependent appears.
                foreignSources ??= NativePathSources.Inspect([.. selectedFeatures], cancel);
                var bound = foreignSources.Details.TryGetValue(Key(id), out var stored);
                Need(selectedFeatures.Contains(id) && bound, "DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An actual WorkPlane dependent lacks a verified selected-part native binding.");
                var wire = Wire.Element(stored!);
                // Of the non-history dependents, only those whose stored binding kind is one of
                // these three sketch helper kinds are accepted.
                Need(wire.TryGetProperty("kind", out var kind) && kind.GetString() is "native_sketch_input_source"
                    or "native_sketch_relation_source" or "native_sketch_construction_point", "DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An actual WorkPlane dependent is not a witnessed selected-part sketch helper.");
            }
        }
    }

    /// <summary>
    /// Rewrites every 3-number vector under the keys start, end, center, point, normal or
    /// reference_direction into frame coordinates, as dot products with XAxis, YAxis and the frame
    /// normal. Only the four point keys are shifted by the origin first. For example, with origin
    /// (10,0,0) and axes X=(1,0,0), Y=(0,1,0), normal (0,0,1), start [12,3,5] becomes [2,3,5],
    /// while normal [0,0,1] stays [0,0,1]. All other values are walked recursively and left as they
    /// are.
    /// </summary>
    internal static JsonElement Local(JsonElement geometry, SketchPlaneSpec frame, Action cancel)
    {
        // The input is re-parsed into a mutable tree, so the caller's JsonElement is never
        // changed.
        var node = JsonNode.Parse(geometry.GetRawText())!;
        var n = DrawingWorkplane.Normal(frame);
        void Visit(JsonNode? node)
        {
            cancel();
            if (node is JsonArray array) { foreach (var child in array) Visit(child); return; }
            if (node is not JsonObject obj) return;
            // ToArray snapshots the properties first, because the loop assigns back into obj while
            // it walks them.
            foreach (var pair in obj.ToArray())
            {
                // A matching key whose value is not a 3-element array is not converted and is
                // recursed into like any other value.
                if (pair.Value is JsonArray a && a.Count == 3 && pair.Key is "start" or "end" or "center" or "point" or "normal" or "reference_direction")
                {
                    var p = a.Select(x => x!.GetValue<double>()).ToArray();
                    // Any NaN or infinite coordinate fails the whole conversion instead of
                    // yielding a partly converted result.
                    Need(p.All(double.IsFinite), "INVALID_GEOMETRY", "A moved native input has nonfinite geometry.");
                    bool absolute = pair.Key is "start" or "end" or "center" or "point";
                    var rel = new Point3((absolute ? p[0] - frame.Origin.X : p[0]), (absolute ? p[1] - frame.Origin.Y : p[1]), (absolute ? p[2] - frame.Origin.Z : p[2]));
                    obj[pair.Key] = JsonSerializer.SerializeToNode(new[] { DrawingWorkplane.Dot(rel, frame.XAxis), DrawingWorkplane.Dot(rel, frame.YAxis), DrawingWorkplane.Dot(rel, n) }, Wire.Json);
                    continue;
                }
                Visit(pair.Value);
            }
        }
        Visit(node);
        return Wire.Element(node);
    }

    /// <summary>
    /// Builds a plane-independent form of one stored sketch input so the two sides can be compared.
    /// The plane is cleared, owned member geometry and all construction geometry are made local to
    /// the snapshot's plane, and reference-only members pass through NativeSketchGeometry385.Motion
    /// with their normal cleared. Members that are neither owned nor reference-only keep their
    /// stored geometry.
    /// </summary>
    static JsonElement InputDesign(NativeSketchMembers385.Snapshot value, Action cancel)
    {
        var root = JsonNode.Parse(value.Stored.GetRawText())!.AsObject();
        root["plane"] = null;
        foreach (var raw in root["members"]!.AsArray())
        {
            cancel();
            var id = raw!["member_id"]!.GetValue<string>();
            // Single requires exactly one snapshot member whose id string equals the stored
            // member_id; a missing or repeated member stops the comparison.
            var member = value.Members.Single(m => Key(m.Id) == id);
            if (member.Owned) raw["geometry"] = JsonNode.Parse(Local(member.Geometry, value.Plane, cancel).GetRawText());
            else if (member.ReferenceOnly)
            {
                var g = JsonNode.Parse(member.Geometry.GetRawText())!;
                NativeSketchGeometry385.Motion(g, cancel);
                if (g is JsonObject go && go.ContainsKey("normal")) go["normal"] = null;
                raw["geometry"] = g;
            }
        }
        foreach (var raw in root["construction"]!.AsArray())
            raw!["geometry"] = JsonNode.Parse(Local(Wire.Element(raw["geometry"]!), value.Plane, cancel).GetRawText());
        return Wire.Element(root);
    }

    /// <summary>
    /// When a support change is given, replaces every mention of the rebound sketch's old and new
    /// support with fixed placeholders, so the two sides compare equal despite the rebinding. This
    /// covers the sketch, its retained data, its profiles, projections hosted on it, the related
    /// graph nodes and native_source_ids. With no change it returns without touching root.
    /// </summary>
    static void SourceBindings(JsonObject root, Snapshot value, SupportChange? change, Action cancel)
    {
        if (change is null) return;
        // Dependencies are restored from the preserved part JSON keyed by mc_id ignoring case, so
        // the placeholder pass starts from the stored lists rather than whatever Design produced.
        var raw = value.Part.Preserved.GetProperty("nodes").EnumerateArray().ToDictionary(node => node.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        void Controls(JsonNode? node)
        {
            if (node is not JsonArray array) return;
            foreach (var item in array)
            {
                cancel();
                // Only projection bindings hosted on the changed sketch get the placeholder;
                // bindings hosted on other sketches keep their planar object id.
                if (item?["host_sketch_id"]?.GetValue<string>() == change.Sketch)
                    item["planar_object_id"] = "$SELECTED_SUPPORT";
            }
        }
        void Dependencies(JsonObject node)
        {
            var id = node["mc_id"]!.GetValue<string>();
            node["dependencies"] = JsonNode.Parse(raw[id].GetProperty("dependencies").GetRawText());
            ReplaceDependency(node, "dependencies", change);
            // stable_dependencies is overwritten with a copy of the filtered dependencies, so both
            // lists match on both sides.
            node["stable_dependencies"] = JsonNode.Parse(node["dependencies"]!.ToJsonString());
        }
        foreach (var sketch in root["sketches"]!.AsArray())
        {
            if (sketch!["id"]!.GetValue<string>() != change.Sketch) continue;
            sketch["support"] = "$SELECTED_SUPPORT";
            if (sketch["retained"] is JsonObject retained)
            {
                retained["support_id"] = "$SELECTED_SUPPORT"; Controls(retained["projection_bindings"]);
                // The retained dependency list also drops the sketch's recorded predecessor, since
                // inserting a datum can change that predecessor.
                ReplaceDependency(retained, "dependencies", change, value.Part.Previous[change.Sketch]);
            }
        }
        foreach (var profile in root["profiles"]!.AsArray())
            if (profile!["parent_sketch_id"]!.GetValue<string>() == change.Sketch)
            {
                profile["support_id"] = "$SELECTED_SUPPORT"; Controls(profile["projection_bindings"]);
                ReplaceDependency(profile.AsObject(), "sketch_dependencies", change, value.Part.Previous[change.Sketch]);
            }
        foreach (var item in root["nodes"]!.AsArray())
        {
            cancel();
            if (item?["mc_id"]?.GetValue<string>() == change.Sketch)
            {
                Dependencies(item.AsObject());
                if (item["parameters"] is JsonObject parameters)
                {
                    parameters["support_id"] = "$SELECTED_SUPPORT";
                    parameters["support_definition"] = "$SELECTED_SUPPORT_DEFINITION";
                    parameters["support_parameter_id"] = "$SELECTED_SUPPORT_DRIVER";
                }
            }
            if (item?["parameters"] is JsonObject p && p["kind"]?.GetValue<string>() == "projection" && p["host_sketch_id"]?.GetValue<string>() == change.Sketch)
            { p["planar_object_id"] = "$SELECTED_SUPPORT"; Dependencies(item.AsObject()); }
            // Profile nodes of the sketch only get their support replaced; their dependencies are
            // not reset.
            if (item?["parameters"] is JsonObject q && q["kind"]?.GetValue<string>() == "profile" && q["parent_sketch_id"]?.GetValue<string>() == change.Sketch)
                q["support_id"] = "$SELECTED_SUPPORT";
        }
        if (root["native_source_ids"] is JsonArray source)
            root["native_source_ids"] = JsonSerializer.SerializeToNode(source.Select(s => s!.GetValue<string>()).Where(s => s != change.Previous && s != change.Current).ToArray(), Wire.Json);
    }

    /// <summary>
    /// Replaces an array of id strings with the same ids minus Previous, Current and the optional
    /// predecessor, without duplicates, sorted ignoring case. For example, ["B","a","Prev","A"]
    /// with Previous "Prev" becomes ["a","B"]. If the property is missing or is not an array, the
    /// node is left unchanged.
    /// </summary>
    static void ReplaceDependency(JsonObject node, string property, SupportChange change, string? predecessor = null)
    {
        if (node[property] is not JsonArray array) return;
        node[property] = JsonSerializer.SerializeToNode(array.Select(x => x!.GetValue<string>())
            .Where(x => x != change.Previous && x != change.Current && x != predecessor).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(), Wire.Json);
    }

    /// <summary>
    /// Builds the comparable design of one snapshot. It starts from ProtectPartDerived over the
    /// preserved part and restores the stored source geometry of part-edge bindings whose source is
    /// not moving. Observations of affected profiles are reduced to ConstraintPoints, support ids
    /// become placeholders, and, when a datum was added, the new datum's node and construction
    /// entries are removed so the extra object does not count as a difference.
    /// </summary>
    static JsonElement Design(Snapshot value, IReadOnlySet<string> affected, SupportChange? change, bool datumAdded, Action cancel)
    {
        void Align(JsonNode? target, JsonElement actual)
        {
            if (target is not JsonArray array) return;
            var rows = actual.EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
            foreach (var item in array)
            {
                cancel();
                var row = rows[item!["id"]!.GetValue<string>()];
                // Stationary part-edge sources take their geometry from the preserved JSON, so a
                // change to them is still seen in the comparison. Sources in MovingSources keep
                // what ProtectPartDerived produced.
                if (row.GetProperty("source_kind").GetString() == "native_part_edge"
                    && !value.MovingSources.Contains(row.GetProperty("source_object_id").GetString()!))
                    item["source_geometry"] = JsonNode.Parse(row.GetProperty("source_geometry").GetRawText());
            }
        }
        var root = ModelDependencyGraph410.ProtectPartDerived(value.Part.Preserved, affected, new HashSet<string>(), cancel).Deserialize<JsonObject>()!;
        var raw = value.Part.Preserved.GetProperty("sketches").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (var sketch in root["sketches"]!.AsArray())
            if (sketch!["retained"] is JsonObject retained)
                Align(retained["projection_bindings"], raw[sketch["id"]!.GetValue<string>()].GetProperty("retained").GetProperty("projection_bindings"));
        var rawProfiles = value.Part.Preserved.GetProperty("profiles").EnumerateArray().ToDictionary(row => row.GetProperty("profile_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        foreach (var profile in root["profiles"]!.AsArray())
        {
            Align(profile!["projection_bindings"], rawProfiles[profile["profile_id"]!.GetValue<string>()].GetProperty("projection_bindings"));
            // Only profiles whose parent sketch is affected have their constraint observation
            // reduced; other profiles are compared in full.
            if (affected.Contains(profile["parent_sketch_id"]!.GetValue<string>()) && profile["constraint_observation"] is { } observed)
                profile["constraint_observation"] = JsonNode.Parse(ModelDependencyGraph410.ConstraintPoints(Wire.Element(observed), cancel).GetRawText());
        }
        SourceBindings(root, value, change, cancel);
        if (change is not null && datumAdded)
            foreach (var property in new[] { "nodes", "construction" })
            if (root[property] is JsonArray nodes)
                for (int i = nodes.Count - 1; i >= 0; i--)
                    if (nodes[i]?[property == "nodes" ? "mc_id" : "id"]?.GetValue<string>() == change.Current) nodes.RemoveAt(i);
        return Wire.Element(root);
    }

    /// <summary>
    /// Adjusts the before-read of the selected datum so it can be compared with the after-read once
    /// binding gives it a host. When it had no host before and now has this body, the host, order
    /// predecessor and dependencies are copied from the after side. The only new dependency allowed
    /// is that predecessor: [A] becoming [A,P] with native_order_before_id P passes, but [A,Q]
    /// fails. In every other case the host must be unchanged, including when both are null.
    /// </summary>
    internal static JsonElement SupportAcquisition(JsonElement before, JsonElement after, string body, string newSketch, Action cancel)
    {
        var left = JsonNode.Parse(before.GetRawText())!.AsObject();
        var right = JsonNode.Parse(after.GetRawText())!.AsObject();
        var body0 = left["host_solid_id"]?.GetValue<string>();
        var body1 = right["host_solid_id"]?.GetValue<string>();
        if (body0 is null && body1 == body)
        {
            left["host_solid_id"] = body;
            var previous = right["native_order_before_id"]?.GetValue<string>();
            left["native_order_before_id"] = previous;
            if (left["dependencies"] is JsonArray leftSources && right["dependencies"] is JsonArray rightSources)
            {
                var old = leftSources.Select(v => v!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var next = rightSources.Select(v => v!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Need(old.IsSubsetOf(next) && next.Except(old, StringComparer.OrdinalIgnoreCase).All(id => id == previous),
                    "DATUM_DEPENDENCY_CHANGED", "Native support acquisition changed a non-order source dependency.");
                left["dependencies"] = JsonNode.Parse(rightSources.ToJsonString());
            }
        }
        else Need(body0 == body1, "DATUM_HOST_MISMATCH", "The selected reusable WorkPlane acquired another part's host.");
        cancel();
        return Wire.Element(left);
    }

    /// <summary>
    /// Returns the profile id that a feature consumes from the given sketch. This requires the
    /// feature to be an extrusion, revolution, sweep or loft in the part's feature list, and the
    /// profile row to name this sketch, this body as both hosts, and the variables owner as its
    /// document. It also requires the feature's dependencies to list the profile. Any failed
    /// condition returns null.
    /// </summary>
    static string? SelectedProfile(Snapshot value, string feature, string sketch, Action cancel)
    {
        if (!value.Part.Features.Contains(feature, StringComparer.OrdinalIgnoreCase)) return null;
        // Single requires exactly one preserved node with this mc_id; the comparison here is
        // case-sensitive, unlike the Features check above.
        var node = value.Part.Preserved.GetProperty("nodes").EnumerateArray().Single(row => row.GetProperty("mc_id").GetString() == feature);
        if (!node.TryGetProperty("parameters", out var parameters) || parameters.ValueKind is not JsonValueKind.Object
            || !parameters.TryGetProperty("kind", out var kind) || kind.GetString() is not ("extrusion" or "revolution" or "sweep" or "loft")
            || !parameters.TryGetProperty("profile_id", out var idElement) || idElement.ValueKind is not JsonValueKind.String) return null;
        var profile = idElement.GetString()!;
        var body = Key(value.Part.Body.ID);
        foreach (var row in value.Part.Preserved.GetProperty("profiles").EnumerateArray())
        {
            cancel();
            if (row.GetProperty("profile_id").GetString() != profile) continue;
            if (row.GetProperty("parent_sketch_id").GetString() != sketch || row.GetProperty("profile_host_solid_id").GetString() != body
                || row.GetProperty("sketch_host_solid_id").GetString() != body) return null;
            if (row.GetProperty("mc_document_id").GetString() != value.Part.Preserved.GetProperty("variables_owner").GetString()) return null;
            return node.GetProperty("dependencies").EnumerateArray().Any(id => id.GetString() == profile) ? profile : null;
        }
        return null;
    }
    /// <summary>
    /// Accepts one before-side predecessor link (feature to predecessor) if the after side keeps
    /// it. With an added datum, two more cases pass. In the first, the selected sketch now follows
    /// the new datum, which itself follows the sketch's old predecessor. In the second, a feature
    /// that followed the sketch now has the sketch's old predecessor, the sketch keeps that
    /// predecessor, and the feature consumes the same selected profile before and after.
    /// </summary>
    static bool RetainedPredecessor(Snapshot before, Snapshot after, KeyValuePair<string, string> link, SupportChange? support, bool added, Action cancel)
    {
        cancel();
        if (!after.Part.Previous.TryGetValue(link.Key, out var actual)) return false;
        if (link.Value == actual) return true;
        // Without an added datum, any predecessor change is rejected.
        if (!added || support is null) return false;
        if (link.Key == support.Sketch && actual == support.Current
            && after.Part.Previous.TryGetValue(support.Current, out var datumPredecessor) && datumPredecessor == link.Value)
            return true;
        return link.Value == support.Sketch && before.Part.Previous.TryGetValue(support.Sketch, out var old) && old is not null
            && actual == old && after.Part.Previous.TryGetValue(support.Sketch, out var next) && next == old
            && before.Part.Features.Contains(old, StringComparer.OrdinalIgnoreCase)
            && SelectedProfile(before, link.Key, support.Sketch, cancel) is { } profile
            && profile == SelectedProfile(after, link.Key, support.Sketch, cancel);
    }

    /// <summary>
    /// Runs the checks in order, from identity and history-order checks to the design and
    /// constraint comparisons, and stops at the first failure. It returns an empty array when
    /// constraint storage is unchanged, or a single warning when storage observations changed but
    /// everything else still matched.
    /// </summary>
    internal static string[] Verify(Snapshot before, Snapshot after, Action cancel, SupportChange? support = null)
    {
        Need(before.Part.Body.ID == after.Part.Body.ID && before.Part.NativeDocument == after.Part.NativeDocument
            && before.Part.Features.SequenceEqual(after.Part.Features)
            && before.Part.Preserved.GetProperty("last").GetRawText() == after.Part.Preserved.GetProperty("last").GetRawText(),
            "MODEL_ORDER_MISMATCH", "Native datum revision changed the selected part, feature order or terminal.");
        // A datum counts as added only if it is absent before and present after; it is then the
        // one content id allowed to be new.
        var added = support is not null && !before.Part.Contents.Contains(support.Datum) && after.Part.Contents.Contains(support.Datum);
        var changed = added ? [support!.Datum] : Array.Empty<McObjectId>();
        Need(before.Part.Contents.ToHashSet().SetEquals(after.Part.Contents.Except(changed)),
            "MODEL_ORDER_MISMATCH", "Native support edit changed unrelated history identities.");
        var expectedAffected = new HashSet<string>(after.Affected, StringComparer.OrdinalIgnoreCase);
        // The new datum is taken out of the after-side affected set, so it is not counted as a new
        // dependent.
        if (added) expectedAffected.Remove(support!.Current);
        Need(before.Affected.SetEquals(expectedAffected), "MODEL_DEPENDENCY_CHANGED", "The actual native downstream graph changed outside the selected support relationship.");
        Need(before.Part.Previous.All(pair => RetainedPredecessor(before, after, pair, support, added, cancel)),
            "MODEL_ORDER_MISMATCH", "Native support edit changed a retained predecessor outside its exact acquired datum or selected-sketch profile-consumer transition.");
        Need(before.Inputs.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Inputs.Keys),
            "SKETCH_BINDING_UNAVAILABLE", "A retained affected native sketch/input inventory disappeared.");
        // Both sides are built with before.Affected, so each is scoped the same way. Inputs are
        // sorted by key so dictionary order cannot produce a difference.
        JsonElement Combined(Snapshot snapshot) => Wire.Element(new Pair<JsonElement, Pair<string, JsonElement>[]>(
            Design(snapshot, before.Affected, support, added, cancel),
            snapshot.Inputs.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new Pair<string, JsonElement>(pair.Key, InputDesign(pair.Value, cancel))).ToArray()));
        var beforeConstraint = Combined(before);
        var afterConstraint = Combined(after);
        var constraint = ModelSketchConstraintMetadata379.Compare(
            beforeConstraint, afterConstraint, before.Part.BodyMetadata, after.Part.BodyMetadata,
            before.Storage, after.Storage, cancel);
        // Compare must report the design as retained, and its returned design and body metadata
        // must still equal the before side.
        Need(constraint.retained && Equal(beforeConstraint, constraint.design, cancel)
            && Equal(before.Part.BodyMetadata, constraint.body, cancel),
            "MODEL_DEPENDENCY_CHANGED", "Native support edit changed retained design, source geometry, variable expressions, foreign links or readable metadata outside its scoped derived geometry.");
        Need(before.Part.Properties.GetRawText() == after.Part.Properties.GetRawText(), "MODEL_STATE_UNAVAILABLE", "Native support edit changed retained part appearance.");
        Need(before.Part.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Part.Constraints.Keys), "CONSTRAINTS_UNAVAILABLE", "A retained sketch constraint observation disappeared.");
        foreach (var pair in before.Part.Constraints)
        {
            var a = pair.Value;
            var b = after.Part.Constraints[pair.Key];
            // Affected sketches are compared only by ConstraintPoints, since their geometry is
            // expected to move; unaffected sketches are compared in full.
            if (before.Affected.Contains(pair.Key))
            {
                a = ModelDependencyGraph410.ConstraintPoints(a, cancel);
                b = ModelDependencyGraph410.ConstraintPoints(b, cancel);
            }
            Need(ModelSketchConstraintObservation353.Equivalent(a, b, cancel), "CONSTRAINT_BASELINE_CHANGED", "A retained native relation, selector, driver or constraint scope changed during its support revision.");
        }
        // View followers of the body must still match the before-side views.
        ModelViewFollowers.Verify(after.Part.Body, before.Part.Views, cancel, true);
        if (!constraint.changed) return [];
        return ["NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed."];
    }

    /// <summary>
    /// Checks the WorkPlane a sketch was detached from. Its identity, document, host, order
    /// predecessor and definition must be unchanged. Its direct consumers must lose only that
    /// sketch, its downstream consumers may only shrink by affected ids, and any readable
    /// representation it had must be kept.
    /// </summary>
    internal static void DetachedSupport(ModelDatumPlaneState353.Snapshot before, ModelDatumPlaneState353.Snapshot after,
        string sketch, IReadOnlySet<string> affected, Action cancel)
    {
        var oldDesign = JsonNode.Parse(before.Design.GetRawText())!.AsObject();
        var newDesign = JsonNode.Parse(after.Design.GetRawText())!.AsObject();
        if (oldDesign["driver"] is JsonObject oldDriver && newDesign["driver"] is JsonObject newDriver
            && oldDriver["downstream_objects"] is JsonArray oldConsumers
            && newDriver["downstream_objects"] is JsonArray newConsumers)
        {
            var oldIds = oldConsumers.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newIds = newConsumers.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The driver's downstream list may only lose affected ids; the lists are then removed
            // from both copies so they do not break the equality check below.
            Need(newIds.IsSubsetOf(oldIds) && oldIds.Except(newIds, StringComparer.OrdinalIgnoreCase).All(affected.Contains),
                "SUPPORT_DEPENDENCY_CHANGED", "Rebinding a sketch changed an unrelated previous-datum driver consumer.");
            oldDriver.Remove("downstream_objects");
            newDriver.Remove("downstream_objects");
        }
        Need(before.Read.plane_id == after.Read.plane_id && before.Read.mc_document_id == after.Read.mc_document_id
            && before.Read.host_solid_id == after.Read.host_solid_id && before.Read.native_order_before_id == after.Read.native_order_before_id
            && Equal(Wire.Element(oldDesign), Wire.Element(newDesign), cancel),
            "SUPPORT_DEFINITION_CHANGED", "Rebinding the sketch changed its previous WorkPlane's identity, host, physical definition, driver or metadata.");
        // For example, before [S,T] with sketch S must equal after [T]; only the before side is
        // matched ignoring case.
        Need(before.Read.direct_consumer_ids.Where(id => id != sketch).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Read.direct_consumer_ids),
            "SUPPORT_DEPENDENCY_CHANGED", "Rebinding a sketch changed another direct consumer of its previous WorkPlane.");
        var oldDownstream = before.Read.downstream_consumer_ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var newDownstream = after.Read.downstream_consumer_ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(newDownstream.IsSubsetOf(oldDownstream) && oldDownstream.Except(newDownstream, StringComparer.OrdinalIgnoreCase).All(affected.Contains),
            "SUPPORT_DEPENDENCY_CHANGED", "Rebinding a sketch changed unscoped downstream consumers of its previous WorkPlane.");
        // The representation is checked only if the before side had one; if it did, the after side
        // must have an equal one.
        if (before.Read.representation is { } oldData) Need(after.Read.representation is { } newData && Equal(oldData, newData, cancel),
            "DATUM_METADATA_CHANGED", "Rebinding a sketch changed its previous WorkPlane's readable representation metadata.");
    }
}
