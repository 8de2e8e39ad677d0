/*
 * Reads the native Multicad drawing views of one layout. It scans the layout's block, maps each
 * live entity handle to a Multicad id, and collects the drawing views and dimensions it finds. For
 * each view it builds a dictionary of section, break, plane, scale, display and token data,
 * counted against a shared inventory budget. It can also return one view's projected primitives,
 * filtered by marker or read as a page, plus the dimensions tied to that marker and a sheet
 * placement check. The Resolve methods fetch a single projected primitive by index or marker for
 * dimension binding. All primitive reads go through WithGeometry, which disposes the geometry
 * afterwards, so results copy coordinates out before they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using TPoint = Teigha.Geometry.Point3d;

namespace NanoCADBridge;

/// <summary>
/// get_drawing_views: the native projected views of one layout, optionally the paged projected
/// primitives of one selected view, its marker dimensions or a sheet placement check; plus the
/// projected line/circle/arc lookups that projected dimensions bind to. Primitive indexes are
/// positions in the view's native projected geometry list, the same list the read pages.
/// </summary>
internal static class DrawingViewsReader
{
    /// <summary>
    /// Plain-value copy of a projected arc that stays valid after the native geometry is disposed.
    /// </summary>
    internal sealed record CircularArcShape(TPoint Center, double Radius, TPoint Start, TPoint End, bool FullCircle, double Sweep, TPoint Midpoint, double StartParameter, double EndParameter)
    {
        /// <summary>
        /// A circular arc lying in the sheet XY plane, reported counterclockwise; null for any
        /// other primitive, so callers can count it as unclassified.
        /// </summary>
        internal static CircularArcShape? Read(EntityGeometry element)
        {
            // Anything other than a circular arc (including a null element) gives null.
            if (element?.GeometryType != GeometryType.kCircArc) return null;
            // The native arc is disposed when Read returns; only copied values leave the method.
            using var arc = element.CircArc;
            if (arc is null) return null;
            var n = arc.Normal;
            // The normal must lie within 1e-8 of +Z or -Z; a NaN radius also fails !(Radius > 0).
            if (Math.Abs(n.X) > 1e-8 || Math.Abs(n.Y) > 1e-8 || Math.Abs(Math.Abs(n.Z) - 1) > 1e-8 || !(arc.Radius > 0) || !double.IsFinite(arc.Radius)) return null;
            double sweep = Math.Abs(arc.EndAng - arc.StartAng);
            if (!double.IsFinite(sweep) || sweep <= 0) return null;
            // A sweep within 1e-9 of 2π counts as a full circle.
            bool full = sweep >= Math.PI * 2 - 1e-9;
            var start = arc.StartPoint; var end = arc.EndPoint;
            // A clockwise (-Z) arc is the same set of points traversed from its end.
            double startParameter = arc.StartAng, endParameter = arc.EndAng;
            // After the swap, start, end and parameters all read counterclockwise as seen from +Z.
            if (n.Z < 0) { (start, end) = (end, start); (startParameter, endParameter) = (endParameter, startParameter); }
            var c = arc.Center;
            // Full circles report exactly 2π; other sweeps are clamped to at most 2π.
            sweep = full ? Math.PI * 2 : Math.Min(sweep, Math.PI * 2);
            // The midpoint angle is the start point's angle about the centre plus half the sweep:
            // centre (0,0), radius 2, start (2,0), sweep π/2 gives π/4 and a midpoint near (1.414,
            // 1.414).
            double middle = Math.Atan2(start.Y - c.Y, start.X - c.X) + sweep / 2;
            return new CircularArcShape(new TPoint(c.X, c.Y, c.Z), arc.Radius, new TPoint(start.X, start.Y, start.Z), new TPoint(end.X, end.Y, end.Z), full, sweep,
                new TPoint(c.X + arc.Radius * Math.Cos(middle), c.Y + arc.Radius * Math.Sin(middle), c.Z), startParameter, endParameter);
        }
    }

    /// <summary>
    /// Projected primitives tie their view id to the primitive's graphics marker, so a dimension
    /// can be bound to them.
    /// </summary>
    internal sealed record ProjectedLine(McObjectId ViewId, int Marker, TPoint Start, TPoint End);
    internal sealed record ProjectedArc(McObjectId ViewId, int Marker, TPoint Center, double Radius, TPoint Start, TPoint End, bool FullCircle, double Sweep, TPoint Midpoint, double StartParameter, double EndParameter);
    /// <summary>
    /// Rim is the circle's start point, and CenterParameter is that point's parameter.
    /// </summary>
    internal sealed record ProjectedCenter(McObjectId ViewId, int Marker, TPoint Center, TPoint Rim, double CenterParameter);

    /// <summary>
    /// Every check in this reader fails with a non-retryable DomainException.
    /// </summary>
    private static void Need(bool value, string code, string message)
    {
        if (!value) throw new DomainException(code, message, false);
    }

    /// <summary>
    /// Any NaN or infinite value read from a view stops the whole read with INVALID_GEOMETRY.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Nonfinite projected view value.", false);
    private static double[] P(Point3d p) => [Finite(p.X), Finite(p.Y), Finite(p.Z)];
    private static double[] V(Vector3d v) => [Finite(v.X), Finite(v.Y), Finite(v.Z)];
    private static double[] T(TPoint p) => [Finite(p.X), Finite(p.Y), Finite(p.Z)];
    private static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
    /// <summary>
    /// Handles are normalized here so the comparison with geometry_view_handle in Read uses one
    /// form.
    /// </summary>
    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>The native view behind one Paper/Model entity, or a DRAWING_VIEW_SOURCE_UNAVAILABLE error.</summary>
    private static (McObjectId Id, DrawingView View) View(Entity view, DocumentState state)
    {
        // The Multicad id is built from the entity's handle within the document's Multicad
        // context.
        var mc = CadDrawingViewEditState.Context(state);
        var id = McObjectId.FromHandle((long)view.Handle.Value, mc.ID);
        var native = id.IsNull ? null : id.GetObjectOfType<DrawingView>();
        // The object must exist, be a DrawingView and carry exactly this id; any other entity is
        // rejected.
        Need(native is not null && native.ID == id, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "Select a native drawing view.");
        return (id, native!);
    }

    /// <summary>
    /// The read delegate must finish with the elements before it returns, because every element is
    /// disposed in the finally.
    /// </summary>
    private static T WithGeometry<T>(DrawingView view, Func<List<EntityGeometry>, T> read)
    {
        var geometry = view.GetViewGeometry(true);
        Need(geometry is not null, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "The view has no projected geometry.");
        // Distinct by reference means an element listed twice is disposed only once.
        try { return read(geometry!); }
        finally { foreach (var item in geometry!.Distinct(ReferenceEqualityComparer.Instance)) if (item is IDisposable cleanup) cleanup.Dispose(); }
    }

    private static EntityGeometry At(List<EntityGeometry> geometry, int index)
    {
        // Also rejects a null slot; indexes are positions in the current geometry list, so a stale
        // index can land on a different primitive or fall out of range.
        Need(index >= 0 && index < geometry.Count && geometry[index] is not null, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "The projected primitive index is outside the current view geometry; refresh get_drawing_views.");
        return geometry[index];
    }

    internal static ProjectedLine ResolveProjectedLine(Entity view, DocumentState state, Transaction tx, string bridgeId, int index, Action cancel, bool requireSheet)
    {
        cancel();
        // When a sheet is required, the owner must be a layout block other than model space.
        if (requireSheet)
            Need(tx.GetObject(view.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true } space && space.ObjectId != SymbolUtilityServices.GetBlockModelSpaceId(view.Database), "OUT_OF_SCOPE", "Select a view on a Paper sheet.");
        var (id, native) = View(view, state);
        return WithGeometry(native, geometry =>
        {
            var element = At(geometry, index);
            // Only a LineSeg primitive is accepted for a line.
            Need(element.GeometryType == GeometryType.kLineSeg, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "The selected projected primitive is not a straight line.");
            using var line = element.LineSeg;
            Need(line is not null, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "The projected line is unavailable.");
            var a = line!.StartPoint; var b = line.EndPoint;
            // Endpoints are checked for finiteness and copied before the geometry is disposed.
            return new ProjectedLine(id, element.GSMarker, new TPoint(Finite(a.X), Finite(a.Y), Finite(a.Z)), new TPoint(Finite(b.X), Finite(b.Y), Finite(b.Z)));
        });
    }

    internal static ProjectedArc ResolveProjectedCircularArc(Entity view, DocumentState state, Transaction tx, string bridgeId, int index, Action cancel)
    {
        cancel();
        var (id, native) = View(view, state);
        return WithGeometry(native, geometry =>
        {
            var element = At(geometry, index);
            // A null shape means a primitive that is not a circular arc, or not one in the sheet
            // plane.
            var shape = CircularArcShape.Read(element);
            Need(shape is not null, "DRAWING_VIEW_SOURCE_UNAVAILABLE", "The selected projected primitive is not a circular arc in the sheet plane.");
            return new ProjectedArc(id, element.GSMarker, shape!.Center, shape.Radius, shape.Start, shape.End, shape.FullCircle, shape.Sweep, shape.Midpoint, shape.StartParameter, shape.EndParameter);
        });
    }

    internal static ProjectedArc ResolveProjectedCircle(Entity view, DocumentState state, Transaction tx, string bridgeId, int index, Action cancel)
    {
        // A circle is a full circular arc; a partial arc fails with INVALID_GEOMETRY.
        var arc = ResolveProjectedCircularArc(view, state, tx, bridgeId, index, cancel);
        Need(arc.FullCircle, "INVALID_GEOMETRY", "Select a full projected circle.");
        return arc;
    }

    /// <summary>The centre of the full circle carrying one view marker; the rim point is its start point.</summary>
    internal static ProjectedCenter ResolveProjectedCenter(Entity view, DocumentState state, Transaction tx, string bridgeId, int marker, Action cancel)
    {
        cancel();
        var (id, native) = View(view, state);
        return WithGeometry(native, geometry =>
        {
            // Looks up by marker instead of index, so it survives reordering; zero matches or
            // several matches both fail.
            var matches = geometry.Where(element => element is not null && element.GSMarker == marker).ToArray();
            Need(matches.Length == 1, "DRAWING_VIEW_SOURCE_UNAVAILABLE", $"View marker {marker} does not name exactly one current projected primitive.");
            var shape = CircularArcShape.Read(matches[0]);
            Need(shape is { FullCircle: true }, "DRAWING_VIEW_SOURCE_UNAVAILABLE", $"View marker {marker} is not a projected circle.");
            return new ProjectedCenter(id, marker, shape!.Center, shape.Start, Finite(shape.StartParameter));
        });
    }

    /// <summary>
    /// Turns one projected primitive into its wire form; unsupported kinds are reported as
    /// unavailable rather than thrown.
    /// </summary>
    private static object Primitive(EntityGeometry element, int index)
    {
        int? marker = null;
        // A primitive that does not support markers simply reports view_marker as null.
        try { marker = element?.GSMarker; } catch (NotSupportedException) { }
        if (element?.GeometryType == GeometryType.kLineSeg)
        {
            using var line = element.LineSeg;
            return new { index, native_geometry_type = "LineSeg3d", status = "available", geometry = (object)new { kind = "line", start = P(line.StartPoint), end = P(line.EndPoint) }, unavailable_reason = (string?)null, view_marker = marker?.ToString() };
        }
        // Arcs and circles reuse CircularArcShape, so only sheet-plane arcs are reported as
        // available.
        if (CircularArcShape.Read(element!) is { } arc)
            return new { index, native_geometry_type = "CircArc3d", status = "available", geometry = (object)new { kind = arc.FullCircle ? "circle" : "circular_arc", center = T(arc.Center), radius = Finite(arc.Radius), start = T(arc.Start), end = T(arc.End), sweep = Finite(arc.Sweep), full_circle = arc.FullCircle }, unavailable_reason = (string?)null, view_marker = marker?.ToString() };
        // Any other primitive keeps its index and native type name with an unsupported reason.
        return new { index, native_geometry_type = element?.GeometryType.ToString(), status = "unavailable", geometry = (object?)null, unavailable_reason = (string?)"unsupported_projected_primitive", view_marker = marker?.ToString() };
    }

    /// <summary>
    /// Converts a view plane to wire form; any non-finite component fails the read.
    /// </summary>
    private static object Plane(Plane3d plane) => new { origin = P(plane.Origin), axis_u = V(plane.DirU), axis_v = V(plane.DirV), normal = V(plane.Normal) };

    /// <summary>
    /// Null when the id is null or does not name a Section.
    /// </summary>
    private static object? SectionOf(McObjectId id)
    {
        if (id.IsNull) return null;
        var section = id.GetObjectOfType<Multicad.Mc3D.Section>();
        if (section is null) return null;
        return new
        {
            mc_id = section.ID.ToString(),
            state = section.State.ToString(),
            status = section.Status.ToString(),
            vertices = (section.GetVertices() ?? []).Select(P).ToArray(),
            vertical_direction = V(section.VerticalDirection),
            viewing_direction = V(section.ViewingDirection),
            associated_plane_id = Id(section.AssociatedPlanarObjectID),
            depth = Finite(section.Depth),
            height_above = Finite(section.HeightAboveSection),
            height_below = Finite(section.HeightBelowSection),
            live_section_enabled = section.LiveSectionEnabled,
            view_ids = (section.GetViews() ?? []).Select(v => v.ToString()).ToArray(),
            top_source_ids = (section.GetTop3dEntitiesForSectioning() ?? []).Select(v => v.ToString()).ToArray()
        };
    }

    internal static object Read(Arguments args, DocumentState state, Transaction tx, string instance, CancellationToken cancellation)
    {
        void Check() => cancellation.ThrowIfCancellationRequested();
        // These source-identity and body-dependency arguments are refused before anything is read.
        if (args.DrawingViewSourceIdentityHandle is not null || args.DrawingViewSourceBody is not null)
            throw new DomainException("CAPABILITY_UNAVAILABLE", "Source identity and body dependency reads are not available in this bridge build.", false);
        var database = state.Document.Database;
        // Exactly one layout handle is required.
        Need(args.Handles is { Length: 1 }, "INVALID_ARGUMENT", "Explicit layout_handle from get_structure layouts is required.");
        var layoutId = CadStructureWriter.Find(database, args.Handles[0]);
        Need(tx.GetObject(layoutId, OpenMode.ForRead) is Layout, "OUT_OF_SCOPE", "layout_handle must name a layout from get_structure layouts.");
        var layout = (Layout)tx.GetObject(layoutId, OpenMode.ForRead);
        var block = (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
        var mc = CadDrawingViewEditState.Context(state);
        var views = new List<(Entity Entity, McObjectId Id, DrawingView View)>();
        var layoutHandles = new Dictionary<McObjectId, List<string>>();
        var dimensions = new List<ObjectId>();
        int scanned = 0;
        // Walks the layout block once; scanned counts every non-erased member, including ones that
        // are not entities.
        foreach (ObjectId member in block)
        {
            Check();
            if (member.IsErased || member.IsEffectivelyErased) continue;
            scanned++;
            if (tx.GetObject(member, OpenMode.ForRead) is not Entity entity) continue;
            // Dimensions are collected before the Multicad id check, so a dimension without an id
            // is still kept for the marker dimension read.
            if (entity is Dimension) dimensions.Add(member);
            var id = McObjectId.FromHandle((long)member.Handle.Value, mc.ID);
            if (id.IsNull) continue;
            // One Multicad id can gather several layout handles; the whole map goes to the break
            // reader.
            if (!layoutHandles.TryGetValue(id, out var handles)) layoutHandles[id] = handles = [];
            handles.Add(Handle(member));
            var view = id.GetObjectOfType<DrawingView>();
            if (view is not null && view.ID == id) views.Add((entity, id, view));
        }
        EntityRef Ref(ObjectId id) => new(instance, state.Id, Handle(id));
        // Each view item and each paged primitive is added to this budget, which checks
        // cancellation through Check.
        var budget = new ModelInventoryBudget(Check);
        var items = new List<object>();
        foreach (var (entity, id, view) in views)
        {
            Check();
            var breaks = DrawingViewBreakReader.Read(view.Attached2dBreaks?.ToArray() ?? [], id, layoutHandles, instance, state.Id, Check);
            var sources = view.GetTop3dEntitiesInView();
            var sectionObject = view.SectionID.IsNull ? null : view.SectionID.GetObjectOfType<Multicad.Mc3D.Section>();
            // Without a section the cut is a pair of nulls, so both section_cut fields are null.
            var cut = sectionObject is null ? (null, null) : CadSectionCutState351.Describe(sectionObject, state, tx, instance, Check);
            string? token = null, tokenReason = null;
            // A failed token leaves view_token null and records the message, instead of failing
            // the whole read.
            try { token = CadDrawingViewLifecycleState345.Token(view, entity, layoutId, tx, Check); }
            catch (DomainException error) { tokenReason = error.Message; }
            var item = new Dictionary<string, object?>
            {
                ["ref"] = Ref(entity.ObjectId),
                ["mc_id"] = id.ToString(),
                ["name"] = view.Name,
                ["status"] = view.Status.ToString(),
                ["suppressed"] = view.IsSuppressed,
                ["direction"] = view.DirectionType.ToString(),
                ["section_id"] = Id(view.SectionID),
                ["section"] = SectionOf(view.SectionID),
                ["section_cut"] = cut.Read,
                ["section_cut_unavailable_reason"] = cut.Error,
                ["parent_view_id"] = Id(view.ParentViewID),
                ["root_view_id"] = Id(view.RootViewID),
                ["child_view_ids"] = (view.ChildViews ?? []).Select(v => v.ToString()).ToArray(),
                ["attached_break_ids"] = (view.Attached2dBreaks ?? []).Select(v => v.ToString()).ToArray(),
                ["breaks"] = breaks.Items,
                ["breaks_unavailable_reason"] = breaks.UnavailableReason,
                ["top_source_ids"] = sources?.Select(v => v.ToString()).ToArray(),
                ["source_inventory_available"] = sources is not null,
                ["view_plane"] = Plane(view.ViewPlane),
                ["projection_plane"] = Plane(view.ProjPlane),
                ["model_scale"] = Finite(view.DbEntity?.Scale ?? double.NaN),
                ["design_scale"] = Finite(view.DbEntity?.DScale ?? double.NaN),
                ["is_slice"] = view.IsSlice,
                ["is_based_on_section"] = view.IsBasedOnSection,
                ["is_root_section_view"] = view.IsRootSectionView,
                ["depends_on_slice"] = view.DependsOnSlice,
                ["auto_update_enabled"] = view.EnableAutoUpdate,
                ["show_hidden_lines"] = view.ShowHiddenLines,
                ["show_hatches"] = view.ShowHatches,
                ["show_tangent_edges"] = view.ShowTangentEdges,
                ["preview_mode"] = view.PreviewMode,
                ["align_on_parent"] = view.AlignOnParent,
                ["attached_local_cut_ids"] = view.AttachedLocalCuts?.Select(v => v.ToString()).ToArray(),
                ["outer_cut_sketch_id"] = Id(view.OuterCutSketch),
                ["view_token"] = token,
                ["view_token_unavailable_reason"] = tokenReason
            };
            // Added to the budget before the item is kept, so the budget sees every view.
            budget.Add(item);
            items.Add(item);
        }

        object? selected = null;
        object? markerDimensions = null;
        string geometryState = "not_requested";
        if (args.GeometryViewHandle is { } viewHandle)
        {
            // A handle that matches no view gives the default tuple with a null View, which fails
            // the check on the next line.
            var target = views.SingleOrDefault(v => Handle(v.Entity.ObjectId) == viewHandle);
            Need(target.View is not null, "OUT_OF_SCOPE", "geometry_view_handle must name a drawing view of this layout.");
            // Marker mode returns every primitive carrying that marker, with their original
            // indexes.
            if (args.GeometrySourceMarker is int marker)
            {
                geometryState = "marker";
                selected = WithGeometry(target.View!, geometry => new
                {
                    view_ref = Ref(target.Entity.ObjectId),
                    coordinate_system = layout.ModelType ? "model_wcs" : "paper_wcs",
                    unit = "drawing_units",
                    geometry_details_complete = true,
                    element_identity = "view_geometry_index",
                    items = geometry.Select((element, index) => (element, index)).Where(p => p.element is not null && p.element.GSMarker == marker).Select(p => Primitive(p.element, p.index)).ToArray()
                });
                // Marker dimensions are only read in marker mode, using the dimensions collected
                // during the scan.
                if (args.MarkerDimensions is { } page)
                    markerDimensions = CadViewMarkerDimensions.Read(dimensions, page, target.Entity, target.Id, marker, state, tx, instance, Check, 245_760 - 8_192);
            }
            else
            {
                // Page mode reads one window of the geometry list.
                geometryState = "page";
                selected = WithGeometry(target.View!, geometry =>
                {
                    // Start is clamped to the count, and long arithmetic keeps a large page size
                    // from overflowing. Count 10, start 8, page 5 gives end 10, next_index null
                    // and complete true.
                    int start = Math.Min(args.GeometryStartIndex, geometry.Count);
                    int end = (int)Math.Min((long)start + args.GeometryPageSize, geometry.Count);
                    var page = new List<object>();
                    // Each primitive is counted against the budget as soon as it is read.
                    for (int index = start; index < end; index++) { Check(); page.Add(Primitive(geometry[index], index)); budget.Add(page[^1]); }
                    return new
                    {
                        view_ref = Ref(target.Entity.ObjectId),
                        coordinate_system = layout.ModelType ? "model_wcs" : "paper_wcs",
                        unit = "drawing_units",
                        geometry_details_complete = page.All(p => Wire.Element(p).GetProperty("status").GetString() == "available"),
                        element_identity = "view_geometry_index",
                        items = page.ToArray(),
                        geometry_scope = "native_projected_geometry_with_hidden_edges",
                        total_elements = geometry.Count,
                        start_index = start,
                        next_index = end < geometry.Count ? end : (int?)null,
                        complete = end >= geometry.Count
                    };
                });
            }
        }

        // complete here is always true, because the whole layout block was scanned.
        var result = new Dictionary<string, object?>
        {
            ["layout_ref"] = Ref(layoutId),
            ["layout_name"] = layout.LayoutName,
            ["space"] = layout.ModelType ? "model" : "paper",
            ["identity_scope"] = "layout_native_drawing_views",
            ["reference_scope"] = "current_document",
            ["coordinate_system"] = layout.ModelType ? "model_wcs" : "paper_wcs",
            ["geometry_state"] = geometryState,
            ["selected_geometry"] = selected,
            ["scanned_entities"] = scanned,
            ["complete"] = true,
            ["items"] = items.ToArray()
        };
        if (markerDimensions is not null) result["marker_dimensions"] = markerDimensions;
        // Sheet placement works on the same collected views and receives the same budget figure as
        // marker dimensions.
        if (args.SheetPlacement is { } placement)
            result["sheet_placement"] = CadSheetPlacement.Read(placement, layout, block, tx, views, Check, 245_760 - 8_192, instance, state.Id);
        return result;
    }
}
