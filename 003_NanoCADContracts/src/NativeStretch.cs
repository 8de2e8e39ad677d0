/*
 * Validates and applies native stretch edits to the points of a single curve. Parse turns a JSON
 * edit object into a NativeStretchEdit345, and Batch rejects any operation list where a stretch
 * edit is not alone. Token hashes a shape plus its ordered point inventory into a SHA-256 hex
 * token, which the edit must echo back as ExpectedStretchToken. Expected then recomputes that
 * inventory with the displacement added to the selected points. The optional cancel callback is
 * invoked between steps of the longer loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
namespace NanoCAD.Contracts;public sealed record NativeStretchPoint345(int index,double[] point_wcs);public sealed record NativeStretchObservation345(string stretch_token,string curve_token,string runtime_type,int point_count,bool complete,NativeStretchPoint345[] points,string scope);
/// <summary>
/// The edit kind is fixed as "stretch_curve". Indices refer to positions in the inventory from the
/// read that produced ExpectedStretchToken.
/// </summary>
public sealed record NativeStretchEdit345(string[] Targets,string ExpectedStretchToken,int[] Indices,Point3 DisplacementWcs):EditSpec("stretch_curve",Targets){public string[] Targets{get;init;}=Targets;public string ExpectedStretchToken{get;init;}=ExpectedStretchToken;public int[] Indices{get;init;}=Indices;public Point3 DisplacementWcs{get;init;}=DisplacementWcs;}
public static class NativeStretchValidation345{
 static DomainException Bad(string path,string message)=>new("INVALID_ARGUMENT",path+": "+message,details:new { path });
 static JsonElement Required(JsonElement value,string name,string path)=>value.TryGetProperty(name,out var found)?found:throw Bad(path+"."+name,"Required field is missing.");
 /// <summary>
 /// GetString throws InvalidOperationException on text that is not valid Unicode, and that error is
 /// reported as INVALID_ARGUMENT at the same path.
 /// </summary>
 static string Text(JsonElement value,string path){if(value.ValueKind!=JsonValueKind.String)throw Bad(path,"Expected string.");try{return value.GetString()!;}catch(InvalidOperationException){throw Bad(path,"Invalid Unicode scalar text.");}}
 public static NativeStretchEdit345 Parse(JsonElement value,string path,string[] handles){
  if(value.ValueKind!=JsonValueKind.Object)throw Bad(path,"Expected object.");
  HashSet<string> allowed=new(["operation","handles","mode","expected_stretch_token","indices","displacement_wcs"],StringComparer.Ordinal),names=new(StringComparer.Ordinal);
  // The HashSet.Add result catches repeated property names, which JsonElement would otherwise
  // allow.
  foreach(var p in value.EnumerateObject())if(!names.Add(p.Name)||!allowed.Contains(p.Name))throw Bad(path+"."+p.Name,"Unknown or duplicate field.");
  if(handles.Length!=1)throw Bad(path+".handles","Select one existing exact native Line or Polyline.");
  // Because of short-circuit evaluation, a wrong operation is reported before mode is read, yet
  // either failure reports the .mode path.
  if(Text(Required(value,"operation",path),path+".operation")!="stretch_curve"||Text(Required(value,"mode",path),path+".mode")!="native")throw Bad(path+".mode","Use stretch_curve with explicit mode=native.");
  // Only 64 hex characters are accepted, the length of a SHA-256 digest in hex.
  string token=Text(Required(value,"expected_stretch_token",path),path+".expected_stretch_token");if(token.Length!=64||token.Any(c=>!Uri.IsHexDigit(c)))throw Bad(path+".expected_stretch_token","Read the current geometry.native_stretch.stretch_token.");
  var indices=Required(value,"indices",path);if(indices.ValueKind!=JsonValueKind.Array||indices.GetArrayLength()==0)throw Bad(path+".indices","Select nonempty distinct native stretch-point indices from the current read.");
  var index=new List<int>();HashSet<int> seen=[];foreach(var item in indices.EnumerateArray()){if(item.ValueKind!=JsonValueKind.Number||!item.TryGetInt32(out int i)||i<0||!seen.Add(i))throw Bad(path+".indices","Indices must be distinct nonnegative native Int32 values.");index.Add(i);}
  var d=Required(value,"displacement_wcs",path);if(d.ValueKind!=JsonValueKind.Array||d.GetArrayLength()!=3)throw Bad(path+".displacement_wcs","Expected a WCS XYZ drawing-length vector.");
  // Each component must be finite and within ±1000000. The expression n==0?0d:n turns -0 into 0,
  // so a JSON value of -0.0 becomes a plain zero.
  var e=d.EnumerateArray().Select((item,i)=>{if(item.ValueKind!=JsonValueKind.Number||!item.TryGetDouble(out double n)||!double.IsFinite(n)||Math.Abs(n)>1000000)throw Bad(path+".displacement_wcs["+i+"]","Expected a finite drawing-length component within +/-1000000 millimeters.");return n==0?0d:n;}).ToArray();
  if(e[2]!=0)throw Bad(path+".displacement_wcs[2]","Initial native stretch keeps the WCS XY source plane; use zero Z displacement.");
  // Uppercasing matches the uppercase hex that Convert.ToHexString produces in Token, so a
  // lowercase copy of a token still compares equal.
  return new NativeStretchEdit345(handles,token.ToUpperInvariant(),[.. index],new Point3(e[0],e[1],e[2]));}
 /// <summary>
 /// NativeWindowStretchEdit387 falls under the same rule, so a list of two operations that contains
 /// either stretch type fails.
 /// </summary>
 public static void Batch(IReadOnlyList<EditSpec>operations){if(operations.Any(e=>e is NativeStretchEdit345 or NativeWindowStretchEdit387)&&operations.Count!=1)throw new DomainException("INVALID_OPERATION_ORDER","Native stretch must be the sole operation; inspect its retained current object before subsequent editing.");}
}
public static class NativeStretchRead345{
 /// <summary>
 /// Points are validated before serializing, and shape and points go into one anonymous object
 /// under Wire.Json, so a change to either one changes the hash. The 8_388_608-byte cap is checked
 /// before hashing.
 /// </summary>
 public static string Token(JsonElement shape,IReadOnlyList<NativeStretchPoint345>points,Action?cancel=null){Validate(points,cancel);cancel?.Invoke();byte[]b=JsonSerializer.SerializeToUtf8Bytes(new{shape,points},Wire.Json);cancel?.Invoke();if(b.Length>8_388_608)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Complete native stretch shape/points exceed the actual snapshot-byte budget; nothing was truncated.");string hash=Convert.ToHexString(SHA256.HashData(b));cancel?.Invoke();return hash;}
 /// <summary>
 /// The bytes count starts at 2 for the array brackets and adds 1 per point for a separator,
 /// estimating the serialized array size. Each index must equal its position, so the inventory is
 /// complete and ordered.
 /// </summary>
 public static void Validate(IReadOnlyList<NativeStretchPoint345>points,Action?cancel=null){long bytes=2;for(int i=0;i<points.Count;i++){cancel?.Invoke();var p=points[i];if(p.index!=i||p.point_wcs.Length!=3||p.point_wcs.Any(n=>!double.IsFinite(n)))throw new DomainException("NATIVE_STRETCH_READ_FAILED","Native stretch inventory must retain complete ordered finite XYZ points and actual indices.");bytes+=JsonSerializer.SerializeToUtf8Bytes(p,Wire.Json).Length+1;if(bytes>8_388_608)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Complete native stretch points exceed the actual snapshot-byte budget.");}}
 /// <summary>
 /// For example, a selected point (10,5,0) with displacement (2,-1,0) becomes (12,4,0), while
 /// unselected points are copied unchanged. Results beyond ±1e9 are rejected, and the output is
 /// validated again against the byte budget.
 /// </summary>
 public static NativeStretchPoint345[] Expected(IReadOnlyList<NativeStretchPoint345>points,NativeStretchEdit345 edit,Action?cancel=null){Validate(points,cancel);HashSet<int> selected=[];foreach(int i in edit.Indices){cancel?.Invoke();if(i<0||i>=points.Count||!selected.Add(i))throw new DomainException("STRETCH_POINT_NOT_FOUND","Select distinct indices present in the current complete native stretch inventory.");}var output=new NativeStretchPoint345[points.Count];for(int i=0;i<points.Count;i++){cancel?.Invoke();var p=points[i];bool d=selected.Contains(i);var value=new[]{p.point_wcs[0]+(d?edit.DisplacementWcs.X:0),p.point_wcs[1]+(d?edit.DisplacementWcs.Y:0),p.point_wcs[2]+(d?edit.DisplacementWcs.Z:0)};if(value.Any(n=>!double.IsFinite(n)||Math.Abs(n)>1000000000))throw new DomainException("INVALID_GEOMETRY","Requested native stretch exceeds finite source-coordinate bounds.");output[i]=new NativeStretchPoint345(i,value);}Validate(output,cancel);return output;}
}
