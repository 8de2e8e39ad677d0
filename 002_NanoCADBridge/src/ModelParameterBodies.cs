/*
 * Resolves the bodies a parameter edit may touch, and finds which of them owns a given feature.
 * Resolve first requires that the active document is the named drawing in state and that Model
 * Space is current. For each scoped handle, or the single Handle when no scope is given, it checks
 * the entity and its layer, maps it to an Mc3dSolid, gathers its history and view followers, and
 * captures a healthy snapshot. After the loop, every standalone view set gains all resolved body
 * IDs as mutable sources. Owner requires exactly one body whose history contains the feature.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed record ModelParameterBody(string Handle, Mc3dSolid Body, JsonElement Before, ModelViewFollowers.Snapshot Views);
internal static class ModelParameterBodies
{
    internal static ModelParameterBody[] Resolve(ModelParameterArguments args, DocumentState state, Transaction tx, Action? cancel = null)
    {
        // Paths are compared after full-path normalization, ignoring case. An unnamed drawing is
        // rejected.
        if (McDocument.ActiveDocument is not { } active || !(state.Document.IsNamedDrawing && !string.IsNullOrWhiteSpace(active.Path) && string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Use the matching named document.");
        var db = state.Document.Database; var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace]; if (db.CurrentSpaceId != model) throw new DomainException("OUT_OF_SCOPE", "Activate Model Space.");
        var bodies = new List<ModelParameterBody>();
        foreach (var handle in args.ScopeHandles ?? new[] { args.Handle })
        {
            // Only the exact Solid3d type owned directly by Model Space is accepted. Locked, off,
            // frozen or dependent layers are rejected.
            cancel?.Invoke(); var id = CadStructureWriter.Find(db, handle); if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d top || top.GetType() != typeof(Solid3d) || top.OwnerId != model) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Every scoped handle must identify a top-level native model."); var owningLayer = (LayerTableRecord)tx.GetObject(top.LayerId, OpenMode.ForRead); if (owningLayer.IsLocked || owningLayer.IsOff || owningLayer.IsFrozen || owningLayer.IsDependent) throw new DomainException("LAYER_UNAVAILABLE", "Every scoped model layer must be available.");
            // Every body must share the owning document of the first body.
            var body = McObjectId.FromHandle(id.Handle.Value, active.ID).GetObjectOfType<Mc3dSolid>(); if (body is null) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Scoped body identity unavailable."); if (bodies.Count > 0 && bodies[0].Body.DbEntity.Document.ID != body.DbEntity.Document.ID) throw new DomainException("OUT_OF_SCOPE", "Scoped models must share one owning MCS document network.");
            var historyIds = ModelInventoryBudget.History(body, cancel); var views = ModelViewFollowers.Resolve(body, historyIds.ToArray(), cancel, true);
            // The snapshot is captured for this handle alone by replacing Handle in a copy of
            // args.
            var snapshot = ModelParameterSnapshot.Capture(args with { Handle = handle }, state, cancel); ModelParameterSnapshot.Healthy(snapshot); bodies.Add(new ModelParameterBody(handle, body, snapshot, views));
        }
        var resolvedSources=bodies.Select(value=>value.Body.ID).ToHashSet();
        foreach(var value in bodies)
        {
            // This step waits until the loop has finished, because only then is the full set of
            // body IDs known.
            if(value.Views.Standalone!=null)value.Views.Standalone.MutableSources.UnionWith(resolvedSources);
        }
        return bodies.ToArray();
    }
    internal static ModelParameterBody Owner(
        ModelParameterBody[] bodies,
        McObjectId feature,
        Action? cancel=null)
    {
        // History is recomputed for each body on every call.
        var owners=bodies.Where(b=>
        {
            cancel?.Invoke();
            return ModelInventoryBudget.History(b.Body,cancel).Contains(feature);
        }).ToArray();
        // Both zero owners and more than one owner are rejected.
        if(owners.Length!=1)
        { throw new DomainException("CAPABILITY_UNAVAILABLE","A parameter consumer is outside explicit scope_handles or lacks a unique history owner."); }
        return owners[0];
    }
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
}
