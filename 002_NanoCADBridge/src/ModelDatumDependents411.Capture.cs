using Mc3 = Multicad.Mc3D;
using Multicad;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelDatumDependents411
{
    /// <summary>
    /// Captures the selected part with its full design, the owned downstream closure of the given
    /// roots, the native inputs of every affected sketch of the part, the storage bindings of the
    /// body, roots and those inputs, and the part-edge sources whose geometry may move with them.
    /// </summary>
    internal static Snapshot Capture(Mc3.Mc3dSolid body, ObjectId representation, ModifyArguments args, DocumentState state,
        Transaction tx, IEnumerable<McObjectId> roots, Action cancel)
    {
        var drawing = ModelFeatureReorderState345.Scope(state, tx);
        var part = ModelFeatureReorderState345.Capture(body, representation, args, state, tx, cancel, true);
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var rootIds = roots.Distinct().ToArray();
        var affected = ModelDependencyGraph410.OwnedClosure(body, rootIds, cancel, part.Views);
        var inputs = new Dictionary<string, NativeSketchMembers385.Snapshot>(StringComparer.OrdinalIgnoreCase);
        var moving = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in part.Contents)
        {
            cancel();
            if (id.GetObjectOfType<Mc3.PlanarSketch>() is { } sketch && sketch.ID == id && affected.Contains(Key(id)))
            {
                Need(sketch.HostSolidID == body.ID && sketch.DbEntity.Document?.ID == owner.ID,
                    "SKETCH_OWNERSHIP_MISMATCH", "An affected native sketch is not hosted by the selected part in its owner document.");
                inputs.Add(Key(id), NativeSketchMembers385.Capture(sketch, state, tx, cancel));
            }
            // A projected part edge moves when the feature that produced it is downstream of a
            // root.
            if (id.GetObjectOfType<Mc3.ProjectionSketchEnt>() is { } projected && projected.ID == id
                && projected.HostSolidID == body.ID && projected.DbEntity.Document.ID == body.DbEntity.Document.ID
                && projected.SrcObjectID is var source && source.IsEdge && source.ParentId == body.ID
                && affected.Contains(Key(source.HostFeatureOrParentId)))
                moving.Add(Key(source));
        }
        var storage = ModelSketchConstraintMetadata379.Bind(new[] { body.ID }.Concat(rootIds)
            .Concat(inputs.Values.SelectMany(input => new[] { input.Sketch.ID }.Concat(input.Helpers).Concat(input.Construction.Select(c => c.Id)))),
            part.Representation, owner, drawing, state, tx, cancel);
        return new Snapshot(part, rootIds, affected, inputs, storage, moving);
    }
}
