/*
 * Guards and checks edits to a retained shared-sketch sweep source, and builds revolved solids for
 * expected-metric checks. RequireRetainedSweepEdit runs before an edit and rejects anything but a
 * single-consumer radius or diameter change on the captured source Circle. VerifyRetainedSweeps
 * compares before and after snapshots for body, sketch and owner identity, protected dependencies,
 * circle geometry, sketch constraints, drawing membership and views. RevolutionTool turns profile
 * sources into a closed native curve and revolves it about an axis. ExpectedRevolved replays tail
 * features on that solid and reads its metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    private static void RequireRetainedSweepEdit(DrawingProfileEdit edit, Binding binding, IEnumerable<Consumer> consumers)
    {
        var retained = consumers.Where(c => c.RetainedSweeps is not null).ToArray();
        // Without any consumer holding retained sweeps, no restriction applies and the edit passes
        // unchecked.
        if (retained.Length == 0) return;
        Need(edit.Action == "set_drawing_dimension" && consumers.Count() == 1,
            "OUT_OF_SCOPE", "The shared-sketch sweep source route edits one existing Circle radius/diameter in its one owning native part.");
        var relation = FindDimension(edit, binding.Network);
        var spec = relation.Spec;
        // Single requires exactly one selected source, and the dimension's first entity must be
        // that source's curve.
        Need(spec is not null && (spec.Kind is "radius" or "diameter") &&
                spec.First == binding.Selected.Values.Single().Curve.Id, "OUT_OF_SCOPE",
            "Select the actual retained Circle's existing radius/diameter constraint; no internal sketch solver or other dimensional DOF is inferred.");
        var body = retained[0].RetainedSweeps!;
        // Both identifiers compare case-insensitively, so a constraint id differing only in letter
        // case still matches.
        Need(body.ConstraintId.Equals(edit.ConstraintId, StringComparison.OrdinalIgnoreCase) &&
                body.SourceVariable.Equals(Key(relation.Variable), StringComparison.OrdinalIgnoreCase),
            "CONSTRAINT_SCOPE_MISMATCH", "The requested dimension is not the actual captured source Circle driver.");
    }

    private static void VerifyRetainedSweeps(RetainedSweepBody before, RetainedSweepBody after,
        ObjectId oldRepresentation, ObjectId representation, Action cancel)
    {
        Need(before.Body == after.Body && before.Sketch == after.Sketch &&
                before.SourceId == after.SourceId && before.Owner == after.Owner,
            "OBJECT_IDENTITY_MISMATCH", "Source edit changed the native body/shared sketch/source owner identity.");
        // On mismatch, the error carries a diagnostics capture of both protected snapshots rather
        // than a plain message.
        if (!ModelProfileRebindState349.Equivalent(before.Protected, after.Protected, cancel))
            throw new DomainException("MODEL_DEPENDENCY_CHANGED",
                "Source edit changed a retained peer, path, feature order, dependency, driver/formula, source relationship or readable owned data.", false,
                DrawingProfileRetainedDiagnostics366.Capture(Key(before.Body), Key(before.Sketch), before.SourceId,
                    before.ConstraintId, before.Protected, after.Protected, cancel));
        Need(NanoCAD.Contracts.DrawingRetainedCircleEdit366.Verify(before.Shapes, after.Shapes, after.Radius,
                (a, b) => ModelProfileRebindState349.Equivalent(a, b, cancel), cancel, out var reason),
            "PROFILE_GEOMETRY_MISMATCH", reason);
        // Constraints are compared pairwise by position, so a reordered but otherwise equal list
        // also fails.
        Need(before.Constraints.Length == after.Constraints.Length &&
                before.Constraints.Zip(after.Constraints).All(pair =>
                    ModelSketchConstraintObservation353.Equivalent(pair.First, pair.Second, cancel)),
            "MODEL_DRIVER_CHANGED", "A retained native sketch's observed constraint graph changed unexpectedly.");
        // Example: if representation A was replaced by B, after-minus-before may hold only B,
        // before-minus-after only A, and A must be absent afterwards unless A equals B.
        Need(after.Inventory.Except(before.Inventory).All(id => id == representation) &&
                before.Inventory.Except(after.Inventory).All(id => id == oldRepresentation) &&
                (representation == oldRepresentation || !after.Inventory.Contains(oldRepresentation)),
            "OBJECT_IDENTITY_MISMATCH", "Source edit changed unrelated drawing membership or left a duplicate body representation.");
        ModelViewFollowers.Verify(after.Body.GetObjectOfType<Mc3dSolid>(), before.Views, cancel, true);
    }

    #region Revolve bootstrap

    private static Solid3d RevolutionTool(IEnumerable<Source> profileSources, Source axis, Action cancel, double angle = 2 * Math.PI)
    {
        var profile = profileSources.Select(s => s.Curve).ToArray();
        // Any arc forces a polycurve path so bulges are kept; otherwise the straight-segment
        // profile builder is used.
        var path = profile.Any(c => c.Kind == "arc") ? ModelPolycurve.FromCurves(profile, cancel) : DrawingProfileGeometry.Profile(profile, cancel);
        using Curve curve = path.Kind == "circle"
            ? new Circle(new(path.Center!.X, path.Center.Y, 0), Vector3d.ZAxis, path.Radius)
            : new Polyline(path.Vertices.Length);
        if (curve is Polyline line)
        {
            for (var i = 0; i < path.Vertices.Length; i++)
            {
                cancel();
                var p = path.Vertices[i];
                // Only polycurve paths supply bulges; other kinds get 0, giving straight segments.
                line.AddVertexAt(i, new(p.X, p.Y), path.Kind == "polycurve" ? path.Bulges[i] : 0, 0, 0);
            }
            line.Closed = true;
        }
        // The axis is read in local XY at z 0; its direction runs from start to end and is
        // normalized.
        var o = new Point3d(axis.Curve.Start.X, axis.Curve.Start.Y, 0);
        var v = new Point3d(axis.Curve.End.X, axis.Curve.End.Y, 0);
        var tool = new Solid3d();
        // On any failure the half-built solid is disposed before rethrowing; on success the caller
        // owns it.
        try
        {
            tool.RecordHistory = false;
            using var options = new RevolveOptions();
            cancel();
            tool.CreateRevolvedSolid(curve, o, (v - o).GetNormal(), angle, 0, options);
            ModelFeatureOracle.Read(tool);
            // The revolve happens in workplane-local coordinates, and the solid is then moved into
            // place by the axis workplane's matrix.
            tool.TransformBy(DrawingWorkplaneNative.Matrix(axis.Workplane));
            return tool;
        }
        catch { tool.Dispose(); throw; }
    }

    private static ModelFeatureOracle.Metrics ExpectedRevolved(RevolvedBody model,
        Dictionary<string, Source> selected, Action cancel)
    {
        // Profile and axis handles must be keys of selected. The using disposes this temporary
        // solid once its metrics are read.
        using var body = RevolutionTool(model.ProfileSources.Select(h => selected[h]), selected[model.AxisSource], cancel, model.Angle);
        // Tail features are applied in their stored order, so the metrics reflect the full feature
        // history.
        foreach (var feature in model.Tail) ModelPlacementHistory.Apply(body, feature, cancel);
        return ModelFeatureOracle.Read(body);
    }
    #endregion
}
