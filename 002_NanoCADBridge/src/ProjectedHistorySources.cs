/*
 * Collects the external objects that a solid body's history depends on: projection sources,
 * revolution axes and rotation anchor points. It checks each one against the live drawing database
 * and returns their layer and geometry as records sorted by id. A companion check walks the body's
 * history nodes and rejects any that are unhealthy or suppressed in an unaccepted state. Two more
 * helpers build a planar region from boundary curves, subtracting each later boundary from the
 * first, and check that a lofted solid has finite positive volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using MGeo=Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge; 
    /// <summary>
    /// The layout of geometry depends on the source kind: 3 values for an anchor point, 7 for a
    /// line, 16 for an arc and 8 for a circle. rotation_anchor_ids is left out of the JSON when it
    /// is null.
    /// </summary>
    internal static class ProjectedHistorySources { internal sealed record Source(string id,string handle,string layer,double[] geometry,string[] projection_ids,string[] revolution_axis_ids,
[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]string[]? rotation_anchor_ids=null);
        /// <summary>
        /// Every failed check throws MODEL_STATE_UNAVAILABLE through Need. The cancel callback runs
        /// once per source and once per projection, so a caller can abort a long scan.
        /// </summary>
        internal static Source[] Read(Mc3dSolid body,McObjectId[] contents,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action? cancel=null){
        void Need(bool ok,string message){if(!ok)throw new DomainException("MODEL_STATE_UNAVAILABLE",message);}
        var projections=contents.Select(id=>id.GetObjectOfType<ProjectionSketchEnt>()).Where(p=>p is not null).Cast<ProjectionSketchEnt>().ToArray();
        var rotations=contents.Select(id=>id.GetObjectOfType<AssocRotateFeature>()).Where(f=>f is not null).Cast<AssocRotateFeature>().ToArray();
        // All on an empty array is true, so a body with no rotations passes.
        Need(rotations.All(f=>f.HostSolidID==body.ID),"Rotation ownership unavailable.");
        var revolutions=contents.Select(id=>id.GetObjectOfType<RevolveFeature>()).Where(f=>f is not null).Cast<RevolveFeature>().ToArray();
        Need(revolutions.All(f=>f.HostSolidID==body.ID&&!f.Axis.ID.IsNull),"Revolution axis binding or body owner is unavailable.");
        var res=new List<Source>();var budget=new ModelInventoryBudget(cancel);
        var model=((BlockTable)tx.GetObject(state.Document.Database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        // Distinct makes a source that is shared, for example by a projection and an axis, produce
        // a single record. Rotations with a null base point add no source.
        foreach(var sourceId in projections.Select(p=>p.SrcObjectID).Concat(revolutions.Select(f=>f.Axis.ID)).Concat(rotations.Select(f=>f.BasePointParam.ID).Where(id=>!id.IsNull)).Distinct()){cancel?.Invoke();
            var operationsOverSource=rotations.Where(f=>f.BasePointParam.ID==sourceId).ToArray();
            var ps=projections.Where(p=>p.SrcObjectID==sourceId).ToArray();var axes=revolutions.Where(f=>f.Axis.ID==sourceId).ToArray();
                var partEdge=sourceId.IsEdge&&sourceId.ParentId==body.ID;
            // Because | binds tighter than &&, this reads as non-null AND (bound in contents, axes
            // or rotations OR an edge of this body).
            Need(!sourceId.IsNull&&(contents.Contains(sourceId)||axes.Length!=0||operationsOverSource.Length!=0)|partEdge,"External source absent from the model's current bindings.");
            foreach(var p in ps){cancel?.Invoke();var sk=p.HostSketchID.GetObjectOfType<PlanarSketch>();Need(sk is not null&&sk.HostSolidID==body.ID&&contents.Contains(sk.ID)&&!sk.IsInEditMode,"Projection does not belong to an available sketch of this body.");}
            // An edge of the body may only feed projections and gets no Source record, since the
            // record is built only in the else branch.
            if(partEdge)
                Need(ps.Length!=0&&axes.Length==0&&operationsOverSource.Length==0,"The part edge is not an ordinary sketch-only projection source.");
            else {
            var handle=sourceId.Handle;
            bool found=state.Document.Database.TryGetObjectId(new Handle(handle),out var sourceObject);
            // For a rotation anchor, the database object comes from ModelPlacementHistory instead
            // of the handle lookup, so found is forced true.
            if(operationsOverSource.Length!=0){sourceObject=ModelPlacementHistory.SourceId(state,tx,sourceId);handle=sourceObject.Handle.Value;found=true;}
            Need(handle!=0&&found&&!sourceObject.IsNull&&!sourceObject.IsErased,"Projected source has no current database handle.");
            // Converting the handle back into a native id must give the same sourceId, which ties
            // the database object to the multicad identity.
            Need(McObjectId.FromHandle(handle,McDocument.ActiveDocument.ID)==sourceId,"External source handle resolves to another native identity.");
            // The entity must be owned directly by the Model Space record, not nested in a block.
            var ent=tx.GetObject(sourceObject,OpenMode.ForRead) as Entity;Need(ent is not null&&ent.OwnerId==model,"Projection source is not top-level Model Space geometry.");
            // An exact type comparison rejects subclasses of Line.
            Need(axes.Length==0||ent!.GetType()==typeof(Line),"Only a proven exact native Line is supported as an external revolution axis.");
            var anchor=operationsOverSource.Length!=0?sourceId.GetObjectOfType<WorkPoint>():null;
            Need(operationsOverSource.Length==0||(ps.Length==0&&axes.Length==0&&anchor is not null&&anchor.ID==sourceId&&anchor.DefinitionType==WPTDefinitionType.Fixed),"Rotation anchor must be a separate native fixed WorkPoint.");
            double[] geometry;
            // Coordinates run start then end, followed by thickness. The arc layout is center,
            // radius, normal, thickness, angles, then its start and end points.
            if(operationsOverSource.Length!=0)geometry=new[]{anchor!.Position.X,anchor!.Position.Y,anchor!.Position.Z};
            else if(ent!.GetType()==typeof(Line)){var l=(Line)ent;geometry=new[]{l.StartPoint.X,l.StartPoint.Y,l.StartPoint.Z,l.EndPoint.X,l.EndPoint.Y,l.EndPoint.Z,l.Thickness};}
            else if(ent.GetType()==typeof(Arc)){var a=(Arc)ent;geometry=new[]{a.Center.X,a.Center.Y,a.Center.Z,a.Radius,a.Normal.X,a.Normal.Y,a.Normal.Z,a.Thickness,a.StartAngle,a.EndAngle,a.StartPoint.X,a.StartPoint.Y,a.StartPoint.Z,a.EndPoint.X,a.EndPoint.Y,a.EndPoint.Z};}
            else{Need(ent.GetType()==typeof(Circle),"Only exact native Line/Circle external sources are supported here.");var c=(Circle)ent;geometry=new[]{c.Center.X,c.Center.Y,c.Center.Z,c.Radius,c.Normal.X,c.Normal.Y,c.Normal.Z,c.Thickness};}
            Need(geometry.All(double.IsFinite),"External source geometry is nonfinite.");
            // Sorting the id lists ordinally keeps the output stable between runs. With no
            // rotations the anchor list is null, not empty.
            res.Add(new(sourceId.ToString(),sourceObject.Handle.ToString(),ent!.Layer,geometry,ps.Select(p=>p.ID.ToString()).OrderBy(v=>v,StringComparer.Ordinal).ToArray(),axes.Select(f=>f.ID.ToString()).OrderBy(v=>v,StringComparer.Ordinal).ToArray(),operationsOverSource.Length==0?null:operationsOverSource.Select(f=>f.ID.ToString()).OrderBy(v=>v,StringComparer.Ordinal).ToArray()));}}
            // Records are charged to the budget only after every source has passed its checks.
            foreach(var source in res)budget.Add(source);
            return res.OrderBy(v=>v.id,StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// A node counts as healthy while suppressed when it is suppressed and its status text is
    /// "Suppressed" or "Ok".
    /// </summary>
    internal static bool HealthySuppressed(HistoryItem item){return item.IsSuppressed&&item.Status.ToString() is "Suppressed" or "Ok";}
        /// <summary>
        /// Every content id must pass, or the method throws. It passes if it is an external source
        /// that is not a history node, or a non-history path source. It also passes if it is a
        /// healthy suppressed node or an unsuppressed node with status Ok.
        /// </summary>
        internal static void Healthy(McObjectId[] contents,Source[] external,string? repairFeatureId=null,System.Collections.Generic.IReadOnlySet<string>? selectedSuppressedIds=null){
        var extIds=external.Select(s=>s.id).ToHashSet(StringComparer.OrdinalIgnoreCase);var pathsIds=NativePathSources.Read(contents);
        foreach(var id in contents){var h=id.GetObjectOfType<HistoryItem>();
            if(!extIds.Contains(id.ToString())||h is not null){
            if(h is null&&pathsIds.Contains(id.ToString()))continue;
            // A hole feature named as repairFeatureId (case-insensitive) is also accepted while
            // its status is NeedUpdate, as long as it is not suppressed.
            var selectedRepair=h is not null&&repairFeatureId is not null&&id.ToString().Equals(repairFeatureId,StringComparison.OrdinalIgnoreCase)&&id.GetObjectOfType<HoleFeature>() is not null&&h.Status.ToString()=="NeedUpdate";
            if(h is not null&&HealthySuppressed(h))continue;
            if(h is HistoryItem i&&(selectedRepair||i.Status.ToString()=="Ok")&&!i.IsSuppressed)continue;
            throw new DomainException("MODEL_STATE_UNAVAILABLE","History node is unavailable, unhealthy or suppressed.");}}}
    }
    internal static class RegionCreator {
        /// <summary>
        /// Flattens all boundaries in order into one id list; each id must be a curve owned by the
        /// given model record.
        /// </summary>
        internal static ObjectId[] Resolve(RegionSpec s,Database db,Teigha.DatabaseServices.Transaction tx,ObjectId model)=>s.Boundaries.SelectMany((x)=>x).Select(h=>{var id=CadStructureWriter.Find(db,h);var c=tx.GetObject(id,OpenMode.ForRead) as Curve;if(c is null||c.OwnerId!=model)throw new DomainException("INVALID_GEOMETRY","Region boundaries require native Model curves.");return id;}).ToArray();
        /// <summary>
        /// Reads ids through a running offset i in the same order Resolve produced them. For
        /// example, boundaries of lengths [4,1] use ids 0–3 for the outer region and id 4 for a
        /// hole subtracted from it. Curves are cloned so the database objects opened for read are
        /// only read, and the clones are disposed in finally.
        /// </summary>
        internal static Region Create(RegionSpec s,ObjectId[] ids,Teigha.DatabaseServices.Transaction tx){Region?acc=null;var i=0;try{foreach(var b in s.Boundaries){var clonedBoundary=new List<Entity>();Region? current=null;try{using var col=new DBObjectCollection();
            // Setting current to null after it becomes acc keeps finally from disposing the
            // accumulated region.
            foreach(var id in ids.Skip(i).Take(b.Length)){var original=(Entity)tx.GetObject(id,OpenMode.ForRead);var clone=(Entity)original.Clone();clonedBoundary.Add(clone);col.Add(clone);}i+=b.Length;using var regs=Region.CreateFromCurves(col);if(regs.Count!=1){foreach(DBObject o in regs)o.Dispose();throw new DomainException("INVALID_GEOMETRY","Each boundary must produce one closed planar region.");}current=(Region)regs[0];if(acc is null){acc=current;current=null;}else acc.BooleanOperation(BooleanOperationType.BoolSubtract,current);}
            finally{current?.Dispose();foreach(var entity in clonedBoundary)entity.Dispose();}}if(acc is null||acc.IsNull||!double.IsFinite(acc.Area)||acc.Area<=0)throw new DomainException("EMPTY_GEOMETRY","Region result is empty.");return acc;}catch{acc?.Dispose();throw;}}
    }
    internal static class RuledLoftVerifier {
        /// <summary>
        /// The only check is that the solid's mass volume is finite and above zero.
        /// </summary>
        internal static void Verify(Solid3d solid,CircularLoftSection[] sections){var mass=solid.MassProperties;if(!double.IsFinite(mass.Volume)||mass.Volume<=0)throw new DomainException("INVALID_GEOMETRY","Native loft has no finite positive volume.");}}
