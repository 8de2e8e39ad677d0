/*
 * Builds JSON Schema fragments as System.Text.Json nodes for dimension and Paper-view responses,
 * and prunes a definitions object down to what an envelope actually references.
 * KeepReferencedDefinitions scans the envelope first and then each newly reached definition in
 * queue order, so definitions reached only through other definitions are kept too. Dimension and
 * the Paper-view builders assemble object schemas from small factory helpers, with nested parts
 * supplied by other schema classes. A reference schema reused in several places is deep-cloned
 * each time, because a JsonNode can have only one parent.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

/// <summary>
/// Builds envelope schemas to match fixed protocol response classes.
/// </summary>
internal static partial class OutputSchemas
{
    /// <summary>
    /// Keeps every definition reachable from the envelope, directly or through other definitions,
    /// and removes the rest in place. It throws instead of pruning when a reference cannot be
    /// resolved by a plain name lookup in definitions.
    /// </summary>
    private static void KeepReferencedDefinitions(JsonObject envelope, JsonObject definitions)
    {
        // used holds every definition name reached so far, and pending holds the reached names
        // whose bodies are not yet scanned. A name is enqueued only when it is first added, so a
        // cycle such as A → B → A stops after each body is scanned once.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<string>();
        Collect(envelope);
        while (pending.Count > 0)
        {
            // A name only enters pending after the ContainsKey check in Collect, so this lookup
            // always finds a definition.
            Collect(definitions[pending.Dequeue()]);
        }
        // The key list is copied with ToArray before the loop because removing entries while
        // enumerating the JsonObject itself would break the enumeration.
        foreach (string name in definitions.Select(pair => pair.Key).ToArray())
        {
            if (!used.Contains(name))
            {
                definitions.Remove(name);
            }
        }

        void Collect(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                foreach (var property in obj)
                {
                    string key = property.Key;
                    // These keywords change the scope in which references resolve, so a lookup
                    // keyed only by the text after the prefix could select the wrong definition.
                    if (key is "$id" or "$dynamicRef" or "$recursiveRef")
                    {
                        throw new InvalidOperationException(
                            "Schema compaction requires direct local references without identifier scopes.");
                    }
                    if (property.Key == "$ref")
                    {
                        string reference = property.Value!.GetValue<string>();
                        const string prefix = "#/$defs/";
                        if (!reference.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "Unsupported generated schema reference.");
                        }
                        string name = reference[prefix.Length..];
                        // Example: "#/$defs/Point" gives "Point". Names that are empty, contain
                        // '/' (a deeper pointer path), or contain '~' or '%' (JSON Pointer or URI
                        // escapes) are rejected, so the name always matches a definitions key
                        // literally.
                        if (name.Length == 0 || name.Contains('/') || name.Contains('~')
                            || name.Contains('%') || !definitions.ContainsKey(name))
                        {
                            throw new InvalidOperationException(
                                "Missing or unsupported generated schema definition.");
                        }
                        if (used.Add(name))
                        {
                            pending.Enqueue(name);
                        }
                    }
                    else
                    {
                        // Only values that are not $ref are scanned further. A $ref value is a
                        // string, so it holds no nested schema.
                        Collect(property.Value);
                    }
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode? item in array)
                {
                    Collect(item);
                }
            }
        }
    }

    /// <summary>
    /// Adds a property and marks it required. The target must already have a "properties" object
    /// and a "required" array; otherwise the null-forgiving access or AsArray fails.
    /// </summary>
    internal static void Required(JsonObject target, string name, JsonObject schema)
    {
        target["properties"]![name] = schema;
        target["required"]!.AsArray().Add(name);
    }

    internal static JsonObject Dimension(string kind, JsonObject definition)
    {
        // measurement_unit is fixed per kind. "LineAngularDimension2" and "Point3AngularDimension"
        // give "radians", and any other kind, for example "RotatedDimension", gives
        // "drawing_units".
        JsonObject schema = Object(
            ("dimension_kind", new JsonObject { ["type"] = "string", ["const"] = kind }),
            ("definition", definition),
            ("measurement", Nullable(Number())),
            ("measurement_unavailable_reason", Nullable(Text())),
            ("measurement_unit", new JsonObject
            {
                ["type"] = "string",
                ["const"] = kind is "LineAngularDimension2" or "Point3AngularDimension" ? "radians" : "drawing_units"
            }),
            ("normal", Point(3)),
            ("elevation", Number()),
            ("dimension_style", Ref("ref")),
            ("dimension_text", Text()),
            ("text_position", Point(3)),
            ("text_rotation", Number()));
        // The properties below are written straight into "properties" and are not appended to
        // "required", unlike the fields passed to Object above.
        schema["properties"]!["dimension_text_mode"] = Text();
        schema["properties"]!["native_details"] = Nullable(ExtendedAnnotationSchema356.ArcDetails());
        schema["properties"]!["native_binding"] = Object(
            ("opened_runtime_type", Text()),
            ("definition_runtime_type", Text()),
            ("borrowed_wrapper", Bool()),
            ("scope", Text()));
        schema["properties"]!["format"] = Nullable(DimensionFormatSchema.Read());
        schema["properties"]!["format_unavailable_reason"] = Nullable(Text());
        schema["properties"]!["display"] = Nullable(DimensionEditingSchema341.ReadDisplay());
        schema["properties"]!["display_unavailable_reason"] = Nullable(Text());
        schema["properties"]!["association"] = DimensionAssociationSchema385.Read();
        schema["properties"]!["view_association"] = Nullable(ProjectedDimensionViewAssociation());
        return schema;
    }
}

/// <summary>
/// Provides complete independent finite source identities for adopted Paper views.
/// </summary>
internal static class PaperDrawingViewsSchema
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Array(JsonObject item) => new()
    {
        ["type"] = "array",
        ["items"] = item
    };
    private static JsonObject Nullable(JsonObject item) => new()
    {
        ["anyOf"] = new JsonArray(item, new JsonObject { ["type"] = "null" })
    };
    private static JsonObject Object(
        params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach ((string name, JsonObject schema) in fields)
        {
            properties[name] = schema;
            required.Add(name);
        }
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    internal static JsonObject Creation(JsonObject reference) => Object(
        ("view_ref", (JsonObject)reference.DeepClone()),
        ("layout_ref", (JsonObject)reference.DeepClone()),
        ("native_document_id", Text()),
        ("view_token", Nullable(Text())),
        ("view_token_unavailable_reason", Nullable(Text())),
        ("source_refs", Array((JsonObject)reference.DeepClone())),
        ("top_source_ids", Array(Text())),
        ("parent_view_id", Nullable(Text())),
        ("root_view_id", Text()),
        ("child_view_ids", Array(Text())),
        ("projection_observation", Text()));

    internal static JsonObject Sources() => Object(
        ("top_source_ids", Array(Text())),
        ("complex_sources", Nullable(Array(Object(
            ("object_ids", Array(Text())),
            ("top_id", Text()),
            ("leaf_id", Text()),
            ("target_id", Text()),
            ("simple", Bool()),
            ("xref", Bool()),
            ("subentity", Bool()))))),
        ("complex_unavailable_reason", Nullable(Text())),
        ("sliced_source_ids", Nullable(Array(Text()))),
        ("native_owner_document_id", Text()));

    internal static JsonObject SelectedSources(JsonObject reference) => Object(
        ("view_ref", (JsonObject)reference.DeepClone()),
        ("identity", Sources()),
        ("section_source_selection", Nullable(
            SectionSourceSelectionSchema357.Read())));
}
