/*
 * Replaces a native array feature's source list, then checks after the edit that the model
 * history, dependencies and suppression state still match what the edit meant to keep. History
 * takes a JSON snapshot through ModelHistoryEditGuard and drops reference nodes; for retargeting
 * it also clears the array node's dependency fields. VerifyHistory builds that snapshot again
 * after the edit and compares it with the one taken before. VerifyDependencies works out the
 * expected dependency set from the earlier one, and VerifySuppression compares suppressed indices
 * only inside the grid that the old and new sizes share. Every failed check throws DomainException
 * with a code.
 */
using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelPatternEditState430
{
    /// <summary>
    /// Throws DomainException with the given code and message when ok is false; the attribute lets
    /// nullable analysis treat the code after a call as reached only when ok was true.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message, false); }

    internal static void ReplaceSources(ArrayFeature pattern, McObjectId[] sources, Action cancel)
    {
        // Cancellation is checked before the clear and before each native add, and sources are
        // added in array order.
        cancel();
        Need(pattern.Clear(false), "MODEL_UPDATE_FAILED", "The native array rejected clearing its source list.");
        foreach (McObjectId source in sources) { cancel(); Need(pattern.AddObject(source, false), "MODEL_UPDATE_FAILED", "The native array rejected an original source feature."); }
    }

    internal static JsonElement History(ModifyArguments args, DocumentState state, McObjectId pattern, bool retarget, string? handle = null, Action? cancel = null, HashSet<McObjectId>? referenceIds = null)
    {
        JsonElement before = ModelHistoryEditGuard.Capture(args, state, pattern, handle, cancel);
        // The snapshot is parsed into a mutable JsonObject so nodes can be removed without
        // touching the captured element.
        System.Text.Json.Nodes.JsonObject snapshot = System.Text.Json.Nodes.JsonNode.Parse(before.GetRawText())!.AsObject();
        System.Text.Json.Nodes.JsonArray nodes = snapshot["nodes"]!.AsArray();
        // A node is dropped when its mc_id matches any reference id as a case-insensitive string;
        // iterating a ToArray copy lets the loop remove nodes from the live array.
        if (referenceIds is not null)
            foreach (var node in nodes.ToArray())
                if (referenceIds.Any(id => id.ToString().Equals(node!["mc_id"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase))) nodes.Remove(node);
        if (!retarget) return Wire.Element(snapshot);
        // Single throws unless exactly one node carries the pattern's id.
        System.Text.Json.Nodes.JsonNode target = nodes.Single(node => node!["mc_id"]!.GetValue<string>().Equals(pattern.ToString(), StringComparison.OrdinalIgnoreCase))!;
        // Replacement sources have new identifiers; their old parameter ids are
        // intentionally not part of the replacement design's retained history.
        target["dependencies"] = null;
        target["stable_dependencies"] = null;
        return Wire.Element(snapshot);
    }

    internal static JsonElement WithReferenceScope(JsonElement snapshot, HashSet<McObjectId> referenceIds)
    {
        System.Text.Json.Nodes.JsonObject root = System.Text.Json.Nodes.JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        System.Text.Json.Nodes.JsonArray nodes = root["nodes"]!.AsArray();
        foreach (System.Text.Json.Nodes.JsonNode node in nodes.ToArray()!)
            if (referenceIds.Any(id => id.ToString().Equals(node["mc_id"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase))) nodes.Remove(node);
        return Wire.Element(root);
    }

    internal static void VerifyHistory(JsonElement before, ModifyArguments args, DocumentState state, McObjectId pattern, bool retarget, string? handle, Action? cancel = null, HashSet<McObjectId>? referenceIds = null, bool normalizeAxisOrder = false, string? originalAnchor = null)
    {
        JsonElement current = History(args, state, pattern, retarget, handle, cancel, referenceIds);
        if (normalizeAxisOrder)
        {
            System.Text.Json.Nodes.JsonObject snapshot = System.Text.Json.Nodes.JsonNode.Parse(current.GetRawText())!.AsObject();
            // The array node's native_order_before_id is overwritten with originalAnchor, so that
            // field is not counted as a difference in the comparison below. A null anchor writes
            // JSON null.
            snapshot["nodes"]!.AsArray().Single(node => node!["mc_id"]!.GetValue<string>().Equals(pattern.ToString(), StringComparison.OrdinalIgnoreCase))!["native_order_before_id"] = originalAnchor;
            current = Wire.Element(snapshot);
        }
        Need(ModelParameterSnapshot.Equivalent(before, current), "MODEL_STATE_UNAVAILABLE", "Editing the array changed another history item, retained parameters or external source bindings.");
    }

    // Retargeting deliberately does not claim original outputs. The original
    // sources may have no direction and must remain independent, while this
    // array's old output disappears and the replacement sources plus their native
    // predecessor re-enter the design. No other object changes.
    internal static void VerifyDependencies(ArrayFeature pattern, McObjectId[] before, McObjectId[] originalSources, McObjectId[] sources, McObjectId predecessor, bool retarget, Action cancel, McObjectId[]? oldDirections = null, McObjectId[]? newDirections = null)
    {
        // Example: before {A,S1,P}, originals {S1}, sources {S2}, predecessor P with retarget
        // gives {A,S2,P}. P is added only when it was already a dependency.
        HashSet<McObjectId> expected = before.ToHashSet();
        if (retarget)
        {
            expected.ExceptWith(originalSources);
            expected.UnionWith(sources);
            if (before.Contains(predecessor)) expected.Add(predecessor);
        }
        if (oldDirections is not null && newDirections is not null)
        {
            // Old directions are swapped for new ones only when both arrays are given.
            expected.ExceptWith(oldDirections);
            expected.UnionWith(newDirections);
            // A geometry carrier may be the same parameter as its direction
            // (for example a directed LCS). Because the retained design record
            // is identical, it was already in the original dependency tag.
            expected.UnionWith(sources);
            if (before.Contains(predecessor)) expected.Add(predecessor);
        }
        // The comparison is a set comparison, so order and repeats in the native list are ignored.
        Need(ModelPatternSources416.Dependencies(pattern, cancel).ToHashSet().SetEquals(expected), "MODEL_STATE_UNAVAILABLE", "Array source, direction or predecessor dependencies differ from the requested retained design.");
    }

    internal static HashSet<(int X, int Y)>? Suppression(ArrayFeature pattern, Action? cancel)
    {
        cancel?.Invoke();
        List<ArrayElementIndex>? native = pattern.GetSuppressedElementsIndices();
        // A null native list means suppression can't be read; VerifySuppression then returns false
        // without checking anything.
        if (native is null) return null;
        var result = new HashSet<(int, int)>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (ArrayElementIndex index in native)
        {
            cancel?.Invoke();
            // Each index is charged to the inventory budget before it is checked for duplicates.
            budget.Add($"{index.Index1}:{index.Index2}");
            Need(result.Add((index.Index1, index.Index2)), "MODEL_STATE_UNAVAILABLE", "Native array suppression indices are duplicated.");
        }
        return result;
    }

    internal static bool VerifySuppression(ArrayFeature pattern, HashSet<(int X, int Y)>? before, int originalX, int originalY, int countX, int countY, Action cancel)
    {
        HashSet<(int, int)>? current = Suppression(pattern, cancel);
        if (before is null || current is null) return false;
        // Example: original 4×3 resized to 2×5 keeps X<2 and Y<3. Index (1,2) is compared, while
        // (3,0) and (0,4) are ignored.
        bool Retained((int X, int Y) index) => index.X >= 0 && index.Y >= 0 && index.X < Math.Min(originalX, countX) && index.Y < Math.Min(originalY, countY);
        Need(before.Where(Retained).ToHashSet().SetEquals(current.Where(Retained)), "MODEL_UPDATE_FAILED", "Editing the array changed suppression of a retained pattern position.");
        return true;
    }
}
