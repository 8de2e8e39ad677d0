/*
 * Builds a conservative axis-aligned box for an MInsert block array. It grows the entity's
 * reported geometric extents on every side by the total grid travel, scaled by an upper bound on
 * the block transform's stretch. TryExpand returns false on any unusable input, and Read turns
 * that into an exception.
 */
using NanoCAD.Contracts;
using System;
using System.Linq;
using ApplicationServices=Teigha.ApplicationServices;
using Colors=Teigha.Colors;
using DatabaseServices=Teigha.DatabaseServices;
using EntAdapter=NanoCADBridge.EntityAdapter;
using Geometry=Teigha.Geometry;
using Graphics=Teigha.GraphicsSystem;
using Runtime=Teigha.Runtime;
using System.Text.Json;
namespace NanoCADBridge;

internal static class CadMInsertBounds407 {
    internal const string Kind="conservative_minsert_spacing_envelope";
    internal const string Scope="reported_native_extents_expanded_by_absolute_grid_travel_and_maximum_of_owner_or_definition_space_scale";
    /// <summary>
    /// Min and max corners of the expanded box, copied from finite values only.
    /// </summary>
    internal readonly record struct Bounds(double MinX,double MinY,double MinZ,double MaxX,double MaxY,double MaxZ);
    /// <summary>
    /// Rejects non-finite or inverted extents, zero rows or columns, and non-finite spacing. The
    /// transformed unit axes give per-axis scales. After normalizing by the largest, sqrt of the
    /// largest row sum of absolute dot products bounds the maximum stretch, including under shear.
    /// For example, axes (1,0,0) and (1,1,0) give a maximum of 1.414, then sqrt(1.5) = 1.225, so
    /// the scale is 1.732. Scale is never below 1. With 3 rows at spacing 10, 2 columns at spacing
    /// -5 and scale 1, the extent is 25, applied to X, Y and Z alike.
    /// </summary>
    internal static bool TryExpand(DatabaseServices.MInsertBlock array,Geometry.Point3d reportedMin,Geometry.Point3d reportedMax,Action cancel,out Bounds bounds){ bounds=default; cancel(); if(!new[]{reportedMin.X,reportedMin.Y,reportedMin.Z,reportedMax.X,reportedMax.Y,reportedMax.Z}.All(double.IsFinite)||reportedMin.X>reportedMax.X||reportedMin.Y>reportedMax.Y||reportedMin.Z>reportedMax.Z) return false; var p=CadBlockArray384.Parameters(array); if(p.Rows==0||p.Columns==0||!double.IsFinite(p.RowSpacing)||!double.IsFinite(p.ColumnSpacing)) return false; var matrix=array.BlockTransform; var xAxis=Geometry.Vector3d.XAxis.TransformBy(matrix); var yAxis=Geometry.Vector3d.YAxis.TransformBy(matrix); var zAxis=Geometry.Vector3d.ZAxis.TransformBy(matrix); var actualX=xAxis.Length; var actualY=yAxis.Length; var actualZ=zAxis.Length; if(!double.IsFinite(actualX)||!double.IsFinite(actualY)||!double.IsFinite(actualZ)) return false; var definitionScale=Math.Max(actualX,Math.Max(actualY,actualZ)); if(definitionScale>0){ var ux=new Geometry.Vector3d(xAxis.X/definitionScale,xAxis.Y/definitionScale,xAxis.Z/definitionScale); var uy=new Geometry.Vector3d(yAxis.X/definitionScale,yAxis.Y/definitionScale,yAxis.Z/definitionScale); var uz=new Geometry.Vector3d(zAxis.X/definitionScale,zAxis.Y/definitionScale,zAxis.Z/definitionScale); var xy=Math.Abs(ux.DotProduct(uy));var xz=Math.Abs(ux.DotProduct(uz));var yz=Math.Abs(uy.DotProduct(uz)); definitionScale*=Math.Sqrt(Math.Max(ux.DotProduct(ux)+xy+xz,Math.Max(uy.DotProduct(uy)+xy+yz,uz.DotProduct(uz)+xz+yz))); } var scale=Math.Max(1.0,definitionScale); var extentX=((p.Rows-1)*Math.Abs(p.RowSpacing)+(p.Columns-1)*Math.Abs(p.ColumnSpacing))*scale; if(!double.IsFinite(extentX)) return false; var minX=reportedMin.X-extentX;var minY=reportedMin.Y-extentX;var maxX=reportedMax.X+extentX;var maxY=reportedMax.Y+extentX;var minZ=reportedMin.Z-extentX;var maxZ=reportedMax.Z+extentX; if(!new[]{minX,minY,minZ,maxX,maxY,maxZ}.All(double.IsFinite)) return false; bounds=new(minX,minY,minZ,maxX,maxY,maxZ); cancel(); return true; }
    /// <summary>
    /// Throws ARRAY_BOUNDS_UNAVAILABLE whenever TryExpand fails, so callers never receive the
    /// unexpanded seed extents in place of the whole grid.
    /// </summary>
    internal static DatabaseServices.Extents3d Read(DatabaseServices.MInsertBlock array,Action cancel){ cancel(); var reported=((DatabaseServices.Entity)array).GeometricExtents; if(!TryExpand(array,reported.MinPoint,reported.MaxPoint,cancel,out var bounds)) throw new DomainException("ARRAY_BOUNDS_UNAVAILABLE","Complete finite native MInsert count/spacing/transform envelope is unavailable; seed bounds are not presented as the whole grid."); return new(new(bounds.MinX,bounds.MinY,bounds.MinZ),new(bounds.MaxX,bounds.MaxY,bounds.MaxZ)); }
}
