// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The point-cloud API the bridge calls: wrappers over the insertion entity, its definition, the
// cloud's points and a vertex iterator. Stored geometric features: the stand-in's clouds have none.
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.PointCloudCollection;

namespace HostMgd.PointClouds;

public static class PointCloudBridgeMdg
{
    /// <summary>
    /// Finds a cloud object of an open drawing (the active one first) by its ObjectId pointer
    /// (the handle) or by its object pointer.
    /// </summary>
    static T Find<T>(IntPtr pointer) where T : DBObject
    {
        var documents = ApplicationServices.Application.DocumentManager.Cast<ApplicationServices.Document>()
            .OrderBy(d => d == ApplicationServices.Application.DocumentManager.MdiActiveDocument ? 0 : 1).ToArray();
        foreach (var document in documents)
        {
            var db = document.Database;
            if (db.TryGetObjectId(new Handle(pointer.ToInt64()), out var id) && !id.IsNull)
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                if (tr.GetObject(id, OpenMode.ForRead, true) is T found) return found;
            }
        }
        foreach (var document in documents)
        {
            var db = document.Database;
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in model)
                if (tr.GetObject(id, OpenMode.ForRead) is T entity && entity.UnmanagedObject == pointer) return entity;
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!named.Contains(PointCloudHost.DictionaryName)) continue;
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(named.GetAt(PointCloudHost.DictionaryName), OpenMode.ForRead))
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is T definition && definition.UnmanagedObject == pointer) return definition;
        }
        return null;
    }

    public static bool isPointCloudInsertion(IntPtr objectIdPointer) => Find<PointCloudInsertionEntity>(objectIdPointer) != null;
    /// <summary>
    /// This stub ignores the mode: Find opens each object for read only. The host API takes the
    /// mode to say how the object is opened.
    /// </summary>
    public static PointCloudInsertion asPointCloudInsertion(IntPtr objectIdPointer, OpenModeMdg mode) =>
        Find<PointCloudInsertionEntity>(objectIdPointer) is { } entity ? new PointCloudInsertion(entity) : null;
    public static PointCloudInsertion asPointCloudInsertionByEntity(IntPtr entityPointer, OpenModeMdg mode) => asPointCloudInsertion(entityPointer, mode);
    public static PointCloudDefinition asPointCloudDefinitionByObject(IntPtr objectPointer, OpenModeMdg mode) =>
        Find<PointCloudDefinitionObject>(objectPointer) is { } definition ? new PointCloudDefinition(definition) : null;
}

public sealed class PointCloudDefinition : IDisposable
{
    readonly PointCloudDefinitionObject _object;
    internal PointCloudDefinition(PointCloudDefinitionObject definition) { _object = definition; }
    public ObjectId ObjectId => _object.ObjectId;
    public string CloudFileName => _object.FileName;
    public string CloudName => _object.CloudName;
    /// <summary>Loaded when the cloud file can be read.</summary>
    public bool isLoaded => PointCloudHost.Load(_object.FileName) != null;
    public void Dispose() { }
}

public sealed class PointCloudInsertion : IDisposable
{
    readonly PointCloudInsertionEntity _entity;
    internal PointCloudInsertion(PointCloudInsertionEntity entity) { _entity = entity; }
    public ObjectId ObjectId => _entity.ObjectId;
    public ObjectId PointCloudDefinitionID => _entity.DefinitionId;
    public Extents3d GeometricExtents => _entity.GeometricExtents;
    public PointCloudInfo CloudInfo() => PointCloudHost.Points(_entity) is { } data ? new PointCloudInfo(data, _entity.Placement) : null;
    /// <summary>Iterates all points of the cloud (level of detail and flags are not used by the stand-in).</summary>
    public PointCloudVertexIterator AllVertexIterator(int level, bool updateOnReleasing, bool loadAll) =>
        PointCloudHost.Points(_entity) is { } data ? new PointCloudVertexIterator(data, _entity.Placement) : null;
    public void Dispose() { }
}

