/*
 * Decides whether the Field bound to one Table content slot can be deleted, and proves how far its
 * stored definition may be retired. Read is the entry point: it checks the slot and the Table
 * root, then calls Prepare. Prepare walks each selected Field's owned tree with Tree and checks
 * persistent reactors with Reactors. It then grows a set of retirable handles over the metadata
 * records from Records, and falls back to retention capture when any check fails. VerifyRetirement
 * later re-opens the same tree to confirm that native cleanup left every surviving node with its
 * owner, type and edges. OwnedBy and ObserveUnbound separately collect default Fields held by
 * MText in the Table's layout block.
 */
using Teigha.DatabaseServices;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

internal static partial class CadTableFieldDeletion379
{
    /// <summary>
    /// Turns every failed precondition into a DomainException with the fixed code
    /// UNSUPPORTED_TABLE_FIELD_DELETION, so callers such as Read can tell refusals apart from other
    /// failures.
    /// </summary>
    private static void Need(bool value, string message, object? details = null)
    {
        if (!value)
            throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_TABLE_FIELD_DELETION", message, false, details);
    }

    /// <summary>
    /// An identity counts as live only when it is non-null, valid, and neither erased nor
    /// effectively erased; every object open in this file is guarded by this check first.
    /// </summary>
    private static bool Live(ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Normalized handle text is the key shared between live ObjectIds and the JSON metadata
    /// records, so both sides must pass through the same normalization.
    /// </summary>
    private static string Id(ObjectId id) =>
        NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// Reads the handle from the record's common block; the null-forgiving operator assumes every
    /// owned record carries a string handle.
    /// </summary>
    internal static string Id(System.Text.Json.JsonElement record) => record.GetProperty("common").GetProperty("handle").GetString()!;

    /// <summary>
    /// Indexes the snapshot's owned records by handle with ordinal comparison, calling cancel
    /// before each one.
    /// </summary>
    internal static Dictionary<string, System.Text.Json.JsonElement> Records(CadTableContentsReader364.Snapshot snapshot, Action cancel)
    {
        var result = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);
        foreach (var record in snapshot.Metadata.GetProperty("owned").EnumerateArray())
        {
            cancel();
            // A handle that appears twice makes the whole metadata ambiguous, so it is refused
            // instead of letting the later record overwrite the earlier one.
            Need(result.TryAdd(Id(record), record), "Actual Table storage repeats an identity.");
        }
        return result;
    }

