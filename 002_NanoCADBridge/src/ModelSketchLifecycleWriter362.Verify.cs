/*
 * Reopens the drawing in a new transaction after a sketch lifecycle edit and checks the result.
 * The allowed set of fresh native IDs decides every membership check. It holds the sketch,
 * profile, feature, projections and their sources, initialized sketch objects and loft sections.
 * The checks then branch on the edit kind for sketch creation or a retained sketch, and for
 * profile creation. The feature is checked as loft sections or as a single profile design.
 * Parameters, sources, body display and metadata and Model Space come last. Two ref receipts are
 * filled only on the support and loft paths.
 */
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts; using NanoCAD.Ipc;

namespace NanoCADBridge;
internal static partial class ModelSketchLifecycleWriter362 {
  /// <summary>
  /// Reads the lifecycle back in a fresh transaction. The body keeps its drawing, layer and history;
  /// new construction and history are only the fresh sketch, profile, feature, projections and
  /// initialized sketch objects (membership diagnostic otherwise). A fresh sketch lies on its
  /// requested or attached plane and holds its sources; a retained sketch passes RequireSketch; a
  /// consumed profile passes RequireProfileDesign and keeps its other consumers; a loft verifies
  /// every section (VerifySections); history and variables pass RequireParameters; retained
  /// sources, body display and metadata are unchanged and Model Space gains only new construction.
  /// </summary>
  static (EntityRef Reopened, ModelSketchLifecycleReader362.Snapshot Sketch, ModelProfileLifecycleState340.Snapshot? Profile) VerifyLifecycle(
      ModifyArguments args, DocumentState state, WriteJob job, Binding binding, PlanarSketch? sketch, SketchProfile? profile, HistoryItem? feature,
      NativeSketchInitialization385.Created? nativeCreated, SketchPlaneSpec? supportedFrame, SketchConstraintCurve[]? supportedSourceCurves,
      List<McObjectId> projections, ref ModelSketchNativeSupport396? supportReceipt, ref ModelProfileConsumed446[]? consumedReceipt446) {
    // The job's cancellation check is passed to every reader and loop below.
    Action cancel = job.CheckCancellation;
    Need(sketch is not null, "MODEL_STATE_UNAVAILABLE", "The native sketch was not returned.");
    // A feature can only be checked against a profile, so a feature without one fails here.
    Need(feature is null || profile is not null, "MODEL_STATE_UNAVAILABLE", "The consumed native profile was not returned.");
    using var tx = state.Document.Database.TransactionManager.StartTransaction();
    // The drawing is resolved with no expected document, then compared with the binding's drawing.
    McDocument drawing = ModelFeatureReorderState345.Scope(state, tx, null);
    Need(drawing.ID == binding.Drawing.ID, "DOCUMENT_CONTEXT_MISMATCH", "The native drawing document changed during the lifecycle.");
    ObjectId representation = ModelHistoryEditGuard.CurrentRepresentation(binding.Body, state, tx, cancel);
    var solid = tx.GetObject(representation, OpenMode.ForRead) as Solid3d;
    // The body must have the exact Solid3d type, be nonempty, be owned by the Model Space block
    // and stay on its original layer.
    Need(solid is not null && solid.GetType()==typeof(Solid3d) && !solid.IsNull && solid.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database, tx) && solid.Layer==binding.Layer,
      "INVALID_GEOMETRY", "The lifecycle left no unique nonempty top-level native body representation on its layer.");
    var reopened = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(representation.Handle.ToString()));
    var resolvedSketch = ModelSketchLifecycleReader362.Capture(binding.Body, sketch, state, tx, cancel);
    // The profile capture exists only when a profile was returned, and the later checks treat a
    // null capture as a failure.
    var resolvedProfile = profile is null ? null : ModelProfileLifecycleState340.Capture(profile, binding.Body, state, tx, cancel, true, null, true);
    // Fresh native objects the edit may add.
    var allowed = new HashSet<McObjectId>{ sketch.ID };
    if (profile is not null) allowed.Add(profile.ID);
    if (feature is not null) allowed.Add(feature.ID);
    // Projection sources enter the allowed set because projecting them adds them to the history.
    allowed.UnionWith(projections); allowed.UnionWith(ModelSketchLifecycleMembership366.ProjectionSources(resolvedSketch, cancel)); // their sources join the history with them, as for loft sections
    if (nativeCreated is not null) { allowed.UnionWith(nativeCreated.ObjectIds); allowed.UnionWith(nativeCreated.ConstraintIds); allowed.UnionWith(nativeCreated.DimensionIds); allowed.UnionWith(nativeCreated.VariableIds); }
    // Adds the loft section objects of the binding.
    AllowSections(binding, allowed, cancel);
    var contents = ModelInventoryBudget.History(binding.Body, cancel).ToArray();
    var construction = ModelProfileDiscovery348.ConstructionIds(binding.Owner, cancel);
    // Passes when the before set is kept and every extra ID is allowed; otherwise it throws with a
    // diagnostic of the sets.
    void Membership(string scope, McObjectId[] before, McObjectId[] after) {
      if (before.All(after.Contains) && after.Where(id => !before.Contains(id)).All(allowed.Contains)) return;
      throw new DomainException("SKETCH_OWNERSHIP_MISMATCH", "The lifecycle added or removed native " + scope + " beyond its own fresh construction.",
        details: ModelSketchLifecycleMembership366.Describe(scope, before, after, allowed, binding.Body.ID, sketch.ID, profile?.ID, feature?.ID, binding.Drawing, binding.Owner, state, tx, cancel));
    }
    Membership("history", binding.Contents, contents);
    Membership("construction", binding.Construction, construction);
    // Only sketch creation checks the fresh sketch's name, plane, projections and curves; any
    // other edit goes to RequireSketch.
    if (binding.Edit is ModelSketchCreate362 creation) {
      Need(sketch.Name==creation.Name && sketch.DbEntity.Layer==binding.Layer && sketch.DbEntity.Document?.ID==binding.Owner.ID,
        "SKETCH_OWNERSHIP_MISMATCH", "The fresh native sketch lost its name, layer or owner document.");
      // An attached support frame takes precedence over the requested plane.
      var frame = supportedFrame ?? creation.Plane!;
      Need(Same(resolvedSketch.Plane.Origin, frame.Origin) && Same(resolvedSketch.Plane.XAxis, frame.XAxis) && Same(resolvedSketch.Plane.YAxis, frame.YAxis),
        "SKETCH_GEOMETRY_MISMATCH", "The fresh native sketch is not on its requested or attached plane.");
      // Set equality: a missing or extra projection both fail.
      Need(resolvedSketch.Projections.Ids.ToHashSet().SetEquals(projections), "SKETCH_OWNERSHIP_MISMATCH",
        "The fresh native sketch does not hold exactly its retained source and part projections.");
      var curves = ModelSketchLifecycleReader362.Curves(resolvedSketch, cancel);
      var expected = supportedSourceCurves ?? binding.Additions.Select(source => source.Curve).ToArray();
      // Every expected curve must match some sketch curve, and extra sketch curves are allowed.
      Need(expected.All(curve => curves.Any(actual => DrawingProfileGeometry.Same(curve, actual))), "SKETCH_GEOMETRY_MISMATCH",
        "A projected source curve is missing from the fresh native sketch.");
      if (creation.NativeGeometry is not null) {
        Need(nativeCreated is not null, "MODEL_STATE_UNAVAILABLE", "The native sketch initialization result is unavailable.");
        NativeSketchInitialization385.VerifyCreated(sketch, creation.NativeGeometry, nativeCreated, state, tx, cancel);
      }
      if (binding.Support is not null) {
        var attached = ModelSketchSupportState396.RequireAttached(binding.Support, binding.Body, binding.Owner, sketch, cancel);
        Need(supportedFrame is not null && ModelSketchSupportState396.SamePhysical(attached, supportedFrame), "SKETCH_SUPPORT_CHANGED",
          "The fresh sketch's native support frame moved after attachment.");
        // The support receipt is written only after the attached frame is confirmed unmoved.
        supportReceipt = ModelSketchSupportState396.Describe(binding.Support, binding.Body, binding.Owner, attached, sketch);
      }
    } else RequireSketch(binding, resolvedSketch, binding.Edit is ModelSketchProfileCreate362 ? profile : null, feature, cancel);
    if (binding.Edit is ModelSketchProfileCreate362 profileCreation) {
      // The fresh profile must be nonempty, keep its requested name, have the sketch as parent and
      // be listed in the sketch's membership.
      Need(profile is not null && resolvedProfile is not null && profile.ParentSketchID==sketch.ID && !profile.IsEmpty && profile.Name==profileCreation.Name &&
        resolvedSketch.Containing.Contains(profile.ID), "PROFILE_OWNERSHIP_MISMATCH", "The fresh native profile is not a nonempty selection on its retained sketch.");
    }
    if (feature is not null) {
      // FeatureProfile must return the exact consumed profile, and the feature must follow the
      // binding's last model item.
      Need(feature.HostSolidID==binding.Body.ID && contents.Contains(feature.ID) && feature.Status.ToString()=="Ok" && !feature.IsSuppressed &&
        feature.OrderObjBefore==binding.Views.LastModelItem && FeatureProfile(feature)==profile!.ID, "PROFILE_OWNERSHIP_MISMATCH",
        "The new native feature is not a healthy consumer of the exact profile after the retained predecessor.");
      var dependencies = ((McEntity)feature).GetDependsOn(false, false);
      // Every path or axis reference of the binding must be among the feature's dependencies.
      Need(dependencies is not null && FeatureReferences(binding).All(dependencies.Contains), "OBJECT_IDENTITY_MISMATCH",
        "The new native feature does not depend on its exact retained path or axis.");
      // A loft is checked per section, which yields the consumed-profile receipt; any other
      // feature is checked against a single profile design.
      if (feature is LoftFeature loft) consumedReceipt446 = VerifySections(binding, loft, resolvedProfile!, resolvedSketch, contents, state, tx, cancel);
      else {
        // The two flags come from whether the stored sketch and profile had null host ids before
        // the edit.
        RequireProfileDesign(binding.Profile!.Stored, resolvedProfile!.Stored, binding.Sketch!.Stored.GetProperty("host_solid_id").ValueKind==JsonValueKind.Null,
          binding.Profile.Stored.GetProperty("profile_host_solid_id").ValueKind==JsonValueKind.Null, true, cancel);
        if (binding.Consumers is not null) ModelProfileConsumers410.VerifyRetained(binding.Consumers, profile!, binding.Owner, cancel, default, feature.ID);
      }
    }
    // The parameters are captured for the reopened body handle and must be healthy before
    // RequireParameters compares them.
    JsonElement parameters = ModelParameterSnapshot.Capture(new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,reopened.handle,"","",0,null,false,null),state,cancel);
    ModelParameterSnapshot.Healthy(parameters);
    RequireParameters(binding, parameters, sketch, profile, feature, cancel);
    // The sources are read again with the fresh projections, so reactor changes on them are part
    // of the comparison.
    Need(Equal(binding.Sources, Sources(binding.SourceHandles, state, tx, drawing, binding.Owner, sketch, resolvedSketch.Projections.Ids, cancel), cancel),
      "PROFILE_SOURCE_CHANGED", "A retained drawing source changed geometry, properties, metadata or reactors.");
    // The body display is rebuilt from the live solid's stored properties and compared with the
    // binding's copy.
    Need(Equal(binding.Display, Wire.Element(EntityAdapter.StoredProperties(solid)), cancel) &&
      Equal(binding.Metadata, ModelProfileElementsState358.Metadata(solid, tx, cancel, true), cancel), "MODEL_STATE_UNAVAILABLE",
      "The lifecycle changed the body's display properties or owned metadata.");
    // Model Space may only swap the body representation and gain rows of the fresh construction.
    var fresh = allowed.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var old = binding.Inventory.EnumerateArray().ToDictionary(row => row.GetProperty("handle").GetString()!, StringComparer.OrdinalIgnoreCase);
    // Both inventories are keyed by handle, ignoring case, and a duplicate handle would throw.
    var now = Inventory(state, tx, drawing, binding.Owner, construction, cancel).EnumerateArray().ToDictionary(row => row.GetProperty("handle").GetString()!, StringComparer.OrdinalIgnoreCase);
    // Only the old body handle may disappear, and only the new body handle may appear without
    // being fresh construction.
    string oldBody = binding.Representation.Handle.ToString(), newBody = representation.Handle.ToString();
    // A new row other than the body must report a containing id that is one of the fresh
    // construction keys.
    Need(old.Keys.All(handle => now.ContainsKey(handle) || handle.Equals(oldBody, StringComparison.OrdinalIgnoreCase)) &&
      now.Where(row => !old.ContainsKey(row.Key)).All(row => row.Key.Equals(newBody, StringComparison.OrdinalIgnoreCase) ||
        row.Value.GetProperty("containing_id").GetString() is { } id && fresh.Contains(id)), "MODEL_STATE_UNAVAILABLE",
      "The lifecycle added or removed an unrelated Model Space object.");
    // The reopened body reference and both captures are returned for the caller's receipt.
    return (reopened, resolvedSketch, resolvedProfile);
  }
}
