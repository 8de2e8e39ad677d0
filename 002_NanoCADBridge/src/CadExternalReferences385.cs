/*
 * Reads and edits native external references in a NanoCAD drawing: xref block insertions, raster
 * images and DWF/DGN/PDF underlays, together with their definitions. Read and ReadDefinition build
 * JSON snapshots and hash them into reference tokens, which are issued only when the eligibility
 * checks on the definition, the root entity and the owning space pass. A write runs in stages.
 * Batch rejects conflicting operations across the request, Preview checks the source and
 * pre-allocates underlay objects, and Apply mutates inside a transaction, comparing live snapshots
 * with the Resolved preflight snapshots before and after each change. Source files are
 * fingerprinted by length and SHA-256 and rechecked around the write. Project builds the expected
 * change record without touching the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static partial class CadExternalReferences385
{
    /// <summary>
    /// Throws DomainException with the given code and message when the condition is false.
    /// DoesNotReturnIf(false) lets the compiler treat the checked condition as true after the call.
    /// The default code OUT_OF_SCOPE is used for eligibility failures, and callers pass a specific
    /// code for read, conflict or native-call failures.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "OUT_OF_SCOPE")
    {
        if (!value) throw new DomainException(code, message);
    }

    /// <summary>
    /// An id counts as live only when it is non-null, valid, and neither erased nor effectively
    /// erased. Every lookup below applies this test before opening an object, so erased entries are
    /// either skipped or rejected.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Normalized string form of an object handle. Snapshots, tokens and ordinal sorting all use
    /// this form, so two reads of the same object yield identical text.
    /// </summary>
    private static string Handle(ObjectId id)
        => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Wraps a handle in an EntityRef that reuses the caller's bridge instance and document, so
    /// returned refs point into the same session as the request.
    /// </summary>
    private static EntityRef Ref(ObjectId id, EntityRef context)
        => new(context.bridge_instance_id, context.document_id, Handle(id));

    /// <summary>
    /// Checks cancellation, converts the value through Wire.Element, and measures its Wire.Json
    /// serialization. Anything over 229376 bytes raises RESPONSE_LIMIT_EXCEEDED instead of trimming
    /// a list, so a snapshot is either complete or absent. The returned element is what Token and
    /// Exact operate on.
    /// </summary>
    private static JsonElement Element(object value, Action cancel)
    {
        cancel();
        var element = Wire.Element(value);
        Need(JsonSerializer.SerializeToUtf8Bytes(element, Wire.Json).Length <= 229376,
            "Reference snapshot exceeds the actual response-byte budget; no reference count was truncated.", "RESPONSE_LIMIT_EXCEEDED");
        return element;
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the element's Wire.Json bytes. Equal snapshots give equal tokens,
    /// which lets a token handed to a client be tied to the exact state that was read.
    /// </summary>
    private static string Token(JsonElement value)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
    /// <summary>
    /// Compares raw JSON text. Property order and number formatting therefore matter, so both sides
    /// must come from the same snapshot builder, such as Root or DefinitionState.
    /// </summary>
    private static bool Exact(JsonElement a, JsonElement b)
        => a.GetRawText() == b.GetRawText();
    /// <summary>
    /// Rejects NaN and infinities with OBJECT_READ_FAILED. Because -0.0 == 0 is true, negative zero
    /// is returned as the literal 0, so -0.0 and 0.0 serialize the same and cannot make Exact or
    /// Token differ.
    /// </summary>
    private static double N(double value)
    {
        Need(double.IsFinite(value), "Reference geometry contains a non-finite number.", "OBJECT_READ_FAILED");
        return value == 0 ? 0 : value;
    }
    /// <summary>
    /// Converts a point to a three-element array, passing each coordinate through N so non-finite
    /// values fail and negative zero is folded.
    /// </summary>
    private static double[] P(Point3d p) => [N(p.X), N(p.Y), N(p.Z)];
    /// <summary>
    /// Same conversion as P, applied to a vector such as a normal.
    /// </summary>
    private static double[] V(Vector3d v) => [N(v.X), N(v.Y), N(v.Z)];
    /// <summary>
    /// Captures the user-owned state that an edit must not disturb: the field flag, the XData
    /// buffer, persistent reactor handles and native-owned metadata. Reactor handles are sorted
    /// ordinally, so enumeration order cannot change the snapshot.
    /// </summary>
    private static object User(DBObject item, Transaction tr, Action cancel)
    {
        // The XData buffer and reactor collection are disposed when the method returns. A null
        // buffer is recorded as null rather than as an empty list.
        using var buffer = item.XData;
        using var reactors = item.GetPersistentReactorIds();
        return new
        {
            has_fields = item.HasFields,
            buffer = buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, _ => cancel(), "buffer"),
            reactors = reactors.Cast<ObjectId>().Select(Handle).OrderBy(h => h, StringComparer.Ordinal).ToArray(),
            metadata = NativeOwnedMetadata.Capture(item, tr, cancel)
        };
    }
    /// <summary>
    /// A root entity is eligible only when it has no fields, belongs to the given database, and
    /// each of its persistent reactors is a RasterImage's own live ReactorId from that same
    /// database. For example, a raster whose only reactor is its image reactor passes, while a
    /// BlockReference with any reactor fails.
    /// </summary>
    private static void RequireRoot(Entity entity, Database db, Transaction tr)
    {
        Need(!entity.HasFields, "Field-bearing reference roots need their field-owning operation.", "OUT_OF_SCOPE");
        using var reactors = entity.GetPersistentReactorIds();
        foreach (ObjectId reactor in reactors)
        {
            // This condition is false for every reactor of a non-raster entity, so any reactor on
            // an xref or underlay root rejects it.
            bool root = entity is RasterImage image && reactor == image.ReactorId && Live(reactor)
                && tr.GetObject(reactor, OpenMode.ForRead).Database?.UnmanagedObject == db.UnmanagedObject;
            Need(root, "Reference root has an unclassified persistent dependency; use its owning operation.");
        }
        // The database check runs after the reactor loop, so a root from another database may
        // first be rejected for one of its reactors.
        Need(entity.Database is not null && entity.Database.UnmanagedObject == db.UnmanagedObject, "Reference root belongs to another database.");
    }

    /// <summary>
    /// Matches exact runtime types with GetType(), so subclasses of these five types are rejected
    /// with UNSUPPORTED_ENTITY_TYPE rather than being mapped to a kind.
    /// </summary>
    internal static string Kind(Entity entity) => entity.GetType() == typeof(BlockReference) ? "xref"
        : entity.GetType() == typeof(RasterImage) ? "raster_image"
        : entity.GetType() == typeof(DwfReference) ? "dwf"
        : entity.GetType() == typeof(DgnReference) ? "dgn"
        : entity.GetType() == typeof(PdfReference) ? "pdf"
        : throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Expected a native Xref insertion, RasterImage or DWF/DGN/PDF underlay reference.");
    /// <summary>
    /// Returns the definition id for each family: block table record, image definition or underlay
    /// definition. Any other entity yields ObjectId.Null, which Live rejects.
    /// </summary>
    private static ObjectId Definition(Entity entity) => entity switch
    {
        BlockReference reference => reference.BlockTableRecord,
        RasterImage image => image.ImageDefId,
        UnderlayReference underlay => underlay.DefinitionId,
        _ => ObjectId.Null
    };
    /// <summary>
    /// Named-object dictionary key for underlay definitions. Any kind other than dwf or dgn maps to
    /// the PdfDefinition key.
    /// </summary>
    private static string DictionaryKey(string kind) => UnderlayDefinition.GetDictionaryKey(kind == "dwf" ? typeof(DwfDefinition)
        : kind == "dgn" ? typeof(DgnDefinition) : typeof(PdfDefinition));
    /// <summary>
    /// Verifies that a definition is live, belongs to this database and has the native shape for
    /// its kind, then returns it opened for read. The default error code OUT_OF_SCOPE marks the
    /// definition as ineligible for editing.
    /// </summary>
    private static DBObject RequireDefinition(ObjectId id, string kind, Database db, Transaction tr)
    {
        Need(Live(id), "The reference definition is unavailable.");
        DBObject item = tr.GetObject(id, OpenMode.ForRead);
        Need(item.Database is not null && item.Database.UnmanagedObject == db.UnmanagedObject, "Reference definition belongs to another database.");
        if (kind == "xref")
        {
            // The exact-type check excludes subclasses of BlockTableRecord, and the cast that
            // follows cannot fail.
            Need(item.GetType() == typeof(BlockTableRecord) && item is BlockTableRecord, "Expected a native xref block definition.");
            var block = (BlockTableRecord)item;
            // Accepts only a top-level xref or overlay block owned by the block table that is not
            // a layout, not anonymous and not dynamic. A name containing '|' is rejected, which
            // excludes dependent definitions.
            Need(block.OwnerId == db.BlockTableId && !block.IsLayout && !block.IsAnonymous && !block.IsDynamicBlock
                && !block.Name.Contains('|') && (block.IsFromExternalReference || block.IsFromOverlayReference),
                "Only a direct host-owned xref definition is eligible; nested/dependent definitions need their owning host.");
            return item;
        }
        Type expected = kind == "raster_image" ? typeof(RasterImageDef)
            : kind == "dwf" ? typeof(DwfDefinition) : kind == "dgn" ? typeof(DgnDefinition) : typeof(PdfDefinition);
        // Raster and underlay definitions must have the exact expected type and be owned by the
        // live dictionary that ExistingDictionary returns for the kind.
        ObjectId dictionary = ExistingDictionary(db, tr, kind);
        Need(item.GetType() == expected && Live(dictionary) && item.OwnerId == dictionary,
            "Reference definition has an unexpected native type or dictionary owner.");
        var map = (DBDictionary)tr.GetObject(dictionary, OpenMode.ForRead);
        // The dictionary itself must hang off the named-objects dictionary and hold exactly one
        // entry pointing at the definition. Zero entries or duplicate entries both fail.
        Need(map.OwnerId == db.NamedObjectsDictionaryId
            && map.Cast<DBDictionaryEntry>().Count(entry => entry.Value == id) == 1,
            "Reference definition is not indexed exactly once by its native dictionary.");
        return item;
    }
    /// <summary>
    /// Scans every block table record, including layouts and ordinary blocks, for occurrences bound
    /// to the definition. In strict mode, a single occurrence nested in an ordinary block, or of a
    /// derived type, fails the whole scan. The non-strict mode only collects handles.
    /// </summary>
    private static ObjectId[] References(ObjectId definition, string kind, Database db, Transaction tr, Action cancel, bool strict = true)
    {
        var result = new List<ObjectId>();
        // Byte budget for the handle list. It starts at 1024 and adds each handle's JSON size plus
        // one separator, so a handle serialized as five bytes adds six. Passing 229376 fails with
        // RESPONSE_LIMIT_EXCEEDED.
        long bytes = 1024L;
        foreach (ObjectId tableId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            cancel();
            if (!Live(tableId)) continue;
            var table = (BlockTableRecord)tr.GetObject(tableId, OpenMode.ForRead);
            foreach (ObjectId id in table)
            {
                cancel();
                if (!Live(id) || tr.GetObject(id, OpenMode.ForRead) is not Entity candidate) continue;
                // The family test uses is, so derived types still match here. Only the strict Kind
                // check narrows a match to the exact native type.
                bool binding = kind == "xref" ? candidate is BlockReference
                    : kind == "raster_image" ? candidate is RasterImage : candidate is UnderlayReference;
                if (!binding || Definition(candidate) != definition) continue;
                if (strict)
                {
                    // Strict mode requires the exact kind and a layout owned by the block table,
                    // then lets CadBlockSpace.RequireSpace apply its own space rules.
                    Need(Kind(candidate) == kind && table.IsLayout && table.OwnerId == db.BlockTableId,
                        "Reference is also used by a nested/custom occurrence; this lifecycle needs its owning operation.");
                    CadBlockSpace.RequireSpace(db, tr, candidate.OwnerId);
                }
                result.Add(id);
                bytes += JsonSerializer.SerializeToUtf8Bytes(Handle(id), Wire.Json).Length + 1;
                Need(bytes <= 229376L,
                    "Reference inventory exceeds the actual response-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
            }
        }
        // Sorted ordinally by normalized handle, so snapshots that include this list compare
        // stably regardless of database iteration order.
        return result.OrderBy(Handle, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Placement snapshot. Block references report position, rotation, scale and normal, and
    /// rasters delegate to CadRasterImageDisplay390.Read. Everything else is cast to
    /// UnderlayReference, which also reports visibility, clip boundary and display settings, so
    /// callers pass only the three families that Kind accepts.
    /// </summary>
    private static object Pose(Entity entity)
    {
        if (entity is BlockReference reference) return new { position = P(reference.Position), rotation = N(reference.Rotation),
            scale_factors = new[] { N(reference.ScaleFactors.X), N(reference.ScaleFactors.Y), N(reference.ScaleFactors.Z) }, normal = V(reference.Normal) };
        if (entity is RasterImage raster) return CadRasterImageDisplay390.Read(raster);
        UnderlayReference underlay = (UnderlayReference)entity;
        return new { position = P(underlay.Position), rotation = N(underlay.Rotation),
            scale_factors = new[] { N(underlay.ScaleFactors.X), N(underlay.ScaleFactors.Y), N(underlay.ScaleFactors.Z) }, normal = V(underlay.Normal),
            is_on = underlay.IsOn, is_clipped = underlay.IsClipped,
            clip_boundary = underlay.GetClipBoundary().Cast<Point2d>().Select(p => new[] { N(p.X), N(p.Y) }).ToArray(),
            fade = underlay.Fade, contrast = underlay.Contrast, monochrome = underlay.Monochrome,
            adjust_color_for_background = underlay.AdjustColorForBackground };
    }
    /// <summary>
    /// Full root snapshot: identity, owner, definition, runtime type, stored properties, user data
    /// and, optionally, pose. Edits take a pose:false snapshot before and after, so every other
    /// part must stay byte-identical while the placement or display part is allowed to change.
    /// </summary>
    private static JsonElement Root(Entity entity, Transaction tr, Action cancel, bool pose = true) => Element(new { entity_id = Handle(entity.ObjectId),
        owner_id = Handle(entity.OwnerId), definition_id = Handle(Definition(entity)), runtime_type = entity.GetType().FullName,
        pose = pose ? Pose(entity) : null, properties = EntityAdapter.StoredProperties(entity), user = User(entity, tr, cancel) }, cancel);
    /// <summary>
    /// Definition snapshot: the stored source path (possibly relative), the name, the underlay item
    /// name, the overlay flag and a non-strict occurrence list. Being non-strict, it can describe a
    /// definition that also has nested occurrences.
    /// </summary>
    private static JsonElement DefinitionState(DBObject item, string kind, Database db, Transaction tr, Action cancel)
    {
        string source = item switch { BlockTableRecord b => b.PathName, RasterImageDef i => i.SourceFileName, UnderlayDefinition u => u.SourceFileName, _ => "" };
        // Xref definitions use the block name. Others use their key in the owning dictionary, and
        // Single requires exactly one entry for the definition.
        string name = item is BlockTableRecord block ? block.Name
            : ((DBDictionary)tr.GetObject(item.OwnerId, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
                .Single(entry => entry.Value == item.ObjectId).Key;
        string? item_name = item is UnderlayDefinition underlay ? underlay.ItemName : null;
        return Element(new { entity_id = Handle(item.ObjectId), owner_id = Handle(item.OwnerId), runtime_type = item.GetType().FullName,
            kind, name, source_path = source, item_name, overlay = item is BlockTableRecord overlay && overlay.IsFromOverlayReference,
            reference_handles = References(item.ObjectId, kind, db, tr, cancel, strict: false).Select(Handle).ToArray() }, cancel);
    }

    /// <summary>
    /// Read model of a definition. The snapshot is always returned, and it gains a token only if
    /// RequireDefinition and a strict occurrence scan both pass.
    /// </summary>
    internal static object ReadDefinition(DBObject item, string kind, EntityRef context, Database db, Transaction tr, Action cancel)
    {
        JsonElement before = DefinitionState(item, kind, db, tr, cancel);
        string? editToken = null, failure = null;
        // A failed eligibility check still returns the snapshot but with no edit token, and the
        // message is reported as editing_unavailable_reason.
        try { RequireDefinition(item.ObjectId, kind, db, tr); References(item.ObjectId, kind, db, tr, cancel); editToken = Token(before); }
        catch (DomainException exception) { failure = exception.Error.message; }
        // Any DomainException during path resolution, such as a relative source in an unnamed
        // drawing, leaves resolved_source_path null instead of failing the read.
        string? source = null;
        try { source = SourcePath(item, kind, db); }
        catch (DomainException) { }
        // Name, paths, overlay flag and occurrence refs come from the hashed snapshot. Loaded
        // state, pixel size, xref status and the active path are live observations that the token
        // does not cover.
        return new { definition_ref = Ref(item.ObjectId, context), resolved_source_path = source, native_active_source_path = ActiveSource(item),
            native_type = item.GetType().Name, reference_kind = kind,
            name = before.GetProperty("name").GetString(), source_path = before.GetProperty("source_path").GetString(), item_name = before.GetProperty("item_name"), overlay = before.GetProperty("overlay"),
            reference_refs = before.GetProperty("reference_handles").EnumerateArray().Select(h => new EntityRef(context.bridge_instance_id, context.document_id, h.GetString()!)).ToArray(),
            loaded = item is RasterImageDef raster ? raster.IsLoaded : item is UnderlayDefinition underlay ? underlay.Loaded : (bool?)null,
            image_pixel_size = item is RasterImageDef pixels ? new[] { N(pixels.Size.X), N(pixels.Size.Y) } : null,
            status = item is BlockTableRecord xref ? xref.XrefStatus.ToString() : null,
            reference_token = editToken, editing_unavailable_reason = failure };
    }

    /// <summary>
    /// Read model of a root occurrence. A missing database or dead definition fails the read with
    /// OBJECT_READ_FAILED, unlike eligibility failures, which only withhold the token.
    /// </summary>
    internal static object? Read(Entity entity, EntityRef context, Transaction tr, Action cancel)
    {
        string kind = Kind(entity);
        Database db = entity.Database ?? throw new DomainException("OBJECT_READ_FAILED", "Resident reference database unavailable.");
        ObjectId definitionId = Definition(entity);
        Need(Live(definitionId), "Reference definition is unavailable.", "OBJECT_READ_FAILED");
        DBObject item = tr.GetObject(definitionId, OpenMode.ForRead);
        string? token = null, failure = null;
        // The token is issued only when definition, root and owning space all pass their checks;
        // otherwise the read still succeeds and carries editing_unavailable_reason.
        try { RequireDefinition(definitionId, kind, db, tr); RequireRoot(entity, db, tr); CadBlockSpace.RequireSpace(db, tr, entity.OwnerId); token = Token(Root(entity, tr, cancel)); }
        catch (DomainException exception) { failure = exception.Error.message; }
        // The response carries two tokens: the root token here, and the definition token inside
        // the nested ReadDefinition result.
        var value = new { reference_kind = kind, native_type = entity.GetType().Name, owner_ref = Ref(entity.OwnerId, context),
            definition_ref = Ref(definitionId, context), placement = Pose(entity),
            definition = ReadDefinition(item, kind, context, db, tr, cancel), reference_token = token, editing_unavailable_reason = failure,
            // Host rasters keep their targeted transform/acquisition contract; reference placement is separate.
            raster_pixel_frame = entity is RasterImage image ? CadRasterCalibration.Observe(image) : null };
        // Runs the whole response through Element for the cancellation check and the 229376-byte
        // budget. The element is discarded and the anonymous object is returned.
        Element(value, cancel);
        return value;
    }
    /// <summary>
    /// Source path exactly as stored on the definition, which may be relative. Any other definition
    /// type throws OUT_OF_SCOPE.
    /// </summary>
    private static string StoredSource(DBObject definition) => definition switch
    { BlockTableRecord b => b.PathName, RasterImageDef i => i.SourceFileName, UnderlayDefinition u => u.SourceFileName,
        _ => throw new DomainException("OUT_OF_SCOPE", "Unexpected native reference definition.") };

    // NanoCAD resolves a captured image to its active host copy. The stored
    // definition, not this active observation, is the operation edit domain.
    internal static string? ActiveSource(DBObject definition)
    {
        try
        {
            // An active file name is reported only for a resolved xref or a loaded image or
            // underlay. Blank values become null.
            string? value = definition switch
            {
                BlockTableRecord block when block.XrefStatus == XrefStatus.Resolved => block.GetXrefDatabase(false)?.Filename,
                RasterImageDef raster when raster.IsLoaded => raster.ActiveFileName,
                UnderlayDefinition underlay when underlay.Loaded => underlay.ActiveFileName,
                _ => null
            };
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Teigha.Runtime.Exception) { return null; }
        catch (NotSupportedException) { return null; }
        catch (InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Writes the stored source path. It returns early when the stored path already equals the new
    /// one under ordinal string comparison. Otherwise it opens the object for write only if needed
    /// and, in finally, downgrades only when it upgraded, so the caller's open mode is restored
    /// even when a setter throws.
    /// </summary>
    private static void SetStoredSource(DBObject definition, string path)
    {
        if (StoredSource(definition) == path) return;
        bool upgraded = !definition.IsWriteEnabled;
        if (upgraded) definition.UpgradeOpen();
        try
        {
            if (definition is BlockTableRecord block) block.PathName = path;
            else if (definition is RasterImageDef image) image.SourceFileName = path;
            else if (definition is UnderlayDefinition underlay) underlay.SourceFileName = path;
            else throw new DomainException("OUT_OF_SCOPE", "Unexpected native reference definition.");
        }
        finally { if (upgraded) definition.DowngradeOpen(); }
    }
    private static string SourcePath(DBObject definition, string kind, Database db) => ResolvePath(StoredSource(definition), kind, db);
    /// <summary>
    /// A relative path is combined with the directory of the host drawing, which must have a rooted
    /// file name. For example, host C:\p\host.dwg with refs\a.pdf gives C:\p\refs\a.pdf, which is
    /// then normalized for its kind.
    /// </summary>
    private static string ResolvePath(string path, string kind, Database db)
    {
        if (!Path.IsPathRooted(path))
        {
            Need(!string.IsNullOrEmpty(db.Filename) && Path.IsPathRooted(db.Filename),
                "A relative reference source requires a named host drawing.");
            path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(db.Filename)!, path));
        }
        return ExternalReferenceValidation385.NormalizePath(path, kind);
    }
    /// <summary>
    /// Fingerprints a source file as path, length and SHA-256. A missing file returns null when not
    /// required, and otherwise fails with SOURCE_FILE_UNAVAILABLE.
    /// </summary>
    private static FileStamp? File(string path, bool required, Action cancel)
    {
        cancel();
        if (!System.IO.File.Exists(path))
        {
            Need(!required, "Reference source file does not exist.", "SOURCE_FILE_UNAVAILABLE");
            return null;
        }
        try
        {
            // Sharing read, write and delete keeps other processes from being blocked while
            // hashing. A concurrent change is caught later by CheckSource comparing stamps.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var hash = SHA256.Create();
            // The file is read in 64 KiB blocks with a cancellation check per block, so long
            // hashes of large images can be interrupted.
            byte[] buffer = new byte[64 * 1024]; int read; long length = 0;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel(); hash.TransformBlock(buffer, 0, read, buffer, 0); length += read;
            }
            // Finalizing with an empty block is what populates Hash, which is null until the
            // transform completes.
            hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return new FileStamp(path, length, Convert.ToHexString(hash.Hash!));
        }
        catch (IOException exception) { throw new DomainException("SOURCE_FILE_UNAVAILABLE", "Reference source cannot be read: " + exception.Message); }
        catch (UnauthorizedAccessException exception) { throw new DomainException("SOURCE_FILE_UNAVAILABLE", "Reference source cannot be read: " + exception.Message); }
    }
    /// <summary>
    /// Re-stamps the file and compares by record equality over path, length and hash. A null source
    /// is skipped. A deleted file surfaces as SOURCE_FILE_UNAVAILABLE from File rather than
    /// SOURCE_FILE_CHANGED.
    /// </summary>
    private static void CheckSource(FileStamp? source, Action cancel)
    {
        if (source is null) return;
        Need(File(source.Path, true, cancel) == source,
            "Reference source file changed during the operation; no source file was written by this operation.", "SOURCE_FILE_CHANGED");
    }
    /// <summary>
    /// Post-edit check that the occurrence lies flat in the WCS XY plane. It uses a 1e-9 tolerance
    /// on coordinates and direction components.
    /// </summary>
    private static void Plane(Entity entity)
    {
        Point3d origin; Vector3d normal; Scale3d scale;
        if (entity is RasterImage raster)
        {
            CoordinateSystem3d frame = raster.Orientation;
            // A raster frame must have its origin and both axes at Z 0, nonzero axis lengths,
            // perpendicular unit axes, and a positive Z cross product. A mirrored frame, with X
            // cross Y pointing down, is rejected.
            bool orthogonal = Math.Abs(frame.Origin.Z) <= 1e-9
                && Math.Abs(frame.Xaxis.Z) <= 1e-9 && Math.Abs(frame.Yaxis.Z) <= 1e-9
                && frame.Xaxis.Length > 0 && frame.Yaxis.Length > 0
                && Math.Abs(frame.Xaxis.GetNormal().DotProduct(frame.Yaxis.GetNormal())) <= 1e-9
                && frame.Xaxis.CrossProduct(frame.Yaxis).Z > 0;
            Need(orthogonal, "Raster placement edits require a positive orthogonal WCS XY frame; the stored clipped image remains attached.", "OUT_OF_SCOPE");
            return;
        }
        if (entity is BlockReference reference) { origin = reference.Position; normal = reference.Normal; scale = reference.ScaleFactors; }
        else { UnderlayReference underlay = (UnderlayReference)entity; origin = underlay.Position; normal = underlay.Normal; scale = underlay.ScaleFactors; }
        // Blocks and underlays need an origin at Z 0, a +Z normal, and exactly equal positive
        // scales. For example, (2,2,2) passes while (2,2,1) or (-1,-1,-1) fails.
        Need(Math.Abs(origin.Z) <= 1e-9 && Math.Abs(normal.X) <= 1e-9 && Math.Abs(normal.Y) <= 1e-9
            && Math.Abs(normal.Z - 1) <= 1e-9 && scale.X > 0 && scale.X == scale.Y && scale.X == scale.Z,
            "Reference placement edits require WCS XY/Z0/+Z and positive uniform scale.");
    }
    /// <summary>
    /// Writes a placement, then reads it back and checks it within Near tolerance, raising
    /// API_EXCEPTION if the native object did not keep it. Rasters use width and height and ignore
    /// scale. Blocks and underlays use uniform scale and ignore width and height.
    /// </summary>
    private static void Place(Entity entity, Point2 position, double rotation, double scale, double width = 0, double height = 0)
    {
        var origin = new Point3d(position.X, position.Y, 0d);
        // Local comparison of a read-back point against the requested origin, including Z 0.
        bool Same(Point3d actual) => Near(actual.X, origin.X) && Near(actual.Y, origin.Y) && Near(actual.Z, 0);
        if (entity is BlockReference reference)
        {
            reference.Position = origin;
            reference.Rotation = rotation;
            reference.ScaleFactors = new Scale3d(scale);
        }
        else if (entity is RasterImage image)
        {
            // The raster X axis has length width along the rotation and Y has length height
            // perpendicular to it. For example, width 4, height 2 and rotation π/2 give X ≈
            // (0,4,0) and Y ≈ (-2,0,0).
            image.Orientation = new CoordinateSystem3d(origin,
                new Vector3d(width * Math.Cos(rotation), width * Math.Sin(rotation), 0),
                new Vector3d(-height * Math.Sin(rotation), height * Math.Cos(rotation), 0));
        }
        else
        {
            UnderlayReference underlay = (UnderlayReference)entity;
            underlay.Position = origin;
            // The underlay normal is forced to +Z, which Plane later requires.
            underlay.Normal = Vector3d.ZAxis;
            underlay.Rotation = rotation;
            underlay.ScaleFactors = new Scale3d(scale);
        }
        if (entity is RasterImage verifiedRaster)
        {
            CoordinateSystem3d verified = verifiedRaster.Orientation;
            Need(Same(verified.Origin) && Near(verified.Xaxis.X, width * Math.Cos(rotation))
                && Near(verified.Xaxis.Y, width * Math.Sin(rotation))
                && Near(verified.Yaxis.X, -height * Math.Sin(rotation))
                && Near(verified.Yaxis.Y, height * Math.Cos(rotation))
                && Near(verified.Xaxis.Z, 0) && Near(verified.Yaxis.Z, 0),
                "Native raster orientation did not retain the requested physical frame.", "API_EXCEPTION");
        }
        else
        {
            Point3d verifiedPosition; double verifiedRotation; Scale3d verifiedScale;
            if (entity is BlockReference verifiedReference) { verifiedPosition = verifiedReference.Position; verifiedRotation = verifiedReference.Rotation; verifiedScale = verifiedReference.ScaleFactors; }
            else { var verified = (UnderlayReference)entity; verifiedPosition = verified.Position; verifiedRotation = verified.Rotation; verifiedScale = verified.ScaleFactors; }
            // Rotation is compared through its cosine and sine, so a read-back angle one turn
            // away, such as 3π/2 for a requested -π/2, still matches.
            Need(Same(verifiedPosition) && Near(Math.Cos(verifiedRotation), Math.Cos(rotation))
                && Near(Math.Sin(verifiedRotation), Math.Sin(rotation)) && Near(verifiedScale.X, scale)
                && Near(verifiedScale.Y, scale) && Near(verifiedScale.Z, scale),
                "Native reference placement did not retain the requested position, rotation and scale.", "API_EXCEPTION");
        }
    }
    internal static void CheckReplacementDrawing(Resolved resolved, Action cancel)
    {
        // This is an independent read-only handshake before the live NanoCAD
        // Database mutates. It is not a lifetime guard for the active index.
        if (resolved.Edit is not ReferenceLifecycle385 { SourcePath: not null } || resolved.Kind != "xref")
            return;
        // Only xref lifecycle edits that carry a new source path reach this point.
        cancel();
        string path = resolved.Source.Path;
        try
        {
            // The replacement DWG is read into a separate database with no document and
            // read-all-share access, so the file is not locked. The database is disposed at the
            // end of the try block. A native failure is reported as SOURCE_FILE_UNAVAILABLE with
            // its error status.
            using var replacement = new Database(false, true);
            replacement.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, "");
        }
        catch (Teigha.Runtime.Exception native)
        {
            throw new DomainException("SOURCE_FILE_UNAVAILABLE", "The replacement DWG could not be opened read-only.",
                details: new { source = path, status = native.ErrorStatus.ToString() });
        }
    }
    /// <summary>
    /// Prepares work before the write transaction. Xref attach and raster insert only verify the
    /// source here, and their objects are created in Apply through the owned list. Underlay attach
    /// allocates, loads and places its definition and entity now. Edits to existing objects return
    /// an empty Prepared after the source check.
    /// </summary>
    internal static Prepared Preview(Resolved resolved, List<DBObject> owned, Action cancel, Action<string>? trace = null)
    {
        cancel();
        DBObject? definition = null;
        Entity? entity = null;
        CheckReplacementDrawing(resolved, cancel);
        if (resolved.Edit is AttachXref385 or InsertRasterImage385)
        {
            // Transaction:AddNewlyCreatedDBObject is the ownership handoff
            // boundary, including for an object referenced by the returned id.
            trace?.Invoke("creation_deferred_until_database_write");
            // The source is checked again after the replacement-drawing handshake, so a file
            // changed during that read is caught.
            CheckSource(resolved.Source, cancel);
            return new Prepared(null, null) { CreatedObjects = owned };
        }
        if (resolved.Edit is AttachUnderlay385 underlayEdit)
        {
            trace?.Invoke("underlay_definition_allocate_before");
            UnderlayDefinition value = underlayEdit.Format == "dwf" ? new DwfDefinition()
                : underlayEdit.Format == "dgn" ? new DgnDefinition() : new PdfDefinition();
            // Each new object goes into the caller's owned list right after allocation, before any
            // step that can throw.
            definition = value; owned.Add(value);
            trace?.Invoke("underlay_definition_allocate_returned");
            value.SourceFileName = resolved.Source.Path; value.ItemName = underlayEdit.ItemName;
            trace?.Invoke("underlay_definition_load_before");
            // Underlay definitions are loaded with an empty password. A false Loaded afterwards is
            // reported as SOURCE_FILE_UNAVAILABLE, pointing at the item name or the format loader.
            value.Load("");
            trace?.Invoke("underlay_definition_load_returned");
            Need(value.Loaded, "Native underlay item is unavailable; check the declared item_name and installed format loader.", "SOURCE_FILE_UNAVAILABLE");
            trace?.Invoke("underlay_entity_allocate_before");
            entity = underlayEdit.Format == "dwf" ? new DwfReference() : underlayEdit.Format == "dgn" ? new DgnReference() : new PdfReference();
            owned.Add(entity);
            trace?.Invoke("underlay_entity_allocate_returned");
            trace?.Invoke("underlay_frame_before");
            // Places the underlay with uniform scale and turns it on. The width and height
            // defaults are unused for underlays.
            Place(entity, underlayEdit.Position, underlayEdit.Rotation, underlayEdit.Scale); ((UnderlayReference)entity).IsOn = true;
            trace?.Invoke("underlay_frame_returned");
        }
        CheckSource(resolved.Source, cancel);
        return new Prepared(definition, entity);
    }
    /// <summary>
    /// Sets the layer, opens the target space for write, then appends and registers the entity with
    /// the transaction, in that order. The id comes from AppendEntity. Cancellation is checked
    /// before the space changes.
    /// </summary>
    private static ObjectId Append(Entity entity, Resolved resolved, Transaction tr, WriteJob job, Action<string>? trace = null)
    {
        entity.LayerId = resolved.Layer;
        var space = (BlockTableRecord)tr.GetObject(resolved.Space, OpenMode.ForWrite);
        job.CheckCancellation();
        trace?.Invoke("entity_append_before");
        ObjectId id = space.AppendEntity(entity);
        trace?.Invoke("entity_append_returned");
        trace?.Invoke("entity_transaction_register_before");
        tr.AddNewlyCreatedDBObject(entity, true);
        trace?.Invoke("entity_transaction_register_returned");
        return id;
    }
    /// <summary>
    /// Adds a new definition to the kind's native dictionary and registers it with the transaction.
    /// Afterwards the id, database and owner must match, and any mismatch raises API_EXCEPTION.
    /// </summary>
    private static ObjectId AddDefinition(DBObject definition, Resolved resolved, Database db, Transaction tr, WriteJob job, Action<string>? trace = null)
    {
        ObjectId dictionary = ExistingDictionary(db, tr, resolved.Kind);
        if (resolved.Kind == "raster_image")
        {
            job.CheckCancellation();
            trace?.Invoke("raster_dictionary_create_before");
            // CreateImageDictionary returns the database's image dictionary. Any dictionary
            // already observed must be the same one, otherwise the call fails with API_EXCEPTION.
            ObjectId created = RasterImageDef.CreateImageDictionary(db);
            trace?.Invoke("raster_dictionary_create_returned");
            Need(dictionary.IsNull || dictionary == created, "Native image dictionary differs from its current observed definitions.", "API_EXCEPTION");
            dictionary = created;
        }
        // Only underlay kinds can reach this branch with no dictionary. It creates one under the
        // named-objects dictionary using the format's key.
        if (dictionary.IsNull)
        {
            job.CheckCancellation();
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // The using disposes this managed wrapper at the end of the block, after SetAt and
            // transaction registration have placed the dictionary in the database.
            using var created = new DBDictionary();
            dictionary = named.SetAt(DictionaryKey(resolved.Kind), created);
            tr.AddNewlyCreatedDBObject(created, true);
        }
        var index = (DBDictionary)tr.GetObject(dictionary, OpenMode.ForWrite);
        // The requested name must be free. A name already present fails with DEFINITION_EXISTS
        // instead of replacing the existing entry.
        Need(index.OwnerId == db.NamedObjectsDictionaryId && !index.Contains(resolved.Name),
            "Native reference dictionary is not host-owned or already contains the requested name.", "DEFINITION_EXISTS");
        job.CheckCancellation();
        trace?.Invoke("definition_dictionary_set_before");
        ObjectId result = index.SetAt(resolved.Name, definition);
        trace?.Invoke("definition_dictionary_set_returned");
        trace?.Invoke("definition_transaction_register_before");
        tr.AddNewlyCreatedDBObject(definition, true);
        trace?.Invoke("definition_transaction_register_returned");
        Need(definition.ObjectId == result && definition.Database is not null
            && definition.Database.UnmanagedObject == db.UnmanagedObject && definition.OwnerId == dictionary,
            "New reference definition has unexpected ownership.", "API_EXCEPTION");
        return result;
    }

    /// <summary>
    /// Performs one resolved operation inside the write transaction. It verifies the source file,
    /// runs the edit branch, checks the requested path and its native resolution, confirms that the
    /// definition and unselected occurrences are otherwise unchanged, re-verifies the source, and
    /// returns the change record. Trace steps are labelled by operation index and kind.
    /// </summary>
    internal static StructureChange Apply(StructureWriteArguments args, int index, Resolved resolved, Prepared prepared,
        Database db, Transaction tr, WriteJob job, Action<string>? trace = null)
    {
        // For example, index 2, kind xref and step xref_attach_before yield
        // reference_2_xref_xref_attach_before.
        void Step(string value) => trace?.Invoke("reference_" + index + "_" + resolved.Kind + "_" + value);
        RasterCalibrationResult? calibration = null;
        job.CheckCancellation(); Step("source_verify_before"); CheckSource(resolved.Source, job.CheckCancellation); Step("source_verify_returned");
        ObjectId target = resolved.Target, definition = resolved.Definition;
        bool created = false;
        StructureChild[]? children = null;
        if (resolved.Edit is AttachXref385 xref)
        {
            var owned = prepared.CreatedObjects ?? throw new DomainException("API_EXCEPTION", "Reference creation wrapper ownership was not prepared.");
            Step("xref_attach_before");
            // Overlay or attach is chosen by the edit. The returned definition must pass
            // RequireDefinition and be resolved with the requested name and overlay mode.
            definition = xref.Overlay ? db.OverlayXref(resolved.Source.Path, xref.Name) : db.AttachXref(resolved.Source.Path, xref.Name);
            Step("xref_attach_returned");
            var attached = (BlockTableRecord)RequireDefinition(definition, "xref", db, tr);
            Need(attached.Name == xref.Name && attached.IsFromOverlayReference == xref.Overlay
                && attached.XrefStatus == XrefStatus.Resolved, "Native xref did not resolve with the requested name/mode.", "API_EXCEPTION");
            Step("xref_entity_allocate_before");
            // The new BlockReference goes into the owned list before Place and Append, so it is
            // listed even if those throw.
            var reference = new BlockReference(new Point3d(xref.Position.X, xref.Position.Y, 0), definition);
            owned.Add(reference);
            Step("xref_entity_allocate_returned");
            Step("xref_frame_before");
            Place(reference, xref.Position, xref.Rotation, xref.Scale);
            Step("xref_frame_returned");
            target = Append(reference, resolved, tr, job, Step); created = true;
        }
        else if (resolved.Edit is InsertRasterImage385 raster)
        {
            var owned = prepared.CreatedObjects ?? throw new DomainException("API_EXCEPTION", "Raster creation wrapper ownership was not prepared.");
            Step("raster_definition_allocate_before");
            var image = new RasterImageDef();
            owned.Add(image);
            Step("raster_definition_allocate_returned");
            // The raster definition enters the dictionary before its source is set and loaded. It
            // must then report loaded, with a finite, positive pixel size.
            definition = AddDefinition(image, resolved, db, tr, job, Step);
            Step("raster_source_path_before");
            image.SourceFileName = resolved.Source.Path;
            Step("raster_source_path_returned");
            Step("raster_definition_load_before");
            image.Load();
            Step("raster_definition_load_returned");
            Need(image.IsLoaded, "Native raster loader did not load the image.", "SOURCE_FILE_UNAVAILABLE");
            Vector2d size = image.Size;
            Need(double.IsFinite(size.X) && double.IsFinite(size.Y) && size.X > 0 && size.Y > 0,
                "Native raster loader did not decode a nonempty image.", "SOURCE_FILE_UNAVAILABLE");
            Step("raster_entity_allocate_before");
            var placed = new RasterImage();
            owned.Add(placed);
            Step("raster_entity_allocate_returned");
            Step("raster_definition_bind_before");
            placed.ImageDefId = definition;
            Step("raster_definition_bind_returned");
            // The raster is appended before its frame is set, whereas the xref branch places
            // first. The scale argument is 1 because rasters take width and height.
            target = Append(placed, resolved, tr, job, Step); created = true;
            Step("raster_frame_before");
            Place(placed, raster.Position, raster.Rotation, 1d, raster.Width, raster.Height);
            placed.ShowImage = true;
            Step("raster_frame_returned");
            Step("raster_reactors_enable_before");
            // EnableReactors is a static call, not tied to this image. It precedes
            // AssociateRasterDef, which links the image to its definition.
            RasterImage.EnableReactors(true);
            Step("raster_reactors_enable_returned");
            Step("raster_associate_before");
            placed.AssociateRasterDef(image);
            Step("raster_associate_returned");
            // After association, the image must still point at the registered definition, keep the
            // appended id, and sit in the requested space of this database.
            Need(placed.ImageDefId == definition && placed.ObjectId == target && placed.OwnerId == resolved.Space
                && placed.Database is not null && placed.Database.UnmanagedObject == db.UnmanagedObject,
                "Native raster link or occurrence ownership differs from the registered definition and requested space.", "API_EXCEPTION");
        }
        else if (prepared.Definition is not null && prepared.Entity is not null)
        {
            // Registering the prepared underlay definition first gives it the id that the entity
            // is then bound to before being appended.
            definition = AddDefinition(prepared.Definition, resolved, db, tr, job, Step);
            ((UnderlayReference)prepared.Entity).DefinitionId = definition;
            target = Append(prepared.Entity, resolved, tr, job, Step); created = true;
        }
        else if (resolved.Edit is SetReferencePlacement385 placement)
        {
            // Opens the occurrence for write and requires its full Root snapshot to equal the
            // preflight snapshot, so a change since the read raises REFERENCE_CONFLICT.
            var entity = (Entity)tr.GetObject(target, OpenMode.ForWrite);
            Need(Exact(Root(entity, tr, job.CheckCancellation), resolved.Before),
                "Reference changed after preflight.", "REFERENCE_CONFLICT");
            JsonElement before = Root(entity, tr, job.CheckCancellation, false);
            // A calibration request on a raster replaces the plain placement edit with
            // CadRasterCalibration.Apply.
            if (entity is RasterImage targetImage && placement.Properties.Calibration is not null)
                calibration = CadRasterCalibration.Apply(targetImage, placement.Properties.Calibration, resolved.Calibration);
            else
                switch (entity)
                {
                    case RasterImage placedImage:
                        {
                            CoordinateSystem3d frame = placedImage.Orientation;
                            // Omitted fields keep their current values. A raster's rotation comes
                            // from its X axis, and its width and height from the axis lengths. For
                            // example, X = (0,3,0) gives rotation π/2 and width 3.
                            double old = Math.Atan2(frame.Xaxis.Y, frame.Xaxis.X);
                            Place(placedImage, placement.Properties.Position ?? new Point2(frame.Origin.X, frame.Origin.Y),
                                placement.Properties.Rotation ?? old, 1d, placement.Properties.Width ?? frame.Xaxis.Length,
                                placement.Properties.Height ?? frame.Yaxis.Length);
                            break;
                        }
                    case BlockReference reference:
                        // An omitted scale takes ScaleFactors.X. Plane later requires the result
                        // to be uniform.
                        Place(reference, placement.Properties.Position ?? new Point2(reference.Position.X, reference.Position.Y),
                            placement.Properties.Rotation ?? reference.Rotation, placement.Properties.Scale ?? reference.ScaleFactors.X);
                        break;
                    default:
                        {
                            var underlay = (UnderlayReference)entity;
                            Place(underlay, placement.Properties.Position ?? new Point2(underlay.Position.X, underlay.Position.Y),
                                placement.Properties.Rotation ?? underlay.Rotation, placement.Properties.Scale ?? underlay.ScaleFactors.X);
                            break;
                        }
                }
            // Everything outside pose must be byte-identical after the edit, and Plane then
            // confirms the result is flat, +Z and uniformly scaled.
            Need(Exact(before, Root(entity, tr, job.CheckCancellation, false)),
                "Reference placement changed unrelated identity, display or user data.", "API_EXCEPTION");
            Plane(entity);
        }
        else if (resolved.Edit is SetRasterImageClip391 clipping)
        {
            var image = (RasterImage)tr.GetObject(target, OpenMode.ForWrite);
            // Same conflict check as placement, then a pose-less comparison after
            // CadRasterImageClip391.Apply confines the change to the clip state.
            Need(Exact(Root(image, tr, job.CheckCancellation), resolved.Before), "Image changed after preflight.", "REFERENCE_CONFLICT");
            JsonElement before = Root(image, tr, job.CheckCancellation, false);
            CadRasterImageClip391.Apply(image, clipping, job.CheckCancellation);
            Need(Exact(before, Root(image, tr, job.CheckCancellation, false)),
                "Raster clipping changed unrelated native identity, owners, appearance or user data.", "API_EXCEPTION");
            // Marks the image's graphics as modified so the display reflects the new clip.
            image.RecordGraphicsModified(true);
        }
        else if (resolved.Edit is SetRasterImageDisplay390 displayValue)
        {
            var image = (RasterImage)tr.GetObject(target, OpenMode.ForWrite);
            // Display edits follow the same guard pattern, with CadRasterImageDisplay390.Apply
            // changing only what the pose-less snapshot excludes.
            Need(Exact(Root(image, tr, job.CheckCancellation), resolved.Before), "Image changed after preflight.", "REFERENCE_CONFLICT");
            JsonElement before = Root(image, tr, job.CheckCancellation, false);
            CadRasterImageDisplay390.Apply(image, displayValue.Properties);
            Need(Exact(before, Root(image, tr, job.CheckCancellation, false)),
                "Image adjustment changed unrelated identity, display properties or user data.", "API_EXCEPTION");
            image.RecordGraphicsModified(true);
        }
        else if (resolved.Edit is ReferenceLifecycle385 { Action: "delete_reference" })
        {
            var entity = (Entity)tr.GetObject(target, OpenMode.ForWrite);
            Need(Exact(Root(entity, tr, job.CheckCancellation), resolved.Before), "Reference changed after preflight.", "REFERENCE_CONFLICT");
            // After Erase, the target must read as erased, and the shared definition must stay
            // live for its other occurrences.
            entity.Erase(); Need(target.IsErased, "Native reference erase did not retire the selected entity.", "API_EXCEPTION");
            Need(Live(definition), "Deleting a reference unexpectedly retired its shared definition.", "API_EXCEPTION");
        }
        else
        {
            // All remaining operations are definition lifecycle edits. The definition must still
            // match its preflight DefinitionState, and a requested new path is stored before the
            // detach or reload.
            DBObject item = RequireDefinition(definition, resolved.Kind, db, tr);
            Need(Exact(DefinitionState(item, resolved.Kind, db, tr, job.CheckCancellation), resolved.Before),
                "Reference definition changed after preflight.", "REFERENCE_CONFLICT");
            if (resolved.Edit is ReferenceLifecycle385 { SourcePath: not null })
                SetStoredSource(item, resolved.Source.Path);
            if (resolved.Edit is ReferenceLifecycle385 { Action: "detach_xref" })
            {
                // Detach must retire the definition and every disclosed peer occurrence.
                db.DetachXref(definition);
                Need(!Live(definition) && resolved.Peers.Keys.All(id => !Live(id)),
                    "Native detach did not remove the selected definition and its disclosed references.", "API_EXCEPTION");
            }
            else if (resolved.Edit is ReferenceLifecycle385 { Action: "reload_xref" })
            {
                using var paths = new ObjectIdCollection { definition };
                // Reloads only this xref, and afterwards it must report Resolved.
                db.ReloadXrefs(paths);
                Need(((BlockTableRecord)RequireDefinition(definition, resolved.Kind, db, tr)).XrefStatus == XrefStatus.Resolved,
                    "Native xref reload did not resolve the source.", "API_EXCEPTION");
            }
            else if (item is RasterImageDef image)
            {
                // The definition was opened for read by RequireDefinition, so it is upgraded
                // before a forced unload and reload.
                image.UpgradeOpen(); image.Unload(true); image.Load();
                Need(image.IsLoaded, "Native raster reload did not load the source.", "API_EXCEPTION");
            }
            else
            {
                var underlay = (UnderlayDefinition)item;
                // The underlay reloads with an empty password, as in Preview, and must report
                // loaded.
                underlay.UpgradeOpen(); underlay.Unload(); underlay.Load("");
                Need(underlay.Loaded, "Native underlay reload did not load the declared item.", "API_EXCEPTION");
            }
        }

        // The path the edit requested, if any. Only attach, insert and lifecycle edits can carry
        // one.
        string? expectedSource = resolved.Edit switch { AttachXref385 value => value.SourcePath,
            InsertRasterImage385 value => value.SourcePath, AttachUnderlay385 value => value.SourcePath,
            ReferenceLifecycle385 value => value.SourcePath, _ => null };
        if (expectedSource is not null)
        {
            // The stored path is set again, which is a no-op when it is already equal. Then the
            // stored path must equal the request and the resolved path must equal the source
            // stamp's path, both compared case-insensitively.
            DBObject definitionItem = RequireDefinition(definition, resolved.Kind, db, tr);
            SetStoredSource(definitionItem, expectedSource);
            Need(string.Equals(StoredSource(definitionItem), expectedSource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(SourcePath(definitionItem, resolved.Kind, db), resolved.Source.Path, StringComparison.OrdinalIgnoreCase),
                "The native definition did not retain the requested stored and resolved paths.", "API_EXCEPTION");
            bool loaded = definitionItem switch
            {
                BlockTableRecord block => block.XrefStatus == XrefStatus.Resolved,
                RasterImageDef image => image.IsLoaded,
                UnderlayDefinition underlay => underlay.Loaded,
                _ => false
            };
            // A definition that lost its loaded or resolved state after taking the path fails with
            // SOURCE_FILE_UNAVAILABLE.
            Need(loaded, "The native reference lost its loaded source after retaining the requested path.", "SOURCE_FILE_UNAVAILABLE");
            // Lifecycle repaths and requested paths that are not fully qualified need this extra
            // check. Fully qualified new attachments skip it.
            bool modeledFailure = resolved.Edit is ReferenceLifecycle385 { SourcePath: not null } || !Path.IsPathFullyQualified(expectedSource);
            if (modeledFailure)
            {
                // Relative/network/device acceptance requires native resolution evidence.
                string? active = ActiveSource(definitionItem);
                // The active file must be fully qualified, and its full path must equal the
                // selected source path ignoring case. Otherwise SOURCE_RESOLUTION_UNVERIFIED
                // reports the stored, expected and active values.
                if (active is null || !Path.IsPathFullyQualified(active) ||
                    !string.Equals(Path.GetFullPath(active), resolved.Source.Path, StringComparison.OrdinalIgnoreCase))
                    throw new DomainException("SOURCE_RESOLUTION_UNVERIFIED",
                        "The loaded native reference did not identify the selected local file.",
                        details: new { definition_id = Handle(definition), stored = expectedSource,
                            expected = resolved.Source.Path, active });
            }
        }

        bool detached = resolved.Edit is ReferenceLifecycle385 { Action: "detach_xref" };
        // For edits that keep the definition, every stored definition field except the occurrence
        // list, and the source path when a path was requested, must be byte-identical to the
        // preflight snapshot, and the occurrence list may only lose the deleted target or an
        // occurrence deleted by another operation of the same batch.
        if (!created && !detached)
        {
            // New snapshot of the definition after the edit, compared property by property with
            // DefinitionBefore.
            JsonElement after = DefinitionState(RequireDefinition(definition, resolved.Kind, db, tr), resolved.Kind, db, tr, job.CheckCancellation);
            JsonElement old = resolved.DefinitionBefore;
            foreach (JsonProperty property in old.EnumerateObject())
                if (property.Name != "reference_handles" && (property.Name != "source_path" || expectedSource is null))
                    Need(Exact(property.Value, after.GetProperty(property.Name)),
                        "Reference operation changed definition identity, path/item or overlay mode.", "API_EXCEPTION");
            // Only a delete retires its own target from the occurrence list.
            string? retired = resolved.Edit is ReferenceLifecycle385 { Action: "delete_reference" } ? Handle(target) : null;
            string[] afterReferences = after.GetProperty("reference_handles").EnumerateArray().Select(h => h.GetString()!).ToArray();
            var kept = resolved.Peers.Keys.Select(Handle).ToHashSet(StringComparer.Ordinal);
            // The old list keeps the target, declared peers and any handle still present
            // afterwards, and drops other vanished handles as deletions by another operation. For
            // example, old [A,B,C] with B deleted, peers {A} and after [A] filters to [A] and
            // passes. If peer A vanished, [A] versus [] fails. A new handle appearing afterwards
            // also fails.
            string[] oldReferences = old.GetProperty("reference_handles").EnumerateArray().Select(h => h.GetString()!)
                .Where(h => h != retired && ((!target.IsNull && h == Handle(target)) || kept.Contains(h) || afterReferences.Contains(h))).ToArray();
            Need(oldReferences.SequenceEqual(afterReferences),
                "Reference operation changed unrequested occurrence bindings.", "API_EXCEPTION");
        }
        // Each remaining peer occurrence must be live, with a full Root snapshot equal to its
        // preflight snapshot. Detach skips this because its peers are expected to be gone.
        if (!detached) foreach (var pair in resolved.Peers)
        {
            job.CheckCancellation();
            Need(Live(pair.Key) && Exact(pair.Value, Root((Entity)tr.GetObject(pair.Key, OpenMode.ForRead), tr, job.CheckCancellation)),
                "Reference operation changed an unselected occurrence's placement/display/user data.", "API_EXCEPTION");
        }
        // The source file is stamped again after all native loads, so a file changed mid-operation
        // aborts with SOURCE_FILE_CHANGED.
        Step("source_post_verify_before"); CheckSource(resolved.Source, job.CheckCancellation); Step("source_post_verify_returned");
        // The subject is the target handle. For created references this is the newly appended
        // occurrence.
        EntityRef effectSubject = new(args.BridgeId, args.DocumentId, Handle(target));
        // A created reference reports its new definition as a child, with -1 passed as given.
        // Detach and reload report each peer occurrence with 0.
        if (created) children = [new(new EntityRef(args.BridgeId, args.DocumentId, Handle(definition)), resolved.Kind + "_definition", -1, null)];
        else if (resolved.Edit is ReferenceLifecycle385 { Action: "detach_xref" or "reload_xref" or "reload_reference" })
            children = resolved.Peers.Keys.Select(id => new StructureChild(new(args.BridgeId, args.DocumentId, Handle(id)), resolved.Kind, 0, null)).ToArray();
        return new(index, resolved.Edit.Operation, effectSubject, resolved.Kind, resolved.Name, created, children,
            raster_calibration: calibration);
    }

    /// <summary>
    /// Request-wide consistency pass, run over all resolved operations. It mutates the Peers
    /// dictionaries that Apply later checks, and rejects mixing a definition lifecycle with other
    /// edits of the same definition or occurrence.
    /// </summary>
    internal static void Batch(IEnumerable<Resolved> operations)
    {
        Resolved[] values = operations.ToArray();
        foreach (Resolved operation in values)
        {
            // Operations without a target are skipped here. The check below also ignores them as
            // counterparts.
            if (operation.Target.IsNull) continue;
            bool placement = operation.Edit is SetReferencePlacement385 or SetRasterImageDisplay390 or SetRasterImageClip391
                or ReferenceLifecycle385 { Action: "delete_reference" };
            if (placement)
            {
                // A smaller target set is the requested set, not an omitted occurrence.
                foreach (Resolved peer in values.Where(peer => peer.Target != operation.Target && peer.Definition == operation.Definition))
                    if (peer.Edit is SetReferencePlacement385 or SetRasterImageDisplay390 or SetRasterImageClip391
                        or ReferenceLifecycle385 { Action: "delete_reference" })
                        operation.Peers.Remove(peer.Target);
            }
            bool lifecycle = operation.Edit is ReferenceLifecycle385 { Action: "reload_xref" or "detach_xref" or "reload_reference" };
            // A lifecycle operation conflicts with any other targeted operation on its definition
            // or target, and any operation conflicts with a lifecycle operation on its definition.
            // For example, moving A while reloading D fails with INVALID_OPERATION_ORDER.
            Need(!values.Any(other => !ReferenceEquals(other, operation) && other.Target is { IsNull: false } &&
                (lifecycle && (other.Definition == operation.Definition || other.Target == operation.Target) ||
                 other.Edit is ReferenceLifecycle385 { Action: "reload_xref" or "detach_xref" or "reload_reference" } && other.Definition == operation.Definition)),
                "Do not combine a definition lifecycle with another mutation of that definition or its occurrences; use committed readback between groups.",
                "INVALID_OPERATION_ORDER");
        }
    }

    /// <summary>
    /// Builds the change record without touching the database. The subject, and the definition
    /// child of a creation, use a handle of sixteen F characters. The calibration comes from the
    /// plan's Result.
    /// </summary>
    internal static StructureChange Project(StructureWriteArguments args, int index, Resolved resolved)
    {
        bool created = resolved.Edit is AttachXref385 or InsertRasterImage385 or AttachUnderlay385;
        StructureChild[]? children = created ? [new(new(args.BridgeId, args.DocumentId, new string('F', 16)), resolved.Kind + "_definition", -1, null)]
            : resolved.Edit is ReferenceLifecycle385 { Action: "detach_xref" or "reload_xref" or "reload_reference" }
                ? resolved.Peers.Keys.Select(id => new StructureChild(new(args.BridgeId, args.DocumentId, Handle(id)), resolved.Kind, 0, null)).ToArray()
                : null;
        return new(index, resolved.Edit.Operation, new(args.BridgeId, args.DocumentId, new string('F', 16)),
            resolved.Kind, resolved.Name, created, children, raster_calibration: resolved.Calibration?.Result);
    }
    /// <summary>
    /// Tolerant equality delegated to ModelParameterSnapshot.Near, used for all placement read-back
    /// checks.
    /// </summary>
    internal static bool Near(double actual, double expected) => ModelParameterSnapshot.Near(actual, expected);
    /// <summary>
    /// File fingerprint. Record value equality over path, length and hash is what CheckSource
    /// relies on.
    /// </summary>
    internal sealed record FileStamp(string Path, long Length, string Sha256);
    /// <summary>
    /// Preflight result for one operation. Before holds the Root snapshot for occurrence edits, or
    /// the DefinitionState snapshot for lifecycle edits. Peers maps other occurrences to their Root
    /// snapshots, and Batch may remove entries from it before Apply runs.
    /// </summary>
    internal sealed record Resolved(ExternalReferenceEdit385 Edit, ObjectId Space, ObjectId Layer, ObjectId Target,
        ObjectId Definition, string Kind, string Name, FileStamp Source, JsonElement Before,
        Dictionary<ObjectId, JsonElement> Peers)
    {
        /// <summary>
        /// DefinitionState captured at preflight, compared property by property after edits that
        /// keep the definition.
        /// </summary>
        internal JsonElement DefinitionBefore { get; init; }
        /// <summary>
        /// Raster calibration plan, used by Apply and by the projected calibration result.
        /// </summary>
        internal CadRasterCalibration.Plan? Calibration { get; init; }
    }
    /// <summary>
    /// Result of Preview. Definition and Entity are set only for underlay attach. CreatedObjects is
    /// set for xref and raster creation, and Apply throws API_EXCEPTION when it is missing.
    /// </summary>
    internal sealed record Prepared(DBObject? Definition, Entity? Entity)
    {
        // Wrapper ownership is not a transaction-ownership boundary.
        internal List<DBObject>? CreatedObjects { get; init; }
    }
}
