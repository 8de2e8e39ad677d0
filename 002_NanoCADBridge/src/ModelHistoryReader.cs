/*
 * Reads the construction history of MultiCAD solids, given by DWG handles, and returns it as a
 * tree of anonymous objects for serialization. Read checks that the MultiCAD assemblies are
 * already loaded and that every handle resolves to a live top-level entity owned by the given
 * model space. Only then does it hand off to ReadMultiCad, which walks each part's history nodes
 * and turns each into a row with type-specific parameters. ReadMultiCad also tracks whether a
 * part's contents were fully described and can attach a dependency trace for a focused node. A
 * shared Poll callback and byte budget run through every step. When profile editing is requested,
 * optional document-level readers run afterwards, and their observations are merged with native
 * history notices into one warnings list.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using NanoCAD.Contracts;
using static NanoCAD.Contracts.Wire;
using Teigha.DatabaseServices;
using Mc3d = Multicad.Mc3D;

namespace NanoCADBridge;

internal static class ModelHistoryReader
{
    /// <summary>
    /// Runs a validation pass that makes no MultiCAD call. It returns whatever ReadMultiCad
    /// returns: a plain anonymous object, or a HistoryOutcome when profile editing is on or an
    /// optional reader ran.
    /// </summary>
    public static object Read(Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, CancellationToken cancellationToken, Action? cancel = null, bool includeProfileEditing = false)
    {
        // GetAssemblies lists only assemblies already loaded into the current AppDomain. Matching
        // is by simple name and ignores case, so the check refuses to run rather than causing a
        // load.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!loaded.Contains("mapimgd") || !loaded.Contains("MapiBaseTypes"))
            throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded in this nanoCAD session.");
        // Every handle is checked before any part is read, so one bad handle fails the whole call
        // with no partial output.
        foreach (var handle in args.Handles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Handles are hex text: "2A" parses to 42. Text that is not hex makes ulong.Parse
            // throw its own FormatException here. The unchecked cast keeps the bit pattern, so
            // values above long.MaxValue become negative instead of overflowing.
            var value = ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Checks run in a fixed order: unknown, null or invalid ids first, then erased ones,
            // then type and owner. That order decides which error code the caller sees.
            if (!state.Document.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(unchecked((long)value)), out var id) || id.IsNull || !id.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND", "History source handle was not found.");
            if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "History source was erased.");
            // The owner must be exactly modelId. Entities nested in blocks or other spaces, and
            // objects that are not entities, are rejected.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != modelId)
                throw new DomainException("OUT_OF_SCOPE", "History inspection requires top-level Model Space entities.");
        }
        return ReadMultiCad(args, state, transaction, instance, cancellationToken, cancel, includeProfileEditing);
    }

    // Kept separate and non-inlined so MultiCAD types are only touched after Read has confirmed the runtime is loaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(Arguments args, DocumentState state, Transaction transaction, string instance, CancellationToken cancellationToken, Action? cancel, bool includeProfileEditing)
    {
        // The optional cancel action runs before the token check. Poll is handed to every helper,
        // so cancellation is only observed at those call points.
        void Poll() { cancel?.Invoke(); cancellationToken.ThrowIfCancellationRequested(); }
        var document = Multicad.DatabaseServices.McDocument.ActiveDocument;
        // The drawing must be named, and both paths are compared after full-path normalization and
        // ignoring case. An unsaved drawing therefore always fails, even if MultiCAD reports an
        // active document.
        if (document is null || !state.Document.IsNamedDrawing ||
            !string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document does not match the requested named DWG.");
        var rendered = new List<object>();
        // Every row, notice, trace value and preview that goes into the output is also passed to
        // byteBudget.Add.
        var byteBudget = new ModelInventoryBudget(Poll);
        var historyNotices = new List<string>();
        // Ordinal de-duplication means identical notice text is counted and reported once.
        // historyNotices keeps the order in which notices were first seen.
        var distinctNotices = new HashSet<string>(StringComparer.Ordinal);
        void AddPostInspectionNotice(string value)
        {
            Poll();
            if (distinctNotices.Add(value)) { byteBudget.Add(value); historyNotices.Add(value); }
        }
        // Turns a node's native status records into notice strings. When the focus carries
        // IssueEvidence, it also collects structured notices and stores an Evidence entry keyed by
        // node id. The finally block writes that entry even after an early return or a caught
        // error.
        void RecordNativeHistoryNotices(Mc3d.HistoryItem node, string handle, McObjectId partId, McObjectId nodeId, ModelHistoryFocus? focus)
        {
            var context = $"part_handle={handle}; part_id={Id(partId)}; node_id={Id(nodeId)}";
            var evidence = focus?.IssueEvidence;
            var notices = evidence is null ? null : new List<HistoryIssueDiagnosis.Notice>();
            // Final states: "unavailable" when StatusInfo is null, "no_retained_record_list" when
            // Records is null, "read" when all records were present, and "partial" when a record
            // was null or reading failed.
            var readState = "unavailable";
            try
            {
                Poll();
                var statusInfo = node.StatusInfo;
                if (statusInfo is null)
                {
                    AddPostInspectionNotice("NATIVE_HISTORY_NOTICES_UNAVAILABLE: " + context + "; native_status_info=null");
                    return;
                }
                var records = statusInfo.Records;
                if (records is null)
                {
                    readState = "no_retained_record_list";
                    return;
                }
                readState = "read";
                for (var index = 0; index < records.Count; index++)
                {
                    Poll();
                    var info = records[index];
                    // A null record does not stop the loop. The remaining records are still read,
                    // and the state drops to partial.
                    if (info is null)
                    {
                        readState = "partial";
                        AddPostInspectionNotice($"NATIVE_HISTORY_NOTICES_UNAVAILABLE: {context}; record_index={index}; native_record=null");
                    }
                    else
                    {
                        notices?.Add(new HistoryIssueDiagnosis.Notice(info.Severity.ToString(), info.Description));
                        // The severity is written as its name followed by its numeric value in
                        // parentheses, so both forms appear in the notice.
                        AddPostInspectionNotice($"NATIVE_HISTORY_NOTICE: {context}; severity={info.Severity}({(int)info.Severity}); description={info.Description}");
                    }
                }
            }
            catch (Exception error) when (error is not OperationCanceledException and not DomainException and not OutOfMemoryException)
            {
                readState = "partial";
                AddPostInspectionNotice("NATIVE_HISTORY_NOTICES_UNAVAILABLE: " + context + "; error_type=" + error.GetType().Name);
            }
            finally
            {
                if (evidence is not null)
                    evidence[nodeId.ToString()] = new HistoryIssueDiagnosis.Evidence(notices, readState, focus!.SketchSupports.GetValueOrDefault(nodeId.ToString()));
            }
        }
        // A null list counts as empty. Ids are compared ignoring case, and at the end every id
        // here must have been read from some part.
        var selectedSketches = new HashSet<string>(args.SketchGeometryIds ?? [], StringComparer.OrdinalIgnoreCase);
        var geometryFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Choice: no focus gives part contents only. A focus gives upstream plus direct consumers,
        // or transitive consumers when downstream history is requested.
        var historyScope = args.HistoryFocus is null ? "part_contents_and_direct_dependencies_no_recursive_closure_or_order_claim" :
            args.IncludeDownstreamHistory ? "selected_part_upstream_dependencies_and_transitive_consumers_with_external_references_as_leaves" :
            "selected_part_upstream_dependencies_and_direct_consumers_with_external_references_as_leaves";
        foreach (var handle in args.Handles)
        {
            Poll();
            // The same hex parsing as in Read, now mapped into MultiCAD identity through the
            // active document's id.
            var value = ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var partId = McObjectId.FromHandle(unchecked((long)value), document.ID);
            if (partId.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "DWG handle could not be mapped to this MultiCAD document.");
            var part = partId.GetObjectOfType<Mc3d.Mc3dSolid>();
            if (part is null) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Source is not a MultiCAD Mc3dSolid.");
            // Guards against the typed lookup returning an object other than the one the handle
            // named.
            if (part.ID != partId) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "MultiCAD lookup returned a different object identity.");
            var nodes = ModelInventoryBudget.History(part, Poll);
            Poll();
            // A missing native collection is not proof that the part is historyless.
            if (nodes is null) throw new DomainException("HISTORY_UNAVAILABLE", "MultiCAD did not return the part contents; no empty-history claim is made.");
            var rows = new List<object>();
            // The focus is built from the full node list. Include then decides, node by node, what
            // belongs to the trace.
            var focus = args.HistoryFocus is null ? null : new ModelHistoryFocus(nodes, partId.ToString(), args.HistoryFocus, args.IncludeDownstreamHistory, Poll);
            var editableDrawingViewSketchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts true and turns false as soon as any node reports a problem. It becomes the
            // part's "complete" flag and gates edit routes that need full contents.
            var currentContents = true;
            // Details and Failures are looked up by node id string, both for non-history nodes and
            // for the problem of each history row.
            var native = NativePathSources.Inspect(nodes, Poll, focus?.SketchSupports);
            ProjectedHistorySources.Source[] nativeProjectedSources = [];
            string? nativeProjectedSourceFailure = null;
            // Only a DomainException is caught here. Its "code: message" text becomes the fallback
            // reason for nodes without details, and any other exception ends the read.
            try
            {
                nativeProjectedSources = ProjectedHistorySources.Read(part, nodes.ToArray(), state, transaction, Poll);
            }
            catch (DomainException error)
            {
                nativeProjectedSourceFailure = error.Error.code + ": " + error.Message;
            }
            // Ids are keyed ignoring case. ToDictionary throws if two sources share an id under
            // that comparison.
            var nativeProjectedSourcesById = nativeProjectedSources.ToDictionary(source => source.id, StringComparer.OrdinalIgnoreCase);
            foreach (var nodeId in nodes)
            {
                Poll();
                // Under a focus, nodes outside the trace are skipped. Selected sketches are always
                // kept so that the final SetEquals check can find them.
                if (focus is not null && !focus.Include(nodeId.ToString()) && !selectedSketches.Contains(nodeId.ToString())) continue;
                var node = nodeId.GetObjectOfType<Mc3d.HistoryItem>();
                if (node is null)
                {
                    // For nodes that are not history items, native details win. A projected source
                    // is used only when native details are absent.
                    var hasNativeDetails = native.Details.TryGetValue(nodeId.ToString(), out var nativeDetails);
                    if (!hasNativeDetails && nativeProjectedSourcesById.TryGetValue(nodeId.ToString(), out var projectedSource))
                    {
                        hasNativeDetails = true;
                        nativeDetails = new { kind = "projected_source", id = projectedSource.id, handle = projectedSource.handle, projection_ids = projectedSource.projection_ids, revolution_axis_ids = projectedSource.revolution_axis_ids, rotation_anchor_ids = projectedSource.rotation_anchor_ids, @interpretation = "current_native_identity_and_projection_owner" };
                    }
                    // Reason order: a recorded native failure, then none if details exist, then
                    // the projected-source failure, then the generic text. For example, with no
                    // failure and no native details but a matching projected source, details are
                    // built from it and the reason is null.
                    var nativeFeatureProblem = native.Failures.TryGetValue(nodeId.ToString(), out var nativeRecordFailure) ? nativeRecordFailure
                        : hasNativeDetails ? null
                        : nativeProjectedSourceFailure ?? "not_a_history_item_or_verified_source";
                    if (nativeFeatureProblem != null) currentContents = false;
                    // The row keeps the same keys as history rows, with nulls for fields a
                    // non-history node cannot supply, so consumers see one shape.
                    rows.Add(new { mc_id = nodeId.ToString(), runtime_type = nodeId.QueryObjectType()?.FullName ?? "Unknown", name = (string?)null, status = (string?)null, suppressed = (bool?)null, host_solid_id = (string?)null, native_order_before_id = (string?)null, dependencies = Array.Empty<string>(), parameters = nativeDetails, detail_unavailable_reason = nativeFeatureProblem });
                    byteBudget.Add(rows[^1]);
                    continue;
                }
                // Collect the node's native status notices when profile editing is requested.
                if (includeProfileEditing)
                {
                    // Runs before any parameter read, so notices and evidence are recorded even if
                    // a later read for this node throws.
                    RecordNativeHistoryNotices(node, handle, partId, nodeId, focus);
                }
                // Only sketches in the part's own document are tested. RequireSupported failing
                // with the drawing-view code just leaves the sketch out, while any other
                // DomainException propagates.
                if (nodeId.GetObjectOfType<Mc3d.PlanarSketch>() is { } sketch && sketch.DbEntity.Document?.ID == part.DbEntity.Document?.ID)
                {
                    try
                    {
                        DrawingViewSketchWriteScope282.RequireSupported(sketch);
                        editableDrawingViewSketchIds.Add(nodeId.ToString());
                    }
                    catch (DomainException error) when (error.Error.code == "UNSUPPORTED_DRAWING_VIEW_CUT_WRITE") { }
                }
                // The focus's observed dependencies take precedence. Without them, the native list
                // is used, and a null native list fails the read instead of reporting no
                // dependencies.
                var dependencies = focus?.ObservedDependencies(nodeId.ToString()) ??
                    node.GetDependsOn(false, false)?.Select(d => d.ToString()).ToArray() ??
                    throw new DomainException("HISTORY_UNAVAILABLE", "MultiCAD did not return dependencies for a history item.");
                object? feature = null;
                if (selectedSketches.Contains(nodeId.ToString()))
                {
                    var editableSketch = nodeId.GetObjectOfType<Mc3d.PlanarSketch>();
                    // A selected sketch must really be a planar sketch with the same id, hosted on
                    // this part. Otherwise the whole call fails.
                    if (editableSketch is null || editableSketch.ID != nodeId ||
                        node.HostSolidID != partId)
                        throw new DomainException("OUT_OF_SCOPE", "Selected sketch must belong to the requested body's current history.");
                    feature = SketchGeometryReader.Read(editableSketch, Poll);
                    geometryFound.Add(nodeId.ToString());
                }
                // Parameter precedence: sketch geometry, then profile lifecycle (profile editing
                // only), then extrusion, then shell, pattern, revolution, projection, and finally
                // the fallback readers.
                var editableProfile = includeProfileEditing ? nodeId.GetObjectOfType<Mc3d.SketchProfile>() : null;
                if (feature is null && editableProfile is not null)
                    feature = ModelProfileLifecycleState340.Read(editableProfile, part, state, transaction, Poll);
                var extrusion = nodeId.GetObjectOfType<Mc3d.ExtrudeFeature>();
                if (feature is null && extrusion is not null)
                    feature = new { kind = "extrusion", profile_id = Id(extrusion.ProfileID), part_operation = extrusion.PartOperation.ToString(), extent = extrusion.Extent.ToString(), profile_rebind = includeProfileEditing ? ModelProfileRebindReader349.Describe(extrusion) : null, order_object_before = Id(extrusion.OrderObjBefore), terminal = ModelExtrusionExtentEditor.Read(extrusion), direction = extrusion.Direction.ToString(), distance = Finite(extrusion.Distance), taper_angle = Finite(extrusion.Angle), extent2 = extrusion.Extent2.ToString(), distance2 = Finite(extrusion.Distance2), taper_angle2 = Finite(extrusion.Angle2), distance_variable_id = Id(extrusion.DistanceParamVarID), taper_angle_variable_id = Id(extrusion.TaperAngleParamVarID), distance2_variable_id = Id(extrusion.Distance2ParamVarID), taper_angle2_variable_id = Id(extrusion.TaperAngle2ParamVarID), distance_unit = "drawing_units", angle_unit = "radians" };
                else if (feature is null)
                {
                    var revolution = nodeId.GetObjectOfType<Mc3d.RevolveFeature>();
                    var projection = nodeId.GetObjectOfType<Mc3d.ProjectionSketchEnt>();
                    var pattern = nodeId.GetObjectOfType<Mc3d.RectangularPatternFeature>();
                    var shell = nodeId.GetObjectOfType<Mc3d.ThicknessFeature>();
                    var suppressedIndices = pattern?.GetSuppressedElementsIndices();
                    // Direction observations are read for axis index 0 and 1. Both must be
                    // non-null for the direction-editing witness to be true.
                    var xDirection = pattern is null ? null : NativePatternObservation439.TryRead(pattern, 0);
                    var yDirection = pattern is null ? null : NativePatternObservation439.TryRead(pattern, 1);
                    if (shell is not null)
                    {
                        // A null face list becomes an empty array. out_faces_drive_geometry
                        // separates that case from a genuinely empty list.
                        var faces = (shell.OutFaces ?? new List<McObjectId>()).Select(face => face.ToString()).ToArray();
                        feature = new { kind = "shell", surface_id = Id(shell.SurfaceId), direction = shell.Direction.ToString(), out_face_ids = faces, out_faces_drive_geometry = shell.OutFaces != null, host_feature_id = Id(shell.HostFeatureID), thickness = Finite(shell.GetFaceThickness(McObjectId.Null)), length_unit = "drawing_units" };
                    }
                    else if (pattern is not null)
                    {
                        var kind = "rectangular_pattern";
                        // Source features are read by index from 0 to SourceItemsCount minus one,
                        // with Poll between reads.
                        var sourceIds = Enumerable.Range(0, pattern.SourceItemsCount)
                            .Select(index => {
                                Poll();
                                return Id(pattern.GetSourceItemFeature(index));
                            })
                            .ToArray();
                        var producer = ModelPatternSources416.LegacySource(pattern, nodes.ToArray(), Poll);
                        var repeatX = pattern.SizeX;
                        var repeatY = pattern.SizeY;
                        var spacingX = Finite(pattern.DistancesX);
                        var spacingY = Finite(pattern.DistancesY);
                        var repeatXParameterId = Id(pattern.SizeXParamVarID);
                        var repeatYParameterId = Id(pattern.SizeYParamVarID);
                        var spacingXParameterId = Id(pattern.DistancesXParamVarID);
                        var spacingYParameterId = Id(pattern.DistancesYParamVarID);
                        var directionEditingHasNativeWitness = (xDirection != null && yDirection != null);
                        var sourceMembershipWitness = pattern.SourceItemsCount;
                        var sourceSetIntegrityWitnessComplete = true;
                        var hasSubFeatureItems = pattern.HasSubFeatureItems;
                        // Each suppressed element becomes an [Index1, Index2] pair. A null native
                        // list yields an empty array with suppression_witness_complete false,
                        // while an empty array with true means none were reported.
                        var suppressedElements = (suppressedIndices ?? new List<Mc3d.ArrayElementIndex>())
                            .Select(index => {
                                Poll();
                                return new[] { index.Index1, index.Index2 };
                            })
                            .ToArray();
                        var suppressionWitnessComplete = suppressedIndices != null;
                        feature = new { kind, source_ids = sourceIds,
                            source_producer = producer, repeat_x = repeatX, repeat_y = repeatY, spacing_x = spacingX, spacing_y = spacingY,
                            repeat_x_parameter_id = repeatXParameterId, repeat_y_parameter_id = repeatYParameterId,
                            spacing_x_parameter_id = spacingXParameterId, spacing_y_parameter_id = spacingYParameterId,
                            x_direction = xDirection, y_direction = yDirection, direction_editing_has_native_witness = directionEditingHasNativeWitness,
                            source_membership_witness_count = sourceMembershipWitness,
                            source_set_integrity_witness_complete = sourceSetIntegrityWitnessComplete,
                            has_sub_feature_items = hasSubFeatureItems,
                            suppressed_element_indices = suppressedElements,
                            suppression_witness_complete = suppressionWitnessComplete };
                    }
                    else if (revolution is not null)
                        feature = new { kind = "revolution", profile_id = Id(revolution.ProfileID), axis_object_id = Id(revolution.Axis.ID), part_operation = revolution.PartOperation.ToString(), is_full = revolution.IsFull, extent = revolution.Extent.ToString(), extent2 = revolution.Extent2.ToString(), termination = ModelRevolutionTerminationReader377.Read(revolution), direction = revolution.Direction.ToString(), angle = Finite(revolution.Angle), angle2 = Finite(revolution.Angle2), angle_unit = "radians", angle_variable_id = Id(revolution.RotationAngleParamVarID), angle2_variable_id = Id(revolution.RotationAngle2ParamVarID) };
                    else if (projection is not null)
                        feature = new { kind = "projection", subject_id = Id(projection.SrcObjectID), host_sketch_id = Id(projection.HostSketchID), target_sketch_id = Id(projection.PlanarObjectID) };
                    else
                        feature = ModelManufacturingHistory.Parameters(nodeId, Poll, args.IncludeDownstreamHistory) ??
                            ModelEdgeFeatureHistory.Parameters(nodeId) ?? ModelPlacementHistory.Parameters(nodeId) ?? SheetMetalHistory.Read(nodeId, partId);
                }
                // A native detail failure takes precedence over the focus's dependency problem.
                // Either one marks the part incomplete.
                var problem = native.Failures.TryGetValue(nodeId.ToString(), out var detailFailure) ? detailFailure : null;
                problem ??= focus?.DependencyProblem(nodeId.ToString());
                if (problem is not null) currentContents = false;
                // The runtime type prefers MultiCAD's reported object type and falls back to the
                // node's CLR type.
                rows.Add(new { mc_id = nodeId.ToString(), runtime_type = nodeId.QueryObjectType()?.FullName ?? node.GetType().FullName, name = Limit(node.Name), status = node.Status.ToString(), suppressed = node.IsSuppressed, host_solid_id = Id(node.HostSolidID), native_order_before_id = Id(node.OrderObjBefore), dependencies, parameters = feature, detail_unavailable_reason = problem });
                byteBudget.Add(rows[^1]);
            }
            // Resolves the part again in the DWG database so body naming can read the database
            // entity within the same transaction.
            var partDbId = CadStructureWriter.Find(state.Document.Database, handle);
            var partEntity = (Entity)transaction.GetObject(partDbId, OpenMode.ForRead);
            var rawInventoryReference = new EntityRef(instance, state.Id, handle);
            var partIdentity = CadModelBodyNames.Inspect(partEntity, transaction, rawInventoryReference,
                CadModelBodyNames.ReadPartName(part), CadModelBodyNames.ReadTreeName(part),
                CadModelBodyNames.IsAlienSolid(part), Poll);
            // Edit routes are derived from the finished rows. Full-contents routes are allowed
            // only when nothing was skipped by a focus and no node had a problem.
            var renderedPart = new { @ref = rawInventoryReference, mc_id = partId.ToString(), mc_document_id = document.ID.ToString(), body_name = partIdentity.Name, body_name_source = partIdentity.Source,
                part_name = partIdentity.Part, native_tree_name = partIdentity.Native,
                body_name_group = partIdentity.Group, body_name_group_ambiguous = partIdentity.AmbiguousGroup, last_item_id = Id(part.LastPartItemID), complete = currentContents, nodes = rows, edit_routes = ModelEditRoutes.Describe(rows, partId.ToString(), currentContents && focus is null, editableDrawingViewSketchIds) };
            if (focus is null)
            {
                rendered.Add(renderedPart);
            }
            else
            {
                // Converted to a mutable JSON object so the trace and preview can be attached as
                // extra properties. It uses the shared Json options.
                var tracedPart = JsonSerializer.SerializeToNode(renderedPart, Json)!.AsObject();
                tracedPart["dependency_trace"] = JsonSerializer.SerializeToNode<object>(
                    focus.Describe(args.HistoryFocus, handle, partId.ToString(), rows, Poll, value => byteBudget.Add(value)), Json);
                if (args.SupportRecoveryPreview != null)
                {
                    var preview = ModelSketchSupportRecovery440.Preview(handle, args.HistoryFocus, args.SupportRecoveryPreview, state, transaction, Poll);
                    byteBudget.Add(preview);
                    // The preview element is parsed again from its raw text to get a JsonNode that
                    // can be attached. It is counted against the budget first.
                    tracedPart["support_recovery_preview"] = JsonNode.Parse(preview.GetRawText());
                }
                rendered.Add(tracedPart);
            }
        }
        Poll();
        // Checked only after all parts are read. A sketch id that belongs to a body that was not
        // requested makes the sets differ and fails the call.
        if (!selectedSketches.SetEquals(geometryFound))
            throw new DomainException("OUT_OF_SCOPE", "One or more selected sketches are absent from the requested bodies' current history.");
        // Each optional reader runs only with profile editing on and when its ids or a
        // document-wide flag request it. A null result means it was not requested.
        var modelProfiles = includeProfileEditing &&
            (args.IncludeDocumentProfiles || (args.ModelProfileIds?.Length ?? 0) > 0)
            ? ModelProfileDiscovery348.Read(state, transaction, Poll,
                args.IncludeDocumentProfiles, args.DocumentProfileCursor,
                args.ModelProfileIds, args.Handles)
            : null;
        var modelSketches = includeProfileEditing &&
            (args.IncludeDocumentSketches || (args.ModelSketchIds?.Length ?? 0) > 0)
            ? ModelSketchLifecycleReader362.Read(state, transaction, Poll,
                args.IncludeDocumentSketches, args.DocumentSketchCursor,
                args.ModelSketchIds, args.Handles, instance)
            : null;
        // This reader, like the other Single() callers, needs exactly one handle. Single throws
        // InvalidOperationException when there are zero or several.
        var modelProfileElements = includeProfileEditing &&
            (args.ModelProfileElementIds?.Length ?? 0) > 0
            ? ModelProfileElementsWriter358.Read(
                args.Handles.Single(), args.ModelProfileElementIds, args,
                state, transaction, Poll)
            : null;
        var modelProfileRegions = includeProfileEditing &&
            (args.ModelProfileRegionIds?.Length ?? 0) > 0
            ? ModelProfileRegionsWriter350.Read(
                args.Handles.Single(), args.ModelProfileRegionIds, args,
                state, transaction, Poll)
            : null;
        var modelExtrusionExtents = includeProfileEditing &&
            (args.ModelExtrusionExtentIds?.Length ?? 0) > 0
            ? ModelExtrusionExtentsReader351.Read(
                args.Handles.Single(), args.ModelExtrusionExtentIds, args,
                state, transaction, Poll)
            : null;
        var modelDatumPlanes = includeProfileEditing &&
            (args.IncludeDocumentDatumPlanes || (args.ModelDatumPlaneIds?.Length ?? 0) > 0)
            ? ModelDatumPlaneReader353.Read(state, transaction, Poll,
                args.IncludeDocumentDatumPlanes, args.DocumentDatumCursor, args.ModelDatumPlaneIds, args.Handles)
            : null;
        var modelSketcherConstraintParameters = includeProfileEditing &&
            (args.SketchConstraintParameterIds?.Length ?? 0) > 0
            ? ModelSketchConstraintParameterReader379.Read(args, state, transaction, Poll)
            : null;
        var modelFeatureDeletions = includeProfileEditing &&
            (args.ModelFeatureDeletionIds?.Length ?? 0) > 0
            ? ModelFeatureDeletionReader378.Read(args, state, transaction, Poll)
            : null;
        var modelDatumPlaneRevisions = includeProfileEditing &&
            (args.ModelDatumPlaneRevisionIds?.Length ?? 0) > 0
            ? ModelDatumPlaneRevisionReader354.Read(
                args.Handles.Single(), args.ModelDatumPlaneRevisionIds, args,
                state, transaction, Poll)
            : null;
        // When no optional reader ran, the baseline is returned. It is a plain object without
        // profile editing, or wrapped with the native notices when profile editing is on.
        if (modelProfiles is null && modelSketches is null && modelProfileElements is null && modelProfileRegions is null && modelDatumPlanes is null && modelExtrusionExtents is null &&
            modelDatumPlaneRevisions is null && modelFeatureDeletions is null && modelSketcherConstraintParameters is null)
        {
            var baseline = new { identity_scope = "bridge_document_revision_no_persistent_face_identity", graph_scope = historyScope, items = rendered };
            return includeProfileEditing
                ? new ModelSketchConstraintObservation353.HistoryOutcome(baseline, historyNotices.ToArray())
                : baseline;
        }
        // Readers that did not run contribute null inventories and empty arrays, so the revision
        // always has the same keys.
        var revision = new
        {
            identity_scope = "bridge_document_revision_no_persistent_face_identity",
            graph_scope = historyScope,
            items = rendered,
            document_sketch_inventory = modelSketches?.Inventory,
            document_sketches = modelSketches?.Sketches ?? Array.Empty<ModelSketchRead362>(),
            document_profile_inventory = modelProfiles?.Inventory,
            document_profiles = modelProfiles?.Profiles ?? Array.Empty<ModelProfileRead340>(),
            profile_regions = modelProfileRegions ?? Array.Empty<ModelProfileRegionsRead350>(),
            profile_elements = modelProfileElements ?? Array.Empty<ModelProfileElementsRead358>(),
            extrusion_extents = modelExtrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead351>(),
            document_datum_plane_inventory = modelDatumPlanes?.Inventory,
            datum_planes = modelDatumPlanes?.Planes ?? Array.Empty<ModelDatumPlaneRead353>(),
            datum_plane_revisions = modelDatumPlaneRevisions ?? Array.Empty<ModelDatumPlaneRevisionRead354>(),
            feature_deletions = modelFeatureDeletions ?? Array.Empty<ModelFeatureDeletionRead378>(),
            sketch_constraint_parameter_edits = modelSketcherConstraintParameters ?? Array.Empty<ModelSketchConstraintParameterRead379>()
        };
        // Extrusion extents can each contribute several constraint observations. Profile regions
        // and elements contribute one each.
        var baseWarnings = ModelSketchConstraintObservation353.Warnings(
            (modelExtrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead351>())
                .SelectMany(value => value.constraint_observations)
                .Concat((modelProfileRegions ?? Array.Empty<ModelProfileRegionsRead350>())
                    .Select(value => value.constraint_observation))
                .Concat((modelProfileElements ?? Array.Empty<ModelProfileElementsRead358>())
                    .Select(value => value.constraint_observation))
        );
        var futureWarnings = NativeAssocManagerObservation356.Warnings(
            (modelExtrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead351>())
                .SelectMany(value => value.owned_metadata_observations));
        // Order is base warnings, then the associative-manager warnings, then history notices.
        // Ordinal Distinct keeps the first copy of each.
        var warnings = baseWarnings
            .Concat(futureWarnings)
            .Concat(historyNotices)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new ModelSketchConstraintObservation353.HistoryOutcome(revision, warnings);
    }

    private static string Limit(string? text) => text;
    /// <summary>
    /// Throws INVALID_GEOMETRY instead of letting NaN or infinity reach the output.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Non-finite feature parameter.");
    /// <summary>
    /// A null id becomes null rather than the id's string form, so absent links show as JSON null.
    /// </summary>
    internal static string? Id(Multicad.McObjectId id) => id.IsNull ? null : id.ToString();
}
