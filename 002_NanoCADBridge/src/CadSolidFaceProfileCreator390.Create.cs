using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadSolidFaceProfileCreator390
{
    /// <summary>
    /// The source must be a live exact Solid3d directly in model space whose current topology
    /// token is the caller's, and the selected face must be a planar face of that snapshot.
    /// </summary>
    private static void CheckSource(
        Entity source,
        Database db,
        ObjectId model,
        EntityRef reference,
        SolidFaceProfile390 profile,
        Action cancel)
    {
        cancel();
        Need(source.GetType() == typeof(Solid3d), "UNSUPPORTED_ENTITY_TYPE", "A face profile requires a native source body.");
        Need(!source.ObjectId.IsNull && source.Database == db && !source.IsErased && source.OwnerId == model,
            "OUT_OF_SCOPE", "The face-profile source body must be live and directly in model space of this document.");
        var topology = Topology((Solid3d)source, reference, cancel);
        Need(topology.GetProperty("snapshot_token").GetString() == profile.TopologyToken,
            "STALE_TOPOLOGY", "Read the changed body topology before selecting its profile face.");
        var face = topology.GetProperty("faces").EnumerateArray()
            .FirstOrDefault(item => item.GetProperty("native_id").GetString() == profile.NativeId);
        // FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined, so
        // a missing face fails here.
        Need(face.ValueKind == JsonValueKind.Object, "SUBENTITY_NOT_FOUND", "The profile face does not belong to this body snapshot.");
        Need(face.GetProperty("bounds_kind").GetString() == "planar_boundary", "INVALID_GEOMETRY", "The profile face must be planar.");
    }

    /// <summary>
    /// Builds a region from the selected planar face's loops, then extrudes, revolves or sweeps it
    /// into a new solid. The source body and any path keep their observed state, checked after
    /// the kernel call.
    /// </summary>
    internal static Entity Create(
        FaceProfileSolidSpec390 spec,
        ObjectId[] sources,
        Transaction tr,
        EntityRef reference,
        Action cancel,
        List<string> warnings)
    {
        // sources[0] is the body, and sources[1] is read only for a sweep. The body's own database
        // and owner become the scope that the path must share.
        var body = (Solid3d)tr.GetObject(sources[0], OpenMode.ForRead);
        CheckSource(body, body.Database, body.OwnerId, reference, spec.ProfileFace, cancel);
        // This snapshot is taken before the kernel call and compared against one taken after it.
        var before = Capture(body, SolidShape(body, reference, cancel), cancel);
        Curve? path = null;
        CadSolidFacePath389.State? pathBefore = null;
        if (spec.Kind == "sweep")
        {
            path = CadSolidFacePath389.CheckPath((Entity)tr.GetObject(sources[1], OpenMode.ForRead), body.Database, body.OwnerId, cancel, "Face sweep");
            CadRetainedSolidPath392.RequireCurrentToken(path, spec.PathToken, cancel);
            pathBefore = CadSolidFacePath389.Capture(path, cancel);
        }

        using var region = Profile(body, spec.ProfileFace.NativeId, cancel);
        var solid = new Solid3d();
        try
        {
            // The new solid is created with history recording off.
            solid.RecordHistory = false;
            cancel();
            switch (spec.Kind)
            {
                case "extrusion":
                {
                    using var options = new SweepOptions { DraftAngle = spec.Angle };
                    solid.CreateExtrudedSolid(region, new Vector3d(spec.Vector.X, spec.Vector.Y, spec.Vector.Z), options);
                    break;
                }
                case "revolve":
                {
                    using var options = new RevolveOptions();
                    // Angle and StartAngle are passed to the kernel unchanged.
                    solid.CreateRevolvedSolid(region, new Point3d(spec.Origin.X, spec.Origin.Y, spec.Origin.Z),
                        new Vector3d(spec.Vector.X, spec.Vector.Y, spec.Vector.Z), spec.Angle, spec.StartAngle, options);
                    break;
                }
                default:
                {
                    // The kernel sweeps along a detached copy, so the original path stays read-only.
                    using var copy = (Curve)CadContourBudget344.Detached(path!);
                    CadCurveCopyGeometry417.Require(pathBefore!.Shape, CurveShape(copy, cancel), path!.GetType() == typeof(Spline) && copy.GetType() == typeof(Spline),
                        ModelParameterSnapshot.Equivalent, "NATIVE_PATH_CLONE_MISMATCH", "The detached native path copy does not retain its complete observed source geometry.", "face_profile_path", cancel, warnings);
                    using var options = new SweepOptions
                    {
                        BasePoint = new Point3d(spec.BasePoint.X, spec.BasePoint.Y, spec.BasePoint.Z),
                        Align = spec.Align, Bank = spec.Bank, TwistAngle = spec.Twist, ScaleFactor = spec.Scale,
                    };
                    solid.CreateSweptSolid(region, copy, options);
                    break;
                }
            }
            // Any finite volume above zero passes here, unlike the 1e-12 floor in
            // CadSolidEditor.CheckGeometry.
            Need(!solid.IsNull && double.IsFinite(solid.MassProperties.Volume) && solid.MassProperties.Volume > 0,
                "EMPTY_SOLID_RESULT", "Kernel returned an empty face-profile solid; nothing appended.");
            // If the source body changed, this throws and the catch block disposes the new solid.
            Verify(before, Capture(body, SolidShape(body, reference, cancel), cancel));
            if (path is not null)
            {
                var after = CadSolidFacePath389.Capture(path, cancel);
                Need(ModelParameterSnapshot.Equivalent(pathBefore!.Shape, after.Shape)
                    && ModelParameterSnapshot.Equivalent(pathBefore.Metadata, after.Metadata)
                    && ModelParameterSnapshot.Equivalent(pathBefore.Display, after.Display),
                    "NATIVE_PATH_SOURCE_CHANGED", "Native face-profile sweep changed the retained original path.");
                if (pathBefore.HasExtension) warnings?.Add(CadSolidFacePath389.PrivateDataWarning);
            }
            // The solid is not appended here; the caller takes ownership of it.
            return solid;
        }
        catch
        {
            solid.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The face's boundary edges become detached curves, joined into one region; the curves are
    /// released once the region exists.
    /// </summary>
    private static Region Profile(Solid3d body, string nativeId, Action cancel)
    {
        using var curves = new DBObjectCollection();
        try
        {
            using (var brep = new Brep(body))
            {
                foreach (var face in brep.Faces)
                {
                    cancel();
                    using (face)
                    {
                        // Faces are matched by the decimal string of their subentity index, the
                        // same form as native_id.
                        if (face.SubentityPath.SubentId.IndexPtr.ToInt64().ToString(CultureInfo.InvariantCulture) != nativeId) continue;
                        foreach (var loop in face.Loops)
                            using (loop)
                                foreach (var edge in loop.Edges)
                                    using (edge)
                                    {
                                        cancel();
                                        // A closed arc becomes a Circle. Otherwise the start and
                                        // end angles are measured from the arc's reference vector
                                        // around its normal.
                                        curves.Add(edge.Curve switch
                                        {
                                            LineSegment3d line => new Line(line.StartPoint, line.EndPoint),
                                            CircularArc3d arc when arc.IsClosed() => new Circle(arc.Center, arc.Normal, arc.Radius),
                                            CircularArc3d arc => new Arc(arc.Center, arc.Normal, arc.Radius,
                                                arc.ReferenceVector.GetAngleTo(arc.StartPoint - arc.Center, arc.Normal),
                                                arc.ReferenceVector.GetAngleTo(arc.EndPoint - arc.Center, arc.Normal)),
                                            _ => throw new DomainException("UNSUPPORTED_GEOMETRY", "The profile face has a boundary edge this adapter cannot copy.", false),
                                        });
                                    }
                    }
                }
            }
            // Zero curves means no face in the current body has this native id.
            Need(curves.Count > 0, "SUBENTITY_NOT_FOUND", "The profile face has no boundary in the current body.");
            var regions = Region.CreateFromCurves(curves);
            // A face with an inner loop yields more than one region and is rejected here.
            Need(regions.Count == 1, "INVALID_GEOMETRY", "The profile face boundary did not form exactly one region.");
            return (Region)regions[0];
        }
        finally
        {
            // The curves are temporary and are disposed even when region creation throws.
            foreach (DBObject curve in curves) curve.Dispose();
        }
    }
}
