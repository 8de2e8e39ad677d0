/*
 * Reads the MCS variable inventory for one top-level Model Space body and returns it as a
 * serializable object, optionally narrowed to one feature's variables plus those reachable from
 * them, or to the variables an impact query reached. Read validates the hex handle through Teigha
 * inside the caller's transaction, then ReadMultiCad resolves the same handle through MultiCAD
 * after checking that both APIs refer to the same named drawing. Each variable's unit and control
 * role come from per-host caches of shell, hole, taper, sketch-dimension and rotate bindings.
 * Every emitted record and binding note is also passed to a ModelInventoryBudget, and Ping checks
 * cancellation between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelVariablesReader
{
    /// <summary>
    /// Only the first entry of args.Handles is used, and it must be present. Each validation
    /// failure surfaces as a DomainException with a code, not as a null result.
    /// </summary>
    public static object Read(Arguments args, DocumentState state, Transaction transaction,
        ObjectId modelId, string instance, System.Threading.CancellationToken cancellationToken,
        Action? cancel = null)
    {
        // Checks assembly simple names case-insensitively without loading anything, so a missing
        // runtime fails with CAPABILITY_UNAVAILABLE before any MultiCAD type is touched.
        var assemblies = System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!assemblies.Contains("mapimgd") || !assemblies.Contains("MapiBaseTypes")) throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded.");
        // The handle is parsed as unsigned hex and then cast to long, so "1A" becomes 26. Values
        // above long.MaxValue wrap to negative numbers instead of failing, and text that is not
        // hex throws from ulong.Parse.
        long handle = (long)ulong.Parse(args.Handles![0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (!state.Document.Database.TryGetObjectId(new Handle(handle), out ObjectId objectId) || objectId.IsNull || !objectId.IsValid)
            throw new DomainException("OBJECT_NOT_FOUND", "The variable source body was not found.");
        if (objectId.IsErased || objectId.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "The variable source body was erased.");
        // Requiring the owner to be modelId rejects entities that exist but sit inside blocks or
        // other layouts.
        if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity || entity.OwnerId != modelId)
            throw new DomainException("OUT_OF_SCOPE", "Variable source must be a top-level Model Space body.");
        return ReadMultiCad(state, handle, new EntityRef(instance, state.Id, args.Handles[0]), cancellationToken, cancel, args.VariableFeatureId, args.ImpactVariableId);
    }

    /// <summary>
    /// NoInlining keeps this method's MultiCAD type references out of Read, so they are resolved
    /// only when this method is compiled, after Read's assembly check has passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(DocumentState state, long handle, EntityRef source, System.Threading.CancellationToken cancellationToken, Action? cancel, string? featureId, string? variableId)
    {
        // Runs the optional cancel callback first, then throws if the token is cancelled. The same
        // delegate is handed to every helper reader so long scans can stop mid-way.
        void Ping() { cancel?.Invoke(); cancellationToken.ThrowIfCancellationRequested(); }
        var active = Multicad.DatabaseServices.McDocument.ActiveDocument;
        // Unnamed drawings are rejected outright. Named ones must match the MultiCAD active
        // document by full path, compared case-insensitively.
        if (active is null || !state.Document.IsNamedDrawing || !string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document does not match the requested named DWG.");
        var sourceId = Multicad.McObjectId.FromHandle(handle, active.ID);
        var body = sourceId.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        if (body is null) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Variable source is not a Mc3dSolid.");
        // Guards against the handle lookup resolving to a different object than the one requested.
        if (body.ID != sourceId) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "MultiCAD returned a different body identity.");
        var owner = ((Multicad.DatabaseServices.McEntity)body).DbEntity.Document;
        if (owner is null) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "The body owner document is unavailable.");

        using var manager = owner.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.AutoCAD2018);
        if (manager is null) throw new DomainException("CAPABILITY_UNAVAILABLE", "The MCS variables manager is unavailable.");
        var inventory = manager.GetAllVariables();
        Ping();
        // A null inventory is an error, while an empty one simply yields an empty variables list.
        if (inventory is null) throw new DomainException("VARIABLES_UNAVAILABLE", "The SDK did not return a variable inventory; no empty-inventory claim is made.");
        HashSet<Multicad.McObjectId>? feature = null;
        var unreadLinks = new List<string>();
        // When an impact variable is requested, its Reached set later acts as a filter and
        // supplies cached downstream links.
        var impactReader = variableId is null ? null : new ModelVariableImpact(
            variableId, inventory, body, manager.GetDependentOnVariables, manager.GetDependentOn3dObjects, Ping);
        if (featureId is not null)
        {
            // The feature id is matched against the body's history by string form, ignoring case.
            bool present = ModelInventoryBudget.History(body, Ping).Any(member => string.Equals(member.ToString(), featureId, StringComparison.OrdinalIgnoreCase));
            if (!present) throw new DomainException("OBJECT_NOT_FOUND", "The selected feature is absent from the current part.");
            feature = new HashSet<Multicad.McObjectId>();
            // For each candidate, every id in its GetDependentOnVariables list maps here to that
            // candidate. For example, if V2's list is [V1] and V3's list is [V2], then reverse
            // holds V1→[V2] and V2→[V3].
            var reverse = new Dictionary<Multicad.McObjectId, List<Multicad.McObjectId>>();
            foreach (var candidate in inventory)
            {
                Ping();
                var host = manager.GetVariableHostObjectId(candidate);
                if (!host.IsNull && string.Equals(host.ToString(), featureId, StringComparison.OrdinalIgnoreCase)) feature.Add(candidate);
                var useful = manager.GetDependentOnVariables(candidate);
                // A candidate whose list is null contributes no edges; its id is reported as
                // unavailable_consumer_inventories.
                if (useful is null) unreadLinks.Add(candidate.ToString());
                else foreach (var predecessor in useful)
                    {
                        if (!reverse.TryGetValue(predecessor, out var users)) reverse[predecessor] = users = new();
                        users.Add(candidate);
                    }
            }
            // Breadth-first walk from the feature's own variables along reverse. Continuing the
            // example, seeding V1 adds V2 and then V3. Because feature.Add returns false for ids
            // already seen, cycles terminate.
            var queue = new Queue<Multicad.McObjectId>(feature);
            while (queue.TryDequeue(out var current))
            {
                Ping();
                if (!reverse.TryGetValue(current, out var users)) continue;
                foreach (var user in users)
                    if (feature.Add(user)) queue.Enqueue(user);
            }
        }

        var variables = new List<object>();
        var bytes = new ModelInventoryBudget(Ping);
        var promotedCache = new Dictionary<Multicad.McObjectId, IReadOnlyDictionary<Multicad.McObjectId, ModelSketchParameter411.UnitBinding>>();
        var shellCache = new Dictionary<Multicad.McObjectId, Dictionary<Multicad.McObjectId, (string Role, string Unit, double Value)>>();
        var nativeHoleCache = new Dictionary<Multicad.McObjectId, ModelHoleNativeControl.Binding>();
        var bindingNotes = new List<object>();
        foreach (var variable in inventory)
        {
            Ping();
            if (feature is not null && !feature.Contains(variable)) continue;
            ModelVariableImpact.Links? cachedImpact = null;
            // When both a feature and an impact variable are given, a variable must pass both
            // filters to be listed.
            if (impactReader is not null && !impactReader.Reached.TryGetValue(variable, out cachedImpact)) continue;
            var info = manager.GetVariableInfo(variable);
            if (info is null) throw new DomainException("VARIABLES_UNAVAILABLE", "Variable metadata is unavailable.");
            // If the value is unreadable, rawValue is ignored: value is emitted as null and no
            // binding that needs a value comparison can match.
            var readable = manager.GetVariableValue(variable, out var rawValue);
            // Only readable values are checked for being finite.
            if (readable && !double.IsFinite(rawValue)) throw new DomainException("INVALID_GEOMETRY", "Variable value is non-finite.");
            var host = manager.GetVariableHostObjectId(variable);
            string unit = "native_variable_units";
            // Each host's binding map is built once. If a DomainException is thrown, entries added
            // before it are kept and the error is recorded as a note.
            if (!host.IsNull && !shellCache.ContainsKey(host))
            {
                var map = new Dictionary<Multicad.McObjectId, (string Role, string Unit, double Value)>();
                try
                {
                    // A thickness feature is checked first; hole parameters are read only when the
                    // host is not a thickness feature.
                    var thickness = host.GetObjectOfType<Multicad.Mc3D.ThicknessFeature>();
                    if (thickness is not null)
                        foreach (var parameter in ModelShellParameter412.Observe(thickness, Ping)) map.Add(parameter.Variable, (parameter.Role, parameter.Unit, parameter.Value));
                    else if (host.GetObjectOfType<Multicad.Mc3D.HoleFeature>() is { } hole)
                    {
                        foreach (var parameter in ModelHoleParameter412.Observe(hole, Ping))
                            map.Add(parameter.Variable, (parameter.Role, parameter.Unit, parameter.Value));
                        // Existing scalar bindings take precedence over the native controls.
                        foreach (var native in ModelHoleNativeControl.Observe(hole, Ping,
                            (nativeVariable, error) =>
                            {
                                // Per-variable failures from native hole controls are recorded
                                // with the variable id, and the scan carries on.
                                var entry = new { host_object_id = host.ToString(), variable = nativeVariable.ToString(), code = error.Error.code, reason = error.Message };
                                bytes.Add(entry);
                                bindingNotes.Add(entry);
                            }))
                            if (!map.ContainsKey(native.Variable))
                            {
                                map.Add(native.Variable, (native.Role, native.Unit, native.Value));
                                // Native controls are cached by variable id so the record built
                                // later can attach their observation.
                                nativeHoleCache.Add(native.Variable, native);
                            }
                    }
                }
                catch (DomainException error)
                {
                    var entry = new { host_object_id = host.ToString(), code = error.Error.code, reason = error.Message };
                    bytes.Add(entry);
                    bindingNotes.Add(entry);
                }
                shellCache.Add(host, map);
            }
            (string Role, string Unit, double Value)? shell = null;
            // A binding is applied only if the stored value is Near the live value. A stale or
            // mismatched binding leaves the variable without a role.
            if (shellCache.TryGetValue(host, out var byVariable) && byVariable.TryGetValue(variable, out var found) && readable && ModelParameterSnapshot.Near(found.Value, rawValue))
                shell = found;
            // This note is added once for every variable bound as shell_thickness, so a single
            // host can produce repeated notes.
            if (shell?.Role == "shell_thickness")
            {
                var noted = new
                {
                    host_object_id = host.ToString(),
                    code = "SHELL_NAMED_FORMULA_UNAVAILABLE",
                    reason = "Native Shell thickness formulas that reference named variables did not persist after meaningful value changes. Literal Shell thickness editing remains available."
                };
                bytes.Add(noted);
                bindingNotes.Add(noted);
            }
            var taper = host.IsNull ? null : ModelTaperParameter412.Observe(host, variable, owner, Ping);
            // A matching taper reading replaces any shell or hole binding and forces degrees.
            if (taper is not null && readable && ModelParameterSnapshot.Near(taper.Degrees, rawValue)) shell = (taper.Role, "degrees", taper.Degrees);
            ModelSketchParameter411.UnitBinding? promoted = null;
            // Splits the type's string form on commas and requires an exact Dim2DConstraint token.
            if (info.Type.ToString().Split(',', StringSplitOptions.TrimEntries).Contains("Dim2DConstraint"))
            {
                if (!promotedCache.TryGetValue(host, out var map))
                {
                    map = ModelSketchParameter411.ReadUnits(body, host, Ping);
                    promotedCache.Add(host, map);
                }
                map.TryGetValue(variable, out promoted);
            }
            var axisController = host.IsNull ? null : host.GetObjectOfType<Multicad.Mc3D.AssocRotateFeature>();
            bool axisAngle = axisController is not null && new[] { axisController.RotateXParamVarID, axisController.RotateYParamVarID, axisController.RotateZParamVarID }.Contains(variable);
            // Unit precedence is sketch dimension, then feature binding, then rotate-axis angle,
            // then the generic angular check. A millimetre unit is reported only when the
            // drawing's INSUNITS is millimetres.
            if (promoted is not null)
                unit = state.Document.Database.Insunits == UnitsValue.Millimeters ? nameof(UnitsValue.Millimeters) : "native_variable_units";
            else if (shell is not null)
                unit = shell.Value.Unit == nameof(UnitsValue.Millimeters) && state.Document.Database.Insunits != UnitsValue.Millimeters ? "native_variable_units" : shell.Value.Unit;
            else if (axisAngle)
                unit = "degrees";
            else if (manager.IsAngularValue(variable))
            {
                var revolve = host.IsNull ? null : host.GetObjectOfType<Multicad.Mc3D.RevolveFeature>();
                var pattern = host.IsNull ? null : host.GetObjectOfType<Multicad.Mc3D.CircularPatternFeature>();
                // Angular variables are reported in degrees only when they are the host's revolve
                // angle or circular-pattern angle; otherwise they are marked unverified.
                unit = revolve?.RotationAngleParamVarID == variable || pattern?.AngleParamVarID == variable ? "degrees" : "native_angular_units_unverified";
            }
            // native_control is filled in only for the hole_native_scalar role with a cached
            // control.
            var cachedHoleOperation = shell?.Role == "hole_native_scalar" && nativeHoleCache.TryGetValue(variable, out var cachedHoleNative) ? cachedHoleNative : null;
            // Downstream lists come from the impact links when available, and otherwise from
            // direct manager queries.
            variables.Add(new
            {
                mc_id = variable.ToString(),
                name = info.Name,
                type = info.Type.ToString(),
                expression = info.Expression,
                value = readable ? rawValue : (double?)null,
                value_available = readable,
                value_unit = unit,
                host_object_id = Id(host),
                owner_kind = promoted is not null ? "sketch_dimension" : shell is not null ? "feature" : null,
                sketch_id = promoted?.SketchId,
                constraint_id = promoted?.ConstraintId,
                control_kind = promoted?.Kind ?? shell?.Role,
                native_control = cachedHoleOperation is null ? null : ModelHoleNativeControl.Observation(cachedHoleOperation),
                downstream_variables = Ids(cachedImpact is null ? manager.GetDependentOnVariables(variable) : cachedImpact.Variables),
                downstream_objects = Ids(cachedImpact is null ? manager.GetDependentOn3dObjects(variable) : cachedImpact.Objects),
            });
            bytes.Add(variables[^1]);
        }
        Ping();
        var result = new
        {
            network = "MCS", identity_scope = "bridge_document_revision", dependency_direction = "source_variable_to_direct_consumers",
            value_scope = "native_value_without_requested_recalculation_not_solver_validation", mc_document_id = ((Multicad.McObject)owner).ID.ToString(), source_ref = source,
            focused_feature_id = featureId, unavailable_consumer_inventories = unreadLinks, variables, parameter_binding_notes = bindingNotes
        };
        // Without an impact query the anonymous object is returned unchanged. With one, it is
        // serialized to a JsonObject using Wire.Json so that the parameter_impact key can be
        // appended with the same options.
        if (impactReader is null) return result;
        var serialized = JsonSerializer.SerializeToNode(result, Wire.Json)!.AsObject();
        serialized["parameter_impact"] = JsonSerializer.SerializeToNode(impactReader.Result, Wire.Json);
        return serialized;
    }

    /// <summary>
    /// A null MultiCAD id becomes a JSON null rather than its string form.
    /// </summary>
    internal static string? Id(Multicad.McObjectId id) => id.IsNull ? null : id.ToString();
    /// <summary>
    /// A null list stays null, so "not read" remains distinct from an empty list.
    /// </summary>
    internal static string[]? Ids(List<Multicad.McObjectId>? values) => values?.Select(x => x.ToString()).ToArray();
}
