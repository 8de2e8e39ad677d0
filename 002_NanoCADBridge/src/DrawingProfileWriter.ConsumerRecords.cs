/*
 * Defines the immutable record shapes that the drawing-profile writer passes between its steps. A
 * consumer holds its projections, source ids, height and optional processed, revolved or
 * retained-sweep bodies. Companion records describe a tail feature, a processed body, a removal
 * plan and a retained sweep. Each consumer property is backed by a private field, and init
 * accessors let `with` copies replace single values.
 */
using System.Collections.Generic;
using System.Text.Json;
using NanoCAD.Contracts;
using Multicad;
using ObjectId = Teigha.DatabaseServices.ObjectId;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    private sealed partial record Consumer
    {
        /// <summary>
        /// Each field starts from the constructor parameter of the same name. A new consumer
        /// reports its constructor values until an object initializer or `with` expression
        /// overrides them through the init accessors.
        /// </summary>
        private McObjectId[] projections = Projections;
        private string[] sources = Sources;
        private double height = Height;
        private ProcessedBody processed = Processed;
        private RevolvedBody revolved = Revolved;
        private RetainedSweepBody retainedSweeps = RetainedSweeps;

        public McObjectId[] Projections
        {
            get => projections;
            init => projections = value;
        }

        public string[] Sources
        {
            get => sources;
            init => sources = value;
        }

        public double Height
        {
            get => height;
            init => height = value;
        }

        public ProcessedBody Processed
        {
            get => processed;
            init => processed = value;
        }

        public RevolvedBody Revolved
        {
            get => revolved;
            init => revolved = value;
        }

        public RetainedSweepBody RetainedSweeps
        {
            get => retainedSweeps;
            init => retainedSweeps = value;
        }

        // A consumer read through the processed (manufacturing) route keeps that route after rebuild.
        public bool Manufacturing => Processed != null;
    }

    /// <summary>
    /// Placement defaults to null, so callers that have no placement can leave it out.
    /// </summary>
    internal sealed record TailFeature(
        McObjectId Feature,
        McObjectId Profile,
        McObjectId Sketch,
        string Operation,
        ModelExtrusionSpec Definition,
        string GeometryIdentity,
        ModelPlacement? Placement = null);

    /// <summary>
    /// Attaching one of these to a consumer's Processed makes its Manufacturing property true.
    /// Leaving Processed null makes Manufacturing false.
    /// </summary>
    private sealed record ProcessedBody(
        McObjectId Sketch,
        McObjectId Feature,
        McObjectId[] Projections,
        string[] Sources,
        double Height,
        string Fingerprint,
        McObjectId TouchedSketch);

    /// <summary>
    /// Groups the relations, variable states and user object id into a single plan value.
    /// </summary>
    private sealed record RemovalPlan(
        Relation[] Relations,
        DrawingVariableState[] Variables,
        McObjectId User);

    private sealed partial record RetainedSweepBody(
        McObjectId Body,
        McObjectId Sketch,
        string Owner,
        string SourceId,
        string ConstraintId,
        string SourceVariable,
        double Radius,
        McObjectId[] Projections,
        string[] Sources,
        JsonElement Protected,
        DrawingRetainedShape366[] Shapes,
        DrawingRetainedSweepConsumer366[] Consumers,
        HashSet<ObjectId> Inventory,
        ModelViewFollowers.Snapshot Views,
        JsonElement[] Constraints,
        string[] Warnings);
}
