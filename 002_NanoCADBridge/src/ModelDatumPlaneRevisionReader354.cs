/*
 * Reads revision metadata for the datum planes of one native part. Body validates a representation
 * handle down to the current native Mc3dSolid and, for writes, also requires its layer to be
 * usable. Read calls Body read-only, then resolves each plane in the body's owner document. It
 * captures revision state with a synthesized read-only ModifyArguments, and Describe maps each
 * snapshot to the wire record.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelDatumPlaneRevisionReader354
{
    /// <summary>
    /// Resolves the scope drawing first, then accepts only an exact Solid3d owned by the model
    /// block. With forWrite, the entity's layer must also be unlocked, on, thawed and not
    /// dependent, or the call fails with LAYER_UNAVAILABLE. Finally, the handle must map to a
    /// native body whose current representation is this very object, else it fails with
    /// OBJECT_IDENTITY_MISMATCH.
    /// </summary>
    internal static Mc3dSolid Body(string handle,
        DocumentState state, Transaction tx, Action cancel, bool forWrite)
    {
        var drawing = ModelFeatureReorderState345.Scope(state, tx, null);
        var dbId = CadStructureWriter.Find(state.Document.Database, handle);
        var db = tx.GetObject(dbId, OpenMode.ForRead);
        ModelDatumPlaneRevisionState354.Need(
            db.GetType() == typeof(Solid3d) &&
            db.OwnerId == ModelFeatureReorderState345.Model(
                state.Document.Database, tx),
            "OUT_OF_SCOPE",
            "Select the exact current top-level native part.");
        if (forWrite)
        {
            var layer = (LayerTableRecord)tx
                .GetObject(((Entity)db).LayerId, OpenMode.ForRead);
            ModelDatumPlaneRevisionState354.Need(
                !layer.IsLocked && !layer.IsOff &&
                !layer.IsFrozen && !layer.IsDependent,
                "LAYER_UNAVAILABLE",
                "The retained part layer is unavailable for this native revision.");
        }
        var mcId = McObjectId.FromHandle(dbId.Handle.Value, drawing.ID);
        var result = mcId.IsNull ? null : mcId.GetObjectOfType<Mc3dSolid>();
        ModelDatumPlaneRevisionState354.Need(
            result is not null &&
            result.ID == mcId &&
            ModelHistoryEditGuard.CurrentRepresentation(
                result, state, tx, cancel) == dbId,
            "OBJECT_IDENTITY_MISMATCH",
            "The selected representation does not match one actual current native part.");
        return result!;
    }

    /// <summary>
    /// The EntityRef carries the normalized representation handle. The part's native parameters are
    /// passed through from its native property, and the fixed scope string states what the record
    /// covers.
    /// </summary>
    internal static ModelDatumPlaneRevisionRead354 Describe(
        ModelDatumPlaneRevisionState354.Snapshot value,
        string bridge,
        string document) => new(
        new EntityRef(bridge, document, Validation.NormalizeHandle(value.Part.Representation.Handle.ToString())),
        value.Part.Body.ID.ToString(),
        value.Part.Body.LastPartItemID.ToString(),
        value.Token,
        value.Datum.Read,
        value.Mirrors,
        value.Downstream,
        value.Part.Parameters.GetProperty("native"),
        "native_fixed_oriented_plane_and_same_part_sketch_profile_feature_or_mirror_consumers; owned_inputs_in_actual_local_frame; source_links_and_source_geometry_retained; generated_edge_markers_and_private_solver_internals_not_durable_identity",
        value.Sketches,
        value.DirectConsumers);

    /// <summary>
    /// Builds one ModifyArguments with no edits and a read-only operation name, so the shared
    /// capture runs without any edit. Results follow the order of planeIds, and a repeated id
    /// yields a repeated entry.
    /// </summary>
    internal static ModelDatumPlaneRevisionRead354[] Read(string bodyHandle,
        string[] planeIds, Arguments args, DocumentState state,
        Transaction tx, Action cancel)
    {
        var body = Body(bodyHandle, state, tx, cancel, false);
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var modify = new ModifyArguments(
            args.BridgeId, args.DocumentId,
            args.ExpectedRevision,
            "readonly_datum_revision_metadata",
            "Millimeters",
            Array.Empty<EditSpec>());
        var results = new List<ModelDatumPlaneRevisionRead354>();
        foreach (var requested in planeIds)
        {
            cancel();
            var plane = ModelDatumPlaneState353.Resolve(
                requested, owner, cancel);
            results.Add(Describe(
                ModelDatumPlaneRevisionState354.Capture(
                    body,
                    plane,
                    modify,
                    state,
                    tx,
                    cancel),
                args.BridgeId,
                args.DocumentId));
        }
        return results.ToArray();
    }
}
