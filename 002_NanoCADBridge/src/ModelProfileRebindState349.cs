/*
 * Takes a pre-edit snapshot of a solid body, the extrusion chosen in it, and the current and
 * requested sketch profiles, for rebinding that extrusion to another profile. It also supplies the
 * helpers that normalize and compare such snapshots. Capture runs inside one Transaction and calls
 * the cancel callback between steps. It rejects any unhealthy, foreign or unreadable state by
 * throwing through Need, and otherwise returns an immutable Snapshot record. Equivalent,
 * ProfileDesign, NodeDesign, Construction and ConstraintsRetained work on the JSON and id sets
 * stored in snapshots. They strip or tolerate the parts that are expected to change, so that two
 * snapshots can be compared.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using LayerTableRecord=Teigha.DatabaseServices.LayerTableRecord;

namespace NanoCADBridge;

internal static partial class ModelProfileRebindState349
{
    /// <summary>
    /// Added once to a snapshot's warnings when the associative-manager observation reports
    /// anything for the body's owned metadata or for any stored source's metadata.
    /// </summary>
    internal const string AssocWarning="ASSOC_MANAGER_PRIVATE_STATE_UNOBSERVED: Exact resident manager identity/owner, readable owned dictionaries/Xrecords, XData and reactors remain checked together with actual body-owner MCS variables/dependencies and available sketch constraints. The SDK exposes no private manager-state inventory; private solver internals are not claimed completely observed or preserved. Profile rebind uses the native ProfileID setter and body rebuild without directly inspecting or editing private manager internals.";
    /// <summary>
    /// Throws DomainException with the given code and message when ok is false. The
    /// DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after the
    /// call, so null checks inside a Need condition narrow nullability for the following lines.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string code,string message)
    {if(!ok)throw new DomainException(code,message);}
    /// <summary>
    /// The McObjectId string form is the canonical key here; every set, dictionary and sort on
    /// these keys uses OrdinalIgnoreCase, matching Same.
    /// </summary>
    internal static string Key(McObjectId id)=>id.ToString();
    internal static bool Same(McObjectId id,string value)=>Key(id).Equals(value,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares two JSON trees iteratively with an explicit stack rather than by recursion, so
    /// nesting depth does not grow the call stack. It returns false at the first mismatch in kind,
    /// property set, array length or value, and cancel runs for every popped pair and every
    /// property.
    /// </summary>
    internal static bool Equivalent(JsonElement a,JsonElement b,Action cancel)
    {
        var work=new Stack<(JsonElement,JsonElement)>();work.Push((a,b));
        while(work.Count>0)
        {
            cancel();
            var(left,right)=work.Pop();
            if(left.ValueKind!=right.ValueKind)return false;
            if(left.ValueKind==JsonValueKind.Object)
            {
                // Object comparison ignores the names Retained rejects. Example:
                // {"a":1,"budget_notice":"x"} against {"a":1} gives one retained property on each
                // side, so only "a" is compared.
                var leftProps=left.EnumerateObject().Where(value=>Retained(value.Name)).ToArray();
                if(leftProps.Length!=right.EnumerateObject().Count(value=>Retained(value.Name)))return false;
                foreach(var item in leftProps)
                {
                    cancel();
                    // Equal retained counts plus every left name being found on the right make the
                    // two retained name sets match.
                    if(!right.TryGetProperty(item.Name,out var other))return false;
                    // These four subtrees are compared by exact raw text, so the number tolerance
                    // below does not apply inside them: 1.0 and 1 differ there but match
                    // elsewhere.
                    if(item.Name is "root" or "properties" or "metadata" or "owned")
                    {if(item.Value.GetRawText()!=other.GetRawText())return false;}
                    else work.Push((item.Value,other));
                }
            }
            else if(left.ValueKind==JsonValueKind.Array)
            {
                // Arrays are compared position by position, which is why the lists stored in
                // snapshots are sorted before they are serialized.
                if(left.GetArrayLength()!=right.GetArrayLength())return false;
                for(var i=0;i<left.GetArrayLength();i++)work.Push((left[i],right[i]));
            }
            else if(left.ValueKind==JsonValueKind.Number)
            {if(!ModelParameterSnapshot.Near(left.GetDouble(),right.GetDouble()))return false;}
            else if(left.GetRawText()!=right.GetRawText())return false;
        }
        return true;
    }
    /// <summary>
    /// Excludes these two property names at every object level of an Equivalent comparison.
    /// </summary>
    internal static bool Retained(string name)=>name is not("inspection_duration_ms" or "budget_notice");
    /// <summary>
    /// Builds the object-level attachment summary: runtime type name, HasFields, extension
    /// dictionary handle or null, XData as decoded by NativeOwnedMetadata.Buffer, and persistent
    /// reactor handles. Every reactor handle and XData value is charged to a budget tied to cancel.
    /// </summary>
    private static JsonElement Root(DBObject item,Action cancel)
    {
        using var buffer=item.XData;using var reactors=item.GetPersistentReactorIds();
        var budget=new ModelInventoryBudget(cancel);var handles=new List<string>();
        // Reactor handles are collected in native order here and sorted below, so reactor order
        // cannot make Equivalent fail.
        foreach(ObjectId id in reactors){cancel();handles.Add(id.Handle.ToString());budget.Add(handles[^1]);}
        object?xdata=buffer==null?null:NativeOwnedMetadata.Buffer(buffer,cancel,value=>budget.Add(value));
        return Wire.Element(new
        {
            wire=item.GetType().FullName,
            fields=item.HasFields,
            extensionDictionary=item.ExtensionDictionary.IsNull?null:item.ExtensionDictionary.Handle.ToString(),
            xdata,
            persistentReactors=handles.OrderBy(value=>value,StringComparer.OrdinalIgnoreCase).ToArray()
        });
    }
    /// <summary>
    /// Captures an entity's owned metadata together with its Root summary. When body is true, every
    /// owner_handle equal to the entity's own normalized handle becomes a fixed placeholder, so
    /// metadata of body representations with different handles can still compare equal.
    /// </summary>
    private static JsonElement Owned(Entity entity,Transaction tx,Action cancel,bool body)
    {
        var values=JsonNode.Parse(NativeOwnedMetadata.Capture(entity,tx,cancel).GetRawText())!.AsArray();
        if(body)
        {
            foreach(var item in values)
            {
                cancel();
                if(item["common"]is JsonObject common&&common["owner_handle"]?.GetValue<string>()==Validation.NormalizeHandle(entity.Handle.ToString()))
                    common["owner_handle"]="$CURRENT_BODY_REPRESENTATION";
            }
        }
        var result=Wire.Element(new{root=Root(entity,cancel),owned=values});
        // The assembled element is charged as a whole to a fresh budget before it is returned.
        new ModelInventoryBudget(cancel).Add(result);return result;
    }
    /// <summary>
    /// Maps ids to keys, removes duplicates ignoring case (the first spelling wins) and sorts.
    /// Example: keys "b","A","a" give ["A","b"].
    /// </summary>
    private static string[] Sorted(IEnumerable<McObjectId> ids,Action cancel)=>ids.Select(id=>{cancel();return Key(id);}).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Lists the extrusion's direct or transitive dependents and checks each one. Every dependent
    /// must be non-null and must be the body, an id in contents or owned by a view follower. Any
    /// other non-body item must be a HistoryItem hosted on this body that is Ok or healthily
    /// suppressed and not beyond end of part.
    /// </summary>
    private static string[] Downstream(HistoryItem feature,Mc3dSolid body,McObjectId[] contents,ModelViewFollowers.Snapshot views,bool transitive,Action cancel)
    {
        var dependents=transitive?feature.GetAllDependent(false):feature.GetDependent();
        // A null inventory is an error rather than an empty list, so an unreadable inventory is
        // never reported as having no dependents.
        Need(dependents!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","Native extrusion downstream inventory is unavailable; no empty-consumer claim is made.");
        ModelInventoryBudget.Ids(dependents,cancel);
        var allowed=contents.ToHashSet();allowed.Add(body.ID);
        foreach(var id in dependents)
        {
            cancel();
            Need(!id.IsNull&&(allowed.Contains(id)||ModelViewFollowers.OwnsDependent(views,id)),"DEPENDENCY_OWNERSHIP_MISMATCH","The extrusion has a dependent outside this retained part.");
            if(id!=body.ID&&!ModelViewFollowers.OwnsDependent(views,id)){var item=id.GetObjectOfType<HistoryItem>();Need(item!=null&&item.HostSolidID==body.ID&&(item.Status==HistoryItemStatus.Ok||ProjectedHistorySources.HealthySuppressed(item))&&!item.IsBeyondEndOfPart,"DEPENDENCY_OWNERSHIP_MISMATCH","A downstream item is unclassified, inactive or unhealthy.");}
        }
        return Sorted(dependents,cancel);
    }
    /// <summary>
    /// Collects every extrude, revolve, along-path and loft feature in the document that uses the
    /// profile. Every listed feature is checked for existence and document scope, including
    /// features that do not use the profile, and a failed check throws.
    /// </summary>
    private static string[] Owners(McDocument document,McObjectId profile,Action cancel)
    {
        var result=new HashSet<McObjectId>();var budget=new ModelInventoryBudget(cancel);
        void Add(HistoryItem?item,bool uses){cancel();Need(item!=null&&item.DbEntity.Document!=null&&item.DbEntity.Document.ID==document.ID,"PROFILE_DISCOVERY_UNAVAILABLE","A native forming-feature inventory item has unavailable owner scope.");if(uses){result.Add(item!.ID);budget.Add(Key(item.ID));}}
        foreach(var id in ModelProfileDiscovery348.Ids<ExtrudeFeature>(document,cancel)){var item=id.GetObjectOfType<ExtrudeFeature>();Add(item,item!=null&&item.ProfileID==profile);}
        foreach(var id in ModelProfileDiscovery348.Ids<RevolveFeature>(document,cancel)){var item=id.GetObjectOfType<RevolveFeature>();Add(item,item!=null&&item.ProfileID==profile);}
        foreach(var id in ModelProfileDiscovery348.Ids<ExtrudeAlongPathFeature>(document,cancel)){var item=id.GetObjectOfType<ExtrudeAlongPathFeature>();Add(item,item!=null&&item.ProfileID==profile);}
        // A loft uses the profile through its own ProfileID or through any of its sections; a
        // missing section throws instead of being skipped.
        foreach(var id in ModelProfileDiscovery348.Ids<LoftFeature>(document,cancel)){var item=id.GetObjectOfType<LoftFeature>();var uses=item!=null&&item.ProfileID==profile;if(item!=null)for(var i=0;i<item.SectionsCount;i++){cancel();var section=item.GetSection(i);Need(section!=null,"PROFILE_DISCOVERY_UNAVAILABLE","Native loft section inventory is unavailable.");uses|=section.ID==profile;}Add(item,uses);}
        return Sorted(result,cancel);
    }
    /// <summary>
    /// Validates the body, the selected extrusion, the layer and the history, then resolves both
    /// profiles. It then gathers parameters, sources, dependents, consumers, geometry validity and
    /// constraints into one Snapshot. Any failed precondition throws through Need.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body,ExtrudeFeature feature,ModelProfileRebindSpec349 edit,ModifyArguments args,DocumentState state,Transaction tx,Action cancel,bool includeStandalone=false)
    {
        var drawing=ModelFeatureReorderState345.Scope(state,tx);var document=ModelProfileDiscovery348.OwnerDocument(body,state);
        var representation=ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel);
        // The representation must open as a Solid3d whose handle, mapped back through the drawing
        // document, gives exactly body.ID.
        var current=tx.GetObject(representation,OpenMode.ForRead)as Solid3d;Need(current!=null&&!current.IsNull&&McObjectId.FromHandle(representation.Handle.Value,drawing.ID)==body.ID,"OBJECT_IDENTITY_MISMATCH","The unique current native body representation is unavailable.");
        // A locked, dependent, frozen or off layer rejects the edit before anything else is read.
        var layer=(LayerTableRecord)tx.GetObject(current.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsDependent&&!layer.IsFrozen&&!layer.IsOff,"LAYER_UNAVAILABLE","Body layer is unavailable for editing.");
        var history=ModelInventoryBudget.History(body,cancel).ToArray();
        // The feature must appear in the body's history, be hosted on the body, and have an id
        // that resolves back to an ExtrudeFeature.
        Need(history.Contains(feature.ID)&&feature.HostSolidID==body.ID&&feature.ID.GetObjectOfType<ExtrudeFeature>()?.ID==feature.ID,"PROFILE_OWNERSHIP_MISMATCH","Selected extrusion is absent from the actual native body composition.");
        var oldProfile=ModelProfileDiscovery348.Resolve(edit.ExpectedCurrentProfileId,document,cancel);
        var nextProfile=ModelProfileDiscovery348.Resolve(edit.ProfileId,document,cancel);
        // The old profile is captured without the body argument, while the requested profile is
        // captured with it.
        var oldState=ModelProfileRebindProfiles414.Capture(oldProfile,null,state,tx,cancel,document);
        var nextState=ModelProfileRebindProfiles414.Capture(nextProfile,body,state,tx,cancel,document);
        var views=ModelViewFollowers.Resolve(body,history,cancel,includeStandalone);
        // Parameters are read for the current representation's normalized handle; the remaining
        // arguments are passed as empty strings and 0.
        var parameters=ModelParameterSnapshot.Capture(new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,Validation.NormalizeHandle(current.Handle.ToString()),"","",0),state,cancel);
        ModelParameterSnapshot.Healthy(parameters);
        var nodesElement=parameters.GetProperty("nodes");var nodes=nodesElement.EnumerateArray().ToArray();
        // Any node with a non-null detail_unavailable_reason makes the whole capture fail.
        Need(nodes.All(node=>!node.TryGetProperty("detail_unavailable_reason",out var value)||value.ValueKind==JsonValueKind.Null),"HISTORY_UNAVAILABLE","Retained history contains an unverified native source or support.");
        var links=new List<ModelSequenceLink>();var forming=new List<string>();
        foreach(var id in history)
        {
            cancel();
            var op=id.GetObjectOfType<HistoryItem>();
            // Rejects a history item hosted on another solid, except an unhosted planar sketch or
            // sketch profile. Also rejects any item that is neither Ok nor healthily suppressed,
            // or that lies beyond end of part. Ids that are not HistoryItems pass this check.
            if(op!=null&&!(op.HostSolidID==body.ID||op.HostSolidID.IsNull&&(id.GetObjectOfType<PlanarSketch>()!=null||id.GetObjectOfType<SketchProfile>()!=null))||op!=null&&((op.Status!=HistoryItemStatus.Ok&&!ProjectedHistorySources.HealthySuppressed(op))||op.IsBeyondEndOfPart))Need(false,"MODEL_STATE_UNAVAILABLE","Retained body history is unhealthy or has foreign ownership.");
            // Each link pairs an item with its OrderObjBefore key, or with null when there is none
            // or the id is not a HistoryItem.
            links.Add(new(Key(id),op==null||op.OrderObjBefore.IsNull?null:Key(op.OrderObjBefore)));
            // Single throws unless exactly one parameter node has this forming feature's mc_id;
            // that node's parameters must then be an object.
            if(ModelFeatureReorderState345.Forming(id)){forming.Add(Key(id));var value=nodes.Single(value=>value.GetProperty("mc_id").GetString().Equals(Key(id),StringComparison.OrdinalIgnoreCase)).GetProperty("parameters");Need(value.ValueKind==JsonValueKind.Object,"MODEL_PARAMETERS_UNAVAILABLE","A retained forming feature needs its typed preservation adapter.");}
        }
        var order=ModelFeatureReorderPlanning345.FeatureOrder(links.ToArray(),forming.ToArray(),Key(views.LastModelItem),cancel);
        // The old profile comes first, and the requested profile is added only when it is a
        // different object. Every other sketch profile in the history is captured after them.
        var oldProfiles=new List<ModelProfileLifecycleState340.Snapshot>{oldState};if(nextProfile.ID!=oldProfile.ID)oldProfiles.Add(nextState);
        foreach(var id in history){cancel();var profile=id.GetObjectOfType<SketchProfile>();if(profile!=null&&profile.ID!=oldProfile.ID&&profile.ID!=nextProfile.ID)oldProfiles.Add(ModelProfileRebindProfiles414.Capture(profile,body,state,tx,cancel,document));}
        var sources=new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Stores each model-space source once, keyed by handle. A source whose entity is missing
        // or no longer owned by Model Space throws, unlike the silent skips in Curve.
        void Source(string handle)
        {cancel();if(sources.ContainsKey(handle))return;var id=CadStructureWriter.Find(state.Document.Database,handle);var entity=tx.GetObject(id,OpenMode.ForRead)as Entity;Need(entity!=null&&entity.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx),"PROFILE_SOURCE_UNAVAILABLE","A retained source is no longer top-level Model Space.");var summary=EntityAdapter.Summary(entity,entity.OwnerId,"","",false);var detail=Wire.Element(EntityAdapter.Detail(entity,summary,CancellationToken.None,false,true,true));sources.Add(handle,Wire.Element(new{handle,mc_id=Key(McObjectId.FromHandle(id.Handle.Value,drawing.ID)),geometry=detail.GetProperty("geometry"),properties=EntityAdapter.StoredProperties(entity),metadata=Owned(entity,tx,cancel,false)}));}
        // Path and rail curves are skipped without error when their id is null, zero, unresolvable
        // or erased. They are also skipped when the object is not a model-space Curve, or when the
        // handle does not map back to the same McObjectId.
        void Curve(McObjectId native){cancel();if(native.IsNull||native.Handle==0||!state.Document.Database.TryGetObjectId(new Handle(native.Handle),out var id)||id.IsNull||id.IsErased||id.IsEffectivelyErased)return;var entity=tx.GetObject(id,OpenMode.ForRead)as Curve;if(entity==null||entity.OwnerId!=ModelFeatureReorderState345.Model(state.Document.Database,tx))return;if(McObjectId.FromHandle(id.Handle.Value,drawing.ID)==native)Source(id.Handle.ToString());}
        foreach(var value in oldProfiles.SelectMany(value=>value.Sources))Source(value.handle);
        foreach(var value in ProjectedHistorySources.Read(body,history,state,tx,cancel))Source(value.handle);
        // Along-path paths, a loft's path (only for LoftWithPath) and every guide rail add their
        // curves as sources.
        foreach(var id in history){cancel();if(id.GetObjectOfType<ExtrudeAlongPathFeature>()is{} along){foreach(var path in along.GetPath()??new List<McGeomParam>())Curve(path.ID);}if(id.GetObjectOfType<LoftFeature>()is{} loft){if(loft.LoftType==LoftType.LoftWithPath&&loft.Path!=null)Curve(loft.Path.ID);for(var i=0;i<loft.GuideRailsCount;i++){cancel();foreach(var rail in loft.GetGuideRailsParams(i)??new List<McGeomParam>())Curve(rail.ID);}}}
        var inventory=new ModelInventoryBudget(cancel);foreach(var value in sources.Values)inventory.Add(value);
        // Profiles are stored in profile-key order so that Equivalent can compare the array
        // position by position.
        var profilesElement=Wire.Element(oldProfiles.OrderBy(value=>Key(value.Profile.ID),StringComparer.OrdinalIgnoreCase).Select(value=>value.Stored).ToArray());inventory.Add(profilesElement);
        var directDownstream=Downstream(feature,body,history,views,false,cancel);
        var allDownstream=Downstream(feature,body,history,views,true,cancel);
        // The feature's own id is passed only when the feature already references the requested
        // profile; otherwise McObjectId.Null is passed.
        var oldConsumers=ModelProfileRebindConsumers414.Capture(oldProfile,document,body,feature.ProfileID==nextProfile.ID?feature.ID:McObjectId.Null,cancel);
        var nextConsumers=ModelProfileRebindConsumers414.Capture(nextProfile,document,body,McObjectId.Null,cancel);
        var affected=ModelDependencyGraph410.OwnedClosure(body,new[]{feature.ID},cancel,views);
        // The non-null distance and taper variable ids become the Drivers list of the snapshot.
        var mutated=Sorted(new[]{feature.DistanceParamVarID,feature.Distance2ParamVarID,feature.TaperAngleParamVarID,feature.TaperAngle2ParamVarID}.Where(id=>!id.IsNull),cancel);
        var warnings=new List<string>();
        // A B-rep that reports invalid throws INVALID_GEOMETRY. Only a native Teigha exception or
        // NotSupportedException turns the check into a warning.
        try{cancel();using(var brep=new Brep(current))Need(!brep.IsNull&&brep.CheckEntity(),"INVALID_GEOMETRY","Native B-rep validation reports an invalid rebuilt part.");}
        catch(Teigha.Runtime.Exception){warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
        catch(NotSupportedException){warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
        // Body metadata uses the owner-handle placeholder so it compares across representation
        // handles.
        var bodyOwned=Owned(current,tx,cancel,true);
        if(NativeAssocManagerObservation356.Warnings(bodyOwned).Length!=0||sources.Values.Any(source=>NativeAssocManagerObservation356.Warnings(source.GetProperty("metadata")).Length!=0))warnings.Add(AssocWarning);
        var bodyMetadata=Wire.Element(new{layer=current.LayerId.Handle.ToString(),linetype=current.LinetypeId.Handle.ToString(),properties=EntityAdapter.StoredProperties(current)});
        var constraintBindings=ModelSketchConstraintMetadata379.Bind(new[]{feature.ID,oldProfile.ID,nextProfile.ID,oldState.Sketch.ID,nextState.Sketch.ID},representation,document,drawing,state,tx,cancel);
        // DistinctBy reads a shared sketch only once when both profiles lie on the same sketch.
        var constraints=new[]{oldState.Sketch,nextState.Sketch}.DistinctBy(sketch=>sketch.ID).OrderBy(sketch=>Key(sketch.ID),StringComparer.OrdinalIgnoreCase).Select(sketch=>ModelSketchConstraintObservation353.Read(body,sketch,cancel)).ToArray();
        warnings.AddRange(ModelSketchConstraintObservation353.Warnings(constraints));
        var constraintObservations=Wire.Element(constraints);
        var storedSources=Wire.Element(sources.OrderBy(pair=>pair.Key,StringComparer.OrdinalIgnoreCase).Select(pair=>pair.Value).ToArray());
        // The remaining snapshot parts are charged to the same inventory budget as the sources and
        // profiles.
        inventory.Add((parameters,profilesElement,storedSources,bodyOwned,bodyMetadata,directDownstream,allDownstream,mutated,constraintBindings,constraintObservations));
        // The positional mapping does not follow the field names: bodyOwned fills BodyMetadata,
        // bodyMetadata fills Display and mutated fills Drivers.
        return new(body,representation,Key(drawing.ID),Key(document.ID),history,ModelProfileDiscovery348.ConstructionIds(document,cancel),parameters,profilesElement,storedSources,bodyOwned,bodyMetadata,ModelFeatureReorderState345.Inventory(state,tx,cancel),views,order,directDownstream,allDownstream,mutated,Owners(document,oldProfile.ID,cancel),Owners(document,nextProfile.ID,cancel),oldState,nextState,warnings.ToArray(),oldConsumers,nextConsumers,affected,constraintBindings,constraintObservations);
    }
    /// <summary>
    /// Leaves a missing or non-array property untouched. Otherwise it drops every string equal to
    /// edge, ignoring case, and writes the rest back sorted; a null edge only re-sorts.
    /// </summary>
    private static void RemoveEdge(JsonObject item,string property,string?edge,Action cancel)
    {if(item[property]is not JsonArray array)return;var retained=new List<string>();foreach(var child in array){cancel();var value=child!.GetValue<string>();if(edge==null||!value.Equals(edge,StringComparison.OrdinalIgnoreCase))retained.Add(value);}item[property]=System.Text.Json.JsonSerializer.SerializeToNode(retained.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),Wire.Json);}
    /// <summary>
    /// Normalizes a profile's stored JSON for comparison. It drops edges to the recorded previous
    /// profile and sketch and removes those markers, and it reduces native_plane to its normal plus
    /// the plane offset origin·normal. When scopeChange is set it also removes host and
    /// dependent-feature ids.
    /// </summary>
    internal static JsonElement ProfileDesign(JsonElement value,bool scopeChange,Action cancel)
    {
        var design=JsonNode.Parse(value.GetRawText())!.AsObject();
        RemoveEdge(design,"dependencies",design["profile_previous"]?.GetValue<string>(),cancel);
        RemoveEdge(design,"sketch_dependencies",design["sketch_previous"]?.GetValue<string>(),cancel);
        design.Remove("profile_previous");design.Remove("sketch_previous");
        var plane=value.GetProperty("native_plane");var origin=plane.GetProperty("origin");var normal=plane.GetProperty("normal");var offset=0.0;
        // Example: origin (1,2,3) and normal (0,0,1) give offset 3, so any origin on the same
        // plane with the same normal gives the same design.
        for(var i=0;i<3;i++)offset+=origin[i].GetDouble()*normal[i].GetDouble();
        design["native_plane"]=System.Text.Json.JsonSerializer.SerializeToNode(new{normal,offset=offset},Wire.Json);
        if(scopeChange){design.Remove("dependent_feature_id");design.Remove("profile_host_solid_id");design.Remove("sketch_host_solid_id");}
        return Wire.Element(design);
    }
    /// <summary>
    /// Describes what happened to the old profile after the edit. Retained means the old profile is
    /// still in the body contents. The backlink is absent when the old profile has no dependent
    /// feature, retained_previous when it equals the requested profile's dependent feature, and
    /// present otherwise.
    /// </summary>
    internal static ModelProfileDisposition349 Disposition(Snapshot after)
    {
        var profile=after.Old.Profile;var sketch=after.Old.Sketch;var retained=after.Contents.Contains(profile.ID);
        var backlink=profile.Dependent3dFeatureID.IsNull?"native_forming_backlink_absent":profile.Dependent3dFeatureID==after.Next.Profile.Dependent3dFeatureID?"retained_previous_backlink":"native_forming_backlink_present";
        return new(Key(profile.ID),Key(sketch.ID),after.OwnerDocument,ModelProfileDiscovery348.Id(profile.HostSolidID),ModelProfileDiscovery348.Id(sketch.HostSolidID),ModelProfileDiscovery348.Id(profile.Dependent3dFeatureID),retained,backlink,"retained_protected; no release_or_reuse_guarantee; obtain_fresh_exact_profile_read_before_any_later_consumer");
    }
    /// <summary>
    /// Only the node whose mc_id equals feature is changed; every other node passes through
    /// unchanged.
    /// </summary>
    private static JsonElement NodeDesign(JsonElement value,string feature,string oldProfile,string nextProfile,Action cancel)
    {
        var node=JsonNode.Parse(value.GetRawText())!.AsObject();
        if(node["mc_id"]!.GetValue<string>().Equals(feature,StringComparison.OrdinalIgnoreCase))
        {
            var oldPredecessor=node["native_order_before_id"]?.GetValue<string>();
            node.Remove("native_order_before_id");
            // Removes edges to the old order predecessor and to both profiles, so the comparison
            // ignores the rebind's own intended changes.
            foreach(var property in new[]{"dependencies","stable_dependencies"}){RemoveEdge(node,property,oldPredecessor,cancel);RemoveEdge(node,property,oldProfile,cancel);RemoveEdge(node,property,nextProfile,cancel);}
            var parameters=node["parameters"]!.AsObject();parameters.Remove("profile_id");parameters.Remove("native_order_before_id");parameters.Remove("profile_rebind");
            if(parameters["terminal"]is JsonObject terminal)terminal.Remove("profile_id");
        }
        return Wire.Element(node);
    }
    /// <summary>
    /// Collects the ids that make up a profile's construction: the profile, its sketch, its
    /// projections and its source ids, compared ignoring case.
    /// </summary>
    internal static HashSet<string> Construction(ModelProfileLifecycleState340.Snapshot profile)
    {
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase){Key(profile.Profile.ID),Key(profile.Sketch.ID)};
        result.UnionWith(profile.ProjectionIds.Select(Key));
        result.UnionWith(profile.Sources.Select(source=>source.id));
        return result;
    }
    /// <summary>
    /// Requires the same number of constraint observations and, for each earlier sketch_id, an
    /// equivalent later observation. A duplicate sketch_id in after, ignoring case, makes
    /// ToDictionary throw.
    /// </summary>
    internal static bool ConstraintsRetained(JsonElement before,JsonElement after,Action cancel)
    {
        var old=before.EnumerateArray().ToArray();
        var current=after.EnumerateArray().ToDictionary(value=>value.GetProperty("sketch_id").GetString()!,StringComparer.OrdinalIgnoreCase);
        return old.Length==current.Count&&old.All(expected=>current.TryGetValue(expected.GetProperty("sketch_id").GetString()!,out var value)&&ModelSketchConstraintObservation353.Equivalent(expected,value,cancel));
    }
    /// <summary>
    /// Immutable result of Capture that later checks compare against. Its JSON elements and string
    /// arrays hold sorted, normalized data ready for Equivalent.
    /// </summary>
    internal sealed record Snapshot(Mc3dSolid Body,ObjectId Representation,string DrawingDocument,string OwnerDocument,McObjectId[] Contents,McObjectId[] Construction,JsonElement Parameters,JsonElement Profiles,JsonElement Sources,JsonElement BodyMetadata,JsonElement Display,HashSet<ObjectId> Inventory,ModelViewFollowers.Snapshot Views,string[] FeatureOrder,string[] DirectDependents,string[] AllDependents,string[] Drivers,string[] OldOwners,string[] NextOwners,ModelProfileLifecycleState340.Snapshot Old,ModelProfileLifecycleState340.Snapshot Next,string[] Warnings,ModelProfileConsumers410.Snapshot OldConsumers,ModelProfileConsumers410.Snapshot NextConsumers,HashSet<string> Affected,ModelSketchConstraintMetadata379.Binding[] StorageBindings,JsonElement ConstraintObservations);
}
