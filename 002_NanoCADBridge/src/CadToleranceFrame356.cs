/*
 * Reads, fingerprints and edits native feature control frames in a drawing database. Read builds a
 * JSON snapshot of a frame's geometry, its effective style settings, its metadata and its shared
 * dimension style, then hashes that snapshot into a token; frames outside the supported shape get
 * no token and a reason instead. Preview and Apply first require the caller's token to match the
 * current state. They run the edit on a detached clone and confirm the source and shared styles
 * stayed unchanged, and Apply then writes the same edit to the resident frame and compares the
 * outcome with the clone. CaptureCommitted and VerifyCommitted recheck styles and tokens after
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using CadColor = Teigha.Colors.Color;
using CadDb = Teigha.DatabaseServices.Database;
using CadDimStyle = Teigha.DatabaseServices.DimStyleTableRecord;
using CadFeatureControlFrame = Teigha.DatabaseServices.FeatureControlFrame;
using CadObjectId = Teigha.DatabaseServices.ObjectId;
using CadPoint3d = Teigha.Geometry.Point3d;
using CadTransaction = Teigha.DatabaseServices.Transaction;
using CadVector3d = Teigha.Geometry.Vector3d;
namespace NanoCADBridge;
internal static class CadToleranceFrame356
{
    /// <summary>
    /// Fixed notice about what this adapter does not check. It is not referenced by any method in
    /// this class.
    /// </summary>
    internal const string Warning="Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed.";
    /// <summary>
    /// Links the changes produced by Apply to the style states captured before commit, so
    /// VerifyCommitted can compare both against the database afterwards.
    /// </summary>
    internal sealed record CommitState(ToleranceFrameChange356[] Changes,JsonElement Styles);
    /// <summary>
    /// Single guard used for every precondition. A failed check throws a DomainException carrying
    /// the given code, which Read inspects to tell unsupported frames from real errors.
    /// </summary>
    static void Need(bool ok,string code,string message){if(!ok)throw new DomainException(code,message);}
    /// <summary>
    /// A null ObjectId maps to a null handle string. Otherwise the native handle text goes through
    /// the shared normalizer, so handles taken from different objects compare equal as strings.
    /// </summary>
    static string Id(CadObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Every number that enters a snapshot passes through here, so NaN or infinity aborts the
    /// capture with INVALID_GEOMETRY instead of reaching the hashed JSON.
    /// </summary>
    static double N(double n)=>!double.IsFinite(n)?throw new DomainException("INVALID_GEOMETRY","Nonfinite native tolerance-frame geometry."):n;
   static double[] P(CadPoint3d p)=>new[]{N(p.X),N(p.Y),N(p.Z)};
    static double[] V(CadVector3d v)=>new[]{N(v.X),N(v.Y),N(v.Z)};
    static bool Equal(JsonElement a,JsonElement b)=>ModelParameterSnapshot.Equivalent(a,b);
    /// <summary>
    /// Captures every colour field, not only the index or RGB, so a change in colour method, name
    /// or book also changes the snapshot and its token.
    /// </summary>
    static object Color(CadColor c)=>new{method=c.ColorMethod.ToString(),ColorIndex=c.ColorIndex,Red=c.Red,Green=c.Green,Blue=c.Blue,HasColorName=c.HasColorName,ColorName=c.ColorName,BookName=c.BookName};
    /// <summary>
    /// Reads the stored codes, placement and per-frame overrides. Both colour objects are disposed
    /// when the method leaves, after Color has copied their values into plain fields.
    /// </summary>
    static JsonElement Geometry(CadFeatureControlFrame f,Action cancel){cancel();
        using CadColor a=f.Dimclrd,b=f.Dimclrt;var result=Wire.Element(new{codes=f.Text,position=P(f.Location),normal=V(f.Normal),direction=V(f.Direction),
            dimension_style_handle=Id(f.DimensionStyle),text_style_handle=Id(f.TextStyleId),text_height=N(f.Dimtxt),dimension_scale=N(f.Dimscale),
            text_gap=N(f.Dimgap),border_color=Color(a),text_color=Color(b)});
        // The budget check runs after the element is built and throws if the capture is too large
        // or the operation has been cancelled.
        new ModelInventoryBudget(cancel).Add(result);return result; }
    static JsonElement Metadata(CadFeatureControlFrame f,CadTransaction tr,Action cancel){cancel();
        // XData and the reactor collection are disposable native wrappers, so they are released
        // when the method returns.
        using var data=f.XData;using var reactors=f.GetPersistentReactorIds();var budget=new ModelInventoryBudget(cancel);
        // Each reactor handle is added to the budget as it is read, so a frame with very many
        // reactors is rejected before the whole list is built.
        var ids=new List<string>();foreach(CadObjectId id in reactors){cancel();ids.Add(Id(id));budget.Add(ids[^1]);}
        // Reactor handles are sorted ordinally, so the token does not depend on the order the
        // native collection returns them in.
        var result=Wire.Element(new{common_handle=Id(f.ObjectId),owner_handle=Id(f.OwnerId),layer_handle=Id(f.LayerId),runtime_type=f.GetType().FullName,
            stored_properties=EntityAdapter.StoredProperties(f),has_fields=f.HasFields,annotative=f.Annotative.ToString(),
            extension_dictionary_handle=Id(f.ExtensionDictionary),raw_xdata=data is null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add,"buffer"),
            reactor_handles=ids.OrderBy(id=>id,StringComparer.Ordinal).ToArray(),nested=NativeOwnedMetadata.Capture(f,tr,cancel,false,null)});
        budget.Add(result);return result; }
    /// <summary>
    /// Opens a dimension style by id and rejects any id that is not a live, local style of this
    /// drawing. Every method that reads a style goes through this check.
    /// </summary>
    static CadDimStyle LocalStyle(CadObjectId id,CadDb db,CadTransaction tr,Action cancel){cancel();
        Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased,"DIMENSION_STYLE_UNAVAILABLE","Native tolerance dimension style is unavailable.");
        var obj=tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead);
        // The exact type is required, not a subclass, and both the owner and the database must be
        // this drawing's dimension style table. This excludes styles reached through another
        // database.
        Need(obj.GetType()==typeof(CadDimStyle) && obj.OwnerId==db.DimStyleTableId && obj.Database==db,"DIMENSION_STYLE_UNAVAILABLE","Use a resident local dimension style in this drawing.");
        // Dependent styles are rejected even when they are resident, because their definition
        // belongs to another document.
        var style=(CadDimStyle)obj;Need(!style.IsDependent,"DIMENSION_STYLE_UNAVAILABLE","Dependent dimension styles need their owning document.");return style; }
    /// <summary>
    /// Captures the full set of dimension variables plus the scale, text height, arrow size, block
    /// and linetype handles, colours and lineweights of a style record. It works for resident and
    /// detached records alike.
    /// </summary>
    static JsonElement NativeStyle(CadDimStyle data,Action cancel){
        // Checks for cancellation before and after each native property read, so a long capture
        // stops between reads rather than only at the end.
        T Get<T>(Func<T> native){cancel();var value=native();cancel();return value;}
        // Each colour is disposed as soon as Color has copied its fields into an anonymous object.
        object OwnedColor(Func<CadColor> acquire){cancel();using var c=acquire();cancel();return Color(c);}
        var vars=new NanoCAD.Contracts.DimensionVariables{
        dimadec=Get(()=>data.Dimadec),dimalt=Get(()=>data.Dimalt),dimaltd=Get(()=>data.Dimaltd),dimaltf=Get(()=>data.Dimaltf),
        dimaltrnd=Get(()=>data.Dimaltrnd),dimalttd=Get(()=>data.Dimalttd),dimalttz=Get(()=>data.Dimalttz),dimaltu=Get(()=>data.Dimaltu),
        dimaltz=Get(()=>data.Dimaltz),dimapost=Get(()=>data.Dimapost),dimarcsym=Get(()=>data.Dimarcsym),dimatfit=Get(()=>data.Dimatfit),
        dimaunit=Get(()=>data.Dimaunit),dimazin=Get(()=>data.Dimazin),dimcen=Get(()=>data.Dimcen),dimdec=Get(()=>data.Dimdec),
        dimdle=Get(()=>data.Dimdle),dimdli=Get(()=>data.Dimdli),dimdsep=Get(()=>data.Dimdsep),dimexe=Get(()=>data.Dimexe),
        dimexo=Get(()=>data.Dimexo),dimfrac=Get(()=>data.Dimfrac),dimfxlen=Get(()=>data.Dimfxlen),dimfxlenon=Get(()=>data.DimfxlenOn),
        dimgap=Get(()=>data.Dimgap),dimjogang=Get(()=>data.Dimjogang),dimjust=Get(()=>data.Dimjust),dimlfac=Get(()=>data.Dimlfac),dimlim=Get(()=>data.Dimlim),
        dimlunit=Get(()=>data.Dimlunit),dimpost=Get(()=>data.Dimpost),
        dimrnd=Get(()=>data.Dimrnd),dimsah=Get(()=>data.Dimsah),dimsd1=Get(()=>data.Dimsd1),dimsd2=Get(()=>data.Dimsd2),
        dimse1=Get(()=>data.Dimse1),dimse2=Get(()=>data.Dimse2),dimsoxd=Get(()=>data.Dimsoxd),dimtad=Get(()=>data.Dimtad),
        dimtdec=Get(()=>data.Dimtdec),dimtfac=Get(()=>data.Dimtfac),dimtfill=Get(()=>data.Dimtfill),dimtih=Get(()=>data.Dimtih),
        dimtix=Get(()=>data.Dimtix),dimtm=Get(()=>data.Dimtm),dimtmove=Get(()=>data.Dimtmove),dimtofl=Get(()=>data.Dimtofl),
        dimtoh=Get(()=>data.Dimtoh),dimtol=Get(()=>data.Dimtol),dimtolj=Get(()=>data.Dimtolj),dimtp=Get(()=>data.Dimtp),
        dimtsz=Get(()=>data.Dimtsz),dimtvp=Get(()=>data.Dimtvp),dimtzin=Get(()=>data.Dimtzin),dimupt=Get(()=>data.Dimupt),dimzin=Get(()=>data.Dimzin)};
    // Lineweights are cast to int, so the JSON holds the enum's numeric value rather than its
    // name.
    var result=Wire.Element(new{dimension_scale=Get(()=>data.Dimscale),text_height=Get(()=>data.Dimtxt),arrow_size=Get(()=>data.Dimasz),variables=vars,handles=new{
        dimblk=Id(Get(()=>data.Dimblk)),dimblk1=Id(Get(()=>data.Dimblk1)),dimblk2=Id(Get(()=>data.Dimblk2)),dimldrblk=Id(Get(()=>data.Dimldrblk)),
        dimltex1=Id(Get(()=>data.Dimltex1)),dimltex2=Id(Get(()=>data.Dimltex2)),dimltype=Id(Get(()=>data.Dimltype)),dimtxsty=Id(Get(()=>data.Dimtxsty))},
        color_override_flags=new{dimclrd=OwnedColor(()=>data.Dimclrd),dimclre=OwnedColor(()=>data.Dimclre),dimclrt=OwnedColor(()=>data.Dimclrt),dimtfillclr=OwnedColor(()=>data.Dimtfillclr)},
        lineweight_override_flags=new{dimlwd=(int)Get(()=>data.Dimlwd),dimlwe=(int)Get(()=>data.Dimlwe)}});
    new ModelInventoryBudget(cancel).Add(result);return result; }
    /// <summary>
    /// Snapshot of a resident shared style: its native settings plus its name, owner, dependency
    /// flag, xdata, sorted reactor handles and owned nested metadata. Styles and StylesPreserved
    /// compare these snapshots to spot side effects of an edit.
    /// </summary>
    static JsonElement StyleData(CadDimStyle style,CadDb db,CadTransaction tr,Action cancel,bool detached){
        using var data=style.XData;using var reactors=style.GetPersistentReactorIds();var budget=new ModelInventoryBudget(cancel);
        // Reactor handles are sorted before serialization, so their native order does not affect
        // equality checks.
        var ids=new List<string>();foreach(CadObjectId id in reactors){cancel();ids.Add(Id(id));}
        var result=Wire.Element(new{native=NativeStyle(style,cancel),runtime_type=style.GetType().FullName,name=style.Name,owner_handle=Id(style.OwnerId),
            dependent_owner=style.IsDependent,has_fields=style.HasFields,annotative=style.Annotative.ToString(),extension_dictionary_handle=Id(style.ExtensionDictionary),
            raw_xdata=data is null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add,"buffer"),
            reactor_handles=ids.OrderBy(id=>id,StringComparer.Ordinal).ToArray(),
            nested=NativeOwnedMetadata.Capture(style,tr,cancel,false,null)});
        budget.Add(result);return result; }
    /// <summary>
    /// The frame's effective settings come from a detached style copy returned by the native call.
    /// That copy is not the shared table record, so per-frame overrides are reflected.
    /// </summary>
    static JsonElement Effective(CadFeatureControlFrame f,CadDb db,CadTransaction tr,Action cancel){cancel();
        var detachedStyle=f.GetDimstyleData();
        // The returned record must be exactly a dimension style with a null ObjectId. A
        // database-resident record here would be the shared style, and disposing it below would
        // not be acceptable.
        Need(detachedStyle is not null && detachedStyle.GetType()==typeof(CadDimStyle) && detachedStyle.ObjectId.IsNull,"UNSAFE_NATIVE_CLONE","FCF.GetDimstyleData must return a detached record.");
        // The detached copy is owned by this method and disposed after NativeStyle has read it.
        using var disposable=detachedStyle;return NativeStyle(detachedStyle,cancel); }
    /// <summary>
    /// Combines four parts into one element: geometry, effective settings, root metadata and the
    /// shared style. Any change in any part changes the token computed from it.
    /// </summary>
    static JsonElement Snapshot(CadFeatureControlFrame f,CadDb db,CadTransaction tr,Action cancel){
        var result=Wire.Element(new{geometry=Geometry(f,cancel),effective=Effective(f,db,tr,cancel),metadata=Metadata(f,tr,cancel),
            shared_style=StyleData(LocalStyle(f.DimensionStyle,db,tr,cancel),db,tr,cancel,false)});
        new ModelInventoryBudget(cancel).Add(result);return result; }
    /// <summary>
    /// Throws unless the frame has the one supported shape. Read turns these failures into an
    /// unsupported reason, while Resolve lets them abort the edit.
    /// </summary>
    private static void Source(CadFeatureControlFrame f,CadDb db,CadTransaction tr,Action cancel){cancel();
        Need(f.GetType()==typeof(CadFeatureControlFrame),"UNSUPPORTED_TOLERANCE_CONTENT","Use the exact native FeatureControlFrame.");
        using var reactors=f.GetPersistentReactorIds();
        // Rejects frames that have fields, persistent reactors or an annotative state of True.
        // Edits to such frames would also affect objects this class does not snapshot.
        Need(!f.HasFields && reactors.Count==0 && f.Annotative!=Teigha.DatabaseServices.AnnotativeStates.True,"UNSUPPORTED_TOLERANCE_CONTENT","Associated, field-bearing or annotative frames need their owning adapter.");
        // The normal must equal the Z axis exactly. Location Z and direction Z must be within 1e-8
        // of zero, and the direction must be a unit vector within 1e-8. This matches how Create
        // and Set build frames from X, Y and a rotation.
        Need(f.Normal==CadVector3d.ZAxis && Math.Abs(f.Location.Z)<=1e-8 && Math.Abs(f.Direction.Z)<=1e-8 && Math.Abs(f.Direction.Length-1)<=1e-8,"UNSUPPORTED_TOLERANCE_CONTENT","This edit retains the ordinary WCS/sheet XY oriented frame.");
        // The style is validated only for its exceptions. The owned metadata tree is then walked,
        // and any nested entry with reactors is rejected.
        LocalStyle(f.DimensionStyle,db,tr,cancel);var root=NativeOwnedMetadata.Capture(f,tr,cancel,false,null);foreach(var i in root.EnumerateArray()){cancel();var state=i.GetProperty("common");
            Need(state.GetProperty("reactors").GetArrayLength()==0,"UNSUPPORTED_TOLERANCE_CONTENT","Owned dependency data needs its owning adapter.");}}
    /// <summary>
    /// The token is the uppercase hex SHA-256 of the snapshot serialized with the shared options:
    /// 64 characters. Equal tokens mean byte-identical serialized snapshots.
    /// </summary>
    static string Token(JsonElement snapshot)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot,Wire.Json)));
    /// <summary>
    /// Geometry is always returned, even for unsupported frames. Only the token and the editable
    /// flag depend on Source and Snapshot succeeding.
    /// </summary>
    internal static ToleranceFrameRead356 Read(CadFeatureControlFrame f,EntityRef reference,CadTransaction tr,Action cancel){
        var geom=Geometry(f,cancel);string token=null;string unsupported=null;
        // Only the three listed error codes mark a frame as unsupported. Any other failure, such
        // as nonfinite geometry or cancellation, propagates out of Read.
        try{Source(f,f.Database,tr,cancel);token=Token(Snapshot(f,f.Database,tr,cancel));}
        catch(DomainException e) when(e.Error.code is "UNSUPPORTED_TOLERANCE_CONTENT" or "UNSUPPORTED_OWNED_METADATA" or "DIMENSION_STYLE_UNAVAILABLE"){unsupported=e.Error.message;}
        var read=new ToleranceFrameRead356("FeatureControlFrame",geom,token is not null,token,unsupported,
            "stored_native_codes_oriented_frame_and_effective_settings; no_standard_interpretation_or_association");
        new ModelInventoryBudget(cancel).Add(read);return read; }
    /// <summary>
    /// Builds a detached frame in the XY plane with a Z normal and a direction of (cos r, sin r,
    /// 0). For example, a rotation of π/2 gives direction (0,1,0). On success the caller owns the
    /// returned frame.
    /// </summary>
    internal static CadFeatureControlFrame Create(ToleranceSpec356 spec,CadObjectId style){
        var f=new CadFeatureControlFrame(spec.Codes,new CadPoint3d(spec.Position.X,spec.Position.Y,0),CadVector3d.ZAxis,new CadVector3d(Math.Cos(spec.Rotation),Math.Sin(spec.Rotation),0));
        // If the detached check or the style assignment throws, the new native object is disposed
        // before rethrowing, so it does not leak.
        try{Need(f.ObjectId.IsNull,"UNSAFE_NATIVE_CLONE","New FCF must be detached.");f.DimensionStyle=style;return f;}catch{f.Dispose();throw;} }
    internal static void VerifyCreated(CadFeatureControlFrame f,ToleranceSpec356 spec,CadObjectId style,Action cancel){
        // Confirms the native constructor kept the exact codes and style, the Z normal, and the
        // position and direction within 1e-8 of the requested values.
        cancel();Need(f.GetType()==typeof(CadFeatureControlFrame) && f.Text==spec.Codes && f.DimensionStyle==style && f.Normal==CadVector3d.ZAxis && f.Location.DistanceTo(new CadPoint3d(spec.Position.X,spec.Position.Y,0))<=1e-8 && (f.Direction-new CadVector3d(Math.Cos(spec.Rotation),Math.Sin(spec.Rotation),0)).Length<=1e-8,"NATIVE_TOLERANCE_MISMATCH","Native tolerance frame did not retain supplied codes/style/oriented placement."); }
    /// <summary>
    /// Validates the frame, then requires the edit's token to match a fresh snapshot, so edits
    /// based on an outdated read are refused. A requested style handle must also resolve to a
    /// usable local style.
    /// </summary>
    internal static void Resolve(CadFeatureControlFrame f,ToleranceEdit356 edit,CadDb db,CadTransaction tr,Action cancel){Source(f,db,tr,cancel);
        Need(Token(Snapshot(f,db,tr,cancel))==edit.Token,"TOLERANCE_STATE_CHANGED","Read the complete current tolerance_token before editing.");
        if(edit.Properties.TryGetProperty("dimension_style_handle",out var st))LocalStyle(CadStructureWriter.Find(db,st.GetString()),db,tr,cancel);}
    static void Set(CadFeatureControlFrame f,ToleranceEdit356 edit,CadDb db,CadTransaction tr,Action cancel){
        // The style is applied before the other settings. The loop below skips its key, so it is
        // not applied twice.
        if(edit.Properties.TryGetProperty("dimension_style_handle",out var st))f.DimensionStyle=LocalStyle(CadStructureWriter.Find(db,st.GetString()),db,tr,cancel).ObjectId;
        // Unknown keys throw after earlier keys may already have been written. Preview and Apply
        // run this on a clone first, so an unknown key fails before the source is touched.
        foreach(var p in edit.Properties.EnumerateObject()){cancel();var v=p.Value;switch(p.Name){
            // Position takes only X and Y and forces Z to 0, keeping the frame inside what Source
            // accepts.
            case "codes":f.Text=v.GetString();break;case "position":f.Location=new CadPoint3d(v[0].GetDouble(),v[1].GetDouble(),0);break;
            // Normal and direction are set together through SetOrientation, using the same cosine
            // and sine form as Create.
            case "rotation":var rotation=v.GetDouble();f.SetOrientation(CadVector3d.ZAxis,new CadVector3d(Math.Cos(rotation),Math.Sin(rotation),0));break;
            case "text_height":f.Dimtxt=v.GetDouble();break;case "dimension_scale":f.Dimscale=v.GetDouble();break;
            case "text_gap":f.Dimgap=v.GetDouble();break;case "dimension_style_handle":break;default:throw new DomainException("INVALID_ARGUMENT","Unknown native tolerance-frame setting.");
        }}}
    /// <summary>
    /// Captures the current style and any requested style. The HashSet collapses them into one
    /// entry when they are the same, and entries are ordered by handle.
    /// </summary>
    static JsonElement Styles(CadFeatureControlFrame f,ToleranceEdit356 edit,CadDb db,CadTransaction tr,Action cancel){
        var ids=new HashSet<CadObjectId>{f.DimensionStyle};if(edit.Properties.TryGetProperty("dimension_style_handle",out var st))ids.Add(CadStructureWriter.Find(db,st.GetString()));
        return Wire.Element(ids.OrderBy(id=>Id(id),StringComparer.Ordinal).Select(id=>new{handle=Id(id),state=StyleData(LocalStyle(id,db,tr,cancel),db,tr,cancel,false)}).ToArray());}
    /// <summary>
    /// Re-reads each recorded style and returns false at the first one whose snapshot differs.
    /// </summary>
    static bool StylesPreserved(JsonElement styles,CadDb db,CadTransaction tr,Action cancel){foreach(var r in styles.EnumerateArray()){cancel();
        if(!Equal(r.GetProperty("state"),StyleData(LocalStyle(CadStructureWriter.Find(db,r.GetProperty("handle").GetString()),db,tr,cancel),db,tr,cancel,false)))return false;}return true;}
    /// <summary>
    /// Checks that each requested value reads back from the frame. Doubles must be finite and
    /// within 1e-8. Unknown keys evaluate to false, so they raise a mismatch.
    /// </summary>
    static void Requested(CadFeatureControlFrame f,ToleranceEdit356 edit,CadDb db,Action cancel){static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-8;foreach(var p in edit.Properties.EnumerateObject()){cancel();var v=p.Value;bool ok=p.Name switch
    {"codes"=>f.Text==v.GetString(),
    "position"=>f.Location.DistanceTo(new CadPoint3d(v[0].GetDouble(),v[1].GetDouble(),0))<=1e-8,
    "rotation"=>(f.Direction-new CadVector3d(Math.Cos(v.GetDouble()),Math.Sin(v.GetDouble()),0)).Length<=1e-8,
    "dimension_style_handle"=>f.DimensionStyle==CadStructureWriter.Find(db,v.GetString()),
    "text_height"=>Near(f.Dimtxt,v.GetDouble()),"dimension_scale"=>Near(f.Dimscale,v.GetDouble()),"text_gap"=>Near(f.Dimgap,v.GetDouble()),_=>false};
    Need(ok,"NATIVE_TOLERANCE_MISMATCH","Native frame did not retain the requested "+p.Name+".");}}
    internal static ToleranceFrameChange356 Preview(CadFeatureControlFrame source,ToleranceEdit356 edit,CadDb db,CadTransaction tr,Action cancel){
        // The before-snapshot and style states are captured after the token check and before any
        // clone exists, so later comparisons measure only the clone's side effects.
        Resolve(source,edit,db,tr,cancel);var before=Snapshot(source,db,tr,cancel);var shared=Styles(source,edit,db,tr,cancel);
        // The edit is applied only to a detached copy. Capturing the clone's geometry and
        // effective settings runs the finiteness and detached-record checks on the edited state.
        using var clone=CadAnnotationMirrorEditor340.Detached(source);Set((CadFeatureControlFrame)clone,edit,db,tr,cancel);Requested((CadFeatureControlFrame)clone,edit,db,cancel);Geometry((CadFeatureControlFrame)clone,cancel);Effective((CadFeatureControlFrame)clone,db,tr,cancel);
        // Fails if editing the clone altered the resident frame or any shared style.
        Need(Equal(before,Snapshot(source,db,tr,cancel))&&StylesPreserved(shared,db,tr,cancel),"NATIVE_TOLERANCE_MISMATCH","Detached preview changed its resident source or shared style.");
        var reference=new EntityRef("00000000-0000-0000-0000-000000000001","00000000-0000-0000-0000-000000000001",Id(source.ObjectId));
        // The after read is built from the clone's geometry with fixed values instead of calling
        // Read on the clone.
        return new ToleranceFrameChange356(0,reference,Read(source,reference,tr,cancel),new ToleranceFrameRead356("FeatureControlFrame",Geometry((CadFeatureControlFrame)clone,cancel),true,new string('0',64),null,
            "stored_native_codes_oriented_frame_and_effective_settings; no_standard_interpretation_or_association"));}
    internal static ToleranceFrameChange356 Apply(int index,CadFeatureControlFrame f,ToleranceEdit356 edit,CadDb db,CadTransaction tr,EntityRef reference,Action cancel){
        // readBefore is taken while the frame is still unchanged, so the returned change reports
        // the true prior state.
        Resolve(f,edit,db,tr,cancel);var before=Snapshot(f,db,tr,cancel);var readBefore=Read(f,reference,tr,cancel);var shared=Styles(f,edit,db,tr,cancel);
        // The clone's geometry and effective settings become the expected outcome for the real
        // edit below.
        using var clone=CadAnnotationMirrorEditor340.Detached(f);Set((CadFeatureControlFrame)clone,edit,db,tr,cancel);Requested((CadFeatureControlFrame)clone,edit,db,cancel);var geometry=Geometry((CadFeatureControlFrame)clone,cancel);var effective=Effective((CadFeatureControlFrame)clone,db,tr,cancel);
        Need(Equal(before,Snapshot(f,db,tr,cancel))&&StylesPreserved(shared,db,tr,cancel),"NATIVE_TOLERANCE_MISMATCH","Native preview changed its source.");
        // The same edit is then written to the resident frame and marked as graphics-modified.
        // Requested confirms every requested value was kept.
        Set(f,edit,db,tr,cancel);f.RecordGraphicsModified(true);Requested(f,edit,db,cancel);var after=Snapshot(f,db,tr,cancel);
        // The resident result must match the clone's geometry and effective settings exactly, and
        // its root metadata must match the before-snapshot. This catches native side effects that
        // the clone did not show.
        Need(Equal(geometry,after.GetProperty("geometry"))&&Equal(effective,after.GetProperty("effective"))&&Equal(before.GetProperty("metadata"),after.GetProperty("metadata"))&&
            StylesPreserved(shared,db,tr,cancel),"NATIVE_TOLERANCE_MISMATCH","Native frame editing changed unrequested geometry/effective settings/root/owned metadata.");
        // The style the frame used before the edit is re-read through its old handle and compared
        // with the before-snapshot. This holds even when the edit moved the frame to another
        // style.
        Need(Equal(before.GetProperty("shared_style"),StyleData(LocalStyle(CadStructureWriter.Find(db,before.GetProperty("geometry").GetProperty("dimension_style_handle").GetString()),db,tr,cancel),db,tr,cancel,false)),"NATIVE_TOLERANCE_MISMATCH","Frame editing changed its shared source style.");
        return new ToleranceFrameChange356(index,reference,readBefore,Read(f,reference,tr,cancel));}
    internal static CommitState CaptureCommitted(ToleranceFrameChange356[] changes,CadDb db,CadTransaction tr,Action cancel){
        // Gathers the style handles used before and after each change and removes case-insensitive
        // duplicates. It orders them ordinally and captures each style's state for checking after
        // commit.
        var result=Wire.Element(changes.SelectMany(c=>new[]{c.before.geometry.GetProperty("dimension_style_handle").GetString(),c.after.geometry.GetProperty("dimension_style_handle").GetString()}).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h=>h,StringComparer.Ordinal)
            .Select(h=>new{handle=h,state=StyleData(LocalStyle(CadStructureWriter.Find(db,h),db,tr,cancel),db,tr,cancel,false)}).ToArray());
        new ModelInventoryBudget(cancel).Add(result);return new CommitState(changes,result);}
    /// <summary>
    /// Opens its own transaction, so it checks committed database state rather than objects held by
    /// the editing transaction.
    /// </summary>
    internal static void VerifyCommitted(CommitState expected,CadDb db,Action cancel){using var tr=db.TransactionManager.StartTransaction();
        Need(StylesPreserved(expected.Styles,db,tr,cancel),"NATIVE_TOLERANCE_MISMATCH","Committed frame editing changed an observed shared style.");
        // Each frame is reopened by its stored handle. If that handle now names something other
        // than a feature control frame, the cast yields null and the check fails.
        foreach(var c in expected.Changes){cancel();var f=tr.GetObject(CadStructureWriter.Find(db,c.source_ref.handle),Teigha.DatabaseServices.OpenMode.ForRead) as CadFeatureControlFrame;
            Need(f is not null,"NATIVE_TOLERANCE_MISMATCH","Committed native frame is unavailable.");var read=Read(f,c.source_ref,tr,cancel);
            // A null token fails the check too, so a frame that became unsupported after commit is
            // reported rather than passed.
            Need(read.tolerance_token is not null&&read.tolerance_token==c.after.tolerance_token,"NATIVE_TOLERANCE_MISMATCH","Committed native frame differs from its checked exact state.");}}
    /// <summary>
    /// Same test as the local helper in Requested: both values finite and within 1e-8 of each
    /// other.
    /// </summary>
    internal static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-8;}
