/*
 * Reconciles a before and after JSON dump of a table's owned records so that a Field reached from
 * a cell MText owner through a chain of dictionaries keeps its prior handles and owners when only
 * that chain was rebuilt. Compare takes each before owner that binds cells to a Field and finds
 * its after counterpart, either by the same handle or through an optional structural slot plan. It
 * then builds both dictionary paths with Chain. Every after link and the after Field are rewritten
 * onto the before handles and must then match the before record textually, or that owner is
 * skipped. Verified chains are swapped back into a copy of the after document, and plan slots that
 * lost or changed their Field without a verified migration raise DomainException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// All members are static and keep no state between calls; each Compare call builds its own lookup
/// tables.
/// </summary>
internal static class CadTableRetainedFieldStorage
{
    /// <summary>
    /// Compares raw JSON text, so two elements with equal values but a different property order or
    /// whitespace count as different; every verification in Compare relies on this strictness.
    /// </summary>
    private static bool Exact(JsonElement left, JsonElement right) =>
        left.GetRawText() == right.GetRawText();

    /// <summary>
    /// Records are keyed by common.handle; ToDictionary throws if two owned records share a handle.
    /// </summary>
    private static string Id(JsonElement record) => record.GetProperty("common").GetProperty("handle").GetString()!;

    /// <summary>
    /// One dictionary step of a chain: Id is the dictionary's handle, Owner the handle expected to
    /// own it, Child the single entry it hard-owns, and Record the raw dictionary kept for later
    /// rewriting and comparison.
    /// </summary>
    private sealed record Link(
        string Id,
        string Owner,
        string Child,
        JsonElement Record);

    // Walk a standalone owner->dictionary->Field chain by handle identity.
    private static List<Link>? Chain(
        string carrier,
        string? extension,
        string field,
        Dictionary<string, JsonElement> records,
        Action cancel)
    {
        // A carrier with no extension dictionary has no chain.
        if (extension is null)
        {
            return null;
        }
        // seen stops handle cycles, and owner tracks who must own current, advancing one level per
        // step. Example: carrier M1 with extension D1, whose only entry is D2, whose only entry is
        // the Field F1, yields Link(D1, M1, D2) and Link(D2, D1, F1).
        var result = new List<Link>();
        var seen = new HashSet<string>();
        var owner = carrier;
        var current = extension;
        while (current != field)
        {
            cancel();
            // A revisited handle, or one absent from records, ends the walk as invalid instead of
            // looping.
            if (!seen.Add(current) || !records.TryGetValue(current, out var record))
            {
                return null;
            }
            var common = record.GetProperty("common");
            // Each step must be a hard-owned DBDictionary owned by the previous link, with no
            // extension dictionary or xdata of its own.
            if (common.GetProperty("runtime_type").GetString() !=
                    "Teigha.DatabaseServices.DBDictionary" ||
                common.GetProperty("owner_handle").GetString() != owner ||
                common.GetProperty("extension_handle").ValueKind != JsonValueKind.Null ||
                common.GetProperty("xdata").ValueKind != JsonValueKind.Null ||
                record.GetProperty("dictionary_hard_owned").ValueKind != JsonValueKind.True)
            {
                return null;
            }
            var reactors = common.GetProperty("reactors");
            // The first dictionary, owned directly by the carrier, must have no reactors; deeper
            // ones may have none or exactly one reactor pointing to their owner.
            if (reactors.GetArrayLength() != 0 &&
                (owner == carrier ||
                 reactors.GetArrayLength() != 1 ||
                 reactors[0].GetString() != owner))
            {
                return null;
            }
            var entries = record.GetProperty("entries");
            // The chain must be linear, with exactly one entry per dictionary.
            if (entries.GetArrayLength() != 1)
            {
                return null;
            }
            var entry = entries[0];
            var child = entry.GetProperty("handle").GetString()!;
            var hardOwned = entry.GetProperty("owned").GetBoolean();
            // The entry must be hard-owned and name current as its owner. It must point to an
            // existing record that also names current as owner and has the same runtime type text.
            if (!hardOwned ||
                entry.GetProperty("owner_handle").GetString() != current ||
                !records.TryGetValue(child, out var childRecord) ||
                childRecord.GetProperty("common").GetProperty("owner_handle").GetString() != current ||
                !Exact(
                    entry.GetProperty("runtime_type"),
                    childRecord.GetProperty("common").GetProperty("runtime_type")))
            {
                return null;
            }
            result.Add(new Link(current, owner, child, record));
            owner = current;
            current = child;
        }
        // If extension already equals field, the loop never runs and the empty result is rejected;
        // otherwise the final handle must be a record carrying table_formula_field.
        return result.Count > 0 && records[field].TryGetProperty(
            "table_formula_field", out _)
            ? result
            : null;
    }

    /// <summary>
    /// Deep mutable clone made by re-parsing the raw text, so edits never reach the source element.
    /// </summary>
    private static JsonObject Copy(JsonElement item) =>
        JsonNode.Parse(item.GetRawText())!.AsObject();

    /// <summary>
    /// Rewrites a record as if prior owned it instead of actual: owner_handle always becomes prior,
    /// but reactors change only when the two differ.
    /// </summary>
    private static void MoveOwner(JsonObject record, string actual, string prior)
    {
        var common = record["common"]!.AsObject();
        common["owner_handle"] = prior;
        var reactors = common["reactors"]!.AsArray();
        if (actual != prior)
        {
            for (var i = 0; i < reactors.Count; i++)
            {
                if (reactors[i]!.GetValue<string>() == actual)
                {
                    reactors[i] = prior;
                }
            }
            // Re-sorting ordinally gives the rewritten reactor list one fixed order for the
            // textual comparison; e.g. reactors [B, X] with X moved to A become [A, B].
            var values = reactors
                .Select(static value => value!.GetValue<string>())
                .OrderBy(static value => value, StringComparer.Ordinal)
                .ToArray();
            common["reactors"] = JsonSerializer.SerializeToNode(values, Wire.Json);
        }
    }

    /// <summary>
    /// Returns the after document and original snapshot unchanged when no chain was restored;
    /// otherwise it returns a corrected copy of both. Regenerated reactors add an entry to
    /// warnings, and cancel is invoked on each iteration of every loop, including those inside
    /// Chain.
    /// </summary>
    internal static (JsonElement Document, CadTableEditingReader.Snapshot Snapshot) Compare(
        JsonElement before,
        JsonElement after,
        CadTableEditingReader.Snapshot original,
        List<string> warnings,
        Action cancel,
        IReadOnlyList<CadTableFormulaStructuralBindings.Slot>? fieldPlan = null)
    {
        // Handle-keyed indexes of both snapshots. repaired maps an after handle to the before
        // record that replaces it, and movedMTextOwners maps a Field handle to its (before owner,
        // after owner) dictionary pair.
        var beforeById = before.GetProperty("owned").EnumerateArray()
            .ToDictionary(Id);
        var afterOwned = after.GetProperty("owned").EnumerateArray().ToArray();
        var afterById = afterOwned.ToDictionary(Id);
        var repaired = new Dictionary<string, JsonElement>();
        var movedMTextOwners = new Dictionary<string, (string From, string To)>();
        // With a plan, slots are grouped by their before Field and after MText owners by the Field
        // they reference; without a plan both stay null and owners are matched by identical handle
        // and role.
        var retainedSlotsByOldField = fieldPlan is null
            ? null
            : fieldPlan
                .Where(slot => slot.BeforeField is not null)
                .ToLookup(slot => slot.BeforeField!, StringComparer.Ordinal);
        var retainedFieldsByRole = retainedSlotsByOldField is null
            ? null
            : afterOwned
                .Where(record =>
                    record.TryGetProperty("table_cell_mtext_owner", out _) &&
                    record.GetProperty("table_cell_mtext_owner")
                        .GetProperty("field_handle").ValueKind == JsonValueKind.String)
                .ToLookup(
                    record => record.GetProperty("table_cell_mtext_owner")
                        .GetProperty("field_handle").GetString()!,
                    StringComparer.Ordinal);
        // Holds (old, new) Field pairs whose renamed after Field was verified against the before
        // Field; the plan checks below accept a Field change only when its pair is listed here.
        var migratedFields = new HashSet<(string Old, string New)>();
        foreach (var (id, beforeMText) in beforeById)
        {
            cancel();
            if (!beforeMText.TryGetProperty("table_cell_mtext_owner", out var role))
            {
                continue;
            }
            var oldFieldId = role.GetProperty("field_handle").GetString();
            // Only owners that reference a Field and bind at least one cell are considered.
            if (oldFieldId is null ||
                role.GetProperty("cell_bindings").GetArrayLength() == 0)
            {
                continue;
            }
            var newFieldId = oldFieldId;
            var structuralSlots = retainedSlotsByOldField is null
                ? null
                : retainedSlotsByOldField[oldFieldId].ToArray();
            List<Link>? afterFieldChain = null;
            JsonElement afterOwner;
            if (structuralSlots is not null)
            {
                // An old Field that no plan slot retains is left alone.
                if (structuralSlots.Length == 0)
                {
                    continue;
                }
                // All slots of the old Field must agree on one destination Field.
                var destination = structuralSlots[0].AfterField;
                if (destination is null ||
                    structuralSlots.Any(slot => slot.AfterField != destination))
                {
                    continue;
                }
                newFieldId = destination;
                // Candidates are after owners that point at the destination Field and that the
                // structural matcher accepts. Exactly one of them may have a valid chain; a second
                // valid chain makes the mapping ambiguous, and this owner is then skipped.
                var candidates = retainedFieldsByRole![newFieldId].Where(
                    record => CadTableFormulaStructuralBindings.Matches(
                        role,
                        record.GetProperty("table_cell_mtext_owner"),
                        structuralSlots,
                        cancel)).ToArray();
                JsonElement retainedOwner = default;
                foreach (var candidate in candidates)
                {
                    var retained = Id(candidate);
                    var link = Chain(
                        retained,
                        candidate.GetProperty("common")
                            .GetProperty("extension_handle")
                            .GetString(),
                        newFieldId,
                        afterById,
                        cancel);
                    if (link is null)
                    {
                        continue;
                    }
                    if (afterFieldChain is not null)
                    {
                        afterFieldChain = null;
                        break;
                    }
                    afterFieldChain = link;
                    retainedOwner = candidate;
                }
                if (afterFieldChain is null)
                {
                    continue;
                }
                afterOwner = retainedOwner;
            }
            else if (!afterById.TryGetValue(id, out afterOwner) ||
                !afterOwner.TryGetProperty(
                    "table_cell_mtext_owner", out var afterRole) ||
                !Exact(role, afterRole))
            {
                continue;
            }
            var beforeExtension = beforeMText.GetProperty("common")
                .GetProperty("extension_handle").GetString();
            var afterExtension = afterOwner.GetProperty("common")
                .GetProperty("extension_handle").GetString();
            // Nothing needs repair when the extension handle is unchanged and, with a plan, the
            // Field kept its handle and an identical record.
            if (beforeExtension == afterExtension &&
                (structuralSlots is null ||
                    oldFieldId == newFieldId &&
                    Exact(beforeById[oldFieldId], afterById[newFieldId])))
            {
                continue;
            }
            // On the plan path the after chain already exists; otherwise it is built from the
            // same-handle owner.
            var beforeLink = Chain(
                id, beforeExtension, oldFieldId, beforeById, cancel);
            afterFieldChain ??= Chain(
                Id(afterOwner), afterExtension, newFieldId, afterById, cancel);
            // Both chains must have the same depth so that their links pair one to one.
            if (beforeLink is null || afterFieldChain is null ||
                beforeLink.Count != afterFieldChain.Count)
            {
                continue;
            }
            var remapped = new Dictionary<string, JsonElement>();
            bool moved = true;
            foreach (var (oldLink, newLink) in beforeLink.Zip(afterFieldChain))
            {
                cancel();
                // A link whose handle changed is remappable only if its new handle did not exist
                // before and its old handle is gone after, so no live record is overwritten.
                if (oldLink.Id != newLink.Id &&
                    (beforeById.ContainsKey(newLink.Id) ||
                     afterById.ContainsKey(oldLink.Id)))
                {
                    moved = false;
                    break;
                }
                // The after link is moved onto before handles: owner, own handle, child entry and
                // entry owner. For example, after D9 under M1 holding F1 becomes D1 with entry
                // owner D1, and must then equal the before record D1.
                var linkCopy = Copy(newLink.Record);
                MoveOwner(linkCopy, newLink.Owner, oldLink.Owner);
                linkCopy["common"]!["handle"] =
                    oldLink.Id;
                var entry = linkCopy["entries"]![0]!;
                entry["handle"] = oldLink.Child;
                entry["owner_handle"] =
                    oldLink.Id;
                if (!Exact(Wire.Element(linkCopy), oldLink.Record))
                {
                    moved = false;
                    break;
                }
                // The after handle will later be replaced by the unmodified before record.
                remapped.Add(newLink.Id, oldLink.Record);
            }
            if (!moved)
            {
                continue;
            }
            var oldLastField = beforeLink[^1].Id;
            var oldNewLast = afterFieldChain[^1];
            var beforeFieldRecord = beforeById[oldFieldId];
            var afterFieldRecord = afterById[newFieldId];
            var currentField = afterFieldRecord.GetProperty("table_formula_field");
            // The after Field must name itself as handle and the last after link as owner, and the
            // before Field must be owned by the last before link.
            if (currentField.GetProperty("handle").GetString() != newFieldId ||
                currentField.GetProperty("owner_handle").GetString() != oldNewLast.Id ||
                beforeFieldRecord.GetProperty("table_formula_field")
                    .GetProperty("owner_handle").GetString() != oldLastField)
            {
                continue;
            }
            var fieldCopy = Copy(afterFieldRecord);
            var beforeField = beforeFieldRecord.GetProperty("table_formula_field");
            // When every slot uses local expressions, both code strings are taken from the before
            // Field, so differences there do not fail the comparison below.
            if (structuralSlots is not null && structuralSlots.Length > 0 &&
                structuralSlots.All(static slot => slot.LocalExpressions))
            {
                fieldCopy["table_formula_field"]!["field_code"] =
                    beforeField.GetProperty("field_code").GetString();
                fieldCopy["table_formula_field"]![
                    "object_reference_code"] =
                    beforeField.GetProperty(
                        "object_reference_code").GetString();
            }
            if (oldFieldId != newFieldId)
            {
                // A renamed Field requires a plan and handles that do not collide across the two
                // snapshots.
                if (beforeById.ContainsKey(newFieldId) ||
                    afterById.ContainsKey(oldFieldId) ||
                    structuralSlots is null)
                {
                    continue;
                }
                // A renamed Field must have local expressions only and carry
                // no xdata, extension dictionary, or foreign reactor.
                if (!structuralSlots.All(static slot => slot.LocalExpressions) ||
                    HasIndependentData(beforeFieldRecord, oldLastField) ||
                    HasIndependentData(afterFieldRecord, oldNewLast.Id))
                {
                    continue;
                }
                // The before handle is written in both places the Field stores it, so that the
                // comparison can match.
                fieldCopy["common"]!["handle"] = oldFieldId;
                fieldCopy["table_formula_field"]!["handle"] = oldFieldId;
            }
            var movement = beforeFieldRecord.GetProperty("common")
                .GetProperty("reactors").EnumerateArray()
                .Select(static item => item.GetString()!)
                .ToHashSet(StringComparer.Ordinal);
            var reactors = fieldCopy["common"]!["reactors"]!.AsArray();
            // Detects a Field that kept its reactor to the old owner and gained one to the new
            // owner. Before reactors hold the old last link but not the new one, while after
            // reactors hold the new one exactly once plus the old. Only the new reactor is then
            // dropped; e.g. [D1, D9] becomes [D1]. Other cases go through MoveOwner.
            var primaryOnlyBackfill =
                oldLastField != oldNewLast.Id &&
                movement.Contains(oldLastField) &&
                !movement.Contains(oldNewLast.Id) &&
                reactors.Count(node =>
                    node!.GetValue<string>() == oldNewLast.Id) == 1 &&
                reactors.Any(node =>
                    node!.GetValue<string>() == oldLastField);
            if (primaryOnlyBackfill)
            {
                reactors.Remove(reactors.Single(node =>
                    node!.GetValue<string>() == oldNewLast.Id));
                fieldCopy["common"]!["owner_handle"] = oldLastField;
            }
            else
            {
                MoveOwner(fieldCopy, oldNewLast.Id, oldLastField);
            }
            fieldCopy["table_formula_field"]!["owner_handle"] =
                oldLastField;
            // After all rewrites the Field must equal its before record textually; any other
            // difference leaves this owner untouched.
            if (!Exact(Wire.Element(fieldCopy), beforeFieldRecord))
            {
                continue;
            }
            // A verified rename is recorded only for the plan checks; none of its records are
            // written back into the document.
            if (oldFieldId != newFieldId)
            {
                migratedFields.Add((oldFieldId, newFieldId));
                continue;
            }
            // The after owner, carrying the before extension handle, is restored only in the
            // same-handle case; with a plan the retained owner stays as it is in after.
            var newChain = Copy(afterOwner);
            newChain["common"]!["extension_handle"] = beforeExtension;
            foreach (var (key, value) in remapped)
            {
                repaired.Add(key, value);
            }
            if (structuralSlots is null)
            {
                repaired.Add(id, Wire.Element(newChain));
            }
            repaired.Add(oldFieldId, beforeFieldRecord);
            // Consumed below to repoint TableContent entries and snapshot values for this Field.
            movedMTextOwners.Add(oldFieldId,
                (oldLastField, oldNewLast.Id));
            if (primaryOnlyBackfill)
            {
                warnings.Add(
                    $"TABLE_FORMULA_STORAGE_REGENERATED: Field {oldFieldId} kept its reactor to previous owner {oldLastField} and acquired a reactor to current hard owner {oldNewLast.Id}. Its current MText is {Id(afterOwner)}.");
            }
        }
        // True when the record carries xdata, an extension dictionary, more than one reactor, or a
        // single reactor that is not the given owner.
        bool HasIndependentData(JsonElement record, string owner)
        {
            var common = record.GetProperty("common");
            var reactors = common.GetProperty("reactors");
            return common.GetProperty("xdata").ValueKind != JsonValueKind.Null ||
                   common.GetProperty("extension_handle").ValueKind != JsonValueKind.Null ||
                   reactors.GetArrayLength() > 1 ||
                   (reactors.GetArrayLength() == 1 &&
                    reactors[0].GetString() != owner);
        }
        // These checks run after the loop because they depend on migratedFields being complete.
        if (fieldPlan is not null)
        {
            foreach (var slot in fieldPlan)
            {
                cancel();
                // A retained formula must keep a resident Field.
                if (slot.BeforeField is not null && slot.AfterField is null)
                {
                    throw new DomainException("NATIVE_TABLE_MISMATCH",
                        "A retained formula lost its actual resident Field binding.",
                        false,
                        new {
                            slot.BeforeField,
                            slot.BeforeRow,
                            slot.BeforeColumn,
                            slot.Row,
                            slot.Column,
                        });
                }
                // A Field identity change without a verified migration is
                // rejected.
                if (slot.BeforeField is not null && slot.AfterField is not null &&
                    slot.BeforeField != slot.AfterField &&
                    !migratedFields.Contains(
                        (slot.BeforeField, slot.AfterField)))
                {
                    throw new DomainException("NATIVE_TABLE_MISMATCH",
                        "A retained formula acquired a different native Field without an exclusive mapped owner chain and matching local definition.",
                        false,
                        new {
                            slot.BeforeField,
                            slot.AfterField,
                            slot.BeforeRow,
                            slot.BeforeColumn,
                            slot.Row,
                            slot.Column,
                        });
                }
                // An exact-id formula whose code changed without matching
                // native expressions is an unsupported mutation.
                if (slot.BeforeField is not null &&
                    slot.AfterField == slot.BeforeField &&
                    !slot.LocalExpressions)
                {
                    // Code strings are compared only for same-handle slots without local
                    // expressions; any textual difference is rejected.
                    var oldField = beforeById[slot.BeforeField]
                        .GetProperty("table_formula_field");
                    var newField = afterById[slot.AfterField]
                        .GetProperty("table_formula_field");
                    if (!Exact(
                        oldField.GetProperty("field_code"),
                        newField.GetProperty("field_code")) ||
                        !Exact(
                        oldField.GetProperty(
                            "object_reference_code"),
                        newField.GetProperty(
                            "object_reference_code")))
                    {
                        throw new DomainException(
                            "NATIVE_TABLE_MISMATCH",
                            "A retained Field changed its code without matching native local expressions.",
                            false,
                            new { Field = slot.BeforeField });
                    }
                }
            }
        }
        // With no chain restored, the inputs are returned as they are.
        if (movedMTextOwners.Count == 0)
        {
            return (after, original);
        }
        var corrected = Copy(after);
        var owned = corrected["owned"]!.AsArray();
        for (var i = 0; i < owned.Count; i++)
        {
            cancel();
            var item = owned[i]!;
            var handle = item["common"]!["handle"]!.GetValue<string>();
            // A record whose handle is a repaired key is replaced by a copy of the before record,
            // which carries the before handle.
            if (repaired.TryGetValue(handle, out var restored))
            {
                owned[i] = Copy(restored);
                continue;
            }
            // In TableContent records, non-owned entries that point at a moved Field under its
            // after owner are pointed back at the before owner.
            if (item["common"]!["runtime_type"]!.GetValue<string>() !=
                "Teigha.DatabaseServices.TableContent" ||
                item["entries"] is not JsonArray entries)
            {
                continue;
            }
            foreach (var entry in entries)
            {
                cancel();
                if (entry!["owned"]!.GetValue<bool>() ||
                    !movedMTextOwners.TryGetValue(
                        entry["handle"]!.GetValue<string>(), out var move) ||
                    entry["owner_handle"]!.GetValue<string>() != move.To)
                {
                    continue;
                }
                entry["owner_handle"] = move.From;
            }
        }
        // Snapshot values go the other way: a native_formula_field that still names the before
        // owner is updated to the after owner, using with-copies instead of mutating original.
        var values = original.Values.ToArray();
        for (var i = 0; i < values.Length; i++)
        {
            cancel();
            var value = values[i];
            if (value is not null &&
                value.native_formula_field is { } field &&
                movedMTextOwners.TryGetValue(field.handle, out var move) &&
                field.owner_handle == move.From)
            {
                values[i] = value with {
                    native_formula_field = field with {
                        owner_handle = move.To
                    }
                };
            }
        }
        // The snapshot is copied with the new Values array; every other member of original is
        // kept.
        return (Wire.Element(corrected), original with { Values = values });
    }
}
