/*
 * Checks two dimension-editing requests written as JSON and turns them into edit specs: a
 * display-property edit and a definition-geometry edit. Parse picks the branch from the operation
 * string. Display requests check each property against a fixed integer range, sign rule or
 * literal-text rule. Definition requests check both expected_definition and definition against the
 * field set that DefinitionNames gives for the dimension_kind. Batch then rejects a request when a
 * dimension edit's handle also appears in another operation. SameDefinition compares an expected
 * definition with an actual one, letting the dimension-line and arc points move only along the
 * dimension direction or within the same arc radius and sector.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text; using System.Text.Json; namespace NanoCAD.Contracts;
public static class DimensionEditingValidation341
{
 public static readonly string[] DisplayNames=new[]{"linear_factor","linear_unit_format","angular_unit_format","rounding","linear_zero_suppression","angular_zero_suppression","primary_prefix","primary_suffix","alternate_enabled","alternate_factor","alternate_unit_format","alternate_precision","alternate_rounding","alternate_zero_suppression","alternate_prefix","alternate_suffix","extension_offset","extension_beyond","text_gap","suppress_extension1","suppress_extension2","suppress_dimension1","suppress_dimension2"};
 public static readonly string[] Kinds=new[]{"AlignedDimension","RotatedDimension","RadialDimension","DiametricDimension","LineAngularDimension2","Point3AngularDimension","OrdinateDimension","ArcDimension","RadialDimensionLarge"};
 public static bool Handles(string operation)=>operation is "set_dimension_display" or "set_dimension_definition";
 /// <summary>
 /// Converts only scalar display fields to their CLR type. The four prefix and suffix fields reach
 /// the default arm and throw, just like an unknown name does.
 /// </summary>
 public static object NativeDisplayValue(string name,JsonElement value)=>name switch{"linear_unit_format" or "angular_unit_format" or "alternate_precision" or "alternate_unit_format" or "linear_zero_suppression" or "angular_zero_suppression" or "alternate_zero_suppression"=>value.GetInt32(),"suppress_extension1" or "suppress_extension2" or "suppress_dimension1" or "suppress_dimension2" or "alternate_enabled"=>value.GetBoolean(),"alternate_rounding" or "linear_factor" or "rounding" or "text_gap" or "alternate_factor" or "extension_offset" or "extension_beyond"=>value.GetDouble(),_=>throw new DomainException("INVALID_ARGUMENT","Unknown native scalar dimension display field.",false)};
 /// <summary>
 /// The path is put both in the message and in the exception, so callers can point to the exact
 /// offending field, for example "op.properties.rounding".
 /// </summary>
 private static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",path+": "+message,false,path);
 private static JsonElement Required(JsonElement v,string name,string path){if(!v.TryGetProperty(name,out var got))throw Invalid(path+"."+name,"Required field.");return got;}
 /// <summary>
 /// Checks only that no field is unknown or repeated; it does not require any field to be present.
 /// A JsonElement can hold the same name twice, so the HashSet is what catches duplicates.
 /// </summary>
 private static void Shape(JsonElement v,string path,params string[] names){if(v.ValueKind!=JsonValueKind.Object)throw Invalid(path,"Expected object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in v.EnumerateObject()){if(!seen.Add(p.Name)||Array.IndexOf(names,p.Name)<0)throw Invalid(path+"."+p.Name,"Unknown or duplicate field.");}}
 /// <summary>
 /// The strict UTF-8 encoder (throwOnInvalidBytes) throws on a lone surrogate, so text that cannot
 /// be encoded is rejected. Control characters are refused in every mode. Literal mode also refuses
 /// backslash, braces, caret, percent and the "&lt;&gt;" and "[]" sequences.
 /// </summary>
 private static string Text(JsonElement v,string path,bool literal=false){if(v.ValueKind!=JsonValueKind.String)throw Invalid(path,"Expected string.");string s;try{s=v.GetString()!;new UTF8Encoding(false,true).GetByteCount(s);}catch(Exception e) when(e is InvalidOperationException or EncoderFallbackException){throw Invalid(path,"Invalid Unicode scalar text.");}if(s.Any(char.IsControl)||(literal&&(s.IndexOfAny(new[]{'\\','{','}','^','%'})>=0||s.Contains("<>")||s.Contains("[]"))))throw Invalid(path,"Use literal visible affixes, without native formatting/field/measurement codes.");return s;}
 /// <summary>
 /// The sign argument means: 0 for any sign, 1 for zero or more, 2 for strictly positive. So 0
 /// passes sign 1 but fails sign 2, and 2e9 fails whatever the sign.
 /// </summary>
 private static double Number(JsonElement v,string path,int sign=0){if(v.ValueKind!=JsonValueKind.Number||!v.TryGetDouble(out var n)||!double.IsFinite(n)||Math.Abs(n)>1e9||(sign==1&&n<0)||(sign==2&&n<=0))throw Invalid(path,"Expected finite native value within +/-1e9 with the declared sign.");return n;}
 /// <summary>
 /// Bounds are inclusive. TryGetInt32 rejects fractional or out-of-range numbers such as 1.5 or
 /// 3e10 before the range check runs.
 /// </summary>
 private static int Integer(JsonElement v,string path,int min,int max){if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var n)||n<min||n>max)throw Invalid(path,$"Expected native integer from{min} to{max}.");return n;}
 private static void Boolean(JsonElement v,string path){if(v.ValueKind is not JsonValueKind.True and not JsonValueKind.False)throw Invalid(path,"Expected boolean.");}
 /// <summary>
 /// Exactly one handle is required before anything else is read. The operation name goes through
 /// Text without literal mode, so control characters are still refused.
 /// </summary>
 public static EditSpec Parse(JsonElement input,string path,string[] handles){if(handles.Length!=1)throw Invalid(path+".handles","Address one exact existing dimension per operation.");var kind=Text(Required(input,"operation",path),path+".operation");
  // The top-level shape differs by branch, and display requests must name at least one known
  // property. An empty properties object fails even though Shape accepts it.
  if(kind=="set_dimension_display"){Shape(input,path,"operation","handles","properties");var p=Required(input,"properties",path);string pp=path+".properties";Shape(p,pp,DisplayNames);if(!p.EnumerateObject().Any())throw Invalid(pp,"Request at least one display field.");
   // linear_factor and text_gap have no case of their own and fall to the default, a finite number
   // of either sign. alternate_factor must be positive, while rounding and the extension offsets
   // only need to be zero or more.
   foreach(var f in p.EnumerateObject()){string fp=pp+"."+f.Name;var v=f.Value;switch(f.Name){case"linear_unit_format":Integer(v,fp,1,6);break;case"angular_unit_format":Integer(v,fp,0,4);break;case"alternate_unit_format":Integer(v,fp,1,8);break;case"linear_zero_suppression" or"alternate_zero_suppression":Integer(v,fp,0,15);break;case"angular_zero_suppression":Integer(v,fp,0,3);break;case"alternate_precision":Integer(v,fp,0,8);break;case"primary_prefix" or"primary_suffix" or"alternate_prefix" or"alternate_suffix":Text(v,fp,true);break;case"suppress_extension1" or"suppress_extension2" or"suppress_dimension1" or"suppress_dimension2"or"alternate_enabled":Boolean(v,fp);break;case"alternate_factor":Number(v,fp,2);break;case"alternate_rounding" or"extension_offset" or"extension_beyond" or"rounding":Number(v,fp,1);break;default:Number(v,fp);break;}}
   // For each of primary and alternate, prefix and suffix must both be present or both be absent.
   // Sending only primary_prefix fails here.
   foreach(var prefix in new[]{"primary","alternate"})if(p.TryGetProperty(prefix+"_prefix",out _)!=p.TryGetProperty(prefix+"_suffix",out _))throw Invalid(pp,"Supply both literal prefix and suffix together; the whole native measurement template is replaced.");
   // Clone keeps the properties readable after the JsonDocument behind the input is disposed.
   return new DimensionDisplayEdit341(handles,p.Clone());}
  // The same kind validates both definitions, so expected and new values always share one field
  // set.
  if(kind!="set_dimension_definition")throw Invalid(path+".operation","Unknown dimension operation.");Shape(input,path,"operation","handles","dimension_kind","expected_definition","definition");var dki=Text(Required(input,"dimension_kind",path),path+".dimension_kind");if(!Kinds.Contains(dki))throw Invalid(path+".dimension_kind","Use the exact native dimension_kind from inspect_objects.");var exp=Required(input,"expected_definition",path);var def=Required(input,"definition",path);ValidateDefinition(dki,exp,path+".expected_definition");ValidateDefinition(dki,def,path+".definition");return new DimensionDefinitionEdit341(handles,dki,exp.Clone(),def.Clone());}
 /// <summary>
 /// Each kind maps to a fixed list of fields that must all be present. An unknown kind throws with
 /// the bare path "dimension_kind".
 /// </summary>
 public static string[] DefinitionNames(string kind)=>kind switch{"AlignedDimension"=>new[]{"xline1_point","xline2_point","dimline_point"},"RotatedDimension"=>new[]{"xline1_point","xline2_point","dimline_point","rotation"},"RadialDimension"=>new[]{"center","chord_point","leader_length"},"DiametricDimension"=>new[]{"chord_point","far_chord_point","leader_length"},"LineAngularDimension2"=>new[]{"xline1_start","xline1_end","xline2_start","xline2_end","arc_point"},"Point3AngularDimension"=>new[]{"center_point","xline1_point","xline2_point","arc_point"},"ArcDimension"=>new[]{"center_point","xline1_point","xline2_point","arc_point"},"RadialDimensionLarge"=>new[]{"center","chord_point","override_center","jog_point","jog_angle"},"OrdinateDimension"=>new[]{"origin","defining_point","leader_end_point","using_x_axis"},_=>throw Invalid("dimension_kind","Unsupported kind.")};
 /// <summary>
 /// P, Q and Equal read values without any checks. They are used only after the loop below has
 /// confirmed every field's type, array length and finiteness.
 /// </summary>
 public static void ValidateDefinition(string kind,JsonElement value,string path){double[] P(string name)=>value.GetProperty(name).EnumerateArray().Select(v=>v.GetDouble()).ToArray();bool Equal(double[] a,double[] l)=>a.Zip(l).All(p=>p.First==p.Second);Point2 Q(string name){var c=value.GetProperty(name);return new(c[0].GetDouble(),c[1].GetDouble());}var names=DefinitionNames(kind);Shape(value,path,names);
  // Every listed field is required. Point fields must be three finite numbers with Z exactly 0, so
  // [1,2,0.001] is rejected. Angles may be any finite value, and leader_length must be zero or
  // more.
  foreach(var name in names){var v=Required(value,name,path);string p=path+"."+name;if(name=="using_x_axis")Boolean(v,p);else if(name is"rotation"or"jog_angle")Number(v,p);else if(name=="leader_length")Number(v,p,1);else{if(v.ValueKind!=JsonValueKind.Array||v.GetArrayLength()!=3)throw Invalid(p,"Use a full WCS XYZ point from the stored definition.");for(int i=0;i<3;i++)Number(v[i],p+"["+i+"]");if(v[2].GetDouble()!=0)throw Invalid(p,"Definition editing currently uses the retained WCS XY/Z0 plane.");}}
  // Arc and jog geometry rules are delegated to ExtendedAnnotationValidation356, using only the X
  // and Y of each point.
  if(kind=="ArcDimension"){ExtendedAnnotationValidation356.ArcGeometry(Q("center_point"),Q("xline1_point"),Q("xline2_point"),Q("arc_point"),path);}
  if(kind=="RadialDimensionLarge"){ExtendedAnnotationValidation356.JogGeometry(Q("center"),Q("chord_point"),Q("override_center"),Q("jog_point"),value.GetProperty("jog_angle").GetDouble(),path);}
  // Line endpoints are compared exactly, so a line whose start and end differ by 1e-12 still
  // passes as having a direction.
  if(kind=="LineAngularDimension2"){var a=P("xline1_start");var al=P("xline1_end");var b=P("xline2_start");var bl=P("xline2_end");if(Equal(a,al)||Equal(b,bl))throw Invalid(path,"Angular extension lines need nonzero directions.");}
  if(kind=="Point3AngularDimension"){var c=P("center_point");var l1=P("xline1_point");var l2=P("xline2_point");if(Equal(c,l1)||Equal(c,l2))throw Invalid(path,"Angular reference rays need nonzero directions.");}
 }
 /// <summary>
 /// Each edit shares its own handle with itself, so a count of exactly 1 means no other operation
 /// touches it. Two edits on handle "A" give a count of 2 and fail, even when the other edit is of
 /// a different type.
 /// </summary>
 public static void Batch(IReadOnlyList<EditSpec> operations){foreach(var edit in operations.Where(e=>e is DimensionDisplayEdit341 or DimensionDefinitionEdit341))if(operations.Count(other=>other.Handles.Intersect(edit.Handles,StringComparer.Ordinal).Any())!=1)throw new DomainException("INVALID_OPERATION_ORDER","A dimension display/definition target must have only its own operation in this request; inspect again before a dependent edit.",false);}
 /// <summary>
 /// Both values must be objects with the same number of properties. Every expected property must
 /// then exist in actual, so an extra or missing field returns false.
 /// </summary>
 public static bool SameDefinition(JsonElement expected,JsonElement actual){double[] P(string name)=>expected.GetProperty(name).EnumerateArray().Select(v=>v.GetDouble()).ToArray();if(expected.ValueKind!=JsonValueKind.Object||actual.ValueKind!=JsonValueKind.Object||expected.EnumerateObject().Count()!=actual.EnumerateObject().Count())return false;
  // Rotation matches when the difference d is a whole turn: sin d near 0 and cos d above 0. So 0
  // and 2π match, but 0 and π do not. The two free points are skipped here and handled below.
  foreach(var p in expected.EnumerateObject()){if(!actual.TryGetProperty(p.Name,out var q))return false;if(p.Name=="rotation"){var d=q.GetDouble()-p.Value.GetDouble();if(Near(Math.Sin(d),0)&&Math.Cos(d)>0)continue;return false;}if(p.Name!="dimline_point"&&p.Name!="arc_point"&&!Same(p.Value,q))return false;}
  // The dimension line point may slide along the dimension direction u, taken from rotation or
  // from xline1 toward xline2. The cross product dx·uy − dy·ux must stay within 1e-7. For rotation
  // 0, moving (5,0) passes and moving (0,1) fails. Coincident xline points return false.
  if(expected.TryGetProperty("dimline_point",out var d1)){var a=actual.GetProperty("dimline_point");if(Same(d1,a))return true;if(!Near(d1[2].GetDouble(),a[2].GetDouble()))return false;double ux,uy;if(expected.TryGetProperty("rotation",out var rotation)){ux=Math.Cos(rotation.GetDouble());uy=Math.Sin(rotation.GetDouble());}else{var x1=expected.GetProperty("xline1_point");var x2=expected.GetProperty("xline2_point");var ex=x2[0].GetDouble()-x1[0].GetDouble();var ey=x2[1].GetDouble()-x1[1].GetDouble();var l=Math.Sqrt(ex*ex+ey*ey);if(l==0)return false;ux=ex/l;uy=ey/l;}var vectorX=(a[0].GetDouble()-d1[0].GetDouble())*uy;var vectorY=(a[1].GetDouble()-d1[1].GetDouble())*ux;return Math.Abs(vectorX-vectorY)<=1e-7;}
  // The center is center_point when present, otherwise the intersection of the two lines; parallel
  // lines return false. The arc point may move if its radius stays within 1e-7 and it stays on the
  // same side of both rays. With rays (1,0) and (0,1), moving from (1,1) to (−1,−1) keeps the
  // radius but fails the sector test.
  if(!expected.TryGetProperty("arc_point",out var arc))return true;var actualArc=actual.GetProperty("arc_point");if(Same(arc,actualArc))return true;if(!Near(arc[2].GetDouble(),actualArc[2].GetDouble()))return false;double x,y,ax,ay,bx,by;if(expected.TryGetProperty("center_point",out var c)){x=c[0].GetDouble();y=c[1].GetDouble();var a=P("xline1_point");var b=P("xline2_point");ax=a[0]-x;ay=a[1]-y;bx=b[0]-x;by=b[1]-y;}else{var a=P("xline1_start");var al=P("xline1_end");var b=P("xline2_start");var bl=P("xline2_end");ax=al[0]-a[0];ay=al[1]-a[1];bx=bl[0]-b[0];by=bl[1]-b[1];var det=ax*by-ay*bx;if(det==0)return false;var t=((b[0]-a[0])*by-(b[1]-a[1])*bx)/det;x=a[0]+t*ax;y=a[1]+t*ay;}double px,py,nx,ny;px=arc[0].GetDouble()-x;py=arc[1].GetDouble()-y;nx=actualArc[0].GetDouble()-x;ny=actualArc[1].GetDouble()-y;double pr=Math.Sqrt(px*px+py*py),nr=Math.Sqrt(nx*nx+ny*ny);bool Sector(double ox,double oy)=>Math.Sign(ox*py-oy*px)==Math.Sign(ox*ny-oy*nx);return double.IsFinite(pr)&&double.IsFinite(nr)&&Math.Abs(pr-nr)<=1e-7&&Sector(ax,ay)&&Sector(bx,by);
 }
 /// <summary>
 /// Numbers match within 1e-8 and never match when either value is NaN or infinite. Arrays compare
 /// element by element. Strings and other values compare by raw JSON text, so two different
 /// escapings of the same string do not match.
 /// </summary>
 internal static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-8;internal static bool Same(JsonElement a,JsonElement b){if(a.ValueKind!=b.ValueKind)return false;if(a.ValueKind==JsonValueKind.Array)return a.GetArrayLength()==b.GetArrayLength()&&a.EnumerateArray().Zip(b.EnumerateArray()).All(p=>Same(p.First,p.Second));return a.ValueKind==JsonValueKind.Number?Near(a.GetDouble(),b.GetDouble()):a.GetRawText()==b.GetRawText();}
}
