/*
 * Reads a planar sketch's geometry elements and checks them against the native 2D constraint
 * solver's object-to-constraint map and a previously captured JSON constraint observation,
 * producing one ModelSketchGeometryBindings365 record. Read first checks the owner and that the
 * sketch is outside edit mode. It then inventories each geometry element with its projection and
 * non-projection membership, and tests whether the element's graphics marker resolves back to the
 * same element with the same line or arc shape. Next it opens the sketch's local constraint
 * manager, checks its scope against the owner, the sketch and the scope recorded in the JSON, and
 * cross-checks constraint references in both directions. The cancel delegate is called between
 * steps and its OperationCanceledException propagates, while other failures become a result
 * carrying a reason.
 */
using System.Globalization;
using System.Text.Json;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>Actual-runtime geometry-element binding and solver identity under readonly observation.</summary>
internal static class ModelSketchGeometryBindingsReader365
{
    /// <summary>
    /// Every identity comparison and sort uses this string form, including comparisons against ids
    /// stored in the JSON observation.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    private static string? Optional(McObjectId id) => id.IsNull ? null : Key(id);

    /// <summary>
    /// Each failed check throws DomainException with code SKETCH_BINDING_UNAVAILABLE, which Read
    /// turns into a result whose reason is "code: message". DoesNotReturnIf lets the compiler treat
    /// the condition as true afterwards, so the non-null uses that follow compile cleanly.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message)
    { if (!value) throw new DomainException("SKETCH_BINDING_UNAVAILABLE", message); }

    /// <summary>
    /// Only line and arc geometries yield a comparable shape. Any other type, or null, returns
    /// null, and the later equality then stays null rather than false. The native segment wrappers
    /// are disposed right after conversion.
    /// </summary>
    private static object? Shape(EntityGeometry? geometry)
    {
        if (geometry?.GeometryType == GeometryType.Line)
        { using LineSeg3d line = geometry.LineSeg; return SketchGeometryReader.Line(line); }
        if (geometry?.GeometryType == GeometryType.Arc)
        { using CircArc3d arc = geometry.CircArc; return SketchGeometryReader.Arc(arc); }
        return null;
    }

    /// <summary>
    /// The last three strings are fixed statements of what the observation does not establish, and
    /// they are the same for every outcome.
    /// </summary>
    private static ModelSketchGeometryBindings365 Result(
        PlanarSketch sketch, McDocument owner, bool membersComplete, ModelSketchGeometryMember365[]? members,
        ModelSketchSolverScope365? scope, bool mappingComplete, ModelSketchSolverMember365[]? solver,
        string[]? missing, string? reason)
        => new("current_native_sketch_geometry_membership_marker_and_solver_identity_only", Key(sketch.ID),
            Key(owner.ID), membersComplete, members, scope, mappingComplete, solver, missing, reason,
            "not_established_by_membership_marker_or_constraint_reference",
            "not_evaluated; native_edit_mode_not_entered",
            "observation_only; no_geometry_setter_or_driving_variable_storage_binding_proved");

