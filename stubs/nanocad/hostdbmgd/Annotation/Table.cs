// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Teigha.Colors;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    /// <summary>
    /// Imitates the host's table entity, table style and cell model in memory: a Table keeps its
    /// rows, columns and a grid of per-cell data, and resolves each cell format from the cell, then
    /// its first content, then the table's own row format, then the table style's. A TableStyle
    /// keeps one format per row type and is what assigned tables read until they set their own.
    /// </summary>
    [Flags] public enum RowType { Unknown = 0, DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    [Flags] public enum CellContentTypes { Unknown = 0, Value = 1, Field = 2, Block = 4 }
    public enum CellContentLayout { Flow = 1, StackedHorizontal = 2, StackedVertical = 4 }
    public enum CellMargins { Top = 1, Left = 2, Bottom = 4, Right = 8, HorizontalSpacing = 16, VerticalSpacing = 32 }
    [Flags] public enum GridLineType { InvalidGridLine = 0, HorizontalTop = 1, HorizontalInside = 2, HorizontalBottom = 4, VerticalLeft = 8, VerticalInside = 16, VerticalRight = 32, AllGridLines = 63 }
    public enum GridLineStyle { Single = 1, Double = 2 }
    public enum DataType { Unknown = 0, Long = 1, Double = 2, String = 4, Date = 8, Point = 16, Point3d = 32, ObjectId = 64, Buffer = 128, ResultBuffer = 256, General = 512, CharString = String }
    public enum UnitType { Unitless = 0, Distance = 1, Angle = 2, Area = 4, Volume = 8, Currency = 16, Percentage = 32 }
    [Flags] public enum CellStates { None = 0, ContentLocked = 1, ContentReadOnly = 2, Linked = 4, ContentModifiedAfterUpdate = 8, FormatLocked = 16, FormatReadOnly = 32, FormatModifiedAfterUpdate = 64 }
    public enum FormatOption { None = 0, ForEditing = 1, ForExpression = 2, UseMaximumPrecision = 4, IgnoreMtextFormat = 8 }
    // the override bits as the bridge's masks read them: content/cell bits, and the grid bits (which reuse the low values)
    public enum CellProperties { Invalid = 0, DataType = 1, DataFormat = 2, Rotation = 4, Scale = 8, Alignment = 16, ContentColor = 32, TextStyle = 64, TextHeight = 128, AutoScale = 256, BackgroundColor = 512, MarginLeft = 1024, MarginTop = 2048, MarginRight = 4096, MarginBottom = 8192, ContentLayout = 16384, Lock = 32768, GridLineStyle = 1, GridLineWeight = 2, GridLinetype = 4, GridColor = 8, GridVisibility = 16, GridDoubleLineSpacing = 32 }
    public enum TableStyleOverride { TitleSuppressed = 1, HeaderSuppressed = 2, FlowDirection = 3, HorizontalCellMargin = 4, VerticalCellMargin = 5 }

    public struct DataTypeParameter
    {
        public DataTypeParameter(DataType dataType, UnitType unitType) { DataType = dataType; UnitType = unitType; }
        public DataType DataType { get; }
        public UnitType UnitType { get; }
    }

    /// <summary>One content of a cell (value, field or block).</summary>
    public class CellContent
    {
        internal object value; internal string formula = "", format = ""; internal ObjectId fieldId, block, textStyle; internal double? height; internal Color color;
        internal DataType dataType = DataType.String; internal UnitType unitType; internal double rotation, scale = 1; internal bool autoScale = true;
        internal readonly Dictionary<ObjectId, string> attrs = new(); internal CellProperties overrides;
        public bool HasFormula => !string.IsNullOrEmpty(formula);
        public bool IsAutoScale { get => autoScale; set => autoScale = value; }
        public double Scale { get => scale; set => scale = value; }
        public double Rotation { get => rotation; set => rotation = value; }
        public object Value => value;
        public string Formula => formula;
        public CellContentTypes ContentTypes => !block.IsNull ? CellContentTypes.Block : !fieldId.IsNull ? CellContentTypes.Field : CellContentTypes.Value;
        public string GetBlockAttributeValue(ObjectId attDefId) => attrs.TryGetValue(attDefId, out var v) ? v : "";
        internal CellContent Copy() { var c = (CellContent)MemberwiseClone(); return c; }
    }
    public class CellContentsCollection : IEnumerable<CellContent>
    {
        internal readonly List<CellContent> items;
        internal CellContentsCollection(List<CellContent> l) { items = l; }
        public int Count => items.Count;
        public CellContent this[int i] => items[i];
        public IEnumerator<CellContent> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
    internal class CellGrid { public Color Color; public LineWeight Weight = LineWeight.ByBlock; public ObjectId Linetype; public Visibility Visible = Visibility.Visible; public GridLineStyle Style = GridLineStyle.Single; public double Spacing = 0.045; public CellProperties Overrides; }
    internal class CellData
    {
        public readonly List<CellContent> Contents = new(); public string Style; public RowType? Role; public CellAlignment? Alignment; public Color Background, ContentColor; public bool? BackgroundNone;
        public ObjectId TextStyle; public double? TextHeight; public string Format = ""; public DataTypeParameter? Type; public CellContentLayout Layout = CellContentLayout.Flow;
        public readonly Dictionary<CellMargins, double> Margins = new(); public readonly Dictionary<GridLineType, CellGrid> Grids = new(); public CellStates State; public CellRange Merge;
        public CellProperties Overrides;
        public CellData Copy()
        {
            var c = new CellData { Style = Style, Role = Role, Alignment = Alignment, Background = Background, ContentColor = ContentColor, BackgroundNone = BackgroundNone, TextStyle = TextStyle, TextHeight = TextHeight, Format = Format, Type = Type, Layout = Layout, State = State, Overrides = Overrides };
            c.Contents.AddRange(Contents.Select(x => x.Copy())); foreach (var kv in Margins) c.Margins[kv.Key] = kv.Value; foreach (var kv in Grids) c.Grids[kv.Key] = (CellGrid)kv.Value.MemberwiseCloneGrid(); return c;
        }
    }
    internal static class GridExt { internal static CellGrid MemberwiseCloneGrid(this CellGrid g) => new CellGrid { Color = g.Color, Weight = g.Weight, Linetype = g.Linetype, Visible = g.Visible, Style = g.Style, Spacing = g.Spacing, Overrides = g.Overrides }; }

    public class CellRange
    {
        internal CellRange(Table t, int top, int left, int bottom, int right) { Table = t; TopRow = top; LeftColumn = left; BottomRow = bottom; RightColumn = right; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) => new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);
        internal Table Table { get; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public bool Contains(int r, int c) => r >= TopRow && r <= BottomRow && c >= LeftColumn && c <= RightColumn;
        public override bool Equals(object o) => o is CellRange x && x.TopRow == TopRow && x.LeftColumn == LeftColumn && x.BottomRow == BottomRow && x.RightColumn == RightColumn;
        public override int GetHashCode() => HashCode.Combine(TopRow, LeftColumn, BottomRow, RightColumn);
    }

    public class Cell
    {
        readonly Table t; readonly int r, c;
        internal Cell(Table table, int row, int column) { t = table; r = row; c = column; }
        public int Row => r;
        public int Column => c;
        public CellContentsCollection Contents => new CellContentsCollection(t.D(r, c).Contents);
        public bool? IsMerged => t.D(r, c).Merge != null;
        public CellRange GetMergeRange() => t.D(r, c).Merge;
        public object Value { get => t.GetValue(r, c, 0); set => t.SetValue(r, c, value); }
        public string TextString { get => t.D(r, c).Contents.Count == 0 ? "" : t.GetTextString(r, c, 0); set => t.SetTextString(r, c, value); }
        public ObjectId TextStyleId { get => t.TextStyle(r, c); set => t.SetTextStyle(r, c, value); }
        public double? TextHeight { get => t.TextHeight(r, c); set { if (value is double h) t.SetTextHeight(r, c, h); } }
        public CellAlignment? Alignment { get => t.Alignment(r, c); set { if (value is CellAlignment a) t.SetAlignment(r, c, a); } }
        public CellStates State => t.GetCellState(r, c);
        public string Style { get => t.GetCellStyle(r, c); set => t.SetCellStyle(r, c, value); }
    }
    public class CellCollection
    {
        readonly Table t; internal CellCollection(Table table) { t = table; }
        public Cell this[int row, int column] { get { t.D(row, column); return new Cell(t, row, column); } }
    }
    public class Row { internal double Height; public double Height_ => Height; }
    public class RowsCollection : IEnumerable<Row>
    {
        internal readonly List<Row> items = new();
        public int Count => items.Count;
        public Row this[int i] => items[i];
        public IEnumerator<Row> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
    public class Column { internal double Width; }
    public class ColumnsCollection : IEnumerable<Column>
    {
        internal readonly List<Column> items = new();
        public int Count => items.Count;
        public Column this[int i] => items[i];
        public IEnumerator<Column> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Role defaults shared by a table style and a table (per row type).</summary>
    internal class RoleFormat
    {
        public ObjectId TextStyle; public double TextHeight = 0.18; public CellAlignment Alignment = CellAlignment.TopLeft; public Color Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Background = Color.FromColorIndex(ColorMethod.None, 257); public bool BackgroundNone = true; public string Format = ""; public DataTypeParameter Type = new(DataType.String, UnitType.Unitless);
        public readonly Dictionary<GridLineType, CellGrid> Grids = new();
        public CellGrid Grid(GridLineType g) { if (!Grids.TryGetValue(g, out var x)) Grids[g] = x = new CellGrid { Color = Color.FromColorIndex(ColorMethod.ByBlock, 0) }; return x; }
        public RoleFormat Copy() { var r = (RoleFormat)MemberwiseClone(); var n = new RoleFormat { TextStyle = TextStyle, TextHeight = TextHeight, Alignment = Alignment, Color = Color, Background = Background, BackgroundNone = BackgroundNone, Format = Format, Type = Type }; foreach (var kv in Grids) n.Grids[kv.Key] = kv.Value.MemberwiseCloneGrid(); return n; }
    }

    public class Table : BlockReference
    {
        internal RowsCollection rows = new(); internal ColumnsCollection cols = new(); internal List<List<CellData>> cells = new();
        internal readonly Dictionary<DatabaseServices.RowType, RoleFormat> roles = new() { [DatabaseServices.RowType.TitleRow] = new RoleFormat { Alignment = CellAlignment.TopCenter, TextHeight = 0.25 }, [DatabaseServices.RowType.HeaderRow] = new RoleFormat { Alignment = CellAlignment.TopCenter }, [DatabaseServices.RowType.DataRow] = new RoleFormat() };
        readonly List<TableStyleOverride> tableOverrides = new();
        bool titleSuppressed, headerSuppressed; double hMargin = 0.06, vMargin = 0.06;
        public Table() { }
        // a table draws through its own anonymous "*T" block definition
        internal override void OnAppended() { if (btr == 0 && db.BlockTable is BlockTable t) { var r = new BlockTableRecord { name = "*T" + handle }; t.Add(r); btr = r.handle; } }
        public new RowsCollection Rows => rows;
        public new ColumnsCollection Columns => cols;
        public int NumRows => rows.Count;
        public int NumColumns => cols.Count;
        public CellCollection Cells => new CellCollection(this);
        // a table's row formats are its style's (an edit of the style shows in the table) except those it sets itself after the style is assigned
        ObjectId tableStyle; internal Dictionary<DatabaseServices.RowType, RoleFormat> own = new();
        public ObjectId TableStyle { get => tableStyle; set { tableStyle = value; own.Clear(); } }
        RoleFormat Fmt(DatabaseServices.RowType role) => own.TryGetValue(role, out var f) ? f : tableStyle.Obj is DatabaseServices.TableStyle s ? s.roles[role] : roles[role];
        RoleFormat Own(DatabaseServices.RowType role) => own.TryGetValue(role, out var f) ? f : own[role] = Fmt(role).Copy();
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public FlowDirection FlowDirection { get; set; } = FlowDirection.TopToBottom;
        // the cell margins are the style's until the table sets its own
        public double HorizontalCellMargin { get => tableOverrides.Contains(TableStyleOverride.HorizontalCellMargin) || tableStyle.Obj is not DatabaseServices.TableStyle s ? hMargin : s.HorizontalCellMargin; set { hMargin = value; Ov(TableStyleOverride.HorizontalCellMargin); } }
        public double VerticalCellMargin { get => tableOverrides.Contains(TableStyleOverride.VerticalCellMargin) || tableStyle.Obj is not DatabaseServices.TableStyle s ? vMargin : s.VerticalCellMargin; set { vMargin = value; Ov(TableStyleOverride.VerticalCellMargin); } }
        public bool IsTitleSuppressed { get => titleSuppressed; set { titleSuppressed = value; Ov(TableStyleOverride.TitleSuppressed); } }
        public bool IsHeaderSuppressed { get => headerSuppressed; set { headerSuppressed = value; Ov(TableStyleOverride.HeaderSuppressed); } }
        void Ov(TableStyleOverride o) { if (!tableOverrides.Contains(o)) tableOverrides.Add(o); }
        public TableStyleOverride[] TableStyleOverrides() => tableOverrides.ToArray();
        public void ClearTableStyleOverrides(int options) => tableOverrides.Clear();
        public double Width => cols.items.Sum(c => c.Width);
        public double Height => Enumerable.Range(0, rows.Count).Sum(RowHeight);
        internal CellData D(int r, int c)
        {
            if (r < 0 || c < 0 || r >= rows.Count || c >= cols.Count) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidIndex);
            return cells[r][c];
        }
        CellContent C(int r, int c, int i) { var d = D(r, c); if (i < 0 || i >= d.Contents.Count) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidIndex); return d.Contents[i]; }
        CellContent C0(int r, int c) { var d = D(r, c); if (d.Contents.Count == 0) d.Contents.Add(new CellContent()); return d.Contents[0]; }
        public void SetSize(int numRows, int numColumns)
        {
            while (rows.Count > numRows) DeleteRows(rows.Count - 1, 1);
            while (cols.Count > numColumns) DeleteColumns(cols.Count - 1, 1);
            if (rows.Count < numRows) InsertRows(rows.Count, rows.Count > 0 ? rows.items[^1].Height : 0.4, numRows - rows.Count);
            if (cols.Count < numColumns) InsertColumns(cols.Count, cols.Count > 0 ? cols.items[^1].Width : 2.5, numColumns - cols.Count);
        }
        public int NumContents(int r, int c) => D(r, c).Contents.Count;
        // rows and columns
        public void InsertRows(int index, double height, int count)
        {
            FreezeStyles();
            for (int k = 0; k < count; k++) { rows.items.Insert(index, new Row { Height = height }); cells.Insert(index, Enumerable.Range(0, cols.Count).Select(_ => new CellData()).ToList()); }
            ShiftMerges(true, index, count);
        }
        public void InsertColumns(int index, double width, int count)
        {
            FreezeStyles();
            for (int k = 0; k < count; k++) { cols.items.Insert(index, new Column { Width = width }); foreach (var row in cells) row.Insert(index, new CellData { Style = row.Count > 1 ? row[index == 0 ? 1 : 0].Style : null, Role = row.Count > 1 ? row[index == 0 ? 1 : 0].Role : null }); }
            ShiftMerges(false, index, count);
        }
        public void InsertRowsAndInherit(int index, int inheritFrom, int count)
        {
            var src = inheritFrom; InsertRows(index, rows.items[src >= index ? src + 0 : src].Height, count); if (src >= index) src += count;
            for (int k = 0; k < count; k++) for (int c = 0; c < cols.Count; c++) { var n = cells[src][c].Copy(); n.Contents.Clear(); n.Merge = null; cells[index + k][c] = n; }
        }
        public void InsertColumnsAndInherit(int index, int inheritFrom, int count)
        {
            var src = inheritFrom; InsertColumns(index, cols.items[src].Width, count); if (src >= index) src += count;
            foreach (var row in cells) for (int k = 0; k < count; k++) { var n = row[src].Copy(); n.Contents.Clear(); n.Merge = null; row[index + k] = n; }
        }
        public void DeleteRows(int index, int count) { FreezeStyles(); rows.items.RemoveRange(index, count); cells.RemoveRange(index, count); ShiftMerges(true, index, -count); }
        public void DeleteColumns(int index, int count) { FreezeStyles(); cols.items.RemoveRange(index, count); foreach (var row in cells) row.RemoveRange(index, count); ShiftMerges(false, index, -count); }
        // a row keeps its role when rows or columns move: the positional role is stored on each cell first
        void FreezeStyles() { for (int r = 0; r < cells.Count; r++) for (int c = 0; c < cells[r].Count; c++) cells[r][c].Role ??= RowType(r); }
        void ShiftMerges(bool isRows, int index, int delta)
        {
            var ranges = cells.SelectMany(r => r).Select(d => d.Merge).Where(m => m != null).Distinct().ToList();
            foreach (var row in cells) foreach (var d in row) d.Merge = null;
            foreach (var m in ranges)
            {
                int a = isRows ? m.TopRow : m.LeftColumn, b = isRows ? m.BottomRow : m.RightColumn;
                if (delta > 0) { if (a >= index) a += delta; if (b >= index) b += delta; }
                else { int n = -delta; if (a >= index + n) a -= n; else if (a >= index) a = index; if (b >= index + n) b -= n; else if (b >= index) b = index - 1; }
                if (b < a || a < 0) continue;
                var nr = isRows ? new CellRange(this, a, m.LeftColumn, b, m.RightColumn) : new CellRange(this, m.TopRow, a, m.BottomRow, b);
                if (nr.BottomRow < rows.Count && nr.RightColumn < cols.Count && (nr.BottomRow > nr.TopRow || nr.RightColumn > nr.LeftColumn)) ApplyMerge(nr);
            }
        }
        void ApplyMerge(CellRange r) { for (int i = r.TopRow; i <= r.BottomRow; i++) for (int j = r.LeftColumn; j <= r.RightColumn; j++) cells[i][j].Merge = r; }
        public void MergeCells(CellRange range) { var r = new CellRange(this, range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn); for (int i = r.TopRow; i <= r.BottomRow; i++) for (int j = r.LeftColumn; j <= r.RightColumn; j++) { D(i, j); if (i != r.TopRow || j != r.LeftColumn) cells[i][j].Contents.Clear(); } ApplyMerge(r); }
        public void UnmergeCells(CellRange range) { for (int i = range.TopRow; i <= range.BottomRow; i++) for (int j = range.LeftColumn; j <= range.RightColumn; j++) D(i, j).Merge = null; }
        public bool? IsMergedCell(int r, int c) => D(r, c).Merge != null;
        public double RowHeight(int row)
        {
            // The row's minimum height is estimated from a line count, not measured from rendered
            // text as the host does. Each content's text is split on line breaks and wrapped by
            // assuming every character is 0.6 of the text height wide. Example: text height 0.18
            // with margin 0.06 gives 1 × 0.3 − 0.12 + 0.12 = 0.3 for one line.
            double min = 0; for (int c = 0; c < cols.Count; c++) { var d = D(row, c); if (d.Merge != null && d.Merge.BottomRow != d.Merge.TopRow) continue; int lines = Math.Max(1, d.Contents.Sum(x => Lines(x, row, c))); min = Math.Max(min, lines * TextHeight(row, c) * 5 / 3 - TextHeight(row, c) * 2 / 3 + 2 * VerticalCellMargin); }
            return Math.Max(rows.items[row].Height, min);
        }
        int Lines(CellContent x, int r, int c) { var s = Text(x, r, c); var w = Math.Max(1e-9, cols.items[c].Width - 2 * HorizontalCellMargin); return s.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * TextHeight(r, c) * 0.6 / w))); }
        public double ColumnWidth(int column) => cols.items[column].Width;
        public void SetRowHeight(int row, double height) => rows.items[row].Height = height;
        public void SetRowHeight(double height) { foreach (var r in rows.items) r.Height = height; }
        public void SetColumnWidth(int column, double width) => cols.items[column].Width = width;
        public void SetColumnWidth(double width) { foreach (var c in cols.items) c.Width = width; }
        public DatabaseServices.RowType RowType(int row)
        {
            var s = D(row, 0).Style;
            if (!string.IsNullOrEmpty(s)) return s == "_TITLE" ? DatabaseServices.RowType.TitleRow : s == "_HEADER" ? DatabaseServices.RowType.HeaderRow : DatabaseServices.RowType.DataRow;
            if (D(row, 0).Role is { } role) return role;
            int first = 0; if (!titleSuppressed) { if (row == 0) return DatabaseServices.RowType.TitleRow; first = 1; }
            return !headerSuppressed && row == first ? DatabaseServices.RowType.HeaderRow : DatabaseServices.RowType.DataRow;
        }
        RoleFormat Role(int r) => Fmt(RowType(r));
        // a cell never given a cell style of its own has the empty name; it takes its row role's defaults
        public string GetCellStyle(int r, int c) => D(r, c).Style ?? "";
        public void SetCellStyle(int r, int c, string style) => D(r, c).Style = style;
        // the cell's own override codes as the bridge reads them: 130 alignment, 131/132 background, 133 content color, 134 text style,
        // 135 text height, 136/140/144 + outer line (top, right, bottom, left) for grid color/lineweight/visibility
        public CellProperties[] CellStyleOverrides(int r, int c)
        {
            var d = D(r, c); var o = d.Overrides; var l = new List<int>();
            if ((o & CellProperties.Alignment) != 0) l.Add(130);
            if ((o & CellProperties.BackgroundColor) != 0) { l.Add(131); l.Add(132); }
            if ((o & CellProperties.ContentColor) != 0) l.Add(133);
            if ((o & CellProperties.TextStyle) != 0) l.Add(134);
            if ((o & CellProperties.TextHeight) != 0) l.Add(135);
            foreach (var (line, bit) in new[] { (GridLineType.HorizontalTop, 0), (GridLineType.VerticalRight, 1), (GridLineType.HorizontalBottom, 2), (GridLineType.VerticalLeft, 3) })
                if (d.Grids.TryGetValue(line, out var g))
                {
                    if ((g.Overrides & CellProperties.GridColor) != 0) l.Add(136 + bit);
                    if ((g.Overrides & CellProperties.GridLineWeight) != 0) l.Add(140 + bit);
                    if ((g.Overrides & CellProperties.GridVisibility) != 0) l.Add(144 + bit);
                }
            return l.OrderBy(x => x).Select(x => (CellProperties)x).ToArray();
        }
        public CellProperties GetOverrides(int r, int c, int content) => content >= 0 && content < D(r, c).Contents.Count ? D(r, c).Contents[content].overrides : D(r, c).Overrides;
        public CellProperties GetOverrides(int r, int c, GridLineType line) => D(r, c).Grids.TryGetValue(line, out var g) ? g.Overrides : CellProperties.Invalid;
        // content management
        public int CreateContent(int r, int c, int index) { var d = D(r, c); index = Math.Clamp(index, 0, d.Contents.Count); d.Contents.Insert(index, new CellContent()); return index; }
        public void DeleteContent(int r, int c) => D(r, c).Contents.Clear();
        public void DeleteContent(int r, int c, int index) => D(r, c).Contents.RemoveAt(index);
        public void DeleteContent(CellRange range) { for (int i = range.TopRow; i <= range.BottomRow; i++) for (int j = range.LeftColumn; j <= range.RightColumn; j++) DeleteContent(i, j); }
        public void MoveContent(int r, int c, int from, int to) { var l = D(r, c).Contents; var x = l[from]; l.RemoveAt(from); l.Insert(Math.Clamp(to, 0, l.Count), x); }
        public CellContentTypes GetContentTypes(int r, int c) => D(r, c).Contents.Aggregate(CellContentTypes.Unknown, (a, x) => a | x.ContentTypes);
        public CellContentTypes GetContentTypes(int r, int c, int i) => C(r, c, i).ContentTypes;
        public bool IsEmpty(int r, int c) => D(r, c).Contents.All(x => x.value == null && x.block.IsNull && x.fieldId.IsNull && !x.HasFormula);
        // values and text
        string Text(CellContent x, int r, int c)
        {
            if (!x.fieldId.IsNull && x.fieldId.Obj is Field f) return f.Value;
            if (x.value == null) return "";
            var fmt = x.format ?? ""; var v = x.value;
            // Of a data format string, only the precision after %pr is applied, and only to double
            // values. Every other format code is ignored here, whereas the host formats values by
            // their units and format settings.
            if (v is double d) { var m = Regex.Match(fmt, @"%lu\d%pr(\d+)"); return d.ToString(m.Success ? "F" + m.Groups[1].Value : "0.######", CultureInfo.InvariantCulture); }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public string GetTextString(int r, int c, int i) => Text(C(r, c, i), r, c);
        /// <summary>
        /// The format option is ignored here, so edit and display text are the same string, unlike
        /// the host, where the option changes how the value is formatted.
        /// </summary>
        public string GetTextString(int r, int c, int i, FormatOption option) => GetTextString(r, c, i);
        public string GetTextString(int r, int c) => string.Join("\n", D(r, c).Contents.Select(x => Text(x, r, c)));
        public void SetTextString(int r, int c, string text) { var d = D(r, c); d.Contents.Clear(); SetTextString(r, c, 0, text); }
        public void SetTextString(int r, int c, int i, string text) { var x = i == 0 ? C0(r, c) : C(r, c, i); x.value = text ?? ""; x.formula = ""; x.fieldId = ObjectId.Null; x.dataType = DataType.String; x.unitType = UnitType.Unitless; }
        public object GetValue(int r, int c, int i) => C(r, c, i).value;
        /// <summary>
        /// The format option is ignored here, and the stored object is returned unchanged.
        /// </summary>
        public object GetValue(int r, int c, int i, FormatOption option) => GetValue(r, c, i);
        public void SetValue(int r, int c, object value) { D(r, c).Contents.Clear(); SetValue(r, c, 0, value); }
        public void SetValue(int r, int c, int i, object value)
        {
            var x = i == 0 ? C0(r, c) : C(r, c, i); x.value = value; x.fieldId = ObjectId.Null;
            if (value is string) x.dataType = DataType.String; else if (value is int or long) x.dataType = DataType.Long; else if (value is double) x.dataType = DataType.Double;
        }
        /// <summary>
        /// The parse option is ignored here, and the value is stored as given, without parsing or
        /// format changes.
        /// </summary>
        public void SetValue(int r, int c, int i, object value, ParseOption option) => SetValue(r, c, i, value);
        public DataTypeParameter GetDataType(int r, int c, int i) { var x = C(r, c, i); return new DataTypeParameter(x.dataType, x.unitType); }
        public DataTypeParameter GetDataType(int r, int c) => D(r, c).Type ?? Role(r).Type;
        public void SetDataType(int r, int c, DataType type, UnitType unit) { D(r, c).Type = new DataTypeParameter(type, unit); foreach (var x in D(r, c).Contents) { x.dataType = type; x.unitType = unit; } D(r, c).Overrides |= CellProperties.DataType; }
        public void SetDataType(int r, int c, int i, DataTypeParameter p)
        {
            var x = C(r, c, i); x.dataType = p.DataType; x.unitType = p.UnitType; x.overrides |= CellProperties.DataType;
            if (x.value != null && !x.HasFormula) try { x.value = p.DataType switch { DataType.Double => Convert.ToDouble(x.value, CultureInfo.InvariantCulture), DataType.Long => Convert.ToInt32(x.value, CultureInfo.InvariantCulture), DataType.String => Convert.ToString(x.value, CultureInfo.InvariantCulture), _ => x.value }; } catch (FormatException) { }
        }
        public string GetDataFormat(int r, int c) => D(r, c).Format;
        public string GetDataFormat(int r, int c, int i) => C(r, c, i).format;
        public void SetDataFormat(int r, int c, string format) { D(r, c).Format = format ?? ""; D(r, c).Overrides |= CellProperties.DataFormat; }
        public void SetDataFormat(int r, int c, int i, string format) { var x = C(r, c, i); x.format = format ?? ""; x.overrides |= CellProperties.DataFormat; }
        public ObjectId GetFieldId(int r, int c, int i) => C(r, c, i).fieldId;
        public ObjectId GetFieldId(int r, int c) => D(r, c).Contents.Count == 0 ? ObjectId.Null : D(r, c).Contents[0].fieldId;
        public void SetFieldId(int r, int c, int i, ObjectId fieldId, CellOption option) { var x = C(r, c, i); x.fieldId = fieldId; }
        public string GetFormula(int r, int c, int i) => C(r, c, i).formula;
        public void SetFormula(int r, int c, int i, string formula) { var x = C(r, c, i); x.formula = formula ?? ""; if (x.HasFormula) { x.value = Evaluate(x.formula); x.dataType = DataType.Double; } }
        /// <summary>Plain formula evaluation: cell references (A1), ranges in Sum/Average/Count/Min/Max, arithmetic.</summary>
        internal double Evaluate(string formula)
        {
            var f = formula.TrimStart('='); double Cell(string col, string row)
            {
                int c = 0; foreach (var ch in col.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1);
                int r = int.Parse(row, CultureInfo.InvariantCulture) - 1; c -= 1;
                if (r < 0 || c < 0 || r >= rows.Count || c >= cols.Count || D(r, c).Contents.Count == 0) return 0;
                var v = D(r, c).Contents[0].value; return v is string s ? double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0 : v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            f = Regex.Replace(f, @"(?i)\b(sum|average|count|min|max)\s*\(\s*([A-Z]+)(\d+)\s*:\s*([A-Z]+)(\d+)\s*\)", m =>
            {
                static int Col(string s) { int c = 0; foreach (var ch in s.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1); return c; }
                var vals = new List<double>(); int c0 = Col(m.Groups[2].Value), c1 = Col(m.Groups[4].Value), r0 = int.Parse(m.Groups[3].Value), r1 = int.Parse(m.Groups[5].Value);
                for (int r = Math.Min(r0, r1); r <= Math.Max(r0, r1); r++) for (int c = Math.Min(c0, c1); c <= Math.Max(c0, c1); c++) { string cs = ""; for (int x = c; x > 0; x = (x - 1) / 26) cs = (char)('A' + (x - 1) % 26) + cs; vals.Add(Cell(cs, r.ToString(CultureInfo.InvariantCulture))); }
                double res = m.Groups[1].Value.ToLowerInvariant() switch { "sum" => vals.Sum(), "average" => vals.Count == 0 ? 0 : vals.Average(), "count" => vals.Count, "min" => vals.DefaultIfEmpty().Min(), _ => vals.DefaultIfEmpty().Max() };
                return "(" + res.ToString("R", CultureInfo.InvariantCulture) + ")";
            });
            f = Regex.Replace(f, @"\b([A-Za-z]+)(\d+)\b", m => "(" + Cell(m.Groups[1].Value, m.Groups[2].Value).ToString("R", CultureInfo.InvariantCulture) + ")");
            return Field.TryCompute(f, out var v) ? v : double.NaN;
        }
        public ObjectId GetBlockTableRecordId(int r, int c, int i) => C(r, c, i).block;
        public ObjectId GetBlockTableRecordId(int r, int c) => D(r, c).Contents.Count == 0 ? ObjectId.Null : D(r, c).Contents[0].block;
        public void SetBlockTableRecordId(int r, int c, int i, ObjectId blockId, bool autoFit) { var x = C(r, c, i); x.block = blockId; x.value = null; x.autoScale = autoFit; x.dataType = DataType.Unknown; }
        public void SetBlockTableRecordId(int r, int c, ObjectId blockId, bool autoFit) { var x = C0(r, c); x.block = blockId; x.value = null; x.autoScale = autoFit; }
        public void SetBlockAttributeValue(int r, int c, int i, ObjectId attDefId, string value) => C(r, c, i).attrs[attDefId] = value ?? "";
        public string GetBlockAttributeValue(int r, int c, int i, ObjectId attDefId) => C(r, c, i).GetBlockAttributeValue(attDefId);
        public void SetRotation(int r, int c, int i, double rotation) { var x = C(r, c, i); x.rotation = rotation; x.overrides |= CellProperties.Rotation; }
        public double GetRotation(int r, int c, int i) => C(r, c, i).rotation;
        public void SetScale(int r, int c, int i, double scale) { var x = C(r, c, i); x.scale = scale; x.autoScale = false; x.overrides |= CellProperties.Scale; }
        public void SetAutoScale(int r, int c, int i, bool auto) => C(r, c, i).autoScale = auto;
        // format
        // a cell without its own text style, height or color shows its first content's own one (the cell's format follows its first content)
        CellContent First(int r, int c) => D(r, c).Contents.Count > 0 ? D(r, c).Contents[0] : null;
        public ObjectId TextStyle(int r, int c) => !D(r, c).TextStyle.IsNull ? D(r, c).TextStyle : First(r, c) is { textStyle.IsNull: false } x ? x.textStyle : TextStyle(RowType(r));
        // a role without its own text style takes the table style's
        public ObjectId TextStyle(DatabaseServices.RowType role) => !Fmt(role).TextStyle.IsNull ? Fmt(role).TextStyle : TableStyle.Obj is DatabaseServices.TableStyle s ? s.TextStyle(role) : ObjectId.Null;
        public void SetTextStyle(int r, int c, ObjectId id) { D(r, c).TextStyle = id; D(r, c).Overrides |= CellProperties.TextStyle; }
        public void SetTextStyle(ObjectId id, int rowTypes) { foreach (var k in roles.Keys.ToList()) if (((int)k & rowTypes) != 0) Own(k).TextStyle = id; }
        public ObjectId GetTextStyleId(int r, int c, int i) { var x = C(r, c, i); return !x.textStyle.IsNull ? x.textStyle : !D(r, c).TextStyle.IsNull ? D(r, c).TextStyle : TextStyle(RowType(r)); }
        public void SetTextStyleId(int r, int c, int i, ObjectId id) { var x = C(r, c, i); x.textStyle = id; x.overrides |= CellProperties.TextStyle; }
        public double TextHeight(int r, int c) => D(r, c).TextHeight ?? First(r, c)?.height ?? Role(r).TextHeight;
        public double TextHeight(DatabaseServices.RowType role) => Fmt(role).TextHeight;
        public void SetTextHeight(int r, int c, double h) { D(r, c).TextHeight = h; D(r, c).Overrides |= CellProperties.TextHeight; }
        public double GetTextHeight(int r, int c, int i) => C(r, c, i).height ?? D(r, c).TextHeight ?? Role(r).TextHeight;
        public void SetTextHeight(int r, int c, int i, double h) { var x = C(r, c, i); x.height = h; x.overrides |= CellProperties.TextHeight; }
        public CellAlignment Alignment(int r, int c) => D(r, c).Alignment ?? Role(r).Alignment;
        public CellAlignment Alignment(DatabaseServices.RowType role) => Fmt(role).Alignment;
        public void SetAlignment(int r, int c, CellAlignment a) { D(r, c).Alignment = a; D(r, c).Overrides |= CellProperties.Alignment; }
        public CellContentLayout GetContentLayout(int r, int c) => D(r, c).Layout;
        public void SetContentLayout(int r, int c, CellContentLayout l) { D(r, c).Layout = l; D(r, c).Overrides |= CellProperties.ContentLayout; }
        public Teigha.Colors.Color ContentColor(int r, int c) => D(r, c).ContentColor ?? First(r, c)?.color ?? Role(r).Color;
        public Teigha.Colors.Color ContentColor(DatabaseServices.RowType role) => Fmt(role).Color;
        public void SetContentColor(int r, int c, Color color) { D(r, c).ContentColor = color; D(r, c).Overrides |= CellProperties.ContentColor; }
        public Color GetContentColor(int r, int c, int i) => C(r, c, i).color ?? D(r, c).ContentColor ?? Role(r).Color;
        public void SetContentColor(int r, int c, int i, Color color) { var x = C(r, c, i); x.color = color; x.overrides |= CellProperties.ContentColor; }
        public Teigha.Colors.Color BackgroundColor(int r, int c) => D(r, c).Background ?? Role(r).Background;
        public Teigha.Colors.Color BackgroundColor(DatabaseServices.RowType role) => Fmt(role).Background;
        public void SetBackgroundColor(int r, int c, Color color) { var d = D(r, c); d.Background = color; d.BackgroundNone = false; d.Overrides |= CellProperties.BackgroundColor; }
        public bool IsBackgroundColorNone(int r, int c) => D(r, c).BackgroundNone ?? Role(r).BackgroundNone;
        public bool IsBackgroundColorNone(DatabaseServices.RowType role) => Fmt(role).BackgroundNone;
        public void SetBackgroundColorNone(int r, int c, bool none) { D(r, c).BackgroundNone = none; D(r, c).Overrides |= CellProperties.BackgroundColor; }
        public double GetMargin(int r, int c, CellMargins m) => D(r, c).Margins.TryGetValue(m, out var v) ? v : m is CellMargins.Left or CellMargins.Right ? HorizontalCellMargin : VerticalCellMargin;
        public void SetMargin(int r, int c, CellMargins m, double v) { D(r, c).Margins[m] = v; D(r, c).Overrides |= m switch { CellMargins.Left => CellProperties.MarginLeft, CellMargins.Top => CellProperties.MarginTop, CellMargins.Right => CellProperties.MarginRight, _ => CellProperties.MarginBottom }; }
        public CellStates GetCellState(int r, int c) => D(r, c).State;
        public void SetCellState(int r, int c, CellStates s) => D(r, c).State = s;
        public bool IsContentEditable(int r, int c) => (D(r, c).State & (CellStates.ContentLocked | CellStates.ContentReadOnly)) == 0;
        public bool IsFormatEditable(int r, int c) => (D(r, c).State & (CellStates.FormatLocked | CellStates.FormatReadOnly)) == 0;
        public bool IsLinked(int r, int c) => (D(r, c).State & CellStates.Linked) != 0;
        /// <summary>
        /// Always returns an empty collection in this stub, whereas the host returns the data links
        /// attached to the table.
        /// </summary>
        public ObjectIdCollection GetDataLink() => new ObjectIdCollection();
        /// <summary>
        /// Always returns a null id here, even for a cell whose state has the Linked bit set,
        /// whereas the host returns the cell's data link.
        /// </summary>
        public ObjectId GetDataLink(int r, int c) => ObjectId.Null;
        // grid
        CellGrid G(int r, int c, GridLineType g) { var d = D(r, c); if (!d.Grids.TryGetValue(g, out var x)) d.Grids[g] = x = Role(r).Grid(g).MemberwiseCloneGrid(); return x; }
        CellGrid Gr(int r, int c, GridLineType g) => D(r, c).Grids.TryGetValue(g, out var x) ? x : Role(r).Grid(g);
        public Color GetGridColor(int r, int c, GridLineType g) => Gr(r, c, g).Color;
        public void SetGridColor(int r, int c, GridLineType g, Color color) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Color = color; l.Overrides |= CellProperties.GridColor; } }
        public Visibility GetGridVisibility(int r, int c, GridLineType g) => Gr(r, c, g).Visible;
        public void SetGridVisibility(int r, int c, GridLineType g, Visibility v) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Visible = v; l.Overrides |= CellProperties.GridVisibility; } }
        public LineWeight GetGridLineWeight(int r, int c, GridLineType g) => Gr(r, c, g).Weight;
        public void SetGridLineWeight(int r, int c, GridLineType g, LineWeight w) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Weight = w; l.Overrides |= CellProperties.GridLineWeight; } }
        public ObjectId GetGridLinetype(int r, int c, GridLineType g) => Gr(r, c, g).Linetype;
        public void SetGridLinetype(int r, int c, GridLineType g, ObjectId id) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Linetype = id; l.Overrides |= CellProperties.GridLinetype; } }
        public GridLineStyle GetGridLineStyle(int r, int c, GridLineType g) => Gr(r, c, g).Style;
        public void SetGridLineStyle(int r, int c, GridLineType g, GridLineStyle s) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Style = s; l.Overrides |= CellProperties.GridLineStyle; } }
        public double GetGridDoubleLineSpacing(int r, int c, GridLineType g) => Gr(r, c, g).Spacing;
        public void SetGridDoubleLineSpacing(int r, int c, GridLineType g, double s) { foreach (var x in Each(g)) { var l = G(r, c, x); l.Spacing = s; l.Overrides |= CellProperties.GridDoubleLineSpacing; } }
        static IEnumerable<GridLineType> Each(GridLineType g) => Enum.GetValues<GridLineType>().Where(x => x != GridLineType.InvalidGridLine && x != GridLineType.AllGridLines && (g & x) != 0);
        public Teigha.Colors.Color GridColor(GridLineType g, DatabaseServices.RowType role) => Fmt(role).Grid(g).Color;
        public LineWeight GridLineWeight(GridLineType g, DatabaseServices.RowType role) => Fmt(role).Grid(g).Weight;
        public Visibility GridVisibility(GridLineType g, DatabaseServices.RowType role) => Fmt(role).Grid(g).Visible;
        // layout
        public void GenerateLayout() { }
        /// <summary>
        /// Does nothing here, whereas the host regenerates the table's block contents.
        /// </summary>
        public void RecomputeTableBlock(bool recursive) { }
        /// <summary>
        /// Ignored here, since this stub never regenerates the table.
        /// </summary>
        public void SuppressRegenerateTable(bool suppress) { }
        protected internal override Extents3d Bounds()
        {
            // Extents always run along Direction and straight down from Position, and
            // FlowDirection is not read, whereas a bottom-to-top table in the host grows upward.
            var x = Direction.GetNormal(); var y = new Vector3d(-x.Y, x.X, 0); var p = Position;
            var pts = new[] { p, p + x * Width, p - y * Height, p + x * Width - y * Height };
            return new Extents3d(new Point3d(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Min(q => q.Z)), new Point3d(pts.Max(q => q.X), pts.Max(q => q.Y), pts.Max(q => q.Z)));
        }
        protected internal override void Transform(Matrix3d m)
        {
            var x = Direction.TransformBy(m); var s = x.Length; Position = Position.TransformBy(m); Direction = x.GetNormal();
            if (Math.Abs(s - 1) > 1e-12) { foreach (var r in rows.items) r.Height *= s; foreach (var c in cols.items) c.Width *= s; foreach (var k in roles.Keys.ToList()) Own(k).TextHeight *= s; }
        }
        public override object Clone()
        {
            var t = (Table)base.Clone(); t.cells = cells.Select(r => r.Select(d => d.Copy()).ToList()).ToList();
            // a copy owns its rows, columns and row formats: sizing the copy leaves the source unchanged
            t.rows = new RowsCollection(); t.rows.items.AddRange(rows.items.Select(r => new Row { Height = r.Height }));
            t.cols = new ColumnsCollection(); t.cols.items.AddRange(cols.items.Select(c => new Column { Width = c.Width }));
            foreach (var kv in roles) t.roles[kv.Key] = kv.Value.Copy();
            t.own = own.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            foreach (var r in t.cells) foreach (var d in r) d.Merge = null;
            foreach (var m in cells.SelectMany(r => r).Select(d => d.Merge).Where(m => m != null).Distinct()) t.ApplyMerge(new CellRange(t, m.TopRow, m.LeftColumn, m.BottomRow, m.RightColumn));
            return t;
        }
    }
    public enum ParseOption { None = 0, SetDefaultFormat = 1, PreserveMtextFormat = 2 }
    public enum CellOption { None = 0, InheritCellFormat = 1 }

    public class TableStyle : DBObject
    {
        internal readonly Dictionary<DatabaseServices.RowType, RoleFormat> roles = new() { [DatabaseServices.RowType.TitleRow] = new RoleFormat { Alignment = CellAlignment.TopCenter, TextHeight = 0.25 }, [DatabaseServices.RowType.HeaderRow] = new RoleFormat { Alignment = CellAlignment.TopCenter }, [DatabaseServices.RowType.DataRow] = new RoleFormat() };
        readonly List<string> cellStyles = new() { "_TITLE", "_HEADER", "_DATA" };
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public FlowDirection FlowDirection { get; set; } = FlowDirection.TopToBottom;
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        public int BitFlags { get; set; }
        public ObjectId Template { get; set; }
        public string[] CellStyles => cellStyles.ToArray();
        public void CreateCellStyle(string name) { if (!cellStyles.Contains(name)) cellStyles.Add(name); }
        public int CellClass(string cellStyle) => cellStyle == "_TITLE" ? 2 : cellStyle == "_HEADER" ? 4 : 1;
        // a setter replaces the row format it changes (so an aborted transaction's snapshot keeps the old one)
        IEnumerable<RoleFormat> R(int rowTypes) => roles.Keys.Where(k => ((int)k & rowTypes) != 0).ToList().Select(k => roles[k] = roles[k].Copy());
        RoleFormat R1(DatabaseServices.RowType t) => roles.TryGetValue(t, out var r) ? r : roles[DatabaseServices.RowType.DataRow];
        public ObjectId TextStyle(DatabaseServices.RowType t) => R1(t).TextStyle;
        public void SetTextStyle(ObjectId id, int rowTypes) { foreach (var r in R(rowTypes)) r.TextStyle = id; }
        public double TextHeight(DatabaseServices.RowType t) => R1(t).TextHeight;
        public void SetTextHeight(double h, int rowTypes) { foreach (var r in R(rowTypes)) r.TextHeight = h; }
        public CellAlignment Alignment(DatabaseServices.RowType t) => R1(t).Alignment;
        public void SetAlignment(CellAlignment a, int rowTypes) { foreach (var r in R(rowTypes)) r.Alignment = a; }
        public Teigha.Colors.Color Color(DatabaseServices.RowType t) => R1(t).Color;
        public void SetColor(Teigha.Colors.Color c, int rowTypes) { foreach (var r in R(rowTypes)) r.Color = c; }
        public Teigha.Colors.Color BackgroundColor(DatabaseServices.RowType t) => R1(t).Background;
        public void SetBackgroundColor(Teigha.Colors.Color c, int rowTypes) { foreach (var r in R(rowTypes)) { r.Background = c; r.BackgroundNone = false; } }
        public bool IsBackgroundColorNone(DatabaseServices.RowType t) => R1(t).BackgroundNone;
        public void SetBackgroundColorNone(bool none, int rowTypes) { foreach (var r in R(rowTypes)) r.BackgroundNone = none; }
        public string Format(DatabaseServices.RowType t) => R1(t).Format;
        public void SetFormat(string f, int rowTypes) { foreach (var r in R(rowTypes)) r.Format = f; }
        public DatabaseServices.DataType DataType(DatabaseServices.RowType t) => R1(t).Type.DataType;
        public DatabaseServices.UnitType UnitType(DatabaseServices.RowType t) => R1(t).Type.UnitType;
        static DatabaseServices.RowType Of(string cellStyle) => cellStyle == "_TITLE" ? DatabaseServices.RowType.TitleRow : cellStyle == "_HEADER" ? DatabaseServices.RowType.HeaderRow : DatabaseServices.RowType.DataRow;
        public double TextHeight(string cellStyle) => TextHeight(Of(cellStyle));
        public ObjectId TextStyle(string cellStyle) => TextStyle(Of(cellStyle));
        public CellAlignment Alignment(string cellStyle) => Alignment(Of(cellStyle));
        public Teigha.Colors.Color Color(string cellStyle) => Color(Of(cellStyle));
        public Teigha.Colors.Color BackgroundColor(string cellStyle) => BackgroundColor(Of(cellStyle));
        public bool IsBackgroundColorNone(string cellStyle) => IsBackgroundColorNone(Of(cellStyle));
        public string Format(string cellStyle) => Format(Of(cellStyle));
        public DatabaseServices.DataType DataType(string cellStyle) => DataType(Of(cellStyle));
        public DatabaseServices.UnitType UnitType(string cellStyle) => UnitType(Of(cellStyle));
        public Teigha.Colors.Color GridColor(GridLineType g, string cellStyle) => GridColor(g, Of(cellStyle));
        public LineWeight GridLineWeight(GridLineType g, string cellStyle) => GridLineWeight(g, Of(cellStyle));
        public bool GridVisibility(GridLineType g, string cellStyle) => GridVisibility(g, Of(cellStyle));
        public ObjectId GridLinetype(GridLineType g, string cellStyle) => GridLinetype(g, Of(cellStyle));
        public DatabaseServices.GridLineStyle GridLineStyle(GridLineType g, string cellStyle) => GridLineStyle(g, Of(cellStyle));
        public double GridDoubleLineSpacing(GridLineType g, string cellStyle) => GridDoubleLineSpacing(g, Of(cellStyle));
        public void SetDataType(DatabaseServices.DataType d, DatabaseServices.UnitType u, int rowTypes) { foreach (var r in R(rowTypes)) r.Type = new DataTypeParameter(d, u); }
        public Teigha.Colors.Color GridColor(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Color;
        public void SetGridColor(Teigha.Colors.Color c, int gridTypes, int rowTypes) { foreach (var r in R(rowTypes)) foreach (var g in Grids(gridTypes)) r.Grid(g).Color = c; }
        public LineWeight GridLineWeight(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Weight;
        public void SetGridLineWeight(LineWeight w, int gridTypes, int rowTypes) { foreach (var r in R(rowTypes)) foreach (var g in Grids(gridTypes)) r.Grid(g).Weight = w; }
        public bool GridVisibility(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Visible == Visibility.Visible;
        public void SetGridVisibility(bool v, int gridTypes, int rowTypes) { foreach (var r in R(rowTypes)) foreach (var g in Grids(gridTypes)) r.Grid(g).Visible = v ? Visibility.Visible : Visibility.Invisible; }
        public ObjectId GridLinetype(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Linetype;
        public DatabaseServices.GridLineStyle GridLineStyle(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Style;
        public double GridDoubleLineSpacing(GridLineType g, DatabaseServices.RowType t) => R1(t).Grid(g).Spacing;
        /// <summary>
        /// The cell style argument is ignored, and the table-wide horizontal or vertical margin is
        /// returned, whereas the host keeps margins per cell style.
        /// </summary>
        public double Margin(CellMargins m, string cellStyle) => m is CellMargins.Left or CellMargins.Right ? HorizontalCellMargin : VerticalCellMargin;
        static IEnumerable<GridLineType> Grids(int g) => Enum.GetValues<GridLineType>().Where(x => x != GridLineType.InvalidGridLine && x != GridLineType.AllGridLines && ((int)x & g) != 0);
        public ObjectId PostTableStyleToDatabase(Database db, string name)
        {
            Name = name; var dict = (DBDictionary)db.TableStyleDictionaryId.GetObject(OpenMode.ForWrite);
            var id = dict.SetAt(name, this); db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(this, true); return id;
        }
        // a copy owns its row formats: setters on the copy leave the source unchanged
        public override object Clone() { var c = (TableStyle)base.Clone(); foreach (var kv in roles) c.roles[kv.Key] = kv.Value.Copy(); return c; }
    }

    public class LinkedData : DBObject { public string Name { get; set; } = ""; public string Description { get; set; } = ""; }
    public class LinkedTableData : LinkedData
    {
        internal Table table;
        public int NumberOfRows => table?.rows.Count ?? 0;
        public int NumberOfColumns => table?.cols.Count ?? 0;
        public ObjectId GetFieldId(int r, int c) => table == null ? ObjectId.Null : table.GetFieldId(r, c);
    }
    public class FormattedTableData : LinkedTableData { }
    public class TableContent : FormattedTableData { public ObjectId TableStyleId => table?.TableStyle ?? ObjectId.Null; }
}
