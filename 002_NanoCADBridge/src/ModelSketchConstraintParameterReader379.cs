/*
 * Reads the current control value of each requested sketch constraint parameter id in request
 * order through NativeSketchConstraintWriter385.ReadControl and returns the results as an array.
 */
using System.Runtime.CompilerServices;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelSketchConstraintParameterReader379
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ModelSketchConstraintParameterRead379[] Read(
        Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var reads = new List<ModelSketchConstraintParameterRead379>();
        var budget = new ModelInventoryBudget(cancel);
        // A missing id list yields an empty array; every read passes through the budget before it
        // is kept.
        foreach (var id in args.SketchConstraintParameterIds ?? Array.Empty<string>())
        {
            cancel();
            var value = NativeSketchConstraintWriter385.ReadControl(args, state, tx, id, cancel);
            budget.Add(value);
            reads.Add(value);
        }
        return reads.ToArray();
    }
}
