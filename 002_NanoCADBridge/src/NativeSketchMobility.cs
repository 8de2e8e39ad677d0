/*
 * Turns a native sketch's members, construction points, polyline topology and stored constraints
 * into the curve and relation lists that SketchMobility.Plan analyses, and returns its report. The
 * snapshot overload reads constraint ids from the relations JSON, opens a constraint manager and
 * forwards to the main overload. The main overload first checks requested specs and protected
 * motions against the current ids. It then adds coincident joins between polyline segments and
 * converts each native constraint into a spec, or into a relation with no spec when it cannot be
 * resolved. It also records construction points that no one-object fix grounds. The cancel
 * callback runs once per polyline and once per constraint.
 */
using NanoCAD.Contracts;
using Multicad.DatabaseServices.Constraints;
using System.Text.Json;

namespace NanoCADBridge;

internal static class NativeSketchMobility
{
    /// <summary>
    /// Works in sketch-local coordinates and string ids, where a relation with a null spec marks
    /// something unresolved. replace lists constraints left out of the scan, and geometryOnly
    /// suppresses ownership relations.
    /// </summary>
    internal static SketchMobilityReport Plan(
        NativeSketchMembers385.Snapshot inputs, Constraints2D manager,
        IReadOnlyList<Multicad.McObjectId> ids, bool complete,
        IReadOnlyList<SketchConstraintSpec>? requested, Action cancel,
        IReadOnlySet<Multicad.McObjectId>? replace = null,
        IReadOnlyList<SketchMobilityMotion>? preserve = null,
        bool geometryOnly = false)
    {
        // ToDictionary throws on a duplicate member id, so each member id must occur once in the
        // snapshot.
        var members = inputs.Members.ToDictionary(m => m.Id);
        // Keyed by (object, segment index), so Bind can resolve a reference that names the whole
        // polyline plus a segment index instead of a member id.
        var segments = inputs.Members.Where(m => m.Segment.HasValue).ToLookup(m => (m.ObjectId, m.Segment!.Value));
        var curves = inputs.Members.Select(m => m.Curve).ToList();
        var ignored = inputs.Members.Where(m => m.ReferenceOnly).Select(m => m.Curve.Id).ToArray();
        var relations = new List<SketchMobilityRelation>();

        foreach (var construction in inputs.Construction)
        {
            // The construction JSON stores a world point as a three-element array. It is mapped
            // into the sketch plane and added as a zero-size point curve whose id is the object id
            // string, which is how CurveId later names unbound construction refs.
            var at = construction.Geometry.GetProperty("point");
            var local = DrawingWorkplane.Local(inputs.Plane,
                new Point3(at[0].GetDouble(), at[1].GetDouble(), at[2].GetDouble()));
            curves.Add(new SketchConstraintCurve(construction.Id.ToString(), "point",
                null, null, local, 0, 0, null, null, null, null, null));
        }
        // Ordinal set of every curve id, construction points included, used to reject requests
        // that name anything else.
        var currentIds = curves.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var proposed in requested ?? Array.Empty<SketchConstraintSpec>())
        {
            // OfType drops null second and third members, so only named members are checked, and
            // one unknown id aborts the whole plan.
            if (new[] { proposed.First, proposed.Second, proposed.Third }.OfType<string>()
                .Any(member => !currentIds.Contains(member)))
                throw new DomainException("INVALID_ARGUMENT",
                    "A proposed relation uses a member outside this sketch's current native geometry.",
                    false, null);
        }
        foreach (var motion in preserve ?? Array.Empty<SketchMobilityMotion>())
        {
            if (motion.object_ids.Any(member => !currentIds.Contains(member)))
                throw new DomainException("INVALID_ARGUMENT",
                    "A protected motion uses a member outside this sketch's current native geometry.",
                    false, null);
        }

