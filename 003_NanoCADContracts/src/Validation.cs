/*
 * Turns the JSON arguments of a read operation into one Arguments value, rejecting bad input with
 * DomainException or InputError. The operation must first be on the read allowlist. Several
 * operations go to their own validators. Every other allowed operation takes a generic path, which
 * builds the set of fields that operation accepts and rejects unknown or repeated fields. It then
 * reads each field through local helpers that capture the input element. Lists are deduplicated
 * and handles put into canonical hexadecimal form, so equivalent requests yield equal arguments.
 */
namespace NanoCAD.Contracts;

using System.Globalization;
using System.Text.Json;
using static TargetedRead407;

public static class Validation
{
    /// <summary>UTF-8 byte limit of one optional diagnostic warning, as for serialized warnings elsewhere.</summary>
    public const int MaxWarningBytes = 4096;

    private static readonly string[] SemanticEntityTypes =
    {
        "Line", "Circle", "Arc", "Ellipse", "Spline", "Helix", "Region",
        "Polyline", "Polyline2d", "Polyline3d", "Point", "Ray", "Xline",
        "Text", "MText", "Dimension", "Tolerance", "MLeader", "Table",
        "Hatch", "Solid3d", "BlockReference", "MInsertBlock", "Wipeout",
        "RasterImage", "DwfUnderlay", "DgnUnderlay", "PdfUnderlay",
        "PointCloud", "Unknown"
    };

    /// <summary>
    /// Accepts 1 to 16 hex digits, so the value always fits a ulong. The digit check rejects "0x",
    /// signs and spaces before parsing. Zero is refused. The result is uppercase without leading
    /// zeros: "00a1" becomes "A1".
    /// </summary>
    public static string NormalizeHandle(string text)
    {
        if (text.Length < 1 || text.Length > 16 || text.Any(c => !Uri.IsHexDigit(c)) ||
            !ulong.TryParse(
                text,
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var ordinal) || ordinal == 0)
        {
            throw new DomainException(
                "INVALID_HANDLE",
                "Handle must contain 1–16 hexadecimal digits, nonzero, without 0x.");
        }
        return ordinal.ToString("X", CultureInfo.InvariantCulture);
    }

