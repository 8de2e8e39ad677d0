using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Doc = Multicad.DatabaseServices.McDocumentsManager;
#if !NETFRAMEWORK
using Multicad.CustomJig;
using Multicad.Runtime;
#endif

namespace NanoCADBridge;

internal static class ModelSketchSupport
{
    private static void Need(bool ok, string message)
    {
        if (!ok) throw new DomainException("MODEL_UPDATE_FAILED", message, false, null);
    }

    internal static void Apply(PlanarSketch sketch, JsonElement definition, HashSet<McObjectId> created)
    {
        if (definition.TryGetProperty("update_support_id", out var id))
        {
            var o = sketch.PlanarEntityID;
            Need(!o.IsNull && o.ToString().Equals(id.GetString(), StringComparison.OrdinalIgnoreCase), "The sketch support changed; read current history.");
            var plane = o.GetObjectOfType<WorkPlane>();
            Need(plane?.DefinitionType == WPLDefinitionType.Driven, "Only an existing offset support can be edited by this route.");
            var current = Offset(plane!);
            var value = plane!.ParamVal;
            Need(current is not null && double.IsFinite(value), "The current support offset is unavailable.");
            plane.ParamVal = value + definition.GetProperty("offset").GetDouble() - current!.Value;
            plane.DbEntity.Update();
            return;
        }
        var axis = definition.GetProperty("reference_plane").GetString();
        var history = Doc.GetActiveSheet().Get3dHistory();
        var reference = history.GetGCSElement(axis switch { "XY" => GCSElementType.XYPlane, "YZ" => GCSElementType.YZPlane, _ => GCSElementType.ZXPlane }) as WorkPlane;
        Need(reference is not null, "The document reference plane is unavailable.");
        created.Add(((McObject)reference!).ID);
        var result = new WorkPlane();
        McObjectManager.Add2Document(result.DbObject);
        created.Add(result.ID);
        reference.DbEntity.Update();
        McObjectManager.UpdateAll();
        var support = reference.Position;
        try
        {
        var target = new McGeomParam();
        target.Init(((McObject)reference).ID, support.PointOnPlane);
        Need(!target.IsNull && target.ID == ((McObject)reference).ID, "Reference plane binding has no matching native target.");
        var offset = new McGeomParam { Param = definition.GetProperty("offset").GetDouble() };
        Need(result.SetDefinition(WPLDefinitionType.Driven, new[] { target, offset }), "Native offset plane definition was rejected.");
        result.DbEntity.Update();
        McObjectManager.UpdateAll();
        sketch.PlanarEntityID = result.ID;
        sketch.DbEntity.Update();
        }
        finally { support?.Dispose(); }
    }

    private static double? Offset(WorkPlane? plane)
    {
        if (plane is null || plane.DefinitionType != WPLDefinitionType.Driven) return null;
        var p = plane.GetDefinitionParams().ToArray();
        var reference = p.Length == 2 && !p[0].IsNull ? p[0].ID.GetObjectOfType<WorkPlane>() : null;
        if (reference is null) return null;
        var source = reference.Position;
        try { var actual = plane.Position; try { return source.SignedDistanceTo(actual.PointOnPlane); } finally { actual?.Dispose(); } }
        finally { source?.Dispose(); }
    }

    internal static bool Verify(PlanarSketch sketch, JsonElement d)
    {
        var plane = sketch.PlanarEntityID.IsNull ? null : sketch.PlanarEntityID.GetObjectOfType<WorkPlane>();
        return plane?.DefinitionType == WPLDefinitionType.Driven && Offset(plane) is double actual
            && Math.Abs(actual - d.GetProperty("offset").GetDouble()) < 1e-7;
    }

    internal static object Read(PlanarSketch sketch)
    {
        var id = sketch.PlanarEntityID;
        var plane = id.IsNull ? null : id.GetObjectOfType<WorkPlane>();
        return new
        {
            kind = "sketch",
            support_id = id.IsNull ? null : id.ToString(),
            support_definition = plane?.DefinitionType.ToString(),
            support_offset = Offset(plane),
            support_parameter_id = plane is null || plane.ParamVarID.IsNull ? null : plane.ParamVarID.ToString()
        };
    }
}