        foreach (var piece in inputs.Members.Where(m => m.Segment.HasValue).GroupBy(m => m.ObjectId))
        {
            cancel();
            using var geometry = inputs.Sketch.GetItemGeometry(piece.Key, false);
            // A stored item that is missing or no longer a polyline has its segments reported as
            // one unresolved topology relation, with no joins guessed.
            if (geometry?.GeometryType != Multicad.Constants.GeometryType.PolyLine)
            {
                relations.Add(new("native_polyline_topology", null,
                    piece.Select(m => m.Curve.Id).ToArray()));
                continue;
            }
            using var polyline = geometry.Polyline!;
            var ordered = piece.OrderBy(m => m.Segment!.Value).ToArray();
            // Joins the end of segment s-1 to the start of segment s. A closed polyline adds one
            // more pass in which s % Length wraps to the first segment. Example: three segments
            // give joins 0-1 and 1-2 when open, plus 2-0 when closed.
            for (int s = 1; s < ordered.Length + (polyline.IsClosed() ? 1 : 0); s++)
            {
                var previous = ordered[s - 1];
                var next = ordered[s % ordered.Length];
                relations.Add(new($"polyline:{piece.Key}:{s}",
                    new("coincident", previous.Curve.Id, next.Curve.Id,
                        NativeSketchMembers385.EndpointName(inputs, previous, "end"),
                        NativeSketchMembers385.EndpointName(inputs, next, "start"),
                        null, null, null, null, null), null));
            }
        }

        // A member with unconfirmed ownership yields an unresolved relation unless only geometry
        // is wanted or the member is reference-only.
        foreach (var id in inputs.Members.Where(m =>
            !geometryOnly && !m.Owned && !m.ReferenceOnly))
            relations.Add(new("unresolved_native_ownership", null, new[] { id.Curve.Id }));

