/*
 * Confirms that a block record is a native Model or paper-layout space of this database and
 * resolves where block writes go. RequireSpace checks the record, then its Layout object, then the
 * layout dictionary entry and the model flag. It returns the record id, the layout id and a kind
 * of "model" or "paper". RequireTopLevel applies that check to the owner of an exact
 * BlockReference or MInsertBlock. RequireWriteSpace resolves the target space and requires its
 * kind to equal the requested name. For paper, it also requires paper space to be active outside
 * any floating viewport.
 */
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
namespace NanoCADBridge;

/// <summary>Native model/paper ownership for exact root occurrences.</summary>
internal static class CadBlockSpace
{
    /// <summary>
    /// Kind is always "model" or "paper"; RequireWriteSpace compares it directly with the requested
    /// target_space string.
    /// </summary>
    internal sealed record Scope(ObjectId Space,ObjectId Layout,string Kind);

    public static Scope RequireSpace(Database db,Transaction tr,ObjectId id)
    {
        // The exact type comparison rejects BlockTableRecord subclasses. The owner must be the
        // block table itself, and dependent, external-reference and overlay records are excluded,
        // as is any record that is not a layout.
        if(id.IsNull||!id.IsValid||id.IsErased||id.IsEffectivelyErased||
            tr.GetObject(id,OpenMode.ForRead) is not BlockTableRecord record||record.GetType()!=typeof(BlockTableRecord)||
            record.OwnerId!=db.BlockTableId||!record.IsLayout||record.IsDependent||
            record.IsFromExternalReference||record.IsFromOverlayReference)
            throw new DomainException("OUT_OF_SCOPE","Block occurrences require a native Model or paper-layout block record from this document.");
        ObjectId layoutId=record.LayoutId;
        // The link must hold both ways: the record names the layout, the layout sits in the layout
        // dictionary, and it points back to this same record.
        if(layoutId.IsNull||!layoutId.IsValid||layoutId.IsErased||layoutId.IsEffectivelyErased||
            tr.GetObject(layoutId,OpenMode.ForRead) is not Layout layout||layout.GetType()!=typeof(Layout)||
            layout.OwnerId!=db.LayoutDictionaryId||layout.BlockTableRecordId!=id)
            throw new DomainException("OUT_OF_SCOPE","Block occurrence space has inconsistent native layout ownership.");
        var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
        var layouts=(DBDictionary)tr.GetObject(db.LayoutDictionaryId,OpenMode.ForRead);
        bool model=id==table[BlockTableRecord.ModelSpace];
        // Model status is decided by identity with the block table's model-space entry and must
        // agree with the layout's own ModelType flag. The layout must also be found in the
        // dictionary under its own name.
        if(layout.ModelType!=model||!layouts.Contains(layout.LayoutName)||layouts.GetAt(layout.LayoutName)!=layoutId)
            throw new DomainException("OUT_OF_SCOPE","Block occurrence layout identity or dictionary indexing is inconsistent.");
        return new(id,layoutId,model?"model":"paper");
    }

    public static Scope RequireTopLevel(BlockReference reference,Database db,Transaction tr)
    {
        // Only these two exact types pass; any other BlockReference subclass is rejected.
        if((reference.GetType()!=typeof(BlockReference)&&reference.GetType()!=typeof(MInsertBlock))||
            reference.ObjectId.IsNull||reference.ObjectId.IsErased||reference.ObjectId.IsEffectivelyErased)
            throw new DomainException("OUT_OF_SCOPE","Expected an existing exact native top-level BlockReference or MInsertBlock.");
        return RequireSpace(db,tr,reference.OwnerId);
    }

    public static ObjectId RequireWriteSpace(Database db,Transaction tr,string? targetSpace,Action check)
    {
        check();
        // The resolved id is validated again and its kind compared with the request, so a null
        // targetSpace always fails, since Kind is never null.
        var id=CadWriteSpace.Resolve(db,tr,targetSpace);
        if(RequireSpace(db,tr,id).Kind!=targetSpace)
            throw new DomainException("OUT_OF_SCOPE","Block write space differs from the requested target_space.");
        if(targetSpace=="paper")
        {
            check();
            // The check runs before and after the host system-variable read, so a cancellation
            // around that call is observed.
            var value=HostMgd.ApplicationServices.Application.GetSystemVariable("CVPORT");
            check();
            // CVPORT may arrive boxed as short, int or long; any other type becomes -1, which then
            // fails the paper check.
            long active=value switch
            {
                short s=>s,
                int i=>i,
                long l=>l,
                _=>-1L
            };
            // With TileMode on, the Model tab is active. CVPORT 1 is the paper-space viewport
            // itself, so a value such as 2 (inside a floating viewport) is rejected.
            if(db.TileMode||active!=1)
                throw new DomainException("OUT_OF_SCOPE","Activate the requested paper layout outside its model viewport (CVPORT=1) before block writes.");
        }
        return id;
    }
}
