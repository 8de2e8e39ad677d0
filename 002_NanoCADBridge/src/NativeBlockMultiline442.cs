/*
 * Turns an attribute's embedded multiline text into a JSON snapshot and uses that snapshot to
 * check that the text survives copying, cloning and transforms unchanged. Every entry point first
 * tests whether the text is multiline, then acquires the native root through
 * NativeAttributeMText377 and releases it in a finally block. GC.KeepAlive holds the owning text
 * object alive until the release has run. Embedded produces the comparable snapshot, and Same
 * compares two snapshots. A failed rule throws a DomainException whose code names the failure, so
 * the caller gets a refusal rather than a silent loss of data.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
namespace NanoCADBridge;
internal static partial class NativeBlockMultiline442 {
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat value as true after the call,
    /// so later null checks are not needed. The default code covers most refusals in this class.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_BLOCK_MULTILINE") {
        if (!value) throw new NanoCAD.Contracts.DomainException(code, message);
    }
    /// <summary>
    /// Passes the value through unchanged so checks can be written inline. NaN and either infinity
    /// are rejected as INVALID_GEOMETRY.
    /// </summary>
    private static double Number(double value) { Need(double.IsFinite(value), "Native multiline geometry contains a nonfinite value.", "INVALID_GEOMETRY"); return value; }
    /// <summary>
    /// The Z coordinate is checked against an absolute tolerance of 1e-9. For example, Z =
    /// 0.0000000005 passes and is returned as stored, while Z = 0.001 is refused. X and Y go
    /// through BlockMoveGeometry.Point only as a check, and the returned array keeps the original
    /// Z.
    /// </summary>
    private static double[] Point(Point3d value) { Need(Math.Abs(Number(value.Z)) <= 1e-9, "Native block multiline text must remain in its actual WCS XY plane."); NanoCAD.Contracts.BlockMoveGeometry.Point(new(value.X, value.Y)); return [value.X, value.Y, value.Z]; }
    private static double[] Vector(Vector3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    /// <summary>
    /// A null id maps to JSON null, so an absent reference is not confused with a handle string.
    /// </summary>
    private static string? Id(ObjectId value) => value.IsNull ? null : value.Handle.ToString();
    /// <summary>
    /// aci is set only for ACI colors and rgb only for true colors. Any other color method leaves
    /// both null, and only its method name is recorded.
    /// </summary>
    private static object Color(Teigha.Colors.Color value) => new { method = value.ColorMethod.ToString(), aci = value.IsByAci ? (int?)value.ColorIndex : null, rgb = value.IsByColor ? new int[] { value.Red, value.Green, value.Blue } : null };

    private static object Transparency(Teigha.Colors.Transparency value) => new { alpha = value.Alpha, by_alpha = value.IsByAlpha, by_layer = value.IsByLayer, by_block = value.IsByBlock };
    /// <summary>
    /// Full data of an embedded multiline root: Contents, stored frame and size, formatting,
    /// columns, background and display data; geometry must be finite and in WCS XY.
    /// </summary>
    private static System.Text.Json.JsonElement Embedded(MText root, Action cancel) {
        // The budget counts the Contents string first, so oversized text is caught before any
        // further native reads.
        cancel(); var budget = new ModelInventoryBudget(cancel); budget.Add(root.Contents);
        // Per-column heights exist only for static columns. For dynamic or no columns the list
        // stays empty. The background color wrapper is disposed when the method returns.
        using var fill = root.BackgroundFillColor; var heights = new List<double>();
        if (root.ColumnType == ColumnType.StaticColumns) for (int i = 0; i < root.ColumnCount; i++) { cancel(); heights.Add(Number(root.GetColumnHeight(i))); }
        var result = NanoCAD.Contracts.Wire.Element(new {
            contents = root.Contents, location = Point(root.Location), normal = Vector(root.Normal), direction = Vector(root.Direction),
            width = Number(root.Width), height = Number(root.Height), text_height = Number(root.TextHeight), rotation = Number(root.Rotation),
            attachment = root.Attachment.ToString(), flow_direction = root.FlowDirection.ToString(), line_spacing_style = root.LineSpacingStyle.ToString(), line_spacing_factor = Number(root.LineSpacingFactor), text_style_id = Id(root.TextStyleId),
            background = new { fill = root.BackgroundFill, use_background_color = root.UseBackgroundColor, scale_factor = Number(root.BackgroundScaleFactor), color = Color(fill), transparency = Transparency(root.BackgroundTransparency) },
            columns = new { type = root.ColumnType.ToString(), count = root.ColumnCount, width = Number(root.ColumnWidth), gutter = Number(root.ColumnGutterWidth), auto_height = root.ColumnAutoHeight, flow_reversed = root.ColumnFlowReversed, heights },
            display = new { color = Color(root.Color), layer = root.Layer, linetype = root.Linetype, linetype_scale = Number(root.LinetypeScale), line_weight = root.LineWeight.ToString(), visible = root.Visible, transparency = Transparency(root.Transparency) } });
        // The finished element is also counted against the budget, so a large combined snapshot is
        // caught as well as large contents.
        budget.Add(result); return result;
    }
    internal static System.Text.Json.JsonElement? Capture(DBText source, Action cancel) {
        // Returns null for single-line text, so callers can compare null with null through Same.
        if (!NativeAttributeMText377.IsMultiline(source)) return null;
        var root = NativeAttributeMText377.Acquire(source);
        // Embedded runs while the root is held, and the finally block releases it even when a
        // check throws.
        try { Need(root is not null, "Native multiline attribute definition is unavailable."); return Embedded(root, cancel); }
        finally { NativeAttributeMText377.Release(root); GC.KeepAlive(source); }
    }
    internal static void Check(DBText source, Database db, Transaction tr, Action cancel) {
        if (!NativeAttributeMText377.IsMultiline(source)) return;
        // The snapshot result is discarded. The call is made only for its finiteness, plane and
        // budget checks.
        Capture(source, cancel);
        var root = NativeAttributeMText377.Acquire(source);
        // The text style must be exactly TextStyleTableRecord, owned by this database's text style
        // table, and not dependent, shape-file or vertical. If any condition fails, the whole
        // check reports one unsupported-style error.
        try { Need(root is not null && !root.TextStyleId.IsNull && root.TextStyleId.IsValid && !root.TextStyleId.IsErased && tr.GetObject(root.TextStyleId, OpenMode.ForRead) is TextStyleTableRecord style && style.GetType() == typeof(TextStyleTableRecord) && style.OwnerId == db.TextStyleTableId && !style.IsDependent && !style.IsShapeFile && !style.IsVertical, "Native multiline attributes require an actual local horizontal non-shape text style.", "UNSUPPORTED_BLOCK_MULTILINE"); }
        finally { NativeAttributeMText377.Release(root); GC.KeepAlive(source); }
    }
    internal static void CheckCopy(AttributeReference source, Action cancel) {
        if (!source.IsMTextAttribute) return;
        Capture(source, cancel); var root = NativeAttributeMText377.Acquire(source);
        // Any XData on the root, even an empty buffer object, blocks the copy, because no route to
        // clone it is available here.
        try { Need(root is not null, "Native multiline definition is unavailable.", "UNSUPPORTED_BLOCK_MULTILINE"); using var buffer = root.XData; Need(buffer is null, "Copying embedded multiline XData requires a proven owned-data clone route; no data is discarded.", "UNSUPPORTED_BLOCK_MULTILINE"); return; }
        finally { NativeAttributeMText377.Release(root); GC.KeepAlive(source); }
    }
    /// <summary>
    /// The clone is accepted only if it has the exact runtime type, deletes itself automatically,
    /// and owns a native object that is distinct from the source and outside any database, with a
    /// null id and owner. A rejected copy is neither disposed nor finalized, and the source is
    /// never touched.
    /// </summary>
    private static T OwnedClone<T>(T source) where T : DBObject { var copy = source.Clone(); if (copy is not T clone || clone.GetType() != source.GetType() || !clone.AutoDelete || clone.UnmanagedObject == IntPtr.Zero || clone.UnmanagedObject == source.UnmanagedObject || !clone.ObjectId.IsNull || !clone.OwnerId.IsNull) { if (copy is DisposableWrapper extra && !ReferenceEquals(extra, source)) GC.SuppressFinalize(extra); throw new NanoCAD.Contracts.DomainException("UNSAFE_NATIVE_CLONE", "Native multiline clone ownership/identity is unproved; it was not adopted or disposed."); } return clone; }
    internal static DBText Detached(DBText source, Action cancel) {
        // The expected snapshot is taken before cloning, so anything the clone step disturbs in
        // the source shows up as a mismatch.
        var expected = Capture(source, cancel); var detached = OwnedClone(source); var adopted = false;
        try {
            // Both roots must exist and point to different native objects. The clone is marked
            // adopted only after this is proved. The nested finally blocks release the clone's
            // root, then the source's root, and then keep the source alive, even if an earlier
            // release throws. After that, both the clone and the source must still match the
            // original snapshot.
            if (expected is not null) { MText? sourceRoot = null, detachedRoot = null; try { sourceRoot = NativeAttributeMText377.Acquire(source); detachedRoot = NativeAttributeMText377.Acquire(detached); if (sourceRoot is null || detachedRoot is null || sourceRoot.UnmanagedObject == IntPtr.Zero || detachedRoot.UnmanagedObject == IntPtr.Zero || sourceRoot.UnmanagedObject == detachedRoot.UnmanagedObject) throw new NanoCAD.Contracts.DomainException("UNSAFE_NATIVE_CLONE", "Native attribute clone multiline storage is unproved; its root was not adopted or disposed."); adopted = true; } finally { try { NativeAttributeMText377.Release(detachedRoot); } finally { try { NativeAttributeMText377.Release(sourceRoot); } finally { GC.KeepAlive(source); } } } Same(expected, Capture(detached, cancel)); Same(expected, Capture(source, cancel)); }
            // When the text is single-line, the clone is returned with no root checks.
            return detached;
        } catch { if (adopted) detached.Dispose(); else GC.SuppressFinalize(detached); throw; }
    }
    /// <summary>
    /// Predicts the snapshot after transforming by matrix, without changing the source. An owned
    /// clone of the root is transformed instead.
    /// </summary>
    internal static System.Text.Json.JsonElement? Expected(DBText source, Matrix3d matrix, Action cancel) {
        if (!NativeAttributeMText377.IsMultiline(source)) return null;
        var sourceRoot = NativeAttributeMText377.Acquire(source); MText? root = null;
        // The clone must first match the source exactly. The source root is then released early
        // and set to null, so the finally block does not release it again. Cancellation is checked
        // on each side of TransformBy.
        try { Need(sourceRoot is not null, "Native multiline definition is unavailable.", "UNSUPPORTED_BLOCK_MULTILINE"); var sourceData = Embedded(sourceRoot, cancel); root = OwnedClone(sourceRoot); Same(sourceData, Embedded(root, cancel)); NativeAttributeMText377.Release(sourceRoot); sourceRoot = null; cancel(); root.TransformBy(matrix); cancel(); return Embedded(root, cancel); }
        finally { NativeAttributeMText377.Release(sourceRoot); root?.Dispose(); GC.KeepAlive(source); }
    }
    /// <summary>
    /// Two nulls count as equal. A null paired with a value is a mismatch. Two values are compared
    /// property by property.
    /// </summary>
    internal static void Same(System.Text.Json.JsonElement? expected, System.Text.Json.JsonElement? actual) => Need(expected.HasValue == actual.HasValue && (!expected.HasValue || NanoCAD.Contracts.BlockMoveGeometry.SameProperties(expected.Value, actual!.Value)), "Native block placement changed the full multiline Contents, stored frame/size, formatting, columns, background or display data.", "BLOCK_MULTILINE_MISMATCH");
    internal static System.Text.Json.JsonElement RootData(AttributeReference source, Transaction tr, Action cancel) {
        // Reactor handles are gathered one at a time, with a cancellation check and a budget entry
        // for each.
        using var reactors = source.GetPersistentReactorIds(); var reactorIds = new List<string>(); var budget = new ModelInventoryBudget(cancel); foreach (ObjectId reactor in reactors) { cancel(); reactorIds.Add(Id(reactor)!); budget.Add(reactorIds[^1]); }
        // Reactor ids are sorted ordinally, so the snapshot does not depend on the order the
        // database returns them in.
        var result = NanoCAD.Contracts.Wire.Element(new { objectId = Id(source.ObjectId), ownerId = Id(source.OwnerId), extensionDictionaryId = Id(source.ExtensionDictionary), reactorIds = reactorIds.OrderBy(value => value, StringComparer.Ordinal).ToArray(), metadata = NativeOwnedMetadata.Capture(source, tr, cancel) });
        budget.Add(result); return result;
    }
    /// <summary>
    /// Returns null both for non-multiline attributes and for attributes without XData. The buffer
    /// is serialized under the "buffer" label, with its size counted by a fresh budget.
    /// </summary>
    internal static object? RootXData(AttributeReference source, Action cancel) { if (!source.IsMTextAttribute) return null; using var buffer = source.XData; var budget = new ModelInventoryBudget(cancel); return buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, budget.Add, "buffer"); }
}
