/*
 * Reads a native solid's volume, centroid, bounds and history flags into an anonymous result,
 * timing the read and checking cancellation before and after it.
 */
using System.Diagnostics;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static class SolidGeometryReader {
 public static object Read(Solid3d solid, CancellationToken cancellation) {
  // The exact type comparison rejects subclasses, not only unrelated types.
  if(solid.GetType()!=typeof(Solid3d))throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Only native Solid3d is supported; custom solid subclasses require a separate adapter.");
  cancellation.ThrowIfCancellationRequested();
  var sw=Stopwatch.StartNew();
  // An empty body leaves volume, centroid and bounds null instead of reading mass properties.
  var empty=solid.IsNull;double?volume=null;double[]? centroid=null;object? bounds=null;
  if(!empty){var m=solid.MassProperties;volume=Number(m.Volume);centroid=Point(m.Centroid);var e=solid.GeometricExtents;bounds=new{min=Point(e.MinPoint),max=Point(e.MaxPoint)};}
  var record=solid.RecordHistory;var show=solid.ShowHistory;
  cancellation.ThrowIfCancellationRequested();
  // The notice is set only when inspection took over 500 ms; otherwise it is null.
  return new{solid_kind="Solid3d",body_state=empty?"empty":"body",volume,centroid,bounds,volume_unit="drawing_units_cubed",record_history=record,show_history=show,history_scope="native_flags_only_feature_graph_not_exposed",inspection_duration_ms=sw.ElapsedMilliseconds,budget_notice=sw.ElapsedMilliseconds>500?"Inspection exceeded the former diagnostic budget; properties were read successfully.":null};
 }
 /// <summary>
 /// NaN or infinity aborts the whole read, including single point coordinates.
 /// </summary>
 static double Number(double n){if(!double.IsFinite(n))throw new DomainException("OBJECT_READ_FAILED","Non-finite native solid property.");return n;}
 static double[] Point(Point3d p){return new[]{Number(p.X),Number(p.Y),Number(p.Z)};}
}
