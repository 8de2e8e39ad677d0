/*
 * Walks the definition graph under a block reference, rejects anything outside ordinary static
 * local block content, and records what a later check must find unchanged. Resolve drives a
 * depth-first stack walk from the root's definition. Definition, Symbols, Independent and
 * CheckLeaf validate each record and entity, Remember stores one JSON Snapshot per object, and
 * drawable members become Leaf entries carrying their accumulated transform. Resolved.Verify takes
 * each snapshot again and compares it with the stored one. The caller's check callback runs before
 * most units of work, and one 232 KiB byte budget bounds the recorded data.
 */
using Teigha.DatabaseServices; using Teigha.Geometry;
using JsonElement=System.Text.Json.JsonElement;
using JsonSerializer=System.Text.Json.JsonSerializer;
using System;using System.Collections.Generic;using System.Linq;using Ids=System.Collections.Generic.IEnumerable<Teigha.DatabaseServices.ObjectId>;
namespace NanoCADBridge;
internal static class CadBlockPlacementGraph{
    /// <summary>
    /// Validation failures raise UNSUPPORTED_BLOCK_CONTENT here; the size and changed-definition
    /// errors are thrown directly where they arise.
    /// </summary>
    static void Require(bool condition,string message){if(!condition)throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_BLOCK_CONTENT",message,false);}
    /// <summary>
    /// Handle text is the identity used in snapshots; a null id maps to null, so an absent owner or
    /// extension dictionary serializes as null.
    /// </summary>
    static string Id(ObjectId id)=>id.IsNull?null:id.Handle.ToString();
    /// <summary>
    /// Rejects objects that carry fields or reactors the helper does not class as organizational;
    /// applied to definitions, nested insertions and leaves alike.
    /// </summary>
    static void Independent(DBObject item){if(item.HasFields||CadDrawingGroups431.HasNonOrganizationalReactors(item,null,null))Require(false,"Existing block placement excludes fields and geometric persistent associations in its definition graph; native selection Groups are retained.");}
    static BlockTableRecord Definition(ObjectId id,Database db,Transaction tr){
        // The id is checked before it is opened, so a null, invalid or erased definition fails
        // with this message.
        Require(!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"Shared block definition is unavailable.");
        Require(tr.GetObject(id,OpenMode.ForRead) is BlockTableRecord,"Expected a native shared block definition.");
        var d=(BlockTableRecord)tr.GetObject(id,OpenMode.ForRead);
        // Exact type equality rules out subclasses, and the owner test keeps only records of this
        // database's block table; layouts such as model space are refused as well.
        Require(d.GetType()==typeof(BlockTableRecord)&&d.OwnerId==db.BlockTableId&&!d.IsAnonymous&&!d.IsDynamicBlock&&!d.IsLayout&&!d.IsDependent&&!d.IsFromExternalReference&&!d.IsFromOverlayReference,"Existing placement requires ordinary static local definitions; dynamic, anonymous and external-reference graphs remain protected.");
        Independent(d);return d;
    }
    static void Symbols(Entity entity,Database db,Transaction tr){
        // Layer and linetype must be the exact record types, owned by this database's own tables
        // and not dependent records.
        Require(entity.LayerId is{IsNull:false} layerId&&tr.GetObject(layerId,OpenMode.ForRead) is LayerTableRecord layer&&layer.GetType()==typeof(LayerTableRecord)&&layer.OwnerId==db.LayerTableId&&!layer.IsDependent,"Definition members require existing native local layers.");
        Require(entity.LinetypeId is{IsNull:false} linetypeId&&tr.GetObject(linetypeId,OpenMode.ForRead) is LinetypeTableRecord lt&&lt.GetType()==typeof(LinetypeTableRecord)&&lt.OwnerId==db.LinetypeTableId&&!lt.IsDependent,"Definition members require existing native local linetypes.");
        // DBText also matches attribute definitions and references, since both derive from it, so
        // their text styles are checked here too.
        if(entity is DBText text){
            var style=tr.GetObject(text.TextStyleId,OpenMode.ForRead) as TextStyleTableRecord;Require(style!=null&&style.GetType()==typeof(TextStyleTableRecord)&&style.OwnerId==db.TextStyleTableId&&!style.IsDependent&&!style.IsShapeFile&&!style.IsVertical,"Definition text requires a local horizontal non-shape text style.");
        }else if(entity is MText mtext){
            var style=tr.GetObject(mtext.TextStyleId,OpenMode.ForRead) as TextStyleTableRecord;Require(style!=null&&style.GetType()==typeof(TextStyleTableRecord)&&style.OwnerId==db.TextStyleTableId&&!style.IsDependent&&!style.IsShapeFile&&!style.IsVertical,"Definition MText requires a local horizontal non-shape text style.");
        }
    }
    /// <summary>
    /// Exact type comparison makes subclasses fail, which is why AttributeDefinition and
    /// AttributeReference are listed beside DBText.
    /// </summary>
    static bool Primitive(Entity entity){var type=entity.GetType();return type==typeof(Line)||type==typeof(Circle)||type==typeof(Arc)||type==typeof(Ellipse)||type==typeof(Spline)||type==typeof(Polyline)||type==typeof(DBText)||type==typeof(MText)||type==typeof(AttributeDefinition)||type==typeof(AttributeReference)||type==typeof(Hatch);}
    /// <summary>
    /// Hatches and attribute references get their own geometry checks; every other primitive,
    /// attribute definitions included, goes through the general geometry check.
    /// </summary>
    static void LeafScope(Entity entity,Action check){Require(Primitive(entity),"Existing placement supports native planar curves, text, native single/multiline attributes and MText leaves; other definition members require their owning adapter.");Require(entity.Annotative!=AnnotativeStates.True,"Annotative definition leaves require their owning context adapter.");if(entity.GetType()==typeof(Hatch))CadBlockTemplate391.RequireHatch((Hatch)entity,check);else if(entity is AttributeReference attribute)CadBlockMover.RequireAttributeGeometry(attribute);else CadModifier.CheckGeometry(entity,check,false);}
    /// <summary>
    /// Order runs from associations through symbol tables to type and geometry, then the multiline
    /// check for any DBText-derived leaf. Resolve uses it for every leaf, including nested
    /// attribute references.
    /// </summary>
    internal static void CheckLeaf(Entity entity,Database db,Transaction tr,Action check){check();Independent(entity);Symbols(entity,db,tr);LeafScope(entity,check);if(entity is DBText t)NativeBlockMultiline442.Check(t,db,tr,check);}
    /// <summary>
    /// Charges handle length plus three bytes per live id against 237568 bytes; for example, handle
    /// "2F" costs 5. Erased ids are skipped and cost nothing.
    /// </summary>
    static string[] Members(Ids ids,Action check){var result=new List<string>();long bytes=0;foreach(var item in ids){check();if(!item.IsErased&&!item.IsEffectivelyErased){var value=Id(item);bytes+=value.Length+3;if(bytes>232L*1024)throw new NanoCAD.Contracts.DomainException("ENTITY_TOO_LARGE","Shared definition identity data exceeds the actual bounded byte budget.",false);result.Add(value);}}return result.ToArray();}
    /// <summary>
    /// A definition snapshot records header values and the ordered member handles. An entity
    /// snapshot combines the adapter's detail with hatch, preserved-property, multiline and
    /// attribute data, leaving each part null where the entity type lacks it.
    /// </summary>
    static JsonElement Snapshot(DBObject item,Action check){check();object value;if(item is BlockTableRecord blockDefinition){var members=Members(blockDefinition.Cast<ObjectId>(),check);value=new{blockDefinition.Name,Origin=new[]{blockDefinition.Origin.X,blockDefinition.Origin.Y,blockDefinition.Origin.Z},UnitsV=(int)blockDefinition.Units,Scaling=(int)blockDefinition.BlockScaling,blockDefinition.Explodable,Entities=members};}else{var e=(Entity)item;var summary=EntityAdapter.Summary(e,ObjectId.Null,"00000000-0000-0000-0000-000000000000","00000000-0000-0000-0000-000000000000",false);var detail=EntityAdapter.Detail(e,summary,System.Threading.CancellationToken.None,false,true,true);object hatch=e.GetType()==typeof(Hatch)?CadBlockTemplate391.StoredHatch((Hatch)e,check):null;var preserved=CadBlockMover.PreservedProperties(e);var text=e as DBText;var multi=text==null?default(JsonElement?):NativeBlockMultiline442.Capture(text,check);var members=e is BlockReference insertion?Members(insertion.AttributeCollection.Cast<ObjectId>(),check):null;var tag=e is AttributeDefinition definitionAttribute?definitionAttribute.Tag:e is AttributeReference referenceAttribute?referenceAttribute.Tag:null;var invisible=e is AttributeDefinition invisibleDefinition?invisibleDefinition.Invisible:e is AttributeReference invisibleReference?invisibleReference.Invisible:(bool?)null;var isConstant=e is AttributeDefinition constantDefinition?constantDefinition.Constant:e is AttributeReference constantReference?constantReference.IsConstant:(bool?)null;var definitionMeta=e is AttributeDefinition attributeDefinition?new{attributeDefinition.Prompt,attributeDefinition.Preset,attributeDefinition.Verifiable,attributeDefinition.LockPositionInBlock}:null;var lock_=e is AttributeReference attributeReference?attributeReference.LockPositionInBlock:(bool?)null;
                value=new{Summary=detail,Hatch=hatch,Preserved=preserved,MultiLine=multi,AttributeReferences=members,Tag=tag,Invisible=invisible,IsConstant=isConstant,DefinitionMeta=definitionMeta,LockPosition=lock_};}
        // The envelope adds id, owner, exact type name and extension dictionary handle, so Verify
        // also catches ownership or type changes.
        check();return NanoCAD.Contracts.Wire.Element(new{Id=Id(item.ObjectId),Owner=Id(item.OwnerId),TypeName=item.GetType().FullName,ExtensionDictionary=Id(item.ExtensionDictionary),Value=value});
    }
    /// <summary>
    /// ToRoot maps the leaf's own definition into the root definition's coordinates; leaves
    /// directly in the root definition carry the identity matrix.
    /// </summary>
    internal sealed record Leaf(ObjectId Id,Matrix3d ToRoot);
    internal sealed record State(ObjectId Id,JsonElement Value);
    internal sealed record Resolved(Leaf[] Leaves,State[] States,ObjectId[] Definitions,int Vertices){
        /// <summary>
        /// The first recorded object that is now erased, or whose fresh snapshot differs under
        /// SameProperties, throws.
        /// </summary>
        public void Verify(Transaction tr,Action check){foreach(var state in States){check();if(state.Id.IsErased||state.Id.IsEffectivelyErased||!NanoCAD.Contracts.BlockMoveGeometry.SameProperties(state.Value,Snapshot(tr.GetObject(state.Id,OpenMode.ForRead),check)))throw new NanoCAD.Contracts.DomainException("BLOCK_DEFINITION_CHANGED","Placement changed the identity, ownership or stored data of a shared static block definition.",false);}}
    }
    public static Resolved Resolve(BlockReference root,Database db,Transaction tr,Action check){
        // active holds the definitions on the current path, pending holds enter and leave frames,
        // and states is keyed by id so each object is snapshotted once.
        var leaves=new List<Leaf>();var states=new Dictionary<ObjectId,State>();var definitions=new HashSet<ObjectId>();var active=new HashSet<ObjectId>();var pending=new Stack<(ObjectId Id,Matrix3d Transform,bool Leave)>();long bytes=0;int vertices=0;
        // One budget is shared by all snapshots and by the per-leaf and per-insertion overheads.
        void Bytes(int count){bytes+=count;if(bytes>232L*1024)throw new NanoCAD.Contracts.DomainException("ENTITY_TOO_LARGE","Existing block placement graph exceeds the actual bounded snapshot-byte budget.",false);}
        // An object reached again through another insertion is neither snapshotted nor charged a
        // second time.
        void Remember(DBObject item){if(states.ContainsKey(item.ObjectId))return;var value=Snapshot(item,check);Bytes(JsonSerializer.SerializeToUtf8Bytes(value,NanoCAD.Contracts.Wire.Json).Length);states.Add(item.ObjectId,new State(item.ObjectId,value));}
        // Each leaf still costs 160 bytes when its object was already recorded, so a definition
        // inserted twice charges its leaves twice. A 4-vertex polyline adds 4 to vertices; lines,
        // arcs and text add 0.
        void AddLeaf(Entity entity,Matrix3d transform){CheckLeaf(entity,db,tr,check);Remember(entity);Bytes(160);leaves.Add(new Leaf(entity.ObjectId,transform));vertices+=entity is Polyline p?p.NumberOfVertices:entity is Spline s?s.NumControlPoints:0;}
        pending.Push((root.BlockTableRecord,Matrix3d.Identity,false));
        while(pending.Count!=0){check();var(id,transform,leave)=pending.Pop();if(leave){active.Remove(id);continue;}
            // Only a definition already on the current path counts as a cycle. A definition shared
            // by two sibling insertions is walked once per insertion, because its leave frame has
            // removed it by then.
            Require(active.Add(id),"Cyclic static block definitions cannot be placed through this adapter.");var definition=Definition(id,db,tr);definitions.Add(id);Remember(definition);
            // Pushed before the members' frames so it pops only after the whole subtree below this
            // definition is done.
            pending.Push((id,transform,true));
            foreach(ObjectId objectId in definition){check();if(objectId.IsErased||objectId.IsEffectivelyErased)continue;Require(tr.GetObject(objectId,OpenMode.ForRead) is Entity,"Definition has a non-entity member.");var entity=(Entity)tr.GetObject(objectId,OpenMode.ForRead);Require(entity.OwnerId==definition.ObjectId,"Definition member owner does not match its native definition.");
                // Nested insertions are not leaves. Their attributes become leaves with the parent
                // transform, being owned by the insertion in the parent definition, while the
                // child definition is pushed with transform*BlockTransform. Example: root member A
                // with T1 holding B with T2 gives leaves inside B the matrix T1*T2.
                if(entity.GetType()==typeof(BlockReference)||entity.GetType()==typeof(MInsertBlock)){var insertion=(BlockReference)entity;Independent(insertion);Symbols(insertion,db,tr);CadBlockMover.CheckRoot(insertion);Remember(insertion);foreach(ObjectId attributeId in insertion.AttributeCollection){check();Require(!attributeId.IsErased&&!attributeId.IsEffectivelyErased&&tr.GetObject(attributeId,OpenMode.ForRead) is AttributeReference,"Nested insertion has an unavailable attribute.");var attribute=(AttributeReference)tr.GetObject(attributeId,OpenMode.ForRead);Require(attribute.OwnerId==insertion.ObjectId,"Nested attribute owner does not match its insertion.");AddLeaf(attribute,transform);}Bytes(160);pending.Push((insertion.BlockTableRecord,transform*insertion.BlockTransform,false));continue;}
                AddLeaf(entity,transform);
            }
        }
        // A graph holding only nested insertions or empty definitions is refused; definitions
        // lists each distinct definition once.
        Require(leaves.Count!=0,"Existing placement requires at least one supported native leaf.");return new Resolved(leaves.ToArray(),states.Values.ToArray(),definitions.ToArray(),vertices);
    }
}
