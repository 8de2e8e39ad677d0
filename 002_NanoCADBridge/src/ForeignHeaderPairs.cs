namespace NanoCADBridge;
using System;
using NanoCAD.Contracts;
using System.Collections.Generic;using System.Runtime.InteropServices;
using Db=Teigha.DatabaseServices;

/// <summary>Single-threaded, non-reentrant foreign-header pairing ledger.</summary>
sealed partial class ForeignHeaderPairs:IDisposable
{
  static readonly HashSet<string> Known=new(StringComparer.Ordinal){"INSUNITS","MEASUREMENT","CTABLESTYLE","CMLEADERSTYLE","CANNOSCALE","LAYEREVAL","LAYERNOTIFY"};
  /// <summary>
  /// The ledger is per thread, so the static callback only sees a capture started on the same
  /// thread.
  /// </summary>
  [ThreadStatic] static ForeignHeaderPairs? active;
  readonly nint original;nint observedOwner;string? pending;bool conflict,done,reading;
  public string? ConflictReason{get;private set;}
  readonly List<(string Name,Action<string>? Invalidate)> deferred=new();
  /// <summary>
  /// Only one ledger may be active per thread; a second one throws instead of replacing it.
  /// </summary>
  public ForeignHeaderPairs(nint original){if(active!=null)throw new InvalidOperationException("An offscreen capture is already active on this thread.");this.original=original;active=this;}
  /// <summary>
  /// Clearing Reading while a side header is still unpaired records a conflict.
  /// </summary>
  public bool Reading{set{if(!value&&pending!=null)Conflict("unpaired_side_header");reading=value;}}
  /// <summary>
  /// Only the first reason is kept. Every call clears the pending name, so later headers cannot
  /// pair.
  /// </summary>
  public void Conflict(string reason="unattributed_header"){if(ConflictReason==null)ConflictReason=reason;conflict=true;pending=null;}
  /// <summary>
  /// A header is attributed only when it matches the single pending name during reading with no
  /// conflict. Any mismatch poisons the capture.
  /// </summary>
  public static bool AttributeForeign(string name,Action<string>? invalidate){var h=active;if(h==null)return false;if(h.conflict||!h.reading||h.pending!=name){h.Conflict("unpaired_application_header");return false;}h.pending=null;h.deferred.Add((name,invalidate));return true;}
  /// <summary>
  /// A header change of the side database read for the capture. It is accepted only while
  /// reading, for a known header, from the one side database (never the original), and with no
  /// other header still waiting; the host's matching application header change then pairs with it.
  /// </summary>
  public void ObserveSide(string name,nint sender){if(conflict)return;if(!reading||sender==nint.Zero||sender==original||!Known.Contains(name)){Conflict("unexpected_side_header");return;}
    if(observedOwner==nint.Zero)observedOwner=sender;else if(observedOwner!=sender){Conflict("second_side_database");return;}
    if(pending!=null){Conflict("unpaired_side_header");return;}pending=name;}
  /// <summary>
  /// Ends the ledger. The capture is clean only when the caller saw no change, no conflict was
  /// recorded, no side header is left unpaired and every side header came from the registered
  /// side database. Application header changes that were held back as foreign are invalidated
  /// after all when the capture is not clean.
  /// </summary>
  public bool Finish(bool unchanged,nint side){if(done)return false;done=true;if(ReferenceEquals(active,this))active=null;
    if(pending!=null)Conflict("unpaired_side_header");
    var clean=unchanged&&!conflict&&(observedOwner==nint.Zero||observedOwner==side);
    if(!clean)foreach(var (name,invalidate) in deferred)invalidate?.Invoke(name);
    deferred.Clear();return clean;}
  public void Dispose(){if(!done)Finish(false,nint.Zero);}
}
