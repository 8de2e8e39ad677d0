/*
 * Turns chosen Model Space entities into workplane-local sketch sources and reads the native 2D
 * constraint network around them. SourceOf checks an entity's owner, exact type and shape, maps
 * its points into the workplane and pairs it with a Multicad id. ReadNetwork opens the ACAD
 * constraint manager for the selection's workplane through Manager, resolves each constraint's
 * referenced objects back through SourceOf, and rejects a selection that cuts a constrained group.
 * Every constraint becomes a relation in a fixed order, but only those touching the selection are
 * decoded into specs, and the cancel callback runs inside each loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;
internal static partial class DrawingProfileWriter{
 /// <summary>
 /// Only exact top-level Model Space Lines, Arcs, Circles, Polylines and Splines are accepted;
 /// derived types fail the exact type checks. Points are mapped into the workplane frame before any
 /// length checks.
 /// </summary>
 // A world point of a source in workplane coordinates.
 static Point2 WorkplanePoint(Teigha.Geometry.Point3d p,ref SketchPlaneSpec frame)=>DrawingWorkplane.Local(frame,new Point3(p.X,p.Y,p.Z));
 /// <summary>
 /// The entity must sit directly in Model Space. Its handle string becomes the curve label, and a
 /// missing workplane falls back to XY. Layer runs only when editable is true, which ReadNetwork
 /// never passes.
 /// </summary>
 internal static Source SourceOf(ObjectId id,DocumentState state,Transaction tx,bool editable,SketchPlaneSpec workplane=null,Action cancellation=null){Teigha.DatabaseServices.Entity e=tx.GetObject(id,OpenMode.ForRead) as Teigha.DatabaseServices.Entity;Need(e!=null && e.OwnerId==Model(state,tx),"OUT_OF_SCOPE","Use top-level Model Space sources.");if(editable)Layer(e,tx);string label=id.Handle.ToString();var frame=workplane??DrawingWorkplane.XY;SketchConstraintCurve c;
 // Arc and Circle normals must match this normal within 1e-9, so a circle on a tilted plane is
 // rejected rather than projected.
 var normal=DrawingWorkplane.Normal(frame);
 // The Line length is checked after mapping, so the 0.001 minimum is measured in workplane
 // coordinates. Polylines and Splines get no thickness or normal check here; their capture helpers
 // get the frame and a no-op callback when no cancellation was passed.
 if(e.GetType()==typeof(Teigha.DatabaseServices.Line)){var l=(Teigha.DatabaseServices.Line)(object)e;Need(System.Math.Abs(l.Thickness)<1e-9,"OUT_OF_SCOPE","Use zero-thickness Lines.");c=new SketchConstraintCurve(label,"line",WorkplanePoint(l.StartPoint,ref frame),WorkplanePoint(l.EndPoint,ref frame),null,0,0);Need(DrawingProfileGeometry.Distance(c.Start,c.End)>=.001,"INVALID_GEOMETRY","Source line is degenerate.");}
 else if(e.GetType()==typeof(Teigha.DatabaseServices.Arc)){var a=(Teigha.DatabaseServices.Arc)(object)e;Need(System.Math.Abs(a.Thickness)<1e-9 && (a.Normal-new Teigha.Geometry.Vector3d(normal.X,normal.Y,normal.Z)).Length<1e-9,"OUT_OF_SCOPE","Use the workplane normal, zero-thickness Arc.");double span=a.TotalAngle;c=new SketchConstraintCurve(label,"arc",WorkplanePoint(a.StartPoint,ref frame),WorkplanePoint(a.EndPoint,ref frame),WorkplanePoint(a.Center,ref frame),a.Radius,span);DrawingArcContours.ValidateArc(c);}
 else if(e.GetType()==typeof(Teigha.DatabaseServices.Polyline)){var polyline=(Teigha.DatabaseServices.Polyline)(object)e;c=new SketchConstraintCurve(label,"polyline",null,null,null,0,0,CadPolylineWorkplane431.Capture(polyline,frame,cancellation ?? (() => {})));}
 else if(e.GetType()==typeof(Teigha.DatabaseServices.Spline)){c=DrawingSplineConstraints445.Capture(label,(Teigha.DatabaseServices.Spline)(object)e,frame,cancellation ?? (() => {}));}
 else{Need(e.GetType()==typeof(Teigha.DatabaseServices.Circle),"OUT_OF_SCOPE","This drawing network route supports exact native Lines, Arcs, Circles, lightweight Polylines and Splines.");var circle=(Teigha.DatabaseServices.Circle)(object)e;Need(System.Math.Abs(circle.Thickness)<1e-9 && (circle.Normal-new Teigha.Geometry.Vector3d(normal.X,normal.Y,normal.Z)).Length<1e-9 && circle.Radius>=.001 && circle.Radius<=1e6,"OUT_OF_SCOPE","Use the workplane normal, zero-thickness Circle with bounded radius.");c=new SketchConstraintCurve(label,"circle",null,null,WorkplanePoint(circle.Center,ref frame),circle.Radius,0);}
 // ReadNetwork's index uses this same handle conversion, so a source that resolves to a null id
 // could never be matched to a constraint reference.
 var reference=McObjectId.FromHandle(id.Handle.Value,McDocument.ActiveDocument.ID);Need(!reference.IsNull,"OBJECT_IDENTITY_MISMATCH","Source native identity is unavailable.");
 // Only a Polyline yields parent data for the Source, taken from its normal, elevation, thickness,
 // closed flag and vertex count; every other kind passes null.
 var parent=e as Teigha.DatabaseServices.Polyline;
 return new Source(id,reference,c,e.Layer,frame,parent!=null?new DrawingConstraints431.Parent(new Point3(parent.Normal.X,parent.Normal.Y,parent.Normal.Z),parent.Elevation,parent.Thickness,parent.Closed,parent.NumberOfVertices):null);}
 /// <summary>
 /// A null manager goes back to the caller. A manager bound to another document, to a planar sketch
 /// or to a non-ACAD network is disposed before the throw, because the caller never receives it to
 /// dispose. The native plane is released on return.
 /// </summary>
 static Constraints2D Manager(McDocument sheet,SketchPlaneSpec workplane=null){using var plane=DrawingWorkplaneNative.Plane(workplane??DrawingWorkplane.XY);var m=sheet.Get2dConstraintsManager(Constraint2dNetType.ACAD,sheet.ID,plane);if(m!=null&&(m.DocumentId!=sheet.ID||!m.PlanarSketchId.IsNull||m.ConstraintsNetworkType!=Constraint2dNetType.ACAD)){m.Dispose();throw new DomainException("CONSTRAINT_SCOPE_MISMATCH","Expected ordinary ACAD network for the selected workplane.");}return m;}
 /// <summary>
 /// selected must not be empty, since First throws on an empty dictionary, and all sources are
 /// taken to share the first one's workplane. Without a manager, the result is marked incomplete
 /// and holds a copy of the selection and no relations. The index maps each Model Space entry to
 /// its Multicad id.
 /// </summary>
 private static Network ReadNetwork(McDocument sheet,Dictionary<string,Source> selected,DocumentState state,Transaction tx,Action cancel){var frame=selected.Values.First().Workplane;using var manager=Manager(sheet,frame);if(manager==null)return new Network(false,new(selected,StringComparer.OrdinalIgnoreCase),Array.Empty<Relation>());var network=NativeConstraintInventory.Read(manager,()=>manager.GetAllConstraints(),cancel);var ids=network.Ids;ModelInventoryBudget.Ids(ids,cancel);var inventoryBudget=new ModelInventoryBudget(cancel);var index=new Dictionary<McObjectId,ObjectId>();foreach(ObjectId id in(BlockTableRecord)tx.GetObject(Model(state,tx),OpenMode.ForRead)){cancel();index[McObjectId.FromHandle(id.Handle.Value,McDocument.ActiveDocument.ID)]=id;}
 // References are resolved with editable false, and the resolved sources are not added to the
 // returned dictionary.
 var sources=new Dictionary<string,Source>(selected,StringComparer.OrdinalIgnoreCase);Source source(McObjectId o){cancel();if(index.TryGetValue(o,out ObjectId id))return SourceOf(id,state,tx,false,frame,cancel);throw new DomainException("INCOMPLETE_CONSTRAINT_SELECTION","A constrained source is outside Model Space.");}
 // Sorting the ids' strings ordinally gives relations the same order on every read.
 var relations=new List<Relation>();foreach(var i in ids.OrderBy(v=>v.ToString(),StringComparer.Ordinal)){cancel();using var info=manager.GetConstraintInfo(i);Need(info!=null,"CONSTRAINTS_UNAVAILABLE","Constraint details unavailable.");
 // Every non-null reference is resolved, even for constraints far from the selection, so an entity
 // outside Model Space or of an unsupported kind anywhere in the network stops the read.
 var refs=new[]{info.FirstObject,info.SecondObject,info.ThirdObject}.Where(p=>p!=null&&!p.ObjectId.IsNull).ToArray();var sel=refs.Select(p=>source(p.ObjectId)).ToArray();
 // Example: a constraint between selected A and unselected B is linked and throws with B listed. A
 // constraint between unselected B and C is not linked and is kept with a null spec.
 bool linked=sel.Any(p=>selected.ContainsKey(p.Curve.Id));if(linked&&sel.Any(p=>!selected.ContainsKey(p.Curve.Id)))throw new DomainException("INCOMPLETE_CONSTRAINT_SELECTION","Include every source connected by constraints to the selected sources.",false,new{SourceIds=sel.Where(p=>!selected.ContainsKey(p.Curve.Id)).Select(p=>p.Curve.Id).Distinct().ToArray()});
 // The angular flag comes from the type name DimAngular.
 string varName=null,expression=null;double? value=null;if(info.IsDimensional){Need(!info.VarId.IsNull,"CONSTRAINT_VALUE_UNAVAILABLE","Dimension has no native variable.");Need(DrawingVariablesAccess.TryConstraintValue(sheet,info.VarId,info.VarName,info.VarExpression,info.Type.ToString()=="DimAngular",out double number),"CONSTRAINT_VALUE_UNAVAILABLE","Exact native dimensional value unavailable.");value=number;varName=info.VarName;expression=info.VarExpression;}
 SketchConstraintSpec spec=null;if(linked)spec=DecodeConstraint(info,value,source,frame);
 // The signature joins each reference's object id, subentity id and segment index with '|'. Each
 // constraint is charged to the inventory budget before it is kept, and overall completeness comes
 // from the native inventory.
 var text=String.Join("|",refs.Select(p=>p.ObjectId+":"+p.SubentId+":"+p.PolylineSegmentIndex));inventoryBudget.Add(new{Id=i.ToString(),Type=info.Type.ToString(),Var=info.VarId.ToString(),Name=varName,Expression=expression,Value=value,Signature=text,Contract=spec});relations.Add(new Relation(i,info.Type.ToString(),spec,info.VarId,varName,expression,value,text));
 }return new Network(network.Complete,sources,relations.ToArray());}
}