public sealed class PointCloudInfo : IDisposable
{
    readonly CloudData _data;
    internal PointCloudInfo(CloudData data, Matrix3d placement) { _data = data; Transformation = placement; BackTransformation = placement.Inverse(); }
    public ulong PointsCount => (ulong)_data.Count;
    /// <summary>One node holding every point.</summary>
    public int NodesCount => _data.Count == 0 ? 0 : 1;
    public double TreeDepth => _data.Count == 0 ? 0 : 1;
    /// <summary>Bits of the data present: 1 points, 2 intensity, 4 classification, 256 colour.</summary>
    public ulong DataScheme => (_data.Count > 0 ? 1UL : 0) | (_data.Intensity != null ? 2UL : 0) | (_data.Classes != null ? 4UL : 0) | (_data.Rgb != null ? 256UL : 0);
    public int DataEncoderState => 0;
    public Matrix3d Transformation { get; }
    public Matrix3d BackTransformation { get; }
    public bool IsDataValid(ulong flag) => flag != 0 && (DataScheme & flag) == flag;
    public uint getFirstGeometricFeature(FeatureType type) => uint.MaxValue;
    public uint getNextGeometricFeature(uint feature) => uint.MaxValue;
    public uint getGeometricFeaturesCount(FeatureType type) => 0;
    public bool isGeometricFeatureValid(uint feature) => false;
    public GeometricFeature getGeometricFeature(uint feature) => null;
    public void Dispose() { }
}

public sealed class PointCloudVertexIterator : IDisposable
{
    readonly CloudData _data;
    readonly Matrix3d _placement;
    long _index;
    internal PointCloudVertexIterator(CloudData data, Matrix3d placement) { _data = data; _placement = placement; }
    public bool IsEmpty => _data.Count == 0;
    public bool IsEnd => _index >= _data.Count;
    public bool IsReadOnly => true;
    public ulong Index => (ulong)_index;
    public bool MoveFirst() { _index = 0; return !IsEnd; }
    public bool Next() { if (IsEnd) return false; _index++; return !IsEnd; }
    public bool IsIndexValid(ulong index) => index < (ulong)_data.Count;
    public bool SetIteratorTo(ulong index) { if (!IsIndexValid(index)) return false; _index = (long)index; return true; }
    /// <summary>The point as stored in the file.</summary>
    public Point3d BaseVertex => _data.Point(Current);
    /// <summary>The point placed in the drawing.</summary>
    public Point3d Vertex => _data.Point(Current).TransformBy(_placement);
    public ushort Intensity => _data.Intensity?[Current] ?? 0;
    public byte Class => _data.Classes?[Current] ?? 0;
    public uint ColorRGB => _data.Rgb?[Current] ?? 0;
    public PointCloudInfo CloudInfo() => new(_data, _placement);
    int Current => IsEnd ? throw new InvalidOperationException("The iterator is at its end.") : (int)_index;
    public void Dispose() { }
}

public class GeometricFeature : IDisposable
{
    public uint Feature { get; protected init; }
    public FeatureType Type { get; protected init; }
    public string Name { get; protected init; }
    public ulong Population { get; protected init; }
    public double Deviation { get; protected init; }
    public Point3d Origin { get; protected init; }
    public Vector3d Guide { get; protected init; }
    public double Height { get; protected init; }
    public double Radius { get; protected init; }
    public uint Plane1 { get; protected init; } = uint.MaxValue;
    public uint Plane2 { get; protected init; } = uint.MaxValue;
    public void Dispose() { }
}

public sealed class PlaneFeature : GeometricFeature
{
    public Vector3d Normal { get; init; }
    public static PlaneFeature asPlaneFeature(GeometricFeature feature) => feature as PlaneFeature;
}

public sealed class CylinderFeature : GeometricFeature
{
    public static CylinderFeature asCylinderFeature(GeometricFeature feature) => feature as CylinderFeature;
}

public sealed class SphereFeature : GeometricFeature
{
    public Point3d Center { get; init; }
    public static SphereFeature asSphereFeature(GeometricFeature feature) => feature as SphereFeature;
}

public sealed class ConeFeature : GeometricFeature
{
    public double Radius1 { get; init; }
    public double Radius2 { get; init; }
    public static ConeFeature asConeFeature(GeometricFeature feature) => feature as ConeFeature;
}

public sealed class TorusFeature : GeometricFeature
{
    public double MajorRadius { get; init; }
    public double MinorRadius { get; init; }
    public static TorusFeature asTorusFeature(GeometricFeature feature) => feature as TorusFeature;
}

public sealed class Planes2IntersectionFeature : GeometricFeature
{
    public Point3d Start { get; init; }
    public Point3d End { get; init; }
    public static Planes2IntersectionFeature asPlanes2IntersectionFeature(GeometricFeature feature) => feature as Planes2IntersectionFeature;
}

public sealed class Planes3IntersectionFeature : GeometricFeature
{
    public uint Plane3 { get; init; } = uint.MaxValue;
    public Point3d Point { get; init; }
    public static Planes3IntersectionFeature asPlanes3IntersectionFeature(GeometricFeature feature) => feature as Planes3IntersectionFeature;
}
