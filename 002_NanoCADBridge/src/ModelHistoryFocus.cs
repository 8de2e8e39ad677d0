/*
 * Builds a serializable description of a focused slice of a part's modeling history from sets of
 * feature IDs: selected, upstream, direct consumers, downstream, external, unknown native status
 * and upstream issue candidates. Include tests whether an id is in the selected, upstream,
 * consumer or downstream set. Describe sorts each set into the result, collects variable bindings
 * from node parameters and, when issue nodes exist, attaches a diagnosis from
 * HistoryIssueDiagnosis.Explain. The cancel and charge callbacks are passed through to Explain.
 * Reachable is a breadth-first walk over a dependents map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
namespace NanoCADBridge;

internal sealed partial class ModelHistoryFocus
{
    /// <summary>
    /// Case-insensitive comparison, so "ab" and "AB" count as one id in Reachable's result set and
    /// sort together in every ordering here.
    /// </summary>
    private static readonly StringComparer Identity = StringComparer.OrdinalIgnoreCase;
    private readonly HashSet<string> selected, upstream, consumers, external,
        unknownStatus, upstreamIssueCandidates;

    internal Dictionary<string, HistoryIssueDiagnosis.Support> SketchSupports { get; }

    private readonly Dictionary<string, HistoryIssueDiagnosis.Node> issueNodes;
    internal Dictionary<string, HistoryIssueDiagnosis.Evidence> IssueEvidence
    { get; }
    /// <summary>
    /// Yields null when the map is null or has no entry for the id.
    /// </summary>
    internal string[] ObservedDependencies(string id) =>
        observedDependencies?.GetValueOrDefault(id);
    internal string DependencyProblem(string id) =>
        issueNodes?.GetValueOrDefault(id)?.InventoryProblem;
    private readonly Dictionary<string, string[]> observedDependencies;
    private readonly HashSet<string> downstream;
    private readonly HashSet<string> externalDownstream;
    private readonly List<ModelConcentricHole.CreatorLink> placementLinks;
    /// <summary>
    /// External and unknown-status IDs count only if they also sit in one of these sets; a null
    /// downstream set counts as not containing the id.
    /// </summary>
    internal bool Include(string id) => selected.Contains(id) ||
        upstream.Contains(id) || consumers.Contains(id) || (downstream?.Contains(id) ?? false);
    internal IEnumerable<string> DownstreamIds =>
        downstream.OrderBy(id => id, Identity);
    internal IEnumerable<string> ExternalDownstreamIds =>
        externalDownstream.OrderBy(id => id, Identity);
    /// <summary>
    /// Roots enter the result only if some reached node lists them as a child. For dependents
    /// a→[b], b→[a,c] and roots [a], the walk adds b, then a and c, and stops once a is dequeued
    /// again, giving {b,a,c}. The Add check enqueues each id at most once, so cycles terminate.
    /// </summary>
    private static HashSet<string> Reachable(IEnumerable<string> roots,
        Dictionary<string, List<string>> dependents,
        Action cancel)
    {
        var result = new HashSet<string>(Identity);
        var pending = new Queue<string>(roots);
        while (pending.TryDequeue(out var id))
        {
            // Runs once per dequeued id, so the callback is consulted at every step of the walk.
            cancel();
            if (dependents.TryGetValue(id, out var children))
            {
                foreach (var child in children)
                    if (result.Add(child)) pending.Enqueue(child);
            }
        }
        return result;
    }

    /// <summary>
    /// The request is echoed as focus, and the value "issues" switches variableCalls to the issue
    /// candidates instead of the selection.
    /// </summary>
    internal object Describe(string request, string handle, string partId,
        IEnumerable<object> nodes, Action cancel, Action<object> charge)
    {
        var bindings = new List<object>();
        foreach (var node in nodes)
        {
            var element = Wire.Element(node);
            // Nodes without a parameters object contribute no bindings.
            if (!element.TryGetProperty("parameters", out var parameters) ||
                parameters.ValueKind != JsonValueKind.Object) continue;
            foreach (var property in parameters.EnumerateObject())
            {
                // The suffix match is ordinal and case-sensitive.
                if (!property.Name.EndsWith("_variable_id", StringComparison.Ordinal))
                    continue;
                // Only string values that parse as a non-empty GUID count. For "depth_variable_id"
                // the binding's parameter is "depth", and its id is the original string, not a
                // reformatted GUID.
                if (property.Value.ValueKind != JsonValueKind.String ||
                    !Guid.TryParse(property.Value.GetString(), out var variableId) ||
                    variableId == Guid.Empty) continue;
                bindings.Add(new
                {
                    mc_id = element.GetProperty("mc_id").GetString(),
                    parameter = property.Name.Substring(0,
                        property.Name.Length - "_variable_id".Length),
                    id = property.Value.GetString()
                });
            }
        }
        // The diagnosis is null when there are no issue nodes.
        var diagnosis = issueNodes == null ? null :
            HistoryIssueDiagnosis.Explain(partId, issueNodes, IssueEvidence, cancel, charge);
        // OrderBy is deferred, so each list is sorted when the result is enumerated. When
        // downstream is null, all three downstream fields are null and boundary drops its
        // downstream sentences. variableCalls emits one get_model_variables entry per id, each
        // carrying the handle.
        return new
        {
            focus = request,
            history = diagnosis,
            selectedIds = selected.OrderBy(id => id, Identity),
            upstreamIds = upstream.OrderBy(id => id, Identity),
            upstreamConsumerIds = consumers.OrderBy(id => id, Identity),
            downstreamIds = downstream == null ? null :
                downstream.OrderBy(id => id, Identity),
            externalDownstreamIds = externalDownstream?.OrderBy(id => id, Identity),
            downstreamConcentricSources = downstream == null ? null : placementLinks,
            externalIds = external.OrderBy(id => id, Identity),
            unknownNativeStatusIds = unknownStatus.OrderBy(id => id, Identity),
            sketchSupports = bindings,
            upstreamIssueCandidateIds = upstreamIssueCandidates.OrderBy(id => id, Identity),
            variableCalls = (request == "issues" ? upstreamIssueCandidates : selected)
                .OrderBy(id => id, Identity)
                .Select(id => new { tool = "get_model_variables", handle, id }),
            boundary = (downstream == null ? "" :
                "Downstream IDs combine GetAllDependent(false) and " +
                "reachable same-part references. " +
                "downstream_concentric_edge_sources identifies each " +
                "additional verified creator-to-hole link through its " +
                "exact stored edge and GetFeatureObjectIdForFEV. Other " +
                "placement links can be unavailable. " +
                "External consumers have IDs only. ") +
                "Direct consumers use " +
                "GetDependsOn(false,false) within current part contents. " +
                "External references are leaves. Native statuses and " +
                "variable bindings do not establish a failure cause or " +
                "permission to edit."
        };
    }
}
