/*
 * Mirrors a supported annotation entity, Region or Helix with the native TransformBy, then proves
 * the result by comparing it with snapshots taken beforehand. Apply captures serialized content,
 * owned metadata, XData together with a predicted reflected XData, defining anchor points, frame
 * vectors and automatic table scales, then transforms the entity. For resident dimensions and
 * tables it regenerates the block, then rechecks each snapshot and throws DomainException on any
 * mismatch. Copy deep-clones the source into a target owner and checks the clone against the
 * source with handles remapped. It then mirrors the clone through Apply and confirms the original
 * is unchanged. Every capture is charged to a ModelInventoryBudget, and loops call cancel on each
 * step.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Entity = Teigha.DatabaseServices.Entity;
namespace NanoCADBridge;
/// <summary>Native mirror for ordinary defined annotations/Region/Helix; global text orientation is not claimed beyond the adapter.</summary>
internal static class CadAnnotationMirrorEditor340
{
    /// <summary>
    /// Single warning string; Warnings returns it alone, and Apply puts it first when it adds a
    /// scale-reflow note.
    /// </summary>
    private const string Warning = "Native mirror reflects the object's definition; text orientation and automatic landing/layout follow its native adapter. Command-level MIRRTEXT readability is not emulated. Inspect text readability when the task needs it. Recovery/Undo is not guaranteed.";
    /// <summary>
    /// Throws a DomainException with the given code whenever the condition is false. The
    /// DoesNotReturnIf attribute lets nullable analysis treat later code as if the condition held.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition,string message,string code="NATIVE_ANNOTATION_MIRROR_MISMATCH") { if(!condition)throw new DomainException(code,message,false,null); }
    /// <summary>
    /// A null ObjectId maps to null, and any other to its normalized handle string. Snapshots
    /// therefore compare handles, which Remap can later translate for copies.
    /// </summary>
    private static string? Id(ObjectId value)=>value.IsNull?null:Validation.NormalizeHandle(value.Handle.ToString());
    private static double[] P(Point3d p)=>new[]{p.X,p.Y,p.Z};
    private static double[] V(Vector3d p)=>new[]{p.X,p.Y,p.Z};
    /// <summary>
    /// Equality is an ordinal string comparison of Wire.Json serializations, so doubles must match
    /// bit-for-bit in text form and property order matters; there is no tolerance here.
    /// </summary>
    private static bool Exact(object left,object right)=>JsonSerializer.Serialize(left,Wire.Json)==JsonSerializer.Serialize(right,Wire.Json);
    /// <summary>
    /// Each call builds a fresh budget, so every snapshot is checked against the limit on its own
    /// rather than cumulatively.
    /// </summary>
    private static void Budget(object value,Action cancel){new ModelInventoryBudget(cancel).Add(value);}
    /// <summary>
    /// Accepts the types the transform editor supports, minus those that CadExtendedDimensions356
    /// claims.
    /// </summary>
    internal static bool Supported(Type type)=>CadAnnotationTransformEditor.Supported(type)&&!CadExtendedDimensions356.Supported(type);
    internal static string[] Warnings()=>new[]{Warning};
    internal static Entity Detached(Entity source){
        // The clone must be the exact runtime type and not database-resident (null ObjectId). It
        // can then be transformed as a scratch probe without touching the source or the drawing.
        if(source.Clone() is not Entity clone||clone.GetType()!=source.GetType()||!clone.ObjectId.IsNull)throw new DomainException("UNSAFE_NATIVE_CLONE","Native annotation clone did not return a detached exact entity.",false,null);
        return clone;
    }
    private static MText? OwnedText(MLeader source)=>CadAnnotationTransformEditor.OwnedText(source);
    private static object Color(Color color)=>new{source=color.ColorMethod.ToString(),index=color.ColorIndex,red=color.Red,green=color.Green,blue=color.Blue};
    /// <summary>
    /// The ResultBuffer is disposed after capture; an entity without XData serializes as JSON null.
    /// </summary>
    private static JsonElement XData(DBObject source,Action cancel){using var xdata=source.XData;var budget=new ModelInventoryBudget(cancel);return JsonSerializer.SerializeToElement(xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer"),Wire.Json);}
    /// <summary>
    /// Predicts the post-mirror XData by applying XDataTransformBy to a disposable detached clone.
    /// With no matrix, or no XData, the current capture is returned unchanged.
    /// </summary>
    private static JsonElement ReflectedXData(Entity source,Matrix3d? matrix,Action cancel){
        var original=XData(source,cancel);
        if(matrix==null||original.ValueKind==JsonValueKind.Null)return original;
        using var probe=Detached(source);probe.XDataTransformBy(matrix.Value);
        return XData(probe,cancel);
    }
    /// <summary>
    /// Captures owned metadata and rejects it if any captured item lists persistent reactors,
    /// because such dependencies need their owning adapter. The capture is assumed to be a JSON
    /// array.
    /// </summary>
    internal static JsonElement Metadata(Entity source,Transaction tr,Action cancel){
        var value=NativeOwnedMetadata.Capture(source,tr,cancel);
        foreach(var item in value.EnumerateArray()){cancel();
            Need(item.GetProperty("common").GetProperty("reactors").GetArrayLength()==0,"Owned persistent dependency data needs its owning adapter.","UNSUPPORTED_ANNOTATION_DEPENDENCIES");
        }
        return value;
    }
    /// <summary>
    /// Walks every cell row by row and records each content item. The cell format is recorded only
    /// for unmerged cells or the top-left cell of a merged range, so merged children carry a null
    /// format.
    /// </summary>
    private static object TableFormats(Table table,Action cancel){
        var flow=table.FlowDirection.ToString();var hmargin=table.HorizontalCellMargin;var vmargin=table.VerticalCellMargin;
        var titleSuppressed=table.IsTitleSuppressed;var headerSuppressed=table.IsHeaderSuppressed;
        var cells=new List<object>();var budget=new ModelInventoryBudget(cancel);
        for(var r=0;r<table.Rows.Count;r++)for(var c=0;c<table.Columns.Count;c++){cancel();var range=CadTableEditingReader.MergedRange(table,r,c,cancel);
            var contents=new List<object>();var contentBudget=new ModelInventoryBudget(cancel);
            for(var i=0;i<table.Cells[r,c].Contents.Count;i++){cancel();var type=table.GetContentTypes(r,c,i);
                var content=table.Cells[r,c].Contents[i];
                bool isAutoScale=content.IsAutoScale;
                // Value contents record data format, style, height and color; other kinds record
                // their type and, for blocks, the block record handle. Scale is nulled for
                // auto-scaled content so native reflow cannot break the exact comparison. Those
                // scales are tracked separately by AutomaticScales.
                object value;if(type==CellContentTypes.Value){using var color=table.GetContentColor(r,c,i);value=new{index=i,format=table.GetDataFormat(r,c,i),style=Id(table.GetTextStyleId(r,c,i)),height=table.GetTextHeight(r,c,i),color=Color(color),overrides=(int)table.GetOverrides(r,c,i),autoScale=isAutoScale,scale=isAutoScale?(double?)null:content.Scale};}
                else value=new{index=i,content=type.ToString(),block=type==CellContentTypes.Block?Id(table.GetBlockTableRecordId(r,c,i)):null,overrides=(int)table.GetOverrides(r,c,i),autoScale=isAutoScale,scale=isAutoScale?(double?)null:content.Scale};contentBudget.Add(value);contents.Add(value);}
            object? format=null;
            if(range==null||(range.TopRow==r&&range.LeftColumn==c)){using var content=table.ContentColor(r,c);using var background=table.BackgroundColor(r,c);
                // Grid data is read for all six edge kinds, each with its own override flags,
                // keyed by the enum name.
                var grids=new List<object>();foreach(var g in new[]{GridLineType.HorizontalTop,GridLineType.HorizontalInside,GridLineType.HorizontalBottom,GridLineType.VerticalLeft,GridLineType.VerticalInside,GridLineType.VerticalRight}){cancel();using var color=table.GetGridColor(r,c,g);grids.Add(new{line=g.ToString(),visibility=table.GetGridVisibility(r,c,g).ToString(),weight=(int)table.GetGridLineWeight(r,c,g),linetype=Id(table.GetGridLinetype(r,c,g)),style=table.GetGridLineStyle(r,c,g).ToString(),spacing=table.GetGridDoubleLineSpacing(r,c,g),overrides=(int)table.GetOverrides(r,c,g),color=Color(color)});}
                format=new{cellStyle=table.GetCellStyle(r,c),alignment=table.Alignment(r,c).ToString(),format=table.GetDataFormat(r,c),textHeight=table.TextHeight(r,c),textStyle=Id(table.TextStyle(r,c)),contentColor=Color(content),backgroundNone=table.IsBackgroundColorNone(r,c),backgroundColor=Color(background),margins=new[]{CellMargins.Top,CellMargins.Left,CellMargins.Bottom,CellMargins.Right}.Select(m=>table.GetMargin(r,c,m)).ToArray(),grids};}
            var object_=new{row=r,column=c,contents,format,overrides=table.CellStyleOverrides(r,c).Select(v=>(int)v).OrderBy(v=>v).ToArray()};budget.Add(object_);cells.Add(object_);
        }
        // Second pass: each captured cell is reserialized to a JsonNode and every override field
        // is rewritten from a fresh table query. The stored flags are therefore the values read
        // after all other getters in the first pass have run.
        var nodes = new List<JsonNode>();var cellBudget=new ModelInventoryBudget(cancel);
        foreach(var value in cells){cancel();var node=JsonSerializer.SerializeToNode(value,Wire.Json)!.AsObject();var row=node["row"]!.GetValue<int>();var column=node["column"]!.GetValue<int>();
            foreach(var content in node["contents"]!.AsArray()){cancel();content!["overrides"]=(int)table.GetOverrides(row,column,content["index"]!.GetValue<int>());}
            // The grid's enum name must parse back to GridLineType to re-query its overrides;
            // otherwise the capture fails as a mismatch.
            if(node["format"] is JsonObject format)foreach(var grid in format["grids"]!.AsArray()){cancel();Need(Enum.TryParse<GridLineType>(grid!["line"]!.GetValue<string>(),out var line),"Captured native grid identity is unavailable.","NATIVE_ANNOTATION_MIRROR_MISMATCH");grid!["overrides"]=(int)table.GetOverrides(row,column,line);}
            node["overrides"]=JsonSerializer.SerializeToNode(table.CellStyleOverrides(row,column).Select(v=>(int)v).OrderBy(v=>v).ToArray(),Wire.Json); cellBudget.Add(node); nodes.Add(node);}
        // Override sets are sorted so the exact comparison does not depend on enumeration order.
        object result=new{overrides=table.TableStyleOverrides().Select(v=>(int)v).OrderBy(v=>v).ToArray(),flow,hmargin,vmargin,titleSuppressed,headerSuppressed,cells=nodes};Budget(result,cancel);return result;
    }

    /// <summary>
    /// Records only auto-scaled table content, keyed "row,column,content" (for example "2,1,0").
    /// Non-table entities yield an empty map. Apply compares before and after maps to report reflow
    /// as a warning rather than a failure.
    /// </summary>
    private static Dictionary<string,double> AutomaticScales(Entity source,Action cancel)
    {
        var values=new Dictionary<string,double>();
        var scaleBudget=new ModelInventoryBudget(cancel);
        if(source is Table table)
            for(var row=0;row<table.Rows.Count;row++)
                for(var column=0;column<table.Columns.Count;column++)
                    for(var item=0;item<table.Cells[row,column].Contents.Count;item++)
                    {
                        cancel();
                        var content=table.Cells[row,column].Contents[item];
                        if(!content.IsAutoScale)continue;
                        var key=$"{row},{column},{item}";var scale=content.Scale;
                        // A nonfinite scale fails here rather than reaching the later comparison.
                        Need(double.IsFinite(scale),"Native automatic table content scale is nonfinite.","INVALID_GEOMETRY");
                        scaleBudget.Add(new{key,scale});values.Add(key,scale);
                    }
        return values;
    }
    /// <summary>
    /// Column heights are captured only for static columns. Total height is captured only for
    /// dynamic columns without auto height; otherwise these fields are null. XData is reflected
    /// through the matrix when one is given, so an expected snapshot already predicts the mirrored
    /// XData.
    /// </summary>
    private static object TextStored(MText text,Action cancel,Matrix3d? matrix){
        using var color=text.Color;using var background=text.BackgroundFillColor;
        var columns=new List<double>();var budget=new ModelInventoryBudget(cancel);
        var fixedColumns=text.ColumnType==ColumnType.StaticColumns;
        if(fixedColumns)for(var i=0;i<text.ColumnCount;i++){cancel();var height=text.GetColumnHeight(i);budget.Add(height);columns.Add(height);}
        object result=new{contents=text.Contents,style=Id(text.TextStyleId),height=text.TextHeight,width=text.Width,color=Color(color),lineSpacing=text.LineSpacingFactor,lineStyle=text.LineSpacingStyle.ToString(),flow=text.FlowDirection.ToString(),background=text.BackgroundFill,useBackground=text.UseBackgroundColor,backgroundScale=text.BackgroundScaleFactor,backgroundColor=Color(background),backgroundTransparency=new{alpha=text.BackgroundTransparency.Alpha,IsByAlpha=text.BackgroundTransparency.IsByAlpha,IsByLayer=text.BackgroundTransparency.IsByLayer,IsByBlock=text.BackgroundTransparency.IsByBlock},column=text.ColumnType.ToString(),columnWidth=text.ColumnWidth,columnGutter=text.ColumnGutterWidth,columnAutoHeight=text.ColumnAutoHeight,columnFlowReversed=text.ColumnFlowReversed,columnCount=fixedColumns?text.ColumnCount:(int?)null,columnHeights=columns,columnTotalHeight=text.ColumnType==ColumnType.DynamicColumns&&!text.ColumnAutoHeight?text.Height:(double?)null,
            xdata=ReflectedXData(text,matrix,cancel),
            extension=Id(text.ExtensionDictionary)};Budget(result,cancel);return result;}
    /// <summary>
    /// Only MText leader content is captured. Missing text or text with fields is rejected, since
    /// field values are not stable data to compare.
    /// </summary>
    private static object? LeaderContent(MLeader leader,Action cancel,Matrix3d? matrix)
    {
        if(leader.ContentType!=ContentType.MTextContent)return null;
        using var text=OwnedText(leader);Need(text!=null&&!text.HasFields,"Native leader text is unavailable/field-bearing.","UNSUPPORTED_ANNOTATION_DEPENDENCIES");
        return TextStored(text,cancel,matrix);
    }
    /// <summary>
    /// Stores vertex counts per leader line, not coordinates; point positions are checked through
    /// Anchors, so this only guards leader topology.
    /// </summary>
    private static object LeaderStored(MLeader leader,Action cancel){using var color=leader.LeaderLineColor;using var text=leader.TextColor;
        var vertices=new List<object>();var budget=new ModelInventoryBudget(cancel);
        foreach(var leaderIndex in leader.GetLeaderIndexes()){cancel();var lineList=new List<object>();var lineBudget=new ModelInventoryBudget(cancel);foreach(var lineIndex in leader.GetLeaderLineIndexes(leaderIndex)){cancel();var count=leader.VerticesCount(lineIndex);Need(count>=0,"Native leader vertex count is invalid.","INVALID_GEOMETRY");var value=new{lineIndex,vertices=count};lineBudget.Add(value);lineList.Add(value);}var leaderValue=new{leaderIndex,lines=lineList};budget.Add(leaderValue);vertices.Add(leaderValue);}
        return new{scale=leader.Scale,textHeight=leader.TextHeight,arrowSize=leader.ArrowSize,landingGap=leader.LandingGap,doglegLength=leader.DoglegLength,landing=leader.EnableLanding,dogleg=leader.EnableDogleg,leaderColor=Color(color),textColor=Color(text),lineType=Id(leader.LeaderLineTypeId),lineWeight=(int)leader.LeaderLineWeight,vertices};}
    /// <summary>
    /// Builds the comparable content snapshot: table formats, leader text, or, for block-content
    /// leaders, their attribute list. The matrix only affects embedded XData, so Apply compares
    /// Content(before, matrix) against Content(after).
    /// </summary>
    private static JsonElement Content(Entity source,Transaction tr,Action cancel,Matrix3d? matrix=null){object? value=source is Table table?TableFormats(table,cancel):source is MLeader leader?LeaderContent(leader,cancel,matrix):null;
        if(source is MLeader contentLeader&&contentLeader.ContentType==ContentType.BlockContent)
        {
            var attributes=new List<object>();var attributeBudget=new ModelInventoryBudget(cancel);
            foreach(var attrId in(BlockTableRecord)tr.GetObject(contentLeader.BlockContentId,OpenMode.ForRead))
            {
                cancel();
                // Constant attribute definitions and non-attribute entities in the block have no
                // per-leader value and are skipped.
                if(tr.GetObject(attrId,OpenMode.ForRead) is not AttributeDefinition definition||definition.Constant)continue;
                using var reference=contentLeader.GetBlockAttribute(attrId);
                // The getter must return null or a detached copy. A resident object here would be
                // an alias into the drawing rather than a private copy.
                Need(reference==null||reference.ObjectId.IsNull,"Native MLeader attribute getter returned a resident alias.","UNSAFE_NATIVE_CLONE");
                var attribute=new{definition=Id(attrId),text=reference?.TextString,style=reference==null?null:Id(reference.TextStyleId),height=reference?.Height,widthFactor=reference?.WidthFactor,oblique=reference?.Oblique,xdata=reference==null?(JsonElement?)null:ReflectedXData(reference,matrix,cancel),extension=reference==null?null:Id(reference.ExtensionDictionary)};
                attributeBudget.Add(attribute);attributes.Add(attribute);
            }
            value=attributes;
        }
        var common=CadAnnotationTransformEditor.Content(source,cancel,true);
        // The leader line and style data from LeaderStored is added beside the owned content, so
        // leader styling is compared too.
        var result=Wire.Element(new{common,owned=value,stored=source is MLeader stored?LeaderStored(stored,cancel):null});
        Budget(result,cancel);return result;
    }
    /// <summary>
    /// Starts from the transform editor's anchors and drops the last vertex of each leader line
    /// that has at least two vertices. With three vertices, key "leader/l/v/2" is removed and is
    /// not held to exact reflection.
    /// </summary>
    private static Dictionary<string,Point3d> Anchors(Entity source,Action cancel){
        var values=CadAnnotationTransformEditor.Anchors(source,cancel);
        if(source is MLeader leader)foreach(var l in leader.GetLeaderIndexes())foreach(var v in leader.GetLeaderLineIndexes(l)){cancel();var lastVertex=leader.VerticesCount(v)-1;if(lastVertex>0)values.Remove($"leader/{l}/{v}/{lastVertex}");}
        if(source is Helix helix){
            // The sample step is s = min(0.25, 0.25/Turns). With 4 turns s = 0.0625, giving
            // fractions 0, 0.0625, 0.125, 0.1875 and 1; with one turn or fewer the step is 0.25.
            // Round-trip "R" invariant formatting keeps keys identical before and after.
            var start=helix.StartParam;var end=helix.EndParam;var localStart=Math.Min(0.25,0.25/helix.Turns);
            Need(double.IsFinite(start)&&double.IsFinite(end)&&end>start,"Native Helix parameter interval is unavailable.","INVALID_GEOMETRY");
            foreach(var q in new[]{0.0,localStart,2*localStart,3*localStart,1.0}){cancel();values.Add("helix_sample/"+q.ToString("R",CultureInfo.InvariantCulture),helix.GetPointAtParameter(start+((end-start)*q)));}
        }
        Budget(values.ToDictionary(v=>v.Key,v=>P(v.Value)),cancel);
        return values;
    }
    /// <summary>
    /// Runs every capture once, so unsupported, dependent or oversized sources fail before anything
    /// is changed.
    /// </summary>
    internal static void CheckSource(Entity source,Transaction tr,Action cancel){Need(Supported(source.GetType()),"Expected an exact ordinary native annotation, Region or Helix.","UNSUPPORTED_ENTITY_TYPE");
        var metadata=Metadata(source,tr,cancel);CadAnnotationTransformEditor.CheckSource(source,tr,cancel);var content=Content(source,tr,cancel);var xdata=XData(source,cancel);
        Budget(new{metadata,content,xdata},cancel);
    }
    private static void VerifyAnchors(Dictionary<string,Point3d> before,Entity after,Matrix3d matrix,Action cancel){var afterAnchors=Anchors(after,cancel);
        Need(before.Keys.ToHashSet().SetEquals(afterAnchors.Keys),"Native mirror changed measured point/leader topology.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        // Tolerance grows with distance from the origin: 1e-8 + 1e-10·max(1, d). A point at d =
        // 1e6 allows about 1.0001e-4, while points near the origin allow about 1.1e-8.
        foreach(var item in before){cancel();var expected=item.Value.TransformBy(matrix);var tolerance=1e-8+1e-10*Math.Max(1,expected.DistanceTo(Point3d.Origin));Need(expected.DistanceTo(afterAnchors[item.Key])<=tolerance,"Native mirror did not reflect a measured defining point/Helix sample.","NATIVE_ANNOTATION_MIRROR_MISMATCH");}}
    /// <summary>
    /// Table frames record the block transform's X and Y axes. Dimensions, multileaders, hatches
    /// and regions record their normal as "unoriented_plane", and other types record no frame.
    /// </summary>
    private static Dictionary<string,Vector3d> Frame(Entity source){var values=new Dictionary<string,Vector3d>();if(source is Table table){var transform=table.BlockTransform;values.Add("table_x",Vector3d.XAxis.TransformBy(transform));values.Add("table_y",Vector3d.YAxis.TransformBy(transform));
        }
        var normal=source switch{Dimension value=>(Vector3d?)value.Normal,MLeader value=>value.Normal,Hatch value=>value.Normal,Region value=>value.Normal,_=>null};if(normal!=null)values.Add("unoriented_plane",normal.Value);return values;}
    private static void VerifyFrame(Dictionary<string,Vector3d> before,Entity source,Matrix3d matrix,Action cancel){var after=Frame(source);Need(before.Keys.ToHashSet().SetEquals(after.Keys),"Native mirror changed the observed frame type.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        // Zero-length or nonfinite vectors fail. For "unoriented_plane" the actual normal may
        // equal either the reflected normal or its negation, since only the plane is compared.
        // Table axes must match in direction.
        foreach(var item in before){cancel();var expected=item.Value.TransformBy(matrix);var actual=after[item.Key];Need(double.IsFinite(actual.Length)&&actual.Length>0&&double.IsFinite(expected.Length)&&expected.Length>0,"Native mirrored frame is degenerate.","NATIVE_ANNOTATION_MIRROR_MISMATCH");var tolerance=1e-8+1e-10*Math.Max(1,expected.Length);var difference=(expected-actual).Length;if(item.Key=="unoriented_plane")difference=Math.Min(difference,(expected+actual).Length);Need(difference<=tolerance,"Native mirror did not retain the reflected cell frame/annotation plane.","NATIVE_ANNOTATION_MIRROR_MISMATCH");}}
    /// <summary>
    /// Iterative depth-first rewrite of a JSON copy. Handle-like keys and values under DXF group
    /// code 1005 are replaced when found in the map. Children named "data" are not visited when
    /// xlate_references is false, so those handles stay as stored.
    /// </summary>
    internal static JsonElement Remap(JsonElement value,Dictionary<string,string> map,Action cancel){var root=JsonNode.Parse(value.GetRawText())!;var stack=new Stack<JsonNode>();stack.Push(root);
        while(stack.Count>0){cancel();var node=stack.Pop();if(node is JsonObject obj){foreach(var key in new[]{"handle","owner_handle","extension_handle","extension"})if(obj[key] is JsonValue v&&v.TryGetValue<string>(out var old)&&map.TryGetValue(old,out var mapped))obj[key]=mapped;if(obj["code"] is JsonValue code&&code.TryGetValue<int>(out var dxf)&&dxf==1005&&obj["value"] is JsonValue handle&&handle.TryGetValue<string>(out var oldValue)&&map.TryGetValue(oldValue,out var mappedValue))obj["value"]=mappedValue;var nested=(obj["xlate_references"] is JsonValue x&&x.TryGetValue<bool>(out var translated)&&!translated);foreach(var child in obj)if(child.Key!="data"||!nested)stack.Push(child.Value!);}else if(node is JsonArray array)foreach(var child in array)stack.Push(child!);}
        var result=JsonSerializer.SerializeToElement(root,Wire.Json);Budget(result,cancel);return result;}
    /// <summary>
    /// Builds a bounded diagnostic of differing leaf paths with SHA-256 fingerprints for the
    /// expected and current values. Any failure other than cancellation yields a reduced envelope
    /// without field data.
    /// </summary>
    private static object TablePreservationDetails(JsonElement expected,JsonElement? current,string? sourceHandle,bool detached,bool identityRetained,bool ownerReached,bool? ownerRetained,bool contentReached,bool? contentRetained,Action cancel)
    {
        bool Same(JsonElement? q,JsonElement? x)=>q.HasValue==x.HasValue&&(!q.HasValue||Exact(q.Value,x!.Value));
        try{
        // The output starts with 1536 bytes reserved for the envelope, leaving the rest of the
        // 8192-byte limit for field entries.
        var fields=new List<PreservationField>();var bytes=1536;long different=0;long omitted=0;
        var pending=new Stack<(string Path,JsonElement? Expected,JsonElement? Current)>();
        int reserved=0;
        void Add(string path,JsonElement? before,JsonElement? after){
            // Reserved bytes accumulate and are never released, so all paths ever queued together
            // stay under 2 MiB; exceeding that throws and falls back to the reduced envelope.
            cancel();int size=JsonSerializer.SerializeToUtf8Bytes(new{path,expectedPresent=before.HasValue,currentPresent=after.HasValue},Wire.Json).Length;if(size>2097152-reserved)throw new InvalidOperationException("Mirror fingerprint traversal budget exceeded.");reserved+=size;pending.Push((path,before,after));
        }
        void Emit(string path,JsonElement? before,JsonElement? after){
            cancel();different++;var field=new PreservationField(path,Sha(before),Sha(after));
            var size=JsonSerializer.SerializeToUtf8Bytes(field,Wire.Json).Length+1;
            if(size>8192-bytes)omitted++;else{bytes+=size;fields.Add(field);}
        }
        // With no current state (identity or owner lost), nothing is traversed and fields stays
        // empty.
        if(current is JsonElement cur)Add("content",expected,cur);
        while(pending.Count>0)
        {
            cancel();var(path,before,after)=pending.Pop();
            // Identical subtrees are skipped as a whole, so only paths leading to differences are
            // expanded.
            if(Same(before,after))continue;
            if(before is{ValueKind:JsonValueKind.Object}&&after is{ValueKind:JsonValueKind.Object})
            {
                foreach(var property in before.Value.EnumerateObject())
                {
                    cancel();JsonElement? peer=after.Value.TryGetProperty(property.Name,out var value)?value:null;
                    // Path segments use JSON Pointer escaping: "~" becomes "~0" and "/" becomes
                    // "~1", in that order, so the two escapes cannot collide.
                    Add(string.Concat(path,"/",property.Name.Replace("~","~0").Replace("/","~1")),property.Value,peer);
                }
                foreach(var property in after.Value.EnumerateObject())
                {
                    cancel();if(!before.Value.TryGetProperty(property.Name,out _))Add(string.Concat(path,"/",property.Name.Replace("~","~0").Replace("/","~1")),null,property.Value);
                }
                continue;
            }
            if(before is{ValueKind:JsonValueKind.Array}&&after is{ValueKind:JsonValueKind.Array})
            {
                // Arrays are paired by index up to the longer length, so extra elements appear as
                // present on one side only.
                int length=Math.Max(before.Value.GetArrayLength(),after.Value.GetArrayLength());
                for(int i=0;i<length;i++)
                {
                    cancel();var key=string.Concat(path,"/",i.ToString(CultureInfo.InvariantCulture));
                    Add(key,i<before.Value.GetArrayLength()?before.Value[i]:null,i<after.Value.GetArrayLength()?after.Value[i]:null);
                }
                continue;
            }
            // Leaves and kind mismatches are counted; entries beyond the byte budget only raise
            // omittedTotal.
            Emit(path,before,after);
        }
        var diagnostic=new{reason="table_mirror_preservation_fingerprints",sourceHandle,verifierState=detached?"detached_preview":"resident_transform",residentOriginalUnchanged=true,identityRetained,ownerReached,ownerRetained,contentReached,contentRetained,sourceDeleted=false,different=false,resultPublished=false,expectedContentSha256=Sha(expected),currentContentSha256=Sha(current),fields,differentTotal=different,omittedTotal=omitted,note="Fingerprints describe this completed Table content comparison only; later mirror checks were not reached."};
        if(JsonSerializer.SerializeToUtf8Bytes(diagnostic,Wire.Json).Length>8192)throw new InvalidOperationException("Mirror fingerprint response budget exceeded.");
        return diagnostic;
        }catch(OperationCanceledException){throw;}catch(Exception){return new{reason="table_mirror_preservation_fingerprints",sourceHandle,verifierState=detached?"detached_preview":"resident_transform",residentOriginalUnchanged=true,identityRetained,ownerReached,ownerRetained,contentReached,contentRetained,sourceDeleted=false,different=false,resultPublished=false,note="Completed managed fingerprint detail was unavailable or exceeded its byte budget."};}
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the Wire.Json bytes, or null when the value is absent.
    /// </summary>
    internal static string? Sha(JsonElement? value)=>value.HasValue?Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value.Value,Wire.Json))):null;
    internal static bool Same(JsonElement? a,JsonElement? b)=>a.HasValue==b.HasValue&&(!a.HasValue||Exact(a.Value,b!.Value));
    /// <summary>
    /// All snapshots must be taken before TransformBy, since each later check compares against the
    /// pre-mirror state transformed by the matrix.
    /// </summary>
    internal static string[] Apply(Entity source,Mirror2dSpec operation,Transaction tr,Action cancel,string? diagnosticSourceHandle=null){
        cancel();CadAnnotationTransformEditor.CheckGeometry(source,cancel);var sourceOwner=source.ObjectId;var ownerId=source.OwnerId;var matrix=CadModifier.Matrix(operation);
        var expectedContent=Content(source,tr,cancel,matrix);
        var expectedMetadata=sourceOwner.IsNull?null:(JsonElement?)Metadata(source,tr,cancel);var expectedXData=XData(source,cancel);
        var before=Anchors(source,cancel);var beforeFrame=Frame(source);var beforeScales=AutomaticScales(source,cancel);
        var reflectedXData=ReflectedXData(source,matrix,cancel);
        source.TransformBy(matrix);
        var actualXData=XData(source,cancel);
        // Calls XDataTransformBy explicitly only when the native transform left XData equal to the
        // original while the prediction differs. XData already reflected is never transformed
        // twice.
        if(!Exact(actualXData,reflectedXData)&&Exact(actualXData,expectedXData))source.XDataTransformBy(matrix);
        // Only resident entities regenerate dimension or table blocks and mark graphics modified;
        // a detached preview skips this.
        if(!source.ObjectId.IsNull){switch(source){case Dimension dimension:dimension.RecomputeDimensionBlock(true);break;case Table table:table.GenerateLayout();table.RecomputeTableBlock(true);break;}source.RecordGraphicsModified(true);}
        cancel();CadAnnotationTransformEditor.CheckGeometry(source,cancel);
        // For tables, checks are staged: each later flag is null when an earlier one failed. A
        // detached source reports state "detached_preview" in the attached fingerprint diagnostic.
        if(source is Table)
        {
            var rootRetained=source.ObjectId==sourceOwner;
            var ownerRetained=rootRetained?(bool?)(source.OwnerId==ownerId):null;
            var postState=rootRetained&&ownerRetained==true?(JsonElement?)Content(source,tr,cancel):null;
            var contentRetained=rootRetained&&ownerRetained==true?(bool?)(Exact(expectedContent,postState!.Value)):null;
            if(!(rootRetained&&ownerRetained==true&&contentRetained==true))
                throw new DomainException("NATIVE_ANNOTATION_MIRROR_MISMATCH","Native mirror changed stored content/style/format or root ownership.",false,TablePreservationDetails(expectedContent,postState,diagnosticSourceHandle,sourceOwner.IsNull,rootRetained,rootRetained,ownerRetained,rootRetained&&ownerRetained==true,contentRetained,cancel));
        }
        else Need(source.ObjectId==sourceOwner&&source.OwnerId==ownerId&&Exact(expectedContent,Content(source,tr,cancel)),"Native mirror changed stored content/style/format or root ownership.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        // Metadata is compared only for resident sources; a detached source has no expected
        // metadata.
        Need((!expectedMetadata.HasValue||Exact(expectedMetadata.Value,Metadata(source,tr,cancel)))&&Exact(reflectedXData,XData(source,cancel)),"Native mirror changed owned metadata or failed native world-XData reflection.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        VerifyAnchors(before,source,matrix,cancel);VerifyFrame(beforeFrame,source,matrix,cancel);
        var afterScales=AutomaticScales(source,cancel);var changed=0;string? first=null;
        // Only keys present in both maps are compared. The first change is formatted like "2,1,0:
        // 1 -> 0.5", and the total count goes into the extra warning.
        foreach(var item in beforeScales){cancel();if(afterScales.TryGetValue(item.Key,out var scale)&&scale!=item.Value){changed++;first ??= $"{item.Key}: {item.Value.ToString("R",CultureInfo.InvariantCulture)} -> {scale.ToString("R",CultureInfo.InvariantCulture)}";}}
        return changed==0?Warnings():new[]{Warning,$"Native automatic table content scale reflowed in {changed} contents (first row,column,content {first}); automatic flags and manual scales remain checked."};
    }
    /// <summary>
    /// Requires copy=true, validates the source, then snapshots it. Handle mapping is
    /// case-insensitive because Remap looks up normalized handle strings.
    /// </summary>
    internal static Entity Copy(Entity source,Mirror2dSpec operation,ObjectId targetOwner,Transaction tr,Action cancel,Action<string>? warning=null){Need(operation.Copy,"Mirror copy requires copy=true.","INVALID_ARGUMENT");CheckSource(source,tr,cancel);var before=CadAnnotationTransformEditor.Snapshot(source,cancel);var beforeXData=XData(source,cancel);var beforeMetadata=Metadata(source,tr,cancel);var beforeContent=Content(source,tr,cancel);var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var ids=new ObjectIdCollection(new[]{source.ObjectId});
        try{
        using var mapping=new IdMapping();source.Database.DeepCloneObjects(ids,targetOwner,mapping,false);
        cancel();Need(mapping.Contains(source.ObjectId),"Native mirror copy returned no root mapping.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        var entry=mapping.Lookup(source.ObjectId);Need(!entry.Value.IsNull&&entry.Value.IsValid&&!entry.Value.IsErased&&!entry.Value.IsEffectivelyErased,"Native mirror copy root is unavailable.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        var copy=tr.GetObject(entry.Value,OpenMode.ForWrite) as Entity;
        // The clone root must be distinct from the source, the same type, in the same database and
        // owned by the requested space.
        Need(entry.IsCloned&&entry.Key==source.ObjectId&&entry.Value!=source.ObjectId&&copy!=null&&copy.GetType()==source.GetType()&&copy.Database==source.Database&&copy.OwnerId==targetOwner,"Native mirror copy has no distinct exact root in the requested space.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        foreach(var pair in mapping){cancel();if(!pair.Key.IsNull&&!pair.Value.IsNull)map[Id(pair.Key)!]=Id(pair.Value)!;
            // Records every non-null source→clone handle pair. Any other cloned entity placed
            // directly in the target owner is rejected as an extra top-level result.
            if(pair.IsCloned&&pair.Value!=entry.Value&&tr.GetObject(pair.Value,OpenMode.ForRead) is Entity topLevel)Need(topLevel.OwnerId!=targetOwner,"Native mirror copy produced an unreported additional top-level entity.","NATIVE_ANNOTATION_MIRROR_MISMATCH");}
        // Before mirroring, the clone must equal the source snapshots with handles translated to
        // clone handles.
        Need(Exact(Remap(beforeContent,map,cancel),Content(copy,tr,cancel))&&Exact(Remap(beforeXData,map,cancel),XData(copy,cancel))&&Exact(Remap(beforeMetadata,map,cancel),Metadata(copy,tr,cancel)),"Native mirror copy did not retain content/format or mapped owned data.","NATIVE_ANNOTATION_MIRROR_MISMATCH");
        foreach(var w in Apply(copy,operation,tr,cancel))warning?.Invoke(w);
        // After the copy is mirrored, the original's geometry snapshot, XData, metadata and
        // content must all be unchanged.
        Need(Exact(before,CadAnnotationTransformEditor.Snapshot(source,cancel))&&Exact(beforeXData,XData(source,cancel))&&Exact(beforeMetadata,Metadata(source,tr,cancel))&&Exact(beforeContent,Content(source,tr,cancel)),"Native mirror copy changed its retained original.","NATIVE_ANNOTATION_MIRROR_MISMATCH");return copy;}
        finally{ids.Dispose();}}
    /// <summary>
    /// One differing path with fingerprints of its expected and current values; null means the
    /// value was absent on that side.
    /// </summary>
    private sealed record PreservationField(string path,string? expected_sha256,string? current_sha256);
}