        var points = inputs.Construction.Select(p => p.Id).ToHashSet();
        // Every construction point starts out ungrounded, and a one-object fix constraint on it
        // removes it below.
        var grounding = new HashSet<Multicad.McObjectId>(points);
        var db = ((Multicad.DatabaseServices.McEntity)inputs.Sketch).DbEntity.Document;
        // The variables manager is created lazily on the first dimensional constraint and disposed
        // in the finally block even if cancel throws.
        Multicad.DatabaseServices.DocumentVariables.DocumentVariablesManager? vars = null;
        try { foreach (var id in ids)
        {
            cancel();
            // Replaced constraints are skipped, so the plan reflects the sketch without them.
            if (replace?.Contains(id) == true) continue;
            using var info = manager.GetConstraintInfo(id);
            // A constraint whose info cannot be read becomes a relation with no spec and no
            // members.
            if (info == null)
            {
                relations.Add(new(id.ToString(), null, null));
                continue;
            }
            var refs = new[] { info.FirstObject, info.SecondObject, info.ThirdObject }
                .Where(r => r != null && !r!.ObjectId.IsNull).Select(r => r!).ToArray();
            // The relation's member ids are the bound curve id where Bind resolves, otherwise the
            // raw object id, deduplicated so two refs to one curve count once.
            var ids2 = refs.Select(r => Bind(r)?.Id.ToString()
                ?? r.ObjectId.ToString()).Distinct().ToArray();
            double? dimValue = null;
            if (info.IsDimensional && !info.VarId.IsNull
                && (vars ??= db.GetDocumentVariablesManager(Constraint2dNetType.SketchExpr)) != null
                && vars.DocumentId == db.ID
                && vars.GetVariableInfo(info.VarId) is { } variable)
            {
                // The variable type is a flag set whose ToString is comma-separated, so each flag
                // name is tested on its own.
                var flags = variable.Type.ToString().Split(',',
                    StringSplitOptions.TrimEntries);
                // Ends false for a non-Reference variable. A Reference variable becomes true when
                // its stored expression has no references, false when it has some, and null when
                // parsing fails.
                bool? reference = flags.Contains("Reference") ? null : false;
                if (flags.Contains("Reference"))
                {
                    try
                    {
                        reference = ModelArithmetic.ParseStored(variable.Expression,
                            cancel).References.Length == 0;
                    }
                    catch (DomainException) { reference = null; }
                }
                // A Reference dimension whose expression has no references adds no relation at
                // all.
                if (reference == true) continue;
                var param = manager.GetConstraintParamId(id);
                // Every check must pass for a value. Otherwise dimValue stays null, Spec returns
                // null for the dimensional constraint, and it is reported unresolved.
                if (reference == false
                    && flags.Contains("Dim2DConstraint")
                    && (param.IsNull || param == info.VarId)
                    && vars.GetVariableHostObjectId(info.VarId) == inputs.Sketch.ID
                    && double.IsFinite(info.Param)
                    && vars.GetVariableValue(info.VarId, out var value)
                    && double.IsFinite(value))
                {
                    // An angle is accepted when the variable equals Param directly or as degrees
                    // converted to radians, and Param is kept. Example: variable 90 and Param
                    // 1.5708 match through 90·π/180, so dimValue is 1.5708, which Spec emits as
                    // 90.
                    if (info.Type != ConstraintType.Angular)
                        dimValue = value;
                    else if (ModelParameterSnapshot.Near(value, info.Param)
                        || ModelParameterSnapshot.Near(value * Math.PI / 180.0,
                            info.Param))
                        dimValue = info.Param;
                }
            }
            var spec = Spec(info, dimValue, refs);
            // A one-object fix grounds that object, and removing an id that is not a construction
            // point changes nothing.
            if (spec?.Kind == "fix" && refs.Length == 1) grounding.Remove(refs[0].ObjectId);
            relations.Add(new(id.ToString(), spec, ids2));
        } }
        finally { vars?.Dispose(); }
        foreach (var point in grounding)
            relations.Add(new("unverified_construction_point_grounding", null,
                new[] { point.ToString() }));
        // Point names in requested specs go through EndpointName when the member id parses as a
        // GUID of a known member. Angle values are converted from radians to degrees to match
        // Spec's output.
        var boundSpecs = requested?.Select(s => {
            string point(string id, string? p) =>
                p is null || !Guid.TryParse(id, out var g)
                    || !members.TryGetValue(new Multicad.McObjectId(g), out var owner) ? p!
                    : NativeSketchMembers385.EndpointName(inputs, owner, p);
            return s with { FirstPoint = point(s.First, s.FirstPoint),
                SecondPoint = s.Second is null ? null
                    : point(s.Second, s.SecondPoint), Value = s.Kind == "angle" && s.Value is { } v
                    ? v * 180 / Math.PI : s.Value };
        }).ToArray();
        // The last argument tells the planner whether any constraints were replaced.
        return SketchMobility.Plan(curves, relations, boundSpecs,
            complete, ignored, cancel, preserve, replace != null);

        // Tries the member id first, then the polyline segment key. A missing key yields an empty
        // lookup group and so null, while SingleOrDefault throws if several members share one key.
        NativeSketchMembers385.Member? Bind(IConstraintObjectInfo reference) =>
            members.TryGetValue(reference.ObjectId, out var m) ? m
                : segments[(reference.ObjectId, reference.PolylineSegmentIndex)].SingleOrDefault();

