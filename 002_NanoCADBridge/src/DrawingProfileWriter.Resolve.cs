/*
 * Checks a drawing-profile edit against the live drawing before anything is written, and turns it
 * into a Binding of the active sheet, the selected curves keyed by curve id, the constraint
 * network and, for constraint, dimension and expression edits, an assessed plan. Preflight is the
 * entry point: it confirms the MultiCAD assemblies are already loaded, resolves the single
 * operation through Resolve, and then runs the retained-sweep check over the consumers of the
 * selected curves. Resolve applies shared context guards first, then checks specific to each
 * action, and reads the network only for actions other than extrude and revolve. SameRelation and
 * FindDimension support matching an edit to relations already in the network.
 */
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System.Text.RegularExpressions;
namespace NanoCADBridge;

static partial class DrawingProfileWriter
{
    /// <summary>
    /// The result's Plan and Effective are null for extrude, revolve and removal edits; later steps
    /// rebuild the record with `with` rather than mutating it.
    /// </summary>
    private static Binding Resolve(DrawingProfileEdit edit, DocumentState state, Transaction tx, Action cancel)
    {
        var document = McDocument.ActiveDocument;
        var sheet = McDocumentsManager.GetActiveSheet();
        // Both paths pass through Path.GetFullPath and are compared ignoring case, so a relative
        // or differently cased spelling of the same file still matches; an unnamed drawing is
        // refused outright.
        Need(document is not null && sheet is not null && state.Document.IsNamedDrawing &&
            string.Equals(Path.GetFullPath(document.Path),
                Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "Matching named drawing required.");
        Need(state.Document.Database.CurrentSpaceId == Model(state, tx), "OUT_OF_SCOPE", "Activate Model Space.");
        // ToDictionary throws on a duplicate key, so two handles that resolve to the same curve id
        // (ignoring case) abort resolution instead of silently merging.
        var selected = edit.Handles.Select(h => SourceOf(CadStructureWriter.Find(state.Document.Database, h), state, tx, false, edit.Workplane)).ToDictionary(s => s.Curve.Id, StringComparer.OrdinalIgnoreCase);
        // Extrude and revolve skip this spline frame check. The frame is taken from the first
        // selected source, and First is reached only when at least one spline exists.
        if (edit.Action is not "extrude_drawing_profile" and not "revolve_drawing_profile" && selected.Values.Any(s => s.Curve.Kind == "spline"))
            DrawingWorkplaneNative.RequireArcSolverFrame(sheet, selected.Values.First().Workplane, state, tx);
        // Angular constraints off the XY plane are refused unless a native variable service
        // already exists on the sheet.
        if (edit.Action == "add_drawing_constraints" && edit.Constraints.Any(c => c.Kind is "angle") &&
            selected.Values.First().Workplane != DrawingWorkplane.XY && !DrawingVariablesAccess.ServiceExists(sheet))
            throw new DomainException("OUT_OF_SCOPE", "Stored angular units are not verified without an existing native XY variable service. This angular constraint was refused before writing; linear dimensions and User formulas remain available in the requested plane.", false);
        Source? axis = null;
        if (edit.Action == "revolve_drawing_profile")
        {
            // The axis is resolved with the flag set to true, unlike the profile curves, and is
            // added to the map only after the profile check so it is not validated as part of the
            // profile.
            axis = SourceOf(CadStructureWriter.Find(state.Document.Database, edit.AxisHandle),
                state, tx, true, edit.Workplane, null);
            Need(axis.Curve.Kind == "line" && !selected.ContainsKey(axis.Curve.Id),
                "INVALID_ARGUMENT", "Revolution needs a separate native Line axis.");
            var curves = selected.Values.Select(s => s.Curve).ToArray();
            // The return value is discarded, so the call is made only for its checks. If any curve
            // is closed the set goes through ModelPolycurve, otherwise it goes through the
            // open-profile builder.
            if (curves.Any(ModelPolycurve.Closed)) ModelPolycurve.FromCurves(curves, cancel);
            else DrawingProfileGeometry.Profile(curves, cancel);
            selected.Add(axis.Curve.Id, axis);
        }
        // Extrude and revolve get an empty network with Available set to false, so any later step
        // that needs an existing network, such as set_drawing_dimension, cannot run against it.
        var network = edit.Action is "extrude_drawing_profile" or "revolve_drawing_profile"
            ? new Network(false, selected, []) : ReadNetwork(sheet, selected, state, tx, cancel);

        if (edit.Action == "add_drawing_constraints")
        {
            // Every endpoint pick ("start" or "end") on either operand is checked. The indexer
            // throws if an operand names a curve that is not in the selection.
            foreach (var constraint in edit.Constraints)
                foreach (var pair in new[] { (constraint.First, constraint.FirstPoint), (constraint.Second, constraint.SecondPoint) })
                    if (pair.Item1 is not null && pair.Item2 is "start" or "end" &&
                        selected[pair.Item1].Curve is { Kind: "spline" } closedSpline &&
                        closedSpline.Start is { } start && closedSpline.End is { } end)
                        Need(!DrawingProfileGeometry.Same(start, end), "CONSTRAINT_SCOPE_MISMATCH",
                            "This ordinary drawing Spline has coincident start/end positions whose pick roles cannot be uniquely observed by this adapter; no relation has been written.");
        }
        else if (edit.Action == "set_drawing_dimension")
        {
            Need(network.Available, "CONSTRAINTS_UNAVAILABLE", "Read a complete existing network before editing.");
            var relation = FindDimension(edit, network);
            var variables = DrawingVariablesAccess.Read(sheet, cancel);
            var ids = variables.Select(s => s.Id).ToArray();
            Need(!string.IsNullOrWhiteSpace(relation.Name), "VARIABLES_UNAVAILABLE", "Native variable name is unavailable.");
            // Each variable's id, name and expression is fed to the inventory budget before the
            // dependency scan starts.
            var inventory = new ModelInventoryBudget(cancel);
            foreach (var variable in variables)
                inventory.Add((variable.Id.ToString(), variable.Name, variable.Expression));
            // The name matches only as a whole identifier, case-insensitively; for a name d1,
            // "d1*2" matches but "d10" and "xd1" do not. A match slower than 50 ms throws
            // RegexMatchTimeoutException.
            var reference = new Regex(@"(?<![\p{L}\p{N}_])" + Regex.Escape(relation.Name) + @"(?![\p{L}\p{N}_])",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));
            // The edited dimension's own variable is excluded, so only other variables that
            // reference its name block the edit.
            foreach (var id in ids.Where(x => x != relation.Id))
            {
                cancel();
                var variable = variables.Single(s => s.Id == id);
                // Expressions that are null or longer than 8192 characters are refused rather than
                // scanned.
                Need(variable.Expression is not null && variable.Expression.Length <= 8192,
                    "VARIABLES_UNAVAILABLE", "Native expression unavailable.");
                Need(!reference.IsMatch(variable.Expression), "OUT_OF_SCOPE",
                    "Another drawing variable depends on this dimension; formula propagation is outside this numeric edit scope.");
            }
        }
        else if (edit.Action == "extrude_drawing_profile")
        {
            var curves = selected.Values.Select(s => s.Curve).ToArray();
            if (curves.Any(ModelPolycurve.Closed)) ModelPolycurve.FromCurves(curves, cancel);
            else DrawingProfileGeometry.Profile(curves, cancel);
        }

        var result = new Binding(sheet, selected, network, null, null);
        if (edit.Action is "add_drawing_constraints" or "set_drawing_dimension")
        {
            // For a dimension edit, the proposal is the existing spec with only Value replaced,
            // and the existing id is passed as the relation being replaced. For added constraints,
            // EffectiveCandidates filters the proposal, honouring RequireVerifiedConstraints.
            var existing = edit.Action == "set_drawing_dimension" ? FindDimension(edit, network) : null;
            var proposed = existing is null ? edit.Constraints : [existing.Spec with { Value = edit.Value }];
            var plan = Assess(result.Selected.Values.Select(s => s.Curve), network, proposed,
                existing is null ? null : [existing.Id], cancel, edit.PreserveMotion);
            var effective = existing is null
                ? plan.EffectiveCandidates(proposed, edit.RequireVerifiedConstraints)
                : proposed;
            if (existing is not null) plan.RequireCompatibleReplacement();
            if (edit.Action == "add_drawing_constraints")
                DrawingProfileGeometry.Validate(proposed, [.. selected.Values.Select(s => s.Curve)]);
            result = result with { Plan = plan, Effective = effective };
        }
        // The removal and variable steps run after the constraint block and may see the plan it
        // stored.
        if (IsRemoval(edit)) PrepareRemoval(edit, result, cancel);
        if (DrawingVariablePlanning.IsAction(edit.Action))
        {
            var variables = PrepareVariables(edit, result, state, cancel);
            if (edit.Action == "set_drawing_expression")
            {
                // For an expression edit, every relation in the affected connected component is
                // assessed as replacing itself with its own spec, so the plan must accept the
                // component unchanged.
                var targets = network.Relations.Where(r => variables.ConnectedComponentIds.Contains(r.Id)).ToArray();
                if (targets.Length > 0)
                {
                    SketchConstraintSpec[] assumed = [.. targets.Select(t => t.Spec)];
                    var plan = Assess([.. result.Selected.Values.Select(s => s.Curve)], network, assumed,
                        [.. targets.Select(t => t.Id)], cancel);
                    plan.RequireCompatibleReplacement();
                    result = result with { Plan = plan };
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Both specs are canonicalised against the same curve map before comparison. The third operand
    /// is compared without a point role, and the first and second operands may match directly or
    /// swapped when a.Second is present, so distance(A.start, B.end) equals distance(B.end,
    /// A.start).
    /// </summary>
    private static bool SameRelation(SketchConstraintSpec a, SketchConstraintSpec b,
        Dictionary<string, Source> sources)
    {
        var local = sources.ToDictionary(r => r.Key, r => r.Value.Curve, StringComparer.OrdinalIgnoreCase);
        a = DrawingConstraintOperands431.Canonical(a, local);
        b = DrawingConstraintOperands431.Canonical(b, local);
        return a.Kind == b.Kind && Same(a.Third, a.ThirdSegmentIndex, null, b.Third, b.ThirdSegmentIndex, null)
            && ((Same(a.First, a.FirstSegmentIndex, a.FirstPoint, b.First, b.FirstSegmentIndex, b.FirstPoint)
                && Same(a.Second, a.SecondSegmentIndex, a.SecondPoint, b.Second, b.SecondSegmentIndex, b.SecondPoint))
                || (a.Second is not null && Same(a.First, a.FirstSegmentIndex, a.FirstPoint, b.Second,
                        b.SecondSegmentIndex, b.SecondPoint)
                    && Same(a.Second, a.SecondSegmentIndex, a.SecondPoint, b.First,
                        b.FirstSegmentIndex, b.FirstPoint)));
        // Local helper that compares one operand reference (id, segment index and point role)
        // through SameReference against the captured curve map.
        bool Same(string first, int? segment, string? point,
            string second, int? otherSegment, string? otherPoint)
            => DrawingConstraintOperands431.SameReference(first, segment, point, second,
                otherSegment, otherPoint, local);
    }

    private static Relation FindDimension(DrawingProfileEdit edit, Network network)
    {
        // The relation id is compared as a string ignoring case, and exactly one relation of a
        // supported dimension kind must match.
        var matches = network.Relations.Where(r => r.Id.ToString()
            .Equals(edit.ConstraintId, StringComparison.OrdinalIgnoreCase)).ToArray();
        Need(matches.Length == 1 && matches[0].Spec?.Kind is "radius" or "length" or "diameter" or "distance" or "distance_x" or "distance_y" or "angle", "OUT_OF_SCOPE", "Select an exact supported dimension of the supplied component.");
        var relation = matches[0];
        if (relation.Spec.Kind == "angle")
            Need(edit.Value is >= .1 and <= 179.9, "OUT_OF_SCOPE", "Angular dimension values must remain0.1..179.9 degrees.");
        // The expression must equal the expected one exactly and the current value must be near
        // ExpectedValue, so a dimension changed since the client read it is refused. A relation
        // with no value also fails.
        Need(relation.Expression == edit.ExpectedExpression &&
            relation.Value is { } current && DrawingProfileGeometry.Near(current, edit.ExpectedValue!.Value),
            "EXPECTED_DIMENSION_MISMATCH", "Dimension value or expression changed.");
        return relation;
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // Only assemblies already loaded into the AppDomain count; nothing is loaded here.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        // Single and the cast throw unless the arguments hold exactly one operation and it is a
        // DrawingProfileEdit.
        var edit = (DrawingProfileEdit)args.Operations.Single();
        var binding = Resolve(edit, state, tx, cancel);
        // A null Effective is treated as length 1, so the retained-sweep check runs unless the
        // edit is an extrude or its effective constraint list is empty.
        if (edit.Action != "extrude_drawing_profile" && (binding.Effective?.Length ?? 1) > 0)
            RequireRetainedSweepEdit(edit, binding, Consumers(binding.Selected, state, tx, cancel));
    }

    private sealed partial record Consumer(McObjectId Native, ObjectId Id, McObjectId Sketch, McObjectId Feature,
        McObjectId[] Projections, string[] Sources, double Height, ProcessedBody? Processed = null,
        RevolvedBody? Revolved = null, RetainedSweepBody? RetainedSweeps = null);

    /// <summary>
    /// The point is first taken on the curve in workplane-local coordinates, then mapped into model
    /// space through the source's workplane.
    /// </summary>
    internal static Multicad.Geometry.Point3d Point(Source s, string name, int? segment)
    {
        var local = DrawingConstraintOperands431.Point(s.Curve, segment, name);
        return DrawingWorkplaneNative.Point(s.Workplane, local);
    }

    /// <summary>
    /// Pairs a map from native ids to database variable ids with the id of the associated network
    /// object.
    /// </summary>
    private sealed record AssocBinding(Dictionary<McObjectId, ObjectId> Variables, ObjectId Network);
}
