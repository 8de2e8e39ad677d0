/*
 * Validates one JSON request that replaces a hatch's fill with a solid, gradient or pattern fill,
 * and turns it into a SetHatchFill377 record. It also checks that such requests form a batch of
 * their own. Parse first fixes the request's exact field set and then branches on fill.kind. Every
 * field reader below throws an INVALID_ARGUMENT DomainException that carries the JSON path of the
 * rejected value.
 */
namespace NanoCAD.Contracts;
public static class HatchFillValidation377
{
 /// <summary>
 /// These are the allowed gradient_type and pattern_type values, matched case-sensitively by
 /// Contains. Bad wraps a message and the JSON path of the rejected value in an INVALID_ARGUMENT
 /// DomainException.
 /// </summary>
 public static readonly string[] GradientTypes = ["predefined","user_defined"]; public static readonly string[] PatternTypes = ["predefined","user_defined","custom_defined"]; static DomainException Bad(string path,string message)=>new("INVALID_ARGUMENT",message,false,new { path });
 /// <summary>
 /// Requires an object whose fields are exactly the given names. A repeated field, which
 /// JsonElement enumeration keeps, or an unlisted field fails at its own path, and then each listed
 /// name must be present. Passing only "kind" therefore means a solid fill takes no other fields.
 /// </summary>
 static void Shape(System.Text.Json.JsonElement item,string path,params string[] names){if(item.ValueKind!=System.Text.Json.JsonValueKind.Object)throw Bad(path,"Expected an object.");var seen=new HashSet<string>(StringComparer.Ordinal); foreach(var p in item.EnumerateObject())if(!seen.Add(p.Name)||!names.Contains(p.Name))throw Bad(path+"."+p.Name,"Unknown or duplicate field."); foreach(var n in names)if(!item.TryGetProperty(n,out _))throw Bad(path+"."+n,"Required field.");}
 /// <summary>
 /// Reads a required string field as a bare name. It must not be blank, must not carry leading or
 /// trailing whitespace or control characters, and must contain none of \ / : |, so " ANSI31" and
 /// "acad:ANSI31" are both rejected.
 /// </summary>
 static string Text(System.Text.Json.JsonElement item,string name,string path){var v=item.GetProperty(name); if(v.ValueKind!=System.Text.Json.JsonValueKind.String)throw Bad(path+"."+name,"Expected a native name."); var text=v.GetString(); if(string.IsNullOrWhiteSpace(text)||text.Trim()!=text||text.Any(char.IsControl)||text.IndexOfAny(['\\','/',':','|'])>=0)throw Bad(path+"."+name,"Use a nonempty native name, without a path, qualifier or control characters."); return text;}
 /// <summary>
 /// Accepts only a JSON number that fits a finite double, and the n==0 test maps -0 to +0.
 /// </summary>
 static double Number(System.Text.Json.JsonElement value,string path){if(value.ValueKind!=System.Text.Json.JsonValueKind.Number||!value.TryGetDouble(out var n)||!double.IsFinite(n))throw Bad(path,"Expected a finite native number.");return n==0?0:n;}
 /// <summary>
 /// Narrows the value to float. A finite double beyond float range, such as 1e39, becomes infinity
 /// and is rejected here, and -0 is again mapped to +0.
 /// </summary>
 static float Single(System.Text.Json.JsonElement value,string path){var n=(float)Number(value,path); if(!float.IsFinite(n))throw Bad(path,"Native gradient values must fit a finite32-bit float."); return n==0?0:n;}
 static bool Boolean(System.Text.Json.JsonElement item,string name,string path){var v=item.GetProperty(name); if(v.ValueKind is not(System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))throw Bad(path+"."+name,"Expected Boolean."); return v.GetBoolean();}
 /// <summary>
 /// The angle must lie in the half-open range [0, 2π). 0 passes, while 6.3 (just above Math.Tau ≈
 /// 6.2832) and any negative value fail.
 /// </summary>
 static double Angle(System.Text.Json.JsonElement value,string path){var n=Number(value,path); if(n<0||n>=Math.Tau)throw Bad(path,"Use native OCS radians in[0,2pi)."); return n;}
 /// <summary>
 /// Expects an array of exactly three elements, each an integer that TryGetInt32 accepts within
 /// 0..255, so 12.5 or 256 fail. Every channel error reports the array's path, not the element's.
 /// </summary>
 static RgbColor Rgb(System.Text.Json.JsonElement value,string path){byte Channel(System.Text.Json.JsonElement item){if(item.ValueKind!=System.Text.Json.JsonValueKind.Number||!item.TryGetInt32(out var n)||n is<0 or>255)throw Bad(path,"RGB channels must be integer0..255."); return (byte)n;} if(value.ValueKind!=System.Text.Json.JsonValueKind.Array||value.GetArrayLength()!=3)throw Bad(path,"Use three RGB bytes."); return new(Channel(value[0]),Channel(value[1]),Channel(value[2]));}
 /// <summary>
 /// Targets come from the handles argument rather than from the item's handles field, which Shape
 /// only requires to be present. Exactly one target is allowed.
 /// </summary>
 public static SetHatchFill377 Parse(System.Text.Json.JsonElement item,string path,string[] handles)
 {
  // The fill token must be exactly 64 hex digits and is returned upper-cased, so a lowercase copy
  // of the same token yields the same record. fill.kind is read before Shape(f) because the
  // allowed field set depends on it, and an unrecognized kind string falls through to the final
  // else.
  Shape(item,path,"operation","handles","fill_token","fill"); if(handles.Length!=1)throw Bad(path+".handles","Address one current resident native Hatch per operation."); var token=Text(item,"fill_token",path); if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw Bad(path+".fill_token","Read the fresh geometry.fill_editing.fill_token."); var f=item.GetProperty("fill"); var fp=path+".fill"; if(f.ValueKind!=System.Text.Json.JsonValueKind.Object||!f.TryGetProperty("kind",out var k)||k.ValueKind!=System.Text.Json.JsonValueKind.String)throw Bad(fp,"Specify solid, pattern or gradient fill."); var kind=k.GetString(); HatchGradient377? gradient=null; HatchFillPattern377? pattern=null; if(kind=="solid")Shape(f,fp,"kind");
  else if(kind=="gradient")
  {
    // Each color entry must be an object with exactly value and color_rgb. Entries are converted
    // in array order, and the first bad one throws with its index in the path, e.g.
    // fill.colors[2].value.
    Shape(f,fp,"kind","gradient_type","gradient_name","angle","shift","one_color_mode","shade_tint","colors"); var type=Text(f,"gradient_type",fp); if(!GradientTypes.Contains(type))throw Bad(fp+".gradient_type","Use the actual native predefined or user_defined gradient type."); var arr=f.GetProperty("colors"); if(arr.ValueKind!=System.Text.Json.JsonValueKind.Array||arr.GetArrayLength()==0)throw Bad(fp+".colors","Supply the complete nonempty native gradient color/value array; no fixed color-count ceiling is imposed."); var colors=arr.EnumerateArray().Select((color,index)=>{var cp=fp+".colors["+index+"]";Shape(color,cp,"value","color_rgb"); return new HatchGradientColor377(Single(color.GetProperty("value"),cp+".value"),Rgb(color.GetProperty("color_rgb"),cp+".color_rgb"));}).ToArray();
    // Arguments are evaluated left to right, so the angle is checked before shift, one_color_mode
    // and shade_tint.
    gradient=new HatchGradient377(type,Text(f,"gradient_name",fp),Angle(f.GetProperty("angle"),fp+".angle"),Single(f.GetProperty("shift"),fp+".shift"),Boolean(f,"one_color_mode",fp),Single(f.GetProperty("shade_tint"),fp+".shade_tint"),colors);
  }
  else if(kind=="pattern")
  {
    // Checks run in a fixed order: type, positive scale, a two-element origin, spacing, then name,
    // with angle, the origin coordinates and pattern_double read last while the record is built.
    // Spacing is JSON null or a finite number: user_defined needs it above zero, so 0 or null
    // fail, while predefined and custom_defined need null. A pattern named SOLID in any letter
    // case is refused in favor of kind solid.
    Shape(f,fp,"kind","pattern_type","pattern_name","angle","scale","origin_ocs","pattern_double","spacing"); var type=Text(f,"pattern_type",fp); if(!PatternTypes.Contains(type))throw Bad(fp+".pattern_type","Use predefined, user_defined or custom_defined native pattern type."); var scale=Number(f.GetProperty("scale"),fp+".scale"); if(scale<=0)throw Bad(fp+".scale","Use a positive native pattern scale."); var origin=f.GetProperty("origin_ocs"); if(origin.ValueKind!=System.Text.Json.JsonValueKind.Array||origin.GetArrayLength()!=2)throw Bad(fp+".origin_ocs","Use a native hatch-plane OCS XY pair."); var spacingElement=f.GetProperty("spacing"); double? spacing=spacingElement.ValueKind is System.Text.Json.JsonValueKind.Null?null:Number(spacingElement,fp+".spacing"); if(type=="user_defined"?spacing is not(>0):spacing is not null)throw Bad(fp+".spacing","User-defined patterns require positive independent spacing; other types require null."); var name=Text(f,"pattern_name",fp); if(name.Equals("SOLID",StringComparison.OrdinalIgnoreCase))throw Bad(fp+".pattern_name","Use fill.kind=solid for a native solid fill."); pattern=new HatchFillPattern377(type,name,Angle(f.GetProperty("angle"),fp+".angle"),scale,new(Number(origin[0],fp+".origin_ocs[0]"),Number(origin[1],fp+".origin_ocs[1]")),Boolean(f,"pattern_double",fp),spacing);
  }
  else throw Bad(fp+".kind","Use solid, pattern or gradient.");
  // Only the branch matching kind fills gradient or pattern, and the other stays null; both are
  // null for solid.
  return new(handles,token.ToUpperInvariant(),kind,gradient,pattern);
 }
 /// <summary>
 /// Does nothing unless the list holds a SetHatchFill377; otherwise every edit must be one. The
 /// number of distinct handles across all edits must also equal the edit count, which, when each
 /// edit carries one handle, means no Hatch is targeted twice. Two edits on handle A give one
 /// distinct handle for two edits and are refused.
 /// </summary>
 public static void Batch(IReadOnlyCollection<EditSpec> edits){if(!edits.Any(edit=>edit is SetHatchFill377))return;if(edits.Any(edit=>edit is not SetHatchFill377)||edits.SelectMany(edit=>edit.Handles).Distinct(StringComparer.Ordinal).Count()!=edits.Count)throw new DomainException("INVALID_OPERATION_ORDER","Use a dedicated native fill batch with distinct Hatch targets. It changes no boundary geometry or association.",false);}
}
