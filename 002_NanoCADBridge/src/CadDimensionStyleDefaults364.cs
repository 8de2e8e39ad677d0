/*
 * Snapshots a native dimension style, the database's current DIM defaults and every dimension that
 * uses the style, then checks that a default edit changed only what was asked. Capture returns a
 * State: sorted style reactor handles, the current layer/text style/dimension style selections, a
 * detached-defaults JSON, and per-dimension stable and effective JSON. Set writes the requested
 * values into a style record. Verify recaptures with the same consumer-inventory flag and compares
 * field by field against the earlier State. RequireNotation checks whether the style's text font
 * can show the symbols that the requested formats generate, and returns a warning string when it
 * cannot be confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Mgdb = Teigha.DatabaseServices;
using Mgg = Teigha.Geometry;
using NanoCAD.Contracts;

#nullable enable
namespace NanoCADBridge;

/// <summary>Complete native dimension-style mutation outside the authored style record.</summary>
internal static class CadDimensionStyleDefaults364
{
    /// <summary>
    /// Returns null for a null id; otherwise returns the normalized handle string, which is also
    /// the sort key for reactors and consumers.
    /// </summary>
    private static string? Id(Mgdb.ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// An id counts as usable only if it is non-null, valid, and neither erased nor effectively
    /// erased.
    /// </summary>
    private static bool Live(Mgdb.ObjectId id)
        => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Every failed check throws the same NATIVE_DIMENSION_STYLE_MISMATCH code, with the given
    /// message and optional details.
    /// </summary>
    private static void Need(bool good, string message, object? details = null)
    {
        if (!good)
            throw new DomainException("NATIVE_DIMENSION_STYLE_MISMATCH", message, false, details);
    }
    /// <summary>
    /// Compares raw JSON text, so any difference in property order or number formatting also counts
    /// as a mismatch.
    /// </summary>
    private static bool Exact(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    /// <summary>
    /// The null-forgiving operator assumes a non-null id; a null id would yield a null handle here.
    /// </summary>
    private static EntityRef Ref(EntityRef context, Mgdb.ObjectId id)
        => new(context.bridge_instance_id, context.document_id, Id(id)!);

    /// <summary>
    /// Reads the database's current DIM defaults through a detached record and converts them to
    /// JSON for later comparison.
    /// </summary>
    private static JsonElement CurrentDefaults(EntityRef context, Mgdb.Database db,
        Mgdb.Transaction tr, Action cancel)
    {
        cancel();
        Mgdb.DimStyleTableRecord orphan = db.GetDimstyleData();
        // The returned record must be exactly the base record type and must not be in the database
        // (null ObjectId). Otherwise the method rejects it.
        if (orphan is null || orphan.GetType() != typeof(Mgdb.DimStyleTableRecord) ||
            !orphan.ObjectId.IsNull)
        {
            // Suppresses the finalizer of the rejected record before throwing, since that record
            // is never passed to a using block.
            if (orphan is not null) GC.SuppressFinalize(orphan);
            throw new DomainException("UNSAFE_NATIVE_CLONE",
                "Current DIM defaults did not return an exact detached record.");
        }
        using Mgdb.DimStyleTableRecord record = orphan;
        // The same cancel delegate is passed for both callback parameters of the reader.
        return Wire.Element(DimensionStyleMetadataReader.ReadDetached(
            record, context, tr, db, id => Ref(context, id), cancel, cancel));
    }

    /// <summary>
    /// Stable holds identity, appearance, geometry and stored data that must stay byte-identical
    /// across an edit; Effective holds the style-derived values that may change only on requested
    /// paths.
    /// </summary>
    internal sealed record Consumer(Mgdb.ObjectId Id, JsonElement Stable, JsonElement Effective);
    /// <summary>
    /// ConsumerInventory records whether dimensions were enumerated, so Verify can recapture in the
    /// same mode.
    /// </summary>
    internal sealed record State(Mgdb.ObjectId Style,
        Mgdb.ObjectId CurrentLayer,
        Mgdb.ObjectId CurrentTextStyle,
        Mgdb.ObjectId CurrentDimensionStyle,
        JsonElement CurrentDefaults,
        JsonElement StyleReactors,
        Consumer[] Consumers,
        bool ConsumerInventory);

    /// <summary>
    /// Produces the before/after record for one dimension that refers to the style, refusing kinds
    /// and contexts it cannot compare.
    /// </summary>
    private static Consumer CaptureDimension(Mgdb.Dimension opened,
        Mgdb.ObjectId style, Mgdb.Database db, Mgdb.Transaction tr, Action cancel)
    {
        cancel();
        Need(CadNativeDimensionBinding357.Supported(opened), "A referring native dimension kind needs its owning adapter.",
             CadNativeDimensionBinding357.NativeDetails(opened));
        // The binding yields the concrete native object used for every read below, and it is
        // disposed when the method returns.
        using var binding = CadNativeDimensionBinding357.Bind(opened);
        Mgdb.Dimension dimension = (Mgdb.Dimension)binding.Value;
        Need(Live(dimension.ObjectId) && ReferenceEquals(dimension.Database, db) &&
             dimension.DimensionStyle == style && Live(dimension.OwnerId),
             "A referring dimension identity/style/owner is unavailable.");
        Mgdb.BlockTableRecord? block = tr.GetObject(dimension.OwnerId, Mgdb.OpenMode.ForRead) as
            Mgdb.BlockTableRecord;
        // Only an ordinary block record in this database's block table is accepted; dependent,
        // dynamic, external-reference and overlay blocks are refused.
        if (block is null || block.GetType() != typeof(Mgdb.BlockTableRecord) ||
            !ReferenceEquals(block.Database, db) || block.OwnerId != db.BlockTableId ||
            block.IsDependent || block.IsDynamicBlock || block.IsFromExternalReference ||
            block.IsFromOverlayReference)
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT",
                "A referring dimension requires its native owning source route.",
                details: new { dimension = Id(dimension.ObjectId), owner = Id(dimension.OwnerId) });
        using var consumerReactors = dimension.GetPersistentReactorIds();
        // Dimensions with fields, persistent reactors (for example associativity) or an annotative
        // (contextual) state are refused; they need their owning route before inherited defaults
        // change.
        Need(!dimension.HasFields && consumerReactors.Count == 0 && dimension.Annotative != Mgdb.AnnotativeStates.True,
             "Associated, field-bearing or contextual dimensions require their owning route before changing inherited defaults.",
             new { dimension = Id(dimension.ObjectId), fields = dimension.HasFields, persistentReactors = consumerReactors.Count, annotative = (int)dimension.Annotative });
        // Each capture gets its own budget, which is passed the xdata buffer, the stable wire and
        // the effective snapshot.
        var budget = new ModelInventoryBudget(cancel);
        using var consumerXdata = dimension.XData;
        using var consumerColor = dimension.Color;
        JsonElement stable = NativeOwnedMetadata.Capture(dimension, tr, cancel,
            false, null, false, null);
        // The stable wire deliberately includes text position only when the default position is
        // not used, so a default-positioned dimension whose computed position moves still compares
        // equal.
        JsonElement stableWire = Wire.Element(new
        {
            id = Id(dimension.ObjectId)!, owner_id = Id(dimension.OwnerId)!,
            kind = dimension.GetType().FullName!,
            native_details = CadNativeDimensionBinding357.NativeDetails(dimension),
            style_id = Id(dimension.DimensionStyle)!,
            layer_id = Id(dimension.LayerId)!, visible = dimension.Visible,
            color = new { method = consumerColor.ColorMethod.ToString(),
                index = consumerColor.ColorIndex, red = consumerColor.Red,
                green = consumerColor.Green, blue = consumerColor.Blue,
                has_name = consumerColor.HasColorName, name = consumerColor.ColorName,
                book = consumerColor.BookName },
            linetype_id = Id(dimension.LinetypeId)!, linetype_scale = dimension.LinetypeScale,
            line_weight = (int)dimension.LineWeight,
            transparency = new { alpha = dimension.Transparency.Alpha,
                by_alpha = dimension.Transparency.IsByAlpha,
                by_layer = dimension.Transparency.IsByLayer,
                by_block = dimension.Transparency.IsByBlock },
            annotative = (int)dimension.Annotative,
            extension_dictionary_id = Id(dimension.ExtensionDictionary),
            extended_data = consumerXdata is null ? null :
                NativeOwnedMetadata.Buffer(consumerXdata, cancel, budget.Add, "buffer"),
            ownership = stable,
            definition = DimensionGeometryReader.Definition(dimension),
            normal = new[] { dimension.Normal.X, dimension.Normal.Y, dimension.Normal.Z },
            elevation = dimension.Elevation, text = dimension.DimensionText,
            text_rotation = dimension.TextRotation,
            user_centered_text = dimension.Dimtmove,
            default_text_position = dimension.UsingDefaultTextPosition,
            text_position = dimension.UsingDefaultTextPosition ? null :
                new[] { dimension.TextPosition.X, dimension.TextPosition.Y,
                    dimension.TextPosition.Z },
            optional_controls = CadExtendedDimensions356.Controls(dimension, true)
        });
        // The effective snapshot holds the dimension's resolved style values, which Verify
        // compares path by path instead of exactly.
        JsonElement effective = CadDimensionEditing341.RetainedStyleSnapshot(
            dimension, db, tr, cancel);
        budget.Add(stableWire);
        budget.Add(effective);
        return new(dimension.ObjectId, stableWire, effective);
    }

    /// <summary>
    /// Validates the style, classifies its reactors, optionally inventories every referring
    /// dimension in every block, and records current defaults and selections.
    /// </summary>
    internal static State Capture(Mgdb.ObjectId styleId, EntityRef context,
        Mgdb.Database db, Mgdb.Transaction tr, Action cancel, bool consumerInventory)
    {
        cancel();
        Need(Live(styleId), "Native dimension style is unavailable.");
        Mgdb.DimStyleTableRecord? style = tr.GetObject(styleId, Mgdb.OpenMode.ForRead)
            as Mgdb.DimStyleTableRecord;
        // The style must be an exact local DimStyleTableRecord owned by this database's dimension
        // style table and must not be dependent.
        if (style is null || style.GetType() != typeof(Mgdb.DimStyleTableRecord) ||
            !ReferenceEquals(style.Database, db) || style.OwnerId != db.DimStyleTableId ||
            style.IsDependent)
            throw new DomainException("UNSUPPORTED_STYLE_TYPE",
                "Expected one exact local native dimension style.");
        var complete = new HashSet<Mgdb.ObjectId>();
        var reactorInventory = new List<string>();
        var budget = new ModelInventoryBudget(cancel);
        using Mgdb.ObjectIdCollection reactors = style.GetPersistentReactorIds();
        // Each reactor must be live and is recorded by handle. Reactors are classified only when
        // consumerInventory is true.
        foreach (Mgdb.ObjectId reactor in reactors)
        {
            cancel();
            Need(Live(reactor), "Dimension style has an unavailable native dependency.");
            budget.Add(new { id = Id(reactor)! });
            reactorInventory.Add(Id(reactor)!);
            if (!consumerInventory) continue;
            Mgdb.DBObject owner = tr.GetObject(reactor, Mgdb.OpenMode.ForRead);
            // A reactor counts as the owner only if it is both the style's owner and the
            // database's dimension style table.
            bool owningBlock = reactor == style.OwnerId && reactor == db.DimStyleTableId &&
                owner.GetType() == typeof(Mgdb.DimStyleTable) && ReferenceEquals(owner.Database, db);
            bool dimension = owner is Mgdb.Dimension d && ReferenceEquals(d.Database, db) &&
                d.DimensionStyle == styleId && CadNativeDimensionBinding357.Supported(d);
            Need(owningBlock || dimension,
                "Dimension style has an unclassified native dependency.",
                new { style = Id(styleId), reactor = Id(reactor), owner = Id(owner.OwnerId),
                    type = owner.GetType().FullName });
            // Only dimension reactors go into complete, and these must later be found by the block
            // walk.
            if (dimension) complete.Add(reactor);
        }
        var consumers = new List<Consumer>();
        var inventory = new HashSet<Mgdb.ObjectId>();
        // Walks every live block record, including model and paper spaces, and skips entities that
        // are not dimensions of this style.
        if (consumerInventory) foreach (Mgdb.ObjectId block in (Mgdb.BlockTable)
            tr.GetObject(db.BlockTableId, Mgdb.OpenMode.ForRead))
        {
            cancel();
            if (!Live(block)) continue;
            var owner = tr.GetObject(block, Mgdb.OpenMode.ForRead) as Mgdb.BlockTableRecord;
            if (owner is null || owner.GetType() != typeof(Mgdb.BlockTableRecord))
                throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT",
                    "A native dimension owning block requires its dedicated adapter.");
            foreach (Mgdb.ObjectId id in owner)
            {
                cancel();
                if (!Live(id) || tr.GetObject(id, Mgdb.OpenMode.ForRead) is not Mgdb.Dimension
                        dimension || dimension.DimensionStyle != styleId) continue;
                // The HashSet Add returns false on a repeat, so the same dimension seen twice
                // fails this check, as does one whose owner is not the enclosing block.
                Need(dimension.OwnerId == block && inventory.Add(id),
                    "A referring dimension has inconsistent or repeated ownership.");
                Consumer consumer = CaptureDimension(dimension, styleId, db, tr, cancel);
                budget.Add(new { id = Id(id)!, stable = consumer.Stable,
                    effective = consumer.Effective });
                consumers.Add(consumer);
            }
        }
        // When consumerInventory is false, complete is empty and this check passes trivially.
        Need(complete.All(inventory.Contains),
             "A style reactor names a dimension outside its complete native owning-block inventory.");
        JsonElement defaults = CurrentDefaults(context, db, tr, cancel);
        budget.Add(defaults);
        // Ordinal sorting by handle makes both lists independent of enumeration order, so Verify
        // can compare them by position.
        reactorInventory.Sort(StringComparer.Ordinal);
        consumers.Sort((left, right) =>
            StringComparer.Ordinal.Compare(Id(left.Id)!, Id(right.Id)!));
        return new(styleId, db.Clayer, db.Textstyle, db.Dimstyle, defaults,
            Wire.Element(reactorInventory), consumers.ToArray(), consumerInventory);
    }

    /// <summary>
    /// Builds the symbols that the requested formats would print, for example deviation tolerance,
    /// linear format 4 and angular format 1 give "±'\"°'\"".
    /// </summary>
    internal static string? RequireNotation(Mgdb.DimStyleTableRecord source,
        DimensionStyleDefaults364 changes, Mgdb.Transaction tr, Action cancel)
    {
        string text = changes.ToleranceMode == "deviation" ? "±" : "";
        if (changes.LinearUnitFormat is 3 or 4) text += "'\"";
        text += changes.AngularUnitFormat switch { 0 => "°", 1 => "°'\"", 4 => "NSEW°'\"", _ => "" };
        // With no generated symbols there is nothing to check and null is returned.
        if (text.Length == 0) return null;
        cancel();
        Mgdb.TextStyleTableRecord style = (Mgdb.TextStyleTableRecord)tr.GetObject(
            source.Dimtxsty, Mgdb.OpenMode.ForRead);
        // Shape-file fonts, big fonts and blank typefaces cannot be checked here, so the warning
        // is returned directly.
        if (style.IsShapeFile || !string.IsNullOrEmpty(style.BigFontFileName) ||
            string.IsNullOrWhiteSpace(style.Font.TypeFace))
            return "DIMENSION_STYLE_NOTATION_UNVERIFIED: Generated engineering notation and retained SHX/big-font/inline runs need rendered review; complete glyph coverage is not claimed.";
        // Only the FONT_CHECK_UNAVAILABLE error is turned into the warning; any other
        // DomainException from the coverage check propagates.
        try { FontCoverage.Require(tr, source.Dimtxsty, text); }
        catch (DomainException ex) when (ex.Error.code == "FONT_CHECK_UNAVAILABLE")
        { return "DIMENSION_STYLE_NOTATION_UNVERIFIED: Generated engineering notation and retained SHX/big-font/inline runs need rendered review; complete glyph coverage is not claimed."; }
        cancel();
        // Even when the coverage check passes, the same warning is returned, so every non-null
        // result is the same text.
        return "DIMENSION_STYLE_NOTATION_UNVERIFIED: Generated engineering notation and retained SHX/big-font/inline runs need rendered review; complete glyph coverage is not claimed.";
    }

    /// <summary>
    /// Throws on the first difference between the earlier State and a fresh capture that the
    /// requested changes do not explain.
    /// </summary>
    internal static void Verify(State before, EntityRef context,
        DimensionStyleChanges changes, DimensionStyleProperties expected, bool defaultsMayChange,
        Mgdb.Database db, Mgdb.Transaction tr, Action cancel)
    {
        State after = Capture(before.Style, context, db, tr, cancel, before.ConsumerInventory);
        // Current layer, text style and dimension style selections and the sorted reactor list
        // must match exactly.
        Need(before.CurrentLayer == after.CurrentLayer &&
             before.CurrentTextStyle == after.CurrentTextStyle &&
             before.CurrentDimensionStyle == after.CurrentDimensionStyle &&
             Exact(before.StyleReactors, after.StyleReactors),
             "Dimension style default editing changed current record selection or native style dependencies.");
        JsonElement expectedWire = Wire.Element(expected);
        // When defaultsMayChange is false, no path may differ anywhere.
        string[] changed = defaultsMayChange
            ? DimensionStyleDefaultsValidation364.Paths(changes) : Array.Empty<string>();
        // Current DIM defaults may change on the requested paths only when the current dimension
        // style is the edited style.
        bool currentInherits = before.CurrentDimensionStyle == before.Style && defaultsMayChange;
        Need(DimensionStyleDefaultsValidation364.EffectiveFieldsRetained(
                 before.CurrentDefaults, after.CurrentDefaults, expectedWire,
                 currentInherits ? changed : Array.Empty<string>(), cancel,
                 out string path),
             "Unrequested current DIM defaults changed.", new { path });
        // Both lists are sorted by handle, so an added, removed or reordered consumer fails here.
        Need(before.Consumers.Select(c => c.Id).SequenceEqual(after.Consumers.Select(c => c.Id)),
             "Native dimension style consumer membership changed.");
        for (int i = 0; i < before.Consumers.Length; i++)
        {
            cancel();
            Consumer prior = before.Consumers[i], current = after.Consumers[i];
            // On mismatch, the details hold SHA-256 hex digests of both stable snapshots instead
            // of the full JSON.
            Need(Exact(prior.Stable, current.Stable),
                 "Native default recompute changed a referring dimension's measured definition, explicit placement, identity, appearance or stored data.",
                 new { dimension = Id(prior.Id), priorSha256 = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(prior.Stable, Wire.Json))),
                        currentSha256 = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(current.Stable, Wire.Json))) });
            // Each dimension's effective values may differ only on the requested paths, as judged
            // against the expected properties.
            Need(DimensionStyleDefaultsValidation364.EffectiveFieldsRetained(
                     prior.Effective, current.Effective, expectedWire, changed, cancel,
                     out string effectivePath),
                 "Native default recompute changed an unrequested effective field or produced neither the retained override nor the requested default.",
                 new { dimension = Id(prior.Id), path = effectivePath });
        }
    }

    /// <summary>
    /// Writes only the fields that are present in changes and calls cancel before each write, so a
    /// cancellation leaves the earlier writes applied.
    /// </summary>
    internal static void Set(Mgdb.DimStyleTableRecord record,
        DimensionStyleDefaults364 changes, Action cancel)
    {
        if (changes.LinearPrecision is { } a) { cancel(); record.Dimdec = a; }
        if (changes.AngularPrecision is { } b) { cancel(); record.Dimadec = b; }
        // Only the first character of the separator string is stored.
        if (changes.DecimalSeparator is { } c) { cancel(); record.Dimdsep = c[0]; }
        if (changes.LinearUnitFormat is { } d) { cancel(); record.Dimlunit = d; }
        if (changes.AngularUnitFormat is { } e) { cancel(); record.Dimaunit = e; }
        if (changes.Rounding is { } f) { cancel(); record.Dimrnd = f; }
        if (changes.LinearZeroSuppression is { } g) { cancel(); record.Dimzin = g; }
        if (changes.AngularZeroSuppression is { } h) { cancel(); record.Dimazin = h; }
        if (changes.ToleranceMode is { } mode)
        { cancel(); record.Dimtol = mode == "deviation"; cancel(); record.Dimlim = mode == "limits"; }
        if (changes.UpperDeviation is { } i) { cancel(); record.Dimtp = i; }
        // The lower deviation is stored negated, for example 0.05 is written as Dimtm = -0.05.
        if (changes.LowerDeviation is { } j) { cancel(); record.Dimtm = -j; }
        if (changes.TolerancePrecision is { } k) { cancel(); record.Dimtdec = k; }
        if (changes.ToleranceZeroSuppression is { } l) { cancel(); record.Dimtzin = l; }
        if (changes.ToleranceHeightFactor is { } m) { cancel(); record.Dimtfac = m; }
        if (changes.ExtensionOffset is { } n) { cancel(); record.Dimexo = n; }
        if (changes.ExtensionBeyond is { } o) { cancel(); record.Dimexe = o; }
        if (changes.TextGap is { } p) { cancel(); record.Dimgap = p; }
        // A final cancel check runs after the last write, even when no field was given.
        cancel();
    }
}
