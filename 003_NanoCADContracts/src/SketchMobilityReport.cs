/*
 * Decides, per connected group of sketch geometry, how existing and proposed constraints change
 * the remaining degrees of freedom, and lets callers enforce that verdict. Plan unions geometry
 * identities through existing relations and candidates into components. It feeds each component's
 * relations and candidates, in kind-priority order, to a SketchMobilitySystem and records freedom
 * and tested movements before and after. The report goes back, with the same candidate list, to
 * EffectiveCandidates or RequireCompatibleReplacement, which throw DomainException on rejected
 * decisions or blocked requested movements. MobilityValue carries a number with a sparse gradient
 * and an optional linear identity through arithmetic.
 */
namespace NanoCAD.Contracts;

public sealed record SketchMobilityReport(int? remaining_dof, int? planned_dof, string state, SketchMobilityDecision[] decisions, SketchMobilityComponent[] components, string source = "computed_from_geometry_and_constraint_equations")
{
    /// <summary>
    /// Filters candidates by this report's decisions, in decision order, matching them by
    /// candidate_index. An implied candidate without a Value is dropped; other rejected
    /// classifications throw. With requireIndependentProof, each kept candidate must be independent
    /// with dof_before strictly above dof_after: 3 to 2 passes, while 2 to 2 or a null count fails.
    /// </summary>
    public SketchConstraintSpec[] EffectiveCandidates(IReadOnlyList<SketchConstraintSpec> candidates, bool requireIndependentProof = false)
    {
        // A count mismatch means the decisions index a different list, so
        // candidates[d.candidate_index] could pick the wrong constraint.
        if (decisions.Length != candidates.Count)
            throw new ArgumentException("The plan and the requested group must come from the same preflight.");
        // Runs before any decision, so a blocked requested movement rejects the whole plan even
        // when every decision is acceptable.
        CheckRequestedMovements();
        List<SketchConstraintSpec> result = [];
        foreach (SketchMobilityDecision d in decisions)
        {
            SketchConstraintSpec c = candidates[d.candidate_index];
            // A redundant constraint with no dimension adds nothing, so it is omitted; an implied
            // one with a Value reaches the throw below.
            if (d.classification == "implied" && c.Value is null)
                continue;
            if (d.classification is "conflict" or "partly_implied" or "implied" or "no_independent_motion" or "removes_intended_motion" or "unverified_intended_motion")
                throw new DomainException("CONSTRAINT_PLAN_REJECTED", $"Constraint {d.candidate_index} ({c.Kind}) is {d.classification}. {d.reason}", false, new { constraint = c, decision = d, plan = this });
            if (requireIndependentProof && (d.classification is not "independent" || d.dof_before is null || d.dof_after is null || d.dof_before <= d.dof_after))
                throw new DomainException("CONSTRAINT_PLAN_UNVERIFIED", $"Cannot certify independence of constraint {d.candidate_index} ({c.Kind}). {d.reason}", false, new { constraint = c, decision = d, plan = this });
            result.Add(c);
        }
        return [.. result];
    }

    /// <summary>
    /// Only conflict and lost or unverified intended motion are fatal here; implied, partly_implied
    /// and no_independent_motion pass, as in Plan's Rejected when replacingDrivers is true.
    /// </summary>
    public void RequireCompatibleReplacement()
    {
        CheckRequestedMovements();
        SketchMobilityDecision? rejected = decisions.FirstOrDefault(d => d.classification is "conflict" or "removes_intended_motion" or "unverified_intended_motion");
        if (rejected is not null)
            throw new DomainException("CONSTRAINT_PLAN_REJECTED", rejected.reason, false, new { decision = rejected, plan = this });
    }

