/*
 * Checks that a native table edit changed only the approved formula fields and the dictionaries
 * that exist solely to hold them. Verify indexes each snapshot's "owned" records by handle and
 * checks that every approved handle names a formula record. It then derives container dictionaries
 * whose entries all lead to approved fields or to other containers. Everything outside that
 * authorized set (root properties, extension, unrelated records, unapproved dictionary entries)
 * must keep identical raw JSON text. Any difference throws NATIVE_TABLE_MISMATCH, and cancel is
 * called inside every loop so the caller can abort a long check.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class NativeTableFormulaMetadata358
{
    private static DomainException Bad(string message) => new("NATIVE_TABLE_MISMATCH", message, false, null);
    /// <summary>
    /// Compares raw JSON text, so reordered properties or changed formatting also count as a
    /// difference.
    /// </summary>
    private static bool Exact(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    private static string Id(JsonElement record) => record.GetProperty("common").GetProperty("handle").GetString()!;

    private static Dictionary<string, JsonElement> Records(JsonElement value, Action cancel)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var record in value.GetProperty("owned").EnumerateArray())
        {
            cancel();
            // A repeated handle is rejected rather than overwritten, so each handle maps to
            // exactly one record.
            if (!result.TryAdd(Id(record), record)) throw Bad("Native table metadata repeats an actual ownership identity.");
        }
        return result;
    }

    private static bool Formula(JsonElement record) => record.TryGetProperty("table_formula_field", out _);

    private static HashSet<string> Containers(
        Dictionary<string, JsonElement> records,
        HashSet<string> fields,
        Action cancel)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        bool added;
        // Repeats full passes until one adds nothing, so nested containers are found whatever the
        // enumeration order. Example: D holds dictionary E, which holds approved field F. If D is
        // visited first it fails, E is added, and the next pass adds D.
        do
        {
            added = false;
            foreach (var (id, record) in records)
            {
                cancel();
                // Records already accepted, records without entries, and empty dictionaries are
                // skipped, so an empty dictionary never becomes a container.
                if (result.Contains(id) || !record.TryGetProperty("entries", out var entries) ||
                    entries.GetArrayLength() == 0) continue;
                var common = record.GetProperty("common");
                // A dictionary carrying an extension handle, XData, or reactors that fail the
                // owning-dictionary check may hold other data, so it is never treated as a
                // container.
                if (common.GetProperty("extension_handle").ValueKind != JsonValueKind.Null ||
                    common.GetProperty("xdata").ValueKind != JsonValueKind.Null ||
                    !NativeTableSelectedFieldStorage364.ReactorsMatchOwningDictionary(record, records, cancel)) continue;
                var allOwned = true;
                foreach (var entry in entries.EnumerateArray())
                {
                    cancel();
                    var child = entry.GetProperty("handle").GetString();
                    // Every entry must be a valid owned edge to an approved field or to an already
                    // accepted container; a single failing entry disqualifies the whole
                    // dictionary.
                    if (!OwnedEdge(entry, id, records) || (!fields.Contains(child!) && !result.Contains(child!)))
                    {
                        allOwned = false;
                        break;
                    }
                }
                if (!allOwned) continue;
                result.Add(id);
                added = true;
            }
        }
        while (added);
        return result;
    }

    /// <summary>
    /// An edge counts only if the entry is marked owned, the child exists in this snapshot, and
    /// both the child's common owner_handle and the entry's own owner_handle name the parent.
    /// </summary>
    private static bool OwnedEdge(JsonElement entry, string parent, Dictionary<string, JsonElement> records)
    {
        return entry.GetProperty("owned").GetBoolean() &&
               records.TryGetValue(entry.GetProperty("handle").GetString()!, out var child) &&
               child.GetProperty("common").GetProperty("owner_handle").GetString() == parent &&
               entry.GetProperty("owner_handle").GetString() == parent;
    }

    private static JsonElement Entries(
        JsonElement record,
        Dictionary<string, JsonElement> records,
        HashSet<string> authorized,
        Action cancel)
    {
        var retained = new List<JsonElement>();
        foreach (var entry in record.GetProperty("entries").EnumerateArray())
        {
            cancel();
            // Drops only entries reaching an authorized handle through a valid owned edge and
            // keeps the rest in their original order. This lets before and after dictionaries be
            // compared while ignoring approved additions and removals.
            if (!authorized.Contains(entry.GetProperty("handle").GetString()!) || !OwnedEdge(entry, Id(record), records))
                retained.Add(entry.Clone());
        }
        return Wire.Element(retained);
    }

    private static void ExistingField(JsonElement before, JsonElement after, Action cancel)
    {
        var beforeCommon = before.GetProperty("common");
        var currentCommon = after.GetProperty("common");
        // The thrown details list common properties that changed or disappeared; properties only
        // added in after still trigger the throw but are not named.
        if (!Exact(beforeCommon, currentCommon)) throw new DomainException(
            "NATIVE_TABLE_MISMATCH",
            "Native formula editing changed an existing Field identity, owner, XData, extension or unrelated reactor.",
            false,
            new
            {
                Field = Id(before),
                ChangedCommonProperties = beforeCommon.EnumerateObject()
                    .Where(property => !currentCommon.TryGetProperty(property.Name, out var value) || !Exact(property.Value, value))
                    .Select(property => property.Name)
                    .ToArray()
            });
        var priorField = before.GetProperty("table_formula_field");
        var currentField = after.GetProperty("table_formula_field");
        foreach (var property in priorField.EnumerateObject())
        {
            cancel();
            // Only the field code and object reference code may differ for a field approved in
            // both snapshots.
            if (property.Name is "field_code" or "object_reference_code") continue;
            if (!currentField.TryGetProperty(property.Name, out var value) || !Exact(property.Value, value))
                throw Bad("Native formula editing changed unrequested readable Field settings or observation scope.");
        }
        // The loop above walks only prior properties, so this count check is what catches
        // properties newly added in after.
        if (priorField.EnumerateObject().Count() != currentField.EnumerateObject().Count())
            throw Bad("Native formula Field observation shape changed.");
    }

    public static void Verify(
        JsonElement before,
        JsonElement after,
        IEnumerable<string> selectedBefore,
        IEnumerable<string> selectedAfter,
        Action cancel)
    {
        cancel();
        var a = selectedBefore.ToHashSet(StringComparer.Ordinal);
        var b = selectedAfter.ToHashSet(StringComparer.Ordinal);
        var beforeRecords = Records(before, cancel);
        var afterRecords = Records(after, cancel);
        foreach (var id in a)
        {
            cancel();
            if (!beforeRecords.TryGetValue(id, out var record) || !Formula(record))
                throw Bad("Approved prior formula field is outside the actually observed table ownership graph.");
        }
        foreach (var id in b)
        {
            cancel();
            if (!afterRecords.TryGetValue(id, out var record) || !Formula(record))
                throw Bad("Approved final formula field is outside the actually observed table ownership graph.");
        }

        var beforeContainers = Containers(beforeRecords, a, cancel);
        var afterContainers = Containers(afterRecords, b, cancel);
        // Union of approved fields and containers from both snapshots; used to filter dictionary
        // entries on either side.
        var authorized = a.Concat(b).Concat(beforeContainers).Concat(afterContainers).ToHashSet(StringComparer.Ordinal);

        foreach (var property in before.EnumerateObject())
        {
            cancel();
            // Owned records and the extension are checked separately below; every other root
            // property must stay identical.
            if (property.Name is "owned" or "extension") continue;
            if (!after.TryGetProperty(property.Name, out var value) || !Exact(property.Value, value))
                throw Bad("Native formula editing changed the Table root identity/owner/XData or unrelated metadata.");
        }
        // Catches root properties added in after, which the loop over before's properties cannot
        // see.
        if (before.EnumerateObject().Count() != after.EnumerateObject().Count())
            throw Bad("Native Table metadata root shape changed.");
        var beforeExt = before.GetProperty("extension");
        var afterExt = after.GetProperty("extension");
        if (!Exact(beforeExt, afterExt))
        {
            // A changed extension is accepted only if each side is null or is a container in its
            // own snapshot.
            var compatible = beforeExt.ValueKind == JsonValueKind.Null || beforeContainers.Contains(beforeExt.GetString()!);
            compatible &= afterExt.ValueKind == JsonValueKind.Null || afterContainers.Contains(afterExt.GetString()!);
            if (!compatible) throw Bad("Native formula editing replaced an extension dictionary containing unrelated data.");
        }

        foreach (var (id, beforeRecord) in beforeRecords)
        {
            cancel();
            if (!afterRecords.TryGetValue(id, out var afterRecord))
            {
                // A record may vanish only if it was an approved prior field or a prior container.
                if (!a.Contains(id) && !beforeContainers.Contains(id)) throw Bad("Native formula editing lost a retained unrelated owned record.");
                continue;
            }
            // A field approved on both sides may change only its code properties; a field approved
            // on one side alone falls through to the exact checks below.
            if (Formula(beforeRecord) && a.Contains(id) && b.Contains(id))
            {
                ExistingField(beforeRecord, afterRecord, cancel);
            }
            else if (beforeRecord.TryGetProperty("entries", out _) && afterRecord.TryGetProperty("entries", out _))
            {
                // Dictionaries on both sides must keep common data, the hard-ownership flag, and
                // the order of unauthorized entries.
                if (!Exact(beforeRecord.GetProperty("common"), afterRecord.GetProperty("common")) ||
                    !Exact(beforeRecord.GetProperty("dictionary_hard_owned"), afterRecord.GetProperty("dictionary_hard_owned")) ||
                    !Exact(
                        Entries(beforeRecord, beforeRecords, authorized, cancel),
                        Entries(afterRecord, afterRecords, authorized, cancel)))
                    throw Bad("Native formula editing changed unrelated dictionary entries, order, hard ownership or metadata.");
            }
            else if (!Exact(beforeRecord, afterRecord))
            {
                throw Bad("Native formula editing changed an unselected native Field or unrelated owned record.");
            }
        }
        foreach (var id in afterRecords.Keys)
        {
            cancel();
            // A new record is allowed only if it is an approved final field or a final container.
            if (!beforeRecords.ContainsKey(id) && !b.Contains(id) && !afterContainers.Contains(id))
                throw Bad("Native formula editing introduced an unclassified owned record.");
        }
    }
}
