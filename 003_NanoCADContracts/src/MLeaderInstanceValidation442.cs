/*
 * Validates JSON requests for block-content MLeaders and turns them into contract records.
 * ParseCreate builds an MLeaderBlockSpec442 for a new leader, Parse builds a SetMLeaderInstance442
 * that edits one existing leader bound by a token, and Batch requires that edit to be the only
 * operation in its batch. Both parsers use the same private helpers, which reject bad input by
 * throwing an INVALID_ARGUMENT DomainException that carries a dotted path such as "x.vertices".
 * Each parser finishes with a SerializedCapacity357 size check. The only shared state is the two
 * public allowlist arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

/// <summary>Canonical native-value envelope for one native MLeader.</summary>
public static class MLeaderInstanceValidation442
{
    /// <summary>
    /// Editable property names for Parse. Unlike the others, arrow_size, landing_gap and
    /// dogleg_length get no case of their own in Parse, so its default branch requires them to be
    /// nonnegative numbers.
    /// </summary>
    public static readonly string[] Properties = ["content_position_wcs","text_height","text_style_handle","arrow_size","arrow_symbol_handle","landing_gap","dogleg_length","enable_landing","enable_dogleg","enable_frame_text","text_alignment","text_angle_type","text_attachment_left","text_attachment_right","block_scale","block_rotation","block_connection_type"];
    public static readonly string[] BlockConnections = ["ConnectExtents","ConnectBase"];

    private static DomainException Bad(string path,string message)=>new("INVALID_ARGUMENT",path + ": " + message,false,new { path });
    private static JsonElement R(JsonElement value,string name,string path)=>value.TryGetProperty(name,out var v)?v:throw Bad(path + "." + name,"Required field.");
    /// <summary>
    /// Fields are checked only against the allowlist here, and none is required at this stage. R
    /// enforces required fields afterwards. A name that repeats is rejected as well, which stops
    /// TryGetProperty from silently choosing one of the copies.
    /// </summary>
    private static void Shape(JsonElement value,string path,params string[] allowed){if(value.ValueKind!=JsonValueKind.Object)throw Bad(path,"Expected object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!seen.Add(p.Name)||!allowed.Contains(p.Name,StringComparer.Ordinal))throw Bad(path + "."+p.Name,"Unknown or duplicate field.");}
    private static string Text(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.String)throw Bad(path,"Expected string.");return value.GetString()!;}
    private static string Handle(JsonElement value,string path)=>Validation.NormalizeHandle(Text(value,path));
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the sign test runs only when positive is set. With
    /// positive, 0 is rejected and 0.5 passes. Without it, any finite value from -1e9 to 1e9
    /// passes.
    /// </summary>
    private static double Number(JsonElement value,string path,bool positive=false){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var n)||!double.IsFinite(n)||Math.Abs(n)>1e9||positive&&n<=0)throw Bad(path,"Expected finite native value within +/-1e9 and declared sign.");return n;}
    /// <summary>
    /// The triple form is only for WCS input and must carry a Z of exactly 0. For example, [1,2,0]
    /// becomes (1,2) and [1,2,0.5] is rejected. Every error reports the path of the whole point,
    /// not the index of the bad element.
    /// </summary>
    private static Point2 Point(JsonElement value,string path,bool triple=false){if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=(triple?3:2))throw Bad(path,triple?"Use WCS XY/Z0 point [x,y,0].":"Use XY point [x,y].");var p=new Point2(Number(value[0],path),Number(value[1],path));if(triple&&Number(value[2],path)!=0.0)throw Bad(path,"Use WCS XY/Z0.");return p;}
    private static string Choice(JsonElement value,string path,string[] choices){var v=Text(value,path);if(!choices.Contains(v,StringComparer.Ordinal))throw Bad(path,"Use a published native enum value.");return v;}
    /// <summary>
    /// expected_value is accepted, and through def also required, only when editing. Creation
    /// leaves it null. Handles are normalized before the duplicate check, so two spellings that
    /// normalize alike collide. The index in the path is result.Count, which matches the item index
    /// because each accepted item is appended.
    /// </summary>
    public static MLeaderBlockAttribute442[] Attributes(JsonElement value,string path,bool editing){if(value.ValueKind!=JsonValueKind.Array)throw Bad(path,"Expected native attribute-definition handles and literal values.");var result=new List<MLeaderBlockAttribute442>();var handles=new HashSet<string>(StringComparer.Ordinal);foreach(var item in value.EnumerateArray()){var at=path+"["+result.Count+"]";Shape(item,at,editing?["attribute_definition_handle","expected_value","value"]:["attribute_definition_handle","value"]);var handle=Handle(R(item,"attribute_definition_handle",at),at);if(!handles.Add(handle))throw Bad(at,"Duplicate attribute definition.");static string def(string name,JsonElement item,string at){var text=Text(R(item,name,at),at+"."+name);if(!MLeaderTextLiteral.Supported(text,0,4096))throw Bad(at+"."+name,"Use single-line literal attribute text without Fields or formatting.");return text;}var expected=editing?def("expected_value",item,at):null;result.Add(new(handle,def("value",item,at),expected));}return [.. result];}

    public static MLeaderBlockSpec442 ParseCreate(JsonElement value,string path,string layer)
    {
        // type and layer are allowed as fields but never read. The layer comes from the caller
        // instead.
        Shape(value,path,"type","content_type","layer","vertices","block_position","block_handle","block_scale","block_rotation","block_connection_type","mleader_style","attributes");
        if(Text(R(value,"content_type",path),path)!="block")throw Bad(path,"Use content_type=block.");
        var arrays=R(value,"vertices",path);if(arrays.ValueKind!=JsonValueKind.Array||arrays.GetArrayLength()<2)throw Bad(path+".vertices","At least two arrow-first line vertices are required.");
        // Only neighbouring vertices are compared with ==, so a non-adjacent repeat such as a
        // closed path is still accepted.
        var vertices=arrays.EnumerateArray().Select(p=>Point(p,path+".vertices")).ToArray();for(int i=1;i<vertices.Length;i++)if(vertices[i]==vertices[i-1])throw Bad(path,"Adjacent vertices cannot coincide.");
        var style=Text(R(value,"mleader_style",path),path);if(string.IsNullOrWhiteSpace(style)||style.Length>255||style.Any(char.IsControl)||style.Contains('|'))throw Bad(path,"Use an existing local MLeaderStyle name.");
        // Omitted optional fields fall back to scale 1, rotation 0 and ConnectExtents.
        // block_position takes the plain [x,y] form.
        var spec=new MLeaderBlockSpec442(vertices,Point(R(value,"block_position",path),path+".block_position"),Handle(R(value,"block_handle",path),path+".block_handle"),value.TryGetProperty("block_scale",out var s)?Number(s,path+".block_scale",true):1,value.TryGetProperty("block_rotation",out var r)?Number(r,path+".block_rotation"):0,value.TryGetProperty("block_connection_type",out var c)?Choice(c,path,BlockConnections):"ConnectExtents",style,Attributes(R(value,"attributes",path),path+".attributes",false),layer);
        SerializedCapacity357.Check(spec,8388608L,null);return spec;
    }

    public static SetMLeaderInstance442 Parse(JsonElement value,string path,string[] handles)
    {
        // The target comes from the caller's handles argument, which must hold exactly one entry.
        // A handles field in the body is tolerated but ignored.
        Shape(value,path,"operation","handles","instance_token","properties","block_attributes");if(handles.Length!=1)throw Bad(path,"Select one actual native MLeader.");
        if(Text(R(value,"operation",path),path)!="set_mleader_instance")throw Bad(path+".operation","Expected set_mleader_instance.");
        // The token must be 64 hex digits in either case. It is uppercased when the edit is built.
        var token=Text(R(value,"instance_token",path),path);if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw Bad(path,"Read geometry.instance_editing.instance_token.");
        // An absent properties object becomes an empty one, so the property loop does nothing and
        // the request can still carry only attribute edits.
        var set=value.TryGetProperty("properties",out var p)?p:Wire.Element(new JsonObject());Shape(set,path+".properties",Properties);
        // This loop only validates. Apart from the two handles, values go into the edit in their
        // raw JSON form. text_height and block_scale must be above zero, while the default lengths
        // may be zero.
        foreach(var property in set.EnumerateObject()){var at=path+".properties."+property.Name;var name=property.Name;switch(name){case "content_position_wcs":Point(property.Value,at,true);break;case "text_style_handle":case "arrow_symbol_handle":Handle(property.Value,at);break;case "enable_frame_text":case "enable_landing":case "enable_dogleg":if(property.Value.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Bad(at,"Use boolean.");break;case "text_alignment":Choice(property.Value,at,MLeaderStyleValidation337.TextAlignments);break;case "text_angle_type":Choice(property.Value,at,MLeaderStyleValidation337.TextAngles);break;case "text_attachment_left":case "text_attachment_right":Choice(property.Value,at,MLeaderStyleValidation337.HorizontalAttachments);break;case "block_connection_type":Choice(property.Value,at,BlockConnections);break;case "text_height":case "block_scale":Number(property.Value,at,true);break;case "block_rotation":Number(property.Value,at);break;default:if(Number(property.Value,at)<0)throw Bad(at,"Use a nonnegative native length.");break;}}
        var attributes=value.TryGetProperty("block_attributes",out var raw)?Attributes(raw,path+".block_attributes",true):[];
        // A request that changes nothing is rejected, for example an empty properties object with
        // no block_attributes.
        if(!set.EnumerateObject().Any()&&attributes.Length==0)throw Bad(path,"Request a property or explicit attribute value change.");
        // The raw text is re-parsed into a mutable object so that the two handle values can be
        // replaced with their normalized form.
        var normal=(JsonObject)JsonNode.Parse(set.GetRawText())!;foreach(var name in new[]{"text_style_handle","arrow_symbol_handle"})if(set.TryGetProperty(name,out var handle))normal[name]=Handle(handle,path+".properties."+name);
        var edit=new SetMLeaderInstance442(handles,token.ToUpperInvariant(),Wire.Element(normal),attributes);
        SerializedCapacity357.Check(edit,8388608L,null);return edit;
    }

    /// <summary>This token-bound operation must be the only operation in its batch.</summary>
    public static void Batch(IReadOnlyCollection<EditSpec> operations)
    {if(operations.Any(static op=>op is SetMLeaderInstance442)&&operations.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","Combine this MLeader's properties and attribute edits into one sole token-bound operation, then read its new token.",false,null);}
}
