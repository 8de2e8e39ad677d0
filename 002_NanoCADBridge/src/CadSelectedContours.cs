/*
 * Checks selected curve contours for hatching: it measures supported curves, tests whether a set
 * of curves forms one closed region, and builds ordered hatch boundary groups with the outer loop
 * first. HatchBoundary consumes component roles and loop orders supplied by the caller. It
 * validates the result through CadAssociativeHatch.BoundaryGeometry and reports an "unavailable"
 * status when that call raises one of four listed geometry error codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NanoCAD.Contracts;
namespace NanoCADBridge;
static partial class CadSelectedContours{
/// <summary>
/// Distance tolerance for matching endpoints; the region perimeter check scales it by the number of
/// curves.
/// </summary>
const double Tol=1e-7;
static double[] P(Teigha.Geometry.Point3d p)=>new[]{p.X,p.Y,p.Z};
static double Length(Teigha.DatabaseServices.Curve curve)=>curve switch{Teigha.DatabaseServices.Line l=>l.Length,Teigha.DatabaseServices.Arc a=>a.Length,Teigha.DatabaseServices.Circle c=>c.Circumference,Teigha.DatabaseServices.Polyline p=>p.Length,_=>throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Expected a finite Line, Arc, Circle or Polyline.")};
/// <summary>
/// An undetermined or unordered component, or any island, stops at the first such index; after
/// that, exactly one "outer" role is required.
/// </summary>
static object HatchBoundary(SelectedContours.Component[]groups,string[]roles,HashSet<string>[]issues,Dictionary<string,Teigha.DatabaseServices.Curve>curves,Action check){for(int i=0;i<groups.Length;i++)if(roles[i]=="undetermined"||groups[i].order==null)return new{status="unavailable",component=i,handles=groups[i].handles,reason="Could not establish a simple closed loop and its nesting.",geometryStatus=groups[i].status,issues=issues[i].OrderBy(issue=>issue,StringComparer.Ordinal).ToArray()};else if(roles[i]=="island")return new{status="unavailable",component=i,handles=groups[i].handles,reason="The selected Hatch boundary groups do not support nested islands."};if(roles.Count(role=>role=="outer")!=1)return new{status="unavailable",reason="Select one outer loop and its strictly enclosed holes."};
// Stable sort puts the outer group first and keeps the other groups in their original order; each
// group lists handles in loop order.
var outer=Array.IndexOf(roles,"outer");var component=Enumerable.Range(0,groups.Length).OrderBy(i=>i==outer?0:1).Select(i=>groups[i].order.Select(step=>step.handle).ToArray()).ToArray();try{CadAssociativeHatch.BoundaryGeometry(component.Select(group=>group.Select(h=>(Teigha.DatabaseServices.Entity)curves[h]).ToArray()).ToArray(),check);return new{status="ordered",boundary_groups=component};}catch(DomainException ex) when(ex.Error.code is "INVALID_GEOMETRY" or "INVALID_HATCH_TOPOLOGY" or "UNSUPPORTED_HATCH_BOUNDARY" or "NATIVE_HATCH_TOPOLOGY_MISMATCH"){return new{status="unavailable",reason=ex.Message};}}
static Teigha.DatabaseServices.Region? LoopRegion(IEnumerable<Teigha.DatabaseServices.Curve>curves,Action check){
// Clones are passed to CreateFromCurves, so the caller's curves are not changed; expected is the
// summed length of the curves.
using var collection=new Teigha.DatabaseServices.DBObjectCollection();try{double expected=0;foreach(var curve in curves){check();collection.Add((Teigha.DatabaseServices.Curve)curve.Clone());expected+=Length(curve);}using var regions=Teigha.DatabaseServices.Region.CreateFromCurves(collection);
// Accepts only a single region with no database id and finite positive area, whose perimeter is
// within tolerance of expected, e.g. 4 curves totalling 10 allow a difference of 4e-7 plus 1e-11.
try{return regions.Count==1 && regions[0] is Teigha.DatabaseServices.Region r && r.ObjectId.IsNull && !r.IsNull && double.IsFinite(r.Area) && r.Area>0 && !(Math.Abs(r.Perimeter-expected)>Tol*collection.Count+1e-12*expected)? (Teigha.DatabaseServices.Region)r.Clone():null;}finally{foreach(object region in regions)((Teigha.DatabaseServices.DBObject)region).Dispose();} }finally{foreach(object child in collection)((Teigha.DatabaseServices.DBObject)child).Dispose();}}
sealed record Piece(string Handle,int Segment,Teigha.DatabaseServices.Curve Curve,Teigha.DatabaseServices.Extents3d Bounds);
/// <summary>
/// Closed curves never match, since they have no free endpoints.
/// </summary>
internal static bool HasEndpointAt(Teigha.DatabaseServices.Curve c,Teigha.Geometry.Point3d p)=>!c.Closed && (c.StartPoint.DistanceTo(p)<=Tol||c.EndPoint.DistanceTo(p)<=Tol);
}
