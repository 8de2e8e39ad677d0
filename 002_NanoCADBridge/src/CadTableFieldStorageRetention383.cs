/*
 * Snapshots Field storage records that a native deletion must leave alone, then checks they are
 * unchanged. Capture serializes each live record into JSON keyed by ObjectId. Verify captures
 * again for the same ids within the given transaction and demands the same count and identical
 * serialized JSON per id. Failures throw a DomainException with code
 * UNSUPPORTED_TABLE_FIELD_DELETION.
 */
namespace NanoCADBridge;

using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

internal static partial class CadTableFieldStorageRetention383
{
    /// <summary>
    /// An id counts as live only if it is non-null, valid and neither erased nor effectively
    /// erased.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Maps a null id to null instead of a handle string, so a missing owner or extension
    /// dictionary serializes as null.
    /// </summary>
    private static string? Reference(ObjectId id) => id.IsNull ? null : Id(id);
    private static void Need(bool value, string message, object? details = null)
    {
        if (!value) throw new DomainException("UNSUPPORTED_TABLE_FIELD_DELETION", message, false, details);
    }

    /// <summary>
    /// Serializes each live record of the kept Field storage: identity, owner, type, extension,
    /// xdata and persistent reactors, with the Field definition, dictionary entries or Xrecord
    /// data. Records that are no longer live are left out, so Verify sees them in the count.
    /// </summary>
    internal static Dictionary<ObjectId, JsonElement> Capture(Table table, IEnumerable<ObjectId> ids, Teigha.DatabaseServices.Transaction tr, Action cancel, Action<string, string>? trace = null)
    {
        var result = new Dictionary<ObjectId, JsonElement>();
        // One budget spans the whole capture, so xdata, Xrecord data and each finished record all
        // add to the same running total.
        var budget = new ModelInventoryBudget(cancel);
        foreach (var id in ids)
        {
            cancel();
            if (!Live(id)) continue;
            trace?.Invoke("retained_storage.capture", Id(id));
            var item = tr.GetObject(id, OpenMode.ForRead);
            Need(ProjectionIntegrity.Local(item, table), "Retained Field storage is foreign to the Table's drawing.", new { handle = Id(id) });
            using var xdata = item.XData; using var reactors = item.GetPersistentReactorIds();
            // Reactor handles are sorted ordinally, so only the set of reactors is compared and
            // not their order; dictionary entries below keep enumeration order, so reordering them
            // counts as a change.
            var common = new { handle = Id(id), owner_handle = Reference(item.OwnerId), runtime_type = item.GetType().FullName, extension_handle = Reference(item.ExtensionDictionary), xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add), reactors = reactors.Cast<ObjectId>().Select(Id).OrderBy(static value => value, StringComparer.Ordinal).ToArray() };
            JsonElement record;
            if (item is Field field) record = Wire.Element(new { common, definition = CadTableContentsReader364.Definition(field) });
            else if (item is DBDictionary dictionary) record = Wire.Element(new { common, hard_owner_flag = dictionary.TreatElementsAsHard, entries = dictionary.Cast<DBDictionaryEntry>().Select(entry => new { key = entry.Key, handle = Reference(entry.Value) }).ToArray() });
            else if (item is Xrecord xrecord) { using var data = xrecord.Data; record = Wire.Element(new { common, translation = xrecord.XlateReferences, merge_style = xrecord.MergeStyle.ToString(), data = data is null ? null : NativeOwnedMetadata.Buffer(data, cancel, budget.Add) }); }
            else record = Wire.Element(new { common });
            budget.Add(record);
            // Dictionary.Add throws if ids contains the same id twice.
            result.Add(id, record);
        }
        return result;
    }

    internal static void Verify(Table table, IReadOnlyDictionary<ObjectId, JsonElement> before, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        // Reusing before.Keys means records created since the capture are not seen, while a record
        // no longer live drops out of after and makes the counts differ.
        var after = Capture(table, before.Keys, tr, cancel);
        Need(after.Count == before.Count, "Native content removal changed the nonretirable storage/dependency inventory.", new { before = before.Count, after = after.Count });
        foreach (var (id, record) in before)
        {
            cancel();
            Need(after.TryGetValue(id, out var observed) && JsonSerializer.Serialize(record, Wire.Json) == JsonSerializer.Serialize(observed, Wire.Json),
                 "Native content removal changed nonretirable Field definition/children, owned data or persistent references.",
                 new { handle = Id(id), type = record.GetProperty("common").GetProperty("runtime_type").GetString() });
        }
    }
}
