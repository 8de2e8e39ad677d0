/*
 * Reads a native Hatch's active fill (gradient, solid or pattern) into a wire JSON element, then
 * pairs it with the fill boundary in a snapshot whose SHA-256 token covers both. Active does the
 * fill read under running and final byte budgets. Capture joins that with the boundary from
 * CadHatchEditingReader. TryRead runs both and turns failures into error strings, but rethrows
 * cancellation from the cancel callback, which is invoked between steps.
 */
using System.Diagnostics.CodeAnalysis; using System.Security.Cryptography; using System.Text; using System.Text.Json; using NanoCAD.Contracts; using Teigha.Colors; using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class CadHatchFillReader377 {
 /// <summary>
 /// Throws a DomainException with the code and message when the condition is false; the attribute
 /// lets the compiler treat the checked value as true afterwards.
 /// </summary>
 internal static void Need([DoesNotReturnIf(false)] bool value,string message,string code="UNSUPPORTED_HATCH_CONTENT"){if(!value) throw new DomainException(code,message,false,null);}
 static double Number(double value)=>CadHatchEditingReader.Number(value);
 /// <summary>
 /// Rejects NaN and infinities; the equality test also maps negative zero to positive zero.
 /// </summary>
 static float Single(float value){Need(float.IsFinite(value),"Native gradient contains a nonfinite32-bit value.","INVALID_GEOMETRY");return value==0f?0f:value;}
 /// <summary>
 /// Measures the complete serialization with the same Wire.Json options as the output.
 /// </summary>
 static void Bytes(object value,int budget,Action cancel){cancel();Need(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length<=budget,"Complete native fill exceeds the actual byte budget; no color or definition was truncated.","RESPONSE_LIMIT_EXCEEDED");}
 internal static string GradientType(GradientPatternType value)=>value switch{GradientPatternType.PreDefinedGradient=>"predefined",GradientPatternType.UserDefinedGradient=>"user_defined",_=>value.ToString()};
 internal static string PatternType(HatchPatternType value)=>value switch{HatchPatternType.PreDefined=>"predefined",HatchPatternType.UserDefined=>"user_defined",HatchPatternType.CustomDefined=>"custom_defined",_=>value.ToString()};
 /// <summary>
 /// For index colors only aci is set; for true colors only rgb, as [red, green, blue]. Both are
 /// null for by-layer, by-block or other methods, whose name falls back to the enum text.
 /// </summary>
 static object Color(Color color)=>new{color_method=color.IsByLayer?"by_layer":color.IsByBlock?"by_block":color.IsByAci?"aci":color.IsByColor?"true_color":color.ColorMethod.ToString(),aci=color.IsByAci?(int?)color.ColorIndex:null,rgb=color.IsByColor?new int[]{color.Red,color.Green,color.Blue}:null};
 internal static (string Kind,JsonElement Value)Active(Hatch hatch,Action cancel,Transaction? tr=null){
  // The exact type test rejects subclasses of Hatch.
  cancel();Need(hatch.GetType()==typeof(Hatch),"Select an exact native Hatch.","UNSUPPORTED_ENTITY_TYPE");
  if(hatch.HatchObjectType==HatchObjectType.GradientObject){
   // If the object type and the gradient flag disagree, the read fails rather than picking one.
   Need(hatch.IsGradient,"Native Hatch object type and active gradient flag disagree.","OBJECT_READ_FAILED");var stops=hatch.GetGradientColors();Need(stops!=null,"Native gradient color array is unavailable.","OBJECT_READ_FAILED");
   var annotations=new System.Collections.Generic.List<object>();long bytes=1024;
   try{
     // bytes starts at 1024 for the other gradient fields, and each stop adds its serialized
     // length plus one for a separator. A 60-byte stop takes it to 1085. The read fails once the
     // total passes 8 MiB.
     foreach(var stop in stops){cancel();var color=stop.Color;Need(color!=null,"Native gradient stop color is unavailable.","OBJECT_READ_FAILED");var value=new{value=Single(stop.Value),color=Color(color)};bytes+=JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length+1;Need(bytes<=8388608L,"Native gradient color array exceeds the actual snapshot-byte budget.","RESPONSE_LIMIT_EXCEEDED");annotations.Add(value);}
     // The running total is only an estimate, so the finished element is measured again. The
     // finally block disposes each distinct non-null stop color once, whether the read succeeded
     // or threw.
     var active=Wire.Element(new{gradient_type=GradientType(hatch.GradientType),gradient_name=hatch.GradientName,angle=Number(hatch.GradientAngle),shift=Single(hatch.GradientShift),one_color_mode=hatch.GradientOneColorMode,shade_tint=Single(hatch.ShadeTintValue),colors=annotations});Bytes(active,8388608,cancel);return("gradient",active);
   }finally{foreach(var color in stops.Select(stop=>stop.Color).Where(color=>color!=null).Distinct(ReferenceEqualityComparer.Instance))((IDisposable)color).Dispose();}}
  Need(hatch.HatchObjectType is HatchObjectType.HatchObject&&!hatch.IsGradient,"Unknown native Hatch fill type.","UNSUPPORTED_HATCH_CONTENT");
  // Solid fills carry no angle, scale or definitions, so only name and type are returned.
  if(hatch.IsSolidFill)return("solid",Wire.Element(new{pattern_name=hatch.PatternName,pattern_type=PatternType(hatch.PatternType)}));
  // Dashes are budgeted like gradient stops: 1024 bytes up front, each value's length plus one,
  // and 128 more per definition, all capped at 8 MiB. A negative count counts as a failed read.
  var definitions=new System.Collections.Generic.List<object>();var count=hatch.NumberOfPatternDefinitions;long patternBytes=1024;Need(count>=0,"Native pattern returned a negative definition count.","OBJECT_READ_FAILED");for(var index=0;index<count;index++){cancel();var pattern=hatch.GetPatternDefinitionAt(index);var dashes=pattern.GetDashes();var nativeValues=new System.Collections.Generic.List<double>();for(var dash=0;dash<dashes.Count;dash++){cancel();var value=Number(dashes[dash]);patternBytes+=JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length+1;Need(patternBytes<=8388608L,"Native pattern exceeds actual snapshot bytes.","RESPONSE_LIMIT_EXCEEDED");nativeValues.Add(value);}var annotation=new{angle=Number(pattern.Angle),base_point=new[]{Number(pattern.BaseX),Number(pattern.BaseY)},offset=new[]{Number(pattern.OffsetX),Number(pattern.OffsetY)},dashes=nativeValues};patternBytes+=128;Need(patternBytes<=8388608L,"Native pattern exceeds actual snapshot bytes.","RESPONSE_LIMIT_EXCEEDED");definitions.Add(annotation);}
  var pattern_active=Wire.Element(new{pattern_type=PatternType(hatch.PatternType),pattern_name=hatch.PatternName,angle=Number(hatch.PatternAngle),scale=Number(hatch.PatternScale),origin_ocs=new[]{Number(hatch.Origin.X),Number(hatch.Origin.Y)},pattern_double=hatch.PatternDouble,spacing=Number(hatch.PatternSpace),definitions=definitions});Bytes(pattern_active,8388608,cancel);return("pattern",pattern_active);
 }
 /// <summary>
 /// A caller that already read the fill passes it as observed, so it is not read twice.
 /// </summary>
 internal static Snapshot Capture(Hatch hatch,Database db,Transaction tr,Action cancel,(string Kind,JsonElement Value)? observed=null){
  // The payload lists exactly the boundary and fill fields that the token covers.
  Need(hatch.Annotative!=AnnotativeStates.True,"Annotative fill changes require their owning context adapter.","UNSUPPORTED_HATCH_CONTENT");var boundary=CadHatchEditingReader.CaptureFillBoundary(hatch,db,tr,cancel);var active=observed??Active(hatch,cancel,tr);var payload=new{boundary.Identity,boundary.Geometry.Preserved,boundary.Sources,boundary.Origin,boundary.HatchStyle,active.Kind,active.Value};Bytes(payload,8388608,cancel);
  // The token is the uppercase hex SHA-256 of the payload, so a change to any listed field gives a
  // new token.
  return(new Snapshot(boundary,active.Kind,active.Value,Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload,Wire.Json)))));
 }
 /// <summary>
 /// Returns either the observation or a "code: message" string.
 /// </summary>
 internal static (object? Value,string? Error)TryRead(Hatch hatch,Action cancel){
  try{cancel();var active=Active(hatch,cancel);string? editingContextError=null;string? token=null;string[]? sources=null;
   // Editing-context failures, including a hatch with no database, still return the fill. The
   // reason goes in editing_unavailable_reason, and the token and source handles stay null.
   try{var db=hatch.Database;Need(db!=null,"Editing requires this Hatch's current resident document.","UNSUPPORTED_HATCH_CONTENT");using(var tr=db.TransactionManager.StartTransaction()){var snapshot=Capture(hatch,db,tr,cancel,active);token=snapshot.Token;sources=snapshot.Boundary.Geometry.SourceHandles;}}catch(OperationCanceledException){throw;}catch(DomainException ex){editingContextError=ex.Error.code+": "+ex.Error.message;}catch(Exception ex){editingContextError="Fill editing metadata unavailable: "+ex.GetType().Name;}
   // The whole observation must fit 229376 bytes (224 KiB), well below the 8 MiB inner budgets.
   var observation=new ReadValue(active.Kind,hatch.HatchObjectType.ToString(),active.Value,token,sources,editingContextError,"complete_active_native_stored_fill; no_color_evaluation_or_generated_line_read");Bytes(observation,229376,cancel);return(observation,null);
  }catch(OperationCanceledException){throw;}catch(DomainException ex){return(null,ex.Error.code+": "+ex.Error.message);}catch(Exception ex){return(null,"Native active fill unavailable: "+ex.GetType().Name);}
 }
 internal sealed record Snapshot(CadHatchEditingReader.FillBoundary377 Boundary,string Kind,JsonElement Active,string Token);
 /// <summary>
 /// Holds the fill from Active and, when the editing context could be read, the token and source
 /// handles from Capture.
 /// </summary>
 internal sealed record ReadValue(string fill_kind,string native_object_type,JsonElement active_fill,string? fill_token,string[]? source_handles,string? editing_unavailable_reason,string observation_scope);
}
