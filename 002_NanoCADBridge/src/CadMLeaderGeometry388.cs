/*
 * Reads a straight, XY-plane, MText-content multileader into a JSON-backed snapshot of its
 * content, per-line styles, vertices, observed layout and display properties, and edits chosen
 * vertices of one leader line in place. TryRead turns that snapshot into a token. Preview and
 * Apply re-check ownership, re-capture state and require the edit's expected token to match before
 * running the vertex edit, Preview on a detached clone and Apply on the resident entity. After
 * each edit the geometry is read again: changes to content, display, topology or requested points
 * are rejected, while drift of unselected vertices or text layout becomes warnings. Snapshots and
 * outputs are checked against serialized-size limits, and the cancel callback runs inside each
 * long loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using TGeometry = Teigha.Geometry;
using static NanoCADBridge.NativeOwnedMetadata;
namespace NanoCADBridge;
static class CadMLeaderGeometry388
{ const string Warning="NATIVE_MLEADER_GEOMETRY_NON_DRIVING: Native leader vertices were edited in place; no source/dimension/sketch association was created. Read native layout and inspect callout placement. Undo/recovery is not guaranteed.";
 /// <summary>
 /// Guard helper: a false condition throws a DomainException carrying the given error code. The
 /// attribute lets the compiler treat the condition as true after the call.
 /// </summary>
 static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool yes,string message,string code="UNSUPPORTED_MLEADER_GEOMETRY"){if(!yes)throw new DomainException(code,message);}
 /// <summary>
 /// A null ObjectId maps to JSON null rather than a handle string, so absent linetypes, styles or
 /// dictionaries serialize as null.
 /// </summary>
 static string Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
 /// <summary>
 /// Compares serialized JSON text exactly, so equal values written with different formatting or
 /// property order count as different.
 /// </summary>
 static bool Same(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
 /// <summary>
 /// Validates and converts a WCS point. X and Y must be finite and within 1e9 in magnitude, and Z
 /// must lie within the point-equality tolerance of zero. Any vertex or text location off the Z=0
 /// plane therefore fails with INVALID_GEOMETRY.
 /// </summary>
 static double[] P(Point3d p){Need(double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z)&&Math.Abs(p.X)<=1000000000&&Math.Abs(p.Y)<=1000000000&&Math.Abs(p.Z)<=TGeometry.Tolerance.Global.EqualPoint,"Leader vertex is outside finite WCS XY/Z0.","INVALID_GEOMETRY");return [p.X,p.Y,p.Z];}
 static Point3d P(double[] p)=>new(p[0],p[1],p[2]);
 static bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=TGeometry.Tolerance.Global.EqualPoint;
 /// <summary>
 /// Parses two stored [x,y,z] arrays back into points and compares them within tolerance rather
 /// than by exact text.
 /// </summary>
 static bool SamePoint(JsonElement a,JsonElement b)=>Near(P(a.EnumerateArray().Select(v=>v.GetDouble()).ToArray()),P(b.EnumerateArray().Select(v=>v.GetDouble()).ToArray()));
 /// <summary>
 /// Display snapshot that must be identical before and after an edit: layer, linetype, colour index
 /// and stored entity properties.
 /// </summary>
 static JsonElement Display(MLeader source)=>Wire.Element(new{layer=Id(source.LayerId),line_type=Id(source.LinetypeId),color_index=source.ColorIndex,properties=EntityAdapter.StoredProperties(source)});
 internal static Geometry CaptureGeometry(MLeader leader,Action cancel)
 { cancel();Need(leader.GetType()==typeof(MLeader)&&leader.ContentType==ContentType.MTextContent&&!leader.HasFields&&!leader.EnableAnnotationScale,"Select an ordinary exact non-annotative MText-content MLeader without Fields.");
   Need(leader.LeaderLineType==LeaderType.StraightLeader&&leader.Normal.IsEqualTo(Vector3d.ZAxis,TGeometry.Tolerance.Global),"This native vertex route requires straight WCS XY leader geometry.","OUT_OF_SCOPE");
   using var text=CadAnnotationTransformEditor.OwnedText(leader);
   // Both text locations go through P only for validation; their arrays are discarded.
   Need(text!=null&&!text.HasFields&&text.ColumnType==ColumnType.NoColumns,"Field or column-layout content requires its owning adapter.");Need(text.Normal.IsEqualTo(Vector3d.ZAxis,TGeometry.Tolerance.Global),"Native embedded text is outside the retained XY plane.","OUT_OF_SCOPE");P(leader.TextLocation);P(text.Location);
   // The leader-index set and line-index set are both created outside the branch loop. Leader
   // indexes must be unique, and line indexes must be unique across all branches, not just within
   // one. The meter adds up the size of each style, vertex and line record against the 8388608
   // limit while reading.
   var lines=new List<MLeaderLineRead388>();var style=new List<object>();var branches=new HashSet<int>();var arrows=new HashSet<int>();var meter=new SerializedCapacity357(8388608,cancel);foreach(int leaderIndex in leader.GetLeaderIndexes()){cancel();Need(leaderIndex>=0&&branches.Add(leaderIndex),"Native branch inventory is invalid.","NATIVE_MLEADER_READ_FAILED");
     // Each line must itself be straight even though the leader as a whole was checked. RGB values
     // are recorded only when the colour is by-colour; otherwise rgb is null.
     foreach(int line in leader.GetLeaderLineIndexes(leaderIndex)){cancel();Need(line>=0&&arrows.Add(line),"Native line inventory is invalid.","NATIVE_MLEADER_READ_FAILED");var t=leader.GetLeaderLineType(line);Need(t==LeaderType.StraightLeader,"This ordinary straight leader route does not edit a source with spline/non-line native per-line overrides.","OUT_OF_SCOPE");using var color=leader.GetLeaderLineColor(line);var arrowSize=leader.GetArrowSize(line);Need(double.IsFinite(arrowSize),"Native per-line arrow size is nonfinite.","INVALID_GEOMETRY");var lineStyle=new{leader_line_index=line,line_type=t.ToString(),line_type_id=Id(leader.GetLeaderLineTypeId(line)),line_weight_enumeration=(int)leader.GetLeaderLineWeight(line),color=new{method=color.ColorMethod.ToString(),index=color.ColorIndex,rgb=color.IsByColor?new int[]{color.Red,color.Green,color.Blue}:null},arrowhead_size=arrowSize,arrowhead_id=Id(leader.GetArrowSymbolId(line))};
       // Every line needs at least two vertices, and each vertex is compared with the one before
       // it. For example, (0,0,0) followed by (0,0,0) fails at i=1 as DEGENERATE_GEOMETRY.
       meter.Add(lineStyle);style.Add(lineStyle);int count=leader.VerticesCount(line);Need(count>=2,"Native straight leader line requires at least two vertices.","INVALID_GEOMETRY");var vertices=new List<double[]>();for(int i=0;i<count;i++){cancel();var v=P(leader.GetVertex(line,i));meter.Add(v);if(i>0)Need(!Near(P(vertices[i-1]),P(v)),"Native leader segment is collapsed.","DEGENERATE_GEOMETRY");vertices.Add(v);}var item=new MLeaderLineRead388(leaderIndex,line,vertices.ToArray());meter.Add(item);lines.Add(item);}}
   Need(lines.Count>0,"Native MLeader has no editable line.","NATIVE_MLEADER_READ_FAILED");
   // Dropping normal, direction and attachment from the embedded-text snapshot keeps those fields
   // out of the content comparison made after an edit.
   var embedded=JsonNode.Parse(JsonSerializer.Serialize(CadMLeaderStyleWriter337.EmbeddedText(text,cancel),Wire.Json))!.AsObject();embedded.Remove("normal");embedded.Remove("direction");embedded.Remove("attachment");
   var op=new Geometry(
     Wire.Element(new{content_type=leader.ContentType.ToString(),text=text.Contents,mleader_style_id=Id(leader.MLeaderStyle),text_style_id=Id(text.TextStyleId),text_height=text.TextHeight,head_style_id=Id(leader.ArrowSymbolId),effective_geometry=CadMLeaderStyleWriter337.Effective(leader,cancel),line_styles=style,embedded_text=embedded}),
     lines.ToArray(),CadMLeaderStyleConsumerLayout349.Capture(leader,text,cancel),Display(leader));
   // The assembled record is checked as a whole, on top of the per-item meter above.
   SerializedCapacity357.Check(op,8388608,cancel);return op;
 }
 internal static JsonElement Metadata(MLeader source,Transaction tr,Action cancel)
 {using ResultBuffer? buffer=source.XData;using var persistent=source.GetPersistentReactorIds();var budget=new SerializedCapacity357(8388608,cancel);var persistentValues=new List<string>();foreach(ObjectId id in persistent){cancel();var item=Id(id);budget.Add(item);persistentValues.Add(item);}
  // XData is serialized through Buffer only when present; each value it emits is charged to the
  // budget.
  var owned=Wire.Element(new{id=Id(source.ObjectId),owner_id=Id(source.OwnerId),type=source.GetType().FullName,extension_dictionary_id=Id(source.ExtensionDictionary),fields_present=source.HasFields,annotative=source.Annotative.ToString(),buffer=buffer==null?null:Buffer(buffer,cancel,value=>budget.Add(value),"buffer"),persistent_reactor_ids=persistentValues});
  // Owned data and extension dictionaries form the metadata that Apply requires to be
  // byte-identical after the edit.
  var result=Wire.Element(new{owned,dictionaries=NativeOwnedMetadata.Capture(source,tr,cancel)});SerializedCapacity357.Check(result,8388608,cancel);return result;
 }
 /// <summary>
 /// Write-admission checks: a live resident object, in the active document, placed directly in the
 /// writable space of its kind.
 /// </summary>
 internal static void Ownership(MLeader source,Transaction tr,Action cancel)
 {cancel();Need(!source.ObjectId.IsNull&&source.ObjectId.IsValid&&!source.ObjectId.IsErased&&!source.ObjectId.IsEffectivelyErased,"Expected live resident MLeader.","OBJECT_NOT_FOUND");var database=source.Database;Need(Application.DocumentManager.MdiActiveDocument?.Database==database,"Native leader document is not active.","DOCUMENT_CONTEXT_MISMATCH");
  // RequireSpace classifies the owner, and RequireWriteSpace for that kind must return the same
  // owner. The leader style must be an exact MLeaderStyle owned by this database's multileader
  // style dictionary, with no '|' in its name.
  var scope=CadBlockSpace.RequireSpace(database,tr,source.OwnerId);Need(CadBlockSpace.RequireWriteSpace(database,tr,scope.Kind,cancel)==source.OwnerId,"Leader is outside active ordinary Model/Paper.","OUT_OF_SCOPE");CadAnnotationTransformEditor.CheckSource(source,tr,cancel);Need(!source.MLeaderStyle.IsNull&&tr.GetObject(source.MLeaderStyle,OpenMode.ForRead) is MLeaderStyle style&&style.GetType()==typeof(MLeaderStyle)&&style.OwnerId==database.MLeaderStyleDictionaryId&&!style.Name.Contains('|'),"Foreign/unresolved native leader style requires its owning adapter.","STYLE_UNAVAILABLE");
  // The MText style must resolve to a text style record of this database that is not dependent and
  // has no '|' in its name.
  using var text=CadAnnotationTransformEditor.OwnedText(source);Need(text!=null&&!text.TextStyleId.IsNull&&tr.GetObject(text.TextStyleId,OpenMode.ForRead) is TextStyleTableRecord t&&!t.IsDependent&&!t.Name.Contains('|')&&t.OwnerId==database.TextStyleTableId,"Foreign/unresolved native MText font requires its owning adapter.","STYLE_UNAVAILABLE");
 }
 /// <summary>
 /// Pairs geometry with metadata; the pair is what the token is computed from.
 /// </summary>
 internal static State Capture(MLeader source,Transaction tr,Action cancel){var op=new State(CaptureGeometry(source,cancel),Metadata(source,tr,cancel));SerializedCapacity357.Check(op,8388608,cancel);return op;}
 /// <summary>
 /// Needs an already-open top transaction. The returned read is capped at 237568 serialized bytes,
 /// and a failure becomes the second tuple item instead of an exception.
 /// </summary>
 internal static (MLeaderGeometryRead388? Read,string? Unavailable) TryRead(MLeader source,Action cancel)
 {try{var tr=source.Database.TransactionManager.TopTransaction??throw new DomainException("OBJECT_READ_FAILED","Native leader token requires current read transaction.");var state=Capture(source,tr,cancel);var token=MLeaderGeometryValidation388.Token(state,cancel);var result=new MLeaderGeometryRead388(token,true,state.Geometry.Lines,state.Geometry.Content.GetProperty("line_styles"),state.Geometry.Layout,"Complete actual native branch/line/vertex inventory and observed layout for ordinary straight XY MText leaders. A read token alone does not establish independent ownership or write admission.");SerializedCapacity357.Check(result,237568,cancel);return (result,null);}
   catch(OperationCanceledException){throw;}catch(DomainException e){cancel();return (null,$"{e.Error.code}: {e.Message}");}catch(Teigha.Runtime.Exception e){cancel();return (null,"NATIVE_MLEADER_READ_UNAVAILABLE: "+e.ErrorStatus);}catch(Exception e){cancel();return (null,"NATIVE_MLEADER_READ_UNAVAILABLE: "+e.GetType().Name);}
 }
 /// <summary>
 /// Finds the one line whose leader_line_index matches the edit and checks each requested vertex
 /// index against that line's vertex count.
 /// </summary>
 static MLeaderLineRead388 Selected(Geometry before,MLeaderGeometryEdit388 edit){var target=before.Lines.SingleOrDefault(l=>l.leader_line_index==edit.LeaderLineIndex);Need(target!=null,"Select an actual current native leader_line_index.","MLEADER_LINE_NOT_FOUND");foreach(var v in edit.Vertices)Need(v.Index<target.vertices_wcs.Length,"Selected vertex is absent from current native line.","MLEADER_VERTEX_NOT_FOUND");return target;}
 /// <summary>
 /// Removes each branch's "lines" array so the comparison covers text, dogleg and landing
 /// placement, not vertices already checked elsewhere.
 /// </summary>
 static JsonElement Placement(JsonElement layout){var value=JsonNode.Parse(layout.GetRawText())!.AsObject();foreach(var branch in value["branches"]!.AsArray())branch!.AsObject().Remove("lines");return Wire.Element(value);}
 /// <summary>
 /// Order matters: ownership first, then a fresh capture, whose token must equal the edit's
 /// expected token, then vertex-index selection against that same capture.
 /// </summary>
 static State Prepare(MLeader source,MLeaderGeometryEdit388 edit,Transaction tr,Action cancel){Ownership(source,tr,cancel);var state=Capture(source,tr,cancel);Need(MLeaderGeometryValidation388.Token(state,cancel)==edit.ExpectedGeometryToken,"Native leader content/geometry/owner/layout changed; inspect its current complete token.","GEOMETRY_CHANGED");Selected(state.Geometry,edit);return state;}
 internal static void CheckSource(Entity source,MLeaderGeometryEdit388 edit,Transaction tr,Action cancel){Need(source.GetType()==typeof(MLeader),"Native vertex edit requires an exact MLeader.","UNSUPPORTED_ENTITY_TYPE");Prepare((MLeader)source,edit,tr,cancel);}
 /// <summary>
 /// The last vertex is tracked because editing it is allowed to move TextLocation and reflow
 /// layout.
 /// </summary>
 static string[] Run(MLeader source,Geometry before,MLeaderGeometryEdit388 edit,Action cancel)
 {var target=Selected(before,edit);int last=target.vertices_wcs.Length-1;bool actualEndpoint=edit.Vertices.Any(v=>v.Index==last);
   // Requested vertices are applied with the last vertex moved to the end and the rest in
   // ascending order. For indexes {3,0,2} on a four-vertex line (last=3), the order is 0, 2, 3.
   // Index 0 uses SetFirstVertex, the last index SetLastVertex, and others SetVertex.
   foreach(var item in edit.Vertices.OrderBy(v=>v.Index==last?1:0).ThenBy(v=>v.Index)){cancel();var p=new Point3d(item.PointWcs.X,item.PointWcs.Y,item.PointWcs.Z);if(item.Index==0)source.SetFirstVertex(edit.LeaderLineIndex,p);else if(item.Index==last)source.SetLastVertex(edit.LeaderLineIndex,p);else source.SetVertex(edit.LeaderLineIndex,item.Index,p);}
   // A detached preview clone has a null ObjectId, so graphics are marked modified only for the
   // resident entity.
   cancel();if(!source.ObjectId.IsNull)source.RecordGraphicsModified(true);
   // Content must pass MLeaderTextVerification.Unchanged and display must match exactly. Every old
   // branch/line pair must still exist with the same vertex count.
   var after=CaptureGeometry(source,cancel);Need(MLeaderTextVerification.Unchanged(before.Content,after.Content)&&Same(before.Display,after.Display),"Native vertex edit changed retained text/style/display properties.","NATIVE_MLEADER_GEOMETRY_MISMATCH");Need(before.Lines.Length==after.Lines.Length&&before.Lines.All(old=>after.Lines.Any(current=>current.leader_index==old.leader_index&&current.leader_line_index==old.leader_line_index&&current.vertices_wcs.Length==old.vertices_wcs.Length)),"Native vertex edit changed branch/line/vertex topology.","NATIVE_MLEADER_GEOMETRY_MISMATCH");
   // Each requested point must read back within tolerance at its index on the selected line.
   var afterTarget=Selected(after,edit);foreach(var item in edit.Vertices){cancel();Need(Near(P(afterTarget.vertices_wcs[item.Index]),new Point3d(item.PointWcs.X,item.PointWcs.Y,item.PointWcs.Z)),"A requested native leader vertex did not read back.","NATIVE_MLEADER_GEOMETRY_MISMATCH");}
   // TextLocation may move only when the last vertex was among the requested ones.
   Need(actualEndpoint||SamePoint(before.Layout.GetProperty("text_location"),after.Layout.GetProperty("text_location")),"Arrow/interior-only retarget moved the required retained native TextLocation.","NATIVE_MLEADER_GEOMETRY_MISMATCH");
   // Counts moved vertices that were not requested, on every line, and records the first one
   // found. Requested indexes are skipped only on the edited line.
   int unselectedChanged=0;string? firstUnselected=null;var okEdit=edit.Vertices.Select(v=>v.Index).ToHashSet();foreach(var old in before.Lines){var current=after.Lines.Single(l=>l.leader_line_index==old.leader_line_index);for(int i=0;i<old.vertices_wcs.Length;i++){cancel();if(old.leader_line_index==edit.LeaderLineIndex&&okEdit.Contains(i))continue;if(!Near(P(old.vertices_wcs[i]),P(current.vertices_wcs[i]))){unselectedChanged++;firstUnselected??=$"line {old.leader_line_index}, vertex {i}";}}}
   // The non-driving warning is always first; unselected drift is reported, not rejected.
   var warnings=new List<string>{Warning};if(unselectedChanged>0)warnings.Add($"NATIVE_MLEADER_UNSELECTED_ADJUSTMENT: Native layout adjusted {unselectedChanged} unselected vertex/vertices; first {firstUnselected}. Requested points and retained content/style passed; inspect all actual branches in the next read.");
   // Layout changes with vertex arrays removed are reported, with wording that depends on whether
   // the last endpoint was edited.
   if(!MLeaderTextVerification.Unchanged(Placement(before.Layout),Placement(after.Layout)))warnings.Add($"NATIVE_MLEADER_LAYOUT_ADJUSTMENT: Native text/dogleg/landing layout changed. {(actualEndpoint?"Last-endpoint selection permits this native reflow. ":"TextLocation stayed retained. ")}Read geometry.leader_editing.layout for actual placement; no pixel/layout oracle was imposed.");
   return warnings.ToArray();
 }
 /// <summary>
 /// Only a size check, within 229376 bytes: the result plus warnings and the fixed rollback notice
 /// are measured and then discarded.
 /// </summary>
 static void Output(ModifiedEntities result,string[] warnings,Action cancel)=>SerializedCapacity357.Check(new{result,warnings=warnings.Concat(["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]).ToArray()},229376,cancel);
 /// <summary>
 /// The edit runs on a detached clone, which must first match the source's content, display and
 /// complete vertex arrays. Afterwards the source's token must be unchanged.
 /// </summary>
 internal static void Preview(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,Action cancel)
 {var edit=(MLeaderGeometryEdit388)args.Operations.Single();var source=(MLeader)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead);var before=Prepare(source,edit,tr,cancel);using var detached=CadContourBudget344.Detached(source);var detachedAfter=CaptureGeometry((MLeader)detached,cancel);Need(MLeaderTextVerification.Unchanged(before.Geometry.Content,detachedAfter.Content)&&Same(before.Geometry.Display,detachedAfter.Display)&&MLeaderTextVerification.Unchanged(Wire.Element(before.Geometry.Lines),Wire.Element(detachedAfter.Lines)),"Detached native leader did not retain the source content/style/display and complete native vertex geometry for preview.","UNSAFE_NATIVE_CLONE");var warnings=Run((MLeader)detached,before.Geometry,edit,cancel);Output(Result(args,edit),warnings,cancel);var source2=Capture(source,tr,cancel);Need(MLeaderGeometryValidation388.Token(before,cancel)==MLeaderGeometryValidation388.Token(source2,cancel),"Native preview changed its resident source.","NATIVE_MLEADER_GEOMETRY_MISMATCH");
 }
 /// <summary>
 /// Reports the one edited handle as committed, with rollback marked not_guaranteed.
 /// </summary>
 static ModifiedEntities Result(ModifyArguments args,MLeaderGeometryEdit388 edit)=>new(args.OperationId,"committed",false,[new(args.BridgeId,args.DocumentId,edit.Handles[0])],[],[],[],"not_guaranteed");
 internal static ModifiedEntities Apply(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,WriteJob job,List<string>? warnings)
 {var edit=(MLeaderGeometryEdit388)args.Operations.Single();var source=(MLeader)tr.GetObject(resolved.Sources[edit.Handles[0]],OpenMode.ForRead);Need(source.OwnerId==resolved.Model&&CadBlockSpace.RequireWriteSpace(source.Database,tr,args.TargetSpace,job.CheckCancellation)==resolved.Model,"Native leader differs from requested active space.","OUT_OF_SCOPE");
  // The output size is checked once with no warnings before UpgradeOpen and again after the edit.
  // Metadata must be identical after the run, and run warnings are appended to the caller's list
  // when one is given.
  var before=Prepare(source,edit,tr,job.CheckCancellation);var result=Result(args,edit);Output(result,[],job.CheckCancellation);source.UpgradeOpen();var run=Run(source,before.Geometry,edit,job.CheckCancellation);var after=Capture(source,tr,job.CheckCancellation);Need(Same(before.Metadata,after.Metadata),"Native edit changed root/owner/owned application data.","NATIVE_MLEADER_GEOMETRY_MISMATCH");Output(result,run,job.CheckCancellation);warnings?.AddRange(run);return result;
 }
 /// <summary>
 /// Geometry snapshot: retained content JSON, per-line vertex reads, observed layout JSON and
 /// display JSON.
 /// </summary>
 internal sealed record Geometry(JsonElement Content,MLeaderLineRead388[] Lines,JsonElement Layout,JsonElement Display);
 /// <summary>
 /// Full state hashed into the geometry token: the geometry snapshot plus owned and dictionary
 /// metadata.
 /// </summary>
 internal sealed record State(Geometry Geometry,JsonElement Metadata);
}
