/*
 * Produces a detached copy of a loft source. Anything other than a closed Spline goes to
 * CadContourBudget344.Detached. A closed Spline is rebuilt from its NURBS data as a new Spline,
 * which must have no id, no owner and a native object of its own.
 */
using NanoCAD.Contracts;
using GET=Teigha.DatabaseServices;
using GEO=Teigha.Geometry;
namespace NanoCADBridge;
internal static class CadLoftClosedSplineCopy441 {
internal static GET.Entity Detached(CadLoftSource409.State state,Action cancel){cancel();if(state.Source.GetType()!=typeof(GET.Spline)||!((GET.Spline)state.Source).Closed)return CadContourBudget344.Detached(state.Source);
var source=(GET.Spline)state.Source;var data=source.NurbsData;using var controls=data.GetControlPoints();var knots=data.GetKnots();var weights=data.GetWeights();cancel();
var copy=new GET.Spline(data.Degree,data.Rational,data.Closed,data.Periodic,controls,knots,weights,data.ControlPointTolerance,data.KnotTolerance);
if(copy.GetType()!=typeof(GET.Spline)||!copy.ObjectId.IsNull||!copy.OwnerId.IsNull||copy.UnmanagedObject==IntPtr.Zero||copy.UnmanagedObject==source.UnmanagedObject)throw new DomainException("UNSAFE_NATIVE_CLONE","The native closed-Spline input copy did not prove an exact independent detached root; an unsafe alias was not adopted or disposed.",false,null);
// If the last cancellation check throws, the new copy is disposed before the exception propagates.
try{cancel();return copy;}catch{copy.Dispose();throw;}}
}
