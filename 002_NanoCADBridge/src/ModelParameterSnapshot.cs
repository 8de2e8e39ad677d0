/*
 * Builds a JSON snapshot of one solid's parametric model and compares two such snapshots. Capture
 * runs every read inside one transaction: it fingerprints model space, reads variables, history,
 * solid geometry and history sources, then sorts each list by identifier with ordinal ordering, so
 * that reader order alone cannot make two snapshots differ. Healthy rejects snapshots whose
 * history nodes are unresolved or whose body has no volume. Equivalent compares snapshots with a
 * numeric tolerance and ignores timing and budget fields. ChangedNode walks down to the first
 * differing path for reporting.
 */
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelParameterSnapshot
{
    public static JsonElement Capture(ModelParameterArguments args, DocumentState state, Action? cancel = null)
    {
        // The callback runs before the transaction opens, so a cancellation it raises here costs
        // no database work.
        cancel?.Invoke();
        ObjectId block; object root; JsonElement overview, node; ObjectId id; JsonElement nativeState, history;
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // The model-space record id is resolved from the block table; every reader below takes it
        // together with the same transaction.
        block = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        root = DocumentInventory.Fingerprint((BlockTableRecord)tx.GetObject(block, OpenMode.ForRead));
        // Inspection is narrowed to the single requested handle and tied to the caller's expected
        // revision.
        var inspectionArguments = new Arguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, 100, null, null, null,
            [args.Handle], null, null, 4, int.MaxValue, null, false, null, false, null, null, false, "model");
        overview = Wire.Element(ModelVariablesReader.Read(inspectionArguments, state, tx, block, args.BridgeId, CancellationToken.None, cancel));
        history = Wire.Element(ModelHistoryReader.Read(inspectionArguments, state, tx, block, args.BridgeId, CancellationToken.None, cancel));
        // Only the items array is kept; history[0] throws if the reader returned no items, so the
        // requested body is taken to be the first item.
        history = history.GetProperty("items");
        node = history[0];
        // The handle string is parsed as hexadecimal, so "2A" becomes 42, and the unsigned value
        // is reinterpreted as a signed long for Handle.
        id = state.Document.Database.GetObjectId(false, new Handle((long)Convert.ToUInt64(args.Handle, 16)), 0);
        // The cast throws if the handle names an entity that is not a Solid3d.
        nativeState = Wire.Element(SolidGeometryReader.Read((Solid3d)tx.GetObject(id, OpenMode.ForRead), CancellationToken.None));
        // The same entity is opened again through the Multicad API by handle and active document;
        // if it resolves to no Mc3dSolid, Require stops the capture.
        var solid = Multicad.McObjectId.FromHandle(id.Handle.Value, Multicad.DatabaseServices.McDocument.ActiveDocument.ID)
            .GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        Require(solid is not null, "Model body identity unavailable.");
        var nodes = ModelInventoryBudget.History(solid, cancel);
        var sources = ProjectedHistorySources.Read(solid, nodes.ToArray(), state, tx, cancel);
        // Source health is checked before any snapshot is assembled, so an unhealthy source leaves
        // nothing half built.
        ProjectedHistorySources.Healthy(nodes.ToArray(), sources);
        var snapshot = new
        {
            handles = root,
            native = nativeState,
            owner = overview.GetProperty("mc_document_id"),
            external_sources = sources,
            native_source_ids = NativePathSources.Read(nodes, cancel).OrderBy(id => id, StringComparer.Ordinal).ToArray(),
            variables = overview.GetProperty("variables").EnumerateArray().OrderBy(x => x.GetProperty("mc_id").GetString(), StringComparer.Ordinal).ToArray(),
            body = node.GetProperty("mc_id"),
            last_item = node.GetProperty("last_item_id"),
            nodes = ModelDependencyGraph410.Nodes(Wire.Element(node.GetProperty("nodes").EnumerateArray()
                .OrderBy(x => x.GetProperty("mc_id").GetString(), StringComparer.Ordinal).ToArray()), nodes.ToArray(), cancel)
        };
        // The snapshot is serialized once, then passed to the budget check, and the callback gets
        // a final chance to cancel before it is returned.
        var output = Wire.Element(snapshot);
        new ModelInventoryBudget(cancel).Add(output);
        if (cancel is { }) { cancel(); }
        return output;
    }

    /// <summary>
    /// Single throws when no variable, or more than one, has the given mc_id.
    /// </summary>
    public static JsonElement Variable(JsonElement state, string id) => state.GetProperty("variables").EnumerateArray()
        .Single(x => x.GetProperty("mc_id").GetString() == id);

    /// <summary>
    /// A node passes if it is Ok and unsuppressed, if it is suppressed with status Ok or
    /// Suppressed, or if it has a null status and its id is listed, case-insensitively, among
    /// external or native source ids. The body then needs a finite volume above zero.
    /// </summary>
    public static void Healthy(JsonElement state)
    {
        var external = state.TryGetProperty("external_sources", out var e) ? e.EnumerateArray()
            .Select(s => s.GetProperty("id").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nativeSources = state.TryGetProperty("native_source_ids", out var n) ? n.EnumerateArray()
            .Select(id => id.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Require(state.GetProperty("nodes").EnumerateArray().All(n =>
            (n.GetProperty("status").GetString() == "Ok" && n.GetProperty("suppressed").ValueKind == JsonValueKind.False) ||
            (n.GetProperty("suppressed").ValueKind == JsonValueKind.True &&
             n.GetProperty("status").GetString() is "Ok" or "Suppressed") ||
            (n.GetProperty("status").ValueKind == JsonValueKind.Null && external.Contains(n.GetProperty("mc_id").GetString()!)) ||
            (n.GetProperty("status").ValueKind == JsonValueKind.Null && nativeSources.Contains(n.GetProperty("mc_id").GetString()!))),
            "Model history needs update or reports an error; intentional healthy suppression is retained.");
        var body = state.GetProperty("native").GetProperty("volume");
        Require(body.ValueKind == JsonValueKind.Number && double.IsFinite(body.GetDouble()) && body.GetDouble() > 0,
            "Solid volume is unavailable or empty.");
    }

    /// <summary>
    /// Arrays are compared position by position, numbers through Near, and strings, booleans and
    /// nulls by their text.
    /// </summary>
    public static bool Equivalent(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) { return false; }
        return a.ValueKind switch
        {
            JsonValueKind.Object => SameObject(a, b),
            JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength() &&
                a.EnumerateArray().Zip(b.EnumerateArray(), (x, y) => (x, y)).All(p => Equivalent(p.x, p.y)),
            JsonValueKind.Number => Near(a.GetDouble(), b.GetDouble()),
            _ => a.ToString() == b.ToString()
        };
    }

    /// <summary>
    /// These fields are dropped before comparison, so the same model read twice at different speeds
    /// still counts as equal.
    /// </summary>
    private static bool StateField(string name) => name is not "inspection_duration_ms" and not "budget_notice";

    /// <summary>
    /// Equal counts of the remaining fields, plus every field of a being found in b, make the two
    /// field sets match.
    /// </summary>
    private static bool SameObject(JsonElement a, JsonElement b)
    {
        var first = a.EnumerateObject().Where(p => StateField(p.Name)).ToArray();
        var second = b.EnumerateObject().Where(p => StateField(p.Name)).ToArray();
        return first.Length == second.Length && first.All(p =>
            b.TryGetProperty(p.Name, out var other) && Equivalent(p.Value, other));
    }

    /// <summary>
    /// Node arrays are matched by position. A count change is reported as counts only; otherwise
    /// the first differing node is followed into its first differing property or index until the
    /// difference can go no deeper.
    /// </summary>
    internal static object ChangedNode(JsonElement previous, JsonElement current, IReadOnlySet<string> affected,
        Action? cancel)
    {
        object Locate(string id, string path, JsonElement a, JsonElement l)
        {
            cancel?.Invoke();
            if (a.ValueKind == JsonValueKind.Object && l.ValueKind == JsonValueKind.Object)
            {
                // Names are taken from both objects, so a property missing on one side is reported
                // under its path with a kind of Undefined.
                foreach (var name in a.EnumerateObject().Concat(l.EnumerateObject()).Select(p => p.Name).Where(StateField).Distinct(StringComparer.Ordinal))
                {
                    var first = a.TryGetProperty(name, out var x);
                    var second = l.TryGetProperty(name, out var y);
                    if (!first || !second || !Equivalent(x, y)) { return Locate(id, path + "/" + name, x, y); }
                }
            }
            // Arrays of different length are not descended into and are reported at the current
            // path.
            if (a.ValueKind == JsonValueKind.Array && l.ValueKind == JsonValueKind.Array && a.GetArrayLength() == l.GetArrayLength())
            {
                for (var i = 0; i < a.GetArrayLength(); i++)
                    if (!Equivalent(a[i], l[i])) { return Locate(id, path + "/" + i, a[i], l[i]); }
            }
            return new { node = id, affected = affected.Contains(id), path,
                before = Bounded(a), after = Bounded(l) };
        }
        if (previous.GetArrayLength() != current.GetArrayLength()) { return new { node = "nodes", before = previous.GetArrayLength(), after = current.GetArrayLength() }; }
        for (var i = 0; i < previous.GetArrayLength(); i++)
            if (!Equivalent(previous[i], current[i])) { return Locate(previous[i].GetProperty("mc_id").GetString()!, "", previous[i], current[i]); }
        return new { node = "nodes" };
    }

    /// <summary>
    /// The tolerance is relative, with a floor of 1: 1000 and 1000.000005 differ by 5e-6, which is
    /// within 1e-8 * 1000 = 1e-5. NaN and infinities never match.
    /// </summary>
    public static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) &&
        Math.Abs(a - b) <= 1e-8 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    {
        // The final false passed to DomainException marks this error the same way wherever Require
        // fails.
        if (!condition) { throw new DomainException("MODEL_STATE_UNAVAILABLE", message, false); }
    }

    /// <summary>
    /// Strings longer than 128 characters become "String", numbers and booleans are kept as they
    /// are, and objects, arrays and nulls become their kind name.
    /// </summary>
    internal static object Bounded(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? value.GetString()!.Length > 128 ? value.ValueKind.ToString() : value.GetString()!
        : value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
            ? (object)value
            : value.ValueKind.ToString();
}
