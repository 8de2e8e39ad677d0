/*
 * Checks and captures everything needed to change the numeric radius or diameter dimension of one
 * full, non-projected circle in a part's internal sketch. Capture resolves the selected solid and
 * its part snapshot, then the sketch, its constraint manager and the selected relation. It then
 * checks the circle geometry, the solver binding, the literal variable value, its dependents, the
 * profiles built on the circle and their forming features. Shape, Geometry and Protected build
 * JSON copies in which the values that will change are set to null. The result is a Snapshot with
 * a SHA-256 token over a summary of the captured state. Every check goes through Need, which
 * throws DomainException carrying a code.
 */
using NanoCAD.Contracts;
using Multicad;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge;

internal static class ModelSketchConstraintParameterState379 {
    /// <summary>
    /// Describes the edit scope as text only; nothing in this class reads it.
    /// </summary>
    internal const string Scope = "Existing internal radius/diameter control of one complete nonprojection Circle; numeric literal only, fixed center/plane, exact current solver member/variable binding and retained ordinary extrusion/revolve/sweep profile consumers. Other geometry, constraints, formulas and drawing sources remain retained. No new relation, projected source edit or formula replacement.";
    /// <summary>
    /// The attribute lets the compiler treat the condition as true after the call, so later lines
    /// can use narrowed nulls without further checks.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) {
        if (!ok) throw new DomainException(code, message);
    }
    /// <summary>
    /// Identifiers are compared as strings throughout, always case-insensitively through Same, so
    /// "1A" and "1a" match.
    /// </summary>
    internal static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// Returns a manager the caller owns and must dispose; Capture holds it in a using declaration.
    /// </summary>
    internal static Multicad.DatabaseServices.Constraints.Constraints2D Manager(Multicad.Mc3D.PlanarSketch sketch) {
        Multicad.DatabaseServices.McDocument owner = sketch.DbEntity.Document;
        // A null owner, a null owner ID or a sketch in edit mode all stop the call before any
        // manager is requested.
        Need(owner is not null && !owner.ID.IsNull && !sketch.IsInEditMode, "CONSTRAINT_SCOPE_MISMATCH", "Read the existing sketch outside edit mode in its actual native owner.");
        using var placement = sketch.Plane;
        var manager = owner.Get2dConstraintsManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.DrawingSketch, sketch.ID, placement) ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "The existing native sketch manager is unavailable.");
        // The manager is disposed here because it is never handed back when its document, sketch
        // or scope do not match the request.
        if (manager.DocumentId != owner.ID || manager.PlanarSketchId != sketch.ID || manager.ScopeId.IsNull) { manager.Dispose(); throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "The actual manager does not identify the selected owner/sketch scope; no alternate network is used."); }
        return manager;
    }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Parses with the invariant culture and Float style, so "12.5" is accepted but "12,5",
    /// formulas such as "d1*2" and null are rejected. The parsed number must then be near the
    /// expected value.
    /// </summary>
    private static bool Literal(string? text, double value) => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lit) && ModelParameterSnapshot.Near(lit, value);
    private static JsonElement Shape(JsonElement geometry, string member) {
        // Zero matches (member missing) and two or more matches (duplicate IDs, compared
        // case-insensitively) are both rejected.
        var matches = geometry.GetProperty("elements").EnumerateArray().Where(item => Same(item.GetProperty("element_id").GetString(), member)).ToArray();
        Need(matches.Length == 1, "SKETCH_BINDING_UNAVAILABLE", "The relation must reference one exact current native sketch geometry member.");
        var shape = matches[0].GetProperty("geometry");
        // Accepts only a full sweep: for start 0 and end 2π the difference is 2π, but a half arc
        // from 0 to π fails. The radius must be finite and positive.
        Need(shape.GetProperty("kind").GetString() == "circular_arc" && ModelParameterSnapshot.Near(Math.Abs(shape.GetProperty("end_angle").GetDouble() - shape.GetProperty("start_angle").GetDouble()), 2 * Math.PI) && double.IsFinite(shape.GetProperty("radius").GetDouble()) && shape.GetProperty("radius").GetDouble() > 0d, "OUT_OF_SCOPE", "This existing-control adapter changes one complete Circle, not an arc, line, projected source or arbitrary solver motion.");
        // Uses the absolute dot product, so a circle whose normal is (0,0,-1) still passes against
        // a frame normal of (0,0,1).
        var frame = geometry.GetProperty("frame").GetProperty("plane_normal_wcs"); var normal = shape.GetProperty("normal"); Need(ModelParameterSnapshot.Near(Math.Abs(frame[0].GetDouble()*normal[0].GetDouble()+frame[1].GetDouble()*normal[1].GetDouble()+frame[2].GetDouble()*normal[2].GetDouble()), 1d), "PROFILE_PLANE_MISMATCH", "The actual Circle is not in the retained native sketch plane.");
        // Takes the normal from the sketch frame, not the element, so circles with opposite
        // normals produce the same normalized shape for later comparisons.
        return Wire.Element(new { kind="circle", center=shape.GetProperty("center"), normal=frame, radius=shape.GetProperty("radius") });
    }

    /// <summary>
    /// Throws when the container or its elements array is missing, and also when the member is
    /// absent or duplicated.
    /// </summary>
    private static void Geometry(System.Text.Json.Nodes.JsonObject root, string field, string member) {
        if (root[field] is not System.Text.Json.Nodes.JsonObject container || container["elements"] is not System.Text.Json.Nodes.JsonArray elements) throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "A protected native sketch geometry snapshot is unavailable.");
        var matches = elements.Where(item => Same(item!["element_id"]!.GetValue<string>(), member)).ToArray(); Need(matches.Length == 1, "SKETCH_BINDING_UNAVAILABLE", "An exact selected geometry member disappeared from a retained sketch snapshot.");
        // Replaces the arc with a circle that keeps its center and the frame normal but has a null
        // radius. The JSON is deep-copied by re-parsing so that no node is attached to two
        // parents.
        var shape = matches[0]!["geometry"]!.AsObject(); matches[0]!["geometry"] = new System.Text.Json.Nodes.JsonObject { ["kind"]="circle", ["center"]=System.Text.Json.Nodes.JsonNode.Parse(shape["center"]!.ToJsonString()), ["normal"]=System.Text.Json.Nodes.JsonNode.Parse(container["frame"]!["plane_normal_wcs"]!.ToJsonString()), ["radius"]=null };
    }

    /// <summary>
    /// Works on a re-parsed copy of the preserved part JSON, so the snapshot passed in is not
    /// modified. cancel is checked before each row.
    /// </summary>
    private static JsonElement Protected(ModelFeatureReorderState345.Snapshot part, string sketch, string member, string variable, Dictionary<string, JsonElement> profiles, Action cancel) {
        var root = System.Text.Json.Nodes.JsonNode.Parse(part.Preserved.GetRawText())!.AsObject();
        // The variable's value and expression are set to null because they are the values the edit
        // changes.
        foreach (var item in root["variables"]!.AsArray()) { cancel(); if (Same(item!["mc_id"]!.GetValue<string>(), variable)) { item["value"]=null; item["expression"]=null; } }
        // Both the live and the retained geometry of the selected sketch are blanked; a sketch row
        // without a retained object throws here.
        foreach (var item in root["sketches"]!.AsArray()) { cancel(); if (Same(item!["id"]!.GetValue<string>(), sketch)) { Geometry(item.AsObject(), "geometry", member); Geometry(item["retained"]!.AsObject(), "geometry", member); } }
        // Each profile of the sketch gets its geometry blanked. When a revision boundary was
        // recorded for it, that boundary also replaces its profile_geometry.
        foreach (var item in root["profiles"]!.AsArray()) { cancel(); if (Same(item!["parent_sketch_id"]!.GetValue<string>(), sketch)) { Geometry(item.AsObject(), "geometry", member); if (profiles.TryGetValue(item["profile_id"]!.GetValue<string>(), out var area)) item["profile_geometry"]=System.Text.Json.Nodes.JsonNode.Parse(area.GetRawText()); } }
        return Wire.Element(root);
    }

    /// <summary>
    /// Returns a copy of the relation inventory in which only the selected row has its parameter
    /// and variable expression set to null; the other rows are copied unchanged.
    /// </summary>
    internal static JsonElement RelationDesign(JsonElement relations, string selected) {
        var root = System.Text.Json.Nodes.JsonNode.Parse(relations.GetRawText())!.AsObject();
        foreach (var row in root["constraints"]!.AsArray()) if (Same(row!["id"]!.GetValue<string>(), selected)) { row["parameter"]=null; row["variable_expression"]=null; }
        return Wire.Element(root);
    }

    /// <summary>
    /// The order matters: solid, part snapshot, sketch, manager and relation come first. Geometry
    /// and the variable checks follow, then profiles, features and dependents, and last the
    /// protected JSON, storage bindings and token.
    /// </summary>
    internal static Snapshot Capture(string handle, string sketchId, string constraintId, ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel) {
        var owner = ModelFeatureReorderState345.Scope(state, tx);
        // The exact type check rejects subclasses of Solid3d. The entity must also be owned by the
        // model-space record.
        var handleObject = CadStructureWriter.Find(state.Document.Database, handle); var handleFound = tx.GetObject(handleObject, Teigha.DatabaseServices.OpenMode.ForRead); var found = handleFound is Teigha.DatabaseServices.Solid3d solid && solid.GetType() == typeof(Teigha.DatabaseServices.Solid3d) ? solid : null; Need(found is not null && found.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx) && !found.IsNull, "UNSUPPORTED_ENTITY_TYPE", "Select the unique current nonempty native Model Space part representation.");
        // A layer that is locked, off, frozen or dependent rejects the edit before any native
        // model object is read.
        var layer = (Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(found.LayerId, Teigha.DatabaseServices.OpenMode.ForRead); Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "The part layer is unavailable for editing.");
        // The drawing handle is mapped into the owner document. CurrentRepresentation must then
        // return the same handle object, which ties the drawing entity to this part.
        var modelId = McObjectId.FromHandle(found.Handle.Value, owner.ID); var body = modelId.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>(); Need(body is not null && body.ID == modelId && ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == handleObject, "OBJECT_IDENTITY_MISMATCH", "The selected representation does not resolve to one current native part.");
        var part = ModelFeatureReorderState345.Capture(body, handleObject, args, state, tx, cancel, true, default, false);
        // The sketch ID must occur exactly once in the part contents. The sketch must be hosted by
        // this body, live in the owner document and not be in edit mode.
        var selectedSketch = part.Contents.Where(id => Same(Key(id), sketchId)).ToArray(); Need(selectedSketch.Length == 1, "OUT_OF_SCOPE", "Select the actual current body-owned sketch ID."); var sketch = selectedSketch[0].GetObjectOfType<Multicad.Mc3D.PlanarSketch>(); var modelOwner = ModelProfileDiscovery348.OwnerDocument(body, state); Need(sketch is not null && sketch.ID == selectedSketch[0] && sketch.HostSolidID == body.ID && sketch.DbEntity.Document?.ID == modelOwner.ID && !sketch.IsInEditMode, "CONSTRAINT_SCOPE_MISMATCH", "The current sketch must belong to this part's actual owner outside edit mode."); using var manager = Manager(sketch);
        // A null inventory is rejected and not treated as an empty network. The budget call then
        // checks the size of the inventory.
        var ids = NativeSketchInventory.CompleteIds(manager, cancel, sketch); Need(ids is not null, "CONSTRAINTS_UNAVAILABLE", "The current relation inventory is unavailable; no empty-network claim is made."); ModelInventoryBudget.Ids(ids, cancel);
        var selected = ids.Where(id => Same(Key(id), constraintId)).ToArray(); Need(selected.Length == 1, "CONSTRAINT_SCOPE_MISMATCH", "The selected dimensional relation is not a unique member of this current sketch network.");
        // Only radial and diametrical dimensional relations pass; any other relation type is out
        // of scope.
        using var relation = manager.GetConstraintInfo(selected[0]); Need(relation is not null && relation.IsDimensional && (relation.Type == Multicad.DatabaseServices.Constraints.ConstraintType.DimRadial || relation.Type == Multicad.DatabaseServices.Constraints.ConstraintType.DimDiametrical), "OUT_OF_SCOPE", "Select an existing internal DimRadial or DimDiametrical relation; no driving mode is inferred from AddConstraint's fApply boolean.");
        // The first object gives the circle member. A second or third object is allowed only when
        // it is null or has a null ID.
        var first = relation.FirstObject; var second = relation.SecondObject; var third = relation.ThirdObject; var member = first?.ObjectId ?? McObjectId.Null; Need(!member.IsNull && (second is null || second.ObjectId.IsNull) && (third is null || third.ObjectId.IsNull), "OUT_OF_SCOPE", "This Circle control must reference one exact existing native member.");
        // The two calls, with different flag arguments, give the set of contained objects and the
        // set of projected objects. The member must be in the first set and absent from the
        // second.
        var containing = sketch.GetContainingObjects(true, false, false); var projections = sketch.GetContainingObjects(false, true, false); Need(containing is not null && projections is not null && containing.Contains(member) && !projections.Contains(member), "SKETCH_BINDING_UNAVAILABLE", "The actual relation member must be native nonprojection geometry; source-controlled projected curves use their drawing dimension route.");
        ModelInventoryBudget.Ids(containing, cancel); ModelInventoryBudget.Ids(projections, cancel);
        // Runs only when the member's handle resolves to a live entity that maps back to the same
        // ID. That entity must not be owned by model space; a handle of 0 or one that cannot be
        // resolved skips the check.
        if (member.Handle != 0 && state.Document.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(member.Handle), out var source) && !source.IsNull && !source.IsErased && !source.IsEffectivelyErased && McObjectId.FromHandle(source.Handle.Value, owner.ID) == member && tx.GetObject(source, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.Entity residentSource) Need(residentSource.OwnerId != ModelFeatureReorderState345.Model(state.Document.Database, tx), "OUT_OF_SCOPE", "The exact relation member is a resident drawing source; use its source drawing dimension route instead of the internal Circle adapter.");
        var geometry = Wire.Element(SketchGeometryReader.Read(sketch, cancel)); var circle = Shape(geometry, Key(member));
        // Every other circular element, partial arcs included, is rebuilt as a full circle with
        // the member's normal. A concentric radius-10 arc beside a radius-10 member is equivalent,
        // so the edit is rejected as ambiguous.
        foreach (var item in geometry.GetProperty("elements").EnumerateArray()) { cancel(); if (!Same(item.GetProperty("element_id").GetString(), Key(member))) { var shape=item.GetProperty("geometry"); if (shape.GetProperty("kind").GetString()=="circular_arc") { var candidate=Wire.Element(new{kind="circle",center=shape.GetProperty("center"),normal=circle.GetProperty("normal"),radius=shape.GetProperty("radius")}); Need(!ModelFeatureReorderState345.Equivalent(circle,candidate,cancel),"PROFILE_BINDING_AMBIGUOUS","Another native Circle/Arc has the same physical carrier; profile coverage alone cannot prove which retained member it consumes."); } } }
        // The relations come from the part snapshot under this sketch's key and must be reported
        // complete.
        var relations = part.Constraints[Key(sketch.ID)]; Need(ModelSketchConstraintObservation353.Complete(relations), "CONSTRAINTS_UNAVAILABLE", "Read the complete actual existing relation inventory before changing an internal control value.");
        // Some solver row must name the member as both its native and its current geometry ID and
        // list the selected constraint. Coincident geometry is not matched by shape.
        var bindings = ModelSketchGeometryBindingsReader365.Read(sketch, modelOwner, relations, cancel); Need(bindings.geometry_members_complete && bindings.solver_mapping_complete && bindings.solver_members is not null && bindings.solver_members.Any(row => Same(row.native_object_id, Key(member)) && row.constraint_ids.Contains(Key(selected[0]), StringComparer.OrdinalIgnoreCase) && Same(row.current_geometry_id, Key(member))), "SKETCH_BINDING_UNAVAILABLE", "The actual solver member/reverse relation map does not bind this current geometry ID; no coincident-geometry alias is guessed.");
        // Three sources must agree: the parameter ID must equal VarId, and the parameter value
        // must be finite, positive and near relation.Param.
        var variable = manager.GetConstraintParamId(selected[0]); var actual = manager.GetConstraintParamValue(selected[0]); Need(!variable.IsNull && variable == relation.VarId && double.IsFinite(actual) && actual > 0d && ModelParameterSnapshot.Near(relation.Param, actual), "CONSTRAINT_PARAMETER_UNAVAILABLE", "The existing relation has no consistent finite actual control/VarId/GetConstraintParamId binding.");
        // If any other relation row names the same variable ID, the edit is rejected, because
        // changing the value would also drive that relation.
        Need(relations.GetProperty("constraints").EnumerateArray().All(peer => Same(peer.GetProperty("id").GetString(), Key(selected[0])) || !Same(peer.GetProperty("variable_id").GetString(), Key(variable))), "PARAMETER_HAS_SHARED_RELATIONS", "Another current sketch relation uses this same native variable; this single Circle control edit does not change a shared driver implicitly.");
        // The variable must appear exactly once in the preserved inventory, and its stored value
        // must be available and near the solver value. No unit conversion is applied.
        var part_variable = part.Preserved.GetProperty("variables").EnumerateArray().Where(row => Same(row.GetProperty("mc_id").GetString(), Key(variable))).ToArray(); Need(part_variable.Length == 1, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The exact relation parameter is absent from its current MCS variable owner inventory."); var value = part_variable[0]; Need(value.GetProperty("value_available").GetBoolean() && ModelParameterSnapshot.Near(value.GetProperty("value").GetDouble(), actual), "CONSTRAINT_PARAMETER_UNAVAILABLE", "The current control and its actual native variable value differ; no unit conversion is guessed.");
        // The stored expression must be a plain literal equal to the value. VarExpression may be
        // empty or the same literal; "5" with a value of 5 passes, "r1" fails.
        Need(Literal(value.GetProperty("expression").GetString(), actual) && (string.IsNullOrWhiteSpace(relation.VarExpression) || Literal(relation.VarExpression, actual)), "PARAMETER_HAS_EXPRESSION", "This native control-value route retains other formulas and edits an existing numeric literal only; it does not replace a formula.");
        var downstream = value.GetProperty("downstream_variables"); var consumers = value.GetProperty("downstream_objects"); Need(downstream.ValueKind == JsonValueKind.Array && downstream.GetArrayLength()==0 && consumers.ValueKind == JsonValueKind.Array, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The selected control must have a complete no-dependent-variable inventory; linked formulas require their own propagation scope.");
        // The allowed set holds the part contents, the body, the relation and, when it has one,
        // the dimension object.
        var allowed = part.Contents.Select(Key).Append(Key(body.ID)).Append(Key(selected[0])).ToHashSet(StringComparer.OrdinalIgnoreCase); var dimension = relation.DimId; if (!dimension.IsNull) allowed.Add(Key(relation.DimId));
        Need(consumers.EnumerateArray().All(id => allowed.Contains(id.GetString()!)), "DEPENDENCY_OWNERSHIP_MISMATCH", "The existing internal parameter has an object consumer outside this retained part/actual dimensional relation.");
        // A null host ID passes; any other host must be in the allowed set.
        var host = value.GetProperty("host_object_id").GetString(); Need(host is null || allowed.Contains(host), "CONSTRAINT_SCOPE_MISMATCH", "The selected relation parameter has a foreign owning object.");
        // For a diameter dimension of 20 on a circle of radius 10, 2 × 10 = 20 agrees. A radius
        // dimension must equal 10.
        var kind = relation.Type == Multicad.DatabaseServices.Constraints.ConstraintType.DimRadial ? "radius" : "diameter"; var radius = circle.GetProperty("radius").GetDouble(); Need(ModelParameterSnapshot.Near(actual, kind=="radius" ? radius : 2d*radius), "CONSTRAINT_PARAMETER_UNAVAILABLE", "Actual full Circle radius and current dimensional control do not agree in documented millimeters.");
        // Collects every full-circle element with its normalized boundary for profile matching.
        // Shape runs on each of them, so any full circle with a non-positive radius or outside the
        // sketch plane rejects the whole capture.
        var profileIds = new List<string>(); var featureIds = new List<string>(); var revisionBoundaries = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase); var plane = ModelProfileAreas377.Plane(geometry.GetProperty("frame")); var arcs = geometry.GetProperty("elements").EnumerateArray().Where(item => item.GetProperty("geometry").GetProperty("kind").GetString()=="circular_arc" && ModelParameterSnapshot.Near(Math.Abs(item.GetProperty("geometry").GetProperty("end_angle").GetDouble()-item.GetProperty("geometry").GetProperty("start_angle").GetDouble()),2*Math.PI)).Select(item => (Key: item.GetProperty("element_id").GetString()!, Boundary: Shape(geometry, item.GetProperty("element_id").GetString()!))).ToArray();
        // Profiles of other sketches are skipped. Peer profiles of this sketch must belong to this
        // part and this body.
        foreach (var profileId in ModelProfileDiscovery348.Ids<Multicad.Mc3D.SketchProfile>(modelOwner, cancel)) {
            // A profile with areas that use the member as an outer or hole boundary is rejected;
            // other profiles with areas are skipped. Otherwise its boundary is matched against the
            // full circles, and at most one may match. A match is recorded as a revision boundary,
            // with a null radius only for the member. Only a profile that matches the member must
            // name an extrusion, revolution or sweep of this part whose ProfileID points back to
            // it.
            cancel(); var profile = profileId.GetObjectOfType<Multicad.Mc3D.SketchProfile>(); Need(profile is not null && profile.ID == profileId, "PROFILE_DISCOVERY_UNAVAILABLE", "A current native profile inventory entry is unavailable."); if (profile.ParentSketchID != sketch.ID) continue; Need(part.Contents.Contains(profileId) && profile.HostSolidID == body.ID && profile.DbEntity.Document?.ID == modelOwner.ID, "DEPENDENCY_OWNERSHIP_MISMATCH", "A peer profile of the selected internal sketch lies outside this part's retained composition."); var life = ModelProfileLifecycleState340.Capture(profile, body, state, tx, cancel, true, modelOwner, true); var areaValues = life.ProfileGeometry.TryGetProperty("areas", out var attached); Need(!(areaValues && attached.EnumerateArray().Any(area => Same(area.GetProperty("outer_element_id").GetString(), Key(member)) || area.GetProperty("hole_element_ids").EnumerateArray().Any(id => Same(id.GetString(), Key(member))))), "OUT_OF_SCOPE", "An internal Circle used by a compound outer/hole profile needs its dedicated control-motion adapter; unaffected compound peers remain retained."); if (areaValues) continue; var boundary = ModelProfileLifecycleState340.Boundary(life.ProfileGeometry, life.Plane, cancel); var matched = arcs.Where(candidate => NanoCAD.Contracts.ModelProfileElementGeometry358.SameBoundary(boundary, [new NanoCAD.Contracts.SketchConstraintCurve(candidate.Key, "circle", null, null, NanoCAD.Contracts.DrawingWorkplane.Local(plane, Tp(candidate.Boundary.GetProperty("center"))), candidate.Boundary.GetProperty("radius").GetDouble(), 0d, null, null, null, null, null)], cancel)).ToArray(); Need(matched.Length <= 1, "PROFILE_BINDING_AMBIGUOUS", "The actual native profile Circle boundary matches multiple current geometry members; no shape alias is selected."); if (matched.Length == 1) { var cut = System.Text.Json.Nodes.JsonNode.Parse(matched[0].Boundary.GetRawText())!.AsObject(); cut["member_id"] = matched[0].Key; if (Same(matched[0].Key, Key(member))) cut["radius"] = null; revisionBoundaries.Add(Key(profileId), Wire.Element(cut)); } if (matched.Length==0 || !Same(matched[0].Key, Key(member))) continue; var formId = profile.Dependent3dFeatureID; var feature = formId.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>() as Multicad.Mc3D.HistoryItem ?? formId.GetObjectOfType<Multicad.Mc3D.RevolveFeature>() ?? (Multicad.Mc3D.HistoryItem?)formId.GetObjectOfType<Multicad.Mc3D.ExtrudeAlongPathFeature>(); Need(!formId.IsNull && feature is not null && feature.ID == formId && part.Contents.Contains(formId) && feature.HostSolidID == body.ID && feature.DbEntity.Document?.ID == modelOwner.ID && ((feature is Multicad.Mc3D.ExtrudeFeature extrude && extrude.ProfileID == profile.ID) || (feature is Multicad.Mc3D.RevolveFeature revolve && revolve.ProfileID == profile.ID) || (feature is Multicad.Mc3D.ExtrudeAlongPathFeature sweep && sweep.ProfileID == profile.ID)), "PROFILE_OWNERSHIP_MISMATCH", "The selected Circle profile must retain one actual typed extrusion/revolve/sweep consumer in this part."); profileIds.Add(Key(profileId)); featureIds.Add(Key(formId)); }
        // At least one profile must match the member. Duplicate feature IDs, for example two
        // profiles feeding one extrusion, are rejected.
        Need(profileIds.Count > 0 && featureIds.Count == featureIds.Distinct(StringComparer.OrdinalIgnoreCase).Count(), "PROFILE_OWNERSHIP_MISMATCH", "The existing internal Circle requires a selected native profile and unique typed forming consumer; no unconsumed or whole-sketch substitute is used."); var affected = profileIds.ToHashSet(StringComparer.OrdinalIgnoreCase); var forwards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Scans forward from features to profiles. A feature whose profile is not affected is
        // ignored, and any other consumer must be one of the features already selected.
        void Bind(Multicad.Mc3D.HistoryItem item, McObjectId profile) {
            if (profile.IsNull || !affected.Contains(Key(profile))) return;
            Need(item is not null && part.Contents.Contains(item.ID) && item.HostSolidID == body.ID && item.DbEntity.Document?.ID == modelOwner.ID && featureIds.Contains(Key(item.ID), StringComparer.OrdinalIgnoreCase), "PROFILE_OWNERSHIP_MISMATCH", "A selected Circle profile has another actual native forming consumer outside its retained typed owner.");
            forwards.Add(Key(item.ID));
        }
        foreach (var id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.ExtrudeFeature>(modelOwner, cancel)) { cancel(); var item = id.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>(); Need(item is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A typed extrusion inventory entry is unavailable."); Bind(item, item.ProfileID); }
        foreach (var id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.RevolveFeature>(modelOwner, cancel)) { cancel(); var item = id.GetObjectOfType<Multicad.Mc3D.RevolveFeature>(); Need(item is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A typed revolution inventory entry is unavailable."); Bind(item, item.ProfileID); }
        foreach (var id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.ExtrudeAlongPathFeature>(modelOwner, cancel)) { cancel(); var item = id.GetObjectOfType<Multicad.Mc3D.ExtrudeAlongPathFeature>(); Need(item is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A typed sweep inventory entry is unavailable."); Bind(item, item.ProfileID); }
        // A loft is checked through its profile and each section. Since no loft is ever selected,
        // a loft using an affected profile fails the check in Bind.
        foreach (var id in ModelProfileDiscovery348.Ids<Multicad.Mc3D.LoftFeature>(modelOwner, cancel)) { cancel(); var item = id.GetObjectOfType<Multicad.Mc3D.LoftFeature>(); Need(item is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A typed loft inventory entry is unavailable."); Bind(item, item.ProfileID); for (var ordinal=0; ordinal<item.SectionsCount; ordinal++) { cancel(); var section=item.GetSection(ordinal); Need(section is not null, "PROFILE_DISCOVERY_UNAVAILABLE", "A native loft section inventory is unavailable."); Bind(item, section.ID); } }
        // Every selected feature must also appear in the forward scan, so the backlinks and the
        // forward references describe the same set.
        Need(forwards.SetEquals(featureIds), "PROFILE_OWNERSHIP_MISMATCH", "Actual forward forming references and selected profile backlinks disagree."); var known = part.Contents.Append(body.ID).ToHashSet();
        // The first pass checks direct dependents and the second checks all dependents. Each one
        // must be the body, a part member or a dependent owned by one of the part's views.
        foreach (var next in new[]{false,true}) { var downstreamIds=next ? sketch.GetAllDependent(false) : sketch.GetDependent(); Need(downstreamIds is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The actual sketch downstream inventory is unavailable; no empty-consumer claim is made."); ModelInventoryBudget.Ids(downstreamIds, cancel); Need(downstreamIds.All(id => known.Contains(id) || ModelViewFollowers.OwnsDependent(part.Views, id)), "DEPENDENCY_OWNERSHIP_MISMATCH", "The selected internal sketch has an unscoped downstream owner."); }
        // Built only after every check has passed, using the recorded revision boundaries.
        var protectedPart = Protected(part, Key(sketch.ID), Key(member), Key(variable), revisionBoundaries, cancel);
        // Binds storage for the affected profiles and features, the body, the sketch, the relation
        // and the variable.
        var storageBindings = ModelSketchConstraintMetadata379.Bind(profileIds.Concat(featureIds).Select(identity => part.Contents.Single(id => Same(Key(id), identity))).Concat([body.ID, sketch.ID, selected[0], variable]), part.Representation, modelOwner, owner, state, tx, cancel);
        // The profile and feature IDs are sorted so the token does not depend on discovery order.
        // The token is the uppercase hex SHA-256 of the serialized summary, checked against the
        // budget first.
        var objects = Wire.Element(new { preserved_part=part.Preserved, part_properties=part.Properties, body_metadata=part.BodyMetadata, unchanged_features=part.Features, previous_objects=part.Previous, continuous_constraints=relations, member_id=Key(member), constraint_id=Key(selected[0]), variable_id=Key(variable), actual_value_mm=actual, circle_shape=circle, relation_storage_bindings=storageBindings, affected_profile_ids=profileIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(), affected_feature_ids=featureIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray() }); new ModelInventoryBudget(cancel).Add(objects); return new(part, sketch, selected[0], member, variable, kind, actual, radius, circle, value, relations, protectedPart, profileIds.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(), featureIds.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(), storageBindings, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(objects, Wire.Json))));
    }
    /// <summary>
    /// Reads the first three numbers of a JSON array; a shorter array throws.
    /// </summary>
    internal static Point3 Tp(JsonElement p) => new(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble());

    /// <summary>
    /// Kind is "radius" or "diameter", and Value is the solver value in millimeters. Profiles and
    /// Consumers are sorted ID strings, and Token hashes the captured summary.
    /// </summary>
    internal sealed record Snapshot(ModelFeatureReorderState345.Snapshot Part, Multicad.Mc3D.PlanarSketch Sketch, McObjectId Constraint, McObjectId Member, McObjectId Variable, string Kind, double Value, double Radius, JsonElement Circle, JsonElement VariableState, JsonElement Relations, JsonElement Protected, string[] Profiles, string[] Consumers, ModelSketchConstraintMetadata379.Binding[] StorageBindings, string Token);
}
