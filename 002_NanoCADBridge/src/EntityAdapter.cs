/*
 * Turns a drawing entity, read inside its database's current transaction, into the bridge's wire
 * contracts. Summary classifies the entity by runtime type, picks its space and whether detail
 * reading is supported, and builds an EntitySummary. Detail dispatches on similar type tests to a
 * per-type geometry reader, can merge associative-array, native-curve and stretch data into that
 * geometry, and wraps it with stored appearance properties in an EntityDetail. Several paths fetch
 * TopTransaction and throw OBJECT_READ_FAILED when none is active, so callers must hold an open
 * transaction. Non-finite numbers and output over the byte budget raise a DomainException rather
 * than being emitted or truncated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Every member is static and the class has no fields, so calls share no state beyond the entity's
/// database and its open transaction.
/// </summary>
internal static class EntityAdapter
{
    /// <summary>
    /// cancel is the token's ThrowIfCancellationRequested, passed so the reader can abort part-way
    /// through the vertices; the reader's result is reshaped into an anonymous object tagged kind
    /// "polyline3d".
    /// </summary>
    private static object SpatialGeometry(Polyline3d polyline, Action cancel)
    {
        var shape = CadSpatialCurveCreator441.ReadPolyline3d(polyline, cancel);
        return new { kind = "polyline3d", polyline_type = shape.polyline_type, closed = shape.closed, planar = shape.planar, vertex_count = shape.vertex_count, vertices = shape.vertices };
    }

    public static NanoCAD.Contracts.EntitySummary Summary(Entity entity, ObjectId modelId, string instanceId, string documentId, bool paper = false)
    {
        // Most arms also require an exact runtime-type match, so a derived object skips them and
        // lands on the first unguarded arm it matches (any Dimension subtype becomes "Dimension"),
        // or on "Unknown" if none matches; for the guarded arms, order therefore does not matter.
        var kind = entity switch
        {
            MInsertBlock when entity.GetType() == typeof(MInsertBlock) => "MInsertBlock",
            Wipeout when entity.GetType() == typeof(Wipeout) => "Wipeout",
            RasterImage when entity.GetType() == typeof(RasterImage) => "RasterImage",
            DwfReference when entity.GetType() == typeof(DwfReference) => "DwfUnderlay",
            DgnReference when entity.GetType() == typeof(DgnReference) => "DgnUnderlay",
            PdfReference when entity.GetType() == typeof(PdfReference) => "PdfUnderlay",
            BlockReference when entity.GetType() == typeof(BlockReference) => "BlockReference",
            Table => "Table",
            FeatureControlFrame when entity.GetType() == typeof(FeatureControlFrame) => "Tolerance",
            Helix => "Helix",
            Region => "Region",
            Ellipse when entity.GetType() == typeof(Ellipse) => "Ellipse",
            Spline when entity.GetType() == typeof(Spline) => "Spline",
            Polyline2d when entity.GetType() == typeof(Polyline2d) => "Polyline2d",
            Polyline3d when entity.GetType() == typeof(Polyline3d) => "Polyline3d",
            DBPoint when entity.GetType() == typeof(DBPoint) => "Point",
            Ray when entity.GetType() == typeof(Ray) => "Ray",
            Xline when entity.GetType() == typeof(Xline) => "Xline",
            Line => "Line",
            Circle => "Circle",
            Arc => "Arc",
            Polyline => "Polyline",
            DBText => "Text",
            MText => "MText",
            Dimension => "Dimension",
            MLeader => "MLeader",
            Hatch => "Hatch",
            Solid3d => "Solid3d",
            _ => "Unknown",
        };
        // Only entities still "Unknown" and owned by model space are probed as point-cloud
        // insertions, so a recognised kind is never overridden and paper-space objects are never
        // probed.
        if (kind == "Unknown" && entity.OwnerId == modelId && PointCloudDiscovery.IsInsertion(entity.ObjectId)) kind = "PointCloud";
        var inModel = entity.OwnerId == modelId;
        // Space is "model" when the owner is model space, otherwise "paper" only if the caller
        // says so, else "non_model". Support is "out_of_scope" outside model and paper; inside
        // them it is "point_cloud_tools" for point clouds, "unsupported_type" for Unknown,
        // non-simple 3D polylines or dimensions the native binding rejects, and otherwise
        // "supported". For example, a fit-curve Polyline3d in model space keeps kind "Polyline3d"
        // but gets "unsupported_type".
        return new(new(instanceId, documentId, NanoCAD.Contracts.Validation.NormalizeHandle(entity.Handle.ToString())), kind, entity.GetType().FullName ?? entity.GetType().Name,
            new(entity.Layer, entity.LayerId.Handle.ToString()), inModel ? "model" : paper ? "paper" : "non_model",
            inModel || paper ? kind == "PointCloud" ? "point_cloud_tools" : kind == "Unknown" || entity is Polyline3d { PolyType: not Poly3dType.SimplePoly } || entity is Dimension && !CadNativeDimensionBinding357.Supported(entity) ? "unsupported_type" : "supported" : "out_of_scope");
    }

    /// <summary>
    /// Identity and classification come from summary and are copied unchanged into the result; the
    /// flags add native curve data, turn off appearance (an empty dictionary is sent instead) and
    /// control text-editing detail in the formatting readers.
    /// </summary>
    public static NanoCAD.Contracts.EntityDetail Detail(Entity entity, NanoCAD.Contracts.EntitySummary summary, CancellationToken cancellationToken, bool includeNativeCurve = false, bool includeAppearance = true, bool includeTextEditing = true)
    {
        // Raw MText contents go through Text, so oversized contents throw before any geometry is
        // read; when PlainText returns null, contents is still sent and the result carries the
        // MTEXT_PLAIN_TEXT_UNAVAILABLE warning.
        string? plainText = entity is MText mRaw ? Text(mRaw.Contents) : null;
        string? contentsPlainText = plainText is null ? null : NanoCAD.Contracts.MTextContent.PlainText(plainText);
        // Arm order matters: exact BlockReferences that are xrefs are caught before the plain
        // BlockReference arm, so only non-xref inserts reach BlockReferenceGeometry. Readers that
        // take the transaction throw when none is open. Anything with no matching arm, including
        // derived types that fail an exact-type guard, throws UNSUPPORTED_ENTITY_TYPE.
        var geometry = entity switch
        {
            MInsertBlock when entity.GetType() == typeof(MInsertBlock) => CadBlockArray384.Read((MInsertBlock)entity, summary.@ref, entity.Database.TransactionManager.TopTransaction ?? throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Native array detail requires the current read transaction."), cancellationToken.ThrowIfCancellationRequested),
            Wipeout when entity.GetType() == typeof(Wipeout) => CadWipeout431.Read((Wipeout)entity, cancellationToken.ThrowIfCancellationRequested),
            BlockReference blockReference when entity.GetType() == typeof(BlockReference) && IsXref(blockReference) => ReferenceGeometry(blockReference, summary.@ref, cancellationToken),
            RasterImage image when entity.GetType() == typeof(RasterImage) => ReferenceGeometry(image, summary.@ref, cancellationToken),
            UnderlayReference underlay when entity.GetType() == typeof(DwfReference) || entity.GetType() == typeof(DgnReference) || entity.GetType() == typeof(PdfReference) => ReferenceGeometry(underlay, summary.@ref, cancellationToken),
            BlockReference blockReference when entity.GetType() == typeof(BlockReference) => BlockReferenceGeometry(blockReference, summary.@ref, cancellationToken),
            Solid3d solid => SolidGeometryReader.Read(solid, cancellationToken),
            Dimension dimension => DimensionGeometryReader.Read(dimension, summary, cancellationToken),
            FeatureControlFrame frame when entity.GetType() == typeof(FeatureControlFrame) => CadToleranceFrame356.Read(frame, summary.@ref, entity.Database.TransactionManager.TopTransaction ?? throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Native frame detail requires the current read transaction."), cancellationToken.ThrowIfCancellationRequested),
            MLeader leader => AnnotationReader.Leader(leader, summary, cancellationToken),
            Hatch hatch => AnnotationReader.HatchGeometry(hatch, cancellationToken),
            Table table => AnnotationReader.TableGeometry(table, cancellationToken),
            Line line => new { start_point = Point(line.StartPoint), end_point = Point(line.EndPoint), normal = Vector(line.Normal), thickness = Number(line.Thickness) },
            Circle circle => new { center = Point(circle.Center), radius = Number(circle.Radius), normal = Vector(circle.Normal), thickness = Number(circle.Thickness) },
            Ellipse ellipse => CadEllipseReader.Read(ellipse, cancellationToken.ThrowIfCancellationRequested),
            Helix helix => new { axis_origin = Point(helix.GetAxisPoint()), axis_direction = Vector(helix.AxisVector), start_point = Point(helix.StartPoint), base_radius = Number(helix.BaseRadius), top_radius = Number(helix.TopRadius), height = Number(helix.Height), turns = Number(helix.Turns), right_handed = helix.Twist },
            Region region => CadRegionBooleanEditor.Read(region, cancellationToken.ThrowIfCancellationRequested),
            Spline spline => CadSplineReader.ReadReported(spline, cancellationToken.ThrowIfCancellationRequested),
            Arc arc => new { center = Point(arc.Center), radius = Number(arc.Radius), normal = Vector(arc.Normal), start_point = Point(arc.StartPoint), end_point = Point(arc.EndPoint), start_angle = Number(arc.StartAngle), end_angle = Number(arc.EndAngle), total_angle = Number(arc.TotalAngle), thickness = Number(arc.Thickness) },
            Polyline polyline => PolylineGeometry(polyline, cancellationToken),
            Polyline2d polyline => CadImportedGeometry407.PolylineGeometry(polyline, cancellationToken.ThrowIfCancellationRequested),
            Polyline3d polyline3d => SpatialGeometry(polyline3d, cancellationToken.ThrowIfCancellationRequested),
            DBPoint point => CadPointEditor408.Geometry(point),
            Ray ray => CadImportedGeometry407.RayGeometry(ray),
            Xline xline => CadImportedGeometry407.XlineGeometry(xline),
            DBText text => new
            {
                text = Text(text.TextString),
                position = Point(text.Position),
                alignment_point = Point(text.AlignmentPoint),
                height = Number(text.Height),
                width_factor = Number(text.WidthFactor),
                rotation = Number(text.Rotation),
                normal = Vector(text.Normal),
                horizontal_mode = text.HorizontalMode.ToString(),
                vertical_mode = text.VerticalMode.ToString(),
                text_style = Text(text.TextStyleName),
                formatting = TextFormatReader.Read(text, summary.@ref, cancellationToken, includeTextEditing),
            },
            MText mText => new
            {
                contents = plainText,
                plain_text = contentsPlainText,
                location = Point(mText.Location),
                normal = Vector(mText.Normal),
                direction = Vector(mText.Direction),
                text_height = Number(mText.TextHeight),
                width = Number(mText.Width),
                attachment = mText.Attachment.ToString(),
                text_style = Text(mText.TextStyleName),
                formatting = MTextFormatReader.Read(mText, summary.@ref, cancellationToken, includeTextEditing),
            },
            _ => throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Unsupported entity geometry."),
        };
        // This is a plain type test, not an exact-type check, so any BlockReference-derived entity
        // that is not an xref is probed for associative-array data.
        if (entity is BlockReference diagnosticArray && !IsXref(diagnosticArray))
        {
            var transaction = entity.Database.TransactionManager.TopTransaction ?? throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Native array observation requires the active read transaction.");
            var associative = CadAssociativeArray431.Read(entity, transaction, cancellationToken.ThrowIfCancellationRequested);
            if (associative is not null)
            {
                // Geometry is usually an anonymous object, so it is round-tripped through the wire
                // JSON form into an ordinal-keyed dictionary in order to add a key. Each value is
                // cloned so it does not depend on the parsed document it came from. Add throws if
                // the geometry already has an "associative_array" property.
                var assembled = NanoCAD.Contracts.Wire.Element(geometry).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone(), StringComparer.Ordinal);
                assembled.Add("associative_array", associative);
                geometry = assembled;
            }
        }
        // If the array step ran, geometry is already a dictionary and is serialized again here;
        // native curve data is added only when the caller asks for it and the curve type is
        // supported.
        if (includeNativeCurve && entity is Curve nativeCurve && CadRetainedSolidPath392.Supported(nativeCurve))
        {
            var assembled = NanoCAD.Contracts.Wire.Element(geometry).EnumerateObject().ToDictionary(property => property.Name, property => (object)property.Value.Clone(), StringComparer.Ordinal);
            // An exact Helix goes to the retained-solid-path reader; other curves go to the
            // property inspection, which gets the geometry as NativeSplineGeometry342, and that
            // cast yields null unless the geometry already has that type.
            assembled.Add("native_curve", nativeCurve.GetType() == typeof(Helix)
                ? CadRetainedSolidPath392.ReadHelix((Helix)nativeCurve, cancellationToken.ThrowIfCancellationRequested)
                : CadNativeCurveInspection342.ReadProperties(nativeCurve, cancellationToken.ThrowIfCancellationRequested, geometry as NanoCAD.Contracts.NativeSplineGeometry342));
            if (CadNativeStretch345.Supported(nativeCurve.GetType()))
            {
                // Both keys are added whatever the pair holds, so the value and the reason for its
                // absence travel together.
                var (stretch, reason) = CadNativeStretch345.TryReadProperties(nativeCurve, cancellationToken.ThrowIfCancellationRequested);
                assembled.Add("native_stretch", stretch);
                assembled.Add("native_stretch_unavailable_reason", reason);
            }
            // The merged map is checked against the same limit ReadBudget uses before it replaces
            // geometry, since the added native data can push it over.
            NanoCAD.Contracts.NativeCurveRead342.CheckSerializedBudget(assembled, 237_568, cancellationToken.ThrowIfCancellationRequested);
            geometry = assembled;
        }
        // Coordinates are labelled "WCS". The only warning comes from an MText whose contents
        // could not be flattened to plain text.
        return new(summary.@ref, summary.type, summary.runtime_type, summary.layer, summary.space, summary.detail_support, "WCS", geometry, includeAppearance ? StoredProperties(entity) : new Dictionary<string, object>(), plainText is not null && contentsPlainText is null ? new[] { "MTEXT_PLAIN_TEXT_UNAVAILABLE: unsupported formatting; use contents." } : Array.Empty<string>())
        {
            // These naming fields are not constructor parameters, so they are carried over from
            // the summary in an object initializer.
            body_name = summary.body_name,
            body_name_source = summary.body_name_source,
            part_name = summary.part_name,
            native_tree_name = summary.native_tree_name,
            body_name_group = summary.body_name_group,
            body_name_group_ambiguous = summary.body_name_group_ambiguous,
        };
    }

    /// <summary>
    /// Opens the referenced block definition for read and reports true for external or overlay
    /// references. A missing or non-BlockTableRecord object gives false, while a missing
    /// transaction throws.
    /// </summary>
    private static bool IsXref(BlockReference reference)
    {
        var definition = (reference.Database.TransactionManager.TopTransaction ?? throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Reference read requires the current transaction."))
            .GetObject(reference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
        return definition is not null && (definition.IsFromExternalReference || definition.IsFromOverlayReference);
    }

    /// <summary>
    /// Shared by xref inserts, raster images and PDF, DWF and DGN underlays, with the open
    /// transaction and a cancellation callback passed through.
    /// </summary>
    private static object ReferenceGeometry(Entity entity, NanoCAD.Contracts.EntityRef context, CancellationToken cancellation)
        => CadExternalReferences385.Read(entity, context, entity.Database.TransactionManager.TopTransaction ?? throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Reference read requires the current transaction."), cancellation.ThrowIfCancellationRequested);

    /// <summary>
    /// Reports only the insert itself, marked "reference_only"; the definition's contents are not
    /// read, only its handle is referenced.
    /// </summary>
    private static object BlockReferenceGeometry(BlockReference reference, NanoCAD.Contracts.EntityRef context, CancellationToken cancellation)
    {
        // Null, invalid, erased or effectively erased ids are rejected, so owner and definition
        // refs always name live objects.
        NanoCAD.Contracts.EntityRef Identity(ObjectId id)
        {
            if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Block reference owner or definition identity is unavailable.");
            return new(context.bridge_instance_id, context.document_id, NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString()));
        }
        // Cancellation is checked before and after reading because this path makes no other
        // cancellation calls.
        cancellation.ThrowIfCancellationRequested();
        var bridgeScale = reference.ScaleFactors;
        var geometry = new
        {
            inspection_scope = "reference_only",
            owner_ref = Identity(reference.OwnerId),
            definition_ref = Identity(reference.BlockTableRecord),
            position = Point(reference.Position),
            rotation = Number(reference.Rotation),
            scale_factors = new[] { Number(bridgeScale.X), Number(bridgeScale.Y), Number(bridgeScale.Z) },
            normal = Vector(reference.Normal),
            is_dynamic = reference.IsDynamicBlock,
        };
        cancellation.ThrowIfCancellationRequested();
        return geometry;
    }

    /// <summary>
    /// The Color object is disposed by the using declaration once its fields have been copied into
    /// plain values.
    /// </summary>
    internal static object StoredProperties(Entity entity)
    {
        using var color = entity.Color;
        // Negative lineweights are sentinels: -1 by layer, -2 by block, -3 default, and any other
        // negative value gives "unknown". For example, -2 gives mode "by_block" with
        // value_hundredth_mm null, while 35 gives "explicit" with 35. native_value always keeps
        // the raw number.
        int lineWeight = (int)entity.LineWeight;
        return new
        {
            visible = entity.Visible,
            transparency = CadAppearanceProperties.ReadTransparency(entity.Transparency),
            color = new
            {
                method = color.IsByLayer ? "by_layer" : color.IsByBlock ? "by_block" : color.IsByAci ? "aci" : color.IsByColor ? "true_color" : color.ColorMethod.ToString(),
                aci = color.IsByAci ? (int?)color.ColorIndex : null,
                rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null,
            },
            linetype = entity.Linetype,
            linetype_scale = Number(entity.LinetypeScale),
            lineweight = new
            {
                mode = lineWeight < 0 ? lineWeight switch { -1 => "by_layer", -2 => "by_block", -3 => "default", _ => "unknown" } : "explicit",
                value_hundredth_mm = lineWeight < 0 ? (int?)null : lineWeight,
                native_value = lineWeight,
            },
        };
    }

    /// <summary>
    /// Builds the vertex list while keeping a running size estimate, so an oversized polyline fails
    /// during the loop instead of after the whole list is built.
    /// </summary>
    private static object PolylineGeometry(Polyline polyline, CancellationToken cancellationToken)
    {
        int count = polyline.NumberOfVertices;
        // A negative count would skip the loop and report a bogus vertex_count, so it is rejected
        // instead.
        if (count < 0) throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Polyline returned a negative vertex count.");
        var vertices = new List<object>();
        // Example: with a first vertex serializing to 150 bytes, the estimate becomes 1024 + 150 +
        // 1 = 1175 before ReadBudget checks it.
        long bytes = 1024; // bounded frame/object envelope, plus one separator per vertex
        for (int index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each vertex records both the 3D point and the 2D coordinate, plus its bulge and
            // widths.
            var point2 = polyline.GetPoint2dAt(index);
            var vertex = new
            {
                point = Point(polyline.GetPoint3dAt(index)),
                xy = new[] { Number(point2.X), Number(point2.Y) },
                bulge = Number(polyline.GetBulgeAt(index)),
                start_width = Number(polyline.GetStartWidthAt(index)),
                end_width = Number(polyline.GetEndWidthAt(index)),
            };
            bytes += System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(vertex, NanoCAD.Contracts.Wire.Json).Length + 1;
            ReadBudget(bytes);
            vertices.Add(vertex);
        }
        var geometry = new
        {
            closed = polyline.Closed,
            elevation = Number(polyline.Elevation),
            normal = Vector(polyline.Normal),
            thickness = Number(polyline.Thickness),
            constant_width = Number(polyline.ConstantWidth),
            vertex_count = count,
            vertices,
        };
        // The estimate only approximates the envelope, so the fully serialized geometry is
        // measured again before it is returned.
        ReadBudget(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(geometry, NanoCAD.Contracts.Wire.Json).Length);
        return geometry;
    }
    /// <summary>
    /// NaN or infinity in any reported coordinate or scalar throws instead of reaching JSON output.
    /// </summary>
    private static double Number(double number) => double.IsFinite(number) ? number : throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Required geometry contains a non-finite number.");
    private static double[] Point(Teigha.Geometry.Point3d point) => new[] { Number(point.X), Number(point.Y), Number(point.Z) };
    private static double[] Vector(Teigha.Geometry.Vector3d vector) => new[] { Number(vector.X), Number(vector.Y), Number(vector.Z) };
    /// <summary>
    /// The limit is inclusive: exactly 237_568 bytes passes and one more byte throws.
    /// </summary>
    private static void ReadBudget(long bytes)
    {
        if (bytes > 237_568) throw new NanoCAD.Contracts.DomainException("RESPONSE_LIMIT_EXCEEDED", "Stored object detail exceeds the actual response-byte budget; no vertex or text truncation occurred.");
    }
    /// <summary>
    /// Checks both the raw UTF-8 size and the JSON-serialized size, since escaping can make a
    /// string longer than its raw bytes; the text is returned unchanged, never cut short.
    /// </summary>
    private static string Text(string text)
    {
        ReadBudget(System.Text.Encoding.UTF8.GetByteCount(text));
        ReadBudget(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(text, NanoCAD.Contracts.Wire.Json).Length);
        return text;
    }
}
