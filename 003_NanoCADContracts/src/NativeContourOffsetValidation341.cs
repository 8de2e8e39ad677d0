/*
 * Parses a native offset_curve request into a NativeOffsetCurveSpec341 and keeps such an offset
 * alone in its batch. NativeMode decides whether a request takes this native path at all. Parse
 * accepts either a signed_distance or an explicit side with a positive distance, and stores both
 * forms as a side plus a magnitude. SignedDistance on the record turns those two back into one
 * signed value.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The Workplane property hides the base EditSpec's member and is left out of serialized JSON when
/// null.
/// </summary>
public sealed record NativeOffsetCurveSpec341(string[] Targets, double Distance, string Side, SketchPlaneSpec? Workplane = null) : EditSpec("offset_curve", Targets)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public new SketchPlaneSpec? Workplane { get; init; } = Workplane;

    /// <summary>
    /// Any side other than native_positive negates, so native_negative with Distance 2.5 gives
    /// -2.5.
    /// </summary>
    public double SignedDistance => Side == "native_positive" ? Distance : -Distance;
}

/// <summary>
/// Validates the separate native-unit offset request.
/// </summary>
public static class NativeContourOffsetValidation341
{
    public static bool HandlesSide(string side) => side is "native_positive" or "native_negative";
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", $"{path}: {message}", false, new { path });
    private static string Text(JsonElement value,string path){ if(value.ValueKind!=JsonValueKind.String) throw Invalid(path,"Expected string."); try{return value.GetString()!;}catch(InvalidOperationException){throw Invalid(path,"Invalid Unicode scalar text.");} }
    /// <summary>
    /// An explicit mode of "native" or "legacy" decides directly. Without mode, the request is
    /// native if signed_distance exists or side holds one of the two native values. A side such as
    /// "left" makes it legacy, and a non-string side throws.
    /// </summary>
    public static bool NativeMode(JsonElement input,string path)=> input.TryGetProperty("mode",out var mode) ? Text(mode,path+".mode") switch { "native"=>true, "legacy"=>false, _=>throw Invalid(path+".mode","Use native or legacy.") } : input.TryGetProperty("signed_distance",out _) || input.TryGetProperty("side",out var side)&&HandlesSide(Text(side,path+".side"));

    public static NativeOffsetCurveSpec341 Parse(JsonElement input,string path,string[] handles)
    {
        if(handles.Length!=1) throw Invalid(path+".handles","Select one existing planar native curve.");
        if(input.ValueKind!=JsonValueKind.Object) throw Invalid(path,"Expected object.");
        var allowed=new HashSet<string>(StringComparer.Ordinal);
        // Despite its name, this set records the names already seen. A name repeated or outside
        // the seven accepted fields throws.
        foreach(var p in input.EnumerateObject()) if(!allowed.Add(p.Name)||p.Name is not ("operation"or"workplane"or"handles"or"distance"or"side"or"mode"or"signed_distance")) throw Invalid(path+"."+p.Name,"Unknown or duplicate field.");
        if(!input.TryGetProperty("operation",out var op)||Text(op,path+".operation")!="offset_curve"||!NativeMode(input,path)) throw Invalid(path+".operation","Expected native offset_curve.");
        string side; double distance;
        // signed_distance cannot be combined with side or distance. It must be finite, nonzero and
        // within ±1000000, and -3 becomes native_negative with distance 3.
        if(input.TryGetProperty("signed_distance",out var sd)){ if(allowed.Contains("side")||allowed.Contains("distance")) throw Invalid(path+".signed_distance","Choose signed_distance or the native side and distance pair."); if(sd.ValueKind!=JsonValueKind.Number||!sd.TryGetDouble(out var signed)||!double.IsFinite(signed)||signed==0||Math.Abs(signed)>1_000_000) throw Invalid(path+".signed_distance","Expected a nonzero signed native distance within +/-1000000 drawing millimeters."); side=signed>0?"native_positive":"native_negative"; distance=Math.Abs(signed); }
        else { if(!input.TryGetProperty("side",out var s)) throw Invalid(path+".side","Expected native_positive or native_negative."); side=Text(s,path+".side"); if(!HandlesSide(side)) throw Invalid(path+".side","Expected explicit native_positive or native_negative; no left/inward sign mapping is inferred."); if(!input.TryGetProperty("distance",out var d)||d.ValueKind!=JsonValueKind.Number||!d.TryGetDouble(out distance)||!double.IsFinite(distance)||distance<=0||distance>1_000_000) throw Invalid(path+".distance","Expected finite strictly positive native distance up to1000000 drawing millimeters."); }
        return new(handles,distance,side,input.TryGetProperty("workplane",out var wp)?DrawingWorkplane.Parse(wp):null);
    }

    /// <summary>
    /// An offset spec alongside any other edit in the batch is rejected with
    /// INVALID_OPERATION_ORDER.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> operations){
        if(operations.Any(edit => edit is NativeOffsetCurveSpec341) && operations.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "Native offset must be the sole operation: its read-only source and complete generated roots are verified together.", false);
    }
}
