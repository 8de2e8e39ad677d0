/*
 * Reads, changes and verifies the non-rectangular clipping link of a Paper-space viewport. Capture
 * builds a Snapshot of the sheet layout, its block, every live sheet member and the viewport's
 * clip boundary, and hashes it into a SHA-256 token. Read hands that token out, and Resolve
 * requires the same token back before it accepts an edit. ApplyGroup re-checks every resolved
 * edit, writes them all through Set, and then checks each result with VerifyDesired against the
 * whole group. VerifyCommitted repeats that check in a fresh transaction. Set compensates view
 * height and view center so that the Model-to-Paper mapping survives any reframing done by native
 * clipping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

internal static partial class CadViewportClipping358
{
    internal const string Warning = "VIEWPORT_CLIPPING_OBSERVATION: Native clipping may reframe the Paper viewport to the boundary extents. Model-to-Paper placement, scale and viewing basis are retained through verified derived view-height/center compensation. Native links, boundary curves, owning sheet membership/appearance and target/boundary readable metadata are verified. Unrelated sheet private data and opaque native/field internals are not exhaustively observable. Clipping changes visibility, not Model geometry or annotation association; inspect the rendered sheet detail.";
    /// <summary>
    /// Absolute tolerance used only by ReadBoundary for the boundary plane's Z offset and normal
    /// components. Other numeric comparisons go through the relative test in Near.
    /// </summary>
    private const double Tolerance = 1e-8;
    /// <summary>
    /// Throws a DomainException with the given code when value is false. The DoesNotReturnIf(false)
    /// attribute lets the compiler treat the condition as true afterwards, which is what narrows
    /// nullability after calls like Need(x is not null, ...).
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message, string code = "VIEWPORT_CLIPPING_STATE_CHANGED")
    { if (!value) throw new DomainException(code, message, false); }
    /// <summary>
    /// An id counts only when it is non-null, valid, and neither erased nor effectively erased.
    /// Capture silently skips sheet members that fail this, whereas a target viewport or boundary
    /// that fails it raises an error.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Copies the request context and replaces only its handle with the normalized handle of id, so
    /// the bridge and document identifiers always come from the request.
    /// </summary>
    private static EntityRef Ref(EntityRef context, ObjectId id) => context with { handle = Validation.NormalizeHandle(id.Handle.ToString()) };
    /// <summary>
    /// Runtime type name, layer and linetype handles plus stored properties. Same compares these by
    /// raw JSON text, so a change in any of them shows up as a difference.
    /// </summary>
    private static JsonElement Appearance(Entity value) => Wire.Element(new { type = value.GetType().FullName, layer = Validation.NormalizeHandle(value.LayerId.Handle.ToString()), linetype = Validation.NormalizeHandle(value.LinetypeId.Handle.ToString()), properties = EntityAdapter.StoredProperties(value) });
    /// <summary>
    /// Cancellation is checked around serialization because snapshots cover a whole sheet. Payloads
    /// above 8 MiB are rejected before hashing. The result is uppercase hex, so tokens only match
    /// when the serialized content and property order are identical.
    /// </summary>
    private static string Digest(object value, Action cancel) { cancel(); byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json); cancel(); Need(bytes.Length <= 8388608, "Complete clipping snapshot exceeds the actual 8 MiB admission budget.", "RESPONSE_LIMIT_EXCEEDED"); return Convert.ToHexString(SHA256.HashData(bytes)); }
    /// <summary>
    /// Comparison is by raw JSON text, so equal values with a different property order or number
    /// spelling still count as changed.
    /// </summary>
    private static void Same(JsonElement before, JsonElement after, string message, Action cancel) { cancel(); Need(before.GetRawText() == after.GetRawText(), message, "VIEWPORT_CLIPPING_VERIFICATION_FAILED"); }
    /// <summary>
    /// Asks the layout manager which viewport uses this curve as its non-rectangular clip. A null
    /// result means the curve is not linked to any viewport.
    /// </summary>
    private static ObjectId Reverse(ObjectId boundary, Action cancel) { cancel(); ObjectId value = LayoutManager.Current.GetNonRectangularViewportIdFromClipId(boundary); cancel(); return value; }
    /// <summary>
    /// Relative comparison: the allowed difference is the constant times the larger magnitude, but
    /// never less than the constant itself. Example: 100 versus 100 + 1e-12 gives an allowance of
    /// about 1.42e-12, so they are near. A NaN or infinite value is never near anything, including
    /// itself.
    /// </summary>
    private static bool Near(double expected, double actual) => double.IsFinite(expected) && double.IsFinite(actual) && Math.Abs(expected - actual) <= 1.4210854715202004e-14 * Math.Max(1.0, Math.Max(Math.Abs(expected), Math.Abs(actual)));
    /// <summary>
    /// Builds a Paper frame (center plus width and height) from recorded properties; the next
    /// overload builds one from the live native viewport so the two can be compared.
    /// </summary>
    private static PaperFrame Frame(ViewportProperties view) => new(view.center[0], view.center[1], view.center[2], view.width, view.height);
    private static PaperFrame Frame(Viewport native) => new(native.CenterPoint.X, native.CenterPoint.Y, native.CenterPoint.Z, native.Width, native.Height);
    private static bool SameFrame(PaperFrame expected, PaperFrame actual) => Near(expected.X, actual.X) && Near(expected.Y, actual.Y) && Near(expected.Z, actual.Z) && Near(expected.Width, actual.Width) && Near(expected.Height, actual.Height);
    /// <summary>
    /// Accepts the live frame only if its width and height are finite and positive. When clearing
    /// the boundary, the frame must equal the pre-edit frame. With a boundary, it must equal the
    /// boundary's extents, or, when clipping ends up disabled, it may instead keep the pre-edit
    /// frame. Target is non-null whenever ExpectedBoundary is, because Resolve takes the boundary
    /// from it.
    /// </summary>
    private static void RequireFrame(Resolved value, PaperFrame actual)
    {
        Need(double.IsFinite(actual.Width) && double.IsFinite(actual.Height) && actual.Width > 0 && actual.Height > 0, "Native clipping produced an invalid Paper frame.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED");
        PaperFrame before = Frame(value.Before.View);
        if (!(value.ExpectedBoundary.IsNull ? SameFrame(before, actual)
            : SameFrame(value.Target!.Frame, actual) || (!value.ExpectedEnabled && SameFrame(before, actual))))
            throw new DomainException("VIEWPORT_CLIPPING_VERIFICATION_FAILED", "Native clipping frame is neither the requested boundary extents nor a retained disabled frame.", false, new { action = value.Edit.Action, requested_enabled = value.ExpectedEnabled, before, required = value.Target?.Frame, actual });
    }
    /// <summary>
    /// Derives the Model view height and center that reproduce the old Paper mapping inside a moved
    /// or resized frame. Example: scale 0.5, old center (10,10), view_center (100,200), new frame
    /// center (12,9) with height 20 give view height 40 and view center (100 + 2/0.5, 200 − 1/0.5)
    /// = (104,198).
    /// </summary>
    private static (double Height, Point2d Center) Camera(ViewportProperties before, PaperFrame frame)
    {
        double scale = before.custom_scale;
        double height = frame.Height / scale;
        Point2d center = new(before.view_center[0] + (frame.X - before.center[0]) / scale, before.view_center[1] + (frame.Y - before.center[1]) / scale);
        Need(double.IsFinite(height) && height > 0 && double.IsFinite(center.X) && double.IsFinite(center.Y), "Clipping frame compensation cannot represent the retained Model-to-Paper mapping.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED");
        return (height, center);
    }
    /// <summary>
    /// Post-write check of one viewport. The frame must pass RequireFrame, the scale must be
    /// unchanged, frame height over view height must still equal that scale, and view height and
    /// center must equal Camera's compensation for the new frame.
    /// </summary>
    private static void PreserveView(Resolved value, ViewportProperties actual)
    {
        ViewportProperties before = value.Before.View;
        PaperFrame actualFrame = Frame(actual);
        RequireFrame(value, actualFrame);
        (double height, Point2d center) = Camera(before, actualFrame);
        // The native standard-scale value must also stay within 1 to 34 for the result to be
        // accepted.
        Need(Near(before.custom_scale, actual.custom_scale) && Near(actualFrame.Height / actual.view_height, actual.custom_scale) && Near(height, actual.view_height) && Near(center.X, actual.view_center[0]) && Near(center.Y, actual.view_center[1]) && actual.standard_scale_native_value is >= 1 and <= 34,
            "Native clipping did not retain the Model-to-Paper placement and scale.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED");
        // The with-expression copies in only the fields allowed to change (frame, camera, scale
        // fields, clip flag and clip boundary), so RequireSame fails on any other difference from
        // the pre-edit viewport.
        ViewportWriteValidation.RequireSame(before with { center = actual.center, width = actual.width, height = actual.height, view_height = actual.view_height, view_center = actual.view_center, custom_scale = actual.custom_scale, standard_scale_native_value = actual.standard_scale_native_value, non_rect_clip_on = value.ExpectedEnabled, clip_boundary = actual.clip_boundary }, actual);
    }
    /// <summary>
    /// Validates a candidate clip curve and captures everything later compared about it: shape
    /// JSON, style and identity metadata, appearance, curve token, and the extents frame.
    /// </summary>
    private static Boundary ReadBoundary(ObjectId id, ObjectId block, ObjectId viewport, Database db, Transaction tr, Action cancel)
    {
        cancel(); Need(Live(id), "Clipping boundary identity is unavailable.", "CLIP_BOUNDARY_UNAVAILABLE");
        DBObject dbObject = tr.GetObject(id, OpenMode.ForRead);
        // Exact GetType equality rejects subclasses of Circle, Ellipse and Polyline, not just
        // other curve types.
        Need(dbObject is Curve && (dbObject.GetType() == typeof(Circle) || dbObject.GetType() == typeof(Ellipse) || dbObject.GetType() == typeof(Polyline)), "Clipping link requires an exact native Circle, Ellipse or Polyline boundary adapter.", "UNSUPPORTED_CLIP_BOUNDARY");
        Need(DatabaseMatches(dbObject, db) && dbObject.OwnerId == block, "Clipping boundary belongs to a different sheet/database.", "CLIP_BOUNDARY_NOT_IN_LAYOUT");
        Curve curve = (Curve)dbObject;
        Need(curve.Closed && curve.IsPlanar, "Clipping boundary must be a closed planar native curve.", "INVALID_CLIP_BOUNDARY");
        JsonElement shape = CadNativeCurveInspection342.Shape(curve, cancel);
        JsonElement plane = shape.GetProperty("plane"); Need(plane.ValueKind == JsonValueKind.Object, "Native clipping boundary plane is unavailable.", "CLIP_BOUNDARY_UNAVAILABLE");
        double[] point = plane.GetProperty("point").EnumerateArray().Select(v => v.GetDouble()).ToArray(), normal = plane.GetProperty("normal").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // The plane point must have Z within Tolerance of 0, and the normal must be (0,0,±1)
        // within Tolerance. A downward normal such as (0,0,−1) passes because its absolute Z is
        // compared with 1.
        Need(point.Length == 3 && normal.Length == 3 && point.All(double.IsFinite) && normal.All(double.IsFinite) && Math.Abs(point[2]) <= Tolerance && Math.Abs(normal[0]) <= Tolerance && Math.Abs(normal[1]) <= Tolerance && Math.Abs(Math.Abs(normal[2]) - 1) <= Tolerance, "Clipping boundary must lie in its ordinary Paper XY plane.", "INVALID_CLIP_BOUNDARY");
        // Only the magnitude of the area is checked, so its sign does not matter; zero, NaN and
        // infinite areas are rejected.
        double area = curve.Area; Need(double.IsFinite(area) && Math.Abs(area) > 0, "Clipping boundary has no finite nonzero native area.", "INVALID_CLIP_BOUNDARY");
        cancel(); var extents = curve.GeometricExtents; var minimum = extents.MinPoint; var maximum = extents.MaxPoint;
        // The frame center is the midpoint of the extents, with Z fixed at 0. Example: extents
        // (0,0)–(40,20) give center (20,10), width 40, height 20.
        PaperFrame frame = new(minimum.X + (maximum.X - minimum.X) / 2, minimum.Y + (maximum.Y - minimum.Y) / 2, 0, maximum.X - minimum.X, maximum.Y - minimum.Y);
        Need(new[] { frame.X, frame.Y, frame.Width, frame.Height }.All(double.IsFinite) && frame.Width > 0 && frame.Height > 0, "Clipping boundary has no finite nondegenerate native Paper extents.", "INVALID_CLIP_BOUNDARY");
        ObjectId reverse = Reverse(id, cancel);
        // A curve already clipping another viewport is refused. A curve linked to this viewport,
        // or to none, is accepted.
        Need(reverse.IsNull || reverse == viewport, "Clipping boundary is already linked to another viewport.", "CLIP_BOUNDARY_IN_USE");
        return new Boundary(id, reverse, shape, CadNativeStyleIdentityMetadata352.Metadata(dbObject, db, tr, cancel), Appearance(curve), NativeCurveRead342.Token(shape, cancel), frame);
    }
    /// <summary>
    /// Requires an exact, non-model Layout owned by the layout dictionary. Its block must be an
    /// exact layout block in the block table that is not dependent, externally referenced or
    /// overlaid. The viewport must be an exact Viewport owned by that block.
    /// </summary>
    private static Snapshot Capture(ObjectId layoutId, ObjectId viewportId, EntityRef context, Database db, Transaction tr, Action cancel)
    {
        cancel(); Need(Live(layoutId) && Live(viewportId), "Viewport/layout identity is unavailable.", "VIEWPORT_CLIPPING_STATE_CHANGED");
        DBObject layoutObject = tr.GetObject(layoutId, OpenMode.ForRead);
        Need(layoutObject is Layout layout && layoutObject.GetType() == typeof(Layout) && DatabaseMatches(layoutObject, db) && layoutObject.OwnerId == db.LayoutDictionaryId && !layout.ModelType, "Expected an ordinary exact Paper layout in this drawing.", "VIEWPORT_NOT_IN_LAYOUT");
        Layout sheet = (Layout)layoutObject;
        BlockTableRecord block = tr.GetObject(sheet.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
        Need(block is not null && block.GetType() == typeof(BlockTableRecord) && DatabaseMatches(block, db) && block.IsLayout && block.LayoutId == layoutId && block.OwnerId == db.BlockTableId && !block.IsDependent && !block.IsFromExternalReference && !block.IsFromOverlayReference,
            "Paper sheet owner/block affinity is inconsistent.", "VIEWPORT_NOT_IN_LAYOUT");
        Viewport viewport = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport;
        Need(viewport is not null && viewport.GetType() == typeof(Viewport) && DatabaseMatches(viewport, db) && viewport.OwnerId == block.ObjectId,
            "Viewport must be an exact resident member of the selected Paper sheet.", "VIEWPORT_NOT_IN_LAYOUT");
        // Each member's projection is fed to a ModelInventoryBudget as it is read, before the full
        // token is computed.
        List<SheetEntity> entities = new(); List<ObjectId> overviews = new(); var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in block)
        {
            cancel(); if (!Live(id)) continue;
            Entity? entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            Need(entity is not null && entity.OwnerId == block.ObjectId && DatabaseMatches(entity, db), "Sheet member has inconsistent native owner/database.", "VIEWPORT_CLIPPING_STATE_CHANGED");
            ViewportProperties? member = null;
            if (entity is Viewport memberViewport)
            {
                // Only exact Viewport instances are read as sheet viewports; derived viewport
                // types stop the capture.
                Need(memberViewport.GetType() == typeof(Viewport), "Custom viewport member requires its owning route.", "VIEWPORT_CLIPPING_STATE_CHANGED");
                member = LayoutMetadataReader.ReadViewport(memberViewport, sheet, tr, db, v => Ref(context, v), cancel, cancel);
                // A viewport numbered 1 is recorded as the sheet overview; the check below
                // requires exactly one.
                if (member.number == 1) overviews.Add(id);
            }
            SheetEntity projected = new(id, Appearance(entity), member); budget.Add(new { handle = Ref(context, id).handle, projected.Appearance, projected.Viewport }); entities.Add(projected);
        }
        // The target viewport must appear exactly once among live members, and exactly one
        // overview must exist. This also makes overviews[0] below valid.
        Need(entities.Count(v => v.Id == viewportId) == 1 && overviews.Count == 1, "Viewport membership or reserved overview identity is ambiguous.", "VIEWPORT_CLIPPING_STATE_CHANGED");
        ViewportProperties view = LayoutMetadataReader.ReadViewport(viewport, sheet, tr, db, v => Ref(context, v), cancel, cancel);
        LayoutProperties layoutState = LayoutMetadataReader.ReadLayout(sheet, tr, db, v => Ref(context, v), cancel, cancel);
        JsonElement metadata = CadNativeStyleIdentityMetadata352.Metadata(viewport, db, tr, cancel), appearance = Appearance(viewport);
        // The boundary is read only when a stored clip id exists. ReadBoundary then refuses a
        // curve linked to a different viewport.
        Boundary? clip = viewport.NonRectClipEntityId.IsNull ? null : ReadBoundary(viewport.NonRectClipEntityId, block.ObjectId, viewportId, db, tr, cancel);
        // The stored clip id and the native reverse lookup must agree. Without a boundary, the
        // clip flag must be off.
        if (clip is not null) Need(clip.Reverse == viewportId, "Stored clipping ID and actual native reverse link disagree.", "CLIP_LINK_UNRESOLVED"); else Need(!view.non_rect_clip_on, "Native clipping is enabled without a boundary.", "CLIP_LINK_UNRESOLVED");
        // The token covers context, layout, view, viewport metadata and appearance, clip details,
        // and every member's handle, appearance and viewport data in block enumeration order. A
        // difference in any of these, or in member order, gives a new token.
        string token = Digest(new { context, layout = layoutState, view, metadata, appearance, clip = clip is null ? null : new { clip.Shape, clip.Metadata, clip.Appearance, clip.CurveToken, clip.Frame, reverse = Ref(context, clip.Reverse) }, entities = entities.Select(v => new { handle = Ref(context, v.Id).handle, v.Appearance, v.Viewport }) }, cancel);
        return new(layoutId, block.ObjectId, overviews[0], viewportId, context, sheet.LayoutName, layoutState, view, metadata, appearance, clip, entities.ToArray(), token);
    }
    /// <summary>
    /// Returns null for a writable candidate, otherwise the first failing reason in this order:
    /// overview viewport, perspective or front/back clip, inconsistent Paper mapping, then layer
    /// state.
    /// </summary>
    private static string? CandidateReason(Snapshot value, Database db, Transaction tr)
    {
        if (value.View.number == 1) return "Reserved overview viewport1 is protected.";
        if (value.View.is_perspective || value.View.front_clip_on || value.View.back_clip_on) return "Perspective/front/back clipped viewport needs its owning route.";
        // The center must lie at Paper Z 0, and height divided by view height must equal the
        // custom scale. Example: height 100 and view height 200 match a custom scale of 0.5.
        if (!Near(value.View.center[2], 0) || !double.IsFinite(value.View.custom_scale) || value.View.custom_scale <= 0 || !Near(value.View.height / value.View.view_height, value.View.custom_scale)) return "Viewport has no consistent ordinary Paper mapping/scale.";
        Viewport viewport = (Viewport)tr.GetObject(value.Viewport, OpenMode.ForRead);
        // The layer must be an exact record of this drawing's layer table that is not dependent,
        // off, frozen or locked.
        if (!(tr.GetObject(viewport.LayerId, OpenMode.ForRead) is LayerTableRecord layer) || layer.GetType() != typeof(LayerTableRecord) || layer.OwnerId != db.LayerTableId || layer.IsDependent || layer.IsOff || layer.IsFrozen || layer.IsLocked) return "Viewport layer must be local, visible, thawed and unlocked.";
        return null;
    }
    /// <summary>
    /// The plain viewport read happens first so a fallback result exists if the full capture fails.
    /// A clipping token is returned only for writable candidates.
    /// </summary>
    internal static ViewportClippingRead358 Read(Viewport viewport, Layout layout, EntityRef context, Database db, Transaction tr, Action cancel)
    {
        ViewportProperties basic = LayoutMetadataReader.ReadViewport(viewport, layout, tr, db, v => Ref(context, v), cancel, cancel);
        try {
            Snapshot value = Capture(layout.ObjectId, viewport.ObjectId, context, db, tr, cancel);
            string? reason = CandidateReason(value, db, tr);
            return new ViewportClippingRead358(value.View, reason is null, reason is null ? value.Token : null, value.Clip is null ? null : Ref(context, value.Clip.Id), value.Clip?.CurveToken, value.Clip is null ? null : Ref(context, value.Clip.Reverse), "Retained native Paper viewport clipping link; viewing basis, engineering scale and Model-to-Paper placement remain. Native clipping may reframe the viewport to the boundary extents; verified view-height/center compensation preserves the same projected detail on Paper. Layer, frozen layers and selected boundary geometry remain. Target viewport/boundary readable root/owned data and their unrelated links remain. Other sheet members retain observed membership/owner/type/basic appearance and viewport cameras; unrelated private data and opaque native internals are unobserved. This does not create/copy/erase a viewport or boundary, transfer a sheet, or attach annotation followers.", reason);
        } catch (DomainException ex) when (ex.Error.code is "UNSUPPORTED_VIEWPORT" or "UNSUPPORTED_CLIP_BOUNDARY" or "CLIP_BOUNDARY_UNAVAILABLE" or "CLIP_LINK_UNRESOLVED" or "INVALID_CLIP_BOUNDARY") {
            cancel();
            return new ViewportClippingRead358(basic, false, null, basic.clip_boundary.@ref, null, null, "Retained native Paper viewport clipping link; viewing basis, engineering scale and Model-to-Paper placement remain. Native clipping may reframe the viewport to the boundary extents; verified view-height/center compensation preserves the same projected detail on Paper. Layer, frozen layers and selected boundary geometry remain. Target viewport/boundary readable root/owned data and their unrelated links remain. Other sheet members retain observed membership/owner/type/basic appearance and viewport cameras; unrelated private data and opaque native internals are unobserved. This does not create/copy/erase a viewport or boundary, transfer a sheet, or attach annotation followers.", ex.Error.message);
        }
    }
    /// <summary>
    /// Requires the active document to be this database, in Paper space on this sheet's block, with
    /// CVPORT 1 and the editor's current viewport equal to the overview. CVPORT may come back as
    /// short or int; any other type maps to −1 and fails. The active layout must be this sheet, and
    /// the viewport must still be a candidate.
    /// </summary>
    private static void Active(Snapshot value, Database db, Transaction tr, Action cancel)
    { cancel(); Document document = Application.DocumentManager.MdiActiveDocument; Need(document is not null && document.Database.UnmanagedObject == db.UnmanagedObject && !db.TileMode && db.CurrentSpaceId == value.Block, "Activate this ordinary Paper sheet outside its model viewport.", "LAYOUT_NOT_ACTIVE"); int actualOverview = Application.GetSystemVariable("CVPORT") switch { short number => number, int number => number, _ => -1 }; Need(actualOverview == 1 && document.Editor.CurrentViewportObjectId == value.Overview,
        "Native Paper overview CVPORT1 must remain active.", "ACTIVE_VIEWPORT_PROTECTED"); Need(LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout) == value.Layout, "Native active layout differs from the requested sheet.", "LAYOUT_NOT_ACTIVE"); Need(CandidateReason(value, db, tr) is null, "Viewport is not an ordinary writable clipping candidate.", "UNSUPPORTED_VIEWPORT"); }
    /// <summary>
    /// Turns a request into the boundary and enabled state to write. Every check here runs before
    /// anything is changed.
    /// </summary>
    internal static Resolved Resolve(StructureWriteArguments args, SetViewportClipping358 edit, Database db, Transaction tr, Action cancel)
    {
        Need(args.EffectiveTargetSpace == "paper", "Viewport clipping requires explicit target_space paper.", "OUT_OF_SCOPE");
        EntityRef context = new(args.BridgeId, args.DocumentId, edit.Handle);
        Snapshot before = Capture(CadStructureWriter.Find(db, edit.LayoutHandle), CadStructureWriter.Find(db, edit.Handle), context, db, tr, cancel);
        // The token must equal the one from Read. MappingMetadata is called only for its checks:
        // it throws if the viewport's ACAD/MVIEW xdata cannot be typed or disagrees with the
        // current view height and center.
        Active(before, db, tr, cancel); Need(before.Token == edit.ClippingToken, "Viewport clipping state changed; read a fresh token.", "VIEWPORT_CLIPPING_STATE_CHANGED"); MappingMetadata(before.Metadata, before.View, cancel);
        Boundary? target = before.Clip;
        // A new boundary must pass ReadBoundary on this sheet, and its curve token must match the
        // one the caller inspected.
        if (edit.Action == "set_boundary") { target = ReadBoundary(CadStructureWriter.Find(db, edit.BoundaryHandle!), before.Block, before.Viewport, db, tr, cancel); Need(target.CurveToken == edit.BoundaryCurveToken, "Requested boundary geometry changed; inspect its native curve token again.", "CLIP_BOUNDARY_STATE_CHANGED"); }
        if (edit.Action is "enable" or "disable") Need(target is not null, "A retained boundary is required for enable/disable.", "CLIP_BOUNDARY_UNAVAILABLE");
        // clear gives (null, off); disable gives (current, off); enable gives (current, on);
        // set_boundary gives the new boundary with the requested Enabled value.
        ObjectId boundary = edit.Action == "clear" ? ObjectId.Null : target?.Id ?? ObjectId.Null; bool enabled = edit.Action switch { "clear" or "disable" => false, "enable" => true, _ => edit.Enabled!.Value };
        // A request that leaves both the boundary id and the clip flag as they are is refused with
        // NO_CHANGE.
        Need(boundary != (before.Clip?.Id ?? ObjectId.Null) || enabled != before.View.non_rect_clip_on, "Requested clipping state is already current.", "NO_CHANGE");
        // The source observation goes through a fresh budget before the resolved edit is returned.
        Resolved resolved = new(edit, before, target, boundary, enabled); new ModelInventoryBudget(cancel).Add(SourceObservation(resolved)); return resolved;
    }
    /// <summary>
    /// Pre-edit state plus current and target boundary details. Reverse links are left out of the
    /// boundary projections.
    /// </summary>
    internal static object SourceObservation(Resolved value) => new { layoutState = value.Before.LayoutState, view = value.Before.View, viewportMetadata = value.Before.Metadata, viewportAppearance = value.Before.Appearance, details = value.Before.Entities.Select(v => new { handle = Ref(value.Before.Context, v.Id).handle, v.Appearance, v.Viewport }), currentClipBoundary = value.Before.Clip is null ? null : new { value.Before.Clip.Shape, value.Before.Clip.Metadata, value.Before.Clip.Appearance, value.Before.Clip.CurveToken, value.Before.Clip.Frame }, targetClipBoundary = value.Target is null ? null : new { value.Target.Shape, value.Target.Metadata, value.Target.Appearance, value.Target.CurveToken, value.Target.Frame } };
    /// <summary>
    /// Reports the requested boundary (null when clearing) and the requested enabled flag, not
    /// values read back from the drawing.
    /// </summary>
    internal static ViewportClippingChange358 ProjectResult(int index, Resolved value) => new(index, value.Before.Context, Ref(value.Before.Context, value.Before.Layout), value.Edit.Action, value.ExpectedBoundary.IsNull ? null : Ref(value.Before.Context, value.ExpectedBoundary), value.ExpectedEnabled, "Retained native Paper viewport clipping link; viewing basis, engineering scale and Model-to-Paper placement remain. Native clipping may reframe the viewport to the boundary extents; verified view-height/center compensation preserves the same projected detail on Paper. Layer, frozen layers and selected boundary geometry remain. Target viewport/boundary readable root/owned data and their unrelated links remain. Other sheet members retain observed membership/owner/type/basic appearance and viewport cameras; unrelated private data and opaque native internals are unobserved. This does not create/copy/erase a viewport or boundary, transfer a sheet, or attach annotation followers.");
    /// <summary>
    /// Runs inside the write transaction just before Set. The token still has to match, and a
    /// target boundary is re-read and compared field by field. This is needed because the token
    /// covers only the current clip's full details, while other sheet members contribute just their
    /// appearance.
    /// </summary>
    internal static void Verify(Resolved value, Database db, Transaction tr, Action cancel)
    { Snapshot now = Capture(value.Before.Layout, value.Before.Viewport, value.Before.Context, db, tr, cancel); Active(now, db, tr, cancel); Need(now.Token == value.Before.Token, "Viewport/sheet changed before its clipping write.", "VIEWPORT_CLIPPING_STATE_CHANGED"); if (value.Target is not null) { Boundary current = ReadBoundary(value.Target.Id, value.Before.Block, value.Before.Viewport, db, tr, cancel); Same(value.Target.Shape, current.Shape, "Target boundary geometry changed before clipping.", cancel); Same(value.Target.Metadata, current.Metadata, "Target boundary readable metadata changed before clipping.", cancel); Same(value.Target.Appearance, current.Appearance, "Target boundary appearance changed before clipping.", cancel); Need(SameFrame(value.Target.Frame, current.Frame), "Target boundary native extents changed before clipping.", "VIEWPORT_CLIPPING_STATE_CHANGED"); Need(value.Target.Reverse == current.Reverse, "Target boundary reverse link changed before clipping.", "VIEWPORT_CLIPPING_STATE_CHANGED"); } }
    /// <summary>
    /// Drops every reactor_links entry whose string equals this viewport's handle (ignoring case),
    /// so such a reactor does not count as a metadata difference. The remaining entries are
    /// reparsed because a JsonNode can belong to only one parent array.
    /// </summary>
    private static JsonElement WithoutViewportReactor(JsonElement metadata, EntityRef viewport)
    { JsonObject root = JsonNode.Parse(metadata.GetRawText())!.AsObject(); JsonArray reactors = root["reactor_links"]!.AsArray(); root["reactor_links"] = new JsonArray(reactors.Where(v => !string.Equals(v?.GetValue<string>(), viewport.handle, StringComparison.OrdinalIgnoreCase)).Select(v => v is null ? null : JsonNode.Parse(v.ToJsonString())).ToArray()); return Wire.Element(root); }
    /// <summary>
    /// Rewrites the viewport metadata so that MVIEW values derived from the camera can change.
    /// Xdata is walked in groups that each start at a 1001 entry, and only a group whose app name
    /// is ACAD followed by a 1000 entry of MVIEW is processed.
    /// </summary>
    private static JsonElement MappingMetadata(JsonElement metadata, ViewportProperties view, Action cancel)
    {
        // Rebuilds the exact double from its stored hex bit pattern, so no precision is lost.
        // Example: bits 3FF0000000000000 decode to 1.0.
        double Number(JsonElement value) { Need(value.ValueKind == JsonValueKind.Object && value.GetProperty("native_type").GetString() == "double", "Existing ACAD/MVIEW number has no readable native double representation.", "UNSUPPORTED_VIEWPORT"); double number = BitConverter.Int64BitsToDouble((long)ulong.Parse(value.GetProperty("bits").GetString()!, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)); Need(double.IsFinite(number), "Existing ACAD/MVIEW number is nonfinite.", "UNSUPPORTED_VIEWPORT"); return number; }
        // A point or vector becomes its coordinates, each decoded through Number.
        double[] Point(JsonElement value) { Need(value.ValueKind == JsonValueKind.Object && value.GetProperty("native_type").GetString() is "Point3d" or "Vector3d", "Existing ACAD/MVIEW point has no readable native 3D representation.", "UNSUPPORTED_VIEWPORT"); return value.GetProperty("coordinates").EnumerateArray().Select(Number).ToArray(); }
        JsonObject root = JsonNode.Parse(metadata.GetRawText())!.AsObject(); if (root["xdata"] is not JsonArray data) return Wire.Element(root);
        // next ends at the following 1001 marker or the end of the array. A non-matching group is
        // skipped by setting index to next − 1, so the loop increment lands on the next marker.
        for (int index = 0; index < data.Count; index++) { cancel(); JsonObject marker = data[index]!.AsObject(); if (marker["code"]!.GetValue<int>() != 1001) continue; int next = index + 1; for (; next < data.Count && data[next]!["code"]!.GetValue<int>() != 1001; next++) cancel(); if (marker["value"]!.GetValue<string>() != "ACAD" || index + 1 >= next || data[index + 1]!["code"]!.GetValue<int>() != 1000 || data[index + 1]!["value"]!.GetValue<string>() != "MVIEW") { index = next - 1; continue; }
            // Each element is typed by its xdata code: 1000–1003 as strings, 1070 as int, 1040 as
            // double, 1010 as a point. Any other code throws UNSUPPORTED_VIEWPORT.
            List<ViewportDataValue> typed = new(); for (int element = index; element < next; element++) { cancel(); Need(data[element] is JsonObject, "Existing ACAD/MVIEW element is not a typed native value.", "UNSUPPORTED_VIEWPORT"); JsonElement itemElement = Wire.Element(data[element]!); JsonElement code = itemElement.GetProperty("code"), payload = itemElement.GetProperty("value"); object? item = code.GetInt32() switch { 1000 or 1001 or 1002 or 1003 => payload.GetString(), 1070 => payload.GetInt32(), 1040 => Number(payload), 1010 => Point(payload), _ => throw new DomainException("UNSUPPORTED_VIEWPORT", "Existing ACAD/MVIEW typed representation is unsupported.", false) }; typed.Add(new(code.GetInt32(), item)); }
            ViewportMviewData.Validate(typed.ToArray(), cancel);
            // Offsets count from the group marker, so typed[position] and data[index + position]
            // are the same element. Each checked value is replaced by a fixed placeholder, so
            // before/after comparisons ignore these three numbers while still requiring them to
            // match the live view.
            foreach ((int position, double value) in new[] { (7, view.view_height), (8, view.view_center[0]), (9, view.view_center[1]) }) { cancel(); object? item = typed[position].Value; Need(item is double native && Near(value, native), "Legacy MVIEW coordinates disagree with the observed native clipping map.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED"); data[index + position]!["value"] = JsonValue.Create("verified_clipping_mapping_coordinate_" + position); }
            index = next - 1;
        }
        return Wire.Element(root);
    }
    /// <summary>
    /// The boundary's shape, extents and appearance must be unchanged, and its metadata may differ
    /// only by a reactor pointing at this viewport. Afterwards it must be linked to this viewport
    /// only if it is the requested boundary; a replaced boundary must end up unlinked.
    /// </summary>
    private static void PreserveBoundary(Boundary expected, Resolved value, Database db, Transaction tr, Action cancel)
    { Boundary actual = ReadBoundary(expected.Id, value.Before.Block, value.Before.Viewport, db, tr, cancel); Same(expected.Shape, actual.Shape, "Native clipping changed retained boundary geometry.", cancel); Need(SameFrame(expected.Frame, actual.Frame), "Native clipping changed retained boundary extents.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED"); Same(expected.Appearance, actual.Appearance, "Native clipping changed retained boundary appearance.", cancel); Same(WithoutViewportReactor(expected.Metadata, value.Before.Context), WithoutViewportReactor(actual.Metadata, value.Before.Context), "Native clipping changed boundary metadata or unrelated dependencies.", cancel); ObjectId expectedReverse = expected.Id == value.ExpectedBoundary ? value.Before.Viewport : ObjectId.Null; Need(actual.Reverse == expectedReverse, "Actual boundary-to-viewport reverse association differs from the requested link.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED"); }
    /// <summary>
    /// Post-write check of one edit, with the whole group passed in so that changes made by the
    /// other edits are tolerated.
    /// </summary>
    private static void VerifyDesired(Resolved value, IReadOnlyDictionary<ObjectId, Resolved> group, Database db, Transaction tr, Action cancel)
    {
        Snapshot current = Capture(value.Before.Layout, value.Before.Viewport, value.Before.Context, db, tr, cancel); Active(current, db, tr, cancel);
        Need((current.Clip?.Id ?? ObjectId.Null) == value.ExpectedBoundary && current.View.non_rect_clip_on == value.ExpectedEnabled, "Native clipping properties differ from the requested state.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED");
        PreserveView(value, current.View);
        LayoutCreateValidation.RequireSame(value.Before.LayoutState, current.LayoutState);
        // Metadata must match except for the three MVIEW coordinates that MappingMetadata has
        // re-verified and masked.
        Same(MappingMetadata(value.Before.Metadata, value.Before.View, cancel), MappingMetadata(current.Metadata, current.View, cancel), "Viewport root/readable owned metadata changed outside its verified derived clipping coordinates.", cancel);
        Same(value.Before.Appearance, current.Appearance, "Viewport appearance changed during clipping.", cancel);
        // The set of member ids must be identical; the order of members is not compared here.
        Need(value.Before.Entities.Select(v => v.Id).ToHashSet().SetEquals(current.Entities.Select(v => v.Id)), "Sheet membership changed during clipping.", "VIEWPORT_CLIPPING_VERIFICATION_FAILED");
        // When the current and target boundaries are the same curve (enable or disable), it is
        // checked only once.
        Boundary[] knownBoundaries = new[] { value.Before.Clip, value.Target }.Where(v => v is not null).Select(v => v!).DistinctBy(v => v.Id).ToArray();
        // Collects boundaries touched by any edit in the group. These are checked by
        // PreserveBoundary in their own edit's pass, so the member loop below skips them.
        HashSet<ObjectId> changedBoundaries = new(group.Values.SelectMany(v => new[] { v.Before.Clip, v.Target }).Where(v => v is not null).Select(v => v!.Id));
        foreach (Boundary before in knownBoundaries) { cancel(); PreserveBoundary(before, value, db, tr, cancel); }
        // Single cannot miss, given the set equality above. A viewport edited elsewhere in the
        // group is checked against its own edit's compensation; any other viewport must be
        // unchanged.
        foreach (SheetEntity old in value.Before.Entities) { cancel(); if (old.Id == value.Before.Viewport || changedBoundaries.Contains(old.Id)) continue; SheetEntity after = current.Entities.Single(v => v.Id == old.Id); Same(old.Appearance, after.Appearance, "Unrelated sheet entity appearance changed.", cancel); if (old.Viewport is not null) { if (group.TryGetValue(old.Id, out Resolved? detail)) PreserveView(detail, after.Viewport!); else ViewportWriteValidation.RequireSame(old.Viewport, after.Viewport!); } }
    }
    /// <summary>
    /// Writes one clipping change and then restores the camera. Cancellation is checked between
    /// native mutations.
    /// </summary>
    private static StructureChange Set(int index, Resolved value, Database db, Transaction tr, WriteJob job)
    {
        // The viewport must really be open for write, belong to this database, and still be owned
        // by the recorded sheet block.
        job.CheckCancellation(); Viewport viewport = (Viewport)tr.GetObject(value.Before.Viewport, OpenMode.ForWrite); Need(viewport.IsWriteEnabled && DatabaseMatches(viewport, db) && viewport.OwnerId == value.Before.Block, "Native clipping target is not the proved writable viewport.", "VIEWPORT_CLIPPING_STATE_CHANGED");
        // When the boundary changes, clipping is switched off before the new clip entity id is
        // assigned, and only then is the requested flag set.
        if (value.ExpectedBoundary != (value.Before.Clip?.Id ?? ObjectId.Null))
        { job.CheckCancellation(); viewport.NonRectClipOn = false; job.CheckCancellation(); viewport.NonRectClipEntityId = value.ExpectedBoundary; }
        job.CheckCancellation(); viewport.NonRectClipOn = value.ExpectedEnabled; job.CheckCancellation();
        // The frame is read back after clipping because native clipping may reframe the viewport.
        // The compensation is computed from that actual frame.
        PaperFrame current = Frame(viewport); RequireFrame(value, current); var camera = Camera(value.Before.View, current);
        double[] target = value.Before.View.view_target; job.CheckCancellation(); Point3d actualTarget = viewport.ViewTarget;
        // The view target is compared exactly and restored from the pre-edit value only when it
        // differs.
        if (actualTarget.X != target[0] || actualTarget.Y != target[1] || actualTarget.Z != target[2]) { job.CheckCancellation(); viewport.ViewTarget = new Point3d(target[0], target[1], target[2]); }
        // View height and center are written only when they differ beyond Near, so unchanged
        // values are not rewritten.
        if (!Near(viewport.ViewHeight, camera.Height)) { job.CheckCancellation(); viewport.ViewHeight = camera.Height; }
        job.CheckCancellation(); Point2d actualCenter = viewport.ViewCenter; if (!Near(actualCenter.X, camera.Center.X) || !Near(actualCenter.Y, camera.Center.Y)) { job.CheckCancellation(); viewport.ViewCenter = camera.Center; }
        return new StructureChange(index, value.Edit.Operation, value.Before.Context, "viewport", value.Before.Name + ":" + value.Before.Context.handle, false, null);
    }
    /// <summary>
    /// Runs three passes. All edits are re-verified before any write, so one stale edit stops the
    /// whole group. All writes are then made, and each result is checked only after every write, so
    /// each check sees the others' effects. ToDictionary throws if two edits target the same
    /// viewport.
    /// </summary>
    internal static StructureChange[] ApplyGroup(IReadOnlyDictionary<int, Resolved> values, Database db, Transaction tr, WriteJob job)
    {
        foreach (Resolved value in values.Values) { job.CheckCancellation(); Verify(value, db, tr, job.CheckCancellation); }
        List<StructureChange> result = new(); foreach (KeyValuePair<int, Resolved> pair in values) { job.CheckCancellation(); result.Add(Set(pair.Key, pair.Value, db, tr, job)); }
        var group = values.Values.ToDictionary(v => v.Before.Viewport);
        foreach (Resolved value in values.Values) { job.CheckCancellation(); VerifyDesired(value, group, db, tr, job.CheckCancellation); }
        return result.ToArray();
    }
    /// <summary>
    /// Re-runs VerifyDesired in a new transaction after the commit. The transaction is disposed
    /// without being committed, so this pass only reads.
    /// </summary>
    internal static void VerifyCommitted(IReadOnlyDictionary<int, Resolved> values, Database db, Action cancel)
    { using Transaction tr = db.TransactionManager.StartTransaction(); var group = values.Values.ToDictionary(v => v.Before.Viewport); foreach (Resolved value in values.Values) { cancel(); VerifyDesired(value, group, db, tr, cancel); } }
    /// <summary>
    /// Frame center (X, Y, Z) and size in Paper units.
    /// </summary>
    internal sealed record PaperFrame(double X, double Y, double Z, double Width, double Height);
    /// <summary>
    /// Reverse is the viewport the curve was linked to when it was read, or null; Frame is its
    /// extents.
    /// </summary>
    internal sealed record Boundary(ObjectId Id, ObjectId Reverse, JsonElement Shape, JsonElement Metadata, JsonElement Appearance, string CurveToken, PaperFrame Frame);
    internal sealed record SheetEntity(ObjectId Id, JsonElement Appearance, ViewportProperties? Viewport);
    /// <summary>
    /// Overview is the number-1 viewport id; Token is the Digest of the captured state.
    /// </summary>
    internal sealed record Snapshot(ObjectId Layout, ObjectId Block, ObjectId Overview, ObjectId Viewport, EntityRef Context, string Name, LayoutProperties LayoutState, ViewportProperties View, JsonElement Metadata, JsonElement Appearance, Boundary? Clip, SheetEntity[] Entities, string Token);
    /// <summary>
    /// ExpectedBoundary is null when clearing; ExpectedEnabled is the clip flag to be written.
    /// </summary>
    internal sealed record Resolved(SetViewportClipping358 Edit, Snapshot Before, Boundary? Target, ObjectId ExpectedBoundary, bool ExpectedEnabled);
}
