/*
 * Copies a top-level block insertion and its attributes by a translation or a general matrix.
 * CheckSource refuses sources whose insertion or attributes carry extension dictionaries or XData.
 * PreviewMatrix transforms a disposable duplicate of the mover's preview. ApplyMatrix builds new
 * entities from the source, transforms and snapshots them while detached, appends them to the same
 * space, then compares ownership, definition, attribute order and properties with that snapshot.
 * The translation entry points derive their matrix from the copy's handles and displacement.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
#pragma warning disable CA1416

namespace NanoCADBridge;

internal static class CadBlockCopier
{
    /// <summary>
    /// Checks the insertion and each resolved attribute, calling cancel before each one.
    /// </summary>
    internal static void CheckSource(BlockReference reference, CadBlockMover.Resolved resolved, Transaction tr, Action cancel)
    {
        foreach (var original in new DBObject[] { reference }.Concat(resolved.Attributes.Select(id => tr.GetObject(id, OpenMode.ForRead))))
        {
            cancel();
            using var data = original.XData;
            if (!original.ExtensionDictionary.IsNull || data is not null)
            {
                throw new DomainException("UNSUPPORTED_BLOCK_CONTENT", "Block copy excludes root/attribute extension dictionaries and XData; no opaque metadata is discarded.");
            }
            // Attributes also go through the multiline copy check.
            if (original is AttributeReference attribute) NativeBlockMultiline442.CheckCopy(attribute, cancel);
        }
    }

    /// <summary>
    /// The copy is expressed as a move spec with the same handles and displacement so that
    /// CadModifier.Matrix can build the matrix.
    /// </summary>
    private static MoveSpec Translation(CopySpec copy) =>
        new(copy.Handles, copy.Displacement, null);

    internal static void Preview(CadBlockMover.Preview source, CadBlockMover.Resolved resolved, CopySpec operation, Transaction tr, Action cancel)
    {
        PreviewMatrix(source, resolved, CadModifier.Matrix(Translation(operation)), tr, cancel);
    }

    internal static void PreviewMatrix(CadBlockMover.Preview source, CadBlockMover.Resolved resolved, Matrix3d matrix, Transaction tr, Action cancel, bool keepAttributeTextReadable = false)
    {
        // Only the duplicate is transformed, and it is disposed when the method returns.
        using var duplicate = CadBlockMover.DuplicatePreview(source, cancel);
        CadBlockMover.TransformMatrix(duplicate.Reference, duplicate.Attributes, resolved, matrix, tr, cancel, true, keepAttributeTextReadable);
    }

    internal static BlockReference Apply(BlockReference source, CadBlockMover.Resolved resolved, CopySpec operation, ObjectId modelId,
        Transaction tr, List<Entity> owned, Action cancel)
    {
        return ApplyMatrix(source, resolved, CadModifier.Matrix(Translation(operation)), modelId, tr, owned, cancel);
    }

    internal static BlockReference ApplyMatrix(BlockReference source, CadBlockMover.Resolved resolved, Matrix3d matrix, ObjectId modelId,
        Transaction tr, List<Entity> owned, Action cancel, bool keepAttributeTextReadable = false)
    {
        var scope = CadBlockSpace.RequireTopLevel(source, source.Database, tr);
        // The source, its resolved definition and the writable space for its scope kind must all
        // equal modelId, so the copy stays in the source's space.
        if (source.OwnerId != modelId || resolved.Definition.Model != modelId ||
            CadBlockSpace.RequireWriteSpace(source.Database, tr, scope.Kind, cancel) != modelId)
        {
            throw new DomainException("OUT_OF_SCOPE", "Block copy must preserve its requested active Model or paper-layout space.");
        }
        var prepared = CadBlockMover.Prepare(source, resolved, tr, cancel);
        // New entities are added to owned before any transform or append, so the caller holds them
        // even if a later step throws.
        owned.Add(prepared.Reference);
        owned.AddRange(prepared.Attributes);
        CadBlockMover.TransformMatrix(prepared.Reference, prepared.Attributes, resolved, matrix, tr, cancel, true, keepAttributeTextReadable);
        // The expected snapshot is taken while the copy is still detached.
        var expected = CadBlockMover.Snapshot(prepared, cancel);
        var owner = (BlockTableRecord)tr.GetObject(modelId, OpenMode.ForWrite);
        // The insertion is appended and registered before its attributes, which are then appended
        // to its collection.
        owner.AppendEntity(prepared.Reference);
        tr.AddNewlyCreatedDBObject(prepared.Reference, true);
        foreach (AttributeReference attribute in prepared.Attributes)
        {
            cancel();
            prepared.Reference.AttributeCollection.AppendAttribute(attribute);
            tr.AddNewlyCreatedDBObject(attribute, true);
            // Each attribute must be owned by the new insertion and have a new id that is not a
            // source attribute id.
            if (!attribute.OwnerId.Equals(prepared.Reference.ObjectId) ||
                attribute.ObjectId.IsNull || resolved.Attributes.Contains(attribute.ObjectId))
            {
                throw new DomainException("BLOCK_COPY_MISMATCH", "New attribute ownership/identity was not retained.");
            }
        }
        // The copy must sit in modelId, share the source's definition, list its attributes in
        // prepared order and still match the detached snapshot.
        if (!prepared.Reference.OwnerId.Equals(modelId) ||
            !prepared.Reference.BlockTableRecord.Equals(source.BlockTableRecord) ||
            !prepared.Reference.AttributeCollection.Cast<ObjectId>().SequenceEqual(prepared.Attributes.Select(a => a.ObjectId)) ||
            !BlockMoveGeometry.SameProperties(expected, CadBlockMover.Snapshot(prepared, cancel)))
        {
            throw new DomainException("BLOCK_COPY_MISMATCH", "Appended block copy differs from its detached geometry/properties or ownership.");
        }
        // When a graph is present it is verified last, after the copy is in place.
        resolved.Graph?.Verify(tr, cancel);
        return prepared.Reference;
    }
}