        SketchConstraintSpec? Spec(ConstraintInfo info, double? value, IConstraintObjectInfo[] refs)
        {
            // Unlisted constraint types map to null and are reported without a spec.
            var kind = info.Type switch
            {
                ConstraintType.Horizontal => "horizontal",
                ConstraintType.Vertical => "vertical",
                ConstraintType.Parallel => "parallel",
                ConstraintType.Perpendicular => "perpendicular",
                ConstraintType.Collinear => "collinear",
                ConstraintType.Tangent => "tangent",
                ConstraintType.Equal => "equal",
                ConstraintType.Smooth => "smooth",
                ConstraintType.Concentric => "concentric",
                ConstraintType.Coincident => "coincident",
                ConstraintType.Fix => "fix",
                ConstraintType.Symmetric => "symmetric",
                ConstraintType.Radius => "radius",
                ConstraintType.Diameter => "diameter",
                ConstraintType.Distance => "distance",
                ConstraintType.HorizontalDistance => "distance_x",
                ConstraintType.VerticalDistance => "distance_y",
                ConstraintType.Angular => "angle",
                _ => (string?)null
            };
            if (kind == null || info.IsDimensional && !value.HasValue) return null;
            // Expected reference count per kind: symmetric takes three, the single-object kinds
            // take one and the rest take two, and any mismatch rejects the constraint.
            var arity = kind switch
            {
                "symmetric" => 3,
                "fix" or "horizontal" or "vertical" or "radius" or "diameter" => 1,
                _ => 2
            };
            if (refs.Length != arity || info.FirstObject == null || info.FirstObject.ObjectId.IsNull)
                return null;
            var bound = refs.Select(Bind).ToArray();
            // An unbound ref is allowed only when it is a construction point.
            if (refs.Where((r, i) => bound[i] == null && !points.Contains(r.ObjectId)).Any())
                return null;
            string CurveId(int i) => bound[i]?.Curve.Id ?? refs[i].ObjectId.ToString();
            // Construction points have no endpoints, so an unbound ref is named center.
            string? PointName(int i) => bound[i] is not { } m ? "center"
                : NativeSketchMembers385.EndpointName(inputs, m,
                    NativeSketchMembers385.PointRole(inputs, m, refs[i]));
            string? first = null, second = null;
            if (kind is "coincident" or "distance" or "distance_x" or "distance_y" or "smooth")
            {
                first = PointName(0);
                second = PointName(1);
                if (first == null || second == null) return null;
                // A distance between the two different ends of one line becomes that line's
                // length. Example: start to end on line L with value 10 gives length(L) = 10.
                if (kind == "distance" && CurveId(0) == CurveId(1)
                    && bound[0]?.Curve.Kind == "line" && first != second
                    && (first is "start" or "end") && (second is "start" or "end"))
                    return new SketchConstraintSpec("length", CurveId(0), null, null, null,
                        value, null, null, null, null);
            }
            if (kind == "fix" && bound[0] != null)
            {
                var at = refs[0].PointRefOnObject;
                // A fix that targets a subentity or carries a point on the object (any non-NaN
                // coordinate) fixes that point rather than the whole curve.
                if (!refs[0].SubentId.IsNull || !double.IsNaN(at.X)
                    || !double.IsNaN(at.Y) || !double.IsNaN(at.Z))
                {
                    first = PointName(0);
                    if (first == null) return null;
                    kind = "fix_point";
                }
            }
            // Angle values held in radians are emitted in degrees, and the second and third curves
            // are present only when the ref count allows them.
            return new SketchConstraintSpec(kind, CurveId(0),
                refs.Length >= 2 ? CurveId(1) : null, first, second,
                kind == "angle" ? value * 180 / Math.PI : value,
                refs.Length == 3 ? CurveId(2) : null, null, null, null);
        }
    }

    /// <summary>
    /// Reads constraint ids from the relations JSON as GUID strings, and Guid.Parse throws on a
    /// malformed one. The scan counts as complete, and a single replaced constraint becomes a
    /// one-element set.
    /// </summary>
    internal static SketchMobilityReport Plan(NativeSketchConstraintState385.Snapshot value,
        NanoCAD.Contracts.SketchConstraintSpec[] specs, Action cancel,
        Multicad.McObjectId? replace = null,
        IReadOnlyList<SketchMobilityMotion>? preserve = null)
    {
        // The manager is disposed when this method returns, after the main Plan has finished with
        // it.
        using var manager = NativeSketchMembers385.Manager(value.Sketch.Sketch, false);
        var ids = value.Relations.GetProperty("constraints").EnumerateArray()
            .Select(row => new Multicad.McObjectId(Guid.Parse(row.GetProperty("id").GetString()!)))
            .ToArray();
        return Plan(value.Inputs, manager, ids, true, specs, cancel,
            replace is null ? null : new HashSet<Multicad.McObjectId> { replace.Value },
            preserve);
    }

}
