/*
 * Reads extent metadata for chosen extrusion features of one top-level solid and turns each
 * captured snapshot into an immutable read record. Read resolves the body handle and requires an
 * exact Solid3d owned by model space whose native Mc3dSolid resolves back to the same current
 * representation. It then finds each requested feature id in that solid's history and throws a
 * DomainException when the id is missing, is not an ExtrudeFeature or belongs to another solid.
 * Each valid feature is captured by ModelExtrusionExtentsState351 and passed to Describe, and the
 * cancel callback runs before each feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Directly described immutable observations and fail-closed actual-body gates.</summary>
internal static class ModelExtrusionExtentsReader351
{
    internal static ModelExtrusionExtentsRead351 Describe(ModelExtrusionExtentsState351.Snapshot value)
    {
        // NaN or infinite second distances and angles become null instead of being reported as
        // numbers.
        static double? Finite(double number) => double.IsFinite(number) ? number : null;
        var f = value.Feature;
        // True when either secondary driver id is set; it selects which note about secondary
        // driver ids is added below.
        bool isolated = !f.Distance2ParamVarID.IsNull || !f.TaperAngle2ParamVarID.IsNull;
        // The length note depends on direction: Both, Symmetric, or one-sided for every other
        // value. The second note gets a ThroughAll prefix only when direction is Both and the
        // second extent is ThroughAll, for example Both with ThroughAll and no secondary ids
        // yields the prefix followed by the "native property values only" text.
        return new(
            ((McObject)f).ID.ToString(),
            ((McObject)value.Profile).ID.ToString(),
            ((McObject)value.Sketch).ID.ToString(),
            value.OwnerDocument, value.Token, f.Direction.ToString(), f.Extent.ToString(), f.Extent2.ToString(),
            f.Distance, f.Angle, Finite(f.Distance2), Finite(f.Angle2),
            ModelProfileDiscovery348.Id(f.DistanceParamVarID), ModelProfileDiscovery348.Id(f.TaperAngleParamVarID),
            ModelProfileDiscovery348.Id(f.Distance2ParamVarID), ModelProfileDiscovery348.Id(f.TaperAngle2ParamVarID),
            value.Drivers, value.Plane, value.Parameters.GetProperty("native").GetProperty("bounds"),
            f.Direction == FeatureExtentDirection.Both
                ? "first_positive_normal_and_second_negative_normal_native_lengths"
                : f.Direction==FeatureExtentDirection.Symmetric
                    ? "one_native_Distance_driver_for_Symmetric; total_or_half_physical_span_not_assumed; bounds_describe_current_complete_body_WCS_not_isolated_feature"
                    : "first_native_distance_in_current_one_sided_direction; bounds_describe_current_complete_body_WCS",
            (f.Direction==FeatureExtentDirection.Both && f.Extent2==ExtrudeParamExtType.ThroughAll
                ? "negative_side_ThroughAll_has_no_finite_requested_length; Distance2_is_inactive_stored_readback; "
                : "") + (isolated ? "actual_observed_secondary_driver_IDs; null_IDs_have_no_owned_MCS_expression_claim" :
                "secondary_native_property_values_only; no_observed_secondary_MCS_variable_IDs"),
            value.Sketches.EnumerateArray().Select(sketch => sketch.GetProperty("constraints")).ToArray(),
            NativeAssocManagerObservation356.Describe(value),
            "shared_expression_plan_binds_actual_active_first_and_second_Dist_lengths_and_typed_first_or_active_Different_second_tapers; taper_owner_MCS_degrees_must_agree_with_the_matching_native_radian_getter; all_actual_affected_consumers_must_be_scoped; inactive_or_missing_driver_IDs_are_not_allocated; retained_formula_alone_is_not_reactive_edit_acceptance",
            "all_prior_root_owned_records_owners_typed_values_and_dictionary_entry_order_retained; only_additive_resident_AssocManager_under_prior_owned_dictionary_with_verified_new_secondary_feature_drivers; private_manager_to_driver_mapping_unobserved",
            value.Terminal.GetProperty("first").GetString(), value.Terminal.GetProperty("second").GetString());
    }
    internal static ModelExtrusionExtentsRead351[] Read(string bodyHandle,string[] featureIds,Arguments args,DocumentState state,Transaction tx,
        System.Action cancel)
    {
        // The scope supplies the document ID used below to map the database handle to a native
        // object id.
        var document = ModelFeatureReorderState345.Scope(state, tx, null);
        var selected = CadStructureWriter.Find(state.Document.Database, bodyHandle);
        var body = tx.GetObject(selected, OpenMode.ForRead);
        // The type must be exactly Solid3d, so subclasses fail, and the owner must be the model
        // space record.
        ModelExtrusionExtentsState351.Need(body.GetType() == typeof(Solid3d) && body.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE", "Extent metadata requires one exact current top-level native part.");
        var mcBody = McObjectId.FromHandle(selected.Handle.Value, document.ID);
        var solid = mcBody.GetObjectOfType<Mc3dSolid>();
        // Both the native lookup and the current representation must agree with the selected
        // object; otherwise the read fails with OBJECT_IDENTITY_MISMATCH.
        ModelExtrusionExtentsState351.Need(solid != null && solid.ID == mcBody && ModelHistoryEditGuard.CurrentRepresentation(solid, state, tx, cancel) == selected,
            "OBJECT_IDENTITY_MISMATCH", "The selected body has no matching unique current native identity.");
        // The history is fetched once and reused for every requested feature.
        var history = ModelInventoryBudget.History(solid, cancel);
        // A read-only request with no edit specs is passed to each capture.
        var request = new ModifyArguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, "readonly_extent_metadata", "Millimeters", Array.Empty<EditSpec>());
        var result = new List<ModelExtrusionExtentsRead351>();
        // Records come back in featureIds order, and a repeated id yields a repeated record.
        foreach (string featureId in featureIds)
        {
            cancel();
            // Matching ignores case; SingleOrDefault throws if more than one history entry
            // matches, and no match leaves a null id.
            var id = history.SingleOrDefault(value => value.ToString().Equals(featureId, StringComparison.OrdinalIgnoreCase));
            var item = id.IsNull ? null : id.GetObjectOfType<ExtrudeFeature>();
            // The feature must resolve to an ExtrudeFeature with the same id whose host solid is
            // this body.
            if (item == null || item.ID != id || ((HistoryItem)item).HostSolidID != solid.ID)
                throw new DomainException("OUT_OF_SCOPE", "A selected extrusion is not this actual body's native history.", details:
                    ModelExtrusionScopeDiagnostics412.Describe(featureId, solid, document.ID, selected, history, state, tx, cancel));
            result.Add(Describe(ModelExtrusionExtentsState351.Capture(solid, item, request, state, tx, cancel, true)));
        }
        return result.ToArray();
    }
}
