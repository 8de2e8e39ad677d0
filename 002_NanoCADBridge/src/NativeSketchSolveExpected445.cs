/*
 * Reconciles expected sketch observations with the fresh native identifiers that a native sketch
 * solver creates, for the transitions whose pre-solve sketch sits on a given body. Mapping merges
 * the identifier maps of those transitions into one one-to-one map, and refuses any change to the
 * body, the selected sketch or its control variables. Body, Snapshot, Control and Literal then
 * rewrite saved expected state into that mapped space. Before Snapshot remaps anything, Bridge
 * recomputes each transition's point-role witnesses with PointRoles and requires them to match the
 * recorded ones. CanonicalComparisons instead checks an observed snapshot against the mapped
 * inputs and canonicalizes its relation segments. Each check made through Need throws a
 * DomainException with code SKETCH_CORRESPONDENCE_UNAVAILABLE.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

// Expected final observations for an actual solver-created document. The solver/setter creates its own
// fresh native identifiers. Persist retained correspondence for every surviving input and output and
// reacquire the requested plus native-relation sentinels in that mapped space, plus exact point roles.
internal static class NativeSketchSolveExpected445
{
    /// <summary>
    /// The DoesNotReturnIf attribute lets nullable analysis treat the condition as true after the
    /// call, so out values from TryGetValue checks passed here can be used without null checks.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string message)
    {
        if (!ok) throw new DomainException("SKETCH_CORRESPONDENCE_UNAVAILABLE", message, false, null);
    }

    /// <summary>
    /// Identifiers are compared as their string form, and always through Same, so differences in
    /// letter case between stored JSON and live IDs do not matter.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// Ordinal and case-insensitive comparison; two nulls count as equal, and a null never equals a
    /// non-null string.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the transitions whose pre-solve sketch is hosted on the given body. The result is
    /// an array because callers test its Length and enumerate it more than once.
    /// </summary>
    private static NativeSketchEditorSolve445.Transition[] Scoped(
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions,
        McObjectId body) =>
        transitions.Where(value => value.BeforeInputs.Sketch.HostSolidID == body).ToArray();

    /// <summary>
    /// Folds every scoped transition into one correspondence. The combined ID map must stay
    /// consistent and one-to-one across transitions, and the receipts are kept in transition order.
    /// </summary>
    internal static NativeSketchCorrespondence410.Mapping Mapping(
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions,
        McObjectId bodyId,
        Action cancel)
    {
        var ids = new Dictionary<McObjectId, McObjectId>();
        var selectors = new List<NativeSketchCorrespondence410.ReferenceSelector>();
        var presentations = new List<NativeSketchDimensionPresentation414.Transfer>();
        var receipts = new List<JsonElement>();
        foreach (var transition in Scoped(transitions, bodyId))
        {
            cancel();
            // The transition must name the sketch it actually started from, and its own map must
            // leave both that sketch ID and the body ID unchanged. Later code uses the sketch ID
            // as a key in both spaces.
            Need(transition.SketchId == transition.BeforeInputs.Sketch.ID
                 && transition.Mapping.Map(transition.SketchId) == transition.SketchId
                 && transition.Mapping.Map(bodyId) == bodyId,
                "A solver transition cannot substitute its permanent body or selected sketch identity.");
            // Only constraint rows whose "variable" is a JSON string are checked. Each of those
            // variable IDs must map to itself. Every row must still carry a "variable" property,
            // because GetProperty throws on a missing one.
            foreach (var row in transition.BeforeRelations.GetProperty("constraints").EnumerateArray()
                         .Where(row => row.GetProperty("variable").ValueKind == JsonValueKind.String))
                Need(Same(transition.Mapping.Map(row.GetProperty("variable").GetString()!),
                         row.GetProperty("variable").GetString()),
                    "A solver transition cannot replace a permanent control variable.");
            foreach (var pair in transition.Mapping.Ids)
            {
                cancel();
                // A key seen in an earlier transition must map to the same target again. For
                // example, X→Y then X→Y passes, but X→Y then X→Z fails.
                if (ids.TryGetValue(pair.Key, out var existing))
                    Need(existing == pair.Value, "Two live solver transitions disagree on an expected native identity.");
                else
                {
                    // A new key may not reuse a target already taken by a different key. For
                    // example, X→Y followed by W→Y fails, so no two inputs collapse onto one
                    // native object.
                    Need(!ids.Any(old => old.Key != pair.Key && old.Value == pair.Value),
                        "Expected solver identities do not form a one-to-one native mapping.");
                    ids.Add(pair.Key, pair.Value);
                }
            }
            // A transition with no selectors or presentations contributes nothing to those lists,
            // rather than failing.
            selectors.AddRange(transition.Mapping.ReferenceSelectors ?? Array.Empty<NativeSketchCorrespondence410.ReferenceSelector>());
            presentations.AddRange(transition.Mapping.Presentations ?? Array.Empty<NativeSketchDimensionPresentation414.Transfer>());
            receipts.Add(transition.Receipt);
        }

        // The receipt element lists each transition's receipt under a fixed schema name, so the
        // combined mapping records where every correspondence came from.
        return new NativeSketchCorrespondence410.Mapping(
            ids,
            Wire.Element(new
            {
                schema = "operation_local_native_editor_solver_correspondence",
                rows = receipts
            }),
            null,
            presentations.ToArray(),
            selectors.ToArray());
    }

    // Reference identities must also name their native selector component. Its index/type/segment
    // remain individually consumed below; a substitute is invalid.
    private static JsonElement ReferenceIdentity(JsonElement reference) =>
        reference.ValueKind == JsonValueKind.Null
            ? JsonSerializer.SerializeToElement((object?)null, Wire.Json)
            : Wire.Element(new
            {
                object_id = reference.GetProperty("object_id"),
                subentity_id = reference.GetProperty("subentity_id"),
                segment = reference.GetProperty("segment"),
                has_point = reference.GetProperty("point").ValueKind == JsonValueKind.Array
            });

    /// <summary>
    /// Builds the comparable identity of one relation row: type, the three reference identities,
    /// and the variable, dimension and name. Volatile values such as coordinates are left out.
    /// </summary>
    private static JsonElement RelationIdentity(JsonElement row)
    {
        // Reads the first property name if the row has it, and otherwise the second. This lets
        // rows written with either naming produce equal identities.
        JsonElement Property(string preferred, string legacy) =>
            row.TryGetProperty(preferred, out var value) ? value : row.GetProperty(legacy);
        return Wire.Element(new
        {
            type = row.GetProperty("type"), first = ReferenceIdentity(row.GetProperty("first")),
            second = ReferenceIdentity(row.GetProperty("second")),
            third = ReferenceIdentity(row.GetProperty("third")),
            variable = Property("variable", "variable_id"),
            dimension = Property("dimension", "dimension_id"),
            name = Property("name", "variable_name")
        });
    }

    /// <summary>
    /// Rebuilds the input snapshot from the saved sketch geometry when the selected sketch's native
    /// ID differs from the prior inputs. It keeps the fresh members' roles but replaces their
    /// geometry, curves and plane with the saved ones.
    /// </summary>
    private static NativeSketchMembers385.Snapshot OriginalInputs(
        JsonElement geometry,
        NativeSketchMembers385.Snapshot fresh,
        Action cancel)
    {
        static Point3 Point(JsonElement value) => new(
            value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());
        // The sketch plane comes from the saved frame's origin and x/y step vectors in world
        // coordinates, so curves are decoded in the saved frame.
        var frame = geometry.GetProperty("frame");
        var plane = new SketchPlaneSpec(
            Point(frame.GetProperty("origin_wcs")), Point(frame.GetProperty("x_step_wcs")),
            Point(frame.GetProperty("y_step_wcs")));
        var curves = NativeSketchGeometry385.Curves(geometry, plane, cancel);
        // Saved elements are indexed by element_id without regard to case. A duplicate element_id
        // makes ToDictionary throw an ArgumentException rather than the domain error.
        var natives = geometry.GetProperty("elements").EnumerateArray()
            .ToDictionary(row => row.GetProperty("element_id").GetString()!,
                StringComparer.OrdinalIgnoreCase);
        var members = new List<NativeSketchMembers385.Member>();
        foreach (var member in fresh.Members)
        {
            cancel();
            Need(natives.TryGetValue(Key(member.ObjectId), out var native),
                "An original endpoint role lacks its exact saved native element.");
            Need(native.GetProperty("geometry_type").GetString() == member.NativeType,
                "The original native element type changed before its endpoint-role witness.");
            var detail = native.GetProperty("geometry");
            var curveId = Key(member.ObjectId);
            // A segment member must come from a polyline with exactly one segment of that index.
            // Its curve ID is then the parent ID plus a suffix; for example, object A1 with
            // segment 2 gives "A1/boundary/2".
            if (member.Segment is int segment)
            {
                Need(detail.GetProperty("kind").GetString() == "polyline",
                    "An original native segment lacks its actual saved polyline parent.");
                var bounded = detail.GetProperty("segments").EnumerateArray()
                    .Where(row => row.GetProperty("index").GetInt32() == segment).ToArray();
                Need(bounded.Length == 1, "An original native segment lacks its exact saved segment index.");
                detail = bounded[0].GetProperty("geometry");
                curveId = curveId + "/boundary/" + segment;
            }

            // Exactly one decoded curve must carry the derived ID. The curve is renamed to the
            // member's own ID, so later role lookups find it by member rather than by native
            // object.
            var curve = curves.Where(candidate => Same(candidate.Id, curveId)).ToArray();
            Need(curve.Length == 1, "An original endpoint role lacks its complete exact native curve.");
            members.Add(member with { Geometry = detail, Curve = curve[0] with { Id = Key(member.Id) } });
        }

        // Every other field of the fresh snapshot is kept as is.
        return fresh with { Plane = plane, Members = members.ToArray() };
    }

    /// <summary>
    /// Derives the endpoint-role witness of each object reference in each relation of the selected
    /// sketch, after proving that the saved design and the live pre-editor state share the same
    /// element and relation identities. The result is sorted so it can be compared in sequence.
    /// </summary>
    internal static NativeSketchCorrespondence410.PointRoleWitness[] PointRoles(
        NativeSketchConstraintState385.Snapshot original,
        NativeSketchMembers385.Snapshot fresh,
        JsonElement freshRelations,
        Action cancel)
    {
        cancel();
        var sketchId = fresh.Sketch.ID;
        var roles = new List<NativeSketchCorrespondence410.PointRoleWitness>();
        // Both the owning body and the owning document must match. Two null document references
        // also count as a match.
        Need(original.Part.Body.ID == fresh.Sketch.HostSolidID
             && original.Part.Body.DbEntity.Document?.ID == fresh.Sketch.DbEntity.Document?.ID,
            "The original expected part does not own the live pre-editor witness.");
        var sketches = original.Part.Preserved.GetProperty("sketches").EnumerateArray()
            .Where(row => Same(row.GetProperty("id").GetString(), Key(sketchId))).ToArray();
        Need(sketches.Length == 1, "The original expected design lacks its exact selected solver sketch.");
        var geometry = sketches[0].GetProperty("geometry");
        Need(geometry.GetProperty("geometry_details_complete").GetBoolean(),
            "The original expected sketch geometry inventory is incomplete.");
        // Ordinary fine-history coordinates need not appear in the invariant sketch table. An exact
        // native object must appear in the complete live-sketch inventory for these member roles.
        var expected = geometry.GetProperty("elements").EnumerateArray()
            .Select(row => row.GetProperty("element_id").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The saved element IDs and the live members' object IDs must be equal as sets. Extra or
        // missing objects on either side fail; an ID is never aliased to another.
        var proven = fresh.Members.Select(member => Key(member.ObjectId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(expected.SetEquals(proven), "Native inputs changed identity before the live editor witness; no prior ID alias is inferred.");

        Need(original.Part.Constraints.TryGetValue(Key(sketchId), out var relations),
            "The original expected sketch has no retained native relation inventory.");
        // Relations are indexed by id on both sides, and both sides must hold the same set of ids.
        // This also guarantees that the freshRows lookup in the loop below finds each key.
        var originalRows = relations.GetProperty("constraints").EnumerateArray()
            .ToDictionary(row => row.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
        var freshRows = freshRelations.GetProperty("constraints").EnumerateArray()
            .ToDictionary(row => row.GetProperty("id").GetString()!, StringComparer.OrdinalIgnoreCase);
        Need(originalRows.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(freshRows.Keys),
            "Native relation identities changed before the live editor witness.");
        // When the selected sketch's native ID differs from the prior inputs, newly decode the
        // selected native sketch; never use a sketch graph edge as an inferred ID alias and never
        // carry the prior native geometry forward.
        var originalInputs = original.Inputs.Sketch.ID == sketchId
            ? original.Inputs
            : OriginalInputs(geometry, fresh, cancel);
        foreach (var item in originalRows)
        {
            cancel();
            var freshRow = freshRows[item.Key];
            // The identity check comes first, so a saved reference is an object exactly when the
            // live one is. That makes it safe to read subentity_type from the live row below.
            Need(ModelParameterSnapshot.Equivalent(RelationIdentity(item.Value), RelationIdentity(freshRow)),
                "A relation changed its exact native type, operands, selector IDs, segment, control variable, annotation or name before the live editor witness.");
            // A reference may omit the owner subentity_type field; take it from the live row's
            // matching reference, never inventing an owner type separately from its native point slot.
            var direct = item.Value;
            // The saved row is copied into a mutable node, so filling in subentity_type leaves the
            // retained JsonElement untouched.
            var normalized = JsonNode.Parse(direct.GetRawText())!.AsObject();
            foreach (var reference in new[] { "first", "second", "third" })
            {
                if (normalized[reference] is JsonObject selected && !selected.ContainsKey("subentity_type"))
                    selected["subentity_type"] = freshRow.GetProperty(reference).GetProperty("subentity_type").GetString();
            }
            var live = Wire.Element(normalized);
            // Null references are skipped, so a two-operand relation yields witnesses for first
            // and second only.
            foreach (var reference in new[] { "first", "second", "third" })
            {
                var selected = live.GetProperty(reference);
                if (selected.ValueKind != JsonValueKind.Object) continue;
                var relation = NativeSketchCorrespondence410.SolverPointRole(live, reference, originalInputs, cancel);
                roles.Add(new NativeSketchCorrespondence410.PointRoleWitness(
                    item.Key, reference,
                    selected.GetProperty("object_id").GetString()!,
                    selected.GetProperty("subentity_id").GetString()!,
                    selected.GetProperty("segment").GetInt32(),
                    relation));
            }
        }

        // When the sketch ID is unchanged, the role tuples of all members and the relation ids of
        // the prior inputs must also match exactly. Only ID, object, segment, type, ownership and
        // reference flags take part, not geometry.
        if (original.Inputs.Sketch.ID == sketchId)
        {
            // Compare complete role tuples, not mutable geometry coordinates, and require the relation
            // table itself to keep an exactly identifier-stable live decoding.
            var originalMembers = original.Inputs.Members.Select(member =>
                (member.Id, member.ObjectId, member.Segment, member.NativeType, member.Owned,
                    member.ReferenceOnly)).ToHashSet();
            // Tuples are compared with the default equality of each field, so this check does not
            // use the case-insensitive string comparison applied elsewhere.
            var freshMembers = fresh.Members.Select(member =>
                (member.Id, member.ObjectId, member.Segment, member.NativeType, member.Owned,
                    member.ReferenceOnly)).ToHashSet();
            Need(originalMembers.SetEquals(freshMembers),
                "The original input identity/type/segment/ownership roles changed before the live editor witness.");
            var originalRelationIds = original.Relations.GetProperty("constraints").EnumerateArray()
                .Select(row => row.GetProperty("id").GetString()!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var freshRelationIds = freshRelations.GetProperty("constraints").EnumerateArray()
                .Select(row => row.GetProperty("id").GetString()!);
            Need(originalRelationIds.SetEquals(freshRelationIds),
                "The original relation identities changed before the live editor witness.");
        }

        // Sorted by relation id (ignoring case), then by field name ordinally, which puts first
        // before second before third. This deterministic order is what Bridge's SequenceEqual
        // relies on.
        return roles.OrderBy(role => role.Relation, StringComparer.OrdinalIgnoreCase)
            .ThenBy(role => role.Field, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Recomputes point roles from the transition's own pre-solve inputs and relations. They must
    /// equal the recorded roles in the same order, under the witness type's equality.
    /// </summary>
    private static void Bridge(NativeSketchConstraintState385.Snapshot original,
        NativeSketchEditorSolve445.Transition transition, Action cancel)
    {
        Need(PointRoles(original, transition.BeforeInputs, transition.BeforeRelations, cancel).SequenceEqual(transition.PointRoles),
            "The completed native solver transition does not retain this original pre-setter endpoint intent.");
    }

    /// <summary>
    /// Rewrites an observed snapshot's constraint observations for each scoped sketch into
    /// canonical segment form against the mapped inputs. The observed snapshot is returned
    /// unchanged when no transition applies.
    /// </summary>
    internal static NativeSketchConstraintState385.Snapshot CanonicalComparisons(
        NativeSketchConstraintState385.Snapshot observed,
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions,
        Action cancel)
    {
        var scoped = Scoped(transitions, observed.Part.Body.ID);
        if (scoped.Length == 0) return observed;
        // The copy keeps the observed snapshot's dictionary unmodified and keeps the key
        // comparison case-insensitive.
        var constraints = new Dictionary<string, JsonElement>(
            observed.Part.Constraints, StringComparer.OrdinalIgnoreCase);
        foreach (var transition in scoped)
        {
            cancel();
            // The sketch ID works as the key in both spaces because Mapping requires it to map to
            // itself.
            var key = Key(transition.SketchId);
            Need(constraints.TryGetValue(key, out var native),
                "A completed native transition lacks its exact retained constraint observation.");
            var mapped = NativeSketchCorrespondence410.Inputs(transition.BeforeInputs, transition.Mapping, cancel);
            Need(Same(native.GetProperty("sketch_id").GetString(), key)
                 && Same(native.GetProperty("document_id").GetString(), mapped.Stored.GetProperty("owner_document_id").GetString()),
                "Constraint sentinel comparison does not identify the completed transition's actual sketch and owner.");
            var sketches = observed.Part.Preserved.GetProperty("sketches").EnumerateArray()
                .Where(row => Same(row.GetProperty("id").GetString(), key)).ToArray();
            Need(sketches.Length == 1
                 && sketches[0].GetProperty("geometry").GetProperty("geometry_details_complete").GetBoolean(),
                "The comparison lacks the exact complete observed native sketch inventory.");
            var inventory = sketches[0].GetProperty("geometry").GetProperty("elements").EnumerateArray()
                .ToDictionary(row => row.GetProperty("element_id").GetString()!, StringComparer.OrdinalIgnoreCase);
            // The observed inventory must hold exactly the mapped members' native objects. The
            // loop below can then index the inventory without a missing-key failure.
            Need(inventory.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(mapped.Members.Select(member => Key(member.ObjectId))),
                "Constraint sentinel comparison lost the completed native member identity set.");
            foreach (var member in mapped.Members)
            {
                cancel();
                var native3d = inventory[Key(member.ObjectId)];
                Need(native3d.GetProperty("geometry_type").GetString() == member.NativeType,
                    "Constraint sentinel comparison changed an actual native member type; a polyline is never inferred to be a whole primitive.");
            }

            // Rows are canonicalized on a parsed copy that CanonicalSegments receives in place.
            // The entry is replaced only when "constraints" is a JSON array; otherwise the
            // observation stays as observed.
            var comparison = JsonNode.Parse(native.GetRawText())!.AsObject();
            if (comparison["constraints"] is JsonArray comparisons)
            {
                foreach (var item in comparisons)
                {
                    cancel();
                    if (item is JsonObject row) NativeSketchRelations410.CanonicalSegments(row, mapped);
                }
                constraints[key] = Wire.Element(comparison);
            }
        }
        return observed with { Part = observed.Part with { Constraints = constraints } };
    }

    /// <summary>
    /// Returns the body's saved "before" JSON, re-expressed in the solver's native IDs when any
    /// transition applies to this body.
    /// </summary>
    internal static JsonElement Body(ModelParameterBody body,
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions, Action cancel)
    {
        var scoped = Scoped(transitions, body.Body.ID);
        return scoped.Length == 0
            ? body.Before
            : NativeSketchCorrespondence410.Identities(
                body.Before, Mapping(scoped, body.Body.ID, cancel), cancel);
    }

    /// <summary>
    /// Every transition's point roles are proven against the unmapped snapshot before the map is
    /// built. Only then is each identifier-bearing part of the snapshot rewritten through the map.
    /// </summary>
    internal static NativeSketchConstraintState385.Snapshot Snapshot(
        NativeSketchConstraintState385.Snapshot before,
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions,
        Action cancel)
    {
        var scoped = Scoped(transitions, before.Part.Body.ID);
        if (scoped.Length == 0) return before;
        foreach (var transition in scoped) Bridge(before, transition, cancel);
        var map = Mapping(scoped, before.Part.Body.ID, cancel);
        var part = before.Part with
        {
            Contents = before.Part.Contents.Select(map.Map).ToArray(),
            Features = before.Part.Features.Select(map.Map).ToArray(),
            Previous = before.Part.Previous.ToDictionary(
                pair => map.Map(pair.Key), pair => pair.Value is null ? null : map.Map(pair.Value),
                StringComparer.OrdinalIgnoreCase),
            Preserved = NativeSketchCorrespondence410.Identities(before.Part.Preserved, map, cancel),
            Constraints = before.Part.Constraints.ToDictionary(
                pair => map.Map(pair.Key), pair => NativeSketchCorrespondence410.Identities(pair.Value, map, cancel),
                StringComparer.OrdinalIgnoreCase)
        };
        // Sketch JSON and ID lists go through the same map, so part-level and sketch-level
        // references keep agreeing after the rewrite.
        var sketch = before.Sketch with
        {
            Geometry = NativeSketchCorrespondence410.Identities(before.Sketch.Geometry, map, cancel),
            Elements = before.Sketch.Elements.Select(map.Map).ToArray(),
            Containing = before.Sketch.Containing.Select(map.Map).ToArray(),
            Constraints = NativeSketchCorrespondence410.Identities(before.Sketch.Constraints, map, cancel),
            Profiles = NativeSketchCorrespondence410.Identities(before.Sketch.Profiles, map, cancel),
            Stored = NativeSketchCorrespondence410.Identities(before.Sketch.Stored, map, cancel)
        };
        return before with
        {
            Part = part, Sketch = sketch,
            Inputs = NativeSketchCorrespondence410.Inputs(before.Inputs, map, cancel),
            Relations = NativeSketchCorrespondence410.Relations(before.Relations, map, cancel),
            Protected = NativeSketchCorrespondence410.Identities(before.Protected, map, cancel),
            Storage = before.Storage.Select(binding => binding with { native_id = map.Map(binding.native_id) }).ToArray(),
            GraphRoots = before.GraphRoots.Select(map.Map).ToArray(),
            // The exact affected set (including unchanged sketch IDs) is kept as a set.
            Affected = before.Affected.Select(map.Map).ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Remaps a parameter control. Its driver variable must survive unchanged; its state,
    /// constraint and spec move to the new IDs. The state is remapped through Snapshot, which
    /// repeats the point-role checks.
    /// </summary>
    internal static ModelSketchParameter411.Control Control(
        ModelSketchParameter411.Control before,
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions, Action cancel)
    {
        var scoped = Scoped(transitions, before.State.Part.Body.ID);
        if (scoped.Length == 0) return before;
        var map = Mapping(scoped, before.State.Part.Body.ID, cancel);
        Need(map.Map(before.Variable) == before.Variable, "The exact parameter graph driver variable changed identity.");
        return before with
        {
            State = Snapshot(before.State, scoped, cancel),
            Constraint = map.Map(before.Constraint),
            Spec = NativeSketchCorrespondence410.Spec(before.Spec, map)
        };
    }

    /// <summary>
    /// Like Control, but for a literal control. Both the variable and the parameter variable must
    /// map to themselves, and the member and variable state are remapped as well.
    /// </summary>
    internal static NativeSketchConstraintState385.Control Literal(
        NativeSketchConstraintState385.Control before,
        IEnumerable<NativeSketchEditorSolve445.Transition> transitions, Action cancel)
    {
        var scoped = Scoped(transitions, before.State.Part.Body.ID);
        if (scoped.Length == 0) return before;
        var map = Mapping(scoped, before.State.Part.Body.ID, cancel);
        Need(map.Map(before.Variable) == before.Variable && map.Map(before.ParameterVariable) == before.ParameterVariable,
            "The exact literal driver variable changed identity.");
        return before with
        {
            State = Snapshot(before.State, scoped, cancel),
            Constraint = map.Map(before.Constraint),
            Member = map.Map(before.Member),
            VariableState = NativeSketchCorrespondence410.Identities(before.VariableState, map, cancel)
        };
    }
}