    private void CheckRequestedMovements()
    {
        // Looks only at movements after the candidates were added; the first requested one whose
        // status is not permitted is reported.
        SketchMobilityMovement? blocked = components.SelectMany(c => c.movements_after).FirstOrDefault(m => m.requested && m.status != "permitted");
        if (blocked is not null)
            throw new DomainException("CONSTRAINT_PLAN_REJECTED", $"The requested movement '{blocked.name}' is {blocked.status}.", false, new { movement = blocked, plan = this });
    }
}

public static class SketchMobility
{
    /// <summary>
    /// Union-find over geometry identities; each key maps to its parent and a root maps to itself.
    /// </summary>
    private sealed class Components
    {
        private readonly Dictionary<string, string> parents = new(StringComparer.Ordinal);

        public string[] Keys => [.. parents.Keys];

        public void Add(string id) => parents.TryAdd(id, id);

        /// <summary>
        /// The id must have been added, or the indexer throws. Each step points id at its
        /// grandparent, so a→b→c→c becomes a→c after one pass.
        /// </summary>
        public string Root(string id)
        {
            while (parents[id] != id)
            {
                parents[id] = parents[parents[id]];
                id = parents[id];
            }
            return id;
        }

        /// <summary>
        /// Adds unseen ids, including ones absent from the geometry list, and hangs every other
        /// root under the root of ids[0]; ids must be non-empty.
        /// </summary>
        public void Join(string[] ids)
        {
            foreach (string id in ids)
                Add(id);
            string root = Root(ids[0]);
            for (int i = 1; i < ids.Length; i++)
                parents[Root(ids[i])] = root;
        }
    }

