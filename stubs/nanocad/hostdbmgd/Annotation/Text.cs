// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Teigha.Colors;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    /// <summary>
    /// Imitates the host's text entities, attributes, multiline text and fields using rough
    /// geometry: sizes come from a fixed per-character estimate rather than font metrics, and field
    /// evaluation computes only simple arithmetic expressions.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBaseline = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum ColumnType { NoColumns = 0, StaticColumns = 1, DynamicColumns = 2 }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }
    public enum FlowDirection { LeftToRight = 1, RightToLeft = 2, TopToBottom = 3, BottomToTop = 4, ByStyle = 5 }
    [Flags] public enum FieldCodeFlags { FieldCode = 1, EvaluatedText = 2, EvaluatedChildren = 4, ObjectReference = 8, AddMarkers = 16, EscapeBackslash = 32, StripOptions = 64, PreserveFields = 128, TextField = 256, ForExpression = 512, DetachChildren = 1024, PreserveOptions = 2048 }
    public sealed record FieldEvaluationStatusResult(FieldEvaluationStatus Status, int ErrorCode);
    public enum FieldEvaluationStatus { NotYetEvaluated = 1, Success = 2, EvaluatorNotFound = 4, SyntaxError = 8, InvalidCode = 16, InvalidContext = 32, OtherError = 64 }
    [Flags] public enum FieldEvaluationOptions { Disable = 0, OnOpen = 1, OnSave = 2, OnPlot = 4, OnEtransmit = 8, OnRegen = 16, OnDemand = 32, Automatic = 63 }
    [Flags] public enum FieldFilingOptions { None = 0, SkipFilingResult = 1 }

    /// <summary>Rough text box shared by the text entities: width = height × width factor × 0.6 per character.</summary>
    internal static class TextBox
    {
        internal static Extents3d Of(Point3d origin, double w, double h, double rotation, Vector3d normal)
        {
            var x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0); var y = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
            var pts = new[] { origin, origin + x * w, origin + y * h, origin + x * w + y * h };
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
        internal static string Plain(string s) => s == null ? "" : Regex.Replace(Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;|\\P|[{}]", m => m.Value == "\\P" ? "\n" : ""), @"%<[^>]*>%", "");
    }

    internal static class TextStyles
    {
        internal static string Name(ObjectId id) => (id.Peek() as SymbolTableRecord)?.Name ?? "";
        internal static ObjectId Id(Database db, string name) => db != null && db.TextStyleTable.Has(name) ? db.TextStyleTable[name] : throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.KeyNotFound, name);
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Oblique { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName { get => TextStyles.Name(TextStyleId); set => TextStyleId = TextStyles.Id(db, value); }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public TextHorizontalMode Justify { get => HorizontalMode; set => HorizontalMode = value; }
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        internal double TextWidth => Height * WidthFactor * 0.6 * (TextString ?? "").Length;
        public void AdjustAlignment(Database db)
        {
            if (IsDefaultAlignment) return;
            var ang = Rotation; var dx = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0); var dy = new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0);
            double fx = HorizontalMode switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => 0.5, TextHorizontalMode.TextRight => 1, _ => 0 };
            double fy = VerticalMode switch { TextVerticalMode.TextVerticalMid => 0.5, TextVerticalMode.TextTop => 1, _ => 0 };
            if (HorizontalMode == TextHorizontalMode.TextMid) fy = 0.5;
            // Align and Fit modes leave Position unchanged here, whereas the host fits the text
            // between Position and AlignmentPoint.
            if (HorizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit) { Position = Position; return; }
            // The shift uses the estimated TextWidth, so the resulting Position differs from the
            // host's, which measures the rendered glyphs.
            Position = AlignmentPoint - dx * (TextWidth * fx) - dy * (Height * fy);
        }
        protected internal override Extents3d Bounds() => TextBox.Of(Position, TextWidth, Height, Rotation, Normal);
        protected internal override void Transform(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Height *= x.Length == 0 ? 1 : new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m).Length;
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); Rotation = Math.Atan2(x.Y, x.X); Normal = Normal.TransformBy(m).GetNormal();
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Preset { get; set; }
        public bool Verifiable { get; set; }
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        public MText MTextAttributeDefinition { get; set; }
        public int FieldLength { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsConstant { get; set; }
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height; WidthFactor = def.WidthFactor; Oblique = def.Oblique; TextStyleId = def.TextStyleId;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; Invisible = def.Invisible; IsConstant = def.Constant; LockPositionInBlock = def.LockPositionInBlock;
            Position = def.Position; AlignmentPoint = def.AlignmentPoint; Rotation = def.Rotation; Normal = def.Normal; Thickness = def.Thickness;
            IsMTextAttribute = def.IsMTextAttributeDefinition; MTextAttribute = def.MTextAttributeDefinition?.Clone() as MText;
            Layer = def.Layer; Color = def.Color; LinetypeId = def.LinetypeId; LineWeight = def.LineWeight;
            Transform(blockTransform);
        }
        public void SetAttributeFromBlock(Matrix3d blockTransform) => Transform(blockTransform);
        public void UpdateMTextAttribute() { if (MTextAttribute != null) TextString = TextBox.Plain(MTextAttribute.Contents); }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => TextBox.Plain(Contents);
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0); set => Rotation = Math.Atan2(value.Y, value.X); }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName { get => TextStyles.Name(TextStyleId); set => TextStyleId = TextStyles.Id(db, value); }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;
        public double LineSpacingFactor { get; set; } = 1;
        public LineSpacingStyle LineSpacingStyle { get; set; } = LineSpacingStyle.AtLeast;
        public double LineSpaceDistance { get => TextHeight * 5 / 3 * LineSpacingFactor; set => LineSpacingFactor = TextHeight == 0 ? 1 : value / (TextHeight * 5 / 3); }
        public bool BackgroundFill { get; set; }
        public Color BackgroundFillColor { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 1);
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public Transparency BackgroundTransparency { get; set; }
        public bool UseBackgroundColor { get; set; }
        public ColumnType ColumnType { get; set; }
        public int ColumnCount { get; set; }
        public bool ColumnAutoHeight { get; set; }
        public bool ColumnFlowReversed { get; set; }
        public double ColumnWidth { get; set; }
        public double ColumnGutterWidth { get; set; }
        readonly List<double> columnHeights = new();
        string[] Lines => Text.Split('\n');
        /// <summary>
        /// Unwrapped width and wrapped line count are estimated from character counts, while the
        /// host lays out the text with the actual font.
        /// </summary>
        public double ActualWidth => Width > 0 ? Width : Lines.Max(l => l.Length) * TextHeight * 0.6;
        public double ActualHeight => Math.Max(1, WrappedLines) * TextHeight * 5 / 3 * LineSpacingFactor - TextHeight * (5.0 / 3 * LineSpacingFactor - 1);
        int WrappedLines => Lines.Sum(l => Width > 0 ? Math.Max(1, (int)Math.Ceiling(l.Length * TextHeight * 0.6 / Width)) : 1);
        public double GetColumnHeight(int index) => index < columnHeights.Count ? columnHeights[index] : ColumnType == ColumnType.NoColumns ? ActualHeight : ActualHeight / Math.Max(1, ColumnCount);
        public void SetColumnHeight(int index, double height) { while (columnHeights.Count <= index) columnHeights.Add(0); columnHeights[index] = height; }
        internal ObjectId fieldId;
        public override bool HasFields => !fieldId.IsNull;
        public ObjectId GetField() => fieldId;
        public void SetField(Field f) { if (db == null) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.NotInDatabase); W(); fieldId = db.AddObject(f, this); }
        protected internal override Extents3d Bounds()
        {
            double w = ActualWidth, h = ActualHeight; int a = (int)Attachment - 1;
            double fx = a % 3 * 0.5, fy = a / 3 * 0.5; var x = Direction; var y = new Vector3d(-x.Y, x.X, 0);
            var corner = Location - x * (w * fx) + y * (h * fy) - y * h;
            return TextBox.Of(corner, w, h, Rotation, Normal);
        }
        protected internal override void Transform(Matrix3d m)
        {
            var x = Direction.TransformBy(m); var s = x.Length; Location = Location.TransformBy(m); Rotation = Math.Atan2(x.Y, x.X);
            TextHeight *= s; Width *= s; Height *= s; Normal = Normal.TransformBy(m).GetNormal();
        }
    }

    public class Field : DBObject
    {
        public Field() { }
        public Field(string code) { code0 = code ?? ""; }
        public Field(string code, bool textField) : this(code) { IsTextField = textField; }
        string code0 = "", value0 = "";
        internal readonly List<Field> children = new();
        public string EvaluatorId { get; set; } = "";
        public string Format { get; set; } = "";
        public bool IsTextField { get; set; }
        public FieldEvaluationOptions EvaluationOption { get; set; } = FieldEvaluationOptions.Automatic;
        public FieldFilingOptions FilingOption { get; set; }
        public FieldEvaluationStatusResult EvaluationStatus => new(status0, status0 == FieldEvaluationStatus.Success ? 0 : (int)status0);
        FieldEvaluationStatus status0 = FieldEvaluationStatus.NotYetEvaluated;
        public string Value => value0;
        public string GetFieldCode() => code0;
        public string GetFieldCode(FieldCodeFlags flags) => (flags & FieldCodeFlags.EvaluatedText) != 0 ? value0 : code0;
        public void SetFieldCode(string code) { code0 = code ?? ""; status0 = FieldEvaluationStatus.NotYetEvaluated; }
        public Field[] GetChildren() => children.ToArray();
        /// <summary>
        /// Only a single \AcExpr arithmetic expression is computed, through DataTable.Compute, and
        /// any other field code just has its markers stripped. The status becomes Success either
        /// way and the context argument is ignored, whereas the host runs the field's evaluator and
        /// reports failures such as a missing evaluator in the status.
        /// </summary>
        public void Evaluate(int context, Database db)
        {
            var m = Regex.Match(code0, @"%<\\AcExpr\s+\(?([0-9eE+\-*/(). ]+)\)?\s*>%");
            if (m.Success && TryCompute(m.Groups[1].Value, out var v)) value0 = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else value0 = Regex.Replace(code0, @"%<[^>]*>%", "");
            status0 = FieldEvaluationStatus.Success;
        }
        internal static bool TryCompute(string expr, out double v)
        {
            try { v = Convert.ToDouble(new System.Data.DataTable().Compute(expr, ""), System.Globalization.CultureInfo.InvariantCulture); return double.IsFinite(v); }
            catch { v = 0; return false; }
        }
        public override string ToString() => value0;
    }
}
