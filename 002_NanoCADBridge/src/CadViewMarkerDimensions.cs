/*
 * Pages through a layout's dimensions and reads each one's stored projected-dimension association.
 * Each dimension becomes a verified row, an incomplete row, or is skipped. A verified row needs a
 * link to the given view and at least one anchor slot carrying the requested marker. An incomplete
 * row has no association or an association whose links are not complete. Rows are kept only while
 * their serialized size fits within the room budget. The result tells the caller where the next
 * page should start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Owns only the currently opened exact local ProjectedDimension -> view anchor-slot evidence.
/// This is not a registry, geometric discovery, full readiness, or dimension mutation.
/// </summary>
internal static class CadViewMarkerDimensions
{
    /// <summary>
    /// Needs an open transaction. cancel is invoked before each dimension is read, so a
    /// cancellation stops the page between rows.
    /// </summary>
    internal static object Read(
        List<ObjectId> dimensions,
        MarkerDimensionPage page,
        Entity view,
        McObjectId viewId,
        int marker,
        DocumentState state,
        Transaction tx,
        string instance,
        Action cancel,
        int room)
    {
        // A StartIndex equal to the inventory count passes this check and returns an empty,
        // complete page.
        if (page.StartIndex > dimensions.Count)
            throw new DomainException("INVALID_ARGUMENT", "The dimension page starts beyond the selected layout inventory.");
        var verified = new List<object>();
        var incompleteViewRows = new List<object>();
        var space = ((BlockTable)tx.GetObject(view.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var viewRef = new EntityRef(instance, state.Id, Validation.NormalizeHandle(view.Handle.ToString()));
        var nativeView = viewId.ToString();
        var scannedEnd = page.StartIndex;
        // Starting at 1024 reserves that many bytes of room for the envelope fields around the
        // rows.
        int used = 1024;
        // end is clamped to the inventory, so StartIndex 90, PageSize 50 and Count 100 give end
        // 100. scannedEnd advances after skipped dimensions too, so those count as scanned.
        for (int index = page.StartIndex, end = page.StartIndex + Math.Min(page.PageSize, dimensions.Count - page.StartIndex); index < end; index++, scannedEnd = index)
        {
            cancel();
            var dimension = (Dimension)tx.GetObject(dimensions[index], OpenMode.ForRead);
            // The last argument flags dimensions whose owner is not model space.
            var common = EntityAdapter.Summary(dimension, space, instance, state.Id, dimension.OwnerId != space);
            var association = CadProjectedDimensionAssociationReader.ReadLoaded(
                dimension, common, cancel, validateOnly: false, includeDependents: false);
            var associationElement = association is null ? default : Wire.Element(association);
            object? row;
            List<object> rows;
            if (association is null || !associationElement.GetProperty("links_complete").GetBoolean())
            {
                row = new { dimension_ref = common.@ref, reason = association is null ? "no_verified_local_view_association" : associationElement.GetProperty("unavailable_reason").GetString() };
                rows = incompleteViewRows;
            }
            else
            {
                // A link must match both the native view id, compared case-insensitively, and the
                // normalized view handle.
                if (!associationElement.GetProperty("links").EnumerateArray().Any(link =>
                    string.Equals(link.GetProperty("view_mc_id").GetString(), nativeView, StringComparison.OrdinalIgnoreCase)
                    && link.GetProperty("view_ref").GetProperty("handle").GetString() == viewRef.handle))
                    continue;
                // Keeps only non-null anchors that come from this view and carry the requested
                // marker.
                var slots = associationElement.GetProperty("anchors").EnumerateArray()
                    .Where(anchor => !anchor.GetProperty("is_null").GetBoolean() && string.Equals(anchor.GetProperty("source_mc_id").GetString(), nativeView, StringComparison.OrdinalIgnoreCase)
                        && anchor.GetProperty("gs_marker").GetInt32() == marker)
                    .Select(anchor => anchor.GetProperty("slot").GetInt32()).ToArray();
                if (slots.Length == 0)
                    continue;
                row = new { dimension_ref = common.@ref, dimension_type = dimension.GetType().Name, anchor_slots = slots };
                rows = verified;
            }
            // The extra byte allows for the separator between rows.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(row, Wire.Json).Length + 1;
            if ((long)used + bytes > room)
            {
                // If the first row of a page cannot fit, no page could ever advance, so this
                // throws. A later row that does not fit ends the page, and scannedEnd stays on
                // that row so the next page retries it.
                if (index == page.StartIndex) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "A marker dimension row exceeds the available serialized response budget.");
                break;
            }
            used += bytes;
            rows.Add(row);
        }
        // next_start is null once the whole inventory has been scanned.
        return new
        {
            view_ref = viewRef, marker,
            association_completeness = "local_stored_view_anchor_slots", page_start = page.StartIndex,
            inventory_dimension_count = dimensions.Count,
            rows_scanned_in_page = scannedEnd - page.StartIndex,
            next_start = scannedEnd < dimensions.Count ? new int?(scannedEnd) : null,
            is_complete = scannedEnd == dimensions.Count,
            dimensions = verified, incomplete_view_associations = incompleteViewRows
        };
    }
}
