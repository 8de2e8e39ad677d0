/*
 * Turns a JSON selector for a pattern direction or axis into a native object ID, creates the datum
 * it names where needed, and later checks that the referenced axis or curve was not altered by the
 * pattern edit. Resolve validates the selector against the part, its owner document and the
 * transaction, but leaves global and fixed axes with a null ID. Materialize then fills that ID
 * from the owner's coordinate system or by adding a new WorkAxis. CaptureTarget snapshots the
 * target as JSON, and VerifyTarget recaptures it and allows only the link and affinity changes the
 * array itself explains. Every failed check throws DomainException with a stable code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class ModelPatternReferences439
{
    /// <summary>
    /// The attribute lets the compiler treat ok as true after the call, so callers can dereference
    /// values that were null-checked inside the condition.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// Guid.Parse throws on a malformed string, so a bad ID fails as a format error rather than as
    /// a DomainException.
    /// </summary>
    internal static McObjectId Id(string value) => new(Guid.Parse(value));
    /// <summary>
    /// Rebuilds the native geometry reference described by a stored binding, copying its ID,
    /// parameter, graphics marker and data unchanged.
    /// </summary>
    internal static McGeomParam Reference(ModelPatternDirectionBinding439 binding)
        => new() { ID = Id(binding.native_id), Param = binding.parameter, GSMarker = binding.gs_marker, Data = binding.data };
    /// <summary>
    /// RetainedAxis holds the AxisState snapshot only for WorkAxis targets; it stays null for lines
    /// and edges, and for global and fixed axes until Materialize runs.
    /// </summary>
    internal sealed record Selection(JsonElement Selector, McObjectId Id, JsonElement? RetainedAxis);
    /// <summary>
    /// A null pattern ID skips the dependency-cycle test; circular additionally admits circular-arc
    /// edges.
    /// </summary>
    internal static Selection Resolve(JsonElement selector, Mc3dSolid body, McObjectId pattern, ObjectId representation,
        DocumentState state, Transaction tx, string bridge, bool circular, Action cancel)
    {
        // cancel may be null here because it is only invoked through ?., unlike the other methods,
        // which call it directly.
        cancel?.Invoke(); var kind = selector.GetProperty("kind").GetString(); var owner = ModelProfileDiscovery348.OwnerDocument(body, state); var reference = McObjectId.Null; JsonElement? axis = null;
        // These kinds need no existing object yet, so the ID stays null and Materialize must
        // supply it.
        if (kind is "global_axis" or "fixed_axis") return new(selector, reference, null);
        if (kind == "work_axis")
        {
            reference = Id(selector.GetProperty("axis_id").GetString());
            var value = reference.GetObjectOfType<WorkAxis>();
            // The axis must be the object the ID names, live in the part's owner document, be
            // hosted by no solid or by this one, and be healthy, unsuppressed and not past the end
            // of the part.
            Need(value is not null && value.ID == reference && value.DbEntity.Document is not null && value.DbEntity.Document.ID == owner.ID
                && value.HostSolidID is var host && (host.IsNull || value.HostSolidID == body.ID) && value.Status.ToString() == "Ok" && !value.IsSuppressed && !value.IsBeyondEndOfPart,
                "DATUM_DOCUMENT_MISMATCH", "Select a healthy WorkAxis in this part's actual owner document, with no foreign part affinity.");
            var deps = value!.GetAllDependsOn(false); Need(deps is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The selected WorkAxis source closure is unavailable.");
            // A null pattern skips the cycle test; otherwise an axis sourced from the edited
            // pattern is rejected.
            ModelInventoryBudget.Ids(deps!, cancel); Need(pattern.IsNull || !deps!.Contains(pattern), "DEPENDENCY_CYCLE", "The selected axis depends on the pattern being edited.");
            foreach (var dependency in deps!)
            {
                cancel?.Invoke(); var object439 = dependency.GetObjectOfType<HistoryItem>();
                // Sources that are not history items, or have no host solid, pass; a history item
                // hosted by another solid rejects the axis.
                Need(object439 is null || object439.HostSolidID.IsNull || object439.HostSolidID == body.ID, "DEPENDENCY_OWNERSHIP_MISMATCH", "The selected axis is defined by another part's history.");
            }
            using var line = value.PositionAsLineSeg;
            Need(line is not null && line.Length > 0, "INVALID_GEOMETRY", "The actual WorkAxis has no nonzero native geometry.");
            // AxisState calls cancel directly, so a null callback is replaced by a no-op.
            axis = AxisState(value, cancel ?? (() => { }));
        }
        else if (kind == "line")
        {
            var database = state.Document.Database; var native = CadStructureWriter.Find(database, selector.GetProperty("handle").GetString());
            var model = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            var line = tx.GetObject(native, OpenMode.ForRead) as Line;
            // The exact type test rejects classes derived from Line, and the owner test rejects
            // lines nested in other blocks.
            Need(line is not null && line.GetType() == typeof(Line) && line.OwnerId == model && line.Length > 0, "OUT_OF_SCOPE", "Choose an exact nonzero top-level native Line; prior projection is not required.");
            // The database handle becomes a Multicad ID in the active document, and its geometry
            // is read back to confirm it resolves as a 3D line segment.
            reference = McObjectId.FromHandle(native.Handle.Value, McDocument.ActiveDocument.ID);
            using var geometry = new McGeomParam { ID = reference }.GetGeometry();
            Need(geometry is not null && geometry.GeometryType == GeType.GeLineSeg3d, "INVALID_GEOMETRY", "The direction Line's actual native geometry is unavailable.");
        }
        else
        {
            // A fresh edge capture must carry the token the client sent, so any topology change
            // since the edges were listed rejects the request.
            var current = ModelEdgeReader.Capture(representation, state, bridge, CancellationToken.None, cancel); Need(current.edge_token == selector.GetProperty("edge_token").GetString(), "STALE_TOPOLOGY", "Refresh the selected part's native model edges before binding the array.");
            var requested = selector.GetProperty("edge_id").GetString();
            // Edge IDs match case-insensitively; SingleOrDefault throws if two current edges share
            // the ID and yields null when none does.
            Need(current.edges.SingleOrDefault(item => item.model_edge_id.Equals(requested, StringComparison.OrdinalIgnoreCase)) is not null, "SUBENTITY_NOT_FOUND", "The requested native model edge is not current in this selected part.");
            reference = Id(requested!);
            using var geometry = Service.GetFEVGeometry(reference);
            // && binds tighter than ||, so arcs are accepted only when circular is set, while line
            // segments are always accepted.
            Need(geometry is not null && (geometry.GeometryType == GeType.GeLineSeg3d || circular && geometry.GeometryType == GeType.GeCircArc3d), "INVALID_GEOMETRY", "Choose a linear edge for a rectangular direction, or a linear/circular edge for a circular axis.");
        }
        // Reached by the work_axis, line and edge kinds.
        Need(!reference.IsNull, "PATTERN_BINDING_UNAVAILABLE", "The actual selected pattern reference identity is unavailable."); return new(selector, reference, axis);
    }
    /// <summary>
    /// Converts global and fixed axis selectors into real WorkAxis IDs in the part's owner
    /// document; other kinds pass through unchanged. Every WorkAxis added here is recorded in
    /// created.
    /// </summary>
    internal static Selection Materialize(Selection selection, Mc3dSolid body, HashSet<McObjectId> created, Action cancel)
    {
        cancel(); var owner = body.DbEntity.Document; var kind = selection.Selector.GetProperty("kind").GetString();
        // Any axis value other than X or Y selects the Z axis.
        if (kind == "global_axis") { GCSElementType type = selection.Selector.GetProperty("axis").GetString() switch { "X" => GCSElementType.AxisX, "Y" => GCSElementType.AxisY, _ => GCSElementType.AxisZ }; var axis = owner.Get3dHistory().GetGCSElement(type) as WorkAxis;
            Need(axis is not null && axis.IsGCSObject && axis.GCSItemType == type && axis.DbEntity.Document?.ID == owner.ID, "DATUM_DOCUMENT_MISMATCH", "The selected owner's native global axis is unavailable."); return selection with { Id = axis.ID, RetainedAxis = AxisState(axis, cancel) }; }
        if (kind != "fixed_axis") return selection; var origin = selection.Selector.GetProperty("origin"); var vector = selection.Selector.GetProperty("direction");
        var point = new Point3d(origin[0].GetDouble(), origin[1].GetDouble(), origin[2].GetDouble()); var maximum = vector.EnumerateArray().Max(value => Math.Abs(value.GetDouble()));
        // Dividing by the largest absolute component first keeps the length computation within
        // double range. Example: [0, 4, -2] has maximum 4, which gives [0, 1, -0.5] and normalizes
        // to about [0, 0.894, -0.447].
        var direction = new Vector3d(vector[0].GetDouble() / maximum, vector[1].GetDouble() / maximum, vector[2].GetDouble() / maximum).GetNormal(); var axis439 = new WorkAxis();
        Need(axis439.DbEntity.Document is null || axis439.DbEntity.Document.ID == owner.ID, "DATUM_DOCUMENT_MISMATCH", "A newly constructed WorkAxis already has a foreign owner.");
        // The ID enters created as soon as registration succeeds and before the definition is set,
        // so a rejected definition still leaves the added axis listed.
        Need(McObjectManager.Add2Document(axis439.DbEntity, owner), "MODEL_UPDATE_FAILED", "Registering the native fixed WorkAxis in the actual owner was rejected."); created.Add(axis439.ID);
        // The fixed axis runs from the origin to the origin plus the unit direction; Update runs
        // only after both checks pass.
        Need(axis439.DbEntity.Document?.ID == owner.ID && axis439.SetFixedDefinition(point, point + direction), "MODEL_UPDATE_FAILED", "The native fixed WorkAxis definition was rejected."); axis439.DbEntity.Update();
        return selection with { Id = axis439.ID, RetainedAxis = AxisState(axis439, cancel) };
    }

    /// <summary>
    /// Compares IDs as strings, ignoring case, so the binding read back from the array must name
    /// the object chosen earlier.
    /// </summary>
    internal static void VerifySelection(Selection selection, ModelPatternDirectionBinding439 binding, Action cancel)
    { cancel(); Need(binding.native_id.Equals(selection.Id.ToString(), StringComparison.OrdinalIgnoreCase), "PATTERN_BINDING_CHANGED", "The native array did not retain the selected axis/direction ID."); }
    internal static bool SameBinding(ModelPatternDirectionBinding439 before, ModelPatternDirectionBinding439 after)
        => before == after;
    /// <summary>
    /// WorkAxis targets get the full datum snapshot; other targets get only their line or arc
    /// geometry, which VerifyTarget compares as a whole.
    /// </summary>
    internal static JsonElement CaptureTarget(McGeomParam reference, Action cancel)
    {
        cancel(); var id = reference.ID; var axis = id.GetObjectOfType<WorkAxis>();
        if (axis is not null) return AxisState(axis, cancel);
        using var geometry = reference.GetGeometry(); Need(geometry is not null, "PATTERN_BINDING_UNAVAILABLE", "The retained array reference geometry is unavailable.");
        if (geometry.GeometryType == GeType.GeLineSeg3d) using (var line = geometry.LineSeg) return Wire.Element(SketchGeometryReader.Line(line));
        if (geometry.GeometryType == GeType.GeCircArc3d) using (var arc = geometry.CircArc) return Wire.Element(SketchGeometryReader.Arc(arc));
        throw new DomainException("PATTERN_BINDING_UNAVAILABLE", "The retained axis is not a supported native WorkAxis, linear or circular reference.");
    }
    /// <summary>
    /// Fails unless the axis has a document and is healthy and unsuppressed, then records its
    /// oriented line, definition and link inventories as JSON, polling cancel during each
    /// enumeration.
    /// </summary>
    static JsonElement AxisState(WorkAxis axis, Action cancel)
    {
        cancel(); Need(axis is not null && axis.DbEntity.Document is not null && axis.Status.ToString() == "Ok" && !axis.IsSuppressed, "DATUM_DEFINITION_CHANGED", "The exact retained WorkAxis is unavailable or unhealthy.");
        // Link lists become distinct, case-insensitively sorted string arrays, so snapshots
        // compare independently of enumeration order and duplicates.
        string[] Deps(IEnumerable<McObjectId>? ids) { Need(ids is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The selected WorkAxis link inventory is unavailable."); ModelInventoryBudget.Ids(ids!, cancel); return ids!.Select(id => id.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(); }
        using var line = axis.PositionAsLineSeg; Need(line is not null && line.Length > 0, "INVALID_GEOMETRY", "The actual WorkAxis line is unavailable.");
        // infinite_origin is the foot of the perpendicular from the world origin onto the infinite
        // line, so sliding the segment along its line leaves it unchanged. Example: start (5, 3,
        // 0) with direction (1, 0, 0) gives dot 5 and origin (0, 3, 0). The direction keeps its
        // sign, so reversing the axis changes the snapshot.
        var raw = (line.EndPoint - line.StartPoint).GetNormal(); var origin = line.StartPoint; var dot = origin.X * raw.X + origin.Y * raw.Y + origin.Z * raw.Z;
        var definition = axis.GetDefinitionParams(); Need(definition is not null, "DATUM_DEFINITION_UNAVAILABLE", "The WorkAxis definition bindings are unavailable."); var constraints = axis.GetAttached3dConstraints(); Need(constraints is not null, "DATUM_DEFINITION_UNAVAILABLE", "The selected WorkAxis attached constraints are unavailable.");
        // dependency_ids omits the order predecessor, which is stored separately in
        // native_order_before_id so order changes can be judged on their own. constraint_ids are
        // sorted but not deduplicated.
        return Wire.Element(new
        {
            native_axis_state = true, id = axis.ID.ToString(), document_id = axis.DbEntity.Document.ID.ToString(),
            definition_type = axis.DefinitionType.ToString(), unit_direction = new[] { raw.X, raw.Y, raw.Z },
            infinite_origin = new[] { origin.X - dot * raw.X, origin.Y - dot * raw.Y, origin.Z - dot * raw.Z },
            definition_bindings = definition!.Select(p => { cancel(); return new { id = p.ID.IsNull ? null : p.ID.ToString(), p.Param, p.GSMarker, p.Data }; }).ToArray(),
            host_solid_id = axis.HostSolidID.IsNull ? null : axis.HostSolidID.ToString(), native_order_before_id = axis.OrderObjBefore.IsNull ? null : axis.OrderObjBefore.ToString(),
            dependency_ids = Deps(axis.GetDependsOn(false, false)).Where(id => !id.Equals(axis.OrderObjBefore.ToString(), StringComparison.OrdinalIgnoreCase)).ToArray(),
            constraint_ids = constraints!.Select(constraint => { cancel(); Need(constraint is not null, "DATUM_DEFINITION_UNAVAILABLE", "A retained axis constraint is unavailable."); return constraint.ID.ToString(); }).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            direct_consumer_ids = Deps(axis.GetDependent()), downstream_consumer_ids = Deps(axis.GetAllDependent(false))
        });
    }
    /// <summary>
    /// With released set, links explained by the array may also disappear, and the axis may lose
    /// its part affinity.
    /// </summary>
    internal static void VerifyTarget(JsonElement before, McGeomParam reference, Mc3dSolid body, ArrayFeature pattern, Action cancel, bool released = false)
    {
        var after = CaptureTarget(reference, cancel);
        // Non-axis snapshots carry no native_axis_state field and must match geometrically in
        // full.
        if (!before.TryGetProperty("native_axis_state", out _)) { Need(ModelParameterSnapshot.Equivalent(before, after), "DATUM_DEFINITION_CHANGED", "The retained native direction curve changed geometry."); return; }
        // Mutable copies let fields with their own rules be removed before the final whole-object
        // comparison.
        var left = JsonNode.Parse(before.GetRawText())!.AsObject(); var right = JsonNode.Parse(after.GetRawText())!.AsObject();
        static string[] Values(JsonElement value, string field) => value.GetProperty(field).EnumerateArray().Select(item => item.GetString()!).ToArray();
        // The array binds the actual axis and has an actual constraint; both are permitted new retained links.
        // Owner/order, definition, geometry and pre-existing non-order source links must remain unchanged.
        var constraint = pattern.ConstraintID;
        // Permitted new links are the array itself, everything downstream of it and, if present,
        // its constraint. A null downstream inventory fails the check.
        var allowed = (pattern.GetAllDependent(false) ?? throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE", "The array's actual downstream links are unavailable.")).Select(id => id.ToString()).Append(pattern.ID.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!constraint.IsNull) allowed.Add(constraint.ToString());
        foreach (var field in new[] { "constraint_ids", "direct_consumer_ids", "downstream_consumer_ids" })
        {
            var left439 = Values(before, field).ToHashSet(StringComparer.OrdinalIgnoreCase); var right439 = Values(after, field).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each before-set, minus the entries a release may drop, must survive, and every added
            // ID must be explained by the array. Example: before {c1} and after {c1, k}, where k
            // is the array's constraint, passes, but after {k} alone fails because c1 was lost.
            Need(left439.Where(id => !released || (field == "constraint_ids" ? !id.Equals(constraint.ToString(), StringComparison.OrdinalIgnoreCase) : !allowed.Contains(id))).ToHashSet(StringComparer.OrdinalIgnoreCase).IsSubsetOf(right439)
                && right439.Except(left439, StringComparer.OrdinalIgnoreCase).All(id => field == "constraint_ids" ? id.Equals(constraint.ToString(), StringComparison.OrdinalIgnoreCase) : allowed.Contains(id)), "DATUM_DEPENDENCY_CHANGED", "Using the WorkAxis lost a retained constraint/consumer or added a link unrelated to this exact native array.");
            left.Remove(field); right.Remove(field);
        }
        // After a release the array's constraint may drop out of the source links, so it is
        // removed from both lists before comparison.
        if (released && !constraint.IsNull)
        {
            left["dependency_ids"] = JsonSerializer.SerializeToNode(Values(before, "dependency_ids").Where(id => !id.Equals(constraint.ToString(), StringComparison.OrdinalIgnoreCase)), Wire.Json);
            right["dependency_ids"] = JsonSerializer.SerializeToNode(Values(after, "dependency_ids").Where(id => !id.Equals(constraint.ToString(), StringComparison.OrdinalIgnoreCase)), Wire.Json);
        }
        // Acquisition is legal only when the native predecessor already existed.
        if (before.GetProperty("host_solid_id").GetString() != after.GetProperty("host_solid_id").GetString()
            || before.GetProperty("native_order_before_id").GetString() != after.GetProperty("native_order_before_id").GetString())
        {
            // Acquisition means the axis had no host before and is now hosted by this part.
            var acquired = before.GetProperty("host_solid_id").ValueKind == JsonValueKind.Null && after.GetProperty("host_solid_id").GetString() == body.ID.ToString();
            // A release requires the axis to move from this part to no host and no predecessor,
            // and to be absent from the part's history.
            var releasedFromBody = released && before.GetProperty("host_solid_id").GetString() == body.ID.ToString() && after.GetProperty("host_solid_id").ValueKind == JsonValueKind.Null
                && after.GetProperty("native_order_before_id").ValueKind == JsonValueKind.Null && !ModelInventoryBudget.History(body, cancel).Contains(reference.ID);
            Need(acquired || releasedFromBody, "DATUM_ORDER_CHANGED", "Only native acquisition or explicit binding release of this document WorkAxis may change its part affinity/order.");
            // Any predecessor after the change must already be in the part's history.
            var predecessor = after.GetProperty("native_order_before_id").GetString(); Need(predecessor is null || ModelInventoryBudget.History(body, cancel).Any(id => id.ToString().Equals(predecessor, StringComparison.OrdinalIgnoreCase)), "DATUM_ORDER_CHANGED", "An acquired WorkAxis has an unproved native predecessor.");
        }
        // Affinity and order were judged above and are excluded here. ID, document, definition,
        // direction, origin and the remaining source links must still be equivalent.
        left.Remove("host_solid_id"); right.Remove("host_solid_id"); left.Remove("native_order_before_id"); right.Remove("native_order_before_id");
        Need(ModelParameterSnapshot.Equivalent(Wire.Element(left), Wire.Element(right)), "DATUM_DEFINITION_CHANGED", "Using the WorkAxis changed its physical oriented line, definition, owner or retained non-order source links.");
    }
}
