/*
 * Reads, validates and edits the two numeric placement offsets of a native hole feature. It
 * cross-checks a native placement read, the managed placement object and the document's
 * NurbsNetwork variable manager, and throws a coded DomainException whenever they disagree.
 * Observe yields up to two role bindings, and Resolve, Value, ValidateRequested and PrepareNumeric
 * all build on it. Edits run in a fixed order: PrepareNumeric snapshots identities, values,
 * expressions and names into a NumericEdit; ApplyNumeric rechecks that snapshot and writes;
 * VerifyNumeric checks the rebuilt hole against the same snapshot.
 */
using Multicad;
using NanoCAD.Contracts;
namespace NanoCADBridge;

internal static class ModelHoleParameter412 {
    /// <summary>
    /// Turns a false condition into a DomainException carrying a machine-readable code.
    /// DoesNotReturnIf(false) lets nullable flow analysis treat values tested in the condition as
    /// checked after the call.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string code, string message) { if (!condition) throw new DomainException(code, message); }
    /// <summary>
    /// Pairs a role name with the document variable driving it and the value read natively. Nothing
    /// here passes a Unit, so it stays "Millimeters".
    /// </summary>
    internal sealed record Binding(string Role, McObjectId Variable, double Value, string Unit = "Millimeters");

    /// <summary>
    /// Returns an empty array when the placement mode carries no variable-driven offset or no
    /// variable is bound. Otherwise every binding must pass all consistency checks or the call
    /// throws. The cancel delegate is invoked at the start and once per binding, so a throwing
    /// delegate aborts between steps.
    /// </summary>
    internal static Binding[] Observe(Multicad.Mc3D.HoleFeature feature, System.Action? cancel = null) {
        cancel?.Invoke();
        var owner = feature.DbEntity.Document;
        Need(owner is not null && !feature.ID.IsNull, "MODEL_STATE_UNAVAILABLE", "The exact native hole owner document is unavailable.");
        using var placement = feature.GetPlacement();
        Need(placement is not null, "MODEL_STATE_UNAVAILABLE", "The native hole placement definition is unavailable.");
        // Modes other than TwoEdges, TwoVertices and Radial yield no bindings rather than an
        // error.
        if (placement.DefType is not (Multicad.Mc3D.IppDefinitionType.TwoEdges or Multicad.Mc3D.IppDefinitionType.TwoVertices or Multicad.Mc3D.IppDefinitionType.Radial)) return [];
        var native = NativeFeatureParameters412.ReadHolePlacement(owner.ID, feature.ID);
        // The native read reports the mode as a string, so it is compared with the managed enum's
        // name.
        Need(native.Definition == placement.DefType.ToString(), "MODEL_STATE_UNAVAILABLE", "Native and managed reads disagree on the actual hole placement mode.");
        // After the filter above, all three remaining modes carry a first offset, but only the two
        // edge modes carry a second. Example: a Radial hole with both native variables set yields
        // only hole_offset1.
        var radial = native.Definition is "TwoEdges" or "TwoVertices" or "Radial";
        var edge = native.Definition is "TwoEdges" or "TwoVertices";
        var bindings = new List<Binding>();
        if (radial && native.FirstVariable is { IsNull: false }) bindings.Add(new("hole_offset1", native.FirstVariable, native.FirstValue));
        if (edge && native.SecondVariable is { IsNull: false }) bindings.Add(new("hole_offset2", native.SecondVariable, native.SecondValue));
        if (bindings.Count == 0) return [];
        // If both roles pointed at one variable, Distinct would give 1 against a count of 2 and
        // this throws. This also keeps later SingleOrDefault lookups by variable to at most one
        // match.
        Need(bindings.Select(binding => binding.Variable).Distinct().Count() == bindings.Count, "CAPABILITY_UNAVAILABLE", "One hole placement variable controls multiple numeric roles; that binding requires a combined-role adapter.");
        using var manager = owner.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork);
        Need(manager is not null && manager.DocumentId == owner.ID && manager.ConstraintsNetworkType == Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork, "VARIABLE_SCOPE_MISMATCH", "The native hole owner MCS variable manager has a different document or network.");
        var inventory = manager!.GetAllVariables();
        Need(inventory is not null, "VARIABLES_UNAVAILABLE", "The native hole owner MCS variable inventory is unavailable.");
        ModelInventoryBudget.Ids(inventory, cancel);
        foreach (var binding in bindings) {
            cancel?.Invoke();
            // Each role maps to its managed scalar: hole_offset1 to Param1, hole_offset2 to
            // Param2.
            var actual = binding.Role == "hole_offset1" ? placement.Param1 : placement.Param2;
            Need(double.IsFinite(binding.Value) && ModelParameterSnapshot.Near(binding.Value, actual), "MODEL_STATE_UNAVAILABLE", "The actual native hole placement scalar differs from the managed placement getter.");
            var info = manager.GetVariableInfo(binding.Variable);
            // The variable type's ToString renders combined flags comma-separated. For example,
            // "Model3D, Reference" becomes the set {Model3D, Reference}.
            var flags = info?.Type.ToString().Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
            // The variable must be in the inventory and hosted by this feature. Its flags must
            // include Model3D with no extra flag other than Reference, and it must be a length
            // rather than an angle. Its current value must be readable, finite and near the native
            // scalar.
            Need(inventory.Contains(binding.Variable) && manager.GetVariableHostObjectId(binding.Variable) == feature.ID && info is not null && flags is not null && flags.Contains("Model3D") && flags.All(flag => flag is "Model3D" or "Reference") && !manager.IsAngularValue(binding.Variable) && manager.GetVariableValue(binding.Variable, out var nativeValue) && double.IsFinite(nativeValue) && ModelParameterSnapshot.Near(nativeValue, binding.Value), "MODEL_STATE_UNAVAILABLE", "The exact native hole placement variable, owner, length role or current value is unavailable or inconsistent.");
        }
        return [.. bindings];
    }

    /// <summary>
    /// Returns null for angular requests, null ids, or variables that drive no observed hole
    /// offset. Otherwise it wraps the matching binding, tagged with its role.
    /// </summary>
    internal static ModelFeatureVariable? Resolve(Multicad.Mc3D.HoleFeature feature, McObjectId variable, bool angular, System.Action? cancel = null) {
        if (angular || variable.IsNull) return null;
        var binding = Observe(feature, cancel).SingleOrDefault(item => item.Variable == variable);
        return binding is null ? null : new(feature.ID, variable, false, -1, Role: binding.Role);
    }

    /// <summary>
    /// Resolves the id to a HoleFeature and returns the observed value for the role. For example,
    /// asking for hole_offset2 on a Radial hole throws CAPABILITY_UNAVAILABLE.
    /// </summary>
    internal static double Value(McObjectId feature, string role) {
        var item = feature.GetObjectOfType<Multicad.Mc3D.HoleFeature>();
        Need(item is not null && item.ID == feature, "MODEL_STATE_UNAVAILABLE", "The exact native hole parameter owner is unavailable.");
        var binding = Observe(item!).SingleOrDefault(item => item.Role == role);
        Need(binding is not null, "CAPABILITY_UNAVAILABLE", "The current hole placement mode has no observed native variable for the requested role.");
        return binding!.Value;
    }

    /// <summary>
    /// Only checks a proposed value: it must be finite, the role must be bound, and the native
    /// feature must accept the value for that variable. Nothing is modified.
    /// </summary>
    internal static void ValidateRequested(Multicad.Mc3D.HoleFeature feature, string role, double value) {
        Need(double.IsFinite(value), "INVALID_GEOMETRY", "A hole placement offset must be finite.");
        var binding = Observe(feature).SingleOrDefault(item => item.Role == role);
        Need(binding is not null, "CAPABILITY_UNAVAILABLE", "The current hole placement role has no exact native variable binding.");
        Need(feature.IsValidVarValForObject(binding!.Variable, value), "INVALID_GEOMETRY", "The native hole rejects the requested placement offset.");
    }

    /// <summary>
    /// Maps the role to its JSON key under "placement" (offset1 or offset2). A missing or
    /// non-object "placement" is left untouched.
    /// </summary>
    internal static void RemoveObservedValue(System.Text.Json.Nodes.JsonObject parameters, string role) {
        Need(role is "hole_offset1" or "hole_offset2", "CAPABILITY_UNAVAILABLE", "Unsupported native hole parameter role.");
        if (parameters["placement"] is System.Text.Json.Nodes.JsonObject placement) placement.Remove(role == "hole_offset1" ? "offset1" : "offset2");
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-8, so 10.0 and 10.000000005 count as unchanged. A
    /// non-finite after, or a NaN before, makes the result false.
    /// </summary>
    private static bool Unchanged(double before, double after) => double.IsFinite(after) && Math.Abs(before - after) <= 1e-8;
    /// <summary>
    /// Snapshot taken by PrepareNumeric: the identities SameBinding rechecks, original and
    /// requested offsets and sector, the formula flag, the expressions expected after the edit, and
    /// the variable names.
    /// </summary>
    internal sealed record NumericEdit(McObjectId OwnerDocument, McObjectId Feature, McObjectId FirstVariable, McObjectId SecondVariable, McObjectId TargetPlane, McObjectId FirstPart, McObjectId[] Parts, Multicad.DatabaseServices.McGeomParam[] References, double OriginalFirst, double OriginalSecond, double First, double Second, int OriginalSector, int Sector, bool ReplaceFormulas, Dictionary<McObjectId, string> ExpectedExpressions, Dictionary<McObjectId, string> Names);
    /// <summary>
    /// Accepts only an existing TwoEdges placement. The definition must contain offset1, offset2
    /// and sector, since GetProperty throws when they are absent. replace_driver_formulas is
    /// optional and defaults to false.
    /// </summary>
    internal static NumericEdit PrepareNumeric(Multicad.Mc3D.HoleFeature feature, System.Text.Json.JsonElement definition, System.Action? cancel = null) {
        var observed = Observe(feature, cancel);
        using var placement = feature.GetPlacement();
        Need(placement?.DefType == Multicad.Mc3D.IppDefinitionType.TwoEdges, "INVALID_ARGUMENT", "Edge-offset edits require the existing TwoEdges placement.");
        var owner = feature.DbEntity.Document;
        var native = NativeFeatureParameters412.ReadHolePlacement(owner.ID, feature.ID);
        Need(native.Definition == "TwoEdges", "MODEL_STATE_UNAVAILABLE", "The hole placement mode changed during numeric preflight.");
        // A role with no observed binding is compared as McObjectId.Null, so an unbound native
        // slot still matches.
        Need(native.FirstVariable == (observed.SingleOrDefault(binding => binding.Role == "hole_offset1")?.Variable ?? McObjectId.Null) && native.SecondVariable == (observed.SingleOrDefault(binding => binding.Role == "hole_offset2")?.Variable ?? McObjectId.Null), "MODEL_STATE_UNAVAILABLE", "The exact hole placement variable identities changed during numeric preflight.");
        var first = definition.GetProperty("offset1").GetDouble();
        var second = definition.GetProperty("offset2").GetDouble();
        var sector = definition.GetProperty("sector").GetInt32();
        // The sector is limited to the range 0 through 3.
        Need(double.IsFinite(first) && double.IsFinite(second) && sector is >= 0 and <= 3, "INVALID_GEOMETRY", "Hole offsets must be finite and the sector must be0..3.");
        var replace = definition.TryGetProperty("replace_driver_formulas", out var value) && value.GetBoolean();
        var expressions = new Dictionary<McObjectId, string>();
        var names = new Dictionary<McObjectId, string>();
        // The variable manager is opened only when at least one offset is variable-driven;
        // otherwise it stays null and is never dereferenced.
        using var manager = observed.Length == 0 ? null : owner.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork);
        Need(observed.Length == 0 || manager is not null && manager.DocumentId == owner.ID && manager.ConstraintsNetworkType == Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork, "VARIABLE_SCOPE_MISMATCH", "The exact hole owner MCS manager changed during numeric preflight.");
        foreach (var binding in observed) {
            cancel?.Invoke();
            var requested = binding.Role == "hole_offset1" ? first : second;
            Need(feature.IsValidVarValForObject(binding.Variable, requested), "INVALID_GEOMETRY", "The native hole rejects the requested placement offset.");
            ModelNumericDriverEditor.Validate(feature, binding.Variable, requested, replace);
            // The expected expression is the retained driver expression when the editor returns
            // one. Otherwise it is the requested number in invariant round-trip form, for example
            // 12.5 becomes "12.5".
            expressions.Add(binding.Variable, ModelNumericDriverEditor.RetainedExpression(feature, binding.Variable, requested) ?? requested.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            var info = manager!.GetVariableInfo(binding.Variable);
            Need(info is not null, "VARIABLES_UNAVAILABLE", "The actual native hole parameter name is unavailable.");
            names.Add(binding.Variable, info!.Name);
        }
        var references = placement.GetAssocParams();
        Need(references is not null, "MODEL_STATE_UNAVAILABLE", "The hole's actual associative placement references are unavailable.");
        var parts = placement.PartsIDs;
        Need(parts is not null, "MODEL_STATE_UNAVAILABLE", "The hole's actual placement part inventory is unavailable.");
        // Each associative reference is cloned so the snapshot keeps its own copies for
        // SameBinding to compare in order.
        return new(owner.ID, feature.ID, native.FirstVariable, native.SecondVariable, placement.TargetPlaneId, placement.FirstPartID, [.. parts!], [.. references!.Select(reference => (Multicad.DatabaseServices.McGeomParam)reference.Clone())], placement.Param1, placement.Param2, first, second, placement.Sector, sector, replace, expressions, names);
    }

    /// <summary>
    /// Throws if the owner document, mode, variable ids, target plane, first part, ordered part
    /// list or associative references differ from the snapshot. Names and hosts are rechecked only
    /// when the snapshot recorded variables.
    /// </summary>
    private static void SameBinding(Multicad.Mc3D.HoleFeature feature, NumericEdit edit) {
        Need(feature.ID == edit.Feature && feature.DbEntity.Document?.ID == edit.OwnerDocument, "MODEL_STATE_UNAVAILABLE", "The actual hole parameter owner changed.");
        using var placement = feature.GetPlacement();
        Need(placement?.DefType == Multicad.Mc3D.IppDefinitionType.TwoEdges, "MODEL_STATE_UNAVAILABLE", "The retained hole placement mode changed.");
        var native = NativeFeatureParameters412.ReadHolePlacement(edit.OwnerDocument, feature.ID);
        var references = placement.GetAssocParams();
        var parts = placement.PartsIDs;
        // References must match in count and pairwise by Equals in the same order.
        Need(native.Definition == "TwoEdges" && native.FirstVariable == edit.FirstVariable && native.SecondVariable == edit.SecondVariable && placement.TargetPlaneId == edit.TargetPlane && placement.FirstPartID == edit.FirstPart && parts is not null && parts.SequenceEqual(edit.Parts) && references is not null && references.Count == edit.References.Length && references.Zip(edit.References).All(pair => pair.First.Equals(pair.Second)), "MODEL_STATE_UNAVAILABLE", "The exact hole placement variables, support or associative references changed.");
        if (edit.Names.Count > 0) {
            using var manager = feature.DbEntity.Document.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork);
            Need(manager is not null && manager.DocumentId == edit.OwnerDocument && manager.ConstraintsNetworkType == Multicad.DatabaseServices.Constraints.Constraint2dNetType.NurbsNetwork, "VARIABLE_SCOPE_MISMATCH", "The exact hole parameter owner MCS manager is unavailable.");
            foreach (var expected in edit.Names) Need(manager!.GetVariableHostObjectId(expected.Key) == feature.ID && manager.GetVariableInfo(expected.Key)?.Name == expected.Value, "MODEL_STATE_UNAVAILABLE", "The exact native hole parameter name or owner changed.");
        }
    }

    /// <summary>
    /// Rechecks the snapshot and revalidates the requested values before writing. It edits unbound
    /// scalars and the sector through a cloned placement, then sets variable-driven offsets last.
    /// </summary>
    internal static void ApplyNumeric(Multicad.Mc3D.HoleFeature feature, NumericEdit edit) {
        SameBinding(feature, edit);
        foreach (var value in new[] { (edit.FirstVariable, edit.First), (edit.SecondVariable, edit.Second) }) if (!value.Item1.IsNull) ModelNumericDriverEditor.Validate(feature, value.Item1, value.Item2, edit.ReplaceFormulas);
        // Only an offset without a driving variable is written into the placement directly.
        // Example: FirstVariable null, OriginalFirst 5 and First 7 makes firstChanged true; a
        // bound offset goes through Set below instead.
        var firstChanged = edit.FirstVariable.IsNull && !Unchanged(edit.OriginalFirst, edit.First);
        var secondChanged = edit.SecondVariable.IsNull && !Unchanged(edit.OriginalSecond, edit.Second);
        if (firstChanged || secondChanged || edit.Sector != edit.OriginalSector) {
            using var current = feature.GetPlacement();
            Need(current is not null, "MODEL_STATE_UNAVAILABLE", "The existing hole placement is unavailable before its scalar/sector edit.");
            // The placement is edited on a clone and handed back through SetPlacement, leaving the
            // live definition untouched until the native accepts it.
            using var placement = (Multicad.Mc3D.IppDefinition)current!.Clone();
            if (firstChanged) placement.Param1 = edit.First;
            if (secondChanged) placement.Param2 = edit.Second;
            if (edit.Sector != edit.OriginalSector) placement.Sector = edit.Sector;
            var expected = new Dictionary<McObjectId, string>();
            // Expressions of bound variables are captured before SetPlacement, so VerifyRetained
            // can confirm the placement write did not alter them.
            foreach (var retained in new[] { edit.FirstVariable, edit.SecondVariable }.Where(id => !id.IsNull)) expected.Add(retained, ModelNumericDriverEditor.RetainedExpression(feature, retained)!);
            Need(feature.SetPlacement(placement), "MODEL_UPDATE_FAILED", "Native hole rejected its scalar/sector placement edit.");
            // Identity is rechecked after the placement write, before any variable is set.
            SameBinding(feature, edit);
            ModelNumericDriverEditor.VerifyRetained(feature, expected);
        }
        if (!edit.FirstVariable.IsNull) ModelNumericDriverEditor.Set(feature, edit.FirstVariable, edit.First, edit.ReplaceFormulas);
        if (!edit.SecondVariable.IsNull) ModelNumericDriverEditor.Set(feature, edit.SecondVariable, edit.Second, edit.ReplaceFormulas);
    }

    /// <summary>
    /// After rebuild, the sector and both Param values must match the request within 1e-8. Each
    /// observed binding must agree with its role's requested value, and driver expressions must
    /// equal those recorded by PrepareNumeric.
    /// </summary>
    internal static void VerifyNumeric(Multicad.Mc3D.HoleFeature feature, NumericEdit edit) {
        SameBinding(feature, edit);
        var bindings = Observe(feature);
        using var placement = feature.GetPlacement();
        Need(placement is not null && placement.Sector == edit.Sector && Unchanged(placement.Param1, edit.First) && Unchanged(placement.Param2, edit.Second), "MODEL_UPDATE_FAILED", "The requested hole offsets/sector were not retained after rebuild.");
        Need(bindings.All(binding => Unchanged(binding.Value, binding.Role == "hole_offset1" ? edit.First : edit.Second)), "MODEL_UPDATE_FAILED", "The exact native hole placement variables do not agree with the requested offsets.");
        ModelNumericDriverEditor.VerifyRetained(feature, edit.ExpectedExpressions);
    }
}
