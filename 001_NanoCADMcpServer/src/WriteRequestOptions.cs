/*
 * Turns the raw arguments of a write tool call into a normalized JSON object, two flags and a
 * chosen bridge, and rewrites that tool's published JSON schema so clients see the same rules.
 * BindAsync removes validate_only and return_state and fills in default units. It resolves bridge
 * and document ids, possibly from a qualified expected_revision made of bridge id, document id and
 * number. It calls the choose and list delegates to pick or verify the bridge and its current
 * drawing. Publish mirrors this in the schema: it adds the flags, makes inferable fields optional
 * and appends allOf constraints.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

/// <summary>
/// SelectedBridge stays null when the caller supplied bridge_instance_id and no qualified revision
/// forced a lookup, despite the non-nullable type.
/// </summary>
internal sealed record WriteRequestOptions(
    JsonElement Arguments,
    bool ValidateOnly,
    bool ReturnState,
    Descriptor SelectedBridge)
{
    private const string UuidPattern = "[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}";
    private const string NumericRevision = @"[0-9]{1,20}";
    /// <summary>
    /// Two UUIDs and up to 20 digits joined by slashes, for example "&lt;uuid&gt;/&lt;uuid&gt;/42".
    /// </summary>
    internal const string QualifiedRevisionPattern = "^" + UuidPattern + "/" + UuidPattern + "/" + NumericRevision + "$";
    /// <summary>
    /// Accepts either bare digits or the qualified form; used only in the published schema.
    /// </summary>
    private const string OptionallyQualifiedRevisionPattern = "^(?:(?:" + UuidPattern + "/" + UuidPattern + "/)?" + NumericRevision + ")$";
    private const string PlainRevisionPattern = "^" + NumericRevision + "$";

    /// <summary>
    /// These operations get "Millimeters" when the caller omits units, both when binding and in the
    /// published schema default.
    /// </summary>
    private static bool UnitsDefault(string operation) => operation is "create_entities" or "modify_entities" or "modify_structure" or "set_model_parameter";

    /// <summary>
    /// Every operation except manage_document has a revision tied to a bridge and document, so it
    /// must end up with a document_id.
    /// </summary>
    private static bool ScopedRevision(string operation) => operation != "manage_document";

    internal static async Task<WriteRequestOptions> BindAsync(string operation, JsonElement input, Func<string?, Descriptor> choose,
        Func<Descriptor, CancellationToken, Task<DocumentList>> list, CancellationToken cancellation)
    {
        // The error path "$" refers to the whole argument object.
        if (input.ValueKind != JsonValueKind.Object) throw InputError.Create("$", "Expected an object.");
        var obj = new JsonObject(); var names = new HashSet<string>(StringComparer.Ordinal);
        bool dry = false, state = false;
        foreach (var member in input.EnumerateObject())
        {
            // Runs before the flag checks, so a repeated validate_only or return_state is rejected
            // too.
            if (!names.Add(member.Name)) throw InputError.Create("$." + member.Name, "Duplicate field.");
            if (member.Name == "validate_only") { dry = ReadFlag(member); continue; }
            if (member.Name == "return_state") { state = ReadFlag(member); continue; }
            // Reparsing the raw text gives obj nodes that do not depend on the input's
            // JsonDocument.
            obj.Add(member.Name, JsonNode.Parse(member.Value.GetRawText()));
        }
        // A dry run never commits, so there is no post-commit state to read.
        if (dry && state) throw InputError.Create("$.return_state", "Result state requires a write, so it cannot be combined with validate_only.");
        if (UnitsDefault(operation) && !obj.ContainsKey("units")) obj["units"] = "Millimeters";
        var bridge = Identifier("bridge_instance_id", obj);
        var document = Identifier("document_id", obj);
        // Records whether the caller omitted the bridge, because bridge may be filled later from
        // the revision while obj still lacks the field.
        Descriptor? selected = null; bool choosePassedBridge = bridge is null;

        // Only a string that ScopedWriteRevision.TryParse accepts takes this path; a plain numeric
        // revision passes through unchanged.
        if (ScopedRevision(operation) && obj["expected_revision"] is JsonValue qualifiedCandidate && qualifiedCandidate.TryGetValue<string>(out var qualified) && ScopedWriteRevision.TryParse(qualified, out var scoped))
        {
            // Explicit ids must agree with the ones embedded in the revision.
            if ((bridge is not null && bridge != scoped.bridge_instance_id) || (document is not null && document != scoped.document_id))
                throw InputError.Create("$.expected_revision", "The qualified revision must match the supplied bridge and document.");
            // With no bridge given, the default bridge from choose(null) must be the one that
            // issued the revision.
            bridge ??= (selected = choose(null)).bridge_instance_id == scoped.bridge_instance_id ? selected.bridge_instance_id : throw new DomainException("STALE_DOCUMENT", "The qualified revision belongs to another bridge lifetime.", true);
            if (document is null)
            {
                // The document is inferred only when the bridge reports exactly one open drawing
                // and has an active document.
                selected ??= choose(bridge); var current = await list(selected, cancellation).ConfigureAwait(false);
                if (current.bridge_instance_id != bridge || current.documents.Length != 1 || current.active_document_id is null)
                    throw new DomainException("AMBIGUOUS_DOCUMENT", "Specify document_id when the bridge does not have exactly one open active drawing.");
                var only = current.documents[0];
                // The sole drawing must match the embedded id, be active and still be at the
                // embedded revision.
                if (only.document_id != scoped.document_id || !only.is_active || only.revision != scoped.revision)
                    throw new DomainException("STALE_DOCUMENT", "The qualified revision is no longer current for the only active drawing.", true);
                document = only.document_id;
            }
            // Downstream receives only the bare revision in place of the qualified string.
            obj["expected_revision"] = scoped.revision;
        }
        if (ScopedRevision(operation) && document is null)
            throw InputError.Create("$.document_id", "Specify document_id or use the qualified context.write_revision from a read.");
        if (choosePassedBridge)
        {
            // Reuses a bridge already chosen on the qualified path instead of calling choose
            // again.
            selected ??= choose(null);
            obj["bridge_instance_id"] = selected.bridge_instance_id;
        }
        if (document is not null && !obj.ContainsKey("document_id")) obj["document_id"] = document;
        return new WriteRequestOptions(Wire.Element(obj), dry, state, selected!);
    }

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" is rejected, and the error lists the
    /// allowed values.
    /// </summary>
    private static bool ReadFlag(JsonProperty member) => member.Value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw InputError.Create("$." + member.Name, "Expected a boolean.", new[] { true, false }) };

    private static string? Identifier(string name, JsonObject arguments)
    {
        if (!arguments.ContainsKey(name)) return null;
        // The value must be a JSON string in the hyphenated 36-character form, which is returned
        // in lowercase D format.
        if (arguments[name] is not JsonValue value || !value.TryGetValue<string>(out var text) || !Guid.TryParseExact(text, "D", out var guid))
            throw InputError.Create("$." + name, "Expected a UUID.");
        return guid.ToString("D");
    }

    internal static JsonElement Publish(string name, JsonElement schema)
    {
        // Drops the 8-character prefix, so "nanocad.create_entities" becomes "create_entities".
        var operation = name.StartsWith("nanocad.", StringComparison.Ordinal) ? name[8..] : name;
        // Mutates the node in place and recurses into oneOf, anyOf and allOf branches, so each
        // alternative gets the same changes.
        void Apply(JsonObject node)
        {
            if (node["properties"] is JsonObject properties)
            {
                properties["validate_only"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "Preflight only." };
                properties["return_state"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "Read after commit." };
                // Fields in this set are removed from required because BindAsync can supply them.
                var hidden = new HashSet<string>(StringComparer.Ordinal) { "bridge_instance_id" };
                if (UnitsDefault(operation) && properties["units"] is JsonObject units) { units["default"] = "Millimeters"; hidden.Add("units"); }
                if (ScopedRevision(operation) && properties["expected_revision"] is JsonObject qualified)
                {
                    // A qualified revision is longer than a plain one; the pattern bounds it instead.
                    qualified.Remove("maxLength");
                    // document_id becomes optional here because a qualified revision implies it;
                    // the if/then constraint added below requires it again for plain revisions.
                    qualified["pattern"] = OptionallyQualifiedRevisionPattern; qualified["description"] = "Sole open drawing: context.write_revision implies document_id."; hidden.Add("document_id");
                }
                if (properties["bridge_instance_id"] is JsonObject bridge) bridge["description"] = "Optional with one local bridge.";
                // The loop runs backwards so RemoveAt does not shift entries not yet visited.
                if (node["required"] is JsonArray required)
                    for (var index = required.Count - 1; index >= 0; index--)
                        if (required[index] is JsonValue hiddenName && hiddenName.TryGetValue<string>(out var field) && hidden.Contains(field)) required.RemoveAt(index);
            }
            foreach (var combinator in new[] { "oneOf", "anyOf", "allOf" })
                if (node[combinator] is JsonArray choices) foreach (var choice in choices.OfType<JsonObject>()) Apply(choice);
        }
        // Non-write tools keep their schema unchanged.
        if (!Wire.WriteOperations.Contains(operation)) return schema;
        var published = JsonNode.Parse(schema.GetRawText())!.AsObject(); Apply(published);
        // Apply has already run by now, so these new constraints are not processed by it; a new
        // array is attached only when allOf was absent.
        var constraints = published["allOf"] as JsonArray ?? new JsonArray();
        // Fails only when both flags are present and true, matching the check in BindAsync.
        constraints.Add(new JsonObject { ["not"] = new JsonObject { ["required"] = new JsonArray("validate_only", "return_state"), ["properties"] = new JsonObject { ["validate_only"] = new JsonObject { ["const"] = true }, ["return_state"] = new JsonObject { ["const"] = true } } } });
        // The if branch also passes when expected_revision is absent, so document_id is required
        // then as well, matching BindAsync.
        if (ScopedRevision(operation)) constraints.Add(new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject { ["expected_revision"] = new JsonObject { ["pattern"] = PlainRevisionPattern } } }, ["then"] = new JsonObject { ["required"] = new JsonArray("document_id") } });
        if (published["allOf"] is null) published["allOf"] = constraints;
        return Wire.Element(published);
    }
}
