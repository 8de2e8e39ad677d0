/*
 * Records which native 2D sketch relations exist before a write and checks that each one is bound
 * to the selected sketch. Each relation may point only at a selected input member, or, for a fix
 * relation, at exactly one native construction point. The manager-based Capture walks the live
 * constraint network, collects relation, dimension and variable IDs, and passes the resulting JSON
 * listing to the JSON-based Capture, which yields a Baseline. After the native solve, Retained
 * matches every baseline row to one current row by ID or by equivalent Design, ReferenceRoles
 * keeps endpoint/center roles fixed, and ImmutableReferences keeps projections and construction
 * points unmoved. RequestedPersistent and RequirePointReceipt bind requested specs to new
 * relations, and the evidence helpers build the diagnostic payloads.
 */
namespace NanoCADBridge;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class NativeSketchRelations410
{
    /// <summary>
    /// Passes each check to NativeSketchMembers385.Need with its error code and message, so
    /// failures raised here carry the same codes as the member code.
    /// </summary>
    private static void Need(bool ok, string code, string message) => NativeSketchMembers385.Need(ok, code, message);
    /// <summary>
    /// ID text is the identity used throughout; most comparisons of these keys below are ordinal
    /// and case-insensitive.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// Finite points are equal when each axis passes ModelParameterSnapshot.Near. If either point
    /// has a non-finite coordinate, they are equal only when all six coordinates are NaN. For
    /// example, (NaN,NaN,NaN) matches itself, but (NaN,0,0) and (Infinity,0,0) never match
    /// anything.
    /// </summary>
    internal static bool SamePoint(Point3d a, Point3d b)
    {
        bool Finite(Point3d p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
        if (!Finite(a) || !Finite(b)) return !Finite(a) && !Finite(b) && double.IsNaN(a.X) && double.IsNaN(a.Y) && double.IsNaN(a.Z) && double.IsNaN(b.X) && double.IsNaN(b.Y) && double.IsNaN(b.Z);
        return ModelParameterSnapshot.Near(a.X, b.X) && ModelParameterSnapshot.Near(a.Y, b.Y) && ModelParameterSnapshot.Near(a.Z, b.Z);
    }

    /// <summary>
    /// A JSON null slot counts as satisfied. Otherwise the ID must name a member directly, or name
    /// the member's owning object with a matching segment. A member with a null segment accepts any
    /// segment. Example: a member on object X with segment 2 matches {X, 2} but not {X, 3}.
    /// </summary>
    internal static bool MemberReference(NativeSketchMembers385.Snapshot inputs, JsonElement reference)
    {
        if (reference.ValueKind == JsonValueKind.Null) return true;
        string id = reference.GetProperty("object_id").GetString()!;
        int segment = reference.GetProperty("segment").GetInt32();
        return inputs.Members.Any(m => (Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase) || (Key(m.ObjectId).Equals(id, StringComparison.OrdinalIgnoreCase) && (m.Segment is null || m.Segment == segment))));
    }

