/*
 * Creates a new native text style by cloning an existing one in the same document, or edits the
 * height and width factor of an existing style in place. Resolve runs first and captures the base
 * style's identity and metadata as it was then, along with the expected result. Preview then
 * builds a detached clone with the new name and sizes and checks it against that expectation.
 * Apply then either adds the clone to the style table or, when editing, writes the two values onto
 * the original. Both Preview and Apply re-read the live style and reject any drift from what
 * Resolve recorded.
 */
using System;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge;

/// <summary>Exact same-document native text-style creation.</summary>
internal static class CadStyleWriter
{
    /// <summary>
    /// Table and Source are the ids seen at resolve time, and SourceName is the base style's name
    /// then. Original and Expected are metadata snapshots that later steps compare the live or
    /// cloned style against.
    /// </summary>
    internal sealed record Resolved(ObjectId Table, ObjectId Source, string SourceName, string Name,
        NanoCAD.Contracts.TextStyleProperties Original, NanoCAD.Contracts.TextStyleProperties Expected,
        bool Editing = false);

    public static Resolved Resolve(NanoCAD.Contracts.CreateTextStyleEdit operation, Database db, Transaction tr, Action check)
        => Resolve(operation, db, tr, check, false);

    /// <summary>
    /// The edit is rewritten as a create whose new name is the expected name and whose base is the
    /// style being edited. Both paths then share one resolver, and the editing flag selects the
    /// different checks.
    /// </summary>
    public static Resolved Resolve(NanoCAD.Contracts.SetTextStylePropertiesEdit operation, Database db, Transaction tr, Action check)
        => Resolve(new NanoCAD.Contracts.CreateTextStyleEdit(operation.ExpectedName, operation.Handle, operation.Properties), db, tr, check, true);

    private static Resolved Resolve(NanoCAD.Contracts.CreateTextStyleEdit operation, Database db, Transaction tr, Action check, bool editing)
    {
        check();
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // The existence check applies only to creation, because in editing mode the name belongs
        // to the style being changed.
        if (!editing && table.Has(operation.Name)) throw new NanoCAD.Contracts.DomainException("STYLE_EXISTS", "Text style already exists; creation never overwrites it.", false, new { name = operation.Name });
        ObjectId source;
        // Lookup failures that mean the handle is missing or erased become STYLE_UNAVAILABLE.
        // Other DomainException codes propagate unchanged.
        try { source = CadStructureWriter.Find(db, operation.BaseStyleHandle); }
        catch (NanoCAD.Contracts.DomainException error) when (error.Error.code is "OBJECT_NOT_FOUND" or "OBJECT_ERASED") { throw new NanoCAD.Contracts.DomainException("STYLE_UNAVAILABLE", "Base text style is missing or erased.", false, new { handle = operation.BaseStyleHandle }); }
        var record = tr.GetObject(source, OpenMode.ForRead) as TextStyleTableRecord;
        // The exact-type and owner checks reject derived record types and records that belong to
        // another table or document.
        if (record is null || record.GetType() != typeof(TextStyleTableRecord) || record.OwnerId != table.ObjectId)
            throw new NanoCAD.Contracts.DomainException("STYLE_UNAVAILABLE", "Base handle must refer to an exact native text style in this document's style table.");
        var original = TextStyleMetadataReader.Read(record, check);
        if (editing && record.Name != operation.Name) throw new NanoCAD.Contracts.DomainException("STYLE_NAME_MISMATCH", "Text style name differs from expected_name; refresh get_structure text_styles.");
        // Expected is derived from the base style's metadata combined with the requested
        // properties. Later steps compare against this snapshot with RequireSame.
        var expected = NanoCAD.Contracts.StyleCloneValidation.Expected(original, operation.Properties);
        return new(table.ObjectId, source, record.Name, operation.Name, original, expected, editing);
    }

