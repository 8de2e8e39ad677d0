/*
 * Applies a window stretch to native Line and Polyline candidates named by explicit handles,
 * moving only the points the window selects. Plan checks each candidate's space, owner and
 * expected stretch token, picks its selected point indices and charges a contour budget. Preview
 * stretches detached copies only, then confirms the resident entities still match their snapshots.
 * Apply sizes the response first, rechecks the snapshots, upgrades and stretches only candidates
 * with selected points, and then recaptures every candidate to verify its points and preserved
 * properties. Any failed check throws a DomainException carrying a code.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.Json;
using Teigha.DatabaseServices; using Teigha.Geometry;
using NanoCAD.Contracts; using NanoCAD.Ipc;
namespace NanoCADBridge; internal static class CadNativeWindowStretch387{private const string WindowWarning="NATIVE_WINDOW_STRETCH: The inclusive WCS rectangle selected actual native stretch points only within the explicit source handles. Candidates with no selected points remain unchanged; no other document object was selected. Native recovery is not guaranteed.";
/// <summary>
/// Need defaults to the OUT_OF_SCOPE code, and its attribute lets the compiler treat valid as true
/// after the call. Same compares raw JSON text, so any difference in text counts as a change.
/// </summary>
private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool valid,string message,string code="OUT_OF_SCOPE"){if(!valid)throw new DomainException(code,message);} private static bool Same(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
private static bool SameState(CadNativeStretch345.State a,CadNativeStretch345.State b)=>Same(a.Shape,b.Shape)&&Same(a.Metadata,b.Metadata)&&Same(a.Display,b.Display)&&Same(a.Invariant,b.Invariant)&&Same(Wire.Element(a.Points),Wire.Element(b.Points));
/// <summary>
/// Expected points are rebuilt from the snapshot and the edit, then compared index by index, so the
/// count must match exactly and each point must lie within the global point tolerance.
/// </summary>
private static void VerifyPoints(Item item,CadNativeStretch345.State after,Action cancel){var e=NativeStretchRead345.Expected(item.Before.Points,item.Edit,cancel);Need(after.Points.Length==e.Length,"Window stretch changed an actual native point inventory.","NATIVE_STRETCH_MISMATCH");for(var i=0;i<e.Length;i++){cancel(); var point=after.Points[i].point_wcs;var expected=e[i].point_wcs;Need(new Point3d(point[0],point[1],point[2]).DistanceTo(new Point3d(expected[0],expected[1],expected[2]))<=Tolerance.Global.EqualPoint,"Final window stretch did not retain every selected displacement and unselected native point.","NATIVE_STRETCH_MISMATCH");}}
/// <summary>
/// Tokens are paired with handles by position: the token at the handle's index in
/// ExpectedStretchTokens must equal the token of the current shape and points.
/// </summary>
private static Item Prepare(Entity source,string handle,NativeWindowStretchEdit387 edit,Database db,Transaction tr,Action cancel){Need(source is Curve&&CadNativeStretch345.Supported(source.GetType()),"Window stretch requires exact native Line/Polyline candidates.","UNSUPPORTED_ENTITY_TYPE");var curve=(Curve)source;CadNativeStretch345.Ownership(curve,db,tr,cancel);var before=CadNativeStretch345.Capture(curve,tr,cancel);var index=Array.IndexOf(edit.Handles,handle);Need(index>=0,"Window stretch source was not in the explicit handle selection.","INVALID_ARGUMENT");Need(NativeStretchRead345.Token(before.Shape,before.Points,cancel)==edit.ExpectedStretchTokens[index],"A window-stretch candidate changed; read every current complete native_stretch token.","GEOMETRY_CHANGED");
 // Builds a one-handle edit carrying the window's selected indices; an empty index list is allowed
 // here. The expected points computed on this line are discarded, and Plan computes them again.
 var indices=NativeWindowStretchValidation387.Selected(edit,before.Points,cancel);var item=new NativeStretchEdit345([handle],edit.ExpectedStretchTokens[index],indices,edit.DisplacementWcs);NativeStretchRead345.Expected(before.Points,item,cancel);return new Item(handle,curve,before,item);}
/// <summary>
/// Runs the same checks as Prepare for one source and discards the prepared item.
/// </summary>
internal static void CheckSource(Entity source,string handle,NativeWindowStretchEdit387 edit,Database db,Transaction tr,Action cancel)=>Prepare(source,handle,edit,db,tr,cancel);
/// <summary>
/// Single throws unless exactly one operation is supplied. Candidates with no selected points are
/// kept so later steps can prove they stayed unchanged, but at least one candidate must select a
/// point. The contour budget is 8*1024*1024 = 8,388,608.
/// </summary>
private static Item[] Plan(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,Action cancel){var edit=(NativeWindowStretchEdit387)args.Operations.Single();var items=new List<Item>();var budget=new CadContourBudget344(cancel,8*1024*1024);foreach(var handle in edit.Handles){cancel();var source=(Entity)tr.GetObject(resolved.Sources[handle],OpenMode.ForRead);Need(source.OwnerId==resolved.Model&&CadBlockSpace.RequireWriteSpace(source.Database,tr,args.TargetSpace,cancel)==resolved.Model,"Every window-stretch source must belong to the requested active ordinary Model/Paper space.","OUT_OF_SCOPE");var item=Prepare(source,handle,edit,source.Database,tr,cancel);budget.Add((item.Handle,item.Before,item.Edit.Indices,NativeStretchRead345.Expected(item.Before.Points,item.Edit,cancel)));items.Add(item);}Need(items.Any(item=>item.Edit.Indices.Length!=0),"The window selected no actual native stretch point in the supplied candidates.","STRETCH_POINT_NOT_FOUND");return items.ToArray();}
/// <summary>
/// Recaptures each candidate and requires every captured part to match the snapshot taken in Plan.
/// </summary>
private static void VerifyUnchanged(IEnumerable<Item> items,Transaction tr,Action cancel){foreach(var item in items){cancel();Need(SameState(item.Before,CadNativeStretch345.Capture(item.Source,tr,cancel)),"A window-stretch candidate changed before resident mutation.","NATIVE_STRETCH_MISMATCH");}}
/// <summary>
/// Stretching runs only on detached copies, so the final check confirms that the resident entities
/// were not altered.
/// </summary>
internal static void Preview(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,Action cancel){var items=Plan(args,resolved,tr,cancel);foreach(var item in items.Where(item=>item.Edit.Indices.Length!=0)){cancel();using var detached=CadContourBudget344.Detached(item.Source);CadNativeStretch345.Run((Curve)detached,item.Before,item.Edit,cancel);}VerifyUnchanged(items,tr,cancel);}
/// <summary>
/// Each changed Polyline adds an arc notice built with a sixteen-character handle and int.MaxValue
/// counts, so the measured size covers notices of that form. The limit is 229376 bytes (224 KiB),
/// and it is checked before any source is modified.
/// </summary>
private static void Output(ModifiedEntities result,IReadOnlyList<Item> items,List<string>? priorWarnings,Action cancel){var local=new List<string>{WindowWarning,"NATIVE_STRETCH_NON_DRIVING: Selected native points move in place; incident curve/arc geometry may change. This does not create or update driving associations. Inspect the retained curve and engineering result. Native Undo/recovery is not guaranteed."};foreach(var item in items.Where(item=>item.Edit.Indices.Length!=0&&item.Source is Polyline)){cancel();local.Add("Source FFFFFFFFFFFFFFFF: NATIVE_STRETCH_ARC_OBSERVATION: Native stretch changed "+int.MaxValue+" stored bulge(s), first vertex "+int.MaxValue+". Selected/unselected native point requirements passed; inspect the incident arc shape against the engineering intent.");}if(priorWarnings!=null)local.AddRange(priorWarnings);cancel();long size=JsonSerializer.SerializeToUtf8Bytes(new{result,notices=local},Wire.Json).Length;cancel();Need(size<=229376,"Complete window-stretch source refs/notices exceed the actual response-byte budget; no source was changed.","RESPONSE_LIMIT_EXCEEDED");}
internal static ModifiedEntities Apply(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,WriteJob job,List<string>? warnings=null){var items=Plan(args,resolved,tr,job.CheckCancellation);var changed=items.Where(item=>item.Edit.Indices.Length!=0).ToArray();var refs=changed.Select(item=>new EntityRef(args.BridgeId,args.DocumentId,item.Handle)).ToArray();
 var result=new ModifiedEntities(args.OperationId,"committed",false,refs,[],[],[],"not_guaranteed");
// Size and snapshot checks run before UpgradeOpen, so a failure leaves the drawing untouched. The
// shared movement warning stays unprefixed, so Distinct later collapses its repeats, while other
// messages are tagged with the source handle.
Output(result,items,warnings,job.CheckCancellation);VerifyUnchanged(items,tr,job.CheckCancellation);var local=new List<string>{WindowWarning};const string MovementWarning="NATIVE_STRETCH_NON_DRIVING: Selected native points move in place; incident curve/arc geometry may change. This does not create or update driving associations. Inspect the retained curve and engineering result. Native Undo/recovery is not guaranteed.";foreach(var item in changed){job.CheckCancellation();item.Source.UpgradeOpen();foreach(var message in CadNativeStretch345.Run(item.Source,item.Before,item.Edit,job.CheckCancellation))local.Add(message==MovementWarning?message:"Source "+item.Handle+": "+message);}
 // Unselected candidates must match their snapshot exactly. Stretched candidates may change shape
 // but must keep the same metadata, display and invariant properties.
 foreach(var item in items){job.CheckCancellation();var after=CadNativeStretch345.Capture(item.Source,tr,job.CheckCancellation);VerifyPoints(item,after,job.CheckCancellation);Need(item.Edit.Indices.Length==0?SameState(item.Before,after):Same(item.Before.Metadata,after.Metadata)&&Same(item.Before.Display,after.Display)&&BlockMoveGeometry.SameProperties(item.Before.Invariant,after.Invariant),"Window stretch changed an unselected candidate or source identity/owner/application data/retained appearance.","NATIVE_STRETCH_MISMATCH");}
 // Notices are added only when the caller passes a list, with duplicates removed by ordinal
 // comparison.
 warnings?.AddRange(local.Distinct(StringComparer.Ordinal));return result;}
 private sealed record Item(string Handle,Curve Source,CadNativeStretch345.State Before,NativeStretchEdit345 Edit);}
