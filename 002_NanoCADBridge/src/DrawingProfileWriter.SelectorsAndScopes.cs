/*
 * Supplies the small accessors, predicates and per-edit state that the drawing profile writer uses
 * while applying a profile edit to Multicad sketches and 3D features. Selectors is a stateless
 * singleton. Its methods read one field, cast a Multicad object id to a specific 3D type (the null
 * result from GetObjectOfType is then tested by a paired Is… predicate), or test curve and
 * constraint kinds. EditScope holds the edit request, the variable plan and the consumer lists
 * from before and after the edit. It reaches WriteScope through its scope field for entity
 * references and the list of added ids. WriteScope carries the log, the job, the request arguments
 * and the document state, and records the last checkpoint reached.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Mc3D.Constraints;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    /// <summary>
    /// Helpers shaped to be passed as delegates, each taking one element and returning one key,
    /// value or flag, so they hold no state and one shared instance serves all callers.
    /// </summary>
    private sealed class Selectors
    {
        public static readonly Selectors Instance = new();

        /// <summary>
        /// Throws when the component's members are empty, so callers must only pass components with
        /// at least one member.
        /// </summary>
        internal string FirstComponentMember(NanoCAD.Contracts.SketchMobilityComponent component)
        {
            return component.members[0];
        }

        internal NanoCAD.Contracts.SketchConstraintCurve SelectCurve(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        internal string SelectCurveId(DrawingProfileWriter.Source s)
        {
            return s.Curve.Id;
        }

        internal NanoCAD.Contracts.SketchConstraintCurve SelectSketchCurve(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        /// <summary>
        /// Pairs with RetainedSweepWarnings, which dereferences RetainedSweeps without a check, so
        /// consumers should be filtered through this first.
        /// </summary>
        internal bool HasRetainedSweeps(DrawingProfileWriter.Consumer c)
        {
            return c.RetainedSweeps != null;
        }

        internal string ParameterText(Multicad.McObjectId p)
        {
            return p.ToString();
        }

        internal string RelationKey(DrawingProfileWriter.Relation r)
        {
            return Key(r.Id);
        }

        internal bool HasRetainedSweepBody(DrawingProfileWriter.Consumer c)
        {
            return c.RetainedSweeps != null;
        }

        internal IEnumerable<string> RetainedSweepWarnings(DrawingProfileWriter.Consumer c)
        {
            return c.RetainedSweeps.Warnings;
        }

        internal string VariableText(Multicad.McObjectId v)
        {
            return v.ToString();
        }

        /// <summary>
        /// Yields null when the id is not a projection entity. IsProjection tests for that null.
        /// </summary>
        internal Multicad.Mc3D.ProjectionSketchEnt AsProjection(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>();
        }

        internal bool IsProjection(Multicad.Mc3D.ProjectionSketchEnt v)
        {
            return v is not null;
        }

        internal Multicad.McObjectId SourceNative(DrawingProfileWriter.Source s)
        {
            return s.Native;
        }

        /// <summary>
        /// True only when the id resolves to a planar sketch. Any other object type, or an id that
        /// resolves to nothing, gives false.
        /// </summary>
        internal bool IsPlanarSketch(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.PlanarSketch>() is not null;
        }

        internal Multicad.Mc3D.SketchProfile AsSketchProfile(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.SketchProfile>();
        }

        internal bool IsSketchProfile(Multicad.Mc3D.SketchProfile p)
        {
            return p is not null;
        }

        internal Multicad.McObjectId ProfileId(Multicad.Mc3D.SketchProfile p)
        {
            return p.ID;
        }

        internal Multicad.Mc3D.SketchProfile SameProfile(Multicad.Mc3D.SketchProfile p)
        {
            return p;
        }

        /// <summary>
        /// Matches thickness, rectangular pattern, fillet and chamfer features. Extrudes and every
        /// other feature type give false.
        /// </summary>
        internal bool IsTailFeature(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.ThicknessFeature>() is not null ||
                id.GetObjectOfType<Multicad.Mc3D.RectangularPatternFeature>() is not null ||
                id.GetObjectOfType<Multicad.Mc3D.FilletFeature>() is not null ||
                id.GetObjectOfType<Multicad.Mc3D.ChamferFeature>() is not null;
        }

        internal Multicad.Mc3D.ExtrudeFeature AsExtrude(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>();
        }

        internal bool IsExtrude(Multicad.Mc3D.ExtrudeFeature f)
        {
            return f is not null;
        }

        internal Multicad.McObjectId ExtrudeId(Multicad.Mc3D.ExtrudeFeature f)
        {
            return f.ID;
        }

        internal Multicad.Mc3D.ExtrudeFeature SameExtrude(Multicad.Mc3D.ExtrudeFeature f)
        {
            return f;
        }

        internal Multicad.McObjectId ExtrudeProfileId(Multicad.Mc3D.ExtrudeFeature f)
        {
            return f.ProfileID;
        }

        /// <summary>
        /// Builds the id together with its history predecessor. If the id is not a history item, or
        /// it has no object ordered before it, the predecessor is left null. For example, the first
        /// feature in the history gives (Key(id), null).
        /// </summary>
        internal NanoCAD.Contracts.ModelSequenceLink SequenceLink(Multicad.McObjectId id)
        {
            var before = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>()?.OrderObjBefore ?? Multicad.McObjectId.Null;
            return new NanoCAD.Contracts.ModelSequenceLink(Key(id), before.IsNull ? null : Key(before));
        }

        /// <summary>
        /// Only the Cut operation counts. Joins and other part operations give false.
        /// </summary>
        internal bool IsCutExtrude(Multicad.Mc3D.ExtrudeFeature f)
        {
            return f.PartOperation == Multicad.Mc3D.PartFeatureOperation.Cut;
        }

        internal Multicad.McObjectId ProjectionSource(Multicad.Mc3D.ProjectionSketchEnt p)
        {
            return p.SrcObjectID;
        }

        internal Multicad.McObjectId ProjectionId(Multicad.Mc3D.ProjectionSketchEnt p)
        {
            return p.ID;
        }

        internal string ExtrudeKey(Multicad.Mc3D.ExtrudeFeature f)
        {
            return Key(f.ID);
        }

        internal string SameText(string v)
        {
            return v;
        }

        /// <summary>
        /// Packs the projection's own id, the object it projects and the sketch that hosts it, all
        /// as keys, so ProjectionLinkId can later select the first member.
        /// </summary>
        internal (string id, string source, string sketch) ProjectionLink(Multicad.Mc3D.ProjectionSketchEnt p)
        {
            return (Key(p.ID), Key(p.SrcObjectID), Key(p.HostSketchID));
        }

        internal string ProjectionLinkId((string id, string source, string sketch) p)
        {
            return p.id;
        }

        internal Multicad.McObjectId ProjectionObjectId(Multicad.Mc3D.ProjectionSketchEnt p)
        {
            return p.ID;
        }

        /// <summary>
        /// Dereferences the cast result without a null check, so the id must be known to be a
        /// projection entity or this throws.
        /// </summary>
        internal Multicad.McObjectId ProjectionHostSketch(Multicad.McObjectId id)
        {
            return id.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>().HostSketchID;
        }

        internal string SourceCurveKey(DrawingProfileWriter.Source s)
        {
            return s.Curve.Id;
        }

        /// <summary>
        /// Takes only the first element of the eleven-element result tuple. The other ten are
        /// ignored.
        /// </summary>
        internal string ResultId((string id, string, string, string, double?, bool, string, string[], string[], string[], string) v)
        {
            return v.id;
        }

        /// <summary>
        /// Circles and arcs count as round. Polylines count as round only under HasArcGeometry, not
        /// here.
        /// </summary>
        internal bool IsRound(NanoCAD.Contracts.SketchConstraintCurve curve)
        {
            return curve.Kind == "circle" || curve.Kind == "arc";
        }

        /// <summary>
        /// Null-safe. A missing parameter and a parameter with a null id both give false.
        /// </summary>
        internal bool HasGeometryId(Multicad.DatabaseServices.McGeomParam p)
        {
            return p is not null && !p.ID.IsNull;
        }

        internal string GeometryKey(Multicad.DatabaseServices.McGeomParam p)
        {
            return Key(p.ID);
        }

        internal bool HasBoundGeometry(Multicad.DatabaseServices.McGeomParam p)
        {
            return p is not null && !p.ID.IsNull;
        }

        /// <summary>
        /// Re-parses the element into a mutable node so that only the dependencies array is
        /// replaced. Every other property is kept as is. The strings are sorted ordinal and
        /// case-insensitively and serialized with the wire options. For example, ["b","A","c"]
        /// becomes ["A","b","c"], and JSON null entries come first. Throws if the property is
        /// missing or is not an array.
        /// </summary>
        internal JsonElement SortDependencies(JsonElement value)
        {
            var node = JsonNode.Parse(value.GetRawText())!.AsObject();
            node["dependencies"] = JsonSerializer.SerializeToNode(
                value.GetProperty("dependencies").EnumerateArray()
                    .Select(edge => edge.GetString())
                    .OrderBy(edge => edge, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                NanoCAD.Contracts.Wire.Json);
            return NanoCAD.Contracts.Wire.Element(node);
        }

        /// <summary>
        /// Assumes every node has an mc_id property. GetProperty throws when it is absent.
        /// </summary>
        internal string NodeId(JsonElement node)
        {
            return node.GetProperty("mc_id").GetString();
        }

        internal string SameId(string id)
        {
            return id;
        }

        internal string EntryKey(KeyValuePair<string, object> p)
        {
            return p.Key;
        }

        internal object EntryValue(KeyValuePair<string, object> p)
        {
            return p.Value;
        }

        /// <summary>
        /// Counts a variable as incomplete when any of its three collections is null.
        /// </summary>
        internal bool IsIncompleteVariable(DrawingVariableState v)
        {
            return v.Downstream == null || v.Objects == null || v.Constraints == null;
        }

        /// <summary>
        /// Only tests that the property is present. Its value is not read.
        /// </summary>
        internal bool HasAssocObservation(JsonElement entry)
        {
            return entry.TryGetProperty("assoc_manager_observation", out _);
        }

        internal string CurveIdOfSource(DrawingProfileWriter.Source s)
        {
            return s.Curve.Id;
        }

        /// <summary>
        /// The id is returned exactly as the contract object stores it, with no Key conversion.
        /// </summary>
        internal string FeatureId(NanoCAD.Contracts.DrawingRetainedSweepConsumer366 c)
        {
            return c.feature_id;
        }

        /// <summary>
        /// Same derivation as SequenceLink: a null predecessor means no history item or nothing
        /// ordered before.
        /// </summary>
        internal NanoCAD.Contracts.ModelSequenceLink SequenceLinkOf(Multicad.McObjectId id)
        {
            var before = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>()?.OrderObjBefore ?? Multicad.McObjectId.Null;
            return new NanoCAD.Contracts.ModelSequenceLink(Key(id), before.IsNull ? null : Key(before));
        }

        /// <summary>
        /// Not the exact inverse of IsIncompleteVariable, because Downstream is not checked here. A
        /// variable with null Downstream but with Objects and Constraints set passes both
        /// predicates.
        /// </summary>
        internal bool IsCompleteVariable(DrawingVariableState v)
        {
            return v.Objects != null && v.Constraints != null;
        }

        internal string VariableKey(DrawingVariableState v)
        {
            return Key(v.Id);
        }

        internal string VariableName(DrawingVariableState v)
        {
            return v.Name;
        }

        internal string VariableKeyForExpression(DrawingVariableState v)
        {
            return Key(v.Id);
        }

        internal string VariableExpression(DrawingVariableState v)
        {
            return v.Expression;
        }

        internal string VariableKeyForValue(DrawingVariableState v)
        {
            return Key(v.Id);
        }

        /// <summary>
        /// Reads the nullable value directly, so a variable without a value throws
        /// InvalidOperationException. Callers must filter those out first.
        /// </summary>
        internal double VariableValue(DrawingVariableState v)
        {
            return v.Value.Value;
        }

        internal Multicad.McObjectId RelationId(DrawingProfileWriter.Relation r)
        {
            return r.Id;
        }

        internal string CurveIdForArcs(DrawingProfileWriter.Source s)
        {
            return s.Curve.Id;
        }

        /// <summary>
        /// True for arc curves, and for polylines where any vertex has a nonzero bulge, meaning
        /// that segment is curved. A circle, or a polyline whose bulges are all zero, gives false.
        /// </summary>
        internal bool HasArcGeometry(DrawingProfileWriter.Source s)
        {
            if (s.Curve.Kind == "arc")
            {
                return true;
            }
            var polyline = s.Curve.Polyline;
            return polyline != null && polyline.Vertices.Any(v => v.Bulge != 0d);
        }

        internal bool IsBulged(NanoCAD.Contracts.PolylineShapeVertex v)
        {
            return v.Bulge != 0d;
        }

        internal bool IsAngle(NanoCAD.Contracts.SketchConstraintSpec c)
        {
            return c.Kind == "angle";
        }

        internal NanoCAD.Contracts.SketchConstraintCurve CurveForAngle(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        internal bool IsArc(NanoCAD.Contracts.SketchConstraintCurve c)
        {
            return c.Kind == "arc";
        }

        internal Multicad.McObjectId VariableId(DrawingVariableState v)
        {
            return v.Id;
        }

        internal NanoCAD.Contracts.SketchConstraintCurve CurveForRadius(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        internal bool IsArcCurve(NanoCAD.Contracts.SketchConstraintCurve c)
        {
            return c.Kind == "arc";
        }

        internal NanoCAD.Contracts.SketchConstraintCurve CurveOfSource(DrawingProfileWriter.Source source)
        {
            return source.Curve;
        }

        internal NanoCAD.Contracts.SketchConstraintCurve CurveForMatch(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        internal NanoCAD.Contracts.SketchConstraintCurve CurveForReport(DrawingProfileWriter.Source s)
        {
            return s.Curve;
        }

        internal Multicad.McObjectId RelationObjectId(DrawingProfileWriter.Relation r)
        {
            return r.Id;
        }
    }
    private sealed partial class EditScope
    {
        /// <summary>
        /// The request being applied. Its Action and ConstraintId drive IsAffected, and its
        /// ConstraintId is copied into retained sweep parts.
        /// </summary>
        public NanoCAD.Contracts.DrawingProfileEdit edit;
        /// <summary>
        /// May be null. IsAffected then relies only on the added ids and the dimension id match.
        /// </summary>
        public DrawingProfileWriter.VariablePlan variables;
        public DrawingProfileWriter.Consumer created;
        /// <summary>
        /// Consumer state before the edit, matched against current consumers by native id.
        /// </summary>
        public DrawingProfileWriter.Consumer[] previousConsumers;
        public List<DrawingProfileWriter.Consumer> consumers;
        /// <summary>
        /// Pre-edit consumers that IsReplaced found to have a new id for the same native object.
        /// </summary>
        public DrawingProfileWriter.Consumer[] replaced;
        public WriteScope scope;

        /// <summary>
        /// Compares native ids, not bridge ids, so a consumer recreated under a new id still
        /// matches.
        /// </summary>
        internal bool IsCreatedNative(DrawingProfileWriter.Consumer c)
        {
            return c.Native == created.Native;
        }

        /// <summary>
        /// Single throws unless exactly one pre-edit consumer shares this native id. Both the old
        /// and the new RetainedSweeps must be non-null. The old radius and the new radius are
        /// reported side by side with the source variable, source id and consumers of the current
        /// state. The closing text is a fixed literal.
        /// </summary>
        internal NanoCAD.Contracts.DrawingRetainedSweepPart366 RetainedSweepPart(DrawingProfileWriter.Consumer c)
        {
            var previous = previousConsumers.Single(old => old.Native == c.Native);
            var input = c.RetainedSweeps;
            return new NanoCAD.Contracts.DrawingRetainedSweepPart366(
                scope.Ref(c.Id), Key(c.Native), input.Owner, Key(input.Sketch),
                edit.ConstraintId, input.SourceVariable, input.SourceId, previous.RetainedSweeps.Radius, input.Radius,
                input.Consumers, "actual_ACAD_source_dimension_and_same_native_part_sketch_profiles_sweeps; ordered_paths_drivers_metadata_and_peers_retained; private_sketch_solver_internals_not_claimed");
        }

        /// <summary>
        /// A consumer counts as replaced when some current consumer has the same native object
        /// under a different id. For example, old (native N, id 7) with current (N, 9) is replaced.
        /// Old (N, 7) with current (N, 7) is not.
        /// </summary>
        internal bool IsReplaced(DrawingProfileWriter.Consumer old)
        {
            return consumers.Any(now => now.Native == old.Native &&
                now.Id != old.Id);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a relation is affected when any one of three checks
        /// holds: its id was added in this write; the action is set_drawing_dimension and its id
        /// text matches ConstraintId ignoring case; or a variable plan exists and lists the
        /// relation's variable key.
        /// </summary>
        internal bool IsAffected(DrawingProfileWriter.Relation r)
        {
            return this.scope.added.Contains(r.Id) || this.edit.Action == "set_drawing_dimension" && r.Id.ToString().Equals(
                this.edit.ConstraintId, StringComparison.OrdinalIgnoreCase) || this.variables != null &&
                this.variables.Affected.Contains(Key(r.Variable));
        }
    }
    private sealed class WriteScope
    {
        /// <summary>
        /// The last checkpoint value, set before logging so it is kept even if the log write
        /// throws.
        /// </summary>
        public string stage;
        public NanoCAD.Ipc.JsonLog log;
        public NanoCAD.Ipc.WriteJob job;
        public NanoCAD.Contracts.ModifyArguments args;
        /// <summary>
        /// Ids added during this write. IsAffected treats relations in this list as affected.
        /// </summary>
        public List<McObjectId> added;
        public DocumentState state;

        /// <summary>
        /// Records the stage and writes a drawing_profile_checkpoint log entry tagged with the
        /// job's operation, original request id and operation id, with 0 in the numeric slot.
        /// </summary>
        internal void Checkpoint(string value)
        {
            this.stage = value;
            this.log.Write(
            this.job.Operation, this.job.OriginalRequestId, "drawing_profile_checkpoint",
                0L, value, this.job.OperationId);
        }

        /// <summary>
        /// Scopes a bare handle to this request's bridge and document, so every reference built
        /// here names the same pair.
        /// </summary>
        internal NanoCAD.Contracts.EntityRef Ref(string handle)
        {
            return new NanoCAD.Contracts.EntityRef(
                this.args.BridgeId, this.args.DocumentId, handle);
        }

        /// <summary>
        /// Uses the database handle's string form as the reference handle.
        /// </summary>
        internal NanoCAD.Contracts.EntityRef Ref(Teigha.DatabaseServices.ObjectId id)
        {
            return this.Ref(id.Handle.ToString());
        }

        /// <summary>
        /// Source, consumer, retained and replaced references all resolve through the same
        /// string-id path, so they differ only in which object they are called on.
        /// </summary>
        internal NanoCAD.Contracts.EntityRef SourceRef(DrawingProfileWriter.Source s)
        {
            return this.Ref(s.Id);
        }

        internal NanoCAD.Contracts.EntityRef ConsumerRef(DrawingProfileWriter.Consumer c)
        {
            return this.Ref(c.Id);
        }

        internal NanoCAD.Contracts.EntityRef RetainedConsumerRef(DrawingProfileWriter.Consumer c)
        {
            return this.Ref(c.Id);
        }

        internal NanoCAD.Contracts.EntityRef ReplacedConsumerRef(DrawingProfileWriter.Consumer c)
        {
            return this.Ref(c.Id);
        }
    }
}
