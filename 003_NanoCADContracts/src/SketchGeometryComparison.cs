/*
 * Decides whether two JSON geometry descriptions denote the same 3D line or circular arc within
 * tolerance, ignoring the direction of traversal. Lines match endpoint to endpoint in either
 * order. Arcs need radian units, a matching radius and center, parallel or opposite normals, an
 * equal sweep and then matching sample points. Malformed or missing properties yield false instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class SketchGeometryComparison {
  public static bool Same(JsonElement a, JsonElement b) {
    try {
      var kind = a.GetProperty("kind").GetString();
      if (kind != b.GetProperty("kind").GetString()) return false;
      if (kind == "line") return Near(Point(a, "start"), Point(b, "start")) && Near(Point(a, "end"), Point(b, "end")) ||
        Near(Point(a, "start"), Point(b, "end")) && Near(Point(a, "end"), Point(b, "start"));
      if (kind is not "circular_arc" || a.GetProperty("angle_unit").GetString() != "radians" || b.GetProperty("angle_unit").GetString() != "radians") return false;
      var r = a.GetProperty("radius").GetDouble(); var s = b.GetProperty("radius").GetDouble();
      // The radius tolerance grows with size: radius 5000 gives 5e-7, while anything up to 1000
      // stays at 1e-7.
      var tol = Math.Max(1e-7, Math.Max(r, s)*1e-10);
      if (!double.IsFinite(r)||!double.IsFinite(s)||r<=0||s<=0||Math.Abs(r-s)>tol ||
        !Near(Point(a,"center"),Point(b,"center"))) return false;
      var normalA=Point(a,"normal"); var normalB=Point(b,"normal");
      var referenceA=Point(a,"reference_direction"); var referenceB=Point(b,"reference_direction");
      if(!UnitAndDes(normalA,referenceA)||!UnitAndDes(normalB,referenceB)||
        Math.Abs(Math.Abs(Dot(normalA,normalB))-1)>1e-9) return false;
      var arc=Sweep(a); var other=Sweep(b);
      if(!double.IsFinite(arc)||!double.IsFinite(other)||Math.Abs(arc-other)>1e-9) return false;
      // Full circles with the same plane, center and radius are equal regardless of start angle.
      if(Math.Abs(arc-2*Math.PI)<1e-9) return true;
      // The midpoint separates the two halves of a circle that share endpoints when both sweeps
      // are π, and the endpoints may match in reversed order.
      return Near(Sample(a,.5,arc),Sample(b,.5,other),tol) &&
        ((Near(Sample(a,0,arc),Sample(b,0,other),tol)&&Near(Sample(a,1,arc),Sample(b,1,other),tol))||
        (Near(Sample(a,0,arc),Sample(b,1,other),tol)&&Near(Sample(a,1,arc),Sample(b,0,other),tol)));
    } catch (Exception e) when(e is InvalidOperationException or KeyNotFoundException or FormatException) { return false; }
    // Wraps a negative difference by 2π (0 to -π/2 gives 3π/2) and snaps a full turn to 2π. A zero
    // or over-full sweep returns NaN so that the caller rejects it.
    static double Sweep(JsonElement r) { var value=r.GetProperty("end_angle").GetDouble()-r.GetProperty("start_angle").GetDouble();
      if(!double.IsFinite(value)||Math.Abs(value)<1e-10||Math.Abs(value)>2*Math.PI+1e-9) return double.NaN;
      if(Math.Abs(Math.Abs(value)-2*Math.PI)<1e-9) return 2*Math.PI;
      return value<0?value+2*Math.PI:value; } }

  internal static double[] Point(JsonElement g,string k)=>[.. g.GetProperty(k).EnumerateArray().Select(v=>v.GetDouble())];
  internal static bool Near(double[] x,double[] y,double tol=1e-7)=>x.Length==3&&y.Length==3&&x.Zip(y).All(p=>double.IsFinite(p.First)&&double.IsFinite(p.Second)&&Math.Abs(p.First-p.Second)<=tol);
  internal static double Dot(double[] x,double[] y)=>x.Zip(y).Sum(v=>v.First*v.Second);
  internal static bool UnitAndDes(double[] n,double[] x)=>n.Length==3&&x.Length==3&&n.Concat(x).All(double.IsFinite)&&Math.Abs(Dot(n,n)-1)<1e-9&&Math.Abs(Dot(x,x)-1)<1e-9&&Math.Abs(Dot(n,x))<1e-9;
  internal static double[] Sample(JsonElement g,double fraction,double sweep) {
    var c=Point(g,"center"); var n=Point(g,"normal"); var x=Point(g,"reference_direction");
    // y is the normal crossed with the reference direction, which completes the in-plane axes; the
    // sample lies at start_angle plus the given fraction of the sweep.
    var y=new[]{n[1]*x[2]-n[2]*x[1],n[2]*x[0]-n[0]*x[2],n[0]*x[1]-n[1]*x[0]};
    var angle=g.GetProperty("start_angle").GetDouble()+fraction*sweep; var r=g.GetProperty("radius").GetDouble();
    return [..Enumerable.Range(0,3).Select(i=>c[i]+r*(x[i]*Math.Cos(angle)+y[i]*Math.Sin(angle)))]; }
}