    /// <summary>
    /// Builds the evidence record for a request whose AddConstraint call reported failure. It puts
    /// the document, sheet, scope and edit-mode context next to the baseline state, the targets the
    /// returned info actually holds, and the targets the spec asked for. The managed call exposes
    /// no native error, so native_error_code is always null.
    /// </summary>
    internal static JsonElement AddRequest(Constraints2D manager, ConstraintInfo info, SketchConstraintSpec spec,
        NativeSketchMembers385.Snapshot inputs, McObjectId activeSheet, McObjectId drawingDocument,
        int requestIndex, Baseline baseline)
    {
        const string timing = "requested_AddConstraint_false";
        // The owner document comes from the stored snapshot, and GetString()! expects it to be
        // present as a string.
        var owner = inputs.Stored.GetProperty("owner_document_id").GetString()!;
        string activeSheetText = Key(activeSheet), drawingText = Key(drawingDocument);
        // pre_add_relation_set_observed is true only for a complete baseline that has no pre-add
        // reason. The unavailable reason prefers the pre-add reason over the general one.
        return Wire.Element(new
        {
            phase = timing,
            request_index = requestIndex,
            requested_kind = spec.Kind,
            returned = false,
            sketch_object_id = Key(inputs.Sketch.ID),
            host_solid_id = inputs.Sketch.HostSolidID.IsNull ? null : Key(inputs.Sketch.HostSolidID),
            owner_document_id = owner,
            sheet_drawing_context_document_id = activeSheetText,
            drawing_document_id = drawingText,
            member_context_document_id = inputs.Stored.GetProperty("member_context_document_id").GetString(),
            relation_context_document_id = Key(manager.DocumentId),
            planar_sketch_id = manager.PlanarSketchId.IsNull ? null : Key(manager.PlanarSketchId),
            constraints_scope_id = manager.ScopeId.IsNull ? null : Key(manager.ScopeId),
            scope_network_type = manager.ConstraintsNetworkType.ToString(),
            in_edit_mode = inputs.Sketch.IsInEditMode,
            baseline_captured = baseline.Complete,
            baseline_observation_stage = baseline.ObservationStage,
            pre_add_relation_set_observed = baseline.Complete &&
                baseline.PreAddUnavailableReason is null,
            baseline_unavailable_reason = baseline.PreAddUnavailableReason ?? baseline.UnavailableReason,
            actual_type = info.Type.ToString(),
            actual_geometrical = info.IsGeometrical,
            actual_dimensional = info.IsDimensional,
            first = TargetEvidence(info.FirstObject),
            second = TargetEvidence(info.SecondObject),
            third = TargetEvidence(info.ThirdObject),
            requested_first = TargetEvidence(spec.First, inputs),
            requested_second = TargetEvidence(spec.Second, inputs),
            requested_third = TargetEvidence(spec.Third, inputs),
            native_error_code = (int?)null,
            note = "managed_AddConstraint_returns_only_McObjectId; the nonzero native HRESULT is not exposed"
        });
    }

    /// <summary>
    /// The callback runs once for each existing relation and collects the relation, dimension and
    /// variable IDs. It checks every non-null reference before the JSON listing is handed to the
    /// JSON Capture. An exception thrown from the callback ends the enumeration, so no partial
    /// baseline is returned. The optional inventory is passed through unchanged.
    /// </summary>
    internal static Baseline Capture(Constraints2D manager, NativeSketchMembers385.Snapshot inputs, Action cancel,
        IEnumerable<McObjectId>? inventory = null)
    {
        // This set is filled only inside the callback, so it holds every relation ID only after
        // Relations has finished.
        var ids = new HashSet<McObjectId>();
        var baseline = Capture(NativeSketchConstraintState385.Relations(manager, cancel, (id, info) =>
        {
            // Dimension and variable objects belong to a relation, so they are counted as native
            // IDs of the baseline too.
            ids.Add(id); if (!info.DimId.IsNull) ids.Add(info.DimId); if (!info.VarId.IsNull) ids.Add(info.VarId);
            foreach (var (role, reference) in new[] { ("first", info.FirstObject), ("second", info.SecondObject), ("third", info.ThirdObject) })
                if (reference is not null && !reference.ObjectId.IsNull)
                {
                    // A fix relation may reference a native construction point of the inputs;
                    // every other reference stays bound to an input member.
                    bool memberReference = inputs.Members.Any(m => m.Id == reference.ObjectId ||
                        (m.ObjectId == reference.ObjectId && (m.Segment is null ||
                         m.Segment == reference.PolylineSegmentIndex)));
                    // The construction alternative applies only to a GeomFix relation whose target
                    // is a snapshot construction item with geometry kind "point".
                    bool coincidentWorldPoint = info.Type == ConstraintType.GeomFix &&
                        inputs.Construction.Any(c => c.Id == reference.ObjectId &&
                            c.Geometry.GetProperty("kind").GetString() == "point");
                    // The failure value is built here and thrown at this point, which aborts the
                    // relation walk.
                    if (!memberReference && !coincidentWorldPoint)
                        throw BaselineReferenceFailure(manager, inputs, id, info.Type, role,
                            reference, cancel);
                }
        }, inventory), inputs, cancel);
        // Adds the construction IDs that the JSON Capture reported as owned.
        ids.UnionWith(baseline.NativeIds);
        // Sorting the keys case-insensitively gives a deterministic order, and `with` keeps every
        // other Baseline field.
        return baseline with { NativeIds = ids.OrderBy(Key, StringComparer.OrdinalIgnoreCase).ToArray() };
    }

