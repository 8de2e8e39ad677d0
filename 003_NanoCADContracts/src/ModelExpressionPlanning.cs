/*
 * Checks a proposed expression for one model variable against the current variable inventory and
 * computes what it would change. Prepare indexes variables by ID and name, walks the native
 * downstream graph from the target to find every affected variable, and rejects expressions that
 * would form a cycle. It then evaluates the affected expressions in dependency order and
 * range-checks each result. Every failure throws DomainException through Require, and the optional
 * cancel callback is invoked at each step, so a caller can abort only by having it throw.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelExpressionVariable(
    string Id,
    string Name,
    string Expression,
    double? Value,
    string[] DownstreamVariables,
    bool IsDistance = true,
    bool IsAngleDegrees = false,
    bool IsPlacement = false,
    bool NativeOwnedControl = false);
public sealed record ModelExpressionPlan(
    string TargetId,
    string Expression,
    string[] AffectedIds,
    string[] ReferencedIds,
    IReadOnlyDictionary<string, double> ExpectedValues);
public static class ModelExpressionPlanning
{
    public static ModelExpressionPlan Prepare(
        ModelExpressionVariable[] variables, string targetId, string expression,
        bool propagate, Action? cancel = null, bool storedTargetExpression = false)
    {
        cancel?.Invoke();
        // The two starting bytes and the one added per variable approximate the brackets and
        // separators of a JSON array.
        Require(variables.Length >= 1, "VARIABLES_UNAVAILABLE", "Use a current nonempty MCS variable inventory.");
        var byId = new Dictionary<string, ModelExpressionVariable>(StringComparer.OrdinalIgnoreCase);
        // Names are grouped case-sensitively into lists rather than rejected as duplicates, so
        // ambiguity only fails when an expression actually uses the shared name.
        var byName = new Dictionary<string, List<ModelExpressionVariable>>(StringComparer.Ordinal);
        var serialized = 2L;
        foreach (var variable in variables)
        {
            cancel?.Invoke();
            serialized += JsonSerializer.SerializeToUtf8Bytes(variable, Wire.Json).Length + 1;
            Require(serialized <= 8 * 1024 * 1024,
                "RESPONSE_LIMIT_EXCEEDED", "Current variable graph exceeds the actual 8 MiB serialized snapshot budget.");
            Require(byId.TryAdd(variable.Id, variable), "VARIABLES_UNAVAILABLE", "Variable IDs are not unique.");
            if (!byName.TryGetValue(variable.Name, out var list)) byName.Add(variable.Name, list = []);
            list.Add(variable);
        }
        Require(byId.ContainsKey(targetId), "OBJECT_NOT_FOUND", "Target variable is absent from the current inventory.");
        // Breadth-first walk over DownstreamVariables, where IDs compare case-insensitively; the
        // result includes the target itself.
        var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { targetId };
        var queue = new Queue<string>([targetId]);
        while (queue.Count > 0)
        {
            cancel?.Invoke();
            foreach (var id in byId[queue.Dequeue()].DownstreamVariables)
            {
                cancel?.Invoke();
                Require(byId.ContainsKey(id), "VARIABLES_UNAVAILABLE", "A dependent variable is missing from the current inventory.");
                Require(!id.Equals(targetId, StringComparison.OrdinalIgnoreCase),
                    "CYCLIC_MODEL_EXPRESSION", "Native downstream graph reaches the target again.");
                if (affected.Add(id)) queue.Enqueue(id);
            }
        }
        // A target with no dependents leaves only itself in the set, so propagate is only needed
        // when the count exceeds one.
        Require(propagate || affected.Count == 1, "PARAMETER_HAS_DEPENDENTS",
            "Use propagate=true to intentionally update the related variables inside the selected body.");
        var parsed = storedTargetExpression
            ? ModelArithmetic.ParseStored(expression, cancel)
            : ModelArithmetic.Parse(expression);
        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in parsed.References)
        {
            cancel?.Invoke();
            string id = Resolve(raw);
            // Any reference to the target or one of its downstream variables would create a loop
            // once the new expression is stored.
            Require(!affected.Contains(id),
                "CYCLIC_MODEL_EXPRESSION", "New expression depends on its target or an existing downstream variable.");
            references.Add(id);
        }
        var asts = new Dictionary<string, ModelArithmetic>(StringComparer.OrdinalIgnoreCase);
        // The target is evaluated with the new expression; every other affected variable keeps its
        // stored one.
        foreach (string id in affected) { cancel?.Invoke(); asts.Add(id, id.Equals(targetId, StringComparison.OrdinalIgnoreCase)
            ? parsed : ModelArithmetic.ParseStored(byId[id].Expression, cancel)); }
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var pending = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var reverse = affected.ToDictionary(id => id, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        var ready = new Queue<string>();
        // Kahn ordering. For example, if B references target A and C references A and B, pending
        // starts at A=0, B=1, C=2. Evaluating A drops B to 0 and C to 1, and evaluating B then
        // releases C. Distinct ensures a repeated reference counts only once.
        foreach (var id in affected)
        {
            cancel?.Invoke();
            var internalDependencies = asts[id].References.Select(Resolve).Where(affected.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            pending.Add(id, internalDependencies.Length);
            foreach (var dependency in internalDependencies) { cancel?.Invoke(); reverse[dependency].Add(id); }
            if (internalDependencies.Length == 0) ready.Enqueue(id);
        }
        Func<string, double> resolve = ValueByName;
        while (ready.Count > 0)
        {
            cancel?.Invoke();
            string id = ready.Dequeue();
            double value = asts[id].Evaluate(resolve);
            var control = byId[id];
            // The limits depend on the kind of control. For example, a plain distance of 0.0005
            // fails the 0.001 lower bound. A placement angle may be negative down to −360, but a
            // revolution angle must be above 0.
            Require(control.NativeOwnedControl ? double.IsFinite(value)
                : control.IsPlacement ? Math.Abs(value) <= (control.IsAngleDegrees ? 360 : 1e6)
                : control.IsAngleDegrees ? value > 0 && value <= 360 && value * Math.PI / 180 > 0
                : control.IsDistance ? value >= 0.001 && value <= 1e6 : Math.Abs(value) <= 1e12,
                "INVALID_GEOMETRY", "Use a finite value accepted by the exact native owning control. Legacy feature distances 0.001–1000000 mm; positive revolution angles at most 360 degrees; placement components +/-1000000 mm or +/-360 degrees; document User scalars within +/-1e12 native units.");
            values.Add(id, value);
            foreach (var dependent in reverse[id]) { cancel?.Invoke(); if (--pending[dependent] == 0) ready.Enqueue(dependent); }
        }
        // Variables left with nonzero pending counts were never evaluated, which only happens when
        // the affected expressions depend on each other circularly.
        Require(values.Count == affected.Count, "CYCLIC_MODEL_EXPRESSION", "Affected expressions form a cycle.");
        return new(targetId, expression, affected.ToArray(), references.ToArray(), values);
        string Resolve(string name)
        {
            cancel?.Invoke();
            Require(byName.TryGetValue(name, out var matches) && matches.Count == 1,
                "VARIABLE_NAME_AMBIGUOUS", "Expression name is absent or ambiguous; copy exact names from get_model_variables.");
            return matches![0].Id;
        }
        // The stored value of an unaffected variable is read directly. ValueFor also adds that ID
        // to references, so the returned list covers variables reached through downstream
        // expressions too, not only those named by the new one.
        double ValueFor(string id)
        {
            if (affected.Contains(id))
            {
                Require(values.ContainsKey(id), "CYCLIC_MODEL_EXPRESSION", "Affected expressions form a cycle.");
                return values[id];
            }
            references.Add(id);
            Require(byId[id].Value is { } referenced && double.IsFinite(referenced),
                "VARIABLE_VALUE_UNAVAILABLE", "Referenced stored value is unavailable.");
            return byId[id].Value!.Value;
        }
        double ValueByName(string name) => ValueFor(Resolve(name));
    }
    /// <summary>
    /// Shared guard that turns a failed check into a DomainException carrying the given error code
    /// and message.
    /// </summary>
    internal static void Require(bool valid, string code, string message)
    { if (!valid) throw new DomainException(code, message); }
}
