/*
 * Reads, fingerprints and edits native MLeaderStyle objects and the MLeader entities that point at
 * them. Values and Metadata turn a style into JSON, and Capture hashes the result into a SHA-256
 * token. ReadProperties returns a compact view plus that token, or an error message in place of
 * both. An edit runs in three steps. Resolve checks the token and the style's scope, then records
 * current defaults, the dictionary inventory and the affected leaders. Preview clones the style,
 * strips the reactors the clone borrowed and assigns the requested changes. Apply re-verifies
 * everything, performs the create or the edit, and checks each observable result against the
 * recorded state. Every step calls the shared cancel callback and feeds what it builds to a
 * ModelInventoryBudget.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Wire = NanoCAD.Contracts.Wire;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Colors;

namespace NanoCADBridge;

internal static class CadMLeaderStyleWriter337
{
    /// <summary>
    /// Central guard for the whole class: it throws a non-retryable DomainException whose code
    /// defaults to UNSUPPORTED_MLEADER_STYLE. The DoesNotReturnIf(false) attribute lets nullable
    /// flow analysis treat the checked condition as true on the lines after a call.
    /// </summary>
    private static void Need(
        [DoesNotReturnIf(false)] bool value,
        string message,
        string code = "UNSUPPORTED_MLEADER_STYLE")
    {
        if (!value) throw new DomainException(code, message, retryable: false);
    }

    /// <summary>
    /// A null ObjectId becomes JSON null. Any other id becomes its handle string passed through
    /// Validation.NormalizeHandle, so every handle written into snapshots, tokens and comparisons
    /// in this class goes through the same conversion.
    /// </summary>
    private static string? Id(ObjectId id) =>
        id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString())!;

    /// <summary>
    /// Every stored double read from a style, template or leader goes through this check. A NaN or
    /// infinite value stops the read with INVALID_GEOMETRY instead of being serialized or hashed.
    /// </summary>
    private static double N(double value)
    {
        Need(double.IsFinite(value),
            "Native style contains nonfinite stored defaults.",
            "INVALID_GEOMETRY");
        return value;
    }

    /// <summary>
    /// Turns a point into an [X, Y, Z] array, checking each coordinate for finiteness through N.
    /// </summary>
    private static double[] P(Point3d p) => [N(p.X), N(p.Y), N(p.Z)];

    /// <summary>
    /// Same as P, but for direction vectors such as normals and text directions.
    /// </summary>
    private static double[] V(Vector3d p) => [N(p.X), N(p.Y), N(p.Z)];

    /// <summary>
    /// Compares two values by their serialized text under Wire.Json. Equality is therefore textual:
    /// the property order and number formatting must match, and two nulls compare equal because
    /// both serialize as "null".
    /// </summary>
    private static bool Exact(object? a, object? b) =>
        JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);

    /// <summary>
    /// Checks a native text value before it is stored. The string must be well-formed UTF-16 and
    /// must encode to at most 8 MiB of UTF-8 (8 × 1024 × 1024 = 8,388,608 bytes). The value is
    /// returned unchanged.
    /// </summary>
    private static string Text(string value, Action cancel)
    {
        cancel();
        try
        {
            // The count is discarded; it exists only because a strict encoder with
            // throwOnInvalidBytes throws EncoderFallbackException on a lone surrogate.
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true)
                .GetByteCount(value);
            // By this point the string is known to be well-formed, so the lenient Encoding.UTF8
            // count equals the strict one. A DomainException thrown here is not caught by the
            // EncoderFallbackException handler below.
            Need(Encoding.UTF8.GetByteCount(value) <= 8 * 1024 * 1024,
                "Native style text exceeds the actual8MiB snapshot budget.",
                "RESPONSE_LIMIT_EXCEEDED");
        }
        catch (EncoderFallbackException)
        {
            // Malformed text is rejected outright instead of being replaced, so no token or
            // snapshot is ever computed from altered text.
            throw new DomainException("UNSUPPORTED_MLEADER_STYLE",
                "Native template text contains malformed Unicode; no normalized token is produced.",
                retryable: false);
        }
        return value;
    }

    /// <summary>
    /// The method label is chosen in order: by-layer, by-block, ACI, true color, and otherwise the
    /// raw ColorMethod name. The aci field is filled only for ACI colors and the rgb field only for
    /// true colors. Example: true color 255,0,0 gives {method:"true_color", aci:null,
    /// rgb:[255,0,0]}.
    /// </summary>
    private static object ColorValue(Color color) =>
        new
        {
            method = color.IsByLayer ? "by_layer" :
                color.IsByBlock ? "by_block" :
                color.IsByAci ? "aci" :
                color.IsByColor ? "true_color" : color.ColorMethod.ToString(),
            aci = color.IsByAci ? color.ColorIndex : (int?)null,
            rgb = color.IsByColor
                ? new int[] { color.Red, color.Green, color.Blue }
                : null,
        };

    /// <summary>
    /// Returns the leader's MText only when it is absent or not database-resident (null ObjectId).
    /// Both callers wrap the result in using, so a resident object, which this code would then
    /// dispose, is refused with API_EXCEPTION.
    /// </summary>
    private static MText? OwnedText(MLeader leader, Action cancel)
    {
        cancel();
        var text = leader.MText;
        Need(text == null || text.ObjectId.IsNull,
            "MLeader.MText returned a resident wrapper; native ownership is unresolved.",
            "API_EXCEPTION");
        return text;
    }

    /// <summary>
    /// Serializes the style's default MText template, or returns null when the style has none. The
    /// returned anonymous object becomes the default_mtext field of Values, which Compact,
    /// VerifyValues and Coverage later read by property name.
    /// </summary>
    private static object? DefaultText(MLeaderStyle style, Action cancel)
    {
        cancel();
        MText? text = style.DefaultMText;
        if (text == null) return null;
        // A resident template is refused because the using block below disposes the template.
        Need(text.ObjectId.IsNull,
            "DefaultMText getter returned a resident template; no ownership/disposal is assumed.",
            "API_EXCEPTION");
        // The template, its two colors and its XData buffer are all disposed when this block ends,
        // so every native value must be read inside it.
        using (text)
        using (var color = text.Color)
        using (var background = text.BackgroundFillColor)
        using (ResultBuffer? buffer = text.XData)
        {
            // One budget collects each XData row and each column height as they are read. A
            // separate budget at the end covers the finished object.
            var sourceInventory = new ModelInventoryBudget(cancel);
            object[]? xdata = buffer == null
                ? null
                : NativeOwnedMetadata.Buffer(buffer, cancel,
                    item => sourceInventory.Add(item));
            // When there are no columns, the width, gutter, auto-height and flow fields are
            // emitted as null instead of being read.
            var columns = text.ColumnType != ColumnType.NoColumns;
            // Only the three listed column kinds are accepted; any other native kind stops the
            // read.
            Need(text.ColumnType is ColumnType.NoColumns or ColumnType.StaticColumns or
                    ColumnType.DynamicColumns,
                "Native default template column kind is unsupported.",
                "UNSUPPORTED_MLEADER_STYLE");
            var heights = new List<double>();
            int? count = null;
            // Only static columns carry per-column heights. Example: three static columns give
            // column_count 3 and three heights. Dynamic columns leave the count null and the
            // heights empty.
            if (text.ColumnType == ColumnType.StaticColumns)
            {
                int rows = text.ColumnCount;
                // A negative count is refused; otherwise the height loop below would not run and a
                // wrong count would be stored.
                Need(rows >= 0, "Native default template column count is invalid.",
                    "INVALID_GEOMETRY");
                count = rows;
                for (int i = 0; i < rows; i++)
                {
                    cancel();
                    double height = N(text.GetColumnHeight(i));
                    sourceInventory.Add(height);
                    heights.Add(height);
                }
            }
            // The contents are checked for Unicode and size before plain_text is derived from
            // them, so the decoder only sees validated text.
            string contents = Text(text.Contents, cancel);
            cancel();
            string plain = MTextContent.PlainText(contents);
            cancel();
            var transparency = text.BackgroundTransparency;
            // Field names here are looked up by name elsewhere, for example has_fields,
            // column_type, contents, plain_text, text_style_handle, direction, attachment and
            // color. The height field is filled only for dynamic columns without auto height, the
            // one case where a fixed height applies.
            var value = new
            {
                contents,
                plain_text = plain,
                has_fields = text.HasFields,
                text_style_handle = Id(text.TextStyleId),
                text_height = N(text.TextHeight),
                width = N(text.Width),
                location = P(text.Location),
                normal = V(text.Normal),
                direction = V(text.Direction),
                attachment = text.Attachment.ToString(),
                line_spacing_factor = N(text.LineSpacingFactor),
                line_spacing_style = text.LineSpacingStyle.ToString(),
                flow_direction = text.FlowDirection.ToString(),
                color = ColorValue(color),
                background_fill = new
                {
                    enabled = text.BackgroundFill,
                    use_drawing_color = text.UseBackgroundColor,
                    scale_factor = N(text.BackgroundScaleFactor),
                    color = ColorValue(background),
                    transparency = new
                    {
                        alpha = transparency.Alpha,
                        by_alpha = transparency.IsByAlpha,
                        by_layer = transparency.IsByLayer,
                        by_block = transparency.IsByBlock,
                    },
                },
                column_type = text.ColumnType.ToString(),
                column_width = columns ? N(text.ColumnWidth) : (double?)null,
                column_gutter = columns ? N(text.ColumnGutterWidth) : (double?)null,
                auto_height = columns ? text.ColumnAutoHeight : (bool?)null,
                flow_reversed = columns ? text.ColumnFlowReversed : (bool?)null,
                column_count = count,
                column_heights = heights.ToArray(),
                height = text.ColumnType == ColumnType.DynamicColumns
                         && !text.ColumnAutoHeight
                    ? N(text.Height)
                    : (double?)null,
                extension_handle = Id(text.ExtensionDictionary),
                xdata,
            };
            // A fresh budget measures the whole assembled template once it is complete.
            new ModelInventoryBudget(cancel).Add(value);
            return value;
        }
    }

    /// <summary>
    /// Builds the full JSON record of a style's stored defaults, including the default template.
    /// Capture hashes this record, Compact takes a subset of it, and VerifyValues and Apply compare
    /// it before and after an edit.
    /// </summary>
    internal static JsonElement Values(
        MLeaderStyle style,
        Action cancel)
    {
        cancel();
        // The three colors are native wrappers; using disposes them when the method returns, after
        // ColorValue has copied their contents.
        using var line = style.LeaderLineColor;
        using var textColor = style.TextColor;
        using var block = style.BlockColor;
        // The property names in this object are read back by name in Compact, VerifyValues,
        // Coverage and Apply. Renaming one breaks those GetProperty calls with
        // KeyNotFoundException.
        var values = Wire.Element(new
        {
            text_style_handle = Id(style.TextStyleId),
            text_height = N(style.TextHeight),
            arrow_size = N(style.ArrowSize),
            landing_gap = N(style.LandingGap),
            dogleg_length = N(style.DoglegLength),
            enable_landing = style.EnableLanding,
            enable_dogleg = style.EnableDogleg,
            scale = N(style.Scale),
            leader_linetype_handle = Id(style.LeaderLineTypeId),
            leader_lineweight_hundredth_mm = (int)style.LeaderLineWeight,
            leader_color = ColorValue(line),
            text_color = ColorValue(textColor),
            arrow_symbol_handle = Id(style.ArrowSymbolId),
            content_type = style.ContentType.ToString(),
            annotative = style.Annotative.ToString(),
            leader_line_type = style.LeaderLineType.ToString(),
            text_alignment = style.TextAlignmentType.ToString(),
            text_angle_type = style.TextAngleType.ToString(),
            text_attachment_direction = style.TextAttachmentDirection.ToString(),
            text_attachment_type = style.TextAttachmentType.ToString(),
            text_attachment_left = style.GetTextAttachmentType(
                LeaderDirectionType.LeftLeader).ToString(),
            text_attachment_right = style.GetTextAttachmentType(
                LeaderDirectionType.RightLeader).ToString(),
            text_align_always_left = style.TextAlignAlwaysLeft,
            enable_frame_text = style.EnableFrameText,
            extend_leader_to_text = style.ExtendLeaderToText,
            break_size = N(style.BreakSize),
            max_leader_segments_points = style.MaxLeaderSegmentsPoints,
            first_segment_angle_constraint = style.FirstSegmentAngleConstraint.ToString(),
            second_segment_angle_constraint = style.SecondSegmentAngleConstraint.ToString(),
            draw_leader_order_type = style.DrawLeaderOrderType.ToString(),
            draw_mleader_order_type = style.DrawMLeaderOrderType.ToString(),
            block_handle = Id(style.BlockId),
            block_color = ColorValue(block),
            block_rotation = N(style.BlockRotation),
            block_scale = new[] { N(style.BlockScale.X), N(style.BlockScale.Y), N(style.BlockScale.Z) },
            enable_block_rotation = style.EnableBlockRotation,
            enable_block_scale = style.EnableBlockScale,
            block_connection_type = style.BlockConnectionType.ToString(),
            default_mtext = DefaultText(style, cancel),
        });
        // The completed element is measured once by a new budget before it is returned.
        new ModelInventoryBudget(cancel).Add(values);
        return values;
    }

    /// <summary>
    /// Records an object's identity and attachments: its handle, owner, extension dictionary, field
    /// flag, XData, sorted persistent reactors and, optionally, owned metadata. With includeOwned
    /// set to false, owned is an empty array instead of a capture.
    /// </summary>
    private static JsonElement Metadata(
        DBObject item,
        Transaction tr,
        Action cancel,
        bool includeOwned = true)
    {
        using ResultBuffer? xdata = item.XData;
        using ObjectIdCollection reactors = item.GetPersistentReactorIds();
        var budget = new ModelInventoryBudget(cancel);
        var links = new List<string>();
        // Each reactor handle is budgeted and collected. The handles are sorted ordinally below,
        // so the snapshot, and any token made from it, does not depend on the order of the reactor
        // collection.
        foreach (ObjectId id in reactors)
        {
            cancel();
            budget.Add(Id(id));
            links.Add(Id(id)!);
        }
        var value = Wire.Element(new
        {
            handle = Id(item.ObjectId),
            owner_handle = Id(item.OwnerId),
            extension_handle = Id(item.ExtensionDictionary),
            has_fields = item.HasFields,
            xdata = xdata == null ? null : NativeOwnedMetadata.Buffer(
                xdata,
                cancel,
                row => budget.Add(row)),
            reactors = links.OrderBy(link => link,
                StringComparer.Ordinal).ToArray(),
            owned = includeOwned
                ? NativeOwnedMetadata.Capture(item, tr, cancel)
                : Wire.Element(Array.Empty<object>()),
        });
        new ModelInventoryBudget(cancel).Add(value);
        return value;
    }

    /// <summary>
    /// Hashes {name, values, metadata} as UTF-8 JSON with SHA-256 into 64 uppercase hex characters.
    /// Changing the name, any default, the template, XData or any reactor changes the token.
    /// Resolve compares it with the client's token; VerifySource and Apply compare it with
    /// Before.Token.
    /// </summary>
    private static Snapshot Capture(MLeaderStyle style, Transaction tr, Action cancel)
    {
        JsonElement values = Values(style, cancel);
        JsonElement metadata = Metadata(style, tr, cancel);
        var value = Wire.Element(new { name = style.Name, values, metadata });
        new ModelInventoryBudget(cancel).Add(value);
        string token = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
        return new(values, metadata, token);
    }

    /// <summary>
    /// Reduces Values to the fields that ReadProperties reports. Twenty-three scalar fields are
    /// copied, and the default template is replaced by its field flag, column type and UTF-8 byte
    /// length, so the read result never carries the template text itself.
    /// </summary>
    private static JsonElement Compact(JsonElement values)
    {
        var row = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (string name in new[]
        {
            "text_style_handle","text_height","arrow_size","landing_gap",
            "dogleg_length","enable_landing","enable_dogleg","scale",
            "leader_linetype_handle","leader_lineweight_hundredth_mm",
            "leader_color","text_color","arrow_symbol_handle","content_type",
            "annotative","leader_line_type","text_alignment","text_angle_type",
            "text_attachment_direction","text_attachment_type",
            "text_attachment_left","text_attachment_right",
            "enable_frame_text",
        })
            row.Add(name, values.GetProperty(name).Clone());
        JsonElement template = values.GetProperty("default_mtext");
        // A missing template stays null. A present template keeps only three summary values.
        row.Add("default_mtext", template.ValueKind == JsonValueKind.Null
            ? template.Clone()
            : Wire.Element(new
            {
                has_fields = template.GetProperty("has_fields").GetBoolean(),
                column_type = template.GetProperty("column_type").GetString()!,
                contents_utf8_bytes = Encoding.UTF8.GetByteCount(
                    template.GetProperty("contents").GetString()!),
            }));
        return Wire.Element(row);
    }

    /// <summary>
    /// Produces the read-side description of one style. Only cancellation escapes as an exception.
    /// Any other failure becomes a message, and the values and token are then null.
    /// </summary>
    internal static NanoCAD.Contracts.MLeaderStyleRead337 ReadProperties(
        MLeaderStyle style,
        string name,
        Database db,
        Transaction tr,
        Action cancel)
    {
        // A name containing '|' is reported as not standard. The third constructor argument
        // further requires an exact MLeaderStyle owned by this database's MLeaderStyle dictionary.
        bool standardName = !name.Contains('|');
        bool localStandard = style.GetType() == typeof(MLeaderStyle)
            && style.OwnerId == db.MLeaderStyleDictionaryId;
        // Marks the style that is the database's current MLeader style.
        bool current = style.ObjectId == db.MLeaderstyle;
        try
        {
            // Capture runs before SourceScope, but both must succeed before any values are
            // reported. A style that is out of scope still reaches the catch below and is
            // described there with a message.
            Snapshot snap = Capture(style, tr, cancel);
            SourceScope(style, db, tr, cancel);
            JsonElement template = snap.Values.GetProperty("default_mtext");
            // A template with fields is refused here, matching the same refusal in Resolve.
            Need(template.ValueKind == JsonValueKind.Null ||
                    !template.GetProperty("has_fields").GetBoolean(),
                "Field-bearing default template requires its owning adapter.",
                "UNSUPPORTED_MLEADER_STYLE");
            // The last argument is true only when the style has no extension dictionary.
            return new(
                "MLeaderStyle",
                standardName,
                localStandard && standardName,
                current,
                Compact(snap.Values),
                new(snap.Token),
                null,
                CadNativeStyleLifecycle352.Describe(
                    style, db, tr, cancel),
                style.ExtensionDictionary.IsNull);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so the general handler below never turns it into a read
            // message.
            throw;
        }
        catch (Exception ex)
        {
            // Domain errors keep their code and message. Any other exception is reduced to its
            // type name.
            string message = ex is DomainException domain
                ? $"{domain.Error.code}: {domain.Error.message}"
                : $"Native complete editing metadata unavailable: {ex.GetType().Name}";
            return new(
                "MLeaderStyle",
                standardName,
                localStandard && standardName,
                current,
                null,
                null,
                message,
                CadNativeStyleLifecycle352.Describe(
                    style, db, tr, cancel),
                null);
        }
    }

    /// <summary>
    /// Gathers the rules that make a style editable. It must be an exact, resident MLeaderStyle of
    /// this database, owned by the MLeaderStyle dictionary. It must have an ordinary name, MText
    /// content, not be annotative and have no fields. Each persistent reactor must be unique and be
    /// either the owning dictionary or an ordinary MLeader using the style. Finally, the dictionary
    /// name must map back to this style.
    /// </summary>
    private static void SourceScope(MLeaderStyle style, Database db, Transaction tr,
        Action cancel)
    {
        Need(style.GetType() == typeof(MLeaderStyle) &&
                style.Database == db &&
                !style.ObjectId.IsNull && style.OwnerId == db.MLeaderStyleDictionaryId,
            "Use an exact resident local native MLeaderStyle.", "STYLE_UNAVAILABLE");
        // Runtime memberwise subtypes are rejected above because they may add
        // state this exact managed schema cannot expose or validate.
        Need(BlockWriteValidation.OrdinaryName(style.Name) &&
                style.ContentType == ContentType.MTextContent &&
                style.Annotative != AnnotativeStates.True &&
                !style.HasFields,
            "This default editor retains ordinary non-annotative MText-content styles without fields.",
            "UNSUPPORTED_MLEADER_STYLE");
        using ObjectIdCollection dependents = style.GetPersistentReactorIds();
        // The same reactor appearing twice is refused instead of being silently merged.
        var unique = new HashSet<ObjectId>();
        foreach (ObjectId dependent in dependents)
        {
            cancel();
            Need(unique.Add(dependent), "Native style has a repeated persistent dependency.",
                "UNSUPPORTED_MLEADER_STYLE");
            // The owning dictionary's reactor is accepted and the loop moves to the next reactor.
            if (CadNativeStyleDependencies349.OwningDictionary(style, style.Name, dependent,
                db.MLeaderStyleDictionaryId, db, tr, cancel))
                continue;
            // An MLeader reactor is accepted only when it is live, points back at this style and
            // is accepted as an ordinary consumer.
            if (!dependent.IsNull && dependent.IsValid && !dependent.IsErased &&
                !dependent.IsEffectivelyErased &&
                tr.GetObject(dependent, OpenMode.ForRead) is MLeader leader &&
                leader.MLeaderStyle == style.ObjectId &&
                CadNativeStyleDependencies349.OrdinaryConsumer(leader,
                    typeof(MLeader), db, tr, cancel))
                continue;
            // Any reactor not accepted above stops the check with a descriptive exception.
            throw DependencyFailure(style, dependent, db, tr, cancel);
        }
        // The final check proves that the name index still resolves to this same object.
        var dictionary = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
        Need(dictionary.Contains(style.Name) && dictionary.GetAt(style.Name) == style.ObjectId,
            "Native style name index/owner is inconsistent.", "STYLE_UNAVAILABLE");
    }

    /// <summary>
    /// Builds the exception but does not throw it; SourceScope throws it. The reason starts as
    /// null, invalid, erased or unclassified, and the object is opened only when the reactor is
    /// live.
    /// </summary>
    private static DomainException DependencyFailure(MLeaderStyle style, ObjectId reactor,
        Database db, Transaction tr, Action cancel)
    {
        cancel();
        bool valid = !reactor.IsNull && reactor.IsValid && !reactor.IsErased &&
            !reactor.IsEffectivelyErased;
        DBObject? entry = valid ? tr.GetObject(reactor, OpenMode.ForRead) : null;
        string reason = reactor.IsNull ? "null" :
            !reactor.IsValid ? "invalid" :
            !valid ? "erased" :
            "unclassified_native_dependency";
        // Refines the reason. An MLeaderStyle dictionary reactor, or an exact MLeader of this same
        // database using this style, gets a more specific label.
        if (entry is DBDictionary && reactor == db.MLeaderStyleDictionaryId)
            reason = "style_dictionary_owner";
        else if (entry is MLeader leader && entry.GetType() == typeof(MLeader) &&
            leader.MLeaderStyle == style.ObjectId &&
            entry.Database?.UnmanagedObject == db.UnmanagedObject)
        {
            // The owner is opened only when its id is live; otherwise it is treated as absent.
            ObjectId ownerId = entry.OwnerId;
            DBObject? owner = ownerId.IsNull || !ownerId.IsValid || ownerId.IsErased ||
                ownerId.IsEffectivelyErased
                ? null
                : tr.GetObject(ownerId, OpenMode.ForRead);
            // An ordinary local block owner is labelled as a consumer that needs its adapter,
            // because this path is reached only after OrdinaryConsumer has refused the leader. Any
            // other owner is labelled unclassified.
            reason = owner is BlockTableRecord b &&
                b.GetType() == typeof(BlockTableRecord) &&
                b.OwnerId == db.BlockTableId &&
                !b.IsDependent && !b.IsFromExternalReference && !b.IsFromOverlayReference
                    ? "ordinary_local_mleader_consumer_requires_owning_adapter"
                    : "mleader_consumer_with_unclassified_owner";
        }
        cancel(); // descriptor is tiny; no recursive owner/layout/metadata expansion.
        // The descriptor carries only the handle, type name, owner handle and reason, not the
        // object's contents.
        var descriptor = Wire.Element(new
        {
            reactor_handle = reactor.IsNull || !reactor.IsValid ? null : Id(reactor),
            type = entry?.GetType().FullName,
            owner_handle = entry is null || ReferenceEquals(entry, null) ? null : Id(entry.OwnerId),
            reason
        });
        // A descriptor longer than 2048 bytes of JSON is replaced by the reason and a fixed detail
        // text.
        if (JsonSerializer.SerializeToUtf8Bytes(descriptor, Wire.Json).Length > 2048)
            descriptor = Wire.Element(new { reason, detail = "Native dependency descriptor exceeds diagnostic byte allowance." });
        // The descriptor appears both inside the message text and as the exception's structured
        // data.
        return new DomainException("UNSUPPORTED_MLEADER_STYLE",
            "Unclassified persistent style dependencies require their owning adapter. " +
            descriptor.GetRawText(), retryable: false, descriptor);
    }

    /// <summary>
    /// Records the document's current layer, text style, dimension style, table style, MLeader
    /// style, tile mode and current space. Resolve stores this record, and VerifySource and Apply
    /// require it to be unchanged.
    /// </summary>
    private static JsonElement Defaults(Database db) =>
        Wire.Element(new
        {
            clayer = Id(db.Clayer),
            mleading_text_style = Id(db.Textstyle),
            layout_dimension_style = Id(db.Dimstyle),
            table_style = Id(db.Tablestyle),
            mleader_style = Id(db.MLeaderstyle),
            tilemode = db.TileMode,
            current_space = Id(db.CurrentSpaceId),
        });

    /// <summary>
    /// Lists the dictionary's name/handle rows in enumeration order. VerifySource compares the
    /// lists directly, which depends on that order; Apply compares them after SortedRows.
    /// </summary>
    private static JsonElement Inventory(ObjectId dictionaryId, Transaction tr, Action cancel)
    {
        var values = new List<object>();
        var inventory = new ModelInventoryBudget(cancel);
        var dictionary = (DBDictionary)tr.GetObject(dictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry entry in dictionary)
        {
            cancel();
            var row = new { name = entry.Key, handle = Id(entry.Value)! };
            inventory.Add(row);
            values.Add(row);
        }
        return Wire.Element(values);
    }

    /// <summary>
    /// Resolves a handle and requires an exact record of the given type, owned by the given table,
    /// not dependent, with no '|' in its name. Resolve calls it to fail early, and Assign calls it
    /// again to get the id it writes.
    /// </summary>
    private static ObjectId Reference(string? handle, Type type, ObjectId owner,
        Database db, Transaction tr)
    {
        ObjectId id = CadStructureWriter.Find(db, handle);
        DBObject value = tr.GetObject(id, OpenMode.ForRead);
        Need(value.GetType() == type && value.OwnerId == owner &&
                value is SymbolTableRecord row && !row.IsDependent &&
                !row.Name.Contains('|'),
            "Select an existing local native font/linetype record.", "STYLE_UNAVAILABLE");
        return id;
    }

    /// <summary>
    /// Reads one leader's effective presentation under the same field names as Values, so Apply can
    /// compare each field with the style's own value. For MText content the text style comes from
    /// the owned MText when present; otherwise it comes from the leader.
    /// </summary>
    internal static JsonElement Effective(MLeader leader, Action cancel)
    {
        cancel();
        using var line = leader.LeaderLineColor;
        using var text = leader.TextColor;
        using MText? owned = leader.ContentType == ContentType.MTextContent
            ? OwnedText(leader, cancel)
            : null;
        return Wire.Element(new
        {
            text_style_handle = Id(owned?.TextStyleId ?? leader.TextStyleId),
            text_height = N(leader.TextHeight),
            arrow_size = N(leader.ArrowSize),
            landing_gap = N(leader.LandingGap),
            dogleg_length = N(leader.DoglegLength),
            enable_landing = leader.EnableLanding,
            enable_dogleg = leader.EnableDogleg,
            scale = N(leader.Scale),
            leader_linetype_handle = Id(leader.LeaderLineTypeId),
            leader_lineweight_hundredth_mm = (int)leader.LeaderLineWeight,
            leader_color = ColorValue(line),
            text_color = ColorValue(text),
            enable_frame_text = leader.EnableFrameText,
            text_alignment = leader.TextAlignmentType.ToString(),
            text_angle_type = leader.TextAngleType.ToString(),
            text_attachment_direction = leader.TextAttachmentDirection.ToString(),
            text_attachment_type = leader.TextAttachmentType.ToString(),
            text_attachment_left = leader.GetTextAttachmentType(
                LeaderDirectionType.LeftLeader).ToString(),
            text_attachment_right = leader.GetTextAttachmentType(
                LeaderDirectionType.RightLeader).ToString(),
        });
    }

    /// <summary>
    /// Returns either an entry or a warning, never both. Only cancellation propagates.
    /// </summary>
    internal static
        (NanoCAD.Contracts.MLeaderStyleLeaderRead337? entry, string? warning)
        TryReadLeaderProperties(MLeader leader,
        NanoCAD.Contracts.EntitySummary summary, Action cancel)
    {
        try
        {
            cancel();
            // A leader with a null style link yields a STYLE_UNAVAILABLE warning instead of an
            // entry.
            Need(!leader.MLeaderStyle.IsNull,
                "Native leader has no resolved style link.", "STYLE_UNAVAILABLE");
            // The reference reuses the summary's bridge and document ids but points at the style's
            // handle.
            return (new NanoCAD.Contracts.MLeaderStyleLeaderRead337(
                new NanoCAD.Contracts.EntityRef(summary.@ref.bridge_instance_id,
                    summary.@ref.document_id, Id(leader.MLeaderStyle)),
                Effective(leader, cancel),
                false), null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            string warning = ex is DomainException domain
                ? $"{domain.Error.code}: {domain.Error.message}"
                : $"Native leader style read unavailable: {ex.GetType().Name}";
            return (null, warning);
        }
    }

    /// <summary>
    /// Serializes the layout-related state of a leader's embedded MText, together with its
    /// extension handle and XData. The column rules are the same as in DefaultText. The MText
    /// itself is not disposed here; the caller owns it.
    /// </summary>
    internal static object EmbeddedText(MText text, Action cancel)
    {
        using var background = text.BackgroundFillColor;
        using ResultBuffer? buffer = text.XData;
        var sourceInventory = new ModelInventoryBudget(cancel);
        object[]? xdata = buffer == null
            ? null
            : NativeOwnedMetadata.Buffer(buffer, cancel,
                item => sourceInventory.Add(item));
        var transparency = text.BackgroundTransparency;
        Need(text.ColumnType is ColumnType.NoColumns or ColumnType.StaticColumns or
                ColumnType.DynamicColumns,
            "Native embedded MText column kind is unsupported.",
            "UNSUPPORTED_MLEADER_STYLE");
        bool columns = text.ColumnType != ColumnType.NoColumns;
        int? count = null;
        var heights = new List<double>();
        if (text.ColumnType == ColumnType.StaticColumns)
        {
            int rows = text.ColumnCount;
            Need(rows >= 0, "Native embedded MText column count is invalid.",
                "INVALID_GEOMETRY");
            count = rows;
            for (int i = 0; i < rows; i++)
            {
                cancel();
                double height = N(text.GetColumnHeight(i));
                sourceInventory.Add(height);
                heights.Add(height);
            }
        }
        var value = new
        {
            normal = V(text.Normal),
            direction = V(text.Direction),
            attachment = text.Attachment.ToString(),
            line_spacing_factor = N(text.LineSpacingFactor),
            line_spacing_style = text.LineSpacingStyle.ToString(),
            flow_direction = text.FlowDirection.ToString(),
            background_fill = new
            {
                enabled = text.BackgroundFill,
                use_drawing_color = text.UseBackgroundColor,
                scale_factor = N(text.BackgroundScaleFactor),
                color = ColorValue(background),
                transparency = new
                {
                    alpha = transparency.Alpha,
                    by_alpha = transparency.IsByAlpha,
                    by_layer = transparency.IsByLayer,
                    by_block = transparency.IsByBlock,
                },
            },
            columns = new
            {
                type = text.ColumnType.ToString(),
                auto_height = columns ? text.ColumnAutoHeight : (bool?)null,
                flow_reversed = columns ? text.ColumnFlowReversed : (bool?)null,
                width = columns ? N(text.ColumnWidth) : (double?)null,
                gutter_width = columns ? N(text.ColumnGutterWidth) : (double?)null,
                count,
                heights = heights.ToArray(),
                height = text.ColumnType == ColumnType.DynamicColumns &&
                    !text.ColumnAutoHeight ? N(text.Height) : (double?)null,
            },
            extension_handle = Id(text.ExtensionDictionary),
            xdata,
        };
        new ModelInventoryBudget(cancel).Add(value);
        return value;
    }

    /// <summary>
    /// Captures one leader fully enough for Apply to prove which parts changed. It returns the
    /// preserved JSON, the effective values, a layout capture, the decoded visible text and the raw
    /// contents.
    /// </summary>
    internal static Consumer ConsumerState(MLeader leader, Transaction tr, Action cancel)
    {
        // Only exact MLeaders with MText content, no fields and annotation scale disabled are
        // accepted.
        Need(leader.GetType() == typeof(MLeader) &&
                leader.ContentType == ContentType.MTextContent &&
                !leader.HasFields && !leader.EnableAnnotationScale,
                "Used style includes a leader requiring its field/context/content adapter.",
                "UNSUPPORTED_MLEADER_STYLE");
        using MText? text = OwnedText(leader, cancel);
        // The MText must exist and have no fields; the text! below relies on this check.
        Need(text != null && !text.HasFields,
                "Used native leader field content requires its owning adapter.",
                "UNSUPPORTED_MLEADER_STYLE");
        var leaders = new List<object>(); var leaderBudget = new ModelInventoryBudget(cancel);
        // Walks every leader and every leader line, recording its indexes, its vertex count and
        // its vertices.
        foreach (int leaderIndex in leader.GetLeaderIndexes())
            foreach (int line in leader.GetLeaderLineIndexes(leaderIndex))
            {
                cancel();
                int count = leader.VerticesCount(line);
                Need(count >= 0, "Native leader vertex count is invalid.",
                    "INVALID_GEOMETRY");
                var geometry = new List<double[]>(); var inventory = new ModelInventoryBudget(cancel);
                // With more than one vertex, the last vertex is not read. Example: a count of 3
                // reads vertices 0 and 1 but still reports vertex_count 3. A count of 1 reads one
                // vertex, and 0 reads none.
                int topologyCount = count > 1 ? count - 1 : count;
                for (int index = 0; index < topologyCount; index++)
                { cancel(); double[] point = P(leader.GetVertex(line, index)); inventory.Add(point); geometry.Add(point); }
                object item = new { leader_index = leaderIndex, line_index = line, vertex_count = count, vertices = geometry };
                leaderBudget.Add(item); leaders.Add(item);
            }
        // This element becomes Consumer.Preserved. It holds the identity, style link, contents,
        // embedded layout, stored properties, metadata and leader geometry, and Apply compares it
        // whole.
        var element = Wire.Element(new
        {
            handle = Id(leader.ObjectId),
            owner_handle = Id(leader.OwnerId),
            style_handle = Id(leader.MLeaderStyle),
            normal = V(leader.Normal),
            content_type = leader.ContentType.ToString(),
            contents = Text(text!.Contents, cancel),
            embedded = EmbeddedText(text, cancel),
            stored_properties = EntityAdapter.StoredProperties(leader),
            metadata = Metadata(leader, tr, cancel),
            leaders,
        });
        // The raw contents pass through Text again, and the decoded form is derived from them. The
        // visible result becomes Consumer.Plain and the raw text becomes Consumer.Raw.
        string plain = Text(text.Contents, cancel);
        cancel();
        string visible = MTextContent.PlainText(plain);
        cancel();
        new ModelInventoryBudget(cancel).Add(element);
        return new Consumer(leader.ObjectId, element,
            Effective(leader, cancel), CadMLeaderStyleConsumerLayout349.Capture(leader, text, cancel),
            visible, plain);
    }

    /// <summary>
    /// Scans every live block table record for MLeaders linked to the style. A linked leader whose
    /// owner is not the record it was found in, or that OrdinaryConsumer refuses, fails the whole
    /// scan instead of being skipped.
    /// </summary>
    private static
        Consumer[]
        Consumers(ObjectId style, Database db, Transaction tr, Action cancel)
    {
        var values = new List<Consumer>(); var inventory = new ModelInventoryBudget(cancel);
        foreach (ObjectId owner in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            cancel(); if (owner.IsErased || owner.IsEffectivelyErased) continue;
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(owner, OpenMode.ForRead))
            {
                cancel(); if (id.IsErased || id.IsEffectivelyErased) continue;
                var leader = tr.GetObject(id, OpenMode.ForRead) as MLeader; if (leader is null || leader.MLeaderStyle != style) continue;
                Need(leader.OwnerId == owner &&
                        CadNativeStyleDependencies349.OrdinaryConsumer(leader,
                            typeof(MLeader), db, tr, cancel),
                        "A referring MLeader has custom/external/inconsistent ownership; its owning adapter is required.",
                        "UNSUPPORTED_MLEADER_STYLE");
                var value = ConsumerState(leader, tr, cancel);
                // The budget measures a summary of each consumer; the full Consumer is what gets
                // collected.
                inventory.Add(new
                {
                    preserved = value.Preserved,
                    effective = value.Effective,
                    preview_layout = value.PreviewLayout,
                    plain_visible_text = value.Plain,
                });
                values.Add(value);
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// The same scan as Consumers, but it records only identity, style link, stored properties and
    /// identity metadata, without reading content. It is used when creating a style to prove that
    /// the base style's users are left alone.
    /// </summary>
    private static
        BorrowedConsumer[] Borrowed(ObjectId style, Database db,
        Transaction tr, Action cancel)
    {
        var values = new List<BorrowedConsumer>();
        var inventory = new ModelInventoryBudget(cancel);
        foreach (ObjectId owner in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            cancel();
            if (owner.IsErased || owner.IsEffectivelyErased) continue;
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(owner, OpenMode.ForRead))
            {
                cancel();
                if (id.IsErased || id.IsEffectivelyErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not MLeader leader ||
                    leader.MLeaderStyle != style) continue;
                Need(leader.OwnerId == owner &&
                        CadNativeStyleDependencies349.OrdinaryConsumer(leader,
                            typeof(MLeader), db, tr, cancel),
                    "A borrowed style consumer lacks its actual exact local owner/style binding.",
                    "UNSUPPORTED_MLEADER_STYLE");
                var state = Wire.Element(new
                {
                    handle = Id(id),
                    owner_handle = Id(leader.OwnerId), style_handle = Id(leader.MLeaderStyle),
                    content_type = leader.ContentType.ToString(),
                    annotative = leader.EnableAnnotationScale,
                    normal = V(leader.Normal),
                    stored_properties = EntityAdapter.StoredProperties(leader),
                    metadata = CadNativeStyleIdentityMetadata352.Metadata(
                        leader, db, tr, cancel),
                    content_scope = "actual_consumer_identity_style_link_properties_and_readable_owned_metadata; content_layout_fields_context_and_opaque_native_internals_not_read_for_style_copy",
                });
                inventory.Add(state);
                values.Add(new(id, state));
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// Reports whether the MText contents contain an inline font switch: a backslash, then F or f,
    /// then a ';' reached before any '\\', '{' or '}'. Example: "\\fArial;x" gives true, while
    /// "\\F{x" gives false. The Length - 1 bound keeps contents[++i] inside the string.
    /// </summary>
    private static bool Inline(string contents, Action cancel)
    {
        for (int i = 0; i < contents.Length - 1; i++)
        {
            cancel();
            if (contents[i] != '\\') continue;
            char command = contents[++i];
            if (command is 'F' or 'f')
            {
                for (int j = i + 1; j < contents.Length; j++)
                {
                    cancel();
                    if (contents[j] == ';') return true;
                    if (contents[j] is '\\' or '{' or '}') break;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Turns font coverage doubts into warnings. A null id, or an SHX, big-font or blank-typeface
    /// style, yields a warning only. Otherwise the font is required to be available and then to
    /// cover the visible text. Glyph failures are downgraded to warnings only when inline fonts
    /// exist or the caller marked the text uncertain.
    /// </summary>
    private static void Font(ObjectId id, string? plain, string raw, Transaction tr,
        Action cancel, List<string> warnings, bool uncertain = false)
    {
        if (id.IsNull)
        {
            warnings.Add("MLEADER_FONT_COVERAGE_UNVERIFIED: Native default font is unresolved; review rendered text.");
            return;
        }
        var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
        if (style.IsShapeFile || !string.IsNullOrEmpty(style.BigFontFileName) ||
            string.IsNullOrWhiteSpace(style.Font.TypeFace))
        {
            warnings.Add("MLEADER_FONT_COVERAGE_UNVERIFIED: SHX/big-font coverage requires its native font adapter; review rendered text.");
            return;
        }
        bool hasInline = Inline(raw, cancel);
        try
        {
            // An empty string checks only that the font is usable, before any glyph check runs.
            FontCoverage.Require(tr, id, string.Empty);
            cancel();
            // A null plain text means the decoded form is unknown, so only a warning is added and
            // no glyph check runs.
            if (plain is null)
            {
                warnings.Add("MLEADER_VISIBLE_TEXT_UNVERIFIED: Retained raw MText cannot be fully decoded by the safe content decoder; raw format codes are not treated as engineering glyphs. Review rendered text.");
                return;
            }
            // A FONT_GLYPHS_MISSING error thrown here propagates and fails the operation unless
            // the filter below applies.
            FontCoverage.Require(tr, id, plain);
        }
        catch (DomainException ex) when (ex.Error.code == "FONT_CHECK_UNAVAILABLE" ||
                                         ((hasInline || uncertain) && ex.Error.code == "FONT_GLYPHS_MISSING"))
        {
            warnings.Add($"{ex.Error.code}: Changed MLeader default font coverage is not fully verified for retained inline/unknown override runs; review rendered text.");
        }
        // The provenance warning is added whenever inline runs or uncertainty exist, even after a
        // successful glyph check.
        if (hasInline || uncertain)
            warnings.Add("MLEADER_FONT_PROVENANCE_UNVERIFIED: Visible text/base-font checks do not prove retained inline fonts or an equal-valued explicit override mask; inspect actual rendered text.");
    }

    /// <summary>
    /// The first step of an edit. It finds the style, checks its scope and the client's token,
    /// validates the target name and any referenced records, and records current defaults,
    /// dictionary inventory and affected leaders. An edit records the used consumers; a create
    /// records the borrowed ones.
    /// </summary>
    internal static Resolved Resolve(NanoCAD.Contracts.StructureWriteArguments args,
        NanoCAD.Contracts.MLeaderStyleEdit337 edit, Database db, Transaction tr, Action cancel)
    {
        cancel();
        ObjectId source = CadStructureWriter.Find(db, edit.SourceHandle);
        var style = tr.GetObject(source, OpenMode.ForRead) as MLeaderStyle;
        Need(style != null, "Expected a native MLeaderStyle base/target.", "STYLE_UNAVAILABLE");
        // Scope is checked before Capture, so an out-of-scope style never reaches the token
        // comparison.
        SourceScope(style!, db, tr, cancel);
        Snapshot before = Capture(style!, tr, cancel);
        // A mismatch means the style changed since the client read it, and the client must read it
        // again.
        Need(before.Token == edit.SourceToken,
            "Native style changed; refresh its complete editing.style_token.", "STYLE_STATE_CHANGED");
        var dictionary = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
        bool create = edit.Operation == "create_mleader_style";
        // A create targets the new name from the request; an edit keeps the source's existing
        // name.
        string? target = create ? edit.Name : style!.Name;
        if (create)
        {
            // A create never replaces an existing dictionary entry.
            Need(!dictionary.Contains(target!), "MLeaderStyle creation does not overwrite an existing name.", "STYLE_EXISTS");
            // A base style with an extension dictionary cannot be used to create a new style.
            Need(style!.ExtensionDictionary.IsNull, "Creating a base-owned extension dictionary needs its native ownership-cloning adapter.", "UNSUPPORTED_MLEADER_STYLE");
        }
        else Need(style!.Name == edit.ExpectedName, "Native style name differs from expected_name.", "STYLE_NAME_MISMATCH");
        JsonElement template = before.Values.GetProperty("default_mtext");
        Need(template.ValueKind == JsonValueKind.Null || !template.GetProperty("has_fields").GetBoolean(),
            "Field-bearing default template requires its owning adapter.", "UNSUPPORTED_MLEADER_STYLE");
        // The requested text style and linetype are checked here so that bad handles fail before
        // Preview or Apply run.
        string? targetStyle = edit.Properties.TextStyleHandle;
        if (targetStyle != null)
            _ = Reference(targetStyle, typeof(TextStyleTableRecord),
                db.TextStyleTableId, db, tr);
        string? dash = edit.Properties.LeaderLinetypeHandle;
        if (dash != null)
            _ = Reference(dash, typeof(LinetypeTableRecord),
                db.LinetypeTableId, db, tr);
        // SourceName stores the source's current name and Name stores the target name. Consumers
        // is empty for a create and BorrowedConsumers is empty for an edit.
        return new(edit, db.MLeaderStyleDictionaryId, source, style!.Name,
            target!, new(args.BridgeId, args.DocumentId, edit.SourceHandle), before,
            Defaults(db), Inventory(db.MLeaderStyleDictionaryId, tr, cancel),
            create ? [] : Consumers(source, db, tr, cancel),
            create ? Borrowed(source, db, tr, cancel) : []);
    }

    /// <summary>
    /// Repeats every Resolve-time observation and requires equality: the scope, the name, the
    /// token, the current defaults, the inventory in its original order, the borrowed leaders, and
    /// for an edit each used leader's preserved, effective and layout state.
    /// </summary>
    private static void VerifySource(Resolved source, Database db, Transaction tr, Action cancel)
    {
        var style = (MLeaderStyle)tr.GetObject(source.Source, OpenMode.ForRead);
        SourceScope(style, db, tr, cancel);
        Need(style.Name == source.SourceName && Capture(style, tr, cancel).Token == source.Before.Token &&
                Exact(source.Defaults, Defaults(db)) &&
                Exact(source.Inventory, Inventory(source.Dictionary, tr, cancel)),
            "Native source style/inventory/current defaults changed before apply.", "STYLE_STATE_CHANGED");
        VerifyBorrowed(source, db, tr, cancel);
        // A create has no used consumers to compare; the borrowed leaders were already compared
        // above.
        if (source.Edit.Operation == "create_mleader_style") return;
        Consumer[] currentConsumers = Consumers(source.Source, db, tr, cancel);
        // The count check first catches added or removed leaders. The lookup by id below then
        // catches a leader replaced by a different one.
        Need(currentConsumers.Length == source.Consumers.Length,
            "Used leader inventory changed before style apply.", "STYLE_STATE_CHANGED");
        var currentByHandle = currentConsumers.ToDictionary(value => value.Id);
        foreach (Consumer old in source.Consumers)
        {
            cancel();
            Need(currentByHandle.TryGetValue(old.Id, out Consumer? now) &&
                 Exact(old.Preserved, now.Preserved) &&
                 Exact(old.Effective, now.Effective) &&
                 Exact(old.PreviewLayout, now.PreviewLayout),
                "Used leader state changed before style apply.", "STYLE_STATE_CHANGED");
        }
    }

    /// <summary>
    /// Applies only to a create. The base style's borrowed leaders must be the same set with
    /// identical recorded state. ToDictionary throws if the same id appears twice.
    /// </summary>
    private static void VerifyBorrowed(Resolved source, Database db, Transaction tr,
        Action cancel)
    {
        if (source.Edit.Operation != "create_mleader_style") return;
        var borrowedByHandle = Borrowed(source.Source, db, tr, cancel).ToDictionary(value => value.Id);
        Need(borrowedByHandle.Count == source.BorrowedConsumers.Length,
            "Borrowed base-style leader inventory changed.", "STYLE_STATE_CHANGED");
        foreach (BorrowedConsumer borrowed in source.BorrowedConsumers)
        {
            cancel();
            Need(borrowedByHandle.TryGetValue(borrowed.Id, out BorrowedConsumer? now) &&
                    Exact(borrowed.State, now.State),
                "Native style clone changed a borrowed base leader's identity/style link/properties/readable owned metadata.",
                "STYLE_STATE_CHANGED");
        }
    }

    private static JsonElement DetachBorrowed(MLeaderStyle clone, Resolved source,
        Database db, Transaction tr, Action cancel)
    {
        JsonElement expectedMetadata = Metadata(clone, tr, cancel, includeOwned: false);
        var baseStyle = (MLeaderStyle)tr.GetObject(source.Source, OpenMode.ForRead);
        var authorized = new HashSet<ObjectId>();
        if (CadNativeStyleDependencies349.OwningDictionary(baseStyle, baseStyle.Name,
            source.Dictionary, source.Dictionary, db, tr, cancel))
            authorized.Add(source.Dictionary);
        foreach (BorrowedConsumer borrowed in source.BorrowedConsumers) { cancel(); authorized.Add(borrowed.Id); }
        foreach (Consumer consumer in source.Consumers) { cancel(); authorized.Add(consumer.Id); }
        using ObjectIdCollection detached = clone.GetPersistentReactorIds();
        var remove = new List<ObjectId>();
        var removed = new HashSet<ObjectId>();
        foreach (ObjectId id in detached)
        {
            cancel();
            Need(authorized.Contains(id) && removed.Add(id),
                "Detached MLeaderStyle clone contains an unclassified/repeated borrowed reactor.",
                "API_EXCEPTION");
            remove.Add(id);
        }
        foreach (ObjectId id in remove)
        {
            cancel();
            clone.RemovePersistentReactor(id);
        }
        JsonElement after = Metadata(clone, tr, cancel, includeOwned: false);
        var normalized = JsonNode.Parse(expectedMetadata.GetRawText())!;
        normalized["reactors"] = new JsonArray();
        bool creationOwnershipRetained = source.Edit.Operation != "create_mleader_style" ||
            after.GetProperty("extension_handle").ValueKind == JsonValueKind.Null;
        Need(Exact(Wire.Element(normalized), after) &&
                !after.GetProperty("has_fields").GetBoolean() &&
                Exact(after.GetProperty("xdata"),
                    source.Before.Metadata.GetProperty("xdata")) &&
                creationOwnershipRetained,
            "Detached MLeaderStyle changed non-reactor metadata or retained unclassified create ownership.",
            "API_EXCEPTION");
        VerifySource(source, db, tr, cancel);
        return after;
    }

    /// <summary>
    /// Writes each requested property that is not null onto the style, calling cancel before each
    /// write. Unknown enum names make Enum.Parse throw. The left and right side types are written
    /// after the common type, so a side-specific value is the last one written for that side.
    /// </summary>
    private static void Assign(MLeaderStyle s, NanoCAD.Contracts.MLeaderStyleChanges337 p,
        Database db, Transaction tr, Action cancel)
    {
        // Side attachment edits are accepted only while the style attaches text horizontally. A
        // request without such edits passes whatever the direction.
        Need(p is not null && p.TextAttachmentType is null &&
            p.TextAttachmentLeft is null && p.TextAttachmentRight is null ||
            s.TextAttachmentDirection == TextAttachmentDirection.AttachmentHorizontal,
            "Common side attachment editing applies to the actual horizontal MText attachment direction; vertical direction is retained.",
            "OUT_OF_SCOPE");
        if (p.EnableFrameText is { } frame) { cancel(); s.EnableFrameText = frame; }
        if (p.TextAlignment is not null) { cancel(); s.TextAlignmentType = Enum.Parse<TextAlignmentType>(p.TextAlignment); }
        if (p.TextAngleType is not null) { cancel(); s.TextAngleType = Enum.Parse<TextAngleType>(p.TextAngleType); }
        if (p.TextAttachmentType is not null) { cancel(); s.TextAttachmentType = Enum.Parse<TextAttachmentType>(p.TextAttachmentType); }
        if (p.TextAttachmentLeft is not null) { cancel(); s.SetTextAttachmentType(Enum.Parse<TextAttachmentType>(p.TextAttachmentLeft), LeaderDirectionType.LeftLeader); }
        if (p.TextAttachmentRight is not null) { cancel(); s.SetTextAttachmentType(Enum.Parse<TextAttachmentType>(p.TextAttachmentRight), LeaderDirectionType.RightLeader); }
        if (p.TextStyleHandle is not null) { cancel(); s.TextStyleId = Reference(p.TextStyleHandle, typeof(TextStyleTableRecord), db.TextStyleTableId, db, tr); }
        if (p.TextHeight is { } h) { cancel(); s.TextHeight = h; }
        if (p.ArrowSize is { } a) { cancel(); s.ArrowSize = a; }
        if (p.LandingGap is { } g) { cancel(); s.LandingGap = g; }
        if (p.DoglegLength is { } d) { cancel(); s.DoglegLength = d; }
        if (p.EnableLanding is { } land) { cancel(); s.EnableLanding = land; }
        if (p.EnableDogleg is { } dogleg) { cancel(); s.EnableDogleg = dogleg; }
        if (p.Scale is { } scale) { cancel(); s.Scale = scale; }
        // The requested lineweight integer is cast straight to LineWeight, matching the
        // hundredths-of-a-millimetre field name in Values.
        if (p.LeaderLineweight is { } weight) { cancel(); s.LeaderLineWeight = (LineWeight)weight; }
        if (p.LeaderLinetypeHandle is not null) { cancel(); s.LeaderLineTypeId = Reference(p.LeaderLinetypeHandle, typeof(LinetypeTableRecord), db.LinetypeTableId, db, tr); }
        // Each native color is built, assigned and disposed within its statement.
        if (p.LeaderColorAci is not null || p.LeaderColorRgb is not null) { cancel(); using Color c = NativeColor(p.LeaderColorAci, p.LeaderColorRgb); s.LeaderLineColor = c; }
        if (p.TextColorAci is not null || p.TextColorRgb is not null) { cancel(); using Color c = NativeColor(p.TextColorAci, p.TextColorRgb); s.TextColor = c; }
    }

    /// <summary>
    /// RGB takes precedence when both are given. Otherwise the ACI index is used, so callers must
    /// pass at least one of the two, as every call here does.
    /// </summary>
    private static Color NativeColor(int? aci, NanoCAD.Contracts.RgbColor? rgb) =>
        rgb is null ? Color.FromColorIndex(ColorMethod.ByAci, (short)aci!.Value)
            : Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue);

    /// <summary>
    /// Proves that only requested fields changed. It copies the before values, overwrites each
    /// requested field and requires the result to equal the after values exactly. The template
    /// fields affected by style changes are first replaced with their observed after values, once
    /// each is shown to be acceptable.
    /// </summary>
    private static void VerifyValues(JsonElement before, JsonElement after,
        NanoCAD.Contracts.MLeaderStyleChanges337 edit)
    {
        // Readback checks here are deliberately limited to explicit whole-property
        // copies; they do not infer scalar renormalization or protected mask restoration.
        var expected = JsonNode.Parse(before.GetRawText())!;
        // A null argument means the field was not requested, so the expected copy keeps its before
        // value.
        void set(string field, object? value)
        {
            if (value is not null)
                expected[field] = JsonSerializer.SerializeToNode(value, Wire.Json);
        }
        // True when a field was requested and its style value actually changed.
        bool DiffersAndRequested(string field, object? request) =>
            request is not null &&
            !Exact(before.GetProperty(field), after.GetProperty(field));
        set("enable_frame_text", edit.EnableFrameText);
        set("text_alignment", edit.TextAlignment);
        set("text_angle_type", edit.TextAngleType);
        set("text_attachment_type", edit.TextAttachmentType);
        set("text_attachment_left", edit.TextAttachmentType);
        set("text_attachment_right", edit.TextAttachmentType);
        set("text_attachment_type", edit.TextAttachmentLeft);
        set("text_attachment_left", edit.TextAttachmentLeft);
        set("text_attachment_right", edit.TextAttachmentRight);
        set("text_style_handle", edit.TextStyleHandle);
        set("text_height", edit.TextHeight);
        set("arrow_size", edit.ArrowSize);
        set("landing_gap", edit.LandingGap);
        set("dogleg_length", edit.DoglegLength);
        set("enable_landing", edit.EnableLanding);
        set("enable_dogleg", edit.EnableDogleg);
        set("scale", edit.Scale);
        set("leader_linetype_handle", edit.LeaderLinetypeHandle);
        set("leader_lineweight_hundredth_mm", edit.LeaderLineweight);
        // Expected colors are built with the same NativeColor and ColorValue used on readback, so
        // a matching color serializes to the same text.
        if (edit.LeaderColorAci is not null || edit.LeaderColorRgb is not null)
        { using var c = NativeColor(edit.LeaderColorAci, edit.LeaderColorRgb); set("leader_color", ColorValue(c)); }
        if (edit.TextColorAci is not null || edit.TextColorRgb is not null)
        { using var c = NativeColor(edit.TextColorAci, edit.TextColorRgb); set("text_color", ColorValue(c)); }
        JsonNode? existing = expected["default_mtext"];
        JsonObject? template = existing as JsonObject;
        // Template adjustments apply only when the template exists both before and after.
        if (template is not null && after.GetProperty("default_mtext").ValueKind != JsonValueKind.Null)
        {
            JsonElement current = after.GetProperty("default_mtext");
            // The template field must keep its prior value or equal the requested style value.
            // Whichever it holds is copied into the expected record, so both outcomes pass the
            // final comparison.
            void preserveContextual(string field, object requested)
            {
                JsonElement oldValue = current.GetProperty(field);
                JsonElement priorTemplate = before.GetProperty("default_mtext").GetProperty(field);
                Need(Exact(oldValue, priorTemplate) || Exact(oldValue, Wire.Element(requested)),
                    "Native template default must retain its prior value or the exact requested style value.",
                    "NATIVE_STYLE_MISMATCH");
                template[field] = JsonNode.Parse(oldValue.GetRawText());
            }
            if (edit.TextStyleHandle is not null)
                preserveContextual("text_style_handle", edit.TextStyleHandle);
            if (edit.TextHeight is not null)
                preserveContextual("text_height", edit.TextHeight.Value);
            if (edit.TextColorAci is not null || edit.TextColorRgb is not null)
            {
                using var color = NativeColor(edit.TextColorAci, edit.TextColorRgb);
                preserveContextual("color", ColorValue(color));
            }
            // When the angle type really changed, the template's direction may follow it and is
            // taken from the after values.
            if (DiffersAndRequested("text_angle_type", edit.TextAngleType))
                template["direction"] = JsonNode.Parse(
                    current.GetProperty("direction").GetRawText());
            // The template's attachment may follow a real change in alignment or in either side
            // attachment. Example: a common type of "X" counts for both the left and the right
            // side.
            if (DiffersAndRequested("text_alignment", edit.TextAlignment) ||
                DiffersAndRequested("text_attachment_left",
                    edit.TextAttachmentType ?? edit.TextAttachmentLeft) ||
                DiffersAndRequested("text_attachment_right",
                    edit.TextAttachmentType ?? edit.TextAttachmentRight))
                template["attachment"] = JsonNode.Parse(
                    current.GetProperty("attachment").GetRawText());
        }
        // Any difference left over is an unrequested change, or a requested value that did not
        // read back, and fails the operation.
        Need(Exact(Wire.Element(expected), after),
            "Native style setter changed unrequested stored defaults/template or failed requested readback.", "NATIVE_STYLE_MISMATCH");
    }

    /// <summary>
    /// Runs font checks only when the request names a text style that differs from the recorded
    /// one. It checks the new font itself, the default template when its style changed, and the
    /// leaders that inherited the old style.
    /// </summary>
    private static void Coverage(Resolved source, MLeaderStyle prepared, Transaction tr,
        Action cancel, List<string> warnings)
    {
        if (source.Edit.Properties.TextStyleHandle is null) return;
        string? style = Id(prepared.TextStyleId);
        if (style == source.Before.Values.GetProperty("text_style_handle").GetString()) return;
        ObjectId id = prepared.TextStyleId;
        // Passing empty strings checks that the font is usable without checking any glyphs.
        Font(id, string.Empty, string.Empty, tr, cancel, warnings);
        JsonElement snapshot = Values(prepared, cancel);
        JsonElement defaultText = snapshot.GetProperty("default_mtext");
        JsonElement oldDefault = source.Before.Values.GetProperty("default_mtext");
        // The template is checked only when it names a text style and that style differs from the
        // old template's, or when there was no old template.
        if (defaultText.ValueKind != JsonValueKind.Null &&
            defaultText.GetProperty("text_style_handle").ValueKind == JsonValueKind.String &&
            (oldDefault.ValueKind == JsonValueKind.Null ||
             !Exact(defaultText.GetProperty("text_style_handle"),
                oldDefault.GetProperty("text_style_handle"))))
        {
            // The prepared style can be a detached clone; when its Database is null, the source
            // style's database is used.
            Database styleDb = ((DBObject)prepared).Database ?? tr.GetObject(
                source.Source, OpenMode.ForRead).Database;
            Font(CadStructureWriter.Find(styleDb,
                    defaultText.GetProperty("text_style_handle").GetString()),
                defaultText.GetProperty("plain_text").GetString(),
                defaultText.GetProperty("contents").GetString()!,
                tr, cancel, warnings);
        }
        JsonElement oldEffective = source.Before.Values.GetProperty("text_style_handle");
        foreach (Consumer consumer in source.Consumers)
        {
            cancel();
            // A leader whose effective style already differed from the old style default is
            // treated as an override and skipped. When the old default was null, every leader is
            // checked.
            if (oldEffective.ValueKind != JsonValueKind.Null &&
                !Exact(consumer.Effective.GetProperty("text_style_handle"), oldEffective))
                continue;
            Font(id, consumer.Plain, consumer.Raw, tr, cancel, warnings,
                uncertain: true);
        }
    }

    /// <summary>
    /// Rehearses the edit on a detached clone of the source style: the clone must be a fresh exact
    /// MLeaderStyle with no identity, owner or extension dictionary, it loses the reactors it
    /// borrowed from the source, and then takes the requested properties. For a creation this clone
    /// is the style that Apply posts; for a defaults edit it only proves the values.
    /// </summary>
    internal static MLeaderStyle Preview(Resolved source, Transaction tr, Database db,
        List<DBObject> owned, Action cancel)
    {
        // The source is re-verified before cloning, so the clone is made from the state that
        // Resolve recorded.
        VerifySource(source, db, tr, cancel);
        var style = (MLeaderStyle)tr.GetObject(source.Source, OpenMode.ForRead);
        cancel();
        // Clone must return a new, detached MLeaderStyle that is neither the source nor any object
        // already in owned.
        var raw = style.Clone();
        Need(!ReferenceEquals(raw, style) && raw is DBObject, "Native style clone returned its source or no database object.", "API_EXCEPTION");
        var clone = (DBObject)raw;
        Need(clone.ObjectId.IsNull && clone.OwnerId.IsNull && clone.UnmanagedObject != IntPtr.Zero &&
                clone.UnmanagedObject != style.UnmanagedObject && owned.All(item => item.UnmanagedObject != clone.UnmanagedObject),
            "Native MLeaderStyle clone is a resident/source/owned alias.", "API_EXCEPTION");
        // The clone is added to owned before the type check below, so the list still holds it if
        // that check throws.
        owned.Add(clone);
        Need(clone.GetType() == typeof(MLeaderStyle) && clone.ExtensionDictionary.IsNull,
            "Native MLeaderStyle clone is not an exact detached style without owned dictionaries.", "API_EXCEPTION");
        var prepared = (MLeaderStyle)clone;
        // Every reactor copied from the source is removed, so the clone does not claim the
        // source's dependents.
        using (ObjectIdCollection borrowed = prepared.GetPersistentReactorIds())
            foreach (ObjectId reactor in borrowed) { cancel(); prepared.RemovePersistentReactor(reactor); }
        // The requested changes are written onto the detached clone.
        Assign(prepared, source.Edit.Properties, db, tr, cancel);
        return prepared;
    }

    internal static NanoCAD.Contracts.StructureChange Apply(int index, Resolved source,
        MLeaderStyle prepared, Transaction tr, Database db, NanoCAD.Ipc.WriteJob job,
        List<string>? warnings = null)
    {
        // Everything is re-verified first; any change since Resolve stops the apply before a
        // write.
        VerifySource(source, db, tr, job.CheckCancellation);
        // Warnings start from the copy carried on Resolved and are appended to the caller's list
        // only at the end.
        var localWarnings = new List<string>(source.Warnings);
        Coverage(source, prepared, tr, job.CheckCancellation, localWarnings);
        bool create = source.Edit.Operation == "create_mleader_style";
        MLeaderStyle target; JsonArray expectedInventory;
        if (create)
        {
            // For a create, the prepared clone must still be detached, with no reactors and no
            // extension dictionary.
            Need(prepared.ObjectId.IsNull && prepared.OwnerId.IsNull &&
                    prepared.ExtensionDictionary.IsNull,
                "Prepared new style must be detached without copied foreign ownership.",
                "API_EXCEPTION");
            using (ObjectIdCollection detached = prepared.GetPersistentReactorIds())
                Need(detached.Count == 0, "Prepared new style retains borrowed reactors.",
                    "API_EXCEPTION");
            // The clone's XData must serialize to the same JSON as the base style's recorded
            // XData.
            using (ResultBuffer? clonedXData = prepared.XData)
            {
                var inventory = new ModelInventoryBudget(job.CheckCancellation);
                object[]? actual = clonedXData == null ? null :
                    NativeOwnedMetadata.Buffer(clonedXData, job.CheckCancellation,
                        item => inventory.Add(item));
                Need(Exact(source.Before.Metadata.GetProperty("xdata"),
                    JsonSerializer.SerializeToElement(actual, Wire.Json)),
                    "Native creation clone lost/changed base XData.", "NATIVE_STYLE_MISMATCH");
            }
            job.CheckCancellation();
            // The style is posted under the target name and registered with the transaction; the
            // checks that follow confirm its new id, owner and name.
            ObjectId posted = prepared.PostMLeaderStyleToDb(db, source.Name);
            tr.AddNewlyCreatedDBObject(prepared, add: true);
            target = prepared;
            Need(!posted.IsNull && target.ObjectId == posted &&
                    target.OwnerId == source.Dictionary && target.Name == source.Name,
                "Native style insertion returned unexpected identity/name/owner.", "NATIVE_STYLE_MISMATCH");
            // Creating the new style must leave the base style's token unchanged.
            Need(Capture((MLeaderStyle)tr.GetObject(source.Source, OpenMode.ForRead),
                    tr, job.CheckCancellation).Token == source.Before.Token,
                "Creation mutated its base native style.", "NATIVE_STYLE_MISMATCH");
            VerifyBorrowed(source, db, tr, job.CheckCancellation);
        }
        else
        {
            // An edit writes to the existing style directly; the prepared clone is then used only
            // by Coverage.
            target = (MLeaderStyle)tr.GetObject(source.Source, OpenMode.ForWrite);
            Assign(target, source.Edit.Properties, db, tr, job.CheckCancellation);
            // Each used leader is flagged as graphics-modified after the style changes.
            foreach (Consumer used in source.Consumers)
            {
                job.CheckCancellation();
                ((MLeader)tr.GetObject(used.Id, OpenMode.ForWrite)).RecordGraphicsModified(true);
            }
            // The style's identity, reactors, XData and owned metadata must be unchanged by an
            // edit.
            Need(Exact(source.Before.Metadata,
                    Metadata(target, tr, job.CheckCancellation)),
                "Native defaults edit changed style identity/owned metadata.", "NATIVE_STYLE_MISMATCH");
            Consumer[] currentConsumers = Consumers(source.Source, db, tr, job.CheckCancellation);
            Need(currentConsumers.Length == source.Consumers.Length,
                "Style edit changed its native consumer inventory.", "NATIVE_STYLE_MISMATCH");
            var currentByHandle = currentConsumers.ToDictionary(value => value.Id);
            // Collects changes to numeric fields by field name. Each entry keeps a count and the
            // first leader's before/after pair for the warning.
            var changed = new Dictionary<string, (
                                              int count,
                                              string example_leader_handle,
                                              JsonElement before,
                                              JsonElement after)>(StringComparer.Ordinal);
            int textReturns = 0;
            JsonElement? firstReturn = null;
            foreach (Consumer old in source.Consumers)
            {
                job.CheckCancellation();
                Need(currentByHandle.TryGetValue(old.Id, out Consumer? now),
                    "Style edit lost an actual consumer.", "NATIVE_STYLE_MISMATCH");
                // For each listed field where a leader's effective value differed from the prior
                // style value, an entity override, that value must not change.
                foreach (string explicitField in new[] {
                    "text_style_handle","enable_landing","enable_dogleg",
                    "leader_color","text_color","leader_linetype_handle",
                    "leader_lineweight_hundredth_mm","enable_frame_text",
                    "text_alignment","text_angle_type","text_attachment_direction",
                    "text_attachment_type","text_attachment_left","text_attachment_right" })
                {
                    JsonElement priorStyle = source.Before.Values.GetProperty(explicitField);
                    if (priorStyle.ValueKind != JsonValueKind.Null &&
                        !Exact(old.Effective.GetProperty(explicitField), priorStyle))
                        Need(Exact(old.Effective.GetProperty(explicitField),
                            now.Effective.GetProperty(explicitField)),
                            "Style edit changed a distinct effective native entity override.",
                            "NATIVE_STYLE_MISMATCH");
                }
                // A common attachment type counts as the request for both sides; otherwise each
                // side uses its own request.
                string? requestedSideType = source.Edit.Properties.TextAttachmentType ??
                    source.Edit.Properties.TextAttachmentLeft;
                string? requestedRightSide = source.Edit.Properties.TextAttachmentType ??
                    source.Edit.Properties.TextAttachmentRight;
                // An unrequested field must not change. A requested field that the leader
                // inherited (old value equal to the prior style value) must stay the same or
                // become the requested value.
                void measure(string field, object? requested)
                {
                    JsonElement priorStyle = source.Before.Values.GetProperty(field);
                    JsonElement oldValue = old.Effective.GetProperty(field);
                    JsonElement newValue = now.Effective.GetProperty(field);
                    if (requested is null)
                        Need(Exact(newValue, oldValue),
                            "Native consumer changed an unrequested presentation setting.",
                            "NATIVE_STYLE_MISMATCH");
                    else if (Exact(oldValue, priorStyle))
                        Need(Exact(newValue, oldValue) || Exact(newValue, Wire.Element(requested)),
                            "Native consumer presentation is neither retained nor the exact requested inherited default.",
                            "NATIVE_STYLE_MISMATCH");
                }
                // True only when a requested field changed on the leader and now equals the
                // requested value.
                bool DiffersAndRequested(string field, object? requested) =>
                    requested is not null &&
                    !Exact(old.Effective.GetProperty(field), now.Effective.GetProperty(field)) &&
                    Exact(now.Effective.GetProperty(field), Wire.Element(requested));
                bool horizontalAxis =
                    old.Effective.GetProperty("text_attachment_direction").GetString() ==
                        TextAttachmentDirection.AttachmentHorizontal.ToString();
                measure("enable_frame_text", source.Edit.Properties.EnableFrameText);
                measure("text_alignment", source.Edit.Properties.TextAlignment);
                measure("text_angle_type", source.Edit.Properties.TextAngleType);
                measure("text_attachment_direction", null);
                // The common attachment type is treated as requested only for horizontal leaders;
                // for the others it must not change.
                measure("text_attachment_type", horizontalAxis ? requestedSideType : null);
                measure("text_attachment_left", requestedSideType);
                measure("text_attachment_right", requestedRightSide);
                // These flags decide which embedded text values may legitimately follow the new
                // style.
                bool verticalChanged = DiffersAndRequested("text_angle_type",
                    source.Edit.Properties.TextAngleType);
                bool horizontalChanged =
                    DiffersAndRequested("text_alignment",
                        source.Edit.Properties.TextAlignment) ||
                    (horizontalAxis &&
                     (DiffersAndRequested("text_attachment_left", requestedSideType) ||
                      DiffersAndRequested("text_attachment_right", requestedRightSide)));
                // The expected preserved state is the old one, with the embedded direction or
                // attachment replaced by the current value only where the matching flag is set.
                var expectedPreserved = JsonNode.Parse(old.Preserved.GetRawText())!;
                if (verticalChanged)
                    expectedPreserved["embedded"]!["direction"] =
                        JsonNode.Parse(now.Preserved.GetProperty("embedded")
                            .GetProperty("direction").GetRawText());
                if (horizontalChanged)
                    expectedPreserved["embedded"]!["attachment"] =
                        JsonNode.Parse(now.Preserved.GetProperty("embedded")
                            .GetProperty("attachment").GetRawText());
                Need(Exact(Wire.Element(expectedPreserved), now.Preserved),
                    "Style edit changed retained content/identity/owner/links/target anchors or unrelated embedded data.",
                    "NATIVE_STYLE_MISMATCH");
                // Leaders whose text followed the new style are counted, and the first one is kept
                // as a sample.
                if (verticalChanged || horizontalChanged)
                {
                    textReturns++;
                    firstReturn ??= Wire.Element(new
                    {
                        leader_handle = Id(old.Id),
                        vertical_returned = verticalChanged,
                        horizontal_returned = horizontalChanged,
                        vertical_direction_before =
                            old.Preserved.GetProperty("embedded").GetProperty("direction"),
                        vertical_direction_after =
                            now.Preserved.GetProperty("embedded").GetProperty("direction"),
                        horizontal_attachment_before =
                            old.Preserved.GetProperty("embedded").GetProperty("attachment"),
                        horizontal_attachment_after =
                            now.Preserved.GetProperty("embedded").GetProperty("attachment"),
                    });
                }
                // Numeric fields are not rejected when they change; each change is counted.
                // Example: if three leaders change text_height, the count is 3 and the first
                // leader's before/after pair is kept.
                foreach (var pair in new (string field, JsonElement before, JsonElement after)[] {
                    ("text_height", old.Effective.GetProperty("text_height"), now.Effective.GetProperty("text_height")),
                    ("arrow_size", old.Effective.GetProperty("arrow_size"), now.Effective.GetProperty("arrow_size")),
                    ("landing_gap", old.Effective.GetProperty("landing_gap"), now.Effective.GetProperty("landing_gap")),
                    ("dogleg_length", old.Effective.GetProperty("dogleg_length"), now.Effective.GetProperty("dogleg_length")),
                    ("scale", old.Effective.GetProperty("scale"), now.Effective.GetProperty("scale")) })
                {
                    if (Exact(pair.before, pair.after)) continue;
                    changed[pair.field] = changed.TryGetValue(pair.field, out var x)
                        ? (x.count + 1, x.example_leader_handle, x.before, x.after)
                        : (1, Id(old.Id)!, pair.before.Clone(), pair.after.Clone());
                }
                // When the text style was requested and a leader's effective style changed, that
                // leader's text is checked against the new font.
                if (source.Edit.Properties.TextStyleHandle is not null) {
                    JsonElement newStyle = now.Effective.GetProperty("text_style_handle");
                    if (newStyle.ValueKind == JsonValueKind.String &&
                        !Exact(old.Effective.GetProperty("text_style_handle"), newStyle))
                        Font(CadStructureWriter.Find(db,
                                now.Effective.GetProperty("text_style_handle").GetString()),
                            now.Plain, now.Raw, tr, job.CheckCancellation, localWarnings);
                }
            }
            foreach (var pair in changed)
            {
                localWarnings.Add("MLEADER_NUMERIC_INHERITANCE_UNVERIFIED: " +
                    Wire.Element(new
                    {
                    field = pair.Key,
                    changed_leader_count = pair.Value.count,
                    example_leader_handle = pair.Value.example_leader_handle,
                    example_before = pair.Value.before,
                    example_after = pair.Value.after,
                    }).GetRawText() +
                    "; first actual changed pair is a sample, not a literal override-mask/loss proof. Review inherited rendering.");
            }
            if (textReturns > 0)
                localWarnings.Add("MLEADER_NATIVE_TEXT_REFLOW_OBSERVED: " +
                    Wire.Element(new
                    {
                        leader_count_changed = textReturns,
                        first_changed = firstReturn,
                    }).GetRawText() +
                    "; native text direction/attachment follow the requested effective presentation mode; no independent layout formula is claimed. Contents/metadata/anchors remain exact; review actual callout.");
            // Added for any edit with used leaders, because override masks cannot be fully read.
            if (source.Consumers.Length != 0)
                localWarnings.Add("MLEADER_OVERRIDE_MASK_UNVERIFIED: Native style links, content and distinct effective overrides remain observed; the managed SDK has no complete stored per-entity override-mask getter. Inherited layout may reflow; inspect the rendered result.");
        }
        // Both paths end with the same checks: exact values readback, unchanged defaults, a
        // correct name index, and an inventory equal to the recorded one plus the new row for a
        // create.
        JsonElement afterValues = Values(target, job.CheckCancellation);
        VerifyValues(source.Before.Values, afterValues, source.Edit.Properties);
        Need(Exact(source.Defaults, Defaults(db)), "Native style operation changed current document defaults/context.", "NATIVE_STYLE_MISMATCH");
        Need(((DBDictionary)tr.GetObject(source.Dictionary, OpenMode.ForRead)).GetAt(source.Name) == target.ObjectId,
            "Native style dictionary name index is inconsistent.", "NATIVE_STYLE_MISMATCH");
        expectedInventory = JsonNode.Parse(source.Inventory.GetRawText())!.AsArray();
        if (create) expectedInventory.Add(JsonSerializer.SerializeToNode(
            new { name = source.Name, handle = Id(target.ObjectId)! }, Wire.Json));
        // Both sides are sorted, so only the set of rows matters, not the dictionary's enumeration
        // order.
        Need(Exact(SortedRows(Wire.Element(expectedInventory)),
            SortedRows(Inventory(source.Dictionary, tr, job.CheckCancellation))),
            "Native operation changed unrelated style dictionary entries.", "NATIVE_STYLE_MISMATCH");
        // Duplicate warnings are removed. When no warnings list is passed, the warnings are
        // discarded.
        warnings?.AddRange(localWarnings.Distinct(StringComparer.Ordinal));
        return new(index, source.Edit.Operation,
            new(source.Reference.bridge_instance_id, source.Reference.document_id, Id(target.ObjectId)!),
            "mleader_style", source.Name, create, null, null, null);
    }

    /// <summary>
    /// Sorts rows by their raw JSON text, ordinally, so two inventories can be compared regardless
    /// of order.
    /// </summary>
    internal static string[] SortedRows(JsonElement rows) =>
        rows.EnumerateArray().Select(row => row.GetRawText())
            .OrderBy(row => row, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Values and Metadata are the JSON that Capture hashed; Token is their SHA-256 hex string.
    /// </summary>
    internal sealed record Snapshot(JsonElement Values, JsonElement Metadata, string Token);
    /// <summary>
    /// Plain is the decoded visible text and Raw is the raw MText contents.
    /// </summary>
    internal sealed record Consumer(ObjectId Id, JsonElement Preserved, JsonElement Effective,
        JsonElement PreviewLayout, string Plain, string Raw);
    internal sealed record BorrowedConsumer(ObjectId Id, JsonElement State);
    /// <summary>
    /// Name is the target name (the new name for a create) and SourceName is the source's name at
    /// Resolve time. Warnings starts empty and Apply copies it.
    /// </summary>
    internal sealed record Resolved(NanoCAD.Contracts.MLeaderStyleEdit337 Edit, ObjectId Dictionary, ObjectId Source, string SourceName, string Name,
        NanoCAD.Contracts.EntityRef Reference, Snapshot Before,
        JsonElement Defaults, JsonElement Inventory, Consumer[] Consumers,
        BorrowedConsumer[] BorrowedConsumers)
    { internal List<string> Warnings { get; } = []; }
}
