/*
 * Changes which closed regions of an existing native extrusion's sketch profile feed that
 * extrusion, optionally projecting extra Circle sources into the sketch first. It also reads
 * region metadata for consumed extrusion profiles. Resolve checks the single edit against the live
 * document and packs a before-snapshot plus the locally computed desired regions into a Binding.
 * Execute re-captures state in a fresh transaction to prove nothing drifted and checks a dry-run
 * receipt against the response size limit. It then starts an undo point, projects, clears and
 * reselects regions, rebuilds the part and verifies twice. Once the undo point has started, any
 * failure is reported as an unknown outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class ModelProfileRegionsWriter350
{
    static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
        => ModelProfileRegionsState350.Need(ok, code, message);

    /// <summary>
    /// Routing only asks whether any operation is a region spec; Resolve then demands exactly one
    /// operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args)
        => args.Operations.Any(edit => edit is ModelProfileRegionsSpec350);

    /// <summary>
    /// Edit is the validated request and Before the state captured before any write. Additions are
    /// the Circle sources to project, and Desired is the region set computed without touching the
    /// native profile. Execute compares each later capture against Before and Desired.
    /// </summary>
    sealed record Binding(
        ModelProfileRegionsSpec350 Edit,
        ModelProfileRegionsState350.Snapshot Before,
        DrawingProfileWriter.Source[] Additions,
        ModelCircleRegion350[] Desired);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelProfileRegionsSpec350, "INVALID_OPERATION_ORDER", "Supply one retained native profile region edit.");
        Need(args.Units == "Millimeters" && args.TargetSpace == "model" && state.Document.Database.Insunits == UnitsValue.Millimeters, "OUT_OF_SCOPE", "Use Millimeters in Model Space.");
        // Only checks, by case-insensitive name, that the MultiCAD assemblies are already in the
        // AppDomain; nothing is loaded here.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(static value => value.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var edit = (ModelProfileRegionsSpec350)args.Operations[0];
        var document = ModelFeatureReorderState345.Scope(state, tx);
        // Single() throws when Handles does not hold exactly one entry; Execute's catch then
        // reports MODEL_PROFILE_REGIONS_FAILED rather than a domain code.
        var part = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single());
        var entity = tx.GetObject(part, OpenMode.ForRead);
        // The exact type comparison rejects subclasses of Solid3d, and the owner test keeps nested
        // or block-owned solids out.
        Need(entity.GetType() == typeof(Solid3d) && entity.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE", "Select an existing top-level native part representation.");
        // Builds the MultiCAD id from the same database handle inside the scoped document, so both
        // APIs refer to one object.
        var partId = McObjectId.FromHandle(part.Handle.Value, document.ID);
        var body = partId.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == partId && ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == part, "OBJECT_IDENTITY_MISMATCH", "Select the unique current native body representation.");
        // Optimistic concurrency: the client's last_item_id must match the body's current last
        // part item, compared case-insensitively.
        Need(body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Refresh this body's native last_item_id.");
        var exactDownstream = ModelInventoryBudget.History(body, cancel);
        var featureId = exactDownstream.SingleOrDefault(value => value.ToString().Equals(edit.FeatureId, StringComparison.OrdinalIgnoreCase));
        var feature = featureId.IsNull ? null : featureId.GetObjectOfType<ExtrudeFeature>();
        Need(feature is not null && feature.ID == featureId && feature.Status.ToString() == "Ok" && !feature.IsSuppressed && !feature.IsBeyondEndOfPart, "OUT_OF_SCOPE", "Select a healthy current native extrusion.");
        var before = ModelProfileRegionsState350.Capture(body, feature, edit, args, state, tx, cancel, true);
        DrawingViewSketchWriteScope282.RequireSupported(before.Selected.Sketch);
        // A second concurrency check: both the sketch id and the region token captured in Before
        // must still equal what the client last read.
        Need(before.Selected.Sketch.ID.ToString().Equals(edit.ExpectedSketchId, StringComparison.OrdinalIgnoreCase) && before.Selected.Token == edit.ExpectedRegionToken, "PRECONDITION_FAILED", "The exact region/profile/parent/source/constraint state changed; refresh profile_region_ids.");
        var additions = new List<DrawingProfileWriter.Source>();
        var circles = ModelProfileRegionsReader350.SourceKeys(before.Selected.Loops).ToList();
        foreach (var handle in edit.AddSourceHandles)
        {
            cancel();
            // Each added source is resolved against the selected sketch plane, and cancellation is
            // checked before each one.
            var source = DrawingProfileWriter.SourceOf(CadStructureWriter.Find(state.Document.Database, handle), state, tx, false, before.Selected.Plane);
            Need(source.Curve.Kind == "circle" && circles.All(loop => !loop.source_object_id.Equals(source.Native.ToString(), StringComparison.OrdinalIgnoreCase)), "OUT_OF_SCOPE", "Add distinct exact ordinary Circle sources not already in this sketch.");
            // The native object id fills both id fields, so later region selection treats the new
            // circle like an existing loop source.
            circles.Add(new(source.Native.ToString(), source.Curve.Center, source.Curve.Radius, source.Native.ToString()));
            additions.Add(source);
        }
        // Region points arrive in world coordinates and are mapped into the sketch plane's local
        // frame for the region computation; Execute later uses the world points directly.
        var coordinates = edit.RegionPoints.Select(point => { cancel(); return DrawingWorkplane.Local(before.Selected.Plane, point); }).ToArray();
        // Desired is computed from the circles and points before any native change, so Verify has
        // an independent expectation to compare the rebuilt profile against.
        var desired = ModelCircleRegions350.Select(circles.ToArray(), coordinates, cancel);
        // NO_CHANGE is raised only when nothing is added and the desired regions equal the current
        // selection. Any addition alone counts as a change.
        Need(additions.Count > 0 || !ModelProfileRegionsState350.Equal(Wire.Element(desired), Wire.Element(ModelProfileRegionsReader350.SourceKeys(before.Selected.Regions, before.Selected.Loops)), cancel), "NO_CHANGE", "The same regions are already selected; no native toggle is needed.");
        return new(edit, before, additions.ToArray(), desired);
    }

    /// <summary>
    /// A null cancel becomes a no-op delegate, so Preflight runs every Resolve check without
    /// cancellation support.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => Resolve(args, state, tx, cancel ?? delegate { });

    /// <summary>
    /// Validates the body once, then resolves each profile id inside the body's owner document. The
    /// profile must be consumed by an extrusion hosted on this body. Results keep input order, and
    /// an empty profileIds yields an empty array once the body checks pass.
    /// </summary>
    internal static ModelProfileRegionsRead350[] Read(string bodyHandle, string[] profileIds, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var document = ModelFeatureReorderState345.Scope(state, tx);
        var part = CadStructureWriter.Find(state.Document.Database, bodyHandle);
        Need(tx.GetObject(part, OpenMode.ForRead).GetType() == typeof(Solid3d) && tx.GetObject(part, OpenMode.ForRead).OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE", "Region metadata requires an exact current top-level native part.");
        var partId = McObjectId.FromHandle(part.Handle.Value, document.ID);
        var body = partId.GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID == partId && ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == part, "OBJECT_IDENTITY_MISMATCH", "The native part representation changed.");
        var ownerDocument = ModelProfileDiscovery348.OwnerDocument(body, state);
        var results = new List<ModelProfileRegionsRead350>();
        foreach (var profileId in profileIds)
        {
            cancel();
            var profile = ModelProfileDiscovery348.Resolve(profileId, ownerDocument, cancel);
            var feature = profile.Dependent3dFeatureID.GetObjectOfType<ExtrudeFeature>();
            Need(feature is not null && feature.ProfileID == profile.ID && feature.HostSolidID == body.ID, "OUT_OF_SCOPE", "Region metadata requires this actual consumed extrusion profile.");
            var snapshot = ModelProfileRegionsReader350.Capture(body, profile, state, tx, cancel);
            results.Add(ModelProfileRegionsReader350.Describe(snapshot, feature));
        }
        return [.. results];
    }

    /// <summary>
    /// Each call opens its own transaction, disposed on return, and rescopes to the drawing
    /// document recorded in Before. The feature is re-fetched by id because the retained object may
    /// no longer resolve after native edits.
    /// </summary>
    static ModelProfileRegionsState350.Snapshot Current(Binding binding, ModifyArguments args, DocumentState state, Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        ModelFeatureReorderState345.Scope(state, tx, binding.Before.DrawingDocument);
        var feature = binding.Before.Feature.ID.GetObjectOfType<ExtrudeFeature>();
        Need(feature is not null, "MODEL_STATE_UNAVAILABLE", "The retained native extrusion disappeared.");
        return ModelProfileRegionsState350.Capture(binding.Before.Body, feature, binding.Edit, args, state, tx, cancel, true);
    }

    /// <summary>
    /// With projected true it builds a dry-run receipt from pre-write state: Desired replaces the
    /// read-back regions, representationChanged is forced true and each addition gets a fixed GUID
    /// text. With false, everything is read from the verified snapshot.
    /// </summary>
    static Result Outcome(Binding binding, ModifyArguments args, WriteJob job, ReadContext context, ModelProfileRegionsState350.Snapshot after, McObjectId[] projections, bool projected)
    {
        var edit = new EntityRef(args.BridgeId, args.DocumentId, binding.Edit.Handles.Single());
        var current = new EntityRef(args.BridgeId, args.DocumentId, projected ? "FFFFFFFFFFFFFFFF" : Validation.NormalizeHandle(after.Representation.Handle.ToString()));
        // A changed handle means the rebuild replaced the Solid3d representation; the old ref is
        // then reported as deleted and the new one as created.
        var representationChanged = projected || edit.handle != current.handle;
        var addedId = projected
            ? binding.Additions.Select(_ => "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}").ToArray()
            : projections.Select(id => id.ToString()).ToArray();
        var resultRegions = projected ? binding.Desired : ModelProfileRegionsReader350.SourceKeys(after.Selected.Regions, after.Selected.Loops);
        // The downstream list is reported as a count from Before and a SHA-256 hex digest of the
        // serialized after-list with Wire.Json options, so clients can compare it without the full
        // list.
        var change = new ModelProfileRegionsChange350(0, edit, current, after.Body.ID.ToString(), after.Feature.ID.ToString(), after.Selected.Profile.ID.ToString(), after.Selected.Sketch.ID.ToString(), after.Selected.Token, after.OwnerDocument, binding.Before.Views.LastHistoryItem.ToString(), representationChanged, resultRegions.Length, resultRegions.Sum(region => region.hole_element_ids.Length), binding.Additions.Select(addition => new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(addition.Id.Handle.ToString()))).ToArray(), addedId, binding.Before.Downstream.Length, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(after.Downstream, Wire.Json))), after.Selected.Constraints);
        var output = new ModelProfileRegionsOutput350(args.OperationId, "committed", false, [current], representationChanged ? [edit] : [], representationChanged ? [current] : [], [], "not_guaranteed", [change]);
        // Before warnings come first, then after warnings and the fixed notices; Distinct with
        // ordinal comparison drops exact duplicates.
        var warnings = binding.Before.Warnings.Concat(after.Warnings).Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.").Append("NATIVE_PROFILE_REGIONS_CHANGED: Original Circle sources and existing sketch elements remain retained. Refresh exact profile_region_ids, body/history/variables and inspect the rebuilt engineering result and linked drawings through MCP.").Concat(projected ? ["NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually."] : []).Distinct(StringComparer.Ordinal).ToArray();
        return Result.Ok(job.OriginalRequestId, output, context, warnings);
    }

    static void Budget(Result result, Action cancel)
    {
        cancel();
        // The whole serialized Result must be at most 245760 bytes; otherwise it fails with
        // RESPONSE_LIMIT_EXCEEDED.
        Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760, "RESPONSE_LIMIT_EXCEEDED", "The complete region-edit receipt exceeds actual transport bytes; no CAD count ceiling is imposed.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // These locals live outside the try so the catch can report how far the write got and
        // which ids were produced.
        Binding? binding = null;
        McUndoPoint? tracker = null;
        var committed = false;
        var stage = "preparation";
        // Each checkpoint updates stage before logging, so the error payload names the last step
        // reached.
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "model_profile_regions350_checkpoint", 0, next, job.OperationId); }
        // Interlocked.Exchange hands the tracker out once, so the success path and the catch
        // cannot stop or dispose it twice. Dispose runs even if Stop throws.
        void Close() { var value = Interlocked.Exchange(ref tracker, null); if (value is null) return; try { value.Stop(); } finally { value.Dispose(); } }
        var additions = new List<McObjectId>();
        var generated = new List<McObjectId>();
        try
        {
            // Resolve's transaction is disposed here, before Current opens its own for the drift
            // comparison.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) binding = Resolve(args, state, tx, job.CheckCancellation);
            var current = Current(binding, args, state, job.CheckCancellation);
            // Every part of the before-snapshot must match a fresh capture: representation,
            // contents, construction, inventory, token, parameters, sources, other profiles,
            // documents, feature order, downstream lists, owners and raw JSON of metadata and
            // display.
            Need(binding.Before.Representation == current.Representation && binding.Before.Contents.ToHashSet().SetEquals(current.Contents) && binding.Before.Construction.ToHashSet().SetEquals(current.Construction) && binding.Before.Inventory.SetEquals(current.Inventory) && binding.Before.Selected.Token == current.Selected.Token && ModelProfileRegionsState350.Equal(binding.Before.Parameters, current.Parameters, job.CheckCancellation) && ModelProfileRegionsState350.Equal(binding.Before.Sources, current.Sources, job.CheckCancellation) && ModelProfileRegionsState350.Equal(binding.Before.OtherProfiles, current.OtherProfiles, job.CheckCancellation) && binding.Before.DrawingDocument == current.DrawingDocument && binding.Before.OwnerDocument == current.OwnerDocument && binding.Before.FeatureOrder.SequenceEqual(current.FeatureOrder, StringComparer.OrdinalIgnoreCase) && binding.Before.DirectDownstream.SequenceEqual(current.DirectDownstream, StringComparer.OrdinalIgnoreCase) && binding.Before.Downstream.SequenceEqual(current.Downstream, StringComparer.OrdinalIgnoreCase) && binding.Before.Owners.SequenceEqual(current.Owners, StringComparer.OrdinalIgnoreCase) && binding.Before.BodyMetadata.GetRawText() == current.BodyMetadata.GetRawText() && binding.Before.Display.GetRawText() == current.Display.GetRawText(), "PRECONDITION_FAILED", "Native profile, retained source, owner, driver or downstream state changed before the write.");
            // Done before any native change, so an oversize receipt, with the view warnings
            // reserved, fails cleanly as not_started.
            Budget(ModelViewFollowers.ReserveWarnings(Outcome(binding, args, job, context, current, [], true), [binding.Before.Views]), job.CheckCancellation);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Before.Body, binding.Before.Views, job.CheckCancellation);
            // From the moment the undo point starts, committed is true and any failure is reported
            // as WRITE_OUTCOME_UNKNOWN.
            tracker = new McUndoPoint(false);
            tracker.Start();
            committed = true;
            var sketch = binding.Before.Selected.Sketch;
            var profile = binding.Before.Selected.Profile;
            var document = binding.Before.Body.DbEntity.Document;
            sketch.TryModify(2u);
            foreach (var native in binding.Additions)
            {
                job.CheckCancellation();
                Trace("add_native_source_projection");
                var line = sketch.ProjectObject(native.Native, true);
                if (line is not null && !line.ID.IsNull) generated.Add(line.ID);
                Need(line is not null && line.SrcObjectID == native.Native && line.HostSketchID == sketch.ID, "MODEL_UPDATE_FAILED", "Native sketch did not return the exact new source projection.");
                var projectionId = line.ID;
                var projectionDocument = line.DbEntity.Document;
                // The projection must be new: not in the sketch's prior construction or contents,
                // not already added, and, when it has a document, in the body's document.
                Need(!projectionId.IsNull && !binding.Before.Construction.Contains(projectionId) && !binding.Before.Contents.Contains(projectionId) && !additions.Contains(projectionId) && (projectionDocument is null || projectionDocument.ID == document.ID), "PROFILE_OWNERSHIP_MISMATCH", "Returned projection is not a fresh native object in this verified sketch owner scope; no re-registration, owner reset or disposal is attempted.");
                McObjectManager.Add2Document(line.DbEntity, document);
                line.DbEntity.Update();
                additions.Add(projectionId);
            }
            McObjectManager.UpdateAll();
            profile.TryModify(2u);
            Trace("clear_selected_native_regions");
            // Clearing first makes the resulting selection depend only on RegionPoints, applied in
            // order, and not on what was selected before.
            Need(profile.Clear() && profile.IsEmpty, "MODEL_UPDATE_FAILED", "Native profile did not clear its selected region set.");
            var normal = DrawingWorkplane.Normal(binding.Before.Selected.Plane);
            foreach (var point in binding.Edit.RegionPoints)
            {
                job.CheckCancellation();
                Trace("select_native_region_by_line");
                // Each region is picked by a line through the world point along the sketch plane
                // normal, so the line crosses the plane at that point.
                using var line = new Line3d(new(point.X, point.Y, point.Z), new(normal.X, normal.Y, normal.Z));
                Need(profile.AddOrRemoveRegionByLine(line), "MODEL_UPDATE_FAILED", "Native profile could not select the explicit bounded region.");
            }
            profile.DbEntity.Update();
            McObjectManager.UpdateAll();
            // A rejected rebuild fails here; the projections and changed selection are left in
            // place, and the catch reports an unknown outcome.
            Need(binding.Before.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native existing part rebuild rejected the selected regions.");
            McObjectManager.UpdateAll();
            Trace("native_rebuild_returned");
            // First verification checks the rebuilt profile against Desired and confirms the
            // projections were added.
            var projected = Current(binding, args, state, job.CheckCancellation);
            ModelProfileRegionsState350.Verify(binding.Before, projected, binding.Desired, additions.ToArray(), job.CheckCancellation);
            Trace("native_regions_verified");
            job.BeginCommit();
            Close();
            // Verified again after BeginCommit and closing the undo point, so the receipt reflects
            // the state that remains.
            var verified = Current(binding, args, state, job.CheckCancellation);
            ModelProfileRegionsState350.Verify(binding.Before, verified, binding.Desired, additions.ToArray(), job.CheckCancellation);
            var result = Outcome(binding, args, job, context, verified, [.. additions], false);
            Budget(result, job.CheckCancellation);
            result = ModelViewFollowers.WithWarnings(result, [binding.Before.Views]);
            // After RecordCommit, an exception in later steps returns this recorded result from
            // the catch instead of an error.
            job.RecordCommit(result);
            Trace("commit_recorded");
            return result;
        }
        catch (Exception error)
        {
            if (job.CommittedResult is { } recorded) return recorded;
            Exception? closeError = null;
            try { Close(); } catch (Exception value) { closeError = value; }
            // The outcome is unknown if native work had started or if stopping the undo point
            // failed; only otherwise is the specific code and not_started reported.
            var unknown = committed || closeError is not null;
            var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_PROFILE_REGIONS_FAILED";
            // Messages longer than 512 characters are cut to their first 512.
            var message = error.Message.Length <= 512 ? error.Message : error.Message[..512];
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown ? "Native region edit started but remains unverified. Partial projections or selected regions may remain; inspect current profile/body state before another write. Replay only the identical request in this bridge lifetime." : message, unknown ? "unknown" : "not_started", context,
                new { error = code, stage, message, body_id = binding?.Before.Body.ID.ToString(), feature_id = binding?.Edit.FeatureId, profile_id = binding?.Edit.ProfileId, expected_sketch_id = binding?.Edit.ExpectedSketchId, added_native_projections = additions.Select(id => id.ToString()).ToArray(), projections_changed = generated.Select(id => id.ToString()).ToArray(), close_error = closeError?.GetType().Name }) with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }
}
