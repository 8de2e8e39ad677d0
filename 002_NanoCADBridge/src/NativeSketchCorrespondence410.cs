/*
 * Builds and checks a one-to-one map from the native ids a sketch had before the sketch editor was
 * entered to the ids observed afterwards, covering owned items, members, construction points,
 * relations and dimensions. Capture must run first, outside edit mode: it keeps a GS marker for
 * each owned member and construction point, or a retained radial relation/variable binding for an
 * unmarked owned curve, plus the optional origin anchor. ResolveCore then rebuilds the map in a
 * fixed order and appends each accepted pairing to a receipt. Transition, Identities, Relations,
 * Inputs and Spec rewrite receipts, snapshots and specs through a finished Mapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Holds no state of its own; every method works only on its arguments. A failed check throws
/// DomainException with code SKETCH_CORRESPONDENCE_UNAVAILABLE and a details object for diagnosis,
/// except that a vanished pending relation inventory raises CONSTRAINTS_UNAVAILABLE.
/// </summary>
internal static class NativeSketchCorrespondence410
{
    /// <summary>
    /// Ids appear as strings inside the JSON receipts, so identifiers are compared through this
    /// string form. Same then ignores letter case, so a receipt id that differs only in case from a
    /// native id still matches.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that the condition held once the call
    /// returns, so a value checked for null inside the condition, such as info, can be used
    /// afterwards without another test. Nothing is thrown when valid is true; otherwise the details
    /// object becomes the exception payload.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool valid, string message, object details)
    {
        if (!valid) throw new DomainException("SKETCH_CORRESPONDENCE_UNAVAILABLE", message, false, details);
    }

    /// <summary>
    /// Witness kept for an unmarked owned curve: the actual relation helper, its control variable
    /// helper, the relation type string as it appears in the relations JSON, and the OwnerVariable
    /// receipt of that variable read before editing.
    /// </summary>
    internal sealed record ConstraintWitness(
        McObjectId Relation, McObjectId Variable, string Type, JsonElement OwnerVariable);
    /// <summary>
    /// One captured owned member or construction point. Marker is -1 only when Binding is set,
    /// because Capture keeps an unmarked owned curve only together with its radial witness and
    /// drops unmarked construction points.
    /// </summary>
    internal sealed record Item(
        McObjectId Original, long Marker, string Kind, bool Construction,
        ConstraintWitness? Binding = null);
    /// <summary>
    /// The optional origin anchor: a construction point at the sketch origin, the helper of its
    /// single whole-point GeomFix relation, and that relation's FixedIntent, whose point id is
    /// blanked so intents from two networks can be compared regardless of point identity.
    /// </summary>
    internal sealed record OriginRole(
        McObjectId Point, McObjectId Relation, JsonElement Intent);
    /// <summary>
    /// Pre-setter endpoint witness read by SourcePointRole; it must agree with a relation operand
    /// on relation id, field name, object id, selector and segment before its Role is used.
    /// </summary>
    internal sealed record PointRoleWitness(
        string Relation, string Field, string ObjectId, string Selector, int Segment, string Role);
    /// <summary>
    /// Everything kept from the pre-editor side: the snapshot, the item witnesses, the relations
    /// JSON, the origin role with its admission diagnostic, and the dimension presentation
    /// witnesses. Capture leaves PointRoles at its default, and SourcePointRole treats null as an
    /// empty witness list.
    /// </summary>
    internal sealed record Markers(
        NativeSketchMembers385.Snapshot Before, Item[] Items,
        JsonElement Relations, OriginRole? Origin, JsonElement OriginAdmission,
        NativeSketchDimensionPresentation414.Witness[] PresentationWitnesses,
        PointRoleWitness[]? PointRoles = null);
    /// <summary>
    /// For one operand field of one transferred relation, the subentity selector seen before and
    /// after a solver transition and the proved endpoint role. Identities uses it to rewrite that
    /// operand's subentity_id and subentity_type to the current values.
    /// </summary>
    internal sealed record ReferenceSelector(
        string OriginalRelation, string CurrentRelation, string Field,
        string OriginalSelector, string CurrentSelector,
        string CurrentSubtype, string Role);
    /// <summary>
    /// Directional map from earlier native ids to current ones, plus the receipt that explains it.
    /// The record keeps the dictionary by reference, so a Mapping built over a dictionary that is
    /// still being filled sees every later addition.
    /// </summary>
    internal sealed record Mapping(
        Dictionary<McObjectId, McObjectId> Ids, JsonElement Receipt,
        OriginRole? ServiceOrigin = null,
        NativeSketchDimensionPresentation414.Transfer[]? Presentations = null,
        ReferenceSelector[]? ReferenceSelectors = null)
    {
        /// <summary>
        /// Unmapped ids pass through unchanged: with Ids holding A to B, Map(A) gives B and Map(C)
        /// gives C. Because of that default, an object kept under the same id needs no entry.
        /// </summary>
        internal McObjectId Map(McObjectId id) => Ids.TryGetValue(id, out var target) ? target : id;
        /// <summary>
        /// The string overload scans every pair and compares the key's string form
        /// case-insensitively, so its cost grows with the map size; the first matching pair wins
        /// and an unmatched string comes back as given.
        /// </summary>
        internal string Map(string id)
        {
            foreach (var pair in Ids) if (Same(Key(pair.Key), id)) return Key(pair.Value);
            return id;
        }
    }

    // This is a correspondence witness, not an identity and not a
    // movement command.  Its marker is a mandatory identifier of the
    // entity's native GS entity.
    internal static Markers Capture(NativeSketchMembers385.Snapshot before, JsonElement relations, Action cancel)
    {
        // Only the sketch itself is read live; its members, construction points and helpers come
        // from the before snapshot, so markers are checked against that snapshot's view of the
        // sketch.
        var sketch = before.Sketch;
        // Translation is valid only before the editor owns an older
        // working envelope.
        Need(!sketch.IsInEditMode, "Capture current native markers before entering the sketch editor.",
            new { sketch = Key(sketch.ID) });

        // items collects witnesses in reading order, markers holds every GS marker already
        // accepted so no two items can share one, and each accepted witness is also added to
        // budget, with cancel passed along for polling.
        var items = new List<Item>();
        var markers = new HashSet<long>();
        var budget = new ModelInventoryBudget(cancel);
        // Called only for an owned, non-construction item whose geometry has no GS marker. It
        // needs exactly one whole member with that id as both Id and ObjectId, owned, not
        // reference-only, without segment and with NativeType kCircArc, and exactly one
        // RadialBinding row on it; any other count fails with both counts in the details.
        ConstraintWitness Binding(McObjectId id)
        {
            // An unmarked owned curve is reusable only through its one
            // complete native radial control and its unique native
            // control variable; establish that before entering the editor.
            var matches = before.Members.Where(member =>
                member.Id == id && member.ObjectId == id && member.Owned && !member.ReferenceOnly
                && !member.Segment.HasValue && member.NativeType == "kCircArc").ToArray();
            var binding = relations.GetProperty("constraints").EnumerateArray()
                .Where(row => RadialBinding(row, Key(id))).ToArray();
            Need(matches.Length == 1 && binding.Length == 1,
                "An unmarked owned curve lacks one exact retained radial relation/variable binding; no coordinate or name match is used.",
                new { phase = "before_editor_entry", sketch = Key(sketch.ID), original = Key(id),
                    circularCandidates = matches.Length, radialBindings = binding.Length });
            var row = binding[0];
            var relationId = row.GetProperty("id").GetString()!;
            var variableId = row.GetProperty("variable").GetString()!;
            // The row's relation id and variable id must each resolve to exactly one helper of the
            // snapshot, and exactly one constraint row may use the variable, so a variable shared
            // by two relations cannot serve as the witness.
            var relationHelpers = before.Helpers.Where(actual => Same(Key(actual), relationId)).ToArray();
            var variableHelpers = before.Helpers.Where(actual => Same(Key(actual), variableId)).ToArray();
            Need(relationHelpers.Length == 1 && variableHelpers.Length == 1
                && relations.GetProperty("constraints").EnumerateArray().Count(actual => Same(actual.GetProperty("variable").GetString(), variableId)) == 1,
                "The retained radial binding has no unique actual native relation/variable identities.",
                new { phase = "before_editor_entry", original = Key(id), relationId, variableId });
            // OwnerVariable records the variable's name, expression, host and value at this point;
            // ResolveCore later reads it again and compares the two receipts to prove the control
            // did not change.
            return new ConstraintWitness(
                relationHelpers[0], variableHelpers[0], row.GetProperty("type").GetString()!,
                OwnerVariable(before, variableHelpers[0], cancel));
        }
        // Handles one id. The geometry is fetched with false as its second argument and must also
        // pass NativeSketchMembership445.Member before its marker is trusted; it is disposed when
        // the call returns.
        void Read(McObjectId id, bool construction)
        {
            cancel();
            using var geometry = sketch.GetItemGeometry(id, false);
            Need(geometry != null && NativeSketchMembership445.Member(sketch, id, geometry, cancel),
                "The original item lacks its exact current sketch geometry/membership.",
                new { phase = "before_editor_entry", sketch = Key(sketch.ID), item = Key(id) });
            var marker = geometry!.GSMarker;
            // An unmarked construction point is skipped; an unmarked owned
            // curve needs its exact retained radial binding below.
            var resolved = marker == -1
                ? McObjectId.Null : sketch.GetSketchEntityByGsMarker(marker);
            // Construction points are best-effort: one without a marker, whose marker resolves to
            // another item, or whose marker is already taken is skipped silently and left for
            // ResolveCore's construction pass. Testing markers.Contains here, before any Add,
            // keeps a skipped point from claiming its marker.
            if (construction && (marker == -1 || resolved != id || markers.Contains(marker))) return;
            Item item;
            if (!construction && marker == -1)
            {
                var binding = Binding(id);
                item = new(id, marker, geometry.GeometryType.ToString(), false, binding);
                budget.Add(new { original = Key(id), marker, kind = item.Kind,
                    witness = "exact_retained_radial_constraint_and_variable",
                    relation = Key(binding.Relation), variable = Key(binding.Variable) });
                items.Add(item);
                return;
            }
            // A marked item's marker must resolve back to the same id and be new to the set.
            // HashSet.Add returns false on a repeat, so two owned items both carrying marker 42
            // fail here instead of mapping later to one target.
            Need(marker != -1 && resolved == id && markers.Add(marker),
                "A native item has no unique reversible GS marker; no geometry-to-ID alias is inferred.",
                new { phase = "before_editor_entry", sketch = Key(sketch.ID), item = Key(id), marker, resolved = resolved.IsNull ? null : Key(resolved), kind = geometry.GeometryType.ToString() });
            item = new(id, marker, geometry.GeometryType.ToString(), construction, null);
            budget.Add(new { original = Key(id), marker, kind = item.Kind, construction = item.Construction });
            items.Add(item);
        }
        // Owned members are read first, each distinct ObjectId once, in case-insensitive key
        // order, then construction points in the same order. Since members come first, a member
        // always keeps a marker that a construction point also carries, and that point is skipped.
        foreach (var id in before.Members.Where(m => m.Owned).Select(m => m.ObjectId).Distinct().OrderBy(Key, StringComparer.OrdinalIgnoreCase)) Read(id, false);
        foreach (var point in before.Construction.OrderBy(p => Key(p.Id), StringComparer.OrdinalIgnoreCase)) Read(point.Id, true);
        // requireCleanMetadata is true only here. An origin carrying resident user data is
        // therefore not recorded as markers.Origin, and the origin branches in ResolveCore are
        // never taken for it, even though ResolveCore itself would admit that origin.
        var origin = ObserveOrigin(before, relations, cancel, requireCleanMetadata: true);
        // Exact provenance and the observed scene visibility must be
        // retained here, on the pre-editor side of the boundary.
        return new(before, [.. items], relations, origin.Role, origin.Admission,
            NativeSketchDimensionPresentation414.Capture(before, relations, cancel));
    }

    /// <summary>
    /// Plain transfer: solverTransition is false and solved is true, so TransferRelations compares
    /// relations in full and the solved-dimension check on radial owners runs at once.
    /// </summary>
    internal static Mapping Resolve(Markers markers, NativeSketchMembers385.Snapshot current, JsonElement currentRelations,
        Action cancel, string phase, bool preserveGeometry, Multicad.DatabaseServices.Constraints.Constraints2D? observedManager = null) =>
        ResolveCore(markers, current, currentRelations, cancel, phase, preserveGeometry, observedManager, false, true);

    /// <summary>
    /// Structural correspondence for a solver transition.  While the
    /// solve is still pending, endpoint and relation correspondence is
    /// deferred until after the SDK Apply.
    /// </summary>
    internal static Mapping ResolveForSolve(Markers markers, NativeSketchMembers385.Snapshot current,
        JsonElement currentRelations, Action cancel, string phase, bool preserveGeometry,
        bool solved, Multicad.DatabaseServices.Constraints.Constraints2D? observedManager = null) =>
        ResolveCore(markers, current, currentRelations, cancel, phase, preserveGeometry, observedManager, true, solved);

    /// <summary>
    /// The order is needed: items are matched first so members can follow their mapped parents, the
    /// member bijection is checked next, construction points follow so fixed relations can find
    /// their points, and relations are transferred last through a dictionary that already holds
    /// every input.
    /// </summary>
    private static Mapping ResolveCore(Markers markers, NativeSketchMembers385.Snapshot current, JsonElement currentRelations,
        Action cancel, string phase, bool preserveGeometry, Multicad.DatabaseServices.Constraints.Constraints2D? observedManager,
        bool solverTransition, bool solved)
    {
        var before = markers.Before;
        var ids = new Dictionary<McObjectId, McObjectId>();
        var matched = new HashSet<McObjectId>();
        var receipt = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        // A manager opened here is disposed when the method ends; a manager passed in by the
        // caller is used but not disposed, because owned then stays null.
        using var owned = observedManager is null ? NativeSketchMembers385.Manager(current.Sketch, false) : null;
        var manager = observedManager ?? owned!;
        // Sketch id, owner_document_id from the stored snapshot JSON and the plane must all be
        // unchanged; otherwise no pairing is attempted at all.
        Need(before.Sketch.ID == current.Sketch.ID && Same(before.Stored.GetProperty("owner_document_id").GetString(), current.Stored.GetProperty("owner_document_id").GetString())
            && ModelFeatureReorderState345.Equivalent(Wire.Element(before.Plane), Wire.Element(current.Plane), cancel),
            "Native editor correspondence changed the selected sketch, permanent owner or frame.", new { phase, sketch = Key(current.Sketch.ID) });
        // The observed manager is the actual scope of the editor's
        // changed relations.  Never guess another document/network/scope.
        Need(Same(Key(manager.DocumentId), currentRelations.GetProperty("document_id").GetString())
            && Same(Key(manager.PlanarSketchId), currentRelations.GetProperty("sketch_id").GetString())
            && Same(Key(manager.ScopeId), currentRelations.GetProperty("scope_id").GetString())
            && manager.ConstraintsNetworkType.ToString() == currentRelations.GetProperty("network").GetString(),
            "Native correspondence does not use the actual observed sketch manager scope.", new { phase, sketch = Key(current.Sketch.ID) });
        foreach (var item in markers.Items)
        {
            if (item.Binding is { } binding)
            {
                // Radial constructions are intentionally unmarked.  Prove
                // the exact retained unary relation, whole-object role and
                // native control before constructing the physical mapping.
                cancel();
                var matches = currentRelations.GetProperty("constraints").EnumerateArray()
                    .Where(row => Same(row.GetProperty("id").GetString(), Key(binding.Relation))).ToArray();
                // The relation is looked up by its retained id first. When that does not give
                // exactly one row, rows carrying the retained variable id are used instead, so a
                // relation recreated under a new id can still be found through its unchanged
                // control variable.
                var bindingRelation = matches.Length == 1 ? matches
                    : currentRelations.GetProperty("constraints").EnumerateArray()
                        .Where(row => Same(row.GetProperty("variable").GetString(), Key(binding.Variable))).ToArray();
                Need(bindingRelation.Length == 1, "The retained radial control has no unique actual relation in the current native network.",
                    new { phase, original = Key(item.Original), relation = Key(binding.Relation), variable = Key(binding.Variable),
                        matches = bindingRelation.Length, sameVariable = matches.Length,
                        variableRoleCandidates = currentRelations.GetProperty("constraints").EnumerateArray()
                            .Where(row => { var type = row.GetProperty("type").GetString(); return type is "DimRadial" or "DimDiametrical"; })
                            .Take(3).Select(row => new { id = row.GetProperty("id").GetString(), type = row.GetProperty("type").GetString(),
                                first = row.GetProperty("first"), variable = row.GetProperty("variable"), value = row.GetProperty("value"), expression = row.GetProperty("expression") }).ToArray() });
                // The operand must be an object; its object_id is then run through RadialBinding
                // against the same row, which demands a whole-curve operand, no selector, no
                // second or third operand and a string variable. Type and variable must equal the
                // retained ones and no other row may use that variable.
                var reference = bindingRelation[0].GetProperty("first") is var operand && operand.ValueKind == JsonValueKind.Object
                    ? operand.GetProperty("object_id").GetString() : null;
                Need(reference is not null && RadialBinding(bindingRelation[0], reference)
                    && bindingRelation[0].GetProperty("type").GetString() == binding.Type
                    && Same(bindingRelation[0].GetProperty("variable").GetString(), Key(binding.Variable))
                    && currentRelations.GetProperty("constraints").EnumerateArray().Count(constraintRow =>
                        Same(constraintRow.GetProperty("variable").GetString(), Key(binding.Variable))) == 1,
                    "The retained native radial constraint changed its type, whole-curve role or exact control variable.",
                    new { phase, original = Key(item.Original), relation = Key(binding.Relation), variable = Key(binding.Variable),
                        operand = reference, type = bindingRelation[0].GetProperty("type").GetString(),
                        actualVariable = bindingRelation[0].GetProperty("variable").GetString() });
                // The actual helper is found from the row's own id, which can differ from
                // binding.Relation when the variable lookup above was used. The owner must be the
                // single owned whole member of the captured kind whose id equals the operand.
                var helpers = current.Helpers.Where(id => Same(Key(id), bindingRelation[0].GetProperty("id").GetString())).ToArray();
                var actuals = current.Members.Where(member => Same(Key(member.Id), reference)
                    && member.Id == member.ObjectId && member.Owned && !member.ReferenceOnly
                    && !member.Segment.HasValue && member.NativeType == item.Kind).ToArray();
                Need(actuals.Length == 1 && helpers.Length == 1 && current.Helpers.Contains(binding.Variable),
                    "The actual retained radial operand is not one exact current owned circular member with its observed native helpers.",
                    new { phase, original = Key(item.Original), relation = Key(binding.Relation), operand = reference, actuals = actuals.Length });
                var actualRelation = helpers[0];
                // The live manager receipt must repeat the retained variable and type; the receipt
                // is disposed at the end of this branch.
                using var actualInfo = manager.GetConstraintInfo(actualRelation);
                Need(actualInfo is not null && actualInfo.VarId == binding.Variable && actualInfo.Type.ToString() == binding.Type,
                    "The live native radial receipt does not bind the exact retained control.",
                    new { phase, relation = Key(binding.Relation), actualRelation = Key(actualRelation), variable = Key(binding.Variable) });
                var dimension = NativeSketchDimensionBinding411.Prove(manager, actualRelation, actualInfo, current, cancel);
                var actualOwner = actuals[0].Id;
                using var actualGeometry = current.Sketch.GetItemGeometry(actualOwner, false);
                // matched.Add refuses a second item landing on the same owner, which keeps the
                // item pass one-to-one; Dictionary.Add below throws if an original or relation id
                // was already mapped.
                Need(actualGeometry is not null && actualGeometry.GeometryType.ToString() == item.Kind
                    && current.Sketch.ContainsObject(actualOwner) && matched.Add(actualOwner),
                    "The retained radial operand lacks its actual selected-sketch geometry/membership or duplicates another mapped input.",
                    new { phase, item = Key(item.Original), actual = Key(actualOwner), relation = Key(binding.Relation) });
                ids.Add(item.Original, actualOwner);
                ids.Add(binding.Relation, actualRelation);
                // The transferred control must retain the exact Multicad
                // variable identity, metadata, evaluated value and owner
                // document/network/scope.
                var ownerVariable = OwnerVariable(current, binding.Variable, cancel);
                // candidate shares the partly built ids dictionary, so Identities maps the
                // identity fields of the retained variable receipt through the pairs found so far
                // before it is compared with the fresh reading. Both readings must report an
                // available value.
                var candidate = new Mapping(ids, Wire.Element(new { }));
                Need(binding.OwnerVariable.GetProperty("value_available").GetBoolean()
                    && ownerVariable.GetProperty("value_available").GetBoolean()
                    && ModelFeatureReorderState345.Equivalent(Identities(binding.OwnerVariable, candidate, cancel), ownerVariable, cancel),
                    "The exact retained radial variable changed its permanent owner, name, expression, evaluated value or witnessed native host during the native transition.",
                    new { phase, relation = Key(binding.Relation), variable = Key(binding.Variable) });
                // Spec builds the dimension owner from the live receipt, the proved dimension kind
                // and the freshly read value; ValidateSolved is skipped only while a solver
                // transition has not yet solved.
                var dimensionOwner = NativeSketchDimensionBinding411.Spec(
                    actualInfo, dimension.Kind, current, ownerVariable.GetProperty("value").GetDouble());
                // A pending solver transition validates this owner receipt
                // only after the solve.
                if (!solverTransition || solved)
                    NativeSketchMembers385.ValidateSolved([dimensionOwner], current);
                var entry = new
                {
                    original = Key(item.Original), actual = Key(actualOwner), currentMarker = (long?)null,
                    kind = item.Kind, role = "owned_input",
                    correspondence = "exact_owner_VarId_and_metadata; unique_actual_radial_relation_and_whole_curve_operand; same_manager_reverse_binding; WCS_geometry_and_full_retained_intent",
                    relation = Key(binding.Relation), actualRelation = Key(actualRelation), variable = Key(binding.Variable), complete = true
                };
                budget.Add(entry);
                receipt.Add(entry);
                continue;
            }
            cancel();
            // Every remaining item has a real marker. It is resolved in the current sketch; an
            // unresolved marker gives a null id and no geometry.
            var resolved = current.Sketch.GetSketchEntityByGsMarker(item.Marker);
            using var geometry = resolved.IsNull ? null : current.Sketch.GetItemGeometry(resolved, false);
            // Construction items must resolve to a current construction point; owned items must
            // resolve to an owned, non-reference member's ObjectId.
            var member = item.Construction ? current.Construction.Any(p => p.Id == resolved)
                : current.Members.Any(m => m.ObjectId == resolved && m.Owned && !m.ReferenceOnly);
            // A construction anchor whose marker no longer resolves to the
            // same kind of item is left to the construction pass below.
            if (item.Construction && (resolved.IsNull || !member || geometry is null || geometry.GSMarker != item.Marker
                || geometry.GeometryType.ToString() != item.Kind)) continue;
            // An owned item must resolve to that kind of member, pass the membership check, and
            // keep both the same marker and the same geometry kind; matched.Add stops two items
            // from taking one target.
            Need(!resolved.IsNull && member && NativeSketchMembership445.Member(current.Sketch, resolved, geometry, cancel)
                && geometry is not null && geometry.GSMarker == item.Marker && geometry.GeometryType.ToString() == item.Kind && matched.Add(resolved),
                "The original native GS marker does not resolve to one exact current item of the same role/type.",
                new { phase, sketch = Key(current.Sketch.ID), original = Key(item.Original), item.Marker, resolved = resolved.IsNull ? null : Key(resolved), geometry = geometry?.GeometryType.ToString(), geometry?.GSMarker, member });
            ids.Add(item.Original, resolved);
            var mapping = new { original = Key(item.Original), actual = Key(resolved), marker = item.Marker, kind = item.Kind, role = item.Construction ? "construction_anchor" : "owned_input" };
            budget.Add(mapping);
            receipt.Add(mapping);
        }
        foreach (var prior in before.Members)
        {
            cancel();
            // A member follows its parent: a whole item mapped above supplies the parent id, while
            // an unmapped parent, such as a projected reference, keeps its own id.
            var parent = ids.TryGetValue(prior.ObjectId, out var mapped) ? mapped : prior.ObjectId;
            // Exactly one current member may share parent, segment, ownership, reference role,
            // native type and curve kind, so a split, merged or retyped member fails here.
            var candidates = current.Members.Where(m => m.ObjectId == parent && m.Segment == prior.Segment && m.Owned == prior.Owned
                && m.ReferenceOnly == prior.ReferenceOnly && m.NativeType == prior.NativeType && m.Curve.Kind == prior.Curve.Kind).ToArray();
            Need(candidates.Length == 1, "A native correspondence lost a member/segment/type or changed its ownership/reference role.",
                new { phase, prior = Key(prior.Id), parent = Key(parent), prior.Segment });
            var next = candidates[0];
            if (prior.ReferenceOnly) Need(next.Id == prior.Id && next.ObjectId == prior.ObjectId, "A projected reference changed its exact native identity.", new { phase, objectId = Key(prior.ObjectId) });
            // Segment identity is exact: its parent native polyline plus
            // segment-aware ObjectModel member, without endpoint
            // substitution.
            if (prior.Segment.HasValue) Need(next.Id == ConstraintInfo.MakePolylineSegmentId(parent, prior.Segment!.Value),
                "A segment has no exact SDK correspondence to its native parent.", new { phase, prior = Key(prior.Id), next = Key(next.Id), prior.Segment });
            // Whole members, whose Id equals their ObjectId, were already mapped in the item pass,
            // so the second entry has to agree; segment members get their first entry here.
            if (ids.TryGetValue(prior.Id, out var existing)) Need(existing == next.Id, "Native member correspondence is inconsistent.", new { phase, prior = Key(prior.Id) });
            else ids.Add(prior.Id, next.Id);
            // With preserveGeometry false, owned curves may change shape, but projected references
            // must still match DrawingProfileGeometry.Same in every case.
            if (preserveGeometry || prior.ReferenceOnly)
                Need(DrawingProfileGeometry.Same(prior.Curve, next.Curve), "Editor entry changed physical geometry before the requested setter, or changed an immutable projection.",
                    new { phase, prior = Key(prior.Id), next = Key(next.Id) });
            // Only whole projected references get a receipt row here; owned items already have
            // rows from the item pass, and segments are described through their parent.
            if (prior.ReferenceOnly && !prior.Segment.HasValue)
            {
                var row = new { prior = Key(prior.Id), next = Key(next.Id), segment = (long?)null, kind = prior.NativeType, role = "immutable_projection", correspondence = "same_exact_native_ID" };
                budget.Add(row); receipt.Add(row);
            }
        }
        // Equal counts plus equal id sets make the member map a bijection: with 3 prior and 3
        // current members, the mapped ids {B,C,D} must be exactly the current {B,C,D}. Every prior
        // id was added in the loop above, so the indexer cannot miss.
        Need(before.Members.Length == current.Members.Length
            && before.Members.Select(m => ids[m.Id]).ToHashSet().SetEquals(current.Members.Select(m => m.Id)),
            "Native correspondence is not a complete bijection of current editable/reference members.", new { phase, before = before.Members.Length, current = current.Members.Length });
        // Observed without the metadata requirement, so a current origin is accepted on geometry,
        // a single whole-point GeomFix and helper identity alone.
        var observedOrigin = ObserveOrigin(current, currentRelations, cancel);
        foreach (var point in before.Construction)
        {
            cancel();
            // A point already mapped by marker uses that target; any other point is expected under
            // its own id.
            var id = ids.TryGetValue(point.Id, out var mapped) ? mapped : point.Id;
            var candidates = current.Construction.Where(p => p.Id == id).ToArray();
            if (candidates.Length == 0)
            {
                // A construction point without a reusable marker is bound
                // through its exact retained GeomFix relation and the
                // actual current first reference, or else through the
                // observed optional native origin with the same fixed
                // intent.  A coinciding unrelated point never substitutes.
                var bindings = markers.Relations.GetProperty("constraints").EnumerateArray()
                    .Where(row => FixedPoint(row, Key(point.Id))).ToArray();
                // exits holds all current rows. For each retained whole-point GeomFix on this
                // point, the current row with the same relation id must itself be a whole-point
                // GeomFix whose intent, with the point id blanked, equals the retained one; the
                // point it names counts only if it is a current construction point with point
                // geometry inside the sketch.
                var exits = currentRelations.GetProperty("constraints").EnumerateArray().ToArray();
                var candidatesByBinding = new List<(JsonElement Binding, NativeSketchMembers385.Construction End)>();
                foreach (var binding in bindings)
                {
                    cancel();
                    var relationId = binding.GetProperty("id").GetString()!;
                    foreach (var exit in exits.Where(row => Same(row.GetProperty("id").GetString(), relationId)))
                    {
                        var reference = exit.GetProperty("first");
                        if (reference.ValueKind != JsonValueKind.Object) continue;
                        var referenceId = reference.GetProperty("object_id").GetString();
                        if (referenceId is null || !FixedPoint(exit, referenceId)
                            || !ModelFeatureReorderState345.Equivalent(
                                FixedIntent(binding, before), FixedIntent(exit, current), cancel)) continue;
                        foreach (var end in current.Construction.Where(p => Same(Key(p.Id), referenceId)))
                        {
                            using var endGeometry = current.Sketch.GetItemGeometry(end.Id, false);
                            if (endGeometry is not null && NativeSketchMembers385.IsPoint(endGeometry)
                                && current.Sketch.ContainsObject(end.Id)) candidatesByBinding.Add((exit, end));
                        }
                    }
                }
                // Several rows may name one point, so ids are made distinct first: two matching
                // rows that both name P give one candidate P. Exactly one candidate, not already
                // used as a target, is bound; otherwise the origin branch is tried.
                var endpoints = candidatesByBinding.Select(binding => binding.End.Id).Distinct().ToArray();
                if (endpoints.Length == 1 && !ids.Values.Contains(endpoints[0]))
                {
                    id = endpoints[0];
                    candidates = current.Construction.Where(p => p.Id == id).ToArray();
                    ids.Add(point.Id, id);
                    var row = new { original = Key(point.Id), actual = Key(id), marker = (long?)null, kind = "point",
                        role = "constraint_bound_construction_anchor",
                        correspondence = "same_exact_native_GeomFix_relation_ID_and_actual_current_first_reference",
                        bindingRows = candidatesByBinding.Select(binding => binding.Binding.GetProperty("id").GetString()).Distinct().ToArray() };
                    budget.Add(row); receipt.Add(row);
                }
                else if (markers.Origin is { } original
                    && original.Point == point.Id && observedOrigin.Role is { } observed
                    && !ids.Values.Contains(observed.Point)
                    && ModelFeatureReorderState345.Equivalent(original.Intent, observed.Intent, cancel))
                {
                    // Reached only for the point captured as the origin when the current origin
                    // point is free and has an equivalent fixed intent; the origin's GeomFix
                    // relation is paired together with the point.
                    id = observed.Point;
                    candidates = current.Construction.Where(p => p.Id == id).ToArray();
                    ids.Add(point.Id, id);
                    ids.Add(original.Relation, observed.Relation);
                    var row = new { original = Key(point.Id), actual = Key(id), marker = (long?)null, kind = "point", role = "optional_native_origin_recreated", correspondence = "unique_actual_selected_sketch_point_and_whole_Fix_at_native_origin; same_owner_frame_and_fixed_intent; not_same_object_GUID",
                        originalRelation = Key(original.Relation), actualRelation = Key(observed.Relation) };
                    budget.Add(row); receipt.Add(row);
                }
            }
            // Whichever path chose id, exactly one current construction point must carry it and
            // its geometry must be equivalent to the captured one; the branches above only find
            // identity and never allow the point to move.
            Need(candidates.Length == 1 && ModelFeatureReorderState345.Equivalent(candidates[0].Geometry, point.Geometry, cancel),
                "A native construction anchor lost its exact witnessed identity or moved.", new
                {
                    phase, original = Key(point.Id), resolved = Key(id), inEdit = current.Sketch.IsInEditMode,
                    candidates = candidates.Length, geometry = point.Geometry,
                    resolvedGeometry = candidates.Length == 1 ? candidates[0].Geometry : (JsonElement?)null,
                    path = "selected_sketch_GetItemGeometry(id,false); global_coordinates",
                    constructionCandidates = current.Construction.Take(3).Select(p => new { id = Key(p.Id), geometry = p.Geometry }).ToArray(),
                    fixBindings = markers.Relations.GetProperty("constraints").EnumerateArray().Where(row => FixedPoint(row, Key(point.Id))).Take(3).Select(row => row.GetProperty("id").GetString()).ToArray(),
                    fixCandidates = currentRelations.GetProperty("constraints").EnumerateArray().Where(row => row.GetProperty("type").GetString() == "GeomFix").Take(3).Select(row => new { id = row.GetProperty("id").GetString(), first = row.GetProperty("first") }).ToArray(),
                    admission = markers.OriginAdmission,
                    observedAdmission = observedOrigin.Admission,
                    originalFixIntents = markers.Relations.GetProperty("constraints").EnumerateArray().Where(row => FixedPoint(row, Key(point.Id))).Take(3).Select(row => FixedIntent(row, before)).ToArray(),
                    candidateFixIntents = currentRelations.GetProperty("constraints").EnumerateArray().Where(row => row.GetProperty("type").GetString() == "GeomFix").Take(3).Select(row => FixedIntent(row, current)).ToArray()
                });
            // Runs on every path, including a point kept under its own id, so the origin's GeomFix
            // relation is paired even when the point needed no branch. A receipt row is written
            // only when the relation id actually changed.
            if (markers.Origin is { } origin && origin.Point == point.Id
                && observedOrigin.Role is { } optional && optional.Point == id
                && ModelFeatureReorderState345.Equivalent(origin.Intent, optional.Intent, cancel))
            {
                if (ids.TryGetValue(origin.Relation, out var knownRelation))
                    Need(knownRelation == optional.Relation, "The optional origin Fix correspondence is inconsistent.",
                        new { phase, original = Key(origin.Relation), actual = Key(optional.Relation) });
                else ids.Add(origin.Relation, optional.Relation);
                if (origin.Relation != optional.Relation)
                {
                    var row = new { original = Key(origin.Relation), actual = Key(optional.Relation), segment = (long?)null, kind = "GeomFix", role = "optional_native_origin_fix_recreated", correspondence = "same_unique_actual_optional_origin_role_and_fixed_intent; not_same_object_GUID" };
                    budget.Add(row); receipt.Add(row);
                }
            }
            // A point not yet in ids kept its own id and gets a same-id receipt row; points mapped
            // above already have rows, and TryAdd leaves their entries untouched.
            if (!ids.ContainsKey(point.Id))
            {
                var row = new { original = Key(point.Id), actual = Key(id), segment = (long?)null, kind = "point", role = "construction_anchor", correspondence = "same_exact_native_ID" };
                budget.Add(row); receipt.Add(row);
            }
            ids.TryAdd(point.Id, id);
        }
        // Every exact native structural difference must be checked
        // before a pending solve constructs private relations that would
        // otherwise mask it.
        if (solverTransition && !solved)
        {
            // While a solve is pending, relations are compared only structurally and the map is
            // returned without relation, dimension or presentation entries, so ids here covers
            // items, members, construction points and at most the origin relation.
            ValidatePendingSolverStructure(markers, current, currentRelations,
                manager, ids, cancel, phase, observedOrigin.Role);
            var pending = Wire.Element(new
            {
                phase, sketch = Key(current.Sketch.ID),
                inventory = "actual_native_GS_member_bijection_and_typed_structural_multiset; endpoint_and_relation_correspondence_pending_until_after_Apply",
                receipt,
                invariant = "pre_setter_witness_retained; no_pending_point_is_classified_as_an_endpoint"
            });
            budget.Add(pending);
            return new(ids, pending, observedOrigin.Role);
        }
        // Resolve the physical dimensional designation before the
        // adapter's forked dimension can be a native viewport object.
        // The marker receipt supplies the exact pre-editor design.
        var transferredSelectors = solverTransition ? new List<ReferenceSelector>() : null;
        // A plain transfer passes a null selector list; a solver transition collects
        // ReferenceSelectors, which are returned on the Mapping and echoed in the receipt.
        var transferred = TransferRelations(markers, current, currentRelations, manager, ids, receipt, cancel, phase, budget, observedOrigin.Role,
            solverTransition, solved, transferredSelectors);
        var map = transferredSelectors == null
            ? Wire.Element(new
            {
                phase, sketch = Key(current.Sketch.ID),
                inventory = "actual_unique_GS_marker_or_full_native_radial_binding; complete_retained_relation_intent; never_coordinate_or_name_search; no_permanent_marker_guarantee",
                receipt
            })
            : Wire.Element(new
            {
                phase, sketch = Key(current.Sketch.ID),
                inventory = "actual_unique_GS_marker_or_full_native_radial_binding; complete_retained_relation_intent; never_coordinate_or_name_search; no_permanent_marker_guarantee",
                receipt, referenceSelectors = transferredSelectors.ToArray()
            });
        budget.Add(map);
        return new(ids, map, observedOrigin.Role, transferred,
            transferredSelectors?.ToArray());
    }

    /// <summary>
    /// Pairs each retained relation with exactly one current relation row, binds relation and
    /// dimension ids into the caller's dictionary in place, and returns the presentation transfers
    /// entered along the way.
    /// </summary>
    private static NativeSketchDimensionPresentation414.Transfer[] TransferRelations(
        Markers markers, NativeSketchMembers385.Snapshot current, JsonElement currentRelations,
        Multicad.DatabaseServices.Constraints.Constraints2D manager, Dictionary<McObjectId, McObjectId> ids, List<object> receipt, Action cancel, string phase, ModelInventoryBudget budget,
        OriginRole? currentOrigin, bool solverTransition = false, bool solved = true,
        List<ReferenceSelector>? selectors = null)
    {
        // Keeps ids one-to-one: a source already present must map to the same target, and a new
        // source may not take a target already used. With R1 to S1 present, Bind(R1,S1) passes,
        // Bind(R1,S2) fails and Bind(R2,S1) fails.
        void Bind(McObjectId source, McObjectId target)
        {
            if (ids.TryGetValue(source, out var known))
                Need(known == target, "A native relation/dimension correspondence is inconsistent.",
                    new { phase, source = Key(source), target = Key(target) });
            else
            {
                Need(!ids.Values.Contains(target), "Native relation/dimension correspondence is not one-to-one.",
                    new { phase, source = Key(source), target = Key(target) });
                ids.Add(source, target);
            }
        }
        var currentRows = currentRelations.GetProperty("constraints").EnumerateArray().ToArray();
        var actualRelations = new HashSet<McObjectId>();
        var transferred = new List<NativeSketchDimensionPresentation414.Transfer>();
        // Reverse inventory from each native object to the relations using it, read once and used
        // below to prove operand bindings.
        var byMember = manager.GetAllObjectsToConstraints();

        foreach (var previous in markers.Relations.GetProperty("constraints").EnumerateArray())
        {
            // In a solver transition, designs come from SolverIntent, using the retained
            // relation's own PointRoles witnesses when source is true; otherwise from
            // NativeSketchRelations410.Design. The dimension id is replaced by a fixed
            // placeholder, or null when the row has none, so dimension ids never decide a match.
            JsonElement DesignFor(JsonElement row, NativeSketchMembers385.Snapshot inputs, bool source = false)
            {
                // During an editor transition, the retained pre-entry
                // witnesses (not the live editor objects) prove the exact
                // native endpoint roles for each typed design.
                var design = solverTransition
                    ? SolverIntent(row, inputs, cancel, source ? markers : null, source ? previous : (JsonElement?)null)
                    : NativeSketchRelations410.Design(row, inputs);
                var node = JsonNode.Parse(design.GetRawText())!.AsObject();
                node["dimension"] = row.GetProperty("dimension").ValueKind == JsonValueKind.Null ? null : "$actual_dimension_binding";
                return Wire.Element(node);
            }
            cancel();
            // Single throws InvalidOperationException unless exactly one captured helper carries
            // the retained relation id.
            var original = markers.Before.Helpers.Single(id => Same(Key(id), previous.GetProperty("id").GetString()));
            // identityMapping shares the live ids dictionary, so relations bound in earlier
            // iterations are already mapped when this relation's id and operands are translated.
            var identityMapping = new Mapping(ids, Wire.Element(new { }));
            var expectedInputs = Inputs(markers.Before, identityMapping, cancel);
            // The expected mapped intent uses the actual already-built
            // input objects.  No native identity may stand in for a
            // selected endpoint or fixed point.
            var expected = DesignFor(Identities(previous, identityMapping, cancel), expectedInputs, true);
            // A transferred editor value, or an explicit user dimension
            // designation, deliberately supersedes only its dimensional
            // branch.  The exact relation/endpoint/variable intent still
            // must match the private native designation above.
            var presentation = markers.PresentationWitnesses.SingleOrDefault(value => value.Relation == original);
            // A presentation witness lets a row match even when its dimension part differs: the
            // presentation check must accept the pair, and the row's design without its dimension
            // must still equal expected.
            bool PresentationIntent(JsonElement row) => presentation is not null
                && (solverTransition ? NativeSketchDimensionPresentation414.CandidateForSolve(presentation, previous, row, current, phase)
                    : NativeSketchDimensionPresentation414.Candidate(presentation, previous, row, current, phase))
                && ModelFeatureReorderState345.Equivalent(expected,
                    NativeSketchDimensionPresentation414.WithoutDimension(DesignFor(row, current)), cancel);
            bool Matches(JsonElement row) => ModelFeatureReorderState345.Equivalent(expected, DesignFor(row, current), cancel)
                || PresentationIntent(row);
            // The row under the mapped relation id is tried first; only when that is not unique
            // are all rows searched for a matching design. A unique row under the right id that no
            // longer matches still fails the test below.
            var candidates = currentRows.Where(row => Same(row.GetProperty("id").GetString(), identityMapping.Map(Key(original)))).ToArray();
            var candidate = candidates.Length == 1 ? candidates
                : currentRows.Where(Matches).ToArray();
            if (candidate.Length != 1 || !Matches(candidate[0]))
            {
                // Diagnostic only: compact designs of the already observed
                // rows, limited to a serialized budget.  The prior
                // relations/intents and their current candidates are the
                // exact uniqueness proof.
                int budgetValue = 2;
                var actualCandidates = new List<JsonElement>();
                // Rows most likely to be the intended one come first: the mapped id, then the same
                // string variable, then the same type, so the budget is spent on them before
                // others.
                foreach (var row in currentRows
                    .OrderByDescending(row => Same(row.GetProperty("id").GetString(), identityMapping.Map(Key(original))))
                    .ThenByDescending(row => previous.GetProperty("variable").ValueKind == JsonValueKind.String
                        && Same(row.GetProperty("variable").GetString(), previous.GetProperty("variable").GetString()))
                    .ThenByDescending(row => row.GetProperty("type").GetString() == previous.GetProperty("type").GetString()))
                {
                    cancel();
                    var design = DesignFor(row, current);
                    // differing lists each field name present in only one design or unequal in
                    // both, naming exactly what keeps this row from matching expected.
                    var compact = Wire.Element(new
                    {
                        id = row.GetProperty("id"), dimension = row.GetProperty("dimension"),
                        first = row.GetProperty("first"), second = row.GetProperty("second"),
                        third = row.GetProperty("third"), design,
                        differing = expected.EnumerateObject().Select(field => field.Name)
                            .Concat(design.EnumerateObject().Select(field => field.Name))
                            .Distinct(StringComparer.Ordinal).Where(field => !expected.TryGetProperty(field, out var priorField)
                                || !design.TryGetProperty(field, out var actualField) || !ModelFeatureReorderState345.Equivalent(priorField, actualField, cancel)).ToArray()
                    });
                    var size = JsonSerializer.SerializeToUtf8Bytes(compact, Wire.Json).Length + 1;
                    if (budgetValue + size <= 4096) { budgetValue += size; actualCandidates.Add(compact); }
                }
                // currentNativeHash is a SHA-256 hex digest of the serialized current relations,
                // identifying the network that was seen without copying all of it into the
                // payload.
                throw new DomainException("SKETCH_CORRESPONDENCE_UNAVAILABLE",
                    "A prior relation lost its exact type, native operands, endpoint/fixed intent, dimension role or control during editor transfer.",
                    false, new { phase, original = Key(original), candidates = candidate.Length, expected,
                        previousFirst = previous.GetProperty("first"),
                        scope = new
                        {
                            documentId = currentRelations.GetProperty("document_id"), sketchId = currentRelations.GetProperty("sketch_id"),
                            scopeId = currentRelations.GetProperty("scope_id"), network = currentRelations.GetProperty("network"),
                            ownerDocumentId = current.Stored.GetProperty("owner_document_id"), memberContextDocumentId = current.Stored.GetProperty("member_context_document_id")
                        },
                        currentCount = currentRows.Length,
                        actualCandidates = actualCandidates.ToArray(), actualCount = actualCandidates.Count,
                        omittedCount = currentRows.Length - actualCandidates.Count,
                        currentNativeHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(currentRelations, Wire.Json))),
                        budget = "complete_already_observed_designs; actual_serialized4096byte_array_budget; no_further_native_read_or_admission_change" });
            }
            var currentRow = candidate[0];
            var actual = current.Helpers.Single(id => Same(Key(id), currentRow.GetProperty("id").GetString()));
            // actualRelations stops two retained relations from landing on one current relation;
            // in a solver transition its final count is also compared with the number of current
            // rows.
            Need(actualRelations.Add(actual), "Two prior relations map to one actual current relation.", new { phase, original = Key(original), actual = Key(actual) });
            using var info = manager.GetConstraintInfo(actual);
            Need(info is not null, "The transferred native relation has no live manager receipt.", new { phase, actual = Key(actual) });
            // An endpoint can be a newly inserted point with no durable
            // GS marker.  Bind it temporarily through its actual native
            // relation/segment, not by a coordinate search.
            var temporary = false;
            foreach (var reference in new[] { info!.FirstObject, info.SecondObject, info.ThirdObject }
                .Where(value => value is not null && !value.ObjectId.IsNull))
            {
                // An operand counts as bound when the reverse inventory lists this relation under
                // the operand object itself, or under a current member with that ObjectId and
                // segment index, which covers polyline segments addressed through their parent.
                var boundToObject = byMember is not null && byMember.Any(pair => (pair.Key == reference.ObjectId
                    || current.Members.Any(member => member.Id == pair.Key && member.ObjectId == reference.ObjectId
                        && member.Segment == reference.PolylineSegmentIndex)) && pair.Value?.Contains(actual) == true);
                // Otherwise the relation must be the current origin's own whole-point GeomFix on
                // that very point.
                var boundToOrigin = currentOrigin is { } origin && origin.Relation == actual && origin.Point == reference.ObjectId && FixedPoint(currentRow, Key(origin.Point));
                Need(boundToObject || boundToOrigin, "The transferred relation lacks its exact current native operand/segment/relation binding.",
                    new { phase, actual = Key(actual), reference = Key(reference.ObjectId), boundToObject, boundToOrigin });
                // temporary becomes true as soon as one operand is bound only through the origin,
                // and is shown in the receipt row.
                temporary |= !boundToObject && boundToOrigin;
            }
            Bind(original, actual);
            if (solverTransition)
            {
                // During an edited solve, the exact retained witnesses are
                // the typed intent.
                Need(info.VarId.IsNull == (previous.GetProperty("variable").ValueKind == JsonValueKind.Null)
                    && (info.VarId.IsNull || Same(Key(info.VarId), previous.GetProperty("variable").GetString())),
                    "A solver transition changed the exact permanent dimensional variable identity.",
                    new { phase, original = Key(original), actual = Key(actual) });
                // Only object operands carrying a selector or a point array produce a selector
                // record, and SourcePointRole must then find the pre-setter witness. selectors is
                // non-null here because ResolveCore passes a list whenever solverTransition is
                // true.
                foreach (var field in new[] { "first", "second", "third" })
                {
                    cancel();
                    var priorValue = previous.GetProperty(field);
                    var currentValue = currentRow.GetProperty(field);
                    if (priorValue.ValueKind != JsonValueKind.Object || (priorValue.GetProperty("subentity_id").ValueKind == JsonValueKind.Null
                        && priorValue.GetProperty("point").ValueKind != JsonValueKind.Array)) continue;
                    var role = SourcePointRole(markers, previous, field, cancel);
                    if (role is not null)
                        selectors!.Add(new(Key(original), Key(actual), field,
                            priorValue.GetProperty("subentity_id").GetString()!,
                            currentValue.GetProperty("subentity_id").GetString()!,
                            currentValue.GetProperty("subentity_type").GetString()!, role));
                }
            }
            // A matching presentation is entered for this relation and added to the returned
            // transfers; a witness that does not match is handed to Persistent when the sketch is
            // not in edit mode, and otherwise left alone.
            if (PresentationIntent(currentRow))
            {
                transferred.Add(solverTransition
                    ? NativeSketchDimensionPresentation414.EnterForSolve(
                        presentation!, actual, info, manager, current, currentRelations, cancel, phase)
                    : NativeSketchDimensionPresentation414.Enter(
                        presentation!, actual, info, manager, current, currentRelations, cancel));
            }
            else if (presentation is not null && !current.Sketch.IsInEditMode)
                NativeSketchDimensionPresentation414.Persistent(
                    presentation, actual, info, current, cancel);
            // A retained dimension needs a live DimId among the current helpers; binding it
            // through Bind keeps dimension ids one-to-one with relation ids.
            if (previous.GetProperty("dimension").ValueKind == JsonValueKind.String)
            {
                var dimension = markers.Before.Helpers.Single(id => Same(Key(id), previous.GetProperty("dimension").GetString()));
                Need(!info.DimId.IsNull && current.Helpers.Contains(info.DimId), "A retained dimensional relation lost its actual native dimension binding.",
                    new { phase, actual = Key(actual) });
                Bind(dimension, info.DimId);
            }
            var entry = new { original = Key(original), actual = Key(actual), marker = (long?)null, kind = currentRow.GetProperty("type").GetString(),
                role = "retained_relation", correspondence = "unique_complete_native_relation_intent_and_exact_current_operand_binding; reverse_inventory_or_observed_fixed_origin_receipt; owner_variable_unchanged", temporary };
            budget.Add(entry);
            receipt.Add(entry);
        }
        // After every relation, the retained relations and inputs are remapped through the
        // completed ids with presentations and selectors applied, and captured together as one
        // state.
        var transferredMapping = new Mapping(ids, Wire.Element(new { }), null, transferred.ToArray(), selectors?.ToArray());
        var marginal = Inputs(markers.Before, transferredMapping, cancel);
        var state = NativeSketchRelations410.Capture(Relations(markers.Relations, transferredMapping, cancel), marginal, cancel);
        // Outside a solver transition, the remapped retained state is compared with the current
        // relations by Retained in one call.
        if (!solverTransition)
        {
            // Compare the native manager's exact target scope/network,
            // before that scope can be replaced by the fork's scope.
            NativeSketchRelations410.Retained(state, currentRelations, current, cancel, true);
        }
        else
        {
            // The complete native solver comparison is later, after Apply.
            // Structural primary admission still gates the edited solver
            // input.
            NativeSketchRelations410.Capture(currentRelations, current, cancel);
            // Every current row must have been claimed by some retained relation: 5 retained
            // relations matched against 6 current rows fail, so an added relation cannot pass
            // unnoticed.
            Need(actualRelations.Count == currentRows.Length,
                "A native solver transition introduced or lost an unaccounted relation.",
                new { phase, actual = actualRelations.Count, current = currentRows.Length });
            if (solved) NativeSketchMembers385.ValidateSmoothRelations(currentRelations, current, cancel);
        }
        return transferred.ToArray();
    }

    /// <summary>
    /// Returns null for an operand that is not an object. Otherwise exactly one witness must exist
    /// for this relation id and field, naming the same object, selector and segment; its role is
    /// returned. GetInt32 on segment assumes a number there.
    /// </summary>
    private static string? SourcePointRole(Markers markers, JsonElement relation, string field, Action cancel)
    {
        cancel();
        var reference = relation.GetProperty(field);
        if (reference.ValueKind != JsonValueKind.Object) return null;
        var proofs = (markers.PointRoles ?? []).Where(role =>
            Same(role.Relation, relation.GetProperty("id").GetString()) && role.Field == field).ToArray();
        Need(proofs.Length == 1 && Same(proofs[0].ObjectId, reference.GetProperty("object_id").GetString())
            && Same(proofs[0].Selector, reference.GetProperty("subentity_id").GetString())
            && proofs[0].Segment == reference.GetProperty("segment").GetInt32(),
            "The pending native binding lacks its exact original pre-setter endpoint-intent witness.",
            new { relation = relation.GetProperty("id"), field });
        return proofs[0].Role;
    }

    /// <summary>
    /// Before a pending solve, prove that the editor kept the retained
    /// relation structure and that every native relation is bound to an
    /// actual selected input or to the observed origin.
    /// </summary>
    private static void ValidatePendingSolverStructure(Markers markers, NativeSketchMembers385.Snapshot current,
        JsonElement relations, Multicad.DatabaseServices.Constraints.Constraints2D manager, Dictionary<McObjectId, McObjectId> ids,
        Action cancel, string phase, OriginRole? origin)
    {
        // mapped shares ids, so retained source rows are described with current ids; mappedInputs
        // is the captured snapshot rewritten through it and is used to canonicalise segments on
        // the retained side.
        var mapped = new Mapping(ids, Wire.Element(new { }));
        var mappedInputs = Inputs(markers.Before, mapped, cancel);
        // Only source rows get their object ids mapped; observed rows already hold current ids.
        // Selectors, points, values and expressions are left out, so a changed endpoint selector
        // alone does not fail this comparison.
        JsonElement Design(JsonElement row, NativeSketchMembers385.Snapshot inputs, bool source)
        {
            // The structural design keeps only type, roles, operands and
            // variable; endpoint roles are not rediscovered here.
            var design = new JsonObject
            {
                ["type"] = row.GetProperty("type").GetString(),
                ["dimensional"] = row.GetProperty("dimensional").GetBoolean(),
                ["geometrical"] = row.GetProperty("geometrical").GetBoolean(),
                ["first"] = Do(row.GetProperty("first")), ["second"] = Do(row.GetProperty("second")), ["third"] = Do(row.GetProperty("third")),
                ["variable"] = row.GetProperty("variable").GetString()
            };
            // CanonicalSegments normalises segment operands against the given inputs before the
            // design is turned into text.
            NativeSketchRelations410.CanonicalSegments(design, inputs);
            return Wire.Element(design);
            JsonNode? Do(JsonElement value)
            {
                if (value.ValueKind == JsonValueKind.Null) return null;
                return new JsonObject
                {
                    ["object_id"] = source ? mapped.Map(value.GetProperty("object_id").GetString()!) : value.GetProperty("object_id").GetString(),
                    ["segment"] = value.GetProperty("segment").GetInt32()
                };
            }
        }
        // Both sides become ordinally sorted lists of raw JSON text, so the comparison is multiset
        // equality: order is ignored but a duplicated or missing relation changes the list, e.g.
        // retained [A,A,B] against current [A,B,B] fails.
        var pending = markers.Relations.GetProperty("constraints").EnumerateArray()
            .Select(row => Design(row, mappedInputs, true).GetRawText()).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var observed = relations.GetProperty("constraints").EnumerateArray()
            .Select(row => Design(row, current, false).GetRawText()).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        Need(pending.SequenceEqual(observed), "The pending editor changed native constraint/member/control structure before its solve.",
            new { phase, pending = pending.Length, current = observed.Length });

        // Every native relation in the sketch's solver scope must be
        // bound to an actual selected input or to the observed origin.
        var reverse = manager.GetAllObjectsToConstraints();
        Need(reverse is not null, "The pending editor solver reverse inventory is unavailable.", new { phase });
        // The complete inventory comes from the manager rather than the relations JSON, so a
        // relation absent from that JSON is still checked; a null inventory throws
        // CONSTRAINTS_UNAVAILABLE.
        foreach (var relationId in NativeSketchInventory.CompleteIds(manager, cancel, current.Sketch)
            ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "The pending editor relation inventory disappeared.", false, null))
        {
            cancel();
            using var info = manager.GetConstraintInfo(relationId);
            Need(info is not null, "A pending editor relation has no native receipt.", new { phase, relation = Key(relationId) });
            foreach (var reference in new[] { info.FirstObject, info.SecondObject, info.ThirdObject }
                .Where(value => value is not null && !value.ObjectId.IsNull))
            {
                // Same reverse-binding rule as in TransferRelations, except that an origin-bound
                // relation is not tested with FixedPoint here.
                var boundToObject = reverse.Any(pair => (pair.Key == reference.ObjectId
                    || current.Members.Any(member => member.Id == pair.Key && member.ObjectId == reference.ObjectId
                        && member.Segment == reference.PolylineSegmentIndex)) && pair.Value?.Contains(relationId) == true);
                var boundToOrigin = origin is not null && origin.Relation == relationId && origin.Point == reference.ObjectId;
                Need(boundToObject | boundToOrigin, "A pending native relation lacks its actual selected input/relation reverse binding.", new { phase, relation = Key(relationId), reference = Key(reference.ObjectId) });
            }
        }
    }

    /// <summary>
    /// Construct a native solver endpoint receipt from exact Multicad
    /// part/selector evidence.  The endpoint role is never derived from
    /// a coordinate convention.
    /// </summary>
    internal static string? SolverPointRole(JsonElement relation, string field, NativeSketchMembers385.Snapshot inputs, Action cancel)
    {
        // Proves the endpoint role of one operand from current evidence; TransferRelations reaches
        // it through SolverIntent only for non-source designs, which read roles from retained
        // witnesses instead.
        cancel();
        var reference = relation.GetProperty(field);
        // No role for a non-object operand, or for one that carries neither a subentity selector
        // nor a point array.
        if (reference.ValueKind != JsonValueKind.Object
            || (reference.GetProperty("subentity_id").ValueKind == JsonValueKind.Null
                && reference.GetProperty("point").ValueKind != JsonValueKind.Array)) return null;
        var objectId = reference.GetProperty("object_id").GetString()!;
        var segment = reference.GetProperty("segment").GetInt32();
        if (reference.GetProperty("subentity_id").ValueKind == JsonValueKind.Null)
        {
            // A whole construction point fixed by GeomFix has no endpoint role.
            if (relation.GetProperty("type").GetString() == "GeomFix"
                && inputs.Construction.Any(point => Same(Key(point.Id), objectId))) return null;
            // An unmarked radial operand is the exact whole circular item
            // selected by the native radial binding; it has no endpoint.
            if (field == "first"
                && relation.GetProperty("type").GetString() is "DimRadial" or "DimDiametrical"
                && relation.GetProperty("second").ValueKind == JsonValueKind.Null
                && relation.GetProperty("third").ValueKind == JsonValueKind.Null
                && inputs.Members.Count(member => Same(Key(member.Id), objectId) && member.Id == member.ObjectId
                    && !member.Segment.HasValue && member.Curve.Kind is "circle" or "arc") == 1) return null;
        }
        // A member qualifies by its own id, or by its ObjectId when it is whole or lies on the
        // same segment; exactly one must remain before NativeSketchMembers385.PointRole is asked
        // for a role.
        var matches = inputs.Members.Where(member => Same(Key(member.Id), objectId)
            || (Same(Key(member.ObjectId), objectId) && (!member.Segment.HasValue || member.Segment == segment))).ToArray();
        Need(matches.Length == 1, "A solver reference lacks its exact member/segment before endpoint-role proof.",
            new { relation = relation.GetProperty("id"), field, objectId });
        var role = NativeSketchMembers385.PointRole(inputs, matches[0], reference);
        Need(role is not null, "An arbitrary native point is not a proved endpoint or center selector.",
            new { relation = relation.GetProperty("id"), field, objectId });
        return role;
    }

    /// <summary>
    /// With source given, roles come from the retained witnesses through SourcePointRole; otherwise
    /// they are proved from inputs by SolverPointRole.
    /// </summary>
    private static JsonElement SolverIntent(
        JsonElement relation, NativeSketchMembers385.Snapshot inputs, Action cancel,
        Markers? source = null, JsonElement? original = null)
    {
        var design = JsonNode.Parse(NativeSketchRelations410.Design(relation, inputs).GetRawText())!.AsObject();
        foreach (var field in new[] { "first", "second", "third" })
        {
            var role = source is null ? SolverPointRole(relation, field, inputs, cancel)
                : SourcePointRole(source, original!.Value, field, cancel);
            if (role is null) continue;
            // Keep the typed designation, but never feed public marker
            // ordinals into the next internal solve.
            design[field]!["subentity_id"] = "$native_endpoint_role:" + role;
            // Both selector and subtype are replaced by the role: a role string r gives
            // subentity_id equal to the prefix followed by r, and subentity_type equal to r.
            design[field]!["subentity_type"] = role;
        }
        // Only dimensional rows with a string variable lose their expression and value; others
        // keep the full design.
        if (relation.GetProperty("dimensional").GetBoolean()
            && relation.GetProperty("variable").ValueKind == JsonValueKind.String)
        {
            // The permanent variable is the retained unary designation;
            // its expression and value are not part of the intent.
            design["expression"] = null;
            design["value"] = null;
        }
        return Wire.Element(design);
    }

    /// <summary>
    /// True only for a GeomFix whose first operand is the given object, with no second or third
    /// operand, no variable and no dimension; a selector on the first operand is not examined.
    /// </summary>
    private static bool FixedPoint(JsonElement row, string pointId) =>
        row.GetProperty("type").GetString() == "GeomFix"
        && row.GetProperty("first") is JsonElement first && first.ValueKind == JsonValueKind.Object
        && Same(first.GetProperty("object_id").GetString(), pointId)
        && row.GetProperty("second").ValueKind == JsonValueKind.Null
        && row.GetProperty("third").ValueKind == JsonValueKind.Null
        && row.GetProperty("variable").ValueKind == JsonValueKind.Null
        && row.GetProperty("dimension").ValueKind == JsonValueKind.Null;

    /// <summary>
    /// True for a dimensional DimRadial or DimDiametrical row on the whole object, meaning a null
    /// selector, with no second or third operand and a string variable.
    /// </summary>
    private static bool RadialBinding(JsonElement row, string objectId) =>
        row.GetProperty("type").GetString() is "DimRadial" or "DimDiametrical"
        && row.GetProperty("dimensional").GetBoolean()
        && row.GetProperty("first") is { } first && first.ValueKind == JsonValueKind.Object
        && Same(first.GetProperty("object_id").GetString(), objectId)
        && first.GetProperty("subentity_id").ValueKind == JsonValueKind.Null
        && row.GetProperty("second").ValueKind == JsonValueKind.Null
        && row.GetProperty("third").ValueKind == JsonValueKind.Null
        && row.GetProperty("variable").ValueKind == JsonValueKind.String;

    /// <summary>
    /// Observe the exact MCS variable for a retained dimension in its
    /// actual permanent owner document.  An invalid/foreign owner,
    /// missing metadata or non-finite value is rejected.
    /// </summary>
    internal static JsonElement OwnerVariable(
        NativeSketchMembers385.Snapshot inputs, McObjectId variable, Action cancel)
    {
        cancel();
        // The variables manager is taken from the sketch entity's own document and must report
        // that document's id and the SketchMCS network type, so a variable from another document
        // cannot be read as the owner's.
        var owner = inputs.Sketch.DbEntity!.Document!;
        using var manager = owner.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.cnt_SketchMCS);
        Need(manager is not null && manager.DocumentId == owner.ID
            && manager.ConstraintsNetworkType == Multicad.DatabaseServices.Constraints.Constraint2dNetType.cnt_SketchMCS,
            "The permanent sketch-owner MCS variable scope is unavailable for its retained radial binding.",
            new { sketch = Key(inputs.Sketch.ID), variable = Key(variable) });
        var variables = manager.GetAllVariables();
        // Count rather than Contains, so a variable listed twice in the inventory is rejected like
        // an absent one.
        Need(variables is not null && variables.Count(id => id == variable) == 1,
            "The retained radial variable is not unique in its actual permanent-owner MCS inventory.",
            new { sketch = Key(inputs.Sketch.ID), variable = Key(variable) });
        ModelInventoryBudget.Ids(variables, cancel);
        var info = manager.GetVariableInfo(variable);
        Need(info is not null, "The exact retained radial variable metadata is unavailable.",
            new { sketch = Key(inputs.Sketch.ID), variable = Key(variable) });
        var host = manager.GetVariableHostObjectId(variable);
        // A variable without a value is still accepted and recorded as unavailable; ResolveCore
        // requires an available value on both readings.
        var hasValue = manager.GetVariableValue(variable, out var value);
        Need(!hasValue || double.IsFinite(value), "The retained radial variable has a nonfinite observed value.",
            new { sketch = Key(inputs.Sketch.ID), variable = Key(variable) });
        // Name, expression, host and value all enter the receipt, so any change in them makes the
        // two readings differ when ResolveCore compares them.
        var receipt = new
        {
            document = Key(owner.ID), variable = Key(variable), kind = info.Type.ToString(),
            name = info.Name, expression = info.Expression,
            host = host.IsNull ? null : Key(host), valueAvailable = hasValue,
            value = hasValue ? value : (double?)null
        };
        var element = Wire.Element(receipt);
        new ModelInventoryBudget(cancel).Add(element);
        return element;
    }

    /// <summary>
    /// Blanks first.object_id so two GeomFix rows compare on everything except the fixed point's
    /// identity; a null inputs is passed through to Design.
    /// </summary>
    private static JsonElement FixedIntent(JsonElement relation, NativeSketchMembers385.Snapshot? inputs = null)
    {
        var design = JsonNode.Parse(NativeSketchRelations410.Design(relation, inputs).GetRawText())!.AsObject();
        design["first"]!["object_id"] = null;
        return Wire.Element(design);
    }

    /// <summary>
    /// The role is returned only when every check passes. The second element is always a diagnostic
    /// from Reject, whose reason is observed_optional_origin_role on success.
    /// </summary>
    private static (OriginRole? Role, JsonElement Admission) ObserveOrigin(
        NativeSketchMembers385.Snapshot inputs, JsonElement relations, Action cancel, bool requireCleanMetadata = false)
    {
        // These locals start null and are filled as checks advance; Reject captures them, so its
        // diagnostic shows how far the check got, with null for steps not reached.
        int? onlyCount = null, pointCount = null, fixCount = null, objectCount = null, helperCount = null;
        bool? constructionListed = null, memberCollision = null, contains = null;
        double[]? nativeOrigin = null;
        string? candidateId = null, geometryKind = null;
        object? metadataFlags = null;
        // The containing-object list only feeds the count and constructionListed in the
        // diagnostic; admission never depends on it.
        var only = inputs.Sketch.GetContainingObjects(false, false, true);
        if (only is not null)
        {
            ModelInventoryBudget.Ids(only, cancel);
            onlyCount = only.Count;
        }
        // The sketch-space origin is transformed to world coordinates, and construction points are
        // compared against that world position.
        var origin = inputs.Sketch.TransformPointSketchToWorld(Point3d.Origin);
        if (!double.IsFinite(origin.X) || !double.IsFinite(origin.Y) || !double.IsFinite(origin.Z))
            return (null, Reject("native_origin_nonfinite"));
        nativeOrigin = [origin.X, origin.Y, origin.Z];
        // Each point's geometry receipt must carry a point array of three numbers; SamePoint
        // decides coincidence with the origin.
        var points = inputs.Construction.Where(point =>
        {
            cancel();
            var data = point.Geometry.GetProperty("point");
            return NativeSketchRelations410.SamePoint(new Point3d(data[0].GetDouble(), data[1].GetDouble(), data[2].GetDouble()), origin);
        }).ToArray();
        pointCount = points.Length;
        // Zero or several coincident construction points give no origin role.
        if (points.Length != 1) return (null, Reject("construction_origin_not_unique"));
        var anchor = points[0];
        candidateId = Key(anchor.Id);
        constructionListed = only?.Contains(anchor.Id);
        // A WCS-coincident ordinary/reference member is never a service
        // origin.
        memberCollision = inputs.Members.Any(member => member.Id == anchor.Id || member.ObjectId == anchor.Id);
        // A member or segment parent at the same id is refused, even though it coincides with the
        // origin.
        if (memberCollision == true) return (null, Reject("origin_is_ordinary_or_projected_member"));
        using var geometry = inputs.Sketch.GetItemGeometry(anchor.Id, false);
        contains = inputs.Sketch.ContainsObject(anchor.Id);
        geometryKind = geometry?.GeometryType.ToString();
        // The candidate must still be inside the sketch, with live point geometry at the origin.
        if (contains != true || geometry is null || !NativeSketchMembers385.IsPoint(geometry)
            || !NativeSketchRelations410.SamePoint(geometry.Point, origin))
            return (null, Reject("current_native_origin_point_not_verified"));
        // Exactly one whole-point GeomFix on the candidate must exist in the given relations.
        var whole = relations.GetProperty("constraints").EnumerateArray().Where(row => FixedPoint(row, Key(anchor.Id))).ToArray();
        fixCount = whole.Length;
        if (whole.Length != 1) return (null, Reject("origin_whole_point_fix_not_unique"));
        // Exactly one stored object entry may carry the candidate's id; its native_metadata is
        // read next.
        var objects = inputs.Stored.GetProperty("objects").EnumerateArray().Where(value =>
            Same(value.GetProperty("id").GetString(), Key(anchor.Id))).ToArray();
        objectCount = objects.Length;
        if (objects.Length != 1) return (null, Reject("origin_object_metadata_not_unique"));
        foreach (var value in objects)
        {
            var metadata = value.GetProperty("native_metadata");
            var absent = value.TryGetProperty("resident_native_object_absent", out var resident) && resident.GetBoolean();
            var scope = metadata.TryGetProperty("scope", out var exactScope) ? exactScope.GetString() : null;
            metadataFlags = new { absent, scope };
            // Under requireCleanMetadata, a resident origin is admitted only with scope
            // exact_resident_DWG_owned_metadata and no user data; any other scope rejects. An
            // origin marked resident_native_object_absent, or any origin when the flag is false,
            // skips this block.
            if (requireCleanMetadata && !absent)
            {
                // A resident origin must carry no observed user data.
                if (metadata.TryGetProperty("scope", out var resident2) && resident2.GetString() == "exact_resident_DWG_owned_metadata")
                {
                    var exact = metadata.GetProperty("metadata");
                    var root = exact.GetProperty("root");
                    var hasFieldsPresent = root.TryGetProperty("HasFields", out var hf);
                    bool? hasFields = hasFieldsPresent ? hf.GetBoolean() : null;
                    int ownedCount = exact.GetProperty("owned").GetArrayLength();
                    int reactors = root.GetProperty("reactors").GetArrayLength();
                    bool rawXData = root.GetProperty("xdata").ValueKind is not JsonValueKind.Null;
                    bool extension = root.GetProperty("extension_handle").ValueKind is not JsonValueKind.Null;
                    metadataFlags = new
                    {
                        absent = false, scope, hasFieldsPresent, root = hasFields, fields = ownedCount,
                        reactors, xdata = rawXData, extension
                    };
                    // Admitted only when HasFields is present and false, with no owned fields,
                    // reactors, xdata or extension handle; any other combination, including an
                    // absent HasFields, rejects.
                    if (!(!hasFieldsPresent || hasFields == true || ownedCount != 0 || reactors != 0 || rawXData || extension))
                        continue;
                    return (null, Reject("origin_has_observed_user_data_or_unknown_resident_fields"));
                }
                return (null, Reject("origin_resident_user_metadata_unavailable"));
            }
        }
        var relation = whole[0].GetProperty("id").GetString()!;
        var helpers = inputs.Helpers.Where(id => Same(Key(id), relation)).ToArray();
        helperCount = helpers.Length;
        if (helpers.Length != 1) return (null, Reject("origin_fix_native_helper_identity_not_unique"));
        // The relation helper must be unique among the snapshot's helpers; the returned intent is
        // taken from the same single GeomFix row.
        return (new(anchor.Id, helpers[0], FixedIntent(whole[0], inputs)), Reject("observed_optional_origin_role"));

        JsonElement Reject(string reason) => Wire.Element(new
        {
            reason,
            requireCleanMetadata,
            onlyCount,
            constructionListed,
            constructionCount = inputs.Construction.Length,
            nativeOrigin,
            pointCount,
            candidateId,
            geometryKind,
            memberCollision,
            contains,
            fixCount,
            objectCount,
            helperCount,
            metadataFlags,
            proof = "actual_same_manager_whole_point_Fix_reference; selected_sketch_GetItemGeometry_and_ContainsObject; auxiliary_construction_list_not_authoritative"
        });
    }

    /// <summary>
    /// Rewrites the operand ids of a public constraint spec through the mapping; null second and
    /// third operands stay null.
    /// </summary>
    internal static NanoCAD.Contracts.SketchConstraintSpec Spec(NanoCAD.Contracts.SketchConstraintSpec spec, Mapping mapping) =>
        spec with
        {
            First = mapping.Map(spec.First), Second = spec.Second is null ? null : mapping.Map(spec.Second),
            Third = spec.Third is null ? null : mapping.Map(spec.Third)
        };

    /// <summary>
    /// Each IDs dictionary is directional: Original/previous-run IDs
    /// map to the native IDs they observed.  Invert only
    /// that exact exit correspondence for the editor fork.  Never use a
    /// geometry, order, marker, transaction or maximum-ID fallback.
    /// </summary>
    internal static Mapping Transition(Mapping from, Mapping to)
    {
        // The exit map is inverted and chained: from holding O to X and to holding O to Y gives X
        // to Y; if to has no entry for O, X maps back to O. ToDictionary throws if two originals
        // share one exit id.
        var ids = from.Ids.ToDictionary(pair => pair.Value, pair => to.Map(pair.Key));
        void Bind(McObjectId source, McObjectId target)
        {
            if (ids.TryGetValue(source, out var known))
                Need(known == target, "The native optional origin correspondence is inconsistent.",
                    new { source = Key(source), target = Key(target) });
            else
            {
                Need(!ids.Values.Contains(target), "The native optional origin correspondence is not one-to-one.",
                    new { source = Key(source), target = Key(target) });
                ids.Add(source, target);
            }
        }
        // Origin ids are paired only when both sides observed an origin with equivalent fixed
        // intent; Bind keeps the result one-to-one.
        if (from.ServiceOrigin is { } oldOrigin && to.ServiceOrigin is { } newOrigin)
        {
            Need(ModelFeatureReorderState345.Equivalent(oldOrigin.Intent, newOrigin.Intent, () => { }), "The native optional editor-origin fixed intent changed during network transfer.",
                new { phase = "editor_origin_transfer", oldOrigin = oldOrigin.Intent, newOrigin = newOrigin.Intent });
            Bind(oldOrigin.Point, newOrigin.Point);
            Bind(oldOrigin.Relation, newOrigin.Relation);
        }
        var presentations = new List<NativeSketchDimensionPresentation414.Transfer>();
        foreach (var entry in from.Presentations ?? [])
        {
            // Each exit presentation must be editor-only (no source dimension, a target
            // dimension), have no entrance counterpart, and its target relation must already map
            // to the entrance relation; the carried transfer then has no target dimension.
            Need(entry.SourceDimension.IsNull && !entry.TargetDimension.IsNull
                && (to.Presentations ?? []).All(value => value.SourceRelation != entry.SourceRelation)
                && ids.TryGetValue(entry.TargetRelation, out var relation) && relation == to.Map(entry.SourceRelation),
                "The editor-only radial presentation lacks its strictly restored persistent relation correspondence.",
                new { phase = "editor_dimension_presentation_exit", sourceRelation = Key(entry.SourceRelation),
                    targetRelation = Key(entry.TargetRelation), targetDimension = Key(entry.TargetDimension) });
            presentations.Add(new NativeSketchDimensionPresentation414.Transfer(
                entry.TargetRelation, to.Map(entry.SourceRelation), entry.TargetDimension, McObjectId.Null, entry.Variable));
        }
        // The receipt nests the exit and entrance receipts; reference selectors are not carried
        // over.
        return new(ids, Wire.Element(new { exit = from.Receipt, entrance = to.Receipt }),
            to.ServiceOrigin, presentations.ToArray());
    }

    /// <summary>
    /// The returned relations/inventory must belong to exactly the fork
    /// and mapping that will receive public mutations.  No geometry,
    /// marker, transaction number, maximum-ID fallback or "plausible"
    /// relation is accepted.
    /// </summary>
    internal static JsonElement Relations(JsonElement source, Mapping mapping, Action cancel)
    {
        // Identities maps every identity field first; Apply then applies the mapping's
        // presentation transfers to the remapped relations.
        var relations = Identities(source, mapping, cancel);
        return NativeSketchDimensionPresentation414.Apply(
            relations, mapping.Presentations ?? [], cancel);
    }

    /// <summary>
    /// Returns a copy of the snapshot whose member ids, parent ids, curve ids, stored JSON,
    /// construction ids and helpers are all rewritten through the mapping; geometry and roles are
    /// unchanged.
    /// </summary>
    internal static NativeSketchMembers385.Snapshot Inputs(NativeSketchMembers385.Snapshot before, Mapping mapping, Action cancel) =>
        before with
        {
            Members = before.Members.Select(m => m with { Id = mapping.Map(m.Id), ObjectId = mapping.Map(m.ObjectId), Curve = m.Curve with { Id = Key(mapping.Map(m.Id)) } }).ToArray(),
            Stored = Identities(before.Stored, mapping, cancel),
            Construction = before.Construction.Select(p => p with { Id = mapping.Map(p.Id) }).ToArray(),
            Helpers = before.Helpers.Select(mapping.Map).ToArray()
        };

    /// <summary>
    /// Exact allowlist of public construction identity carriers.  Every
    /// nested receipt is retained by default; every observed identity
    /// field is mapped.  Geometry, expression, value and other intent
    /// fields are never coordinate-/counter-matched.
    /// </summary>
    internal static JsonElement Identities(JsonElement source, Mapping mapping, Action cancel)
    {
        // Works on a parsed copy, so source is left intact; the walk rewrites identity strings in
        // place and reorders lists so two receipts describing the same objects serialise alike.
        var node = JsonNode.Parse(source.GetRawText())!;
        // Keys whose string values are single ids and are mapped one by one.
        var fields = new HashSet<string>(StringComparer.Ordinal)
        {
            "id", "mc_id", "native_id", "source_id", "object_id", "member_id", "element_id", "constraint_id", "variable", "dimension", "host_id", "host_object_id", "source_object_id"
        };
        // Keys whose arrays hold bare id strings, mapped and then sorted.
        var sets = new HashSet<string>(StringComparer.Ordinal)
        {
            "containing_ids", "dependencies", "stable_dependencies", "sketch_dependencies", "native_source_ids", "member_ids", "projection_ids"
        };
        // Keys whose arrays hold row objects, walked and then sorted by their own ids.
        var rows = new HashSet<string>(StringComparer.Ordinal) { "members", "objects", "construction", "nodes", "constraint_helpers", "constraints" };
        void Walk(JsonNode? node, string? key = null)
        {
            cancel();
            switch (node)
            {
                case JsonObject common:
                {
                    // ownerId is read before the loop maps id, so selector matching below sees the
                    // id as it stood in the source.
                    var objectValue = common["id"] as JsonValue;
                    string? ownerId = objectValue is not null && objectValue.TryGetValue<string>(out var id) ? id : null;
                    // Iterates a copy of the entries because mapped values are assigned back into
                    // the same object during the loop.
                    foreach (var pair in common.ToArray())
                    {
                        // Native metadata, raw data and expressions are
                        // private reversible data, not identity references.
                        if (pair.Value is null || pair.Key is "native_metadata" or "metadata" or "data" or "expression")
                            continue;
                        // A string under an identity key is replaced by its mapped id; any other
                        // value, object or array, is walked with its key so the array branch can
                        // recognise set and row lists.
                        if (fields.Contains(pair.Key) && pair.Value is JsonValue single && single.TryGetValue<string>(out var handle) && handle is not null)
                        {
                            common[pair.Key] = mapping.Map(handle);
                        }
                        else Walk(pair.Value, pair.Key);
                    }
                    // Selectors apply only to the object whose id names their relation, original
                    // or current, and only to the named operand field; the present selector must
                    // already be one of the two witnessed values before it and any subentity_type
                    // are set to the current ones.
                    if (ownerId is not null)
                    {
                        // Direction-specific selectors name the proved
                        // primary native target of this relation only.
                        foreach (var selector in mapping.ReferenceSelectors ?? [])
                        {
                            if (!(Same(ownerId, selector.OriginalRelation) || Same(ownerId, selector.CurrentRelation))) continue;
                            var reference = common[selector.Field] as JsonObject;
                            if (reference is null) continue;
                            var observed = reference["subentity_id"]?.GetValue<string>();
                            Need(Same(observed, selector.OriginalSelector) || Same(observed, selector.CurrentSelector),
                                "A local expected selector does not match its witnessed original/current native reference.",
                                new { relation = ownerId, field = selector.Field });
                            reference["subentity_id"] = selector.CurrentSelector;
                            if (reference.ContainsKey("subentity_type")) reference["subentity_type"] = selector.CurrentSubtype;
                        }
                    }
                    // A native sketch inventory is checked for unique
                    // element identities and put into a stable order.
                    if (common["kind"]?.GetValue<string>() == "sketch")
                    {
                        // Only sketch objects with identity_scope bridge_document_revision and an
                        // elements array are normalised: each element needs a non-empty
                        // element_id, ids must be distinct ignoring case, and elements are sorted
                        // ordinally by element_id.
                        if (common["identity_scope"]?.GetValue<string>() == "bridge_document_revision"
                            && common["elements"] is JsonArray inventory)
                        {
                            var objects = inventory.Select(value => value?.AsObject()).ToArray();
                            Need(objects.All(value => value?["element_id"] is JsonValue element
                                && element.TryGetValue<string>(out var elementId) && !string.IsNullOrEmpty(elementId)),
                                "A native sketch inventory lacks exact element identities.",
                                new { inventory = "native_sketch_inventory", field = "element_id" });
                            var ids = objects.Select(value => value!["element_id"]!.GetValue<string>()).ToArray();
                            Need(ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() == ids.Length,
                                "A native sketch inventory repeats an element identity.",
                                new { inventory = "native_sketch_inventory", field = "element_id" });
                            // Elements are re-parsed into fresh nodes before the array is cleared
                            // and refilled, because a JsonNode can belong to only one parent.
                            var values = objects.OrderBy(value => value!["element_id"]!.GetValue<string>(), StringComparer.Ordinal)
                                .Select(value => JsonNode.Parse(value!.ToJsonString())!).ToArray();
                            inventory.Clear();
                            foreach (var value in values) inventory.Add(value);
                        }
                    }
                    break;
                }
                case JsonArray list:
                {
                    // A set list is taken as bare id strings: each is mapped and the list resorted
                    // case-insensitively, so ["B","a"] with B mapped to c becomes ["a","c"]. Its
                    // items are not walked further.
                    if (key is not null && sets.Contains(key))
                    {
                        var values = list.Select(value => mapping.Map(value!.GetValue<string>()))
                            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
                        list.Clear(); foreach (var value in values) list.Add(value);
                        break;
                    }
                    foreach (var value in list) if (value is not null) Walk(value);
                    // Row lists are walked before sorting, so the order uses mapped ids: mc_id
                    // first, then member_id, then id, compared ignoring case.
                    if (key is not null && rows.Contains(key))
                    {
                        var values = list.OrderBy(value => value?["mc_id"]?.GetValue<string>()
                            ?? value?["member_id"]?.GetValue<string>() ?? value?["id"]?.GetValue<string>(), StringComparer.OrdinalIgnoreCase)
                            .Select(value => JsonNode.Parse(value!.ToJsonString())!).ToArray();
                        list.Clear(); foreach (var value in values) list.Add(value);
                    }
                    break;
                }
            }
        }
        // One walk from the root handles nesting at any depth, because objects and arrays recurse
        // into each other.
        Walk(node);
        return Wire.Element(node);
    }
}
