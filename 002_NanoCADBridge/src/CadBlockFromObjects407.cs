/*
 * Turns a selection of existing top-level entities in one Model or Paper space into a new named
 * block definition by natively deep-cloning them, and leaves the originals in place. Resolve
 * checks every source and snapshots its geometry, preserved properties and metadata. Preflight
 * runs only that check, while Execute runs it again inside its own transaction before writing.
 * After cloning, each clone is compared against its snapshot, the definition must contain exactly
 * the requested clones, and the originals are re-read to confirm they are unchanged. The result is
 * committed and recorded only after all of these checks pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
namespace NanoCADBridge;
internal static class CadBlockFromObjects407
{
    /// <summary>
    /// Attached to every result from Execute, whether success or error, along with a rollback
    /// warning.
    /// </summary>
    private const string Warning="BLOCK_FROM_OBJECTS: Native cloning preserves actual geometry/display and owned attributes; user metadata follows its native cloning adapter without exhaustive private-payload verification. Creates a reusable definition only; all selected originals and shared definitions remain. Undo/rollback is not guaranteed; unknown never means success or rollback.";
    private static void Need([DoesNotReturnIf(false)]bool condition,string message,string code="UNSUPPORTED_BLOCK_SOURCE"){if(!condition)throw new DomainException(code,message);}
    private static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
    private static string Id(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// The list pattern matches only when the request holds exactly one operation and that
    /// operation is a CreateBlockFromObjects407.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args)=>args.Operations is [ CreateBlockFromObjects407 ];
    /// <summary>
    /// Block references are snapshotted together with their attribute references. Other entities
    /// use their stored definition geometry. Both Resolve and the clone checks compare these
    /// snapshots.
    /// </summary>
    private static JsonElement Geometry(Entity entity,Transaction tr,Action cancel){
        if(entity is BlockReference block){
            var attributes=block.AttributeCollection.Cast<ObjectId>().Select(id=>(AttributeReference)tr.GetObject(id,OpenMode.ForRead)).ToArray();
            return CadBlockMover.Snapshot(new CadBlockMover.Preview(block,attributes),cancel);
        }
        return Wire.Element(CadBlockDefinitionGeometry388.StoredGeometry(entity,cancel));
    }
    /// <summary>
    /// The captured metadata embeds handles, such as the extension dictionary and attribute owners.
    /// Clones get new handles, so this snapshot is compared only against retained originals in
    /// Retained, never against clones.
    /// </summary>
    private static JsonElement Metadata(Entity entity,Transaction tr,Action cancel){
        object Capture(DBObject value){
            cancel();using var buffer=value.XData;using var reactors=value.GetPersistentReactorIds();
            // Sources that carry fields or persistent reactors are rejected before any metadata is
            // captured.
            Need(!value.HasFields&&reactors.Count==0,"Field-bearing/persistently associated source objects need their owning route.","UNSUPPORTED_BLOCK_SOURCE");
            var budget=new ModelInventoryBudget(cancel);
            var owned=NativeOwnedMetadata.Capture(value,tr,cancel,false);
            // Each owned metadata entry must have an empty common.reactors array. Otherwise the
            // whole selection is refused as an owned dependency.
            foreach(JsonElement owner in owned.EnumerateArray()){cancel();JsonElement common=owner.GetProperty("common");common=common.GetProperty("reactors");Need(common.GetArrayLength()==0,"Owned dependency metadata needs its owning route.","UNSUPPORTED_BLOCK_SOURCE");}
            return new{extensionDictionary=value.ExtensionDictionary.IsNull?null:Id(value.ExtensionDictionary),xdata=buffer==null?null:NativeOwnedMetadata.Buffer(buffer,cancel,budget.Add,"buffer"),owned};
        }
        // For a block reference, each attribute is recorded with its own handle, its owner handle
        // and its metadata. For other entities, attributes stays null.
        var attributes=entity is BlockReference block?block.AttributeCollection.Cast<ObjectId>().Select(id=>new{id=Id(id),owner=Id(((AttributeReference)tr.GetObject(id,OpenMode.ForRead)).OwnerId),metadata=Capture(tr.GetObject(id,OpenMode.ForRead))}).ToArray():null;
        return Wire.Element(new{entity=Capture(entity),attributes});
    }
    private sealed record Source(ObjectId Id,ObjectId Owner,JsonElement Geometry,JsonElement Properties,JsonElement Metadata,CadBlockMover.Resolved? Block);
    private sealed record Selection(CreateBlockFromObjects407 Edit,ObjectId Space,Source[] Sources);
    /// <summary>
    /// Performs only read-only checks. Any failure throws a DomainException carrying a specific
    /// code before anything is written.
    /// </summary>
    private static Selection Resolve(StructureWriteArguments args,DocumentState state,Transaction tr,Action cancel){
        Need(Handles(args),"Create a block from existing objects in one separate structural request.","INVALID_ARGUMENT");
        var edit=(CreateBlockFromObjects407)args.Operations[0];
        // Source coordinates are not converted, so the drawing must be in Millimeters.
        var db=state.Document.Database;Need(db.Insunits==UnitsValue.Millimeters,"Block creation from existing sources requires Millimeters; source units are not converted.","UNSUPPORTED_UNITS");
        Need(!((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead)).Has(edit.Name),"This block name already exists; choose a new name.","BLOCK_EXISTS");
        var space=CadBlockSpace.RequireWriteSpace(db,tr,args.EffectiveTargetSpace,cancel);
        var sources=new List<Source>();var budget=new ModelInventoryBudget(cancel);
        foreach(string handle in edit.Handles){
            cancel();var id=CadStructureWriter.Find(db,handle);
            Need(Live(id)&&tr.GetObject(id,OpenMode.ForRead) is Entity,"A selected existing entity is unavailable.","OBJECT_NOT_FOUND");
            var entity=(Entity)tr.GetObject(id,OpenMode.ForRead);
            // The entity must be owned directly by the requested space and must live in the same
            // database, so nested or foreign objects are rejected.
            Need(entity.OwnerId==space&&entity.Database?.UnmanagedObject==db.UnmanagedObject,"Select top-level source entities in the requested active Model/Paper space.","OUT_OF_SCOPE");
            Need(entity.Annotative!=AnnotativeStates.True,"Annotative objects need their owning context route.","UNSUPPORTED_BLOCK_SOURCE");
            CadIndependentCurve.Require(entity,db,tr,cancel);CadBlockDefinitionGeometry388.Writable(entity,db,tr);
            CadBlockMover.Resolved? block=null;
            // Only exact BlockReference or MInsertBlock types get a resolved placement graph.
            // Every other type must pass the leaf check.
            if(entity.GetType()==typeof(BlockReference)||entity.GetType()==typeof(MInsertBlock)){block=CadBlockMover.Resolve((BlockReference)entity,db,tr,space,cancel);}else CadBlockPlacementGraph.CheckLeaf(entity,db,tr,cancel);
            var source=new Source(id,space,Geometry(entity,tr,cancel),Wire.Element(CadBlockMover.PreservedProperties(entity)),Metadata(entity,tr,cancel),block);
            // Every snapshot is charged to a shared budget, including each state in a block's
            // graph. This keeps the total size of the selection bounded.
            budget.Add(new{source.Geometry,source.Properties,source.Metadata});
            var graph=block?.Graph;if(graph!=null)foreach(var node in graph.States){cancel();budget.Add(node.Value);}
            sources.Add(source);
        }
        return new(edit,space,sources.ToArray());
    }
    internal static void Preflight(StructureWriteArguments args,DocumentState state,Transaction tr,Action cancel)=>Resolve(args,state,tr,cancel);
    /// <summary>
    /// Runs after cloning. It confirms that every original is still live, has the same owner and
    /// id, and that its geometry, properties and metadata match the snapshot.
    /// </summary>
    private static void Retained(Selection selection,Transaction tr,Action cancel){
        foreach(var source in selection.Sources){cancel();
            Need(Live(source.Id),"A selected original is no longer live.","NATIVE_BLOCK_CLONE_MISMATCH");
            var entity=(Entity)tr.GetObject(source.Id,OpenMode.ForRead);
            Need(entity.OwnerId==source.Owner&&entity.ObjectId==source.Id,"A selected original changed native identity or owner.","NATIVE_BLOCK_CLONE_MISMATCH");
            Need(BlockMoveGeometry.SameProperties(source.Geometry,Geometry(entity,tr,cancel))&&BlockMoveGeometry.SameProperties(source.Properties,Wire.Element(CadBlockMover.PreservedProperties(entity)))&&BlockMoveGeometry.SameProperties(source.Metadata,Metadata(entity,tr,cancel)),"Native cloning changed a retained original.","NATIVE_BLOCK_CLONE_MISMATCH");
            source.Block?.Graph?.Verify(tr,cancel);
        }
    }
    internal static Result Execute(StructureWriteArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
        Transaction? tr=null;BlockTableRecord? record=null;bool committing=false;string phase="source_read";
        try{var db=state.Document.Database;tr=db.TransactionManager.StartTransaction();var selection=Resolve(args,state,tr,job.CheckCancellation);var edit=selection.Edit;
            // Only X and Y of the base point are used; the origin's Z is always 0.
            var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForWrite);record=new BlockTableRecord{Name=edit.Name,Origin=new Point3d(edit.BasePoint.X,edit.BasePoint.Y,0),Units=UnitsValue.Millimeters};
            // committing becomes true before the definition is added. From here on, any failure is
            // reported as an unknown outcome instead of not_started.
            job.CheckCancellation();committing=true;phase="new_native_definition";log.Write(job.Operation,job.OriginalRequestId,"block_from_objects_started",0,null,job.OperationId);
            ObjectId definition=table.Add(record);tr.AddNewlyCreatedDBObject(record,true);
            // Every source is cloned into the new definition in one call. The mapping records
            // original-to-clone pairs, including owned attributes.
            phase="native_deep_clone";using var roots=new ObjectIdCollection(selection.Sources.Select(source=>source.Id).ToArray());using var mapping=new IdMapping();db.DeepCloneObjects(roots,definition,mapping,false);job.CheckCancellation();
            var pairs=new List<(Source Source,ObjectId Clone)>();
            foreach(var source in selection.Sources){job.CheckCancellation();Need(mapping.Contains(source.Id),"DeepClone omitted a requested source mapping.","NATIVE_BLOCK_CLONE_MISMATCH");var pair=mapping.Lookup(source.Id);
                // Each mapped root must be cloned, live and distinct from its original.
                Need(pair.IsCloned&&pair.Key==source.Id&&Live(pair.Value)&&pair.Value!=source.Id,"DeepClone did not create a distinct requested native root.","NATIVE_BLOCK_CLONE_MISMATCH");
                var original=(Entity)tr.GetObject(source.Id,OpenMode.ForRead);var cloned=tr.GetObject(pair.Value,OpenMode.ForRead) as Entity;Need(cloned!=null&&cloned.GetType()==original.GetType()&&cloned.OwnerId==definition,"A cloned root has a different type or destination definition owner.","NATIVE_BLOCK_CLONE_MISMATCH");
                // Only geometry and preserved properties are compared here. Metadata differs by
                // handle, so it is checked on the originals instead.
                Need(BlockMoveGeometry.SameProperties(source.Geometry,Geometry(cloned,tr,job.CheckCancellation))&&BlockMoveGeometry.SameProperties(source.Properties,Wire.Element(CadBlockMover.PreservedProperties(cloned))),"Native cloned geometry/display/owned attribute values differ from the source.","NATIVE_BLOCK_CLONE_MISMATCH");
                // Attribute order must carry over. For example, original attributes [A1,A2] mapped
                // to [C1,C2] require the clone's collection to be exactly [C1,C2], each owned by
                // the new reference. An unmapped attribute becomes Null and fails the check.
                if(original is BlockReference originalBlock){var newBlock=cloned as BlockReference;if(newBlock!=null){var originalAttributes=originalBlock.AttributeCollection.Cast<ObjectId>().ToArray();var clonedAttributes=newBlock.AttributeCollection.Cast<ObjectId>().ToArray();Need(originalAttributes.Length==clonedAttributes.Length&&originalAttributes.Select(id=>mapping.Contains(id)?mapping.Lookup(id).Value:ObjectId.Null).SequenceEqual(clonedAttributes)&&clonedAttributes.All(id=>((AttributeReference)tr.GetObject(id,OpenMode.ForRead)).OwnerId==newBlock.ObjectId),"Cloned native attributes have incomplete mapping or ownership.","NATIVE_BLOCK_CLONE_MISMATCH");}}
                pairs.Add((source,pair.Value));
            }
            var requested=pairs.Select(item=>item.Clone).ToHashSet();
            // Cloned attributes are owned by their new block references rather than the
            // definition, so they do not trip this check.
            foreach(IdPair pair in mapping){job.CheckCancellation();if(pair.IsCloned&&tr.GetObject(pair.Value,OpenMode.ForRead) is Entity clone&&clone.OwnerId==definition)Need(requested.Contains(pair.Value),"DeepClone produced an additional unrequested definition entity.","NATIVE_BLOCK_CLONE_MISMATCH");}
            // Example: two selected handles give two clones. The live contents of the record must
            // equal exactly that set of two.
            Need(record.Cast<ObjectId>().Where(Live).ToHashSet().SetEquals(requested),"The actual new definition membership differs from the mapped requested roots.","NATIVE_BLOCK_CLONE_MISMATCH");
            phase="retained_source_readback";Retained(selection,tr,job.CheckCancellation);
            // Children are indexed in the order of the selected handles. Each child is reported
            // with the clone's runtime type name.
            var changes=new[]{new StructureChange(0,edit.Operation,new EntityRef(args.BridgeId,args.DocumentId,Id(definition)),"block_definition",edit.Name,true,pairs.Select((item,index)=>new StructureChild(new EntityRef(args.BridgeId,args.DocumentId,Id(item.Clone)),((Entity)tr.GetObject(item.Clone,OpenMode.ForRead)).GetType().Name,index, null)).ToArray())};
            // The serialized result must fit within the stated byte capacity before commit.
            var result=new ModifiedStructure(args.OperationId,"committed",false,changes,"not_guaranteed");SerializedCapacity357.Check(result,237568L,job.CheckCancellation);
            var ok=Result.Ok(job.OriginalRequestId,result,context,new[]{Warning,"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."});
            // The commit is recorded straight after tr.Commit(). If a later step throws, the catch
            // block returns this recorded success.
            job.CheckCancellation();phase="commit";job.BeginCommit();tr.Commit();job.RecordCommit(ok);phase="committed_cleanup";
            // A dispose failure after commit still counts as success. It adds a cleanup warning
            // and re-records the result.
            try{tr.Dispose();}catch(Exception cleanup){ok=ok with{warnings=[Warning,"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","POST_COMMIT_CLEANUP_FAILED: The native block creation committed, but transaction cleanup reported "+cleanup.GetType().Name+". Refresh the named definition before dependent writes."]};job.RecordCommit(ok);}
            tr=null;return ok;
        }catch(Exception error){
            {var committed=job.CommittedResult;if(committed!=null)return committed;}
            Exception? cleanupFailure=null;
            try{tr?.Dispose();}catch(Exception failure){cleanupFailure=failure;}
            // The error code comes from the DomainException, from cancellation, or falls back to a
            // generic failure code.
            string code=error is DomainException typed?typed.Error.code:error is OperationCanceledException?"CANCELLED":"BLOCK_FROM_OBJECTS_FAILED";
            // Before committing starts, the error reports its code with outcome not_started. After
            // that, it reports WRITE_OUTCOME_UNKNOWN with outcome unknown. The details carry the
            // phase, the underlying message and the name of any cleanup failure.
            return job.Error(committing?"WRITE_OUTCOME_UNKNOWN":code,committing?"Native block creation started but the final outcome is unverified; inspect the named definition and selected originals before further dependent writes.":error.Message,committing?"unknown":"not_started",context,new{code,phase,error=error.Message,inner=(object?)(error as DomainException)?.Error.details,cleanupFailure=cleanupFailure?.GetType().Name}) with{warnings=[Warning,"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};
        }finally{record?.Dispose();}
    }
}
