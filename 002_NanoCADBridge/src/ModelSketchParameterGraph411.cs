/*
 * Re-solves a parameter edit on a native part body and then checks the result. SolveCore takes the
 * planar sketches in the body's history whose keys are in the affected set. It solves each one
 * only after every other pending sketch whose dependency closure contains it, and fails on a
 * cycle. A sketch that holds constraints goes either through the editor solve, whose pending
 * results are returned, or through ApplyConstraints; the others are only updated. Verify groups
 * the dimensional controls by sketch and recaptures each sketch in a new transaction. It requires
 * each expected value to hold while composition, feature order, member ids, peer constraints,
 * anchors and protected design stay equivalent. Protected, Frame, PeerIntent and
 * MoveProjectionSources rewrite JSON snapshots before comparison, and any storage change that
 * cannot be classified is returned as a warning.
 */
namespace NanoCADBridge;

using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using static ModelParameterSnapshot;
using static NativeSketchClosedProfile;
using static NativeSketchConstraintState385;
using static NativeSketchMembers385;

// AFFECTED-GRAPH SOLVE: solves exactly and only runtime PlanarSketch members whose host history selects the edited model body.
internal static class ModelSketchParameterGraph411
{
    /// <summary>
    /// Forwards to the shared check in NativeSketchMembers385, so every failure in this class goes
    /// through the same code/message path.
    /// </summary>
    private static void Need(bool ok, string code, string message) => NativeSketchMembers385.Need(ok, code, message);
    /// <summary>
    /// Object ids are compared through their string form throughout, so affected sets, dictionary
    /// keys and JSON ids must all use this same ToString text.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Case-insensitive, matching the OrdinalIgnoreCase comparers used for the id sets and
    /// dictionaries below.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Passes a null document and snapshot, so the editor branch in SolveCore is never taken and
    /// every sketch with constraints goes through ApplyConstraints; the returned pending array is
    /// discarded.
    /// </summary>
    internal static void Solve(
        ModelParameterBody body,
        IReadOnlySet<string> affected,
        Action cancel) => SolveCore(body, affected, null, null, cancel);
    /// <summary>
    /// Supplying a document enables the editor path for sketches with an owned spline; the snapshot
    /// must then be non-null, or that sketch fails with SKETCH_CORRESPONDENCE_UNAVAILABLE.
    /// </summary>
    internal static NativeSketchEditorSolve445.Pending[] Solve(
        ModelParameterBody body,
        IReadOnlySet<string> affected,
        DocumentState document,
        NativeSketchConstraintState385.Snapshot original,
        Action cancel) => SolveCore(body, affected, document, original, cancel);
    private static NativeSketchEditorSolve445.Pending[] SolveCore(
        ModelParameterBody body,
        IReadOnlySet<string> affected,
        DocumentState document,
        NativeSketchConstraintState385.Snapshot original,
        Action cancel)
    {
        // Receives one pending result for each sketch routed to NativeSketchEditorSolve445; the
        // list is returned to the caller as an array.
        var pendingEditor = new List<NativeSketchEditorSolve445.Pending>();
        // Keeps only history entries whose key is in the affected set and which resolve to a
        // PlanarSketch; other object types are dropped without error.
        var sketches = ModelInventoryBudget.History(body.Body, cancel)
            .Where(id => affected.Contains(Key(id)))
            .Select(id => id.GetObjectOfType<PlanarSketch>())
            .Where(s => s is not null)
            .Select(s => s!)
            .ToArray();
        // EVERY SOLVER-CRITICAL MODEL/FEATURE EDGE IS AN ORDER EDGE: a descendant solves only after its direct affected host; cycles must fail and never run a nondeterministic partial order.
        var pending = sketches.ToDictionary(s => Key(s.ID), StringComparer.OrdinalIgnoreCase);
        // Closures are taken once over body.Before, before any solve runs, so the order comes from
        // the pre-edit graph and not from state that the solves change.
        var downstream = sketches.ToDictionary(
            s => Key(s.ID),
            s => ModelDependencyGraph410.Closure(body.Before, [Key(s.ID)], cancel),
            StringComparer.OrdinalIgnoreCase);
        // Each round solves every sketch that lies in no other pending sketch's closure. Example:
        // if A's closure holds B, round one runs A alone and round two runs B; if A and B each
        // hold the other, no root exists.
        while (pending.Count > 0)
        {
            cancel();
            // The Same check ignores a sketch's own closure, so a closure that includes its
            // starting sketch does not block that sketch.
            var roots = pending.Values.Where(s => !pending.Keys.Any(other => !Same(other, Key(s.ID)) &&
                downstream[other].Contains(Key(s.ID)))).ToArray();
            // An empty root set while sketches remain pending means each remaining sketch is
            // downstream of another, which only a cycle can produce.
            Need(roots.Length > 0, "MODEL_DEPENDENCY_CHANGED",
                "Affected sketch dependencies contain a cycle and have no verified solve order.");
            // Roots of one round are not in each other's closures, so their order within the round
            // is simply the dictionary's enumeration order.
            foreach (var sketch in roots)
            {
            cancel();
            // Re-reads the sketch by id after the earlier solves in this loop. It requires the
            // sketch to still be hosted on this body and out of edit mode, and either to report Ok
            // or to be a suppressed sketch that ProjectedHistorySources accepts.
            Need(sketch.ID.GetObjectOfType<PlanarSketch>()?.HostSolidID == body.Body.ID &&
                !sketch.IsInEditMode && (sketch.Status.ToString() == "Ok" ||
                ProjectedHistorySources.HealthySuppressed(sketch)), "MODEL_STATE_UNAVAILABLE",
                "An affected sketch is unavailable for its explicit native solve.");
            // Suppressed sketches pass the health check but are neither solved nor updated; they
            // are still removed from pending.
            if (!sketch.IsSuppressed)
            {
                var hasSemanticConstraint = false;
                // The manager is opened only to count semantic constraints and is disposed before
                // any solve call.
                using (var manager = NativeSketchMembers385.Manager(sketch, false))
                    hasSemanticConstraint = NativeSketchInventory.Read(manager, sketch, cancel).Ids.Count > 0;
                // Records whether the editor path took the sketch, because that path skips the
                // entity update below.
                var editor = false;
                if (hasSemanticConstraint)
                {
                    if (document is not null && NativeSketchEditorSolve445.HasOwnedSpline(sketch, cancel)) // PUBLIC-RECIPE TYPED SPLINE: editor-order zero-value measurements relax to geometry while retained dimensions still match.
                    {
                        // Reachable only through the overload that takes a document, which must
                        // also supply the pre-edit snapshot.
                        Need(original is not null, "SKETCH_CORRESPONDENCE_UNAVAILABLE",
                            "The original pre-setter sketch design is unavailable.");
                        pendingEditor.Add(NativeSketchEditorSolve445.Solve(sketch, document, original!, cancel));
                        editor = true;
                    }
                    else
                        Need(sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED",
                            "An affected native sketch refused its explicit solve.");
                }
                // Sketches without constraints and those solved by ApplyConstraints get an entity
                // update; sketches on the editor path are left to their pending result.
                if (!editor)
                    sketch.DbEntity.Update();
            }
            // Removed even when suppressed, so every round shrinks pending and the loop always
            // ends or fails.
            pending.Remove(Key(sketch.ID));
            }
        }
        return pendingEditor.ToArray();
    }
    /// <summary>
    /// Returns the keys of pre-edit part sketches that stay in place. A sketch stays when it has no
    /// planar entity, or when its planar entity is neither an affected key nor a face of this body
    /// with an affected host feature.
    /// </summary>
    private static HashSet<string> Stationary(NativeSketchConstraintState385.Snapshot before, IReadOnlySet<string> affected)
    {
        // INHERITED HOST BOUNDARY: descend from actual retained host faces; a subelement key prevents affected descendants and keeps legal unrelated peers stationary.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in before.Part.Contents)
        {
            var sketch = id.GetObjectOfType<PlanarSketch>();
            if (sketch is not null)
            {
                var face = sketch.PlanarEntityID;
                // && binds tighter than ||, so the face-of-this-body test with an affected host
                // feature is one alternative and a directly affected face key is the other; a null
                // planar entity makes the sketch stationary.
                if (!(!face.IsNull && (face.IsFace && face.ParentId == before.Part.Body.ID && affected.Contains(Key(face.HostFeatureOrParentId)) || affected.Contains(Key(face)))))
                    result.Add(Key(id));
            }
        }
        return result;
    }
    /// <summary>
    /// True only for a reference-only member that is a projection hosted by the given sketch and
    /// body, whose source is an edge of that body with an affected host feature, in the same
    /// document; any other member counts as not moving.
    /// </summary>
    private static bool MovingReference(
        NativeSketchMembers385.Member member,
        NativeSketchMembers385.Snapshot inputs,
        McObjectId body,
        IReadOnlySet<string> affected)
    {
        // An empty affected set means nothing can move, so this returns before loading the
        // projection object.
        if (!member.ReferenceOnly || affected.Count == 0) return false;
        // TYPED REFERENCE: ProjectionSketchEnt supplies actual source/context; label text alone can never authorize motion.
        var projection = member.Id.GetObjectOfType<ProjectionSketchEnt>();
        return projection is not null && projection.ID == member.Id &&
            projection.HostSketchID == inputs.Sketch.ID && projection.HostSolidID == body &&
            projection.SrcObjectID is var source && source.IsEdge && source.ParentId == body &&
            affected.Contains(Key(source.HostFeatureOrParentId)) && // CROSS-DOCUMENT EXACTNESS: a weakly foreign id cannot move a local projection.
            projection.DbEntity.Document.ID == inputs.Sketch.DbEntity.Document.ID;
    }
    /// <summary>
    /// Converts a JSON [x, y, z] point into sketch terms. The first two values come from
    /// DrawingWorkplane.Local, and the third is the dot product of (point − origin) with the plane
    /// normal. Example: origin (0,0,5), normal (0,0,1), point (1,2,7) gives a third value of 2.
    /// </summary>
    private static double[] Local(NativeSketchMembers385.Snapshot inputs, JsonElement point)
    {
        // Reads the element as an array of at least three numbers; a shorter array or a
        // non-numeric entry throws.
        var p = new Point3(point[0].GetDouble(), point[1].GetDouble(), point[2].GetDouble());
        var plane = inputs.Plane;
        var local = DrawingWorkplane.Local(plane, p);
        var normal = DrawingWorkplane.Normal(plane);
        return [local.X, local.Y, (p.X - plane.Origin.X) * normal.X + (p.Y - plane.Origin.Y) * normal.Y + (p.Z - plane.Origin.Z) * normal.Z];
    }
    /// <summary>
    /// Compares reference members and construction anchors between the two snapshots; the
    /// stationary flag chooses between comparing all non-moving anchors through FixedAnchors and
    /// comparing only what GeomFix relations name.
    /// </summary>
    private static void Anchors(NativeSketchConstraintState385.Snapshot before,
        NativeSketchConstraintState385.Snapshot after, IReadOnlySet<string> affected,
        bool stationary, Action cancel)
    {
        // PROJECTION: a real moving original may change only mapped wrapper reference geometry; all other reference identities/geometry and drawing links remain invariant.
        foreach (var prior in before.Inputs.Members.Where(m => m.ReferenceOnly))
        {
            cancel();
            // Members are matched on id, object id, segment and the reference flag together, so a
            // change to any of these counts as a lost binding.
            var post = after.Inputs.Members.Where(m => m.Id == prior.Id && m.ObjectId == prior.ObjectId && m.Segment == prior.Segment && m.ReferenceOnly).ToArray();
            Need(post.Length == 1, "PROJECTION_REFERENCE_CHANGED", "A retained projection lost its exact member binding.");
            // Curve equality is skipped for a moving reference and for every reference in a
            // non-stationary sketch; the exactly-one binding check above still applies to both.
            if (stationary && !MovingReference(prior, before.Inputs, before.Part.Body.ID, affected))
                Need(DrawingProfileGeometry.Same(prior.Curve, post[0].Curve), "PROJECTION_REFERENCE_CHANGED",
                    "An immutable drawing/source projection moved.");
        }
        foreach (var prior in before.Inputs.Construction)
        {
            cancel();
            // Construction anchors are matched by id only and must appear exactly once after the
            // edit.
            var post = after.Inputs.Construction.Where(p => p.Id == prior.Id).ToArray();
            Need(post.Length == 1, "CONSTRAINT_ANCHOR_CHANGED", "An actual native construction anchor disappeared.");
            // Each point is expressed in its own snapshot's frame, so an anchor that moves
            // together with its sketch plane still passes; its offset along the normal is compared
            // as the third value.
            var a = Local(before.Inputs, prior.Geometry.GetProperty("point"));
            var b = Local(after.Inputs, post[0].Geometry.GetProperty("point"));
            // Zip pairs the three coordinates, and every pair must pass Near.
            Need(a.Zip(b).All(pair => Near(pair.First, pair.Second)), "CONSTRAINT_ANCHOR_CHANGED",
                "A native construction anchor moved in its retained sketch frame.");
        }
        // Moving references are removed from the before snapshot, so FixedAnchors does not require
        // them to stay put; the after snapshot is passed unfiltered.
        if (stationary)
            FixedAnchors(before with { Inputs = before.Inputs with
                { Members = before.Inputs.Members.Where(m => !MovingReference(m, before.Inputs,
                    before.Part.Body.ID, affected)).ToArray() } }, after, cancel);
        else
            // PROMISED RELATION-SPECIFIC DOF-0 SELECTION: GeomFix requires an actual base entity/point, not every reference member/endpoint.
            foreach (var relation in before.Relations.GetProperty("constraints").EnumerateArray()
                .Where(r => r.GetProperty("type").GetString() == "GeomFix"))
            {
                cancel();
                var first = relation.GetProperty("first");
                // A GeomFix whose first operand is not a JSON object names no entity and is
                // skipped.
                if (first.ValueKind != JsonValueKind.Object) continue;
                var id = first.GetProperty("object_id").GetString();
                // A relation id may match a member's own id or its object id, so one relation can
                // pin several members.
                foreach (var member in before.Inputs.Members.Where(m => Same(Key(m.Id), id) || Same(Key(m.ObjectId), id)).ToArray())
                {
                    // Single requires exactly one after-member with the same id and throws
                    // otherwise.
                    var changed = after.Inputs.Members.Single(m => m.Id == member.Id);
                    // When PointRole yields a point, only that point is compared, in each
                    // snapshot's local frame; otherwise the whole curve must match.
                    var point = PointRole(before.Inputs, member, first);
                    if (point is not null)
                        Need(DrawingProfileGeometry.Same(PointLocal(before.Inputs, member, point), PointLocal(after.Inputs, changed, point)),
                            "CONSTRAINT_ANCHOR_CHANGED",
                            "A fixed native point moved relative to its retained support frame.");
                    else
                        Need(DrawingProfileGeometry.Same(member.Curve, changed.Curve),
                            "CONSTRAINT_ANCHOR_CHANGED",
                            "A fixed native member changed in its retained support frame.");
                }
            }
    }
    /// <summary>
    /// Recursively nulls world-frame fields: origins, steps, normals, reference directions, and the
    /// axis fields inside a nested frame object. Comparisons therefore ignore where the plane sits.
    /// The keys stay present with null values, and cancel is checked at every node.
    /// </summary>
    private static void Frame(JsonNode? node, Action cancel)
    {
        cancel();
        if (node is JsonObject o)
        {
            foreach (var k in new[] { "origin_wcs", "x_step_wcs", "y_step_wcs",
                "plane_normal_wcs", "normal", "reference_direction" })
                if (o.ContainsKey(k)) o[k] = null;
            if (o["frame"] is JsonObject f) foreach (var k in new[] { "origin_wcs",
                "x_step_wcs", "y_step_wcs", "plane_normal_wcs", "x_axis_wcs",
                "y_axis_wcs", "normal_wcs" }) if (f.ContainsKey(k)) f[k] = null;
            // Recurses into every property, including the frame object already cleared; the nulled
            // values match neither branch and are skipped.
            foreach (var child in o.ToArray()) Frame(child.Value, cancel);
        }
        else if (node is JsonArray a) foreach (var child in a) Frame(child, cancel);
    }
    /// <summary>
    /// Builds the comparison form of one snapshot. It starts from the protected JSON without
    /// variables and with rebuilt dependency nodes. Controlled sketches and moving references go
    /// through Motion, frames are stripped for an abstract sketch, and edge sources are moved or
    /// reset to the preserved baseline. Verify runs it on before and after with the same sets.
    /// </summary>
    private static JsonElement Protected(
        NativeSketchConstraintState385.Snapshot value, IReadOnlySet<string> affected,
        IReadOnlySet<string> stationary, IReadOnlySet<string> controlledSketches,
        IEnumerable<ModelFeatureVariable> features, Comparison boundaries, Action cancel)
    {
        var raw = NativeSketchConstraintState385.Protected(value.Part, value.Sketch,
            value.Inputs, [], null, cancel, affected: affected, stationaryRoots: stationary,
            boundaries: boundaries);
        // Reparsed as a mutable JsonObject so fields can be removed and replaced; a missing part
        // or sketch key surfaces as an exception in these accesses.
        var root = JsonNode.Parse(raw.GetRawText())!.AsObject();
        var part = root["part"]!.AsObject();
        part.Remove("variables");
        // ProtectedNodes sees the part after its variables were removed, and its result replaces
        // the part's nodes.
        part["nodes"] = JsonNode.Parse(ModelDependencyGraph410.ProtectedNodes(
            Wire.Element(part), affected, features, null, cancel).GetRawText());
        foreach (var sketch in part["sketches"]!.AsArray())
        {
            cancel();
            var id = sketch["id"]!.GetValue<string>();
            if (!controlledSketches.Contains(id)) continue; // non-affected peers/candidates are actually stationary before/after.
            // Every controlled sketch must itself be in the affected set, so a control outside the
            // graph fails instead of being masked.
            Need(affected.Contains(id), "MODEL_DEPENDENCY_CHANGED",
                "A controlled native sketch is outside its actual affected part graph.");
            NativeSketchGeometry385.Motion(sketch["geometry"], cancel);
            if (sketch["retained"] is JsonObject retained)
                NativeSketchGeometry385.Motion(retained["geometry"], cancel);
        }
        // The selected sketch is abstract when Stationary did not list it, that is, when its
        // planar support moves with the edit.
        var abstractSketch = !stationary.Contains(Key(value.Sketch.Sketch.ID));
        var inputs = root["native_inputs"]!.AsObject();
        if (abstractSketch)
        {
            // A unit grid replaces host-local Plane/reference frames, so omit them, not promote soft real values.
            inputs["plane"] = null;
            // Clears world-frame values from the selected sketch geometry; Frame ignores a missing
            // node.
            Frame(root["selected_sketch"]?["geometry"], cancel);
            // Direct list allows id-scoped normalization without guessing a position in a nested tuple.
            foreach (var constructionNode in inputs["construction"]!.AsArray())
            {
                var id = constructionNode!["id"]!.GetValue<string>();
                var construction = value.Inputs.Construction.Single(c => Same(Key(c.Id), id));
                // Each construction point is replaced by its three local values from Local, so the
                // comparison sees the anchor relative to the plane rather than in world space;
                // Single throws unless exactly one construction has that id.
                constructionNode["geometry"]!["point"] = JsonSerializer.SerializeToNode(
                    Local(value.Inputs, construction.Geometry.GetProperty("point")), Wire.Json);
            }
            foreach (var profileNode in root["selected_sketch"]!["profiles"]!.AsArray())
            {
                Frame(profileNode?["state"]?["geometry"], cancel);
                Frame(profileNode?["state"]?["selected_profile_geometry"], cancel);
            }
        }
        // Every member node must match exactly one snapshot member by id, or Single throws.
        foreach (var memberNode in inputs["members"]!.AsArray())
        {
            var id = memberNode!["member_id"]!.GetValue<string>();
            var member = value.Inputs.Members.Single(m => Same(Key(m.Id), id));
            // ABSTRACT but projection-locked: on SELECTED abstract geometry, stationary wrapper references are typed constants.
            if ((abstractSketch && member.ReferenceOnly) || MovingReference(member, value.Inputs, value.Part.Body.ID, affected))
                NativeSketchGeometry385.Motion(memberNode["geometry"], cancel);
            // In an abstract sketch every member loses its frame fields, but only reference
            // members go through Motion; non-reference members are not passed to Motion.
            if (abstractSketch || MovingReference(member, value.Inputs, value.Part.Body.ID, affected))
                Frame(memberNode["geometry"], cancel);
        }
        // Solid edges span both generations and a candidate cannot use a newer body to constrain peers.
        var movingSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Gathers the keys of projection sources that can move: edges of this body, in the same
        // document, whose host feature is affected. These are the MovingReference conditions
        // without the host-sketch test.
        foreach (var contentId in value.Part.Contents)
        {
            cancel();
            var projected = contentId.GetObjectOfType<ProjectionSketchEnt>();
            if (projected is not null && projected.ID == contentId &&
                projected.HostSolidID == value.Part.Body.ID &&
                projected.DbEntity.Document.ID == value.Part.Body.DbEntity.Document.ID &&
                projected.SrcObjectID is var source && source.IsEdge &&
                source.ParentId == value.Part.Body.ID &&
                affected.Contains(Key(source.HostFeatureOrParentId)))
                movingSources.Add(Key(source));
        }
        // Selected-sketch and profile-state bindings get no baseline, so their non-moving sources
        // are left as captured.
        MoveProjectionSources(root["selected_sketch"]?["projection_bindings"], null,
            (movingSources, cancel));
        foreach (var profileNode in root["selected_sketch"]!["profiles"]!.AsArray())
            MoveProjectionSources(profileNode?["state"]?["projection_bindings"], null,
                (movingSources, cancel));
        // Baseline rows come from the snapshot's own preserved part data, keyed
        // case-insensitively; a sketch or profile id missing from them throws KeyNotFoundException
        // below.
        var sketchBaseline = value.Part.Preserved.GetProperty("sketches").EnumerateArray()
            .ToDictionary(p => p.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
        // ONE SOURCE FAMILY: retained drawn geometry/bindings use the selected edge and source generation selected by this transaction, not newest after the fixture.
        foreach (var node in part["sketches"]!.AsArray())
        {
            var retainedNode = node?["retained"] as JsonObject;
            if (retainedNode is null) continue;
            var id = node!["id"]!.GetValue<string>();
            var baseline = sketchBaseline[id];
            // Retained bindings are reset only when the baseline also holds a retained object for
            // that sketch.
            if (baseline.GetProperty("retained").ValueKind == JsonValueKind.Object)
                MoveProjectionSources(retainedNode["projection_bindings"],
                    baseline.GetProperty("retained").GetProperty("projection_bindings"),
                    (movingSources, cancel));
            // PUBLICATION PARTITION: one-subset keeps wrapper/result sources stationary only while each effective overlay itself has native static semantics.
            if (affected.Contains(id) && stationary.Contains(id) && !controlledSketches.Contains(id))
                ModelSketchProjectedDatum.CompareRelativeToSource(
                    node, retainedNode, value.ProjectedDatums, id, movingSources, cancel);
        }
        var profileBaseline = value.Part.Preserved.GetProperty("profiles").EnumerateArray()
            .ToDictionary(p => p.GetProperty("profile_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        // Every part profile must have a baseline row, and its non-moving edge sources are reset
        // to that row's geometry.
        foreach (var node in part["profiles"]!.AsArray())
            MoveProjectionSources(node!["projection_bindings"],
                profileBaseline[node["profile_id"]!.GetValue<string>()].GetProperty("projection_bindings"),
                (movingSources, cancel));
        return Wire.Element(root);
    }
    /// <summary>
    /// For each binding from a native part edge, a moving source's geometry goes through Motion and
    /// loses its frames. A non-moving source is overwritten with the baseline geometry of the
    /// binding with the same id when a baseline is given. Other binding kinds and a non-array node
    /// are left unchanged.
    /// </summary>
    private static void MoveProjectionSources(JsonNode? bindingsNode,
        JsonElement? original, (HashSet<string> Moving, Action Cancel) request)
    {
        if (bindingsNode is not JsonArray bindings) return;
        foreach (var binding in bindings)
        {
            if (binding?["source_kind"]?.GetValue<string>() != "native_part_edge") continue;
            request.Cancel();
            var sourceId = binding["source_object_id"]!.GetValue<string>();
            if (request.Moving.Contains(sourceId))
            {
                NativeSketchGeometry385.Motion(binding["source_geometry"], request.Cancel);
                Frame(binding["source_geometry"], request.Cancel);
            }
            else if (original is { } baseline)
            {
                // PEER LAW: distance to source is a size, not current-state equality.
                var exact = baseline.EnumerateArray().Single(row =>
                    row.GetProperty("id").GetString() == binding["id"]!.GetValue<string>());
                binding["source_geometry"] = JsonNode.Parse(exact.GetProperty("source_geometry").GetRawText());
            }
        }
    }
    /// <summary>
    /// Prepares one peer observation for comparison. Affected peers are first reduced by
    /// ConstraintPoints. Then every constraint edited in this operation loses its parameter and
    /// variable expression, so only its binding is still compared.
    /// </summary>
    private static JsonElement PeerIntent(JsonElement observation, IReadOnlySet<string> changed,
        bool affected, Action cancel)
    {
        var working = JsonNode.Parse((affected
            ? ModelDependencyGraph410.ConstraintPoints(observation, cancel)
            : observation).GetRawText())!.AsObject();
        if (working["constraints"] is JsonArray constraints)
            foreach (var constraint in constraints)
                if (changed.Contains(constraint!["id"]!.GetValue<string>()))
                {
                    constraint["parameter"] = null;
                    constraint["variable_expression"] = null;
                }
        return Wire.Element(working);
    }
    /// <summary>
    /// Checks every controlled sketch after the edit. Any failed check throws; otherwise it returns
    /// the warnings gathered from both snapshots plus any storage warning.
    /// </summary>
    internal static string[] Verify(ModelParameterArguments args, DocumentState document,
        IEnumerable<ModelSketchParameter411.Control> controls,
        IReadOnlyDictionary<string, HashSet<string>> affected,
        IReadOnlyDictionary<string, string> handles, IReadOnlyDictionary<string, double> expected,
        IEnumerable<ModelFeatureVariable> features, Action cancel,
        IEnumerable<NativeSketchEditorSolve445.Transition>? transitions = null)
    {
        // Transitions default to empty, so canonicalization runs without editor transitions when
        // none are given.
        var canonicalTransitions = transitions?.ToArray() ??
            Array.Empty<NativeSketchEditorSolve445.Transition>();
        var controlGroups = controls.ToArray();
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        // Keys of all edited constraints across every sketch; used to blank their value and
        // expression in intent comparisons and their parameter in peer comparisons.
        var changed = new HashSet<string>(controlGroups.Select(c =>
            Key(c.Constraint)), StringComparer.OrdinalIgnoreCase);
        // Controls are grouped by sketch id, and the first control's captured state serves as the
        // before snapshot for the whole group.
        foreach (var sketchGroup in controlGroups.GroupBy(c => Key(c.ID), StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var first = sketchGroup.First();
            var before = NativeSketchSolveExpected445.CanonicalComparisons(
                first.State, canonicalTransitions, cancel);
            // The normalized handle keys both the affected map and the handles map; a handle
            // missing from either throws KeyNotFoundException.
            var sketchHandle = Validation.NormalizeHandle(
                before.Part.Representation.Handle.ToString());
            var componentBinding = affected[sketchHandle];
            NativeSketchConstraintState385.Snapshot after;
            // The after state is captured inside a transaction that the using block disposes, with
            // no commit in this method.
            using (var transaction = document.Document.Database.TransactionManager.StartTransaction())
                after = ModelSketchParameter411.Capture(handles[sketchHandle], Key(first.ID),
                    args, document, transaction, cancel);
            after = NativeSketchSolveExpected445.CanonicalComparisons(after, canonicalTransitions, cancel);
            ValidateSmoothRelations(after.Relations, after.Inputs, cancel);
            var stationary = Stationary(before, componentBinding);
            // Collects controls from every group on the same body, not only this sketch's group,
            // and requires each one to lie inside this sketch's affected closure.
            var components = new HashSet<string>(controlGroups.Where(control =>
                control.State.Part.Body.ID == before.Part.Body.ID).Select(control => Key(control.ID)), StringComparer.OrdinalIgnoreCase);
            Need(components.All(componentBinding.Contains), "MODEL_DEPENDENCY_CHANGED",
                "A native dimensional control is outside its actual affected part graph.");
            warnings.UnionWith(before.Part.Warnings);
            warnings.UnionWith(after.Part.Warnings);
            foreach (var control in sketchGroup)
            {
                var exact = ModelSketchParameter411.Resolve(after, control.Variable, cancel);
                var expectedValue = expected[Key(control.Variable)];
                // Constraint, sketch and kind must be unchanged, and the solved value must be Near
                // the expected one.
                Need(exact.Constraint == control.Constraint && exact.ID == control.ID &&
                    exact.Kind == control.Kind && Near(exact.Value, expectedValue), "MODEL_UPDATE_FAILED",
                    "The exact native sketch relation/variable did not retain its requested calculated value.");
                using (var manager = NativeSketchMembers385.Manager(after.Sketch.Sketch, false))
                using (var info = manager.GetConstraintInfo(control.Constraint))
                {
                    Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A retained dimension disappeared.");
                    // The stored spec, carrying the expected value, is rebuilt into constraint
                    // info so that its member/point/segment references can be matched against what
                    // the native constraint now binds.
                    var expectedSpec = control.Spec with { Value = expectedValue };
                    using var updated = NativeSketchMembers385.Info(expectedSpec, after.Inputs);
                    Need(NativeSketchMembers385.RequestedReferences(info!, updated, expectedSpec, after.Inputs), "CONSTRAINT_SCOPE_MISMATCH", "A dimensional relation changed its actual member/point/segment binding.");
                    NativeSketchMembers385.ValidateSolved(new[] { expectedSpec }, after.Inputs);
                }
            }
            // Contents are compared as a set, features in order, and Previous as a key/value map;
            // any difference fails with the same code.
            Need(before.Part.Body.ID == after.Part.Body.ID &&
                before.Part.Contents.ToHashSet().SetEquals(after.Part.Contents) &&
                before.Part.Features.SequenceEqual(after.Part.Features) &&
                before.Part.Previous.Count == after.Part.Previous.Count &&
                before.Part.Previous.All(p => after.Part.Previous.TryGetValue(p.Key, out var v) && p.Value == v),
                "MODEL_DEPENDENCY_CHANGED", "A parameter edit changed native composition or feature ordering.");
            // The downstream closure is recomputed from the after body, using the before graph
            // roots, and must equal the recorded affected set.
            Need(before.Affected.SetEquals(ModelDependencyGraph410.OwnedClosure(after.Part.Body,
                    before.GraphRoots, cancel, after.Part.Views)), "MODEL_DEPENDENCY_CHANGED",
                "The actual native downstream sketch/profile consumer closure changed.");
            // Thrown directly rather than through Need, so the before and after properties travel
            // with the error.
            if (!Equivalent(before.Part.Properties, after.Part.Properties))
                throw new DomainException("MODEL_DEPENDENCY_CHANGED",
                    "A parameter edit changed retained body display/properties.", false, new
                    {
                        boundary = "retained_body_display_comparison",
                        body_id = Key(before.Part.Body.ID),
                        sketch_id = Key(first.ID),
                        before = before.Part.Properties,
                        actual = after.Part.Properties
                    });
            // Member ids are compared as sets, so duplicates and ordering are not checked here.
            Need(before.Inputs.Members.Select(m => m.Id).ToHashSet().SetEquals(after.Inputs.Members.Select(m => m.Id)),
                "SKETCH_BINDING_UNAVAILABLE", "A native member identity changed during persistent expression editing.");
            // A solve may update native values, but not source identity, authored control text/mode or retained peer/control graph.
            var beforeIntent = Intent(before.Relations, null, null, before.Inputs);
            var afterIntent = Intent(after.Relations, null, null, after.Inputs);
            // Blanks value and expression on edited constraints, so only those two fields may
            // differ between the before and after intents.
            JsonElement Controls(JsonElement relations)
            {
                var working = JsonNode.Parse(relations.GetRawText())!.AsObject();
                foreach (var constraint in working["constraints"]!.AsArray())
                    if (changed.Contains(constraint!["id"]!.GetValue<string>()))
                    {
                        constraint["value"] = null;
                        constraint["expression"] = null;
                    }
                return Wire.Element(working);
            }
            Need(ModelParameterSnapshot.Equivalent(Controls(beforeIntent), Controls(afterIntent)), "CONSTRAINT_BASELINE_CHANGED",
                "A prior relation/variable identity or retained native intent changed.");
            // The stationary flag passed here is that of the group's own sketch.
            Anchors(before, after, componentBinding, stationary.Contains(Key(first.ID)), cancel);
            // Peer constraint sets must have the same keys under case-insensitive comparison
            // before each peer is compared.
            Need(before.Part.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Part.Constraints.Keys),
                "CONSTRAINT_BASELINE_CHANGED", "A retained peer constraint network disappeared.");
            foreach (var peer in before.Part.Constraints)
                Need(ModelSketchConstraintObservation353.Equivalent(
                    PeerIntent(peer.Value, changed, componentBinding.Contains(peer.Key), cancel),
                    PeerIntent(after.Part.Constraints[peer.Key], changed, componentBinding.Contains(peer.Key), cancel),
                    cancel), "CONSTRAINT_BASELINE_CHANGED", "A retained peer relation/control binding changed.");
            // Pair returns one boundary comparison per snapshot, and each goes to the Protected
            // call for that same snapshot.
            var (bBoundaries, aBoundaries) = Pair(before, after, cancel);
            var rawBody = Protected(before, componentBinding, stationary, components, features, bBoundaries, cancel);
            var rawAfter = Protected(after, componentBinding, stationary, components, features, aBoundaries, cancel);
            // UNENCODED SKETCH STORAGE: a native indicator/state themselves are not a design
            // observation; metadata owns contextual/grouped invisible instances and discovers
            // them later only when a real member/constraint/dimension/variable needs ownership.
            var beforeOwner = before.Part.Preserved.GetProperty("variables_owner").GetString();
            var afterOwner = after.Part.Preserved.GetProperty("variables_owner").GetString();
            // The storage comparison reports whether retained storage matched, a design and body
            // to check against the before values, and whether storage changed at all.
            var comparison = ModelSketchConstraintMetadata379.Compare(rawBody, rawAfter,
                before.Part.BodyMetadata, after.Part.BodyMetadata, before.Storage, after.Storage, cancel);
            var protectedEqual = ModelParameterSnapshot.Equivalent(rawBody, comparison.design);
            var bodyEqual = ModelParameterSnapshot.Equivalent(before.Part.BodyMetadata, comparison.body);
            // Any of the three failures throws a diagnostic that lists all three comparisons, not
            // only the failing one.
            if (!comparison.retained || !protectedEqual || !bodyEqual)
                throw new DomainException("MODEL_DEPENDENCY_CHANGED",
                    "A parameter edit changed retained sketch/profile/consumer design, foreign links or meaningful metadata.",
                    false, new
                {
                    sketch_id = Key(first.ID),
                    actual_differences = ModelRepresentationDiagnostics377.Describe(new(args.Operation, Key(before.Part.Body.ID),
                        before.Part.Representation.Handle.ToString(), after.Part.Representation.Handle.ToString(), before.Part.NativeDocument,
                        after.Part.NativeDocument, beforeOwner, afterOwner, before.Part.BodyMetadata.GetProperty("root").GetProperty("owner").GetString(),
                        after.Part.BodyMetadata.GetProperty("root").GetProperty("owner").GetString(),
                        before.Part.BodyMetadata.GetProperty("owned").GetArrayLength(), after.Part.BodyMetadata.GetProperty("owned").GetArrayLength()),
                        new[]
                        {
                            new ModelRepresentationDiagnostics377.Comparison("selected_storage_bindings", comparison.retained,
                                comparison.reason, Wire.Element(before.Storage), Wire.Element(after.Storage)),
                            new ModelRepresentationDiagnostics377.Comparison("protected_design", protectedEqual,
                                "Existing Protected design after the existing exact typed storage comparison",
                                rawBody, comparison.design),
                            new ModelRepresentationDiagnostics377.Comparison("body_metadata", bodyEqual,
                                "Existing retained body metadata after the existing exact typed storage comparison",
                                before.Part.BodyMetadata, comparison.body)
                        }, cancel)
                });
            // UNFAMILIAR STORAGE IMPROVEMENT: never synthesize an advertised preservation or choose native Undo in place of an exact observed comparison; report only the current bounded actual difference and leave the verified rebuilt preview inspectable.
            if (comparison.changed)
                warnings.Add("NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current " +
                    "selected native control/construction storage observations changed " +
                    "after solve. Actual owner/identity paths and all previously observed " +
                    "user XData, Field status, unrelated records and foreign references " +
                    "remain checked; changed directly bound opaque payload or newly owned " +
                    "storage is not classified as a cache or certified preserved. Bounded " +
                    "actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed.");
        }
        // Warnings are de-duplicated ordinally, and the array follows the set's enumeration order.
        return warnings.ToArray();
    }
}
