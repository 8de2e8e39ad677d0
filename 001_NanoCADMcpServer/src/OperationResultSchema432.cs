/*
 * Builds the MCP tool definition for reading a recorded write outcome, along with its JSON Schemas
 * and two shared fragments, the receipt and the compact write data. Small helper builders compose
 * each schema. Object makes every listed field required and forbids extra properties, so fields
 * attached afterwards through the "properties" node stay optional. Each helper call returns new
 * nodes. This matters because a System.Text.Json node can belong to only one parent, and reusing
 * an instance, such as one Context() result in both the envelope and the receipt, would throw.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace NanoCAD.McpServer;

internal static class OperationResultSchema432
{
    /// <summary>
    /// The input schema is serialized to a JsonElement here, while Output() returns one already
    /// serialized. The annotations mark the tool as read-only, non-destructive and idempotent,
    /// matching the description's promise that nothing is submitted or saved.
    /// </summary>
    internal static Tool Tool() => new()
    {
        Name = "nanocad.get_operation_result",
        Description = "Read the historical outcome of an existing write by bridge lifetime and operation ID without submitting native work. Pending reads may wait briefly. References and warnings are byte-bounded pages of recorded output, not fresh CAD observations or an inferred changed-object set. Nothing is saved or activated and reader cancellation never cancels the write. A missing ledger entry means unknown, not permission to repeat. Exact payload replay remains supported by the original write tool.",
        InputSchema = JsonSerializer.SerializeToElement(Input()),
        OutputSchema = Output(),
        Annotations = new ToolAnnotations
        {
            ReadOnlyHint = true,
            DestructiveHint = false,
            IdempotentHint = true,
            OpenWorldHint = false
        }
    };

    private static JsonObject Input()
    {
        // Only the two identifiers pass through Object, so they are the only required inputs. The
        // later properties are inserted straight into "properties" and never added to "required",
        // which makes them optional with schema defaults.
        var schema = Object(("bridge_instance_id", Uuid("Original live bridge_instance_id. Ledger entries do not survive a bridge restart.")),
            ("operation_id", Uuid("Original write operation_id; no payload, document activation or current revision is required.")));
        var properties = schema["properties"]!.AsObject();
        // The wait is capped at 0 to 6000 ms. Omitting it means 2000 ms, and 0 asks for no wait.
        properties["wait_ms"] = new JsonObject {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["maximum"] = 6000,
            ["default"] = 2000,
            ["description"] = "Reader-local wait for the existing job, in milliseconds. Does not extend or cancel native execution."
        };
        // The enum keeps mode to three values. A cursor only makes sense with the two paging
        // modes.
        properties["mode"] = new JsonObject {
            ["type"] = "string",
            ["enum"] = new JsonArray("result", "references", "warnings"),
            ["default"] = "result",
            ["description"] = "result includes the historical response when it fits and initial pages. references/warnings page recorded observations without repeating the full response." };
        // The cursor is opaque and limited to 1 to 2048 characters, so an empty string is rejected
        // by the schema rather than treated as "no cursor".
        properties["cursor"] = new JsonObject {
            ["type"] = "string",
            ["minLength"] = 1,
            ["maxLength"] = 2048,
            ["description"] = "Exact next_cursor for mode=references or warnings, bound to this bridge, operation and result fingerprint. Do not use with mode=result. If the recorded result changes, start the page again." };
        // The upper bound is int.MaxValue, so any accepted value still fits a C# int.
        properties["page_size"] = new JsonObject {
            ["type"] = "integer",
            ["minimum"] = 1,
            ["maximum"] = int.MaxValue,
            ["default"] = 100,
            ["description"] = "Desired page length, shortened by actual response bytes. No ceiling on total recorded references or warnings." };
        return schema;
    }

    internal static JsonElement Output()
    {
        // A reference is itself a closed object that nests inside each page item under "ref".
        var reference = Object(("bridge_instance_id", Text()), ("document_id", Text()), ("handle", Text()));
        var referenceItem = Object(("ref", reference), ("role", Text()), ("provenance", Text()));
        var warning = Object(("warning_index", Integer()), ("text", Text()), ("text_offset", Integer()), ("total_characters", Integer()), ("complete", Bool()));
        // Fragments of one warning share warning_index and are ordered by their UTF-16
        // text_offset. For example, a warning returned at offsets 0 and 500 is rebuilt by
        // concatenating the two texts in offset order.
        warning["description"] = "Lossless warning text fragment. Reassemble by zero-based warning_index and UTF-16 text_offset; complete means this warning is fully returned through this offset.";
        // Every data field is required, and optional facts are wrapped in Nullable. An entry that
        // was not found therefore still carries each key, with null values, rather than omitting
        // them.
        var data = Object(("bridge_instance_id", Text()), ("operation_id", Text()), ("found", Bool()), ("operation", Nullable(Text())),
            ("original_request_id", Nullable(Text())), ("phase", Nullable(Text())), ("job_finished", Bool()), ("commit_recorded", Bool()),
            ("outcome", Text()), ("recorded_result", Nullable(new JsonObject { ["type"]="object", ["description"]="Original historical Result; its context and identities do not establish the current drawing state." })),
            ("recorded_result_included", Bool()), ("result_fingerprint", Nullable(Text())),
            ("references_page", Nullable(Page(referenceItem))), ("warnings_page", Nullable(Page(warning))), ("detail", Text()));
        // The envelope requires error, context and data, but each may be null, so success and
        // failure share one shape.
        var envelope = Object(("contract_version", Text()), ("request_id", Text()), ("success", Bool()),
            ("context", Nullable(Context())), ("data", Nullable(data)),
            ("error", Nullable(Object(("code", Text()), ("message", Text()), ("retryable", Bool()), ("details", Nullable(new JsonObject { ["type"]="object" }))))),
            ("warnings", Array(Text())));
        // The receipt is attached after Object has built the required list, so it is an allowed
        // but optional envelope property.
        envelope["properties"]!.AsObject()["receipt"] = Receipt();
        return JsonSerializer.SerializeToElement(envelope);
    }

    /// <summary>
    /// Every receipt field is required, and lookup is nullable so a receipt can lack the follow-up
    /// call parameters.
    /// </summary>
    internal static JsonObject Receipt() => Object(("operation", Text()), ("operation_id", Nullable(Text())), ("status", Text()),
        ("outcome", Text()), ("details_omitted", Bool()), ("historical_context", Nullable(Context())), ("original_error_code", Nullable(Text())),
        ("original_warning_count", Integer()), ("returned_warning_count", Integer()), ("warnings_complete", Bool()),
        ("lookup", Nullable(Object(("tool", Text()), ("bridge_instance_id", Text()), ("operation_id", Text()),
            ("result_mode", Text()), ("references_mode", Text()), ("warnings_mode", Text())))),
        ("detail", Text()), ("next_action", Text()));

    internal static JsonObject CompactWriteData()
    {
        // details_omitted is a const true, so a compact result is valid only when it declares
        // itself abbreviated.
        var data = Object(("operation_id", Text()), ("status", Text()), ("details_omitted", new JsonObject { ["const"] = true }));
        var properties = data["properties"]!.AsObject();
        // These fields are optional extras and are not listed in "required".
        properties["outcome"] = Text(); properties["replayed"] = Bool();
        properties["undo_history"] = Text(); properties["action"] = Text();
        properties["written_path"] = Nullable(Text()); properties["written_bytes"] = Nullable(Integer());
        return data;
    }

    /// <summary>
    /// Paging metadata is shared by the references and warnings pages, and next_cursor is null when
    /// no further page exists.
    /// </summary>
    private static JsonObject Page(JsonObject item) => Object(("items", Array(item)), ("total_count", Integer()),
        ("returned_count", Integer()), ("complete", Bool()), ("next_cursor", Nullable(Text())));

    private static JsonObject Context()
    {
        var context = Object(("bridge_instance_id", Text()), ("document_id", Text()), ("revision", Text()), ("captured_at_utc", Text()));
        // write_revision is optional. When present, it must be two hyphenated UUIDs and a 1 to 20
        // digit number, joined by slashes.
        context["properties"]!.AsObject()["write_revision"] = new JsonObject {
            ["type"] = "string",
            ["pattern"] = "^[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}/[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}/[0-9]{1,20}$"
        };
        return context;
    }

    /// <summary>
    /// The fixed length of 36 pins the hyphenated 8-4-4-4-12 form alongside the format hint.
    /// </summary>
    private static JsonObject Uuid(string description) => new() { ["type"] = "string", ["format"] = "uuid", ["minLength"] = 36, ["maxLength"] = 36, ["description"] = description };
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Integer() => new() { ["type"] = "integer" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Array(JsonObject item) => new() { ["type"] = "array", ["items"] = item };
    /// <summary>
    /// Nullability is expressed with anyOf against a null type, so it works for object schemas as
    /// well as scalars.
    /// </summary>
    private static JsonObject Nullable(JsonObject schema) =>
        new() { ["anyOf"] = new JsonArray(schema, new JsonObject { ["type"] = "null" }) };

    /// <summary>
    /// Field order is kept in both "properties" and "required". additionalProperties false rejects
    /// any key not listed here or added later.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject(); var required = new JsonArray();
        foreach (var (name, schema) in fields) { properties[name] = schema; required.Add(name); }
        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }
}
