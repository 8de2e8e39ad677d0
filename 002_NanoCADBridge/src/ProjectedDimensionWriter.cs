/*
 * Creates nanoCAD dimensions that stay associated with straight, circular and arc primitives of
 * drawing views, on a Paper sheet or in Model space. Resolve validates every requested spec inside
 * a read transaction and turns it into a Binding: the projected points, the view scale and native
 * view anchors whose evaluated points have been checked against the SDK geometry. Prepare builds
 * one detached Multicad dimension per binding and reads back its points and scale. Execute then
 * starts an undo point, inserts each dimension into the view's document and makes it associative,
 * and VerifyResident checks the appended DWG entity's type, geometry, measurement, reactors and,
 * for some kinds, its stored anchors. Preflight runs Resolve alone, and any failure after the undo
 * point starts is reported as an unknown outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Dimensions;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using NativeModelHistory = NanoCADBridge.NativeModelHistory421;
using PaperScope = NanoCADBridge.PaperDrawingViewScope356;

namespace NanoCADBridge;

internal static class ProjectedDimensionWriter
{
    /// <summary>
    /// The seven projected spec types. Handles accepts a request if any entity is one of them,
    /// while Resolve later rejects the request unless all of them are.
    /// </summary>
    private static bool IsProjectedDimension(EntitySpec item) => item is ProjectedAlignedDimensionSpec or ProjectedCircleCentersSpec or ProjectedDiametricDimensionSpec or ProjectedRadialDimensionSpec or ProjectedArcLengthDimensionSpec or ProjectedAngularDimensionSpec or ProjectedCornerDimensionSpec;
    internal static bool Handles(CreateArguments args) => args.Entities.Any(IsProjectedDimension);
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells the compiler that the condition is true after the
    /// call returns, so values checked through Need, such as view after the ownership test, need no
    /// later null checks.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool condition, string code, string message) { if (!condition) throw new DomainException(code, message); }
    /// <summary>
    /// Converts Teigha points to Multicad points and back component by component, because the SDK
    /// anchors use Teigha geometry while the Multicad dimension setters use Multicad geometry.
    /// </summary>
    private static Point3d Native(Teigha.Geometry.Point3d point) => new(point.X, point.Y, point.Z);
    private static Teigha.Geometry.Point3d Point(Point3d point) => new(point.X, point.Y, point.Z);
    /// <summary>
    /// Read-back comparisons use an absolute tolerance of 1e-7 drawing units. This is the same
    /// tolerance that VerifyResident applies to resident dimensions.
    /// </summary>
    private static bool Same(Point3d point, Teigha.Geometry.Point3d expected) => Point(point).DistanceTo(expected) <= 1e-7;
    /// <summary>
    /// Drops Z. The corner geometry solver works only in the XY plane, and the callers require the
    /// line endpoints to have Z equal to 0 before calling it.
    /// </summary>
    private static Point2 Planar(Teigha.Geometry.Point3d point) => new(point.X, point.Y);

    /// <summary>
    /// Holds the geometry of one dimension in view coordinates. Kind selects the dimension class in
    /// Prepare. Center holds the circle center, or the corner vertex for two-line angles. Interior
    /// routes Anchors to the circular-arc loader. Sweep is measured in radians. ObservedParameters
    /// supplies the arc's start and end parameters, or a NaN pair for a full circle.
    /// </summary>
    private sealed record Projection(
        McObjectId ViewId,
        int Marker,
        Teigha.Geometry.Point3d First,
        Teigha.Geometry.Point3d Second,
        Teigha.Geometry.Point3d? Center = null,
        string Kind = "aligned",
        Teigha.Geometry.Point3d? Interior = null,
        double Sweep = 0,
        double[]? ObservedParameters = null);

    /// <summary>
    /// Chooses one of three native anchor loaders. If Interior is set, it uses the circular-arc
    /// loader with three points plus the observed parameters. If Center is not set, it uses the
    /// straight-primitive loader with the two endpoints. Otherwise it uses the diameter loader. The
    /// call returns a status code and fills the two parameter slots and two data slots that are
    /// read afterwards.
    /// </summary>
    private static McGeomParam[] Anchors(Projection projection, McDocument owner)
    {
        // Slot 0 belongs to First and slot 1 belongs to Second, and the verification loop below
        // relies on that order.
        var parameters = new double[2];
        var data = new long[2];
        var result = projection.Interior is { } middle
            ? NativeModelHistory.LoadProjectedCircularArcAnchors()(
                owner.ID.ToString(), projection.ViewId.ToString(), projection.Marker,
                [projection.First.X, projection.First.Y, projection.First.Z,
                    projection.Second.X, projection.Second.Y, projection.Second.Z,
                    middle.X, middle.Y, middle.Z],
                projection.ObservedParameters ?? [double.NaN, double.NaN],
                parameters, data)
            : projection.Center is null
                ? NativeModelHistory.LoadProjectedDimensionAnchors()(
                    owner.ID.ToString(), projection.ViewId.ToString(), projection.Marker,
                    [projection.First.X, projection.First.Y, projection.First.Z,
                        projection.Second.X, projection.Second.Y, projection.Second.Z],
                    parameters, data)
                : NativeModelHistory.LoadProjectedDiameterAnchors()(
                    owner.ID.ToString(), projection.ViewId.ToString(), projection.Marker,
                    [projection.First.X, projection.First.Y, projection.First.Z,
                        projection.Second.X, projection.Second.Y, projection.Second.Z],
                    parameters, data);
        // Any nonzero status is reported as an unsigned eight-digit hex value, so a result of -1
        // prints as 0xFFFFFFFF.
        Need(result == 0,
            "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE",
            $"The SDK did not verify both native anchors on the selected view primitive (HRESULT 0x{unchecked((uint)result):X8}).");
        var anchors = new McGeomParam[2];
        // Each anchor is rebuilt on the view's id and marker from its slot, then evaluated. Slot 0
        // must land on First and slot 1 on Second within 1e-7, so a wrong parameter fails here,
        // before any dimension is created.
        for (var index = 0; index < anchors.Length; index++)
        {
            var param = new McGeomParam { ID = projection.ViewId, GSMarker = projection.Marker, Param = parameters[index], Data = data[index] };
            Point3d calculate = default;
            Need(param.CalculatePoint(ref calculate) && Same(calculate, index == 0 ? projection.First : projection.Second), "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The managed native anchor did not preserve the SDK point.");
            anchors[index] = param;
        }
        return anchors;
    }
    /// <summary>
    /// Builds a single anchor at a circle center. It first tries the diameter loader with the
    /// center passed as both chord points. If that fails, it tries again with the circular-arc
    /// loader, seeded with the center twice, the rim point and the reader's center parameter in
    /// both slots. An error reports both status codes only when both routes fail.
    /// </summary>
    private static McGeomParam CenterAnchor(DrawingViewsReader.ProjectedCenter circle, McDocument owner)
    {
        var values = new[] { circle.Center.X, circle.Center.Y, circle.Center.Z, circle.Center.X, circle.Center.Y, circle.Center.Z };
        var parameters = new double[2];
        var data = new long[2];
        var ownerIdentifier = owner.ID.ToString();
        var viewIdentifier = circle.ViewId.ToString();
        var result = NativeModelHistory.LoadProjectedDiameterAnchors()(
            ownerIdentifier,
            viewIdentifier,
            circle.Marker,
            values,
            parameters,
            data);
        if (result != 0)
        {
            var seeded = NativeModelHistory.LoadProjectedCircularArcAnchors()(
                ownerIdentifier,
                viewIdentifier,
                circle.Marker,
                [
                    values[0],
                    values[1],
                    values[2],
                    values[3],
                    values[4],
                    values[5],
                    circle.Rim.X,
                    circle.Rim.Y,
                    circle.Rim.Z
                ],
                [circle.CenterParameter, circle.CenterParameter],
                parameters,
                data);
            Need(seeded == 0, "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE",
                $"The SDK did not resolve the center of original circle marker {circle.Marker} (direct 0x{unchecked((uint)result):X8}, seeded 0x{unchecked((uint)seeded):X8}).");
        }
        // Only slot 0 is used. The check below also requires both slots to be identical and
        // finite, which means the loader produced one unambiguous parameter, and requires that
        // parameter to evaluate back to the center.
        var anchor = new McGeomParam { ID = circle.ViewId, GSMarker = circle.Marker, Param = parameters[0], Data = data[0] };
        Point3d calculated = default;
        Need(double.IsFinite(parameters[0]) && parameters[0] == parameters[1] && data[0] == data[1]
            && anchor.CalculatePoint(ref calculated) && Same(calculated, circle.Center),
            "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The original view reference did not reproduce the selected circle center.");
        return anchor;
    }

    /// <summary>
    /// Holds everything Prepare, VerifyResident and Execute need for one spec. ViewScaleDenominator
    /// comes from the view's DScale. Anchors has three entries for a two-line corner angle and two
    /// for every other kind. IsSection is true when the view has a section id.
    /// </summary>
    private sealed record Binding(Projection Projection, Teigha.Geometry.Point3d Placement, string LayerName, McDocument Owner, ObjectId Space, ObjectId Layer, double ViewScaleDenominator, McGeomParam[] Anchors, bool IsSection);

    /// <summary>
    /// Mixed groups are rejected before any lookup. For a Paper target, the write space and the
    /// sheet's McDocument come from the paper scope, and for any other target they come from the
    /// model document. The layer table is opened once and shared by all specs, and cancel is polled
    /// once per spec.
    /// </summary>
    private static Binding[] Resolve(CreateArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.Entities.All(IsProjectedDimension), "OUT_OF_SCOPE", "Create projected dimensions as their own group in the active drawing space.");
        var database = state.Document.Database;
        var paper = args.TargetSpace == "paper";
        ObjectId space = paper ? CadBlockSpace.RequireWriteSpace(database, tx, "paper", cancel) : CadWriteSpace.Resolve(database, tx, args.TargetSpace);
        McDocument owner = paper ? PaperScope.RequireSheet(CadDrawingViewEditState.Context(state), space) : ModelExtrusionFactory.ModelDocument();
        var layers = (LayerTable)tx.GetObject(database.LayerTableId, OpenMode.ForRead);
        return [.. args.Entities.Select(spec =>
        {
            cancel();
            // Every projected spec carries a view handle and a dimension-line point. Any other
            // spec type cannot reach this switch once the All check above has passed.
            var (handle, placement) = spec switch
            {
                ProjectedCircleCentersSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedAlignedDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedDiametricDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedRadialDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedArcLengthDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedAngularDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                ProjectedCornerDimensionSpec value => (value.ViewHandle, value.DimLinePoint),
                _ => throw new DomainException("OUT_OF_SCOPE", "Expected a projected dimension.")
            };
            var viewId = CadStructureWriter.Find(database, handle);
            var view = tx.GetObject(viewId, OpenMode.ForRead) as Teigha.DatabaseServices.Entity;
            // The view must be owned by the same block that will receive the dimension. This keeps
            // the view and the new dimension in one space.
            Need(view is not null && view.OwnerId == space, "OUT_OF_SCOPE", "Select a view in the active target space.");
            // Z is forced to 0, so all later off-line and outside-circle tests work in the XY
            // plane of the view space.
            var dimensionLine = new Teigha.Geometry.Point3d(placement.X, placement.Y, 0);
            // Only the circle-centers and corner branches build their own anchors. Every other
            // branch leaves this null, and Anchors(projection) is used when the Binding is built.
            McGeomParam[]? safeAnchors = null;
            Projection projection;
            if (spec is ProjectedCircleCentersSpec centers)
            {
                Need(paper, "OUT_OF_SCOPE", "Projected circle centers require the active Paper sheet.");
                var first = DrawingViewsReader.ResolveProjectedCenter(view, state, tx, args.BridgeId, centers.FirstMarker, cancel);
                var second = DrawingViewsReader.ResolveProjectedCenter(view, state, tx, args.BridgeId, centers.SecondMarker, cancel);
                // Both markers must come from the same native projection and must be different
                // circles, otherwise the dimension would have no length or would span two views.
                Need(first.ViewId == second.ViewId && first.Marker != second.Marker, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "Select two different current circle markers on the same native projection.");
                var axis = second.Center - first.Center;
                // The cross-product magnitude divided by the axis length is the perpendicular
                // distance of the dimension-line point from the line through both centers. For
                // centers (0,0) and (10,0), a point at (5,0.0005) is 0.0005 away and is rejected,
                // while (5,2) passes.
                Need(axis.Length > 1e-7 && axis.CrossProduct(dimensionLine - first.Center).Length / axis.Length >= 1e-3, "INVALID_GEOMETRY", "Select separated centers and put the dimension line off their common axis.");
                NativeModelHistory.LoadProjectedDimensionAssociation();
                // Each center gets its own anchor from CenterAnchor, so the two anchors may come
                // from different loader routes.
                safeAnchors = [CenterAnchor(first, owner), CenterAnchor(second, owner)];
                // aligned_centers becomes a linear dimension in Prepare. It is always measured at
                // the view scale and has its stored anchors checked in VerifyResident.
                projection = new Projection(first.ViewId, first.Marker, first.Center, second.Center,
                    Kind: "aligned_centers");
            }
            else if (spec is ProjectedAlignedDimensionSpec aligned)
            {
                var line = DrawingViewsReader.ResolveProjectedLine(view, state, tx, args.BridgeId, aligned.LineIndex, cancel, paper);
                var direction = line.End - line.Start;
                // The line must lie in the XY plane and have nonzero length, and the placement
                // must be at least 0.001 from the infinite line through its endpoints, using the
                // same distance formula as the centers branch.
                Need(line.Start.Z == 0 && line.End.Z == 0 && direction.Length > 1e-7 && direction.CrossProduct(dimensionLine - line.Start).Length / direction.Length >= 1e-3, "INVALID_GEOMETRY", "Select a nonzero XY view line and put the dimension line off its endpoints.");
                projection = new Projection(line.ViewId, line.Marker, line.Start, line.End);
            }
            else if (spec is ProjectedCornerDimensionSpec corner)
            {
                Need(paper, "OUT_OF_SCOPE", "Projected angular dimensions require an active Paper sheet.");
                var firstLine = DrawingViewsReader.ResolveProjectedLine(view, state, tx, args.BridgeId, corner.FirstLineIndex, cancel, false);
                var secondLine = DrawingViewsReader.ResolveProjectedLine(view, state, tx, args.BridgeId, corner.SecondLineIndex, cancel, false);
                Need(firstLine.ViewId == secondLine.ViewId && firstLine.Marker != secondLine.Marker && firstLine.Start.Z == 0 && firstLine.End.Z == 0 && secondLine.Start.Z == 0 && secondLine.End.Z == 0, "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "Select two distinct visible straight primitives on the same XY projection.");
                // The corner solver returns which endpoint of each line is the shared vertex (0
                // for Start, 1 for End), whether the two rays must be swapped, and the sweep of
                // the sector chosen by the placement point.
                var corner2 = NanoCAD.Contracts.ProjectedCornerGeometry.Resolve(
                    Planar(firstLine.Start), Planar(firstLine.End),
                    Planar(secondLine.Start), Planar(secondLine.End), placement);
                // The Anchors arrays follow slot order, so index 0 is Start and index 1 is End. An
                // index of 1 minus the vertex index therefore picks the ray's far endpoint. For
                // example, FirstVertex 1 makes firstLine.End the vertex and firstAnchors[0] the
                // ray anchor.
                var firstAnchors = Anchors(new Projection(firstLine.ViewId, firstLine.Marker, firstLine.Start, firstLine.End), owner);
                var secondAnchors = Anchors(new Projection(secondLine.ViewId, secondLine.Marker, secondLine.Start, secondLine.End), owner);
                NativeModelHistory.LoadProjectedDimensionAssociation();
                var firstAngleRay = corner2.FirstVertex == 0 ? firstLine.End : firstLine.Start;
                var secondAngleRay = corner2.SecondVertex == 0 ? secondLine.End : secondLine.Start;
                var native = corner2.FirstVertex == 0 ? firstLine.Start : firstLine.End;
                var firstNative = firstAnchors[1 - corner2.FirstVertex];
                var secondNative = secondAnchors[1 - corner2.SecondVertex];
                // The anchor order is ray one, ray two, vertex, with the rays swapped together
                // with First and Second when ReverseRays is set. The vertex anchor always comes
                // from the first line.
                var parameters = corner2.ReverseRays
                    ? new[] { secondNative, firstNative, firstAnchors[corner2.FirstVertex] }
                    : new[] { firstNative, secondNative, firstAnchors[corner2.FirstVertex] };
                safeAnchors = parameters;
                // The vertex becomes Center with Z forced to 0. The later read-backs compare
                // against this point and against the ray endpoints in the same order as the
                // anchors.
                projection = new Projection(firstLine.ViewId, firstLine.Marker,
                    corner2.ReverseRays ? secondAngleRay : firstAngleRay,
                    corner2.ReverseRays ? firstAngleRay : secondAngleRay,
                    new Teigha.Geometry.Point3d(native.X, native.Y, 0), "angular",
                    Sweep: corner2.Sweep);
            }
            else if (spec is ProjectedDiametricDimensionSpec diameter)
            {
                Need(paper, "OUT_OF_SCOPE", "Projected diameter dimensions require an active paper sheet.");
                var circle = DrawingViewsReader.ResolveProjectedCircle(view, state, tx, args.BridgeId, diameter.ArcIndex, cancel);
                var radial = new Teigha.Geometry.Vector3d(dimensionLine.X - circle.Center.X, dimensionLine.Y - circle.Center.Y, 0);
                // The placement must be at least 0.001 outside the circle. The chord then runs
                // through the center along the placement direction.
                Need(radial.Length >= circle.Radius + 0.001, "INVALID_GEOMETRY", "Put dimline_point outside the selected projected circle.");
                // With center (0,0), radius 5 and placement (10,0), direction is (5,0), so First
                // is (5,0) and Second is (-5,0). Center is set and Interior is left null, so
                // Anchors uses the diameter loader.
                var direction = radial.GetNormal() * circle.Radius;
                projection = new Projection(
                    circle.ViewId,
                    circle.Marker,
                    circle.Center + direction,
                    circle.Center - direction,
                    circle.Center,
                    "diametric");
            }
            else
            {
                Need(paper, "OUT_OF_SCOPE", "Projected circular dimensions require an active paper sheet.");
                int requestedArc;
                string? locusKind;
                if (spec is ProjectedRadialDimensionSpec radialSpec)
                { requestedArc = radialSpec.ArcIndex; locusKind = "radial"; }
                else if (spec is ProjectedArcLengthDimensionSpec length)
                { requestedArc = length.ArcIndex; locusKind = "arc_length"; }
                else if (spec is ProjectedAngularDimensionSpec angular)
                { requestedArc = angular.ArcIndex; locusKind = "angular"; }
                else throw new DomainException("OUT_OF_SCOPE", "Expected a projected circular dimension.");
                // The three circular kinds share this branch and differ only in locusKind, which
                // becomes the Projection Kind and selects the dimension class in Prepare.
                var circle = DrawingViewsReader.ResolveProjectedCircularArc(view, state, tx, args.BridgeId, requestedArc, cancel);
                var radial = dimensionLine - circle.Center;
                Need(radial.Length >= circle.Radius + 0.001, "INVALID_GEOMETRY", "Put dimline_point outside the selected circular projection.");
                var start = circle.Start;
                var end = circle.End;
                // For a full circle only a radius is allowed. Its endpoints are replaced by the
                // two opposite points of the circle along the placement direction, as in the
                // diameter branch.
                if (circle.FullCircle)
                {
                    Need(locusKind == "radial", "INVALID_GEOMETRY", "Arc length and angular dimensions require a finite non-full projected arc.");
                    var point = radial.GetNormal() * circle.Radius;
                    start = circle.Center + point;
                    end = circle.Center - point;
                }
                else if (locusKind != "radial")
                {
                    var startAngle = Math.Atan2(start.Y - circle.Center.Y, start.X - circle.Center.X);
                    var selectedAngle = Math.Atan2(radial.Y, radial.X) - startAngle;
                    if (selectedAngle < 0) selectedAngle += Math.PI * 2;
                    Need(selectedAngle > 1e-6 && selectedAngle < circle.Sweep - 1e-6, "INVALID_GEOMETRY", "Put dimline_point strictly inside the selected counterclockwise arc sector.");
                }
                // Midpoint is passed as Interior, so Anchors uses the circular-arc loader. A full
                // circle passes NaN parameters, and a finite arc passes its observed start and end
                // parameters.
                projection = new Projection(
                    circle.ViewId,
                    circle.Marker,
                    start,
                    end,
                    circle.Center,
                    locusKind!,
                    circle.Midpoint,
                    circle.Sweep,
                    circle.FullCircle
                        ? [double.NaN, double.NaN]
                        : [circle.StartParameter, circle.EndParameter]);
            }
            var projectedView = projection.ViewId.GetObjectOfType<DrawingView>();
            // The view must belong to the owner document, update automatically and have a design
            // scale of 1. Its DScale must be finite and positive on Paper, and exactly 1 in Model
            // space. That DScale becomes the measurement multiplier used by Prepare.
            Need(projectedView is not null && projectedView.DbEntity.DocumentID == owner.ID && projectedView.DbEntity.Document?.ID == owner.ID && projectedView.EnableAutoUpdate && projectedView.DbEntity.Scale == 1 && double.IsFinite(projectedView.DbEntity.DScale) && projectedView.DbEntity.DScale > 0 && (paper || projectedView.DbEntity.DScale == 1),
                "OUT_OF_SCOPE", "Use a local Paper drawing view with a positive drawing-scale denominator and design scale 1, or a unit-scale Model view.");
            Need(layers.Has(spec.Layer), "LAYER_UNAVAILABLE", "The requested dimension layer is unavailable.");
            var layer = (LayerTableRecord)tx.GetObject(layers[spec.Layer], OpenMode.ForRead);
            // Dimensions are written only to layers that are local, visible, unlocked and not
            // frozen.
            Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "Use a local visible writable dimension layer.");
            return new Binding(
                projection,
                dimensionLine,
                spec.Layer,
                owner,
                space,
                layer.ObjectId,
                projectedView.DbEntity.DScale,
                safeAnchors ?? Anchors(projection, owner),
                !projectedView.SectionID.IsNull);
        })];
    }

    /// <summary>
    /// Runs the full validation in the caller's transaction and discards the bindings, so a request
    /// can be rejected without any native write.
    /// </summary>
    internal static void Preflight(CreateArguments args, DocumentState state, Transaction tx, Action cancel) => Resolve(args, state, tx, cancel);

    /// <summary>
    /// Builds a detached dimension. The class is chosen from Kind, and aligned and aligned_centers
    /// fall through to a linear dimension. Every dimension is then checked against the scale rule
    /// and placed on the requested layer.
    /// </summary>
    private static McDimension Prepare(Binding binding)
    {
        var projection = binding.Projection;
        McDimension dimension = projection.Kind switch
        {
            "diametric" => new McDiametralDimension(),
            "radial" => new McRadialDimension(),
            "arc_length" => new McArcDimension(),
            "angular" => new McAngularDimension(),
            _ => new McLinearDimension()
        };
        // A zero handle means the object is not yet in the DWG. A document must be absent or be
        // the owner document.
        Need(dimension.ID.Handle == 0 && (dimension.DbEntity.Document is null || dimension.DbEntity.DocumentID == binding.Owner.ID), "OBJECT_IDENTITY_MISMATCH", "The native dimension must be detached before creation.");
        // Sets the center, both chord ends, the diameter symbol, the scale and the text position,
        // then reads all of them back, so a setter that silently ignores a value fails before
        // insertion.
        if (dimension is McDiametralDimension diameter && projection.Center is { } center)
        {
            diameter.Center = Native(center);
            Need(diameter.SetPosition(0, Native(projection.First)).IsSuccess && diameter.SetPosition(1, Native(projection.Second)).IsSuccess,
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native diameter did not accept both chord positions.");
            diameter.Symbol = McDimensionSymbol.Diameter;
            diameter.DimensionScale = binding.ViewScaleDenominator;
            diameter.TextPosition = Native(binding.Placement);
            Need(diameter.Symbol == McDimensionSymbol.Diameter && diameter.DimensionScale == binding.ViewScaleDenominator && Same(diameter.Center, center) && Same(diameter.GetPosition(0), projection.First) && Same(diameter.GetPosition(1), projection.Second),
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native diameter did not retain its two chord points and native measurement scale.");
            Need(!diameter.IsTextPositionDefault && Same(diameter.TextPosition, binding.Placement),
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native diameter did not retain the requested text position.");
        }
        else if (dimension is McRadialDimension radial && projection.Center is { } radialCenter)
        {
            // A radius is read back only for its center and chord point. Its scale is checked
            // later through VerifyPhysicalMeasurement when the scale is not 1.
            radial.Center = Native(radialCenter);
            radial.Position = Native(projection.First);
            radial.DimensionScale = binding.ViewScaleDenominator;
            radial.TextPosition = Native(binding.Placement);
            Need(Same(radial.Center, radialCenter) && Same(radial.Position, projection.First),
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native radius did not retain its center and chord point.");
        }
        else if (dimension is McArcDimension length && projection.Center is { } arcCenter)
        {
            // An arc length is checked here only through the SetPosition results. Its endpoints
            // and measurement are verified after insertion.
            length.Center = Native(arcCenter);
            Need(length.SetPosition(0, Native(projection.First)).IsSuccess && length.SetPosition(1, Native(projection.Second)).IsSuccess,
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native arc length did not accept its endpoints.");
            length.DimensionScale = binding.ViewScaleDenominator;
            length.LinePosition = Native(binding.Placement);
            length.TextPosition = Native(binding.Placement);
        }
        else if (dimension is McAngularDimension angle && projection.Center is { } vertex)
        {
            angle.Center = Native(vertex);
            Need(angle.SetPosition(0, Native(projection.First)).IsSuccess
                    && angle.SetPosition(1, Native(projection.Second)).IsSuccess,
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native angle did not accept its arc endpoint rays.");
            // The angle keeps scale 1 because an angle does not depend on drawing scale, and
            // VerifyPhysicalMeasurement skips the angular kind.
            angle.DimensionScale = 1;
            angle.LinePosition = Native(binding.Placement);
            angle.TextPosition = Native(binding.Placement);
            // The full read-back runs only for section views and for three-anchor corner angles.
            if (binding.IsSection || binding.Anchors.Length == 3)
                Need(Same(angle.Center, vertex) && Same(angle.GetPosition(0), projection.First)
                        && Same(angle.GetPosition(1), projection.Second) && Same(angle.LinePosition, binding.Placement),
                    "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached angular dimension did not retain the two projected rays, vertex and selected sector.");
        }
        else
        {
            var linear = (McLinearDimension)dimension;
            linear.Type = McLinearDimensionType.Aligned;
            Need(linear.SetPosition(0, Native(projection.First)).IsSuccess && linear.SetPosition(1, Native(projection.Second)).IsSuccess && Same(linear.GetPosition(0), projection.First) && Same(linear.GetPosition(1), projection.Second),
                "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The detached native aligned dimension did not retain the selected endpoints.");
            // The scale is set only when it differs from 1 or the kind is aligned_centers, which
            // is the same condition under which VerifyPhysicalMeasurement checks it.
            if (binding.ViewScaleDenominator != 1 || projection.Kind == "aligned_centers")
                linear.DimensionScale = binding.ViewScaleDenominator;
            // The direction is the unit vector from First to Second, so the aligned dimension
            // measures along the selected line or the axis through the two centers.
            var unit = (projection.Second - projection.First).GetNormal();
            linear.Direction = new Vector3d(unit.X, unit.Y, unit.Z);
            linear.LinePosition = Native(binding.Placement);
        }
        VerifyPhysicalMeasurement(dimension, binding);
        dimension.DbEntity.Layer = binding.LayerName;
        return dimension;
    }

    /// <summary>
    /// Compares the dimension's value with the on-view length times the view denominator. For
    /// example, a 20-unit diameter chord at 1:5 expects 100, and an arc of radius 10 with sweep π/2
    /// at 1:2 expects about 31.416. Angles are skipped, and so are unit-scale kinds other than
    /// aligned_centers.
    /// </summary>
    private static void VerifyPhysicalMeasurement(McDimension dimension, Binding binding)
    {
        if (binding.Projection.Kind == "angular" ||
            (binding.ViewScaleDenominator == 1 && binding.Projection.Kind != "aligned_centers"))
            return;
        var projection = binding.Projection;
        double expected = projection.Kind switch
        {
            "diametric" => projection.First.DistanceTo(projection.Second),
            "radial" => projection.First.DistanceTo(projection.Center!.Value),
            "arc_length" => projection.First.DistanceTo(projection.Center!.Value) * projection.Sweep,
            _ => projection.First.DistanceTo(projection.Second)
        };
        expected *= binding.ViewScaleDenominator;
        var actual = dimension.Value;
        Need(dimension.DimensionScale == binding.ViewScaleDenominator
                && ModelParameterDimensionBinding.NominalMatches(actual, expected),
            "NATIVE_DIMENSION_SCALE_MISMATCH",
            $"The native dimension's nominal measurement {actual} does not match the physical length {expected} at sheet scale 1:{binding.ViewScaleDenominator}.");
    }

    /// <summary>
    /// Matches one stored anchor row against an expected anchor. The row must not be null, and its
    /// source id, marker, parameter (compared exactly) and data (as an invariant-culture integer
    /// string) must all agree. Its evaluated point must have three coordinates within 1e-7 of the
    /// expected point.
    /// </summary>
    private static bool RowMatches(JsonElement row, McGeomParam expected, Teigha.Geometry.Point3d point)
    {
        var evaluated = row.GetProperty("evaluated_point_wcs");
        return !row.GetProperty("is_null").GetBoolean()
            && row.GetProperty("source_mc_id").GetString() == expected.ID.ToString()
            && row.GetProperty("gs_marker").GetInt32() == expected.GSMarker
            && row.GetProperty("parameter").ValueKind == JsonValueKind.Number
            && row.GetProperty("parameter").GetDouble() == expected.Param
            && row.GetProperty("data").GetString() == expected.Data.ToString(CultureInfo.InvariantCulture)
            && evaluated.ValueKind == JsonValueKind.Array
            && evaluated.GetArrayLength() == 3
            && new Teigha.Geometry.Point3d(evaluated[0].GetDouble(), evaluated[1].GetDouble(), evaluated[2].GetDouble()).DistanceTo(point) <= 1e-7;
    }

    /// <summary>
    /// Checks the entities appended by one insertion in a separate transaction that is never
    /// committed. Appended ids that are not dimensions are skipped. Every dimension must be the
    /// first one seen and must sit in the binding's space and layer, so a second appended dimension
    /// fails the resident.IsNull test.
    /// </summary>
    private static ObjectId VerifyResident(NativeOperationChanges changes, Binding binding, Database database, CreateArguments args, Action cancel)
    {
        using var tx = database.TransactionManager.StartTransaction();
        ObjectId resident = ObjectId.Null;
        // Identify only the change that Multicad appended, in the intended
        // document/layer, with native reactor state.
        foreach (var changedId in changes.Appended)
        {
            cancel();
            if (tx.GetObject(changedId, OpenMode.ForRead) is not Teigha.DatabaseServices.Dimension candidate)
                continue;
            using var adapter = CadNativeDimensionBinding357.Bind(candidate);
            candidate = (Teigha.DatabaseServices.Dimension)adapter.Value;
            Need(resident.IsNull && candidate.OwnerId == binding.Space && candidate.LayerId == binding.Layer, "OBJECT_IDENTITY_MISMATCH", "Expected exactly one new dimension in the selected drawing space and layer.");
            var projection = binding.Projection;
            // The endpoints may come back in either order, so both pairings are accepted.
            bool Endpoints(Teigha.Geometry.Point3d first, Teigha.Geometry.Point3d second)
                => ((first.DistanceTo(projection.First) <= 1e-7 && second.DistanceTo(projection.Second) <= 1e-7)
                    || (second.DistanceTo(projection.First) <= 1e-7 && first.DistanceTo(projection.Second) <= 1e-7));
            // A diameter must keep both chord points and the explicit text position. Its
            // measurement is compared with the unscaled chord length on the sheet.
            if (projection.Kind == "diametric")
            {
                Need(candidate is DiametricDimension, "OBJECT_IDENTITY_MISMATCH",
                    $"The native diameter route materialized {candidate.GetType().Name}.");
                var diameter = (DiametricDimension)candidate;
                Need(Endpoints(diameter.ChordPoint, diameter.FarChordPoint),
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident diameter did not retain the two opposite points of the projected circle.");
                Need(!diameter.UsingDefaultTextPosition && diameter.TextPosition.DistanceTo(binding.Placement) <= 1e-7,
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident diameter did not retain the requested text position.");
                var (measured, mismatch) = DimensionMeasurementReader.MeasureProjectedSheet(diameter, cancel);
                Need(measured is not null && Math.Abs(measured.Value - projection.First.DistanceTo(projection.Second)) <= 1e-7,
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", $"The resident diameter did not measure twice the projected circle radius ({mismatch ?? "value mismatch"}).");
            }
            else if (projection.Center is { } circleCenter)
            {
                // The radius is the distance from the first point to the center. For a corner
                // angle it is the length of the first ray, and it is not used there because the
                // expected value is the sweep.
                double radius = projection.First.DistanceTo(circleCenter);
                double expectedMeasurement;
                if (projection.Kind == "radial")
                {
                    Need(candidate is RadialDimension radial && radial.Center.DistanceTo(circleCenter) <= 1e-7 && Math.Abs(radial.ChordPoint.DistanceTo(circleCenter) - radius) <= 1e-7,
                        "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident radius did not retain the projected center and circular locus.");
                    var radialFrom = ((RadialDimension)candidate).ChordPoint - circleCenter;
                    // A full circle has no sector to respect, so this check applies only when the
                    // sweep is below 2π. The chord angle, wrapped from the arc start, may exceed
                    // the sweep by at most 1e-7.
                    if (projection.Sweep < Math.PI * 2 - 1e-8)
                    {
                        var dimensionAngle = Math.Atan2(radialFrom.Y, radialFrom.X);
                        var startAngle = Math.Atan2(projection.First.Y - circleCenter.Y, projection.First.X - circleCenter.X);
                        var selected = dimensionAngle - startAngle;
                        if (selected < 0) selected += Math.PI * 2;
                        Need(selected <= projection.Sweep + 1e-7, "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident radius chord is outside the selected finite arc.");
                    }
                    expectedMeasurement = radius;
                }
                else if (projection.Kind == "arc_length")
                {
                    // An arc length must not be partial, must keep the center and both arc
                    // endpoints, and is expected to measure radius times sweep in sheet units.
                    Need(candidate is ArcDimension arc && !arc.IsPartial && arc.CenterPoint.DistanceTo(circleCenter) <= 1e-7
                            && Endpoints(arc.XLine1Point, arc.XLine2Point),
                        "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident arc length did not retain the selected full finite arc.");
                    expectedMeasurement = radius * projection.Sweep;
                }
                else
                {
                    // An angle is accepted as either a three-point angle centered on the vertex,
                    // or a two-line angle whose lines both start at the vertex. In both cases the
                    // ray endpoints must match, and the expected measurement is the sweep in
                    // radians.
                    Need((candidate is Point3AngularDimension point3 && point3.CenterPoint.DistanceTo(circleCenter) <= 1e-7 && Endpoints(point3.XLine1Point, point3.XLine2Point))
                            || (candidate is LineAngularDimension2 line2 && line2.XLine1Start.DistanceTo(circleCenter) <= 1e-7 && line2.XLine2Start.DistanceTo(circleCenter) <= 1e-7 && Endpoints(line2.XLine1End, line2.XLine2End)),
                        "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident angle did not retain the projected arc center and endpoint rays.");
                    expectedMeasurement = projection.Sweep;
                }
                var (measured, mismatch) = DimensionMeasurementReader.MeasureProjectedSheet(candidate, cancel);
                Need(measured is not null && Math.Abs(measured.Value - expectedMeasurement) <= 1e-7, "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", $"The resident {projection.Kind} did not retain the selected measurement ({mismatch ?? "value mismatch"}).");
                Need(!candidate.UsingDefaultTextPosition && candidate.TextPosition.DistanceTo(binding.Placement) <= 1e-7,
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident circular dimension did not retain the requested text position.");
            }
            else
            {
                // Only rotated and aligned dimensions are linear results here. A rotated one
                // passes if its rotation is parallel or antiparallel to First→Second, because the
                // normalized sine/cosine cross term is then 0.
                var (start, end, line) = candidate switch
                {
                    RotatedDimension value => (value.XLine1Point, value.XLine2Point, value.DimLinePoint),
                    AlignedDimension value => (value.XLine1Point, value.XLine2Point, value.DimLinePoint),
                    _ => throw new DomainException("OBJECT_IDENTITY_MISMATCH", "The native result is not a supported linear dimension.")
                };
                var direction = projection.Second - projection.First;
                bool alignedDirection = candidate is not RotatedDimension rotated
                    || Math.Abs(direction.X * Math.Sin(rotated.Rotation) - direction.Y * Math.Cos(rotated.Rotation)) / direction.Length <= 1e-7;
                // The resident dimension-line point must lie on the line through the placement
                // that is parallel to the measured direction.
                bool sameLine = direction.CrossProduct(line - binding.Placement).Length / direction.Length <= 1e-7;
                Need(Endpoints(start, end) && alignedDirection && sameLine,
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident linear dimension did not retain the expected endpoints and dimension line.");
            }
            using var localLinks = candidate.GetPersistentReactorIds();
            // At least one persistent reactor must be a valid, non-erased object in this database.
            // This is how local native dependency storage is detected.
            Need(localLinks.Cast<ObjectId>().Any(link => link.IsValid && !link.IsErased && (Teigha.Runtime.DisposableWrapper)link.Database == (Teigha.Runtime.DisposableWrapper)database), "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident dimension did not retain local native dependency storage.");
            // The stored anchor inventory is checked only for corner angles and circle-center
            // dimensions. Each must report exactly one complete associative link to the selected
            // view.
            if (binding.Anchors.Length == 3 || projection.Kind == "aligned_centers")
            {
                var blockTable = (BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead);
                var loadedSummary = EntityAdapter.Summary(candidate, blockTable[BlockTableRecord.ModelSpace], args.BridgeId, args.DocumentId, true);
                var loaded = CadProjectedDimensionAssociationReader.ReadLoaded(candidate, loadedSummary, cancel);
                Need(loaded is not null, "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The stored projected dimension anchor inventory is unavailable.");
                var wire = NanoCAD.Contracts.Wire.Element(loaded);
                Need(wire.GetProperty("native_associative").ValueKind == JsonValueKind.True
                        && wire.GetProperty("links_complete").GetBoolean()
                        && wire.GetProperty("links").GetArrayLength() == 1
                        && wire.GetProperty("drawing_view_mc_id").GetString() == projection.ViewId.ToString(),
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The resident dimension did not retain its associative view identity.");
                var anchors = wire.GetProperty("anchors");
                // Section views and circle-center dimensions expect two stored anchors, and corner
                // angles outside sections expect three, with the vertex last. The number of
                // non-null rows must equal that count.
                Teigha.Geometry.Point3d[] expectedPoints = binding.IsSection || projection.Kind == "aligned_centers"
                    ? [projection.First, projection.Second]
                    : [projection.First, projection.Second, projection.Center!.Value];
                Need(anchors.EnumerateArray().Count(row => row.GetProperty("is_null").GetBoolean() is not true) == expectedPoints.Length,
                    "NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The stored anchor count differs from the selected dimension.");
                var resolvedSlots = new HashSet<int>();
                // Each role must match exactly one row with its own anchor and point, in a slot
                // from 0 to 2 that no earlier role took.
                for (var role = 0; role < expectedPoints.Length; role++)
                {
                    var expectedParameter = binding.Anchors[role];
                    var expectedPoint = expectedPoints[role];
                    var matches = anchors.EnumerateArray().Where(row => RowMatches(row, expectedParameter, expectedPoint))
                        .Select(row => row.GetProperty("slot").GetInt32()).ToArray();
                    Need(matches.Length == 1 && matches[0] is >= 0 and < 3 && resolvedSlots.Add(matches[0]),
                        "NATIVE_DIMENSION_ASSOCIATION_MISMATCH",
                        $"Anchor role {role} has no unique resident slot retaining its original view marker, point and parameter.");
                }
            }
            // The loop continues after a match, so a second matching dimension is caught by the
            // uniqueness check.
            resident = changedId;
        }
        Need(!resident.IsNull, "OBJECT_IDENTITY_MISMATCH", "The native creation did not append a resident dimension.");
        return resident;
    }

    /// <summary>
    /// Execute keeps its native work under one undo point. Close clears the tracker field before
    /// stopping it, so a second call does nothing even if the first Stop threw. The resident list
    /// collects ids for the failure report, and outcomeUnknown becomes true once the undo point has
    /// started.
    /// </summary>
    internal static Result Execute(CreateArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Multicad.DatabaseServices.McUndoPoint? tracker = null;
        void Close()
        {
            var active = tracker;
            tracker = null;
            if (active is not null) try { active.Stop(); } finally { active.Dispose(); }
        }
        var resident = new List<McObjectId>();
        var outcomeUnknown = false;
        try
        {
            var database = state.Document.Database;
            Binding[] resolved;
            // Resolution uses its own transaction, which is disposed before any native insertion.
            using (var preflight = database.TransactionManager.StartTransaction())
                resolved = Resolve(args, state, preflight, () => job.CheckCancellation());
            // All dimensions are prepared before the undo point starts. A detached-setup failure
            // therefore leaves outcomeUnknown false and is reported as not started.
            var prepared = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(resolved, Prepare));
            var createdEntities = new List<EntityRef>(prepared.Length);
            job.CheckCancellation();
            tracker = new McUndoPoint(false);
            tracker.Start();
            outcomeUnknown = true;
            for (var index = 0; index < prepared.Length; index++)
            {
                job.CheckCancellation();
                var dimension = prepared[index];
                var binding = resolved[index];
                // A change collector is created for each dimension before insertion, and
                // VerifyResident reads its appended ids.
                using var changes = new NativeOperationChanges(database);
                // The pre-insert id is recorded first so a failed insert still appears in the
                // failure report, and it is overwritten with the id obtained after insertion.
                resident.Add(dimension.ID);
                var inserted = McObjectManager.Add2Document(dimension.DbEntity, binding.Owner) && !dimension.ID.IsNull && dimension.DbEntity.DocumentID == binding.Owner.ID;
                Need(inserted, "NATIVE_INSERT_FAILED", "The native dimension was not registered in the view's actual document.");
                resident[index] = dimension.ID;
                // Associativity is set only after the dimension is in the owner document, using
                // the anchors that Resolve verified.
                Need(dimension.SetAssociative(true, binding.Anchors).IsSuccess, "DRAWING_VIEW_ASSOCIATION_UNAVAILABLE", "The native dimension did not accept the view geometry parameters.");
                dimension.DbEntity.Update();
                McObjectManager.UpdateAll();
                var changed = VerifyResident(changes, binding, database, args, () => job.CheckCancellation());
                // Scaled dimensions, and every circle-center dimension, are reloaded by id. The
                // reloaded object must resolve to the same DWG handle that VerifyResident
                // accepted, and its measurement is then checked again.
                if (binding.Projection.Kind == "aligned_centers" ||
                    (binding.ViewScaleDenominator != 1 && binding.Projection.Kind != "angular"))
                {
                    var retained = dimension.ID.GetObject() as McDimension;
                    Need(retained is not null && retained.ID == dimension.ID
                            && retained.ID.Handle == changed.Handle.Value
                            && retained.DbEntity.DocumentID == binding.Owner.ID,
                        "OBJECT_IDENTITY_MISMATCH",
                        "The scaled resident dimension must resolve to its actual owner and DWG handle.");
                    VerifyPhysicalMeasurement(retained, binding);
                }
                createdEntities.Add(new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(changed.Handle.ToString())));
            }
            // Commit is marked before the undo point closes, and the result is recorded with the
            // rollback warning.
            job.BeginCommit();
            Close();
            var result = Result.Ok(job.OriginalRequestId,
                new CreatedEntities(args.OperationId, "committed", false, [.. createdEntities], "not_guaranteed"), context, ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]);
            job.RecordCommit(result);
            return result;
        }
        catch (Exception error)
        {
            // If a commit was already recorded, that result is returned even when a later step
            // threw.
            var committed = job.CommittedResult;
            if (committed is not null)
                return committed;
            try
            {
                // If closing the undo point itself fails, the document state is uncertain, so the
                // outcome becomes unknown.
                Close();
            }
            catch
            {
                outcomeUnknown = true;
            }
            var originalCode = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "PROJECTED_DIMENSION_FAILED";
            log.Write(job.Operation, job.OriginalRequestId, "projected_dimension_failure", 0, originalCode, job.OperationId);
            // Once native work has started, the reported code becomes WRITE_OUTCOME_UNKNOWN with
            // status unknown, while the original code, message and resident ids are kept in the
            // details.
            var code = outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : originalCode;
            return job.Error(code, outcomeUnknown ? "Native projected dimension creation started. Inspect the current view and dimension before dependent writes." : error.Message, outcomeUnknown ? "unknown" : "not_started",
                context, new
                {
                    code = originalCode,
                    reason = error.Message,
                    resident_dimension_ids = resident.Select(id => id.ToString()).ToArray()
                }) with
            { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }
}
