/*
 * Validates and performs move, rotate, scale and copy placement of native tables, multileaders,
 * dimensions, hatches, regions and helices. It refuses any entity whose fields, data links,
 * associative dependencies or external content it cannot carry along. CheckSource checks
 * dependencies and then calls CheckGeometry. Apply snapshots content and named anchor points,
 * transforms the entity, and requires the content to be unchanged and every anchor to land where
 * the matrix sends it. Copy deep-clones one root into a target owner, verifies the clone against
 * the source, runs Apply on the clone, and confirms the source snapshot did not change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System.Globalization;
using System.Text.Json;
using NanoCAD.Contracts;
namespace NanoCADBridge;
/// <summary>
/// Holds no state; each call validates or reads the entity it is given, and the cancel callback is
/// invoked inside long loops so callers can abort midway.
/// </summary>
internal static class CadAnnotationTransformEditor
{
    internal static bool Supported(Type type)=>type==typeof(Teigha.DatabaseServices.Table)||type==typeof(Teigha.DatabaseServices.MLeader)||DimensionGeometryReader.Supported(type)||type==typeof(Teigha.DatabaseServices.Hatch)||type==typeof(Teigha.DatabaseServices.Region)||type==typeof(Teigha.DatabaseServices.Helix);
    /// <summary>
    /// Unlike the Type overload, which defers dimension support to DimensionGeometryReader, this
    /// overload compares full type names and spells out nine dimension types itself.
    /// </summary>
    internal static bool Supported(string type)=>type==typeof(Teigha.DatabaseServices.Table).FullName||type==typeof(Teigha.DatabaseServices.MLeader).FullName||type==typeof(Teigha.DatabaseServices.Hatch).FullName||type==typeof(Teigha.DatabaseServices.Region).FullName||type==typeof(Teigha.DatabaseServices.Helix).FullName||new[]{typeof(Teigha.DatabaseServices.AlignedDimension),typeof(Teigha.DatabaseServices.RotatedDimension),typeof(Teigha.DatabaseServices.RadialDimension),typeof(Teigha.DatabaseServices.DiametricDimension),typeof(Teigha.DatabaseServices.LineAngularDimension2),typeof(Teigha.DatabaseServices.Point3AngularDimension),typeof(Teigha.DatabaseServices.OrdinateDimension),typeof(Teigha.DatabaseServices.ArcDimension),typeof(Teigha.DatabaseServices.RadialDimensionLarge)}.Any(t=>t.FullName==type);
    /// <summary>
    /// Only these four operation kinds reach native placement; Apply refuses anything else with
    /// UNSUPPORTED_ENTITY_TYPE.
    /// </summary>
    internal static bool Placement(EditSpec operation)=>operation is MoveSpec or RotateSpec or ScaleSpec or CopySpec;
    /// <summary>
    /// Every failure in this class goes through here, throwing DomainException with a code that
    /// defaults to UNSUPPORTED_ANNOTATION_DEPENDENCIES.
    /// </summary>
    private static void Need(bool value,string message,string code="UNSUPPORTED_ANNOTATION_DEPENDENCIES"){ if(!value)throw new DomainException(code,message); }
    /// <summary>
    /// Rejects NaN, infinities and magnitudes above 1e9, so 2e9 fails while -1e9 passes; with
    /// positive set, zero and negatives also fail. Returns the input so callers can validate
    /// inline.
    /// </summary>
    private static double Number(double value,bool positive=false){Need(double.IsFinite(value)&&Math.Abs(value)<=1e9&&(!positive||value>0),"Native placement geometry is nonfinite, excessive or degenerate.","INVALID_GEOMETRY");return value;}
    private static double[] Point(Point3d point)=>new[]{Number(point.X),Number(point.Y),Number(point.Z)};
    /// <summary>
    /// A zero-length vector fails first; its components then go through Number, so a vector with a
    /// 1e10 component also fails.
    /// </summary>
    private static double[] Vector(Vector3d vector){Need(vector.Length>0,"Native placement has a zero direction/normal.","INVALID_GEOMETRY");return new[]{Number(vector.X),Number(vector.Y),Number(vector.Z)};}
    /// <summary>
    /// Null ids map to null, so optional references serialize as JSON null instead of throwing.
    /// </summary>
    private static string? Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Passes only for a non-null, valid id whose object is neither erased nor effectively erased.
    /// </summary>
    private static void Reference(ObjectId id)=>Need(!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"A native annotation style/content reference is unavailable.");
    /// <summary>
    /// The returned MText must be absent or have a null ObjectId; callers dispose it with using, so
    /// a database-resident object is refused here with UNSAFE_NATIVE_CLONE. The result may still be
    /// null.
    /// </summary>
    internal static MText OwnedText(MLeader leader){MText t=leader.MText;Need(t==null||t.ObjectId.IsNull,"Native MLeader text getter returned a resident alias.","UNSAFE_NATIVE_CLONE");return t;}
    /// <summary>
    /// Rejects the source for fields, non-organizational reactors or an annotative state, then
    /// searches its extension dictionary tree for associative, data-link or field objects.
    /// </summary>
    private static void Dependencies(DBObject source,Transaction tr,Action cancel)
    {
        // Fields and non-organizational reactors fail together under one message, which treats
        // selection Group membership as allowed.
        cancel();Need(!source.HasFields&&!CadDrawingGroups431.HasNonOrganizationalReactors(source,tr,cancel),"Placement requires no fields or geometric persistent dependencies; selection Group membership is retained.");
        // Annotative entities are rejected here, so only entities that are not annotative or
        // cannot be annotative continue.
        Need(source.Annotative!=AnnotativeStates.True,"Annotative context placement requires its owning context adapter.");
        // The stack drives a depth-first walk. The seen set keeps an object reached twice from
        // being opened twice. Each pushed id is also recorded by handle in a ModelInventoryBudget.
        var seen=new HashSet<ObjectId>();var pending=new Stack<ObjectId>();var identities=new ModelInventoryBudget(cancel);
        void Add(ObjectId id){cancel();identities.Add(Id(id)!);pending.Push(id);}
        if(!source.ExtensionDictionary.IsNull)Add(source.ExtensionDictionary);
        // Each popped id must still be a live reference before it is opened. Types are matched by
        // class name. A DBDictionary pushes all its values, so nested dictionaries are searched to
        // any depth. With no extension dictionary the stack stays empty and the check passes.
        while(pending.Count>0){cancel();var id=pending.Pop();if(!seen.Add(id))continue;Reference(id);var o=tr.GetObject(id,OpenMode.ForRead);var type=o.GetType().Name;Need(!(type=="DimAssoc"||type=="AssocDependency"||type=="AssocGeomDependency"||type=="AssocNetwork"||type=="DataLink"||type=="Field"),"Native annotation has an associated source/data/field link requiring its owning adapter.");if(o is DBDictionary d)foreach(var e in d)Add(e.Value);}
    }
    /// <summary>
    /// Dependency and content checks run first and CheckGeometry runs last, so a source that passes
    /// here has passed every geometry check too.
    /// </summary>
    internal static void CheckSource(Entity entity,Transaction tr,Action cancel){using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;Need(Supported(entity.GetType()),"Expected an exact ordinary native annotation, Region or Helix.","UNSUPPORTED_ENTITY_TYPE");Dependencies(entity,tr,cancel);
        // A table fails on any data link, and its style reference must resolve. Then every cell is
        // checked for linkage and every content slot for a field type or a field id.
        if(entity is Table table){using(var links=table.GetDataLink())Need(links.Count==0,"Data-linked table placement requires its owning data adapter.");Reference(table.TableStyle);
            for(int r=0;r<table.Rows.Count;r++){for(int c=0;c<table.Columns.Count;c++){cancel();Need(!table.IsLinked(r,c),"Linked table cells require their owning data adapter.");for(int part=0;part<table.Cells[r,c].Contents.Count;part++){cancel();Need(table.GetContentTypes(r,c,part)!=CellContentTypes.Field&&table.GetFieldId(r,c,part).IsNull,"Field-bearing table contents require their owning content adapter.");}}}
        }
        else if(entity is MLeader leader){Need(!leader.EnableAnnotationScale,"MLeader annotation-scale contexts require their owning adapter.");Reference(leader.MLeaderStyle);if(leader.ContentType.ToString()=="MTextContent"){using(var text=OwnedText(leader)){Need(text!=null&&!text.HasFields,"Field-bearing MLeader text requires its content adapter.");Reference(text.TextStyleId);}}else if(leader.ContentType.ToString()=="BlockContent"){Reference(leader.BlockContentId);var block=(Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(leader.BlockContentId,OpenMode.ForRead);Need(!block.IsDependent&&!block.IsFromExternalReference&&!block.IsFromOverlayReference,"External MLeader block content requires its ownership adapter.");foreach(ObjectId id in block){cancel();if(tr.GetObject(id,OpenMode.ForRead) is AttributeDefinition ad){Need(!ad.HasFields,"Field-bearing MLeader block content requires its content adapter.");if(!ad.Constant){using var attr=leader.GetBlockAttribute(id);Need(attr==null||attr.ObjectId.IsNull,"Native MLeader attribute getter returned a resident alias.","UNSAFE_NATIVE_CLONE");Need(attr==null||!attr.HasFields,"Field-bearing MLeader attributes require their content adapter.");}}}}}
        else if(entity is Teigha.DatabaseServices.Dimension dim)Reference(dim.DimensionStyle);
        else if(entity is Teigha.DatabaseServices.Hatch hatch){Need(!hatch.Associative,"Associative hatch placement requires its boundary-owning route; native erase/set_properties remains available.");using var links=hatch.GetAssociatedObjectIds();Need(links.Count==0,"Hatch retains associated boundary links requiring their owning route.");}
        CheckGeometry(entity,cancel);
    }
    /// <summary>
    /// Checks that each anchor and per-type number is finite and within 1e9, that sizes, scales and
    /// turns meant to be positive are positive, and that normals and axes are nonzero.
    /// </summary>
    internal static void CheckGeometry(Entity entity,Action cancel){using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;cancel();Need(Supported(entity.GetType()),"Unsupported native placement type.","UNSUPPORTED_ENTITY_TYPE");
        // Point is called only to validate; its result is discarded.
        foreach(var point in Anchors(entity,cancel).Values)Point(point);
        if(entity is Table table){Vector(table.Normal);Vector(table.Direction);Number(table.Width,true);Number(table.Height,true);Need(table.Rows.Count>0&&table.Columns.Count>0,"Native table has no rows/columns.","INVALID_GEOMETRY");for(int i=0;i<table.Rows.Count;i++){cancel();Number(table.RowHeight(i),true);}for(int i=0;i<table.Columns.Count;i++){cancel();Number(table.ColumnWidth(i),true);}}
        else if(entity is MLeader leader){Vector(leader.Normal);Number(leader.Scale,true);}
        else if(entity is Teigha.DatabaseServices.Dimension dimension){Vector(dimension.Normal);Point(dimension.TextPosition);Number(dimension.Elevation);Number(dimension.TextRotation);
            // The dimension definition is serialized to JSON. Each top-level number, and each
            // element of a top-level array, passes through Number; nested objects and non-numeric
            // values are not inspected.
            var content=Wire.Element(DimensionGeometryReader.Definition(dimension));foreach(var property in content.EnumerateObject()){cancel();if(property.Value.ValueKind==JsonValueKind.Array)foreach(var component in property.Value.EnumerateArray())Number(component.GetDouble());else if(property.Value.ValueKind==JsonValueKind.Number)Number(property.Value.GetDouble());}}
        else if(entity is Teigha.DatabaseServices.Hatch hatch){Vector(hatch.Normal);Number(hatch.Elevation);Number(hatch.PatternAngle);Number(hatch.PatternScale);Need(hatch.NumberOfLoops>0,"Native hatch has no boundary loops.","INVALID_GEOMETRY");}
        else if(entity is Teigha.DatabaseServices.Region region){Need(!region.IsNull&&double.IsFinite(region.Area)&&region.Area>0,"Native Region is empty or has invalid area.","INVALID_GEOMETRY");Vector(region.Normal);}
        else if(entity is Teigha.DatabaseServices.Helix helix){Vector(helix.AxisVector);Number(helix.BaseRadius);Number(helix.TopRadius);Number(helix.Height);Number(helix.Turns,true);Need(helix.BaseRadius>=0&&helix.TopRadius>=0&&(helix.BaseRadius>0||helix.TopRadius>0),"Native Helix has no usable radius.","INVALID_GEOMETRY");}
        // Extents are read for database-resident entities and for hatches, regions and helices at
        // any residency. A non-resident table, multileader or dimension therefore skips the bounds
        // check.
        if(!entity.ObjectId.IsNull||entity is Teigha.DatabaseServices.Hatch||entity is Teigha.DatabaseServices.Region||entity is Teigha.DatabaseServices.Helix){var e=entity.GeometricExtents;Point(e.MinPoint);Point(e.MaxPoint);}
    }
    internal static Dictionary<string,Point3d> Anchors(Entity entity,Action cancel){using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;var r=new Dictionary<string,Point3d>();var budget=new ModelInventoryBudget(cancel);void a(string n,Point3d p){cancel();var values=Point(p);budget.Add(new{name=n,value=values});r.Add(n,p);}switch(entity){case Table t:a("position",t.Position);break;case MLeader leader:foreach(int cluster in leader.GetLeaderIndexes())foreach(int line in leader.GetLeaderLineIndexes(cluster)){int count=leader.VerticesCount(line);Need(count>=0,"Native MLeader returned a negative vertex count.","INVALID_GEOMETRY");for(int v=0;v<count;v++)a($"leader/{cluster}/{line}/{v}",leader.GetVertex(line,v));}if(leader.ContentType.ToString()=="MTextContent")a("content",leader.TextLocation);else if(leader.ContentType.ToString()=="BlockContent")a("content",leader.BlockPosition);break;case Teigha.DatabaseServices.AlignedDimension d:a("x1",d.XLine1Point);a("x2",d.XLine2Point);break;case Teigha.DatabaseServices.RotatedDimension d:a("x1",d.XLine1Point);a("x2",d.XLine2Point);break;case Teigha.DatabaseServices.RadialDimension d:a("center",d.Center);a("chord",d.ChordPoint);break;case Teigha.DatabaseServices.DiametricDimension d:a("chord",d.ChordPoint);a("far_chord",d.FarChordPoint);break;case Teigha.DatabaseServices.LineAngularDimension2 d:a("x1_start",d.XLine1Start);a("x1_end",d.XLine1End);a("x2_start",d.XLine2Start);a("x2_end",d.XLine2End);break;case Teigha.DatabaseServices.Point3AngularDimension d:a("center",d.CenterPoint);a("x1",d.XLine1Point);a("x2",d.XLine2Point);break;case Teigha.DatabaseServices.ArcDimension d:a("center",d.CenterPoint);a("x1",d.XLine1Point);a("x2",d.XLine2Point);if(d.HasLeader){a("leader1",d.Leader1Point);a("leader2",d.Leader2Point);}break;case Teigha.DatabaseServices.RadialDimensionLarge d:a("center",d.Center);a("chord",d.ChordPoint);a("override_center",d.OverrideCenter);a("jog",d.JogPoint);break;case Teigha.DatabaseServices.OrdinateDimension d:a("origin",d.Origin);a("definition",d.DefiningPoint);a("leader_end",d.LeaderEndPoint);break;case Teigha.DatabaseServices.Helix helix:a("axis",helix.GetAxisPoint());a("start",helix.StartPoint);break;}return r;}
    /// <summary>
    /// Builds a JSON description of non-geometric content (styles, text, cell values, stored
    /// properties) that ModelParameterSnapshot.Equivalent compares before and after placement. With
    /// reflection true the helix twist is written as null, leaving it out of that comparison.
    /// </summary>
    internal static JsonElement Content(Entity entity,Action cancel,bool reflection=false){using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;object? body=null;var budget=new ModelInventoryBudget(cancel);
        // Cell values use the invariant culture: dates as round-trip O strings, doubles and floats
        // as R, so 0.1 serializes as 0.1 on any locale. Non-value contents record only their type
        // and, for blocks, the block record handle. Each cell also records its state and merge
        // range.
        if(entity is Table table){var cells=new List<object>();for(int r=0;r<table.Rows.Count;r++)for(int c=0;c<table.Columns.Count;c++){cancel();var values=new List<object>();var inner=new ModelInventoryBudget(cancel);int count=table.Cells[r,c].Contents.Count;for(int i=0;i<count;i++){cancel();CellContentTypes type=table.GetContentTypes(r,c,i);if(type==CellContentTypes.Value){var data=table.GetDataType(r,c,i);var value=table.GetValue(r,c,i);string value2=value is DateTime date?date.ToString("O",CultureInfo.InvariantCulture):value is double number?number.ToString("R",CultureInfo.InvariantCulture):value is float single?single.ToString("R",CultureInfo.InvariantCulture):Convert.ToString(value,CultureInfo.InvariantCulture)??"";var part=new{contentType=type.ToString(),dataType=data.DataType.ToString(),unitType=data.UnitType.ToString(),runtimeType=value?.GetType().FullName,value=value2,text=table.GetTextString(r,c,i),formula=table.GetFormula(r,c,i)};inner.Add(part);values.Add(part);}else{var part=new{contentType=type.ToString(),blockTableRecordId=type==CellContentTypes.Block?Id(table.GetBlockTableRecordId(r,c,i)):null};inner.Add(part);values.Add(part);}}var merged=CadTableEditingReader.MergedRange(table,r,c,cancel);var row=new{row=r,column=c,state=(int)table.GetCellState(r,c),merge=merged,contents=values};budget.Add(row);cells.Add(row);}body=new{tableStyleId=Id(table.TableStyle),rows=table.Rows.Count,columns=table.Columns.Count,cells};}
        else if(entity is MLeader leader){string? mtext=null,textStyle=null;if(leader.ContentType.ToString()=="MTextContent")using(var text=OwnedText(leader)){Need(text!=null,"Native MLeader text is unavailable.");mtext=text.Contents;textStyle=Id(text.TextStyleId);}body=new{contentType=leader.ContentType.ToString(),mLeaderStyleId=Id(leader.MLeaderStyle),textStyleId=textStyle,text=mtext,blockContentId=leader.ContentType.ToString()=="BlockContent"?Id(leader.BlockContentId):null,leaderType=leader.LeaderLineType.ToString()};}
        else if(entity is Teigha.DatabaseServices.Dimension dimension)body=new{dimensionStyleId=Id(dimension.DimensionStyle),text=dimension.DimensionText,usingDefaultText=dimension.UsingDefaultTextPosition,extendedPlacement=CadExtendedDimensions356.PlacementControls(dimension)};
        else if(entity is Teigha.DatabaseServices.Hatch hatch)body=new{patternName=hatch.PatternName,patternType=hatch.PatternType.ToString(),patternDouble=hatch.PatternDouble,associative=hatch.Associative,numberOfLoops=hatch.NumberOfLoops};
        else if(entity is Teigha.DatabaseServices.Helix helix)body=new{turns=helix.Turns,twist=reflection?null:(bool?)helix.Twist};
        // The envelope adds the exact type name, layer handle and EntityAdapter stored properties,
        // so a changed layer or display property also counts as a content change.
        var content=Wire.Element(new{type=entity.GetType().FullName,layerId=Id(entity.LayerId),properties=EntityAdapter.StoredProperties(entity),body});
        // After the per-part budgets, a fresh budget checks the whole serialized content once
        // more.
        new ModelInventoryBudget(cancel).Add(content);
        return content;
    }
    /// <summary>
    /// Transforms one entity in place and then proves the result: same id and owner, equivalent
    /// content, the same anchor names, and each anchor equal to its original point transformed by
    /// the same matrix.
    /// </summary>
    internal static void Apply(Entity entity,EditSpec operation,Action cancel)
    {
        // Geometry is checked and content captured before TransformBy, so the later comparison
        // measures only what the transform changed.
        using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;Need(Placement(operation),"Only move, rotate, positive uniform scale and copy use native annotation placement.","UNSUPPORTED_ENTITY_TYPE");cancel();CheckGeometry(entity,cancel);var originalSnapshot=Content(entity,cancel);
        // The same matrix is kept to compute the expected anchor positions after the transform.
        var originalAnchors=Anchors(entity,cancel);var originalId=entity.ObjectId;var owner=entity.OwnerId;var matrix=CadModifier.Matrix(operation);entity.TransformBy(matrix);
        // Only database-resident entities regenerate. Dimensions recompute their block, and tables
        // regenerate layout before recomputing their table block; then graphics are flagged
        // modified.
        if(!entity.ObjectId.IsNull){if(entity is Teigha.DatabaseServices.Dimension native)native.RecomputeDimensionBlock(true);else if(entity is Table table){table.GenerateLayout();table.RecomputeTableBlock(true);}entity.RecordGraphicsModified(true);}
        // Geometry is checked again after the transform, so a value pushed past 1e9 by a large
        // scale factor fails here.
        cancel();CheckGeometry(entity,cancel);Need(entity.ObjectId==originalId&&entity.OwnerId==owner&&ModelParameterSnapshot.Equivalent(originalSnapshot,Content(entity,cancel)),"Native placement changed root ownership, stored content/style or display properties.","NATIVE_ANNOTATION_MISMATCH");
        // Equal key sets mean no leader vertex, leader line or optional arc-dimension leader point
        // appeared or vanished.
        var transformed=Anchors(entity,cancel);Need(new HashSet<string>(originalAnchors.Keys).SetEquals(transformed.Keys),"Native placement changed defining point/leader topology.","NATIVE_ANNOTATION_MISMATCH");
        // The tolerance grows with distance from the origin. An expected point 1e6 away allows
        // 1e-8 + 1e-4, about 1.0001e-4. A point within 1 unit allows 1e-8 + 1e-10 = 1.01e-8.
        foreach(var pair in originalAnchors){cancel();var expected=pair.Value.TransformBy(matrix);var actual=transformed[pair.Key];double tolerance=1e-8+1e-10*Math.Max(1,expected.DistanceTo(Point3d.Origin));Need(expected.DistanceTo(actual)<=tolerance,"Native placement did not retain the requested transformed defining point.","NATIVE_ANNOTATION_MISMATCH");}
    }
    /// <summary>
    /// Clones one annotation root into targetOwner, verifies the untransformed clone against the
    /// source, transforms it through Apply, and returns the opened copy.
    /// </summary>
    internal static Entity Copy(Entity source,CopySpec operation,ObjectId targetOwner,Transaction tr,Action cancel)
    {
        // The source snapshot is taken before cloning so that any change to the original during
        // cloning or placement is caught at the end. DeepCloneObjects receives only the root id.
        using var binding=CadNativeDimensionBinding357.Bind(source);source=binding.Value;CheckSource(source,tr,cancel);var before=Snapshot(source,cancel);using var idList=new ObjectIdCollection{source.ObjectId};using var map=new IdMapping();source.Database.DeepCloneObjects(idList,targetOwner,map,false);
        // The mapping must contain the root, mark it as cloned and point to a different id;
        // otherwise no distinct copy exists to place.
        Need(map.Contains(source.ObjectId),"Native DeepClone returned no mapping for the requested root.","NATIVE_ANNOTATION_COPY_MISMATCH");var pair=map.Lookup(source.ObjectId);var clone=pair.Value;Reference(clone);Need(pair.IsCloned&&pair.Key==source.ObjectId&&clone!=source.ObjectId,"Native DeepClone did not create a distinct mapped root.","NATIVE_ANNOTATION_COPY_MISMATCH");
        // The clone is opened for write because Apply transforms it. Its exact type must equal the
        // source type, and its owner must be the target space.
        Entity? copy=tr.GetObject(clone,OpenMode.ForWrite) as Entity;using var bound=copy==null?null:CadNativeDimensionBinding357.Bind(copy);var resolved=bound?.Value;Need(resolved!=null&&resolved.GetType()==source.GetType()&&resolved.OwnerId==targetOwner,"Native copy has a different type or requested space owner.","NATIVE_ANNOTATION_COPY_MISMATCH");
        // Other cloned objects are allowed only if not owned by the target space, so the root
        // stays the sole new top-level entity there.
        foreach(IdPair item in map){cancel();if(!item.IsCloned||item.Value==clone)continue;if(tr.GetObject(item.Value,OpenMode.ForRead) is Entity e)Need(e.OwnerId!=targetOwner,"Native copy created an additional top-level entity without returned provenance.","NATIVE_ANNOTATION_COPY_MISMATCH");}
        // Content must match before placement. For dimension types CadExtendedDimensions356
        // supports, the extended controls, serialized definition and every anchor must match too.
        // Anchors are compared within 1e-8 because no transform has been applied yet.
        Need(ModelParameterSnapshot.Equivalent(Content(source,cancel),Content(resolved!,cancel)),"Native copy lost stored content/style or display properties.","NATIVE_ANNOTATION_COPY_MISMATCH");if(source is Teigha.DatabaseServices.Dimension sourceDimension&&CadExtendedDimensions356.Supported(source.GetType())){Need(ModelParameterSnapshot.Equivalent(CadExtendedDimensions356.Controls(sourceDimension,true),CadExtendedDimensions356.Controls((Teigha.DatabaseServices.Dimension)resolved!,true)),"Native clone lost retained stored extended-dimension options before placement.","NATIVE_ANNOTATION_COPY_MISMATCH");Need(DimensionEditingValidation341.SameDefinition(Wire.Element(DimensionGeometryReader.Definition(sourceDimension)),Wire.Element(DimensionGeometryReader.Definition((Teigha.DatabaseServices.Dimension)resolved!))),"Native clone changed stored extended-dimension references or physical arc placement before transformation.","NATIVE_ANNOTATION_COPY_MISMATCH");var originalAnchors=Anchors(source,cancel);var cloneAnchors=Anchors(resolved!,cancel);Need(new HashSet<string>(originalAnchors.Keys).SetEquals(cloneAnchors.Keys),"Native clone changed stored extended-dimension anchor/leader membership.","NATIVE_ANNOTATION_COPY_MISMATCH");foreach(var pair2 in originalAnchors){cancel();Need(pair2.Value.DistanceTo(cloneAnchors[pair2.Key])<=1e-8,"Native clone lost an actual original definition/active leader anchor before placement.","NATIVE_ANNOTATION_COPY_MISMATCH");}}
        // Apply enforces the transformed result on the clone; afterwards the source snapshot must
        // still equal the one taken before cloning.
        Apply(resolved!,operation,cancel);Need(ModelParameterSnapshot.Equivalent(before,Snapshot(source,cancel)),"Native copy changed its retained original source.","NATIVE_ANNOTATION_COPY_MISMATCH");
        return copy!;
    }
    /// <summary>
    /// Records content, validated anchors, per-type geometry and extents in one JSON value for
    /// before-and-after comparison. CheckGeometry runs first, so the anchors and vectors read here
    /// were already found finite.
    /// </summary>
    internal static JsonElement Snapshot(Entity entity,Action cancel){using var binding=CadNativeDimensionBinding357.Bind(entity);entity=binding.Value;CheckGeometry(entity,cancel);var anchors=Anchors(entity,cancel).ToDictionary(p=>p.Key,p=>Point(p.Value));object? geometry=entity switch{Table t=>new{normal=Vector(t.Normal),direction=Vector(t.Direction),width=t.Width,height=t.Height,rowHeights=Enumerable.Range(0,t.Rows.Count).Select(t.RowHeight).ToArray(),columnWidths=Enumerable.Range(0,t.Columns.Count).Select(t.ColumnWidth).ToArray(),scaleFactors=new[]{t.ScaleFactors.X,t.ScaleFactors.Y,t.ScaleFactors.Z}},Teigha.DatabaseServices.Dimension d=>new{definition=DimensionGeometryReader.Definition(d),extendedDetail=CadExtendedDimensions356.DetailSnapshot(d),normal=Vector(d.Normal),elevation=d.Elevation,textPosition=Point(d.TextPosition),textRotation=d.TextRotation},MLeader m=>new{normal=Vector(m.Normal),scale=m.Scale,textHeight=m.TextHeight,doglegLength=m.DoglegLength,landingGap=m.LandingGap,arrowSize=m.ArrowSize},Teigha.DatabaseServices.Hatch h=>new{normal=Vector(h.Normal),elevation=h.Elevation,patternAngle=h.PatternAngle,patternScale=h.PatternScale},Teigha.DatabaseServices.Region r=>new{normal=Vector(r.Normal),area=r.Area},Teigha.DatabaseServices.Helix x=>new{axis=Vector(x.AxisVector),baseRadius=x.BaseRadius,topRadius=x.TopRadius,height=x.Height,turns=x.Turns,twist=x.Twist},_=>null};
        // Bounds are read here for every entity, unlike CheckGeometry. They pass through Point, so
        // nonfinite or excessive extents raise INVALID_GEOMETRY.
        var bounds=entity.GeometricExtents;return Wire.Element(new{identity="stored_native_definition_and_bounds",content=Content(entity,cancel),anchors,geometry,bounds=new{min=Point(bounds.MinPoint),max=Point(bounds.MaxPoint)}});
    }
}
