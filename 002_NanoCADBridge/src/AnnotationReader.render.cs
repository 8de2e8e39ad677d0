/*
 * Turns native multileaders, hatches and tables into anonymous objects for the JSON response, each
 * kept within a fixed UTF-8 byte budget. While reading repeated geometry it keeps a running size
 * estimate and throws RESPONSE_LIMIT_EXCEEDED as soon as that estimate passes the budget. Optional
 * detail from helper readers is then attached through a local Sig builder. When the serialized
 * whole is too large, these parts are replaced by null plus a reason, in a fixed order. A final
 * check throws if the base geometry alone still does not fit. Non-finite coordinates fail with
 * OBJECT_READ_FAILED instead of being emitted.
 */
using NanoCAD.Contracts;
using System.Text.Json;
namespace NanoCADBridge;
internal static class AnnotationReader {
 /// <summary>
 /// Budget in UTF-8 bytes as written by Wire.Json; it bounds both the running estimates and the
 /// final serialized result.
 /// </summary>
 private const long MaxResponseBytes=237568;
 /// <summary>
 /// N rejects NaN and infinities; P and V pass every component of a point or vector through it, so
 /// one bad coordinate fails the whole read.
 /// </summary>
 private static double N(double n){ if(!double.IsFinite(n)) throw new DomainException("OBJECT_READ_FAILED","Non-finite annotation geometry."); return n; } private static double[] P(Teigha.Geometry.Point3d p)=>new[]{N(p.X),N(p.Y),N(p.Z)}; private static double[] V(Teigha.Geometry.Vector3d v)=>new[]{N(v.X),N(v.Y),N(v.Z)};
 private static void Bytes(long bytes){ if(bytes>MaxResponseBytes) throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Stored annotation detail exceeds the actual response-byte budget; no element-count truncation occurred."); }
 /// <summary>
 /// Measures a value as the response serializer would write it, so every check compares real byte
 /// sizes rather than element counts.
 /// </summary>
 private static int StoredBytes(object value)=>JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length;
 /// <summary>
 /// Checks one string on its own against the full budget, not against the running total; callers
 /// add its serialized size to their total separately.
 /// </summary>
 private static string T(string value){Bytes(System.Text.Encoding.UTF8.GetByteCount(value));return value;}
 public static object Leader(Teigha.DatabaseServices.MLeader leader,EntitySummary summary,System.Threading.CancellationToken cancel){
  var indexes=leader.GetLeaderIndexes();
  var lines=new System.Collections.Generic.List<object>();
  // Starts at 1024 to reserve room for the fixed fields. Each vertex adds its serialized size plus
  // one separator byte, and each line adds 96 for its wrapper. For example, one line with 3
  // vertices of 30 bytes each reaches 1024+93+96=1213.
  long bytes=1024;
  foreach(int li in indexes){ cancel.ThrowIfCancellationRequested();
   // The budget is checked after every vertex, so an oversized leader fails before its whole
   // vertex list is built.
   foreach(int line in leader.GetLeaderLineIndexes(li)){ int count=leader.VerticesCount(line); if(count<0) throw new DomainException("INVALID_GEOMETRY","Native leader returned a negative vertex count."); var points=new System.Collections.Generic.List<double[]>(); for(int i=0;i<count;i++){cancel.ThrowIfCancellationRequested();var point=P(leader.GetVertex(line,i));bytes+=StoredBytes(point)+1;Bytes(bytes);points.Add(point);} bytes+=96;Bytes(bytes); lines.Add(new{leader_index=li,line_index=line,vertices=points}); }
  }
  // Content type is matched by its enum name; any other type leaves contents, plain_text,
  // content_location and block_ref null.
  var contentType=leader.ContentType.ToString(); string? contents=null, plain=null; double[]? location=null; EntityRef? block=null;
  // The MText object is disposed after reading; the text location is still reported when MText is
  // null.
  if(contentType=="MTextContent") using(var text=leader.MText){ if(text!=null){contents=T(text.Contents);plain=MTextContent.PlainText(contents!);} location=P(leader.TextLocation); }
  else if(contentType=="BlockContent"){ var bid=leader.BlockContentId; if(!bid.IsNull) block=new(summary.@ref.bridge_instance_id,summary.@ref.document_id,Validation.NormalizeHandle(bid.Handle.ToString())); location=P(leader.BlockPosition); }
  cancel.ThrowIfCancellationRequested();
  // Each optional reader returns a value or a reason string and receives the cancellation check as
  // a callback.
  var (style,styleReason)=CadMLeaderStyleWriter337.TryReadLeaderProperties(leader,summary,cancel.ThrowIfCancellationRequested);
  var editing=CadMLeaderGeometry388.TryRead(leader,cancel.ThrowIfCancellationRequested);
  var instance=CadMLeaderInstance442.TryRead(leader,cancel.ThrowIfCancellationRequested);
  // Sig rebuilds the whole object from the current parts, so each downgrade below swaps one part
  // and re-measures everything.
  object Sig(object? styleDetails,string? reasonText)=>new{annotation_kind="MLeader",content_type=contentType,contents,plain_text=plain,content_location=location,block_ref=block,normal=V(leader.Normal),line_type=leader.LeaderLineType.ToString(),lines=lines,style=styleDetails,style_unavailable_reason=reasonText,leader_editing=editing.Item1,leader_editing_unavailable_reason=editing.Item2,instance_editing=instance.Item1,instance_editing_unavailable_reason=instance.Item2};
  var result=Sig(style,styleReason);
  // Downgrade order: native instance state is dropped first, then style, then leader editing.
  if(StoredBytes(result)>MaxResponseBytes&&instance.Item1 is not null){instance=(null,"RESPONSE_LIMIT_EXCEEDED: Optional native callout instance state exceeds the containing response; base geometry is retained.");result=Sig(style,styleReason);}
  if(StoredBytes(result)>MaxResponseBytes&&style is not null){result=Sig(null,"RESPONSE_LIMIT_EXCEEDED: Stored leader geometry fits, but additional style metadata exceeds the actual response-byte budget.");}
  // Rebuilding with style restores the style metadata, since the earlier step did not clear the
  // style variable; style is dropped again only if the result still does not fit.
  if(StoredBytes(result)>MaxResponseBytes&&editing.Item1 is not null){editing=(null,"RESPONSE_LIMIT_EXCEEDED: Optional complete native leader token/layout exceeds the containing response; legacy leader geometry is retained.");result=Sig(style,styleReason);if(StoredBytes(result)>MaxResponseBytes&&style is not null)result=Sig(null,"RESPONSE_LIMIT_EXCEEDED: Additional style metadata exceeds the actual response-byte budget.");}
  // If the base geometry alone still exceeds the budget, this throws instead of returning a
  // truncated object.
  Bytes(StoredBytes(result));return result;
 }
 public static object HatchGeometry(Teigha.DatabaseServices.Hatch hatch,System.Threading.CancellationToken cancel,bool includeEditing=true){
  // complete turns false if any loop's boundary could not be read completely; the running estimate
  // starts at 1024 as in Leader.
  int n=hatch.NumberOfLoops; if(n<0)throw new DomainException("INVALID_GEOMETRY","Native hatch returned a negative loop count."); var loops=new System.Collections.Generic.List<object>(); long bytes=1024; bool complete=true;
  // Associated object ids become normalized handles, and a null id stays in place as null so
  // positions match the native list.
  for(int i=0;i<n;i++){cancel.ThrowIfCancellationRequested();var loop=hatch.GetLoopAt(i);var boundary=HatchLoopGeometry.Read(loop,cancel);complete&=boundary.Complete;using var ids=hatch.GetAssociatedObjectIdsAt(i);var assoc=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Teigha.DatabaseServices.ObjectId>(ids),id=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString())));var item=new{loop_type=loop.LoopType.ToString(),boundary_kind=boundary.Kind,vertices=boundary.Vertices,curves_ocs=boundary.Curves,associated_handles=assoc};bytes+=StoredBytes(item)+1;Bytes(bytes);loops.Add(item);} 
  (object? details,string? reason,var editing)=includeEditing?CadHatchEditingReader.TryRead(hatch,cancel.ThrowIfCancellationRequested):default;
  var (fill,fillReason)=includeEditing?CadHatchFillReader377.TryRead(hatch,cancel.ThrowIfCancellationRequested):default;
  // Gradient hatches report null for all pattern fields.
  bool gradient=hatch.HatchObjectType==Teigha.DatabaseServices.HatchObjectType.GradientObject;
  object Sig(object? editingDetails,string? editingReason,object? fillDetails,string? fillText)=>new{annotation_kind="Hatch",pattern_name=gradient?null:T(hatch.PatternName),pattern_type=gradient?null:hatch.PatternType.ToString(),pattern_angle_radians=gradient?null:(double?)N(hatch.PatternAngle),pattern_scale=gradient?null:(double?)N(hatch.PatternScale),pattern_double=gradient?null:(bool?)hatch.PatternDouble,associative=hatch.Associative,pattern_space=editing?.Space,origin_ocs=new[]{N(hatch.Origin.X),N(hatch.Origin.Y)},hatch_style=CadHatchEditingReader.Style(hatch.HatchStyle),normal=V(hatch.Normal),elevation=N(hatch.Elevation),boundary_complete=complete,loops=loops,editing=editingDetails,editing_unavailable_reason=editingReason,fill_editing=fillDetails,fill_editing_unavailable_reason=fillText};
  var result=Sig(details,reason,fill,fillReason);
  // Fill details are dropped first. If the result is still too large, hatch-edit details and fill
  // are both dropped, while pattern_space from the editing reader stays.
  if(StoredBytes(result)>MaxResponseBytes&&fill is not null)result=Sig(details,reason,null,"RESPONSE_LIMIT_EXCEEDED: Complete active fill details exceed the actual response-byte budget; no partial colors/token are published.");
  if(StoredBytes(result)>MaxResponseBytes&&details is not null)result=Sig(null,"RESPONSE_LIMIT_EXCEEDED: Stored loops fit, but additional hatch-edit metadata exceeds the actual response-byte budget.",null,"RESPONSE_LIMIT_EXCEEDED: Complete fill details exceed the actual response-byte budget.");
  Bytes(StoredBytes(result));return result;
 }
 public static object TableGeometry(Teigha.DatabaseServices.Table table,System.Threading.CancellationToken cancel){
  int rows=table.Rows.Count,columns=table.Columns.Count;if(rows<0||columns<0)throw new DomainException("INVALID_GEOMETRY","Native table returned negative dimensions.");
  var cells=new System.Collections.Generic.List<object>();long bytes=1024;
  // The transaction spans the field cache reads and is disposed when the method returns.
  using(var tr=((Teigha.DatabaseServices.DBObject)table).Database.TransactionManager.StartTransaction()){
   for(int r=0;r<rows;r++)for(int c=0;c<columns;c++){cancel.ThrowIfCancellationRequested();int count=table.Cells[r,c].Contents.Count;if(count<0)throw new DomainException("INVALID_GEOMETRY","Native table returned a negative content count.");var fragments=new System.Collections.Generic.List<string>();var indexed=new System.Collections.Generic.List<object>();for(int i=0;i<count;i++){
     // Block contents skip the field lookup. Otherwise a non-null field id makes the text come
     // from that field's existing cache instead of the table's stored text.
     var type=table.GetContentTypes(r,c,i);var fieldId=type==Teigha.DatabaseServices.CellContentTypes.Block?Teigha.DatabaseServices.ObjectId.Null:table.GetFieldId(r,c,i);var field=fieldId.IsNull?null:CadTableFieldCache365.Read(table,fieldId,tr,cancel.ThrowIfCancellationRequested,null);
     // Each fragment and its observation record are charged separately, each with one separator
     // byte; each cell then adds 64 for its wrapper.
     var text=T(field is null?table.GetTextString(r,c,i):field.Text);bytes+=StoredBytes(text)+1;Bytes(bytes);fragments.Add(text);var field_value=new{content_index=i,text_source=field is null?"native_Table_stored_text":"actual_native_Field_existing_cache; no_Table_value_or_text_expression_getter; no_evaluation_requested",text_unavailable_reason=field?.TextReason};bytes+=StoredBytes(field_value)+1;Bytes(bytes);indexed.Add(field_value);
    }bytes+=64;Bytes(bytes);cells.Add(new{row=r,column=c,fragments=fragments,text_observations=indexed});}
   // Row heights and column widths pass through N, so any non-finite size fails the read.
   double[] rowHeights=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,rows),i=>N(table.RowHeight(i))));double[] columnWidths=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,columns),i=>N(table.ColumnWidth(i))));
   var position=P(table.Position);var direction=V(table.Direction);var normal=V(table.Normal);double width=N(table.Width),height=N(table.Height);
   var (contents,contentsReason)=CadTableContentsReader364.TryRead(table,cancel.ThrowIfCancellationRequested);var (cellEditing,cellEditingReason)=CadTableEditingReader.TryRead(table,cancel.ThrowIfCancellationRequested);
   object Sig(object? d,string? reasonText,object? indexed,string? indexedText)=>new{annotation_kind="Table",position=position,direction=direction,normal=normal,width=width,height=height,rows=rows,columns=columns,row_heights=rowHeights,column_widths=columnWidths,cells=cells,content_scope="stored_scalar_text_and_existing_native_Field_text_cache; missing_cache_explicit; no_expression_evaluation_or_data_link_refresh",editing=d,editing_unavailable_reason=reasonText,contents_editing=indexed,contents_editing_unavailable_reason=indexedText};
   var result=Sig(cellEditing,cellEditingReason,contents,contentsReason);
   // Contents editing is dropped first. If the result is still too large, cell editing and
   // contents editing are both dropped.
   if(StoredBytes(result)>MaxResponseBytes&&contents is not null)result=Sig(cellEditing,cellEditingReason,null,"RESPONSE_LIMIT_EXCEEDED: Stored contents plus indexed edit metadata exceed actual response-byte budget; no partial contents token is published.");
   if(StoredBytes(result)>MaxResponseBytes&&cellEditing is not null)result=Sig(null,"RESPONSE_LIMIT_EXCEEDED: Stored contents fit, but additional cell-edit metadata exceeds the actual response-byte budget.",null,"RESPONSE_LIMIT_EXCEEDED: Indexed edit metadata exceeds actual response-byte budget.");
   Bytes(StoredBytes(result));return result;
  }
 }
}
