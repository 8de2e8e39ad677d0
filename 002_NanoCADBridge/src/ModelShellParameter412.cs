/*
 * Exposes the default thickness of an inward, whole-body shell feature as a single named
 * parameter, "shell_thickness". Observe is the core check: it reads the native shell record and
 * requires its value to agree with the managed getter and with the Global3d document variable that
 * holds it. Resolve, Value and ValidateRequested each call Observe again, so they accept only a
 * binding that is still consistent at the moment of the call. ValidateExpression accepts literal
 * thickness expressions but rejects any that reference variables, and RemoveObservedValue drops
 * the "thickness" key from a parameter object.
 */
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using static NanoCAD.Contracts.ModelArithmetic;

namespace NanoCADBridge;

internal static class ModelShellParameter412
{
    /// <summary>
    /// ValidateExpression uses this as the error message when an expression contains references.
    /// </summary>
    internal const string NamedFormulaUnavailableReason =
        "Native Shell thickness formulas that reference named variables did not persist after meaningful value changes. Literal Shell thickness editing remains available.";

    /// <summary>
    /// Throws a non-recoverable DomainException when the condition is false. The DoesNotReturnIf
    /// attribute tells nullable analysis that the condition holds on the lines after the call.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string code, string message)
    {
        if (!condition) throw new DomainException(code, message, false);
    }

    internal static Binding[] Observe(ThicknessFeature feature, Action? cancel = null)
    {
        // Any cancellation check runs before native state is read.
        cancel?.Invoke();
        // Only the default thickness of a whole-body, inward shell has a single observable
        // variable; any other mode reports no bindings rather than failing.
        if (!feature.SurfaceId.IsNull || feature.Direction != FeatureExtentDirection.Inward)
            return Array.Empty<Binding>();
        var document = feature.DbEntity.Document;
        Need(document is not null && !feature.ID.IsNull, "MODEL_STATE_UNAVAILABLE",
            "The exact native shell owner document is unavailable.");
        var native = NativeFeatureParameters412.ReadShell(document!.ID, feature.ID);
        if (native.Variable.IsNull) return Array.Empty<Binding>();
        // Passing a null face id reads the default thickness rather than the thickness of one
        // face.
        double defaultThickness = feature.GetFaceThickness(Multicad.McObjectId.Null);
        Need(double.IsFinite(native.Value) && native.Value > 0 &&
                ModelParameterSnapshot.Near(native.Value, defaultThickness),
            "MODEL_STATE_UNAVAILABLE", "The native default shell thickness and managed getter disagree.");

        using var variables = document.GetDocumentVariablesManager(Constraint2dNetType.Global3d);
        Need(variables is not null && variables.DocumentId == document.ID &&
             variables.ConstraintsNetworkType == Constraint2dNetType.Global3d,
            "VARIABLES_UNAVAILABLE", "The native shell owner MCS document/network is unavailable.");
        var all = variables!.GetAllVariables();
        Need(all is not null, "VARIABLES_UNAVAILABLE",
            "The native shell owner MCS variable inventory is unavailable.");
        // The full inventory goes through the budget check, with cancellation, before any single
        // variable is examined.
        ModelInventoryBudget.Ids(all!, cancel);

        var info = variables.GetVariableInfo(native.Variable);
        // The variable type is split from its comma-separated flag text. For example, "Model3D,
        // Reference" gives {Model3D, Reference}, which passes the check below; any other flag in
        // the set makes the observation fail.
        var flags = info is not null
            ? info.Type.ToString().Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal)
            : null;
        // Each condition must hold: the variable is listed, is hosted by this feature, is linear,
        // and has a readable finite value near the native value.
        bool observed = all.Contains(native.Variable) &&
            variables.GetVariableHostObjectId(native.Variable) == feature.ID &&
            info is not null && flags is not null &&
            flags.Contains("Model3D") && flags.All(flag => flag is "Model3D" or "Reference") &&
            !variables.IsAngularValue(native.Variable) &&
            variables.GetVariableValue(native.Variable, out double variableValue) &&
            double.IsFinite(variableValue) && ModelParameterSnapshot.Near(variableValue, native.Value);
        Need(observed, "MODEL_STATE_UNAVAILABLE",
            "The exact native shell thickness variable, owner, length role or current value is unavailable or inconsistent.");
        return [new Binding("shell_thickness", native.Variable, native.Value)];
    }

    internal static ModelFeatureVariable? Resolve(ThicknessFeature feature,
        Multicad.McObjectId variable, bool angular, Action? cancel = null)
    {
        if (angular || variable.IsNull) return null;
        // Observe yields at most one binding, so this finds a match only when the caller's id is
        // the observed thickness variable.
        var match = Observe(feature, cancel).SingleOrDefault(item => item.Variable == variable);
        return match is null ? null : new ModelFeatureVariable(
            feature.ID, variable, false, -1, null, match.Role);
    }

    internal static double Value(Multicad.McObjectId feature, string role)
    {
        Need(role == "shell_thickness", "CAPABILITY_UNAVAILABLE",
            "Unsupported native shell parameter role.");
        var owner = feature.GetObjectOfType<ThicknessFeature>();
        Need(owner is not null && owner.ID == feature, "MODEL_STATE_UNAVAILABLE",
            "The exact native shell parameter owner is unavailable.");
        // Observe runs here without a cancel callback.
        var binding = Observe(owner!).SingleOrDefault(item => item.Role == role);
        Need(binding is not null, "CAPABILITY_UNAVAILABLE",
            "The current shell mode has no observed default-thickness variable.");
        return binding!.Value;
    }

    internal static void ValidateRequested(ThicknessFeature feature, string role, double value)
    {
        Need(double.IsFinite(value) && value > 0, "INVALID_GEOMETRY",
            "A default shell thickness must be finite and positive.");
        // Observe yields only the "shell_thickness" role, so any other role fails here. That role
        // also fails when the shell mode has no binding.
        Need(Observe(feature).SingleOrDefault(item => item.Role == role) is not null,
            "CAPABILITY_UNAVAILABLE",
            "The current shell thickness role has no exact native variable binding.");
    }

    internal static void ValidateExpression(string? expression, Action? cancel = null)
    {
        // ParseStored comes from the statically imported ModelArithmetic. An expression with any
        // variable reference is rejected, while a purely literal one passes.
        Need(ParseStored(expression, cancel).References.Length == 0,
            "CAPABILITY_UNAVAILABLE", NamedFormulaUnavailableReason);
    }

    internal static void RemoveObservedValue(JsonObject parameters, string role)
    {
        Need(role == "shell_thickness", "CAPABILITY_UNAVAILABLE",
            "Unsupported native shell parameter role.");
        // The stored key is "thickness", not the role name.
        parameters.Remove("thickness");
    }

    /// <summary>
    /// Unit defaults to "Millimeters" when it is not supplied.
    /// </summary>
    internal sealed record Binding(string Role, Multicad.McObjectId Variable,
        double Value, string Unit = "Millimeters");
}