    /// <summary>
    /// Returns true when the item's persistent reactors are only the ones expected for owned Field
    /// storage. It accepts no reactors at all, a single Table back-reference on a Table-owned
    /// Field, or a single owning-dictionary reactor confirmed against snapshots of the item and its
    /// parent dictionary. Any other case returns false rather than throwing.
    /// </summary>
    private static bool Reactors(
        DBObject item,
        Table table,
        Transaction tr,
        Action cancel,
        Action<string, string>? trace = null,
        bool allowUnusedTableBinding = false)
    {
        trace?.Invoke("DBObject.GetPersistentReactorIds", Id(item.ObjectId));
        // The reactor collection is disposed in the finally block below, after every return path.
        var reactors = item.GetPersistentReactorIds();
        // Builds a JSON snapshot of a dictionary in the same shape as the metadata records, so it
        // can be checked with ReactorsMatchOwningDictionary. Reactors are only listed for the
        // child snapshot. Each entry records whether it is Local and owned by this dictionary.
        System.Text.Json.JsonElement Dictionary(DBDictionary dictionary, bool child)
        {
            var entries = new List<object?>();
            var inventory = new ModelInventoryBudget(cancel);
            trace?.Invoke("owning_dictionary.entries", Id(dictionary.ObjectId));
            foreach (DBDictionaryEntry entry in dictionary)
            {
                cancel();
                // A single unavailable entry turns the whole snapshot into JSON null, which the
                // caller treats as a refusal.
                if (!Live(entry.Value)) return System.Text.Json.JsonSerializer.SerializeToElement<object?>(null, NanoCAD.Contracts.Wire.Json);
                var entryObject = tr.GetObject(entry.Value, OpenMode.ForRead);
                var recordValue = new
                {
                    handle = Id(entry.Value),
                    owner_handle = Live(entryObject.OwnerId) ? Id(entryObject.OwnerId) : (string?)null,
                    runtime = entryObject.GetType().FullName!,
                    owned = Local(entryObject, table) && entryObject.OwnerId == dictionary.ObjectId
                };
                inventory.Add(recordValue);
                entries.Add(recordValue);
            }
            return NanoCAD.Contracts.Wire.Element(new
            {
                common = new
                {
                    handle = Id(dictionary.ObjectId),
                    owner_handle = Id(dictionary.OwnerId),
                    runtime = dictionary.GetType().FullName!,
                    reactors = child ? reactors.Cast<ObjectId>().Select(Id).ToArray() : []
                },
                treat_elements_hard = dictionary.TreatElementsAsHard,
                entries
            });
        }
        try
        {
            // No reactors means nothing can depend on the item, so it is accepted at once.
            if (reactors.Count == 0) return true;
            // GetPersistentReactorIds can include DBText external text-field bindings, which are not
            // inert cached field storage.  Native Field.Delete is valid in that exact Table-owned
            // current-slot case; every foreign/root/ordinary reference remains protected.
            if (item.GetType() == typeof(Field) &&
                item.OwnerId == table.ObjectId &&
                reactors.Count == 1 &&
                reactors[0] == table.ObjectId)
            {
                // Counts current content slots across every row, column and content index that
                // bind this Field, so the cost grows with rows × columns × contents.
                var currentBindings = 0;
                trace?.Invoke("owning_Table.current_Field_bindings", Id(item.ObjectId));
                for (var row = 0; row < table.Rows.Count; row++)
                for (var column = 0; column < table.Columns.Count; column++)
                for (var content = 0; content < table.Cells[row, column].Contents.Count; content++)
                {
                    cancel();
                    if (table.GetFieldId(row, column, content) == item.ObjectId)
                        currentBindings++;
                }
                // Operator precedence reads this as equal to 1, or (allowed and equal to 0). For
                // example, two bindings fail, and zero bindings pass only when VerifyRetirement
                // allows a root that DeleteContent has unbound.
                return currentBindings == 1 || allowUnusedTableBinding && currentBindings == 0;
            }
            // Outside the Table-slot case, only exact DBDictionary and Field types are judged;
            // subclasses and other types are refused.
            if (item.GetType() != typeof(DBDictionary) && item.GetType() != typeof(Field))
                return false;
            // A reactor-bearing item must have a live owner and exactly one reactor, which is
            // expected to be that owner.
            if (!Live(item.OwnerId) || reactors.Count != 1) return false;
            trace?.Invoke("owning_dictionary.open_parent", Id(item.OwnerId));
            var parent = tr.GetObject(item.OwnerId, OpenMode.ForRead);
            // The parent must itself be an exact, Local DBDictionary; any other owner kind is
            // refused.
            if (parent.GetType() != typeof(DBDictionary) || !Local(parent, table)) return false;
            trace?.Invoke("owning_dictionary.snapshot", Id(item.ObjectId));
            // A child dictionary is snapshotted with its entries. A Field child is snapshotted
            // with its definition from CadTableContentsReader364.
            var childSnapshot = item is DBDictionary childDictionary
                ? Dictionary(childDictionary, true)
                : NanoCAD.Contracts.Wire.Element(new
                {
                    common = new
                    {
                        handle = Id(item.ObjectId),
                        owner_handle = Id(item.OwnerId),
                        runtime = item.GetType().FullName!,
                        reactors = reactors.Cast<ObjectId>().Select(Id).ToArray()
                    },
                    definition = CadTableContentsReader364.Definition((Field)item)
                });
            // The parent snapshot omits reactors (child is false), because only the child's
            // reactor list is compared.
            var parentSnapshot = Dictionary((DBDictionary)parent, false);
            // A null snapshot means some dictionary entry was not live, so the match is never
            // attempted.
            if (childSnapshot.ValueKind == System.Text.Json.JsonValueKind.Null ||
                parentSnapshot.ValueKind == System.Text.Json.JsonValueKind.Null)
                return false;
            // The match runs against a two-record map holding only the child and its parent, keyed
            // by normalized handle.
            return NanoCAD.Contracts.NativeTableSelectedFieldStorage364.ReactorsMatchOwningDictionary(
                childSnapshot,
                new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal)
                {
                    [Id(item.ObjectId)] = childSnapshot,
                    [Id(parent.ObjectId)] = parentSnapshot
                },
                cancel);
        }
        finally { reactors?.Dispose(); }
    }

    // Exactly one complete owner-resident tree is permitted for a Field; child and Xrecord data owned
    // by the descendant DBDictionary is owned recursively.  A foreign owner, pointer dictionary, or any
    // unknown runtime type is refused without claiming erase/purge support.
    private static Dictionary<ObjectId, Node> Tree(Table table, Field root, Transaction tr, Action cancel, Action<string, string>? trace = null)
    {
        // Maps each reached identity to its node, recording the owner it was reached from and its
        // runtime type name.
        var result = new Dictionary<ObjectId, Node>();
        // Each stack entry carries the owner the popped object must still report, so ownership is
        // checked edge by edge.
        var stack = new Stack<(ObjectId Id, ObjectId Owner)>();
        var budget = new ModelInventoryBudget(cancel);
        stack.Push((root.ObjectId, root.OwnerId));
        while (stack.Count > 0)
        {
            cancel();
            var (id, owner) = stack.Pop();
            // Unlike Reactors, which returns false, every violation here throws through Need and
            // aborts the whole selection.
            Need(Live(id), "Selected Field-owned identity is unavailable.");
            trace?.Invoke("selected_tree.open", Id(id));
            var item = tr.GetObject(id, OpenMode.ForRead);
            trace?.Invoke("selected_tree.identity_owner", Id(id));
            // The object must pass the Local check against the Table and report exactly the owner
            // it was reached from.
            Need(Local(item, table) && item.OwnerId == owner,
                "Selected Field child is foreign/shared/referenced rather than actually owned.",
                new { row = Id(id), owner = Id(owner) });
            var node = new Node(id, owner, item.GetType().FullName!);
            // Reaching an identity twice means two parents share it, so the tree is refused rather
            // than merged.
            Need(result.TryAdd(id, node),
                "Selected Field tree repeats an identity; shared child ownership is not inferred.", new { row = Id(id) });
            budget.Add(new { row = Id(id), owner = Id(owner), runtime = node.Runtime });
            // Exact Field nodes descend into their children, exact DBDictionary nodes descend into
            // their entries, and any other type throws unless it is exactly an Xrecord.
            if (item.GetType() == typeof(Field))
            {
                if (item is Field childField)
                {
                    // The handle is only formatted when tracing is on; the null-forgiving uses
                    // below are reached only through trace?.Invoke.
                    var fieldId = trace == null ? null : Id(id);
                    trace?.Invoke("Field.GetChildren", fieldId!);
                    var children = childField.GetChildren();
                    try
                    {
                        Need(children != null, "Actual selected Field children are unavailable.", new { row = Id(id) });
                        foreach (var child in children!)
                        {
                            trace?.Invoke("Field.child_identity_owner", Id(id));
                            cancel();
                            // Each child must be an exact, live, Local Field owned by the current
                            // Field before it is pushed.
                            Need(child is not null && child.GetType() == typeof(Field) && Live(child.ObjectId) &&
                                Local(child, table) && child.OwnerId == id,
                                "Actual child Field has no exclusive resident parent ownership; no child was erased.",
                                new { row = Id(id) });
                            trace?.Invoke("Field.child_resident_open", Id(id));
                            var resident = tr.GetObject(child.ObjectId, OpenMode.ForRead);
                            // Re-opening the child through the transaction must give the same
                            // unmanaged object, identity and owner as the wrapper returned by
                            // GetChildren.
                            Need(resident.GetType() == typeof(Field) && resident.UnmanagedObject == child.UnmanagedObject &&
                                resident.ObjectId == child.ObjectId && resident.OwnerId == id,
                                "Returned child Field wrapper differs from its current resident identity/owner.");
                            // The child is pushed with the current Field as its expected owner, so
                            // a later pop re-checks that edge.
                            stack.Push((child.ObjectId, id));
                        }
                    }
                    finally
                    {
                        // Every child wrapper is disposed even when a Need above threw.
                        if (children != null)
                            foreach (var child in children)
                            {
                                try { child?.Dispose(); }
                                catch
                                {
                                    // A failed dispose is traced with the parent Field's handle
                                    // and then rethrown.
                                    trace?.Invoke("Field.child_wrapper_release", fieldId!);
                                    throw;
                                }
                            }
                    }
                }
            }
            else if (item.GetType() == typeof(DBDictionary))
            {
                // Each dictionary entry must be a live, Local object owned by this dictionary;
                // pointer entries to objects owned elsewhere are refused.
                if (item is DBDictionary dictionary)
                {
                    trace?.Invoke("selected_tree.dictionary_entries", Id(id));
                    foreach (DBDictionaryEntry entry in dictionary)
                    {
                        cancel();
                        Need(Live(entry.Value), "Selected Field dictionary child is unavailable.");
                        var child = tr.GetObject(entry.Value, OpenMode.ForRead);
                        Need(Local(child, table) && child.OwnerId == id,
                            "Selected Field definition contains a pointer/foreign dictionary child.",
                            new { row = Id(id), field = Id(entry.Value) });
                        stack.Push((entry.Value, id));
                    }
                }
            }
            else
                Need(item.GetType() == typeof(Xrecord),
                    "Selected Field-owned data " + Id(id) + " (" + node.Runtime + ") needs its exact typed retention/cleanup adapter.",
                    new { row = Id(id), type = node.Runtime });
            // Any node type may have an extension dictionary, and it joins the tree with this node
            // as its expected owner.
            trace?.Invoke("DBObject.ExtensionDictionary", Id(id));
            if (!item.ExtensionDictionary.IsNull)
                stack.Push((item.ExtensionDictionary, id));
        }
        return result;
    }

    /// <summary>
    /// True when the Field's owner chain reaches the MText through dictionaries only, the last
    /// being the MText's own extension dictionary (or the MText owns the Field directly).
    /// </summary>
    internal static bool OwnedBy(Field field, MText text, Transaction tr, Action cancel)
    {
        // Records every owner already visited, so a cyclic owner chain returns false instead of
        // looping.
        var seen = new HashSet<ObjectId>();
        // When the Field's owner is the MText itself the loop never runs, and the result is true.
        for (var owner = field.OwnerId; owner != text.ObjectId;)
        {
            cancel();
            if (!Live(owner) || !seen.Add(owner)) return false;
            var item = tr.GetObject(owner, OpenMode.ForRead);
            // Every link must be an exact, Local DBDictionary. A dictionary owned directly by the
            // MText must also be the MText's extension dictionary, not some other dictionary it
            // owns.
            if (item.GetType() != typeof(DBDictionary) || !Local(item, text) ||
                item.OwnerId == text.ObjectId && text.ExtensionDictionary != owner)
                return false;
            owner = item.OwnerId;
        }
        return true;
    }

    /// <summary>
    /// Adds to the caller's fields map the definition of each MText default Field in the Table's
    /// layout block that is not already in the map. The map is changed in place, and a Table
    /// without a layout block leaves it untouched.
    /// </summary>
    internal static void ObserveUnbound(
        Table table,
        Transaction tr,
        Dictionary<ObjectId, System.Text.Json.JsonElement> fields,
        Action cancel)
    {
        cancel();
        var owner = table.BlockTableRecord;
        if (owner.IsNull) return;
        var record = tr.GetObject(owner, OpenMode.ForRead);
        // The layout block must be an exact BlockTableRecord in the Table's own database, owned by
        // that database's block table.
        Need(
            record.GetType() == typeof(BlockTableRecord) && record.Database?.UnmanagedObject ==
                table.Database?.UnmanagedObject && record.OwnerId == table.Database!.BlockTableId,
            "Native retained Field storage requires the actual local Table layout block.");
        var layout = (BlockTableRecord)record;
        // Only an anonymous block that is neither a layout nor from an external reference is
        // accepted.
        Need(layout.IsAnonymous && !layout.IsLayout && !layout.IsFromExternalReference,
            "Native retained Field storage requires the ordinary anonymous layout block.");
        // The block must be referenced by exactly one object, which must be this Table.
        using var references = layout.GetBlockReferenceIds(true, false);
        Need(references.Count == 1 && references[0] == table.ObjectId,
            "Native retained Field storage has no exclusive reverse Table reference.");
        // Every member must share the Table's database and be owned by the block, even members
        // that are skipped below.
        foreach (ObjectId id in layout)
        {
            cancel();
            var item = tr.GetObject(id, OpenMode.ForRead);
            Need(item.Database?.UnmanagedObject == table.Database?.UnmanagedObject && item.OwnerId == owner,
                "Native layout member ownership is inconsistent.");
            // Only exact MText members that report fields are examined.
            if (item.GetType() != typeof(MText) || !item.HasFields) continue;
            var mtext = (MText)item;
            var fieldId = mtext.GetField();
            // Fields already present, for example those found through content slots, are skipped,
            // so each Field is added at most once.
            if (fieldId.IsNull || fields.ContainsKey(fieldId)) continue;
            Need(Live(fieldId), "Unbound native default Field identity is unavailable.");
            var field = tr.GetObject(fieldId, OpenMode.ForRead);
            Need(field.GetType() == typeof(Field) && field.Database?.UnmanagedObject ==
                    table.Database?.UnmanagedObject && OwnedBy((Field)field, mtext, tr, cancel),
                "Unbound default Field has no actual MText owning-dictionary path.", new
                {
                    member = Id(id), field = Id(fieldId)
                });
            // Add would throw on a duplicate key, which the ContainsKey check above rules out.
            fields.Add(fieldId, CadTableContentsReader364.Definition((Field)field));
        }
    }

    // Only the selected Field's exact owned definition tree may retire, and every other local record
    // must either retain the direct/descendant relation or demonstrate exclusive containment inside this
    // selected details storage. No foreign dependency becomes reusable storage.
    internal static Selection Prepare(
        Table table,
        CadTableContentsReader364.Snapshot before,
        IEnumerable<string> selected,
        Transaction tr,
        Action cancel,
        Action<string, string>? trace = null)
    {
        // Prepare throws through Need when a selected binding is shared or outside the observed
        // graph. Softer doubts only clear safe. When safe ends false, all retirement is dropped
        // and the selected tree's storage is captured for retention instead.
        trace?.Invoke("selected_storage.records", null!);
        // Duplicate selected handles collapse here, so each Field is examined once.
        var selectedFields = selected.ToHashSet(StringComparer.Ordinal);
        var records = Records(before, cancel);
        var retirable = new HashSet<string>(StringComparer.Ordinal);
        var retained = new HashSet<string>(StringComparer.Ordinal);
        var tree = new Dictionary<ObjectId, Node>();
        var safe = true;
        foreach (var id in selectedFields)
        {
            trace?.Invoke("selected_binding.exclusivity", id);
            cancel();
            // Exactly one current content slot may bind the selected Field; a Field reused by
            // another slot is refused.
            Need(before.Contents.SelectMany(slots => slots).Count(slot => slot.field_handle == id) == 1,
                "Selected Field is shared by another current Table content slot; retain its definition and use a binding-specific adapter.",
                new { field = id });
            // At most one layout MText record may name this Field as its default.
            Need(records.Values.Count(record => record.TryGetProperty("table_cell_mtext_owner", out var cell) &&
                cell.GetProperty("field_handle").GetString() == id) <= 1,
                "Selected Field has more than one actual layout MText default reference; binding-specific cleanup needs its owning adapter.",
                new { field = id });
            // The Field must appear in the records as table_bound_field, which confirms it was
            // observed in the Table's owner graph.
            Need(records.TryGetValue(id, out var record) && record.TryGetProperty("table_bound_field", out _),
                "Selected Field is outside the actual observed Table owner graph.", new { field = id });
            trace?.Invoke("selected_Field.resolve_open", id);
            // The live object is resolved from the handle and must still be an exact Field.
            var item = tr.GetObject(CadStructureWriter.Find(table.Database!, id), OpenMode.ForRead);
            Need(item.GetType() == typeof(Field), "Selected Field runtime type changed.");
            // Trees from several selected Fields are merged into one map, and a node reached from
            // two roots throws instead of being retired twice.
            foreach (var (key, node) in Tree(table, (Field)item, tr, cancel, trace))
            {
                cancel();
                Need(tree.TryAdd(key, node), "Selected definitions share a Field-owned child; no shared data was erased.", new { row = Id(key) });
                // A descendant Field that is itself bound by a current content slot must retain its
                // definition. Root bindings are removed by native DeleteContent.
                if (key != item.ObjectId && before.Contents.SelectMany(slots => slots).Any(slot => slot.field_handle == Id(key)))
                    safe = false;
                // Reactors is called without allowing an unused binding, so a root Field must
                // still have exactly one current Table binding at this point.
                if (!Reactors(tr.GetObject(key, OpenMode.ForRead), table, tr, cancel, trace))
                    safe = false;
                // Every tree node is retirable for now; a later failure of safe clears this set.
                retirable.Add(Id(key));
            }
        }
        trace?.Invoke("selected_storage.owned_descendants", null!);
        // Shared by both fixpoint loops below, each of which repeats until a full pass adds
        // nothing new.
        bool added;
        do
        {
            added = false;
            foreach (var (handle, record) in records)
            {
                cancel();
                if (!retirable.Contains(handle) && record.GetProperty("common").GetProperty("owner_handle").GetString() is { } owner &&
                    retirable.Contains(owner))
                {
                    // Records owned by a retirable record become retirable too. Reaching an MText
                    // cell carrier, a layout storage block, or a bound Field that was not selected
                    // makes the plan unsafe. For example, a Field F retirable in pass one adds a
                    // dictionary D owned by F, and pass two adds an Xrecord owned by D.
                    if (record.TryGetProperty("table_cell_mtext_owner", out _) ||
                        record.TryGetProperty("table_layout_storage_block", out _) ||
                        record.TryGetProperty("table_bound_field", out _) && !selectedFields.Contains(handle))
                        safe = false;
                    retirable.Add(handle);
                    added = true;
                }
            }
        } while (added);
        // Checks every retirable record: dictionary entries must all be owned and retirable, and
        // non-selected records must pass the owning-dictionary reactor check.
        foreach (var handle in retirable)
        {
            trace?.Invoke("selected_storage.entries_reactors", handle);
            cancel();
            if (!records.TryGetValue(handle, out var record)) continue;
            // An entry that is unowned, or whose handle is not retirable, would leave a dangling
            // or foreign edge, so it clears safe.
            if (record.TryGetProperty("entries", out var entries))
                foreach (var entry in entries.EnumerateArray())
                {
                    cancel();
                    if (!(entry.GetProperty("owned").GetBoolean() &&
                        retirable.Contains(entry.GetProperty("handle").GetString()!)))
                        safe = false;
                }
            // Selected roots are skipped here because their Table reactor was already judged by
            // Reactors.
            if (!selectedFields.Contains(handle) &&
                !NanoCAD.Contracts.NativeTableSelectedFieldStorage364.ReactorsMatchOwningDictionary(
                    record,
                    records,
                    cancel))
                safe = false;
        }
        // A dictionary is retirable only from the exact parent edge proved above. Abort every new owner
        // lookup when cancellation arrives while climbing a deep/cyclic document instead of discovering it
        // only after the remaining ancestors have been scanned.
        trace?.Invoke("selected_storage.exclusive_ancestors", null!);
        // Adds a non-empty, hard-owned dictionary with no xdata and no extension dictionary, whose
        // reactors match, when every entry is owned by it and is already retirable. For example, a
        // dictionary whose only entry is a retirable Field it owns becomes retirable, and then its
        // own parent may follow on the next pass.
        do
        {
            added = false;
            foreach (var (handle, record) in records)
            {
                cancel();
                if (retirable.Contains(handle) ||
                    !record.TryGetProperty("entries", out var entries) || entries.GetArrayLength() == 0)
                    continue;
                // A dictionary that fails any of these conditions is skipped, which keeps it
                // rather than making the plan unsafe.
                var common = record.GetProperty("common");
                // Data and object-walk backreferences (including root/block owners) are never assigned.
                if (!(record.TryGetProperty("dictionary_hard_owned", out var hardOwned) &&
                      hardOwned.ValueKind == System.Text.Json.JsonValueKind.True &&
                      common.GetProperty("xdata").ValueKind == System.Text.Json.JsonValueKind.Null &&
                      common.GetProperty("extension_handle").ValueKind == System.Text.Json.JsonValueKind.Null &&
                      NanoCAD.Contracts.NativeTableSelectedFieldStorage364.ReactorsMatchOwningDictionary(
                          record,
                          records,
                          cancel)))
                    continue;
                // A single foreign, unowned or non-retirable entry keeps the dictionary, and the
                // loop stops scanning at that entry.
                var exclusive = true;
                foreach (var entry in entries.EnumerateArray())
                {
                    cancel();
                    var child = entry.GetProperty("handle").GetString()!;
                    // The entry's owner_handle and the child record's own owner_handle must both
                    // name this dictionary.
                    if (entry.GetProperty("owned").GetBoolean() &&
                        entry.GetProperty("owner_handle").GetString() == handle &&
                        retirable.Contains(child) && records.TryGetValue(child, out var childRecord) &&
                        childRecord.GetProperty("common").GetProperty("owner_handle").GetString() == handle)
                        continue;
                    exclusive = false; break;
                }
                if (!exclusive) continue;
                retirable.Add(handle);
                added = true;
            }
        } while (added);
        // Finds each layout MText carrier whose default Field is selected; each one is added to
        // the retained set.
        foreach (var (handle, record) in records)
        {
            trace?.Invoke("selected_carrier.retained_data", handle);
            cancel();
            if (!record.TryGetProperty("table_cell_mtext_owner", out var cellOwner) ||
                !selectedFields.Contains(cellOwner.GetProperty("field_handle").GetString() ?? ""))
                continue;
            var common = record.GetProperty("common");
            var extension = common.GetProperty("extension_handle");
            // A carrier is clean only with no xdata, no reactors, and either no extension
            // dictionary or one that is already retirable.
            var data = common.GetProperty("xdata").ValueKind == System.Text.Json.JsonValueKind.Null &&
                common.GetProperty("reactors").GetArrayLength() == 0 &&
                (extension.ValueKind == System.Text.Json.JsonValueKind.Null || retirable.Contains(extension.GetString()!));
            if (!data) safe = false;
            retained.Add(handle);
        }
        var retainedFieldBytes = new Dictionary<ObjectId, System.Text.Json.JsonElement>();
        // One unsafe finding discards both handle sets, so retirement is all or nothing across the
        // selection.
        if (!safe)
        {
            retirable.Clear();
            retained.Clear();
            retainedFieldBytes = CadTableFieldStorageRetention383.Capture(table, tree.Keys, tr, cancel, trace);
        }
        // The retained carrier set fills the Carriers slot and the captured bytes fill Retained.
        // Definitions lists the tree handles only when safe.
        return new(selectedFields, retirable, retained, tree,
            safe ? tree.Keys.Select(Id).ToHashSet(StringComparer.Ordinal)
                 : new HashSet<string>(StringComparer.Ordinal),
            retainedFieldBytes);
    }

    /// <summary>
    /// Checks the state after native cleanup. When bytes were captured, only the retention verifier
    /// runs. Otherwise every tree node that is still live must keep its Local owner, its type and
    /// edges that stay inside the tree.
    /// </summary>
    internal static void VerifyRetirement(Table table, Selection selected, Transaction tr, Action cancel)
    {
        // A non-empty Retained map comes only from the unsafe path of Prepare, which hands
        // verification to CadTableFieldStorageRetention383.
        if (selected.Retained.Count > 0)
        {
            CadTableFieldStorageRetention383.Verify(table, selected.Retained, tr, cancel);
            return;
        }
        foreach (var (id, node) in selected.Tree)
        {
            cancel();
            // Erased or invalid nodes are treated as retired and skipped; only surviving nodes
            // must be unchanged.
            if (!Live(id)) continue;
            var item = tr.GetObject(id, OpenMode.ForRead);
            // A survivor must keep the owner and runtime type recorded by Tree.
            Need(Local(item, table) && item.OwnerId == node.Owner && item.GetType().FullName == node.Runtime,
                "Native cleanup reparented/retyped surviving selected definition storage.",
                new { row = Id(id) });
            // A selected root still owned by the Table may now have zero current bindings, because
            // DeleteContent removed its slot.
            Need(Reactors(
                    item, table, tr, cancel, null,
                    selected.Fields.Contains(Id(id)) && node.Owner == table.ObjectId),
                "Native cleanup introduced a foreign dependency into selected unused storage.",
                new { row = Id(id) });
            if (item.GetType() == typeof(Field))
                // A live child may already be a descendant owned by another retirement root in this
                // request; what is prohibited is any reference into the surviving old-field definition.
                if (item is Field retainedField)
                {
                    // The children are re-read after cleanup, and every wrapper is disposed in the
                    // finally block.
                    var surviving = retainedField.GetChildren();
                    try
                    {
                        Need(surviving != null, "Actual selected retained Field children are unavailable.");
                        foreach (var child in surviving!)
                        {
                            cancel();
                            // Every surviving child must already be a node of the selected tree
                            // and still be owned by this Field.
                            Need(child is not null && Live(child.ObjectId) && selected.Tree.ContainsKey(child.ObjectId) &&
                                Local(child, table) && child.OwnerId == id,
                                "Native cleanup introduced/rebound a child into selected definition storage.",
                                new { row = Id(id) });
                            var resident = tr.GetObject(child.ObjectId, OpenMode.ForRead);
                            Need(resident.UnmanagedObject == child.UnmanagedObject &&
                                resident.GetType() == typeof(Field) && resident.OwnerId == id,
                                "Returned selected child differs from its actual retained resident Field.");
                        }
                    }
                    finally
                    {
                        if (surviving != null)
                            foreach (var child in surviving)
                                child?.Dispose();
                    }
                }
            if (item.GetType() == typeof(DBDictionary))
                if (item is DBDictionary dictionary)
                    foreach (DBDictionaryEntry entry in dictionary)
                    {
                        cancel();
                        // Every surviving dictionary entry must be a live tree node and still be
                        // owned by this dictionary.
                        Need(Live(entry.Value) && selected.Tree.ContainsKey(entry.Value),
                            "Native cleanup introduced a foreign dictionary edge into selected unused storage.",
                            new { row = Id(id) });
                        var child = tr.GetObject(entry.Value, OpenMode.ForRead);
                        Need(Local(child, table) && child.OwnerId == id,
                            "Native cleanup changed a selected dictionary edge into a pointer/foreign owner.",
                            new { row = Id(id) });
                    }
            // An extension dictionary is accepted only if it is a tree node whose recorded owner
            // is this object.
            Need(item.ExtensionDictionary.IsNull || selected.Tree.TryGetValue(item.ExtensionDictionary, out var extension) &&
                extension.Owner == id, "Native cleanup introduced an extension outside the selected definition tree.",
                new { row = Id(id) });
        }
    }

    /// <summary>
    /// Reports whether one content slot's Field may be deleted, and in what scope. It never throws
    /// for refusals, except on cancellation.
    /// </summary>
    internal static ReadValue Read(Table table, Transaction tr, CadTableContentsReader364.Snapshot snapshot, CadTableContentsReader364.CellValue cell, CadTableContentsReader364.Slot slot, Action cancel)
    {
        // A slot with no bound Field has nothing to report and returns null.
        if (slot.field_handle == null) return null!;
        // stage and observed hold the last step reached, so a failure message can say where it
        // stopped.
        var stage = "selected_slot.anchor"; var observed = slot.field_handle;
        try
        {
            Need(CadTableContentsReader364.Anchor(cell) && cell.content_editable,
                "Selected Field slot is protected or not a merged anchor.");
            // Step is also passed to Prepare as its trace callback, so every trace point there
            // updates stage and observed.
            void Step(string current, string? handle = null) { stage = current; observed = handle ?? slot.field_handle; }
            // The observed handle is the part of the snapshot identity before its first colon.
            Step("Table.GetPersistentReactorIds", snapshot.Identity.Split(':')[0]);
            using var rootDependencies = table.GetPersistentReactorIds();
            // Any persistent reactor on the Table itself refuses the deletion.
            Need(rootDependencies.Count == 0,
                "Persistent Table-root dependencies require their owning adapter.");
            // The single slot handle is the only selected Field.
            var selection = Prepare(table, snapshot, [slot.field_handle], tr, cancel, Step);
            // An empty Retained map means the owned storage may retire; otherwise only the binding
            // is removed and the storage must survive exactly.
            return new(true, null, selection.Retained.Count == 0
                ? "selected_sole_binding_local_Field; native_DeleteContent; proved_selected_owned_storage_may_retire; auxiliary_cleanup_unproved; no_purge_or_reuse"
                : "selected_sole_binding_local_Field; native_DeleteContent_binding_only; selected_storage_children_and_typed_persistent_dependencies_must_survive_exactly; auxiliary_cleanup_unproved; no_purge_or_reuse");
        }
        catch (OperationCanceledException) { throw; }
        catch (NanoCAD.Contracts.DomainException first) { return new(false, Classify(first), "selected_Field_content_binding_only; exact_typed_storage_or_dependency_observation_unavailable; no_purge_or_foreign_waiver"); }
        catch (Exception first) { return new(false, Classify(first), "selected_Field_only; no_cleanup_or_reuse_inferred"); }

        // Builds the refusal reason with the stage, handles, cell position, exception type, code
        // and native status, capped at 2048 bytes once serialized to JSON with the Wire options.
        string Classify(Exception error)
        {
            // Only Teigha runtime exceptions carry an ErrorStatus; other errors report not_native.
            var status = error is Teigha.Runtime.Exception native ? native.ErrorStatus.ToString() : "not_native";
            var code = error is NanoCAD.Contracts.DomainException detail ? detail.Error.code :
                "observation_exception";
            var prefix = "Selected Field deletion observation unavailable at " + stage +
                " [selected_field=" + slot.field_handle + ", observed_handle=" + observed +
                ", cell=" + cell.row + "," + cell.column + "," + slot.content_index + "]: " +
                error.GetType().FullName + "; code=" + code + "; native_status=" + status +
                "; message=";
            var message = error.Message ?? "";
            var candidate = prefix + message;
            // The limit is measured on the serialized UTF-8 JSON, so escaped characters count at
            // their escaped length.
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(candidate, NanoCAD.Contracts.Wire.Json).Length <= 2048)
                return candidate;
            // If even the prefix with the truncation marker is too long, a short form without the
            // exception type or message is returned.
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(prefix + " [message truncated]", NanoCAD.Contracts.Wire.Json).Length > 2048)
                return "Selected Field deletion observation unavailable at " + stage + " [handle=" + observed + "]: native_status=" + status + "; oversized exception type/message omitted.";
            var builder = new System.Text.StringBuilder(prefix);
            // Appends the message one rune at a time, so a surrogate pair is never split, and
            // stops before the serialized text with the marker would pass 2048 bytes.
            foreach (var rune in message.EnumerateRunes())
            {
                var part = rune.ToString();
                if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    builder + part + " [message truncated]",
                    NanoCAD.Contracts.Wire.Json).Length > 2048)
                    break;
                builder.Append(part);
            }
            return builder + " [message truncated]";
        }
    }

    /// <summary>
    /// One node of the selected tree: its identity, the owner it was reached from, and its runtime
    /// type name.
    /// </summary>
    internal sealed record Node(ObjectId Id, ObjectId Owner, string Runtime);
    /// <summary>
    /// The outcome of Prepare. Carriers holds the retained MText carriers, and Retained holds the
    /// bytes captured when retirement was refused.
    /// </summary>
    internal sealed record Selection(
        HashSet<string> Fields,
        HashSet<string> Retirable,
        HashSet<string> Carriers,
        Dictionary<ObjectId, Node> Tree,
        HashSet<string> Definitions,
        Dictionary<ObjectId, System.Text.Json.JsonElement> Retained);
    /// <summary>
    /// Whether deletion is eligible, the classified reason when it is not, and the scope text
    /// describing what may be cleaned up.
    /// </summary>
    internal sealed record ReadValue(bool eligible, string? reason, string scope);
}
