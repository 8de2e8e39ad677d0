/*
 * Renders the active drawing's current layout to PNG bytes by rebuilding it in a separate side
 * database and drawing that through an offscreen graphics device. Read checks the active document,
 * view and viewport, sizes the pixel frame, and records the layout, space and visual style
 * identity from the active database. It then fills the side database by wblocking the active
 * database (no saved input) or by reading the saved DWG. It matches layout and style, sets the
 * camera, lets DrawingReferenceStatus.Render drive the update, and converts the device raster with
 * Png. Each failed check throws InvalidOperationException through Require.
 */
using System.Drawing;
using System.Drawing.Imaging;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.GraphicsInterface;
using Teigha.GraphicsSystem;
using Teigha.Geometry;
using Teigha.Runtime;
using Exception = Teigha.Runtime.Exception;
using DocumentApp = HostMgd.ApplicationServices.Application;

namespace NanoCADBridge;

internal static class DrawingLayoutRenderer
{
    private static void Require(bool value, string detail)
    {
        if (!value)
        {
            throw new InvalidOperationException(detail);
        }
    }

    /// <summary>
    /// Returns null for a null, invalid or erased id. An id from another database gets only its
    /// handle, with empty strings, no dictionary key and Resident false, so it can never count as a
    /// selected style in Read. Otherwise the record captures runtime type, RX class names, owner
    /// handle, its key in the visual style dictionary, and style name and type, for field-by-field
    /// comparison between the active and side databases.
    /// </summary>
    private static StyleInfo? InspectStyle(Database db, Teigha.DatabaseServices.Transaction tx, ObjectId id)
    {
        if (id.IsNull || !id.IsValid || id.IsErased)
        {
            return null;
        }
        if (id.Database != db)
        {
            return new StyleInfo(id.Handle.ToString(), "", "", "", "", null, null, null, false);
        }
        var obj = tx.GetObject(id, OpenMode.ForRead);
        using var rx = obj.GetRXClass();
        var dictionary = (DBDictionary)tx.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
        // The key is read only when the object is both owned by the visual style dictionary and
        // listed in it; otherwise DictionaryKey stays null and InDictionary is false.
        bool inDictionary = obj.OwnerId == dictionary.ObjectId && dictionary.Contains(id);
        var style = obj as DBVisualStyle;
        return new StyleInfo(
            id.Handle.ToString(),
            obj.GetType().FullName!,
            rx.Name,
            rx.DxfName,
            obj.OwnerId.IsNull ? "" : obj.OwnerId.Handle.ToString(),
            inDictionary ? dictionary.NameAt(id) : null,
            style?.Name,
            style?.Type.ToString(),
            obj.Database == db && obj.ObjectId == id);
    }

    /// <summary>
    /// Prefers the OpenGL module installed beside the Teigha assembly. Missing files or load and
    /// creation errors of the three caught kinds drop that module and fall back to the host's
    /// offscreen device. The out parameter lets the caller own and dispose the module after the
    /// device.
    /// </summary>
    private static Device BitmapDevice(HostMgd.ApplicationServices.Document doc, out Module? module)
    {
        string? root = Path.GetDirectoryName(typeof(Database).Assembly.Location);
        string module_path = Path.Combine(root!, "WinOpenGL_cc.txv");
        module = null;
        try
        {
            Require(File.Exists(module_path), "The installed OpenGL vectorization module is unavailable.");
            // A missing file raises InvalidOperationException through Require, which the catch
            // below turns into the host fallback.
            module = SystemObjects.DynamicLinker.LoadModule(module_path, false, true);
            if (module is GsModule gs && gs.CreateBitmapDevice() is { } device)
            {
                return device;
            }
        }
        catch (System.Exception ex) when (ex is Exception or NotSupportedException or InvalidOperationException)
        {
            module?.Dispose();
            module = null;
        }
        return doc.GraphicsManager.CreateAutoCADOffScreenDevice()
            ?? throw new InvalidOperationException("Neither the installed module nor the host returned an offscreen device.");
    }

