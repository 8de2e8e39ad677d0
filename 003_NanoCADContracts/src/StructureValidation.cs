/*
 * Validates structural query arguments and the contract checks for cloning a text style. Parse
 * first rejects unknown or duplicate keys for the operation. It then sends the shared transport
 * fields through the generic query_objects validation and adds the section or block fields to that
 * result. The style helpers build the expected cloned state and compare it with what native
 * cloning actually produced.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class StructureValidation {
    /// <summary>
    /// Closed list of section names that get_structure accepts. Matching is exact and
    /// case-sensitive.
    /// </summary>
    public static readonly string[] Sections = ["layers", "linetypes", "text_styles", "dimension_styles", "table_styles", "mleader_styles", "blocks", "groups", "layouts", "viewports", "viewport_clipping"];

    public static Arguments Parse(string operation, JsonElement input) {
        // Accepts only a present JSON string of length 1 to limit. A missing, empty, oversized or
        // non-string value throws.
        string Text(string name, int limit) => input.TryGetProperty(name, out var v) && v.ValueKind==JsonValueKind.String && v.GetString() is {Length:>0} s && s.Length<=limit ? s : throw new DomainException("INVALID_ARGUMENT", $"{name} is required and must be a bounded string.");
        // An absent property returns the supplied default. A present one must be a JSON number
        // that fits Int32 and lies within min and max. For example, max_nodes of 0 is rejected
        // because its minimum is 1.
        int Integer(string name, int value, int min, int max) => input.TryGetProperty(name, out var v) ? v.ValueKind==JsonValueKind.Number && v.TryGetInt32(out value) && value>=min && value<=max ? value : throw new DomainException("INVALID_ARGUMENT", $"{name} is outside the allowed integer range.") : value;
        if (input.ValueKind!=JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Expected object.");
        // Any operation other than get_structure gets the block-inspection key set.
        var keys = new HashSet<string>(["bridge_instance_id", "document_id", "expected_revision"], StringComparer.Ordinal); keys.UnionWith(operation=="get_structure" ? ["section","page_size","cursor","record_handle"] : ["handle","max_depth","max_nodes","occurrence_path"]);
        var seen = new HashSet<string>(); var transport = new Dictionary<string,JsonElement>();
        // Only the transport and pagination fields are copied aside. Clone gives each copy its own
        // backing data, separate from input.
        foreach (var p in input.EnumerateObject()) { if (!seen.Add(p.Name) || !keys.Contains(p.Name)) throw new DomainException("INVALID_ARGUMENT", $"Unknown or duplicate structural argument: {p.Name}"); if (p.Name is "bridge_instance_id" or "document_id" or "expected_revision" or "page_size" or "cursor") transport.Add(p.Name, p.Value.Clone()); }
        // Reuses the general query validation for those fields, and its result becomes the base
        // record that both branches extend with the with expression.
        var listed = Validation.Parse("query_objects", Wire.Element(transport));
        if (operation=="get_structure") {
            var section=Text("section",32); if (!Sections.Contains(section)) throw new DomainException("INVALID_ARGUMENT", "Unknown structure section.");
            var record=input.TryGetProperty("record_handle", out _) ? Validation.NormalizeHandle(Text("record_handle",16)) : null;
            // Pagination is detected in two ways: through the parsed cursor, and through a
            // page_size key present in the raw input.
            if (record is not null && (listed.Cursor is not null || input.TryGetProperty("page_size", out _))) throw new DomainException("INVALID_ARGUMENT", "record_handle selects one record and cannot be combined with pagination.");
            return listed with { Section=section, StructureRecordHandle=record };
        }
        var block=Validation.NormalizeHandle(Text("handle",16)); string[]? path=null;
        if (input.TryGetProperty("occurrence_path", out var pathValue)) {
            if (pathValue.ValueKind!=JsonValueKind.Array || pathValue.GetArrayLength()==0) throw new DomainException("INVALID_ARGUMENT", "occurrence_path must be a nonempty array of handles starting at handle.");
            // Each entry must be a JSON string and is normalized like handle, so the first-element
            // comparison below works on normalized forms.
            path=[.. pathValue.EnumerateArray().Select(item=>item.ValueKind==JsonValueKind.String ? Validation.NormalizeHandle(item.GetString()) : throw new DomainException("INVALID_ARGUMENT", "Expected a handle in occurrence_path."))];
            if (path[0]!=block) throw new DomainException("INVALID_ARGUMENT", "occurrence_path must start at the requested handle.");
        }
        // max_depth defaults to 4 without an occurrence path and to 0 with one. max_nodes defaults
        // to int.MaxValue, which effectively means no node cap.
        return listed with { BlockHandle=block,OccurrencePath=path,MaxDepth=Integer("max_depth",path is null ? 4 : 0,0,int.MaxValue),MaxNodes=Integer("max_nodes",int.MaxValue,1,int.MaxValue) };
    }
}

/// <summary>Contract helpers for native cloning and property changes on one candidate style.</summary>
public static class StyleCloneValidation {
    /// <summary>Builds target state only from reviewed fields read from the observed native source.</summary>
    public static TextStyleProperties Expected(TextStyleProperties source, TextStyleChanges changes) {
        // The failure carries the base style's ineligibility reasons as details.
        if (!source.base_eligibility.eligible) throw new DomainException("UNSUPPORTED_STYLE_TYPE", "Base text style is outside this creation capability.", false, new { reasons=source.base_eligibility.reasons });
        var resolved=StyleWriteValidation.ResolveProperties(changes, source.height, source.width_factor);
        // Only height and width_factor change; every other observed field is copied from the
        // source.
        return source with { height=resolved.Height, width_factor=resolved.WidthFactor };
    }

    /// <summary>Fails when cloning or a documented setter changed any other observed field.</summary>
    public static void RequireSame(TextStyleProperties expected, TextStyleProperties actual) {
        // Compares the two serialized byte sequences under the same Wire.Json options. Any
        // difference in a serialized field aborts the batch.
        if (!System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(expected, Wire.Json).AsSpan().SequenceEqual(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json))) throw new DomainException("API_EXCEPTION", "Native style cloning or setters changed an unexpected observed property; the batch cannot commit.");
    }
}

/// <summary>Sets only the requested primary typeface while preserving stored stroke and effect metadata.</summary>
public sealed record SetTextStyleFontEdit(string Handle, string ExpectedTypeface, string Typeface, string RequiredText) : StructureEdit("set_text_style_font");

/// <summary>Carries only caller-requested physical values; validation enriches only absent values.</summary>
public sealed record TextStyleChanges(double? Height, double? WidthFactor);

/// <summary>Prepares one newly named top-level style; it never changes the base or existing rows.</summary>
public sealed record CreateTextStyleEdit(string Name, string BaseStyleHandle, TextStyleChanges Properties) : StructureEdit("create_text_style");
