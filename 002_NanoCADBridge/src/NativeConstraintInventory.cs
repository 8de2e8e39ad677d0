/*
 * Collects constraint ids from a Constraints2D manager by trying up to four native routes in order
 * and returning at the first one that proves the full drawing scope. Ids found by every route
 * accumulate in one shared set and budget, so later routes are checked against everything seen
 * earlier. A route that throws one of the tolerated exception types only records its failure in
 * Routes. The map routes cross-check each constraint's referenced objects, and a disagreement
 * marks the attempt unstable. The member route runs only when a members callback is given and
 * never yields a complete result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Bounded evidence from McDraw's three public native constraint inventory routes against
/// the same McDraw-reported drawing scope. Complete=true only when the route proves that scope.
/// </summary>
internal static class NativeConstraintInventory
{
    internal sealed record Result(List<McObjectId> Ids, bool Complete, string Source, string? Reason)
    { internal IReadOnlyDictionary<string, string> Routes { get; init; } = new Dictionary<string, string>(); }

    internal static Result Read(Constraints2D manager, System.Func<IEnumerable<McObjectId>?>? members,
        System.Action cancel)
    {
        // routes maps a route name to a short diagnostic text; seen is the union of all ids
        // accepted so far and is what Ok returns.
        var routes = new Dictionary<string, string>();
        var seen = new HashSet<McObjectId>();
        // Every newly seen id is also added to this budget, which is given the cancel callback.
        var budget = new ModelInventoryBudget(cancel);
        cancel();

        // Records the exception type name and its HResult as eight hex digits, appending after a
        // comma if the route already has an entry.
        void MarkFailure(string route, System.Exception error)
        {
            var value = $"{error.GetType().Name} (0x{error.HResult:X8})";
            routes[route] = routes.TryGetValue(route, out var prior) ? prior + ", " + value : value;
        }

        // Returns false if the sequence holds a null id or repeats an id; unique non-null ids are
        // still added to seen and the budget even then, and ids already in seen are not counted
        // twice.
        bool AddIds(IEnumerable<McObjectId> ids)
        {
            bool normalized = true;
            var local = new HashSet<McObjectId>();
            foreach (var id in ids)
            {
                cancel();
                if (id.IsNull || !local.Add(id)) normalized = false;
                else if (seen.Add(id)) budget.Add(id.ToString());
            }
            return normalized;
        }

        // Validates an object-to-constraints map: each source and list must be non-null and
        // duplicate-free, the constraints named must be exactly the set seen so far, and each
        // constraint's first, second and third referenced objects must equal the sources that
        // listed it.
        bool AddIndex(Dictionary<McObjectId, List<McObjectId>> index)
        {
            var expected = new Dictionary<McObjectId, HashSet<McObjectId>>();
            var valid = true;
            foreach (var (source, constraints) in index)
            {
                cancel();
                if (constraints is null) valid = false;
                else
                {
                    valid &= !source.IsNull;
                    valid &= AddIds(constraints);
                    foreach (var id in constraints.Where(id => !id.IsNull))
                    {
                        if (!expected.TryGetValue(id, out var sources)) expected.Add(id, sources = []);
                        sources.Add(source);
                    }
                }
            }
            // Because seen includes ids from earlier routes, a map that omits a constraint found
            // before fails here.
            if (!expected.Keys.ToHashSet().SetEquals(seen)) valid = false;
            if (!valid) return false;

            foreach (var (constraint, expectedSources) in expected)
            {
                cancel();
                using (var info = manager.GetConstraintInfo(constraint))
                {
                    if (info is null) return false;
                    // Null references and null object ids are dropped, so a constraint listed
                    // under objects A and B must reference exactly A and B.
                    var references = new[] { info.FirstObject, info.SecondObject, info.ThirdObject }
                        .Where(reference => reference is not null && !reference.ObjectId.IsNull)
                        .Select(reference => reference.ObjectId);
                    if (!expectedSources.SetEquals(references)) return false;
                }
            }
            return true;
        }

        // Ids are sorted by their string form with ordinal comparison, giving the same order for
        // the same set.
        Result Ok(bool complete, string source, string? reason = null) =>
            new(seen.OrderBy(id => id.ToString(), System.StringComparer.Ordinal).ToList(), complete,
                source, reason) { Routes = routes };

        try
        {
            // A list that is non-null and free of null or repeated ids is taken as complete.
            var all = manager.GetAllConstraints();
            routes["scope_list"] = "ids=" + Count(all?.Count);
            if (all is not null && AddIds(all)) return Ok(true, "native_scope_list");
        }
        catch (System.Exception error) when (OptionalReadFailure(error)) { MarkFailure("scope_list", error); }

        bool unstableAttempt = false;
        Dictionary<McObjectId, List<McObjectId>>? listIndex = null;
        List<McObjectId>? external = null;
        try
        {
            var all = manager.GetAllConstraints(ref listIndex);
            routes["scope_list_and_map"] = "ids=" + Count(all?.Count) + ", mapped_objects=" + Count(listIndex?.Count);
            // Snapshot of the ids held before this route, so the map-less branch can require the
            // new list to contain them.
            var observedIds = seen.ToHashSet();
            var allComplete = all is not null && AddIds(all);
            // With a map, success needs a valid map and either no list or a clean list equal to
            // everything seen, otherwise the routes disagree; without a map, a clean list
            // containing all earlier ids is accepted.
            if (listIndex is not null)
            {
                if (AddIndex(listIndex) && (all is null ||
                    allComplete && seen.SetEquals(all))) return Ok(true, "native_scope_list_and_map");
                unstableAttempt = true;
            }
            else if (allComplete && observedIds.IsSubsetOf(all!)) return Ok(true, "native_scope_list_with_map_overload");
        }
        catch (System.Exception error) when (OptionalReadFailure(error)) { MarkFailure("scope_list_and_map", error); }

        try
        {
            var index = manager.GetAllObjectsToConstraints();
            routes["scope_object_map"] = "mapped_objects=" + Count(index?.Count);
            if (index is not null)
            {
                // The object map alone counts only if it validates and no earlier map disagreed.
                if (AddIndex(index) && !unstableAttempt) return Ok(true, "native_verified_scope_object_map");
                unstableAttempt = true;
            }
        }
        catch (System.Exception error) when (OptionalReadFailure(error)) { MarkFailure("scope_object_map", error); }

        if (members is not null)
        {
            try
            {
                // Member ids are de-duplicated and stripped of nulls before the manager is asked
                // for attached constraints, with external filled through the ref argument.
                var selected = members()?.Where(id => !id.IsNull).Distinct().ToList();
                routes["member_and_external"] = "selected=" + Count(selected?.Count);
                if (selected is { Count: > 0 })
                {
                    ModelInventoryBudget.Ids(selected, cancel);
                    var attached = manager.GetConstraints(selected, ref external);
                    routes["member_and_external"] += ", attached=" + Count(attached?.Count) + ", external=" + Count(external?.Count);
                    // Ids from this route are added without using their validity result, since
                    // this route cannot prove completeness.
                    if (attached is not null) AddIds(attached);
                    if (external is not null) AddIds(external);
                }
            }
            catch (System.Exception error) when (OptionalReadFailure(error)) { MarkFailure("member_and_external", error); }
        }
        // The reason separates routes that returned conflicting data from routes that were
        // unavailable or unproven.
        return Ok(false, "partial_native_observation",
            unstableAttempt ? "native_inventory_routes_disagree" : "complete_native_inventory_unavailable");
    }

    /// <summary>
    /// Writes a missing count as the text null, so diagnostics show when a native call returned no
    /// collection.
    /// </summary>
    private static string Count(int? count) => count?.ToString(CultureInfo.InvariantCulture) ?? "null";

    /// <summary>
    /// Only these exception types are absorbed as a failed route; any other exception propagates
    /// out of Read.
    /// </summary>
    private static bool OptionalReadFailure(System.Exception error) => error is System.InvalidOperationException
        or System.NotSupportedException or System.NotImplementedException or System.Runtime.InteropServices.COMException;
}
