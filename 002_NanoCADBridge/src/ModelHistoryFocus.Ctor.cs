/*
 * Builds a dependency view of one part's history around a set of selected ids. A single pass over
 * the contents records each item's status and native dependencies and inverts the in-part edges
 * into a dependents map. From the selection it walks upstream through dependencies, collects
 * direct consumers, and, when asked, computes the downstream closure. For that closure it first
 * adds native all-dependents, concentric-hole creator links and fixed-hole supports to the map. In
 * issues mode the selection comes from item health, and unreadable members are recorded as
 * problems instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
namespace NanoCADBridge;

internal sealed partial class ModelHistoryFocus
{
    /// <summary>
    /// Reads the part's current contents once. request is "issues" or one braced history ID;
    /// roots, when given, replace the request as the selected ids (variable impact). Fixed-hole
    /// supports add creator-to-hole links to the downstream walk.
    /// </summary>
    internal ModelHistoryFocus(IEnumerable<McObjectId> contents, string partId, string request,
        bool includeDownstream, Action cancel, IEnumerable<string>? roots = null,
        IEnumerable<ModelFixedHoleImpact.Support>? fixedSupports = null)
    {
        // Issues mode needs both conditions: when roots are given they win, even if request is
        // "issues".
        var issues = roots is null && request == "issues";
        var ids = contents.ToArray();
        // Holds the string forms of all contents, so later steps can tell in-part ids from
        // external ones.
        var members = new HashSet<string>(ids.Select(id => id.ToString()), Identity);
        selected = new HashSet<string>(Identity);
        upstream = new HashSet<string>(Identity);
        consumers = new HashSet<string>(Identity);
        external = new HashSet<string>(Identity);
        unknownStatus = new HashSet<string>(Identity);
        upstreamIssueCandidates = new HashSet<string>(Identity);
        SketchSupports = new Dictionary<string, HistoryIssueDiagnosis.Support>(Identity);
        observedDependencies = new Dictionary<string, string[]>(Identity);
        // These stay null outside issues mode, so the ?. calls below do nothing there.
        issueNodes = issues ? new Dictionary<string, HistoryIssueDiagnosis.Node>(Identity) : null;
        IssueEvidence = issues ? new Dictionary<string, HistoryIssueDiagnosis.Evidence>(Identity) : null;
        placementLinks = new List<ModelConcentricHole.CreatorLink>();
        var dependents = new Dictionary<string, List<string>>(Identity);
        var statuses = new Dictionary<string, string>(Identity);
        var items = new Dictionary<string, HistoryItem>(Identity);
        var nativeDependencies = new Dictionary<string, List<McObjectId>>(Identity);
        // Outside the issues diagnosis an unreadable node fails the trace; the diagnosis keeps it
        // as an unresolved edge instead.
        string? Problem(string id, string code, string reason, string message)
        {
            // When this returns at all, the constructor is in issues mode, and the returned reason
            // is stored as the node's problem.
            if (!issues) throw new DomainException(code, message, false, new { id, reason });
            return reason;
        }
        foreach (var nodeId in ids)
        {
            cancel();
            var id = nodeId.ToString();
            // A null id fails in both modes.
            if (nodeId.IsNull)
                throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE", "The part contents hold a null native identity.");
            var item = nodeId.GetObjectOfType<HistoryItem>();
            // Non-history contents get a node with no status, so issue selection never picks them.
            // They are also never added to items, so a request naming one ends in
            // OBJECT_NOT_FOUND.
            if (item is null)
            {
                issueNodes?.TryAdd(id, new HistoryIssueDiagnosis.Node(id, "", null, true, [], "not_a_history_item"));
                continue;
            }
            string? problem = null;
            if (item.ID != nodeId || !Identity.Equals(item.HostSolidID.ToString(), partId))
                problem = Problem(id, "DEPENDENCY_OWNERSHIP_MISMATCH", "ownership_mismatch",
                    "A history member does not resolve to itself in the selected part.");
            var status = item.Status.ToString();
            statuses[id] = status;
            items[id] = item;
            // Dependencies are read only for members that resolve to themselves in this part.
            var read = problem is null ? item.GetDependsOn(false, false) : null;
            // A null list and a list holding any null id both count as unreadable.
            if (problem is null && (read is null || read.Any(dependency => dependency.IsNull)))
                problem = Problem(id, "DEPENDENCY_INVENTORY_UNAVAILABLE", "dependencies_unavailable",
                    "MultiCAD did not return the dependencies of a history member.");
            var dependencies = problem is null ? read!.Select(dependency => dependency.ToString()).ToArray() : [];
            // Nodes with a problem get no observedDependencies entry, so the upstream walk stops
            // at them and they add no edges.
            if (problem is null) { observedDependencies[id] = dependencies; nativeDependencies[id] = read!; }
            issueNodes?.TryAdd(id, new HistoryIssueDiagnosis.Node(id, item.Name ?? "", status, !item.IsSuppressed, dependencies, problem));
            // Only in-part dependencies are inverted: if B depends on A, dependents[A] gains B.
            foreach (var dependency in dependencies)
            {
                if (!members.Contains(dependency)) continue;
                if (!dependents.TryGetValue(dependency, out var list)) dependents[dependency] = list = new List<string>();
                list.Add(id);
            }
        }

        // Roots are taken as given and are not checked against members. In issues mode the
        // selection is the active nodes whose status is Error, Warn or NeedUpdate.
        if (roots is not null) selected.UnionWith(roots);
        else if (issues)
            selected.UnionWith(issueNodes!.Values.Where(node => node.Active && node.Status is "Error" or "Warn" or "NeedUpdate").Select(node => node.Id));
        else
        {
            // Guid.Parse accepts the braced form. Converting through McObjectId makes the key
            // match the items keys.
            var target = new McObjectId(Guid.Parse(request)).ToString();
            if (!items.ContainsKey(target))
                throw new DomainException("OBJECT_NOT_FOUND", "history_focus is not a current history item of the selected part.");
            selected.Add(target);
        }

        // Upstream: transitive dependencies inside the part; anything outside is an external leaf.
        var pending = new Queue<string>(selected);
        // Breadth-first walk in which HashSet.Add enqueues each upstream id at most once. Selected
        // ids never enter upstream, even when one selected item depends on another.
        while (pending.TryDequeue(out var id))
        {
            cancel();
            foreach (var dependency in observedDependencies.GetValueOrDefault(id) ?? [])
            {
                if (!members.Contains(dependency)) external.Add(dependency);
                else if (!selected.Contains(dependency) && upstream.Add(dependency)) pending.Enqueue(dependency);
            }
        }
        // Consumers are direct dependents only. They are taken from the in-part map before the
        // downstream additions below change it.
        foreach (var id in selected)
            foreach (var consumer in dependents.GetValueOrDefault(id) ?? [])
                if (!selected.Contains(consumer)) consumers.Add(consumer);
        if (issues)
        {
            // Candidates are the selected items in Error plus every upstream item.
            upstreamIssueCandidates.UnionWith(selected.Where(id => statuses.GetValueOrDefault(id) == "Error"));
            upstreamIssueCandidates.UnionWith(upstream);
        }

        // Without this branch, downstream and externalDownstream are not assigned here, which is
        // why the final loop guards downstream with ?? [].
        if (includeDownstream)
        {
            externalDownstream = new HashSet<string>(Identity);
            foreach (var id in selected)
            {
                cancel();
                // Roots that are not history items of the part are skipped.
                if (!items.TryGetValue(id, out var item)) continue;
                // Results go into the focus's own dependents list, so Reachable reaches them
                // directly from the selection.
                var all = item.GetAllDependent(false) ??
                    throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE", "MultiCAD did not return the downstream dependents of the focus.");
                foreach (var dependent in all)
                {
                    cancel();
                    if (dependent.IsNull)
                        throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE", "The downstream dependents hold a null native identity.");
                    var key = dependent.ToString();
                    if (!members.Contains(key)) { externalDownstream.Add(key); continue; }
                    if (!dependents.TryGetValue(id, out var list)) dependents[id] = list = new List<string>();
                    list.Add(key);
                }
            }
            // Concentric holes and fixed holes on a face follow the feature that created their
            // stored edge or face, which GetDependsOn does not list.
            var links = new List<ModelConcentricHole.CreatorLink>();
            foreach (var (id, item) in items)
            {
                cancel();
                // Only holes with readable dependencies are linked.
                if (item is not HoleFeature hole || !observedDependencies.TryGetValue(id, out var observed)) continue;
                var link = ModelConcentricHole.ReadCreatorLink(hole, nativeDependencies[id]);
                // A creator that is already an observed dependency already has this edge, so the
                // hole is not linked a second time.
                if (link is null || observed.Contains(link.creator_id, Identity)) continue;
                links.Add(link);
                if (!dependents.TryGetValue(link.creator_id, out var list)) dependents[link.creator_id] = list = new List<string>();
                list.Add(link.hole_id);
            }
            foreach (var support in fixedSupports ?? [])
            {
                // Supports with no creator, or whose hole is not in the part, are ignored. The
                // creator id itself is not checked against members.
                if (support.support_creator_feature_id is not { } creator || !members.Contains(support.hole_feature_id)) continue;
                if (!dependents.TryGetValue(creator, out var list)) dependents[creator] = list = new List<string>();
                list.Add(support.hole_feature_id);
            }
            // Runs on the map as augmented by native dependents, hole links and supports.
            downstream = Reachable(selected, dependents, cancel);
            // A link is kept only when the hole is downstream and its creator is selected or
            // downstream too.
            placementLinks.AddRange(links.Where(link => downstream.Contains(link.hole_id) &&
                (selected.Contains(link.creator_id) || downstream.Contains(link.creator_id))));
        }

        // External ids have no recorded status, so only part members can be marked Unknown.
        foreach (var id in selected.Concat(upstream).Concat(consumers).Concat(downstream ?? []))
            if (statuses.GetValueOrDefault(id) == "Unknown") unknownStatus.Add(id);
    }
}
