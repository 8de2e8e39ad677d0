/*
 * Applies a batch of modify operations to resolved drawing entities inside a transaction owned by
 * the caller, and builds the ModifiedEntities response that describes what changed. Apply first
 * rejects direct solid replacement, then passes any lone operation of certain kinds to a dedicated
 * writer. Otherwise it walks every operation and every handle, choosing a branch by the entity's
 * resolved category (point cloud, legacy polyline, block reference, plain entity) and by the
 * operation type. Each branch writes through the transaction, appends new entities to the model
 * space record, and records its outcome in per-kind lists whose rows carry the operation index.
 * After the loop, group finishing steps run once, and the lists are folded into the response, with
 * created handles ordered by operation index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    /// <summary>
    /// Produces one response for the whole batch; nothing here calls Commit or Abort, so the
    /// transaction's fate stays with the caller. ownedCopies is the caller's list, and many
    /// branches add the entities they create to it, often before appending them, so those entities
    /// stay reachable if a later step throws. nativeFormatWarnings may be null; every write to it
    /// goes through ?., so with a null list all warnings are dropped.
    /// </summary>
    public static ModifiedEntities Apply(
        ModifyArguments args,
        Resolved resolved,
        Transaction tr,
        List<Entity> ownedCopies,
        WriteJob job,
        List<string>? nativeFormatWarnings = null
    )
    {
        // Pairs a handle with the request's bridge and document ids, so every reference in the
        // response carries those same two ids.
        EntityRef Ref(string handle) => new(args.BridgeId, args.DocumentId, handle);
        // Lookups for editors that must read entities other than the one being edited, such as the
        // contour planner and the region and solid Boolean editors. Each one finds the handle in
        // resolved.Sources, opens the object read-only and casts it directly. A handle that
        // resolves to another class therefore throws InvalidCastException rather than yielding
        // null.
        Entity ResolveEntity(string handle) => (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
        Region ResolveRegion(string handle) => (Region)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
        Solid3d ResolveSolid(string handle) => (Solid3d)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
        // This check runs before any dispatch or write. A batch holding a solid replacement
        // anywhere, even alongside other operations, is rejected before any entity is opened.
        if (args.Operations.Any(operation => operation is SolidReplacement409))
        {
            throw new DomainException(
                "INVALID_OPERATION_ORDER",
                "Direct solid replacement must execute through its owning native writer outside a managed transaction.",
                false
            );
        }
        // Each single-operation check below matches only when the batch holds exactly one
        // operation. If the same kind sits in a batch of two or more, it does not match here and
        // falls through to the general per-handle loop. A dedicated writer returns its own
        // response, so none of the accumulators further down are used for it.
        if (
            args.Operations.Length == 1
            && args.Operations[0] is SetMLeaderInstance442 annotationRequest
        )
        {
            return CadMLeaderInstance442.Apply(
                args,
                resolved,
                tr,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is MLeaderTopologyEdit431
        )
        {
            return CadMLeaderTopology431.Apply(
                args,
                resolved,
                tr,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is MLeaderGeometryEdit388
        )
        {
            return CadMLeaderGeometry388.Apply(
                args,
                resolved,
                tr,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is NativeWindowStretchEdit387
        )
        {
            return CadNativeWindowStretch387.Apply(
                args,
                resolved,
                tr,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is NativeStretchEdit345
        )
        {
            return CadNativeStretch345.Apply(
                args,
                resolved,
                tr,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is NativeCornerCurveSpec343
        )
        {
            // The corner, finishing and contour assembly writers also receive ownedCopies; the
            // four writers checked before them do not.
            return CadIndependentContourCorners343.Apply(
                args,
                resolved,
                tr,
                ownedCopies,
                job,
                nativeFormatWarnings
            );
        }
        if (
            args.Operations.Length == 1
            && args.Operations[0] is NativeContourFinishingSpec342
        )
        {
            return CadNativeContourFinishing342.Apply(
                args,
                resolved,
                tr,
                ownedCopies,
                job,
                nativeFormatWarnings
            );
        }
        // A contour sketch assembly spans independently bound native sketches,
        // profiles and non-owning 3D references. It has its own writer.
        if (
            args.Operations.Length == 1
            && args.Operations[0] is ContourAssemblySpec
        )
        {
            return CadContourAssemblyEditor.Apply(
                args,
                resolved,
                tr,
                ownedCopies,
                job,
                nativeFormatWarnings
            );
        }
        // Per-kind result lists. Every row records the index of the operation that produced it,
        // and the final response sorts created handles by that index. completed holds handles
        // edited in place, in first-touch order; erased holds erased handles; copies, contours,
        // slices and separations feed the created list.
        var completed = new List<string>();
        var erased = new List<string>();
        var copies = new List<CopyMapping>();
        var contours = new List<ContourMapping>();
        var solidSlices = new List<SolidSliceMapping>();
        var solidSeparations = new List<SolidSeparationMapping>();
        var solidBooleans = new List<SolidBooleanChange>();
        var solidStock = new List<SolidStockChange353>();
        var toleranceFrames = new List<ToleranceFrameChange356>();
        var tableTopology = new List<TableTopologyChange354>();
        var tableCells = new List<TableCellChange>();
        var regionBooleans = new List<RegionBooleanChange>();
        var mTextFormats = new List<MTextFormatChange>();
        // Guards completed with ordinal comparison. A handle moved by operation 0 and recoloured
        // by operation 2 is listed once, at its first completion. Handles that differ only in
        // letter case count as distinct.
        var completedWrites = new HashSet<string>(StringComparer.Ordinal);
        // Operations run in request order, and each operation's handles run in their listed order.
        // Every branch below either ends in continue or falls through to the shared geometry check
        // and completion step at the bottom of the handle loop.
        for (var index = 0; index < args.Operations.Length; index++)
        {
            var operation = args.Operations[index];
            foreach (var reference in operation.Handles)
            {
                // Cancellation is checked once per handle before anything is opened, so a
                // cancelled job stops between entities; most callees also get the same callback
                // for checks of their own.
                job.CheckCancellation();
                // Copy-producing operations and both offset kinds only read the source, so it is
                // opened ForRead; every other operation, erase included, opens it ForWrite.
                // Because the binding is declared with using var, it is disposed at the end of
                // each handle iteration, including when a branch leaves early with continue.
                using var binding = CadNativeDimensionBinding357.Bind((Entity)tr.GetObject(resolved.Sources[reference],
                    IsCopy(operation)
                        || operation is OffsetCurveSpec
                        || operation is NativeOffsetCurveSpec341
                        ? OpenMode.ForRead
                        : OpenMode.ForWrite));
                // Every branch works on this bound value rather than opening the object again.
                var entityValue = binding.Value;
                // Point clouds come before every other branch. Any operation on a handle in this
                // set goes to the placement writer, and the handle is reported only as completed,
                // never as copied or erased.
                if (resolved.PointClouds.Contains(reference))
                {
                    CadPointCloudPlacement.Apply(
                        entityValue,
                        operation,
                        tr,
                        job.CheckCancellation
                    );
                    // HashSet.Add returns false for a handle already recorded, so completed gains
                    // each handle at most once.
                    if (completedWrites.Add(reference))
                    {
                        completed.Add(reference);
                    }
                    continue;
                }
                // The property pattern binds legacy only when it is non-null. Handles in its
                // Sources go to the legacy writer, and the cast assumes each of them is a
                // Polyline2d.
                if (resolved.LegacyPolyline is { } legacy
                    && legacy.Sources.ContainsKey(reference))
                {
                    // Every entity that ApplyOperation returns becomes a CopyMapping, whatever the
                    // operation. Properties for this operation are passed when resolved.Properties
                    // has an entry for its index; otherwise null is passed.
                    foreach (var created in CadLegacyPolyline408.ApplyOperation(
                        (Polyline2d)entityValue,
                        operation,
                        resolved.Model,
                        tr,
                        resolved.Properties.TryGetValue(index, out var legacyProperties)
                            ? legacyProperties
                            : null,
                        job.CheckCancellation,
                        nativeFormatWarnings))
                    {
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(created.Handle.ToString()))));
                    }
                    // An erase is recorded only as erased. A copy operation leaves the source out
                    // of completed, since only the new entities changed; any other operation marks
                    // the source completed.
                    if (operation is EraseSpec)
                    {
                        erased.Add(reference);
                    }
                    else if (!IsCopy(operation) && completedWrites.Add(reference))
                    {
                        completed.Add(reference);
                    }
                    continue;
                }
                // The offset source was opened ForRead; the new curves are generated off the
                // database first and appended afterwards.
                var nativeOffset = operation as NativeOffsetCurveSpec341;
                if (nativeOffset is not null)
                {
                    var generated = CadNativeContourOffset341.Create(
                        entityValue,
                        nativeOffset,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation
                    );
                    // The generated curves join ownedCopies before the budget check, so if that
                    // check throws, the caller still holds every curve that was never appended.
                    ownedCopies.AddRange(generated.Curves);
                    // The projected result budget is checked against the generated set while
                    // nothing has yet been appended to model space.
                    CadNativeContourOffset341.CheckProjectedResultBudget(
                        generated,
                        index,
                        Ref(reference),
                        job.CheckCancellation
                    );
                    nativeFormatWarnings?.AddRange(generated.Warnings);
                    var created = new List<EntityRef>();
                    // Model space is opened for write once per handle that reaches this branch.
                    var result = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
                    for (var generatedIndex = 0;
                        generatedIndex < generated.Curves.Length;
                        generatedIndex++)
                    {
                        job.CheckCancellation();
                        var curve = generated.Curves[generatedIndex];
                        // AppendEntity comes before AddNewlyCreatedDBObject, and the handle is
                        // read only after appending, because a detached entity has no handle in
                        // the database yet.
                        result.AppendEntity(curve);
                        tr.AddNewlyCreatedDBObject(curve, true);
                        // Each appended curve is checked against the shape at the same position,
                        // so Curves and Shapes are read as parallel arrays.
                        CadNativeContourOffset341.VerifyAppended(
                            curve,
                            generated.Shapes[generatedIndex],
                            generated.Display,
                            resolved.Model,
                            job.CheckCancellation
                        );
                        created.Add(Ref(Validation.NormalizeHandle(curve.Handle.ToString())));
                    }
                    // The source is verified only after all the new curves are in place, against
                    // the state that Create recorded, using the operation's workplane.
                    CadNativeContourOffset341.VerifySource(
                        entityValue,
                        generated.Source,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        nativeOffset.Workplane
                    );
                    // The final false matches the flag that trim operations set when they erase
                    // their source, so the mapping reports the source as kept. The source is not
                    // added to completed, since it was only read.
                    contours.Add(new ContourMapping(
                        index,
                        operation.Operation,
                        Ref(reference),
                        created.ToArray(),
                        false
                    ));
                    continue;
                }
                // SeparateBody may return null; that is treated the same as an empty array.
                if (operation is SeparateSolidSpec)
                {
                    var solid = (Solid3d)entityValue;
                    var separated = solid.SeparateBody() ?? Array.Empty<Solid3d>();
                    ownedCopies.AddRange(separated);
                    // The list starts with the source itself, so parts[0] is always the source,
                    // and the created list in the response skips it. Example: a solid split into
                    // two bodies gives parts [S, P1, P2], and the response adds P1 and P2 as
                    // created.
                    var references = new List<EntityRef>{Ref(reference)};
                    var result = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
                    // The source is checked after SeparateBody has run and before any part is
                    // appended.
                    CadSolidEditor.CheckGeometry(solid, job.CheckCancellation);
                    foreach (var part in separated)
                    {
                        job.CheckCancellation();
                        // Each part copies the source's general entity properties, such as layer
                        // and colour, before it is checked and appended.
                        part.SetPropertiesFrom(solid);
                        CadSolidEditor.CheckGeometry(part, job.CheckCancellation);
                        result.AppendEntity(part); tr.AddNewlyCreatedDBObject(part,true);
                        references.Add(Ref(Validation.NormalizeHandle(part.Handle.ToString())));
                    }
                    solidSeparations.Add(new SolidSeparationMapping(
                        index,
                        Ref(reference),
                        references.ToArray()
                    ));
                    // The source counts as completed only when separation produced at least one
                    // part. An empty result still records a mapping whose parts list holds only
                    // the source.
                    if (separated.Length != 0 && completedWrites.Add(reference))
                    {
                        completed.Add(reference);
                    }
                    continue;
                }
                // The mapping lists the source twice, as the original and as the side that stays
                // in place, and the new solid as the negative side; only the negative side enters
                // the created list.
                if (operation is SliceSolidSpec slice)
                {
                    var sliced = CadSolidSlicer.Apply(
                        (Solid3d)entityValue,
                        slice,
                        job.CheckCancellation
                    );
                    // The new solid joins ownedCopies before it is appended.
                    ownedCopies.Add(sliced);
                    var result = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
                    result.AppendEntity(sliced);
                    tr.AddNewlyCreatedDBObject(sliced,true);
                    solidSlices.Add(new SolidSliceMapping(
                        index,
                        Ref(reference),
                        Ref(reference),
                        Ref(Validation.NormalizeHandle(sliced.Handle.ToString()))
                    ));
                    if (completedWrites.Add(reference))
                    {
                        completed.Add(reference);
                    }
                    continue;
                }
                // Contour edits run in a fixed order: snapshot the source, plan the final curves,
                // build the response as it would look after this operation, pass it to the output
                // budget check, and only then write. Nothing touches the source or model space
                // before Output returns.
                if (CadContourEditor.Handles(operation))
                {
                    var source = CadContourBudget344.Source(
                        entityValue,
                        job.CheckCancellation
                    );
                    // The planner gets ResolveEntity so it can read other entities by handle
                    // through the same transaction.
                    var finalCurves = CadContourEditor.Plan(
                        entityValue,
                        operation,
                        ResolveEntity,
                        job.CheckCancellation,
                        tr
                    );
                    // Extend changes the source in place and creates nothing, so it projects no
                    // new references. Every other contour operation projects the references that
                    // Projected returns for the planned curve count.
                    var projectedApiCount = operation is ExtendCurveSpec
                        ? Array.Empty<EntityRef>()
                        : CadContourBudget344.Projected(
                            args,
                            finalCurves.Length,
                            job.CheckCancellation
                        );
                    // Rebuilds the created list the same way the final return does, from the
                    // current accumulators, so the budget check sees the response as it would be
                    // if the batch ended after this handle.
                    var projectedCopies = copies
                        .Select(copy => (copy.operation_index, copy.created))
                        .Concat(solidSeparations.SelectMany(change =>
                            change.parts.Skip(1).Select(part =>
                                (change.operation_index, part))))
                        .Concat(solidSlices.Select(change =>
                            (change.operation_index, change.negative)))
                        .Concat(contours.SelectMany(change =>
                            change.generated.Select(reference =>
                                (change.operation_index, reference))))
                        .OrderBy(created => created.Item1)
                        .Select(created => created.Item2)
                        .ToArray();
                    // A trim will erase its source, so the source is projected as erased.
                    var projectedErased = erased.Concat(
                        operation is TrimCurveSpec
                            ? new[] { reference }
                            : Array.Empty<string>()
                    ).ToArray();
                    // An extend projects its source as completed unless it is already there. As in
                    // the final response, any handle projected as erased is removed from
                    // completed.
                    var projectedCompleted = completed.Concat(
                        !completedWrites.Contains(reference)
                        && (operation is ExtendCurveSpec)
                            ? new[] { reference }
                            : Array.Empty<string>()
                    ).Where(handle => !projectedErased.Contains(handle))
                    .Select(Ref)
                    .ToArray();
                    // The projected response carries this operation's contour mapping, appended to
                    // the existing ones, and the same optional solid, region, MText, stock, table
                    // topology and tolerance lists as the final response.
                    CadContourBudget344.Output(
                        new ModifiedEntities(
                            args.OperationId,
                            "committed",
                            false,
                            projectedCompleted,
                            projectedErased.Select(Ref).ToArray(),
                            projectedCopies.Concat(projectedApiCount).ToArray(),
                            copies.ToArray(),
                            "single_command",
                            contours.Append(
                                new ContourMapping(
                                    index,
                                    operation.Operation,
                                    Ref(reference),
                                    projectedApiCount,
                                    operation is TrimCurveSpec
                                )
                            ).ToArray(),
                            null, null, null, null, null,
                            null, null, null, null, null,
                            null, null, null, null, null,
                            solidSlices.Count == 0 ? null : solidSlices.ToArray(),
                            solidSeparations.Count == 0 ? null : solidSeparations.ToArray(),
                            null,
                            solidBooleans.Count == 0 ? null : solidBooleans.ToArray(),
                            regionBooleans.Count == 0 ? null : regionBooleans.ToArray(),
                            null,
                            mTextFormats.Count == 0 ? null : mTextFormats.ToArray(),
                            null,
                            solidStock.Count == 0 ? null : solidStock.ToArray(),
                            tableTopology.Count == 0 ? null : tableTopology.ToArray(),
                            toleranceFrames.Count == 0 ? null : toleranceFrames.ToArray(),
                            null,
                            null,
                            null,
                            null,
                            null
                        ),
                        job.CheckCancellation
                    );
                    // Extend applies the single planned curve to the source in place. Single
                    // throws if the plan returned zero curves or more than one.
                    if (operation is ExtendCurveSpec)
                    {
                        CadContourEditor.Extend(
                            entityValue,
                            finalCurves.Single(),
                            job.CheckCancellation
                        );
                        // Properties are compared against the snapshot taken before planning, to
                        // confirm that the in-place extension kept them.
                        CadContourBudget344.VerifyProperties(
                            entityValue,
                            source,
                            job.CheckCancellation
                        );
                        // The extended source stays in the drawing, so a retention warning is
                        // added for it.
                        CadContourBudget344.RetentionWarning(
                            new[] { source },
                            nativeFormatWarnings
                        );
                        if (completedWrites.Add(reference))
                        {
                            completed.Add(reference);
                        }
                        // An extend reports an empty generated list and a false flag, since the
                        // source was kept and nothing new was created.
                        contours.Add(new ContourMapping(
                            index,
                            operation.Operation,
                            Ref(reference),
                            Array.Empty<EntityRef>(),
                            false
                        ));
                        continue;
                    }
                    // Two phases: every final curve is created and added to ownedCopies first, and
                    // only then are they appended. If any creation fails, model space has not been
                    // touched yet.
                    var generated = new List<EntityRef>();
                    var generatedEntities = new List<Entity>();
                    foreach (var planned in finalCurves)
                    {
                        job.CheckCancellation();
                        var final = CadContourEditor.Create(
                            entityValue,
                            planned,
                            job.CheckCancellation
                        );
                        ownedCopies.Add(final);
                        generatedEntities.Add(final);
                    }
                    var result = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
                    for (var generatedIndex = 0;
                        generatedIndex < generatedEntities.Count;
                        generatedIndex++)
                    {
                        job.CheckCancellation();
                        var final = generatedEntities[generatedIndex];
                        result.AppendEntity(final);
                        tr.AddNewlyCreatedDBObject(final,true);
                        // generatedEntities and finalCurves are parallel, so each appended entity
                        // is verified against the plan at its own position.
                        CadContourEditor.Verify(final, finalCurves[generatedIndex],
                            job.CheckCancellation);
                        var ids = Ref(Validation.NormalizeHandle(final.Handle.ToString()));
                        generated.Add(ids);
                    }
                    // The source is verified before a trim erases it, so the check still sees the
                    // entity itself.
                    CadContourBudget344.VerifySource(entityValue, source, job.CheckCancellation);
                    var trim = operation is TrimCurveSpec;
                    // A trim erases the source and records it as erased. Every other contour
                    // operation keeps the source and adds a retention warning. Neither path adds
                    // the source to completed.
                    if (trim)
                    {
                        entityValue.Erase(true);
                        erased.Add(reference);
                    }
                    else
                    {
                        CadContourBudget344.RetentionWarning(
                            new[] { source },
                            nativeFormatWarnings
                        );
                    }
                    // The generated references are listed in append order, which is the plan
                    // order.
                    contours.Add(new ContourMapping(
                        index,
                        operation.Operation,
                        Ref(reference),
                        generated.ToArray(),
                        trim
                    ));
                    continue;
                }
                // Block references found in resolved.Blocks go to block-specific writers together
                // with their block source data. Every cast below assumes the handle resolves to a
                // BlockReference.
                if (resolved.Blocks.TryGetValue(reference, out var blockSource))
                {
                    // Properties are taken with the resolved.Properties indexer, so an entry for
                    // this operation index must exist, unlike the legacy path, which falls back to
                    // null.
                    if (operation is PropertiesSpec blockProperties)
                    {
                        CadBlockPropertyEditor.Apply((BlockReference)entityValue,
                            blockSource,blockProperties,resolved.Properties[index],tr,
                            job.CheckCancellation);
                        if (completedWrites.Add(reference)) {completed.Add(reference);}
                        continue;
                    }
                    // A plain copy returns one new reference. The source is not marked completed.
                    if (operation is CopySpec blockCopy)
                    {
                        var created = CadBlockCopier.Apply(
                            (BlockReference)entityValue,
                            blockSource,
                            blockCopy,
                            resolved.Model,
                            tr,
                            ownedCopies,
                            job.CheckCancellation
                        );
                        copies.Add(new CopyMapping(index, Ref(reference),
                            Ref(Validation.NormalizeHandle(created.Handle.ToString()))));
                        continue;
                    }
                    // A repeat operation expands into one transform per copy. Each transform
                    // becomes a matrix and a separate copy, and every copy is mapped to the same
                    // operation index. This call passes false as the last argument, where the
                    // mirror copy passes true.
                    if (CopyTransforms2d407.Handles(operation))
                    {
                        foreach (var transform in
                            CopyTransforms2d407.Expand(operation, job.CheckCancellation))
                        {
                            var created = CadBlockCopier.ApplyMatrix(
                                (BlockReference)entityValue,
                                blockSource,
                                Matrix(transform),
                                resolved.Model,
                                tr,
                                ownedCopies,
                                job.CheckCancellation,
                                false
                            );
                            copies.Add(new CopyMapping(index, Ref(reference),
                                Ref(Validation.NormalizeHandle(created.Handle.ToString()))));
                        }
                        continue;
                    }
                    if (operation is Mirror2dSpec blockMirror && blockMirror.Copy)
                    {
                        var created = CadBlockCopier.ApplyMatrix(
                            (BlockReference)entityValue,
                            blockSource,
                            Matrix(operation),
                            resolved.Model,
                            tr,
                            ownedCopies,
                            job.CheckCancellation,
                            true
                        );
                        copies.Add(new CopyMapping(index, Ref(reference),
                            Ref(Validation.NormalizeHandle(created.Handle.ToString()))));
                        continue;
                    }
                    // Block erases go through the block eraser, not Erase; the handle is recorded
                    // only as erased.
                    if (operation is EraseSpec)
                    {
                        CadBlockEraser.Apply((BlockReference)entityValue, blockSource, tr,
                            job.CheckCancellation);
                        erased.Add(reference);
                        continue;
                    }
                    // Any remaining operation on a block reference goes to the block mover, and
                    // the reference is marked completed.
                    CadBlockMover.Apply((BlockReference)entityValue, blockSource,
                        operation, tr, job.CheckCancellation);
                    if (completedWrites.Add(reference)) {completed.Add(reference);}
                    continue;
                }
                // Repeat copies of non-block entities.
                if (CopyTransforms2d407.Handles(operation))
                {
                    // This is an exact type comparison, so classes derived from DBPoint take the
                    // generic path below.
                    if (entityValue.GetType() == typeof(DBPoint))
                    {
                        foreach (var point in CopyTransforms2d407.Expand(
                            operation,
                            job.CheckCancellation
                        ))
                        {
                            var created = CadPointEditor408.Copy(
                                (DBPoint)entityValue,
                                point,
                                resolved.Model,
                                tr,
                                job.CheckCancellation
                            );
                            copies.Add(new CopyMapping(
                                index,
                                Ref(reference),
                                Ref(Validation.NormalizeHandle(created.Handle.ToString()))
                            ));
                        }
                        continue;
                    }
                    // For a spline, the native geometry is captured before any copy is made and
                    // checked afterwards, so the copies are shown to have left the source spline
                    // as it was.
                    var native = entityValue is Spline
                        ? NativeSplinePlacement407.CheckGeometry(entityValue, job.CheckCancellation)
                        : null;
                    foreach (var transform in CopyTransforms2d407.Expand(operation,
                        job.CheckCancellation))
                    {
                        // Any Curve is detached through CadContourBudget344, an entity whose exact
                        // type is Wipeout through its own helper, and anything else is cloned.
                        var copy = entityValue is Curve
                            ? CadContourBudget344.Detached(entityValue)
                            : entityValue.GetType() == typeof(Wipeout)
                            ? CadWipeout431.Detached((Wipeout)entityValue)
                            : (Entity)entityValue.Clone();
                        ownedCopies.Add(copy);
                        // The transform is applied to the copy while it is still off the database;
                        // its geometry is checked against the same transform before it is
                        // appended.
                        Transform(
                            copy,
                            transform,
                            tr,
                            job.CheckCancellation,
                            nativeFormatWarnings
                        );
                        CheckOperationGeometry(copy, transform, job.CheckCancellation);
                        var result = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
                        result.AppendEntity(copy);
                        tr.AddNewlyCreatedDBObject(copy,true);
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                    }
                    if (native is not null)
                    {
                        NativeSplinePlacement407.VerifyUnchanged(
                            (Spline)entityValue,
                            native,
                            job.CheckCancellation
                        );
                    }
                    continue;
                }
                // For copy and mirror-with-copy, the specialised writers are tried in order and
                // the first match takes the entity, so each later check sees only entities that
                // the earlier ones declined.
                if (operation is CopySpec or Mirror2dSpec { Copy: true })
                {
                    if (CadConstructionCurve443.Is(entityValue))
                    {
                        var copy = CadConstructionCurve443.Copy(
                            entityValue,
                            operation,
                            resolved.Model,
                            tr,
                            job.CheckCancellation
                        );
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                        continue;
                    }
                    if (entityValue.GetType() == typeof(DBPoint))
                    {
                        var copy = CadPointEditor408.Copy(
                            (DBPoint)entityValue,
                            operation,
                            resolved.Model,
                            tr,
                            job.CheckCancellation
                        );
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                        continue;
                    }
                    // This test depends only on the operation, not on the entity type. Whenever
                    // Frame returns a frame, every entity still unmatched at this point goes to
                    // the plane-curve copier.
                    if (CadPlaneCurveTransforms394.Frame(operation) is not null)
                    {
                        var copy = CadPlaneCurveTransforms394.Copy(
                            entityValue,
                            operation,
                            resolved.Model,
                            tr,
                            job.CheckCancellation
                        );
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                        continue;
                    }
                    // Mirror copies of supported annotation types go to their own writer. Every
                    // associative item it reports as skipped becomes a warning prefixed
                    // MIRROR_ASSOCIATIVE_SKIPPED.
                    if (operation is Mirror2dSpec annotationMirror
                        && CadAnnotationMirrorEditor340.Supported(entityValue.GetType()))
                    {
                        var copy = CadAnnotationMirrorEditor340.Copy(
                            entityValue,
                            annotationMirror,
                            resolved.Model,
                            tr,
                            job.CheckCancellation,
                            row => nativeFormatWarnings?.Add(
                                "MIRROR_ASSOCIATIVE_SKIPPED: " + row
                            )
                        );
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                        continue;
                    }
                    if (operation is CopySpec annotationCopy
                        && CadAnnotationTransformEditor.Supported(entityValue.GetType()))
                    {
                        var copy = CadAnnotationTransformEditor.Copy(
                            entityValue,
                            annotationCopy,
                            resolved.Model,
                            tr,
                            job.CheckCancellation
                        );
                        copies.Add(new CopyMapping(
                            index,
                            Ref(reference),
                            Ref(Validation.NormalizeHandle(copy.Handle.ToString()))
                        ));
                        continue;
                    }
                    // The generic fallback follows the repeat path, but with a single transform
                    // taken from the operation itself.
                    var nativeSpline = entityValue is Spline
                        ? NativeSplinePlacement407.CheckGeometry(entityValue, job.CheckCancellation)
                        : null;
                    var clone = entityValue is Curve
                        ? CadContourBudget344.Detached(entityValue)
                        : entityValue.GetType() == typeof(Wipeout)
                        ? CadWipeout431.Detached((Wipeout)entityValue)
                        : (Entity)entityValue.Clone();
                    ownedCopies.Add(clone);
                    Transform(clone, operation, tr, job.CheckCancellation,
                        nativeFormatWarnings);
                    CheckOperationGeometry(clone,operation,job.CheckCancellation);
                    var result = (BlockTableRecord)tr.GetObject(resolved.Model,OpenMode.ForWrite);
                    result.AppendEntity(clone);
                    tr.AddNewlyCreatedDBObject(clone,true);
                    copies.Add(new CopyMapping(index,Ref(reference),
                        Ref(Validation.NormalizeHandle(clone.Handle.ToString()))));
                    if (nativeSpline is not null)
                    {
                        NativeSplinePlacement407.VerifyUnchanged(
                            (Spline)entityValue,
                            nativeSpline,
                            job.CheckCancellation
                        );
                    }
                    continue;
                }
                // A plain erase skips the geometry check and the completion step; the handle
                // appears only in erased.
                if (operation is EraseSpec)
                {
                    entityValue.Erase(true);
                    erased.Add(reference);
                    continue;
                }
                // In-place edits. The chain is tested in order and the first matching type wins;
                // some branches also add a change row to a per-kind list.
                if (operation is RegionBooleanEditSpec region)
                {
                    var outcome = CadRegionBooleanEditor.Apply(
                        region, (Region)entityValue, ResolveRegion, entityValue.Database, tr,
                        job.CheckCancellation);
                    // The row records the operator, the source, the tool references, the area
                    // before and after, the plane and the resulting topology.
                    regionBooleans.Add(new RegionBooleanChange(
                        index, region.Operator, Ref(reference),
                        region.ToolHandles.Select(Ref).ToArray(), outcome.AreaBefore,
                        outcome.AreaAfter, outcome.Plane, outcome.TopologyAfter));
                }
                else if (operation is SolidOffsetEdit353 solidStockOffset)
                {
                    (SolidStockGeometry353 before, SolidStockGeometry353 after) =
                        CadSolidStockEditor353.Offset(
                            solidStockOffset,
                            (Solid3d)entityValue,
                            Ref(reference),
                            job.CheckCancellation
                        );
                    solidStock.Add(CadSolidStockEditor353.OffsetChange(
                        index,
                        solidStockOffset,
                        Ref(reference),
                        before,
                        after
                    ));
                }
                else if (operation is SolidBooleanEditSpec solidBoolean)
                {
                    var tags = CadSolidBooleanEditor.Apply(
                        solidBoolean, (Solid3d)entityValue, ResolveSolid, job.CheckCancellation);
                    solidBooleans.Add(new SolidBooleanChange(
                        index, solidBoolean.Operator, Ref(reference),
                        solidBoolean.ToolHandles.Select(Ref).ToArray(),
                        tags.Item1, tags.Item2));
                }
                else if (operation is SolidFinishingEditSpec solidFinishing)
                {
                    // Only shell_solid measures the solid beforehand. A stock change is recorded
                    // only when both measurements exist, so other finishing kinds, or a null
                    // result, add no row.
                    var before = solidFinishing.Kind == "shell_solid"
                        ? CadSolidStockEditor353.Measure((Solid3d)entityValue, job.CheckCancellation)
                        : null;
                    var after = SolidFinisher.Apply(solidFinishing.AsCopySpec(
                        entityValue.Layer), (Solid3d)entityValue, Ref(reference),
                        false, job.CheckCancellation);
                    if (before is not null && after is not null)
                    {
                        solidStock.Add(CadSolidStockEditor353.ShellChange(
                            index,
                            solidFinishing,
                            Ref(reference),
                            before,
                            after
                        ));
                    }
                }
                else if (operation is SolidFaceEditSpec solidFacePath
                    && solidFacePath.PathHandle is not null)
                {
                    // A face edit with a path handle is matched first and reads the path entity
                    // from resolved.Sources. A face edit without one falls to the next branch.
                    CadSolidFacePath389.Apply(
                        solidFacePath,
                        (Solid3d)entityValue,
                        Ref(reference),
                        (Entity)tr.GetObject(resolved.Sources[solidFacePath.PathHandle], OpenMode.ForRead),
                        resolved.Model,
                        entityValue.Database,
                        job.CheckCancellation,
                        nativeFormatWarnings
                    );
                }
                else if (operation is SolidFaceEditSpec solidFace)
                {
                    CadSolidFaceEditor.Apply(solidFace, (Solid3d)entityValue, Ref(reference),
                        job.CheckCancellation);
                }
                else if (operation is SolidDrillEditSpec solidDrill)
                {
                    // Drilling goes through SolidCreator with a spec built on the entity's current
                    // layer.
                    SolidCreator.Drill(solidDrill.AsCopySpec(entityValue.Layer), (Solid3d)entityValue);
                }
                else if (operation is WipeoutBoundaryEdit431 wipeoutBoundary)
                {
                    CadWipeout431.SetBoundary(
                        (Wipeout)entityValue,
                        wipeoutBoundary,
                        tr,
                        job.CheckCancellation,
                        true
                    );
                }
                else if (operation is PointPositionEdit408 pointPosition)
                {
                    CadPointEditor408.SetPosition(
                        entityValue,
                        pointPosition,
                        tr,
                        job.CheckCancellation
                    );
                }
                else if (operation is CurveGeometrySpec curveGeometry)
                {
                    // After the geometry edit, associated followers are refreshed only for an
                    // entity whose exact type is Line or Circle, that is outside the curve-hatch
                    // group and that was edited without a workplane.
                    CadCurveGeometryEditor.Apply(
                        entityValue,
                        curveGeometry,
                        job.CheckCancellation,
                        false
                    );
                    // Line/Circle sources outside the curve-hatch group refresh
                    // their native associative followers directly.
                    if (!resolved.CurveHatches.Contains(entityValue.ObjectId)
                        && curveGeometry.Workplane is null
                        && (entityValue.GetType() == typeof(Line)
                            || entityValue.GetType() == typeof(Circle))
                        && CadDimensionAssociation385.RefreshFollowers(
                            entityValue,
                            entityValue.Database,
                            tr,
                            job.CheckCancellation,
                            row => nativeFormatWarnings?.Add(
                                $"GEOMETRY_ASSOCIATIVE_SKIPPED: {row}"
                            )
                        ))
                    {
                        // This warning is added only when RefreshFollowers returned true. Because
                        // && short-circuits, RefreshFollowers is never called for hatch-group
                        // curves, workplane edits or other types, and its skipped items become
                        // GEOMETRY_ASSOCIATIVE_SKIPPED warnings.
                        nativeFormatWarnings?.Add(
                            "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."
                        );
                    }
                }
                else if (operation is PolylineVerticesSpec polylineVertices)
                {
                    CadPolylineVertexEditor.Apply(
                        (Polyline)entityValue,
                        polylineVertices,
                        job.CheckCancellation
                    );
                }
                else if (CadPolylineTopologyEditor.Handles(operation))
                {
                    CadPolylineTopologyEditor.Apply(
                        (Polyline)entityValue,
                        operation,
                        job.CheckCancellation
                    );
                }
                else if (operation is ToleranceEdit356 tolerance)
                {
                    // The tolerance editor returns the change row directly, and the fixed warning
                    // below is added every time this branch runs.
                    toleranceFrames.Add(CadToleranceFrame356.Apply(
                        index,
                        (FeatureControlFrame)entityValue,
                        tolerance,
                        entityValue.Database,
                        tr,
                        Ref(reference),
                        job.CheckCancellation
                    ));
                    nativeFormatWarnings?.Add(
                        "Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed."
                    );
                }
                else if (operation is DimensionFormatSpec dimensionFormat)
                {
                    CadDimensionFormatEditor.Apply(
                        entityValue,
                        dimensionFormat,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        true
                    );
                }
                else if (operation is DimensionDisplayEdit341
                    or DimensionDefinitionEdit341)
                {
                    CadDimensionEditing341.Apply(
                        entityValue,
                        operation,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        true,
                        nativeFormatWarnings
                    );
                }
                else if (operation is SetHatchPatternSpec hatchPattern)
                {
                    CadHatchPatternEditor.Apply(
                        (Hatch)entityValue,
                        hatchPattern,
                        job.CheckCancellation,
                        true
                    );
                }
                else if (operation is SetHatchPropertiesSpec hatchProperties)
                {
                    CadHatchPropertiesEditor.Apply(
                        (Hatch)entityValue,
                        hatchProperties,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        true,
                        true
                    );
                }
                else if (operation is ReplaceMLeaderTextSpec annotationText)
                {
                    CadMLeaderTextEditor.Apply(
                        (MLeader)entityValue,
                        annotationText,
                        job.CheckCancellation
                    );
                }
                else if (operation is SetMTextFormatSpec mTextFormat)
                {
                    mTextFormats.Add(CadMTextFormatEditor.Apply(
                        (MText)entityValue,
                        mTextFormat,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        Ref(reference)
                    ));
                }
                else if (operation is TableGridLayoutEdit341 tableGrid)
                {
                    var diagnostics = CadTableGridLayoutEditor341.Apply(
                        (Table)entityValue,
                        tableGrid,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation
                    );
                    nativeFormatWarnings?.AddRange(diagnostics);
                }
                else if (operation is TableCellLayoutEdit340 tableLayout)
                {
                    var diagnostics = CadTableCellLayoutEditor340.Apply(
                        (Table)entityValue,
                        tableLayout,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation
                    );
                    nativeFormatWarnings?.AddRange(diagnostics);
                }
                else if (operation is TableFormulaEditingSpec343 tableFormula)
                {
                    var diagnostics = CadTableFormulaEditor343.Apply(
                        (Table)entityValue,
                        tableFormula,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        index,
                        Ref(reference),
                        out var formulaChange
                    );
                    // A formula change is recorded only when it touched at least one cell; its
                    // diagnostics are added either way. The value branch below follows the same
                    // rule.
                    if (formulaChange.cells.Length != 0)
                    {
                        tableCells.Add(formulaChange);
                    }
                    nativeFormatWarnings?.AddRange(diagnostics);
                }
                else if (operation is TableContentsEditing364 tableContents)
                {
                    var diagnostics = CadTableContentsEditor364.Apply(
                        (Table)entityValue,
                        tableContents,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation
                    );
                    nativeFormatWarnings?.AddRange(diagnostics);
                }
                else if (operation is TableValueEditingSpec tableValue)
                {
                    var diagnostics = CadTableValueEditor336.Apply(
                        (Table)entityValue,
                        tableValue,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        index,
                        Ref(reference),
                        out var valueChange
                    );
                    if (valueChange.cells.Length != 0)
                    {
                        tableCells.Add(valueChange);
                    }
                    nativeFormatWarnings?.AddRange(diagnostics);
                }
                else if (operation is TableEditingSpec tableEdit
                    && NanoCAD.Contracts
                        .TableTopologyValidation354.Handles(tableEdit.Operation))
                {
                    // TableEditingSpec is matched twice. Operations that the topology validation
                    // recognises by name go to the topology editor and add a row; all others fall
                    // to the lifecycle editor. The more specific table specs are tested before
                    // both.
                    tableTopology.Add(CadTableTopologyEditor354.Apply(
                        (Table)entityValue,
                        tableEdit,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        index,
                        Ref(reference),
                        nativeFormatWarnings
                    ));
                }
                else if (operation is TableEditingSpec tableLifecycle)
                {
                    CadTableLifecycleEditor.Apply(
                        (Table)entityValue,
                        tableLifecycle,
                        entityValue.Database,
                        tr,
                        job.CheckCancellation,
                        true,
                        true,
                        nativeFormatWarnings
                    );
                }
                else if (operation is ReplaceTableTextSpec tableText)
                {
                    CadTableTextEditor.Apply(
                        (Table)entityValue,
                        tableText,
                        job.CheckCancellation,
                        true,
                        nativeFormatWarnings
                    );
                }
                else if (operation is ResizeTableSpec tableSize)
                {
                    // Whether the indexed resize path applies is decided for each table
                    // separately, so tables in one batch may take different paths.
                    var indexed = CadTableIndexedSize371.UsesIndexed(
                        (Table)entityValue,
                        job.CheckCancellation
                    );
                    if (indexed)
                    {
                        var diagnostics = CadTableIndexedSize371.Apply(
                            (Table)entityValue,
                            tableSize,
                            entityValue.Database,
                            tr,
                            job.CheckCancellation
                        );
                        nativeFormatWarnings?.AddRange(diagnostics);
                    }
                    else
                    {
                        CadTableSizeEditor.Apply(
                            (Table)entityValue,
                            tableSize,
                            job.CheckCancellation,
                            true
                        );
                    }
                }
                else if (operation is SetDimensionTextPositionSpec dimensionTextPosition)
                {
                    // Dimensions listed in AssociatedDiameterLabels move together with their
                    // associated label; all others take the plain text-position editor.
                    if (resolved.AssociatedDiameterLabels.TryGetValue(
                        reference,
                        out var associatedLabel))
                    {
                        CadDimensionTextPositionEditor.MoveAssociated(
                            (Dimension)entityValue,
                            dimensionTextPosition,
                            associatedLabel,
                            tr,
                            job.CheckCancellation
                        );
                    }
                    else
                    {
                        CadDimensionTextPositionEditor.Apply(
                            entityValue,
                            dimensionTextPosition,
                            job.CheckCancellation,
                            true,
                            false
                        );
                    }
                }
                else if (operation is SetDimensionLineSpec dimensionLine)
                {
                    CadDimensionLineEditor.Apply(
                        entityValue,
                        dimensionLine,
                        job.CheckCancellation,
                        true
                    );
                }
                else if (operation is ReplaceDimensionTextSpec dimensionText)
                {
                    CadDimensionTextEditor.Apply(
                        entityValue,
                        dimensionText,
                        job.CheckCancellation,
                        true
                    );
                }
                else if (operation is ReplaceTextSpec text)
                {
                    CadTextEditor407.Apply(
                        entityValue,
                        text,
                        entityValue.Database,
                        job.CheckCancellation
                    );
                }
                else if (operation is ReplaceMTextSpec mText)
                {
                    CadMTextEditor.Apply(
                        entityValue,
                        mText,
                        job.CheckCancellation,
                        row => nativeFormatWarnings?.Add(
                            "MTEXT_REPLACE_SKIPPED: " + row
                        )
                    );
                }
                else if (operation is PropertiesSpec properties)
                    ApplyProperties(entityValue,properties,resolved.Properties[index]);
                else
                    Transform(
                        entityValue,
                        operation,
                        tr,
                        job.CheckCancellation,
                        nativeFormatWarnings
                    );
                // Every in-place edit except those listed here has its geometry checked again
                // after the write. Property, format, table, annotation text and dimension edits
                // skip the check. Before this point, a PropertiesSpec applies the resolved
                // properties for its index, and any operation matched by no branch is transformed
                // in place.
                if (operation is not ToleranceEdit356
                    and not SetMTextFormatSpec
                    and not TableContentsEditing364
                    and not TableValueEditingSpec
                    and not TableFormulaEditingSpec343
                    and not TableCellLayoutEdit340
                    and not TableGridLayoutEdit341
                    and not DimensionDisplayEdit341
                    and not DimensionDefinitionEdit341
                    and not RegionBooleanEditSpec
                    and not PropertiesSpec
                    and not DimensionFormatSpec
                    and not TableEditingSpec
                    and not ReplaceMLeaderTextSpec
                    and not ReplaceTableTextSpec
                    and not ResizeTableSpec
                    and not ReplaceDimensionTextSpec
                    and not SetDimensionLineSpec
                    and not SetDimensionTextPositionSpec
                    and not SetHatchPatternSpec
                    and not SetHatchPropertiesSpec)
                {
                    CheckOperationGeometry(entityValue, operation, job.CheckCancellation);
                }
                // Every in-place edit ends here, including those that skip the geometry check, so
                // the source is marked completed once.
                if (completedWrites.Add(reference)) {completed.Add(reference);}
            }
        }
        // Group finishing steps run once, after every handle in every operation has been written.
        // Any exception from them surfaces with the batch's edits already made in the transaction.
        resolved.CurveHatches.Complete(tr, job.CheckCancellation, nativeFormatWarnings);
        resolved.SolidGroups.Verify(tr, job.CheckCancellation);
        if (resolved.LegacyPolyline is { } legacyWrite)
        {
            // The legacy polyline group is completed once, after all of its per-operation writes.
            CadLegacyPolyline408.Complete(
                legacyWrite,
                tr,
                job.CheckCancellation,
                nativeFormatWarnings
            );
        }
        // One row for each repeat operation. It records the operation's Count for a polar repeat
        // and 2 for any other repeat, the source references, and every CopyMapping whose
        // operation_index matches, whether the copy came from a block, a point or a generic clone.
        var repetitions = args.Operations
            .Select((operation, index) => (operation, index))
            .Where(pair => CopyTransforms2d407.Handles(pair.operation))
            .Select(pair => new RepetitionResult407(
                pair.index,
                pair.operation.Operation, false, pair.operation is PolarRepeat2d407 polar ? polar.Count : 2,
                pair.operation.Handles.Select(Ref).ToArray(), copies.Where(copy => copy.operation_index == pair.index).Select(copy => copy.created).ToArray()
            ))
            .ToArray();
        // Completed handles exclude any handle later erased. Created handles merge copies,
        // separated parts after the source, negative slice sides and generated contour curves,
        // sorted by operation index. The sort is stable, so rows that share an index keep that
        // merge order. Example: a copy at operation 0 creating C1 and C2, a separation at 1 giving
        // [S, P1] and a trim at 2 generating T1 yield C1, C2, P1, T1.
        return new ModifiedEntities(
            args.OperationId,
            "committed",
            false,
            completed.Where(h=>!erased.Contains(h)).Select(Ref).ToArray(),
            erased.Select(Ref).ToArray(),
            copies.Select(c=>(c.operation_index, c.created))
                .Concat(solidSeparations.SelectMany(c=>
                    c.parts.Skip(1).Select(p=>(c.operation_index, p))))
                .Concat(solidSlices.Select(c=>(c.operation_index, c.negative)))
                .Concat(contours.SelectMany(change=>
                    change.generated.Select(reference=>(change.operation_index, reference))))
                .OrderBy(created=>created.Item1)
                .Select(created=>created.Item2).ToArray(),
            copies.ToArray(),
            "single_command", contours.Count == 0 ? null : contours.ToArray(),
            null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
            solidSlices.Count == 0 ? null : solidSlices.ToArray(),
            solidSeparations.Count == 0 ? null:solidSeparations.ToArray(),
            null,
            solidBooleans.Count == 0 ? null : solidBooleans.ToArray(),
            regionBooleans.Count == 0 ? null : regionBooleans.ToArray(),
            null,
            mTextFormats.Count == 0 ? null : mTextFormats.ToArray(),
            null,
            solidStock.Count == 0 ? null : solidStock.ToArray(),
            tableTopology.Count == 0 ? null : tableTopology.ToArray(),
            toleranceFrames.Count == 0 ? null : toleranceFrames.ToArray(),
            null,
            repetitions.Length == 0 ? null : repetitions,
            null,null,null
        )
        {
            // Table cell changes are set through the initializer and, like the other optional
            // lists, are null when empty.
            table_cell_changes = tableCells.Count == 0 ? null : tableCells.ToArray()
        };
    }
}
