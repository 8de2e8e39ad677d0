/*
 * Validates and edits native Point entities and lightweight polylines inside a caller's
 * transaction, checking each change against snapshots. For points, CheckSource vets the entity
 * type, finiteness, liveness, layout ownership and dependencies. Capture turns geometry, metadata,
 * display and owned data into JSON. SetPosition, Transform and Copy compare snapshots taken before
 * and after the native change, and throw a DomainException when anything beyond the intended
 * geometry differs. Transform first predicts its result on detached clones. The polyline editor
 * checks the stored shape against an expected shape, resizes and rewrites vertices to the desired
 * shape, then reads them back to confirm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadPointEditor408
{
    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler the condition holds after a successful call, so
    /// callers can rely on it without extra null or type checks.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition,string message,string code="NATIVE_POINT_MISMATCH"){if(!condition)throw new DomainException(code,message,false,null);}
    /// <summary>
    /// Compares by serializing both values with Wire.Json and comparing the strings, so any
    /// difference in property order or number formatting counts as a mismatch.
    /// </summary>
    private static bool Exact(object first,object second)=>JsonSerializer.Serialize(first,Wire.Json)==JsonSerializer.Serialize(second,Wire.Json);
    /// <summary>
    /// A null ObjectId maps to null rather than a handle string, so absent links stay
    /// distinguishable in snapshots.
    /// </summary>
    private static string Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Uses an absolute tolerance of 1e-7 for small values and a relative one for large values. At
    /// 1e9 the relative term is about 3.55e-6, which wins; the switch happens near 2.8e7.
    /// </summary>
    private static bool Near(double first,double second)=>Math.Abs(first-second)<=Math.Max(1e-7,3.552713678800501E-15*Math.Max(Math.Abs(first),Math.Abs(second)));
    private static bool SamePosition(Point3d first,Point3d second)=>Near(first.X,second.X)&&Near(first.Y,second.Y)&&Near(first.Z,second.Z);
    private static Point3d Native(Point3 point)=>new(point.X,point.Y,point.Z);
    /// <summary>
    /// Any edit outside this set makes CheckSource reject the whole request.
    /// </summary>
    internal static bool Ordinary(EditSpec edit)=>edit is MoveSpec or CopySpec or RotateSpec or ScaleSpec or Mirror2dSpec or PropertiesSpec or EraseSpec or PointPositionEdit408 or CopyTransform2d407 or PolarRepeat2d407;
    /// <summary>
    /// The property names here are the wire names that GeometryMatches and SetPosition read back,
    /// so renaming one breaks those comparisons.
    /// </summary>
    internal static object Geometry(DBPoint point){CheckGeometry(point,()=>{});return new{coordinate_frame="WCS",position=new double[]{point.Position.X,point.Position.Y,point.Position.Z},normal=new double[]{point.Normal.X,point.Normal.Y,point.Normal.Z},thickness=point.Thickness,ecs_rotation=point.EcsRotation};}
    internal static void CheckGeometry(Entity entity,Action cancel)
    {
        cancel();
        // The exact type test excludes subclasses of DBPoint, which may carry state this editor
        // does not snapshot.
        Need(entity.GetType()==typeof(DBPoint)&&entity is DBPoint,"Use an exact native Point.","UNSUPPORTED_ENTITY_TYPE");
        var point=(DBPoint)entity;
        // A normal with finite components can still have an infinite length when squaring
        // overflows, so the length is checked as well.
        Need(new[]{point.Position.X,point.Position.Y,point.Position.Z,point.Normal.X,point.Normal.Y,point.Normal.Z,point.Thickness,point.EcsRotation}.All(double.IsFinite)&&point.Normal.Length>0&&double.IsFinite(point.Normal.Length),"Native Point position, normal, thickness and ECS rotation must be finite, with a nonzero normal.","INVALID_GEOMETRY");
    }
    internal static void CheckSource(Entity source,IReadOnlyCollection<EditSpec> edits,Database database,Transaction transaction,Action cancel)
    {
        // An empty edit list is rejected, like any list containing an edit outside Ordinary.
        Need(edits.Count>0&&edits.All(Ordinary),"Native Point accepts ordinary placement, copy, coordinate/property edits and erase; other operations need their own entity representation.","UNSUPPORTED_ENTITY_TYPE");
        CheckGeometry(source,cancel);
        Need(!source.ObjectId.IsNull&&source.Database==database&&!source.ObjectId.IsErased&&!source.ObjectId.IsEffectivelyErased,"Point source must be a live native entity in the requested document.","OBJECT_NOT_FOUND");
        // Only points owned directly by a layout block record pass; points inside block
        // definitions are refused.
        Need(!source.OwnerId.IsNull&&transaction.GetObject(source.OwnerId,OpenMode.ForRead) is BlockTableRecord owner&&owner.IsLayout,"Nested or definition-owned Points require their owning definition route.","OUT_OF_SCOPE");
        // Reuses the curve dependency check and re-labels only its dependency error, keeping the
        // original as the inner error. Other DomainExceptions propagate unchanged.
        try{CadIndependentCurve.Require(source,database,transaction,cancel);}catch(DomainException exception) when(exception.Error.code=="UNSUPPORTED_CURVE_DEPENDENCIES"){throw new DomainException("UNSUPPORTED_POINT_DEPENDENCIES","Point belongs to native dependencies or model history; use its owning adapter.",false,exception.Error);}
        Need(source.Annotative!=AnnotativeStates.True,"Point annotation contexts require their owning adapter.","UNSUPPORTED_POINT_DEPENDENCIES");
        // The snapshot is discarded; taking it makes size limits and reactor or xdata reading fail
        // here, before any edit runs.
        Capture((DBPoint) source,transaction,cancel);
    }
    private static JsonElement XData(DBPoint point,Action cancel)
    {
        using ResultBuffer buffer=point.XData;
        ModelInventoryBudget budget=new(cancel);
        // Each call starts a fresh budget, and a point without xdata serializes to JSON null.
        return JsonSerializer.SerializeToElement(buffer==null?null:NativeOwnedMetadata.Buffer(buffer,cancel,budget.Add,"buffer"),Wire.Json);
    }
    private static Snapshot Capture(DBPoint point,Transaction transaction,Action cancel)
    {
        CheckGeometry(point,cancel);
        using var persistent=point.GetPersistentReactorIds();var reactors=new List<string>();foreach(ObjectId reactor in persistent){cancel();reactors.Add(Id(reactor));}
        // Reactor handles keep their enumeration order, so a reordering alone makes later Exact
        // comparisons fail.
        var metadata=Wire.Element(new{handle=Id(point.ObjectId),owner=Id(point.OwnerId),dxfName=point.GetType().FullName,hasFields=point.HasFields,extensionDictionary=Id(point.ExtensionDictionary),xdata=XData(point,cancel),persistentReactors=reactors});
        var display=Wire.Element(new{layer=Id(point.LayerId),properties=EntityAdapter.StoredProperties(point)});
        // Owned data is read only for database-resident points; detached clones get null. The
        // snapshot must also pass a serialized size limit of 8388608.
        var snapshot=new Snapshot(Wire.Element(Geometry(point)),metadata,display,point.ObjectId.IsNull?null:CadAnnotationMirrorEditor340.Metadata(point,transaction,cancel));SerializedCapacity357.Check(snapshot,8388608,cancel);return snapshot;
    }
    /// <summary>
    /// Drops xdata so Transform can compare the rest of the metadata exactly, while xdata is
    /// checked against its separately predicted transformed form.
    /// </summary>
    private static JsonElement WithoutXData(JsonElement metadata)=>Wire.Element(metadata.EnumerateObject().Where(property=>property.Name!="xdata").ToDictionary(property=>property.Name,property=>property.Value.Clone(),StringComparer.Ordinal));
    /// <summary>
    /// Compares position, normal, thickness and ECS rotation with Near tolerance, ignoring
    /// coordinate_frame. Only Transform's prediction is compared this way; elsewhere exact matching
    /// is used.
    /// </summary>
    private static bool GeometryMatches(JsonElement first,JsonElement second){foreach(string name in new[]{"position","normal"}){JsonElement firstVector=first.GetProperty(name),secondVector=second.GetProperty(name);for(int index=0;index<3;index++)if(!Near(firstVector[index].GetDouble(),secondVector[index].GetDouble()))return false;}return Near(first.GetProperty("thickness").GetDouble(),second.GetProperty("thickness").GetDouble())&&Near(first.GetProperty("ecs_rotation").GetDouble(),second.GetProperty("ecs_rotation").GetDouble());}
    /// <summary>
    /// The new point is not yet owned by any database, so it is disposed here if validation fails.
    /// </summary>
    internal static DBPoint Create(PointSpec408 spec){var point=new DBPoint(Native(spec.Position)){Normal=Vector3d.ZAxis,Thickness=0,EcsRotation=0};try{CheckGeometry(point,()=>{});return point;}catch{point.Dispose();throw;}}
    /// <summary>
    /// Only position is verified. With a workplane, the spec position is mapped into WCS through
    /// the workplane matrix before comparison.
    /// </summary>
    internal static void VerifyCreated(DBPoint point,PointSpec408 spec,Action cancel){CheckGeometry(point,cancel);Point3d expected=Native(spec.Position);if(spec.Workplane!=null)expected=expected.TransformBy(DrawingWorkplaneNative.Matrix(spec.Workplane));Need(SamePosition(point.Position,expected),"Created native Point position differs from the requested complete WCS position.");}
    internal static void SetPosition(Entity entity,PointPositionEdit408 edit,Transaction transaction,Action cancel)
    {
        CheckGeometry(entity,cancel);var point=(DBPoint)entity;var before=Capture(point,transaction,cancel);
        // Optimistic precondition: the stored position must still equal expected_position after
        // converting it to world coordinates.
        Need(SamePosition(point.Position,Native(PointCoordinates408.World(edit.ExpectedPosition,edit.Workplane))),"Stored Point position differs from expected_position in the declared coordinate frame.","GEOMETRY_CHANGED");
        var position=Native(PointCoordinates408.World(edit.Position,edit.Workplane));
        // Graphics are flagged modified only for database-resident points; detached ones have no
        // display to refresh.
        cancel();point.Position=position;if(!point.ObjectId.IsNull)point.RecordGraphicsModified(true);
        Snapshot after=Capture(point,transaction,cancel);
        // Everything except position must be byte-identical after the edit, including normal,
        // thickness and rotation.
        Need(SamePosition(point.Position,position)&&Exact(before.Metadata,after.Metadata)&&Exact(before.Display,after.Display)&&Exact(before.Owned,after.Owned)&&Exact(before.Geometry.GetProperty("normal"),after.Geometry.GetProperty("normal"))&&Exact(before.Geometry.GetProperty("thickness"),after.Geometry.GetProperty("thickness"))&&Exact(before.Geometry.GetProperty("ecs_rotation"),after.Geometry.GetProperty("ecs_rotation")),"Point coordinate edit changed its other native geometry, identity, display or owned data.");
    }
    internal static void Transform(DBPoint point,EditSpec edit,Transaction transaction,Action cancel)
    {
        var before=Capture(point,transaction,cancel);Matrix3d matrix=CadModifier.Matrix(edit);var expectedPosition=point.Position.TransformBy(matrix);
        JsonElement expectedGeometry,expectedXData,actualXData;Snapshot actual;
        // The first clone shows the full geometry after TransformBy; the second, below, shows
        // xdata after XDataTransformBy alone.
        using(var detached=Detached(point)){cancel();detached.TransformBy(matrix);CheckGeometry(detached,cancel);expectedGeometry=Wire.Element(Geometry(detached));}
        using(var detached=Detached(point)){cancel();detached.XDataTransformBy(matrix);expectedXData=XData(detached,cancel);}
        // Cloning must not have touched the source; the full snapshot is retaken and compared
        // before the real edit.
        Need(Exact(before,Capture(point,transaction,cancel)),"Point transform preparation changed the source.","NATIVE_POINT_SOURCE_CHANGED");
        cancel();point.TransformBy(matrix);
        actualXData=XData(point,cancel);
        // If TransformBy left xdata exactly as before yet it differs from the prediction, xdata is
        // transformed explicitly. If TransformBy already transformed it, nothing is applied, so it
        // is never transformed twice.
        if(!Exact(actualXData,expectedXData)&&Exact(actualXData,before.Metadata.GetProperty("xdata")))point.XDataTransformBy(matrix);
        if(!point.ObjectId.IsNull)point.RecordGraphicsModified(true);
        actual=Capture(point,transaction,cancel);
        // Geometry is compared with tolerance, while identity, display, owned data and xdata must
        // match exactly.
        Need(SamePosition(point.Position,expectedPosition)&&GeometryMatches(expectedGeometry,actual.Geometry)&&Exact(WithoutXData(before.Metadata),WithoutXData(actual.Metadata))&&Exact(expectedXData,actual.Metadata.GetProperty("xdata"))&&Exact(before.Display,actual.Display)&&Exact(before.Owned,actual.Owned),"Native Point transform changed retained identity/display/owned data or differs from its complete native geometry and requested position.");
    }
    /// <summary>
    /// The clone is adopted only when it is a new, unowned, auto-deleting exact Point with its own
    /// native object; otherwise it is neither returned nor disposed.
    /// </summary>
    internal static DBPoint Detached(DBPoint source){var raw=source.Clone();if(raw is DBPoint{AutoDelete:true} clone&&clone.GetType()==typeof(DBPoint)&&clone.ObjectId.IsNull&&clone.OwnerId.IsNull&&clone.UnmanagedObject!=IntPtr.Zero&&clone.UnmanagedObject!=source.UnmanagedObject)return clone;if(raw is Teigha.Runtime.DisposableWrapper wrapper&&!ReferenceEquals(wrapper,source))GC.SuppressFinalize(wrapper);throw new DomainException("UNSAFE_NATIVE_CLONE","Point clone ownership/identity is unproved; it is not adopted or disposed.",false,null);}
    /// <summary>
    /// A detached copy takes the same checked transform as a direct edit, then joins the requested
    /// space. The source snapshot is retaken afterwards, so copying cannot alter the original.
    /// </summary>
    internal static DBPoint Copy(DBPoint source,EditSpec operation,ObjectId targetOwner,Transaction transaction,Action cancel)
    {
        // The expected position comes from the source before cloning, so it does not depend on the
        // copy's own transform.
        CheckGeometry(source,cancel);var before=Capture(source,transaction,cancel);var expected=source.Position.TransformBy(CadModifier.Matrix(operation));
        var copy=Detached(source);
        // The copy is transformed while still detached, so Transform's snapshots skip owned data;
        // only then is it appended to the target owner.
        try{Transform(copy,operation,transaction,cancel);var owner=(BlockTableRecord)transaction.GetObject(targetOwner,OpenMode.ForWrite);cancel();owner.AppendEntity(copy);transaction.AddNewlyCreatedDBObject(copy,true);}
        catch{if(copy.ObjectId.IsNull)copy.Dispose();throw;}
        // A failure that leaves the copy unappended disposes it; once it has an ObjectId the
        // transaction owns it.
        Need(Exact(before,Capture(source,transaction,cancel)),"Point copy changed its retained original source.","NATIVE_POINT_SOURCE_CHANGED");
        // The copy must land in the requested owner at the position predicted from the source.
        CheckGeometry(copy,cancel);Need(copy.OwnerId==targetOwner&&SamePosition(copy.Position,expected),"Native Point copy has a different owner or position than requested.");
        return copy;
    }
    /// <summary>
    /// Owned is null for points without an ObjectId.
    /// </summary>
    private sealed record Snapshot(JsonElement Geometry,JsonElement Metadata,JsonElement Display,JsonElement? Owned);
}

internal static class CadPolylineTopologyEditor
{
    /// <summary>
    /// Operations outside these three types are not routed to Apply.
    /// </summary>
    internal static bool Handles(EditSpec operation)=>operation is PolylineGeometrySpec or PolylineCornersSpec or PolylineReverseSpec;
    private static PolylineShape Capture(Polyline polyline,Action cancel)
    {
        // The budget is charged per vertex while reading, so oversized polylines stop before the
        // whole shape is built.
        CadModifier.CheckGeometry(polyline,cancel);var vertices=new List<PolylineShapeVertex>();var budget=new CadContourBudget344(cancel);
        for(int index=0;index<polyline.NumberOfVertices;index++){cancel();Point2d point=polyline.GetPoint2dAt(index);var vertex=new PolylineShapeVertex(new Point2(point.X,point.Y),polyline.GetBulgeAt(index),polyline.GetStartWidthAt(index),polyline.GetEndWidthAt(index));budget.Add(vertex);vertices.Add(vertex);}
        var shape=new PolylineShape(polyline.Closed,vertices.ToArray());CadContourBudget344.Check(shape,cancel);PolylineTopologyGeometry.Validate(shape,cancel);return shape;
    }
    internal static void Apply(Polyline polyline,EditSpec edit,Action cancel)
    {
        // Edits that declare a workplane frame go entirely to the workplane editor and skip the
        // checks below.
        if(PolylineEditFrames431.Frame(edit)!=null){CadPolylineWorkplane431.Apply(polyline,edit,cancel);return;}
        var observed=Capture(polyline,cancel);
        PolylineShape expected=edit switch{PolylineGeometrySpec geometry=>geometry.ExpectedGeometry,PolylineCornersSpec corners=>corners.ExpectedGeometry,PolylineReverseSpec reverse=>reverse.ExpectedGeometry,_=>throw new InvalidOperationException()};
        // Optimistic check: the current shape must be equivalent to the caller's expected
        // geometry, which accounts for earlier edits in the same request.
        if(!PolylineTopologyGeometry.Equivalent(observed,expected,cancel))throw new DomainException("GEOMETRY_CHANGED","Polyline topology, positions, curvature or widths differ from expected_geometry after preceding edits.",false,null);
        PolylineShape desired=edit switch{PolylineGeometrySpec geometry=>geometry.Geometry,PolylineCornersSpec corners=>PolylineTopologyGeometry.Corners(observed,corners.Corners,cancel),PolylineReverseSpec=>PolylineTopologyGeometry.Reverse(observed,cancel),_=>throw new InvalidOperationException()};
        PolylineTopologyGeometry.Validate(desired,cancel);CadContourBudget344.Check(desired,cancel);
        // Resizing works at the end. For 5 stored vertices and 3 desired, indices 4 and 3 are
        // removed; for 2 stored and 4 desired, desired vertices 2 and 3 are appended.
        while(polyline.NumberOfVertices>desired.Vertices.Length){cancel();polyline.RemoveVertexAt(polyline.NumberOfVertices-1);}
        while(polyline.NumberOfVertices<desired.Vertices.Length){cancel();int index=polyline.NumberOfVertices;PolylineShapeVertex vertex=desired.Vertices[index];polyline.AddVertexAt(index,new Point2d(vertex.Position.X,vertex.Position.Y),vertex.Bulge,vertex.StartWidth,vertex.EndWidth);}
        // Every vertex is then rewritten, so reused vertices take the desired position, bulge and
        // widths.
        for(int index=0;index<desired.Vertices.Length;index++){cancel();PolylineShapeVertex vertex=desired.Vertices[index];polyline.SetPointAt(index,new Point2d(vertex.Position.X,vertex.Position.Y));polyline.SetBulgeAt(index,vertex.Bulge);polyline.SetStartWidthAt(index,vertex.StartWidth);polyline.SetEndWidthAt(index,vertex.EndWidth);}
        // Closed is set after the vertices are rewritten, and the polyline is read back to confirm
        // the setters kept the requested shape.
        polyline.Closed=desired.Closed;if(!PolylineTopologyGeometry.Equivalent(Capture(polyline,cancel),desired,cancel))throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Polyline setters did not retain requested topology/segments/widths.",false,null);
    }
}
