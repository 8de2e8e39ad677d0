/*
 * Rewrites JSON Schema documents before they are published as tool input schemas. Each public
 * method parses a fresh JsonNode tree from the element's raw text, edits or rebuilds that tree,
 * and serializes it back. Several of them return their input unchanged when the expected shape is
 * absent. Reference inlining, per-operation reshaping and Compact's extraction of repeated
 * subschemas into $defs are separate entry points. The reshaping strips descriptions, hoists
 * repeated entity properties, folds kind alternatives, flattens oneOf/anyOf, swaps variants for an
 * operation index and adds hints. The private traversal helpers and Compact agree on which
 * keywords hold subschemas through the three keyword sets at the end. PublishInput hoists
 * properties before sharing snap validation because the second step reads what the first produced.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NanoCAD.McpServer;

/// <summary>
/// Expands local references, then rewrites a portable schema DAG into the standard
/// definitions form.
/// </summary>
internal static class SchemaCompactor
{
    /// <summary>
    /// Serialized length, in characters of ToJsonString output, below which Compact does not count
    /// a subschema. Small repeated nodes such as {"type":"number"} therefore stay inline instead of
    /// becoming $ref stubs.
    /// </summary>
    private const int MinimumSharedNodeBytes = 150;

    /// <summary>
    /// Returns a copy of the schema in which each "$ref" of the form "#/..." is replaced by a
    /// recursively inlined copy of its target, with the referencing object's own sibling keywords
    /// laid over it. "$defs" and "definitions" are dropped from every object. A non-local
    /// reference, or one that leads back to itself through a chain, throws, so the output is
    /// finite.
    /// </summary>
    public static JsonElement InlineInput(JsonElement schema)
    {
        // The parsed root is captured by the local functions below and is the base of every
        // pointer lookup. Lookups only read it; the result is built from new or cloned nodes.
        JsonNode root = JsonNode.Parse(schema.GetRawText())!.AsObject();
        return JsonSerializer.SerializeToElement(InlineReferences(root, new(StringComparer.Ordinal)));

        // Arrays are rebuilt item by item, objects go through ResolveReference, and scalars are
        // cloned, because a node that already has a parent cannot be attached to a second tree.
        JsonNode? InlineReferences(JsonNode? node, HashSet<string> stack) =>
            node is JsonArray array
                ? new JsonArray([.. array.Select(item => InlineReferences(item, stack))])
                : node is not JsonObject obj
                    ? node?.DeepClone()
                    : ResolveReference(obj, stack);

        // The stack holds only the references being expanded on the current path. A reference is
        // added before descending and removed after, so a target used in many places is inlined
        // each time. A cycle such as #/$defs/a pointing to #/$defs/b and back to #/$defs/a finds
        // its reference already on the stack and throws.
        JsonNode? ResolveReference(JsonObject obj, HashSet<string> stack)
        {
            JsonObject result = [];
            if (obj["$ref"] is JsonValue value)
            {
                string reference = value.GetValue<string>();
                // Only same-document pointers are followed; a bare "#" or an external URL fails
                // the "#/" prefix check and throws.
                if (!reference.StartsWith("#/", StringComparison.Ordinal) || !stack.Add(reference))
                    throw new InvalidOperationException("Input schema requires finite local references.");
                JsonNode? target = root;
                // Tokens after "#/" are unescaped in JSON Pointer order, ~1 to "/" before ~0 to
                // "~", so "#/$defs/a~1b" looks up the key "a/b". A missing key leaves target null
                // and the next statement throws.
                foreach (string token in reference[2..].Split('/'))
                    target = target?[token.Replace("~1", "/").Replace("~0", "~")];
                // The inlined target becomes the base object, so when it and the referencing
                // object share a keyword, the loop below overwrites the target's value with the
                // sibling's.
                result = InlineReferences(target
                    ?? throw new InvalidOperationException("Missing input schema reference."), stack)!.AsObject();
                stack.Remove(reference);
            }
            foreach (KeyValuePair<string, JsonNode?> pair in obj)
            {
                // Definition containers are left out because every local reference into them has
                // been inlined by this point.
                if (pair.Key is not "$ref" and not "$defs" and not "definitions")
                    result[pair.Key] = InlineReferences(pair.Value, stack);
            }
            return result;
        }
    }

    /// <summary>
    /// Reshapes the item schema of the variant array for three operations and returns any other
    /// operation's schema unchanged. The items must hold a oneOf list and no description of their
    /// own, or the call throws. Descriptions are removed from every branch and replaced by one
    /// items-level pointer to get_guidance.
    /// </summary>
    public static JsonElement PublishInput(string operation, JsonElement input)
    {
        string? arrayName = operation == "create_entities" ? "entities"
            : operation is "modify_entities" or "modify_structure" ? "operations"
            : null;
        if (arrayName is null)
            return input;
        JsonObject root = JsonNode.Parse(input.GetRawText())!.AsObject();
        JsonObject items = root["properties"]?[arrayName]?["items"]?.AsObject()
            ?? throw new InvalidOperationException("Missing published variant array.");
        JsonArray branches = items["oneOf"]?.AsArray()
            ?? throw new InvalidOperationException("Missing published variant branches.");
        // The items-level description is written at the end, so an existing one would be replaced;
        // the call throws instead.
        if (items.ContainsKey("description"))
            throw new InvalidOperationException("Variant discovery would overwrite existing guidance.");
        foreach (JsonNode? node in branches)
        {
            JsonObject branch = node?.AsObject()
                ?? throw new InvalidOperationException("Invalid published branch.");
            RemoveDescriptions(branch);
        }
        // Hoisting must run first: ShareNativeSnapValidation reads the items-level properties it
        // creates and expects hoisted _snap fields to be reduced to type placeholders in each
        // branch.
        if (operation == "create_entities")
        {
            HoistRepeatedEntityProperties(items, branches);
            ShareNativeSnapValidation(items, branches);
        }
        // Entity-creation branches are told apart by their kind or type value, the two modify
        // operations by their operation value.
        string lookup = operation == "create_entities" ? "kind or type" : "operation";
        items["description"] = "Shared item properties and patterns retain all inline validation. "
            + $"Before writing, read get_guidance(topic=operation, operation={operation}, variant=exact {lookup} value) "
            + "for field meanings and operating limits.";
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Moves a property schema that is identical in at least two branches into items.properties and
    /// leaves in each branch a placeholder holding only its "type", or {}. Placeholders stay
    /// because each branch is closed, and without the name its additionalProperties false would
    /// reject the field. Items-level properties apply alongside whichever oneOf branch matches, so
    /// validation keeps the same rules. Does nothing unless there are two or more branches, items
    /// has no properties yet, and every branch is a closed object with a properties map.
    /// </summary>
    private static void HoistRepeatedEntityProperties(JsonObject items, JsonArray branches)
    {
        if (items.ContainsKey("properties") || branches.Count < 2
            || branches.Any(branch => branch is not JsonObject obj
                || !HasClosedProperties(obj) || obj["properties"] is not JsonObject))
            return;
        JsonObject shared = [];
        // Groups every branch property by name. OrderByDescending on the bool puts names ending in
        // _snap first and, being stable, keeps the other names in first-seen order, so hoisted
        // _snap fields lead items.properties.
        foreach (IGrouping<string, KeyValuePair<string, JsonNode?>> group in branches.OfType<JsonObject>()
            .SelectMany(branch => branch["properties"]!.AsObject())
            .GroupBy(pair => pair.Key, StringComparer.Ordinal)
            .OrderByDescending(group => group.Key.EndsWith("_snap", StringComparison.Ordinal)))
        {
            KeyValuePair<string, JsonNode?>[] matching = [.. group];
            if (matching.Length < 2)
                continue;
            JsonNode? first = matching[0].Value;
            // Names whose schemas differ in any branch, or are not objects, stay in their
            // branches.
            if (first is not JsonObject schema || matching.Any(pair => !JsonNode.DeepEquals(pair.Value, schema)))
                continue;
            JsonObject placeholder = [];
            if (schema["type"] is JsonNode type)
                placeholder["type"] = type.DeepClone();
            // Estimated characters saved: all but one full copy disappear, every occurrence gains
            // a placeholder, and the shared entry adds its quoted key plus a colon and comma.
            // Example: a 100-character schema in 3 branches, placeholder {"type":"string"} (17)
            // and key "start_snap" (12 quoted) gives 2*100 - 3*17 - 12 - 2 = 135.
            int placeholders = (matching.Length - 1) * schema.ToJsonString().Length
                - matching.Length * placeholder.ToJsonString().Length
                - JsonValue.Create(group.Key)!.ToJsonString().Length - 2;
            // The saving must exceed the 16 characters of the "properties":{}, wrapper, otherwise
            // the field stays inline.
            if (placeholders <= "\"properties\":{},".Length)
                continue;
            shared[group.Key] = schema.DeepClone();
            // Only branches that declare the name get a placeholder; the others keep rejecting it
            // through their closed properties.
            foreach (JsonObject branch in branches.OfType<JsonObject>())
                if (branch["properties"]!.AsObject().ContainsKey(group.Key))
                    branch["properties"]![group.Key] = placeholder.DeepClone();
        }
        if (shared.Count > 0)
            items["properties"] = shared;
    }

    /// <summary>
    /// When every _snap field of the item has one identical object schema with an allOf and nested
    /// properties, lifts that allOf and the nested "pattern" rules into one items-level
    /// patternProperties entry matching exactly those names. It then strips them from each copy.
    /// Needs every branch closed, no existing patternProperties on items, and at least two _snap
    /// entries.
    /// </summary>
    private static void ShareNativeSnapValidation(JsonObject items, JsonArray branches)
    {
        if (items.ContainsKey("patternProperties") || branches.Any(branch => branch is not JsonObject obj
            || !HasClosedProperties(obj) || obj["properties"] is not JsonObject))
            return;
        // When hoisting moved nothing, this is an empty map and only branch _snap fields are
        // considered.
        JsonObject sharedProperties = items["properties"] as JsonObject ?? [];
        // A hoisted _snap name must appear in each branch only as the type placeholder left by
        // HoistRepeatedEntityProperties; any branch still carrying a fuller schema for it stops
        // the rewrite.
        if (branches.OfType<JsonObject>().SelectMany(branch => branch["properties"]!.AsObject())
            .Where(field => field.Key.EndsWith("_snap", StringComparison.Ordinal) && sharedProperties.ContainsKey(field.Key))
            .Any(field =>
            {
                JsonObject expected = [];
                if (sharedProperties[field.Key]?["type"] is JsonNode type)
                    expected["type"] = type.DeepClone();
                return !JsonNode.DeepEquals(field.Value, expected);
            }))
            return;
        // Entries are the shared _snap schemas plus every unhoisted branch _snap schema, one per
        // branch that declares it. Each entry is the live node, so the edits below change the
        // schema in place.
        KeyValuePair<string, JsonNode?>[] entries = sharedProperties
            .Concat(branches.OfType<JsonObject>().SelectMany(branch => branch["properties"]!.AsObject())
                .Where(field => !sharedProperties.ContainsKey(field.Key)))
            .Where(field => field.Key.EndsWith("_snap", StringComparison.Ordinal))
            .ToArray();
        // Every entry must equal the first, and the first must carry a nested properties map and
        // an allOf array, so one common schema can stand for all of them.
        if (entries.Length < 2 || entries[0].Value is not JsonObject
            { } first || first["properties"] is not JsonObject || first["allOf"] is not JsonArray
            || entries.Any(field => !JsonNode.DeepEquals(field.Value, first)))
            return;
        JsonObject branchValidation = entries[0].Value!.AsObject();
        JsonObject fieldValidation = [];
        // Only nested fields that declare a pattern are collected; fields without one keep their
        // schema untouched.
        foreach (KeyValuePair<string, JsonNode?> field in branchValidation["properties"]!.AsObject())
            if (field.Value is JsonObject node && node["pattern"] is JsonNode pattern)
                fieldValidation[field.Key] = new JsonObject { ["pattern"] = pattern.DeepClone() };
        // allOf is cloned here because the loop below removes it from every entry.
        JsonObject common = new() { ["allOf"] = branchValidation["allOf"]!.DeepClone(), ["properties"] = fieldValidation };
        foreach (KeyValuePair<string, JsonNode?> branch in entries)
        {
            JsonObject node = branch.Value!.AsObject();
            node.Remove("allOf");
            foreach (KeyValuePair<string, JsonNode?> field in fieldValidation)
                node["properties"]![field.Key]!.AsObject().Remove("pattern");
        }
        // Names are de-duplicated, regex-escaped and anchored, so "start_snap" and "end_snap"
        // yield ^(?:start_snap|end_snap)$ and no other property name matches.
        string names = string.Join("|", entries.Select(field => field.Key).Distinct(StringComparer.Ordinal).Select(Regex.Escape));
        items["patternProperties"] = new JsonObject { [$"^(?:{names})$"] = common };
    }

    /// <summary>
    /// Folds entity-creation oneOf branches that differ only in the const of their required kind
    /// property into one branch whose kind is an enum of those values. Returns the input when no
    /// such group exists. A merged branch takes the position of its group's first member, the other
    /// members are dropped, and unrelated branches keep their order.
    /// </summary>
    public static JsonElement ShareCreationKindAlternatives(JsonElement input)
    {
        JsonObject root = JsonNode.Parse(input.GetRawText())!.AsObject();
        if (root["properties"]?["entities"]?["items"]?["oneOf"] is not JsonArray branches)
            return input;
        List<(int Index, string Kind, JsonObject Shape)> candidates = [];
        for (int index = 0; index < branches.Count; index++)
        {
            // A candidate must be closed, require kind, and give kind a string const and no enum;
            // any other branch is copied through untouched.
            if (branches[index] is not JsonObject branch || !HasClosedProperties(branch)
                || branch["properties"] is not JsonObject fields || fields["kind"] is not JsonObject kind
                || kind["const"] is not JsonValue constant || !constant.TryGetValue(out string? value) || kind.ContainsKey("enum")
                || branch["required"] is not JsonArray required
                || !required.Any(field => field is JsonValue name && name.TryGetValue(out string? fieldName) && fieldName == "kind"))
                continue;
            // With kind's const removed, two shapes compare equal exactly when everything but the
            // kind value matches.
            JsonObject shape = (JsonObject)branch.DeepClone();
            shape["properties"]!["kind"]!.AsObject().Remove("const");
            candidates.Add((index, value, shape));
        }
        Dictionary<int, string[]> sets = [];
        HashSet<int> consumed = [];
        // Groups form in branch order and are keyed by the first member's index. Example:
        // candidates line (0), circle (1) and xline (2), where 0 and 2 share a shape, give sets
        // {0: [line, xline]}, consumed {0, 2}, and output [branch 0 with enum, circle].
        foreach ((int Index, string Kind, JsonObject Shape) candidate in candidates)
        {
            if (consumed.Contains(candidate.Index))
                continue;
            (int Index, string Kind, JsonObject Shape)[] matches = [.. candidates.Where(other =>
                !consumed.Contains(other.Index) && JsonNode.DeepEquals(candidate.Shape, other.Shape))];
            // A group needs two or more members with distinct kinds; a repeated kind leaves the
            // whole group unmerged and unconsumed.
            if (matches.Length < 2 || matches.Select(other => other.Kind).Distinct(StringComparer.Ordinal).Count() != matches.Length)
                continue;
            sets.Add(candidate.Index, [.. matches.Select(other => other.Kind)]);
            foreach ((int matchIndex, _, _) in matches)
                consumed.Add(matchIndex);
        }
        if (sets.Count == 0)
            return input;
        JsonArray rewritten = [];
        for (int index = 0; index < branches.Count; index++)
        {
            if (sets.TryGetValue(index, out string[]? kinds))
            {
                // The first member's branch is the template; its remaining kind keywords equal
                // those of the other members because the shapes matched.
                JsonObject shared = branches[index]!.DeepClone().AsObject();
                JsonObject kind = shared["properties"]!["kind"]!.AsObject();
                kind.Remove("const");
                kind["enum"] = new JsonArray([.. kinds.Select(value => (JsonNode?)JsonValue.Create(value))]);
                rewritten.Add(shared);
            }
            else if (!consumed.Contains(index))
                rewritten.Add(branches[index]?.DeepClone());
        }
        root["properties"]!["entities"]!["items"]!["oneOf"] = rewritten;
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Replaces the operations item schema with an index: an object that must name one of the
    /// properties.operation.const strings found in the oneOf branches, with any further fields
    /// allowed. Every branch is expected to carry that const string. The per-variant field rules
    /// leave this schema, and the description sends callers to each variant's focused item schema.
    /// </summary>
    public static JsonElement PublishOperationIndex(JsonElement input)
    {
        JsonObject root = JsonNode.Parse(input.GetRawText())!.AsObject();
        JsonObject operations = root["properties"]!["operations"]!.AsObject();
        // Names keep first-seen order without duplicates; the lazy sequence is read while the
        // replacement object is built, before items is reassigned.
        IEnumerable<string> names = operations["items"]!["oneOf"]!.AsArray()
            .Select(branch => branch!["properties"]!["operation"]!["const"]!.GetValue<string>()).Distinct(StringComparer.Ordinal);
        operations["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray([.. names.Select(name => (JsonNode?)JsonValue.Create(name))]) }
            },
            ["required"] = new JsonArray((JsonNode?)"operation"),
            ["additionalProperties"] = true
        };
        operations["description"] = "Ordered operations. Add the fields from each variant's focused item schema directly to its item.";
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Turns a root made only of oneOf or anyOf alternatives into an object schema with top-level
    /// properties. Every alternative is flattened by Alternatives and merged by Merge, and the
    /// original, stripped of descriptions, is kept under allOf so its exact rules still apply.
    /// </summary>
    public static JsonElement PublishFlatInput(JsonElement input)
    {
        JsonObject original = JsonNode.Parse(input.GetRawText())!.AsObject();
        // && binds tighter than ||, so the early return covers an existing properties map or the
        // absence of both oneOf and anyOf.
        if (original["properties"] is JsonObject || original["oneOf"] is not JsonArray && original["anyOf"] is not JsonArray)
            return input;
        JsonObject result = Merge([.. Alternatives(original)]);
        result["type"] = "object";
        // Merge may have taken a description from one alternative; only the root's own description
        // is kept.
        if (original["description"] is JsonNode description)
            result["description"] = description.DeepClone();
        else
            result.Remove("description");
        RemoveDescriptions(original);
        result["allOf"] = new JsonArray((JsonNode?)original);
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>
    /// Removes the description keyword from this schema and every subschema reached through
    /// Children. A property literally named "description" is a map key rather than a keyword of a
    /// schema, so it survives. Schemas under $defs and definitions are not visited.
    /// </summary>
    private static void RemoveDescriptions(JsonObject schema)
    {
        schema.Remove("description");
        foreach (JsonObject child in Children(schema))
            RemoveDescriptions(child);
    }

    /// <summary>
    /// Strips every description from an operation's input schema, points the root description to
    /// get_guidance, and adds a one-line hint to chosen properties; unknown operations throw. The
    /// schema needs a properties map containing each hinted property, since Hint dereferences it
    /// with the null-forgiving operator.
    /// </summary>
    public static JsonElement PublishSelectionHelp(string operation, JsonElement input)
    {
        JsonObject schema = JsonNode.Parse(input.GetRawText())!.AsObject();
        RemoveDescriptions(schema);
        JsonObject properties = schema["properties"]!.AsObject();
        // Hints are written after RemoveDescriptions, so each hinted property ends with exactly
        // that text.
        void Hint(string name, string text) => properties[name]!["description"] = text;
        schema["description"] = $"Full field definitions and supported cases: get_guidance(topic=schema, operation={operation}).";
        switch (operation)
        {
            case "query_objects":
                Hint("space", "Model by default. Paper selects the active paper sheet outside its model viewport.");
                Hint("bounds", "WCS XY or XYZ corners in drawing units. Filters extents; unavailable bounds are counted separately.");
                Hint("text", "Literal notes or explicit dimension overrides. Defaults to case-insensitive contains.");
                Hint("block_definition", "Exact handle or name of the definition; both must match when supplied.");
                Hint("body_name", "Exact case-insensitive native part name or legacy label. Check body_name_match_source.");
                Hint("cursor", "Keep all filters and the revision unchanged. Expires after two minutes of inactivity.");
                Hint("summary_only", "Sum page counts by type/layer and union their bounds until complete=true.");
                break;
            case "inspect_block":
                Hint("handle", "Block definition handle from get_structure or top-level insertion from query_objects. Definition geometry uses its parent frame.");
                Hint("occurrence_path", "Use the path returned for a block node to read its accumulated placement.");
                Hint("max_depth", "Additional levels; defaults to four for the root and zero for a selected occurrence.");
                break;
            case "inspect_point_cloud":
                Hint("handle", "One top-level Model cloud insertion.");
                Hint("mode", "metadata includes loaded state, units and bounds. The native counter is unverified as a raw point count. features reads existing features of a loaded source.");
                Hint("cursor", "Follow next_cursor through empty incomplete pages, keeping bridge, document, revision, handle and filters unchanged.");
                break;
            case "inspect_constraints":
            case "inspect_sketch_constraints":
                // Both constraint operations replace the proposed_constraints item schema with a
                // closed object, so any field outside the listed names fails validation. Only the
                // drawing variant also accepts the three non-negative segment indexes.
                JsonNode constraint = properties["proposed_constraints"]!;
                bool isDrawing = operation == "inspect_constraints";
                JsonObject constraintProperties = new();
                foreach (string name in new[] { "kind", "first", "second", "third", "first_point", "second_point" })
                    constraintProperties[name] = new JsonObject { ["type"] = "string" };
                constraintProperties["value"] = new JsonObject { ["type"] = "number" };
                if (isDrawing)
                    foreach (string role in new[] { "first", "second", "third" })
                        constraintProperties[$"{role}_segment_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 };
                constraint["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = constraintProperties,
                    ["required"] = new JsonArray("kind", "first"),
                    ["additionalProperties"] = false
                };
                Hint("proposed_constraints", isDrawing
                    ? "Drawing handles, angles in degrees."
                    : "Native sketch member IDs, angles in radians.");
                Hint("preserve_motion", "Members moving together along the given sketch-plane direction.");
                break;
            case "get_drawing_views":
                Hint("source_body_handle", "Trace one Model solid to views and dimension anchors on the selected paper layout.");
                Hint("sheet_placement", "Paper XY. Select the root and include_aligned_group to preview related views. Read label conflicts before applying suggested_operations.");
                Hint("geometry_source_marker", "Use a current view geometry marker and the same drawing revision.");
                Hint("marker_dimensions", "Find dimensions anchored to the selected view marker. Follow the returned page index.");
                break;
            case "inspect_model_history":
                Hint("include_downstream_history", "Include direct and indirect consumers inside the part for the selected native history ID.");
                Hint("history_focus", "One part. Request its issues or a current feature ID and its dependencies, consumers and controls.");
                Hint("sketch_geometry_ids", "Read selected PlanarSketch elements in WCS.");
                Hint("profile_ids", "Read selected native SketchProfile definitions in their owning document.");
                Hint("sketch_ids", "Read selected sketch identities and their lifecycle information.");
                Hint("profile_region_ids", "Read editable circular regions of a consumed profile on one part.");
                Hint("profile_element_ids", "Read selected profile elements and their current edit metadata.");
                Hint("extrusion_extent_ids", "Read native terminations, drivers, body bounds and extent tokens.");
                Hint("feature_deletion_ids", "Assess the selected features, their dependents and deletion tokens.");
                Hint("sketch_constraint_parameter_ids", "Inspect exact internal dimensional constraint controls.");
                Hint("datum_plane_ids", "Read selected native work planes in the parts' owning document.");
                Hint("datum_plane_revision_ids", "Read current fixed datum dependencies and revision tokens.");
                break;
            case "set_model_parameter":
                Hint("expected_expression", "Exact current stored expression from get_model_variables.");
                Hint("value", "Updates a literal in the owning control's verified units. Counts must be positive integers.");
                Hint("expression", "Use known variable names, numbers, parentheses and + - * /. This can replace a formula.");
                Hint("observe_dimension_handles", "Compare stored anchors and before/after measurements for selected paper dimensions on views of affected parts.");
                Hint("scope_handles", "Include the selected body and every affected or referenced part in the same native MCS network.");
                Hint("propagate", "Allow changes to supported downstream variables in the explicitly selected scope.");
                break;
            case "analyze_point_cloud":
                Hint("handle", "Select the Model cloud insertion handle.");
                Hint("units", "All lengths use drawing units.");
                Hint("region", "Inclusive WCS box, intersected with the slab when both are supplied.");
                Hint("section", "Oriented WCS slab with a center, nonzero normal, perpendicular X axis and thickness.");
                Hint("cursor", "Reuse the preceding cursor with the same filters, page size and drawing revision.");
                Hint("measurement", "Select current native points or a WCS plane for the requested measurement.");
                Hint("comparison", "Compare slab points in the WCS region with the selected solid's section.");
                Hint("include_attributes", "Request available native point attributes in points or section mode.");
                break;
            default:
                // An operation with no case gets an exception rather than a schema whose
                // descriptions were all removed.
                throw new InvalidOperationException("No compact selection help for " + operation);
        }
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Expands a schema into leaf alternatives. For oneOf, or anyOf when oneOf is absent, each
    /// object branch is cloned, given the parent properties it does not define and the union of
    /// both required lists, and expanded again. Nested choices therefore flatten into a list of
    /// plain schemas. A node with neither keyword is yielded as itself, and no other parent keyword
    /// is carried into branches.
    /// </summary>
    private static IEnumerable<JsonObject> Alternatives(JsonObject node)
    {
        if ((node["oneOf"] as JsonArray ?? node["anyOf"] as JsonArray) is not { } branches)
        {
            yield return node;
            yield break;
        }
        foreach (JsonObject branch in branches.OfType<JsonObject>())
        {
            JsonObject copy = (JsonObject)branch.DeepClone();
            if (node["properties"] is JsonObject parentProperties)
            {
                // A branch's own definition of a property wins over the parent's.
                JsonObject properties = copy["properties"] as JsonObject ?? [];
                foreach (KeyValuePair<string, JsonNode?> pair in parentProperties)
                    if (!properties.ContainsKey(pair.Key))
                        properties[pair.Key] = pair.Value?.DeepClone();
                copy["properties"] = properties;
            }
            if (node["required"] is JsonArray parentRequired)
            {
                JsonArray requirements = copy["required"] as JsonArray ?? [];
                foreach (string name in parentRequired.Select(value => value!.GetValue<string>()))
                    if (!requirements.Any(value => value!.GetValue<string>() == name))
                        requirements.Add(name);
                copy["required"] = requirements;
            }
            // The copy still holds its own nested oneOf or anyOf, so recursion expands it with the
            // properties and required already merged in.
            foreach (JsonObject alternative in Alternatives(copy))
                yield return alternative;
        }
    }

    /// <summary>
    /// Combines alternatives into one schema covering their union. Identical inputs return a clone
    /// of the first. Otherwise keywords outside MergedKeywords survive only when every schema has
    /// the same value, the first description found is used, and const and enum values are unioned.
    /// Items merge when all have them, and properties merge by name. Needs at least one schema,
    /// since schemas[0] is read first.
    /// </summary>
    private static JsonObject Merge(IReadOnlyList<JsonObject> schemas)
    {
        if (schemas.All(schema => JsonNode.DeepEquals(schema, schemas[0])))
            return (JsonObject)schemas[0].DeepClone();
        JsonObject merged = [];
        foreach (KeyValuePair<string, JsonNode?> pair in schemas[0])
            if (!MergedKeywords.Contains(pair.Key) && schemas.All(schema =>
                schema.TryGetPropertyValue(pair.Key, out JsonNode? value) && JsonNode.DeepEquals(value, pair.Value)))
                merged[pair.Key] = pair.Value?.DeepClone();
        JsonNode? description = schemas.Select(schema => schema["description"]).FirstOrDefault(value => value is not null);
        if (description is not null)
            merged["description"] = description.DeepClone();
        // Applies only when every schema has an enum or const; values keep first-seen order and
        // deep-equal duplicates are skipped, so const "line" and const "arc" become enum
        // ["line","arc"].
        if (schemas.All(schema => schema["enum"] is JsonArray || schema.ContainsKey("const")))
        {
            JsonArray values = [];
            foreach (JsonNode? value in schemas.SelectMany(schema =>
                schema["enum"] is JsonArray enumeration ? enumeration.ToArray() : [schema["const"]]))
                if (!values.Any(existing => JsonNode.DeepEquals(existing, value)))
                    values.Add(value?.DeepClone());
            merged["enum"] = values;
        }
        if (schemas.All(schema => schema["items"] is JsonObject))
            merged["items"] = Merge([.. schemas.Select(schema => (JsonObject)schema["items"]!)]);
        if (schemas.Any(schema => schema["properties"] is JsonObject))
        {
            JsonObject properties = [];
            foreach (string name in schemas.SelectMany(schema =>
                schema["properties"] is JsonObject names ? names.Select(pair => pair.Key) : [])
                .Distinct(StringComparer.Ordinal))
            {
                // Example: closed A {kind const line, length, required [kind, length]} and closed
                // B {kind const arc, radius, required [kind, radius]}. kind merges to enum [line,
                // arc], length and radius become {} because the other closed alternative omits
                // them, required becomes [kind], and additionalProperties is false.
                JsonObject[] variants = [.. schemas.Select(schema => schema["properties"]?[name])
                    .OfType<JsonObject>()];
                // A name becomes the empty schema {} when some closed alternative omits it or no
                // alternative gives it an object schema; otherwise its variants merge recursively.
                bool closed = schemas.Any(schema => schema["properties"]?[name] is not JsonObject
                    && !HasClosedProperties(schema));
                properties[name] = closed || variants.Length == 0 ? [] : Merge(variants);
            }
            merged["properties"] = properties;
            // Aggregate starts from the first list and intersects each next one, so any schema
            // without a required array empties the result.
            string[] required = [.. schemas.Select(schema => schema["required"] as JsonArray ?? [])
                .Select(values => values.Select(value => value!.GetValue<string>()))
                .Aggregate((left, right) => left.Intersect(right, StringComparer.Ordinal).ToArray())];
            if (required.Any()) merged["required"] = new JsonArray([.. required.Select(name => (JsonNode?)name)]);
            // Outside the identical-input shortcut, additionalProperties false appears only when
            // every alternative is closed.
            if (schemas.All(HasClosedProperties)) merged["additionalProperties"] = false;
        }
        return merged;
    }

    /// <summary>
    /// An object counts as closed only when additionalProperties is the literal false and no
    /// patternProperties could admit further names.
    /// </summary>
    private static bool HasClosedProperties(JsonObject schema) =>
        schema["additionalProperties"] is JsonValue value
        && value.GetValueKind() == JsonValueKind.False && !schema.ContainsKey("patternProperties");

    /// <summary>
    /// Moves every subschema whose text is at least MinimumSharedNodeBytes long and occurs more
    /// than once into $defs as mcp_shared_N, replacing each occurrence with a $ref. One pass counts
    /// texts, a second rewrites. The result is returned only if its raw text is shorter than the
    /// input's; otherwise the input comes back.
    /// </summary>
    public static JsonElement Compact(JsonElement schema)
    {
        JsonObject root = JsonNode.Parse(schema.GetRawText())!.AsObject();
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        // Count reaches nodes through Children, which follows the same keywords and exclusions as
        // Rewrite, so each node is counted under the text Rewrite later looks up.
        void Count(JsonObject node)
        {
            string key = node.ToJsonString();
            if (key.Length >= MinimumSharedNodeBytes)
                counts[key] = counts.GetValueOrDefault(key) + 1;
            foreach (JsonObject child in Children(node))
                Count(child);
        }
        Count(root);

        // New definitions go into the root's existing $defs object when there is one, so generated
        // names must avoid its keys.
        JsonObject definitions = root["$defs"] as JsonObject ?? [];
        Dictionary<string, string> added = new(StringComparer.Ordinal);
        int sequence = 0;

        // Nodes are keyed by their original, unrewritten text, matching Count. The first
        // occurrence of a repeated node has its body rewritten into a definition and its text
        // mapped to the name in added; later identical nodes reuse that name.
        JsonObject Rewrite(JsonObject node, bool canShare)
        {
            string id = node.ToJsonString();
            if (canShare && counts.GetValueOrDefault(id) > 1)
            {
                if (!added.TryGetValue(id, out string? name))
                {
                    // The loop skips names already present in $defs; sequence keeps rising through
                    // the call so each new definition gets a fresh number.
                    do name = $"mcp_shared_{sequence++}"; while (definitions.ContainsKey(name));
                    added.Add(id, name);
                    // canShare false keeps the definition body from becoming a $ref to itself,
                    // while its children can still be shared.
                    definitions[name] = Rewrite(node, false);
                }
                // Example: a 200-character point schema used for both start and end has count 2,
                // so the first occurrence creates $defs/mcp_shared_0 and both become
                // {"$ref":"#/$defs/mcp_shared_0"}.
                return new JsonObject { ["$ref"] = $"#/$defs/{name}" };
            }
            JsonObject copy = (JsonObject)node.DeepClone();
            // ToArray snapshots the pairs because values of the copy are replaced during the loop.
            foreach (KeyValuePair<string, JsonNode?> pair in copy.ToArray())
            {
                if (pair.Value is JsonObject map && MapKeywords.Contains(pair.Key)
                    && pair.Key is not "$defs" and not "definitions")
                {
                    foreach (KeyValuePair<string, JsonNode?> child in map.ToArray())
                        if (child.Value is JsonObject childSchema)
                            map[child.Key] = Rewrite(childSchema, true);
                }
                else if (pair.Value is JsonObject single && SingleKeywords.Contains(pair.Key))
                    copy[pair.Key] = Rewrite(single, true);
                else if (pair.Value is JsonArray array && ArrayKeywords.Contains(pair.Key))
                    for (int index = 0; index < array.Count; index++)
                        if (array[index] is JsonObject branch)
                            array[index] = Rewrite(branch, true);
            }
            return copy;
        }

        // canShare is false here, so the root itself is never replaced by a reference.
        JsonObject rewritten = Rewrite(root, false);
        if (added.Count > 0)
            rewritten["$defs"] = definitions.DeepClone();
        JsonElement element = JsonSerializer.SerializeToElement(rewritten);
        // Raw text lengths decide, so a rewrite whose definition overhead outweighs the removed
        // copies is discarded.
        return element.GetRawText().Length < schema.GetRawText().Length ? element : schema;
    }

    /// <summary>
    /// Yields the direct subschemas of a node: each object under a map keyword other than $defs and
    /// definitions, the object under a single-subschema keyword, and each object in an array
    /// keyword. Boolean forms such as additionalProperties false are not objects and are not
    /// yielded.
    /// </summary>
    private static IEnumerable<JsonObject> Children(JsonObject node)
    {
        foreach (KeyValuePair<string, JsonNode?> pair in node)
            if (pair.Value is JsonObject map && MapKeywords.Contains(pair.Key)
                && pair.Key is not "$defs" and not "definitions")
                foreach (JsonObject child in map.Select(p => p.Value).OfType<JsonObject>())
                    yield return child;
            else if (pair.Value is JsonObject single && SingleKeywords.Contains(pair.Key))
                yield return single;
            else if (pair.Value is JsonArray array && ArrayKeywords.Contains(pair.Key))
                foreach (JsonObject child in array.OfType<JsonObject>()) yield return child;
    }

    /// <summary>
    /// Keywords that Merge handles itself or drops; they bypass the copy-if-equal rule, so
    /// combinators such as oneOf, allOf and if/then/else are dropped unless all inputs are
    /// identical.
    /// </summary>
    private static readonly HashSet<string> MergedKeywords = new(StringComparer.Ordinal)
    {
        "description", "enum", "const", "items", "properties", "required", "additionalProperties",
        "oneOf", "anyOf", "allOf", "if", "then", "else", "not", "prefixItems"
    };
    /// <summary>
    /// Keywords whose object value maps names to subschemas; $defs and definitions are listed but
    /// skipped by Children and Rewrite.
    /// </summary>
    private static readonly HashSet<string> MapKeywords = new(StringComparer.Ordinal)
    {
        "properties", "patternProperties", "$defs", "definitions", "dependentSchemas"
    };
    /// <summary>
    /// Keywords holding a single subschema, traversed only when their value is an object.
    /// </summary>
    private static readonly HashSet<string> SingleKeywords = new(StringComparer.Ordinal)
    {
        "items", "additionalProperties", "not", "if", "then", "else", "contains", "propertyNames",
        "unevaluatedProperties"
    };
    /// <summary>
    /// Keywords holding an array of subschemas; non-object entries are left out of traversal.
    /// </summary>
    private static readonly HashSet<string> ArrayKeywords = new(StringComparer.Ordinal)
    {
        "oneOf", "anyOf", "allOf", "prefixItems"
    };
}
