/*
 * Performs one native sketch, profile or forming-feature edit (sweep, revolution or loft) on a
 * top-level millimetre Model Space solid, then checks that nothing outside the allowed changes
 * moved. Resolve reads everything the edit depends on inside a read transaction and packs it into
 * a Binding snapshot: body, history contents, parameters, view followers, retained sources, a
 * Model Space inventory and the selected sketch, profile or loft sections. Execute resolves once
 * to size the receipt, resolves again just before the first setter and compares the two, then
 * opens an undo tracker, writes, rebuilds and runs VerifyLifecycle before and after closing the
 * tracker. The Require* helpers compare before and after JSON observations with only named,
 * identity-bound fields removed. Any failure after writing starts is reported as an unknown
 * outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Multicad; using Multicad.DatabaseServices; using Multicad.DatabaseServices.StandardObjects; using Multicad.Geometry; using Multicad.Mc3D;
using Teigha.DatabaseServices; using Teigha.Geometry; using Teigha.Runtime;
using NanoCAD.Contracts; using NanoCAD.Ipc;
using Exception = System.Exception;
using Point3d = Multicad.Geometry.Point3d; using Vector3d = Multicad.Geometry.Vector3d; using Line3d = Multicad.Geometry.Line3d;

namespace NanoCADBridge;
internal static partial class ModelSketchLifecycleWriter362 {
  /// <summary>
  /// The DoesNotReturnIf(false) attribute tells nullable flow analysis that the condition holds
  /// after the call, so checks such as `entity is not null` inside Need narrow the type for the
  /// following lines.
  /// </summary>
  static void Need([DoesNotReturnIf(false)] bool value, string code, string message) => ModelSketchLifecycleReader362.Need(value, code, message);
  /// <summary>
  /// The string identity used in every JSON comparison and receipt field; several comparisons below
  /// match these keys ordinal-ignore-case.
  /// </summary>
  static string Key(McObjectId id) => id.ToString();
  /// <summary>
  /// Structural JSON equivalence used by all before/after checks; the cancel callback is passed
  /// through so long comparisons can be cancelled.
  /// </summary>
  static bool Equal(JsonElement a, JsonElement b, Action cancel) => ModelProfileRebindState349.Equivalent(a, b, cancel);
  /// <summary>
  /// Per-axis absolute tolerance of 1e-7: (1,2,3) and (1,2,3.00000005) are the same, while
  /// (1,2,3.0000002) is not.
  /// </summary>
  static bool Same(Point3 a, Point3 b) => Math.Abs(a.X - b.X) <= 1e-7 && Math.Abs(a.Y - b.Y) <= 1e-7 && Math.Abs(a.Z - b.Z) <= 1e-7;
  /// <summary>
  /// True when any operation is one of the five lifecycle kinds; Resolve additionally requires
  /// exactly one operation.
  /// </summary>
  internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit =>
    edit is ModelSketchCreate362 or ModelSketchProfileCreate362 or ModelProfileSweep362 or ModelProfileRevolution411 or ModelProfileLoft446);

  /// <summary>
  /// Runs the full Resolve validation and discards the Binding; a missing cancel callback becomes a
  /// no-op.
  /// </summary>
  internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
    Resolve(args, state, tx, cancel ?? (() => {}));

  /// <summary>
  /// Returns the caller's expected last history item for each request kind; Resolve compares it
  /// with the body's current LastPartItemID as an optimistic concurrency check, and any other kind
  /// throws INVALID_ARGUMENT.
  /// </summary>
  static string Last(EditSpec edit) => edit switch {
    ModelSketchCreate362 item => item.ExpectedLastItemId,
    ModelSketchProfileCreate362 item => item.ExpectedLastItemId,
    ModelProfileSweep362 item => item.ExpectedLastItemId,
    ModelProfileRevolution411 item => item.ExpectedLastItemId,
    ModelProfileLoft446 item => item.ExpectedLastItemId,
    _ => throw new DomainException("INVALID_ARGUMENT","Unknown sketch lifecycle request.")
  };
  /// <summary>
  /// Reads the single consumed profile from a sweep, revolve or loft feature; any other history
  /// item throws PROFILE_OWNERSHIP_MISMATCH.
  /// </summary>
  static McObjectId FeatureProfile(HistoryItem feature) => feature switch {
    ExtrudeAlongPathFeature item => item.ProfileID,
    RevolveFeature item => item.ProfileID,
    LoftFeature item => item.ProfileID,
    _ => throw new DomainException("PROFILE_OWNERSHIP_MISMATCH","Unsupported exact-profile forming feature.")
  };
  /// <summary>
  /// Combines a binding's path curves with its revolution axis when one is present, giving just the
  /// paths when Axis is null.
  /// </summary>
  static McObjectId[] FeatureReferences(Binding binding) =>
    binding.Paths.Concat(binding.Axis is null ? Array.Empty<McObjectId>() : new[] { binding.Axis.Native }).ToArray();
  /// <summary>
  /// Lists every non-erased Model Space entry as a row with handle, runtime type name, owner handle
  /// and, when the entry maps to one of the allowed native ids in either the drawing or the owner
  /// document, that id as containing_id. Execute compares two of these inventories, so any added,
  /// removed or re-owned entity between the two resolves is detected.
  /// </summary>
  static JsonElement Inventory(DocumentState state, Transaction tx,McDocument drawing, McDocument owner, McObjectId[] allowed, Action cancel) {
    var model = (BlockTableRecord)tx.GetObject(ModelFeatureReorderState345.Model(state.Document.Database, tx), OpenMode.ForRead);
    var rows = new List<object>();
    // Each row is charged to the budget before it is kept, and the budget is given the cancel
    // callback.
    var budget = new ModelInventoryBudget(cancel);
    foreach (ObjectId id in model) {
      cancel(); if (id.IsErased || id.IsEffectivelyErased) continue; var entity = tx.GetObject(id, OpenMode.ForRead); string? key = null;
      // DistinctBy on document ID avoids probing the same document twice when the drawing is also
      // the owner; the first match wins.
      foreach (McDocument document in new[] { drawing, owner }.DistinctBy(doc => doc.ID)) {
        var native = McObjectId.FromHandle(id.Handle.Value, document.ID);
        if (allowed.Contains(native)) { key = Key(native); break; }
      }
      var row = new
      {
        handle = id.Handle.ToString(),
        dxf_name = entity.GetType().FullName,
        owner_id = entity.OwnerId.IsNull ? null : entity.OwnerId.Handle.ToString(),
        containing_id = key
      };
      budget.Add(row); rows.Add(row);
    }
    // Rows are sorted by handle, case-insensitively, so two inventories of the same Model Space
    // serialize identically regardless of enumeration order.
    return Wire.Element(rows.OrderBy(row => Wire.Element(row).GetProperty("handle").GetString(), StringComparer.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Builds one observation row per retained source handle: geometry, stored properties, native
  /// metadata and reactor observation relative to the sketch and its projections. Handles are
  /// deduplicated and sorted case-insensitively first, so "1A" and "1a" count once and input order
  /// does not affect the result.
  /// </summary>
  static JsonElement Sources(IEnumerable<string> handles, DocumentState state, Transaction tx, McDocument drawing, McDocument owner,
                             PlanarSketch? sketch, McObjectId[] projections, Action cancel) {
    var rows = new List<object>(); var budget = new ModelInventoryBudget(cancel);
    foreach (string handle in handles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)) {
      cancel();
      // A handle that cannot be found or is not an Entity fails the Need below, because the cast
      // yields null.
      ObjectId entityId = CadStructureWriter.Find(state.Document.Database, handle);
      Entity? entity = tx.GetObject(entityId, OpenMode.ForRead) as Entity;
      // Sources must still be owned directly by the Model Space record, so an entity that moved
      // into a block or was erased is rejected.
      Need(entity is not null && entity.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database, tx), "PROFILE_SOURCE_UNAVAILABLE", "A retained source is absent from current top-level Model Space.");
      McObjectId native = McObjectId.FromHandle(entityId.Handle.Value, drawing.ID);
      Need(!native.IsNull, "OBJECT_IDENTITY_MISMATCH", "A retained source has no exact drawing-native identity.");
      // Only the geometry property of the detailed description is kept; properties are taken
      // separately from the stored entity.
      var detail = EntityAdapter.Detail(entity, EntityAdapter.Summary(entity, entity.OwnerId, "", "", false), CancellationToken.None, false, true, true);
      JsonElement geometry = Wire.Element(detail).GetProperty("geometry");
      var row = Wire.Element(new {
        handle = entityId.Handle.ToString(), provenance_id = Key(native),
        geometry, properties = EntityAdapter.StoredProperties(entity),
        native_metadata = ModelProfileElementsState358.Metadata(entity, tx, cancel, false),
        reactor_observation = ModelProfileElementsState358.SourceReactors(
          entity, native, drawing, owner, sketch?.ID ?? McObjectId.Null, projections, tx, cancel)
      });
      budget.Add(row); rows.Add(row);
    }
    return Wire.Element(rows);
  }
  /// <summary>
  /// Validates the single request and captures the complete Binding that Execute writes against and
  /// later compares. The checks run in order: request shape, units and space, loaded MultiCAD
  /// assemblies, the selected body and its layer, the expected last item, healthy parameters, then
  /// the per-kind inputs (plane and sources, sketch token, profile token, paths, axis or loft
  /// sections). The collected source handles, construction IDs, consumers and inventory complete
  /// the snapshot.
  /// </summary>
  static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel) {
    Need(args.Operations.Length==1 && Handles(args), "INVALID_OPERATION_ORDER", "Supply one native sketch/profile/forming lifecycle operation.");
    // Request units, target space and the database INSUNITS must all be millimetres / model; any
    // other combination is OUT_OF_SCOPE.
    Need(args.Units=="Millimeters" && args.TargetSpace=="model" && state.Document.Database.Insunits==UnitsValue.Millimeters,"OUT_OF_SCOPE","Use the named Millimeters Model Space part.");
    // Only checks assemblies already present in the AppDomain; nothing is loaded here, so an
    // unloaded MultiCAD fails with CAPABILITY_UNAVAILABLE.
    var assemblies=AppDomain.CurrentDomain.GetAssemblies().Select(value => value.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
    Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
    McDocument drawing = ModelFeatureReorderState345.Scope(state, tx, null);
    EditSpec edit = args.Operations[0];
    // Single() throws when the edit carries zero or several handles; Execute's catch then reports
    // MODEL_SKETCH_LIFECYCLE_FAILED.
    ObjectId representation = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single());
    DBObject selected = tx.GetObject(representation, OpenMode.ForRead);
    // The runtime type must be exactly Solid3d, not a derived type, and the entity must sit
    // directly in Model Space.
    Need(selected.GetType()==typeof(Solid3d) && selected.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE","Select an existing top-level native part representation.");
    // The handle is mapped to a native ID in the drawing document; the body must resolve to an
    // Mc3dSolid with that same ID and be the body's current representation, so stale or secondary
    // representations are refused.
    McObjectId body = McObjectId.FromHandle(representation.Handle.Value, drawing.ID);
    Mc3dSolid bodyObject = body.GetObjectOfType<Mc3dSolid>();
    Need(bodyObject is not null && bodyObject.ID==body && ModelHistoryEditGuard.CurrentRepresentation(bodyObject,state,tx,cancel)==representation,"OBJECT_IDENTITY_MISMATCH","Select the unique current native body representation.");
    Solid3d solid = (Solid3d)selected; var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OpenMode.ForRead);
    Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "The target body layer is unavailable.");
    // Case-insensitive comparison against the request's expected last item; a body whose history
    // grew since the caller read it fails with PRECONDITION_FAILED.
    Need(Key(bodyObject.LastPartItemID).Equals(Last(edit),StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Refresh the selected body's native last_item_id.");
    var owner = ModelProfileDiscovery348.OwnerDocument(bodyObject,state);
    // The history contents captured here are later used to prove that created objects are fresh
    // and to scan existing sweep and loft inputs.
    var contents = ModelInventoryBudget.History(bodyObject, cancel).ToArray();
    // The parameter snapshot is captured for the same single handle and must report healthy; it
    // becomes Binding.Parameters, the baseline for RequireParameters.
    JsonElement parameters = ModelParameterSnapshot.Capture(new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,edit.Handles.Single(),"","",0,null,false,null),state,cancel);
    ModelParameterSnapshot.Healthy(parameters);
    var views = ModelViewFollowers.Resolve(bodyObject,contents,cancel,true);
    // Forming requests also call PrepareInsertion here, with a different flag from the one Execute
    // passes just before inserting the feature.
    if (edit is ModelProfileSweep362 or ModelProfileRevolution411 or ModelProfileLoft446) ModelViewFollowers.PrepareInsertion(views,true);

    ModelSketchLifecycleReader362.Snapshot? primarySketch = null; ModelProfileLifecycleState340.Snapshot? primaryProfile = null;
    var additions = new List<DrawingProfileWriter.Source>(); var path = Array.Empty<McObjectId>(); ModelSketchSupportState396.Binding? support = null;
    DrawingProfileWriter.Source? axis = null;
    var sections = Array.Empty<Section446>();
    var loftRails = Array.Empty<McObjectId[]>();
    // Sketch creation: the support plane is used when a support was captured, otherwise the
    // explicit plane; with neither, INVALID_ARGUMENT is thrown. Native geometry must lie on that
    // plane, and each source handle becomes a Source resolved against it, later projected into the
    // new sketch.
    if (edit is ModelSketchCreate362 creation) {
      if (creation.Support != null) support = ModelSketchSupportState396.Capture(creation.Support,bodyObject,representation,owner,state,tx,args.BridgeId,cancel,true);
      SketchPlaneSpec resolvedPlane=support?.Plane ?? creation.Plane??throw new DomainException("INVALID_ARGUMENT","Supply exactly one native support or explicit sketch plane.");
      if (creation.NativeGeometry!=null) NativeSketchValidation385.RequirePlane(creation.NativeGeometry,resolvedPlane,"native_geometry");
      foreach (string handle in creation.SourceHandles) { cancel(); additions.Add(DrawingProfileWriter.SourceOf(CadStructureWriter.Find(state.Document.Database,handle),state,tx,false,resolvedPlane)); }
    } else if (edit is ModelSketchProfileCreate362 profileCreation) {
      // Profile creation: the target sketch is resolved in the owner document and its token must
      // match the caller's, so any change to peer profiles, geometry or constraints since the
      // caller read it is refused.
      primarySketch = ModelSketchLifecycleReader362.Capture(bodyObject, ModelSketchLifecycleReader362.Resolve(profileCreation.SketchId,owner,cancel), state, tx, cancel);
      Need(primarySketch.Token==profileCreation.ExpectedSketchToken,"PRECONDITION_FAILED","The sketch, peer profiles, geometry, source bindings or observed constraints changed; refresh sketch_ids.");
      // The region point must be finite and lie on the sketch plane: with origin (0,0,0) and
      // normal (0,0,1), the point (5,5,0.00000005) passes because the dot product is below 1e-7,
      // while (5,5,0.001) fails. A NaN coordinate also fails, because the comparison with NaN is
      // false.
      Point3 normal = DrawingWorkplane.Normal(primarySketch.Plane), offs = new(profileCreation.RegionPoint.X-primarySketch.Plane.Origin.X,profileCreation.RegionPoint.Y-primarySketch.Plane.Origin.Y,profileCreation.RegionPoint.Z-primarySketch.Plane.Origin.Z);
      Need(new[]{profileCreation.RegionPoint.X,profileCreation.RegionPoint.Y,profileCreation.RegionPoint.Z}.All(double.IsFinite) && Math.Abs(DrawingWorkplane.Dot(offs,normal))<1e-7,"INVALID_ARGUMENT","Select a finite WCS region point on the actual sketch plane.");
    } else if (edit is ModelProfileLoft446 loft) {
      // Loft: the first section becomes the primary profile and sketch. The rails list holds one
      // chain per guide followed by the optional path as the last chain, and path is their
      // flattened distinct union. An empty profile list fails on sections[0].
      sections = ReadSections(loft, bodyObject, owner, state, tx, cancel);
      primaryProfile = sections[0].Profile; primarySketch = sections[0].Sketch;
      loftRails = loft.GuideHandles.Select(chain => ModelSweepFactory.ResolvePaths(chain,state,tx))
        .Concat(loft.PathHandle is null ? Array.Empty<McObjectId[]>() : new[]{ModelSweepFactory.ResolvePaths(new[]{loft.PathHandle},state,tx)}).ToArray();
      path = loftRails.SelectMany(chain => chain).Distinct().ToArray();
      // Every rail curve must resolve to DbGeometry with the identical native ID.
      foreach (McObjectId native in path) {
        cancel(); var curve = native.GetObjectOfType<DbGeometry>();
        Need(curve is not null && curve.ID == native, "OBJECT_IDENTITY_MISMATCH", "A loft rail must resolve to its exact current native drawing curve.");
      }
    } else {
      // Sweep and revolution share the same (profile, expected sketch, expected token) triple;
      // Item1 to Item3 below refer to these in that order.
      var consumer = edit switch { ModelProfileSweep362 item => (item.ProfileId,item.ExpectedSketchId,item.ExpectedProfileToken), ModelProfileRevolution411 item => (item.ProfileId,item.ExpectedSketchId,item.ExpectedProfileToken), _ => throw new DomainException("INVALID_ARGUMENT","Unknown profile consumer request.") };
      SketchProfile selectedProfile = ModelProfileDiscovery348.Resolve(consumer.Item1, owner, cancel);
      // A sweep or revolution profile and its existing consumers must be healthy at resolution.
      // Execute checks this again just before consuming it.
      ModelProfileConsumerOwnership362.RequireUnused(selectedProfile,owner,cancel);
      // The captured profile's parent sketch ID must equal the expected sketch ID,
      // case-insensitively, and its token must match, otherwise the caller must refresh
      // profile_ids.
      primaryProfile = ModelProfileLifecycleState340.Capture(selectedProfile,bodyObject,state,tx,cancel,true,null,true);
      primarySketch = ModelSketchLifecycleReader362.Capture(bodyObject,primaryProfile.Sketch,state,tx,cancel);
      Need(Key(primaryProfile.Sketch.ID).Equals(consumer.Item2,StringComparison.OrdinalIgnoreCase) && primaryProfile.Token==consumer.Item3,"PRECONDITION_FAILED","The exact profile, parent, selected boundary or source bindings changed; refresh profile_ids.");
      if (edit is ModelProfileSweep362 sweepProfile) {
        path = ModelSweepFactory.ResolvePaths(sweepProfile.PathHandles, state, tx);
        // Duplicate path IDs such as [A,B,A] are rejected, because the distinct count (2) differs
        // from the length (3).
        Need(path.Distinct().Count()==path.Length,"INVALID_ARGUMENT","Sweep path IDs must be distinct.");
        foreach (McObjectId native in path) {
          cancel(); var curve = native.GetObjectOfType<DbGeometry>();
          Need(curve is not null && curve.ID == native, "OBJECT_IDENTITY_MISMATCH", "A retained sweep path must resolve to its actual native drawing curve.");
        }
      } else axis = ModelProfileRevolutionNative411.ResolveAxis((ModelProfileRevolution411)edit,primaryProfile.Plane,drawing,state,tx,cancel);
    }
    // Every sketch this edit touches, primary and each loft section, must pass the write-scope
    // check before any write.
    if (primarySketch is not null) DrawingViewSketchWriteScope282.RequireSupported(primarySketch.Sketch);
    foreach (Section446 section in sections) DrawingViewSketchWriteScope282.RequireSupported(section.Sketch.Sketch);
    // The source set merges history-projected sources, new additions, the primary sketch's
    // projection sources, sweep paths, the revolution axis, loft section sources and loft guides
    // and path. The case-insensitive set collapses duplicate handles.
    var handles = ProjectedHistorySources.Read(bodyObject, contents, state, tx, cancel).Select(source => source.handle)
      .Concat(additions.Select(source => source.Id.Handle.ToString()))
      .Concat(primarySketch?.Projections.Sources.Select(source => source.handle) ?? Array.Empty<string>())
      .Concat(edit is ModelProfileSweep362 selectedSweep ? selectedSweep.PathHandles : Array.Empty<string>())
      .Concat(axis is null ? Array.Empty<string>() : new[]{axis.Id.Handle.ToString()})
      .Concat(sections.SelectMany(section => section.Profile.Sources.Select(source => source.handle)))
      .Concat(edit is ModelProfileLoft446 selectedLoft ? selectedLoft.GuideHandles.SelectMany(chain => chain).Concat(selectedLoft.PathHandle is null ? Array.Empty<string>() : new[]{selectedLoft.PathHandle}) : Array.Empty<string>())
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    // Curves already used by existing sweep and loft features in this body's history are added
    // too, so their state is part of the compared baseline.
    foreach (McObjectId id in contents) {
      cancel();
      var sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
      if (sweep is not null) foreach (McGeomParam param in sweep.GetPath()??new List<McGeomParam>()) AddIfObservableCurve(param.ID);
      var loft = id.GetObjectOfType<LoftFeature>();
      if (loft is not null) {
        if (loft.LoftType==LoftType.ByPath && loft.Path is not null) AddIfObservableCurve(loft.Path.ID);
        for (int rail=0; rail<loft.GuideRailsCount; rail++) foreach (var param in loft.GetGuideRailsParams(rail)??new List<McGeomParam>()) AddIfObservableCurve(param.ID);
      }
    }
    // Silently skips IDs that are null, have handle 0, are not found or are erased. A curve is
    // added only when its handle maps back to the same drawing-native ID, it is a Curve, and it is
    // owned directly by Model Space. Declared after the loop, it still works because C# local
    // functions are visible throughout the method.
    void AddIfObservableCurve(McObjectId native) {
      cancel(); if (native.IsNull || native.Handle==0 || !state.Document.Database.TryGetObjectId(new Handle(native.Handle), out ObjectId curveId) || curveId.IsNull || curveId.IsErased || curveId.IsEffectivelyErased) return;
      if (McObjectId.FromHandle(curveId.Handle.Value,drawing.ID)==native && tx.GetObject(curveId,OpenMode.ForRead) is Curve curve && curve.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx)) handles.Add(curveId.Handle.ToString());
    }
    var sources = Sources(handles,state,tx,drawing,owner,primarySketch?.Sketch,primarySketch?.Projections.Ids??Array.Empty<McObjectId>(),cancel);
    // All construction IDs in the owner document: they mark containing_id in the inventory and let
    // RegisterFresh reject an ID that already existed.
    var construction = ModelProfileDiscovery348.ConstructionIds(owner,cancel);
    // Same-part edge references apply only to sketch creation; the other kinds carry none.
    var references = edit is ModelSketchCreate362 sketchEdit
      ? ModelSketchNativeReferences410.Resolve(sketchEdit.ReferenceIds ?? Array.Empty<string>(), bodyObject,representation,state,args.BridgeId,cancel)
      : Array.Empty<McObjectId>();
    // When a profile is involved, its current consumers are captured and must all belong to this
    // body.
    ModelProfileConsumers410.Snapshot? consumers = primaryProfile is null ? null : ModelProfileConsumers410.Capture(primaryProfile.Profile,owner,cancel);
    if (consumers is not null) ModelProfileConsumers410.RequireBody(consumers,bodyObject);
    return new Binding(edit,bodyObject,drawing,owner,representation,solid.Layer,contents,construction,parameters,
      Wire.Element(EntityAdapter.StoredProperties(solid)), ModelProfileElementsState358.Metadata(solid,tx,cancel,true), Inventory(state,tx,drawing,owner,construction,cancel),
      views,additions.ToArray(),handles.ToArray(),sources,primarySketch,primaryProfile,path,support){NativeReferences=references,Consumers=consumers,Axis=axis,Sections446=sections,LoftRails446=loftRails};
  }
  /// <summary>
  /// Copies a JSON object with the named top-level fields removed; names that are absent are
  /// ignored, and AsObject throws when the value is not an object.
  /// </summary>
  static JsonElement Without(JsonElement value, params string[] fields) {
    var node = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText())!.AsObject();
    foreach (string field in fields) node.Remove(field);
    return Wire.Element(node);
  }
  /// <summary>
  /// Compares a profile's design state before and after, ignoring only fields a forming consumption
  /// may set. For example, acquiredSketch alone removes sketch_host_solid_id and sketch_previous,
  /// while consumed removes dependent_feature_id. Everything else must be equivalent.
  /// </summary>
  static void RequireProfileDesign(JsonElement before, JsonElement after, bool acquiredSketch, bool acquiredProfile,bool consumed, Action cancel) {
    var fields = new List<string>();
    if (acquiredSketch) fields.AddRange(new[]{"sketch_host_solid_id","sketch_previous"});
    if (acquiredProfile) fields.AddRange(new[]{"profile_host_solid_id","profile_previous"});
    if (consumed) fields.Add("dependent_feature_id");
    Need(Equal(Without(before,fields.ToArray()),Without(after,fields.ToArray()),cancel),"PROFILE_GEOMETRY_MISMATCH",
      "Native consumption changed a retained profile's selected geometry, source, parent, support, constraint observation or other relationship.");
  }
  /// <summary>
  /// Checks one object's native metadata. The observation scope must match. When metadata was not
  /// observable before, the raw JSON must be identical. Otherwise both sides are wrapped as
  /// single-element arrays keyed by identity, and Retained permits only the listed additions (for
  /// example a feature or body ID) for that identity.
  /// </summary>
  static void RequireMetadata(JsonElement before, JsonElement after, string identity, string[] added, Action cancel) {
    Need(before.GetProperty("scope").GetString()==after.GetProperty("scope").GetString(),"PROFILE_SOURCE_CHANGED","Native construction owned-metadata observation scope changed.");
    if (!before.TryGetProperty("metadata",out var beforeMetadata)) { Need(before.GetRawText()==after.GetRawText(),"PROFILE_SOURCE_CHANGED","Native construction metadata availability changed."); return; }
    JsonElement Observation(JsonElement observation)=>Wire.Element(new{target_id=identity,id=identity,metadata=observation.GetProperty("metadata"),reactor_observation=observation.GetProperty("reactor_observation")});
    JsonElement comparableBefore=Wire.Element(new[]{Observation(before)}), comparableAfter=Wire.Element(new[]{Observation(after)});
    var comparisonAdditions=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase){{identity,added}};
    if (!ModelProfileSourcePreservation360.Retained(comparableBefore,comparableAfter,identity,new Dictionary<string,string[]>(),
        comparisonAdditions,new HashSet<string>(),new HashSet<string>(),(a,b)=>Equal(a,b,cancel),cancel,out string? reason,out JsonElement retainedBefore,out JsonElement retainedAfter))
      throw new DomainException("PROFILE_SOURCE_CHANGED","Retained native construction owned metadata or unrelated reactors changed.",
        details:ModelProfileSourcePreservation360.Describe(comparableBefore,comparableAfter,retainedBefore,retainedAfter,reason,cancel));
  }

  /// <summary>
  /// Verifies the retained sketch after the write; nothing is checked when the binding has no
  /// sketch, as for sketch creation. acquiredHost means a forming feature was added while the
  /// sketch had no host solid, which legitimately sets host_solid_id and order_before_id. The list
  /// of exempt fields grows as each dedicated check passes, and the remaining stored state must be
  /// equivalent.
  /// </summary>
  static void RequireSketch(Binding before, ModelSketchLifecycleReader362.Snapshot after, SketchProfile? added, HistoryItem? feature, Action cancel) {
    if (before.Sketch is null) return; bool acquiredHost=feature is not null && before.Sketch.Stored.GetProperty("host_solid_id").ValueKind==JsonValueKind.Null;
    var acquired = new List<string>{"profiles"}; if (acquiredHost) acquired.AddRange(new[]{"host_solid_id","order_before_id"});
    var additions = new List<string>(); if (added is not null) additions.Add(Key(added.ID)); if (acquiredHost) additions.Add(Key(before.Body.ID));
    RequireMetadata(before.Sketch.Stored.GetProperty("properties"),after.Stored.GetProperty("properties"),
      Key(after.Sketch.ID),additions.ToArray(),cancel);
    acquired.Add("properties");
    // Membership may only grow by the added profile: before {P1}, after {P1,P2} with P2 as the
    // added profile contained by the sketch passes; after {P2} fails the subset test.
    var oldContains=before.Sketch.Containing.ToHashSet(); var newContains=after.Containing.ToHashSet();
    Need(oldContains.IsSubsetOf(newContains) && newContains.Except(oldContains).All(id => added is not null && id==added.ID && after.Sketch.ContainsObject(id)),
      "SKETCH_OWNERSHIP_MISMATCH", "Unexpected native sketch containing-membership change.");
    acquired.Add("containing");
    Need(Equal(Without(before.Sketch.Stored,acquired.ToArray()),Without(after.Stored,acquired.ToArray()),cancel),"SKETCH_GEOMETRY_MISMATCH","Retained sketch geometry, source bindings, support, metadata or observed constraints changed.");
    JsonElement afterProfiles=after.Profiles; var afterById=afterProfiles.EnumerateArray().ToDictionary(item=>item.GetProperty("profile_id").GetString()!,StringComparer.OrdinalIgnoreCase);
    // Every peer profile must survive with identical display properties. Its metadata may gain
    // only the feature ID, when the feature consumes it, and the body ID, when it newly acquired
    // the host.
    foreach (JsonElement old in before.Sketch.Profiles.EnumerateArray()) {
      cancel(); string identity=old.GetProperty("profile_id").GetString()!;
      Need(afterById.TryGetValue(identity,out JsonElement current),"PROFILE_OWNERSHIP_MISMATCH","A peer profile disappeared from its retained sketch.");
      Need(old.GetProperty("properties").GetRawText()==current.GetProperty("properties").GetRawText(),"PROFILE_SOURCE_CHANGED","Existing native profile display properties changed.");
      bool selected=feature is not null && FeatureProfiles(feature,cancel).Any(id=>identity.Equals(Key(id),StringComparison.OrdinalIgnoreCase));
      bool hostAcquired=feature is not null && old.GetProperty("state").GetProperty("profile_host_solid_id").ValueKind==JsonValueKind.Null &&
        current.GetProperty("state").GetProperty("profile_host_solid_id").GetString()==Key(before.Body.ID);
      var addedMetadata=new List<string>(); if (selected) addedMetadata.Add(Key(feature!.ID)); if (hostAcquired) addedMetadata.Add(Key(before.Body.ID));
      RequireMetadata(old.GetProperty("native_metadata"),current.GetProperty("native_metadata"),identity,addedMetadata.ToArray(),cancel);
      // containing_ids is dropped from both states before the design comparison.
      RequireProfileDesign(Without(old.GetProperty("state"),"containing_ids"),Without(current.GetProperty("state"),"containing_ids"),acquiredHost,hostAcquired,selected,cancel);
    }
    // Any profile ID that appears only after the write must be the one profile this edit created.
    var oldIds=before.Sketch.Profiles.EnumerateArray().Select(item=>item.GetProperty("profile_id").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
    Need(afterById.Keys.Except(oldIds,StringComparer.OrdinalIgnoreCase).All(id=>added is not null && id.Equals(Key(added.ID),StringComparison.OrdinalIgnoreCase)),
      "PROFILE_OWNERSHIP_MISMATCH","An unrelated profile appeared on this sketch.");
  }
  /// <summary>
  /// Compares the full parameter snapshot after the write with the Binding's baseline. Every
  /// earlier history node must still exist and match after Normalize, and every earlier variable
  /// must be retained. Reference changes are allowed only on the new feature and, when a support or
  /// native references were used, on the sketch.
  /// </summary>
  static void RequireParameters(Binding before, JsonElement after, PlanarSketch sketch, SketchProfile? profile, HistoryItem? feature, Action cancel) {
    Need(feature is null || (profile is not null && before.Sketch is not null),"PROFILE_OWNERSHIP_MISMATCH",
      "Forming parameter preservation requires the exact selected profile and immutable parent sketch snapshot.");
    string? selectedProfileId = profile is null ? null : Key(profile.ID);
    Dictionary<string, JsonElement> afterNodes=after.GetProperty("nodes").EnumerateArray().ToDictionary(node=>node.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
    bool FollowsLastModelItem(JsonElement node)=>node.GetProperty("previous").GetString()==Key(before.Views.LastModelItem);
    // The view root is the single view-metadata entry whose previous item is the last model item;
    // Single throws if views exist but none or several match.
    string? viewRoot=before.Views.ViewIds.Length==0?null:before.Views.Metadata.EnumerateArray().Single(FollowsLastModelItem).GetProperty("id").GetString();
    foreach (JsonElement historical in before.Parameters.GetProperty("nodes").EnumerateArray()) {
      cancel(); string id=historical.GetProperty("mc_id").GetString()!;
      Need(afterNodes.TryGetValue(id,out JsonElement current) && Equal(Normalize(historical),Normalize(current),cancel),"MODEL_STATE_UNAVAILABLE","An existing history item changed identity, design parameters, consumer or native order.");
    }
    var afterVariables=after.GetProperty("variables").EnumerateArray().ToDictionary(value=>value.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
    var allowedReferenceChange=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (feature is not null) allowedReferenceChange.Add(Key(feature.ID));
    if (before.Support is not null || before.NativeReferences.Length!=0) allowedReferenceChange.Add(Key(sketch.ID));
    foreach (JsonElement variable in before.Parameters.GetProperty("variables").EnumerateArray()) {
      cancel(); Need(afterVariables.TryGetValue(variable.GetProperty("mc_id").GetString()!,out JsonElement current) &&
        ModelProfileConsumers410.RetainedVariable(variable,current,allowedReferenceChange,cancel),"MODEL_STATE_UNAVAILABLE","An existing native variable, scalar, formula, owner or consumer changed.");
    }
    // Canonicalises a history node before comparison by removing only identity-bound transitions
    // this edit is expected to cause, keeping all other fields exact.
    JsonElement Normalize(JsonElement node) {
      var copy=System.Text.Json.Nodes.JsonNode.Parse(node.GetRawText())!.AsObject();
      var identity=copy["mc_id"]!.GetValue<string>();
      // Dependency arrays are sorted case-insensitively so native reordering alone does not
      // register as a change.
      foreach (string field in new[]{"dependencies","stable_dependencies"})
        if (copy[field] is System.Text.Json.Nodes.JsonArray values) {
          IEnumerable<string> retained=values.Select(id=>id!.GetValue<string>());
          if (before.Support is not null || before.NativeReferences.Length!=0)
            if (identity==Key(before.Body.ID))
              // Adding a native side reference consumes the host even when no
              // geometry input changes.  Ignore only that host reverse edge;
              // every unrelated dependency is strictly preserved.
              retained=retained.Where(id=>!id.Equals(Key(sketch.ID),StringComparison.OrdinalIgnoreCase));
          copy[field]=new System.Text.Json.Nodes.JsonArray(retained.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).Select(id=>(System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(id)!).ToArray());
        }
      // Adding a feature changes the root section display order.
      if (feature is not null && identity==viewRoot) copy["native_order_before_id"]=null;
      // A forming profile adds sketch visibility and profile-edit state to its
      // parent.  Ignore only those identity-bound transitions.
      bool sketchAcquiredHost = feature is not null && before.Sketch!.Stored.GetProperty("host_solid_id").ValueKind==JsonValueKind.Null;
      // These exemptions apply only to the primary sketch and the selected profile. Other loft
      // sections are handled in NormalizeAdditionalSections.
      if (feature is not null && (identity==Key(sketch.ID) || identity==selectedProfileId)) {
        if (sketchAcquiredHost) { copy["host_solid_id"]=null; copy["native_order_before_id"]=null; }
        if (copy["parameters"] is System.Text.Json.Nodes.JsonObject parameters) {
          parameters.Remove("profile_editing");
          // Creating the first retained forward consumer changes the source
          // profile state.  Every other profile field remains strict.
          if (identity==selectedProfileId) {
            parameters.Remove("dependent_feature_id");
            parameters.Remove("ownership");
            parameters.Remove("forward_consumers");
          }
        }
      }
      // For example edge_ids [a,b,c] becomes edge_count 3, so renumbered edges with the same count
      // compare equal.
      if (copy["parameters"] is System.Text.Json.Nodes.JsonObject dependentParameters) {
        // Selected edge IDs are compared by count only; every other
        // parameter remains exact.
        if (dependentParameters["edge_ids"] is System.Text.Json.Nodes.JsonArray edgeIds) {
          dependentParameters["edge_count"]=edgeIds.Count;
          dependentParameters.Remove("edge_ids");
        }
      }
      // On the axis node, the new revolve feature's ID is removed from revolution_axis_ids. Each
      // remaining entry is re-parsed because a System.Text.Json node cannot be attached to a
      // second parent.
      if (feature is Multicad.Mc3D.RevolveFeature && before.Axis is not null && identity==Key(before.Axis.Native) && copy["parameters"] is System.Text.Json.Nodes.JsonObject revolveParameters && revolveParameters["revolution_axis_ids"] is System.Text.Json.Nodes.JsonArray axes)
        revolveParameters["revolution_axis_ids"]=new System.Text.Json.Nodes.JsonArray(axes.Where(id=>id?.GetValue<string>()!=Key(feature.ID)).Select(id=>id is null?null:System.Text.Json.Nodes.JsonNode.Parse(id.ToJsonString())).ToArray());
      // Loft sections beyond the first receive the same exemptions through their own host rules.
      NormalizeAdditionalSections(copy,before,feature);
      return Wire.Element(copy);
    }
  }
  /// <summary>
  /// Proves a newly created object is fresh: its ID is non-null and absent from both the
  /// pre-existing construction IDs and the history contents. An object already resident elsewhere
  /// is refused; one with no document is added to the owner, and the residency is then re-verified.
  /// </summary>
  static void RegisterFresh(McDbObject value, McObjectId identity, Binding binding, Action cancel) {
    cancel(); Need(!identity.IsNull && !binding.Construction.Contains(identity) && !binding.Contents.Contains(identity),"OBJECT_IDENTITY_MISMATCH","Native creation did not return a fresh construction identity.");
    // If the object already has an owner, keep the existing native residency
    // rather than transferring it.
    McDocument? actual=value.Document;
    Need(actual is null || actual.ID==binding.Owner.ID,"SKETCH_OWNERSHIP_MISMATCH","New construction belongs to a different native document; no owner transfer is attempted.");
    if (actual is null) Need(McObjectManager.Add2Document(value,binding.Owner),"SKETCH_OWNERSHIP_MISMATCH","Native construction registration in the explicit actual owner document failed.");
    Need(value.Document!=null && value.Document.ID==binding.Owner.ID,"SKETCH_OWNERSHIP_MISMATCH","New native construction lacks actual verified document residency.");
  }

  /// <summary>
  /// Runs the whole write. The request is resolved twice and the snapshots compared, the receipt
  /// size is bounded, and the native objects are created under an undo tracker. After UpdateAll
  /// (and a rebuild for forming features), VerifyLifecycle runs before and after the tracker is
  /// stopped, and then the commit is recorded. Errors before writing report the specific code;
  /// errors after it report WRITE_OUTCOME_UNKNOWN unless a commit was already recorded.
  /// </summary>
  internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) {
    // stage holds the last checkpoint name and is included in failure diagnostics.
    string stage = "preparation"; Binding? binding = null; McUndoPoint? tracker = null;
    PlanarSketch? sketch=null;
    SketchProfile? profile=null;
    NativeSketchInitialization385.Created? nativeCreated=null;
    var observedNativeInputs=new List<McObjectId>();
    HistoryItem? feature=null;
    var projections=new List<McObjectId>();
    SketchPlaneSpec? supportedFrame=null;
    SketchConstraintCurve[]? supportedSourceCurves=null;
    ModelSketchNativeSupport396? supportReceipt=null;
    ModelProfileConsumed446[]? consumedReceipt446=null;
    // Set only after the tracker starts; from then on any failure is reported as an unknown
    // outcome.
    bool mutationStarted = false;
    void Checkpoint(string value) { stage = value; log.Write(job.Operation, job.OriginalRequestId, "model_sketch362_checkpoint", 0, value, job.OperationId); }
    // Clears the field before stopping, so a second call (for example from the catch block) does
    // nothing even if Stop threw.
    void StopTracker() {
      // Always close/dispose native undo tracking before accepting or rejecting
      // a commit.
      var active=tracker; tracker=null;
      if (active is null) return;
      try { active.Stop(); } finally { active.Dispose(); }
    }
    EntityRef SourceRef(string handle) => new(args.BridgeId,args.DocumentId,handle);
    EntityRef ProjectionRef(ProjectedHistorySources.Source value) => new(args.BridgeId,args.DocumentId,value.handle);
    // Passed to native sketch initialization to record the inputs it observed; they appear in
    // failure diagnostics.
    void Independent(McObjectId id) => observedNativeInputs.Add(id);
    bool FreshOutsideRetained(McObjectId id) => !binding!.Construction.Contains(id) && !binding.Contents.Contains(id);
    bool RetainedProjection(string id) => projections.Select(ModelSketchLifecycleWriter362.Key).Contains(id);
    bool RetainedSketchUnchanged(JsonElement a,JsonElement b)=>Equal(a,b,job.CheckCancellation);
    try {
      // First resolve in its own transaction, which is disposed without committing because it only
      // reads.
      using (var tx=state.Document.Database.TransactionManager.StartTransaction()) binding = Resolve(args,state,tx,job.CheckCancellation);
      // A receipt with the same shape as the committed one, filled with fixed-width identifier and
      // token strings, lets the response size be checked before anything is written.
      JsonElement oldResult = Wire.Element(new ModelSketchOutput362(args.OperationId,"committed",false,
        Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",
        new[]{new ModelSketchChange362(0,binding.Edit.Operation,new EntityRef(args.BridgeId,args.DocumentId,binding.Edit.Handles[0]),
          new EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),Key(binding.Body.ID),Key(binding.Owner.ID),
          "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",new string('F',64),Key(binding.Body.LastPartItemID),binding.SourceHandles.Select(SourceRef).ToArray(),
          true,"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",new('F',64),
          "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",new ModelProfileOwnership348(Key(binding.Owner.ID),Key(binding.Body.ID),
            Key(binding.Body.ID),"native_host_affinity"),null,null,null,null,null,null,null,null)}));
      // Preflight the complete receipt size before any native setter.
      JsonElement newResult = binding.Edit is ModelSketchCreate362 { NativeGeometry: {} geometry }
        ? Wire.Element(new {
            native_objects = geometry.Geometry.Select(g => new NativeSketchCreated385(g.Key,"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",new[]{"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}"})),
            constraint_changes = geometry.Constraints.Select(c => new SketchConstraintChange("{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}","{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",c.Kind,
              "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",c.Second==null?null:"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}","{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",c.Value,null)) })
        : Wire.Element(new { });
      // The receipt, native-geometry receipt, section baseline and a 16384-byte margin must total
      // under 245760 bytes: for example 100000 + 50000 + 20000 + 16384 = 186384 passes. The
      // committed result is checked again later against the same limit.
      Need(JsonSerializer.SerializeToUtf8Bytes(oldResult,Wire.Json).Length +
        JsonSerializer.SerializeToUtf8Bytes(newResult,Wire.Json).Length +
        JsonSerializer.SerializeToUtf8Bytes(SectionBaseline(binding),Wire.Json).Length + 16384 < 245760,
        "RESPONSE_LIMIT_EXCEEDED", "The complete lifecycle receipt exceeds transport bytes.");
      // Second resolve immediately before mutation; every captured part of the baseline must equal
      // the first snapshot, so concurrent edits between the two are refused with
      // PRECONDITION_FAILED.
      using(var tx=state.Document.Database.TransactionManager.StartTransaction()) {
        Binding current=Resolve(args,state,tx,job.CheckCancellation);
        Need(current.Representation==binding.Representation && current.Drawing.ID==binding.Drawing.ID && current.Owner.ID==binding.Owner.ID &&
          Equal(current.Parameters,binding.Parameters,job.CheckCancellation) && Equal(current.Sources,binding.Sources,job.CheckCancellation) &&
          current.Construction.ToHashSet().SetEquals(binding.Construction) && Equal(current.Inventory,binding.Inventory,job.CheckCancellation) &&
          Equal(current.Metadata,binding.Metadata,job.CheckCancellation) && ((current.Consumers is null && binding.Consumers is null) || 
            (current.Consumers is {} currentConsumers && binding.Consumers is {} retainedConsumers && Equal(Wire.Element(currentConsumers),Wire.Element(retainedConsumers),job.CheckCancellation))) &&
          current.Axis?.Native == binding.Axis?.Native &&
          current.Profile?.Token == binding.Profile?.Token &&
          current.Sketch?.Token == binding.Sketch?.Token && Equal(Wire.Element(SectionBaseline(current)),Wire.Element(SectionBaseline(binding)),job.CheckCancellation) &&
          (current.Support is null && binding.Support is null || current.Support is not null && binding.Support is not null && current.Support.Token==binding.Support.Token &&
            Equal(current.Support.Stored,binding.Support.Stored,job.CheckCancellation)), "PRECONDITION_FAILED",
          "Native part/construction/source/support/consumer state changed before the first setter.");
      }
      ModelViewFollowers.CheckStandalone(binding.Body,binding.Views,job.CheckCancellation);
      job.CheckCancellation();
      // The tracker starts before the first setter, so every native change from here on falls
      // under it.
      tracker = new McUndoPoint(false);
      tracker.Start();
      mutationStarted = true;
      if (binding.Edit is ModelSketchCreate362 sketchCreation) {
        Checkpoint("create_native_sketch");
        // A new sketch is created on the body, registered as fresh, then named, put on the body's
        // layer and hidden.
        sketch = binding.Body.AddPlanarSketch();
        Need(sketch is not null,"MODEL_UPDATE_FAILED","Native standalone sketch was not created.");
        RegisterFresh(sketch.DbEntity,sketch.ID,binding,job.CheckCancellation);
        sketch.Name=sketchCreation.Name;
        sketch.DbEntity.Layer=binding.Layer;
        sketch.DbEntity.Visibility=0.0;
        if (binding.Support is not null) {
          // Binding the native support, not merely writing its three-point
          // frame, makes a rebuild move the sketch with the retained host face.
          Checkpoint("bind_actual_part_sketch_support");
          // The support is bound, the sketch is re-found by ID in the owner document, and the
          // attached frame is verified; native geometry is checked again against the frame
          // actually attached.
          sketch.PlanarEntityID = binding.Support.Support;
          sketch.DbEntity.Update();
          _=ModelSketchLifecycleReader362.Resolve(Key(sketch.ID),binding.Owner,job.CheckCancellation);
          supportedFrame=ModelSketchSupportState396.RequireAttached(binding.Support,binding.Body,binding.Owner,sketch,job.CheckCancellation);
          if (sketchCreation.NativeGeometry!=null) NativeSketchValidation385.RequirePlane(sketchCreation.NativeGeometry,supportedFrame,"native_geometry");
          // Sources are transformed into the supported frame only after it is attached.
          if (sketchCreation.SourceHandles.Length!=0) {
            // Separate read transaction used only to turn source handles into curves in the
            // attached frame.
            using var tx=state.Document.Database.TransactionManager.StartTransaction();
            supportedSourceCurves=sketchCreation.SourceHandles.Select(handle=>DrawingProfileWriter.SourceOf(
              CadStructureWriter.Find(state.Document.Database,handle),state,tx,false,supportedFrame).Curve).ToArray();
          }
        } else {
          Need(sketchCreation.Plane is not null,"INVALID_ARGUMENT","The standalone sketch requires an explicit plane.");
          using var workplane=DrawingWorkplaneNative.Plane(sketchCreation.Plane);
          // Without a support, the explicit plane must be accepted by the native sketch.
          Need(sketch.SetPlane(workplane,false),"MODEL_UPDATE_FAILED","Native sketch rejected the explicit source plane and coordinate system.");
          sketch.DbEntity.Update();
        }
        foreach (DrawingProfileWriter.Source source in binding.Additions) {
          job.CheckCancellation();
          Checkpoint("project_retained_source");
          // Each addition is projected into the sketch. A projection must be hosted by this
          // sketch, come from the exact source, not be a pre-existing construction object and
          // appear only once among the projections.
          var projection=sketch.ProjectObject(source.Native,true);
          // Recorded before the check, so a rejected projection still appears in failure
          // diagnostics.
          if (projection is not null && !projection.ID.IsNull) projections.Add(projection.ID);
          Need(projection is not null && projection.HostSketchID==sketch.ID && projection.SrcObjectID==source.Native &&
            !binding.Construction.Contains(projection.ID) && projections.Count(id=>id==projection.ID)==1,
            "SKETCH_OWNERSHIP_MISMATCH","Native sketch did not retain one fresh exact source projection.");
          RegisterFresh(projection.DbEntity,projection.ID,binding,job.CheckCancellation);
          projection.DbEntity.Visibility=0.0;
          projection.DbEntity.Update();
        }
        // Project part edges explicitly and verify the exact edge object.
        foreach (McObjectId reference in binding.NativeReferences) {
          job.CheckCancellation();
          Checkpoint("project_retained_part_reference");
          // Same checks as for source projections, applied to same-part edge references.
          var projection=sketch.ProjectObject(reference,true);
          if (projection is not null && !projection.ID.IsNull) projections.Add(projection.ID);
          Need(projection is not null && projection.HostSketchID==sketch.ID && projection.SrcObjectID==reference && !binding.Construction.Contains(projection.ID) && projections.Count(id=>id==projection.ID)==1,
            "SKETCH_OWNERSHIP_MISMATCH","Native sketch did not retain its exact same-part edge projection.");
          RegisterFresh(projection.DbEntity,projection.ID,binding,job.CheckCancellation);
          projection.DbEntity.Visibility=0.0;
          projection.DbEntity.Update();
        }
        if (sketchCreation.NativeGeometry!=null) {
          // The native geometry's references and the declared references are compared as
          // case-insensitive sets, with null treated as empty.
          Need((sketchCreation.NativeGeometry.ReferenceIds ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(sketchCreation.ReferenceIds ?? Array.Empty<string>()),
            "SKETCH_BINDING_UNAVAILABLE","Initial constraint references must be exactly the declared native sources validated and projected into this sketch.");
          Checkpoint("initialize_native_sketch_geometry");
          nativeCreated=NativeSketchInitialization385.Create(sketch,sketchCreation.NativeGeometry,state,job.CheckCancellation,Independent);
        }
        sketch.DbEntity.Update();
      } else if (binding.Edit is ModelSketchProfileCreate362 profileCreation) {
        // Profile creation: the fresh profile is cleared and must be empty, then the region is
        // toggled by a line through the region point along the sketch normal.
        sketch = binding.Sketch!.Sketch;
        Checkpoint("create_selected_native_profile");
        profile = sketch.CreateProfile();
        Need(profile is not null && profile.ParentSketchID==sketch.ID,"SKETCH_OWNERSHIP_MISMATCH","Native creation returned no profile on the exact retained sketch.");
        RegisterFresh(profile.DbEntity,profile.ID,binding,job.CheckCancellation);
        profile.Name=profileCreation.Name;
        profile.DbEntity.Layer=sketch.DbEntity.Layer;
        profile.DbEntity.Visibility=0.0;
        // Clear must succeed and leave no selected region, so the only region afterwards is the
        // one chosen below.
        Need(profile.Clear() && profile.IsEmpty,"MODEL_UPDATE_FAILED","The fresh native profile did not start with an empty selected region set.");
        Point3 normal=DrawingWorkplane.Normal(binding.Sketch.Plane);
        using var line=new Line3d(new Point3d(profileCreation.RegionPoint.X,profileCreation.RegionPoint.Y,profileCreation.RegionPoint.Z), new Vector3d(normal.X,normal.Y,normal.Z));
        Need(profile.AddOrRemoveRegionByLine(line), "MODEL_UPDATE_FAILED","Native profile did not select the requested bounded WCS region.");
        profile.DbEntity.Update();
      } else if (binding.Edit is ModelProfileSweep362 sweepRequest) {
        // Sweep: the profile's ownership is checked again right before consumption, then the
        // feature is inserted after the retained last model item.
        profile=binding.Profile!.Profile; sketch=binding.Profile.Sketch;
        ModelProfileConsumerOwnership362.RequireUnused(profile,binding.Owner,job.CheckCancellation);
        ModelViewFollowers.PrepareInsertion(binding.Views,false);
        Checkpoint("consume_exact_profile_sweep");
        var sweep=binding.Body.AddExtrudeAlongPathFeature(profile.ID,binding.Paths.Select(id=>new McGeomParam{ID=id}).ToList());
        feature=sweep;
        Need(sweep is not null,"MODEL_UPDATE_FAILED","Native sweep from the exact retained profile was not created.");
        sweep.Name=sweepRequest.Name;
        // "cut" gives Cut and any other value Join; "normal_to_path" gives NormalToPath and any
        // other value DefaultNormal.
        sweep.PartOperation=sweepRequest.PartOperation=="cut"?PartFeatureOperation.Cut:PartFeatureOperation.Join;
        sweep.ProfileOrientation=sweepRequest.Orientation=="normal_to_path"?SweepProfileOrientation.NormalToPath:SweepProfileOrientation.DefaultNormal;
        ModelSweepFactory.SetTaper(sweep,sweepRequest.TaperAngle,true);
        sweep.DbEntity.Update();
        // Reordering is requested only when the feature is not already directly after the last
        // model item; a rejection fails the write.
        if (sweep.OrderObjBefore!=binding.Views.LastModelItem) Need(sweep.SetOrderObjBefore(binding.Views.LastModelItem,false),"MODEL_UPDATE_FAILED","Native sweep rejected its retained predecessor.");
        ModelViewFollowers.CompleteInsertion(binding.Views,sweep.ID);
      } else if (binding.Edit is ModelProfileLoft446 loftRequest) {
        // Loft: every section profile is passed to the loft, with the rails in the order Resolve
        // built them (guides, then the optional path).
        profile=binding.Profile!.Profile; sketch=binding.Profile.Sketch;
        ModelViewFollowers.PrepareInsertion(binding.Views,false);
        Checkpoint("consume_exact_profiles_loft");
        feature=ModelProfileLoftNative446.Append(binding.Body,binding.Sections446.Select(s=>s.Profile.Profile).ToArray(),loftRequest,binding.LoftRails446,job.CheckCancellation);
        if (feature.OrderObjBefore!=binding.Views.LastModelItem) Need(feature.SetOrderObjBefore(binding.Views.LastModelItem,false),"MODEL_UPDATE_FAILED","Native loft rejected its retained predecessor.");
        ModelViewFollowers.CompleteInsertion(binding.Views,feature.ID);
      } else {
        // Revolution: the axis captured in Resolve is required, and the feature is ordered like
        // the sweep.
        ModelProfileRevolution411 revolution=(ModelProfileRevolution411)binding.Edit;
        profile=binding.Profile!.Profile; sketch=binding.Profile.Sketch;
        Need(binding.Axis is not null,"OBJECT_IDENTITY_MISMATCH","The exact retained revolution axis is unavailable.");
        ModelViewFollowers.PrepareInsertion(binding.Views,false);
        Checkpoint("consume_exact_profile_revolution");
        feature=ModelProfileRevolutionNative411.Append(binding.Body,profile,binding.Axis.Native,revolution,job.CheckCancellation);
        if (feature.OrderObjBefore!=binding.Views.LastModelItem) Need(feature.SetOrderObjBefore(binding.Views.LastModelItem,false),"MODEL_UPDATE_FAILED","Native revolution rejected its retained predecessor.");
        ModelViewFollowers.CompleteInsertion(binding.Views,feature.ID);
      }
      // Updates all objects; a forming feature also requires a successful part rebuild followed by
      // a second update.
      Checkpoint("update_native_construction"); McObjectManager.UpdateAll();
      if (feature!=null) { Need(binding.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native forming part rebuild failed."); McObjectManager.UpdateAll(); }
      // The first verification runs while undo tracking is still active.
      var (reopened, resolvedSketch, resolvedProfile)=VerifyLifecycle(args,state,job,binding,sketch,profile,feature,nativeCreated,supportedFrame,supportedSourceCurves,projections,ref supportReceipt,ref consumedReceipt446);
      // BeginCommit comes before the tracker stops, and the second VerifyLifecycle after it; its
      // results replace the first, so the receipt reflects the state after tracking closed.
      Checkpoint("native_lifecycle_verified"); job.CheckCancellation(); job.BeginCommit();
      StopTracker();
      (reopened, resolvedSketch, resolvedProfile)=VerifyLifecycle(args,state,job,binding,sketch,profile,feature,nativeCreated,supportedFrame,supportedSourceCurves,projections,ref supportReceipt,ref consumedReceipt446);
      var target=new EntityRef(args.BridgeId,args.DocumentId,args.Operations[0].Handles.Single());
      // When the reopened representation has a different handle from the requested one, both
      // handles are reported.
      var targetChanged=target.handle!=reopened.handle;
      var modelSketchChange = new ModelSketchChange362(0, binding.Edit.Operation, target, reopened, Key(binding.Body.ID),
          Key(binding.Owner.ID), Key(sketch!.ID), resolvedSketch.Token, Key(binding.Body.LastPartItemID),
          resolvedSketch.Projections.Sources.Select(ProjectionRef).ToArray(), targetChanged,profile==null?null:Key(profile.ID),
          resolvedProfile?.Token,feature==null?null:Key(feature.ID),
          resolvedProfile is null?null:ModelProfileDiscovery348.Ownership(resolvedProfile), nativeCreated?.Objects,nativeCreated?.Changes,
          supportReceipt,feature is RevolveFeature revolve ? Key(revolve.RotationAngleParamVarID) : null,
          binding.Edit is ModelProfileRevolution411 coordinate ? coordinate.AngleDegrees : null, binding.Axis is null ? null : new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(binding.Axis.Id.Handle.ToString())), consumedReceipt446,nativeCreated?.Mobility);
      var output = new ModelSketchOutput362(args.OperationId,"committed",false,new[]{reopened}, targetChanged ? new[]{target} : Array.Empty<EntityRef>(), targetChanged ? new[]{reopened} : Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",new[]{modelSketchChange});
      var warnings=new List<string>{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
        "MODEL_SKETCH_LIFECYCLE: Native sketch/profile IDs and actual ownership are retained. Refresh sketch_ids/profile_ids, body history and variables. Profile sharing preserves all observed forward consumers; sharing is not an implicit transfer. Inspect the engineering result after the meaningful group."};
      NativeSketchRelations410.Baseline? baseline=nativeCreated?.Baseline;
      // Relation-baseline warnings are added only for native geometry creation, where the baseline
      // exists.
      if (baseline is not null && !baseline.Complete) warnings.Add("SKETCH_BASELINE_UNOBSERVED: Geometry-only inputs were retained; the native relation baseline was unavailable, not observed empty or preserved. "+baseline.UnavailableReason);
      if (nativeCreated?.Baseline.PreAddUnavailableReason is not null) warnings.Add("SKETCH_NETWORK_MATERIALIZED: The pre-add relation inventory was unavailable. The fresh network was observed after the first requested relation and before solving; preservation of an unobserved pre-add network is not claimed.");
      // An unavailable constraint inventory is reported as a warning only;
      // the committed result itself remains valid.
      bool constraintInventoryComplete=resolvedSketch.Constraints.GetProperty("constraints_complete").GetBoolean();
      // An incomplete constraint inventory adds a warning but does not fail the committed result.
      if (!constraintInventoryComplete) warnings.Add("SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.");
      Result committed=ModelViewFollowers.WithWarnings(Result.Ok(job.OriginalRequestId, output,context,warnings.ToArray()),
        new[]{binding.Views});
      // The final serialized result must be at most 245760 bytes.
      Need(JsonSerializer.SerializeToUtf8Bytes(committed, Wire.Json).Length <= 245760,"RESPONSE_LIMIT_EXCEEDED","The complete lifecycle result exceeds actual transport bytes.");
      // The commit is recorded before returning, so the catch block can return it if anything
      // fails afterwards.
      job.RecordCommit(committed); Checkpoint("commit_recorded");
      return committed;
    } catch (Exception error) {
      // An exception after the commit was recorded returns the committed result instead of an
      // error.
      var committedResult=job.CommittedResult; if (committedResult is not null) return committedResult;
      // Stopping the tracker is attempted on every failure; a failure to stop is captured and also
      // makes the outcome unknown.
      Exception? stopFailure=null; try { StopTracker(); } catch (Exception item) { stopFailure=item; }
      bool unknown=mutationStarted||stopFailure is not null;
      // DomainException keeps its own code and cancellation becomes CANCELLED; anything else is
      // MODEL_SKETCH_LIFECYCLE_FAILED. The code is replaced by WRITE_OUTCOME_UNKNOWN when unknown.
      string code=error is DomainException typed?typed.Error.code:error is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_LIFECYCLE_FAILED";
      return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code, unknown?
        "Native sketch/profile/forming lifecycle started but remains unverified. Partial construction or feature history may remain; inspect actual state before another dependent write.":
        "Native sketch lifecycle did not start.", unknown?"unknown":"not_started",context, ModelSketchLifecycleDiagnostics362.Capture(code, stage,
        error.Message,binding is null?null:Key(binding.Body.ID),sketch is null?null:Key(sketch.ID),profile is null?null:Key(profile.ID),feature is null?null:Key(feature.ID),
        projections.Select(ModelSketchLifecycleWriter362.Key).ToArray(),new{observed_native_inputs=observedNativeInputs.Select(Key).ToArray(),details=(error as DomainException)?.Error.details},stopFailure?.GetType().Name)) with {
          warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};
    }
  }
  /// <summary>
  /// Immutable snapshot of everything Execute writes against and compares; VerifySections uses a
  /// with-expression to swap in a loft section's sketch, profile and consumers.
  /// </summary>
  sealed record Binding(EditSpec Edit, Mc3dSolid Body, McDocument Drawing, McDocument Owner, ObjectId Representation, string Layer,
      McObjectId[] Contents, McObjectId[] Construction, JsonElement Parameters, JsonElement Display, JsonElement Metadata, JsonElement Inventory,
      ModelViewFollowers.Snapshot Views, DrawingProfileWriter.Source[] Additions, string[] SourceHandles, JsonElement Sources,
      ModelSketchLifecycleReader362.Snapshot? Sketch, ModelProfileLifecycleState340.Snapshot? Profile, McObjectId[] Paths, ModelSketchSupportState396.Binding? Support) {
    /// <summary>
    /// Init-only extras default to empty arrays or null, so kinds that do not set them compare
    /// cleanly.
    /// </summary>
    internal McObjectId[] NativeReferences { get; init; } = Array.Empty<McObjectId>();
    internal ModelProfileConsumers410.Snapshot? Consumers { get; init; }
    internal DrawingProfileWriter.Source? Axis { get; init; }
    internal Section446[] Sections446 { get; init; } = Array.Empty<Section446>();
    internal McObjectId[][] LoftRails446 { get; init; } = Array.Empty<McObjectId[]>();
  }
  /// <summary>
  /// One loft section: its profile and parent sketch snapshots, with the consumers captured in
  /// Resolve.
  /// </summary>
  sealed record Section446(ModelProfileLifecycleState340.Snapshot Profile,ModelSketchLifecycleReader362.Snapshot Sketch,ModelProfileConsumers410.Snapshot? Consumers);
  /// <summary>
  /// Reads the loft sections in request order; index 0 becomes the primary. Each profile's
  /// consumers must belong to the body, and its parent sketch and token must match what the caller
  /// supplied.
  /// </summary>
  static Section446[] ReadSections(ModelProfileLoft446 edit, Mc3dSolid body, McDocument owner, DocumentState state, Transaction tx, Action cancel) {
    var result=new List<Section446>();
    foreach (var selected in edit.Profiles) {
      cancel(); SketchProfile profile=ModelProfileDiscovery348.Resolve(selected.ProfileId,owner,cancel);
      ModelProfileConsumers410.Snapshot consumers=ModelProfileConsumers410.Capture(profile,owner,cancel);
      ModelProfileConsumers410.RequireBody(consumers,body);
      var state348=ModelProfileLifecycleState340.Capture(profile,body,state,tx,cancel,true,null,true);
      Need(Key(state348.Sketch.ID).Equals(selected.ExpectedSketchId,StringComparison.OrdinalIgnoreCase) && state348.Token==selected.ExpectedProfileToken,"PRECONDITION_FAILED",
        "A selected loft profile, exact parent, boundary or source binding changed; refresh every current profile token.");
      var sketch=ModelSketchLifecycleReader362.Capture(body,state348.Sketch,state,tx,cancel);
      result.Add(new(state348,sketch,consumers));
    }
    return result.ToArray();
  }
  /// <summary>
  /// Loft features yield all their section profiles; other forming features yield their single
  /// profile.
  /// </summary>
  static McObjectId[] FeatureProfiles(HistoryItem feature, Action cancel) =>
    feature is LoftFeature loft ? ModelProfileLoftNative446.Profiles(loft,cancel)
      : new[]{FeatureProfile(feature)};
  /// <summary>
  /// Adds each section's profile, sketch, projection IDs, native references, projection sources
  /// and, when set, the sketch's support entity to the given set.
  /// </summary>
  static void AllowSections(Binding binding, HashSet<McObjectId> allowed, Action cancel) {
    foreach (Section446 section in binding.Sections446) {
      cancel(); allowed.Add(section.Profile.Profile.ID); allowed.Add(section.Sketch.Sketch.ID);
      allowed.UnionWith(section.Profile.ProjectionIds); allowed.UnionWith(section.Sketch.Projections.NativeReferences);
      allowed.UnionWith(ModelSketchLifecycleMembership366.ProjectionSources(section.Sketch,cancel));
      if (!section.Sketch.Sketch.PlanarEntityID.IsNull) allowed.Add(section.Sketch.Sketch.PlanarEntityID);
    }
  }
  /// <summary>
  /// Per-section IDs, tokens and consumers; used for the receipt-size estimate and for comparing
  /// the two resolves.
  /// </summary>
  static object SectionBaseline(Binding binding) => binding.Sections446.Select(s=>new{profile_id=Key(s.Profile.Profile.ID),profile_token=s.Profile.Token,sketch_id=Key(s.Sketch.Sketch.ID),sketch_token=s.Sketch.Token,consumers=s.Consumers}).ToArray();
  /// <summary>
  /// For loft features only, applies to non-primary sections the exemptions Normalize gives the
  /// primary. Host and order fields are cleared only when that section's sketch or profile had no
  /// host before.
  /// </summary>
  static void NormalizeAdditionalSections(System.Text.Json.Nodes.JsonObject copy, Binding binding, HistoryItem? feature) {
    if (feature is not LoftFeature) return;
    string identity=copy["mc_id"]!.GetValue<string>();
    foreach (Section446 section in binding.Sections446.Skip(1)) {
      bool sketch=identity==Key(section.Sketch.Sketch.ID), profile=identity==Key(section.Profile.Profile.ID);
      if (!sketch && !profile) continue;
      if (sketch ? section.Sketch.Stored.GetProperty("host_solid_id").ValueKind==JsonValueKind.Null :
        section.Profile.Stored.GetProperty("profile_host_solid_id").ValueKind==JsonValueKind.Null) {
        copy["host_solid_id"]=null; copy["native_order_before_id"]=null;
      }
      if (copy["parameters"] is System.Text.Json.Nodes.JsonObject p) { p.Remove("profile_editing"); if (profile) { p.Remove("dependent_feature_id"); p.Remove("ownership"); p.Remove("forward_consumers"); } }
    }
  }
  /// <summary>
  /// Checks every loft section after the write. Each profile and sketch must keep its ID, be in the
  /// body history, be hosted by the body and be a forward dependency of the loft, and every
  /// projection must be hosted by the same body and sketch. Sketch, design and consumer state are
  /// then compared, and a receipt entry is produced per section.
  /// </summary>
  static ModelProfileConsumed446[]? VerifySections(Binding binding, LoftFeature feature, ModelProfileLifecycleState340.Snapshot primary,
      ModelSketchLifecycleReader362.Snapshot primarySketch, McObjectId[] contents, DocumentState state, Transaction tx, Action cancel) {
    var dependencies=((McEntity)feature).GetDependsOn(false,false); Need(dependencies!=null,"PROFILE_OWNERSHIP_MISMATCH","Native loft dependencies are unavailable.");
    var receipt=new List<ModelProfileConsumed446>();
    for (int i=0; i<binding.Sections446.Length; i++) {
      cancel(); Section446 expected=binding.Sections446[i];
      // Section 0 reuses the primary snapshots already read by VerifyLifecycle; the others are
      // captured again here.
      var selected=i==0?primary:ModelProfileLifecycleState340.Capture(expected.Profile.Profile,binding.Body,state,tx,cancel,true,null,true);
      var selectedSketch=i==0?primarySketch:ModelSketchLifecycleReader362.Capture(binding.Body,expected.Sketch.Sketch,state,tx,cancel);
      Need(selected.Profile.ID==expected.Profile.Profile.ID && selected.Sketch.ID==expected.Sketch.Sketch.ID && contents.Contains(selected.Profile.ID) && contents.Contains(selected.Sketch.ID) &&
        selected.Profile.HostSolidID==binding.Body.ID && selected.Sketch.HostSolidID==binding.Body.ID && dependencies.Contains(selected.Profile.ID) &&
        selected.ProjectionIds.All(id=>contents.Contains(id) && id.GetObjectOfType<ProjectionSketchEnt>() is {} projection && projection.HostSolidID==binding.Body.ID && projection.HostSketchID==selected.Sketch.ID),
        "PROFILE_OWNERSHIP_MISMATCH","A loft section lacks its exact selected-body profile/sketch/projection composition or forward dependency.");
      // Non-primary sections run RequireSketch with the binding's sketch, profile and consumers
      // replaced by that section's own.
      if (i>0) RequireSketch(binding with{Sketch=expected.Sketch,Profile=expected.Profile,Consumers=expected.Consumers},selectedSketch,null,feature,cancel);
      RequireProfileDesign(expected.Profile.Stored,selected.Stored,expected.Sketch.Stored.GetProperty("host_solid_id").ValueKind==JsonValueKind.Null,
        expected.Profile.Stored.GetProperty("profile_host_solid_id").ValueKind==JsonValueKind.Null,true,cancel);
      // The section's earlier consumers must still be present, with the new loft as the only
      // allowed addition.
      ModelProfileConsumers410.VerifyRetained(expected.Consumers,selected.Profile,binding.Owner,cancel,default,feature.ID);
      receipt.Add(new(Key(selected.Profile.ID),Key(selected.Sketch.ID),selected.Token,selectedSketch.Token,ModelProfileDiscovery348.Ownership(selected)));
    }
    return receipt.ToArray();
  }
}
