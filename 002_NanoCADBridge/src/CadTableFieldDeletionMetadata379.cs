/*
 * Checks, after a native Table Field deletion, that the before and after snapshots differ only in
 * the ways the selection allows, throwing a DomainException with code NATIVE_TABLE_MISMATCH at the
 * first difference. Verify drives everything. It checks that the selected Fields left every slot,
 * compares Table metadata property by property, then walks the union of record handles from both
 * snapshots. Common, Entries and Carrier normalize records first: they blank retired extension
 * handles, drop retired owned dictionary entries and map carrier bindings to original content
 * indices. Exact then tests equality on the serialized JSON.
 */
namespace NanoCADBridge;

using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

internal static class CadTableFieldDeletionMetadata379
{
    /// <summary>
    /// Equality means identical JSON text under Wire.Json, so property order and array order both
    /// count as differences.
    /// </summary>
    private static bool Exact(object first, object second) => JsonSerializer.Serialize(first, Wire.Json) == JsonSerializer.Serialize(second, Wire.Json);
    private static void Need(bool value, string message, object? details = null)
    {
        if (!value) throw new DomainException("NATIVE_TABLE_MISMATCH", message, false, details);
    }

    /// <summary>
    /// Returns a copy of the record's common block with extension_handle set to null when it names
    /// a retired handle, so a record whose extension dictionary was retired compares equal to one
    /// that never had it.
    /// </summary>
    private static JsonElement Common(JsonElement record, HashSet<string> retired)
    {
        var common = JsonNode.Parse(record.GetProperty("common").GetRawText())!.AsObject();
        var extension = common["extension_handle"]?.GetValue<string>();
        if (extension is not null && retired.Contains(extension)) common["extension_handle"] = null;
        return Wire.Element(common);
    }

    /// <summary>
    /// True only when the edge says it is owned, names parent as owner, and the child it points at
    /// exists in records and itself reports parent as owner; an entry whose child is missing or
    /// owned elsewhere counts as not owned.
    /// </summary>
    private static bool Owned(JsonElement edge, string parent, IReadOnlyDictionary<string, JsonElement> records)
        => edge.GetProperty("owned").GetBoolean()
        && edge.GetProperty("owner_handle").GetString() == parent
        && records.TryGetValue(edge.GetProperty("handle").GetString()!, out var child)
        && child.GetProperty("common").GetProperty("owner_handle").GetString() == parent;

    /// <summary>
    /// Lists the record's entries in order, dropping each one whose handle is retired and which
    /// Owned confirms this record owns; a retired handle that is only referenced stays in the list.
    /// </summary>
    private static JsonElement Entries(JsonElement record, IReadOnlyDictionary<string, JsonElement> records, HashSet<string> retired, Action cancel)
    {
        var entries = new List<JsonElement>();
        var parent = CadTableFieldDeletion379.Id(record);
        foreach (var entry in record.GetProperty("entries").EnumerateArray())
        {
            cancel();
            if (retired.Contains(entry.GetProperty("handle").GetString()!) && Owned(entry, parent, records)) continue;
            entries.Add(entry.Clone());
        }
        return Wire.Element(entries);
    }