    /// <summary>Capture complete membership, full-owner query scope, and mapped constraint references of the actual sketch outside edit mode.</summary>
    internal static ModelSketchGeometryBindings365 Read(
        PlanarSketch sketch, McDocument owner, JsonElement constraints, Action cancel,
        bool observeConstraintState = false)
    {
        Dictionary<McObjectId, EntityGeometry>? geometry = null; Constraints2D? manager = null;
        ModelSketchGeometryMember365[]? members = null; ModelSketchSolverScope365? manager_scope = null;
        try
        {
            cancel();
            // Document?.ID is null when the entity has no document, so the comparison fails here
            // instead of throwing.
            Need(sketch.DbEntity.Document?.ID == owner.ID && !sketch.IsInEditMode,
                "The actual sketch owner must match and the sketch must be outside edit mode.");

            // These wrappers are owned by this method and disposed in finally, even when a later
            // check fails.
            geometry = sketch.GetAllItemsGeometry(false);
            Need(geometry is not null, "Current native geometry identity inventory returned null.");
            // The two calls differ only in which flag is set. The first list feeds each member's
            // non-projection flag and the second its projection flag.
            List<McObjectId> non = sketch.GetContainingObjects(true, false, false);
            List<McObjectId> projections = sketch.GetContainingObjects(false, true, false);
            Need(non is not null && projections is not null, "Current native nonprojection/projection membership returned null.");
            ModelInventoryBudget.Ids(non, cancel);
            ModelInventoryBudget.Ids(projections, cancel);
            var budget = new ModelInventoryBudget(cancel);
            var rows = new List<ModelSketchGeometryMember365>();
            // Markers are counted first so that a shared marker is never round-tripped. For
            // example, markers 5, 5, 7 and -1 give counts {5:2, 7:1}. Both 5-items get the shared
            // status, only the 7-item is resolved, and the -1 item is excluded and reported as
            // unavailable.
            var markerCounts = geometry.Values.Where(value => value != null && value.GSMarker != -1)
                .GroupBy(value => value.GSMarker).ToDictionary(group => group.Key, group => group.Count());
            // Sorting by the case-insensitive id string keeps the row order independent of
            // dictionary order.
            foreach (var pair in geometry.OrderBy(item => Key(item.Key), StringComparer.OrdinalIgnoreCase))
            {
                cancel();
                McObjectId id = pair.Key;
                Need(!id.IsNull && pair.Value != null, "Current native geometry contains an empty identity/wrapper.");
                int marker = pair.Value.GSMarker;
                // This initial status covers the cases where no round-trip is tried. A unique
                // marker starts as not_resolved and is overwritten below.
                string status = marker == -1 ? "native_marker_unavailable"
                    : markerCounts[marker] != 1 ? "native_marker_shared_by_multiple_geometry_items" : "native_marker_not_resolved";
                McObjectId resolved = McObjectId.Null; bool? equal = null;
                if (marker != -1 && markerCounts[marker] == 1)
                {
                    EntityGeometry? roundtrip = null;
                    try
                    {
                        // The resolver may return a new wrapper in roundtrip. The finally disposes
                        // it unless it is the inventory wrapper itself, which is disposed later
                        // with the rest.
                        resolved = sketch.GetSketchEntityByGsMarker(marker, ref roundtrip, true); cancel();
                        status = resolved.IsNull ? "native_marker_not_resolved"
                            : resolved == pair.Key ? "exact_current_element_roundtrip" : "native_marker_resolves_different_element";
                        // equal is computed even when the marker resolves to a different element,
                        // so it only means shape identity alongside
                        // exact_current_element_roundtrip, which is how the solver rows read it.
                        object? before = Shape(pair.Value); object? after = Shape(roundtrip);
                        if (before is not null && after is not null)
                            equal = SketchGeometryComparison.Same(Wire.Element(before), Wire.Element(after));
                    }
                    finally { if (roundtrip != null && !ReferenceEquals(roundtrip, pair.Value)) roundtrip.Dispose(); }
                }
                // The marker text uses the invariant culture and is null for -1. The resolved id
                // is null when no round-trip was tried or nothing resolved.
                var member = new ModelSketchGeometryMember365(Key(pair.Key), pair.Value.GeometryType.ToString(),
                    non.Contains(pair.Key), projections.Contains(pair.Key), marker == -1 ? null : marker.ToString(CultureInfo.InvariantCulture),
                    Optional(resolved), status, equal);
                if (observeConstraintState)
                {
                    // This query is opt-in. A failure other than cancellation is recorded on the
                    // row as the exception type name instead of aborting the read.
                    try { member = member with { fully_constrained = sketch.IsGeomFullyConstrained(pair.Key) }; }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    { member = member with { fully_constrained_unavailable_reason = $"Native query unavailable: {exception.GetType().Name}" }; }
                }
                budget.Add(member); rows.Add(member);
            }
            // Once members is assigned, the catch handlers report membersComplete as true together
            // with these rows, even if a later step fails.
            members = rows.ToArray();
            cancel();

            using (Plane3d plane = sketch.Plane)
            {
                // The plane wrapper stays alive until all solver work inside this block is done.
                manager = owner.Get2dConstraintsManager(Constraint2dNetType.LocalSketch, sketch.ID, plane);
                Need(manager is not null, "Actual readonly constraint manager is unavailable.");
                manager_scope = new ModelSketchSolverScope365(Key(manager.DocumentId), Optional(manager.PlanarSketchId),
                    Optional(manager.ScopeId), manager.ConstraintsNetworkType.ToString());
                // The scope id must be non-null. The `is var` pattern only names it for that null
                // test.
                Need(manager.DocumentId == owner.ID && manager.PlanarSketchId == sketch.ID && !(manager.ScopeId is var scope && scope.IsNull),
                    "Actual readonly constraint manager differs from the selected owner/sketch scope.");
                // The JSON must carry document_id, sketch_id, scope_id and network. A missing
                // property throws KeyNotFoundException and ends in the generic catch, with that
                // type name as the reason.
                Need(constraints.GetProperty("document_id").GetString() == Key(owner.ID) &&
                    constraints.GetProperty("sketch_id").GetString() == Key(sketch.ID) &&
                    constraints.GetProperty("scope_id").GetString() == Key(manager.ScopeId) &&
                    constraints.GetProperty("network").GetString() == manager_scope.network,
                    "The retained constraint observation belongs to a different native scope.");
                // A non-array "constraints" value is treated as empty. Ids are keyed
                // case-insensitively, and duplicate ids make ToDictionary throw ArgumentException,
                // which yields an unavailable result.
                var rawConstraints = constraints.GetProperty("constraints"); var byId = (rawConstraints.ValueKind == JsonValueKind.Array
                    ? rawConstraints.EnumerateArray().ToArray() : Array.Empty<JsonElement>()).ToDictionary(
                    value => value.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
                Dictionary<McObjectId, List<McObjectId>> map = manager.GetAllObjectsToConstraints(); cancel();
                Need(map is not null, "Native solver object-to-constraint map returned null; no empty-map claim.");
                var solver = new List<ModelSketchSolverMember365>();
                var mappedConstraints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var mapByObject = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // complete starts from the observation's own completeness flag, and the steps
                // below can only clear it.
                bool complete = constraints.GetProperty("constraints_complete").GetBoolean();
                foreach (var pair in map.OrderBy(item => Key(item.Key), StringComparer.OrdinalIgnoreCase))
                {
                    cancel(); Need(!pair.Key.IsNull && pair.Value is not null, "Native solver mapping contains a null object or unavailable constraint list.");
                    string[] ids = pair.Value.Select(Key).ToArray();
                    // A repeated or null constraint id on any solver object aborts the whole
                    // mapping through DomainException.
                    Need(pair.Value.All(id => !id.IsNull) && ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() == ids.Length,
                        "Native solver member repeats or lacks a constraint identity.");
                    mapByObject.Add(Key(pair.Key), ids.ToHashSet(StringComparer.OrdinalIgnoreCase));
                    // This is the forward check. Each constraint the solver attaches to this
                    // object must exist in the observation and name this object in its first,
                    // second or third reference, or complete becomes false. A reference property
                    // absent from the JSON throws and ends in the generic catch.
                    foreach (string constraintId in ids)
                    {
                        cancel(); mappedConstraints.Add(constraintId);
                        if (!byId.TryGetValue(constraintId, out JsonElement constraint)) complete = false;
                        else if (!new[] { "first", "second", "third" }.Any(name =>
                            constraint.GetProperty(name) is { ValueKind: JsonValueKind.Object } reference &&
                            reference.GetProperty("object_id").GetString() == Key(pair.Key))) complete = false;
                    }
                    // A solver object that is not a geometry member gets a null marker id and
                    // geometryEquivalent false.
                    var member = members.SingleOrDefault(member => member.element_id == Key(pair.Key));
                    string element = Key(pair.Key); string[] mappedIds = ids.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
                    string? markerId = member?.element_id;
                    // This is true only for an exact marker round-trip whose shapes compared
                    // equal. A null comparison counts as false.
                    bool geometryEquivalent = member?.marker_status == "exact_current_element_roundtrip" && (member.marker_geometry_equivalent ?? false);
                    var row = new ModelSketchSolverMember365(element, mappedIds, markerId, geometryEquivalent);
                    budget.Add(row); solver.Add(row);
                }
                // This is the reverse check. Each non-null reference in the observation must point
                // to an object whose native constraint list contains that constraint. A reference
                // that is not an object, or that lacks a string object_id, fails with
                // DomainException.
                foreach (var (key, raw) in byId)
                {
                    cancel();
                    foreach (string name in new[] { "first", "second", "third" })
                    {
                        var reference = raw.GetProperty(name); if (reference.ValueKind == JsonValueKind.Null) continue;
                        Need(reference.ValueKind == JsonValueKind.Object, "A retained constraint has no actual native object reference.");
                        var objectId = reference.GetProperty("object_id");
                        Need(objectId.ValueKind == JsonValueKind.String, "A retained constraint has no actual native object reference identity.");
                        if (!mapByObject.TryGetValue(objectId.GetString()!, out var ids) || !ids.Contains(key))
                            complete = false;
                    }
                }
                // missing lists the observed constraint ids the native map never mentions, sorted
                // for stable output. Any entry in it clears complete.
                string[] missing = byId.Keys.Where(id => !mappedConstraints.Contains(id))
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
                complete &= missing.Length == 0;
                // Reaching this point means membership was complete. The reason is null only when
                // both directions agree and nothing is missing.
                return Result(sketch, owner, true, members, manager_scope, complete, solver.ToArray(), missing,
                    complete ? null : "native_solver_map_and_retained_constraint_reference_inventory_do_not_fully_agree");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (DomainException exception)
        { return Result(sketch, owner, members is not null, members, manager_scope, false, null, null, exception.Error.code + ": " + exception.Error.message); }
        catch (Exception exception)
        { return Result(sketch, owner, members is not null, members, manager_scope, false, null, null, "Native binding observation unavailable: " + exception.GetType().Name); }
        finally
        {
            // Native geometry wrappers may be shared between entries, so each is disposed once.
            try { manager?.Dispose(); }
            finally { if (geometry is not null) foreach (EntityGeometry warm in geometry.Values.Distinct(ReferenceEqualityComparer.Instance)) warm?.Dispose(); }
        }
    }
}
