// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// A point cloud is a plain text file (x y z [intensity [class [r g b]]] per line) attached to a
// drawing (the objects are in hostdbmgd, Teigha.PointCloudCollection); here the enums and attaching.
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.PointCloudCollection;

namespace HostMgd.PointClouds;

public enum OpenModeMdg { ForRead = 0, ForWrite = 1, ForNotify = 2, OpenForRead = ForRead }

public enum FeatureType
{
    FeaturesPlane = 1, FeaturesCylinder = 2, FeaturesSphere = 4, FeaturesCone = 8, FeaturesTorus = 16,
    FeaturesPlanes2Inter = 32, FeaturesPlanes3Inter = 64, FeaturesAll = 127,
}

/// <summary>What the host program uses: attaching clouds and reading their files.</summary>
public static class PointCloudHost
{
    internal const string DictionaryName = "NCAD_POINTCLOUDS";

    /// <summary>Adds a definition for the file and an insertion in model space moved by the offset.</summary>
    public static ObjectId Attach(Database db, string file, Vector3d offset)
    {
        _ = CloudData.Load(file) ?? throw new FileNotFoundException("Point cloud file not found.", file);
        using var tr = db.TransactionManager.StartTransaction();
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        DBDictionary clouds;
        if (named.Contains(DictionaryName)) clouds = (DBDictionary)tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
        else { clouds = new DBDictionary(); named.SetAt(DictionaryName, clouds); tr.AddNewlyCreatedDBObject(clouds, true); }
        var name = Path.GetFileNameWithoutExtension(file);
        for (int n = 2; clouds.Contains(name); n++) name = Path.GetFileNameWithoutExtension(file) + "_" + n;
        var definition = new PointCloudDefinitionObject { FileName = file, CloudName = name };
        clouds.SetAt(name, definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var insertion = new PointCloudInsertionEntity { DefinitionId = definition.ObjectId, Placement = Matrix3d.Displacement(offset) };
        insertion.SetDatabaseDefaults(db);
        var id = model.AppendEntity(insertion);
        tr.AddNewlyCreatedDBObject(insertion, true);
        tr.Commit();
        return id;
    }

    internal static CloudData Points(PointCloudInsertionEntity entity) => entity.Points();
    internal static CloudData Load(string file) => CloudData.Load(file);
}
