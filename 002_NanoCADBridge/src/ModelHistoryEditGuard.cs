/*
 * Guards history edits on a native solid by snapshotting feature parameters before an edit and
 * checking afterwards that nothing else changed. CurrentRepresentation ties the body to exactly
 * one live model-space Solid3d in the active named drawing, and FeatureNodes uses that handle to
 * return only the requested feature nodes. Capture records the body, last item, external sources
 * and the dependency nodes around one target. Verify recaptures with the same target and handle
 * and throws unless the two snapshots are equivalent, so Capture must run before the edit and
 * Verify after it.
 */
using System.Text.Json; using System.Threading; using Teigha.DatabaseServices; using Multicad; using Multicad.Mc3D; using NanoCAD.Contracts; using CM=NanoCAD.Contracts.Validation;
namespace NanoCADBridge;
internal static class ModelHistoryEditGuard
{
    /// <summary>
    /// The active document must be a named drawing whose full path matches the state's document
    /// name, ignoring case; zero or several matching solids throw.
    /// </summary>
    internal static ObjectId CurrentRepresentation(Mc3dSolid body,DocumentState state,Transaction tx,Action cancel=null)
    {var document=Multicad.DatabaseServices.McDocument.ActiveDocument;if(document==null||!state.Document.IsNamedDrawing||string.IsNullOrWhiteSpace(document.Path)||!string.Equals(Path.GetFullPath(document.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase)) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","The active native model document does not match this named DWG.",false);var ms=(BlockTableRecord)tx.GetObject(((BlockTable)tx.GetObject(state.Document.Database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace],OpenMode.ForRead);var matches=ms.Cast<ObjectId>().Where(id=>{cancel?.Invoke();return !id.IsErased&&!id.IsEffectivelyErased&&tx.GetObject(id,OpenMode.ForRead)is Solid3d&&Multicad.McObjectId.FromHandle(id.Handle.Value,document.ID)==body.ID;}).ToArray();if(matches.Length!=1)throw new DomainException("OBJECT_IDENTITY_MISMATCH","The native body has no unique current top-level DWG representation.",false);return matches[0];}
    /// <summary>
    /// An empty feature list returns an empty array without opening a transaction.
    /// </summary>
    internal static JsonElement FeatureNodes(Mc3dSolid body,DocumentState state,McObjectId[] features,Action cancel=null)
    {if(features.Length==0)return Wire.Element(Array.Empty<object>());string representation;using(var tx=state.Document.Database.TransactionManager.StartTransaction())representation=CM.NormalizeHandle(CurrentRepresentation(body,state,tx,cancel).Handle.ToString());
     var snapshot=ModelParameterSnapshot.Capture(new ModelParameterArguments("", "", "", "", "Millimeters", representation, "", "", 0, null, false, null),state,cancel);
     ModelParameterSnapshot.Healthy(snapshot);
     var ids=features.Select(id=>id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
     var nodes=snapshot.GetProperty("nodes").GetRawText();var array=System.Text.Json.Nodes.JsonNode.Parse(nodes)!.AsArray();
     var projected=new List<System.Text.Json.Nodes.JsonNode>();
     // edge_ids becomes edge_count, and each kept node is reparsed because a JsonNode that already
     // has a parent cannot join another list.
     foreach(var node in array){if(cancel!=null)cancel();if(!ids.Contains(node!["mc_id"]!.GetValue<string>()))continue;if(node["parameters"] is System.Text.Json.Nodes.JsonObject parameters&&parameters["edge_ids"] is System.Text.Json.Nodes.JsonArray edgeIds){parameters["edge_count"]=edgeIds.Count;parameters.Remove("edge_ids");}projected.Add(System.Text.Json.Nodes.JsonNode.Parse(node.ToJsonString())!);}
     // Duplicate or unknown ids in features leave fewer nodes than requested, which is reported as
     // incomplete history.
     if(projected.Count!=features.Length)throw new DomainException("HISTORY_UNAVAILABLE","Retained feature metadata is incomplete.",false);return Wire.Element(projected);}
    /// <summary>
    /// Without an explicit handle, args must hold exactly one operation with exactly one handle, or
    /// Single throws.
    /// </summary>
    internal static JsonElement Capture(ModifyArguments args,DocumentState state,McObjectId target,string handle=null,Action cancel=null)
    {var snapshot=ModelParameterSnapshot.Capture(new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,handle??args.Operations.Single().Handles.Single(),"","",0,null,false,null),state,cancel);
     ModelParameterSnapshot.Healthy(snapshot);
     var closure=ModelDependencyGraph410.Closure(snapshot,new[]{target.ToString()},cancel);
     var deps=ModelDependencyGraph410.ProtectedNodes(snapshot,closure,null,new HashSet<string>(StringComparer.OrdinalIgnoreCase){target.ToString()},cancel,false);
     return Wire.Element(new{body=snapshot.GetProperty("body"),last_item=snapshot.GetProperty("last_item"),external_sources=snapshot.GetProperty("external_sources"),nodes=deps});}
    internal static void Verify(JsonElement before,ModifyArguments args,DocumentState state,McObjectId target,string handle,Action cancel=null)
    {if(!ModelParameterSnapshot.Equivalent(before,Capture(args,state,target,handle,cancel)))throw new DomainException("MODEL_STATE_UNAVAILABLE","Editing the feature changed another history item, its parameters or external source bindings.",false);}
}
