/*
 * Creates a native loft feature on a solid from an ordered set of sketch profiles and optional
 * center path or guide rails, then reads the feature back to check that it matches what was
 * requested. Append sets the sections, material operation, end conditions and loft mode. Verify
 * recomputes the same expected settings and compares them against what the feature reports, using
 * Profiles to rebuild the ordered section list. Every mismatch raises the same DomainException
 * through Need. The cancel delegate is invoked before each step and on each loop pass so that
 * callers can abort.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge {
    internal static class ModelProfileLoftNative446 {
        /// <summary>
        /// The attribute tells the compiler that the condition holds after a normal return, which
        /// lets later code use checked values without null warnings.
        /// </summary>
        private static void Need([DoesNotReturnIf(false)] bool ok, string message) {
            if (!ok) {
                throw new DomainException(
                    "PROFILE_OWNERSHIP_MISMATCH", message, false, null);
            }
        }
        /// <summary>
        /// The base ProfileID comes first, and section 0 must equal it, so it is not added twice.
        /// With three sections the result is [base, section 1, section 2]. With zero sections only
        /// the base is returned.
        /// </summary>
        internal static McObjectId[] InventoryProfiles(
            LoftFeature feature, Action cancel) {
            var ids = new List<McObjectId> { feature.ProfileID };
            for (var i = 0; i < feature.SectionsCount; i++) {
                cancel();
                var profile = feature.GetSection(i);
                Need(
                    profile != null && !profile.ID.IsNull,
                    "A native loft section is unavailable.");
                if (i == 0) {
                    Need(
                        profile.ID == feature.ProfileID,
                        "The first native loft section differs from its base profile.");
                }
                else {
                    ids.Add(profile.ID);
                }
            }
            return ids.ToArray();
        }
        internal static McObjectId[] Profiles(
            LoftFeature feature, Action cancel) {
            // Needs at least two sections and a base profile before walking the inventory.
            Need(
                feature.SectionsCount >= 2 && !feature.ProfileID.IsNull,
                "A native loft has no complete ordered section inventory.");
            var ids = InventoryProfiles(feature, cancel);
            Need(
                ids.Length == feature.SectionsCount,
                "The native loft section inventory is incomplete.");
            return ids;
        }
        /// <summary>
        /// profiles must be non-empty: profiles[0] becomes the base and the rest become sections in
        /// order. In path mode only rails[0][0] is used. In guide mode each inner array becomes one
        /// guide rail, in order.
        /// </summary>
        internal static LoftFeature Append(
            Mc3dSolid body, SketchProfile[] profiles,
            ModelProfileLoft446 edit,
            McObjectId[][] rails, Action cancel) {
            cancel();
            var feature = body.AddLoftFeature(
                profiles[0].ID,
                profiles.Skip(1).Select(p => p.ID).ToArray());
            Need(
                feature != null,
                "Native loft creation returned no feature for the exact retained sections.");
            feature.Name = edit.Name;
            // Any value other than "cut", including null, results in Join.
            feature.PartOperation = edit.PartOperation == "cut"
                ? PartFeatureOperation.Subtract
                : PartFeatureOperation.Join;
            // These fixed settings (an open loft with no end conditions) are exactly what Verify
            // expects to read back.
            feature.Closed = false;
            feature.FirstSectionCondition =
                LoftCondition.EmptyCondition;
            feature.LastSectionCondition =
                LoftCondition.EmptyCondition;
            // A center path takes precedence over guide handles when both are present, and Verify
            // applies the same precedence.
            if (edit.PathHandle != null) {
                feature.LoftType = LoftType.AlongCenterLine;
                feature.Path = new McGeomParam { ID = rails[0][0] };
            }
            else if (edit.GuideHandles.Length != 0) {
                feature.LoftType = LoftType.Side;
                foreach (var rail in rails) {
                    cancel();
                    Need(
                        feature.AddGuideRailsParams(rail
                            .Select(id => new McGeomParam { ID = id })
                            .ToList()),
                        "Native loft rejected a supplied guide rail.");
                }
            }
            else {
                feature.LoftType = LoftType.EmptyLoftType;
            }
            // Writes the configured properties back to the database entity before returning it.
            feature.DbEntity.Update();
            return feature;
        }
        internal static void Verify(
            LoftFeature feature, SketchProfile[] profiles,
            ModelProfileLoft446 edit,
            McObjectId[][] rails, Action cancel) {
            cancel();
            var type = edit.PathHandle != null
                ? LoftType.AlongCenterLine
                : edit.GuideHandles.Length != 0
                    ? LoftType.Side
                    : LoftType.EmptyLoftType;
            // Section IDs are compared in order, so the same profiles in a different order fail.
            Need(
                Profiles(feature, cancel).SequenceEqual(
                    profiles.Select(p => p.ID)) &&
                !feature.Closed &&
                feature.LoftType == type &&
                feature.FirstSectionCondition ==
                    LoftCondition.EmptyCondition &&
                feature.LastSectionCondition ==
                    LoftCondition.EmptyCondition &&
                feature.PartOperation == (edit.PartOperation == "cut"
                    ? PartFeatureOperation.Subtract
                    : PartFeatureOperation.Join),
                "Native loft section order, end conditions, mode or material operation changed.");
            // Path mode requires zero guide rails and returns early, which skips the per-rail
            // checks.
            if (edit.PathHandle != null) {
                Need(
                    feature.Path != null &&
                    feature.Path.ID == rails[0][0] &&
                    feature.GuideRailsCount == 0,
                    "Native loft center path differs from the selected curve.");
                return;
            }
            // When no path and no guides were requested, rails must be empty for this count check
            // to pass.
            Need(
                feature.GuideRailsCount == rails.Length,
                "Native loft guide count differs from the selected rail set.");
            for (var i = 0; i < rails.Length; i++) {
                cancel();
                var bound = feature.GetGuideRailsParams(i);
                // Each bound guide's curve IDs must match rails[i] element by element and in the
                // same order.
                Need(
                    bound != null && bound.Select(p => p.ID)
                        .SequenceEqual(rails[i]),
                    "Native loft guide order or native curve bindings changed.");
            }
        }
    }
}
