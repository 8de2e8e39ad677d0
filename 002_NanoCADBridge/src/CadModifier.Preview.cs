/*
 * Builds a dry-run preview of a batch of CAD modifications. Source entities are opened read-only,
 * and each edit is played on detached copies or on planned block copies. Operations of certain
 * kinds, when alone in the batch, go to dedicated previewers and return early. Tolerance and
 * dimension edits are previewed against the originals first. Every other edit is applied in order
 * to per-handle copies, so later operations see the effect of earlier ones. Shared outputs are
 * checked in batch at the end, and all detached objects are disposed in a finally block.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using Exception = System.Exception;
using NanoCAD;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using static NanoCAD.Contracts.Wire;
using Teigha.Runtime;
using Teigha.DatabaseServices;
using Teigha.GraphicsSystem;
using Teigha.Geometry;
using Teigha.PointCloudCollection;

namespace NanoCADBridge;

static partial class CadModifier
{
    /// <summary>
    /// Runs the checks of a modification without changing the drawing. It returns normally when
    /// every planned edit succeeds, and it propagates the exception of the first step that fails.
    /// The cancel callback is invoked before each source and each handle so that long batches can
    /// be interrupted.
    /// </summary>
    public static void Preview(ModifyArguments args, Resolved resolved, Transaction tr, Action cancel)
    {
        // The copy-capacity check runs before any dispatch, so it applies to every path below,
        // including the single-operation shortcuts.
        CadContourBudget344.CheckCopyCapacity(args, cancel);
        // Each single-operation kind in this run of checks owns its complete preview and returns.
        // Later checks are reached only when the batch has several operations or an unmatched
        // kind.
        if (args.Operations.Length == 1 && args.Operations[0] is SetMLeaderInstance442 instance)
        {
            CadMLeaderInstance442.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is MLeaderTopologyEdit431 topology)
        {
            CadMLeaderTopology431.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is MLeaderGeometryEdit388 geometry)
        {
            CadMLeaderGeometry388.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is NativeWindowStretchEdit387 windowStretch)
        {
            CadNativeWindowStretch387.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is NativeStretchEdit345 nativeStretch)
        {
            CadNativeStretch345.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is NativeCornerCurveSpec343 corner)
        {
            CadIndependentContourCorners343.Preview(args, resolved, tr, cancel);
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is NativeContourFinishingSpec342 contourFinish)
        {
            // The database comes from the first handle of the operation, so a contour-finishing
            // spec needs at least one handle that is present in resolved.Sources.
            var first = (Entity)tr.GetObject(resolved.Sources[contourFinish.Handles[0]], OpenMode.ForRead);
            CadNativeContourFinishing342.Preview(args, resolved, first.Database!, tr, cancel, false);
            return;
        }
        // The tolerance previews are collected rather than discarded because the same list is
        // size-checked below and then passed to BatchOutput at the end.
        var toleranceFrames = new List<ToleranceFrameChange356>();
        foreach (var edit in args.Operations.OfType<ToleranceEdit356>())
            foreach (var handle in edit.Handles)
            {
                // Each handle named by each tolerance edit produces one change entry. A handle
                // named by two tolerance edits therefore yields two entries.
                var original = (FeatureControlFrame)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
                toleranceFrames.Add(CadToleranceFrame356.Preview(original, edit, original.Database!, tr, cancel));
            }
        // The limit is tested on the serialized UTF-8 size with Wire.Json, after all frames are
        // previewed. The list is measured as one whole array, not per frame.
        if (JsonSerializer.SerializeToUtf8Bytes(toleranceFrames, Wire.Json).Length > 229376)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Planned complete tolerance changes exceed actual response bytes; no frame was edited.");
        // Dimension display and definition edits are previewed against the read-only originals,
        // and their results are not kept. The clone loop below skips sources touched only by these
        // kinds.
        foreach (var edit in args.Operations.Where(op => op is DimensionDisplayEdit341 or DimensionDefinitionEdit341))
            foreach (var handle in edit.Handles)
            {
                var original = (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
                CadDimensionEditing341.Preview(original, edit, original.Database!, tr, cancel);
            }
        // These single-operation kinds need nothing beyond the capacity, tolerance and dimension
        // steps above. They return before any clones are made.
        if (args.Operations.Length == 1 && args.Operations[0] is SliceSolidSpec or SeparateSolidSpec or SolidFaceEditSpec or SolidReplacement409) return;
        // A table edit returns here only for the cell-format operation or an operation that
        // TableTopologyValidation354 reports it handles. Other table edits continue to the general
        // clone path.
        if (args.Operations.Length == 1 && args.Operations[0] is TableEditingSpec topologyEdit && (topologyEdit.Operation == "set_table_cell_format" || TableTopologyValidation354.Handles(topologyEdit.Operation))) return;
        if (args.Operations.Length == 1 && args.Operations[0] is TableContentsEditing364 || args.Operations.Length == 1 && args.Operations[0] is TableValueEditingSpec || (args.Operations.Length == 1 && args.Operations[0] is TableFormulaEditingSpec343)) return;
        if (args.Operations.Length == 1 && args.Operations[0] is TableCellLayoutEdit340) return;
        if (args.Operations.Length == 1 && args.Operations[0] is TableGridLayoutEdit341) return;
        // The indexed path needs every operation to be a resize and at least one of them to target
        // an indexed table. Only the first handle of each resize is tested, and each table is
        // opened for that test.
        if (args.Operations.All(op => op is ResizeTableSpec) && args.Operations.Any(op => CadTableIndexedSize371.UsesIndexed((Table)tr.GetObject(resolved.Sources[op.Handles[0]], OpenMode.ForRead), cancel)))
        {
            // Each source table is preflighted with only the resize edits whose handles include
            // that table's key. A table named by no resize gets an empty sequence.
            foreach (var source in resolved.Sources)
            {
                cancel(); var table = (Table)tr.GetObject(source.Value, OpenMode.ForRead);
                CadTableIndexedSize371.Preflight(table, args.Operations.OfType<ResizeTableSpec>().Where(edit => edit.Handles.Contains(source.Key)), table.Database!, tr, cancel);
            }
            return;
        }
        if (args.Operations.Length == 1 && args.Operations[0] is NativeOffsetCurveSpec341) return;
        // The first handle is the boolean subject. The lambda lets the editor open any other
        // operand handle read-only from the same resolved sources.
        if (args.Operations.Length == 1 && args.Operations[0] is RegionBooleanEditSpec regionBoolean)
        {
            var subject = (Region)tr.GetObject(resolved.Sources[regionBoolean.Handles[0]], OpenMode.ForRead);
            CadRegionBooleanEditor.Preview(regionBoolean, subject, handle => (Region)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead), subject.Database!, tr, cancel);
            return;
        }
        // All handles of the assembly are opened up front and passed as one array, in handle
        // order.
        if (args.Operations.Length == 1 && args.Operations[0] is ContourAssemblySpec contourAssembly)
        {
            CadContourAssemblyEditor.Preview(contourAssembly, contourAssembly.Handles.Select(h => (Entity)tr.GetObject(resolved.Sources[h], OpenMode.ForRead)).ToArray(), cancel, tr);
            return;
        }
        // Maps source handle to its detached working copy. Edits for a handle mutate this one
        // copy, so a later operation sees the effect of earlier ones. The copies are disposed in
        // the finally block.
        var clones = new Dictionary<string, Entity>(StringComparer.Ordinal);
        // Blocks are prepared as a reference plus its attributes instead of a plain clone, so
        // block edits take their own branch below.
        var blocks = new Dictionary<string, CadBlockMover.Preview>(StringComparer.Ordinal);
        // Maps an operation index to the number of contours that operation planned. BatchOutput
        // uses it to size the projected result.
        var curveCounts = new Dictionary<int, int>();
        var mtextFormatChanges = new List<MTextFormatChange>();
        // The plane-geometry sources are captured before the try, so the finally block can verify
        // them even when planning throws.
        var planeGeometrySources = CadPlaneCurveTransforms394.CaptureSources(args, resolved, tr, cancel);
        try
        {
            foreach (var source in resolved.Sources)
            {
                cancel();
                // These three skips must stay in step with the same skips in the handle loop
                // below. A handle that gets no clone and is not skipped there would fail at
                // clones[handle].
                if (resolved.AssociatedDiameterLabels.ContainsKey(source.Key)) continue;
                if (resolved.PointClouds.Contains(source.Key)) continue;
                if (resolved.LegacyPolyline?.Sources.ContainsKey(source.Key) == true) continue;
                // The Any test is needed because All is true on an empty sequence. Without it, a
                // source named by no operation would be skipped too.
                if (args.Operations.Any(op => op.Handles.Contains(source.Key)) &&
                    args.Operations.Where(op => op.Handles.Contains(source.Key)).All(op => op is DimensionDisplayEdit341 or DimensionDefinitionEdit341 or ToleranceEdit356)) continue;
                // MText-format-only sources get no clone. In the handle loop they are either
                // checked against the original, when contour edits are present, or skipped.
                if (args.Operations.Any(op => op.Handles.Contains(source.Key)) && args.Operations.Where(op => op.Handles.Contains(source.Key)).All(op => op is SetMTextFormatSpec)) continue;
                if (args.Operations.Where(op => op.Handles.Contains(source.Key)).All(op => op is SetHatchPropertiesSpec) &&
                    args.Operations.Any(op => op.Handles.Contains(source.Key))) continue;
                var entity = (Entity)tr.GetObject(source.Value, OpenMode.ForRead);
                // Basic entities touched only by erase or property edits are not cloned, unless
                // some other operation references the handle without listing it in its Handles.
                if (BasicTarget(entity.GetType()) && args.Operations.Where(op => op.Handles.Contains(source.Key)).All(op => op is EraseSpec or PropertiesSpec) &&
                    args.Operations.Any(op => op.Handles.Contains(source.Key)) && !args.Operations.Any(op => EditReferences.All(op).Contains(source.Key) && !op.Handles.Contains(source.Key))) continue;
                // Block references become planned block previews. For other entities, the first
                // matching rule in this chain picks the detaching helper, so construction curves
                // are matched before the general Curve rule. Exact-type checks keep subclasses of
                // DBPoint and Wipeout on the later branches.
                if (resolved.Blocks.TryGetValue(source.Key, out var block)) blocks.Add(source.Key, CadBlockMover.Prepare((BlockReference)tr.GetObject(source.Value, OpenMode.ForRead), block, tr, cancel));
                else clones.Add(source.Key,
                    CadConstructionCurve443.Is(entity) ? CadConstructionCurve443.Detached(entity) :
                    entity.GetType() == typeof(DBPoint) ? CadPointEditor408.Detached((DBPoint)entity) :
                    entity is Dimension ? CadNativeDimensionBinding357.Clone(entity) :
                    CadAnnotationMirrorEditor340.Supported(entity.GetType()) ? CadAnnotationMirrorEditor340.Detached(entity) :
                    entity is Curve ? CadContourBudget344.Detached(entity) :
                    entity.GetType() == typeof(Wipeout) ? CadWipeout431.Detached((Wipeout)entity) :
                    (Entity)entity.Clone());
            }
            // An index loop is used because the operation index keys both curveCounts and
            // resolved.Properties.
            for (var index = 0; index < args.Operations.Length; ++index)
            {
                var edit = args.Operations[index];
                foreach (var handle in edit.Handles)
                {
                    if (resolved.AssociatedDiameterLabels.ContainsKey(handle)) continue;
                    if (resolved.PointClouds.Contains(handle)) continue;
                    if (resolved.LegacyPolyline?.Sources.ContainsKey(handle) == true) continue;
                    cancel();
                    // An MText format edit is validated only when the batch also contains a
                    // contour edit. Its projected result is then recorded for BatchOutput instead
                    // of being applied to a clone.
                    if (edit is SetMTextFormatSpec format && args.Operations.Any(CadContourEditor.Handles))
                    {
                        var original = (MText)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
                        var checkedFormat = CadMTextFormatEditor.CheckSource(original, format, original.Database!, tr, cancel);
                        mtextFormatChanges.Add(CadContourBudget344.ProjectedFormat(args, handle, checkedFormat.Warnings));
                        continue;
                    }
                    // These kinds were previewed above or need no working copy, so they never
                    // reach clones[handle].
                    if (edit is SetHatchPropertiesSpec or SetMTextFormatSpec or DimensionDisplayEdit341 or DimensionDefinitionEdit341 or ToleranceEdit356 or EraseSpec) continue;
                    // This mirrors the clone-skip rule for basic property targets. Without it, a
                    // property edit on an uncloned handle would reach clones[handle] and throw.
                    if (edit is PropertiesSpec && BasicTarget(((Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead)).GetType()) &&
                        args.Operations.Where(op => op.Handles.Contains(handle)).All(op => op is EraseSpec or PropertiesSpec)) continue;
                    // Block handles never reach the clone path. In the copy and mirror-copy cases,
                    // the planned preview is passed to the copier, with true marking a mirror
                    // copy. Any other non-erase edit transforms the planned reference and
                    // attributes in place.
                    if (blocks.TryGetValue(handle, out var planned))
                    {
                        // One operation may expand into several transforms. For example, a spec
                        // yielding three placements produces three matrix previews of the same
                        // planned block.
                        if (CopyTransforms2d407.Handles(edit))
                            foreach (var transform in CopyTransforms2d407.Expand(edit, cancel))
                                CadBlockCopier.PreviewMatrix(planned, resolved.Blocks[handle], Matrix(transform), tr, cancel, false);
                        else if (edit is Mirror2dSpec mirrorCopy && mirrorCopy.Copy) CadBlockCopier.PreviewMatrix(planned, resolved.Blocks[handle], Matrix(edit), tr, cancel, true);
                        else if (edit is CopySpec copy) CadBlockCopier.Preview(planned, resolved.Blocks[handle], copy, tr, cancel);
                        else if (edit is PropertiesSpec properties) CadBlockPropertyEditor.Preview(planned, properties, resolved.Properties[index], tr, cancel);
                        else if (edit is not EraseSpec) CadBlockMover.Transform(planned.Reference, planned.Attributes, resolved.Blocks[handle], edit, tr, cancel, true);
                        // Skipping here keeps block handles out of the clone-based steps below,
                        // including the geometry check.
                        continue;
                    }
                    // The binding is disposed at the end of each handle's iteration. The clone
                    // stays in clones for later operations and is released only in the finally
                    // block.
                    using var boundEntity = CadNativeDimensionBinding357.Bind(clones[handle]);
                    var target = boundEntity.Value;
                    if (edit is EraseSpec) continue;
                    // Each expanded transform is applied to a fresh detached copy, and that copy
                    // is disposed after its geometry check. The working target is never moved by a
                    // copying operation.
                    if (CopyTransforms2d407.Handles(edit))
                    {
                        foreach (var transform in CopyTransforms2d407.Expand(edit, cancel))
                        {
                            // This chain must match the one used when building clones, so a copy
                            // of a copy is detached by the same helper as its source.
                            using var detached = CadConstructionCurve443.Is(target) ? CadConstructionCurve443.Detached(target) :
                                target.GetType() == typeof(DBPoint) ? CadPointEditor408.Detached((DBPoint)target) :
                                target is Dimension ? CadNativeDimensionBinding357.Clone(target) :
                                CadAnnotationMirrorEditor340.Supported(target.GetType()) ? CadAnnotationMirrorEditor340.Detached(target) :
                                target is Curve ? CadContourBudget344.Detached(target) :
                                target.GetType() == typeof(Wipeout) ? CadWipeout431.Detached((Wipeout)target) :
                                (Entity)target.Clone();
                            Transform(detached, transform, tr, cancel);
                            CheckOperationGeometry(detached, transform, cancel);
                        }
                        continue;
                    }
                    // Boundaries are looked up in clones rather than the originals, so a boundary
                    // already edited earlier in this batch is planned in its edited state. A
                    // boundary handle must therefore have a clone.
                    if (CadContourEditor.Handles(edit))
                    {
                        var contours = CadContourEditor.Plan(target, edit, boundary => clones[boundary], cancel, null);
                        // A later contour operation with the same index would overwrite this
                        // count. Each index is visited once per handle, so with several handles
                        // the last handle's count is kept.
                        curveCounts[index] = contours.Length;
                        // Single throws unless planning produced exactly one contour. Other
                        // contour edits create each contour and dispose it at once, so only
                        // creation is checked.
                        if (edit is ExtendCurveSpec)
                            CadContourEditor.Extend(target, contours.Single(), cancel);
                        else
                            foreach (var contour in contours)
                                using (CadContourEditor.Create(target, contour, cancel)) { }
                        continue;
                    }
                    // Plain copies and copying mirrors go through the same detached path, with the
                    // handle passed so the transform can refer to its source. Every later else-if
                    // applies the edit in place on the working target, and any unlisted kind falls
                    // back to Transform.
                    if (edit is CopySpec or Mirror2dSpec { Copy: true })
                    {
                        using var detached = CadConstructionCurve443.Is(target) ? CadConstructionCurve443.Detached(target) :
                            target.GetType() == typeof(DBPoint) ? CadPointEditor408.Detached((DBPoint)target) :
                            target is Dimension ? CadNativeDimensionBinding357.Clone(target) :
                            CadAnnotationMirrorEditor340.Supported(target.GetType()) ? CadAnnotationMirrorEditor340.Detached(target) :
                            target is Curve ? CadContourBudget344.Detached(target) :
                            target.GetType() == typeof(Wipeout) ? CadWipeout431.Detached((Wipeout)target) :
                            (Entity)target.Clone();
                        Transform(detached, edit, tr, cancel, null, handle);
                        CheckOperationGeometry(detached, edit, cancel);
                        continue;
                    }
                    else if (edit is SolidOffsetEdit353 offsetEdit) CadSolidStockEditor353.Offset(offsetEdit, (Solid3d)target, new EntityRef(args.BridgeId, args.DocumentId, handle), cancel, (Solid3d)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead));
                    else if (edit is SolidBooleanEditSpec booleanEdit) CadSolidBooleanEditor.Apply(booleanEdit, (Solid3d)target, h => (Solid3d)tr.GetObject(resolved.Sources[h], OpenMode.ForRead), cancel);
                    else if (edit is SolidFinishingEditSpec finish) SolidFinisher.Apply(finish.AsCopySpec(target.Layer), (Solid3d)target, new EntityRef(args.BridgeId, args.DocumentId, handle), false, cancel, (Solid3d)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead));
                    else if (edit is SolidFaceEditSpec faceEdit) CadSolidFaceEditor.Apply(faceEdit, (Solid3d)target, new EntityRef(args.BridgeId, args.DocumentId, handle), cancel, null);
                    else if (edit is SolidDrillEditSpec drillEdit) SolidCreator.Drill(drillEdit.AsCopySpec(target.Layer), (Solid3d)target);
                    else if (edit is WipeoutBoundaryEdit431 wipeoutBoundary) CadWipeout431.SetBoundary((Wipeout)target, wipeoutBoundary, tr, cancel, false);
                    else if (edit is PointPositionEdit408 pointPosition) CadPointEditor408.SetPosition(target, pointPosition, tr, cancel);
                    else if (edit is CurveGeometrySpec curveGeometry) CadCurveGeometryEditor.Apply(target, curveGeometry, cancel, false);
                    else if (edit is PolylineVerticesSpec vertices) CadPolylineVertexEditor.Apply((Polyline)target, vertices, cancel);
                    else if (CadPolylineTopologyEditor.Handles(edit)) CadPolylineTopologyEditor.Apply((Polyline)target, edit, cancel);
                    else if (edit is DimensionFormatSpec dimensionFormat) CadDimensionFormatEditor.Apply(target, dimensionFormat, target.Database ?? tr.GetObject(resolved.Model, OpenMode.ForRead).Database!, tr, cancel, false);
                    else if (edit is SetHatchPatternSpec pattern) CadHatchPatternEditor.Apply((Hatch)target, pattern, cancel, false);
                    else if (edit is ReplaceMLeaderTextSpec text) CadMLeaderTextEditor.Apply((MLeader)target, text, cancel);
                    else if (edit is TableEditingSpec tableEdit) CadTableLifecycleEditor.Apply((Table)target, tableEdit, target.Database ?? tr.GetObject(resolved.Model, OpenMode.ForRead).Database!, tr, cancel, false, checkToken: false);
                    else if (edit is ReplaceTableTextSpec tableText) CadTableTextEditor.Apply((Table)target, tableText, cancel, false);
                    else if (edit is ResizeTableSpec tableResize) CadTableSizeEditor.Apply((Table)target, tableResize, cancel, false);
                    else if (edit is SetDimensionTextPositionSpec dimensionPosition) CadDimensionTextPositionEditor.Apply(target, dimensionPosition, cancel, false);
                    else if (edit is SetDimensionLineSpec dimensionLine) CadDimensionLineEditor.Apply(target, dimensionLine, cancel, false);
                    else if (edit is ReplaceDimensionTextSpec dimensionText) CadDimensionTextEditor.Apply(target, dimensionText, cancel, false);
                    else if (edit is ReplaceTextSpec plainText) CadTextEditor407.Apply(target, plainText, tr.GetObject(resolved.Model, OpenMode.ForRead).Database!, cancel);
                    else if (edit is ReplaceMTextSpec mtextFormat) CadMTextEditor.Apply(target, mtextFormat, cancel);
                    else if (edit is PropertiesSpec properties) ApplyProperties(target, properties, resolved.Properties[index]); else Transform(target, edit, tr, cancel);
                    // Property, format, text, table and dimension-annotation edits skip the
                    // geometry check. All other in-place edits, solid edits included, are checked
                    // after being applied.
                    if (edit is not PropertiesSpec and not DimensionFormatSpec and not TableEditingSpec and not ReplaceMLeaderTextSpec and
                        not ReplaceTableTextSpec and not ResizeTableSpec and not ReplaceDimensionTextSpec and not SetDimensionLineSpec and not SetDimensionTextPositionSpec and not SetHatchPatternSpec)
                    {
                        CheckOperationGeometry(target, edit, cancel);
                    }
                }
            }
            // Curve-associated hatches are checked against the edited clones, after every
            // operation has been applied.
            resolved.CurveHatches.CheckPlanned(clones, tr, cancel);
            // Combined output limits are checked only after all per-handle edits succeed, using
            // the contour counts, the projected MText changes and the tolerance frames gathered
            // earlier.
            CadContourBudget344.BatchOutput(args, curveCounts, mtextFormatChanges.ToArray(), cancel, toleranceFrames.ToArray());
            var legacyPreview = resolved.LegacyPolyline;
            // The legacy polyline sources skipped in both loops are checked here, and only when
            // the batch resolved any.
            if (legacyPreview is not null) CadLegacyPolyline408.VerifyInitial(legacyPreview, tr, cancel);
        }
        finally
        {
            // Only the first disposal failure is kept, so one failing dispose does not stop the
            // remaining objects from being released.
            Exception? cleanupFailure = null;
            foreach (var planned in blocks.Values) { try { planned.Dispose(); } catch(Exception exception) { cleanupFailure ??= exception; } }
            foreach (var entity in clones.Values) { try { entity.Dispose(); } catch(Exception exception) { cleanupFailure ??= exception; } }
            // This runs whether or not planning succeeded. If it throws, that exception replaces
            // any exception already leaving the try block.
            CadPlaneCurveTransforms394.VerifySources(planeGeometrySources, tr, cancel);
            // Thrown after source verification. Like any throw from a finally block, it replaces
            // an exception that the try body was already propagating.
            if (cleanupFailure is not null) throw new InvalidOperationException("Detached preview cleanup failed.", cleanupFailure);
        }
        // The solid groups are verified only on the success path, after all detached objects have
        // been disposed.
        resolved.SolidGroups.Verify(tr, cancel);
    }
}