    /// <summary>
    /// Returns a report whose decisions array is indexed like candidates. A false
    /// inventoryComplete, or any existing relation without identities, marks the result unknown, so
    /// both totals become null.
    /// </summary>
    public static SketchMobilityReport Plan(
        IReadOnlyList<SketchConstraintCurve> geometry,
        IReadOnlyList<SketchMobilityRelation> existing,
        IReadOnlyList<SketchConstraintSpec>? candidates = null,
        bool inventoryComplete = true,
        IReadOnlyCollection<string>? fixedGeometry = null,
        Action? cancel = null,
        IReadOnlyList<SketchMobilityMotion>? preserve = null,
        bool replacingDrivers = false)
    {
        candidates ??= [];
        Dictionary<string, SketchConstraintCurve> all = new(StringComparer.Ordinal);
        Components groups = new();
        bool unknown = !inventoryComplete;
        foreach (SketchConstraintCurve c in geometry)
        {
            cancel?.Invoke();
            if (!all.TryAdd(c.Id, c))
                throw new ArgumentException("Repeated geometry identity: " + c.Id);
            groups.Add(c.Id);
        }
        foreach (SketchMobilityRelation r in existing)
        {
            cancel?.Invoke();
            string[] ids = Ids(r);
            // A relation naming no geometry cannot be placed in a component, so the inventory
            // counts as incomplete.
            if (ids.Length == 0)
                unknown = true;
            else
                groups.Join(ids);
        }
        foreach (SketchMobilityMotion m in preserve ?? [])
        {
            // A zero direction such as dx 0 and dy 0, a NaN component or an unknown identity is
            // refused.
            if (m.object_ids is not { Length: > 0 } || m.object_ids.Any(id => !all.ContainsKey(id)) || !double.IsFinite(m.dx) || !double.IsFinite(m.dy) || m.dx == 0 && m.dy == 0)
                throw new DomainException("INVALID_ARGUMENT", "A protected translation needs known geometry identities and a finite nonzero direction in the sketch plane.", false, null);
        }
        // A candidate linking two separate groups merges them, so it is judged in one system with
        // both groups' existing relations.
        foreach (SketchConstraintSpec s in candidates)
            groups.Join(Ids(s));

        HashSet<string> fixedIds = new(fixedGeometry ?? [], StringComparer.Ordinal);
        // Roots are read after every join, so all ids of a relation share the root of its first
        // id.
        ILookup<string, SketchMobilityRelation> existingByRoot = existing.Where(r => Ids(r).Length > 0).ToLookup(r => groups.Root(Ids(r)[0]));
        ILookup<string, (SketchConstraintSpec Spec, int Index)> candidatesByRoot = candidates.Select((spec, index) => (spec, index)).ToLookup(c => groups.Root(c.spec.First));
        SketchMobilityDecision[] results = new SketchMobilityDecision[candidates.Count];
        List<SketchMobilityComponent> components = [];
        foreach (IGrouping<string, string> group in groups.Keys.GroupBy(groups.Root))
        {
            cancel?.Invoke();
            // Ordinal sorting makes membership order and ids[0], passed as the component's
            // identity, independent of input order.
            string[] ids = [.. group.OrderBy(id => id, StringComparer.Ordinal)];
            SketchMobilitySystem system = new(ids, all, fixedIds, unknown, cancel);
            // Existing relations are retained before any candidate, so the freedom read next
            // reflects only the current sketch.
            foreach (SketchMobilityRelation r in existingByRoot[group.Key].OrderBy(r => Priority(r.Spec?.Kind)))
                system.Retain(r);
            int? before = system.Freedom;
            SketchMobilityMovement[] movementsBefore = system.TestMovements(preserve);
            // Coincident goes first and fix last; equal priorities keep lookup order because
            // OrderBy is stable.
            foreach (var c in candidatesByRoot[group.Key].OrderBy(c => Priority(c.Spec.Kind)))
                results[c.Index] = system.Add(c.Spec, c.Index, preserve, replacingDrivers);
            SketchMobilityMovement[] movements = system.TestMovements(preserve);
            // A rejected component reports null planned freedom, which also nulls the plan total
            // below.
            bool rejected = candidatesByRoot[group.Key].Any(c => Rejected(results[c.Index])) || movements.Any(m => m.requested && m.status != "permitted");
            components.Add(new SketchMobilityComponent(ids, before, rejected ? null : system.Freedom, [.. system.Reasons], movementsBefore, movements, [.. system.ExistingIssues], ids[0]));
        }
        bool rejectedPlan = results.Any(Rejected) || components.SelectMany(c => c.movements_after).Any(m => m.requested && m.status != "permitted");
        bool conflict = components.Any(c => c.reasons.Contains("existing_conflict"));
        // Sums only when every count is known: components of 2 and 3 give 5, while one null gives
        // null.
        int? total = unknown || !components.All(c => c.remaining_dof.HasValue) ? null : components.Sum(c => c.remaining_dof!.Value);
        int? afterFreedom = rejectedPlan || unknown || !components.All(c => c.planned_dof.HasValue) ? null : components.Sum(c => c.planned_dof!.Value);
        // An existing conflict outranks rejection, which outranks a known planned total; otherwise
        // the state is unknown.
        return new(total, afterFreedom, conflict ? "existing_conflict" : rejectedPlan ? "rejected" : afterFreedom is not null ? "regular" : "unknown", results, [.. components]);

        // Redundancy (partly implied, no independent motion, or implied with a Value) rejects only
        // when drivers are not being replaced; implied without a Value never rejects.
        bool Rejected(SketchMobilityDecision d) => d.classification is "conflict" or "removes_intended_motion" or "unverified_intended_motion" || !replacingDrivers && (d.classification is "partly_implied" or "no_independent_motion" || d.classification == "implied" && candidates[d.candidate_index].Value is not null);
    }

