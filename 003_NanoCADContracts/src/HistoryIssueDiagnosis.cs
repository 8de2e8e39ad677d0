/*
 * Classifies each active history node whose status is Error, Warn or NeedUpdate, and explains how
 * errors feed into one another. Explain walks breadth-first from each error through active
 * non-error dependencies. It records a link to each other error it meets and a boundary edge
 * wherever the walk cannot see further. A topological pass over those links leaves nonzero counts
 * only on errors that lie on or behind a cycle, and CanReach uses those counts to tell cyclic
 * errors from downstream ones. The caller's check action runs at each step of most loops, and
 * charge receives each new boundary, link and issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCAD.Contracts;

public static class HistoryIssueDiagnosis
{
    public static Report Explain(
        string partId,
        IReadOnlyDictionary<string, Node> nodes,
        IReadOnlyDictionary<string, Evidence> evidence,
        Action check,
        Action<object> charge)
    {
        // Ids are matched case-insensitively. ToDictionary throws if two active Error nodes have
        // ids that differ only in case.
        var identity = StringComparer.OrdinalIgnoreCase;
        var errors = nodes.Values
            .Where(n => n.Active && n.Status == "Error")
            .ToDictionary(n => n.Id, identity);
        // parents[e] collects the errors reached by walking e's dependencies, which are its
        // upstream errors. intrinsic holds the errors whose walk hit a boundary that counts
        // against them.
        var parents = errors.Keys.ToDictionary(id => id, _ => new HashSet<string>(identity), identity);
        var intrinsic = new HashSet<string>(identity);
        var links = new List<Link>();
        var boundaries = new HashSet<Boundary>();
        // Boundary records compare by value with ordinary string equality, so the same edge found
        // from several errors is charged and reported only once.
        void Boundary(string consumer, string? dependency, string reason)
        {
            var edge = new Boundary(consumer, dependency, reason);
            if (boundaries.Add(edge)) charge(edge);
        }

        foreach (var first in errors.Values)
        {
            // previous maps each visited node to the node it was reached from, with the start
            // mapped to null, so the route back to the start can be rebuilt.
            var previous = new Dictionary<string, string?>(identity) { [first.Id] = null };
            var queue = new Queue<Node>();
            queue.Enqueue(first);
            while (queue.TryDequeue(out var node))
            {
                check();
                if (node.InventoryProblem is not null)
                {
                    Boundary(node.Id, null, node.InventoryProblem);
                    // not_a_history_item is still reported as a boundary but does not make the
                    // start error unresolved.
                    if (node.InventoryProblem != "not_a_history_item") intrinsic.Add(first.Id);
                }
                foreach (var dependencyId in node.Dependencies)
                {
                    check();
                    if (!nodes.TryGetValue(dependencyId, out var dependency))
                    {
                        Boundary(node.Id, dependencyId, "outside_part_history");
                        intrinsic.Add(first.Id);
                        continue;
                    }
                    // An error dependency is never enqueued, so each walk stops at the nearest
                    // errors. A dependency back on the start error adds a self-link.
                    if (errors.ContainsKey(dependencyId))
                    {
                        if (parents[first.Id].Add(dependencyId))
                        {
                            // The path runs from the upstream error back to the start. For
                            // example, if error A depends on X and X depends on error B, the path
                            // is [B, X, A].
                            var path = new List<string> { dependencyId };
                            for (var cursor = node.Id; cursor is not null; cursor = previous[cursor])
                                path.Add(cursor);
                            var link = new Link(dependencyId, first.Id, path.ToArray());
                            charge(link);
                            links.Add(link);
                        }
                    }
                    else if (dependency.Active && previous.TryAdd(dependencyId, node.Id))
                    {
                        // This branch is reached only for active dependencies seen for the first
                        // time, so inactive ones are skipped without a boundary. An Unknown
                        // dependency is still walked through, but it marks the start error
                        // unresolved.
                        if (dependency.Status == "Unknown")
                        {
                            Boundary(node.Id, dependencyId, "native_status_unknown");
                            intrinsic.Add(first.Id);
                        }
                        queue.Enqueue(dependency);
                    }
                }
            }
        }

        // Kahn's algorithm over the error links: after draining, counts stays above zero only for
        // errors on a cycle or downstream of one.
        var downstream = errors.Keys.ToDictionary(id => id, _ => new List<string>(), identity);
        foreach (var edge in parents)
            foreach (var parent in edge.Value)
                downstream[parent].Add(edge.Key);
        var counts = parents.ToDictionary(pair => pair.Key, pair => pair.Value.Count, identity);
        var ready = new Queue<string>(counts.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        while (ready.TryDequeue(out var id))
        {
            check();
            foreach (var child in downstream[id])
                if (--counts[child] == 0) ready.Enqueue(child);
        }

        var issues = new List<Issue>();
        foreach (var node in nodes.Values.Where(n => n.Active && n.Status is "Error" or "Warn" or "NeedUpdate"))
        {
            check();
            string role;
            // The checks run in order. For an Error with upstream errors, CanReach decides cycle
            // membership: if A and B depend on each other, both are cyclic, while C below A stays
            // downstream_error.
            role = node.Status == "Warn" ? "warning"
                : node.Status == "NeedUpdate" ? "update_requested"
                : parents[node.Id].Count != 0 ? (CanReach(node.Id, node.Id, parents, counts, check) ? "cyclic_error" : "downstream_error")
                : intrinsic.Contains(node.Id) ? "unresolved_error" : "first_observed_error";
            // Missing evidence leaves proof null in the issue.
            evidence.TryGetValue(node.Id, out var proof);
            var issue = new Issue(node.Id, node.Name, node.Status!, role, proof);
            charge(issue);
            issues.Add(issue);
        }
        // Active nodes with no status also count as unknown, unless they are flagged
        // not_a_history_item.
        var unknown = nodes.Values
            .Where(n => n.Active && (n.Status == "Unknown" || (n.Status is null && n.InventoryProblem != "not_a_history_item")))
            .Select(n => n.Id)
            .ToArray();
        // Any observed error outranks missing statuses when the report state is chosen.
        return new Report(partId, errors.Count > 0 ? "observed_errors" : unknown.Length != 0 ? "status_incomplete" : "no_observed_errors",
            issues, links, boundaries.ToList(), unknown);
    }

    public sealed record Node(string Id, string Name, string? Status, bool Active, string[] Dependencies, string? InventoryProblem);
    public sealed record Notice(string severity, string description);
    public sealed record Support(string id, string kind, string state, object? detail);
    public sealed record Evidence(IReadOnlyList<Notice> notices, string notice_state, Support? sketch_support);
    public sealed record Issue(string id, string name, string status, string role, Evidence? native_evidence);
    public sealed record Link(string upstream_error_id, string downstream_error_id, string[] dependency_path);
    public sealed record Boundary(string consumer_id, string? dependency_id, string reason);
    public sealed record Report(string part_id, string state, List<Issue> issues, List<Link> error_links, List<Boundary> unresolved_edges, string[] unknown_status_ids);

    private static bool CanReach(
        string start,
        string target,
        Dictionary<string, HashSet<string>> parents,
        IReadOnlyDictionary<string, int> counts,
        Action check)
    {
        // A count of zero means the topological pass released the node, so it cannot lie on a
        // cycle.
        if (counts[start] == 0) return false;

        var seen = new HashSet<string>(parents.Comparer);
        var pending = new Stack<string>(parents[start]);
        while (pending.TryPop(out var id))
        {
            check();
            if (parents.Comparer.Equals(id, target)) return true;
            // Only unreleased nodes are expanded, and seen expands each node once, so the search
            // ends even inside cycles.
            if (counts[id] > 0 && seen.Add(id))
                foreach (var parent in parents[id]) pending.Push(parent);
        }
        return false;
    }
}
