/*
 * Builds a JSON inventory of every object that a Table's bound formula Fields hang from, proving
 * each ownership link before recording it and throwing a DomainException when a link cannot be
 * proved. Capture first walks each Field up its owner chain in Root, checking dictionaries,
 * TableContent cell bindings (via Slots) and MText proofs, until it reaches the object directly
 * under the Table or an MText owner. Those roots seed a depth-first walk back down through owned
 * dictionary entries, TableContent field slots and extension dictionaries, emitting one record per
 * object under a shared 8 MiB byte budget. The contentOwners cache filled by Root is what lets the
 * downward walk classify TableContent objects, so every Root call must finish before scheduling
 * begins.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using static NanoCADBridge.ProjectionIntegrity;

namespace NanoCADBridge;

/// <summary>Whole-drawing topology/payload inventory used by the built-in Table formula workflow.</summary>
internal static class CadTableFormulaOwnership360
{
    /// <summary>
    /// The attribute tells the compiler that the condition is true whenever this call returns.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_OWNED_METADATA")
    { if (!value) throw new DomainException(code, message, false, null); }

    /// <summary>
    /// An id counts as live only if it is non-null, valid, and has neither erased flag set.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Throws OBJECT_READ_FAILED for a dead id, so it also serves as a liveness assertion where its
    /// result is discarded.
    /// </summary>
    private static string Id(ObjectId id) { Need(Live(id), "Native formula ownership identity is unavailable.", "OBJECT_READ_FAILED"); return Validation.NormalizeHandle(id.Handle.ToString()); }
    /// <summary>
    /// Rejects only null and skips the liveness check, so diagnostic payloads can still name ids
    /// that are dead.
    /// </summary>
    private static string? ReferenceId(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// owned is true only when the Field's owner is the TableContent itself; slots with owned false
    /// still record a cell binding.
    /// </summary>
    private sealed record FieldSlot(int row, int column, string handle, string owner_handle, string runtime_type, bool owned);
    private sealed record ContentOwner(string table_handle, int rows, int columns, string table_style_handle, string scope);

    /// <summary>
    /// Uses the OUT_OF_SCOPE code because Root catches exactly that code and rethrows it with
    /// owner-path diagnostics.
    /// </summary>
    private static void SlotNeed(bool value, string message, object mismatch)
    { if (!value) throw new DomainException("OUT_OF_SCOPE", message, false, mismatch); }

    /// <summary>
    /// Returns one slot per Field-bound cell after proving that the TableContent and the Table
    /// agree on size, style and every cell's Field binding.
    /// </summary>
    private static FieldSlot[] Slots(TableContent content, Table table, Transaction tr, Action cancel)
    {
        SlotNeed(Local(content, table) && Live(content.ObjectId), "Native TableContent owner is outside the current drawing.", (object)new { proof = "content_owner_identity", content_id = ReferenceId(content.ObjectId), owner_id = ReferenceId(content.OwnerId), same_document = Local(content, table), content_live = Live(content.ObjectId) });
        var rows = content.NumberOfRows; var columns = content.NumberOfColumns;
        // Cell coordinates taken from the Table are used on the content, so sizes and style must
        // match before any cell is read.
        SlotNeed(rows == table.Rows.Count && columns == table.Columns.Count && content.TableStyleId == table.TableStyle, "Native formula TableContent does not match its resident Table's topology/style.", (object)new { proof = "content_topology_or_style", content_rows = rows, content_columns = columns, table_rows = table.Rows.Count, table_columns = table.Columns.Count, content_style_id = ReferenceId(content.TableStyleId), table_style_id = ReferenceId(table.TableStyle) });
        var slots = new List<FieldSlot>(); var budget = new ModelInventoryBudget(cancel);
        // Row-major order: a 2×3 table is visited (0,0),(0,1),(0,2),(1,0),(1,1),(1,2), which fixes
        // the order of the returned slots.
        for (int r = 0; r < table.Rows.Count; r++) for (int c = 0; c < table.Columns.Count; c++)
        {
            cancel();
            var contentCount = table.Cells[r, c].Contents.Count;
            SlotNeed(contentCount <= 1, "Multiple native TableContent cell contents need their owning adapter.", (object)new { proof = "cell_content_count", row = r, column = c, content_count = contentCount });
            // A cell with no contents has no content index 0, so the Table side defaults to null
            // and the content must then also report null.
            var contentField = content.GetFieldId(r, c); var tableField = contentCount == 0 ? ObjectId.Null : table.GetFieldId(r, c, 0);
            SlotNeed(contentField == tableField, "Native formula TableContent cell binding differs from its resident Table.", (object)new { proof = "cell_field_binding", row = r, column = c, content_field_id = ReferenceId(contentField), table_field_id = ReferenceId(tableField) });
            // Cells without a Field produce no slot.
            if (contentField.IsNull) continue;
            var scalar = contentCount == 1 && table.Cells[r, c].Contents[0].HasFormula;
            var formula = scalar ? table.GetFormula(r, c, 0) : "";
            // A Field binding is accepted only as a single content with non-blank formula text;
            // the payload reports lengths and flags, never the formula itself.
            SlotNeed(contentCount == 1 && scalar && !string.IsNullOrWhiteSpace(formula), "Native TableContent contains a Field without a proved formula binding.", (object)new { proof = "cell_formula_binding", row = r, column = c, field_id = ReferenceId(contentField), contents = contentCount, scalar, has_formula = scalar, formula_empty = scalar ? string.IsNullOrWhiteSpace(formula) : (bool?)null, formula_length = scalar ? (formula?.Length ?? 0) : (int?)null });
            var field = tr.GetObject(contentField, OpenMode.ForRead);
            // The exact type comparison rejects subclasses of Field.
            SlotNeed(field.GetType() == typeof(Field) && Local(field, table) && Live(field.OwnerId), "Native TableContent references an unavailable/foreign Field.", (object)new { proof = "cell_field_identity", row = r, column = c, field_id = ReferenceId(contentField), owner_id = ReferenceId(field.OwnerId), raw_runtime = field.GetType().FullName, same_document = Local(field, table), field_owner_live = Live(field.OwnerId) });
            // Id checks the liveness of both handles again.
            var slot = new FieldSlot(r, c, Id(contentField), Id(field.OwnerId), field.GetType().FullName!, field.OwnerId == content.ObjectId);
            budget.Add(slot);
            slots.Add(slot);
        }
        return slots.ToArray();
    }

    /// <summary>
    /// The yield makes this lazy, so the scan and its cancel checks run only when the diagnostics
    /// builder enumerates it.
    /// </summary>
    private static IEnumerable<object> Cells(Table table, ObjectId field, Action cancel)
    {
        for (int row = 0; row < table.Rows.Count; row++) for (int column = 0; column < table.Columns.Count; column++)
        {
            cancel();
            // Cells with several contents or bound to a different Field are skipped.
            if (table.Cells[row, column].Contents.Count != 1 || table.GetFieldId(row, column, 0) != field) continue;
            var cell = table.Cells[row, column].Contents[0];
            yield return new { row, column, has_formula = cell.HasFormula, formula = table.GetFormula(row, column, 0), content_types = table.GetContentTypes(row, column, 0).ToString() };
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing so callers write throw Unproved(...); its Id calls
    /// can themselves throw OBJECT_READ_FAILED if the table or field is dead.
    /// </summary>
    private static DomainException Unproved(Table table, ObjectId field, JsonElement definition, IReadOnlyList<object> path, DBObject? owner, string reason, Action cancel, object? mismatch = null) =>
        new("OUT_OF_SCOPE", "Native formula Field ownership is not proved: " + reason, false, CadTableFormulaOwnershipDiagnostics360.Create(Id(table.ObjectId), Id(field), owner is null ? null : Id(owner.ObjectId), owner?.GetType().FullName, path, definition, Cells(table, field, cancel), mismatch, cancel));

    /// <summary>
    /// Climbs from the Field through its owners and returns the object whose owner is the Table;
    /// e.g. Field→TableContent→DBDictionary→Table returns the dictionary, and a Field owned
    /// directly by the Table returns itself.
    /// </summary>
    private static ObjectId Root(Table table, ObjectId field, JsonElement definition, Transaction tr, Action cancel, Dictionary<ObjectId, FieldSlot[]> contentOwners, CadTableFormulaMTextOwner362.Inventory mtextOwners)
    {
        // seen starts with the Field so that a chain cycling back to it is caught as a repeat.
        var child = tr.GetObject(field, OpenMode.ForRead); var seen = new HashSet<ObjectId> { field }; var path = new List<object>(); var budget = new ModelInventoryBudget(cancel);
        Need(child.GetType() == typeof(Field) && Local(child, table), "Expected the actual local formula Field.", "OUT_OF_SCOPE");
        // Each pass either moves child up one level, returns an MText root, or throws.
        while (child.OwnerId != table.ObjectId)
        {
            cancel(); if (!Live(child.OwnerId)) throw Unproved(table, field, definition, path, null, "an owner identity is unavailable.", cancel); if (!seen.Add(child.OwnerId)) throw Unproved(table, field, definition, path, null, "the owner path repeats an identity.", cancel);
            var owner = tr.GetObject(child.OwnerId, OpenMode.ForRead); var step = new { child = Id(child.ObjectId), owner = Id(owner.ObjectId), type = owner.GetType().FullName }; budget.Add(step); path.Add(step);
            if (!Local(owner, table)) throw Unproved(table, field, definition, path, owner, "an owner belongs to another drawing.", cancel);
            // The dictionary must list the child among its entry values, not merely be its
            // recorded owner.
            if (owner.GetType() == typeof(DBDictionary) && owner is DBDictionary dictionary)
            { bool contains = false; foreach (DBDictionaryEntry entry in dictionary) { cancel(); if (entry.Value == child.ObjectId) contains = true; } if (contains) { child = owner; continue; } throw Unproved(table, field, definition, path, owner, "the actual owner dictionary does not list its child.", cancel); }
            if (owner.GetType() == typeof(TableContent) && owner is TableContent content)
            {
                // Slots runs once per TableContent and is cached; Capture later relies on this
                // cache to accept TableContent records, and OUT_OF_SCOPE failures are rethrown
                // with the path walked so far.
                if (!contentOwners.TryGetValue(content.ObjectId, out var slots)) try { slots = Slots(content, table, tr, cancel); contentOwners.Add(content.ObjectId, slots); } catch (DomainException e) when (e.Error.code == "OUT_OF_SCOPE") { throw Unproved(table, field, definition, path, owner, e.Error.message, cancel, e.Error.details); }
                // Only two links are accepted: a Field matching an owned slot by normalized
                // handle, or the content's own extension dictionary.
                if ((child.GetType() == typeof(Field) && slots.Any(slot => slot.handle == Id(child.ObjectId) && slot.owned)) || (child.GetType() == typeof(DBDictionary) && content.ExtensionDictionary == child.ObjectId)) { child = owner; continue; }
                throw Unproved(table, field, definition, path, owner, "the native TableContent does not expose this owned child binding.", cancel);
            }
            // A proved MText ends the climb and becomes the root itself; Capture then schedules it
            // under the owner recorded by the MText inventory.
            if (owner.GetType() == typeof(MText) && owner is MText mtext) { try { CadTableFormulaMTextOwner362.Prove(mtext, child, field, mtextOwners); } catch (DomainException e) when (e.Error.code == "OUT_OF_SCOPE") { throw Unproved(table, field, definition, path, owner, e.Error.message, cancel, e.Error.details); } return mtext.ObjectId; }
            throw Unproved(table, field, definition, path, owner, "this actual native owner needs its dedicated adapter.", cancel);
        }
        // Reached when the current child's owner is the Table.
        return child.ObjectId;
    }

    /// <summary>
    /// fields maps each bound formula Field to its definition JSON, copied as-is into that Field's
    /// record; any failure throws, so no partial inventory is ever returned.
    /// </summary>
    internal static JsonElement Capture(Table table, Transaction tr, Action cancel, IReadOnlyDictionary<ObjectId, JsonElement> fields)
    {
        cancel(); var contentOwners = new Dictionary<ObjectId, FieldSlot[]>(); var roots = new HashSet<ObjectId>();
        // Built before any Root call because Root consults it for MText owners.
        var mtextOwners = CadTableFormulaMTextOwner362.Capture(table, tr, cancel, fields);
        // The Table's extension dictionary is always a root when present, even with no Field
        // beneath it.
        if (!table.ExtensionDictionary.IsNull) roots.Add(table.ExtensionDictionary);
        // Maps normalized handles from TableContent slots back to input ObjectIds; ToDictionary
        // throws if two ids normalize to the same handle.
        var handles = fields.Keys.ToDictionary(Id, StringComparer.Ordinal);
        foreach (var (field, definition) in fields) { cancel(); roots.Add(Root(table, field, definition, tr, cancel, contentOwners, mtextOwners)); }
        // The remaining identities are reached only through actual authoritative
        // owners proven above (MText cell ownership, XData root identity,
        // dictionary slot or native TableContent field slot)—never an arbitrary
        // record/border sweep.
        foreach (var id in mtextOwners.Owners.Keys) roots.Add(id);
        // scheduled records each id's expected owner so every object is inventoried once; pending
        // is a stack, making the walk depth-first.
        var scheduled = new Dictionary<ObjectId, ObjectId>();
        var pending = new Stack<(ObjectId Id, ObjectId Owner)>();
        void Schedule(ObjectId id, ObjectId owner)
        {
            if (scheduled.TryGetValue(id, out var previous))
            {
                Need(previous == owner, "Native formula ownership repeats an identity under different owners.", "UNSUPPORTED_OWNED_METADATA");
                return;
            }
            scheduled.Add(id, owner); pending.Push((id, owner));
        }
        // Pushed in descending handle order so they pop ascending: roots "1A" and "2B" push 2B
        // then 1A, and 1A is processed first; comparison is ordinal on strings, not numeric.
        foreach (var id in roots.OrderByDescending(Id, StringComparer.Ordinal)) Schedule(id, mtextOwners.Owners.TryGetValue(id, out var mtextOwner) ? mtextOwner.OwnerId : table.ObjectId);
        // Starts at 2 for the array brackets; each item adds its UTF-8 JSON length plus 1 for a
        // separator.
        var records = new List<JsonElement>(); long bytes = 2;
        // The limit is 8,388,608 bytes, checked per piece so an oversized reactor list or XData
        // buffer fails while being read rather than after the record is built.
        void AddInventory(object value) { cancel(); bytes += JsonSerializer.SerializeToUtf8Bytes<object>(value, Wire.Json).Length + 1; Need(bytes <= 8 * 1024 * 1024, "Native formula ownership inventory exceeds the actual8MiB budget; no owner or sibling was truncated.", "RESPONSE_LIMIT_EXCEEDED"); }
        while (pending.Count > 0)
        {
            // before keeps the count prior to this object so provisional piece counts can be
            // discarded once the full record is measured; Id asserts the popped id is still live.
            cancel(); var before = bytes; var current = pending.Pop(); Id(current.Id);
            var obj = tr.GetObject(current.Id, OpenMode.ForRead);
            // The owner must still be whichever object scheduled this id.
            Need(Local(obj, table) && obj.OwnerId == current.Owner, "Native formula ownership has inconsistent document/owner identity.");
            bool fieldOwned = obj.GetType() == typeof(Field) && fields.ContainsKey(obj.ObjectId);
            bool contentOwned = obj.GetType() == typeof(TableContent) && contentOwners.ContainsKey(obj.ObjectId);
            bool mtextOwned = obj.GetType() == typeof(MText) && mtextOwners.Owners.ContainsKey(obj.ObjectId);
            // An object carrying Fields passes only as an input Field, a TableContent cached by
            // Root, or a proved MText owner.
            Need(!obj.HasFields || fieldOwned || contentOwned || mtextOwned, "Field-bearing owned data has no actual formula/content owner adapter.");
            using var xdata = obj.XData; using var reactors = obj.GetPersistentReactorIds();
            // Reactor handles are counted as read, then sorted ordinally in common for stable
            // output.
            var reactorHandles = new List<string>(); foreach (ObjectId reactor in reactors) { cancel(); var h = Id(reactor); AddInventory(h); reactorHandles.Add(h); }
            var common = new { handle = Id(obj.ObjectId), owner_handle = Id(obj.OwnerId), runtime_type = obj.GetType().FullName, extension_handle = obj.ExtensionDictionary.IsNull ? null : Id(obj.ExtensionDictionary), xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, AddInventory, "buffer"), reactors = reactorHandles.OrderBy(static value => value, StringComparer.Ordinal).ToArray() };
            JsonElement inventory;
            if (obj.GetType() == typeof(DBDictionary) && obj is DBDictionary dict)
            {
                var children = new List<object>(); var owned = new List<(string Key, ObjectId Id)>();
                // Every entry is listed with an owned flag, but only entries in the same drawing
                // whose owner is this dictionary are descended into.
                foreach (DBDictionaryEntry entry in dict) { cancel(); Id(entry.Value); var child = tr.GetObject(entry.Value, OpenMode.ForRead); var ok = Local(child, table) && child.OwnerId == obj.ObjectId; var row = new { key = entry.Key, handle = Id(entry.Value), owner_handle = ReferenceId(child.OwnerId), runtime_type = child.GetType().FullName, owned = ok }; AddInventory(row); children.Add(row); if (ok) owned.Add((entry.Key, entry.Value)); }
                // Evaluate this actual dictionary's children in one stable order,
                // independent of map-view enumeration order.
                foreach (var entry in owned.OrderByDescending(static value => value.Key, StringComparer.Ordinal)) Schedule(entry.Id, obj.ObjectId);
                inventory = Wire.Element(new { common, hard_owner_flag = dict.TreatElementsAsHard, children });
            }
            else if (obj.GetType() == typeof(Xrecord) && obj is Xrecord rec)
                using (var data = rec.Data) inventory = Wire.Element(new { common, translation = rec.XlateReferences, merge_style = rec.MergeStyle.ToString(), data = data is null ? null : NativeOwnedMetadata.Buffer(data, cancel, AddInventory, "buffer") });
            else if (fieldOwned)
                inventory = Wire.Element(new { common, field = fields[obj.ObjectId] });
            else if (mtextOwned)
            {
                var proof = mtextOwners.Owners[obj.ObjectId]; inventory = Wire.Element(new { common, role = proof.Role, contents = proof.Contents });
            }
            else if (contentOwned && obj is TableContent content)
            {
                // Slots come from the Root phase; a Field owned by this content must be one of the
                // input fields, or the capture fails.
                var slots = contentOwners[obj.ObjectId];
                // Schedule actual native Field-bearing cells in stable
                // row-major slot order immediately; each Field's own owner path
                // is still independently proved in the same transaction.
                foreach (var slot in slots) { cancel(); if (!slot.owned) continue; Need(handles.TryGetValue(slot.handle, out var fieldId), "Actual TableContent owns an unclassified native Field.", "UNSUPPORTED_OWNED_METADATA"); Schedule(fieldId, obj.ObjectId); }
                inventory = Wire.Element(new { common, table_content = new ContentOwner(Id(table.ObjectId), content.NumberOfRows, content.NumberOfColumns, Id(content.TableStyleId), "actual_Table_owned_TableContent_and_all_native_cell_FieldId_bindings"), cell_field_slots = slots });
            }
            else throw new DomainException("UNSUPPORTED_OWNED_METADATA", "Native Table formula owned data needs its dedicated adapter; no sibling record was omitted.", false, new { handle = Id(obj.ObjectId), owner_handle = Id(obj.OwnerId), runtime_type = obj.GetType().FullName });
            // Scheduled after the type-specific children, so on the stack it is popped before
            // them.
            if (!obj.ExtensionDictionary.IsNull) Schedule(obj.ExtensionDictionary, obj.ObjectId);
            // Resetting to before drops the provisional counts and the record is measured once:
            // bytes 2, reactor "1A" adds 4+1 to reach 7, then reset to 2 and the whole record adds
            // its length plus 1.
            bytes = before; AddInventory(inventory); records.Add(inventory);
        }
        // Collects the handle of every emitted record so input Fields can be checked against it.
        var capturedHandles = records.Select(record => record.GetProperty("common").GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
        // Every input Field must have been reached by the downward walk, not just by its owner
        // climb.
        foreach (var field in fields.Keys) { cancel(); Need(capturedHandles.Contains(Id(field)), "The actual Table owner graph did not contain a bound formula Field.", "OUT_OF_SCOPE"); }
        // The MText block JSON is appended last as a record whose common part is copied from its
        // own properties; it counts toward the budget but is not walked.
        if (mtextOwners.Block.ValueKind != JsonValueKind.Null) { var block = mtextOwners.Block; var inventory = Wire.Element(new { common = new { handle = block.GetProperty("handle").GetString()!, owner_handle = block.GetProperty("owner_handle").GetString()!, runtime_type = block.GetProperty("runtime_type").GetString()!, extension_handle = block.GetProperty("extension_handle"), xdata = block.GetProperty("xdata"), reactors = block.GetProperty("reactors") }, block }); AddInventory(inventory); records.Add(inventory); }
        // Records appear in depth-first discovery order, followed by the block record when
        // present.
        return Wire.Element(records);
    }
}
