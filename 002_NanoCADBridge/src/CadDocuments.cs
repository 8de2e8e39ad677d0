/*
 * Handles bridge requests against the host's open drawings: it lists them and validates, previews
 * and runs the save, DXF export, open, new, activate and layout-activation operations. Public
 * entry points go through Ready, which keeps work on the UI thread captured at construction,
 * rejects requests for another bridge instance and refuses while the host window or active
 * document is busy. Targets are found by registry id and must match the caller's expected
 * revision, so a request built from stale metadata fails before any native call. Write operations
 * split at job.BeginCommit: side-effect-free validation runs first and native calls run after it,
 * and any later exception is reported as an unknown outcome. Preview reruns the same validation to
 * describe what a write would do.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class CadDocuments
{
    /// <summary>
    /// Bridge lifetime identifier: Ready rejects any request whose BridgeId is set and differs from
    /// it, and it is stamped into every ReadContext and DocumentList.
    /// </summary>
    private readonly string _instance;
    private readonly DocumentRegistry _registry;
    /// <summary>
    /// Set only by ExecuteOnUi after TryStart succeeds, and cleared in its finally block even when
    /// the operation fails; Save never sets it.
    /// </summary>
    public bool ApplicationOperationRunning { get; private set; }
    /// <summary>
    /// Captured by the field initializer, so the instance must be constructed on the host UI
    /// thread; Ready compares every call against it.
    /// </summary>
    private readonly int _uiThread = Environment.CurrentManagedThreadId;

    public CadDocuments(string instance, DocumentRegistry registry)
    {
        _instance = instance;
        _registry = registry;
    }

    /// <summary>
    /// Checks run in a fixed order: thread, bridge lifetime, window availability, then the busy
    /// state of the active document. insideCommand skips only that last check, and Save is the
    /// caller that passes true. The returned active document may be null when no drawing is open.
    /// </summary>
    private Document? Ready(string? bridgeId, bool insideCommand = false)
    {
        if (Environment.CurrentManagedThreadId != _uiThread)
            throw new DomainException("UI_THREAD_MISMATCH", "Document operations require the host UI thread.");
        if (bridgeId != null && bridgeId != _instance)
            throw new DomainException("BRIDGE_UNAVAILABLE", "Request addresses another bridge lifetime.");
        if (!HostReadGate.IsWindowAvailable())
            throw new DomainException("HOST_BUSY", "The host window is disabled or unavailable.", true);
        var active = Application.DocumentManager.MdiActiveDocument;
        if (!insideCommand && active != null && HostReadGate.IsBusy(active))
            throw new DomainException("HOST_BUSY", "Finish the current command or dialog.", true);
        return active;
    }

    /// <summary>
    /// Each open document is resolved through the registry so ids stay stable across calls. Its
    /// DocumentInfo is added to a SerializedCapacity357 built with a fixed limit and the same check
    /// callback, and check also runs before each document, so cancellation can stop the walk
    /// between documents.
    /// </summary>
    private DocumentState[] States(Action? check = null)
    {
        var states = new List<DocumentState>();
        var size = new SerializedCapacity357(241664L, check);
        foreach (Document document in Application.DocumentManager)
        {
            check?.Invoke();
            var state = _registry.Get(document);
            size.Add(Info(state));
            states.Add(state);
        }
        return [.. states];
    }

    /// <summary>
    /// Only named drawings expose their full Name as a path; unnamed drawings report just the
    /// file-name part of Name and a null path. The active flag is a reference comparison with
    /// MdiActiveDocument.
    /// </summary>
    public static DocumentInfo Info(DocumentState state)
    {
        Document document = state.Document;
        return new(
            state.Id,
            Path.GetFileName(document.Name),
            document.IsNamedDrawing ? document.Name : null,
            document.IsNamedDrawing,
            document.IsReadOnly,
            Application.DocumentManager.MdiActiveDocument == document,
            state.Revision);
    }

    /// <summary>
    /// The timestamp is UTC in the round-trip "O" format, so it keeps sub-second precision and an
    /// explicit zero offset.
    /// </summary>
    public ReadContext Context(DocumentState state) => new(
        _instance,
        state.Id,
        state.Revision,
        DateTime.UtcNow.ToString("O"));

    /// <summary>
    /// Cancellation is checked before the readiness gate, between documents during enumeration, and
    /// again before the result is built.
    /// </summary>
    public Result List(Request request, CancellationToken cancellation)
    {
        var args = Validation.Parse(request.operation, request.arguments);
        cancellation.ThrowIfCancellationRequested();
        Document? active = Ready(args.BridgeId);
        var states = States(cancellation.ThrowIfCancellationRequested);
        cancellation.ThrowIfCancellationRequested();
        var result = Result.Ok(request.requestId, new DocumentList(
            _instance,
            active == null ? null : _registry.Get(active).Id,
            [.. states.Select(Info)]));
        // The whole Result is serialized with the wire options and measured in bytes; an oversized
        // listing fails outright instead of being truncated.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245760)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Open-document metadata exceeds the response budget.");
        return result;
    }

    /// <summary>
    /// Order matters: lookup by DocumentId first (closed documents fail), then the bound-state
    /// identity check, then the active-document requirement, and last the exact revision match.
    /// Passing bound makes a state captured earlier fail unless the registry still returns that
    /// same object.
    /// </summary>
    private DocumentState Target(DocumentArguments args, bool mustBeActive, bool insideCommand = false, DocumentState? bound = null)
    {
        Document active = Ready(args.BridgeId, insideCommand)!;
        DocumentState state = States().SingleOrDefault(s => s.Id == args.DocumentId)
            ?? throw new DomainException("DOCUMENT_CLOSED", "Target document is no longer open.");
        if (bound != null && !ReferenceEquals(bound, state))
            throw new DomainException("DOCUMENT_CLOSED", "Target document lifetime changed.");
        if (mustBeActive && !ReferenceEquals(active, state.Document))
            throw new DomainException("DOCUMENT_NOT_ACTIVE", "Activate the target document before saving.");
        if (state.Revision != args.ExpectedRevision)
            throw new DomainException("STALE_DOCUMENT", "Target changed since expected_revision.", true);
        return state;
    }

    /// <summary>
    /// Returns false whenever either side is null; otherwise both are expanded to full paths and
    /// compared case-insensitively, so "C:\dwg\..\A.dwg" and "c:\a.DWG" count as the same file.
    /// </summary>
    private static bool SamePath(string? a, string? b) => a != null && b != null &&
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private string SavePath(DocumentArguments args, DocumentState state)
    {
        // An explicit path wins; otherwise a named drawing saves back to its own Name, and an
        // unnamed drawing with no path is rejected.
        string? path = args.Path ?? (state.Document.IsNamedDrawing ? state.Document.Name : null);
        if (path == null)
            throw new DomainException("PATH_REQUIRED", "Specify a DWG path to save an unnamed drawing.");
        path = DocumentValidation.NormalizePath(path, args.Action);
        foreach (DocumentState other in States())
        {
            // Same DocumentId permits a Save As/overwrite of the target document. Any other open document
            // sharing the path cannot be overwritten behind the host's back.
            if (other.Id != state.Id && other.Document.IsNamedDrawing && SamePath(other.Document.Name, path))
                throw new DomainException("FILE_OPEN_IN_HOST", "Target belongs to another open document; it will not be overwritten.");
        }
        // The policy check runs only after the open-document scan, so a clash with another open
        // drawing is reported as FILE_OPEN_IN_HOST first.
        DocumentFilePolicy.Check(path, false, args.Overwrite);
        return path;
    }

    private static void CheckDwgLinetypes(Database database, Action? check)
    {
        // The native saver enumerates the linetype table. Preflight every live record before
        // DatabaseServices can materialize an oversized dash array.
        using Transaction transaction = database.TransactionManager.StartTransaction();
        var table = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            if (check != null)
                check();
            // Erased records are skipped; live ones must be exactly LinetypeTableRecord and owned
            // by this table, so subclasses or foreign-owned records stop the save.
            if (id.IsErased)
                continue;
            if (transaction.GetObject(id, OpenMode.ForRead) is not LinetypeTableRecord record ||
                record.GetType() != typeof(LinetypeTableRecord) ||
                record.OwnerId != table.ObjectId)
                throw new DomainException("UNSUPPORTED_DWG_CONTENT", "Unrecognized linetype record; safe DWG saving cannot be established.");
            DwgSaveValidation.RequireLinetypeElementCount(record.NumDashes);
        }
        // This final call makes a cancellation raised during the last record still count before
        // returning.
        if (check != null)
            check();
    }

    /// <summary>
    /// Shared by Preview and Save. The target must be the active, writable document, the save path
    /// must pass every check, and the linetype scan runs only for "save", not for "export_dxf".
    /// </summary>
    public DocumentState PreflightSave(DocumentArguments args, bool insideCommand = false, DocumentState? bound = null, Action? check = null)
    {
        DocumentState state = Target(args, true, insideCommand, bound);
        if (state.Document.IsReadOnly)
            throw new DomainException("DOCUMENT_READ_ONLY", "Read-only documents cannot be saved by this capability.");
        // Called only for its checks and the path is discarded; callers that need the path call
        // SavePath again.
        SavePath(args, state);
        if (args.Action == "save")
            CheckDwgLinetypes(state.Document.Database, check);
        return state;
    }

    public (ReadContext? Context, object? Resource) Preview(DocumentArguments args, Action check)
    {
        // Revalidate at the last pre-BeginCommit cancellation point. Preview must not create a layout or
        // switch documents merely to reconstruct a target.
        check();
        Ready(args.BridgeId);
        // Both save-type actions return the resolved path together with the target's context;
        // unrecognized actions fall through to (null, null).
        if (args.Action is "save" or "export_dxf")
        {
            DocumentState state = PreflightSave(args, false, null, check);
            return (Context(state), new
            {
                action = args.Action,
                path = SavePath(args, state)
            });
        }
        if (args.Action is "activate" or "activate_layout")
        {
            // Only layout activation requires the target to be active already; plain activation
            // accepts any open document.
            DocumentState state = Target(args, args.Action == "activate_layout");
            if (args.Action == "activate")
                return (Context(state), new { action = args.Action, documentId = state.Id });
            (string layoutName, _, _) = ResolveLayout(args, state);
            return (Context(state), new
            {
                action = args.Action,
                layoutHandle = args.LayoutHandle,
                layoutName
            });
        }
        if (args.Action == "open")
        {
            // When the file is already open, the preview reports existing=true and that document's
            // context; otherwise the path must pass the open-file policy and the context is null.
            DocumentState? replacement = FindOpenSource(args, check);
            if (replacement == null)
                DocumentFilePolicy.Check(args.Path!, true, false);
            return (replacement == null ? null : Context(replacement), new { action = args.Action, existing = replacement != null });
        }
        return (null, null);
    }

    private DocumentState? FindOpenSource(DocumentArguments args, Action? check)
    {
        // The match needs a named drawing whose full path equals the requested one under SamePath;
        // the open mode must then equal the requested ReadOnly flag in both directions.
        DocumentState? replace = States(check).SingleOrDefault(s => s.Document.IsNamedDrawing && SamePath(s.Document.Name, args.Path));
        if (replace != null && replace.Document.IsReadOnly != args.ReadOnly)
            throw new DomainException("DOCUMENT_MODE_MISMATCH", "The file is already open in a different read-only mode; it will not be reopened.");
        return replace;
    }

    /// <summary>
    /// Read-only documents are rejected before anything is looked up. The layout must be exactly a
    /// Layout owned by the layout dictionary, and its block must be exactly a BlockTableRecord in
    /// the block table that links back to that layout and is flagged as a layout. The transaction
    /// is disposed without commit, since it only reads.
    /// </summary>
    private static (string LayoutName, ObjectId BlockId, bool ModelType) ResolveLayout(DocumentArguments args, DocumentState state)
    {
        if (state.Document.IsReadOnly)
            throw new DomainException("DOCUMENT_READ_ONLY", "Layout activation may initialize native paper-space content; a writable document is required.");
        Database database = state.Document.Database;
        ObjectId id = CadStructureWriter.Find(database, args.LayoutHandle!);
        using var transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(id, OpenMode.ForRead) is not Layout layout ||
            layout.GetType() != typeof(Layout) || layout.OwnerId != database.LayoutDictionaryId)
            throw new DomainException("UNSUPPORTED_LAYOUT", "Expected an existing native layout from the active document.");
        ObjectId blockId = layout.BlockTableRecordId;
        if (transaction.GetObject(blockId, OpenMode.ForRead) is not BlockTableRecord block ||
            block.GetType() != typeof(BlockTableRecord) || block.OwnerId != database.BlockTableId ||
            block.LayoutId != id || !block.IsLayout)
            throw new DomainException("UNSUPPORTED_LAYOUT", "Layout has inconsistent paper/model block ownership.");
        return (LayoutMetadata.Text(layout.LayoutName), blockId, layout.ModelType);
    }

    public Result Save(WriteJob job, DocumentState bound)
    {
        // context is captured right after preflight, so later failures still carry the target's
        // revision context.
        ReadContext? context = null;
        var started = false;
        try
        {
            job.CheckCancellation();
            var args = (DocumentArguments)job.Arguments;
            DocumentState state = PreflightSave(args, true, bound, job.CheckCancellation);
            context = Context(state);
            string path = SavePath(args, state);
            Database database = state.Document.Database;
            // Reserve any incremental save structures before committing to the host command.
            Action<string>? nativeSave = args.Action == "save"
                ? NativeDocumentSave358.Resolve(state, job.CheckCancellation)
                : null;
            job.BeginCommit();
            started = true;
            // DXF export writes a Wblock copy, which is disposed afterwards, rather than the
            // source database. SaveAs is used only for "save" when Resolve returned no native
            // saver.
            if (args.Action == "export_dxf")
            {
                using Database exportCopy = database.Wblock();
                exportCopy.DxfOut(path, 16, DwgVersion.AC1032);
            }
            else if (nativeSave != null) nativeSave(path);
            else database.SaveAs(path, true, DwgVersion.AC1032, database.SecurityParameters);
            // A missing or zero-length file after the native call counts as failure even if no
            // exception was thrown.
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
                throw new IOException("Native save did not produce a nonempty target file.");
            DocumentInfo info = Info(state);
            // For "save" the document's reported path must now equal the target, proving the host
            // adopted it; export leaves the source path unchanged.
            if (args.Action == "save" && !SamePath(info.path, path))
                throw new DomainException("DOCUMENT_PATH_NOT_UPDATED", "A file was written but the host did not adopt the Save As path.");
            var result = Result.Ok(job.OriginalRequestId, new DocumentOperationResult(
                job.OperationId, "completed", false, args.Action, info, path, file.Length),
                Context(state),
                args.Action == "export_dxf"
                    ? ["EXPORT_SOURCE_MAY_BE_DIRTY: native export may mark the source document modified; its original file is not saved automatically."]
                    : nativeSave != null
                        ? ["NATIVE_DOCUMENT_SAVE_VERSION: The owning document saves DWG through the host's current native configuration. This API has no version argument; DWG2018 is not promised. A completed file/path receipt does not itself prove retained-model persistence after reopen."]
                        : []);
            // Once recorded, Failure returns this committed result instead of an error for the
            // same job.
            job.RecordCommit(result);
            return result;
        }
        catch (Exception error)
        {
            return Failure(job, error, started, context);
        }
    }

    /// <summary>
    /// The first Ready and cancellation checks throw straight to the caller without calling finish;
    /// after TryStart is attempted, every outcome is delivered through finish.
    /// </summary>
    public void ExecuteOnUi(WriteJob job, Action<Result> finish)
    {
        var args = (DocumentArguments)job.Arguments;
        Ready(args.BridgeId);
        job.CheckCancellation();
        if (!job.TryStart())
        {
            finish(job.Error("CANCELLED",
                "Document operation expired before application context.", "not_started", null));
            return;
        }

        var started = false;
        ApplicationOperationRunning = true;
        Result result;
        try
        {
            job.CheckCancellation();
            Ready(args.BridgeId);
            DocumentState state;
            var existing = false;
            if (args.Action == "new")
            {
                // Ids are captured before Add, so a created document whose registry id was already
                // known shows the host returned an existing drawing.
                var before = States().Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                job.CheckCancellation();
                job.BeginCommit();
                started = true;
                Document created = Application.DocumentManager.Add(string.Empty) ??
                    throw new IOException("Native new returned no document.");
                state = _registry.Get(created);
                if (before.Contains(state.Id))
                    throw new IOException("Native new returned an existing document.");
                Application.DocumentManager.MdiActiveDocument = state.Document;
            }
            else if (args.Action == "activate_layout")
            {
                // Everything up to BeginCommit is read-only validation: the target must be active,
                // writable and at the expected revision, and the layout must resolve.
                state = Target(args, true);
                Database database = state.Document.Database;
                (string layoutName, ObjectId layoutId, bool originalModel) = ResolveLayout(args, state);
                // All validation above is side-effect free. Close the final pre-native timeout gap; only
                // a job promoted here may enter the already-active document's switching context.
                job.CheckCancellation();
                job.BeginCommit();
                started = true;
                // Preselect the existing user-facing layout.
                LayoutManager.Current.CurrentLayout = layoutName;
                if (!originalModel)
                {
                    // Enter paper space only behind the same active-document/UI-thread and timeout gates
                    // as this command.
                    job.CheckCancellation();
                    // CVPORT may arrive as int or short; any other type fails. If it reads 2,
                    // SwitchToPaperSpace is called; if it already reads 1, no switch is made.
                    // Either way it must read 1 afterwards.
                    object? originalViewport = Application.GetSystemVariable("CVPORT");
                    int initialViewport = originalViewport switch
                    {
                        int value => value,
                        short value => value,
                        _ => throw new DomainException("LAYOUT_NOT_ACTIVE", "The native current viewport number is unavailable.")
                    };
                    if (initialViewport != 1) state.Document.Editor.SwitchToPaperSpace();
                    job.CheckCancellation();
                    object? enteredViewport = Application.GetSystemVariable("CVPORT");
                    if (enteredViewport is not int and not short || Convert.ToInt32(enteredViewport) != 1)
                        throw new DomainException("LAYOUT_NOT_ACTIVE", "The host did not enter the requested paper sheet outside its model viewport.");
                }
                // This final check covers model and paper layouts alike: the current space must be
                // the layout's block and TileMode must equal ModelType, so a model layout requires
                // TileMode true.
                if (database.CurrentSpaceId != layoutId || database.TileMode != originalModel)
                    throw new DomainException("LAYOUT_NOT_ACTIVE", "The host did not enter the requested layout space.");
            }
            else if (args.Action == "activate")
            {
                state = Target(args, false);
                job.BeginCommit();
                started = true;
                Application.DocumentManager.MdiActiveDocument = state.Document;
            }
            else
            {
                // Any other action is treated as open. A file already open in the matching mode is
                // reused and reported as existing instead of being opened twice.
                DocumentState? replacement = FindOpenSource(args, job.CheckCancellation);
                if (replacement != null)
                {
                    state = replacement;
                    existing = true;
                    job.BeginCommit();
                    started = true;
                }
                else
                {
                    DocumentFilePolicy.Check(args.Path!, true, false);
                    job.BeginCommit();
                    started = true;
                    Document opened = Application.DocumentManager.Open(args.Path!, args.ReadOnly) ??
                        throw new IOException("Native open returned no document.");
                    state = _registry.Get(opened);
                }
                Application.DocumentManager.MdiActiveDocument = state.Document;
            }
            // Every branch ends here: the resolved document must really be the active one before
            // success is recorded.
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, state.Document))
                throw new DomainException("DOCUMENT_NOT_ACTIVE", "The host did not activate the requested document.");
            result = Result.Ok(job.OriginalRequestId, new DocumentOperationResult(
                job.OperationId, "completed", false, args.Action!, Info(state), null, null, existing), Context(state));
            job.RecordCommit(result);
        }
        catch (Exception error)
        {
            // Failures here carry no read context, unlike Save failures after preflight.
            result = Failure(job, error, started, null);
        }
        finally { ApplicationOperationRunning = false; }
        finish(result);
    }

    /// <summary>
    /// A recorded committed result always wins. Otherwise the exception maps to a code, and once
    /// the native phase has started that code is replaced by DOCUMENT_OUTCOME_UNKNOWN with an
    /// "unknown" state, while the mapped code stays in the details. Before the start, domain
    /// messages pass through unchanged, and nativeStatus is filled only for Teigha exceptions.
    /// </summary>
    private static Result Failure(WriteJob job, Exception error, bool started, ReadContext? context)
    {
        Result? committed = job.CommittedResult;
        if (committed != null) return committed;
        string code = error switch
        {
            DomainException domain => domain.Error.code,
            OperationCanceledException => "CANCELLED",
            UnauthorizedAccessException => "FILE_ACCESS_DENIED",
            IOException => "FILE_IO_ERROR",
            _ => "API_EXCEPTION"
        };
        return job.Error(started ? "DOCUMENT_OUTCOME_UNKNOWN" : code,
            started
                ? "Native document operation may have changed the host or file. Retrieve the same operation ID and inspect state before any new operation."
                : error is DomainException d ? d.Error.message : "Document operation failed before native execution.",
            started ? "unknown" : "not_started", context,
            new { errorCode = code, nativeErrorType = error.GetType().Name, nativeStatus = (error as Teigha.Runtime.Exception)?.ErrorStatus.ToString() });
    }
}
