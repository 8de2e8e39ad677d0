namespace NanoCAD.Contracts;

public sealed record ModelSequenceLink(string Id, string Previous);

/// <summary>
/// Deterministically orders one model's native feature tree from explicit per-object predecessor
/// links for the closed base, add, and cut operations. Ambiguous or incomplete links are refused.
/// </summary>
public static class ModelFeatureSequence
{
    /// <summary>Orders this body's global acyclic predecessor map; absent predecessors mean other bodies.</summary>
    public static string[] FromHistory(ModelSequenceLink[] history, string[] featureIds, string root, string last, Action cancel = null)
    {
        void Need(bool ok) { if (!ok) throw new DomainException("MODEL_ORDER_UNAVAILABLE", "Native predecessor links must identify one complete feature chain through this body's history.", retryable: false); }
        Need(history.Length >= 1 && featureIds.Length >= 1);
        var nodes = new Dictionary<string, ModelSequenceLink>(StringComparer.OrdinalIgnoreCase);
        // Ids that differ only in case count as duplicates and are refused rather than
        // overwritten.
        foreach (var node in history) { cancel?.Invoke(); Need(nodes.TryAdd(node.Id, node)); }
        var features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each feature must be unique and present in history, so nodes[id] later cannot miss.
        foreach (var id in featureIds) { cancel?.Invoke(); Need(features.Add(id) && nodes.ContainsKey(id)); }
        Dictionary<string, string> predecessors = new(StringComparer.OrdinalIgnoreCase);
        // Non-recursively resolve each retained feature to its nearest retained ancestor; cache shared chain segments.
        string PredecessorOf(string id)
        {
            // Holds this walk's ids, so a loop in the Previous links is refused instead of
            // spinning forever.
            var path = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
            var current = nodes[id].Previous;
            var skipped = new List<string>();
            string result = null;
            while (current is not null)
            {
                cancel?.Invoke();
                // A Previous naming an id that is absent from history is also refused.
                Need(path.Add(current) && nodes.ContainsKey(current));
                if (features.Contains(current)) { result = current; break; }
                // A node resolved by an earlier walk already holds its answer, which may be null
                // when it has no retained ancestor.
                if (predecessors.TryGetValue(current, out result)) break;
                skipped.Add(current);
                current = nodes[current].Previous;
            }
            // Example: history A←B←C←D with features A, C and D. Resolving C skips B and caches
            // B→A, so later walks through B stop there.
            foreach (var item in skipped) { cancel?.Invoke(); predecessors[item] = result; }
            return result;
        }
        var links = new List<ModelSequenceLink>();
        foreach (var id in featureIds) { cancel?.Invoke(); links.Add(new ModelSequenceLink(id, PredecessorOf(id))); }
        // Checked first because PredecessorOf indexes nodes[last] directly.
        Need(nodes.ContainsKey(last));
        var followed = links.Where(link => link.Previous is not null).Select(link => link.Previous).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each link points backwards, so the one feature that no other feature follows is the
        // chain's tip. It is passed to Order as last.
        var roots = featureIds.Where(id => !followed.Contains(id)).ToArray();
        Need(roots.Length == 1);
        // A replaced incomplete intermediate may be absent from this global graph, but a present unordered
        // successor of that hidden work would let a visible-only order silently skip its effect.
        if (features.Contains(last)) Need(last.Equals(roots[0], StringComparison.OrdinalIgnoreCase));
        else { var terminal = PredecessorOf(last); Need(terminal is null || terminal.Equals(roots[0], StringComparison.OrdinalIgnoreCase)); }
        return Order(links.ToArray(), root, roots[0], cancel);
    }

    /// <summary>Builds a complete oriented chain; any duplicate/missing node, stale target, branch, or cycle is refused.</summary>
    public static string[] Order(ModelSequenceLink[] features, string root, string last, Action cancel = null)
    {
        void Need(bool ok) { if (!ok) throw new DomainException("MODEL_ORDER_UNAVAILABLE", "Expected one explicitly ordered feature chain from projected base to last feature.", retryable: false); }
        Need(features.Length >= 1);
        var nodes = new Dictionary<string, ModelSequenceLink>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in features) { cancel?.Invoke(); Need(nodes.TryAdd(node.Id, node)); }
        Need(nodes.ContainsKey(root) && nodes.ContainsKey(last));
        // The root may point to an id outside this set, but not to a member of it.
        Need(nodes[root].Previous is null || !nodes.ContainsKey(nodes[root].Previous));
        var successors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in features.Where(f => !f.Id.Equals(root, StringComparison.OrdinalIgnoreCase)))
        {
            cancel?.Invoke();
            // Every other node needs an in-set predecessor. TryAdd fails when two nodes share one,
            // which refuses branches.
            Need(node.Previous is not null && nodes.ContainsKey(node.Previous) && successors.TryAdd(node.Previous, node.Id));
        }
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = root;
        while (true)
        {
            cancel?.Invoke();
            // A repeated id here means a cycle reachable from root.
            Need(seen.Add(current));
            ordered.Add(current);
            if (!successors.TryGetValue(current, out var next)) break;
            current = next;
        }
        // A separate cycle is never reached from root, so the count check refuses it. The walk
        // must also end exactly on last.
        Need(ordered.Count == features.Length && current.Equals(last, StringComparison.OrdinalIgnoreCase));
        return ordered.ToArray();
    }
}
