/*
 * Normalizes formula-ownership metadata so that observations of a table from before and after an
 * edit can be compared. For each owned entry that carries table content, Comparable checks that
 * entry against the snapshot's identity, size, style and formula Fields. It then replaces the
 * per-cell bindings with a deduplicated list of Field records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

static class CadTableFormulaMetadata360
{
    static void Need(bool value, string message) { if (!value) throw new NanoCAD.Contracts.DomainException("NATIVE_TABLE_MISMATCH", message, false); }
    internal static JsonElement Comparable(JsonElement metadata, CadTableEditingReader.Snapshot snapshot, Action cancel)
    {
        // Works on a parsed copy, so the caller's JsonElement is left unchanged, and entries
        // without a table_content_owner object pass through untouched.
        var copy = JsonNode.Parse(metadata.GetRawText())!.AsObject();
        foreach (JsonNode? node in copy["owned"]!.AsArray())
        {
            cancel();
            var owner = node!.AsObject();
            if (owner["table_content_owner"] is not JsonObject content)
                continue;
            // The table handle is compared with the normalized part of the snapshot identity
            // before the first colon.
            Need(content["table_handle"]!.GetValue<string>() == NanoCAD.Contracts.Validation.NormalizeHandle(snapshot.Identity.Split(':')[0]) && content["rows"]!.GetValue<int>() == snapshot.Rows && content["columns"]!.GetValue<int>() == snapshot.Columns && content["table_style_handle"]!.GetValue<string>() == snapshot.Common.GetProperty("table_style_handle").GetString(), "Native TableContent observation does not match the retained Table snapshot.");
            var types = new JsonArray();
            var seenRecords = new HashSet<string>(StringComparer.Ordinal);
            var seen = new HashSet<(int, int)>();
            foreach (JsonNode? slotNode in owner["field_bindings"]!.AsArray())
            {
                cancel();
                var slot = slotNode!.AsObject();
                var row = slot["row"]!.GetValue<int>();
                var column = slot["column"]!.GetValue<int>();
                Need(row >= 0 && column >= 0 && row < snapshot.Rows && column < snapshot.Columns && seen.Add((row, column)), "Native TableContent repeats or misplaces a formula Field slot.");
                var actual = snapshot.Values[checked(row * snapshot.Columns + column)]?.native_formula_field;
                // Each slot must match the snapshot's Field at that cell by handle, owner and
                // runtime type. Its owned flag must equal whether that owner is this entry's own
                // handle.
                Need(actual is not null && actual.handle == slot["handle"]!.GetValue<string>() && actual.owner_handle == slot["owner_handle"]!.GetValue<string>() && actual.runtime_type == slot["runtime_type"]!.GetValue<string>() && slot["owned"]!.GetValue<bool>() == (actual.owner_handle == owner["common"]!["handle"]!.GetValue<string>()), "Native TableContent field slot is outside its actual Table formula snapshot.");
                var record = slot["handle"]!.GetValue<string>();
                // Records are deduplicated by Field handle, so two cells bound to one Field give a
                // single entry while both cells still count in seen.
                if (seenRecords.Add(record))
                    types.Add(new JsonObject { ["handle"] = record, ["owner_handle"] = slot["owner_handle"]!.GetValue<string>(), ["runtime_type"] = slot["runtime_type"]!.GetValue<string>(), ["owned"] = slot["owned"]!.GetValue<bool>() });
            }
            // Every snapshot cell with a formula Field must appear as a slot, so three such cells
            // with only two slots fail here.
            Need(seen.Count == snapshot.Values.Count(value => value?.native_formula_field is not null), "Native TableContent does not retain every actual Table formula Field binding.");
            owner.Remove("table_content_owner");
            owner.Remove("field_bindings");
            owner["dictionary_hard_owned"] = null;
            owner["entries"] = types;
        }
        return NanoCAD.Contracts.Wire.Element(copy);
    }
}
