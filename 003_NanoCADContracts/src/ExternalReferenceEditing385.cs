/*
 * Checks JSON requests to attach, place, reload, detach or delete external references (xrefs,
 * raster images and DWF/DGN/PDF underlays) and turns them into typed edit records. Parse reads the
 * operation and hands raster display and clip requests to their own validators. It builds the
 * other records using the helper checks for numbers, points, rotations, paths, names, tokens and
 * reference kinds. Batch is meant to run over the parsed edits afterwards, to keep reference edits
 * in a batch of their own and free of clashing names or targets. All members are static and keep
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record SetReferencePlacement385(string ReferenceKind,string Handle,string ReferenceToken,ReferencePlacement385 Properties):ExternalReferenceEdit385("set_reference_placement");
/// <summary>
/// Action becomes the record's operation name, and SourcePath is left out of the serialized JSON
/// when no new source path was given.
/// </summary>
public sealed record ReferenceLifecycle385(string Action,string ReferenceKind,string Handle,string ReferenceToken,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? SourcePath=null):ExternalReferenceEdit385(Action);

public static class ExternalReferenceValidation385
{
 public static readonly string[] Operations={"attach_xref","insert_raster_image","attach_underlay","set_reference_placement","reload_xref","detach_xref","reload_reference","delete_reference","set_raster_image_display","set_raster_image_clip"};
 /// <summary>
 /// A null operation returns false, and matching is exact and case-sensitive against the Operations
 /// list.
 /// </summary>
 public static bool Handles(string operation)=>operation is not null&&Array.Exists(Operations,v=>v==operation);
 /// <summary>
 /// With positive set, zero and negatives are rejected as well. A result of negative zero is
 /// returned as plain 0, so -0.0 comes back as 0.
 /// </summary>
 public static double Number(JsonElement value,string path,bool positive=false){if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double number)||!double.IsFinite(number)||positive&&number<=0)throw StructureWriteValidation.Invalid(path,positive?"Expected a finite positive number.":"Expected a finite number.","INVALID_GEOMETRY");return number==0?0:number;}
 internal static Point2 Point(JsonElement value,string path){
  // Each coordinate gets its own error path, for example position[1].
  if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path,"Expected a WCS XY pair at Z=0.","INVALID_ARGUMENT");return new(Number(value[0],path+"[0]"),Number(value[1],path+"[1]"));}
 /// <summary>
 /// The C# remainder keeps the sign of its input, so negative angles are shifted up. For example,
 /// -π/2 gives -π/2 + 2π = 3π/2, 7 gives about 0.7168, and a negative-zero result becomes 0.
 /// </summary>
 public static double Rotation(double value){double normalized=value%(2*Math.PI);return normalized<0?normalized+2*Math.PI:normalized==0?0:normalized;}
 /// <summary>
 /// Paths starting with two backslashes get no root and so are rejected along with relative paths.
 /// The character scan starts at the root's last character, which skips the drive colon but still
 /// checks every later character.
 /// </summary>
 public static string NormalizePath(string path,string kind)
 {path=path.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar);string root=Path.IsPathFullyQualified(path)&&!path.StartsWith(@"\\",StringComparison.Ordinal)?Path.GetPathRoot(path)!:"";int depth=path.Length;if(root.Length==0||depth<=root.Length||depth>240||path.Skip(root.Length-1).Any(c=>c<' '||":*?\"<>|".Contains(c)))throw new DomainException("INVALID_PATH","Use an absolute local drive path of at most240 characters; network/device/relative paths are outside this route.",false,null);
  // Empty components reject doubled or trailing separators. The reserved-name test uses the text
  // before the first dot, so "NUL.txt" and "com3.dwg" fail while "COM0" and "CONSOLE" pass.
  foreach(string component in path[root.Length..].Split(Path.DirectorySeparatorChar)){string stem=component.Split('.')[0].ToUpperInvariant();if(component.Length==0||component is "."or".."||component.EndsWith(' ')||component.EndsWith('.')||stem is "CON"or"PRN"or"AUX"or"NUL"||(stem.Length==4&&(stem.StartsWith("COM",StringComparison.Ordinal)||stem.StartsWith("LPT",StringComparison.Ordinal))&&stem[3]is>='1'and<='9'))throw new DomainException("INVALID_PATH","Path contains an ambiguous or reserved Win32 component.",false,null);}
 // Only xref and the three underlay kinds have an extension rule, so raster_image paths pass this
 // step with any extension.
 string extension=Path.GetExtension(path).ToLowerInvariant();if(kind=="xref"&&extension!=".dwg"||kind=="dwf"&&extension is not(".dwf"or".dwfx")||kind=="dgn"&&extension!=".dgn"||kind=="pdf"&&extension!=".pdf")throw new DomainException("UNSUPPORTED_FORMAT","Xrefs use DWG; DWF/DGN/PDF underlays use their declared format. Raster files must be decodable by the native image loader.",false,null);
 return Path.GetFullPath(path);}
 /// <summary>
 /// Absolute paths come back fully normalized. Relative paths come back as the caller wrote them,
 /// apart from separator replacement.
 /// </summary>
 public static string StoredPath(string path,string kind){
  path=path.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar);if(Path.IsPathFullyQualified(path))return NormalizePath(path,kind);
  // A leading backslash or any colon would make the text rooted or drive-relative rather than
  // relative to the host drawing.
  if(path.Length==0||path.Length>240||path[0]=='\\'||path.Contains(':'))throw new DomainException("INVALID_PATH","Use a local drive path or a path relative to the named host DWG.",false,null);
  string[] components=path.Split(Path.DirectorySeparatorChar);if(components[^1]is""or"."or"..")throw new DomainException("INVALID_PATH","A reference path must identify a file.",false,null);
  // Each relative component is checked as a lone file under a local root. Inner components use
  // raster_image so no extension rule applies, and only the last one must match the kind. "." and
  // ".." are allowed except at the end. The relative text is returned unchanged, not resolved.
  foreach(string part in components.Where(part=>part is not("."or"..")))NormalizePath(Path.GetPathRoot(Path.GetTempPath())+part,"raster_image");NormalizePath(Path.GetPathRoot(Path.GetTempPath())+components[^1],kind);return path;}
 static string Name(JsonElement value,string path){string name=StructureWriteValidation.Text(value,"name",path,255,false);if(!BlockWriteValidation.OrdinaryName(name)||name.StartsWith('*'))throw StructureWriteValidation.Invalid(path+".name","Expected a unique ordinary definition name.","INVALID_ARGUMENT");return name;}
 /// <summary>
 /// Text allows up to 64 characters and the length test requires exactly 64. Upper-casing makes
 /// tokens that differ only in letter case compare equal later.
 /// </summary>
 static string Token(JsonElement value,string path){string token=StructureWriteValidation.Text(value,"reference_token",path,64,false);if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw StructureWriteValidation.Invalid(path+".reference_token","Use the exact current reference_token from readback.","INVALID_ARGUMENT");return token.ToUpperInvariant();}
 static string Kind(JsonElement value,string path){string kind=StructureWriteValidation.Text(value,"reference_kind",path,16,false);if(kind is not("xref"or"raster_image"or"dwf"or"dgn"or"pdf"))throw StructureWriteValidation.Invalid(path+".reference_kind","Use xref, raster_image, dwf, dgn or pdf matching the observed native reference.","INVALID_ARGUMENT");return kind;}

 /// <summary>
 /// The order of checks sets which error is reported first. The attach operations are handled
 /// completely in the first branch, and every other operation, even an unknown one, goes through
 /// the shape, kind, handle and token checks before its name is tested.
 /// </summary>
 public static ExternalReferenceEdit385 Parse(JsonElement value,string path)
 {
  string operation=StructureWriteValidation.Text(value,"operation",path,32,false);
  if(operation=="set_raster_image_display")return RasterImageDisplayValidation390.Parse(value,path);
  if(operation=="set_raster_image_clip")return RasterImageClipValidation391.Parse(value,path);
  if(operation is"attach_xref"or"insert_raster_image"or"attach_underlay")
  {
   // Each attach operation adds its own fields to the shared set. Underlays alone take a format
   // and an item name.
   string[] special=operation=="attach_xref"?new[]{"scale","overlay"}:operation=="insert_raster_image"?new[]{"width","height"}:new[]{"format","item_name","scale"};
   StructureWriteValidation.Shape(value,path,new[]{"operation","source_path","name","position","layer","rotation"}.Concat(special).ToArray());
   // The format doubles as the path kind for extension checks and, in Batch, as the namespace for
   // definition names.
   string format=operation=="attach_xref"?"xref":operation=="insert_raster_image"?"raster_image":StructureWriteValidation.Text(value,"format",path,3,false);
   if(operation=="attach_underlay"&&format is not("dwf"or"dgn"or"pdf"))throw StructureWriteValidation.Invalid(path+".format","Use dwf, dgn or pdf matching the native file format.","INVALID_ARGUMENT");
   string stored=StoredPath(StructureWriteValidation.Text(value,"source_path",path,240,false),format);
   string name=Name(value,path),layer=StructureWriteValidation.Text(value,"layer",path,255,false);
   Point2 position=Point(StructureWriteValidation.Required(value,"position",path),path+".position");
   // Rotation is optional, may be any finite number, and is stored after normalizing to the range
   // 0 to 2π.
   double rotation=value.TryGetProperty("rotation",out JsonElement sv)?Rotation(Number(sv,path+".rotation")):0;
   if(operation=="insert_raster_image")return new InsertRasterImage385(stored,name,position,layer,rotation,Number(StructureWriteValidation.Required(value,"width",path),path+".width",true),Number(StructureWriteValidation.Required(value,"height",path),path+".height",true));
   // Scale must be above zero when given and defaults to 1, so a missing scale and an explicit 1
   // give the same record.
   double scale=value.TryGetProperty("scale",out JsonElement kv)?Number(kv,path+".scale",true):1;
   if(operation=="attach_underlay")return new AttachUnderlay385(format,stored,StructureWriteValidation.Text(value,"item_name",path,255,false),name,position,layer,rotation,scale);
   // Only a JSON true or false is accepted. Strings such as "true" or numbers are rejected.
   bool overlay=false;if(value.TryGetProperty("overlay",out JsonElement overlayValue)){if(overlayValue.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw StructureWriteValidation.Invalid(path+".overlay","Expected boolean.","INVALID_ARGUMENT");overlay=overlayValue.GetBoolean();}
   return new AttachXref385(stored,name,position,layer,rotation,scale,overlay);
  }
  // Only the reload operations accept a new source_path.
  StructureWriteValidation.Shape(value,path,operation=="set_reference_placement"?["operation","reference_kind","handle","reference_token","properties"]:operation is"reload_xref"or"reload_reference"?["operation","reference_kind","handle","reference_token","source_path"]:["operation","reference_kind","handle","reference_token"]);
  string kind=Kind(value,path),handle=Validation.NormalizeHandle(StructureWriteValidation.Text(value,"handle",path,16,false)),token=Token(value,path);
  if(operation=="set_reference_placement"){
   // Every optional placement number except rotation must be positive, so a zero width, height or
   // scale fails here.
   JsonElement properties=StructureWriteValidation.Required(value,"properties",path);double? Optional(string name)=>properties.TryGetProperty(name,out JsonElement property)?Number(property,path+".properties."+name,name!="rotation"):null;
   // Raster images are sized by width and height, while other kinds use scale.
   StructureWriteValidation.Shape(properties,path+".properties",kind=="raster_image"?["position","rotation","width","height","calibration"]:["position","rotation","scale"]);
   // The second Shape check lists calibration as the only allowed field, so a calibration request
   // carries nothing else and all other placement values stay null.
   if(properties.TryGetProperty("calibration",out JsonElement cv)){StructureWriteValidation.Shape(properties,path+".properties",["calibration"]);return new SetReferencePlacement385(kind,handle,token,new ReferencePlacement385(null,null,null,null,null,RasterCalibration.Parse(cv,path+".properties.calibration")));}
   // An empty properties object is rejected, so each placement record changes at least one value.
   if(!properties.EnumerateObject().Any())throw StructureWriteValidation.Invalid(path+".properties","At least one placement property is required.","INVALID_ARGUMENT");double? rotation=Optional("rotation");
   return new SetReferencePlacement385(kind,handle,token,new(properties.TryGetProperty("position",out JsonElement pv)?Point(pv,path+".properties.position"):null,rotation is null?null:Rotation(rotation.Value),Optional("scale"),Optional("width"),Optional("height"),null));}
  // detach_xref and reload_xref accept only the xref kind, while delete_reference accepts any of
  // the five kinds.
  if((operation=="reload_xref"||operation=="detach_xref")&&kind!="xref")throw StructureWriteValidation.Invalid(path+".reference_kind","Xref lifecycle requires an actual xref definition.","INVALID_ARGUMENT");
  if(operation=="reload_reference"&&kind=="xref")throw StructureWriteValidation.Invalid(path+".operation","Use reload_xref for an xref definition.","INVALID_ARGUMENT");
  // Unknown operation names reach this check only after their other fields have passed validation.
  if(operation is not("reload_xref"or"detach_xref"or"reload_reference"or"delete_reference"))throw StructureWriteValidation.Invalid(path+".operation","Unknown external-reference operation.","INVALID_ARGUMENT");
  // A replacement source path is checked against the reference's kind, so a DWG path cannot be set
  // on a PDF underlay.
  return new ReferenceLifecycle385(operation,kind,handle,token,value.TryGetProperty("source_path",out JsonElement trust)?StoredPath(StructureWriteValidation.Text(value,"source_path",path,240,false),kind):null);
 }

 /// <summary>
 /// The edits sequence is enumerated up to three times, so it must yield the same items each time.
 /// </summary>
 public static void Batch(IEnumerable<StructureEdit> edits)
 {
  // Batches with no reference edits are left to other validation untouched.
  if(!edits.Any(edit=>edit is ExternalReferenceEdit385))return;
  if(edits.Any(edit=>edit is not ExternalReferenceEdit385))throw StructureWriteValidation.Invalid("operations","Reference operations use a separate batch with already committed layers/source files; no implicit save or source modification.","INVALID_OPERATION_ORDER");
  // Both sets ignore case, so "Site" and "SITE" count as the same definition name, and handles
  // differing only in letter case count as the same target.
  HashSet<string> names=new(StringComparer.OrdinalIgnoreCase),targets=new(StringComparer.OrdinalIgnoreCase);
  foreach(StructureEdit edit in edits){string? name=edit is AttachXref385 xref?xref.Name:edit is InsertRasterImage385 raster?raster.Name:edit is AttachUnderlay385 underlay?underlay.Name:null;
   string? target=edit is SetReferencePlacement385 placement?placement.Handle:edit is SetRasterImageDisplay390 display?display.Handle:edit is SetRasterImageClip391 clip?clip.Handle:edit is ReferenceLifecycle385 lifecycle?lifecycle.Handle:null;
   // Names are keyed by kind, so an xref and a raster image may share a name, and so may a DWF and
   // a PDF underlay. Edits that carry no name get an empty kind, which is never used.
   string kind=edit is AttachXref385?"xref":edit is InsertRasterImage385?"raster_image":edit is AttachUnderlay385 attached?attached.Format:"";
   // Any two edits aimed at the same handle clash, even if they are different operations, such as
   // a placement change and a clip on one image.
   if((name is not null&&!names.Add(kind+":"+name))||(target is not null&&!targets.Add(target)))throw StructureWriteValidation.Invalid("operations","Definition names within each native dictionary and existing targets must be distinct in one reference batch.","INVALID_OPERATION_ORDER");}
 }
}
