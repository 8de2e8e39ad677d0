/*
 * Turns native Teigha layouts and viewports into contract property records, either for objects
 * stored in the database or for detached previews whose ObjectId is null. Each public reader first
 * checks the exact runtime type and, for stored objects, the owner. It then hands off to a shared
 * core reader that gathers the properties and passes them through LayoutMetadata.Validate. Every
 * native property read is wrapped so the caller's check callback runs before and after it, and
 * visit runs before each object is opened through the transaction.
 */
using System;
using System.Collections.Generic;
using NanoCAD.Contracts;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class LayoutMetadataReader {
    /// <summary>
    /// Flattens geometry into arrays of two or three doubles, in X, Y, Z order, for the contract
    /// records.
    /// </summary>
    private static double[] Point(Point2d point) => [point.X, point.Y];
    private static double[] Point(Point3d point) => [point.X, point.Y, point.Z];

    public static LayoutProperties ReadLayout(Layout source, Transaction tr, Database db,
        Func<ObjectId, EntityRef> reference, Action check, Action visit) {
        // Calls check on both sides of the getter, so whatever check enforces is tested around
        // every native access, not just once per object.
        T Native<T>(Func<T> getter) {
            check();
            var value = getter();
            check();
            return value;
        }
        // The exact type comparison rejects subclasses of Layout. The owner must be the database's
        // layout dictionary, so a layout owned elsewhere fails before anything else is read.
        if (source.GetType() != typeof(Layout) || Native(() => source.OwnerId) != Native(() => db.LayoutDictionaryId))
            throw new DomainException("OBJECT_READ_FAILED", "Expected a native layout in the active layout dictionary.");
        var blockId = Native(() => source.BlockTableRecordId);
        // visit runs before each tr.GetObject call in this class, here ahead of opening the
        // layout's block record.
        visit();
        var block = Native(() => tr.GetObject(blockId, OpenMode.ForRead));
        // The layout's block record must be exactly a BlockTableRecord owned by the block table;
        // otherwise the read fails with the same error code.
        if (block.GetType() != typeof(BlockTableRecord) || Native(() => block.OwnerId) != Native(() => db.BlockTableId))
            throw new DomainException("OBJECT_READ_FAILED", "Invalid layout block record.");
        return ReadLayoutCore(source, reference(source.ObjectId), reference(blockId), check);
    }

    public static LayoutProperties ReadLayoutDetached(Layout source, EntityRef context, EntityRef block, Action check) {
        check();
        // A detached preview must have a null ObjectId, so an object already in a database is
        // refused. The caller then supplies the context and block references that the stored path
        // derives from ids.
        if (source.GetType() != typeof(Layout) || !source.ObjectId.IsNull)
            throw new DomainException("OBJECT_READ_FAILED", "Expected an exact detached layout preview.");
        return ReadLayoutCore(source, context, block, check);
    }

    private static LayoutProperties ReadLayoutCore(Layout source, EntityRef context, EntityRef block, Action check) {
        T Native<T>(Func<T> getter) {
            check();
            var value = getter();
            check();
            return value;
        }
        // Composite values are fetched once through Native; their components, such as
        // margins.MinPoint or scale.Numerator, are then read from the returned values without
        // further checks.
        var limits = Native(() => source.Limits);
        var margins = Native(() => source.PlotPaperMargins);
        var area = Native(() => source.PlotWindowArea);
        var scale = Native(() => source.CustomPrintScale);
        var metadata = new PlotMetadata(
            LayoutMetadata.Text(Native(() => source.PlotConfigurationName)),
            LayoutMetadata.Text(Native(() => source.CanonicalMediaName)),
            LayoutMetadata.Text(Native(() => source.CurrentStyleSheet)),
            LayoutMetadata.Text(Native(() => source.PlotSettingsName)),
            LayoutMetadata.Text(Native(() => source.PlotViewName)),
            Native(() => (int)source.PlotPaperUnits), Native(() => (int)source.PlotRotation), Native(() => (int)source.PlotType),
            Point(Native(() => source.PlotPaperSize)), Point(Native(() => source.PlotOrigin)),
            Point(margins.MinPoint), Point(margins.MaxPoint), Point(area.MinPoint), Point(area.MaxPoint),
            Native(() => source.UseStandardScale), Native(() => (int)source.StdScaleType),
            Native(() => source.StdScale), scale.Numerator, scale.Denominator,
            Native(() => source.PlotCentered), Native(() => source.PrintLineweights),
            Native(() => source.ScaleLineweights), Native(() => source.PlotPlotStyles));
        var result = LayoutMetadata.Validate(context, new LayoutProperties(
            Native(() => source.TabOrder), Native(() => source.ModelType), block, Native(() => source.TabSelected),
            Point(limits.MinPoint), Point(limits.MaxPoint),
            metadata));
        // A last check after validation means a failure reported at this point throws instead of
        // returning the record.
        check();
        return result;
    }

    public static ViewportProperties ReadViewport(Viewport source, Layout layout, Transaction tr, Database db,
        Func<ObjectId, EntityRef> reference, Action check, Action visit) {
        T Native<T>(Func<T> getter) {
            check();
            var value = getter();
            check();
            return value;
        }
        // A viewport is accepted only when it is owned by the block record of the layout passed
        // alongside it.
        if (source.GetType() != typeof(Viewport) || Native(() => source.OwnerId) != Native(() => layout.BlockTableRecordId))
            throw new DomainException("OBJECT_READ_FAILED", "Expected a native viewport owned by the enclosing layout.");
        return ReadViewportCore(source, layout, tr, db, reference(source.ObjectId), reference, check, visit);
    }

    public static ViewportProperties ReadViewportDetached(Viewport source, Layout layout, Transaction tr, Database db,
        EntityRef context, Func<ObjectId, EntityRef> reference, Action check, Action visit) {
        check();
        if (source.GetType() != typeof(Viewport) || !source.ObjectId.IsNull)
            throw new DomainException("OBJECT_READ_FAILED", "Expected an exact detached viewport preview.");
        return ReadViewportCore(source, layout, tr, db, context, reference, check, visit);
    }

    private static ViewportProperties ReadViewportCore(Viewport source, Layout layout, Transaction tr, Database db,
        EntityRef context, Func<ObjectId, EntityRef> reference, Action check, Action visit) {
        T Native<T>(Func<T> getter) {
            check();
            var value = getter();
            check();
            return value;
        }
        // Resolves an id to status "null", "unavailable" with a reason, or "resolved". Checks run
        // in order: null, invalid, erased, then type and owner after opening. Layers must be
        // exactly LayerTableRecord; any other kind accepts any Entity except ProxyEntity. The
        // label is the layer name or the entity's type name.
        StructureDependency Dependency(ObjectId id, string kind, ObjectId expectedOwner) {
            StructureDependency Unavailable(string reason) => new(kind, "unavailable", null, null, reason);
            if (Native(() => id.IsNull)) return new(kind, "null", null, null, null);
            if (!Native(() => id.IsValid)) return Unavailable("invalid_id");
            if (Native(() => id.IsErased) || Native(() => id.IsEffectivelyErased)) return Unavailable("erased");
            try {
                visit();
                var target = Native(() => tr.GetObject(id, OpenMode.ForRead));
                if (kind == "layer" ? target.GetType() != typeof(LayerTableRecord) : target is not Entity || target is ProxyEntity)
                    return Unavailable("wrong_type");
                if (Native(() => target.OwnerId) != expectedOwner) return Unavailable("wrong_owner");
                var label = kind == "layer" ? Native(() => ((LayerTableRecord)target).Name) : target.GetType().Name;
                return new(kind, "resolved", Native(() => reference(id)),
                    LayoutMetadata.Text(label), null);
            } catch (Teigha.Runtime.Exception) {
                check();
                return Unavailable("read_failed");
            }
        }
        // The clip entity must live in the layout's block record; a null id yields status "null"
        // rather than an error.
        var clip = Dependency(Native(() => source.NonRectClipEntityId), "entity", Native(() => layout.BlockTableRecordId));
        StructureDependency[] frozen;
        // The using block disposes the frozen-layer id collection once the list has been built.
        using (var ids = Native(() => source.GetFrozenLayers())) {
            // The loop bound comes from LayoutMetadata.FrozenCount rather than directly from
            // ids.Count.
            var frozenCount = LayoutMetadata.FrozenCount(Native(() => ids.Count));
            var values = new List<StructureDependency>();
            // The running size starts at 2 and adds each item's UTF-8 JSON length plus 1, roughly
            // the array brackets and one separator per item. For example, three 100-byte items
            // give 2 + 3 × 101 = 305. Going past 237568 throws, and no partial list is returned.
            var encodedBytes = 2;
            var layerOwner = Native(() => db.LayerTableId);
            for (var index = 0; index < frozenCount; index++) {
                visit();
                var item = Dependency(Native(() => ids[index]), "layer", layerOwner);
                check();
                encodedBytes += JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
                if (encodedBytes > 237568)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Viewport frozen-layer metadata exceeds the actual serialized payload budget; no partial list.");
                values.Add(item);
            }
            frozen = [.. values];
        }
        // The view direction is read once and its components copied, the same way as Point does
        // for the other vectors.
        var viewDirection = Native(() => source.ViewDirection);
        // The layout reference is always built from layout.ObjectId, even for a detached viewport.
        // Unlike the layout path, Validate here also receives check.
        var result = LayoutMetadata.Validate(context, new ViewportProperties(
            reference(layout.ObjectId),
            Native(() => source.Number), Point(Native(() => source.CenterPoint)), Native(() => source.Width),
            Native(() => source.Height), Point(Native(() => source.ViewCenter)), Point(Native(() => source.ViewTarget)),
            [viewDirection.X, viewDirection.Y, viewDirection.Z], Native(() => source.ViewHeight),
            Native(() => source.TwistAngle),
            Native(() => source.On), Native(() => source.Locked), Native(() => source.PerspectiveOn),
            Native(() => source.CustomScale), Native(() => (int)source.StandardScale), Native(() => source.LensLength),
            Native(() => source.FrontClipOn), Native(() => source.BackClipOn), Native(() => source.FrontClipAtEyeOn),
            Native(() => source.FrontClipDistance), Native(() => source.BackClipDistance),
            Native(() => source.NonRectClipOn),
            clip, frozen), check);
        // As in the layout reader, a final check guards the return after validation.
        check();
        return result;
    }
}
