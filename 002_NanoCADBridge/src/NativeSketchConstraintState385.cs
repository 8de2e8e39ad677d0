/*
 * Builds JSON views of one native part and one sketch it hosts for a numeric constraint edit, and
 * checks those views before and after a solve. Capture resolves the selected Model Space solid,
 * its sketch, the sketch's inputs and relations, and the owned downstream closure. It hashes them
 * into a SHA-256 token, so two captures of unchanged state give equal tokens. Protected and Intent
 * copy part, sketch and relation JSON and drop or null the members a solve may change. ControlOf
 * runs on a Capture snapshot and resolves one dimensional relation to a literal numeric control.
 * FixedAnchors compares a before snapshot with an after snapshot and requires every fixed native
 * point, member or construction point to stay in place.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

/// <summary>
/// Holds no mutable state beyond the Scope constant. Each method gets its snapshots and the cancel
/// callback as arguments, and cancel is invoked inside every loop.
/// </summary>
internal static class NativeSketchConstraintState385
{
    /// <summary>
    /// Plain-language statement of what this route covers and what it does not claim, kept as one
    /// constant string.
    /// </summary>
    internal const string Scope = "Native owned Line/Circle/Arc/Spline/Ellipse " +
        "and actual SDK polyline-segment relations with exact same-sketch source " +
        "projections as immutable references; persistent dimensional numeric " +
        "controls in millimeters or radians. " +
        "Explicit solve/rebuild may move connected owned geometry. Native " +
        "construction anchors, source geometry, relation intent/formulas, " +
        "profile/feature IDs and consumer links remain retained; initial value " +
        "alone is not proof of reactive driving and no globally constrained-state " +
        "claim is made.";
    /// <summary>
    /// The attribute tells nullable flow analysis that this call does not return when ok is false.
    /// The failure itself is raised by NativeSketchMembers385.Need with the given code and message.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) => NativeSketchMembers385.Need(ok, code, message);
    /// <summary>
    /// Native identifiers are compared, stored and hashed in their ToString form everywhere in this
    /// class.
    /// </summary>
    internal static string Key(Multicad.McObjectId id) => id.ToString();
    /// <summary>
    /// Ordinal and case-insensitive, so "A1f" and "a1F" name the same id. A null matches only
    /// another null.
    /// </summary>
    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns each relation in the manager's inventory into a JSON row and adds a header naming the
    /// document, sketch, scope and network type. The optional callback sees each live
    /// ConstraintInfo before it is disposed.
    /// </summary>
    internal static JsonElement Relations(
        Multicad.DatabaseServices.Constraints.Constraints2D manager,
        Action cancel,
        Action<Multicad.McObjectId,Multicad.DatabaseServices.Constraints.ConstraintInfo>? observed = null,
        IEnumerable<Multicad.McObjectId>? inventory = null)
    {
        // A caller-supplied inventory is used as given. Otherwise the complete inventory is read
        // with no sketch argument. A null result means the inventory could not be read, which is a
        // different case from an empty list.
        var ids = inventory ?? NativeSketchInventory.CompleteIds(
            manager,cancel,null);
        Need(ids is not null,"CONSTRAINTS_UNAVAILABLE","The actual constraint inventory is unavailable, not observed empty.");
        // The whole id list passes the inventory budget before any per-id read starts, and the
        // per-row budget below also counts every row.
        ModelInventoryBudget.Ids(ids!,cancel);
        var rows=new List<object>(); var budget=new ModelInventoryBudget(cancel);
        // Sorting case-insensitively by id gives the same row order whatever order the manager
        // enumerates in.
        foreach(var id in ids!.OrderBy(Key,StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // With using var, info is disposed at the end of each iteration. The observed callback
            // must therefore not keep the object past its call.
            using var info=manager.GetConstraintInfo(id);
            Need(info is not null,"CONSTRAINTS_UNAVAILABLE","An actual existing relation is unavailable.");
            observed?.Invoke(id,info!);
            // Null variable or dimension ids become JSON null. A non-finite Param such as NaN or
            // infinity is written as null instead of a number.
            var row=new{id=Key(id),type=info!.Type.ToString(),geometrical=info.IsGeometrical,dimensional=info.IsDimensional,
                first=Ref(info.FirstObject),second=Ref(info.SecondObject),third=Ref(info.ThirdObject),variable=info.VarId.IsNull?null:Key(info.VarId),
                dimension=info.DimId.IsNull?null:Key(info.DimId),name=info.VarName,expression=info.VarExpression,
                value=double.IsFinite(info.Param)?info.Param:(double?)null};
            budget.Add(row);
            rows.Add(row);
        }
        return Wire.Element(new{document_id=Key(manager.DocumentId),sketch_id=Key(manager.PlanarSketchId),scope_id=Key(manager.ScopeId),
            network=manager.ConstraintsNetworkType.ToString(),constraints=rows});
    }

    /// <summary>
    /// Passes a geometry node to NativeSketchGeometry385.Motion. Absent or null nodes are skipped,
    /// so sections that are not present are allowed.
    /// </summary>
    static void Shape(System.Text.Json.Nodes.JsonNode? value,Action cancel)
    {
        if(value is not null)NativeSketchGeometry385.Motion(value,cancel);
    }
    /// <summary>
    /// Builds the state a solve or edit must leave untouched. It copies the preserved part, the
    /// stored sketch and the stored inputs, drops anything listed as new, and passes movable
    /// geometry through Shape. It also removes constraint observations and profile editing data,
    /// blanks the selected variable, and strips links to added ids.
    /// </summary>
    internal static JsonElement Protected(
        ModelFeatureReorderState345.Snapshot part,ModelSketchLifecycleReader362.Snapshot sketch,
        NativeSketchMembers385.Snapshot inputs,string[] newVariables,string selectedVariable,Action cancel,
        string[]? newObjects=null,IReadOnlySet<string>? affected=null,
        IReadOnlySet<string>? stationaryRoots=null,NativeSketchClosedProfile.Comparison? boundaries=null)
    {
        // The sketch id string picks out this sketch's profiles and sketch rows.
        var token=Key(sketch.Sketch.ID);
        // By default only the sketch itself is a stationary root.
        var stationary=stationaryRoots??new HashSet<string>(StringComparer.OrdinalIgnoreCase){token};
        // Without an affected set the preserved part JSON is used unchanged. With one,
        // ModelDependencyGraph410 derives a protected part from the affected ids and the
        // stationary roots.
        var partSource=affected is null?part.Preserved:
            ModelDependencyGraph410.ProtectPartDerived(part.Preserved,affected,stationary,cancel);
        // Parsing the raw text gives a mutable copy, so the snapshot's JsonElement stays
        // unchanged.
        var part412 = JsonNode.Parse(partSource.GetRawText())!.AsObject();
        var added = new HashSet<string>(newObjects??Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Node rows are keyed by mc_id and construction rows by id. The loop runs backwards so
        // RemoveAt does not shift rows not yet visited: removing index 3 of 5 leaves indices 0–2
        // where they were.
        foreach(var section in new[]{"nodes","construction"})
            if(part412[section] is JsonArray rows)
                for(int i=rows.Count-1;i>=0;i--)
                {
                    cancel(); var id=rows[i]?[section=="nodes"?"mc_id":"id"]?.GetValue<string>();
                    if(id is not null&&added.Contains(id))rows.RemoveAt(i);
                }
        // Collects this sketch's profile ids. The node loop below uses them to find the feature
        // nodes that carry those profiles.
        var oldProfiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var row in part412["profiles"]!.AsArray())
        {
            cancel();
            // Profiles whose parent is another sketch are left exactly as stored.
            if(!Same(row!["parent_sketch_id"]!.GetValue<string>(),token))continue;
            oldProfiles.Add(row["profile_id"]!.GetValue<string>());
            Shape(row["geometry"],cancel);Shape(row["profile_geometry"],cancel);
            row.AsObject().Remove("constraint_observation");
            // The false flag is the part-side call; the sketch-side call further down passes true
            // for the same boundary comparison.
            NativeSketchClosedProfile.Normalize(row["profile_geometry"],boundaries,
                row["profile_id"]!.GetValue<string>(),false,cancel);
        }
        // Only this sketch's entry is shaped, including the geometry kept under retained.
        foreach(var s in part412["sketches"]!.AsArray()){cancel();if(!Same(s!["id"]!.GetValue<string>(),token))continue;
            Shape(s["geometry"],cancel);if(s["retained"] is System.Text.Json.Nodes.JsonObject r)Shape(r["geometry"],cancel);}
        foreach(var n in part412["nodes"]!.AsArray())
        {
            cancel();
            // profile_editing is removed only from nodes whose mc_id is one of this sketch's
            // profiles.
            if(n!["parameters"] is System.Text.Json.Nodes.JsonObject parameters
                &&oldProfiles.Contains(n["mc_id"]!.GetValue<string>()))
                parameters.Remove("profile_editing");
        }
        var variables = part412["variables"]!.AsArray();
        // New variables are removed. The selected variable keeps its row with value and expression
        // set to null, so changing only that control, say from 20 to 25, leaves this view
        // unchanged.
        for(int i=variables.Count-1;i>=0;i--){var id=variables[i]!["mc_id"]!.GetValue<string>();
            if(newVariables.Contains(id,StringComparer.OrdinalIgnoreCase))variables.RemoveAt(i);else if(Same(id,selectedVariable)){variables[i]!["value"]=null;variables[i]!["expression"]=null;}}
        // The sketch's own stored body gets the same treatment: observation removed, geometry
        // shaped, and each profile state stripped of its constraints.
        var body = JsonNode.Parse(sketch.Stored.GetRawText())!.AsObject();
        body.Remove("constraint_observation");
        Shape(body["geometry"],cancel);
        foreach(var p in body["profiles"]!.AsArray())
        {
            cancel();
            var state=p!["state"]!.AsObject();Shape(state["geometry"],cancel);Shape(state["selected_profile_geometry"],cancel);state.Remove("constraints");
            // Sketch-side normalization of the selected profile geometry, with the flag set to
            // true.
            NativeSketchClosedProfile.Normalize(state["selected_profile_geometry"],boundaries,
                p["profile_id"]!.GetValue<string>(),true,cancel);
        }
        var input = JsonNode.Parse(inputs.Stored.GetRawText())!.AsObject();
        foreach(var member in input["members"]!.AsArray())
        {
            cancel();var id=member!["member_id"]!.GetValue<string>();
            // Only members flagged Owned in the inputs snapshot are shaped. Other members keep
            // their stored geometry as is.
            if(inputs.Members.Any(m=>Key(m.Id)==id&&m.Owned))Shape(member,cancel);
        }
        foreach(var section in new[]{"objects","construction","constraint_helpers"})
            if(input[section] is JsonArray rows)
                for(int i=rows.Count-1;i>=0;i--)
                {
                    cancel();
                    // Rows without a string id are kept. Only ids listed in newObjects are
                    // removed.
                    if(rows[i]?["id"] is JsonValue v&&v.TryGetValue<string>(out var oldId)&&added.Contains(oldId))
                        rows.RemoveAt(i);
                }
        // After the rows are gone, references to added ids are also removed from the link arrays
        // of nodes, profiles, sketch rows and their retained copies, the sketch body and each
        // profile state.
        foreach(var profile in part412["nodes"]!.AsArray())
            RemoveAddedSketchLinks(profile,ref added,cancel);
        foreach(var profile in part412["profiles"]!.AsArray())
            RemoveAddedSketchLinks(profile,ref added,cancel);
        foreach(var row in part412["sketches"]!.AsArray())
        {
            RemoveAddedSketchLinks(row,ref added,cancel);
            RemoveAddedSketchLinks(row?["retained"],ref added,cancel);
        }
        RemoveAddedSketchLinks(body,ref added,cancel);
        foreach(var profile in body["profiles"]!.AsArray())
            RemoveAddedSketchLinks(profile?["state"],ref added,cancel);
        return Wire.Element(new{part=part412,body,inputs=input});
    }

    /// <summary>
    /// Copies a relations view for comparison. Rows listed in additions are removed, and segment
    /// references are canonicalized when inputs are given. The selected relation's expression and
    /// value are blanked, and the reference point coordinates, which Ref reads from geometry, are
    /// nulled.
    /// </summary>
    internal static JsonElement Intent(JsonElement relations,
        string? selected=null,string[]? additions=null,
        NativeSketchMembers385.Snapshot? inputs=null)
    {
        var r=JsonNode.Parse(relations.GetRawText())!.AsObject();var rows=r["constraints"]!.AsArray();
        // Runs backwards so removing an added row does not skip the next one.
        for(int i=rows.Count-1;i>=0;i--)
        {
            var row=rows[i]!.AsObject();var id=row["id"]!.GetValue<string>();
            if(additions is not null&&additions.Contains(id,StringComparer.OrdinalIgnoreCase)){rows.RemoveAt(i);continue;}
            if(inputs is not null)NativeSketchRelations410.CanonicalSegments(row,inputs);
            // When selected is null, no row id matches it and nothing is blanked.
            if(Same(id,selected!)){row["expression"]=null;row["value"]=null;}
            foreach(var side in new[]{"first","second","third"})
                if(row[side] is System.Text.Json.Nodes.JsonObject o)o["point"]=null;
        }
        return Wire.Element(r);
    }

    /// <summary>
    /// Everything one Capture reads. Token is the hex SHA-256 of these views, GraphRoots holds just
    /// the sketch id, and Affected is the sketch's owned downstream closure. BodyTransparency is
    /// present only for sketches with an owned Spline.
    /// </summary>
    internal sealed record Snapshot(
        ModelFeatureReorderState345.Snapshot Part,ModelSketchLifecycleReader362.Snapshot Sketch,
        NativeSketchMembers385.Snapshot Inputs,JsonElement Relations,JsonElement Protected,
        ModelSketchConstraintMetadata379.Binding[] Storage,string Token,
        Multicad.McObjectId[] GraphRoots,HashSet<string> Affected,
        NativeBodyTransparency445.Witness? BodyTransparency=null)
    {
        /// <summary>
        /// Capture does not set these. ProjectedDatums defaults to an empty array rather than null.
        /// </summary>
        internal SketchMobilityReport? MobilityPlan{get;init;}
        internal ModelSketchProjectedDatum.Datum[] ProjectedDatums{get;init;}=Array.Empty<ModelSketchProjectedDatum.Datum>();
    }

    /// <summary>
    /// Reads the selected part and one of its hosted sketches: part design, sketch, native inputs,
    /// relations, the protected view, storage bindings and the sketch's downstream closure. The
    /// token hashes all of them, so any change between two captures changes it. A request with
    /// operations is a write and also needs an editable layer.
    /// </summary>
    internal static Snapshot Capture(string handle,string sketchId,ModifyArguments args,DocumentState state,
        Teigha.DatabaseServices.Transaction tx,Action cancel)
    {
        var drawing=ModelFeatureReorderState345.Scope(state,tx);
        var representation=CadStructureWriter.Find(state.Document.Database,handle);
        var solid=tx.GetObject(representation,Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.Solid3d;
        // The exact type check rejects subclasses of Solid3d. The solid must also be owned by
        // Model Space and not be a null entity.
        Need(solid is not null&&solid.GetType()==typeof(Teigha.DatabaseServices.Solid3d)&&
            solid.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx)&&!solid.IsNull,
            "UNSUPPORTED_ENTITY_TYPE","Select the unique current nonempty native Model Space part representation.");
        // The layer is checked only for writes. A request with no operations can read a part on a
        // locked or dependent layer.
        if(args.Operations.Length>0)
        {
            var layer=(Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(solid!.LayerId,Teigha.DatabaseServices.OpenMode.ForRead);
            Need(!layer.IsLocked&&!layer.IsDependent,"LAYER_UNAVAILABLE","The selected part's layer is locked or externally owned.");
        }
        // Converts the Teigha handle into a Multicad id in the drawing scope. The check below
        // requires that id to resolve back to the same current representation.
        var bodyId=Multicad.McObjectId.FromHandle(solid!.Handle.Value,drawing.ID);
        var body=bodyId.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        Need(body is not null&&body.ID==bodyId&&ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel)==representation,
            "OBJECT_IDENTITY_MISMATCH","The selected representation does not resolve to one current native part.");
        var part=ModelFeatureReorderState345.Capture(body!,representation,args,state,tx,cancel,true);
        var owner=ModelProfileDiscovery348.OwnerDocument(body!,state);
        // Exactly one content id must match; zero matches or a case-insensitive duplicate both
        // fail.
        var matches=part.Contents.Where(id=>Same(Key(id),sketchId)).ToArray();
        Need(matches.Length==1,"OUT_OF_SCOPE","Select the actual current body-owned sketch ID.");
        var sketch=matches[0].GetObjectOfType<Multicad.Mc3D.PlanarSketch>();
        Need(sketch is not null&&sketch.ID==matches[0]&&sketch.HostSolidID==body!.ID&&sketch.DbEntity.Document?.ID==owner.ID,
            "CONSTRAINT_SCOPE_MISMATCH","The sketch must be hosted by this part in its actual native owner.");
        var lifecycle=ModelSketchLifecycleReader362.Capture(body!,sketch!,state,tx,cancel);
        // The manager stays open until Capture returns, and the same id list feeds both the inputs
        // and the relations reads.
        using var manager=NativeSketchMembers385.Manager(sketch!,false);
        var ids=NativeSketchInventory.CompleteIds(manager,cancel,sketch);
        Need(ids is not null,"CONSTRAINTS_UNAVAILABLE","The actual constraint inventory is unavailable, not observed empty.");
        var inputs=NativeSketchMembers385.Capture(sketch!,state,tx,cancel,manager,ids);
        var relations=NativeSketchRelations410.Capture(manager,inputs,cancel,ids).Relations;
        // The sketch is the only edited root; its owned downstream closure is what a solve may move.
        var roots=new[]{sketch!.ID};
        var affected=ModelDependencyGraph410.OwnedClosure(body!,roots,cancel,part.Views);
        // The protected view here has no new objects or variables, an empty selected variable and
        // the default stationary roots. It protects everything outside the affected closure as it
        // stands now.
        var protectedState=Protected(part,lifecycle,inputs,Array.Empty<string>(),"",cancel,null,affected);
        // Storage bindings cover the body, the sketch, every helper and every construction id of
        // the inputs.
        var storage=ModelSketchConstraintMetadata379.Bind(new[]{body!.ID,sketch.ID}.Concat(inputs.Helpers)
            .Concat(inputs.Construction.Select(c=>c.Id)),part.Representation,owner,drawing,state,tx,cancel);
        // Only a sketch with an owned Spline is solved through the editor, which needs this witness.
        var transparency=NativeSketchEditorSolve445.HasOwnedSpline(sketch,cancel)?NativeBodyTransparency445.Capture(body,state,tx,cancel):null;
        // The affected set is sorted so that set enumeration order cannot change the hash.
        var objects=Wire.Element(new{preserved_part=part.Preserved,part_properties=part.Properties,body_metadata=part.BodyMetadata,
            features=part.Features,previous=part.Previous,sketch=lifecycle.Token,inputs=inputs.Token,relations,protected_state=protectedState,
            storage,affected=affected.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray()});
        // Serialization uses Wire.Json, and Convert.ToHexString yields 64 uppercase hex
        // characters.
        var token=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(objects,Wire.Json)));
        return new(part,lifecycle,inputs,relations,protectedState,storage,token,roots,affected,transparency);
    }

    /// <summary>
    /// One resolved numeric control. Value is the owner variable's current literal, and
    /// RelationValue and RelationExpression come from the relation. ParameterValue is set only when
    /// the parameter getter binds the same variable.
    /// </summary>
    internal sealed record Control(
        Snapshot State,Multicad.McObjectId Constraint,Multicad.McObjectId Variable,
        string Kind,double Value,string? Expression,Multicad.McObjectId Member,JsonElement VariableState,
        Multicad.McObjectId ParameterVariable,double? ParameterValue,double? ParameterRawValue,
        double RelationValue,string? RelationExpression);

    /// <summary>
    /// Resolves one dimensional relation to its literal variable. It agrees the relation, the
    /// parameter getter, the preserved variable row and the owner's variable manager with each
    /// other, and fails with a domain code at the first mismatch.
    /// </summary>
    internal static Control ControlOf(Snapshot state,string constraintId,Action cancel)
    {
        using var manager=NativeSketchMembers385.Manager(state.Sketch.Sketch,false);
        // A fresh inventory is read from the live sketch rather than reused from the snapshot, and
        // exactly one id must match.
        var inventory=NativeSketchInventory.CompleteIds(manager,cancel,state.Sketch.Sketch);
        Need(inventory is not null,"CONSTRAINTS_UNAVAILABLE",
            "The existing relation inventory is unavailable.");
        var ids=inventory!.Where(id=>Same(Key(id),constraintId)).ToArray();
        Need(ids.Length==1,"CONSTRAINT_SCOPE_MISMATCH","Read one exact current dimensional relation ID.");
        var constraint=ids[0];using var info=manager.GetConstraintInfo(constraint);
        Need(info is not null&&info.IsDimensional,"OUT_OF_SCOPE","The selected relation is not dimensional.");
        // The binding supplies the kind, such as "angle", and the references; the first reference
        // becomes Control.Member.
        var binding=NativeSketchDimensionBinding411.Prove(
            manager,constraint,info!,state.Inputs,cancel);
        string kind=binding.Kind;Multicad.DatabaseServices.Constraints.IConstraintObjectInfo?[] refs=binding.References;
        var getterVariable=manager.GetConstraintParamId(constraint);
        var getterValue=manager.GetConstraintParamValue(constraint);
        var variable=info!.VarId;double rel=info.Param;
        // Passes only when the variable is non-null, the getter is null or bound to the same
        // variable, and Param is finite and above zero. A Param of 0 or NaN fails, and the thrown
        // details carry every id and value read.
        if(!(!variable.IsNull&&(getterVariable.IsNull||getterVariable==variable)&&double.IsFinite(rel)&&rel>0))
            throw new DomainException("CONSTRAINT_PARAMETER_UNAVAILABLE","The actual relation variable/value is unavailable or a nonnull parameter getter binds another variable.",false,new{
                constraintId=Key(constraint),variableId=variable.IsNull?null:Key(variable),
                parameterVariableId=getterVariable.IsNull?null:Key(getterVariable),
                parameterValue=double.IsFinite(rel)?rel:(double?)null,
                parameterRawValue=double.IsFinite(getterValue)?getterValue:(double?)null});
        // Every other relation in the snapshot must name a different variable, so editing this one
        // cannot change another relation.
        Need(state.Relations.GetProperty("constraints").EnumerateArray().All(
            row=>Same(row.GetProperty("id").GetString()!,constraintId)||
                !Same(row.GetProperty("variable").GetString()!,Key(variable))),
            "PARAMETER_HAS_SHARED_RELATIONS","Another current relation shares this control variable.");
        var rows=state.Part.Preserved.GetProperty("variables").EnumerateArray().Where(
            row=>Same(row.GetProperty("mc_id").GetString()!,Key(variable))).ToArray();
        Need(rows.Length==1,"CONSTRAINT_PARAMETER_UNAVAILABLE",
            "The actual parameter variable is unavailable in the current owner inventory.");
        var vs=rows[0];var expression=vs.GetProperty("expression").GetString();
        // The preserved row must say its value is available and hold a finite number above zero.
        Need(vs.GetProperty("value_available").GetBoolean()
            &&vs.GetProperty("value").ValueKind==JsonValueKind.Number
            &&double.IsFinite(vs.GetProperty("value").GetDouble())
            &&vs.GetProperty("value").GetDouble()>0,"CONSTRAINT_PARAMETER_UNAVAILABLE","The exact owning variable has no positive finite current value.");
        double value=vs.GetProperty("value").GetDouble();
        // The variable's expression must parse to its value, for example "25" with 25 or "2.5e1"
        // with 25. A formula like "d1*2" fails. The relation expression must be blank or a finite
        // number.
        Need(IsLiteral(expression!,value)&&
            (string.IsNullOrWhiteSpace(info.VarExpression)||
             (double.TryParse(info.VarExpression,System.Globalization.NumberStyles.Float,
              System.Globalization.CultureInfo.InvariantCulture,out var old)&&double.IsFinite(old))),
            "PARAMETER_HAS_EXPRESSION","This route changes an existing numeric literal control; actual variable and relation formulas are not replaced.");
        // Only angular controls must have value and relation Param nearly equal. Other kinds are
        // not compared here.
        Need(kind!="angle"||ModelParameterSnapshot.Near(value,rel),
            "CONSTRAINT_PARAMETER_UNAVAILABLE","An angular variable/relation mismatch has no verified unit conversion and cannot use numeric reconciliation.");
        var owner=((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)
            state.Part.Body).DbEntity).Document;
        using(var owned=owner.GetDocumentVariablesManager(
            Multicad.DatabaseServices.Constraints.Constraint2dNetType.Constraint3d))
        {
            // The owner variable manager must belong to the body's own document and use the
            // Constraint3d network.
            Need(owned is not null&&owned.DocumentId==owner.ID&&owned.ConstraintsNetworkType==
                Multicad.DatabaseServices.Constraints.Constraint2dNetType.Constraint3d,
                "CONSTRAINT_SCOPE_MISMATCH","The exact owner MCS variable manager is unavailable.");
            var variables=owned!.GetAllVariables();
            Need(variables is not null&&variables.Count(actual=>actual==variable)==1,
                "CONSTRAINT_PARAMETER_UNAVAILABLE",
                "The actual relation variable is not unique in its owning MCS inventory.");
            ModelInventoryBudget.Ids(variables!,cancel);
            var actual=owned.GetVariableInfo(variable);var host=owned.GetVariableHostObjectId(variable);
            // Name, type, expression, value within Near, and host all have to match the preserved
            // row. Any drift since the snapshot fails here.
            Need(actual is not null&&actual.Name==vs.GetProperty("name").GetString()&&
                actual.Type.ToString()==vs.GetProperty("type").GetString()&&
                actual.Expression==expression&&owned.GetVariableValue(variable,out var current)&&
                ModelParameterSnapshot.Near(current,value)&&
                Same((host.IsNull?null:Key(host))!,vs.GetProperty("host_object_id").GetString()!),
                "CONSTRAINT_PARAMETER_UNAVAILABLE","The exact owning variable metadata/value/host differs from its current literal snapshot.");
        }
        Need(vs.GetProperty("downstream_variables").GetArrayLength()==0,"DEPENDENCY_INVENTORY_UNAVAILABLE","A linked variable formula requires its own propagation scope.");
        // The allowed ids are the part contents, the body, the sketch, the member objects, the
        // relation, its dimension, the scope and every profile of the sketch.
        var allowed=state.Part.Contents.Append(state.Part.Body.ID).Append(state.Sketch.Sketch.ID)
            .Concat(state.Inputs.Members.Select(m=>m.ObjectId)).Append(constraint).Append(info.DimId).Append(manager.ScopeId)
            .Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        allowed.UnionWith(state.Sketch.Profiles.EnumerateArray()
            .Select(profile=>profile.GetProperty("profile_id").GetString()!));
        // A null host object is accepted. A non-null host and every downstream object must be in
        // the allowed set.
        Need(vs.GetProperty("downstream_objects").EnumerateArray().All(v=>allowed.Contains(v.GetString()!))&&
            (vs.GetProperty("host_object_id").ValueKind==JsonValueKind.Null||
             allowed.Contains(vs.GetProperty("host_object_id").GetString()!)),
            "DEPENDENCY_OWNERSHIP_MISMATCH","The selected control has an object/owner outside the current retained part/sketch.");
        // A getter bound to no variable still reports its raw value, but ParameterValue stays
        // null.
        double? raw=double.IsFinite(getterValue)?getterValue:null;
        return new(state,constraint,variable,kind,value,expression,refs[0]!.ObjectId,vs,getterVariable,
            getterVariable==variable?raw:null,raw,rel,info.VarExpression);
    }

    /// <summary>
    /// Checks after a solve that every fixed anchor recorded before it is still in place. Immutable
    /// references are compared first. Then each GeomFix relation is resolved to a construction
    /// point, a single member point role, a whole object, or a located point, and checked against
    /// the after snapshot.
    /// </summary>
    internal static void FixedAnchors(Snapshot before,Snapshot after,Action cancel)
    {
        NativeSketchRelations410.ImmutableReferences(before.Inputs,after.Inputs,cancel);
        foreach(var row in before.Relations.GetProperty("constraints").EnumerateArray())
        {
            cancel();
            if(row.GetProperty("type").GetString()!="GeomFix")continue;
            var first=row.GetProperty("first");if(first.ValueKind==JsonValueKind.Null)continue;
            string id=first.GetProperty("object_id").GetString()!;
            // A fixed object id may match a member by its object id or by its member id.
            var members=before.Inputs.Members.Where(m=>Same(Key(m.ObjectId),id)||Same(Key(m.Id),id)).ToArray();
            var now=after.Inputs.Members.Where(m=>Same(Key(m.ObjectId),id)||Same(Key(m.Id),id)).ToArray();
            // No member matches, so the fixed object must be exactly one construction point with
            // equivalent geometry in the after snapshot.
            if(members.Length==0)
            {
                var construction=before.Inputs.Construction.Where(c=>Same(Key(c.Id),id)).ToArray();
                Need(construction.Length==1&&after.Inputs.Construction.Any(c=>c.Id==construction[0].Id
                    &&ModelFeatureReorderState345.Equivalent(c.Geometry,construction[0].Geometry,cancel)),
                    "CONSTRAINT_SCOPE_MISMATCH","A fixed native construction point disappeared or moved.");
                continue;
            }
            Need(members.Length==now.Length,"CONSTRAINT_SCOPE_MISMATCH","A fixed native member disappeared.");
            // One member with a recognized point role is compared in WCS at that role, and the
            // member id must be unchanged.
            if(members.Length==1)
            {
                string? fixedRole=NativeSketchMembers385.PointRole(before.Inputs,members[0],first);
                if(fixedRole is not null)
                {
                    var located=NativeSketchMembers385.Point(before.Inputs,members[0],fixedRole);
                    Need(now.Length==1&&now[0].Id==members[0].Id&&NativeSketchRelations410.SamePoint(
                        located,NativeSketchMembers385.Point(after.Inputs,now[0],fixedRole)),
                        "CONSTRAINT_SOLVE_FAILED",
                        "A retained fixed native endpoint/center moved in actual WCS geometry.");
                    continue;
                }
            }
            // Without a reference point the whole object is fixed, so every prior member's full
            // geometry must be the same afterwards.
            var point=first.GetProperty("point");
            if(point.ValueKind==JsonValueKind.Null)
            {
                Need(members.All(prior=>now.Any(current=>current.Id==prior.Id&&
                        SketchGeometryComparison.Same(prior.Geometry,current.Geometry))),
                        "CONSTRAINT_SOLVE_FAILED","Whole-object native fixation did not preserve the complete fixed geometry.");
                continue;
            }
            Need(point.ValueKind==JsonValueKind.Array,"CONSTRAINTS_UNAVAILABLE","An existing fixed anchor point is unavailable.");
            // The stored WCS point is mapped into the before plane's local coordinates. It is then
            // matched against each member's start, end and center, and a role that PointLocal
            // rejects with DomainException is treated as absent.
            var local=DrawingWorkplane.Local(before.Inputs.Plane,new Point3(
                point[0].GetDouble(),point[1].GetDouble(),point[2].GetDouble()));
            var fixedLocations=members.SelectMany(m=>new[]{"start","end","center"}.Select(name=>{
                try{return (member:m,name,local:(Point2?)NativeSketchMembers385.PointLocal(before.Inputs,m,name));}
                catch(DomainException){return (member:m,name,local:(Point2?)null);}})).Where(v=>
                v.local is not null&&DrawingProfileGeometry.Same(v.local,local)).ToArray();
            // At least one role must coincide with the fixed point, and each such role must still
            // coincide with it after the solve.
            Need(fixedLocations.Length>0 && fixedLocations.All(v=>after.Inputs.Members.Any(m=>m.Id==v.member.Id&&
                    DrawingProfileGeometry.Same(NativeSketchMembers385.PointLocal(after.Inputs,m,v.name),local))),
                "CONSTRAINT_SOLVE_FAILED","A retained fixed native point moved.");
        }
    }
    /// <summary>
    /// Null or null-object references become null. Subentity fields are null when there is no
    /// subentity, and the point is emitted only when all three coordinates are finite.
    /// </summary>
    internal static object? Ref(Multicad.DatabaseServices.Constraints.IConstraintObjectInfo? r)
    {
        if(r is null||r.ObjectId.IsNull)return null;
        var p=r.PointRefOnObject;
        return new{object_id=Key(r.ObjectId),subentity_id=r.SubentId.IsNull?null:r.SubentId.ToString(),
            subentity_type=r.SubentId.IsNull?null:Multicad.DatabaseServices.Constraints.ConstraintInfo.GetSubentSubType(r.SubentId).ToString(),
            segment=r.PolylineSegmentIndex,
            point=double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z)?new[]{p.X,p.Y,p.Z}:null,
            reference="native_reference_frame_unspecified"};
    }

    /// <summary>
    /// Removes any string link naming an added id from four link arrays, iterating backwards for
    /// safe removal. Non-object nodes and absent arrays are ignored.
    /// </summary>
    static void RemoveAddedSketchLinks(JsonNode? value,
        ref HashSet<string> added,Action cancel)
    {
        if(value is not System.Text.Json.Nodes.JsonObject row)return;
        foreach(var section in new[]{"containing_ids","dependencies","stable_dependencies","sketch_dependencies"})
            if(row[section] is JsonArray links)
                for(int i=links.Count-1;i>=0;i--)
                {
                    cancel();
                    if(links[i] is JsonValue v&&v.TryGetValue<string>(out var id)&&added.Contains(id))
                        links.RemoveAt(i);
                }
    }
    /// <summary>
    /// Parses with invariant culture and float style, so "1e3" matches 1000. "1,5" does not parse
    /// and returns false, as does any text that is not a number.
    /// </summary>
    internal static bool IsLiteral(string text,double expected)
    {
        return double.TryParse(text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var actual)&&ModelParameterSnapshot.Near(actual,expected);
    }
}
