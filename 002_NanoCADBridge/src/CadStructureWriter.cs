/*
 * Runs a batch of structural drawing edits (layers, linetypes, text and dimension styles, layouts,
 * viewports, blocks, arrays, attributes and external references) in three passes: Resolve, then
 * Preview, then Apply, each called with the same arguments. Resolve checks each operation against
 * the database and stores its result in dictionaries keyed by the operation's index. It then
 * measures the serialized response against a byte limit before anything is written. Preview runs
 * the same setters on detached clones or new records and appends every object it creates to the
 * caller's owned list. Apply writes through the transaction, reading the resolved and prepared
 * entry for each index; most kinds go to a dedicated writer, while layer, current-layer,
 * font-coverage and attribute change records are built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using Wire = NanoCAD.Contracts.Wire;
using NanoCAD.Ipc;
using AcadColor = Teigha.Colors.Color;
namespace NanoCADBridge {
    /// <summary>
    /// The class keeps no state of its own; all per-batch state travels in the Resolved and
    /// Prepared records passed between the three passes.
    /// </summary>
    internal static class CadStructureWriter {
        /// <summary>
        /// Turns a hexadecimal handle string into a live ObjectId of this database. It throws
        /// OBJECT_NOT_FOUND when the handle is unknown or the id is null or invalid, and
        /// OBJECT_ERASED when the object is erased directly or effectively.
        /// </summary>
        internal static ObjectId Find(Database db, string handle) {
            // The handle is parsed as unsigned so all 64 bits fit, and the unchecked cast keeps
            // the bit pattern; for example "8000000000000000" becomes long.MinValue instead of
            // overflowing. Text that is not hex, or a value wider than 64 bits, throws the
            // framework's FormatException or OverflowException here rather than a DomainException.
            var raw=ulong.Parse(handle,NumberStyles.HexNumber,CultureInfo.InvariantCulture);
            ObjectId id;
            // A lookup that succeeds but yields a null or invalid id is reported with the same
            // code as an unknown handle.
            if(!db.TryGetObjectId(new Handle(unchecked((long)raw)),out id)||id.IsNull||!id.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND","Structural handle was not found in this document.",false,new{handle});
            // An erased object can still map to an id, so erasure is tested separately and
            // reported with its own code.
            if(id.IsErased||id.IsEffectivelyErased)throw new DomainException("OBJECT_ERASED","Structural object was erased.",false,new{handle});
            return id;
        }
        /// <summary>
        /// Pairs an attribute id with the block id its resolver returned, so Apply can pass both to
        /// the attribute editor.
        /// </summary>
        internal sealed record AttributeTarget(ObjectId Block,ObjectId Attribute);
        /// <summary>
        /// Everything Resolve learns, with one dictionary per operation kind keyed by operation
        /// index. Names gets an entry for every operation, and Linetypes only for layer edits that
        /// name a linetype. Layers is shared: besides set-layer and rename targets, it holds the
        /// layer chosen by a current-layer edit and the text style id of a font-coverage edit.
        /// </summary>
        internal sealed record Resolved(ObjectId LayerTable,Dictionary<int,ObjectId> Layers,Dictionary<int,ObjectId> Linetypes,Dictionary<int,AttributeTarget> Attributes,Dictionary<int,string> Names,Dictionary<int,CadBlockWriter.Resolved> Blocks,Dictionary<int,CadStyleWriter.Resolved> Styles,Dictionary<int,CadDimensionStyleWriter.Resolved> DimensionStyles,Dictionary<int,CadLinetypeWriter.Resolved> NewLinetypes,Dictionary<int,CadViewportWriter.Resolved> Viewports,Dictionary<int,CadLayoutWriter.Resolved> Layouts,Dictionary<int,CadViewportCreator.Resolved> NewViewports,Dictionary<int,CadLayoutEditor.Resolved> LayoutEdits,Dictionary<int,CadStructureLifecycleWriter.Resolved> Lifecycle,Dictionary<int,CadViewportLifecycleWriter.Resolved> ViewportLifecycle,Dictionary<int,CadTableStyleWriter337.Resolved> TableStyles,Dictionary<int,CadMLeaderStyleWriter337.Resolved> LeaderStyles,Dictionary<int,CadNativeStyleLifecycle352.Resolved> NativeStyleLifecycle,Dictionary<int,CadViewportClipping358.Resolved> ViewportClipping){
            /// <summary>
            /// Arrays and References are not constructor parameters; they start empty on every
            /// instance and are filled by the resolve loop.
            /// </summary>
            public Dictionary<int,CadBlockArray384.Resolved> Arrays{get;}=new();
            public Dictionary<int,CadExternalReferences385.Resolved> References{get;}=new();
        }
        /// <summary>
        /// Validates the whole batch without writing. Each operation is dispatched by type to its
        /// resolver and the result is stored under its index; every change is then projected once
        /// so the response size can be checked. cancel is called at each step and handed to every
        /// resolver. warning, when given, receives dimension-style, font and block notices and the
        /// clipping notice. An unknown operation type throws INVALID_ARGUMENT.
        /// </summary>
        public static Resolved Resolve(StructureWriteArguments args,Database db,Transaction tr,Action cancel,Action<string>? warning=null){
            var ms = ((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            // Only batches with a block, array, attribute or reference operation resolve a
            // writable target space from args.EffectiveTargetSpace; others keep model space.
            // target is passed only to those four resolvers.
            var blockOps = args.Operations.Any(op=>op is ExternalReferenceEdit385 or DefineBlockEdit or InsertBlockEdit or InsertBlockArray384 or SetBlockArray384 or SetAttributeEdit);
            var target = blockOps ? CadBlockSpace.RequireWriteSpace(db,tr,args.EffectiveTargetSpace,cancel) : ms;
            var ltt=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead);
            var lt=(LinetypeTable)tr.GetObject(db.LinetypeTableId,OpenMode.ForRead);
            var result=new Resolved(ltt.ObjectId,new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new(),new());
            // clippingBatch is a running object count. Batches made only of viewport lifecycle
            // edits start at zero, and so does an empty batch, because All returns true on it.
            // Other batches start from ViewportCreateValidation.ValidateBatch, and each block
            // insertion later adds its attribute count before the budget check.
            var clippingBatch=args.Operations.All(edit=>edit is ViewportLifecycleEdit)?0:ViewportCreateValidation.ValidateBatch(args.Operations);
            // Projected layer state keyed by layer id, shared by the State helper and
            // SetLayerEdit, so later operations see earlier layer edits in this batch rather than
            // the stored record.
            var flags=new Dictionary<ObjectId,LayerWriteState>();
            // One dictionary is handed to every attribute resolution, so whatever it records
            // persists across the batch's attribute edits.
            var attributeTexts=new Dictionary<ObjectId,string>();
            // Budget fed with the source observations of clipping and viewport-lifecycle
            // operations; cancel is threaded into it as well.
            var inventory=new ModelInventoryBudget(cancel);
            // Returns the cached projected state for a layer. On first use it reads the record
            // once and captures its name, whether it is the database's current layer, and its
            // dependent, off, frozen and locked flags. The helper is handed to the block, array,
            // attribute and reference resolvers.
            LayerWriteState State(ObjectId id){
                if(!flags.TryGetValue(id,out var state)){var row=(LayerTableRecord)tr.GetObject(id,OpenMode.ForRead);state=new LayerWriteState(row.Name,id==db.Clayer,row.IsDependent,row.IsOff,row.IsFrozen,row.IsLocked);flags.Add(id,state);}
                return state;
            }
            // Byte ceiling of 232*1024 = 237,568, used both by the incremental capacity counter
            // and by the final whole-response serialization check.
            const int Limit=232*1024;
            var resultCapacity=new SerializedCapacity357(Limit,cancel);
            // Builds the response entry for one operation. Reference, array and block operations
            // use their own projections. Every other kind gets a generic change with the fixed
            // all-F handle string, the name from Names[index], and a kind string chosen by
            // operation type that falls back to "layer". The final flag is true for create
            // operations, and for table and leader style edits only when their Kind is the create
            // kind.
            StructureChange Project(StructureEdit operation,int index){
                cancel();StructureChange change;
                if(result.References.TryGetValue(index,out var reference))change=CadExternalReferences385.Project(args,index,reference);
                else if(result.Arrays.TryGetValue(index,out var array))change=CadBlockArray384.Project(args,index,array);
                else if(result.Blocks.TryGetValue(index,out var block))change=CadBlockWriter.Project(args,index,block);
                else change=new StructureChange(index,operation.Operation,new(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),
                    operation is NativeStyleLifecycle352 nativeStyle?NativeStyleLifecycleValidation352.RecordKind(nativeStyle):
                    operation is TableStyleEdit337?"table_style":
                    operation is MLeaderStyleEdit337?"mleader_style":
                    operation is StructureLifecycleEdit g?StructureLifecycleValidation.Kind(g):
                    operation is CreateLayoutEdit or RenameLayoutEdit or SetLayoutPropertiesEdit?"layout":
                    operation is SetViewportViewEdit or CreateViewportEdit or SetViewportClipping358 or ViewportLifecycleEdit?"viewport":
                    operation is CreateLinetypeEdit?"linetype":
                    operation is SetAttributeEdit?"attribute":
                    operation is CreateTextStyleEdit or SetTextStyleFontEdit or SetTextStylePropertiesEdit?"text_style":
                    operation is CreateDimensionStyleEdit or SetDimensionStylePropertiesEdit?"dimension_style":
                    "layer",result.Names[index],
                    operation is TableStyleEdit337 tableStyle?tableStyle.Kind=="create_table_style":
                    operation is MLeaderStyleEdit337 leaderStyle?leaderStyle.Kind=="create_mleader_style":
                    operation is CopyViewportEdit or CreateViewportEdit or CreateLayoutEdit or CreateLayerEdit
                        or CreateTextStyleEdit or CreateDimensionStyleEdit or CreateLinetypeEdit);
                // Layout creations also carry the decoration copies projected from their resolved
                // context.
                if(result.Layouts.TryGetValue(index,out var layout)) change=change with{decoration_copies=CadLayoutDecoration.Project(layout.Decorations,layout.Context)};
                // Every projected entry is added to resultCapacity, which counts against the same
                // Limit.
                resultCapacity.Add(change);return change;
            }
            // Most kinds store their resolution and continue. Create layer, set layer, reference,
            // attribute, array and block edits fall through to the linetype check below, which
            // acts only when a layer edit set expectedLayer.
            for(var index=0;index<args.Operations.Length;index++){
                cancel();LayerChanges? expectedLayer=null;
                if(args.Operations[index] is SetViewportClipping358 clip){
                    // The display name joins the viewport's name and the requested handle with a
                    // colon; for example, before-name "VP1" and handle "2A" give "VP1:2A".
                    var resolution=CadViewportClipping358.Resolve(args,clip,db,tr,cancel);inventory.Add<object>(CadViewportClipping358.SourceObservation(resolution));result.ViewportClipping.Add(index,resolution);result.Names.Add(index,resolution.Before.Name+":"+clip.Handle);continue;}
                if(args.Operations[index] is NativeStyleLifecycle352 nativeStyle){
                    // The new name is used when given, otherwise the expected existing name;
                    // leader-style and structure-lifecycle edits use the same fallback.
                    var resolution=CadNativeStyleLifecycle352.Resolve(nativeStyle,db,tr,cancel);result.NativeStyleLifecycle.Add(index,resolution);result.Names.Add(index,nativeStyle.Name??nativeStyle.ExpectedName);continue;}
                if(args.Operations[index] is TableStyleEdit337 tableStyle){
                    // Table styles fall back to the name of the resolved source style.
                    var resolution=CadTableStyleWriter337.Resolve(tableStyle,db,tr,cancel);result.TableStyles.Add(index,resolution);result.Names.Add(index,tableStyle.Name??resolution.SourceName);continue;}
                if(args.Operations[index] is MLeaderStyleEdit337 leaderStyle){
                    var resolution=CadMLeaderStyleWriter337.Resolve(args,leaderStyle,db,tr,cancel);result.LeaderStyles.Add(index,resolution);result.Names.Add(index,leaderStyle.Name??leaderStyle.ExpectedName);continue;}
                if(args.Operations[index] is ViewportLifecycleEdit viewportLifecycle){
                    // A repeated lifecycle edit receives the earlier resolution for the same
                    // viewport handle, or failing that the first one resolved. The first lifecycle
                    // edit in the batch receives null.
                    var sourceResult=result.ViewportLifecycle.Values.FirstOrDefault(item=>item.Edit.Handle==viewportLifecycle.Handle)??
                        result.ViewportLifecycle.Values.FirstOrDefault();
                    var resolution=CadViewportLifecycleWriter.Resolve(args,viewportLifecycle,db,tr,cancel,sourceResult);
                    // The observation is added to the inventory budget once per distinct Source,
                    // so several edits of one viewport are not counted twice.
                    if(result.ViewportLifecycle.Values.All(item=>item.Source!=resolution.Source))
                        inventory.Add(new{removed=resolution.Before,cleared=resolution.Appearance,nativeData=resolution.NativeData});
                    result.ViewportLifecycle.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                if(args.Operations[index] is StructureLifecycleEdit lifecycle){
                    var resolution=CadStructureLifecycleWriter.Resolve(args,lifecycle,db,tr,cancel);result.Lifecycle.Add(index,resolution);result.Names.Add(index,lifecycle.Name??lifecycle.ExpectedName);continue;}
                if(args.Operations[index] is RenameLayoutEdit or SetLayoutPropertiesEdit){
                    var resolution=CadLayoutEditor.Resolve(args,args.Operations[index],db,tr,cancel);
                    result.LayoutEdits.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                // The current-layer resolver returns only an id, so the name is read from the
                // layer record.
                if(args.Operations[index] is SetCurrentLayerEdit current){
                    var id=CadCurrentLayerWriter.Resolve(current,db,tr);result.Layers.Add(index,id);
                    result.Names.Add(index,((LayerTableRecord)tr.GetObject(id,OpenMode.ForRead)).Name);continue;}
                if(args.Operations[index] is RenameLayerEdit rename){
                    result.Layers.Add(index,CadLayerRenamer.Resolve(rename,db,tr));result.Names.Add(index,rename.Name);continue;}
                if(args.Operations[index] is CreateViewportEdit createViewport){
                    var resolution=CadViewportCreator.Resolve(args,createViewport,db,tr,cancel);
                    // The name is the resolved name followed by a colon and the same fixed all-F
                    // handle string the generic projection uses.
                    result.NewViewports.Add(index,resolution);result.Names.Add(index,resolution.Name+":FFFFFFFFFFFFFFFF");continue;}
                if(args.Operations[index] is CreateLayoutEdit createLayout){
                    var resolution=CadLayoutWriter.Resolve(args,createLayout,index,db,tr,cancel);
                    result.Layouts.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                if(args.Operations[index] is SetViewportViewEdit viewport){
                    var resolution=CadViewportWriter.Resolve(args,viewport,db,tr,cancel);
                    result.Viewports.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                if(args.Operations[index] is CreateLinetypeEdit linetypeEdit){
                    var resolution=CadLinetypeWriter.Resolve(args,linetypeEdit,db,tr,cancel);
                    result.NewLinetypes.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                if(args.Operations[index] is CreateDimensionStyleEdit or SetDimensionStylePropertiesEdit){
                    // Create and property edits share one dictionary, and the cast selects the
                    // matching overload. A notation warning from either is forwarded and does not
                    // stop the batch.
                    var resolution=args.Operations[index] is CreateDimensionStyleEdit createDimensionStyle?CadDimensionStyleWriter.Resolve(args,createDimensionStyle,db,tr,cancel):CadDimensionStyleWriter.Resolve(args,(SetDimensionStylePropertiesEdit)args.Operations[index],db,tr,cancel);
                    result.DimensionStyles.Add(index,resolution);result.Names.Add(index,resolution.Name);
                    if(resolution.NotationWarning is not null)warning?.Invoke(resolution.NotationWarning);
                    continue;}
                if(args.Operations[index] is SetTextStyleFontEdit fontCoverage){
                    var style=FontCoverage.Resolve(fontCoverage,db,tr,cancel,warning);
                    // Font coverage stores a text style id in Layers, which Preview and Apply read
                    // back as a TextStyleTableRecord.
                    result.Layers.Add(index,style.ObjectId);result.Names.Add(index,style.Name);continue;}
                if(args.Operations[index] is CreateTextStyleEdit or SetTextStylePropertiesEdit){
                    var resolution=args.Operations[index] is CreateTextStyleEdit createStyle?CadStyleWriter.Resolve(createStyle,db,tr,cancel):CadStyleWriter.Resolve((SetTextStylePropertiesEdit)args.Operations[index],db,tr,cancel);
                    result.Styles.Add(index,resolution);result.Names.Add(index,resolution.Name);continue;}
                if(args.Operations[index] is CreateLayerEdit created){
                    // Creation refuses a name already present in the stored layer table.
                    if(ltt.Has(created.Name))throw new DomainException("LAYER_EXISTS","Layer already exists; creation does not overwrite it.",false,new{index,name=created.Name});
                    // The requested properties become expectedLayer so any linetype they name is
                    // validated below. No Layers entry is added, because the record is only built
                    // in Preview.
                    expectedLayer=created.Properties;result.Names.Add(index,created.Name);
                }else if(args.Operations[index] is SetLayerEdit set){
                    var id=Find(db,set.Handle);
                    // Only an exact LayerTableRecord owned by this database's layer table is
                    // accepted; a subclass, another object type or a record owned elsewhere is
                    // OUT_OF_SCOPE.
                    if(tr.GetObject(id,OpenMode.ForRead) is not LayerTableRecord before || before.GetType()!=typeof(LayerTableRecord) || before.OwnerId!=ltt.ObjectId)throw new DomainException("OUT_OF_SCOPE","Expected a native layer-table record from this database.",false,null);
                    // Folds the requested properties into the projected state. A second
                    // SetLayerEdit on the same layer, or a later resolver calling State, therefore
                    // sees the combined result.
                    flags[id]=State(id).Change(set.Properties);result.Layers.Add(index,id);result.Names.Add(index,before.Name);expectedLayer=set.Properties;
                }else if(args.Operations[index] is ExternalReferenceEdit385 reference){
                    var resolution=CadExternalReferences385.Resolve(reference,args,db,tr,target,State,cancel);
                    result.References.Add(index,resolution);result.Names.Add(index,resolution.Name);
                }else if(args.Operations[index] is SetAttributeEdit attribute){
                    var resolution=CadBlockAttributeEditor.Resolve(attribute,db,tr,target,State,attributeTexts,cancel);
                    result.Attributes.Add(index,new(resolution.Block,resolution.Attribute));result.Names.Add(index,resolution.Tag);
                }else if(args.Operations[index] is InsertBlockArray384 or SetBlockArray384){
                    var resolution=CadBlockArray384.Resolve(args.Operations[index],db,tr,target,State,cancel);
                    result.Arrays.Add(index,resolution);result.Names.Add(index,resolution.Definition.Name);
                }else if(args.Operations[index] is DefineBlockEdit or InsertBlockEdit){
                    var resolution=CadBlockWriter.Resolve(args.Operations[index],db,tr,target,State,cancel,warning,false);result.Blocks.Add(index,resolution);result.Names.Add(index,resolution.Name);
                    // Only insertions add to the object budget, by the number of attribute ids
                    // they produce; definitions leave it unchanged. For example, from 10,
                    // inserting a block with 3 attributes checks 13.
                    if(args.Operations[index] is InsertBlockEdit) clippingBatch+=resolution.AttributeIds.Length;
                    BlockWriteValidation.CheckObjectBudget(clippingBatch);
                }
                else throw new DomainException("INVALID_ARGUMENT","Unknown structural write operation.",false,null);
                // layerName holds the linetype name from the layer's requested properties; it is
                // non-null only for create and set layer edits that name one.
                var layerName=expectedLayer?.Linetype;if(layerName is not null){
                    // The linetype must already be in the table and must not be dependent; its id
                    // is then stored for Preview and Apply to assign.
                    if(!lt.Has(layerName))throw new DomainException("LINETYPE_UNAVAILABLE","Linetype must already exist; no external file is loaded.",false,null);
                    var record=(LinetypeTableRecord)tr.GetObject(lt[layerName],OpenMode.ForRead);
                    if(record.IsDependent)throw new DomainException("LINETYPE_UNAVAILABLE","Dependent linetypes cannot be assigned.",false,null);
                    result.Linetypes.Add(index,record.ObjectId);
                }
            }
            // Runs once over all reference resolutions together, after every operation in the
            // batch has been resolved.
            CadExternalReferences385.Batch(result.References.Values);
            // Projects every operation in order; Project reads Names[index], which the loop above
            // added for each index.
            var changes=args.Operations.Select((operation,index)=>Project(operation,index)).ToArray();
            var clipping=result.ViewportClipping.Count==0?null:result.ViewportClipping.Select(pair=>CadViewportClipping358.ProjectResult(pair.Key,pair.Value)).ToArray();
            // The observation notice is sent only when the batch has clipping operations and a
            // warning sink was supplied.
            if(clipping is not null&&warning is not null)warning("VIEWPORT_CLIPPING_OBSERVATION: Native clipping may reframe the Paper viewport to the boundary extents. Model-to-Paper placement, scale and viewing basis are retained through verified derived view-height/center compensation. Native links, boundary curves, owning sheet membership/appearance and target/boundary readable metadata are verified. Unrelated sheet private data and opaque native/field internals are not exhaustively observable. Clipping changes visibility, not Model geometry or annotation association; inspect the rendered sheet detail.");
            var lifecycleChanges=result.ViewportLifecycle.Count==0?null:result.ViewportLifecycle.Select(pair=>CadViewportLifecycleWriter.ProjectResult(pair.Key,pair.Value)).ToArray();
            // Table-style entries take each resolution's source handle and consumer count; the
            // remaining fields are fixed values.
            var tableStyleChanges=result.TableStyles.Count==0?null:result.TableStyles.Select(pair=>new TableStyleChange337(pair.Key,new(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),new(args.BridgeId,args.DocumentId,pair.Value.Edit.SourceHandle),new string('F',64),pair.Value.Consumers.Length,null,null)).ToArray();
            // The whole projected response, including changes, lifecycle, table-style and clipping
            // parts, is serialized with the wire options and compared to Limit. A batch whose
            // answer would be too large is refused before anything is written.
            if(JsonSerializer.SerializeToUtf8Bytes(new ModifiedStructure(args.OperationId,"committed",false,changes,"single_command",lifecycleChanges,tableStyleChanges,null,null,clipping),Wire.Json).Length>Limit)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Projected structural result exceeds the bounded payload; split the batch.",false,null);
            return result;
        }
/// <summary>
/// Sets only the layer properties present in changes, and the linetype only when its id is not
/// null. It reads each one back and throws API_EXCEPTION if any did not stick, then applies RGB
/// colour, transparency and description. Preview calls it on new or cloned records and Apply on the
/// write-opened record, so both run the same checks.
/// </summary>
static void ApplyProperties(LayerTableRecord record,LayerChanges changes,ObjectId linetype){
                    // The ACI colour object is disposed right after assignment.
                    if(changes.ColorAci is int aci) using(var color=AcadColor.FromColorIndex(Teigha.Colors.ColorMethod.ByAci,(short)aci)) record.Color=color;
                    if(!linetype.IsNull)record.LinetypeObjectId=linetype;
                    // The int is cast straight to the enum, whose values are hundredths of a
                    // millimetre; for example, 25 becomes LineWeight025, which is 0.25 mm.
                    if(changes.LineweightHundredthMm is int lineweight)record.LineWeight=(LineWeight)lineweight;
                    if(changes.IsOff is bool off)record.IsOff=off;
                    if(changes.IsFrozen is bool frozen)record.IsFrozen=frozen;
                    if(changes.IsLocked is bool locked)record.IsLocked=locked;
                    if(changes.IsPlottable is bool plottable)record.IsPlottable=plottable;
                // An ACI request fails unless the read-back colour is by ACI with the same index,
                // and every other present field must equal its request. Appearance properties are
                // applied only after this check passes.
                using(var originalColor=record.Color){if((changes.ColorAci is int expectedAci&&(!originalColor.IsByAci||originalColor.ColorIndex!=expectedAci))||(!linetype.IsNull&&record.LinetypeObjectId!=linetype)||(changes.LineweightHundredthMm is int expectedWeight&&(int)record.LineWeight!=expectedWeight)||(changes.IsOff is bool expectedOff&&record.IsOff!=expectedOff)||(changes.IsFrozen is bool expectedFrozen&&record.IsFrozen!=expectedFrozen)||(changes.IsLocked is bool expectedLocked&&record.IsLocked!=expectedLocked)||(changes.IsPlottable is bool expectedPlottable&&record.IsPlottable!=expectedPlottable))throw new DomainException("API_EXCEPTION","Native layer setters did not retain the requested properties.",false,null);CadAppearanceProperties.Apply(record,changes.ColorRgb,changes.Transparency,changes.Description);}
        }

        /// <summary>
        /// Applies each edit to detached copies or new records so setter and verifier failures
        /// surface before Apply. Every clone or new record goes into owned, and the returned
        /// Prepared holds per-index entries that Apply looks up. Clipping and native-style
        /// lifecycle operations are only re-verified. trace, when given, receives markers around
        /// each external-reference preview.
        /// </summary>
        public static Prepared Preview(StructureWriteArguments args, Resolved resolved, Transaction tr, Database db, List<DBObject> owned, Action cancel, Action<string>? trace = null) {
            var layers = new Dictionary<int, LayerTableRecord>(); var blocks=new Dictionary<int,CadBlockWriter.Prepared>(); var styles=new Dictionary<int,TextStyleTableRecord>(); var dimensionStyles=new Dictionary<int,DimStyleTableRecord>(); var linetypes=new Dictionary<int,LinetypeTableRecord>(); var viewports=new Dictionary<int,CadViewportWriter.Prepared>(); var layouts=new Dictionary<int,CadLayoutWriter.Prepared>(); var newViewports=new Dictionary<int,CadViewportCreator.Prepared>(); var viewportLifecycle=new Dictionary<int,CadViewportLifecycleWriter.Prepared>(); var tableStyles=new Dictionary<int,CadTableStyleWriter337.Prepared>(); var leaderStyles=new Dictionary<int,MLeaderStyle>(); var arrays=new Dictionary<int,MInsertBlock>(); var references=new Dictionary<int,CadExternalReferences385.Prepared>(); var copies=new Dictionary<ObjectId,DBObject>(); var attributeText=new Dictionary<ObjectId,string>();
            // Keeps one clone per source id, so several edits of the same object accumulate on a
            // single copy. The clone is added to owned before the detachment check, so it stays
            // tracked even when a clone with a non-null ObjectId is rejected.
            DBObject Clone(ObjectId id) { if (!copies.TryGetValue(id, out var clone)) { clone = (DBObject)((RXObject)tr.GetObject(id, OpenMode.ForRead)).Clone(); owned.Add(clone); if (!clone.ObjectId.IsNull) throw new DomainException("API_EXCEPTION","Preview clone is not detached; no write was opened.",false,null); copies.Add(id, clone); } return clone; }
            // The linetype id found by Resolve, or ObjectId.Null when the layer edit named none,
            // in which case ApplyProperties leaves the linetype alone.
            for (var i = 0; i < args.Operations.Length; i++) { cancel(); var linetype = resolved.Linetypes.TryGetValue(i,out var selectedLinetype)?selectedLinetype:ObjectId.Null;
                // Clipping is re-verified against the current state, and nothing is stored for
                // Apply.
                if(args.Operations[i] is SetViewportClipping358 clip){CadViewportClipping358.Verify(resolved.ViewportClipping[i],db,tr,cancel);continue;}
                if(args.Operations[i] is NativeStyleLifecycle352 nativeStyle){CadNativeStyleLifecycle352.Verify(resolved.NativeStyleLifecycle[i],db,tr,cancel,"STYLE_STATE_CHANGED",false);continue;}
                if(args.Operations[i] is TableStyleEdit337 tableStyle){tableStyles.Add(i,CadTableStyleWriter337.Preview(resolved.TableStyles[i],db,tr,owned,cancel));continue;}
                if(args.Operations[i] is MLeaderStyleEdit337 leaderStyle){leaderStyles.Add(i,CadMLeaderStyleWriter337.Preview(resolved.LeaderStyles[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is ViewportLifecycleEdit viewportLifecycleEdit){viewportLifecycle.Add(i,CadViewportLifecycleWriter.Preview(resolved.ViewportLifecycle[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is StructureLifecycleEdit lifecycle){CadStructureLifecycleWriter.Preview(resolved.Lifecycle[i],db,tr,owned,cancel);continue;}
                if(args.Operations[i] is RenameLayoutEdit or SetLayoutPropertiesEdit){CadLayoutEditor.Preview(resolved.LayoutEdits[i],tr,owned,cancel);continue;}
                // Nothing to prepare; Apply switches the current layer directly.
                if(args.Operations[i] is SetCurrentLayerEdit) continue;
                if(args.Operations[i] is CreateViewportEdit){newViewports.Add(i,CadViewportCreator.Preview(resolved.NewViewports[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is CreateLayoutEdit){layouts.Add(i,CadLayoutWriter.Preview(resolved.Layouts[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is SetViewportViewEdit){viewports.Add(i,CadViewportWriter.Preview(resolved.Viewports[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is CreateLinetypeEdit){linetypes.Add(i,CadLinetypeWriter.Preview(resolved.NewLinetypes[i],tr,db,owned,cancel));continue;}
                if(args.Operations[i] is CreateDimensionStyleEdit or SetDimensionStylePropertiesEdit){dimensionStyles.Add(i,CadDimensionStyleWriter.Preview(resolved.DimensionStyles[i],tr,db,owned,cancel));continue;}
                // Here Layers[i] holds the text style id, and the font change is tried on a clone
                // of that style.
                if(args.Operations[i] is SetTextStyleFontEdit fontCoverage){FontCoverage.Apply((TextStyleTableRecord)Clone(resolved.Layers[i]),fontCoverage);continue;}
                if(args.Operations[i] is CreateTextStyleEdit or SetTextStylePropertiesEdit){styles.Add(i,CadStyleWriter.Preview(resolved.Styles[i],tr,owned,cancel));continue;}
                // A new LayerTableRecord that belongs to no database; Apply later adds this same
                // object to the layer table.
                if(args.Operations[i] is CreateLayerEdit created){var layer=new LayerTableRecord();owned.Add(layer);layer.Name=created.Name;ApplyProperties(layer,created.Properties,linetype);layers.Add(i,layer);
                }else if(args.Operations[i] is SetLayerEdit set){ApplyProperties((LayerTableRecord)Clone(resolved.Layers[i]),set.Properties,linetype);
                }else if(args.Operations[i] is RenameLayerEdit rename){CadLayerRenamer.Preview(rename,owned);
                }else if(args.Operations[i] is ExternalReferenceEdit385 reference){
                    // The index is copied so the trace lambda captures a per-iteration value
                    // instead of the single loop variable. For example, at index 3 a nested tag
                    // "x" is traced as "reference_3_preview_x".
                    var referenceIndex=i;
                    trace?.Invoke("reference_"+referenceIndex+"_preview_before");
                    references.Add(i,CadExternalReferences385.Preview(resolved.References[i],owned,cancel,v=>trace?.Invoke("reference_"+referenceIndex+"_preview_"+v)));
                    trace?.Invoke("reference_"+referenceIndex+"_preview_returned");
                }else if(args.Operations[i] is SetAttributeEdit text&&text.ContentType=="mtext"){
                    // MText attribute edits are previewed against the stored attribute, not a
                    // clone. Each receives the text from any earlier MText edit of the same
                    // attribute in this batch, or null the first time, and then records its own
                    // text for the next one.
                    var target=resolved.Attributes[i].Attribute;attributeText.TryGetValue(target,out var previous);
                    NativeAttributeMText377.Preview((AttributeReference)tr.GetObject(target,OpenMode.ForRead),text,previous,cancel);attributeText[target]=text.Text;
                }else if(args.Operations[i] is SetAttributeEdit attribute){
                    CadBlockAttributeEditor.Preview((AttributeReference)Clone(resolved.Attributes[i].Attribute),attribute,db,tr,cancel);
                }else if(args.Operations[i] is InsertBlockArray384 or SetBlockArray384){
                    arrays.Add(i,CadBlockArray384.Preview(resolved.Arrays[i],tr,owned,cancel));
                }else if(args.Operations[i] is DefineBlockEdit or InsertBlockEdit){
                    blocks.Add(i,CadBlockWriter.Preview(args.Operations[i],resolved.Blocks[i],tr,owned,cancel));
                }else throw new DomainException("INVALID_ARGUMENT","Unknown structural preview operation.",false,null);
            }
            // Arrays and References are not constructor parameters, so they are copied in after
            // construction.
            var prepared=new Prepared(layers,blocks,styles,dimensionStyles,linetypes,viewports,layouts,newViewports,viewportLifecycle,tableStyles,leaderStyles);
            foreach(var pair in arrays)prepared.Arrays.Add(pair.Key,pair.Value);
            foreach(var pair in references)prepared.References.Add(pair.Key,pair.Value);
            return prepared;
        }
        /// <summary>
        /// Per-index preview results handed to Apply. Layers holds only the new records built for
        /// CreateLayerEdit.
        /// </summary>
        internal sealed record Prepared(Dictionary<int,LayerTableRecord> Layers,Dictionary<int,CadBlockWriter.Prepared> Blocks,Dictionary<int,TextStyleTableRecord> Styles,Dictionary<int,DimStyleTableRecord> DimensionStyles,Dictionary<int,LinetypeTableRecord> NewLinetypes,Dictionary<int,CadViewportWriter.Prepared> Viewports,Dictionary<int,CadLayoutWriter.Prepared> Layouts,Dictionary<int,CadViewportCreator.Prepared> NewViewports,Dictionary<int,CadViewportLifecycleWriter.Prepared> ViewportLifecycle,Dictionary<int,CadTableStyleWriter337.Prepared> TableStyles,Dictionary<int,MLeaderStyle> LeaderStyles){
            public Dictionary<int,MInsertBlock> Arrays{get;}=new();
            public Dictionary<int,CadExternalReferences385.Prepared> References{get;}=new();
        }
        /// <summary>
        /// Writes the batch through tr using the entries Resolve and Preview stored for each index,
        /// and returns the committed result. job.CheckCancellation runs before each operation.
        /// nativeFormatWarnings, when given, collects warnings from the native-style, table-style
        /// and leader-style writers.
        /// </summary>
        public static ModifiedStructure Apply(StructureWriteArguments args, Resolved resolved, Prepared prepared, Transaction tr, Database db, WriteJob job, Action<string>? trace=null,List<string>? nativeFormatWarnings=null){
            // When the batch holds any clipping operation, only the clipping group is applied and
            // the method returns at once with "not_guaranteed"; the loop below is not reached.
            if(resolved.ViewportClipping.Count>0){var changes=CadViewportClipping358.ApplyGroup(resolved.ViewportClipping,db,tr,job);
                return new ModifiedStructure(args.OperationId,"committed",false,changes,"not_guaranteed",null,null,null,null,resolved.ViewportClipping.Select(pair=>CadViewportClipping358.ProjectResult(pair.Key,pair.Value)).ToArray());}
            var changesOut=new List<StructureChange>();var lifecycle=new List<ViewportLifecycleChange>();var tableStyleChanges=new List<TableStyleChange337>();
            // Same linetype lookup as Preview. Only SetLayerEdit uses it here, because created
            // layers already had it applied in Preview.
            for(var index=0;index<args.Operations.Length;index++){job.CheckCancellation();var linetype=resolved.Linetypes.TryGetValue(index,out var selectedLinetype)?selectedLinetype:ObjectId.Null;
                if(args.Operations[index] is ExternalReferenceEdit385 reference){changesOut.Add(CadExternalReferences385.Apply(args,index,resolved.References[index],prepared.References[index],db,tr,job,trace));continue;}
                if(args.Operations[index] is NativeStyleLifecycle352 nativeStyle){changesOut.Add(CadNativeStyleLifecycle352.Apply(args,index,resolved.NativeStyleLifecycle[index],db,tr,job,nativeFormatWarnings));continue;}
                if(args.Operations[index] is TableStyleEdit337 tableStyle){var result=CadTableStyleWriter337.Apply(args,index,resolved.TableStyles[index],prepared.TableStyles[index],db,tr,job);changesOut.Add(result.Change);tableStyleChanges.Add(result.Details);if(result.Details.warnings is not null&&nativeFormatWarnings is not null)nativeFormatWarnings.AddRange(result.Details.warnings);continue;}
                if(args.Operations[index] is MLeaderStyleEdit337 leaderStyle){changesOut.Add(CadMLeaderStyleWriter337.Apply(index,resolved.LeaderStyles[index],prepared.LeaderStyles[index],tr,db,job,nativeFormatWarnings));continue;}
                if(args.Operations[index] is ViewportLifecycleEdit viewportLifecycle){var result=CadViewportLifecycleWriter.Apply(index,resolved.ViewportLifecycle[index],prepared.ViewportLifecycle[index],tr,db,job,trace);changesOut.Add(result.Change);lifecycle.Add(result.Result);continue;}
                if(args.Operations[index] is RenameLayoutEdit or SetLayoutPropertiesEdit){changesOut.Add(CadLayoutEditor.Apply(index,resolved.LayoutEdits[index],tr,db,job));continue;}
                // Delegated writers add their own change and continue. The branches that set id
                // and kind fall through to the generic change record at the end of the loop, and
                // isNew is true only for layer creation.
                string kind;ObjectId id;var isNew=false;
                // Among the locally handled kinds, font coverage writes the real style and then
                // refreshes dimensions that use it. Layer creation adds the prepared record to the
                // table and registers it with the transaction. Attribute edits resolve the write
                // space again at apply time.
                if(args.Operations[index] is SetCurrentLayerEdit current){id=resolved.Layers[index];CadCurrentLayerWriter.Apply(current,id,db,tr);kind="layer";}
                else if(args.Operations[index] is StructureLifecycleEdit lifecycleEdit){changesOut.Add(CadStructureLifecycleWriter.Apply(index,resolved.Lifecycle[index],db,tr,job));continue;}
                else if(args.Operations[index] is CreateViewportEdit){changesOut.Add(CadViewportCreator.Apply(index,resolved.NewViewports[index],prepared.NewViewports[index],tr,db,job,trace));continue;}
                else if(args.Operations[index] is CreateLayoutEdit){changesOut.Add(CadLayoutWriter.Apply(index,resolved.Layouts[index],prepared.Layouts[index],tr,db,job));continue;}
                else if(args.Operations[index] is SetViewportViewEdit){changesOut.Add(CadViewportWriter.Apply(index,resolved.Viewports[index],prepared.Viewports[index],tr,db,job));continue;}
                else if(args.Operations[index] is CreateLinetypeEdit){changesOut.Add(CadLinetypeWriter.Apply(index,resolved.NewLinetypes[index],prepared.NewLinetypes[index],tr,db,job));continue;}
                else if(args.Operations[index] is CreateDimensionStyleEdit or SetDimensionStylePropertiesEdit){changesOut.Add(CadDimensionStyleWriter.Apply(args,index,resolved.DimensionStyles[index],prepared.DimensionStyles[index],tr,db,job));continue;}
                else if(args.Operations[index] is SetTextStyleFontEdit fontCoverage){id=resolved.Layers[index];FontCoverage.Apply((TextStyleTableRecord)tr.GetObject(id,OpenMode.ForWrite),fontCoverage);FontCoverage.RefreshDimensions(db,tr,id,job.CheckCancellation);kind="text_style";}
                else if(args.Operations[index] is CreateTextStyleEdit or SetTextStylePropertiesEdit){changesOut.Add(CadStyleWriter.Apply(args,index,resolved.Styles[index],prepared.Styles[index],tr,job));continue;}
                else if(args.Operations[index] is CreateLayerEdit){var table=(LayerTable)tr.GetObject(resolved.LayerTable,OpenMode.ForWrite);var record=prepared.Layers[index];id=table.Add(record);tr.AddNewlyCreatedDBObject(record,true);kind="layer";isNew=true;}
                else if(args.Operations[index] is SetLayerEdit set){id=resolved.Layers[index];ApplyProperties((LayerTableRecord)tr.GetObject(id,OpenMode.ForWrite),set.Properties,linetype);kind="layer";}
                else if(args.Operations[index] is RenameLayerEdit rename){id=resolved.Layers[index];CadLayerRenamer.Apply(rename,id,db,tr);kind="layer";}
                else if(args.Operations[index] is SetAttributeEdit attribute){id=resolved.Attributes[index].Attribute;var resolvedSpace=CadBlockSpace.RequireWriteSpace(db,tr,args.EffectiveTargetSpace,job.CheckCancellation);CadBlockAttributeEditor.Apply(attribute,resolved.Attributes[index].Block,id,resolvedSpace,db,tr,job.CheckCancellation);kind="attribute";}
                else if(args.Operations[index] is InsertBlockArray384 or SetBlockArray384){changesOut.Add(CadBlockArray384.Apply(args,index,resolved.Arrays[index],prepared.Arrays[index],db,tr,job));continue;}
                else if(args.Operations[index] is DefineBlockEdit or InsertBlockEdit){changesOut.Add(CadBlockWriter.Apply(args,index,resolved.Blocks[index],prepared.Blocks[index],tr,job));continue;}
                else throw new DomainException("INVALID_ARGUMENT","Unknown structural write operation.",false,null);
                // The handle is normalized before it goes into the response, and the name is the
                // one Resolve recorded.
                changesOut.Add(new StructureChange(index,args.Operations[index].Operation,new(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(id.Handle.ToString())),kind,resolved.Names[index],isNew));
            }
            // Lifecycle and table-style parts are null rather than empty when no such operation
            // ran.
            return new ModifiedStructure(args.OperationId,"committed",false,changesOut.ToArray(),"single_command",lifecycle.Count==0?null:lifecycle.ToArray(),tableStyleChanges.Count==0?null:tableStyleChanges.ToArray());
        }
    }
}
