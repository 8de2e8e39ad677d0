using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelProfileLifecycleWriter340 {
    /// <summary>
    /// Reads the lifecycle outcome back in a fresh transaction: same native document, unchanged
    /// sources, the current nonempty body representation, a healthy parameter state in which every
    /// retained history item and variable is preserved (VerifyRetained), the profile and sketch in
    /// the body's history with this body as host (extrusion route) and the previous history kept
    /// (OwnershipDetails on failure), the reused profile's construction design unchanged apart from
    /// its acquired host and consumer (ConstructionDesign) and its other consumers retained, and the
    /// new extrusion consuming exactly that profile. The body volume must agree between the two
    /// verification passes. Returns the current body reference and profile snapshot.
    /// </summary>
    private static (EntityRef Reference, ModelProfileLifecycleState340.Snapshot Snapshot) VerifiedOutcome(ModifyArguments args,
        Binding binding, DocumentState state, PlanarSketch sketch, SketchProfile profile, ExtrudeFeature? feature,
        McObjectId terminal, Action cancel, ref double observedVolume) {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        Scope(state, tx, binding.NativeDocument);
        VerifySources(binding, state, tx, cancel);
        var representation = ModelHistoryEditGuard.CurrentRepresentation(binding.Body, state, tx, cancel);
        var solid = tx.GetObject(representation, OpenMode.ForRead) as Solid3d;
        Need(solid is not null && solid.GetType() == typeof(Solid3d) && !solid.IsNull, "INVALID_GEOMETRY",
            "The profile lifecycle left no unique nonempty native body representation.");
        var handle = Validation.NormalizeHandle(representation.Handle.ToString());
        var after = ModelParameterSnapshot.Capture(new(args.BridgeId, args.DocumentId, args.ExpectedRevision,
            args.OperationId, args.Units, handle, "", "", 0), state, cancel);
        ModelParameterSnapshot.Healthy(after);
        var consumed = feature is null ? (McObjectId?)null : profile.ID;
        VerifyRetained(binding, after, consumed, cancel);
        var contents = ModelInventoryBudget.History(binding.Body, cancel).ToArray();
        var retained = binding.Contents.All(contents.Contains);
        bool? profilePresent = null, sketchPresent = null, profileOwner = null, sketchOwner = null;
        if (feature is not null) {
            profilePresent = contents.Contains(profile.ID); sketchPresent = contents.Contains(sketch.ID);
            profileOwner = profile.HostSolidID == binding.Body.ID; sketchOwner = sketch.HostSolidID == binding.Body.ID;
        }
        // The extrusion route needs the consumed profile and sketch in this body's history; both
        // routes keep every previous history item and end on the recorded terminal item.
        if (!retained || profilePresent == false || sketchPresent == false || profileOwner == false || sketchOwner == false ||
            (feature is null && binding.Body.LastPartItemID != terminal))
            throw new DomainException("PROFILE_OWNERSHIP_MISMATCH",
                "The profile lifecycle lost retained history or left the profile/sketch outside the selected part.",
                details: OwnershipDetails(binding.Contents, contents, retained, profilePresent, sketchPresent, profileOwner, sketchOwner, cancel));
        Need(profile.ParentSketchID == sketch.ID, "PROFILE_OWNERSHIP_MISMATCH", "The native profile lost its parent sketch.");
        var snapshot = ModelProfileLifecycleState340.Capture(profile, binding.Body, state, tx, cancel, true, null, true);
        if (binding.Profile is not null) {
            var acquired = binding.Profile.Profile.HostSolidID.IsNull || binding.Profile.Sketch.HostSolidID.IsNull;
            Need(snapshot.Profile.ID == binding.Profile.Profile.ID && snapshot.Sketch.ID == binding.Profile.Sketch.ID &&
                ModelParameterSnapshot.Equivalent(ConstructionDesign(binding.Profile.Stored, acquired), ConstructionDesign(snapshot.Stored, acquired)),
                "PROFILE_GEOMETRY_MISMATCH", "Consuming the retained profile changed its contour, parent, sources or bindings.");
            if (binding.Consumers is not null)
                ModelProfileConsumers410.VerifyRetained(binding.Consumers, profile, ((McEntity)profile).DbEntity.Document,
                    cancel, default, feature?.ID ?? default);
        }
        if (feature is not null) {
            Need(feature.ProfileID == profile.ID && feature.HostSolidID == binding.Body.ID && contents.Contains(feature.ID) &&
                feature.Status.ToString() == "Ok" && !feature.IsSuppressed && feature.OrderObjBefore == binding.Views.LastModelItem,
                "MODEL_UPDATE_FAILED", "The native extrusion is not a healthy consumer of the exact profile after the retained predecessor.");
        }
        var volume = after.GetProperty("native").GetProperty("volume").GetDouble();
        // The second pass must observe the same body as the first.
        Need(double.IsNaN(observedVolume) || ModelParameterSnapshot.Near(observedVolume, volume), "MODEL_STATE_UNAVAILABLE",
            "The native body changed between the two lifecycle verifications.");
        observedVolume = volume;
        return (new EntityRef(args.BridgeId, args.DocumentId, handle), snapshot);
    }
}
