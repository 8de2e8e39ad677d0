/*
 * Snapshots each object that the source TableStyle lists as a persistent reactor, together with
 * the ownership chain above it, so that Verify can recapture later and require that creating a new
 * style left them unchanged. Capture throws a non-retryable DomainException through Need when a
 * reference or owner is dead, repeated, cyclic, is the source style itself or belongs to another
 * database. Results are ordered by normalized handle, so two captures compare pairwise whatever
 * the enumeration order.
 */
namespace NanoCADBridge;
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json;using NanoCAD.Contracts;
using Teigha.DatabaseServices;
internal static class CadTableStyleCloneReferences365{
    internal sealed record Reference(ObjectId Id,JsonElement State);
    private static string? Id(ObjectId value)=>value.IsNull?null:Validation.NormalizeHandle(value.Handle.ToString());
    private static bool Live(ObjectId value)=>!value.IsNull&&value.IsValid&&!value.IsErased&&!value.IsEffectivelyErased;
    private static void Need(bool good,string reason,object? details=null){if(!good)throw new DomainException(
        "UNSUPPORTED_STYLE_CLONE_OWNERSHIP",reason,false,details);}
    internal static Reference[] Capture(TableStyle source,Database db,Transaction tr,Action cancel){
        using var ids=source.GetPersistentReactorIds();var refs=new List<Reference>();var seen=new HashSet<ObjectId>();
        var budget=new ModelInventoryBudget(cancel);
        foreach(ObjectId referenceId in ids){
            cancel();Need(Live(referenceId)&&seen.Add(referenceId),
                "Source style has an unavailable/repeated borrowed reference.",new{source=Id(source.ObjectId),referenceId=Id(referenceId)});
            var reference=tr.GetObject(referenceId,OpenMode.ForRead);
            Need(reference.ObjectId==referenceId&&reference.Database?.UnmanagedObject==db.UnmanagedObject,
                "Source dependency is not an actual local live object.");
            // The walk starts at the reference itself and follows OwnerId to a null owner, so the
            // chain lists the reference first, then each owner up to the root.
            var dependencies=new List<object>();var visited=new HashSet<ObjectId>();var dependency=referenceId;
            while(!dependency.IsNull){
                // visited catches an ownership cycle that would otherwise loop forever.
                cancel();Need(Live(dependency)&&visited.Add(dependency),"Actual source dependency ownership is unavailable or cyclic.",
                    new{referenceId=Id(referenceId),dependency=Id(dependency)});
                // Meeting the source style in the chain means it owns the reference, and that case
                // is rejected rather than snapshotted.
                Need(dependency!=source.ObjectId,"A source-owned dependency requires a native clone owner-remapping adapter.",
                    new{source=Id(source.ObjectId),reference=Id(referenceId),ownershipChain=dependencies});
                var owner=tr.GetObject(dependency,OpenMode.ForRead);
                Need(owner.ObjectId==dependency&&owner.Database?.UnmanagedObject==db.UnmanagedObject,
                    "Actual dependency owner belongs to another database.");
                var item=new{id=Id(dependency),owner=Id(owner.OwnerId),type=owner.GetType().FullName};
                budget.Add(item);dependencies.Add(item);dependency=owner.OwnerId;
            }
            using var data=reference.XData;using var reactor=reference.GetPersistentReactorIds();
            var reactorIds=new List<string>();
            // Each reactor id is passed to the budget and then sorted with ordinal comparison
            // below, so the serialized state, and with it the raw-text check in Verify, does not
            // depend on enumeration order.
            foreach(ObjectId ownerId in reactor){cancel();budget.Add(Id(ownerId));reactorIds.Add(Id(ownerId)!);}
            var state=Wire.Element(new{id=Id(referenceId),owner=Id(reference.OwnerId),type=reference.GetType().FullName,
                openChildStylePointer=reference.GetType()==typeof(Table)?Id(((Table)reference).TableStyle):null,
                ownershipChain=dependencies,extensionDictionary=Id(reference.ExtensionDictionary),
                hasFields=reference.HasFields,xdata=data==null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add<object>,"buffer"),
                reactorIds=reactorIds.OrderBy(value=>value,StringComparer.Ordinal).ToArray(),
                contentsAndEditEligibility="untouched_actual_borrowed_reference_headers_and_ownership; consumer_content_and_edit_eligibility_unobserved"});
            budget.Add(state);refs.Add(new(referenceId,state));
        }
        return refs.OrderBy(value=>Id(value.Id),StringComparer.Ordinal).ToArray();
    }
    internal static void Verify(Reference[] before,TableStyle source,Database db,Transaction tr,Action cancel){
        var after=Capture(source,db,tr,cancel);
        // Both arrays are sorted by handle, so Zip pairs the same references. An added, removed or
        // altered reference fails, and states are compared as exact raw JSON text.
        Need(before.Length==after.Length&&before.Zip(after).All(pair=>pair.First.Id==pair.Second.Id&&
            pair.First.State.GetRawText()==pair.Second.State.GetRawText()),
            "New style creation changed a borrowed source reference header, ownership or complete dependency membership.");
    }
}