    /// <summary>
    /// Gathers read-only observations about a reference that failed validation. It first probes the
    /// referenced geometry as the sketch sees it, then probes the referenced object's own geometry.
    /// Each probe records the exception type and HResult instead of failing, except cancellation,
    /// which is rethrown. The exception is returned, not thrown, so the caller decides where it
    /// surfaces.
    /// </summary>
    private static DomainException BaselineReferenceFailure(Constraints2D manager,
        NativeSketchMembers385.Snapshot inputs, McObjectId relation, ConstraintType type, string role,
        IConstraintObjectInfo reference, Action cancel)
    {
        object? Failure(Exception error) => new { kind = error.GetType().Name, hresult = error.HResult };
        object? direct = null, pointWcs = null, directError = null, ownerError = null;
        string? ownerType = null, ownerDocument = null;
        bool? referenceIsInput = null, ownerIdMatches = null;
        // Checking for cancellation before each probe lets a cancel request stop evidence
        // gathering between native reads.
        cancel();
        // referenceIsInput is set only when GetItemGeometry succeeds; `using` disposes the native
        // geometry after GeometryEvidence has copied its values.
        try { using var native = inputs.Sketch.GetItemGeometry(reference.ObjectId); direct = GeometryEvidence(native);
              referenceIsInput = inputs.Sketch.ContainsObject(reference.ObjectId); }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { directError = Failure(error); }
        cancel();
        try
        {
            // The owner probe runs only when the ID resolves to a DbGeometry; for any other object
            // the owner fields stay null.
            if (reference.ObjectId.GetObjectOfType<DbGeometry>() is { } ownerGeometry)
            {
                ownerType = ownerGeometry.GetType().FullName;
                ownerIdMatches = ownerGeometry.ID == reference.ObjectId;
                ownerDocument = ownerGeometry.DbEntity.Document?.ID.ToString();
                using var native = ownerGeometry.Geometry; pointWcs = GeometryEvidence(native);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { ownerError = Failure(error); }
        // The pick point is reported as a coordinate only when all three axes are finite, and it
        // is never used to identify the referenced object.
        Point3d ambiguous = reference.PointRefOnObject;
        bool pointFinite = double.IsFinite(ambiguous.X) &&
            double.IsFinite(ambiguous.Y) && double.IsFinite(ambiguous.Z);
        return new("CONSTRAINT_SCOPE_MISMATCH",
            "A baseline relation references neither an exact selected-sketch input nor its observed native fixed construction point.",
            false, new
            {
                phase = "baseline_reference_validation",
                sketch_object_id = Key(inputs.Sketch.ID),
                owner_document_id = inputs.Stored.GetProperty("owner_document_id").GetString(),
                relation_context_document_id = Key(manager.DocumentId),
                planar_sketch_id = manager.PlanarSketchId.IsNull ? null : Key(manager.PlanarSketchId),
                constraints_scope_id = manager.ScopeId.IsNull ? null : Key(manager.ScopeId),
                scope_network_type = manager.ConstraintsNetworkType.ToString(),
                relation_id = Key(relation), actual_type = type.ToString(), target_role = role,
                reference_object_id = Key(reference.ObjectId),
                reference_subent = reference.SubentId.IsNull ? null : reference.SubentId.ToString(),
                reference_segment = reference.PolylineSegmentIndex,
                reference_pick_wcs = pointFinite ? new[] { ambiguous.X, ambiguous.Y, ambiguous.Z } : null,
                reference_is_input = referenceIsInput, input_member_count = inputs.Construction.Length,
                direct_reference = direct, direct_error = directError, owner_type = ownerType,
                owner_id_matches = ownerIdMatches, owner_geometry_document_id = ownerDocument, owner_point_wcs = pointWcs,
                owner_error = ownerError,
                note = "actual native reference ID and readonly geometry/type observations; no coordinate-to-origin identity inference"
            });
    }

    /// <summary>
    /// Builds an incomplete baseline carrying a reason. Its relations JSON has no constraints
    /// array, only the sketch identity and a null construction, so it cannot be read as an empty
    /// network. Retained rejects it through its Complete check. NativeIds hold the construction
    /// IDs, and Document! expects the sketch to have a document.
    /// </summary>
    internal static Baseline Unavailable(NativeSketchMembers385.Snapshot inputs, string reason)
        => new(Wire.Element(new { relation_sketch_document_id = Key(inputs.Sketch.DbEntity.Document!.ID),
            relation_sketch_object_id = Key(inputs.Sketch.ID), construction = (object?)null,
            note = "native_baseline_unavailable_not_empty" }),
            inputs.Construction.Select(c => c.Id).ToArray(), false, reason, inputs, "observed_before_write");

    /// <summary>
    /// Validates a JSON relation listing against the snapshot. Every row needs at least one object
    /// reference. Each non-null reference must be a member, or, in a GeomFix row, exactly one
    /// construction item of kind "point". The result is marked complete and its NativeIds are the
    /// owned construction IDs in sorted order.
    /// </summary>
    internal static Baseline Capture(JsonElement relations, NativeSketchMembers385.Snapshot inputs, Action cancel)
    {
        // Ownership starts with every construction ID, so the result always lists all of them.
        var owned = inputs.Construction.Select(c => c.Id).ToHashSet();
        foreach (var row in relations.GetProperty("constraints").EnumerateArray())
        {
            cancel();
            // A row whose three slots are all null or non-objects has no native geometry binding
            // and is rejected.
            Need(new[] { "first", "second", "third" }.Any(name => row.GetProperty(name).ValueKind == JsonValueKind.Object),
                "CONSTRAINT_SCOPE_MISMATCH", "A baseline relation has no exact native geometry reference.");
            foreach (var name in new[] { "first", "second", "third" })
            {
                var reference = row.GetProperty(name);
                // Null slots and member references need no further check.
                if (reference.ValueKind == JsonValueKind.Null || MemberReference(inputs, reference)) continue;
                string id = reference.GetProperty("object_id").GetString()!;
                var matches = inputs.Construction.Where(c => Key(c.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Example: a reference to construction C inside a GeomFix row, where C is a single
                // point, is accepted. The same reference inside any other relation type throws. So
                // does a reference that matches zero or two construction items.
                if (row.GetProperty("type").GetString() != "GeomFix" || matches.Length != 1 ||
                    matches[0].Geometry.GetProperty("kind").GetString() != "point")
                    throw new DomainException("CONSTRAINT_SCOPE_MISMATCH",
                        "A baseline relation references neither an exact selected-sketch input nor its observed native fixed construction point.",
                        false, new {
                            phase = "baseline_reference_validation",
                            sketch_object_id = Key(inputs.Sketch.ID),
                            relation_id = row.GetProperty("id").GetString(),
                            actual_type = row.GetProperty("type").GetString(),
                            target_role = name, reference,
                            input_member_count = inputs.Members.Length,
                            input_member_hash = Hash(inputs.Members.Select(m => m.Id)),
                            input_construction_count = inputs.Construction.Length,
                            input_construction_hash = Hash(inputs.Construction.Select(c => c.Id)),
                            baseline_construction = matches.Select(c => new
                                { id = Key(c.Id), geometry_kind = c.Geometry.GetProperty("kind").GetString() }).ToArray(),
                            note = "exact actual member/construction identity inventory; no coordinate-to-origin alias"
                        });
                // The preceding check guarantees exactly one match here.
                owned.Add(matches[0].Id);
            }
        }
        // SHA-256 of the JSON array of keys, sorted case-insensitively, rendered as hex. The same
        // ID set gives the same hash whatever its input order.
        string Hash(IEnumerable<McObjectId> values)
            => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                values.Select(Key).OrderBy(value => value, StringComparer.OrdinalIgnoreCase), Wire.Json)));
        return new(relations, owned.OrderBy(Key, StringComparer.OrdinalIgnoreCase).ToArray(), true, null,
            inputs, "observed_before_write");
    }

    /// <summary>
    /// Reduces a relation row to the part that expresses design intent, so that rows from different
    /// observations can be compared. It removes the ID, clears observed naming and values on
    /// non-dimensional rows, and drops pick points except on fix relations. With a snapshot, fix
    /// points are replaced by admitted coordinates and direct-curve segments are cleared.
    /// </summary>
    internal static JsonElement Design(JsonElement relation, NativeSketchMembers385.Snapshot? inputs = null)
    {
        // Works on a parsed copy, so the caller's JsonElement is not modified.
        var material = JsonNode.Parse(relation.GetRawText())!.AsObject();
        material.Remove("id");
        // Naming and value evidence of a non-dimensional relation is observation, not intent.
        if (material["dimensional"]?.GetValue<bool>() == false)
            foreach (string field in new[] { "name", "expression", "value" })
                material[field] = null;
        // Outside GeomFix the pick point is observation only, so it never takes part in
        // equivalence.
        if (material["type"]?.GetValue<string>() != "GeomFix")
        {
            foreach (string target in new[] { "first", "second", "third" })
                if (material[target] is JsonObject reference)
                    reference["point"] = null;
        }
        else if (inputs is not null)
            foreach (string target in new[] { "first", "second", "third" })
                if (material[target] is JsonObject reference && reference["object_id"] is JsonValue v)
                {
                    // Normalize a fixed endpoint of a snapshot construction point or of a
                    // selected-sketch member to its admitted coordinate.
                    var id = v.GetValue<string>();
                    var construction = inputs.Construction.Where(c =>
                        Key(c.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // A unique construction match supplies its stored point JSON as the fixed
                    // coordinate.
                    if (construction.Length == 1)
                        reference["point"] = JsonNode.Parse(construction[0].Geometry.GetProperty("point").GetRawText());
                    else
                    {
                        // The segment must be present here. Unlike MemberReference, a member with
                        // a null segment matches only through its own Id.
                        int segment = reference["segment"]!.GetValue<int>();
                        var members = inputs.Members.Where(m => (Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase) ||
                            (Key(m.ObjectId).Equals(id, StringComparison.OrdinalIgnoreCase) && m.Segment == segment)))
                            .ToArray();
                        // When no unique member is found or no endpoint/center role is found, the
                        // observed point is left as it was.
                        if (members.Length == 1 &&
                            NativeSketchMembers385.PointRole(inputs, members[0], Wire.Element(reference)) is { } role)
                        {
                            var point = NativeSketchMembers385.Point(inputs, members[0], role);
                            reference["point"] = JsonSerializer.SerializeToNode(new[] { point.X, point.Y, point.Z }, Wire.Json);
                        }
                    }
                }
        // Segment canonicalization runs after point normalization, because the member lookup above
        // still needs the segment.
        if (inputs is not null) CanonicalSegments(material, inputs);
        return Wire.Element(material);
    }

    // A direct curve reference has one owning curve, so its segment index is not
    // part of the relation's identity.
    internal static void CanonicalSegments(JsonObject relation, NativeSketchMembers385.Snapshot inputs)
    {
        // Clears the segment of a reference that NativeSketchMembers385.DirectCurveReference
        // reports as direct. A curve referenced this way compares equal whatever segment index the
        // native side reported.
        foreach (var target in new[] { "first", "second", "third" })
            if (relation[target] is JsonObject reference && reference["object_id"] is JsonValue id &&
                NativeSketchMembers385.DirectCurveReference(inputs, id.GetValue<string>()))
                reference["segment"] = null;
    }

    /// <summary>
    /// Removes the rows whose ID is in the set, using that set's own comparer. Walking backward
    /// keeps RemoveAt from shifting rows not yet visited.
    /// </summary>
    internal static JsonElement Without(JsonElement relations, ISet<string> ids)
    {
        var root = JsonNode.Parse(relations.GetRawText())!.AsObject();
        var array = root["constraints"]!.AsArray();
        for (int i = array.Count - 1; i >= 0; i--)
            if (ids.Contains(array[i]!["id"]!.GetValue<string>()))
                array.RemoveAt(i);
        return Wire.Element(root);
    }

    // Every baseline relation must still exist unchanged, or, when allowed, transfer to
    // exactly one current relation with an equivalent design. Returns the IDs of the
    // matched current relations.
    internal static string[] Retained(Baseline baseline, JsonElement current, NativeSketchMembers385.Snapshot inputs,
        Action cancel, bool allowNetworkTransfer = false)
    {
        // An incomplete baseline is rejected up front, so a missing listing is never compared as
        // if it were empty.
        Need(baseline.Complete, "CONSTRAINTS_UNAVAILABLE",
            "An unavailable native baseline cannot be compared as an empty network.");
        // The JSON Capture runs only for its validation of the current rows; its result is
        // discarded.
        Capture(current, inputs, cancel);   // every relation remains admitted native evidence
        var currentRows = current.GetProperty("constraints").EnumerateArray().ToArray();
        var replacements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var previous in baseline.Relations.GetProperty("constraints").EnumerateArray())
        {
            cancel();
            string oldId = previous.GetProperty("id").GetString()!;
            var unchanged = currentRows.Where(row => row.GetProperty("id").GetString()!
                .Equals(oldId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // The old row is normalized against the snapshot taken at capture, while current rows
            // use the current snapshot.
            var oldDesign = Design(previous, baseline.Inputs);
            // A unique ID match takes precedence even when transfer is allowed. Only without one
            // are all design-equivalent current rows collected. Example: if the ID is gone and
            // transfer is not allowed, the candidate list is empty and the check below throws.
            var transfer = unchanged.Length == 1 ? unchanged : allowNetworkTransfer
                ? currentRows.Where(row => ModelFeatureReorderState345.Equivalent(oldDesign,
                    Design(row, inputs), cancel)).ToArray() : Array.Empty<JsonElement>();
            // Fails when there is not exactly one candidate, when even an ID match has a changed
            // design, or when an earlier baseline row already claimed that current row. So no two
            // baseline rows share one current relation.
            if (transfer.Length != 1 || !ModelFeatureReorderState345.Equivalent(oldDesign,
                    Design(transfer[0], inputs), cancel) || !replacements.Add(transfer[0].GetProperty("id").GetString()!))
                throw new DomainException("CONSTRAINT_BASELINE_CHANGED",
                    "A prior native relation disappeared, changed its intent/control/reference, or has an ambiguous network-transfer binding.", false,
                    new { phase = "baseline_network_transfer", allow_network_transfer = allowNetworkTransfer,
                        prior = previous, prior_design = oldDesign,
                        unchanged_match_count = unchanged.Length, transfer_match_count = transfer.Length,
                        transfer_candidates = currentRows.Where(row => row.GetProperty("type").GetString() ==
                            previous.GetProperty("type").GetString()).Select(row => new
                            { relation = row, design = Design(row, inputs) }).ToArray() });
            // Role checks need the baseline's own snapshot, so a baseline without Inputs skips
            // them.
            if (baseline.Inputs is not null) ReferenceRoles(previous, transfer[0], baseline.Inputs, inputs, cancel);
        }
        NativeSketchMembers385.ValidateSmoothRelations(current, inputs, cancel);
        // Returns the matched current IDs as a set; the enumeration order is not meaningful.
        return replacements.ToArray();
    }

    /// <summary>
    /// Runs for each slot whose prior reference carries a point array and resolves to one old
    /// member with a known role. For such a slot, the same member must still exist exactly once,
    /// and the new reference must carry a point with the same role. Slots where no prior role can
    /// be determined are skipped.
    /// </summary>
    private static void ReferenceRoles(JsonElement before, JsonElement after, NativeSketchMembers385.Snapshot oldInputs,
        NativeSketchMembers385.Snapshot currentInputs, Action cancel)
    {
        foreach (var name in new[] { "first", "second", "third" })
        {
            cancel();
            var beforeReference = before.GetProperty(name);
            var afterReference = after.GetProperty(name);
            if (beforeReference.ValueKind != JsonValueKind.Object ||
                beforeReference.GetProperty("point").ValueKind != JsonValueKind.Array)
                continue;
            string id = beforeReference.GetProperty("object_id").GetString()!;
            int segment = beforeReference.GetProperty("segment").GetInt32();
            var oldMembers = oldInputs.Members.Where(m => (Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase) ||
                (Key(m.ObjectId).Equals(id, StringComparison.OrdinalIgnoreCase) && (m.Segment is null || m.Segment == segment)))).ToArray();
            if (oldMembers.Length != 1 || NativeSketchMembers385.PointRole(oldInputs, oldMembers[0],
                beforeReference) is not { } role) continue;
            // The current member is found by member Id alone, because object IDs and segments may
            // be renumbered by the solve.
            var currentMembers = currentInputs.Members.Where(m => m.Id == oldMembers[0].Id).ToArray();
            Need(currentMembers.Length == 1 && afterReference.ValueKind == JsonValueKind.Object &&
                afterReference.GetProperty("point").ValueKind == JsonValueKind.Array,
                "CONSTRAINT_POINT_REFERENCE_CHANGED",
                "A prior endpoint/center reference lost its native member or finite point role.");
            string? current = NativeSketchMembers385.PointRole(currentInputs, currentMembers[0], afterReference);
            Need(current == role, "CONSTRAINT_POINT_REFERENCE_CHANGED",
                "A prior relation switched endpoint/center role during native solve.");
        }
    }

    /// <summary>
    /// Call with the snapshots taken before and after a native solve. Each reference-only member
    /// must survive exactly once with the same Id, ObjectId, segment and curve. Each construction
    /// item must survive once with equivalent geometry.
    /// </summary>
    internal static void ImmutableReferences(NativeSketchMembers385.Snapshot before, NativeSketchMembers385.Snapshot after, Action cancel)
    {
        foreach (var prior in before.Members.Where(m => m.ReferenceOnly))
        {
            cancel();
            var matches = after.Members.Where(m => m.Id == prior.Id && m.ReferenceOnly && m.ObjectId == prior.ObjectId &&
                m.Segment == prior.Segment).ToArray();
            Need(matches.Length == 1 && DrawingProfileGeometry.Same(prior.Curve, matches[0].Curve),
                "PROJECTION_REFERENCE_CHANGED", "Native solve changed the physical geometry or identity of an immutable source projection.");
        }
        foreach (var prior in before.Construction)
        {
            cancel();
            var matches = after.Construction.Where(c => c.Id == prior.Id).ToArray();
            Need(matches.Length == 1 && ModelFeatureReorderState345.Equivalent(prior.Geometry, matches[0].Geometry, cancel),
                "CONSTRAINT_ANCHOR_CHANGED", "A retained native construction point disappeared or moved.");
        }
    }

    /// <summary>
    /// Only the point-bearing kinds listed get the strict point check; for every other kind this
    /// returns at once. The requested info is disposed when the method ends.
    /// </summary>
    internal static void RequirePointReceipt(SketchConstraintSpec spec, ConstraintInfo actual, NativeSketchMembers385.Snapshot inputs)
    {
        if (spec.Kind is not ("fix_point" or "coincident" or "distance_x" or "distance_y" or "smooth" or "length" or "distance")) return;
        using var requested = NativeSketchMembers385.Info(spec, inputs);
        Need(NativeSketchMembers385.RequestedReferences(actual, requested, spec, inputs, true),
            "CONSTRAINT_POINT_REFERENCE_CHANGED",
            "Returned native relation does not retain the requested endpoint/center selector and actual WCS geometry; unresolved picks require exact finite WCS coordinates.");
    }

    /// <summary>
    /// For each spec in turn, this finds exactly one relation that is absent from the baseline and
    /// matches the requested references. Point-bearing kinds also need the strict point match, and
    /// specs with a value need a bound parameter. The result lists one ID per spec, in spec order,
    /// with no ID repeated.
    /// </summary>
    internal static McObjectId[] RequestedPersistent(Constraints2D manager, SketchConstraintSpec[] specs,
        NativeSketchMembers385.Snapshot inputs, ISet<string> baselineIds, Action cancel)
    {
        // A null inventory counts as unavailable rather than empty, so an unreadable network
        // cannot pass as having no new relations.
        var ids = NativeSketchInventory.CompleteIds(manager, cancel, inputs.Sketch) ??
            throw new DomainException("CONSTRAINTS_UNAVAILABLE", "The persistent sketch relation inventory is unavailable.");
        var owned = new List<McObjectId>();
        foreach (var spec in specs)
        {
            cancel();
            using var requested = NativeSketchMembers385.Info(spec, inputs);
            var matches = new List<McObjectId>();
            foreach (var id in ids)
            {
                cancel();
                // Relations present before the write are excluded by their key text, compared with
                // the set's own comparer.
                if (baselineIds.Contains(Key(id))) continue;
                using var info = manager.GetConstraintInfo(id);
                if (info is null || !NativeSketchMembers385.RequestedReferences(info, requested, spec, inputs))
                    continue;
                // The pattern `or` binds inside `is`, so `&&` applies the strict point check only
                // to these listed kinds.
                if (spec.Kind is "fix_point" or "coincident" or "distance_x" or "distance_y" or "smooth" or "length" or "distance" &&
                    !NativeSketchMembers385.RequestedReferences(info, requested, spec, inputs, true)) continue;
                // A valued spec needs a dimensional relation with a variable, the parameter ID
                // must equal that variable, and the value must be Near the spec. Example: a spec
                // value of 10 rejects a matching relation whose parameter reads 12.
                if (spec.Value is not null && (!info.IsDimensional || info.VarId.IsNull ||
                    manager.GetConstraintParamId(id) != info.VarId ||
                    !ModelParameterSnapshot.Near(manager.GetConstraintParamValue(id), spec.Value.Value))) continue;
                matches.Add(id);
            }
            // Refusing an ID that is already owned stops two identical specs from both claiming
            // one persistent relation.
            Need(matches.Count == 1 && !owned.Contains(matches[0]), "CONSTRAINT_PERSISTENCE_UNAVAILABLE",
                "A requested relation did not transfer uniquely to the persistent network with exact point/control binding.");
            owned.Add(matches[0]);
        }
        return owned.ToArray();
    }

    /// <summary>
    /// Returns null for a missing slot or a null object ID. The pick point is included only when
    /// finite, and reference_state labels which case applied.
    /// </summary>
    internal static object? TargetEvidence(IConstraintObjectInfo? value)
    {
        if (value is null || value.ObjectId.IsNull) return null;
        var point = value.PointRefOnObject;
        bool pointFinite = double.IsFinite(point.X) &&
            double.IsFinite(point.Y) && double.IsFinite(point.Z);
        return new { object_id = Key(value.ObjectId), subent = value.SubentId.IsNull ? null : value.SubentId.ToString(),
            segment = value.PolylineSegmentIndex,
            point_ref_on_object = pointFinite ? new[] { point.X, point.Y, point.Z } : null,
            reference_state = pointFinite ? "actual_finite_reference" : "unspecified_or_nonfinite" };
    }

    /// <summary>
    /// Single throws unless exactly one member has this ID and exactly one stored object row has
    /// its ObjectId. The stored row is compared with case-sensitive ==, unlike the member lookup.
    /// </summary>
    private static object? TargetEvidence(string? id, NativeSketchMembers385.Snapshot inputs)
    {
        if (id is null) return null;
        var member = inputs.Members.Single(m => Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase));
        var item = inputs.Stored.GetProperty("objects").EnumerateArray().Single(row => row.GetProperty("id").GetString() == Key(member.ObjectId));
        return new { requested_id = Key(member.Id), object_id = Key(member.ObjectId), native_type = member.NativeType,
            segment = member.Segment, owned = member.Owned, reference_only = member.ReferenceOnly,
            owner_document_id = item.GetProperty("owner_document_id").GetString() };
    }

    /// <summary>
    /// A point is reported only for point geometry with finite coordinates; any other geometry
    /// reports just availability and type.
    /// </summary>
    internal static object? GeometryEvidence(EntityGeometry? geometry)
    {
        double[]? point = null;
        if (geometry is not null && NativeSketchMembers385.IsPoint(geometry))
        {
            var p = geometry.Point;
            if (double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)) point = new[] { p.X, p.Y, p.Z };
        }
        return new { available = geometry is not null, type = geometry?.GeometryType.ToString(), point };
    }

    /// <summary>
    /// Uses the same kind/HResult shape as the local Failure in BaselineReferenceFailure.
    /// </summary>
    internal static object FailureEvidence(Exception error) => new { kind = error.GetType().Name, hresult = error.HResult };
    /// <summary>
    /// Hashes the same way as the local Hash in the JSON Capture, so equal ID sets give equal text.
    /// </summary>
    internal static string IdsHash(IEnumerable<McObjectId> values)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            values.Select(Key).OrderBy(value => value, StringComparer.OrdinalIgnoreCase), Wire.Json)));

    /// <summary>
    /// Relations holds the JSON listing and NativeIds the sorted owned IDs. Complete is false only
    /// for Unavailable results, which carry the reasons. Inputs is the snapshot that Design and
    /// ReferenceRoles normalize the old rows against.
    /// </summary>
    internal sealed record Baseline(JsonElement Relations, McObjectId[] NativeIds, bool Complete = true,
        string? UnavailableReason = null, NativeSketchMembers385.Snapshot? Inputs = null,
        string ObservationStage = "observed_before_write", string? PreAddUnavailableReason = null);
}
