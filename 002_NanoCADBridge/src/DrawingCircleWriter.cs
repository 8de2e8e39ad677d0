/*
 * Handles three circle edits on the active drawing: adding a driving radial constraint to a native
 * Circle, changing that driver and rebuilding the solids whose extrusions project the circle, and
 * extruding the circle into a new solid. Preflight and Execute both begin with Resolve, which
 * checks the document context and the circle and pairs its Teigha entity with the MultiCAD object
 * of the same handle. RadiusPlan, Attached and FindConstraint check the drawing constraint
 * network, and Consumers and BindConsumer trace each consuming body from projection to extrusion.
 * Execute writes natively, then opens fresh transactions in VerifySource and VerifyConsumers to
 * compare the result with what was captured beforehand. Every rule check goes through Need, which
 * throws DomainException with an error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;
/// <summary>Editable drawing Circle through its native radial driver and native-solid consumers.</summary>
internal static partial class DrawingCircleWriter
{
    /// <summary>
    /// Only detects a DrawingCircleEdit somewhere in the list; Preflight and Execute then cast
    /// args.Operations.Single(), so any list that is not exactly one operation throws there.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is DrawingCircleEdit);
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable analysis that once Need returns, its
    /// condition held, so a value checked as non-null inside the condition can be dereferenced
    /// afterwards without "!".
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// Tolerance is the larger of 1e-7 absolute and 1e-9 relative to b: for b = 10 it is 1e-7, for
    /// b = 1,000,000 it is 1e-3. A NaN or infinite value on either side never matches.
    /// </summary>
    private static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= Math.Max(1e-7, Math.Abs(b) * 1e-9);
    /// <summary>
    /// Opens the block table read-only in the caller's transaction and returns the model-space
    /// record id; callers use it both as an owner check and for enumeration.
    /// </summary>
    private static Teigha.DatabaseServices.ObjectId Model(Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tx) =>
        ((Teigha.DatabaseServices.BlockTable)tx.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead))[Teigha.DatabaseServices.BlockTableRecord.ModelSpace];
    private static void Layer(Teigha.DatabaseServices.Entity entity, Teigha.DatabaseServices.Transaction tx)
    {
        var state = (Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(entity.LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
        // A locked, off, frozen or dependent layer rejects both the source circle and any
        // consuming solid.
        Need(!state.IsLocked && !state.IsOff && !state.IsFrozen && !state.IsDependent, "LAYER_UNAVAILABLE", "Source or consuming body layer is unavailable.");
    }
    /// <summary>
    /// Runs the read-only checks of Execute without writing anything; return values are discarded,
    /// so only a thrown exception signals rejection. A null cancel becomes a no-op delegate.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action? cancel = null)
    {
        // Only inspects assemblies already in the AppDomain and loads nothing; names compare
        // case-insensitively.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var edit = (DrawingCircleEdit)args.Operations.Single();
        var source = Resolve(edit, state, tx);
        // For extrude_drawing_circle only Resolve runs; consumers are bound only for
        // set_drawing_radius, because only that action rebuilds existing bodies.
        if (edit.Action is "add_drawing_radius" or "set_drawing_radius") RadiusPlan(source, edit, cancel ?? (() => { }));
        if (edit.Action == "set_drawing_radius") Consumers(source, state, tx, cancel ?? (() => { }));
    }
    /// <summary>
    /// Snapshot taken at resolve time: center is stored with Z forced to 0, and radius and layer
    /// name become the baseline that VerifySource compares against after writing.
    /// </summary>
    private sealed record Source(Teigha.DatabaseServices.ObjectId Id, McObjectId Native, McDocument Sheet, Point3 Center, double Radius, string Layer);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Source Resolve(DrawingCircleEdit edit, DocumentState state, Teigha.DatabaseServices.Transaction tx)
    {
        var db = state.Document.Database;
        var model = Model(db, tx);
        // Requires Model Space to be the current space, because Consumers and VerifyConsumers
        // enumerate only model space.
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var body = McDocument.ActiveDocument;
        var sheet = McDocumentsManager.GetActiveSheet();
        // The MultiCAD active document and the Teigha document must be the same named file,
        // compared after full-path normalisation and case-insensitively; an unnamed drawing fails
        // here.
        Need(body is not null && sheet is not null && state.Document.IsNamedDrawing && string.Equals(System.IO.Path.GetFullPath(body.Path), System.IO.Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "Matching named drawing required.");
        // Exactly one handle is allowed; Single throws for zero or several.
        var id = CadStructureWriter.Find(db, edit.Handles.Single()); var resolved = (object)tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
        // Exact type equality, so subclasses of Circle are rejected as well.
        Need(resolved.GetType() == typeof(Teigha.DatabaseServices.Circle), "UNSUPPORTED_ENTITY_TYPE", "Use an exact native Circle.");
        var circle = (Teigha.DatabaseServices.Circle)resolved;
        // The circle must be owned directly by model space, lie at Z = 0, have zero thickness and
        // a normal within 1e-9 of +Z.
        Need(circle.OwnerId == model && Math.Abs(circle.Center.Z) < 1e-9 && Math.Abs(circle.Thickness) < 1e-9 && (circle.Normal - Teigha.Geometry.Vector3d.ZAxis).Length < 1e-9, "OUT_OF_SCOPE", "Use a top-level Circle in WCSXY/Z0 with +Z normal and zero thickness.");
        Layer(circle, tx);
        // Guards against the circle having changed since the caller read it: the current radius
        // must match ExpectedRadius within Near's tolerance.
        Need(Near(circle.Radius, edit.ExpectedRadius), "EXPECTED_GEOMETRY_MISMATCH", "Source radius differs from expected_radius.");
        // The MultiCAD id is built from the same handle value in the active document; the next
        // line confirms it resolves to a DbCircle with exactly that id.
        var native = McObjectId.FromHandle(id.Handle.Value, body!.ID);
        var entity = native.GetObjectOfType<DbCircle>(); Need(entity is not null && entity.ID == native, "OBJECT_IDENTITY_MISMATCH", "Circle has no matching native identity.");
        return new Source(id, native, sheet!, new Point3(circle.Center.X, circle.Center.Y, 0), circle.Radius, circle.Layer);
    }
    /// <summary>
    /// Returns every constraint whose first, second or third object is the source circle. The
    /// inventory must report Complete or the call throws; cancel runs once per constraint, and each
    /// info object is disposed after its check.
    /// </summary>
    private static McObjectId[] Attached(Constraints2D manager, Source source, Action? cancel = null)
    {
        var inventory = NativeConstraintInventory.Read(manager, () => new[] { source.Native }, cancel ?? (() => { })); Need(inventory.Complete, "CONSTRAINTS_UNAVAILABLE", "Complete native constraint inventory required.");
        var result = new List<McObjectId>();
        foreach (var id in inventory.Ids) { cancel?.Invoke(); using var info = manager.GetConstraintInfo(id); Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "Constraint details unavailable.");
            if (new[] { info.FirstObject, info.SecondObject, info.ThirdObject }.Any(p => p is not null && p.ObjectId == source.Native)) result.Add(id); }
        return [.. result];
    }
    /// <summary>Mobility of the circle under the planned radius relation, and whether the prior drawing-constraint network could be read.</summary>
    private static (SketchMobilityReport Plan, bool PriorInventoryAvailable) RadiusPlan(Source source, DrawingCircleEdit edit, Action cancel)
    {
        // The manager may be null; that is tolerated only for add_drawing_radius, which can create
        // the network's first driver.
        using var manager = source.Sheet.Get2dConstraintsManager(Constraint2dNetType.DrawingConstraints, source.Sheet.ID, Plane3d.XYPlane);
        Need(manager is not null || edit.Action == "add_drawing_radius", "CONSTRAINTS_UNAVAILABLE", "The drawing constraint network of the driving radius is unavailable.");
        // When a manager exists, it must belong to this sheet and be a drawing-level network with
        // no planar sketch.
        Need(manager is null || manager.DocumentId == source.Sheet.ID && manager.PlanarSketchId.IsNull && manager.ConstraintsNetworkType == Constraint2dNetType.DrawingConstraints, "CONSTRAINT_SCOPE_MISMATCH", "Wrong constraint network.");
        // The target radius is edit.Radius, or the current radius when none is given. For example,
        // adding a driver without a radius to an r = 5 circle plans a radius relation of 5.
        var id = source.Id.Handle.ToString(); var radius = edit.Radius ?? source.Radius; var spec = new SketchConstraintSpec("radius", id, null, null, null, radius, null, null, null, null);
        // The curve describes the circle as it is now (current radius), while the spec carries the
        // target radius.
        var curve = new SketchConstraintCurve(id, "circle", null, null, new Point2(source.Center.X, source.Center.Y), source.Radius, 0, null, null, null, null, null);
        // For add, the new radius is passed as a proposed relation, and any constraint already
        // attached rejects the edit when the network is readable. The second value is false when
        // no network could be read.
        if (edit.Action == "add_drawing_radius") { if (manager is not null) Need(Attached(manager, source, cancel).Length == 0, "OUT_OF_SCOPE", "Source already has drawing constraints."); return (SketchMobility.Plan([curve], [], [spec], true, cancel: cancel), manager is not null); }
        var constraint = FindConstraint(manager!, source, edit, cancel);
        return (SketchMobility.Plan([curve], [new SketchMobilityRelation(constraint.ToString(), spec, null)], null, true, cancel: cancel), true);
    }
    /// <summary>
    /// Returns the driver only when the selected radius is the sole constraint on the circle, its
    /// expression is unchanged, its stored value equals the current radius, and no other drawing
    /// variable's expression refers to its name.
    /// </summary>
    private static McObjectId FindConstraint(Constraints2D manager, Source source, DrawingCircleEdit edit, Action? cancel = null)
    {
        var attached = Attached(manager, source, cancel);
        // Constraint ids are compared as strings, ignoring case, against edit.ConstraintId.
        Need(attached.Length == 1 && attached[0].ToString().Equals(edit.ConstraintId, StringComparison.OrdinalIgnoreCase), "OUT_OF_SCOPE", "The source must have only the exact selected driving radius; other attached constraints are outside this initial scope.");
        using var info = manager.GetConstraintInfo(attached[0]);
        Need(info is not null && info.Type == ConstraintType.Radius && info.FirstObject.ObjectId == source.Native && !info.VarId.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "Selected relation is not the source circle's driving radius.");
        Need(info.VarExpression == edit.ExpectedExpression, "EXPECTED_EXPRESSION_MISMATCH", "Driver expression changed.");
        using var variables = DrawingVariablesAccess.Manager(source.Sheet);
        // The driver variable's value must already equal the circle's radius, so a driver that
        // disagrees with the geometry is never edited.
        Need(variables is not null && variables.GetVariableValue(info.VarId, out var value) && Near(value, source.Radius), "CONSTRAINT_VALUE_UNAVAILABLE", "Native driver value must match the current circle radius.");
        var all = variables.GetAllVariables(); Need(all is not null, "VARIABLES_UNAVAILABLE", "Complete native variable inventory required.");
        ModelInventoryBudget.Ids(all, cancel); var dependencies = new ModelInventoryBudget(cancel);
        Need(!string.IsNullOrWhiteSpace(info.VarName), "VARIABLES_UNAVAILABLE", "Driver name unavailable.");
        // The lookarounds match the name only when no letter, digit or underscore touches it: with
        // driver R1, "R1*2" matches but "R10" and "xR1" do not. Matching ignores case, and each
        // match is limited to 50 ms before RegexMatchTimeoutException.
        var driven = new Regex(@"(?<![\p{L}\p{N}_])" + Regex.Escape(info.VarName) + @"(?![\p{L}\p{N}_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        foreach (var variable in all.Where(id => id != info.VarId))
        {
            // Each other variable must expose an expression of at most 8192 characters; anything
            // else rejects the whole edit.
            var details = variables.GetVariableInfo(variable); Need(details is not null && details.Expression is not null && details.Expression.Length <= 8192, "VARIABLES_UNAVAILABLE", "Variable expression unavailable or too large.");
            dependencies.Add(new { id = variable.ToString(), name = details.Name, expression = details.Expression });
            // A match means another variable is derived from this driver, and the edit is refused.
            Need(!driven.IsMatch(details.Expression), "OUT_OF_SCOPE", "Other drawing variables depend on this driver; bounded circle update cannot claim their rebuild.");
        }
        return attached[0];
    }
    /// <summary>
    /// Cylinder metrics for a circle extruded by height: volume πr²|h|, centroid at h/2, box from
    /// center ± r and from min(0,h) to max(0,h). Example r = 2, h = -5 gives volume 20π ≈ 62.83,
    /// centroid Z -2.5, box Z from -5 to 0.
    /// </summary>
    private static ModelFeatureOracle.Metrics Expected(Source source, double radius, double height) => new(Math.PI * radius * radius * Math.Abs(height), new Point3(source.Center.X, source.Center.Y, height / 2), new Point3(source.Center.X - radius, source.Center.Y - radius, Math.Min(0, height)), new Point3(source.Center.X + radius, source.Center.Y + radius, Math.Max(0, height)));
    /// <summary>
    /// Everything needed to recognise the same consumer after a rebuild: native ids along the
    /// chain, the history inventory with its last item, and the extrusion's distance, direction and
    /// operation.
    /// </summary>
    private sealed record Consumer(Mc3dSolid Body, Teigha.DatabaseServices.ObjectId Id, PlanarSketch Sketch, ProjectionSketchEnt Projection, ExtrudeFeature Feature, McObjectId ProfileId, McObjectId LastItem, McObjectId[] Contents, double Distance, FeatureExtentDirection Direction, PartFeatureOperation Operation);
    /// <summary>
    /// Follows the chain circle → projection → sketch → profile → extrude feature inside one body's
    /// history. Each link must be unique and owned by that body, so any body whose history
    /// references the circle in another shape is rejected instead of skipped.
    /// </summary>
    private static Consumer BindConsumer(Source source, Mc3dSolid body, Teigha.DatabaseServices.ObjectId id, McObjectId[] contents, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action? cancel = null)
    {
        Need(contents.Length > 0, "HISTORY_UNAVAILABLE", "Consuming model history is empty."); ModelInventoryBudget.Ids(contents, cancel);
        var records = ProjectedHistorySources.Read(body, contents, state, tx, cancel); ProjectedHistorySources.Healthy(contents, records);
        var raw = records.SingleOrDefault(s => s.id.Equals(source.Native.ToString(), StringComparison.OrdinalIgnoreCase));
        Need(raw is not null && raw.projection_ids.Length == 1, "OUT_OF_SCOPE", "This circle must have one exact source projection in each consuming body.");
        // SingleOrDefault also throws if more than one projection in the history takes the circle
        // as its source.
        var projection = contents.Select(v => v.GetObjectOfType<ProjectionSketchEnt>()).SingleOrDefault(p => p is not null && p.SrcObjectID == source.Native);
        Need(projection is not null && projection.ID.ToString() == raw.projection_ids[0], "OBJECT_IDENTITY_MISMATCH", "Native circle projection is not the selected drawing source.");
        McObjectId host = projection.HostSketchID;
        var sketch = host.GetObjectOfType<PlanarSketch>(); Need(sketch is not null && sketch.HostSolidID == body.ID && !sketch.IsInEditMode && contents.Contains(sketch.ID), "OBJECT_IDENTITY_MISMATCH", "Source sketch does not belong to the consuming body.");
        var profiles = contents.Select(v => v.GetObjectOfType<SketchProfile>()).Where(p => p is not null && p.ParentSketchID == sketch.ID).ToArray(); Need(profiles.Length == 1, "OUT_OF_SCOPE", "Source sketch must have one native profile.");
        var features = contents.Select(v => v.GetObjectOfType<ExtrudeFeature>()).Where(f => f is not null && f.ProfileID == profiles[0].ID).ToArray(); Need(features.Length == 1, "OUT_OF_SCOPE", "Source profile must drive one native extrusion feature.");
        var feature = features[0];
        // Only distance extrusions from 0.001 to 1,000,000 with no taper, no second distance, a
        // single positive or negative direction and a union or cut operation are accepted.
        Need(feature.HostSolidID == body.ID && feature.Extent == ExtrudeParamExtType.Dist && feature.Distance >= .001 && feature.Distance <= 1000000 && Near(feature.Angle, 0) && Near(feature.Distance2, 0) && feature.Direction is FeatureExtentDirection.Positive or FeatureExtentDirection.Negative && feature.PartOperation is PartFeatureOperation.Union or PartFeatureOperation.Cut, "OUT_OF_SCOPE", "Circle consumer must be a healthy untapered join/cut distance extrusion.");
        var solid = (Teigha.DatabaseServices.Solid3d)tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead); Layer(solid, tx);
        ModelFeatureOracle.Read(solid);
        return new Consumer(body, id, sketch, projection, feature, profiles[0].ID, body.LastPartItemID, contents, feature.Distance, feature.Direction, feature.PartOperation);
    }
    /// <summary>
    /// Scans every model-space entity, keeps only Solid3d entities that map to a MultiCAD Mc3dSolid
    /// whose history contains the source circle's id, and binds each one; one unsupported consumer
    /// rejects the whole set_drawing_radius edit. Cancellation is checked once per entity.
    /// </summary>
    private static List<Consumer> Consumers(Source source, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        var results = new List<Consumer>();
        foreach (Teigha.DatabaseServices.ObjectId id in (Teigha.DatabaseServices.BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), Teigha.DatabaseServices.OpenMode.ForRead))
        {
            cancel(); if (tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.Solid3d) continue;
            var body = McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID).GetObjectOfType<Mc3dSolid>();
            if (body is null) continue; var contents = ModelInventoryBudget.History(body, cancel); if (!contents.Contains(source.Native)) continue;
            results.Add(BindConsumer(source, body, id, [.. contents], state, tx, cancel));
        }
        return results;
    }
    private static void VerifySource(Source source, DocumentState state, double radius)
    {
        // A new transaction after native writes reads the updated database. It is never committed,
        // because it only reads.
        using var tx = state.Document.Database.TransactionManager.StartTransaction(); var circle = (Teigha.DatabaseServices.Circle)tx.GetObject(source.Id, Teigha.DatabaseServices.OpenMode.ForRead);
        // Radius is compared with the target value, while center and layer must still equal what
        // Resolve captured.
        Need(Near(circle.Radius, radius) && Near(circle.Center.X, source.Center.X) && Near(circle.Center.Y, source.Center.Y) && Near(circle.Center.Z, 0) && circle.Layer == source.Layer, "NATIVE_GEOMETRY_MISMATCH", "Source circle radius, center or layer differs from the request.");
    }
    /// <summary>
    /// Re-identifies each previously bound consumer after the write and returns freshly bound
    /// Consumer records for the report.
    /// </summary>
    private static List<Consumer> VerifyConsumers(Source source, DocumentState state, IEnumerable<Consumer> bodies, Action? cancel = null)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // Model-space ids are captured once; each body then scans this array and opens every
        // entity in it.
        var ids = ((Teigha.DatabaseServices.BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), Teigha.DatabaseServices.OpenMode.ForRead)).Cast<Teigha.DatabaseServices.ObjectId>().ToArray();
        var result = new List<Consumer>();
        foreach (var body in bodies) { cancel?.Invoke(); var live = ids.Where(id => tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.Solid3d && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == body.Body.ID).ToArray();
            // The live Teigha id may differ from the one bound earlier only if the old id has left
            // model space, so a replaced entity for the same native body is accepted.
            Need(live.Length == 1 && (live[0] == body.Id || !ids.Contains(body.Id)), "OBJECT_IDENTITY_MISMATCH", "Consuming model has no unique current representation.");
            var current = body.Body.ID.GetObjectOfType<Mc3dSolid>(); Need(current is not null, "OBJECT_IDENTITY_MISMATCH", "Consuming native body is unavailable after rebuild.");
            var contents = ModelInventoryBudget.History(current, cancel);
            // The history must hold the same set and count of items and end at the same last item,
            // so the rebuild may not add, drop or reorder the terminal feature.
            Need(contents is not null && contents.Count == body.Contents.Length && contents.ToHashSet().SetEquals(body.Contents) && current.LastPartItemID == body.LastItem, "MODEL_STATE_UNAVAILABLE", "Radius edit changed the consumer history inventory or terminal item.");
            // Rebinding reruns every structural check from BindConsumer on the rebuilt body before
            // its ids and parameters are compared with the earlier snapshot.
            var after = BindConsumer(source, current, live[0], [.. contents], state, tx, cancel);
            Need(after.Sketch.ID == body.Sketch.ID && after.Projection.ID == body.Projection.ID && after.Feature.ID == body.Feature.ID && after.ProfileId == body.ProfileId && Near(after.Distance, body.Distance) && after.Direction == body.Direction && after.Operation == body.Operation, "MODEL_STATE_UNAVAILABLE", "Radius edit changed a consumer's projection, feature, operation or distance.");
            result.Add(after);
        }
        return result;
    }
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Each checkpoint is logged and kept in stage, so an error reports the last phase reached.
        var stage = "preparation"; void mark(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "drawing_circle_checkpoint", 0, next, job.OperationId); }
        EntityRef Ref(Teigha.DatabaseServices.ObjectId id) => new(args.BridgeId, args.DocumentId, id.Handle.ToString());
        // These locals are read by the catch block: started decides between a plain error and
        // WRITE_OUTCOME_UNKNOWN, and constraint is echoed in the error details.
        bool started = false; bool priorConstraintNetworkUnavailable = false; McObjectId constraint = McObjectId.Null, variable = McObjectId.Null; Consumer? created = null;
        // On any exception, a result already recorded by the job is returned as is. Otherwise a
        // DomainException keeps its code, cancellation becomes CANCELLED, and anything else
        // becomes MODEL_UPDATE_FAILED; once started is true, the reply says the outcome is
        // unknown.
        try
        {
            var edit = (DrawingCircleEdit)args.Operations.Single();
            Source source; List<Consumer> bodies;
            // The read phase runs in its own transaction, which is disposed before any native
            // write begins.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) { source = Resolve(edit, state, tx); bodies = edit.Action == "set_drawing_radius" ? Consumers(source, state, tx, job.CheckCancellation) : []; }
            var radius = edit.Radius ?? source.Radius;
            job.CheckCancellation();
            // priorConstraintNetworkUnavailable ends up true only when add_drawing_radius planned
            // without a readable network; it later skips the attached-constraint check and adds a
            // warning.
            SketchMobilityReport? plan = null; if (edit.Action is "add_drawing_radius" or "set_drawing_radius") { bool priorInventoryAvailable; (plan, priorInventoryAvailable) = RadiusPlan(source, edit, job.CheckCancellation); priorConstraintNetworkUnavailable = !priorInventoryAvailable; }
            if (edit.Action == "extrude_drawing_circle")
            {
                // Set just before the first native write; every failure from here on reports an
                // unknown outcome.
                started = true;
                mark("projection_create_before");
                // The new body takes the source circle's layer and goes into the current document
                // before its sketch is created.
                var body = new Mc3dSolid(); body.DbEntity.Layer = source.Layer; body.DbEntity.AddToCurrentDocument();
                // The sketch gets the edit name plus " Sketch" and is hidden with Visibility 0;
                // the profile below is hidden the same way.
                var sketchObject = body.AddPlanarSketch(); sketchObject.Name = edit.Name + " Sketch"; sketchObject.DbEntity.Visibility = 0; McObjectManager.Add2Document(sketchObject.DbEntity);
                sketchObject.SetPlane(Plane3d.XYPlane);
                var projection = sketchObject.ProjectObject(source.Native);
                // The projection must keep the circle as its source and live in the new sketch,
                // which is the same link BindConsumer later requires.
                Need(projection is not null && projection.SrcObjectID == source.Native && projection.HostSketchID == sketchObject.ID, "MODEL_UPDATE_FAILED", "Native projection did not retain the source identity.");
                // Native changes are flushed after projecting and before the profile is built from
                // the projected contour.
                McObjectManager.UpdateAll();
                var profileObject = sketchObject.CreateProfile(); profileObject.DbEntity.Visibility = 0; McObjectManager.Add2Document(profileObject.DbEntity);
                // AutoProcessExternalContours must report success, or there is no closed profile
                // to extrude.
                Need(profileObject.AutoProcessExternalContours(), "MODEL_UPDATE_FAILED", "Projected circle did not produce a closed profile.");
                using (var plane = sketchObject.Plane)
                {
                    var positive = edit.Direction == "positive";
                    // If the world point (0, 0, 1) lies on the plane's negative side, the plane's
                    // normal points toward -Z, so the requested direction is inverted. For
                    // example, "positive" on such a plane becomes FeatureExtentDirection.Negative,
                    // keeping the direction relative to world +Z.
                    if (plane.SignedDistanceTo(new Point3d(0, 0, 1)) < 0) positive = !positive;
                    // Distance must be present for this action; a null value throws here. The
                    // taper angle is 0, which BindConsumer also requires.
                    var feature = body.AddExtrudeFeature(profileObject.ID, edit.Distance!.Value, 0, positive ? FeatureExtentDirection.Positive : FeatureExtentDirection.Negative);
                    Need(feature is not null, "MODEL_UPDATE_FAILED", "Native extrusion failed.");
                    feature.Name = edit.Name;
                    McObjectManager.UpdateAll();
                    using var tx = state.Document.Database.TransactionManager.StartTransaction();
                    // Finds the Teigha Solid3d that maps to the new MultiCAD body; exactly one
                    // must exist.
                    var ids = ((Teigha.DatabaseServices.BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), Teigha.DatabaseServices.OpenMode.ForRead)).Cast<Teigha.DatabaseServices.ObjectId>().Where(id => tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.Solid3d && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == body.ID).ToArray();
                    Need(ids.Length == 1, "OBJECT_IDENTITY_MISMATCH", "New body has no unique native representation.");
                    var after = ModelInventoryBudget.History(body, job.CheckCancellation);
                    // The new body must pass the same consumer checks as an existing one, and it
                    // is added to bodies so VerifyConsumers checks it again.
                    created = BindConsumer(source, body, ids[0], [.. after], state, tx, job.CheckCancellation); bodies.Add(created);
                }
            }
            else
            {
                started = true;
                mark("constraint_write_before");
                // This manager is built differently from the one in RadiusPlan, so the next line
                // repeats the sheet and network-type checks on it.
                using var manager = new Constraints2D(Plane3d.XYPlane);
                Need(manager.DocumentId == source.Sheet.ID && manager.PlanarSketchId.IsNull && manager.ConstraintsNetworkType == Constraint2dNetType.DrawingConstraints, "CONSTRAINT_SCOPE_MISMATCH", "Wrong constraint network.");
                if (edit.Action == "add_drawing_radius")
                {
                    // When planning found no network, there was no prior inventory to check, so
                    // the empty-network check is skipped and a warning is added to the result
                    // instead.
                    if (!priorConstraintNetworkUnavailable) Need(Attached(manager, source, job.CheckCancellation).Length == 0, "OUT_OF_SCOPE", "Source already has drawing constraints.");
                    constraint = manager.AddDimRadial(source.Native);
                    Need(!constraint.IsNull, "MODEL_UPDATE_FAILED", "Native radius creation failed.");
                }
                else
                {
                    constraint = FindConstraint(manager, source, edit, job.CheckCancellation);
                    // The value update and the solve must both report success.
                    Need(manager.SetConstraintParamValue(constraint, radius) && manager.ApplyAllConstraints(), "MODEL_UPDATE_FAILED", "Native radius update or solve failed.");
                }
                McObjectManager.UpdateAll();
                // Rereads the written constraint after the update to confirm it is a radius on the
                // source circle with a variable.
                using var info = manager.GetConstraintInfo(constraint); Need(info is not null && info.Type == ConstraintType.Radius && info.FirstObject.ObjectId == source.Native && !info.VarId.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "Written radius has a different source or type.");
                variable = info.VarId; using var variables = DrawingVariablesAccess.Manager(source.Sheet);
                // The stored driver must equal the target radius; with no requested radius, that
                // is the circle's current radius.
                Need(variables is not null && variables.GetVariableValue(variable, out var value) && Near(value, radius), "NATIVE_GEOMETRY_MISMATCH", "Stored driver differs from requested radius.");
            }
            McObjectManager.UpdateAll();
            // Each consumer is rebuilt after the driver changes; any body that is missing or a
            // rebuild returning false fails the edit.
            if (edit.Action == "set_drawing_radius") { foreach (var body in bodies) { job.CheckCancellation(); var current = body.Body.ID.GetObjectOfType<Mc3dSolid>(); Need(current is not null && current.RebuildPart(), "MODEL_UPDATE_FAILED", "Dependent body rebuild rejected."); } McObjectManager.UpdateAll(); }
            mark("verify"); job.CheckCancellation(); VerifySource(source, state, radius); bodies = VerifyConsumers(source, state, bodies, job.CheckCancellation);
            // Swaps in the record rebound by VerifyConsumers so the report uses the post-write
            // ids.
            if (created is not null) created = bodies.Single(c => c.Body.ID == created.Body.ID);
            // Only add and set produce a plan. The network is read again, and the written
            // constraint must be the circle's only attached constraint; for an extrude, constraint
            // stays Null and this block is skipped.
            SketchMobilityReport? mobility = null; if (plan is not null) { using var manager = source.Sheet.Get2dConstraintsManager(Constraint2dNetType.DrawingConstraints, source.Sheet.ID, Plane3d.XYPlane); Need(manager is not null && manager.DocumentId == source.Sheet.ID && manager.PlanarSketchId.IsNull && manager.ConstraintsNetworkType == Constraint2dNetType.DrawingConstraints, "CONSTRAINT_SCOPE_MISMATCH", "Could not verify final ACAD radius scope."); var attached = Attached(manager, source, job.CheckCancellation); Need(attached.Length == 1 && attached[0] == constraint, "CONSTRAINT_SCOPE_MISMATCH", "The resulting native radius scope changed.");
                // The final mobility plan describes the circle at its target radius, unlike the
                // pre-write plan, which used the current radius.
                var id = source.Id.Handle.ToString(); var curve = new SketchConstraintCurve(id, "circle", null, null, new Point2(source.Center.X, source.Center.Y), radius, 0, null, null, null, null, null);
                var relation = new SketchMobilityRelation(constraint.ToString(), new SketchConstraintSpec("radius", id, null, null, null, radius, null, null, null, null), null);
                mobility = SketchMobility.Plan([curve], [relation], null, true, cancel: job.CheckCancellation); }
            // BeginCommit comes after every verification; from this point the catch block prefers
            // any result already recorded by the job.
            job.BeginCommit(); var sourceRef = Ref(source.Id);
            // For an extrude, the modified list is empty and the created list holds the new body;
            // otherwise the source circle and the rebuilt consumers are reported as modified. The
            // constraint and variable ids are null when they were never set.
            var result = Result.Ok(job.OriginalRequestId, new ModifiedEntities(args.OperationId, "committed", false, edit.Action == "extrude_drawing_circle" ? [] : [sourceRef, .. bodies.Select(v => Ref(v.Id))], [], created is null ? [] : [Ref(created.Id)], [], "not_guaranteed", null, null, null, null, null, null, [new DrawingCircleChange(edit.Action, sourceRef, constraint.IsNull ? null : constraint.ToString(), variable.IsNull ? null : variable.ToString(), radius, created is null ? null : Ref(created.Id), created?.Sketch.ID.ToString(), created?.Projection.ID.ToString(), created?.Feature.ID.ToString(), edit.Action == "set_drawing_radius" ? [.. bodies.Select(v => Ref(v.Id))] : [], plan, mobility)], default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default, default), context,
                priorConstraintNetworkUnavailable ? ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                                                     "CONSTRAINT_INVENTORY_INITIALIZED: Prior native inventory was unavailable. The created driver and sole resulting source association were verified; no prior-empty-network claim is made."]
                : ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]);
            // The commit is recorded before the final checkpoint, so a failure while logging still
            // returns the recorded result through the catch block.
            job.RecordCommit(result); mark("commit_recorded"); return result;
        }
        catch (Exception exception) { var committedResult = job.CommittedResult; if (committedResult is not null) return committedResult; var code = exception is DomainException domain ? domain.Error.code : exception is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED"; return job.Error(started ? "WRITE_OUTCOME_UNKNOWN" : code, started ? "Drawing circle operation was not verified; inspect partial source/model changes. No rollback is claimed; inspect the affected source and model before dependent edits." : exception.Message, started ? "unknown" : "not_started", context, new { code, stage, message = exception.Message, details = (exception as DomainException)?.Error.details, constraint_id = constraint.IsNull ? null : constraint.ToString() }) with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] }; }
    }
}
