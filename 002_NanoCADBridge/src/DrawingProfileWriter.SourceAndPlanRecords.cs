/*
 * Declares the records DrawingProfileWriter uses to hold source curves, retained sweep bodies,
 * revolved bodies and variable plans. Only VariablePlan computes anything: it derives constraint
 * ids from its stored variable states.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    /// <summary>
    /// Parent defaults to null when omitted, and Name can only be set through an object
    /// initializer.
    /// </summary>
    internal sealed record Source(ObjectId Id,McObjectId Native, SketchConstraintCurve Curve, string Layer, SketchPlaneSpec Workplane, DrawingConstraints431.Parent? Parent=null)
    {
        /// <summary>A name given to the source entity; null unless set.</summary>
        internal string? Name { get; init; }
    }
    private sealed partial record RetainedSweepBody
    {
        /// <summary>
        /// None of these init-only properties has an initializer, so any that the creator leaves
        /// unset stay null.
        /// </summary>
        public DrawingRetainedShape366[] Shapes { get; init; }
        public DrawingRetainedSweepConsumer366[] Consumers { get; init; }
        public HashSet<ObjectId> Inventory { get; init; }
        public ModelViewFollowers.Snapshot Views { get; init; }
        public JsonElement[] Constraints { get; init; }
        public string[] Warnings { get; init; }
    }
    /// <summary>
    /// Record equality compares these arrays by reference, so two bodies with equal contents but
    /// separate arrays are unequal.
    /// </summary>
    private sealed record RevolvedBody(McObjectId Sketch, McObjectId Feature, McObjectId[] Projections, string[] ProfileSources, string AxisSource,
        TailFeature[] Tail, string Fingerprint, double Angle);
    /// <summary>
    /// ConnectedComponentIds recomputes on every access. A variable whose Constraints is null adds
    /// nothing, and ids shared by several affected variables appear once.
    /// </summary>
    private sealed record VariablePlan(DrawingVariableState[] Before, McObjectId Target, Dictionary<string,string> Names, Dictionary<string,string> Expressions,
        Dictionary<string,double> Values, HashSet<string> Affected)
    {
        /// <summary>The relations bound to the affected variables (the components they drive).</summary>
        internal HashSet<McObjectId> ConnectedComponentIds => Before.Where(v => Affected.Contains(Key(v.Id))).SelectMany(v => v.Constraints ?? []).ToHashSet();
    }
}
