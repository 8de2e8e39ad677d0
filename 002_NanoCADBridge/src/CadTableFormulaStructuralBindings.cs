/*
 * Checks whether a native table formula binding recorded before a structural edit still holds
 * afterwards, and builds size-bounded diagnostics when it does not. Matches compares two role JSON
 * records against a list of Slot pairs, each tying a recorded cell and Field handle to a final
 * cell and Field handle. On disagreement, Mismatch packs both records and their differing paths
 * into a DomainException. Diagnostics walks each slot's Field owner chain in before and after
 * snapshots through Chain, optionally describing new reactors through a caller-supplied callback;
 * ReactorTarget builds one such description. Oversize payloads are replaced by their byte size and
 * SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadTableFormulaStructuralBindings
{
    /// <summary>
    /// True only when both roles name the same table, block and scope, every slot's actual formula
    /// means the same as its planned one, and each role's cell bindings are exactly the slots'
    /// before or after positions.
    /// </summary>
    internal static bool Matches(
        JsonElement oldRole,
        JsonElement actualRole,
        IReadOnlyList<Slot> slots,
        Action cancel)
    {
        if (oldRole.GetProperty("table_handle").GetString() !=
            actualRole.GetProperty("table_handle").GetString() ||
            oldRole.GetProperty("block_handle").GetString() !=
            actualRole.GetProperty("block_handle").GetString() ||
            oldRole.GetProperty("scope").GetString() != actualRole.GetProperty("scope").GetString())
        {
            return false;
        }

        // An empty slot list never matches, so a role with no bindings cannot pass by default.
        if (slots.Count == 0 || slots.Any(slot => slot.Actual is null ||
            !NativeTableFormula343.SameMeaning(slot.Planned, slot.Actual, cancel)))
        {
            return false;
        }

        // Set equality ignores order and duplicates: slots (2,3,"A")→(4,3,"B") match old bindings
        // {(2,3,"A")} and actual {(4,3,"B")}, but an extra binding on either side fails.
        return Cells(oldRole).SetEquals(slots.Select(static slot =>
            (slot.BeforeRow, slot.BeforeColumn, slot.BeforeField))) &&
            Cells(actualRole).SetEquals(slots.Select(static slot =>
                (slot.Row, slot.Column, slot.AfterField)));
    }

    /// <summary>
    /// Collects dotted paths where two JSON values differ, recursing only through objects present
    /// on both sides.
    /// </summary>
    private static string[] Differences(JsonElement old, JsonElement actual)
    {
        var result = new List<string>();

        void Visit(JsonElement left, JsonElement right, string at)
        {
            // Equal raw text ends the walk early; because this compares text, not values,
            // reordered properties fall through to the per-key recursion below.
            if (left.GetRawText() == right.GetRawText())
            {
                return;
            }

            // Arrays and scalars are not descended into, so a changed array is reported once at
            // its own path, and differing non-object roots are reported as the empty path.
            if (left.ValueKind != JsonValueKind.Object ||
                right.ValueKind != JsonValueKind.Object)
            {
                result.Add(at);
                return;
            }

            foreach (var key in left.EnumerateObject().Select(static p => p.Name)
                .Union(right.EnumerateObject().Select(static p => p.Name)))
            {
                // Nested keys join with dots, e.g. "common" then "owner_handle" gives
                // "common.owner_handle".
                var next = at.Length == 0 ? key : at + "." + key;
                if (!left.TryGetProperty(key, out var leftValue) ||
                    !right.TryGetProperty(key, out var rightValue))
                {
                    // A key on only one side is reported without visiting its value.
                    result.Add(next);
                }
                else
                {
                    Visit(leftValue, rightValue, next);
                }
            }
        }

        Visit(old, actual, "");
        return result.ToArray();
    }

    /// <summary>
    /// Builds the NATIVE_TABLE_MISMATCH exception, carrying optional source and final cell
    /// coordinates, the differing paths, and both semantic values.
    /// </summary>
    internal static DomainException Mismatch(
        string message,
        object expected,
        object actual,
        int? sourceRow = null,
        int? sourceColumn = null,
        int? finalRow = null,
        int? finalColumn = null)
    {
        // Values whose serialized form exceeds 8192 bytes are replaced by their length and SHA-256
        // hash, keeping the exception details bounded.
        object Sample(JsonElement value)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
            if (bytes.Length <= 8192)
            {
                return value;
            }

            return new
            {
                truncated = false,
                bytes = bytes.Length,
                hash = Convert.ToHexString(SHA256.HashData(bytes))
            };
        }

        // Both inputs are turned into JSON elements first so Differences and Sample can work on
        // any object shape.
        var left = Wire.Element(expected);
        var right = Wire.Element(actual);
        return new DomainException(
            "NATIVE_TABLE_MISMATCH",
            message,
            false,
            new
            {
                sourceRow,
                sourceColumn,
                finalRow,
                finalColumn,
                firstDifferences = Differences(left, right),
                recordedSemantic = Sample(left),
                actualSemantic = Sample(right)
            });
    }

    /// <summary>
    /// Describes the object behind a handle for diagnostics; a dictionary also lists its entries,
    /// each marked captured when the entry's owner is that dictionary.
    /// </summary>
    internal static object ReactorTarget(
        Database db,
        Transaction tx,
        string handle,
        Action cancel)
    {
        try
        {
            cancel();
            var id = CadStructureWriter.Find(db, handle);
            var value = tx.GetObject(id, OpenMode.ForRead);
            if (value is not DBDictionary dictionary)
            {
                return new
                {
                    handle,
                    type = value.GetType().FullName,
                    owner = Handle(value.OwnerId)
                };
            }

            var entries = new List<object>();
            var omitted = 0;
            var bytes = 0;
            // cancel is called before each entry is opened, so long dictionaries are checked entry
            // by entry.
            foreach (DBDictionaryEntry entry in dictionary)
            {
                cancel();
                var item = tx.GetObject(entry.Value, OpenMode.ForRead);
                var value2 = new
                {
                    key = entry.Key,
                    handle = Handle(item.ObjectId),
                    owner = Handle(item.OwnerId),
                    type = item.GetType().FullName,
                    captured = item.OwnerId == id
                };
                var encoded =
                    JsonSerializer.SerializeToUtf8Bytes(value2, Wire.Json).Length;
                // Entries are kept in enumeration order while their serialized total stays within
                // 2048 bytes; with entries of 900, 900 and 300 bytes, the third makes 2100 and is
                // counted in omitted instead.
                if (bytes + encoded <= 2048)
                {
                    entries.Add(value2);
                    bytes += encoded;
                }
                else
                {
                    omitted++;
                }
            }

            return new
            {
                handle,
                type = value.GetType().FullName,
                owner = Handle(value.OwnerId),
                treatAsHard = dictionary.TreatElementsAsHard,
                entries,
                omitted
            };
        }
        catch (DomainException ex)
        {
            // A lookup or open failure becomes a denied record with the error code rather than
            // escaping, so one unreadable target does not abort the surrounding diagnostics.
            return new { handle, denied = ex.Error.code };
        }
        catch (Teigha.Runtime.Exception ex)
        {
            return new { handle, denied = ex.ErrorStatus.ToString() };
        }
    }

    /// <summary>
    /// Builds mismatch diagnostics by comparing, per distinct slot, the recorded and actual owner
    /// chains of its Field, within a 32768-byte sample budget.
    /// </summary>
    internal static object Diagnostics(
        JsonElement before,
        JsonElement after,
        IReadOnlyList<Slot> plan,
        DomainException error,
        Action cancel,
        Func<string, object>? readReactor)
    {
        // Records are keyed by common.handle; ToDictionary throws on a duplicate handle in either
        // snapshot.
        var oldOwned = before.GetProperty("owned").EnumerateArray()
            .ToDictionary(static item =>
                item.GetProperty("common").GetProperty("handle").GetString()!);
        var actualOwned = after.GetProperty("owned").EnumerateArray()
            .ToDictionary(static item =>
                item.GetProperty("common").GetProperty("handle").GetString()!);
        var samples = new List<object>();
        var budget = 0;
        var omitted = 0;
        var seenSlots = new HashSet<(string Old, string Actual)>();
        // The Field handle named in the error's details, if any, becomes the focus.
        var focusId = error.Error.details is { } details
            ? Wire.Element(details) is { ValueKind: JsonValueKind.Object } focus &&
              focus.TryGetProperty("field_handle", out var field)
                ? field.GetString()
                : null
            : null;
        // Ordering by a bool descending puts slots touching the focus Field first, so they claim
        // the budget before the others.
        foreach (var slot in plan.OrderByDescending(
            item => focusId != null &&
                (item.BeforeField == focusId || item.AfterField == focusId)))
        {
            cancel();
            // Slots repeating a before/after Field pair are examined once.
            if (!seenSlots.Add((slot.BeforeField, slot.AfterField)))
            {
                continue;
            }

            var oldChain = Chain(oldOwned, slot.BeforeField);
            var actualChain = Chain(actualOwned, slot.AfterField);
            // Unchanged chains are skipped, except for the focus Field, which is always sampled
            // when budget allows.
            if (oldChain.GetRawText() == actualChain.GetRawText() &&
                slot.BeforeField != focusId)
            {
                continue;
            }

            var oldReactors = Reactors(oldChain);
            var actualReactors = Reactors(actualChain);
            // Candidate reactors are those newly present on the actual Field, excluding the
            // Field's own owner handle.
            var touches = actualReactors.Except(oldReactors)
                .Where(id => actualChain.GetArrayLength() == 0 ||
                    id != actualChain[0].GetProperty("common")
                        .GetProperty("owner_handle").GetString());
            var value = Wire.Element(new
            {
                slot,
                recordedOwnerChain = oldChain,
                actualOwnerChain = actualChain,
                fieldDifferences =
                    oldChain.GetArrayLength() > 0 && actualChain.GetArrayLength() > 0
                        ? Differences(oldChain[0], actualChain[0])
                        : new[] { "field_presence" },
                candidateReactorTargets = readReactor is null
                    ? null
                    : touches.Select(readReactor).ToArray()
            });
            var encoded = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
            // Samples are admitted while the cumulative encoded size stays within 32768 bytes; any
            // rejected one counts as omitted.
            if (budget + encoded.Length <= 32768)
            {
                samples.Add(value);
                budget += encoded.Length;
            }
            else
            {
                omitted++;
                // If the very first candidate is too large, a compact summary with its size, hash
                // and field differences stands in for it, so the result is never empty.
                if (samples.Count == 0)
                {
                    samples.Add(new
                    {
                        slot.BeforeField,
                        slot.AfterField,
                        slot.BeforeRow,
                        slot.BeforeColumn,
                        slot.Row,
                        slot.Column,
                        truncated = false,
                        bytes = encoded.Length,
                        hash = Convert.ToHexString(SHA256.HashData(encoded)),
                        differences = value.GetProperty("field_differences")
                    });
                    // The summary is charged a flat 1024 bytes; a later 30000-byte sample still
                    // fits, since 1024 + 30000 ≤ 32768.
                    budget = 1024;
                }
            }
        }

        // Reactor handles come only from the chain's first element, the Field itself; an empty
        // chain has none.
        string[] Reactors(JsonElement chain) =>
            chain.GetArrayLength() == 0
                ? Array.Empty<string>()
                : chain[0].GetProperty("common").GetProperty("reactors")
                    .EnumerateArray().Select(static id => id.GetString()!).ToArray();

        return new
        {
            message = error.Error.message,
            details = error.Error.details,
            samples,
            omitted,
            source = "actual_captured_owner_chains_from_bound_Field_to_layout_carrier; original_handles_and_definitions"
        };
    }

    /// <summary>
    /// Cell bindings as a set of row, column and field handle; duplicate bindings collapse.
    /// </summary>
    /// <summary>
    /// Handles of the formula Fields in the snapshot that are live and owned, through their owner
    /// chain, by this very table. A handle that no longer resolves, or whose chain leaves the
    /// table, is left out rather than failing the read.
    /// </summary>
    internal static HashSet<string> LocalExpressions(Table table, Transaction tx,
        CadTableEditingReader.Snapshot snapshot, Action cancel)
    {
        // Handles are compared case-insensitively here.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in snapshot.Values)
        {
            cancel();
            var handle = value?.native_formula_field?.handle;
            // Only values carrying both a native formula Field handle and a formula are
            // considered.
            if (handle is null || value!.formula is null) continue;
            ObjectId id;
            // A handle that no longer resolves is skipped rather than failing the read.
            try { id = CadStructureWriter.Find(table.Database, handle); }
            catch (DomainException) { continue; }
            // Opening with erased objects allowed lets an erased Field be detected and skipped
            // instead of throwing.
            if (tx.GetObject(id, OpenMode.ForRead, true) is not Field field || field.IsErased) continue;
            var owner = field.OwnerId; var seen = new HashSet<ObjectId>();
            // The owner walk stops at a null owner, at the table, or at an owner already seen, so
            // a cyclic chain cannot loop forever.
            while (!owner.IsNull && owner != table.ObjectId && seen.Add(owner))
            {
                cancel();
                owner = tx.GetObject(owner, OpenMode.ForRead, true).OwnerId;
            }
            if (owner == table.ObjectId) result.Add(handle);
        }
        return result;
    }

    /// <summary>
    /// Tuple equality compares the handle string ordinally and case-sensitively, unlike
    /// LocalExpressions.
    /// </summary>
    internal static HashSet<(int Row, int Column, string Field)> Cells(JsonElement role) =>
        role.GetProperty("cell_bindings").EnumerateArray().Select(static cell => (
            cell.GetProperty("row").GetInt32(),
            cell.GetProperty("column").GetInt32(),
            cell.GetProperty("field_handle").GetString()!)).ToHashSet();

    /// <summary>
    /// A null ObjectId maps to null so absent owners serialize as null.
    /// </summary>
    internal static string? Handle(ObjectId value) =>
        value.IsNull ? null : value.Handle.ToString();

    /// <summary>
    /// Follows owner_handle links from a record up to its table carrier, returning the visited
    /// records as a JSON array; it stops at a missing or repeated handle.
    /// </summary>
    internal static JsonElement Chain(
        Dictionary<string, JsonElement> records,
        string? id)
    {
        var result = new List<JsonElement>();
        var seen = new HashSet<string>();
        while (id is not null && seen.Add(id) && records.TryGetValue(id, out var value))
        {
            result.Add(value);
            // A record marked as a table cell MText or table content owner is included and ends
            // the chain, e.g. Field F owned by D, D owned by content owner T gives [F, D, T].
            if (value.TryGetProperty("table_cell_mtext_owner", out _) ||
                value.TryGetProperty("table_content_owner", out _))
                break;
            id = value.GetProperty("common").GetProperty("owner_handle").GetString();
        }

        return Wire.Element(result);
    }

    /// <summary>
    /// One planned binding move: the recorded cell and Field (Before*) against the final cell and
    /// Field, with the planned and actual formula text that Matches compares; a null Actual always
    /// fails Matches.
    /// </summary>
    internal sealed record Slot(
        int BeforeRow,
        int BeforeColumn,
        int Row,
        int Column,
        string BeforeField,
        string AfterField,
        string BeforeFormula,
        string Planned,
        string? Actual,
        bool LocalExpressions);
}