    public static Arguments Parse(
        string operation,
        JsonElement input
    )
    {
        // Checked before anything else, so an operation off the allowlist fails before any field
        // is examined.
        if (!Wire.ReadOperations.Contains(operation))
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "Operation is not in the read allowlist.");
        }
        // Only the bridge id, page size and cursor come from this operation's own validator. Every
        // other positional slot gets the same defaults as the generic path at the end of this
        // method, and the optional filters are null.
        if (operation == "get_operation_result")
        {
            var value = OperationResultArguments432.Parse(input);
            return new Arguments(
                value.BridgeId,
                null,
                null,
                value.PageSize,
                value.Cursor,
                null,
                null,
                null,
                null,
                null,
                4,
                int.MaxValue,
                null,
                false,
                null,
                false,
                null,
                null,
                false,
                "model",
                false,
                0,
                100,
                false,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                null,
                false,
                null,
                null);
        }
        // These operations own their whole schema, so none of the field checks below apply to
        // them.
        if (operation == "analyze_geometry")
        {
            return GeometryAnalysisValidation.Parse(input).Read;
        }
        if (operation == "inspect_model_history")
        {
            return ModelHistoryValidation.Parse(input);
        }
        if (operation == "get_model_variables")
        {
            return ModelVariablesValidation.Parse(input);
        }
        if (operation == "inspect_constraints")
        {
            return DocumentConstraintsValidation.Parse(input);
        }
        if (operation == "inspect_sketch_constraints")
        {
            return SketchConstraintsValidation.Parse(input);
        }
        if (operation == "get_drawing_views")
        {
            return DrawingViewsValidation.Parse(input);
        }
        if (operation == "inspect_solid_topology")
        {
            return SolidTopologyValidation.Parse(input);
        }
        if (operation == "inspect_point_cloud")
        {
            return PointCloudInspectValidation.Parse(input).Read;
        }
        if (operation == "analyze_point_cloud")
        {
            return PointCloudAnalysisValidation.Parse(input).Read;
        }
        if (operation == "get_structure" || operation == "inspect_block")
        {
            return StructureValidation.Parse(operation, input);
        }
        if (input.ValueKind != JsonValueKind.Object)
        {
            throw InputError.Create(
                "$",
                "Expected an object.",
                null);
        }

        // bridge_instance_id is accepted by every generic operation. Each operation adds its own
        // fields, so a field sent to the wrong operation is reported as unknown.
        var allowedTop = new HashSet<string>(
            StringComparer.Ordinal) { "bridge_instance_id" };
        if (operation == "get_document")
        {
            allowedTop.Add("include_view");
        }
        if (operation is "get_selection" or "query_objects" or "inspect_objects")
        {
            allowedTop.UnionWith(new[]
                { "document_id", "expected_revision" });
        }
        if (operation is "get_selection" or "query_objects")
        {
            allowedTop.UnionWith(new[] { "page_size", "cursor" });
        }
        if (operation == "query_objects")
        {
            allowedTop.UnionWith(new[]
            {
                "space", "types", "layers", "bounds",
                "text", "block_definition", "body_name",
                "summary_only"
            });
        }
        if (operation == "inspect_objects")
        {
            allowedTop.UnionWith(new[]
                { "handles", "sections", "erase_assessment" });
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Enumerating the raw properties exposes repeated names, which the TryGetProperty lookups
        // below would not reveal.
        foreach (var property in input.EnumerateObject())
        {
            if (!seen.Add(property.Name) || !allowedTop.Contains(property.Name))
            {
                throw InputError.Create(
                    "$." + property.Name,
                    "Unknown or duplicate field.",
                    null);
            }
        }
        var bridgeId = NormalizedUuid(
            "bridge_instance_id",
            false);
        // Required only for the three operations that accept it. For the rest it is already
        // rejected as unknown, so it stays null.
        var documentId = NormalizedUuid(
            "document_id",
            operation is "get_selection" or
                "query_objects" or "inspect_objects");
        // Twenty characters is the number of digits in the largest ulong.
        var expectedRevision = String(
            "expected_revision",
            20,
            false);
        // The digit-only test rejects signs and spaces. TryParse then rejects overflow such as
        // "18446744073709551616".
        if (expectedRevision != null &&
            (expectedRevision.Any(c => c is < '0' or > '9') ||
             !ulong.TryParse(
                expectedRevision,
                out _)))
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "expected_revision must be a decimal uint64 string.");
        }
        // Rewrites the value in canonical decimal form, so "007" becomes "7".
        expectedRevision = expectedRevision == null
            ? null
            : ulong.Parse(
                expectedRevision,
                CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture);
        // Read before page_size because it changes the default page size: unlimited for summaries,
        // 100 otherwise.
        var summaryOnly = false;
        if (input.TryGetProperty(
            "summary_only",
            out var summaryElement))
        {
            if (summaryElement.ValueKind is not
                (JsonValueKind.True or JsonValueKind.False))
            {
                throw new DomainException(
                    "INVALID_ARGUMENT",
                    "summary_only must be a boolean.",
                    false,
                    new
                    {
                        path = "$.summary_only"
                    });
            }
            summaryOnly = summaryElement.GetBoolean();
        }
        var pageSize = summaryOnly ? int.MaxValue : 100;
        if (input.TryGetProperty(
            "page_size",
            out var page))
        {
            // An explicit page_size overrides that default even with summary_only. TryGetInt32
            // rejects fractions and values beyond int range.
            if (page.ValueKind != JsonValueKind.Number
                || !page.TryGetInt32(out pageSize)
                || pageSize < 1)
            {
                throw InputError.Create(
                    "$.page_size",
                    "Expected a positive integer.",
                    new { min = 1, max = int.MaxValue });
            }
        }
        var space = String(
            "space",
            10,
            false);
        // Absent space defaults to "model" in the result.
        if (space != null && space is not ("model" or "paper"))
        {
            throw InputError.Create(
                "$.space",
                "Paper queries require an active sheet.",
                new[] { "model", "paper" });
        }
        // Each type must exactly match, case included, one of the names in SemanticEntityTypes.
        var types = StringList(
            "types",
            null,
            32);
        if (types != null && types.Any(t =>
                !SemanticEntityTypes.Contains(t)))
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "Unknown semantic entity type.");
        }
        var layers = StringList(
            "layers",
            null,
            255);
        // NormalizeHandle throws its own INVALID_HANDLE error for any bad entry.
        var rawHandles = StringList(
            "handles",
            null,
            16);
        var handles = rawHandles?.Select(
            NormalizeHandle)
            .ToArray();
        if (operation == "inspect_objects" &&
            handles == null)
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "handles is required.");
        }
        // Duplicates are judged after normalization, so "a" and "00A" collide as "A".
        if (handles != null && handles.Distinct().Count() !=
            handles.Length)
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "Duplicate normalized handles are not allowed.");
        }
        var includeViewProperty =
            input.TryGetProperty(
                "include_view",
                out var includeView);
        if (includeViewProperty &&
            includeView.ValueKind != JsonValueKind.True &&
            includeView.ValueKind != JsonValueKind.False)
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "include_view must be a boolean.");
        }
        var eraseProperty = input
            .TryGetProperty(
                "erase_assessment",
                out var erase);
        if (eraseProperty &&
            erase.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "erase_assessment must be a boolean.");
        }
        // Types are deduplicated and sorted ordinally. Layers are deduplicated and sorted ignoring
        // case, so "Walls" and "WALLS" keep only the first one seen. Request order therefore does
        // not change the result.
        return new Arguments(
            bridgeId, documentId, expectedRevision,
            pageSize, String("cursor", 2048, false),
            types == null ? null
                : types.Distinct().OrderBy(t => t, StringComparer.Ordinal)
                    .ToArray(),
            layers == null ? null
                : layers.Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
            handles,
            null,
            null,
            4,
            int.MaxValue,
            null,
            includeViewProperty &&
                includeView.GetBoolean(),
            null,
            false,
            null,
            null,
            false,
            space ?? "model",
            false,
            0,
            100,
            false,
            null,
            null,
            null,
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            false,
            null,
            null)
        {
            QueryBounds = Bounds(input),
            SummaryOnly = summaryOnly,
            QueryText = TextFilter(input),
            BodyName = String(
                "body_name",
                262144,
                false),
            QueryBlock = BlockFilter(input),
            DetailSections = Sections(input),
            EraseAssessment = eraseProperty &&
                erase.GetBoolean()
        };

        // Declared after the return but callable throughout the method, like the other local
        // helpers. An absent field gives null unless it is required. A present field must be a
        // string of 1 to max UTF-16 characters, so an empty string is an error, not a null.
        string? String(
            string name,
            int max,
            bool required = false)
        {
            if (!input.TryGetProperty(name, out var value))
            {
                if (required)
                {
                    throw InputError.Create(
                        "$." + name,
                        "Required field is missing.",
                        null);
                }
                return null;
            }
            if (value.ValueKind != JsonValueKind.String ||
                value.GetString() is not { Length: > 0 } text ||
                text.Length > max)
            {
                throw InputError.Create(
                    "$." + name,
                    "Expected a nonempty string.",
                    new
                    {
                        maxLength = max
                    });
            }
            return text;
        }

        // Requires the hyphenated 36-character form and returns it lowercased, so ids differing
        // only in case compare equal.
        string? NormalizedUuid(
            string name,
            bool required = false)
        {
            var value = String(name, 36, required);
            return value != null && !Guid.TryParseExact(
                value,
                "D",
                out _)
                ? throw InputError.Create(
                    "$." + name,
                    "Expected a UUID.",
                    null)
                : value?.ToLowerInvariant();
        }

        // An absent list gives null. A present one must be a nonempty array, capped in count only
        // when maxCount is given (no call here gives one). Each entry must be a string of 1 to
        // maxLength characters.
        string[]? StringList(
            string name,
            int? maxCount,
            int maxLength)
        {
            if (!input.TryGetProperty(name, out var value))
            {
                return null;
            }
            if (value.ValueKind != JsonValueKind.Array ||
                value.GetArrayLength() < 1 ||
                (maxCount.HasValue &&
                 value.GetArrayLength() > maxCount.Value))
            {
                throw new DomainException(
                    "INVALID_ARGUMENT",
                    $"{name} requires a nonempty array" +
                    (maxCount.HasValue
                        ? $" of at most {maxCount} values."
                        : "."));
            }
            // ToArray runs the checks at once, so a bad entry throws here and not where the list
            // is later used.
            return value.EnumerateArray().Select(v =>
            {
                if (v.ValueKind != JsonValueKind.String ||
                    v.GetString() is not { Length: > 0 } text ||
                    text.Length > maxLength)
                {
                    throw new DomainException(
                        "INVALID_ARGUMENT",
                        $"Invalid value in {name}.");
                }
                return text;
            }).ToArray();
        }
    }
}
