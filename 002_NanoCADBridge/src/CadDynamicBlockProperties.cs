/*
 * Sets one native dynamic block property on one existing block occurrence and checks the outcome
 * by comparing snapshots taken before and after the write. Capture builds a State for the
 * occurrence: JSON snapshots of its placement, its canonical definition and each owned attribute,
 * plus an inventory of every native dynamic property, all hashed with SHA-256 into a token.
 * Resolve checks the request against a fresh Capture, and Execute then sets the value in a
 * transaction, captures again and passes both states to Verify. After commit, a new read
 * transaction must reproduce the same change receipt. Once the native set has started, any failure
 * is reported as an unknown outcome, not as a plain error.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using TeighaException = Teigha.Runtime.Exception;
namespace NanoCADBridge
{
    internal static class CadDynamicBlockProperties
    {
        /// <summary>
        /// Attached as the first warning to both the success result and the error result built in
        /// Execute.
        /// </summary>
        private const string Warning = "DYNAMIC_BLOCK_PROPERTY: The actual native dynamic evaluator changes one existing occurrence. Native parameter values keep their SDK units and coordinate frame without conversion. Dependent property values, visibility, owned attribute geometry and the native anonymous representation may change and are reported. Snapshot indices after regeneration are not persistent property identities and no dependency edge is inferred. No definition authoring, coordinate reconstruction or attribute synchronization is performed. Private evaluation-graph payload and resulting geometry are not fully predicted; inspect the useful result. Undo/rollback is not guaranteed; unknown never means success or rollback.";
        /// <summary>
        /// Error code for cases where the native state after the set differs from what was admitted
        /// or requested; used by Verify and by the value read-back in Execute.
        /// </summary>
        private const string Mismatch = "NATIVE_DYNAMIC_BLOCK_MISMATCH";
        /// <summary>
        /// Passed as both identifier arguments to EntityAdapter.Summary in DefinitionSnapshot,
        /// where only the geometry of the later Detail call is kept.
        /// </summary>
        private const string Zero = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The same reserve goes to SerializedCapacity357.Check for the projected result in Resolve
        /// and for the real result in Execute, so both size checks use one rule.
        /// </summary>
        private const long WriteReserve = 237568;

        /// <summary>
        /// Assertion helper that throws DomainException with the given code, or
        /// UNSUPPORTED_DYNAMIC_BLOCK_PROPERTY by default. DoesNotReturnIf(false) tells the compiler
        /// that code after a passed check sees the condition as true, so after Need(db != null,
        /// ...) the database is treated as non-null.
        /// </summary>
        private static void Need([DoesNotReturnIf(false)] bool condition, string message, string code = "UNSUPPORTED_DYNAMIC_BLOCK_PROPERTY") { if (!condition) throw new DomainException(code, message, false, null); }
        /// <summary>
        /// An id counts as live only if it is set, valid, not erased and not effectively erased.
        /// Snapshot loops skip members that fail this, while checks on owned references throw.
        /// </summary>
        private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
        /// <summary>
        /// Handles go through Validation.NormalizeHandle so the same object always gives the same
        /// text in snapshots, tokens and EntityRefs.
        /// </summary>
        private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
        private static string? OptionalId(ObjectId id) => id.IsNull ? null : Id(id);
        private static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
        /// <summary>
        /// Rejects NaN and infinities. Because -0.0 == 0 is true, negative zero comes back as
        /// positive zero, so -0.0 and 0.0 serialize alike and cannot change the fingerprint.
        /// </summary>
        private static double Finite(double value) { Need(double.IsFinite(value), "A native dynamic state contains a nonfinite number."); return value == 0 ? 0 : value; }
        private static double[] Point(Point3d value) => new[] { Finite(value.X), Finite(value.Y), Finite(value.Z) };
        private static double[] Vector(Vector3d value) => new[] { Finite(value.X), Finite(value.Y), Finite(value.Z) };
        /// <summary>
        /// Each entry of the 4x4 matrix is checked for finiteness, but the array is returned as
        /// ToArray gave it, unlike Point and Vector, which return the values Finite hands back.
        /// </summary>
        private static double[] Matrix(Matrix3d value) { var a = value.ToArray(); foreach (var v in a) Finite(v); return a; }
        /// <summary>
        /// True when any operation in the request is a dynamic property set; Resolve later requires
        /// that it is the only operation.
        /// </summary>
        internal static bool Handles(ModifyArguments args) => args.Operations.Any(item => item is SetDynamicBlockPropertySpec);

        /// <summary>
        /// Maps a boxed native value to a typed wire value. For example, a boxed short 3 becomes
        /// type "int16" with JSON 3. complete stays true unless the value is an ObjectId whose
        /// observation failed or is of an unlisted type, which goes to Unsupported.
        /// </summary>
        private static DynamicBlockPropertyValue NativeValue(object value, Database database, out bool complete)
        {
            complete = true;
            switch (value)
            {
                case double d: return new("double", Wire.Element(Finite(d)));
                case short s: return new("int16", Wire.Element(s));
                case int i: return new("int32", Wire.Element(i));
                case string s: return new("string", Wire.Element(s));
                case Point2d p: return new("point2d", Wire.Element(new[] { Finite(p.X), Finite(p.Y) }));
                case Point3d p: return new("point3d", Wire.Element(Point(p)));
                case ObjectId id: return ObjectIdentity(id, database, out complete);
                case null: return new("null", JsonSerializer.SerializeToElement<object?>(null, Wire.Json));
                default: return Unsupported(out complete);
            }
        }
        /// <summary>
        /// Describes an ObjectId without resolving it to a persistent reference. database_scope
        /// compares unmanaged database pointers, so an id from another open database is labelled
        /// foreign_database.
        /// </summary>
        private static DynamicBlockPropertyValue ObjectIdentity(ObjectId id, Database database, out bool complete)
        {
            complete = true;
            // A null ObjectId is serialized with database_scope "none" and no validity fields, and is
            // always treated as completely observed.
            if (id.IsNull) return new("object_id", Wire.Element(new
            {
                is_null = true,
                database_scope = "none"
            }));
            // Reading validity, erasure or the owning database can throw a TeighaException. The
            // catch marks the value incomplete, and that blocks any write based on this inventory.
            try
            {
                // handle and both erasure flags are filled only for a valid id; otherwise they
                // serialize as null.
                var valid = id.IsValid;
                return new("object_id", Wire.Element(new
                {
                    is_null = false,
                    is_valid = valid,
                    handle = valid ? OptionalId(id) : null,
                    raw_id_token = id.OldIdPtr.ToInt64().ToString("X16"),
                    is_erased = valid ? id.IsErased : (bool?)null,
                    is_effectively_erased = valid ? id.IsEffectivelyErased : (bool?)null,
                    database_scope = id.Database == null ? "unavailable" : id.Database.UnmanagedObject == database.UnmanagedObject ? "current_document" : "foreign_database",
                    identity_scope = "current_native_ObjectId; no_foreign_EntityRef_or_persistent_alias"
                }));
            }
            catch (TeighaException error) { complete = false; return new("object_id", Wire.Element(new { is_null = false, observation_error = error.ErrorStatus.ToString(), database_scope = "unavailable" })); }
        }
        /// <summary>
        /// The six types NativeInput can turn back into native values. object_id, null and
        /// unsupported values are reported, but Capture never marks them editable.
        /// </summary>
        private static bool WritableType(string type) => type is "double" or "int16" or "int32" or "string" or "point2d" or "point3d";
        /// <summary>
        /// Reverses NativeValue for the writable types. Points are read by array position, so
        /// point2d [1.5, 2] becomes Point2d(1.5, 2). Resolve has already required that the
        /// requested type equals the observed type.
        /// </summary>
        private static object NativeInput(DynamicBlockPropertyValue value) => value.type switch
        {
            "double" => value.value.GetDouble(),
            "int16" => value.value.GetInt16(),
            "int32" => value.value.GetInt32(),
            "string" => value.value.GetString()!,
            "point2d" => new Point2d(value.value[0].GetDouble(), value.value[1].GetDouble()),
            "point3d" => new Point3d(value.value[0].GetDouble(), value.value[1].GetDouble(), value.value[2].GetDouble()),
            _ => throw new DomainException("UNSUPPORTED_DYNAMIC_BLOCK_PROPERTY", "This native value type has no admitted setter.", false, null)
        };
        /// <summary>
        /// Reads the object's xdata, disposes the buffer and returns an empty array when there is
        /// none. Each call uses its own budget and a label that carries the object's handle.
        /// </summary>
        private static object[] Buffer(DBObject item, Action cancel)
        {
            using var buffer = item.XData;
            return buffer == null ? Array.Empty<object>() : NativeOwnedMetadata.Buffer(buffer, cancel, new ModelInventoryBudget(cancel).Add, "dynamic_native[" + Id(item.ObjectId) + "].xdata");
        }
        /// <summary>
        /// Each persistent reactor must be live or the call throws. Handles are sorted ordinally so
        /// the snapshot, and with it the fingerprint, do not depend on native enumeration order.
        /// </summary>
        private static string[] Reactors(DBObject item, Action cancel)
        {
            using var ids = item.GetPersistentReactorIds();
            var values = new List<string>();
            foreach (ObjectId id in ids) { cancel(); Need(Live(id), "A persistent native reference is unavailable."); values.Add(Id(id)); }
            return values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Refuses any object that has Fields or reactors that CadDrawingGroups431 reports as
        /// non-organizational. The exception details carry the object's identity and its sorted
        /// reactor handles.
        /// </summary>
        private static void ProtectObject(DBObject item, Transaction tr, Action cancel)
        {
            cancel();
            if (item.HasFields || CadDrawingGroups431.HasNonOrganizationalReactors(item, tr, cancel)) throw new DomainException("UNSUPPORTED_DYNAMIC_BLOCK_DEPENDENCY", "This actual native object has Fields or an unclassified persistent dependency. Its owning native lifecycle must be established before dynamic property mutation.", false,new { id = Id(item.ObjectId), owner_id = OptionalId(item.OwnerId), type = item.GetType().FullName, has_fields = item.HasFields, persistent_reactor_ids = Reactors(item, cancel) });
        }
        /// <summary>
        /// Breadth-first walk from the canonical definition and the current representation through
        /// nested block references: each one's block record, its dynamic record when dynamic, and
        /// its attributes. Every visited record, member and attribute must pass ProtectObject and
        /// is counted in one budget.
        /// </summary>
        private static void ProtectDefinitions(State state, Database db, Transaction tr, Action cancel)
        {
            var queue = new Queue<ObjectId>(); queue.Enqueue(state.Definition); queue.Enqueue(state.Representation); var seen = new HashSet<ObjectId>(); var budget = new ModelInventoryBudget(cancel);
            while (queue.Count != 0)
            {
                // The seen set makes each record processed once. When the representation is the
                // definition itself, the id is queued twice and the second copy is skipped, and
                // cycles between nested records end here too.
                cancel(); var id = queue.Dequeue(); if (!seen.Add(id)) continue;
                var block = Definition(id, db, tr, false); ProtectObject(block, tr, cancel); budget.Add(Id(id));
                foreach (ObjectId memberId in block)
                {
                    // Erased members are skipped. Live ones must be entities owned by this record
                    // in the same database.
                    cancel(); if (!Live(memberId)) continue; var member = tr.GetObject(memberId, OpenMode.ForRead);
                    Need(member is Entity && member.ObjectId == memberId && member.OwnerId == id && member.Database?.UnmanagedObject == db.UnmanagedObject, "A native dynamic definition or representation member has inconsistent actual ownership.");
                    ProtectObject(member, tr, cancel); budget.Add(Id(memberId));
                    if (member is BlockReference nested)
                    {
                        queue.Enqueue(nested.BlockTableRecord);
                        if (nested.IsDynamicBlock) queue.Enqueue(nested.DynamicBlockTableRecord);
                        foreach (ObjectId attributeId in nested.AttributeCollection)
                        {
                            cancel(); Need(Live(attributeId), "A nested native occurrence owns an unavailable attribute.");
                            var attribute = tr.GetObject(attributeId, OpenMode.ForRead); Need(attribute is AttributeReference && attribute.OwnerId == memberId && attribute.Database?.UnmanagedObject == db.UnmanagedObject, "A nested native attribute has inconsistent actual ownership.");
                            ProtectObject(attribute, tr, cancel); budget.Add(Id(attributeId));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads a block record and requires the exact BlockTableRecord type, ownership by this
        /// database's block table, and no layout, dependent, xref or overlay flag. canonical=true
        /// also requires a dynamic, non-anonymous record. The block table entry for the record's
        /// name must lead back to the same id.
        /// </summary>
        private static BlockTableRecord Definition(ObjectId id, Database db, Transaction tr, bool canonical)
        {
            // The first read only guards the cast on the next line.
            Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord, "A native dynamic definition or representation is unavailable.");
            var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            Need(block.GetType() == typeof(BlockTableRecord) && block.ObjectId == id && block.OwnerId == db.BlockTableId && block.Database?.UnmanagedObject == db.UnmanagedObject && !block.IsLayout && !block.IsDependent && !block.IsFromExternalReference && !block.IsFromOverlayReference, "The native definition or representation is foreign, external, custom or layout-owned.");
            if (canonical) Need(block.IsDynamicBlock && !block.IsAnonymous, "The selected occurrence has no ordinary native dynamic definition.");
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead); Need(table.Has(block.Name) && table[block.Name] == id, "The native definition name index does not match its actual identity.");
            return block;
        }
        /// <summary>
        /// Serializes the block record's own properties and each live direct entity with its xdata,
        /// reactors, layer, linetype, preserved properties and geometry. Verify requires this JSON
        /// to be identical before and after the set, and it also feeds the fingerprint.
        /// </summary>
        private static JsonElement DefinitionSnapshot(BlockTableRecord block, Transaction tr, Action cancel)
        {
            var entities = new List<object>(); var budget = new ModelInventoryBudget(cancel);
            foreach (ObjectId id in block)
            {
                cancel(); if (!Live(id)) continue; var dbObject = tr.GetObject(id, OpenMode.ForRead);
                Need(dbObject is Entity && dbObject.OwnerId == block.ObjectId && dbObject.Database?.UnmanagedObject == block.Database?.UnmanagedObject, "The native dynamic definition contains an inconsistent direct member.");
                // The summary only feeds EntityAdapter.Detail, and only the geometry of that
                // detail is kept.
                var entity = (Entity)dbObject; var summary = EntityAdapter.Summary(entity, ObjectId.Null, Zero, Zero, false);
                var value = new { id = Id(id), owner_id = Id(dbObject.OwnerId), type = dbObject.GetType().FullName, extension_dictionary_id = OptionalId(dbObject.ExtensionDictionary), xdata = Buffer(dbObject, cancel), persistent_reactor_ids = Reactors(dbObject, cancel), layer_id = Id(entity.LayerId), linetype_id = Id(entity.LinetypeId), static_properties = CadBlockMover.PreservedProperties(entity), geometry = EntityAdapter.Detail(entity, summary, default, true, true, true).geometry };
                budget.Add(value); entities.Add(value);
            }
            return Wire.Element(new { id = Id(block.ObjectId), owner_id = Id(block.OwnerId), name = block.Name, origin = Point(block.Origin), units = (int)block.Units, block_scaling = (int)block.BlockScaling, explodable = block.Explodable, is_dynamic = block.IsDynamicBlock, is_anonymous = block.IsAnonymous, annotative_state = block.Annotative.ToString(), extension_dictionary_id = OptionalId(block.ExtensionDictionary), xdata = Buffer(block, cancel), persistent_reactor_ids = Reactors(block, cancel), entities });
        }
        /// <summary>
        /// Only exact AttributeReference instances are accepted. Verify compares the
        /// RetainedAttributeState subset of this snapshot strictly and uses the full snapshot only
        /// to report which attributes changed.
        /// </summary>
        private static JsonElement AttributeSnapshot(AttributeReference attribute, Transaction tr, Action cancel)
        {
            Need(attribute.GetType() == typeof(AttributeReference), "An owned dynamic attribute has a custom native type.");
            return Wire.Element(new
            {
                id = Id(attribute.ObjectId), owner_id = Id(attribute.OwnerId), tag = attribute.Tag, text = attribute.TextString,
                is_multiline = attribute.IsMTextAttribute, is_constant = attribute.IsConstant, lock_position = attribute.LockPositionInBlock,
                style_id = Id(attribute.TextStyleId), height = attribute.Height, width_factor = attribute.WidthFactor, oblique = attribute.Oblique,
                thickness = attribute.Thickness, horizontal_mode = (int)attribute.HorizontalMode, vertical_mode = (int)attribute.VerticalMode,
                layer_id = Id(attribute.LayerId), linetype_id = Id(attribute.LinetypeId), static_properties = CadBlockMover.PreservedProperties(attribute),
                position = Point(attribute.Position), alignment_point = Point(attribute.AlignmentPoint), normal = Vector(attribute.Normal), rotation = attribute.Rotation,
                invisible = attribute.Invisible, mirror_x = attribute.IsMirroredInX, mirror_y = attribute.IsMirroredInY,
                multiline = NativeBlockMultiline442.Capture(attribute, cancel), xdata = Buffer(attribute, cancel),
                native_user_bindings = NativeOwnedMetadata.Capture(attribute, tr, cancel, false, null, false, "dynamic_native[" + Id(attribute.ObjectId) + "]")
            });
        }
        /// <summary>
        /// Validates the occurrence and builds a State for it. The occurrence must be an exact,
        /// live, dynamic, top-level BlockReference. Its representation must be either the canonical
        /// definition or an anonymous record, and a set AnonymousBlockTableRecord must be that same
        /// representation.
        /// </summary>
        private static State Capture(BlockReference reference, Transaction tr, string bridge, string document, Action cancel)
        {
            // Builds EntityRefs scoped to the given bridge and document.
            EntityRef Ref(ObjectId value) => new(bridge, document, Id(value));
            cancel(); var db = reference.Database; Need(db != null && reference.GetType() == typeof(BlockReference) && Live(reference.ObjectId) && reference.IsDynamicBlock, "Select an actual existing exact native dynamic BlockReference, not an array or definition.");
            CadBlockSpace.RequireTopLevel(reference, db, tr); var definition = Definition(reference.DynamicBlockTableRecord, db, tr, true); var representation = Definition(reference.BlockTableRecord, db, tr, false);
            Need(representation.ObjectId == definition.ObjectId || representation.IsAnonymous, "The occurrence presentation is not its actual dynamic definition or native anonymous representation.");
            var anonymous = reference.AnonymousBlockTableRecord; if (!anonymous.IsNull) Need(Definition(anonymous, db, tr, false).IsAnonymous && anonymous == representation.ObjectId, "Native anonymous representation identity is inconsistent.");
            // Attributes are keyed by ObjectId; a repeated id or one owned by another object
            // throws.
            var attributes = new Dictionary<ObjectId, JsonElement>(); var budget = new ModelInventoryBudget(cancel);
            foreach (ObjectId id in reference.AttributeCollection)
            {
                cancel(); Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is AttributeReference, "An actual owned dynamic attribute is unavailable.");
                var attribute = (AttributeReference)tr.GetObject(id, OpenMode.ForRead); Need(attribute.OwnerId == reference.ObjectId && attribute.Database?.UnmanagedObject == db.UnmanagedObject && !attributes.ContainsKey(id), "An owned dynamic attribute has foreign or repeated identity.");
                var snapshot = AttributeSnapshot(attribute, tr, cancel); budget.Add(snapshot); attributes.Add(id, snapshot);
            }
            // The root snapshot holds placement, transform, display and user state. Verify
            // compares only the RetainedRootState part of it, but the full root enters the
            // fingerprint.
            var root = Wire.Element(new
            {
                id = Id(reference.ObjectId), owner_id = Id(reference.OwnerId), block_transform = Matrix(reference.BlockTransform), position = Point(reference.Position), normal = Vector(reference.Normal),
                rotation = reference.Rotation, scale_factors = new[] { Finite(reference.ScaleFactors.X), Finite(reference.ScaleFactors.Y), Finite(reference.ScaleFactors.Z) },
                layer_id = Id(reference.LayerId), linetype_id = Id(reference.LinetypeId), static_properties = CadBlockMover.PreservedProperties(reference), has_fields = reference.HasFields,
                annotative_state = reference.Annotative.ToString(), extension_dictionary_id = OptionalId(reference.ExtensionDictionary), xdata = Buffer(reference, cancel), persistent_reactor_ids = Reactors(reference, cancel), attribute_ids = attributes.Keys.Select(Id).ToArray()
            });
            var definitionState = DefinitionSnapshot(definition, tr, cancel); budget.Add(root); budget.Add(definitionState);
            // complete starts true and is ANDed with each property's observation result, so one
            // incomplete property makes the whole inventory non-writable.
            var properties = new List<DynamicBlockPropertyInfo>(); var complete = true; var inventoryBudget = new ModelInventoryBudget(cancel);
            using (var collection = reference.DynamicBlockReferencePropertyCollection)
            {
                for (var index = 0; index < collection.Count; index++)
                {
                    // The property's BlockId is recorded as an identity; a property bound to
                    // another block is kept but marked unavailable.
                    cancel(); var property = collection[index]; var nativeId = property.BlockId; var identity = ObjectIdentity(nativeId, db, out var identityComplete);
                    var referenced = nativeId == reference.ObjectId; var value = property.Value;
                    // valueComplete ends false if the value is unsupported, its identity failed,
                    // or its BlockId is not this occurrence.
                    var converted = NativeValue(value, db, out var valueComplete); valueComplete &= identityComplete & referenced;
                    var allowed = new List<DynamicBlockPropertyValue>();
                    // Allowed values are converted too; an unsupported allowed value makes the
                    // property, and so the inventory, incomplete.
                    foreach (var rawAllowed in property.GetAllowedValues())
                    {
                        cancel(); allowed.Add(NativeValue(rawAllowed, db, out var allowedComplete)); valueComplete &= allowedComplete;
                    }
                    complete &= valueComplete;
                    // Reasons are checked in order: BlockId mismatch, incomplete observation,
                    // read-only, type with no setter. editable is true only when no reason
                    // applies. For example, a read-only double gets "The native property is
                    // read-only." and is not editable.
                    var reason = !referenced ? "The native property BlockId does not match this occurrence; no alternate property identity is inferred." : !valueComplete ? "A native value type or identity is not completely observed; this inventory cannot authorize a write." : property.ReadOnly ? "The native property is read-only." : WritableType(converted.type) ? null : "This observed native value type has no admitted setter.";
                    var info = new DynamicBlockPropertyInfo(index, property.PropertyName, property.Description, property.PropertyTypeCode, identity, (int)property.UnitsType, property.UnitsType.ToString(), value?.GetType().FullName ?? "null", converted, allowed.ToArray(), property.ReadOnly, property.Show, property.VisibleInCurrentVisibilityState, reason == null, reason);
                    inventoryBudget.Add(info); budget.Add(info); properties.Add(info);
                }
            }
            // Token over bridge, document, root, definition snapshot, representation and anonymous
            // handles, attribute snapshots, the property list and the complete flag, as uppercase
            // hex. Any change to these gives a new token, and Resolve then refuses a request that
            // carries the old one.
            var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { bridge, document, root, definition = definitionState, representation = Id(representation.ObjectId), anonymous = OptionalId(anonymous), attributes = attributes.Values.ToArray(), properties, complete }, Wire.Json)));
            var inventory = new DynamicBlockPropertiesInventory(Ref(reference.ObjectId), Ref(definition.ObjectId), Ref(representation.ObjectId), anonymous.IsNull ? null : Ref(anonymous), fingerprint, "current_complete_snapshot_ordinal", "native_parameter_units_and_frame; no_conversion", properties.ToArray(), complete, false);
            // The finished inventory must also fit within a fresh budget of its own.
            new ModelInventoryBudget(cancel).Add(inventory);
            return new(reference.ObjectId, definition.ObjectId, representation.ObjectId, anonymous, root, definitionState, attributes, inventory);
        }
        /// <summary>
        /// Returns only the inventory. Unlike Resolve, it runs no ProtectObject or
        /// ProtectDefinitions checks.
        /// </summary>
        internal static DynamicBlockPropertiesInventory Read(BlockReference reference, Transaction tr, string bridge, string document, Action cancel) => Capture(reference, tr, bridge, document, cancel).Inventory;

        /// <summary>
        /// Runs every check before any write: request shape, target space, annotative state,
        /// dependencies, layers, a fresh capture, token, index, name, type and allowed values, then
        /// the projected result size. Each failure throws a DomainException with its own code.
        /// </summary>
        private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tr, Action cancel)
        {
            DynamicBlockPropertiesValidation.Batch(args.Operations);
            var operations = args.Operations;
            // Exactly one operation per request, and it must be a dynamic property set.
            Need(operations != null && operations.Length == 1 && operations[0] is SetDynamicBlockPropertySpec, "Set one observed native dynamic property in a separate request.", "INVALID_ARGUMENT");
            var edit = (SetDynamicBlockPropertySpec)operations[0];
            var db = state.Document.Database; var id = CadStructureWriter.Find(db, edit.Handle);
            Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is BlockReference, "The selected dynamic occurrence is unavailable.", "OBJECT_NOT_FOUND");
            var reference = (BlockReference)tr.GetObject(id, OpenMode.ForRead); var systemSpace = CadBlockSpace.RequireWriteSpace(db, tr, args.TargetSpace, cancel);
            // The occurrence must be owned directly by the space that RequireWriteSpace returns,
            // not nested in a block.
            Need(reference.OwnerId == systemSpace, "The dynamic occurrence must belong directly to the requested active native Model or paper space.", "OUT_OF_SCOPE");
            // An annotative state is refused here.
            Need(reference.Annotative != AnnotativeStates.True, "Annotative occurrences require their owning context lifecycle.");
            ProtectObject(reference, tr, cancel);
            // The occurrence's layer, and below each attribute's layer, must pass
            // LayerWriteState.RequireAttributeWrite.
            var layer = (LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForRead); new LayerWriteState(layer.Name, layer.ObjectId == db.Clayer, layer.IsDependent, layer.IsOff, layer.IsFrozen, layer.IsLocked).RequireAttributeWrite();
            foreach (ObjectId attributeId in reference.AttributeCollection) { cancel(); var attribute = tr.GetObject(attributeId, OpenMode.ForRead); ProtectObject(attribute, tr, cancel); Need(attribute is AttributeReference, "A dynamic occurrence owns a non-attribute member.", "UNSUPPORTED_DYNAMIC_BLOCK_PROPERTY"); var attributeLayer = (LayerTableRecord)tr.GetObject(((AttributeReference)attribute).LayerId, OpenMode.ForRead); new LayerWriteState(attributeLayer.Name, attributeLayer.ObjectId == db.Clayer, attributeLayer.IsDependent, attributeLayer.IsOff, attributeLayer.IsFrozen, attributeLayer.IsLocked).RequireAttributeWrite(); }
            // The capture comes after the cheaper checks above; ProtectDefinitions then covers the
            // records that the captured state points to.
            var before = Capture(reference, tr, args.BridgeId, args.DocumentId, cancel);
            ProtectDefinitions(before, db, tr, cancel);
            Need(before.Inventory.complete, "The complete native property state is unavailable; no write is admitted.");
            // Any change since the client's inspection, including a different property list,
            // alters the token and gives STALE_DYNAMIC_BLOCK_TOKEN.
            Need(before.Inventory.properties_token == edit.ExpectedPropertiesToken, "The native dynamic definition, representation, placement, attributes or complete property inventory changed; refresh inspect_objects.", "STALE_DYNAMIC_BLOCK_TOKEN");
            // Index and name must match the same snapshot entry, because indices are only
            // positions in the current collection.
            Need(edit.PropertyIndex < before.Inventory.properties.Length, "The current property index is outside the observed collection.", "PRECONDITION_FAILED");
            var property = before.Inventory.properties[edit.PropertyIndex];
            Need(property.name == edit.PropertyName, "The exact property name does not match that current snapshot index.", "PRECONDITION_FAILED");
            Need(property.editable && !property.read_only, property.unavailable_reason ?? "The native property is not editable.");
            // No coercion: an int32 value of 5 is refused for a double property.
            Need(property.value.type == edit.Value.type, "Use the exact observed native value type, without numeric coercion.", "INVALID_ARGUMENT");
            // An empty allowed list means no enumeration; otherwise the value must equal one entry
            // by SameValue.
            Need(property.allowed_values.Length == 0 || property.allowed_values.Any(value => DynamicBlockPropertiesValidation.SameValue(value, edit.Value)), "The requested value is not one of the actual native enumerated allowed values.", "INVALID_ARGUMENT");
            // The projected receipt size is checked before any native work starts.
            SerializedCapacity357.Check(DynamicBlockPropertiesValidation.ProjectedResult(args, edit, before.Inventory, before.Attributes.Keys.Select(id => new EntityRef(args.BridgeId, args.DocumentId, Id(id))).ToArray()), WriteReserve, cancel);
            return new(edit, before);
        }
        /// <summary>
        /// Runs every Resolve check inside the caller's transaction and writes nothing.
        /// </summary>
        internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action cancel) => Resolve(args, state, tr, cancel);
        /// <summary>
        /// Requires the same occurrence id and canonical definition, equal retained root state, an
        /// identical definition snapshot and a complete inventory. Then it lists changed properties
        /// by index and compares attributes. The representation may differ, so both the old and new
        /// one are reported.
        /// </summary>
        private static DynamicBlockPropertyChange Verify(Binding binding, State after, DynamicBlockPropertyValue nativeValue, string bridge, string document)
        {
            EntityRef Ref(ObjectId id) => new(bridge, document, Id(id));
            var before = binding.Before; var edit = binding.Edit;
            Need(after.Id == before.Id && after.Definition == before.Definition && Same(DynamicBlockPropertiesValidation.RetainedRootState(before.Root), DynamicBlockPropertiesValidation.RetainedRootState(after.Root)) && Same(before.DefinitionState, after.DefinitionState), "The native evaluator changed the retained root identity/placement/display, actual canonical definition or root user state.", Mismatch);
            Need(after.Inventory.complete, "The native property collection became incompletely observed.", Mismatch);
            var changed = new List<DynamicBlockObservedPropertyChange>();
            // Iterates up to the longer list. If 3 properties came before and 4 after, index 3 is
            // reported with old set to null.
            for (var index = 0; index < Math.Max(before.Inventory.properties.Length, after.Inventory.properties.Length); index++)
            {
                var old = index < before.Inventory.properties.Length ? before.Inventory.properties[index] : null; var current = index < after.Inventory.properties.Length ? after.Inventory.properties[index] : null;
                // The requested index is always listed, even if its serialized entry did not
                // change.
                var requested = index == edit.PropertyIndex; if (requested || old is null || current is null || !Same(Wire.Element(old), Wire.Element(current))) changed.Add(new(index, old?.name ?? current!.name, old, current, requested));
            }
            // The attribute id sets must be equal; the evaluator may not replace attributes.
            Need(before.Attributes.Count == after.Attributes.Count && before.Attributes.Keys.ToHashSet().SetEquals(after.Attributes.Keys), "The native evaluator replaced an owned attribute; no identity correspondence is fabricated.", Mismatch);
            var attributes = new List<DynamicBlockAttributeChange>();
            // Retained attribute state must be unchanged; attributes whose full snapshot differs
            // are reported with before and after.
            foreach (var old in before.Attributes) { var current = after.Attributes[old.Key]; Need(Same(DynamicBlockPropertiesValidation.RetainedAttributeState(old.Value), DynamicBlockPropertiesValidation.RetainedAttributeState(current)), "Native dynamic evaluation changed an owned attribute's actual identity, owner, literal, user format, style or native user bindings.", Mismatch); if (!Same(old.Value, current)) attributes.Add(new(Ref(old.Key), old.Value, current)); }
            return new(0, Ref(after.Id), Ref(after.Definition), Ref(before.Representation), Ref(after.Representation), edit.PropertyIndex, edit.PropertyName, edit.Value, nativeValue, "before_selector_and_immediate_native_wrapper_witness; fresh_inventory_ordinal_comparison_is_not_persistent_identity", changed.ToArray(), attributes.ToArray(), before.Attributes.Keys.Select(Ref).ToArray(), after.Attributes.Keys.Select(Ref).ToArray(), after.Inventory);
        }

        internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        {
            // beforeCommit becomes true just before the native set; from then on any error is
            // reported as WRITE_OUTCOME_UNKNOWN. phase records the last stage reached for the
            // error details.
            Transaction? tr = null; var committed = false; var beforeCommit = false; var phase = "resolve";
            try
            {
                var db = state.Document.Database; tr = db.TransactionManager.StartTransaction();
                var binding = Resolve(args, state, tr, job.CheckCancellation);
                // Reopens the admitted occurrence for write in the same transaction used by
                // Resolve.
                var reference = (BlockReference)tr.GetObject(binding.Before.Id, OpenMode.ForWrite);
                phase = "native_property_set"; DynamicBlockPropertyValue nativeValue;
                using (var collection = reference.DynamicBlockReferencePropertyCollection)
                {
                    // A fresh wrapper at the admitted index must still have the same BlockId and
                    // name and must not be read-only.
                    var property = collection[binding.Edit.PropertyIndex];
                    Need(property.BlockId == reference.ObjectId && property.PropertyName == binding.Edit.PropertyName && !property.ReadOnly, "The freshly acquired native property wrapper no longer matches the admitted snapshot.", "PRECONDITION_FAILED");
                    job.CheckCancellation(); beforeCommit = true; log.Write(job.Operation, job.OriginalRequestId, "dynamic_block_property_started", 0, null, job.OperationId);
                    property.Value = NativeInput(binding.Edit.Value);
                    // Reads the value back through the same conversion; it must be complete and
                    // SameValue-equal to the request, so a clamped or rejected value gives
                    // Mismatch.
                    nativeValue = NativeValue(property.Value, db, out var nativeComplete);
                    Need(nativeComplete && DynamicBlockPropertiesValidation.SameValue(binding.Edit.Value, nativeValue), "The actual selected native property rejected or changed the requested value.", Mismatch);
                }
                phase = "native_readback";
                // Captures again inside the still-open transaction, and the new state must pass
                // the same dependency walk before Verify compares it.
                var after = Capture(reference, tr, args.BridgeId, args.DocumentId, job.CheckCancellation);
                ProtectDefinitions(after, db, tr, job.CheckCancellation);
                var change = Verify(binding, after, nativeValue, args.BridgeId, args.DocumentId);
                var result = new ModifiedEntities(args.OperationId, "committed", false, new[] { new EntityRef(args.BridgeId, args.DocumentId, Id(after.Id)) }, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), Array.Empty<CopyMapping>(), "not_guaranteed") { dynamic_block_changes = new[] { change } };
                SerializedCapacity357.Check(result, WriteReserve, job.CheckCancellation);
                // committed is set after BeginCommit and before Commit. tr is cleared after
                // disposal so the catch block does not dispose it again.
                job.CheckCancellation(); phase = "commit"; job.BeginCommit(); committed = true; tr.Commit(); tr.Dispose(); tr = null;
                phase = "postcommit_readback";
                // A new read transaction captures the committed state; its receipt must serialize
                // identically to the receipt verified before commit.
                using (var rtr = db.TransactionManager.StartTransaction())
                {
                    var actual = Capture((BlockReference)rtr.GetObject(after.Id, OpenMode.ForRead), rtr, args.BridgeId, args.DocumentId, job.CheckCancellation);
                    ProtectDefinitions(actual, db, rtr, job.CheckCancellation);
                    var committedChange = Verify(binding, actual, nativeValue, args.BridgeId, args.DocumentId);
                    Need(Same(Wire.Element(change), Wire.Element(committedChange)), "The committed native evaluation differs from the verified property receipt.", Mismatch);
                }
                // The success result is recorded on the job before it is returned.
                var ok = Result.Ok(job.OriginalRequestId, result, context, new[] { Warning, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." }); job.RecordCommit(ok); return ok;
            }
            catch (Exception error)
            {
                // If the job already holds a committed result, that result is returned instead of
                // an error.
                if (job.CommittedResult is { } committedResult) return committedResult;
                // A dispose failure is kept only as its type name in the details.
                Exception? disposeError = null; try { tr?.Dispose(); } catch (Exception exception) { disposeError = exception; }
                // DomainException keeps its own code, cancellation becomes CANCELLED, and other
                // exceptions become DYNAMIC_BLOCK_PROPERTY_FAILED.
                var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "DYNAMIC_BLOCK_PROPERTY_FAILED";
                // After the set has started, the returned code, message and outcome are fixed as
                // unknown, while the details still carry the real code, phase and committed flag.
                return job.Error(beforeCommit ? "WRITE_OUTCOME_UNKNOWN" : code, beforeCommit ? "Native dynamic evaluation started, but its complete outcome is unverified. Inspect the actual occurrence, complete native properties and representation before dependent writes." : error.Message, beforeCommit ? "unknown" : "not_started", context, new { code, phase, committed, message = error.Message, details = (error as DomainException)?.Error.details, cleanup_error_type = disposeError?.GetType().Name }) with { warnings = new[] { Warning, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
            }
        }
        /// <summary>
        /// Marks a value as not observed; NativeValue uses it for any unlisted native type.
        /// </summary>
        internal static DynamicBlockPropertyValue Unsupported(out bool observed) { observed = false; return new("unsupported", JsonSerializer.SerializeToElement<object?>(null, Wire.Json)); }

        /// <summary>
        /// Snapshot of one occurrence: ids, root and definition JSON, attribute snapshots by id,
        /// and the property inventory.
        /// </summary>
        internal sealed record State(ObjectId Id, ObjectId Definition, ObjectId Representation, ObjectId Anonymous, JsonElement Root, JsonElement DefinitionState, Dictionary<ObjectId, JsonElement> Attributes, DynamicBlockPropertiesInventory Inventory);
        /// <summary>
        /// Pairs the admitted edit with the state it was checked against, so Execute and Verify
        /// work from that same snapshot.
        /// </summary>
        private sealed record Binding(SetDynamicBlockPropertySpec Edit, State Before);
    }
}
