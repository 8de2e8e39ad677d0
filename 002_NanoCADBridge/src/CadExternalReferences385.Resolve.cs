/*
 * Checks one external-reference edit inside the caller's transaction before anything is written,
 * and packs what it found into a Resolved record. Attach, insert and underlay edits are checked
 * against the target space, an existing writable layer, and a name that is still free in the block
 * table or the kind's definition dictionary, and then their source file is stamped. Definition
 * lifecycles and occurrence edits instead locate an existing object by handle and compare a
 * freshly computed token with the one the caller read. They also collect the root state of the
 * definition's other occurrences as peers keyed by object id. Cancellation is polled at entry and
 * passed to every helper that walks objects or files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadExternalReferences385
{
    /// <summary>
    /// The kind's native definition dictionary under the named objects dictionary, or a null id
    /// when the drawing has none yet; nothing is created here.
    /// </summary>
    private static ObjectId ExistingDictionary(Database db, Transaction tr, string kind)
    {
        ObjectId id;
        // Raster images use the host's image-dictionary lookup; every other kind is looked up by
        // its key under the named objects dictionary, and a missing key gives a null id, not a new
        // dictionary.
        if (kind == "raster_image") id = RasterImageDef.GetImageDictionary(db);
        else
        {
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            string key = DictionaryKey(kind);
            id = named.Contains(key) ? named.GetAt(key) : ObjectId.Null;
        }
        // An id that Live rejects is treated like an absent dictionary, so the name check in
        // Resolve passes for it.
        if (!Live(id)) return ObjectId.Null;
        Need(tr.GetObject(id, OpenMode.ForRead) is DBDictionary, "Native reference dictionary entry is not a dictionary.");
        return id;
    }

    /// <summary>
    /// Read-only preflight of one reference edit: creations check layer, name and source file;
    /// occurrence edits check the entity token; definition lifecycles check the definition token.
    /// Unselected occurrences of the same definition are snapshotted as peers.
    /// </summary>
    internal static Resolved Resolve(ExternalReferenceEdit385 edit, StructureWriteArguments args, Database db, Transaction tr,
        ObjectId space, Func<ObjectId, LayerWriteState> layer, Action cancel)
    {
        cancel();
        // The switch maps each of the three creation records to one tuple; underlays use their
        // Format string as the kind, so that format is what ExistingDictionary and ResolvePath
        // receive.
        if (edit is AttachXref385 or InsertRasterImage385 or AttachUnderlay385)
        {
            (string kind, string name, string layerName, string stored) = edit switch
            {
                AttachXref385 x => ("xref", x.Name, x.Layer, x.SourcePath),
                InsertRasterImage385 r => ("raster_image", r.Name, r.Layer, r.SourcePath),
                AttachUnderlay385 u => (u.Format, u.Name, u.Layer, u.SourcePath),
                _ => throw new InvalidOperationException()
            };
            CadBlockSpace.RequireSpace(db, tr, space);
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The layer must already exist and must pass the write-state callback's attribute
            // check; no layer is created here.
            Need(layers.Has(layerName), "Reference layer does not exist.", "LAYER_UNAVAILABLE");
            ObjectId layerId = layers[layerName];
            layer(layerId).RequireAttributeWrite();
            // Xrefs live as block definitions, so their name must be free in the block table;
            // other kinds must be free in their dictionary, and a drawing with no dictionary yet
            // passes.
            if (kind == "xref")
                Need(!((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(name),
                    "A block definition with the requested xref name already exists.", "DEFINITION_EXISTS");
            else
            {
                ObjectId dictionary = ExistingDictionary(db, tr, kind);
                Need(dictionary.IsNull || !((DBDictionary)tr.GetObject(dictionary, OpenMode.ForRead)).Contains(name),
                    "Native reference dictionary already contains the requested name.", "DEFINITION_EXISTS");
            }
            // The stored path is resolved against the drawing before stamping and the result is
            // taken as non-null. Creations carry no entity, no definition, no before-state and an
            // empty peer map.
            FileStamp source = File(ResolvePath(stored, kind, db), true, cancel)!;
            return new Resolved(edit, space, layerId, ObjectId.Null, ObjectId.Null, kind, name, source, default,
                new Dictionary<ObjectId, JsonElement>());
        }

        (string handle, string token, string? expectedKind) = edit switch
        {
            SetReferencePlacement385 p => (p.Handle, p.ReferenceToken, p.ReferenceKind),
            SetRasterImageDisplay390 d => (d.Handle, d.ReferenceToken, "raster_image"),
            SetRasterImageClip391 c => (c.Handle, c.ReferenceToken, "raster_image"),
            ReferenceLifecycle385 l => (l.Handle, l.ReferenceToken, l.ReferenceKind),
            _ => throw new DomainException("INVALID_ARGUMENT", "Unknown external-reference operation.")
        };
        ObjectId id = CadStructureWriter.Find(db, handle);
        // Only these three lifecycle actions select a definition; any other ReferenceLifecycle385
        // action falls through to the occurrence path below.
        bool lifecycle = edit is ReferenceLifecycle385 { Action: "reload_xref" or "detach_xref" or "reload_reference" };
        if (lifecycle)
        {
            // Definition lifecycles select the definition by its handle and definition token.
            var lifecycleEdit = (ReferenceLifecycle385)edit;
            DBObject item = RequireDefinition(id, expectedKind!, db, tr);
            JsonElement state = DefinitionState(item, expectedKind!, db, tr, cancel);
            ObjectId[] occurrences = References(id, expectedKind!, db, tr, cancel);
            // The definition state and its occurrences are read before the comparison; a token
            // that differs from the caller's is a REFERENCE_CONFLICT, not an overwrite.
            Need(Token(state) == token, "Reference definition changed since the read; refresh its reference_token.", "REFERENCE_CONFLICT");
            // An explicit new source path wins; detach_xref without one gets a null source;
            // otherwise the definition's current path is stamped again.
            FileStamp? source = lifecycleEdit.SourcePath is not null
                ? File(ResolvePath(lifecycleEdit.SourcePath, expectedKind!, db), true, cancel)
                : lifecycleEdit.Action == "detach_xref" ? null : File(SourcePath(item, expectedKind!, db), true, cancel);
            // Every occurrence of the definition becomes a peer, with its root state keyed by
            // object id.
            var peers = occurrences.ToDictionary(peer => peer, peer => Root((Entity)tr.GetObject(peer, OpenMode.ForRead), tr, cancel));
            return new Resolved(edit, space, ObjectId.Null, id, id, expectedKind!, state.GetProperty("name").GetString()!, source!, state, peers)
                { DefinitionBefore = state };
        }

        // Occurrence edits select one top-level reference entity by its entity token.
        Need(tr.GetObject(id, OpenMode.ForRead) is Entity, "The selected handle is not a native reference entity.", "UNSUPPORTED_ENTITY_TYPE");
        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
        string entityKind = Kind(entity);
        Need(entityKind == expectedKind, "reference_kind differs from the selected native reference.", "INVALID_ARGUMENT");
        // The reference must be owned directly by the requested space, so a reference nested
        // inside a block definition is refused.
        Need(entity.OwnerId == space, "Select a top-level reference in the requested target space.");
        ObjectId definition = Definition(entity);
        DBObject definitionItem = RequireDefinition(definition, entityKind, db, tr);
        RequireRoot(entity, db, tr);
        CadBlockSpace.RequireSpace(db, tr, entity.OwnerId);
        JsonElement before = Root(entity, tr, cancel);
        Need(Token(before) == token, "Reference changed since the read; refresh its reference_token.", "REFERENCE_CONFLICT");
        CadRasterCalibration.Plan? calibration = null;
        // Placement edits either prepare a calibration plan, which only raster images accept, or
        // pass the entity to Plane; clip edits are checked by the raster clip resolver.
        if (edit is SetReferencePlacement385 placement)
        {
            if (placement.Properties.Calibration is not null)
            {
                Need(entity is RasterImage, "Calibration applies only to raster images.", "INVALID_ARGUMENT");
                calibration = CadRasterCalibration.Prepare((RasterImage)entity, placement.Properties.Calibration);
            }
            else Plane(entity);
        }
        else if (edit is SetRasterImageClip391 clip) CadRasterImageClip391.Resolve((RasterImage)entity, clip, cancel);
        // The definition snapshot comes after the occurrence checks; peers are gathered
        // non-strictly and exclude the edited occurrence, so a definition with a single occurrence
        // gives an empty peer map.
        JsonElement definitionBefore = DefinitionState(definitionItem, entityKind, db, tr, cancel);
        var others = References(definition, entityKind, db, tr, cancel, strict: false).Where(peer => peer != id)
            .ToDictionary(peer => peer, peer => Root((Entity)tr.GetObject(peer, OpenMode.ForRead), tr, cancel));
        return new Resolved(edit, space, entity.LayerId, id, definition, entityKind, definitionBefore.GetProperty("name").GetString()!,
            null!, before, others) { DefinitionBefore = definitionBefore, Calibration = calibration };
    }
}
