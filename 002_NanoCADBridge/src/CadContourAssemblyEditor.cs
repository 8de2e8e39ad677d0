/*
 * Converts native Line, Arc and Polyline entities into 2D polyline shapes, plans an assembled or
 * split contour from them, rebuilds native entities from that plan and commits them to the model.
 * Capture maps an entity into workplane-local 2D, Plan checks the captured sources against the
 * expected ones before delegating to ContourAssemblyGeometry, and Create builds each result and
 * has Verify recapture it to compare loci. Apply runs these inside one transaction: snapshot
 * source states, plan, check the projected output, create, append and verify, recheck sources,
 * then erase them or warn. CadContourBudget344 bounds the work at each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Geometry;
using Teigha.DatabaseServices;
namespace NanoCADBridge;

internal static class CadContourAssemblyEditor {
    internal static ContourSource Capture(Entity e, Action cancel, SketchPlaneSpec workplane = null) {
        Point2 P(Point3d p) => new Point2(p.X,p.Y);
        // With a workplane, a detached copy is moved into plane-local coordinates by the inverse
        // matrix and recaptured without one, so only X and Y of the mapped points are kept; the
        // copy is disposed afterwards.
        if(workplane!=null){using(var d=CadContourBudget344.Detached(e)){d.TransformBy(DrawingWorkplaneNative.Matrix(workplane).Inverse());return Capture(d,cancel,null);}}
        CadModifier.CheckGeometry(e,cancel);
        PolylineShape shape;
        // Types are matched exactly, so subclasses fall through to the unsupported branch. For an
        // Arc the start vertex carries bulge tan(sweep/4), taking the sweep through
        // ContourGeometry.Angle first; a quarter turn of π/2 gives tan(π/8) ≈ 0.414.
        if(e.GetType()==typeof(Line)){var l=(Line)e;shape=new PolylineShape(false,new[]{new PolylineShapeVertex(P(l.StartPoint),0,0,0),new PolylineShapeVertex(P(l.EndPoint),0,0,0)});}
        else if(e.GetType()==typeof(Arc)){var a=(Arc)e;shape=new PolylineShape(false,new[]{new PolylineShapeVertex(P(a.StartPoint),Math.Tan(ContourGeometry.Angle(a.EndAngle-a.StartAngle)/4),0,0),new PolylineShapeVertex(P(a.EndPoint),0,0,0)});}
        else if(e.GetType()==typeof(Polyline)){var p=(Polyline)e;var vertices=new System.Collections.Generic.List<PolylineShapeVertex>();var budget=new CadContourBudget344(cancel);if(p.NumberOfVertices<2)throw new DomainException("INVALID_GEOMETRY","Contour assembly requires at least two native Polyline vertices.");for(var i=0;i<p.NumberOfVertices;i++){cancel();var vertex=new PolylineShapeVertex(P(p.GetPoint3dAt(i)),p.GetBulgeAt(i),p.GetStartWidthAt(i),p.GetEndWidthAt(i));budget.Add(vertex);vertices.Add(vertex);}shape=new PolylineShape(p.Closed,vertices.ToArray());}
        else throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Contour assembly requires exact native Line/Arc/Polyline.");
        // The type name recorded here ("Line", "Arc" or "Polyline") is what Create and Verify
        // dispatch on.
        CadContourBudget344.Check(shape,cancel);
        PolylineTopologyGeometry.Validate(shape,cancel);return new ContourSource(e.GetType().Name,shape);
    }
    internal static ContourSource[] Plan(ContourAssemblySpec edit, Entity[] sources, Action cancel,Transaction tr=null) {
        // edit.Sources is read by the same positions as sources, so the two must line up in order.
        // Each capture must keep its type and locus, and planning then runs on the captured shapes
        // rather than the expected ones.
        var captured=new System.Collections.Generic.List<ContourSource>();var budget=new CadContourBudget344(cancel);foreach(var source in sources){cancel();if(edit.EraseSources&&tr!=null)CadContourBudget344.Replacement(source,tr,cancel);var value=Capture(source,cancel,edit.Workplane);budget.Add(value);captured.Add(value);}var actual=captured.ToArray();CadContourBudget344.Check(actual,cancel);for(var i=0;i<actual.Length;i++){cancel();if(actual[i].Type!=edit.Sources[i].Type||!PolylineTopologyGeometry.SameLocus(actual[i].Shape,edit.Sources[i].Shape,cancel))throw new DomainException("GEOMETRY_CHANGED","A complete expected_sources geometry differs from the ordered native source.");}var planned=ContourAssemblyGeometry.Plan(edit with{Sources=actual},cancel);CadContourBudget344.Check(planned,cancel);return planned;
    }
    internal static Entity Create(Entity properties,ContourSource geometry, Action cancel, SketchPlaneSpec workplane = null) {
        Point3d P(Point2 p)=>new Point3d(p.X,p.Y,0);
        // Line and Arc results must hold exactly one segment, because Single throws otherwise.
        var segments=ContourAssemblyGeometry.Segments(geometry.Shape,cancel);
        Entity d;
        if(geometry.Type=="Line") {var s=segments.Single();d=new Line(P(s.Start),P(s.End));}
        else if(geometry.Type=="Arc") {
            var s=segments.Single();
            // Native arcs run counterclockwise, so a clockwise segment (negative bulge) is drawn
            // from its End. For a clockwise quarter from (0,1) to (1,0) about (0,0), the arc
            // starts at (1,0), angle 0, and ends at π/2.
            Point2 start = s.Bulge>0?s.Start:s.End, c=s.Center;
            var a=ContourGeometry.Angle(Math.Atan2(start.Y-c.Y,start.X-c.X));
            d=new Arc(P(c),Vector3d.ZAxis,s.Radius,a,a+Math.Abs(s.Sweep));
        } else {
            d=new Polyline();
        }
        // On any failure the unowned entity is disposed and the original exception rethrown; if
        // disposal fails too, both are wrapped together.
        try {
            d.SetPropertiesFrom(properties);
            if(d is Polyline p) {
                for(var i=0;i<geometry.Shape.Vertices.Length;i++){
                    cancel();
                    var v=geometry.Shape.Vertices[i];
                    p.AddVertexAt(i,new Point2d(v.Position.X,v.Position.Y),v.Bulge,v.StartWidth,v.EndWidth);
                }
                p.Closed=geometry.Shape.Closed;
            }
            Verify(d,geometry,cancel);
            // Verified once in plane-local form, then again after the move, with Capture applying
            // the inverse mapping.
            if(workplane!=null){d.TransformBy(DrawingWorkplaneNative.Matrix(workplane));Verify(d,geometry,cancel,workplane);}
            return d;
        } catch(Exception ex) {
            try { d.Dispose(); }
            catch(Exception cleanup) { throw new AggregateException("Contour assembly construction and cleanup failed.", ex, cleanup); }
            throw;
        }
    }
    internal static void Verify(Entity entity,ContourSource expected, Action cancel, SketchPlaneSpec workplane = null) {
        // Create emits a negative-bulge arc reversed, so the expected shape is reversed to match
        // the counterclockwise recapture.
        var e=expected.Shape;if(expected.Type=="Arc"&&e.Vertices[0].Bulge<0)e=PolylineTopologyGeometry.Reverse(e,cancel);
        var actual=Capture(entity,cancel,workplane);if(actual.Type!=expected.Type||!PolylineTopologyGeometry.SameLocus(actual.Shape,e,cancel))throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Generated curve differs from the analytic assembly/split result.");
    }
    /// <summary>
    /// Runs the full plan and construction and disposes every entity without touching the drawing;
    /// the first source supplies the properties.
    /// </summary>
    internal static void Preview(ContourAssemblySpec edit,Entity[] sources, Action cancel,Transaction tr=null) {foreach(var geometry in Plan(edit,sources,cancel,tr))using(Create(sources[0],geometry,cancel,edit.Workplane)){}}
    internal static ModifiedEntities Apply(ModifyArguments args, CadModifier.Resolved resolved, Transaction tr, System.Collections.Generic.List<Entity> owned, WriteJob job,System.Collections.Generic.List<string> warnings=null) {
        var edit=(ContourAssemblySpec)args.Operations.Single();var sources=edit.Handles.Select(h=>(Entity)tr.GetObject(resolved.Sources[h],OpenMode.ForRead)).ToArray();
        // Source states are recorded before planning so that VerifySource can later detect changes
        // made during the operation.
        var sourceStates=new System.Collections.Generic.List<CadContourBudget344.SourceState>();var sourceBudget=new CadContourBudget344(job.CheckCancellation);foreach(var source in sources){job.CheckCancellation();var state=CadContourBudget344.Source(source,job.CheckCancellation);sourceBudget.Add(state);sourceStates.Add(state);}var geometries=Plan(edit,sources,job.CheckCancellation,tr);var replacements=new System.Collections.Generic.List<EntityRef>();
        EntityRef ToRef(string h)=>new EntityRef(args.BridgeId,args.DocumentId,h);
        var sourceRefs=edit.Handles.Select(ToRef).ToArray();var targets=CadContourBudget344.Projected(args,geometries.Length,job.CheckCancellation);
        // The result shape is budget-checked with projected targets before any entity is built.
        var outputBudget=new CadContourBudget344(job.CheckCancellation);CadContourBudget344.Output(new ModifiedEntities(args.OperationId,"committed",false,Array.Empty<EntityRef>(),edit.EraseSources?sourceRefs:Array.Empty<EntityRef>(),targets,Array.Empty<CopyMapping>(),"single_command",null,null,null,null,null,null,null,null,null,new[]{new ContourAssemblyMapping(edit.Kind,sourceRefs,targets,edit.EraseSources)}),job.CheckCancellation);
        // Each entity goes into owned as soon as it exists, so the caller's list holds it even if
        // a later step throws.
        var newEntities=new System.Collections.Generic.List<Entity>();foreach(var geometry in geometries){job.CheckCancellation();var entity=Create(sources[0],geometry,job.CheckCancellation,edit.Workplane);owned.Add(entity);newEntities.Add(entity);}
        var model=(BlockTableRecord)tr.GetObject(resolved.Model,OpenMode.ForWrite);
        // Each entity is verified again once it is in the model, and its normalized handle becomes
        // its reference.
        for(var i=0;i<geometries.Length;i++) {job.CheckCancellation();var entity=newEntities[i];model.AppendEntity(entity);tr.AddNewlyCreatedDBObject(entity,true);Verify(entity,geometries[i],job.CheckCancellation,edit.Workplane);replacements.Add(ToRef(Validation.NormalizeHandle(entity.Handle.ToString())));}
        // Sources are rechecked against their snapshots before anything is erased.
        for(var i=0;i<sources.Length;i++) {job.CheckCancellation();CadContourBudget344.VerifySource(sources[i],sourceStates[i],job.CheckCancellation);}
        // Sources were opened for read and must be upgraded before Erase.
        if(edit.EraseSources)foreach(var source in sources){job.CheckCancellation();source.UpgradeOpen();source.Erase(true);}
        if(!edit.EraseSources)CadContourBudget344.RetentionWarning(sourceStates,warnings);
        // Same shape as the projected result, but with the handles actually assigned.
        return new ModifiedEntities(args.OperationId,"committed",false,Array.Empty<EntityRef>(),edit.EraseSources?sourceRefs:Array.Empty<EntityRef>(),replacements.ToArray(),Array.Empty<CopyMapping>(),"single_command",null,null,null,null,null,null,null,null,null,new[]{new ContourAssemblyMapping(edit.Kind,sourceRefs,replacements.ToArray(),edit.EraseSources)});
    }
}
