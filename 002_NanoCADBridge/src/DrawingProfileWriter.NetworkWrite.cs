/*
 * Writes associative variables and 2D constraints into the native drawing, then re-reads the
 * result to confirm it matches the plan. WriteAssocVariables creates, renames or re-expresses an
 * AssocVariable inside one committed transaction. Add maps a relation spec onto the matching
 * Constraints2D call, resolving polyline segments and curve point subentities. VerifyNetwork opens
 * a fresh transaction and rebuilds the source and relation inventory. It raises a DomainException,
 * through Need or directly, when identities, names, values, expressions or protected geometry
 * differ from what the edit allowed. Verification compares against the Binding captured before the
 * writes, so it runs after them.
 */
using Multicad;
using Multicad.Geometry;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System;
using System.Text.Json;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NanoCADBridge;

static partial class DrawingProfileWriter {
    /// <summary>
    /// Applies one variable edit. For create, the new variable is added to the database and to the
    /// network before its name and expression are set. It borrows the evaluator of the first
    /// variable in plan.Before, so that list must not be empty. Any other action edits plan.Target
    /// in place: name_drawing_parameter renames it, and every other action replaces its expression
    /// while keeping its own evaluator.
    /// </summary>
    static Multicad.McObjectId WriteAssocVariables(NanoCAD.Contracts.DrawingProfileEdit edit, VariablePlan plan, DocumentState state) {
        using var transaction = state.Document.Database.TransactionManager.StartTransaction();
        var binding = BindAssoc(plan.Before, state, transaction);
        ObjectId created = ObjectId.Null;
        if (edit.Action == "create_drawing_variable") {
            using var variable = new AssocVariable();
            created = state.Document.Database.AddDBObject(variable);
            transaction.AddNewlyCreatedDBObject(variable, true);
            ((AssocNetwork)transaction.GetObject(binding.Network, OpenMode.ForWrite)).AddAction(created, true);
            variable.SetName(edit.Name!, true);
            var evaluator = ((AssocVariable)transaction.GetObject(binding.Variables[plan.Before[0].Id], OpenMode.ForRead)).EvaluatorId;
            var error = "";
            // The numeric value is written with the round-trip format and invariant culture, so a
            // value such as 0.1 becomes "0.1" whatever the current locale is.
            variable.SetExpression(edit.Value!.Value.ToString("R", CultureInfo.InvariantCulture), evaluator, true, true, ref error);
        } else {
            var variable = (AssocVariable)transaction.GetObject(binding.Variables[plan.Target], OpenMode.ForWrite);
            if (edit.Action == "name_drawing_parameter") variable.SetName(edit.Name!, true);
            else { var error = ""; variable.SetExpression(edit.Expression!, variable.EvaluatorId, true, true, ref error); }
        }
        // Nothing reaches the drawing unless this commit runs; an exception thrown earlier leaves
        // the transaction to be disposed uncommitted.
        transaction.Commit();
        // Only a created variable yields an id, converted from its database handle into a Multicad
        // id in the active document; edits to existing variables return McObjectId.Null.
        return created.IsNull ? Multicad.McObjectId.Null : Multicad.McObjectId.FromHandle(created.Handle.Value, ((Multicad.McObject)Multicad.DatabaseServices.McDocument.ActiveDocument).ID);
    }

