/*
 * Validates the JSON body of the four native sketch lifecycle operations (sketch creation, profile
 * creation, profile sweep and profile revolution) and turns it into typed edit records. Parse
 * first requires exactly one target part handle, reads the operation, and rejects any property
 * outside that operation's allowed set plus the shared fields. It then dispatches by operation to
 * field readers that normalize IDs, tokens and handles. Batch separately requires any request
 * holding a lifecycle edit to contain no other edit.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class ModelSketchLifecycleValidation362
{
    /// <summary>
    /// Every validation failure uses this one error code with the offending JSON path as detail,
    /// and the false argument is passed for all of them.
    /// </summary>
    static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",message,false,new{path});
    /// <summary>
    /// Requires the property to exist as a JSON string that is not blank, has at most maximum
    /// characters and has no control characters; a number or a missing property fails with the
    /// first message.
    /// </summary>
    static string Text(JsonElement item,string name,string path,int maximum=64){if(!item.TryGetProperty(name,out JsonElement value)||value.ValueKind!=JsonValueKind.String)throw Invalid(path+"."+name,"Expected a string.");var result=value.GetString();if(string.IsNullOrWhiteSpace(result)||result.Length>maximum||result.Any(char.IsControl))throw Invalid(path+"."+name,"Expected a bounded nonempty string without control characters.");return result;}
    /// <summary>
    /// Accepts only the braced "B" GUID form (38 characters, hence the limit) and rejects the
    /// all-zero GUID. The result is re-formatted in upper case, so lower-case and upper-case input
    /// compare equal downstream.
    /// </summary>
    static string Id(JsonElement item,string name,string path){if(!Guid.TryParseExact(Text(item,name,path,38),"B",out Guid id)||id==Guid.Empty)throw Invalid(path+"."+name,"Read the current nonempty native braced GUID.");return id.ToString("B").ToUpperInvariant();}
    /// <summary>
    /// The 64-character limit in Text plus the exact-length check means only exactly 64 hex digits
    /// pass; they are returned upper-cased.
    /// </summary>
    static string Token(JsonElement item,string name,string path){var token=Text(item,name,path,64);if(token.Length!=64||!token.All(Uri.IsHexDigit))throw Invalid(path+"."+name,"Read the current exact native construction token.");return token.ToUpperInvariant();}
    /// <summary>
    /// IDs are normalized before being added, so two spellings of one GUID differing only in case
    /// count as a duplicate and are rejected rather than merged.
    /// </summary>
    public static string[] Ids(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()==0)throw Invalid(path,"Select exact native sketch IDs.");var result=new HashSet<string>(StringComparer.Ordinal);foreach(var item in value.EnumerateArray()){if(item.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(item.GetString(),"B",out Guid id)||id==Guid.Empty||!result.Add(id.ToString("B").ToUpperInvariant()))throw Invalid(path,"IDs must be distinct nonempty native braced GUIDs.");}return [.. result];}
    /// <summary>
    /// Unlike Ids, this keeps input order. Each handle is normalized first, so the body and
    /// duplicate checks compare normalized forms.
    /// </summary>
    static string[] Handles(JsonElement item,string name,string path,string body){if(!item.TryGetProperty(name,out JsonElement array)||array.ValueKind!=JsonValueKind.Array||array.GetArrayLength()==0)throw Invalid(path+"."+name,"Select committed native source curves.");var result=new List<string>();foreach(var value in array.EnumerateArray()){if(value.ValueKind!=JsonValueKind.String)throw Invalid(path+"."+name,"Expected a drawing handle.");var handle=Validation.NormalizeHandle(value.GetString());if(handle==body||result.Contains(handle))throw Invalid(path+"."+name,"Select distinct source handles separate from the body.");result.Add(handle);}return [.. result];}
    /// <summary>
    /// The single entry in handles is the body part; source, path and axis handles are all checked
    /// against it.
    /// </summary>
    public static EditSpec Parse(JsonElement item,string path,string[] handles)
    {
        if(item.ValueKind!=JsonValueKind.Object||handles.Length!=1)throw Invalid(path,"Select one existing native Model Space part.");
        var operation=Text(item,"operation",path);
        string[] allowed=operation switch
        {
            "create_model_sketch"=>["source_handles","reference_ids","plane","support","native_geometry","initial_constraints","preserve_motion","require_verified_constraints"],
            "create_model_profile_on_sketch"=>["sketch_id","expected_sketch_token","region_point"],
            "add_model_sweep_from_profile"=>["profile_id","expected_sketch_id","expected_profile_token","path_handles","orientation","taper_angle","part_operation"],
            "add_model_revolution_from_profile"=>["profile_id","expected_sketch_id","expected_profile_token","axis_handle","angle_degrees","part_operation"],
            _=>throw Invalid(path+".operation","Unknown native sketch lifecycle operation.")
        };
        // Because a JsonElement can hold repeated property names and TryGetProperty would silently
        // pick one, names are tracked in seen so any repeat is rejected along with fields the
        // operation does not allow.
        var fields=allowed.Concat(["operation","handles","expected_last_item_id","name"]).ToHashSet(StringComparer.Ordinal);var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var property in item.EnumerateObject())if(!fields.Contains(property.Name)||!seen.Add(property.Name))throw Invalid(path+"."+property.Name,"Unknown or duplicate field.");
        // expected_last_item_id is mandatory for every operation, since Id throws when it is
        // absent.
        var last=Id(item,"expected_last_item_id",path);
        // The default branch covers only the sweep, because unknown operations already threw when
        // allowed was chosen.
        var name=item.TryGetProperty("name",out JsonElement nameProperty)?Text(item,"name",path):operation switch{"create_model_sketch"=>"Retained sketch","create_model_profile_on_sketch"=>"Selected profile","add_model_revolution_from_profile"=>"Retained profile revolution",_=>"Retained profile sweep"};
        if(operation=="create_model_sketch")
        {
            // Comparing the two presence results rejects both "neither" and "both". An absent
            // property leaves its out variable at default, whose ValueKind is Undefined, which the
            // next two lines test.
            if(item.TryGetProperty("plane",out JsonElement native)==item.TryGetProperty("support",out JsonElement actualSupport))throw Invalid(path,"Choose exactly one explicit plane or actual native support.");
            var plane=native.ValueKind==JsonValueKind.Undefined?null:DrawingWorkplane.Parse(native);
            var support=actualSupport.ValueKind==JsonValueKind.Undefined?null:ModelSketchSupportValidation396.Parse(actualSupport,path+".support",false);
            var references=item.TryGetProperty("reference_ids",out JsonElement ids)?Ids(ids,path+".reference_ids"):null;
            var retained=item.TryGetProperty("source_handles",out _)?Handles(item,"source_handles",path,handles[0]):[];
            if(item.TryGetProperty("native_geometry",out JsonElement newGeometry))
            {
                // Without initial_constraints, an element built from an empty object array is
                // passed instead.
                var initial=item.TryGetProperty("initial_constraints",out JsonElement initialValue)?initialValue:Wire.Element(new object[]{});
                return new ModelSketchCreate362(handles,last,retained,plane,name,NativeSketchValidation385.Parse(newGeometry,initial,plane,path+".native_geometry",references,item.TryGetProperty("preserve_motion",out JsonElement preserve)?preserve:null,SketchMotionInput.RequireProof(item)),support,references);
            }
            // Without native_geometry, the constraint and motion fields have nothing to apply to,
            // so their presence is an error.
            if(item.TryGetProperty("initial_constraints",out _)||item.TryGetProperty("preserve_motion",out _)||item.TryGetProperty("require_verified_constraints",out _))throw Invalid(path,"initial_constraints applies to new native_geometry.");
            // An empty source_handles array is rejected inside Handles, so retained is empty only
            // when the property is absent.
            if(retained.Length==0&&references==null)throw Invalid(path,"Supply retained drawing sources, current native part reference IDs or owned native_geometry.");
            return new ModelSketchCreate362(handles,last,retained,plane,name,null,support,references);
        }
        // Example: [10, -5, 0] becomes Point3(10, -5, 0). A fourth coordinate, a string, or 2e6 is
        // rejected before sketch_id and the token are read.
        if(operation=="create_model_profile_on_sketch"){if(!item.TryGetProperty("region_point",out JsonElement pointSource)||pointSource.ValueKind!=JsonValueKind.Array||pointSource.GetArrayLength()!=3)throw Invalid(path+".region_point","Choose one bounded region interior in WCS.");double[] value=[.. pointSource.EnumerateArray().Select(value=>{if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double result)||!double.IsFinite(result)||Math.Abs(result)>1e6)throw Invalid(path+".region_point","Use finite WCS coordinates within ±1e6 millimeters.");return result;})];return new ModelSketchProfileCreate362(handles,last,Id(item,"sketch_id",path),Token(item,"expected_sketch_token",path),new Point3(value[0],value[1],value[2]),name);}
        // Read before the branch because both the revolution and the sweep require it.
        var partOperation=Text(item,"part_operation",path,64);if(partOperation is not("join" or "cut"))throw Invalid(path+".part_operation","Use join or cut.");
        if(operation=="add_model_revolution_from_profile")
        {
            // The axis handle is limited to 16 characters before normalization. The angle range is
            // (0, 360], so 360 passes and 0 or -90 fail.
            var axis=Validation.NormalizeHandle(Text(item,"axis_handle",path,16));if(axis==handles[0])throw Invalid(path+".axis_handle","Choose a committed coplanar native Line separate from the body.");if(!item.TryGetProperty("angle_degrees",out JsonElement angle)||angle.ValueKind!=JsonValueKind.Number||!angle.TryGetDouble(out double angleValue)||!double.IsFinite(angleValue)||angleValue<=0||angleValue>360)throw Invalid(path+".angle_degrees","Use a finite positive revolution angle up to 360 degrees, about the axis Line's stored direction.");
            return new ModelProfileRevolution411(handles,last,Id(item,"profile_id",path),Id(item,"expected_sketch_id",path),Token(item,"expected_profile_token",path),partOperation,axis,angleValue,name);
        }
        var orientation=Text(item,"orientation",path,64);if(orientation is not("normal_to_path" or "parallel_to_profile"))throw Invalid(path+".orientation","Use normal_to_path or parallel_to_profile.");
        // The taper is in radians, and its absolute value must stay strictly below this constant;
        // an equal value fails.
        if(!item.TryGetProperty("taper_angle",out JsonElement angleValue2)||angleValue2.ValueKind!=JsonValueKind.Number||!angleValue2.TryGetDouble(out double taper)||!double.IsFinite(taper)||Math.Abs(taper)>=1.5707953267948966)throw Invalid(path+".taper_angle","Use radians strictly within the supported sweep taper range.");
        return new ModelProfileSweep362(handles,last,Id(item,"profile_id",path),Id(item,"expected_sketch_id",path),Token(item,"expected_profile_token",path),Handles(item,"path_handles",path,handles[0]),orientation,taper,partOperation,name);
    }
    /// <summary>
    /// A list holding any lifecycle edit, including the loft record, must have exactly one element.
    /// Lists without such edits are not checked here.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> edits){if(edits.Any(edit=>edit is ModelSketchCreate362 or ModelSketchProfileCreate362 or ModelProfileSweep362 or ModelProfileRevolution411 or ModelProfileLoft446)&&edits.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","A native sketch lifecycle operation must be the sole operation in its request.",false,null);}
}