    public static TextStyleTableRecord Preview(Resolved resolved, Transaction tr, System.Collections.Generic.List<DBObject> owned, Action check)
    {
        check();
        var source = (TextStyleTableRecord)tr.GetObject(resolved.Source, OpenMode.ForRead);
        void VerifySource()
        {
            if (source.ObjectId != resolved.Source || source.OwnerId != resolved.Table || source.Name != resolved.SourceName)
                throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Source style identity or name changed during preview.");
            NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Original, TextStyleMetadataReader.Read(source, check));
        }
        VerifySource();
        // Clone yields a detached copy, so the source style itself is never passed to a setter
        // during preview.
        var clone = ((RXObject)source).Clone();
        if (object.ReferenceEquals(clone, source)) throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Clone returned the source wrapper; no setters were called.");
        // A non-DBObject result is disposed here, because it never reaches the caller's owned
        // list.
        if (clone is not DBObject detached) { (clone as IDisposable)?.Dispose(); throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Clone did not return a database object."); }
        // The clone is added to owned before the type and detachment checks, so the caller still
        // holds it if one of those checks throws.
        owned.Add(detached);
        if (clone.GetType() != typeof(TextStyleTableRecord) || !detached.ObjectId.IsNull) throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Style clone is not an exact detached native text style; no setters were called.");
        var prepared = (TextStyleTableRecord)clone;
        if (prepared.Name != resolved.SourceName) throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Clone changed the original style name.");
        NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Original, TextStyleMetadataReader.Read(prepared, check));
        // Only the name, TextSize and XScale are set. The next two checks confirm the setters kept
        // the name and produced exactly the expected metadata.
        check(); prepared.Name = resolved.Name; prepared.TextSize = resolved.Expected.height; prepared.XScale = resolved.Expected.width_factor;
        if (prepared.Name != resolved.Name) throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Native setter changed the requested style name.");
        NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Expected, TextStyleMetadataReader.Read(prepared, check));
        // Verifying the source again after the setters catches any change to the original while
        // the clone was being edited.
        VerifySource();
        return prepared;
    }

    public static NanoCAD.Contracts.StructureChange Apply(
        NanoCAD.Contracts.StructureWriteArguments args, int index, Resolved resolved,
        TextStyleTableRecord prepared, Transaction tr, NanoCAD.Ipc.WriteJob job)
    {
        job.CheckCancellation();
        if (resolved.Editing)
        {
            // In editing mode the prepared clone is not used. The original record is opened for
            // write and changed directly.
            var style = (TextStyleTableRecord)tr.GetObject(resolved.Source, OpenMode.ForWrite);
            if (style.GetType() != typeof(TextStyleTableRecord) || style.OwnerId != resolved.Table || style.Name != resolved.SourceName)
                throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Text style identity or name changed before apply.");
            NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Original, TextStyleMetadataReader.Read(style, job.CheckCancellation));
            style.TextSize = resolved.Expected.height; style.XScale = resolved.Expected.width_factor;
            NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Expected, TextStyleMetadataReader.Read(style, job.CheckCancellation));
            // Dimension data that depends on this style is refreshed after its height and width
            // factor change.
            FontCoverage.RefreshDimensions(style.Database, tr, resolved.Source, job.CheckCancellation);
            return new NanoCAD.Contracts.StructureChange(index, "set_text_style_properties",
                new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, NanoCAD.Contracts.Validation.NormalizeHandle(resolved.Source.Handle.ToString())),
                "text_style", style.Name, false);
        }
        var table = (TextStyleTable)tr.GetObject(resolved.Table, OpenMode.ForWrite);
        // The record is added to the table and then registered with the transaction, so it is
        // committed or discarded with the transaction.
        var id = table.Add(prepared);
        tr.AddNewlyCreatedDBObject(prepared, true);
        // The new id must be non-null and match the record's own id, the owner must be the
        // resolved table, and the name must be the requested one.
        if (id.IsNull || prepared.ObjectId != id || prepared.OwnerId != resolved.Table || prepared.Name != resolved.Name)
            throw new NanoCAD.Contracts.DomainException("API_EXCEPTION", "Native style insertion produced an unexpected identity/owner/name.");
        NanoCAD.Contracts.StyleCloneValidation.RequireSame(resolved.Expected, TextStyleMetadataReader.Read(prepared, job.CheckCancellation));
        return new NanoCAD.Contracts.StructureChange(index, "create_text_style",
            new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString())),
            "text_style", prepared.Name, true);
    }
}
