/*
 * Turns associative move and rotate history items into validated placement records, and turns
 * those records into transformation matrices for a detached solid. Read checks health, anchor and
 * numeric bounds, and throws a DomainException for anything it cannot express exactly. Sequence
 * takes a JSON snapshot of feature nodes and finds the single ordered chain of mechanical
 * features. Step wraps a placement as a tail feature, and the second Apply overload sends each
 * tail feature either to the placement transform or to ModelFeatureOracle.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;

/// <summary>Fail-closed, read-only placement semantics on a temporary detached clone.</summary>
internal static class ModelPlacementHistory
{
    /// <summary>
    /// An item counts as a placement when it resolves as either a move feature or a rotate feature.
    /// </summary>
    internal static bool IsPlacement(McObjectId id) =>
        id.GetObjectOfType<AssocMoveFeature>() is not null || id.GetObjectOfType<AssocRotateFeature>() is not null;
    internal static McObjectId[] Ids(McObjectId[] ids) => ids.Where(IsPlacement).ToArray();

    internal static ModelPlacement Read(McObjectId id)
    {
        // Need throws instead of returning a flag, so the first failed check ends Read before any
        // later property is read.
        void Need(bool ok, string message) { if (!ok) throw new DomainException("OUT_OF_SCOPE", message); }
        var item = id.GetObjectOfType<HistoryItem>();
        // Missing, suppressed or unhealthy items are rejected, with health judged by the Status
        // text being exactly "Ok".
        Need(item is not null && !item.IsSuppressed && item.Status.ToString() == "Ok", "Placement is unavailable or unhealthy.");
        if (id.GetObjectOfType<AssocMoveFeature>() is { } move)
        {
            var o = move.AssocOffset; Need(!move.CreatesCopy, "Associative copies require a different geometry oracle.");
            // Each offset component must be finite and within ±1,000,000. For example, an X of NaN
            // or 2e6 throws OUT_OF_SCOPE.
            Need(new[] { o.X, o.Y, o.Z }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1_000_000), "Placement displacement is out of bounds.");
            // A move keeps its displacement in Vector and has no Center. Matrix and Same both
            // depend on Center being null for moves.
            return new("move", new(o.X, o.Y, o.Z), null);
        }
        var rotate = id.GetObjectOfType<AssocRotateFeature>();
        Need(rotate is not null, "Unsupported placement type.");
        var anchor = rotate.BasePointParam;
        // The pivot must come from an explicit point parameter with a non-null ID.
        Need(anchor is not null && !anchor.ID.IsNull, "Rotation requires an explicit point anchor; implicit body-center pivots are protected.");
        var anchorPoint = anchor.ID.GetObjectOfType<WorkPoint>();
        Need(anchorPoint is not null && anchorPoint.DefinitionType == WPTDefinitionType.Point, "Rotation requires a native fixed WorkPoint.");
        var p = rotate.BasePoint;
        var anchorPosition = anchorPoint.Position;
        // The stored base point must match the WorkPoint position within 1e-7 on each axis. For
        // example, a base of (10,0,0) against an anchor of (10.000001,0,0) differs by 1e-6 and
        // throws.
        Need(new[] { p.X, p.Y, p.Z }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1_000_000)
            && Math.Abs(p.X - anchorPosition.X) < 1e-7 && Math.Abs(p.Y - anchorPosition.Y) < 1e-7 && Math.Abs(p.Z - anchorPosition.Z) < 1e-7,
            "Rotation pivot must equal its explicit fixed point.");
        // Vector holds the three rotation angles in degrees, and each must be finite and within
        // ±360.
        var angles = new Point3(rotate.RotateX, rotate.RotateY, rotate.RotateZ);
        Need(new[] { angles.X, angles.Y, angles.Z }.All(v => double.IsFinite(v) && Math.Abs(v) <= 360), "Rotation angles are outside supported degrees.");
        return new("rotate", angles, new(p.X, p.Y, p.Z));
    }

    /// <summary>
    /// Returns the X, Y and Z parameter variable IDs in that order. Callers must pass a placement
    /// ID, because a non-move item is dereferenced as a rotate feature.
    /// </summary>
    internal static McObjectId[] Variables(McObjectId id)
    {
        if (id.GetObjectOfType<AssocMoveFeature>() is { } move)
            return [move.OffsetXParamVarID, move.OffsetYParamVarID, move.OffsetZParamVarID];
        var r = id.GetObjectOfType<AssocRotateFeature>()!;
        return [r.RotateXParamVarID, r.RotateYParamVarID, r.RotateZParamVarID];
    }

    internal static ObjectId SourceId(DocumentState state, Transaction tx, McObjectId id)
    {
        var space = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        // Every non-erased model-space entity is mapped from its handle to an McObjectId in the
        // active document and compared with id.
        var candidates = ((BlockTableRecord)tx.GetObject(space, OpenMode.ForRead)).Cast<ObjectId>().ToArray()
            .Where(o => !o.IsErased && McObjectId.FromHandle(o.Handle.Value, McDocument.ActiveDocument.ID) == id).ToArray();
        // Zero or several matches both count as ambiguous.
        if (candidates.Length != 1) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Cannot identify a unique anchor representation.");
        return candidates[0];
    }

    /// <summary>
    /// Returns null for items that are neither move nor rotate. The kind strings here are the ones
    /// Sequence later treats as mechanical nodes.
    /// </summary>
    internal static object? Parameters(McObjectId id)
    {
        if (id.GetObjectOfType<AssocMoveFeature>() is { } move)
        {
            var o = move.AssocOffset;
            return new
            {
                kind = "associative_move",
                offset = new[] { o.X, o.Y, o.Z },
                creates_copy = move.CreatesCopy,
                variables = Variables(id).Select(v => v.ToString()).ToArray(),
                units = "drawing_units",
            };
        }
        var rotate = id.GetObjectOfType<AssocRotateFeature>();
        if (rotate is null) return null;
        var p = rotate.BasePoint;
        return new
        {
            kind = "associative_rotate",
            base_point = new[] { p.X, p.Y, p.Z },
            base_point_id = rotate.BasePointParam.ID.IsNull ? null : rotate.BasePointParam.ID.ToString(),
            angles = new[] { rotate.RotateX, rotate.RotateY, rotate.RotateZ },
            order = "X_Y_Z",
            variables = Variables(id).Select(v => v.ToString()).ToArray(),
        };
    }

    internal static Matrix3d Matrix(ModelPlacement placement)
    {
        var v = placement.Vector;
        if (placement.Kind == "move") return Matrix3d.Displacement(new Vector3d(v.X, v.Y, v.Z));
        var c = placement.Center!; var center = new Point3d(c.X, c.Y, c.Z); const double radians = Math.PI / 180;
        // The product applies right to left: X first, then Y, then Z, all about the same center,
        // which matches the reported order "X_Y_Z". For example, 90° becomes π/2 radians.
        return Matrix3d.Rotation(v.Z * radians, Vector3d.ZAxis, center) * Matrix3d.Rotation(v.Y * radians, Vector3d.YAxis, center) * Matrix3d.Rotation(v.X * radians, Vector3d.XAxis, center);
    }

    /// <summary>
    /// Two placements are the same when their kinds match, their vectors agree within 1e-7 per
    /// axis, and their centers are either both absent or both near.
    /// </summary>
    internal static bool Same(ModelPlacement a, ModelPlacement b) =>
        a.Kind == b.Kind && Near(a.Vector, b.Vector) && (a.Center is null && b.Center is null || a.Center is not null && b.Center is not null && Near(a.Center, b.Center));
    private static bool Near(Point3 a, Point3 b) => Math.Abs(a.X - b.X) < 1e-7 && Math.Abs(a.Y - b.Y) < 1e-7 && Math.Abs(a.Z - b.Z) < 1e-7;

    internal static string[] Sequence(JsonElement snapshot, Action? cancel = null)
    {
        var nodes = snapshot.GetProperty("nodes").EnumerateArray().ToArray();
        // Mechanical nodes are those whose parameters object has a kind of extrusion, revolution,
        // associative move or associative rotate.
        var mechanical = nodes.Where(n => n.GetProperty("parameters") is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("kind", out var kind) && kind.GetString() is "extrusion" or "revolution" or "associative_move" or "associative_rotate")
            .Select(n => n.GetProperty("mc_id").GetString()!).ToArray();
        var links = nodes.Select(n => new ModelSequenceLink(n.GetProperty("mc_id").GetString()!, n.GetProperty("native_order_before_id").GetString()))
            .ToList();
        // External sources are added with no predecessor unless a node already uses that ID, so
        // chains can end at them.
        foreach (var source in snapshot.GetProperty("external_sources").EnumerateArray())
        {
            var second = source.GetProperty("id").GetString()!;
            if (!links.Any(l => l.Id == second)) links.Add(new(second, null));
        }
        var chains = new List<string[]>();
        // Each mechanical node is tried as a chain tip. Only MODEL_ORDER_UNAVAILABLE failures are
        // ignored; other errors propagate.
        foreach (var tip in mechanical)
        {
            try
            {
                cancel?.Invoke();
                chains.Add(ModelFeatureSequence.FromHistory(links.ToArray(), mechanical, tip, snapshot.GetProperty("last_item").GetString(), cancel));
            }
            catch (DomainException e) when (e.Error.code == "MODEL_ORDER_UNAVAILABLE") { }
        }
        // Exactly one tip must yield a chain. Zero, or two or more, means the order is ambiguous.
        if (chains.Count != 1) throw new DomainException("MODEL_ORDER_UNAVAILABLE", "One unambiguous ordered feature chain is required for native placement.");
        return chains[0];
    }

    internal static JsonElement WithoutOrderLinks(JsonElement[] nodes)
    {
        // Round-tripping through raw JSON gives a mutable array, so the input elements are left
        // untouched.
        var json = (System.Text.Json.Nodes.JsonArray)System.Text.Json.Nodes.JsonNode.Parse(Wire.Element((object)nodes).GetRawText())!;
        foreach (System.Text.Json.Nodes.JsonNode node in json)
        {
            // Order links are removed both at node level and inside parameters.
            node.AsObject().Remove("native_order_before_id");
            if (node["parameters"] is System.Text.Json.Nodes.JsonObject parameters)
                parameters.Remove("native_order_before_id");
        }
        return Wire.Element((object)json);
    }

    internal static void Apply(Solid3d detached, ModelPlacement placement, Action cancel)
    {
        // cancel runs before the solid is transformed.
        cancel();
        detached.TransformBy(Matrix(placement));
    }

    /// <summary>
    /// Read throws for unsupported or unhealthy placements, so only validated placements become
    /// tail features. The other ID and text fields are left null or empty.
    /// </summary>
    internal static DrawingProfileWriter.TailFeature Step(McObjectId id) => new(id, McObjectId.Null, McObjectId.Null,
        "placement", null, "", Read(id));

    internal static void Apply(Solid3d detached, DrawingProfileWriter.TailFeature step, Action cancel)
    {
        // A tail feature with no placement must carry both a Definition and an Operation.
        if (step.Placement is not null) Apply(detached, step.Placement, cancel);
        else ModelFeatureOracle.Apply(detached, step.Definition!, step.Operation!, cancel);
    }
}
