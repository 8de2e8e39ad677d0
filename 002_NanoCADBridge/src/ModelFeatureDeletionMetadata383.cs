/*
 * Decides whether a body's owned storage and the design's retained metadata shadows changed only
 * by retiring the storage of one proved, selected feature deletion, and builds normalized copies
 * when they did. Retained parses both body snapshots and works out which handles were removed. It
 * hands the body check to ModelSketchBodyStorage364.Retained, then walks construction and sketch
 * rows in step. For each row, RetireShadow rewrites the earlier shadow in place toward the
 * observed one when one of three exact binding rules accepts the change. JSON is compared by
 * serialized text, handles and ids are matched without case, and only the first failing predicate
 * reaches the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCADBridge;

internal static partial class ModelFeatureDeletionMetadata383
{
    /// <summary>
    /// Every dictionary, set and id comparison below uses this ordinal, case-insensitive comparer,
    /// so handles differing only in letter case count as the same.
    /// </summary>
    static readonly StringComparer Ids = StringComparer.OrdinalIgnoreCase;
    static string Text(JsonNode value) => value?.GetValue<string>();
    static string Handle(JsonNode value) => Text(value["common"]?["handle"]);
    /// <summary>
    /// Deep-copies by serializing and reparsing, so the result has no parent and can be attached to
    /// another tree; null stays null.
    /// </summary>
    static JsonNode Copy(JsonNode value) => value is null ? null : JsonNode.Parse(value.ToJsonString());
    /// <summary>
    /// Compares compact serialized text, so property order matters, and two missing values count as
    /// equal.
    /// </summary>
    static bool Exact(JsonNode left, JsonNode right) => left?.ToJsonString() == right?.ToJsonString();
    /// <summary>
    /// Returns null unless root has exactly the six listed keys and owned is an array. Otherwise it
    /// returns a deep copy with the root keys renamed to the concrete spelling and placeholder
    /// owners rebound.
    /// </summary>
    static JsonObject BodyShadow(JsonObject body, string representation, Action cancel)
    {
        // Native bodies expose two storages that differ in field shape and owner
        // representation: an exact concrete shadow and an opaque object-info root.
        // Only the opaque root may have its self-reference rebound; any foreign
        // key or manufactured concrete body fields fail closed.
        if (body["root"] is not JsonObject root || root.Count != 6 ||
            new[] { "type", "owner", "has_fields", "extension", "xdata", "reactors" }.Any(key => !root.ContainsKey(key)) ||
            body["owned"] is not JsonArray)
            return null;
        // Works on a copy, so the parsed bodies that every RetireShadow call reuses are never
        // altered.
        var shadow = Copy(body).AsObject();
        shadow["root"] = new JsonObject
        {
            ["type"] = Copy(root["type"]),
            ["owner_handle"] = Copy(root["owner"]),
            ["HasFields"] = Copy(root["has_fields"]),
            ["extension_handle"] = Copy(root["extension"]),
            ["xdata"] = Copy(root["xdata"]),
            ["reactors"] = Copy(root["reactors"])
        };
        // Only a record whose common owner_handle is the literal placeholder is rebound; every
        // other owner stays as copied.
        foreach (var record in shadow["owned"]!.AsArray())
        {
            cancel();
            if (record?["common"] is JsonObject common &&
                Text(common["owner_handle"]) == "$CURRENT_BODY_REPRESENTATION")
                common["owner_handle"] = representation;
        }
        return shadow;
    }

    /// <summary>
    /// Accepts an in-order deletion of removed handles from an array field. For example, before
    /// [A,B,C], after [A,C], removed {B}: A matches, B is skipped as removed, C matches, and index
    /// 2 equals after.Count.
    /// </summary>
    static bool RetireLinks(JsonObject previous, JsonObject current, string field, HashSet<string> removed, Action cancel)
    {
        if (Exact(previous[field], current[field])) return true;
        if (previous[field] is not JsonArray before || current[field] is not JsonArray after) return false;
        var index = 0;
        foreach (var value in before)
        {
            cancel();
            if (index < after.Count && Exact(value, after[index])) { index++; continue; }
            var handle = Text(value);
            if (handle is null || !removed.Contains(handle)) return false;
        }
        // Entries left over in the current list were added or reordered, which is not a
        // retirement.
        if (index != after.Count) return false;
        // On success the earlier side adopts the current list, so a later exact comparison of the
        // enclosing object judges only its other fields.
        previous[field] = Copy(current[field]);
        return true;
    }

    static bool ResidentRoot(JsonObject previous, JsonObject current, string identity, string owner)
    {
        // A surviving resident holder may lose only references into the verified
        // set, and only as an exact subset of its object-index witness.
        // Type, owner, identity, and unrelated fields remain exact; absence of
        // the witness keeps the earlier fail-closed behavior.
        if (previous["resident_identity"] is not JsonObject before || current["resident_identity"] is not JsonObject after ||
            !Exact(before, after) || before.Count != 5 ||
            !new[] { "native_id", "native_owner_document_id", "raw_handle", "raw_owner_handle", "runtime_type" }.All(before.ContainsKey) ||
            !Ids.Equals(Text(before["native_id"]), identity) ||
            !Ids.Equals(Text(before["native_owner_document_id"]), owner) ||
            string.IsNullOrWhiteSpace(Text(before["raw_handle"])))
            return false;
        // Both envelopes need a metadata root whose type and owner still equal the witness's
        // runtime type and raw owner handle.
        bool HandRoot(JsonObject envelope) => envelope["metadata"]?["root"] is JsonObject root &&
            Text(root["type"]) == Text(before["runtime_type"]) &&
            Ids.Equals(Text(root["owner_handle"]), Text(before["raw_owner_handle"]));
        return HandRoot(previous) && HandRoot(current);
    }
    /// <summary>
    /// Binds a shadow root to a body record's common block. The root's type is checked against
    /// runtime_type, handles are compared without case, and xdata and reactors must match exactly.
    /// </summary>
    internal static bool HolderRootMatches(JsonNode root, JsonNode common) => Text(root["type"]) == Text(common["runtime_type"]) &&
        Ids.Equals(Text(root["owner_handle"]), Text(common["owner_handle"])) &&
        Ids.Equals(Text(root["extension_handle"]), Text(common["extension_handle"])) &&
        Exact(root["xdata"], common["xdata"]) && Exact(root["reactors"], common["reactors"]);
    /// <summary>
    /// True when every row's handle names a record and the row equals that record exactly; an empty
    /// array passes.
    /// </summary>
    internal static bool ExactRecordRows(JsonArray rows, IReadOnlyDictionary<string, JsonNode> records) => rows.All(row =>
        row is not null && records.TryGetValue(Handle(row), out var record) && Exact(row, record));

    internal static bool Retained(JsonElement beforeBody, JsonElement afterBody, JsonElement expectedDesign, JsonElement actualDesign, ModelSketchBodyStorage364.Proof proof,
        IReadOnlyDictionary<string, string> bindings, string beforeRepresentation, string afterRepresentation, Action cancel, out string reason, out JsonElement normalizedBody, out JsonElement normalizedDesign)
    {
        // The outputs start as the unchanged inputs, so every early return has assigned them.
        normalizedBody = beforeBody; normalizedDesign = expectedDesign;
        var prior = JsonNode.Parse(beforeBody.GetRawText()).AsObject();
        var actual = JsonNode.Parse(afterBody.GetRawText()).AsObject();
        var owned = prior["owned"].AsArray(); var currentOwned = actual["owned"].AsArray();
        // Duplicate handles would make the dictionaries below ambiguous, so they are rejected
        // first.
        if (owned.Select(value => Handle(value)).Distinct(Ids).Count() != owned.Count || currentOwned.Select(value => Handle(value)).Distinct(Ids).Count() != currentOwned.Count) { reason = "body_owned_record_identity_duplicated"; return false; }
        var old = owned.ToDictionary(value => Handle(value), value => value, Ids);
        var current = currentOwned.ToDictionary(value => Handle(value), value => value, Ids);
        // Removed handles are those in the earlier owned list but absent afterwards; for example,
        // old {A,B,C} and current {A,C} give {B}.
        var removed = old.Keys.Except(current.Keys, Ids).ToHashSet(Ids);
        // With nothing removed there is no retirement to prove, so the plain storage check decides
        // without a removed set.
        if (removed.Count == 0) return ModelSketchBodyStorage364.Retained(afterBody, beforeBody, [proof], cancel, out reason, out normalizedBody);
        // A removal is accepted only when the proof is marked proved and its raw handle is one of
        // the removed handles.
        if (!proof.proved || proof.raw_handle is null || !removed.Contains(proof.raw_handle)) { reason = "retired_storage_has_no_exact_selected_feature_anchor"; return false; }
        if (!ModelSketchBodyStorage364.Retained(afterBody, beforeBody, [proof], cancel, out reason, out normalizedBody, removed)) return false;
        // The storage check's normalized body is the completed state that holder shadows are
        // rewritten toward.
        var canonicalBody = JsonNode.Parse(normalizedBody.GetRawText()).AsObject();
        var canonical = canonicalBody["owned"].AsArray().ToDictionary(value => Handle(value), value => value, Ids);
        var design = JsonNode.Parse(expectedDesign.GetRawText()).AsObject();
        var observed = JsonNode.Parse(actualDesign.GetRawText()).AsObject();
        // Native reactor ids may lose only the proved feature's native id.
        var selected = new HashSet<string>(Ids) { proof.native_id };
        // Set when any row was rewritten to the completed body shadow; it selects the success
        // reason.
        var aggregateShadows = false;
        string shadowFailure = null;
        // A shadow that verifiably retained the clean body but cites a feature
        // that is not in the bridge's selected deletion may remain unchanged.
        // If it changed while its surviving body metadata was unchanged, there
        // is no exact retirement transform and the aggregate must fail closed.
        bool RetireShadow(JsonNode previous, JsonNode next, string identity)
        {
            var left = previous as JsonObject; var right = next as JsonObject;
            // Rows where either side is not an object, or both sides are identical, pass
            // untouched.
            if (left is null || right is null || Exact(left, right)) return true;
            bool Fail(string predicate)
            {
                // Only the first failure is kept, tagged with the row identity and both raw
                // handles, so later rows cannot overwrite it.
                shadowFailure ??= predicate + "; native_id=" + identity +
                    "; before_raw=" + (Text(left["resident_identity"]?["raw_handle"]) ?? "unwitnessed") +
                    "; after_raw=" + (Text(right["resident_identity"]?["raw_handle"]) ?? "unwitnessed");
                return false;
            }
            if (Text(left["scope"]) != "exact_resident_DWG_owned_metadata" || Text(right["scope"]) != Text(left["scope"]) ||
                left["metadata"] is not JsonObject metadataBefore || right["metadata"] is not JsonObject metadataAfter)
                return Fail("metadata_envelope_scope_or_shape_changed");
            var priorShadow = BodyShadow(prior, beforeRepresentation, cancel);
            var currentShadow = BodyShadow(actual, afterRepresentation, cancel);
            if (priorShadow is not null && currentShadow is not null && Exact(metadataBefore, priorShadow) && Exact(metadataAfter, currentShadow))
            {
                // A holder that is exactly the body's own shadow on both sides
                // is rewritten to the shadow of the completed body.
                if (BodyShadow(canonicalBody, afterRepresentation, cancel) is not JsonObject completedBody)
                    return Fail("completed_body_shadow_shape_unavailable");
                // Assigning into left mutates the design row itself, which is how normalizedDesign
                // later carries the rewrite.
                left["metadata"] = completedBody;
                aggregateShadows = true;
            }
            else if (bindings.TryGetValue(identity, out var rawHandle) && old.TryGetValue(rawHandle, out var priorRecord) && current.TryGetValue(rawHandle, out var currentRecord))
            {
                if (!HolderRootMatches(metadataBefore["root"], priorRecord["common"]) || !HolderRootMatches(metadataAfter["root"], currentRecord["common"])) return Fail("body_owned_holder_root_binding_changed");
                if (!ExactRecordRows(metadataBefore["owned"].AsArray(), old) || !ExactRecordRows(metadataAfter["owned"].AsArray(), current)) return Fail("body_owned_shadow_is_not_exact_record_subset");
                // The root's reactors take the observed value; the root checks above already tied
                // each side to its own body record.
                metadataBefore["root"]["reactors"] = Copy(metadataAfter["root"]["reactors"]);
                var rows = metadataBefore["owned"].AsArray();
                // Walks backwards so RemoveAt cannot shift unvisited rows. Removed handles are
                // dropped, and survivors are replaced with canonical records.
                for (var slot = rows.Count - 1; slot >= 0; slot--) { cancel(); var handle = Handle(rows[slot]); if (removed.Contains(handle)) rows.RemoveAt(slot); else rows[slot] = Copy(canonical[handle]); }
            }
            // Raw identity is not a resident object identity. A non-holder shadow
            // may lose only references to the selected deletion, while its
            // resident root identity and type remain bound to live Host metadata.
            else if (ResidentRoot(left, right, identity, proof.native_owner_document_id))
            {
                // RetireLinks overwrites rulePrior's reactors on success, so the exact check that
                // follows compares only the remaining metadata.
                if (metadataBefore["root"] is not JsonObject rulePrior || metadataAfter["root"] is not JsonObject ruleCurrent ||
                    !RetireLinks(rulePrior, ruleCurrent, "reactors", removed, cancel)) return Fail("resident_root_reactors_changed_outside_selected_retirement");
                if (!Exact(metadataBefore, metadataAfter)) return Fail("resident_root_other_metadata_changed");
            }
            else return Fail("resident_witness_absent_or_changed_and_no_exact_body_owned_holder");
            var reactorBefore = left["reactor_observation"].AsObject(); var reactorAfter = right["reactor_observation"].AsObject();
            // The reactor observation is retired after whichever metadata branch accepted the row.
            if (!RetireLinks(reactorBefore, reactorAfter, "native_reactor_ids", selected, cancel)) return Fail("native_reactor_ids_changed_outside_selected_retirement");
            var priorRows = reactorBefore["drawing_reactors"].AsArray(); var currentRows = reactorAfter["drawing_reactors"].AsArray();
            var index = 0;
            foreach (var value in priorRows)
            {
                cancel(); var row = value; var handle = Text(row["handle"]);
                // Rows not being retired must equal the next observed row in order.
                if (handle is null || !removed.Contains(handle)) { if (index >= currentRows.Count || !Exact(row, currentRows[index++])) return Fail("unrelated_drawing_reactor_changed"); continue; }
                // Removed handles all come from the earlier body, so this lookup always finds a
                // record.
                var record = old[handle]["common"]; var target = Text(row["native_target_id"]);
                if (Text(row["runtime_type"]) != Text(record["runtime_type"]) || !Ids.Equals(Text(row["owner_handle"]), Text(record["owner_handle"])) || (target is not null && !selected.Contains(target)))
                    return Fail("retired_drawing_reactor_lacks_exact_prior_descriptor");
                // When the next observed row has the same handle, the reactor was kept and
                // consumes that row. Otherwise it is treated as dropped.
                if (index < currentRows.Count && Ids.Equals(handle, Text(currentRows[index]?["handle"])))
                {
                    // NanoCAD may retain the native reactor record while revoking
                    // its Managed runtime identity. Accept only that exact
                    // four-field unavailable shape and still forbid changed
                    // ownership or target in the prior descriptor.
                    var after = currentRows[index].AsObject();
                    var unavailable = after.Count == 4 && new[] { "handle", "runtime_type", "owner_handle", "native_target_id" }.All(after.ContainsKey) &&
                        after["runtime_type"] is null && after["owner_handle"] is null && after["native_target_id"] is null;
                    if (!Exact(row, after) && !unavailable) return Fail("retired_drawing_reactor_changed_outside_unavailable_shape");
                    index++;
                }
            }
            // Unconsumed observed rows mean a reactor was added or duplicated.
            if (index != currentRows.Count) return Fail("drawing_reactor_added_or_duplicated");
            // The earlier observation adopts the observed reactor rows, so the normalized design
            // matches them.
            reactorBefore["drawing_reactors"] = Copy(reactorAfter["drawing_reactors"]);
            return true;
        }
        // Metadata shadows also appear inside native construction rows, where
        // Import normalizes typed row->handle/body data differently from either
        // transaction storage. Only those opaque shadows receive the same exact
        // selected-reference retirement; all construction row identity, order,
        // kind, label, state, ready, fingerprint, and blocking evidence remain
        // exactly bound.
        bool compare(string field, string key, Action<JsonObject, JsonObject, string> apply)
        {
            // Rows are paired by position, so counts must match and each pair must share a
            // non-null id, ignoring case.
            var rows = design[field].AsArray(); var actualRows = observed[field].AsArray();
            if (rows.Count != actualRows.Count) return false;
            for (var index = 0; index < rows.Count; index++)
            {
                cancel();
                var left = rows[index].AsObject(); var right = actualRows[index].AsObject(); var id = Text(left[key]);
                if (id is null || !Ids.Equals(id, Text(right[key]))) return false;
                apply(left, right, id);
            }
            return true;
        }
        var shadows = true;
        // The &= still runs RetireShadow on every row after a failure, while || skips the sketches
        // pass once construction rows mismatch.
        if (!compare("construction", "id", (left, right, id) => shadows &= RetireShadow(left["metadata"], right["metadata"], id)) ||
            !compare("sketches", "id", (left, right, id) => shadows &= RetireShadow(left["retained"]?["native_metadata"], right["retained"]?["native_metadata"], id)))
            shadows = false;
        // The normalized design is produced even on failure and contains whatever rewrites were
        // applied before the failure was found.
        normalizedDesign = NanoCAD.Contracts.Wire.Element(design);
        if (!shadows) { reason = "retained_native_metadata_shadow_lacks_exact_body_storage_binding; " + (shadowFailure ?? "construction_or_sketch_row_identity_changed"); return false; }
        // The reason names completed aggregate shadows only when some row was rewritten to the
        // completed body shadow.
        reason = aggregateShadows
            ? "exact_surviving_body_metadata_and_completed_aggregate_shadows_except_proved_selected_storage_and_its_retired_reactors"
            : "exact_surviving_body_metadata_except_proved_selected_storage_and_its_retired_reactors";
        return true;
    }
}
