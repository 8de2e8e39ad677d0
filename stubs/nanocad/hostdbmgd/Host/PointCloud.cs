// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// A point cloud is a plain text file (x y z [intensity [class [r g b]]] per line) attached to a
// drawing: a definition object names the file, an insertion entity in model space places it
// (the point-cloud API over them is in hostPointCloudsMgd).
using System.Globalization;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Teigha.PointCloudCollection;

/// <summary>The drawing object naming a cloud file.</summary>
public class PointCloudDefinitionObject : DBObject
{
    public string FileName { get; set; }
    public string CloudName { get; set; }
}

/// <summary>The model-space entity placing a cloud definition with a transformation.</summary>
public class PointCloudInsertionEntity : Entity
{
    public ObjectId DefinitionId { get; set; }
    public Matrix3d Placement { get; set; } = Matrix3d.Identity;

    /// <summary>The points of the definition's file; null when it cannot be read.</summary>
    public CloudData Points()
    {
        var id = DefinitionId;
        if (id.IsNull || id.IsErased || id.Database == null) return null;
        return CloudData.Load((id.Database.Find(id.H) as PointCloudDefinitionObject)?.FileName);
    }

    protected internal override void Transform(Matrix3d transform) => Placement = transform * Placement;

    /// <summary>The extents of the placed points.</summary>
    protected internal override Extents3d Bounds()
    {
        var cloud = Points();
        if (cloud == null || cloud.Count == 0) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.NullExtents);
        var first = cloud.Point(0).TransformBy(Placement);
        var extents = new Extents3d(first, first);
        for (int i = 1; i < cloud.Count; i++) extents.AddPoint(cloud.Point(i).TransformBy(Placement));
        return extents;
    }
}

/// <summary>Points read from a cloud file.</summary>
public sealed class CloudData
{
    static readonly Dictionary<string, (DateTime Stamp, CloudData Data)> Cache = new(StringComparer.Ordinal);
    public double[] Coordinates { get; init; }
    public ushort[] Intensity { get; init; }
    public byte[] Classes { get; init; }
    public uint[] Rgb { get; init; }
    public int Count => Coordinates.Length / 3;
    public Point3d Point(int i) => new(Coordinates[3 * i], Coordinates[3 * i + 1], Coordinates[3 * i + 2]);

    /// <summary>The file's points, read once per file version; null when the file is missing.</summary>
    public static CloudData Load(string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
        var stamp = File.GetLastWriteTimeUtc(file);
        lock (Cache)
        {
            if (Cache.TryGetValue(file, out var cached) && cached.Stamp == stamp) return cached.Data;
            var data = CloudData.Read(file);
            Cache[file] = (stamp, data);
            return data;
        }
    }

    public static CloudData Read(string path)
    {
        var xyz = new List<double>();
        var intensity = new List<ushort>();
        var classes = new List<byte>();
        var rgb = new List<uint>();
        int lines = 0;
        foreach (var raw in File.ReadLines(path))
        {
            var parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || parts[0].StartsWith('#')) continue;
            lines++;
            for (int k = 0; k < 3; k++) xyz.Add(double.Parse(parts[k], CultureInfo.InvariantCulture));
            if (parts.Length >= 4) intensity.Add(ushort.Parse(parts[3], CultureInfo.InvariantCulture));
            if (parts.Length >= 5) classes.Add(byte.Parse(parts[4], CultureInfo.InvariantCulture));
            if (parts.Length >= 8) rgb.Add((uint)(byte.Parse(parts[5], CultureInfo.InvariantCulture) << 16 | byte.Parse(parts[6], CultureInfo.InvariantCulture) << 8 | byte.Parse(parts[7], CultureInfo.InvariantCulture)));
        }
        return new CloudData
        {
            Coordinates = xyz.ToArray(),
            Intensity = intensity.Count == lines ? intensity.ToArray() : null,
            Classes = classes.Count == lines ? classes.ToArray() : null,
            Rgb = rgb.Count == lines ? rgb.ToArray() : null,
        };
    }
}

