/*
 * Reads and checks the taper angle behind a native extrusion or sweep variable and reports it as a
 * role plus a value in degrees. Observe works only from the feature's own getters and returns null
 * whenever the variable is not an active, unambiguous taper. Resolve adds checks against the
 * document's hard-constraint variable manager: the variable's host, its type flags and its stored
 * value. ValueDegrees re-observes a retained binding and fails if its role has changed.
 * ValidateRequested bounds incoming values, and RemoveObservedValue removes the matching JSON
 * keys.
 */
namespace NanoCADBridge;

internal static class ModelTaperParameter412
{
    /// <summary>
    /// Degrees is always derived from the feature's radians getter, not from the variable store.
    /// </summary>
    internal sealed record Binding(string Role, double Degrees);

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, so
    /// later dereferences need no checks.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code,string message) {
        if(!ok) throw new NanoCAD.Contracts.DomainException(code,message);
    }
    /// <summary>
    /// Only open-ended extents are accepted here; every other extent type makes the extrusion
    /// branch return null.
    /// </summary>
    static bool Extent(Multicad.Mc3D.ExtrudeParamExtType value)=>value is Multicad.Mc3D.ExtrudeParamExtType.NotLimited
        or Multicad.Mc3D.ExtrudeParamExtType.ThroughAll or Multicad.Mc3D.ExtrudeParamExtType.ThroughAllBoth;
    static bool Direction(Multicad.Mc3D.FeatureExtentDirection value)=>value is Multicad.Mc3D.FeatureExtentDirection.PositiveDirection
        or Multicad.Mc3D.FeatureExtentDirection.NegativeDirection or Multicad.Mc3D.FeatureExtentDirection.BothDirections
        or Multicad.Mc3D.FeatureExtentDirection.TwoDirections;

    internal static bool Handles(string role)=>role is "extrusion_taper" or "extrusion_taper2" or "sweep_taper";

    /// <summary>
    /// Null means "not a taper binding in a supported mode", never an error. The sweep branch is
    /// tried only when the ID does not match an extrusion in the owner document; an extrusion that
    /// fails a later check returns null and does not fall through.
    /// </summary>
    internal static Binding? Observe(Multicad.McObjectId featureId,Multicad.McObjectId variable,
        Multicad.DatabaseServices.McDocument owner,Action? cancel=null)
    {
        cancel?.Invoke();
        if(featureId.IsNull||variable.IsNull||owner.ID.IsNull) return null;
        var extrusion=featureId.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>();
        if(extrusion!=null && extrusion.ID==featureId &&
            extrusion.DbEntity!.Document?.ID==owner.ID) {
            if(!Direction(extrusion.Direction) || !Extent(extrusion.Extent))
                return null;
            // Distance variables are excluded before the taper comparison.
            if(variable==extrusion.DistanceParamVarID || variable==extrusion.Distance2ParamVarID)
                return null;
            bool first=extrusion.TaperAngleParamVarID==variable;
            // The second taper counts only in TwoDirections mode with an accepted second extent.
            bool second=extrusion.Direction==Multicad.Mc3D.FeatureExtentDirection.TwoDirections &&
                Extent(extrusion.Extent2) && extrusion.TaperAngle2ParamVarID==variable;
            // If both are false, the variable is not a taper. If both are true, one variable
            // drives both tapers, and the role is ambiguous.
            if(first==second)
                return null;
            double radians=first?extrusion.Angle:extrusion.Angle2;
            if(!double.IsFinite(radians))
                return null;
            return new(first?"extrusion_taper":"extrusion_taper2",radians*180/Math.PI);
        }
        var sweep=featureId.GetObjectOfType<Multicad.Mc3D.ExtrudeAlongPathFeature>();
        // The sweep must own this exact taper variable and use one of the two known profile
        // orientations.
        if(sweep==null || sweep.ID!=featureId ||
            sweep.DbEntity!.Document?.ID!=owner.ID || sweep.TaperAngleParamVarID!=variable ||
            sweep.ProfileOrientation
                is not Multicad.Mc3D.SweepProfileOrientation.VerticalToPlaneProfile
                    and not Multicad.Mc3D.SweepProfileOrientation.NormalToPath)
            return null;
        var path=sweep.GetPath();
        if(path==null || path.Count==0)
            return null;
        // An empty path or any null path entry makes the sweep count as unsupported; cancellation
        // is checked for each entry.
        foreach(var p in path) {
            cancel?.Invoke();
            if(p==null || p.ID.IsNull)
                return null;
        }
        double value=sweep.Angle;
        if(!double.IsFinite(value))
            return null;
        return new("sweep_taper",value*180/Math.PI);
    }

    /// <summary>
    /// Returns the Observe binding, and only after the document's own variable store agrees with
    /// it. Failures here throw rather than returning null.
    /// </summary>
    internal static Binding? Resolve(Multicad.McObjectId featureId,Multicad.McObjectId variable,
        Multicad.DatabaseServices.McDocument owner,Action? cancel=null)
    {
        var observed=Observe(featureId,variable,owner,cancel);
        if(observed is null)
            return null;
        using var variables=owner.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.Hard);
        Need(variables!=null && variables.DocumentId==owner.ID &&
            variables.ConstraintsNetworkType==Multicad.DatabaseServices.Constraints.Constraint2dNetType.Hard,
            "VARIABLE_SCOPE_MISMATCH","The taper's exact owning MCS document/network is unavailable.");
        var info=variables.GetVariableInfo(variable);
        // Flag enums stringify as a comma-separated list, for example "Model3D, Reference". That
        // list must include Model3D and nothing beyond Model3D or Reference.
        var flags=info?.Type.ToString().Split(',',StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        Need(info!=null && flags!=null && flags.Contains("Model3D") &&
            flags.All(flag=>flag is "Model3D" or "Reference") && variables.GetVariableHostObjectId(variable)==featureId,
            "VARIABLE_SCOPE_MISMATCH","The exact taper variable has a different native host or unsupported metadata type.");
        cancel?.Invoke();
        // The stored value must be near the getter's radians converted to degrees, which catches a
        // variable store and feature that disagree.
        Need(variables.GetVariableValue(variable,out double value) && double.IsFinite(value) &&
            ModelParameterSnapshot.Near(value,observed.Degrees),
            "MODEL_STATE_UNAVAILABLE","The actual owning MCS taper scalar does not agree with its exact native radians getter converted to degrees.");
        return observed;
    }

    /// <summary>
    /// The document comes from the feature itself, and no cancel callback is passed.
    /// </summary>
    internal static double ValueDegrees(Multicad.McObjectId featureId,Multicad.McObjectId variable,string role)
    {
        var feature=featureId.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
        Need(feature!=null && feature.ID==featureId && feature.DbEntity!.Document!=null,
            "MODEL_STATE_UNAVAILABLE","The exact retained taper owner is unavailable.");
        var binding=Observe(featureId,variable,feature.DbEntity!.Document!);
        // A role mismatch means the variable now maps to another taper slot, for example after a
        // direction change.
        Need(binding!=null && binding.Role==role,"MODEL_STATE_UNAVAILABLE","The exact taper variable binding or active native mode changed; refresh its owner.");
        return binding!.Degrees;
    }

    /// <summary>
    /// 89.9 passes, while ±90, infinities and NaN fail.
    /// </summary>
    internal static void ValidateRequested(double degrees)
        => Need(double.IsFinite(degrees) && Math.Abs(degrees)<90,
            "INVALID_GEOMETRY","A taper must be finite degrees strictly between -90 and90; zero and either sign are allowed when the actual native owner accepts them.");

    internal static void RemoveObservedValue(System.Text.Json.Nodes.JsonObject parameters,string role)
    {
        Need(Handles(role),"OUT_OF_SCOPE","Unknown typed taper role.");
        // Both extrusion_taper and sweep_taper share the "taper_angle" key; only the second
        // extrusion taper uses "taper_angle2".
        string wireKey=role=="extrusion_taper2"?"taper_angle2":"taper_angle";
        parameters.Remove(wireKey);
        // The same key is also removed from a nested "terminal" object, when one is present.
        if(parameters["terminal"] is System.Text.Json.Nodes.JsonObject terminal)
            terminal.Remove(wireKey);
    }
}
