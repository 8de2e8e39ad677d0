/*
 * Builds JSON Schema fragments as JsonObject trees for the native dimension association tools: the
 * two-entry bindings array, one operation branch per action, the read shape of a stored
 * association, and the per-operation change result. The small private factories produce leaf
 * schemas, and Object combines them into closed objects. Role, snap and action lists come from
 * DimensionAssociationValidation385, so the schemas follow whatever those lists hold. A second
 * class rewrites dimension entries of an existing create-entities schema in place so that each
 * defining point can be given as a snap instead.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class DimensionAssociationSchema385
{
    /// <summary>
    /// Begins with a space because it is appended directly to other description strings. It is
    /// added only to aligned or kind-less bindings and to the associate_dimension branch.
    /// </summary>
    private const string CurrentLineEndpointScope =
        " An aligned dimension can retain native start/end associations to a whole ordinary Line in WCS XY/Z0 when set_curve_geometry changes the source endpoints. Reuse the actual source/dimension identities and inspect the retained association and measurement after the connected edit. This is a source-to-annotation dependency, not a dimension-to-source driver or a projected/nested/trans-spatial association.";

    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Integer() => new() { ["type"] = "integer" };
    /// <summary>
    /// Accepts 1 to 16 hex digits in either case, so "2a" and "2A" both match, while an empty
    /// string or 17 digits do not.
    /// </summary>
    private static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };

    /// <summary>
    /// Accepts exactly 64 hex digits, so a shorter or longer token fails validation instead of
    /// being truncated.
    /// </summary>
    private static JsonObject Token() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{64}$"
    };

    private static JsonObject Array(JsonNode item) => new()
    {
        ["type"] = "array",
        ["items"] = item
    };

    /// <summary>
    /// Wraps the item in anyOf with a null type, so the value may be either the item shape or JSON
    /// null.
    /// </summary>
    private static JsonObject Nullable(JsonNode item) => new()
    {
        ["anyOf"] = new JsonArray(item, new JsonObject
        {
            ["type"] = "null"
        })
    };

    /// <summary>
    /// Each string becomes its own JsonValue in the enum array. An empty input produces an empty
    /// enum, which no value can satisfy.
    /// </summary>
    private static JsonObject Choice(IEnumerable<string> values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values
            .Select(value => JsonValue.Create(value))
            .ToArray())
    };

    /// <summary>
    /// Every field passed here is listed in required, and additionalProperties is false. Callers
    /// that want optional members add them to the properties object afterwards, which allows them
    /// without requiring them.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields)
        {
            properties[field.Name] = field.Schema;
            required.Add(field.Name);
        }

        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    /// <summary>
    /// A coordinate triple: exactly three numbers, for example [10, 5, 0].
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 3,
        ["maxItems"] = 3,
        ["items"] = new JsonObject
        {
            ["type"] = "number"
        }
    };

    /// <summary>
    /// The kind narrows the role enum. "aligned" or "rotated" gives xline1/xline2, "radial" gives
    /// center/chord, and "diametric" gives chord/far_chord. Null or any other string, such as
    /// "linear", falls through to the full Roles list.
    /// </summary>
    internal static JsonObject Bindings(string? kind = null)
    {
        var roles = kind is "aligned" or "rotated"
            ? new[] { "xline1", "xline2" }
            : kind == "radial"
                ? new[] { "center", "chord" }
                : kind == "diametric"
                    ? new[] { "chord", "far_chord" }
                    : DimensionAssociationValidation385.Roles;
        var schema = Array(Object(
            ("role", Choice(roles)),
            ("source_handle", Handle()),
            ("snap", Choice(DimensionAssociationValidation385.Snaps))));
        // The minItems and maxItems bounds together fix the array at exactly two bindings.
        schema["minItems"] = 2;
        schema["maxItems"] = 2;
        schema["description"] =
            "The two actual defining roles, each once. Sources are committed ordinary local Line/Circle/Arc/open Polyline in the same drawing space, WCS XY/Z0. start/end select whole-curve ends; midpoint is a whole Line midpoint; center is Circle/Arc; quadrants select a whole Circle. Radial uses center+curve point of one Circle/Arc; diametric uses opposite Circle quadrants. Coordinates must already match the selected native snaps. No viewport/projected DrawingView alias, nested/Xref path, inferred Polyline segment marker or coordinate-only association.";
        // Operations calls Bindings() with no kind, so the associate branch also receives the Line
        // endpoint note. Rotated, radial and diametric bindings do not.
        if (kind is null or "aligned")
            schema["description"] = schema["description"]!.GetValue<string>() + CurrentLineEndpointScope;
        return schema;
    }

    /// <summary>
    /// Produces one closed object per action, in the order of Actions. The const operation field
    /// lets a oneOf or anyOf wrapper tell the branches apart. Every branch requires exactly one
    /// handle and a 64-digit token.
    /// </summary>
    internal static JsonArray Operations()
    {
        var operations = new JsonArray();
        foreach (var action in DimensionAssociationValidation385.Actions)
        {
            var handles = Array(Handle());
            handles["minItems"] = 1;
            handles["maxItems"] = 1;
            var fields = new List<(string Name, JsonNode Schema)>
            {
                ("operation", new JsonObject { ["const"] = action }),
                ("handles", handles),
                ("association_token", Token())
            };

            // Added before Object runs, so bindings is required for associate_dimension.
            if (action == "associate_dimension")
                fields.Add(("bindings", Bindings()));

            var operation = Object(fields.ToArray());
            // Added after Object runs, so bindings is allowed but not required for updates;
            // omitting it means refreshing from the retained snaps.
            if (action == "update_dimension_association")
            {
                var bindings = Bindings();
                bindings["description"] =
                    "Optional explicit replacement for both current roles. Each snap identifies a committed local whole curve in the same space. Read both roles and the fresh association_token first.";
                operation["properties"]!["bindings"] = bindings;
            }

            // Any action other than associate or update receives the detach text.
            operation["description"] = action == "associate_dimension"
                ? "Bind one existing aligned/rotated/radial/diametric native dimension to its actual local source snaps using DimAssoc/OsnapPointRef. Read geometry.association and supply its fresh non-null association_token. Defining points must already match sources; no manual coordinate substitute is created. Existing active or retained inactive association storage is not overwritten. For a new dimension, the same optional associations array is available on its basic create_entities branch."
                : action == "update_dimension_association"
                    ? "Refresh an active native dimension from its retained source snaps. Supply both bindings to retarget that same dimension and DimAssoc to explicit replacement snaps. The measurement follows the new points. Use validate_only before replacing a dimensioned edge; inspect the measured dimension before retiring the old edge."
                : "Detach the existing supported active native dimension association with RemoveAssociativity. Actual source geometry, current measured definition, style/text and unrelated owned data remain. Native inactive association storage may remain observed; no manual purge or source erasure is performed.";
            // All branches share this suffix. The Line endpoint scope is appended only for
            // associate_dimension, after the shared text.
            operation["description"] = operation["description"]!.GetValue<string>() +
                " Use a dedicated batch with distinct dimension targets. Field-bearing/annotative/trans-spatial/special-snap/projected or unclassified owned paths have an explicit unavailable reason. Undo/rollback is uncertain; pending/unknown never means success or rollback." +
                (action == "associate_dimension" ? CurrentLineEndpointScope : "");
            operations.Add(operation);
        }

        return operations;
    }

    /// <summary>
    /// One stored object-snap point. osnap_type is limited to these five names, and both the stored
    /// and the evaluated positions are triples.
    /// </summary>
    private static JsonObject PointRead() => Object(
        ("role", Text()),
        ("source_handle", Handle()),
        ("osnap_type", Choice([
            "ModeStartpoint",
            "ModeEnd",
            "ModeMid",
            "ModeCenter",
            "ModeQuad"
        ])),
        ("point", Point()),
        ("evaluated_point", Point()),
        ("near_point_parameter", new JsonObject { ["type"] = "number" }));

    /// <summary>
    /// One of the three shapes allowed under Read's points field. It carries association_handle and
    /// rotated_type, which the AssociationRead shape lacks.
    /// </summary>
    private static JsonObject PointsRead() => Object(
        ("association_handle", Handle()),
        ("owner_handle", Nullable(Handle())),
        ("dimension_handle", Handle()),
        ("flags", Integer()),
        ("trans_spatial", Bool()),
        ("rotated_type", Text()),
        ("points", Array(PointRead())));

    /// <summary>
    /// Only role, enabled and stored are required. The six members added below are optional, so a
    /// slot that cannot be evaluated can leave them out.
    /// </summary>
    private static JsonObject SlotRead()
    {
        var schema = Object(
            ("role", Text()),
            ("enabled", Bool()),
            ("stored", Nullable(Bool())));
        var properties = schema["properties"]!.AsObject();
        properties["source_path"] = Array(Nullable(Handle()));
        properties["subentity_type"] = Text();
        properties["osnap_type"] = Text();
        properties["evaluated_point"] = Nullable(Point());
        properties["evaluation_unavailable_reason"] = Nullable(Text());
        properties["unavailable_reason"] = Text();
        return schema;
    }

    private static JsonObject AssociationRead()
    {
        return Object(
            ("owner_handle", Nullable(Handle())),
            ("dimension_handle", Handle()),
            ("flags", Integer()),
            ("slots", Array(SlotRead())));
    }

    /// <summary>
    /// Because each alternative under points is closed and requires its own fields, an object
    /// matches only the shape whose field set it carries. For example, an object holding only a
    /// null association_handle matches emptyPath alone. oneOf then rejects any value that fits more
    /// than one shape.
    /// </summary>
    internal static JsonObject Read()
    {
        var emptyPath = Object(
            ("association_handle", new JsonObject { ["type"] = "null" }));
        var schema = Object(
            ("association_token", Nullable(Token())),
            ("association_handle", Nullable(Handle())),
            ("active", Nullable(Bool())),
            ("points", Nullable(new JsonObject
            {
                ["oneOf"] = new JsonArray(emptyPath, PointsRead(), AssociationRead())
            })),
            ("source_handles", Nullable(Array(Handle()))),
            ("editing_unavailable_reason", Nullable(Text())),
            ("scope", Text()));
        // These three properties are added after Object, so a read may omit binding_state and the
        // notification fields.
        schema["properties"]!["binding_state"] = Choice([
            "no_native_dimassoc",
            "active_native_dimassoc",
            "inactive_native_dimassoc",
            "partial_native_dimassoc",
            "unavailable"]);
        // The links object requires all six fields, and each source_reverse_links entry pairs one
        // source handle with its count.
        schema["properties"]!["notification_links"] = Nullable(Object(
            ("association_handle", Handle()),
            ("dimension_handle", Handle()),
            ("owner_handle", Nullable(Handle())),
            ("owned_by_dimension", Bool()),
            ("dimension_reverse_count", Integer()),
            ("source_reverse_links", Array(Object(
                ("source_handle", Handle()),
                ("count", Integer()))))));
        schema["properties"]!["notification_unavailable_reason"] = Nullable(Text());
        schema["description"] =
            "Stored DimAssoc flags, whole source paths, object snaps and their current evaluated points. A same-Circle diameter can retain one active quadrant chord (flags 1). Its opposite end is available in geometry.definition.far_chord_point. " +
            "A fresh token identifies supported local association storage. The reader observes resident manager anchors and readable owned records by identity and ownership. Inactive storage and partial point masks are reported separately.";
        return schema;
    }

    /// <summary>
    /// The caller supplies the dimension_ref schema, so the shape of that reference is decided
    /// outside this class. All six fields are required.
    /// </summary>
    internal static JsonObject Change(JsonNode reference) => Object(
        ("operation_index", Integer()),
        ("dimension_ref", reference),
        ("association_token", Token()),
        ("association_handle", Nullable(Handle())),
        ("source_handles", Array(Handle())),
        ("warnings", Array(Text())));
}

/// <summary>
/// Changes the caller's array in place and returns nothing. Entries that are not supported
/// dimension branches are left untouched.
/// </summary>
internal static class DimensionCreateSnapSchema
{
    internal static void Apply(JsonArray entities)
    {
        foreach (var entity in entities.OfType<JsonObject>())
        {
            var properties = entity["properties"]!.AsObject();
            // Only branches whose type is the constant "Dimension" are processed.
            if (properties["type"]?["const"]?.GetValue<string>() != "Dimension") continue;
            var kind = properties["kind"]?["const"]?.GetValue<string>();
            // A branch whose kind is missing or unsupported by DimensionCreateSnaps keeps its
            // literal-only point fields.
            if (kind is null || !DimensionCreateSnaps.Supports(kind)) continue;

            // Each defining role of the kind gets its own snap alternative, addressed by the field
            // name derived from that role.
            foreach (var role in DimensionCreateSnaps.Roles(kind))
                NativeCurveSnapSchema.WithPointAlternative(entity, DimensionCreateSnaps.Field(role));
            // If the entry had no description, the C# string concatenation treats null as empty,
            // so the result is just the appended sentence.
            entity["description"] = entity["description"]?.GetValue<string>() +
                " Each coordinate can instead use its matching _snap field. Supply exactly one literal or snap per point. Snaps resolve existing geometry once in the requested active space, require WCS XY/Z0, and do not add persistent associations. All ordinary dimension geometry and explicit associations are checked after resolution.";
        }
    }
}
