// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Colors;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
    public enum LeaderDirectionType { UnknownLeader = 0, LeftLeader = 1, RightLeader = 2, TopLeader = 3, BottomLeader = 4 }
    public enum TextAttachmentType { AttachmentTopOfTop = 0, AttachmentMiddleOfTop, AttachmentMiddle, AttachmentMiddleOfBottom, AttachmentBottomOfBottom, AttachmentBottomLine, AttachmentBottomOfTopLine, AttachmentBottomOfTop, AttachmentAllLine, AttachmentCenter, AttachmentLinedCenter }
    public enum TextAttachmentDirection { AttachmentHorizontal = 0, AttachmentVertical = 1 }
    public enum TextAlignmentType { LeftAlignment = 0, CenterAlignment = 1, RightAlignment = 2 }
    public enum TextAngleType { InsertAngle = 0, HorizontalAngle = 1, AlwaysRightReadingAngle = 2 }
    public enum BlockConnectionType { ConnectExtents = 0, ConnectBase = 1 }
    public enum MoveType { MoveAllPoints = 0, MoveAllExceptArrowHeaderPoints = 1, MoveContentAndDoglegPoints = 2 }
    public enum DrawLeaderOrderType { DrawLeaderHeadFirst = 0, DrawLeaderTailFirst = 1 }
    public enum DrawMLeaderOrderType { DrawContentFirst = 0, DrawLeaderFirst = 1 }
    public enum AngleConstraint { DegreesAny = 0, Degrees015 = 1, Degrees030 = 2, Degrees045 = 3, Degrees060 = 4, Degrees090 = 6, DegreesHorz = 12 }

    /// <summary>Properties shared by a multileader and its style.</summary>
    public abstract class MLeaderProps : Entity
    {
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public ObjectId ArrowSymbolId { get; set; }
        public double ArrowSize { get; set; } = 4;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 8;
        public double LandingGap { get; set; } = 2;
        public bool EnableFrameText { get; set; }
        public ObjectId TextStyleId { get; set; }
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double TextHeight { get; set; } = 4;
        public TextAlignmentType TextAlignmentType { get; set; }
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        TextAttachmentType left = TextAttachmentType.AttachmentMiddle, right = TextAttachmentType.AttachmentMiddle;
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType d) => d == LeaderDirectionType.RightLeader ? right : left;
        public void SetTextAttachmentType(TextAttachmentType t, LeaderDirectionType d) { if (d == LeaderDirectionType.RightLeader) right = t; else left = t; TextAttachmentType = t; }
        public ObjectId BlockContentId { get; set; }
        public BlockConnectionType BlockConnectionType { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double BlockRotation { get; set; }
        public double Scale { get; set; } = 1;
        public bool EnableAnnotationScale { get; set; }
    }

    public class MLeader : MLeaderProps
    {
        internal class LLine { public int Branch; public List<Point3d> V = new(); public LeaderType? Type; public Color Color; public ObjectId TypeId; public LineWeight? Weight; public double? Arrow; public ObjectId? ArrowId; }
        internal class Branch { public Vector3d Dogleg = Vector3d.XAxis; public double? DoglegLength; }
        SortedDictionary<int, Branch> branches = new(); SortedDictionary<int, LLine> lines = new(); int nextBranch, nextLine;
        Dictionary<ObjectId, AttributeReference> attrs = new();
        MText text;
        public ObjectId MLeaderStyle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public MText MText { get => (MText)text?.Clone(); set { text = (MText)value?.Clone(); if (text != null) ContentType = ContentType.MTextContent; } }
        public Point3d TextLocation { get => text?.Location ?? Point3d.Origin; set { text ??= new MText(); text.Location = value; } }
        public Point3d BlockPosition { get; set; }
        public Scale3d BlockScale { get; set; } = new Scale3d(1);
        public List<int> GetLeaderIndexes() => branches.Keys.ToList();
        public List<int> GetLeaderLineIndexes(int leaderIndex) => lines.Where(l => l.Value.Branch == leaderIndex).Select(l => l.Key).ToList();
        public int AddLeader() { branches[nextBranch] = new Branch(); return nextBranch++; }
        public int AddLeaderLine(int leaderIndex) { if (!branches.ContainsKey(leaderIndex)) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidIndex); lines[nextLine] = new LLine { Branch = leaderIndex }; return nextLine++; }
        public int AddLeaderLine(Point3d point) { var b = branches.Count == 0 ? AddLeader() : branches.Keys.First(); var l = AddLeaderLine(b); lines[l].V.Add(point); lines[l].V.Add(ContentPoint); return l; }
        LLine L(int i) => lines.TryGetValue(i, out var l) ? l : throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidIndex);
        public void RemoveLeader(int leaderIndex) { foreach (var k in GetLeaderLineIndexes(leaderIndex)) lines.Remove(k); branches.Remove(leaderIndex); }
        public void RemoveLeaderLine(int line) { L(line); lines.Remove(line); }
        public int VerticesCount(int line) => L(line).V.Count;
        public Point3d GetVertex(int line, int i) => L(line).V[i];
        public void SetVertex(int line, int i, Point3d p) { var v = L(line).V; if (i == v.Count) v.Add(p); else v[i] = p; }
        public Point3d GetFirstVertex(int line) => L(line).V[0];
        public Point3d GetLastVertex(int line) => L(line).V[^1];
        public void SetFirstVertex(int line, Point3d p) { var v = L(line).V; if (v.Count == 0) v.Add(p); else v[0] = p; }
        public void SetLastVertex(int line, Point3d p) { var v = L(line).V; if (v.Count == 0) v.Add(p); else v[^1] = p; }
        public void AddFirstVertex(int line, Point3d p) => L(line).V.Insert(0, p);
        public void AddLastVertex(int line, Point3d p) => L(line).V.Add(p);
        public void RemoveFirstVertex(int line) => L(line).V.RemoveAt(0);
        public void RemoveLastVertex(int line) => L(line).V.RemoveAt(L(line).V.Count - 1);
        public Vector3d GetDogleg(int leaderIndex) => branches[leaderIndex].Dogleg;
        public void SetDogleg(int leaderIndex, Vector3d v) => branches[leaderIndex].Dogleg = v;
        public double GetDoglegLength(int leaderIndex) => branches[leaderIndex].DoglegLength ?? DoglegLength;
        public void SetDoglegLength(int leaderIndex, double d) => branches[leaderIndex].DoglegLength = d;
        public LeaderType GetLeaderLineType(int line) => L(line).Type ?? LeaderLineType;
        public void SetLeaderLineType(int line, LeaderType t) => L(line).Type = t;
        public Color GetLeaderLineColor(int line) => L(line).Color ?? LeaderLineColor;
        public void SetLeaderLineColor(int line, Color c) => L(line).Color = c;
        public ObjectId GetLeaderLineTypeId(int line) => L(line).TypeId.IsNull ? LeaderLineTypeId : L(line).TypeId;
        public LineWeight GetLeaderLineWeight(int line) => L(line).Weight ?? LeaderLineWeight;
        public double GetArrowSize(int line) => L(line).Arrow ?? ArrowSize;
        public void SetArrowSize(int line, double s) => L(line).Arrow = s;
        public ObjectId GetArrowSymbolId(int line) => L(line).ArrowId ?? ArrowSymbolId;
        public AttributeReference GetBlockAttribute(ObjectId attDefId) => attrs.TryGetValue(attDefId, out var a) ? (AttributeReference)a.Clone() : null;
        public void SetBlockAttribute(ObjectId attDefId, AttributeReference att) { if (att == null) attrs.Remove(attDefId); else attrs[attDefId] = (AttributeReference)att.Clone(); }
        Point3d ContentPoint => ContentType == ContentType.BlockContent ? BlockPosition : TextLocation;
        public Point3d ConnectionPoint(Vector3d direction) => ConnectionPoint(direction, TextAttachmentDirection);
        /// <summary>
        /// The attachment argument is ignored in this stub, and so are the text attachment types.
        /// For text content the result is the middle of the left or right edge of the text box,
        /// moved out by the landing gap and chosen by the sign of direction.X. The host uses the
        /// attachment direction and attachment types to place the point.
        /// </summary>
        public Point3d ConnectionPoint(Vector3d direction, TextAttachmentDirection attachment)
        {
            if (ContentType != ContentType.MTextContent || text == null) return ContentPoint;
            var e = text.Bounds(); double y = (e.MinPoint.Y + e.MaxPoint.Y) / 2;
            return direction.X >= 0 ? new Point3d(e.MinPoint.X - LandingGap, y, e.MinPoint.Z) : new Point3d(e.MaxPoint.X + LandingGap, y, e.MinPoint.Z);
        }
        public void MoveMLeader(Vector3d v, MoveType type)
        {
            var m = Matrix3d.Displacement(v); text?.Transform(m); BlockPosition += v;
            foreach (var l in lines.Values) for (int i = 0; i < l.V.Count; i++) if (type == MoveType.MoveAllPoints || type == MoveType.MoveAllExceptArrowHeaderPoints && i > 0 || type == MoveType.MoveContentAndDoglegPoints && i == l.V.Count - 1) l.V[i] += v;
        }
        protected internal override Extents3d Bounds()
        {
            var pts = lines.Values.SelectMany(l => l.V).ToList();
            if (text != null && ContentType == ContentType.MTextContent) { var e = text.Bounds(); pts.Add(e.MinPoint); pts.Add(e.MaxPoint); }
            if (ContentType == ContentType.BlockContent) pts.Add(BlockPosition);
            if (pts.Count == 0) pts.Add(Point3d.Origin);
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
        protected internal override void Transform(Matrix3d m)
        {
            text?.Transform(m); BlockPosition = BlockPosition.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
            foreach (var l in lines.Values) for (int i = 0; i < l.V.Count; i++) l.V[i] = l.V[i].TransformBy(m);
            foreach (var b in branches.Values) b.Dogleg = b.Dogleg.TransformBy(m).GetNormal();
        }
        public override object Clone()
        {
            var c = (MLeader)base.Clone();
            c.lines = new SortedDictionary<int, LLine>(lines.ToDictionary(k => k.Key, k => new LLine { Branch = k.Value.Branch, V = k.Value.V.ToList(), Type = k.Value.Type, Color = k.Value.Color, TypeId = k.Value.TypeId, Weight = k.Value.Weight, Arrow = k.Value.Arrow, ArrowId = k.Value.ArrowId }));
            c.branches = new SortedDictionary<int, Branch>(branches.ToDictionary(k => k.Key, k => new Branch { Dogleg = k.Value.Dogleg, DoglegLength = k.Value.DoglegLength }));
            c.attrs = new Dictionary<ObjectId, AttributeReference>(attrs); c.text = (MText)text?.Clone(); return c;
        }
    }

    public class MLeaderStyle : DBObject
    {
        public MLeaderStyle() { }
        string name = "";
        public string Name { get => name; set { W(); name = value; (Owner as DBDictionary)?.Rekey(handle, value); } }
        public string Description { get; set; } = "";
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public ObjectId ArrowSymbolId { get; set; }
        public double ArrowSize { get; set; } = 4;
        public double BreakSize { get; set; } = 3.75;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 8;
        public double LandingGap { get; set; } = 2;
        public bool EnableFrameText { get; set; }
        public bool ExtendLeaderToText { get; set; }
        public ObjectId TextStyleId { get; set; }
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double TextHeight { get; set; } = 4;
        public bool TextAlignAlwaysLeft { get; set; }
        public TextAlignmentType TextAlignmentType { get; set; }
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        TextAttachmentType left = TextAttachmentType.AttachmentMiddle, right = TextAttachmentType.AttachmentMiddle;
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType d) => d == LeaderDirectionType.RightLeader ? right : left;
        public void SetTextAttachmentType(TextAttachmentType t, LeaderDirectionType d) { if (d == LeaderDirectionType.RightLeader) right = t; else left = t; }
        public MText DefaultMText { get; set; }
        public ObjectId BlockId { get; set; }
        public BlockConnectionType BlockConnectionType { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double BlockRotation { get; set; }
        public Scale3d BlockScale { get; set; } = new Scale3d(1);
        public bool EnableBlockRotation { get; set; } = true;
        public bool EnableBlockScale { get; set; } = true;
        public double Scale { get; set; } = 1;
        public bool Annotative_ { get; set; }
        public DrawLeaderOrderType DrawLeaderOrderType { get; set; }
        public DrawMLeaderOrderType DrawMLeaderOrderType { get; set; }
        public AngleConstraint FirstSegmentAngleConstraint { get; set; }
        public AngleConstraint SecondSegmentAngleConstraint { get; set; }
        public int MaxLeaderSegmentsPoints { get; set; } = 2;
        public ObjectId PostMLeaderStyleToDb(Database db, string name)
        {
            Name = name; var dict = (DBDictionary)db.MLeaderStyleDictionaryId.GetObject(OpenMode.ForWrite);
            var id = dict.SetAt(name, this); db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(this, true); return id;
        }
    }
}
