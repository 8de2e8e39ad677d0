/*
 * Locates and validates the single dimensional relation and document variable behind a sketch
 * parameter, and reports which sketch dimension variables can act as linear or radial controls.
 * Capture builds a constraint snapshot of a part's sketch and adds its projected datums. Resolve
 * then walks that sketch's relation inventory to find exactly one relation bound to the variable
 * and cross-checks its parameter against the document variable manager. The result is packaged as
 * a Control. ReadUnits maps each variable used by exactly one supported dimension to its sketch,
 * relation and kind. Each failed check goes through Need, which does not return when its condition
 * is false.
 */
using System.Diagnostics.CodeAnalysis; using Multicad; using Multicad.DatabaseServices; using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables; using Multicad.Geometry; using Multicad.Mc3D; using Teigha.DatabaseServices;
namespace NanoCADBridge; internal static class ModelSketchParameter411 {
    static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => NativeSketchMembers385.Need(ok, code, message);
    /// <summary>
    /// The parameter arguments' identity fields are reused to form the modify context that the
    /// snapshot capture takes, with an empty edit list.
    /// </summary>
    internal static NanoCAD.Contracts.ModifyArguments Context(NanoCAD.Contracts.ModelParameterArguments args)
        => new(args.BridgeId, args.DocumentId, args.ExpectedRevision, args.OperationId, args.Units, Array.Empty<NanoCAD.Contracts.EditSpec>());
    internal static NativeSketchConstraintState385.Snapshot Capture(NanoCAD.Contracts.ModelParameterArguments args, ModelParameterBody body,
        McObjectId sketch, DocumentState state, Transaction tx, Action cancel) {
        var snapshot = Capture(body.Handle, sketch.ToString(), args, state, tx, cancel);
        // Only this overload also rejects sketches that DrawingViewSketchWriteScope282 does not
        // support for writing.
        DrawingViewSketchWriteScope282.RequireSupported(snapshot.Sketch.Sketch);
        return snapshot;
    }
    internal static NativeSketchConstraintState385.Snapshot Capture(string handle, string sketch,
        NanoCAD.Contracts.ModelParameterArguments args, DocumentState state, Transaction tx, Action cancel) {
        var snapshot = NativeSketchConstraintState385.Capture(handle, sketch, Context(args), state, tx, cancel);
        // Snapshot is a record, so `with` yields a copy that carries the projected datums and
        // leaves the captured snapshot as it was.
        return snapshot with { ProjectedDatums = ModelSketchProjectedDatum.Capture(snapshot, state, tx, cancel) };
    }
    internal static Control Resolve(NativeSketchConstraintState385.Snapshot state, McObjectId variable, Action cancel) {
        var sketch = state.Sketch.Sketch; var body = state.Part.Body; var doc = body.DbEntity.Document!;
        // The sketch must be hosted by this body, listed in the part's contents and live in the
        // same document, or the dimension is out of scope.
        Need(sketch.HostSolidID == body.ID && state.Part.Contents.Contains(sketch.ID) && sketch.DbEntity.Document!.ID == doc.ID, "OUT_OF_SCOPE", "A writable internal dimension must belong to the selected part's exact sketch and MCS document.");
        using var mgr = NativeSketchMembers385.Manager(sketch, false);
        // A null inventory is treated as unavailable, never as empty.
        var rows = NativeSketchInventory.CompleteIds(mgr, cancel, sketch); Need(rows is not null, "CONSTRAINTS_UNAVAILABLE", "The exact internal relation inventory is unavailable.");
        ModelInventoryBudget.Ids(rows!, cancel);
        var owners = new List<McObjectId>();
        // Every relation bound to the variable is collected so the next check can tell a variable
        // that is unbound or shared apart from one with a single owner.
        foreach (var id in rows!) { cancel(); using var c = mgr.GetConstraintInfo(id); Need(c is not null, "CONSTRAINTS_UNAVAILABLE", "A current native relation is unreadable."); if(c.VarId == variable) owners.Add(id); }
        // For example, if two dimensions share one variable, owners.Count is 2 and the call fails
        // with PARAMETER_HAS_SHARED_RELATIONS; a null variable fails the same way.
        Need(!variable.IsNull && owners.Count == 1, "PARAMETER_HAS_SHARED_RELATIONS", "The exact variable must bind one current dimensional relation.");
        var constraint = owners[0]; using var info = mgr.GetConstraintInfo(constraint); Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "The exact dimensional relation is unavailable.");
        var binding = NativeSketchDimensionBinding411.Prove(mgr, constraint, info, state.Inputs, cancel);
        Need(binding.Kind != "angle", "OUT_OF_SCOPE", "This parameter graph adapter supports millimeter linear, radius and diameter controls; native angular units are not converted.");
        // A zero, negative or non-finite Param is read as a calculated or reference dimension and
        // refused.
        Need(double.IsFinite(info.Param) && info.Param > 0d, "REFERENCE_DIMENSION_READ_ONLY", "A calculated/reference dimension has no proved positive driving descriptor.");
        var actual = mgr.GetConstraintParamId(constraint); var actualValue = mgr.GetConstraintParamValue(constraint);
        // A null id from the parameter getter is tolerated; only a different bound variable is
        // refused.
        Need(actual.IsNull || actual == variable, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The actual parameter getter binds a different variable.");
        using var vmgr = doc.GetDocumentVariablesManager((Constraint2dNetType)2); Need(vmgr is not null && vmgr.DocumentId == doc.ID && vmgr.ConstraintsNetworkType == (Constraint2dNetType)2, "CONSTRAINT_SCOPE_MISMATCH", "The exact owner MCS variable manager is unavailable.");
        // The variable must appear exactly once in the document manager's full list, so duplicates
        // or absence both fail.
        var all = vmgr.GetAllVariables(); Need(all is not null && all.Count(id => id == variable) == 1, "VARIABLES_UNAVAILABLE", "The exact dimension variable is not unique in the owner MCS inventory.");
        ModelInventoryBudget.Ids(all!, cancel);
        // value starts as NaN, and because && short-circuits it is only read after
        // GetVariableValue succeeds; it must then be finite, positive and owned by this sketch.
        double value = double.NaN; var info2 = vmgr.GetVariableInfo(variable); Need(info2 is not null && vmgr.GetVariableHostObjectId(variable) == sketch.ID && !vmgr.IsAngularValue(variable) && vmgr.GetVariableValue(variable, out value) && double.IsFinite(value) && value>0d, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The exact non-angular sketch-owned dimension variable/value is unavailable.");
        // The enum's string form is split on commas into flags. For example "Dim2DConstraint,
        // Reference" yields two allowed flags and passes, while any extra flag fails.
        var flags = info2.Type.ToString().Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal); Need(flags.Contains("Dim2DConstraint") && flags.All(f=>f is "Dim2DConstraint" or "Reference"), "OUT_OF_SCOPE", "The bound variable has an unsupported dimensional type/flags.");
        // A Reference dimension is accepted only when its stored expression references other
        // values; a literal one stays read-only.
        var expression = NanoCAD.Contracts.ModelArithmetic.ParseStored(info2.Expression, cancel); Need(!flags.Contains("Reference") || expression.References.Length != 0, "REFERENCE_DIMENSION_READ_ONLY", "A literal Reference dimension remains a read-only measurement; no driving-mode API is invented.");
        // The values are compared only when the getter gave a bound id and a finite value;
        // otherwise the variable manager's value stands alone.
        Need(actual.IsNull || !double.IsFinite(actualValue) || ModelParameterSnapshot.Near(actualValue, value), "CONSTRAINT_PARAMETER_UNAVAILABLE", "The bound native parameter getter and exact owner MCS value disagree.");
        var spec = NativeSketchDimensionBinding411.Spec(info, binding.Kind, state.Inputs, value);
        // The built spec is checked against the snapshot inputs both before and after solving.
        NativeSketchMembers385.ValidateInputs([spec], state.Inputs); NativeSketchMembers385.ValidateSolved([spec], state.Inputs);
        return new Control(state, constraint, variable, binding.Kind, value, info2.Expression, spec);
    }
    internal static IReadOnlyDictionary<McObjectId, UnitBinding> ReadUnits(Mc3dSolid body, McObjectId host, Action cancel) {
        var sketch = host.IsNull ? null : host.GetObjectOfType<PlanarSketch>();
        // A null host, a non-sketch or a sketch in another document yields an empty map rather
        // than an error.
        if(sketch is null || sketch.ID != host || sketch.DbEntity.Document!.ID != body.DbEntity.Document!.ID) return new Dictionary<McObjectId, UnitBinding>();
        using var mgr = NativeSketchMembers385.Manager(sketch, false); var rows = NativeSketchInventory.CompleteIds(mgr, cancel, sketch);
        // Unlike Resolve, a missing inventory here gives an empty map.
        if(rows is null) return new Dictionary<McObjectId, UnitBinding>();
        ModelInventoryBudget.Ids(rows, cancel);
        var pairs = new List<(McObjectId Variable, UnitBinding Binding)>();
        foreach(var id in rows) { cancel(); using var info = mgr.GetConstraintInfo(id); Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A listed dimension is unreadable.");
            // Non-dimensional relations and those without a variable are skipped.
            if(!info.IsDimensional || info.VarId.IsNull) continue;
            // Only the type codes listed here get a kind string; any other type maps to null and
            // is left out.
            var kind = info.Type switch { (ConstraintType)65536=>"distance", (ConstraintType)16384=>"distance_x", (ConstraintType)32768=>"distance_y", (ConstraintType)131072=>"radius", (ConstraintType)262144=>"diameter", _=>null };
            if(kind is not null) pairs.Add((info.VarId,new UnitBinding(host.ToString(),id.ToString(),kind)));
        }
        // Variables bound by more than one supported relation are dropped. For example, a variable
        // used by two distance relations forms a group of 2 and is omitted.
        return pairs.GroupBy(p=>p.Variable).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single().Binding);
    }
    internal sealed record Control(NativeSketchConstraintState385.Snapshot State,McObjectId Constraint,McObjectId Variable,string Kind,double Value,string Expression,NanoCAD.Contracts.SketchConstraintSpec Spec) { 
        /// <summary>
        /// ValidateRequested refuses zero, negative, NaN or infinite requested values with
        /// INVALID_GEOMETRY.
        /// </summary>
        internal McObjectId ID=>State.Sketch.Sketch.ID; internal void ValidateRequested(double value)=>Need(double.IsFinite(value)&&value>0d,"INVALID_GEOMETRY","A native linear/radial driver requires a positive finite millimeter value.");}
    /// <summary>
    /// UnitBinding holds the string forms of the sketch and relation ids together with the
    /// dimension kind.
    /// </summary>
    internal sealed record UnitBinding(string SketchId,string ConstraintId,string Kind);
}
