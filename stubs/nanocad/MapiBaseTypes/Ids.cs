// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System.Collections;
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("mapimgd")]

namespace Multicad
{
    public enum EntityGeometryType { Unknown, kLineGeometry, LineSeg = kLineGeometry, kArcGeometry, GT_NURB_CURVE, GT_POLYLINE, Plane }

    /// <summary>What the id table knows of one id: its object, owner document, handle and, for faces/edges/vertices, the marker.</summary>
    internal sealed class McIdEntry
    {
        public McObject Object; public McObjectId Document; public long Handle; public McObjectId Parent; public long GsMarker; public char Kind; public long Serial;
    }

    internal static class McIdTable
    {
        public static readonly Dictionary<Guid, McIdEntry> Entries = new();
        public static long Counter;
        public static McIdEntry Get(Guid g) => g != Guid.Empty && Entries.TryGetValue(g, out var e) ? e : null;
        public static McObjectId Add(McIdEntry e) { var id = new McObjectId(Guid.NewGuid()); e.Serial = ++Counter; Entries[id.Guid] = e; return id; }
    }

    public struct McObjectId : IEquatable<McObjectId>
    {
        internal readonly Guid Guid;
        public McObjectId(Guid guid) { Guid = guid; }
        internal McIdEntry Entry => McIdTable.Get(Guid);
        public static McObjectId Null => default;
        public bool IsNull => Guid == Guid.Empty;
        public static McObjectId NewID() => McIdTable.Add(new McIdEntry());
        public long Handle => Entry?.Handle ?? 0;
        public long GsMarker => Entry?.GsMarker ?? 0;
        public bool IsFace => Entry?.Kind == 'F';
        public bool IsEdge => Entry?.Kind == 'E';
        public bool IsVertex => Entry?.Kind == 'V';
        public bool IsInexactFEV => false;
        public McObjectId ParentId => Entry?.Parent ?? Null;
        public McObjectId GetParentId() => ParentId;
        public McObjectId GetParentId(bool top) { var p = ParentId; while (top && !p.ParentId.IsNull) p = p.ParentId; return p; }
        public McObjectId HostFeatureOrParentId => GetHostFeatureOrParentId();
        public McObjectId GetHostFeatureOrParentId(bool top = false) { var e = Entry; var creator = e?.Object == null && e != null ? e.Parent.GetObject()?.SubentCreator(e.GsMarker) ?? Null : Null; return e?.Object?.HostFeatureOrParent ?? (creator.IsNull ? GetParentId(top) : creator); }
        public McObjectId IdHostDoc => Entry?.Document ?? Null;
        public McObjectId IdHostTopDoc => Entry?.Document.GetObject()?.TopDocumentId ?? IdHostDoc;
        public string ClassName => QueryObjectType()?.Name ?? "";
        public McObject GetObject() { var e = Entry; return e?.Object == null || e.Object.IsErasedObject ? null : e.Object; }
        public T GetObjectOfType<T>() where T : class => GetObject() as T;
        public bool IdentifiesObjectOfType<T>() where T : class => GetObject() is T;
        public Type QueryObjectType() => GetObject()?.GetType();
        public Guid? QueryObjectTypeID() => QueryObjectType()?.GUID;
        public RefKeyFEV RefKey => IsFace || IsEdge || IsVertex ? new RefKeyFEV(GsMarker, Entry.Kind) : new RefKeyFEV(0, ' ');
        public static McObjectId FromRefKey(McObjectId owner, RefKeyFEV key) => key == null || key.IsNull ? Null : Sub(owner, key.Marker, key.Kind);
        /// <summary>The face ('F'), edge ('E') or vertex ('V') id for a marker on a body; the body says which kind a marker is.</summary>
        public static McObjectId FromGsMarker(McObjectId owner, long marker)
        {
            var o = owner.GetObject(); var kind = o?.SubentKind(marker) ?? ' ';
            return kind == ' ' ? Null : Sub(owner, marker, kind);
        }
        internal static McObjectId Sub(McObjectId owner, long marker, char kind)
        {
            foreach (var kv in McIdTable.Entries) if (kv.Value.Parent == owner && kv.Value.GsMarker == marker && kv.Value.Kind == kind) return new McObjectId(kv.Key);
            var oe = owner.Entry; return oe == null ? Null : McIdTable.Add(new McIdEntry { Parent = owner, GsMarker = marker, Kind = kind, Document = oe.Document });
        }
        public static McObjectId FromHandle(long handle, McObjectId document) => document.GetObject()?.ResolveHandle(handle) ?? Null;
        public bool ToHandle(ref long handle, ref McObjectId document) { var e = Entry; if (e == null || e.Handle == 0) return false; handle = e.Handle; document = e.Document; return true; }
        public IntPtr ToOldIdPtr() => Entry?.Object?.OldIdPtr ?? IntPtr.Zero;
        public static McObjectId FromOldIdPtr(IntPtr ptr) { foreach (var kv in McIdTable.Entries) if (ptr != IntPtr.Zero && kv.Value.Object?.OldIdPtr == ptr) return new McObjectId(kv.Key); return Null; }
        public bool Equals(McObjectId other) => Guid == other.Guid;
        public override bool Equals(object obj) => obj is McObjectId o && Equals(o);
        public static bool Equals(McObjectId a, McObjectId b) => a.Guid == b.Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(McObjectId a, McObjectId b) => a.Guid == b.Guid;
        public static bool operator !=(McObjectId a, McObjectId b) => a.Guid != b.Guid;
        public override string ToString() => Guid.ToString("B").ToUpperInvariant();
    }

