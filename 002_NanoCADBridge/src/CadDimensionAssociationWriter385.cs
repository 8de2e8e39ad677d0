/*
 * Applies associate, update and detach edits to native dimension point associations in one
 * database transaction, and also checks association state while a dimension is being created with
 * associations. Resolve validates every edit and captures a before-snapshot into a Binding.
 * Execute then re-captures each dimension, mutates it, reads it back and compares source
 * notification sets. Where a shared source was retargeted by an earlier edit in the same batch,
 * ChangedSourceLinks and ExpectedSources adjust the expected sets. After commit, a deferred
 * readback in a fresh transaction repeats the checks and records the final receipt, and the
 * receipt's serialized size is checked before any write and again before commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;

namespace NanoCADBridge;

internal static class CadDimensionAssociationWriter385
{
    /// <summary>
    /// True as soon as one operation in the batch is an association edit; Resolve later casts every
    /// operation to that type.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is DimensionAssociationEdit385);

    /// <summary>
    /// For each retargeting binding, takes the symmetric difference of old and new source ObjectIds
    /// and files each differing source under its handle string. Each entry records the edit index,
    /// the pre-edit association and whether the source was gained. Example: old {A,B} and new {B,C}
    /// give A → (index, assoc, false) and C → (index, assoc, true), while B is omitted. Lists keep
    /// binding order.
    /// </summary>
    private static Dictionary<string, List<LinkChange>> ChangedSourceLinks(Binding[] bindings)
    {
        // Ordinal comparison, so handle keys match exactly as the strings produced by Id.
        var result = new Dictionary<string, List<LinkChange>>(StringComparer.Ordinal);
        foreach (var binding in bindings.Where(b => b.Retargets))
        {
            var old = binding.Before.Points.Select(p => p.Source).ToHashSet();
            var next = binding.Points.Select(p => p.Source).ToHashSet();
            foreach (var id in old.Union(next).Where(id => old.Contains(id) != next.Contains(id)))
            {
                var key = CadDimensionAssociation385.Id(id);
                if (!result.TryGetValue(key, out var changes)) result.Add(key, changes = []);
                changes.Add(new(binding.Index, binding.Before.Association, next.Contains(id)));
            }
        }
        return result;
    }

    /// <summary>
    /// Starts from a baseline array of source entries, each carrying a handle and
    /// metadata.root.reactors. It replays the reactor additions and removals made by retargets of
    /// earlier edits (Index &lt; beforeIndex) from other associations. The expected set then
    /// matches what earlier edits in the batch did to shared sources. Returns the baseline itself
    /// when nothing applies.
    /// </summary>
    private static JsonElement ExpectedSources(JsonElement baseline, Dictionary<string, List<LinkChange>> changes, int beforeIndex, ObjectId selected)
    {
        // Index 0 is the first edit, so no earlier retarget can have touched its sources.
        if (changes.Count == 0 || beforeIndex == 0) return baseline;
        JsonArray? edited = null;
        int reactor = -1;
        foreach (var entry in baseline.EnumerateArray())
        {
            // Tracks the entry's array position so the same element can be addressed in the parsed
            // copy.
            reactor++;
            if (!changes.TryGetValue(entry.GetProperty("handle").GetString()!, out var associationChanges)) continue;
            var prior = associationChanges
                .Where(link => link.Index < beforeIndex && link.Association != selected)
                .ToArray();
            if (prior.Length == 0) continue;
            // The baseline element is read-only, so it is parsed into a mutable JsonArray once,
            // only when the first change actually applies.
            edited ??= JsonNode.Parse(baseline.GetRawText())!.AsArray();
            var root = edited[reactor]!["metadata"]!["root"]!;
            var reactors = root["reactors"]!.AsArray().Select(link => link!.GetValue<string>()).ToList();
            foreach (var link in prior)
            {
                var handle = CadDimensionAssociation385.Id(link.Association);
                // Before an addition the handle must be absent, and before a removal it must
                // appear exactly once; otherwise the stored set disagrees with the batch plan and
                // the edit is rejected.
                CadDimensionAssociation385.Need(reactors.Count(value => value == handle) == (link.Add ? 0 : 1), "The prior source notification set differs from the declared retargeting plan.", "DIMENSION_ASSOCIATION_CHANGED");
                if (link.Add) reactors.Add(handle); else reactors.Remove(handle);
            }
            // Reactors are written back in ordinal order, so the expected list has a deterministic
            // order regardless of the replay sequence.
            root["reactors"] = new JsonArray(reactors.OrderBy(link => link, StringComparer.Ordinal).Select(link => (JsonNode?)JsonValue.Create(link)).ToArray());
        }
        // Unedited baselines are returned as-is; edited ones are converted back to an element.
        return edited is null ? baseline : Wire.Element(edited);
    }

    /// <summary>
    /// Runs all read-only checks for the batch, in request order, and builds one Binding per edit.
    /// Nothing is opened for write. The first failing check throws, so a batch either resolves
    /// completely or not at all.
    /// </summary>
    private static Binding[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        DimensionAssociationValidation385.Batch(args.Operations);
        WriteSpace.Check(args);
        var space = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        var bindings = new List<Binding>();
        var inventory = new ModelInventoryBudget(cancel);
        for (var index = 0; index < args.Operations.Length; index++)
        {
            // Cancellation is checked once per edit, so large batches can stop between dimensions.
            cancel();
            // The cast throws if any operation is not an association edit.
            var edit = (DimensionAssociationEdit385)args.Operations[index];
            // Single throws unless the edit names exactly one handle.
            var id = CadStructureWriter.Find(db, edit.Handles.Single());
            var dimension = tr.GetObject(id, OpenMode.ForRead) as Dimension;
            // Requires a supported dimension type from this very database (same unmanaged pointer)
            // whose id matches the lookup and whose owner is the resolved target space.
            CadDimensionAssociation385.Need(dimension is not null && CadDimensionAssociation385.Supported(dimension.GetType()) && dimension.Database?.UnmanagedObject == db.UnmanagedObject && dimension.ObjectId == id && dimension.OwnerId == space, "Select one exact resident ordinary dimension in requested Model or active ordinary Paper space.", "OUT_OF_SCOPE");
            var layer = (LayerTableRecord)tr.GetObject(dimension!.LayerId, OpenMode.ForRead);
            CadDimensionAssociation385.Need(!layer.IsLocked && !layer.IsDependent, "The dimension layer must be local and unlocked.", "LAYER_UNAVAILABLE");
            var before = CadDimensionAssociation385.Capture(dimension, db, tr, cancel);
            // The client's token must equal the freshly captured one; any difference means the
            // client worked from stale state.
            CadDimensionAssociation385.Need(before.Token == edit.AssociationToken, "Dimension/source/association state changed; refresh geometry.association.association_token.", "DIMENSION_ASSOCIATION_CHANGED");
            var points = before.Points;
            if (edit.Action == "associate_dimension")
            {
                // Associating needs empty association storage. The new points are built from the
                // request and must match the dimension's current measured points.
                CadDimensionAssociation385.Need(before.Association.IsNull, "The dimension already has native association storage; detach an active supported association first. Inactive retained storage is observed without replacement/purge.", "UNSUPPORTED_DIMENSION_ASSOCIATION");
                points = CadDimensionAssociation385.Bindings(edit.Bindings!, before.Kind, space, db, tr, cancel); CadDimensionAssociation385.MatchPoints(dimension, points);
            }
            else CadDimensionAssociation385.Need(before.Active, "Update/detach needs a current supported active native association.", "UNSUPPORTED_DIMENSION_ASSOCIATION");
            // Source state is gathered for managerPoints. For a retarget that is old plus new
            // points, so both released and gained sources are captured before writing.
            var managerPoints = points;
            if (edit.Action == "update_dimension_association")
            {
                // An update without bindings is a refresh of the existing references and only
                // needs the refresh preflight.
                if (edit.Bindings is null) CadDimensionAssociation385.PreflightRefresh(dimension, before, tr);
                else
                {
                    points = CadDimensionAssociation385.Bindings(edit.Bindings, before.Kind, space, db, tr, cancel);
                    CadDimensionAssociation385.PreflightRetarget(dimension, before, points, tr, cancel);
                    managerPoints = before.Points.Concat(points).ToArray();
                }
            }
            var sources = CadDimensionAssociation385.SourcesFor(dimension, managerPoints, before.Association, db, tr, cancel);
            // Each edit's full captured state is added to one ModelInventoryBudget shared by the
            // whole batch.
            inventory.Add(new { edit, association = CadDimensionAssociation385.Id(before.Association), flags = before.Flags, token = before.Token, kind = before.Kind, dimension = before.Dimension, sources = before.Sources, association_data = before.AssociationData, metadata = before.Metadata, containers = before.Containers, observed_sources = sources, points = points.Select(p => new { role = p.Role, source = CadDimensionAssociation385.Id(p.Source), snap = p.Snap.ToString(), pick = CadDimensionAssociation385.Point(p.Pick), evaluated = CadDimensionAssociation385.Point(p.Evaluated), near_parameter = p.NearParameter }).ToArray() });
            // The original operation index is kept because ExpectedSources orders retarget effects
            // by it.
            bindings.Add(new(index, edit, id, before, points, managerPoints, sources));
        }
        return [.. bindings];
    }

    /// <summary>
    /// Validation-only entry point: runs Resolve and discards the bindings; a null cancel becomes a
    /// no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    /// <summary>
    /// Only applies when the spec requests associations. It resolves the bindings in the target
    /// space and requires the two role points' evaluated snaps to lie within 1e-7 of spec.First and
    /// spec.Second, with z taken as 0. Example: First (2,3) and a snap at (2,3,0.00000005) is 5e-8
    /// away and passes, while a z of 0.0000002 fails. Each distinct source is then checked once.
    /// </summary>
    internal static void PreflightCreation(DimensionSpec spec, Database db, Transaction tr, ObjectId space, Action cancel)
    {
        if (spec.Associations is null) return;
        var points = CadDimensionAssociation385.Bindings(spec.Associations, spec.Kind, space, db, tr, cancel);
        var roles = CadDimensionAssociation385.Roles(spec.Kind);
        // Single throws if a role is missing or bound twice.
        var first = points.Single(point => point.Role == roles.Item1);
        var second = points.Single(point => point.Role == roles.Item2);
        CadDimensionAssociation385.Need(
            first.Evaluated.DistanceTo(new Point3d(spec.First.X, spec.First.Y, 0)) <= .0000001
            && second.Evaluated.DistanceTo(new Point3d(spec.Second.X, spec.Second.Y, 0)) <= .0000001,
            "Creation coordinates must describe the actual selected source snaps; association does not fabricate or replace source geometry.",
            "DIMENSION_SOURCE_POINT_MISMATCH");
        foreach (var source in points.Select(point => point.Source).Distinct())
            SourcesForDefinition(CadDimensionAssociation385.Source(source, space, db, tr, cancel), db, tr, cancel);
    }

    /// <summary>
    /// Re-checks the entity as a source in its own owner space, runs its XData through a fresh
    /// budget and captures its native-owned metadata. The results are discarded, so only the throws
    /// matter.
    /// </summary>
    private static void SourcesForDefinition(Entity entity, Database db, Transaction tr, Action cancel)
    {
        CadDimensionAssociation385.Source(entity.ObjectId, entity.OwnerId, db, tr, cancel);
        // The XData ResultBuffer is disposed when the method exits.
        using var x = entity.XData;
        new ModelInventoryBudget(cancel).Add(x is null ? null : NativeOwnedMetadata.Buffer(x, cancel, static _ => { }, "buffer"));
        NativeOwnedMetadata.Capture(entity, tr, cancel);
    }

    /// <summary>
    /// Runs right after a dimension is created. It requires empty association storage, rebuilds the
    /// bindings in the dimension's owner space, matches them to the dimension's points, records
    /// source state, posts the association and verifies the result inside the current transaction.
    /// It returns a closure that rechecks the persisted association later in its own transaction.
    /// </summary>
    internal static Action CompleteCreation(Dimension dimension, DimensionSpec spec, Database db, Transaction tr, Action cancel)
    {
        var requested = spec.Associations ?? throw new ArgumentException("Expected explicit dimension point associations.");
        var before = CadDimensionAssociation385.Capture(dimension, db, tr, cancel);
        CadDimensionAssociation385.Need(before.Association.IsNull, "The newly created dimension already has an unexpected native association.", "UNSUPPORTED_DIMENSION_ASSOCIATION");
        var points = CadDimensionAssociation385.Bindings(requested, spec.Kind, dimension.OwnerId, db, tr, cancel);
        CadDimensionAssociation385.MatchPoints(dimension, points);
        var newSources = CadDimensionAssociation385.SourcesFor(dimension, points, ObjectId.Null, db, tr, cancel);
        var after = CadDimensionAssociation385.Post(dimension, points, db, tr, cancel);
        CadDimensionAssociation385.Snapshot observed;
        try
        {
            observed = CadDimensionAssociation385.Capture(dimension, db, tr, cancel);
            VerifyBound(points, observed);
            CadDimensionAssociation385.CheckCircleDiameter(dimension, observed, tr);
            CadDimensionAssociation385.VerifyDefinition(before, observed, updating: false);
        }
        catch (DomainException failure)
        {
            throw new DomainException(failure.Error.code, failure.Error.message, failure.Error.retryable, new
            {
                failure.Error.details,
                association = CadDimensionAssociation385.SafeId(after.Association),
                before_update = after.BeforeUpdate,
                after_update = after.AfterUpdate,
                observed = CadDimensionAssociation385.ObservePosted(
                    dimension, points, after.Association, tr, "after_PointRef_cleanup")
            });
        }
        // Only after the bound checks pass are retained metadata and source notifications compared
        // with their pre-post state.
        CadDimensionAssociation385.Retained(before.Metadata, observed.Metadata, observed.Association, tr, db, cancel, before.Containers);
        CadDimensionAssociation385.VerifySources(newSources, CadDimensionAssociation385.SourcesFor(dimension, points, observed.Association, db, tr, cancel), observed.Association, tr, db, cancel);
        // The closure captures ids, not the opened dimension, and reopens it by id in a new
        // transaction.
        var dimensionId = dimension.ObjectId; var associationId = after.Association;
        return () =>
        {
            using var readback = db.TransactionManager.StartTransaction();
            var dim = (Dimension)readback.GetObject(dimensionId, OpenMode.ForRead);
            var snapshot = CadDimensionAssociation385.Capture(dim, db, readback, cancel);
            CadDimensionAssociation385.Need(snapshot.Association == associationId, "Created dimension association identity changed at command completion.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
            VerifyPersisted(dim, points, snapshot, readback, cancel);
        };
    }

    /// <summary>
    /// For a chord-only circle snapshot with two expected points, only the chord role must survive;
    /// otherwise every expected role must. The association must be active with exactly that many
    /// points. Each role must then appear once with the same source, the same snap and an evaluated
    /// point within 1e-7. Example: expected roles chord plus one other, after.CircleChordOnly true
    /// → minimum is [chord] and after.Points.Length must be 1.
    /// </summary>
    internal static void VerifyBound(CadDimensionAssociation385.PointState[] expected, CadDimensionAssociation385.Snapshot after)
    {
        var minimum = after.CircleChordOnly && expected.Length == 2 ? expected.Where(point => point.Role == "chord").ToArray() : expected;
        if (!after.Active || after.Points.Length != minimum.Length) throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH",
            "Native association did not retain the expected active source reference roles.", false, new
            {
                after.AssociationData,
                roles = expected.Select(point => point.Role).ToArray()
            });
        foreach (var point in minimum)
        {
            var retained = after.Points.SingleOrDefault(item => item.Role == point.Role);
            CadDimensionAssociation385.Need(retained is not null && retained.Source == point.Source && retained.Snap == point.Snap
                && retained.Evaluated.DistanceTo(point.Evaluated) <= .0000001,
                "Native association differs from the requested source ObjectId, snap or measured point.",
                "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
        }
    }

    /// <summary>
    /// Used after command completion: checks the bound references, that the dimension still
    /// measures the requested points, the circle diameter, and the native connections under the
    /// label after_command_ended.
    /// </summary>
    private static void VerifyPersisted(Dimension dimension, CadDimensionAssociation385.PointState[] requested, CadDimensionAssociation385.Snapshot snapshot, Transaction tr, Action cancel)
    {
        VerifyBound(requested, snapshot);
        CadDimensionAssociation385.MatchPoints(dimension, requested);
        CadDimensionAssociation385.CheckCircleDiameter(dimension, snapshot, tr);
        CadDimensionAssociation385.VerifyConnections(CadDimensionAssociation385.Connections(
            dimension, snapshot.Association, requested, tr, cancel), "after_command_ended");
    }

    /// <summary>
    /// Builds the receipt: one change per binding in batch order, carrying the new token,
    /// association id, distinct source ids and notes. Ids in the synchronized set get an extra
    /// circle-diameter note, and the top-level warnings gain it when any id was synchronized. A
    /// null set is treated as empty.
    /// </summary>
    private static Result Outcome(ModifyArguments args, Binding[] bindings, CadDimensionAssociation385.Snapshot[] after, WriteJob job, ReadContext context, HashSet<ObjectId>? synchronized = null)
    {
        var refs = bindings.Select(binding => new EntityRef(args.BridgeId, args.DocumentId, binding.Edit.Handles.Single())).ToArray();
        var value = new DimensionAssociationOutput385(
            args.OperationId, "committed", false, refs, [], [], [], "not_guaranteed",
            bindings.Select((binding, index) => new DimensionAssociationChange385(
                binding.Index,
                refs[index],
                after[index].Token,
                CadDimensionAssociation385.Id(after[index].Association),
                after[index].Points.Select(point => CadDimensionAssociation385.Id(point.Source)).Distinct().ToArray(),
                synchronized?.Contains(binding.Id) == true
                    ? ["NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.", "CIRCLE_DIAMETER_SYNCHRONIZED: The native dimension kept its previous endpoints after source notification. The bridge updated the same diameter from its retained Circle quadrant and antipode."]
                    : ["NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."])).ToArray());
        string[] warnings = synchronized?.Count > 0
            ? ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.", "CIRCLE_DIAMETER_SYNCHRONIZED: The native dimension kept its previous endpoints after source notification. The bridge updated the same diameter from its retained Circle quadrant and antipode."]
            : ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."];
        return Result.Ok(job.OriginalRequestId, value, context, warnings);
    }

    /// <summary>
    /// Serializes with the transport options and rejects a receipt over 241664 UTF-8 bytes,
    /// stopping the current stage before it proceeds.
    /// </summary>
    private static void Bytes(Result result, Action cancel)
    {
        cancel();
        CadDimensionAssociation385.Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 241664, "The complete association receipt exceeds actual transport bytes; reduce the group before writing.", "RESPONSE_LIMIT_EXCEEDED");
    }

    /// <summary>
    /// Result handling follows how far the work got. Failure before the first mutation returns an
    /// error with status not_started. Failure after mutation started, or a failed transaction
    /// dispose, returns WRITE_OUTCOME_UNKNOWN. A recorded committed receipt is returned in
    /// preference to both.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // stage names the step a failure happened in; started turns true just before the first
        // native mutation and decides unknown versus not_started.
        var db = state.Document.Database; Transaction? tr = null; var started = false; var stage = "preparation"; Exception? failure = null; Result? preCommitResult = null; Exception? epilog = null;
        try
        {
            tr = db.TransactionManager.StartTransaction();
            var bindings = Resolve(args, db, tr, job.CheckCancellation);
            var sourceLinks = ChangedSourceLinks(bindings);
            var synchronized = new HashSet<ObjectId>();
            // Sizes a receipt built from the before-snapshots, marking circle chord-only updates
            // as synchronized so the longer notes are counted, before any write happens.
            Bytes(Outcome(args, bindings, [.. bindings.Select(binding => binding.Before)], job, context,
                [.. bindings.Where(b => b.Before.CircleChordOnly && b.Edit.Action == "update_dimension_association").Select(b => b.Id)]),
                job.CheckCancellation);
            var expected = new List<CadDimensionAssociation385.Snapshot>();
            foreach (var binding in bindings)
            {
                job.CheckCancellation();
                var dimension = (Dimension)tr.GetObject(binding.Id, OpenMode.ForWrite);
                var current = CadDimensionAssociation385.Capture(dimension, db, tr, job.CheckCancellation);
                // A token may change because an earlier edit in this batch retargeted a source
                // shared with this dimension. That is accepted only when a retarget plan exists,
                // the dimension, association data and metadata JSON are unchanged, and the sources
                // equal the baseline with the earlier changes replayed.
                if (current.Token != binding.Before.Token)
                {
                    CadDimensionAssociation385.Need(sourceLinks.Count > 0
                        && binding.Before.Dimension.GetRawText() == current.Dimension.GetRawText()
                        && binding.Before.AssociationData.GetRawText() == current.AssociationData.GetRawText()
                        && binding.Before.Metadata.GetRawText() == current.Metadata.GetRawText(),
                        "Native association changed before mutation.", "DIMENSION_ASSOCIATION_CHANGED");
                    CadDimensionAssociation385.VerifySources(ExpectedSources(
                            binding.Before.Sources, sourceLinks, binding.Index, binding.Before.Association),
                        current.Sources, binding.Before.Association, tr, db, job.CheckCancellation);
                }
                // Set before the native call, so any exception from here on yields an unknown
                // outcome.
                stage = "resident_native_association"; started = true;
                if (binding.Edit.Action == "associate_dimension")
                {
                    var posted = CadDimensionAssociation385.Post(dimension, binding.Points, db, tr, job.CheckCancellation);
                    CadDimensionAssociation385.FinishNewAttachment(dimension, posted.Association, binding.Points, db, tr, job.CheckCancellation);
                }
                else if (binding.Edit.Action == "update_dimension_association")
                {
                    // Retarget and Refresh return true when the circle diameter had to be
                    // synchronized; those ids get the extra receipt note.
                    if (binding.Retargets
                        ? CadDimensionAssociation385.Retarget(dimension, binding.Before, binding.Points, db, tr, job.CheckCancellation)
                        : CadDimensionAssociation385.Refresh(dimension, binding.Before, db, tr, job.CheckCancellation))
                        synchronized.Add(binding.Id);
                }
                else CadDimensionAssociation385.Detach(dimension, binding.Before, db, tr, job.CheckCancellation);
                stage = "native_association_readback";
                var after = CadDimensionAssociation385.Capture(
                    dimension, db, tr, job.CheckCancellation,
                    binding.Edit.Action == "detach_dimension_association" ? binding.Before.Association : ObjectId.Null);
                // A detach is verified by zero association flags rather than by bound points.
                if (binding.Edit.Action == "detach_dimension_association")
                    CadDimensionAssociation385.Need(after.Flags == 0, "Native removal left active source-point association flags.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
                else VerifyBound(binding.Points, after);
                CadDimensionAssociation385.VerifyDefinition(binding.Before, after, updating: binding.Edit.Action == "update_dimension_association");
                CadDimensionAssociation385.Retained(binding.Before.Metadata, after.Metadata, after.Association, tr, db, job.CheckCancellation, binding.Before.Containers);
                // After a detach, sources are compared under the former association id; the other
                // actions use the association just read back.
                var expectedAssociation = binding.Edit.Action == "detach_dimension_association" ? binding.Before.Association : after.Association;
                CadDimensionAssociation385.VerifySources(ExpectedSources(
                        binding.Sources, sourceLinks, binding.Index, expectedAssociation),
                    CadDimensionAssociation385.SourcesFor(dimension, binding.ObservedSources, expectedAssociation, db, tr, job.CheckCancellation),
                    expectedAssociation, tr, db, job.CheckCancellation);
                expected.Add(after);
            }
            var expectedSnapshots = expected.ToArray();
            // The receipt from in-transaction snapshots is sized before commit, so an oversized
            // result aborts while the transaction can still be discarded.
            var preCommitOutcome = Outcome(args, bindings, expectedSnapshots, job, context, synchronized);
            Bytes(preCommitOutcome, job.CheckCancellation);
            // BeginCommit is signalled to the job immediately before the native commit.
            stage = "native_commit"; job.BeginCommit(); tr.Commit();
            preCommitResult = NativePostCommandVerification422.Defer(job, () =>
            {
                // A new transaction reads the committed state rather than the objects opened by
                // the write transaction.
                using var readback = db.TransactionManager.StartTransaction();
                var after = new CadDimensionAssociation385.Snapshot[bindings.Length];
                for (var index = 0; index < bindings.Length; index++)
                {
                    job.CheckCancellation();
                    var binding = bindings[index];
                    var detaching = binding.Edit.Action == "detach_dimension_association";
                    var dimension = (Dimension)readback.GetObject(binding.Id, OpenMode.ForRead);
                    var observed = CadDimensionAssociation385.Capture(
                        dimension, db, readback, job.CheckCancellation,
                        detaching ? binding.Before.Association : ObjectId.Null);
                    if (detaching) CadDimensionAssociation385.Need(observed.Flags == 0, "The dimension still has active native point references after detach.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
                    else
                    {
                        CadDimensionAssociation385.Need(observed.Association == expectedSnapshots[index].Association, "The posted dimension association identity changed at command completion.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
                        VerifyPersisted(dimension, binding.Points, observed, readback, job.CheckCancellation);
                        if (binding.Retargets)
                        {
                            CadDimensionAssociation385.VerifyReleasedSources(binding.Before, binding.Points, readback, job.CheckCancellation);
                            // int.MaxValue replays retarget changes from every edit in the batch,
                            // since all of them have been applied once committed.
                            CadDimensionAssociation385.VerifySources(ExpectedSources(binding.Sources, sourceLinks, int.MaxValue, observed.Association),
                                CadDimensionAssociation385.SourcesFor(dimension, binding.ObservedSources, observed.Association, db, readback, job.CheckCancellation), observed.Association, readback, db, job.CheckCancellation);
                            CadDimensionAssociation385.Retained(binding.Before.Metadata, observed.Metadata, observed.Association, readback, db, job.CheckCancellation, binding.Before.Containers);
                        }
                    }
                    CadDimensionAssociation385.VerifyDefinition(binding.Before, observed, updating: binding.Edit.Action == "update_dimension_association");
                    after[index] = observed;
                }
                var postCommit = Outcome(args, bindings, after, job, context, synchronized);
                Bytes(postCommit, job.CheckCancellation);
                // Records the final receipt on the job; Execute later falls back to
                // job.CommittedResult.
                job.RecordCommit(postCommit);
                return postCommit;
            });
        }
        catch (Exception caught) { failure = caught; }
        // A dispose failure is kept as epilog rather than thrown, so the result can still be
        // chosen below.
        try { tr?.Dispose(); }
        catch (Exception caught) { epilog = caught; }
        if (preCommitResult is not null && epilog is null) return preCommitResult;
        // When disposal failed, the deferred verification is cleared and the outcome comes from
        // the committed receipt or the unknown-outcome error.
        if (preCommitResult is not null) NativePostCommandVerification422.Clear(job);
        var committed = job.CommittedResult;
        if (committed is not null)
        {
            // The committed receipt is kept, but gains a cleanup warning and is recorded again.
            if (epilog is not null)
            {
                committed = committed with { warnings = committed.warnings.Append("POST_COMMIT_CLEANUP_FAILED: Native association commit is recorded; inspect current dimensions before another mutation.").ToArray() };
                job.RecordCommit(committed);
            }
            return committed;
        }
        // Domain errors keep their own code, cancellation maps to CANCELLED, and anything else to
        // the generic association failure.
        var code = failure is DomainException domain ? domain.Error.code : failure is OperationCanceledException ? "CANCELLED" : "NATIVE_DIMENSION_ASSOCIATION_FAILED";
        // Once native work started, or cleanup failed, the error tells the client the outcome is
        // unverified and not to retry under a new operation_id.
        var unknown = started || epilog is not null;
        // Native messages over 2048 UTF-8 bytes are replaced in the details by a fixed notice.
        var nativeMessage = failure?.Message is { } rawMessage && Encoding.UTF8.GetByteCount(rawMessage) > 2048
            ? "Native message exceeds2048 diagnostic bytes."
            : failure?.Message;
        return job.Error(
            unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
            unknown
                ? "Native association mutation started or cleanup failed; outcome remains unverified. Preserve the exact request, refresh current state and do not retry with a new operation_id."
                : failure?.Message ?? "Native association did not complete.",
            unknown ? "unknown" : "not_started",
            context,
            new { code, stage, details = (failure as DomainException)?.Error.details, native_status = (failure as Teigha.Runtime.Exception)?.ErrorStatus.ToString(), message = nativeMessage, cleanup_failed = epilog?.GetType().Name }) with
        {
            warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback." }
        };
    }

    /// <summary>
    /// Index is the batch position. Points are the resolved or requested references.
    /// ObservedSources are the points whose sources were captured (old plus new for a retarget),
    /// and Sources is the source JSON captured for them before writing.
    /// </summary>
    private sealed record Binding(int Index, DimensionAssociationEdit385 Edit, ObjectId Id, CadDimensionAssociation385.Snapshot Before, CadDimensionAssociation385.PointState[] Points, CadDimensionAssociation385.PointState[] ObservedSources, JsonElement Sources)
    {
        /// <summary>
        /// Only an update with explicit bindings retargets; an update without bindings is a
        /// refresh.
        /// </summary>
        internal bool Retargets => Edit.Action == "update_dimension_association" && Edit.Bindings is not null;
    };

    /// <summary>
    /// One source gained or lost by a retarget: the edit's batch index, its association before the
    /// edit, and Add true when the source was gained.
    /// </summary>
    private sealed record LinkChange(int Index, ObjectId Association, bool Add);
}
