// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Teigha.Colors;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    // Point slots as the bridge reads the association mask: the two defining points of each dimension kind are bits 0 and 1.
    public enum DimAssocPointType { XLine1Point = 0, XLine2Point = 1, ChordPoint = 0, FarChordPoint = 1, CenterPoint = 1, XLine3Point = 2, XLine4Point = 3, TextPoint = 4 }
    public enum RotatedDimType { Unknown = 0, Parallel = 1, Perpendicular = 2 }
    [Flags] public enum ObjectSnapModes { ModeEnd = 1, ModeMid = 2, ModeCenter = 4, ModeNode = 8, ModeQuad = 16, ModeIns = 64, ModePerp = 128, ModeTan = 256, ModeNear = 512, ModeStart = 4096, ModeCen = 8192 }

    /// <summary>Copies dimension variables between a style record and an entity by property name.</summary>
    internal static class DimVars
    {
        internal static void Copy(object from, object to)
        {
            if (from == null || to == null) return;
            foreach (var p in to.GetType().GetProperties().Where(p => p.Name.StartsWith("Dim") && p.Name.Length > 3 && char.IsLower(p.Name[3]) && p.CanWrite))
            {
                var q = from.GetType().GetProperty(p.Name); if (q != null && q.CanRead && q.PropertyType == p.PropertyType) p.SetValue(to, q.GetValue(from));
            }
        }
        internal static DimStyleTableRecord Data(Entity e, ObjectId style, Database db)
        {
            var src = style.Peek() as DimStyleTableRecord; var r = src != null ? (DimStyleTableRecord)src.Clone() : db?.GetDimstyleData() ?? new DimStyleTableRecord();
            Copy(e, r); return r;
        }
    }

    public abstract class Dimension : Entity
    {
        ObjectId dimStyle;
        /// <summary>
        /// The style's values are copied onto the entity once, at assignment, so later edits to the
        /// style record do not reach this dimension. In the host, properties without an override
        /// keep following the style.
        /// </summary>
        public ObjectId DimensionStyle { get => dimStyle; set { dimStyle = value; DimVars.Copy(value.Peek() as DimStyleTableRecord, this); } }
        public string DimensionStyleName { get => (dimStyle.Peek() as SymbolTableRecord)?.Name ?? ""; set => DimensionStyle = db?.DimStyleTableId.Peek() is DimStyleTable t && t.Has(value) ? t[value] : throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.KeyNotFound, value); }
        public DimStyleTableRecord GetDimstyleData() => DimVars.Data(this, dimStyle, db);
        public void SetDimstyleData(DimStyleTableRecord r) { W(); DimVars.Copy(r, this); }
        public string DimensionText { get; set; } = "";
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public double TextRotation { get; set; }
        public double HorizontalRotation { get; set; }
        Point3d? textPos;
        public Point3d TextPosition { get => textPos ?? DefaultTextPosition; set { textPos = value; } }
        public bool UsingDefaultTextPosition { get => textPos == null; set { if (value) textPos = null; else textPos ??= DefaultTextPosition; } }
        protected abstract Point3d DefaultTextPosition { get; }
        public abstract double Measurement { get; }
        protected virtual bool Angular => false;
        internal virtual IEnumerable<Point3d> Points => new[] { TextPosition };
        internal virtual IEnumerable<(Point3d, Point3d)> Segments => Array.Empty<(Point3d, Point3d)>();
        public string FormatMeasurement()
        {
            double v = Angular ? Measurement * 180 / Math.PI : Measurement * Dimlfac; int dec = Angular ? Dimadec : Dimdec;
            if (Dimrnd > 0 && !Angular) v = Math.Round(v / Dimrnd) * Dimrnd;
            // Trailing-zero suppression (Dimzin), unit format (Dimlunit), alternate units and, for
            // angles, Dimaunit are ignored here. For example, 12.5 with Dimdec 2 gives "12.50",
            // where the host with Dimzin 8, this stub's default, shows "12.5". Angles always come
            // out in decimal degrees.
            var s = v.ToString("F" + Math.Max(0, dec), CultureInfo.InvariantCulture).Replace('.', Dimdsep == '\0' ? '.' : Dimdsep) + (Angular ? "°" : "");
            return string.IsNullOrEmpty(Dimpost) ? s : Dimpost.Contains("<>") ? Dimpost.Replace("<>", s) : s + Dimpost;
        }
        internal string ShownText => string.IsNullOrEmpty(DimensionText) ? FormatMeasurement() : DimensionText.Replace("<>", FormatMeasurement());
        /// <summary>
        /// This is empty in this stub; the host rebuilds the dimension's block from its current
        /// points and variables.
        /// </summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }
        /// <summary>
        /// Explode here gives plain lines and one MText, with no arrowheads. The host's explode
        /// returns the entities of the dimension block, arrowheads included.
        /// </summary>
        internal override IEnumerable<Entity> ExplodeParts()
        {
            foreach (var (a, b) in Segments) yield return new Line(a, b) { Layer = Layer, Color = Color };
            yield return new MText { Contents = ShownText, Location = TextPosition, TextHeight = Dimtxt * Dimscale, Attachment = AttachmentPoint.MiddleCenter, Rotation = TextRotation, Normal = Normal, Layer = Layer };
        }
        protected internal override Extents3d Bounds()
        {
            var pts = Points.Concat(Segments.SelectMany(s => new[] { s.Item1, s.Item2 })).ToList();
            // Text size is estimated at 0.6 of the text height per character, so these extents
            // only approximate the ones the host measures from the drawn text.
            var h = Dimtxt * Dimscale; var w = ShownText.Length * h * 0.6;
            pts.Add(TextPosition + new Vector3d(w / 2, h / 2, 0)); pts.Add(TextPosition - new Vector3d(w / 2, h / 2, 0));
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
        protected internal override void Transform(Matrix3d m) { if (textPos != null) textPos = textPos.Value.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); MovePoints(m); }
        protected abstract void MovePoints(Matrix3d m);
        internal static Point3d Mid(Point3d a, Point3d b) => a + (b - a) * 0.5;
        // dimension variables kept on the entity (overrides of its style)
        public int Dimadec { get; set; } = 0;
        public bool Dimalt { get; set; }
        public int Dimaltd { get; set; } = 2;
        public double Dimaltf { get; set; } = 25.4;
        public double Dimaltrnd { get; set; }
        public int Dimalttd { get; set; } = 2;
        public int Dimalttz { get; set; }
        public int Dimaltu { get; set; } = 2;
        public int Dimaltz { get; set; }
        public string Dimapost { get; set; } = "";
        public int Dimarcsym { get; set; }
        public double Dimasz { get; set; } = 2.5;
        public int Dimatfit { get; set; } = 3;
        public int Dimaunit { get; set; }
        public int Dimazin { get; set; }
        public ObjectId Dimblk { get; set; }
        public ObjectId Dimblk1 { get; set; }
        public ObjectId Dimblk2 { get; set; }
        public double Dimcen { get; set; } = 2.5;
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public int Dimdec { get; set; } = 2;
        public double Dimdle { get; set; }
        public double Dimdli { get; set; } = 3.75;
        public char Dimdsep { get; set; } = '.';
        public double Dimexe { get; set; } = 1.25;
        public double Dimexo { get; set; } = 0.625;
        public int Dimfrac { get; set; }
        public double Dimfxlen { get; set; } = 1;
        public bool DimfxlenOn { get; set; }
        public double Dimgap { get; set; } = 0.625;
        public double Dimjogang { get; set; } = Math.PI / 4;
        public int Dimjust { get; set; }
        public ObjectId Dimldrblk { get; set; }
        public double Dimlfac { get; set; } = 1;
        public bool Dimlim { get; set; }
        public ObjectId Dimltex1 { get; set; }
        public ObjectId Dimltex2 { get; set; }
        public ObjectId Dimltype { get; set; }
        public int Dimlunit { get; set; } = 2;
        public LineWeight Dimlwd { get; set; } = LineWeight.ByBlock;
        public LineWeight Dimlwe { get; set; } = LineWeight.ByBlock;
        public string Dimpost { get; set; } = "";
        public double Dimrnd { get; set; }
        public bool Dimsah { get; set; }
        public double Dimscale { get; set; } = 1;
        public bool Dimsd1 { get; set; }
        public bool Dimsd2 { get; set; }
        public bool Dimse1 { get; set; }
        public bool Dimse2 { get; set; }
        public bool Dimsoxd { get; set; }
        public int Dimtad { get; set; } = 1;
        public int Dimtdec { get; set; } = 2;
        public double Dimtfac { get; set; } = 1;
        public int Dimtfill { get; set; }
        public Color Dimtfillclr { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public bool Dimtih { get; set; }
        public bool Dimtix { get; set; }
        public double Dimtm { get; set; }
        public int Dimtmove { get; set; }
        public bool Dimtofl { get; set; } = true;
        public bool Dimtoh { get; set; }
        public bool Dimtol { get; set; }
        public int Dimtolj { get; set; }
        public double Dimtp { get; set; }
        public double Dimtsz { get; set; }
        public double Dimtvp { get; set; }
        public ObjectId Dimtxsty { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public int Dimtzin { get; set; }
        public bool Dimupt { get; set; }
        public int Dimzin { get; set; } = 8;
        public ObjectId TextStyleId { get => Dimtxsty; set => Dimtxsty = value; }
    }

    public abstract class LinearDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public double Oblique { get; set; }
        protected virtual Vector3d Axis => (XLine2Point - XLine1Point).Length == 0 ? Vector3d.XAxis : (XLine2Point - XLine1Point).GetNormal();
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(Axis));
        (Point3d, Point3d) DimLine { get { var ax = Axis; var a = DimLinePoint + ax * (XLine1Point - DimLinePoint).DotProduct(ax); var b = DimLinePoint + ax * (XLine2Point - DimLinePoint).DotProduct(ax); return (a, b); } }
        protected override Point3d DefaultTextPosition => Mid(DimLine.Item1, DimLine.Item2);
        internal override IEnumerable<Point3d> Points => new[] { XLine1Point, XLine2Point, DimLinePoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments { get { var (a, b) = DimLine; return new[] { (XLine1Point, a), (XLine2Point, b), (a, b) }; } }
        protected override void MovePoints(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public class AlignedDimension : LinearDimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
    }

    public class RotatedDimension : LinearDimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; Rotation = rotation; }
        public double Rotation { get; set; }
        protected override Vector3d Axis => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        protected override void MovePoints(Matrix3d m) { var a = Axis.TransformBy(m); Rotation = Math.Atan2(a.Y, a.X); base.MovePoints(m); }
    }

    public class RadialDimension : Dimension
    {
        public RadialDimension() { }
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimText, ObjectId dimStyle)
        { Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        Vector3d Dir => (ChordPoint - Center).Length == 0 ? Vector3d.XAxis : (ChordPoint - Center).GetNormal();
        protected override Point3d DefaultTextPosition => ChordPoint + Dir * LeaderLength;
        internal override IEnumerable<Point3d> Points => new[] { Center, ChordPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (Center, DefaultTextPosition) };
        protected override void MovePoints(Matrix3d m) { Center = Center.TransformBy(m); ChordPoint = ChordPoint.TransformBy(m); }
    }

    public class DiametricDimension : Dimension
    {
        public DiametricDimension() { }
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimText, ObjectId dimStyle)
        { ChordPoint = chordPoint; FarChordPoint = farChordPoint; LeaderLength = leaderLength; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
        Vector3d Dir => (ChordPoint - FarChordPoint).Length == 0 ? Vector3d.XAxis : (ChordPoint - FarChordPoint).GetNormal();
        protected override Point3d DefaultTextPosition => ChordPoint + Dir * LeaderLength;
        internal override IEnumerable<Point3d> Points => new[] { ChordPoint, FarChordPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (FarChordPoint, DefaultTextPosition) };
        protected override void MovePoints(Matrix3d m) { ChordPoint = ChordPoint.TransformBy(m); FarChordPoint = FarChordPoint.TransformBy(m); }
    }

    public class RadialDimensionLarge : Dimension
    {
        public RadialDimensionLarge() { }
        public RadialDimensionLarge(Point3d center, Point3d chordPoint, Point3d overrideCenter, Point3d jogPoint, double jogAngle, string dimText, ObjectId dimStyle)
        { Center = center; ChordPoint = chordPoint; OverrideCenter = overrideCenter; JogPoint = jogPoint; JogAngle = jogAngle; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public Point3d OverrideCenter { get; set; }
        public Point3d JogPoint { get; set; }
        public double JogAngle { get; set; } = Math.PI / 4;
        public override double Measurement => Center.DistanceTo(ChordPoint);
        protected override Point3d DefaultTextPosition => Mid(JogPoint, ChordPoint);
        internal override IEnumerable<Point3d> Points => new[] { ChordPoint, OverrideCenter, JogPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (OverrideCenter, JogPoint), (JogPoint, ChordPoint) };
        protected override void MovePoints(Matrix3d m) { Center = Center.TransformBy(m); ChordPoint = ChordPoint.TransformBy(m); OverrideCenter = OverrideCenter.TransformBy(m); JogPoint = JogPoint.TransformBy(m); }
    }

    public abstract class CenteredAngleDimension : Dimension
    {
        public Point3d ArcPoint { get; set; }
        protected override bool Angular => true;
        internal static double Sweep(Point3d c, Point3d a, Point3d b) { var u = a - c; var v = b - c; return u.Length == 0 || v.Length == 0 ? 0 : u.GetAngleTo(v); }
        /// <summary>The angle between the rays c-a and c-b on the side that holds the arc point: the smaller one when the arc point lies between the rays, else the reflex one.</summary>
        internal static double Sweep(Point3d c, Point3d a, Point3d b, Point3d arc)
        {
            var minor = Sweep(c, a, b); var w = arc - c;
            if (minor == 0 || w.Length == 0) return minor;
            return (a - c).GetAngleTo(w) + w.GetAngleTo(b - c) <= minor + 1e-9 ? minor : 2 * Math.PI - minor;
        }
        protected override Point3d DefaultTextPosition => ArcPoint;
    }

    public class Point3AngularDimension : CenteredAngleDimension
    {
        public Point3AngularDimension() { }
        public Point3AngularDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimText, ObjectId dimStyle)
        { CenterPoint = centerPoint; XLine1Point = xLine1Point; XLine2Point = xLine2Point; ArcPoint = arcPoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public override double Measurement => Sweep(CenterPoint, XLine1Point, XLine2Point, ArcPoint);
        internal override IEnumerable<Point3d> Points => new[] { CenterPoint, XLine1Point, XLine2Point, ArcPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (CenterPoint, XLine1Point), (CenterPoint, XLine2Point) };
        protected override void MovePoints(Matrix3d m) { CenterPoint = CenterPoint.TransformBy(m); XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); ArcPoint = ArcPoint.TransformBy(m); }
    }

    public class LineAngularDimension2 : CenteredAngleDimension
    {
        public LineAngularDimension2() { }
        public LineAngularDimension2(Point3d xLine1Start, Point3d xLine1End, Point3d xLine2Start, Point3d xLine2End, Point3d arcPoint, string dimText, ObjectId dimStyle)
        { XLine1Start = xLine1Start; XLine1End = xLine1End; XLine2Start = xLine2Start; XLine2End = xLine2End; ArcPoint = arcPoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d XLine1Start { get; set; }
        public Point3d XLine1End { get; set; }
        public Point3d XLine2Start { get; set; }
        public Point3d XLine2End { get; set; }
        public override double Measurement
        {
            get
            {
                Vector3d d1 = XLine1End - XLine1Start, d2 = XLine2End - XLine2Start; double cr = d1.X * d2.Y - d1.Y * d2.X;
                if (Math.Abs(cr) < 1e-12) return 0;
                var t = ((XLine2Start.X - XLine1Start.X) * d2.Y - (XLine2Start.Y - XLine1Start.Y) * d2.X) / cr; var c = XLine1Start + d1 * t;
                var a = ArcPoint - c; var u = d1.DotProduct(a) >= 0 ? d1 : -d1; var v = d2.DotProduct(a) >= 0 ? d2 : -d2;
                return u.GetAngleTo(v);
            }
        }
        internal override IEnumerable<Point3d> Points => new[] { XLine1Start, XLine1End, XLine2Start, XLine2End, ArcPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (XLine1Start, XLine1End), (XLine2Start, XLine2End) };
        protected override void MovePoints(Matrix3d m) { XLine1Start = XLine1Start.TransformBy(m); XLine1End = XLine1End.TransformBy(m); XLine2Start = XLine2Start.TransformBy(m); XLine2End = XLine2End.TransformBy(m); ArcPoint = ArcPoint.TransformBy(m); }
    }

    public class ArcDimension : Dimension
    {
        public ArcDimension() { }
        public ArcDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimText, ObjectId dimStyle)
        { CenterPoint = centerPoint; XLine1Point = xLine1Point; XLine2Point = xLine2Point; ArcPoint = arcPoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d ArcPoint { get; set; }
        public double ArcStartParam { get; set; }
        public double ArcEndParam { get; set; }
        public bool IsPartial { get; set; }
        public bool HasLeader { get; set; }
        public Point3d Leader1Point { get; set; }
        public Point3d Leader2Point { get; set; }
        public int ArcSymbolType { get; set; }
        public override double Measurement => CenterPoint.DistanceTo(XLine1Point) * CenteredAngleDimension.Sweep(CenterPoint, XLine1Point, XLine2Point, ArcPoint);
        protected override Point3d DefaultTextPosition => ArcPoint;
        /// <summary>
        /// ArcDimension has no Segments override, so explode and extents here cover only the text
        /// and these points, not the dimension arc or the extension lines the host draws.
        /// </summary>
        internal override IEnumerable<Point3d> Points => new[] { CenterPoint, XLine1Point, XLine2Point, ArcPoint };
        protected override void MovePoints(Matrix3d m) { CenterPoint = CenterPoint.TransformBy(m); XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); ArcPoint = ArcPoint.TransformBy(m); Leader1Point = Leader1Point.TransformBy(m); Leader2Point = Leader2Point.TransformBy(m); }
    }

    public class OrdinateDimension : Dimension
    {
        public OrdinateDimension() { }
        public OrdinateDimension(bool useXAxis, Point3d definingPoint, Point3d leaderEndPoint, string dimText, ObjectId dimStyle)
        { UsingXAxis = useXAxis; DefiningPoint = definingPoint; LeaderEndPoint = leaderEndPoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public bool UsingXAxis { get; set; }
        public bool UsingYAxis { get => !UsingXAxis; set => UsingXAxis = !value; }
        public Point3d Origin { get; set; }
        public Point3d DefiningPoint { get; set; }
        public Point3d LeaderEndPoint { get; set; }
        public override double Measurement => Math.Abs(UsingXAxis ? DefiningPoint.X - Origin.X : DefiningPoint.Y - Origin.Y);
        protected override Point3d DefaultTextPosition => LeaderEndPoint;
        internal override IEnumerable<Point3d> Points => new[] { DefiningPoint, LeaderEndPoint };
        internal override IEnumerable<(Point3d, Point3d)> Segments => new[] { (DefiningPoint, LeaderEndPoint) };
        protected override void MovePoints(Matrix3d m) { Origin = Origin.TransformBy(m); DefiningPoint = DefiningPoint.TransformBy(m); LeaderEndPoint = LeaderEndPoint.TransformBy(m); }
    }

    public class FeatureControlFrame : Entity
    {
        public FeatureControlFrame() { }
        public FeatureControlFrame(string text, Point3d location, Vector3d normal, Vector3d direction) : this(text, location, normal, direction, ObjectId.Null) { }
        public FeatureControlFrame(string text, Point3d location, Vector3d normal, Vector3d direction, ObjectId dimStyle)
        { Text = text ?? ""; Location = location; Normal = normal; Direction = direction; DimensionStyle = dimStyle; }
        public string Text { get; set; } = "";
        public Point3d Location { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        ObjectId dimStyle;
        public ObjectId DimensionStyle { get => dimStyle; set { dimStyle = value; DimVars.Copy(value.Peek() as DimStyleTableRecord, this); } }
        public DimStyleTableRecord GetDimstyleData() => DimVars.Data(this, dimStyle, db);
        public ObjectId TextStyleId { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
        public double Dimgap { get; set; } = 0.625;
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public void SetOrientation(Vector3d normal, Vector3d direction) { Normal = normal; Direction = direction; }
        protected internal override Extents3d Bounds()
        {
            var h = Dimtxt * Dimscale; var lines = (Text ?? "").Split(new[] { "^J" }, StringSplitOptions.None);
            // Frame size is estimated from character counts, ^J line breaks and Dimgap rather than
            // measured from the drawn text and symbols, as the host does.
            var w = lines.Max(l => l.Length) * h * 0.6 + 2 * Dimgap * Dimscale; var t = lines.Length * (h + 2 * Dimgap * Dimscale);
            return TextBox.Of(Location - new Vector3d(-Direction.Y, Direction.X, 0).GetNormal() * (t / 2), w, t, Math.Atan2(Direction.Y, Direction.X), Normal);
        }
        protected internal override void Transform(Matrix3d m) { Location = Location.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Direction = Direction.TransformBy(m).GetNormal(); }
    }

    /// <summary>A point reference on a drawing object by object snap.</summary>
    public class OsnapPointRef : Teigha.Runtime.DisposableWrapper
    {
        public OsnapPointRef() { }
        public OsnapPointRef(ObjectSnapModes osnapType, FullSubentityPath idPath, Point3d point) { OsnapType = osnapType; IdPath = idPath; Point = point; }
        public FullSubentityPath IdPath { get; set; }
        public FullSubentityPath IntIdPath { get; set; }
        public ObjectSnapModes OsnapType { get; set; }
        public Point3d Point { get; set; }
        public double NearPointParam { get; set; }
        public Point3d EvalPoint()
        {
            var ids = IdPath?.GetObjectIds(); if (ids == null || ids.Length == 0) return Point;
            var ent = ids[ids.Length - 1].Peek() as Entity;
            switch (ent)
            {
                case Line l: return OsnapType == ObjectSnapModes.ModeStart ? l.StartPoint : OsnapType == ObjectSnapModes.ModeEnd ? (l.StartPoint.DistanceTo(Point) < l.EndPoint.DistanceTo(Point) && OsnapType != ObjectSnapModes.ModeEnd ? l.StartPoint : l.EndPoint) : OsnapType == ObjectSnapModes.ModeMid ? Dimension.Mid(l.StartPoint, l.EndPoint) : Point;
                case Circle c when OsnapType is ObjectSnapModes.ModeCen or ObjectSnapModes.ModeCenter: return c.Center;
                case Arc a when OsnapType is ObjectSnapModes.ModeCen or ObjectSnapModes.ModeCenter: return a.Center;
                case Circle c when OsnapType == ObjectSnapModes.ModeQuad: return Quad(c.Center, c.Radius);
                case Arc a when OsnapType == ObjectSnapModes.ModeQuad: return Quad(a.Center, a.Radius);
                case Curve cv when OsnapType == ObjectSnapModes.ModeStart: return cv.StartPoint;
                case Curve cv when OsnapType == ObjectSnapModes.ModeEnd: return cv.EndPoint;
                case Curve cv when OsnapType == ObjectSnapModes.ModeMid: return cv.GetPointAtDist(cv.GetDistanceAtParameter(cv.EndParam) / 2);
            }
            // Any other entity or snap mode, such as node, nearest, perpendicular, tangent or
            // insertion, returns the stored Point unchanged here, whereas the host evaluates these
            // against the geometry.
            return Point;
        }
        Point3d Quad(Point3d c, double r)
        {
            var best = Point; double d = double.MaxValue;
            foreach (var v in new[] { Vector3d.XAxis, Vector3d.YAxis, -Vector3d.XAxis, -Vector3d.YAxis }) { var p = c + v * r; if (p.DistanceTo(Point) < d) { d = p.DistanceTo(Point); best = p; } }
            return best;
        }
    }

    /// <summary>Association of a dimension's definition points with geometry.</summary>
    public class DimAssoc : DBObject
    {
        readonly OsnapPointRef[] refs = new OsnapPointRef[8];
        public ObjectId DimObjId { get; set; }
        public bool TransSpatial { get; set; }
        public RotatedDimType RotatedType { get; set; }
        public int AssocFlag { get { int f = 0; for (int i = 0; i < refs.Length; i++) if (refs[i] != null) f |= 1 << i; return f; } }
        public OsnapPointRef PointRef(DimAssocPointType type) => refs[(int)type];
        public void SetPointRef(DimAssocPointType type, OsnapPointRef pointRef) => refs[(int)type] = pointRef;
        public void GetDimAssocGeomIds(ObjectIdCollection ids) { foreach (var r in refs) foreach (var id in r?.IdPath?.GetObjectIds() ?? Array.Empty<ObjectId>()) if (!ids.Contains(id)) ids.Add(id); }
        public void AddToDimensionReactor(bool isAdd) { var dim = DimObjId.Peek(); if (dim == null) return; if (isAdd) dim.AddPersistentReactor(ObjectId); else dim.RemovePersistentReactor(ObjectId); }
        public void AddToPointRefReactor() { foreach (var r in refs) foreach (var id in r?.IdPath?.GetObjectIds() ?? Array.Empty<ObjectId>()) id.Peek()?.AddPersistentReactor(ObjectId); }
        public void RemoveAssociativity(bool force) { W(); RemoveFromPointRefReactor(); DimObjId.Peek()?.RemovePersistentReactor(ObjectId); for (int i = 0; i < refs.Length; i++) refs[i] = null; Erase(); }
        public void RemoveFromPointRefReactor() { foreach (var r in refs) foreach (var id in r?.IdPath?.GetObjectIds() ?? Array.Empty<ObjectId>()) id.Peek()?.RemovePersistentReactor(ObjectId); }
        public ObjectId Post(ObjectId dimId, ObjectId xrefId, bool isActive)
        {
            DimObjId = dimId; var dim = dimId.Peek(); var db = dim?.Database;
            if (db == null) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.NullObjectId);
            if (dim.ExtensionDictionary.IsNull) dim.CreateExtensionDictionary();
            var dict = (DBDictionary)dim.ExtensionDictionary.Peek();
            var id = dict.SetAt("ACAD_DIMASSOC", this);
            db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(this, true);
            if (isActive) { AddToDimensionReactor(true); AddToPointRefReactor(); }
            return id;
        }
        public void UpdateDimension(bool update, bool skipReactors)
        {
            if (DimObjId.Peek() is not Dimension d) return;
            Point3d? P(DimAssocPointType t) => refs[(int)t]?.EvalPoint();
            switch (d)
            {
                case LinearDimension a: if (P(DimAssocPointType.XLine1Point) is { } p1) a.XLine1Point = p1; if (P(DimAssocPointType.XLine2Point) is { } p2) a.XLine2Point = p2; break;
                case RadialDimension r: if (P(DimAssocPointType.CenterPoint) is { } c) r.Center = c; if (P(DimAssocPointType.ChordPoint) is { } ch) r.ChordPoint = ch; break;
                case DiametricDimension dd: if (P(DimAssocPointType.ChordPoint) is { } c1) dd.ChordPoint = c1; if (P(DimAssocPointType.FarChordPoint) is { } c2) dd.FarChordPoint = c2; break;
                case Point3AngularDimension pa: if (P(DimAssocPointType.CenterPoint) is { } cc) pa.CenterPoint = cc; if (P(DimAssocPointType.XLine1Point) is { } q1) pa.XLine1Point = q1; if (P(DimAssocPointType.XLine2Point) is { } q2) pa.XLine2Point = q2; break;
                case ArcDimension ad: if (P(DimAssocPointType.CenterPoint) is { } ac) ad.CenterPoint = ac; if (P(DimAssocPointType.XLine1Point) is { } a1) ad.XLine1Point = a1; if (P(DimAssocPointType.XLine2Point) is { } a2) ad.XLine2Point = a2; break;
                case OrdinateDimension od: if (P(DimAssocPointType.XLine1Point) is { } o1) od.DefiningPoint = o1; break;
            }
        }
    }
}
