/*
 * Finds, builds and re-checks the native 3D bodies that use selected drawing curves as sketch
 * profile sources. Consumers scans model space for solids whose history touches a selected source,
 * and passes each one to BindBody. BindBody sorts the body's history into a sweep, revolve,
 * processed or simple-extrusion route and records the links in a Consumer. CreateProfile builds a
 * new body from the selection and binds it the same way. VerifyModels takes Consumers recorded
 * before a source edit, binds each body again and requires that the links and fingerprints still
 * match. Every check goes through Need with an error code, so any mismatch stops the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using G = NanoCAD.Contracts.DrawingProfileGeometry;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
  /// <summary>
  /// Routes are tried in a fixed order: sweep before revolve, revolve before processed. A history
  /// holding both a sweep and a revolution therefore takes the sweep route. Only the final simple
  /// route is checked here item by item. Its Height is the signed extrusion distance in the source
  /// workplane's sense.
  /// </summary>
  private static DrawingProfileWriter.Consumer BindBody(
    Multicad.Mc3D.Mc3dSolid body,
    Teigha.DatabaseServices.ObjectId id,
    Dictionary<string, DrawingProfileWriter.Source> selected,
    DocumentState state,
    Transaction tx,
    Action cancel)
  {
    // history is the body's full list of native ids. The arrays below keep only the ids that
    // resolve to each feature type.
    List<McObjectId> history = ModelInventoryBudget.History(body, cancel);
    ProjectionSketchEnt[] projections = history.Select(v => v.GetObjectOfType<ProjectionSketchEnt>()).Where(v => v != null).ToArray();
    PlanarSketch[] sketches = history.Select(v => v.GetObjectOfType<PlanarSketch>()).Where(v => v != null).ToArray();
    SketchProfile[] profiles = history.Select(v => v.GetObjectOfType<SketchProfile>()).Where(v => v != null).ToArray();
    ExtrudeFeature[] extrusions = history.Select(v => v.GetObjectOfType<ExtrudeFeature>()).Where(v => v != null).ToArray();
    bool sweepPath = history.Any(v => (object)v.GetObjectOfType<ExtrudeAlongPathFeature>() != null);
    if (sweepPath)
    {
      DrawingProfileWriter.RetainedSweepBody bound = CaptureRetainedSweeps(body, id, selected, state, tx, cancel);
      return new DrawingProfileWriter.Consumer(body.ID, id, bound.Sketch, McObjectId.Null, bound.Projections, bound.Sources, 0.0, null, null, bound);
    }
    if (history.Any(v => (object)v.GetObjectOfType<RevolveFeature>() != null))
    {
      DrawingProfileWriter.RevolvedBody revolvedBody = DrawingProfileWriter.ReadRevolved(body, selected, state, tx, cancel);
      // The revolve and processed routes read the Teigha solid and pass it to Layer and
      // ModelFeatureOracle.Read before returning, as the simple route does at its end.
      Solid3d solid3d = (Solid3d) tx.GetObject(id, OpenMode.ForRead);
      DrawingProfileWriter.Layer(solid3d, tx);
      ModelFeatureOracle.Read(solid3d);
      return new DrawingProfileWriter.Consumer(body.ID, id, revolvedBody.Sketch, revolvedBody.Feature, revolvedBody.Projections, revolvedBody.ProfileSources.Append<string>(revolvedBody.AxisSource).ToArray<string>(), 0.0, null, revolvedBody, null);
    }
    // Any of these makes a body processed: more than one extrusion, a drawing view, a placement
    // entry, or a thickness, rectangular pattern, fillet or chamfer feature.
    if ((extrusions.Length > 1 || history.Any(v => (object)v.GetObjectOfType<DrawingView>() != null) || history.Any(new Func<McObjectId, bool>(ModelPlacementHistory.IsPlacement)) || history.Any(v => (object)v.GetObjectOfType<ThicknessFeature>() != null || (object)v.GetObjectOfType<RectangularPatternFeature>() != null || (object)v.GetObjectOfType<FilletFeature>() != null || (object)v.GetObjectOfType<ChamferFeature>() != null)))
    {
      DrawingProfileWriter.ProcessedBody processedBody = DrawingProfileWriter.ReadProcessed(body, selected, state, tx, cancel);
      Solid3d solid3d = (Solid3d) tx.GetObject(id, OpenMode.ForRead);
      DrawingProfileWriter.Layer(solid3d, tx);
      ModelFeatureOracle.Read(solid3d);
      return new DrawingProfileWriter.Consumer(body.ID, id, processedBody.Sketch, processedBody.Feature, processedBody.Projections, processedBody.Sources, processedBody.Height, processedBody, null, null);
    }
    // The simple route needs exactly one sketch, one profile and one extrusion, plus at least one
    // projection. Zero projections is rejected even when the other counts are right.
    DrawingProfileWriter.Need(sketches.Length == 1 && profiles.Length == 1 && extrusions.Length == 1 && projections.Length != 0, "OUT_OF_SCOPE", "Consumer must be one sketch/profile/distance extrusion with explicit source projections.");
    // Keys the selection by native id so projections can be matched to sources. If two selected
    // sources share a Native, ToDictionary throws.
    Dictionary<McObjectId, DrawingProfileWriter.Source> source = selected.Values.ToDictionary<DrawingProfileWriter.Source, McObjectId>(v => v.Native);
    List<DrawingProfileWriter.Source> profileSources = new List<DrawingProfileWriter.Source>();
    PlanarSketch sketch = sketches[0];
    ExtrudeFeature extrusion = extrusions[0];
    // The sketch and the extrusion must both belong to this body, and the sketch must not be open
    // for editing.
    DrawingProfileWriter.Need(sketch.HostSolidID == body.ID && !sketch.IsInEditMode && extrusion.HostSolidID == body.ID, "OBJECT_IDENTITY_MISMATCH", "Consumer history owner mismatch.");
    foreach (ProjectionSketchEnt projection in projections)
    {
      // This check runs before the indexer on the next line, so the lookup cannot miss.
      DrawingProfileWriter.Need(projection.HostSketchID == sketch.ID && source.TryGetValue(projection.SrcObjectID, out DrawingProfileWriter.Source _), "INCOMPLETE_PROFILE_SELECTION", "Include all source curves of each consuming profile.");
      profileSources.Add(source[projection.SrcObjectID]);
    }
    HashSet<McObjectId> sourceIds = profileSources.Select<DrawingProfileWriter.Source, McObjectId>(s => s.Native).ToHashSet<McObjectId>();
    // Two projections of the same source shrink the set below the projection count and are
    // rejected.
    DrawingProfileWriter.Need(sourceIds.Count == projections.Length, "OUT_OF_SCOPE", "Duplicate projections are outside this simple profile scope.");
    // The history must hold exactly these ids: sources, projections, body, sketch, profile and
    // extrusion. Example: two sources and two projections give a set of 8.
    HashSet<McObjectId> expectedHistory = sourceIds.Concat<McObjectId>(projections.Select<ProjectionSketchEnt, McObjectId>(p => p.ID)).Concat<McObjectId>(new McObjectId[4]
    {
      body.ID,
      sketch.ID,
      profiles[0].ID,
      extrusion.ID
    }).ToHashSet<McObjectId>();
    // The count comparison also rejects a history list that holds the same id twice, which
    // SetEquals alone would accept.
    DrawingProfileWriter.Need(history.Count == expectedHistory.Count && expectedHistory.SetEquals((IEnumerable<McObjectId>) history), "OUT_OF_SCOPE", "Additional history features or sketch contents are outside the supported consumer scope.");
    // Source curves are left out of the health check. Every other history entry must resolve as a
    // HistoryItem whose Status is Ok and which is not suppressed.
    DrawingProfileWriter.Need(history.Where<McObjectId>((Func<McObjectId, bool>) (v => !sourceIds.Contains(v))).All<McObjectId>((Func<McObjectId, bool>) (v =>
    {
      HistoryItem item = v.GetObjectOfType<HistoryItem>();
      return (object) item != null && item.Status.ToString() == "Ok" && !item.IsSuppressed;
    })), "MODEL_STATE_UNAVAILABLE", "Consumer history is not healthy.");
    // Accepted extrusions: extent Dist, distance from 0.001 to 1,000,000 inclusive, no taper
    // angle, no second distance, operation Join, and direction 1 or 2.
    bool flag = extrusion.Extent.ToString() == "Dist" && extrusion.Distance >= 1.0 / 1000.0 && extrusion.Distance <= 1000000.0 && G.Near(extrusion.Angle, 0.0) && G.Near(extrusion.Distance2, 0.0) && ((FeatureEntity) extrusion).PartOperation.ToString() == "Join" && (extrusion.Direction == (FeatureExtentDirection) 1 || extrusion.Direction == (FeatureExtentDirection) 2);
    DrawingProfileWriter.Need(flag, "OUT_OF_SCOPE", "Consumer must be one untapered positive/negative distance extrusion.");
    // Direction 1 keeps the sign and direction 2 flips it, and the sketch-to-workplane orientation
    // is applied as well. Example: distance 5, orientation -1, direction 2 gives 5 × -1 × -1 = 5.
    double num = extrusion.Distance * DrawingWorkplaneNative.Orientation(sketch, profileSources[0].Workplane) * (extrusion.Direction == (FeatureExtentDirection) 1 ? 1.0 : -1.0);
    Solid3d solid = (Solid3d) tx.GetObject(id, OpenMode.ForRead);
    DrawingProfileWriter.Layer(solid, tx);
    ModelFeatureOracle.Read(solid);
    return new DrawingProfileWriter.Consumer(body.ID, id, sketch.ID, extrusion.ID, projections.Select<ProjectionSketchEnt, McObjectId>(p => p.ID).ToArray<McObjectId>(), profileSources.Select<DrawingProfileWriter.Source, string>(s => s.Curve.Id).ToArray<string>(), num, null, null, null);
  }

  /// <summary>
  /// Walks every entity in the model block record and checks for cancellation at each one. A solid
  /// counts as a consumer if its history holds a selected source, a projection of one, or a
  /// revolution whose axis is selected. Entities that are not solids, or that do not map to an
  /// Mc3dSolid, are skipped.
  /// </summary>
  private static List<DrawingProfileWriter.Consumer> Consumers(
    Dictionary<string, DrawingProfileWriter.Source> selected,
    DocumentState state,
    Transaction tx,
    Action cancel)
  {
    HashSet<McObjectId> native = selected.Values.Select<DrawingProfileWriter.Source, McObjectId>(s => s.Native).ToHashSet<McObjectId>();
    List<DrawingProfileWriter.Consumer> consumers = new List<DrawingProfileWriter.Consumer>();
    foreach (ObjectId id in (BlockTableRecord) tx.GetObject(Model(state, tx), OpenMode.ForRead))
    {
      cancel();
      if (tx.GetObject(id, OpenMode.ForRead) is Solid3d)
      {
        // Maps the database handle to a Multicad id in the active document. This lets the Teigha
        // entity and the Mc3dSolid be treated as the same body.
        Mc3dSolid mc3dSolid = McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID).GetObjectOfType<Mc3dSolid>();
        if (mc3dSolid != null)
        {
          List<McObjectId> history = ModelInventoryBudget.History(mc3dSolid, cancel);
          if (history.Any<McObjectId>((Func<McObjectId, bool>) (v => native.Contains(v))) || history.Any<McObjectId>((Func<McObjectId, bool>) (v => { ProjectionSketchEnt objectOfType = v.GetObjectOfType<ProjectionSketchEnt>(); return (object)objectOfType != null && native.Contains(objectOfType.SrcObjectID); })) || history.Any<McObjectId>((Func<McObjectId, bool>) (v => { RevolveFeature objectOfType = v.GetObjectOfType<RevolveFeature>(); return (object)objectOfType != null && native.Contains(objectOfType.Axis.ID); })))
          {
            // The spline check runs only for bodies already found to consume the selection. It
            // fails if any history entry is a selected spline source or projects one.
            HashSet<McObjectId> splineIds = selected.Values.Where<DrawingProfileWriter.Source>((Func<DrawingProfileWriter.Source, bool>) (s => s.Curve.Kind == "spline")).Select<DrawingProfileWriter.Source, McObjectId>((Func<DrawingProfileWriter.Source, McObjectId>) (s => s.Native)).ToHashSet<McObjectId>();
            DrawingProfileWriter.Need(!history.Any<McObjectId>((Func<McObjectId, bool>) (v =>
            {
              if (!splineIds.Contains(v))
              {
                ProjectionSketchEnt objectOfType = v.GetObjectOfType<ProjectionSketchEnt>();
                return (object) objectOfType != null && splineIds.Contains(objectOfType.SrcObjectID);
              }
              return true;
            })), "UNSUPPORTED_SPLINE_CONSUMER", "This drawing Spline component drives a native model whose complete curved-profile preservation is not established by the ordinary drawing consumer adapter. Use the owning native sketch route; the constraint write has not started.");
            // Binding can itself fail through Need, so one out-of-scope consumer stops the whole
            // scan.
            consumers.Add(DrawingProfileWriter.BindBody(mc3dSolid, id, selected, state, tx, cancel));
          }
        }
      }
    }
    return consumers;
  }

  /// <summary>
  /// Builds a new solid on the layer of the first selected source. It adds a hidden sketch on that
  /// source's workplane, projects every non-axis source and creates a closed profile. It then adds
  /// either a revolution or an extrusion, finds the new solid in model space and binds it with
  /// BindBody. As a result, a created body must pass the same scope checks as a found one.
  /// </summary>
  private static DrawingProfileWriter.Consumer CreateProfile(
    NanoCAD.Contracts.DrawingProfileEdit edit,
    DrawingProfileWriter.Binding binding,
    DocumentState state,
    Action cancel)
  {
    Mc3dSolid newBody = new Mc3dSolid();
    ((McEntity) newBody).DbEntity.Layer = binding.Selected.Values.First<DrawingProfileWriter.Source>().Layer;
    ((McDbObject) ((McEntity) newBody).DbEntity).AddToCurrentDocument();
    PlanarSketch sketch = newBody.AddPlanarSketch();
    DrawingProfileWriter.Need(sketch != null, "MODEL_UPDATE_FAILED", "Sketch creation failed.");
    ((HistoryItem) sketch).Name = edit.Name + " Sketch";
    ((McEntity) sketch).DbEntity.Visibility = 0.0;
    McObjectManager.Add2Document((McDbObject) ((McEntity) sketch).DbEntity);
    using (Plane3d plane = DrawingWorkplaneNative.Plane(binding.Selected.Values.First<DrawingProfileWriter.Source>().Workplane))
      sketch.SetPlane(plane);
    // The source whose Curve.Id equals AxisHandle is kept out of the profile. If no source
    // matches, every selected source is projected.
    foreach (DrawingProfileWriter.Source item in binding.Selected.Values.Where<DrawingProfileWriter.Source>((Func<DrawingProfileWriter.Source, bool>) (s => !(s.Curve.Id == edit.AxisHandle))))
    {
      cancel();
      ProjectionSketchEnt projectionSketchEnt = sketch.ProjectObject(item.Native);
      // Each projection must point back to its own source and to this sketch. BindBody relies on
      // these links later.
      DrawingProfileWriter.Need(projectionSketchEnt != null && projectionSketchEnt.SrcObjectID == item.Native && projectionSketchEnt.HostSketchID == ((McObject) sketch).ID, "MODEL_UPDATE_FAILED", "Projection did not retain its exact source/sketch identity.");
    }
    // Pending updates run after all projections are added and before the profile is built from
    // them.
    McObjectManager.UpdateAll();
    SketchProfile profile = sketch.CreateProfile();
    DrawingProfileWriter.Need(profile != null, "MODEL_UPDATE_FAILED", "Profile creation failed.");
    ((McEntity) profile).DbEntity.Visibility = 0.0;
    McObjectManager.Add2Document((McDbObject) ((McEntity) profile).DbEntity);
    // The profile is only accepted if the projected sources close into contours.
    DrawingProfileWriter.Need(profile.AutoProcessExternalContours(), "MODEL_UPDATE_FAILED", "Projected sources did not yield a closed profile.");
    if (edit.Action == "revolve_drawing_profile")
    {
      McGeomParam McGeomParam = new McGeomParam()
      {
        ID = binding.Selected[edit.AxisHandle].Native
      };
      // A missing angle means a full turn: 360 gives 2π ≈ 6.2832. An angle of 90 gives π/2 ≈
      // 1.5708.
      double num = (edit.AngleDegrees ?? 360.0) * Math.PI / 180.0;
      RevolveFeature revolveFeature = ((Mc3dSolid) newBody).AddRevolveFeature(((McObject) profile).ID, McGeomParam, num);
      DrawingProfileWriter.Need(revolveFeature != null, "MODEL_UPDATE_FAILED", "Native revolution creation failed.");
      // Extent, direction and angle are set only when an angle was given. A full turn keeps the
      // values that AddRevolveFeature chose.
      if (edit.AngleDegrees.HasValue)
      {
        revolveFeature.Extent = (RevolveParamExtType) 41;
        revolveFeature.Direction = (FeatureExtentDirection) 1;
        revolveFeature.Angle = num;
      }
      ((HistoryItem) revolveFeature).Name = edit.Name;
    }
    else
    {
      bool flag = edit.Direction == "positive";
      // Flipping the requested sense when the sketch is opposed to the workplane keeps the stored
      // Height in line with edit.Direction. Example: "positive" with orientation -1 uses direction
      // 2, and BindBody computes d × -1 × -1 = +d.
      if (DrawingWorkplaneNative.Orientation(sketch, binding.Selected.Values.First<DrawingProfileWriter.Source>().Workplane) < 0.0)
        flag = !flag;
      HistoryItem historyItem = (HistoryItem) ((Mc3dSolid) newBody).AddExtrudeFeature(((McObject) profile).ID, edit.Distance.Value, 0.0, flag ? (FeatureExtentDirection) 1 : (FeatureExtentDirection) 2);
      DrawingProfileWriter.Need(historyItem != null, "MODEL_UPDATE_FAILED", "Extrusion creation failed.");
      historyItem.Name = edit.Name;
    }
    McObjectManager.UpdateAll();
    using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction())
    {
      // A new transaction looks for the Solid3d whose mapped id equals the new body's id. Exactly
      // one match is required.
      ObjectId[] array = ((BlockTableRecord) tx.GetObject(Model(state, tx), OpenMode.ForRead)).Cast<ObjectId>().Where<ObjectId>((Func<ObjectId, bool>) (id => tx.GetObject(id, OpenMode.ForRead) is Solid3d && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == ((McObject) newBody).ID)).ToArray<ObjectId>();
      DrawingProfileWriter.Need(array.Length == 1, "OBJECT_IDENTITY_MISMATCH", "Created model has no unique native representation.");
      return DrawingProfileWriter.BindBody((Multicad.Mc3D.Mc3dSolid) newBody, array[0], binding.Selected, state, tx, cancel);
    }
  }

  /// <summary>
  /// Rebinds each earlier Consumer in one new transaction and returns the new Consumers in the same
  /// order. The solid is found again by native id. Its ObjectId may change only if the old ObjectId
  /// no longer exists in model space. Links, signed height, the processed and revolved
  /// fingerprints, and the sweep route must all match the earlier binding.
  /// </summary>
  private static List<DrawingProfileWriter.Consumer> VerifyModels(
    IEnumerable<DrawingProfileWriter.Consumer> consumers,
    Dictionary<string, DrawingProfileWriter.Source> selected,
    DocumentState state,
    Action cancel)
  {
    using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction())
    {
      List<DrawingProfileWriter.Consumer> revisedConsumers = new List<DrawingProfileWriter.Consumer>();
      ObjectId[] array = ((BlockTableRecord) tx.GetObject(Model(state, tx), OpenMode.ForRead)).Cast<ObjectId>().ToArray<ObjectId>();
      foreach (DrawingProfileWriter.Consumer before in consumers)
      {
        cancel();
        ObjectId[] matches = array.Where<ObjectId>((Func<ObjectId, bool>) (id => tx.GetObject(id, OpenMode.ForRead) is Solid3d && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == before.Native)).ToArray<ObjectId>();
        DrawingProfileWriter.Need(matches.Length == 1 && (matches[0] == before.Id || !array.Contains<ObjectId>(before.Id)), "OBJECT_IDENTITY_MISMATCH", "Cannot identify a unique current model representation.");
        Mc3dSolid mc3dSolid = before.Native.GetObjectOfType<Mc3dSolid>();
        DrawingProfileWriter.Need(mc3dSolid != null, "OBJECT_IDENTITY_MISMATCH", "Consuming body no longer resolves.");
        DrawingProfileWriter.Consumer consumer = DrawingProfileWriter.BindBody(mc3dSolid, matches[0], selected, state, tx, cancel);
        // Projections and sources are compared as sets, so their order does not matter. Height is
        // compared with G.Near, not exact equality.
        DrawingProfileWriter.Need(consumer.Native == before.Native && consumer.Sketch == before.Sketch && consumer.Feature == before.Feature && consumer.Projections.ToHashSet<McObjectId>().SetEquals((IEnumerable<McObjectId>) before.Projections) && consumer.Sources.ToHashSet<string>().SetEquals((IEnumerable<string>) before.Sources) && G.Near(consumer.Height, before.Height), "OBJECT_IDENTITY_MISMATCH", "Consumer association, height or history changed unexpectedly.");
        // If only one side has a processed body, unchanged stays false and the next Need fails.
        // The revolved and sweep checks below follow the same rule.
        bool unchanged = before.Processed == null && consumer.Processed == null;
        if (before.Processed != null && consumer.Processed != null)
        {
          DrawingProfileWriter.Need(before.Processed.TouchedSketch == consumer.Processed.TouchedSketch, "OBJECT_IDENTITY_MISMATCH", "Selected consuming sketch changed.");
          unchanged = ModelParameterSnapshot.Equivalent(Protected(before.Processed), Protected(consumer.Processed));
        }
        DrawingProfileWriter.Need(unchanged, "MODEL_STATE_UNAVAILABLE", "Ordered feature identities, tail profiles, parameters or planes changed unexpectedly.");
        unchanged = before.Revolved == null && consumer.Revolved == null;
        if (before.Revolved != null && consumer.Revolved != null)
        {
          // Both revolution fingerprints are JSON text and are compared as parsed trees through
          // ModelParameterSnapshot.Equivalent.
          using (JsonDocument beforeDocument = JsonDocument.Parse(before.Revolved.Fingerprint))
          using (JsonDocument afterDocument = JsonDocument.Parse(consumer.Revolved.Fingerprint))
            unchanged = ModelParameterSnapshot.Equivalent(beforeDocument.RootElement, afterDocument.RootElement);
        }
        DrawingProfileWriter.Need(unchanged, "MODEL_STATE_UNAVAILABLE", "Revolution axis association or ordered history changed unexpectedly.");
        DrawingProfileWriter.Need(before.RetainedSweeps == null == (consumer.RetainedSweeps == null), "OBJECT_IDENTITY_MISMATCH", "The native shared-sketch sweep binding route changed during the source edit.");
        if (before.RetainedSweeps != null && consumer.RetainedSweeps != null)
          DrawingProfileWriter.VerifyRetainedSweeps(before.RetainedSweeps, consumer.RetainedSweeps, before.Id, consumer.Id, cancel);
        revisedConsumers.Add(consumer);
      }
      return revisedConsumers;
    }

    // Prepares a processed fingerprint for comparison. When the touched sketch is not the body's
    // main sketch, the geometry field is removed from each tail extrusion built on the touched
    // sketch. Changes to that geometry then do not fail the check. Every other field, and the
    // whole fingerprint when the two sketches are the same, is still compared.
    JsonElement Protected(DrawingProfileWriter.ProcessedBody value)
    {
      JsonNode source = JsonNode.Parse(value.Fingerprint);
      if (value.TouchedSketch != value.Sketch)
      {
        foreach (JsonNode entry in source["tail"].AsArray())
        {
          // The sketch id in the fingerprint is matched against the id's ToString form, ignoring
          // letter case.
          if (entry["kind"].GetValue<string>() == "extrusion" && entry["sketch"].GetValue<string>().Equals(value.TouchedSketch.ToString(), StringComparison.OrdinalIgnoreCase))
            entry.AsObject().Remove("geometry");
        }
      }
      return NanoCAD.Contracts.Wire.Element(source);
    }
  }
}
