// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
namespace Teigha.Runtime
{
    public class DisposableWrapper : IDisposable
    {
        public bool AutoDelete { get; set; } = true;
        /// <summary>
        /// Returns the managed object's hash code dressed as a pointer, where the host returns the
        /// address of the native object.
        /// </summary>
        public IntPtr UnmanagedObject => new IntPtr(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this));
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// IsNull follows only Dispose here, while in the host it is true when no native object is
        /// attached.
        /// </summary>
        public bool IsNull => IsDisposed;
        /// <summary>
        /// Dispose only sets the flag and ignores AutoDelete, while the host deletes the native
        /// object when AutoDelete is set.
        /// </summary>
        public virtual void Dispose() { IsDisposed = true; }
    }
    public class RXObject : DisposableWrapper
    {
        /// <summary>
        /// Clone is a shallow MemberwiseClone, so reference fields such as lists stay shared with
        /// the source, while the host copies the native object.
        /// </summary>
        public virtual object Clone() => MemberwiseClone();
        public virtual void CopyFrom(RXObject other) { foreach (var f in Teigha.DatabaseServices.Snap.Fields(GetType())) if (f.DeclaringType.IsInstanceOfType(other)) f.SetValue(this, f.GetValue(other)); }
        public static RXClass GetClass(Type t) => RXClass.Of(t);
        public RXClass GetRXClass() => RXClass.Of(GetType());
    }
    public class RXClass : RXObject
    {
        static readonly Dictionary<Type, RXClass> all = new();
        static readonly Dictionary<string, string> dxf = new() { ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE", ["DBText"] = "TEXT", ["DBPoint"] = "POINT", ["BlockReference"] = "INSERT", ["Table"] = "ACAD_TABLE", ["AttributeReference"] = "ATTRIB", ["AttributeDefinition"] = "ATTDEF", ["Solid3d"] = "3DSOLID", ["DBDictionary"] = "DICTIONARY", ["BlockTableRecord"] = "BLOCK_RECORD", ["LayerTableRecord"] = "LAYER", ["LinetypeTableRecord"] = "LTYPE", ["TextStyleTableRecord"] = "STYLE", ["DimStyleTableRecord"] = "DIMSTYLE", ["Xrecord"] = "XRECORD", ["MLeader"] = "MULTILEADER", ["RasterImage"] = "IMAGE", ["MInsertBlock"] = "INSERT" };
        public Type Type { get; }
        RXClass(Type t) { Type = t; }
        internal static RXClass Of(Type t) { lock (all) { if (!all.TryGetValue(t, out var c)) all[t] = c = new RXClass(t); return c; } }
        /// <summary>
        /// Name is built as "AcDb" plus the type name, so it matches the host only where the native
        /// class name follows that pattern; Polyline2d gives AcDbPolyline2d, where the host reports
        /// AcDb2dPolyline.
        /// </summary>
        public string Name => "AcDb" + (Type.Name == "DBText" ? "Text" : Type.Name.StartsWith("DB") ? Type.Name.Substring(2) : Type.Name);
        public string DxfName => dxf.TryGetValue(Type.Name, out var n) ? n : Type.Name.EndsWith("Dimension") || Type.Name.EndsWith("Dimension2") ? "DIMENSION" : Type.Name.ToUpperInvariant();
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public override string ToString() => Name;
    }
    public enum ErrorStatus { OK = 0, NotImplemented, NotImplementedYet, NotApplicable, InvalidInput, AmbiguousInput, AmbiguousOutput, DegenerateGeometry, GeneralModelingFailure, KeyNotFound, DuplicateKey, DuplicateRecordName, WasErased, NotOpenForWrite, NullObjectId, InvalidObjectId, WrongDatabase, FileNotFound, FilerError, InvalidKey, NotInDatabase, OutOfRange, NoActiveTransactions, InvalidIndex, NullPtr, OnLockedLayer, WrongObjectType, CannotBeErasedByCaller, NotThatKindOfClass, InvalidDwgVersion, BadDxfSequence, NoDatabase, NullExtents, NotInBlock, InvalidExtents }
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16, NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048, NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576, Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432 }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public CommandMethodAttribute(string group, string globalName, CommandFlags flags) : this(globalName, flags) { GroupName = group; }
        public string GlobalName { get; }
        public string GroupName { get; }
        public CommandFlags Flags { get; }
    }
    [AttributeUsage(AttributeTargets.Assembly)] public sealed class ExtensionApplicationAttribute : Attribute { public ExtensionApplicationAttribute(Type t) { Type = t; } public Type Type { get; } }
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)] public sealed class CommandClassAttribute : Attribute { public CommandClassAttribute(Type t) { Type = t; } public Type Type { get; } }
    public interface IExtensionApplication { void Initialize(); void Terminate(); }
    public class Module : RXObject { public string Name { get; internal set; } }
    public class DynamicLinker : RXObject
    {
        /// <summary>
        /// No file is loaded: a name ending in .txv yields a GsModule and any other name yields a
        /// bare Module that carries only the name.
        /// </summary>
        public Module LoadModule(string name, bool silent, bool demandLoad)
            => name.EndsWith(".txv", StringComparison.OrdinalIgnoreCase) ? new Teigha.GraphicsSystem.GsModule { Name = name } : new Module { Name = name };
    }
    public static class SystemObjects { public static DynamicLinker DynamicLinker { get; } = new DynamicLinker(); }
    public enum FileShareMode { DenyReadWrite = 0x10, DenyWrite = 0x20, DenyRead = 0x30, DenyNo = 0x40 }
    public enum FileCreationDisposition { CreateNew = 1, CreateAlways = 2, OpenExisting = 3, OpenAlways = 4, TruncateExisting = 5 }
    public class FileStreamBuf : DisposableWrapper
    {
        // open streams by the pointer they hand out, so that a drawing can be read from one (Database.ReadDwgFile(IntPtr, ...))
        static readonly Dictionary<IntPtr, FileStreamBuf> open = new();
        /// <summary>
        /// The read flag, share mode and disposition are ignored and no file is opened; only the
        /// path is kept.
        /// </summary>
        public FileStreamBuf(string path, bool read, FileShareMode share, FileCreationDisposition disposition) : this(path) { }
        public FileStreamBuf(string path) { Path = path; lock (open) open[UnmanagedObject] = this; }
        public string Path { get; }
        internal static FileStreamBuf At(IntPtr pointer) { lock (open) return open.TryGetValue(pointer, out var s) && !s.IsDisposed ? s : null; }
        public override void Dispose() { lock (open) if (open.TryGetValue(UnmanagedObject, out var s) && s == this) open.Remove(UnmanagedObject); base.Dispose(); }
    }
    public class Dictionary : DisposableWrapper
    {
        readonly Dictionary<string, DisposableWrapper> map = new(StringComparer.OrdinalIgnoreCase);
        public DisposableWrapper At(string key) => map.TryGetValue(key, out var v) ? v : null;
        public bool Contains(string key) => map.ContainsKey(key);
        public void Add(string key, DisposableWrapper value) => map[key] = value;
    }
}
namespace Teigha.Colors
{
    using Teigha.Runtime;
    public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, ByPen = 0xC4, Foreground = 0xC5, LayerOff = 0xC6, LayerFrozen = 0xC7, None = 0xC8 }
    public sealed class Color : DisposableWrapper
    {
        /// <summary>
        /// Only ACI indexes 0 to 9 have RGB values here, so any other index leaves Red, Green and
        /// Blue at zero, unlike the host's full 256-entry palette.
        /// </summary>
        static readonly int[] aci = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        public ColorMethod ColorMethod { get; private set; } = ColorMethod.ByLayer;
        public short ColorIndex { get; private set; } = 256;
        internal byte r, g, b;
        public byte Red => r;
        public byte Green => g;
        public byte Blue => b;
        public string ColorName { get; private set; } = "";
        public string BookName { get; private set; } = "";
        public bool HasColorName => !string.IsNullOrEmpty(ColorName);
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public string ColorNameForDisplay => IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : IsByAci ? ColorIndex.ToString() : $"{Red},{Green},{Blue}";
        /// <summary>
        /// Returns a plain int that packs either RGB or the index, where the host returns an
        /// EntityColor.
        /// </summary>
        public int EntityColor => IsByColor ? (Red << 16 | Green << 8 | Blue) : ColorIndex;
        public static Color FromRgb(byte r, byte g, byte b) => new Color { ColorMethod = ColorMethod.ByColor, r = r, g = g, b = b, ColorIndex = 256 };
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var c = new Color { ColorMethod = method, ColorIndex = method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index };
            if (method == ColorMethod.ByAci && index >= 0 && index < aci.Length) { int v = aci[index]; c.r = (byte)(v >> 16); c.g = (byte)(v >> 8); c.b = (byte)v; }
            return c;
        }
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public override bool Equals(object o) => o is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
        public override string ToString() => ColorNameForDisplay;
    }
    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }
    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
        public byte Alpha { get; private set; }
        public TransparencyMethod TransparencyMethod { get; private set; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public override string ToString() => IsByAlpha ? Alpha.ToString() : TransparencyMethod.ToString();
    }
}
namespace Teigha.ApplicationServices { public static class Placeholder { } }