    /// <summary>
    /// Frame size comes from maxEdge and the screen aspect. The camera comes either from
    /// renderCamera or from the current view. references receives whatever
    /// DrawingReferenceStatus.Render reports for the rendered space. The active document, a 256 to
    /// 2048 edge, an unclipped orthographic view and a non-partial database are required.
    /// </summary>
    public static byte[] Read(
        HostMgd.ApplicationServices.Document doc,
        SavedDwgInput? saved,
        int maxEdge,
        string renderMode,
        NanoCAD.Contracts.CameraRendererState370? renderCamera,
        DrawingCaptureEvents events,
        bool externalPng,
        CancellationToken cancel,
        out DrawingReferenceStatus? references)
    {
        Require(doc == DocumentApp.DocumentManager.MdiActiveDocument,
            "The requested drawing is no longer active.");
        Require(maxEdge is >= 256 and <= 2048, "The pixel budget is outside the current capture range.");
        using ViewTableRecord current = doc.Editor.GetCurrentView();
        Require(!current.PerspectiveEnabled && !current.FrontClipEnabled && !current.BackClipEnabled,
            "Drawing capture requires an unclipped orthographic camera.");
        Database db = doc.Database;
        int cvport = Convert.ToInt32(DocumentApp.GetSystemVariable("CVPORT"));
        // Model space must have a tiled viewport active (CVPORT above 1), and paper space must be
        // in paper space itself (CVPORT 1) rather than inside a floating model viewport.
        Require(db.TileMode && cvport > 1 || !db.TileMode && cvport == 1,
            "The active space has an unsupported floating model viewport.");
        Require(DocumentApp.GetSystemVariable("SCREENSIZE") is Point2d,
            "The current viewport size is unavailable.");
        var size = (Point2d)DocumentApp.GetSystemVariable("SCREENSIZE");
        Require(size.X > 0 && size.Y > 0, "The current viewport is empty.");
        double aspect = size.X / size.Y;
        // The longer screen side gets maxEdge pixels and the shorter side is scaled and rounded.
        // With a 1600x900 screen and maxEdge 1024, aspect is about 1.778, so the frame is
        // 1024x576. A 900x1600 screen gives 576x1024.
        int pixelWidth = aspect >= 1 ? maxEdge : Math.Max(1, (int)Math.Round(maxEdge * aspect));
        int pixelHeight = aspect >= 1 ? Math.Max(1, (int)Math.Round(maxEdge / aspect)) : maxEdge;
        ObjectId active_style = current.VisualStyleId;
        StyleInfo? active_info;
        string layoutName, spaceName;
        bool model, wblock;
        Handle layoutHandle, spaceHandle;
        bool unverified = false;
        var currentReferences = (DrawingReferenceStatus.Inventory?)null;
        // Identity is taken before the side database exists: handles are used to match a read
        // copy, and names are used to match a wblock clone.
        using (var tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            var layout = (Teigha.DatabaseServices.Layout)tx.GetObject(space.LayoutId, OpenMode.ForRead);
            layoutHandle = layout.Handle;
            spaceHandle = space.Handle;
            layoutName = layout.LayoutName;
            model = layout.ModelType;
            spaceName = space.Name;
            active_info = InspectStyle(db, tx, active_style);
            // Placed references are only inventoried for the wblock path, where the clone's id
            // mappings are fed to them through observeMapping.
            if (saved == null)
            {
                currentReferences = DrawingReferenceStatus.Placed(db, tx, space.ObjectId, cancel, externalPng);
            }
        }
        wblock = saved == null;
        Require(!db.IsPartiallyOpened, "The active drawing is partially open.");
        cancel.ThrowIfCancellationRequested();
        events.Reading(true);
        // A private copy is opened as a native file stream so the drawing can be read from
        // RenderPath while SavedDrawingStream still reports SourcePath as its name.
        FileStreamBuf? fd = saved?.IsPrivateCopy == true
            ? new FileStreamBuf(saved.RenderPath, true, FileShareMode.DenyNo, FileCreationDisposition.OpenExisting)
            : null;
        try
        {
            using var stream = fd is null ? null : new SavedDrawingStream(fd, saved!.SourcePath);
            using var png_inputs = externalPng ? new ExternalPngRenderInputs() : null;
            using Database side = OpenEquivalentDatabase();
            try
            {
                // unverified is set inside OpenEquivalentDatabase when registering a database
                // created during the wblock throws, so the clone is refused before any rendering.
                Require(!unverified, "The whole-database clone reported more than one possible destination.");
                events.Register(side);
                if (saved != null)
                {
                    if (stream is null)
                    {
                        side.ReadDwgFile(saved.SourcePath, Teigha.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, "", false);
                    }
                    else
                    {
                        // CloseInput(true) makes the side database finish loading from the stream
                        // before anything else reads it. The following filename check makes
                        // relative references resolve from the saved drawing's own directory.
                        side.ReadDwgFile(stream.UnmanagedObject, true, "");
                        side.CloseInput(true);
                        Require(string.Equals(Path.GetFullPath(side.Filename), saved.SourcePath, StringComparison.OrdinalIgnoreCase),
                            "The native side database could not bind the saved drawing's original directory for relative references.");
                    }
                }
                events.Reading(false);
                cancel.ThrowIfCancellationRequested();
                using var tx = side.TransactionManager.StartOpenCloseTransaction();
                var layouts = (DBDictionary)tx.GetObject(side.LayoutDictionaryId, OpenMode.ForRead);
                // A wblock clone can assign new handles, so its layout is found by name. A re-read
                // saved drawing keeps handles, so the original layout handle is looked up
                // directly.
                ObjectId layoutId = wblock ? layouts.GetAt(layoutName) : side.GetObjectId(false, layoutHandle, 0);
                var side_layout = (Teigha.DatabaseServices.Layout)tx.GetObject(layoutId, OpenMode.ForRead);
                var side_space = (BlockTableRecord)tx.GetObject(side_layout.BlockTableRecordId, OpenMode.ForRead);
                Require(side_layout.OwnerId == layouts.ObjectId && side_layout.LayoutName == layoutName &&
                    side_layout.ModelType == model && side_space.LayoutId == layoutId &&
                    (wblock ? side_space.Name == spaceName : side_space.Handle == spaceHandle),
                    "The source drawing does not contain the corresponding active layout and space.");
                ObjectId side_style = ObjectId.Null;
                // The style is matched by dictionary key in a wblock clone and by handle in a
                // re-read drawing, for the same reason as the layout lookup.
                if (wblock && active_info?.DictionaryKey is string key)
                {
                    var sideStyles = (DBDictionary)tx.GetObject(side.VisualStyleDictionaryId, OpenMode.ForRead);
                    if (sideStyles.Contains(key))
                    {
                        side_style = sideStyles.GetAt(key);
                    }
                }
                else if (!active_style.IsNull && active_style.IsValid)
                {
                    side.TryGetObjectId(active_style.Handle, out side_style);
                }
                StyleInfo? side_info = InspectStyle(side, tx, side_style);
                // The handle and owner must agree only outside the wblock path. Every other
                // recorded field must be equal, and both styles must be resident dictionary
                // entries.
                bool selectedStyle = active_info != null && active_info.Resident && active_info.InDictionary &&
                    side_info != null && side_info.Resident && side_info.InDictionary &&
                    (wblock || (active_info.Handle == side_info.Handle && active_info.Owner == side_info.Owner)) &&
                    active_info.DictionaryKey == side_info.DictionaryKey && active_info.Native == side_info.Native &&
                    active_info.Dxf == side_info.Dxf && active_info.Name == side_info.Name &&
                    active_info.StyleType == side_info.StyleType;
                // The 2D wireframe fallback is allowed only when renderMode is Optimized2d and the
                // active view has no style or one outside the visual style dictionary. A
                // dictionary style without a side match still fails.
                bool fallback = !selectedStyle && (active_info == null || !active_info.InDictionary) && renderMode == "Optimized2d";
                Require(selectedStyle || fallback, "The active display has neither a corresponding resident style nor the supported native 2D mode.");
                var renderDevice = BitmapDevice(doc, out var renderModule);
                // Declaring module before device makes the device dispose first, before the module
                // that may have produced it.
                using var module = renderModule;
                using var device = renderDevice;
                if (externalPng) ExternalPngRenderInputs.CheckRenderer(renderModule is not null);
                device.LogicalPalette = Device.DarkPalette;
                device.BackgroundColor = System.Drawing.Color.Black;
                using var drawingContext = new ContextForDbDatabase(side);
                using LayoutHelperDevice helper = LayoutHelperDevice.SetupLayoutViews(layoutId, device, drawingContext);
                Require(helper is not null && helper.LayoutId == layoutId, "The native helper did not select the exact saved layout.");
                // Sizing the helper to the computed frame is what later makes the raster
                // dimensions match pixelWidth and pixelHeight.
                helper.OnSize(new System.Drawing.Size(pixelWidth, pixelHeight));
                using Teigha.GraphicsSystem.View view = helper.ActiveView ?? throw new InvalidOperationException("There is no active side-database layout view.");
                Point3d t;
                double height;
                if (renderCamera != null)
                {
                    double[] eye = renderCamera.eye_mm;
                    double[] target = renderCamera.target_mm;
                    double[] up = renderCamera.up_direction_wcs;
                    t = new Point3d(target[0], target[1], target[2]);
                    Require(renderCamera.viewport_pixels[0] == size.X && renderCamera.viewport_pixels[1] == size.Y,
                        "The native camera's viewport dimensions changed.");
                    // Field height is the pixel size times the screen height: 0.5 mm per pixel on
                    // a 900-pixel screen gives 450 mm, and the width is 450 times aspect.
                    height = renderCamera.pixel_size_mm * size.Y;
                    view.SetView(new Point3d(eye[0], eye[1], eye[2]), t, new Vector3d(up[0], up[1], up[2]).GetNormal(), height * aspect, height, Projection.Parallel);
                }
                else
                {
                    Vector3d viewDir = current.ViewDirection;
                    Vector3d normal = viewDir.GetNormal();
                    Matrix3d plane = Matrix3d.PlaneToWorld(normal);
                    Vector3d u = Vector3d.XAxis.TransformBy(plane).RotateBy(-current.ViewTwist, normal);
                    Vector3d v = Vector3d.YAxis.TransformBy(plane).RotateBy(-current.ViewTwist, normal);
                    // CenterPoint is in view-plane coordinates around Target. It is mapped to
                    // world space along the plane's X and Y axes, rotated by the negative view
                    // twist, so t is the world point at the screen center.
                    t = current.Target + u * current.CenterPoint.X + v * current.CenterPoint.Y;
                    height = current.Height;
                    // Under parallel projection only the direction from eye to target matters, so
                    // the eye is simply placed one view-direction vector in front of t, with v as
                    // the up direction.
                    view.SetView(t + viewDir, t, v, height * aspect, height, Projection.Parallel);
                }
                if (selectedStyle)
                {
                    view.VisualStyleId = side_style;
                    Require(view.VisualStyleId == side_style, "The side GS view did not retain the selected resident visual style.");
                }
                else
                {
                    using var requestedStyle = new VisualStyle(VisualStyleType.Wireframe2D);
                    view.VisualStyle = requestedStyle;
                }
                // The target may drift at most 1e-7, and each field size at most one pixel's span.
                // For a 450 mm height over 576 pixels, that is about 0.78 mm.
                Require(view.Target.DistanceTo(t) < 1e-7 &&
                    Math.Abs(view.FieldHeight - height) <= height / pixelHeight &&
                    Math.Abs(view.FieldWidth - height * aspect) <= height * aspect / pixelWidth,
                    "The detached view did not retain the source camera center or field of view.");
                Database raw = side;
                OpenCloseTransaction sideTx = tx;
                ObjectId renderedSpace = side_space.ObjectId;
                var renderedReferences = currentReferences;
                string? sourceName = saved?.SourcePath ?? (doc.IsNamedDrawing ? doc.Name : null);
                // Render calls this callback to redraw the helper device, which fills the device
                // raster read afterwards.
                System.Action updateRenderer = () => helper.Update();
                references = DrawingReferenceStatus.Render(
                    raw,
                    sideTx,
                    renderedSpace,
                    renderedReferences,
                    sourceName,
                    updateRenderer,
                    png_inputs,
                    cancel);
                using Teigha.Runtime.Dictionary properties = device.Properties;
                Require(properties.Contains("RasterImage"), "The bitmap device does not expose RasterImage.");
                using var rasterObject = properties.At("RasterImage");
                if (rasterObject is not GIRasterImage raster)
                {
                    throw new InvalidOperationException($"The device returned {rasterObject?.GetType().FullName} for RasterImage.");
                }
                Require(raster.PixelWidth == pixelWidth && raster.PixelHeight == pixelHeight,
                    "The device raster dimensions differ from the requested drawing frame.");
                return Png(raster, pixelWidth, pixelHeight);
            }
            finally
            {
                // Runs before the side database is disposed by its using declaration, pairing the
                // earlier events.Register(side).
                events.ReleaseSide();
            }
        }
        finally
        {
            fd?.Dispose();
        }

        // For saved input this returns an empty database that ReadDwgFile fills. Otherwise it
        // wblocks the active database. wblock, db, events and currentReferences are captured and
        // are all set before the call.
        Database OpenEquivalentDatabase()
        {
            if (!wblock)
            {
                return new Database(false, true);
            }
            void observe(object? sender, EventArgs args)
            {
                if (sender is Database database) Observe(database);
            }
            void observeMapping(object? sender, IdMappingEventArgs args)
            {
                IdMapping mapping = args.IdMapping;
                if (mapping.OriginalDatabase != db) return;
                if (mapping.DestinationDatabase is not { } destination) return;
                Observe(destination);
                currentReferences?.ObserveMapping(mapping);
            }
            // Skips the active database itself and wrappers with no native object. Any other
            // database is registered with events, and a throw marks the result unverified instead
            // of propagating.
            void Observe(Database database)
            {
                if (database.UnmanagedObject == db.UnmanagedObject ||
                    database.UnmanagedObject == IntPtr.Zero)
                {
                    return;
                }
                try
                {
                    events.Register(database);
                }
                catch (System.Exception)
                {
                    unverified = true;
                }
            }
            // DatabaseConstructed is static, so any database built while the wblock runs is
            // observed. The finally block detaches every handler so nothing stays subscribed after
            // the clone.
            Database.DatabaseConstructed += observe;
            db.BeginDeepClone += observeMapping;
            db.BeginDeepCloneTranslation += observeMapping;
            db.WblockMappingAvailable += observeMapping;
            try
            {
                return db.Wblock();
            }
            finally
            {
                db.WblockMappingAvailable -= observeMapping;
                db.BeginDeepClone -= observeMapping;
                db.BeginDeepCloneTranslation -= observeMapping;
                Database.DatabaseConstructed -= observe;
            }
        }
    }