    /// <summary>Key of a face/edge/vertex that stays valid across rebuilds (marker and kind).</summary>
    public sealed class RefKeyFEV : IDisposable
    {
        internal readonly long Marker; internal readonly char Kind;
        internal RefKeyFEV(long marker, char kind) { Marker = marker; Kind = kind; }
        public bool IsNull => Marker == 0;
        public void Dispose() { }
    }

    public sealed class McObjectComplexId : IDisposable
    {
        public McObjectComplexId() { }
        public McObjectComplexId(McObjectId id) { TargetId = id; }
        public McObjectId TargetId { get; }
        public McObjectId LeafId => TargetId;
        public McObjectId TopId => TargetId.IsFace || TargetId.IsEdge || TargetId.IsVertex ? TargetId.ParentId : TargetId;
        public List<McObjectId> Objects => TargetId.IsNull ? new() : new() { TargetId };
        public bool IsNull => TargetId.IsNull;
        public bool IsSimple => !IsSubent;
        public bool IsSubent => TargetId.IsFace || TargetId.IsEdge || TargetId.IsVertex;
        public bool IsXref => false;
        public void Dispose() { }
    }

    /// <summary>Root of every Multicad object; each gets its id when made.</summary>
    public abstract class McObject : IDisposable, IEnumerable
    {
        protected McObject() { ID = McIdTable.Add(new McIdEntry { Object = this }); }
        public McObjectId ID { get; protected set; }
        public enum OpenMode { OpenForRead, OpenForWrite }
        public T Cast<T>(bool check = true) where T : class => this as T;
        public virtual void Dispose() { }
        IEnumerator IEnumerable.GetEnumerator() { yield break; }
        internal virtual bool IsErasedObject => false;
        internal virtual McObjectId ResolveHandle(long handle) => McObjectId.Null;
        internal virtual char SubentKind(long marker) => ' ';
        /// <summary>The feature that made a face/edge/vertex of this body, or null.</summary>
        internal virtual McObjectId SubentCreator(long marker) => McObjectId.Null;
        internal virtual McObjectId HostFeatureOrParent => McObjectId.Null;
        internal virtual McObjectId TopDocumentId => ID;
        internal virtual IntPtr OldIdPtr => IntPtr.Zero;
    }
}

namespace Multicad.Constants
{
    public enum GeometryType { Unknown, LineSeg, CircArc, PolyLine, Nurbs }
}

namespace Multicad
{
    /// <summary>Outcome of a placement call (read with IsSuccess()).</summary>
    public readonly struct hresult { readonly bool ok; public hresult(bool ok) { this.ok = ok; } public bool IsSuccess() => ok; }
    /// <summary>Outcome of a dimension point call (read with IsSuccess).</summary>
    public readonly struct McStatus { public McStatus(bool ok) { IsSuccess = ok; } public bool IsSuccess { get; } }
}
