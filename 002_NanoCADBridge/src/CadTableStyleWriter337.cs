/*
 * Reads, checks and changes native TableStyle objects in a drawing database, turning each style
 * into a JSON-shaped snapshot whose SHA-256 hash serves as a state token. Resolve is the
 * preflight: it finds the source style, matches its token and name, resolves the requested text
 * styles, and inventories the Tables that use the style, which kind depending on the operation,
 * before checking the style's persistent reactors. Preview then clones the source, strips its
 * borrowed reactors and proves the clone kept every default. Apply posts the clone or opens the
 * source for write, runs the setters, compares what was requested with what the style now reports,
 * and regenerates and re-checks each inspected Table. VerifySource repeats the preflight
 * comparisons at each stage, and every loop calls the cancel callback so a long scan can stop
 * between items.
 */
using Teigha.Colors;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCADBridge;

internal static partial class CadTableStyleWriter337
{
    /// <summary>
    /// Throws a DomainException carrying the given code when the condition is false. The
    /// DoesNotReturnIf(false) attribute tells the compiler that the condition holds after the call.
    /// That is why, after Require(table is not null ...), the later code can use the variable
    /// without a null check.
    /// </summary>
    static void Require(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,
        string message,
        string code = "UNSUPPORTED_TABLE_STYLE"
    )
    {
        if (!value) throw new DomainException(code, message);
    }

    /// <summary>
    /// A null ObjectId becomes a JSON null rather than a handle string. Every other handle goes
    /// through Validation.NormalizeHandle, so handle strings from different snapshots can be
    /// compared as plain strings.
    /// </summary>
    static string? Id(ObjectId id) =>
        id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// Passes a native double through unchanged, but fails with INVALID_GEOMETRY if it is NaN or
    /// infinite. Every height, margin and spacing written into a snapshot goes through here, so a
    /// stored snapshot never holds a nonfinite number.
    /// </summary>
    static double Finite(double number)
    {
        Require(
            double.IsFinite(number),
            "Stored TableStyle contains a nonfinite native value.",
            "INVALID_GEOMETRY"
        );
        return number;
    }

    /// <summary>
    /// Compares two values by their JSON text under the shared Wire.Json options, not by reference
    /// or record equality. Records with JsonElement members, anonymous objects and arrays can
    /// therefore be matched on content. Property order and number formatting are part of the
    /// comparison, and values of different types are equal whenever they serialize to the same
    /// text.
    /// </summary>
    static bool Exact(object defaults, object actual) =>
        JsonSerializer.Serialize(defaults, Wire.Json)
        == JsonSerializer.Serialize(actual, Wire.Json);

    /// <summary>
    /// Snapshot of one row role's defaults. The snake_case member names become the JSON property
    /// names seen in tokens and diagnostics. The grids member holds one entry per grid line, in the
    /// order of Lines.
    /// </summary>
    internal sealed record Row(
        string row_type,
        double text_height,
        string alignment,
        string? text_style_handle,
        TableStyleColor337 content_color,
        bool background_none,
        TableStyleColor337 background_color,
        string data_type,
        string unit_type,
        string? data_format,
        JsonElement grids
    );

    /// <summary>
    /// Snapshot of a whole style: its global defaults, one Row per entry of Roles in that order,
    /// and the named cell styles as a JSON array in native enumeration order. RequestedAndRetained
    /// and ChangedNames compare that array by position.
    /// </summary>
    internal sealed record Stored(
        string? description,
        double horizontal_margin,
        double vertical_margin,
        int bit_flags,
        string flow_direction,
        bool title_suppressed,
        bool header_suppressed,
        string? template_handle,
        Row[] rows,
        JsonElement named_cell_styles
    );

    /// <summary>
    /// Fixed role order (title, header, data) used both to read rows and to build the rows array.
    /// Two snapshots of the same style therefore line up row by row.
    /// </summary>
    static readonly RowType[] Roles =
    [
        RowType.TitleRow,
        RowType.HeaderRow,
        RowType.DataRow,
    ];

    /// <summary>
    /// The six grid lines read for every row role and every named cell style. Their order fixes the
    /// order of each grids array and so affects token equality.
    /// </summary>
    static readonly GridLineType[] Lines =
    [
        GridLineType.HorizontalTop,
        GridLineType.HorizontalInside,
        GridLineType.HorizontalBottom,
        GridLineType.VerticalLeft,
        GridLineType.VerticalInside,
        GridLineType.VerticalRight,
    ];

    /// <summary>
    /// Classifies a native color, checking in this order: by layer, by block, ACI, true color, and
    /// otherwise the ColorMethod name. Only ACI colors carry an index and only true colors carry an
    /// RGB triple. For example, ACI 1 gives ("aci", 1, null), and RGB 10,20,30 gives ("true_color",
    /// null, [10,20,30]).
    /// </summary>
    static TableStyleColor337 StoredColor(Color color) =>
        new(
            color.IsByLayer ? "by_layer"
            : color.IsByBlock ? "by_block"
            : color.IsByAci ? "aci"
            : color.IsByColor ? "true_color"
            : color.ColorMethod.ToString(),
            color.IsByAci ? color.ColorIndex : null,
            color.IsByColor ? [color.Red, color.Green, color.Blue] : null
        );

    /// <summary>
    /// Builds the Stored snapshot from live native getters. For each role it reads text height,
    /// alignment, text style, content and background colors, data type, unit, format and six grid
    /// entries. It then reads each named cell style with its class, height, font, four margins and
    /// grid line data, and finally the global fields. It makes no changes, so Resolve, Preview,
    /// Apply and ReadProperties all call it on the source, the clone or the posted style to compare
    /// before and after.
    /// </summary>
    internal static Stored Properties(
        Teigha.DatabaseServices.TableStyle style,
        Action cancel
    )
    {
        var budget = new ModelInventoryBudget(cancel);
        var rows = new List<Row>();
        foreach (var role in Roles)
        {
            cancel();
            // Native Color objects are disposable. The using declarations release them once
            // StoredColor has copied their values into plain records.
            using var color = style.Color(role);
            using var background = style.BackgroundColor(role);
            var gridsOut = new List<object>();
            foreach (var lineType in Lines)
            {
                cancel();
                using var gridColor = style.GridColor(lineType, role);
                // Each grid entry records the line name, its classified color, the lineweight cast
                // to int and its visibility. The anonymous object is later serialized into the
                // row's grids element.
                gridsOut.Add(
                    new
                    {
                        line = lineType.ToString(),
                        color = StoredColor(gridColor),
                        lineweight = (int)style.GridLineWeight(lineType, role),
                        visible = style.GridVisibility(lineType, role),
                    }
                );
            }
            // Arguments follow the Row record's positional order. Finite makes a nonfinite native
            // text height fail the whole snapshot instead of entering the token.
            var row = new Row(
                role.ToString(),
                Finite(style.TextHeight(role)),
                style.Alignment(role).ToString(),
                Id(style.TextStyle(role)),
                StoredColor(color),
                style.IsBackgroundColorNone(role),
                StoredColor(background),
                style.DataType(role).ToString(),
                style.UnitType(role).ToString(),
                style.Format(role),
                Wire.Element(gridsOut)
            );
            // Every row is also handed to a ModelInventoryBudget built on the same cancel
            // callback, once per role.
            budget.Add(row);
            rows.Add(row);
        }

        var cellsOut = new List<object>();
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        // Every value in the native CellStyles collection must be a string name. Any other kind of
        // entry fails the snapshot rather than being skipped.
        foreach (var value in style.CellStyles)
        {
            cancel();
            Require(
                value is string,
                "Native named cell-style inventory contains an unclassified entry.",
                "UNSUPPORTED_TABLE_STYLE"
            );
            var name = (string)value;
            // HashSet.Add returns false for a name already seen, so a native inventory listing the
            // same name twice fails. The comparison is ordinal, so "Data" and "data" count as
            // different names.
            Require(
                seenNames.Add(name),
                "Native TableStyle repeats a named cell-style identity.",
                "UNSUPPORTED_TABLE_STYLE"
            );
            var gridsOut = new List<object>();
            // Named cell styles are read per grid line for linetype handle, line style and
            // double-line spacing. These are different fields from the per-role grid color, weight
            // and visibility read above.
            foreach (var line in Lines)
            {
                cancel();
                gridsOut.Add(
                    new
                    {
                        line = line.ToString(),
                        linetype_handle = Id(style.GridLinetype(line, name)),
                        linestyle = style.GridLineStyle(line, name).ToString(),
                        double_line_spacing = Finite(
                            style.GridDoubleLineSpacing(line, name)
                        ),
                    }
                );
            }
            // Margins are read in the fixed order top, left, bottom, right. RequestedAndRetained
            // relies on this order: positions 0 and 2 are checked against the vertical margin, and
            // 1 and 3 against the horizontal one.
            var cell = new
            {
                name,
                cell_class = style.CellClass(name).ToString(),
                text_height = Finite(style.TextHeight(name)),
                text_style_handle = Id(style.TextStyle(name)),
                margins = (
                from margin in new[]
                {
                    CellMargins.Top,
                    CellMargins.Left,
                    CellMargins.Bottom,
                    CellMargins.Right,
                }
                select Finite(style.Margin(margin, name))
            ).ToArray(),
                grids = gridsOut,
            };
            budget.Add(cell);
            cellsOut.Add(cell);
        }
        // The global fields include the template handle and the suppression flags. The rows list
        // is spread into an array, and the named styles are kept as one serialized JsonElement.
        var stored = new Stored(
            style.Description,
            Finite(style.HorizontalCellMargin),
            Finite(style.VerticalCellMargin),
            style.BitFlags,
            style.FlowDirection.ToString(),
            style.IsTitleSuppressed,
            style.IsHeaderSuppressed,
            Id(style.Template),
            [.. rows],
            Wire.Element(cellsOut)
        );
        // The finished snapshot is passed as a single object to a separate budget instance, in
        // addition to the per-row and per-cell calls above.
        new ModelInventoryBudget(cancel).Add(stored);
        return stored;
    }

    /// <summary>
    /// Describes the object's identity and attachments rather than its style values: handle, owner,
    /// runtime type, fields flag, extension dictionary handle, XData, persistent reactor handles
    /// and an owned-object capture. With includeOwned false, owned is an empty array.
    /// DetachBorrowed and Preview use that form for the detached clone, whose before and after
    /// metadata are compared only with each other.
    /// </summary>
    static JsonElement Metadata(
        DBObject source,
        Transaction tr,
        Action cancel,
        bool includeOwned = true
    )
    {
        var budget = new ModelInventoryBudget(cancel);
        // XData and the reactor id collection are disposable native wrappers, released when the
        // method returns.
        using var xdata = source.XData;
        using var reactors = source.GetPersistentReactorIds();
        var ids = new List<string?>();
        // Reactor handles are recorded in native enumeration order. Because Exact compares
        // serialized arrays, a reordering of the same reactors counts as a metadata change.
        foreach (ObjectId id in reactors)
        {
            cancel();
            budget.Add(Id(id));
            ids.Add(Id(id));
        }
        // Tables get their owned data through CadTableFormulaField358, using the formula bindings
        // read from the same table. Any other object goes through NativeOwnedMetadata.Capture with
        // its last flag set to false.
        var result = Wire.Element(
            new
            {
                id = Id(source.ObjectId),
                owner = Id(source.OwnerId),
                managed_type = source.GetType().FullName,
                has_fields = source.HasFields,
                extension_handle = Id(source.ExtensionDictionary),
                xdata = xdata is null
                    ? null
                    : NativeOwnedMetadata.Buffer(
                        xdata,
                        cancel,
                        item => budget.Add(item))
            ,
                reactors = ids.ToArray(),
                owned = !includeOwned
                    ? Wire.Element(Array.Empty<object>())
                    : source is Table table
                        ? CadTableFormulaField358.Owned(
                            table,
                            tr,
                            cancel,
                            CadTableFormulaField358.Bindings(table, tr, cancel))
                        : NativeOwnedMetadata.Capture(
                            source,
                            tr,
                            cancel,
                            false
                        ),
            }
        );
        // As in Properties, the finished element is passed once to a fresh budget before it is
        // returned.
        new ModelInventoryBudget(cancel).Add(result);
        return result;
    }

