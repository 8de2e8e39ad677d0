/*
 * Reads planar sketches of one native document and turns them into JSON-ready records. Read turns
 * hex body handles into bodies and requires that they share exactly one owner document. If asked,
 * it pages that document's sketch identities after a cursor within a byte budget. For each
 * requested sketch id it picks a body, calls Capture and then Describe. Capture runs ownership,
 * health, frame, element-inventory, membership, projection and profile checks in order, builds the
 * stored JSON and hashes it into a token. Every failed check throws DomainException with a code,
 * and the cancel callback runs between steps.
 */
namespace NanoCADBridge;

using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;

internal static class ModelSketchLifecycleReader362
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable flow analysis treat the condition as true
    /// after the call. That is why callers can use null-forgiving access on values they have just
    /// checked.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool condition, string code, string message)
    {
        if (!condition)
        {
            throw new DomainException(code, message);
        }
    }

    /// <summary>
    /// The string form of an id is the key used throughout this class. Sorting, set comparison and
    /// cursor comparison of these keys all use OrdinalIgnoreCase.
    /// </summary>
    internal static string Key(McObjectId id) => id.ToString();

    internal static PlanarSketch Resolve(
        string identity,
        McDocument owner,
        Action cancel) => ModelNativeObjectResolver415.Sketch(identity, owner, cancel);

    /// <summary>
    /// Builds the details payload for the MODEL_STATE_UNAVAILABLE failure in Capture. Each property
    /// is read in isolation, so one failing read is recorded in unavailable instead of hiding the
    /// others.
    /// </summary>
    private static object HealthFailureDetails(
        PlanarSketch sketch,
        McDocument owner,
        Action cancel)
    {
        var observed = new Dictionary<string, object?>(StringComparer.Ordinal);
        var unavailable = new Dictionary<string, string>(StringComparer.Ordinal);

        // Runs cancel before and after each read so cancellation is honoured between fields. A
        // field whose read throws is absent from observed and is named in unavailable by its
        // exception type. Cancellation and OutOfMemoryException are not absorbed.
        void Observe(string field, Func<object?> read)
        {
            cancel();
            try
            {
                observed[field] = read();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                unavailable[field] = failure.GetType().FullName ?? failure.GetType().Name;
            }

            cancel();
        }

        Observe("sketch_id", () => Key(sketch.ID));
        Observe("selected_owner_document_id", () => OptionalKey(owner.ID));
        Observe("status", () => sketch.Status.ToString());
        Observe("suppressed", () => sketch.IsSuppressed);
        Observe("beyond_end_of_part", () => sketch.IsBeyondEndOfPart);
        Observe("in_edit_mode", () => sketch.IsInEditMode);
        Observe("host_solid_id", () => OptionalKey(sketch.HostSolidID));
        Observe("autoerase_included_objects", () => sketch.AutoeraseOfInclObjects);
        McDbEntity? entity = null;
        // The closure assigns entity, so if reading DbEntity throws, entity stays null and the
        // four entity-based fields below are skipped rather than attempted.
        Observe("entity_available", () => (entity = sketch.DbEntity) is not null);
        McObjectId parent = McObjectId.Null;
        // Tells a failed ParentId read apart from a null parent. Parent metadata is attempted only
        // when the read succeeded and yielded a non-null id.
        bool parentRead = false;
        if (entity is not null)
        {
            McDbEntity native = entity;
            Observe("document_id", () => OptionalKey(native.DocumentID));
            Observe(
                "parent_id",
                () => { parent = native.ParentId; parentRead = true; return OptionalKey(parent); });
            Observe("child_count", () => native.ChildrenIds?.Count);
            Observe("status_flags", () => (uint)native.StatusFlags);
        }

        if (parentRead && !parent.IsNull)
        {
            Observe(
                "parent_metadata",
                () =>
                {
                    var declaredDocumentId = parent.IdHostDoc;
                    // The parent is followed only when its id declares the selected owner
                    // document. Otherwise a reason object is recorded and no lookup is made.
                    if (declaredDocumentId.IsNull || declaredDocumentId != owner.ID)
                    {
                        return (object?)new
                        {
                            resolved_by_exact_document_search = false,
                            reason = "parent_not_proved_in_selected_native_owner_document",
                        };
                    }

                    McObject? parentObject = parent.GetObject();
                    // Rejects a lookup that returned nothing or returned an object with a
                    // different id than the one asked for.
                    if (parentObject is null || parentObject.ID != parent)
                    {
                        return new
                        {
                            resolved_by_exact_document_search = false,
                            reason = "exact_parent_native_object_unavailable",
                        };
                    }

                    McDbEntity? parentEntity =
                        parentObject.Cast<McEntity>(false)?.DbEntity;
                    if (parentEntity is null)
                    {
                        return new
                        {
                            resolved_by_exact_document_search = false,
                            reason = "parent_entity_interface_unavailable",
                        };
                    }

                    // Reports whether the parent's child list actually contains the sketch. When
                    // the parent exposes no child list, the count and the contains flag are null.
                    var children = parentEntity.ChildrenIds;
                    return new
                    {
                        resolved_by_exact_document_search = true,
                        parent_id = Key(parentObject.ID),
                        native_type = (object?)parentObject.GetType().FullName,
                        document_id = OptionalKey(parentEntity.DocumentID),
                        child_count = children?.Count,
                        contains_selected_sketch = children?.Contains(sketch.ID),
                    };
                });
        }

        return new
        {
            proof = "native_sketch_health_admission",
            boundary = "metadata_only_no_geometry_or_evaluation",
            observed,
            unavailable,
        };
    }

    /// <summary>
    /// Takes the first three array items as X, Y and Z. It throws if the array is shorter or an
    /// item is not a number, and any extra items are ignored.
    /// </summary>
    private static Point3 Point(JsonElement value) => new(
        value[0].GetDouble(),
        value[1].GetDouble(),
        value[2].GetDouble());

    /// <summary>
    /// Adds resident DWG metadata only when the handle is non-zero and maps to a live, non-erased
    /// database object. That object's handle, combined with either the owner or the drawing
    /// document id, must give back exactly this identity. Otherwise only a scope string is
    /// returned.
    /// </summary>
    internal static JsonElement Metadata(
        McObjectId identity,
        McDbObject native,
        McDocument owner,
        DocumentState state,
        Transaction tx,
        Action cancel,
        bool observeResidentIdentity = false)
    {
        var selectedDrawing = ModelProfileDiscovery348.DrawingDocument(state);
        ObjectId resolved;
        if (identity.Handle != 0 &&
            state.Document.Database.TryGetObjectId(new Handle(identity.Handle), out resolved) &&
            !resolved.IsNull &&
            !resolved.IsErased &&
            !resolved.IsEffectivelyErased &&
            ((McObjectId.FromHandle(resolved.Handle.Value, owner.ID) == identity) ||
             (McObjectId.FromHandle(resolved.Handle.Value, selectedDrawing.ID) == identity)))
        {
            cancel();
            // The native object must belong to the owner document and carry this exact entity id
            // before the resident object is opened.
            Need(
                native.Document?.ID == owner.ID && native.Entity?.ID == identity,
                "OBJECT_IDENTITY_MISMATCH",
                "Native metadata observation requires the exact current construction and its actual owner document.");
            // Opened read-only inside the caller's transaction, so its lifetime follows that
            // transaction.
            DBObject resident = tx.GetObject(resolved, OpenMode.ForRead);
            var reactors = native.GetReactors();
            var properties = ModelProfileElementsState358.Metadata(resident, tx, cancel, false, true);
            var reactorObservation = ModelProfileElementsState358.ReactorObservation(
                resident,
                selectedDrawing,
                owner,
                identity,
                Array.Empty<McObjectId>(),
                reactors,
                tx,
                cancel);
            // With the default false, as both callers in this class use it, the result carries
            // properties and the reactor observation only. True adds a check that the opened
            // object is the same id in the same unmanaged database, plus a local identity block.
            if (observeResidentIdentity)
            {
                Need(
                    resident.ObjectId == resolved && resident.Database?.UnmanagedObject == state.Document.Database.UnmanagedObject,
                    "OBJECT_IDENTITY_MISMATCH",
                    "Native metadata observation requires its exact current local resident object.");
                return Wire.Element(new
                {
                    scope = "exact_resident_DWG_owned_metadata",
                    metadata = properties,
                    local_identity = new
                    {
                        entity_id = Key(identity),
                        construction_owner_document_id = Key(owner.ID),
                        resident_handle = NanoCAD.Contracts.Validation.NormalizeHandle(resolved.Handle.ToString()),
                        resident_owner_handle = resident.OwnerId.Handle.ToString(),
                        resident_database_class = resident.GetType().FullName,
                    },
                    reactor_observation = reactorObservation,
                });
            }
            return Wire.Element(new
            {
                scope = "exact_resident_DWG_owned_metadata",
                properties,
                reactor_observation = reactorObservation,
            });
        }

        return Wire.Element(new
        {
            scope = "no_proved_resident_DWG_representation; native_properties_geometry_and_relationships_observed",
        });
    }

    internal static SketchConstraintCurve[] Curves(
        Snapshot value,
        Action cancel) => NativeSketchGeometry385.Curves(value.Geometry, value.Plane, cancel);

    /// <summary>
    /// The order matters. Ownership and health are checked before geometry is read, and geometry
    /// before membership and projections, which take the element ids. Profiles come next, and the
    /// stored JSON and its hash come last.
    /// </summary>
    internal static Snapshot Capture(
        Mc3dSolid body,
        PlanarSketch sketch,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        McDocument owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        // The resolved object is discarded. Only the resolution against the owner document is
        // wanted here, and the passed sketch is the one used below.
        _ = Resolve(Key(sketch.ID), owner, cancel);
        var dependents = ModelInventoryBudget.History(body, cancel);
        // A sketch with no host solid is accepted. A hosted sketch must name this body and appear
        // in the body's history list.
        Need(
            sketch.HostSolidID.IsNull || (sketch.HostSolidID == body.ID && dependents.Contains(sketch.ID)),
            "SKETCH_OWNERSHIP_MISMATCH",
            "The sketch has native affinity outside the selected part or lacks actual body composition.");
        // Status is compared as a string, so any enum name other than "Ok" fails, as do
        // suppressed, beyond-end-of-part or edit-mode sketches. The thrown error carries the
        // HealthFailureDetails diagnostics.
        if (sketch.Status.ToString() != "Ok" || sketch.IsSuppressed ||
            sketch.IsBeyondEndOfPart || sketch.IsInEditMode)
        {
            throw new DomainException(
                "MODEL_STATE_UNAVAILABLE",
                "The exact sketch must be healthy and active without native edit mode.",
                details: HealthFailureDetails(sketch, owner, cancel));
        }

        // One budget counts the geometry elements through the reader callback and then each
        // profile and the final stored element.
        var entityBudget = new ModelInventoryBudget(cancel);
        var geometry = Wire.Element(SketchGeometryReader.Read(
            sketch,
            cancel,
            entityBudget.Add));
        // Requires the reader to report complete details, with every element read and of one of
        // the five listed kinds. One unread element or another kind rejects the whole sketch.
        Need(
            geometry.GetProperty("geometry_details_complete").GetBoolean() &&
                geometry.GetProperty("elements").EnumerateArray().All(item =>
                    item.GetProperty("status").GetString() == "read" &&
                    item.GetProperty("geometry").GetProperty("kind").GetString() is
                        "line" or "circular_arc" or "polyline" or "spline" or "elliptical_arc"),
            "OUT_OF_SCOPE",
            "This sketch lifecycle reads complete native Line/Arc/Circle and polyline-segment geometry.");
        var frame = geometry.GetProperty("frame");
        var plane = new SketchPlaneSpec(
            Point(frame.GetProperty("origin_wcs")),
            Point(frame.GetProperty("x_step_wcs")),
            Point(frame.GetProperty("y_step_wcs")));
        // The squared lengths and the dot product must be within 1e-10 of 1 and 0. For example, an
        // X axis of length 1.0001 has a squared length of about 1.0002, which is off by 2e-4 and
        // fails. Axes are never rescaled.
        Need(
            Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.XAxis) - 1) <= 0.0000000001 &&
                Math.Abs(DrawingWorkplane.Dot(plane.YAxis, plane.YAxis) - 1) <= 0.0000000001 &&
                Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.YAxis)) <= 0.0000000001,
            "SKETCH_FRAME_UNAVAILABLE",
            "The actual sketch frame must have perpendicular unit WCS axes; no normalization is substituted.");
        // Returns a dictionary of native element ids to geometry objects. The ids are kept, and
        // the values are disposed afterwards.
        var nativeGeometry = sketch.GetAllItemsGeometry(false);
        Need(
            nativeGeometry is not null,
            "SKETCH_GEOMETRY_UNAVAILABLE",
            "The complete native sketch element identity inventory is unavailable.");
        McObjectId[] elements;
        try
        {
            // Sorting the keys case-insensitively gives the element array a stable order
            // regardless of dictionary order.
            elements = nativeGeometry!.Keys
                .OrderBy(Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            // Runs even if sorting throws. Distinct by reference means a geometry object shared by
            // several keys is disposed once.
            foreach (object? entity in nativeGeometry.Values.Distinct(
                ReferenceEqualityComparer.Instance))
            {
                if (entity is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        // The native ids must all be non-null and must match the ids in the geometry JSON as a
        // case-insensitive set. A sketch edited between the two reads fails here.
        Need(
            elements.All(id => !id.IsNull) &&
                elements.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(geometry.GetProperty("elements").EnumerateArray()
                        .Select(item => item.GetProperty("element_id").GetString()!)),
            "SKETCH_GEOMETRY_UNAVAILABLE",
            "The exact native element inventory changed during its read; element IDs are not assumed to be standalone resident objects.");
        var containing = sketch.GetContainingObjects(true, true, false);
        Need(
            containing is not null,
            "SKETCH_GEOMETRY_UNAVAILABLE",
            "Complete native sketch membership is unavailable.");
        ModelInventoryBudget.Ids(containing!, cancel);
        // Projections are computed on the verified frame and restricted to the sorted element ids.
        // Each resulting projection id must appear both in the membership list and in the sketch's
        // own membership test.
        ModelProfileDiscovery348.ProjectionState projections =
            ModelProfileDiscovery348.Projections(
                sketch,
                plane,
                state,
                tx,
                cancel,
                elements);
        Need(
            projections.Ids.All(id =>
                containing!.Contains(id) &&
                sketch.ContainsObject(id)),
            "SKETCH_OWNERSHIP_MISMATCH",
            "A source projection lacks actual native sketch membership.");

        var selectedProfiles = new List<JsonElement>();
        // Scans every profile of the owner document. An item that does not come back as itself is
        // fatal, and profiles whose declared parent is another sketch are skipped.
        foreach (var identity in ModelProfileDiscovery348.Ids<SketchProfile>(owner, cancel))
        {
            cancel();
            SketchProfile? candidate = identity.GetObjectOfType<SketchProfile>();
            if (candidate is null || candidate.ID != identity)
            {
                throw new DomainException(
                    "PROFILE_OWNERSHIP_MISMATCH",
                    "A document profile inventory item lacks its exact current typed identity.",
                    details: new
                    {
                        operation = "profile_inventory_candidate_identity",
                        candidate_id = Key(identity),
                        expected_owner_sketch_id = Key(sketch.ID),
                        native_profile_id = candidate is null ? null : Key(candidate.ID),
                        native_owner_id = Key(owner.ID),
                    });
            }

            McObjectId declaredOwner = candidate.ParentSketchID;
            if (declaredOwner != sketch.ID)
            {
                continue;
            }

            SketchProfile resolved;
            try
            {
                // Only an ownership mismatch from resolution is rewrapped, with the same code and
                // message. The details add this profile's context and keep the inner details under
                // lower. Other failures pass through unchanged.
                resolved = ModelProfileDiscovery348.Resolve(Key(identity), owner, cancel);
            }
            catch (DomainException failure)
                when (failure.Error.code == "PROFILE_OWNERSHIP_MISMATCH")
            {
                throw new DomainException(
                    failure.Error.code,
                    failure.Error.message,
                    details: new
                    {
                        operation = "selected_profile_exact_document_resolution",
                        selected_profile_id = Key(identity),
                        native_profile_id = Key(candidate.ID),
                        declared_owner_sketch_id = Key(declaredOwner),
                        expected_owner_sketch_id = Key(sketch.ID),
                        native_owner_id = Key(owner.ID),
                        lower = failure.Error.details,
                    });
            }

            // Re-checks after resolution that the profile kept both its id and its parent sketch.
            if (resolved.ID != identity || resolved.ParentSketchID != sketch.ID)
            {
                throw new DomainException(
                    "PROFILE_OWNERSHIP_MISMATCH",
                    "A selected exact profile changed identity or parent during owner resolution.",
                    details: new
                    {
                        operation = "selected_profile_parent_after_resolution",
                        selected_profile_id = Key(identity),
                        resolved_profile_id = Key(resolved.ID),
                        resolved_parent_sketch_id = ModelProfileDiscovery348.Id(resolved.ParentSketchID),
                        expected_owner_sketch_id = Key(sketch.ID),
                        native_owner_id = Key(owner.ID),
                    });
            }

            ModelProfileElementsReader358.Snapshot profileElements =
                ModelProfileElementsReader358.Capture(
                    body,
                    resolved,
                    state,
                    tx,
                    cancel);
            // Each profile element holds its id, layer and visibility, metadata from Metadata in
            // its short form, and the stored state from the profile element capture.
            JsonElement profile = Wire.Element(new
            {
                profile_id = Key(resolved.ID),
                properties = new { resolved.DbEntity.Layer, resolved.DbEntity.Visibility },
                native_metadata = Metadata(resolved.ID, resolved.DbEntity, owner, state, tx, cancel),
                state = profileElements.Stored,
            });
            entityBudget.Add(profile);
            selectedProfiles.Add(profile);
        }

        // Dependencies are required. Their keys are later sorted into the stored JSON.
        var dependsOn = sketch.GetDependsOn(false, false);
        Need(
            dependsOn is not null,
            "HISTORY_UNAVAILABLE",
            "The sketch's actual dependency inventory is unavailable.");
        ModelInventoryBudget.Ids(dependsOn!, cancel);
        JsonElement constraints = ModelSketchConstraintObservation353.Read(body, sketch, cancel);
        // All id arrays are sorted case-insensitively, so the same native state serializes to the
        // same bytes and therefore the same token.
        JsonElement stored = Wire.Element(new
        {
            sketch_id = Key(sketch.ID),
            mc_document_id = Key(owner.ID),
            host_solid_id = ModelProfileDiscovery348.Id(sketch.HostSolidID),
            native_workplane_id = ModelProfileDiscovery348.Id(sketch.PlanarEntityID),
            order_before_id = ModelProfileDiscovery348.Id(sketch.OrderObjBefore),
            name = sketch.Name,
            native_dependency = new { sketch.DbEntity.Layer, sketch.DbEntity.Visibility },
            properties = Metadata(sketch.ID, sketch.DbEntity, owner, state, tx, cancel),
            geometry,
            containing = containing!.Select(Key).OrderBy(id =>
                id, StringComparer.OrdinalIgnoreCase).ToArray(),
            dependencies = dependsOn!.Select(Key).OrderBy(id =>
                id, StringComparer.OrdinalIgnoreCase).ToArray(),
            projection_bindings = projections.Bindings,
            sources = projections.Sources,
            constraint_observation = constraints,
            profiles = selectedProfiles,
        });
        entityBudget.Add(stored);
        // The token is the uppercase hex of SHA-256 over the stored JSON serialized with
        // Wire.Json, which gives 64 characters. Any change in the stored content changes it.
        return new Snapshot(
            sketch,
            plane,
            geometry,
            elements,
            [.. containing!],
            projections,
            constraints,
            Wire.Element(selectedProfiles),
            stored,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json))));
    }

    /// <summary>
    /// Builds the read record from a snapshot. The document id is taken back from the stored JSON,
    /// and the normal becomes a three-item array, or an empty one when it is null. Source ids and
    /// native reference keys are merged without case-sensitive duplicates. The label is
    /// document_construction when there is no host solid.
    /// </summary>
    internal static ModelSketchRead362 Describe(
        Snapshot value,
        McDocument owner,
        DocumentState state,
        Transaction tx,
        Action cancel,
        Mc3dSolid body,
        string bridge) => new(
            Key(value.Sketch.ID),
            value.Stored.GetProperty("mc_document_id").GetString()!,
            ModelProfileDiscovery348.Id(value.Sketch.HostSolidID),
            ModelProfileDiscovery348.Id(value.Sketch.PlanarEntityID),
            value.Token,
            new ModelProfilePlane340(
                [value.Plane.Origin.X, value.Plane.Origin.Y, value.Plane.Origin.Z],
                [value.Plane.XAxis.X, value.Plane.XAxis.Y, value.Plane.XAxis.Z],
                [value.Plane.YAxis.X, value.Plane.YAxis.Y, value.Plane.YAxis.Z],
                DrawingWorkplane.Normal(value.Plane)
                    is { X: var normalX, Y: var normalY, Z: var normalZ }
                        ? [normalX, normalY, normalZ]
                        : []),
            value.Geometry,
            value.Profiles.EnumerateArray()
                .Select(item => item.GetProperty("profile_id").GetString()!)
                .ToArray(),
            value.Projections.Ids.Select(Key).ToArray(),
            value.Projections.Sources
                .Select(source => source.id)
                .Concat(value.Projections.NativeReferences.Select(Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            value.Constraints,
            value.Sketch.HostSolidID.IsNull ? "document_construction" : "native_host_affinity",
            ModelSketchGeometryBindingsReader365.Read(
                value.Sketch, owner, value.Constraints, cancel, true),
            NativeSketchMembers385.Observe(value.Sketch, state, tx, cancel),
            ModelSketchSupportState396.Observe(
                body, value.Sketch, value.Plane, state, tx, bridge, cancel));

    internal static ModelSketchDiscovery362 Read(
        DocumentState state,
        Transaction tx,
        Action cancel,
        bool includeInventory,
        string? cursor,
        string[]? sketchIds,
        string?[] bodyHandles,
        string bridge)
    {
        var drawing = ModelProfileDiscovery348.DrawingDocument(state);
        var owners = new Dictionary<McObjectId, McDocument>();
        var bodies = new List<Mc3dSolid>();
        // Each handle is parsed as hex, so "1A" gives 26, and non-hex text throws FormatException.
        // The id is then formed against the drawing document.
        foreach (var handle in bodyHandles)
        {
            cancel();
            var identity = McObjectId.FromHandle(
                Convert.ToInt64(handle, 16),
                drawing.ID);
            var body = identity.GetObjectOfType<Mc3dSolid>();
            Need(
                body is not null && body.ID == identity,
                "OBJECT_IDENTITY_MISMATCH",
                "Select actual current native bodies for document sketch discovery.");
            var owner = ModelProfileDiscovery348.OwnerDocument(body!, state);
            // Keying owners by document id removes repeats. The count check below fails for bodies
            // from two documents and also for an empty handle list.
            owners[owner.ID] = owner;
            bodies.Add(body!);
        }

        Need(owners.Count == 1, "SKETCH_DOCUMENT_SCOPE_AMBIGUOUS", "Choose bodies sharing the intended sketch's actual native owner document.");
        var document = owners.Values.Single();
        ModelSketchInventory362? inventory = null;
        if (includeInventory)
        {
            var identities = new List<ModelSketchIdentity362>();
            // The page budget starts at 2 and adds each item's UTF-8 length plus 1. If the total
            // would pass 131072, the page stops, except that the first item is always taken. For
            // example, with 130900 bytes used, a 200-byte item gives 131100 and ends the page.
            var bytes = 2;
            var complete = true;
            foreach (var identity in ModelProfileDiscovery348.Ids<PlanarSketch>(document, cancel))
            {
                cancel();
                // Identities at or before the cursor, compared case-insensitively, are skipped, so
                // the next page begins just after the last id returned.
                if (cursor is not null && StringComparer.OrdinalIgnoreCase.Compare(Key(identity), cursor) <= 0)
                {
                    continue;
                }

                var sketch = Resolve(Key(identity), document, cancel);
                ModelSketchIdentity362 item = new(
                    Key(identity),
                    ModelProfileDiscovery348.Id(sketch.HostSolidID),
                    sketch.Name);
                var itemBytes = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
                if (bytes + itemBytes > 131072 && identities.Count > 0)
                {
                    complete = false;
                    break;
                }

                bytes += itemBytes;
                identities.Add(item);
            }

            // When the page stopped early, the next cursor is the id of the last item included. A
            // complete page has a null cursor.
            inventory = new ModelSketchInventory362(
                Key(document.ID),
                "same_document_native_sketch_identities_not_body_composition",
                [.. identities],
                complete,
                complete ? null : identities[^1].sketch_id);
        }

        var reads = new List<ModelSketchRead362>();
        var observationBudget = new ModelInventoryBudget(cancel);
        // A null id list yields no reads. An unhosted sketch uses the first selected body, which
        // exists because exactly one owner was found. A hosted sketch needs its host among the
        // selected bodies, and SingleOrDefault throws if the same body was given twice.
        foreach (var id in sketchIds ?? [])
        {
            var sketch = Resolve(id, document, cancel);
            var body = sketch.HostSolidID.IsNull
                ? bodies[0]
                : bodies.SingleOrDefault(value => value.ID == sketch.HostSolidID);
            Need(
                body is not null,
                "SKETCH_OWNERSHIP_MISMATCH",
                "A selected sketch has affinity to a different native body; select its actual part.");
            var captured = Capture(body!, sketch, state, tx, cancel);
            var read = Describe(captured, document, state, tx, cancel, body!, bridge);
            // Every described sketch is counted in a separate budget before it is added to the
            // result.
            observationBudget.Add(read);
            reads.Add(read);
        }

        return new ModelSketchDiscovery362(inventory, reads.ToArray());
    }

    /// <summary>
    /// Maps a null id to null instead of to its string form.
    /// </summary>
    internal static string? OptionalKey(McObjectId id) => id.IsNull ? null : Key(id);

    /// <summary>
    /// The document sketch page (null unless the inventory was asked for) and the described
    /// sketches, as ModelProfileDiscoveryRead348 pairs them for profiles.
    /// </summary>
    internal sealed record ModelSketchDiscovery362(ModelSketchInventory362? Inventory, ModelSketchRead362[] Sketches);

    /// <summary>
    /// Holds what Capture verified, for use by Describe and Curves. Token is the SHA-256 hex of
    /// Stored, and Profiles is the profile list as one JSON array.
    /// </summary>
    internal sealed record Snapshot(
        PlanarSketch Sketch,
        SketchPlaneSpec Plane,
        JsonElement Geometry,
        McObjectId[] Elements,
        McObjectId[] Containing,
        ModelProfileDiscovery348.ProjectionState Projections,
        JsonElement Constraints,
        JsonElement Profiles,
        JsonElement Stored,
        string Token);
}
