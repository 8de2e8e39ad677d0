/*
 * Discovers, proves and tracks the scalar control variables that a single healthy native Hole
 * feature owns, without keeping any live nanoCAD object between steps. Observe filters the
 * document's coordinate-network variables down to those hosted by the Hole and tagged Model3D. It
 * runs Capture on each one and reports per-variable failures through a callback. Resolve wraps one
 * Capture snapshot into a ModelFeatureVariable. Validate recaptures before a write and checks the
 * requested value, while Witness recaptures after expression evaluation and compares the result
 * with that snapshot and with before/after JSON history observations. RemoveWitnessed later drops
 * the shape fields that Witness recorded from a parameter observation.
 */
using HostMgd.ApplicationServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.Runtime;

namespace NanoCADBridge;

/// <summary>
/// Exact native Hole scalar controls. Keeping this separate prevents a
/// value-only family proof from masquerading as actual SDK Hole ownership.
/// </summary>
internal static class ModelHoleNativeControl
{
    /// <summary>
    /// These three constants are stamped onto every Binding and every witnessed effect, and
    /// RemoveWitnessed requires the effect's unit to still equal Unit.
    /// </summary>
    internal const string Role = "hole_native_scalar";
    internal const string Unit = "native_variable_units";
    internal const string Scope =
        "actual_native_Hole_control; operation_local_effect_only; " +
        "no_shape_slot_alias_or_unit_conversion";

    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable flow analysis that this method returns
    /// only when the condition holds; otherwise it throws a DomainException carrying the given
    /// code.
    /// </summary>
    private static void Need(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition,
        string code,
        string message)
    {
        if (!condition) throw new DomainException(code, message);
    }

    /// <summary>
    /// Non-throwing filter that lets Observe and Resolve skip a Hole quietly: it must be Regular,
    /// not suppressed, have a status whose name is "Ok", and have FixedCoordinate placement.
    /// Capture repeats the same checks as throwing errors for callers that bypass this filter.
    /// </summary>
    private static bool SupportedMode(HoleFeature hole)
    {
        if (hole.HoleType != HoleFeatureType.Regular ||
            hole.IsSuppressed ||
            hole.Status.ToString() != "Ok")
        {
            return false;
        }
        // The placement object is disposed when the method returns.
        using var placement = hole.GetPlacement();
        return placement is not null &&
            placement.DefType == IppDefinitionType.FixedCoordinate;
    }

