/*
 * Builds a read-only JSON snapshot that relates a selected solid to a requested extrude feature
 * ID. Every object-derived value goes through a guarded field reader, so a failing read leaves
 * that key null and adds a note instead of aborting the rest. The selected body is converted to a
 * drawing handle and checked against the database. If the request is a braced, non-empty GUID that
 * resolves to a feature with that exact ID, the feature's host solid is checked the same way. All
 * values and notes are serialized together via Wire.Element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Drawing;
using Multicad.Geometry;
using Multicad.Mc3D;
using M3D = Multicad.Mc3D;
using McDb = Multicad.DatabaseServices.McDbObject;
using MsMc = Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelExtrusionScopeDiagnostics412
{
    /// <summary>Exhaustive read-only mapping of the one bounded editor evidence.  Every object-derived property of
    /// the selected Representation and the requested feature is read independently, exact GUID values are kept
    /// separate from observed owners/hosts, and an unavailable value cannot become publication evidence.</summary>
    internal static JsonElement Describe(string requested, Mc3dSolid selected, McObjectId drawing,
        MsMc.ObjectId representation, IEnumerable<McObjectId> contents, DocumentState state, MsMc.Transaction tx,
        Action cancel)
    {
        var values = new Dictionary<string,object>();
        var notes = new List<object>();
        // Cancellation is checked before every read and OperationCanceledException is excluded
        // from the filter, so it still propagates. Any other exception stores null under the name
        // and records its type name plus the DomainException code, if there is one.
        Action<string, Func<object>> field = (string name, Func<object> read) => { cancel();
            try { values[name] = read(); } catch (Exception ex) when (!(ex is OperationCanceledException)) {
                values[name] = null; notes.Add(new { field = name, diagnostic = ex.GetType().Name, code = (ex as DomainException)?.Error.code }); } };
        // Reports whether the ID converts to a handle, whether that handle maps to a live object
        // (not null, erased or effectively erased), and whether an ID rebuilt from the handle and
        // drawing equals the original. Only live objects are opened, read-only; a handle of 255 is
        // reported as "FF".
        object Dwg(McObjectId native)
        {
            long handle = 0; McObjectId owner = default;
            bool converted = native.ToHandle(ref handle, ref owner);
            MsMc.ObjectId dbId = MsMc.ObjectId.Null;
            if (handle != 0) state.Document.Database.TryGetObjectId(new MsMc.Handle(handle), out dbId);
            bool live = !dbId.IsNull && !dbId.IsErased && !dbId.IsEffectivelyErased;
            McObjectId roundTrip = handle == 0 ? McObjectId.Null : McObjectId.FromHandle(handle, drawing);
            MsMc.DBObject dbObject = live ? tx.GetObject(dbId, MsMc.OpenMode.ForRead) : null;
            return new { converted, handle = handle == 0 ? null : ((ulong)handle).ToString("X"), handle_owner = Id(owner),
                drawing = Id(drawing), round_trip = Id(roundTrip), round_trip_matches = roundTrip == native, live,
                type = dbObject?.GetType().FullName, is_representation = live && dbId == representation };
        }
        // These values are written directly rather than through the guarded reader, so they can
        // never produce notes.
        values["requested_feature_id"] = requested;
        values["selected_drawing_document_id"] = Id(drawing);
        values["selected_representation_handle"] = representation.Handle.ToString();
        field("selected_body_id", () => Id(selected.ID));
        field("selected_owner_document_id", () => Id(((McDb)selected.DbEntity).Document.ID));
        field("selected_body_dwg_conversion", () => Dwg(selected.ID));
        // Membership here compares each ID's string form case-insensitively with the raw request
        // text; contents is enumerated twice.
        field("selected_history", () => new { count = contents.Count(), contains = contents.Any(id => id.ToString().Equals(requested, StringComparison.OrdinalIgnoreCase)),
            last = Id(selected.LastPartItemID) });
        // The "B" format accepts only the braced, hyphenated form and Guid.Empty is rejected;
        // otherwise no feature keys are written and only the note below records why.
        if (Guid.TryParseExact(requested, "B", out Guid guidValue) && guidValue != Guid.Empty)
        {
            var exact = new McObjectId(guidValue); ExtrudeFeature feature = null; bool matches = false;
            // The feature counts only when its own ID equals the requested one. If reading ID
            // throws after the lookup, matches stays false and the branch below is skipped.
            field("exact_feature_lookup", () => { feature = exact.GetObjectOfType<ExtrudeFeature>();
                matches = feature != null && feature.ID == exact; return new { requested = Id(exact), found = feature != null,
                    observed = feature == null ? null : Id(feature.ID), matches }; });
            if (feature != null && matches)
            {
                var found = feature; field("feature_owner_document_id", () => Id(((McDb)found.DbEntity).Document.ID));
                field("feature_host_solid_id", () => Id(found.HostSolidID)); Mc3dSolid host = null;
                // The host branch runs whenever HostSolid returns an object, even when identical
                // is false.
                field("feature_host_lookup", () => { host = found.HostSolid; return new { found = host != null, observed = host == null ? null : Id(host.ID), identical = host != null && host.ID == found.HostSolidID }; });
                if (host != null)
                {
                    var observed = host; field("feature_host_owner_document_id", () => Id(((McDb)observed.DbEntity).Document.ID));
                    field("feature_host_dwg_conversion", () => Dwg(observed.ID));
                    // Unlike selected_history, this tests membership by ID equality on freshly
                    // read history.
                    field("feature_host_history", () => { var hostContents = ModelInventoryBudget.History(observed, cancel);
                        return new { count = hostContents.Count, contains = hostContents.Contains(exact),
                            last = Id(observed.LastPartItemID) }; });
                }
            }
        }
        else notes.Add(new { field = "exact_feature_lookup", diagnostic = "InvalidBracedGuid", code = (string)null });
        values["diagnostic_scope"] = "exact_requested_ID_and_observed_native_hosts_only; no_owner_substitution_or_history_repair";
        values["observation_notes"] = notes;
        return Wire.Element(values);
    }
    /// <summary>
    /// Null IDs become null rather than a string, so absent values serialize as JSON null.
    /// </summary>
    internal static string Id(McObjectId id) => id.IsNull ? null : id.ToString();
}
