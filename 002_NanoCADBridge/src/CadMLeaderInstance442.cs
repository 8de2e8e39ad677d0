/*
 * Reads, edits and creates native multileader callouts whose content is MText or a block, and
 * checks every change against a JSON snapshot of the object. Capture builds that snapshot from
 * properties, leader lines, branches, content and the source block definition. Prepare compares
 * the instance_token of a fresh snapshot with the token the caller sent. SetProperties applies the
 * requested edit, and Verify then checks that only the requested values changed. Preview runs this
 * on a detached clone, and Apply runs it on the resident object inside the caller's transaction.
 * Create builds a new single-line block balloon and reads it back through VerifyCreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

#nullable enable
using System.Text.Json;
using System.Text.Json.Nodes;
using Colors = Teigha.Colors;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

internal static class CadMLeaderInstance442 {
  /// <summary>
  /// Apply adds this text to the caller's warnings after each committed edit, and Preview includes
  /// it when it sizes the serialized result.
  /// </summary>
  internal const string Warning = "NATIVE_MLEADER_INSTANCE: The retained native callout content/layout was changed. Arrow targets and actual branches remain; native text/block/dogleg layout may reflow. Read geometry.instance_editing and inspect the useful callout. No source association is created. Native Undo/recovery is not guaranteed.";

  /// <summary>
  /// Error codes given to DomainException through Need. Callers see them as the code part of the
  /// failure, and TryRead shows them as "code: message".
  /// </summary>
  const string UNSUPPORTED="UNSUPPORTED_MLEADER_INSTANCE",UNSTYLABLE="STYLE_UNAVAILABLE",UNSAFE_CLONE="UNSAFE_NATIVE_CLONE",OUT_OF_SCOPE="OUT_OF_SCOPE",UNKNOWN="OBJECT_NOT_FOUND",CONTEXT="DOCUMENT_CONTEXT_MISMATCH",CHANGED="MLEADER_STATE_CHANGED",ATTRIBUTE_TEXT="ATTRIBUTE_TEXT_MISMATCH",READ="OBJECT_READ_FAILED",VALIDATION="INVALID_ARGUMENT",MISMATCH="NATIVE_MLEADER_INSTANCE_MISMATCH",UNSUPPORTED_ENTITY="UNSUPPORTED_ENTITY_TYPE",STYLE="ANNOTATION_STYLE_UNAVAILABLE";

  /// <summary>
  /// Central guard for every rule in this class. A false condition throws DomainException with the
  /// given code, or UNSUPPORTED if none is given. The DoesNotReturnIf(false) attribute lets
  /// nullable analysis treat the condition as true after the call, so the casts that follow need no
  /// extra null checks.
  /// </summary>
  static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string message,string code=UNSUPPORTED) {if(!ok) throw new DomainException(code,message);}
  /// <summary>
  /// A null ObjectId maps to null. Any other id maps to its handle, normalized by
  /// Validation.NormalizeHandle, so handles from the caller and from the database compare as equal
  /// strings.
  /// </summary>
  static string? Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
  static bool Same(JsonElement a,JsonElement b)=>MLeaderTextVerification.Unchanged(a,b);
  static Point3d P(Point2 p)=>new(p.X,p.Y,0);
  /// <summary>
  /// Reads a three-number array such as the ones P(Point3d) writes. Verify uses it to turn the
  /// first stored vertex of a line back into a point.
  /// </summary>
  static Point3d P(JsonElement p)=>new(p[0].GetDouble(),p[1].GetDouble(),p[2].GetDouble());
  /// <summary>
  /// Every double that goes into a snapshot passes through here, so a NaN or infinite value stops
  /// the capture with INVALID_GEOMETRY instead of reaching JSON.
  /// </summary>
  static double N(double n){Need(double.IsFinite(n),"Native MLeader contains nonfinite geometry.","INVALID_GEOMETRY");return n;}
  static double[] P(Point3d p)=>[N(p.X),N(p.Y),N(p.Z)]; static double[] V(Vector3d p)=>[N(p.X),N(p.Y),N(p.Z)];
  /// <summary>
  /// Absolute distance tolerance of 1e-7 drawing units. Arrow targets, created vertices and block
  /// positions are compared with it.
  /// </summary>
  static bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=1e-7;

  /// <summary>
  /// Snapshot of an object's identity and owned data: handle, owner, runtime type, extension
  /// dictionary, Fields and annotative flags, XData and persistent reactor handles. Each reactor
  /// handle is charged to the 8_388_608 budget before it is listed, so a very large reactor set
  /// stops early rather than after serialization.
  /// </summary>
  static JsonElement Metadata(DBObject value,Transaction tr,Action cancel){
    using var buffer=value.XData; using var reactors=value.GetPersistentReactorIds(); var budget=new SerializedCapacity357(8_388_608,cancel); var keys=new List<string>(); foreach(ObjectId k in reactors){cancel();budget.Add(Id(k));keys.Add(Id(k)!);} return Wire.Element(new{handle=Id(value.ObjectId),owner=Id(value.OwnerId),type=value.GetType().FullName,extension=Id(value.ExtensionDictionary),has_fields=value.HasFields,annotative=value.Annotative.ToString(),xdata=buffer is null?null:NativeOwnedMetadata.Buffer(buffer,cancel,v=>budget.Add(v)),persistent_reactors=keys,object_extensions=NativeOwnedMetadata.Capture(value,tr,cancel,false)});}

  /// <summary>
  /// Resolves a caller-supplied handle to a symbol. The object must have exactly the expected
  /// runtime type, be owned by the given table and belong to this same database, compared by
  /// unmanaged pointer. A subclass or a symbol from another drawing fails with STYLE_UNAVAILABLE.
  /// </summary>
  static ObjectId Symbol(string handle,Type type,ObjectId owner,Database db,Transaction tr){var id=CadStructureWriter.Find(db,handle);var value=tr.GetObject(id,OpenMode.ForRead);Need(value.GetType()==type&&value.OwnerId==owner&&value.Database?.UnmanagedObject==db.UnmanagedObject,"Select a native local symbol from this drawing.",UNSTYLABLE);
    // Dependent records and names containing '|' are refused, so only symbols defined locally in
    // this drawing can be assigned.
    if(value is SymbolTableRecord record) Need(!record.IsDependent&&!record.Name.Contains('|'),"A dependent symbol needs its owning document.",UNSTYLABLE);
    return id;}

  /// <summary>
  /// A validated block definition: its id, the serialized State that Create and Verify compare
  /// before and after, and its attribute definitions in block iteration order.
  /// </summary>
  sealed record Definition(ObjectId Id,JsonElement State,AttributeDefinition[] Attributes);
  /// <summary>
  /// Validates a balloon block and serializes its whole content. Prepare, SetProperties,
  /// ResolveCreation, Create and VerifyCreated each rebuild this, so the same rules are checked
  /// again at every stage.
  /// </summary>
  static Definition Block(string handle,Database db,Transaction tr,Action cancel){
    ObjectId id=Symbol(handle,typeof(BlockTableRecord),db.BlockTableId,db,tr); var block=(BlockTableRecord)tr.GetObject(id,OpenMode.ForRead);
    // The block must be ordinary and local, without Fields. Its Annotative value must not be
    // AnnotativeStates.True.
    Need(!block.IsAnonymous&&!block.IsLayout&&!block.IsDynamicBlock&&!block.IsFromExternalReference&&!block.IsFromOverlayReference&&!block.HasFields&&block.Annotative!=AnnotativeStates.True,"Block balloons use an ordinary local static nonannotative definition without Fields.");
    // Only Unitless or Millimeters blocks are accepted, so no unit scaling between the block and
    // the drawing enters the balloon.
    Need(block.Units is UnitsValue.Undefined or UnitsValue.Millimeters,"Block balloon definition must be Unitless or Millimeters; no implicit unit conversion.","BLOCK_UNITS_MISMATCH");
    // One budget is shared by all member rows. Block size is therefore limited by the running
    // total, not only by the final Check.
    var content=new List<object>();var attributes=new List<AttributeDefinition>();var budget=new SerializedCapacity357(8_388_608,cancel);
    // Each member id must be live. An erased or invalid entry fails the whole block rather than
    // being skipped.
    foreach(ObjectId member in block){cancel();Need(!member.IsNull&&member.IsValid&&!member.IsErased&&!member.IsEffectivelyErased,"Native block membership is unavailable.",UNSUPPORTED);
      var item=tr.GetObject(member,OpenMode.ForRead);Need(item is Entity&&item.OwnerId==id&&item.Database?.UnmanagedObject==db.UnmanagedObject,"Native block member ownership differs.",UNSUPPORTED);var entity=(Entity)item;Need(!entity.HasFields&&entity.Annotative!=AnnotativeStates.True,"Block members with Fields or annotation contexts need their owning adapter.",UNSUPPORTED);
      // The comparison is on the exact runtime type, so subclasses of these entities and any
      // nested block reference are rejected.
      var type=entity.GetType();Need(type==typeof(Line)||type==typeof(Circle)||type==typeof(Arc)||type==typeof(Ellipse)||type==typeof(Polyline)||type==typeof(Spline)||type==typeof(DBText)||type==typeof(MText)||type==typeof(AttributeDefinition),"This block-content route uses native ordinary curve/Text/MText/AttributeDefinition members; nested/custom members need their own adapter.",UNSUPPORTED);
      // Attribute definitions must be single-line, with text that MLeaderTextLiteral.Supported
      // accepts under the bounds 0 and 4096. Only these definitions are collected for the
      // attribute checks that come later.
      object? definition=null; if(entity is AttributeDefinition a){Need(!a.IsMTextAttributeDefinition&&MLeaderTextLiteral.Supported(a.TextString,0,4096),"Block balloon attributes use native single-line literal definitions.",UNSUPPORTED);attributes.Add(a);
        definition=new{tag=a.Tag,constant=a.Constant,invisible=a.Invisible,preset=a.Preset,verifiable=a.Verifiable,lock_position_in_block=a.LockPositionInBlock};
      }
      var summary=EntityAdapter.Summary(entity,ObjectId.Null,"00000000-0000-0000-0000-000000000000","00000000-0000-0000-0000-000000000000",false);
      // Each member row holds metadata, detail, stored properties and, for attributes, the
      // definition flags. A change to any of these changes the block State and fails the
      // definition-unchanged checks.
      var row=new{metadata=Metadata(entity,tr,cancel),detail=EntityAdapter.Detail(entity,summary,CancellationToken.None,false,true,true),properties=EntityAdapter.StoredProperties(entity),definition};budget.Add(row);content.Add(row);}
    // An empty block is refused before its state is serialized. The state holds the block's own
    // metadata, name, origin and units together with the member rows.
    Need(content.Count>0,"A native block balloon needs a nonempty symbol definition.",UNSUPPORTED);var state=Wire.Element(new{metadata=Metadata(block,tr,cancel),name=block.Name,origin=P(block.Origin),units=(int)block.Units,content});
    // Final size check on the whole serialized definition against the same 8_388_608 limit.
    SerializedCapacity357.Check(state,8_388_608,cancel);return new(id,state,[.. attributes]);}

  /// <summary>
  /// The getter must return either null or an object that is not in the database (null ObjectId).
  /// The caller can then dispose it with using without touching a database-resident attribute.
  /// </summary>
  static AttributeReference? Attribute(MLeader leader,ObjectId definition){var result=leader.GetBlockAttribute(definition);Need(result is null||result.ObjectId.IsNull,"Native block attribute getter returned a resident alias.",UNSAFE_CLONE);return result;}
  /// <summary>
  /// Serializes one attribute override. It rejects Fields, multiline attributes, nonliteral text,
  /// an extension dictionary and persistent reactors, so that what is compared later is the full
  /// state of the override.
  /// </summary>
  static JsonElement AttributeState(AttributeReference value,Action cancel){cancel();Need(!value.HasFields&&!value.IsMTextAttribute&&MLeaderTextLiteral.Supported(value.TextString,0,4096),"Existing block balloon attribute needs a nonliteral/multiline content adapter.",UNSUPPORTED);using var buffer=value.XData;using var reactors=value.GetPersistentReactorIds();Need(value.ExtensionDictionary.IsNull&&reactors.Count==0,"Embedded attribute-owned dependencies need their owning adapter.",UNSUPPORTED);var budget=new SerializedCapacity357(8_388_608,cancel);var state=new{tag=value.Tag,text=value.TextString,style=Id(value.TextStyleId),height=N(value.Height),width_factor=N(value.WidthFactor),oblique=N(value.Oblique),rotation=N(value.Rotation),position=P(value.Position),alignment_point=P(value.AlignmentPoint),normal=V(value.Normal),horizontal=value.HorizontalMode.ToString(),vertical=value.VerticalMode.ToString(),invisible=value.Invisible,constant=value.IsConstant,lock_block_position=value.LockPositionInBlock,mirror_x=value.IsMirroredInX,mirror_y=value.IsMirroredInY,properties=EntityAdapter.StoredProperties(value),xdata=buffer is null?null:NativeOwnedMetadata.Buffer(buffer,cancel,v=>budget.Add(v))};return Wire.Element(state);}

  /// <summary>
  /// One row per attribute definition, in definition order. Constant definitions are never queried
  /// and report the definition text. Variable ones report the override text when present and
  /// otherwise the default. For example, a definition with default "A" and no override gives value
  /// "A" and has_override false.
  /// </summary>
  static JsonElement BlockValues(MLeader leader,Definition source,Action cancel){var values=new List<object>();var budget=new SerializedCapacity357(8_388_608,cancel);
    foreach(var definition in source.Attributes){cancel();using AttributeReference? instance=definition.Constant?null:Attribute(leader,definition.ObjectId);var row=new{attribute_definition_handle=Id(definition.ObjectId),tag=definition.Tag,constant=definition.Constant,value=instance?.TextString??definition.TextString,has_override=instance is not null,stored=instance is null?null:(JsonElement?)AttributeState(instance,cancel)};budget.Add(row);values.Add(row);}
    return Wire.Element(values);}

  /// <summary>
  /// Instance-level property snapshot. Its keys include every name SetProperties accepts, so Verify
  /// can read back each requested value with GetProperty. Block-only fields are null for MText
  /// content.
  /// </summary>
  static JsonElement Properties(MLeader leader){
    static object Color(Colors.Color o)=>new{method=o.ColorMethod.ToString(),index=o.ColorIndex,rgb=new int[]{o.Red,o.Green,o.Blue}};
    using var lineColor=leader.LeaderLineColor;using var textColor=leader.TextColor;
    // content_position_wcs takes BlockPosition for block content and TextLocation otherwise. This
    // is the same choice SetProperties uses to compute the move offset.
    return Wire.Element(new{content_type=leader.ContentType.ToString(),content_position_wcs=P(leader.ContentType==ContentType.BlockContent?leader.BlockPosition:leader.TextLocation),text_height=N(leader.TextHeight),text_style_handle=Id(leader.TextStyleId),arrow_size=N(leader.ArrowSize),arrow_symbol_handle=Id(leader.ArrowSymbolId),landing_gap=N(leader.LandingGap),dogleg_length=N(leader.DoglegLength),enable_landing=leader.EnableLanding,enable_dogleg=leader.EnableDogleg,enable_frame_text=leader.EnableFrameText,text_alignment=leader.TextAlignmentType.ToString(),text_angle_type=leader.TextAngleType.ToString(),text_attachment_left=leader.GetTextAttachmentType(LeaderDirectionType.LeftLeader).ToString(),text_attachment_right=leader.GetTextAttachmentType(LeaderDirectionType.RightLeader).ToString(),block_scale=leader.ContentType==ContentType.BlockContent?new[]{N(leader.BlockScale.X),N(leader.BlockScale.Y),N(leader.BlockScale.Z)}:null,block_rotation=leader.ContentType==ContentType.BlockContent?(double?)N(leader.BlockRotation):null,block_connection_type=leader.ContentType==ContentType.BlockContent?leader.BlockConnectionType.ToString():null,block_content_handle=leader.ContentType==ContentType.BlockContent?Id(leader.BlockContentId):null,mleader_style_handle=Id(leader.MLeaderStyle),normal=V(leader.Normal),scale=N(leader.Scale),leader_line_type=leader.LeaderLineType.ToString(),text_attachment_direction=leader.TextAttachmentDirection.ToString(),properties=EntityAdapter.StoredProperties(leader),leader_line_color=Color(lineColor),text_color=Color(textColor),leader_line_type_id=Id(leader.LeaderLineTypeId),leader_line_weight=(int)leader.LeaderLineWeight});}

  /// <summary>
  /// Six serialized parts of one capture. Metadata is an empty object when the capture skipped it,
  /// as the detached clone in Preview does.
  /// </summary>
  internal sealed record State(JsonElement Properties,JsonElement Lines,JsonElement Branches,JsonElement Content,JsonElement Definition,JsonElement Metadata);
  /// <summary>
  /// Admits only an exact MLeader with MText or block content, no Fields, no annotation scaling,
  /// and a normal equal to the WCS Z axis. Every later step assumes flat WCS geometry.
  /// </summary>
  static State Capture(MLeader leader,Database db,Transaction tr,Action cancel,bool metadata=true){var rawType=leader.GetType();Need(rawType==typeof(MLeader)&&leader.ContentType is ContentType.MTextContent or ContentType.BlockContent&&!leader.HasFields&&!leader.EnableAnnotationScale,"Use an ordinary native MText- or block-content MLeader without Fields/annotation scales.",UNSUPPORTED);var normal=leader.Normal;Need(normal.IsEqualTo(Vector3d.ZAxis),"MLeader instance edits retain WCS XY/Z0.",OUT_OF_SCOPE);
    // The content anchor must sit at Z within 1e-7 of zero, the same tolerance applied to every
    // leader vertex below.
    var contentPoint=leader.ContentType==ContentType.BlockContent?leader.BlockPosition:leader.TextLocation;Need(Math.Abs(contentPoint.Z)<=1e-7,"Content must lie in WCS XY/Z0.",OUT_OF_SCOPE);
    // identities gathers leader line indexes across all branches. A line index that appears under
    // two branches fails instead of being captured twice.
    var branches=new List<object>();var lines=new List<object>();var budget=new SerializedCapacity357(8_388_608,cancel);var identities=new HashSet<int>();
    // For each branch its dogleg vector and length are recorded. For each line under it, all
    // vertices with Z near zero, plus line type, weight, color and arrow data. A line with fewer
    // than two vertices is refused.
    foreach(int branch in leader.GetLeaderIndexes()){cancel();var dogleg=new{leader_index=branch,dogleg=V(leader.GetDogleg(branch)),length=N(leader.GetDoglegLength(branch))};budget.Add(dogleg);branches.Add(dogleg);foreach(int identity in leader.GetLeaderLineIndexes(branch)){cancel();Need(identities.Add(identity),"Native leader line inventory repeats.",UNSUPPORTED);int count=leader.VerticesCount(identity);Need(count>=2,"A retained leader line requires at least two vertices.",UNSUPPORTED);var vertices=new List<double[]>();for(int i=0;i<count;i++){cancel();var v=P(leader.GetVertex(identity,i));Need(Math.Abs(v[2])<=1e-7,"Leader geometry must lie in WCS XY/Z0.",OUT_OF_SCOPE);budget.Add(v);vertices.Add(v);}using var color=leader.GetLeaderLineColor(identity);var row=new{leader_index=branch,leader_line_index=identity,vertices_wcs=vertices,type=leader.GetLeaderLineType(identity).ToString(),type_handle=Id(leader.GetLeaderLineTypeId(identity)),weight=(int)leader.GetLeaderLineWeight(identity),line_color=new{method=color.ColorMethod.ToString(),index=color.ColorIndex,rgb=new int[]{color.Red,color.Green,color.Blue}},arrow_size=N(leader.GetArrowSize(identity)),arrow_symbol_handle=Id(leader.GetArrowSymbolId(identity))};budget.Add(row);lines.Add(row);}}
    // A callout with no leader lines at all is not handled here.
    Need(lines.Count>0,"The retained MLeader requires native leader lines.",UNSUPPORTED);
    // definition stays an empty object for MText content. It is filled only by the block branch.
    var definition=Wire.Element(new{});JsonElement content;
    // The embedded MText must exist, have no Fields and use no columns. Its raw contents, style,
    // height, width, orientation and paragraph data are captured for Verify.
    if(leader.ContentType==ContentType.MTextContent){using var text=CadAnnotationTransformEditor.OwnedText(leader);Need(text is not null&&!text.HasFields&&text.ColumnType==ColumnType.NoColumns,"Embedded text with Fields/columns needs its owning adapter.",UNSUPPORTED);content=Wire.Element(new{kind="mtext",raw_text=text.Contents,font=Id(text.TextStyleId),text_height=N(text.TextHeight),width=N(text.Width),normal=V(text.Normal),direction=V(text.Direction),attachment=text.Attachment.ToString(),paragraph=CadMLeaderStyleWriter337.EmbeddedText(text,cancel)});}
    else{var block=Block(Id(leader.BlockContentId)!,db,tr,cancel);definition=block.State;var values=BlockValues(leader,block,cancel);content=Wire.Element(new{kind="block",attributes=values});}
    // Metadata is skipped only when the caller passes metadata false. Apply relies on it being
    // present to prove the root identity and owned data did not change.
    var state=new State(Properties(leader),Wire.Element(lines),Wire.Element(branches),content,definition,metadata?CadMLeaderGeometry388.Metadata(leader,tr,cancel):Wire.Element(new{}));
    SerializedCapacity357.Check(state,8_388_608,cancel);return state;}

  /// <summary>
  /// Checks that the selected MLeader is live, belongs to the active document, lies in the current
  /// ordinary write space and passes the shared annotation source check.
  /// </summary>
  static void Ownership(MLeader source,Transaction tr,Action cancel){Need(!source.ObjectId.IsNull&&source.ObjectId.IsValid&&!source.ObjectId.IsErased,"Select a current native MLeader.",UNKNOWN);
    var db=source.Database;Need(Application.DocumentManager.MdiActiveDocument?.Database==db,"MLeader document is not active.",CONTEXT);
    // RequireSpace classifies the owner, and RequireWriteSpace must return that same owner id. An
    // MLeader in a space other than the current Model or Paper therefore fails with OUT_OF_SCOPE.
    var scope=CadBlockSpace.RequireSpace(db,tr,source.OwnerId);Need(CadBlockSpace.RequireWriteSpace(db,tr,scope.Kind,cancel)==source.OwnerId,"MLeader is outside current ordinary Model/Paper.",OUT_OF_SCOPE);
    CadAnnotationTransformEditor.CheckSource(source,tr,cancel);
    // The assigned style must be an exact MLeaderStyle owned by the drawing's multileader style
    // dictionary, with no '|' in its name.
    Need(tr.GetObject(source.MLeaderStyle,OpenMode.ForRead) is MLeaderStyle s&&s.GetType()==typeof(MLeaderStyle)&&s.OwnerId==db.MLeaderStyleDictionaryId&&!s.Name.Contains('|'),"Native MLeader style ownership is unavailable.",UNSTYLABLE);}

  /// <summary>
  /// Admission for an edit: ownership, a fresh capture, a token match, property and attribute
  /// checks. It returns the observed State, which Apply uses as the before snapshot.
  /// </summary>
  static State Prepare(MLeader source,SetMLeaderInstance442 edit,Transaction tr,Action cancel){Ownership(source,tr,cancel);var observed=Capture(source,source.Database,tr,cancel);
    // The token is computed from the fresh capture. Any difference from the state the caller read
    // earlier, including a change to the source block, fails with MLEADER_STATE_CHANGED.
    Need(MLeaderGeometryValidation388.Token(observed,cancel)==edit.InstanceToken,"MLeader/source definition/layout changed; read its fresh instance_token.",CHANGED);
    bool block=source.ContentType==ContentType.BlockContent;
    // Property names are checked by prefix against the actual content type. For example,
    // text_height on a block balloon or block_scale on an MText callout is refused.
    // enable_frame_text is treated as a text property.
    foreach(var p in edit.Properties.EnumerateObject()){Need(!p.Name.StartsWith("block_",StringComparison.Ordinal)||block,"Block properties require actual native BlockContent.");Need((!p.Name.StartsWith("text_",StringComparison.Ordinal)&&p.Name!="enable_frame_text")||!block,"Text properties require actual native MTextContent.");
      // A font change needs the retained contents reduced to plain text, and FontCoverage must
      // confirm the new style can show those characters.
      if(p.Name=="text_style_handle"){var styleId=Symbol(p.Value.GetString()!,typeof(TextStyleTableRecord),source.Database.TextStyleTableId,source.Database,tr);using var text=CadAnnotationTransformEditor.OwnedText(source);string? literal=MTextContent.PlainText(text.Contents);Need(literal is not null,"A changed font needs readable retained literal glyphs; mixed/unknown controls require their content adapter.",UNSUPPORTED);FontCoverage.Require(tr,styleId,literal);}
      // Only validated here. The return value is dropped because SetProperties resolves the handle
      // again when it assigns it.
      if(p.Name=="arrow_symbol_handle")Symbol(p.Value.GetString()!,typeof(BlockTableRecord),source.Database.BlockTableId,source.Database,tr);}
    Need(block||edit.Attributes.Length==0,"Attribute value edits require actual BlockContent.");
    // Each attribute change must target a variable definition of this block. The current value
    // (override, else default) must equal expected_value, and the new value's characters must be
    // covered by the style in use.
    if(block){var definition=Block(Id(source.BlockContentId)!,source.Database,tr,cancel);foreach(var change in edit.Attributes){var attribute=definition.Attributes.SingleOrDefault(a=>Id(a.ObjectId)==change.AttributeDefinitionHandle);Need(attribute is not null&&!attribute.Constant,"Select an actual variable attribute definition of this callout's block.",UNSUPPORTED);using var current=Attribute(source,attribute.ObjectId);Need((current?.TextString??attribute.TextString)==change.ExpectedValue,"Block balloon attribute differs from expected_value.",ATTRIBUTE_TEXT);FontCoverage.Require(tr,current?.TextStyleId??attribute.TextStyleId,change.Value);}}
    return observed;}

  /// <summary>
  /// Read-only snapshot for callers. It needs an open top transaction, and its result carries the
  /// token later compared in Prepare. Cancellation is rethrown. DomainException becomes "code:
  /// message", and any other exception becomes only its type name. The serialized result is limited
  /// to 237_568.
  /// </summary>
  internal static (object?,string?) TryRead(MLeader leader,Action cancel){try{var tr=leader.Database.TransactionManager.TopTransaction??throw new DomainException(READ,"Native instance token requires an active read transaction.");var observed=Capture(leader,leader.Database,tr,cancel);var state=new{instance_token=MLeaderGeometryValidation388.Token(observed,cancel),complete=true,properties=observed.Properties,lines=observed.Lines,branches=observed.Branches,content=observed.Content,scope="actual_native_instance_content_layout_branches_and_source_definition; no_Field_or_annotation_context_adapter; ordinary_Model_or_active_Paper_write_admission_checked_separately"};SerializedCapacity357.Check(state,237_568,cancel);return (state,null);}catch(OperationCanceledException){throw;}catch(DomainException e){return (null,$"{e.Error.code}: {e.Error.message}");}catch(Exception e){return (null,"NATIVE_MLEADER_INSTANCE_READ_UNAVAILABLE: "+e.GetType().Name);}}

  /// <summary>
  /// Reuses the existing non-resident override, or creates a reference initialized from the
  /// definition with an identity transform. It then sets the text and writes it back. next is the
  /// only disposal point, because it is current whenever current exists.
  /// </summary>
  static void SetAttribute(MLeader leader,AttributeDefinition definition,string text,Action cancel){cancel();var current=Attribute(leader,definition.ObjectId);using var next=current??new AttributeReference();if(current is null)next.SetAttributeFromBlock(definition,Matrix3d.Identity);next.TextString=text;leader.SetBlockAttribute(definition.ObjectId,next);}

  /// <summary>
  /// Applies properties in the order the request lists them. Enum names are parsed
  /// case-sensitively, so an unknown name throws from Enum.Parse. Any key not listed fails with
  /// INVALID_ARGUMENT.
  /// </summary>
  static void SetProperties(MLeader source,SetMLeaderInstance442 edit,Database db,Transaction tr,Action cancel){
    foreach(var p in edit.Properties.EnumerateObject()){cancel();switch(p.Name){
      case "text_height":source.TextHeight=p.Value.GetDouble();break;
      case "text_style_handle":source.TextStyleId=Symbol(p.Value.GetString()!,typeof(TextStyleTableRecord),db.TextStyleTableId,db,tr);break;
      case "arrow_size":source.ArrowSize=p.Value.GetDouble();break;
      case "arrow_symbol_handle":source.ArrowSymbolId=Symbol(p.Value.GetString()!,typeof(BlockTableRecord),db.BlockTableId,db,tr);break;
      case "landing_gap":source.LandingGap=p.Value.GetDouble();break;
      case "dogleg_length":source.DoglegLength=p.Value.GetDouble();break;
      case "enable_landing":source.EnableLanding=p.Value.GetBoolean();break;
      case "enable_dogleg":source.EnableDogleg=p.Value.GetBoolean();break;
      case "enable_frame_text":source.EnableFrameText=p.Value.GetBoolean();break;
      case "text_alignment":source.TextAlignmentType=Enum.Parse<TextAlignmentType>(p.Value.GetString()!);break;
      case "text_angle_type":source.TextAngleType=Enum.Parse<TextAngleType>(p.Value.GetString()!);break;
      case "text_attachment_left":source.SetTextAttachmentType(Enum.Parse<TextAttachmentType>(p.Value.GetString()!),LeaderDirectionType.LeftLeader);break;
      case "text_attachment_right":source.SetTextAttachmentType(Enum.Parse<TextAttachmentType>(p.Value.GetString()!),LeaderDirectionType.RightLeader);break;
      // One number becomes a uniform scale on all three axes. Verify compares each axis with that
      // single number.
      case "block_scale":source.BlockScale=new Scale3d(p.Value.GetDouble());break;
      case "block_rotation":source.BlockRotation=p.Value.GetDouble();break;
      case "block_connection_type":source.BlockConnectionType=Enum.Parse<BlockConnectionType>(p.Value.GetString()!);break;
      // Skipped here on purpose. The move is made after all other properties and attributes, so
      // the offset is taken from the final content position.
      case "content_position_wcs":break;
      default:throw new DomainException(VALIDATION,"Unrecognized MLeader instance property.");}}
    // The block is rebuilt to get live definitions. Single cannot fail for a handle that Prepare
    // already matched with SingleOrDefault.
    if(edit.Attributes.Length>0){var definition=Block(Id(source.BlockContentId)!,db,tr,cancel);foreach(var change in edit.Attributes){SetAttribute(source,definition.Attributes.Single(a=>Id(a.ObjectId)==change.AttributeDefinitionHandle),change.Value,cancel);}}
    // Moves by the difference from the current anchor. For example, current (10,5,0) and requested
    // (12,5,0) give offset (2,0,0). MoveContentAndDoglegPoints keeps arrow heads in place, which
    // Verify checks on each line's first vertex.
    if(edit.Properties.TryGetProperty("content_position_wcs",out var point)){Point3d current=source.ContentType==ContentType.BlockContent?source.BlockPosition:source.TextLocation;cancel();source.MoveMLeader(P(point)-current,MoveType.MoveContentAndDoglegPoints);}
    // Only a database-resident object records a graphics change. The detached clone in Preview has
    // a null id and skips this call.
    if(!source.ObjectId.IsNull)source.RecordGraphicsModified(true);}

  /// <summary>
  /// Returns a copy of a JSON object with the named keys removed. Names that are absent are
  /// ignored, so callers can pass keys that only sometimes exist.
  /// </summary>
  static JsonElement Without(JsonElement value,params string[] names){var node=JsonNode.Parse(value.GetRawText())!.AsObject();foreach(string name in names)node.Remove(name);return Wire.Element(node);}

  /// <summary>
  /// Compares two snapshots against the request. The source block definition must be identical.
  /// </summary>
  static void Verify(State before,State after,SetMLeaderInstance442 edit,Action cancel){Need(Same(before.Definition,after.Definition),"Instance editing changed the source block definition.",MISMATCH);
    // Every property except the requested ones and content_position_wcs must be unchanged.
    // content_position_wcs is always excluded because text edits can reflow the content anchor.
    var changed=edit.Properties.EnumerateObject().Select(p=>p.Name).ToArray();Need(Same(Without(before.Properties,[..changed,"content_position_wcs"]),Without(after.Properties,[..changed,"content_position_wcs"])),"Instance editing changed an unrequested native property.",MISMATCH);
    // Requested values must read back. block_scale matches when every axis is within 1e-7 of the
    // number. block_rotation matches by angle modulo 2π (sine near zero, cosine positive), so 0
    // read back as 6.2831853 passes, but π does not. Other names must compare unchanged through
    // Same.
    foreach(var p in edit.Properties.EnumerateObject()){var post=after.Properties.GetProperty(p.Name);bool ok=p.Name=="block_scale"?post.EnumerateArray().All(n=>Math.Abs(n.GetDouble()-p.Value.GetDouble())<=1e-7):Same(p.Value,post);if(p.Name=="block_rotation")ok=Math.Abs(Math.Sin(post.GetDouble()-p.Value.GetDouble()))<=1e-9&&Math.Cos(post.GetDouble()-p.Value.GetDouble())>0;Need(ok,$"Native MLeader did not retain requested {p.Name}.",MISMATCH);}
    Need(before.Lines.GetArrayLength()==after.Lines.GetArrayLength(),"Instance editing changed leader topology.",MISMATCH);
    // The sets of branch indexes must be equal. Sorting first makes the order in which the native
    // inventory lists them irrelevant.
    Need(before.Branches.EnumerateArray().Select(b=>b.GetProperty("leader_index").GetInt32()).OrderBy(i=>i).SequenceEqual(after.Branches.EnumerateArray().Select(b=>b.GetProperty("leader_index").GetInt32()).OrderBy(i=>i)),"Instance editing changed native branch membership.",MISMATCH);
    // Lines are matched by line index. Each must keep its branch, its vertex count and its first
    // vertex (the arrow target) within 1e-7. Other vertices may move. Arrow size and symbol may
    // differ only when they were requested.
    foreach(var l in before.Lines.EnumerateArray()){cancel();var line=l.GetProperty("leader_line_index").GetInt32();var p=after.Lines.EnumerateArray().SingleOrDefault(v=>v.GetProperty("leader_line_index").GetInt32()==line);Need(p.ValueKind==JsonValueKind.Object&&l.GetProperty("leader_index").GetInt32()==p.GetProperty("leader_index").GetInt32(),"Instance editing changed native branch/line identity.",MISMATCH);var pv=l.GetProperty("vertices_wcs");var av=p.GetProperty("vertices_wcs");Need(pv.GetArrayLength()==av.GetArrayLength()&&Near(P(pv[0]),P(av[0])),"Instance editing changed retained arrow targets or line vertex counts.",MISMATCH);var allowed=new List<string>{"vertices_wcs"};if(changed.Contains("arrow_size"))allowed.Add("arrow_size");if(changed.Contains("arrow_symbol_handle"))allowed.Add("arrow_symbol_handle");Need(Same(Without(l,allowed.ToArray()),Without(p,allowed.ToArray())),"Instance editing changed an unrequested per-line property.",MISMATCH);}
    // For MText, raw text and width must not change. The font may differ only after a style
    // change, and the height only after a height change. Direction, attachment and paragraph are
    // excluded whenever any property was requested, because layout may reflow.
    if(before.Content.GetProperty("kind").GetString()=="mtext"){var allowed=new List<string>();if(changed.Contains("text_style_handle"))allowed.Add("font");if(changed.Contains("text_height"))allowed.Add("text_height");if(changed.Length>0)allowed.AddRange(["direction","attachment","paragraph"]);Need(Same(Without(before.Content,allowed.ToArray()),Without(after.Content,allowed.ToArray())),"Instance editing changed retained raw text or embedded content controls.",MISMATCH);
      // The paragraph data must match either fully or apart from direction and attachment. The
      // return ends the MText path before the block checks.
      Need(Same(before.Content.GetProperty("paragraph"),after.Content.GetProperty("paragraph"))||Same(Without(before.Content.GetProperty("paragraph"),"direction","attachment"),Without(after.Content.GetProperty("paragraph"),"direction","attachment")),"Instance editing changed retained paragraph/background data.",MISMATCH);return;}
    // Block content must keep the same number of attribute rows, matched below by definition
    // handle.
    var beforeAttributes=before.Content.GetProperty("attributes");var afterAttributes=after.Content.GetProperty("attributes");Need(beforeAttributes.GetArrayLength()==afterAttributes.GetArrayLength(),"Block attribute membership changed.",MISMATCH);
    // Each value must equal the requested one, or its earlier value when not requested. Tag,
    // constant flag and definition handle must not change. When both snapshots hold an override,
    // only text, position, alignment point, rotation and height may change.
    foreach(var b in beforeAttributes.EnumerateArray()){var id=b.GetProperty("attribute_definition_handle").GetString();var a=afterAttributes.EnumerateArray().Single(v=>v.GetProperty("attribute_definition_handle").GetString()==id);var c=edit.Attributes.SingleOrDefault(change=>change.AttributeDefinitionHandle==id);Need(a.GetProperty("value").GetString()==(c?.Value??b.GetProperty("value").GetString()),"Native block attribute value differs.",MISMATCH);Need(Same(Without(b,"value","stored","has_override"),Without(a,"value","stored","has_override")),"Native block attribute tag/definition/constant state changed.",MISMATCH);if(b.GetProperty("stored").ValueKind==JsonValueKind.Object&&a.GetProperty("stored").ValueKind==JsonValueKind.Object)Need(Same(Without(b.GetProperty("stored"),"text","position","alignment_point","rotation","height"),Without(a.GetProperty("stored"),"text","position","alignment_point","rotation","height")),"Native block attribute changed unrequested stored data.",MISMATCH);}}

  /// <summary>
  /// Admission-only entry point. It requires an exact MLeader and runs Prepare, discarding the
  /// snapshot it returns.
  /// </summary>
  internal static void CheckSource(Entity source,SetMLeaderInstance442 edit,Transaction tr,Action cancel){Need(source.GetType()==typeof(MLeader),"Select an exact native MLeader.",UNSUPPORTED_ENTITY);var leader=(MLeader)source;Prepare(leader,edit,tr,cancel);}
  /// <summary>
  /// Reports the single edited handle as committed, with undo marked not_guaranteed.
  /// </summary>
  static ModifiedEntities Result(ModifyArguments args,SetMLeaderInstance442 edit)=>new(args.OperationId,"committed",false,[new(args.BridgeId,args.DocumentId,edit.Handles.Single())],[],[],[],"not_guaranteed");

  /// <summary>
  /// Dry run on a detached clone: edit and verify the clone, then recapture the resident callout
  /// and require its token to be unchanged. The preview result with its warning must fit in
  /// 229_376.
  /// </summary>
  internal static void Preview(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,Action cancel){var edit=(SetMLeaderInstance442)args.Operations.Single();var leader=(MLeader)tr.GetObject(resolved.Sources[edit.Handles.Single()],OpenMode.ForRead);var observed=Prepare(leader,edit,tr,cancel);using var clone=CadContourBudget344.Detached(leader);var candidate=(MLeader)clone;var before=Capture(candidate,leader.Database,tr,cancel,metadata:false);SetProperties(candidate,edit,leader.Database,tr,cancel);var after=Capture(candidate,leader.Database,tr,cancel,metadata:false);Verify(before,after,edit,cancel);Need(MLeaderGeometryValidation388.Token(observed,cancel)==MLeaderGeometryValidation388.Token(Capture(leader,leader.Database,tr,cancel),cancel),"Detached instance preview changed the resident callout.",MISMATCH);SerializedCapacity357.Check(new{result=Result(args,edit),warnings=new[]{Warning}},229_376,cancel);}

  /// <summary>
  /// Admission runs while the object is still open for read. It must also lie in the resolved write
  /// space before anything is written.
  /// </summary>
  internal static ModifiedEntities Apply(ModifyArguments args,CadModifier.Resolved resolved,Transaction tr,WriteJob job,List<string>? warnings){var edit=(SetMLeaderInstance442)args.Operations.Single();var leader=(MLeader)tr.GetObject(resolved.Sources[edit.Handles.Single()],OpenMode.ForRead);var before=Prepare(leader,edit,tr,job.CheckCancellation);Need(leader.OwnerId==resolved.Model,"MLeader differs from requested active space.",OUT_OF_SCOPE);
    // Write access is taken only after every check has passed, so a refused request never opens
    // the callout for write.
    leader.UpgradeOpen();
    // The after capture includes metadata, so besides Verify the edit must leave handle, owner,
    // XData, reactors and extensions unchanged.
    SetProperties(leader,edit,leader.Database,tr,job.CheckCancellation);var after=Capture(leader,leader.Database,tr,job.CheckCancellation);Verify(before,after,edit,job.CheckCancellation);Need(Same(before.Metadata,after.Metadata),"Native instance edit changed root identity/owner or unrelated owned data.",MISMATCH);warnings?.Add(Warning);return Result(args,edit);}

  /// <summary>
  /// The style is looked up by name and must be an exact, local MLeaderStyle without Fields. Its
  /// Annotative value must not be AnnotativeStates.True.
  /// </summary>
  internal static ObjectId ResolveCreation(MLeaderBlockSpec442 spec,Database db,Transaction tr,Action cancel){var definition=Block(spec.BlockHandle,db,tr,cancel);var styles=(DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId,OpenMode.ForRead);Need(styles.Contains(spec.MLeaderStyle),"Explicit native MLeaderStyle does not exist.",STYLE);var id=styles.GetAt(spec.MLeaderStyle);Need(tr.GetObject(id,OpenMode.ForRead) is MLeaderStyle style&&style.GetType()==typeof(MLeaderStyle)&&style.OwnerId==db.MLeaderStyleDictionaryId&&!style.HasFields&&style.Annotative!=AnnotativeStates.True,"Use an ordinary local nonannotative MLeaderStyle.",STYLE);
    // Each requested attribute must name a variable definition of this block. Constant or unknown
    // handles are refused.
    foreach(var change in spec.Attributes){var attribute=definition.Attributes.SingleOrDefault(a=>Id(a.ObjectId)==change.AttributeDefinitionHandle);Need(attribute is not null&&!attribute.Constant,"Creation attributes must identify variable members of this block.",UNSUPPORTED);}
    // Font coverage is checked for every definition, constant ones included. Each uses its
    // requested value if one is given, otherwise its default text.
    foreach(var attribute in definition.Attributes){FontCoverage.Require(tr,attribute.TextStyleId,spec.Attributes.SingleOrDefault(a=>a.AttributeDefinitionHandle==Id(attribute.ObjectId))?.Value??attribute.TextString);}
    return id;}

  /// <summary>
  /// Validates again through ResolveCreation and then builds a new, non-resident MLeader. The
  /// leader is disposed if any step throws, so a failed build leaves no object behind.
  /// </summary>
  internal static MLeader Create(MLeaderBlockSpec442 spec,ObjectId style,Database db,Transaction tr,Action cancel){ResolveCreation(spec,db,tr,cancel);var definition=Block(spec.BlockHandle,db,tr,cancel);var leader=new MLeader();try{
    // Content is set to block mode before the block id, scale, rotation and position. The
    // connection name is parsed case-sensitively.
    leader.MLeaderStyle=style;leader.ContentType=ContentType.BlockContent;leader.BlockContentId=definition.Id;leader.BlockConnectionType=Enum.Parse<BlockConnectionType>(spec.BlockConnection);leader.BlockScale=new Scale3d(spec.BlockScale);leader.BlockRotation=spec.BlockRotation;leader.BlockPosition=P(spec.BlockPosition);
    // Adds one branch with one line, then grows its vertex count to the spec's length. Each
    // appended vertex is taken from the spec at the current count, clamped to the last one. A call
    // that does not add a vertex fails at once instead of looping.
    int branch=leader.AddLeaderLine(leader.AddLeader());int count=leader.VerticesCount(branch);while(count<spec.Vertices.Length){cancel();leader.AddLastVertex(branch,P(spec.Vertices[Math.Min(count,spec.Vertices.Length-1)]));int next=leader.VerticesCount(branch);Need(next>count,"Native block leader did not append a vertex.",UNSUPPORTED);count=next;}
    // If the native initializer created more vertices than requested, the trailing ones are
    // removed, with the same progress check.
    while(count>spec.Vertices.Length){cancel();leader.RemoveLastVertex(branch);int next=leader.VerticesCount(branch);Need(next<count,"Native block leader did not remove its initializer vertex.",UNSUPPORTED);count=next;}
    // Once the count matches, every vertex is set to its exact requested position.
    for(int i=0;i<spec.Vertices.Length;i++){cancel();leader.SetVertex(branch,i,P(spec.Vertices[i]));}
    // Every variable attribute gets an explicit override: the requested value, or the definition's
    // default text.
    foreach(var attribute in definition.Attributes.Where(a=>!a.Constant)){
      SetAttribute(leader,attribute,spec.Attributes.SingleOrDefault(v=>v.AttributeDefinitionHandle==Id(attribute.ObjectId))?.Value??attribute.TextString,cancel);}
    // The source block must serialize exactly as before creation.
    Need(Same(definition.State,Block(spec.BlockHandle,db,tr,cancel).State),"Creating a block balloon changed its source definition.",MISMATCH);
    VerifyCreated(leader,spec,db,tr,cancel);
    return leader;}catch{leader.Dispose();throw;}}

  internal static void VerifyCreated(MLeader result,MLeaderBlockSpec442 spec,Database db,Transaction tr,Action cancel){
    // Content type, block handle and block position (within 1e-7) must read back as requested.
    Need(result.ContentType==ContentType.BlockContent&&Id(result.BlockContentId)==spec.BlockHandle&&Near(result.BlockPosition,P(spec.BlockPosition)),"Created native block balloon does not retain requested source/content placement.",MISMATCH);
    // Each scale axis must be within 1e-7 of the uniform request. Rotation is compared modulo 2π
    // as in Verify, and the connection name must match exactly.
    Need(Math.Abs(result.BlockScale.X-spec.BlockScale)<=1e-7&&Math.Abs(result.BlockScale.Y-spec.BlockScale)<=1e-7&&Math.Abs(result.BlockScale.Z-spec.BlockScale)<=1e-7&&Math.Abs(Math.Sin(result.BlockRotation-spec.BlockRotation))<=1e-9&&Math.Cos(result.BlockRotation-spec.BlockRotation)>0&&result.BlockConnectionType.ToString()==spec.BlockConnection,"Created native block balloon scale/rotation/connection differs.",MISMATCH);
    // Exactly one leader line may exist across all branches, with the requested number of
    // vertices.
    var branches=result.GetLeaderIndexes().Cast<int>().SelectMany(b=>result.GetLeaderLineIndexes(b).Cast<int>()).ToArray();Need(branches.Length==1&&result.VerticesCount(branches[0])==spec.Vertices.Length,"Created block balloon topology differs.",MISMATCH);
    for(int i=0;i<spec.Vertices.Length;i++)Need(Near(result.GetVertex(branches[0],i),P(spec.Vertices[i])),"Created block balloon vertex differs.",MISMATCH);
    // Each variable attribute must read back as an override whose text equals the requested or
    // default value.
    foreach(var attribute in Block(spec.BlockHandle,db,tr,cancel).Attributes.Where(a=>!a.Constant)){using var value=Attribute(result,attribute.ObjectId);string expected=spec.Attributes.SingleOrDefault(v=>v.AttributeDefinitionHandle==Id(attribute.ObjectId))?.Value??attribute.TextString;Need(value is not null&&value.TextString==expected,"Created block balloon attribute did not read back.",MISMATCH);}}
}