    /// <summary>
    /// Creates one native constraint or dimension for a spec and returns its id. Sources are looked
    /// up by the spec's First, Second and Third keys. An unknown Kind or point name ends in an
    /// INVALID_ARGUMENT DomainException.
    /// </summary>
    static Multicad.McObjectId Add(Constraints2D manager, NanoCAD.Contracts.SketchConstraintSpec spec, Dictionary<string, Source> sources) {
        // Uses the whole curve when no segment index is given; otherwise the segment is first
        // resolved against the curve and then addressed as a polyline segment subentity. For
        // example, segment 2 becomes MakePolylineSegmentId(native, 2).
        Multicad.McObjectId Operand(Source s, int? segment) {
            if (segment is null) return s.Native;
            DrawingConstraintOperands431.Resolve(s.Curve, segment);
            return ConstraintInfo.MakePolylineSegmentId(s.Native, segment.Value);
        }
        // Point subentity of the operand: the start, end or center of the curve or of its segment.
        Multicad.McObjectId PointId(Source s, string? point, int? segment) => ConstraintInfo.MakeCurvePointId(Operand(s, segment), point switch {
            "start" => SubentSubType.SubentTypeCurveStartPt, "end" => SubentSubType.SubentTypeCurveEndPt, "center" => SubentSubType.SubentTypeCurveCenterPt,
            _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported drawing relation point.", false) });
        // Smooth relations are reordered by the curve kinds of both operands before any operand
        // ids are built, so first and second below follow the reordered spec.
        if (spec.Kind == "smooth") spec = SplineConstraintGeometry445.NativeOrder(spec,
            DrawingConstraintOperands431.Resolve(sources[spec.First].Curve, spec.FirstSegmentIndex).Kind,
            DrawingConstraintOperands431.Resolve(sources[spec.Second!].Curve, spec.SecondSegmentIndex).Kind);
        // b stays null for single-operand kinds such as horizontal or radius. In that case second
        // is McObjectId.Null, and only kinds that need two operands read b.
        Source a = sources[spec.First], b = spec.Second is null ? null! : sources[spec.Second];
        // Evaluated only for angle: it measures the angle between both resolved curves and maps
        // the measurement's annotation point onto a's workplane for the angular dimension.
        Multicad.Geometry.Point3d Sector() => DrawingWorkplaneNative.Point(a.Workplane,
            DrawingAngularGeometry.Measure(DrawingConstraintOperands431.Resolve(a.Curve, spec.FirstSegmentIndex), DrawingConstraintOperands431.Resolve(b.Curve, spec.SecondSegmentIndex)).Annotation);
        var first = Operand(a, spec.FirstSegmentIndex);
        var second = b is null ? McObjectId.Null : Operand(b, spec.SecondSegmentIndex);
        // The PointId calls sit inside the arms, so a point name is checked only for kinds that
        // use points. Length dimensions the first operand against itself, from its start point to
        // its end point.
        return spec.Kind switch {
            "horizontal" => manager.AddGeomHorizontal(first),
            "vertical" => manager.AddGeomVertical(first),
            "parallel" => manager.AddGeomParallel(first, second),
            "perpendicular" => manager.AddGeomPerpendicular(first, second),
            "equal" => manager.AddGeomEqual(first, second),
            "concentric" => manager.AddGeomConcentric(first, second),
            "collinear" => manager.AddGeomCollinear(first, second),
            "tangent" => manager.AddGeomTangent(first, second),
            // For a split Polyline row, fix only the isolated native segment instead of the complete parent curve.
            "fix" => manager.AddGeomFix(first),
            "symmetric" => manager.AddGeomSymmetric(first, second, Operand(sources[spec.Third!], spec.ThirdSegmentIndex)),
            "fix_point" => manager.AddGeomFix(first, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex)),
            "coincident" => manager.AddGeomCoincident(first, second, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex), PointId(b, spec.SecondPoint, spec.SecondSegmentIndex)),
            "smooth" => manager.AddGeomSmooth(first, second, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex), PointId(b, spec.SecondPoint, spec.SecondSegmentIndex)),
            "radius" => manager.AddDimRadial(first),
            "diameter" => manager.AddDimDiametrical(first),
            "length" => manager.AddDimAligned(first, first, PointId(a, "start", spec.FirstSegmentIndex), PointId(a, "end", spec.FirstSegmentIndex)),
            "distance" => manager.AddDimAligned(first, second, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex), PointId(b, spec.SecondPoint, spec.SecondSegmentIndex)),
            "distance_x" => manager.AddDimHorizontal(first, second, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex), PointId(b, spec.SecondPoint, spec.SecondSegmentIndex)),
            "distance_y" => manager.AddDimVertical(first, second, PointId(a, spec.FirstPoint, spec.FirstSegmentIndex), PointId(b, spec.SecondPoint, spec.SecondSegmentIndex)),
            "angle" => manager.AddDimAngular(first, second, Sector()),
            _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported drawing relation.", false)
        };
    }

    /// <summary>
    /// Checks the freshly solved native network against the pre-edit Binding and returns it. added
    /// holds the ids of new relations in the same order as edit.Constraints. When variables is
    /// given, it supplies the planned names, values and expressions, keyed by variable.
    /// </summary>
    static Network VerifyNetwork(DrawingProfileEdit edit, Binding before, McObjectId[] added, DocumentState state, Action cancel, VariablePlan? variables = null) {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // Sources are re-read only for the selected curves and keyed case-insensitively by curve
        // id, so later lookups by spec.First match regardless of letter case.
        var sources = before.Selected.Values.Select(s => SourceOf(s.Id, state, tx, true, s.Workplane, cancel)).ToDictionary(s => s.Curve.Id, StringComparer.OrdinalIgnoreCase);
        var network = ReadNetwork(before.Sheet, sources, state, tx, cancel);
        Need(network.Available, "CONSTRAINTS_UNAVAILABLE", "Resulting network inventory is unavailable.");
        // Relations that this edit removes are left out of the set that must survive.
        var previous = before.Network.Relations.Where(r => edit.ConstraintIds is null || !edit.ConstraintIds.Contains(Key(r.Id), StringComparer.OrdinalIgnoreCase)).ToDictionary(r => r.Id, r => r);
        var current = network.Relations.ToDictionary(r => r.Id, r => r);
        var expected = previous.Keys.Concat(added).ToHashSet();
        // Added ids must be unique and new. If the earlier inventory was available, the result
        // must hold exactly the survivors plus the additions. If it was not, those ids need only
        // be present. For example, with survivors {A,B} and added {C}, the first case requires
        // exactly {A,B,C}.
        Need(added.Distinct().Count() == added.Length && added.All(id => !previous.ContainsKey(id)) && (before.Network.Available ? expected.SetEquals(current.Keys) : expected.IsSubsetOf(current.Keys)), "CONSTRAINTS_UNAVAILABLE", "The verified additions or previously observed constraint identities differ from the resulting native inventory.");
        foreach (var old in previous.Values) {
            var now = current[old.Id]; var changedDimension = edit.Action == "set_drawing_dimension" && old.Id.ToString().Equals(edit.ConstraintId, StringComparison.OrdinalIgnoreCase);
            // With a variable plan, a relation bound to a variable is expected to carry that
            // variable's planned name, not its old one.
            var legacyName = variables is null || old.Variable.IsNull ? old.Name : variables.Names[Key(old.Variable)]!;
            Need(old.Type == now.Type && old.References == now.References && old.Variable == now.Variable && legacyName == now.Name && ((old.Spec is null && now.Spec is null) || (old.Spec is not null && now.Spec is not null && SameRelation(old.Spec!, now.Spec!, sources))), "CONSTRAINT_SCOPE_MISMATCH", "Existing relation identity or point binding changed.");
            if (variables is not null) {
                if (!old.Variable.IsNull) {
                    // Variable-bound relations are judged only against the plan. The value must be
                    // near the planned value, and the expressions are compared as canonical parses
                    // rather than as raw stored text.
                    Need(now.Value is not null && DrawingProfileGeometry.Near(now.Value.Value, variables.Values[Key(old.Variable)]) && now.Expression is not null &&
                        ModelArithmetic.ParseStored(now.Expression, cancel).Canonical ==
                        ModelArithmetic.ParseStored(variables.Expressions[Key(old.Variable)], cancel).Canonical, "NATIVE_GEOMETRY_MISMATCH", "Dimension did not follow its planned variable expression/value.");
                    continue;
                }
            }
            // Every other survivor must keep its expression and value. The exception is the
            // dimension targeted by set_drawing_dimension, which must instead reach edit.Value
            // within tolerance.
            bool unchanged = !changedDimension && (old.Expression == now.Expression && ((old.Value is null && now.Value is null) || (old.Value is not null && now.Value is not null && DrawingProfileGeometry.Near(old.Value.Value, now.Value.Value))));
            bool wanted = changedDimension && now.Value is not null && DrawingProfileGeometry.Near(now.Value.Value, edit.Value!.Value);
            Need(unchanged || wanted, "NATIVE_GEOMETRY_MISMATCH", "Unexpected driving value/expression after solve.");
        }
        // Each added relation must match its requested spec. A requested value must already equal
        // the solved value, so adding a dimension with a value cannot move geometry.
        for (int i = 0; i < added.Length; i++) {
            var created = current[added[i]]; var requested = edit.Constraints![i];
            if (created.Spec is null || !SameRelation(created.Spec, requested, sources))
                throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "Created relation has different type/sources/point references.", false, new { added = added[i].ToString(), requested, current = created.Spec });
            if (requested.Value is not null && (created.Value is null || !DrawingProfileGeometry.Near(created.Value.Value, requested.Value.Value)))
                throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "Created dimension value differs from current geometry.", false, new { requested.Kind, requested.Value, current = created.Value, created.Expression });
        }
        // Every previously observed source must keep its native id, its layer and its polyline
        // parent state. Geometry must stay identical for constraint additions, variable actions
        // and removals, and for any source outside the selection.
        foreach (var s in before.Network.Sources.Values) {
            Need(network.Sources.TryGetValue(s.Curve.Id, out var now) && now.Native == s.Native && now.Layer == s.Layer, "OBJECT_IDENTITY_MISMATCH", "Observed source identity or layer changed.");
            Need(DrawingConstraints431.ParentPreserved(s, now), "OBJECT_IDENTITY_MISMATCH", "Native solver changed the retained Polyline frame, topology or widths.");
            if (edit.Action is "add_drawing_constraints" or "create_drawing_variable" or "name_drawing_parameter" || IsRemoval(edit) || !before.Selected.ContainsKey(s.Curve.Id)) Need(DrawingProfileGeometry.Same(s.Curve, now.Curve), "NATIVE_GEOMETRY_MISMATCH", "Constraint write changed geometry that should remain unchanged.");
        }
        foreach (var relation in network.Relations.Where(r => r.Spec is not null)) {
            var spec = relation.Spec!;
            // Fixed points and fixed curves in the result are compared with their geometry in
            // before.Selected, and every relation is revalidated against the solved curves.
            if (spec.Kind == "fix_point") Need(DrawingProfileGeometry.Same(DrawingConstraintOperands431.Point(before.Selected[spec.First].Curve, spec.FirstSegmentIndex, spec.FirstPoint), DrawingConstraintOperands431.Point(sources[spec.First].Curve, spec.FirstSegmentIndex, spec.FirstPoint)), "NATIVE_GEOMETRY_MISMATCH", "A fixed point moved.");
            if (spec.Kind == "fix") Need(DrawingProfileGeometry.Same(before.Selected[spec.First].Curve, sources[spec.First].Curve), "NATIVE_GEOMETRY_MISMATCH", "A fixed complete drawing object changed geometry.");
            DrawingProfileGeometry.Validate(new[] { spec }, sources.Values.Select(s => s.Curve).ToArray());
        }
        return network;
    }
}
