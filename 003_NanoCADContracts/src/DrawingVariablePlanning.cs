/*
 * Builds and checks the dependency graph between drawing variables. Consumers first validates
 * total serialized size and name and ID uniqueness. It then parses each stored expression and
 * links each referenced variable's ID to the ID of the variable that uses it. A topological pass
 * rejects cycles. The result maps each ID to its direct dependents, sorted. VerifyConsumers
 * compares that graph with each variable's own DownstreamVariables set. The optional cancel
 * callback is invoked throughout the loops.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json;
namespace NanoCAD.Contracts;
public static class DrawingVariablePlanning {
    public static bool IsAction(string action)=>action is "create_drawing_variable" or "name_drawing_parameter" or "set_drawing_expression";
    /// <summary>
    /// Each comma-separated part must be User, Dim2DConstraint or Reference, and Dim2DConstraint
    /// must be present.
    /// </summary>
    public static bool IsDimensionType(string type)=>type.Split(',',StringSplitOptions.TrimEntries).Contains("Dim2DConstraint") && type.Split(',',StringSplitOptions.TrimEntries).All(t=>t is "User" or "Dim2DConstraint" or "Reference");
    public static Dictionary<string,string[]> Consumers(ModelExpressionVariable[] variables,Action? cancel=null) {
        // Starts at 2 and adds 1 per variable to allow for array brackets and separators. The
        // limit is 8,388,608 bytes (8 MiB).
        long rootBytes=2;
        var byName=new Dictionary<string,string>(StringComparer.Ordinal); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dependents=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach(var variable in variables) { cancel?.Invoke(); rootBytes+=JsonSerializer.SerializeToUtf8Bytes(variable,Wire.Json).Length+1;
            if(rootBytes>8_388_608) throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Drawing variable graph exceeds the actual8MiB serialized snapshot budget.");
            // Names are unique both exactly and case-insensitively, and IDs are unique
            // case-insensitively. The empty dependent set for each ID is created here.
            if(!byName.TryAdd(variable.Name,variable.Id) || !names.Add(variable.Name) || !dependents.TryAdd(variable.Id,new(StringComparer.OrdinalIgnoreCase))) throw new DomainException("VARIABLE_NAME_AMBIGUOUS","Variable names/IDs must be unique, including case-insensitive names.");
        }
        foreach(var variable in variables) { cancel?.Invoke();
            foreach(var reference in ModelArithmetic.ParseStored(variable.Expression,cancel).References) { cancel?.Invoke();
                // References resolve only by exact ordinal name, even though duplicates are
                // checked case-insensitively.
                if(!byName.TryGetValue(reference,out var id))throw new DomainException("VARIABLE_NAME_AMBIGUOUS","Copy exact variable names from inspect_constraints(include_variables=true).");
                dependents[id].Add(variable.Id);
            }
        }
        // Kahn's algorithm: indegree counts how many variables each ID depends on, and
        // dependency-free IDs seed the queue.
        var indegree=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); foreach(var key in dependents.Keys) { cancel?.Invoke(); indegree.Add(key,0); }
        foreach(var set in dependents.Values) foreach(var id in set) { cancel?.Invoke(); indegree[id]++; }
        var queue=new Queue<string>(); foreach(var pair in indegree) { cancel?.Invoke();if(pair.Value==0)queue.Enqueue(pair.Key); } int visited=0;
        while(queue.Count>0) { cancel?.Invoke(); var id=queue.Dequeue(); visited++;
            foreach(var dependent in dependents[id]) { cancel?.Invoke(); if(--indegree[dependent]==0)queue.Enqueue(dependent); }
        }
        // Any ID left unvisited still has an unmet dependency, which can only happen inside a
        // cycle.
        if(visited!=dependents.Count)throw new DomainException("CYCLIC_MODEL_EXPRESSION","Drawing variable expressions contain a cycle.");
        return dependents.ToDictionary(v=>{cancel?.Invoke();return v.Key;},v=>v.Value.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray(),StringComparer.OrdinalIgnoreCase);
    }
    public static void VerifyConsumers(ModelExpressionVariable[] variables,Action? cancel=null) {
        var expected=Consumers(variables,cancel);
        foreach(var variable in variables) { cancel?.Invoke();
            // Ordering is ignored and comparison is case-insensitive. A duplicate in
            // DownstreamVariables does not cause a mismatch.
            if(!expected[variable.Id].ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(variable.DownstreamVariables))
                throw new DomainException("VARIABLE_DEPENDENCIES_MISMATCH","Native drawing dependencies differ from the supported arithmetic graph.");
        }
    }
}
