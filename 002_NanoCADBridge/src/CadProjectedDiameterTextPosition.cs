/*
 * Moves the text labels of existing paper-space diameter dimensions that are linked to a projected
 * view circle, while keeping the DWG dimension and its matching Multicad dimension in step.
 * Prepare runs Read on each requested handle. Read validates the association, both anchors, the
 * measurement and the current label position, and captures a JSON witness of everything the move
 * must leave unchanged. Execute needs Prepare's targets. It writes every position in one
 * transaction, commits, then re-reads each handle in a second transaction. It requires the witness
 * to be identical and the Multicad dimension to report the new manual position.
 */
using System.Reflection;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
static class CadProjectedDiameterTextPosition{internal static bool Candidate(ModifyArguments args)=>args.TargetSpace=="paper"&&args.Operations.Any(x=>x is SetDimensionTextPositionSpec);
 static void Need(bool valid,string message){if(!valid)throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT",message,false);}
 /// <summary>
 /// Returns null when the handle is not a Dimension owned by the resolved paper space or its
 /// binding is not a DiametricDimension, so Prepare skips it. Once a diameter is found, any failed
 /// condition below throws instead.
 /// </summary>
 static Target? Read(EntityRef reference,Database db,Transaction tx,ObjectId space,Action check){check();var id=CadStructureWriter.Find(db,reference.handle);if(tx.GetObject(id,OpenMode.ForRead) is not Dimension meta||meta.OwnerId!=space)return null;using var binding=CadNativeDimensionBinding357.Bind(meta);if(binding.Value is not DiametricDimension native)return null;
   // The Multicad side is used only when the active Multicad document and this database refer to
   // the same file, compared as full paths ignoring case.
   var mcDoc=Multicad.DatabaseServices.McDocument.ActiveDocument;if(mcDoc==null||mcDoc.ID.IsNull||string.IsNullOrWhiteSpace(mcDoc.Path)||string.IsNullOrWhiteSpace(db.Filename)||!string.Equals(Path.GetFullPath(mcDoc.Path),Path.GetFullPath(db.Filename),StringComparison.OrdinalIgnoreCase))return null;
   // The Multicad ID derived from the DWG handle must resolve back to a diametral dimension with
   // that same ID.
   var mcId=Multicad.McObjectId.FromHandle(native.Handle.Value,mcDoc.ID);if(mcId.IsNull||mcId.GetObject() is not Multicad.Dimensions.McDiametralDimension mc||mc.ID!=mcId)return null;
   var summary=new EntitySummary(reference,"Dimension","DIMENSION",null,"paper","geometry");var associationObject=CadProjectedDimensionAssociationReader.ReadLoaded(native,summary,check,false,false);
   if(associationObject==null)return null;var association=Wire.Element(associationObject);Need(native.Dimtmove==2,"An existing projected diameter requires effective DIMTMOVE=2 to move its label.");
   // The label must carry no fields, lie flat in the Z-axis plane at zero elevation, and hold
   // plain text.
   Need(!native.HasFields&&native.Normal==Vector3d.ZAxis&&native.Elevation==0&&DimensionTextContent.IsPlain(native.DimensionText,256),"Choose a plain projected diameter in the active paper plane.");
   var layer=(LayerTableRecord)tx.GetObject(native.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsDependent,"The projected diameter's local layer must allow edits.");
   Need(association.ValueKind==JsonValueKind.Object&&association.GetProperty("links_complete").GetBoolean()&&association.GetProperty("active").GetBoolean()&&association.GetProperty("dimension_mc_id").GetString()==mcId.ToString(),"The selected diameter has no complete current stored view association.");
   // The association must have exactly one link, with one source reference and a numeric circle
   // marker.
   var links=association.GetProperty("links");Need(links.GetArrayLength()==1&&links[0].GetProperty("healthy").GetBoolean()&&links[0].GetProperty("auto_update_enabled").GetBoolean()&&links[0].GetProperty("source_refs").GetArrayLength()==1&&links[0].GetProperty("source_gs_marker").ValueKind==JsonValueKind.Number,"The existing diameter requires one healthy updating view, local solid and stored circle marker.");
   var anchors=association.GetProperty("anchors").EnumerateArray().Where(a=>!a.GetProperty("is_null").GetBoolean()).ToArray();var link=links[0];var marker=link.GetProperty("source_gs_marker").GetInt32();
   // Of the non-null anchors, exactly two must remain, in slot order 0 then 1. Both must come from
   // the link's view on the link's circle marker.
   Need(anchors.Length==2&&anchors[0].GetProperty("slot").GetInt32()==0&&anchors[1].GetProperty("slot").GetInt32()==1&&anchors.All(a=>a.GetProperty("source_mc_id").GetString()==link.GetProperty("view_mc_id").GetString()&&a.GetProperty("gs_marker").GetInt32()==marker&&a.GetProperty("parameter").ValueKind==JsonValueKind.Number&&a.GetProperty("evaluated_point_wcs").ValueKind==JsonValueKind.Array),"Both measured diameter endpoints must resolve on the same projected circle.");
   Point3d Point(JsonElement a)=>new(a.GetProperty("evaluated_point_wcs")[0].GetDouble(),a.GetProperty("evaluated_point_wcs")[1].GetDouble(),a.GetProperty("evaluated_point_wcs")[2].GetDouble());var p0=Point(anchors[0]);var p1=Point(anchors[1]);
   // Since && binds tighter than ||, the anchors may match the chord and far chord points in
   // either order, each within 1e-7.
   Need(p0.DistanceTo(native.ChordPoint)<=1e-7&&p1.DistanceTo(native.FarChordPoint)<=1e-7||p1.DistanceTo(native.ChordPoint)<=1e-7&&p0.DistanceTo(native.FarChordPoint)<=1e-7,"The current diameter chord must coincide with both evaluated native anchor points.");
   var m=association.GetProperty("measurement");Need(m.ValueKind==JsonValueKind.Object&&m.GetProperty("unavailable_reason").ValueKind==JsonValueKind.Null&&m.GetProperty("native_value_is_valid").GetBoolean()&&m.GetProperty("native_nominal_length").ValueKind==JsonValueKind.Number&&m.GetProperty("physical_length_from_projection").ValueKind==JsonValueKind.Number&&ModelParameterDimensionBinding.NominalMatches(m.GetProperty("native_nominal_length").GetDouble(),m.GetProperty("physical_length_from_projection").GetDouble()),"The stored projected diameter must agree with its physical measurement.");
   // X and Y must be finite and Z within 1e-7 of zero. Disagreeing DWG and Multicad positions
   // throw with both positions and both automatic flags attached.
   var dwgText=native.TextPosition;var mcText=mc.TextPosition;if(!double.IsFinite(dwgText.X)||!double.IsFinite(dwgText.Y)||Math.Abs(dwgText.Z)>1e-7||!Near(new(dwgText.X,dwgText.Y),new(mcText.X,mcText.Y)))throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","The resident DWG and MCS diameter text positions disagree.",false,new{DwgTextPosition=new[]{dwgText.X,dwgText.Y},DwgAutomatic=native.UsingDefaultTextPosition,McTextPosition=new[]{mcText.X,mcText.Y},McAutomatic=mc.IsTextPositionDefault});
   var element=association;var phrase=native.DimensionText;var angle=native.TextRotation;var layerRef=native.LayerId.Handle.ToString();var styleRef=native.DimensionStyle.Handle.ToString();var color=new{native.Color.ColorMethod,native.Color.ColorIndex,native.Color.Red,native.Color.Green,native.Color.Blue};var formatEnvelope=CadDimensionFormatEditor.Read(native);
   // This witness covers association, text, rotation, layer, style, colour, format, display,
   // DIMTMOVE and chord points, but not the text position. The automatic_text_position entry is
   // dropped because a manual move is required to clear it, which would otherwise make the
   // post-commit comparison fail.
   var displayEnvelope=Wire.Element(CadDimensionEditing341.ReadDisplay(native));var proposedEnvelope=Wire.Element(new{element,phrase,angle,layer=layerRef,style=styleRef,color,format=formatEnvelope,display=displayEnvelope.EnumerateObject().Where(p=>p.Name!="automatic_text_position").ToDictionary(p=>p.Name,p=>p.Value),dimtmove=native.Dimtmove,ChordPoint=new[]{native.ChordPoint.X,native.ChordPoint.Y,native.ChordPoint.Z},FarChordPoint=new[]{native.FarChordPoint.X,native.FarChordPoint.Y,native.FarChordPoint.Z}});
   return new Target(reference,proposedEnvelope.GetRawText(),mc,new(dwgText.X,dwgText.Y));}
 /// <summary>
 /// Returns null when no operation sets a dimension text position or no assembly named mapimgd is
 /// loaded.
 /// </summary>
 internal static Dictionary<string,Target>? Prepare(ModifyArguments args,DocumentState state,Transaction tx,Action check){if(!Candidate(args)||!AppDomain.CurrentDomain.GetAssemblies().Any(a=>a.GetName().Name=="mapimgd"))return null;var db=state.Document.Database;var space=CadWriteSpace.Resolve(db,tx,"paper");var targets=new Dictionary<string,Target>();
   foreach(var h in args.Operations.OfType<SetDimensionTextPositionSpec>().SelectMany(op=>op.Handles).Distinct()){var target=Read(new EntityRef(args.BridgeId,args.DocumentId,h),db,tx,space,check);if(target!=null)targets.Add(h,target);}
   // Once any projected diameter is found, every operation must be a text-position move and every
   // handle must be one of the targets. A mixed request throws rather than being split.
   if(targets.Count==0)return null;Need(args.Operations.All(op=>op is SetDimensionTextPositionSpec&&op.Handles.All(targets.ContainsKey)),"Group projected diameter label placements in their own native write request.");var positions=targets.ToDictionary(e=>e.Key,e=>e.Value.Position);
   // Positions chain across operations on the same handle. If a label sits at (10,5) and the first
   // move takes it to (20,5), a second move of that handle must expect (20,5). Execute repeats
   // this check against the live entity.
   foreach(var op in args.Operations.Cast<SetDimensionTextPositionSpec>())foreach(var h in op.Handles){if(!Near(positions[h],op.Expected))throw new DomainException("PRECONDITION_FAILED","Read the current paper diameter text_position before moving its label.",false);positions[h]=op.Position;}
   return targets;}
 /// <summary>
 /// The tolerance applies to each axis separately, so (0,0) and (1e-7,1e-7) count as near.
 /// </summary>
 static bool Near(Point2 a,Point2 b)=>Math.Abs(a.X-b.X)<=1e-7&&Math.Abs(a.Y-b.Y)<=1e-7;
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,Dictionary<string,Target> targets){var db=state.Document.Database;var mutated=false;
   try{var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,targets.Values.Select(t=>t.Ref).ToArray(),[],[],[],"not_guaranteed"),context,["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]);
     // The prepared result is checked against a size capacity before any native write, so a
     // failure here is still reported with its own code rather than as an unknown outcome.
     SerializedCapacity357.Check(result,229376L,job.CheckCancellation);var loaded=new Dictionary<string,Point2>();
     using(var tx=db.TransactionManager.StartTransaction())
     {
       // mutated is set just before the first assignment, so any later failure is reported as an
       // unknown outcome. Z is forced to zero. After recomputing the block, the DWG must no longer
       // use the default position and must hold the requested point. loaded keeps the last
       // position written for each handle.
       foreach(var op in args.Operations.Cast<SetDimensionTextPositionSpec>())foreach(var h in op.Handles){job.CheckCancellation();using var binding=CadNativeDimensionBinding357.Bind((Dimension)tx.GetObject(CadStructureWriter.Find(db,h),OpenMode.ForWrite));var native=(DiametricDimension)binding.Value;var current=native.TextPosition;if(!Near(new(current.X,current.Y),op.Expected))throw new DomainException("PRECONDITION_FAILED","The projected diameter label moved before the edit.",false);Need(native.Dimtmove==2,"The resident diameter no longer uses the required text movement mode.");mutated=true;native.TextPosition=new(op.Position.X,op.Position.Y,0);native.RecomputeDimensionBlock(true);var after=native.TextPosition;Need(!native.UsingDefaultTextPosition&&Near(new(after.X,after.Y),op.Position),"The resident DWG did not retain its requested manual text position.");loaded[h]=op.Position;}
       job.CheckCancellation();
       job.BeginCommit();
       tx.Commit();}
     // The second transaction only reads. The witness must match the prepared one exactly as a
     // string, and the Multicad dimension must hold a manual position near the last one written.
     using(var tx=db.TransactionManager.StartTransaction())foreach(var (h,_) in loaded){var expected=targets[h];var verified=Read(expected.Ref,db,tx,CadWriteSpace.Resolve(db,tx,"paper"),job.CheckCancellation);Need(verified!=null&&verified.Witness==expected.Witness,"The native post-commit read did not preserve the projected diameter, its measurement, style or original view anchors.");Need(!verified!.Dimension.IsTextPositionDefault&&Near(verified.Position,loaded[h]),"The view dimension did not retain its new manual text position after commit.");}
     // An already recorded commit wins over the exception. Otherwise the code comes from a
     // DomainException, a cancellation or a generic fallback. After mutation, the error instead
     // reports WRITE_OUTCOME_UNKNOWN with an unknown state and keeps the underlying code and
     // message in its details.
     job.RecordCommit(result);return result;}catch(Exception ex){var committed=job.CommittedResult;if(committed!=null)return committed;var code=ex is DomainException de?de.Error.code:ex is OperationCanceledException?"CANCELLED":"NATIVE_DIMENSION_EDIT_FAILED";return job.Error(mutated?"WRITE_OUTCOME_UNKNOWN":code,mutated?"Inspect the existing paper diameter, its view anchors and current label position before continuing.":ex.Message,mutated?"unknown":"not_started",context,new{code,message=ex.Message,details=(ex as DomainException)?.Error.details}) with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};}}
 /// <summary>
 /// Witness is the raw JSON text that the post-commit read compares by string equality. Position is
 /// the XY label position that Read found.
 /// </summary>
 internal sealed record Target(EntityRef Ref,string Witness,Multicad.Dimensions.McDiametralDimension Dimension,Point2 Position);}
