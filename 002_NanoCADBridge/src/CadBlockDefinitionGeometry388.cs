/*
 * Edits the 2D geometry of chosen direct Line, Circle, Arc, Polyline, Ellipse and Spline members
 * inside one ordinary local static block definition, and proves that everything else the
 * definition touches is unchanged. Capture builds a JSON snapshot of the definition, its members,
 * every insertion that reaches it directly or through nested definitions, and the definitions
 * related to it. Token hashes that snapshot, so Resolve can compare a client's earlier TryRead
 * token with the current drawing. Execute then sets the new geometry inside one transaction and
 * marks the members and insertions as graphically modified. It verifies the requested geometry
 * with Requested, and checks with Invariants and Retained that a snapshot stripped of edited
 * coordinates is identical before and after commit. Failures surface as DomainException codes, and
 * once native setters have started any failure is reported as an unknown outcome.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

/// <summary>Shared ordinary static block direct-member two-dimensional curves.</summary>
internal static partial class CadBlockDefinitionGeometry388
{
    /// <summary>
    /// Attached to the warnings of both the successful result and the error result built in
    /// Execute.
    /// </summary>
    const string Warning = "SHARED_BLOCK_GEOMETRY: Existing definition members and all actual referring insertions retain identity; native graphics are marked modified. Placement, literal attribute definitions/values and observed source metadata are retained. Unselected opaque owned payloads and evaluated graphics are not exhaustively observed. Refresh inspect_block and inspect the useful shared-symbol view; Undo/rollback is not guaranteed.";
    const string Zero = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// The list pattern matches only a list holding exactly one SetBlockDefinitionGeometry388, so
    /// an empty list or any second operation makes this false; Resolve rejects such requests with
    /// INVALID_ARGUMENT.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations is [SetBlockDefinitionGeometry388];

    /// <summary>
    /// Guard used throughout: throws a DomainException with the given code when the condition is
    /// false. DoesNotReturnIf(false) lets flow analysis treat the condition as true after the call.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_BLOCK_GEOMETRY")
    {
        if (!value)
            throw new DomainException(code, message);
    }
    /// <summary>
    /// An id is usable only when it is non-null, valid, and neither erased nor effectively erased.
    /// </summary>
    static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Null ids map to null so absent links serialize as JSON null. Other handles pass through
    /// Validation.NormalizeHandle so that handle strings compare and sort consistently in
    /// snapshots.
    /// </summary>
    static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Compares raw JSON text, so property order and formatting count. Both sides come from the
    /// same Wire serialization path.
    /// </summary>
    static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    /// <summary>
    /// Finite values pass through unchanged; NaN or infinity throws INVALID_GEOMETRY, so no
    /// nonfinite number reaches a snapshot or token.
    /// </summary>
    static double N(double value)
    {
        if (!double.IsFinite(value))
            throw new DomainException("INVALID_GEOMETRY", "A native block coordinate is nonfinite.");

        return value;
    }
    /// <summary>
    /// Each coordinate goes through N, so a nonfinite point or vector fails the whole snapshot.
    /// </summary>
    static double[] P(Point3d value) => [N(value.X), N(value.Y), N(value.Z)];
    static double[] V(Vector3d value) => [N(value.X), N(value.Y), N(value.Z)];
    /// <summary>
    /// Flattens the matrix row by row: element (row, column) lands at row * 4 + column, e.g. row 1,
    /// column 3 goes to index 7.
    /// </summary>
    static double[] M(Matrix3d value)
    {
        double[] output = new double[16];
        for (int row = 0; row < 4; ++row)
            for (int column = 0; column < 4; ++column)
                output[row * 4 + column] = N(value[row, column]);

        return output;
    }

    /// <summary>
    /// Opens the id and requires an exact BlockTableRecord owned by this database's block table. It
    /// rejects anonymous, dynamic, layout, dependent and external definitions and names that
    /// BlockWriteValidation.OrdinaryName refuses, and checks that the name index resolves back to
    /// the same id. With requireUnits, the drawing must be in millimeters and the definition
    /// unitless or millimeters, since no unit conversion is done. Returns the record opened for
    /// read.
    /// </summary>
    internal static BlockTableRecord Definition(ObjectId id, Database db, Transaction tr, bool requireUnits = true)
    {
        // The type is tested before the cast, so a non-record id fails with OBJECT_NOT_FOUND
        // rather than an InvalidCastException.
        Need(Live(id) && tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord, "Select a current native block definition.", "OBJECT_NOT_FOUND");
        var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        Need(block.GetType() == typeof(BlockTableRecord) && block.ObjectId == id && block.OwnerId == db.BlockTableId && Local(block, db), "The definition does not have the current native BlockTable owner/database.");
        Need(!block.IsAnonymous && !block.IsDynamicBlock && !block.IsLayout && !block.IsDependent && !block.IsFromExternalReference && !block.IsFromOverlayReference && BlockWriteValidation.OrdinaryName(block.Name), "Geometry editing supports ordinary local static definitions; dynamic, anonymous, layout and external definitions need their owning route.", "UNSUPPORTED_BLOCK_TYPE");
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // The name lookup must point back at this id; a name that resolves to another record fails
        // here.
        Need(table.Has(block.Name) && table[block.Name] == id, "The actual definition name index differs from its native identity.");
        // Callers pass false for the owners of insertions and for related definitions, so only the
        // edited target is held to the unit rule.
        if (requireUnits)
            Need(db.Insunits == UnitsValue.Millimeters && (block.Units == UnitsValue.Undefined || block.Units == UnitsValue.Millimeters), "Use a Millimeters drawing and Unitless/Millimeters definition; no insertion-unit conversion is performed.", "UNSUPPORTED_UNITS");
        return block;
    }

    /// <summary>
    /// Lists the block's members in enumeration order, skipping erased ids. Every remaining id must
    /// be live, seen once, an Entity, owned by this block and local to this database; otherwise the
    /// whole call throws. The cancel callback runs before each member.
    /// </summary>
    internal static ObjectId[] Members(BlockTableRecord block, Database db, Transaction tr, Action cancel)
    {
        var ids = new List<ObjectId>();
        var seen = new HashSet<ObjectId>();
        // Each accepted member handle is also recorded in a ModelInventoryBudget built on the same
        // cancel callback.
        var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in block)
        {
            cancel();
            if (id.IsErased || id.IsEffectivelyErased)
                continue;
            Need(Live(id) && seen.Add(id) && tr.GetObject(id, OpenMode.ForRead) is Entity, "A definition has an unavailable/repeated/non-entity member.");
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Need(entity.ObjectId == id && entity.OwnerId == block.ObjectId && Local(entity, db), "A member has a foreign definition owner/database.");
            budget.Add(Id(id));
            ids.Add(id);
        }

        return ids.ToArray();
    }

    /// <summary>
    /// Builds the identity record of one object: its own header plus the whole ownership tree
    /// beneath its extension dictionary. The tree is walked depth first with a stack. Each popped
    /// node must be live, unvisited, local and owned by the object that led to it. Dictionary
    /// entries owned by that dictionary are descended into; entries owned elsewhere appear only as
    /// rows. Nodes and entries are sorted so the output does not depend on traversal order.
    /// </summary>
    static JsonElement Header(DBObject item, Database db, Transaction tr, Action cancel)
    {
        cancel();
        Need(Live(item.ObjectId) && Live(item.OwnerId) && Local(item, db), "A retained native object has no current local identity/owner.");
        var budget = new ModelInventoryBudget(cancel);

        // Header fields for one object: handle, owner, runtime type, Field flag, extension
        // dictionary, sorted persistent reactor handles and XData read through
        // NativeOwnedMetadata.Buffer.
        object? Root(DBObject value)
        {
            using ObjectIdCollection reactors = value.GetPersistentReactorIds();
            using ResultBuffer? xdata = value.XData;
            var reactorIds = new List<string?>();
            foreach (ObjectId reactor in reactors)
            {
                cancel();
                reactorIds.Add(Id(reactor));
                budget.Add(Id(reactor));
            }

            return new
            {
                handle = Id(value.ObjectId),
                owner = Id(value.OwnerId),
                type = value.GetType().FullName,
                has_fields = value.HasFields,
                extension_dictionary = Id(value.ExtensionDictionary),
                persistent_reactors = reactorIds.OrderBy(s => s, StringComparer.Ordinal).ToArray(),
                xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add, "buffer")
            };
        }

        var owned = new List<object>();
        // Each pending id carries the owner it was reached from; the owner is checked when the id
        // is popped.
        var pending = new Stack<(ObjectId Id, ObjectId Owner)>();
        var visited = new HashSet<ObjectId>();
        if (!item.ExtensionDictionary.IsNull)
            pending.Push((item.ExtensionDictionary, item.ObjectId));

        while (pending.Count > 0)
        {
            cancel();
            (ObjectId id, ObjectId owner) = pending.Pop();
            // The visited set makes a cycle or a node reached twice throw instead of looping or
            // duplicating rows.
            Need(Live(id) && visited.Add(id), "An owned metadata identity is unavailable/repeated.");
            DBObject value = tr.GetObject(id, OpenMode.ForRead);
            Need(value.ObjectId == id && value.OwnerId == owner && Local(value, db), "An owned metadata node has a foreign native owner/database.");
            var entries = new List<object>();
            if (value is DBDictionary dictionary)
            {
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    cancel();
                    Need(Live(entry.Value), "An owned dictionary entry is unavailable.");
                    DBObject nested = tr.GetObject(entry.Value, OpenMode.ForRead);
                    Need(Local(nested, db) && nested.ObjectId == entry.Value, "A retained dictionary entry belongs to another database.");
                    // An entry counts as retained only when the dictionary itself owns the target
                    // object; only retained entries are pushed for a deeper walk.
                    bool retained = nested.OwnerId == value.ObjectId;
                    var row = new { name = entry.Key, handle = Id(entry.Value), owner = Id(nested.OwnerId), type = nested.GetType().FullName, retained };
                    budget.Add(row);
                    entries.Add(row);
                    if (retained)
                        pending.Push((entry.Value, value.ObjectId));
                }
            }

            var node = new
            {
                header = Root(value),
                entries = entries.OrderBy(e => Wire.Element(e).GetProperty("name").GetString(), StringComparer.Ordinal).ToArray()
            };
            budget.Add(node);
            owned.Add(node);

            // Nested nodes may carry their own extension dictionaries; those are walked too, with
            // the node as expected owner.
            if (!value.ExtensionDictionary.IsNull)
                pending.Push((value.ExtensionDictionary, value.ObjectId));
        }

        // Owned nodes are ordered by their header handle, so two captures of the same tree give
        // identical JSON.
        JsonElement result = Wire.Element(new { root = Root(item), owned = owned.OrderBy(e => Wire.Element(e).GetProperty("header").GetProperty("handle").GetString(), StringComparer.Ordinal).ToArray() });
        budget.Add(result);
        return result;
    }

    /// <summary>
    /// Stored form of exact Line and Circle members; the GetType checks reject derived classes.
    /// Normal and thickness are included here, and Invariants keeps those keys, so an edit that
    /// changes them fails the retained check.
    /// </summary>
    static object Geometry(Entity value)
    {
        switch (value)
        {
            case Line line when value.GetType() == typeof(Line):
                return new
                {
                    type = "Line",
                    start = P(line.StartPoint),
                    end = P(line.EndPoint),
                    normal = V(line.Normal),
                    thickness = N(line.Thickness)
                };
            case Circle circle when value.GetType() == typeof(Circle):
                return new
                {
                    type = "Circle",
                    center = P(circle.Center),
                    radius = N(circle.Radius),
                    normal = V(circle.Normal),
                    thickness = N(circle.Thickness)
                };
            default:
                throw new DomainException("UNSUPPORTED_BLOCK_MEMBER", "Only exact existing Line/Circle members have a direct geometry edit route.");
        }
    }

    /// <summary>
    /// Exact runtime type match against six curve classes; a derived class is not editable.
    /// </summary>
    static bool Editable(Entity value) => value.GetType() == typeof(Line) || value.GetType() == typeof(Circle) || value.GetType() == typeof(Arc) || value.GetType() == typeof(Polyline) || value.GetType() == typeof(Ellipse) || value.GetType() == typeof(Spline);

    /// <summary>
    /// For splines, reading through CadSplineReader makes an unreadable spline throw during
    /// eligibility checks; the read result itself is discarded.
    /// </summary>
    static void ReplacementSource(Entity value, Action cancel)
    {
        if (value is Spline spline)
            CadSplineReader.Read(spline, cancel);
    }

    /// <summary>
    /// Client-facing geometry for a member, in the shape a request sends back. It carries only the
    /// editable coordinates and leaves out normals, thickness and widths that StoredGeometry keeps.
    /// </summary>
    static object EditingGeometry(Entity value, Action cancel)
    {
        switch (value)
        {
            case Line line:
                return new
                {
                    type = "Line",
                    start = P(line.StartPoint),
                    end = P(line.EndPoint)
                };
            case Circle circle:
                return new
                {
                    type = "Circle",
                    center = P(circle.Center),
                    radius = N(circle.Radius)
                };
            // Start angle and sweep both pass through ContourGeometry.Angle, the same function
            // Requested and SetGeometry use, so the sweep read here, compared there and written
            // back are computed the same way.
            case Arc arc:
                return new
                {
                    type = "Arc",
                    center = P(arc.Center),
                    radius = N(arc.Radius),
                    start_angle = ContourGeometry.Angle(arc.StartAngle),
                    sweep_angle = ContourGeometry.Angle(arc.EndAngle - arc.StartAngle)
                };
            // A closed ellipse reports a sweep of exactly Math.Tau; SetGeometry compares with
            // Math.Tau exactly to decide whether parameters need setting.
            case Ellipse ellipse:
                return new
                {
                    type = "Ellipse",
                    center = P(ellipse.Center),
                    major_axis = V(ellipse.MajorAxis),
                    ratio = N(ellipse.RadiusRatio),
                    start_parameter = ContourGeometry.Angle(ellipse.StartParam),
                    sweep_parameter = ellipse.Closed ? Math.Tau : ContourGeometry.Angle(ellipse.EndParam - ellipse.StartParam)
                };
            case Polyline polyline:
                var vertices = new List<object>();
                var budget = new ModelInventoryBudget(cancel);
                for (int index = 0; index < polyline.NumberOfVertices; ++index)
                {
                    cancel();
                    Point2d point = polyline.GetPoint2dAt(index);
                    // Polyline vertices are 2D, so Z is reported as 0.0; elevation and normal are
                    // checked separately by Ordinary2d.
                    var vertex = new { position = new[] { N(point.X), N(point.Y), 0.0 }, bulge = N(polyline.GetBulgeAt(index)), start_width = N(polyline.GetStartWidthAt(index)), end_width = N(polyline.GetEndWidthAt(index)) };
                    budget.Add(vertex);
                    vertices.Add(vertex);
                }
                return new
                {
                    type = "Polyline",
                    closed = polyline.Closed,
                    vertices = vertices.ToArray()
                };
            case Spline spline:
                // The numeric argument is passed unchanged to the spline reader, as in SplineXY
                // and StoredSpline.
                NativeSplineGeometry342 data = CadNativeCurveInspection342.ReadSpline(spline, cancel, 237568);
                double span = data.end_parameter - data.start_parameter;
                // The span divides every knot below, so it must be positive and finite.
                Need(span > 0 && double.IsFinite(span), "Native spline has no finite parameter span.");
                return new
                {
                    type = "Spline",
                    degree = data.degree,
                    periodic = data.periodic,
                    control_points = data.control_points,
                    normalized_knots = data.knots.Select(k => (k - data.start_parameter) / span).ToArray(),
                    weights = data.rational ? data.weights : Array.Empty<double>()
                };
            default:
                throw new DomainException("UNSUPPORTED_BLOCK_MEMBER", "Select a direct Line, Circle, Arc, Polyline, Ellipse or Spline member.");
        }
    }

    /// <summary>
    /// Enforces that every member related to the edit lies flat in the XY plane. Points need Z
    /// within 1e-9 of zero, normals must be within 1e-9 of +Z, and thickness and elevation, where
    /// checked, must be within 1e-9 of zero. Text, hatches, splines and non-dynamic insertions are
    /// also admitted, each by exact type. Any other type, including subclasses, fails, and
    /// Field-bearing members are always rejected.
    /// </summary>
    static void Ordinary2d(Entity value, Action cancel)
    {
        // A point qualifies only when all three coordinates are finite and |Z| ≤ 1e-9.
        static bool XY(Point3d p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) && Math.Abs(p.Z) <= 1e-9;
        // The normal must be +Z within 1e-9 per component; a flipped normal (0, 0, -1) fails.
        static bool Z(Vector3d n) => Math.Abs(n.X) <= 1e-9 && Math.Abs(n.Y) <= 1e-9 && Math.Abs(n.Z - 1) <= 1e-9;

        cancel();
        bool supported = value switch
        {
            Line l when value.GetType() == typeof(Line) => XY(l.StartPoint) && XY(l.EndPoint) && Z(l.Normal) && Math.Abs(l.Thickness) <= 1e-9,
            Circle c when value.GetType() == typeof(Circle) => XY(c.Center) && Z(c.Normal) && Math.Abs(c.Thickness) <= 1e-9,
            Arc a when value.GetType() == typeof(Arc) => XY(a.Center) && Z(a.Normal) && Math.Abs(a.Thickness) <= 1e-9,
            Ellipse e when value.GetType() == typeof(Ellipse) => XY(e.Center) && Z(e.Normal),
            Polyline p when value.GetType() == typeof(Polyline) => Z(p.Normal) && Math.Abs(p.Elevation) <= 1e-9 && Math.Abs(p.Thickness) <= 1e-9,
            DBText t when value.GetType() == typeof(DBText) || value.GetType() == typeof(AttributeDefinition) => XY(t.Position) && Z(t.Normal),
            MText t when value.GetType() == typeof(MText) => XY(t.Location) && Z(t.Normal),
            Hatch h when value.GetType() == typeof(Hatch) => Z(h.Normal) && Math.Abs(h.Elevation) <= 1e-9 && !h.Associative && h.HatchObjectType == HatchObjectType.HatchObject,
            Spline s when value.GetType() == typeof(Spline) => SplineXY(s, cancel),
            BlockReference r when (value.GetType() == typeof(BlockReference) || value.GetType() == typeof(MInsertBlock)) => !r.IsDynamicBlock,
            _ => false
        };
        Need(supported, $"Related definition member {Id(value.ObjectId)} ({value.GetType().Name}) is outside the ordinary local XY2D source scope; native model/3D/custom members require their owning route.");
        Need(!value.HasFields, $"Related definition member {Id(value.ObjectId)} is Field-bearing; use its owning data route.");
    }

    /// <summary>
    /// A spline is flat when every control point and every fit point has |Z| ≤ 1e-9. A spline with
    /// no control points is rejected by the final check.
    /// </summary>
    static bool SplineXY(Spline value, Action cancel)
    {
        NativeSplineGeometry342 data = CadNativeCurveInspection342.ReadSpline(value, cancel, 237568);
        foreach (double[] point in data.control_points)
        {
            cancel();
            if (Math.Abs(point[2]) > 1e-9)
                return false;
        }

        // Fit points are checked only when the native inspection returned fit data.
        if (data.native_inspection.fit_data is { } fit)
            foreach (double[] point in fit.points)
            {
                cancel();
                if (Math.Abs(point[2]) > 1e-9)
                    return false;
            }

        return data.control_points.Length > 0;
    }

    /// <summary>
    /// Full stored form of a member for the snapshot, wider than EditingGeometry: normals,
    /// thickness, elevation, widths, text style and spline knots are all kept. Arm order matters:
    /// exact Line and Circle come first, and AttributeDefinition is matched before the general
    /// DBText arm so definitions get the attribute form.
    /// </summary>
    internal static object StoredGeometry(Entity value, Action cancel)
    {
        object[] StoredVertices(Polyline polyline)
        {
            var vertices = new List<object>();
            var budget = new ModelInventoryBudget(cancel);
            for (int index = 0; index < polyline.NumberOfVertices; ++index)
            {
                cancel();
                Point2d point = polyline.GetPoint2dAt(index);
                // Only X and Y are stored per vertex; the polyline's elevation and normal are
                // stored once on the polyline record.
                var vertex = new { position = new[] { N(point.X), N(point.Y) }, bulge = N(polyline.GetBulgeAt(index)), start_width = N(polyline.GetStartWidthAt(index)), end_width = N(polyline.GetEndWidthAt(index)) };
                budget.Add(vertex);
                vertices.Add(vertex);
            }

            return vertices.ToArray();
        }

        object StoredSpline(Spline spline)
        {
            NativeSplineGeometry342 data = CadNativeCurveInspection342.ReadSpline(spline, cancel, 237568);
            return new
            {
                type = "Spline",
                degree = data.degree,
                rational = data.rational,
                periodic = data.periodic,
                closed = data.closed,
                has_fit_data = data.has_fit_data,
                control_points = data.control_points,
                knots = data.knots,
                weights = data.weights,
                control_point_tolerance = data.control_point_tolerance,
                knot_tolerance = data.knot_tolerance,
                fit_data = data.native_inspection.fit_data,
                fit_data_unavailable_reason = data.native_inspection.fit_data_unavailable_reason
            };
        }

        // Captures MText layout and background settings. Static-column heights are read one by one
        // only for static columns. The explicit height is reported only for dynamic columns
        // without auto height and is null otherwise.
        object StoredMText(MText text)
        {
            // The background color object is disposed at the end of this function.
            using var background = text.BackgroundFillColor;
            var heights = new List<double>();
            var budget = new ModelInventoryBudget(cancel);
            bool staticColumns = text.ColumnType == ColumnType.StaticColumns;
            if (staticColumns)
                for (int column = 0; column < text.ColumnCount; ++column)
                {
                    cancel();
                    double height = N(text.GetColumnHeight(column));
                    budget.Add(height);
                    heights.Add(height);
                }

            return new
            {
                type = "MText",
                contents = text.Contents,
                location = P(text.Location),
                normal = V(text.Normal),
                direction = V(text.Direction),
                width = text.Width,
                text_height = text.TextHeight,
                attachment = text.Attachment.ToString(),
                style = Id(text.TextStyleId),
                line_spacing_factor = text.LineSpacingFactor,
                line_spacing_style = text.LineSpacingStyle.ToString(),
                flow_direction = text.FlowDirection.ToString(),
                background_fill = text.BackgroundFill,
                use_background_color = text.UseBackgroundColor,
                background_scale_factor = text.BackgroundScaleFactor,
                background_color = new
                {
                    method = background.ColorMethod.ToString(),
                    index = background.IsByAci ? (int?)background.ColorIndex : null,
                    rgb = background.IsByColor ? new int[] { background.Red, background.Green, background.Blue } : null
                },
                background_transparency = new
                {
                    alpha = text.BackgroundTransparency.Alpha,
                    by_alpha = text.BackgroundTransparency.IsByAlpha,
                    by_layer = text.BackgroundTransparency.IsByLayer,
                    by_block = text.BackgroundTransparency.IsByBlock
                },
                column_type = text.ColumnType.ToString(),
                column_width = text.ColumnWidth,
                column_gutter_width = text.ColumnGutterWidth,
                column_auto_height = text.ColumnAutoHeight,
                column_flow_reversed = text.ColumnFlowReversed,
                column_count = staticColumns ? text.ColumnCount : (int?)null,
                column_heights = heights.ToArray(),
                height = text.ColumnType != ColumnType.DynamicColumns || text.ColumnAutoHeight ? (double?)null : text.Height
            };
        }

        return value switch
        {
            _ when value.GetType() == typeof(Line) || value.GetType() == typeof(Circle) => Geometry(value),
            AttributeDefinition definition => Attribute(definition, cancel),
            Hatch hatch when value.GetType() == typeof(Hatch) => CadBlockTemplate391.StoredHatch(hatch, cancel),
            Arc arc => new { type = "Arc", center = P(arc.Center), radius = N(arc.Radius), normal = V(arc.Normal), start_angle = N(arc.StartAngle), end_angle = N(arc.EndAngle), thickness = N(arc.Thickness) },
            Ellipse ellipse => new { type = "Ellipse", center = P(ellipse.Center), major_axis = V(ellipse.MajorAxis), normal = V(ellipse.Normal), ratio = N(ellipse.RadiusRatio), start = N(ellipse.StartParam), end = N(ellipse.EndParam) },
            Polyline polyline => new
            {
                type = "Polyline",
                closed = polyline.Closed,
                elevation = N(polyline.Elevation),
                normal = V(polyline.Normal),
                thickness = N(polyline.Thickness),
                constant_width = N(polyline.ConstantWidth),
                vertices = StoredVertices(polyline)
            },
            Spline spline => StoredSpline(spline),
            DBText text => new
            {
                type = "Text",
                text = text.TextString,
                position = P(text.Position),
                alignment = P(text.AlignmentPoint),
                normal = V(text.Normal),
                height = text.Height,
                rotation = text.Rotation,
                width_factor = text.WidthFactor,
                oblique = text.Oblique,
                thickness = text.Thickness,
                mirror_x = text.IsMirroredInX,
                mirror_y = text.IsMirroredInY,
                horizontal = text.HorizontalMode.ToString(),
                vertical = text.VerticalMode.ToString(),
                style = Id(text.TextStyleId)
            },
            MText text => StoredMText(text),
            _ => throw new DomainException("UNSUPPORTED_BLOCK_MEMBER", "An unclassified related definition member has no stored 2D geometry adapter.")
        };
    }

    /// <summary>
    /// Shared by attribute definitions and occurrence attributes; callers pass only
    /// AttributeDefinition or AttributeReference, so the non-definition branch casts to
    /// AttributeReference. Field-bearing attributes are rejected. When NativeAttributeMText377.Read
    /// returns an embedded MText form, that form is stored and the literal single-line block is
    /// null; otherwise the literal text, placement and style are stored.
    /// </summary>
    static object Attribute(DBText value, Action cancel)
    {
        Need(!value.HasFields, "A Field-bearing attribute needs its owning data edit route; its rendered text is not a stored-value oracle.");
        object? intrinsic = NativeAttributeMText377.Read(value, id => new EntityRef(Zero, Zero, Id(id)!), cancel);
        // The embedded form is serialized to read its has_fields flag; an embedded Field also
        // rejects the attribute.
        Need(intrinsic is null || !Wire.Element(intrinsic).GetProperty("has_fields").GetBoolean(), "An embedded Field-bearing MText attribute needs its owning data route.");
        bool intrinsicPresent = intrinsic is not null;
        return new
        {
            tag = value is AttributeDefinition definition ? definition.Tag : ((AttributeReference)value).Tag,
            literal = intrinsicPresent ? null : new
            {
                value = value.TextString,
                position = P(value.Position),
                height = N(value.Height),
                rotation = N(value.Rotation),
                normal = V(value.Normal),
                style = Id(value.TextStyleId),
                width_factor = value.WidthFactor,
                oblique = value.Oblique,
                horizontal = value.HorizontalMode.ToString(),
                vertical = value.VerticalMode.ToString(),
                alignment = P(value.AlignmentPoint)
            },
            intrinsic,
            definition_flags = value is AttributeDefinition d ? new { d.Prompt, d.Preset, d.Verifiable, d.LockPositionInBlock, d.Invisible, d.Constant, d.IsMTextAttributeDefinition } : null,
            reference_flags = value is AttributeReference r ? new { r.LockPositionInBlock, r.Invisible, constant = r.IsConstant, mirror_x = value.IsMirroredInX, mirror_y = value.IsMirroredInY, mtext = r.IsMTextAttribute } : null
        };
    }

    /// <summary>
    /// Snapshot row for one non-insertion member. It first enforces the flat-2D scope, then records
    /// stored geometry, the identity header, stored properties, layer and annotative state. Owned
    /// metadata is captured only for editable curves, or for plain text and MText when textObserved
    /// is set.
    /// </summary>
    static JsonElement Member(Entity value, Database db, Transaction tr, Action cancel, bool selected, bool textObserved = false)
    {
        Ordinary2d(value, cancel);
        object geometry = StoredGeometry(value, cancel);
        JsonElement? metadataValue = null;
        string? metadataReason = null;
        if (Editable(value) || (textObserved && (value.GetType() == typeof(DBText) || value.GetType() == typeof(MText))))
        {
            // For selected members a metadata failure aborts the capture. For others the error
            // code is stored as metadata_unavailable_reason, so an unreadable unrelated member
            // does not block the edit but its reason is part of the token.
            try
            {
                metadataValue = NativeOwnedMetadata.Capture(value, tr, cancel);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (DomainException fault)
            {
                if (selected)
                    throw;
                metadataReason = fault.Error.code;
            }
        }

        return Wire.Element(new
        {
            header = Header(value, db, tr, cancel),
            properties = EntityAdapter.StoredProperties(value),
            layer = Id(value.LayerId),
            annotative = value.Annotative.ToString(),
            geometry,
            metadata = metadataValue,
            metadata_unavailable_reason = metadataReason
        });
    }

    /// <summary>
    /// The entity's layer must be a live LayerTableRecord in this database's layer table that is
    /// neither dependent nor locked; otherwise LAYER_NOT_WRITABLE.
    /// </summary>
    internal static void Writable(Entity entity, Database db, Transaction tr)
    {
        Need(Live(entity.LayerId) && tr.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord, "An affected member/insertion layer is unavailable.");
        var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
        Need(Local(layer, db) && layer.OwnerId == db.LayerTableId && !layer.IsDependent && !layer.IsLocked, "An affected member/insertion layer is dependent or locked.", "LAYER_NOT_WRITABLE");
    }

    /// <summary>
    /// Snapshot row for one insertion, exact BlockReference or MInsertBlock only. It checks
    /// ownership and, optionally, the ordinary and writable rules, then records placement, the full
    /// block transform, properties, array parameters and each attribute occurrence. Nested
    /// insertions inside the target definition pass requireOrdinary false, so dynamic or annotative
    /// flags are recorded there rather than rejected.
    /// </summary>
    static JsonElement Reference(BlockReference value, Database db, Transaction tr, Action cancel, bool writable, bool requireOrdinary = true)
    {
        Need((value.GetType() == typeof(BlockReference) || value.GetType() == typeof(MInsertBlock)) && Local(value, db), "An insertion is custom or foreign; use its owning route.");
        if (requireOrdinary)
        {
            Need(!value.IsDynamicBlock && value.Annotative != AnnotativeStates.True, "An affected insertion is dynamic/annotative; use its owning route.");
        }
        Need(!value.HasFields, "A Field-bearing affected insertion needs its owning data route.");
        if (writable)
            Writable(value, db, tr);
        Need(Live(value.OwnerId) && tr.GetObject(value.OwnerId, OpenMode.ForRead) is BlockTableRecord, "An insertion has no resident block-record owner.");
        var owner = (BlockTableRecord)tr.GetObject(value.OwnerId, OpenMode.ForRead);
        bool retained = false;
        // Membership is confirmed by scanning the owner's ids; the cost grows with the owner's
        // size.
        foreach (ObjectId id in owner)
        {
            cancel();
            if (id == value.ObjectId)
            {
                retained = true;
                break;
            }
        }
        Need(Local(owner, db) && retained, "An insertion is absent from its actual native owner membership.");
        // A layout owner must pass CadBlockSpace.RequireSpace; a non-layout owner must itself be
        // an ordinary definition, with units not required.
        if (owner.IsLayout)
            CadBlockSpace.RequireSpace(db, tr, owner.ObjectId);
        else
            Definition(owner.ObjectId, db, tr, requireUnits: false);

        var attributes = new List<object>();
        var seen = new HashSet<ObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        // Each attribute id must be live, seen once, an exact AttributeReference owned by this
        // insertion and local to this database.
        foreach (ObjectId id in value.AttributeCollection)
        {
            cancel();
            Need(Live(id) && seen.Add(id) && tr.GetObject(id, OpenMode.ForRead) is AttributeReference, "An affected insertion owns an unavailable/repeated/non-attribute object.");
            var reference = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            Need(reference.GetType() == typeof(AttributeReference) && reference.ObjectId == id && reference.OwnerId == value.ObjectId && Local(reference, db), "An occurrence attribute has a foreign native owner/type.");
            var row = new { header = Header(reference, db, tr, cancel), properties = EntityAdapter.StoredProperties(reference), layer = Id(reference.LayerId), value = Attribute(reference, cancel) };
            budget.Add(row);
            attributes.Add(row);
        }

        Scale3d scale = value.ScaleFactors;
        var result = Wire.Element(new
        {
            header = Header(value, db, tr, cancel),
            block_handle = Id(value.BlockTableRecord),
            position = P(value.Position),
            normal = V(value.Normal),
            rotation = N(value.Rotation),
            scale = new[] { N(scale.X), N(scale.Y), N(scale.Z) },
            affine = M(value.BlockTransform),
            properties = EntityAdapter.StoredProperties(value),
            layer = Id(value.LayerId),
            dynamic = value.IsDynamicBlock,
            annotative = value.Annotative.ToString(),
            array = value is MInsertBlock array ? CadBlockArray384.Parameters(array) : null,
            attributes = attributes.ToArray()
        });
        budget.Add(result);
        return result;
    }

    /// <summary>
    /// Central snapshot used to read, token-check and verify an edit, in three modes: geometry
    /// (default), text (textSelected) and membership (membershipSelected). It captures the target's
    /// members with mode-specific checks on selected ones and requires every selected id to be a
    /// direct member. It then finds every insertion that reaches the target directly or through
    /// other ordinary definitions, and walks all definitions reachable from them. The returned
    /// State holds the insertion ids sorted by handle.
    /// </summary>
    internal static State Capture(ObjectId target, HashSet<ObjectId> selected, Database db, Transaction tr, Action cancel, bool writable, bool textSelected = false, bool membershipSelected = false, bool requireMembershipUnits = true, ObjectId[]? retainedDefinitions = null)
    {
        // Units are required unless in text mode, or in membership mode with
        // requireMembershipUnits false. Geometry mode therefore always enforces millimeters on the
        // target.
        var membershipCapture = !textSelected && (!membershipSelected || requireMembershipUnits);
        BlockTableRecord block = Definition(target, db, tr, requireUnits: membershipCapture);
        ObjectId[] ids = Members(block, db, tr, cancel);
        var definition = new List<JsonElement>();
        var definitionBudget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in ids)
        {
            cancel();
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Ordinary2d(entity, cancel);
            // Selected members get mode-specific checks: membership mode checks RequireRetirement,
            // text mode checks RequireLiteral, and geometry mode requires an editable curve type.
            if (selected.Contains(id))
            {
                if (membershipSelected)
                    CadBlockDefinitionMembers392.RequireRetirement(entity, db, tr, cancel);
                else if (textSelected)
                    CadBlockDefinitionText391.RequireLiteral(entity, cancel);
                else
                    Need(Editable(entity), "Select direct native Line/Circle/Arc/Polyline/Ellipse/Spline members of this definition.", "UNSUPPORTED_BLOCK_GEOMETRY");
                Need(entity.Annotative != AnnotativeStates.True, "An annotative member needs its owning edit route.");
                // Only geometry mode also requires an independent curve and a readable spline
                // source.
                if (!textSelected && !membershipSelected)
                {
                    CadIndependentCurve.Require(entity, db, tr, cancel);
                    ReplacementSource(entity, cancel);
                }
                // In write mode, selected members must sit on unlocked local layers.
                if (writable)
                    Writable(entity, db, tr);
            }

            // Insertions inside the target are captured by Reference without the ordinary or
            // writable checks. In membership mode no member is passed as selected, so metadata
            // failures never abort there.
            JsonElement row = entity is BlockReference reference
                ? Reference(reference, db, tr, cancel, false, requireOrdinary: false)
                : Member(entity, db, tr, cancel, !membershipSelected && selected.Contains(id), textObserved: textSelected);
            definitionBudget.Add(row);
            definition.Add(row);
        }

        // Runs after the member loop. A requested handle that is not a live direct member, for
        // example an erased one skipped by Members, fails here.
        Need(selected.IsSubsetOf(ids.ToHashSet()), "A requested handle is not an actual direct member of the selected definition.", "UNSUPPORTED_BLOCK_GEOMETRY");

        // Collects every live block reference in every block record, with its owner and the
        // definition it inserts; the fixpoint below works from this list only.
        var usages = new List<(ObjectId Reference, ObjectId Owner, ObjectId Definition)>();
        foreach (ObjectId entryId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            cancel();
            if (entryId.IsErased || entryId.IsEffectivelyErased)
                continue;
            Need(Live(entryId), "A block-record identity is unavailable.");
            foreach (ObjectId memberId in (BlockTableRecord)tr.GetObject(entryId, OpenMode.ForRead))
            {
                cancel();
                if (memberId.IsErased || memberId.IsEffectivelyErased)
                    continue;
                if (tr.GetObject(memberId, OpenMode.ForRead) is BlockReference reference)
                    usages.Add((memberId, entryId, reference.BlockTableRecord));
            }
        }
        // Fixpoint over the usages: any insertion of a known definition is recorded, and its owner
        // joins the set unless it is a layout. Example: target T is inserted in definition A, and
        // A is inserted in model space. Pass 1 records T's insertion and adds A. Pass 2 records
        // A's insertion, but model space is a layout and is not added. Pass 3 adds nothing and the
        // loop stops.
        var referencedDefinitions = new HashSet<ObjectId> { target };
        var foundReferences = new HashSet<ObjectId>();
        bool changed;
        do
        {
            changed = false;
            foreach ((ObjectId reference, ObjectId owner, ObjectId blockRecord) in usages)
            {
                cancel();
                if (referencedDefinitions.Contains(blockRecord))
                {
                    var active = (BlockReference)tr.GetObject(reference, OpenMode.ForRead);
                    Need(active.ObjectId == reference && active.OwnerId == owner && Local(active, db), "An affected insertion has inconsistent native owner/database membership.");
                    foundReferences.Add(reference);
                    // Layouts are places where insertions live, not definitions that can be
                    // inserted, so they never widen the search.
                    if (!((BlockTableRecord)tr.GetObject(owner, OpenMode.ForRead)).IsLayout && referencedDefinitions.Add(owner))
                        changed = true;
                }
            }
        }
        while (changed);

        var references = new List<JsonElement>();
        // Affected insertions are captured in handle order. In write mode each must be on a
        // writable layer and be non-dynamic and non-annotative, so one locked insertion layer
        // blocks the edit.
        foreach (ObjectId reference in foundReferences.OrderBy(Id, StringComparer.Ordinal))
        {
            cancel();
            JsonElement row = Reference((BlockReference)tr.GetObject(reference, OpenMode.ForRead), db, tr, cancel, writable);
            definitionBudget.Add(row);
            references.Add(row);
        }

        var resultReferences = new HashSet<ObjectId>();
        // Starts from the target, every definition that contains its insertions, and any
        // retainedDefinitions. Each nested insertion pushes its own definition, so definitions
        // nested below are covered too; resultReferences visits each definition once.
        var pending = new Stack<ObjectId>(referencedDefinitions.Concat(retainedDefinitions ?? Array.Empty<ObjectId>()));
        var root = new List<object>();
        while (pending.Count > 0)
        {
            cancel();
            ObjectId id = pending.Pop();
            if (!resultReferences.Add(id))
                continue;
            // Only the target is held to the unit rule, and only when membershipCapture is true.
            BlockTableRecord child = Definition(id, db, tr, requireUnits: membershipCapture && id == target);
            ObjectId[] childIds = Members(child, db, tr, cancel);
            var rows = new List<JsonElement>();
            foreach (ObjectId memberId in childIds)
            {
                cancel();
                Entity entity = (Entity)tr.GetObject(memberId, OpenMode.ForRead);
                Ordinary2d(entity, cancel);
                if (entity is BlockReference nested)
                {
                    Need(!nested.IsDynamicBlock, "A related nested insertion is dynamic; use its owning route.");
                    pending.Push(nested.BlockTableRecord);
                    // The target's members already appear in contents, so its node lists only
                    // their handles. Other definitions record full rows for members and nested
                    // insertions.
                    if (id != target)
                        rows.Add(Reference(nested, db, tr, cancel, false));
                }
                else if (id != target)
                {
                    rows.Add(Member(entity, db, tr, cancel, false));
                }
            }

            var node = new { header = Header(child, db, tr, cancel), name = child.Name, origin = P(child.Origin), units = (int)child.Units, scaling = (int)child.BlockScaling, explodable = child.Explodable, members = childIds.Select(Id).ToArray(), members_2d = rows.ToArray() };
            definitionBudget.Add(node);
            root.Add(node);
        }

        // Definitions are ordered by their header handle. Contents stay in native member order,
        // because member order is part of what must be retained.
        JsonElement value = Wire.Element(new { root = Id(target), definitions = root.OrderBy(row => Wire.Element(row).GetProperty("header").GetProperty("root").GetProperty("handle").GetString(), StringComparer.Ordinal).ToArray(), contents = definition.ToArray(), references = references.ToArray() });
        definitionBudget.Add(value);
        return new(target, block.Name, foundReferences.OrderBy(Id, StringComparer.Ordinal).ToArray(), value);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the snapshot serialized with Wire.Json. Any change anywhere in the
    /// snapshot gives a different token, and Resolve compares it by exact string equality.
    /// </summary>
    internal static string Token(State state) => Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state.Value, Wire.Json)));

    /// <summary>
    /// Produces the comparison form used by Retained. For each contents row whose handle matches an
    /// edited member (case-insensitive), every geometry key except type, normal, thickness and
    /// elevation is removed. New coordinates on edited members are thereby excused, while any other
    /// change still shows, including a changed normal or thickness on an edited member or any
    /// change to headers, metadata, other members or insertions.
    /// </summary>
    static JsonElement Invariants(State state, SetBlockDefinitionGeometry388 edit)
    {
        // Parsed into a mutable copy, so the State value itself is never modified.
        JsonObject root = JsonNode.Parse(state.Value.GetRawText())!.AsObject();
        HashSet<string> editable = edit.Members.Select(e => e.Handle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (JsonNode? row in root["contents"]!.AsArray())
            if (row?["header"]?["root"]?["handle"] is JsonValue handle
                && editable.Contains(handle.GetValue<string>()))
            {
                JsonObject geometry = row["geometry"]!.AsObject();
                // Keys are copied to an array first, because removing from the JsonObject while
                // enumerating it is not allowed.
                foreach (string key in geometry.Select(p => p.Key).ToArray())
                    if (key != "type" && key != "normal" && key != "thickness" && key != "elevation")
                        geometry.Remove(key);
            }

        return Wire.Element(root);
    }

    /// <summary>
    /// Validates a geometry request against the current drawing. It accepts only a single
    /// operation, resolves the definition and member handles, and captures the snapshot in write
    /// mode. The recomputed token must equal the client's expected token, and each member's runtime
    /// class name must equal the requested type. Returns the snapshot so Execute can reuse it.
    /// </summary>
    static State Resolve(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
    {
        Need(Handles(args), "Edit one shared definition in a separate request.", "INVALID_ARGUMENT");
        var edit = (SetBlockDefinitionGeometry388)args.Operations[0];
        Database db = state.Document.Database;
        ObjectId target = CadStructureWriter.Find(db, edit.DefinitionHandle);
        // Duplicate member handles collapse in the set; both entries still pass through the type
        // check below.
        HashSet<ObjectId> requested = edit.Members.Select(e => CadStructureWriter.Find(db, e.Handle)).ToHashSet();
        State before = Capture(target, requested, db, tr, cancel, writable: true);
        // Any change since the client's read changes the token and fails as
        // STALE_BLOCK_DEFINITION_TOKEN.
        Need(Token(before) == edit.ExpectedDefinitionToken, "Definition, members or referring insertions changed; refresh inspect_block.", "STALE_BLOCK_DEFINITION_TOKEN");
        foreach (var member in edit.Members)
            Need(((Entity)tr.GetObject(CadStructureWriter.Find(db, member.Handle), OpenMode.ForRead)).GetType().Name == member.Type, "Requested geometry type differs from the actual native member.", "UNSUPPORTED_BLOCK_MEMBER");
        return before;
    }

    /// <summary>
    /// Runs every Resolve check without writing anything; the snapshot is discarded.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
    {
        _ = Resolve(args, state, tr, cancel);
    }

    /// <summary>
    /// Read-side view of a definition for a client about to edit. It lists each editable member
    /// with its editing geometry and either eligible or the reason it is not. It also returns the
    /// token and the affected insertion references. Failures never throw except cancellation; they
    /// become per-member or whole-definition reasons.
    /// </summary>
    internal static object? TryRead(ObjectId target, string bridge, string document, Database db, Transaction tr, Action cancel)
    {
        EntityRef Ref(ObjectId id) => new(bridge, document, Id(id)!);
        var items = new List<object>();
        EntityRef[] references = [];
        string? token = null;
        string? parentReason = null;
        string name = "";
        try
        {
            // The name is read before full validation, so a definition that fails Definition still
            // reports its name.
            if (Live(target) && tr.GetObject(target, OpenMode.ForRead) is BlockTableRecord partial)
                name = partial.Name;
            BlockTableRecord definition = Definition(target, db, tr);
            name = definition.Name;
            var requested = new HashSet<ObjectId>();
            foreach (ObjectId id in Members(definition, db, tr, cancel))
            {
                cancel();
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (!Editable(entity))
                    continue;
                // Each member is checked with the same steps Resolve and Capture apply, plus a
                // metadata capture. A failure marks only that member ineligible and stores a
                // truncated reason.
                string? reason = null;
                try
                {
                    Need(entity.Annotative != AnnotativeStates.True, "Annotative native members need their owning route.");
                    CadIndependentCurve.Require(entity, db, tr, cancel);
                    ReplacementSource(entity, cancel);
                    Writable(entity, db, tr);
                    NativeOwnedMetadata.Capture(entity, tr, cancel);
                    requested.Add(id);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception fault)
                {
                    reason = Reason(fault);
                }

                object geometry = EditingGeometry(entity, cancel);
                items.Add(new { @ref = Ref(id), geometry, eligible = reason is null, unavailable_reason = reason });
            }

            // Only eligible members are treated as selected. The selection decides which checks
            // may throw, not what is recorded, so while the drawing is unchanged Resolve
            // recomputes this token for any subset of eligible members.
            State current = Capture(target, requested, db, tr, cancel, writable: true);
            references = current.References.Select(Ref).ToArray();
            token = Token(current);
            // A readable definition with no eligible member still returns a token but reports that
            // it cannot be edited.
            if (requested.Count == 0)
                parentReason = "This definition has no currently eligible direct native Line/Circle/Arc/Polyline/Ellipse/Spline member.";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception fault)
        {
            parentReason = Reason(fault);
        }

        object result = new
        {
            definition_ref = Ref(target),
            definition_name = name,
            coordinate_system = "parent_definition",
            definition_token = token,
            can_edit = parentReason is null,
            unavailable_reason = parentReason,
            members = items.ToArray(),
            references
        };
        // The whole response is checked against the serialized capacity limit before it is
        // returned.
        SerializedCapacity357.Check(result, 237568, cancel);
        return result;
    }

    /// <summary>
    /// Formats an error as its domain code, or the exception type name, then the message, cut to
    /// 1024 characters.
    /// </summary>
    static string Reason(Exception error)
    {
        string text = (error is DomainException domain ? domain.Error.code : error.GetType().Name) + ": " + error.Message;
        return text.Length > 1024 ? text.Substring(0, 1024) : text;
    }

    /// <summary>
    /// Post-write check that each member now holds its requested geometry. Lines, circles and arcs
    /// are compared with a 1e-7 tolerance, and the arc start angle is compared modulo a full turn.
    /// Ellipses and splines are checked by their creator classes, and polylines by
    /// PolylineTopologyGeometry.Equivalent. A mismatch throws with the requested and the actual
    /// editing geometry.
    /// </summary>
    static void Requested(SetBlockDefinitionGeometry388 edit, Database db, Transaction tr, Action cancel)
    {
        static bool Close(double a, double b) => Math.Abs(a - b) <= 1e-7;
        static bool Point(Point3d a, Point3 b) => Close(a.X, b.X) && Close(a.Y, b.Y) && Close(a.Z, b.Z);

        foreach (var member in edit.Members)
        {
            cancel();
            var entity = (Entity)tr.GetObject(CadStructureWriter.Find(db, member.Handle), OpenMode.ForRead);
            // The requested type string chooses the branch, and the fields that type needs are
            // assumed present with the null-forgiving operator.
            bool match = (member.Type == "Line" && entity is Line l && Point(l.StartPoint, member.Start!) && Point(l.EndPoint, member.End!))
                || (member.Type == "Circle" && entity is Circle c && Point(c.Center, member.Center!) && Close(c.Radius, member.Radius!.Value))
                || (member.Type == "Arc" && entity is Arc a && Point(a.Center, member.Center!) && Close(a.Radius, member.Radius!.Value)
                    && Close(ContourGeometry.Angle(a.EndAngle - a.StartAngle), member.SweepAngle!.Value)
                    && Math.Abs(Math.IEEERemainder(a.StartAngle - member.StartAngle!.Value, Math.Tau)) <= 1e-7);
            // Verify reports a mismatch by throwing, so match becomes true once it returns.
            if (member.Type == "Ellipse" && entity is Ellipse e)
            {
                CadEllipseCreator.Verify(e, member.Ellipse!, cancel);
                match = true;
            }
            else if (member.Type == "Spline" && entity is Spline s)
            {
                CadSplineCreator.Verify(s, member.Spline!, cancel);
                match = true;
            }
            else if (member.Type == "Polyline" && entity is Polyline p)
            {
                // The native vertices are rebuilt into a PolylineShape so they can be compared
                // with the requested shape by its own equivalence rule.
                var vertices = new List<PolylineShapeVertex>();
                for (int index = 0; index < p.NumberOfVertices; ++index)
                {
                    cancel();
                    Point2d point = p.GetPoint2dAt(index);
                    vertices.Add(new PolylineShapeVertex(new Point2(point.X, point.Y), p.GetBulgeAt(index), p.GetStartWidthAt(index), p.GetEndWidthAt(index)));
                }
                match = PolylineTopologyGeometry.Equivalent(new PolylineShape(p.Closed, vertices.ToArray()), member.Polyline!, cancel);
            }
            if (!match)
                throw new DomainException("NATIVE_BLOCK_GEOMETRY_MISMATCH", "An existing native definition member did not retain its requested geometry.", false, new { handle = member.Handle, requested = member, actual = EditingGeometry(entity, cancel) });
        }
    }

    /// <summary>
    /// Writes requested geometry onto an entity opened for write. An arc's end angle is derived as
    /// Angle(start + sweep). An ellipse is reset in the XY plane with a +Z normal. A spline takes
    /// the NURBS data of a temporary spline built from the request. A polyline is trimmed or
    /// extended to the requested vertex count, then every vertex is overwritten.
    /// </summary>
    static void SetGeometry(Entity entity, BlockMemberGeometry388 member, Action cancel)
    {
        static Point3d Point(Point3 p) => new(p.X, p.Y, p.Z);
        switch (entity)
        {
            case Line line:
                line.StartPoint = Point(member.Start!);
                line.EndPoint = Point(member.End!);
                break;
            case Circle circle:
                circle.Center = Point(member.Center!);
                circle.Radius = member.Radius!.Value;
                break;
            case Arc arc:
                arc.Center = Point(member.Center!);
                arc.Radius = member.Radius!.Value;
                arc.StartAngle = member.StartAngle!.Value;
                arc.EndAngle = ContourGeometry.Angle(member.StartAngle.Value + member.SweepAngle!.Value);
                break;
            case Ellipse ellipse:
                EllipseSpec specification = member.Ellipse!;
                // The ellipse is first set as a full ellipse, from 0 to Tau, on Z = 0 with a +Z
                // normal, so it is valid before any partial parameters are applied.
                ellipse.Set(new Point3d(specification.Center.X, specification.Center.Y, 0), Vector3d.ZAxis, new Vector3d(specification.MajorAxis.X, specification.MajorAxis.Y, 0), specification.RadiusRatio, 0, Math.Tau);
                // Exact comparison: a closed ellipse arrives with a sweep of exactly Math.Tau and
                // keeps the full parameter range.
                if (specification.SweepParameter != Math.Tau)
                {
                    CadEllipseCreator.SetParameter(ellipse, "set_StartParam", specification.StartParameter);
                    double end = specification.StartParameter + specification.SweepParameter;
                    // The end parameter is wrapped once, e.g. start 5 and sweep 3 give 8, which
                    // exceeds 2π (about 6.283), so 1.717 is set.
                    CadEllipseCreator.SetParameter(ellipse, "set_EndParam", end > Math.Tau ? end - Math.Tau : end);
                }
                break;
            case Spline spline:
                // The temporary spline is only a source of NURBS data and is disposed when the
                // block ends.
                using (Spline source = CadSplineCreator.Create(member.Spline!))
                {
                    var data = source.NurbsData;
                    using var controlPoints = data.GetControlPoints();
                    cancel();
                    spline.NurbsData = data;
                }
                break;
            case Polyline polyline:
                PolylineShape shape = member.Polyline!;
                // Extra vertices are removed from the end, so the indexes of the remaining
                // vertices stay valid. For example, 5 existing and 3 requested removes indexes 4
                // and 3.
                while (polyline.NumberOfVertices > shape.Vertices.Length)
                {
                    cancel();
                    polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
                }
                // Missing vertices are appended at the current end with their requested values;
                // the loop below rewrites every vertex anyway.
                while (polyline.NumberOfVertices < shape.Vertices.Length)
                {
                    cancel();
                    int index = polyline.NumberOfVertices;
                    PolylineShapeVertex appended = shape.Vertices[index];
                    polyline.AddVertexAt(index, new Point2d(appended.Position.X, appended.Position.Y), appended.Bulge, appended.StartWidth, appended.EndWidth);
                }
                for (int index = 0; index < shape.Vertices.Length; ++index)
                {
                    cancel();
                    PolylineShapeVertex v = shape.Vertices[index];
                    polyline.SetPointAt(index, new Point2d(v.Position.X, v.Position.Y));
                    polyline.SetBulgeAt(index, v.Bulge);
                    polyline.SetStartWidthAt(index, v.StartWidth);
                    polyline.SetEndWidthAt(index, v.EndWidth);
                }
                // Closure is set after all vertices are in place.
                polyline.Closed = shape.Closed;
                break;
            default:
                throw new DomainException("UNSUPPORTED_BLOCK_MEMBER", "This definition member has no direct native geometry setter.");
        }
    }

    /// <summary>
    /// Throws unless the before and after comparison snapshots are identical. On a difference it
    /// reports each top-level section with an equal flag and the SHA-256 hashes of both sides,
    /// along with the stage and the edited handles. The differing sections are thus named without
    /// the snapshots being copied into the error.
    /// </summary>
    static void Retained(JsonElement before, JsonElement after, SetBlockDefinitionGeometry388 edit, string stage, Action cancel)
    {
        static string Hash(JsonElement value) => Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));
        if (Same(before, after))
            return;
        var differences = new List<object>();
        foreach (JsonProperty pair in before.EnumerateObject())
        {
            cancel();
            bool present = after.TryGetProperty(pair.Name, out JsonElement value);
            differences.Add(new { section = pair.Name, equal = present && Same(pair.Value, value), before_hash = Hash(pair.Value), after_hash = present ? Hash(value) : null });
        }

        throw new DomainException("NATIVE_BLOCK_GEOMETRY_MISMATCH", "Shared geometry changed retained native member/owner/placement/attribute/source observations.", false, new { definition = edit.DefinitionHandle, stage, edited_members = edit.Members.Select(e => e.Handle).ToArray(), differences = differences.ToArray() });
    }

    /// <summary>
    /// Performs the edit in a fixed order inside one transaction: resolve and token check, build
    /// and size-check the preview, set each member, mark insertions, read back, commit, then read
    /// back again in a new transaction. The native flag switches failure reporting from an ordinary
    /// error to WRITE_OUTCOME_UNKNOWN once setters start. The warnings say undo or rollback is not
    /// guaranteed.
    /// </summary>
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Transaction? transaction = null;
        var native = false;
        var postCommit = false;
        // The stage name is carried into error details and into Retained failures to show where
        // the run stopped.
        var stage = "resolve";
        try
        {
            Database db = state.Document.Database;
            var edit = (SetBlockDefinitionGeometry388)args.Operations[0];
            transaction = db.TransactionManager.StartTransaction();
            State definition = Resolve(args, state, transaction, job.CheckCancellation);
            var requested = edit.Members.Select(e => CadStructureWriter.Find(db, e.Handle)).ToHashSet();
            // The comparison baseline comes from the token-verified snapshot that Resolve just
            // captured.
            JsonElement before = Invariants(definition, edit);
            // The change list names each edited member with its request index, followed by every
            // affected insertion with index 0.
            var changes = edit.Members.Select((e, i) => new StructureChild(new(args.BridgeId, args.DocumentId, e.Handle), e.Type, i, null))
                .Concat(definition.References.Select(id => new StructureChild(new(args.BridgeId, args.DocumentId, Id(id)!), "block_reference", 0, null))).ToArray();
            var preview = new ModifiedStructure(args.OperationId, "committed", false, [new StructureChange(0, edit.Operation, new(args.BridgeId, args.DocumentId, edit.DefinitionHandle), "block_definition", definition.Name, false, changes)], "not_guaranteed");
            // Size is checked before any native write, so a failure here is still reported as
            // not_started.
            SerializedCapacity357.Check(preview, 237568, job.CheckCancellation);
            job.CheckCancellation();
            stage = "native_member_setters";
            native = true;
            log.Write(job.Operation, job.OriginalRequestId, "block_definition_geometry_started", 0, null, job.OperationId);
            foreach (BlockMemberGeometry388 member in edit.Members)
            {
                job.CheckCancellation();
                var active = (Entity)transaction.GetObject(CadStructureWriter.Find(db, member.Handle), OpenMode.ForWrite);
                SetGeometry(active, member, job.CheckCancellation);
                // Each edited member is marked graphically modified after its setter runs.
                active.RecordGraphicsModified(true);
            }

            stage = "native_graphics_notification";
            // Every insertion found by Capture is also opened for write and marked graphically
            // modified.
            foreach (ObjectId reference in definition.References)
            {
                job.CheckCancellation();
                ((Entity)transaction.GetObject(reference, OpenMode.ForWrite)).RecordGraphicsModified(true);
            }

            stage = "native_readback";
            // First readback runs inside the open transaction. A mismatch throws, and the catch
            // block disposes the transaction without committing it.
            Requested(edit, db, transaction, job.CheckCancellation);
            // Capture is repeated with the same requested set, so its checks and its metadata
            // rules match those used in Resolve.
            Retained(before, Invariants(Capture(definition.Definition, requested, db, transaction, job.CheckCancellation, writable: true), edit), edit, stage, job.CheckCancellation);
            job.CheckCancellation();
            stage = "commit";
            // BeginCommit is reported to the job before the native commit, and postCommit is set
            // so error details show that commit had begun.
            job.BeginCommit();
            postCommit = true;
            transaction.Commit();
            transaction.Dispose();
            // Cleared so the catch block does not dispose the committed transaction a second time.
            transaction = null;
            stage = "postcommit_readback";
            // Second readback in a fresh transaction confirms what was committed; a failure here
            // reaches the catch block with native already true.
            using (var verify = db.TransactionManager.StartTransaction())
            {
                Requested(edit, db, verify, job.CheckCancellation);
                Retained(before, Invariants(Capture(definition.Definition, requested, db, verify, job.CheckCancellation, writable: true), edit), edit, stage, job.CheckCancellation);
            }
            var result = Result.Ok(job.OriginalRequestId, preview, context, [Warning, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]);
            job.RecordCommit(result);
            return result;
        }
        catch (Exception fault)
        {
            // If the job already holds a committed result, that result is returned instead of an
            // error.
            Result? committed = job.CommittedResult;
            if (committed is not null)
                return committed;
            Exception? disposeFault = null;
            // A failure while disposing is recorded as cleanup_fault rather than thrown, so the
            // original error is still the one reported.
            try
            {
                transaction?.Dispose();
            }
            catch (Exception cleanup)
            {
                disposeFault = cleanup;
            }
            // Domain errors keep their code, cancellation becomes CANCELLED and anything else
            // becomes BLOCK_GEOMETRY_FAILED; this code goes into the details in every case.
            string errorCode = fault is DomainException domain ? domain.Error.code : fault is OperationCanceledException ? "CANCELLED" : "BLOCK_GEOMETRY_FAILED";
            // Once native work began, the public code is WRITE_OUTCOME_UNKNOWN with status
            // unknown; before that, the specific code, message and not_started are returned.
            return job.Error(native ? "WRITE_OUTCOME_UNKNOWN" : errorCode, native ? "Native shared block geometry started but the complete outcome is unverified; refresh the definition and its actual insertions before further dependent writes." : fault.Message, native ? "unknown" : "not_started", context, new { code = errorCode, stage, native_or_postcommit_mutation_started = postCommit, reason = Reason(fault), details = (fault as DomainException)?.Error.details, cleanup_fault = disposeFault?.GetType().Name }) with { warnings = [Warning, "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }

    /// <summary>
    /// Snapshot result: definition id, name, affected insertion ids sorted by handle, and the JSON
    /// value. Token hashes only Value.
    /// </summary>
    internal sealed record State(ObjectId Definition, string Name, ObjectId[] References, JsonElement Value);
}
