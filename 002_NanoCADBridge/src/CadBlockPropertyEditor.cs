/*
 * Edits the root properties of a block reference and checks the result against a prediction. Edit
 * takes a JSON snapshot of the reference's geometry, layer, handles and attribute alignment
 * points. It builds the expected post-edit snapshot from that capture, the requested properties
 * and the resolved layer and linetype symbols, applies the edit, then recaptures and compares,
 * throwing BLOCK_PROPERTY_MISMATCH on any difference. Preview runs this on a preview's reference
 * and attributes. Apply first opens the resolved attribute ids for read, then confirms that the
 * reference's attribute collection still lists exactly those ids in order.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using R = NanoCAD.Contracts.BlockRootProperties;
using A = NanoCAD.Contracts.BlockPropertySymbols;
using C = NanoCAD.Contracts.BlockMoveGeometry;
namespace NanoCADBridge;

/// <summary>Native root-property capture/edit/verification.</summary>
internal static class CadBlockPropertyEditor
{
    /// <summary>
    /// A null id maps to null, so an absent owner or symbol is recorded as a JSON null instead of a
    /// handle string.
    /// </summary>
    private static string? Handle(ObjectId id)=>id.IsNull?null:id.Handle.ToString();
    /// <summary>
    /// The same capture feeds both the prediction and the post-edit comparison, so any field added
    /// here becomes part of what must match after the edit.
    /// </summary>
    private static JsonElement Capture(BlockReference reference, AttributeReference[] attributes, Action cancel)
    {
        var geometry=CadBlockMover.Snapshot(new(reference,attributes),cancel);
        return Wire.Element(new
        {
            geometry, layer=reference.Layer,
            identities=new
            {
                block=Handle(reference.ObjectId), owner=Handle(reference.OwnerId),
                attributes=attributes.Select(a=>new
                {
                    attr=Handle(a.ObjectId), owner=Handle(a.OwnerId)
                }).ToArray()
            },
            attribute_positions=attributes.Select(a =>new[]
            {
                a.AlignmentPoint.X,a.AlignmentPoint.Y,a.AlignmentPoint.Z
            }).ToArray()
        });
    }
    private static void Edit(BlockReference reference,AttributeReference[] attributes,PropertiesSpec operation,
        CadModifier.PropertyIds ids,Transaction tr,Action cancel)
    {
        // Cancellation is checked before anything is read, so a cancelled request stops before
        // capture or modification.
        cancel();
        var before=Capture(reference,attributes,cancel);
        // A null layer or linetype id yields a null name and a null handle; otherwise the table
        // record is opened read-only to read its name.
        var symbols=new A(ids.Layer.IsNull?null:((LayerTableRecord)tr.GetObject(ids.Layer,OpenMode.ForRead)).Name,Handle(ids.Layer),
            ids.Linetype.IsNull?null:((LinetypeTableRecord)tr.GetObject(ids.Linetype,OpenMode.ForRead)).Name,Handle(ids.Linetype));
        // The expected state must be derived from the pre-edit capture before ApplyProperties
        // runs, because afterwards the reference already holds the new values.
        var semantic=CadAppearanceProperties.ExpectedBlock(R.Expected(before,operation.Properties,symbols),
            operation.Properties.ColorRgb,operation.Properties.Transparency);
        CadModifier.ApplyProperties(reference,operation,ids);
        // The requested colour index is normalized against the edited reference before comparison
        // with a fresh capture of that same reference.
        if(!C.SameProperties(CadAppearanceProperties.NormalizeRequestedBlockColorIndex(
            semantic,operation.Properties.ColorRgb,reference),Capture(reference,attributes,cancel)))
            throw new DomainException("BLOCK_PROPERTY_MISMATCH","Native root property edit changed unrequested state or did not retain the requested values.");
    }
    public static void Preview(CadBlockMover.Preview preview,PropertiesSpec operation,CadModifier.PropertyIds ids,
        Transaction tr,Action cancel) =>Edit(preview.Reference,preview.Attributes,operation,ids,tr,cancel);
    public static void Apply(BlockReference reference,CadBlockMover.Resolved resolved,PropertiesSpec operation,
        CadModifier.PropertyIds ids,Transaction tr,Action cancel)
    {
        // Attributes are opened in the order of resolved.Attributes, which is the same order the
        // final collection check demands.
        var attributes=resolved.Attributes.Select(id=>(AttributeReference)tr.GetObject(id,OpenMode.ForRead)).ToArray();
        Edit(reference,attributes,operation,ids,tr,cancel);
        // SequenceEqual is order-sensitive, so a reordered, added or removed attribute id fails
        // even when every property matched.
        if(!reference.AttributeCollection.Cast<ObjectId>().SequenceEqual(resolved.Attributes))
            throw new DomainException("BLOCK_PROPERTY_MISMATCH","Root property edit changed the owned attribute collection.");
    }
}
