/*
 * Validates and performs write requests against the active nanoCAD document for one bridge
 * lifetime. Preflight checks the calling thread, the bridge id, host availability, document
 * identity, revision, read-only state and drawing units. It then opens a transaction it never
 * commits and hands the request either to the first specialized writer whose Handles accepts it or
 * to the generic create, modify or structure resolvers. Execute repeats Preflight from inside a
 * command and lets a matching specialized writer run the whole job; otherwise it builds, appends
 * or edits objects in its own transaction, commits, and records a receipt on the job. Checks that
 * need the transaction disposed are kept as delegates and run after disposal, some through a
 * deferred step, and failures are mapped to a status of not started, rolled back or unknown.
 */
using HostDb = HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// One instance serves one bridge lifetime. Preflight rejects requests whose BridgeId differs from
/// the instance string and calls from any thread other than the one that constructed the writer.
/// Execute reaches the database only after calling Preflight, so both checks also guard every
/// write.
/// </summary>
internal sealed class CadWriter
{
    /// <summary>
    /// Bridge lifetime identity. It is compared with each request's BridgeId in Preflight and
    /// stamped into the created-entity references and each ReadContext, so a request from another
    /// lifetime is refused instead of being resolved against this one.
    /// </summary>
    private readonly string _instance;
    /// <summary>
    /// Maps the host document object to its DocumentState (Id, Revision, Document) and answers
    /// whether a document id is still open. Preflight uses that answer only to choose between
    /// DOCUMENT_NOT_ACTIVE and DOCUMENT_CLOSED.
    /// </summary>
    private readonly DocumentRegistry _documents;
    /// <summary>
    /// Diagnostic sink for checkpoints. LibraryCheckpoint wraps its writes in an empty catch so
    /// logging can never fail a preflight, whereas WriteCheckpoint in Execute calls it directly.
    /// </summary>
    private readonly JsonLog _log;
    /// <summary>
    /// Set by the field initializer, so it holds the managed id of the thread that runs the
    /// constructor. Preflight treats that thread as the host UI thread, which means the writer has
    /// to be constructed there.
    /// </summary>
    private readonly int _uiThread = Environment.CurrentManagedThreadId;

    public CadWriter(string instance, DocumentRegistry documents, JsonLog log)
    {
        _instance = instance; _documents = documents; _log = log;
    }

