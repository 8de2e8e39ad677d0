/*
 * Validates and commits detach or rebind edits to native Hatch boundary associations within one
 * document transaction, then reports a receipt. Execute calls Resolve to turn every
 * SetHatchAssociation358 operation into a Plan. Resolve checks the hatch token, space, layers and
 * every persistent reactor on each old and new source, and captures other Hatches that share those
 * sources. Before any write, a receipt built from the before-states must fit the byte limit. Each
 * plan then rewrites loops or clears associations, adjusts this Hatch's reverse reactors, and is
 * proven by Retained, which runs again in a fresh transaction after commit. Describe is a separate
 * read-only path that reports capabilities and per-loop source handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Locally commits or removes only native Hatch forward associations and the owning Hatch's
/// reverse reactors. Its readable boundary geometry/pattern/definitions are retained.
/// </summary>
internal static class CadHatchAssociationWriter358
{
    /// <summary>
    /// Appended to every committed receipt after the rollback warning, so clients see both what
    /// stays retained and that recovery is not assured.
    /// </summary>
    const string Warning = "NATIVE_HATCH_ASSOCIATION_EDIT: The same native Hatch retains its pattern/plane/owned data. Rebind uses explicit existing closed native boundaries; detach retains its stored fill and all source curves. Only selected forward IDs and this Hatch's reverse reactors change. Shared local Hatch links remain. Native recovery/Undo is not guaranteed; refresh tokens and inspect the resulting fill.";

    /// <summary>
    /// Turns an ObjectId into a normalized handle string and fails with OBJECT_READ_FAILED for a
    /// null, invalid or erased id. Every handle this class reports or compares therefore names a
    /// live object.
    /// </summary>
    static string Id(ObjectId id)
    {
        CadHatchBoundaryState349.Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased,
            "OBJECT_READ_FAILED", "Native association identity is unavailable.");
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    /// <summary>
    /// Compares by serialized JSON text under Wire.Json rather than by reference or type. Any two
    /// values that serialize to the same string count as equal, which lets snapshots captured at
    /// different times be compared.
    /// </summary>
    static bool Exact(object a, object b) =>
        JsonSerializer.Serialize(a, Wire.Json) ==
        JsonSerializer.Serialize(b, Wire.Json);

    /// <summary>
    /// Flattened replacement source handles for one edit. Retained sorts them before matching them
    /// against the stored source list.
    /// </summary>
    static string[] Handles(SetHatchAssociation358 edit) =>
        HatchAssociationValidation358.Sources(edit);

    /// <summary>
    /// Replacement handles grouped per loop. Group 0 becomes the External loop and the "outer"
    /// slot, and later groups become holes.
    /// </summary>
    static string[][] Groups(SetHatchAssociation358 edit) =>
        HatchAssociationValidation358.Groups(edit);

    /// <summary>
    /// Overload chosen by parameter type. It reports whether the batch holds any association edit
    /// at all, not the handles of one edit.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(static edit => edit is SetHatchAssociation358);

    /// <summary>
    /// Reads each loop slot's associated source handles and loop type. Every loop record is charged
    /// to a ModelInventoryBudget that shares the cancel callback, so a hatch with many loops can be
    /// stopped while being read.
    /// </summary>
    static HatchAssociationLoopRead390[] LoopReads(
        Hatch hatch,
        Action cancel)
    {
        var result = new List<HatchAssociationLoopRead390>();
        var inventory = new ModelInventoryBudget(cancel);
        for (var slot = 0; slot < hatch.NumberOfLoops; slot++)
        {
            cancel();
            // Each slot's id collection is disposed before the next slot is read.
            using var ids = hatch.GetAssociatedObjectIdsAt(slot);
            var boundaries = new List<string>();
            foreach (ObjectId id in ids)
            {
                // Id throws on an erased or invalid associated id, so one stale loop reference
                // fails the whole description instead of being skipped.
                cancel(); boundaries.Add(Id(id));
            }
            var loop = new HatchAssociationLoopRead390(
                slot, (int)hatch.GetLoopAt(slot).LoopType, boundaries.ToArray());
            inventory.Add(loop);
            result.Add(loop);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Builds a read-only capability report without touching the database for writing. Detach is
    /// offered only while the hatch is currently Associative, and rebind is always offered. When no
    /// cancellation is supplied, a no-op callback is used.
    /// </summary>
    internal static HatchAssociationRead358 Describe(
        Hatch hatch, Action? cancellation = null)
    {
        // Any state other than False is reported as annotative here, while Resolve rejects only
        // AnnotativeStates.True.
        var annotative = hatch.Annotative != AnnotativeStates.False;
        var modelProperty =
            "retained_native_Hatch_forward_IDs_and_reverse_source_reactors";
        var operations = hatch.Associative
            ? new[] { "detach", "rebind" }
            : new[] { "rebind" };
        var targetEvidence = new[]
        {
            "current_hatch_token", "explicit_action",
            "rebind_outer_and_hole_source_handles_or_groups"
        };
        var sourcePolicy =
            "same_space_one_closed_zero_width_Polyline_or_Circle_or_full_Ellipse_per_group" +
            "_or_connected_native_Line_Arc_chain_in_retained_OCS_plane_or_one_closed_native" +
            "_Spline_in_WCS_XY_Z0; detach_retains_existing_readable_loops";
        var supported = new[]
        {
            "closed_zero_width_Polyline_Line_Arc_bulges", "Circle", "full_Ellipse",
            "connected_Line_Arc_chain", "closed_native_Spline_WCS_XY_Z0"
        };
        var predicate =
            "native_finite_curve_intersections_and_detached_Region_face_containment; " +
            "strict_inside_separate_non_nested_holes";
        return new HatchAssociationRead358(
            annotative, modelProperty, operations, targetEvidence, sourcePolicy, supported, predicate,
            LoopReads(hatch, cancellation ?? (static () => { })));
    }

    /// <summary>
    /// Opens the entity's layer read-only. The layer must be neither locked nor xref-dependent, and
    /// the check applies to the Hatch and to every old or new source.
    /// </summary>
    static void Layer(Entity entity, Transaction tr)
    {
        var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
        CadHatchBoundaryState349.Need(!layer.IsLocked && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Hatch and every touched source layer must be local and unlocked.");
    }

    /// <summary>
    /// Stored snapshot of another Hatch as a JsonElement. The same capture is taken while planning
    /// and again in Retained, so Exact can prove that a shared Hatch did not change.
    /// </summary>
    static JsonElement OtherState(Hatch hatch, Transaction tr, Action cancel) =>
        Wire.Element(CadHatchEditingReader.Stored(hatch, cancel, tr));

    /// <summary>
    /// Validates every operation and returns one Plan per operation in the same order, without
    /// writing anything. Any failed check throws through Need, so no plan list is returned unless
    /// every operation passes.
    /// </summary>
    static Plan[] Resolve(
        ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        // Batch-level validation and the target-space check run before the document is read. Every
        // Hatch and source must then be owned by the resolved space id.
        HatchAssociationValidation358.Batch(args.Operations);
        WriteSpace.Check(args);
        var space = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        var plans = new List<Plan>();
        // One budget spans all operations, so the total planning data for the whole batch is
        // bounded, not just each edit.
        var sourceBudget = new ModelInventoryBudget(cancel);
        // Collects every source ObjectId touched anywhere in the batch. A second Add of the same
        // id returns false and fails INVALID_OPERATION_ORDER, so two edits can never share an old
        // or new source.
        var names = new HashSet<ObjectId>();

        for (var index = 0; index < args.Operations.Length; index++)
        {
            cancel();
            var edit = (SetHatchAssociation358)args.Operations[index];
            // Single() requires exactly one target handle. Any other count throws a non-domain
            // exception, which Execute reports as NATIVE_HATCH_ASSOCIATION_FAILED.
            var id = CadStructureWriter.Find(db, edit.Handles.Single());
            var raw = tr.GetObject(id, OpenMode.ForRead);
            // The exact-type test rejects subclasses of Hatch. Ownership must match the resolved
            // space, not merely the same database.
            CadHatchBoundaryState349.Need(raw is Hatch && raw.GetType() == typeof(Hatch) &&
                raw.Database == db && raw.OwnerId == space,
                "OUT_OF_SCOPE", "Select an exact local resident Hatch in requested Model or active ordinary Paper space.");
            var hatch = (Hatch)raw;
            Layer(hatch, tr);
            // Only AnnotativeStates.True is refused, so False and NotApplicable hatches continue.
            CadHatchBoundaryState349.Need(hatch.Annotative != AnnotativeStates.True, "UNSUPPORTED_HATCH_CONTENT", "Annotative association editing requires its owning adapter.");
            // Optimistic concurrency check: the client's hatch_token must equal the freshly
            // captured token, or the edit is refused before any write.
            var before = CadHatchEditingReader.Capture(hatch, db, tr, cancel);
            CadHatchBoundaryState349.Need(before.Token == edit.HatchToken,
                "HATCH_STATE_CHANGED", "Read this Hatch's current complete hatch_token.");
            // Detach needs a currently associative Hatch with at least one stored source.
            // Otherwise the edit is rejected as NO_CHANGE rather than silently succeeding.
            if (edit.Action == "detach")
                CadHatchBoundaryState349.Need(hatch.Associative &&
                    before.Stored.SourceHandles.Length != 0, "NO_CHANGE",
                    "This Hatch has no native association to detach.");

            var oldIds = before.Stored.SourceHandles
                .Select(value => CadStructureWriter.Find(db, value)).ToHashSet();
            var replacementHandles = Handles(edit);
            var replacementIds = replacementHandles
                .Select(value => CadStructureWriter.Find(db, value)).ToArray();
            var sources = new List<Source>();
            var others = new Dictionary<ObjectId, Other>();
            var dimensions = new CadHatchSourceDimensions();
            // Visits the union of current and requested sources once each. For example, old {A,B}
            // and new {B,C} visits A, B and C: A has wasLinked only, C has willLink only, and B
            // has both.
            foreach (var boundaryId in oldIds.Concat(replacementIds).Distinct())
            {
                cancel();
                // Also rejects the Hatch naming itself as a source. The names set spans the whole
                // batch, so a source appearing in two edits fails here.
                CadHatchBoundaryState349.Need(boundaryId != id && names.Add(boundaryId),
                    "INVALID_OPERATION_ORDER",
                    "Each association batch must have disjoint touched source sets; refresh dependent tokens between shared-source edits.");
                var boundaryObject = tr.GetObject(boundaryId, OpenMode.ForRead);
                CadHatchBoundaryState349.Need(boundaryObject is Entity entity && entity.OwnerId == space &&
                    boundaryObject.Database == db, "OUT_OF_SCOPE", "Each old/new boundary must remain a local native entity in this Hatch's actual space.");
                var boundary = (Entity)boundaryObject;
                Layer(boundary, tr);
                CadHatchBoundaryState349.Need(boundary.Annotative != AnnotativeStates.True,
                    "UNSUPPORTED_HATCH_BOUNDARY", "Annotative source association needs its adapter.");
                var snapshot = CadHatchEditingReader.CaptureBoundary(boundary, tr, cancel);
                // Membership in the requested set decides whether the reverse reactor must exist
                // after the write.
                var willLink = replacementIds.Contains(boundaryId);
                // A closed native Hatch forward association makes Hatch itself a persistent reverse
                // reactor on the boundary. That is this Hatch's own intentional dependency.
                var ownReactors = 0;
                using var reactors = boundary.GetPersistentReactorIds();
                foreach (ObjectId reactorId in reactors)
                {
                    // Reactors pointing at this Hatch are only counted. Every other reactor is
                    // resolved to a live handle via Id and must be classified below, or planning
                    // fails.
                    cancel(); if (reactorId == id) { ownReactors++; continue; } var handle = Id(reactorId);
                    var reactorObject = tr.GetObject(reactorId, OpenMode.ForRead);
                    // On rebind only, a non-Hatch reactor may be accepted and recorded by
                    // dimensions.Observe. The last argument marks a source that is losing its
                    // link. On detach, every foreign reactor must be a Hatch.
                    if (edit.Action == "rebind" && reactorObject is not Hatch &&
                        dimensions.Observe(reactorObject, boundary, tr, sourceBudget, cancel,
                            oldIds.Contains(boundaryId) && !willLink))
                        continue;
                    // Any other reactor must be a plain Hatch in the same space and database.
                    // Anything else is an unclassified dependency.
                    CadHatchBoundaryState349.Need(reactorObject is Hatch reactor &&
                            reactor.GetType() == typeof(Hatch) && reactor.OwnerId == space &&
                            reactor.Database == db,
                        "UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY", "Source has an unclassified or foreign persistent dependency.");
                    var other = (Hatch)reactorObject;
                    using var otherIds = other.GetAssociatedObjectIds();
                    // The shared Hatch must also hold a forward link to this boundary, so reverse
                    // and forward links agree before anything is changed.
                    CadHatchBoundaryState349.Need(other.Associative && otherIds.Cast<ObjectId>()
                            .Contains(boundaryId), "UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY",
                        "A shared source reverse reactor has no matching native Hatch forward link.");
                    // A Hatch sharing several sources is captured and budgeted only once.
                    if (!others.ContainsKey(reactorId))
                    {
                        var otherBefore = OtherState(other, tr, cancel);
                        sourceBudget.Add(otherBefore);
                        others.Add(reactorId, new Other(reactorId, otherBefore));
                    }
                }
                // The own reverse reactor count must be 1 for a currently linked source and 0
                // otherwise. For example, a newly requested source that already carries a reactor
                // to this Hatch fails here.
                CadHatchBoundaryState349.Need(ownReactors == (oldIds.Contains(boundaryId) ? 1 : 0),
                    "UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY",
                    "This Hatch's reverse link must exactly match its current forward source membership.");
                // Before is the boundary snapshot that Retained later compares, with this Hatch's
                // own reactor excluded.
                var source = new Source(boundaryId, snapshot, oldIds.Contains(boundaryId), willLink);
                sourceBudget.Add(new { handle = Id(boundaryId), boundary = snapshot, wasLinked = oldIds.Contains(boundaryId), willLink });
                sources.Add(source);
            }
            // Stays null for detach. Retained uses that null to choose stored-loop comparison
            // instead of geometry verification.
            CadHatchAssociationGeometry362.Boundary[]? replacement = null;
            if (edit.Action == "rebind")
            {
                // Each handle was already proven to be an Entity in this space by the loop above,
                // so the cast holds. Validate then checks the groups as closed boundaries for this
                // Hatch.
                var requested = Groups(edit).Select(group => group
                    .Select(handle => (Entity)tr.GetObject(
                        CadStructureWriter.Find(db, handle), OpenMode.ForRead)).ToArray()).ToArray();
                replacement = CadHatchAssociationTopology362.Validate(
                    requested, hatch, cancel);
            }
            // Recaptures every source after topology validation. If preparation altered a source,
            // the error NATIVE_HATCH_SOURCE_CHANGED is raised, and Execute reports it as an
            // unknown outcome even though no association write has begun.
            foreach (var source in sources)
            {
                cancel();
                CadHatchBoundaryState349.Need(
                    Exact(source.Before, CadHatchEditingReader.CaptureBoundary(
                        (Entity)tr.GetObject(source.Id, OpenMode.ForRead), tr, cancel)),
                    "NATIVE_HATCH_SOURCE_CHANGED",
                    "Native topology preparation changed an actual retained source.");
            }
            // Index keeps the operation's position in the request, so the receipt can refer back
            // to it.
            var plan = new Plan(
                index, edit, id, before, sources.ToArray(), others.Values.ToArray(),
                dimensions, replacement);
            // Charges the before-state and validated geometry to the shared budget after the plan
            // is complete.
            sourceBudget.Add(new { before, geometry = replacement });
            plans.Add(plan);
        }
        return plans.ToArray();
    }

    /// <summary>
    /// Runs the full Resolve in the caller's transaction and discards the plans. The same checks
    /// run as in Execute, but no write is made.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state,
        Transaction tr, Action? cancel = null) =>
        Resolve(args, state.Document.Database, tr, cancel ?? (static () => { }));

    /// <summary>
    /// Copies a boundary snapshot with this Hatch's handle removed from metadata.reactors, cloning
    /// every other value unchanged. Comparing before and after through this copy ignores only the
    /// reverse link the edit is meant to change. The snapshot must contain metadata.reactors as an
    /// array of strings.
    /// </summary>
    static JsonElement WithoutOwnLink(JsonElement snapshot, string hatchHandle)
    {
        var top = snapshot.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        var metadata = top["metadata"].EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.Clone());
        metadata["reactors"] = Wire.Element(metadata["reactors"].EnumerateArray()
            .Where(value => value.GetString() != hatchHandle).Select(value => value.Clone()).ToArray());
        top["metadata"] = Wire.Element(metadata);
        return Wire.Element(top);
    }

    /// <summary>
    /// Proves that the written state matches the plan; any mismatch throws
    /// NATIVE_HATCH_ASSOCIATION_MISMATCH. It runs inside the write transaction before commit, and
    /// again on a fresh transaction after commit.
    /// </summary>
    static void Retained(
        Plan plan, Hatch hatch, CadHatchEditingReader.Snapshot actual, Transaction tr, Action cancel)
    {
        CadHatchBoundaryState349.Need(plan.Before.Identity == actual.Identity,
            "NATIVE_HATCH_ASSOCIATION_MISMATCH", "Native association editing changed Hatch identity/owner.");
        // Every preserved Hatch property must be unchanged except loops and associative, which the
        // edit is allowed to change.
        foreach (var known in plan.Before.Stored.Preserved.EnumerateObject())
        {
            cancel();
            if (known.Name is not ("loops" or "associative"))
                CadHatchBoundaryState349.Need(Exact(known.Value,
                        actual.Stored.Preserved.GetProperty(known.Name)),
                    "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                    "Association editing changed retained Hatch plane/root/owned metadata.");
        }
        CadHatchBoundaryState349.Need(
            Exact(plan.Before.Stored.Pattern, actual.Stored.Pattern) &&
            Exact(plan.Before.Stored.Definitions, actual.Stored.Definitions),
            "NATIVE_HATCH_ASSOCIATION_MISMATCH", "Association editing changed the retained pattern/island settings or definitions.");
        // SequenceEqual is order-sensitive. The wanted handles are sorted ordinally, so the stored
        // source list must come back in that same order.
        var wanted = Handles(plan.Edit).OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        // After rebind the Hatch must be Associative, and after detach it must not be.
        CadHatchBoundaryState349.Need(
            hatch.Associative == (plan.Edit.Action == "rebind") &&
            actual.Stored.SourceHandles.SequenceEqual(wanted),
            "NATIVE_HATCH_ASSOCIATION_MISMATCH", "Native forward association IDs differ from the explicit action/source set.");
        // Rebind checks the hatch against the validated boundaries. Detach instead requires every
        // stored loop field except associated_handles to match its before value, with the same
        // loop count.
        if (plan.Geometry is not null)
        {
            CadHatchAssociationGeometry362.Verify(hatch, plan.Geometry, cancel);
        }
        else
        {
            var requestedLoops = plan.Before.Stored.Preserved.GetProperty("loops");
            var actualLoops = actual.Stored.Preserved.GetProperty("loops");
            CadHatchBoundaryState349.Need(
                requestedLoops.GetArrayLength() == actualLoops.GetArrayLength(),
                "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                "Detach changed retained native loop count.");
            for (var slot = 0; slot < requestedLoops.GetArrayLength(); slot++)
            {
                foreach (var known in requestedLoops[slot].EnumerateObject())
                {
                    cancel();
                    if (known.Name == "associated_handles") continue;
                    CadHatchBoundaryState349.Need(Exact(
                            known.Value,
                            actualLoops[slot].GetProperty(known.Name)),
                        "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                        "Detach changed stored native loop geometry/topology.");
                }
            }
        }
        // Each touched source must be unchanged apart from this Hatch's reactor, and must carry
        // exactly one reactor to it if WillLink is set, or none otherwise.
        foreach (var source in plan.Sources)
        {
            cancel();
            var after = (Entity)tr.GetObject(source.Id, OpenMode.ForRead);
            var current = CadHatchEditingReader.CaptureBoundary(after, tr, cancel);
            CadHatchBoundaryState349.Need(Exact(
                    WithoutOwnLink(source.Before, Id(plan.Id)),
                    WithoutOwnLink(current, Id(plan.Id))),
                "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                "Association editing changed source geometry/owner/root/owned data or another dependency.");
            using var reactors = after.GetPersistentReactorIds();
            CadHatchBoundaryState349.Need(
                reactors.Cast<ObjectId>().Count(value => value == plan.Id) ==
                (source.WillLink ? 1 : 0),
                "NATIVE_HATCH_ASSOCIATION_MISMATCH", "Native reverse reactor does not exactly match the requested source membership.");
        }
        // Every other Hatch sharing a source must serialize exactly as it did during planning.
        foreach (var other in plan.Others)
        {
            cancel();
            var actualOther = (Hatch)tr.GetObject(other.Id, OpenMode.ForRead);
            CadHatchBoundaryState349.Need(Exact(other.Before, OtherState(actualOther, tr, cancel)),
                "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                "Changing this association changed another shared Hatch's stored geometry, pattern, IDs or readable metadata.");
        }
        // Rechecks the non-Hatch dependencies that dimensions.Observe accepted during planning.
        plan.Dimensions.Verify(tr, cancel);
    }

    /// <summary>
    /// Builds the receipt; states must be index-aligned with plans. Execute calls it once with the
    /// before-states for an early size check, and again with the final states for the committed
    /// result.
    /// </summary>
    static Result Outcome(
        ModifyArguments args, Plan[] plans,
        CadHatchEditingReader.Snapshot[] states, WriteJob job,
        ReadContext context)
    {
        EntityRef Ref(string handle) => new EntityRef(args.BridgeId, args.DocumentId, handle);

        // For each plan, the loop count comes from the given state. Source entries follow the
        // geometry slots, with slot 0 as outer and the rest as holes. The runtime type keeps only
        // its last dotted segment, for example "A.B.Circle" becomes "Circle". Single holds because
        // each source id occurs once per plan.
        var changes = plans.Select((plan, index) => new HatchAssociationChange358(
            plan.Index, Ref(Id(plan.Id)), plan.Edit.Action,
            states[index].Token, plan.Edit.Action == "rebind",
            plan.Before.Stored.SourceHandles.Select(handle => Ref(handle)).ToArray(),
            Handles(plan.Edit).Select(handle => Ref(handle)).ToArray(),
            states[index].Stored.Preserved.GetProperty("loops").GetArrayLength(),
            "actual_retained_Hatch_bidirectional_native_source_links; sources_not_transformed_or_erased",
            plan.Geometry?.SelectMany((boundary, slot) => boundary.SourceHandles.Select(
                handle => new HatchAssociationSource362(
                    Ref(handle),
                    plan.Sources.Single(source => Id(source.Id) == handle).Before
                        .GetProperty("runtime_type").GetString()!.Split('.')[^1],
                    slot == 0 ? "outer" : "hole"))).ToArray() ??
                Array.Empty<HatchAssociationSource362>(),
            plan.Edit.BoundaryGroups != null
                ? plan.Geometry?.Select((boundary, slot) =>
                    new HatchAssociationLoopChange390(
                        slot, slot == 0 ? "outer" : "hole",
                        boundary.SourceHandles.Select(handle => Ref(handle)).ToArray(),
                        boundary.Kind)).ToArray()
                : null)).ToArray();
        // Affected refs are every plan's sources plus its Hatch, deduplicated. The created, erased
        // and copy lists are empty because nothing is created, erased or copied.
        var output = new HatchAssociationOutput358(
            args.OperationId, "committed", false,
            plans.SelectMany(plan => plan.Sources.Select(source => Id(source.Id))
                .Append(Id(plan.Id))).Distinct().Select(
                    handle => Ref(handle)).ToArray(),
            Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), Array.Empty<CopyMapping>(),
            "not_guaranteed", changes);
        return Result.Ok(job.OriginalRequestId, output, context,
            new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", Warning });
    }

    /// <summary>
    /// Serializes the complete result and compares its actual UTF-8 length with the fixed limit.
    /// Running it before writes lets an oversized receipt be refused while the outcome is still
    /// not_started.
    /// </summary>
    static void Bytes(Result result, Action cancel)
    {
        cancel();
        CadHatchBoundaryState349.Need(
            JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 241664,
            "RESPONSE_LIMIT_EXCEEDED", "Complete association receipt exceeds actual bytes; reduce the requested independent group before writing.");
    }

    /// <summary>
    /// Reuses loops whose slot already holds exactly the requested source set, and rebuilds the
    /// rest. For example, with 3 old loops, 2 groups, and only slot 0 matching: slots 2 and 1 are
    /// removed, slot 0 is kept, and group 1 is appended.
    /// </summary>
    static void ReplaceLoops(
        Hatch hatch, string[][] wanted, Database db, Action cancel)
    {
        var requested = wanted.Select(group => group
            .Select(handle => CadStructureWriter.Find(db, handle)).ToArray()).ToArray();
        var oldCount = hatch.NumberOfLoops;
        var exact = new bool[requested.Length];
        var loopTypes = new HatchLoopTypes[requested.Length];
        for (var slot = 0; slot < requested.Length; slot++)
        {
            cancel();
            loopTypes[slot] = slot == 0
                ? HatchLoopTypes.External : HatchLoopTypes.Default;
            // A non-associative hatch or a slot beyond the old count has nothing to reuse, so only
            // its default type is set.
            if (!hatch.Associative || slot >= oldCount) continue;
            var current = hatch.LoopTypeAt(slot);
            // An existing loop is reused only if its External flag matches its position, meaning
            // External at slot 0 only.
            if (((current & HatchLoopTypes.External) != 0) != (slot == 0)) continue;
            // Carries the existing Outermost bit into the planned type for this slot.
            loopTypes[slot] |= current & HatchLoopTypes.Outermost;
            using var oldIds = hatch.GetAssociatedObjectIdsAt(slot);
            // An exact match needs the same count and set equality, so order within a group does
            // not matter.
            exact[slot] = oldIds.Count == requested[slot].Length &&
                oldIds.Cast<ObjectId>().ToHashSet().SetEquals(requested[slot]);
        }
        // Removes loops from the highest index down, so earlier indexes do not shift while later
        // loops are removed.
        for (var slot = oldCount - 1; slot >= 0; slot--)
        {
            cancel();
            if (slot >= exact.Length || !exact[slot]) hatch.RemoveLoopAt(slot);
        }
        // Associative is switched on before loops are added with source ids, so a detached hatch
        // becomes linked during this rewrite.
        if (!hatch.Associative) hatch.Associative = true;
        for (var slot = 0; slot < requested.Length; slot++)
        {
            cancel();
            if (exact[slot]) continue;
            using var ids = new ObjectIdCollection(requested[slot]);
            // Kept loops occupy lower slots, so a missing slot is either the next index and
            // appended, or inserted in front of a later kept loop.
            if (slot == hatch.NumberOfLoops)
                hatch.AppendLoop(loopTypes[slot], ids);
            else
                hatch.InsertLoopAt(slot, loopTypes[slot], ids);
        }
    }

    /// <summary>
    /// Runs the whole write in one transaction. Phase and nativeWriteStarted track progress, so a
    /// failure can be reported as not_started or unknown. A result recorded by the job wins over
    /// any later error.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state,
        WriteJob job, ReadContext context, JsonLog log)
    {
        var doc = state.Document;
        Transaction? tr = null;
        Plan[]? plans = null;
        // Once set, any failure is reported as WRITE_OUTCOME_UNKNOWN, because loops or reactors
        // may already have changed.
        var nativeWriteStarted = false;
        var phase = "preparation";
        Exception? error = null;
        try
        {
            var db = doc.Database;
            tr = db.TransactionManager.StartTransaction();
            plans = Resolve(args, db, tr, job.CheckCancellation);
            // Size-checks a receipt built from the before-states, so an oversized response is
            // refused before any native write.
            Bytes(Outcome(args, plans, plans.Select(plan => plan.Before).ToArray(), job, context),
                job.CheckCancellation);
            var finalStates = new List<CadHatchEditingReader.Snapshot>();
            foreach (var plan in plans)
            {
                job.CheckCancellation();
                // Opens the Hatch for write and recaptures its token, which catches changes made
                // between planning and writing.
                var hatch = (Hatch)tr.GetObject(plan.Id, OpenMode.ForWrite);
                CadHatchBoundaryState349.Need(
                    CadHatchEditingReader.Capture(hatch, db, tr, job.CheckCancellation).Token == plan.Before.Token,
                    "HATCH_STATE_CHANGED", "Hatch/source state changed immediately before native association writes.");
                // Opens every source for write while still in preparation. A failure here is not
                // yet counted as a native write.
                foreach (var source in plan.Sources)
                {
                    job.CheckCancellation();
                    tr.GetObject(source.Id, OpenMode.ForWrite);
                }
                phase = "native_loop_update"; nativeWriteStarted = true;
                job.CheckCancellation();
                if (plan.Edit.Action == "rebind")
                    ReplaceLoops(hatch, Groups(plan.Edit), db, job.CheckCancellation);
                else
                {
                    // Detach drops all forward IDs and the associative flag while keeping the
                    // stored loops. Retained later proves the loops are unchanged.
                    hatch.RemoveAssociatedObjectIds();
                    hatch.Associative = false;
                }
                phase = "native_reverse_link_update";
                // Adds or removes only this Hatch's reverse reactor on each source according to
                // WillLink, so other reactors are left as they are.
                foreach (var source in plan.Sources)
                {
                    job.CheckCancellation();
                    var entity = (Entity)tr.GetObject(source.Id, OpenMode.ForWrite);
                    using var reactors = entity.GetPersistentReactorIds();
                    var existing = reactors.Cast<ObjectId>().Count(value => value == plan.Id);
                    // More than one reactor to this Hatch would make the add or remove ambiguous,
                    // so it fails instead.
                    CadHatchBoundaryState349.Need(existing <= 1,
                        "NATIVE_HATCH_ASSOCIATION_MISMATCH",
                        "Native association supplied duplicate reverse links.");
                    if (source.WillLink && existing == 0) entity.AddPersistentReactor(plan.Id);
                    else if (!source.WillLink && existing == 1)
                        entity.RemovePersistentReactor(plan.Id);
                }
                phase = "native_evaluation";
                job.CheckCancellation();
                // Only rebind re-evaluates the fill from its new boundaries. Both actions mark
                // graphics as modified.
                if (plan.Edit.Action == "rebind") hatch.EvaluateHatch(true);
                hatch.RecordGraphicsModified(true);
                job.CheckCancellation();
                // Recaptures and verifies inside the transaction, so a mismatch aborts the plan
                // before commit.
                var after = CadHatchEditingReader.Capture(hatch, db, tr, job.CheckCancellation);
                Retained(plan, hatch, after, tr, job.CheckCancellation);
                finalStates.Add(after);
            }
            var committed = Outcome(args, plans, finalStates.ToArray(), job, context);
            Bytes(committed, job.CheckCancellation);
            // RecordCommit stores the result on the job after Commit. From then on,
            // CommittedResult is non-null and Execute returns success even if disposal or
            // verification fails.
            phase = "native_commit"; job.BeginCommit(); tr.Commit(); job.RecordCommit(committed);
        }
        catch (Exception ex) { error = ex; }
        Exception? cleanupError = null;
        // Disposal runs on every path. Its failure is kept and not thrown.
        try { tr?.Dispose(); } catch (Exception cleanup) { cleanupError = cleanup; }
        var recorded = job.CommittedResult;
        if (recorded != null)
        {
            // A cleanup failure after commit only adds a warning, and fresh verification is
            // skipped.
            if (cleanupError != null)
                recorded = recorded with { warnings = recorded.warnings.Append(
                    $"POST_COMMIT_CLEANUP_FAILED: Association commit is recorded; inspect current native state before another mutation.").ToArray() };
            else
            {
                try
                {
                    // Fresh read-only transaction for post-commit verification. The plans are
                    // non-null because a commit can only follow a successful Resolve.
                    using var check = doc.Database.TransactionManager.StartTransaction();
                    foreach (var plan in plans!)
                    {
                        job.CheckCancellation();
                        var hatch = (Hatch)check.GetObject(plan.Id, OpenMode.ForRead);
                        Retained(plan, hatch, CadHatchEditingReader.Capture(
                            hatch, doc.Database, check, job.CheckCancellation),
                            check, job.CheckCancellation);
                    }
                }
                catch (Exception verificationError)
                {
                    // A verification failure after commit becomes a warning naming only the
                    // exception type. The committed result is still returned.
                    recorded = recorded with { warnings = recorded.warnings.Append(
                        $"POST_COMMIT_VERIFICATION_UNAVAILABLE: Native association commit is recorded, but fresh retained-state verification failed ({verificationError.GetType().Name}). Inspect current Hatch and sources; do not repeat the committed operation.")
                        .ToArray() };
                }
            }
            // Records the result again, so the stored receipt carries any warnings added above.
            job.RecordCommit(recorded);
            return recorded;
        }
        var domain = error as DomainException;
        // Domain errors keep their code, cancellation becomes CANCELLED, and anything else becomes
        // NATIVE_HATCH_ASSOCIATION_FAILED.
        var code = domain?.Error.code ?? (error is OperationCanceledException ? "CANCELLED" :
            "NATIVE_HATCH_ASSOCIATION_FAILED");
        // For example, HATCH_STATE_CHANGED thrown before any write keeps its own code with
        // not_started. The same code thrown by Retained after writes becomes
        // WRITE_OUTCOME_UNKNOWN.
        var outcomeUnknown = nativeWriteStarted || cleanupError != null || code == "NATIVE_HATCH_SOURCE_CHANGED";
        return job.Error(outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code,
            outcomeUnknown ? "Native association writing started or cleanup failed; outcome is unverified. Preserve the exact request and inspect current Hatch/sources; do not submit another operation_id." :
            error?.Message ?? "Association operation did not complete.",
            outcomeUnknown ? "unknown" : "not_started", context,
            new { code, phase, message = error?.Message,
                details = (error as DomainException)?.Error.details,
                cleanupError = cleanupError?.GetType().Name }) with
        { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
    }

    /// <summary>
    /// Before is the boundary snapshot. WasLinked and WillLink record current and requested
    /// membership of this Hatch's links.
    /// </summary>
    sealed record Source(ObjectId Id, JsonElement Before, bool WasLinked, bool WillLink);
    /// <summary>
    /// A shared Hatch and its stored snapshot, taken once per Hatch during planning.
    /// </summary>
    sealed record Other(ObjectId Id, JsonElement Before);
    /// <summary>
    /// Everything Execute needs per operation. Geometry is null for detach, and Dimensions holds
    /// the non-Hatch dependencies accepted for recheck.
    /// </summary>
    sealed record Plan(
        int Index, SetHatchAssociation358 Edit, ObjectId Id,
        CadHatchEditingReader.Snapshot Before, Source[] Sources, Other[] Others,
        CadHatchSourceDimensions Dimensions,
        CadHatchAssociationGeometry362.Boundary[]? Geometry);
}
