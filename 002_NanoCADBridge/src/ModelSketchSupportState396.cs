/*
 * Captures the surface a native planar sketch rests on, either one planar face of the selected
 * solid or a WorkPlane datum, as a Binding. A Binding holds a kind, a native id, an orthonormal
 * world frame, a token and a JSON snapshot. Capture reads faces from the native face inventory;
 * for any other kind it calls ReadWorkPlane, which walks the datum's dependency graph into sorted
 * JSON nodes. RequireAttached checks a created sketch against that binding, and Retained compares
 * a before and an after binding, admitting only deltas that the new sketch explains. Describe
 * turns a binding into the outward record, and Observe rebuilds one for an existing sketch,
 * returning null instead of throwing on domain failures.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Exact typed support capture/reacquisition for native three-dimensional sketches.</summary>
internal static class ModelSketchSupportState396
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after
    /// each call, which is why later lines can use null-forgiving access (item!, plane!) right
    /// after a Need check.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelSketchLifecycleReader362.Need(ok, code, message);
    /// <summary>
    /// The string form of a native id is the key used in every JSON snapshot and lookup here,
    /// always compared case-insensitively.
    /// </summary>
    private static string Key(Multicad.McObjectId id) => id.ToString();
    private static Point3 P(Multicad.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
    private static Point3 V(Multicad.Geometry.Vector3d v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Validates without repairing: all nine components must be finite, both axes must have squared
    /// length within 1e-8 of 1, and their dot product must be within 1e-8 of 0. For example,
    /// x=(1,0,0), y=(0,1,0) passes, while y=(0,2,0) fails because Dot(y,y)=4.
    /// </summary>
    private static SketchPlaneSpec Frame(Point3 origin, Point3 x, Point3 y)
    {
        Need((new[] { origin.X, origin.Y, origin.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z }).All(double.IsFinite) &&
             Math.Abs(DrawingWorkplane.Dot(x, x) - 1.0) <= 1e-8 && Math.Abs(DrawingWorkplane.Dot(y, y) - 1.0) <= 1e-8 &&
             Math.Abs(DrawingWorkplane.Dot(x, y)) <= 1e-8, "SKETCH_FRAME_UNAVAILABLE", "Native support must expose a finite orthonormal WCS frame; no guessed or normalized axes are substituted.");
        return new(origin, x, y);
    }
    /// <summary>
    /// The plane's DirU and DirV are taken as the X and Y axes unchanged, so a non-unit native
    /// direction is rejected rather than normalized.
    /// </summary>
    private static SketchPlaneSpec Frame(Multicad.Geometry.Plane3d plane) =>
        Frame(P(plane.Origin), V(plane.DirU), V(plane.DirV));
    /// <summary>
    /// Derives the frame by mapping the sketch-space origin and the points (1,0,0) and (0,1,0) to
    /// world and subtracting the mapped origin. If the origin maps to (5,0,0) and (1,0,0) maps to
    /// (5,1,0), the X axis is (0,1,0); any scaling in the transform makes Frame fail its
    /// unit-length test.
    /// </summary>
    internal static SketchPlaneSpec Frame(Multicad.Mc3D.PlanarSketch sketch)
    {
        var o = sketch.TransformPointSketchToWorld(Multicad.Geometry.Point3d.Origin);
        var vx = sketch.TransformPointSketchToWorld(new Multicad.Geometry.Point3d(1, 0, 0)) - o;
        var vy = sketch.TransformPointSketchToWorld(new Multicad.Geometry.Point3d(0, 1, 0)) - o;
        return Frame(P(o), V(vx), V(vy));
    }

    /// <summary>
    /// Compares planes physically, ignoring in-plane axes and origin placement. Normals must be
    /// parallel or antiparallel (|dot| within 1e-8 of 1), and b's origin must lie within 1e-7 of
    /// a's plane along a's normal. A plane at z=0 with normal (0,0,1) matches one with origin
    /// (3,4,0) and normal (0,0,-1).
    /// </summary>
    internal static bool SamePhysical(SketchPlaneSpec a, SketchPlaneSpec b)
    {
        var n0 = DrawingWorkplane.Normal(a); var n1 = DrawingWorkplane.Normal(b);
        return Math.Abs(Math.Abs(DrawingWorkplane.Dot(n0, n1)) - 1.0) <= 1e-8 &&
               Math.Abs(DrawingWorkplane.Dot(new(b.Origin.X - a.Origin.X, b.Origin.Y - a.Origin.Y, b.Origin.Z - a.Origin.Z), n0)) <= 1e-7;
    }

    /// <summary>
    /// Cancellation is carried by the cancel action, not a token, so CancellationToken.None is
    /// passed. The inventory must report itself complete and must belong to this body, or no face
    /// lookup is trusted.
    /// </summary>
    private static JsonElement Faces(Multicad.Mc3D.Mc3dSolid body, Teigha.DatabaseServices.ObjectId representation, DocumentState state, string bridge, System.Action cancel)
    {
        var root = Wire.Element(ModelFaceReader.Capture(representation, state, bridge, CancellationToken.None, cancel));
        Need(root.GetProperty("complete").GetBoolean() && root.GetProperty("body_mc_id").GetString() == Key(body.ID), "SUPPORT_SCOPE_MISMATCH", "Actual native face inventory belongs to another part.");
        return root;
    }

    /// <summary>
    /// Dispatches on request.Kind: "face" is resolved here, and every other kind goes to
    /// ReadWorkPlane. The requireToken flag is false only when a caller has no prior token to
    /// compare against, as in Observe.
    /// </summary>
    internal static Binding Capture(ModelSketchSupportSpec396 request, Multicad.Mc3D.Mc3dSolid body, Teigha.DatabaseServices.ObjectId representation,
        Multicad.DatabaseServices.McDocument owner, DocumentState state, Teigha.DatabaseServices.Transaction tx, string bridge, System.Action cancel, bool requireToken = true)
    {
        cancel();
        if (request.Kind == "face")
        {
            var root = Faces(body, representation, state, bridge, cancel);
            var faces = root.GetProperty("faces").EnumerateArray().ToArray();
            if (requireToken) Need(root.GetProperty("face_token").GetString() == request.Token, "STALE_TOPOLOGY", "Refresh inspect_solid_topology with include_native_model_faces before selecting sketch support.");
            // Matches the requested id against model_face_id case-insensitively. Zero matches or
            // duplicate matches both fail the next check.
            var rows = faces.Where(row => row.GetProperty("model_face_id").GetString()!.Equals(request.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(rows.Length == 1, "SUBENTITY_NOT_FOUND", "The exact requested planar support face is absent from the selected part.");
            // Rebuilds the native face id from the row's marker string, parsed with the invariant
            // culture. The following check requires that id's key to equal the requested id, so
            // the inventory row and the native lookup must agree.
            var id = Multicad.McObjectId.FromGsMarker(body.ID, long.Parse(rows[0].GetProperty("marker").GetString()!, CultureInfo.InvariantCulture));
            Need(!id.IsNull && id.IsFace && id.ParentId == body.ID && Key(id).Equals(request.Id, StringComparison.OrdinalIgnoreCase), "SUPPORT_SCOPE_MISMATCH", "The support face lacks exact native identity and selected-part ownership.");
            // Both the geometry and its plane are disposable native wrappers released at scope
            // end. Only a GE_PLANE result with a non-null plane is accepted as sketch support.
            using var geometry = Multicad.Mc3D.Service.GetFEVGeometry(id, Multicad.Mc3D.FEVGeometryQueryMode.FEV_FACE | Multicad.Mc3D.FEVGeometryQueryMode.FEV_EDGE | Multicad.Mc3D.FEVGeometryQueryMode.FEV_VERT | Multicad.Mc3D.FEVGeometryQueryMode.FEV_IGNORED_HOST);
            using var plane = geometry?.Plane;
            Need(geometry is not null && geometry.GeometryType == Multicad.Geometry.EntityGeometry.enumGeometryType.GE_PLANE && plane is not null, "UNSUPPORTED_FACE_TYPE", "Choose a real native planar face for sketch support.");
            var frame = Frame(plane!);
            // The stored snapshot embeds the whole inventory row for the face. Retained later
            // compares these snapshots for equivalence, so any change in that row counts as a
            // changed support.
            return new("face", id, frame, root.GetProperty("face_token").GetString()!,
                Wire.Element(new { kind = "face", support = Key(id), body = Key(body.ID), part = Key(owner.ID), face = rows[0] }));
        }
        return ReadWorkPlane(request.Id, requireToken ? request.Token : null, body, owner, state, tx, cancel);
    }

    /// <summary>
    /// A null expectedToken skips the token comparison. The datum must be either document-level (no
    /// host solid) or listed in this body's history, and its read state must be Ok, not suppressed
    /// and not beyond the end of the part.
    /// </summary>
    internal static Binding ReadWorkPlane(string planeId, string? expectedToken, Multicad.Mc3D.Mc3dSolid body, Multicad.DatabaseServices.McDocument owner,
        DocumentState state, Teigha.DatabaseServices.Transaction tx, System.Action cancel)
    {
        var target = ModelDatumPlaneState353.Resolve(planeId, owner, cancel);
        var datum = ModelDatumPlaneState353.Capture(target, body, state, tx, cancel);
        if (expectedToken is not null) Need(datum.Token == expectedToken, "PRECONDITION_FAILED", "Refresh the actual supported WorkPlane datum_token.");
        var bodyHistory = ModelInventoryBudget.History(body, cancel);
        Need((target.HostSolidID.IsNull || (target.HostSolidID == body.ID && bodyHistory.Contains(target.ID))), "SUPPORT_SCOPE_MISMATCH", "Use document construction or a WorkPlane of this actual part; another part's datum is not reassigned.");
        Need(datum.Read.status == "Ok" && !datum.Read.suppressed && !datum.Read.beyond_end_of_part, "MODEL_STATE_UNAVAILABLE", "The actual WorkPlane support must be healthy and active.");
        // Depth-first walk from the target WorkPlane using an explicit stack. The seen set stops
        // revisits of shared dependencies and breaks cycles; each visited id yields exactly one
        // JSON node keyed by its id string.
        var nodes = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<Multicad.McObjectId>();
        var pending = new Stack<Multicad.McObjectId>();
        pending.Push(target.ID);
        while (pending.Count > 0)
        {
            cancel();
            var id = pending.Pop();
            // Null ids and the body itself are never recorded, so the body appears only as a
            // parent or host reference inside other nodes.
            if (id.IsNull || id == body.ID || !seen.Add(id)) continue;
            // Face, edge and vertex sources must belong to this body, and their hosting feature
            // must be the body or appear in its history. Each is stored as a typed geometric
            // definition; unrecognised geometry types throw instead of being skipped.
            if (id.IsFace || id.IsEdge || id.IsVertex)
            {
                Need(id.ParentId == body.ID, "SUPPORT_SCOPE_MISMATCH", "Native WorkPlane sources must stay in this same part.");
                using var geometry = Multicad.Mc3D.Service.GetFEVGeometry(id, Multicad.Mc3D.FEVGeometryQueryMode.FEV_FACE | Multicad.Mc3D.FEVGeometryQueryMode.FEV_EDGE | Multicad.Mc3D.FEVGeometryQueryMode.FEV_VERT | Multicad.Mc3D.FEVGeometryQueryMode.FEV_IGNORED_HOST);
                Need(geometry is not null, "SUBENTITY_NOT_FOUND", "A retained WorkPlane source is absent from its exact native definition geometry.");
                var host = id.HostFeatureOrParentId;
                Need(!host.IsNull && (host == body.ID || bodyHistory.Contains(host)), "SUPPORT_SCOPE_MISMATCH", "A WorkPlane topology source lacks its actual selected-part creating feature.");
                object? definition = null;
                if (id.IsFace)
                {
                    Need(geometry.GeometryType == Multicad.Geometry.EntityGeometry.enumGeometryType.GE_PLANE, "SUPPORT_DEFINITION_UNAVAILABLE", "This support adapter observes an actual planar face definition source.");
                    using var plane = geometry.Plane; Need(plane is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "A WorkPlane face source is not planar.");
                    // The offset is the dot product of the plane normal with the plane origin, so
                    // (0,0,1) through (2,3,5) gives 5. Normal plus offset describe the plane
                    // independently of where its origin sits.
                    var normal = V(plane.Normal); var offset = plane.Normal.X * plane.Origin.X + plane.Normal.Y * plane.Origin.Y + plane.Normal.Z * plane.Origin.Z;
                    Need(new[] { normal.X, normal.Y, normal.Z, offset }.All(double.IsFinite), "INVALID_GEOMETRY", "The exact WorkPlane face source has nonfinite plane geometry.");
                    definition = new { type = "plane", normal = new[] { normal.X, normal.Y, normal.Z }, offset };
                }
                else if (geometry.GeometryType == Multicad.Geometry.EntityGeometry.enumGeometryType.GE_LINESEG3D)
                {
                    using var line = geometry.LineSeg; definition = SketchGeometryReader.Line(line!);
                }
                else if (geometry.GeometryType == Multicad.Geometry.EntityGeometry.enumGeometryType.GE_CIRCARC3D)
                {
                    using var arc = geometry.CircArc; definition = SketchGeometryReader.Arc(arc!);
                }
                else if (NativeSketchMembers385.IsPoint(geometry))
                {
                    var p = geometry.Point; definition = new { type = "point", position = new[] { p.X, p.Y, p.Z } };
                }
                else throw new DomainException("SUPPORT_DEFINITION_UNAVAILABLE", "This exact WorkPlane topology source needs a typed geometric observation adapter.", false);

                nodes[Key(id)] = Wire.Element(new
                {
                    id = Key(id), parent = Key(host), body = Key(body.ID), kind = geometry.GeometryType.ToString(), definition
                });
                continue;
            }
            // Non-topology ids must be history items of this document whose host is null or this
            // body's history. The item must also be healthy and active before its dependencies are
            // expanded.
            var item = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
            Need(item is not null && item.ID == id && item.DbEntity.Document?.ID == owner.ID &&
                 (item.HostSolidID.IsNull || (item.HostSolidID == body.ID && bodyHistory.Contains(id))),
                "SUPPORT_SCOPE_MISMATCH", "A support dependency lacks exact native owner/part affinity.");
            Need(item!.Status.ToString() == "Ok" && !item.IsSuppressed && !item.IsBeyondEndOfPart, "MODEL_STATE_UNAVAILABLE", "A retained support dependency is unhealthy or inactive.");
            var dependencies = item.GetDependsOn(false, false);
            Need(dependencies is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native support dependency identities are unavailable.");
            ModelInventoryBudget.Ids(dependencies, cancel);
            var datumItem = id.GetObjectOfType<Multicad.Mc3D.WorkPlane>();
            Multicad.McObjectId driver = Multicad.McObjectId.Null;
            if (datumItem is not null)
            {
                // WorkPlane nodes reuse the datum capture's Stored state, and Normalize later
                // strips its consumer lists. The parameter driver is remembered so it is not
                // walked as a dependency.
                nodes[Key(id)] = ModelDatumPlaneState353.Capture(datumItem, body, state, tx, cancel).Stored;
                driver = datumItem.ParamVarID;
                // Only non-planar WorkPlane definitions push their definition references onto the
                // stack; planar ones contribute no further sources beyond their dependency list.
                if (datumItem.DefinitionType != Multicad.Mc3D.WPLDefinitionType.Planar)
                {
                    var parameters = datumItem.GetDefinitionParams();
                    Need(parameters is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native WorkPlane definition references are unavailable.");
                    foreach (var parameter in parameters)
                    {
                        cancel();
                        Need(parameter is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "A native WorkPlane definition reference is unavailable.");
                        if (!parameter.ID.IsNull) pending.Push(parameter.ID);
                    }
                }
            }
            else
            {
                // Other history items record their direct and full consumer lists, each sorted
                // case-insensitively so the node compares equal regardless of native enumeration
                // order.
                var consumers = ((Multicad.DatabaseServices.McEntity)item).GetDependent();
                var allConsumers = item.GetAllDependent(false);
                Need(consumers is not null && allConsumers is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native support consumer identities are unavailable.");
                ModelInventoryBudget.Ids(consumers, cancel);
                ModelInventoryBudget.Ids(allConsumers, cancel);
                nodes[Key(id)] = Wire.Element(new
                {
                    id = Key(id), part = Key(owner.ID), host = ModelProfileDiscovery348.Id(item.HostSolidID), state = item.Status.ToString(),
                    suppressed = item.IsSuppressed, beyond = item.IsBeyondEndOfPart,
                    dependencies = dependencies.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                    consumers = consumers.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                    all_consumers = allConsumers.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray()
                });
            }
            // Every dependency is pushed except the WorkPlane's parameter driver and the item's
            // ordering predecessor.
            foreach (var dependency in dependencies) if (dependency != driver && dependency != item.OrderObjBefore) pending.Push(dependency);
        }
        // The returned frame comes from the target's native position, after the whole graph has
        // been read and checked.
        using var frameSource = target.Position;
        Need(frameSource is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "The actual supported WorkPlane position is unavailable.");
        var frame = Frame(frameSource);
        ModelDatumDependents411.RequireConsumerScope(target, body, owner, cancel);
        // Nodes are emitted in case-insensitive key order so two captures of an unchanged graph
        // produce identical JSON. Only this path attaches the datum snapshot to the Binding.
        return new("workplane", target.ID, frame, datum.Token, Wire.Element(new
        {
            kind = "workplane", support = Key(target.ID), body = Key(body.ID), part = Key(owner.ID),
            nodes = nodes.OrderBy(row => row.Key, StringComparer.OrdinalIgnoreCase).Select(row => new { id = row.Key, state = row.Value }).ToArray()
        }), datum);
    }

    /// <summary>
    /// The sketch must reference exactly the bound support and sit in this body's history, or have
    /// no host. It must belong to the owner document and be neither suppressed nor beyond the end
    /// of the part.
    /// </summary>
    internal static SketchPlaneSpec RequireAttached(Binding support, Multicad.Mc3D.Mc3dSolid body, Multicad.DatabaseServices.McDocument owner,
        Multicad.Mc3D.PlanarSketch sketch, System.Action cancel)
    {
        cancel();
        var history = ModelInventoryBudget.History(body, cancel);
        Need(sketch.PlanarEntityID == support.Support && (sketch.HostSolidID.IsNull || (sketch.HostSolidID == body.ID && history.Contains(sketch.ID))) &&
             sketch.DbEntity.Document?.ID == owner.ID && !sketch.IsSuppressed && !sketch.IsBeyondEndOfPart,
             "SKETCH_OWNERSHIP_MISMATCH", "The native support did not establish the actual selected-part sketch ownership before constraints.");
        var frame = Frame(sketch);
        // The comparison is physical, so a sketch whose in-plane axes or origin differ from the
        // support frame still passes. The sketch's own frame is returned.
        Need(SamePhysical(frame, support.Plane), "SKETCH_FRAME_UNAVAILABLE", "The actual supported sketch does not lie in its retained support plane.");
        return frame;
    }

    /// <summary>
    /// Removes the top-level direct and downstream id arrays and design.driver.downstream_objects
    /// so consumer growth does not break equivalence. With a prior row, each list may only grow:
    /// direct may gain only newSketch, while downstream lists may also gain admitted ids. For
    /// example, direct {A} becoming {A,S} with newSketch S passes, but becoming {S} fails.
    /// </summary>
    private static JsonElement Normalize(JsonElement value, string newSketch, JsonElement? prior = null, IReadOnlySet<string>? admittedDownstream = null)
    {
        // Works on a mutable copy parsed from the raw text, leaving the caller's element
        // unchanged.
        var root = JsonNode.Parse(value.GetRawText())!.AsObject();
        foreach (var name in new[] { "direct", "downstream" })
            if (root[name] is JsonArray current)
            {
                // The prior row is the unnormalized original, so it still carries the arrays being
                // compared.
                if (prior is not null)
                {
                    var before = prior.Value.GetProperty(name).EnumerateArray().Select(id => id.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var after = current.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    Need(before.IsSubsetOf(after) && after.Except(before, StringComparer.OrdinalIgnoreCase).All(id => id.Equals(newSketch, StringComparison.OrdinalIgnoreCase) || (name == "downstream" && (admittedDownstream?.Contains(id) ?? false))),
                        "SUPPORT_DEPENDENCY_CHANGED", "A retained support consumer changed outside the exact selected sketch and frozen same-part downstream graph.");
                }
                root.Remove(name);
            }
        if (root["design"] is JsonObject design && design["driver"] is JsonObject driver && driver["downstream_objects"] is JsonArray downstream)
        {
            if (prior is not null)
            {
                var before = prior.Value.GetProperty("design").GetProperty("driver").GetProperty("downstream_objects").EnumerateArray().Select(id => id.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var after = downstream.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Need(before.IsSubsetOf(after) && after.Except(before, StringComparer.OrdinalIgnoreCase).All(id => id.Equals(newSketch, StringComparison.OrdinalIgnoreCase) || (admittedDownstream?.Contains(id) ?? false)),
                    "SUPPORT_DEPENDENCY_CHANGED", "A retained support driver acquired an unrelated consumer.");
            }
            driver.Remove("downstream_objects");
        }
        return Wire.Element(root);
    }

    /// <summary>
    /// Returns the before representation adjusted so it can equal after when the only differences
    /// are admitted ones. Those are a visible flag going from true to false, and the reactor list
    /// gaining exactly one handle that is the target sketch.
    /// </summary>
    private static JsonElement AcquiredRepresentation(JsonElement before, JsonElement after, Multicad.Mc3D.PlanarSketch target, Multicad.DatabaseServices.McDocument owner,
        DocumentState state, Teigha.DatabaseServices.Transaction tx, System.Action cancel, bool requireNewSketchReactor = false)
    {
        var old = JsonNode.Parse(before.GetRawText())!.AsObject();
        var next = JsonNode.Parse(after.GetRawText())!.AsObject();
        // Display flags are not a support definition proof. Retain one reactor acquisition on
        // the exact target sketch when observed; every other component must still compare equal.
        if (old["representation"] is not JsonObject representationBefore || next["representation"] is not JsonObject representationAfter)
        {
            // When either side has no representation object, before is returned unchanged, unless
            // the caller requires a newly attached sketch reactor.
            Need(!requireNewSketchReactor, "SUPPORT_DEPENDENCY_CHANGED", "Document-owned support display changes require an observed before/after resident representation.");
            return before;
        }
        var reactorsAcquiredOnTarget = false;
        if (representationBefore["properties"] is JsonObject propertiesBefore && representationAfter["properties"] is JsonObject propertiesAfter &&
            (propertiesBefore["visible"]?.GetValue<bool>() ?? false) && propertiesAfter["visible"]?.GetValue<bool>() == false)
            propertiesBefore["visible"] = false;
        if (representationBefore["metadata"] is JsonObject metadataBefore && representationAfter["metadata"] is JsonObject metadataAfter &&
            metadataBefore["reactors"] is JsonArray reactorsBefore && metadataAfter["reactors"] is JsonArray reactorsAfter)
        {
            // Multiset difference: each after handle removes one matching prior entry, otherwise
            // it counts as attached. Before [H1,H2] and after [H2,H1,H3] leave no prior entries
            // and attach [H3]; a leftover prior entry means a reactor was removed.
            var reactorsPrior = reactorsBefore.Select(value => value!.GetValue<string>()).ToList();
            var attached = new List<string>();
            foreach (var reactor in reactorsAfter)
            {
                cancel();
                var handle = reactor!.GetValue<string>();
                var index = reactorsPrior.FindIndex(item => item.Equals(handle, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) reactorsPrior.RemoveAt(index); else attached.Add(handle);
            }
            Need(reactorsPrior.Count == 0, "SUPPORT_DEPENDENCY_CHANGED", "Native support acquisition removed an existing persistent reactor.");
            if (attached.Count > 0)
            {
                var id = target.ID;
                var drawing = ModelProfileDiscovery348.DrawingDocument(state);
                ObjectId entity;
                // The new handle must resolve to a live, non-erased entity opened in this
                // transaction. That entity must map back to the target's id through either the
                // owner or the drawing document, and be the only attached handle, matched after
                // handle normalization.
                Need(id.Handle != 0 && state.Document.Database.TryGetObjectId(new Handle(id.Handle), out entity) && !entity.IsNull && !entity.IsErased &&
                    !entity.IsEffectivelyErased && tx.GetObject(entity, OpenMode.ForRead) is Entity &&
                    (target.DbEntity.Document?.ID == owner.ID) &&
                    (Multicad.McObjectId.FromHandle(entity.Handle.Value, owner.ID) == target.ID || Multicad.McObjectId.FromHandle(entity.Handle.Value, drawing.ID) == target.ID) &&
                    attached.Count == 1 && attached[0].Equals(NanoCAD.Contracts.Validation.NormalizeHandle(entity.Handle.ToString()), StringComparison.OrdinalIgnoreCase),
                    "SUPPORT_DEPENDENCY_CHANGED", "A new support reactor is not the exact resident selected sketch.");
                // Copies after's whole reactor list into before, so ordering differences do not
                // fail the later equivalence check either.
                metadataBefore["reactors"] = JsonNode.Parse(reactorsAfter.ToJsonString());
                reactorsAcquiredOnTarget = true;
            }
        }
        Need(!requireNewSketchReactor || reactorsAcquiredOnTarget, "SUPPORT_DEPENDENCY_CHANGED", "Document-owned support display changes require one exact newly attached resident sketch reactor.");
        return Wire.Element(old);
    }

    /// <summary>
    /// Both bindings must share kind, support id and physical plane. Faces then need equivalent
    /// snapshots; WorkPlanes need the same node id set, and every node must be equivalent once
    /// consumer lists are normalized and admitted deltas applied.
    /// </summary>
    internal static void Retained(Binding before, Binding after, string newSketch, DocumentState state, Teigha.DatabaseServices.Transaction tx, System.Action cancel,
        IReadOnlySet<string>? admittedDownstream = null)
    {
        Need(before.Kind == after.Kind && before.Support == after.Support && SamePhysical(before.Plane, after.Plane),
            "SUPPORT_DEFINITION_CHANGED", "The actual selected native support identity or physical plane changed.");
        if (before.Kind == "face")
        {
            Need(ModelProfileRebindState349.Equivalent(before.Stored, after.Stored, cancel), "SUPPORT_DEFINITION_CHANGED", "Native support face geometry/identity changed.");
            return;
        }
        var oldNodes = before.Stored.GetProperty("nodes").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, row => row.GetProperty("state"), StringComparer.OrdinalIgnoreCase);
        var newNodes = after.Stored.GetProperty("nodes").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, row => row.GetProperty("state"), StringComparer.OrdinalIgnoreCase);
        Need(oldNodes.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(newNodes.Keys), "SUPPORT_DEFINITION_CHANGED", "The retained native support dependency graph changed.");
        foreach (var row in oldNodes)
        {
            cancel();
            // Only the node of the selected support itself may carry the representation and host
            // changes caused by attaching the new sketch.
            var acquiresDatum = row.Key.Equals(Key(before.Support), StringComparison.OrdinalIgnoreCase);
            // The prior side is normalized without checks, while the current side is checked
            // against the raw prior row before its lists are stripped.
            var prior = Normalize(row.Value, newSketch);
            var current = Normalize(newNodes[row.Key], newSketch, row.Value, admittedDownstream);
            if (acquiresDatum)
            {
                Need(before.Datum is not null && after.Datum is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "The selected WorkPlane lacks its actual before/after owner snapshot.");
                // A datum that had no owning solid before may acquire one together with the
                // selected sketch; only that exact representation delta is admitted.
                if (before.Datum.Read.host_solid_id is null && after.Datum.Read.host_solid_id is not null)
                {
                    var body = after.Datum.Body;
                    var part = body.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
                    var target = ModelSketchLifecycleReader362.Resolve(newSketch, after.Datum.Document, cancel);
                    Need(part is not null && target.HostSolidID == part.ID && target.PlanarEntityID == after.Support &&
                         after.Datum.Plane.HostSolidID == part.ID && ModelInventoryBudget.History(part, cancel).Contains(target.ID) &&
                         ModelInventoryBudget.History(part, cancel).Contains(after.Support) &&
                         (after.Datum.Plane.OrderObjBefore.IsNull || ModelInventoryBudget.History(part, cancel).Contains(after.Datum.Plane.OrderObjBefore)),
                        "DATUM_HOST_MISMATCH", "Native WorkPlane acquisition lacks exact selected-part composition/assigned-predecessor proof.");
                    // Only after that part check is the representation delta folded into prior;
                    // other host transitions fall through to strict comparison.
                    prior = AcquiredRepresentation(prior, current, target, after.Datum.Document, state, tx, cancel);
                }
                else if (before.Datum.Read.host_solid_id is null && after.Datum.Read.host_solid_id is null &&
                    !ModelProfileRebindState349.Equivalent(prior.GetProperty("representation"), current.GetProperty("representation"), cancel))
                {
                    // A document-owned WorkPlane may change its representation when the new sketch
                    // attaches to it; admitted only for the same owner, support, physical plane
                    // and a direct consumer that is exactly that sketch.
                    var target = ModelSketchLifecycleReader362.Resolve(newSketch, after.Datum.Document, cancel);
                    Need(target.HostSolidID.IsNull && target.PlanarEntityID == after.Support && target.DbEntity.Document?.ID == after.Datum.Document.ID &&
                         SamePhysical(Frame(target), after.Plane) && after.Datum.Read.direct_consumer_ids.Contains(newSketch, StringComparer.OrdinalIgnoreCase),
                        "SUPPORT_SCOPE_MISMATCH", "Document-owned support display changes lack the exact same-owner attached sketch, physical plane or direct consumer.");
                    // This path demands exactly one newly attached reactor on the sketch; a
                    // changed representation without one fails.
                    prior = AcquiredRepresentation(prior, current, target, after.Datum.Document, state, tx, cancel, requireNewSketchReactor: true);
                }
                prior = ModelDatumDependents411.SupportAcquisition(prior, current, Key(before.Datum.Body), newSketch, cancel);
            }
            // Any difference left after the admitted adjustments fails, covering definition,
            // driver, geometry and owned state.
            Need(ModelProfileRebindState349.Equivalent(prior, current, cancel), "SUPPORT_DEFINITION_CHANGED", "A retained support definition/driver/geometry/owned state changed.");
        }
    }

    /// <summary>
    /// The normal is derived from the given frame rather than stored. The reported host is the body
    /// for face supports and the datum plane's own host for WorkPlanes, so a document-level datum
    /// reports its null-or-host id as read.
    /// </summary>
    internal static ModelSketchNativeSupport396 Describe(Binding value, Multicad.Mc3D.Mc3dSolid body, Multicad.DatabaseServices.McDocument owner, SketchPlaneSpec nativeFrame, Multicad.Mc3D.PlanarSketch? sketch = null) =>
        new(value.Kind, Key(value.Support), value.Token, Key(body.ID), Key(owner.ID),
            new(new[] { nativeFrame.Origin.X, nativeFrame.Origin.Y, nativeFrame.Origin.Z },
                new[] { nativeFrame.XAxis.X, nativeFrame.XAxis.Y, nativeFrame.XAxis.Z },
                new[] { nativeFrame.YAxis.X, nativeFrame.YAxis.Y, nativeFrame.YAxis.Z },
                new[] { DrawingWorkplane.Normal(nativeFrame).X, DrawingWorkplane.Normal(nativeFrame).Y, DrawingWorkplane.Normal(nativeFrame).Z }),
            value.Datum is null ? Key(body.ID) : ModelProfileDiscovery348.Id(value.Datum.Plane.HostSolidID),
            sketch is null ? null : ModelProfileDiscovery348.Id(sketch.HostSolidID));

    internal static ModelSketchNativeSupport396? Observe(Multicad.Mc3D.Mc3dSolid body, Multicad.Mc3D.PlanarSketch sketch, SketchPlaneSpec frame,
        DocumentState state, Teigha.DatabaseServices.Transaction tx, string bridge, System.Action cancel)
    {
        var support = sketch.PlanarEntityID;
        // Sketches with no support, or hosted on another solid, yield null without any native
        // capture.
        if (support.IsNull || sketch.HostSolidID != body.ID) return null;
        // Domain failures other than CANCELLED, and native NotImplemented errors, become null so
        // one unreadable sketch does not abort the caller; cancellation still propagates.
        try
        {
            string kind;
            // A face counts as support only when it belongs to this body, and a WorkPlane only
            // when it is document-level or hosted by this body.
            if (support.IsFace && support.ParentId == body.ID) kind = "face";
            else if (support.GetObjectOfType<Multicad.Mc3D.WorkPlane>() is { } plane && (plane.HostSolidID.IsNull || plane.HostSolidID == body.ID)) kind = "workplane";
            else return null;
            var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
            var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
            // Builds a request with an empty token and capture without a token check, since an
            // observed sketch has no prior token to compare.
            var capture = Capture(new ModelSketchSupportSpec396(kind, Key(support), "", false, null, "preserve"), body, representation, owner, state, tx, bridge, cancel, requireToken: false);
            RequireAttached(capture, body, owner, sketch, cancel);
            return Describe(capture, body, owner, frame, sketch);
        }
        catch (DomainException e) when (e.Error.code != "CANCELLED") { return null; }
        catch (Teigha.Runtime.Exception e) when (e.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet") { return null; }
    }

    /// <summary>
    /// Datum is set only for WorkPlane bindings built by ReadWorkPlane; Retained requires it on
    /// both sides for the support node.
    /// </summary>
    internal sealed record Binding(string Kind, Multicad.McObjectId Support, SketchPlaneSpec Plane, string Token, JsonElement Stored, ModelDatumPlaneState353.Snapshot? Datum = null);
}
