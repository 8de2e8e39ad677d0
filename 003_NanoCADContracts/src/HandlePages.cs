/*
 * Serves a list of entity handles in pages, with one sorted snapshot of the handles per query.
 * First sorts the handles and returns page one. If more remain, it keeps the snapshot and hands
 * back an HMAC-signed cursor. Next checks that cursor against the document, filter, revision and
 * selection before continuing from the saved position. Snapshots are dropped after two idle
 * minutes or when their estimated total passes 8 MiB. All state lives in unsynchronized
 * collections shared by both calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Retains a stable sorted-handle query snapshot between read-only pages.</summary>
public sealed class HandlePages<T> where T : class
{
    /// <summary>
    /// The signing key is random for each instance, so a cursor issued by one instance fails the
    /// signature check on any other.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Maps a snapshot Id to its node in _recent. RemoveOldest updates both collections together so
    /// they never disagree.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Snapshot>> _snapshots =
        new();
    /// <summary>
    /// Ordered from least to most recently used. Next moves a node to the end when it is used.
    /// </summary>
    private readonly LinkedList<Snapshot> _recent = new();
    /// <summary>
    /// Running sum of the RetainedBytes estimates for every stored snapshot, checked against the 8
    /// MiB cap in First.
    /// </summary>
    private long _retainedBytes;
    private readonly Func<T, int> _measure;
    private readonly Func<DateTime> _now;

    public HandlePages(Func<DateTime>? now = null, Func<T, int>? measure = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
        // By default an item's cost is the length of its UTF-8 JSON under Wire.Json.
        _measure = measure ??
                   ((Func<T, int>)(item =>
                       JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json)
                           .Length));
    }

    public Page First(
        string document,
        string revision,
        string? selection,
        string filter,
        IEnumerable<ulong> handles,
        int size,
        Func<ulong, T> read,
        Func<bool>? yield = null)
    {
        Expire();
        ulong[] ordered = handles.ToArray();
        // Sorting ascending fixes each handle's position, so the offset in a cursor points to the
        // same handle on later calls.
        Array.Sort(ordered);
        Snapshot snapshot = new(
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            document,
            revision,
            selection,
            filter,
            ordered,
            _now().AddMinutes(2));
        Page page = Slice(snapshot, 0, 0, size, read, yield);
        // A first page that already covers every handle needs no snapshot and no cursor.
        if (!page.complete)
        {
            long bytes = RetainedBytes(snapshot);
            // Evicts the oldest snapshots until the new one fits. A single snapshot over 8 MiB
            // empties the list and is still stored.
            while (_recent.First is not null &&
                   _retainedBytes + bytes > 8L * 1024L * 1024L)
            {
                RemoveOldest();
            }

            _snapshots.Add(snapshot.Id, _recent.AddLast(snapshot));
            _retainedBytes += bytes;
        }

        return page;
    }

    public Page Next(
        string cursor,
        string document,
        string revision,
        string? selection,
        string filter,
        int size,
        Func<ulong, T> read,
        Func<bool>? yield = null)
    {
        Expire();
        // A cursor is 112 hex characters: a 32-character Id, 8 for the offset, 8 for the matched
        // count, then 64 for the HMAC-SHA256 of the first 48.
        if (cursor.Length != 48 + 32 + 16 + 16 ||
            cursor.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new DomainException(
                "INVALID_CURSOR",
                "Malformed cursor.",
                false);
        }

        using HMACSHA256 hmac = new(_key);
        byte[] payload = Convert.FromHexString(cursor[..48]);
        byte[] actual = Convert.FromHexString(cursor[48..]);
        // A fixed-time comparison keeps the check from revealing how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(
                hmac.ComputeHash(payload),
                actual))
        {
            throw new DomainException(
                "INVALID_CURSOR",
                "Cursor signature is invalid.",
                false);
        }

        // Ids come upper-case from ToHexString, and hex parsing accepts either case, so a
        // lower-case cursor still finds its snapshot.
        if (!_snapshots.TryGetValue(
                cursor[..32].ToUpperInvariant(),
                out LinkedListNode<Snapshot>? node))
        {
            throw new DomainException(
                "CURSOR_EXPIRED",
                "Query cursor expired; start a new query.",
                false);
        }

        Snapshot snapshot = node.Value;
        if (snapshot.Document != document || snapshot.Filter != filter)
        {
            throw new DomainException(
                "INVALID_CURSOR",
                "Document or filters changed.",
                false);
        }

        // Revision and selection mismatches pass true, while the malformed and expired cases pass
        // false.
        if (snapshot.Revision != revision)
        {
            throw new DomainException(
                "STALE_DOCUMENT",
                "Drawing changed since the first page.",
                true);
        }

        if (snapshot.Selection != selection)
        {
            throw new DomainException(
                "STALE_SELECTION",
                "Selection changed since the first page.",
                true);
        }

        uint offset = uint.Parse(cursor[32..40], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
        uint matched = uint.Parse(cursor[40..48], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
        // Cursors are only issued before the end, so the offset must be below the handle count.
        // Each counted item used up one position, so matched cannot exceed offset.
        if (offset >= snapshot.Handles.Length || matched > offset)
        {
            throw new DomainException(
                "INVALID_CURSOR",
                "Invalid cursor position.",
                false);
        }

        // Extends the expiry and moves the node to the end, so Expire and eviction reach it last.
        node.Value = snapshot with { Expires = _now().AddMinutes(2) };
        _recent.Remove(node);
        _recent.AddLast(node);
        return Slice(
            snapshot,
            (int)offset,
            (int)matched,
            size,
            read,
            yield);
    }

    private Page Slice(
        Snapshot snapshot,
        int offset,
        int matched,
        int size,
        Func<ulong, T> read,
        Func<bool>? yield)
    {
        if (size < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        List<T> page = [];
        // 2048 bytes are set aside for the rest of the response. Each item adds its length plus
        // one for a separator. The cap is 236 KiB, which is 241,664 bytes.
        int bytes = 2048;
        int startOffset = offset;
        while (offset < snapshot.Handles.Length && page.Count < size)
        {
            // Yield is only consulted after at least one handle is used, so every call moves
            // forward.
            if (offset > startOffset && yield is not null && yield())
            {
                break;
            }

            T? item = read(snapshot.Handles[offset]);
            // A handle that reads as null is skipped. The offset still advances, but matched does
            // not.
            if (item is not null)
            {
                int itemBytes = _measure(item) + 1;
                if (bytes + itemBytes > 236L * 1024L)
                {
                    // An oversized first item throws, because breaking here would return an empty
                    // page with the same cursor again.
                    if (page.Count == 0)
                    {
                        throw new DomainException(
                            "ENTITY_TOO_LARGE",
                            "One entity summary exceeds the response byte budget.",
                            false);
                    }

                    break;
                }

                bytes += itemBytes;
                page.Add(item);
                matched++;
            }

            offset++;
        }

        // Example: five handles, size 2, and index 1 reads null. The page reads indexes 0 to 2,
        // returns two items, and ends with offset 3 and matched 2.
        bool complete = offset == snapshot.Handles.Length;
        string? next = null;
        if (!complete)
        {
            string payload = snapshot.Id +
                             offset.ToString("X8",
                                 CultureInfo.InvariantCulture) +
                             matched.ToString("X8",
                                 CultureInfo.InvariantCulture);
            using HMACSHA256 hmac = new(_key);
            next = payload +
                   Convert.ToHexString(hmac.ComputeHash(
                       Convert.FromHexString(payload)));
        }

        // Matched accumulates across pages, so total_count is only reported on the final page.
        return new(
            page.ToArray(),
            complete ? matched : null,
            page.Count,
            complete,
            next,
            snapshot.Selection);
    }

    private static long RetainedBytes(Snapshot s)
    {
        // Estimates 256 bytes of overhead, 8 bytes per handle and 2 bytes per string character.
        // For example, 1000 handles with 48 characters of strings give 256 + 8000 + 96 = 8352.
        return 256L + ((long)s.Handles.Length * 8L) +
               (2L * (s.Id.Length + s.Document.Length + s.Revision.Length +
                      (s.Selection?.Length ?? 0) + s.Filter.Length));
    }

    private void RemoveOldest()
    {
        Snapshot oldest = _recent.First!.Value;
        _recent.RemoveFirst();
        _snapshots.Remove(oldest.Id);
        _retainedBytes -= RetainedBytes(oldest);
    }

    private void Expire()
    {
        DateTime instant = _now();
        // Expiry is checked from the front only, and this relies on the least recently used
        // snapshots also expiring first.
        while (_recent.First is { } oldest && oldest.Value.Expires <= instant)
        {
            RemoveOldest();
        }
    }

    private sealed record Snapshot(
        string Id,
        string Document,
        string Revision,
        string? Selection,
        string Filter,
        ulong[] Handles,
        DateTime Expires);

    public sealed record Page(
        T[] items,
        int? total_count,
        int returned_count,
        bool complete,
        string? next_cursor,
        string? selection_revision);
}
