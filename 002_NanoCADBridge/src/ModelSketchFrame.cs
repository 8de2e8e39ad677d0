/*
 * Ties a planar sketch's coordinate system to two straight native edges. References turns the
 * edges into geometry parameters: the origin comes from the first edge and the axis from the
 * midpoint of the second. Preflight only asks the sketch to accept those edge references directly.
 * Apply instead creates an associative work point and work axis, orders them into the part history
 * ahead of the sketch, and then binds the sketch to them. Every failed check throws
 * DomainException with code INVALID_SKETCH_REFERENCE.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NanoCADBridge;

internal static class ModelSketchFrame
{
	private static void Need(bool ok, string message)
	{
		if (!ok) throw new DomainException("INVALID_SKETCH_REFERENCE", message);
	}

	private static (McGeomParam First, McGeomParam Second) References(
		McObjectId first,
		McObjectId second,
		JsonElement d)
	{
		using var firstEdge = Service.GetFEVGeometry(first);
		using var secondEdge = Service.GetFEVGeometry(second);
		using var firstLine = firstEdge?.LineSeg;
		using var secondLine = secondEdge?.LineSeg;
		Need(firstLine is not null && secondLine is not null, "Frame references require current straight native edges.");
		// "start" and "end" pick those endpoints. Any other string, or a JSON null, picks the
		// midpoint. A missing property throws.
		var origin = d.GetProperty("origin_point").GetString() switch
		{
			"start" => firstLine.StartPoint,
			"end" => firstLine.EndPoint,
			_ => firstLine.MidPoint
		};
		var a = new McGeomParam();
		a.Init(first, origin);
		var b = new McGeomParam();
		b.Init(second, secondLine.MidPoint);
		// Confirms that each parameter initialised and stayed bound to the object it was requested
		// for.
		Need(!a.IsNull && a.ID == first && !b.IsNull && b.ID == second, "Native frame references are unavailable.");
		return (a, b);
	}

	internal static void Preflight(PlanarSketch sketch, McObjectId first, McObjectId second, JsonElement d)
	{
		var r = References(first, second, d);
		Need(
			sketch.SetAssocCoordSystem(r.First, r.Second, new McGeomParam(), d.GetProperty("axis_is_x").GetBoolean(), d.GetProperty("reverse_axis").GetBoolean(), true),
			"Native sketch rejects these references: select independent upstream edges belonging to the same part and an axis projected into its plane.");
	}

	internal static void Apply(PlanarSketch sketch, McObjectId first, McObjectId second, JsonElement d, HashSet<McObjectId> created)
	{
		var r = References(first, second, d);
		// Captured before the new objects exist. The point is then ordered against it, the axis
		// against the point, and the sketch against the axis, which chains all three into the
		// history.
		var before = sketch.OrderObjBefore;
		var point = new WorkPoint();
		McObjectManager.Add2Document(point.DbObject);
		// Ids are recorded immediately after insertion, before any check can throw, so the
		// caller's set holds them even on failure.
		created.Add(point.ID);
		Need(point.SetDefinition(WPTDefinitionType.wptByObjectsAndUV, new[] { r.First }), "Associative work point was rejected.");
		Need(point.SetOrderObjBefore(before, false), "Work point could not enter the part history.");
		var axis = new WorkAxis();
		McObjectManager.Add2Document(axis.DbObject);
		created.Add(axis.ID);
		Need(axis.SetDefinition(WADefinitionType.waByObjectsAndUV, new[] { r.Second }), "Associative work axis was rejected.");
		Need(axis.SetOrderObjBefore(point.ID, false), "Work axis could not enter the part history.");
		Need(sketch.SetOrderObjBefore(axis.ID, false), "Sketch order could not retain its new references.");
		point.DbEntity.Update();
		axis.DbEntity.Update();
		// Refreshes the document before the point's position and the axis line are read back as
		// the new references.
		McObjectManager.UpdateAll();
		var coordinateReference = new McGeomParam();
		coordinateReference.Init(point.ID, point.Position);
		using var axisLine = axis.PositionAsLineSeg;
		var axisReference = new McGeomParam();
		axisReference.Init(axis.ID, axisLine.MidPoint);
		Need(
			!coordinateReference.IsNull && !axisReference.IsNull && sketch.SetAssocCoordSystem(coordinateReference, axisReference, new McGeomParam(), d.GetProperty("axis_is_x").GetBoolean(), d.GetProperty("reverse_axis").GetBoolean(), false),
			"Sketch did not accept the associative point and axis.");
		sketch.DbEntity.Update();
		McObjectManager.UpdateAll();
		// Final check that the sketch now depends on both new objects, not on the original edges
		// alone.
		var dependencies = sketch.GetDependsOn(false, false);
		Need(dependencies is not null && dependencies.Contains(point.ID) && dependencies.Contains(axis.ID), "Sketch did not retain both frame dependencies.");
	}
}
