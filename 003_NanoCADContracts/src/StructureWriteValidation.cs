/*
 * Validates a JSON structure-edit request and turns it into StructureWriteArguments. Parse checks
 * the top-level fields first: the allowed field names, the target space, the size budget, the
 * UUIDs, the revision and the units. It then sends each operation object to a parser for that kind
 * of edit, using the operation name. After that it runs cross-operation rules over the whole edit
 * list in a fixed order. Shape, Required, Text and Invalid are the shared helpers, and each
 * failure becomes a DomainException carrying the JSON path. IsSettingsOnly separately sorts a
 * finished edit list by edit kind and property pattern.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class StructureWriteValidation
{
    /// <summary>
    /// Returns true only when every edit matches an accepted pattern, so an empty sequence returns
    /// true. Some kinds count only in a restricted form: a raster clip only with Mode "clear",
    /// block members only when AddEntities is a zero-length array (a null array does not match),
    /// and drawing-view properties only with a null Origin. Table and multileader style edits are
    /// decided by their own validators.
    /// </summary>
    public static bool IsSettingsOnly(IEnumerable<StructureEdit> operations)
    {
        return operations.All(op => op is DrawingGroupEdit431 or ReferenceLifecycle385 or SetRasterImageDisplay390
            or SetRasterImageClip391 { Mode: "clear" }
            or SetViewportClipping358 or CreateLayerEdit or SetLayerEdit or RenameLayerEdit or RenameBlockDefinition349
            or SetBlockDefinitionText391 or SetBlockDefinitionMembers392 { AddEntities: { Length: 0 } }
            or NativeStyleLifecycle352 or SetCurrentLayerEdit or SetTextStyleFontEdit or RenameLayoutEdit or StructureLifecycleEdit
            or RefreshDrawingViewsEdit or DeleteDrawingViewsEdit or DeleteViewportEdit or SetAttributeEdit
            or SetDrawingViewPropertiesEdit { Origin: null }
            or SetLayoutPropertiesEdit or SetDrawingViewSources345 or RenameDrawingView345
            || op is TableStyleEdit337 table && TableStyleValidation337.IsSettingsOnly(table)
            || op is MLeaderStyleEdit337 leader && MLeaderStyleValidation337.IsSettingsOnly(leader)
            || op is SetViewportViewEdit
            {
                // Properties must be non-null and all eight view-geometry values null; setting any
                // one of them, such as TwistAngle, makes the edit not settings-only.
                Properties:
                {
                ViewCenter: null, ViewHeight: null, TwistAngle: null, Center: null, Width: null, Height: null,
                ViewDirection: null, ViewTarget: null
                }
            });
    }
    /// <summary>
    /// Builds the error message as "path: message". For example, Invalid("$.units", "Explicit
    /// Millimeters required.", "UNSUPPORTED_UNITS") yields "$.units: Explicit Millimeters
    /// required." with that code, and the path is also carried in the detail object.
    /// </summary>
    internal static DomainException Invalid(string path, string message, string code = "INVALID_ARGUMENT") => new(code, $"{path}: {message}", false, new { path });
    /// <summary>
    /// Checks only that fields are allowed, not that they are present; presence is enforced later
    /// by Required or Text.
    /// </summary>
    internal static void Shape(JsonElement value, string path, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        // JsonElement keeps repeated property names, so the seen set catches duplicates.
        // Comparison is ordinal, so "Name" is unknown when only "name" is allowed.
        foreach (JsonProperty p in value.EnumerateObject()) if (!seen.Add(p.Name) || !allowed.Contains(p.Name, StringComparer.Ordinal)) throw Invalid($"{path}.{p.Name}", "Unknown or duplicate field.");
    }
    internal static JsonElement Required(JsonElement value, string name, string path) => value.TryGetProperty(name, out JsonElement item) ? item : throw Invalid($"{path}.{name}", "Required field is missing.");
    /// <summary>
    /// Reads a required string field. By default it rejects an empty string; empty=true permits
    /// one. max counts UTF-16 chars.
    /// </summary>
    internal static string Text(JsonElement value, string name, string path, int max = int.MaxValue, bool empty = false)
    {
        JsonElement item = Required(value, name, path);
        if (item.ValueKind != JsonValueKind.String) throw Invalid($"{path}.{name}", "Expected string.");
        string result;
        // GetString throws InvalidOperationException for text that cannot be decoded, such as a
        // lone surrogate; that case is reported as a path error instead.
        try { result = item.GetString()!; } catch (InvalidOperationException) { throw Invalid($"{path}.{name}", "Invalid Unicode string."); }
        // Reads as (!empty && empty string) || too long || any control character. With max 36, a
        // 37-char value fails, and so does any tab or newline, even where empty strings are
        // allowed.
        if (!empty && result.Length == 0 || result.Length > max || result.Any(char.IsControl)) throw Invalid($"{path}.{name}", "Expected a bounded string without control characters.");
        return result;
    }
    /// <summary>
    /// Accepts at most 4096 chars with no control characters and neither of the two-character
    /// sequences "%&lt;" or "%%".
    /// </summary>
    public static bool IsPlainAttribute(string text) => text.Length <= 4096 && !text.Any(char.IsControl) && !text.Contains("%<", StringComparison.Ordinal) && !text.Contains("%%", StringComparison.Ordinal);
    /// <summary>
    /// Keeps the shared lineweight list but drops every negative value except -3.
    /// </summary>
    public static readonly int[] LayerLineweights = ModifyValidation.Lineweights.Where(w => w == -3 || w >= 0).ToArray();
    /// <summary>
    /// Accepts 1–255 chars with no surrounding whitespace, no control characters and none of the
    /// listed punctuation. It also excludes the names "0" and "Defpoints" in any case, so "  Walls"
    /// and "DEFPOINTS" both fail.
    /// </summary>
    public static bool IsOrdinaryLayerName(string name) => name.Length is > 0 and <= 255 && name == name.Trim()
        && !name.Any(char.IsControl) && !name.Any("<>/\\\":;?*|=,`".Contains) && !name.Equals("0", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Parses an optional-field layer property object into LayerChanges; absent fields come back
    /// null and present ones must have the right JSON type.
    /// </summary>
    private static LayerChanges Properties(JsonElement input, string path)
    {
        // Accepts only JSON numbers that fit Int32; 2.5 or 3e10 throws, and an absent field gives
        // null.
        int? Integer(string name) => input.TryGetProperty(name, out JsonElement e) ? e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int r) ? r : throw Invalid($"{path}.{name}", "Expected integer.") : null;
        bool? Boolean(string name) => input.TryGetProperty(name, out JsonElement e) ? e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : throw Invalid($"{path}.{name}", "Expected boolean.") : null;
        Shape(input, path, "color_aci", "linetype", "lineweight_hundredth_mm", "is_off", "is_frozen", "is_locked", "is_plottable", "color_rgb", "transparency", "description");
        // Runs after Shape, so the object holds at least one known field.
        if (!input.EnumerateObject().Any()) throw Invalid(path, "At least one property is required.");
        int? aci = Integer("color_aci"), lineweight = Integer("lineweight_hundredth_mm");
        // A null ACI passes because the pattern is false for null; 0 and 256 are rejected.
        if (aci is < 1 or > 255) throw Invalid($"{path}.color_aci", "A layer requires explicit ACI 1–255.");
        if (lineweight is not null && !LayerLineweights.Contains(lineweight.Value)) throw Invalid($"{path}.lineweight_hundredth_mm", "Use Default (-3) or a supported explicit lineweight; no ByLayer/ByBlock.");
        // Linetype is capped at 255 chars; absent gives null.
        string? linetype = input.TryGetProperty("linetype", out JsonElement lt) ? Text(input, "linetype", path, 255) : null;
        // Only the two pseudo-names are rejected here (case-insensitively); whether the linetype
        // exists is not checked.
        if (string.Equals(linetype, "ByLayer", StringComparison.OrdinalIgnoreCase) || string.Equals(linetype, "ByBlock", StringComparison.OrdinalIgnoreCase)) throw Invalid($"{path}.linetype", "A layer requires a concrete existing linetype.");
        // color_rgb, transparency and description are parsed by AppearanceValidation rather than
        // here.
        var appearance = AppearanceValidation.Parse(input, path, true);
        return new(aci, linetype, lineweight, Boolean("is_off"), Boolean("is_frozen"), Boolean("is_locked"), Boolean("is_plottable"), appearance.ColorRgb, appearance.Transparency, appearance.Description);
    }
    /// <summary>
    /// Order matters: Shape runs before the size check, and every operation is parsed before any
    /// batch rule sees the full list.
    /// </summary>
    public static StructureWriteArguments Parse(JsonElement input)
    {
        Shape(input, "$", "bridge_instance_id", "document_id", "expected_revision", "operation_id", "units", "operations", "target_space");
        // Only "paper" is kept; any other result becomes null, which the model-space check below
        // treats as "model".
        string? targetSpace = WriteSpace.Parse(input) == "paper" ? "paper" : null;
        // The budget is 255 * 1024 = 261,120 UTF-8 bytes of the raw request text.
        if (Encoding.UTF8.GetByteCount(input.GetRawText()) > 255 * 1024) throw Invalid("$", "Request exceeds IPC budget.");
        // Requires the hyphenated 36-char "D" format and rejects Guid.Empty. The value is returned
        // re-formatted, so uppercase input comes back lowercase.
        string Id(string name) => Guid.TryParseExact(Text(input, name, "$", 36), "D", out Guid value) && value != Guid.Empty ? value.ToString("D") : throw Invalid($"$.{name}", "Expected nonempty UUID.");
        string instance = Id("bridge_instance_id"), document = Id("document_id"), operation = Id("operation_id");
        // Twenty chars fits the largest uint64, 18446744073709551615.
        string revisionText = Text(input, "expected_revision", "$", 20);
        string units = Text(input, "units", "$", 32);
        // The digit check blocks signs and whitespace, and TryParse rejects overflow such as
        // "18446744073709551616". Leading zeros pass: "007" parses to 7 and is returned as "7".
        if (revisionText.Any(c => c is < '0' or > '9') || !ulong.TryParse(revisionText, NumberStyles.None, CultureInfo.InvariantCulture, out ulong revision)) throw Invalid("$.expected_revision", "Expected decimal uint64 string.");
        // The match is exact and case-sensitive, and it uses its own error code.
        if (units != "Millimeters") throw Invalid("$.units", "Explicit Millimeters required.", "UNSUPPORTED_UNITS");
        JsonElement values = Required(input, "operations", "$");
        // Rejects a non-array value and an empty array.
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < 1) throw Invalid("$.operations", "Expected a nonempty operation group.");
        List<StructureEdit> edits = [];
        // Tracks create_layer names within this request, ignoring case.
        HashSet<string> layerNames = new(StringComparer.OrdinalIgnoreCase);
        // Maps an attribute handle to its block and latest replacement text, so repeated edits of
        // one attribute can be chained.
        var pendingAttributes = new Dictionary<string, (string BlockHandle, string SourceText)>(StringComparer.Ordinal);
        foreach (JsonElement element in values.EnumerateArray())
        {
            // The index equals the element position, because every pass either adds exactly one
            // edit or throws.
            string path = $"$.operations[{edits.Count}]";
            if (element.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
            string type = Text(element, "operation", path);
            // The Handles checks and the switches are tried in sequence, so a name claimed by an
            // earlier check never reaches a later one; continue skips the rest of the dispatch.
            if (NativeStyleLifecycleValidation352.Handles(type)) { edits.Add(NativeStyleLifecycleValidation352.Parse(element, path)); continue; }
            switch (type)
            {
                case "rename_layer": edits.Add(LayerRenameValidation.Parse(element, path)); continue;
                case "rename_block_definition": edits.Add(BlockDefinitionRenameValidation349.Parse(element, path)); continue;
                case "set_block_definition_geometry": edits.Add(BlockDefinitionGeometryValidation388.Parse(element, path)); continue;
                case "create_group" or "set_group" or "dissolve_group": edits.Add(DrawingGroups431.Parse(element, path)); continue;
                case "create_block_from_objects": edits.Add(BlockFromObjectsValidation407.Parse(element, path)); continue;
            }
            if (LibraryBlockDwgValidation.Handles(type)) { edits.Add(LibraryBlockDwgValidation.Parse(element, path)); continue; }
            switch (type)
            {
                case "set_block_definition_text": edits.Add(BlockDefinitionTextValidation391.Parse(element, path)); continue;
                case "set_block_definition_members": edits.Add(BlockDefinitionMembersValidation392.Parse(element, path)); continue;
                case "create_layer":
                    Shape(element, path, "operation", "name", "properties");
                    string layerName = Text(element, "name", path, 255);
                    if (!IsOrdinaryLayerName(layerName)) throw Invalid($"{path}.name", "Expected an ordinary layer name; special/dependent names are excluded.");
                    // For example, creating "Walls" and then "WALLS" fails with
                    // INVALID_OPERATION_ORDER.
                    if (!layerNames.Add(layerName)) throw Invalid($"{path}.name", "A layer name is created more than once, ignoring case.", "INVALID_OPERATION_ORDER");
                    // The properties object is optional; when it is absent, the defaults applied
                    // below fill every value.
                    LayerChanges layerChanges = element.TryGetProperty("properties", out JsonElement properties) ? Properties(properties, $"{path}.properties") : new();
                    // Only an explicit true is rejected; false or absent is allowed.
                    if (layerChanges.IsOff == true || layerChanges.IsFrozen == true || layerChanges.IsLocked == true) throw Invalid($"{path}.properties", "New layers must be visible, thawed and unlocked.");
                    // ACI defaults to 7 only when no RGB colour is given. With color_rgb set, ACI
                    // is null even if color_aci was sent. Other defaults: linetype "Continuous",
                    // lineweight -3, visible, thawed, unlocked and plottable.
                    edits.Add(new CreateLayerEdit(layerName, new(layerChanges.ColorRgb is null ? layerChanges.ColorAci ?? 7 : null, layerChanges.Linetype ?? "Continuous", layerChanges.LineweightHundredthMm ?? -3, false, false, false, layerChanges.IsPlottable ?? true, layerChanges.ColorRgb, layerChanges.Transparency, layerChanges.Description)));
                    continue;
                // Unlike create_layer, properties are required here and is_off, is_frozen and
                // is_locked may be true. Handles are capped at 16 chars before NormalizeHandle.
                case "set_layer_properties": Shape(element, path, "operation", "handle", "properties"); edits.Add(new SetLayerEdit(Validation.NormalizeHandle(Text(element, "handle", path, 16)), Properties(Required(element, "properties", path), $"{path}.properties"))); continue;
                // Both the new handle and the handle expected to be current now are required.
                case "set_current_layer": Shape(element, path, "operation", "handle", "expected_current_handle"); edits.Add(new SetCurrentLayerEdit(Validation.NormalizeHandle(Text(element, "handle", path, 16)), Validation.NormalizeHandle(Text(element, "expected_current_handle", path, 16)))); continue;
                case "set_attribute_text":
                {
                    Shape(element, path, "operation", "block_handle", "attribute_handle", "expected_text", "text", "content_type", "owner_definition_handle", "expected_definition_token");
                    // content_type defaults to single_line when absent.
                    string contentType = element.TryGetProperty("content_type", out _) ? Text(element, "content_type", path, 16) : "single_line";
                    if (contentType is not ("single_line" or "mtext")) throw Invalid($"{path}.content_type", "Use single_line or mtext matching the observed native attribute.");
                    string block = Validation.NormalizeHandle(Text(element, "block_handle", path, 16));
                    string attribute = Validation.NormalizeHandle(Text(element, "attribute_handle", path, 16));
                    // mtext allows up to 8192 chars and single_line up to 4096; expected_text and
                    // text may both be empty.
                    int maxText = contentType == "mtext" ? 8192 : 4096;
                    string expected = Text(element, "expected_text", path, maxText, true), replacement = Text(element, "text", path, maxText, true);
                    // Handles are compared after normalization.
                    if (block == attribute) throw Invalid(path, "Block and attribute handles must differ.");
                    if (contentType == "single_line" ? !IsPlainAttribute(expected) || !IsPlainAttribute(replacement) : !MTextEditContent.IsCanonical(expected) || !MTextEditContent.IsCanonical(replacement)) throw Invalid(path, "single_line uses plain text; mtext uses canonical literal native Contents with paragraph/escape encoding. Fields and inline formatting need their owning content operation.");
                    // A repeated edit of one attribute must name the same block and expect the
                    // previous replacement. For example, after "A"→"B", the next edit must have
                    // expected_text "B".
                    if (pendingAttributes.TryGetValue(attribute, out var previous) && (previous.BlockHandle != block || previous.SourceText != expected)) throw Invalid(path, "Repeated attribute edits must address the same insertion and expect the preceding replacement.", "INVALID_OPERATION_ORDER");
                    // Records the latest replacement, so a third edit chains from the second.
                    pendingAttributes[attribute] = (block, replacement);
                    string? ownerDefinition = null, ownerToken = null;
                    // If either owner field is present, both become required, because Text throws
                    // for the missing one.
                    if (element.TryGetProperty("owner_definition_handle", out _) || element.TryGetProperty("expected_definition_token", out _))
                    {
                        ownerDefinition = Validation.NormalizeHandle(Text(element, "owner_definition_handle", path, 16));
                        ownerToken = Text(element, "expected_definition_token", path, 64);
                        // The token must be exactly 64 uppercase hex chars; lowercase hex is
                        // rejected.
                        if (ownerToken.Length != 64 || ownerToken.Any(c => !"0123456789ABCDEF".Contains(c))) throw Invalid($"{path}.expected_definition_token", "Read the exact current inspect_block nested_attribute_editing/definition_membership token.");
                        if (ownerDefinition == block || ownerDefinition == attribute) throw Invalid(path, "Definition, nested insertion and owned attribute handles must differ.");
                    }
                    edits.Add(new SetAttributeEdit(block, attribute, expected, replacement, contentType, ownerDefinition, ownerToken));
                    continue;
                }
            }
            if (ExternalReferenceValidation385.Handles(type)) { edits.Add(ExternalReferenceValidation385.Parse(element, path)); continue; }
            switch (type)
            {
                // break only leaves the switch, and the loop then moves to the next element.
                case "define_block": edits.Add(BlockWriteValidation.ParseDefine(element, path)); break;
                case "insert_block": edits.Add(BlockWriteValidation.ParseInsert(element, path)); break;
                case "set_text_style_font": edits.Add(StyleWriteValidation.ParseFont(element, path)); break;
                case "create_text_style": edits.Add(StyleWriteValidation.ParseCreate(element, path)); break;
                case "create_linetype": edits.Add(LinetypeWriteValidation.ParseCreate(element, path)); break;
                case "set_viewport_view": edits.Add(ViewportWriteValidation.Parse(element, path)); break;
                case "create_viewport": edits.Add(ViewportCreateValidation.Parse(element, path)); break;
                case "set_viewport_clipping": edits.Add(ViewportClippingValidation358.Parse(element, path)); break;
                case "create_layout": edits.Add(LayoutCreateValidation.Parse(element, path)); break;
                case "create_drawing_views": edits.Add(DrawingViewCreateValidation.Parse(element, path)); break;
                case "create_section_view": edits.Add(SectionViewValidation.Parse(element, path)); break;
                case "set_section_view_cut": edits.Add(SectionCutValidation351.Parse(element, path)); break;
                case "insert_block_array" or "set_block_array_properties": edits.Add(NativeBlockArrayValidation384.Parse(element, path)); break;
                case "set_text_style_properties": edits.Add(StyleWriteValidation.ParseSet(element, path)); break;
                case "create_dimension_style": edits.Add(DimensionStyleWriteValidation.ParseCreate(element, path)); break;
                case "set_dimension_style_properties": edits.Add(DimensionStyleWriteValidation.ParseSet(element, path)); break;
                case "set_layout_properties" or "rename_layout": edits.Add(LayoutEditValidation.Parse(element, path)); break;
                // Any name that no handler claims ends the whole request with an error.
                default:
                    if (TableStyleValidation337.Handles(type)) edits.Add(TableStyleValidation337.Parse(element, path));
                    else if (MLeaderStyleValidation337.Operations.Contains(type, StringComparer.Ordinal)) edits.Add(MLeaderStyleValidation337.Parse(element, path));
                    else if (ViewportLifecycleValidation.Handles(type)) edits.Add(ViewportLifecycleValidation.Parse(element, path));
                    else if (StructureLifecycleValidation.Handles(type)) edits.Add(StructureLifecycleValidation.Parse(element, path));
                    else if (DrawingViewLifecycleValidation345.Handles(type)) edits.Add(DrawingViewLifecycleValidation345.Parse(element, path));
                    else if (DrawingViewEditValidation.Handles(type)) edits.Add(DrawingViewEditValidation.Parse(element, path));
                    else throw Invalid($"{path}.operation", "Unknown structure operation. Read get_guidance(topic=schema, operation=modify_structure) for the current operation names and schemas.");
                    break;
            }
        }
        // These single-edit rules run after parsing, so the request must hold exactly one edit of
        // that kind and nothing else.
        if (edits.Any(e => e is SetTextStyleFontEdit) && edits.Count != 1) throw Invalid("operations", "Change one text style font in a separate request before creating or editing annotations.");
        if (edits.Any(e => e is SetCurrentLayerEdit) && edits.Count != 1) throw Invalid("operations", "Set the current layer in a separate request, using the current handle from get_structure layers.", "INVALID_OPERATION_ORDER");
        if (edits.Any(e => e is SetTextStylePropertiesEdit or SetDimensionStylePropertiesEdit) && edits.Count != 1) throw Invalid("operations", "Edit one existing style in a separate request before editing its dependent annotations.", "INVALID_OPERATION_ORDER");
        // Each batch validator receives the complete edit list; they run in this order, and the
        // first to throw decides the reported error.
        ExternalReferenceValidation385.Batch(edits);
        LayerRenameValidation.Batch(edits);
        BlockDefinitionRenameValidation349.Batch(edits);
        BlockDefinitionGeometryValidation388.Batch(edits);
        BlockFromObjectsValidation407.Batch(edits);
        LibraryBlockDwgValidation.Batch(edits);
        DrawingGroups431.Batch(edits);
        BlockDefinitionTextValidation391.Batch(edits);
        BlockDefinitionMembersValidation392.Batch(edits);
        // Nested attribute edits must fill the whole request, share one owner handle and token,
        // and touch distinct attributes. This also forbids the chained repeats allowed for
        // ordinary attribute edits, and it rejects any mix of nested and non-nested attribute
        // edits.
        if (edits.Any(e => e is SetAttributeEdit { OwnerDefinitionHandle: not null }))
        {
            SetAttributeEdit[] nested = edits.OfType<SetAttributeEdit>().ToArray();
            if (nested.Length != edits.Count || nested.Any(e => e.OwnerDefinitionHandle != nested[0].OwnerDefinitionHandle || e.ExpectedDefinitionToken != nested[0].ExpectedDefinitionToken) || nested.Select(e => e.AttributeHandle).Distinct(StringComparer.Ordinal).Count() != nested.Length) throw Invalid("operations", "Edit distinct nested attributes of one shared owner definition with one fresh definition token in a separate request.", "INVALID_OPERATION_ORDER");
        }
        NativeBlockArrayValidation384.Batch(edits);
        StructureLifecycleValidation.Batch(edits);
        DrawingViewEditValidation.Batch(edits);
        DrawingViewLifecycleValidation345.Batch(edits);
        ViewportLifecycleValidation.Batch(edits);
        TableStyleValidation337.Batch(edits);
        MLeaderStyleValidation337.Batch(edits);
        NativeStyleLifecycleValidation352.Batch(edits);
        ViewportClippingValidation358.Batch(edits);
        // A request made only of viewport lifecycle edits, or only of drawing-view property edits,
        // returns here and skips the layout, drawing-view, section and viewport-creation checks
        // below.
        if (edits.Count > 0 && edits.All(edit => edit is ViewportLifecycleEdit)) return new(instance, document, revision.ToString(CultureInfo.InvariantCulture), operation, units, edits.ToArray(), targetSpace);
        if (edits.Count > 0 && edits.All(edit => edit is SetDrawingViewPropertiesEdit)) return new(instance, document, revision.ToString(CultureInfo.InvariantCulture), operation, units, edits.ToArray(), targetSpace);
        LayoutEditValidation.Batch(edits);
        DrawingViewCreateValidation.ValidateBatch(edits);
        // A missing target space is checked as model space.
        DrawingViewCreateValidation.ValidateTargetSpace(edits, targetSpace ?? "model");
        SectionViewValidation.ValidateBatch(edits);
        // A section view must carry a layout handle exactly when target_space is paper, and must
        // omit one otherwise.
        if (edits.OfType<CreateSectionViewEdit>().Any(section => (section.LayoutHandle is not null) != (targetSpace == "paper"))) throw Invalid("$.target_space", "Paper section views require target_space paper and the exact active layout_handle.");
        SectionCutValidation351.Batch(edits);
        ViewportCreateValidation.ValidateBatch(edits);
        // The revision is returned in canonical decimal form, with any leading zeros dropped, and
        // the IDs in lowercase "D" form.
        return new(instance, document, revision.ToString(CultureInfo.InvariantCulture), operation, units, edits.ToArray(), targetSpace);
    }
}