    internal static string[] Ids(SketchConstraintSpec s) => new[] { s.First, s.Second, s.Third }.OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Lower runs first; null and unlisted kinds take 3, and fix takes 5, so fixing is judged after
    /// shape constraints.
    /// </summary>
    private static int Priority(string? kind) => kind switch { "coincident" => 0, "horizontal" or "vertical" => 1, "parallel" or "perpendicular" => 2, "fix" => 5, _ => 3 };
    /// <summary>
    /// Without a Spec, ObjectIds are returned as given and not deduplicated; otherwise spec ids
    /// come first, followed by extra ObjectIds.
    /// </summary>
    internal static string[] Ids(SketchMobilityRelation r) => r.Spec is null ? r.ObjectIds ?? [] : [.. Ids(r.Spec).Concat(r.ObjectIds ?? []).Distinct(StringComparer.Ordinal)];
}

/// <summary>
/// Holds a scalar, its sparse gradient by variable index, an Identity expressing it as a linear
/// combination of features (null once that is lost) and an affine flag.
/// </summary>
internal sealed class MobilityValue(double value, Dictionary<int, double> gradient, Dictionary<int, double>? identity, bool affine)
{
    public double Value { get; } = value;
    public Dictionary<int, double> Gradient { get; } = gradient;
    public Dictionary<int, double>? Identity { get; } = identity;
    public bool Affine { get; } = affine;

    /// <summary>
    /// A plain number becomes an affine constant with an empty gradient and an empty, non-null
    /// Identity.
    /// </summary>
    public static implicit operator MobilityValue(double v) => new(v, new(), new Dictionary<int, double>(), true);
    /// <summary>
    /// Returns a + factor·b as a new dictionary and drops entries that cancel to exactly zero:
    /// {0:1} plus {0:-1} yields {}.
    /// </summary>
    public static Dictionary<int, double> Sum(Dictionary<int, double> a, Dictionary<int, double> b, double factor)
    {
        Dictionary<int, double> result = new(a);
        foreach (var (id, value) in b)
        {
            double next = result.GetValueOrDefault(id) + value * factor;
            if (next == 0) result.Remove(id); else result[id] = next;
        }
        return result;
    }
    private static Dictionary<int, double> Scale(Dictionary<int, double> a, double factor) => a.Where(pair => pair.Value * factor != 0).ToDictionary(pair => pair.Key, pair => pair.Value * factor);
    /// <summary>
    /// Identity survives only if both sides have one, and affinity only if both are affine.
    /// </summary>
    public static MobilityValue operator +(MobilityValue a, MobilityValue b) => new(a.Value + b.Value, Sum(a.Gradient, b.Gradient, 1), a.Identity is null || b.Identity is null ? null : Sum(a.Identity, b.Identity, 1), a.Affine && b.Affine);
    public static MobilityValue operator -(MobilityValue a, MobilityValue b) => a + b * -1;
    public static MobilityValue operator *(MobilityValue a, double b) => new(a.Value * b, Scale(a.Gradient, b), a.Identity is null ? null : Scale(a.Identity, b), a.Affine);
    /// <summary>
    /// A constant side (affine with an empty Identity) becomes a scaling, so the other side keeps
    /// its identity. Otherwise the product rule applies: 2 with gradient {0:1} times 3 with {1:1}
    /// gives 6 with {0:3, 1:2}, no identity, not affine.
    /// </summary>
    public static MobilityValue Times(MobilityValue a, MobilityValue b)
    {
        if (a.Affine && a.Identity is { Count: 0 }) return b * a.Value;
        if (b.Affine && b.Identity is { Count: 0 }) return a * b.Value;
        return new(a.Value * b.Value, Sum(Scale(a.Gradient, b.Value), b.Gradient, a.Value), null, false);
    }
    /// <summary>
    /// Keeps value and gradient but replaces the identity with the single feature id at weight 1.
    /// </summary>
    public MobilityValue AsFeature(int id) => new(Value, Gradient, new() { [id] = 1 }, Affine);
    /// <summary>
    /// Chain rule: the caller passes f(Value) and f'(Value), the gradient is scaled by that slope,
    /// and the result loses its identity and affinity.
    /// </summary>
    public MobilityValue Chain(double value, double slope) => new(value, Scale(Gradient, slope), null, false);
}
