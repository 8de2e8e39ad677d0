/*
 * Builds a revolution feature on a 3D solid. ModelExtrusionFactory.CreateProfile supplies the
 * sketch and profile, which are revolved about the given axis by an angle in degrees converted to
 * radians, and all three objects are returned together. A separate reader reports a revolve
 * feature's two face-termination targets as ids, or null when unset.
 */
using System;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal static class ModelRevolutionFactory
{
    internal sealed record Items(
        PlanarSketch Sketch,
        SketchProfile Profile,
        RevolveFeature Feature);

    internal static Items Append(
        Mc3dSolid body,
        NanoCAD.Contracts.ModelExtrusionSpec profileDefinition,
        Multicad.McObjectId[] sources,
        Multicad.McObjectId axis,
        double angleDegrees,
        string operation,
        Action cancel,
        Action<string> trace)
    {
        var profile = ModelExtrusionFactory.CreateProfile(body, profileDefinition, cancel, trace, sources);
        // cancel is called again after the profile exists and before the feature is added.
        cancel();
        // For example, 90 degrees becomes π/2, about 1.5708, which is used at creation and set
        // again on Angle.
        var radians = angleDegrees * Math.PI / 180.0;
        var feature = body.AddRevolveFeature(profile.Profile.ID, new McGeomParam { ID = axis }, radians);
        if (feature is null) throw new NanoCAD.Contracts.DomainException("MODEL_UPDATE_FAILED", "Native revolution was not created.");
        feature.Extent = RevolveParamExtType.AngleRevol;
        feature.Direction = FeatureExtentDirection.Normal;
        feature.Angle = radians;
        // Any value other than exactly "cut", including other casings, falls through to Add.
        feature.PartOperation = operation == "cut" ? PartFeatureOperation.Subtract : PartFeatureOperation.Add;
        feature.Name = profileDefinition.Name + " Revolution";
        feature.DbEntity.Update();
        trace("revolution_created");
        return new Items(profile.Sketch, profile.Profile, feature);
    }
}

internal static class ModelRevolutionTerminationReader377
{
    internal static object Read(RevolveFeature feature)
    {
        // Both face references are disposed when Read returns.
        using var first = feature.FaceToID1;
        using var second = feature.FaceToID2;
        return new
        {
            first = first == null || first.IsNull ? null : first.TargetId.ToString(),
            second = second == null || second.IsNull ? null : second.TargetId.ToString(),
            metadata = "actual_native_complex_ID_targets; full_path_and_target_owner_unverified; active_mode_is_reported_separately"
        };
    }
}
