/*
 * Reads the user variables stored in the active drawing's association network and turns them into
 * DrawingVariableState records. Read opens the current space's network in one read transaction and
 * walks its actions. It checks each variable's identity and ownership, and records every action in
 * a ModelInventoryBudget that shares the caller's cancel callback. DrawingVariableConsumers.Read
 * then fills in consumers, and a final pass sets each variable's Type label.
 */
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
namespace NanoCADBridge;
internal static class DrawingPersistedVariables
{
    internal static DrawingVariableState[] Read(McDocument sheet,Action cancel)
    {
        var db=HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
        var network=AssocNetwork.GetInstanceFromObject(db.CurrentSpaceId,false,false,"");
        // A missing network throws rather than returning an empty array, so callers never take a
        // missing network to mean a drawing with no variables.
        if(network.IsNull)throw new DomainException("VARIABLES_UNAVAILABLE","No persisted ordinary drawing association network; no empty inventory claim.",false,null);
        using var transaction=db.TransactionManager.StartTransaction();
        if(transaction.GetObject(network,OpenMode.ForRead) is not AssocNetwork assoc)throw new DomainException("VARIABLES_UNAVAILABLE","Ordinary association network unavailable.",false,null);
        var actions=assoc.GetActions;
        if(actions==null)throw new DomainException("VARIABLES_UNAVAILABLE","Persisted association actions are unavailable.",false,null);
        var accounting=new ModelInventoryBudget(cancel);
        var direct=new List<DrawingVariableState>();
        foreach(ObjectId oid in actions)
        {
            cancel();
            if(oid.IsNull||oid.IsErased)throw new DomainException("VARIABLES_UNAVAILABLE","Association action identity unavailable.",false,null);
            // Every action, variable or not, is counted toward the budget before it is filtered.
            accounting.Add(oid.Handle.ToString());
            if(transaction.GetObject(oid,OpenMode.ForRead) is not AssocVariable variable)continue;
            var id=McObjectId.FromHandle(oid.Handle.Value,McDocument.ActiveDocument.ID);
            // The native id must round-trip to the same handle, and the network must be both the
            // owner and the owning network; otherwise the whole read fails.
            if(id.IsNull||id.Handle!=oid.Handle.Value||variable.OwnerId!=network||variable.OwningNetwork!=network)throw new DomainException("OBJECT_IDENTITY_MISMATCH","Persisted variable ownership or native identity mismatch.",false,null);
            if(variable.Name==null||variable.Expression==null||variable.Name.Length>8192||variable.Expression.Length>8192)throw new DomainException("VARIABLES_UNAVAILABLE","Variable metadata unavailable or exceeds8192 characters.",false,null);
            using var Value=variable.Value;double? scalar=DrawingVariablesAccess.StoredScalar(Value?.AsArray());
            accounting.Add(new{id=id.ToString(),variable.Name,variable.Expression,scalar});
            direct.Add(new DrawingVariableState(id,variable.Name,"User",variable.Expression,scalar,false,McObjectId.Null,null,null,null,"persisted_assoc_variable_and_constraint_graph"));
        }
        var states=DrawingVariableConsumers.Read(sheet,direct.ToArray(),cancel,true);
        var references=states.Where(v=>v.Downstream!=null).SelectMany(v=>v.Downstream!).ToHashSet();
        // Any variable named in some Downstream list gets the Reference label. For example, a
        // variable with constraints that another variable references gets "User, Dim2DConstraint,
        // Reference". Angular values are nulled.
        return states.Select(v=>v with{Type="User"+(v.Constraints?.Length>0?", Dim2DConstraint":"")+(references.Contains(v.Id)?", Reference":""),Value=v.Angular?null:v.Value}).ToArray();
    }
}