    /// <summary>
    /// Validates one MText cell carrier against a snapshot and returns its normalized form. Each
    /// binding must name an in-range row, column and content index, appear only once, and match
    /// both the carrier's field and the slot's field. origins maps the snapshot's content indices
    /// back to pre-deletion ones, so both sides are expressed the same way.
    /// </summary>
    private static JsonElement Carrier(JsonElement record, CadTableContentsReader364.Snapshot snapshot, int[][] origins,
                                       HashSet<string> selected, HashSet<string> retired, Action cancel)
    {
        var common = record.GetProperty("common");
        var carrier = record.GetProperty("table_cell_mtext_owner");
        // The table handle is the part of snapshot.Identity before the first colon, and the
        // carrier's block must be the record's own owner.
        Need(common.GetProperty("runtime_type").GetString() == "Teigha.DatabaseServices.MText"
             && carrier.GetProperty("table_handle").GetString() == snapshot.Identity.Split(':')[0]
             && carrier.GetProperty("block_handle").GetString() == common.GetProperty("owner_handle").GetString(),
             "Actual native carrier identity/owner differs from its retained Table layout.");
        var field = carrier.GetProperty("field_handle").GetString();
        var survivors = new List<object>();
        var matching = 0;
        var reported = new HashSet<(int, int, int)>();
        foreach (var binding in carrier.GetProperty("cell_bindings").EnumerateArray())
        {
            cancel();
            var row = binding.GetProperty("row").GetInt32();
            var column = binding.GetProperty("column").GetInt32();
            var index = binding.GetProperty("content_index").GetInt32();
            // Slots are stored row-major, so row 1, column 2 in a 3-column table is Contents[5]. A
            // carrier whose field is null fails here on its first binding.
            Need(field is not null && row >= 0 && row < snapshot.Rows && column >= 0 && column < snapshot.Columns
                 && index >= 0 && index < snapshot.Contents[(row * snapshot.Columns) + column].Length && reported.Add((row, column, index)),
                 "Native carrier repeats or misplaces a Field binding.");
            Need(snapshot.Contents[(row * snapshot.Columns) + column][index].field_handle == field
                 && binding.GetProperty("field_handle").GetString() == field,
                 "Native carrier binding differs from the actual current indexed slot.");
            matching++;
            // Bindings of selected Fields are dropped because they are expected to vanish; the
            // rest keep row and column but take the index mapped through origins, e.g.
            // origins[5][0] = 1 means slot 5's current first content was originally at index 1.
            if (!selected.Contains(field!)) survivors.Add(new
            {
                row,
                column,
                content_index = origins[(row * snapshot.Columns) + column][index],
                field_handle = field!
            });
        }
        // With no field there must be no bindings; otherwise the binding count must equal the
        // number of slots anywhere in the table holding that field, which catches a slot the
        // carrier fails to report.
        Need(field is null ? matching == 0 : matching == snapshot.Contents.SelectMany(slots => slots).Count(slot => slot.field_handle == field),
             "Native carrier does not expose every actual matching Field binding.");
        // The normalized copy drops cached_contents, uses Common for the common block, replaces
        // bindings with the survivors and clears field_handle when that field was selected, the
        // shape a carrier of a deleted field should have afterwards.
        var adjusted = JsonNode.Parse(record.GetRawText())!.AsObject();
        adjusted.Remove("cached_contents");
        adjusted["common"] = JsonNode.Parse(Common(record, retired).GetRawText());
        adjusted["table_cell_mtext_owner"]!["cell_bindings"] = JsonSerializer.SerializeToNode(survivors, Wire.Json);
        if (field is not null && selected.Contains(field)) adjusted["table_cell_mtext_owner"]!["field_handle"] = null;
        return Wire.Element(adjusted);
    }

    /// <summary>
    /// A carrier with no field, no xdata, no reactors and no extension dictionary; only such
    /// records may appear or disappear without being in the selection.
    /// </summary>
    private static bool Plain(JsonElement record)
        => record.TryGetProperty("table_cell_mtext_owner", out var carrier)
        && carrier.GetProperty("field_handle").ValueKind == JsonValueKind.Null
        && record.GetProperty("common").GetProperty("xdata").ValueKind == JsonValueKind.Null
        && record.GetProperty("common").GetProperty("reactors").GetArrayLength() == 0
        && record.GetProperty("common").GetProperty("extension_handle").ValueKind == JsonValueKind.Null;

