/*
 * Reads the stored drawing-view association of one dimension through MultiCAD and a native adapter
 * loaded from model history, and reports it as an anonymous row. ReadLoaded maps the Teigha
 * dimension to a MultiCAD id in the active document and returns null unless that id is a
 * McDimension. It then calls the adapter with fixed-size output buffers and unpacks the state
 * integers, three anchor slots and ten text segments into a NativeState. Unless only validation is
 * asked, it resolves the drawing view through Link inside an open-close transaction. Domain,
 * Teigha and invalid-operation failures become an "unavailable" row with cleared links instead of
 * propagating.
 */
using NanoCAD.Contracts;
using McDatabaseServices = Multicad.DatabaseServices;
using Multicad;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadProjectedDimensionAssociationReader
{
    /// <summary>
    /// The stored view association of one loaded dimension, read through the native model-history
    /// adapter. Null when MultiCAD holds no dimension object for it (an ordinary dimension). When
    /// the adapter or the stored record cannot be read, the row reports status "unavailable" with
    /// the reason and no links. With <paramref name="validateOnly"/> the stored record is returned
    /// without resolving its links; with <paramref name="includeDependents"/> each link also lists
    /// the view's source parts.
    /// Native layout: state = associative, view classifier, snap indicator, dimension type,
    /// stored parameters available (-1 unknown); per slot four flags (null anchor, parameter
    /// stored, evaluated point absent, snap point absent) and six coordinates; text segments are
    /// the dimension, owner document and view work IDs, the three slot source IDs, the three slot
    /// complex references and the viewport reference.
    /// </summary>
    internal static object? ReadLoaded(Teigha.DatabaseServices.Dimension source, EntitySummary summary, Action cancel,
        bool validateOnly = false, bool includeDependents = false)
    {
        // Null means no MultiCAD association is read: the dimension has no database or id, the
        // active MultiCAD document is missing, or the working database is not this dimension's.
        cancel();
        var database = source.Database;
        if (database is null || source.ObjectId.IsNull) return null;
        var lookup = McDatabaseServices.McDocument.ActiveDocument;
        if (lookup is null || lookup.ID.IsNull || Teigha.DatabaseServices.HostApplicationServices.WorkingDatabase != database) return null;
        var id = McObjectId.FromHandle(source.Handle.Value, lookup.ID);
        if (id.IsNull || id.GetObject() is not Multicad.Dimensions.McDimension) return null;
        var a = new NativeState { summary = summary, cancel = cancel, anchors = new(), links = new(), dimensionId = id.ToString() };
        string? reason = null;
        bool linksComplete = false;
        try
        {
            var read = NativeModelHistory421.LoadProjectedDimensionAssociation();
            int[] state = new int[5], flags = new int[12], markers = new int[3], textLengths = new int[10];
            double[] parameters = new double[3], points = new double[18];
            long[] data = new long[3];
            var text = new char[4096];
            cancel();
            // The adapter fills the arrays in place; text receives all ten segments back to back,
            // and required reports how many characters they need.
            var status = read(lookup.Path ?? "", id.ToString(), state, flags, markers, parameters, data, points, textLengths, text, text.Length, out var required);
            // Accepted only when status is 0, the text fitted in the 4096-character buffer, and
            // the segment lengths are non-negative and sum to no more than required; otherwise the
            // catch below turns the failure into an unavailable row.
            Need(status == 0 && required <= text.Length && textLengths.All(length => length >= 0) && textLengths.Sum() <= required,
                $"The native adapter did not return a complete stored association (status {status}).");
            var segments = new string?[textLengths.Length];
            // Segments are cut consecutively: with lengths 3, 0, 5 the first is text[0..3), the
            // second is null and the third is text[3..8). A zero length always becomes null.
            for (int index = 0, offset = 0; index < textLengths.Length; offset += textLengths[index], index++)
                segments[index] = textLengths[index] == 0 ? null : new string(text, offset, textLengths[index]);
            // Negative state values mean unknown and map to null; state[4] counts as available
            // only when it is exactly 1.
            a.nativeAssociative = state[0] < 0 ? null : state[0] != 0;
            a.nativeViewClassifier = state[1] < 0 ? null : state[1] != 0;
            a.classification = a.nativeViewClassifier == true ? "native_drawing_view_classifier" : "stored_native_view_anchors";
            a.nativeViewSnapIndicator = state[2] < 0 ? null : state[2];
            a.dimensionType = state[3] < 0 ? null : state[3];
            a.storedAvailable = state[4] == 1;
            a.ownerId = segments[1];
            a.drawingViewId = segments[2];
            // A missing dimension segment is accepted; a present one must match this dimension's
            // id, ignoring case.
            Need(segments[0] is null || string.Equals(segments[0], a.dimensionId, StringComparison.OrdinalIgnoreCase),
                "The stored association belongs to another dimension.");
            var b = new ReadState { flags = flags, points = points, database = database, lookup = lookup, owner = lookup };
            // Slot s uses flags[4s] to flags[4s+3]: the first marks a null anchor, whose fields
            // are all null except viewport_reference, and the second decides whether parameters[s]
            // is reported.
            for (var cursor = new Cursor(); cursor.slot < 3; cursor.slot++)
            {
                cancel();
                var isNull = flags[cursor.slot * 4] != 0;
                // Point reads the evaluated (0) and snap (1) points through the shared cursor; a
                // non-null anchor without an evaluated point gets evaluation_unavailable_reason.
                var evaluated = isNull ? null : Point(0, ref b, ref cursor);
                var snap = isNull ? null : Point(1, ref b, ref cursor);
                a.anchors.Add(new
                {
                    slot = cursor.slot,
                    is_null = isNull,
                    source_mc_id = isNull ? null : segments[3 + cursor.slot],
                    gs_marker = isNull ? (int?)null : markers[cursor.slot],
                    parameter = isNull || flags[cursor.slot * 4 + 1] == 0 ? (double?)null : parameters[cursor.slot],
                    data = isNull ? null : data[cursor.slot].ToString(System.Globalization.CultureInfo.InvariantCulture),
                    complex_reference = isNull ? null : segments[6 + cursor.slot],
                    viewport_reference = segments[9],
                    evaluated_point_wcs = evaluated,
                    dimension_snap_point = snap,
                    dimension_snap_point_scope = "dimension_wcs",
                    evaluation_unavailable_reason = isNull || evaluated is not null ? null : "native_evaluation_unavailable",
                });
            }
            // Links are resolved only when not validating and a view id was stored; linksComplete
            // is set only after Link returns, so a failure inside it leaves the flag false.
            if (!validateOnly && a.drawingViewId is not null)
            {
                using var transaction = database.TransactionManager.StartOpenCloseTransaction();
                b.transaction = transaction;
                a.links.Add(Link(ParseId(a.drawingViewId), source, includeDependents, ref a, ref b));
                linksComplete = true;
            }
        }
        catch (Exception error) when (error is DomainException or Teigha.Runtime.Exception or InvalidOperationException)
        {
            // Anchors and header fields read before the failure are kept, but links are cleared so
            // a partial link list is never reported.
            reason = Reason(error);
            a.links.Clear();
        }
        // active needs both a clean read and a native associative flag of true; a clean read
        // without a link still reports no_stored_drawing_view_link.
        return new
        {
            kind = "mcs_dimension_view",
            active = reason is null && a.nativeAssociative == true,
            status = reason is null ? "observed" : "unavailable",
            native_associative = a.nativeAssociative,
            native_view_classifier = a.nativeViewClassifier,
            classification = a.classification,
            dimension_mc_id = a.dimensionId,
            owner_document_id = a.ownerId,
            links_complete = linksComplete,
            drawing_view_mc_id = a.drawingViewId,
            native_view_snap_indicator = a.nativeViewSnapIndicator,
            dimension_type = a.dimensionType,
            anchors = a.anchors.ToArray(),
            links = a.links.ToArray(),
            unavailable_reason = reason ?? (linksComplete ? null : "no_stored_drawing_view_link"),
            stored_anchor_parameters_available = a.storedAvailable,
            stored_anchor_parameters_unavailable_reason = a.storedAvailable ? null : reason ?? "native_parameters_not_stored",
            scope = "local_document",
            measurement = a.measurement,
        };
    }

    /// <summary>
    /// The link to the owning drawing view: its physical entity must sit under the dimension's own
    /// owner, and every source body is resolved to a live local entity.
    /// </summary>
    private static object Link(McObjectId viewId, Teigha.DatabaseServices.Dimension source, bool includeDependents, ref NativeState a, ref ReadState b)
    {
        // The stored id must resolve to a DrawingView whose own ID equals it; Physical then ties
        // the view's entity to the dimension's owner.
        var view = viewId.GetObject() as Multicad.Mc3D.DrawingView;
        Need(view is not null && view.ID == viewId, "The stored view work ID does not name a live native drawing view.");
        var physical = Physical(viewId, source.OwnerId, ref a, ref b);
        // Each 3D entity in the view contributes its top-level id; null ids are dropped and
        // duplicates removed, so two bodies under one top-level id give one source.
        var sources = view!.GetAll3dEntitiesInView().Select(item => item.TopId).Where(item => !item.IsNull).Distinct().ToArray();
        var sourceRefs = new List<EntityRef>();
        var parts = new List<object>();
        foreach (var item in sources)
        {
            a.cancel();
            long handle = 0; var document = McObjectId.Null;
            // Each source must convert to a nonzero handle, which is written in hex and normalized
            // into an EntityRef for the summary's bridge instance and document.
            Need(item.ToHandle(ref handle, ref document) && handle != 0, "A view source has no addressable physical handle.");
            var reference = new EntityRef(a.summary.@ref.bridge_instance_id, a.summary.@ref.document_id, Validation.NormalizeHandle(handle.ToString("X")));
            sourceRefs.Add(reference);
            if (includeDependents) parts.Add(new { @ref = reference, mc_id = item.ToString(), body_name = (string?)null, dwg_material_handle = (string?)null });
        }
        // Markers of the non-null anchors are read back from their wire form; only one distinct
        // marker is reported, while zero or several give null and the unavailable reason.
        var markers = a.anchors.Select(anchor => Wire.Element(anchor)).Where(anchor => !anchor.GetProperty("is_null").GetBoolean())
            .Select(anchor => anchor.GetProperty("gs_marker").GetInt32()).Distinct().ToArray();
        return new
        {
            view_ref = Entity(physical.ObjectId, ref a),
            view_mc_id = viewId.ToString(),
            owner_document_id = a.ownerId ?? b.owner.ID.ToString(),
            native_anchor_count = a.anchors.Count(anchor => !Wire.Element(anchor).GetProperty("is_null").GetBoolean()),
            source_refs = sourceRefs.ToArray(),
            source_mc_ids = sources.Select(item => item.ToString()).ToArray(),
            view_status = view.Status.ToString(),
            is_suppressed = view.IsSuppressed,
            auto_update_enabled = !view.PreviewMode,
            scale = view.DbEntity.DScale,
            drawing_scale = view.DbEntity.DScale,
            healthy = !view.IsSuppressed && view.Status == Multicad.Mc3D.HistoryItemStatus.Ok,
            source_gs_marker = markers.Length == 1 ? markers[0] : (int?)null,
            source_gs_marker_unavailable_reason = markers.Length == 1 ? null : "anchors_span_several_markers",
            source_parts = parts.ToArray(),
            marker_sources = Array.Empty<object>(),
        };
    }
}
