/*
 * Implements the single-operation import or redefinition of a block from a library DWG. Handles
 * recognises the request, Admit runs only target resolution, and Preflight also builds a Source
 * and checks the size of a worst-case receipt. Execute uses one target transaction: it resolves
 * the target, reads the source, resolves again, captures pre-clone witnesses, clones the roots
 * natively, classifies every clone pair, moves and retires members, reads everything back before
 * commit, then repeats the readback after commit. Helpers turn native objects into JSON snapshots,
 * and Mapped and Comparable rewrite handles so source and target snapshots can be compared.
 */
namespace NanoCADBridge;

// Native DWG block-library import and redefinition. Model-space roots of a
// separate read-only Millimeters library database are natively cloned into a
// new or existing target definition; redefinition retires the old non-ATTDEF
// members. Undo/rollback is not guaranteed; unknown never means success or
// rollback.
internal static partial class CadLibraryBlockDwg
{
    /// <summary>
    /// Attached to every result of Execute, success or failure.
    /// </summary>
    const string Warning = "DWG_LIBRARY_BLOCK: Model-space roots and their supported static definition graph are natively cloned from a read-only Millimeters DWG. Conflicting incoming symbol names use native MangleName; existing target symbols are not replaced. Redefinition retains the target identity/base, ATTDEF identities/defaults and existing occurrence placements/attributes. Native owned metadata follows its cloning adapter; private payloads and evaluated graphics are not exhaustively observed. Refresh inspect_block and inspect the useful shared-symbol view. Undo/rollback is not guaranteed; unknown never means success or rollback.";
    /// <summary>
    /// Error code used for every post-clone verification failure and for mapping gaps.
    /// </summary>
    const string Mismatch = "NATIVE_BLOCK_LIBRARY_MISMATCH";

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis assume the condition holds after
    /// the call. Callers without a code get UNSUPPORTED_BLOCK_LIBRARY.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message,
        string code = "UNSUPPORTED_BLOCK_LIBRARY")
    {
        if (!condition) throw new NanoCAD.Contracts.DomainException(code, message);
    }
    /// <summary>
    /// Live requires all four conditions. An id whose owner was erased counts as effectively erased
    /// and fails.
    /// </summary>
    static bool Live(Teigha.DatabaseServices.ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Normalised handle text. Execute keys the handle map with it, so both sides of a comparison
    /// must go through this form.
    /// </summary>
    static string Id(Teigha.DatabaseServices.ObjectId id) =>
        NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Null ids become JSON null, so an absent reference compares equal to an absent reference on
    /// the other side.
    /// </summary>
    static string? MaybeId(Teigha.DatabaseServices.ObjectId id)
    {
        if (id.IsNull) return null;
        return Id(id);
    }
    /// <summary>
    /// Accepts 1 to 16 hexadecimal digits, which fits a 64-bit handle, and re-emits them uppercase
    /// without leading zeros: "00a1" becomes "A1" and "0000" becomes "0".
    /// </summary>
    static string NativeHandle(string text)
    {
        Need(text.Length > 0 && text.Length <= 16 && ulong.TryParse(text,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out _),
            "A typed native metadata handle is not a valid hexadecimal DWG handle.");
        return ulong.Parse(text, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture).ToString("X",
            System.Globalization.CultureInfo.InvariantCulture);
    }
    static double[] Point(Teigha.Geometry.Point3d p) => [p.X, p.Y, p.Z];
    /// <summary>
    /// X and Y need only be finite, while Z must lie within 1e-9 of zero. (5,7,1e-10) passes and
    /// (5,7,0.001) fails with INVALID_GEOMETRY.
    /// </summary>
    static void Plane(Teigha.Geometry.Point3d p) => Need(double.IsFinite(p.X) &&
        double.IsFinite(p.Y) && double.IsFinite(p.Z) && Math.Abs(p.Z) <= 1e-9,
        "Library bases and nested definition origins must be finite WCS XY points at Z=0.",
        "INVALID_GEOMETRY");
    /// <summary>
    /// True only for a request with exactly one operation that is a library DWG edit. Any batch is
    /// left to other routes.
    /// </summary>
    internal static bool Handles(NanoCAD.Contracts.StructureWriteArguments args) =>
        args.Operations is { Length: 1 } && args.Operations[0] is NanoCAD.Contracts.LibraryBlockDwgEdit;
    /// <summary>
    /// Tolerant comparison delegated to BlockMoveGeometry.SameProperties, used where source and
    /// target snapshots come from different databases.
    /// </summary>
    static void Same(System.Text.Json.JsonElement expected, System.Text.Json.JsonElement actual, string message)
    {
        Need(NanoCAD.Contracts.BlockMoveGeometry.SameProperties(expected, actual), message, Mismatch);
    }
    /// <summary>
    /// Compares metadata with NativeMetadataEquality. On a difference it throws Mismatch with both
    /// objects' handles, owners and types, the comparison scope and the first differing JSON
    /// pointer.
    /// </summary>
    static void SameMetadata(
        System.Text.Json.JsonElement expected, System.Text.Json.JsonElement actual,
        Teigha.DatabaseServices.DBObject source, Teigha.DatabaseServices.DBObject target,
        string role, string message,
        string scope = "Fully mapped source metadata versus actual destination metadata; one differing JSON pointer is reported.",
        object? nativeCreationTime = null)
    {
        if (NanoCAD.Contracts.NativeMetadataEquality.Same(expected, actual)) return;
        throw new NanoCAD.Contracts.DomainException(Mismatch, message, details: new
        {
            role,
            sourceHandle = Id(source.ObjectId), sourceOwner = MaybeId(source.OwnerId),
            sourceType = source.GetType().FullName,
            targetHandle = Id(target.ObjectId), targetOwner = MaybeId(target.OwnerId),
            targetType = target.GetType().FullName,
            comparisonScope = scope,
            firstDifference = NanoCAD.Contracts.LibraryBlockMetadataComparison
                .FirstDifference(expected, actual),
            nativeCreationTime
        });
    }
    /// <summary>
    /// Byte-for-byte comparison of two snapshots made by the same code, used only where both sides
    /// are the same object read twice.
    /// </summary>
    static void Exact(System.Text.Json.JsonElement expected, System.Text.Json.JsonElement actual, string message)
    {
        Need(expected.GetRawText() == actual.GetRawText(), message, Mismatch);
    }
    /// <summary>
    /// Rejects an object that has fields or any persistent reactor. The reactor id collection is
    /// disposed after counting.
    /// </summary>
    static void Independent(Teigha.DatabaseServices.DBObject value)
    {
        using var reactors = value.GetPersistentReactorIds();
        Need(!value.HasFields && reactors.Count == 0,
            "Library sources and the target definition must be independent of Fields and persistent associations.");
    }
    /// <summary>
    /// Produces the metadata snapshot {extension, xdata, owned}. extension is the extension
    /// dictionary handle or null, xdata is the rendered XData or null, and owned is the captured
    /// owned-object list. The object must pass Independent.
    /// </summary>
    static System.Text.Json.JsonElement Metadata(
        Teigha.DatabaseServices.DBObject value, Teigha.DatabaseServices.Transaction tr,
        Action cancel)
    {
        Independent(value);
        var owned = NativeOwnedMetadata.Capture(value, tr, cancel, false);
        foreach (var item in owned.EnumerateArray())
        {
            cancel();
            // Every owned item must report an empty reactors array, so owned data with
            // associations fails before the snapshot is built.
            Need(item.GetProperty("common").GetProperty("reactors").GetArrayLength() == 0,
                "Owned source metadata has persistent associations requiring its owning route.");
        }
        // XData returns a new buffer that is disposed after rendering. A null buffer becomes a
        // JSON null.
        using var buffer = value.XData;
        var budget = new ModelInventoryBudget(cancel);
        return NanoCAD.Contracts.Wire.Element(new
        {
            extension = MaybeId(value.ExtensionDictionary),
            xdata = buffer is null ? null
                : NativeOwnedMetadata.Buffer(buffer, cancel, budget.Add),
            owned
        });
    }
    /// <summary>
    /// True when any of the three metadata parts is present. Symbol metadata is then compared even
    /// for a reused target symbol.
    /// </summary>
    static bool HasMetadataPayload(System.Text.Json.JsonElement value) =>
        value.GetProperty("extension").ValueKind != System.Text.Json.JsonValueKind.Null ||
        value.GetProperty("xdata").ValueKind != System.Text.Json.JsonValueKind.Null ||
        value.GetProperty("owned").GetArrayLength() != 0;
    /// <summary>
    /// Builds diagnostic evidence about a symbol record for Describe. It must not hide the original
    /// failure, so every failure except cancellation becomes a status string.
    /// </summary>
    static object? SymbolEvidence(Teigha.DatabaseServices.DBObject value,
        Teigha.DatabaseServices.Transaction? tr, Action cancel)
    {
        if (value is not Teigha.DatabaseServices.SymbolTableRecord) return null;
        // After commit the target transaction is null, so no target object can be read and a fixed
        // placeholder is returned instead.
        if (tr is null)
            return new
            {
                name = default(string),
                metadata = (NanoCAD.Contracts.LibraryBlockObservedValue?)null,
                status = "native_metadata_unavailable_no_live_transaction",
                reason = "The target observation transaction has ended."
            };
        string? name = null;
        try
        {
            var symbol = (Teigha.DatabaseServices.SymbolTableRecord)value;
            name = symbol.Name;
            var metadata = Metadata(symbol, tr, cancel);
            // FirstDifference against JSON null is used only to obtain the library's rendering of
            // the whole metadata as its "actual" side.
            var actual = NanoCAD.Contracts.LibraryBlockMetadataComparison
                .FirstDifference(System.Text.Json.JsonSerializer.SerializeToElement<object?>(null,
                    NanoCAD.Contracts.Wire.Json), metadata)
                .actual;
            return new
            {
                name,
                metadata = actual,
                status = "actual_native_owned_metadata_snapshot",
                reason = (string?)null
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            return new
            {
                name,
                metadata = (NanoCAD.Contracts.LibraryBlockObservedValue?)null,
                status = "native_metadata_unavailable_no_empty_payload_inferred",
                reason = error is NanoCAD.Contracts.DomainException domain
                    ? domain.Error.code : error.GetType().FullName
            };
        }
    }
    /// <summary>
    /// Maps a storage role to its exact marker class. Unknown roles give null, and ClassIdentity
    /// never reports an exact match for null.
    /// </summary>
    static Type? StorageType(string role) => role switch
    {
        "block_begin" => typeof(Teigha.DatabaseServices.BlockBegin),
        "block_end" => typeof(Teigha.DatabaseServices.BlockEnd),
        "sequence_end" => typeof(Teigha.DatabaseServices.SequenceEnd),
        _ => null
    };
    /// <summary>
    /// Exact is the outcome of the class test. Observation is the diagnostic object naming the
    /// expected and actual class.
    /// </summary>
    sealed record NativeClass(bool Exact, object? Observation);
    /// <summary>
    /// Exact runtime class test (a derived class is no match); the observation names both classes
    /// for diagnostics.
    /// </summary>
    static NativeClass ClassIdentity(Teigha.DatabaseServices.DBObject value, Type? type) =>
        new(type is not null && value.GetType() == type, new { expected = type?.FullName, actual = value.GetType().FullName });
    /// <summary>
    /// True for a symbol that is not externally dependent and is found under its own name in the
    /// symbol table of this database that owns it.
    /// </summary>
    static bool OrdinarySymbolIndex(Teigha.DatabaseServices.SymbolTableRecord record, Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tr) =>
        !record.IsDependent && record.Database?.UnmanagedObject == db.UnmanagedObject &&
        tr.GetObject(record.OwnerId, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.SymbolTable table &&
        table.Has(record.Name) && table[record.Name] == record.ObjectId;
    /// <summary>
    /// Exposes only the boolean result of the exact class test.
    /// </summary>
    internal static bool ExactNativeClass(Teigha.DatabaseServices.DBObject value, Type type) =>
        ClassIdentity(value, type).Exact;
    /// <summary>
    /// Snapshot of a definition's origin, units, scaling and explodable flag. It carries no
    /// handles, so it is compared without mapping.
    /// </summary>
    static System.Text.Json.JsonElement DefinitionValue(Teigha.DatabaseServices.BlockTableRecord b) =>
        NanoCAD.Contracts.Wire.Element(new
        {
            origin = Point(b.Origin), units = (int)b.Units, scaling = (int)b.BlockScaling,
            obsoletePE = b.Explodable
        });
    /// <summary>
    /// A recorded block storage marker. Common holds its layer, linetype, preserved display
    /// properties and annotative state, and Metadata its user data.
    /// </summary>
    sealed record Storage(Teigha.DatabaseServices.ObjectId Id, Teigha.DatabaseServices.ObjectId Owner,
        string Role, System.Text.Json.JsonElement Common, System.Text.Json.JsonElement Metadata);
    /// <summary>
    /// Captures a marker after checking that it is live, owned by the given block and from the
    /// given database. A class other than the exact one for its role throws Mismatch with the
    /// observed classes.
    /// </summary>
    static Storage StorageState(Teigha.DatabaseServices.Entity marker, Teigha.DatabaseServices.ObjectId owner,
        string role, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr,
        Action cancel)
    {
        Need(Live(marker.ObjectId) && marker.OwnerId == owner &&
            marker.Database?.UnmanagedObject == db.UnmanagedObject,
            "A native storage marker has unavailable or foreign ownership.");
        // A derived class also fails here, because the test compares runtime types exactly.
        var runtime = ClassIdentity(marker, StorageType(role));
        if (!runtime.Exact)
            throw new NanoCAD.Contracts.DomainException(Mismatch,
                "A native storage marker does not have the exact expected native role class.",
                details: runtime.Observation);
        // Only independently verified primitive marker data is captured.
        var common = NanoCAD.Contracts.Wire.Element(new
        {
            layer = MaybeId(marker.LayerId), linetype = MaybeId(marker.LinetypeId),
            attachment = CadBlockMover.PreservedProperties(marker),
            annotative = marker.Annotative.ToString()
        });
        return new(marker.ObjectId, owner, role, common, Metadata(marker, tr, cancel));
    }
    /// <summary>
    /// Returns the BlockBegin and then the BlockEnd marker of a block record, in that fixed order.
    /// Each getter must return a live entity of exactly the expected class.
    /// </summary>
    static Storage[] Bookends(Teigha.DatabaseServices.BlockTableRecord block, Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        var result = new List<Storage>();
        foreach (var (id, type, role) in new[]
        {
            (block.BlockBeginId, typeof(Teigha.DatabaseServices.BlockBegin), "block_begin"),
            (block.BlockEndId, typeof(Teigha.DatabaseServices.BlockEnd), "block_end")
        })
        {
            cancel();
            Need(Live(id) && tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is
                Teigha.DatabaseServices.Entity, "A native block storage marker is unavailable.");
            var marker = (Teigha.DatabaseServices.Entity)tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
            var identity = ClassIdentity(marker, type);
            if (!identity.Exact)
                throw new NanoCAD.Contracts.DomainException(Mismatch,
                    "A native block storage getter returned a different native marker class.",
                    details: identity.Observation);
            result.Add(StorageState(marker, block.ObjectId, role, db, tr, cancel));
        }
        return [.. result];
    }
    /// <summary>
    /// True only for an exact BlockTableRecord that is a layout and that RequireSpace accepts, with
    /// kind set to the space kind it reports. A DomainException from RequireSpace gives false.
    /// Other exceptions propagate.
    /// </summary>
    static bool LayoutContext(Teigha.DatabaseServices.DBObject value, Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tr, out string? kind)
    {
        kind = null;
        if (value.GetType() != typeof(Teigha.DatabaseServices.BlockTableRecord) ||
            value is not Teigha.DatabaseServices.BlockTableRecord b || !b.IsLayout) return false;
        try { kind = CadBlockSpace.RequireSpace(db, tr, b.ObjectId).Kind; return true; }
        catch (NanoCAD.Contracts.DomainException) { return false; }
    }
    /// <summary>
    /// Captures the bookends of every layout's space in the target before cloning. Execute requires
    /// them unchanged afterwards.
    /// </summary>
    static Storage[] LayoutBookendWitnesses(Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        var storages = new List<Storage>();
        var budget = new ModelInventoryBudget(cancel);
        var dictionary = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(db.LayoutDictionaryId,
            Teigha.DatabaseServices.OpenMode.ForRead);
        foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dictionary)
        {
            cancel();
            // Each layout dictionary entry must open as a live Layout, and its space must pass
            // RequireSpace, before its markers are read.
            Need(Live(entry.Value) && tr.GetObject(entry.Value, Teigha.DatabaseServices.OpenMode.ForRead)
                is Teigha.DatabaseServices.Layout, "A native target layout context is unavailable.");
            var layout = (Teigha.DatabaseServices.Layout)tr.GetObject(entry.Value, Teigha.DatabaseServices.OpenMode.ForRead);
            CadBlockSpace.RequireSpace(db, tr, layout.BlockTableRecordId);
            var space = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(
                layout.BlockTableRecordId, Teigha.DatabaseServices.OpenMode.ForRead);
            foreach (var marker in Bookends(space, db, tr, cancel))
            {
                budget.Add((marker.Common, marker.Metadata));
                storages.Add(marker);
            }
        }
        return [.. storages];
    }
    /// <summary>
    /// Builds an in-memory copy of a block reference, keeping the row/column grid for MInsertBlock,
    /// with the same normal, rotation, scale and properties plus detached copies of its attributes.
    /// Snapshot can then move and read it without touching the database. On success the caller owns
    /// the returned preview.
    /// </summary>
    internal static CadBlockMover.Preview Detached(Teigha.DatabaseServices.BlockReference original,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        // Created before the try, so a throwing constructor leaves nothing to dispose.
        Teigha.DatabaseServices.BlockReference reference = original is Teigha.DatabaseServices.MInsertBlock m
            ? new Teigha.DatabaseServices.MInsertBlock(original.Position, original.BlockTableRecord, m.Columns,
                m.Rows, m.ColumnSpacing, m.RowSpacing)
            : new Teigha.DatabaseServices.BlockReference(original.Position, original.BlockTableRecord);
        var attributes = new List<Teigha.DatabaseServices.AttributeReference>();
        try
        {
            reference.Normal = original.Normal; reference.Rotation = original.Rotation;
            reference.ScaleFactors = original.ScaleFactors;
            reference.SetPropertiesFrom(original);
            foreach (Teigha.DatabaseServices.ObjectId id in original.AttributeCollection)
            {
                cancel();
                var source = (Teigha.DatabaseServices.AttributeReference)tr.GetObject(id,
                    Teigha.DatabaseServices.OpenMode.ForRead);
                // Multiline attributes are copied through NativeBlockMultiline442.Detached and the
                // others through Clone. Each copy must have a null ObjectId, proving it is not
                // database-resident.
                var clone = source.IsMTextAttribute
                    ? (Teigha.DatabaseServices.AttributeReference)NativeBlockMultiline442.Detached(source, cancel)
                    : (Teigha.DatabaseServices.AttributeReference)source.Clone();
                attributes.Add(clone);
                Need(clone.ObjectId.IsNull, "A source attribute oracle must be detached.");
            }
            return new(reference, [.. attributes]);
        }
        catch
        {
            // On any failure every attribute copy made so far and the reference are disposed
            // before rethrowing.
            foreach (var attribute in attributes) attribute.Dispose();
            reference.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Renders an entity as {geometry, layer, linetype, preserved}. A nonzero offset is applied to
    /// a detached copy, never to the database object, so the result shows where the entity would be
    /// after that displacement.
    /// </summary>
    static System.Text.Json.JsonElement Snapshot(Teigha.DatabaseServices.Entity entity,
        Teigha.DatabaseServices.Transaction tr, Action cancel, Teigha.Geometry.Vector3d offset)
    {
        // Attribute references use the attribute snapshot, which includes their values. Every
        // other entity uses its stored geometry.
        object Geometry(Teigha.DatabaseServices.Entity value) => value is Teigha.DatabaseServices.AttributeReference attribute
            ? CadBlockMover.AttributeSnapshot(attribute, cancel)
            : CadBlockDefinitionGeometry388.StoredGeometry(value, cancel);
        object Value(Teigha.DatabaseServices.Entity value, object geometry) => new
        {
            geometry, layer = MaybeId(value.LayerId), linetype = MaybeId(value.LinetypeId),
            preserved = CadBlockMover.PreservedProperties(value)
        };
        // Block references always go through a detached preview, even at zero offset, so their
        // attributes are captured together with them.
        if (entity is Teigha.DatabaseServices.BlockReference block)
        {
            using var preview = Detached(block, tr, cancel);
            // The same displacement is applied to the reference and to each attribute copy. Moving
            // the reference alone would leave the copies at their original positions.
            if (offset.Length > 0)
            {
                var displacement = Teigha.Geometry.Matrix3d.Displacement(offset);
                preview.Reference.TransformBy(displacement);
                foreach (var attribute in preview.Attributes)
                {
                    cancel();
                    attribute.TransformBy(displacement);
                }
            }
            return NanoCAD.Contracts.Wire.Element(Value(preview.Reference,
                CadBlockMover.Snapshot(preview, cancel)));
        }
        // A zero offset reads the object directly without copying it.
        if (offset.Length == 0) return NanoCAD.Contracts.Wire.Element(Value(entity, Geometry(entity)));
        Teigha.DatabaseServices.Entity clone = entity is Teigha.DatabaseServices.AttributeReference a && a.IsMTextAttribute
            ? (Teigha.DatabaseServices.Entity)NativeBlockMultiline442.Detached(a, cancel)
            : (Teigha.DatabaseServices.Entity)entity.Clone();
        using var disposable = clone;
        Need(clone.ObjectId.IsNull, "A source geometry oracle must be detached.");
        clone.TransformBy(Teigha.Geometry.Matrix3d.Displacement(offset));
        return NanoCAD.Contracts.Wire.Element(Value(clone, Geometry(clone)));
    }
    /// <summary>
    /// Records the colour method name, the ACI index only for by-ACI colours and RGB only for true
    /// colours. Other methods leave both null.
    /// </summary>
    static object? Color(Teigha.Colors.Color c)
    {
        string method = c.ColorMethod.ToString();
        int? index = c.IsByAci ? c.ColorIndex : null;
        return new { method, index, rgb = c.IsByColor ? new[] { c.Red, c.Green, c.Blue } : null };
    }
    /// <summary>
    /// Renders the appearance of a layer, text style or linetype. Any other symbol type throws,
    /// which restricts admitted symbols to these three kinds.
    /// </summary>
    static System.Text.Json.JsonElement SymbolValue(Teigha.DatabaseServices.SymbolTableRecord symbol, Action cancel)
    {
        if (symbol is Teigha.DatabaseServices.LayerTableRecord layer)
        {
            // The Color property returns a disposable object, which is released after rendering.
            using var color = layer.Color;
            var t = layer.Transparency;
            return NanoCAD.Contracts.Wire.Element(new
            { kind = "layer", color = Color(color), frozen = layer.IsFrozen, hidden = layer.IsHidden,
              locked = layer.IsLocked, off = layer.IsOff, plottable = layer.IsPlottable,
              description = layer.Description, lineWeight = (int)layer.LineWeight,
              viewport = layer.ViewportVisibilityDefault,
              linetype = MaybeId(layer.LinetypeObjectId), material = MaybeId(layer.MaterialId),
              transparency = new { t.Alpha, t.IsByAlpha, t.IsByLayer, t.IsByBlock } });
        }
        if (symbol is Teigha.DatabaseServices.TextStyleTableRecord style)
        {
            var f = style.Font;
            return NanoCAD.Contracts.Wire.Element(new
            { kind = "text_style", bigFont = style.BigFontFileName, font = style.FileName,
              bits = style.FlagBits, shx = style.IsShapeFile, vertical = style.IsVertical,
              oblique = style.ObliquingAngle, prior = style.PriorSize, height = style.TextSize,
              xScale = style.XScale,
              typeFace = f.TypeFace, bold = f.Bold, italic = f.Italic, charset = f.CharacterSet,
              pitch = f.PitchAndFamily });
        }
        if (symbol is Teigha.DatabaseServices.LinetypeTableRecord line)
        {
            List<object?> dashes = [];
            var budget = new ModelInventoryBudget(cancel);
            // One entry per dash, including its shape style id. That id is mapped to a target
            // handle before the source and target values are compared.
            for (int i = 0; i < line.NumDashes; i++)
            {
                cancel();
                var offset = line.ShapeOffsetAt(i);
                var dash = new
                {
                    length = line.DashLengthAt(i), ucs = line.ShapeIsUcsOrientedAt(i),
                    number = line.ShapeNumberAt(i),
                    offset = new[] { offset.X, offset.Y }, rotation = line.ShapeRotationAt(i),
                    scale = line.ShapeScaleAt(i), style = MaybeId(line.ShapeStyleAt(i)),
                    text = line.TextAt(i)
                };
                budget.Add(dash);
                dashes.Add(dash);
            }
            return NanoCAD.Contracts.Wire.Element(new
            { kind = "linetype", ascii = line.AsciiDescription, comments = line.Comments,
              scaledToFit = line.IsScaledToFit, patternLength = line.PatternLength,
              dashes = dashes.ToArray() });
        }
        throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_BLOCK_LIBRARY",
            "A referenced library symbol has no supported semantic reader.");
    }
    /// <summary>
    /// Original is the source snapshot at zero offset. Expected is the same snapshot moved by the
    /// insertion offset, or Original itself when the offset is zero. Definition is set only for
    /// block references.
    /// </summary>
    sealed record SourceEntity(Teigha.DatabaseServices.ObjectId Id, Teigha.DatabaseServices.ObjectId Owner,
        Teigha.DatabaseServices.ObjectId[] Attributes, Teigha.DatabaseServices.ObjectId? Definition,
        System.Text.Json.JsonElement Original, System.Text.Json.JsonElement Expected,
        System.Text.Json.JsonElement Metadata);
    sealed record SourceDefinition(Teigha.DatabaseServices.ObjectId Id, Teigha.DatabaseServices.ObjectId[] Members,
        System.Text.Json.JsonElement Value, System.Text.Json.JsonElement Metadata);
    /// <summary>
    /// A source symbol with its name, appearance value and metadata as read before cloning.
    /// </summary>
    sealed record SourceSymbol(Teigha.DatabaseServices.ObjectId Id, string Name,
        System.Text.Json.JsonElement Value, System.Text.Json.JsonElement Metadata);
    /// <summary>
    /// The pre-clone state of a target symbol whose name matches a source symbol, so native reuse
    /// of it can be checked afterwards.
    /// </summary>
    sealed record SymbolWitness(Teigha.DatabaseServices.ObjectId Id, Teigha.DatabaseServices.ObjectId Owner,
        string Name, string RuntimeType, System.Text.Json.JsonElement Metadata);
    /// <summary>
    /// Resolved target state. Before is null for an import. Removed holds the non-ATTDEF members to
    /// erase, RetiredAttributes their attribute references, AttributeDefinitions the kept ATTDEFs,
    /// and RetainedDefinitions the root handles in the captured state.
    /// </summary>
    sealed record Target(CadBlockDefinitionGeometry388.State? Before, Teigha.DatabaseServices.ObjectId[] Removed,
        Dictionary<Teigha.DatabaseServices.ObjectId, Teigha.DatabaseServices.ObjectId[]> RetiredAttributes,
        Teigha.DatabaseServices.ObjectId[] AttributeDefinitions, Teigha.DatabaseServices.ObjectId[] RetainedDefinitions,
        Teigha.Geometry.Point3d Origin, string Name);
    /// <summary>
    /// For each source symbol whose name already exists in the matching target table, records that
    /// target record's owner, name, type and metadata before cloning. Names not present in the
    /// target are skipped, because only existing records can be reused.
    /// </summary>
    static Dictionary<Teigha.DatabaseServices.ObjectId, SymbolWitness> ExistingSymbolWitnesses(
        Source source, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        var result = new Dictionary<Teigha.DatabaseServices.ObjectId, SymbolWitness>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var symbol in source.Symbols.Values)
        {
            cancel();
            var sourceRecord = (Teigha.DatabaseServices.SymbolTableRecord)source.Transaction.GetObject(
                symbol.Id, Teigha.DatabaseServices.OpenMode.ForRead);
            Teigha.DatabaseServices.ObjectId target;
            Teigha.DatabaseServices.SymbolTableRecord record;
            if (sourceRecord.GetType() == typeof(Teigha.DatabaseServices.LayerTableRecord))
            {
                var table = (Teigha.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId,
                    Teigha.DatabaseServices.OpenMode.ForRead);
                if (!table.Has(symbol.Name)) continue;
                target = table[symbol.Name];
            }
            else if (sourceRecord.GetType() == typeof(Teigha.DatabaseServices.LinetypeTableRecord))
            {
                var table = (Teigha.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId,
                    Teigha.DatabaseServices.OpenMode.ForRead);
                if (!table.Has(symbol.Name)) continue;
                target = table[symbol.Name];
            }
            else if (sourceRecord.GetType() == typeof(Teigha.DatabaseServices.TextStyleTableRecord))
            {
                var table = (Teigha.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId,
                    Teigha.DatabaseServices.OpenMode.ForRead);
                if (!table.Has(symbol.Name)) continue;
                target = table[symbol.Name];
            }
            else throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_BLOCK_LIBRARY",
                "A source symbol has no admitted native target table.");
            // Several source symbols resolving to one target record produce a single witness.
            if (result.ContainsKey(target)) continue;
            Need(Live(target) && tr.GetObject(target, Teigha.DatabaseServices.OpenMode.ForRead) is
                Teigha.DatabaseServices.SymbolTableRecord,
                "A potentially reused native target symbol is unavailable.");
            record = (Teigha.DatabaseServices.SymbolTableRecord)tr.GetObject(target,
                Teigha.DatabaseServices.OpenMode.ForRead);
            // The existing record must have exactly the same runtime type as the source record and
            // belong to the target database.
            Need(record.GetType() == sourceRecord.GetType() &&
                record.Database?.UnmanagedObject == db.UnmanagedObject,
                "A potentially reused target symbol has a different native type/database.");
            var metadata = Metadata(record, tr, cancel);
            budget.Add((Id(target), Id(record.OwnerId), record.Name, metadata));
            result.Add(target, new(target, record.OwnerId, record.Name,
                record.GetType().FullName!, metadata));
        }
        return result;
    }
    /// <summary>
    /// Validates the request and the target document and returns the target state. It is used by
    /// Admit, Preflight and twice by Execute, so it must not write.
    /// </summary>
    static Target ResolveTarget(NanoCAD.Contracts.StructureWriteArguments args, DocumentState state,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        Need(Handles(args), "Import/redefine one library DWG block in a separate structural request.",
            "INVALID_ARGUMENT");
        var edit = (NanoCAD.Contracts.LibraryBlockDwgEdit)args.Operations[0];
        var db = state.Document.Database;
        Need(db.Insunits == Teigha.DatabaseServices.UnitsValue.Millimeters,
            "Library blocks require a Millimeters target drawing; no unit conversion is performed.",
            "UNSUPPORTED_UNITS");
        // Import: the name must be free, and layer 0's state must pass RequireAttributeWrite. The
        // returned Target has no definition and the WCS origin.
        if (edit.Action == "import_block_dwg")
        {
            var table = (Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId,
                Teigha.DatabaseServices.OpenMode.ForRead);
            Need(!table.Has(edit.Name), "This block name already exists; choose a new name or explicitly redefine its current definition.",
                "BLOCK_EXISTS");
            var layers = (Teigha.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId,
                Teigha.DatabaseServices.OpenMode.ForRead);
            var layer0 = (Teigha.DatabaseServices.LayerTableRecord)tr.GetObject(layers["0"],
                Teigha.DatabaseServices.OpenMode.ForRead);
            new NanoCAD.Contracts.LayerWriteState(layer0.Name, layer0.ObjectId == db.Clayer,
                layer0.IsDependent, layer0.IsOff, layer0.IsFrozen, layer0.IsLocked).RequireAttributeWrite();
            return new(null, [], new Dictionary<Teigha.DatabaseServices.ObjectId, Teigha.DatabaseServices.ObjectId[]>(), [], [],
                Teigha.Geometry.Point3d.Origin, edit.Name);
        }
        // Redefinition: the definition handle must resolve to a planar, independent,
        // non-annotative block definition.
        var id = CadStructureWriter.Find(db, edit.DefinitionHandle);
        var block = CadBlockDefinitionGeometry388.Definition(id, db, tr, true);
        Plane(block.Origin);
        Independent(block);
        // This rejects an annotative target, as the other definition routes do.
        Need(block.Annotative != Teigha.DatabaseServices.AnnotativeStates.True,
            "An annotative target definition requires its owning context route.",
            "UNSUPPORTED_BLOCK_LIBRARY");
        var members = CadBlockDefinitionGeometry388.Members(block, db, tr, cancel);
        var retainedAttributes = new List<Teigha.DatabaseServices.ObjectId>();
        var retired = new List<Teigha.DatabaseServices.ObjectId>();
        var nested = new Dictionary<Teigha.DatabaseServices.ObjectId, Teigha.DatabaseServices.ObjectId[]>();
        foreach (var member in members)
        {
            cancel();
            var entity = (Teigha.DatabaseServices.Entity)tr.GetObject(member, Teigha.DatabaseServices.OpenMode.ForRead);
            // Only an exact AttributeDefinition is retained. Every other member must pass
            // RequireRetirement and is retired.
            if (entity.GetType() == typeof(Teigha.DatabaseServices.AttributeDefinition))
                retainedAttributes.Add(member);
            else
            {
                CadBlockDefinitionMembers392.RequireRetirement(entity, db, tr, cancel);
                retired.Add(member);
                // Attribute references of a retired nested reference are recorded so they can be
                // reported and checked as erased afterwards.
                if (entity is Teigha.DatabaseServices.BlockReference reference)
                    nested.Add(member, [.. reference.AttributeCollection.Cast<Teigha.DatabaseServices.ObjectId>()]);
            }
        }
        var before = CadBlockDefinitionGeometry388.Capture(id, [.. retired], db, tr, cancel, true, false, true, true);
        // The token of the captured state must equal the caller's expected token. Any change in
        // membership, metadata or consumers since inspection fails with
        // STALE_BLOCK_DEFINITION_TOKEN.
        Need(CadBlockDefinitionGeometry388.Token(before) == edit.ExpectedDefinitionToken,
            "Definition membership, metadata or actual consumers changed; refresh inspect_block.definition_membership.",
            "STALE_BLOCK_DEFINITION_TOKEN");
        // Retained definitions come from the header.root.handle of each entry in the captured
        // "definitions" array.
        var retained = before.Value.GetProperty("definitions").EnumerateArray()
            .Select(row => CadStructureWriter.Find(db, row.GetProperty("header").GetProperty("root")
                .GetProperty("handle").GetString()!)).ToArray();
        return new(before, retired.ToArray(), nested, retainedAttributes.ToArray(), retained,
            block.Origin, block.Name);
    }
    /// <summary>
    /// Runs target checks only, with no source read and no write.
    /// </summary>
    internal static void Admit(NanoCAD.Contracts.StructureWriteArguments args, DocumentState state,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        _ = ResolveTarget(args, state, tr, cancel);
    }
    /// <summary>
    /// Runs the same checks as the start of Execute, including the full source walk and the receipt
    /// size check, without writing. The source is disposed at the end.
    /// </summary>
    internal static void Preflight(NanoCAD.Contracts.StructureWriteArguments args, DocumentState state,
        Teigha.DatabaseServices.Transaction tr, Action cancel, Action<string>? checkpoint = null)
    {
        var target = ResolveTarget(args, state, tr, cancel);
        var edit = (NanoCAD.Contracts.LibraryBlockDwgEdit)args.Operations[0];
        using var source = new Source(edit, target.Before is null ? null : target.Origin, cancel, checkpoint);
        ProjectedReceipt(args, target, source, state.Document.Database, tr, cancel);
    }
    /// <summary>
    /// Builds the receipt Execute would return, with every id and every mapped symbol name at its
    /// largest size, and checks its serialized size before any native work begins.
    /// </summary>
    static void ProjectedReceipt(NanoCAD.Contracts.StructureWriteArguments args, Target target,
        Source source, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        // Every projected identity uses the largest handle so that the
        // capacity check bounds the final receipt.
        NanoCAD.Contracts.EntityRef Projected() => new(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
        // Redefinition keeps the target ATTDEFs, so a closed spline root is rejected when the
        // target has any. The source constructor cannot see this case.
        Need(target.AttributeDefinitions.Length == 0 || !source.Roots.Any(id =>
                source.Transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.Spline spline && spline.Closed),
            "Closed spline block members require an attribute-free definition; redefinition retains the target ATTDEFs.",
            "UNSUPPORTED_BLOCK_CONTENT");
        // Children use the roles and indices Execute produces: one per root, per root attribute,
        // per removed member and per removed nested attribute. Example: 2 roots with 3 attributes
        // on the first, plus 1 removed member, give 6 children.
        var children = source.Roots.Select((a, i) => new NanoCAD.Contracts.StructureChild(Projected(), "imported_member", i, null))
            .Concat(source.Roots.SelectMany((root, i) => source.Entities[root].Attributes.Select(id =>
                new NanoCAD.Contracts.StructureChild(Projected(), "imported_nested_attribute", i,
                    ((Teigha.DatabaseServices.AttributeReference)source.Transaction.GetObject(id,
                        Teigha.DatabaseServices.OpenMode.ForRead)).Tag))))
            .Concat(target.Removed.Select((a, i) => new NanoCAD.Contracts.StructureChild(Projected(), "retired_member", i, null)))
            .Concat(target.Removed.SelectMany((root, i) => target.RetiredAttributes.TryGetValue(root, out var attrs)
                ? attrs.Select(id => new NanoCAD.Contracts.StructureChild(Projected(), "retired_nested_attribute", i,
                    ((Teigha.DatabaseServices.AttributeReference)tr.GetObject(id,
                        Teigha.DatabaseServices.OpenMode.ForRead)).Tag)) : Enumerable.Empty<NanoCAD.Contracts.StructureChild>())).ToArray();
        // Each mapped symbol is projected with a name of the maximal length the target reports,
        // filled with U+FFFF. Capacities that are not positive or are above 40960 are rejected.
        var names = Teigha.DatabaseServices.SymbolUtilityServices.GetMaxSymbolNameLength(true,
            Teigha.DatabaseServices.SymbolUtilityServices.IsCompatibilityMode(db));
        Need(names > 0, "The target SDK did not report a positive native symbol-name capacity.",
            "UNSUPPORTED_BLOCK_LIBRARY");
        Need(names <= 40960,
            "Native symbol-name capacity exceeds the complete receipt byte budget.",
            "RESPONSE_LIMIT_EXCEEDED");
        string projectedName = new('\uFFFF', names);
        // Plain block references whose source XData lacks the creation-time application may gain
        // such a stamp during cloning. A placeholder creation-time receipt is projected for each
        // of them.
        var nativeCreationTimes = source.Entities.Values.Where(row =>
                source.Transaction.GetObject(row.Id, Teigha.DatabaseServices.OpenMode.ForRead).GetType() ==
                    typeof(Teigha.DatabaseServices.BlockReference) &&
                !NanoCAD.Contracts.LibraryBlockCreationTime.ContainsApplication(
                    row.Metadata.GetProperty("xdata")))
            .Select(row => new NanoCAD.Contracts.BlockLibraryNativeCreationTime(Id(row.Id),
                Projected(), Projected(), Projected(),
                "FFFFFFFFFFFFFFFF",
                NanoCAD.Contracts.Wire.Element(new object[]
                {
                    new { code = 1001, value = "mc3dCrTime" },
                    new { code = 1071, value = int.MinValue },
                    new { code = 1071, value = int.MinValue }
                }),
                true,
                "IMcBlockRef.CreationTime; exact native object/owner/current-document round-trips; target/owner/RegApp metadata and revision unchanged across two reads"))
            .ToArray();
        // The projected receipt must fit within 237568 serialized bytes. Execute checks the real
        // receipt against the same limit.
        NanoCAD.Contracts.SerializedCapacity357.Check(new NanoCAD.Contracts.ModifiedStructure(args.OperationId, "committed", false,
            [new(0, args.Operations[0].Operation, Projected(), "block_definition", target.Name,
                target.Before is null, [.. children])], "not_guaranteed", null, null, null, null, null,
            [
                new(source.Path, source.Sha256, Point(source.Base),
                    Point(target.Before is null ? source.Base : target.Origin), source.Roots.Length,
                    [.. source.ReceiptSymbols.Select(symbol => new NanoCAD.Contracts.BlockLibrarySymbolMapping(Id(symbol.Key),
                        symbol.Value, Projected(), projectedName))], [.. target.AttributeDefinitions.Select(a => Projected())],
                    [.. (target.Before?.References ?? Array.Empty<Teigha.DatabaseServices.ObjectId>()).Select(a => Projected())])
                    { native_creation_times = nativeCreationTimes.Length == 0 ? null : nativeCreationTimes }
            ]), 237568L, cancel);
    }
    /// <summary>
    /// Returns a copy of a source snapshot in which every source handle is replaced by its target
    /// handle from ids. Registered-application names are also replaced when applications is given.
    /// A handle with no mapping throws Mismatch. The metadata flag adds user handle fields to the
    /// rewritten keys.
    /// </summary>
    static System.Text.Json.JsonElement Mapped(
        System.Text.Json.JsonElement value,
        IReadOnlyDictionary<string, string> ids,
        IReadOnlyDictionary<string, string>? applications = null,
        bool metadata = false)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText())!;
        Walk(node);
        return NanoCAD.Contracts.Wire.Element(node);
        void Walk(System.Text.Json.Nodes.JsonNode? current)
        {
            if (current is System.Text.Json.Nodes.JsonArray array)
            {
                foreach (var child in array) Walk(child);
            }
            else if (current is System.Text.Json.Nodes.JsonObject obj)
            {
                // A "common" object's linetype is dropped on both sides, here and in Walk, so it
                // never takes part in the comparison.
                if (obj["common"] is System.Text.Json.Nodes.JsonObject common)
                    common.Remove("linetype");
                // Iterates over a copy because the loop assigns properties of the same object.
                foreach (var property in obj.ToArray())
                {
                    // In metadata mode, "extension" at the level that carries an "owned" array is
                    // mapped, and so are handle, owner_handle and extension_handle on objects that
                    // have a runtime_type.
                    var isUserHandlePayload = metadata &&
                        ((property.Key == "extension" &&
                          obj["owned"] is System.Text.Json.Nodes.JsonArray) ||
                         ((property.Key == "handle" || property.Key == "owner_handle" ||
                           property.Key == "extension_handle") &&
                          obj["runtime_type"] is not null));
                    // Example: {"layer":"2A"} with ids mapping "2A" to "1F3" becomes
                    // {"layer":"1F3"}. Non-string values under these keys are walked instead of
                    // mapped.
                    if ((property.Key is "style" or "layer" or "text_style" or
                        "definition" or "linetype" or "material" or "plot_id" ||
                        isUserHandlePayload) &&
                        property.Value is System.Text.Json.Nodes.JsonValue scalar &&
                        scalar.TryGetValue<string>(out var source))
                    {
                        Need(ids.TryGetValue(source, out var mapped),
                            "The native clone omitted a referenced source identifier mapping.", Mismatch);
                        obj[property.Key] = mapped;
                    }
                    // The stored display properties ("Base" of the preserved properties) name their
                    // linetype rather than hold its handle; they are compared as they are.
                    else if (property.Key != "Base") Walk(property.Value);
                }
                // Group code 1005 is the DXF XData database-handle code. Its value is rewritten
                // through MapHandleReference using the same ids.
                if (obj["code"] is System.Text.Json.Nodes.JsonValue codeValue &&
                    codeValue.TryGetValue<int>(out var code) && code == 1005)
                {
                    var mappedPayload = NanoCAD.Contracts.LibraryBlockMetadataReferences
                        .MapHandleReference(NanoCAD.Contracts.Wire.Element(obj), ids);
                    obj["value"] = System.Text.Json.Nodes.JsonNode.Parse(mappedPayload.GetProperty("value")
                        .GetRawText());
                }
                // When the application map is supplied, a 1001 application name is rewritten to
                // the name the target registered. A result without "value" leaves the entry
                // unchanged.
                if (obj["code"] is System.Text.Json.Nodes.JsonValue applicationCode &&
                    applicationCode.TryGetValue<int>(out var applicationXDataCode) &&
                    applicationXDataCode == 1001 && applications is not null)
                {
                    var mappedPayload = NanoCAD.Contracts.LibraryBlockMetadataReferences
                        .MapApplicationReference(NanoCAD.Contracts.Wire.Element(obj), applications);
                    if (mappedPayload.TryGetProperty("value", out var mapped))
                        obj["value"] = System.Text.Json.Nodes.JsonNode.Parse(mapped.GetRawText());
                }
                // ObjectId entries rendered from XData map their handle, and an unmapped handle
                // throws Mismatch.
                if (obj["native_type"]?.GetValue<string>() == "ObjectId" &&
                    obj["handle"] is System.Text.Json.Nodes.JsonValue handleValue &&
                    handleValue.TryGetValue<string>(out var xdataHandle))
                {
                    Need(ids.TryGetValue(xdataHandle, out var mappedHandle),
                        "Native XData omitted a referenced object identifier mapping.", Mismatch);
                    obj["handle"] = mappedHandle;
                }
                // Objects carrying bridge and document ids are reference objects whose handle is
                // also mapped.
                if (obj["bridge_instance_id"] is not null && obj["document_id"] is not null &&
                    obj["handle"] is System.Text.Json.Nodes.JsonValue styleValue &&
                    styleValue.TryGetValue<string>(out var styleHandle))
                {
                    Need(ids.TryGetValue(styleHandle, out var mappedStyle),
                        "A native multiline style reference mapping is unavailable.", Mismatch);
                    obj["handle"] = mappedStyle;
                }
            }
        }
    }
    /// <summary>
    /// Applies Walk to a target snapshot, so it gets the same linetype removal and 1005
    /// normalisation that Mapped gives the source side.
    /// </summary>
    static System.Text.Json.JsonElement Comparable(System.Text.Json.JsonElement value)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText())!;
        Walk(node);
        return NanoCAD.Contracts.Wire.Element(node);
    }
    /// <summary>
    /// Normalises a snapshot in place without any id map: it drops common.linetype and passes 1005
    /// payloads through MapHandleReference with a null map.
    /// </summary>
    internal static void Walk(System.Text.Json.Nodes.JsonNode? item)
    {
        if (item is System.Text.Json.Nodes.JsonArray array)
        {
            foreach (var child in array) Walk(child);
            return;
        }
        if (item is not System.Text.Json.Nodes.JsonObject obj) return;
        if (obj["common"] is System.Text.Json.Nodes.JsonObject common)
            common.Remove("linetype");
        if (obj["code"] is System.Text.Json.Nodes.JsonValue codeValue &&
            codeValue.TryGetValue<int>(out var code) && code == 1005)
        {
            var mappedPayload = NanoCAD.Contracts.LibraryBlockMetadataReferences
                .MapHandleReference(NanoCAD.Contracts.Wire.Element(obj), null);
            obj["value"] = System.Text.Json.Nodes.JsonNode.Parse(mappedPayload.GetProperty("value")
                .GetRawText());
        }
        foreach (var property in obj) Walk(property.Value);
    }
    /// <summary>
    /// Performs the write in one target transaction and returns either the committed receipt or an
    /// error. Once native work has started (changed is true), any failure reports an unknown
    /// outcome rather than its own code.
    /// </summary>
    internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.StructureWriteArguments args, DocumentState state,
        NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log)
    {
        // Declared outside the try so the handlers can dispose them. stage names the last step
        // reached and is reported in error details.
        Source? source = null; Teigha.DatabaseServices.Transaction? transaction = null;
        Teigha.DatabaseServices.BlockTableRecord? newDefinition = null;
        bool changed = false, commitAttempted = false; string stage = "resolve";
        // Logs a phase checkpoint. Logging failures are swallowed so tracing cannot fail the
        // write.
        void Trace(string phase)
        {
            try
            {
                log.Write(job.Operation, job.OriginalRequestId, "library_write_checkpoint", 0,
                    System.Text.Json.JsonSerializer.Serialize(new { phase,
                        expectedRevision = args.ExpectedRevision, documentRevision = state.Revision },
                        NanoCAD.Contracts.Wire.Json), job.OperationId);
            }
            catch (Exception) { }
        }
        // The request's document must still be the active document and writable. This is checked
        // before and after reading the source and again after the receipt check.
        void StableTarget()
        {
            Need(ReferenceEquals(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument, state.Document),
                "The original target document is no longer active.", "DOCUMENT_NOT_ACTIVE");
            Need(!state.Document.IsReadOnly, "The original target document became read-only.",
                "DOCUMENT_READ_ONLY");
        }
        NanoCAD.Contracts.EntityRef R(Teigha.DatabaseServices.ObjectId id) => new(args.BridgeId, args.DocumentId, Id(id));
        // Diagnostic description of a clone pair: both handles, types and owners, exact-class
        // observations for its role (or for a registered-application record), symbol evidence from
        // both sides, the pair flags and how the source side is classified.
        object Describe((Teigha.DatabaseServices.IdPair pair, Teigha.DatabaseServices.DBObject clone, Teigha.DatabaseServices.DBObject mapped) row,
            string role) => new
            { role, sourceHandle = Id(row.pair.Key), sourceType = row.clone.GetType().FullName,
              sourceOwner = MaybeId(row.clone.OwnerId), targetHandle = Id(row.pair.Value),
              targetType = row.mapped.GetType().FullName, targetOwner = MaybeId(row.mapped.OwnerId),
              sourceClass = ClassIdentity(row.clone, row.clone.GetType() ==
                typeof(Teigha.DatabaseServices.RegAppTableRecord) ? typeof(Teigha.DatabaseServices.RegAppTableRecord) : StorageType(role)).Observation,
              targetClass = ClassIdentity(row.mapped, row.clone.GetType() ==
                typeof(Teigha.DatabaseServices.RegAppTableRecord) ? typeof(Teigha.DatabaseServices.RegAppTableRecord) : StorageType(role)).Observation,
              sourceSymbol = SymbolEvidence(row.clone, source!.Transaction, job.CheckCancellation),
              targetSymbol = SymbolEvidence(row.mapped, transaction, job.CheckCancellation),
              clonedPair = row.pair.IsCloned, primaryPair = row.pair.IsPrimary,
              ownerPair = row.pair.IsOwnerTranslated,
              sourceEntity = source.Entities.ContainsKey(row.pair.Key),
              sourceDefinition = source.Definitions.ContainsKey(row.pair.Key),
              sourceStorage = source.Storages.ContainsKey(row.pair.Key),
              sourceModelSpace = row.pair.Key == source.ModelSpace,
              selectedOrReferencedSymbol = source.ConsumesMapping(row.pair.Key) };
        void Require(bool condition, string message,
            (Teigha.DatabaseServices.IdPair pair, Teigha.DatabaseServices.DBObject clone, Teigha.DatabaseServices.DBObject mapped) row, string role)
        {
            if (!condition) throw new NanoCAD.Contracts.DomainException(Mismatch, message, details: Describe(row, role));
        }
        try
        {
            StableTarget();
            var db = state.Document.Database;
            var edit = (NanoCAD.Contracts.LibraryBlockDwgEdit)args.Operations[0];
            transaction = db.TransactionManager.StartTransaction();
            // The first resolution supplies the origin for the source snapshots. It is resolved
            // again below after the slow file read.
            var before = ResolveTarget(args, state, transaction, job.CheckCancellation);
            stage = "source_validation";
            Trace("source_validation_before");
            // An import passes no origin, so the source offset is zero and roots are expected at
            // the library base.
            source = new(edit, before.Before is null ? null : before.Origin, job.CheckCancellation,
                Trace);
            Trace("source_validation_after");
            StableTarget();
            stage = "target_revalidation";
            Trace("target_revalidation_before");
            // The target is resolved again after the source DWG was read and
            // must keep its definition identity, name and base.
            var target = ResolveTarget(args, state, transaction, job.CheckCancellation);
            // For an import both Before values are null and compare equal, so only the name and
            // origin are compared.
            Need(target.Before?.Definition == before.Before?.Definition && target.Name == before.Name &&
                target.Origin.X == before.Origin.X && target.Origin.Y == before.Origin.Y &&
                target.Origin.Z == before.Origin.Z, "The target definition identity/name/base changed during source validation.",
                "STALE_BLOCK_DEFINITION_TOKEN");
            // The size check runs before any write, so an oversized receipt fails with nothing
            // changed.
            ProjectedReceipt(args, target, source, db, transaction, job.CheckCancellation);
            StableTarget();
            Trace("target_revalidation_after");
            // Both sets compare handle text case-insensitively.
            var originalDefinitions = target.RetainedDefinitions.Select(Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var changedBefore = target.Removed.Select(Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Snapshot of the retained part of the target graph, excluding members being replaced.
            // After mutation it must compare equal.
            System.Text.Json.JsonElement? invariant = target.Before is null ? null :
                CadBlockDefinitionMembers392.Retained(target.Before, changedBefore,
                    originalDefinitions);
            var layoutMarkers = LayoutBookendWitnesses(db, transaction, job.CheckCancellation);
            // The target definition's own bookends (redefinition only) and every layout's bookends
            // are captured now. VerifyStorageMapping requires them unchanged.
            var retainedMarkers = (target.Before is null ? Array.Empty<Storage>() :
                Bookends((Teigha.DatabaseServices.BlockTableRecord)transaction.GetObject(
                    target.Before.Definition, Teigha.DatabaseServices.OpenMode.ForRead), db,
                    transaction, job.CheckCancellation))
                .Concat(layoutMarkers).ToArray();
            var symbolWitnesses = ExistingSymbolWitnesses(source, db, transaction, job.CheckCancellation);
            var children = new List<NanoCAD.Contracts.StructureChild>();
            job.CheckCancellation();
            stage = "native_definition";
            // From here on any failure is reported as WRITE_OUTCOME_UNKNOWN, because native
            // objects may already have changed.
            changed = true;
            log.Write(job.Operation, job.OriginalRequestId, "block_library_started", 0, null,
                job.OperationId);
            Teigha.DatabaseServices.ObjectId definitionId;
            if (target.Before is null)
            {
                var table = (Teigha.DatabaseServices.BlockTable)transaction.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForWrite);
                // The new definition takes the library base as its origin and Millimeters as
                // units, so imported roots need no translation.
                newDefinition = new() { Name = target.Name, Origin = source.Base, Units = Teigha.DatabaseServices.UnitsValue.Millimeters };
                definitionId = table.Add(newDefinition);
                transaction.AddNewlyCreatedDBObject(newDefinition, true);
            }
            else
            {
                definitionId = target.Before.Definition;
            }
            stage = "native_wblock_clone";
            using var roots = new Teigha.DatabaseServices.ObjectIdCollection(source.Roots);
            var mapping = new Teigha.DatabaseServices.IdMapping();
            try
            {
                // Clones roots from the library database into the destination definition.
                // Conflicting symbol names get mangled names instead of replacing target records.
                // Deferred translation is off, so references are translated within this call.
                source.Database.WblockCloneObjects(roots, definitionId, mapping,
                        Teigha.DatabaseServices.DuplicateRecordCloning.MangleName, false);
                job.CheckCancellation();
                // Map throws Mismatch for any source id the clone did not report. The maps are
                // narrowed below as pairs are classified.
                var map = new Dictionary<Teigha.DatabaseServices.ObjectId, Teigha.DatabaseServices.ObjectId>();
                Teigha.DatabaseServices.ObjectId Map(Teigha.DatabaseServices.ObjectId id)
                {
                    Need(map.TryGetValue(id, out var mappedId),
                        "The native clone omitted a required source object mapping.", Mismatch);
                    return mappedId;
                }
                var handles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var applications = new Dictionary<string, string>(StringComparer.Ordinal);
                var symbols = new List<NanoCAD.Contracts.BlockLibrarySymbolMapping>();
                var pairs = new List<(
                    Teigha.DatabaseServices.IdPair pair, Teigha.DatabaseServices.DBObject clone,
                    Teigha.DatabaseServices.DBObject mapped)>();
                var nativeCreationTimes =
                    new Dictionary<Teigha.DatabaseServices.ObjectId,
                        NanoCAD.Contracts.BlockLibraryNativeCreationTime>();
                // Every reported pair must have a live source in the library database and a live
                // destination in the target database. The pairs are then indexed by id and by
                // handle text.
                foreach (Teigha.DatabaseServices.IdPair pair in mapping)
                {
                    job.CheckCancellation();
                    Need(Live(pair.Key) && pair.Key.Database?.UnmanagedObject == source.Database.UnmanagedObject &&
                        Live(pair.Value) && pair.Value.Database?.UnmanagedObject == db.UnmanagedObject,
                        "A native clone mapping has foreign/unavailable source or destination identity.", Mismatch);
                    map.Add(pair.Key, pair.Value);
                    handles.Add(Id(pair.Key), Id(pair.Value));
                    var cloned = source.Transaction.GetObject(pair.Key, Teigha.DatabaseServices.OpenMode.ForRead);
                    var mapped = transaction.GetObject(pair.Value, Teigha.DatabaseServices.OpenMode.ForRead);
                    pairs.Add((pair, cloned, mapped));
                    // Registered-application name pairs feed the 1001 rewriting in Mapped.
                    if (cloned is Teigha.DatabaseServices.RegAppTableRecord sourceApp &&
                        mapped is Teigha.DatabaseServices.RegAppTableRecord targetApp)
                        applications.Add(sourceApp.Name, targetApp.Name);
                }
                var automatic = new HashSet<Teigha.DatabaseServices.ObjectId>();
                stage = "native_storage_mapping";
                // Entities outside the collected set and its storages are candidates for sequence
                // terminators. Only exact SequenceEnd objects are admitted here, and other
                // entities are judged in the next loop.
                foreach (var row in pairs.Where(item =>
                    item.clone is Teigha.DatabaseServices.Entity &&
                    !source.Entities.ContainsKey(item.pair.Key) &&
                    !source.Storages.ContainsKey(item.pair.Key)))
                {
                    if (!ClassIdentity(row.clone, typeof(Teigha.DatabaseServices.SequenceEnd)).Exact) continue;
                    job.CheckCancellation();
                    var owner = row.clone.OwnerId;
                    // A terminator's owner must be a recorded source block reference. The mapped
                    // terminator must be an exact SequenceEnd owned by that reference's mapped
                    // counterpart.
                    Require(source.Entities.TryGetValue(owner, out var sourceOwner) &&
                        sourceOwner.Definition.HasValue && map.ContainsKey(owner) &&
                        row.mapped is Teigha.DatabaseServices.Entity &&
                        ClassIdentity(row.mapped, typeof(Teigha.DatabaseServices.SequenceEnd)).Exact &&
                        row.mapped.OwnerId == Map(owner),
                        "A mapped sequence terminator has no exact admitted source/mapped target occurrence owner.", row, "sequence_end");
                    var sourceRow = source.Transaction.GetObject(owner, Teigha.DatabaseServices.OpenMode.ForRead);
                    var targetRow = transaction.GetObject(Map(owner), Teigha.DatabaseServices.OpenMode.ForRead);
                    // Both occurrences must have the same exact type (BlockReference or
                    // MInsertBlock), and the mapped one must use the mapped definition.
                    // automatic.Add rejects a second terminator for the same owner.
                    Require((sourceRow.GetType() == typeof(Teigha.DatabaseServices.BlockReference) ||
                        sourceRow.GetType() == typeof(Teigha.DatabaseServices.MInsertBlock)) &&
                        targetRow.GetType() == sourceRow.GetType() && targetRow is Teigha.DatabaseServices.BlockReference mappedReference &&
                        mappedReference.BlockTableRecord == Map(sourceOwner!.Definition!.Value) && automatic.Add(owner),
                        "A mapped terminator has a changed occurrence type/definition or repeated actual owner.", row, "sequence_end");
                    try
                    {
                        // The terminator is captured from the source side and added to Storages,
                        // which also admits its layer and linetype. Any failure is rethrown as
                        // Mismatch with the pair described.
                        source.AddStorage(StorageState((Teigha.DatabaseServices.Entity)row.clone, owner,
                            "sequence_end", source.Database, source.Transaction, job.CheckCancellation));
                    }
                    catch (NanoCAD.Contracts.DomainException error)
                    {
                        throw new NanoCAD.Contracts.DomainException(Mismatch,
                            "The mapped native terminator data could not be completely verified.",
                            details: new { attempted = Describe(row, "sequence_end"), error = error.Error});
                    }
                }
                // Sequence terminators just added brought new storages and possibly new symbols,
                // whose references are checked now.
                source.ValidateStorageReferences();
                // Classifies each pair: layout correspondences and layout bookends are dropped
                // from the maps, and unconsumed matching symbols are excluded. Everything else
                // must be an admitted entity, storage, definition or symbol.
                foreach (var row in pairs)
                {
                    job.CheckCancellation();
                    // The model-space owner mapped onto the destination is the
                    // admitted root context.
                    var layoutContext = row.pair.Key == source.ModelSpace &&
                        row.pair.Value == definitionId &&
                        row.clone.GetType() == typeof(Teigha.DatabaseServices.BlockTableRecord) &&
                        row.mapped.GetType() == typeof(Teigha.DatabaseServices.BlockTableRecord);
                    // Incidental correspondence between layout spaces of the same kind, not cloned
                    // and not primary. Unless it is model space, a definition or a receipt symbol,
                    // it is removed from both maps.
                    var removableLayoutContext = !row.pair.IsCloned &&
                        !row.pair.IsPrimary && LayoutContext(row.clone,
                        source.Database, source.Transaction, out var sourceKind) &&
                        LayoutContext(row.mapped, db, transaction,
                        out var targetKind) && sourceKind == targetKind;
                    if (removableLayoutContext && row.pair.Key != source.ModelSpace &&
                        !source.Definitions.ContainsKey(row.pair.Key) &&
                        !source.ReceiptSymbols.ContainsKey(row.pair.Key))
                    {
                        map.Remove(row.pair.Key);
                        handles.Remove(Id(row.pair.Key));
                        continue;
                    }
                    // Incidental bookend pairs of layout spaces: both sides must be the same exact
                    // marker class, owned by layouts of the same kind, and be what each owner's
                    // getter returns. Such pairs are dropped from the maps.
                    var autoRelatedContext = !row.pair.IsCloned && !row.pair.IsPrimary &&
                        !source.Storages.ContainsKey(row.pair.Key) && row.clone is Teigha.DatabaseServices.Entity &&
                        row.mapped is Teigha.DatabaseServices.Entity &&
                        Live(row.clone.OwnerId) && Live(row.mapped.OwnerId);
                    if (autoRelatedContext)
                    {
                        var sourceOwner = source.Transaction.GetObject(row.clone.OwnerId,
                            Teigha.DatabaseServices.OpenMode.ForRead);
                        var targetOwner = transaction.GetObject(row.mapped.OwnerId,
                            Teigha.DatabaseServices.OpenMode.ForRead);
                        var begin = ClassIdentity(row.clone, typeof(Teigha.DatabaseServices.BlockBegin)).Exact &&
                            ClassIdentity(row.mapped, typeof(Teigha.DatabaseServices.BlockBegin)).Exact;
                        var end = !begin && ClassIdentity(row.clone, typeof(Teigha.DatabaseServices.BlockEnd)).Exact &&
                            ClassIdentity(row.mapped, typeof(Teigha.DatabaseServices.BlockEnd)).Exact;
                        autoRelatedContext = (begin || end) &&
                            LayoutContext(sourceOwner, source.Database, source.Transaction,
                                out var sourceOwnerLayoutKind) &&
                            LayoutContext(targetOwner, db, transaction, out var targetOwnerLayoutKind) &&
                            sourceOwnerLayoutKind == targetOwnerLayoutKind &&
                            (begin ? ((Teigha.DatabaseServices.BlockTableRecord)sourceOwner).BlockBeginId
                                : ((Teigha.DatabaseServices.BlockTableRecord)sourceOwner).BlockEndId) == row.pair.Key &&
                            (begin ? ((Teigha.DatabaseServices.BlockTableRecord)targetOwner).BlockBeginId
                                : ((Teigha.DatabaseServices.BlockTableRecord)targetOwner).BlockEndId) == row.pair.Value;
                    }
                    if (autoRelatedContext)
                    {
                        map.Remove(row.pair.Key); handles.Remove(Id(row.pair.Key));
                        continue;
                    }
                    // An unconsumed correspondence between ordinary symbols of the
                    // same type contributes no data/metadata and is excluded from
                    // every semantic map.
                    var retainedTargetSymbol = !row.pair.IsCloned &&
                        !row.pair.IsPrimary && !source.ConsumesMapping(row.pair.Key) &&
                        row.clone is Teigha.DatabaseServices.SymbolTableRecord sourceRecord &&
                        row.mapped is Teigha.DatabaseServices.SymbolTableRecord targetRecord &&
                        sourceRecord.GetType() == targetRecord.GetType() &&
                        OrdinarySymbolIndex(sourceRecord, source.Database, source.Transaction) &&
                        OrdinarySymbolIndex(targetRecord, db, transaction);
                    if (retainedTargetSymbol)
                    {
                        // Registered-application correspondences are logged before exclusion.
                        // Logging failures other than cancellation are ignored.
                        if (row.clone is Teigha.DatabaseServices.RegAppTableRecord)
                        {
                            try
                            {
                                log.Write(job.Operation, job.OriginalRequestId,
                                    "library_auxiliary_regapp_context", 0,
                                    System.Text.Json.JsonSerializer.Serialize(
                                        Describe(row, "unconsumed_registered_application_context"),
                                        NanoCAD.Contracts.Wire.Json), job.OperationId);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception) { }
                        }
                        NanoCAD.Contracts.LibraryBlockMetadataReferences
                            .ExcludeAuxiliaryCorrespondence(map, handles, applications,
                                row.pair.Key, Id(row.pair.Key),
                                (row.clone as Teigha.DatabaseServices.RegAppTableRecord)?.Name);
                        continue;
                    }
                    // Any remaining entity, block record or symbol pair outside the admitted
                    // categories fails with the pair described. Other object kinds pass these
                    // three checks.
                    Require(!(row.clone is Teigha.DatabaseServices.Entity) ||
                        source.Entities.ContainsKey(row.pair.Key) ||
                        source.Storages.ContainsKey(row.pair.Key), "Native cloning followed an unrequested geometry dependency outside the supported source graph.", row, "unclassified_geometry");
                    Require(!(row.clone is Teigha.DatabaseServices.BlockTableRecord) ||
                        source.Definitions.ContainsKey(row.pair.Key) ||
                        layoutContext ||
                        removableLayoutContext, "Native cloning followed an unrequested definition dependency outside the supported source graph.", row, "definition_or_model_space_owner");
                    Require(!(row.clone is Teigha.DatabaseServices.SymbolTableRecord) ||
                        source.ReceiptSymbols.ContainsKey(row.pair.Key) ||
                        layoutContext ||
                        removableLayoutContext, "Native cloning followed an unrequested named-symbol dependency outside the supported source graph.", row, "unclassified_symbol");
                    // Cloned symbols that received a different name in the target are reported as
                    // renamed mappings in the receipt.
                    if (!layoutContext && row.pair.IsCloned &&
                        row.clone is Teigha.DatabaseServices.SymbolTableRecord sourceSymbol &&
                        row.mapped is Teigha.DatabaseServices.SymbolTableRecord targetSymbol2 &&
                        sourceSymbol.Name != targetSymbol2.Name)
                        symbols.Add(new(Id(row.pair.Key), sourceSymbol.Name, R(row.pair.Value), targetSymbol2.Name));
                }
                bool storageClassEvidenceLogged = false;
                Teigha.DatabaseServices.ObjectId[] imported;
                // Checks every source marker's mapping, exact class, owner and data, and that
                // every retained marker is unchanged. It runs before root translation, inside each
                // post-mutation readback, and in the post-commit readback.
                void VerifyStorageMapping(Teigha.DatabaseServices.Transaction read)
                {
                    object? postCaptureClassEvidence = null;
                    var markerCount = 0;
                    // Each layout space whose markers were captured must still pass RequireSpace.
                    foreach (var occurrence in Enumerable.Distinct(layoutMarkers.Select(marker => marker.Owner)))
                    {
                        job.CheckCancellation();
                        CadBlockSpace.RequireSpace(db, read, occurrence);
                    }
                    foreach (var marker in source.Storages.Values)
                    {
                        // Only model-space markers may be missing from the mapping. A missing
                        // marker of a copied definition fails.
                        if (!map.ContainsKey(marker.Id))
                        {
                            if (marker.Owner != source.ModelSpace)
                                throw new NanoCAD.Contracts.DomainException(Mismatch,
                                    "The native clone omitted a required copied-definition storage marker mapping.",
                                    details: new { sourceHandle = Id(marker.Id), ownerHandle = Id(marker.Owner), role = marker.Role });
                            continue;
                        }
                        job.CheckCancellation();
                        var mappedId = Map(marker.Id); var markerPair = mapping.Lookup(marker.Id);
                        var cloned = source.Transaction.GetObject(marker.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                        var mapped = read.GetObject(mappedId, Teigha.DatabaseServices.OpenMode.ForRead);
                        var row = (markerPair, cloned, mapped);
                        Teigha.DatabaseServices.ObjectId owner;
                        // A mapped model-space marker must belong to the destination definition,
                        // or to a model-kind layout through a pair that is neither cloned nor
                        // primary.
                        if (marker.Owner == source.ModelSpace)
                        {
                            owner = mapped.OwnerId;
                            Require(owner == definitionId ||
                                    (Live(owner) && LayoutContext(read.GetObject(owner,
                                        Teigha.DatabaseServices.OpenMode.ForRead), db,
                                        read, out var marked) && marked == "model" &&
                                        !markerPair.IsCloned && !markerPair.IsPrimary),
                                "A source ModelSpace marker has neither the explicit destination nor a proven native model context owner.",
                                row, marker.Role);
                        }
                        else
                            owner = Map(marker.Owner);
                        var typeMatches = ClassIdentity(cloned,
                                StorageType(marker.Role)).Exact &&
                            ClassIdentity(mapped, StorageType(marker.Role)).Exact;
                        Require(typeMatches && mapped is Teigha.DatabaseServices.Entity &&
                                mapped.OwnerId == owner,
                            "A mapped storage marker changed native type or exact owner.",
                            row, marker.Role);
                        if (marker.Role == "sequence_end")
                        {
                            markerCount++;
                            postCaptureClassEvidence ??= Describe(row, marker.Role);
                        }
                        // The mapped bookend must be what its destination owner's getter returns.
                        if (marker.Role is "block_begin" or "block_end")
                        {
                            var targetBlock = (Teigha.DatabaseServices.BlockTableRecord)
                                read.GetObject(owner, Teigha.DatabaseServices.OpenMode.ForRead);
                            Require((marker.Role == "block_begin" ? targetBlock.BlockBeginId :
                                targetBlock.BlockEndId) == mappedId,
                                "A mapped bookend differs from its actual destination owner's native getter.",
                                row, marker.Role);
                        }
                        // Model-space markers are checked only for class, owner and getter, not
                        // for data.
                        if (marker.Owner == source.ModelSpace) continue;
                        var actual = StorageState((Teigha.DatabaseServices.Entity)mapped,
                            owner, marker.Role, db, read, job.CheckCancellation);
                        Require(NanoCAD.Contracts.BlockMoveGeometry.SameProperties(
                                Mapped(marker.Common, handles, applications), Comparable(actual.Common)),
                            "Native storage marker common data differs from its actual mapped source.",
                            row, marker.Role);
                        SameMetadata(Mapped(marker.Metadata, handles, applications, true), Comparable(actual.Metadata),
                            cloned, mapped, marker.Role + "_metadata",
                            "Native storage marker user metadata differs from its actual mapped source.");
                    }
                    // Retained markers must still be their owners' bookends, with identical raw
                    // data and equal metadata.
                    foreach (var marker in retainedMarkers)
                    {
                        var retained = (Teigha.DatabaseServices.Entity)read.GetObject(marker.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                        var actual = StorageState(retained, marker.Owner, marker.Role, db, read,
                            job.CheckCancellation);
                        var owner = (Teigha.DatabaseServices.BlockTableRecord)read.GetObject(marker.Owner,
                            Teigha.DatabaseServices.OpenMode.ForRead);
                        Need((marker.Role == "block_begin" ? owner.BlockBeginId : owner.BlockEndId) == marker.Id,
                            "Redefinition replaced a retained native target bookend.", Mismatch);
                        Exact(marker.Common, actual.Common,
                            "Redefinition changed retained target marker data.");
                        SameMetadata(marker.Metadata, actual.Metadata,
                            retained, retained, "retained_target_storage_metadata",
                            "Redefinition changed retained target marker metadata.",
                            scope: "Retained target metadata snapshot versus the current target object.");
                    }
                    // Class evidence for sequence terminators is logged at most once, on the first
                    // call that saw one.
                    if (!storageClassEvidenceLogged && postCaptureClassEvidence is not null)
                    {
                        try
                        {
                            log.Write(job.Operation, job.OriginalRequestId,
                                "library_storage_native_class_verified", 0,
                                System.Text.Json.JsonSerializer.Serialize(new
                            {
                                phase = "post_clone_storage_mapping", markerCount,
                                getterIdentitiesEqual = true, inverseMappingsEqual = true,
                                representative = postCaptureClassEvidence
                            }, NanoCAD.Contracts.Wire.Json), job.OperationId);
                        }
                        catch (Exception) { }
                        storageClassEvidenceLogged = true;
                    }
                }
                // Full readback of the destination through the given transaction. It is called
                // before commit in the write transaction and again after commit in a new read
                // transaction.
                void VerifyPostMutation(Teigha.DatabaseServices.Transaction read)
                {
                    var actualDestination = CadBlockDefinitionGeometry388.Definition(
                        definitionId, db, read, true);
                    Plane(actualDestination.Origin);
                    // An import keeps the library base as origin, and a redefinition keeps the
                    // target's own origin.
                    var actualBase = target.Before is null
                        ? source.Base : target.Origin;
                    Need(actualDestination.Name == target.Name &&
                        actualDestination.Origin.X == actualBase.X &&
                        actualDestination.Origin.Y == actualBase.Y &&
                        actualDestination.Origin.Z == actualBase.Z,
                        "The destination definition identity/name/base changed.", Mismatch);
                    var destinationMembers = CadBlockDefinitionGeometry388.Members(
                        actualDestination, db, read, job.CheckCancellation);
                    // The destination must hold the retained ATTDEFs followed by the imported
                    // roots, in exactly this order.
                    var expectedDestinationMembers = target.AttributeDefinitions
                        .Concat(imported).ToArray();
                    Need(destinationMembers.SequenceEqual(expectedDestinationMembers),
                        "The destination membership differs from retained ATTDEFs plus mapped source roots.",
                        Mismatch);
                    foreach (var entity in source.Entities.Values)
                    {
                        job.CheckCancellation();
                        var targetId = Map(entity.Id);
                        // Every recorded entity must have been cloned, not matched to an existing
                        // target object.
                        Need(mapping.Contains(entity.Id) && mapping.Lookup(entity.Id).IsCloned,
                            "A requested source entity was reused instead of cloned.", Mismatch);
                        var sourceValue = read.GetObject(targetId, Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.Entity;
                        var sourceClone = (Teigha.DatabaseServices.Entity)source.Transaction.GetObject(entity.Id, Teigha.DatabaseServices.OpenMode.ForRead);
                        // Roots must be owned by the destination, and every other entity by the
                        // mapped counterpart of its source owner.
                        Need(sourceValue is not null && sourceValue.GetType() == sourceClone.GetType() &&
                            sourceValue.OwnerId == (source.Roots.Contains(entity.Id) ? definitionId : Map(entity.Owner)),
                            "A mapped entity changed type or native owner.", Mismatch);
                        // The expected snapshot already includes the insertion offset, so it is
                        // compared with the target object at zero offset after the roots were
                        // moved.
                        Same(Mapped(entity.Expected, handles, applications), Comparable(Snapshot(sourceValue,
                            read, job.CheckCancellation, new(0, 0, 0))), "Mapped native geometry, display or owned attribute values differ from the source.");
                        var sourceMetadata = Mapped(entity.Metadata, handles, applications, true);
                        var actualMetadata = Metadata(sourceValue, read,
                            job.CheckCancellation);
                        var actualComparable = Comparable(actualMetadata);
                        NanoCAD.Contracts.BlockLibraryNativeCreationTime? creationTimeReceipt = null;
                        // A creation-time stamp added natively to a block
                        // reference gets a per-operation native receipt.
                        if (nativeCreationTimes.ContainsKey(targetId) ||
                            (!NanoCAD.Contracts.NativeMetadataEquality.Same(sourceMetadata, actualComparable) &&
                             !NanoCAD.Contracts.LibraryBlockCreationTime.ContainsApplication(
                                entity.Metadata.GetProperty("xdata")) &&
                             NanoCAD.Contracts.LibraryBlockCreationTime.ContainsApplication(
                                actualMetadata.GetProperty("xdata"))))
                        {
                            // Only an exact BlockReference may gain the stamp. An MInsertBlock or
                            // a derived type fails.
                            Need(sourceValue.GetType() == typeof(Teigha.DatabaseServices.BlockReference),
                                "A newly added creation-time field needs its exact supported native block-reference adapter.",
                                Mismatch);
                            var expectedFragment = entity.Metadata.GetProperty("xdata");
                            var receipt = CadLibraryCreationTime.Read(
                                args.BridgeId, args.DocumentId, Id(entity.Id),
                                expectedFragment, (Teigha.DatabaseServices.BlockReference)sourceValue,
                                actualMetadata, state, read, job.CheckCancellation,
                                item => Metadata(item, read, job.CheckCancellation));
                            creationTimeReceipt = receipt.Receipt;
                            // After commit, a stamp not observed in the pre-commit readback fails
                            // the check.
                            if (commitAttempted && !nativeCreationTimes.ContainsKey(targetId))
                                throw new NanoCAD.Contracts.DomainException(Mismatch,
                                    "A newly added native creation-time field was not observed before commit.",
                                    details: new
                                    {
                                        sourceHandle = Id(entity.Id), targetHandle = Id(targetId),
                                        nativeCreationTime = creationTimeReceipt
                                    });
                            try
                            {
                                // The stamp read back is merged into the expected XData, so the
                                // following full comparison still covers all other metadata.
                                var admissionMetadata = System.Text.Json.Nodes.JsonNode.Parse(
                                    sourceMetadata.GetRawText())!.AsObject();
                                admissionMetadata["xdata"] = System.Text.Json.Nodes.JsonNode.Parse(
                                    NanoCAD.Contracts.LibraryBlockCreationTime.ExpectedXData(
                                        sourceMetadata.GetProperty("xdata"), receipt.Stamp).GetRawText());
                                sourceMetadata = NanoCAD.Contracts.Wire.Element(admissionMetadata);
                            }
                            catch (NanoCAD.Contracts.DomainException admission)
                            {
                                throw new NanoCAD.Contracts.DomainException(Mismatch, admission.Error.message,
                                    details: new
                                    {
                                        sourceHandle = Id(entity.Id), targetHandle = Id(targetId),
                                        nativeCreationTime = creationTimeReceipt,
                                        firstDifference = NanoCAD.Contracts.LibraryBlockMetadataComparison
                                            .FirstDifference(sourceMetadata, actualComparable),
                                        error = admission.Error
                                    });
                            }
                        }
                        // On a second readback the new receipt must equal the one stored earlier
                        // for the same target object.
                        if (nativeCreationTimes.TryGetValue(targetId, out var expectedCreation))
                        {
                            SameMetadata(
                                NanoCAD.Contracts.Wire.Element(expectedCreation),
                                NanoCAD.Contracts.Wire.Element(creationTimeReceipt),
                                sourceClone, sourceValue, "native_creation_time_stability",
                                "The exact newly added native creation-time field changed across readbacks.",
                                "Per-operation native creation-time witness for the same actual target ObjectId.",
                                creationTimeReceipt);
                        }
                        SameMetadata(sourceMetadata, actualComparable, sourceClone,
                            sourceValue, "entity_metadata",
                            "Native cloned entity user metadata differs from its actual mapped source.",
                            scope: "Fully mapped source metadata versus actual destination metadata; one differing JSON pointer is reported.",
                            nativeCreationTime: creationTimeReceipt);
                        if (creationTimeReceipt is not null)
                        {
                            // Publish an actual per-operation receipt only
                            // after the complete mapping and final native
                            // metadata comparison preserve its identity.
                            var firstCreationTimeReceipt = !nativeCreationTimes.ContainsKey(targetId);
                            // The receipt is stored, and logged the first time, only after the
                            // full metadata comparison has passed.
                            nativeCreationTimes[targetId] = creationTimeReceipt;
                            if (firstCreationTimeReceipt)
                            {
                                try
                                {
                                    log.Write(job.Operation, job.OriginalRequestId,
                                        "library_native_creation_time_verified", 0,
                                        System.Text.Json.JsonSerializer.Serialize(new
                                        {
                                            stage, receipt = creationTimeReceipt
                                        }, NanoCAD.Contracts.Wire.Json), job.OperationId);
                                }
                                catch (Exception) { }
                            }
                        }
                        if (sourceValue is Teigha.DatabaseServices.BlockReference nestedReference)
                        {
                            var nestedDefinition = nestedReference.BlockTableRecord;
                            // A nested reference must use the mapped definition and own the mapped
                            // attribute references in the source order.
                            Need(nestedDefinition == Map(entity.Definition!.Value) &&
                                System.Linq.Enumerable.SequenceEqual(
                                    nestedReference.AttributeCollection.Cast<Teigha.DatabaseServices.ObjectId>(),
                                    entity.Attributes.Select(Map)),
                                "A cloned nested reference has different actual definition/attribute identities.", Mismatch);
                        }
                    }
                    foreach (var definition in source.Definitions.Values)
                    {
                        job.CheckCancellation();
                        var mappedDefinition = CadBlockDefinitionGeometry388.Definition(Map(definition.Id), db, read, false);
                        // Nested definitions must be cloned, not reused, with their members mapped
                        // in the same order.
                        Need(mapping.Lookup(definition.Id).IsCloned && CadBlockDefinitionGeometry388.Members(mappedDefinition, db, read, job.CheckCancellation).SequenceEqual(
                            definition.Members.Select(Map)), "A nested source definition was reused or its mapped membership changed.", Mismatch);
                        Same(definition.Value, DefinitionValue(mappedDefinition), "A cloned nested definition base/units/scaling changed.");
                        SameMetadata(Mapped(definition.Metadata, handles, applications, true),
                            Comparable(Metadata(mappedDefinition, read, job.CheckCancellation)),
                            source.Transaction.GetObject(definition.Id, Teigha.DatabaseServices.OpenMode.ForRead),
                            mappedDefinition, "definition_metadata",
                            "Native cloned definition user metadata differs from its actual mapped source.");
                    }
                    foreach (var symbol in source.Symbols.Values)
                    {
                        job.CheckCancellation();
                        Need(read.GetObject(Map(symbol.Id), Teigha.DatabaseServices.OpenMode.ForRead) is
                            Teigha.DatabaseServices.SymbolTableRecord,
                            "A referenced source symbol did not map to a native target symbol.", Mismatch);
                        var mappedSymbol = (Teigha.DatabaseServices.SymbolTableRecord)read.GetObject(
                            Map(symbol.Id), Teigha.DatabaseServices.OpenMode.ForRead);
                        Same(Mapped(symbol.Value, handles, applications), Comparable(SymbolValue(mappedSymbol,
                            job.CheckCancellation)), "A mapped source symbol has different native appearance semantics.");
                        var symbolPair = mapping.Lookup(symbol.Id);
                        // A reused target symbol needs a pre-clone witness and must keep its
                        // owner, name, type and metadata.
                        if (!symbolPair.IsCloned)
                        {
                            Need(symbolWitnesses.TryGetValue(mappedSymbol.ObjectId, out var pre),
                                "A reused target symbol has no exact pre-clone user-data witness.",
                                Mismatch);
                            Need(mappedSymbol.OwnerId == pre.Owner &&
                                mappedSymbol.Name == pre.Name &&
                                mappedSymbol.GetType().FullName == pre.RuntimeType,
                                "Native symbol reuse changed the actual preexisting target identity, type, owner or name.",
                                Mismatch);
                            SameMetadata(pre.Metadata,
                                Metadata(mappedSymbol, read, job.CheckCancellation),
                                mappedSymbol, mappedSymbol, "retained_target_symbol_metadata",
                                "Native symbol reuse changed retained target-only user metadata.",
                                "Pre-clone target-only metadata snapshot versus the current reused target symbol.");
                        }
                        symbolPair = mapping.Lookup(symbol.Id);
                        // Metadata is compared for cloned symbols and for reused symbols whose
                        // source carries any payload. Otherwise a reused record is not required to
                        // match the source's empty metadata.
                        if (symbolPair.IsCloned || HasMetadataPayload(symbol.Metadata))
                        {
                            var sourceMetadata = Mapped(symbol.Metadata, handles,
                                applications, true);
                            SameMetadata(sourceMetadata,
                                Comparable(Metadata(mappedSymbol, read,
                                    job.CheckCancellation)),
                                source.Transaction.GetObject(symbol.Id,
                                    Teigha.DatabaseServices.OpenMode.ForRead),
                                mappedSymbol, "symbol_metadata",
                                "Native cloned/referenced symbol user metadata differs from its actual mapped source.");
                        }
                    }
                    VerifyStorageMapping(read);
                    // Retired members must be erased yet still owned by the destination
                    // definition, read with erased objects allowed.
                    foreach (var removed in target.Removed)
                    {
                        job.CheckCancellation();
                        Need(removed.IsErased || removed.IsEffectivelyErased, "A replaced target member remains live.", Mismatch);
                        Need(read.GetObject(removed, Teigha.DatabaseServices.OpenMode.ForRead, true).OwnerId == definitionId,
                            "A retired target member changed owner.", Mismatch);
                    }
                    // Attribute references of retired nested references must be erased and keep
                    // their occurrence as owner.
                    foreach (var removedOccurrence in target.RetiredAttributes)
                        foreach (var owned in removedOccurrence.Value)
                        {
                            job.CheckCancellation();
                            Need(owned.IsErased || owned.IsEffectivelyErased,
                                "A retired nested occurrence retained a live owned attribute.", Mismatch);
                            Need(read.GetObject(owned, Teigha.DatabaseServices.OpenMode.ForRead,
                                    true) is Teigha.DatabaseServices.AttributeReference attributeReference &&
                                attributeReference.OwnerId == removedOccurrence.Key,
                                "A retired nested attribute changed native owner/type.", Mismatch);
                        }
                    // Redefinition: the retained graph, recaptured with the erased members and the
                    // imported roots treated as changed, must equal the pre-clone invariant.
                    if (target.Before is not null)
                    {
                        var retainedDefinition = CadBlockDefinitionGeometry388.Capture(definitionId,
                           [], db, read, job.CheckCancellation, true, false, true, true,
                           target.RetainedDefinitions);
                        SameMetadata(invariant!.Value,
                            CadBlockDefinitionMembers392.Retained(retainedDefinition, changedBefore,
                                originalDefinitions), actualDestination, actualDestination,
                            "retained_target_graph",
                            "Redefinition changed a retained definition/ATTDEF/consumer/occurrence attribute.",
                            "Retained target graph snapshot versus the current target graph; geometry numbers and metadata integer lexemes remain exact.");
                    }
                    else
                    {
                        // Import: a hypothetical insertion at (0,0) on layer "0", with zero
                        // rotation, unit scale and no attribute values, must resolve against the
                        // new definition in model space. Its warnings are added to the result.
                        var add = new NanoCAD.Contracts.InsertBlockEdit(Id(definitionId), new(0, 0), "0", 0, 1,
                            new SortedDictionary<string, string>(StringComparer.Ordinal));
                        var table = (Teigha.DatabaseServices.BlockTable)read.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                        CadBlockWriter.Resolve(add, db, read, table[Teigha.DatabaseServices.BlockTableRecord.ModelSpace],
                            id => { var l = (Teigha.DatabaseServices.LayerTableRecord)read.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                                return new(l.Name, id == db.Clayer, l.IsDependent, l.IsOff, l.IsFrozen, l.IsLocked); },
                            job.CheckCancellation, warning => source.Warnings.Add(warning), false);
                    }
                    source.Verify();
                }
                // First mapping check, done in the write transaction before any object is moved or
                // erased.
                VerifyStorageMapping(transaction);
                // Destination ids of the roots, in source root order.
                imported = source.Roots.Select(Map).ToArray();
                // Transform every imported root exactly once before
                // retirement; model-space insertion remains a zero offset.
                stage = "native_root_translation";
                // Example: a target origin of (100,50,0) and a library base of (10,10,0) move each
                // imported root by (90,40,0). An import gives zero and moves nothing.
                var translation = (target.Before is null ? source.Base : target.Origin) - source.Base;
                if (translation.Length > 0)
                    foreach (var id in imported)
                    {
                        job.CheckCancellation();
                        ((Teigha.DatabaseServices.Entity)transaction.GetObject(id,
                            Teigha.DatabaseServices.OpenMode.ForWrite)).TransformBy(
                            Teigha.Geometry.Matrix3d.Displacement(translation));
                    }
                stage = "native_retirement";
                // Retirement rechecks each member while it is open for write. Attribute children
                // are recorded before Erase, and each child's index is the member's position in
                // Removed.
                foreach (var id in target.Removed)
                {
                    job.CheckCancellation();
                    var entity = (Teigha.DatabaseServices.Entity)transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForWrite);
                    CadBlockDefinitionMembers392.RequireRetirement(entity, db, transaction,
                        job.CheckCancellation);
                    if (entity is Teigha.DatabaseServices.BlockReference old)
                        foreach (Teigha.DatabaseServices.ObjectId attr in old.AttributeCollection)
                            children.Add(new(R(attr), "retired_nested_attribute", Array.IndexOf(target.Removed, id),
                                ((Teigha.DatabaseServices.AttributeReference)transaction.GetObject(attr,
                                    Teigha.DatabaseServices.OpenMode.ForRead)).Tag));
                    entity.Erase(true);
                    children.Add(new(R(id), "retired_member", Array.IndexOf(target.Removed, id), null));
                }
                // Imported roots now count as changed, so the retained-graph comparison ignores
                // them.
                foreach (var id in imported) changedBefore.Add(Id(id));
                // Existing references are marked graphics-modified so they are redrawn with the
                // new definition content.
                foreach (var id in target.Before?.References ?? Array.Empty<Teigha.DatabaseServices.ObjectId>())
                {
                    job.CheckCancellation();
                    ((Teigha.DatabaseServices.Entity)transaction.GetObject(id, Teigha.DatabaseServices.OpenMode.ForWrite)).RecordGraphicsModified(true);
                }
                stage = "native_readback";
                VerifyPostMutation(transaction);
                // Imported children are listed after retired ones, indexed by root position.
                foreach (var root in source.Roots)
                    children.Add(new(R(Map(root)), "imported_member", Array.IndexOf(source.Roots, root), null));
                foreach (var root in source.Roots)
                    foreach (var attr in source.Entities[root].Attributes)
                        children.Add(new(R(Map(attr)), "imported_nested_attribute", Array.IndexOf(source.Roots, root),
                            ((Teigha.DatabaseServices.AttributeReference)source.Transaction.GetObject(attr,
                                Teigha.DatabaseServices.OpenMode.ForRead)).Tag));
                var dwg = new NanoCAD.Contracts.BlockLibraryDwgResult(source.Path, source.Sha256,
                    Point(source.Base), Point(target.Before is null ? source.Base : target.Origin), source.Roots.Length,
                    [.. symbols], [.. target.AttributeDefinitions.Select(R)],
                    [.. (target.Before?.References ?? Array.Empty<Teigha.DatabaseServices.ObjectId>()).Select(R)])
                { native_creation_times = nativeCreationTimes.Count == 0 ? null :
                    nativeCreationTimes.Values.ToArray() };
                var receipt = new NanoCAD.Contracts.ModifiedStructure(args.OperationId, "committed", false,
                    [new(0, edit.Operation, R(definitionId), "block_definition", target.Name, target.Before is null, [.. children])],
                    "not_guaranteed", null, null, null, null, null, [dwg]);
                // Same size limit as the projected receipt, now with real ids and names.
                NanoCAD.Contracts.SerializedCapacity357.Check(receipt,
                    237568L, job.CheckCancellation);
                // There is no write-session cancellation/journal callback
                // after this final check. The transaction either commits here
                // or rolls back in the outer handler.
                job.CheckCancellation(); stage = "commit"; job.BeginCommit(); commitAttempted = true;
                transaction.Commit(); transaction.Dispose(); transaction = null;
                stage = "postcommit_readback";
                // A failure in this post-commit readback reaches the handler with changed and
                // commitAttempted set.
                using (var read = db.TransactionManager.StartTransaction()) VerifyPostMutation(read);
                var result = NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, receipt, context,
                    [.. new[] { Warning,
                        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." },
                        .. source.Warnings]);
                // The result is recorded with the job before it is returned.
                job.RecordCommit(result); return result;
            }
            finally
            {
                // The id mapping is released on success and on failure.
                mapping.Dispose();
            }
        }
        catch (Exception error)
        {
            // If the job already holds a committed result, that result is returned instead of an
            // error.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? disposalError = null;
            // A failure while disposing the open transaction does not replace the original error.
            // Only its type name is added to the details.
            try { transaction?.Dispose(); } catch (Exception disposeError) { disposalError = disposeError; }
            string code = error is NanoCAD.Contracts.DomainException d ? d.Error.code :
                error is OperationCanceledException ? "CANCELLED" :
                "BLOCK_LIBRARY_FAILED";
            // Failures before native work keep their own code and message with outcome
            // "not_started". Later failures report WRITE_OUTCOME_UNKNOWN with outcome "unknown"
            // and keep the original code, stage and details.
            return job.Error(changed ? "WRITE_OUTCOME_UNKNOWN" : code, changed ?
                    "Native DWG block cloning/redefinition started, but its complete outcome is unverified; inspect the named definition, target consumers and actual native objects before dependent writes." : error.Message,
                    changed ? "unknown" : "not_started", context, new
                    { errorCode = code, stage, commitAttempted, message = error.Message,
                        details = (error as NanoCAD.Contracts.DomainException)?.Error.details,
                        disposalError = disposalError?.GetType().Name }) with { warnings = [Warning,
                "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
        finally
        {
            try
            {
                // Nested finally blocks make the source disposed even if disposing the new
                // definition throws.
                newDefinition?.Dispose();
            }
            finally
            {
                source?.Dispose();
            }
        }
    }
}
