/*
 * Reports whether the xdata property differs between two JSON snapshots. Both versions are
 * embedded only when their combined serialized size fits a 16 KiB budget.
 */
namespace NanoCADBridge;

using System.Text.Json;
using NanoCAD.Contracts;

internal static class CadDimensionMetadataDiagnostics358
{
    internal static object XData(JsonElement before, JsonElement after, Action cancel)
    {
        cancel();
        var o = before.GetProperty("xdata");
        var n = after.GetProperty("xdata");
        // The raw texts are compared, so any difference in serialized form counts as a change.
        if (o.GetRawText() == n.GetRawText()) return new { xdata_changed=false, reason="captured_typed_XData_only" };
        var originalBytes = JsonSerializer.SerializeToUtf8Bytes(o, Wire.Json).Length; cancel();
        var canonicalBytes = JsonSerializer.SerializeToUtf8Bytes(n, Wire.Json).Length; cancel();
        // The sum is taken as a long to rule out overflow. For example, 10000 + 7000 bytes exceeds
        // 16384, so both bodies are omitted.
        if ((long)originalBytes + canonicalBytes > 16 * 1024)
            return new { xdata_changed=true, complete_exact=false, original_canonical_bytes=originalBytes, changed_canonical_bytes=canonicalBytes, reason="captured_typed_XData_only", omitted_reason="Complete changed XData exceeds its actual16KiB diagnostic budget; component fingerprints remain available." };
        // The elements are cloned so the result stays valid on its own, separate from the
        // documents that produced them.
        return new { xdata_changed=true, complete_exact=true, original_canonical_bytes=originalBytes, changed_canonical_bytes=canonicalBytes,
            original=o.Clone(), changed=n.Clone(),
            reason="captured_typed_XData_only; no_normalization_or_rollback_claim" };
    }
}