    /// <summary>
    /// origins is indexed like after.Contents and gives each current content its pre-deletion
    /// index, while unchanged, the identity mapping, serves the before snapshot.
    /// </summary>
    internal static void Verify(CadTableContentsReader364.Snapshot before, CadTableContentsReader364.Snapshot after, int[][] origins,
                                CadTableFieldDeletion379.Selection selected, Action cancel)
    {
        var before_records = CadTableFieldDeletion379.Records(before, cancel);
        var after_records = CadTableFieldDeletion379.Records(after, cancel);
        var unchanged = before.Contents.Select(slots => Enumerable.Range(0, slots.Length).ToArray()).ToArray();
        foreach (var id in selected.Fields)
        {
            cancel();
            Need(after.Contents.SelectMany(slots => slots).All(slot => slot.field_handle != id), "Native DeleteContent left/reassigned the selected Field in a retained slot.", new { field_handle = id });
        }
        foreach (var metadata in before.Metadata.EnumerateObject())
        {
            cancel();
            // The owned property is skipped by name here but is still counted by the shape check
            // below.
            if (metadata.Name == "owned") continue;
            Need(after.Metadata.TryGetProperty(metadata.Name, out var observed), "Native deletion changed Table metadata observation shape.");
            if (metadata.Name == "extension")
            {
                // The extension may only disappear if it was retirable, or appear if the new one
                // is retirable; any other change fails.
                var extension_retired = metadata.Value.ValueKind == JsonValueKind.String && selected.Retirable.Contains(metadata.Value.GetString()!);
                var observed_retired = observed.ValueKind == JsonValueKind.String && selected.Retirable.Contains(observed.GetString()!);
                Need(Exact(metadata.Value, observed) || (extension_retired && observed.ValueKind == JsonValueKind.Null) || (observed_retired && metadata.Value.ValueKind == JsonValueKind.Null), "Native deletion replaced Table extension containing unrelated data.");
            }
            else
                Need(Exact(metadata.Value, observed), "Native deletion changed Table identity/owner/XData or unrelated persistent dependencies.", new { property = metadata.Name });
        }
        // Equal counts plus the name-by-name lookup above stop the after metadata from gaining
        // extra properties.
        var count = before.Metadata.EnumerateObject().Count();
        Need(count == after.Metadata.EnumerateObject().Count(), "Native deletion changed Table metadata shape.");
        foreach (var id in before_records.Keys.Concat(after_records.Keys).Distinct(StringComparer.Ordinal))
        {
            cancel();
            var had = before_records.TryGetValue(id, out var previous);
            var has = after_records.TryGetValue(id, out var current);
            var carrier_before = had && previous.TryGetProperty("table_cell_mtext_owner", out _);
            var carrier_after = has && current.TryGetProperty("table_cell_mtext_owner", out _);
            // A record present on one side only must be a lost retirable record or selected
            // carrier, or else Plain. If it is a carrier, Carrier still runs for its binding
            // checks against that side's snapshot and mapping, and its result is discarded.
            if (!had || !has)
            {
                var survivor = had ? previous : current;
                Need((had && (selected.Retirable.Contains(id) || selected.Carriers.Contains(id))) || Plain(survivor),
                     "Native Field deletion introduced/lost an unselected Field, sibling or unrelated owned record.",
                     new { id, direction = had ? "lost" : "introduced", type = survivor.GetProperty("common").GetProperty("runtime_type").GetString() });
                if (carrier_before || carrier_after) Carrier(survivor, had ? before : after, had ? unchanged : origins, selected.Fields, selected.Retirable, cancel);
                continue;
            }
            Need(carrier_before == carrier_after, "Native deletion changed an unrelated record into/out of an MText carrier.", new { id });
            // Retirable records that survived must keep their common block apart from a retired
            // extension; for Field definitions, xdata and reactors are ignored as well.
            if (selected.Retirable.Contains(id))
            {
                var snapshot_left = Common(previous, selected.Retirable);
                var snapshot_right = Common(current, selected.Retirable);
                var left = JsonNode.Parse(snapshot_left.GetRawText())!.AsObject();
                var right = JsonNode.Parse(snapshot_right.GetRawText())!.AsObject();
                var definition = selected.Definitions.Contains(id);
                if (definition)
                {
                    left.Remove("xdata"); right.Remove("xdata");
                    left.Remove("reactors"); right.Remove("reactors");
                }
                Need(Exact(Wire.Element(left), Wire.Element(right)), "Native cleanup changed a surviving selected storage identity/owner/XData/dependency.", new { id });
                // For a surviving dictionary, the after entries must be exactly the before entries
                // whose handles still exist, in the same order, so nothing was added or reordered.
                // A retirable non-dictionary must be a definition.
                if (previous.TryGetProperty("entries", out var entries_before) && current.TryGetProperty("entries", out var entries_after))
                {
                    var surviving = new List<JsonElement>();
                    foreach (var entry in entries_before.EnumerateArray())
                    {
                        cancel();
                        if (after_records.ContainsKey(entry.GetProperty("handle").GetString()!)) surviving.Add(entry.Clone());
                    }
                    Need(Exact(Wire.Element(surviving), entries_after) && Exact(previous.GetProperty("dictionary_hard_owned"), current.GetProperty("dictionary_hard_owned")),
                         "Native cleanup introduced/reordered foreign data or changed selected storage ownership.", new { id });
                }
                else Need(definition, "Native cleanup changed selected binding storage's observation kind.", new { id });
                continue;
            }
            // Unselected records: carriers compare in normalized form, dictionaries by common
            // block, hard-ownership flag and entries without retired owned children, and anything
            // else must serialize identically.
            if (carrier_before)
                Need(Exact(Carrier(previous, before, unchanged, selected.Fields, selected.Retirable, cancel), Carrier(current, after, origins, selected.Fields, selected.Retirable, cancel)),
                     "Native cleanup changed an unselected carrier Field, owner, XData, dependency or dictionary path.", new { id });
            else if (previous.TryGetProperty("entries", out _) && current.TryGetProperty("entries", out _))
                Need(Exact(Common(previous, selected.Retirable), Common(current, selected.Retirable))
                     && Exact(previous.GetProperty("dictionary_hard_owned"), current.GetProperty("dictionary_hard_owned"))
                     && Exact(Entries(previous, before_records, selected.Retirable, cancel), Entries(current, after_records, selected.Retirable, cancel)),
                     "Native deletion changed unrelated dictionary data/entries/order/ownership.", new { id });
            else Need(Exact(previous, current), "Native deletion changed an unselected Field/settings/layout block or unrelated owned metadata.", new { id });
        }
    }
}
