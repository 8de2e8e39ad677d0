/*
 * Serves read-only requests against the active nanoCAD drawing. Execute checks the thread, the
 * host window, the busy state and the requested document, then opens one read transaction and
 * dispatches the operation to a reader. It then re-checks revision, selection, response size and
 * document identity before returning a Result. Paged reads go through ReadPage, which feeds entity
 * handles into HandlePages stores that are kept on this instance between calls and keyed by
 * document id, revision and a filter key. Inspect reads a batch of handles one by one and records
 * each handle's failure separately. Exceptions become failed Results, and each request that
 * reaches the end of Execute is logged with its elapsed time and transaction stage.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
namespace NanoCADBridge;

/// <summary>
/// The two page stores are fields of this instance, so a cursor returned by one call can be
/// resolved by a later call on the same reader.
/// </summary>
internal sealed class CadReader
{
    private readonly string _instance;
    private readonly DocumentRegistry _documents;
    private readonly JsonLog _log;
    private readonly StructureReader _structure;
    /// <summary>
    /// Cursor store for full query_objects and get_selection pages; the second constructor argument
    /// is given each encoded item's Length.
    /// </summary>
    private readonly HandlePages<EncodedPageItem> _snapshots = new(null, item => item.Length);
    /// <summary>
    /// Cursor store for summary_only pages, holding only the fields the aggregate needs instead of
    /// full encoded summaries.
    /// </summary>
    private readonly HandlePages<SummaryItem> _summaryPages = new();
    /// <summary>
    /// Captured when the reader is constructed, so Execute accepts calls only on the thread that
    /// created this reader.
    /// </summary>
    private readonly int _uiThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Per-entity values kept for summary_only aggregation: type, layer name, read bounds and the
    /// body-name match source.
    /// </summary>
    private sealed record SummaryItem(string Type, string Layer, QueryEnvelope? Bounds, string? NameMatchSource);

    public CadReader(string instance, DocumentRegistry documents, JsonLog log)
    {
        // The structure reader is created once per bridge instance and reused by get_structure and
        // inspect_block.
        _instance = instance; _documents = documents; _log = log; _structure = new StructureReader(instance);
    }

    /// <summary>
    /// Runs one read request end to end and turns domain, cancellation, Teigha and other exceptions
    /// into Result.Fail, adding point-cloud diagnostics when that scope exists. stage records how
    /// far the transaction got and is written to the final log entry.
    /// </summary>
    public Result Execute(Request request, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew(); ReadContext? context = null; string stage = "not_started";
        Result result;
        PointCloudReadScope402? pointCloudScope = null;
        try
        {
            // Native reads run only on the captured thread; a call from any other thread is
            // rejected instead of marshalled.
            if (Environment.CurrentManagedThreadId != _uiThread)
                throw new DomainException("UI_THREAD_MISMATCH", "Native reads must execute on the bridge initialization thread.", false);
            cancellationToken.ThrowIfCancellationRequested();
            // The capture operations return before argument validation and host checks; these
            // early returns, like the one for get_documents, skip the closing log entry.
            if (request.operation == "internal_capture_drawing_layout")
                return OffscreenDrawingCapture.Read(request, _instance, _documents, cancellationToken);
            if (request.operation == "internal_capture_viewport_target")
                return DesktopCaptureBridge.ReadViewportTarget(request, _documents);
            // Arguments are parsed before the get_documents branch so they are validated too,
            // while get_documents itself needs neither the main window nor an active drawing.
            var args = Validation.Parse(request.operation, request.arguments);
            if (request.operation == "get_documents") return new CadDocuments(_instance, _documents).List(request, cancellationToken);
            // The window check comes first because a modal dialog makes reads impossible;
            // HOST_BUSY is marked retryable.
            if (!HostReadGate.IsWindowAvailable()) throw new DomainException("HOST_BUSY", "The nanoCAD main window is unavailable or disabled by a modal dialog.", true);
            _log.Write(request.operation, request.requestId, "active_document_before", 0L);
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) throw new DomainException("NO_DOCUMENT", "No active drawing is open.", false);
            if (HostReadGate.IsBusy(document)) throw new DomainException("HOST_BUSY", "The document is busy; finish the current command.", true);
            var state = _documents.Get(document);
            // A caller-pinned document must be the active one; the code tells a document still
            // open but inactive apart from one that has closed.
            if (args.DocumentId is not null && args.DocumentId != state.Id) throw new DomainException(_documents.IsOpen(args.DocumentId) ? "DOCUMENT_NOT_ACTIVE" : "DOCUMENT_CLOSED", "The requested document is not the active open document. Obtain get_document again.", false);
            // Only analyze_point_cloud gets a verification scope; the using declaration disposes
            // it whenever the try block exits.
            pointCloudScope = request.operation == "analyze_point_cloud" ? new PointCloudReadScope402(state) : null;
            using var pointCloudScopeOwner = pointCloudScope;
            _log.Write(request.operation, request.requestId, "read_transaction_before", 0L);
            // An open-close transaction replaces the regular one for get_model_variables, for
            // inspect_model_history with deletion ids or a support recovery preview, and for
            // inspect_objects with erase assessment.
            bool modelHistoryRequiresOpenClose = request.operation == "get_model_variables" ||
                (request.operation == "inspect_model_history" &&
                 (args.ModelFeatureDeletionIds?.Length > 0 ||
                  args.SupportRecoveryPreview is not null));
            bool pointGeometryRequiresOpenClose = request.operation == "inspect_objects" &&
                args.EraseAssessment;
            bool requiresOpenClose = modelHistoryRequiresOpenClose ||
                pointGeometryRequiresOpenClose;
            using var transaction = requiresOpenClose
                ? document.Database.TransactionManager.StartOpenCloseTransaction()
                : document.Database.TransactionManager.StartTransaction();
            stage = "opened_for_read";
            // Both revisions are taken before the read so any change made while the reader runs
            // can be detected afterwards.
            var revision = state.Revision; var selectionRevision = state.SelectionRevision;
            context = new ReadContext(_instance, state.Id, revision, DateTime.UtcNow.ToString("O"));
            // expected_revision pins the read: for example, if the caller sent 5 and the state is
            // at 6, the read fails as retryable STALE_DOCUMENT before any reader runs.
            var expectedRevision = args.ExpectedRevision;
            if (expectedRevision is not null && expectedRevision != revision)
                throw new DomainException("STALE_DOCUMENT", "The document changed since expected_revision.", true);
            var database = document.Database;
            // The model space record id is resolved once and passed to every reader that
            // distinguishes model from paper content.
            var modelId = ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            _log.Write(request.operation, request.requestId, "read_operation_before", 0L);
            // Each operation maps to one reader that shares this transaction. analyze_geometry and
            // both point-cloud operations re-parse the raw arguments with their own validators.
            var data = request.operation switch
            {
                "get_document" => DocumentInfo(args, state, modelId),
                "query_objects" or "get_selection" => ReadPage(request.operation, args, state, transaction, modelId, cancellationToken),
                "inspect_objects" => Inspect(args, state, transaction, modelId, cancellationToken),
                "analyze_geometry" => GeometryAnalyzer.Read(GeometryAnalysisValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                "inspect_model_history" => ModelHistoryReader.Read(args, state, transaction, modelId, _instance, cancellationToken, includeProfileEditing: true),
                "get_model_variables" => ModelVariablesReader.Read(args, state, transaction, modelId, _instance, cancellationToken),
                "inspect_sketch_constraints" => SketchConstraintsReader.Read(args, state, transaction, modelId, _instance, cancellationToken),
                "inspect_constraints" => DocumentConstraintsReader.Read(args, state, transaction, modelId, _instance, cancellationToken),
                "get_drawing_views" => DrawingViewsReader.Read(args, state, transaction, _instance, cancellationToken),
                "inspect_solid_topology" => SolidTopologyReader.Read(args, state, transaction, modelId, _instance, cancellationToken),
                "inspect_point_cloud" => PointCloudReader.Read(PointCloudInspectValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                "analyze_point_cloud" => PointCloudAnalysisReader.Read(PointCloudAnalysisValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                "get_structure" => _structure.Read(args, state, transaction, cancellationToken),
                "inspect_block" => _structure.Inspect(args, state, transaction, modelId, cancellationToken),
                _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported read operation.", false)
            };
            // A revision change during the read means the data may mix old and new states. For
            // example, a read that starts at revision 7 and finds 8 fails as STALE_DOCUMENT, and
            // get_selection also fails if the selection revision moved.
            cancellationToken.ThrowIfCancellationRequested();
            if (state.Revision != revision) throw new DomainException("STALE_DOCUMENT", "Document invalidated during the read.", true);
            if (request.operation == "get_selection" && state.SelectionRevision != selectionRevision)
                throw new DomainException("STALE_SELECTION", "Selection invalidated during the read.", true);
            var warnings = Array.Empty<string>();
            // Constraint history readers can wrap their data together with warnings; unwrapping
            // lets those warnings reach Result.Ok.
            if (data is ModelSketchConstraintObservation353.HistoryOutcome outcome)
            {
                data = outcome.Data;
                warnings = outcome.Warnings;
            }
            result = Result.Ok(request.requestId, data, context, warnings);
            // The whole serialized result, envelope included, must fit in 245,760 bytes (240 KiB);
            // it is serialized here only to measure it.
            if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245_760)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Read exceeds the response budget; request fewer handles or a smaller page.", false);
            // The transaction is disposed without commit, inside a named point-cloud stage, so the
            // checks below run after it has ended.
            using (PointCloudReadScope402.Stage("read_transaction_dispose")) transaction.Dispose();
            stage = requiresOpenClose
                ? "disposed_open_close_no_commit"
                : "disposed_no_commit";
            // The document can close or lose focus while the transaction is disposed, so identity
            // and revision are checked once more.
            if (!_documents.IsOpen(state.Id)) throw new DomainException("DOCUMENT_CLOSED", "The document closed during the read.", false);
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document)) throw new DomainException("DOCUMENT_NOT_ACTIVE", "The active document changed during the read.", false);
            if (state.Revision != context.revision) throw new DomainException("STALE_DOCUMENT", "The document changed while the read transaction was disposed.", true);
            // The point-cloud source is verified only after the transaction, so the same document
            // checks are repeated, the status is attached to the data, the size is measured again,
            // and Accept runs only after all of these pass.
            if (pointCloudScope is not null)
            {
                pointCloudScope.VerifyAfterTransaction(_instance, cancellationToken);
                if (!_documents.IsOpen(state.Id)) throw new DomainException("DOCUMENT_CLOSED", "The document closed during point-source verification.", false);
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document)) throw new DomainException("DOCUMENT_NOT_ACTIVE", "The active document changed during point-source verification.", false);
                if (state.Revision != context.revision) throw new DomainException("STALE_DOCUMENT", "Document changed during point-source verification.", true);
                result = Result.Ok(request.requestId, pointCloudScope.AttachStatus(result.data), context, result.warnings);
                if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245_760)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Point read diagnostics exceed the response budget; request a smaller page.", false);
                cancellationToken.ThrowIfCancellationRequested();
                pointCloudScope.Accept();
            }
            // Native face and edge data is read after the transaction has been disposed, and it
            // replaces the result built above.
            if (request.operation == "inspect_solid_topology" &&
                (args?.FaceQuery?.DirectBrep == true ||
                 args?.EdgeQuery?.DirectBrep == true ||
                 args?.IncludeNativeModelFaces == true ||
                 args?.IncludeNativeModelEdges == true))
            {
                // Only the first handle is used. It is parsed as hexadecimal (for example "2A3"
                // gives 675) and resolved again, because the body may have been erased since the
                // transaction ended.
                var entityHandle = long.Parse(args.Handles[0], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture);
                if (!document.Database.TryGetObjectId(new Handle(entityHandle), out var entityId) ||
                    entityId.IsNull || !entityId.IsValid || entityId.IsErased)
                    throw new DomainException("OBJECT_NOT_FOUND",
                        "Model body changed before native face inspection.", false);
                // The trace is scoped to this native read, and its snapshot is attached if the
                // revision moves.
                using var topologyTrace = new NativeTopologyReadTrace362(state);
                // A direct face query takes precedence over an edge query; with neither, native
                // faces and/or edges are merged into the data already read.
                var attached = args?.FaceQuery is { } directQuery
                    ? ModelFaceReader.Capture(entityId, state, _instance,
                        cancellationToken, query: directQuery)
                    : args?.EdgeQuery is { } boundaryQuery
                    ? ModelEdgeReader.BoundaryPage(entityId, state, _instance, cancellationToken, boundaryQuery)
                    : SolidTopologyReader.AttachNativeFaces(result.data, entityId, state,
                        _instance, cancellationToken, args?.IncludeNativeModelFaces == true,
                        args?.IncludeNativeModelEdges == true);
                cancellationToken.ThrowIfCancellationRequested();
                if (state.Revision != context.revision)
                    throw new DomainException("STALE_DOCUMENT",
                        "Document changed during native face inspection.", true, topologyTrace.Snapshot());
                // Warnings from the transaction-phase read are not carried into this replacement
                // result.
                result = Result.Ok(request.requestId, attached, context, Array.Empty<string>());
                if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245_760)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED",
                        "Native topology exceeds the response budget.", false);
            }
        }
        catch (DomainException error)
        {
            // For point-cloud reads the original details are nested beside a diagnostics snapshot
            // instead of being replaced by it.
            var errorToReport = pointCloudScope is null
                ? error.Error
                : error.Error with
                {
                    details = new
                    {
                        error.Error.details,
                        diagnostics = pointCloudScope.Snapshot()
                    }
                };
            result = Result.Fail(request.requestId, errorToReport, context);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any point discards partial data; only the point-cloud snapshot, if
            // any, is returned.
            result = Result.Fail(request.requestId, new DomainError("CANCELLED", "Read cancelled; late results discarded.", false, pointCloudScope?.Snapshot()), context);
        }
        catch (Teigha.Runtime.Exception exception)
        {
            // Teigha errors are classified by the text of their ErrorStatus name: a name
            // containing "Lock" becomes DOCUMENT_LOCKED and anything else TRANSACTION_FAILED, both
            // marked retryable.
            var status = exception.ErrorStatus.ToString();
            result = Result.Fail(request.requestId,
                new DomainError(status.Contains("Lock", StringComparison.OrdinalIgnoreCase) ? "DOCUMENT_LOCKED" : "TRANSACTION_FAILED",
                    "nanoCAD could not complete the read transaction.", true,
                    pointCloudScope is null ? new { status } : new { status, diagnostics = pointCloudScope.Snapshot() }),
                context);
        }
        catch (System.Exception exception)
        {
            // Only the exception's type name is reported, never its message.
            result = Result.Fail(request.requestId, new DomainError("API_EXCEPTION", "Unexpected native read/serialization failure.", false,
                pointCloudScope is null ? new { type = exception.GetType().Name } : new { type = exception.GetType().Name, diagnostics = pointCloudScope.Snapshot() }), context);
        }
        // A stage still at opened_for_read means an error came after the transaction opened but
        // before the explicit dispose, and the using declaration disposed it on exit.
        if (stage == "opened_for_read") stage = "disposed_after_error";
        _log.Write(request.operation, request.requestId, result.success ? "ok" : result.error.code, watch.ElapsedMilliseconds,
            stage);
        return result;
    }

    /// <summary>
    /// Builds the get_document payload from document and database properties. path is null for an
    /// unnamed drawing, active_space is "paper" whenever the current space is not model space, and
    /// view fields are added only when include_view is set.
    /// </summary>
    private object DocumentInfo(Arguments args, DocumentState state, ObjectId modelId)
    {
        var document = state.Document; var database = document.Database;
        var value = new Dictionary<string, object?>
        {
            ["document_id"] = state.Id, ["name"] = Path.GetFileName(document.Name),
            ["path"] = document.IsNamedDrawing ? document.Name : null,
            ["is_named"] = document.IsNamedDrawing, ["is_read_only"] = document.IsReadOnly,
            ["units"] = new { name = database.Insunits.ToString(), value = (int)database.Insunits },
            ["active_space"] = database.CurrentSpaceId == modelId ? "model" : "paper",
            ["revision"] = state.Revision, ["fingerprint_guid"] = database.FingerprintGuid
        };
        if (args.IncludeView)
        {
            var viewState = CameraViewReader.Read(_instance, state);
            value["view"] = viewState.view;
            value["view_unavailable_reason"] = viewState.view_unavailable_reason;
            value["render_camera"] = viewState.render_camera;
        }
        return value;
    }

    /// <summary>
    /// Serves query_objects and get_selection as paged reads. Handles yields candidate handles,
    /// Prepare filters one handle, and NextPage or NextSummary turns a survivor into a stored item;
    /// these are passed with the 200 ms Budget to the matching HandlePages store.
    /// </summary>
    private object ReadPage(string operation, Arguments args, DocumentState state,
        Transaction transaction, ObjectId modelId, CancellationToken cancellationToken)
    {
        var selection = operation == "get_selection";
        // Paper space applies only to query_objects; get_selection keeps modelId here, because its
        // handles come from the implied selection.
        var queryOwner = !selection && args.ReadSpace == "paper"
            ? CadWriteSpace.Resolve(state.Document.Database, transaction, "paper")
            : modelId;
        if (selection) HostReadGate.RequireImpliedSelection();
        // Only selection reads pass a selection revision to the store; query pages pass null.
        var selectionBasis = selection ? state.SelectionRevision : null;
        Stopwatch watch = Stopwatch.StartNew();
        // These counters are local to one call, so on a cursor continuation they reflect only the
        // entities examined in that call.
        int unavailableBounds = 0;
        int unavailableBodyNames = 0;
        var bodyNames = new CadModelBodyNames();

        // The iterator is lazy and is passed only to First, so cursor calls never enumerate the
        // drawing again.
        IEnumerable<ulong> Handles()
        {
            if (selection)
            {
                var result = state.Document.Editor.SelectImplied();
                // A cancelled prompt result is treated as an empty selection rather than as an
                // error.
                if (result.Status == PromptStatus.Cancel) yield break;
                if (result.Status != PromptStatus.OK || result.Value is null) throw new DomainException("OBJECT_READ_FAILED", "Implied selection could not be read.", false);
                foreach (ObjectId id in result.Value.GetObjectIds())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (id.IsNull || !id.IsValid) throw new DomainException("OBJECT_READ_FAILED", "Invalid enumerated identity.", false);
                    // Erased entities are skipped silently, while an invalid id aborts the whole
                    // read.
                    if (!id.IsErased && !id.IsEffectivelyErased) yield return (ulong)id.Handle.Value;
                }
            }
            else
            {
                var owner = (BlockTableRecord)transaction.GetObject(queryOwner, OpenMode.ForRead);
                foreach (ObjectId id in owner.Cast<ObjectId>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (id.IsNull || !id.IsValid) throw new DomainException("OBJECT_READ_FAILED", "Invalid enumerated identity.", false);
                    if (!id.IsErased && !id.IsEffectivelyErased) yield return (ulong)id.Handle.Value;
                }
            }
            // This runs only after the last handle, so the budget counts from the end of
            // enumeration; in cursor calls the watch runs from the start of the method.
            watch.Restart();
        }

        (Entity Entity, EntitySummary Summary)? Prepare(ulong handle)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectId id;
            // Handles may come from an enumeration in an earlier call, so a missing or erased
            // object means the drawing changed and is reported as retryable STALE_DOCUMENT.
            if (!state.Document.Database.TryGetObjectId(new Handle(unchecked((long)handle)), out id) || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("STALE_DOCUMENT", "An indexed object is no longer available.", true);
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                throw new DomainException("OBJECT_READ_FAILED", "Indexed identity is not an entity.", false);
            // An owner other than model space counts as paper space only when it is a layout block
            // record.
            var inPaperSpace = entity.OwnerId != modelId &&
                transaction.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true };
            EntitySummary s = EntityAdapter.Summary(entity, modelId, _instance, state.Id, inPaperSpace);
            // Returning null drops the entity from the page. Types compare exactly and layer names
            // case-insensitively.
            if (args.Types is not null && !args.Types.Contains(s.type)) return null;
            if (args.Layers is not null && !args.Layers.Contains(s.layer.name, StringComparer.OrdinalIgnoreCase)) return null;
            if (!CadTargetedRead407.MatchBlock(entity, args.QueryBlock, transaction, () => cancellationToken.ThrowIfCancellationRequested())) return null;
            if (!CadTargetedRead407.MatchText(entity, args.QueryText, () => cancellationToken.ThrowIfCancellationRequested())) return null;
            // Body names are resolved for full pages or when filtering by body name, and skipped
            // for plain summary_only reads.
            if (!args.SummaryOnly || args.BodyName is not null)
                s = bodyNames.Observe(entity, s, transaction, () => cancellationToken.ThrowIfCancellationRequested());
            if (args.BodyName is not null)
            {
                var source = s.BodyNameMatchSource(args.BodyName);
                if (source is null)
                {
                    // Only model-space solids with no body name at all count as unavailable; other
                    // non-matches are ordinary misses.
                    if (entity is Solid3d && entity.OwnerId == modelId && s.body_name is null)
                        unavailableBodyNames++;
                    return null;
                }
                s = s with { body_name_match_source = source };
            }
            return (entity, s);
        }

        EncodedPageItem? NextPage(ulong handle)
        {
            var prepared = Prepare(handle);
            if (prepared is null) return null;
            // Bounds are filtered here rather than in Prepare, so summary_only reads keep every
            // entity and pass the query bounds to the aggregate instead.
            if (!CadTargetedRead407.MatchBounds(prepared.Value.Entity, args.QueryBounds, () => cancellationToken.ThrowIfCancellationRequested(), out var boundsUnavailable))
            {
                if (boundsUnavailable) unavailableBounds++;
                return null;
            }
            return EncodedPageItem.From(prepared.Value.Summary);
        }

        object Finish(HandlePages<EncodedPageItem>.Page page)
        {
            // With no targeted filter, the page is returned unchanged; otherwise the same fields
            // are copied and a match_semantics block is added.
            if (args.QueryBounds is null && args.QueryText is null && args.QueryBlock is null && args.BodyName is null) return page;
            return new
            {
                items = page.items,
                total_count = page.total_count,
                returned_count = page.returned_count,
                complete = page.complete,
                next_cursor = page.next_cursor,
                selection_revision = page.selection_revision,
                match_semantics = CadTargetedRead407.Semantics(args, unavailableBounds, unavailableBodyNames)
            };
        }
        // The page budget is spent once 200 ms have elapsed on the watch.
        bool Budget() => watch.ElapsedMilliseconds >= 200;
        bool cursor = args.Cursor is not null;
        // summary_only uses its own store and always a null selection basis, then folds the stored
        // items into aggregate counts instead of returning them.
        if (args.SummaryOnly)
        {
            var p = cursor
                ? _summaryPages.Next(args.Cursor, state.Id, state.Revision,
                    null, args.FilterKey(operation), args.PageSize,
                    NextSummary, Budget)
                : _summaryPages.First(state.Id, state.Revision,
                    null, args.FilterKey(operation), Handles(), args.PageSize,
                    NextSummary, Budget);
            var summary = new QuerySummary();
            foreach (var (type, layer, bounds, nameSource) in p.items)
                summary.Add(type, layer, bounds, args.QueryBounds, nameSource);
            // The body-name unavailable count is reported only when a body_name filter was given;
            // otherwise null is passed.
            return summary.Result(args.ReadSpace, p.next_cursor, cursor,
                args.BodyName is null ? null : unavailableBodyNames);
        }
        // Continuation pages never call Handles(); the cursor names the stored state to resume.
        if (cursor)
            return Finish(_snapshots.Next(args.Cursor, state.Id, state.Revision,
                selectionBasis, args.FilterKey(operation), args.PageSize, NextPage, Budget));
        return Finish(_snapshots.First(state.Id, state.Revision,
            selectionBasis, args.FilterKey(operation), Handles(), args.PageSize,
            NextPage, Budget));

        // Reads bounds for every surviving entity and stores them with the type, layer and match
        // source; query bounds are applied only later, in QuerySummary.Add.
        SummaryItem? NextSummary(ulong handle)
        {
            var prepared = Prepare(handle);
            if (prepared is null) return null;
            return new SummaryItem(prepared.Value.Summary.type,
                prepared.Value.Summary.layer.name,
                CadTargetedRead407.ReadBounds(prepared.Value.Entity, () => cancellationToken.ThrowIfCancellationRequested()),
                prepared.Value.Summary.body_name_match_source);
        }
    }

    /// <summary>
    /// Reads each requested handle in order into its own item result, so one bad handle does not
    /// fail the batch. A running byte total limits the response, and an optional erase assessment
    /// is appended at the end.
    /// </summary>
    private object Inspect(Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, CancellationToken cancellationToken)
    {
        List<object> items = new(); var bodyNames = new CadModelBodyNames();
        // The dependency reader is built only when drawing_dependencies is among the requested
        // sections.
        var dependencies = args.DetailSections?.Contains("drawing_dependencies", StringComparer.Ordinal) ?? false
            ? new CadDrawingDependencies(transaction, cancellationToken.ThrowIfCancellationRequested) : null;
        // bytes starts at 4096 to leave room for the envelope around the items.
        int errorCount = 0, bytes = 4096;
        foreach (var handleText in args.Handles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A parse failure here is neither a DomainException nor a Teigha error, so it
                // escapes the per-item catches and fails the whole request.
                ulong raw = ulong.Parse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (!state.Document.Database.TryGetObjectId(new Handle(unchecked((long)raw)), out var id) || id.IsNull || !id.IsValid)
                    throw new DomainException("OBJECT_NOT_FOUND", "Handle was not found in this document.", false);
                if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "The entity has been erased.", false);
                if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) throw new DomainException("OUT_OF_SCOPE", "The handle does not identify an entity.", false);
                var inPaperSpace = entity.OwnerId != modelId &&
                    transaction.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true };
                var summary = EntityAdapter.Summary(entity, modelId, _instance, state.Id, inPaperSpace);
                // The summary is enriched before the scope check, so the OUT_OF_SCOPE detail
                // carries the full entity summary.
                summary = bodyNames.Observe(entity, summary, transaction,
                    () => cancellationToken.ThrowIfCancellationRequested());
                // Entities owned by model space or by a layout pass; anything nested in another
                // block is rejected.
                if (entity.OwnerId != modelId && !inPaperSpace) throw new DomainException("OUT_OF_SCOPE", "Only top-level Model or paper-layout entities can be inspected; nested block content uses inspect_block.", false, new { entity = summary });
                // A null section list means full detail, which includes geometry. An empty list
                // requests identity only, so unknown and point-cloud types can still be read.
                var geometryRequested = args.DetailSections is null ||
                    args.DetailSections.Contains("geometry", StringComparer.Ordinal) ||
                    args.DetailSections.Contains("editing", StringComparer.Ordinal);
                if (summary.type == nameof(QueryType.Unknown) && geometryRequested)
                    throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Geometry for this type is not supported; sections:[] can still read its identity and owner.", false, new { entity = summary });
                if (summary.type == nameof(QueryType.PointCloud) && geometryRequested)
                    throw new DomainException("SPECIALIZED_READER_REQUIRED", "Use inspect_point_cloud for metadata/features or analyze_point_cloud for points, sections and measurements.", false, new { entity = summary });
                // An explicit section list yields a compact dictionary; without one, the full
                // detail is built, including text-editing data.
                if (args.DetailSections is { } sections)
                {
                    var compact = CadTargetedRead407.Compact(entity, summary, sections, cancellationToken);
                    if (dependencies is not null) compact.Add("drawing_dependencies", dependencies.Read(entity));
                    if (geometryRequested)
                        CadDynamicBlockObservation.Compact(compact, entity, transaction,
                            _instance, state.Id, cancellationToken.ThrowIfCancellationRequested);
                    items.Add(new { handle = handleText, success = true, entity = compact, error = (DomainError?)null });
                }
                else
                {
                    var detail = EntityAdapter.Detail(entity, summary, cancellationToken, includeTextEditing: true);
                    detail = CadDynamicBlockObservation.Detail(detail, entity, transaction,
                        _instance, state.Id, cancellationToken.ThrowIfCancellationRequested);
                    items.Add(new ItemResult(handleText, true, detail, null));
                }
            }
            catch (DomainException error)
            {
                errorCount++;
                items.Add(new ItemResult(handleText, false, null, error.Error));
            }
            catch (Teigha.Runtime.Exception exception) when (!exception.ErrorStatus.ToString().Contains("Lock", StringComparison.OrdinalIgnoreCase))
            {
                errorCount++;
                items.Add(new ItemResult(handleText, false, null, new DomainError("OBJECT_READ_FAILED", "nanoCAD could not read this object.", false, new { status = exception.ErrorStatus.ToString() })));
            }
            // Each item, success or failure, is measured as serialized. For example, 4,096 plus
            // items totalling 241,665 bytes gives 245,761, which is over 245,760 and aborts the
            // entire batch.
            bytes += JsonSerializer.SerializeToUtf8Bytes(items[^1], Wire.Json).Length;
            if (bytes > 245_760)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Batch exceeds byte budget; request fewer handles.", false);
        }
        // With erase assessment the batch is returned even when every item failed.
        if (args.EraseAssessment)
        {
            var assessment = CadEraseAssessment444.Read(args, state, transaction,
                _instance, cancellationToken);
            return new
            {
                items = items,
                complete = errorCount == 0,
                failed_count = errorCount,
                erase_assessment = assessment
            };
        }
        // Otherwise a batch in which every item failed is an error carrying the per-item results;
        // an empty handle list also gives 0 == 0 and throws here.
        if (errorCount == items.Count) throw new DomainException("BATCH_READ_FAILED", "All requested objects failed to read.", false, new { results = items });
        return new { items = items, complete = errorCount == 0, failed_count = errorCount };
    }
}
