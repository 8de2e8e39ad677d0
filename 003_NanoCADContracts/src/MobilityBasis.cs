namespace NanoCAD.Contracts;

internal sealed class MobilityBasis
{
    private readonly List<Pivot> pivots;
    private readonly bool identities;
    private MobilityBasis(MobilityBasis source)
    {
        identities = source.identities;
        pivots = new List<Pivot>(source.pivots);
    }

    internal int Rank => pivots.Count;

    internal MobilityBasis(bool identities)
    {
        this.identities = identities;
        pivots = new List<Pivot>();
    }

    internal MobilityBasis Copy() => new(this);

    /// <summary>
    /// Normalises the constraint so its largest coefficient has magnitude 1, then eliminates it
    /// against every stored pivot in insertion order; cancel, if given, runs before each pivot.
    /// Example: terms {3:-4, 5:2} with residual 8 become {3:-1, 5:0.5} with residual 2.
    /// </summary>
    internal Change Insert(Dictionary<int, double> terms, double residual, string id, Action cancel)
    {
        var current = new Dictionary<int, double>(terms);
        var sources = new HashSet<string>(StringComparer.Ordinal) { id };
        var contractScale = current.Count == 0 ? 1.0 : current.Values.Max(Math.Abs);
        if (contractScale > 0.0 && contractScale != 1.0)
        {
            foreach (var column in current.Keys.ToArray())
                current[column] /= contractScale;
            residual /= contractScale;
        }

        // Scale grows with every residual folded in, so the tolerances below are relative to the
        // work done.
        var scale = Math.Max(1.0, Math.Abs(residual));
        foreach (var pivot in pivots)
        {
            cancel?.Invoke();
            if (!current.Remove(pivot.Column, out var coefficient) || coefficient == 0)
                continue;
            foreach (var (column, value) in pivot.Terms)
            {
                var next = current.GetValueOrDefault(column) - coefficient * value;
                if (next == 0) current.Remove(column); else current[column] = next;
            }
            residual -= coefficient * pivot.Residual;
            scale += Math.Abs(coefficient * pivot.Residual);
            sources.UnionWith(pivot.Sources);
        }

        // With no terms left, default gives a zero value, which takes the degenerate branch.
        var entry = current.Count == 0 ? default : current.MaxBy(kv => Math.Abs(kv.Value));
        var pivotMagnitude = Math.Abs(entry.Value);
        // The constraint reduced to 0 = residual. Example with scale 1: a residual of 1e-9 gives
        // "uncertain" and a residual of 1e-3 gives "conflict".
        if (pivotMagnitude <= (identities ? 0.0 : 1e-12))
        {
            return new Change(
                Math.Abs(residual) <= 2e-12 * scale ? "implied" :
                Math.Abs(residual) <= 1e-7 * scale ? "uncertain" : "conflict",
                [.. sources]);
        }
        // A pivot below 1e-8 is reported as "uncertain" and not stored.
        if (!double.IsFinite(pivotMagnitude) || !double.IsFinite(residual) || pivotMagnitude < 1e-8)
            return new Change("uncertain", [.. sources]);

        current.Remove(entry.Key);
        foreach (var column in current.Keys.ToArray()) current[column] /= entry.Value;
        // A stored pivot means x[Column] + Σ Terms·x + Residual = 0, with earlier pivot columns
        // already eliminated.
        pivots.Add(new Pivot(entry.Key, current, residual / entry.Value, sources));
        return new Change("independent", [.. sources]);
    }

    internal Dictionary<int, double> ParticularDisplacement()
    {
        var solution = new Dictionary<int, double>();
        // Runs in reverse because the last pivot references only free columns, which are taken as
        // 0, and earlier pivots reference only later ones.
        for (var index = pivots.Count - 1; index >= 0; index--)
        {
            var pivot = pivots[index];
            solution[pivot.Column] = -pivot.Residual - pivot.Terms.Sum(term => term.Value * solution.GetValueOrDefault(term.Key));
        }
        return solution;
    }

    private sealed record Pivot(int Column, Dictionary<int, double> Terms, double Residual, HashSet<string> Sources);
    internal sealed record Change(string Kind, string[] Sources);
}
