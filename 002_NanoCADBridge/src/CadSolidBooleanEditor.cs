/*
 * Runs a union, intersection or subtract on a target Solid3d, using detached clones of committed
 * tool solids so the tools stored in the drawing are never the operands. Apply validates the
 * target and each tool, snapshots the target's identity and display data and each tool's full
 * state, then applies the operation once per clone in handle order. Afterwards the target's
 * identity and display data and every source tool must compare equivalent to their snapshots. The
 * result is the target volume before and after, and the clones are disposed on every path,
 * including when an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadSolidBooleanEditor {
    /// <summary>
    /// The exact type comparison rejects subclasses of Solid3d, and solids with history recording
    /// or history display switched on are refused before their geometry is checked.
    /// </summary>
    internal static void CheckTool(Entity entity, Action cancel) {
        cancel();
        if (entity is not Solid3d solid || entity.GetType() != typeof(Solid3d)) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Boolean tools must be exact top-level native Solid3d shapes.", false);
        if (solid.RecordHistory || solid.ShowHistory) throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "Boolean tool shapes with enabled native history flags require their owning adapter.", false);
        CadSolidEditor.CheckGeometry(solid, cancel);
    }
    internal static (double OriginalVolume, double Volume) Apply(SolidBooleanEditSpec spec, Solid3d target, Func<string, Solid3d> readTool, Action cancel) {
        cancel();
        CadSolidEditor.CheckGeometry(target, cancel);
        BooleanOperationType operation = spec.Operator switch { "union" => BooleanOperationType.BoolUnite, "intersection" => BooleanOperationType.BoolIntersect, "subtract" => BooleanOperationType.BoolSubtract, _ => throw new DomainException("INVALID_ARGUMENT", "Unknown solid boolean operator.", false) };
        // Both values are taken before any mutation so the later comparison and the returned
        // original volume describe the untouched target.
        JsonElement before = Appearance(target); double originalVolume = target.MassProperties.Volume;
        var toolStates = new List<(string Handle, Solid3d Source, JsonElement State)>(); var clones = new List<Solid3d>();
        try {
            // A tool must have a non-null ObjectId, so it is a database-resident solid, while its
            // clone must have a null ObjectId, so the boolean consumes a detached copy. Each
            // tool's state is recorded before cloning for the change check that follows.
            foreach (var handle in spec.ToolHandles) { cancel(); var source = readTool(handle); CheckTool(source, cancel); if (source.ObjectId.IsNull) throw new DomainException("OUT_OF_SCOPE", "Read committed tool solids from the current document, not transient geometry.", false); toolStates.Add((handle, source, State(source))); var clone = (Solid3d)source.Clone(); clones.Add(clone); if (!clone.ObjectId.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "The native tool clone was not detached from its source.", false); CadSolidEditor.CheckGeometry(clone, cancel); }
            // Geometry is rechecked after every clone, so an intermediate empty or near-zero
            // result stops the sequence at once, for example an intersection with a disjoint tool.
            foreach (var clone in clones) { cancel(); target.BooleanOperation(operation, clone); CadSolidEditor.CheckGeometry(target, cancel); }
            if (!ModelParameterSnapshot.Equivalent(before, Appearance(target))) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Boolean editing changed the target identity or display properties.", false);
            // The failing tool's handle goes into the error payload so the caller can see which
            // source changed.
            foreach (var source in toolStates) { cancel(); if (!ModelParameterSnapshot.Equivalent(source.State, State(source.Source))) throw new DomainException("BOOLEAN_SOURCE_CHANGED", "A committed tool shape or its properties changed during boolean editing.", false, new { handle = source.Handle }); }
            return (originalVolume, target.MassProperties.Volume);
        } finally { foreach (var clone in clones) clone.Dispose(); }
    }
    /// <summary>
    /// Captures identity handles and display properties; RGB components are included only for
    /// by-colour colours and are null otherwise, and the Color object is disposed after reading.
    /// </summary>
    private static JsonElement Appearance(Solid3d solid) { using var color = solid.Color; return Wire.Element(new { handle = solid.ObjectId.ToString(), owner_handle = solid.OwnerId.ToString(), layer_handle = solid.LayerId.ToString(), linetype_handle = solid.LinetypeId.ToString(), color = new { ColorMethod = color.ColorMethod.ToString(), color.ColorIndex, rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null }, lineweight = (int)solid.LineWeight, solid.LinetypeScale, solid.Visible, solid.RecordHistory, solid.ShowHistory, has_fields = solid.HasFields }); }
    /// <summary>
    /// Adds volume, centroid and extents to the appearance so a geometric change to a tool is
    /// detected, not just a property change.
    /// </summary>
    private static JsonElement State(Solid3d solid) { var m = solid.MassProperties; var e = solid.GeometricExtents; return Wire.Element(new { appearance = Appearance(solid), volume = m.Volume, centroid = new[] { m.Centroid.X, m.Centroid.Y, m.Centroid.Z }, extents_min = new[] { e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z }, extents_max = new[] { e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z } }); }
}