    /// <summary>
    /// Reads only actual SDK links on the exact healthy Simple Hole. Readable
    /// values remain operation-local; existential write proof is deferred until
    /// a concrete edit target is selected.
    /// </summary>
    internal static Binding[] Observe(
        HoleFeature hole,
        Action? cancel = null,
        Action<McObjectId, DomainException>? unavailable = null)
    {
        // The outer try converts SDK-level failures into DomainException through ReadFailure;
        // DomainExceptions raised by Need are not caught and propagate unchanged.
        try
        {
            // The cancel callback signals cancellation by throwing, and both catch layers rethrow
            // OperationCanceledException untouched.
            cancel?.Invoke();
            // An unsupported Hole yields an empty array rather than an error.
            if (!SupportedMode(hole)) return [];
            var body = hole.HostSolidID.GetObjectOfType<Mc3dSolid>();
            Need(body is not null, "OBJECT_IDENTITY_MISMATCH",
                "The native Hole owner body is unavailable.");
            var document = body!.DbEntity.Document;
            Need(document is not null, "VARIABLE_SCOPE_MISMATCH",
                "The native Hole owner document is unavailable.");
            using var manager = document!.GetDocumentVariablesManager(
                Constraint2dNetType.Coordinate);
            // The manager must belong to the same document and report the coordinate network it
            // was requested for.
            Need(manager is not null && manager.DocumentId == document.ID &&
                manager.ConstraintsNetworkType == Constraint2dNetType.Coordinate,
                "VARIABLE_SCOPE_MISMATCH",
                "The native Hole owner MCS network is unavailable.");
            var variables = manager!.GetAllVariables();
            Need(variables is not null, "VARIABLES_UNAVAILABLE",
                "The native Hole variable inventory is unavailable.");
            ModelInventoryBudget.Ids(variables!, cancel);
            var bindings = new List<Binding>();
            foreach (var variable in variables!)
            {
                cancel?.Invoke();
                // Only variables hosted by this exact Hole ID are considered.
                if (manager.GetVariableHostObjectId(variable) != hole.ID) continue;
                var info = manager.GetVariableInfo(variable);
                // Type's string form is split on commas, e.g. "Model3D, Reference" becomes
                // ["Model3D","Reference"]. Other flags are tolerated here, but Capture then
                // rejects them, so such a variable ends up in the unavailable callback.
                if (info is null ||
                    !info.Type.ToString().Split(',', StringSplitOptions.TrimEntries).Contains("Model3D"))
                {
                    continue;
                }
                // Failures are isolated per variable: a listed exception type is reported with the
                // variable's id and the loop continues, while any other exception type escapes the
                // whole observation.
                try
                {
                    var state = Capture(body!, hole, variable, cancel);
                    bindings.Add(new Binding(
                        variable, state.Value, state.Category, state.Extent));
                }
                catch (OperationCanceledException) { throw; }
                catch (System.Exception error) when (
                    error is DomainException or
                    NotSupportedException or
                    NotImplementedException or Teigha.Runtime.Exception)
                {
                    unavailable?.Invoke(variable, ReadFailure(error));
                }
            }
            return bindings.ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch (System.Exception error) when (error is NotSupportedException or
            NotImplementedException or Teigha.Runtime.Exception)
        {
            throw ReadFailure(error);
        }
    }

    /// <summary>
    /// An existing DomainException is passed through unchanged; any other error is wrapped with its
    /// type name, so a Teigha.Runtime.Exception produces a message ending in "Exception.".
    /// </summary>
    private static DomainException ReadFailure(System.Exception error) =>
        error as DomainException ?? new DomainException(
            "VARIABLE_BINDING_UNAVAILABLE",
            "The native Hole control observation is unavailable: " +
            error.GetType().Name + ".");

    /// <summary>
    /// Projects a binding into snake_case fields for serialization; the numeric Value is not
    /// included.
    /// </summary>
    internal static object Observation(Binding binding) =>
        new { native_value_category = binding.Category,
            native_extent = binding.Extent, value_unit = Unit, scope = Scope };

    /// <summary>
    /// Capture is the single throwing proof path shared by Observe, Resolve, Value, Validate and
    /// Witness. Its checks run in this order: document context, object identity, Hole mode,
    /// placement, variable ownership, category flags, dependency, finite value, native recognition.
    /// Only after all pass does it record placement and references into a Snapshot.
    /// </summary>
    private static Snapshot Capture(Mc3dSolid body, HoleFeature hole,
        McObjectId variable, Action? cancel)
    {
        cancel?.Invoke();
        var document = body.DbEntity.Document;
        var active = McDocument.ActiveDocument;
        var view = Application.DocumentManager.MdiActiveDocument;
        // The body's document must be the active one, a named drawing, and share its top document.
        // The active path and view name must also match after full-path normalization, ignoring
        // case.
        Need(document is not null && active is not null && view != null &&
            view.IsNamedDrawing &&
            !string.IsNullOrWhiteSpace(active!.Path) &&
            string.Equals(
                System.IO.Path.GetFullPath(active.Path),
                System.IO.Path.GetFullPath(view.Name),
                StringComparison.OrdinalIgnoreCase) &&
            document!.TopDoc is not null && active.TopDoc is not null &&
            document.TopDoc.ID == active.TopDoc.ID,
            "DOCUMENT_CONTEXT_MISMATCH",
            "The native Hole owner must belong to the exact active named drawing.");
        // Besides matching IDs, the Hole must appear in the body's history as returned by
        // ModelInventoryBudget.History.
        Need(hole.ID != McObjectId.Null &&
            !variable.IsNull &&
            hole.HostSolidID == body.ID &&
            hole.DbEntity.Document?.ID == document.ID &&
            ModelInventoryBudget.History(body, cancel).Contains(hole.ID),
            "OBJECT_IDENTITY_MISMATCH",
            "The selected native Hole/control has a different real body/document owner.");
        // Repeats the SupportedMode criteria as a hard OUT_OF_SCOPE error, because Value, Validate
        // and Witness reach Capture without that filter.
        Need(hole.HoleType == HoleFeatureType.Regular &&
            hole.IsSuppressed == false && hole.Status.ToString() == "Ok",
            "OUT_OF_SCOPE",
            "Native scalar control editing requires a healthy active Simple Hole.");
        using var placement = hole.GetPlacement();
        Need(placement is not null && placement.DefType == IppDefinitionType.FixedCoordinate,
            "OUT_OF_SCOPE",
            "Native scalar control editing preserves fixed placement; other placement roles keep their existing typed adapters.");
        // The manager is reopened from the document on each capture rather than reused from
        // Observe, since Capture can be called on its own.
        using var manager = document.GetDocumentVariablesManager(
            Constraint2dNetType.Coordinate);
        Need(manager is not null && manager.DocumentId == document.ID &&
            manager.ConstraintsNetworkType == Constraint2dNetType.Coordinate,
            "VARIABLE_SCOPE_MISMATCH",
            "The actual owning native MCS network is unavailable.");
        var variables = manager!.GetAllVariables();
        Need(variables is not null && variables.Contains(variable) &&
            manager.GetVariableHostObjectId(variable) == hole.ID,
            "VARIABLE_SCOPE_MISMATCH",
            "Select an actual existing native variable owned by this exact Hole feature.");
        ModelInventoryBudget.Ids(variables!, cancel);
        var info = manager.GetVariableInfo(variable);
        var categories = info?.Type.ToString()
            .Split(',', StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);
        // This is stricter than Observe: every flag must be Model3D or Reference. "Model3D,
        // Reference" passes, while any third flag fails.
        Need(info is not null && categories is not null &&
            categories.Contains("Model3D") &&
            categories.All(flag => flag is "Model3D" or "Reference"),
            "CAPABILITY_UNAVAILABLE",
            "The selected existing control must retain native Model3D ownership; unrelated variable families are protected.");
        // The Hole itself must appear among the variable's dependent 3D objects.
        var dependents = manager.GetDependentOn3dObjects(variable);
        Need(dependents is not null && dependents.Contains(hole.ID),
            "VARIABLE_BINDING_UNAVAILABLE",
            "The existing native variable does not report the actual Hole as a direct consumer.");
        // The read must report success and give a finite number; NaN or infinity is rejected.
        Need(manager.GetVariableValue(variable, out var rawValue) &&
            double.IsFinite(rawValue),
            "VARIABLE_VALUE_UNAVAILABLE",
            "The exact native control has no finite readable value.");
        // The loaded native function takes string IDs and returns 0 on success. Its category must
        // be at most 6 and its extent between 0 and 3 inclusive.
        var read = NativeModelHistory421.LoadHoleControlState();
        Need(read(document.ID.ToString(), body.ID.ToString(), hole.ID.ToString(),
                variable.ToString(), out var category, out var extent) == 0 &&
            category <= 6u &&
            extent >= 0 && extent <= 3,
            "VARIABLE_BINDING_UNAVAILABLE",
            "The public native feature API did not recognize this exact variable as a linked control with a declared SDK value category.");
        var fixedTransform = default(Matrix3d);
        // The fixed placement transform at index 0 is read into fixedTransform; a failed read
        // aborts the capture.
        Need(placement!.GetPosition(ref fixedTransform, 0).IsSuccess(),
            "MODEL_STATE_UNAVAILABLE",
            "The native fixed Hole placement frame is unavailable.");
        // Each associative parameter is cloned into the array; the array is null when
        // GetAssocParams returns null, and Witness compares these arrays element by element.
        var references = placement.GetAssocParams()?.Select(
            reference => (McGeomParam)reference.Clone()).ToArray();
        // This record becomes the snapshot's Modes. Witness compares it with Equivalent, so any
        // change in Hole flags, support IDs, thread, extent or placement fields between captures
        // fails the witness.
        var record = new
        {
            feature_id = hole.ID.ToString(), body_id = body.ID.ToString(),
            native_document_id = document.ID.ToString(),
            sdk_family = hole.HoleType.ToString(), full_depth = hole.IsFullDepth,
            seat_type = hole.SeatType.ToString(), flat_bottom = hole.FlatBottom,
            face_id = hole.FaceId.ToString(), terminal_face_id = hole.TerminalFaceId.ToString(),
            thread_feature_id = hole.GetThread()?.ID.ToString(),
            native_extent = extent,
            placement = new
            {
                placement_role = placement.DefType.ToString(),
                target_plane_id = placement.TargetPlaneId.ToString(),
                limit_plane_id = placement.LimitPlaneId.ToString(),
                positional_part_id = placement.FirstPartID.ToString(),
                positional_part_ids = placement.PartsIDs?.Select(id => id.ToString()).ToArray(),
                user_part_ids = placement.GetUserPartIds()?.Select(id => id.ToString()).ToArray(),
                sdk_param1 = placement.Param1, sdk_param2 = placement.Param2,
                sdk_sector = placement.Sector,
                sdk_num_positions_dim1 = placement.NumPositionsDim1,
                sdk_num_positions_dim2 = placement.NumPositionsDim2,
                fixed_transform = fixedTransform.ToArray()
            }
        };
        return new Snapshot(body.ID, hole.ID, variable, document.ID,
            category, extent, rawValue,
            Wire.Element(record), references);
    }

    internal static ModelFeatureVariable? Resolve(Mc3dSolid body,
        HoleFeature hole, McObjectId variable, Action? cancel)
    {
        // Returns null for unsupported Holes, but once a Hole is supported, any failed proof
        // throws instead.
        if (!SupportedMode(hole)) return null;
        var snapshot = Capture(body, hole, variable, cancel);
        return new ModelFeatureVariable(hole.ID, variable, false, -1, null, Role)
        { NativeHoleSnapshot = snapshot };
    }

    /// <summary>
    /// Re-resolves both objects from their IDs and returns a freshly captured value, with no
    /// cancellation callback.
    /// </summary>
    internal static double Value(McObjectId feature, McObjectId variable)
    {
        var hole = feature.GetObjectOfType<HoleFeature>();
        // The ID comparison rejects a resolution that yields an object other than the requested
        // one.
        Need(hole is not null && hole.ID == feature, "OBJECT_IDENTITY_MISMATCH",
            "The exact native Hole control owner disappeared.");
        var body = hole!.HostSolidID.GetObjectOfType<Mc3dSolid>();
        Need(body is not null, "OBJECT_IDENTITY_MISMATCH",
            "The native Hole host body disappeared.");
        return Capture(body!, hole, variable, null).Value;
    }

    /// <summary>
    /// Proves the exact actual SDK variable before expression evaluation. A
    /// live NanoCAD object is not stored; each write resolves by real ObjectId.
    /// </summary>
    internal static void Validate(ModelFeatureVariable control, double requested)
    {
        Need(control.NativeHoleSnapshot is not null, "VARIABLE_BINDING_UNAVAILABLE",
            "No exact native Hole control snapshot exists.");
        var original = control.NativeHoleSnapshot!;
        var hole = original.Feature.GetObjectOfType<HoleFeature>();
        var body = original.Body.GetObjectOfType<Mc3dSolid>();
        Need(hole is not null && body is not null, "OBJECT_IDENTITY_MISMATCH",
            "The witnessed native Hole/body is unavailable.");
        // Recaptures now, so the category and extent must match the stored snapshot and the
        // requested value must be finite.
        var current = Capture(body!, hole!, original.Variable, null);
        Need(current.Category == original.Category &&
            current.Extent == original.Extent && double.IsFinite(requested),
            "MODEL_STATE_UNAVAILABLE",
            "The native Hole control category or extent changed before mutation.");
        // Category 3 accepts only integral values: 4.0 passes, 4.5 fails.
        if (current.Category == 3u)
            Need(requested == Math.Truncate(requested), "INVALID_GEOMETRY",
                "The native SDK count category requires an integer.");
        // The final acceptance decision is delegated to the owning Hole for this exact variable.
        Need(hole!.IsValidVarValForObject(original.Variable, requested),
            "INVALID_GEOMETRY",
            "The exact native owning Hole rejected the requested value for this real linked variable.");
    }

    /// <summary>
    /// Finds the node whose mc_id equals the feature ID, ignoring case; Single throws if there are
    /// no matches or several.
    /// </summary>
    private static JsonElement Node(JsonElement snapshot, McObjectId feature) =>
        snapshot.GetProperty("nodes").EnumerateArray().Single(node =>
            string.Equals(node.GetProperty("mc_id").GetString(), feature.ToString(),
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs after expression evaluation, proving that only the intended value moved. It returns a
    /// copy of the control carrying the observed shape effect.
    /// </summary>
    internal static ModelFeatureVariable Witness(ModelFeatureVariable control,
        JsonElement before, JsonElement after, double expectedValue, Action cancel)
    {
        Need(control.Role == Role && control.NativeHoleSnapshot is not null,
            "VARIABLE_BINDING_UNAVAILABLE",
            "No original native Hole control proof exists.");
        var original = control.NativeHoleSnapshot!;
        var hole = original.Feature.GetObjectOfType<HoleFeature>();
        var body = original.Body.GetObjectOfType<Mc3dSolid>();
        Need(hole is not null && body is not null, "OBJECT_IDENTITY_MISMATCH",
            "The native Hole/body identity changed during expression evaluation.");
        var current = Capture(body!, hole!, original.Variable, cancel);
        // Category, extent and Modes must be unchanged. References must be null in both snapshots,
        // or have equal length with every pair equal through virtual Equals.
        Need(current.Category == original.Category &&
            current.Extent == original.Extent &&
            ModelParameterSnapshot.Equivalent(original.Modes, current.Modes) &&
            ((original.References is null && current.References is null) ||
                (original.References is not null &&
                    current.References is not null &&
                    original.References.Length ==
                        current.References.Length &&
                    original.References.Zip(
                        current.References,
                        (value, reference) => ((object)value).Equals(reference))
                        .All(value => value))),
            "MODEL_STATE_UNAVAILABLE",
            "Native expression evaluation changed Hole mode, extent, fixed placement, support/thread IDs or original associative references.");
        // The live value must be near the planned value, using ModelParameterSnapshot.Near.
        Need(ModelParameterSnapshot.Near(current.Value, expectedValue),
            "MODEL_UPDATE_FAILED",
            "The actual native Hole variable did not reach its planned value.");
        // Both history observations must still describe the feature as kind "hole".
        var beforeParameters = Node(before, original.Feature).GetProperty("parameters");
        var afterParameters = Node(after, original.Feature).GetProperty("parameters");
        Need(beforeParameters.GetProperty("kind").GetString() == "hole" &&
            afterParameters.GetProperty("kind").GetString() == "hole",
            "OBJECT_IDENTITY_MISMATCH",
            "The actual owning history item stopped being the same native Hole.");
        var shapeChanges = new List<HoleNativeShapeChange>();
        // The two parameter objects must have identical field-name sets, so added or removed
        // fields count as a schema change.
        Need(beforeParameters.EnumerateObject().Select(field => field.Name)
            .ToHashSet(StringComparer.Ordinal)
            .SetEquals(afterParameters.EnumerateObject().Select(field => field.Name)),
            "MODEL_STATE_UNAVAILABLE", "The Hole parameter observation schema changed.");
        // Every changed field must be a finite number listed in ShapeNumbers. For example,
        // diameter 10 to 12 records ("diameter", 10, 12), while a changed nonnumeric field fails.
        foreach (var field in beforeParameters.EnumerateObject())
        {
            cancel();
            var afterValue = afterParameters.GetProperty(field.Name);
            if (ModelParameterSnapshot.Equivalent(field.Value, afterValue)) continue;
            Need(ShapeNumbers.Contains(field.Name) &&
                field.Value.ValueKind == JsonValueKind.Number &&
                afterValue.ValueKind == JsonValueKind.Number &&
                double.IsFinite(field.Value.GetDouble()) &&
                double.IsFinite(afterValue.GetDouble()),
                "MODEL_STATE_UNAVAILABLE",
                "A nonnumeric Hole mode, relationship or stored design field changed.");
            shapeChanges.Add(new HoleNativeShapeChange(field.Name,
                field.Value.GetDouble(), afterValue.GetDouble()));
        }
        // A write that moves no shape field is accepted only if the original value already equaled
        // the target. For example, original 10 with expected 10 passes with no changes, but
        // original 10 with expected 12 needs at least one recorded change.
        Need(ModelParameterSnapshot.Near(original.Value, expectedValue) ||
            shapeChanges.Count > 0, "MODEL_UPDATE_FAILED",
            "The native value changed without an observed Hole shape parameter change; no geometry-control claim is made.");
        // The input control is left as is; the effect is attached to a new record copy.
        return control with
        {
            NativeHoleEffect = new HoleNativeControlEffect(
                current.Category, current.Extent, Unit, shapeChanges.ToArray(), Scope)
        };
    }

    /// <summary>
    /// Removes each witnessed shape field from a later parameter observation, provided its value
    /// matches either the before or the after state. It does nothing when no effect was witnessed.
    /// </summary>
    internal static void RemoveWitnessed(JsonObject parameters, ModelFeatureVariable control)
    {
        var effect = control.NativeHoleEffect;
        if (effect is null) return;
        // The effect must still match the snapshot's unit, category and extent.
        Need(effect.value_unit == Unit &&
            control.NativeHoleSnapshot is { } snapshot &&
            effect.native_value_category == snapshot.Category &&
            effect.native_extent == snapshot.Extent,
            "VARIABLE_BINDING_UNAVAILABLE",
            "The witnessed native Hole effect has a different source category or extent.");
        foreach (var change in effect.shape_changes)
        {
            // A missing or null field is not a JsonValue, so it fails here rather than at
            // GetValue.
            Need(ShapeNumbers.Contains(change.field) &&
                parameters[change.field] is JsonValue,
                "MODEL_STATE_UNAVAILABLE", "Only witnessed numeric Hole observations can vary.");
            var observed = parameters[change.field]!.GetValue<double>();
            Need(double.IsFinite(observed) &&
                (ModelParameterSnapshot.Near(observed, change.previous_value) ||
                 ModelParameterSnapshot.Near(observed, change.value)),
                "MODEL_STATE_UNAVAILABLE",
                "A Hole observation differs from both exact witnessed states.");
            // Removal happens only after that field has passed its checks.
            parameters.Remove(change.field);
        }
    }
    /// <summary>
    /// The only parameter fields allowed to differ between the before and after observations,
    /// compared by ordinal name.
    /// </summary>
    private static readonly HashSet<string> ShapeNumbers = new(StringComparer.Ordinal)
    {
        "diameter", "depth", "seat_diameter", "seat_depth",
        "seat_angle_degrees", "bottom_angle_degrees"
    };

    /// <summary>
    /// Immutable proof of one capture; Modes and References are what Witness compares across
    /// captures.
    /// </summary>
    internal sealed record Snapshot(McObjectId Body, McObjectId Feature,
        McObjectId Variable, McObjectId Document, uint Category, int Extent,
        double Value, JsonElement Modes, McGeomParam[]? References);

    /// <summary>
    /// One observed control, exposing the shared role and unit constants.
    /// </summary>
    internal sealed record Binding(McObjectId Variable, double Value,
        uint Category, int Extent)
    {
        internal string Role => ModelHoleNativeControl.Role;
        internal string Unit => ModelHoleNativeControl.Unit;
    }
}
