/*
 * Works out which native history items a parameter edit can reach, and builds JSON projections of
 * history snapshots so that before-and-after snapshots can be compared. OwnedClosure walks native
 * downstream dependents from the edited roots and rejects any dependent that is not owned by the
 * same body or by a declared view follower. Nodes adds stable_dependencies to each snapshot node,
 * and Closure expands a root set to a fixed point over both dependency lists, so Nodes must run
 * first. ProtectedNodes masks fields that are expected to move, and Verify compares the masked
 * snapshots. ProtectPartDerived and ConstraintPoints apply similar masking to sketches, profiles
 * and constraint operands.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

/// <summary>Native history dependency closure and protected-field projection for parameter rebuilds.</summary>
internal static class ModelDependencyGraph410
{
    /// <summary>
    /// Returns the id strings of every distinct root plus each transitive native dependent that
    /// lies inside this body's history. Any ownership, health or inventory failure throws a
    /// DomainException instead of returning a partial set.
    /// </summary>
    internal static HashSet<string> OwnedClosure(Mc3dSolid body, IEnumerable<McObjectId> roots, Action cancel,
        ModelViewFollowers.Snapshot? observers = null)
    {
        // Membership set for the body's history; it decides whether a root or dependent is
        // in-part.
        HashSet<McObjectId> history = ModelInventoryBudget.History(body, cancel).ToHashSet();
        var closure = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Inspected lazily, at most once per call, and only when an in-history dependent is not a
        // HistoryItem.
        NativePathSources.Inspection? sources = null;
        foreach (McObjectId root in roots.Distinct())
        {
            cancel();
            HistoryItem? item = root.GetObjectOfType<HistoryItem>();
            // A root must be in this body's history and resolve to a HistoryItem whose own ID and
            // host solid match exactly.
            if (!history.Contains(root) || item == null || item.ID != root || item.HostSolidID != body.ID)
                throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An edited native graph root lacks exact ownership in this part.", false, null);
            // A null list means the inventory could not be read; an empty list simply adds the
            // root alone.
            List<McObjectId>? dependents = item.GetAllDependent(false);
            if (dependents == null)
                throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
                    "Native transitive downstream inventory is unavailable.", false, null);
            ModelInventoryBudget.Ids(dependents, cancel);
            closure.Add(root.ToString());
            foreach (McObjectId dependent in dependents)
            {
                cancel();
                // Dependents outside the history are accepted only when the observer snapshot owns
                // them, and even then they are skipped rather than added to the closure.
                if (!history.Contains(dependent))
                {
                    if (observers == null || !ModelViewFollowers.OwnsDependent(observers, dependent))
                        throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                            "A native downstream consumer is outside this part and its declared view followers.", false, null);
                    continue;
                }
                HistoryItem? consumer = dependent.GetObjectOfType<HistoryItem>();
                if (consumer == null)
                {
                    // An in-history dependent that is not a HistoryItem is treated as a sketch
                    // helper and must have a recorded sketch binding.
                    sources ??= NativePathSources.Inspect(history, cancel, null);
                    if (!sources.Details.TryGetValue(dependent.ToString(), out object? detail))
                        throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                            "A native downstream helper lacks a witnessed current sketch binding.", false, null);
                    JsonElement binding = Wire.Element(detail);
                    // The binding must name one of the three internal sketch source kinds and
                    // carry a sketch_id.
                    if (!binding.TryGetProperty("kind", out JsonElement kind)
                        || kind.GetString() is not ("native_sketch_input_source" or "native_sketch_relation_source"
                            or "native_sketch_construction_point")
                        || !binding.TryGetProperty("sketch_id", out JsonElement selected))
                        throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                            "A native downstream source is not an actual internal sketch member, relation or construction point.", false, null);
                    // SingleOrDefault throws if two history ids match case-insensitively; when
                    // none match, the default id is caught by the IsNull check below.
                    McObjectId sketchId = history.SingleOrDefault(candidate =>
                        candidate.ToString().Equals(selected.GetString(), StringComparison.OrdinalIgnoreCase));
                    PlanarSketch? sketch = sketchId.IsNull ? null : sketchId.GetObjectOfType<PlanarSketch>();
                    // Because && binds tighter than ||, the status clause fails only when the
                    // status is not "Ok" and the sketch is also not a healthy suppression.
                    if (sketch == null || sketch.ID != sketchId || sketch.HostSolidID != body.ID
                        || sketch.DbEntity.Document?.ID != body.DbEntity.Document.ID
                        || sketch.Status.ToString() != "Ok" && !ProjectedHistorySources.HealthySuppressed(sketch))
                        throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                            "A native downstream helper's actual healthy sketch belongs to another part/document.", false, null);
                    closure.Add(dependent.ToString());
                }
                else
                {
                    // Same exact-ID, same-host and healthy-status test as for sketches, applied to
                    // history consumers.
                    if (consumer.ID != dependent || consumer.HostSolidID != body.ID
                        || consumer.Status.ToString() != "Ok" && !ProjectedHistorySources.HealthySuppressed(consumer))
                        throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                            "A native downstream consumer lacks exact healthy same-part ownership.", false, null);
                    closure.Add(dependent.ToString());
                }
            }
        }
        return closure;
    }

    /// <summary>
    /// Returns a copy of the node array in which each node gains stable_dependencies. Each mc_id
    /// must appear in contents, and duplicate ids in contents, compared case-insensitively, make
    /// ToDictionary throw.
    /// </summary>
    internal static JsonElement Nodes(JsonElement nodes, McObjectId[] contents, Action? cancel = null)
    {
        Dictionary<string, McObjectId> byId = contents.ToDictionary(id => id.ToString(), StringComparer.OrdinalIgnoreCase);
        JsonArray array = JsonNode.Parse(nodes.GetRawText())!.AsArray();
        foreach (JsonNode? node in array)
        {
            cancel?.Invoke();
            string id = node!["mc_id"]!.GetValue<string>();
            if (!byId.TryGetValue(id, out McObjectId native))
                throw new DomainException("HISTORY_UNAVAILABLE", "A history node lacks its actual native identity.", false, null);
            HistoryItem? item = native.GetObjectOfType<HistoryItem>();
            if (item == null)
            {
                // Re-parsed because a JsonNode already attached to one parent cannot be attached
                // to another.
                node["stable_dependencies"] = JsonNode.Parse(node["dependencies"]!.ToJsonString());
            }
            else
            {
                // A null list means the native source inventory is unavailable, so this throws
                // instead of leaving the node without stable_dependencies.
                List<McObjectId>? sources = item.GetDependsOn(true, false);
                if (sources == null)
                    throw new DomainException("HISTORY_UNAVAILABLE",
                        "Native source-object dependency inventory is unavailable.", false, null);
                ModelInventoryBudget.Ids(sources, cancel);
                // Deduplicated and sorted so the list is deterministic; for example ["B","a","b"]
                // keeps "B" and "a", which then sort as ["a","B"].
                node["stable_dependencies"] = JsonSerializer.SerializeToNode(sources
                    .Select(x => x.ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray(), Wire.Json);
            }
        }
        return Wire.Element(array);
    }

    /// <summary>
    /// Grows the root set until no node gains membership. For example, with roots {A}, where B
    /// lists A and C lists B, one pass may add B and C, and a final pass adds nothing and stops.
    /// Every node must carry stable_dependencies.
    /// </summary>
    internal static HashSet<string> Closure(JsonElement snapshot, IEnumerable<string> roots, Action? cancel = null)
    {
        JsonElement[] nodes = snapshot.GetProperty("nodes").EnumerateArray().ToArray();
        HashSet<string> observed = nodes.Select(n => n.GetProperty("mc_id").GetString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> affected = roots.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every root must be an observed node; otherwise the call fails with OUT_OF_SCOPE.
        if (!affected.IsSubsetOf(observed))
            throw new DomainException("OUT_OF_SCOPE",
                "An affected parameter consumer is outside the observed native history.", false, null);
        bool changed;
        do
        {
            changed = false;
            foreach (JsonElement node in nodes)
            {
                cancel?.Invoke();
                string id = node.GetProperty("mc_id").GetString()!;
                // A node joins when any entry in either dependency list is already affected; the
                // flag stays true if any Add succeeds in the pass.
                if (!affected.Contains(id)
                    && node.GetProperty("dependencies").EnumerateArray()
                        .Concat(node.GetProperty("stable_dependencies").EnumerateArray())
                        .Any(d => affected.Contains(d.GetString()!)))
                    changed |= affected.Add(id);
            }
        } while (changed);
        return affected;
    }

    /// <summary>
    /// Returns a copy of the snapshot's nodes with rebuild-volatile fields nulled or removed.
    /// Affected nodes lose kind-specific derived fields, and every node with edited variables loses
    /// their observed values.
    /// </summary>
    internal static JsonElement ProtectedNodes(JsonElement snapshot, IReadOnlySet<string> affected,
        IEnumerable<ModelFeatureVariable>? edited = null, IReadOnlySet<string>? replaceTargetParameters = null,
        Action? cancel = null, bool sketchMotion = false)
    {
        // Groups edited variables by feature id so each node can find its controls in one lookup.
        Dictionary<string, ModelFeatureVariable[]> controls = (edited ?? Array.Empty<ModelFeatureVariable>())
            .GroupBy(x => x.ID.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        JsonArray nodes = JsonNode.Parse(snapshot.GetProperty("nodes").GetRawText())!.AsArray();
        foreach (JsonNode? node in nodes)
        {
            cancel?.Invoke();
            string id = node!["mc_id"]!.GetValue<string>();
            // A suppressed node's native status is replaced with a fixed marker.
            if (node["suppressed"]?.GetValue<bool>() ?? false)
                node["status"] = "retained_healthy_suppression";
            JsonNode? stable = node["stable_dependencies"];
            // The raw dependency list is replaced by the stable copy, or by null when the node has
            // none, so only the stable list is compared.
            node["dependencies"] = stable != null ? JsonNode.Parse(stable.ToJsonString()) : null;
            // Replace targets have their parameters dropped wholesale and skip all later masking.
            if (replaceTargetParameters != null && replaceTargetParameters.Contains(id))
            {
                node["parameters"] = null;
                continue;
            }
            if (node["parameters"] is not JsonObject parameters) continue;
            if (affected.Contains(id))
            {
                string? kind = parameters["kind"]?.GetValue<string>();
                if (kind == "hole")
                    ModelConcentricHole.NormalizeAffectedCenter(parameters, affected);
                if (kind is "fillet" or "chamfer")
                {
                    // Edge features must expose either edge_ids or edge_count; ids collapse to
                    // their count, so three ids become edge_count 3.
                    if (parameters["edge_ids"] is not JsonArray && parameters["edge_count"] is not JsonValue)
                        throw new DomainException("HISTORY_UNAVAILABLE", "Retained edge-feature bindings are unavailable.", false, null);
                    if (parameters["edge_ids"] is JsonArray edges)
                        parameters["edge_count"] = edges.Count;
                    parameters.Remove("edge_ids");
                }
                if (kind == "construction_point")
                    parameters.Remove("position");
                if (kind == "construction_axis")
                {
                    parameters.Remove("start");
                    parameters.Remove("end");
                }
                if (kind == "sketch")
                    parameters.Remove("support_offset");
                // Only in sketch-motion mode are profile contours motion-normalized and the plane
                // frame fields nulled.
                if (sketchMotion && kind == "profile")
                {
                    parameters.Remove("profile_editing");
                    NativeSketchGeometry385.Motion(parameters["contour_geometry"], cancel ?? (() => { }));
                    ClearNormals(parameters["contour_geometry"]);
                    if (parameters["plane"] is JsonObject plane)
                        foreach (string key in new[] { "origin", "normal", "axis_u", "axis_v", "origin_wcs", "x_step_wcs",
                            "y_step_wcs", "plane_normal_wcs", "normal_wcs", "x_axis_wcs", "y_axis_wcs" })
                            if (plane.ContainsKey(key)) plane[key] = null;
                }
                // Diameters are removed unless the thread has a thread_pitch control and internal
                // is exactly false; an internal flag of true or missing removes them.
                if (kind == "thread"
                    && (!controls.TryGetValue(id, out ModelFeatureVariable[]? threadControls)
                        || !threadControls.Any(control => control.Role == "thread_pitch")
                        || parameters["internal"]?.GetValue<bool>() != false))
                {
                    parameters.Remove("minimum_diameter");
                    parameters.Remove("maximum_diameter");
                }
            }
            // Runs for unaffected nodes too, so an edited value is masked wherever its feature
            // appears.
            if (controls.TryGetValue(id, out ModelFeatureVariable[]? variables))
                foreach (ModelFeatureVariable variable in variables)
                    variable.RemoveObservedValue(parameters);
        }
        return Wire.Element(nodes);

        // Recursively nulls every "normal" key at any depth of objects and arrays.
        void ClearNormals(JsonNode? geometry)
        {
            cancel?.Invoke();
            if (geometry is JsonObject item)
            {
                if (item.ContainsKey("normal")) item["normal"] = null;
                foreach (KeyValuePair<string, JsonNode?> property in item.ToArray())
                    ClearNormals(property.Value);
                return;
            }
            if (geometry is JsonArray items)
                foreach (JsonNode? child in items)
                    ClearNormals(child);
        }
    }

    /// <summary>
    /// Throws MODEL_STATE_UNAVAILABLE when a rebuild changed body identity, terminal item or source
    /// bindings, or any field that survives masking. The top-level keys are checked before the node
    /// projections are built.
    /// </summary>
    internal static void Verify(JsonElement before, JsonElement after, IReadOnlySet<string> affected,
        IEnumerable<ModelFeatureVariable>? edited = null, Action? cancel = null, bool sketchMotion = false)
    {
        foreach (string key in new[] { "owner", "body", "last_item", "external_sources", "native_source_ids" })
            if (!ModelParameterSnapshot.Equivalent(before.GetProperty(key), after.GetProperty(key)))
                throw new DomainException("MODEL_STATE_UNAVAILABLE",
                    "Parameter rebuild changed native body identity, terminal or retained source bindings.", false, null);
        // Both sides are masked with the same arguments, so only fields outside the mask can
        // differ.
        JsonElement protectedBefore = ProtectedNodes(before, affected, edited, null, cancel, sketchMotion);
        JsonElement protectedAfter = ProtectedNodes(after, affected, edited, null, cancel, sketchMotion);
        // On a mismatch, ChangedNode supplies the diagnostic detail attached to the exception.
        if (!ModelParameterSnapshot.Equivalent(protectedBefore, protectedAfter))
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "Parameter rebuild changed a protected native history field.", false,
                ModelParameterSnapshot.ChangedNode(protectedBefore, protectedAfter, affected, cancel));
    }

    /// <summary>
    /// Returns a copy of the snapshot with nodes masked by ProtectedNodes and with geometry of
    /// affected sketches and profiles motion-normalized. Frame fields are cleared only where the
    /// parent sketch is not one of the stationary roots.
    /// </summary>
    internal static JsonElement ProtectPartDerived(JsonElement snapshot, IReadOnlySet<string> affected,
        IReadOnlySet<string> stationaryRoots, Action cancel)
    {
        JsonObject root = JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        root["nodes"] = JsonNode.Parse(ProtectedNodes(snapshot, affected, null, null, cancel, false).GetRawText());
        foreach (JsonNode? sketch in root["sketches"]!.AsArray())
        {
            cancel();
            string id = sketch!["id"]!.GetValue<string>();
            // An affected sketch that is also a stationary root keeps its geometry untouched.
            if (affected.Contains(id) && !stationaryRoots.Contains(id))
            {
                Move(sketch["geometry"], true);
                if (sketch["retained"] is JsonObject retained)
                    MoveRetained(retained, true);
            }
        }
        foreach (JsonNode? profile in root["profiles"]!.AsArray())
        {
            cancel();
            string id = profile!["profile_id"]!.GetValue<string>();
            if (!affected.Contains(id)) continue;
            string parent = profile["parent_sketch_id"]!.GetValue<string>();
            // A profile whose parent sketch is stationary still has its geometry normalized, but
            // it keeps its frame, plane and projection bindings.
            bool moving = !stationaryRoots.Contains(parent);
            Move(profile["geometry"], moving);
            Move(profile["profile_geometry"], moving);
            if (moving)
            {
                ClearFrame(profile["native_plane"]);
                MoveBindings(profile["projection_bindings"]);
            }
        }
        foreach (JsonNode? node in root["nodes"]!.AsArray())
        {
            cancel();
            string id = node!["mc_id"]!.GetValue<string>();
            if (affected.Contains(id) && node["parameters"] is JsonObject parameters
                && parameters["kind"]?.GetValue<string>() == "profile")
            {
                parameters.Remove("profile_editing");
                string? parent = parameters["parent_sketch_id"]?.GetValue<string>();
                // A profile node without a parent sketch id is treated as moving.
                bool moving = parent == null || !stationaryRoots.Contains(parent);
                Move(parameters["contour_geometry"], moving);
                if (moving)
                    ClearFrame(parameters["plane"]);
            }
        }
        return Wire.Element(root);

        // Normalizes motion first and, for a moving frame, then clears normals and frame fields.
        void Move(JsonNode? value, bool movingFrame)
        {
            NativeSketchGeometry385.Motion(value, cancel);
            if (movingFrame)
                ClearMovingFrame(value);
        }

        // Nulls "normal" at every depth and clears each "frame" object's axis keys without
        // recursing into that frame.
        void ClearMovingFrame(JsonNode? node)
        {
            cancel();
            if (node is JsonObject item)
            {
                if (item.ContainsKey("normal")) item["normal"] = null;
                JsonNode? frame = item["frame"];
                if (frame != null)
                    ClearFrame(frame);
                foreach (KeyValuePair<string, JsonNode?> property in item.ToArray())
                    if (property.Key != "frame")
                        ClearMovingFrame(property.Value);
                return;
            }
            if (node is JsonArray items)
                foreach (JsonNode? child in items)
                    ClearMovingFrame(child);
        }

        // Only bindings sourced from native part edges have their source geometry moved.
        void MoveBindings(JsonNode? value)
        {
            if (value is not JsonArray bindings) return;
            foreach (JsonNode? binding in bindings)
            {
                cancel();
                if (binding?["source_kind"]?.GetValue<string>() == "native_part_edge")
                    Move(binding!["source_geometry"], true);
            }
        }

        void MoveRetained(JsonObject stored, bool movingFrame)
        {
            Move(stored["geometry"], movingFrame);
            MoveBindings(stored["projection_bindings"]);
        }

        // Nulls the listed origin, axis and normal keys that are present; keys that are absent are
        // not added.
        static void ClearFrame(JsonNode? value)
        {
            if (value is not JsonObject frame) return;
            foreach (string key in new[] { "origin_wcs", "x_step_wcs", "y_step_wcs", "plane_normal_wcs", "x_axis_wcs",
                "y_axis_wcs", "normal_wcs", "origin", "axis_u", "axis_v", "normal" })
                if (frame.ContainsKey(key)) frame[key] = null;
        }
    }

    /// <summary>
    /// Returns a copy in which each constraint's first, second and third operand objects have their
    /// point nulled; without a constraints array the copy is unchanged.
    /// </summary>
    internal static JsonElement ConstraintPoints(JsonElement observation, Action cancel)
    {
        JsonObject root = JsonNode.Parse(observation.GetRawText())!.AsObject();
        if (root["constraints"] is JsonArray constraints)
        {
            foreach (JsonNode? constraint in constraints)
            {
                cancel();
                foreach (string role in new[] { "first", "second", "third" })
                    if (constraint?[role] is JsonObject operand)
                        operand["point"] = null;
            }
        }
        return Wire.Element(root);
    }
}