    /// <summary>
    /// Properties, metadata and the token derived from them, captured together by Capture.
    /// </summary>
    internal sealed record State(Stored Properties, JsonElement Metadata, string Token);

    /// <summary>
    /// Produces the versioned view of a style used for optimistic concurrency. The exact-type check
    /// turns away subclasses. The style name, properties and metadata are serialized to UTF-8 JSON
    /// and the bytes are hashed. Renaming the style, changing any default, or changing a reactor or
    /// XData therefore changes the token.
    /// </summary>
    internal static State Capture(
        Teigha.DatabaseServices.TableStyle style,
        Transaction tr,
        Action cancel
    )
    {
        cancel();
        Require(
            style.GetType() == typeof(Teigha.DatabaseServices.TableStyle),
            "Select an exact native TableStyle.",
            "UNSUPPORTED_TABLE_STYLE"
        );
        var properties = Properties(style, cancel);
        var metadata = Metadata(style, tr, cancel);
        var material = JsonSerializer.SerializeToUtf8Bytes(
            new { name = style.Name, properties, metadata },
            Wire.Json
        );
        // The snapshot may be at most 8 * 1024 * 1024 = 8,388,608 bytes. Anything larger fails
        // with RESPONSE_LIMIT_EXCEEDED instead of being hashed.
        Require(
            material.Length <= 8 * 1024 * 1024,
            "TableStyle snapshot exceeds the actual8MiB byte budget.",
            "RESPONSE_LIMIT_EXCEEDED"
        );
        // Convert.ToHexString gives 64 uppercase hex characters for the 32-byte SHA-256 digest.
        // Resolve compares this string directly with the client's source token.
        return new State(
            properties,
            metadata,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(material))
        );
    }

    /// <summary>
    /// Proves the style is a local entry in the drawing's TableStyle dictionary and returns its
    /// key. The style must belong to this database and be directly owned by that dictionary.
    /// Exactly one dictionary key may point to it, that key must pass
    /// BlockWriteValidation.OrdinaryName, and it must equal style.Name.
    /// </summary>
    static string LocalName(
        Teigha.DatabaseServices.TableStyle style,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        Require(
            style.Database == db
                && !style.ObjectId.IsNull
                && style.OwnerId == db.TableStyleDictionaryId,
            "TableStyle is not owned by this drawing's style dictionary.",
            "STYLE_UNAVAILABLE"
        );
        var dictionary = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        string? name = null;
        var budget = new ModelInventoryBudget(cancel);
        foreach (DBDictionaryEntry entry in dictionary)
        {
            cancel();
            // Each dictionary entry goes to the budget whether or not it matches, so the scan cost
            // of a large dictionary is counted.
            budget.Add(new { key = entry.Key, value = Id(entry.Value) });
            // A second key pointing at the same ObjectId fails the Require below, because name is
            // already set by the first match.
            if (entry.Value == style.ObjectId)
            {
                Require(
                    name is null,
                    "TableStyle has multiple dictionary identities.",
                    "STYLE_UNAVAILABLE"
                );
                name = entry.Key;
            }
        }
        Require(
            name is not null
                && BlockWriteValidation.OrdinaryName(name)
                && style.Name == name,
            "Select an ordinary unqualified local TableStyle with a matching native dictionary name.",
            "STYLE_UNAVAILABLE"
        );
        return name;
    }

    /// <summary>
    /// Treats an edit as rendering if it sets either margin or any row defaults; a description-only
    /// edit does not render. For example, an edit with only Description set returns false, so
    /// Resolve collects Borrowed consumers instead of running the Consumers inventory.
    /// </summary>
    static bool Renders(TableStyleProperties337 properties) =>
        properties.HorizontalMargin is not null
        || properties.VerticalMargin is not null
        || properties.Rows is not null;

    /// <summary>
    /// Resolves a requested text style handle to its ObjectId and checks the record. It must be
    /// exactly a TextStyleTableRecord owned by this drawing's text style table, not dependent and
    /// not a shape file. Coverage problems the code cannot check become warnings instead of
    /// failures.
    /// </summary>
    static ObjectId TextStyle(
        string handle,
        Database db,
        Transaction tr,
        Action cancel,
        List<string> warnings
    )
    {
        cancel();
        var id = CadStructureWriter.Find(db, handle);
        if (
            tr.GetObject(id, OpenMode.ForRead) is not TextStyleTableRecord style
            || style.GetType() != typeof(TextStyleTableRecord)
            || style.OwnerId != db.TextStyleTableId
            || style.IsDependent
            || style.IsShapeFile
        )
            throw new DomainException(
                "STYLE_UNAVAILABLE",
                "Choose an existing ordinary local non-shape text style."
            );
        // A big-font file name or a blank typeface skips FontCoverage and adds a warning.
        // Otherwise FontCoverage.Require is called. Only its FONT_CHECK_UNAVAILABLE failure is
        // turned into a warning; any other DomainException from it propagates and stops the edit.
        if (!string.IsNullOrEmpty(style.BigFontFileName) || string.IsNullOrWhiteSpace(style.Font.TypeFace))
            warnings.Add(
                "TABLE_FONT_COVERAGE_UNVERIFIED: Selected native SHX/big-font or unresolved family needs its coverage adapter; review actual rendered glyphs."
            );
        else
            try { FontCoverage.Require(tr, id, string.Empty); }
            catch (DomainException failure) when (failure.Error.code == "FONT_CHECK_UNAVAILABLE") 
            { warnings.Add("TABLE_FONT_COVERAGE_UNVERIFIED: Installed font coverage is unavailable; review actual rendered glyphs."); }
        return id;
    }

    /// <summary>
    /// A single-content Table that uses the style and was inspected before a rendering edit. It
    /// keeps the editing snapshot, the metadata, one role name per table row and the contents
    /// snapshot, which VerifySource and Apply compare against later reads.
    /// </summary>
    internal sealed record Consumer(
        ObjectId Id,
        CadTableEditingReader.Snapshot Before,
        JsonElement Metadata,
        string[] RowRoles,
        CadTableContentsReader364.Snapshot Contents
    );

    /// <summary>
    /// A Table that uses the style during a non-rendering edit. Owner and metadata are kept so
    /// VerifyBorrowed can detect a move, relink or content change.
    /// </summary>
    internal sealed record BorrowedConsumer(
        ObjectId Id,
        ObjectId Owner,
        CadTableEditingReader.Snapshot Before,
        JsonElement Metadata
    );

    sealed record ConsumerInventory(Consumer[] Single, CadTableStyleIndexedConsumers367.Consumer[] Indexed);

    /// <summary>
    /// Collects every live Table in any block table record whose TableStyle is the given style,
    /// then applies checks before any write. Each Table must be exactly Table, owned by the record
    /// being scanned, and in a local, non-xref, non-overlay record. Its layer must be unlocked and
    /// local, and it must have no persistent reactors. Tables that
    /// CadTableStyleIndexedConsumers367.HasMultiple reports go to the indexed list; the rest are
    /// captured as single consumers.
    /// </summary>
    static ConsumerInventory Consumers(
        ObjectId style,
        Stored defaults,
        TableStyleProperties337 edits,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        var single = new List<Consumer>();
        var indexed = new List<CadTableStyleIndexedConsumers367.Consumer>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (
            ObjectId recordId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)
        )
        {
            cancel();
            var record = (BlockTableRecord)tr.GetObject(recordId, OpenMode.ForRead);
            foreach (ObjectId entityId in record)
            {
                cancel();
                // Null, invalid, erased and effectively erased ids are skipped before the object
                // is opened. So are non-Tables and Tables that use another style.
                if (
                    entityId.IsNull
                    || !entityId.IsValid
                    || entityId.IsErased
                    || entityId.IsEffectivelyErased
                    || tr.GetObject(entityId, OpenMode.ForRead) is not Table table
                    || table.TableStyle != style
                )
                    continue;
                Require(
                    table.GetType() == typeof(Table)
                        && table.OwnerId == recordId
                        && !record.IsDependent
                        && !record.IsFromExternalReference
                        && !record.IsFromOverlayReference,
                    "A referring Table is custom/external or has inconsistent ownership; its owning style-propagation adapter is required.",
                    "UNSUPPORTED_TABLE_STYLE_CONSUMER"
                );
                var layer = (LayerTableRecord)tr.GetObject(
                    table.LayerId,
                    OpenMode.ForRead
                );
                Require(
                    !layer.IsLocked && !layer.IsDependent,
                    "A referring Table is on a locked/dependent layer; unlock it before changing its inherited defaults.",
                    "LAYER_UNAVAILABLE"
                );
                using var tableDependencies = table.GetPersistentReactorIds();
                Require(
                    tableDependencies.Count == 0,
                    "A referring Table has persistent dependencies needing its owning adapter.",
                    "UNSUPPORTED_TABLE_STYLE_CONSUMER"
                );
                // Tables reported by HasMultiple are captured by the indexed adapter and skip all
                // the single-consumer capture below.
                if (CadTableStyleIndexedConsumers367.HasMultiple(table, cancel))
                {
                    var supported = CadTableStyleIndexedConsumers367.Capture(table, tr, cancel);
                    budget.Add(new { id = Id(entityId), before = supported.Before, rows = supported.RowRoles });
                    indexed.Add(supported);
                    continue;
                }
                CadTableEditingReader.Snapshot before;
                // A content shape the editing reader does not support is reported again as a
                // consumer failure that names the table's handle. Other DomainException codes
                // propagate unchanged.
                try
                {
                    before = CadTableEditingReader.Capture(
                        table,
                        cancel,
                        false,
                        true,
                        true,
                        true
                    );
                }
                catch (DomainException failure)
                    when (failure.Error.code == "UNSUPPORTED_TABLE_CONTENT")
                {
                    throw new DomainException(
                        "UNSUPPORTED_TABLE_STYLE_CONSUMER",
                        "A referring Table needs its native content adapter before a rendered style change: " + failure.Error.message,
                        details: new { id = Id(entityId) }
                    );
                }
                var metadata = Metadata(table, tr, cancel);
                var rowRoles = CadTableStyleTextInheritance373.RowRoles(table, cancel);
                var contents = CadTableContentsReader364.Capture(table, tr, cancel);
                // The editing reader and the contents reader must agree on identity, row count and
                // column count before their cell arrays are indexed together.
                Require(
                    before.Identity == contents.Identity
                        && before.Rows == contents.Rows
                        && before.Columns == contents.Columns,
                    "Actual legacy/indexed Table observations disagree on root identity or topology.",
                    "OBJECT_READ_FAILED"
                );
                // The table-level override list from the snapshot becomes a set of ints, so the
                // per-cell checks below can test membership directly.
                var rootOverrides = before.Common.GetProperty("table_overrides")
                    .EnumerateArray()
                    .Select(value => value.GetInt32())
                    .ToHashSet();
                foreach (var cell in before.Cells)
                {
                    cancel();
                    if (!CadTableEditingReader.Anchor(cell) || cell.format is null)
                        continue;
                    // Snapshot arrays are flattened row by row. For example, row 2, column 3 in a
                    // table with 5 columns gives index 2 * 5 + 3 = 13.
                    var index = (cell.row * before.Columns) + cell.column;
                    var mask = before.Values[index]?.overrides ?? 0;
                    // TitleRow maps to region 0 and HeaderRow to region 1. Every other role,
                    // including any unexpected one, maps to region 2.
                    var region = rowRoles[cell.row] == "TitleRow"
                        ? 0 : rowRoles[cell.row] == "HeaderRow" ? 1 : 2;
                    // Text inheritance applies when any requested row, not necessarily this cell's
                    // role, sets a text style, and none of three markers is present: bit 64 of the
                    // value override mask, cell override 134, and table entry 18 plus the region.
                    // For a HeaderRow cell those are 64, 134 and 19.
                    var textOn = edits.Rows?.Any(value => value.TextStyleHandle is not null)
                        == true
                        && (mask & 64) == 0
                        && !before.CellOverrides[index].Contains(134)
                        && !rootOverrides.Contains(18 + region);
                    // The same test for height uses bit 128, cell override 135 and table entry 21
                    // plus the region. For example, a DataRow cell checks table entry 23.
                    var heightOn = edits.Rows?.Any(value => value.TextHeight is not null)
                        == true
                        && (mask & 128) == 0
                        && !before.CellOverrides[index].Contains(135)
                        && !rootOverrides.Contains(21 + region);
                    // The return value is not kept here; the call only needs to run during
                    // preflight, for any cell whose text or height can inherit the edited
                    // defaults.
                    if (textOn || heightOn)
                        CadTableStyleTextInheritance373.Resolve(
                            defaults,
                            rowRoles[cell.row],
                            cell.format.cell_style,
                            Id(table.ObjectId),
                            cell.row,
                            cell.column,
                            "single_capture_defaults",
                            cancel
                        );
                }
                var consumer = new Consumer(
                    entityId,
                    before,
                    metadata,
                    rowRoles,
                    contents
                );
                budget.Add(
                    new
                    {
                        id = Id(entityId),
                        before,
                        metadata,
                        rows = rowRoles,
                        contents,
                    }
                );
                single.Add(consumer);
            }
        }
        return new ConsumerInventory([.. single], [.. indexed]);
    }

    /// <summary>
    /// Builds, but does not throw, the exception for a reactor outside the inspected consumers. The
    /// disposition is worked out in order: null, invalid, erased, otherwise live. The handle is
    /// reported only for a valid id, and the type and owner only when an object is supplied.
    /// </summary>
    static DomainException DependencyFailure(
        ObjectId id,
        DBObject? item,
        string reason
    ) =>
        new(
            "UNSUPPORTED_TABLE_STYLE_DEPENDENCY",
            "A TableStyle persistent dependency is outside its inspected native Table consumers.",
            details: new
            {
                id = id.IsNull || !id.IsValid ? null : Id(id),
                disposition = id.IsNull
                    ? "null"
                    : !id.IsValid
                        ? "invalid"
                        : id.IsErased || id.IsEffectivelyErased
                            ? "erased"
                            : "live",
                managed_type = item?.GetType().FullName,
                owner = item is null ? null : Id(item.OwnerId),
                reason,
            }
        );

    /// <summary>
    /// Records every live Table that uses the style, with its owner, content and metadata, so a
    /// change that does not render can be shown to leave those Tables as they were.
    /// </summary>
    static BorrowedConsumer[] Borrowed(
        Teigha.DatabaseServices.TableStyle style,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        // Unlike Consumers, this path does not check ownership, layer, xref state or reactors. It
        // records what each Table looked like, so VerifyBorrowed can confirm the Tables are
        // unchanged.
        var result = new List<BorrowedConsumer>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (
            ObjectId recordId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)
        )
        {
            cancel();
            foreach (ObjectId entityId in (BlockTableRecord)tr.GetObject(recordId, OpenMode.ForRead))
            {
                cancel();
                // The same liveness and style-link filter as Consumers, here comparing against the
                // style's own ObjectId.
                if (
                    entityId.IsNull
                    || !entityId.IsValid
                    || entityId.IsErased
                    || entityId.IsEffectivelyErased
                    || tr.GetObject(entityId, OpenMode.ForRead) is not Table table
                    || table.TableStyle != style.ObjectId
                )
                    continue;
                // Tables are captured with the same reader flags used for single consumers, and
                // their metadata includes layer and linetype, so VerifyBorrowed compares like with
                // like.
                var borrowed = new BorrowedConsumer(
                    entityId,
                    table.OwnerId,
                    CadTableEditingReader.Capture(table, cancel, false, true, true, true),
                    BorrowedMetadata(table, tr, cancel)
                );
                budget.Add(new { id = Id(entityId), before = borrowed.Before, metadata = borrowed.Metadata });
                result.Add(borrowed);
            }
        }
        return [.. result];
    }

    /// <summary>
    /// Adds layer, linetype and the adapter's stored entity properties to the plain metadata. A
    /// borrowed Table moved to another layer or linetype is therefore seen as changed.
    /// </summary>
    static JsonElement BorrowedMetadata(Table table, Transaction tr, Action cancel) =>
        Wire.Element(new
        {
            metadata = Metadata(table, tr, cancel),
            layer_handle = Id(table.LayerId),
            linetype_handle = Id(table.LinetypeId),
            diagnostic_properties = EntityAdapter.StoredProperties(table),
        });

    /// <summary>
    /// Projection of a table snapshot with all override flags removed: table_overrides is dropped
    /// from common, and each value's overrides is set to 0. Two projections are equal when only
    /// override flags differ. JsonElement.Clone copies each property so the dictionary does not
    /// depend on the source document.
    /// </summary>
    static JsonElement RequiredBorrowed(
        CadTableEditingReader.Snapshot value,
        Action cancel
    ) =>
        Wire.Element(
            new
            {
                identity = value.Identity,
                rows = value.Rows,
                columns = value.Columns,
                row_heights = value.RowHeights,
                column_widths = value.ColumnWidths,
                cells = value.Cells,
                common = value.Common.EnumerateObject()
                    .Where(field =>
                    {
                        cancel();
                        return field.Name != "table_overrides";
                    })
                    .ToDictionary(field => field.Name, field => field.Value.Clone()),
                values = value.Values
                    .Select(item =>
                    {
                        cancel();
                        return item is null
                            ? null
                            : item with { overrides = 0 };
                    })
                    .ToArray(),
            }
        );

    /// <summary>
    /// The complementary projection, holding only the override data: the table-level list, each
    /// value's overrides (null for empty slots) and the per-cell override lists.
    /// </summary>
    static JsonElement BorrowedOverrides(
        CadTableEditingReader.Snapshot value,
        Action cancel
    )
    {
        var values = value.Values
            .Select(item =>
            {
                cancel();
                return item?.overrides;
            })
            .ToArray();
        cancel();
        return Wire.Element(
            new
            {
                table_overrides = value.Common.GetProperty("table_overrides"),
                values,
                cell_overrides = value.CellOverrides,
            }
        );
    }

    /// <summary>
    /// Re-checks each borrowed Table against its recorded state. The Table must still be live and
    /// exactly Table, with the same owner, the same database (compared by native pointer), the same
    /// style link and identical metadata. Content, format, frame and grid must match exactly, or
    /// the check fails with TABLE_STATE_CHANGED. A difference only in override flags is accepted;
    /// it becomes a warning when a callback is supplied and is otherwise ignored.
    /// </summary>
    static void VerifyBorrowed(
        Resolved resolved,
        Database db,
        Transaction tr,
        Action cancel,
        Action<string>? warning = null
    )
    {
        foreach (var borrowed in resolved.BorrowedConsumers)
        {
            cancel();
            Require(
                borrowed.Id.IsValid
                    && !borrowed.Id.IsErased
                    && !borrowed.Id.IsEffectivelyErased,
                "A borrowed base-style consumer is no longer live.",
                "STYLE_STATE_CHANGED"
            );
            var table = tr.GetObject(borrowed.Id, OpenMode.ForRead);
            Require(
                table is Table
                    && table.GetType() == typeof(Table)
                    && table.OwnerId == borrowed.Owner
                    && table.Database?.UnmanagedObject == db.UnmanagedObject,
                "Borrowed base-style consumer type/owner/database changed.",
                "STYLE_STATE_CHANGED"
            );
            // The Require above proved the object is exactly Table, so the cast cannot fail.
            var typed = (Table)table;
            Require(
                typed.TableStyle == resolved.Source
                    && Exact(borrowed.Metadata, BorrowedMetadata(typed, tr, cancel)),
                "Borrowed base-style consumer link/root/owned metadata changed.",
                "STYLE_STATE_CHANGED"
            );
            var current = CadTableEditingReader.Capture(
                typed,
                cancel,
                false,
                true,
                true,
                true
            );
            Require(
                Exact(RequiredBorrowed(borrowed.Before, cancel), RequiredBorrowed(current, cancel)),
                "Borrowed base-style Table changed required raw content, format, frame or grid state.",
                "TABLE_STATE_CHANGED"
            );
            if (
                !Exact(BorrowedOverrides(borrowed.Before, cancel), BorrowedOverrides(current, cancel))
                && warning is not null
            )
                warning(
                    "TABLE_STYLE_SOURCE_FORMAT_OBSERVATION: Retained base Tables have matching raw values and visible formatting, but native override-state flags changed during inspection. This clone does not reassign or refresh them; inspect their current formatting before later inherited edits."
                );
        }
    }

    /// <summary>
    /// Removes from a detached clone the persistent reactors it inherited from its source. Every
    /// reactor must be an id this preflight already inspected: a consumer, borrowed Table, creation
    /// reference, indexed consumer, or the style dictionary when it owns the source. The method
    /// then proves that only the reactor list changed, and returns the clone's metadata after
    /// removal.
    /// </summary>
    static JsonElement DetachBorrowed(
        Teigha.DatabaseServices.TableStyle clone,
        Resolved resolved,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        // Captured before removal without owned data, so it can be compared with the post-removal
        // capture, which also omits owned data.
        var original = Metadata(clone, tr, cancel, includeOwned: false);
        var borrowed = new HashSet<ObjectId>();
        foreach (var item in resolved.Consumers)
        {
            cancel();
            borrowed.Add(item.Id);
        }
        foreach (var item in resolved.BorrowedConsumers)
        {
            cancel();
            borrowed.Add(item.Id);
        }
        foreach (var item in resolved.CreationReferences)
        {
            cancel();
            borrowed.Add(item.Id);
        }
        foreach (var item in resolved.IndexedConsumers)
        {
            cancel();
            borrowed.Add(item.Id);
        }
        var source = (Teigha.DatabaseServices.TableStyle)tr.GetObject(
            resolved.Source,
            OpenMode.ForRead
        );
        // The style dictionary is allowed only when CadNativeStyleDependencies349 confirms it as
        // the source's owning dictionary under the source's name.
        if (
            CadNativeStyleDependencies349.OwningDictionary(
                source,
                source.Name,
                db.TableStyleDictionaryId,
                db.TableStyleDictionaryId,
                db,
                tr,
                cancel
            )
        )
            borrowed.Add(db.TableStyleDictionaryId);
        var target = new List<ObjectId>();
        var seen = new HashSet<ObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        using (var reactors = clone.GetPersistentReactorIds())
            foreach (ObjectId id in reactors)
            {
                cancel();
                // Each reactor is given to the budget before it is classified, so even a failing
                // scan is counted.
                budget.Add(new { id = id.IsNull || !id.IsValid ? null : Id(id) });
                // Membership is tested first and uniqueness second. An unknown id fails on first
                // sight; a known id fails on its second appearance.
                if (!borrowed.Contains(id) || !seen.Add(id))
                    throw DependencyFailure(
                        id,
                        null,
                        "Detached clone contains an unclassified/repeated borrowed reactor."
                    );
                target.Add(id);
            }
        // Removal happens only after the whole list has passed, so a failed check leaves the
        // clone's reactors untouched.
        foreach (var id in target)
        {
            cancel();
            clone.RemovePersistentReactor(id);
        }
        var detached = Metadata(clone, tr, cancel, includeOwned: false);
        // The expected metadata is the original with reactors replaced by an empty array, so any
        // other difference after removal fails the Require.
        var expected = JsonNode.Parse(original.GetRawText())!.AsObject();
        expected["reactors"] = new JsonArray();
        // Beyond that exact match, the clone must carry no fields, must keep the XData recorded
        // for the source at preflight and, for a create, must have no extension dictionary.
        Require(
            Exact(Wire.Element(expected), detached)
                && !detached.GetProperty("has_fields").GetBoolean()
                && Exact(
                    detached.GetProperty("xdata"),
                    resolved.Before.Metadata.GetProperty("xdata")
                )
                && (resolved.Edit.Operation != "create_table_style"
                    || detached.GetProperty("extension_handle").ValueKind
                        == JsonValueKind.Null),
            "Detached style changed non-reactor metadata or retained unclassified create ownership.",
            "API_EXCEPTION"
        );
        // The source is checked again after the clone has been changed.
        VerifySource(resolved, db, tr, cancel);
        return detached;
    }

    /// <summary>
    /// Decides whether a style's dependencies are within what this code can handle. Field-bearing
    /// styles are refused. A create also refuses a style with an extension dictionary or a template
    /// chain that leads back to the style. Then each persistent reactor must be the owning
    /// dictionary, or a matched creation reference for a create, or an inspected Table consumer for
    /// a rendering edit.
    /// </summary>
    static void DependencyScope(
        Teigha.DatabaseServices.TableStyle style,
        Consumer[] consumers,
        BorrowedConsumer[] borrowed,
        CadTableStyleCloneReferences365.Reference[] references,
        CadTableStyleIndexedConsumers367.Consumer[] indexed,
        Database db,
        Transaction tr,
        Action cancel,
        bool creating,
        bool rendering
    )
    {
        Require(
            !style.HasFields,
            "Field-bearing TableStyle needs its owning style adapter.",
            "UNSUPPORTED_TABLE_STYLE"
        );
        if (creating)
            Require(
                style.ExtensionDictionary.IsNull,
                "Cloning a TableStyle owned extension graph needs an owner-remapping adapter; existing-style metadata edits retain ordinary owned dictionaries/Xrecords.",
                "UNSUPPORTED_STYLE_CLONE_OWNERSHIP"
            );
        // The template link is followed through OwnerId until a null owner. For example, template
        // T, owned by dictionary D, owned by a root with a null owner, gives the chain T, D, root.
        if (!style.Template.IsNull)
        {
            var current = style.Template;
            var visited = new HashSet<ObjectId>();
            var budget = new ModelInventoryBudget(cancel);
            while (!current.IsNull)
            {
                cancel();
                // The visited set turns a cycle into a failure instead of an endless loop. Invalid
                // or erased links fail the same way.
                Require(
                    current.IsValid
                        && !current.IsErased
                        && !current.IsEffectivelyErased
                        && visited.Add(current),
                    "Native template ownership is unavailable or cyclic.",
                    "UNSUPPORTED_TABLE_STYLE"
                );
                budget.Add(Id(current));
                var dependency = tr.GetObject(current, OpenMode.ForRead);
                Require(
                    dependency.Database == style.Database,
                    "A template reference belongs to another database.",
                    "UNSUPPORTED_TABLE_STYLE"
                );
                // Reaching the style itself ends the walk. An edit accepts this, but a create
                // refuses it because the clone would need its template ownership remapped.
                if (current == style.ObjectId)
                {
                    Require(
                        !creating,
                        "A source-owned template needs a native clone-ownership adapter.",
                        "UNSUPPORTED_STYLE_CLONE_OWNERSHIP"
                    );
                    break;
                }
                current = dependency.OwnerId;
            }
        }
        using var reactors = style.GetPersistentReactorIds();
        foreach (ObjectId id in reactors)
        {
            cancel();
            // Edits that neither create nor render skip every reactor check. The loop still calls
            // cancel for each reactor.
            if (!creating && !rendering)
                continue;
            if (CadNativeStyleDependencies349.OwningDictionary(
                style,
                style.Name,
                id,
                db.TableStyleDictionaryId,
                db,
                tr,
                cancel
            ))
                continue;
            if (creating)
            {
                if (!references.Any(reference => reference.Id == id))
                    throw DependencyFailure(
                        id,
                        null,
                        "Creation source reactor has no exact inspected borrowed reference."
                    );
            }
            else if (
                (!consumers.Any(table => table.Id == id)
                    && !indexed.Any(table => table.Id == id))
                || tr.GetObject(id, OpenMode.ForRead) is not Table
            )
                throw DependencyFailure(
                    id,
                    null,
                    "Rendered style edit has no inspected native Table consumer for this reactor."
                );
        }
    }

    /// <summary>
    /// Everything preflight learned, passed unchanged to Preview and Apply. CurrentStyle records
    /// the document's current TableStyle at preflight, so later checks can tell whether it was
    /// changed by the edit or by anything else.
    /// </summary>
    internal sealed record Resolved(
        TableStyleEdit337 Edit,
        ObjectId Source,
        string SourceName,
        State Before,
        ObjectId CurrentStyle,
        Dictionary<string, ObjectId> TextStyles,
        Consumer[] Consumers,
        string[] FontWarnings,
        BorrowedConsumer[] BorrowedConsumers,
        CadTableStyleCloneReferences365.Reference[] CreationReferences,
        CadTableStyleIndexedConsumers367.Consumer[] IndexedConsumers
    );

    /// <summary>
    /// Runs the preflight without writing anything. It opens the source by handle, requires an
    /// exact local TableStyle, and matches its token with the client's and, for edits, its name
    /// with the expected name. For creates it requires the new name to be unused. It then resolves
    /// requested text styles, collects whichever consumer inventory the operation needs, and checks
    /// dependencies.
    /// </summary>
    internal static Resolved Resolve(
        TableStyleEdit337 edit,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        cancel();
        var table = tr.GetObject(
            CadStructureWriter.Find(db, edit.SourceHandle),
            OpenMode.ForRead
        ) as Teigha.DatabaseServices.TableStyle;
        Require(
            table is not null
                && table.GetType() == typeof(Teigha.DatabaseServices.TableStyle),
            "Source handle is not an exact local TableStyle.",
            "STYLE_UNAVAILABLE"
        );
        var localName = LocalName(table, db, tr, cancel);
        var before = Capture(table, tr, cancel);
        // A token mismatch means the style changed after the client read it, and the request is
        // refused instead of being applied to a different state.
        Require(
            before.Token == edit.SourceToken,
            "TableStyle changed; refresh its table_style_token.",
            "STYLE_STATE_CHANGED"
        );
        var creating = edit.Operation == "create_table_style";
        Require(
            creating || localName == edit.ExpectedName,
            "TableStyle name differs from expected_name.",
            "STYLE_NAME_MISMATCH"
        );
        var styles = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        // Destination names are compared with every dictionary key case-insensitively, so "Grid"
        // blocks creating "GRID".
        if (creating)
            foreach (DBDictionaryEntry entry in styles)
            {
                cancel();
                Require(
                    !string.Equals(entry.Key, edit.Name, StringComparison.OrdinalIgnoreCase),
                    "Destination TableStyle name already exists; no overwrite.",
                    "STYLE_EXISTS"
                );
            }
        var resolvedTextStyles = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        var fontWarnings = new List<string>();
        // Dictionary.Add throws if two requested rows with a text style share a RowType. Otherwise
        // each row type maps to its checked text style id, and font warnings collect in
        // fontWarnings.
        foreach (var role in edit.Properties.Rows ?? [])
        {
            cancel();
            if (role.TextStyleHandle is { } handle)
                resolvedTextStyles.Add(role.RowType, TextStyle(handle, db, tr, cancel, fontWarnings));
        }
        // Each inventory applies to one operation: rendering edits on an existing style get
        // Consumers, non-rendering edits get Borrowed, and creates get clone references. The lists
        // that do not apply stay empty.
        var consumerInventory = !creating && Renders(edit.Properties)
            ? Consumers(
                table.ObjectId,
                before.Properties,
                edit.Properties,
                db,
                tr,
                cancel
            )
            : new ConsumerInventory([], []);
        var consumers = consumerInventory.Single;
        var borrowed = !creating && !Renders(edit.Properties)
            ? Borrowed(table, db, tr, cancel)
            : [];
        var references = creating
            ? CadTableStyleCloneReferences365.Capture(table, db, tr, cancel)
            : [];
        DependencyScope(
            table,
            consumers,
            borrowed,
            references,
            consumerInventory.Indexed,
            db,
            tr,
            cancel,
            creating,
            Renders(edit.Properties)
        );
        // Font warnings are de-duplicated with ordinal comparison, since several rows may name
        // styles with the same coverage problem.
        return new Resolved(
            edit,
            table.ObjectId,
            localName,
            before,
            db.Tablestyle,
            resolvedTextStyles,
            [.. consumers],
            fontWarnings.Distinct(StringComparer.Ordinal).ToArray(),
            [.. borrowed],
            references,
            consumerInventory.Indexed
        );
    }

    /// <summary>
    /// Repeats the preflight comparisons against live state. The source name and token must be
    /// unchanged, along with the document's current style, borrowed Tables and creation references.
    /// Each single consumer's editing token, contents token, metadata and row roles must also
    /// match, and each indexed consumer goes through its adapter's VerifyCurrent. DetachBorrowed,
    /// Preview and Apply all call it.
    /// </summary>
    static void VerifySource(
        Resolved resolved,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        cancel();
        var source = (Teigha.DatabaseServices.TableStyle)tr.GetObject(
            resolved.Source,
            OpenMode.ForRead
        );
        Require(
            LocalName(source, db, tr, cancel) == resolved.SourceName
                && Capture(source, tr, cancel).Token == resolved.Before.Token
                && db.Tablestyle == resolved.CurrentStyle,
            "TableStyle source or current document default changed since preflight.",
            "STYLE_STATE_CHANGED"
        );
        VerifyBorrowed(resolved, db, tr, cancel);
        if (resolved.Edit.Operation == "create_table_style")
            CadTableStyleCloneReferences365.Verify(
                resolved.CreationReferences,
                (Teigha.DatabaseServices.TableStyle)tr.GetObject(
                    resolved.Source,
                    OpenMode.ForRead
                ),
                db,
                tr,
                cancel
            );
        foreach (var consumer in resolved.Consumers)
        {
            cancel();
            var current = (Table)tr.GetObject(consumer.Id, OpenMode.ForRead);
            Require(
                CadTableEditingReader.Capture(
                    current,
                    cancel,
                    false,
                    true,
                    true,
                    true
                ).Token == consumer.Before.Token
                    && CadTableContentsReader364.Capture(current, tr, cancel).Token
                        == consumer.Contents.Token
                    && Exact(consumer.Metadata, Metadata(current, tr, cancel))
                    && Exact(
                        consumer.RowRoles,
                        CadTableStyleTextInheritance373.RowRoles(
                            current,
                            cancel
                        )
                    ),
                "A referring Table changed since style preflight.",
                "TABLE_STATE_CHANGED"
            );
        }
        foreach (var consumer in resolved.IndexedConsumers)
        {
            cancel();
            CadTableStyleIndexedConsumers367.VerifyCurrent(
                consumer,
                (Table)tr.GetObject(consumer.Id, OpenMode.ForRead),
                tr,
                cancel
            );
        }
    }

    /// <summary>
    /// RGB takes priority over ACI. ACI 0 maps to by-block and 256 to by-layer, and any other value
    /// is an ordinary index cast to short. For example, aci 7 gives ByAci 7, and aci 3 with rgb
    /// 255,0,0 gives a true color.
    /// </summary>
    static Color RoleColor(int? aci, RgbColor? rgb) => rgb is not null
        ? Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue)
        : aci is 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0)
        : aci is 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256)
        : Color.FromColorIndex(ColorMethod.ByAci, (short)aci!.Value);

    /// <summary>
    /// Writes only the fields the request sets, leaving everything else to the values the style
    /// already holds. Row type and alignment names are parsed as enum names. When a row sets both
    /// ACI and RGB content color, the RGB setter runs second and its value is the one kept.
    /// </summary>
    static void Set(
        Teigha.DatabaseServices.TableStyle style,
        Resolved resolved,
        Action cancel
    )
    {
        var edit = resolved.Edit.Properties;
        if (edit.Description is not null)
        {
            cancel();
            style.Description = edit.Description;
        }
        if (edit.HorizontalMargin is { } horizontal)
        {
            cancel();
            style.HorizontalCellMargin = horizontal;
        }
        if (edit.VerticalMargin is { } vertical)
        {
            cancel();
            style.VerticalCellMargin = vertical;
        }
        foreach (var role in edit.Rows ?? [])
        {
            cancel();
            // Enum.Parse accepts the RowType name, such as "HeaderRow", and the numeric value is
            // what the row setters take.
            var rowType = (int)Enum.Parse<RowType>(role.RowType);
            if (role.TextHeight is { } height)
            {
                cancel();
                style.SetTextHeight(height, rowType);
            }
            if (role.Alignment is { } alignment)
            {
                cancel();
                style.SetAlignment(Enum.Parse<CellAlignment>(alignment), rowType);
            }
            // The text style comes from the ids resolved and checked in Resolve, not from the raw
            // request handle.
            if (resolved.TextStyles.TryGetValue(role.RowType, out var textStyle))
            {
                cancel();
                style.SetTextStyle(textStyle, rowType);
            }
            if (role.ColorAci is { } aci)
            {
                cancel();
                using var color = Color.FromColorIndex(ColorMethod.ByAci, (short)aci);
                style.SetColor(color, rowType);
            }
            if (role.ColorRgb is { } channels)
            {
                cancel();
                using var color = Color.FromRgb(channels.Red, channels.Green, channels.Blue);
                style.SetColor(color, rowType);
            }
            if (role.Background is { } background)
            {
                cancel();
                // The no-background flag is written first, and a background color is written only
                // when the flag is false.
                style.SetBackgroundColorNone(background.None, rowType);
                if (!background.None)
                {
                    cancel();
                    using var color = RoleColor(background.ColorAci, background.ColorRgb);
                    style.SetBackgroundColor(color, rowType);
                }
            }
            foreach (var grid in role.Grids ?? [])
            {
                cancel();
                // Grid lines are parsed by GridLineType name. Visibility, lineweight (cast to
                // LineWeight) and color are each written only when supplied, and the color goes
                // through RoleColor.
                var line = (int)Enum.Parse<GridLineType>(grid.Line);
                if (grid.Visible is { } visible)
                {
                    style.SetGridVisibility(visible, line, rowType);
                }
                if (grid.Lineweight is { } weight)
                {
                    style.SetGridLineWeight((LineWeight)weight, line, rowType);
                }
                if (grid.ColorAci is not null || grid.ColorRgb is not null)
                {
                    using var color = RoleColor(grid.ColorAci, grid.ColorRgb);
                    style.SetGridColor(color, line, rowType);
                }
            }
        }
    }

    /// <summary>
    /// Proves the native style now holds what was requested and nothing else changed. Expected
    /// values are built from the earlier snapshot plus the request and compared in stages: global
    /// fields, row defaults, the named-style count, then each named style. Named styles may change
    /// height, font or margin only to a value the request asked for. Each failing stage throws
    /// NATIVE_TABLE_STYLE_MISMATCH with diagnostics tagged stage plus part.
    /// </summary>
    static void RequestedAndRetained(
        Stored before,
        Stored after,
        TableStyleProperties337 requested,
        Action cancel,
        string operation,
        string source,
        string stage
    )
    {
        // Throws with diagnostics built from the expected and actual values when the check fails;
        // it does nothing when the check passes.
        void Retained(
            bool good,
            string message,
            object? expectedValues,
            object? actualValues,
            string part
        )
        {
            if (!good)
                throw new DomainException(
                    "NATIVE_TABLE_STYLE_MISMATCH",
                    message,
                    details: CadTableStyleCloneDiagnostics367.Capture(
                        operation,
                        source,
                        Wire.Element(expectedValues),
                        Wire.Element(actualValues),
                        cancel,
                        stage + "_" + part,
                        "requested_and_retained_expected_defaults",
                        "actual_completed_native_defaults"
                    )
                );
        }
        // Rows and named styles are copied from after, so this first comparison covers only the
        // global fields, such as description, margins, flags, flow direction, suppression and
        // template.
        var expected = before with
        {
            description = requested.Description ?? before.description,
            horizontal_margin = requested.HorizontalMargin
                ?? before.horizontal_margin,
            vertical_margin = requested.VerticalMargin
                ?? before.vertical_margin,
            rows = after.rows,
            named_cell_styles = after.named_cell_styles,
        };
        Retained(
            Exact(expected, after),
            "Native TableStyle changed an unrequested global/default/template field.",
            expected,
            after,
            "global_defaults"
        );
        var expectedRows = new List<Row>();
        var rowsRetained = true;
        foreach (var prior in before.rows)
        {
            cancel();
            // Enumerable.Single throws if the new snapshot lacks this row type or has it twice.
            // SingleOrDefault below throws if the request names the same row type more than once.
            var actual = after.rows.Single(row => row.row_type == prior.row_type);
            var choice = requested.Rows?.SingleOrDefault(row =>
                row.RowType == prior.row_type
            );
            // Content color expects RGB first, then ACI, then the earlier value. For example, a
            // requested ACI 3 expects ("aci", 3, null). When the request sets no background, the
            // background color must be unchanged. When it turns the background off, whatever color
            // the style reports is accepted.
            var row = prior with
            {
                text_height = choice?.TextHeight ?? prior.text_height,
                alignment = choice?.Alignment ?? prior.alignment,
                text_style_handle = choice?.TextStyleHandle ?? prior.text_style_handle,
                content_color = choice?.ColorRgb is { } rgb
                    ? new TableStyleColor337(
                        "true_color",
                        null,
                        rgb.Channels()
                    )
                    : choice?.ColorAci is { } aci
                        ? new TableStyleColor337("aci", aci, null)
                        : prior.content_color,
                background_none = choice?.Background?.None ?? prior.background_none,
                background_color = choice?.Background is { } background
                    ? background.None
                        ? actual.background_color
                        : TableStyleRoleDefaults365.ExpectedColor(
                            background.ColorAci,
                            background.ColorRgb
                        )
                    : prior.background_color,
                grids = TableStyleRoleDefaults365.ExpectedGrids(
                    prior.grids,
                    choice?.Grids
                ),
            };
            expectedRows.Add(row);
            // Results are accumulated instead of failing on the first row, so the diagnostic shows
            // all expected rows together.
            rowsRetained &= Exact(row, actual);
        }
        Retained(
            rowsRetained,
            "Native requested TableStyle row defaults differ, or an unrequested row/background/data/grid default changed.",
            new { rows = expectedRows },
            new { after.rows },
            "row_defaults"
        );
        // Named styles are matched by position, which assumes the style enumerates them in the
        // same order before and after the edit.
        var beforeNames = before.named_cell_styles.EnumerateArray().ToArray();
        var afterNames = after.named_cell_styles.EnumerateArray().ToArray();
        Retained(
            beforeNames.Length == afterNames.Length,
            "Native TableStyle changed named-cell-style inventory.",
            new { beforeNames },
            new { afterNames },
            "named_inventory"
        );
        for (var index = 0; index < beforeNames.Length; index++)
        {
            cancel();
            var retained = beforeNames[index]
                .EnumerateObject()
                .ToDictionary(field => field.Name, field => field.Value.Clone());
            var current = afterNames[index];
            // A changed named height is accepted only if some requested row height equals it
            // exactly. For example, 0.18 becoming 0.25 passes only when a row asked for 0.25. The
            // accepted value is then copied into the expected entry so the final exact comparison
            // does not flag it again.
            if (!Exact(retained["text_height"], current.GetProperty("text_height")))
            {
                Retained(
                    requested.Rows?.Any(row => row.TextHeight is { } height
                        && height == current.GetProperty("text_height").GetDouble()) == true,
                    "A named style acquired a height not requested for any native row alias.",
                    new { names = new[] { Wire.Element(retained) } },
                    new { names = new[] { current } },
                    "named_height"
                );
                retained["text_height"] = current.GetProperty("text_height").Clone();
            }
            if (
                !Exact(
                    retained["text_style_handle"],
                    current.GetProperty("text_style_handle")
                )
            )
            {
                // The same rule for fonts: a new handle must equal one requested for some row, and
                // the accepted handle is copied into the expected entry.
                Retained(
                    requested.Rows?.Any(row => row.TextStyleHandle is not null
                        && row.TextStyleHandle == current
                            .GetProperty("text_style_handle")
                            .GetString()) == true,
                    "A named style acquired a font identity not requested for any native row alias.",
                    new { names = new[] { Wire.Element(retained) } },
                    new { names = new[] { current } },
                    "named_font"
                );
                retained["text_style_handle"] = current
                    .GetProperty("text_style_handle")
                    .Clone();
            }
            // Starts from the earlier margins, then replaces each changed position with its new
            // value once the change has been accepted.
            var requestedMargins = retained["margins"]
                .EnumerateArray()
                .Select(value => value.GetDouble())
                .ToArray();
            var currentMargins = current.GetProperty("margins");
            for (var margin = 0; margin < 4; margin++)
                if (requestedMargins[margin] != currentMargins[margin].GetDouble())
                {
                    // Positions 0 and 2 (top, bottom) are checked against the requested vertical
                    // margin, and 1 and 3 (left, right) against the horizontal one. If that axis
                    // was not requested, the nullable comparison is false and any change fails.
                    // For example, a horizontal request of 0.06 accepts a left margin moving to
                    // 0.06 but not to 0.07.
                    var vertical = margin is 0 or 2;
                    var expectedMargin = vertical
                        ? requested.VerticalMargin
                        : requested.HorizontalMargin;
                    Retained(
                        expectedMargin == currentMargins[margin].GetDouble(),
                        "Native named margin changed outside its selected axis/value.",
                        new { names = new[] { Wire.Element(retained) } },
                        new { names = new[] { current } },
                        "named_margin"
                    );
                    requestedMargins[margin] = currentMargins[margin].GetDouble();
                }
            retained["margins"] = Wire.Element(requestedMargins);
            // After the accepted changes are copied in, every other field of the named style, such
            // as class and grids, must be unchanged.
            Retained(
                Exact(Wire.Element(retained), current),
                "Native TableStyle changed an unrelated observed named-cell-style field.",
                new { names = new[] { Wire.Element(retained) } },
                new { names = new[] { current } },
                "named_retained_defaults"
            );
        }
    }

    /// <summary>
    /// The detached clone, its proved defaults and the warnings gathered so far.
    /// </summary>
    internal sealed record Prepared(
        Teigha.DatabaseServices.TableStyle DetachedStyle,
        Stored PreservedSource,
        string[] Warnings
    );

    /// <summary>
    /// Prepares a detached copy of the source without touching the database. It verifies the
    /// source, clones it, and rejects a clone that aliases the source, is already resident or
    /// owned, or is not exactly a TableStyle. It then proves the clone keeps every source default
    /// except the margins, removes borrowed reactors, copies the source margins back if they differ
    /// and re-proves everything. The result is a Prepared record that Apply can post.
    /// </summary>
    internal static Prepared Preview(
        Resolved resolved,
        Database db,
        Transaction tr,
        List<DBObject> owned,
        Action cancel
    )
    {
        VerifySource(resolved, db, tr, cancel);
        var source = (Teigha.DatabaseServices.TableStyle)tr.GetObject(
            resolved.Source,
            OpenMode.ForRead
        );
        cancel();
        // The clone is first held as object so that a result that is the source itself, or not a
        // DBObject, is caught before any cast or setter call.
        object? neverBorrow = source.Clone();
        Require(
            !ReferenceEquals(source, neverBorrow),
            "Native style clone returned its source; no setter was called.",
            "API_EXCEPTION"
        );
        var clone = neverBorrow as DBObject;
        Require(
            clone is not null,
            "Native TableStyle clone is not a database object; unproved native ownership was not disposed.",
            "API_EXCEPTION"
        );
        // A real detached copy has no ObjectId or owner, has a nonzero native pointer and shares
        // no pointer with the source or with anything already in the owned list. Any other result
        // is refused before the clone is added to that list.
        if (
            !clone.ObjectId.IsNull
            || !clone.OwnerId.IsNull
            || clone.UnmanagedObject == IntPtr.Zero
            || clone.UnmanagedObject == source.UnmanagedObject
            || owned.Any(item => item.UnmanagedObject == clone.UnmanagedObject)
        )
            throw new DomainException(
                "API_EXCEPTION",
                "Native TableStyle clone returned a resident/source/owned alias; no setter/disposal was performed."
            );
        // From here the clone is held in the caller's owned list. The type check follows this
        // line, so an inexact clone is already in that list when the check fails.
        owned.Add(clone);
        Require(
            clone.GetType() == typeof(Teigha.DatabaseServices.TableStyle),
            "Native TableStyle clone is not the exact detached type; no setter was called.",
            "API_EXCEPTION"
        );
        var style = (Teigha.DatabaseServices.TableStyle)clone;
        var defaultsBefore = Properties(style, cancel);
        var preservedSource = resolved.Before.Properties;
        // The clone's snapshot gets the source's margins copied in, so this first comparison
        // ignores margins. For example, a source horizontal margin of 0.06 read back as 0.09 on
        // the clone passes here and is set back to 0.06 below.
        if (
            !Exact(preservedSource, defaultsBefore with
            {
                horizontal_margin = preservedSource.horizontal_margin,
                vertical_margin = preservedSource.vertical_margin,
            })
        )
            throw new DomainException(
                "API_EXCEPTION",
                "Native TableStyle clone changed retained defaults.",
                details: CadTableStyleCloneDiagnostics367.Capture(
                    resolved.Edit.Operation,
                    Id(resolved.Source),
                    Wire.Element(preservedSource),
                    Wire.Element(defaultsBefore),
                    cancel,
                    "detached_TableStyle_clone_before_requested_setters",
                    "actual_source_defaults",
                    "actual_detached_clone_defaults"
                )
            );
        // Reactor removal runs before the margin setters, so the Require below can prove the
        // setters changed no metadata or dependencies.
        var metadata = DetachBorrowed(style, resolved, db, tr, cancel);
        if (
            defaultsBefore.horizontal_margin != preservedSource.horizontal_margin
            || defaultsBefore.vertical_margin != preservedSource.vertical_margin
        )
        {
            if (defaultsBefore.horizontal_margin != preservedSource.horizontal_margin)
            {
                cancel();
                style.HorizontalCellMargin = preservedSource.horizontal_margin;
            }
            if (defaultsBefore.vertical_margin != preservedSource.vertical_margin)
            {
                cancel();
                style.VerticalCellMargin = preservedSource.vertical_margin;
            }
            Require(
                Exact(metadata, Metadata(style, tr, cancel, includeOwned: false)),
                "Detached source-margin preservation changed native metadata or dependencies.",
                "API_EXCEPTION"
            );
            // Re-read after the margin setters so the full comparison below uses the clone's
            // current values.
            defaultsBefore = Properties(style, cancel);
        }
        if (!Exact(preservedSource, defaultsBefore))
            throw new DomainException(
                "API_EXCEPTION",
                "Native TableStyle clone changed retained defaults after actual source-margin preservation.",
                details: CadTableStyleCloneDiagnostics367.Capture(
                    resolved.Edit.Operation,
                    Id(resolved.Source),
                    Wire.Element(preservedSource),
                    Wire.Element(defaultsBefore),
                    cancel,
                    "detached_TableStyle_clone_before_requested_setters",
                    "actual_source_defaults",
                    "actual_detached_clone_defaults"
                )
            );
        // The warnings start from Resolve's font warnings and always include one
        // resident-validation notice.
        var warnings = resolved.FontWarnings.ToList();
        warnings.Add(
            "TABLE_STYLE_RESIDENT_VALIDATION: Requested defaults and inherited font coverage are checked in the owning drawing before native Table layout; recovery/Undo is not guaranteed."
        );
        if (resolved.Edit.Operation == "create_table_style")
            VerifyBorrowed(
                resolved,
                db,
                tr,
                cancel,
                warnings.Add
            );
        // The changed-name list and warnings, serialized together, must fit 224 * 1024 = 229,376
        // bytes.
        Require(
            JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    changed_names = ChangedNames(
                        resolved.Before.Properties,
                        defaultsBefore,
                        cancel
                    ),
                    warnings,
                },
                Wire.Json
            ).Length
                <= 224 * 1024,
            "Changed native alias evidence exceeds the actual response-byte budget.",
            "RESPONSE_LIMIT_EXCEEDED"
        );
        // Checked a final time so nothing between the first and last check of the source goes
        // unnoticed.
        VerifySource(resolved, db, tr, cancel);
        return new Prepared(
            style,
            defaultsBefore,
            warnings.Distinct(StringComparer.Ordinal).ToArray()
        );
    }

    /// <summary>
    /// Lists the names of named cell styles whose snapshot differs at the same position, using the
    /// name from the new snapshot. Apply calls it after RequestedAndRetained has already required
    /// both arrays to be the same length.
    /// </summary>
    static string[] ChangedNames(Stored before, Stored after, Action cancel)
    {
        var names = new List<string>();
        var beforeNames = before.named_cell_styles.EnumerateArray().ToArray();
        var afterNames = after.named_cell_styles.EnumerateArray().ToArray();
        for (var index = 0; index < beforeNames.Length; index++)
        {
            cancel();
            if (!Exact(beforeNames[index], afterNames[index]))
                names.Add(
                    afterNames[index].GetProperty("name").GetString()!
                );
        }
        return [.. names];
    }

    /// <summary>
    /// Gathers font and numeric display warnings for one single-content consumer, and only when the
    /// request set a text style. Without a post-layout snapshot it works from the before snapshot
    /// and also checks the requested default font the cell would inherit. With one, it compares
    /// each anchor's effective font to its earlier handle. Every new font is passed to
    /// CadTableValueEditor336.CheckFontCoverage, and the warnings are de-duplicated.
    /// </summary>
    static string[] CheckFonts(
        Table table,
        Consumer consumer,
        Resolved resolved,
        Stored expected,
        Database db,
        Transaction tr,
        Action cancel,
        CadTableEditingReader.Snapshot? after = null
    )
    {
        if (resolved.TextStyles.Count == 0)
            return [];
        var before = consumer.Before;
        var current = after ?? before;
        var warnings = new List<string>();
        var rootOverrides = before.Common.GetProperty("table_overrides")
            .EnumerateArray()
            .Select(value => value.GetInt32())
            .ToHashSet();
        foreach (var cell in before.Cells)
        {
            cancel();
            if (!CadTableEditingReader.Anchor(cell) || cell.format is null)
                continue;
            var preIndex = (cell.row * before.Columns) + cell.column;
            // The current snapshot is indexed with the earlier column count, which relies on the
            // topology check done when the consumer was captured.
            var post = current.Cells[preIndex];
            var role = consumer.RowRoles[cell.row];
            var regionIndex = role == "TitleRow" ? 0
                : role == "HeaderRow" ? 1 : 2;
            // The same three markers Consumers uses for text (bit 64, cell override 134, table
            // entry 18 plus the region) mark a cell whose font does not follow the style.
            var hasTextOverride = ((before.Values[preIndex]?.overrides ?? 0) & 64) != 0
                || before.CellOverrides[preIndex].Contains(134)
                || rootOverrides.Contains(18 + regionIndex);
            if (post.content_count != 0)
            {
                // Inside this branch the content count is nonzero, so content index 0 is passed.
                var handle = CadTableStyleTextInheritance373.EffectiveFont(
                    table,
                    post.row,
                    post.column,
                    post.content_count == 0 ? null : 0,
                    db,
                    tr,
                    cancel
                );
                if (handle != cell.format.text_style_handle)
                    warnings.AddRange(
                        CadTableValueEditor336.CheckFontCoverage(
                            table,
                            post,
                            CadStructureWriter.Find(db, handle),
                            tr,
                            cancel
                        )
                    );
                if (after is null && !hasTextOverride)
                {
                    var beforeDefaults = CadTableStyleTextInheritance373.Resolve(
                        resolved.Before.Properties,
                        role,
                        cell.format.cell_style,
                        Id(table.ObjectId),
                        cell.row,
                        cell.column,
                        "single_before_defaults",
                        cancel
                    );
                    var requestedDefaults = CadTableStyleTextInheritance373.Resolve(
                        expected,
                        role,
                        cell.format.cell_style,
                        Id(table.ObjectId),
                        cell.row,
                        cell.column,
                        "single_requested_defaults",
                        cancel
                    );
                    // Coverage of the requested default font is checked only when the cell's font
                    // currently equals the earlier default, so it would follow the change. The
                    // font must also differ from both the effective font and the cell's own font.
                    if (
                        cell.format.text_style_handle == beforeDefaults.Font
                        && requestedDefaults.Font is { } requestedHandle
                        && requestedHandle != handle
                        && requestedHandle != cell.format.text_style_handle
                    )
                        warnings.AddRange(
                            CadTableValueEditor336.CheckFontCoverage(
                                table,
                                cell,
                                CadStructureWriter.Find(db, requestedHandle),
                                tr,
                                cancel
                            )
                        );
                }
                // Cells whose earlier value type is Long or Double always get a numeric display
                // warning, since the change may reformat how they render.
                if (
                    before.Values[preIndex]?.data_type is "Long" or "Double"
                )
                    warnings.Add(
                        "TABLE_NUMERIC_DISPLAY_COVERAGE_UNVERIFIED: Native numeric display may reformat after inheritance; inspect actual rendered glyphs after the style change."
                    );
            }
        }
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// After layout, checks that each anchor cell's text style and height match what inheritance
    /// should produce. Row roles must be unchanged, and each anchor must still have a format. Cells
    /// that can inherit the edited text or height have their before and after defaults resolved
    /// from the earlier and new style snapshots. Other cells use their own recorded font and height
    /// for both, so VerifyText expects them unchanged.
    /// </summary>
    static void VerifyTextInheritance(
        Table table,
        Consumer consumer,
        CadTableEditingReader.Snapshot after,
        Resolved resolved,
        Stored expected,
        Action cancel
    )
    {
        var before = consumer.Before;
        Require(
            Exact(
                consumer.RowRoles,
                CadTableStyleTextInheritance373.RowRoles(table, cancel)
            ),
            "Native style inheritance changed single-content row-role identities.",
            "NATIVE_TABLE_STYLE_MISMATCH"
        );
        var rootOverrides = before.Common.GetProperty("table_overrides")
            .EnumerateArray()
            .Select(value => value.GetInt32())
            .ToHashSet();
        foreach (var cell in before.Cells)
        {
            cancel();
            if (!CadTableEditingReader.Anchor(cell) || cell.format is null)
                continue;
            var index = (cell.row * before.Columns) + cell.column;
            var actual = after.Cells[index];
            Require(
                actual.format is not null,
                "Native style inheritance lost an anchor's format.",
                "NATIVE_TABLE_STYLE_MISMATCH"
            );
            var role = consumer.RowRoles[cell.row];
            var regionIndex = role == "TitleRow" ? 0
                : role == "HeaderRow" ? 1 : 2;
            var textChanged = resolved.Edit.Properties.Rows?.Any(value =>
                value.TextStyleHandle is not null
            ) == true;
            var heightChanged = resolved.Edit.Properties.Rows?.Any(value =>
                value.TextHeight is not null
            ) == true;
            var mask = before.Values[index]?.overrides ?? 0;
            // A cell counts as text-controlled or height-controlled when any of its three markers
            // is set. These are the same numbers Consumers and CheckFonts use.
            var textControlled = (mask & 64) != 0
                || before.CellOverrides[index].Contains(134)
                || rootOverrides.Contains(18 + regionIndex);
            var heightControlled = (mask & 128) != 0
                || before.CellOverrides[index].Contains(135)
                || rootOverrides.Contains(21 + regionIndex);
            // && binds tighter than ||, so this reads (text edited and not controlled) or (height
            // edited and not controlled).
            var inheritableText = textChanged && !textControlled
                || heightChanged && !heightControlled;
            var beforeDefaults = inheritableText
                ? CadTableStyleTextInheritance373.Resolve(
                    resolved.Before.Properties,
                    role,
                    cell.format.cell_style,
                    Id(table.ObjectId),
                    cell.row,
                    cell.column,
                    "single_before_defaults",
                    cancel
                )
                : new CadTableStyleTextInheritance373.Defaults(
                    cell.format.text_style_handle,
                    cell.format.text_height,
                    null,
                    "retained_explicit_or_unselected_text"
                );
            var afterDefaults = inheritableText
                ? CadTableStyleTextInheritance373.Resolve(
                    expected,
                    role,
                    cell.format.cell_style,
                    Id(table.ObjectId),
                    cell.row,
                    cell.column,
                    "single_after_defaults",
                    cancel
                )
                : beforeDefaults;
            CadTableStyleTextInheritance373.VerifyText(
                Id(table.ObjectId),
                cell.row,
                cell.column,
                cell.format.cell_style,
                role,
                beforeDefaults,
                afterDefaults,
                cell.format.text_style_handle,
                actual.format.text_style_handle,
                cell.format.text_height,
                actual.format.text_height,
                textChanged,
                heightChanged,
                textControlled,
                heightControlled
            );
        }
    }

    /// <summary>
    /// Checks the newly posted style's attachments. Its XData must equal the source's XData
    /// recorded at preflight, it must have no extension dictionary, its reactors must be unique and
    /// each confirmed as its owning dictionary, and the metadata's reactor list must match the
    /// reactors enumerated now. On success it returns with no result; otherwise it throws with each
    /// flag and an expected-versus-observed diagnostic.
    /// </summary>
    static void VerifyCreatedMetadata(
        Teigha.DatabaseServices.TableStyle result,
        Resolved resolved,
        State actual,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        var extension = resolved.Before.Metadata.GetProperty("xdata");
        var noExtension = actual.Metadata.GetProperty("extension_handle")
            .ValueKind == JsonValueKind.Null;
        var reactorIds = new List<string>();
        var ownedReactors = new List<string>();
        var identities = new HashSet<ObjectId>();
        var owned = true;
        using (var reactors = result.GetPersistentReactorIds())
            foreach (ObjectId id in reactors)
            {
                cancel();
                reactorIds.Add(Id(id)!);
                // A repeated reactor makes identities.Add return false, so it counts as unowned
                // just as a reactor outside the dictionary does.
                if (
                    identities.Add(id)
                    && CadNativeStyleDependencies349.OwningDictionary(
                        result,
                        result.Name,
                        id,
                        db.TableStyleDictionaryId,
                        db,
                        tr,
                        cancel
                    )
                )
                    ownedReactors.Add(Id(id)!);
                else
                    owned = false;
            }
        var reactorsExact = Exact(
            actual.Metadata.GetProperty("reactors"),
            Wire.Element(reactorIds)
        );
        if (Exact(extension, actual.Metadata.GetProperty("xdata")) && noExtension && owned && reactorsExact)
            return;
        var expected = Wire.Element(new
        {
            xdata = extension,
            extension_handle = (string?)null,
            reactors = new
            {
                handles = ownedReactors.ToArray(),
                dependent_records = ownedReactors.ToArray(),
            },
        });
        var observed = Wire.Element(new
        {
            xdata = actual.Metadata.GetProperty("xdata"),
            extension_handle = actual.Metadata.GetProperty("extension_handle"),
            reactors = new
            {
                handles = actual.Metadata.GetProperty("reactors"),
                dependent_records = reactorIds.ToArray(),
            },
        });
        throw new DomainException(
            "NATIVE_TABLE_STYLE_MISMATCH",
            "Native style clone did not retain XData or gained unowned dependencies.",
            details: new
            {
                source = Id(resolved.Source),
                style = Id(result.ObjectId),
                dictionary = Id(db.TableStyleDictionaryId),
                xdata = Exact(extension, actual.Metadata.GetProperty("xdata")),
                extension = noExtension,
                dependencies = owned,
                exact_reactors = reactorsExact,
                reactor_count = reactorIds.Count,
                owned_reactor_count = ownedReactors.Count,
                diagnostics = CadTableStyleCloneDiagnostics367.Capture(
                    resolved.Edit.Operation,
                    Id(resolved.Source),
                    expected,
                    observed,
                    cancel,
                    "resident_TableStyle_clone_metadata_after_requested_setters",
                    "retained_source_xdata_no_extension_and_exact_proved_owner_dictionary_reactors",
                    "actual_created_style_xdata_extension_and_reactors"
                ),
            }
        );
    }

    internal sealed record Applied(StructureChange Change, TableStyleChange337 Details);

    /// <summary>
    /// Performs the write. It re-verifies preflight state, then either posts the prepared clone
    /// under the new name and registers it with the transaction, or opens the source for write, and
    /// runs Set. It proves that name, current default and requested values hold, and that metadata
    /// is unchanged or, for a create, owned as expected. It then regenerates each inspected Table
    /// and checks it, and proves the regenerations left the style alone. The result is a
    /// StructureChange plus a detailed TableStyleChange337.
    /// </summary>
    internal static Applied Apply(
        StructureWriteArguments args,
        int index,
        Resolved resolved,
        Prepared prepared,
        Database db,
        Transaction tr,
        WriteJob job
    )
    {
        Action cancel = job.CheckCancellation;
        VerifySource(resolved, db, tr, cancel);
        var warnings = prepared.Warnings.ToList();
        var creating = resolved.Edit.Operation == "create_table_style";
        Teigha.DatabaseServices.TableStyle style;
        ObjectId id;
        if (creating)
        {
            cancel();
            // PostTableStyleToDatabase must return the same ObjectId the detached object now
            // reports. AddNewlyCreatedDBObject then hands the new object to the transaction.
            id = prepared.DetachedStyle.PostTableStyleToDatabase(
                db,
                resolved.Edit.Name
            );
            style = prepared.DetachedStyle;
            Require(
                !id.IsNull && id == style.ObjectId,
                "Native style posting did not return its exact new resident identity.",
                "NATIVE_TABLE_STYLE_MISMATCH"
            );
            tr.AddNewlyCreatedDBObject(style, true);
            Require(
                LocalName(style, db, tr, cancel) == resolved.Edit.Name
                    && db.Tablestyle == resolved.CurrentStyle,
                "Native style posting did not establish its exact local owning dictionary/current default.",
                "NATIVE_TABLE_STYLE_MISMATCH"
            );
            // Posting itself must not change any default, so the posted snapshot must equal the
            // one Preview proved.
            var posted = Properties(style, cancel);
            if (!Exact(prepared.PreservedSource, posted))
                throw new DomainException(
                    "NATIVE_TABLE_STYLE_MISMATCH",
                    "Native posting changed retained source defaults before requested setters.",
                    details: CadTableStyleCloneDiagnostics367.Capture(
                        resolved.Edit.Operation,
                        Id(resolved.Source),
                        Wire.Element(prepared.PreservedSource),
                        Wire.Element(posted),
                        cancel,
                        "resident_TableStyle_posted_before_requested_setters",
                        "proved_detached_source_copy_defaults",
                        "actual_posted_source_copy_defaults"
                    )
                );
            Set(style, resolved, cancel);
        }
        else
        {
            style = (Teigha.DatabaseServices.TableStyle)tr.GetObject(
                resolved.Source,
                OpenMode.ForWrite
            );
            id = style.ObjectId;
            Set(style, resolved, cancel);
        }
        // For both operations the style must sit under the expected dictionary key, and the
        // document's current TableStyle must still be the one recorded at preflight.
        Require(
            LocalName(style, db, tr, cancel)
                == (creating ? resolved.Edit.Name! : resolved.SourceName)
                && db.Tablestyle == resolved.CurrentStyle,
            "Native TableStyle owner/name/current document default changed unexpectedly.",
            "NATIVE_TABLE_STYLE_MISMATCH"
        );
        var after = Capture(style, tr, cancel);
        RequestedAndRetained(
            resolved.Before.Properties,
            after.Properties,
            resolved.Edit.Properties,
            cancel,
            resolved.Edit.Operation,
            Id(resolved.Source)!,
            "resident_TableStyle_after_requested_setters"
        );
        // For a create, the source's token must be unchanged, because posting a clone must not
        // touch the source. Then the new style's metadata, borrowed Tables and creation references
        // are checked.
        if (creating)
        {
            Require(
                Capture(
                    (Teigha.DatabaseServices.TableStyle)tr.GetObject(
                        resolved.Source,
                        OpenMode.ForRead
                    ),
                    tr,
                    cancel
                ).Token
                    == resolved.Before.Token,
                "Native style posting changed its source.",
                "NATIVE_TABLE_STYLE_MISMATCH"
            );
            VerifyCreatedMetadata(style, resolved, after, db, tr, cancel);
            VerifyBorrowed(resolved, db, tr, cancel, warnings.Add);
            CadTableStyleCloneReferences365.Verify(
                resolved.CreationReferences,
                (Teigha.DatabaseServices.TableStyle)tr.GetObject(
                    resolved.Source,
                    OpenMode.ForRead
                ),
                db,
                tr,
                cancel
            );
        }
        else
            Require(
                Exact(resolved.Before.Metadata, after.Metadata),
                "Native style edit changed identity/owned metadata or persistent dependencies.",
                "NATIVE_TABLE_STYLE_MISMATCH"
            );
        // These font checks run before any layout, against pre-edit snapshots, so coverage
        // problems with the newly inherited fonts are reported up front.
        foreach (var consumer in resolved.Consumers)
        {
            cancel();
            warnings.AddRange(
                CheckFonts(
                    (Table)tr.GetObject(consumer.Id, OpenMode.ForRead),
                    consumer,
                    resolved,
                    after.Properties,
                    db,
                    tr,
                    cancel
                )
            );
        }
        foreach (var consumer in resolved.IndexedConsumers)
        {
            cancel();
            warnings.AddRange(
                CadTableStyleIndexedConsumers367.CheckFonts(
                    consumer,
                    resolved.Before.Properties,
                    after.Properties,
                    resolved.Edit.Properties,
                    db,
                    tr,
                    cancel
                )
            );
        }
        // Each single consumer is regenerated with GenerateLayout and RecomputeTableBlock(true)
        // before its snapshots are taken again and compared with the preflight state and the new
        // defaults.
        foreach (var consumer in resolved.Consumers)
        {
            cancel();
            var table = (Table)tr.GetObject(consumer.Id, OpenMode.ForWrite);
            table.GenerateLayout();
            cancel();
            table.RecomputeTableBlock(true);
            cancel();
            // Declared outside the try so that the catch can include whichever observations were
            // made before a failure; either may still be null.
            CadTableEditingReader.Snapshot? postLayout = null;
              CadTableContentsReader364.Snapshot? postContents = null;
              try
              {
                postLayout = CadTableEditingReader.Capture(
                    table,
                    cancel,
                    false,
                    true,
                    true,
                    true
                );
                postContents = CadTableContentsReader364.Capture(table, tr, cancel);
                CadTableStyleConsumerPreservation375.VerifyLegacyMetadata(
                  consumer,
                  postLayout,
                  Metadata(table, tr, cancel),
                  postContents,
                  cancel
                );
                warnings.AddRange(
                    CadTableStyleConsumerPreservation375.VerifySingle(
                        consumer,
                        postLayout,
                        postContents,
                        resolved.Before.Properties,
                        after.Properties,
                        resolved.Edit.Properties,
                        cancel
                    )
                );
                VerifyTextInheritance(
                    table,
                    consumer,
                    postLayout,
                    resolved,
                    after.Properties,
                    cancel
                );
                CadTableFormulaEditor343.ObserveEvaluation(
                    consumer.Before,
                    postLayout,
                    cancel,
                    warnings
                );
                warnings.AddRange(
                    CheckFonts(
                        table,
                        consumer,
                        resolved,
                        after.Properties,
                        db,
                        tr,
                        cancel,
                        postLayout
                    )
                );
              }
              catch (DomainException failure)
              {
                  // A failure that already carries consumer context is rethrown as is. Any other
                  // failure is wrapped with this Table's handle, its earlier snapshot and the
                  // partial observations.
                  if (CadTableStyleConsumerPreservation375.HasContext(failure))
                      throw;
                  throw CadTableStyleConsumerPreservation375.Diagnostics(
                      failure,
                      Id(consumer.Id)!,
                      "single_consumer_after_native_layout",
                      new { consumer.Before, consumer.RowRoles },
                      new { after = postLayout, contents = postContents },
                      cancel
                  );
              }
        }
        // Indexed consumers go through the same layout steps, then their adapter captures,
        // verifies and checks fonts.
        foreach (var consumer in resolved.IndexedConsumers)
        {
            cancel();
            var table = (Table)tr.GetObject(
                consumer.Id,
                OpenMode.ForWrite
            );
              table.GenerateLayout();
              cancel();
              table.RecomputeTableBlock(true);
              cancel();
              CadTableStyleIndexedConsumers367.Consumer? observedIndexed = null;
              try
              {
                  observedIndexed = CadTableStyleIndexedConsumers367.Capture(
                      table,
                      tr,
                      cancel
                  );
                  Require(
                      Exact(consumer.RowRoles, observedIndexed.RowRoles),
                      "Native style inheritance changed indexed row-role identities.",
                      "NATIVE_TABLE_STYLE_MISMATCH"
                  );
                  warnings.AddRange(
                      CadTableStyleIndexedConsumers367.Verify(
                          consumer,
                          observedIndexed.Before,
                          resolved.Before.Properties,
                          after.Properties,
                          resolved.Edit.Properties,
                          cancel
                      )
                  );
                  warnings.AddRange(
                      CadTableStyleIndexedConsumers367.CheckFonts(
                          consumer,
                          resolved.Before.Properties,
                          after.Properties,
                          resolved.Edit.Properties,
                          db,
                          tr,
                          cancel,
                          observedIndexed.Before
                      )
                  );
              }
              catch (DomainException failure)
              {
                  if (CadTableStyleConsumerPreservation375.HasContext(failure))
                      throw;
                  throw CadTableStyleConsumerPreservation375.Diagnostics(
                      failure,
                      Id(consumer.Id)!,
                      "indexed_consumer_after_native_layout",
                      new { consumer.Before, consumer.RowRoles },
                      new { after = observedIndexed },
                      cancel
                  );
              }
        }

        // Regenerating the consumers must not change the style or the current document style. The
        // style is read again and compared with the snapshot taken right after the setters.
        var finalStyle = Properties(style, cancel);
        var finalMetadata = Metadata(style, tr, cancel);
        if (
            db.Tablestyle != resolved.CurrentStyle
            || !Exact(after.Properties, finalStyle)
            || !Exact(after.Metadata, finalMetadata)
        )
            throw CadTableStyleConsumerPreservation375.Diagnostics(
                new DomainException(
                    "NATIVE_TABLE_STYLE_MISMATCH",
                    "Native table refresh changed its reusable style/current default."
                ),
                Id(id)!,
                "reusable_style_after_all_consumer_layouts",
                new
                {
                    current = Id(resolved.CurrentStyle),
                    properties = after.Properties,
                    metadata = after.Metadata,
                },
                new
                {
                    current = Id(db.Tablestyle),
                    properties = finalStyle,
                    metadata = finalMetadata,
                },
                cancel
            );
        var entity = new EntityRef(args.BridgeId, args.DocumentId, Id(id)!);
        var sourceRef = new EntityRef(args.BridgeId, args.DocumentId, Id(resolved.Source)!);
        // Warnings pass through BoundedWarnings when any single consumer had a value with a
        // formula; otherwise they are only de-duplicated. Indexed consumers are not part of this
        // test.
        var formulaChange = resolved.Consumers.Any(consumer =>
            consumer.Before.Values.Any(value => value?.formula is not null)
        );
        var finalWarnings = formulaChange
            ? CadTableFormulaEditor343.BoundedWarnings(warnings, cancel)
            : warnings.Distinct(StringComparer.Ordinal).ToArray();
        var names = ChangedNames(resolved.Before.Properties, after.Properties, cancel);
        var change = new StructureChange(
            index,
            resolved.Edit.Operation,
            entity,
            "table_style",
            style.Name,
            created: creating
        );
        // The consumer count adds single and indexed Tables. An empty changed-name list or warning
        // list is reported as null rather than an empty array.
        return new Applied(
            change,
            new TableStyleChange337(
                index,
                entity,
                sourceRef,
                after.Token,
                resolved.Consumers.Length + resolved.IndexedConsumers.Length,
                names.Length == 0 ? null : names,
                finalWarnings.Length == 0 ? null : finalWarnings
            )
        );
    }

    /// <summary>
    /// Returns the style's stored defaults together with an editing verdict. Properties runs
    /// outside the try, so a failure there propagates. The ownership, capture and field checks
    /// inside the try only decide whether editing is offered with a token. Cancellation is always
    /// rethrown; a DomainException gives "code: message", and any other exception gives only its
    /// type name.
    /// </summary>
    internal static TableStyleRead337 ReadProperties(
        Teigha.DatabaseServices.TableStyle style,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        var stored = Properties(style, cancel);
        TableStyleEditing337 editing;
        try
        {
            LocalName(style, db, tr, cancel);
            var captured = Capture(style, tr, cancel);
            Require(
                !style.HasFields,
                "Field-bearing TableStyle needs its owning adapter.",
                "UNSUPPORTED_TABLE_STYLE"
            );
            editing = new TableStyleEditing337(true, captured.Token, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DomainException failure)
        {
            editing = new TableStyleEditing337(
                false,
                null,
                failure.Error.code + ": " + failure.Error.message
            );
        }
        catch (Exception failure)
        {
            editing = new TableStyleEditing337(
                false,
                null,
                "Native TableStyle editing metadata unavailable: "
                + failure.GetType().Name
            );
        }
        // Row reads leave out data type, unit and format. Named cell styles are reduced to their
        // names, and lifecycle data comes from CadNativeStyleLifecycle352.Describe.
        return new TableStyleRead337(
            stored.description,
            stored.horizontal_margin,
            stored.vertical_margin,
            [
                .. stored.rows.Select(row => new TableStyleRowRead337(
                    row.row_type,
                    row.text_height,
                    row.alignment,
                    row.text_style_handle,
                    row.content_color,
                    row.background_none,
                    row.background_color,
                    row.grids
                )),
            ],
            editing,
            [
                .. stored.named_cell_styles
                .EnumerateArray()
                .Select(cell => cell.GetProperty("name").GetString()!),
            ],
            CadNativeStyleLifecycle352.Describe(
                style,
                db,
                tr,
                cancel
            )
        );
    }

    /// <summary>
    /// Wraps ReadProperties so a failure becomes a message instead of an exception, except
    /// cancellation, which is rethrown. The serialized result must fit 224 * 1024 = 229,376 bytes.
    /// A DomainException message longer than 1024 characters is replaced by a fixed message after
    /// the code.
    /// </summary>
    internal static (TableStyleRead337?, string?) TryReadProperties(
        Teigha.DatabaseServices.TableStyle style,
        Database db,
        Transaction tr,
        Action cancel
    )
    {
        try
        {
            var result = ReadProperties(style, db, tr, cancel);
            Require(
                JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 224 * 1024,
                "Compact TableStyle metadata exceeds the actual response-byte budget.",
                "RESPONSE_LIMIT_EXCEEDED"
            );
            return (result, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DomainException failure)
        {
            return (null, failure.Error.code + ": " + (failure.Error.message.Length <= 1024 ? failure.Error.message : "Native TableStyle metadata unavailable; reason exceeds diagnostic byte allowance."));
        }
        catch (Exception failure)
        {
            return (
                null,
                "Native TableStyle metadata unavailable: " + failure.GetType().Name
            );
        }
    }
}
