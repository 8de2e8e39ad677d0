/*
 * Reads one library DWG into a private read-only database and records everything a native clone of
 * its model-space roots can touch, so the clone can be checked against it later. The constructor
 * holds the file open, hashes it, reads the database and starts a transaction that stays open
 * until Dispose. It then walks roots, nested definitions, block storage markers and referenced
 * layer, linetype and text-style records into dictionaries of JSON snapshots. After cloning,
 * callers add sequence terminators through AddStorage, rerun ValidateStorageReferences, and call
 * Verify to prove that the source objects and the file did not change.
 */
namespace NanoCADBridge;

internal static partial class CadLibraryBlockDwg
{
    /// <summary>
    /// Owns three disposables (stream, database, transaction). Every lookup keyed by a source
    /// ObjectId is only meaningful while that transaction is open, so the owner must dispose it
    /// only after all comparisons.
    /// </summary>
    sealed class Source : IDisposable
    {
        /// <summary>
        /// The stream stays open for the object's lifetime. Hash and VerifyFile read from it, and
        /// its FileShare.Read mode makes any later attempt to open the file for writing fail while
        /// it is held.
        /// </summary>
        readonly System.IO.FileStream stream; internal readonly Teigha.DatabaseServices.Database Database;
        internal readonly Teigha.DatabaseServices.Transaction Transaction; internal readonly string Path;
        /// <summary>
        /// Sha256 is uppercase hexadecimal from Convert.ToHexString. Base is the library INSBASE
        /// and has passed Plane, so it is finite with Z within 1e-9 of zero.
        /// </summary>
        internal readonly string Sha256; internal readonly Teigha.Geometry.Point3d Base;
        /// <summary>
        /// Roots keeps model-space member order, which later fixes the child indices and the
        /// expected destination membership order. ModelSpace marks the owner whose bookends need
        /// not map.
        /// </summary>
        internal readonly Teigha.DatabaseServices.ObjectId[] Roots; internal readonly Teigha.DatabaseServices.ObjectId ModelSpace;
        /// <summary>
        /// Entities holds roots, their attribute references and every member of a nested definition
        /// reached through a block reference. Each entry carries its owner, geometry snapshots and
        /// metadata.
        /// </summary>
        internal readonly Dictionary<Teigha.DatabaseServices.ObjectId, SourceEntity> Entities = new();
        /// <summary>
        /// Definitions holds nested block table records reached from admitted block references,
        /// with their member ids in order, their base/units value and their metadata.
        /// </summary>
        internal readonly Dictionary<Teigha.DatabaseServices.ObjectId, SourceDefinition> Definitions = new();
        /// <summary>
        /// Symbols holds layer, linetype and text-style records reached from entities, markers,
        /// layers (their linetype) and linetypes (their shape styles).
        /// </summary>
        internal readonly Dictionary<Teigha.DatabaseServices.ObjectId, SourceSymbol> Symbols = new();
        /// <summary>
        /// ReceiptSymbols maps ids to names for the receipt. It adds definitions and registered
        /// applications (found through XData code 1001 or typed references) to everything in
        /// Symbols.
        /// </summary>
        internal readonly Dictionary<Teigha.DatabaseServices.ObjectId, string> ReceiptSymbols = new();
        /// <summary>
        /// Storages holds BlockBegin/BlockEnd markers of model space and of each nested definition,
        /// plus SequenceEnd terminators that Execute adds after cloning.
        /// </summary>
        internal readonly Dictionary<Teigha.DatabaseServices.ObjectId, Storage> Storages = new();
        /// <summary>
        /// Ids of objects listed in the "owned" arrays of any snapshot's metadata. Reference treats
        /// them as inside the admitted closure.
        /// </summary>
        readonly HashSet<Teigha.DatabaseServices.ObjectId> ownedMetadata = new();
        /// <summary>
        /// One budget accumulates every snapshot this source records. Warnings deduplicates
        /// font-coverage warnings by ordinal text before they reach the result.
        /// </summary>
        readonly ModelInventoryBudget inventoryBudget; internal readonly HashSet<string> Warnings = new(StringComparer.Ordinal);
        /// <summary>
        /// offset is the insertion displacement used only for the Expected entity snapshots of
        /// roots and their attributes. cancel is the caller's cancellation check, invoked
        /// throughout every walk.
        /// </summary>
        readonly Teigha.Geometry.Vector3d offset; readonly Action cancel;
        readonly Action<string>? checkpoint;
        /// <summary>
        /// True when an id belongs to any category collected here. Execute uses it to tell consumed
        /// clone correspondences from incidental ones that may be dropped from the maps.
        /// </summary>
        internal bool ConsumesMapping(Teigha.DatabaseServices.ObjectId id) =>
            id == ModelSpace || Entities.ContainsKey(id) ||
            Definitions.ContainsKey(id) || Symbols.ContainsKey(id) ||
            ReceiptSymbols.ContainsKey(id) ||
            Storages.ContainsKey(id) || ownedMetadata.Contains(id);
        /// <summary>
        /// targetOrigin is null for an import, which makes offset zero. For a redefinition it is
        /// the target definition's origin, so roots are expected to move from the library base onto
        /// it.
        /// </summary>
        internal Source(NanoCAD.Contracts.LibraryBlockDwgEdit edit, Teigha.Geometry.Point3d? targetOrigin,
            Action check, Action<string>? trace = null)
        {
            cancel = check;
            inventoryBudget = new(check);
            checkpoint = trace;
            // Readonly fields must be set before the try so the catch can call Dispose. The null
            // placeholders let Dispose's null-conditional calls skip whatever was not yet created.
            Path = edit.SourcePath; Database = null!; Transaction = null!; stream = null!;
            Roots = [];
            try
            {
                // A locked, missing or already-writing file throws here. The catch then disposes
                // nothing but null members and rethrows.
                stream = new(Path,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // The hash is taken before the DWG is read. A supplied expected hash must match
                // exactly and case-sensitively, so it has to be uppercase hex. A null expectation
                // skips the comparison.
                Sha256 = Hash(); Need(edit.ExpectedFileSha256 is null || edit.ExpectedFileSha256 == Sha256,
                    "The DWG file hash changed; refresh the selected library file.", "STALE_LIBRARY_FILE");
                checkpoint?.Invoke("source_database_construct_before");
                // Creates an empty database that is not attached to any document, used only as the
                // clone source.
                Database = new Teigha.DatabaseServices.Database(false, true);
                checkpoint?.Invoke("source_database_construct_after");
                checkpoint?.Invoke("source_dwg_read_before");
                // The DWG is opened by path a second time in all-share read mode. CloseInput(true)
                // then loads every object so the database no longer needs the file.
                Database.ReadDwgFile(Path, Teigha.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, false, null);
                checkpoint?.Invoke("source_dwg_read_after");
                checkpoint?.Invoke("source_input_close_before");
                Database.CloseInput(true);
                checkpoint?.Invoke("source_input_close_after");
                // Only explicit Millimeters passes. Unitless and every other unit value are
                // rejected because nothing here scales geometry.
                Need(Database.Insunits == Teigha.DatabaseServices.UnitsValue.Millimeters,
                    "The library DWG must explicitly use Millimeters; no unit conversion is performed.",
                    "UNSUPPORTED_UNITS");
                Base = Database.Insbase; Plane(Base);
                // Example: redefining a target whose origin is (100,50,0) from a library whose
                // base is (10,10,0) gives an offset of (90,40,0). An import gives (0,0,0).
                offset = (targetOrigin ?? Base) - Base;
                // For an import, a placement at the library base with zero rotation and unit scale
                // is built and its matrix discarded. Only an exception from that construction has
                // any effect, and it aborts the import.
                if (edit.Action == "import_block_dwg")
                    _ = new NanoCAD.Contracts.BlockPlacement(new NanoCAD.Contracts.Point2(Base.X, Base.Y), new(0, 0), 0, 1).Matrix();
                checkpoint?.Invoke("source_graph_before");
                // This transaction is never committed. It stays open so Verify, ProjectedReceipt
                // and Execute can read source objects after the clone.
                Transaction = Database.TransactionManager.StartTransaction();
                var blocks = (Teigha.DatabaseServices.BlockTable)Transaction.GetObject(Database.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                var model = (Teigha.DatabaseServices.BlockTableRecord)Transaction.GetObject(blocks[Teigha.DatabaseServices.BlockTableRecord.ModelSpace], Teigha.DatabaseServices.OpenMode.ForRead);
                // A library whose model space yields no roots from Members is rejected as empty
                // before any further checks.
                ModelSpace = model.ObjectId; Roots = CadBlockDefinitionGeometry388.Members(model, Database, Transaction, cancel);
                Need(Roots.Length > 0, "The library DWG model space contains no live supported roots.",
                    "EMPTY_BLOCK_LIBRARY");
                // names detects repeated ATTDEF tags under ordinal comparison. supported counts
                // non-ATTDEF roots. closed records whether any root is a closed spline.
                var budget = inventoryBudget; var names = new HashSet<string>(StringComparer.Ordinal); int supported = 0; bool closed = false;
                foreach (var marker in Bookends(model, Database, Transaction, cancel))
                {
                    // Model-space bookends may carry owned metadata but no extension dictionary or
                    // XData, because only roots are imported and such a payload would be left
                    // behind.
                    Need(marker.Metadata.GetProperty("extension").ValueKind == System.Text.Json.JsonValueKind.Null &&
                        marker.Metadata.GetProperty("xdata").ValueKind == System.Text.Json.JsonValueKind.Null,
                        "Model-space container markers carry user metadata outside the requested root-entity import scope; no such payload is omitted.",
                        "UNSUPPORTED_BLOCK_LIBRARY");
                    AddStorage(marker);
                }
                foreach (var id in Roots)
                {
                    cancel(); var entity = (Teigha.DatabaseServices.Entity)Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                    // Root ATTDEFs are accepted only for an import. A redefinition keeps the
                    // target's own ATTDEFs and rejects any in the source.
                    if (entity is Teigha.DatabaseServices.AttributeDefinition definition)
                    {
                        Need(edit.Action == "import_block_dwg",
                            "Redefinition rejects source root ATTDEFs because the target ATTDEF identities/defaults must remain unchanged.",
                            "UNSUPPORTED_BLOCK_LIBRARY");
                        // HashSet.Add returns false on a second ATTDEF with the same tag, so "A"
                        // twice fails while "A" and "a" are distinct.
                        Need(NanoCAD.Contracts.BlockWriteValidation.Tag(definition.Tag) && names.Add(definition.Tag),
                            "Imported root ATTDEFs require supported unique attribute tags.",
                            "UNSUPPORTED_BLOCK_CONTENT");
                        // Native insertion accepts only visible variable
                        // left/baseline plain single-line layer-0 ATTDEFs.
                        var layers = (Teigha.DatabaseServices.LayerTable)Transaction.GetObject(Database.LayerTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                        // Every listed property must hold exactly: the layer must be the id of the
                        // record named "0", width factor exactly 1.0 and oblique exactly 0.0, with
                        // no tolerance.
                        Need(!definition.Constant && !definition.Invisible && !definition.IsMTextAttributeDefinition && definition.HorizontalMode == Teigha.DatabaseServices.TextHorizontalMode.TextLeft && definition.VerticalMode == Teigha.DatabaseServices.TextVerticalMode.TextBase && definition.WidthFactor == 1.0 && definition.Oblique == 0.0 && definition.LayerId == layers["0"] && NanoCAD.Contracts.StructureWriteValidation.IsPlainAttribute(definition.TextString), "Imported root attributes require visible variable left/baseline plain single-line layer0 ATTDEFs supported by native insertion.", "UNSUPPORTED_BLOCK_LIBRARY");
                        // A style id that does not open as a text style record yields null and is
                        // rejected. A nonzero TextSize means a fixed height and is also rejected.
                        var style = Transaction.GetObject(definition.TextStyleId, Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.TextStyleTableRecord;
                        Need(style is not null && style.TextSize == 0.0,
                            "Imported root ATTDEFs require a native insertion-supported text style without fixed height.",
                            "UNSUPPORTED_BLOCK_LIBRARY");
                    }
                    else
                    {
                        Need(entity is not Teigha.DatabaseServices.AttributeReference, "A model-space AttributeReference is not an insertable block primitive.",
                            "UNSUPPORTED_BLOCK_CONTENT");
                        // Anything that is not an ATTDEF counts as a supported primitive here.
                        // WalkEntity below still applies the per-type checks.
                        supported++; closed |= entity is Teigha.DatabaseServices.Spline spline && spline.Closed;
                        // The exact-type test applies this plain-text check to DBText itself only,
                        // not to classes derived from it.
                        if (entity.GetType() == typeof(Teigha.DatabaseServices.DBText))
                            Need(NanoCAD.Contracts.StructureWriteValidation.IsPlainAttribute(((Teigha.DatabaseServices.DBText)entity).TextString), "Imported root Text must be bounded plain text without Fields or formatting codes supported by native block insertion.", "UNSUPPORTED_BLOCK_CONTENT");
                    }
                    // Every root, ATTDEFs included, is walked with model space as its expected
                    // owner, the insertion offset and a fresh cycle path.
                    WalkEntity(id, model.ObjectId, offset, new(), budget);
                }
                // Example: a library whose roots are only ATTDEFs leaves supported at 0 and is
                // rejected.
                Need(supported > 0,
                    "An insertable library definition requires at least one supported primitive in addition to any root ATTDEFs.",
                    "UNSUPPORTED_BLOCK_CONTENT");
                // Rejects the combination of any closed spline root with any root ATTDEF. Either
                // one alone passes.
                Need((!closed || names.Count == 0),
                    "Closed spline block members require an attribute-free definition under the native insertion guard.",
                    "UNSUPPORTED_BLOCK_CONTENT");
                // Owned metadata identities are recorded before typed
                // references are resolved against the supported closure.
                foreach (var row in Entities.Values) RememberOwned(row.Metadata);
                foreach (var row in Definitions.Values) RememberOwned(row.Metadata);
                foreach (var row in Symbols.Values) RememberOwned(row.Metadata);
                foreach (var row in Storages.Values) RememberOwned(row.Metadata);
                // Both the metadata and the original geometry snapshot of entities are scanned,
                // because geometry snapshots can also carry typed handles.
                foreach (var row in Entities.Values)
                {
                    ReceiptReferences(row.Metadata); ReceiptReferences(row.Original);
                }
                foreach (var row in Definitions.Values) ReceiptReferences(row.Metadata);
                foreach (var row in Symbols.Values) ReceiptReferences(row.Metadata);
                foreach (var row in Storages.Values) ReceiptReferences(row.Metadata);
                // Rehashing after the full walk detects a file changed while the database was
                // read.
                VerifyFile(); checkpoint?.Invoke("source_graph_after");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Rewinds before and after hashing so every call hashes the whole file and leaves the
        /// stream at the start.
        /// </summary>
        string Hash()
        {
            cancel(); stream.Position = 0;
            using var hash = System.Security.Cryptography.SHA256.Create();
            var value = Convert.ToHexString(hash.ComputeHash(stream)); stream.Position = 0; cancel(); return value;
        }
        /// <summary>
        /// Any byte change since construction gives a different hash and a STALE_LIBRARY_FILE
        /// error.
        /// </summary>
        internal void VerifyFile() => Need(Hash() == Sha256, "The read-only library DWG changed during the operation.",
            "STALE_LIBRARY_FILE");
        /// <summary>
        /// A repeated marker id is rejected rather than overwritten. The marker's layer and
        /// linetype join Symbols through the same walk that entities use.
        /// </summary>
        internal void AddStorage(Storage storage)
        {
            Need(Storages.TryAdd(storage.Id, storage), "A native storage marker has repeated identity.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            var entity = (Teigha.DatabaseServices.Entity)Transaction.GetObject(storage.Id, Teigha.DatabaseServices.OpenMode.ForRead);
            Symbol(entity.LayerId, inventoryBudget); Symbol(entity.LinetypeId, inventoryBudget);
            inventoryBudget.Add((storage.Common, storage.Metadata));
        }
        /// <summary>
        /// Reruns owned-id recording and reference checks for storages and symbols only. Execute
        /// calls it after adding sequence terminators, whose metadata and symbols were not present
        /// when the constructor checked.
        /// </summary>
        internal void ValidateStorageReferences()
        {
            foreach (var row in Storages.Values) RememberOwned(row.Metadata);
            foreach (var row in Symbols.Values) RememberOwned(row.Metadata);
            foreach (var row in Storages.Values) ReceiptReferences(row.Metadata);
            foreach (var row in Symbols.Values) ReceiptReferences(row.Metadata);
        }
        /// <summary>
        /// Each owned item's common.handle is resolved in this database. Find's behaviour for an
        /// unknown handle decides whether a bad handle fails here.
        /// </summary>
        void RememberOwned(System.Text.Json.JsonElement metadata)
        {
            foreach (var item in metadata.GetProperty("owned").EnumerateArray())
            { cancel(); ownedMetadata.Add(CadStructureWriter.Find(Database, item.GetProperty("common").GetProperty("handle").GetString()!)); }
        }
        /// <summary>
        /// Accepts a typed reference only if it resolves to a live object of this database that is
        /// already collected, owned, or a registered-application record. Anything else fails.
        /// </summary>
        void Reference(string suppliedHandle, bool nullAllowed = false)
        {
            // NativeHandle canonicalises the text, so "0", "00" and "000" all become "0" and match
            // the null check below.
            string handle = NativeHandle(suppliedHandle);
            if (nullAllowed && handle == "0") return;
            var id = CadStructureWriter.Find(Database, handle);
            Need(Live(id), "A typed source metadata reference is unavailable.", "UNSUPPORTED_BLOCK_LIBRARY");
            var value = Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
            // The opened object must belong to this database and report the same id, which rejects
            // identities from another database.
            Need(value.Database?.UnmanagedObject == Database.UnmanagedObject && value.ObjectId == id,
                "A typed source metadata reference has foreign native identity.", "UNSUPPORTED_BLOCK_LIBRARY");
            // An already recorded registered application is not in this list. It falls through to
            // the branch below, where TryAdd keeps the existing entry.
            if (id == ModelSpace || Entities.ContainsKey(id) || Definitions.ContainsKey(id) || Symbols.ContainsKey(id) || Storages.ContainsKey(id) || ownedMetadata.Contains(id)) return;
            if (value.GetType() == typeof(Teigha.DatabaseServices.RegAppTableRecord) && value.OwnerId == Database.RegAppTableId)
            { ReceiptSymbols.TryAdd(id, ((Teigha.DatabaseServices.RegAppTableRecord)value).Name); return; }
            Need(false, "Typed source metadata references an object outside the supported library geometry, symbol and owned-data closure; its owning route is required.",
                "UNSUPPORTED_BLOCK_LIBRARY");
        }
        /// <summary>
        /// Walks a JSON snapshot depth-first and validates every typed reference in it. Arrays
        /// recurse into items, scalars are ignored, and each object is checked against three
        /// reference shapes before its properties are visited.
        /// </summary>
        void ReceiptReferences(System.Text.Json.JsonElement value)
        {
            cancel();
            if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
            { foreach (var item in value.EnumerateArray()) ReceiptReferences(item); return; }
            if (value.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            // Group code 1001 is the DXF XData application-name code. Its string value must name a
            // record in this database's RegAppTable, which is then recorded for the receipt.
            if (value.TryGetProperty("code", out var codeValue) && codeValue.TryGetInt32(out var code) && code == 1001 &&
                value.TryGetProperty("value", out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Receipt dependencies come from the actual source RegAppTable.
                var applications = (Teigha.DatabaseServices.RegAppTable)Transaction.GetObject(
                    Database.RegAppTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                var application = text.GetString()!;
                Need(applications.Has(application),
                    "A source XData application registration is unavailable.",
                    "UNSUPPORTED_BLOCK_LIBRARY");
                var registration = applications[application];
                ReceiptSymbols.TryAdd(registration, ((Teigha.DatabaseServices.RegAppTableRecord)
                    Transaction.GetObject(registration, Teigha.DatabaseServices.OpenMode.ForRead)).Name);
            }
            // An XData entry rendered as {"native_type":"ObjectId","handle":...} must resolve
            // inside the closure.
            if (value.TryGetProperty("native_type", out var type) && type.ValueKind == System.Text.Json.JsonValueKind.String && type.GetString() == "ObjectId" &&
                value.TryGetProperty("handle", out var handle) && handle.ValueKind == System.Text.Json.JsonValueKind.String)
                Reference(handle.GetString()!);
            // HandleReference extracts any handle payload it recognises. Such references may be
            // the null handle "0", which is skipped.
            var nativeReference = NanoCAD.Contracts.LibraryBlockMetadataReferences
                .HandleReference(value);
            if (nativeReference is not null) Reference(nativeReference, true);
            // Matches owned-object descriptors (a boolean "owned", an "owner_handle" and a string
            // "handle"), whose own handle must resolve inside the closure.
            if (value.TryGetProperty("owned", out var owned) && owned.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False && value.TryGetProperty("owner_handle", out _) &&
                value.TryGetProperty("handle", out var extension) && extension.ValueKind == System.Text.Json.JsonValueKind.String)
                Reference(extension.GetString()!);
            foreach (var child in value.EnumerateObject()) ReceiptReferences(child.Value);
        }
        /// <summary>
        /// Admits a symbol record and, recursively, the symbols it depends on. Null ids and already
        /// recorded ids return at once, which also ends recursion cycles between records.
        /// </summary>
        void Symbol(Teigha.DatabaseServices.ObjectId id, ModelInventoryBudget budget)
        {
            if (id.IsNull || Symbols.ContainsKey(id)) return; cancel();
            Need(Live(id) && Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is
                Teigha.DatabaseServices.SymbolTableRecord, "A library symbol is unavailable.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            var symbol = (Teigha.DatabaseServices.SymbolTableRecord)Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
            // Dependent (externally referenced) records and records of another database are
            // rejected before anything is recorded.
            Need(!symbol.IsDependent && symbol.Database?.UnmanagedObject == Database.UnmanagedObject, "A library symbol is foreign/dependent.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            Independent(symbol);
            // Exact runtime types only: a class derived from one of these records, or a record
            // owned by the wrong table, fails.
            Need((symbol.GetType() == typeof(Teigha.DatabaseServices.LayerTableRecord) && symbol.OwnerId == Database.LayerTableId) ||
                (symbol.GetType() == typeof(Teigha.DatabaseServices.LinetypeTableRecord) && symbol.OwnerId == Database.LinetypeTableId) ||
                (symbol.GetType() == typeof(Teigha.DatabaseServices.TextStyleTableRecord) && symbol.OwnerId == Database.TextStyleTableId),
                "A library symbol has a custom runtime type or foreign table owner.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            var value = SymbolValue(symbol, cancel); var metadata = Metadata(symbol, Transaction, cancel);
            var source = new SourceSymbol(id, symbol.Name, value, metadata);
            // The record is stored before recursing, so a cycle back to it returns at the
            // ContainsKey test.
            Symbols.Add(id, source); ReceiptSymbols.TryAdd(id, symbol.Name);
            budget.Add((value, metadata));
            // A layer pulls in its linetype. A linetype pulls in the text style of each dash, and
            // null style ids are skipped by the first test.
            if (symbol is Teigha.DatabaseServices.LayerTableRecord layer) Symbol(layer.LinetypeObjectId, budget);
            if (symbol is Teigha.DatabaseServices.LinetypeTableRecord linetype)
                for (int i = 0; i < linetype.NumDashes; i++) { cancel(); Symbol(linetype.ShapeStyleAt(i), budget); }
        }
        /// <summary>
        /// Records one entity and everything it leads to. Attribute references of a block reference
        /// are walked with that reference as owner, and its definition's members with the
        /// definition as owner. path holds the definitions on the current nesting chain.
        /// </summary>
        void WalkEntity(Teigha.DatabaseServices.ObjectId id, Teigha.DatabaseServices.ObjectId owner, Teigha.Geometry.Vector3d translation, HashSet<Teigha.DatabaseServices.ObjectId> path, ModelInventoryBudget budget)
        {
            // An id already recorded is not checked or recorded again.
            cancel(); if (Entities.ContainsKey(id)) return;
            Need(Live(id) && Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is
                Teigha.DatabaseServices.Entity, "A library member is unavailable.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            var entity = (Teigha.DatabaseServices.Entity)Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
            // The entity must report this id, the expected owner and this database. A root moved
            // to another owner fails here.
            Need(entity.ObjectId == id && entity.OwnerId == owner && entity.Database?.UnmanagedObject == Database.UnmanagedObject, "A library entity has foreign ownership.",
                "UNSUPPORTED_BLOCK_LIBRARY");
            Independent(entity);
            var attributes = Array.Empty<Teigha.DatabaseServices.ObjectId>(); Teigha.DatabaseServices.ObjectId? nested = null;
            if (entity is Teigha.DatabaseServices.BlockReference block)
            {
                CadBlockMover.CheckRoot(block);
                CadBlockPlacementGraph.Resolve(block, Database, Transaction, cancel);
                // Only block references have attributes and a nested definition. For every other
                // entity both stay empty or null.
                attributes = block.AttributeCollection.Cast<Teigha.DatabaseServices.ObjectId>().ToArray(); nested = block.BlockTableRecord;
            }
            else CadBlockPlacementGraph.CheckLeaf(entity, Database, Transaction, cancel);
            if (entity is Teigha.DatabaseServices.DBText or Teigha.DatabaseServices.MText)
                FontCoverage.RequireEntity(Transaction, entity, warning =>
                    Warnings.Add(warning), cancel);
            // Layer and linetype are collected for every entity, and a text style only for DBText
            // and MText. That includes attribute references and ATTDEFs, which are DBText by type.
            Symbol(entity.LayerId, budget); Symbol(entity.LinetypeId, budget);
            if (entity is Teigha.DatabaseServices.DBText text) Symbol(text.TextStyleId, budget);
            else if (entity is Teigha.DatabaseServices.MText multiline) Symbol(multiline.TextStyleId, budget);
            // Original is always taken at zero offset. Verify compares it with the source object
            // after cloning.
            var geometry = Snapshot(entity, Transaction, cancel, new(0, 0, 0));
            // The expected destination geometry is the source geometry moved
            // by the insertion offset.
            var expected = translation.Length == 0 ? geometry : Snapshot(entity, Transaction, cancel, translation);
            var metadata = Metadata(entity, Transaction, cancel); var source = new SourceEntity(id, owner, attributes, nested, geometry, expected, metadata);
            // Stored before children are walked, so each entity is recorded once even if reached
            // again.
            Entities.Add(id, source); budget.Add((geometry, expected, metadata));
            // Attributes reuse the caller's translation, so attributes of a root reference are
            // expected to move with it.
            foreach (var attribute in attributes) WalkEntity(attribute, id, translation, path, budget);
            if (nested is not Teigha.DatabaseServices.ObjectId definitionId) return;
            // Example: if definition A contains a reference to B and B one to A, adding A a second
            // time on the chain fails. Sibling references to the same definition pass because the
            // id is removed after its walk.
            Need(path.Add(definitionId), "The library contains cyclic static definitions.",
                "CYCLIC_BLOCK_DEFINITION");
            // A definition already recorded is not walked again, but its path entry is still added
            // and removed for the cycle check.
            if (!Definitions.ContainsKey(definitionId))
            {
                var stored = CadBlockDefinitionGeometry388.Definition(definitionId, Database, Transaction, false);
                // Nested definition origins get the same planar check as the library base.
                Plane(stored.Origin); Independent(stored);
                var members = CadBlockDefinitionGeometry388.Members(stored, Database, Transaction, cancel);
                var definitionValue = DefinitionValue(stored); var definitionMetadata = Metadata(stored, Transaction, cancel);
                Definitions.Add(definitionId, new(definitionId, members, definitionValue, definitionMetadata));
                ReceiptSymbols.TryAdd(definitionId, stored.Name);
                budget.Add((definitionValue, definitionMetadata));
                foreach (var marker in Bookends(stored, Database, Transaction, cancel)) AddStorage(marker);
                // Nested members keep definition-relative coordinates, so they are walked with
                // zero translation. Only roots and their attributes move.
                foreach (var member in members) WalkEntity(member, definitionId, new(0, 0, 0), path, budget);
            }
            path.Remove(definitionId);
        }
        /// <summary>
        /// Re-reads every recorded source object after the clone and requires its identity, owner,
        /// snapshots and metadata to be unchanged, then rehashes the file. Any difference is a
        /// Mismatch.
        /// </summary>
        internal void Verify()
        {
            foreach (var row in Entities.Values)
            {
                cancel();
                var entity = (Teigha.DatabaseServices.Entity)Transaction.GetObject(row.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                Need(Live(row.Id) && entity.OwnerId == row.Owner,
                    "Native cloning changed a retained source identity/owner.", Mismatch);
                // Exact compares raw JSON text, so any change in a number's text or in member
                // order counts as a change.
                Exact(row.Original, Snapshot(entity, Transaction, cancel, new(0, 0, 0)),
                    "Native cloning changed retained source geometry/display.");
                SameMetadata(row.Metadata, Metadata(entity, Transaction, cancel), entity, entity,
                    "retained_source_entity_metadata", "Native cloning changed retained source metadata.",
                    "Retained source metadata snapshot versus the current source object.");
            }
            foreach (var row in Definitions.Values)
            {
                var definition = (Teigha.DatabaseServices.BlockTableRecord)Transaction.GetObject(row.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                cancel();
                // Membership must match in the same order, not only as a set.
                Need(CadBlockDefinitionGeometry388.Members(definition, Database, Transaction, cancel).SequenceEqual(row.Members),
                    "Native cloning changed a source definition membership.", Mismatch);
                Exact(row.Value, DefinitionValue(definition),
                    "Native cloning changed a source definition base/properties.");
                SameMetadata(row.Metadata, Metadata(definition, Transaction, cancel), definition, definition,
                    "retained_source_definition_metadata", "Native cloning changed source definition metadata.",
                    "Retained source metadata snapshot versus the current source object.");
            }
            foreach (var row in Symbols.Values)
            {
                cancel();
                var symbol = (Teigha.DatabaseServices.SymbolTableRecord)Transaction.GetObject(row.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                Need(symbol.Name == row.Name, "Native cloning renamed a retained source symbol.", Mismatch);
                Exact(row.Value, SymbolValue(symbol, cancel), "Native cloning changed a retained source symbol.");
                SameMetadata(row.Metadata, Metadata(symbol, Transaction, cancel), symbol, symbol,
                    "retained_source_symbol_metadata", "Native cloning changed retained source symbol metadata.",
                    "Retained source metadata snapshot versus the current source object.");
            }
            foreach (var row in Storages.Values)
            {
                cancel();
                var marker = (Teigha.DatabaseServices.Entity)Transaction.GetObject(row.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                var actual = StorageState(marker, row.Owner, row.Role, Database, Transaction, cancel);
                Exact(row.Common, actual.Common, "Native cloning changed retained source marker data.");
                SameMetadata(row.Metadata, actual.Metadata, marker, marker,
                    "retained_source_storage_metadata", "Native cloning changed retained source marker metadata.",
                    "Retained source metadata snapshot versus the current source object.");
                // Bookends must still be what their owner's BlockBeginId or BlockEndId returns.
                // Sequence terminators have no such getter and skip this check.
                if (row.Role is "block_begin" or "block_end")
                {
                    var owner = (Teigha.DatabaseServices.BlockTableRecord)Transaction.GetObject(row.Owner, Teigha.DatabaseServices.OpenMode.ForRead);
                    Need((row.Role == "block_begin" ? owner.BlockBeginId : owner.BlockEndId) == row.Id,
                        "A retained source marker no longer matches its actual block getter.", Mismatch);
                }
            }
            VerifyFile();
        }
        /// <summary>
        /// Nested finally blocks make a throwing transaction dispose still dispose the database and
        /// then the stream. The transaction goes first because it belongs to that database.
        /// </summary>
        public void Dispose()
        {
            try
            {
                checkpoint?.Invoke("source_transaction_dispose_before");
                Transaction?.Dispose();
                checkpoint?.Invoke("source_transaction_dispose_after");
            }
            finally
            {
                try
                {
                    checkpoint?.Invoke("source_database_dispose_before");
                    Database?.Dispose();
                    checkpoint?.Invoke("source_database_dispose_after");
                }
                finally
                {
                    stream?.Dispose();
                }
            }
        }
    }
}
