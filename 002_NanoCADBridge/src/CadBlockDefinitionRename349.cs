/*
 * Renames one block definition in a drawing database and then proves that only its name changed.
 * Resolve checks the request and captures a JSON snapshot of four things: the block table's name
 * inventory, the target definition, every definition reachable through nested insertions, and
 * every insertion of the target. Expected copies that snapshot and puts the new name into the
 * matching inventory and graph rows. Execute sets the name inside a transaction and checks the
 * name index. It compares a fresh capture with the expected text both before commit and, in a new
 * transaction, after commit. Preflight runs the same checks and capture but writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

internal static partial class CadBlockDefinitionRename349
{
    /// <summary>
    /// Passed as both string identity arguments of EntityAdapter.Summary in Entity, so every member
    /// summary gets the same fixed values whatever the request.
    /// </summary>
    private const string ZeroId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// True only for an operations array of exactly one element that is a RenameBlockDefinition349;
    /// a null, empty or longer array gives false.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args)
    {
        StructureEdit[]? operations = args.Operations;
        return operations is { Length: 1 } && operations[0] is RenameBlockDefinition349;
    }

    /// <summary>
    /// Every structural check goes through here: a false condition throws a DomainException
    /// carrying the given code, which Execute later reports.
    /// </summary>
    private static void Need(bool value, string message, string code = "BLOCK_DEFINITION_STATE_CHANGED")
    {
        if (!value) throw new DomainException(code, message);
    }
    /// <summary>
    /// An id counts as usable only if it is non-null and valid and is neither directly nor
    /// effectively erased.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// A null id maps to null; any other id becomes a normalized handle string, which every row,
    /// sort and comparison in the snapshot uses.
    /// </summary>
    private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares serialized text, not values: the same data with a different property order, number
    /// format or whitespace counts as different.
    /// </summary>
    private static bool Exact(JsonElement first, JsonElement second) =>
        first.GetRawText() == second.GetRawText();
    /// <summary>
    /// Rejects NaN and infinities with INVALID_GEOMETRY, so the snapshot holds only finite numbers.
    /// </summary>
    private static double N(double value) =>
        double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY",
            "Native block geometry is nonfinite.");
    private static double[] P(Point3d point) => [N(point.X), N(point.Y), N(point.Z)];
    private static double[] V(Vector3d vector) => [N(vector.X), N(vector.Y), N(vector.Z)];
    /// <summary>
    /// Flattens row by row: element (row, column) goes to index row * 4 + column, so (2, 3) lands
    /// at 11.
    /// </summary>
    private static double[] Matrix(Matrix3d matrix)
    {
        var result = new double[16];
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++) result[row * 4 + column] = N(matrix[row, column]);
        return result;
    }

    /// <summary>
    /// Converts each typed value in buffer order and keeps its type code. A value
    /// NativeOwnedMetadata cannot convert becomes a row naming its runtime type and an unobserved
    /// status, instead of failing; any other DomainException still propagates.
    /// </summary>
    private static object?[] Buffer(ResultBuffer data, Action cancel)
    {
        var result = new List<object?>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var value in data.AsArray())
        {
            cancel();
            object? stored;
            try { stored = NativeOwnedMetadata.Value(value.Value); }
            catch (DomainException error) when (error.Error.code == "UNSUPPORTED_OWNED_METADATA")
            { stored = new { unsupported = value.Value?.GetType().FullName, status = "opaque_typed_value_unobserved" }; }
            var row = new { type_code = value.TypeCode, value = stored };
            budget.Add(row);
            result.Add(row);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Requires a live id that opens as exactly BlockTableRecord (no subclass), owned by this
    /// database's block table. When selected is true it also rejects anonymous, dynamic, layout,
    /// dependent, external and overlay records, and names that BlockWriteValidation.OrdinaryName
    /// refuses. Nested and referenced definitions pass false, so they get only the identity checks.
    /// </summary>
    private static BlockTableRecord Definition(
        ObjectId id, Database db, Transaction tr, bool selected = true)
    {
        Need(Live(id), "Native block definition is unavailable.", "OBJECT_NOT_FOUND");
        Need(tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord, "Expected a block definition handle.", "OUT_OF_SCOPE");
        var definition = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        Need(definition.GetType() == typeof(BlockTableRecord) && definition.OwnerId == db.BlockTableId && SameDatabase(definition, db),
            "Native definition owner/database is inconsistent.", "OUT_OF_SCOPE");
        if (selected) Need(!definition.IsAnonymous && !definition.IsDynamicBlock && !definition.IsLayout && !definition.IsDependent
                && !definition.IsFromExternalReference && !definition.IsFromOverlayReference
                && BlockWriteValidation.OrdinaryName(definition.Name),
            "Select an ordinary local static shared block definition.", "UNSUPPORTED_BLOCK_TYPE");
        // Looking up the record's own name must return this same id; a mismatch means the name
        // index and the record disagree.
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Need(table.Has(definition.Name) && table[definition.Name] == id,
            "Native block name index and definition identity disagree.", "BLOCK_DEFINITION_STATE_CHANGED");
        return definition;
    }

    /// <summary>
    /// Snapshots the identity-level state of one object: handle, owner, runtime type, field flag,
    /// extension dictionary, persistent reactors, application xdata and owned metadata. Reactor
    /// handles are sorted case-insensitively, so their native order does not affect the later exact
    /// comparison.
    /// </summary>
    private static JsonElement Metadata(DBObject item, Database db, Transaction tr, Action cancel)
    {
        cancel();
        Need(Live(item.ObjectId) && Live(item.OwnerId) && SameDatabase(item, db),
            "Block member identity/database/owner is unavailable.", "BLOCK_DEFINITION_STATE_CHANGED");
        using var rawReactors = item.GetPersistentReactorIds();
        var reactors = new List<string?>();
        foreach (ObjectId reactor in rawReactors) { cancel(); reactors.Add(Id(reactor)); }
        JsonElement owned;
        // Only UNSUPPORTED_OWNED_METADATA errors whose message starts with one of the three listed
        // prefixes fall back to the generic walk in OpaqueOwned; every other failure propagates.
        try { owned = NativeOwnedMetadata.Capture(item, tr, cancel); }
        catch (DomainException error) when (error.Error.code == "UNSUPPORTED_OWNED_METADATA" && (
            error.Error.message.StartsWith("Field-bearing owned metadata", StringComparison.Ordinal) ||
            error.Error.message.StartsWith("Native owned data needs", StringComparison.Ordinal) ||
            error.Error.message.StartsWith("A native metadata value needs", StringComparison.Ordinal)))
        { owned = OpaqueOwned(item, db, tr, cancel); }
        using var rawData = item.XData;
        var metadata = Wire.Element(new
        {
            handle = Id(item.ObjectId), owner_handle = Id(item.OwnerId), type = item.GetType().FullName,
            has_fields = item.HasFields,
            extension_dictionary_handle = Id(item.ExtensionDictionary),
            persistent_reactor_handles = reactors.OrderBy(link => link, StringComparer.OrdinalIgnoreCase).ToArray(),
            application_xdata = rawData == null ? null : Buffer(rawData, cancel),
            owned_metadata = owned
        });
        // Charges the finished element to a fresh budget of its own, separate from any budget the
        // caller holds.
        new ModelInventoryBudget(cancel).Add(metadata);
        return metadata;
    }

    /// <summary>
    /// Walks depth-first from the root's extension dictionary. Each object popped must be live,
    /// unseen and owned by the object that pushed it. Dictionary entries are listed, and an entry
    /// is descended into only when the dictionary owns it in this database. Entries owned elsewhere
    /// are recorded with owned false but not followed. With no extension dictionary the object list
    /// is empty.
    /// </summary>
    private static JsonElement OpaqueOwned(DBObject root, Database db, Transaction tr, Action cancel)
    {
        var objects = new List<object?>();
        var visited = new HashSet<ObjectId>();
        var stack = new Stack<(ObjectId Identity, ObjectId ExpectedOwner)>();
        var budget = new ModelInventoryBudget(cancel);
        if (!root.ExtensionDictionary.IsNull) stack.Push((root.ExtensionDictionary, root.ObjectId));
        while (stack.Count > 0)
        {
            cancel();
            var item = stack.Pop();
            // A repeated id throws instead of being skipped, so shared ownership or a cycle aborts
            // the capture rather than looping or being recorded twice.
            Need(Live(item.Identity) && visited.Add(item.Identity), "Owned metadata identity is unavailable/repeated.", "BLOCK_DEFINITION_STATE_CHANGED");
            var metadata = tr.GetObject(item.Identity, OpenMode.ForRead);
            Need(metadata.OwnerId == item.ExpectedOwner && SameDatabase(metadata, db), "Owned metadata has inconsistent actual owner/database.", "BLOCK_DEFINITION_STATE_CHANGED");
            using var rawReactors = metadata.GetPersistentReactorIds();
            var reactors = new List<string?>();
            foreach (ObjectId reactor in rawReactors) { cancel(); reactors.Add(Id(reactor)); }
            using var rawData = metadata.XData;
            var entries = new List<object?>();
            var entryBudget = new ModelInventoryBudget(cancel);
            if (metadata is DBDictionary dictionary) foreach (DBDictionaryEntry entry in dictionary)
            {
                cancel(); Need(Live(entry.Value), "Owned dictionary entry is unavailable.", "BLOCK_DEFINITION_STATE_CHANGED");
                var child = tr.GetObject(entry.Value, OpenMode.ForRead);
                var owned = child.OwnerId == metadata.ObjectId && SameDatabase(child, db);
                var row = new { key = entry.Key, handle = Id(entry.Value), owner_handle = Id(child.OwnerId), type = child.GetType().FullName, owned };
                entryBudget.Add(row); entries.Add(row);
                if (owned) stack.Push((entry.Value, metadata.ObjectId));
            }
            object? innerXrecord = null;
            // The exact type test leaves Xrecord subclasses out, so their data is not read here
            // and they are marked opaque.
            if (metadata.GetType() == typeof(Xrecord) && metadata is Xrecord xrecord)
            {
                using var rawXrecordData = xrecord.Data;
                innerXrecord = new { translation = xrecord.XlateReferences,
                    merge_style = xrecord.MergeStyle.ToString(),
                    data = rawXrecordData == null ? null : Buffer(rawXrecordData, cancel) };
            }
            // An object that is neither a dictionary nor an exact Xrecord gets the opaque status,
            // because nothing beyond its identity, xdata and reactors was read.
            var row2 = new { handle = Id(metadata.ObjectId), owner_handle = Id(metadata.OwnerId),
                type = metadata.GetType().FullName, metadata.HasFields, extension_dictionary_handle = Id(metadata.ExtensionDictionary),
                persistent_reactor_handles = reactors.OrderBy(link => link, StringComparer.OrdinalIgnoreCase).ToArray(),
                xdata = rawData == null ? null : Buffer(rawData, cancel), dictionary_entries = entries, inner_xrecord = innerXrecord,
                metadata_status = innerXrecord == null && metadata is not DBDictionary
                    ? "opaque_native_inner_state_unobserved" : "readable_stored_metadata" };
            budget.Add(row2); objects.Add(row2);
            // The extension dictionary of each owned object is pushed too, so nested dictionaries
            // are covered with the same owner checks.
            if (!metadata.ExtensionDictionary.IsNull) stack.Push((metadata.ExtensionDictionary, metadata.ObjectId));
        }
        return Wire.Element(new
        {
            status = "generic_owned_identity_and_readable_data_opaque_native_internals_unobserved",
            objects
        });
    }

    /// <summary>
    /// Erased ids are skipped silently; any other id must be live and not seen before, or the
    /// capture throws. The result keeps native enumeration order.
    /// </summary>
    private static ObjectId[] Members(IEnumerable<ObjectId> input, Action cancel)
    {
        var result = new List<ObjectId>(); var seen = new HashSet<ObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in input)
        {
            cancel(); if (id.IsErased || id.IsEffectivelyErased) continue;
            Need(Live(id) && seen.Add(id), "Native block member identity is invalid/repeated.", "BLOCK_DEFINITION_STATE_CHANGED");
            budget.Add(Id(id)); result.Add(id);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Linear scan of the owner's members, used to prove that an insertion really appears in the
    /// record its OwnerId names.
    /// </summary>
    private static bool ContainsMember(BlockTableRecord owner, ObjectId selected, Action cancel)
    {
        foreach (ObjectId member in owner) { cancel(); if (member == selected) return true; }
        return false;
    }

    private static JsonElement Attribute(AttributeReference attribute, Database db, Transaction tr, Action cancel) =>
        Entity(attribute, db, tr, cancel);

    /// <summary>
    /// Validates one insertion and everything tied to it. The referenced definition gets the
    /// relaxed checks. The owner must be a block record: a layout goes through
    /// CadBlockSpace.RequireSpace, anything else through Definition. The insertion must appear in
    /// that owner's membership. Each attribute must be an AttributeReference owned by this
    /// insertion, or the capture throws.
    /// </summary>
    private static JsonElement Reference(BlockReference reference, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // The returned record is discarded; the call is made only for its checks.
        Definition(reference.BlockTableRecord, db, tr, false);
        Need(Live(reference.OwnerId) && tr.GetObject(reference.OwnerId, OpenMode.ForRead) is BlockTableRecord,
            "Insertion owner is not a native block record.", "BLOCK_DEFINITION_STATE_CHANGED");
        var owner = (BlockTableRecord)tr.GetObject(reference.OwnerId, OpenMode.ForRead);
        if (owner.IsLayout) CadBlockSpace.RequireSpace(db, tr, owner.ObjectId);
        else Definition(owner.ObjectId, db, tr, false);
        Need(ContainsMember(owner, reference.ObjectId, cancel), "Insertion is absent from its actual native owner membership.", "BLOCK_DEFINITION_STATE_CHANGED");
        var members = Members(reference.AttributeCollection.Cast<ObjectId>(), cancel);
        var attributes = new List<JsonElement>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var id in members)
        {
            cancel(); Need(tr.GetObject(id, OpenMode.ForRead) is AttributeReference, "Insertion owns a custom/non-attribute member.", "UNSUPPORTED_BLOCK_CONTENT");
            var attribute = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            Need(attribute.OwnerId == reference.ObjectId, "Occurrence attribute has a foreign owner.", "BLOCK_DEFINITION_STATE_CHANGED");
            var element = Attribute(attribute, db, tr, cancel); budget.Add(element); attributes.Add(element);
        }
        var scale = reference.ScaleFactors;
        var result = Wire.Element(new
        {
            metadata = Metadata(reference, db, tr, cancel),
            block_record_handle = Id(reference.BlockTableRecord),
            insertion_point = P(reference.Position), normal = V(reference.Normal), rotation = N(reference.Rotation),
            scale = new[] { N(scale.X), N(scale.Y), N(scale.Z) }, block_transform = Matrix(reference.BlockTransform),
            properties = EntityAdapter.StoredProperties(reference), layer_handle = Id(reference.LayerId),
            is_dynamic_block = reference.IsDynamicBlock, annotative = reference.Annotative.ToString(), attributes
        });
        new ModelInventoryBudget(cancel).Add(result);
        return result;
    }

    /// <summary>
    /// Fields block geometry capture: such entities get a status instead of geometry. Otherwise
    /// EntityAdapter.Detail runs, and a DomainException's code or a native or NotSupported failure
    /// becomes the status, leaving geometry null. Metadata and stored properties are captured in
    /// every case, so the entity still takes part in the exact comparison.
    /// </summary>
    private static JsonElement Entity(Entity entity, Database db, Transaction tr, Action cancel)
    {
        cancel();
        var summary = EntityAdapter.Summary(entity, ObjectId.Null, ZeroId, ZeroId, false);
        JsonElement? geometry; geometry = null; string? geometryStatus = null;
        if (entity.HasFields) geometryStatus = "field_derived_content_and_layout_unobserved";
        else try {
            // Detail receives CancellationToken.None, so cancellation is polled right after it
            // instead.
            geometry = Wire.Element(EntityAdapter.Detail(entity, summary, CancellationToken.None, false, true, true));
            cancel();
        } catch (DomainException error) { geometryStatus = error.Error.code; }
        catch (Teigha.Runtime.Exception) { geometryStatus = "native_typed_geometry_getter_unavailable"; }
        catch (NotSupportedException) { geometryStatus = "native_typed_geometry_getter_unavailable"; }
        var metadata = Metadata(entity, db, tr, cancel);
        var result = Wire.Element(new
        {
            metadata, geometry, geometry_observation_status = geometryStatus, properties = EntityAdapter.StoredProperties(entity),
            layer_handle = Id(entity.LayerId), annotative = entity.Annotative.ToString(),
            attribute_definition = entity is AttributeDefinition definition ? new
            {
                tag = definition.Tag, prompt = definition.Prompt, preset = definition.Preset, verifiable = definition.Verifiable,
                position_locked_in_block = definition.LockPositionInBlock, invisible = definition.Invisible,
                constant = definition.Constant, multiline = definition.IsMTextAttributeDefinition
            } : null,
            attribute = entity is AttributeReference attr ? new
            {
                tag = attr.Tag, position_locked_in_block = attr.LockPositionInBlock, invisible = attr.Invisible,
                constant = attr.IsConstant, mirrored_x = attr.IsMirroredInX, mirrored_y = attr.IsMirroredInY,
                multiline = attr.IsMTextAttribute
            } : null
        });
        new ModelInventoryBudget(cancel).Add(result);
        return result;
    }

    private sealed record State(ObjectId Target, JsonElement Value, string[] Warnings);

    /// <summary>
    /// Builds the snapshot that Execute compares. The inventory lists every non-erased block table
    /// record. The graph follows nested insertions depth-first from the target, and only the target
    /// gets the strict ordinary-block checks. The occurrences scan every record for insertions of
    /// the target. Each part is sorted case-insensitively by handle, so native enumeration order
    /// does not change the text.
    /// </summary>
    private static State Capture(ObjectId target, Database db, Transaction tr, Action cancel)
    {
        var root = Definition(target, db, tr);
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var budget = new ModelInventoryBudget(cancel);
        var inventory = new List<(string Handle, string? Name)>();
        foreach (ObjectId id in table)
        {
            cancel(); if (id.IsErased || id.IsEffectivelyErased) continue;
            Need(Live(id), "Native block table contains an invalid identity.", "BLOCK_DEFINITION_STATE_CHANGED");
            var definition = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            var row = (Id(id), definition.Name); budget.Add(new { handle = row.Item1, name = row.Item2 }); inventory.Add(row);
        }
        var graph = new List<object?>();
        var visited = new HashSet<ObjectId>();
        var stack = new Stack<ObjectId>(); stack.Push(target);
        while (stack.Count > 0)
        {
            cancel();
            // The visited set means a definition inserted many times, or reached by several paths,
            // is captured once, and recursive nesting ends.
            var currentId = stack.Pop(); if (!visited.Add(currentId)) continue;
            var current = Definition(currentId, db, tr, currentId == target);
            var members = Members(current.Cast<ObjectId>(), cancel);
            var children = new List<JsonElement>();
            var memberBudget = new ModelInventoryBudget(cancel);
            foreach (var memberId in members)
            {
                cancel(); Need(tr.GetObject(memberId, OpenMode.ForRead) is Teigha.DatabaseServices.Entity, "Block has a non-entity member.", "UNSUPPORTED_BLOCK_CONTENT");
                var entity = (Entity)tr.GetObject(memberId, OpenMode.ForRead);
                Need(entity.OwnerId == current.ObjectId, "Block member has a foreign actual owner.", "BLOCK_DEFINITION_STATE_CHANGED");
                JsonElement element;
                if (entity is BlockReference reference)
                {
                    element = Reference(reference, db, tr, cancel);
                    // Only the definition's identity is queued here; its members are captured when
                    // it is popped.
                    stack.Push(reference.BlockTableRecord);
                }
                else element = Entity(entity, db, tr, cancel);
                memberBudget.Add(element); children.Add(element);
            }
            var row = new { handle = Id(currentId), name = current.Name, metadata = Metadata(current, db, tr, cancel),
                base_point = P(current.Origin), units = (int)current.Units, scaling = (int)current.BlockScaling, explodable = current.Explodable,
                is_anonymous = current.IsAnonymous, is_dynamic_block = current.IsDynamicBlock, is_layout = current.IsLayout,
                is_dependent = current.IsDependent, external_reference = current.IsFromExternalReference,
                overlay_reference = current.IsFromOverlayReference, member_handles = members.Select(Id).ToArray(), members = children };
            budget.Add(row); graph.Add(row);
        }
        var occurrences = new List<JsonElement>();
        foreach (ObjectId recordId in table)
        {
            cancel(); if (recordId.IsErased || recordId.IsEffectivelyErased) continue;
            var record = (BlockTableRecord)tr.GetObject(recordId, OpenMode.ForRead);
            foreach (ObjectId memberId in record)
            {
                cancel(); if (memberId.IsErased || memberId.IsEffectivelyErased) continue;
                // Insertions of the target inside nested definitions are picked up here as well as
                // in the graph, so both views must stay unchanged.
                if (tr.GetObject(memberId, OpenMode.ForRead) is not BlockReference reference || reference.BlockTableRecord != target) continue;
                var occurrence = Reference(reference, db, tr, cancel);
                budget.Add(occurrence); occurrences.Add(occurrence);
            }
        }
        var value = Wire.Element(new
        {
            target_handle = Id(root.ObjectId),
            inventory = inventory.OrderBy(row => row.Handle, StringComparer.OrdinalIgnoreCase).Select(row => new { handle = row.Handle, name = row.Name }).ToArray(),
            graph = graph.Select(item => Wire.Element(item)).OrderBy(value => value.GetProperty("handle").GetString()!, StringComparer.OrdinalIgnoreCase).ToArray(),
            occurrences = occurrences.OrderBy(value => value.GetProperty("metadata").GetProperty("handle").GetString()!, StringComparer.OrdinalIgnoreCase).ToArray()
        });
        new ModelInventoryBudget(cancel).Add(value);
        // These warnings go into every successful result, alongside the rollback warning added by
        // Execute.
        return new State(target, value, [
            "BLOCK_RENAME_OBSERVATION_SCOPE: Native definition/member/reference identities, owners, observed appearance " +
            "and readable metadata/typed geometry are retained. Field-derived layout and opaque native content/owned " +
            "internals are not exhaustively observed; their content is not edited by this shared Name setter. " +
            "Application data and external text containing the old name are not rewritten. Inspect the relevant shared block graphics."]);
    }

    /// <summary>
    /// Checks the request before any write. The edit must be the only operation, the target must
    /// pass the strict definition checks, and its stored name must equal ExpectedName. The new name
    /// must not already exist, so renaming a block to its current name fails with
    /// BLOCK_NAME_EXISTS. It then returns the full pre-write capture.
    /// </summary>
    private static State Resolve(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
    {
        Need(Handles(args), "Rename one block definition in a separate structural request.", "INVALID_ARGUMENT");
        var edit = (RenameBlockDefinition349)args.Operations[0];
        var database = state.Document.Database;
        var target = CadStructureWriter.Find(database, edit.Handle!);
        var definition = Definition(target, database, tr);
        var table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
        Need(definition.Name == edit.ExpectedName, "Stored block name differs from expected_name; refresh get_structure blocks.", "BLOCK_NAME_MISMATCH");
        Need(!table.Has(edit.Name), "Destination block name already exists; rename does not overwrite.", "BLOCK_NAME_EXISTS");
        return Capture(target, database, tr, cancel);
    }

    /// <summary>
    /// Runs every check and the full capture in the caller's transaction and discards the snapshot;
    /// nothing is opened for write.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel) =>
        Resolve(args, state, tr, cancel);

    /// <summary>
    /// Changes only the name fields of the inventory row and graph row whose handle string equals
    /// edit.Handle exactly. Occurrences record block_record_handle rather than the name, so they
    /// stay as captured. Everything else must come back identical after the rename.
    /// </summary>
    private static JsonElement Expected(State before, RenameBlockDefinition349 edit)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(before.Value.GetRawText())!.AsObject();
        foreach (var row in root["inventory"]!.AsArray())
            if (row!["handle"]!.GetValue<string>() == edit.Handle!)
                row["name"] = edit.Name;
        foreach (var row in root["graph"]!.AsArray())
            if (row!["handle"]!.GetValue<string>() == edit.Handle!)
                row["name"] = edit.Name;
        return Wire.Element(root);
    }

    /// <summary>
    /// Order matters: validate, capture and predict first; then check the receipt size; then write,
    /// prove the name index and compare in the same transaction; commit; and finally compare again
    /// in a new transaction. The opened flag splits failures into not started and unknown outcome.
    /// </summary>
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        Transaction? tr = null; var opened = false; var committed = false;
        try
        {
            var database = state.Document.Database;
            var edit = (RenameBlockDefinition349)args.Operations[0];
            tr = database.TransactionManager.StartTransaction();
            var before = Resolve(args, state, tr, job.CheckCancellation);
            var expected = Expected(before, edit);
            var change = new StructureChange(0, edit.Operation, new EntityRef(args.BridgeId, args.DocumentId, edit.Handle!),
                "block_definition", edit.Name, false, null);
            var receipt = new ModifiedStructure(args.OperationId, "committed", false, [change], "not_guaranteed");
            // The serialized receipt must fit in 237568 bytes, checked before any write so an
            // oversized answer fails as not started.
            Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(receipt, Wire.Json).Length
                <= 237568, "Projected rename receipt exceeds the actual response budget.", "RESPONSE_LIMIT_EXCEEDED");
            // From here on any failure reports WRITE_OUTCOME_UNKNOWN, because the log and the
            // native write may already have happened.
            job.CheckCancellation(); opened = true;
            log.Write(job.Operation, job.OriginalRequestId, "block_definition_rename_started", 0, null, job.OperationId);
            var definition = (BlockTableRecord)tr.GetObject(before.Target, OpenMode.ForWrite);
            definition.Name = edit.Name;
            job.CheckCancellation();
            var table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            // Proves the name index after the write: the new name resolves to the same target id,
            // the record is still owned by the block table, and the old name no longer resolves.
            Need(definition.ObjectId == before.Target && definition.OwnerId == database.BlockTableId && definition.Name == edit.Name
                && table.Has(edit.Name) && table[edit.Name] == before.Target && !table.Has(edit.ExpectedName),
                "Native rename failed its retained identity or name-index proof.", "NATIVE_BLOCK_RENAME_MISMATCH");
            // A full recapture before commit must match the prediction text exactly, so any side
            // effect of the Name setter on members, occurrences or metadata fails the operation
            // before commit.
            Need(Exact(expected, Capture(before.Target, database, tr, job.CheckCancellation).Value),
                "Native rename changed retained definition/geometry/occurrence/attribute metadata.", "NATIVE_BLOCK_RENAME_MISMATCH");
            // committed is set before tr.Commit, so a throw from Commit is reported with committed
            // true in the details. tr is cleared after disposal so the catch block does not
            // dispose it again.
            job.CheckCancellation(); job.BeginCommit(); committed = true; tr.Commit(); tr.Dispose(); tr = null;
            // Verifies from a fresh transaction that the committed database still matches the
            // prediction; a mismatch here is reported as an unknown outcome.
            using (var verify = database.TransactionManager.StartTransaction())
                Need(Exact(expected, Capture(before.Target, database, verify, job.CheckCancellation).Value),
                    "Postcommit rename did not retain its full observed shared state.", "NATIVE_BLOCK_RENAME_MISMATCH");
            var result = Result.Ok(job.OriginalRequestId, receipt, context,
                [.. before.Warnings, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, " +
                    "inspect the affected document state before further writes and retain the original operation_id."]);
            job.RecordCommit(result);
            return result;
        }
        catch (System.Exception exception)
        {
            // If the job already recorded a committed result, that result is returned instead of
            // an error.
            var cached = job.CommittedResult;
            if (cached != null) return cached;
            System.Exception? cleanupException = null;
            // A failure while disposing the uncommitted transaction is not rethrown; only its type
            // name goes into the error details.
            try { tr?.Dispose(); }
            catch (System.Exception cleanup) { cleanupException = cleanup; }
            // Maps the failure to a code: a DomainException keeps its own code, cancellation
            // becomes CANCELLED, anything else BLOCK_RENAME_FAILED. Once opened is set, the
            // reported code is WRITE_OUTCOME_UNKNOWN and this code moves into the details.
            var code = exception is DomainException domain ? domain.Error.code
                : exception is OperationCanceledException ? "CANCELLED" : "BLOCK_RENAME_FAILED";
            return job.Error(opened ? "WRITE_OUTCOME_UNKNOWN" : code,
                opened ? "Native block rename started but complete outcome was not verified. Inspect its name, definition and existing insertions before further writes."
                    : "Block rename failed before changes started.",
                opened ? "unknown" : "not_started", context,
                new { code, committed, exception = exception.GetType().Name, cleanupException = cleanupException?.GetType().Name });
        }
    }
}
