/*
 * Checks native block occurrences (plain BlockReference or MInsertBlock) and their owned
 * attributes, then moves them by a matrix and compares the native result with expectations
 * computed independently. Resolve checks that the occurrence sits in the requested space,
 * validates the root placement and each attribute, limits the total size of the attribute
 * snapshots, and builds a Resolved record that carries the placement graph. Prepare and
 * DuplicatePreview build detached copies for previews. TransformMatrix first captures expected
 * states from detached oracle copies, then transforms the live or preview objects and compares
 * matrices, properties, attribute positions, rotations and alignment anchors. Apply re-checks the
 * scope, runs the transform and confirms that the occurrence, owner, definition and attribute
 * identities did not change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using Runtime = Teigha.Runtime;

namespace NanoCADBridge;

static class CadBlockMover
{
    /// <summary>
    /// Throws a DomainException with the UNSUPPORTED_BLOCK_CONTENT code when the condition is
    /// false, using the given message as the error text.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new DomainException("UNSUPPORTED_BLOCK_CONTENT", message); }
    /// <summary>
    /// Compares one native value with its expected value using the BlockMoveGeometry.Close
    /// tolerance. A mismatch is reported as TRANSFORM_MISMATCH, not as unsupported content.
    /// </summary>
    static void Close(double actual, double expected) { if (!BlockMoveGeometry.Close(actual, expected)) throw new DomainException("TRANSFORM_MISMATCH", "Native block/attribute transform differs from the independent WCS result."); }
    /// <summary>
    /// Accepts only finite values within 1e-9 of zero. Callers pass Z coordinates, the normal's X
    /// and Y, and |Normal.Z| - 1, so a normal of (0,0,-1) passes because |-1| - 1 = 0.
    /// </summary>
    static void Plane(double value) => Require(double.IsFinite(value) && Math.Abs(value) <= 1e-9, "Blocks require finite WCS XY placement at Z=0; reflected native frames are retained.");
    /// <summary>
    /// Requires Z to lie on the plane, drops it, and lets BlockMoveGeometry.Point validate the
    /// resulting 2D point before returning it.
    /// </summary>
    static Point2 XY(Point3d p) { Plane(p.Z); var e = new Point2(p.X, p.Y); BlockMoveGeometry.Point(e); return e; }
    /// <summary>
    /// Rejects objects that carry fields, or reactors that CadDrawingGroups431 classifies as
    /// non-organizational.
    /// </summary>
    static void Dependencies(DBObject o) => Require(!o.HasFields && !CadDrawingGroups431.HasNonOrganizationalReactors(o), "Block transformation excludes fields and geometric persistent dependencies; native selection Groups are retained.");

    /// <summary>
    /// Uses an exact GetType comparison rather than `is`, so subclasses of BlockReference other
    /// than MInsertBlock are rejected. Also excludes dynamic and annotative blocks.
    /// </summary>
    internal static void CheckRoot(BlockReference b)
    {
        Require(b.GetType() is Type rootType && (rootType == typeof(BlockReference) || rootType == typeof(MInsertBlock)) && !b.IsDynamicBlock && b.Annotative != AnnotativeStates.True, "Only exact native non-annotative static BlockReference/MInsertBlock occurrences use this placement adapter.");
        Dependencies(b);
        // The insertion point must be at Z=0, and the normal must be +Z or -Z.
        XY(b.Position); Plane(b.Normal.X); Plane(b.Normal.Y); Plane(Math.Abs(b.Normal.Z) - 1);
        var s = b.ScaleFactors;
        // Only the magnitudes must be uniform, so scale (-2, 2, 2) passes as (2, 2, 2) and
        // mirrored placement is still allowed.
        Require(SignedUniform(s.X, s.Y, s.Z), "Block scale magnitudes must be finite, nonzero and uniform; reflected placement is retained.");
        BlockWriteValidation.NormalizeRotation(b.Rotation);
        if (b is MInsertBlock array)
        {
            // MInsert arrays are accepted only when they have no attributes; their array
            // parameters are validated separately.
            Require(array.AttributeCollection.Cast<ObjectId>().Any() is false, "MInsert placement supports attribute-free occurrences; per-item attributes need their owning adapter.");
            NativeBlockArrayValidation384.Validate(CadBlockArray384.Parameters(array));
        }
    }
    internal static bool SignedUniform(double x, double y, double z) => BlockMoveGeometry.UniformScale(Math.Abs(x), Math.Abs(y), Math.Abs(z));
    /// <summary>
    /// Requires the position and the alignment point at Z=0, a normal of +Z or -Z, positive finite
    /// height and width factor, and finite rotation and thickness.
    /// </summary>
    internal static void RequireAttributeGeometry(AttributeReference a)
    {
        XY(a.Position); XY(a.AlignmentPoint); Plane(a.Normal.X); Plane(a.Normal.Y); Plane(Math.Abs(a.Normal.Z) - 1);
        Require(double.IsFinite(a.Height) && a.Height > 0 && double.IsFinite(a.WidthFactor) && a.WidthFactor > 0 && double.IsFinite(a.Rotation) && double.IsFinite(a.Thickness), "Owned attribute geometry must be finite and planar.");
    }
    internal static object AttributeSnapshot(AttributeReference a, Action cancel) => Capture(a, cancel);
    /// <summary>
    /// Produces the AttributeState used both as the expected oracle and as the actual result after
    /// a transform. This is why every support check runs here, before any snapshot is taken.
    /// </summary>
    static AttributeState Capture(AttributeReference a, Action cancel)
    {
        // Allowed cases are: the exact AttributeReference type, not constant, either multiline or
        // single-line with left/center/right horizontal mode, a defined vertical mode, and an
        // oblique angle strictly inside ±90 degrees.
        Require(a.GetType() == typeof(AttributeReference) && !a.IsConstant && (a.IsMTextAttribute || a.HorizontalMode is TextHorizontalMode.TextLeft or TextHorizontalMode.TextCenter or TextHorizontalMode.TextRight) && Enum.IsDefined(typeof(TextVerticalMode), a.VerticalMode) && double.IsFinite(a.Oblique) && Math.Abs(a.Oblique) < Math.PI / 2,
            "Block placement supports native variable multiline attributes and single-line left/center/right attributes; single-line fit/aligned and Fields require their owning route.");
        Dependencies(a); RequireAttributeGeometry(a);
        if (!a.IsMTextAttribute) Require(StructureWriteValidation.IsPlainAttribute(a.TextString), "Single-line attribute text must be bounded plain text.");
        var multiline = NativeBlockMultiline442.Capture(a, cancel);
        // Position and rotation are stored outside the property JSON because they change on a move
        // and are compared with a tolerance. Multiline text is omitted from Text because it is
        // captured separately. The alignment anchor is recorded only for single-line attributes
        // that are not left/baseline justified.
        return new(XY(a.Position), BlockWriteValidation.NormalizeRotation(a.Rotation), Wire.Element(new { a.Tag, Text = a.IsMTextAttribute ? null : a.TextString, a.Height, a.WidthFactor, a.Oblique, a.Invisible, a.IsConstant, a.IsMTextAttribute, a.LockPositionInBlock, a.IsMirroredInX, a.IsMirroredInY, Style = a.TextStyleId.Handle.ToString(), Layer = a.LayerId.Handle.ToString(), Linetype = a.LinetypeId.Handle.ToString(), a.ColorIndex, LineWeight = (int)a.LineWeight, a.Visible, a.Thickness, Properties = PreservedProperties(a), XData = NativeBlockMultiline442.RootXData(a, cancel), Normal = new double[] { a.Normal.X, a.Normal.Y, a.Normal.Z }, HorizontalMode = (int)a.HorizontalMode, VerticalMode = (int)a.VerticalMode }),
            a.IsMTextAttribute || (a.HorizontalMode == TextHorizontalMode.TextLeft && a.VerticalMode == TextVerticalMode.TextBase) ? null : XY(a.AlignmentPoint), multiline);
    }
    /// <summary>
    /// Position and rotation are left out because they are checked through BlockTransform. Scale
    /// and normal are included, and are compared against a detached reference transformed by the
    /// same matrix, so legitimate changes appear on both sides.
    /// </summary>
    static System.Text.Json.JsonElement Properties(BlockReference b) => Wire.Element(new { Definition = b.BlockTableRecord.Handle.ToString(), Layer = b.LayerId.Handle.ToString(), Linetype = b.LinetypeId.Handle.ToString(), Color = b.ColorIndex, LineWeight = (int)b.LineWeight, b.Visible, Scale = new[] { b.ScaleFactors.X, b.ScaleFactors.Y, b.ScaleFactors.Z }, Normal = new[] { b.Normal.X, b.Normal.Y, b.Normal.Z }, Properties = PreservedProperties(b), Array = b is MInsertBlock array ? CadBlockArray384.Parameters(array) : null });
    /// <summary>
    /// Collects the stored base properties, linetype scale, material, plot style and transparency
    /// flags. Null ids become null handles so that absent values compare equal.
    /// </summary>
    internal static object PreservedProperties(Entity entity)
    {
        var transparency = entity.Transparency; var plot = entity.PlotStyleNameId;
        return new { Base = EntityAdapter.StoredProperties(entity), LineType = entity.LinetypeScale, Material = HandleOrNull(entity.MaterialId), PlotStyleType = plot.Type.ToString(), PlotStyle = HandleOrNull(plot.Id), Transparency = new { transparency.Alpha, transparency.IsByAlpha, transparency.IsByLayer, transparency.IsByBlock } };
    }
    /// <summary>
    /// Unlike Properties, this includes the position (with Z), the raw rotation and each
    /// attribute's full state. DuplicatePreview uses it to prove a copy matches its source.
    /// </summary>
    internal static System.Text.Json.JsonElement Snapshot(Preview preview, Action cancel) => Wire.Element(new { Point = new[] { preview.Reference.Position.X, preview.Reference.Position.Y, preview.Reference.Position.Z }, Rotation = preview.Reference.Rotation, Properties = Properties(preview.Reference), Attributes = preview.Attributes.Select(a => Capture(a, cancel)).ToArray() });
    static void Same(System.Text.Json.JsonElement a, System.Text.Json.JsonElement b) { if (!BlockMoveGeometry.SameProperties(a, b)) throw new DomainException("TRANSFORM_MISMATCH", "Block transformation changed preserved content or properties."); }
    /// <summary>
    /// Checks run in this order: scope, root, each attribute, graph, then placement. CheckRoot runs
    /// a second time after the graph and the tables have been read.
    /// </summary>
    public static Resolved Resolve(BlockReference b, Database db, Transaction tr, ObjectId model, Action cancel)
    {
        // Describes a layer's write state; the current layer is detected by comparing its id with
        // db.Clayer.
        LayerWriteState Layer(ObjectId id) { var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead); return new(l.Name, id == db.Clayer, l.IsDependent, l.IsOff, l.IsFrozen, l.IsLocked); }
        var scope = CadBlockSpace.RequireTopLevel(b, db, tr);
        // Both the occurrence's own space and the active write space must equal the requested
        // model id.
        if (scope.Space != model || CadBlockSpace.RequireWriteSpace(db, tr, scope.Kind, cancel) != model) throw new DomainException("OUT_OF_SCOPE", "Block transform requires an occurrence in the requested active Model or paper layout.");
        CheckRoot(b);
        var ids = new List<ObjectId>(); long bytes = 0;
        foreach (ObjectId id in b.AttributeCollection)
        {
            // cancel() is called for each attribute so a long collection can be aborted. Erased or
            // invalid ids, and members that are not attributes, fail before any cast.
            cancel(); Require(!id.IsErased && !id.IsEffectivelyErased && id.IsValid, "Only live owned attributes are supported."); Require(tr.GetObject(id, OpenMode.ForRead) is AttributeReference, "Unexpected attribute collection member.");
            var a = (AttributeReference)tr.GetObject(id, OpenMode.ForRead); Require(a.OwnerId == b.ObjectId, "Attribute ownership mismatch.");
            // Each attribute must pass the graph leaf check and full capture, and its layer must
            // permit writes.
            CadBlockPlacementGraph.CheckLeaf(a, db, tr, cancel); var state = Capture(a, cancel); Layer(a.LayerId).RequireAttributeWrite();
            // Sums the UTF-8 JSON size of each snapshot. For example, 100 attributes of about
            // 2,400 bytes reach 240,000 bytes, and the attribute that pushes the total past
            // 237,568 makes the method throw.
            bytes += System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, Wire.Json).Length; if (bytes > 237_568) throw new DomainException("ENTITY_TOO_LARGE", "Owned attribute snapshots exceed the actual byte budget.");
            ids.Add(id);
        }
        var graph = CadBlockPlacementGraph.Resolve(b, db, tr, cancel);
        var d = (BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead);
        // The scale comes only from |ScaleFactors.X|, which is sufficient because CheckRoot has
        // already required uniform magnitudes.
        var p = new BlockPlacement(XY(d.Origin), XY(b.Position), b.Rotation, Math.Abs(b.ScaleFactors.X));
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead); var lines = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        // Reuses the writer's Resolved shape with layer "0" and the ByLayer linetype. The leaves
        // are deduplicated, and the unused lists are left empty.
        var resolved = new CadBlockWriter.Resolved(db.BlockTableId, model, b.BlockTableRecord, layers["0"], b.LayerId, lines["ByLayer"], d.Name, Array.Empty<ObjectId>(), Array.Empty<ObjectId>(), graph.Leaves.Select(l => l.Id).Distinct().ToArray(), Array.Empty<ObjectId>(), Array.Empty<BlockAttributeSpec>(), Array.Empty<string>(), p, graph.Vertices) { Graph = graph };
        BlockMoveGeometry.Point(resolved.Placement.BasePoint); CheckRoot(b);
        return new(resolved, ids.ToArray(), graph);
    }
    /// <summary>
    /// Creates a new object that is not in the database, with the same position and definition; an
    /// MInsert also keeps its columns, rows and spacing. Callers copy the normal, rotation, scale
    /// and properties themselves.
    /// </summary>
    static BlockReference DetachedReference(BlockReference original) => original is MInsertBlock array
        ? new MInsertBlock(original.Position, original.BlockTableRecord, array.Columns, array.Rows, array.ColumnSpacing, array.RowSpacing) : new BlockReference(original.Position, original.BlockTableRecord);
    /// <summary>
    /// The caller owns the returned Preview and must dispose it. On any failure, every object
    /// created so far is disposed before the exception is rethrown.
    /// </summary>
    public static Preview Prepare(BlockReference original, Resolved resolved, Transaction tr, Action cancel)
    {
        var r = DetachedReference(original); var attributes = new List<AttributeReference>();
        try
        {
            r.Normal = original.Normal; r.Rotation = original.Rotation; r.ScaleFactors = original.ScaleFactors; r.SetPropertiesFrom(original);
            foreach (var id in resolved.Attributes)
            {
                cancel(); var live = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
                // Multiline attributes are detached through NativeBlockMultiline442 instead of
                // Clone. A non-null ObjectId would mean the copy is still tied to the database.
                var copy = live.IsMTextAttribute ? (AttributeReference)NativeBlockMultiline442.Detached(live, cancel) : (AttributeReference)live.Clone(); attributes.Add(copy); Require(copy.ObjectId.IsNull, "Attribute preview must be detached.");
            }
            // The copy must reproduce the original's BlockTransform within tolerance and have
            // identical preserved properties.
            VerifyMatrix(r, original.BlockTransform); Same(Properties(original), Properties(r));
            return new(r, attributes.ToArray());
        }
        catch { foreach (var a in attributes) a.Dispose(); r.Dispose(); throw; }
    }
    /// <summary>
    /// Copies an existing preview the same way Prepare does, then compares full snapshots of the
    /// source and the copy.
    /// </summary>
    internal static Preview DuplicatePreview(Preview original, Action cancel)
    {
        var source = original.Reference;
        var r = DetachedReference(source); var attributes = new List<AttributeReference>();
        try
        {
            r.Normal = source.Normal; r.Rotation = source.Rotation; r.ScaleFactors = source.ScaleFactors; r.SetPropertiesFrom(source);
            foreach (var a in original.Attributes)
            { cancel(); attributes.Add(a.IsMTextAttribute ? (AttributeReference)NativeBlockMultiline442.Detached(a, cancel) : (AttributeReference)a.Clone()); Require(attributes[^1].ObjectId.IsNull, "Attribute copy preview must be detached."); }
            var result = new Preview(r, attributes.ToArray());
            Same(Snapshot(original, cancel), Snapshot(result, cancel)); return result;
        }
        catch { foreach (var a in attributes) a.Dispose(); r.Dispose(); throw; }
    }
    /// <summary>
    /// Re-runs the root checks on the reference, then compares all 16 matrix entries one by one.
    /// </summary>
    static void VerifyMatrix(BlockReference b, Matrix3d expected)
    { CheckRoot(b); var actual = b.BlockTransform; for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) Close(actual[r, c], expected[r, c]); }
    public static void Transform(BlockReference b, AttributeReference[] attributes, Resolved resolved, EditSpec operation, Transaction tr, Action cancel, bool preview) => TransformMatrix(b, attributes, resolved, CadModifier.Matrix(operation), tr, cancel, preview, operation is Mirror2dSpec);
    /// <summary>
    /// The stage string records how far the method got, so a native exception can be reported as
    /// occurring during capture, reference_transform, attribute_transform or verify.
    /// </summary>
    internal static void TransformMatrix(BlockReference b, AttributeReference[] attributes, Resolved resolved, Matrix3d matrix, Transaction tr, Action cancel, bool preview, bool keepAttributeTextReadable = false)
    {
        string stage = "capture";
        try
        {
            // The placement graph is verified both before and after the changes.
            resolved.Graph?.Verify(tr, cancel);
            // The matrix is applied in world coordinates after the existing placement, so the
            // expected new transform is matrix × BlockTransform.
            var expected = matrix * b.BlockTransform;
            // Transforms a detached twin by the same matrix to obtain the expected properties
            // without touching b.
            using var reference = DetachedReference(b); reference.Normal = b.Normal; reference.Rotation = b.Rotation; reference.ScaleFactors = b.ScaleFactors; reference.SetPropertiesFrom(b); reference.TransformBy(matrix);
            var expectedProperties = Properties(reference);
            var expectedAttributes = new AttributeState[attributes.Length];
            var textMirrors = new (bool X, bool Y)[attributes.Length];
            var expectedMultilines = new System.Text.Json.JsonElement?[attributes.Length];
            for (int i = 0; i < attributes.Length; i++)
            {
                // Remembers the original mirror flags. Transform sets keepAttributeTextReadable
                // only for Mirror2dSpec, and in that case these flags are restored after the
                // transform.
                cancel(); var a = attributes[i]; textMirrors[i] = (a.IsMirroredInX, a.IsMirroredInY);
                // For live multiline attributes, root data is captured before the change so it can
                // be compared afterwards.
                if (!preview && a.IsMTextAttribute) expectedMultilines[i] = NativeBlockMultiline442.RootData(a, tr, cancel);
                var expectedMultiline = NativeBlockMultiline442.Expected(a, matrix, cancel);
                // A detached oracle copy is transformed, and its result becomes the expected state
                // for the real attribute.
                using var keep = a.IsMTextAttribute ? (AttributeReference)NativeBlockMultiline442.Detached(a, cancel) : (AttributeReference)a.Clone(); Require(keep.ObjectId.IsNull, "Attribute transform oracle must be detached."); keep.TransformBy(matrix);
                if (keepAttributeTextReadable) { keep.IsMirroredInX = textMirrors[i].X; keep.IsMirroredInY = textMirrors[i].Y; }
                NativeBlockMultiline442.Same(expectedMultiline, NativeBlockMultiline442.Capture(keep, cancel));
                expectedAttributes[i] = Capture(keep, cancel);
            }
            stage = "reference_transform"; b.TransformBy(matrix);
            stage = "attribute_transform";
            for (int i = 0; i < attributes.Length; i++)
            {
                cancel();
                // Preview attributes are detached, so they are transformed directly. Live
                // attributes are only reopened here, after the reference transform; they are
                // opened ForWrite only when the mirror flags must be reset.
                if (preview) attributes[i].TransformBy(matrix); else attributes[i] = (AttributeReference)tr.GetObject(resolved.Attributes[i], keepAttributeTextReadable ? OpenMode.ForWrite : OpenMode.ForRead);
                if (keepAttributeTextReadable) { attributes[i].IsMirroredInX = textMirrors[i].X; attributes[i].IsMirroredInY = textMirrors[i].Y; }
            }
            stage = "verify";
            VerifyMatrix(b, expected); Same(expectedProperties, Properties(b));
            for (int i = 0; i < attributes.Length; i++)
            {
                // Rotation is compared modulo 2π. IEEERemainder maps the difference into [-π, π],
                // so 6.28318 against 0 becomes about 0.
                var actual = Capture(attributes[i], cancel); Close(actual.Position.X, expectedAttributes[i].Position.X); Close(actual.Position.Y, expectedAttributes[i].Position.Y);
                Close(Math.IEEERemainder(actual.Rotation - expectedAttributes[i].Rotation, Math.PI * 2), 0);
                Same(actual.Properties, expectedAttributes[i].Properties);
                NativeBlockMultiline442.Same(expectedAttributes[i].Multiline, actual.Multiline);
                if (expectedMultilines[i] is JsonElement root) Same(root, NativeBlockMultiline442.RootData(attributes[i], tr, cancel));
                // The presence of an alignment anchor must match, so a transform cannot switch an
                // attribute between aligned and left/baseline modes.
                Require((actual.AlignmentAnchor is null) == (expectedAttributes[i].AlignmentAnchor is null), "Attribute alignment mode changed during transform.");
                if (actual.AlignmentAnchor is { } a && expectedAttributes[i].AlignmentAnchor is { } e) { Close(a.X, e.X); Close(a.Y, e.Y); }
            }
            // For previews only, each definition leaf is copied and transformed to world
            // coordinates. Hatches are only validated, and text entities skip the extents check.
            if (preview)
            {
                foreach (var leaf in resolved.Graph?.Leaves ?? resolved.Definition.PrimitiveIds.Select(id => new CadBlockPlacementGraph.Leaf(id, Matrix3d.Identity)))
                {
                    cancel();
                    var source = (Entity)tr.GetObject(leaf.Id, OpenMode.ForRead);
                    if (source.GetType() == typeof(Hatch)) { CadBlockTemplate391.RequireHatch((Hatch)source, cancel); continue; }
                    bool multiline = source is DBText t && NativeAttributeMText377.IsMultiline(t);
                    using var copy = multiline ? NativeBlockMultiline442.Detached((DBText)source, cancel) : (Entity)source.Clone(); Require(copy.ObjectId.IsNull, "Definition geometry preview must be detached.");
                    // ToRoot maps the leaf into the root definition, and BlockTransform then maps
                    // it into world coordinates.
                    var local = b.BlockTransform * leaf.ToRoot;
                    var expectedText = multiline ? NativeBlockMultiline442.Expected((DBText)source, local, cancel) : null;
                    copy.TransformBy(local);
                    if (multiline) NativeBlockMultiline442.Same(expectedText, NativeBlockMultiline442.Capture((DBText)copy, cancel));
                    if (copy is DBText or MText) continue;
                    // Both extent corners must lie on Z=0 after the transform.
                    var ext = copy.GeometricExtents; XY(ext.MinPoint); XY(ext.MaxPoint);
                }
            }
            resolved.Graph?.Verify(tr, cancel);
        }
        catch (Runtime.Exception ex) { throw new DomainException("BLOCK_TRANSFORM_REJECTED", "Native block transform rejected at " + stage, false, new { stage, Preview = preview, Native = ex.ErrorStatus.ToString() }); }
    }
    /// <summary>
    /// Captures the occurrence identity, owner and definition first so they can be compared after
    /// the transform.
    /// </summary>
    public static void Apply(BlockReference b, Resolved resolved, EditSpec operation, Transaction tr, Action cancel)
    {
        var reference = b.ObjectId; var owner = b.OwnerId; var definition = b.BlockTableRecord;
        var scope = CadBlockSpace.RequireTopLevel(b, b.Database, tr);
        // Repeats the scope check because the owner or the active space may differ from what
        // Resolve saw.
        if (owner != resolved.Definition.Model || CadBlockSpace.RequireWriteSpace(b.Database, tr, scope.Kind, cancel) != owner) throw new DomainException("OUT_OF_SCOPE", "Active block transform owner changed before apply.");
        AttributeReference[] attributes;
        // All attributes are opened for write before anything is transformed. A failure to open is
        // reported as the attribute_open stage.
        try { attributes = resolved.Attributes.Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForWrite)).ToArray(); }
        catch (Runtime.Exception ex) { throw new DomainException("BLOCK_TRANSFORM_REJECTED", "Native attribute write-open rejected.", false, new { stage = "attribute_open", Preview = false, Native = ex.ErrorStatus.ToString() }); }
        Transform(b, attributes, resolved, operation, tr, cancel, false);
        Require(b.ObjectId == reference && b.OwnerId == owner && b.BlockTableRecord == definition && !definition.IsErased && !definition.IsEffectivelyErased, "Block transformation changed occurrence identity, owning space or shared definition.");
        // The attribute ids must match the resolved list in both membership and order.
        Require(b.AttributeCollection.Cast<ObjectId>().SequenceEqual(resolved.Attributes), "Attribute collection identity changed during transform.");
    }
    internal static string HandleOrNull(ObjectId id) => id.IsNull ? null : id.Handle.ToString();
    /// <summary>
    /// Couples the writer definition with the attribute ids in collection order; Graph may be null.
    /// </summary>
    internal sealed record Resolved(CadBlockWriter.Resolved Definition, ObjectId[] Attributes, CadBlockPlacementGraph.Resolved Graph = null);
    /// <summary>
    /// AlignmentAnchor is null when the attribute's mode does not use an alignment point, and
    /// Multiline is null when NativeBlockMultiline442.Capture returns nothing.
    /// </summary>
    internal sealed record AttributeState(Point2 Position, double Rotation, System.Text.Json.JsonElement Properties, Point2 AlignmentAnchor = null, System.Text.Json.JsonElement? Multiline = null);
    /// <summary>
    /// Owns the detached reference and attribute copies until it is disposed.
    /// </summary>
    internal sealed class Preview : IDisposable
    {
        public Preview(BlockReference reference, AttributeReference[] attributes)
        {
            Reference = reference;
            Attributes = attributes;
        }
        public BlockReference Reference { get; }
        public AttributeReference[] Attributes { get; }
        public void Dispose()
        {
            Exception first = null;
            // Disposes the attributes, then the reference. Every disposal is attempted even after
            // a failure, and the first error is rethrown wrapped.
            foreach (DBObject o in ((DBObject[])Attributes).Append(Reference))
                try { o.Dispose(); }
                catch (Exception ex) { first ??= ex; }
            if (first != null) throw new InvalidOperationException("Block preview cleanup failed.", first);
        }
    }
}
