/*
 * Records changes of a document's revision string during a native topology read. The constructor
 * makes the new trace the current one for the calling thread and remembers the previous trace, so
 * traces can nest. Static Observe calls from anywhere on that thread log each revision transition.
 * Snapshot closes the log with a final observation. Dispose restores the previous trace.
 */
using CadTeigha=global::Teigha; using CadGeom=global::Teigha.Geometry; using CadDb=global::Teigha.DatabaseServices; using CadHost=global::Teigha.Runtime; using NanoCAD.Contracts; using NanoCAD.Ipc; using Host=HostMgd.ApplicationServices; using HostDb=HostMgd.DatabaseServices;
namespace NanoCADBridge;internal sealed class NativeTopologyReadTrace362:IDisposable{[ThreadStatic]private static NativeTopologyReadTrace362?_current;private readonly NativeTopologyReadTrace362?_prior;private readonly DocumentState _state;private readonly string _start;private string _last;private int _bytes,_observed,_omitted;private readonly List<object>_changes=new();
 internal NativeTopologyReadTrace362(DocumentState state){_state=state;_start=_last=state.Revision;_prior=_current;_current=this;}
 /// <summary>
 /// Does nothing when no trace is active or the revision is unchanged. Once stored entries would
 /// exceed 6144 serialized bytes, later transitions are only counted as omitted.
 /// </summary>
 internal static void Observe(string stage,long? marker=null){var trace=_current;if(trace is null)return;var now=trace._state.Revision;if(now==trace._last)return;var value=new{stage,marker,from=trace._last,to=now};trace._last=now;trace._observed++;var size=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length;if(trace._bytes+size<=6144){trace._changes.Add(value);trace._bytes+=size;}else trace._omitted++;}
 internal object Snapshot(){Observe("native_topology_return");return new{scope="actual_native_topology_read_revision_transitions; no revision waiver or rollback proof",source_revision=_start,response_revision=_state.Revision,observed_changes=_observed,omitted_changes=_omitted,complete=_omitted==0,changes=_changes};}
 /// <summary>
 /// Restores the prior trace only if this one is still current, so out-of-order disposal leaves the
 /// current trace in place.
 /// </summary>
 public void Dispose(){if(ReferenceEquals(_current,this))_current=_prior;}}
