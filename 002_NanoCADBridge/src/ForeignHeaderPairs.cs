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
  public void Dispose(){if(!done)Finish(false,nint.Zero);}
}
