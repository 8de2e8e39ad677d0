/*
 * Fingerprints a native dimension style and everything that depends on it, so that a style rename
 * can be checked afterwards for any change except the rename itself. Capture first checks the
 * style's persistent reactors through Classify. It then hashes the style, its owned extension
 * data, its metadata, the document's current defaults and every dimension in any block that refers
 * to the style, in handle order. Verify runs Capture again inside the same transaction and
 * compares the hash and the consumer list with the earlier State. All reads go through the
 * caller's transaction, and cancel is checked before each step.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadUsedDimensionStyleRename
{
    /// <summary>
    /// Throws a DomainException carrying the given code and details when value is false; the code
    /// defaults to STRUCTURE_UNAVAILABLE.
    /// </summary>
    private static void Need(bool value, string message, string code = "STRUCTURE_UNAVAILABLE",
        object? details = null)
    {
        if (!value) throw new DomainException(code, message, details: details);
    }

    /// <summary>
    /// An ID counts as usable only if it is non-null, valid and neither erased nor effectively
    /// erased.
    /// </summary>
    private static bool Live(in ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Returns null for a null ID, throws for a non-null invalid ID, and otherwise returns the
    /// normalized handle string that this class uses for hashing and sorting.
    /// </summary>
    private static string? Id(in ObjectId id)
    {
        if (id.IsNull) return null;
        Need(id.IsValid, "A retained native dependency ID is invalid.");
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    private static EntityRef Ref(EntityRef context, in ObjectId id) =>
        new(context.bridge_instance_id, context.document_id, Id(id)!);

    /// <summary>
    /// A presence flag is hashed first, so a missing buffer and an empty buffer give different
    /// fingerprints. Each typed value adds a tag, its type code and its value, and an end marker
    /// closes the list.
    /// </summary>
    private static void Buffer(Fingerprint hash, ResultBuffer? buffer, Action cancel)
    {
        hash.Small(buffer is not null);
        if (buffer is null)
            return;
        var enumerator = buffer.GetEnumerator();
        while (true)
        {
            cancel();
            if (!enumerator.MoveNext()) break;
            var value = enumerator.Current;
            hash.Text("typed_value");
            hash.Small(value.TypeCode);
            hash.NativeValue(value.Value);
        }
        hash.Text("end_buffer");
    }

    /// <summary>
    /// With raw set, reactors keep their native order and never pass through Id. Classify relies on
    /// this so that an invalid reactor is reported as unavailable rather than failing in Id.
    /// </summary>
    private static ObjectId[] Reactors(DBObject item, Action cancel, bool raw = false)
    {
        var values = new List<ObjectId>();
        using var ids = item.GetPersistentReactorIds();
        foreach (ObjectId id in ids)
        {
            cancel();
            values.Add(id);
        }

        return raw ? values.ToArray() : Ordered(values, cancel);
    }

    /// <summary>
    /// Sorts IDs by ordinal comparison of their normalized handles, so equal content always hashes
    /// in the same order. Invalid IDs throw in Id before any sorting happens.
    /// </summary>
    private static ObjectId[] Ordered(IEnumerable<ObjectId> ids, Action cancel)
    {
        var pairs = new List<(string? Id, ObjectId ObjectId)>();
        foreach (var id in ids)
        {
            cancel();
            pairs.Add((Id(id), id));
        }
        try
        {
            // List.Sort wraps an exception thrown by the comparer in an InvalidOperationException.
            // The catch clause unwraps a cancellation and rethrows it with its original stack.
            pairs.Sort((left, right) => {
                cancel();
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            });
        }
        catch (InvalidOperationException ex) when (ex.InnerException is OperationCanceledException cancelled)
        {
            ExceptionDispatchInfo.Capture(cancelled).Throw();
            throw;
        }

        var result = new ObjectId[pairs.Count];
        for (var i = 0; i < pairs.Count; i++)
        {
            cancel();
            result[i] = pairs[i].ObjectId;
        }

        return result;
    }

    /// <summary>
    /// Hashes the identity of one object: handle, owner, exact runtime type and extension
    /// dictionary, then its sorted reactors and its XData. Objects with fields are rejected before
    /// anything is hashed.
    /// </summary>
    private static void Root(Fingerprint hash, DBObject item, Action cancel)
    {
        cancel();
        Need(!item.HasFields, "Field-bearing native metadata needs its owning adapter.");
        hash.Small(new
        {
            id = Id(item.ObjectId),
            owner = Id(item.OwnerId),
            type = item.GetType().FullName,
            item.HasFields,
            extension = Id(item.ExtensionDictionary)
        });
        foreach (var reactor in Reactors(item, cancel))
        {
            cancel();
            hash.Text("reactor");
            hash.Text(Id(reactor)!);
        }
        hash.Text("end_reactors");
        using var xdata = item.XData;
        Buffer(hash, xdata, cancel);
    }

    /// <summary>
    /// Walks the extension dictionary tree with an explicit stack of (ID, expected owner) pairs.
    /// The seen set turns a repeated or cyclic ID into an error instead of an endless loop.
    /// </summary>
    private static void Owned(Fingerprint hash, DBObject source, Database db, Transaction tr, Action cancel)
    {
        var stack = new Stack<(ObjectId Id, ObjectId Owner)>();
        var seen = new HashSet<ObjectId>();
        if (!source.ExtensionDictionary.IsNull)
            stack.Push((source.ExtensionDictionary, source.ObjectId));
        while (stack.Count > 0)
        {
            cancel();
            var item = stack.Pop();
            Need(Live(item.Id) && seen.Add(item.Id), "Owned metadata has an unavailable, repeated or cyclic ownership identity.");
            var value = (DBObject)tr.GetObject(item.Id, OpenMode.ForRead);
            // The object must belong to this database and be owned by the object that pushed it.
            Need(value.Database == db && value.OwnerId == item.Owner,
                "Owned metadata belongs to a different document or native owner.");
            hash.Text("owned_object");
            Root(hash, value, cancel);
            // Exact type checks send subclasses to the unsupported branch below. Only plain
            // dictionaries and Xrecords are hashed.
            if (value.GetType() == typeof(DBDictionary) && value is DBDictionary dictionary)
            {
                hash.Small(dictionary.TreatElementsAsHard);
                foreach (var entry in dictionary)
                {
                    cancel();
                    Need(Live(entry.Value), "Owned dictionary has an unavailable reference.");
                    var child = (DBObject)tr.GetObject(entry.Value, OpenMode.ForRead);
                    // Each entry is hashed with its key, ID, owner and type. Only children this
                    // dictionary owns are pushed for a deep walk; an entry that points to an
                    // object owned elsewhere contributes just those fields.
                    var native = child.Database == db && child.OwnerId == value.ObjectId;
                    hash.Text(entry.Key);
                    hash.Small(new { id = Id(entry.Value), owner = Id(child.OwnerId), type = child.GetType().FullName, native });
                    if (native)
                        stack.Push((entry.Value, value.ObjectId));
                }
                hash.Text("end_dictionary");
            }
            else if (value.GetType() == typeof(Xrecord) && value is Xrecord xrecord)
            {
                hash.Small(new { xrecord.XlateReferences, MergeStyle = (int)((DBObject)xrecord).MergeStyle });
                using var data = xrecord.Data;
                Buffer(hash, data, cancel);
            }
            else
            {
                throw new DomainException("UNSUPPORTED_OWNED_METADATA",
                    "Native owned data needs its dedicated adapter.", details: new { kind = value.GetType().FullName });
            }

            // A nested extension dictionary is walked as well, owned by the object that carries
            // it.
            if (!value.ExtensionDictionary.IsNull)
                stack.Push((value.ExtensionDictionary, value.ObjectId));
        }
        hash.Text("end_owned_objects");
    }

    /// <summary>
    /// Accepts a dimension only if its owner is an exact BlockTableRecord in this document's block
    /// table that is not dependent, externally referenced or overlaid. Otherwise it throws with
    /// both handles in the details.
    /// </summary>
    private static BlockTableRecord Owner(Dimension dimension, Database db, Transaction tr, Action cancel)
    {
        cancel();
        Need(Live(dimension.OwnerId), "A referring dimension owner is unavailable.");
        var owner = tr.GetObject(dimension.OwnerId, OpenMode.ForRead) as BlockTableRecord;
        if (owner is null || owner.GetType() != typeof(BlockTableRecord) || owner.Database != db
            || owner.OwnerId != db.BlockTableId || owner.IsDependent || owner.IsFromExternalReference
            || owner.IsFromOverlayReference)
            throw new DomainException("STRUCTURE_UNAVAILABLE", "A referring dimension needs its native source owner.",
                details: new { dimension = Id(dimension.ObjectId), owner = Id(dimension.OwnerId) });
        return owner;
    }

    /// <summary>
    /// Classifies every persistent reactor of the style. The table that owns the style, and
    /// supported dimensions in this document whose style is this one, are accepted. Any other live
    /// object is unclassified and any unusable ID is unavailable. It returns the accepted dimension
    /// reactors in native order.
    /// </summary>
    private static ObjectId[] Classify(DimStyleTableRecord style, Database db, Transaction tr, Action cancel)
    {
        var diagnostics = new List<object?>();
        // The diagnostic list may use 6144 - 1024 = 5120 bytes, and each entry costs its JSON size
        // plus one. With 200-byte entries, 25 fit (1024 + 25 × 201 = 6049), and the 26th is
        // counted as omitted because 201 > 95.
        const int diagnosticOverhead = 1024;
        const int diagnosticBudget = 6144;
        var diagnosticBytes = diagnosticOverhead;
        var diagnosticCount = 0L;
        var omitted = 0L;
        using var hash = new Fingerprint(cancel);
        var consumers = new List<ObjectId>();
        var reactors = Reactors(style, cancel, raw: true);
        foreach (var reactor in reactors)
        {
            cancel();
            var item = Live(reactor) ? tr.GetObject(reactor, OpenMode.ForRead) : null;
            var classification = "unavailable";
            var defaults = item is Dimension candidate && item.Database == db
                && CadNativeDimensionBinding357.Supported(candidate) ? candidate.DimensionStyle : (ObjectId?)null;
            // The owning table must be the style's owner and the database's dimension style table,
            // and be of the exact DimStyleTable type.
            if (item?.Database == db && reactor == style.OwnerId && reactor == db.DimStyleTableId
                && item.GetType() == typeof(DimStyleTable))
                classification = "native_symbol_table_owner";
            else if (item is Dimension dimension && defaults == style.ObjectId)
            {
                // Called only for its throw: an accepted dimension must also have a valid native
                // owner.
                Owner(dimension, db, tr, cancel);
                classification = "same_document_dimension_consumer";
                consumers.Add(reactor);
            }
            else if (item is not null)
                classification = "unclassified_native_dependency";
            var diagnostic = new
            {
                id = reactor.IsNull || !reactor.IsValid ? null : Id(reactor),
                type = item?.GetType().FullName,
                owner = item is null ? null : Id(item.OwnerId),
                defaults = defaults.HasValue ? Id(defaults.Value) : null,
                classification
            };
            // Every reactor's diagnostic goes into a hash, which appears only in the error
            // details.
            hash.Small(diagnostic);
            if (classification is "unavailable" or "unclassified_native_dependency")
            {
                diagnosticCount++;
                var bytes = JsonSerializer.SerializeToUtf8Bytes(diagnostic, Wire.Json).Length + 1;
                if (bytes <= diagnosticBudget - diagnosticBytes)
                {
                    diagnosticBytes += bytes;
                    diagnostics.Add(diagnostic);
                }
                else
                    omitted++;
            }
        }
        // The throw comes after the loop, so every reactor is classified and counted first.
        // omittedCount carries the total number of problem reactors, and omittedDiagnostics the
        // number left out of the list.
        if (diagnosticCount != 0)
            throw new DomainException("STRUCTURE_UNAVAILABLE",
                "Dimension style rename has an unclassified native dependency; use its owning source route.",
                details: new { source = Id(style.ObjectId), fingerprint = hash.Finish(), omittedCount = diagnosticCount,
                    omittedDiagnostics = omitted, diagnostics });
        return consumers.ToArray();
    }

    /// <summary>
    /// Produces the State that Verify later compares against. Structural problems throw here,
    /// before anything is hashed.
    /// </summary>
    internal static State Capture(DimStyleTableRecord style, EntityRef context, Database db,
        Transaction tr, Action cancel)
    {
        cancel();
        Need(style.GetType() == typeof(DimStyleTableRecord) && style.Database == db
            && style.OwnerId == db.DimStyleTableId && !style.IsDependent,
            "Expected one local exact native dimension style.");
        Need(!style.HasFields, "Field-bearing style rename needs its owning adapter.");
        var exactConsumers = Classify(style, db, tr, cancel);
        using var hash = new Fingerprint(cancel);
        Root(hash, style, cancel);
        Owned(hash, style, db, tr, cancel);
        // The reader's family_name_candidate is forced to false, so the value it computed never
        // enters the fingerprint.
        hash.Small(DimensionStyleMetadataReader.Read(style, tr, db,
            id => Ref(context, id), cancel, cancel) with
        {
            family_name_candidate = false
        });
        // The document's current dimension style, text style and layer are hashed, so a change to
        // any of these is caught.
        hash.Small(new
        {
            Dimstyle = Id(db.Dimstyle),
            Textstyle = Id(db.Textstyle),
            Clayer = Id(db.Clayer)
        });
        cancel();
        var records = db.GetDimstyleData();
        // The defaults record must be an exact, detached DimStyleTableRecord with a null ObjectId.
        // The using block disposes it after it is read.
        if (records is null || records.GetType() != typeof(DimStyleTableRecord) || !records.ObjectId.IsNull)
            throw new DomainException("UNSAFE_NATIVE_CLONE",
                "Current DIM defaults getter returned no proved detached record.");
        using (records)
            hash.Small(DimensionStyleMetadataReader.ReadDetached(records, context, tr, db,
                id => Ref(context, id), cancel, cancel) with
            {
                family_name_candidate = false
            });
        var consumers = new List<ObjectId>();
        var seen = new HashSet<ObjectId>();
        // Scans every live block for dimensions that refer to the style. Every such dimension must
        // be a supported kind, stored in the block where it was found, seen only once and owned by
        // a valid native block.
        foreach (ObjectId block in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            cancel();
            if (!Live(block)) continue;
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(block, OpenMode.ForRead))
            {
                cancel();
                if (!Live(id)) continue;
                var dimension = tr.GetObject(id, OpenMode.ForRead) as Dimension;
                if (dimension is null || dimension.DimensionStyle != style.ObjectId) continue;
                Need(CadNativeDimensionBinding357.Supported(dimension),
                    "A referring native dimension kind needs its owning adapter.");
                Need(dimension.OwnerId == block && seen.Add(id),
                    "A referring dimension has inconsistent or repeated block ownership.");
                Owner(dimension, db, tr, cancel);
                consumers.Add(id);
            }
        }
        // Every dimension that Classify accepted from the reactors must also turn up in the block
        // scan. A dimension found by the scan but missing from the reactors is still counted as a
        // consumer.
        foreach (var reactor in exactConsumers)
        {
            cancel();
            Need(seen.Contains(reactor), "A native dimension reactor is not present in its actual owner inventory.");
        }

        // Consumers are hashed in handle order. For each one the hash covers its identity, owned
        // data, stored properties, geometry, text placement, the text itself and the style
        // snapshot it keeps.
        var ordered = Ordered(consumers, cancel);
        foreach (var id in ordered)
        {
            cancel();
            var dimension = (Dimension)tr.GetObject(id, OpenMode.ForRead);
            hash.Text("dimension_consumer");
            Root(hash, dimension, cancel);
            Owned(hash, dimension, db, tr, cancel);
            hash.Small(new
            {
                layer = Id(dimension.LayerId),
                linetype = Id(dimension.LinetypeId),
                stored = EntityAdapter.StoredProperties(dimension),
                defaults = Id(dimension.DimensionStyle),
                annotative = (int)dimension.Annotative,
                geometry = DimensionGeometryReader.Definition(dimension),
                normal = new[] { dimension.Normal.X, dimension.Normal.Y, dimension.Normal.Z },
                dimension.Elevation,
                text_position = new[] { dimension.TextPosition.X, dimension.TextPosition.Y, dimension.TextPosition.Z },
                dimension.TextRotation,
                dimension.UsingDefaultTextPosition,
                dimension.Dimtmove
            });
            hash.Text(dimension.DimensionText);
            hash.Small(CadDimensionEditing341.RetainedStyleSnapshot(dimension, db, tr, cancel));
        }
        hash.Text("end_dimension_consumers");
        // The State keeps the style ID, the hex hash and the consumers in the same handle order.
        return new State(style.ObjectId, hash.Finish(), ordered);
    }

    /// <summary>
    /// Reloads the source style and captures it again. If the style is gone or is no longer a
    /// dimension style, or the hash or the ordered consumer IDs differ, it throws with the caller's
    /// code. Failures inside Capture keep their own codes.
    /// </summary>
    internal static void Verify(State before, EntityRef context, Database db, Transaction tr, Action cancel,
        string code)
    {
        var style = tr.GetObject(before.Source, OpenMode.ForRead) as DimStyleTableRecord
            ?? throw new DomainException(code, "Native dimension style identity changed.");
        var after = Capture(style, context, db, tr, cancel);
        Need(after.Source == before.Source && after.Fingerprint == before.Fingerprint
            && before.Consumers.AsSpan().SequenceEqual(after.Consumers),
            "Native style rename changed retained defaults, consumers or owned data.", code,
            new { before = before.Fingerprint, after = after.Fingerprint, before_consumers = before.Consumers.Length,
                after_consumers = after.Consumers.Length });
    }

    /// <summary>
    /// Consumers holds the referring dimensions sorted by normalized handle, which makes the
    /// sequence comparison in Verify exact.
    /// </summary>
    internal sealed record State(ObjectId Source, string Fingerprint, ObjectId[] Consumers);

    /// <summary>
    /// Builds a SHA-256 hash in which each value is length-prefixed, so neighbouring values cannot
    /// run together; for example, "ab" followed by "c" hashes differently from "a" followed by
    /// "bc".
    /// </summary>
    private sealed class Fingerprint : IDisposable
    {
        private readonly Action _cancel;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        internal Fingerprint(Action cancel) => _cancel = cancel;

        private void Count(int value) => _hash.AppendData(BitConverter.GetBytes(value));

        /// <summary>
        /// A null string gets the prefix -1 and an empty string the prefix 0. Characters are
        /// written as two bytes each, low byte first, 4096 at a time, so "AB" adds 41 00 42 00
        /// after the prefix 2.
        /// </summary>
        internal void Text(string? value)
        {
            _cancel();
            if (value is null)
            {
                Count(-1);
                return;
            }
            Count(value.Length);
            Span<byte> chars = stackalloc byte[8192];
            for (var offset = 0; offset < value.Length;)
            {
                _cancel();
                var count = Math.Min(chars.Length / 2, value.Length - offset);
                for (var i = 0; i < count; i++)
                {
                    var ch = value[offset + i];
                    chars[2 * i] = (byte)ch;
                    chars[(2 * i) + 1] = (byte)(ch >> 8);
                }
                _hash.AppendData(chars[..(count * 2)]);
                offset += count;
            }
        }

        /// <summary>
        /// Bytes get a length prefix and are added in slices of 8192, with a cancellation check
        /// before each slice.
        /// </summary>
        internal void Bytes(byte[] value)
        {
            _cancel();
            Count(value.Length);
            for (var offset = 0; offset < value.Length; offset += 8192)
            {
                _cancel();
                _hash.AppendData(value, offset, Math.Min(8192, value.Length - offset));
            }
        }

        /// <summary>
        /// Values are serialized to JSON with the shared wire options, then hashed as
        /// length-prefixed bytes.
        /// </summary>
        internal void Small(object? value)
        {
            _cancel();
            var bytes = JsonSerializer.SerializeToUtf8Bytes<object?>(value, Wire.Json);
            Bytes(bytes);
        }

        /// <summary>
        /// The runtime type name is hashed first, so equal content under different types gives a
        /// different result. Strings and byte arrays are hashed directly, and any other value goes
        /// through NativeOwnedMetadata.Value and then JSON.
        /// </summary>
        internal void NativeValue(object? value)
        {
            Text(value?.GetType().FullName);
            if (value is ObjectId id && !id.IsNull)
                Need(id.IsValid, "A stored native metadata ID is invalid.");
            if (value is string text)
                Text(text);
            else if (value is byte[] bytes)
                Bytes(bytes);
            else
                Small(NativeOwnedMetadata.Value(value));
        }

        internal string Finish()
        {
            _cancel();
            // Returns the hash as 64 uppercase hex characters and resets the hash object.
            return Convert.ToHexString(_hash.GetHashAndReset());
        }

        public void Dispose() => _hash.Dispose();
    }
}
