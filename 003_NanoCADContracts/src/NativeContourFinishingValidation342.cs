/*
 * Checks a JSON request to trim, split or extend one native curve and builds a
 * NativeContourFinishingSpec342 from it. Parse first checks the handle count and the operation
 * kind. It then rejects any field that is unknown or repeated for that kind and requires native
 * mode through NativeMode. Last, it reads the fields for that kind through Text, Number and Point.
 * Each of these helpers throws an INVALID_ARGUMENT DomainException whose message starts with the
 * JSON path of the bad value. Batch then requires such a spec to be the only edit in its list.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class NativeContourFinishingValidation342
{
    private static DomainException Bad(string path,string message)=>new("INVALID_ARGUMENT",$"{path}: {message}",false,new { path });
    private static string Text(JsonElement value,string path){ if(value.ValueKind!=JsonValueKind.String) throw Bad(path,"Expected string."); try{return value.GetString()!;}catch(InvalidOperationException){throw Bad(path,"Invalid Unicode scalar text.");} }
    /// <summary>
    /// An explicit mode of "native" returns true, and "legacy" returns false only for trim_curve or
    /// extend_curve. Any other text, such as "legacy" on split_curve, throws. With no mode given,
    /// the presence of a field only the native form uses decides it: pick_point_wcs or pick_snap
    /// for a trim, target_point_wcs for an extend, cut_parameters for a split.
    /// </summary>
    public static bool NativeMode(JsonElement input,string path){ var operation=Text(Required(input,"operation",path),path+".operation"); return input.TryGetProperty("mode",out var mode) ? Text(mode,path+".mode") switch{"native"=>true,"legacy" when operation is "trim_curve" or "extend_curve"=>false,_=>throw Bad(path+".mode","Use native or the supported legacy mode.")} : operation switch{"trim_curve"=>input.TryGetProperty("pick_point_wcs",out _)||input.TryGetProperty("pick_snap",out _),"extend_curve"=>input.TryGetProperty("target_point_wcs",out _),"split_curve"=>input.TryGetProperty("cut_parameters",out _),_=>false}; }
    private static JsonElement Required(JsonElement input,string name,string path) => input.TryGetProperty(name,out var value)?value:throw Bad(path+"."+name,"Required field is missing.");
    /// <summary>
    /// Rejects non-numbers, values that do not fit a double, NaN and infinities. Because -0 == 0 is
    /// true, a negative zero comes back as positive 0.
    /// </summary>
    private static double Number(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var n)||!double.IsFinite(n))throw Bad(path,"Expected finite native value.");return n==0?0:n;}
    /// <summary>
    /// The value needs exactly three finite numbers, each within ±1000000. An error on one element
    /// carries a path such as "x.pick_point_wcs[2]".
    /// </summary>
    private static Point3 Point(JsonElement value,string path){ if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3) throw Bad(path,"Expected WCS XYZ triple."); var arr=value.EnumerateArray().Select((v,i)=>Number(v,$"{path}[{i}]")).ToArray(); if(arr.Any(v=>Math.Abs(v)>1_000_000)) throw Bad(path,"WCS coordinates must be within +/-1000000 drawing millimeters."); return new(arr[0],arr[1],arr[2]); }
    public static NativeContourFinishingSpec342 Parse(JsonElement input,string path,string[] handles,string kind)
    {
        if(handles.Length!=1) throw Bad(path+".handles","Select exactly one existing native source curve.");
        if(kind is not ("trim_curve"or"split_curve"or"extend_curve")) throw Bad(path+".operation","Expected native trim_curve, split_curve or extend_curve.");
        // The five shared fields are allowed for every kind, and the loop below adds the fields
        // that belong only to the requested kind.
        var allowed=new HashSet<string>(new[]{"operation","handles","mode","expected_curve_token","workplane"},StringComparer.Ordinal);
        foreach(var extra in kind=="trim_curve"?new[]{"boundary_handles","pick_point_wcs","pick_snap","expected_kept_pieces"}:kind=="split_curve"?new[]{"cut_parameters","erase_sources"}:new[]{"end","target_point_wcs"}) allowed.Add(extra);
        if(input.ValueKind!=JsonValueKind.Object) throw Bad(path,"Expected object.");
        var seen=new HashSet<string>(StringComparer.Ordinal);
        // JsonElement enumeration keeps repeated property names, so the seen set is what rejects a
        // duplicate key.
        foreach(var prop in input.EnumerateObject()) if(!seen.Add(prop.Name)||!allowed.Contains(prop.Name)) throw Bad(path+"."+prop.Name,"Unknown or duplicate field.");
        // The operation text must match the kind passed in, and a legacy or inferred-legacy
        // request is refused here.
        if(Text(Required(input,"operation",path),path+".operation")!=kind||!NativeMode(input,path)) throw Bad(path+".mode","Use native mode with the native geometry inputs.");
        var token=Text(Required(input,"expected_curve_token",path),path+".expected_curve_token");
        // The token must be exactly 64 hex digits of either case. It is upper-cased when the spec
        // is built, so lower-case input is matched the same way.
        if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c))) throw Bad(path+".expected_curve_token","Expected the current 64-hex geometry.native_curve.curve_token.");
        // Trim always erases its source, extend keeps the default false, and split overwrites this
        // from erase_sources.
        string[] boundaries=Array.Empty<string>(); double[] cuts=Array.Empty<double>(); Point3? pick=null,target=null; string? end=null; var erase=kind=="trim_curve"; NativeCurveSnap? snap=null; int? keptCount=null;
        if(kind=="trim_curve")
        {
            var b=Required(input,"boundary_handles",path); if(b.ValueKind!=JsonValueKind.Array||b.GetArrayLength()==0) throw Bad(path+".boundary_handles","Select nonempty distinct existing finite boundaries.");
            // Each boundary handle is normalized first and rejected if it equals the source handle
            // or repeats an earlier one.
            var b0=new HashSet<string>(StringComparer.Ordinal); foreach(var h in b.EnumerateArray()){var n=Validation.NormalizeHandle(Text(h,path+".boundary_handles")); if(handles.Contains(n)||!b0.Add(n))throw Bad(path+".boundary_handles","Source and normalized boundary handles must be distinct.");} boundaries=b0.ToArray();
            // Exactly one of pick_point_wcs and pick_snap must be present; both or neither throws.
            var hasPick=input.TryGetProperty("pick_point_wcs",out var p); var hasSnap=input.TryGetProperty("pick_snap",out var s); if(hasPick==hasSnap)throw Bad(path,"Choose one pick_point_wcs or pick_snap."); if(hasPick)pick=Point(p,path+".pick_point_wcs"); if(hasSnap)snap=NativeCurveSnap.Parse(s!,path+".pick_snap");
            // This field is optional, but when present it must be an integer that fits Int32 and
            // is at least 1.
            if(input.TryGetProperty("expected_kept_pieces",out var expected)){ if(expected.ValueKind!=JsonValueKind.Number||!expected.TryGetInt32(out var n)||n<1)throw Bad(path+".expected_kept_pieces","Expected a positive count of retained native pieces.");keptCount=n;}
        }
        else if(kind=="split_curve")
        {
            var c=Required(input,"cut_parameters",path); if(c.ValueKind!=JsonValueKind.Array||c.GetArrayLength()==0) throw Bad(path+".cut_parameters","Provide nonempty strictly increasing native parameters from the current source interval.");
            // The cuts must rise strictly, so [0.2, 0.7] passes while [0.5, 0.5] or [0.7, 0.2]
            // throws. erase_sources must be a literal JSON true or false.
            cuts=c.EnumerateArray().Select((v,i)=>Number(v,$"{path}.cut_parameters[{i}]")).ToArray(); for(int i=1;i<cuts.Length;i++) if(cuts[i]<=cuts[i-1])throw Bad(path+".cut_parameters","Native parameters must increase strictly without duplicate cuts."); var choice=Required(input,"erase_sources",path); if(choice.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Bad(path+".erase_sources","Expected explicit Boolean source replacement choice."); erase=choice.GetBoolean();
        }
        else
        {
            // The extend end must be "start" or "end", and the target must be a valid WCS point.
            end=Text(Required(input,"end",path),path+".end"); if(end is not("start"or"end"))throw Bad(path+".end","Use stored start or end."); target=Point(Required(input,"target_point_wcs",path),path+".target_point_wcs");
        }
        var workplane=input.TryGetProperty("workplane",out var wp)?DrawingWorkplane.Parse(wp):null;
        return new(kind,handles,token.ToUpperInvariant(),boundaries,cuts,erase,pick,end,target,workplane){PickSnap=snap,ExpectedKeptPieces=keptCount};
    }
    /// <summary>
    /// A batch holding a finishing spec alongside any other edit is rejected with
    /// INVALID_OPERATION_ORDER.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> operations){if(operations.Any(e=>e is NativeContourFinishingSpec342) && operations.Count!=1) throw new DomainException("INVALID_OPERATION_ORDER","Native finishing must be the sole operation; refresh returned current curve refs/token before subsequent editing.",false);}
}
public sealed record NativeCurvePlane342(double[] point,double[] normal);
/// <summary>
/// The record holds either a plane or a reason one could not be observed, but nothing here enforces
/// that only one is set.
/// </summary>
public sealed record NativeCurvePlaneObservation342(NativeCurvePlane342? plane,string? unavailable_reason);