    /// <summary>
    /// Validates a write request against the live host state, dry-runs its resolution and returns
    /// the active DocumentState. insideCommand skips the busy-host check, and bound, when given,
    /// must equal the state found now. A null cancel is replaced by a no-op wherever a callee needs
    /// a delegate. observePlan receives preview objects from the generic modify and structure
    /// branches only. libraryAdmissionOnly picks CadLibraryBlockDwg.Admit over its full Preflight
    /// and is otherwise only logged. Nothing here commits, so effects inside the preflight
    /// transaction are discarded when it is disposed.
    /// </summary>
    public DocumentState Preflight(IWriteArguments args, bool insideCommand,
        DocumentState? bound = null, Action? cancel = null, Action<object?>? observePlan = null,
        bool libraryAdmissionOnly = false)
    {
        // The thread check comes before every host API call, so no document manager or database
        // object is read from a thread other than the one captured in _uiThread.
        if (Environment.CurrentManagedThreadId != _uiThread)
            throw new DomainException("UI_THREAD_MISMATCH", "Write access requires the host UI thread.");
        // A request built for another bridge lifetime fails here even if its document id and
        // revision would still match.
        if (args.BridgeId != _instance)
            throw new DomainException("BRIDGE_UNAVAILABLE", "Request addresses another bridge lifetime.");
        // HOST_BUSY and STALE_DOCUMENT are the only errors in this method constructed with the
        // extra true argument. Both describe host conditions that can change between attempts.
        if (!HostReadGate.IsWindowAvailable())
            throw new DomainException("HOST_BUSY", "The host window is unavailable or disabled by a dialog.", true);

        // The request is always checked against whichever document is active now; the identity
        // test below decides whether that is the document the caller addressed.
        var document = HostDb.Application.DocumentManager.MdiActiveDocument;
        if (document == null) throw new DomainException("NO_DOCUMENT", "No active document.");
        // Execute calls with insideCommand true, so the command it runs in does not block it.
        // Callers that pass false are refused while the host is busy in that document.
        if (!insideCommand && HostReadGate.IsBusy(document))
            throw new DomainException("HOST_BUSY", "Finish the active command before writing.", true);
        // This state is captured by LibraryCheckpoint below, so the logged revisions come from
        // this lookup.
        var state = _documents.Get(document);
        // Logs a JSON record of the phase, both flags and both revisions for the library-block
        // branch. The empty catch keeps logging best-effort so a failed log write cannot abort the
        // preflight. The function is also handed to CadLibraryBlockDwg.Preflight so that callee
        // can log its own phases.
        void LibraryCheckpoint(string phase)
        {
            try { _log.Write(args.Operation, "", "library_preflight_checkpoint", 0,
                    System.Text.Json.JsonSerializer.Serialize(new { phase, insideCommand, libraryAdmissionOnly,
                        expected = args.ExpectedRevision, state.Revision },
                    NanoCAD.Contracts.Wire.Json), args.OperationId); }
            catch (Exception) { }
        }
        // Two causes lead here: the active document's id differs from the requested one, or the
        // bound state passed by Execute no longer equals the current one. The error code depends
        // on whether the requested id is still open. An open but inactive document gives
        // DOCUMENT_NOT_ACTIVE; otherwise the code is DOCUMENT_CLOSED.
        if (state.Id != args.DocumentId || (bound is not null && state != bound))
            throw new DomainException(_documents.IsOpen(args.DocumentId) ? "DOCUMENT_NOT_ACTIVE" : "DOCUMENT_CLOSED",
                "Requested document is no longer the active open document.");
        // Optimistic concurrency requires the revision to match exactly. Example: a caller that
        // read revision 7 while the registry now reports 8 gets STALE_DOCUMENT and has to re-read
        // before writing.
        if (state.Revision != args.ExpectedRevision)
            throw new DomainException("STALE_DOCUMENT", "Document changed since expected_revision.", true);
        // Read-only is tested after identity and revision, so a stale or wrong-document request
        // reports that problem first.
        if (document.IsReadOnly) throw new DomainException("DOCUMENT_READ_ONLY", "The document is read-only.");
        // Units gate. Modify requests in which every operation is an erase, properties, sketch
        // visibility or body-name edit skip it. All returns true on an empty list, so a modify
        // with no operations also skips. Any other request needs a Millimeters drawing unless the
        // structure exemption below applies. Example: a create in an Inches drawing fails with
        // UNSUPPORTED_UNITS rather than being scaled.
        if (args is not ModifyArguments requestedEdit ||
            !requestedEdit.Operations.All(op => op is EraseSpec or PropertiesSpec
                or ModelSketchVisibilitySpec436 or ModelBodyNameEdit))
        {
            // Structure writes that StructureWriteValidation reports as settings-only also bypass
            // the Millimeters requirement.
            bool constructionOnly = args is StructureWriteArguments structure469 &&
                StructureWriteValidation.IsSettingsOnly(structure469.Operations);
            if (!constructionOnly && document.Database.Insunits != UnitsValue.Millimeters)
                throw new DomainException("UNSUPPORTED_UNITS",
                    "Geometry and dimensional size writes require Millimeters; no implicit scaling is performed. " +
                    "Display/layer settings and erase do not convert coordinates.");
        }
        // One transaction serves every resolver below. It is never committed, only lets resolvers
        // open objects, and is disposed on every exit, including the early return and thrown
        // errors.
        using var preflight = document.Database.TransactionManager.StartTransaction();
        // Create requests first have their native snaps turned into concrete points, so every
        // later resolver sees plain coordinates. The materialized copy lives only in this method;
        // Execute repeats MaterializeSnaps inside its own write transaction.
        if (args is CreateArguments c)
        {
            c = MaterializeSnaps(c, document.Database, preflight, cancel ?? (() => { }));
            // First match wins: projected dimensions, then model extrusions, and otherwise the
            // generic Resolve, which checks layers, styles and solid sources for every entity.
            if (ProjectedDimensionWriter.Handles(c))
                ProjectedDimensionWriter.Preflight(c, state, preflight, cancel ?? (() => { }));
            else if (ModelExtrusionCreator.Handles(c)) ModelExtrusionCreator.Preflight(c, state, preflight);
            else Resolve(c, document.Database, preflight, cancel);
        }
        else if (args is ModifyArguments requested)
        {
            // Modify dispatch is an ordered if-chain: the first writer whose Handles returns true
            // owns the request, so reordering changes which writer validates a request more than
            // one would accept. Two links differ from the rest.
            // CadProjectedDiameterTextPosition.Prepare does real preparation, and a non-null
            // result ends preflight at once. ModelBodyEraseWriter429.Handles needs the state and
            // transaction to decide. Execute keeps a separate chain with its own order. Anything
            // unclaimed falls to CadModifier.
            if (CadDynamicBlockProperties.Handles(requested))
                CadDynamicBlockProperties.Preflight(requested, state, preflight,
                    cancel ?? (() => { }));
            else if (CadProjectedDiameterTextPosition.Prepare(requested, state, preflight,
                         cancel ?? (() => { })) != null) return state;
            else if (ModelBodyEraseWriter429.Handles(requested, state, preflight))
                ModelBodyEraseWriter429.Preflight(requested, state, preflight, cancel);
            else if (CadTextFormat442.Handles(requested))
                CadTextFormat442.Preflight(requested, state, preflight, cancel);
            else if (CadAssociativeArray431.Handles(requested))
                CadAssociativeArray431.Preflight(requested, state, preflight, cancel);
            else if (CadDrawOrder407.Handles(requested))
                CadDrawOrder407.Preflight(requested, state, preflight, cancel);
            else if (CadSolidImprintEditor393.Handles(requested)) CadSolidImprintEditor393.Preflight(requested, state, preflight, cancel);
            else if (CadNativeExplode386.Handles(requested)) CadNativeExplode386.Preflight(requested, state, preflight, cancel);
            else if (DrawingProfileWriter.Handles(requested))
                DrawingProfileWriter.Preflight(requested, state, preflight, cancel ?? (() => { }));
            else if (DrawingCircleWriter.Handles(requested))
                DrawingCircleWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelPlacementWriter.Handles(requested))
                ModelPlacementWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelRevolutionWriter.Handles(requested))
                ModelRevolutionWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelFeatureWriter.Handles(requested))
                ModelFeatureWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelSketchVisibilityWriter436.Handles(requested))
                ModelSketchVisibilityWriter436.Preflight(requested, state, preflight, cancel);
            else if (ModelSketchLifecycleWriter362.Handles(requested))
                ModelSketchLifecycleWriter362.Preflight(requested, state, preflight, cancel);
            else if (ModelProfileLifecycleWriter340.Handles(requested))
                ModelProfileLifecycleWriter340.Preflight(requested, state, preflight, cancel);
            else if (ModelFeatureReorderWriter345.Handles(requested))
                ModelFeatureReorderWriter345.Preflight(requested, state, preflight, cancel);
            else if (ModelFeatureDeletionWriter378.Handles(requested))
                ModelFeatureDeletionWriter378.Preflight(requested, state, preflight, cancel);
            else if (ModelSketchConstraintParameterWriter379.Handles(requested))
                ModelSketchConstraintParameterWriter379.Preflight(requested, state, preflight, cancel);
            else if (NativeSketchConstraintRemoval430.Handles(requested))
                NativeSketchConstraintRemoval430.Preflight(requested, state, preflight, cancel);
            else if (ModelExtrusionExtentsWriter351.Handles(requested))
                ModelExtrusionExtentsWriter351.Preflight(requested, state, preflight, cancel);
            else if (ModelProfileElementsWriter358.Handles(requested))
                ModelProfileElementsWriter358.Preflight(requested, state, preflight, cancel);
            else if (ModelProfileRegionsWriter350.Handles(requested))
                ModelProfileRegionsWriter350.Preflight(requested, state, preflight, cancel);
            else if (ModelDatumPlaneRevisionWriter354.Handles(requested))
                ModelDatumPlaneRevisionWriter354.Preflight(requested, state, preflight, cancel);
            else if (ModelFaceDatumPlaneWriter356.Handles(requested))
                ModelFaceDatumPlaneWriter356.Preflight(requested, state, preflight, cancel);
            else if (ModelDatumPlaneWriter353.Handles(requested))
                ModelDatumPlaneWriter353.Preflight(requested, state, preflight, cancel);
            else if (ModelProfileRebindWriter349.Handles(requested))
                ModelProfileRebindWriter349.Preflight(requested, state, preflight, cancel);
            else if (CadHatchFillWriter377.Handles(requested))
                CadHatchFillWriter377.Preflight(requested, state, preflight, cancel);
            else if (CadDimensionAssociationWriter385.Handles(requested))
                CadDimensionAssociationWriter385.Preflight(requested, state, preflight, cancel);
            else if (CadHatchAssociationWriter358.Handles(requested))
                CadHatchAssociationWriter358.Preflight(requested, state, preflight, cancel);
            else if (CadHatchBoundaryWriter349.Handles(requested))
                CadHatchBoundaryWriter349.Preflight(requested, state, preflight, cancel);
            else if (ModelFeatureRevolutionWriter.Handles(requested))
                ModelFeatureRevolutionWriter.Preflight(requested, state, preflight, cancel ?? (() => { }));
            else if (ModelSketchSupportWriter411.Handles(requested))
                ModelSketchSupportWriter411.Preflight(requested, state, preflight, cancel);
            else if (ModelManufacturingWriter.Handles(requested))
                ModelManufacturingWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelPatternWriter.Handles(requested))
                ModelPatternWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelPatternElementWriter.Handles(requested))
                ModelPatternElementWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelShellWriter.Handles(requested))
                ModelShellWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelShellThicknessWriter.Handles(requested))
                ModelShellThicknessWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelRebuildWriter419.Handles(requested))
                ModelRebuildWriter419.Preflight(requested, state, preflight, cancel);
            else if (ModelFeatureSuppressionWriter.Handles(requested))
                ModelFeatureSuppressionWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelEdgeFeatureWriter.Handles(requested))
                ModelEdgeFeatureWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelSketchWriter.Handles(requested))
                ModelSketchWriter.Preflight(requested, state, preflight, cancel);
            else if (SketchConstraintWriter.Handles(requested))
                SketchConstraintWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelUserVariableWriter.Handles(requested))
                ModelUserVariableWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelBodyNameWriter.Handles(requested))
                ModelBodyNameWriter.Preflight(requested, state, preflight, cancel);
            else if (ModelParameterNameWriter.Handles(requested))
                ModelParameterNameWriter.Preflight(requested, state, preflight, cancel);
            else if (CadTableFormulaRange350.Handles(requested))
            {
                // Table formula ranges are expanded into an ordinary ModifyArguments, and
                // CadModifier resolves the expanded form, not the original request. Execute
                // performs the same expansion before its generic modify path.
                ModifyArguments expanded = CadTableFormulaRange350.Expand(requested, state, preflight, cancel ?? (() => { }));
                CadModifier.Resolve(expanded, document.Database, preflight, cancel ?? (() => { }));
            }
            else
            {
                // Generic modify: resolve every handle first, then build a preview only when a
                // plan observer is attached.
                Action cancellation = cancel ?? (() => { });
                var preflightResolved = CadModifier.Resolve(requested, document.Database, preflight, cancellation);
                if (observePlan != null)
                {
                    // The list pattern matches a request with exactly one operation of this type,
                    // and only then does the observer receive a preview that includes geometry.
                    // For any other request CadModifier.Preview still runs its checks, but
                    // observePlan is not called.
                    if (requested.Operations is
                        [NativeContourFinishingSpec342])
                        observePlan(CadNativeContourFinishing342.Preview(
                            requested, preflightResolved, document.Database, preflight,
                            cancellation, includeGeometry: true));
                    else CadModifier.Preview(requested, preflightResolved, preflight, cancellation);
                }
            }
        }
        else if (args is StructureWriteArguments structure)
        {
            // Structure dispatch follows the same first-match rule. The library block branch is
            // the only one bracketed by checkpoints.
            if (CadDrawingGroups431.Handles(structure))
                CadDrawingGroups431.Preflight(structure, state, preflight, cancel);
            else if (CadBlockFromObjects407.Handles(structure))
                CadBlockFromObjects407.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadLibraryBlockDwg.Handles(structure))
            {
                // The before and after checkpoints bracket the library admission work, so the log
                // shows whether it returned.
                LibraryCheckpoint("target_admission_before");
                // Execute passes libraryAdmissionOnly true, so inside a command only Admit runs
                // here and CadLibraryBlockDwg.Execute then handles the request. The full Preflight
                // also receives LibraryCheckpoint to log finer-grained phases.
                if (libraryAdmissionOnly) CadLibraryBlockDwg.Admit(
                    structure, state, preflight, cancel ?? (() => { }));
                else CadLibraryBlockDwg.Preflight(
                    structure, state, preflight, cancel ?? (() => { }), LibraryCheckpoint);
                LibraryCheckpoint("target_admission_after");
            }
            else if (CadBlockDefinitionGeometry388.Handles(structure))
                CadBlockDefinitionGeometry388.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadBlockDefinitionText391.Handles(structure))
                CadBlockDefinitionText391.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadBlockDefinitionMembers392.Handles(structure))
                CadBlockDefinitionMembers392.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadNestedAttributeEditor393.Handles(structure))
                CadNestedAttributeEditor393.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadBlockDefinitionRename349.Handles(structure))
                CadBlockDefinitionRename349.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadSectionCutWriter351.Handles(structure))
                CadSectionCutWriter351.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (SectionViewWriter.Handles(structure))
                SectionViewWriter.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (DrawingViewWriter.Handles(structure))
                DrawingViewWriter.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (CadDrawingViewEditWriter.Handles(structure))
                CadDrawingViewEditWriter.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (DrawingViewLifecycleWriter345.Handles(structure))
                DrawingViewLifecycleWriter345.Preflight(structure, state, preflight, cancel ?? (() => { }));
            else if (structure.Operations is [StructureLifecycleEdit lifecycle]
                && structure.Operations[0].Operation == "delete_layout")
            {
                // A request that is exactly one lifecycle edit named delete_layout is resolved by
                // CadEmptyLayoutDeletionWriter. The result is discarded here, so preflight reports
                // only whether the resolve fails.
                CadEmptyLayoutDeletionWriter.Resolve(
                    structure, lifecycle, document.Database, preflight,
                    cancel ?? (() => { }));
            }
            else
            {
                // The generic structure resolve passes null as its warning sink, so warnings found
                // during preflight are not kept. Execute repeats the resolve with warnings.Add.
                var preflightResolved = CadStructureWriter.Resolve(structure, document.Database, preflight,
                    cancel ?? (() => { }), null);
                if (observePlan != null)
                {
                    // The replacement drawing of each resolved reference is checked, but only when
                    // a plan observer is attached.
                    foreach (var preflightReference in preflightResolved.References.Values)
                        CadExternalReferences385.CheckReplacementDrawing(
                            preflightReference, cancel ?? (() => { }));
                    // Raster calibrations are projected into anonymous objects keyed by preflight
                    // id: the target handle as text, the calibration result, and the frame origin
                    // and axes reduced to X and Y. Example: an origin at (10, 20, 3) is reported
                    // as [10, 20], and the Z component is not carried.
                    var preflightCalibrations = preflightResolved.References
                        .Where(pair => pair.Value.Calibration != null)
                        .Select(pair => new { preflight_id = pair.Key, target_handle = pair.Value.Target.Handle.ToString(),
                            calibration = pair.Value.Calibration!.Result,
                            origin = new[] { pair.Value.Calibration!.Frame.Origin.X, pair.Value.Calibration.Frame.Origin.Y },
                            x_axis = new[] { pair.Value.Calibration!.Frame.Xaxis.X, pair.Value.Calibration.Frame.Xaxis.Y },
                            y_axis = new[] { pair.Value.Calibration!.Frame.Yaxis.X, pair.Value.Calibration.Frame.Yaxis.Y } }).ToArray();
                    // An empty calibration list produces no observer call.
                    if (preflightCalibrations.Length > 0)
                        observePlan(new { raster_reference_calibration = preflightCalibrations });
                }
            }
        }
        else if (args is ModelParameterArguments modelParameter)
        {
            // Model parameter writes choose by precedence. A non-null ScopeHandles selects the
            // multi-expression writer even when UsesExpressionPlan is also set, and Execute
            // applies the same precedence.
            if (modelParameter.ScopeHandles != null)
                ModelMultiExpressionWriter.Preflight(modelParameter, state, preflight, cancel);
            else if (modelParameter.UsesExpressionPlan)
                ModelExpressionWriter.Preflight(modelParameter, state, preflight, cancel);
            else ModelParameterWriter.Preflight(modelParameter, state, preflight, cancel);
        }
        else throw new DomainException("INVALID_ARGUMENT", "Unknown write payload.");
        // Execute builds its ReadContext from the returned state and writes to that state's
        // database.
        return state;
    }

    /// <summary>
    /// Turns snap-based entity specs into concrete ones. If no entity needs a snap, the same args
    /// instance is returned untouched. Otherwise the returned copy's entity array keeps the
    /// original order and length, so indexes still line up with the caller's per-entity arrays.
    /// </summary>
    private static CreateArguments MaterializeSnaps(CreateArguments args, Database database,
        Transaction tr, Action cancel)
    {
        if (!args.Entities.Any(entity => entity is PointFromNativeSnapSpec or LineFromNativeSnapSpec
            or INativeSnappedCreation)) return args;
        // The target space is resolved once and shared by every snap in the batch.
        var space = CadWriteSpace.Resolve(database, tr, args.TargetSpace);
        // The explicit EntitySpec return type on the lambda fixes the result type of the whole
        // ternary chain.
        return args with { Entities = args.Entities.Select(EntitySpec (entity) =>
            entity is PointFromNativeSnapSpec point
                ? CadNativeCurveSnap.ResolvePoint(point, database, tr, space, cancel)
            : entity is LineFromNativeSnapSpec line
                ? CadNativeCurveSnap.ResolveLine(line, database, tr, space, cancel)
            : entity is INativeSnappedCreation creation
                ? creation.Materialize(input =>
                {
                    // An input that already carries a point is used as is. Only inputs without one
                    // are snapped, and such inputs are required to carry a Snap.
                    if (input.Point is { } given) return given;
                    var resolved = CadNativeCurveSnap.Resolve(input.Snap!, database, tr, space, cancel);
                    // With a workplane, the snapped world point is converted into that plane's
                    // local coordinates, matching Create, which builds locally and then applies
                    // the workplane matrix.
                    if (entity.Workplane is { } frame)
                        return DrawingWorkplane.Local(frame, new Point3(resolved.X, resolved.Y, resolved.Z));
                    // Without a workplane the creation lies in WCS XY, so Z is dropped only when
                    // it is within 1e-7 of zero. Example: Z = 5e-8 becomes a 2D point, while Z =
                    // 0.001 raises OUT_OF_SCOPE.
                    if (Math.Abs(resolved.Z) > 1e-7)
                        throw new DomainException("OUT_OF_SCOPE",
                            "The resolved snap must lie in WCS XY/Z0 for this planar creation.");
                    return new Point2(resolved.X, resolved.Y);
                })
            : entity).ToArray() };
    }

    /// <summary>
    /// Per-entity resolution results; every array is indexed like args.Entities. Layers holds layer
    /// ids and Styles holds the text, dimension or tolerance style ids. AnnotationStyles holds the
    /// multileader or table style, or the id resolved for a block multileader. SolidSources holds
    /// the source ids for region and solid specs, and HatchBoundaries holds the associative
    /// boundaries. Entries a spec does not use stay default or empty.
    /// </summary>
    private sealed record Dependencies(ObjectId Model, ObjectId[] Layers, ObjectId[] Styles,
        ObjectId[] AnnotationStyles, ObjectId[][] SolidSources,
        CadAssociativeHatch.Boundary?[] HatchBoundaries);
    /// <summary>
    /// Read-only validation of a create batch. It checks the response size before any effects, then
    /// resolves each entity's hatch boundary, solid sources, layer and required styles. On the
    /// first failure it throws a DomainException, mostly with entity_index details. Preflight calls
    /// it in a throwaway transaction and Execute in the transaction it later commits.
    /// </summary>
    private static Dependencies Resolve(CreateArguments args, Database db, Transaction tr, Action? cancel = null)
    {
        WriteSpace.Check(args);
        // A lower bound: the complete response contains every returned ref and can be
        // larger for each graph-segment report, so check before performing any effects.
        var createdSize = new SerializedCapacity357(229376, cancel);
        // Each entity adds one EntityRef with a 16-character handle string, so a batch of N
        // entities is measured as N refs of fixed width. Cancellation is polled once per entity.
        var estimatedCreated = new List<EntityRef>();
        foreach (var unused in args.Entities)
        {
            cancel?.Invoke();
            var estimate = new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
            createdSize.Add(estimate); estimatedCreated.Add(estimate);
        }
        // The whole CreatedEntities envelope, with committed status and an undo label, is checked
        // against the same limit as the running total, so the measured shape matches a real
        // receipt.
        SerializedCapacity357.Check(new CreatedEntities(args.OperationId, "committed", false,
            estimatedCreated.ToArray(), "not_guaranteed", null, null), 229376, cancel);
        var target = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        // The layer and text style tables are opened once for the whole batch, whereas the
        // dimension style table is opened per entity where needed.
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var annotationStyles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        var ids = new ObjectId[args.Entities.Length];
        // fonts becomes Dependencies.Styles. It holds a text style id for text and multileaders,
        // and a dimension style id for dimensions and tolerance frames.
        var fonts = new ObjectId[args.Entities.Length];
        var annotations = new ObjectId[args.Entities.Length];
        // solidSources starts as empty arrays rather than null, so specs without solid inputs pass
        // an empty source list. Specs that later read element 0 are those whose resolver filled
        // the entry.
        var solidSources = Enumerable.Range(0, args.Entities.Length)
            .Select(_ => Array.Empty<ObjectId>()).ToArray();
        var hatches = new CadAssociativeHatch.Boundary?[args.Entities.Length];
        // This set is shared by all hatches in the batch and compares ordinally, so two handle
        // strings count as the same source only when they match exactly.
        var hatchSources = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Entities.Length; i++)
        {
            var spec = args.Entities[i];
            // Associative hatches in one batch must use disjoint source sets. Example: hatch A
            // with sources 1A and 2B followed by hatch B with 2B and 3C fails at 2B with
            // INVALID_OPERATION_ORDER, before hatch B's boundary is resolved.
            if (spec is AssociativeHatchSpec hatch)
            {
                foreach (var source in hatch.SourceHandles())
                {
                    cancel?.Invoke();
                    if (!hatchSources.Add(source))
                        throw new DomainException("INVALID_OPERATION_ORDER",
                            "Associative Hatch creations in one batch require disjoint complete boundary source groups; create shared-source Hatches in successive batches with refreshed document context.");
                }
                // The resolved boundary is stored at the entity's index, and Execute completes it
                // against the appended Hatch.
                hatches[i] = CadAssociativeHatch.Resolve(hatch, db, tr, target, cancel);
            }
            {
            // Regions deliberately take the existing Solid3d copy/density/coherence/
            // safety gate before any nanoCAD native region algorithm or native Solid3d copy.
            if (spec is RegionSpec r) solidSources[i] = RegionCreator.Resolve(r, db, tr, target);
            else if (spec is CurveSplineSpec408 freeformPath)
                solidSources[i] = [CadCurveSplineCreator408.Resolve(freeformPath, db, tr, target, cancel)];
            else if (spec is ProfileSolidSpec profileSolid)
                solidSources[i] = [ProfileSolidCreator.Resolve(profileSolid, db, tr, target)];
            else if (spec is FaceProfileSolidSpec390 faceProfile)
                solidSources[i] = CadSolidFaceProfileCreator390.Resolve(
                    faceProfile, db, tr, target, new(args.BridgeId, args.DocumentId,
                        faceProfile.ProfileFace.Handle), cancel ?? (() => { }));
            else if (spec is CurveSolidSpec curveSolid)
                solidSources[i] = CurveSolidCreator.Resolve(curveSolid, db, tr, target, cancel);
            else if (spec is SolidBooleanSpec b) solidSources[i] = SolidCreator.Resolve(b, db, tr, target);
            else if (spec is SolidTransformCopySpec transform) solidSources[i] = SolidCreator.Resolve(transform, db, tr, target);
            else if (spec is DrilledSolidCopySpec drilled) solidSources[i] = SolidCreator.Resolve(drilled, db, tr, target);
            else if (spec is SolidFinishingCopySpec finishing)
                solidSources[i] = SolidCreator.Resolve(finishing, db, tr, target,
                    new EntityRef(args.BridgeId, args.DocumentId, finishing.SourceHandle), cancel);
            }
            // The layer must exist and be usable; locked, frozen, off and dependent layers are
            // rejected. Details carry the entity index and layer name so the caller can locate the
            // bad entry.
            if (!((SymbolTable)layers).Has(spec.Layer))
                throw new DomainException("LAYER_UNAVAILABLE", "Layer does not exist.", details: new { entity_index = i, layer = spec.Layer });
            var record = (LayerTableRecord)tr.GetObject(((SymbolTable)layers)[spec.Layer], OpenMode.ForRead);
            if (record.IsLocked || record.IsFrozen || record.IsOff || record.IsDependent)
                throw new DomainException("LAYER_UNAVAILABLE", "Layer is locked, frozen, off or dependent.", details: new { entity_index = i, layer = spec.Layer });
            // The layer id is stored per index and assigned to the built entity's LayerId in
            // Execute.
            ids[i] = record.ObjectId;
            {
            // Text and MText share rules: the style must exist and be neither dependent, vertical
            // nor a shape file, and a style with a fixed height only accepts a matching height.
            // Example: TextSize 2.5 with a requested height of 3.5 is rejected, and TextSize 0
            // accepts any height. A requested 2.5 + 1e-10 against 2.5 passes the 1e-9 tolerance.
            if (spec is TextSpec or MTextSpec)
            {
                string textStyle = spec is TextSpec ? ((TextSpec)spec).TextStyle : ((MTextSpec)spec).TextStyle;
                double textHeight = spec is TextSpec ? ((TextSpec)spec).Height : ((MTextSpec)spec).Height;
                if (!annotationStyles.Has(textStyle))
                    throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Text style does not exist.", details: new { entity_index = i, text_style = textStyle });
                var annotationStyle = (TextStyleTableRecord)tr.GetObject(annotationStyles[textStyle], OpenMode.ForRead);
                if (annotationStyle.IsDependent || annotationStyle.IsVertical || annotationStyle.IsShapeFile ||
                    annotationStyle.TextSize > 0 && Math.Abs(annotationStyle.TextSize - textHeight) > 1e-9)
                    throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Style is dependent, vertical, a shape style or has a different fixed height.", details: new { entity_index = i, text_style = textStyle });
                // Font coverage is checked against the exact characters to be written; MText
                // paragraphs are concatenated without separators for this test.
                FontCoverage.Require(tr, annotationStyle.ObjectId, spec is TextSpec singleText ? singleText.Text : string.Concat(((MTextSpec)spec).Paragraphs));
                fonts[i] = annotationStyle.ObjectId;
            }
            else if (spec is IDimensionCreation dimension)
            {
                // Dimensions name their style explicitly; a missing or dependent style is rejected
                // rather than replaced by a default.
                var dimensionStyles = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                if (!dimensionStyles.Has(dimension.DimensionStyle))
                    throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Explicit dimension style does not exist.");
                var dimensionStyle = (DimStyleTableRecord)tr.GetObject(dimensionStyles[dimension.DimensionStyle], OpenMode.ForRead);
                if (dimensionStyle.IsDependent)
                    throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Dependent dimension styles cannot be used for creation.");
                // Coverage is tested on the dimension style's text style (Dimtxsty) with the
                // override text. The dimension style id, not a text style id, is what Styles holds
                // for this entity.
                FontCoverage.Require(tr, dimensionStyle.Dimtxsty, dimension.TextOverride);
                fonts[i] = dimensionStyle.ObjectId;
                // Only the DimensionSpec kind runs the association preflight; other
                // IDimensionCreation kinds skip it.
                if (spec is DimensionSpec explicitDimension)
                    CadDimensionAssociationWriter385.PreflightCreation(explicitDimension, db, tr,
                        target, cancel ?? (() => { }));
            }
            else if (spec is ToleranceSpec356 tolerance)
            {
                var dimensionStyles = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                if (!dimensionStyles.Has(tolerance.DimensionStyle))
                    throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Explicit tolerance dimension style does not exist.");
                var dimensionStyle = (DimStyleTableRecord)tr.GetObject(dimensionStyles[tolerance.DimensionStyle], OpenMode.ForRead);
                // The record's runtime type must be exactly DimStyleTableRecord, so a derived
                // record type is refused along with dependent styles.
                if (dimensionStyle.GetType() != typeof(DimStyleTableRecord) || dimensionStyle.IsDependent)
                    throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Use a native local tolerance dimension style.");
                fonts[i] = dimensionStyle.ObjectId;
            }
            else if (spec is MLeaderBlockSpec442 blockMLeader)
                annotations[i] = CadMLeaderInstance442.ResolveCreation(
                    blockMLeader, db, tr, cancel ?? (() => { }));
            else if (spec is MLeaderSpec mleader)
            {
                // Multileaders need two styles. The text style passes the dependent, vertical and
                // shape-file tests used for plain text, without the fixed-height test, and goes
                // into Styles. The multileader style comes from the named dictionary and goes into
                // AnnotationStyles.
                if (!annotationStyles.Has(mleader.TextStyle))
                    throw new DomainException("TEXT_STYLE_UNAVAILABLE",
                        "Explicit leader text style does not exist.");
                var annotationStyle = (TextStyleTableRecord)tr.GetObject(
                    annotationStyles[mleader.TextStyle], OpenMode.ForRead);
                if (annotationStyle.IsDependent || annotationStyle.IsVertical ||
                    annotationStyle.IsShapeFile)
                    throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Unsupported leader text style.");
                FontCoverage.Require(tr, annotationStyle.ObjectId, mleader.Text);
                fonts[i] = annotationStyle.ObjectId;
                annotations[i] = NamedStyle(db.MLeaderStyleDictionaryId,
                    mleader.MLeaderStyle, typeof(MLeaderStyle), tr);
            }
            else if (spec is TableSpec table)
                annotations[i] = NamedStyle(db.TableStyleDictionaryId,
                    table.TableStyle, typeof(TableStyle), tr);
            }
        }
        return new Dependencies(target, ids, fonts, annotations, solidSources, hatches);
    }

    /// <summary>
    /// Looks up a style by name in a named-object dictionary. A name containing '|' is rejected
    /// before the lookup. The entry must exist, have exactly the requested runtime type and be
    /// owned by that same dictionary; otherwise the result is ANNOTATION_STYLE_UNAVAILABLE.
    /// </summary>
    private static ObjectId NamedStyle(ObjectId dictionaryId, string name, Type kind, Transaction tr)
    {
        var dictionary = (DBDictionary)tr.GetObject(dictionaryId, OpenMode.ForRead);
        if (name.Contains('|') || !dictionary.Contains(name))
            throw new DomainException("ANNOTATION_STYLE_UNAVAILABLE",
                "Explicit local annotation style does not exist.");
        var id = dictionary.GetAt(name);
        var record = tr.GetObject(id, OpenMode.ForRead);
        if (record.GetType() != kind || record.OwnerId != dictionaryId)
            throw new DomainException("ANNOTATION_STYLE_UNAVAILABLE",
                "Unexpected annotation style ownership or native type.");
        return id;
    }

    /// <summary>
    /// Lifts a 2D spec point into the XY plane at Z = 0, the plane in which the directly
    /// constructed entities in CreateLocal are built.
    /// </summary>
    private static Point3d Point(Point2 p) => new(p.X, p.Y, 0);
    /// <summary>
    /// Builds an entity in local XY, then moves it into its workplane when the spec has one. The
    /// entity is new and not in any database, so a failure during the transform or verification
    /// disposes it before rethrowing. The caller receives an entity it must append or dispose.
    /// </summary>
    internal static Entity Create(EntitySpec spec, ObjectId style, ObjectId annotationStyle = default,
        Action? cancel = null)
    {
        var entity = CreateLocal(spec, style, annotationStyle, cancel);
        try
        {
            if (spec.Workplane is not null)
                entity.TransformBy(DrawingWorkplaneNative.Matrix(spec.Workplane));
            // Point specs are verified here with a no-op cancellation; Execute verifies them again
            // after appending, with the job's cancellation.
            if (spec is PointSpec408 pointSpec)
                CadPointEditor408.VerifyCreated((DBPoint)entity, pointSpec, () => { });
            return entity;
        }
        catch { entity.Dispose(); throw; }
    }

    /// <summary>
    /// Maps a spec to a native entity. Arms are tried top to bottom and the first match wins, so
    /// order matters whenever a spec matches more than one arm. DimensionSpec picks its constructor
    /// by Kind and rejects unknown kinds. An Arc's end angle is start plus sweep: StartAngle 0.5
    /// and SweepAngle 1.0 give an arc from 0.5 to 1.5.
    /// </summary>
    private static Entity CreateLocal(EntitySpec spec, ObjectId style, ObjectId annotationStyle,
        Action? cancel = null) => spec switch
    {
        WipeoutSpec431 wipeout => CadWipeout431.CreateLocal(wipeout, cancel),
        PointSpec408 point => CadPointEditor408.Create(point),
        ResolvedNativeSnapLineSpec nativeLine => CadNativeCurveSnap.CreateLine(nativeLine),
        ConstructionCurve443 construction => CadConstructionCurve443.Create(construction),
        SmoothPolylineSpec409 smoothPolyline =>
            CadSmoothPolylineCreator409.CreateLocal(smoothPolyline, cancel),
        FitSplineSpec408 fitSpline => CadFitSplineCreator408.CreateLocal(fitSpline, null),
        SpatialFitSplineSpec441 spatialSpline => CadSpatialCurveCreator441.Create(spatialSpline, cancel),
        Polyline3dSpec441 path3d => CadSpatialCurveCreator441.Create(path3d, cancel),
        PeriodicFitSplineSpec441 periodicSpline => CadPeriodicFitSplineCreator441.CreateLocal(periodicSpline, cancel),
        MTextSpec m => CadMTextCreator.Create(m, style),
        SolidSpec s => SolidCreator.Create(s),
        ExtrudedSolidSpec e => SolidCreator.Create(e),
        RevolvedSolidSpec revolution => SolidCreator.Create(revolution),
        LoftedSolidSpec loft => SolidCreator.Create(loft),
        HelixSpec helix => CurveSolidCreator.Create(helix),
        SweptSolidSpec sweep => SolidCreator.Create(sweep),
        MLeaderSpec or TableSpec or HatchSpec or AssociativeHatchSpec =>
            AnnotationCreator.Create(spec, style, annotationStyle),
        ArcLengthDimensionSpec356 or JoggedRadiusDimensionSpec356 => CadExtendedDimensions356.Create(spec, style),
        ToleranceSpec356 tolerance => CadToleranceFrame356.Create(tolerance, style),
        AngularDimensionSpec or OrdinateDimensionSpec => CadAngularOrdinateCreator.Create(spec, style),
        DimensionSpec d => d.Kind switch
        {
            "aligned" => new AlignedDimension(Point(d.First), Point(d.Second), Point(d.DimLinePoint), d.TextOverride, style),
            "rotated" => new RotatedDimension(d.Rotation, Point(d.First), Point(d.Second), Point(d.DimLinePoint), d.TextOverride, style),
            "radial" => new RadialDimension(Point(d.First), Point(d.Second), d.LeaderLength, d.TextOverride, style),
            "diametric" => new DiametricDimension(Point(d.First), Point(d.Second), d.LeaderLength, d.TextOverride, style),
            _ => throw new DomainException("INVALID_ARGUMENT", "Unknown dimension kind."),
        },
        LineSpec l => new Line(Point(l.Start), Point(l.End)),
        CircleSpec ci => new Circle(Point(ci.Center), Vector3d.ZAxis, ci.Radius),
        EllipseSpec floatingEllipse => CadEllipseCreator.Create(floatingEllipse),
        SplineSpec fittedSpline => CadSplineCreator.Create(fittedSpline),
        ArcSpec a => new Arc(Point(a.Center), Vector3d.ZAxis, a.Radius, a.StartAngle, a.StartAngle + a.SweepAngle),
        PolylineSpec p => CreatePolyline(p),
        TextSpec t => CreateText(t, style),
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported creation type."),
    };

    /// <summary>
    /// Vertices are added in spec order at index i with zero widths, so the bulge of vertex i
    /// shapes the segment from that vertex to the next. A bulge of 0 gives a straight segment and 1
    /// a semicircle. Closed is set after all vertices, and the closing segment then uses the last
    /// vertex's bulge.
    /// </summary>
    private static Polyline CreatePolyline(PolylineSpec spec)
    {
        // The constructor argument only presizes storage; the vertices are still added one by one
        // below.
        var pl = new Polyline(spec.Vertices.Length);
        try
        {
            for (var i = 0; i < spec.Vertices.Length; i++)
            {
                var v = spec.Vertices[i];
                pl.AddVertexAt(i, new Point2d(v.Point.X, v.Point.Y), v.Bulge, 0, 0);
            }
            pl.Closed = spec.Closed;
            return pl;
        }
        catch { pl.Dispose(); throw; }
    }

    /// <summary>
    /// Text is written with zero rotation, width factor 1 and a Z normal. CadTextFormat442.Create
    /// then receives the entity with the database taken from the style id. Any failure disposes the
    /// text, which is not yet in any database.
    /// </summary>
    private static DBText CreateText(TextSpec spec, ObjectId style)
    {
        var text = new DBText();
        try
        {
            text.TextString = spec.Text; text.Position = Point(spec.Position); text.Height = spec.Height;
            text.TextStyleId = style; text.Normal = Vector3d.ZAxis; text.WidthFactor = 1; text.Rotation = 0;
            CadTextFormat442.Create(text, spec, style.Database);
            return text;
        }
        catch { text.Dispose(); throw; }
    }

    /// <summary>
    /// The timestamp uses the round-trip O format in UTC, paired with the revision current when the
    /// context is built.
    /// </summary>
    public ReadContext Context(DocumentState state) => new(_instance, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));

    /// <summary>
    /// Performs one write job inside a command. Preflight runs again with insideCommand true and
    /// the bound state. A specialized writer may then take the whole job and return its own result;
    /// otherwise a generic create, modify or structure write runs in this method's transaction.
    /// writeStarted is set after the last cancellation check before native changes, commitAttempted
    /// once BeginCommit runs, and notGuaranteed when native undo cannot be relied on; all three
    /// feed the final error classification. The finally block disposes the transaction and the
    /// objects listed in created and styles on every path.
    /// </summary>
    public Result Execute(WriteJob job, DocumentState bound)
    {
        // created and styles hold objects this method or its callees construct. Both lists are
        // disposed in finally, whether or not the objects were appended or committed.
        var created = new List<Entity>(); var styles = new List<DBObject>(); Transaction? tr = null;
        DomainError? error = null; Exception? cleanupError = null;
        var writeStarted = false; var commitAttempted = false;
        // Starts from the request's own recovery classification. Later steps only ever set it to
        // true.
        bool notGuaranteed = WriteRecovery.NotGuaranteed(job.Arguments);
        var warnings = new List<string>();
        // Holds checks that need the transaction disposed first. Several steps wrap the previous
        // delegate to chain checks, while some structure steps replace it.
        Action? verifyAfterCommit = null;
        // Full graph verification also requires transaction disposal; the public
        // receipt stays pending until every deferred association check completes.
        var createdAssociationChecks = new List<Action>();
        // Set only when created associations need checking. The receipt is then recorded after
        // deferred verification instead of right after Commit.
        Result? associationReceipt = null;
        ReadContext? context = null;
        var libraryInsert = false;
        // Names a cleanup exception for checkpoint text: the native ErrorStatus for Teigha
        // exceptions, and the CLR type name otherwise.
        static string CleanupCode(Exception error) => error is Teigha.Runtime.Exception nativeExceptionValue
        ? nativeExceptionValue.ErrorStatus.ToString() : error.GetType().Name;
        // Writes a phase checkpoint under the original request and operation ids. It is called
        // throughout, including in the finally block.
        void WriteCheckpoint(string phase) =>
            _log.Write(job.Operation, job.OriginalRequestId, "write_checkpoint", 0,
                phase, job.OperationId);

        try
        {
            // Cancellation is checked first, so a job already cancelled never runs Preflight.
            job.CheckCancellation();
            var args = (IWriteArguments)job.Arguments;
            // A structure request with any ExternalReferenceEdit385 turns on the reference
            // checkpoints below and the per-type dispose checkpoints in finally.
            libraryInsert = args is StructureWriteArguments li
                && li.Operations.Any(value => value is ExternalReferenceEdit385);
            if (libraryInsert) WriteCheckpoint("reference_context_preflight_before");
            // insideCommand true skips the busy check, bound ties the job to the given state,
            // there is no plan observer, and libraryAdmissionOnly limits library blocks to
            // admission. The preflight transaction is disposed before any writer below opens its
            // own.
            var state = Preflight(args, true, bound, job.CheckCancellation, null, true);
            context = Context(state);
            if (libraryInsert) WriteCheckpoint("reference_context_preflight_returned");
            // From here on, each specialized writer that claims the request returns its own Result
            // and uses its own transactions. Such returns still pass through finally, which then
            // has nothing to dispose but still logs the dispose and cleanup checkpoints.
            if (args is ModifyArguments requested && CadSolidReplacement409.Handles(requested))
                return CadSolidReplacement409.Execute(requested, state, job, context, _log);
            // Table formula ranges are expanded in a short-lived transaction and args is replaced,
            // so the expanded request continues down the chain below.
            if (args is ModifyArguments requestedTable && CadTableFormulaRange350.Handles(requestedTable))
            {
                using var preflight = state.Document.Database.TransactionManager.StartTransaction();
                args = CadTableFormulaRange350.Expand(requestedTable, state, preflight, job.CheckCancellation);
            }
            if (args is CreateArguments extrusion && ModelExtrusionCreator.Handles(extrusion))
                return ModelExtrusionCreator.Execute(extrusion, state, job, context, _log);
            if (args is CreateArguments projectedDimension && ProjectedDimensionWriter.Handles(projectedDimension))
                return ProjectedDimensionWriter.Execute(projectedDimension, state, job, context, _log);
            // Body erase eligibility is decided from document contents, so it gets its own
            // transaction, closed before the writer's Execute runs.
            if (args is ModifyArguments bodyEraseRequest)
            {
                bool bodyErase;
                using (var eligibility = state.Document.Database.TransactionManager.StartTransaction())
                    bodyErase = ModelBodyEraseWriter429.Handles(bodyEraseRequest, state, eligibility);
                if (bodyErase)
                    return ModelBodyEraseWriter429.Execute(bodyEraseRequest, state, job, context, _log);
            }
            if (args is ModifyArguments drawOrder && CadDrawOrder407.Handles(drawOrder))
                return CadDrawOrder407.Execute(drawOrder, state, job, context, _log);
            if (args is ModifyArguments dynamicBlock && CadDynamicBlockProperties.Handles(dynamicBlock))
                return CadDynamicBlockProperties.Execute(dynamicBlock, state, job, context, _log);
            if (args is ModifyArguments solidImprint && CadSolidImprintEditor393.Handles(solidImprint)) return CadSolidImprintEditor393.Execute(solidImprint, state, job, context, _log);
            if (args is ModifyArguments legacyExplode && CadNativeExplode386.Handles(legacyExplode)) return CadNativeExplode386.Execute(legacyExplode, state, job, context, _log);
            if (args is ModifyArguments placement && ModelPlacementWriter.Handles(placement))
                return ModelPlacementWriter.Execute(placement, state, job, context, _log);
            if (args is ModifyArguments revolution && ModelRevolutionWriter.Handles(revolution))
                return ModelRevolutionWriter.Execute(revolution, state, job, context, _log);
            if (args is ModifyArguments featureControl && ModelFeatureWriter.Handles(featureControl))
                return ModelFeatureWriter.Execute(featureControl, state, job, context, _log);
            if (args is ModifyArguments sketchVisibility &&
                ModelSketchVisibilityWriter436.Handles(sketchVisibility))
                return ModelSketchVisibilityWriter436.Execute(sketchVisibility, state, job,
                    context, _log);
            if (args is ModifyArguments sketchLifecycle &&
                ModelSketchLifecycleWriter362.Handles(sketchLifecycle))
                return ModelSketchLifecycleWriter362.Execute(sketchLifecycle, state, job,
                    context, _log);
            if (args is ModifyArguments profileLifecycle &&
                ModelProfileLifecycleWriter340.Handles(profileLifecycle))
                return ModelProfileLifecycleWriter340.Execute(profileLifecycle, state, job,
                    context, _log);
            if (args is ModifyArguments featureReorder &&
                ModelFeatureReorderWriter345.Handles(featureReorder))
                return ModelFeatureReorderWriter345.Execute(featureReorder, state, job,
                    context, _log);
            if (args is ModifyArguments featureDelete &&
                ModelFeatureDeletionWriter378.Handles(featureDelete))
                return ModelFeatureDeletionWriter378.Execute(featureDelete, state, job,
                    context, _log);
            if (args is ModifyArguments sketchParameter &&
                ModelSketchConstraintParameterWriter379.Handles(sketchParameter))
                return ModelSketchConstraintParameterWriter379.Execute(sketchParameter, state, job,
                    context, _log);
            if (args is ModifyArguments constraintRemoval &&
                NativeSketchConstraintRemoval430.Handles(constraintRemoval))
                return NativeSketchConstraintRemoval430.Execute(constraintRemoval, state, job,
                    context, _log);
            if (args is ModifyArguments extrusionExtents &&
                ModelExtrusionExtentsWriter351.Handles(extrusionExtents))
                return ModelExtrusionExtentsWriter351.Execute(extrusionExtents, state, job,
                    context, _log);
            if (args is ModifyArguments profileLeading &&
                ModelProfileElementsWriter358.Handles(profileLeading))
                return ModelProfileElementsWriter358.Execute(profileLeading, state, job,
                    context, _log);
            if (args is ModifyArguments profileRegions &&
                ModelProfileRegionsWriter350.Handles(profileRegions))
                return ModelProfileRegionsWriter350.Execute(profileRegions, state, job,
                    context, _log);
            if (args is ModifyArguments datumRevision &&
                ModelDatumPlaneRevisionWriter354.Handles(datumRevision))
                return ModelDatumPlaneRevisionWriter354.Execute(datumRevision, state, job,
                    context, _log);
            if (args is ModifyArguments faceDatum &&
                ModelFaceDatumPlaneWriter356.Handles(faceDatum))
                return ModelFaceDatumPlaneWriter356.Execute(faceDatum, state, job,
                    context, _log);
            if (args is ModifyArguments datum &&
                ModelDatumPlaneWriter353.Handles(datum))
                return ModelDatumPlaneWriter353.Execute(datum, state, job,
                    context, _log);
            if (args is ModifyArguments profileBinding &&
                ModelProfileRebindWriter349.Handles(profileBinding))
                return ModelProfileRebindWriter349.Execute(profileBinding, state, job,
                    context, _log);
            if (args is ModifyArguments hatchFill && CadHatchFillWriter377.Handles(hatchFill))
                return CadHatchFillWriter377.Execute(hatchFill, state, job, context, _log);
            if (args is ModifyArguments dimensionAssociation
                && CadDimensionAssociationWriter385.Handles(dimensionAssociation))
                return CadDimensionAssociationWriter385.Execute(
                    dimensionAssociation, state, job, context, _log);
            // Projected diameter text is claimed in two steps. Candidate looks only at the
            // request, then Prepare inspects the document. A null preparation lets the request
            // continue down the chain, while a non-null one is passed into Execute.
            if (args is ModifyArguments projectedDiameterText
                && CadProjectedDiameterTextPosition.Candidate(projectedDiameterText))
            {
                Dictionary<string, CadProjectedDiameterTextPosition.Target>? preProjected;
                using (var preflight = state.Document.Database.TransactionManager.StartTransaction())
                    preProjected = CadProjectedDiameterTextPosition.Prepare(
                        projectedDiameterText, state, preflight, job.CheckCancellation);
                if (preProjected != null)
                    return CadProjectedDiameterTextPosition.Execute(
                        projectedDiameterText, state, job, context, preProjected);
            }
            if (args is ModifyArguments hatchAssociation
                && CadHatchAssociationWriter358.Handles(hatchAssociation))
                return CadHatchAssociationWriter358.Execute(
                    hatchAssociation, state, job, context, _log);
            if (args is ModifyArguments hatchBoundary
                && CadHatchBoundaryWriter349.Handles(hatchBoundary))
                return CadHatchBoundaryWriter349.Execute(
                    hatchBoundary, state, job, context, _log);
            if (args is ModifyArguments featureRevolution && ModelFeatureRevolutionWriter.Handles(featureRevolution))
                return ModelFeatureRevolutionWriter.Execute(featureRevolution, state, job, context, _log);
            if (args is ModifyArguments sketchSupport && ModelSketchSupportWriter411.Handles(sketchSupport))
                return ModelSketchSupportWriter411.Execute(sketchSupport, state, job, context, _log);
            if (args is ModifyArguments manufacturing && ModelManufacturingWriter.Handles(manufacturing))
                return ModelManufacturingWriter.Execute(manufacturing, state, job, context, _log);
            if (args is ModifyArguments pattern && ModelPatternWriter.Handles(pattern))
                return ModelPatternWriter.Execute(pattern, state, job, context, _log);
            if (args is ModifyArguments patternElement && ModelPatternElementWriter.Handles(patternElement))
                return ModelPatternElementWriter.Execute(patternElement, state, job, context, _log);
            if (args is ModifyArguments shell && ModelShellWriter.Handles(shell))
                return ModelShellWriter.Execute(shell, state, job, context, _log);
            if (args is ModifyArguments shellThickness && ModelShellThicknessWriter.Handles(shellThickness))
                return ModelShellThicknessWriter.Execute(shellThickness, state, job, context, _log);
            if (args is ModifyArguments rebuild && ModelRebuildWriter419.Handles(rebuild))
                return ModelRebuildWriter419.Execute(rebuild, state, job, context, _log);
            if (args is ModifyArguments suppression && ModelFeatureSuppressionWriter.Handles(suppression))
                return ModelFeatureSuppressionWriter.Execute(suppression, state, job, context, _log);
            if (args is ModifyArguments edgeFeature && ModelEdgeFeatureWriter.Handles(edgeFeature))
                return ModelEdgeFeatureWriter.Execute(edgeFeature, state, job, context, _log);
            if (args is ModifyArguments sketchEdit && ModelSketchWriter.Handles(sketchEdit))
                return ModelSketchWriter.Execute(sketchEdit, state, job, context, _log);
            if (args is ModifyArguments sketchConstraint && SketchConstraintWriter.Handles(sketchConstraint))
                return SketchConstraintWriter.Execute(sketchConstraint, state, job, context, _log);
            if (args is ModifyArguments createCircle && DrawingCircleWriter.Handles(createCircle))
                return DrawingCircleWriter.Execute(createCircle, state, job, context, _log);
            if (args is ModifyArguments createBoundary && DrawingProfileWriter.Handles(createBoundary))
                return DrawingProfileWriter.Execute(createBoundary, state, job, context, _log);
            if (args is ModifyArguments variables && ModelUserVariableWriter.Handles(variables))
                return ModelUserVariableWriter.Execute(variables, state, job, context, _log);
            if (args is ModifyArguments modelBodyName && ModelBodyNameWriter.Handles(modelBodyName))
                return ModelBodyNameWriter.Execute(modelBodyName, state, job, context);
            if (args is ModifyArguments modelNamed && ModelParameterNameWriter.Handles(modelNamed))
                return ModelParameterNameWriter.Execute(modelNamed, state, job, context, _log);
            // Uses the same precedence as Preflight: ScopeHandles first, then UsesExpressionPlan.
            if (args is ModelParameterArguments modelParameter)
                return modelParameter.ScopeHandles != null
                    ? ModelMultiExpressionWriter.Execute(modelParameter, state, job, context, _log)
                    : modelParameter.UsesExpressionPlan
                        ? ModelExpressionWriter.Execute(modelParameter, state, job, context, _log)
                        : ModelParameterWriter.Execute(modelParameter, state, job, context, _log);
            if (args is ModifyArguments text && CadTextFormat442.Handles(text))
                return CadTextFormat442.Execute(text, state, job, context);
            if (args is ModifyArguments arrayEdit && CadAssociativeArray431.Handles(arrayEdit))
                return CadAssociativeArray431.Execute(arrayEdit, state, job, context, _log);
            if (args is StructureWriteArguments drawingGroup && CadDrawingGroups431.Handles(drawingGroup))
                return CadDrawingGroups431.Execute(drawingGroup, state, job, context, _log);
            if (args is StructureWriteArguments blockCommand && CadBlockFromObjects407.Handles(blockCommand))
                return CadBlockFromObjects407.Execute(blockCommand, state, job, context, _log);
            if (args is StructureWriteArguments libraryBlock && CadLibraryBlockDwg.Handles(libraryBlock))
                return CadLibraryBlockDwg.Execute(libraryBlock, state, job, context, _log);
            if (args is StructureWriteArguments blockDefinition && CadBlockDefinitionGeometry388.Handles(blockDefinition))
                return CadBlockDefinitionGeometry388.Execute(blockDefinition, state, job, context, _log);
            if (args is StructureWriteArguments blockText && CadBlockDefinitionText391.Handles(blockText))
                return CadBlockDefinitionText391.Execute(blockText, state, job, context, _log);
            if (args is StructureWriteArguments blockMembers && CadBlockDefinitionMembers392.Handles(blockMembers))
                return CadBlockDefinitionMembers392.Execute(blockMembers, state, job, context, _log);
            if (args is StructureWriteArguments nestedAttribute && CadNestedAttributeEditor393.Handles(nestedAttribute))
                return CadNestedAttributeEditor393.Execute(nestedAttribute, state, job, context, _log);
            if (args is StructureWriteArguments blockRename && CadBlockDefinitionRename349.Handles(blockRename))
                return CadBlockDefinitionRename349.Execute(blockRename, state, job, context, _log);
            if (args is StructureWriteArguments sectionCut && CadSectionCutWriter351.Handles(sectionCut))
                return CadSectionCutWriter351.Execute(sectionCut, state, job, context, _log);
            if (args is StructureWriteArguments sectionView && SectionViewWriter.Handles(sectionView))
                return SectionViewWriter.Execute(sectionView, state, job, context, _log);
            if (args is StructureWriteArguments drawingView && DrawingViewWriter.Handles(drawingView))
                return DrawingViewWriter.Execute(drawingView, state, job, context, _log);
            if (args is StructureWriteArguments drawingViewEdit && CadDrawingViewEditWriter.Handles(drawingViewEdit))
                return CadDrawingViewEditWriter.Execute(drawingViewEdit, state, job, context, _log);
            if (args is StructureWriteArguments drawingViewLifecycle
                && DrawingViewLifecycleWriter345.Handles(drawingViewLifecycle))
                return DrawingViewLifecycleWriter345.Execute(drawingViewLifecycle, state, job,
                    context, _log);
            // A single delete_layout edit is resolved in a transaction that closes before Apply.
            // The callback handed to Apply checks cancellation, begins the commit and sets
            // writeStarted and commitAttempted together, so any failure after it is classified
            // with both flags set. The receipt always carries not_guaranteed undo and the rollback
            // warning.
            if (args is StructureWriteArguments layoutLifecycle
                && layoutLifecycle.Operations is [StructureLifecycleEdit deleteLayout]
                && layoutLifecycle.Operations[0].Operation == "delete_layout")
            {
                CadEmptyLayoutDeletionWriter.Resolved resolvedDeletion;
                using (var resolveTransaction = state.Document.Database.TransactionManager.StartTransaction())
                    resolvedDeletion = CadEmptyLayoutDeletionWriter.Resolve(
                        layoutLifecycle, deleteLayout, state.Document.Database, resolveTransaction,
                        job.CheckCancellation);
                var deletionChange = CadEmptyLayoutDeletionWriter.Apply(
                    0, layoutLifecycle, resolvedDeletion, state.Document.Database, job,
                    () => { job.CheckCancellation(); job.BeginCommit(); writeStarted = true; commitAttempted = true; });
                var deletionResult = Result.Ok(job.OriginalRequestId,
                    new ModifiedStructure(args.OperationId, "committed", false,
                        new[] { deletionChange }, "not_guaranteed"),
                    Context(state), new[]
                    { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." });
                // The result is recorded before returning; the commit-path verification at the end
                // of Execute is not reached on this path.
                job.RecordCommit(deletionResult);
                return deletionResult;
            }

            object payload;
            // The write transaction is held in tr rather than a using block, so finally can log
            // around its disposal and keep a disposal failure as cleanupError.
            tr = state.Document.Database.TransactionManager.StartTransaction();
            if (args is CreateArguments create)
            {
                // Snaps are materialized again inside the write transaction, so points come from
                // the document as it is now rather than from the preflight pass.
                create = MaterializeSnaps(create, state.Document.Database, tr, job.CheckCancellation);
                // Resolve reruns every check inside this transaction; the returned dependencies
                // are indexed like create.Entities.
                var deps = Resolve(create, state.Document.Database, tr, job.CheckCancellation);
                var smoothFits = new List<SmoothPolylineFit409>();
                // Each spec is built from its resolved dependencies. Solid and region specs
                // consume SolidSources, with single-source kinds using element 0; block
                // multileaders use AnnotationStyles; everything else goes through Create with the
                // resolved style ids.
                for (var i = 0; i < create.Entities.Length; i++)
                {
                    job.CheckCancellation();
                    var entity = create.Entities[i] is CurveSplineSpec408 freeformPath
                        ? CadCurveSplineCreator408.Create(freeformPath, deps.SolidSources[i][0],
                            state.Document.Database, tr, deps.Model, job.CheckCancellation, warnings)
                        : create.Entities[i] is RegionSpec region
                            ? RegionCreator.Create(region, deps.SolidSources[i], tr)
                        : create.Entities[i] is ProfileSolidSpec profileSolid
                            ? ProfileSolidCreator.Create(
                                profileSolid, deps.SolidSources[i][0], tr)
                        : create.Entities[i] is FaceProfileSolidSpec390 faceProfile
                            ? CadSolidFaceProfileCreator390.Create(
                                faceProfile, deps.SolidSources[i], tr,
                                new(create.BridgeId, create.DocumentId, faceProfile.ProfileFace.Handle),
                                job.CheckCancellation, warnings)
                        : create.Entities[i] is CurveSolidSpec curveSolid
                            ? CurveSolidCreator.Create(
                                curveSolid, deps.SolidSources[i], tr, job.CheckCancellation, warnings)
                        : create.Entities[i] is SolidBooleanSpec booleanSpec
                            ? SolidCreator.Boolean(
                                booleanSpec, deps.SolidSources[i], tr,
                                (stage, elapsed) => _log.Write(job.Operation, job.OriginalRequestId,
                                    "solid_boolean_checkpoint", elapsed, stage, job.OperationId))
                        : create.Entities[i] is SolidTransformCopySpec transformCopy
                            ? SolidCreator.TransformCopy(transformCopy, deps.SolidSources[i][0], tr)
                        : create.Entities[i] is DrilledSolidCopySpec drilled
                            ? SolidCreator.DrillCopy(drilled, deps.SolidSources[i][0], tr)
                        : create.Entities[i] is SolidFinishingCopySpec finished
                            ? SolidFinisher.Create(finished,
                                (Solid3d)tr.GetObject(deps.SolidSources[i][0], OpenMode.ForRead),
                                new(create.BridgeId, create.DocumentId, finished.SourceHandle),
                                job.CheckCancellation)
                        : create.Entities[i] is MLeaderBlockSpec442 blockMLeader
                            ? CadMLeaderInstance442.Create(
                                blockMLeader, deps.AnnotationStyles[i], state.Document.Database, tr,
                                job.CheckCancellation)
                            : Create(create.Entities[i], deps.Styles[i], deps.AnnotationStyles[i],
                                job.CheckCancellation);
                    // Added right after construction, so finally disposes it even if a later step
                    // throws before it is appended.
                    created.Add(entity);
                    entity.LayerId = deps.Layers[i];
                    // The smooth-polyline fit report is produced before appending and tagged with
                    // index i; it is replaced after append by a fresh verification.
                    if (create.Entities[i] is SmoothPolylineSpec409 smoothSpec) smoothFits.Add(
                        CadSmoothPolylineCreator409.VerifyCreated((Polyline)entity, smoothSpec, i, job.CheckCancellation));
                }
                // Fit reports enlarge the response, so the size limit is checked again with them
                // included, before anything is appended.
                if (smoothFits.Count > 0)
                {
                    var estimatedRefs = created.Select(entity => new EntityRef(create.BridgeId, create.DocumentId,
                        "FFFFFFFFFFFFFFFF")).ToArray();
                    SerializedCapacity357.Check(new CreatedEntities(create.OperationId, "committed", false,
                        estimatedRefs, "not_guaranteed", smoothFits.ToArray(), null), 229376,
                        job.CheckCancellation);
                }
                // Font coverage is checked on the built entities; gaps are reported as warnings,
                // not errors.
                foreach (var entity in created)
                    FontCoverage.RequireEntity(tr, entity, warnings.Add, job.CheckCancellation);
                // writeStarted is set after the last cancellation check before appending.
                // Cancellation polled later in the append loop still ends the job, but with
                // writeStarted already true.
                job.CheckCancellation(); writeStarted = true;
                _log.Write(job.Operation, job.OriginalRequestId, "append_begin", 0, "write_open", job.OperationId);
                // The target space is opened for write only after every validation has passed,
                // just before the appends.
                var space = (BlockTableRecord)tr.GetObject(deps.Model, OpenMode.ForWrite);
                // Tolerance frames and the extended dimension kinds make the whole create not
                // guaranteed. The same warning is added again per tolerance frame below, and
                // Distinct removes the repeat when the receipt is built.
                if (create.Entities.Any(e => e is ToleranceSpec356 or ArcLengthDimensionSpec356 or JoggedRadiusDimensionSpec356))
                {
                    notGuaranteed = true; warnings.Add("Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed.");
                }
                if (create.Entities.Any(e => e is DimensionSpec { Associations: not null }))
                {
                    notGuaranteed = true; warnings.Add("NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.");
                }
                var createdRefs = new EntityRef[created.Count];
                // Each entity is appended and registered with the transaction first; then, with
                // the entity in the database, dimensions recompute their block and type-specific
                // verifiers compare the result with the spec.
                for (var i = 0; i < created.Count; i++) { job.CheckCancellation(); space.AppendEntity(created[i]); tr.AddNewlyCreatedDBObject(created[i], true);
                    if (created[i] is Dimension geometricDimension) geometricDimension.RecomputeDimensionBlock(true);
                    if (create.Entities[i] is AngularDimensionSpec or OrdinateDimensionSpec)
                        CadAngularOrdinateCreator.Verify(
                            (Dimension)created[i], create.Entities[i], deps.Styles[i]);
                    if (create.Entities[i] is ArcLengthDimensionSpec356 or JoggedRadiusDimensionSpec356)
                        CadExtendedDimensions356.VerifyCreated(
                            (Dimension)created[i], create.Entities[i], deps.Styles[i], job.CheckCancellation);
                    if (create.Entities[i] is ToleranceSpec356 toleranceSpec)
                    {
                        CadToleranceFrame356.VerifyCreated(
                            (FeatureControlFrame)created[i], toleranceSpec, deps.Styles[i],
                            job.CheckCancellation);
                        warnings.Add("Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed.");
                        notGuaranteed = true;
                    }
                    // Association completion returns a delegate that is queued, not run, so it
                    // executes only after Commit and transaction disposal.
                    if (create.Entities[i] is DimensionSpec dimensionSpec && dimensionSpec.Associations != null)
                        createdAssociationChecks.Add(CadDimensionAssociationWriter385.CompleteCreation(
                            (Dimension)created[i], dimensionSpec, state.Document.Database, tr,
                            job.CheckCancellation));
                    AnnotationCreator.Complete(created[i], create.Entities[i]);
                    // The associative boundary found by Resolve is attached now that the hatch is
                    // in the database.
                    if (deps.HatchBoundaries[i] is { } boundary)
                        CadAssociativeHatch.Complete((Hatch)created[i], boundary, tr,
                            job.CheckCancellation);
                    if (create.Entities[i] is MLeaderBlockSpec442 blockMLeader)
                    {
                        CadMLeaderInstance442.VerifyCreated(
                            (MLeader)created[i], blockMLeader, state.Document.Database, tr,
                            job.CheckCancellation);
                        warnings.Add("NATIVE_MLEADER_INSTANCE: The retained native callout content/layout was changed. Arrow targets and actual branches remain; native text/block/dogleg layout may reflow. Read geometry.instance_editing and inspect the useful callout. No source association is created. Native Undo/recovery is not guaranteed.");
                        notGuaranteed = true;
                    }
                    if (created[i] is MText mtextEntity &&
                        create.Entities[i] is MTextSpec mtextSpec)
                        CadMTextCreator.Verify(mtextEntity, mtextSpec, deps.Styles[i]);
                    // The pre-append fit report for this index is replaced with one taken from the
                    // appended polyline. FindIndex finds an entry because the construction loop
                    // added one for every smooth spec.
                    if (create.Entities[i] is SmoothPolylineSpec409 smoothSpec)
                        smoothFits[smoothFits.FindIndex(report => report.entity_index == i)] = CadSmoothPolylineCreator409.VerifyCreated((Polyline)created[i], smoothSpec, i, job.CheckCancellation);
                    if (create.Entities[i] is PointSpec408 pointSpec)
                        CadPointEditor408.VerifyCreated((DBPoint)created[i], pointSpec, job.CheckCancellation);
                    if (create.Entities[i] is ResolvedNativeSnapLineSpec nativeSnapLine)
                        CadNativeCurveSnap.VerifyLine((Line)created[i], nativeSnapLine);
                    if (create.Entities[i] is ConstructionCurve443 construction)
                        CadConstructionCurve443.VerifyCreated(created[i], construction,
                            job.CheckCancellation);
                    if (create.Entities[i] is FitSplineSpec408 freeformSpec)
                        CadFitSplineCreator408.VerifyCreated((Spline)created[i], freeformSpec,
                            job.CheckCancellation);
                    if (create.Entities[i] is SpatialFitSplineSpec441 spatialSpline)
                        CadSpatialCurveCreator441.VerifyCreated((Spline)created[i], spatialSpline,
                            job.CheckCancellation);
                    if (create.Entities[i] is Polyline3dSpec441 path3d)
                        CadSpatialCurveCreator441.VerifyCreated((Polyline3d)created[i], path3d,
                            job.CheckCancellation);
                    if (create.Entities[i] is PeriodicFitSplineSpec441 periodicSpline)
                        CadPeriodicFitSplineCreator441.VerifyCreated((Spline)created[i], periodicSpline,
                            job.CheckCancellation);
                    if (create.Entities[i] is EllipseSpec or SplineSpec)
                        CadPlaneCurveGeometry393.VerifyCreated(created[i], create.Entities[i],
                            job.CheckCancellation);
                    // The handle is read after AppendEntity, once the entity belongs to this
                    // database.
                    createdRefs[i] = new(_instance, state.Id, created[i].Handle.ToString()); }
                // The undo label is single_command unless a step raised notGuaranteed; the
                // smooth-fit array is omitted when empty.
                payload = new CreatedEntities(args.OperationId, "committed", false, createdRefs,
                    notGuaranteed ? "not_guaranteed" : "single_command",
                    smoothFits.Count == 0 ? null : smoothFits.ToArray(), null);
            }
            else if (args is ModifyArguments modify)
            {
                // Generic modify: resolve sources, collect risk flags and deferred checks,
                // preview, then apply.
                var resolved = CadModifier.Resolve(modify, state.Document.Database, tr, job.CheckCancellation);
                // Declared before the verification closure and filled after Apply. The closure
                // captures the variables themselves, so it sees the handles that Apply created and
                // erased.
                string[] documentationAdditions = Array.Empty<string>();
                string[] documentationErasures = Array.Empty<string>();
                if (resolved.DocumentedSolids.Count > 0)
                {
                    // Documentation for every handle touched by any operation is captured before
                    // Apply, so the post-commit refresh has a baseline to compare against.
                    var documentation = DirectSolidDocumentation.Capture(state.Document,
                        modify.Operations.SelectMany(op => op.Handles), job.CheckCancellation);
                    // Erased handles that are Solid3d bodies outside the documented set are passed
                    // to the refresh as a separate set.
                    var erasableBodies = modify.Operations.OfType<EraseSpec>()
                        .SelectMany(op => op.Handles).Where(h => !resolved.DocumentedSolids.Contains(h) &&
                        tr.GetObject(resolved.Sources[h], OpenMode.ForRead) is Solid3d)
                        .ToHashSet(StringComparer.Ordinal);
                    notGuaranteed = true;
                    verifyAfterCommit = () => DirectSolidDocumentation.RefreshAndVerify(
                        state.Document, documentation, documentationAdditions,
                        documentationErasures, erasableBodies);
                }
                // Moving, rotating or scaling a block reference that carries attributes makes undo
                // not guaranteed.
                if (resolved.Blocks.Any(pair => pair.Value.Attributes.Length != 0 && modify.Operations.Any(op => op is MoveSpec or RotateSpec or ScaleSpec && op.Handles.Contains(pair.Key))))
                    notGuaranteed = true;
                // Every resolved source is inspected. Associative hatches, construction curves,
                // annotations whose placement changes and any object with persistent reactors each
                // make the write not guaranteed.
                foreach (var handle in resolved.Sources.Values)
                {
                    var native = tr.GetObject(handle, OpenMode.ForRead);
                    if (native is Hatch { Associative: true } || native is Entity { } constructionCurve
                        && CadConstructionCurve443.Is(constructionCurve)) notGuaranteed = true;
                    // Annotation handles are normalized with Validation.NormalizeHandle before
                    // being compared with operation handles, so differently formatted handle
                    // strings still match.
                    if (native is Entity annotation &&
                        (CadAnnotationTransformEditor.Supported(annotation.GetType()) ||
                            CadNativeDimensionBinding357.Supported(annotation)) &&
                        modify.Operations.Any(op => CadAnnotationTransformEditor.Placement(op) &&
                            op.Handles.Contains(NanoCAD.Contracts.Validation.NormalizeHandle(annotation.Handle.ToString()))))
                        notGuaranteed = true;
                    // The reactor id collection is disposed in finally after its count is read,
                    // even if reading the count throws.
                    var reactors = native.GetPersistentReactorIds();
                    try { if (reactors.Count > 0) notGuaranteed = true; }
                    finally { reactors?.Dispose(); }
                }
                // A 2D mirror touching a supported annotation type adds that editor's warnings as
                // well as raising the flag.
                if (modify.Operations.Any(op => op is Mirror2dSpec && op.Handles.Any(h => CadAnnotationMirrorEditor340.Supported(tr.GetObject(resolved.Sources[h], OpenMode.ForRead).GetType()))))
                { notGuaranteed = true; warnings.AddRange(CadAnnotationMirrorEditor340.Warnings()); }
                if (modify.Operations.Any(op => op is ToleranceEdit356))
                {
                    notGuaranteed = true;
                    warnings.Add("Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed.");
                }
                // Preview runs before writeStarted is set, so a failure here leaves writeStarted
                // false.
                CadModifier.Preview(modify, resolved, tr, job.CheckCancellation);
                job.CheckCancellation(); writeStarted = true;
                _log.Write(job.Operation, job.OriginalRequestId, "edit_begin", 0, "write_open", job.OperationId);
                payload = CadModifier.Apply(modify, resolved, tr, created, job, warnings);
                // Plane-curve transforms capture their committed state inside the transaction and
                // verify it after disposal. The new closure runs the earlier verification first,
                // so checks accumulate instead of replacing each other.
                if (modify.Operations.Any(edit => CadPlaneCurveTransforms394.Frame(edit) != null))
                {
                    var planeChecks = CadPlaneCurveTransforms394.CaptureCommitted(
                        modify, (ModifiedEntities)payload, state.Document.Database, tr, job.CheckCancellation);
                    var precedingPlaneVerification = verifyAfterCommit;
                    verifyAfterCommit = () =>
                    {
                        precedingPlaneVerification?.Invoke();
                        CadPlaneCurveTransforms394.VerifyCommitted(
                            planeChecks, state.Document.Database, job.CheckCancellation);
                    };
                }
                // Curve-hatch verification joins the association checks, which sends the receipt
                // down the deferred path after Commit.
                if (resolved.CurveHatches.Any) createdAssociationChecks.Add(() =>
                    resolved.CurveHatches.VerifyCommitted(state.Document.Database, job.CheckCancellation));
                // Transformed tolerance frames are captured and verified in the same chained way,
                // and they force not_guaranteed.
                if (((ModifiedEntities)payload).tolerance_changes is { Length: > 0 } toleranceTransforms)
                {
                    notGuaranteed = true;
                    var toleranceCheck = CadToleranceFrame356.CaptureCommitted(
                        toleranceTransforms, state.Document.Database, tr, job.CheckCancellation);
                    var priorVerification = verifyAfterCommit;
                    verifyAfterCommit = () =>
                    {
                        priorVerification?.Invoke();
                        CadToleranceFrame356.VerifyCommitted(
                            toleranceCheck, state.Document.Database, job.CheckCancellation);
                    };
                }
                // These assignments fill the variables that the documentation closure captured.
                documentationAdditions = ((ModifiedEntities)payload).created.Select(reference => reference.handle).ToArray();
                documentationErasures = ((ModifiedEntities)payload).erased.Select(reference => reference.handle).ToArray();
                // The undo label is rewritten only when a flag was raised; otherwise the label set
                // by Apply stands.
                if (notGuaranteed) payload = (ModifiedEntities)payload with { undo_history = "not_guaranteed" };
            }
            else
            {
                var structure = args as StructureWriteArguments;
                // Any payload other than create or modify has to be a structure write.
                if (structure is null) throw new DomainException("INVALID_ARGUMENT", "Unknown write payload.");
                if (libraryInsert) WriteCheckpoint("reference_structure_resolve_before");
                // Unlike in preflight, resolve warnings are collected here and end up in the
                // receipt.
                var resolvedStructure = CadStructureWriter.Resolve(structure, state.Document.Database, tr,
                    job.CheckCancellation, warnings.Add);
                if (libraryInsert) WriteCheckpoint("reference_structure_resolve_returned");
                // Preview can place constructed objects into styles. Those objects are disposed in
                // finally, with extra checkpoints for library inserts.
                var prepared = CadStructureWriter.Preview(structure, resolvedStructure, tr,
                    state.Document.Database, styles, job.CheckCancellation,
                    WriteCheckpoint);
                // writeStarted is set after the final cancellation check and before Apply.
                job.CheckCancellation(); writeStarted = true;
                _log.Write(job.Operation, job.OriginalRequestId, "structure_edit_begin", 0, "write_open", job.OperationId);
                payload = CadStructureWriter.Apply(structure, resolvedStructure, prepared, tr,
                    state.Document.Database, job, WriteCheckpoint, warnings);
                if (notGuaranteed)
                    payload = (ModifiedStructure)payload with { undo_history = "not_guaranteed" };
                // From here through the new-viewport step, each assignment replaces
                // verifyAfterCommit instead of chaining, so when several sets are non-empty only
                // the last one assigned is checked. The block step below chains onto whichever
                // check remains.
                if (resolvedStructure.ViewportClipping.Count > 0)
                    verifyAfterCommit = () => CadViewportClipping358.VerifyCommitted(
                        resolvedStructure.ViewportClipping, state.Document.Database, job.CheckCancellation);
                if (resolvedStructure.NativeStyleLifecycle.Count > 0)
                    verifyAfterCommit = () => CadNativeStyleLifecycle352.VerifyCommitted(
                        resolvedStructure.NativeStyleLifecycle, state.Document.Database,
                        job.CheckCancellation);
                if (resolvedStructure.Viewports.Count > 0)
                    verifyAfterCommit = () => CadViewportWriter.VerifyCommitted(
                        resolvedStructure.Viewports, prepared.Viewports, state.Document.Database,
                        job.CheckCancellation);
                // The viewport lifecycle check needs the committed change list, so the payload is
                // captured before the closure is built.
                if (resolvedStructure.ViewportLifecycle.Count > 0)
                {
                    var lifecycleResult = (ModifiedStructure)payload;
                    verifyAfterCommit = () => CadViewportLifecycleWriter.VerifyCommitted(
                        resolvedStructure.ViewportLifecycle, prepared.ViewportLifecycle,
                        lifecycleResult.changes, state.Document.Database, job.CheckCancellation);
                }
                // Creating viewports forces not_guaranteed on the structure payload itself,
                // without setting notGuaranteed.
                if (resolvedStructure.NewViewports.Count > 0)
                {
                    var result = (ModifiedStructure)payload;
                    payload = result with { undo_history = "not_guaranteed" };
                    verifyAfterCommit = () => CadViewportCreator.VerifyCommitted(
                        resolvedStructure.NewViewports, result.changes,
                        state.Document.Database, job.CheckCancellation);
                }
                // Block verification wraps whatever check was set before it, so both run.
                if (resolvedStructure.Blocks.Count > 0)
                {
                    var blockResult = (ModifiedStructure)payload;
                    var precedingVerification = verifyAfterCommit;
                    verifyAfterCommit = () =>
                    {
                        precedingVerification?.Invoke();
                        CadBlockWriter.VerifyCommitted(
                            structure, resolvedStructure.Blocks, blockResult.changes,
                            state.Document.Database, job.CheckCancellation);
                    };
                }
            }

            // Receipt warnings start from the collected warnings, then gain rollback, MText-format
            // and pending-verification notices. Distinct later drops repeats, such as a tolerance
            // warning added more than once.
            var receiptWarnings = new List<string>(warnings);
            if (notGuaranteed)
                receiptWarnings.Add("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.");
            // MText format changes carry their own warnings, which are deduplicated ordinally
            // before merging.
            if (payload is ModifiedEntities modifiedEntities && modifiedEntities.mtext_format_changes is { } formatChanges)
                receiptWarnings.AddRange(formatChanges
                    .SelectMany(change => change.warnings ?? Array.Empty<string>())
                    .Distinct(StringComparer.Ordinal));
            if (verifyAfterCommit != null)
                receiptWarnings.Add("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.");
            // The receipt is built before Commit, so nothing learned during Commit can change it.
            var receipt = Result.Ok(job.OriginalRequestId, payload, Context(state),
                receiptWarnings.Distinct(StringComparer.Ordinal).ToArray());
            // commitAttempted is set before Commit runs, so a Commit that throws is still
            // classified as attempted.
            job.BeginCommit(); commitAttempted = true;
            WriteCheckpoint("commit_begin");
            tr.Commit();
            // With deferred association checks the receipt is held unrecorded. Otherwise it is
            // recorded at once and the commit checkpoint is logged.
            if (createdAssociationChecks.Count != 0) associationReceipt = receipt;
            else
            {
                job.RecordCommit(receipt);
                WriteCheckpoint("commit_recorded");
            }
        }
        catch (DomainException ex)
        {
            // Other domain errors leave the flags as they were when the exception was thrown.
            error = ex.Error;
            // After native work starts, a prevalidation failure is safer than
            // falsely asserting first-failure cleanup for partially applied work.
            if (ex.Error.code is "NATIVE_FACE_PROFILE_SOURCE_CHANGED"
                or "NATIVE_PATH_SOURCE_CHANGED" or "BLOCK_DEFINITION_CHANGED"
                or "NATIVE_BLOCK_ATTRIBUTE_SOURCE_CHANGED"
                or "NATIVE_PLANE_TRANSFORM_SOURCE_CHANGED"
                or "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED"
                or "NATIVE_POINT_SOURCE_CHANGED"
                or "NATIVE_HATCH_SOURCE_CHANGED"
                or "NATIVE_CURVE_SOURCE_CHANGED"
                or "NATIVE_CONSTRUCTION_CURVE_SOURCE_CHANGED"
                or "NATIVE_CURVE_SOLID_SOURCE_CHANGED"
                or "NATIVE_SOLID_REPLACEMENT_SOURCE_CHANGED")
            { writeStarted = true; notGuaranteed = true; }
        }
        catch (OperationCanceledException)
        { error = new DomainError("CANCELLED", "Write cancelled before Commit."); }
        catch (Teigha.Runtime.Exception ex)
        {
            // Native rejections keep their ErrorStatus both in the error details and in the
            // checkpoint name.
            error = new DomainError("TRANSACTION_FAILED", "nanoCAD rejected the write operation.", details: new { code = ex.ErrorStatus.ToString() });
            WriteCheckpoint($"native_failure_{ex.ErrorStatus}");
        }
        catch (Exception ex)
        { error = new DomainError("API_EXCEPTION", "Unexpected write failure; see bridge diagnostics.", details: new { type = ex.GetType().Name }); }
        finally
        {
            // The failure checkpoint comes first, then the transaction is disposed. Disposing an
            // uncommitted transaction aborts its changes, and a disposal failure is kept as
            // cleanupError.
            if (error != null) WriteCheckpoint($"failure_{error.code}");
            WriteCheckpoint("transaction_dispose_begin");
            try { tr?.Dispose(); WriteCheckpoint("transaction_disposed"); }
            catch (Exception ex)
            {
                cleanupError = ex; WriteCheckpoint("transaction_dispose_failed_" + CleanupCode(ex));
            }
            // Each created object gets its own dispose attempt. The first failure is kept and
            // later ones are ignored, so one failure does not stop the rest.
            foreach (var entity in created)
            {
                try { entity.Dispose(); }
                catch (Exception ex) { cleanupError ??= ex; }
            }
            foreach (var style in styles)
            {
                // For library inserts, objects whose exact type is RasterImageDef, RasterImage or
                // BlockReference are logged before and after disposal; other objects are disposed
                // without checkpoints.
                var checkpoint = libraryInsert
                    ? style.GetType() == typeof(RasterImageDef)
                        ? "reference_owned_raster_definition_dispose"
                    : style.GetType() == typeof(RasterImage)
                        ? "reference_owned_raster_image_dispose"
                    : style.GetType() == typeof(BlockReference)
                        ? "reference_owned_block_reference_dispose" : null
                    : null;
                try
                {
                    if (checkpoint is not null) WriteCheckpoint(checkpoint + "_before");
                    style.Dispose();
                    if (checkpoint is not null) WriteCheckpoint(checkpoint + "_returned");
                }
                catch (Exception ex) { cleanupError ??= ex; }
            }
            // The final checkpoint names the first cleanup failure, using the same naming as the
            // dispose checkpoint.
            WriteCheckpoint(cleanupError == null ? "cleanup_complete" : "cleanup_failed_" + CleanupCode(cleanupError));
        }

        // Deferred path, taken only when Commit ran with association checks queued and nothing
        // failed. The delegate runs the post-commit verification, then each association check,
        // removes the pending notice and records the result. The method returns whatever Defer
        // returns.
        if (associationReceipt is not null && error == null && cleanupError == null)
            return NativePostCommandVerification422.Defer(job, () =>
            {
                verifyAfterCommit?.Invoke();
                foreach (var check in createdAssociationChecks) check();
                var stillOpen = associationReceipt with { warnings =
                    associationReceipt.warnings.Where(w => w !=
                        "POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.").ToArray() };
                job.RecordCommit(stillOpen); return stillOpen;
            }, null);
        // A recorded result here means Commit succeeded. A commit with queued association checks
        // that hit a cleanup error has no recorded result and falls through to the error report.
        var committedResult = job.CommittedResult;
        if (committedResult is not null)
        {
            var resultWarnings = committedResult.warnings.ToList();
            // A cleanup failure adds its own notice, keeps the pending notice and skips
            // verification.
            if (cleanupError != null)
                resultWarnings.Add("POST_COMMIT_CLEANUP_FAILED: Commit returned; independently inspect the returned handles.");
            else if (verifyAfterCommit != null)
            {
                // Verification runs now, after the transaction has been disposed. Success drops
                // the pending notice. Failure swaps it for a failure notice naming the error code
                // or exception type, and the result still reports the commit.
                try
                {
                    verifyAfterCommit();
                    resultWarnings.Remove("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.");
                }
                catch (Exception ex)
                {
                    resultWarnings.Remove("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.");
                    resultWarnings.Add("POST_COMMIT_VERIFICATION_FAILED: Objects were committed, but their final state could not be verified. Do not create duplicates or assume rollback; inspect returned handles. " +
                        (ex is DomainException d ? d.Error.code : ex.GetType().Name));
                    WriteCheckpoint("post_commit_verification_failed");
                }
            }
            return committedResult with { warnings = resultWarnings.ToArray() };
        }
        // With no committed result, the failure is classified. An unknown outcome overrides the
        // code and message and reports status unknown. Otherwise the status is rolled_back if
        // native work had started and not_started if not. Details carry the original error, the
        // cleanup exception type and whether rollback could be verified.
        var outcomeUnknown = WriteRecovery.UnknownFailure(writeStarted, commitAttempted,
            cleanupError != null, notGuaranteed);
        return job.Error(outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : error?.code ?? "API_EXCEPTION",
            outcomeUnknown
                ? "Final state is not proven. Rollback may be unavailable and partial changes may remain. Do not retry with a new operation_id."
                : error?.message ?? "Write did not complete.",
            outcomeUnknown ? "unknown" : writeStarted ? "rolled_back" : "not_started",
            context,
            new { preflight_error = error, cleanup_error = cleanupError?.GetType().Name, verified_rollback = !notGuaranteed });
    }
}
