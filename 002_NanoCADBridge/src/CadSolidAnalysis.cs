/*
 * Answers solid-analysis requests about top-level Model Space Solid3d bodies named by handle,
 * reporting in WCS. Read resolves and validates every handle first. It then either runs native
 * interference on detached clones of the first two bodies or classifies a point against the first
 * body. Containment tries a conservative bounds exclusion before asking the body's B-rep. When the
 * native call fails it throws and infers nothing from the bounds.
 */
using System;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation; using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class CadSolidAnalysis
{
    internal static object Read(GeometryAnalysisArguments args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, System.Threading.CancellationToken cancellation)
    {
        // Handles are parsed as hexadecimal, so "1A" looks up handle 26. Each one must resolve to
        // an unerased object that is exactly Solid3d, not a subclass, and is owned by modelId.
        var bodies = new System.Collections.Generic.List<Solid3d>(); foreach (var handle in args.Read.Handles) { Check(); var value = ulong.Parse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); if (!state.Document.Database.TryGetObjectId(new Handle((long)value), out var id) || id.IsNull || !id.IsValid) throw new DomainException("OBJECT_NOT_FOUND", "Solid analysis handle was not found.", false, new { handle }); if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "Solid analysis source has been erased.", false, new { handle }); if (transaction.GetObject(id, OpenMode.ForRead) is not Solid3d body || body.GetType() != typeof(Solid3d) || body.OwnerId != modelId) throw new DomainException("OUT_OF_SCOPE", "Solid analysis requires exact top-level native Model Space Solid3d shapes.", false, new { handle }); CadSolidEditor.CheckGeometry(body, Check); bodies.Add(body); }
        // Units report the drawing's Insunits name together with its numeric value.
        var units = new { name = state.Document.Database.Insunits.ToString(), value = (int)state.Document.Database.Insunits };
        // Interference reads the first two bodies, so the request needs at least two handles.
        // Clones are compared, so the native check never works on the database objects. The result
        // states that it measures neither clearance nor tangential contact.
        if (args.Mode == "solid_interference") { using var first = (Solid3d)bodies[0].Clone(); using var second = (Solid3d)bodies[1].Clone(); if (first.ObjectId != ObjectId.Null || second.ObjectId != ObjectId.Null) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Solid interference requires detached native shape copies.", false); Check(); var interferes = first.CheckInterference(second); Check(); return new { mode = args.Mode, coordinate_system = "WCS", units, solver = "native_solid_check_interference", first = E(bodies[0]), second = E(bodies[1]), interference = interferes, distance_evaluated = false, contact_evaluated = false, warning = "This result detects solid interference. A false result does not establish positive clearance or classify tangential contact." }; }
        if (args.Mode != "solid_containment") throw new DomainException("INVALID_ARGUMENT", "Unknown solid analysis mode.", false);
        // Containment reads only the first body and relies on args.Point being present.
        var point = args.Point!;
        var extents = bodies[0].GeometricExtents; bool? insideBounds = null; string? nativeLabel = null;
        // A point outside the first body's extents is reported as outside without opening the
        // B-rep; otherwise the native classification decides.
        var containment = NanoCAD.Contracts.PointContainment.OutsideNativeBounds(point, [extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z], [extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z]) ? ("outside", "conservative_native_bounds_exclusion") : NativeContainment();
        // native_classification and container_available stay null when the bounds exclusion
        // decided the result.
        return new { mode = args.Mode, coordinate_system = "WCS", units, solver = "native_bounds_and_body_brep", body = E(bodies[0]), point, classification = containment.Item1, method = containment.Item2, native_classification = nativeLabel, container_available = insideBounds, tolerance_policy = "native_kernel_with_conservative_bounds_exclusion" };
        // Runs between native calls so a cancelled request stops before its next costly step.
        void Check() => cancellation.ThrowIfCancellationRequested();
        EntityRef E(Solid3d body) => new(instance, state.Id, Validation.NormalizeHandle(body.Handle.ToString()));
        // Maps the native label to inside, outside or boundary and throws on any other label
        // instead of guessing.
        ValueTuple<string, string> NativeContainment()
        {
            // container_available records whether the native call returned a non-null containment
            // result. A native error becomes NATIVE_SOLID_CONTAINMENT_UNAVAILABLE carrying the
            // native status.
            try { using var brep = new Brep(bodies[0]); if (brep.IsNull) throw new DomainException("OBJECT_READ_FAILED", "Native body B-rep is unavailable.", false); Check(); using var result = brep.GetPointContainment(new Teigha.Geometry.Point3d(point[0], point[1], point[2]), out var native); Check(); nativeLabel = native.ToString(); insideBounds = result != null && !result.IsNull; return nativeLabel switch { "Inside" => ("inside", "native_body_brep_point_containment"), "Outside" => ("outside", "native_body_brep_point_containment"), "OnBoundary" => ("boundary", "native_body_brep_point_containment"), _ => throw new DomainException("NATIVE_CONTAINMENT_MISMATCH", "Native solid containment returned an unclassified point.", false, new { label = nativeLabel }) }; }
            catch (Teigha.Runtime.Exception error) { throw new DomainException("NATIVE_SOLID_CONTAINMENT_UNAVAILABLE", "Native whole-body point containment could not classify this body and point; no classification is inferred from its bounds.", false, new { body = E(bodies[0]), point, nativeStatus = error.ErrorStatus.ToString(), method = "whole_body_brep_classification" }); }
        }
    }
}
