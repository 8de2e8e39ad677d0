/*
 * Reads, without changing anything, the objects owned under a database object's extension
 * dictionary and turns them into one JSON array. Capture walks that ownership tree depth-first
 * with an explicit stack and checks each node's identity, owner and exact runtime type. Supported
 * nodes are ordinary dictionaries, Xrecords and listed table-formula fields, plus AssocManager and
 * proxy objects when those flags are set. Any other node throws. Each emitted piece goes through
 * an Add callback that polls cancellation and charges its serialized size against an 8 MiB budget.
 * Value and Buffer give leaf values a stable shape, NativeProxyObservation records proxy
 * references, and NativeProxyWarnings later scans finished JSON to choose warning strings.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Read-only representation of native object-owned metadata.</summary>
internal static class NativeOwnedMetadata
{
    /// <summary>
    /// NativeProxyWarnings returns this text whenever any captured tree contains a
    /// native_proxy_observation property.
    /// </summary>
    internal const string NativeProxyWarning =
        "NATIVE_PROXY_PRIVATE_STATE_UNOBSERVED: A verified native part/construction owns proxy storage. Current local identity/owner paths, runtime and original class/DXF/application/flags, readable public reference identities/states, XData/reactors/extensions and ordinary owned records remain observed and checked. Unavailable proxy references stay explicit. The SDK exposes no proxy-private payload getter here; private bytes are not claimed fully observed or preserved. This adapter reads only and does not authorize erasing, resurrecting or editing proxy data or its referenced objects.";

    /// <summary>
    /// Returned together with NativeProxyWarning only when some proxy observation has
    /// reference_targets_complete set to false.
    /// </summary>
    internal const string NativeProxyReferencesWarning =
        "NATIVE_PROXY_REFERENCES_UNRESOLVED: Some stored proxy references or their inventory are unavailable, erased, null or outside the current database. Their observed states and any readable identities are retained, without traversal or a healthy-reference claim. This observation alone does not establish that the part's actual native history/geometry is broken; those identities, controls and relationships are checked separately.";

    /// <summary>
    /// A null ObjectId maps to null. Any other id maps to its handle text after it passes through
    /// Validation.NormalizeHandle.
    /// </summary>
    private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// Strings, booleans and integer types pass through unchanged. Doubles and floats become hex
    /// strings of their IEEE bits, so the exact value survives JSON; for example, 1.0 becomes
    /// "3FF0000000000000". Point and vector coordinates recurse through Value one by one. Any other
    /// runtime type throws instead of being dropped, including decimal and char.
    /// </summary>
    internal static object? Value(object value) =>
        value switch
        {
            null => null,
            string or bool or byte or sbyte or short or ushort or int or uint or long or ulong => value,
            double v => new { type = "double", bits = BitConverter.DoubleToInt64Bits(v).ToString("X16") },
            float v => new { type = "float", bits = BitConverter.SingleToInt32Bits(v).ToString("X8") },
            byte[] bytes => new { type = "binary", value = Convert.ToBase64String(bytes) },
            Handle handle => NativeMetadataValues.Handle(handle.Value),
            ObjectId id => new { type = "ObjectId", handle = Id(id) },
            Point2d point => new { type = "Point2d", values = new[] { Value(point.X), Value(point.Y) } },
            Point3d point => new { type = "Point3d", values = new[] { Value(point.X), Value(point.Y), Value(point.Z) } },
            Vector2d vector => new { type = "Vector2d", values = new[] { Value(vector.X), Value(vector.Y) } },
            Vector3d vector => new { type = "Vector3d", values = new[] { Value(vector.X), Value(vector.Y), Value(vector.Z) } },
            _ => throw new DomainException("UNSUPPORTED_OWNED_METADATA", "A native metadata value needs its owning adapter; no unclassified value was omitted.", false, new { runtime_type = value.GetType().FullName })
        };

    /// <summary>
    /// Converts each TypedValue, in buffer order, into a {dxf, value} shape. Each shape goes to
    /// add, which in Capture charges the size budget, and is also collected for the result. A null
    /// buffer yields an empty array. path is used only to locate a failing item in the error
    /// details.
    /// </summary>
    internal static object?[] Buffer(ResultBuffer? buffer, Action cancel, Action<object> add, string path = "buffer")
    {
        var result = new List<object?>();
        int index = 0;
        if (buffer is not null)
            foreach (TypedValue item in buffer.AsArray())
            {
                cancel();
                object? value;
                try
                {
                    value = Value(item.Value);
                }
                catch (DomainException exception) when (exception.Error.code == "UNSUPPORTED_OWNED_METADATA")
                {
                    // Only the unsupported-value error is caught here. It is rethrown with the
                    // same code, message and retryable flag, but the details now carry the DXF
                    // code, the value's runtime type and a location such as "buffer[3].value",
                    // with the earlier details kept as inner.
                    throw new DomainException(
                        exception.Error.code,
                        exception.Error.message,
                        exception.Error.retryable,
                        new
                        {
                            value_runtime_type = item.Value?.GetType().FullName,
                            dxf = item.TypeCode,
                            value_path = path + "[" + index + "].value",
                            inner = exception.Error.details
                        });
                }
                object shape = new { dxf = item.TypeCode, value };
                add(shape);
                result.Add(shape);
                // Any conversion failure throws, so index always equals the item's position in the
                // buffer.
                index++;
            }
        return result.ToArray();
    }

    /// <summary>
    /// Checks that the proxy is an exact, live, local object, then reads its reference collection.
    /// Each reference's state is recorded without letting a failed property read abort the whole
    /// capture. Returns a summary of the proxy's class data and the sorted references.
    /// </summary>
    internal static object NativeProxyObservation(
        ProxyObject proxy,
        DBObject root,
        Transaction tr,
        Action cancel,
        Action<object> add)
    {
        void Need(bool value, string message)
        {
            if (!value) throw new DomainException("UNSUPPORTED_OWNED_METADATA", message, false);
        }

        cancel();
        // Dispatch is deliberately exact. A null wrapper, erased/effectively erased/stale
        // instance, try-opened native proxy, foreign database, current entity, or subclass must
        // not provide authority merely by carrying ObjectId/DBObject/ProxyObject members.
        Need(
            proxy.GetType() == typeof(ProxyObject)
                && !proxy.ObjectId.IsNull
                && proxy.ObjectId.IsValid
                && !proxy.ObjectId.IsErased
                && !proxy.ObjectId.IsEffectivelyErased
                && proxy.Database?.UnmanagedObject == root.Database.UnmanagedObject,
            "Native proxy observation requires an exact current local resident object.");
        // If GetReferences fails, the status is kept as the reason and references stays null, so
        // the output reports references as unavailable with a null list, not an empty one.
        DBObjectReferenceCollection? references = null;
        string? unavailable = null;
        try { references = proxy.GetReferences(); }
        catch (Teigha.Runtime.Exception exception) { unavailable = exception.ErrorStatus.ToString(); }
        catch (NotSupportedException) { unavailable = "NotSupportedException"; }

        var observed = new List<ProxyReference>();
        if (references is not null)
        {
            foreach (DBObjectReference reference in references)
            {
                cancel();
                var id = reference.ObjectId;
                // These start as null or "unavailable", so any read that is skipped or fails
                // leaves its field in that state in the observation.
                string? handle = null, token = null, owner = null, runtime = null, rxClass = null;
                bool? isNull = null, valid = null, erased = null, effectivelyErased = null;
                string database = "unavailable";
                var errors = new HashSet<string>(StringComparer.Ordinal);
                // Swallows only Teigha and NotSupportedException failures and records their status
                // text. The set merges repeated statuses, and any other exception still
                // propagates.
                void Read(Action getter)
                {
                    cancel();
                    try { getter(); }
                    catch (Teigha.Runtime.Exception exception) { errors.Add(exception.ErrorStatus.ToString()); }
                    catch (NotSupportedException) { errors.Add("NotSupportedException"); }
                }
                Read(() => isNull = id.IsNull);
                // The reads are gated. Token and validity are read only when the id is not known
                // to be null, which includes when the null check itself failed. Handle, erasure
                // and database are read only once validity is confirmed true.
                if (isNull != true)
                {
                    Read(() => token = id.OldIdPtr.ToInt64().ToString("X16"));
                    Read(() => valid = id.IsValid);
                    if (valid == true)
                    {
                        Read(() => handle = Id(id));
                        Read(() => erased = id.IsErased);
                        Read(() => effectivelyErased = id.IsEffectivelyErased);
                        Read(() => database = id.Database is null ? "unavailable" : id.Database.UnmanagedObject == root.Database.UnmanagedObject ? "local" : "foreign");
                    }
                }
                // The first matching condition wins. For example, a valid, non-erased id whose
                // effective-erasure read failed becomes "state_unavailable". A valid, non-erased
                // id in the root's database becomes "live_local".
                string state = isNull == true ? "null"
                    : valid == false ? "invalid"
                    : valid is null ? "identity_unavailable"
                    : erased == true ? "erased"
                    : effectivelyErased == true ? "effectively_erased"
                    : erased is null || effectivelyErased is null ? "state_unavailable"
                    : database == "foreign" ? "foreign_database"
                    : database != "local" ? "database_unavailable"
                    : "live_local";
                // Only live_local references are opened, so erased, foreign or unknown targets are
                // never traversed.
                if (state == "live_local")
                {
                    DBObject? target = null;
                    Read(() => target = tr.GetObject(id, OpenMode.ForRead));
                    // A failed GetObject is absorbed by Read and leaves target null. The resulting
                    // state is not live_local, so reference_targets_complete becomes false.
                    if (ReferenceEquals(target, null))
                        state = "target_read_unavailable";
                    else
                    {
                        // Unlike a failed read, an opened target whose id or database does not
                        // match aborts the whole capture.
                        Need(
                            target.ObjectId == id
                                && target.Database?.UnmanagedObject == root.Database.UnmanagedObject,
                            "A readable native proxy reference lost its exact current local database identity.");
                        Read(() => owner = Id(target.OwnerId));
                        // GetType is a managed call, so it is not wrapped in Read.
                        runtime = target.GetType().FullName;
                        Read(() => rxClass = target.GetRXClass().Name);
                    }
                }
                var observation = new ProxyReference(
                    handle,
                    reference.Kind,
                    owner,
                    runtime,
                    token,
                    state,
                    isNull,
                    valid,
                    erased,
                    effectivelyErased,
                    database,
                    rxClass,
                    errors.Count == 0
                        ? null
                        : string.Join(
                            "|",
                            errors.OrderBy(value => value, StringComparer.Ordinal)));
                // Each reference observation is charged to the caller's size budget as it is
                // produced.
                add(observation);
                observed.Add(observation);
            }
        }
        RXClass rx = proxy.GetRXClass();
        // reference_targets_complete is true only when references were read and every observation
        // is live_local with no error. An empty but available reference list counts as complete.
        // Sorting by token first, then by the other fields, makes the order independent of
        // enumeration order, and the ordinal comparer puts null keys first.
        return new
        {
            state = "resident_native_proxy_anchor421",
            runtime_type_exact = false,
            class_name = rx.Name,
            class_dxf_name = rx.DxfName,
            original_class_name = proxy.OriginalClassName,
            original_class_dxf_name = proxy.OriginalDxfName,
            application_description = proxy.ApplicationDescription,
            proxy_flags = proxy.ProxyFlags,
            references_available = references is not null,
            references_unavailable_reason = unavailable,
            reference_targets_complete =
                references is not null
                && observed.All(value =>
                    value.state == "live_local" && value.observation_error is null),
            references = references is null ? null : observed
                .OrderBy(value => value.raw_id_token, StringComparer.Ordinal)
                .ThenBy(value => value.kind)
                .ThenBy(value => value.handle, StringComparer.Ordinal)
                .ThenBy(value => value.state, StringComparer.Ordinal)
                .ThenBy(value => value.owner_handle, StringComparer.Ordinal)
                .ThenBy(value => value.runtime_type, StringComparer.Ordinal)
                .ThenBy(value => value.observation_error, StringComparer.Ordinal)
                .ToArray(),
            token_scope = "current_process_ObjectId.OldIdPtr_when_readable; no_persistent_or_owned_target_claim",
            authority_scope = "exact_local_owned_proxy_identity_and_reported_public_reference_states; private_native_payload_unobserved"
        };
    }

    /// <summary>
    /// Returns the owned tree as a JSON array, in visit order. tableFormulaFields maps Field ids to
    /// formula JSON that is already built. observeAssocManager and observeNativeProxy turn on those
    /// two adapters. observationPath only prefixes error locations and defaults to one built from
    /// the root's handle.
    /// </summary>
    internal static JsonElement Capture(DBObject root, Transaction tr, Action cancel, bool observeAssocManager = false, IReadOnlyDictionary<ObjectId, JsonElement>? tableFormulaFields = null, bool observeNativeProxy = false, string? observationPath = null)
    {
        void Need(bool condition, string message) { if (!condition) throw new DomainException("UNSUPPORTED_OWNED_METADATA", message, false); }
        // The count starts at 2048 bytes as headroom. Each Add then charges the item's serialized
        // length plus one byte for a separator.
        const long maxBytes = 8L * 1024 * 1024;
        var result = new List<object>(); long bytes = 2048;
        // Add only measures and enforces the budget. Callers store items themselves.
        void Add(object item)
        {
            cancel();
            bytes += JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
            if (bytes > maxBytes) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Owned native metadata exceeds the actual8MiB serialized snapshot budget; no record count was truncated.", false);
        }
        cancel();
        string observationRoot = observationPath ?? "native_metadata[" + Id(root.ObjectId) + "]";
        // Each stack entry carries the owner its object must have, and this is checked when the
        // entry is popped.
        var stack = new Stack<(ObjectId Id, ObjectId Owner)>();
        var seen = new HashSet<ObjectId>();
        if (!root.ExtensionDictionary.IsNull)
            stack.Push((root.ExtensionDictionary, root.ObjectId));
        while (stack.Count > 0)
        {
            // Nested Adds made while building this node (reactors, buffer items, dictionary
            // records, proxy references) enforce the limit as they go. Their charges are rolled
            // back below and replaced by the size of the whole shape, so nothing is counted twice.
            long before = bytes;
            cancel();
            var (id, expectedOwner) = stack.Pop();
            Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "An owned native metadata identity is unavailable.");
            // Reaching the same object twice, through a cycle or a shared path, aborts the
            // capture.
            Need(seen.Add(id), "Owned native metadata contains a repeated ownership path or a cycle.");
            DBObject owned = tr.GetObject(id, OpenMode.ForRead);
            // The object must be in the root's database and owned by the parent that pushed it. An
            // extension dictionary, for example, must be owned by the object that points to it.
            Need(owned.Database == root.Database && owned.OwnerId == expectedOwner, "Owned native metadata has inconsistent document/owner identity.");
            bool fieldBearingTableFormula = owned.GetType() == typeof(Field)
                && tableFormulaFields is not null
                && tableFormulaFields.ContainsKey(owned.ObjectId);
            // Objects with fields are rejected unless the object is exactly a Field listed in
            // tableFormulaFields.
            Need(!owned.HasFields || fieldBearingTableFormula, "Field-bearing owned metadata requires its owning field adapter.");

            using var xdata = owned.XData;
            using var reactors = owned.GetPersistentReactorIds();
            var reactorIds = new List<string>();
            // Each reactor handle is charged to the budget, then sorted ordinally for the header
            // so the output is deterministic.
            foreach (ObjectId reactor in reactors)
            {
                cancel();
                Add(Id(reactor)!);
                reactorIds.Add(Id(reactor)!);
            }
            var header = new
            {
                id = Id(owned.ObjectId), owner = Id(owned.OwnerId), runtime_type = owned.GetType().FullName,
                extension_dictionary = Id(owned.ExtensionDictionary), xdata = xdata is null ? null : Buffer(xdata, cancel, Add, observationRoot + ".owned[" + Id(owned.ObjectId) + "].xdata"),
                persistent_reactor_ids = reactorIds.OrderBy(value => value, StringComparer.Ordinal).ToArray()
            };

            object shape;
            // Exact type checks keep subclasses out of these adapters, and they fall through to
            // the final throw.
            if (owned.GetType() == typeof(DBDictionary) && owned is DBDictionary dictionary)
            {
                var dictionaryEntries = new List<object>();
                var childDictionaries = new List<(string Name, ObjectId Id)>();
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    cancel();
                    // One unusable entry aborts the whole capture instead of being skipped.
                    Need(!entry.Value.IsNull && entry.Value.IsValid && !entry.Value.IsErased && !entry.Value.IsEffectivelyErased, "A native dictionary reference is unavailable.");
                    DBObject target = tr.GetObject(entry.Value, OpenMode.ForRead);
                    bool localOwned = target.Database == root.Database && target.OwnerId == owned.ObjectId;
                    var record = new
                    {
                        name = entry.Key, handle = Id(entry.Value), owner = Id(target.OwnerId), runtime_type = target.GetType().FullName, local_owned = localOwned
                    };
                    Add(record);
                    dictionaryEntries.Add(record);
                    // Only entries in the same database and owned by this dictionary are descended
                    // into. Others are still recorded, with local_owned false, but are not
                    // visited.
                    if (localOwned)
                        childDictionaries.Add((entry.Key, entry.Value));
                }
                // Pushing in descending name order makes the stack pop children in ascending
                // order. For children "A" and "B", B is pushed first and A is visited first.
                foreach (var child in childDictionaries.OrderByDescending(value => value.Name, StringComparer.Ordinal))
                    stack.Push((child.Id, owned.ObjectId));
                shape = new
                {
                    header,
                    duplicate_policy = dictionary.TreatElementsAsHard,
                    entries = dictionaryEntries
                };
            }
            else if (owned.GetType() == typeof(Xrecord) && owned is Xrecord record)
            {
                using ResultBuffer? data = record.Data;
                // The Xrecord's data buffer uses the same conversion and budget as XData, with its
                // own error path.
                shape = new
                {
                    header, xlate_references = record.XlateReferences, merge_style = record.MergeStyle.ToString(),
                    data = data is null ? null : Buffer(data, cancel, Add, observationRoot + ".owned[" + Id(owned.ObjectId) + "].data")
                };
            }
            else if (fieldBearingTableFormula)
            {
                // The formula JSON supplied by the caller is embedded unchanged.
                shape = new
                {
                    header,
                    formula = tableFormulaFields![owned.ObjectId]
                };
            }
            else if (observeAssocManager && owned.GetType() == typeof(AssocManager) && owned is AssocManager associations)
            {
                // Without observeAssocManager, an AssocManager reaches the final throw.
                shape = new
                {
                    header,
                    assoc_manager = NativeAssocManagerObservation356.Capture(
                        associations, root, cancel)
                };
            }
            else if (observeNativeProxy
                && owned.GetType() == typeof(ProxyObject)
                && owned is ProxyObject proxy)
            {
                // Add is passed in so each proxy reference is charged against this capture's
                // budget.
                shape = new
                {
                    header,
                    native_proxy_observation = NativeProxyObservation(
                        proxy, root, tr, cancel, Add)
                };
            }
            else
                throw new DomainException("UNSUPPORTED_OWNED_METADATA", "Native owned data needs its dedicated adapter; ordinary dictionaries/Xrecords remain supported.", false, new { runtime_type = owned.GetType().FullName });
            // This node's extension dictionary is pushed after its dictionary children, so it is
            // popped and visited before them.
            ObjectId extension = owned.ExtensionDictionary;
            if (!extension.IsNull)
                stack.Push((owned.ExtensionDictionary, owned.ObjectId));
            // The nested charges are discarded here, then the full shape is charged once.
            bytes = before;
            Add(shape);
            result.Add(shape);
        }
        // The per-item count is only an estimate, so the finished element is measured again
        // against the same limit.
        JsonElement value = Wire.Element(result);
        if (JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length > maxBytes)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Owned native metadata exceeds the actual8MiB serialized snapshot budget.", false);
        return value;
    }

    /// <summary>
    /// Walks any number of JSON trees iteratively and looks anywhere for a native_proxy_observation
    /// property. Returns no warning, the proxy warning alone, or both warnings. A missing
    /// reference_targets_complete, or any value other than false, does not count as unresolved.
    /// </summary>
    internal static string[] NativeProxyWarnings(params JsonElement[] observations)
    {
        var pending = new Stack<JsonElement>(observations);
        bool native = false;
        bool unresolvedReferences = false;
        while (pending.Count > 0)
        {
            JsonElement current = pending.Pop();
            if (current.ValueKind == JsonValueKind.Object)
            {
                if (current.TryGetProperty("native_proxy_observation", out JsonElement proxy))
                {
                    native = true;
                    if (proxy.TryGetProperty("reference_targets_complete", out JsonElement complete)
                        && complete.ValueKind == JsonValueKind.False)
                        unresolvedReferences = true;
                }
                // The walk also descends into the proxy observation itself, so nested observations
                // are found too.
                foreach (JsonProperty property in current.EnumerateObject()) pending.Push(property.Value);
            }
            else if (current.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in current.EnumerateArray()) pending.Push(item);
            }
        }
        if (!unresolvedReferences)
            return native ? new[] { NativeProxyWarning } : Array.Empty<string>();
        return new[] { NativeProxyWarning, NativeProxyReferencesWarning };
    }

    /// <summary>
    /// One entry per proxy reference. The nullable members stay null when their gated read was
    /// skipped or failed.
    /// </summary>
    private sealed record ProxyReference(string? handle, int kind, string? owner_handle, string? runtime_type, string? raw_id_token, string state, bool? is_null, bool? is_valid, bool? is_erased, bool? is_effectively_erased, string database_scope, string? rx_class_name, string? observation_error);

    /// <summary>
    /// Same non-retryable check as the local helpers, also reachable from other code in the
    /// assembly.
    /// </summary>
    internal static void Need(bool value, string message) { if (!value) throw new DomainException("UNSUPPORTED_OWNED_METADATA", message, false); }
}
