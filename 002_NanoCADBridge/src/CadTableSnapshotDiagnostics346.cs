/*
 * Keeps, per database and table, a SHA-256 digest for each observed snapshot field, so that a
 * later snapshot can be checked against a recorded state. Observe walks a snapshot through
 * Fingerprints into a path-to-digest map and stores it in one shared, byte-bounded cache, evicting
 * the oldest insertions first. Compare looks up the entry for the same key, requires its token to
 * match the expected one, fingerprints the current snapshot and lists the paths whose digests
 * differ. If either inventory went over its byte budget, the comparison is reported unavailable
 * rather than made from partial data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Per-table identity / field observations for the CAD-owned history diagnostics.
/// Bounded LRU keyed by database and table identity.
/// </summary>
internal static class CadTableSnapshotDiagnostics346
{
    /// <summary>
    /// Budget for one observation's estimated JSON size: 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    private const int ObservationBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Budget for the whole cache, measured as the summed serialized size of all stored observation
    /// envelopes.
    /// </summary>
    private const int CacheBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Budget for the serialized difference list returned by Compare.
    /// </summary>
    private const int DetailsBytes = 8192;

    // At most ~2 MiB JSON per observation; field digests only, no cell bodies.
    private sealed record Field(string path, string sha256);
    private sealed record Difference(string path, string expected_sha256, string current_sha256);
    private sealed record Observation(
        string Token,
        Dictionary<string, string> Fields,
        string Reason,
        int Bytes);
    private readonly record struct Key(nint Database, string Identity);
    /// <summary>
    /// Order is this entry's node in the cache's eviction list, kept so it can be unlinked in
    /// constant time when the entry is replaced.
    /// </summary>
    private sealed record Entry(Observation Value, LinkedListNode<Key> Order, int Bytes);

    private sealed class Cache
    {
        internal readonly object Gate = new();
        internal readonly Dictionary<Key, Entry> Entries = new();
        internal readonly LinkedList<Key> Order = new();
        internal int Bytes;
    }

    /// <summary>
    /// Single process-wide cache; every access to its members goes through Gate.
    /// </summary>
    private static readonly Cache Ledger = new();

    private static Observation Fingerprints(
        CadTableEditingReader.Snapshot snapshot, Action cancel)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // The running size starts at 256, so the fields can use at most 2,097,152 - 256 bytes in
        // all.
        var bytes = 256; // envelope / truncation margin
        var exhausted = false;
        void Add(string path, object? value)
        {
            cancel();
            if (exhausted) return;
            // The digest covers the value's JSON serialized with the shared wire options, so equal
            // digests mean equal serialized values.
            var leaf = JsonSerializer.SerializeToUtf8Bytes(value, NanoCAD.Contracts.Wire.Json);
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(leaf));
            // Upper bound including the per-line comma: such a comma can in no way be
            // omitted, so this can only over-estimate and can never exceed the budget.
            var line = JsonSerializer.SerializeToUtf8Bytes(
                new Field(path, digest), NanoCAD.Contracts.Wire.Json).Length + 1;
            // Example: at 2,097,000 bytes, a 200-byte line gives 2,097,200, which is over
            // 2,097,152, so the whole inventory is dropped. The long cast keeps the sum from
            // overflowing.
            if ((long)bytes + line > ObservationBytes)
            {
                // Whole inventory only; never an equality-capable subset.
                exhausted = true;
                fields.Clear();
                return;
            }
            bytes += line;
            fields.Add(path, digest);
        }
        // Objects are walked recursively: /format is observed like the rest of the object,
        // grids are observed one element at a time.
        void Observe(string path, JsonElement value)
        {
            cancel();
            // Scalars and arrays are hashed whole. Only a "format" object inside an object is
            // walked further; any other nested object becomes one digest.
            if (value.ValueKind != JsonValueKind.Object)
            {
                Add(path, value);
                return;
            }
            foreach (var inner in value.EnumerateObject())
            {
                cancel();
                if (exhausted) return;
                if (inner.Name == "format" && inner.Value.ValueKind == JsonValueKind.Object)
                    Observe(path + "/format", inner.Value);
                else if (inner.Name == "grids" && inner.Value.ValueKind == JsonValueKind.Array)
                {
                    var index = 0;
                    foreach (var grid in inner.Value.EnumerateArray())
                    {
                        cancel();
                        Add(path + "/grids/" + index++, grid);
                        if (exhausted) return;
                    }
                }
                else Add(path + "/" + inner.Name, inner.Value);
            }
        }
        // Field paths are unique per snapshot, so the Dictionary.Add below does not see the same
        // key twice.
        Add("/identity", snapshot.Identity);
        Add("/rows", snapshot.Rows);
        Add("/columns", snapshot.Columns);
        foreach (var inner in snapshot.Common.EnumerateObject())
        {
            cancel();
            if (exhausted) break;
            // Each row default is walked as its own subtree, so a change in one row shows up under
            // its own index.
            if (inner.Name == "row_defaults" && inner.Value.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var row in inner.Value.EnumerateArray())
                {
                    cancel();
                    Observe("/common/row_defaults/" + index++, row);
                    if (exhausted) break;
                }
                continue;
            }
            if (inner.Name == "properties") Observe("/common/properties", inner.Value);
            else Add("/common/" + inner.Name, inner.Value);
        }
        for (var i = 0; i < snapshot.RowHeights.Length && !exhausted; i++)
            Add("/row_heights/" + i, snapshot.RowHeights[i]);
        for (var i = 0; i < snapshot.ColumnWidths.Length && !exhausted; i++)
            Add("/column_widths/" + i, snapshot.ColumnWidths[i]);
        // Values and CellOverrides are read at each index of Cells, so they must be at least as
        // long as Cells.
        for (var i = 0; i < snapshot.Cells.Length && !exhausted; i++)
        {
            cancel();
            Observe("/cells/" + i, JsonSerializer.SerializeToElement(
                snapshot.Cells[i], NanoCAD.Contracts.Wire.Json));
            if (exhausted) break;
            Observe("/native_contents/" + i, JsonSerializer.SerializeToElement(
                snapshot.Values[i], NanoCAD.Contracts.Wire.Json));
            if (exhausted) break;
            Add("/cell_overrides/" + i, snapshot.CellOverrides[i]);
        }
        // Exhaustion submits no success-shaped "complete" inventory: it withholds both the
        // entries and any field test evidence (a partial subset could false-equality).
        if (exhausted) return new Observation(
            snapshot.Token, null, "Complete field fingerprints exceed the diagnostic byte budget; no partial field inventory is claimed.", 256);
        return new Observation(snapshot.Token, fields, null, bytes);
    }

    /// <summary>
    /// Names which observed fields differ between the table's last recorded observation with the
    /// expected token and its current snapshot, by field digest only. Without a recorded whole
    /// inventory for that token the comparison is reported unavailable, never guessed; the list is
    /// cut at the diagnostic byte budget and then marked truncated.
    /// </summary>
    internal static object Compare(Table table, CadTableEditingReader.Snapshot current, string expected, Action cancel)
    {
        cancel();
        // Every result shape has the same members, so callers can read status, differences,
        // truncated and reason without branching on type.
        object Unavailable(string reason) => new { status = "unavailable", expected_token = expected, current_token = current.Token, differences = Array.Empty<Difference>(), truncated = false, reason };
        if (table.ObjectId.IsNull || table.Database is not { } scopedDatabase) return Unavailable("The table is not database-resident.");
        var key = new Key(scopedDatabase.UnmanagedObject, current.Identity);
        Observation? before = null;
        lock (Ledger.Gate)
            if (Ledger.Entries.TryGetValue(key, out var entry)) before = entry.Value;
        // Reading an entry does not move it in the eviction order; only Observe does that.
        if (before is null || before.Token != expected) return Unavailable("No observation of the expected table state is retained.");
        // A recorded observation that went over budget keeps its reason but has no fields, so it
        // is passed on as unavailable.
        if (before.Fields is null) return Unavailable(before.Reason);
        var now = Fingerprints(current, cancel);
        if (now.Fields is null) return Unavailable(now.Reason);
        var differences = new List<Difference>();
        var bytes = 256;
        var truncated = false;
        // Sorting is ordinal, so "/cells/10" comes before "/cells/2". This keeps the output order
        // stable from one call to the next.
        foreach (var path in before.Fields.Keys.Union(now.Fields.Keys, StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal))
        {
            cancel();
            before.Fields.TryGetValue(path, out var old);
            now.Fields.TryGetValue(path, out var fresh);
            // A path present on only one side looks up null on the other side, so it is reported
            // with null in place of the missing digest.
            if (old == fresh) continue;
            var difference = new Difference(path, old!, fresh!);
            bytes += JsonSerializer.SerializeToUtf8Bytes(difference, NanoCAD.Contracts.Wire.Json).Length + 1;
            // Each difference costs its JSON length plus 1. Example: with 160-byte entries, 256 +
            // 161 * 49 = 8,145 fits, but the 50th entry reaches 8,306, so 49 are kept and
            // truncated is set.
            if (bytes > DetailsBytes) { truncated = true; break; }
            differences.Add(difference);
        }
        return new { status = "compared", expected_token = expected, current_token = current.Token, differences, truncated, reason = (string?)null };
    }

    /// <summary>
    /// Records the snapshot's fingerprints as the latest observation for its database and identity,
    /// replacing any earlier one. A later Compare with this snapshot's token can then use it.
    /// </summary>
    internal static void Observe(Table table, CadTableEditingReader.Snapshot snapshot, Action cancel)
    {
        cancel();
        if (table.ObjectId.IsNull || table.Database is not { } scopedDatabase) return;
        var key = new Key(scopedDatabase.UnmanagedObject, snapshot.Identity);
        // A zero native database handle is not stored, so it can never become a cache key.
        if (key.Database == IntPtr.Zero) return;
        Observation observation = Fingerprints(snapshot, cancel);
        cancel();
        // The cost charged to the cache is this envelope's serialized size, not the Bytes estimate
        // held in the observation.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                database = key.Database.ToString("X"),
                identity = key.Identity,
                token = observation.Token,
                fields = observation.Fields,
                reason = observation.Reason,
            }, NanoCAD.Contracts.Wire.Json).Length;
        // An envelope that alone exceeds the cache budget is not stored, and any earlier entry for
        // the key is left in place.
        if (bytes > CacheBytes) return;
        var cache = Ledger;
        lock (cache.Gate)
        {
            // A replaced key first gives back its bytes and list node, so it is re-added at the
            // tail as the newest entry.
            if (cache.Entries.Remove(key, out var existing))
            {
                cache.Bytes -= existing.Bytes;
                cache.Order.Remove(existing.Order);
            }
            // Evicts from the head, which holds the oldest insertion. Example: at 7 MiB with a 1.5
            // MiB envelope arriving, entries are removed until at most 6.5 MiB remains.
            while ((long)cache.Bytes + bytes > CacheBytes && cache.Order.First is { } coldest)
            {
                cancel();
                var removed = cache.Entries[coldest.Value];
                cache.Bytes -= removed.Bytes;
                cache.Entries.Remove(coldest.Value);
                cache.Order.RemoveFirst();
            }
            cancel();
            // The tail always holds the most recently observed key, keeping list order and
            // dictionary contents matched one to one.
            var order = cache.Order.AddLast(key);
            cache.Entries.Add(key, new Entry(observation, order, bytes));
            cache.Bytes += bytes;
        }
    }
}
