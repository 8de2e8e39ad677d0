/*
 * Hosts a request bridge inside the CAD process, building a descriptor, document registry, read
 * and write queues and a listener whose requests all reach HandleAsync. HandleAsync answers
 * get_status itself from cached fields, passes get_operation_result to the write queue, and routes
 * write operations to the write queue and all other operations to the read queue. Queued work runs
 * on the UI thread, pumped by OnIdle from both the host Idle event and a 100 ms timer, with a flag
 * that stops the pumps from nesting. Terminate unhooks both pump sources and disposes the
 * components, and Initialize calls it when startup fails.
 */
using System.Diagnostics;
using System.Text.Json;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Environment = System.Environment;
using Exception = System.Exception;
namespace NanoCADBridge;
/// <summary>NanoCAD native bridge entry point.</summary>
public sealed class Entry : IExtensionApplication {
  /// <summary>
  /// Apply2D reaches the loaded bridge through this field rather than through its own instance, and
  /// Terminate clears it only while it still points at the terminating instance.
  /// </summary>
  static Entry? _current;
  ReadQueue? _queue;
  WriteQueue? _writeQueue;
  WriteDispatcher? _writes;
  BridgeListener? _listener;
  DocumentRegistry? _documents;
  CadReader? _reader;
  JsonLog? _log;
  NativeAccessibilityGuard? _accessibilityGuard;
  Descriptor? _descriptor;
  bool _pumping;
  /// <summary>
  /// UTC ticks of the last pump, accessed through Interlocked because get_status reads it off the
  /// UI thread; zero means no pump has run yet and is reported as a null age.
  /// </summary>
  long _heartbeat;
  /// <summary>
  /// Both queues are built with this thread id, and OnIdle terminates the bridge if it ever runs on
  /// another thread.
  /// </summary>
  int _uiThread;
  /// <summary>
  /// Written by OnIdle on the UI thread and read by HandleAsync on listener threads, hence
  /// volatile.
  /// </summary>
  volatile bool _uiVerified;
  volatile bool _ready;
  System.Windows.Forms.Timer? _uiTimer;
  public void Initialize() {
    try {
      // Must be captured before the queues are built, since they receive it.
      _uiThread = Environment.CurrentManagedThreadId;
      _current = this;
      _log = new JsonLog("bridge");
      _accessibilityGuard = new NativeAccessibilityGuard(_log);
      _log.Write("initialize", "", "describe_before", 0);
      var id = Guid.NewGuid().ToString("D");
      _descriptor = Discovery.Describe(id, FileVersionInfo.GetVersionInfo(typeof(HostMgd.ApplicationServices.Document).Assembly.Location).FileVersion ?? "unknown");
      _log.Write("initialize", "", "document_registry_before", 0);
      _documents = new DocumentRegistry();
      _log.Write("initialize", "", "document_registry_after", 0);
      _queue = new ReadQueue(_uiThread, 32);
      _reader = new CadReader(id, _documents, _log);
      _writeQueue = new WriteQueue(_uiThread, 32);
      _writes = new WriteDispatcher(_writeQueue, new CadWriter(id, _documents, _log), new CadDocuments(id, _documents), new CameraViewWriter(id, _documents), _log);
      _log.Write("initialize", "", "subscribe_idle_before", 0);
      HostMgd.ApplicationServices.Application.Idle += OnIdle;
      _log.Write("initialize", "", "subscribe_idle_after", 0);
      // A WinForms timer ticks on the thread that created it, so pumping continues on the UI
      // thread even when no Idle events arrive.
      _uiTimer = new System.Windows.Forms.Timer { Interval = 100 };
      _uiTimer.Tick += OnIdle;
      _uiTimer.Start();
      _log.Write("initialize", "", "ui_timer_started", 0);
      // Created last, so requests can only arrive once every queue and dispatcher exists.
      _listener = new BridgeListener(_descriptor, HandleAsync, _log);
      _log.Write("initialize", "", "listener_started", 0);
    }
    catch (Exception ex) {
      // The null check covers a failure inside the JsonLog constructor itself.
      _log?.Write("initialize", "", ex.GetType().Name, 0);
      Terminate();
      throw;
    }
  }
  /// <summary>
  /// Runs on listener threads; a null read queue means Terminate has run.
  /// </summary>
  Task<Result> HandleAsync(Request request, CancellationToken cancellationToken) {
    if (_queue is null) return Task.FromResult(Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "Bridge is stopping.", true)));
    if (request.operation == "get_status") {
      // Age is the tick difference divided by 10,000 ticks per millisecond, e.g. 1,200,000 ticks
      // gives 120 ms.
      var h = System.Threading.Interlocked.Read(ref _heartbeat);
      return Task.FromResult(Result.Ok(request.requestId, new {
        bridge_instance_id=_descriptor!.bridge_instance_id,host_version=_descriptor.host_version,bridge_version=_descriptor.bridge_version,ready=_uiVerified&&_ready,ui_thread_verified=_uiVerified,document_checks_ready=_ready,heartbeat_age_ms=h==0?null:(double?)((DateTime.UtcNow.Ticks-h)/10000.0),
        reads_queued=_queue.Count,last_native_accessibility_start=_accessibilityGuard?.LastStart,
        operations=Wire.Operations,write_queue=_writeQueue?.Count,write_ledger=_writeQueue?.LedgerCount,writes_active=_writeQueue?.ActiveExecutions,
        response_timeout_ms=8000,write_response_timeout_ms=300000,
        write_timeout_policy="running_work_survives_response_timeout; exact_replay_only; cooperative_execution_deadline",
        writes_available=_writes?.Pending,available_writes=_writes?.Available,operation_status_isolated=_writeQueue?.IsolatedByOperationId,camera_writes_available=_writes?.CameraAvailable,
        write_atomicity="native_command_transaction",write_rollback_guarantee="operation_specific_not_blanket_rollback_guarantee",
        write_warnings="may_contain_empty_step",
        source_kinds=new[]{"Line","Circle","Arc","Ellipse","Spline","Polyline","Polyline2d","Polyline3d","Point","Ray","Xline","Text","MText","Dimension","MLeader","Table","Hatch","Wipeout","Solid3d"},
        read_source="active_ui_for_cad_reads_with_window_guard; get_status_and_get_operation_result_use_cached_state_without_CAD_UI",
        source_epoch="session_monotonic_objects_commands_document_activation_system_variables",transaction_warning_scope="operation_specific_see_capabilities_and_warnings",
        unsupported_writes=_writes?.Available==false?new[]{"document_writes","camera_writes"}:Array.Empty<string>(),
        unsupported_creates=new[]{"create_viewport","create_associative_hatch","block_attribute_transforms"},
        analysis=new {
          source_kinds=new[]{"Line","Circle","Arc","Ellipse","Spline","Polyline","Solid3d"},
          analysis_modes=GeometryAnalysisValidation.Modes,
          analysis_status="native_kernel",
          analysis_workplane_supported=true,analysis_workplane="WCS_XY_Z0_or_explicit_workplane_finite_Line_Circle_Arc_Polyline",
          analysis_clearance_supported=true,analysis_clearance="single_Circle_or_simple_closed_straight_Polyline_at_least_3_vertices_WCS_XY_Z0_or_explicit_workplane",
          area_source="native_bounds_then_brep_face",area_limitation="finite trimmed planar straight-edged faces; whole-body modes require a complete planar straight-edged boundary",
          clearance_limitation="native circular cylinder diameters and infinite cylinder axes or supporting planes; native vector tolerance; no finite face clearance",
          thickness_limitation="one selected opposed planar material chord at the requested face-interior point; not global minimum thickness"
        },
        document_modified_flag="may_mark_modified_known_issue"
      }, null, Array.Empty<string>()));
    }
    // Window capture is handed the read queue along with the request.
    if (request.operation == "capture_window")
      return DesktopCaptureBridge.CaptureAsync(request, _descriptor!, _queue, cancellationToken);
    // Answered from the write queue's records, without going through the read queue.
    if (request.operation == "get_operation_result")
      return _writeQueue?.ReadOperationAsync(request, cancellationToken) ?? Task.FromResult(Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "Bridge is stopping.", false)));
    if (Wire.WriteOperations.Contains(request.operation))
      return _writeQueue?.SubmitAsync(request, cancellationToken) ?? Task.FromResult(Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "Bridge is stopping.", false)));
    return _queue.SubmitAsync(request, cancellationToken);
  }
  [CommandMethod("NCMCP_APPLY2D", CommandFlags.NoHistory)]
  public void Apply2D() {
    // Logging is wrapped so a logging failure cannot abort the command; with no loaded instance it
    // writes through a fresh log and records which piece was missing.
    var entry=_current;try{((entry?._log)??new global::NanoCAD.Ipc.JsonLog("bridge")).Write("native_command","",entry==null?"command_entry_without_current":entry._writes==null?"command_entry_without_dispatcher":"command_entry",0,"NCMCP_APPLY2D");}catch(Exception){}
    // Runs the dispatcher against whichever document is active when the command fires; without a
    // loaded instance or dispatcher nothing executes.
    if(entry!=null)entry._writes?.ExecuteCommand(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument);
  }
  /// <summary>
  /// Callback the read queue uses for each request: validate_write previews through the write
  /// dispatcher, and every other operation goes to the reader.
  /// </summary>
  Result Preview(Request request, CancellationToken cancellation) =>
    request.operation == "validate_write" ? _writes!.Preview(request, cancellation) : _reader!.Execute(request, cancellation);
  void OnIdle(object? sender, EventArgs args) {
    // Skips nested calls from Idle and the timer, calls after Terminate, and any pass while a
    // document operation is running.
    if (_pumping || _queue is null || _writes?.DocumentOperationRunning==true) return;
    _pumping = true;
    try {
      // Queued work must run on the thread captured at startup, so a mismatch shuts the bridge
      // down instead of pumping.
      if (Environment.CurrentManagedThreadId != _uiThread) {
        _log?.Write("idle", "", "UI_THREAD_MISMATCH", 0); Terminate(); return;
      }
      _uiVerified = true;
      _accessibilityGuard?.RetryPending();
      System.Threading.Interlocked.Exchange(ref _heartbeat, DateTime.UtcNow.Ticks);
      // Readiness is false when the host window is unavailable, no document is active, or the
      // active document is busy.
      if (!HostReadGate.IsWindowAvailable()) { _ready = false; }
      else { var active = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument; _ready = active != null && !HostReadGate.IsBusy(active); }
      // Reads get a 12 ms budget, along with a check that is true while writes are queued or
      // pending; writes then pump in the same pass.
      _queue.Pump(Preview, TimeSpan.FromMilliseconds(12), () => (_writeQueue?.Count>0)||_writes?.Pending==true);
      _writes?.Pump();
    }
    catch (Exception ex) { _ready = false; _log?.Write("idle", "", ex.GetType().Name, 0); }
    finally { _pumping = false; }
  }
  /// <summary>
  /// Each field is nulled after disposal, so a second call finds nothing left to release, and the
  /// null read queue makes HandleAsync answer BRIDGE_UNAVAILABLE.
  /// </summary>
  public void Terminate() {
    if (_uiTimer is not null) { _uiTimer.Stop(); _uiTimer.Tick -= OnIdle; _uiTimer.Dispose(); _uiTimer=null; }
    HostMgd.ApplicationServices.Application.Idle -= OnIdle;
    // The listener is disposed first, so no new requests arrive while the dispatcher and queues
    // are being torn down.
    _listener?.Dispose(); _listener = null; _writes?.Dispose(); _writes=null; _writeQueue?.Dispose(); _writeQueue=null; _queue?.Dispose(); _queue = null; _documents?.Dispose(); _documents=null; _reader=null; _accessibilityGuard?.Dispose();_accessibilityGuard=null; if (_current==this)_current=null;
  }
}
