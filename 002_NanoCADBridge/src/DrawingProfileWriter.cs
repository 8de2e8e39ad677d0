/*
 * Works out how a connected group of drawing curves can move under its native constraints, and
 * checks proposed constraints and associative variables against the live document. InspectMobility
 * starts from the selected objects and follows relation operands to collect the connected
 * component. It reads each reached object into a curve, decodes each reached native relation with
 * DecodeConstraint, and passes everything to SketchMobility.Plan through PlanDrawing. Assess plans
 * once, or twice when driving relations are being replaced, and merges the two runs with
 * CompareDriverState. BindAssoc resolves requested variables to AssocVariable objects in one
 * association network, and ValidateAssoc uses that binding to have the native variable judge a
 * name and expression.
 */
using System.Runtime.InteropServices;
using NanoCAD.Ipc;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    /// <summary>
    /// Plans mobility for the given curves and the network's decodable relations. When some
    /// relations are to be replaced, it compares a baseline plan with a trial plan instead of
    /// returning a single run.
    /// </summary>
    private static SketchMobilityReport Assess(IEnumerable<SketchConstraintCurve> selected,
        Network network, SketchConstraintSpec[] proposed, HashSet<McObjectId>? replaced, Action cancel,
        IReadOnlyList<SketchMobilityMotion>? preserve = null)
    {
        var geometry = selected.ToArray();
        // Relations without a decoded spec are dropped here, so they never constrain either plan.
        var known = network.Relations.Where(row => row.Spec != null).ToArray();
        SketchMobilityRelation RelationOf(Relation row) => new(row.Id.ToString(), row.Spec);
        // With no replacement set, one plan carries the proposals and the motions to preserve
        // directly.
        if (replaced == null) return PlanDrawing(geometry, known.Select(RelationOf), proposed, network.Available, cancel, preserve);
        // The baseline plan has no proposals and no preserved motions, so it reflects only the
        // current drivers.
        var before = PlanDrawing(geometry, known.Select(RelationOf), null, network.Available, cancel, null);
        // The trial plan leaves out the replaced relations, adds the proposals and sets
        // replacingDrivers, so the planner can mark the components that are affected.
        var trial = PlanDrawing(geometry, known.Where(row => !replaced.Contains(row.Id)).Select(RelationOf), proposed,
            network.Available, cancel, preserve, true);
        return CompareDriverState(before, trial);
    }

    /// <summary>
    /// Builds the trial report, but takes the overall remaining_dof from the baseline and, for some
    /// components, takes the baseline classification and remaining_dof as well.
    /// </summary>
    internal static SketchMobilityReport CompareDriverState(SketchMobilityReport before, SketchMobilityReport trial)
    {
        // Indexes baseline components by id with ordinal comparison; ToDictionary throws if two
        // baseline components share an id.
        var observed = before.components.ToDictionary(item => item.id, item => item, StringComparer.Ordinal);
        var components = trial.components.Select(component =>
        {
            // A component whose drivers are being replaced keeps its baseline state. With no
            // baseline entry it becomes "moving" with remaining_dof null.
            if (component.driving_operation == "replace_selected_driving_relations")
                return component with
                {
                    classification = observed.TryGetValue(component.id, out var value) ? value.classification : "moving",
                    remaining_dof = observed.TryGetValue(component.id, out value) ? value.remaining_dof : null
                };
            // Any other component keeps its trial values when the driving graph was available and
            // a driving remaining_dof was computed, or when the baseline has no entry for it.
            // Otherwise it takes the baseline classification and remaining_dof.
            return (!string.Equals(component.driving_operation, "selected_driving_graph_unavailable", StringComparison.Ordinal)
                && component.driving_remaining_dof != null) || observed.TryGetValue(component.id, out var seen) != true
                ? component
                : component with
                {
                    classification = seen.classification,
                    remaining_dof = seen.remaining_dof
                };
        }).ToArray();
        // The summary remaining_dof comes from the baseline, and source records that the report
        // mixes current and proposed driver values.
        return trial with { remaining_dof = before.remaining_dof, components = components,
            source = "current_and_proposed_driver_values_in_the_observed_plane; candidate_decisions_compare_with_other_retained_relations" };
    }

    /// <summary>
    /// Copies the relations and proposals into arrays and forwards them to SketchMobility.Plan with
    /// null as the fifth argument; proposed stays null when none are given.
    /// </summary>
    private static SketchMobilityReport PlanDrawing(IReadOnlyList<SketchConstraintCurve> geometry,
        IEnumerable<SketchMobilityRelation> known, SketchConstraintSpec[]? proposed, bool complete,
        Action cancel, IReadOnlyList<SketchMobilityMotion>? preserve, bool replacingDrivers = false)
    {
        var curves = geometry.ToDictionary(curve => curve.Id, StringComparer.OrdinalIgnoreCase);
        return SketchMobility.Plan(geometry, known.Select(relation => relation).ToArray(),
            proposed?.Select(spec => spec).ToArray(), complete, null, cancel, preserve, replacingDrivers);
    }

    /// <summary>
    /// Builds the mobility report for the component reachable from the selected objects, then
    /// checks that each proposal whose operands were all read matches the current geometry.
    /// </summary>
    internal static SketchMobilityReport InspectMobility(Arguments args, DocumentState state,
        Transaction tx, McDocument sheet, Constraints2D manager, IReadOnlyCollection<McObjectId> selected,
        Dictionary<McObjectId, McObjectId[]> operands, Func<string, string?> findHandle, bool complete, Action cancel)
    {
        // These error codes mean an object or relation cannot be read into the model. They are
        // caught and turn it into an unsupported or undecoded entry rather than aborting the
        // inspection.
        static bool Unreadable(DomainException ex) => ex.Error.code is
            "OUT_OF_SCOPE" or "CONSTRAINTS_UNAVAILABLE" or "UNSUPPORTED_ENTITY_TYPE" or
            "OBJECT_IDENTITY_MISMATCH" or "INVALID_GEOMETRY" or "INVALID_ARGUMENT" or
            "CONSTRAINT_SCOPE_MISMATCH" or "DRAWING_RELATION_MISMATCH" or "VARIABLES_UNAVAILABLE" or
            "CONSTRAINT_VALUE_UNAVAILABLE";

        // operands maps each relation to its member objects, and dependents is the reverse index
        // from object to relations, used by the walk below.
        var dependents = new Dictionary<McObjectId, List<McObjectId>>();
        var relationIds = new HashSet<McObjectId>();
        foreach (var (id, members) in operands)
        {
            cancel();
            // A relation with no members is always included, even though no selected object can
            // reach it.
            if (members.Length == 0) relationIds.Add(id);
            else foreach (var member in members)
            {
                if (!dependents.TryGetValue(member, out var incident))
                    dependents.Add(member, incident = new());
                incident.Add(id);
            }
        }
        // Breadth-first walk: from object A with relations R1 {A,B} and R2 {B,C}, R1 adds B, B is
        // queued, and R2 then adds C.
        var reachable = selected.ToHashSet();
        var queue = new Queue<McObjectId>(reachable);
        while (queue.Count != 0)
        {
            cancel();
            // Objects that appear in no relation have nothing to expand.
            if (!dependents.TryGetValue(queue.Dequeue(), out var incident)) continue;
            foreach (var relationId in incident)
            {
                // HashSet.Add returns false for a relation already taken, so each relation is
                // expanded once and cycles end.
                if (!relationIds.Add(relationId)) continue;
                // Every relation in dependents came from operands, so this lookup has a key.
                foreach (var member in operands[relationId])
                    if (reachable.Add(member)) queue.Enqueue(member);
            }
        }

        // Without a requested workplane, curves are read in the XY frame.
        var frame = args.Workplane ?? DrawingWorkplane.XY;
        var sources = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);
        var curves = new List<SketchConstraintCurve>();
        var names = new Dictionary<McObjectId, string>();
        foreach (var id in reachable)
        {
            cancel();
            // The key is the handle when one is found, otherwise the id's string form. The same
            // key names the curve and its relation operands.
            var handle = findHandle(id.ToString());
            var key = handle ?? id.ToString();
            names.Add(id, key);
            if (handle != null)
            {
                try
                {
                    var source = SourceOf(CadStructureWriter.Find(state.Document.Database, handle), state, tx,
                         false, frame, cancel);
                    // A source is accepted only if it resolves back to the same native id. A
                    // mismatch falls through to the unsupported placeholder.
                    if (source.Native == id)
                    {
                        sources.Add(key, source);
                        curves.Add(source.Curve);
                        continue;
                    }
                }
                catch (DomainException ex) when (Unreadable(ex)) { }
            }
            // Unreadable or unresolved objects stay in the graph as "unsupported" curves, so their
            // relations still link the component.
            curves.Add(new SketchConstraintCurve(key, "unsupported"));
        }

        var known = new List<SketchMobilityRelation>();
        foreach (var id in relationIds)
        {
            cancel();
            // Every member of a kept relation was reached in the walk, so names has an entry for
            // each.
            var names_ = operands[id].Select(member => names[member]).ToArray();
            SketchConstraintSpec? spec = null;
            // A relation is decoded only when every operand was read as a source; otherwise its
            // spec stays null.
            if (names_.Length != 0 && names_.All(sources.ContainsKey))
            {
                using var info = manager.GetConstraintInfo(id);
                if (info != null)
                    try
                    {
                        double? variableValue = null;
                        if (info.IsDimensional)
                        {
                            // For angular dimensions the native parameter value is never used as a
                            // fallback, and the suppression flag is passed to the variable lookup.
                            var suppressed = info.Type == ConstraintType.DimAngular;
                            if (!info.VarId.IsNull && DrawingVariablesAccess.TryConstraintValue(sheet,
                                info.VarId, info.VarName, info.VarExpression, suppressed, out var exact))
                                variableValue = exact;
                            else if (!suppressed)
                            {
                                // Falls back to the native parameter value, keeping it only if
                                // finite.
                                var native = manager.GetConstraintParamValue(id);
                                if (double.IsFinite(native)) variableValue = native;
                            }
                        }
                        // A dimensional relation without a usable value is left undecoded rather
                        // than given an arbitrary number.
                        if (!info.IsDimensional || variableValue.HasValue)
                            spec = DecodeConstraint(info, variableValue,
                                member => sources[names[member]], frame);
                    }
                    catch (DomainException ex) when (Unreadable(ex))
                    {
                        // Keep the topological relation visible, but leave its operation undecodable.
                    }
            }
            // Each reachable relation is added, with a null spec when it could not be decoded.
            known.Add(new SketchMobilityRelation(id.ToString(), spec, names_));
        }

        var result = PlanDrawing(curves, known, args.ProposedDrawingConstraints, complete, cancel, args.PreserveMotion, replacingDrivers: false);
        var proposed = args.ProposedDrawingConstraints;
        // Proposals are checked against current geometry only when the plan was not rejected.
        if (proposed != null && proposed.Length > 0 && result.state != "rejected")
        {
            foreach (var candidate in proposed)
            {
                // Collects up to three distinct, non-null operand ids, compared case-insensitively
                // like the source keys.
                var ids = new[] { candidate.First, candidate.Second, candidate.Third }
                    .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Proposals that touch an object that was not read as a source are skipped here.
                if (!ids.All(sources.ContainsKey)) continue;
                try
                {
                    DrawingProfileGeometry.Validate(new[] { candidate }, ids.Select(id => sources[id].Curve).ToArray());
                }
                catch (DomainException ex) when (Unreadable(ex))
                {
                    // Rethrows with the same code, adding the proposal and the plan already
                    // computed as details.
                    throw new DomainException(ex.Error.code, ex.Message, false,
                        new { proposed_constraint = candidate, before = result,
                            reason = "drawing_add_requires_matching_current_geometry" });
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Turns one native constraint into a canonical spec: it resolves the operand sources and
    /// segments, maps the native type to a relation kind and checks that the operand shape fits
    /// that kind.
    /// </summary>
    internal static SketchConstraintSpec DecodeConstraint(ConstraintInfo info, double? value,
        Func<McObjectId, Source> Source, SketchPlaneSpec frame)
    {
        var operands = new[] { info.FirstObject, info.SecondObject, info.ThirdObject }
            .Where(reference => reference != null && !reference.ObjectId.IsNull).ToArray();
        // A relation must have one to three bound operands.
        Need(operands.Length is > 0 and <= 3, "OUT_OF_SCOPE", "Unexpected number of actual native relation operands.");
        var first = Source(info.FirstObject.ObjectId);
        var second = info.SecondObject != null && !info.SecondObject.ObjectId.IsNull
            ? Source(info.SecondObject.ObjectId) : null;
        var third = info.ThirdObject != null && !info.ThirdObject.ObjectId.IsNull
            ? Source(info.ThirdObject.ObjectId) : null;
        var firstSegment = DrawingConstraints431.Segment(first.Curve, info.FirstObject);
        var secondSegment = second == null ? null : DrawingConstraints431.Segment(second.Curve, info.SecondObject);
        var thirdSegment = third == null ? null : DrawingConstraints431.Segment(third.Curve, info.ThirdObject);
        // Maps the native type name to a canonical kind; any type not listed raises OUT_OF_SCOPE.
        var canonical = info.Type.ToString() switch
        {
            "GeomHorizontal" => "horizontal",
            "GeomVertical" => "vertical",
            "GeomParallel" => "parallel",
            "GeomPerpendicular" => "perpendicular",
            "GeomEqual" => "equal",
            "GeomConcentric" => "concentric",
            "GeomCoincident" => "coincident",
            "GeomCollinear" => "collinear",
            "GeomTangent" => "tangent",
            "GeomSmooth" => "smooth",
            "GeomSymmetric" => "symmetric",
            "GeomFix" => DrawingConstraints431.WholeObject(info.FirstObject) ? "fix" : "fix_point",
            "DimRadial" => "radius",
            "DimDiametrical" => "diameter",
            "DimAligned" => first.Curve.Kind != "polyline" && second?.Native == first.Native ? "length" : "distance",
            "DimHorizontal" => "distance_x",
            "DimVertical" => "distance_y",
            "DimAngular" => "angle",
            _ => throw new DomainException("OUT_OF_SCOPE", "Selected component contains an unsupported native constraint type: " + info.Type, false)
        };
        string? firstVertex = null, secondVertex = null;
        // Kinds other than point-based ones and length must reference whole objects, not
        // subentities.
        if (canonical is not ("coincident" or "smooth" or "distance" or "distance_x" or "distance_y" or "fix_point" or "length"))
            Need(operands.All(reference => DrawingConstraints431.WholeObject(reference)),
                "OUT_OF_SCOPE", "Whole-curve relation unexpectedly references an unbound subentity.");
        // Point-based kinds record which point of the first operand they use.
        if (canonical is "coincident" or "smooth" or "distance" or "distance_x" or "distance_y" or "fix_point")
            firstVertex = VertexOf(first, info.FirstObject);
        // Two-point kinds also require a second source and record its point.
        if (canonical is "coincident" or "smooth" or "distance" or "distance_x" or "distance_y")
        {
            Need(second != null, "CONSTRAINTS_UNAVAILABLE", "Second source missing.");
            secondVertex = VertexOf(second!, info.SecondObject);
        }
        // A length must use two distinct endpoints of one segment that resolves to a line, with
        // both references on the same segment.
        if (canonical == "length")
            Need(NanoCAD.Contracts.DrawingConstraintOperands431.Resolve(first.Curve, firstSegment).Kind == "line"
                && firstSegment == DrawingConstraints431.Segment(first.Curve, info.SecondObject)
                && VertexOf(first, info.FirstObject) != VertexOf(first, info.SecondObject),
                "OUT_OF_SCOPE", "Length must reference distinct endpoints of one line or straight Polyline segment.");
        // Only symmetric takes a third operand, and for it the third operand is required.
        Need(canonical == "symmetric" ? third != null : third == null,
            "CONSTRAINT_SCOPE_MISMATCH", "Unexpected third operand in an ordinary drawing relation.");
        // For length, the second curve and segment are dropped, since both ends lie on the first
        // curve.
        var decoded = new SketchConstraintSpec(
            canonical,
            first.Curve.Id,
            canonical == "length" ? null : second?.Curve.Id,
            firstVertex,
            secondVertex,
            value,
            third?.Curve.Id,
            firstSegment,
            canonical == "length" ? null : secondSegment,
            thirdSegment);
        // A distance between two points of the same polyline is rewritten into the contracts'
        // canonical form, using only that curve.
        return canonical == "distance" && first.Curve.Kind == "polyline" && decoded.Second == decoded.First
            ? NanoCAD.Contracts.DrawingConstraintOperands431.Canonical(decoded, new Dictionary<string, NanoCAD.Contracts.SketchConstraintCurve>
                { [decoded.First!] = first.Curve })
            : decoded;
    }

    /// <summary>
    /// Names the point a relation operand references: a point subentity by its type, otherwise the
    /// start, end or center of the source (or of its segment) at the referenced position.
    /// </summary>
    private static string? VertexOf(Source source, IConstraintObjectInfo reference)
    {
        // A bound point subentity names its role directly from its subtype.
        if (!reference.SubentId.IsNull) return NativeSketchMembers385.PointRole(ConstraintInfo.GetSubentSubType(reference.SubentId));
        var segment = DrawingConstraints431.Segment(source.Curve, reference); var at = reference.PointRefOnObject;
        foreach (var role in new[] { "start", "end", "center" })
        {
            Multicad.Geometry.Point3d p;
            // Roles the curve or segment cannot provide raise DomainException and are skipped.
            try { p = Point(source, role, segment); } catch (DomainException) { continue; }
            // The first role whose point matches the referenced position in X, Y and Z wins,
            // checked in the order start, end, center.
            if (DrawingProfileGeometry.Near(p.X, at.X) && DrawingProfileGeometry.Near(p.Y, at.Y) && DrawingProfileGeometry.Near(p.Z, at.Z)) return role;
        }
        // No role matches, so the reference is not at a recognized point.
        return null;
    }

    /// <summary>Every requested state is resolved to the native AssocVariable object, not a saved coordinate.</summary>
    private static AssocBinding BindAssoc(DrawingVariableState[] variables, DocumentState state, Transaction tx)
    {
        // At least one variable is required, since the network is taken from the variables' owner.
        Need(variables.Length != 0, "CAPABILITY_UNAVAILABLE", "Create a drawing dimension before creating User drivers in this ACAD network.");
        var result = new Dictionary<McObjectId, ObjectId>();
        var network = ObjectId.Null;
        foreach (var variable in variables)
        {
            var handle = variable.Id.Handle;
            // The variable handle must resolve to a live, non-erased object in the current
            // database.
            var found = state.Document.Database.TryGetObjectId(new Handle(handle), out var Native);
            Need(handle != 0 && found && !Native.IsNull && !Native.IsErased,
                "OBJECT_IDENTITY_MISMATCH", "Drawing variable has no current native database identity.");
            // The resolved handle must map back to the same identity in the active document.
            Need(McObjectId.FromHandle(Native.Handle.Value, McDocument.ActiveDocument.ID) == variable.Id,
                "OBJECT_IDENTITY_MISMATCH", "Native variable handle resolves to a different identity.");
            var Associative = tx.GetObject(Native, OpenMode.ForRead) as AssocVariable;
            Need(Associative != null, "CAPABILITY_UNAVAILABLE", "ACAD variable is not a public native AssocVariable: " + tx.GetObject(Native, OpenMode.ForRead).GetType().FullName);
            Need(Associative!.Name == variable.Name && Associative.Expression == variable.Expression,
                "VARIABLES_UNAVAILABLE", "ACAD and database variable metadata disagree.");
            // The first variable fixes the network, and every later one must have the same owner.
            if (network.IsNull) network = Associative.OwnerId;
            Need(Associative.OwnerId == network, "OUT_OF_SCOPE", "Drawing variables belong to different association networks.");
            result.Add(variable.Id, Native);
        }
        // The shared owner must be an AssocNetwork, and each bound variable must be among its
        // actions.
        Need(tx.GetObject(network, OpenMode.ForRead) is AssocNetwork, "OUT_OF_SCOPE", "Native variable owner is not an association network.");
        var actions = ((AssocNetwork)tx.GetObject(network, OpenMode.ForRead)).GetActions.Cast<ObjectId>().ToHashSet();
        Need(result.Values.All(actions.Contains), "OBJECT_IDENTITY_MISMATCH", "Variable absent from its owning network actions.");
        return new AssocBinding(result, network);
    }

    /// <summary>
    /// Opens its own transaction, binds all variables, and asks the target variable to validate the
    /// name and expression the edit would give it.
    /// </summary>
    private static void ValidateAssoc(DrawingProfileEdit edit, DrawingVariableState[] variables, McObjectId target, DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var binding = BindAssoc(variables, state, tx);
        // A null target means the first requested variable.
        var id = target.IsNull ? variables[0].Id : target;
        var live = (AssocVariable)tx.GetObject(binding.Variables[id], OpenMode.ForRead);
        // Setting an expression keeps the live name and uses the new expression; other edits use
        // the edit's name. Creating a variable turns its value into an expression in invariant
        // round-trip form, so 2.5 becomes "2.5". Any other action keeps the live expression.
        var name = edit.Action == "set_drawing_expression" ? live.Name : edit.Name!;
        var expression = edit.Action == "set_drawing_expression" ? edit.Expression!
            : edit.Action == "create_drawing_variable" ? edit.Value!.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : live.Expression;
        string outcome = "";
        Teigha.Runtime.ErrorStatus status;
        // Exceptions from native validation are reported as INVALID_ARGUMENT with the exception
        // message.
        try { status = live.ValidateNameAndExpression(name, expression, ref outcome); }
        catch (System.Exception ex) { throw new DomainException("INVALID_ARGUMENT", "Native association validation rejected: " + ex.Message, false); }
        // A non-OK status is reported with the outcome text that validation filled in.
        if (status != Teigha.Runtime.ErrorStatus.OK)
            throw new DomainException("INVALID_ARGUMENT", "Native association validation rejected: " + outcome, false);
    }
}
