namespace NanoCADBridge;

using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

internal static partial class CadTableFieldStorageRetention383
{
    /// <summary>
    /// A null, invalid or erased id, including erasure through an owner, does not count as live.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    private static string? Reference(ObjectId id) => id.IsNull ? null : Id(id);
    private static void Need(bool value, string message, object? details = null)
    {
        if (!value) throw new DomainException("UNSUPPORTED_TABLE_FIELD_DELETION", message, false, details);
    }

    /// <summary>
    /// Re-captures the nonretirable storage listed in before and throws
    /// UNSUPPORTED_TABLE_FIELD_DELETION on any change.
    /// </summary>
    internal static void Verify(Table table, IReadOnlyDictionary<ObjectId, JsonElement> before, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        var after = Capture(table, before.Keys, tr, cancel);
        // The count check catches extra captured records that the per-key loop below would miss.
        Need(after.Count == before.Count, "Native content removal changed the nonretirable storage/dependency inventory.", new { before = before.Count, after = after.Count });
        foreach (var (id, record) in before)
        {
            cancel();
            // A missing key or any difference in serialized text fails. The details report the
            // handle and runtime type.
            Need(after.TryGetValue(id, out var observed) && JsonSerializer.Serialize(record, Wire.Json) == JsonSerializer.Serialize(observed, Wire.Json),
                 "Native content removal changed nonretirable Field definition/children, owned data or persistent references.",
                 new { handle = Id(id), type = record.GetProperty("common").GetProperty("runtime_type").GetString() });
        }
    }
}
