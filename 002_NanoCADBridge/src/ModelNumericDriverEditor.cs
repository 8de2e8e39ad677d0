/*
 * Reads, edits and guards numeric driver variables hosted by a history feature, through the
 * document's numeric variables manager. Resolve backs both Validate, which only checks, and Set,
 * which writes the value as an expression string. Neither replaces a formula expression unless the
 * caller asks. ValidateChangeScope walks breadth-first from a driver to every dependent variable
 * and 3D object, and rejects the change if any of them lies outside the scoped bodies or their
 * view followers. It then hands the collected features to ModelDependencyGraph410.OwnedClosure.
 * RetainedExpression captures an expression before an edit, and VerifyRetained confirms afterwards
 * that it is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelNumericDriverEditor
{
    /// <summary>
    /// Values within 1e-8 count as equal, and a NaN or infinite request never does. For example,
    /// current 10.0 with request 10.000000005 is unchanged, but with request 10.00001 it is not.
    /// </summary>
    private static bool Unchanged(double current,double requested)=>
        double.IsFinite(requested)&&Math.Abs(current-requested)<=1e-8;

    /// <summary>
    /// Returns true when no write is needed. The variable must be hosted by exactly this feature
    /// and hold a finite value.
    /// </summary>
    private static bool Resolve(
        HistoryItem feature,McObjectId id,double value,
        bool replaceFormula,bool write)
    {
        var document=feature.DbEntity.Document;
        using var numericNetwork=document.GetDocumentVariablesManager(
            Constraint2dNetType.Numeric);
        var info=numericNetwork?.GetVariableInfo(id);
        if(numericNetwork==null||id.IsNull||
           numericNetwork.GetVariableHostObjectId(id)!=feature.ID||info==null||
           !numericNetwork.GetVariableValue(id,out var current)||!double.IsFinite(current))
        { throw new DomainException("MODEL_STATE_UNAVAILABLE","The exact owning feature variable/value is unavailable."); }
        bool unchanged=Unchanged(current,value);
        // This is true only when the stored expression parses as a plain invariant-culture number.
        // A formula such as "d1*2" with current 10 and request 12 therefore throws
        // PARAMETER_HAS_EXPRESSION unless replaceFormula is set.
        bool retained=double.TryParse(info.Expression,NumberStyles.Float,
            CultureInfo.InvariantCulture,out var parsed)&&double.IsFinite(parsed);
        if(!unchanged&&!retained&&!replaceFormula)
        { throw new DomainException("PARAMETER_HAS_EXPRESSION",
            "This numeric edit would replace a retained driver expression. Preserve its value, use the supported expression editor, or explicitly request replace_driver_formulas=true."); }
        // The value is written as round-trip "R" text, so 12.5 is stored as "12.5" and parses back
        // to the same double. The write is skipped when the value is unchanged, so an existing
        // formula survives even with replaceFormula.
        if(write&&!unchanged&&
           !numericNetwork.SetVariableExpression(id,value.ToString("R",
               CultureInfo.InvariantCulture)))
        { throw new DomainException("MODEL_UPDATE_FAILED","Native numeric variable update was rejected."); }
        return unchanged;
    }

    /// <summary>
    /// Validate runs the same checks as Set but never writes.
    /// </summary>
    internal static void Validate(HistoryItem feature,McObjectId id,double value,
        bool replaceFormula=false)=>Resolve(feature,id,value,replaceFormula,false);
    internal static void Set(HistoryItem feature,McObjectId id,double value,
        bool replaceFormula=false)=>Resolve(feature,id,value,replaceFormula,true);

    internal static void ValidateChangeScope(HistoryItem feature,McObjectId id,
        double requested,Mc3dSolid body,McObjectId[] contents,
        ModelViewFollowers.Snapshot views,Action? cancel=null)
    {
        var document=feature.DbEntity.Document;
        using var numericNetwork=document.GetDocumentVariablesManager(
            Constraint2dNetType.Numeric);
        // Beyond host and value, this also requires the manager to belong to this document and to
        // be the numeric network.
        if(numericNetwork==null||numericNetwork.DocumentId!=document.ID||
           numericNetwork.ConstraintsNetworkType!=Constraint2dNetType.Numeric||
           numericNetwork.GetVariableHostObjectId(id)!=feature.ID||
           !numericNetwork.GetVariableValue(id,out var current)||!double.IsFinite(current))
        { throw new DomainException("VARIABLES_UNAVAILABLE","The exact numeric driver's owning network/value is unavailable."); }
        // When the value will not change, nothing downstream can change either, so the dependency
        // walk is skipped.
        if(Unchanged(current,requested))return;
        var inventory=numericNetwork.GetAllVariables();
        if(inventory==null)
        { throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
            "The owning native variable inventory is unavailable."); }
        ModelInventoryBudget.Ids(inventory,cancel);
        var knownVariables=inventory.ToHashSet();
        // In-scope owners are the scoped contents plus the body itself.
        var sources=contents.ToHashSet();sources.Add(body.ID);
        if(!knownVariables.Contains(id))
        { throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
            "The requested driver is absent from its owner network."); }
        // The walk starts with the edited feature as required. The visited set keeps shared or
        // cyclic descendants from being queued twice, which is what makes the loop end.
        var requiredFeatures=new HashSet<McObjectId>{feature.ID};
        var visited=new HashSet<McObjectId>{id};
        var queue=new Queue<McObjectId>();queue.Enqueue(id);
        var items=new ModelInventoryBudget(cancel);
        while(queue.Count>0)
        {
            cancel?.Invoke();
            var variable=queue.Dequeue();
            var host=numericNetwork.GetVariableHostObjectId(variable);
            var hostInfo=numericNetwork.GetVariableInfo(variable);
            var hostType=hostInfo==null?(DocumentVariableType?)null:hostInfo.Type;
            // Missing info is always rejected. A variable with no host passes only if its type is
            // a user variable and it is not angular.
            if(hostInfo==null||(host.IsNull&&
               (!ModelVariableMetadata.IsUser(hostType.ToString()!)||
                numericNetwork.IsAngularValue(variable))))
            {
                throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An affected native driver has unknown control ownership; no write was started.");
            }
            // A hosted variable must belong to an in-scope source or to an object owned by the
            // view followers.
            if(!host.IsNull&&!sources.Contains(host)&&
               !ModelViewFollowers.OwnsDependent(views,host))
            { throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
              "A downstream driver belongs to an unscoped native object. Use set_model_parameter with propagate=true and explicit scope_handles for all affected bodies."); }
            // In-scope history features other than the body itself are collected for the closure
            // check.
            if(host!=body.ID&&sources.Contains(host)&&
               host.GetObjectOfType<HistoryItem>()!=null)
            { requiredFeatures.Add(host); }
            var variables=numericNetwork.GetDependentOnVariables(variable);
            var objects=numericNetwork.GetDependentOn3dObjects(variable);
            // Null consumer lists are treated as unknown consumers and stop the edit before any
            // write.
            if(variables==null||objects==null)
            { throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
              "An affected native driver has unknown consumers; no write was started."); }
            foreach(var child in variables)
            {
                cancel?.Invoke();
                // Every consumer reached is passed to the budget, including ones already visited.
                items.Add(child.ToString());
                if(!knownVariables.Contains(child))
                { throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
                  "An affected descendant is absent from the owning variable inventory."); }
                if(visited.Add(child))queue.Enqueue(child);
            }
            foreach(var dependent in objects)
            {
                cancel?.Invoke();
                items.Add(dependent.ToString());
                if(!sources.Contains(dependent)&&
                   !ModelViewFollowers.OwnsDependent(views,dependent))
                { throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH",
                  "This driver also changes an unscoped native object. Use set_model_parameter with propagate=true and explicit scope_handles for all affected bodies."); }
                // Dependent objects follow the same scope and feature-collection rules as variable
                // hosts.
                if(dependent!=body.ID&&sources.Contains(dependent)&&
                   dependent.GetObjectOfType<HistoryItem>()!=null)
                { requiredFeatures.Add(dependent); }
            }
        }
        // OwnedClosure receives a no-op action when no cancel callback was given.
        ModelDependencyGraph410.OwnedClosure(
            body,requiredFeatures,cancel??((Action)(() => {})),views);
    }

    /// <summary>
    /// Returns the current expression when no value is requested or the value stays within
    /// tolerance, and null when the edit will change it. So 10.0 requested against a current 10.0
    /// returns the expression, while 11.0 returns null.
    /// </summary>
    internal static string? RetainedExpression(HistoryItem feature,McObjectId id,double? requestedValue=null)
    {
        using var numericNetwork=feature.DbEntity.Document.GetDocumentVariablesManager(
            Constraint2dNetType.Numeric);
        var info=numericNetwork?.GetVariableInfo(id);
        if(numericNetwork==null||id.IsNull||
           numericNetwork.GetVariableHostObjectId(id)!=feature.ID||
           info==null||!numericNetwork.GetVariableValue(id,out var current)||
           !double.IsFinite(current))
        { throw new DomainException("MODEL_STATE_UNAVAILABLE","The exact owning feature variable/value is unavailable."); }
        return !requestedValue.HasValue||Unchanged(current,requestedValue.Value)
            ? info.Expression
            : null;
    }
    /// <summary>
    /// Each captured expression must still be hosted by the feature and match with exact string
    /// equality. An empty dictionary performs no checks, even when the manager is missing.
    /// </summary>
    internal static void VerifyRetained(
        HistoryItem feature,
        IReadOnlyDictionary<McObjectId,string> expressions)
    {
        using var numericNetwork=feature.DbEntity.Document.GetDocumentVariablesManager(
            Constraint2dNetType.Numeric);
        foreach(var expected in expressions)
        {
            if(numericNetwork==null||
               numericNetwork.GetVariableHostObjectId(expected.Key)!=
                   feature.ID||
               numericNetwork.GetVariableInfo(expected.Key)?.Expression!=
                   expected.Value)
            { throw new DomainException("MODEL_UPDATE_FAILED",
                "Editing another feature property changed a protected driver expression."); }
        }
    }
}
