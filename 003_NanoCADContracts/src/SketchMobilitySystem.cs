/*
 * Classifies sketch constraints in one component of sketch geometry by how they change its degrees
 * of freedom, and reads the protected-motion requests that guide that classification. Retained
 * relations go through Retain and candidates through Add, and both reach Analyze. Analyze builds
 * equations through MobilityGeometry, tests them against a basis of identities and a basis of
 * physical gradients, and commits accepted rows into shared state. Reasons, blockers, remembered
 * relations and pose flags build up across calls, so retained relations must be fed in before
 * candidates are judged. SketchMotionInput validates and normalises the JSON for protected
 * motions.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
internal sealed class SketchMobilitySystem
{
    private readonly System.Action? cancel;
    private readonly HashSet<string> members;
    private readonly HashSet<string> fixedMembers;
    private readonly MobilityGeometry geometry;
    /// <summary>
    /// physical holds gradient rows whose Rank feeds Freedom, and facts holds identity rows used to
    /// find implied or contradicting relations. Analyze works on copies and swaps them in only when
    /// it commits.
    /// </summary>
    private MobilityBasis physical = new(false), facts = new(true);
    /// <summary>
    /// Set once a committed relation's rows are not satisfied at the current geometry (a residual
    /// above 1e-7). From then on, translations are permitted only while allAffine holds.
    /// </summary>
    private bool offPose;
    private readonly Dictionary<
        SketchConstraintSpec, string> direct = new();
    private readonly
        Dictionary<SketchConstraintSpec, (double value, string id)> dimensions = new();
    private readonly
        Dictionary<(string, string, string, string), string> joints = new();
    /// <summary>
    /// Ids of relations whose effect is unknown or that took part in a retained conflict; unknown
    /// outcomes report them as sources.
    /// </summary>
    private readonly HashSet<string> blockers = new(StringComparer.Ordinal);
    private bool allAffine = true;
    internal HashSet<string> Reasons { get; } = new(StringComparer.Ordinal);
    internal List<SketchMobilityExistingIssue> ExistingIssues { get; } = [];
    /// <summary>
    /// Becomes null as soon as any reason is recorded, and Unknown always adds one, so every later
    /// Analyze then sees before as null. Example: 6 variables and physical rank 4 give 2.
    /// </summary>
    internal int? Freedom =>
        Reasons.Count is 0 ? geometry.Variables - physical.Rank : null;
    internal SketchMobilitySystem(string[] ids,
        IReadOnlyDictionary<string, SketchConstraintCurve> snapshot,
        HashSet<string> fixedGeometry, bool incomplete,
        System.Action? cancel)
    {
        this.cancel = cancel;
        members = ids.ToHashSet(StringComparer.Ordinal);
        fixedMembers = fixedGeometry;
        geometry = new(ids, snapshot, fixedGeometry, cancel);
        if (!geometry.Complete) Reasons.Add("unsupported_or_missing_geometry");
        if (incomplete) Reasons.Add("incomplete_constraint_inventory");
    }
    private void Unknown(string reason, string id)
    {
        Reasons.Add(reason); blockers.Add(id);
    }
    private bool Joined(string a, string ap, string b, string bp) =>
        joints.ContainsKey((a, ap, b, bp));
    private static SketchConstraintSpec Canonical(SketchConstraintSpec s)
    {
        // Only the listed two-operand kinds are reordered. First must end up ordinally not greater
        // than Second, with ties broken by segment index (null sorts first) and then by point
        // name. Example: First "B" and Second "A" are swapped, so both orders give one key.
        if (s.Second is null || s.Kind is not (
            "coincident" or "concentric" or "distance_x" or "distance_y" or
            "parallel" or "distance" or "perpendicular" or "equal" or "angle" or
            "collinear" or "symmetric" or "tangent") || !(string.CompareOrdinal(
            s.First, s.Second) > 0 || (s.First == s.Second &&
            (Nullable.Compare(s.FirstSegmentIndex, s.SecondSegmentIndex) > 0 ||
            (s.FirstSegmentIndex == s.SecondSegmentIndex &&
            string.CompareOrdinal(s.FirstPoint, s.SecondPoint) > 0))))) return s;
        return s with {
            First = s.Second, Second = s.First, FirstPoint = s.SecondPoint,
            SecondPoint = s.FirstPoint, FirstSegmentIndex = s.SecondSegmentIndex,
            SecondSegmentIndex = s.FirstSegmentIndex
        };
    }
    private void Remember(SketchConstraintSpec s, string id)
    {
        // TryAdd keeps the first id for a key, so later duplicates report against the earliest
        // relation.
        var key = Canonical(s); direct.TryAdd(key, id);
        if (s.Value is double) {
            dimensions.TryAdd(key with { Value = null }, (s.Value!.Value, id));
        }
        // Only whole-point coincidences without segment indices count as joints.
        if (s.Kind is "coincident" && s.Second is not null &&
            s.FirstPoint is not null && s.SecondPoint is not null &&
            s.FirstSegmentIndex is null && s.SecondSegmentIndex is null)
        {
            joints.TryAdd((s.First, s.FirstPoint, s.Second, s.SecondPoint), id);
            joints.TryAdd((s.Second, s.SecondPoint, s.First, s.FirstPoint), id);
        }
    }
    internal void Retain(SketchMobilityRelation relation)
    {
        cancel?.Invoke();
        // A relation with no resolved spec cannot be analysed. It becomes a blocker and adds a
        // reason, which makes Freedom null from here on.
        if (relation.Spec is null)
        {
            Unknown("unresolved_constraint_operands_or_type", relation.Id);
            return;
        }
        // Index -1 marks the relation as retained inside Analyze, which changes how conflicts and
        // pose moves are recorded.
        var result = Analyze(relation.Spec, relation.Id, -1, null, false);
        // Only these outcomes are listed, because unknown outcomes are already recorded in
        // Reasons.
        if (result.classification is "implied" or "partly_implied" or "conflict")
        {
            ExistingIssues.Add(new(relation.Id, result.classification,
                result.witnesses, result.reason));
        }
    }
    internal SketchMobilityDecision Add(
        SketchConstraintSpec spec, int index,
        IReadOnlyList<SketchMobilityMotion>? preserve, bool replacing) =>
        Analyze(spec, $"candidate[{index}]", index, preserve, replacing);
    internal SketchMobilityMovement[] TestMovements(
        IReadOnlyList<SketchMobilityMotion> requested)
    {
        var motions = new List<SketchMobilityMovement>();
        // Non-fixed members are moved together by unit translations along x and y. A component
        // whose members are all fixed gets no default motions.
        var free = members.Except(fixedMembers).ToArray();
        if (free.Length != 0)
        {
            motions.Add(Movement(new(
                "translate_component_x", free, 1d, 0d), false));
            motions.Add(Movement(new(
                "translate_component_y", free, 0d, 1d), false));
        }
        // A null request list is treated as empty, and requests that touch none of this
        // component's members are skipped.
        foreach (var motion in requested ??
            Array.Empty<SketchMobilityMotion>()) {
            if (motion.object_ids.Any(members.Contains))
                motions.Add(Movement(motion, true));
        }
        return [.. motions];
    }
    private SketchMobilityMovement Movement(
        SketchMobilityMotion motion, bool requested,
        SketchConstraintSpec? proposal = null)
    {
        var ids = motion.object_ids.ToHashSet(StringComparer.Ordinal);
        // A motion that moves any fixed member of this component is blocked at once, with the
        // fixed ids as witnesses.
        if (ids.Any(id => members.Contains(id) && fixedMembers.Contains(id)))
            return new(motion.name, "blocked",
                ids.Where(fixedMembers.Contains).ToArray(), requested);
        var witnesses = new List<string>();
        var unknown = false;
        // Each remembered relation is asked whether the translation breaks it. Every blocking
        // relation becomes a witness, and any undecidable one makes the result at best unknown.
        foreach (var (spec, id) in direct)
        {
            cancel?.Invoke();
            var result = geometry.Translation(spec, ids, motion);
            if (result == "blocked") witnesses.Add(id);
            unknown |= result == "unknown";
        }
        // During Analyze the candidate itself is also checked, before it is remembered.
        if (proposal is not null)
        {
            var result = geometry.Translation(proposal, ids, motion);
            if (result == "blocked") witnesses.Add("proposed_relation");
            unknown |= result == "unknown";
        }
        if (witnesses.Count != 0)
            return new(motion.name, "blocked", witnesses.ToArray(), requested);
        // A motion is permitted only when every relation is decided, no reason is recorded, and
        // the pose was never moved or all equations so far are affine. Otherwise the current
        // blockers are returned as the cause.
        if (!unknown && Freedom is not null && (!offPose || allAffine))
            return new(motion.name, "permitted", [], requested);
        return new(motion.name, "unknown", [.. blockers], requested);
    }
    private SketchMobilityDecision Analyze(
        SketchConstraintSpec spec, string id, int index,
        IReadOnlyList<SketchMobilityMotion>? preserve, bool replacing)
    {
        cancel?.Invoke();
        // Retain passes index -1, so a negative index means a retained relation and any other
        // index means a candidate.
        var existing = index < 0;
        var before = Freedom;
        var sources = new HashSet<string>(StringComparer.Ordinal);
        // Any request touching this component disables the duplicate shortcut below and turns
        // unknown outcomes into unverified_intended_motion.
        SketchMobilityMotion[] requests = preserve?.Where(m => m.object_ids.Any(
            members.Contains)).ToArray() ?? Array.Empty<SketchMobilityMotion>();
        var protectedRequest = requests.Length != 0;
        // make lists the collected sources in ordinal order without the relation's own id, and
        // reports the before and after freedom.
        SketchMobilityDecision make(string kind, string message, int? after = null) =>
            new(index, kind, before, after, message, [.. sources.Where(
                s => s != id).OrderBy(s => s, StringComparer.Ordinal)]);
        SketchMobilityDecision unknown(string reason, string message)
        {
            sources.UnionWith(blockers);
            Unknown(reason, id);
            return make(protectedRequest ? "unverified_intended_motion" : "unknown", message);
        }
        SketchMobilityDecision conflict(string message)
        {
            // A conflict in a retained relation records existing_conflict and turns the involved
            // relations into blockers. The next check then reports every later candidate as a
            // conflict.
            if (existing) { Unknown("existing_conflict", id); blockers.UnionWith(sources); }
            return make("conflict", message);
        }
        if (!existing && Reasons.Contains("existing_conflict"))
        {
            sources.UnionWith(blockers);
            return conflict("The retained constraints already contain an incompatible requirement.");
        }
        var key = Canonical(spec);
        // Example: a retained distance 10 and a candidate distance 12 on the same canonical
        // operands share the value-free key, so the candidate conflicts with the retained id. An
        // equal value falls through to the duplicate check.
        if (spec.Value is double value &&
            dimensions.TryGetValue(key with { Value = null }, out var previousValue) &&
            value != previousValue.value)
        {
            sources.Add(previousValue.id);
            return conflict("Two driving values were assigned to the same dimension and exact operands.");
        }
        if (direct.TryGetValue(key, out var same) && !protectedRequest)
        {
            sources.Add(same);
            return make("implied", "The same native relation and operands are already present.", before);
        }
        if (spec.Second is null && spec.Kind is
            "coincident" or "concentric" or "distance_x" or "distance_y" or
            "parallel" or "distance" or "perpendicular" or "equal" or
            "angle" or "tangent" or "collinear")
            return unknown("unresolved_constraint_operands_or_type", "A required operand is unavailable.");
        MobilityGeometry.Equations equations;
        // Joined lets the builder see which point pairs are already coincident.
        try { equations = geometry.Build(spec, Joined); }
        catch (MobilityGeometry.Unsupported)
        {
            // If it neither binds an existing pose nor any movement exists,
            // report the standard redundancy instead of an implementation gap.
            if (!existing && !replacing && before == 0)
                return make("no_independent_motion",
                    "The current regular component has no remaining motion for an additional driving relation.");
            // Unsupported relations are still remembered so that translation tests consult them,
            // and the component becomes unknown.
            Remember(spec, id);
            return unknown("unsupported_equation_or_branch",
                "The observed operands do not establish the native equation and its geometric branch.");
        }
        // Works on a copy so that a conflict or an early return leaves the stored identity basis
        // untouched.
        var facts = this.facts.Copy();
        var identities = 0; var uncertain = false;
        // AdditionalFacts feed the identity basis but never count toward identities, which counts
        // only the relation's own rows.
        foreach (var row in equations.Rows.Concat(equations.AdditionalFacts))
        {
            if (row.Identity is { } identity)
            {
                var change = facts.Insert(identity, row.Value, id, cancel);
                if (change.Kind == "conflict")
                {
                    sources.UnionWith(change.Sources);
                    return conflict("The requested value or geometric relation contradicts retained equations on this branch.");
                }
                if (change.Kind == "implied" && equations.Rows.Contains(row))
                {
                    sources.UnionWith(change.Sources); identities++;
                }
                uncertain |= change.Kind == "uncertain";
            }
        }
        // Also true for a relation that yields no rows, since zero equals zero.
        var existingFacts = identities == equations.Rows.Length;
        // Each protected motion is checked with the candidate as proposal, and an uncertain
        // identity insert also makes it unverified.
        foreach (var motion in requests)
        {
            var result = Movement(motion, true, spec);
            sources.UnionWith(result.witnesses);
            if (result.status == "blocked")
                return make("removes_intended_motion",
                    $"The required movement '{motion.name}' is blocked by the retained or proposed equations.");
            if (result.status == "unknown" || uncertain)
                return unknown("unverified_intended_motion",
                    $"The movement '{motion.name}' cannot be certified in this component.");
        }
        // A fully implied relation commits only the identity copy, so physical rank and Freedom
        // stay unchanged.
        if (existingFacts)
        {
            this.facts = facts;
            Remember(spec, id);
            return make("implied", "The relation follows from the existing equations.", before);
        }
        // Reached only when at least one row is new. With zero freedom left, a candidate must be
        // marked replacing to get past this point.
        if (!existing && !replacing && before == 0)
            return make("no_independent_motion",
                "The current regular component has no remaining motion. Adding another driving relation requires replacing an existing driver.");
        var physical = this.physical.Copy();
        // rank counts rows that raise the physical rank. Any other row that is not implied marks
        // the set singular, as does an earlier uncertain identity insert.
        var rank = 0; var singular = uncertain;
        var affine = allAffine && equations.Rows.All(r => r.Affine);
        foreach (var row in equations.Rows)
        {
            var change = physical.Insert(row.Gradient, row.Value, id, cancel);
            if (change.Kind == "independent") rank++;
            else if (change.Kind == "conflict" && affine && !uncertain) singular = true;
            else if (change.Kind != "implied") singular = true;
        }
        // Row values serve as residuals at the current geometry, and any value above 1e-7 means
        // the relation would move the pose.
        var movesPose = equations.Rows.Any(row => Math.Abs(row.Value) > 1e-7);
        var poseBefore = offPose;
        // Feasible when nothing moves and the pose was never moved. It is also feasible when all
        // equations are affine and the geometry admits the particular displacement from the
        // physical basis.
        bool feasible = (!movesPose && !offPose) ||
            (affine && geometry.Admissible(physical.ParticularDisplacement()));
        var partly = identities > 0 && identities < equations.Rows.Length;
        // A partly implied candidate returns before any commit. The projected after value is given
        // only for cleanly independent rows. Example: before 4, two rows, one implied, rank 1
        // gives 3.
        if (!existing && !replacing && partly) return make("partly_implied",
            "Some of the requested equations are already implied. Use independent operands or explicitly replace the old driver.",
            before is { } b && !singular && feasible && rank == equations.Rows.Length - identities
            ? b - rank : null);
        // From here on the relation stays committed even when an unknown verdict follows, so later
        // analysis builds on it.
        this.facts = facts; this.physical = physical;
        allAffine = affine; offPose |= movesPose;
        Remember(spec, id);
        // A retained relation whose rows the observed geometry does not satisfy is always reported
        // as unverified.
        if (!feasible || (existing && movesPose))
            return unknown("native_pose_or_solution_branch_unverified",
                "The observed geometry does not establish a feasible solution on the required branch.");
        // Each new row must have raised the rank by one, and any shortfall is dependence that
        // could not be proved.
        if (singular || rank != equations.Rows.Length - identities)
            return unknown("singular_or_unproved_dependence",
                "The local rank is inconclusive. No equation was identified as redundant from its derivative alone.");
        if (protectedRequest && (movesPose || poseBefore) && !affine)
            return unknown("unverified_intended_motion",
                "The required movement could not be checked at the proposed geometry.");
        // before is null when a reason was recorded earlier, so there is no freedom count to
        // compare.
        if (before is null)
            return unknown("incomplete_component",
                "Existing geometry or constraints prevent a complete independence test.");
        // Reached only by retained or replacing relations, since other partly implied candidates
        // returned earlier. Freedom is read after the commit.
        if (partly) return make("partly_implied",
            "Part of the retained relation is implied by earlier equations.", Freedom);
        return make("independent", "The equations remove independent freedoms in this component.",
            Freedom);
    }
}
internal static class SketchMotionInput
{
    /// <summary>
    /// An absent property means false, and any non-boolean value is rejected rather than coerced.
    /// </summary>
    internal static bool RequireProof(JsonElement item) =>
        item.TryGetProperty("require_verified_constraints", out var value) &&
        (value.ValueKind is JsonValueKind.True or JsonValueKind.False
        ? value.GetBoolean() : throw new DomainException("INVALID_ARGUMENT",
            "require_verified_constraints must be boolean."));
    /// <summary>
    /// Accepts only the braced GUID form, excluding Guid.Empty, and returns it braced and
    /// upper-cased so ids compare ordinally.
    /// </summary>
    internal static string NativeId(string text) =>
        Guid.TryParseExact(text, "B", out var id) && id != Guid.Empty
        ? id.ToString("B").ToUpperInvariant() : throw new DomainException("INVALID_ARGUMENT",
            "Use the actual native member ID for a protected motion.");
    internal static SketchMobilityMotion[]? Read(JsonElement? input,
        Func<string, string> identity)
    {
        DomainException Invalid() => new("INVALID_ARGUMENT",
            "Each protected motion needs a distinct name, distinct selected object_ids and a nonzero finite in-plane direction (dx, dy).");
        // A missing input yields null, while an empty array yields an empty result.
        if (input is null) return null;
        if (input.Value.ValueKind != JsonValueKind.Array) throw Invalid();
        var motions = new List<SketchMobilityMotion>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in input.Value.EnumerateArray())
        {
            double Direction(string key)
            {
                if (!item.TryGetProperty(key, out var value) ||
                    value.ValueKind != JsonValueKind.Number ||
                    !value.TryGetDouble(out var number) || !double.IsFinite(number))
                    throw Invalid();
                return number;
            }
            if (item.ValueKind != JsonValueKind.Object) throw Invalid();
            // Rejects unknown or repeated property names in each motion object.
            var names2 = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in item.EnumerateObject())
                if (!names2.Add(property.Name) || property.Name is not (
                    "name" or "object_ids" or "dx" or "dy")) throw Invalid();
            // Names must be unique across the whole array, and object_ids must be a nonempty
            // array.
            if (!item.TryGetProperty("name", out var name) ||
                name.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(name.GetString()) ||
                !names.Add(name.GetString()!) ||
                !item.TryGetProperty("object_ids", out var ids) ||
                ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() == 0)
                throw Invalid();
            var names3 = new HashSet<string>(StringComparer.Ordinal);
            // Ids are compared after mapping through identity, so two spellings of one id count as
            // duplicates.
            foreach (var id in ids.EnumerateArray())
                if (id.ValueKind != JsonValueKind.String ||
                    !names3.Add(identity(id.GetString()!))) throw Invalid();
            var dx = Direction("dx"); var dy = Direction("dy");
            // The direction is scaled so that its larger component has magnitude 1, and both
            // components zero is rejected. Example: dx 4 and dy -2 become (1, -0.5).
            var scale = Math.Max(Math.Abs(dx), Math.Abs(dy));
            if (scale == 0) throw Invalid();
            motions.Add(new(name.GetString()!, names3.ToArray(), dx / scale, dy / scale));
        }
        return motions.ToArray();
    }
    internal static SketchMobilityMotion[]? Drawing(
        JsonElement? input, string[] handles)
    {
        var selected = handles.ToHashSet(StringComparer.Ordinal);
        // Each handle is normalised and must be in the selection, and the motion stores the
        // normalised form.
        return Read(input, text =>
        {
            var normalized = Validation.NormalizeHandle(text);
            if (!selected.Contains(normalized))
                throw new DomainException("INVALID_ARGUMENT",
                    "Protected drawing motion uses a handle outside the selection.");
            return normalized;
        });
    }
}
