/*
 * Captures a native MText's format and placement values, its preserved content and metadata, its
 * column settings and its text-style metadata. Capture fingerprints all of this as a SHA-256
 * token. Apply first re-captures the entity and requires that token to equal the caller's
 * mtext_token. It then overlays only the requested properties and writes only the fields that
 * differ. Finally it captures again, requiring the requested values to hold and the preserved,
 * structural-column and style JSON to be byte-identical. TryRead turns capture failures into a
 * bounded diagnostic. Font-coverage warnings are produced only when the style changes, and they
 * travel to the result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

/// <summary>Preserves rich MText and changes only its native font/placement format.</summary>
internal static class CadMTextFormatEditor
{
    /// <summary>
    /// Holds the nine native fields the editor reads or may write. Expected derives a target copy
    /// with `with`, and Apply checks the re-captured copy against it.
    /// </summary>
    internal sealed record Values(ObjectId Style, double Height, double Width, AttachmentPoint Attachment,
        LineSpacingStyle Spacing, double SpacingFactor, Vector3d Direction, Point3d Location, Vector3d Normal);
    /// <summary>
    /// Preserved, Columns and Style are serialized JSON that Apply compares by raw text. Token is
    /// the hex hash of the full capture. Warnings is set only by CheckSource.
    /// </summary>
    internal sealed record Snapshot(Values Values, JsonElement Preserved, JsonElement Columns, JsonElement Style,
        string Token, string[]? Warnings = null);

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, so
    /// later code can use a checked value, such as `record` after the style check, without a null
    /// warning.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_MTEXT_FORMAT")
    {
        if (!value) throw new DomainException(code, message);
    }
    /// <summary>
    /// Rejects NaN and infinities with INVALID_GEOMETRY and returns finite values unchanged. Vector
    /// and Point apply it to each component.
    /// </summary>
    private static double Number(double value) { Need(double.IsFinite(value), "Native MText contains a nonfinite format or placement value.", "INVALID_GEOMETRY"); return value; }
    private static double[] Vector(Vector3d v) => [Number(v.X), Number(v.Y), Number(v.Z)];
    private static double[] Point(Point3d p) => [Number(p.X), Number(p.Y), Number(p.Z)];
    /// <summary>
    /// Fails on null, invalid or erased ids, so a capture never serializes the handle of a deleted
    /// object.
    /// </summary>
    private static string Handle(ObjectId id)
    {
        Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "Native MText/style identity is unavailable.");
        return Validation.NormalizeHandle(id.Handle.ToString());
    }
    /// <summary>
    /// The encoder is built to throw, so an unpaired surrogate raises EncoderFallbackException and
    /// is reported instead of being replaced. The limit of 8388608 bytes is 8 MiB of UTF-8. The
    /// text is returned unchanged.
    /// </summary>
    private static string Text(string text, Action cancel)
    {
        cancel();
        try
        { if (new UTF8Encoding(false, true).GetByteCount(text) > 8388608) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native MText text exceeds the actual8MiB serialized snapshot budget."); }
        catch (EncoderFallbackException) { throw new DomainException("UNSUPPORTED_MTEXT_FORMAT", "Stored native text has malformed Unicode; no replacement or token normalization is made."); }
        return text;
    }
    /// <summary>
    /// Combines an absolute and a relative tolerance of 1e-12. For example, 1000 and
    /// 1000.0000000005 differ by 5e-10, which is within 1e-12 + 1000·1e-12 ≈ 1.0e-9, so they count
    /// as close. Non-finite values are never close.
    /// </summary>
    private static bool Close(double a, double b)
        => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 1e-12 + Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-12;
    private static bool Same(Vector3d a, Vector3d b) => Close(a.X, b.X) && Close(a.Y, b.Y) && Close(a.Z, b.Z);
    /// <summary>
    /// Uses a fixed absolute tolerance of 1e-10 per component with no relative term. It is used
    /// only for the direction check after writing.
    /// </summary>
    private static bool DirectionMatches(Vector3d a, Vector3d b)
        => double.IsFinite(a.Length) && double.IsFinite(b.Length) && Math.Abs(a.X - b.X) <= 1e-10 && Math.Abs(a.Y - b.Y) <= 1e-10 && Math.Abs(a.Z - b.Z) <= 1e-10;
    private static bool Same(Point3d a, Point3d b) => Close(a.X, b.X) && Close(a.Y, b.Y) && Close(a.Z, b.Z);
    /// <summary>
    /// Records the color method and all components, so any color change alters the preserved JSON.
    /// </summary>
    private static object Color(Color color)
        => new { method = color.ColorMethod.ToString(), index = color.ColorIndex, red = color.Red, green = color.Green, blue = color.Blue };

    /// <summary>
    /// The numeric fields pass through Number here. Capture validates the vector and point fields
    /// separately.
    /// </summary>
    private static Values Stored(MText t) => new(t.TextStyleId, Number(t.TextHeight), Number(t.Width), t.Attachment,
        t.LineSpacingStyle, Number(t.LineSpacingFactor), t.Direction, t.Location, t.Normal);

    /// <summary>
    /// Steps run in this order: entity checks, stored values, style metadata, preserved state,
    /// columns, then the hashed input. Each large JSON piece is charged to its own fresh budget.
    /// The shared `budget` accumulates reactor handles, xdata items and column heights.
    /// </summary>
    internal static Snapshot Capture(MText text, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // An exact type comparison excludes MText subclasses. The database comparison ties the
        // entity to this drawing.
        Need(text.GetType() == typeof(MText) && text.Database == db && !text.ObjectId.IsNull, "Use an exact resident native MText in this drawing.");
        // Only text owned directly by a Model or Paper layout record that is not from an external
        // reference is accepted.
        if (tr.GetObject(text.OwnerId, OpenMode.ForRead) is not BlockTableRecord owner || !owner.IsLayout || owner.IsFromExternalReference)
            throw new DomainException("UNSUPPORTED_MTEXT_FORMAT", "MText must belong to a local Model/Paper layout, not a block definition or external reference.");
        Need(!text.HasFields, "Field-bearing MText needs its owning field snapshot adapter; stored field links are not replaced.");
        Need(text.Annotative != AnnotativeStates.True, "Annotative MText needs its object-context format adapter; alternate contexts are not overwritten.");

        var values = Stored(text);
        var budget = new ModelInventoryBudget(cancel);
        // These calls are made only for validation: they throw on a non-finite component and their
        // results are discarded.
        Vector(values.Normal); Vector(values.Direction); Point(values.Location);
        Need(values.Height > 0 && values.Width >= 0 && values.SpacingFactor > 0, "Native MText size/spacing is not a valid stored format.");
        // Normal and direction must be nonzero and perpendicular. Close(x, 0) reduces to about |x|
        // ≤ 1e-12, so normal (0,0,1) with direction (1,0,1e-9) has a dot product of 1e-9 and is
        // rejected.
        Need(double.IsFinite(values.Normal.Length) && double.IsFinite(values.Direction.Length) && values.Normal.Length > 0
            && values.Direction.Length > 0 && Close(values.Normal.DotProduct(values.Direction), 0),
            "Native text direction is not tangent to its retained plane.", "INVALID_GEOMETRY");
        // The cast throws if the id opens as another type. The exact-type and owner checks then
        // require a record of this drawing's text style table.
        var style = (TextStyleTableRecord)tr.GetObject(values.Style, OpenMode.ForRead);
        Need(style.GetType() == typeof(TextStyleTableRecord) && style.OwnerId == db.TextStyleTableId,
            "Native text style owner/type is unavailable.");
        // Kept in the snapshot so Apply can compare the target style's metadata with the style
        // read back after the edit.
        var styleElement = Wire.Element(TextStyleMetadataReader.Read(style, cancel));
        new ModelInventoryBudget(cancel).Add(styleElement);

        // Both values are disposed when Capture returns.
        using var xdata = text.XData;
        using var reactors = text.GetPersistentReactorIds();
        var reactorHandles = new List<string>();
        // Each reactor handle is validated and budgeted. Because any reactor then fails the next
        // check, a successful capture always stores an empty reactor array.
        foreach (ObjectId reactor in reactors) { cancel(); budget.Add(Handle(reactor)); reactorHandles.Add(Handle(reactor)); }
        Need(reactorHandles.Count == 0, "Persistent MText dependencies need their owning adapter; formatting cannot promise their unselected external state.");
        using var background = text.BackgroundFillColor;
        using var entityColor = text.Color;
        var transparency = text.BackgroundTransparency;
        var ownedMetadata = NativeOwnedMetadata.Capture(text, tr, cancel);
        // Collects everything a format edit must leave untouched: identity, owner, layer,
        // linetype, color, raw contents, user properties, xdata, owned metadata, flow direction
        // and background.
        var preserved = Wire.Element(new
        {
            text_handle = Handle(text.ObjectId), owner_layout_handle = Handle(text.OwnerId), native_class = text.GetType().FullName,
            layer = Handle(text.LayerId), linetype = Handle(text.LinetypeId), entity_color = Color(entityColor),
            contents = Text(text.Contents, cancel), user_properties = CadBlockMover.PreservedProperties(text),
            annotative = (int)text.Annotative, xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, item => budget.Add(item), "buffer"),
            persistent_reactor_handles = reactorHandles.ToArray(), unknown_metadata = ownedMetadata, direction = text.FlowDirection.ToString(),
            background = new { fill = text.BackgroundFill, use_color = text.UseBackgroundColor, scale = Number(text.BackgroundScaleFactor),
                color = Color(background), transparency = new { alpha = transparency.Alpha, by_alpha = transparency.IsByAlpha, by_layer = transparency.IsByLayer, by_block = transparency.IsByBlock } },
        });
        new ModelInventoryBudget(cancel).Add(preserved);
        JsonElement columnValue;
        // Text without columns records only its type and the entity Height.
        if (text.ColumnType == ColumnType.NoColumns) columnValue = Wire.Element(new { type = text.ColumnType.ToString(), height = Number(text.Height) });
        else
        {
            Need(text.ColumnType is ColumnType.StaticColumns or ColumnType.DynamicColumns, "Unknown column kind requires its native column adapter.");
            // A negative count is rejected. A count of zero yields an empty height list.
            var count = text.ColumnCount; Need(count >= 0, "Native MText column count is invalid.");
            var heights = new List<double>();
            for (int i = 0; i < count; i++)
            {
                cancel();
                var height = Number(text.GetColumnHeight(i)); budget.Add(height); heights.Add(height);
            }
            // An explicit height is stored only for dynamic columns without auto height; otherwise
            // it is null.
            columnValue = Wire.Element(new
            {
                type = text.ColumnType.ToString(), width = Number(text.ColumnWidth), gutter = Number(text.ColumnGutterWidth),
                auto_height = text.ColumnAutoHeight, flow_reversed = text.ColumnFlowReversed,
                height = text.ColumnType == ColumnType.DynamicColumns && !text.ColumnAutoHeight ? Number(text.Height) : (double?)null,
                count, heights = heights.ToArray()
            });
        }
        new ModelInventoryBudget(cancel).Add(columnValue);
        // Combines the preserved state, columns, style metadata and every Values field. A change
        // to any of them changes the token.
        var input = Wire.Element(new
        {
            preserved, columns = columnValue, style_current = styleElement, style = Handle(values.Style),
            height = NativeOwnedMetadata.Value(values.Height), width = NativeOwnedMetadata.Value(values.Width),
            attachment = values.Attachment.ToString(), spacing = values.Spacing.ToString(),
            spacing_factor = NativeOwnedMetadata.Value(values.SpacingFactor),
            direction = NativeOwnedMetadata.Value(values.Direction), location = NativeOwnedMetadata.Value(values.Location),
            normal = NativeOwnedMetadata.Value(values.Normal)
        });
        new ModelInventoryBudget(cancel).Add(input);
        cancel();
        // Convert.ToHexString gives 64 uppercase hex characters for the 32-byte hash of the UTF-8
        // JSON serialized with Wire.Json.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input, Wire.Json)));
        return new(values, preserved, columnValue, styleElement, token);
    }

    /// <summary>
    /// Uses the database's top transaction. Cancellation propagates, and every other failure
    /// becomes a message with a null token.
    /// </summary>
    internal static MTextEditingMetadata TryRead(MText text, Action cancel)
    {
        try
        {
            var db = text.Database;
            var tr = db?.TransactionManager.TopTransaction;
            if (db is null || tr is null) return new(null, false, "Resident MText transaction is unavailable for a complete editing token.");
            return new(Capture(text, db, tr, cancel).Token, true, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Domain failures keep their error code as a prefix. Other exceptions are labelled as
            // an unavailable snapshot.
            var message = ex is DomainException domain ? $"{domain.Error.code}: {ex.Message}" : $"Native editing snapshot unavailable: {ex.Message}";
            // When the message exceeds Validation.MaxWarningBytes in UTF-8, it is replaced by its
            // code and a fixed summary. A message that cannot be encoded gets its own fixed text.
            try { if (new UTF8Encoding(false, true).GetByteCount(message) > Validation.MaxWarningBytes)
                message = (ex is DomainException bounded ? bounded.Error.code : Errors.NativeSnapshotUnavailable) + ": Detailed diagnostic exceeds the optional metadata byte budget; base MText geometry remains readable."; }
            catch (EncoderFallbackException) { message = "Native editing snapshot unavailable: diagnostic contains malformed Unicode."; }
            // Checks cancellation once more before reporting the failure as metadata.
            cancel(); return new(null, false, message);
        }
    }
    /// <summary>
    /// Maps the nine snake_case anchors. Any other value fails with INVALID_ARGUMENT.
    /// </summary>
    private static AttachmentPoint Attachment(string value) => value switch
    {
        "top_left" => AttachmentPoint.TopLeft, "top_center" => AttachmentPoint.TopCenter, "top_right" => AttachmentPoint.TopRight,
        "middle_left" => AttachmentPoint.MiddleLeft, "middle_center" => AttachmentPoint.MiddleCenter, "middle_right" => AttachmentPoint.MiddleRight,
        "bottom_left" => AttachmentPoint.BottomLeft, "bottom_center" => AttachmentPoint.BottomCenter, "bottom_right" => AttachmentPoint.BottomRight,
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported MText attachment anchor.")
    };
    /// <summary>
    /// Overlays each non-null edit property on the captured values. Location and Normal always keep
    /// their captured values. A new style must resolve to a non-dependent record of this drawing's
    /// style table. Width may be set only on text without columns. The resulting direction must
    /// stay perpendicular to the retained normal.
    /// </summary>
    private static Values Expected(Snapshot before, SetMTextFormatSpec edit, Database db, Transaction tr, Action cancel)
    {
        var p = edit.Properties; var current = before.Values; var style = current.Style;
        if (p.TextStyleHandle is not null)
        {
            style = CadStructureWriter.Find(db, p.TextStyleHandle);
            var record = tr.GetObject(style, OpenMode.ForRead) as TextStyleTableRecord;
            Need(record is not null && record.GetType() == typeof(TextStyleTableRecord) && record.OwnerId == db.TextStyleTableId && !record.IsDependent,
                "Choose an existing local text style by its current handle.", Errors.TextStyleUnavailable);
        }
        if (p.Width is not null)
        {
            var columns = before.Columns.GetProperty("type");
            Need(columns.GetString() == ColumnType.NoColumns.ToString(), "Width editing of column MText needs its column-layout adapter; its other stored format fields remain available.", Errors.UnsupportedMTextFormat);
        }
        Vector3d direction = p.DirectionWcs is { } d ? new(d.X, d.Y, d.Z) : current.Direction;
        Need(Close(direction.DotProduct(current.Normal), 0), "direction_wcs must lie in the retained native MText plane.", Errors.InvalidGeometry);
        cancel();
        // Any line-spacing value other than "exactly" maps to AtLeast.
        return current with
        {
            Style = style, Height = p.TextHeight ?? current.Height, Width = p.Width ?? current.Width,
            Attachment = p.Attachment is null ? current.Attachment : Attachment(p.Attachment),
            Spacing = p.LineSpacingStyle is null ? current.Spacing : p.LineSpacingStyle == "exactly" ? LineSpacingStyle.Exactly : LineSpacingStyle.AtLeast,
            SpacingFactor = p.LineSpacingFactor ?? current.SpacingFactor, Direction = direction
        };
    }
    /// <summary>
    /// Reports whether contents hold a \F or \f code followed by a nonempty name ending in ';'
    /// before any backslash or brace. For example, `\Farial;` returns true and `\F;` does not.
    /// Inside the condition, `++i` consumes the character after a backslash, so an escaped `\\`
    /// pair is skipped as a unit. The `Length - 1` bound keeps that index in range.
    /// </summary>
    private static bool InlineFont(string contents, Action cancel)
    {
        for (int i = 0; i < contents.Length - 1; i++)
        {
            cancel();
            if (contents[i] == '\\' && contents[++i] != '\\' && (contents[i] is 'F' or 'f'))
            {
                int start = i + 1;
                for (int j = start; j < contents.Length; j++)
                {
                    cancel();
                    if (contents[j] == ';') return j > start;
                    if (contents[j] is '\\' or '{' or '}') break;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Runs only when the style changes and returns null when there are no warnings.
    /// </summary>
    private static string[]? Coverage(MText text, Values expected, Values before, Transaction tr, Action cancel)
    {
        if (expected.Style == before.Style) return null;
        var style = (TextStyleTableRecord)tr.GetObject(expected.Style, OpenMode.ForRead);
        var contents = Text(text.Contents, cancel); new ModelInventoryBudget(cancel).Add(contents); cancel();
        string? decodedContents = NanoCAD.Contracts.MTextContent.PlainText(contents);
        cancel(); var warnings = new List<string>();
        bool coveredBase = false;
        // SHX, big-font and faceless styles are not checked; they only produce a review warning.
        if (style.IsShapeFile || !string.IsNullOrEmpty(style.BigFontFileName) || string.IsNullOrWhiteSpace(style.Font.TypeFace))
            warnings.Add($"FONT_CHECK_UNAVAILABLE: SHX/big-font availability and glyph coverage need their native font adapter; review actual rendered text.");
        else
        {
            // An empty sample verifies only that the base font is available. Success enables the
            // glyph check below.
            try { FontCoverage.Require(tr, expected.Style, string.Empty); coveredBase = true; }
            catch (DomainException ex) when (ex.Error.code == "FONT_CHECK_UNAVAILABLE") { warnings.Add($"FONT_CHECK_UNAVAILABLE: Base font availability could not be verified; review actual rendered text."); }
        }
        cancel();
        bool inlineFont = InlineFont(contents, cancel);
        // Glyph coverage is checked only when the contents decode to plain text, contain no inline
        // font runs, and the base font was verified.
        if (decodedContents is null)
            warnings.Add("MTEXT_VISIBLE_TEXT_UNVERIFIED: Stored Contents cannot be fully decoded by the conservative text adapter; raw control codes were not checked as glyphs. Review actual rendered text.");
        else if (!inlineFont && coveredBase)
        {
            try { FontCoverage.Require(tr, expected.Style, decodedContents); }
            catch (DomainException ex) when (ex.Error.code == "FONT_CHECK_UNAVAILABLE") { warnings.Add("FONT_CHECK_UNAVAILABLE: Base-style glyph coverage is not fully verified; native contents remain retained. Review actual rendered text."); }
        }
        cancel();
        if (inlineFont) warnings.Add("MTEXT_INLINE_FONT_COVERAGE_UNVERIFIED: Retained inline font runs are not verified as base-style glyphs. Review actual rendered text.");
        return warnings.Count == 0 ? null : warnings.ToArray();
    }
    /// <summary>
    /// A token mismatch means the entity changed since it was read and fails with
    /// MTEXT_STATE_CHANGED. Expected is evaluated here so that coverage warnings reflect the
    /// requested style.
    /// </summary>
    internal static Snapshot CheckSource(MText text, SetMTextFormatSpec edit, Database db, Transaction tr, Action cancel)
    {
        var before = Capture(text, db, tr, cancel);
        Need(before.Token == edit.MTextToken, "Stored MText format/content differs from mtext_token; refresh the reader.", "MTEXT_STATE_CHANGED");
        var expected = Expected(before, edit, db, tr, cancel);
        return before with { Warnings = Coverage(text, expected, before.Values, tr, cancel) };
    }
    /// <summary>
    /// Reduces column JSON to the specification fields. Text without columns keeps only its type,
    /// dropping the Height recorded at capture, so the comparison does not depend on that value.
    /// </summary>
    private static JsonElement StructuralColumns(JsonElement columns)
    {
        if (columns.GetProperty("type").GetString() == ColumnType.NoColumns.ToString()) return Wire.Element(new { type = ColumnType.NoColumns.ToString() });
        if (columns.GetProperty("type").GetString() != ColumnType.DynamicColumns.ToString()) return columns;
        // Dynamic-column heights are computed as text flows (reported read-only). Compare only caller/native column specification fields.
        return Wire.Element(columns.EnumerateObject().Where(p => p.Name is not ("count" or "heights")).ToDictionary(p => p.Name, p => p.Value.Clone()));
    }
    /// <summary>
    /// Recomputes Expected because CheckSource returns only the source snapshot. The target style's
    /// metadata is read before writing so it can be compared with the style captured afterwards.
    /// </summary>
    internal static MTextFormatChange Apply(MText text, SetMTextFormatSpec edit, Database db, Transaction tr, Action cancel, EntityRef reference)
    {
        var before = CheckSource(text, edit, db, tr, cancel);
        var expected = Expected(before, edit, db, tr, cancel);
        cancel(); var style = Wire.Element(TextStyleMetadataReader.Read((TextStyleTableRecord)tr.GetObject(expected.Style, OpenMode.ForRead), cancel));
        bool fixedWidth = before.Columns.GetProperty("type").GetString() == ColumnType.NoColumns.ToString();
        // Each setter runs only when the current value differs from the expected one. Width is
        // written only for text without columns.
        if (expected.Style != before.Values.Style) text.TextStyleId = expected.Style;
        if (!Close(text.TextHeight, expected.Height)) text.TextHeight = expected.Height;
        if (fixedWidth && !Close(text.Width, expected.Width)) text.Width = expected.Width;
        if (text.Attachment != expected.Attachment) text.Attachment = expected.Attachment;
        if (text.LineSpacingStyle != expected.Spacing) text.LineSpacingStyle = expected.Spacing;
        if (!Close(text.LineSpacingFactor, expected.SpacingFactor)) text.LineSpacingFactor = expected.SpacingFactor;
        if (!Same(text.Direction, expected.Direction)) text.Direction = expected.Direction;
        if (!Same(text.Location, expected.Location)) text.Location = expected.Location;
        // The second capture re-runs every entity check and produces the new token.
        cancel(); var after = Capture(text, db, tr, cancel);
        var actual = after.Values;
        // Every field must match the expected values, whether it was requested or left unselected.
        // Direction uses the looser DirectionMatches, and all other numbers use Close.
        Need(actual.Style == expected.Style && actual.Height > 0 && Close(actual.Height, expected.Height)
            && (!fixedWidth || Close(actual.Width, expected.Width)) && actual.Attachment == expected.Attachment
            && actual.Spacing == expected.Spacing && actual.SpacingFactor > 0 && Close(actual.SpacingFactor, expected.SpacingFactor)
            && DirectionMatches(actual.Direction, expected.Direction) && Same(actual.Normal, expected.Normal) && Same(actual.Location, expected.Location),
            "Native MText setter did not retain requested and unselected format/placement values.", "NATIVE_MTEXT_FORMAT_MISMATCH");
        // Compares raw JSON text byte for byte, so any change to contents, metadata, background,
        // flow, column specification or style metadata fails the edit.
        Need(before.Preserved.GetRawText() == after.Preserved.GetRawText() && StructuralColumns(before.Columns).GetRawText() == StructuralColumns(after.Columns).GetRawText()
            && style.GetRawText() == after.Style.GetRawText(), "Native formatting changed raw content, root/owned metadata, background/flow or explicit column settings.", "NATIVE_MTEXT_FORMAT_MISMATCH");
        // Returns the post-edit token and the values read back, with the style as a reference in
        // the same bridge instance and document, plus any coverage warnings.
        return new(reference, after.Token, new EntityRef(reference.bridge_instance_id, reference.document_id, Handle(actual.Style)),
            actual.Height, actual.Width, actual.Attachment.ToString(), actual.Spacing.ToString(), actual.SpacingFactor, Vector(actual.Direction), before.Warnings);
    }
}
