/*
 * Resolves the source face and optional sweep path for an independent face-profile solid, and
 * snapshots source entities so that creation can be shown to leave them unchanged. Capture builds
 * a State from a caller-supplied shape element, such as one from SolidShape or CurveShape, plus
 * identity and display data read from the entity. Verify compares a before and after State.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadSolidFaceProfileCreator390
{
    /// <summary>
    /// Guard helper: throws a DomainException with the given code and message when the condition is
    /// false, and does nothing otherwise.
    /// </summary>
    private static void Need(bool ok, string code, string text)
    {
        if (!ok)
        {
            throw new DomainException(code, text);
        }
    }

    /// <summary>
    /// A null id maps to null, so a missing owner, layer or extension dictionary serializes as null
    /// rather than as a handle string.
    /// </summary>
    private static string Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    private static JsonElement Topology(
        Solid3d source,
        EntityRef reference,
        Action cancel)
    {
        // The reader gets CancellationToken.None, so cancellation here relies only on the cancel
        // callback.
        return Wire.Element(SolidTopologyReader.Capture(source, reference, CancellationToken.None, cancel));
    }

    internal static ObjectId[] Resolve(
        FaceProfileSolidSpec390 spec,
        Database db,
        Transaction tx,
        ObjectId model,
        EntityRef reference,
        Action cancel)
    {
        var face = CadStructureWriter.Find(db, spec.ProfileFace.Handle);
        // The `as Entity` cast turns a non-entity object into null, so it is rejected with
        // UNSUPPORTED_ENTITY_TYPE instead of failing with a cast exception.
        var faceEntity = tx.GetObject(face, OpenMode.ForRead) as Entity;
        if (faceEntity is null)
        {
            throw new DomainException(
                "UNSUPPORTED_ENTITY_TYPE",
                "A face profile requires a native source body.");
        }

        CheckSource(faceEntity, db, model, reference, spec.ProfileFace, cancel);
        // Without a path handle the result holds only the face id; with one it holds the face and
        // then the path, in that order.
        if (spec.PathHandle is null)
        {
            return new[] { face };
        }

        var path = CadStructureWriter.Find(db, spec.PathHandle);
        var pathEntity = tx.GetObject(path, OpenMode.ForRead) as Entity;
        if (pathEntity is null)
        {
            throw new DomainException(
                "UNSUPPORTED_ENTITY_TYPE",
                "A face-profile sweep requires a native path curve.");
        }

        var pathRef = CadSolidFacePath389.CheckPath(
            pathEntity,
            db,
            model,
            cancel,
            "Face extrusion");
        // The path must still match the token supplied in the spec, so a path that has changed
        // since the token was issued is rejected.
        CadRetainedSolidPath392.RequireCurrentToken(pathRef, spec.PathToken, cancel);
        return new[] { face, path };
    }

    private static JsonElement SolidShape(
        Solid3d source,
        EntityRef reference,
        Action cancel)
    {
        var topology = Topology(source, reference, cancel);
        // Cancellation is checked again after the topology capture, before mass properties and
        // extents are read.
        cancel();
        var mass = source.MassProperties;
        var extents = source.GeometricExtents;
        // Only the topology's snapshot token is kept, not the full topology; GetProperty throws if
        // the captured element lacks snapshot_token.
        return Wire.Element(new
        {
            topology_snapshot = topology.GetProperty("snapshot_token").GetString(),
            mass_volume = mass.Volume,
            mass_centroid = new[] { mass.Centroid.X, mass.Centroid.Y, mass.Centroid.Z },
            extents_min = new[] { extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z },
            extents_max = new[] { extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z },
            history_recording = source.RecordHistory,
            history_visible = source.ShowHistory,
        });
    }

    private static JsonElement CurveShape(Curve source, Action cancel)
    {
        return CadRetainedSolidPath392.StableShape(source, cancel);
    }

    private static State Capture(Entity source, JsonElement shape, Action cancel)
    {
        cancel();
        // A shared size budget: each reactor id and xdata part is added as it is read, and the
        // assembled state is checked once at the end.
        var budget = new CadContourBudget344(
            cancel,
            8388608L);
        using var xdata = source.XData;
        using var reactors = source.GetPersistentReactorIds();
        var reactorIds = new List<string>();
        foreach (ObjectId reactorId in reactors)
        {
            cancel();
            var reactor = Id(reactorId);
            budget.Add(reactor);
            reactorIds.Add(reactor);
        }

        var metadata = Wire.Element(new
        {
            native_id = Id(source.ObjectId),
            owner_id = Id(source.OwnerId),
            dxf_type = source.GetType().FullName,
            has_fields = source.HasFields,
            extension_id = Id(source.ExtensionDictionary),
            xdata = xdata is null
                ? null
                : NativeOwnedMetadata.Buffer(
                    xdata,
                    cancel,
                    budget.Add,
                    "buffer"),
            reactor_native_ids = reactorIds,
        });
        var display = Wire.Element(new
        {
            layer_native_id = Id(source.LayerId),
            entity = EntityAdapter.StoredProperties(source),
        });
        CadContourBudget344.Check(new { shape, metadata, display }, cancel);
        // HasExtension records whether an extension dictionary exists; Verify does not compare it.
        return new State(
            shape,
            metadata,
            display,
            !source.ExtensionDictionary.IsNull);
    }

    private static void Verify(State before, State after)
    {
        // The shape, metadata and display must all be equivalent; any difference in one of them
        // raises NATIVE_FACE_PROFILE_SOURCE_CHANGED.
        Need(ModelParameterSnapshot.Equivalent(before.Shape, after.Shape)
            && ModelParameterSnapshot.Equivalent(before.Metadata, after.Metadata)
            && ModelParameterSnapshot.Equivalent(before.Display, after.Display),
            "NATIVE_FACE_PROFILE_SOURCE_CHANGED",
            "Native independent face-profile creation changed an original source's observed geometry, identity, appearance or root data.");
    }

    private sealed record State(
        JsonElement Shape,
        JsonElement Metadata,
        JsonElement Display,
        bool HasExtension);
}
