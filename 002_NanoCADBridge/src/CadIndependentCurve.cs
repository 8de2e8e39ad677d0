/*
 * Refuses direct curvature edits on a curve that something else depends on, by throwing a
 * DomainException with code UNSUPPORTED_CURVE_DEPENDENCIES. Require checks the entity's own fields
 * and reactors, then calls RequireModelIndependence. That method checks native 3D models only when
 * both MultiCAD assemblies are loaded. CheckModels walks model-space 3D solids in the caller's
 * transaction, and the curve counts as linked if it is a part of a solid, the source of a
 * projection sketch, the axis of a revolve, or an id referenced by a part's paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    /// <summary>Find linked native consumers before direct curve editing.</summary>
    internal static class CadIndependentCurve
    {
        /// <summary>
        /// Fields or non-organizational reactors are rejected first, so the model scan runs only
        /// for a curve with no direct links.
        /// </summary>
        internal static void Require(Entity source, Database db, Transaction tx, Action cancel)
        {
            if (source.HasFields || CadDrawingGroups431.HasNonOrganizationalReactors(source, tx, cancel)) throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "Direct curvature edits require an independent curve; use its constraints/model adapter for a linked source.");
            RequireModelIndependence(source, db, tx, cancel);
        }
        internal static void RequireModelIndependence(Entity source, Database db, Transaction tx, Action cancel)
        {
            var loaded = new System.Collections.Generic.HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), System.StringComparer.OrdinalIgnoreCase);
            // If either assembly is absent, no native model check is possible and the curve is
            // accepted without one.
            if (!loaded.Contains("mapimgd") || !loaded.Contains("MapiBaseTypes")) return;
            CheckModels(source, db, tx, cancel);
        }
        /// <summary>
        /// Because this method is never inlined, its Multicad and Mc3D type references are resolved
        /// only when it is itself compiled, which happens after the assembly check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CheckModels(Entity source, Database db, Transaction tx, Action cancel)
        {
            var doc = McDocument.ActiveDocument;
            // A database with an empty filename skips the path comparison, while a missing active
            // document always fails.
            if (doc == null || (!string.IsNullOrEmpty(db.Filename) && !string.Equals(Path.GetFullPath(db.Filename), Path.GetFullPath(doc.Path), StringComparison.OrdinalIgnoreCase))) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Cannot establish the matching MultiCAD document for curvature editing.");
            // A curve with no MultiCAD id cannot be referenced by a model, so there is nothing to
            // check.
            var sourceId = McObjectId.FromHandle(source.Handle.Value, doc.ID); if (sourceId.IsNull) return;
            ObjectId dbModel = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            var budget = new CadContourBudget344(cancel, 8388608L);
            foreach (ObjectId id in ((BlockTableRecord)tx.GetObject(dbModel, OpenMode.ForRead))) {
                // The cancel callback runs before each record, and null, invalid or erased records
                // are skipped before they reach the budget.
                cancel(); if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased) continue;
                budget.Add(id.Handle.ToString());
                if (!(tx.GetObject(id, OpenMode.ForRead) is Solid3d)) continue;
                var candidate = McObjectId.FromHandle(id.Handle.Value, doc.ID).GetObjectOfType<Mc3dSolid>(); if (candidate == null) continue;
                List<McObjectId> refs = candidate.GetPartContents(false); if (refs == null) throw new DomainException("HISTORY_UNAVAILABLE", "Cannot prove curve independence from an unavailable native model history.");
                // A part equal to the curve throws at once, and any other part throws only if it
                // projects from the curve or uses it as a revolve axis.
                foreach (McObjectId r in refs) { cancel(); budget.Add(new { model = id.Handle.ToString(), part = r.ToString() }); if (r != sourceId) {
                    var paths = r.GetObjectOfType<ProjectionSketchEnt>(); bool linked = paths != null && paths.SrcObjectID == sourceId;
                    if (!linked) { var rev = r.GetObjectOfType<RevolveFeature>(); linked = rev != null && rev.Axis.ID == sourceId; }
                    if (!linked) continue;
                }
                    throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "Curve belongs to a native model; use drawing dimensions or the model sketch adapter."); }
                // Referenced ids are matched to the curve as strings, ignoring case.
                foreach (string referenced in NativePathSources.ReferencedIds(refs, cancel)) { budget.Add(referenced); if (string.Equals(referenced, sourceId.ToString(), StringComparison.OrdinalIgnoreCase)) throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "Curve supports a native model sketch/path; use its owning edit route."); }
            }
        }
    }
}
