/*
 * Converts one native dimension style record into a validated `DimensionStyleProperties` contract.
 * `Read` accepts only a record stored in the active database's dimension style table and resolves
 * its identity from its own object id. `ReadDetached` accepts an unsaved copy and uses the
 * caller's identity. Both then use `ReadCore`, which gathers variables, table dependencies,
 * colors, lineweights and flags, and passes them to `DimensionStyleMetadata.Validate`. The `check`
 * callback runs before and after every native access, so it can stop the read between any two
 * calls.
 */
using NanoCAD.Contracts;
using Teigha.Colors;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class DimensionStyleMetadataReader
{
    public static DimensionStyleProperties Read(DimStyleTableRecord source, Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
    {
        check();
        // The exact type comparison rejects derived record types. The owner test rejects records
        // that are not in this database's dimension style table.
        if (source.GetType() != typeof(DimStyleTableRecord) || Safe(() => source.OwnerId) != Safe(() => db.DimStyleTableId)) throw new DomainException("OBJECT_READ_FAILED", "Expected an exact dimension style in the active database table.", false);
        var sourceId = Safe(() => source.ObjectId);
        var identity = Safe(() => reference(sourceId));
        return ReadCore(source, identity, tr, db, reference, check, countDependency);

        // Runs `check` on both sides of the getter. Each method declares its own copy because
        // local functions are scoped to their enclosing method.
        T Safe<T>(Func<T> getter) { check(); var value = getter(); check(); return value; }
    }

    public static DimensionStyleProperties ReadDetached(DimStyleTableRecord copy, EntityRef sourceContext, Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
    {
        check();
        // A detached preview must have a null `ObjectId`, so it is not in any table. Its identity
        // comes from `sourceContext` rather than from `reference`.
        if (copy.GetType() != typeof(DimStyleTableRecord) || !copy.ObjectId.IsNull) throw new DomainException("OBJECT_READ_FAILED", "Expected an exact detached dimension style preview.", false);
        check();
        return ReadCore(copy, sourceContext, tr, db, reference, check, countDependency);
    }

    private static DimensionStyleProperties ReadCore(DimStyleTableRecord source, EntityRef identity, Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
    {
        // The name passes through `Text` with a limit of 16384, and the same limit is used for
        // dependency names.
        var name = DimensionStyleMetadata.Text(Safe(() => source.Name)!, 16384);
        // Each system variable is read by a separate `Safe` call, so `check` runs between every
        // pair of native reads. `Dimdsep` is cast to `int`.
        var variables = new DimensionVariables
        {
            dimadec = Safe(() => source.Dimadec), dimalt = Safe(() => source.Dimalt), dimaltd = Safe(() => source.Dimaltd),
            dimaltf = Safe(() => source.Dimaltf), dimaltrnd = Safe(() => source.Dimaltrnd), dimalttd = Safe(() => source.Dimalttd),
            dimalttz = Safe(() => source.Dimalttz), dimaltu = Safe(() => source.Dimaltu), dimaltz = Safe(() => source.Dimaltz),
            dimapost = Safe(() => source.Dimapost), dimarcsym = Safe(() => source.Dimarcsym), dimatfit = Safe(() => source.Dimatfit),
            dimaunit = Safe(() => source.Dimaunit), dimazin = Safe(() => source.Dimazin), dimcen = Safe(() => source.Dimcen),
            dimdec = Safe(() => source.Dimdec), dimdle = Safe(() => source.Dimdle), dimdli = Safe(() => source.Dimdli),
            dimdsep = (int)Safe(() => source.Dimdsep), dimexe = Safe(() => source.Dimexe),
            dimexo = Safe(() => source.Dimexo), dimfrac = Safe(() => source.Dimfrac), dimfxlen = Safe(() => source.Dimfxlen),
            dimfxlenon = Safe(() => source.DimfxlenOn), dimgap = Safe(() => source.Dimgap), dimjogang = Safe(() => source.Dimjogang),
            dimjust = Safe(() => source.Dimjust), dimlfac = Safe(() => source.Dimlfac), dimlim = Safe(() => source.Dimlim),
            dimlunit = Safe(() => source.Dimlunit), dimpost = Safe(() => source.Dimpost), dimrnd = Safe(() => source.Dimrnd),
            dimsah = Safe(() => source.Dimsah), dimsd1 = Safe(() => source.Dimsd1), dimsd2 = Safe(() => source.Dimsd2),
            dimse1 = Safe(() => source.Dimse1), dimse2 = Safe(() => source.Dimse2), dimsoxd = Safe(() => source.Dimsoxd),
            dimtad = Safe(() => source.Dimtad), dimtdec = Safe(() => source.Dimtdec), dimtfac = Safe(() => source.Dimtfac),
            dimtfill = Safe(() => source.Dimtfill), dimtih = Safe(() => source.Dimtih), dimtix = Safe(() => source.Dimtix),
            dimtm = Safe(() => source.Dimtm), dimtmove = Safe(() => source.Dimtmove), dimtofl = Safe(() => source.Dimtofl),
            dimtoh = Safe(() => source.Dimtoh), dimtol = Safe(() => source.Dimtol), dimtolj = Safe(() => source.Dimtolj),
            dimtp = Safe(() => source.Dimtp), dimtsz = Safe(() => source.Dimtsz), dimtvp = Safe(() => source.Dimtvp),
            dimtzin = Safe(() => source.Dimtzin), dimupt = Safe(() => source.Dimupt), dimzin = Safe(() => source.Dimzin),
        };
        // Eight ids are resolved in a fixed order: four as blocks, three as linetypes and the text
        // style last. The kind string chooses the owning table and the record type that
        // `Dependency` expects.
        var dependencies = new DimensionReferences(
            Dependency(Safe(() => source.Dimblk), "block", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimblk1), "block", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimblk2), "block", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimldrblk), "block", tr, db, reference, check, countDependency),
            Dependency(Safe(() => source.Dimltex1), "linetype", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimltex2), "linetype", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimltype), "linetype", tr, db, reference, check, countDependency), Dependency(Safe(() => source.Dimtxsty), "text_style", tr, db, reference, check, countDependency));
        // `ReadColor` disposes each native color after reading it. The colors are read in the
        // order dimension line, extension line, text and text fill.
        var colors = new DimensionColors(ReadColor(() => source.Dimclrd, check), ReadColor(() => source.Dimclre, check), ReadColor(() => source.Dimclrt, check), ReadColor(() => source.Dimtfillclr, check));
        // Both lineweight enums are stored as raw integers, and `Weight` derives a mode from each
        // one.
        var lineweights = new DimensionLineweights(Weight(Safe(() => (int)source.Dimlwd)), Weight(Safe(() => (int)source.Dimlwe)));
        // The raw annotative value is passed twice: once for `DimensionStyleMetadata.Annotative`
        // to interpret and once unchanged.
        var annotative = Safe(() => (int)source.Annotative);
        check();
        bool xData;
        // The XData buffer is disposed by `using`. A null buffer counts as no XData. Otherwise
        // `HasAny` enumerates the buffer and receives `check`.
        using (var buffer = source.XData) { check(); xData = buffer is not null && DimensionMetadataEnumeration.HasAny(buffer.GetEnumerator(), check); }
        // The extension dictionary id is read once and reused for the `IsNull` test below.
        var extensionDictionary = Safe(() => source.ExtensionDictionary);
        var properties = new DimensionStyleProperties(Safe(() => source.IsDependent), Safe(() => source.Dimscale), Safe(() => source.Dimtxt), Safe(() => source.Dimasz), variables, dependencies, colors, lineweights, DimensionStyleMetadata.Annotative(annotative), annotative, Safe(() => !extensionDictionary.IsNull), Safe(() => source.HasFields), xData, DimensionStyleMetadata.FamilyNameCandidate(name));
        // Validation receives the capped name, the identity and the assembled properties, and its
        // result is returned after one final `check`.
        var validated = DimensionStyleMetadata.Validate(name, identity, properties);
        check();
        return validated;

        T Safe<T>(Func<T> getter) { check(); var value = getter(); check(); return value; }
    }

    /// <summary>
    /// Pairs the derived mode with the raw integer, so the original value is kept next to its
    /// interpretation.
    /// </summary>
    private static DimensionLineweight Weight(int value) => new(DimensionStyleMetadata.WeightMode(value), value);
    /// <summary>
    /// `acquire` runs outside the `try`, so a failure there leaves nothing to dispose. Once a color
    /// exists, the `finally` block disposes it even if `check` or a getter throws.
    /// </summary>
    private static DimensionColor ReadColor(Func<Color> acquire, Action check)
    {
        check();
        var color = acquire();
        try
        {
            check();
            if (color is null) throw new DomainException("OBJECT_READ_FAILED", "Missing native dimension style color.", false);
            var method = Safe(() => (int)color.ColorMethod);
            // The index is read only when the method value is 195, and RGB is read only when it is
            // 194. Any other method value leaves both null, while the name and book fields are
            // always read.
            var index = method == 195 ? Safe(() => (short?)color.ColorIndex) : null;
            var rgb = method == 194 ? new DimensionRgb(Safe(() => color.Red), Safe(() => color.Green), Safe(() => color.Blue)) : null;
            var result = new DimensionColor(DimensionStyleMetadata.ColorMethod(method), method, index, rgb, Safe(() => color.HasColorName), Safe(() => color.ColorName), Safe(() => color.BookName));
            check();
            return result;
        }
        finally { color?.Dispose(); }

        T Safe<T>(Func<T> getter) { check(); var value = getter(); check(); return value; }
    }

    /// <summary>
    /// The result has one of three states: "null" for an empty id, "unavailable" with a reason
    /// string, or "resolved" with a reference and name.
    /// </summary>
    private static DimensionDependency Dependency(ObjectId id, string kind, Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
    {
        // A null id is reported as "null" with no reason, which keeps it separate from ids that
        // exist but cannot be read.
        if (Safe(() => id.IsNull)) return new(kind, "null", null, null, null);
        if (!Safe(() => id.IsValid)) return Unavailable("invalid_id");
        if (Safe(() => id.IsErased)) return Unavailable("erased");
        try
        {
            // An unknown kind throws a `DomainException`. The `catch` below handles only
            // `Teigha.Runtime.Exception`, so that error propagates to the caller. The type switch
            // falls back to `LinetypeTableRecord`, which is valid only because the owner switch
            // has already rejected unknown kinds.
            var owner = kind switch { "block" => Safe(() => db.BlockTableId), "text_style" => Safe(() => db.TextStyleTableId), "linetype" => Safe(() => db.LinetypeTableId), _ => throw new DomainException("OBJECT_READ_FAILED", "Unknown dimension dependency table.", false) };
            var type = kind switch { "block" => typeof(BlockTableRecord), "text_style" => typeof(TextStyleTableRecord), _ => typeof(LinetypeTableRecord) };
            // The count is made only after the null, valid and erased checks pass and before the
            // record is opened. Records later rejected as wrong type or wrong owner are still
            // counted.
            countDependency();
            var target = Safe(() => tr.GetObject(id, OpenMode.ForRead));
            // An exact type match is required, so a subclass of the expected record type is
            // reported as "wrong_type".
            if (target is null || target.GetType() != type) return Unavailable("wrong_type");
            // The record must belong to its expected table in this same database, otherwise it is
            // reported as "wrong_owner".
            if (Safe(() => target.OwnerId) != owner) return Unavailable("wrong_owner");
            var name = DimensionStyleMetadata.Text(Safe(() => ((SymbolTableRecord)target).Name), 16384);
            return new DimensionDependency(kind, "resolved", Safe(() => reference(id)), name, null);
        }
        catch (Teigha.Runtime.Exception)
        {
            // `check` runs before a native read failure becomes "read_failed", so the callback can
            // still stop the read at this point.
            check();
            return Unavailable("read_failed");
        }

        T Safe<T>(Func<T> getter) { check(); var value = getter(); check(); return value; }
        // Keeps the dependency kind and leaves the reference and name null, so only the reason
        // string tells the failures apart.
        DimensionDependency Unavailable(string reason) => new(kind, "unavailable", null, null, reason);
    }
}
