/*
 * Reads a native Wipeout's clip boundary as world points and checks it: finite coordinates, a
 * simple polygon and a plane frame built from its first edge. Together with the mask's handles,
 * xdata, reactors and layer properties, this forms a state that is hashed into a SHA-256 geometry
 * token. Callers read the token first and hand it back with a boundary edit. CheckSource and
 * SetBoundary recompute the token and reject the edit when it differs. Each mutation captures
 * state before and after and throws unless only the requested geometry changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.Geometry;
using Teigha.DatabaseServices;

namespace NanoCADBridge;
/// <summary>Native RasterImage wipeout that records and deterministically restores its clip polygon.</summary>
internal static class CadWipeout431 {
    /// <summary>
    /// Throws a DomainException with the given code when the condition is false; the default code
    /// marks a native result that disagrees with the request.
    /// </summary>
    static void Need(bool yes, string message, string code="NATIVE_WIPEOUT_MISMATCH") { if(!yes) throw new DomainException(code,message); }
    /// <summary>
    /// A null id maps to null rather than a handle, so absent owners, dictionaries or definitions
    /// serialize as JSON null.
    /// </summary>
    static string Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares raw JSON text, so two elements match only when property order and number formatting
    /// are identical.
    /// </summary>
    static bool Same(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
    static double[] P(Point3d p)=>new[]{p.X,p.Y,p.Z}; static bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=Tolerance.Global.EqualPoint;
    internal static bool Ordinary(EditSpec operation)=>operation is MoveSpec or RotateSpec or ScaleSpec or CopySpec or EraseSpec or PropertiesSpec or WipeoutBoundaryEdit431;
    /// <summary>
    /// Boundary holds world points with the closing duplicate removed; Normal is unit length; Frame
    /// places the boundary in local 2D coordinates.
    /// </summary>
    internal sealed record Shape(Point3d[] Boundary,Vector3d Normal,SketchPlaneSpec Frame);
    /// <summary>
    /// The exact-type check rejects Wipeout subclasses. Clip points are pixel coordinates mapped to
    /// world coordinates, and a last point that repeats the first is dropped. Example:
    /// (0,0),(4,0),(4,3),(0,3),(0,0) keeps 4 points; the first edge normalizes to (1,0,0), and with
    /// normal (0,0,1) the frame's second axis is (0,0,1)×(1,0,0)=(0,1,0).
    /// </summary>
    internal static Shape Geometry(Wipeout mask,Action cancel){ cancel(); Need(mask.GetType()==typeof(Wipeout),"Select an exact native Wipeout.","UNSUPPORTED_ENTITY_TYPE"); using var b=mask.GetClipBoundary(); var m=mask.PixelToModelTransform;
        var pts=b.Cast<Point2d>().Select(p=>new Point3d(p.X,p.Y,0).TransformBy(m)).ToArray(); if(pts.Length>1&&Near(pts[0],pts[^1])) pts=pts[..^1];
        Need(pts.Length>=3&&pts.All(p=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z)),"Native mask boundary is unavailable or nonfinite.","INVALID_GEOMETRY");
        var cs=mask.Orientation; var n=cs.Xaxis.CrossProduct(cs.Yaxis); Need(n.Length>0&&double.IsFinite(n.Length),"Native mask plane is degenerate.","INVALID_GEOMETRY"); n=n.GetNormal(); var first=pts[1]-pts[0]; Need(first.Length>0,"Native mask has a collapsed boundary edge.","INVALID_GEOMETRY"); first=first.GetNormal(); var bn=n.CrossProduct(first).GetNormal();
        var frame=new SketchPlaneSpec(new Point3(pts[0].X,pts[0].Y,pts[0].Z),new Point3(first.X,first.Y,first.Z),new Point3(bn.X,bn.Y,bn.Z)); SimplePolygonValidation.Validate(pts.Select(p=>DrawingWorkplane.Local(frame,new Point3(p.X,p.Y,p.Z))).ToArray(),"boundary",cancel); SerializedCapacity357.Check(pts.Select(P).ToArray(),8388608L,cancel); return new(pts,n,frame); }
    /// <summary>
    /// A detached mask keeps every reactor handle; a resident one drops reactors that
    /// CadDrawingGroups431 reports as organizational. Handles are sorted ordinally so the token
    /// does not depend on enumeration order. Owned metadata is captured only for masks with an
    /// ObjectId.
    /// </summary>
    static State Capture(Wipeout mask,Transaction tr,Action cancel){ var shape=Geometry(mask,cancel); using(var data=mask.XData)using(var reactors=mask.GetPersistentReactorIds()){ var org=new List<string>(); foreach(ObjectId id in reactors){cancel(); if(mask.ObjectId.IsNull || !CadDrawingGroups431.OrganizationalReactor(mask,id,tr,cancel))org.Add(Id(id));} var budget=new ModelInventoryBudget(cancel); var display=Wire.Element(new{handle=Id(mask.ObjectId),owner_handle=Id(mask.OwnerId),definition_handle=Id(mask.ImageDefId),has_field=mask.HasFields,extension_dictionary_handle=Id(mask.ExtensionDictionary),xdata=data==null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add,"buffer"),persistent_reactor_handles=org.OrderBy(v=>v,StringComparer.Ordinal).ToArray()}); var meta=mask.ObjectId.IsNull?null:(JsonElement?)NativeOwnedMetadata.Capture(mask,tr,cancel); var s=new State(shape,Wire.Element(new{layer_handle=Id(mask.LayerId),entity_boundary_properties=EntityAdapter.StoredProperties(mask)}),display,meta); SerializedCapacity357.Check(new{geometry=GeometryValue(shape),display=s.Display,metadata=s.Metadata,owned=s.Owned},8388608L,cancel); return s; } }
    static object GeometryValue(Shape shape)=>new{boundary=shape.Boundary.Select(P).ToArray(),normal=new[]{shape.Normal.X,shape.Normal.Y,shape.Normal.Z}};
    /// <summary>
    /// Identical states give identical uppercase hex tokens; changing any boundary coordinate,
    /// handle, xdata value or stored property changes it.
    /// </summary>
    static string Token(State state,Action cancel){ var value=new{geometry=GeometryValue(state.Shape),display=state.Display,metadata=state.Metadata,owned=state.Owned}; SerializedCapacity357.Check(value,8388608L,cancel); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json))); }
    /// <summary>
    /// Failures other than cancellation become a result with null geometry and a reason truncated
    /// to 1024 characters, so reading never throws on a bad mask; cancellation is rethrown
    /// unchanged.
    /// </summary>
    internal static object Read(Wipeout mask,Action cancel){ try{var tr=mask.Database.TransactionManager.TopTransaction ?? throw new DomainException("OBJECT_READ_FAILED","Mask token needs its current read transaction."); var state=Capture(mask,tr,cancel); return new{geometry_token=Token(state,cancel),boundary_world=state.Shape.Boundary.Select(P).ToArray(),normal=new[]{state.Shape.Normal.X,state.Shape.Normal.Y,state.Shape.Normal.Z},native_mask=true,frame_display_scope="controlled_by_nanoCAD_global_settings_unchanged",editing_unavailable_reason=(string)null}; }catch(OperationCanceledException){throw;}catch(Exception e){var message=e is DomainException d?d.Error.code+": "+d.Message:e.GetType().Name+": "+e.Message; if(message.Length>1024)message=message[..1024]; return new{geometry_token=(string)null,boundary_world=(double[][])null,normal=(double[])null,native_mask=true,frame_display_scope="controlled_by_nanoCAD_global_settings_unchanged",editing_unavailable_reason=message};} }
    /// <summary>
    /// Each boundary drops its closing duplicate and then, while more than 3 points remain, any
    /// vertex lying within tolerance on the segment between its neighbours. Example: (2,0) between
    /// (0,0) and (4,0) gives t=8, denom=16 and projects onto itself, so it is removed. The results
    /// match if one equals the other from some start index, traversed forwards or backwards.
    /// </summary>
    static bool SameBoundary(Point3d[] expected,Point3d[] actual){ static Point3d[] Normalize(Point3d[] input){ List<Point3d> points=input.ToList(); if(points.Count>1&&Near(points[0],points[^1]))points.RemoveAt(points.Count-1); bool changed=true; while(changed&&points.Count>3){changed=false;for(int i=0;i<points.Count;i++){Point3d a=points[(i+points.Count-1)%points.Count],b=points[i],c=points[(i+1)%points.Count];Vector3d v=c-a;double denom=v.DotProduct(v),t=(b-a).DotProduct(v);if(denom>0&&t>=0&&t<=denom&&Near(b,a+v*(t/denom))){points.RemoveAt(i);changed=true;break;}}} return points.ToArray(); } expected=Normalize(expected);actual=Normalize(actual); if(expected.Length!=actual.Length)return false; for(int o=0;o<actual.Length;o++)foreach(int d in new[]{1,-1}){bool ok=true;for(int i=0;i<expected.Length;i++)if(!Near(expected[i],actual[(o+d*i+actual.Length)%actual.Length])){ok=false;break;}if(ok)return true;}return false; }
    /// <summary>
    /// The first point is appended to close the ring, and the ring is set with the Z axis as
    /// normal, so the mask lies in the local XY plane until a caller transforms it.
    /// </summary>
    static void SetLocal(Wipeout mask,Point2[] polygon,Action cancel){SimplePolygonValidation.Validate(polygon,"boundary",cancel);using Point2dCollection p=new(polygon.Select(p=>new Point2d(p.X,p.Y)).Append(new Point2d(polygon[0].X,polygon[0].Y)).ToArray());cancel();mask.SetFrom(p,Vector3d.ZAxis);cancel();}
    /// <summary>
    /// The mask is disposed on any failure, including a boundary mismatch, so the caller receives
    /// either a verified mask or an exception. The comparison uses z=0 because SetLocal applies no
    /// transform.
    /// </summary>
    internal static Wipeout CreateLocal(WipeoutSpec431 spec,Action cancellation=null){ var cancel=cancellation??(() => {}); var mask=new Wipeout(); try{SetLocal(mask,spec.Boundary,cancel);var geom=Geometry(mask,cancel);Need(SameBoundary(spec.Boundary.Select(p=>new Point3d(p.X,p.Y,0)).ToArray(),geom.Boundary),"Created native mask does not match the requested boundary.","NATIVE_WIPEOUT_MISMATCH");return mask;}catch{mask.Dispose();throw;} }
    /// <summary>
    /// Only top-level masks in a layout, in the given drawing, non-annotative and passing
    /// CadIndependentCurve pass. Each boundary edit is checked against the token and resolved
    /// without mutating the mask.
    /// </summary>
    internal static void CheckSource(Entity source,IReadOnlyCollection<EditSpec> edits,Database db,Transaction tr,Action cancel){ Need(source.GetType()==typeof(Wipeout)&&edits.Count>0&&edits.All(Ordinary),"Native Wipeout supports boundary, placement, copy, properties and erase through its owning route.","UNSUPPORTED_ENTITY_TYPE"); Need(source.Database is not null&&source.Database.UnmanagedObject==db.UnmanagedObject&&!source.ObjectId.IsNull&&!source.ObjectId.IsErased&&!source.ObjectId.IsEffectivelyErased,"Mask source is not live in the requested drawing.","OBJECT_NOT_FOUND"); var owner=tr.GetObject(source.OwnerId,OpenMode.ForRead) as BlockTableRecord; Need(owner!=null&&owner.IsLayout,"Nested masks require their owning definition route.","OUT_OF_SCOPE"); CadIndependentCurve.Require(source,db,tr,cancel); Need(source.Annotative!=AnnotativeStates.True,"Mask annotation contexts require their owning adapter.","UNSUPPORTED_WIPEOUT_DEPENDENCIES"); var state=Capture((Wipeout)source,tr,cancel); foreach(var wipeout in edits.OfType<WipeoutBoundaryEdit431>()){Need(Token(state,cancel)==wipeout.ExpectedGeometryToken,"Mask geometry/owner/display changed; refresh its current token.","GEOMETRY_CHANGED");Resolve(state.Shape,wipeout,cancel);} }
    /// <summary>
    /// World points are mapped into the source frame, so the new boundary is validated in the same
    /// plane as the existing mask.
    /// </summary>
    static Point2[] Resolve(Shape source,WipeoutBoundaryEdit431 edit,Action cancel){ var boundary=edit.BoundaryWorld.Select(p=>{cancel();return DrawingWorkplane.Local(source.Frame,p);}).ToArray(); SimplePolygonValidation.Validate(boundary,"boundary",cancel); return boundary; }
    /// <summary>
    /// The clone is accepted only as an exact, auto-deleting, unowned Wipeout without an ObjectId
    /// whose native pointer differs from the source's. Otherwise its finalizer is suppressed and
    /// the call throws.
    /// </summary>
    internal static Wipeout Detached(Wipeout source){ var clone=source.Clone(); if(clone is not Wipeout result||result.GetType()!=typeof(Wipeout)||!result.AutoDelete||!result.ObjectId.IsNull||!result.OwnerId.IsNull||result.UnmanagedObject==IntPtr.Zero||result.UnmanagedObject==source.UnmanagedObject){ if(clone!=null&&clone!=(object)source)GC.SuppressFinalize(clone); throw new DomainException("UNSAFE_NATIVE_CLONE","Mask clone is not a distinct detached owned native Wipeout."); } return result; }
    /// <summary>
    /// The token check is skipped when resident is false. The new boundary is set in local
    /// coordinates and moved into place with the original frame's matrix. If that step altered
    /// existing xdata, the earlier buffer is written back. The final checks require the requested
    /// world contour and unchanged properties, handles, xdata, reactors and owned data.
    /// </summary>
    internal static void SetBoundary(Wipeout mask,WipeoutBoundaryEdit431 edit,Transaction tr,Action cancel,bool resident=true){var before=Capture(mask,tr,cancel);if(resident)Need(Token(before,cancel)==edit.ExpectedGeometryToken,"Mask changed before mutation; refresh current geometry_token.","GEOMETRY_CHANGED");using(var backup=mask.XData){var target=Resolve(before.Shape,edit,cancel);SetLocal(mask,target,cancel);mask.TransformBy(DrawingWorkplaneNative.Matrix(before.Shape.Frame));if(backup!=null){using(var after0=mask.XData){var budget=new ModelInventoryBudget(cancel);var xdata=JsonSerializer.SerializeToElement(after0==null?null:NativeOwnedMetadata.Buffer(after0,cancel,budget.Add,"buffer"),Wire.Json);if(!Same(before.Metadata.GetProperty("xdata"),xdata))mask.XData=backup;}}if(mask.ObjectId.IsNull==false)mask.RecordGraphicsModified(true);var after=Capture(mask,tr,cancel);Need(SameBoundary(edit.BoundaryWorld.Select(p=>new Point3d(p.X,p.Y,p.Z)).ToArray(),after.Shape.Boundary),"Native mask boundary does not match requested WCS contour.","NATIVE_WIPEOUT_MISMATCH");Need(Same(before.Display,after.Display)&&Same(before.Metadata,after.Metadata)&&before.Owned.HasValue==after.Owned.HasValue&&(!before.Owned.HasValue||Same(before.Owned.Value,after.Owned.Value)),"Native mask boundary edit changed retained identity, display or owned data.","NATIVE_WIPEOUT_MISMATCH");} }
    /// <summary>
    /// Drops only the xdata property, so Transform can compare the rest of the metadata while
    /// checking xdata against its own expected value.
    /// </summary>
    static JsonElement WithoutXData(JsonElement metadata)=>Wire.Element(metadata.EnumerateObject().Where(p=>p.Name!="xdata").ToDictionary(p=>p.Name,p=>p.Value.Clone(),StringComparer.Ordinal));
    /// <summary>
    /// A detached clone predicts the transformed xdata. If TransformBy left the mask's xdata equal
    /// to its pre-transform value and different from the prediction, XDataTransformBy is applied
    /// once, so xdata ends up transformed exactly once. Verification compares the boundary with the
    /// transformed preview.
    /// </summary>
    internal static void Transform(Wipeout mask,EditSpec edit,Transaction tr,Action cancel){ var before=Capture(mask,tr,cancel); var matrix=CadModifier.Matrix(edit); var preview=before.Shape.Boundary.Select(p=>p.TransformBy(matrix)).ToArray(); JsonElement backup; using(var scratch=Detached(mask)){scratch.XDataTransformBy(matrix);using var buffer=scratch.XData;var budget=new ModelInventoryBudget(cancel);backup=JsonSerializer.SerializeToElement(buffer==null?null:NativeOwnedMetadata.Buffer(buffer,cancel,budget.Add,"buffer"),Wire.Json);} cancel(); mask.TransformBy(matrix); using(var after0=mask.XData){var budget=new ModelInventoryBudget(cancel);var x=JsonSerializer.SerializeToElement(after0==null?null:NativeOwnedMetadata.Buffer(after0,cancel,budget.Add,"buffer"),Wire.Json);if(!Same(backup,x)&&Same(before.Metadata.GetProperty("xdata"),x))mask.XDataTransformBy(matrix);} if(mask.ObjectId.IsNull==false)mask.RecordGraphicsModified(true); var after=Capture(mask,tr,cancel); Need(SameBoundary(preview,after.Shape.Boundary)&&Same(before.Display,after.Display)&&Same(WithoutXData(before.Metadata),WithoutXData(after.Metadata))&&Same(backup,after.Metadata.GetProperty("xdata"))&&before.Owned.HasValue==after.Owned.HasValue&&(!before.Owned.HasValue||Same(before.Owned.Value,after.Owned.Value)),"Native mask transform changed requested geometry or retained display/application data.","NATIVE_WIPEOUT_MISMATCH"); }
    /// <summary>
    /// As filled by Capture, Display holds the layer handle and stored boundary properties, and
    /// Metadata holds handles, xdata and reactors. Owned is null for masks without an ObjectId.
    /// </summary>
    sealed record State(Shape Shape,JsonElement Display,JsonElement Metadata,JsonElement? Owned);
}
