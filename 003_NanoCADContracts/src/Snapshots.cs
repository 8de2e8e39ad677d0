/*
 * Pages through a sorted copy of a query result that is held for 60 seconds. The first call stores
 * the copy and returns the first page, plus a signed cursor if more items remain. Each later call
 * checks that cursor and the caller's document, filter, revision and selection before it returns
 * the next slice. Stored copies share one dictionary that holds at most two, and every call first
 * drops the expired ones. Snapshots adapts this for entity summaries keyed by their handle and
 * converts each page to Page.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Generic snapshot-pagination mechanism: deterministic handle ordering, a 60-second snapshot, and HMAC cursors bound to exact filter/revision/selection state.</summary>
public sealed class SnapshotPages<T>(Func<T, string> handle, Func<DateTime>? now = null) {
    private sealed record Snapshot(string Id, string DocumentId, string Revision, string SelectionRevision, string Filter, T[] Items, DateTime Expires);
    private readonly Func<DateTime> _now = now ?? (() => DateTime.UtcNow);
    private readonly Dictionary<string, Snapshot> _snapshots = [];
    /// <summary>
    /// The key is made once per instance and Clear keeps it, so cursors from another instance fail
    /// the signature check.
    /// </summary>
    private readonly byte[] _cursorKey = RandomNumberGenerator.GetBytes(32);

    public void Clear() => _snapshots.Clear();

    public SnapshotPage<T> First(string documentId, string revision, string selectionRevision, string filter,
        T[] items, int pageSize)
    {
        // The actual encoded payload budget, independent of per-entity serializer work.
        if (JsonSerializer.SerializeToUtf8Bytes(items, Wire.Json).Length > 8 * 1024 * 1024)
            throw new DomainException("QUERY_LIMIT_EXCEEDED", "Snapshot exceeds its actual 8MiB serialized-byte budget; narrow the query.", false, null);
        return First(documentId, revision, selectionRevision, filter, items, pageSize,
            static item => item);
    }

    public SnapshotPage<TResult> First<TResult>(string documentId, string revision, string selectionRevision, string filter,
        T[] items, int pageSize, Func<T, TResult> read)
    {
        Expire();
        // Evicts the snapshot that expires soonest until one is left, so that at most two exist
        // after the add.
        while (_snapshots.Count >= 2)
            Remove(_snapshots.Values.OrderBy(s => s.Expires).First().Id);
        Snapshot snapshot = new(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), documentId, revision,
            selectionRevision, filter, items.OrderBy(i => ulong.Parse(handle(i), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)).ToArray(), _now().AddSeconds(60));
        _snapshots.Add(snapshot.Id, snapshot);
        return Slice(snapshot, 0, pageSize, read);
    }

    public SnapshotPage<T> Next(string cursor, string documentId, string revision, string selectionRevision,
        string filter, int pageSize) => Next(cursor, documentId, revision, selectionRevision, filter, pageSize,
            static item => item);

    public SnapshotPage<TResult> Next<TResult>(string cursor, string documentId, string revision, string selectionRevision,
        string filter, int pageSize, Func<T, TResult> read)
    {
        Expire();
        // A cursor is 32 hex characters of snapshot id, then 8 of offset, then a 64-character
        // HMAC-SHA256 of those 20 bytes, for 104 in all.
        if (cursor.Length != 104 || !cursor.All(Uri.IsHexDigit))
            throw new DomainException("INVALID_CURSOR", "Malformed cursor.", false, null);
        byte[] data = Convert.FromHexString(cursor[..40]);
        using HMACSHA256 hmac = new(_cursorKey);
        // The signature is checked before any snapshot lookup, so an altered id or offset is
        // rejected as invalid rather than expired.
        if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(data), Convert.FromHexString(cursor[40..])))
            throw new DomainException("INVALID_CURSOR", "Cursor signature is invalid.", false, null);
        // Ids are stored in uppercase hex, and the HMAC covered decoded bytes, so a lowercase
        // cursor still matches.
        string id = cursor[..32].ToUpperInvariant();
        int offset = checked((int)uint.Parse(cursor[32..40], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
        if (!_snapshots.TryGetValue(id, out Snapshot? snap))
            throw new DomainException("CURSOR_EXPIRED", "Snapshot expired/evicted; start a new query.", false, null);
        if (snap.DocumentId != documentId || snap.Filter != filter)
            throw new DomainException("INVALID_CURSOR", "Document or filters differ from the original cursor request.", false, null);
        // The stale cases pass true as the third argument, unlike the other failures.
        if (snap.Revision != revision)
            throw new DomainException("STALE_DOCUMENT", "The document changed since this snapshot.", true, null);
        if (snap.SelectionRevision != selectionRevision)
            throw new DomainException("STALE_SELECTION", "The implied selection changed since this snapshot.", true, null);
        // A cursor is only issued for an offset below the item count, so any other offset is
        // rejected.
        if (offset < 0 || offset >= snap.Items.Length)
            throw new DomainException("INVALID_CURSOR", "Invalid cursor position.", false, null);
        return Slice(snap, offset, pageSize, read);
    }

    private SnapshotPage<TResult> Slice<TResult>(Snapshot snapshot, int offset, int pageSize, Func<T, TResult> read)
    {
        List<TResult> summaries = [];
        // The budget is 262144 minus 20480, or 241664 bytes. Each item costs its JSON length plus
        // one, so 1000-byte items fit 239 to a page, because 2048 + 239 × 1001 = 241287.
        int serialized = 2048; // reserved envelope/wrapper headroom
        foreach (T item in snapshot.Items.Skip(offset).Take(pageSize))
        {
            TResult value = read(item);
            int bytes = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
            if (serialized + bytes > 262_144 - 20 * 1024)
                break;
            summaries.Add(value);
            serialized += bytes;
        }
        // An empty page would issue a cursor to the same offset, and paging would never advance. A
        // pageSize of zero with items remaining also throws here.
        if (summaries.Count == 0 && offset < snapshot.Items.Length)
            throw new DomainException("ENTITY_TOO_LARGE", "An entity summary exceeds the response budget.", false, null);
        int next = offset + summaries.Count;
        string? nextCursor = null;
        if (next < snapshot.Items.Length)
        {
            string data = snapshot.Id + next.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            using HMACSHA256 hmac = new(_cursorKey);
            nextCursor = data + Convert.ToHexString(hmac.ComputeHash(Convert.FromHexString(data)));
        }
        // complete is true exactly when no further cursor was issued.
        return new SnapshotPage<TResult>(summaries.ToArray(), snapshot.Items.Length, summaries.Count, nextCursor == null, nextCursor, snapshot.SelectionRevision);
    }

    private void Expire()
    {
        // The ids are copied to an array first because the dictionary can't be changed while it is
        // being enumerated.
        foreach (string id in _snapshots.Values.Where(s => s.Expires <= _now()).Select(s => s.Id).ToArray())
            Remove(id);
    }

    private void Remove(string id) => _snapshots.Remove(id);
}

/// <summary>
/// Wraps SnapshotPages for entity summaries, ordered by the handle of each summary's ref.
/// </summary>
public sealed class Snapshots
{
    private readonly SnapshotPages<EntitySummary> _pages;

    public Snapshots(Func<DateTime>? now = null) =>
        _pages = new SnapshotPages<EntitySummary>(i => i.@ref.handle, now);

    public void Clear() => _pages.Clear();
    private static Page Convert(SnapshotPage<EntitySummary> p) =>
        new(p.items, p.total_count, p.returned_count, p.complete, p.next_cursor, p.selection_revision);
    public Page First(string doc, string revision, string selection, string filter, EntitySummary[] items, int size) =>
        Convert(_pages.First(doc, revision, selection, filter, items, size));
    public Page Next(string cursor, string doc, string revision, string selection, string filter, int size) =>
        Convert(_pages.Next(cursor, doc, revision, selection, filter, size));
}
