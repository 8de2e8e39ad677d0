/*
 * Erases one block insertion and then verifies the outcome. Its owned attributes must match the
 * resolved list, and the insertion must be erased under the same id and owner. Each owned
 * attribute must be erased yet still owned by it, and the shared definition and its members must
 * stay live. When a resolved graph is present, its own verification runs last.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static class CadBlockEraser
{
    public static void Apply(BlockReference reference, CadBlockMover.Resolved resolved, Transaction tr, Action cancel)
    {
        var id = reference.ObjectId;
        var owner = reference.OwnerId;
        var definition = reference.BlockTableRecord;
        // The current attribute ids must equal the resolved ones in the same order.
        if (!reference.AttributeCollection.Cast<ObjectId>().SequenceEqual(resolved.Attributes))
        {
            throw new DomainException("BLOCK_ERASE_MISMATCH", "Owned attribute collection changed before erase.");
        }
        cancel();
        reference.Erase(true);
        if (!id.IsErased || reference.ObjectId != id || reference.OwnerId != owner || definition.IsErased || definition.IsEffectivelyErased)
        {
            throw new DomainException("BLOCK_ERASE_MISMATCH", "Erase changed ownership/definition or did not erase the selected insertion.");
        }
        foreach (var attributeId in resolved.Attributes)
        {
            cancel();
            if (!attributeId.IsErased && !attributeId.IsEffectivelyErased)
            {
                throw new DomainException("BLOCK_ERASE_MISMATCH", "Native erase retained a live owned attribute.");
            }
            // Opened with openErased set to true, because the attribute is expected to be erased
            // by now.
            if (((AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead, true)).OwnerId != id)
            {
                throw new DomainException("BLOCK_ERASE_MISMATCH", "Erased attribute ownership changed.");
            }
        }
        // Checks both primitive and attribute-definition ids of the shared definition.
        foreach (var definitionId in resolved.Definition.PrimitiveIds.Concat(resolved.Definition.AttributeIds))
        {
            cancel();
            if (definitionId.IsErased || definitionId.IsEffectivelyErased)
            {
                throw new DomainException("BLOCK_ERASE_MISMATCH", "Erase affected the shared definition.");
            }
        }
        resolved.Graph?.Verify(tr, cancel);
    }
}
