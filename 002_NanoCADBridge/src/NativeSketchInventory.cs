/*
 * Collects the object ids tied to a 2D constraint manager's sketch and reports whether that list
 * is complete. Read uses the manager's own constraint list when the manager lacks a sketch or
 * scope link. Otherwise it passes NativeConstraintInventory.Read a callback that gathers ids from
 * the owning sketch after checking that sketch and its document against the manager. CompleteIds
 * wraps Read and returns null unless the result is complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal static class NativeSketchInventory
{
    internal static NativeConstraintInventory.Result Read(
        Constraints2D manager,
        PlanarSketch sketch,
        Action cancel)
    {
        // With no sketch or scope link, the manager's own list is the only source. A null list
        // yields an empty, incomplete result with the unlinked reason.
        if (manager.PlanarSketchId.IsNull || manager.ScopeId.IsNull)
        {
            List<McObjectId> legacy = manager.GetAllConstraints();
            if (legacy != null)
                ModelInventoryBudget.Ids(legacy, cancel);
            return new NativeConstraintInventory.Result(
                legacy ?? [],
                legacy != null,
                "native_unlinked_editor_list",
                legacy == null ? "native_scope_unlinked" : null);
        }

        return NativeConstraintInventory.Read(
            manager,
            () =>
            {
                // A caller-supplied sketch is used as given, but it must still carry the manager's
                // sketch id, or the callback returns null.
                PlanarSketch owner = sketch
                    ?? manager.PlanarSketchId.GetObjectOfType<PlanarSketch>();
                if (owner == null || owner.ID != manager.PlanarSketchId)
                    return null;

                // In edit mode the active sheet serves as the owner's document. If it differs from
                // the manager's document, the callback returns null.
                McDocument ownerDocument = owner.IsInEditMode
                    ? McDocumentsManager.GetActiveSheet()
                    : owner.DbEntity.Document;
                if (ownerDocument == null || ownerDocument.ID != manager.DocumentId)
                    return null;

                List<McObjectId> projected = owner.GetContainingObjects(
                    includeReferences: true,
                    includeExternalReferences: true,
                    includeReferencesOrigins: true);
                Dictionary<McObjectId, EntityGeometry> geometries =
                    owner.GetAllItemsGeometry(false);
                try
                {
                    if (projected != null)
                        ModelInventoryBudget.Ids(projected, cancel);
                    if (geometries != null)
                        ModelInventoryBudget.Ids(geometries.Keys, cancel);
                    // Projected ids and geometry keys are merged and deduplicated, so an id found
                    // in both appears once.
                    return ((IEnumerable<McObjectId>)projected ?? Array.Empty<McObjectId>())
                        .Concat((IEnumerable<McObjectId>)geometries?.Keys ?? Array.Empty<McObjectId>())
                        .Distinct()
                        .ToArray();
                }
                finally
                {
                    // Geometry values may share instances, so they are made distinct by reference
                    // and each disposable is disposed once, even if the steps above throw.
                    if (geometries != null)
                    {
                        foreach (object obj in geometries.Values.Distinct(
                                     ReferenceEqualityComparer.Instance))
                        {
                            if (obj is IDisposable disposable)
                                disposable.Dispose();
                        }
                    }
                }
            },
            cancel);
    }

    internal static List<McObjectId> CompleteIds(
        Constraints2D manager,
        Action cancel,
        PlanarSketch sketch = null)
    {
        NativeConstraintInventory.Result result = Read(manager, sketch, cancel);
        // An incomplete result becomes null, so a partial list is never returned as a full one.
        return result.Complete ? result.Ids : null;
    }
}
