/*
 * Writes block definitions and block insertions into a Teigha drawing in stages that share one
 * Resolved record per operation. Resolve reads the drawing and checks names, layers, text styles
 * and definition contents, then gathers the object ids needed later. Preview builds detached
 * objects into a Prepared record and checks native transforms against the independent
 * BlockPlacement. Project describes the change without reading the database, while Apply adds the
 * Prepared objects within the caller's transaction and checks them again. VerifyCommitted re-reads
 * the results in a fresh transaction. Nested occurrences inside a definition are keyed by their
 * entity index in both Resolved.Nested and Prepared.Nested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using AcDb=Teigha.DatabaseServices;

namespace NanoCADBridge
{
    /// <summary>
    /// Static helpers; none of its methods keeps state between calls, so everything passes through
    /// Resolved, Prepared and the owned list.
    /// </summary>
    internal static class CadBlockWriter
    {
        /// <summary>
        /// For a definition, Definition is ObjectId.Null and EntityStyles has one slot per
        /// requested entity. For an insertion, EntityStyles is empty and PrimitiveIds,
        /// AttributeIds, Templates and Values line up by attribute index.
        /// </summary>
        internal sealed record Resolved(
            ObjectId BlockTable,ObjectId Model,ObjectId Definition,ObjectId LayerZero,ObjectId InsertionLayer,
            ObjectId ByLayerLinetype,string Name,ObjectId[] EntityStyles,ObjectId[] AttributeStyles,
            ObjectId[] PrimitiveIds,ObjectId[] AttributeIds,BlockAttributeSpec[] Templates,string[] Values,
            BlockPlacement Placement,int PreviewVertices)
        {internal CadBlockPlacementGraph.Resolved? Graph{get;init;}
            /// <summary>
            /// Keys are indexes into the definition's entity list whose spec is a nested
            /// occurrence; other indexes have no entry.
            /// </summary>
            internal Dictionary<int,Resolved> Nested{get;init;}=new Dictionary<int,Resolved>();
        }
        /// <summary>
        /// A definition fills Definition and Members, with entities first and attribute definitions
        /// after them. An insertion fills Insertion and Attributes and leaves Definition null.
        /// </summary>
        internal sealed record Prepared(BlockTableRecord? Definition,Entity[] Members,BlockReference? Insertion,AttributeReference[] Attributes)
        {internal Dictionary<int,Prepared> Nested{get;init;}=new Dictionary<int,Prepared>();
        }
        /// <summary>
        /// Lifts a 2D point onto the Z=0 plane, the only plane the block checks accept.
        /// </summary>
        static Point3d Point(Point2 point)=>new Point3d(point.X,point.Y,0);
        /// <summary>
        /// Compares exact runtime types, so a subclass of any listed type is not treated as a
        /// primitive.
        /// </summary>
        static bool Primitive(Type type)=>type==typeof(Line)||type==typeof(Circle)||type==typeof(Arc)||
            type==typeof(Ellipse)||type==typeof(Spline)||type==typeof(Polyline)||type==typeof(DBText)||type==typeof(MText)||
            type==typeof(Hatch)||type==typeof(BlockReference)||type==typeof(MInsertBlock);
        /// <summary>
        /// Accepts only a value within 1e-9 of zero. For example, 1e-10 passes, while 1e-8 or NaN
        /// throws OUT_OF_SCOPE.
        /// </summary>
        static void Plane(double value){if(!double.IsFinite(value)||Math.Abs(value)>1e-9)throw new DomainException("OUT_OF_SCOPE","Block contents require XY at Z=0 with a positive Z normal.");}
        /// <summary>
        /// Rejects a non-zero Z first, then any X or Y that is non-finite or larger than 1e9 in
        /// magnitude.
        /// </summary>
        static Point2 XY(Point3d point){Plane(point.Z);if(!double.IsFinite(point.X)||!double.IsFinite(point.Y)||Math.Abs(point.X)>1e9||Math.Abs(point.Y)>1e9)throw new DomainException("INVALID_GEOMETRY","Block coordinate exceeds finite limits.");return new Point2(point.X,point.Y);}
        /// <summary>
        /// The style must be exactly a TextStyleTableRecord owned by this drawing's style table. It
        /// must not be dependent, vertical or a shape file, and its TextSize must be 0, so the
        /// entity's own height applies.
        /// </summary>
        static ObjectId Style(ObjectId id,Database db,Transaction tr){if(tr.GetObject(id,OpenMode.ForRead) is not TextStyleTableRecord style||style.GetType()!=typeof(TextStyleTableRecord)||style.OwnerId!=db.TextStyleTableId||style.IsDependent||style.IsVertical||style.IsShapeFile||style.TextSize!=0)throw new DomainException("TEXT_STYLE_UNAVAILABLE","Block text requires an independent horizontal non-shape style with no fixed height.");return id;}
        /// <summary>
        /// Looks up the style by name; a missing name throws instead of creating a style.
        /// </summary>
        static ObjectId Style(string name,Database db,Transaction tr){var table=(TextStyleTable)tr.GetObject(db.TextStyleTableId,OpenMode.ForRead);if(!table.Has(name))throw new DomainException("TEXT_STYLE_UNAVAILABLE","Block text style must already exist.");return Style(table[name],db,tr);}
        static void Plain(DBText text){if(text.HasFields||!StructureWriteValidation.IsPlainAttribute(text.TextString))throw new DomainException("UNSUPPORTED_BLOCK_CONTENT","Block text must be bounded plain text without fields or formatting codes.");}
        /// <summary>
        /// Never throws for font coverage. With a big font, or no TrueType face name, it only
        /// reports a warning, and the per-glyph check is skipped.
        /// </summary>
        static void Font(Transaction tr,ObjectId style,string text,Action<string>? warning)
        {var record=(TextStyleTableRecord)tr.GetObject(style,OpenMode.ForRead);if(!string.IsNullOrEmpty(record.BigFontFileName)||string.IsNullOrWhiteSpace(record.Font.TypeFace)){warning?.Invoke("FONT_CHECK_UNAVAILABLE: Native SHX/big-font glyph coverage needs its font adapter; review actual rendered block text.");return;}
            // Only the FONT_CHECK_UNAVAILABLE error becomes a warning; any other DomainException
            // from the coverage check still propagates.
            try{FontCoverage.Require(tr,style,text);}catch(DomainException error) when(error.Error.code=="FONT_CHECK_UNAVAILABLE"){warning?.Invoke("FONT_CHECK_UNAVAILABLE: Requested block text glyph coverage could not be verified; review actual rendered text.");}}
        /// <summary>
        /// Color index 256 is ByLayer, so together with the ByLayer linetype and lineweight the
        /// entity takes its look from the given layer.
        /// </summary>
        static void InheritedProperties(Entity entity,ObjectId layer,ObjectId linetype)
        {entity.LayerId=layer;entity.ColorIndex=256;entity.LinetypeId=linetype;entity.LineWeight=LineWeight.ByLayer;}
        /// <summary>
        /// The tolerance is absolute plus relative. For expected 1000 it allows 1e-7 + 1e-9, about
        /// 1.01e-7; for expected 0 it allows exactly 1e-7. A NaN actual value always fails.
        /// </summary>
        static void Close(double actual,double expected,string label){if(!double.IsFinite(actual)||Math.Abs(actual-expected)>1e-7+Math.Abs(expected)*1e-12)throw new DomainException("TRANSFORM_MISMATCH","Native block transform differs from the independent placement: "+label);}

        /// <summary>
        /// Resolves one block operation against the drawing before anything is built. A definition
        /// gets a free ordinary name, the text style of each text member and attribute, and its
        /// nested occurrences resolved in turn; members and attribute definitions go on layer 0,
        /// which must be writable unless the members inherit an existing occurrence's visibility.
        /// An insertion gets a local ordinary definition whose members are supported primitives,
        /// its attribute templates in definition order with the requested values, a writable
        /// insertion layer in the target space, and the placement of the requested transform.
        /// </summary>
        internal static Resolved Resolve(StructureEdit operation,Database db,Transaction tr,ObjectId space,Func<ObjectId,LayerWriteState> layer,Action cancel,Action<string>? warning=null,bool inheritVisibility=false)
        {cancel();var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);var layers=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead);var lines=(LinetypeTable)tr.GetObject(db.LinetypeTableId,OpenMode.ForRead);
            // Layer 0 and the ByLayer linetype are read through the table indexers and are used
            // for every member and attribute built later.
            var zero=layers["0"];var byLayer=lines["ByLayer"];
            if(operation is DefineBlockEdit define)
            {if(!BlockWriteValidation.OrdinaryName(define.Name))throw new DomainException("INVALID_ARGUMENT","Block names must be ordinary unqualified symbol names.");
                if(table.Has(define.Name))throw new DomainException("BLOCK_EXISTS","This block name already exists; choose a new name.");
                // The same inheritVisibility flag is passed to nested resolves, so setting it
                // skips the layer 0 write check at every depth.
                if(!inheritVisibility)layer(zero).RequireAttributeWrite();
                // styles keeps one slot per entity, so Preview and Apply can index it with the
                // same i as define.Entities.
                var styles=new ObjectId[define.Entities.Length];var nested=new Dictionary<int,Resolved>();
                for(var i=0;i<define.Entities.Length;++i)
                {cancel();switch(define.Entities[i])
                    {case BlockReferenceSpec391 child:nested.Add(i,Resolve(child.Insertion(),db,tr,space,layer,cancel,warning,inheritVisibility));styles[i]=ObjectId.Null;break;
                        case TextSpec text:styles[i]=Style(text.TextStyle,db,tr);Font(tr,styles[i],text.Text,warning);break;
                        case MTextSpec mtext:styles[i]=Style(mtext.TextStyle,db,tr);Font(tr,styles[i],string.Concat(mtext.Paragraphs),warning);break;
                        default:styles[i]=ObjectId.Null;break;}}
                var attributeStyles=new ObjectId[define.Attributes.Length];
                for(var i=0;i<define.Attributes.Length;++i){cancel();attributeStyles[i]=Style(define.Attributes[i].TextStyle,db,tr);Font(tr,attributeStyles[i],define.Attributes[i].DefaultText,warning);}
                // A definition's placement maps the base point onto itself with rotation 0 and
                // scale 1. Its Values are the attribute defaults, and PreviewVertices is 0.
                return new Resolved(db.BlockTableId,space,ObjectId.Null,zero,zero,byLayer,define.Name,styles,attributeStyles,Array.Empty<ObjectId>(),Array.Empty<ObjectId>(),define.Attributes,define.Attributes.Select(a=>a.DefaultText).ToArray(),new BlockPlacement(define.BasePoint,define.BasePoint,0,1),0){Nested=nested};}
            // From here the operation is treated as an insertion, and the cast throws for any
            // other StructureEdit kind.
            var insert=(InsertBlockEdit)operation;var definitionId=CadStructureWriter.Find(db,insert.DefinitionHandle);
            // Only an exact BlockTableRecord owned by this drawing's block table qualifies.
            // Layouts, anonymous, dynamic, dependent, external-reference and overlay records are
            // rejected.
            if(tr.GetObject(definitionId,OpenMode.ForRead) is not BlockTableRecord definition||definition.GetType()!=typeof(BlockTableRecord)||definition.OwnerId!=db.BlockTableId||definition.IsLayout||definition.IsAnonymous||definition.IsDynamicBlock||definition.IsDependent||definition.IsFromExternalReference||definition.IsFromOverlayReference)
                throw new DomainException("OUT_OF_SCOPE","Insert an ordinary local block definition of this drawing.");
            if(!layers.Has(insert.Layer))throw new DomainException("LAYER_UNAVAILABLE","Insertion layer does not exist.");
            // The layer write check runs before any member is read, so a locked or unwritable
            // layer fails early.
            var insertionLayer=layers[insert.Layer];layer(insertionLayer).RequireAttributeWrite();
            var primitives=new List<ObjectId>();var attributeIds=new List<ObjectId>();var templates=new List<BlockAttributeSpec>();var vertices=0;
            // Members are read in the definition's stored order, and attribute templates and ids
            // keep that order.
            foreach(ObjectId id in definition)
            {cancel();var member=tr.GetObject(id,OpenMode.ForRead);
                // Attribute definitions are handled first and skip the rest of the loop, so they
                // never reach the DBText branch below even though they are text objects.
                if(member is AttributeDefinition attribute)
                {if(attribute.GetType()!=typeof(AttributeDefinition)||attribute.Constant||attribute.IsMTextAttributeDefinition)throw new DomainException("UNSUPPORTED_BLOCK_CONTENT","Definition attributes must be single-line and not constant.");
                    var style=(TextStyleTableRecord)tr.GetObject(attribute.TextStyleId,OpenMode.ForRead);
                    attributeIds.Add(id);templates.Add(new BlockAttributeSpec(attribute.Tag,attribute.TextString,XY(attribute.Position),attribute.Height,style.Name,attribute.Rotation));continue;}
                // Any member that is not an entity or is not an exact supported type fails the
                // whole insertion.
                if(member is not Entity entity||!Primitive(entity.GetType()))throw new DomainException("UNSUPPORTED_BLOCK_CONTENT","Definition holds content this block writer cannot place.");
                if(entity is DBText text){Plain(text);Font(tr,text.TextStyleId,text.TextString,warning);}
                // Only lightweight polylines add to the vertex count. A definition of two
                // polylines with 4 and 6 vertices gives PreviewVertices 10.
                if(entity is Polyline polyline)vertices+=polyline.NumberOfVertices;
                primitives.Add(id);}
            var values=BlockWriteValidation.ResolveAttributeValues(templates,insert.AttributeValues);
            // values is indexed like attributeIds, so each requested value is checked against the
            // style of its own attribute definition.
            for(var i=0;i<values.Length;++i){cancel();Font(tr,((AttributeDefinition)tr.GetObject(attributeIds[i],OpenMode.ForRead)).TextStyleId,values[i],warning);}
            // The Matrix result is discarded here; the call only makes any exception it raises for
            // this placement surface during Resolve.
            var placement=new BlockPlacement(XY(definition.Origin),insert.Position,insert.Rotation,insert.Scale);placement.Matrix();
            return new Resolved(db.BlockTableId,space,definitionId,zero,insertionLayer,byLayer,definition.Name,Array.Empty<ObjectId>(),attributeIds.Select(id=>((AttributeDefinition)tr.GetObject(id,OpenMode.ForRead)).TextStyleId).ToArray(),primitives.ToArray(),attributeIds.ToArray(),templates.ToArray(),values,placement,vertices);}

        /// <summary>
        /// Every new DBObject is added to owned as soon as it is constructed, before any later
        /// check can throw. Nothing is added to the database here.
        /// </summary>
        public static Prepared Preview(StructureEdit operation,Resolved resolved,Transaction tr,List<DBObject> owned,Action cancel)
        {if(operation is DefineBlockEdit define)
            {var record=new BlockTableRecord();owned.Add(record);record.Name=define.Name;record.Origin=Point(define.BasePoint);record.Units=UnitsValue.Millimeters;record.BlockScaling=BlockScaling.Any;record.Explodable=true;
                var members=new List<Entity>();var nested=new Dictionary<int,Prepared>();for(var i=0;i<define.Entities.Length;++i)
                {cancel();Entity entity;if(define.Entities[i] is BlockReferenceSpec391 childOccurrence){var preparedChild=Preview(childOccurrence.Insertion(),resolved.Nested[i],tr,owned,cancel);nested.Add(i,preparedChild);entity=preparedChild.Insertion!;}
                    else{entity=CadWriter.Create(define.Entities[i],resolved.EntityStyles[i],ObjectId.Null);owned.Add(entity);}
                    // Every member, including a nested reference, is moved to layer 0 with ByLayer
                    // properties. Hatches skip member verification here; Apply checks them after
                    // they are completed in the database.
                    InheritedProperties(entity,resolved.LayerZero,resolved.ByLayerLinetype);if(entity.GetType()!=typeof(Hatch))CadBlockTemplate391.VerifyMember(entity,define.Entities[i],resolved.EntityStyles[i],cancel);members.Add(entity);}
                // Each attribute uses its tag as the prompt, left/baseline alignment, width 1 and
                // oblique 0, and is not constant, invisible, verifiable or preset. These are the
                // properties the insertion checks later require of attribute copies.
                for(var i=0;i<define.Attributes.Length;++i){cancel();var spec=define.Attributes[i];var definition=new AttributeDefinition();owned.Add(definition);definition.Tag=spec.Tag;definition.Prompt=spec.Tag;definition.TextString=spec.DefaultText;definition.Position=Point(spec.Position);definition.Height=spec.Height;definition.Rotation=spec.Rotation;definition.TextStyleId=resolved.AttributeStyles[i];definition.Normal=Vector3d.ZAxis;definition.WidthFactor=1;definition.Oblique=0;definition.HorizontalMode=TextHorizontalMode.TextLeft;definition.VerticalMode=TextVerticalMode.TextBase;definition.Constant=false;definition.Invisible=false;definition.Verifiable=false;definition.Preset=false;definition.LockPositionInBlock=true;InheritedProperties(definition,resolved.LayerZero,resolved.ByLayerLinetype);CadModifier.CheckGeometry(definition,cancel);members.Add(definition);}
                return new Prepared(record,members.ToArray(),null,Array.Empty<AttributeReference>()){Nested=nested};}
            // The reference gets a uniform scale on all three axes and the requested rotation
            // about the Z axis.
            var insert=(InsertBlockEdit)operation;var placement=resolved.Placement;var block=new BlockReference(Point(insert.Position),resolved.Definition);owned.Add(block);block.Normal=Vector3d.ZAxis;block.Rotation=insert.Rotation;block.ScaleFactors=new Scale3d(insert.Scale);InheritedProperties(block,resolved.InsertionLayer,resolved.ByLayerLinetype);
            // The native matrix is compared entry by entry with the row-major array from
            // BlockPlacement. For example, r=1, c=2 reads expected[6].
            var matrix=block.BlockTransform;var expected=placement.Matrix();for(var r=0;r<4;++r)for(var c=0;c<4;++c)Close(matrix[r,c],expected[r*4+c],"matrix");
            // With no graph, each primitive is paired with the identity matrix, meaning it sits
            // directly in the inserted definition.
            resolved.Graph?.Verify(tr,cancel);var placements=resolved.Graph?.Leaves??resolved.PrimitiveIds.Select(id=>new CadBlockPlacementGraph.Leaf(id,Matrix3d.Identity)).ToArray();
            // Each non-hatch primitive is cloned, and the clone must not be database-resident. The
            // clone is transformed by the insertion matrix times its path to the root and checked,
            // then disposed, leaving the stored primitive untouched.
            foreach(var item in placements){cancel();var primitive=(Entity)tr.GetObject(item.Id,OpenMode.ForRead);if(primitive.GetType()==typeof(Hatch))CadBlockTemplate391.RequireHatch((Hatch)primitive,cancel);
                else{using var transformed=(Entity)primitive.Clone();var clonedId=transformed.ObjectId;if(!clonedId.IsNull)throw new DomainException("API_EXCEPTION","Geometry preview clone is not detached.");transformed.TransformBy(matrix*item.ToRoot);CadModifier.CheckGeometry(transformed,cancel);}}
            // The graph is checked again after the transform loop, so a change during the loop is
            // also caught.
            resolved.Graph?.Verify(tr,cancel);
            // The native copy is transformed by the block matrix and then given the requested
            // value. Its position is compared with the independent placement of the template
            // position.
            var attributes=new List<AttributeReference>();for(var i=0;i<resolved.AttributeIds.Length;++i){cancel();var source=(AttributeDefinition)tr.GetObject(resolved.AttributeIds[i],OpenMode.ForRead);var instance=new AttributeReference();owned.Add(instance);instance.SetAttributeFromBlock(source,matrix);instance.TextString=resolved.Values[i];CadModifier.CheckGeometry(instance,cancel);var position=placement.Transform(resolved.Templates[i].Position);
                // Rotation is compared modulo 2π. For a template at 0.5, an insertion at 1.0 and a
                // native rotation of 1.5 − 2π, IEEERemainder gives 0, so the check passes.
                Close(instance.Position.X,position.X,"attribute X");Close(instance.Position.Y,position.Y,"attribute Y");Plane(instance.Position.Z);Close(instance.Height,placement.Size(resolved.Templates[i].Height),"attribute height");Close(Math.IEEERemainder(instance.Rotation-resolved.Templates[i].Rotation-insert.Rotation,Math.PI*2),0,"attribute rotation");
                // Besides geometry, the copy must keep the tag and style and stay single-line,
                // visible, unstretched and left/baseline aligned. It must also sit on layer 0.
                if(instance.Tag!=resolved.Templates[i].Tag||instance.IsConstant||instance.IsMTextAttribute||instance.LayerId!=resolved.LayerZero||instance.Invisible||instance.TextStyleId!=source.TextStyleId||instance.WidthFactor!=1||instance.Oblique!=0||instance.HorizontalMode!=TextHorizontalMode.TextLeft||instance.VerticalMode!=TextVerticalMode.TextBase)throw new DomainException("TRANSFORM_MISMATCH","Native attribute copy did not preserve the supported definition properties.");
                attributes.Add(instance);}
            return new Prepared(null,Array.Empty<Entity>(),block,attributes.ToArray());}

        /// <summary>
        /// Builds the same kind of receipt Apply returns, with every reference carrying one fixed
        /// handle because Project reads no database objects.
        /// </summary>
        public static StructureChange Project(StructureWriteArguments args,int index,Resolved resolved)
        {EntityRef Reference(){var id=new EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF");return id;}
            var children=new List<StructureChild>();
            // Child order is entities, then attribute definitions, then nested attribute tags,
            // each keyed by the nested member's entity index.
            if(args.Operations[index] is DefineBlockEdit define){children.AddRange(define.Entities.Select((entity,i)=>new StructureChild(Reference(),"entity",i, null)));children.AddRange(define.Attributes.Select((attribute,i)=>new StructureChild(Reference(),"attribute_definition",i,attribute.Tag)));foreach(var pair in resolved.Nested)children.AddRange(pair.Value.Templates.Select(attribute=>new StructureChild(Reference(),"nested_attribute",pair.Key,attribute.Tag)));}
            else children.AddRange(resolved.Templates.Select((attribute,i)=>new StructureChild(Reference(),"attribute",i,attribute.Tag)));
            return new StructureChange(index,args.Operations[index].Operation,Reference(),args.Operations[index] is DefineBlockEdit? "block_definition":"block_insert",resolved.Name,true,children.ToArray());}

        /// <summary>
        /// Needs the Prepared from Preview for the same operation. All additions go into the
        /// caller's transaction, and any mismatch throws a DomainException.
        /// </summary>
        public static StructureChange Apply(StructureWriteArguments args,int index,Resolved resolved,Prepared prepared,Transaction tr,WriteJob job)
        {EntityRef Ref(ObjectId id)=>new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(id.Handle.ToString()));
            var children=new List<StructureChild>();
            if(args.Operations[index] is DefineBlockEdit define)
            {var table=(BlockTable)tr.GetObject(resolved.BlockTable,OpenMode.ForWrite);var definition=prepared.Definition!;var created=table.Add(definition);tr.AddNewlyCreatedDBObject(definition,true);
                for(var i=0;i<prepared.Members.Length;++i){job.CheckCancellation();var id=definition.AppendEntity(prepared.Members[i]);tr.AddNewlyCreatedDBObject(prepared.Members[i],true);
                    // Preview appended entities before attribute definitions. With 3 entities and
                    // 2 attributes, i=4 is an attribute with sourceIndex 1.
                    var isAttribute=i>=define.Entities.Length;var sourceIndex=isAttribute?i-define.Entities.Length:i;
                    // Hatches are completed only after they join the database, and then every
                    // entity member is verified.
                    if(!isAttribute){if(define.Entities[i] is HatchSpec hatch)AnnotationCreator.Complete(prepared.Members[i],define.Entities[i]);CadBlockTemplate391.VerifyMember(prepared.Members[i],define.Entities[i],resolved.EntityStyles[i],job.CheckCancellation);
                        // Nested attributes can only be appended once the nested reference is in
                        // the database. Each must end up owned by that reference, whose id is id.
                        if(prepared.Nested.TryGetValue(i,out var nested)){var member=(BlockReference)prepared.Members[i];foreach(var attribute in nested.Attributes){job.CheckCancellation();var child=member.AttributeCollection.AppendAttribute(attribute);tr.AddNewlyCreatedDBObject(attribute,true);if(attribute.ObjectId!=child||attribute.OwnerId!=id)throw new DomainException("BLOCK_INSERT_MISMATCH","New nested occurrence attribute has a different native identity/owner.");children.Add(new StructureChild(Ref(child),"nested_attribute",i,attribute.Tag));}
                            VerifyInsertion(resolved.Nested[i],nested,tr,job.CheckCancellation);}}
                    children.Add(new StructureChild(Ref(id),isAttribute?"attribute_definition":"entity",sourceIndex,isAttribute?define.Attributes[sourceIndex].Tag:null));}
            }
            else
            {var prepared_insert=prepared.Insertion!;var owner=(BlockTableRecord)tr.GetObject(resolved.Model,OpenMode.ForWrite);var scope=CadBlockSpace.RequireSpace(owner.Database,tr,owner.ObjectId);if(CadBlockSpace.RequireWriteSpace(owner.Database,tr,scope.Kind,job.CheckCancellation)!=owner.ObjectId) throw new DomainException("OUT_OF_SCOPE","Active block insertion space changed before apply.");var insertedBlock=owner.AppendEntity(prepared_insert);tr.AddNewlyCreatedDBObject(prepared_insert,true);
                // The new reference must have the id AppendEntity returned, live in the resolved
                // space and still point at the resolved definition.
                if(prepared_insert.ObjectId!=insertedBlock||prepared_insert.OwnerId!=resolved.Model||prepared_insert.BlockTableRecord!=resolved.Definition)throw new DomainException("BLOCK_INSERT_MISMATCH","Native insertion did not preserve the selected space or shared definition.");
                for(var i=0;i<prepared.Attributes.Length;++i){job.CheckCancellation();var id=prepared_insert.AttributeCollection.AppendAttribute(prepared.Attributes[i]);tr.AddNewlyCreatedDBObject(prepared.Attributes[i],true);children.Add(new StructureChild(Ref(id),"attribute",i,resolved.Templates[i].Tag));if(prepared.Attributes[i].ObjectId!=id||prepared.Attributes[i].OwnerId!=insertedBlock)throw new DomainException("BLOCK_INSERT_MISMATCH","Native insertion attribute identity or owner differs from its occurrence.");}
                // The reference must own exactly the appended attributes in the same order, with
                // none extra and none missing.
                if(!prepared_insert.AttributeCollection.Cast<ObjectId>().SequenceEqual(prepared.Attributes.Select(a=>a.ObjectId)))throw new DomainException("BLOCK_INSERT_MISMATCH","Native insertion changed the owned attribute collection.");}
            // For a definition only the nested graphs are rechecked, since each nested insertion
            // was verified inside the member loop.
            if(args.Operations[index] is DefineBlockEdit _)foreach(var nested in resolved.Nested)nested.Value.Graph?.Verify(tr,job.CheckCancellation);
            else VerifyInsertion(resolved,prepared,tr,job.CheckCancellation);
            // The receipt's root reference is the new definition record or the new insertion,
            // depending on the operation.
            return new StructureChange(index,args.Operations[index].Operation,Ref(args.Operations[index] is DefineBlockEdit? prepared.Definition!.ObjectId:prepared.Insertion!.ObjectId),args.Operations[index] is DefineBlockEdit? "block_definition":"block_insert",resolved.Name,true,children.ToArray());}

        /// <summary>
        /// Serves Apply for root and nested insertions and VerifyCommitted with attributes read
        /// back from the drawing. It checks the stored state rather than the preview copies.
        /// </summary>
        internal static void VerifyInsertion(Resolved resolved,Prepared prepared,Transaction tr,Action cancel)
        {var block=prepared.Insertion!;var placement=resolved.Placement;
            // Each template needs exactly one attribute, so a dropped or extra attribute fails
            // before any per-attribute check.
            if(prepared.Attributes.Length!=resolved.Templates.Length)throw new DomainException("BLOCK_INSERT_MISMATCH","Native occurrence does not retain every requested root attribute.");
            CadBlockMover.CheckRoot(block);
            if(block.BlockTableRecord!=resolved.Definition)throw new DomainException("BLOCK_INSERT_MISMATCH","Native occurrence changed its shared definition.");
            // The same 16-entry matrix comparison as Preview, run on the reference as it is now
            // stored.
            var matrix=block.BlockTransform;var expected=placement.Matrix();for(var r=0;r<4;++r)for(var c=0;c<4;++c)Close(matrix[r,c],expected[r*4+c],"retained native matrix");
            if(!block.AttributeCollection.Cast<ObjectId>().SequenceEqual(prepared.Attributes.Select(a=>a.ObjectId)))throw new DomainException("BLOCK_INSERT_MISMATCH","Native occurrence changed the complete owned attribute collection.");
            // Unlike Preview, this loop compares against placement.Rotation, which for an
            // insertion holds the same requested rotation.
            for(var i=0;i<prepared.Attributes.Length;++i){cancel();var actual=prepared.Attributes[i];var source=(AttributeDefinition)tr.GetObject(resolved.AttributeIds[i],OpenMode.ForRead);var point=placement.Transform(resolved.Templates[i].Position);
                Close(actual.Position.X,point.X,"retained attribute X");Close(actual.Position.Y,point.Y,"retained attribute Y");Plane(actual.Position.Z);Close(actual.Height,placement.Size(resolved.Templates[i].Height),"retained attribute height");Close(Math.IEEERemainder(actual.Rotation-resolved.Templates[i].Rotation-placement.Rotation,Math.PI*2),0,"retained attribute rotation");
                // Stored attributes must also still carry the requested value and be owned by this
                // block reference.
                if(actual.OwnerId!=block.ObjectId||actual.Tag!=resolved.Templates[i].Tag||actual.TextString!=resolved.Values[i]||actual.TextStyleId!=source.TextStyleId||actual.IsConstant||actual.IsMTextAttribute||actual.Invisible||actual.LayerId!=resolved.LayerZero||actual.WidthFactor!=1||actual.Oblique!=0||actual.HorizontalMode!=TextHorizontalMode.TextLeft||actual.VerticalMode!=TextVerticalMode.TextBase)throw new DomainException("BLOCK_INSERT_MISMATCH","Native occurrence changed requested root attribute values, ownership, placement or style.");}
            resolved.Graph?.Verify(tr,cancel);
        }

        /// <summary>
        /// Runs after the commit in its own transaction and reads without modifying. sources maps
        /// operation indexes to the Resolved records used for them.
        /// </summary>
        internal static void VerifyCommitted(StructureWriteArguments args,Dictionary<int,Resolved> sources,StructureChange[] changes,Database db,Action cancel)
        {using var tr=db.TransactionManager.StartTransaction();
            // Single throws unless exactly one change carries this operation index. The created
            // object is found again through the handle recorded in the receipt.
            foreach(var pair in sources){cancel();var index=pair.Key;var resolved=pair.Value;var change=changes.Single(c=>c.operation_index==index);var createdId=CadStructureWriter.Find(db,change.@ref.handle);
                if(args.Operations[index] is DefineBlockEdit define)
                {var record=(BlockTableRecord)tr.GetObject(createdId,OpenMode.ForRead);if(record.GetType()!=typeof(BlockTableRecord)||record.ObjectId!=createdId||record.OwnerId!=db.BlockTableId||record.Name!=define.Name||record.IsLayout||record.IsAnonymous||record.IsDynamicBlock||record.IsDependent||record.IsFromExternalReference||record.IsFromOverlayReference||record.Units!=UnitsValue.Millimeters||!record.Origin.IsEqualTo(Point(define.BasePoint)))throw new DomainException("BLOCK_INSERT_MISMATCH","Created definition does not retain its requested native identity/header.");
                    // The definition's stored members must match the receipt's entity and
                    // attribute-definition handles in order. Their count must equal the requested
                    // entities plus attributes.
                    var ids=define.Entities.Length+define.Attributes.Length;var actual=record.Cast<ObjectId>().ToArray();var expected=change.children.Where(c=>c.kind=="entity"||c.kind=="attribute_definition").Select(c=>CadStructureWriter.Find(db,c.@ref.handle)).ToArray();if(!actual.SequenceEqual(expected)||expected.Length!=ids)throw new DomainException("BLOCK_INSERT_MISMATCH","Created definition does not retain the complete requested member collection.");
                    for(var i=0;i<define.Entities.Length;++i)
                    {cancel();var entity=(Entity)tr.GetObject(expected[i],OpenMode.ForRead);if(entity.ObjectId!=expected[i]||entity.OwnerId!=createdId||entity.LayerId!=resolved.LayerZero)throw new DomainException("BLOCK_INSERT_MISMATCH","Created definition member has a different native identity/owner/layer.");CadBlockTemplate391.VerifyMember(entity,define.Entities[i],resolved.EntityStyles[i],cancel);
                        // A nested reference is rechecked with its attributes read from the
                        // drawing. The receipt's nested_attribute handles for that index must
                        // match those attributes in order.
                        if(define.Entities[i] is BlockReferenceSpec391){var member=(BlockReference)entity;var attributes=member.AttributeCollection.Cast<ObjectId>().Select(a=>(AttributeReference)tr.GetObject(a,OpenMode.ForRead)).ToArray();VerifyInsertion(resolved.Nested[i],new Prepared(null,Array.Empty<Entity>(),member,attributes),tr,cancel);if(!change.children.Where(c=>c.kind=="nested_attribute"&&c.source_index==i).Select(c=>CadStructureWriter.Find(db,c.@ref.handle)).SequenceEqual(attributes.Select(a=>a.ObjectId)))throw new DomainException("BLOCK_INSERT_MISMATCH","Nested attribute receipt differs from actual native ownership.");}
                    }}
                else{var block=(BlockReference)tr.GetObject(createdId,OpenMode.ForRead);if(block.ObjectId!=createdId||block.OwnerId!=resolved.Model)throw new DomainException("BLOCK_INSERT_MISMATCH","Created insertion changed its native identity/space.");var ids=block.AttributeCollection.Cast<ObjectId>().ToArray();var attributes=ids.Select(a=>(AttributeReference)tr.GetObject(a,OpenMode.ForRead)).ToArray();VerifyInsertion(resolved,new Prepared(null,Array.Empty<Entity>(),block,attributes),tr,cancel);if(!change.children.Select(c=>CadStructureWriter.Find(db,c.@ref.handle)).SequenceEqual(attributes.Select(a=>a.ObjectId)))throw new DomainException("BLOCK_INSERT_MISMATCH","Insertion attribute receipt differs from its actual native collection.");}
            }
        }
    }
}
