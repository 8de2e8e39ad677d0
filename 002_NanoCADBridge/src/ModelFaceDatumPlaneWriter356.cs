/*
 * Creates one native MultiCAD WorkPlane on an existing top-level solid part in Model Space,
 * defined by a planar face, a lying edge and an angle, and returns a receipt describing it.
 * Execute drives the whole flow. Resolve validates the request inside a short read transaction and
 * binds the part snapshot, owner document, existing planes and selected face/edge source. Estimate
 * and Budget then check the receipt size against the transport limit before any native change. An
 * undo point is then opened, and the plane is constructed, registered to the owner, defined and
 * named. Current re-reads and verifies the state before and after that undo point is closed at
 * commit, and any failure after mutation starts is reported as an unknown outcome.
 */
using System;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static class ModelFaceDatumPlaneWriter356
{
    private const string SuccessWarning = "NATIVE_FACE_ANGLE_DATUM_CREATED: Native planar-face/lying-edge definition sources, actual owner/plane/unsigned dihedral and observed owning angular driver were checked. Signed input radians follow the SDK source/frame convention; current ParamVal can be rebased and is not assumed equal to initial angle or WCS rotation. Read the actual oriented plane and fresh token before Mirror reuse. No internal sketch solver, fixed-coordinate substitute or complete private solver-state claim. Review the related engineering feature group through MCP.";
    private const string RollbackWarning = "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    private const string SolidValidityWarning = "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.";
    /// <summary>
    /// Byte ceiling for the UTF-8 JSON form of a Result, checked by Budget; 245760 is 240 × 1024.
    /// </summary>
    private const int ResponseLimit = 245760;
    /// <summary>
    /// This is true when any operation is a face-datum create, but Resolve accepts only a single
    /// such operation, so a mixed batch routed here fails with INVALID_OPERATION_ORDER.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is ModelFaceDatumPlaneCreate356);
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat a failed condition as a throw, so code after
    /// a Need may rely on what the condition proved, such as candidate being non-null after the
    /// identity check.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string code, string message) => ModelDatumPlaneState353.Need(value, code, message);
    /// <summary>
    /// Validates the request and the current drawing, then returns the binding that every later
    /// step uses. It throws a DomainException via Need on the first failed rule and changes nothing
    /// in the drawing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelFaceDatumPlaneCreate356, "INVALID_OPERATION_ORDER", "Create one reusable native plane per request.");
        // Both the request's units and the drawing's own INSUNITS must be millimetres; either
        // alone is not enough.
        Need(args.TargetSpace == "model" && args.Units is "Millimeters" && state.Document.Database.Insunits == Teigha.DatabaseServices.UnitsValue.Millimeters, "OUT_OF_SCOPE", "Use Millimeters in Model Space.");
        // Only the assemblies already loaded into the AppDomain are inspected by simple name,
        // case-insensitively; nothing is loaded here.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(item => item.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var edit = (ModelFaceDatumPlaneCreate356)args.Operations[0];
        var doc = ModelFeatureReorderState345.Scope(state, tx, null);
        // Single() throws if the edit carries zero handles or more than one.
        var objectHandle = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single());
        var raw = tx.GetObject(objectHandle, Teigha.DatabaseServices.OpenMode.ForRead);
        // An exact type comparison rejects subclasses, and the owner must be the model-space
        // record, so solids nested inside blocks are refused.
        Need(raw.GetType() == typeof(Teigha.DatabaseServices.Solid3d) && raw.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE", "Choose the exact current top-level native part.");
        // The Teigha handle is mapped to a MultiCAD id in the scoped document, and the next two
        // checks require that the id round-trips to the same object and that its current
        // representation is still this handle.
        var id = Multicad.McObjectId.FromHandle(objectHandle.Handle.Value, doc.ID);
        var candidate = id.IsNull ? null : id.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        Need(candidate is not null && candidate.ID == id && ModelHistoryEditGuard.CurrentRepresentation(candidate, state, tx, cancel) == objectHandle, "OBJECT_IDENTITY_MISMATCH", "The current native part identity is unavailable.");
        // Optimistic concurrency: the caller's expected last item id must match the part's current
        // terminal item, compared case-insensitively, or the request is treated as stale.
        Need(candidate.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Refresh the current part terminal before creating construction.");
        // This pre-change snapshot is later used for the size estimate, for verifying the created
        // plane and for finding which variables were added.
        var before = ModelDatumPlaneState353.CapturePart(candidate, args, state, tx, cancel);
        var owner = ModelProfileDiscovery348.OwnerDocument(candidate, state);
        var planeIds = ModelProfileDiscovery348.Ids<Multicad.Mc3D.WorkPlane>(owner, cancel);
        // Names must be unique among all WorkPlanes in the owner document, ignoring case;
        // cancellation is checked once per plane.
        foreach (var planeId in planeIds) { cancel(); Need(!ModelDatumPlaneState353.Resolve(planeId.ToString(), owner, cancel).Name.Equals(edit.Name, StringComparison.OrdinalIgnoreCase), "DATUM_NAME_EXISTS", "Choose a distinct native WorkPlane name in this actual owner document."); }
        var layer = (Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(((Teigha.DatabaseServices.Entity)(Teigha.DatabaseServices.Solid3d)raw).LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "The native source part layer is unavailable.");
        var source = ModelFaceDatumPlaneState356.Select(before, edit, state, args.BridgeId, cancel);
        return new(edit, before, owner, planeIds, source);
    }
    /// <summary>
    /// Runs only the validation in Resolve and discards the binding; a missing cancel callback
    /// becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel = null) => Resolve(args, state, tx, cancel ?? (() => { }));
    /// <summary>
    /// Cancellation is checked first, and then the whole Result is serialized with the wire options
    /// so the limit applies to the bytes actually sent.
    /// </summary>
    private static void Budget(Result result, Action cancel) { cancel(); Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= ResponseLimit, "RESPONSE_LIMIT_EXCEEDED", "The complete native datum receipt exceeds actual transport bytes."); }
    /// <summary>
    /// Builds a receipt shaped like the real one but filled with wide values: all-F GUID strings,
    /// long repeated-character strings and MaxValue numbers. This lets Budget reject an oversize
    /// response before any native work begins.
    /// </summary>
    private static Result Estimate(Binding binding, ModifyArguments args, NanoCAD.Ipc.WriteJob job, ReadContext context)
    {
        var placeholder = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}";
        var source = binding.Source;
        // The unsigned dihedral folds the signed input into 0..π/2 through Acos(|cos θ|); for
        // example θ = 2.5 gives |cos| ≈ 0.801 and a dihedral ≈ 0.642. Clamp keeps rounding just
        // above 1 from producing NaN.
        var relation = new ModelFaceDatumPlaneRelationRead356("face_angle", binding.Before.Body.ID.ToString(), source.Face.ToString(),
            source.Edge.ToString(), source.FaceGeometry, source.EdgeGeometry, source.Token,
            Math.Acos(Math.Clamp(Math.Abs(Math.Cos(binding.Edit.NativeAngleRadians)), 0, 1)),
            binding.Edit.NativeAngleRadians, new string('F', 512));
        // The variable ids and contents are taken from the pre-change snapshot. GetProperty throws
        // if its "variables" array is absent.
        var read = new ModelDatumPlaneRead353(placeholder, binding.Edit.Name, binding.Owner.ID.ToString(), new('F', 64),
            "PlaneLineNAngle", Wire.Element(new { original_fingerprint = new string('F', 1024) }), binding.Edit.NativeAngleRadians, placeholder,
            Wire.Element(new { driver_id = placeholder, driver_name = new string('\uFFFF', 8192), driver_expression = new string('\uFFFF', 8192), driver_owner_type = "Model3D, Reference", driver_value = double.MaxValue, driver_owned = true, driver_owner_id = placeholder, variables = binding.Before.Parameters.GetProperty("variables").EnumerateArray().Select(v => v.GetProperty("mc_id").GetString()).ToArray(), source_references = binding.Before.Contents.Select(value => value.ToString()).ToArray(), unit_semantics = "native_angular_units_unverified" }),
            Wire.Element(new object[]{new{device_handle=source.Face.ToString(),is_dynamic_block=false,native_id_high=long.MaxValue,native_id_low=int.MaxValue,primary_param=double.MaxValue},new{device_handle=source.Edge.ToString(),is_dynamic_block=false,native_id_high=long.MaxValue,native_id_low=int.MaxValue,primary_param=double.MaxValue},new{device_handle=(string?)null,is_dynamic_block=true,native_id_high=long.MaxValue,native_id_low=int.MaxValue,primary_param=double.MaxValue}}), binding.Before.Body.ID.ToString(),
            true, binding.Edit.ExpectedLastItemId, "Ok", false, false, binding.Before.Contents.Select(value => value.ToString()).ToArray(),
            Array.Empty<string>(), Array.Empty<string>(), Wire.Element(new{wcs_to_ocs=new string('F',16),normal=new string('\uFFFF',16384)}), new string('F', 512), relation);
        var object_ref = new EntityRef(args.BridgeId, args.DocumentId, args.Operations[0].Handles.Single());
        var datum_ref = new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
        // All three warnings are included here so that their bytes count toward the estimate.
        return Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(args.OperationId, "committed", false, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), new[] { datum_ref }, Array.Empty<CopyMapping>(), "not_guaranteed", new[] { new ModelDatumPlaneChange353(0, object_ref, binding.Before.Body.ID.ToString(), binding.Edit.ExpectedLastItemId, read, new[] { datum_ref }, binding.Edit.NativeAngleRadians, new[] { placeholder }, null) }), context,
            new[] { RollbackWarning, SuccessWarning, SolidValidityWarning });
    }
    /// <summary>
    /// Re-reads the part and the new plane in a fresh transaction scoped to the part's drawing
    /// document, and VerifyCreated throws unless both match the requested face/edge/angle
    /// construction. The transaction is disposed without Commit, so it serves only for reading.
    /// </summary>
    private static (ModelDatumPlaneState353.Part, ModelDatumPlaneState353.Snapshot) Current(Binding binding, Multicad.Mc3D.WorkPlane? plane, ModifyArguments args, DocumentState state, Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        ModelFeatureReorderState345.Scope(state, tx, binding.Before.DrawingDocument);
        var part = ModelDatumPlaneState353.CapturePart(binding.Before.Body, args, state, tx, cancel);
        var datum = ModelDatumPlaneState353.Capture(plane, binding.Before.Body, state, tx, cancel);
        ModelFaceDatumPlaneState356.VerifyCreated(binding.Before, part, datum, binding.Source, binding.Edit, cancel);
        return (part, datum);
    }
    /// <summary>
    /// Builds the real receipt from verified state. The datum list is empty when the snapshot has
    /// no representation.
    /// </summary>
    private static Result Outcome(Binding binding, ModifyArguments args, NanoCAD.Ipc.WriteJob job, ReadContext context, ModelDatumPlaneState353.Part part, ModelDatumPlaneState353.Snapshot datum)
    {
        var partRef = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(part.Representation.Handle.ToString()));
        var datumRefs = datum.Representation is null ? Array.Empty<EntityRef>() : new[] { new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(datum.Representation.Value.Handle.ToString())) };
        // The added variables are the ids in the new part that were absent before, ignoring case;
        // for example, before {a, b} and after {A, b, c} yields [c].
        var oldVariables = binding.Before.Parameters.GetProperty("variables").EnumerateArray().Select(value => value.GetProperty("mc_id").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = part.Parameters.GetProperty("variables").EnumerateArray().Select(value => value.GetProperty("mc_id").GetString()!).Where(id => !oldVariables.Contains(id)).ToArray();
        var change = new ModelDatumPlaneChange353(0, partRef, part.Body.ID.ToString(), part.Body.LastPartItemID.ToString(), datum.Read, datumRefs, binding.Edit.NativeAngleRadians, added, null);
        return Result.Ok(job.OriginalRequestId, new ModelDatumPlaneOutput353(args.OperationId, "committed", false, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(), datumRefs, Array.Empty<CopyMapping>(), "not_guaranteed", new[] { change }), context,
            part.Warnings.Append(RollbackWarning).Append(SuccessWarning).Distinct(StringComparer.Ordinal).ToArray());
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, ReadContext context, NanoCAD.Ipc.JsonLog log)
    {
        // These locals are shared with the catch block, so the error report can name the stage
        // reached, the created plane and whether mutation began.
        Binding? binding = null; Multicad.Mc3D.WorkPlane? plane = null; Multicad.DatabaseServices.McUndoPoint? tracker = null; var mutationStarted = false; var stage = "preparation";
        void Trace(string next){stage=next;log.Write(job.Operation,job.OriginalRequestId,"model_face_datum_plane356_checkpoint",0,next,job.OperationId);}
        // Clears tracker before stopping it so repeated calls do nothing, and Dispose still runs
        // if Stop throws.
        void Close(){var point=tracker;tracker=null;if(point is null)return;try{point.Stop();}finally{point.Dispose();}}
        try
        {
            // Validation uses its own transaction, which is disposed before any native mutation.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) binding = Resolve(args, state, tx, job.CheckCancellation);
            // The size check runs before mutation and includes the warnings reserved for dependent
            // views.
            Budget(ModelViewFollowers.ReserveWarnings(Estimate(binding!, args, job, context), binding!.Before.Views), job.CheckCancellation); job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Before.Body, binding.Before.Views, job.CheckCancellation);
            // From this point any failure is reported as WRITE_OUTCOME_UNKNOWN instead of its own
            // error code.
            tracker = new(false); tracker.Start(); mutationStarted = true;
            Trace("construct_native_workplane"); plane = new Multicad.Mc3D.WorkPlane(); var datumId = plane.ID;
            // Because && binds tighter than ||, a null id passes, and a non-null id must be absent
            // from both the existing planes and the part contents.
            Need(datumId.IsNull || !binding.ExistingPlanes.Contains(datumId) && !binding.Before.Contents.Contains(datumId), "OBJECT_IDENTITY_MISMATCH", "Native plane construction returned an already retained identity; it is not reset or registered as new.");
            Need(plane.DbEntity.Document is null || plane.DbEntity.Document.ID == binding.Owner.ID, "DATUM_DOCUMENT_MISMATCH", "The new native plane already belongs to another actual document; it is not reassigned.");
            Trace("register_actual_owner_document"); Need(Multicad.DatabaseServices.McObjectManager.Add2Document(plane.DbEntity, binding.Owner), "MODEL_UPDATE_FAILED", "Native explicit owner registration was rejected.");
            var registeredId = plane.ID;
            // After registration the id must exist, be fresh, and belong to the bound owner
            // document.
            Need(!registeredId.IsNull && !binding.ExistingPlanes.Contains(plane.ID) && !binding.Before.Contents.Contains(plane.ID) && plane.DbEntity.Document?.ID == binding.Owner.ID, "DATUM_DOCUMENT_MISMATCH", "The registered native plane lacks a fresh matching actual owner identity.");
            // The angle parameter carries the signed input radians unchanged; the face and line
            // parameters are initialized from the source points just below.
            Trace("set_native_face_line_angle_definition"); var face = new Multicad.DatabaseServices.McGeomParam(); var line = new Multicad.DatabaseServices.McGeomParam(); var angle = new Multicad.DatabaseServices.McGeomParam { Param = binding.Edit.NativeAngleRadians };
            Need(face.Init(binding.Source.Face, binding.Source.FacePoint) && line.Init(binding.Source.Edge, binding.Source.EdgePoint), "DATUM_SOURCE_GEOMETRY_UNAVAILABLE", "Native face/edge definition reference initialization was rejected.");
            Need(face.ID == binding.Source.Face && line.ID == binding.Source.Edge, "DATUM_SOURCE_SCOPE_MISMATCH", "Native definition initialization changed the selected source identities.");
            Need(plane.SetDefinition(Multicad.Mc3D.WPLDefinitionType.PlaneLineNAngle, new[] { face, line, angle }), "MODEL_UPDATE_FAILED", "Native linked face/line/angular plane definition was rejected.");
            // The name is assigned only after the definition is accepted, and then the entity and
            // all objects are updated before verification.
            plane.Name = binding.Edit.Name; plane.DbEntity.Update(); Multicad.DatabaseServices.McObjectManager.UpdateAll(); Trace("native_plane_update_returned");
            var verified = Current(binding, plane, args, state, job.CheckCancellation);
            // The real receipt is size-checked while the undo point is still open, before the
            // commit begins.
            Budget(Outcome(binding, args, job, context, verified.Item1, verified.Item2), job.CheckCancellation); Trace("native_datum_verified");
            // The state is verified a second time after the undo point closes, so the recorded
            // receipt reflects the state after closing.
            job.BeginCommit(); Close(); verified = Current(binding, plane, args, state, job.CheckCancellation);
            // Once RecordCommit stores the result, any later exception returns that stored result
            // instead of an error.
            var result = Outcome(binding, args, job, context, verified.Item1, verified.Item2); Budget(result, job.CheckCancellation); job.RecordCommit(result); Trace("commit_recorded");
            return result;
        }
        catch (Exception mutationProblem)
        {
            // A commit that has already been recorded is the definitive answer, whatever failed
            // afterwards.
            var definitive = job.CommittedResult; if (definitive is not null) return definitive;
            // Closing the undo point is attempted even after a failure; any exception it raises is
            // kept only as its type name in the details.
            Exception? cleanup = null; try { Close(); } catch (Exception closeProblem) { cleanup = closeProblem; }
            // A failed close counts as unknown even when mutation had not started.
            var mutationUnknown = mutationStarted || cleanup is not null;
            // Domain errors keep their own code, cancellation maps to CANCELLED, and anything else
            // gets the generic failure code.
            var code = mutationProblem is DomainException domain ? domain.Error.code : mutationProblem is OperationCanceledException ? "CANCELLED" : "MODEL_FACE_DATUM_PLANE_FAILED";
            var detail = mutationProblem.Message; if (detail.Length > 512) detail = detail.Substring(0, 512);
            // The structured details use null-conditional access because binding or plane may not
            // exist yet. The response's warnings are replaced by the rollback notice alone.
            return job.Error(mutationUnknown ? "WRITE_OUTCOME_UNKNOWN" : code, mutationUnknown ? "Native face-angle datum construction started but remains unverified. Inspect the actual native ID/document/body state; no rollback, body ownership or reusable datum is claimed. Replay only the identical request in this bridge lifetime." : detail, mutationUnknown ? "unknown" : "not_started", context, new { operation = code, stage, detail, datum_plane_id = plane is null ? null : ModelDatumPlaneState353.Id(plane.ID), body_id = binding?.Before.Body.ID.ToString(), owner_id = binding?.Owner.ID.ToString(), source_face_id = binding?.Source.Face.ToString(), source_edge_id = binding?.Source.Edge.ToString(), requested_angle = binding?.Edit.NativeAngleRadians, cleanup = cleanup?.GetType().Name }) with { warnings = new[] { RollbackWarning } };
        }
    }
    /// <summary>
    /// Values bound by Resolve and passed unchanged through estimation, construction, verification
    /// and error reporting.
    /// </summary>
    private sealed record Binding(ModelFaceDatumPlaneCreate356 Edit, ModelDatumPlaneState353.Part Before, Multicad.DatabaseServices.McDocument Owner, Multicad.McObjectId[] ExistingPlanes, ModelFaceDatumPlaneState356.Source Source);
}
