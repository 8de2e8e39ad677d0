/*
 * Reads the drawing's variables for the bridge, either from the native variable service or, when
 * that service has no scope, from objects persisted in the drawing database. `ServiceExists` is
 * the gate that each other method checks first, and `Manager` throws instead of returning a
 * manager when it fails. `Read` walks the manager's inventory, turns each variable into a
 * `DrawingVariableState` and hands the array to `DrawingVariableConsumers`. `TryConstraintValue`
 * checks that a variable id still carries an expected name and expression before it gives its
 * value. `StoredScalar` reduces a persisted value to a single finite number.
 */
using Teigha.DatabaseServices;
using Multicad; using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;
internal static class DrawingVariablesAccess
{
    internal static bool ServiceExists(McDocument sheet)
    {
        // The temporary XY plane is disposed when the method returns, because it is only needed to
        // request the constraints manager.
        using var plane = DrawingWorkplaneNative.Plane(DrawingWorkplane.XY);
        using var constraints = sheet.Get2dConstraintsManager(Constraint2dNetType.Acad, sheet.ID, plane);
        // The service counts as present only when a manager is returned and its scope id is
        // non-null; a missing manager or a null scope both give false.
        var scope = constraints?.ScopeId; return scope is not null && !scope.Value.IsNull;
    }
    internal static bool TryConstraintValue(McDocument sheet, McObjectId id, string name, string expression, bool angular, out double value)
    {
        value = double.NaN;
        // With the service present, a variable matches only when its name and expression both
        // equal the expected ones and its value is finite; any mismatch gives false with `value`
        // left NaN.
        if (ServiceExists(sheet)) { using var manager = Manager(sheet); var info = manager.GetVariableInfo(id); return info is not null && info.Name == name && info.Expression == expression && manager.GetVariableValue(id, out value) && double.IsFinite(value); }
        // The database fallback below has no units check, so an angular request cannot be
        // confirmed there.
        if (angular) return false;
        var database = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
        // The id must resolve to a live native object, and that object's handle must map back to
        // the same `McObjectId` in the active document.
        if (id.IsNull || id.Handle == 0 || !database.TryGetObjectId(new Handle(id.Handle), out var native) || native.IsNull || native.IsErased ||
            McObjectId.FromHandle(native.Handle.Value, McDocument.ActiveDocument.ID) != id) return false;
        using var transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(native, OpenMode.ForRead) is not AssocVariable variable || variable.Name != name || variable.Expression != expression) return false;
        using var stored = variable.Value;
        // A null stored value becomes an empty array, which `StoredScalar` rejects because it
        // needs exactly one item.
        var values = stored?.AsArray() ?? Array.Empty<TypedValue>();
        // The assignment stores the scalar in `value`; since it is finite it equals itself, so the
        // expression is true.
        return StoredScalar(values) is { } persisted3 && (value = persisted3) == value;
    }
    internal static double? StoredScalar(TypedValue[] items)
    {
        // For example, `[5 (int)]` gives 5.0, two items give null, and a string item falls to NaN
        // and then null.
        if (items is not { Length: 1 }) return null;
        var scalar = items[0].Value switch
        {
            double value => value,
            float value => value,
            int value => value,
            short value => value,
            // Integral values beyond the exact binary64 range have no stable
            // scalar projection.
            long value when value is >= -9_007_199_254_740_992L and <= 9_007_199_254_740_992L => value,
            _ => double.NaN,
        };
        return double.IsFinite(scalar) ? scalar : null;
    }
    internal static DocumentVariablesManager Manager(McDocument sheet)
    {
        if (!ServiceExists(sheet)) throw new DomainException("VARIABLES_UNAVAILABLE", "The ordinary variable service is not initialized. Constraint-only inspection remains available with include_variables=false; no service group was created by this read.", false, new { reason = "default_variable_service_not_initialized" });
        return sheet.GetDocumentVariablesManager(Constraint2dNetType.Acad) ?? throw new DomainException("VARIABLES_UNAVAILABLE", "ACAD variables manager unavailable.");
    }
    internal static DrawingVariableState[] Read(McDocument sheet, Action cancel)
    {
        static string Text(string? text) => text is null || text.Length > 8192 ? throw new DomainException("VARIABLES_UNAVAILABLE", "Variable text unavailable or exceeds8192 characters.") : text;
        // `operation` and `currentId` are updated before each native call, so the catch block can
        // report which stage and which variable failed.
        var operation = "manager"; var currentId = McObjectId.Null;
        try
        {
        // Without the service, the persisted-object reader builds the inventory instead.
        if (!ServiceExists(sheet)) return DrawingPersistedVariables.Read(sheet, cancel);
        using var manager = Manager(sheet);
            operation = "inventory";
            var ids = manager?.GetAllVariables() ?? throw new DomainException("VARIABLES_UNAVAILABLE", "ACAD variable inventory unavailable; no empty inventory claim.");
            ModelInventoryBudget.Ids(ids, cancel);
            var budget = new ModelInventoryBudget(cancel); var variables = new List<DrawingVariableState>();
            foreach (var id in ids)
            {
                // Cancellation is checked once per variable, before any native call for it.
                cancel(); currentId = id;
                operation = "metadata";
                var info = manager.GetVariableInfo(id) ?? throw new DomainException("VARIABLES_UNAVAILABLE", "Native variable metadata unavailable.");
                // A value the manager cannot supply is kept as null, not as an error, but a
                // nonfinite value throws.
                operation = "value"; double? value = manager.GetVariableValue(id, out var scalar) ? scalar : null;
                if (value is not null && !double.IsFinite(value.Value)) throw new DomainException("VARIABLE_VALUE_UNAVAILABLE", "Native variable value is nonfinite.");
                operation = "units"; var angular = manager.IsAngularValue(id);
                operation = "owner"; var host = manager.GetVariableHostObjectId(id);
                operation = "snapshot";
                budget.Add(new { id = id.ToString(), name = info.Name, type = info.Type.ToString(), expression = info.Expression, value, angular, host = host.ToString() });
                // Name and expression pass the 8192-character check and throw on null.
                variables.Add(new(id, Text(info.Name), info.Type.ToString(), Text(info.Expression), value, angular, host, null, null, null, "native_variable_manager"));
            }
            operation = "persisted_consumers";
            return DrawingVariableConsumers.Read(sheet, variables.ToArray(), cancel, false);
        }
        catch (InvalidOperationException failure)
        {
            // Only `InvalidOperationException` is wrapped here; `DomainException`s from the checks
            // above propagate unchanged.
            throw new DomainException("VARIABLES_UNAVAILABLE", "A native variable property is unavailable; no empty inventory or missing-consumer claim is made.", false, new { operation, variable_id = currentId.IsNull ? null : currentId.ToString(), reason = failure.Message });
        }
    }

    /// <summary>
    /// Returns the text unchanged when it is non-null and at most 8192 characters long; otherwise
    /// it throws.
    /// </summary>
    internal static string VariableText(string? text) =>
        text is null || text.Length > 8192
            ? throw new DomainException("VARIABLES_UNAVAILABLE", "Variable text unavailable or exceeds8192 characters.")
            : text;
}
