/*
 * Tracks the database notifications raised while a point-cloud read runs, and decides whether
 * modification events on the selected insertion count as read-only access or as document changes.
 * Constructing a scope makes it the current scope for the thread and remembers the previous one.
 * Static hooks (Modified, Other, ContextChanged, Stage, BindSource, the lease and iterator flags,
 * SourceVerified) update whichever scope is current. VerifyAfterTransaction reopens the source and
 * compares its observation proof, and Accept confirms the final classification. Dispose reports
 * each deferred event as a document change unless Accept succeeded.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal sealed class PointCloudReadScope402 : IDisposable {
 /// <summary>
 /// Held per thread, so scopes on different threads never see each other's events; nested scopes
 /// chain through _prior.
 /// </summary>
 [ThreadStatic]static PointCloudReadScope402 _current;
 readonly PointCloudReadScope402 _prior;
 readonly DocumentState _state;
 readonly string _startRevision,_startSelection;
 /// <summary>
 /// Captured at construction; Modified ignores events raised on any other thread, while Other and
 /// ContextChanged do not check the thread.
 /// </summary>
 readonly int _thread=Environment.CurrentManagedThreadId;
 string _stage;
 ObjectId _source;
 string _sourceHandle,_sourceProof;
 /// <summary>
 /// _deferred counts ObjectModified events that qualify as technical access, _observed counts every
 /// recorded event, and _omitted counts events dropped from the trace once its byte budget is
 /// spent.
 /// </summary>
 long _deferred,_observed,_omitted;
 int _traceBytes;
 bool _leaseAcquired,_leaseRestored,_iteratorReleased,_sourceVerified,_postTransactionVerified,_verificationOnly,_otherEvent,_accepted,_disposed;
 readonly List<EventRow> _events=new();
 /// <summary>
 /// Both revisions are snapshotted here so that the verification and Accept can detect any change
 /// made while the scope was open.
 /// </summary>
 internal PointCloudReadScope402(DocumentState state){_state=state;_startRevision=state.Revision;_startSelection=state.SelectionRevision;_prior=_current;_current=this;}
 /// <summary>
 /// These are the stages in which native SDK access may touch the insertion without changing it;
 /// any other stage, or none, never defers an event.
 /// </summary>
 static bool TechnicalStage(string stage)=>stage is "iterator_factory_upgrade" or "iterator_creation" or "iterator_factory_downgrade" or "iterator_release" or "point_cloud_source_release" or "read_transaction_dispose";
 internal static bool Modified(DocumentState state,ObjectEventArgs args){
  // Returns true only when the event was counted as deferred; false means there is no matching
  // live scope on this thread, or the event was classed as another event.
  var s=_current; if(s==null||!ReferenceEquals(s._state,state)||s._disposed||Environment.CurrentManagedThreadId!=s._thread)return false;
  // An event is a candidate only when its id equals the bound source, verification is not running,
  // and the stage is technical. For example, ObjectModified on the source during
  // "iterator_creation" is deferred; the same event during post-transaction verification sets
  // _otherEvent instead.
  try{var id=args.DBObject.ObjectId;bool exact=!s._source.IsNull&&id==s._source;bool candidate=exact&&!s._verificationOnly&&TechnicalStage(s._stage);
   s.Record("ObjectModified",exact?s._sourceHandle:SafeHandle(id),candidate);if(!candidate){s._otherEvent=true;return false;}s._deferred++;return true;
  }catch{s._otherEvent=true;return false;}
 }
 /// <summary>
 /// Returns null rather than throwing when the id is null or its handle cannot be read.
 /// </summary>
 static string SafeHandle(ObjectId id){try{return id.IsNull?null:id.Handle.ToString();}catch{return null;}}
 internal static void Other(DocumentState state,string kind,ObjectEventArgs args=null,string detail=null){
  var s=_current;if(s==null||!ReferenceEquals(s._state,state)||s._disposed)return;
  // If recording fails, the flag is still set and a row without identity is tried once more; a
  // second failure is swallowed.
  try{s._otherEvent=true;s.Record(kind,args==null?null:SafeHandle(args.DBObject.ObjectId),false,detail);}catch{s._otherEvent=true;try{s.Record(kind,null,false,"identity_unavailable");}catch{} }
 }
 internal static void ContextChanged(string kind,string detail=null){
  // Unlike the other hooks, this one does not compare the document state, so it marks whichever
  // scope is current on the thread.
  var s=_current;if(s==null||s._disposed)return;
  try{s._otherEvent=true;s.Record(kind,null,false,detail);}catch{s._otherEvent=true;}
 }
 void Record(string kind,string handle,bool candidate,string detail=null){
  // Each row costs 192 plus 6 per character of its strings. For example, "ObjectModified" (14) in
  // "iterator_creation" (17) with a 3-character handle costs 192+6*34=396, so about 15 such rows
  // fit in 6144.
  _observed++;var stage=_stage??"outside_technical_stage";long cost=192+6L*(kind.Length+stage.Length+(handle?.Length??0)+(detail?.Length??0));
  if(_traceBytes+cost<=6144){_traceBytes+=(int)cost;_events.Add(new(kind,handle,stage,candidate?"deferred_exact_insertion":"ordinary_invalidation",detail));}
  else _omitted++;
 }
 /// <summary>
 /// Swaps in the new stage and returns a token that restores the previous one, so stages nest with
 /// using; with no scope, a shared no-op token is returned.
 /// </summary>
 internal static IDisposable Stage(string stage){
  if(_current==null)return EmptyStage.Instance;var s=_current;var prior=s._stage;s._stage=stage;return new NativeStage(s,prior);
 }
 sealed class NativeStage:IDisposable{readonly PointCloudReadScope402 _scope;readonly string _prior;
  internal NativeStage(PointCloudReadScope402 scope,string prior){_scope=scope;_prior=prior;}
  /// <summary>
  /// Restores unconditionally, so stage tokens must be disposed in reverse order of creation.
  /// </summary>
  public void Dispose()=>_scope._stage=_prior;
 }
 sealed class EmptyStage:IDisposable{internal static readonly EmptyStage Instance=new();public void Dispose(){}}
 internal static void BindSource(PointCloudReader.Source source){
  var s=_current;if(s==null||!ReferenceEquals(s._state,source.State))return;
  // Binding the same id again is allowed and refreshes the handle and proof; only a different id
  // is rejected.
  if(!s._source.IsNull&&s._source!=source.Id)throw new DomainException("POINT_CLOUD_SOURCE_CHANGED","A point read cannot replace its selected insertion during access.");
  s._source=source.Id;s._sourceHandle=source.Id.Handle.ToString();s._sourceProof=source.ObservationProof;
 }
 internal static void LeaseAcquired(){if(_current!=null)_current._leaseAcquired=true;}
 internal static void LeaseRestored(){if(_current!=null)_current._leaseRestored=true;}
 internal static void IteratorReleased(){if(_current!=null)_current._iteratorReleased=true;}
 internal static void SourceVerified(PointCloudReader.Source source,System.Threading.CancellationToken cancellation){
  var s=_current;if(s==null||!ReferenceEquals(s._state,source.State))return;
  // Stays false when no proof was recorded, but the method throws only when a proof exists and no
  // longer matches.
  s._sourceVerified=s._sourceProof!=null&&source.VerifyObservationProof(cancellation)==s._sourceProof;
  if(s._sourceProof!=null&&!s._sourceVerified)throw new DomainException("POINT_CLOUD_SOURCE_CHANGED","The selected insertion's native bounds or owner changed during point access.");
 }
 internal void VerifyAfterTransaction(string instance,System.Threading.CancellationToken cancellation){
  // With no deferred events there is nothing to reclassify, so no reopen happens.
  if(_deferred==0)return;
  if(_source.IsNull||_sourceProof==null||!_leaseAcquired||!_leaseRestored||!_iteratorReleased||!_sourceVerified||_otherEvent||_state.Revision!=_startRevision||_state.SelectionRevision!=_startSelection)
   throw new DomainException("STALE_DOCUMENT","Point-cloud access notifications could not be classified as an unchanged getter-only source read.",true);
  // _verificationOnly makes any ObjectModified raised by the reopen count as another event; the
  // finally clears it even when opening the source throws.
  _verificationOnly=true;try{using(Stage("point_cloud_post_transaction_verification")){using Transaction tr=_state.Document.Database.TransactionManager.StartTransaction();using var fresh=PointCloudReader.Source.Open(_source,_state,tr,instance,cancellation);_postTransactionVerified=fresh.VerifyObservationProof(cancellation)==_sourceProof;}}finally{_verificationOnly=false;}
  // Rechecked after the reopen, because the reopen itself may have raised events or changed
  // revisions.
  cancellation.ThrowIfCancellationRequested();if(!_postTransactionVerified||_otherEvent||_state.Revision!=_startRevision||_state.SelectionRevision!=_startSelection)throw new DomainException("STALE_DOCUMENT","Point-cloud source or document context changed during post-transaction read verification.",true);
 }
 internal object AttachStatus(object data){
  var root=JsonSerializer.SerializeToNode(data,Wire.Json);
  if(root is not JsonObject obj||obj["frame_observation"] is not JsonObject frame||frame["status"]==null)throw new DomainException("POINT_CLOUD_RESULT_INVALID","Point read did not provide its diagnostic frame observation.");
  // Stages come only from stored rows, so stages seen only in omitted events are absent here.
  var diagnostic=new{type="exact_insertion_getter_only_sdk_access",deferred_notification_count=_deferred,observed_notification_count=_observed,omitted_notification_count=_omitted,source_verified=_sourceVerified,post_transaction_source_verified=_postTransactionVerified,stages=_events.Select(e=>e.stage).Distinct().ToArray(),repository_disposition=_deferred==0?"no_deferred_notifications":"unchanged_native_identity_metadata_bounds_after_no_commit_disposal"};
  frame["status"]=frame["status"]!.GetValue<string>()+" Technical access notification observation: "+JsonSerializer.Serialize(diagnostic,Wire.Json)+".";
  return JsonSerializer.SerializeToElement(root,Wire.Json);
 }
 /// <summary>
 /// With no deferred events, Accept always succeeds; otherwise it depends on VerifyAfterTransaction
 /// having set _postTransactionVerified.
 /// </summary>
 internal void Accept(){if(_deferred!=0&&(!_postTransactionVerified||_otherEvent||_state.Revision!=_startRevision||_state.SelectionRevision!=_startSelection))throw new DomainException("STALE_DOCUMENT","Point-cloud notifications failed the final unchanged-source classification.",true);_accepted=true;}
 internal object Snapshot()=>new{type="actual_point_cloud_read_notifications_no_counter_rewind",start_revision=_startRevision,final_revision=_state.Revision,source_handle=_sourceHandle,deferred_notification_count=_deferred,disposition=_accepted?"coalesced_verified_technical_access":_disposed?"counted_as_document_changes":"pending_classification",iterator_lease_acquired=_leaseAcquired,iterator_lease_restored=_leaseRestored,iterator_released=_iteratorReleased,source_identity_verified=_sourceVerified,post_transaction_source_verified=_postTransactionVerified,other_lifecycle_or_context_event=_otherEvent,observed_count=_observed,omitted_count=_omitted,events=_events};
 public void Dispose(){
  // Idempotent; when not accepted, each deferred event is reported separately, so 3 deferred
  // events produce 3 calls.
  if(_disposed)return;_disposed=true;if(!_accepted)for(long i=0;i<_deferred;i++)_state.RecordDeferredPointCloudChange();
  // The previous scope is restored only if this scope is still current.
  if(ReferenceEquals(_current,this))_current=_prior;
 }
 sealed record EventRow(string kind,string handle,string stage,string disposition,string detail);
}
