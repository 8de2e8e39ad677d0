// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.GraphicsInterface
{
    /// <summary>
    /// Imitates the graphics-system types only far enough to return a raster: a device's Update
    /// builds a 32-bit BGRA image filled with its background colour, and Properties hands that
    /// image out under "RasterImage", building a fresh background image if Update has not run yet.
    /// </summary>
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) { TypeFace = typeFace ?? ""; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
    public enum VisualStyleType { Flat = 0, FlatWithEdges, Gouraud, GouraudWithEdges, Wireframe2D, Wireframe3D, Hidden, Basic, Realistic, Conceptual, Custom, Dim, Brighten, Thicken, LinePattern, FacePattern, ColorChange, FaceOnly, EdgeOnly, DisplayOnly, JitterOff, OverhangOff, EdgeColorOff, ShadesOfGray, Sketchy, XRay, ShadedWithEdges, Shaded, ByViewport, ByLayer, ByBlock, EmptyStyle }
    public class VisualStyle : DisposableWrapper { public VisualStyle() { } public VisualStyle(VisualStyleType t) { Type = t; } public VisualStyleType Type { get; set; } }
    public class ContextForDbDatabase : DisposableWrapper { public ContextForDbDatabase(Database db) { Database = db; } public Database Database { get; } public bool PlotGeneration { get; set; } }
    public class PixelFormatInfo
    {
        internal bool bgra = true;
        public bool isBGR() => false;
        public bool isBGRA() => bgra;
        public bool isRGB() => false;
        public bool isRGBA() => !bgra;
    }
    public class GIRasterImage : DisposableWrapper
    {
        internal byte[] px; internal int w, h;
        internal GIRasterImage(int width, int height, System.Drawing.Color bg) { w = width; h = height; px = new byte[w * h * 4]; for (int i = 0; i < w * h; i++) { px[i * 4] = bg.B; px[i * 4 + 1] = bg.G; px[i * 4 + 2] = bg.R; px[i * 4 + 3] = 255; } }
        public int PixelWidth => w;
        public int PixelHeight => h;
        public int ColorDepth => 32;
        public uint ScanLineSize => (uint)(w * 4);
        public PixelFormatInfo pixelFormat() => new PixelFormatInfo();
        public byte[] ScanLines(int firstScanline, int numLines) { var r = new byte[w * 4 * numLines]; Array.Copy(px, firstScanline * w * 4, r, 0, r.Length); return r; }
    }
}
namespace Teigha.GraphicsSystem
{
    using Teigha.GraphicsInterface;
    public enum Projection { Parallel = 0, Perspective = 1 }
    public class GsModule : Module
    {
        public Device CreateBitmapDevice() => new Device();
    }
    public class Device : DisposableWrapper
    {
        internal System.Drawing.Size size = new System.Drawing.Size(1, 1); internal GIRasterImage raster;
        public static uint[] DarkPalette { get; } = new uint[256];
        public uint[] LogicalPalette { get; set; } = DarkPalette;
        public System.Drawing.Color BackgroundColor { get; set; } = System.Drawing.Color.Black;
        public virtual void OnSize(System.Drawing.Size s) { size = s; }
        /// <summary>
        /// Unlike a real graphics device, which renders the geometry of its views, this Update
        /// draws nothing, so the raster holds only the background colour at the last size given to
        /// OnSize.
        /// </summary>
        public virtual void Update() { raster = new GIRasterImage(size.Width, size.Height, BackgroundColor); }
        public Teigha.Runtime.Dictionary Properties { get { var d = new Teigha.Runtime.Dictionary(); d.Add("RasterImage", raster ?? new GIRasterImage(size.Width, size.Height, BackgroundColor)); return d; } }
    }
    public class LayoutHelperDevice : Device
    {
        readonly Device inner;
        LayoutHelperDevice(ObjectId layout, Device d) { LayoutId = layout; inner = d; ActiveView = new View(); }
        /// <summary>
        /// The context argument is ignored and ActiveView is a new default View, not one set up
        /// from the layout's viewports as the host does.
        /// </summary>
        public static LayoutHelperDevice SetupLayoutViews(ObjectId layoutId, Device device, ContextForDbDatabase context) => new LayoutHelperDevice(layoutId, device);
        public ObjectId LayoutId { get; }
        public View ActiveView { get; }
        public override void OnSize(System.Drawing.Size s) { base.OnSize(s); inner.OnSize(s); }
        public override void Update() { inner.Update(); }
    }
    public class View : DisposableWrapper
    {
        public Point3d Position { get; private set; }
        public Point3d Target { get; private set; }
        public Vector3d UpVector { get; private set; } = Vector3d.YAxis;
        public double FieldWidth { get; private set; } = 1;
        public double FieldHeight { get; private set; } = 1;
        public bool IsPerspective { get; private set; }
        public VisualStyle VisualStyle { get; set; }
        public ObjectId VisualStyleId { get; set; }
        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight, Projection projection) { Position = position; Target = target; UpVector = upVector; FieldWidth = fieldWidth; FieldHeight = fieldHeight; IsPerspective = projection == Projection.Perspective; }
    }
    public class Manager : DisposableWrapper { }
    public class Model : DisposableWrapper { }
}
