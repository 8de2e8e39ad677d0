// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Tdb = Teigha.DatabaseServices;

namespace Multicad.Dimensions
{
    public enum McDimensionSymbol { None, Diameter, Radius }
    public enum McLinearDimensionType { Aligned, Horizontal, Vertical }

    /// <summary>A dimension: its points are kept; the value is measured from them.</summary>
    public class McDimension : McEntity
    {
        readonly Dictionary<int, Point3d> points = new(); Point3d text; bool textSet;
        public Point3d Center { get; set; }
        public double DimensionScale { get; set; } = 1;
        public Point3d LinePosition { get; set; }
        public new Vector3d Direction { get; set; }
        public Point3d TextPosition { get => textSet ? text : LinePosition; set { text = value; textSet = true; } }
        public bool IsTextPositionDefault => !textSet;
        public Point3d GetPosition(int index) => points.TryGetValue(index, out var p) ? p : index == 0 ? Position : default;
        public McStatus SetPosition(int index, Point3d p) { if (index < 0 || index > 2) return new McStatus(false); points[index] = p; if (index == 0) Position = p; return new McStatus(true); }
        public virtual double Value => (GetPosition(1) - GetPosition(0)).Length * DimensionScale;
        public McStatus SetAssociative(bool associative, McGeomParam[] anchors)
        {
            Anchors = associative ? anchors?.ToArray() : null;
            // the drawing's dimension keeps a link to each object it is anchored on
            if (Anchors != null && !HostId.IsNull) foreach (var a in Anchors) if ((a?.ID.GetObject() as McDbObject)?.HostId is { IsNull: false } on && on.Database == HostId.Database) HostLink.Edit(HostId, o => o.AddPersistentReactor(on));
            return new McStatus(anchors != null && anchors.All(a => !a.IsNull));
        }
        internal McGeomParam[] Anchors;
        /// <summary>The drawing's dimension of this kind, with its points, text position and layer (made when it is added to a document).</summary>
        internal Tdb.Dimension NewHost()
        {
            Tdb.Dimension d = this switch
            {
                McRadialDimension => new Tdb.RadialDimension { Center = T(Center), ChordPoint = T(Position) },
                McDiametralDimension => new Tdb.DiametricDimension { ChordPoint = T(GetPosition(0)), FarChordPoint = T(GetPosition(1)) },
                McArcDimension => new Tdb.ArcDimension { CenterPoint = T(Center), XLine1Point = T(GetPosition(0)), XLine2Point = T(GetPosition(1)), ArcPoint = T(LinePosition) },
                McAngularDimension => new Tdb.Point3AngularDimension { CenterPoint = T(Center), XLine1Point = T(GetPosition(0)), XLine2Point = T(GetPosition(1)), ArcPoint = T(LinePosition) },
                _ => new Tdb.AlignedDimension { XLine1Point = T(GetPosition(0)), XLine2Point = T(GetPosition(1)), DimLinePoint = T(LinePosition) },
            };
            if (!IsTextPositionDefault) d.TextPosition = T(TextPosition);
            d.Layer = Layer; return d;
        }
        private protected static Teigha.Geometry.Point3d T(Point3d p) => new(p.X, p.Y, p.Z);
        /// <summary>Once in the drawing: its current dimension style, and (but for angles) this dimension's measurement scale.</summary>
        internal void Styled(Tdb.Dimension d, Tdb.Database db) { d.DimensionStyle = db.Dimstyle; if (this is not McAngularDimension) d.Dimlfac = DimensionScale; }
    }
    public class McLinearDimension : McDimension { public McLinearDimensionType Type { get; set; } }
    public class McAngularDimension : McDimension
    {
        public override double Value => Tdb.CenteredAngleDimension.Sweep(T(Center), T(GetPosition(0)), T(GetPosition(1)), T(LinePosition));
    }
    public class McArcDimension : McDimension
    {
        public override double Value => (GetPosition(0) - Center).Length * Tdb.CenteredAngleDimension.Sweep(T(Center), T(GetPosition(0)), T(GetPosition(1)), T(LinePosition)) * DimensionScale;
    }
    public class McRadialDimension : McDimension { public override double Value => (Position - Center).Length * DimensionScale; }
    public class McDiametralDimension : McDimension { public McDimensionSymbol Symbol { get; set; } = McDimensionSymbol.Diameter; }
}

namespace Mapinet
{
    /// <summary>A 2D break of a drawing view.</summary>
    public class Break2d : Multicad.Mc3D.HistoryItem { }
}

// Namespaces the bridge imports without using a type from them.
namespace Multicad.Symbols { internal static class Placeholder { } }
namespace Multicad.Runtime { internal static class Placeholder { } }
namespace Multicad.CustomObjects { internal static class Placeholder { } }
namespace Multicad.CustomJig { internal static class Placeholder { } }
namespace Multicad.CustomEntityData { internal static class Placeholder { } }
namespace Multicad.Constraints { internal static class Placeholder { } }
namespace Multicad.CADInterface { internal static class Placeholder { } }
namespace Multicad.Drawing { internal static class Placeholder { } }
namespace Multicad.AplicationServices { internal static class Placeholder { } }
namespace Multicad.DatabaseServices.DrawingManagement { internal static class Placeholder { } }
namespace Multicad.Mc3D.Operations { internal static class Placeholder { } }
namespace Multicad.Mc3D.Mc3dSolids { internal static class Placeholder { } }
namespace Multicad.Mc3D.Constraints { internal static class Placeholder { } }
namespace Multicad.Mc3D.Algorithm { internal static class Placeholder { } }
