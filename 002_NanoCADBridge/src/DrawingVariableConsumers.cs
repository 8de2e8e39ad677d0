/*
 * Lists, for each requested drawing variable, what depends on it directly, without modifying the
 * drawing. The input variables are first checked against the active database: each handle must
 * resolve, round-trip to the same McObjectId, and match the stored name and expression. Each
 * variable's dependent actions are then sorted into other input variables, constraint groups,
 * unlisted variables and anything else. For constraint groups, the local groupBindings helper
 * reads every constraint in the group once and caches the constraints by bound variable. While
 * doing so it records whether each variable is angular. All reads share one transaction, and every
 * problem raises a non-retryable VARIABLES_UNAVAILABLE error.
 */
using System.Linq;
using MulticadNative = global::Multicad;
using Db = Teigha.DatabaseServices;
using Host = HostMgd.ApplicationServices;
using MulticadDb = Multicad.DatabaseServices;
using MulticadConstraints = Multicad.DatabaseServices.Constraints;

namespace NanoCADBridge;

/// <summary>Read-only inventory of the direct consumers of existing drawing Variables.</summary>
internal static class DrawingVariableConsumers
{
    internal static DrawingVariableState[] Read(
        MulticadDb.McDocument sheet,
        DrawingVariableState[] variables,
        Action cancel,
        bool deriveUnits = false
    )
    {
        // Every GetObject below reads through this one transaction, which is disposed when Read
        // returns or throws.
        using var transaction = Host.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction();
        var database = Host.Application.DocumentManager.MdiActiveDocument.Database;
        var variablesById = new Dictionary<Db.ObjectId, DrawingVariableState>();
        foreach (var variable in variables)
        {
            cancel();
            // A zero handle is rejected even if the lookup happened to succeed.
            var hasDatabaseId = database.TryGetObjectId(new Db.Handle(variable.Id.Handle), out var id);
            Require(
                variable.Id.Handle != 0 && hasDatabaseId,
                "ACAD variable database identity unavailable."
            );
            // Converting the database handle back to an McObjectId in the active document must
            // give back the caller's id; otherwise the input refers to something else.
            Require(
                !id.IsNull
                    && !id.IsErased
                    && MulticadNative.McObjectId.FromHandle(
                        id.Handle.Value,
                        Multicad.DatabaseServices.McDocument.ActiveDocument.ID
                    ) == variable.Id,
                "ACAD variable database identity changed."
            );
            // The as-cast yields null for non-variable objects, which the check below turns into
            // an error.
            var nativeVariable = transaction.GetObject(id, Db.OpenMode.ForRead) as Db.AssocVariable;
            Require(
                nativeVariable is not null
                    && nativeVariable.Name == variable.Name
                    && nativeVariable.Expression == variable.Expression,
                "Association and native variable metadata disagree."
            );
            // Dictionary.Add throws ArgumentException, not the domain error, if two inputs resolve
            // to the same object id.
            variablesById.Add(id, variable);
        }
        // Cache of group object id to its constraint ids keyed by variable, so a group shared by
        // several variables is inspected once.
        var groups =
            new Dictionary<
                Db.ObjectId,
                Dictionary<MulticadNative.McObjectId, MulticadNative.McObjectId[]>
            >();
        // Angular flag per variable, filled only while reading constraint groups and shared across
        // all groups, so unit consistency is enforced drawing-wide.
        var angular = new Dictionary<MulticadNative.McObjectId, bool>();
        // Every variable/consumer pair, group and constraint visited below is recorded in this
        // budget, which also holds the cancel action.
        var inventoryBudget = new ModelInventoryBudget(cancel);

        var result = new List<DrawingVariableState>();
        foreach (var (id, variable) in variablesById)
        {
            cancel();
            var downstream = new HashSet<MulticadNative.McObjectId>();
            var constraints = new HashSet<MulticadNative.McObjectId>();
            var complete = true;
            var objectsComplete = true;
            var all_consumers = Teigha.DatabaseServices.AssocAction.GetActionsDependentOnObject(
                transaction.GetObject(id, Db.OpenMode.ForRead),
                true,
                false
            );
            Require(all_consumers is not null, "Persisted direct consumer graph is unavailable.");
            foreach (Db.ObjectId consumer in all_consumers)
            {
                cancel();
                Require(!consumer.IsNull && !consumer.IsErased, "Consumer action identity is unavailable.");
                inventoryBudget.Add(new { variable = variable.Id.ToString(), element = consumer.Handle.ToString() });
                // A consumer that is itself one of the input variables counts as downstream and is
                // not examined further.
                if (variablesById.TryGetValue(consumer, out var sibling))
                {
                    downstream.Add(sibling.Id);
                    continue;
                }

                var target = transaction.GetObject(consumer, Db.OpenMode.ForRead);
                if (target is Db.Assoc2dConstraintGroup native_group)
                {
                    // A group that depends on the variable but holds no constraint bound to it is
                    // treated as an error, not skipped.
                    Require(
                        groupBindings(consumer, native_group).TryGetValue(
                            variable.Id,
                            out var constraintIds
                        )
                            && constraintIds.Length != 0,
                        "Consumer group has no matching dimensional variable binding."
                    );
                    constraints.UnionWith(constraintIds);
                    foreach (var emitted in constraintIds)
                    {
                        inventoryBudget.Add(new
                        {
                            variable = variable.Id.ToString(),
                            constraint = emitted.ToString()
                        });
                    }
                    continue;
                }
                // A variable outside the input list cannot be reported, so Downstream becomes null
                // to mark the list as incomplete.
                if (target is Db.AssocVariable)
                {
                    complete = false;
                    continue;
                }
                // Any other consumer kind makes Objects null; Objects otherwise becomes an empty
                // array and never lists ids.
                objectsComplete = false;
            }
            // With deriveUnits, a variable that no dimensional constraint referenced gets Angular
            // false from GetValueOrDefault.
            result.Add(variable with
            {
                Angular = deriveUnits
                    ? angular.GetValueOrDefault(variable.Id)
                    : variable.Angular,
                Downstream = complete ? [.. downstream] : null,
                Constraints = [.. constraints],
                Objects = objectsComplete ? [] : null
            });
        }
        return [.. result];

        Dictionary<MulticadNative.McObjectId, MulticadNative.McObjectId[]> groupBindings(
            Db.ObjectId id,
            Db.Assoc2dConstraintGroup group
        )
        {
            if (groups.TryGetValue(id, out var result))
            {
                return result;
            }

            cancel();
            inventoryBudget.Add(id.Handle.ToString());
            // The Teigha workplane is rebuilt as a Multicad plane so the constraint manager can be
            // opened for this group's plane.
            using var plane = group.WorkPlane;
            var origin = plane.PointOnPlane;
            var normal = plane.Normal;
            using var workplane = new Multicad.Geometry.Plane3d(
                new Multicad.Geometry.Point3d(origin.X, origin.Y, origin.Z),
                new Multicad.Geometry.Vector3d(normal.X, normal.Y, normal.Z)
            );
            using var manager = sheet.Get2dConstraintsManager(
                MulticadConstraints.Constraint2dNetType.OrdinaryDocument,
                ((MulticadNative.McObject)sheet).ID,
                workplane
            );
            // The manager must belong to this document, be outside any planar sketch, be of the
            // ordinary-document kind, and have its scope equal to the group's own handle.
            Require(
                manager is not null
                    && manager.DocumentId == ((MulticadNative.McObject)sheet).ID
                    && manager.PlanarSketchId.IsNull
                    && manager.ConstraintsNetworkType
                        == MulticadConstraints.Constraint2dNetType.OrdinaryDocument
                    && manager.ScopeId
                        == MulticadNative.McObjectId.FromHandle(
                            id.Handle.Value,
                            Multicad.DatabaseServices.McDocument.ActiveDocument.ID
                        ),
                "Persisted constraint group did not resolve to the same read-only native scope."
            );
            var ids = manager.GetAllConstraints();
            Require(ids is not null, "Constraint consumer inventory is unavailable.");
            var byVariable = new Dictionary<
                MulticadNative.McObjectId,
                List<MulticadNative.McObjectId>
            >();
            foreach (var emitted in ids)
            {
                cancel();
                using var info = manager.GetConstraintInfo(emitted);
                Require(
                    info is not null,
                    "Constraint consumer details unavailable."
                );
                inventoryBudget.Add(new
                {
                    constraint = emitted.ToString(),
                    variable = info.VarId.ToString(),
                    type = info.Type.ToString()
                });
                // Constraints without a variable are still counted in the budget but bind nothing.
                if (info.VarId.IsNull)
                {
                    continue;
                }
                var angularInfo = info.Type.ToString() == "DimAngular";
                // The unit check applies only when units are derived; the consistency check below
                // runs either way.
                if (deriveUnits)
                {
                    Require(
                        info.IsDimensional
                            && info.Type.ToString() is "DimAligned" or "DimRadial" or "DimDiametrical"
                                or "DimHorizontal" or "DimVertical" or "DimAngular",
                        "Stored dimensional variable has an unsupported unit binding."
                    );
                }
                // For example, if V is first seen on a DimAligned constraint (false) and later on
                // a DimAngular one (true), the mismatch throws.
                Require(
                    !angular.TryGetValue(info.VarId, out var previous)
                        || previous == angularInfo,
                    "Variable has inconsistent dimensional units."
                );
                angular[info.VarId] = angularInfo;
                if (!byVariable.TryGetValue(info.VarId, out var cids))
                {
                    byVariable.Add(info.VarId, cids = new List<MulticadNative.McObjectId>());
                }
                cids.Add(emitted);
            }
            // Constraint ids keep the order GetAllConstraints returned them in; the converted map
            // is cached before returning.
            result = byVariable.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
            groups.Add(id, result);
            return result;
        }
    }

    /// <summary>
    /// Every failure in this class uses the same non-retryable code, with only the message
    /// differing.
    /// </summary>
    internal static void Require(bool ok, string message)
    {
        if (!ok)
        {
            throw new NanoCAD.Contracts.DomainException(
                "VARIABLES_UNAVAILABLE",
                message,
                false
            );
        }
    }
}

/// <summary>
/// Downstream is null when an unlisted variable consumes this one; Objects is null when a
/// non-constraint consumer exists and empty otherwise; Constraints is always filled by Read.
/// </summary>
internal sealed record DrawingVariableState(
    Multicad.McObjectId Id,
    string Name,
    string Type,
    string Expression,
    double? Value,
    bool Angular,
    Multicad.McObjectId Host,
    Multicad.McObjectId[]? Downstream,
    Multicad.McObjectId[]? Objects,
    Multicad.McObjectId[]? Constraints,
    string MetadataSource = "native_variable_manager"
);
