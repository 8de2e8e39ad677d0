/*
 * Validates and transforms point cloud insertions using a rigid placement matrix. Placement
 * decides which edits take this path. CheckSource confirms that the entity is a point cloud
 * insertion whose definition lives in the same drawing. Apply transforms the entity and then
 * re-reads its identity fields to prove that the native transform left them unchanged. Both
 * CheckSource and Apply call the cancel callback between their native steps.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadPointCloudPlacement
{
    /// <summary>
    /// Only Move and Rotate edits without a workplane qualify, along with PointCloudPlacementSpec.
    /// A Move or Rotate that carries a workplane returns false, as does every other edit type.
    /// </summary>
    internal static bool Placement(EditSpec edit) =>
        edit is MoveSpec { Workplane: null } or RotateSpec { Workplane: null } or
            PointCloudPlacementSpec;

    internal static void CheckSource(Entity entity, Transaction tr, System.Action cancel)
    {
        cancel();
        using var insertion = HostMgd.PointClouds.PointCloudBridgeMdg
            .asPointCloudInsertionByEntity(entity.UnmanagedObject,
                HostMgd.PointClouds.OpenModeMdg.OpenForRead);
        if (insertion == null || insertion.ObjectId != entity.ObjectId)
            throw new DomainException("OBJECT_IDENTITY_MISMATCH",
                "Point cloud insertion wrapper identity mismatch.");
        var id = insertion.PointCloudDefinitionID;
        if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased ||
            id.Database != entity.Database)
            throw new DomainException("OBJECT_IDENTITY_MISMATCH",
                "Point cloud definition is unavailable in this drawing.");
        // Opening the definition through the transaction makes resolving it part of the check, not
        // just inspecting its ObjectId flags.
        _ = tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>
    /// A PointCloudPlacementSpec supplies its own transform. Move and Rotate edits are converted by
    /// the shared modifier matrix.
    /// </summary>
    internal static Matrix3d Matrix(EditSpec edit) => edit is PointCloudPlacementSpec p
        ? CadSolidEditor.Matrix(p.Transform) : CadModifier.Matrix(edit);

    internal static void Apply(Entity entity, EditSpec edit, Transaction tr, System.Action cancel)
    {
        cancel();
        if (!entity.IsWriteEnabled)
            throw new DomainException("POINT_CLOUD_PLACEMENT_UNAVAILABLE",
                "Resident cloud insertion is not open for writing.");
        using var insertion = HostMgd.PointClouds.PointCloudBridgeMdg
            .asPointCloudInsertionByEntity(entity.UnmanagedObject,
                HostMgd.PointClouds.OpenModeMdg.OpenForRead);
        if (insertion == null || insertion.ObjectId != entity.ObjectId)
            throw new DomainException("OBJECT_IDENTITY_MISMATCH",
                "Point cloud insertion wrapper identity mismatch.");
        // These four values are captured before the transform so that the comparison after
        // TransformBy can detect any change to them.
        var definition = insertion.PointCloudDefinitionID;
        var owner = entity.OwnerId;
        var layer = entity.LayerId;
        var handle = entity.Handle;
        cancel();
        entity.TransformBy(Matrix(edit));
        if (insertion.ObjectId != entity.ObjectId ||
            insertion.PointCloudDefinitionID != definition ||
            entity.OwnerId != owner || entity.LayerId != layer ||
            entity.Handle != handle || !entity.IsWriteEnabled)
            throw new DomainException("POINT_CLOUD_PLACEMENT_MISMATCH",
                "Native placement changed insertion identity, ownership, layer or its cloud definition.");
        cancel();
    }
}