    /// <summary>
    /// Clr holds the managed type name, Native and Dxf the RX class names, and Resident whether the
    /// object was opened from the queried database under that exact id.
    /// </summary>
    private sealed record StyleInfo(string Handle, string Clr, string Native, string Dxf,
        string Owner, string? DictionaryKey, string? Name, string? StyleType, bool Resident)
    {
        internal bool InDictionary => DictionaryKey is not null;
    }

    /// <summary>
    /// Converts a 24- or 32-bit RGB or BGR native raster to a PNG. Rows are flipped vertically and
    /// channels reordered into the bitmap's blue, green, red byte order.
    /// </summary>
    private static byte[] Png(GIRasterImage data, int width, int height)
    {
        PixelFormatInfo format = data.pixelFormat();
        bool bgr = format.isBGR() || format.isBGRA();
        Require(bgr || format.isRGB() || format.isRGBA(), "Only explicit RGB/BGR true-color pixel layouts are supported.");
        // source is bytes per pixel: 3 for 24-bit and 4 for 32-bit data. Any alpha byte is ignored
        // during the copy.
        int source = checked((int)data.ColorDepth) / 8;
        Require(source is 3 or 4 && (uint)data.ScanLineSize >= width * source, "Invalid native true-color raster stride.");
        using var bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
        var locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            byte[] row = new byte[width * 3];
            for (int y = 0; y < height; y++)
            {
                // Output row y reads native scan line height - y - 1, so the bottom native row
                // becomes the bitmap's top row.
                byte[] src = data.ScanLines(height - y - 1, 1);
                Require(src.Length >= width * source, "Incomplete raster scan line.");
                for (int x = 0; x < width; x++)
                {
                    // Format24bppRgb stores blue first, so a BGR pixel keeps byte 0 there, while
                    // an RGB pixel moves its byte 2 (blue) into that slot. Red swaps the same way.
                    row[3 * x] = src[x * source + (bgr ? 0 : 2)];
                    row[3 * x + 1] = src[x * source + 1];
                    row[3 * x + 2] = src[x * source + (bgr ? 2 : 0)];
                }
                // Each row is copied separately because Stride can be padded. A 3-pixel row has 9
                // bytes, but its stride is rounded up to 12.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, locked.Scan0 + y * locked.Stride, row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(locked);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }
}
