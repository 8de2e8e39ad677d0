/*
 * Checks, from identifier arrays alone, that the anchor of a pattern was swapped out of its
 * bindings and that ordering around the pattern stays consistent.
 */
namespace NanoCADBridge;

/// <summary>Native axis-order proof for 4.3.9 patterns.</summary>
internal static class ModelPatternAxisOrder439
{
    internal static bool ProvesRelease(string patternId, string? beforeAnchor, string? afterAnchor,
        string[] beforeBindings, string[] afterBindings, string[] orderedBefore, string[] orderedAfter)
    {
        var compare = StringComparer.OrdinalIgnoreCase;
        // Rejects a missing anchor, an unchanged anchor, binding lists of different lengths, or
        // empty ones.
        if (beforeAnchor is null || compare.Equals(beforeAnchor, afterAnchor) || beforeBindings.Length != afterBindings.Length || beforeBindings.Length == 0) { return false; }
        // Bindings are diffed by position: [A,B] before and [A,C] after give changedOld {B} and
        // changedNew {C}.
        var changedOld = beforeBindings.Where((id, index) => !compare.Equals(id, afterBindings[index])).ToHashSet(compare);
        var changedNew = afterBindings.Where((id, index) => !compare.Equals(id, beforeBindings[index])).ToHashSet(compare);
        if (!changedOld.Contains(beforeAnchor) || (afterAnchor is not null && !changedNew.Contains(afterAnchor))) { return false; }
        if (afterBindings.Contains(beforeAnchor, compare)) { return false; }
        var before = orderedBefore.ToHashSet(compare);
        var current = orderedAfter.ToHashSet(compare);
        // A set smaller than its array means a duplicate id, which rejects the proof.
        if (before.Count != orderedBefore.Length || current.Count != orderedAfter.Length || !before.Contains(beforeAnchor) ||
            !before.Contains(patternId) || !current.Contains(patternId))
        { return false; }
        int Old(string id) => Array.FindIndex(orderedBefore, value => compare.Equals(value, id));
        int New(string id) => Array.FindIndex(orderedAfter, value => compare.Equals(value, id));
        // The old anchor has to come before the pattern, and any new anchor has to be present
        // afterwards.
        if (Old(beforeAnchor) >= Old(patternId) || (afterAnchor is not null && !current.Contains(afterAnchor))) { return false; }
        if (changedNew.Any(id => current.Contains(id) && New(id) >= New(patternId))) { return false; }
        // Ids may appear or vanish only as changed bindings.
        if (before.Except(current, compare).Any(id => !changedOld.Contains(id)) || current.Except(before, compare).Any(id => !changedNew.Contains(id))) { return false; }
        // Items present in both orders must keep the same relative order.
        return orderedBefore.Where(current.Contains).SequenceEqual(orderedAfter.Where(before.Contains), compare);
    }
}
