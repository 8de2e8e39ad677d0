/*
 * Builds a read-only impact preview for one named variable by walking breadth-first from it over
 * variable-to-variable links and recording each visited id's links in Reached. Downstream objects
 * that belong to the body's history are collected as feature consumers, and the rest as other
 * consumers. The feature consumers are then passed to ModelHistoryFocus to find downstream history
 * ids. Native read failures become status codes or incomplete-edge entries instead of exceptions,
 * and everything is gathered into the anonymous Result.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

// Preview-only graph for a selected named variable. It never mutates a model
// and describes the dependency direction as variable -> downstream objects.
internal sealed class ModelVariableImpact
{
    internal object Result { get; }
    internal Dictionary<McObjectId, Links> Reached { get; } = new();
    internal sealed record Links(List<McObjectId> Variables, List<McObjectId> Objects);

    internal ModelVariableImpact(
        string variableId,
        IEnumerable<McObjectId> inventory,
        Mc3dSolid body,
        Func<McObjectId, List<McObjectId>> variables,
        Func<McObjectId, List<McObjectId>> objects,
        Action cancel)
    {
        // The root must appear in the inventory; otherwise the preview stops with OBJECT_NOT_FOUND
        // before any history is read.
        var known = inventory.ToHashSet();
        var root = new McObjectId(Guid.Parse(variableId));
        if (!known.Contains(root))
            throw new DomainException("OBJECT_NOT_FOUND", "The selected variable is absent from the body's current MCS network.");
        // A null status means the history was read completely; any code assigned later suppresses
        // the downstream history lookup.
        string? status = null;
        List<McObjectId>? history = null;
        try
        {
            history = ModelInventoryBudget.History(body, cancel);
            // A null id in the history still keeps the list but marks the dependency inventory as
            // unavailable.
            if (history.Any(static m => m.IsNull)) status = "DEPENDENCY_INVENTORY_UNAVAILABLE";
        }
        catch (DomainException unavailable) when (unavailable.Error.code == "HISTORY_UNAVAILABLE")
        {
            status = unavailable.Error.code;
        }
        catch (Exception unreadable) when (MissingNativeRead(unreadable))
        {
            status = "HISTORY_UNAVAILABLE";
        }
        // This stays null when the history could not be read, so every downstream object then
        // lands in externalObjects.
        var historyMembers = history?.ToHashSet();
        var externalVariables = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var externalObjects = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var incompleteEdges = new List<object>();

        var queue = new Queue<McObjectId>();
        // Seeding seen with the root means each id is enqueued once, even through cycles, so
        // Reached.Add never meets a duplicate key.
        var seen = new HashSet<McObjectId> { root };
        queue.Enqueue(root);
        while (queue.TryDequeue(out var id))
        {
            cancel();
            var links = new Links(ReadLinks(variables, id), ReadLinks(objects, id));
            Reached.Add(id, links);
            // A null list means the native read failed. Children that are null or outside the
            // inventory are reported here and never followed.
            if (links.Variables == null || links.Variables.Any(child => child.IsNull || !known.Contains(child)))
                incompleteEdges.Add(new { variable_id = id.ToString(), inventory = "downstream_variables" });
            if (links.Objects == null || links.Objects.Any(child => child.IsNull))
                incompleteEdges.Add(new { variable_id = id.ToString(), inventory = "downstream_objects" });
            foreach (var child in links.Variables ?? new())
            {
                cancel();
                if (!child.IsNull && known.Contains(child) && seen.Add(child)) queue.Enqueue(child);
            }
            foreach (var child in links.Objects ?? new())
            {
                cancel();
                // Objects that are members of the history count as variable consumers; all others
                // are other consumers.
                if (child.IsNull) continue;
                (historyMembers?.Contains(child) == true ? externalVariables : externalObjects).Add(child.ToString());
            }
        }

        var fixedHoles = new ModelFixedHoleImpact(body.ID, historyMembers, cancel);
        // Null means the downstream set is unknown, while an empty array means it is known to be
        // empty.
        IEnumerable<string>? downstreamIds = status == null ? Array.Empty<string>() : null;
        // Here history is non-null, because status stays null only when History returned.
        if (status == null && externalVariables.Count > 0)
        {
            try
            {
                var impact = new ModelHistoryFocus(history!, body.ID.ToString(), variableId, true, cancel, externalVariables, fixedHoles.Supports);
                downstreamIds = impact.DownstreamIds;
                externalObjects.UnionWith(impact.ExternalDownstreamIds);
            }
            catch (DomainException incomplete) when (incomplete.Error.code is
                "DEPENDENCY_INVENTORY_UNAVAILABLE" or "DEPENDENCY_OWNERSHIP_MISMATCH" or "HISTORY_UNAVAILABLE")
            {
                status = incomplete.Error.code;
                downstreamIds = null;
            }
            catch (Exception dag) when (MissingNativeRead(dag))
            {
                status = "HISTORY_UNAVAILABLE";
                downstreamIds = null;
            }
        }
        // Fixed-hole supports are described as complete only when the history was readable and no
        // edge inventory failed.
        Result = new
        {
            variable_id = variableId,
            part_mc_id = body.ID.ToString(),
            variable_consumer_feature_ids = externalVariables,
            downstream_history_ids = downstreamIds,
            other_consumer_ids = externalObjects,
            unavailable_inventories = incompleteEdges,
            history_unavailable_reason = status,
            fixed_hole_supports = fixedHoles.Describe(externalVariables, downstreamIds, status == null && incompleteEdges.Count == 0)
        };
    }

    /// <summary>
    /// These exception types are treated as unreadable native data and downgraded rather than
    /// rethrown.
    /// </summary>
    internal static bool MissingNativeRead(Exception e)
        => e is NotSupportedException or NotImplementedException or System.Runtime.InteropServices.COMException or
               Teigha.Runtime.Exception;

    /// <summary>
    /// Returning null lets the walk record an incomplete inventory and continue.
    /// </summary>
    private static List<McObjectId>? ReadLinks(Func<McObjectId, List<McObjectId>> getter, McObjectId id)
    {
        try { return getter(id); }
        catch (Exception unreadable) when (MissingNativeRead(unreadable)) { return null; }
    }
}
