/*
 * After a successful write, re-reads the document at the committed revision and returns what the
 * write left behind. ReadAsync first checks the receipt. For block changes it inspects each
 * touched block hierarchy. Otherwise it collects the surviving object references, inspects them
 * through the supplied read delegate, and adds model history for a parameter change. Every
 * follow-up read is pinned to the receipt's bridge instance, document and revision, and a mismatch
 * yields "unavailable". Handle is the shared filter that turns JSON references into normalized
 * handle strings.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class WriteResultState
{
    /// <summary>
    /// Returns null when there is nothing to observe: a failed result, no context or data, or a
    /// status other than committed or completed. Otherwise the state is "unavailable", "partial",
    /// "observed" or "in_result".
    /// </summary>
    internal static async Task<WriteStateObservation> ReadAsync(string operation, Result result, Func<string, object, CancellationToken, Task<Result>> read, CancellationToken cancellation)
    {
        if (!result.success || result.context is not {} context || result.data is null) return null;
        // A pending-completion warning short-circuits to "unavailable" before any read is issued.
        if (result.warnings.Any(warning => warning.StartsWith("COMMAND_COMPLETION_PENDING:", StringComparison.Ordinal))) return new("unavailable", context, null, "COMMAND_COMPLETION_PENDING");
        var data = Element(result.data);
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String || status.GetString() is not ("committed" or "completed")) return null;
        if (operation == "modify_structure" && data.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
        {
            var roots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var change in changes.EnumerateArray())
                if (change.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() is "block_definition" or "block_insert" or "block_reference" && change.TryGetProperty("ref", out var root) && Handle(root, context, out var handle)) roots.Add(handle);
            if (roots.Count > 0)
            {
                var trees = new List<object>();
                var complete = true;
                foreach (var root in roots)
                {
                    var inspected = await read("inspect_block", new { bridge_instance_id = context.bridge_instance_id, document_id = context.document_id, expected_revision = context.revision, handle = root }, cancellation).ConfigureAwait(false);
                    // The first failed or mismatched inspection aborts the whole observation and
                    // drops trees already gathered. It reports the read's error code, or
                    // WRITE_CONTEXT_CHANGED when only the context differs.
                    if (!inspected.success || inspected.data is null || !SameContext(inspected.context, context)) return new("unavailable", context, null, inspected.error?.code ?? "WRITE_CONTEXT_CHANGED");
                    var tree = Element(inspected.data);
                    // The reply must echo the requested root, compared in normalized form, and
                    // carry a boolean complete flag.
                    if (!tree.TryGetProperty("root", out var observedRoot) || !Handle(observedRoot, context, out var observedHandle) || observedHandle != root || !tree.TryGetProperty("complete", out var treeComplete) || treeComplete.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return new("unavailable", context, null, "INVALID_OBSERVATION");
                    // Each flag is combined with AND, so one incomplete tree makes the whole
                    // result "partial".
                    complete &= treeComplete.GetBoolean();
                    trees.Add(new { root = observedRoot, tree });
                }
                return new(complete ? "observed" : "partial", context, new { blocks = trees }, complete ? null : "Some returned block hierarchies are partial; each inspection reports its own token and coverage.");
            }
        }
        // These operations need no object read here; modify_structure reaches this line when its
        // changes name no block.
        if (operation is "manage_document" or "modify_structure" or "set_view") return new("in_result", context, null, "The operation's verified document, structure or view data is in data.");
        var references = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in new[] { "created", "modified", "rebuilt_bodies" })
            if (data.TryGetProperty(property, out var values) && values.ValueKind == JsonValueKind.Array) foreach (var item in values.EnumerateArray()) Add(item, references, context);
        if (data.TryGetProperty("body_ref", out var body)) Add(body, references, context);
        if (data.TryGetProperty("erased", out var erased) && erased.ValueKind == JsonValueKind.Array)
        {
            var removed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in erased.EnumerateArray()) Add(item, removed, context);
            // Erased handles are subtracted. For example, created {A, B} with erased {B} leaves
            // only A to inspect.
            references.ExceptWith(removed);
        }
        if (references.Count == 0) return new("in_result", context, null, "The receipt has no surviving object references to inspect.");

        var objectRead = await read("inspect_objects",
            new
            {
                bridge_instance_id = context.bridge_instance_id,
                document_id = context.document_id,
                expected_revision = context.revision,
                handles = references.ToArray(),
                sections = new[] { "geometry", "editing" }
            }, cancellation).ConfigureAwait(false);
        if (!objectRead.success || objectRead.data is null || !SameContext(objectRead.context, context))
            return new("unavailable", context, null, objectRead.error?.code ?? "WRITE_CONTEXT_CHANGED");

        JsonElement items = Element(objectRead.data);
        if (!items.TryGetProperty("items", out var inspectedItems) || inspectedItems.ValueKind != JsonValueKind.Array)
            return new("unavailable", context, null, "INVALID_OBSERVATION");

        var observed = new List<object>();
        foreach (var item in inspectedItems.EnumerateArray())
            if (item.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True && item.TryGetProperty("entity", out var entity) && entity.ValueKind == JsonValueKind.Object && entity.TryGetProperty("ref", out var reference) && Handle(reference, context, out var handle) && references.Remove(handle) && entity.TryGetProperty("geometry", out var geometry))
                observed.Add(new { @ref = reference, type = entity.GetProperty("type"), geometry });

        object history = null;
        // Any handle still in references was never matched by a successful item.
        var historyWarning = references.Count == 0 ? null : "Some returned objects could not be inspected at the committed revision.";
        // body is the default element when body_ref was absent, so its kind check guards that
        // case.
        if (operation == "set_model_parameter" && body.ValueKind == JsonValueKind.Object && Handle(body, context, out var solidHandle))
        {
            var historyRead = await read("inspect_model_history", new { bridge_instance_id = context.bridge_instance_id, document_id = context.document_id, expected_revision = context.revision, handles = new[] { solidHandle } }, cancellation).ConfigureAwait(false);
            if (historyRead.success && historyRead.data is not null && SameContext(historyRead.context, context))
            {
                var payload = Element(historyRead.data);
                // History counts only when exactly one item comes back and its ref matches the
                // requested solid.
                if (payload.TryGetProperty("items", out var items1) && items1.ValueKind == JsonValueKind.Array && items1.GetArrayLength() == 1 && items1[0].TryGetProperty("ref", out var historyReference) && Handle(historyReference, context, out var historyHandle) && historyHandle == solidHandle && items1[0].TryGetProperty("last_item_id", out var itemId))
                    history = new { body = historyReference, last_item_id = itemId };
            }
            // ??= keeps the earlier inspection warning if one was already set.
            if (history is null) historyWarning ??= "Current model history was unavailable.";
        }

        // With no observed objects the state is "unavailable" even if history was read. Data is
        // null only when both objects and history are empty. Example: three references, two
        // observed and history found gives "partial".
        return new(observed.Count == 0 ? "unavailable" : historyWarning is null ? "observed" : "partial", context, observed.Count == 0 && history is null ? null : new { objects = observed, model_history = history }, historyWarning);
    }
    /// <summary>
    /// A JsonElement passes through unchanged; any other payload is converted by Wire.Element.
    /// </summary>
    private static JsonElement Element(object data) => data is JsonElement element ? element : Wire.Element(data);
    private static bool ReadString(JsonElement obj, string name, out string value) { value = ""; return obj.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && (value = property.GetString()) is not null; }
    private static bool SameContext(ReadContext actual, ReadContext expected) => actual is not null && actual.bridge_instance_id == expected.bridge_instance_id && actual.document_id == expected.document_id && actual.revision == expected.revision;
    private static void Add(JsonElement reference, HashSet<string> destination, ReadContext context) { if (Handle(reference, context, out var handle)) destination.Add(handle); }
    private static bool Handle(JsonElement reference, ReadContext context, out string handle)
    {
        // A reference must be an object whose bridge_instance_id and document_id match the context
        // and whose handle is a string.
        handle = ""; if (reference.ValueKind != JsonValueKind.Object || !ReadString(reference, "bridge_instance_id", out var instance) || instance != context.bridge_instance_id || !ReadString(reference, "document_id", out var document) || document != context.document_id || !ReadString(reference, "handle", out var raw)) return false;
        // A DomainException during normalization returns false, so a malformed handle is skipped
        // instead of failing the observation.
        try { handle = Validation.NormalizeHandle(raw); return true; } catch (DomainException) { return false; }
    }
}
