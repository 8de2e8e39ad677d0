/*
 * Turns JSON edit requests for raster image occurrences into typed records. One kind clips an
 * image to a polygon or clears its clip, and the other kind changes its display adjustments. Each
 * Parse checks the request's keys and its reference_kind, and it requires a 64-character hex
 * reference_token, which it returns uppercased. It also normalizes the handle. Any failure throws
 * the value built by StructureWriteValidation.Invalid, carrying the JSON path of the offending
 * field.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Boundary is null when Mode is clear; in polygon mode it holds at least three vertices in the
/// order given.
/// </summary>
public sealed record SetRasterImageClip391(string Handle, string ReferenceToken, string Mode, Point3[]? Boundary) : ExternalReferenceEdit385("set_raster_image_clip");
public static class RasterImageClipValidation391
{
 public static SetRasterImageClip391 Parse(JsonElement value,string path)
 {
  // mode is read and checked first because the allowed key list passed to Shape depends on it.
  string mode=StructureWriteValidation.Text(value,"mode",path),token;Point3[]? boundary=null;
  if(mode!="polygon"&&mode!="clear")throw StructureWriteValidation.Invalid(path+".mode","Use polygon for a WCS boundary or clear for the full unchanged image.");
  // Only polygon mode lists boundary among the allowed keys, so a clear request is checked against
  // a list without it.
  StructureWriteValidation.Shape(value,path,mode=="polygon"?new[]{"operation","reference_kind","handle","reference_token","mode","boundary"}:  new[]{"operation","reference_kind","handle","reference_token","mode"});
  if(StructureWriteValidation.Text(value,"reference_kind",path)!="raster_image")throw StructureWriteValidation.Invalid(path+".reference_kind","Use raster_image for the actual selected native occurrence.");
  token=StructureWriteValidation.Text(value,"reference_token",path,64);
  // Uri.IsHexDigit accepts both letter cases, so a lowercase token passes here and is uppercased
  // on return.
  if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw StructureWriteValidation.Invalid(path+".reference_token","Use the current image occurrence reference_token.");
  if(mode=="polygon")
  {
   // Only the array kind and a count of at least three are checked here; two vertices or an object
   // fail.
   JsonElement raw=StructureWriteValidation.Required(value,"boundary",path);if(raw.ValueKind!=JsonValueKind.Array||raw.GetArrayLength()<3)throw StructureWriteValidation.Invalid(path+".boundary","Use at least three ordered WCS vertices of one simple image-plane polygon.");
   // Each vertex must be a three-element array; a bad second coordinate in the third vertex is
   // reported at path.boundary[2][1].
   boundary=raw.EnumerateArray().Select((point,index)=>{string p=path+".boundary["+index+"]";if(point.ValueKind!=JsonValueKind.Array||point.GetArrayLength()!=3)throw StructureWriteValidation.Invalid(p,"Expected a finite WCS XYZ triple in drawing millimeters.");return new Point3(ExternalReferenceValidation385.Number(point[0],p+"[0]"),ExternalReferenceValidation385.Number(point[1],p+"[1]"),ExternalReferenceValidation385.Number(point[2],p+"[2]"));}).ToArray();
  }
  // The handle is read and normalized only after every other check has passed.
  return new(Validation.NormalizeHandle(StructureWriteValidation.Text(value,"handle",path)),token.ToUpperInvariant(),mode,boundary);
 }
}
/// <summary>
/// Each null member means that property was absent from the request.
/// </summary>
public sealed record RasterImageDisplay390(int? Brightness,int? Contrast,int? Fade,bool? ShowImage,bool? ImageTransparency,bool? ShowUnaligned);
public sealed record SetRasterImageDisplay390(string Handle,string ReferenceToken,RasterImageDisplay390 Properties):ExternalReferenceEdit385("set_raster_image_display");
public static class RasterImageDisplayValidation390
{
 public static SetRasterImageDisplay390 Parse(JsonElement value,string path)
 {
  StructureWriteValidation.Shape(value,path,"operation","reference_kind","handle","reference_token","properties");
  if(StructureWriteValidation.Text(value,"reference_kind",path)!="raster_image")throw StructureWriteValidation.Invalid(path+".reference_kind","Use raster_image for an actual native image occurrence.");
  string handle=Validation.NormalizeHandle(StructureWriteValidation.Text(value,"handle",path)),token=StructureWriteValidation.Text(value,"reference_token",path,64);
  if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw StructureWriteValidation.Invalid(path+".reference_token","Use the current image occurrence reference_token from inspect_objects.");
  JsonElement raw=StructureWriteValidation.Required(value,"properties",path);StructureWriteValidation.Shape(raw,path+".properties","brightness","contrast","fade","show_image","image_transparency","show_unaligned");
  // An empty properties object is rejected, so at least one adjustment is always requested.
  if(!raw.EnumerateObject().Any())throw StructureWriteValidation.Invalid(path+".properties","At least one image display property is required.");
  // Accepts only JSON numbers that fit Int32 within 0 to 100 inclusive: 50 passes, 100.5 fails
  // TryGetInt32 and 101 fails the range, while an absent key yields null.
  static int? Int(JsonElement r,string n,string p){if(!r.TryGetProperty(n,out var e))return null;if(e.ValueKind!=JsonValueKind.Number||!e.TryGetInt32(out int v)||v<0||v>100)throw StructureWriteValidation.Invalid(p+".properties."+n,"Expected a native image adjustment integer from0 to100.");return v;}
  // Only literal true or false is accepted; a string such as "true" throws, and an absent key
  // yields null.
  static bool? Bool(JsonElement r,string n,string p){if(!r.TryGetProperty(n,out var e))return null;if(e.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw StructureWriteValidation.Invalid(p+".properties."+n,"Expected boolean.");return e.GetBoolean();}
  return new(handle,token.ToUpperInvariant(),new RasterImageDisplay390(Int(raw,"brightness",path),Int(raw,"contrast",path),Int(raw,"fade",path),Bool(raw,"show_image",path),Bool(raw,"image_transparency",path),Bool(raw,"show_unaligned",path)));
 }
}
