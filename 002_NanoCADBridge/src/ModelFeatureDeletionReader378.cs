/*
 * Builds one deletion read per requested feature id for a single part, capturing each target's
 * observed scope inside the caller's transaction. Targets are captured one at a time. A domain
 * failure on one target becomes an unavailable read instead of stopping the loop. Every read is
 * added to a shared inventory budget and returned in request order.
 */
using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

static class ModelFeatureDeletionReader378
{
    /// <summary>
    /// The same scope text is attached to both successful and failed reads, so callers see it
    /// either way.
    /// </summary>
    const string EffectScope = "Current ordinary terminal Fillet/Chamfer/Shell/Mirror or sole-consumer extrusion/revolution; a selected unsuppressed terminal Mirror may be NeedUpdate while retained history remains healthy. Required deletion is one selected feature, optional retirement only explicitly accepted exclusive feature-hosted drivers and exactly typed selected storage. Mirror keeps its original source features and datums. Profile-consuming deletion explicitly releases its exact forward/backward profile links while retaining the profile, sketch, source objects and observed controls. No other forming cascade or keep-used cleanup guarantee is inferred.";
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static ModelFeatureDeletionRead378[] Read(Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var reads = new System.Collections.Generic.List<ModelFeatureDeletionRead378>();
        var budget = new ModelInventoryBudget(cancel);
        // Single throws unless exactly one part handle is supplied, and this happens before any
        // target is captured.
        string partHandle = args.Handles.Single();
        var part = new EntityRef(args.BridgeId, args.DocumentId, partHandle);
        // This context carries only the ids and expected revision into Capture; it has an empty
        // edit list.
        var context = new ModifyArguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, "", "Millimeters",
                                    Array.Empty<EditSpec>());
        foreach (string target in args.ModelFeatureDeletionIds)
        {
            // Cancellation is checked again before each target, so a long id list can stop between
            // captures.
            cancel();
            ModelFeatureDeletionRead378 read;
            try
            {
                var observed = ModelFeatureDeletionState378.Capture(partHandle, target, context, state, tx, cancel);
                // The slice passes every part feature except the last one; for features A, B, C it
                // passes A and B.
                read = new ModelFeatureDeletionRead378(part, observed.Part.Body.ID.ToString(), observed.Feature.ToString(), observed.Kind, true, observed.Token, null,
                    observed.RemainingLast.ToString(), new[] { observed.Feature.ToString() }, observed.Drivers,
                    observed.Part.Features[..^1], observed.Dependencies,
                    observed.Storage.proved, observed.Storage.reason, EffectScope,
                    "Actual history/driver/storage scope observed at native commit. Native auxiliary cleanup can be deferred; refresh current history before another dependent edit. Undo and rollback are not guaranteed.",
                    observed.RetainedProfile is null ? null : ModelFeatureProfileRetention384.Describe(observed.RetainedProfile, "explicit_profile_and_sketch_retention_after_selected_consumer_release"));
            }
            catch (DomainException ex)
            {
                // A failed read has its flag set to false and text in the form "code: message",
                // with empty arrays in place of observed history.
                read = new ModelFeatureDeletionRead378(part, null, target, null, false, null, ex.Error.code + ": " + ex.Message,
                    null, Array.Empty<string>(),
                    Array.Empty<string>(), Array.Empty<string>(), null, false, "not_observed_after_unavailable_scope",
                    EffectScope, "Actual history/driver/storage scope observed at native commit. Native auxiliary cleanup can be deferred; refresh current history before another dependent edit. Undo and rollback are not guaranteed.",
                    null);
            }
            // This runs after both the success and failure branches, so failed reads also count
            // against the budget.
            budget.Add(read);
            reads.Add(read);
        }
        return reads.ToArray();
    }
}
