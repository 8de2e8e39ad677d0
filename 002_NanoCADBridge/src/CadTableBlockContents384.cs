/*
 * Snapshots and checks the native block definitions behind Table cell block slots, so that
 * single-line attribute values can be edited without the definitions themselves changing. Begin
 * proves the Table's anonymous layout block and records its handle in a Selection. Remember caches
 * one Capture per definition handle. Attributes, Literal and Change build and update a cell's
 * attribute-value array. Verify re-proves the layout and re-captures every cached definition,
 * comparing serialized states. Read runs the same proofs to report whether a slot can be edited.
 * Every failed check throws a non-retryable DomainException through Require; Read turns that into
 * a bounded diagnostic.
 */
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

internal static partial class CadTableBlockContents384
{
    /// <summary>
    /// Equality is by serialized JSON text under Wire.Json, so property order and member order both
    /// count. Two states with the same members in a different order compare unequal.
    /// </summary>
    private static bool Exact(object a, object b)
    {
        return JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);
    }

    /// <summary>
    /// A handle counts as usable only if the id is non-null and valid, and neither the object nor
    /// an owner above it has been erased.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Throws instead of returning a handle for a dead id. The handle is normalized so that the
    /// ordinal dictionaries and sets in this class match on one spelling.
    /// </summary>
    private static string Id(ObjectId id)
    {
        Require(Live(id), "A native block-content identity is unavailable.");
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    /// <summary>
    /// A null id becomes null for optional fields and error details. A non-null but erased id still
    /// throws through Id.
    /// </summary>
    private static string? Ref(ObjectId id) => id.IsNull ? null : Id(id);

    /// <summary>
    /// Every check in this class ends here. Read catches the resulting DomainException and reports
    /// it as an unavailable adapter instead of failing.
    /// </summary>
    private static void Require(
        bool value,
        string message,
        object? details = null)
    {
        if (!value)
        {
            throw new DomainException(
                "UNSUPPORTED_TABLE_BLOCK_CONTENT",
                message,
                retryable: false,
                details);
        }
    }

    /// <summary>
    /// Builds a JSON record of an object's identity, owner, exact class, field flag, extension
    /// dictionary, XData and persistent reactors, plus nested owned metadata. Reactor handles are
    /// sorted ordinally so that native enumeration order cannot change Exact results. A dead
    /// reactor or owner id throws.
    /// </summary>
    private static JsonElement Metadata(DBObject item, Transaction tr, Action cancel)
    {
        // Cancellation is checked before any native data is read.
        cancel();
        using ResultBuffer? xdata = item.XData;
        using ObjectIdCollection reactors = item.GetPersistentReactorIds();
        // The budget is local to this call and receives the XData conversion's output.
        ModelInventoryBudget budget = new(cancel);
        return Wire.Element(new
        {
            id = Id(item.ObjectId),
            owner_handle = Id(item.OwnerId),
            class_name = item.GetType().FullName!,
            has_field = item.HasFields,
            extension_dictionary_handle = Ref(item.ExtensionDictionary),
            xdata = xdata == null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add, "buffer"),
            reactors = reactors.Cast<ObjectId>().Select(Id).OrderBy(
                    value => value,
                    StringComparer.Ordinal)
                .ToArray(),
            nested = NativeOwnedMetadata.Capture(
                item,
                tr,
                cancel,
                false,
                null,
                false),
        });
    }

    /// <summary>
    /// Resolves a handle to an ordinary named, static, local block definition without Fields. It
    /// checks each member's ownership and type. It returns the serialized state of the definition
    /// and its members, together with a map of its attribute definitions keyed by normalized
    /// handle. Any unsupported member fails the whole capture, so no member is silently skipped.
    /// </summary>
    internal static Definition Capture(
        string handle,
        Database db,
        Transaction tr,
        Action cancel)
    {
        cancel();
        ObjectId id = CadStructureWriter.Find(db, handle);
        DBObject item = tr.GetObject(id, OpenMode.ForRead);
        // Compares exact types, so subclasses are rejected. The opened object's own id must also
        // equal the resolved id, and its owner must be the block table.
        Require(
            item.GetType() == typeof(BlockTableRecord) &&
            Local(item, db) &&
            item.ObjectId == id &&
            item.OwnerId == db.BlockTableId,
            "Select an existing local block-table definition.",
            new { handle, kind = item.GetType().FullName, owner_handle = Ref(item.OwnerId) });
        // This cast follows the exact-type check above.
        BlockTableRecord definition = (BlockTableRecord)item;
        Require(
            !definition.IsAnonymous &&
            !definition.IsDynamicBlock &&
            !definition.IsLayout &&
            !definition.IsDependent &&
            !definition.IsFromExternalReference &&
            !definition.IsFromOverlayReference,
            "Block contents support ordinary named static local definitions; anonymous, dynamic, layout and external definitions need their owning adapter.",
            new { handle, name = definition.Name });
        // Fields on the definition itself are rejected here; Fields on members are checked per
        // member below.
        Require(
            !definition.HasFields,
            "A Field-bearing source definition needs its stored Field adapter.",
            new { handle });

        // Keyed by normalized attribute-definition handle with ordinal comparison. Attributes,
        // Literal and Change look values up by this key.
        Dictionary<string, AttributeSource> attributes = new(StringComparer.Ordinal);
        List<object> members = new();
        // Detects an id that the definition's enumeration yields twice.
        HashSet<ObjectId> seen = new();
        // Each member record and the final state are added to this budget, which shares the cancel
        // action.
        ModelInventoryBudget budget = new(cancel);
        foreach (ObjectId memberId in definition)
        {
            cancel();
            Require(
                Live(memberId) && seen.Add(memberId),
                "Source block membership is unavailable or repeated.",
                new { handle, member_handle = Ref(memberId) });
            DBObject member = tr.GetObject(memberId, OpenMode.ForRead);
            // The member must be an Entity whose recorded owner is exactly this definition.
            Require(
                member is Entity &&
                Local(member, db) &&
                member.ObjectId == memberId &&
                member.OwnerId == id,
                "A source member has no exact native definition owner.",
                new
                {
                    handle,
                    member_handle = Id(memberId),
                    owner_handle = Ref(member.OwnerId),
                    kind = member.GetType().FullName,
                });
            Entity entity = (Entity)member;
            Type type = entity.GetType();
            // Only these exact classes are accepted. A subclass or any other class throws instead
            // of being left out of the state.
            Require(
                type == typeof(Line) ||
                type == typeof(Circle) ||
                type == typeof(Arc) ||
                type == typeof(Ellipse) ||
                type == typeof(Polyline) ||
                type == typeof(Spline) ||
                type == typeof(DBText) ||
                type == typeof(MText) ||
                type == typeof(AttributeDefinition),
                "This source block member needs its geometry/ownership adapter; no unobserved member is omitted.",
                new { handle, member_handle = Id(memberId), kind = type.FullName });
            // The member must not be annotative.
            Require(
                !entity.HasFields && entity.Annotative != AnnotativeStates.True,
                "Field-bearing or annotative source members need their owning adapter.",
                new { handle, member_handle = Id(memberId), kind = type.FullName });
            // Stays null for members that are not attributes, so their record serializes attribute
            // as null.
            object? attribute = null;
            if (entity is AttributeDefinition source)
            {
                // Multiline attribute definitions are rejected; only single-line ones continue.
                Require(
                    !source.IsMTextAttributeDefinition,
                    "Multiline block attribute values require their native cell-block adapter; ordinary single-line attributes remain supported.",
                    new { handle, member_handle = Id(memberId), tag = source.Tag });
                // Keeps the default text, which Attributes uses when no value is selected, and the
                // text style, which Literal later checks.
                AttributeSource capture = new(
                    memberId,
                    Id(memberId),
                    source.Tag,
                    source.Constant,
                    source.TextString,
                    source.TextStyleId);
                Require(
                    attributes.TryAdd(capture.Handle, capture),
                    "Source attribute definition identity repeats.");
                attribute = new
                {
                    tag = source.Tag,
                    constant = source.Constant,
                    invisible = source.Invisible,
                    prompt = source.Prompt,
                    preset = source.Preset,
                    verifiable = source.Verifiable,
                    lock_position_in_block = source.LockPositionInBlock,
                    font_style_id = Ref(source.TextStyleId),
                };
            }
            // Summary and detail come from EntityAdapter. Cancel is invoked between the two steps,
            // because the detail call itself receives CancellationToken.None.
            EntitySummary summary = EntityAdapter.Summary(
                entity,
                ObjectId.Null,
                "00000000-0000-0000-0000-000000000000",
                "00000000-0000-0000-0000-000000000000",
                false);
            cancel();
            EntityDetail detail = EntityAdapter.Detail(
                entity,
                summary,
                CancellationToken.None,
                false,
                true);
            cancel();
            // Member records follow the definition's enumeration order. A reordering after an edit
            // makes Verify's comparison fail.
            var record = new
            {
                native = Metadata(entity, tr, cancel),
                detail,
                preserved = CadBlockMover.PreservedProperties(entity),
                attribute,
            };
            budget.Add(record);
            members.Add(record);
        }

        // The definition's own metadata and scalar properties are added to the state. The origin
        // becomes an X, Y, Z array, and the two enums become their integer values.
        JsonElement state = Wire.Element(new
        {
            native = Metadata(definition, tr, cancel),
            name = definition.Name,
            origin = new[] { definition.Origin.X, definition.Origin.Y, definition.Origin.Z },
            units = (int)definition.Units,
            block_scaling = (int)definition.BlockScaling,
            explodable = definition.Explodable,
            members = members,
        });
        // The finished state is also charged to the budget before it is returned.
        budget.Add(state);
        return new Definition(id, Id(id), state, attributes);
    }

    /// <summary>
    /// Returns the first capture stored under this exact handle string and captures only on a miss.
    /// The cached state is therefore the pre-edit snapshot that Verify later compares against.
    /// </summary>
    internal static Definition Remember(
        Selection selection,
        string handle,
        Database db,
        Transaction tr,
        Action cancel)
    {
        // On a miss, the new capture is assigned to definition inside the Add call, so both paths
        // return the same object.
        if (!selection.Definitions.TryGetValue(handle, out Definition? definition))
        {
            selection.Definitions.Add(
                handle,
                definition = Capture(handle, db, tr, cancel));
        }

        return definition;
    }

    /// <summary>
    /// Produces one entry per captured attribute definition, constants included. Each entry takes
    /// the selected value when one exists and the default text otherwise. Example: defaults A="X"
    /// and B="Y" with selected {B:"Z"} give values X and Z. A selected key that is not in the
    /// definition throws.
    /// </summary>
    internal static JsonElement Attributes(
        Definition source,
        IReadOnlyDictionary<string, string> selected)
    {
        Require(
            selected.Keys.All(source.Attributes.ContainsKey),
            "A selected attribute is not an actual member of this block definition.");
        return Wire.Element(source.Attributes.Values.Select(
            attribute => new
            {
                definition_handle = attribute.Handle,
                owner_handle = source.Handle,
                tag = attribute.Tag,
                constant = attribute.Constant,
                value = selected.GetValueOrDefault(attribute.Handle, attribute.Text),
            })
            .ToArray());
    }

    /// <summary>
    /// Checks that text may be written to the chosen attribute. The attribute must exist in the
    /// source and not be constant, and its text style must be live, of exact type
    /// TextStyleTableRecord, local, and owned by this database's style table. FontCoverage.Require
    /// then checks the text against that style. The method returns nothing; any failure throws.
    /// </summary>
    internal static void Literal(
        Definition source,
        string definition,
        string text,
        Transaction tr)
    {
        Require(
            source.Attributes.TryGetValue(definition, out AttributeSource? attribute) &&
            !attribute.Constant,
            "Select an actual nonconstant attribute definition in this cell's block.",
            new { owner_handle = source.Handle, definition_handle = definition });
        // The null-forgiving operator holds because the first Require passes only if TryGetValue
        // succeeded.
        Require(
            Live(attribute!.Font),
            "Selected source attribute has no current native text style.");
        // The database is taken from the reopened source definition, so the style's ownership is
        // checked against that same database.
        Database db = tr.GetObject(source.Id, OpenMode.ForRead).Database;
        DBObject style = tr.GetObject(attribute.Font, OpenMode.ForRead);
        Require(
            style.GetType() == typeof(TextStyleTableRecord) &&
            Local(style, db) &&
            style.OwnerId == db.TextStyleTableId,
            "Selected source attribute font is not an actual local text-style member.");
        FontCoverage.Require(tr, attribute.Font, text);
    }

    /// <summary>
    /// Validates the new text first. It then rebuilds the current attribute array, replacing the
    /// value only in entries whose definition handle matches and copying the rest. Example: [A:"X",
    /// B:"Y"], with B and "Z", gives [A:"X", B:"Z"]. When no entry matches, it throws.
    /// </summary>
    internal static JsonElement Change(
        JsonElement current,
        Definition source,
        string definition,
        string text,
        Transaction tr)
    {
        Literal(source, definition, text, tr);
        bool found = false;
        List<object> values = new();
        foreach (JsonElement item in current.EnumerateArray())
        {
            string item_definition = item.GetProperty("definition_handle").GetString()!;
            bool matched = item_definition == definition;
            // found becomes true once any entry matches and stays true.
            found |= matched;
            if (matched)
            {
                // Only the matched entry's current value is checked with TableEditingValidation
                // before it is replaced.
                TableEditingValidation.Literal(
                    item.GetProperty("value"),
                    "current_native_block_attribute");
            }
            values.Add(new
            {
                definition_handle = item_definition,
                owner_handle = item.GetProperty("owner_handle").GetString(),
                tag = item.GetProperty("tag").GetString(),
                constant = item.GetProperty("constant").GetBoolean(),
                value = matched ? text : item.GetProperty("value").GetString(),
            });
        }
        Require(found, "Selected attribute has no current native cell-block value.");
        return Wire.Element(values);
    }

    /// <summary>
    /// Proves that the Table's layout storage is an anonymous, non-layout, local block referenced
    /// only by this Table. Every generated block reference in it, and each of their attributes,
    /// must carry no Field, XData, extension dictionary or reactors. Blocks not bound to a cell
    /// slot are checked once as render definitions. It returns the normalized layout handle.
    /// </summary>
    private static string Layout(
        Table table,
        CadTableContentsReader364.Snapshot snapshot,
        Transaction tr,
        Action cancel)
    {
        Database db = table.Database;
        ObjectId layout_id = table.BlockTableRecord;
        Require(Live(layout_id), "Block contents require the Table's current resident layout storage.");
        DBObject item = tr.GetObject(layout_id, OpenMode.ForRead);
        Require(
            item.GetType() == typeof(BlockTableRecord) &&
            Local(item, db) &&
            item.OwnerId == db.BlockTableId,
            "Table layout block ownership is unavailable.");
        BlockTableRecord layout = (BlockTableRecord)item;
        Require(
            layout.IsAnonymous &&
            !layout.IsLayout &&
            !layout.IsFromExternalReference,
            "Selected Table has no ordinary anonymous native layout block.");
        using ObjectIdCollection table_references = layout.GetBlockReferenceIds(true, false);
        // The pattern requires exactly one direct reference, and that reference must be the Table
        // itself.
        Require(
            table_references.Cast<ObjectId>().ToArray() is { Length: 1 } owners &&
            owners[0] == table.ObjectId,
            "Table layout has no exclusive actual reverse Table reference.");
        // Flattens the snapshot's slot groups into the set of block handles that cells are bound
        // to.
        HashSet<string> slot_blocks = snapshot.Contents
            .SelectMany(slots => slots)
            .Where(slot => slot.block_handle != null)
            .Select(slot => slot.block_handle!)
            .ToHashSet(StringComparer.Ordinal);

        // All members are collected and their ownership checked before any reference is examined.
        // RenderDefinition needs the complete member set to test reverse references.
        HashSet<ObjectId> members = new();
        List<DBObject> layout_members = new();
        foreach (ObjectId id_member in layout)
        {
            cancel();
            Require(
                Live(id_member) && members.Add(id_member),
                "Table layout membership is unavailable or repeated.");
            DBObject value = tr.GetObject(id_member, OpenMode.ForRead);
            Require(
                Local(value, db) && value.ObjectId == id_member && value.OwnerId == layout_id,
                "Layout member ownership is inconsistent.");
            layout_members.Add(value);
        }
        HashSet<ObjectId> definitions = new();
        foreach (DBObject value in layout_members)
        {
            cancel();
            // The exact-type test limits this to plain BlockReference members. Other layout
            // members are only ownership-checked above.
            if (value.GetType() == typeof(BlockReference) &&
                value is BlockReference reference)
            {
                Require(
                    !reference.IsDynamicBlock,
                    "A generated cell-block reference is dynamic.",
                    new { reference = Id(reference.ObjectId), block = Ref(reference.BlockTableRecord) });
                // The Add call runs only for blocks not bound to a slot, so each render definition
                // is checked once. If the snapshot binds no block at all, any such reference
                // throws.
                if (!slot_blocks.Contains(Id(reference.BlockTableRecord)) &&
                    definitions.Add(reference.BlockTableRecord))
                {
                    Require(
                        slot_blocks.Count > 0,
                        "A generated block reference has no authoritative native Table block-slot binding.",
                        new { reference = Id(reference.ObjectId), block = Ref(reference.BlockTableRecord) });
                    RenderDefinition(reference, layout, members, tr, cancel);
                }
                // Every reference, slot-bound or not, must be plain.
                Plain(reference, tr, cancel);
                foreach (ObjectId id_item in reference.AttributeCollection)
                {
                    cancel();
                    DBObject attribute = tr.GetObject(id_item, OpenMode.ForRead);
                    Require(
                        attribute.GetType() == typeof(AttributeReference) &&
                        Local(attribute, db) &&
                        attribute.OwnerId == reference.ObjectId,
                        "A generated cell-block attribute has no exact native reference owner.");
                    Plain(attribute, tr, cancel);
                }
            }
        }

        return Id(layout_id);
    }

    /// <summary>
    /// Proves that an unbound block used in the layout is a local anonymous render block. Its name
    /// must map back to it in the block table. All of its direct references must lie in this layout
    /// and point back to it, and the given reference must be among them. Its members must be
    /// whitelisted, non-annotative, not multiline attributes, and plain.
    /// </summary>
    private static void RenderDefinition(
        BlockReference reference,
        BlockTableRecord layout,
        HashSet<ObjectId> layout_members,
        Transaction tr,
        Action cancel)
    {
        cancel();
        Database db = layout.Database;
        ObjectId definition_id = reference.BlockTableRecord;
        DBObject definition_item = tr.GetObject(definition_id, OpenMode.ForRead);
        Require(
            definition_item.GetType() == typeof(BlockTableRecord) &&
            Local(definition_item, db) &&
            definition_item.ObjectId == definition_id &&
            definition_item.OwnerId == db.BlockTableId,
            "A generated cell-block definition has no exact local block-table owner.",
            new
            {
                reference = Id(reference.ObjectId),
                block = Id(definition_id),
                kind = definition_item.GetType().FullName,
                owner_handle = Ref(definition_item.OwnerId),
            });
        BlockTableRecord definition = (BlockTableRecord)definition_item;
        Require(
            definition.IsAnonymous &&
            !definition.IsDynamicBlock &&
            !definition.IsLayout &&
            !definition.IsDependent &&
            !definition.IsFromExternalReference &&
            !definition.IsFromOverlayReference,
            "An unmatched generated definition is not a local anonymous render block.",
            new { reference = Id(reference.ObjectId), block = Id(definition_id) });
        DBObject block_table_item = tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Require(
            block_table_item.GetType() == typeof(BlockTable) &&
            Local(block_table_item, db) &&
            block_table_item.ObjectId == db.BlockTableId,
            "Native block-table identity is unavailable.");
        BlockTable block_table = (BlockTable)block_table_item;
        // The name lookup must return this same id, which proves reverse membership in the block
        // table.
        Require(
            block_table.Has(definition.Name) &&
            block_table[definition.Name] == definition_id,
            "Anonymous render definition lacks exact current block-table reverse membership.",
            new { block = Id(definition_id) });
        Plain(definition, tr, cancel);
        using ObjectIdCollection references = definition.GetBlockReferenceIds(true, false);
        HashSet<ObjectId> seen_references = new();
        foreach (ObjectId id_reference in references)
        {
            cancel();
            // Each reference must be live, not repeated, and among the layout members gathered by
            // Layout. A definition shared with anything outside the Table therefore fails.
            Require(
                Live(id_reference) &&
                seen_references.Add(id_reference) &&
                layout_members.Contains(id_reference),
                "Anonymous render definition is shared outside the selected Table layout or its references are unavailable.",
                new { block = Id(definition_id), reference = Ref(id_reference), layout = Id(layout.ObjectId) });
            DBObject referenced_item = tr.GetObject(id_reference, OpenMode.ForRead);
            Require(
                referenced_item.GetType() == typeof(BlockReference) &&
                Local(referenced_item, db) &&
                referenced_item.ObjectId == id_reference &&
                referenced_item.OwnerId == layout.ObjectId &&
                ((BlockReference)referenced_item).BlockTableRecord == definition_id,
                "Anonymous render definition has an unproved forward/reverse native reference.",
                new
                {
                    block = Id(definition_id),
                    reference = Id(id_reference),
                    owner_handle = Ref(referenced_item.OwnerId),
                    kind = referenced_item.GetType().FullName,
                });
        }
        // The reverse list must contain the reference that led here.
        Require(
            seen_references.Contains(reference.ObjectId),
            "Anonymous render definition omits its current Table-owned reference.",
            new { block = Id(definition_id), reference = Id(reference.ObjectId) });
        HashSet<ObjectId> members = new();
        foreach (ObjectId id_member in definition)
        {
            cancel();
            Require(
                Live(id_member) && members.Add(id_member),
                "Anonymous render definition membership is unavailable or repeated.");
            DBObject value = tr.GetObject(id_member, OpenMode.ForRead);
            Require(
                value is Entity &&
                Local(value, db) &&
                value.ObjectId == id_member &&
                value.OwnerId == definition_id,
                "Anonymous render member lacks its exact native owner.",
                new
                {
                    block = Id(definition_id),
                    member_handle = Id(id_member),
                    owner_handle = Ref(value.OwnerId),
                    kind = value.GetType().FullName,
                });
            Type type = value.GetType();
            Require(
                type == typeof(Line) ||
                type == typeof(Circle) ||
                type == typeof(Arc) ||
                type == typeof(Ellipse) ||
                type == typeof(Polyline) ||
                type == typeof(Spline) ||
                type == typeof(DBText) ||
                type == typeof(MText) ||
                type == typeof(AttributeDefinition),
                "Anonymous render member requires its stored-data adapter; nested references and unobserved classes are not normalized.",
                new { block = Id(definition_id), member_handle = Id(id_member), kind = type.FullName });
            // Fields are not tested here; Plain below rejects them.
            Require(
                ((Entity)value).Annotative != AnnotativeStates.True &&
                !(value is AttributeDefinition annotative_attribute &&
                    annotative_attribute.IsMTextAttributeDefinition),
                "Annotative or multiline attribute render data requires its owning adapter.",
                new { member_handle = Id(id_member) });
            Plain(value, tr, cancel);
        }
    }

    /// <summary>
    /// Computes metadata first, which also throws on dead reactor or extension ids. It then
    /// requires no Fields, no extension dictionary, null XData and an empty reactor list.
    /// </summary>
    private static void Plain(DBObject value, Transaction tr, Action cancel)
    {
        JsonElement metadata = Metadata(value, tr, cancel);
        Require(
            !value.HasFields &&
            value.ExtensionDictionary.IsNull &&
            metadata.GetProperty("xdata").ValueKind == JsonValueKind.Null &&
            metadata.GetProperty("reactors").GetArrayLength() == 0,
            "Generated cell-block display contains retained Field, XData, extension data or persistent dependencies requiring its owning adapter.",
            new { id = Id(value.ObjectId), owner_handle = Ref(value.OwnerId), kind = value.GetType().FullName });
    }

    /// <summary>
    /// Creates a Selection with an empty ordinal definition cache and the layout handle proved
    /// against the pre-edit snapshot. Call this before any Remember.
    /// </summary>
    internal static Selection Begin(
        Table table,
        CadTableContentsReader364.Snapshot before,
        Transaction tr,
        Action cancel)
    {
        return new Selection(new(StringComparer.Ordinal), Layout(table, before, tr, cancel));
    }

    /// <summary>
    /// Re-proves the layout against the given snapshot and requires the same handle that Begin
    /// recorded. It then re-captures each remembered definition by its normalized handle and
    /// requires identical serialized state. The first difference throws with that handle.
    /// </summary>
    internal static void Verify(
        Selection selection,
        Table table,
        CadTableContentsReader364.Snapshot snapshot,
        Database db,
        Transaction tr,
        Action cancel)
    {
        Require(
            Layout(table, snapshot, tr, cancel) == selection.Layout,
            "Block contents editing changed the retained native Table layout block identity.");
        foreach (Definition source in selection.Definitions.Values)
        {
            cancel();
            Require(
                Exact(source.State, Capture(source.Handle, db, tr, cancel).State),
                "Native cell-block editing changed source definition geometry, members, attributes or metadata.",
                new { handle = source.Handle });
        }
    }

    /// <summary>
    /// Copies whole runes while the UTF-8 total stays at or below 1536 bytes, so no character is
    /// split. Example: 1000 two-byte characters keep the first 768 (1536 bytes), then append the
    /// marker. The marker itself is not counted.
    /// </summary>
    private static string Bound(string value)
    {
        StringBuilder result = new();
        int bytes = 0;
        foreach (System.Text.Rune rune in value.EnumerateRunes())
        {
            if (bytes + rune.Utf8SequenceLength > 1536)
            {
                // Concatenation calls the builder's ToString before the marker is appended.
                return result + " [diagnostic omitted]";
            }

            bytes += rune.Utf8SequenceLength;
            result.Append(rune.ToString());
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns null when the slot has no block. Otherwise it captures the definition, proves the
    /// layout, and requires an editable anchor cell, then lists the nonconstant attribute handles.
    /// Domain failures and other exceptions become an unavailable report instead of propagating.
    /// </summary>
    internal static object? Read(
        Table table,
        CadTableContentsReader364.Snapshot snapshot,
        CadTableContentsReader364.CellValue cell,
        CadTableContentsReader364.Slot slot,
        Transaction tr,
        Action cancel)
    {
        if (slot.block_handle == null)
        {
            return null;
        }

        try
        {
            Definition definition = Capture(
                slot.block_handle,
                table.Database,
                tr,
                cancel);
            // Proves Table → cell-reference block layout and reverse ownership.
            _ = Layout(table, snapshot, tr, cancel);
            // The cell must pass the reader's Anchor test and be content_editable.
            Require(
                CadTableContentsReader364.Anchor(cell) && cell.content_editable,
                "Selected native block slot is protected or is not a merged anchor.");
            return new
            {
                cell_adapter_available = true,
                reason = (string?)null,
                block_kind =
                    "actual_local_static_definition; indexed_native_cell_binding_and_literal_single_line_attribute_values; definition_not_edited_or_erased",
                attribute_definitions = definition.Attributes.Values
                    .Where(attribute => !attribute.Constant)
                    .Select(attribute => attribute.Handle)
                    .ToArray(),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch below, which would otherwise
            // report it as an unavailable adapter.
            throw;
        }
        catch (DomainException exception)
        {
            // The domain error's code, message and serialized details are joined and bounded to
            // 1536 bytes.
            return new
            {
                cell_adapter_available = false,
                reason = Bound(
                    exception.Error.code + ": " + exception.Error.message + " " +
                    JsonSerializer.Serialize(exception.Error.details, Wire.Json)),
                block_kind = "native_block_content_adapter_unavailable",
                attribute_definitions = Array.Empty<string>(),
            };
        }
        catch (Exception exception)
        {
            // For other exceptions, the report gives the exception type, the native ErrorStatus or
            // not_native, and the message, also bounded.
            return new
            {
                cell_adapter_available = false,
                reason = Bound(
                    "Native block-content observation unavailable: " + exception.GetType().Name + "/" +
                    ((exception as Teigha.Runtime.Exception)?.ErrorStatus.ToString() ?? "not_native") + ": " + exception.Message),
                block_kind = "native_block_content_adapter_unavailable",
                attribute_definitions = Array.Empty<string>(),
            };
        }
    }

    /// <summary>
    /// Holds one attribute definition: its id, normalized handle, tag, constant flag, default text
    /// and text-style id.
    /// </summary>
    internal sealed record AttributeSource(
        ObjectId Id,
        string Handle,
        string Tag,
        bool Constant,
        string Text,
        ObjectId Font);

    /// <summary>
    /// Holds a capture. State is the JSON that Verify compares, and Attributes is keyed by
    /// normalized attribute handle.
    /// </summary>
    internal sealed record Definition(
        ObjectId Id,
        string Handle,
        JsonElement State,
        Dictionary<string, AttributeSource> Attributes);

    /// <summary>
    /// Definitions is keyed by the handle strings passed to Remember, and Layout is the normalized
    /// handle recorded by Begin.
    /// </summary>
    internal sealed record Selection(
        Dictionary<string, Definition> Definitions,
        string Layout);
}
