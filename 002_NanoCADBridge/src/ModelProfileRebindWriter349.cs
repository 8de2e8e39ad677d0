/*
 * Rebinds one native extrusion feature in a Millimeters model-space part to a different sketch
 * profile, optionally creating that profile from requested regions first. Resolve validates the
 * selected body, feature and old and new profiles, and captures a Snapshot; Preflight exposes the
 * same checks without writing. Execute recaptures and compares state, checks the receipt size
 * before any native write, sets ProfileID, rebuilds the part, and verifies the result twice, once
 * before and once after the undo point is released. Any exception becomes an error result, unless
 * a commit was already recorded. Once native writes begin, a failure is reported as an unknown
 * outcome.
 */
namespace NanoCADBridge
{
    using Multicad;
    using Multicad.DatabaseServices;
    using Multicad.Mc3D;
    using NanoCAD.Contracts;
    using NanoCAD.Ipc;
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Teigha.DatabaseServices;
    /// <summary>
    /// Stateless. Each call works only on the Binding and Snapshot values passed along it, and each
    /// capture runs inside its own short transaction.
    /// </summary>
    internal static class ModelProfileRebindWriter349
    {
        /// <summary>
        /// Added to every receipt built by Outcome, projected or committed, so callers are always
        /// told to refresh before the next edit.
        /// </summary>
        const string ReviewWarning = "NATIVE_PROFILE_REBOUND: Refresh body/history/variables and review the rebuilt part and linked drawings through MCP; use the returned current body_ref before another edit.";
        const string OldWarning = "PREVIOUS_PROFILE_RETAINED: Its native ownership is observed in previous_profile; release and later reuse are not guaranteed or performed by this operation.";
        /// <summary>
        /// DoesNotReturnIf(false) tells nullable flow analysis that ok is true after the call,
        /// which is why values checked here are used without null guards later.
        /// </summary>
        static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string code,string message){ModelProfileRebindState349.Need(ok,code,message);}
        /// <summary>
        /// True when any operation is a rebind spec. Resolve then rejects batches where it is not
        /// the only operation.
        /// </summary>
        internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is ModelProfileRebindSpec349);
        /// <summary>
        /// Built by Resolve with SelectionCreated false. Execute replaces Edit, Before and
        /// SelectionCreated through with-expressions after creating a replacement profile.
        /// </summary>
        sealed record Binding(ModelProfileRebindSpec349 Edit, ExtrudeFeature Feature, ModelProfileRebindState349.Snapshot Before, ModelProfileRebindSelection430.Plan Selection = null, bool SelectionCreated = false);
        /// <summary>
        /// Runs every precondition in order and returns the binding with its pre-write snapshot.
        /// Any failed Need throws, so a returned Binding means all checks passed inside the
        /// caller's transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action cancel)
        {
            Need(args.Operations.Length==1 && args.Operations[0] is ModelProfileRebindSpec349,"INVALID_OPERATION_ORDER","Native extrusion profile rebind must be the sole operation.");
            Need(args.TargetSpace=="model" && state.Document.Database.Insunits==UnitsValue.Millimeters,"OUT_OF_SCOPE","Use Millimeters Model Space for retained native profile editing.");
            // Only inspects assemblies already in the AppDomain and loads nothing, so the
            // operation is refused when MultiCAD has not been loaded by the host.
            var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(value=>value.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
            var edit=(ModelProfileRebindSpec349)args.Operations[0];
            var document=ModelFeatureReorderState345.Scope(state,tx,null);
            var representationId=CadStructureWriter.Find(state.Document.Database,edit.Handles.Single());
            var solid=tx.GetObject(representationId,OpenMode.ForRead) as Solid3d;
            // The exact type comparison rejects subclasses of Solid3d, and the owner comparison
            // rejects solids nested inside blocks.
            Need(solid!=null && solid.GetType()==typeof(Solid3d) && solid.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx) && !solid.IsNull,"OUT_OF_SCOPE","Select one current nonempty top-level native part representation.");
            var mcRepresentation=McObjectId.FromHandle(representationId.Handle.Value,document.ID);
            var body=mcRepresentation.GetObjectOfType<Mc3dSolid>();
            // Ties the Teigha handle and the MultiCAD body together both ways: the body must map
            // back to the same id, and its current representation must be the selected entity.
            Need(body!=null && body.ID==mcRepresentation && ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel)==representationId,"OBJECT_IDENTITY_MISMATCH","The selected handle is not this body's unique current native representation.");
            Need(ModelProfileRebindState349.Same(body.LastPartItemID,edit.ExpectedLastItemId),"PRECONDITION_FAILED","Read the current last_item_id before changing its extrusion profile.");
            // SingleOrDefault throws if the history yields more than one matching id.
            var historyId=ModelInventoryBudget.History(body,cancel).SingleOrDefault(value=>ModelProfileRebindState349.Same(value,edit.FeatureId));
            var feature=historyId.IsNull?null:historyId.GetObjectOfType<ExtrudeFeature>();
            var owner=ModelProfileDiscovery348.OwnerDocument(body,state);
            Need(feature!=null && feature.ID==historyId && feature.HostSolidID==body.ID && feature.Status.ToString()=="Ok" && !feature.IsSuppressed && !feature.IsBeyondEndOfPart && feature.DbEntity.Document!=null && feature.DbEntity.Document.ID==owner.ID,"PROFILE_OWNERSHIP_MISMATCH","Select a healthy existing extrusion in this body's actual owner document.");
            Need(ModelProfileRebindState349.Same(feature.ProfileID,edit.ExpectedCurrentProfileId),"PRECONDITION_FAILED","The selected extrusion's current profile changed; refresh history.");
            // Keeping the same profile id is allowed only when ReplacementRegions asks for a new
            // profile to be built.
            Need(edit.ReplacementRegions!=null || edit.ExpectedCurrentProfileId!=edit.ProfileId,"INVALID_ARGUMENT","Select a different replacement profile; no native rebind is needed for the current profile.");
            // The true argument is also passed by Current. Later comparisons in Unchanged and
            // Verify rely on both captures being taken the same way.
            var before=ModelProfileRebindState349.Capture(body,feature,edit,args,state,tx,cancel,true);
            DrawingViewSketchWriteScope282.RequireSupported(before.Old.Sketch);
            DrawingViewSketchWriteScope282.RequireSupported(before.Next.Sketch);
            Need(before.Representation==representationId && before.OldOwners.Contains(feature.ID.ToString(),StringComparer.OrdinalIgnoreCase),"PROFILE_OWNERSHIP_MISMATCH","The selected extrusion is not an actual forward consumer of the current same-owner profile.");
            // The ProfileID setter is used only when the replacement already has consumers or its
            // sketch is already in this part's contents.
            Need(before.NextOwners.Length!=0 || before.Contents.Contains(before.Next.Sketch.ID),"PROFILE_REBIND_ACQUISITION_UNAVAILABLE","An unused replacement profile on a document sketch outside this part cannot safely be acquired by the ProfileID setter. Select a profile on an already acquired same-part sketch, or an existing same-part consumed profile.");
            Need(before.Next.Profile.Status.ToString()=="Ok" && !before.Next.Profile.IsSuppressed && before.Next.Sketch.Status.ToString()=="Ok" && !before.Next.Sketch.IsSuppressed,"MODEL_STATE_UNAVAILABLE","The replacement profile and parent sketch must be active and healthy.");
            // Run before the setter so that the extrusion cannot come to depend on a profile that
            // is downstream of itself.
            ModelProfileRebindConsumers414.RequireAcyclic(feature,before.Next,before.AllDependents,cancel);
            Need(ModelProfileRebindState349.Same(before.Next.Sketch.ID,edit.ExpectedSketchId) && before.Next.Token==edit.ExpectedProfileToken,"PRECONDITION_FAILED","The exact new profile, parent, selected contour or source bindings changed; refresh profile_ids.");
            // Both the planar support entity and the oriented frame must match, so a rebind never
            // moves the extrusion to a different plane.
            Need(before.Old.Sketch.PlanarEntityID==before.Next.Sketch.PlanarEntityID && ModelProfileRebindState349.Equivalent(before.Old.Geometry.GetProperty("frame"),before.Next.Geometry.GetProperty("frame"),cancel),"PROFILE_PLANE_MISMATCH","This contour replacement retains the current oriented sketch frame/support; use its supported datum editor for a separate support change.");
            // The plan is resolved here but nothing is created. Creation happens in Execute after
            // the undo point starts.
            var selection=edit.ReplacementRegions==null?null:ModelProfileRebindSelection430.Resolve(edit,before,state,tx,cancel);
            return new(edit,feature,before,selection);
        }
        /// <summary>
        /// Validation only. The Binding is discarded and a null cancel becomes a no-op delegate.
        /// </summary>
        internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action cancel=null) => Resolve(args,state,tx,cancel??(()=>{}));
        static ModelProfileRebindChange349 Change(Binding binding,ModifyArguments args,ModelProfileRebindState349.Snapshot after,bool project)
        {
            // In projection mode the body handle is all F's, so the projected receipt is at least
            // as long as any committed one.
            var source=new EntityRef(args.BridgeId,args.DocumentId,binding.Edit.Handles.Single());var body=new EntityRef(args.BridgeId,args.DocumentId,project?"FFFFFFFFFFFFFFFF":Validation.NormalizeHandle(after.Representation.Handle.ToString()));
            // Projection also fills the host and dependent ids with all-F GUIDs and a fixed
            // disposition string, sizing those fields the same way.
            var disposition=ModelProfileRebindState349.Disposition(after); if(project)disposition=disposition with{profile_host_solid_id="{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",sketch_host_solid_id="{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",dependent_feature_id="{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",disposition="native_forming_backlink_present"};
            // The dependents digest is SHA-256 over the JSON of AllDependents, serialized with
            // Wire.Json. The final flag is true when a selection was created, or in projection
            // when one is planned.
            return new(0,source,body,after.Body.ID.ToString(),binding.Feature.ID.ToString(),binding.Edit.ExpectedCurrentProfileId,binding.Edit.ProfileId,after.Next.Sketch.ID.ToString(),after.Next.Token,after.OwnerDocument,binding.Before.Views.LastHistoryItem.ToString(),project || body.handle!=source.handle,binding.Before.Drivers,binding.Before.AllDependents.Length,after.AllDependents.Length,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(after.AllDependents,Wire.Json))),disposition,binding.SelectionCreated || project && binding.Selection!=null);
        }
        static Result Outcome(Binding binding,ModifyArguments args,WriteJob job,ReadContext context,ModelProfileRebindState349.Snapshot after,bool project=false)
        {
            // source_representation_replaced is true in projection or when the rebuilt body handle
            // differs. Only then are source and body listed as retired and created refs.
            var change=Change(binding,args,after,project);bool replaced=change.source_representation_replaced;
            var output=new ModelProfileRebindOutput349(args.OperationId,"committed",false,[change.body_ref],replaced?[change.source]:[],replaced?[change.body_ref]:[],[],"not_guaranteed",[change]);
            // Warnings are merged in this order: before-snapshot, after-snapshot, four
            // projection-only warnings, then the three fixed warnings. Ordinal Distinct drops
            // exact repeats while keeping first positions.
            var warnings=binding.Before.Warnings.Concat(after.Warnings).Concat(project?["NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.","NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed.","ASSOC_MANAGER_PRIVATE_STATE_UNOBSERVED: Exact resident manager identity/owner, readable owned dictionaries/Xrecords, XData and reactors remain checked together with actual body-owner MCS variables/dependencies and available sketch constraints. The SDK exposes no private manager-state inventory; private solver internals are not claimed completely observed or preserved. Profile rebind uses the native ProfileID setter and body rebuild without directly inspecting or editing private manager internals.","SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver."]:[]).Concat(["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",OldWarning,ReviewWarning]).Distinct(StringComparer.Ordinal).ToArray();
            return Result.Ok(job.OriginalRequestId,output,context,warnings);
        }
        /// <summary>
        /// Cancellation is checked before serializing. The whole Result, not only the payload, must
        /// fit the byte limit.
        /// </summary>
        static void ResultBytes(Result result,Action cancel){cancel();Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,"RESPONSE_LIMIT_EXCEEDED","The complete profile-rebind receipt exceeds the actual transport byte budget; reduce the requested scope before a write.");}
        /// <summary>
        /// Opens a new transaction and rescopes to the drawing document recorded before. It fails
        /// if the owner document changed or the feature id no longer resolves, then recaptures with
        /// the same arguments Resolve used.
        /// </summary>
        static ModelProfileRebindState349.Snapshot Current(Binding binding,ModifyArguments args,DocumentState state,Action cancel)
        {using var tx=state.Document.Database.TransactionManager.StartTransaction();ModelFeatureReorderState345.Scope(state,tx,binding.Before.DrawingDocument);Need(ModelProfileDiscovery348.OwnerDocument(binding.Before.Body,state).ID.ToString()==binding.Before.OwnerDocument,"DOCUMENT_CONTEXT_MISMATCH","The body's actual native owner document changed before rebind.");var feature=binding.Feature.ID.GetObjectOfType<ExtrudeFeature>();Need(feature!=null && feature.ID==binding.Feature.ID,"MODEL_STATE_UNAVAILABLE","Selected extrusion identity disappeared.");return ModelProfileRebindState349.Capture(binding.Before.Body,feature,binding.Edit,args,state,tx,cancel,true);}
        /// <summary>
        /// Contents and Construction are compared as sets, ignoring order and duplicates. Dependent
        /// and owner lists must match in order, with case-insensitive ids. JSON metadata is
        /// compared by raw text; parameters, profiles, sources and constraints use Equivalent.
        /// </summary>
        static void Unchanged(Binding binding,ModelProfileRebindState349.Snapshot fresh,Action cancel){var a=binding.Before;Need(a.Representation==fresh.Representation && a.DrawingDocument==fresh.DrawingDocument && a.OwnerDocument==fresh.OwnerDocument && a.Contents.ToHashSet().SetEquals(fresh.Contents) && a.Construction.ToHashSet().SetEquals(fresh.Construction) && a.Inventory.SetEquals(fresh.Inventory) && a.Display.GetRawText()==fresh.Display.GetRawText() && a.BodyMetadata.GetRawText()==fresh.BodyMetadata.GetRawText() && ModelProfileRebindState349.Equivalent(a.Parameters,fresh.Parameters,cancel) && ModelProfileRebindState349.Equivalent(a.Profiles,fresh.Profiles,cancel) && ModelProfileRebindState349.Equivalent(a.Sources,fresh.Sources,cancel) && a.DirectDependents.SequenceEqual(fresh.DirectDependents,StringComparer.OrdinalIgnoreCase) && a.AllDependents.SequenceEqual(fresh.AllDependents,StringComparer.OrdinalIgnoreCase) && a.OldOwners.SequenceEqual(fresh.OldOwners,StringComparer.OrdinalIgnoreCase) && a.NextOwners.SequenceEqual(fresh.NextOwners,StringComparer.OrdinalIgnoreCase) && ModelProfileRebindState349.Equivalent(a.ConstraintObservations,fresh.ConstraintObservations,cancel),"PRECONDITION_FAILED","Retained feature, contour, owner, driver, constraints or downstream state changed before the native setter.");}
        /// <summary>
        /// The stage string, tracker, externalWrites and createdProfile are locals shared with the
        /// catch block, which uses them to classify and describe any failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
        {
            // externalWrites stays false until native creation or the setter begins. It decides
            // between a not_started and an unknown error outcome.
            var stage="preparation";Binding binding=null;McUndoPoint tracker=null;bool externalWrites=false;McObjectId createdProfile=McObjectId.Null;
            // Each checkpoint updates the stage reported on failure and writes a log line, so logs
            // show how far native work got.
            void Checkpoint(string value){stage=value;log.Write(job.Operation,job.OriginalRequestId,"model_profile_rebind349_checkpoint",0,value,job.OperationId);}
            // Clears the field before stopping, so a second call, including the one in catch after
            // a commit-path Release, does nothing. Dispose runs even if Stop throws.
            void Release(){var open=tracker;tracker=null;if(open==null)return;try{open.Stop();}finally{open.Dispose();}}
            try
            {
                // The resolve transaction is closed before any write. Later captures each open
                // their own.
                Binding resolved; using(var tx=state.Document.Database.TransactionManager.StartTransaction()) resolved=Resolve(args,state,tx,job.CheckCancellation); binding=resolved;
                // A second capture in a new transaction catches changes made between Resolve and
                // now.
                var fresh=Current(resolved,args,state,job.CheckCancellation); Unchanged(resolved,fresh,job.CheckCancellation);
                var selection=resolved.Selection;
                if(selection!=null)
                {
                    using var tx=state.Document.Database.TransactionManager.StartTransaction();
                    // The selection sketch token is rechecked right before creation, because
                    // creation depends on the exact peer profiles and constraints recorded in the
                    // plan.
                    var current=ModelSketchLifecycleReader362.Capture(resolved.Before.Body,selection.Sketch.Sketch,state,tx,job.CheckCancellation);
                    Need(current.Token==selection.Sketch.Token,"PRECONDITION_FAILED","The current acquired sketch, peer profiles or constraints changed before selection creation.");
                }
                // Sizes the projected receipt, including reserved view warnings, before the undo
                // point or any write. An oversized request therefore fails with nothing changed.
                ResultBytes(ModelViewFollowers.ReserveWarnings(Outcome(resolved,args,job,context,fresh,true),[resolved.Before.Views]),job.CheckCancellation); job.CheckCancellation();
                // The undo point starts only after every read-only check has passed.
                ModelViewFollowers.CheckStandalone(resolved.Before.Body,resolved.Before.Views,job.CheckCancellation); tracker=new McUndoPoint(false);tracker.Start();
                // Creates the replacement profile, rebinds Edit to its new id and recaptures. It
                // checks the prepared state and acyclicity against the new profile, then makes
                // that capture the Before snapshot used by Verify. createdProfile is recorded
                // through the callback so the error details can name it.
                if(selection!=null){externalWrites=true;var selected=ModelProfileRebindSelection430.Create(selection,resolved.Edit,resolved.Before,job.CheckCancellation,Checkpoint,value=>createdProfile=value);binding=resolved with{Edit=resolved.Edit with{ProfileId=selected.ID.ToString()},SelectionCreated=true};var created=Current(binding,args,state,job.CheckCancellation);using(var tx=state.Document.Database.TransactionManager.StartTransaction())created=created with{Warnings=created.Warnings.Concat(resolved.Before.Warnings).Concat(ModelProfileRebindSelection430.VerifyPrepared(selection,resolved.Before,created,state,tx,job.CheckCancellation)).Distinct(StringComparer.Ordinal).ToArray()};ModelProfileRebindConsumers414.RequireAcyclic(resolved.Feature,created.Next,created.AllDependents,job.CheckCancellation);binding=binding with{Before=created};Checkpoint("replacement_selection_verified");}
                Checkpoint("native_profile_setter");
                externalWrites=true;
                // Opens the feature for modification, assigns the new profile, and pushes the
                // entity update and a global refresh before the explicit rebuild.
                binding.Feature.TryModify(2u);binding.Feature.ProfileID=binding.Before.Next.Profile.ID;binding.Feature.DbEntity.Update();McObjectManager.UpdateAll();
                // A false return from RebuildPart throws here, after the setter has run, so the
                // catch reports WRITE_OUTCOME_UNKNOWN.
                Need(binding.Before.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native part rebuild rejected the new extrusion profile.");
                McObjectManager.UpdateAll();
                Checkpoint("native_rebuild_returned");
                // Verify compares the post-rebuild capture against Before. Its findings are added
                // as warnings and deduplicated.
                var verified=Current(binding,args,state,job.CheckCancellation);verified=verified with{Warnings=verified.Warnings.Concat(ModelProfileRebindState349.Verify(binding.Before,verified,binding.Feature,binding.Edit,job.CheckCancellation)).Distinct(StringComparer.Ordinal).ToArray()};Checkpoint("native_profile_verified");
                if(binding.Selection!=null)
                using(var tx=state.Document.Database.TransactionManager.StartTransaction())
                {
                    ModelProfileRebindSelection430.VerifySelected(binding.Selection,verified.Next.Profile,verified.Body,state,tx,job.CheckCancellation);
                }
                // The commit begins and the undo point is stopped before the final capture, so the
                // receipt reflects state after the tracker closes.
                job.BeginCommit();Release();
                // Recaptured and verified again because releasing the undo point may itself change
                // document state.
                verified=Current(binding,args,state,job.CheckCancellation);
                verified=verified with{Warnings=verified.Warnings.Concat(ModelProfileRebindState349.Verify(binding.Before,verified,binding.Feature,binding.Edit,job.CheckCancellation)).Distinct(StringComparer.Ordinal).ToArray()};
                // The final receipt is size-checked again before view warnings are added.
                // RecordCommit comes last, so a failure before it takes the error path.
                var result=Outcome(binding,args,job,context,verified);ResultBytes(result,job.CheckCancellation);result=ModelViewFollowers.WithWarnings(result,[binding.Before.Views]);job.RecordCommit(result);Checkpoint("commit_recorded");return result;
            }
            catch(Exception caught)
            {
                // Once a commit is recorded, later exceptions return that committed result instead
                // of an error.
                var committed=job.CommittedResult;if(committed!=null)return committed;
                // A failure while releasing the undo point is kept rather than thrown, and it also
                // marks the outcome as unknown.
                Exception cleanup=null;try{Release();}catch(Exception failure){cleanup=failure;}
                // DomainException keeps its own code, cancellation maps to CANCELLED, and anything
                // else maps to a generic rebind failure.
                var code=caught is DomainException domain?domain.Error.code:caught is OperationCanceledException?"CANCELLED":"MODEL_PROFILE_REBIND_FAILED";
                var message=caught.Message;if(message.Length>512)message=message[..512];
                // With an unknown outcome, the caller gets a fixed message and the status unknown.
                // The original code, stage and message still go into the details.
                bool unknown=externalWrites || cleanup!=null;
                return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native profile rebind started but its outcome is unverified. Inspect the current body and exact old/new profiles before another mutation; replay only the identical request in this bridge lifetime.":message,unknown?"unknown":"not_started",context,new{code,stage,message,body=binding?.Before.Body.ID.ToString(),feature=binding?.Feature.ID.ToString(),expected_profile_id=binding?.Edit.ExpectedCurrentProfileId,requested_profile_id=binding?.Edit.ProfileId,created_replacement_profile_id=createdProfile.IsNull?null:createdProfile.ToString(),cleanup_error=cleanup?.GetType().Name}) with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};
            }
        }
    }
}
