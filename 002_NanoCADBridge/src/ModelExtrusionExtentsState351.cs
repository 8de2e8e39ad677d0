/*
 * Captures a validated JSON snapshot of one extrusion feature inside a native 3D body, plans a
 * change to its extent drivers, and checks a second snapshot against the first so that only the
 * requested change and its formula cascade may differ. Capture gathers history, sketches, profile
 * contours, drawing sources, owned metadata, variables and downstream dependents, then hashes a
 * stabilized form into a token. Prepare turns the before-snapshot and the edit spec into a Plan of
 * requested, changed, affected and expected variable values. After the edit is applied and Capture
 * runs again, Verify compares both snapshots with the Plan. Normalizers strip fields the Plan
 * allows to change. Every failed rule throws a DomainException through Need, and the cancel
 * delegate is called inside every loop so long inspections can stop.
 */
using Multicad;
using Multicad.CADInterface;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Symbols;
using System.Buffers;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.BoundaryRepresentation;
using TeighaTransaction = Teigha.DatabaseServices.Transaction;
using TeighaLayerTableRecord=Teigha.DatabaseServices.LayerTableRecord;
using TeighaLinetypeTableRecord=Teigha.DatabaseServices.LinetypeTableRecord;
using TeighaObject=Teigha.DatabaseServices.DBObject;
using TeighaEntity=Teigha.DatabaseServices.Entity;
using TeighaSolidRecord=Teigha.DatabaseServices.Solid3d;
using ObjectId=Teigha.DatabaseServices.ObjectId;
using OpenMode=Teigha.DatabaseServices.OpenMode;
using Handle=Teigha.DatabaseServices.Handle;
using Curve=Teigha.DatabaseServices.Curve;

namespace NanoCADBridge;
/// <summary>
/// Stateless helpers only; nothing is cached between calls, so each Capture reads the live document
/// again.
/// </summary>
internal static class ModelExtrusionExtentsState351
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after the
    /// call, so a check such as Need(solid is not null, ...) also clears later nullability warnings
    /// on solid.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if(!ok) throw new NanoCAD.Contracts.DomainException(code,message,false,null); }
    /// <summary>
    /// Uses an absolute tolerance of 1e-8. NaN or infinity is never equal, even to itself. For
    /// example, 10 and 10.000000005 are equal, but 10 and 10.00000002 are not.
    /// </summary>
    internal static bool RequestedEqual(double current,double requested)=>
        double.IsFinite(current)&&double.IsFinite(requested)&&Math.Abs(current-requested)<=1e-8;
    /// <summary>
    /// The string form of an id is the key in every dictionary and set here. Those collections use
    /// OrdinalIgnoreCase, so case differences between two readings of one id never count as a
    /// change.
    /// </summary>
    internal static string Key(McObjectId id)=>id.ToString();
    internal static bool Same(McObjectId id,string value)
        =>Key(id).Equals(value,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// All structural JSON comparisons in Verify and its helpers go through this one equivalence,
    /// so changing it changes every before/after check at once.
    /// </summary>
    internal static bool Equal(JsonElement a,JsonElement b,Action cancel)
        =>ModelProfileRebindState349.Equivalent(a,b,cancel);
    /// <summary>
    /// Deduplicates case-insensitively and sorts. This lets Verify compare dependent lists from two
    /// captures with SequenceEqual, whatever order the native enumeration returned.
    /// </summary>
    private static string[] Sorted(IEnumerable<McObjectId> ids,Action cancel)
        =>ids.Select(id=>{cancel();return Key(id);}).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Returns the four extent driver ids in a fixed order. Any of them can be null, so callers
    /// filter with IsNull before using them.
    /// </summary>
    internal static McObjectId[] Variables(ExtrudeFeature feature)
        =>[feature.DistanceParamVarID,feature.TaperAngleParamVarID,
           feature.Distance2ParamVarID,feature.TaperAngle2ParamVarID];
    /// <summary>
    /// Builds a comparable description of one database object: entity header, xdata, sorted reactor
    /// handles and the owned-metadata nodes. When body is true, the owner handle is left out. Owned
    /// nodes that name the object's own handle get a placeholder instead, so a body rebuilt under a
    /// new handle still compares equal.
    /// </summary>
    private static JsonElement Metadata(TeighaObject value,TeighaTransaction tx,
        Action cancel,bool body)
    {
        // Both the xdata buffer and the reactor id collection are disposed when the method
        // returns.
        using var xdata=value.XData; using var reactors=value.GetPersistentReactorIds();
        var inventory=new ModelInventoryBudget(cancel);
        var reactorIds=new List<string?>();
        // A null reactor id is stored as null rather than skipped. The reactor count therefore
        // stays part of the comparison.
        foreach(ObjectId id in reactors){ cancel(); reactorIds.Add(id.IsNull?null:id.Handle.ToString());
            inventory.Add(reactorIds[^1]); }
        // The owned buffer is null when the object carries no xdata. The budget callback counts
        // every buffer item.
        var owned=xdata is null?null:NativeOwnedMetadata.Buffer(xdata,cancel,inventory.Add<object>,"buffer");
        var raw=NativeOwnedMetadata.Capture(value,tx,cancel,true);
        var nodes=JsonNode.Parse(raw.GetRawText())!.AsArray();
        // The placeholder is written only into objects that have a "common" member. The handle is
        // first passed through the same normalizer so its text form can match the captured
        // owner_handle.
        if(body) foreach(JsonNode? node in nodes){
            cancel();if(node?["common"] is not JsonObject common)continue;
            if(common["owner_handle"]?.GetValue<string>()==
                NanoCAD.Contracts.Validation.NormalizeHandle(value.Handle.ToString()))
                common["owner_handle"]="$CURRENT_BODY_REPRESENTATION";
        }
        var type=value.GetType().FullName;
        // For the body the owner is null, because Verify allows the representation to be replaced,
        // and the new one may have a different owner id.
        var owner=body?null:value.OwnerId.Handle.ToString();
        var hasFields=value.HasFields;
        var extension=value.ExtensionDictionary.IsNull
            ?null:value.ExtensionDictionary.Handle.ToString();
        // Reactor handles are ordered case-insensitively so that native enumeration order cannot
        // make two captures differ.
        raw=NanoCAD.Contracts.Wire.Element(new{entity=new{type,owner,has_fields=hasFields,
            extension_dictionary=extension,xdata=owned,reactors=reactorIds
                .OrderBy(id=>id,StringComparer.OrdinalIgnoreCase)},owned=nodes});
        inventory.Add(raw);
        return raw;
    }
    private static JsonElement Constraints(Mc3dSolid body,PlanarSketch sketch,Action cancel)
        =>ModelSketchConstraintObservation353.Read(body,sketch,cancel);
    /// <summary>
    /// Reads the areas actually selected in a profile. Each area is an outer loop plus holes, and
    /// each loop is an indexed list of native segments. Lines and arcs are decoded. Any other
    /// segment type is kept with null geometry and sets geometry_details_complete to false, so the
    /// segment count is kept but the loop is marked incomplete. An empty profile or a missing
    /// contour list fails with PROFILE_GEOMETRY_UNAVAILABLE.
    /// </summary>
    private static JsonElement Contours(SketchProfile profile,Action cancel)
    {
        // The argument false is passed unchanged to GetContours. Each returned element is disposed
        // in the outer finally block.
        List<LocationLoops> contours=profile.GetContours(false);
        Need(contours is not null&&!profile.IsEmpty&&contours.Count>0,"PROFILE_GEOMETRY_UNAVAILABLE",
            "Actual selected native profile areas are unavailable; no parent-sketch contour is substituted.");
        var result=new List<object>();
        var budget=new ModelInventoryBudget(cancel);
        try{
        foreach(LocationLoops loops in contours){
            cancel();
            Need(loops!=null,"PROFILE_GEOMETRY_UNAVAILABLE","A selected native area is unavailable.");
            using var outer=loops.External;
            List<Polyline3d> inners=loops.Internal
                ??throw new NanoCAD.Contracts.DomainException("PROFILE_GEOMETRY_UNAVAILABLE","Actual selected hole inventory is unavailable.",false,null);
            try{
            // The loop must be closed. An open loop fails, which is why every returned loop is
            // written with closed=true.
            object Loop(Polyline3d loop){
                Need(loop!=null&&loop.IsClosed(),"INVALID_GEOMETRY","A retained selected profile loop is unavailable or open.");
                using var segments=loop.Segments;
                Need(segments.Count>0,"INVALID_GEOMETRY","A selected native loop is empty.");
                bool complete=true;var values=new List<object>();
                // The index is a uint because the segment accessors take uint positions. The
                // stored index later lets ClosedLoopEqual check that the segments are in sequence.
                for(uint i=0;i<(uint)segments.Count;i++){
                    cancel();object? value=null;
                    SegPlType type=segments.SegType(i);
                    if(type==SegPlType.sgLine){using var line=segments.GetLineSegAt(i);value=SketchGeometryReader.Line(line);}
                    else if(type==SegPlType.sgArc){using var arc=segments.GetArcSegAt(i);value=SketchGeometryReader.Arc(arc);}
                    else complete=false;
                    var descriptor=new{index=i,native_segment_type=type.ToString(),geometry=value};
                    budget.Add(descriptor);values.Add(descriptor);
                }
                return new{closed=true,
                    geometry_details_complete=complete,
                    segments=values};
            }
            var area=new{outer=Loop(outer),
                holes=inners.Select(hole=>{cancel();return Loop(hole);}).ToArray()};
            budget.Add(area);result.Add(area);
            }finally{foreach(Polyline3d inner in inners.Distinct(ReferenceEqualityComparer.Instance))
                if(inner is IDisposable disposable)disposable.Dispose();}
        }}finally{
            // Every area container is disposed, even when reading one area throws part-way.
            foreach(LocationLoops value in contours.Distinct(ReferenceEqualityComparer.Instance))
                if(value is IDisposable disposable)disposable.Dispose();}
        return NanoCAD.Contracts.Wire.Element(result);
    }
    /// <summary>
    /// Records the keys of the face targets on both sides, or null when no target exists. Prepare
    /// requires the first to be null, and Verify requires both to be unchanged.
    /// </summary>
    private static JsonElement Terminal(ExtrudeFeature feature)
    {
        // Both target wrappers are disposed on return. A null wrapper and a wrapper whose IsNull
        // is true both give null.
        using var first=feature.EntityTo1_id;using var second=feature.EntityTo2_id;
        return NanoCAD.Contracts.Wire.Element(new{
            first=first is null||first.IsNull?null:Key(first.TargetId),
            second=second is null||second.IsNull?null:Key(second.TargetId)});
    }
    /// <summary>
    /// Removes inspection_duration_ms and budget_notice from every object at any depth, so the hash
    /// token depends on model data and not on timing. An explicit stack walks the tree without
    /// recursion, so deep JSON cannot overflow the call stack.
    /// </summary>
    private static JsonElement Stable(JsonElement value,Action cancel)
    {
        JsonNode root=JsonNode.Parse(value.GetRawText())!;var stack=new Stack<JsonNode?>();stack.Push(root);
        while(stack.Count>0){cancel();var node=stack.Pop();
            if(node is JsonObject obj){obj.Remove("inspection_duration_ms");obj.Remove("budget_notice");
                foreach(var child in obj)if(child.Value is not null)stack.Push(child.Value);}
            else if(node is JsonArray arr)foreach(JsonNode? child in arr)if(child is not null)stack.Push(child);}
        return NanoCAD.Contracts.Wire.Element(root);
    }
    /// <summary>
    /// Validates that the feature is healthy, owned history of this body, then gathers everything
    /// Verify compares. That covers history links and order, each history sketch and profile,
    /// drawing sources used by the history, owned metadata of the solid, display, terminals, the
    /// parent frame, the feature's own drivers and sorted dependents. A failed rule throws instead
    /// of returning a partial snapshot.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body,ExtrudeFeature feature,
        NanoCAD.Contracts.ModifyArguments args,DocumentState state,TeighaTransaction tx,Action cancel,
        bool includeStandalone=false)
    {
        var drawing=ModelFeatureReorderState345.Scope(state,tx);
        var owner=ModelProfileDiscovery348.OwnerDocument(body,state);
        // The current representation must be exactly a Solid3d rather than a subclass, owned by
        // the model-space record, and not null.
        ObjectId representation=ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel);
        var solid=tx.GetObject(representation,OpenMode.ForRead) as TeighaSolidRecord;
        Need(solid is not null&&solid.GetType()==typeof(TeighaSolidRecord)&&solid.OwnerId==
             ModelFeatureReorderState345.Model(state.Document.Database,tx)&&!solid.IsNull,
            "INVALID_GEOMETRY","Use the unique current nonempty native part representation.");
        var layer=(TeighaLayerTableRecord)tx.GetObject(solid.LayerId,OpenMode.ForRead);
        // A locked, off, frozen or dependent body layer fails here, before any history inspection.
        Need(!layer.IsLocked&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsDependent,
            "LAYER_UNAVAILABLE","Body layer is unavailable.");
        var contents=ModelInventoryBudget.History(body,cancel).ToArray();
        // Only the representation handle is filled from this capture. The other positional values
        // are passed as empty strings, zero, null or false, and the request identity is copied
        // from args.
        var parameters=ModelParameterSnapshot.Capture(new(args.BridgeId,args.DocumentId,args.ExpectedRevision,
            args.OperationId,args.Units,representation.Handle.ToString(),"","",0,null,false,null),state,cancel);
        ModelParameterSnapshot.Healthy(parameters);
        // The feature must be in this body's history, hosted by the body, in the verified owner
        // document, and have status "Ok". It must also be unsuppressed and before End-of-Part.
        Need(contents.Contains(feature.ID)&&feature.HostSolidID==body.ID&&
            feature.DbEntity.Document?.ID==owner.ID&&feature.Status.ToString()=="Ok"&&
            !feature.IsSuppressed&&!feature.IsBeyondEndOfPart,
            "PROFILE_OWNERSHIP_MISMATCH","Extrusion is not healthy actual body composition in its verified native owner document.");
        // The profile is resolved from the feature's own profile id. Its parent sketch must be in
        // the same history, the profile's backlink must point at this feature, and the parent must
        // not be in edit mode.
        SketchProfile profile=ModelProfileDiscovery348.Resolve(Key(feature.ProfileID),owner,cancel);
        var parentSketch=profile.ParentSketchID;
        PlanarSketch? parent=parentSketch.GetObjectOfType<PlanarSketch>();
        Need(parent is not null&&contents.Contains(profile.ID)&&contents.Contains(parent.ID)&&
            profile.HostSolidID==body.ID&&parent.HostSolidID==body.ID&&
            profile.Dependent3dFeatureID==feature.ID&&
            parent.DbEntity.Document?.ID==owner.ID&&!parent.IsInEditMode,
            "PROFILE_OWNERSHIP_MISMATCH","The exact consumed profile/parent are absent from this part or have incoherent actual ownership.");
        var sketches=new List<object>();
        var profiles=new List<object>();
        // Ids whose geometry or parameters could not be fully read are collected here instead of
        // failing. They become UnobservedGeometry in the snapshot.
        var geometryFailures=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sources=new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase);
        var budget=new ModelInventoryBudget(cancel);
        var nodes=parameters.GetProperty("nodes").EnumerateArray().ToArray();
        var links=new List<NanoCAD.Contracts.ModelSequenceLink>();
        var forms=new List<string>();
        JsonElement? frame=null;
        // One pass over the history checks each item, records its predecessor link and forming
        // flag, and reads it as a sketch, a profile, or both. Each id must have exactly one
        // parameter node.
        foreach(var id in contents){
            cancel();
            var item=id.GetObjectOfType<HistoryItem>();
            // A history item passes if it is Ok and unsuppressed, or if ProjectedHistorySources
            // accepts it as a healthy suppressed item.
            if(item is not null)Need(item.HostSolidID==body.ID&&!item.IsBeyondEndOfPart&&
                 (item.Status.ToString()=="Ok"&&!item.IsSuppressed||
                  ProjectedHistorySources.HealthySuppressed(item)),
                "MODEL_STATE_UNAVAILABLE","Retained history is foreign, inactive or unhealthy.");
            // A null predecessor is stored as null. FeatureOrder later rebuilds the sequence from
            // these links.
            links.Add(new(Key(id),item is null||item.OrderObjBefore.IsNull?null:Key(item.OrderObjBefore)));
            if(ModelFeatureReorderState345.Forming(id))forms.Add(Key(id));
            var sketchItem=id.GetObjectOfType<PlanarSketch>();
            if(sketchItem is not null){
                Need(sketchItem.DbEntity.Document?.ID==owner.ID&&!sketchItem.IsInEditMode,
                    "PROFILE_OWNERSHIP_MISMATCH",
                    "A retained native sketch lacks actual owner scope or remains in edit mode.");
                JsonElement local=NanoCAD.Contracts.Wire.Element(SketchGeometryReader.Read(
                    sketchItem,cancel,budget.Add<object>));
                // Only the parent sketch of the selected profile supplies the frame. If the parent
                // is never met in the history, the check after the loop fails.
                if(sketchItem.ID==parent.ID)frame=local.GetProperty("frame");
                if(!local.GetProperty("geometry_details_complete").GetBoolean())
                    geometryFailures.Add(Key(sketchItem.ID));
                var descriptor=new{id=Key(sketchItem.ID),
                    planar_entity_id=ModelProfileDiscovery348.Id(sketchItem.PlanarEntityID),
                    geometry=local,
                    constraints=Constraints(body,sketchItem,cancel)};
                budget.Add(descriptor);sketches.Add(descriptor);
            }
            var profileItem=id.GetObjectOfType<SketchProfile>();
            if(profileItem is not null){
                Need(profileItem.DbEntity.Document?.ID==owner.ID&&!profileItem.IsEmpty,
                    "PROFILE_OWNERSHIP_MISMATCH","A retained profile has unavailable owner or selection.");
                var contours=Contours(profileItem,cancel);
                // A profile counts as incompletely observed when its outer loop or any hole
                // reports geometry_details_complete false.
                if(contours.EnumerateArray().Any(area=>!area.GetProperty("outer")
                    .GetProperty("geometry_details_complete").GetBoolean()
                    ||area.GetProperty("holes").EnumerateArray().Any(hole=>
                        !hole.GetProperty("geometry_details_complete").GetBoolean())))
                    geometryFailures.Add(Key(profileItem.ID));
                var descriptor=new{id=Key(profileItem.ID),
                    parent_id=Key(profileItem.ParentSketchID),
                    dependent_three_d_feature=ModelProfileDiscovery348.Id(profileItem.Dependent3dFeatureID),
                    geometry_type=profileItem.ProfileGeomType.ToString(),contours};
                budget.Add(descriptor);profiles.Add(descriptor);
            }
            // Single throws InvalidOperationException, not a DomainException, if the parameter
            // snapshot has no node or several nodes for this id.
            JsonElement node=nodes.Single(value=>value.GetProperty("mc_id").GetString()!
                .Equals(Key(id),StringComparison.OrdinalIgnoreCase));
            JsonElement values=node.GetProperty("parameters");
            if(values.ValueKind!=JsonValueKind.Object)geometryFailures.Add(Key(id));
        }
        Need(frame.HasValue,"SKETCH_FRAME_UNAVAILABLE",
            "The selected profile has no observed parent sketch frame.");
        JsonElement frameValue=frame.Value;
        // The profile plane must contain the frame origin within 1e-7, and its normal must point
        // the same way as the frame normal. The dot product must equal 1 within 1e-8. For example,
        // (0,0,1) against (0,0,1) gives 1 and passes, while (0,0,-1) gives -1 and fails.
        using(Plane3d plane=profile.Plane){
            JsonElement origin=frameValue.GetProperty("origin_wcs"),normal=frameValue.GetProperty("plane_normal_wcs");
            Need(plane is not null&&Math.Abs(plane.SignedDistanceTo(new Point3d(origin[0].GetDouble(),origin[1].GetDouble(),origin[2].GetDouble())))<1e-7&&
                Math.Abs(plane.Normal.X*normal[0].GetDouble()+plane.Normal.Y*normal[1].GetDouble()+plane.Normal.Z*normal[2].GetDouble()-1)<1e-8,
                "PROFILE_PLANE_MISMATCH","Actual profile and parent sketch oriented planes disagree.");
        }
        // The projected history sources are read and checked against the history before their
        // drawing entities are collected.
        var histories=ProjectedHistorySources.Read(body,contents,state,tx,cancel);
        ProjectedHistorySources.Healthy(contents,histories);
        // Records one drawing entity by handle, at most once. The entity must be owned by model
        // space. Its geometry, stored properties and non-body metadata are kept so Verify can
        // require them unchanged.
        void Source(string handle)
        {
            cancel();if(sources.ContainsKey(handle))return;
            var sid=CadStructureWriter.Find(state.Document.Database,handle);
            var entity=tx.GetObject(sid,OpenMode.ForRead) as TeighaEntity;
            Need(entity is not null&&entity.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx),
                "PROFILE_SOURCE_UNAVAILABLE","A retained drawing source is absent from ordinary Model Space.");
            JsonElement description=NanoCAD.Contracts.Wire.Element(EntityAdapter.Detail(entity,EntityAdapter.Summary(entity,
                entity.OwnerId,"","",false),CancellationToken.None,false,true,true));
            // The mc_id is rebuilt from the handle and the drawing document id, so it has the same
            // form as the other keys.
            JsonElement value=NanoCAD.Contracts.Wire.Element(new{handle,mc_id=Key(McObjectId.FromHandle(
                sid.Handle.Value,((McObject)drawing).ID)),geometry=description.GetProperty("geometry"),
                properties=EntityAdapter.StoredProperties(entity),
                metadata=Metadata(entity,tx,cancel,false)});
            budget.Add(value);sources.Add(handle,value);
        }
        foreach(var drawingSource in histories) Source(drawingSource.handle);
        // Adds a curve referenced by a path or loft feature, but only when it resolves to a live
        // curve in model space. The id rebuilt from its handle must also equal the original. Ids
        // that fail these tests are skipped, not reported.
        void Native(McObjectId native)
        {
            cancel();if(native.IsNull||native.Handle==0||
                !state.Document.Database.TryGetObjectId(new Handle(native.Handle),out var sourceId)||
                sourceId.IsNull||sourceId.IsErased||sourceId.IsEffectivelyErased)return;
            var curve=tx.GetObject(sourceId,OpenMode.ForRead) as Curve;
            if(curve is null||curve.OwnerId!=ModelFeatureReorderState345.Model(state.Document.Database,tx))return;
            if(McObjectId.FromHandle(sourceId.Handle.Value,((McObject)drawing).ID)==native)Source(sourceId.Handle.ToString());
        }
        foreach(McObjectId id in contents){
            cancel();
            var path=id.GetObjectOfType<ExtrudeAlongPathFeature>();
            // A null path list is treated as empty.
            if(path is not null)foreach(McGeomParam param in path.GetPath()??[]) Native(param.ID);
            var loft=id.GetObjectOfType<LoftFeature>();
            if(loft is not null){
                // The loft path is read only for the guide-rail loft type. Guide-rail parameters
                // are read for every rail index.
                if(loft.LoftType==LoftType.ltGuideRails&&loft.Path is not null)Native(loft.Path.ID);
                for(int box=0;box<loft.GuideRailsCount;box++)foreach(McGeomParam param in loft.GetGuideRailsParams(box)??[])Native(param.ID);
            }
        }
        // The view snapshot supplies the last model item for ordering and lets dependents owned by
        // views pass the scope check below.
        ModelViewFollowers.Snapshot views=ModelViewFollowers.Resolve(body,contents,cancel,includeStandalone);
        var dependentList=feature.GetDependent();
        var allDependentList=((HistoryItem)feature).GetAllDependent(false);
        Need(dependentList is not null&&allDependentList is not null,
            "DEPENDENCY_INVENTORY_UNAVAILABLE",
            "Actual direct/transitive extrusion consumers are unavailable.");
        ModelInventoryBudget.Ids(dependentList,cancel);
        ModelInventoryBudget.Ids(allDependentList,cancel);
        // Every direct or transitive consumer of the extrusion must be the body itself, a history
        // item of this body, or owned by one of its view followers.
        Need(dependentList.Concat(allDependentList).All(id=>id==body.ID||
            contents.Contains(id)||ModelViewFollowers.OwnsDependent(views,id)),
            "DEPENDENCY_OWNERSHIP_MISMATCH",
            "The selected extrusion has an unscoped consumer outside this part.");
        var order=NanoCAD.Contracts.ModelFeatureReorderPlanning345.FeatureOrder(
            [.. links],[.. forms],Key(views.LastModelItem),cancel);
        // Null drivers are dropped. If two driver fields share one variable, the set holds it
        // once, and the count check below still matches.
        var variableIds=Variables(feature).Where(id=>!id.IsNull).Select(Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        JsonElement drivers=NanoCAD.Contracts.Wire.Element(
            parameters.GetProperty("variables").EnumerateArray().Where(value=>
                variableIds.Contains(value.GetProperty("mc_id").GetString()!)).ToArray());
        // Each non-null driver id must match exactly one snapshot variable hosted by this feature.
        // A missing or foreign variable fails.
        Need(drivers.GetArrayLength()==variableIds.Count&&drivers.EnumerateArray().All(value=>
            value.GetProperty("host_object_id").GetString()==Key(feature.ID)),
            "MODEL_DRIVER_CHANGED","An observed extrusion driver lacks its exact native owning feature.");
        var warnings=new List<string>();
        warnings.AddRange(ModelSketchConstraintObservation353.Warnings(
            NanoCAD.Contracts.Wire.Element(sketches).EnumerateArray()
                .Select(sketch=>sketch.GetProperty("constraints"))));
        ModelFeatureOracle.Read(solid);
        // An invalid B-rep fails. If native validation itself throws one of the two caught
        // exception types, only a warning is added and capture continues.
        try{using var cut=new Brep(solid);
            Need(!cut.IsNull&&cut.CheckEntity(),"INVALID_GEOMETRY",
                "Native B-rep validation reports an invalid rebuilt part.");
        }catch(Teigha.Runtime.Exception){warnings.Add(
            "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");
        }catch(System.NotSupportedException){warnings.Add(
            "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
        // The body's metadata uses the placeholder form, so a replaced representation can still
        // compare equal.
        JsonElement metadataValue=Metadata(solid,tx,cancel,true);
        warnings.AddRange(NativeAssocManagerObservation356.Warnings(metadataValue));
        foreach(JsonElement source in sources.Values)
            warnings.AddRange(NativeAssocManagerObservation356.Warnings(
                source.GetProperty("metadata")));
        // Verify compares this value as raw text, so any change in layer, linetype or stored
        // properties fails.
        JsonElement display=NanoCAD.Contracts.Wire.Element(new{layer=solid.LayerId.Handle.ToString(),
            linetype=solid.LinetypeId.Handle.ToString(),properties=EntityAdapter.StoredProperties(solid)});
        JsonElement sketchesValue=NanoCAD.Contracts.Wire.Element(sketches);
        JsonElement profilesValue=NanoCAD.Contracts.Wire.Element(profiles);
        // Sources are ordered by handle so the array is the same whatever order the history
        // referenced them in.
        JsonElement sourceSet=NanoCAD.Contracts.Wire.Element(sources.OrderBy(pair=>pair.Key,StringComparer.OrdinalIgnoreCase)
            .Select(pair=>pair.Value).ToArray());
        JsonElement terminal=Terminal(feature);
        // The complete comparable state is combined into one object. Only its stabilized form is
        // hashed.
        JsonElement operation=NanoCAD.Contracts.Wire.Element(new{drawing_document=Key(((McObject)drawing).ID),owner_document=Key(owner.ID),
            body=Key(body.ID),feature=Key(feature.ID),representation=representation.Handle.ToString(),
            parameters,sketches=sketchesValue,profiles=profilesValue,
            sources=sourceSet,metadata=metadataValue,display,terminal,plane=frameValue,drivers,
            feature_order=order,
            direct_downstream=Sorted(dependentList,cancel),
            downstream=Sorted(allDependentList,cancel)});
        budget.Add(operation);
        var stable=Stable(operation,cancel);
        // The token is the uppercase hex of the SHA-256 of the serialized stable JSON, 64
        // characters long. Identical model data gives an identical token.
        string token=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stable,NanoCAD.Contracts.Wire.Json)));
        // The sorted dependent arrays are computed again here rather than reused. The geometry
        // failures are sorted so the array is deterministic.
        return new(body,feature,profile,parent,representation,Key(((McObject)drawing).ID),Key(owner.ID),contents,parameters,
            sketchesValue,profilesValue,sourceSet,
            metadataValue,display,terminal,frameValue,drivers,
            ModelFeatureReorderState345.Inventory(state,tx,cancel),views,order.ToArray(),
            Sorted(dependentList,cancel),
            Sorted(allDependentList,cancel),
            geometryFailures.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),
            warnings.ToArray(),token);
    }
    /// <summary>
    /// The result of Capture. It keeps the live native objects, JSON views of all compared state,
    /// the drawing inventory, the view snapshot, the feature order and dependents, ids that were
    /// not fully observed, warnings, and the hash token.
    /// </summary>
    internal sealed record Snapshot(Mc3dSolid Body,ExtrudeFeature Feature,SketchProfile Profile,
        PlanarSketch Sketch,ObjectId Representation,string DrawingDocument,string OwnerDocument,
        McObjectId[] Contents,JsonElement Parameters,JsonElement Sketches,JsonElement Profiles,
        JsonElement Sources,
        JsonElement Metadata,JsonElement Display,JsonElement Terminal,JsonElement Plane,
        JsonElement Drivers,HashSet<ObjectId> Inventory,ModelViewFollowers.Snapshot Views,
        string[] FeatureOrder,string[] DirectDownstream,string[] Downstream,
        string[] UnobservedGeometry,string[] Warnings,string Token);
    /// <summary>
    /// "through_all" maps to the through-all extent. Every other value, including null, maps to the
    /// distance-angle extent.
    /// </summary>
    internal static ExtrudeParamExtType SecondaryMode(NanoCAD.Contracts.ModelExtrusionExtentsSpec351 edit)
        =>edit.Extent2=="through_all"?ExtrudeParamExtType.etThruAll:ExtrudeParamExtType.etDistanceAng;
    /// <summary>
    /// Requested holds target values in variable units, with angles in degrees. Changed holds ids
    /// to be rewritten as literals. Affected holds Changed plus every transitive downstream
    /// variable. RemovedEdges maps a formula input to the replaced formulas that stop referencing
    /// it. Expected holds the computed value of every affected id.
    /// </summary>
    internal sealed record Plan(Dictionary<string,double> Requested,HashSet<string> Changed,
        HashSet<string> Affected,Dictionary<string,HashSet<string>> RemovedEdges,
        Dictionary<string,double> Expected);
    /// <summary>
    /// Checks that the edit fits this extrusion and records each requested driver. Drivers with a
    /// literal expression that must change go straight into Changed. Formula drivers are kept if
    /// the cascade already yields the requested value; otherwise they are replaced only with
    /// explicit permission. The affected set and expected values are then recomputed and checked.
    /// </summary>
    internal static Plan Prepare(Snapshot before,NanoCAD.Contracts.ModelExtrusionExtentsSpec351 edit,Action cancel)
    {
        Need(edit.Extent2!="through_all"||before.Feature.PartOperation==PartFeatureOperation.poCut,
            "INVALID_GEOMETRY","Through-all requires an existing subtractive extrusion with material to cut.");
        // The first side must be distance-angle with no face target. With "different" direction,
        // the second side must also have no face target and be either distance-angle or
        // through-all.
        Need(before.Feature.Extent==ExtrudeParamExtType.etDistanceAng&&
               before.Terminal.GetProperty("first").ValueKind==JsonValueKind.Null&&
               (edit.Direction!="different"||((before.Feature.Extent2==ExtrudeParamExtType.etDistanceAng||
                before.Feature.Extent2==ExtrudeParamExtType.etThruAll)&&before.Terminal.GetProperty("second").ValueKind==JsonValueKind.Null)),
            "TERMINATION_SCOPE_MISMATCH",
            "This retained two-sided branch retains first Dist and all existing face links. The second side may use Dist or All without a face target; ToFace conversion remains separate.");
        var inventory=before.Parameters.GetProperty("variables").EnumerateArray()
            .ToDictionary(value=>value.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
        var requested=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
        var changed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var incoming=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var formulaCandidates=new List<string>();
        // Checks one driver against its inventory row. A null id is allowed only for optional
        // drivers. The native property, converted to degrees for angles, must match the stored
        // value. Two sides that share one driver must request the same value. An unchanged value
        // stops here. Otherwise a finite literal expression marks the driver changed, and any
        // other expression makes it a formula candidate.
        void Add(McObjectId id,double property,double desired,bool angle,bool required)
        {
            cancel();if(id.IsNull){Need(!required,"MODEL_STATE_UNAVAILABLE",
                "A first extrusion driver is absent from its native owner network.");return;}
            Need(inventory.TryGetValue(Key(id),out var row)&&row.GetProperty("value_available").GetBoolean()&&
                row.GetProperty("host_object_id").GetString()==Key(before.Feature.ID),"MODEL_STATE_UNAVAILABLE",
                "An exact current owning driver/value is unavailable.");
            // Angles arrive in radians and the variable rows are compared in degrees. For example,
            // a desired 0.0872664626 rad becomes 5 degrees.
            double desiredUnit=angle?desired*180.0/Math.PI:desired;
            double currentUnit=angle?property*180.0/Math.PI:property;
            Need(RequestedEqual(currentUnit,row.GetProperty("value").GetDouble()),"MODEL_STATE_UNAVAILABLE",
                "Native property and owning MCS driver units/value disagree.");
            // The first request for an id is stored. A second request for the same id only passes
            // if its value is equal within 1e-8.
            if(requested.TryGetValue(Key(id),out var conflicting))
                Need(RequestedEqual(conflicting,desiredUnit),"VARIABLE_SCOPE_MISMATCH",
                    "Two requested independent native sides alias one owning driver with conflicting requested values.");
            else requested.Add(Key(id),desiredUnit);
            // An unchanged request still stays in requested. The final check can then fail if
            // another change's cascade would move it.
            if(RequestedEqual(currentUnit,desiredUnit))return;
            // An expression such as "12.5" parses as a literal. A formula such as "d1*2" does not
            // parse and becomes a candidate.
            if(double.TryParse(row.GetProperty("expression").GetString(),
                NumberStyles.Float,CultureInfo.InvariantCulture,out double literal)&&
               double.IsFinite(literal))changed.Add(Key(id));
            else formulaCandidates.Add(Key(id));
        }
        Add(before.Feature.DistanceParamVarID,before.Feature.Distance,edit.NativeDistance,false,true);
        Add(before.Feature.TaperAngleParamVarID,before.Feature.Angle,edit.TaperAngle,true,true);
        // Second-side drivers are read only for "different" direction, and the distance only when
        // Extent2 is "distance". NativeDistance2 and TaperAngle2 must have values in those cases,
        // or .Value throws.
        if(edit.Direction=="different"){ 
            if(edit.Extent2=="distance")Add(before.Feature.Distance2ParamVarID,before.Feature.Distance2,
                edit.NativeDistance2!.Value,false,false);
            Add(before.Feature.TaperAngle2ParamVarID,before.Feature.Angle2,edit.TaperAngle2!.Value,true,false);
        }
        HashSet<string> affected=Affected();
        Dictionary<string,double> expected=Expected(affected);
        // A candidate is kept as a formula when the cascade already yields the requested value.
        // For example, with "d1*2" and d1 changed to 6, the expected value is 12, which matches a
        // request of 12. Otherwise it becomes a changed literal, its references are recorded as
        // removed edges, and Affected and Expected are rebuilt because a new root reshapes the
        // cascade.
        foreach(string id in formulaCandidates){
            cancel();
            if(!expected.TryGetValue(id,out double cascaded)||!RequestedEqual(cascaded,requested[id])){
                Need(edit.ReplaceDriverFormulas,"PARAMETER_HAS_EXPRESSION",
                    "The requested value is not supplied by the retained formula cascade; preserve its computed value or explicitly replace_driver_formulas=true.");
                changed.Add(id);
                foreach(string name in NanoCAD.Contracts.ModelArithmetic.ParseStored(
                          inventory[id].GetProperty("expression").GetString(),cancel).References){
                    // A formula reference is resolved by variable name and must match exactly one
                    // inventory row. A missing or duplicated name fails.
                    JsonElement[] hosts=[.. inventory.Values.Where(value=>
                        value.GetProperty("name").GetString()==name)];
                    Need(hosts.Length==1,"VARIABLES_UNAVAILABLE",
                        "A replaced formula reference has no unambiguous actual native variable.");
                    JsonElement host=hosts[0];
                    string parent=host.GetProperty("mc_id").GetString()!;
                    if(!incoming.TryGetValue(parent,out var consumers))
                        incoming.Add(parent,consumers=new(StringComparer.OrdinalIgnoreCase));
                    consumers.Add(id);
                }
                affected=Affected();
                expected=Expected(affected);
            }
        }
        // Every requested id that the cascade recomputes must land on its requested value. This
        // catches an unchanged driver whose formula depends on a changed one.
        foreach(KeyValuePair<string,double> request in requested)
            if(expected.TryGetValue(request.Key,out double observed))
                Need(RequestedEqual(request.Value,observed),"PARAMETER_HAS_EXPRESSION",
                    "The requested retained driver value conflicts with its resulting native formula cascade.");
        // An affected variable hosted by a placement history item must be a literal with no
        // references. A formula there fails with MODEL_DRIVER_PERSISTENCE_UNAVAILABLE.
        foreach(string id in affected){
            cancel();
            var row=inventory[id];
            string? host=row.GetProperty("host_object_id").GetString();
            McObjectId owner=before.Contents.SingleOrDefault(value=>host is not null&&Same(value,host));
            if(!owner.IsNull&&ModelPlacementHistory.IsPlacement(owner))
                Need(NanoCAD.Contracts.ModelArithmetic.ParseStored(
                        row.GetProperty("expression").GetString(),cancel).References.Length==0,
                    "MODEL_DRIVER_PERSISTENCE_UNAVAILABLE",
                    "This affected placement formula has the documented216 native expression-loss barrier; literal placement edits remain available.");
        }
        // Each source variable losing an edge must expose downstream_variables as an array, since
        // NormalizeVariable prunes that array.
        foreach(string id in incoming.Keys)
            Need(inventory[id].GetProperty("downstream_variables").ValueKind==JsonValueKind.Array,
                "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "A replaced formula's source-variable dependency inventory is unavailable.");
        return new(requested,changed,affected,incoming,expected);
        // Breadth-first walk from the changed ids over downstream_variables. HashSet.Add returning
        // false stops revisits, so cycles do not loop forever. Every visited row must list its
        // consumers as arrays, and every consumer object must be the body or a history item of
        // this part.
        HashSet<string> Affected()
        {
            HashSet<string> values=new(changed,StringComparer.OrdinalIgnoreCase);
            Queue<string> queue=new(changed);
            while(queue.Count>0){
                cancel();
                string id=queue.Dequeue();
                Need(inventory.TryGetValue(id,out var row)&&
                     row.GetProperty("downstream_variables").ValueKind==JsonValueKind.Array&&
                     row.GetProperty("downstream_objects").ValueKind==JsonValueKind.Array,
                    "DEPENDENCY_INVENTORY_UNAVAILABLE",
                    "An affected native variable has unavailable consumer inventory.");
                foreach(JsonElement dependent in row.GetProperty("downstream_variables").EnumerateArray()){
                    cancel();string child=dependent.GetString()!;
                    Need(inventory.ContainsKey(child),"DEPENDENCY_INVENTORY_UNAVAILABLE",
                        "A native descendant is absent from actual owner inventory.");
                    if(values.Add(child))queue.Enqueue(child);
                }
                foreach(JsonElement consumer in row.GetProperty("downstream_objects").EnumerateArray())Need(
                    consumer.GetString()==Key(before.Body.ID)||
                    before.Contents.Any(native=>Same(native,consumer.GetString()!)),
                    "DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An affected variable also drives an unscoped object outside this retained part.");
            }
            return values;
        }
        // Changed ids are seeded with their requested values. Each other affected id is evaluated
        // once all its in-scope inputs have values. For example, with a=6, b="a+1" and c="b*2", a
        // pass may compute b=7 and then c=14. Inputs outside the scope use their current inventory
        // value. A pass with no progress means a cycle, or an input that cannot be ordered.
        Dictionary<string,double> Expected(HashSet<string> scope)
        {
            Dictionary<string,double> values=new(StringComparer.OrdinalIgnoreCase);
            foreach(string id in changed)values.Add(id,requested[id]);
            HashSet<string> pending=scope.Except(changed,StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            while(pending.Count>0){
                cancel();bool progress=false;
                foreach(string id in pending.ToArray()){
                    cancel();
                    NanoCAD.Contracts.ModelArithmetic expression=NanoCAD.Contracts.ModelArithmetic.ParseStored(
                        inventory[id].GetProperty("expression").GetString(),cancel);
                    var references=new Dictionary<string,string>(StringComparer.Ordinal);
                    foreach(string name in expression.References){
                        var hosts=inventory.Values.Where(value=>value.GetProperty("name").GetString()==name).ToArray();
                        Need(hosts.Length==1,"VARIABLES_UNAVAILABLE","A retained descendant expression has an ambiguous native reference.");
                        references.Add(name,hosts[0].GetProperty("mc_id").GetString()!);
                    }
                    // The id is skipped for this pass while any in-scope parent is still missing a
                    // computed value, and retried on the next pass.
                    if(references.Values.Any(parent=>scope.Contains(parent)&&!values.ContainsKey(parent)))continue;
                    double computed=expression.Evaluate(name=>{
                        string parent=references[name];
                        if(values.TryGetValue(parent,out double retained))return retained;
                        // An out-of-scope input must have an available value. Its stored value is
                        // used as-is.
                        var available=inventory[parent];Need(available.GetProperty("value_available").GetBoolean(),
                            "VARIABLES_UNAVAILABLE","A retained formula input has no finite native value.");
                        return available.GetProperty("value").GetDouble();});
                    values.Add(id,computed);pending.Remove(id);progress=true;
                }
                Need(progress,"MODEL_DEPENDENCY_CHANGED",
                    "The affected native variable graph has a cycle or no executable dependency order.");
            }
            return values;
        }
    }
    /// <summary>
    /// Makes a variable row comparable across the edit. Affected ids lose value and
    /// value_available, which VerifyVariables checks against Expected instead. Changed ids lose
    /// expression and type, which are checked separately. Edges to replaced formulas are pruned,
    /// and both dependent arrays are sorted so order is ignored.
    /// </summary>
    private static JsonElement NormalizeVariable(JsonElement source,string id,
        Plan plan,Action cancel)
    {
        JsonObject value=JsonNode.Parse(source.GetRawText())!.AsObject();
        if(plan.Affected.Contains(id)){value.Remove("value");value.Remove("value_available");}
        if(plan.Changed.Contains(id)){value.Remove("expression");value.Remove("type");}
        // Pruning only removes edges recorded in RemovedEdges. The rebuilt side no longer has
        // them, so the before side must drop them to match.
        if(plan.RemovedEdges.TryGetValue(id,out var removed)&&
            value["downstream_variables"] is JsonArray edges)value["downstream_variables"]=new JsonArray(edges
                .Select(child=>child!.GetValue<string>()).Where(child=>!removed.Contains(child))
                .OrderBy(child=>child,StringComparer.OrdinalIgnoreCase).Select(child=>
                    (JsonNode?)JsonValue.Create(child)).ToArray());
        foreach(string field in new[]{"downstream_variables","downstream_objects"})
            if(value[field] is JsonArray dependents)value[field]=new JsonArray(dependents
                .Select(edge=>{cancel();return edge!.GetValue<string>();})
                .OrderBy(edge=>edge,StringComparer.OrdinalIgnoreCase).Select(edge=>(JsonNode?)JsonValue.Create(edge)).ToArray());
        return NanoCAD.Contracts.Wire.Element(value);
    }
    /// <summary>
    /// Maps a parameter field holding a variable id to the field holding that variable's value.
    /// Both taper id names map to taper_angle. An unknown field gives null and is ignored by
    /// callers.
    /// </summary>
    private static string? VariableField(string field)=>field switch{
        "taper_angle_variable_id"=>"taper_angle",
        "taper_angle2_variable_id"=>"taper_angle2",
        "taper_variable_id"=>"taper_angle",
        "angle_variable_id"=>"angle","angle2_variable_id"=>"angle2",
        "radius_variable_id"=>"radius","distance_variable_id"=>"distance",
        "distance2_variable_id"=>"distance2","count_variable_id"=>"count",
        "count_x_variable_id"=>"count_x","count_y_variable_id"=>"count_y",
        "step_x_variable_id"=>"step_x","step_y_variable_id"=>"step_y",
        "pitch_variable_id"=>"pitch",
        "length_variable_id"=>"length",_=>null};
    /// <summary>
    /// Makes a history node comparable. Dependency arrays are sorted, and the selected feature
    /// drops edges to newly allocated drivers. edge_ids are reduced to a count. The selected
    /// feature loses all its extent fields, which Verify checks directly. Other nodes lose values
    /// driven by affected variables. Downstream geometric datums and sketches lose the positions
    /// that follow the rebuilt solid.
    /// </summary>
    private static JsonElement NormalizeNode(JsonElement source,string selected,Plan plan,
        HashSet<string> geometricDependents,HashSet<string> allocatedDrivers,Action cancel)
    {
        JsonObject node=JsonNode.Parse(source.GetRawText())!.AsObject();
        string id=node["mc_id"]!.GetValue<string>();
        foreach(string field in new[]{"dependencies","stable_dependencies"})
            if(node[field] is JsonArray values)node[field]=new JsonArray(values
                .Select(edge=>edge!.GetValue<string>()).Where(edge=>!id.Equals(selected,StringComparison.OrdinalIgnoreCase)||
                    !allocatedDrivers.Contains(edge))
                .OrderBy(edge=>edge,StringComparer.OrdinalIgnoreCase).Select(edge=>(JsonNode?)JsonValue.Create(edge)).ToArray());
        if(node["parameters"] is not JsonObject parameters)return NanoCAD.Contracts.Wire.Element(node);
        // Only the number of edge ids is compared, not the ids themselves.
        if(parameters["edge_ids"] is JsonArray removedEdges){
            parameters["edge_count"]=removedEdges.Count;parameters.Remove("edge_ids");
        }
        // The selected feature returns early, so the variable-field pass below never runs for it.
        if(id.Equals(selected,StringComparison.OrdinalIgnoreCase)){
            foreach(string field in new[]{"direction","extent","extent2","distance",
                "distance2","taper_angle","taper_angle2",
                "distance2_variable_id","taper_angle2_variable_id"})parameters.Remove(field);
            if(parameters["terminal"] is JsonObject terminal)
                foreach(string field in new[]{"direction","extent","distance","taper_angle"})terminal.Remove(field);
            return NanoCAD.Contracts.Wire.Element(node);
        }
        foreach(var field in parameters.ToArray()){
            cancel();string? target=VariableField(field.Key);if(target is null)continue;
            if(field.Value is JsonValue value&&value.TryGetValue<string>(out var targetId)&&
                plan.Affected.Contains(targetId)){
                parameters.Remove(target);
                // Removing an affected angle also removes its angle_degrees and full_turn fields,
                // and the same value inside a terminal object.
                if((target is "angle")&&parameters["angle_degrees"] is not null)
                    parameters.Remove("angle_degrees");
                if(target is "angle")parameters.Remove("full_turn");
                if(parameters["terminal"] is JsonObject child)child.Remove(target);
            }
        }
        // A descendant of the feature is let move: construction points lose position, axes lose
        // start and end, and sketches lose support_offset.
        if(geometricDependents.Contains(id))switch(parameters["kind"]?.GetValue<string>()){
            case "construction_point":parameters.Remove("position");break;
            case "construction_axis":parameters.Remove("start");parameters.Remove("end");break;
            case "sketch":parameters.Remove("support_offset");break;}
        return NanoCAD.Contracts.Wire.Element(node);
    }

    /// <summary>
    /// Rewrites the 3-vectors named start, end, center, normal and reference_direction into
    /// frame-local coordinates. It inverts the matrix with columns x, y and normal by Cramer's
    /// rule. Points first subtract the origin; directions do not. Frame fields are removed, so only
    /// shape relative to the sketch remains. For example, with origin (10,0,0) and unit axes, point
    /// (12,3,0) becomes (2,3,0).
    /// </summary>
    private static JsonElement LocalGeometry(JsonElement geometry,JsonElement frame,Action cancel)
    {
        double[] V(JsonElement item)=>item.EnumerateArray().Select(value=>value.GetDouble()).ToArray();
        double[] Cross(double[] a,double[] value)=>[a[1]*value[2]-a[2]*value[1],a[2]*value[0]-a[0]*value[2],
            a[0]*value[1]-a[1]*value[0]];
        double Dot(double[] a,double[] value)=>a[0]*value[0]+a[1]*value[1]+a[2]*value[2];
        double[] origin=V(frame.GetProperty("origin_wcs")),x=V(frame.GetProperty("x_step_wcs")),
            y=V(frame.GetProperty("y_step_wcs")),normal=V(frame.GetProperty("plane_normal_wcs"));
        var yCrossN=Cross(y,normal);var nCrossX=Cross(normal,x);var xCrossY=Cross(x,y);
        double determinant=Dot(x,yCrossN);
        // A frame with a zero or non-finite determinant, such as parallel x and y steps, cannot be
        // inverted and fails.
        Need(double.IsFinite(determinant)&&Math.Abs(determinant)>1e-12,"SKETCH_FRAME_UNAVAILABLE",
            "The actual retained frame has no finite inverse.");
        double[] Convert(JsonArray array,bool point)
        {var value=array.Select(v=>v!.GetValue<double>()).ToArray();for(int i=0;i<3;i++)if(point)value[i]-=origin[i];
            return[Dot(value,yCrossN)/determinant,Dot(value,nCrossX)/determinant,Dot(value,xCrossY)/determinant];}
        JsonNode root=JsonNode.Parse(geometry.GetRawText())!;var stack=new Stack<JsonNode?>();stack.Push(root);
        while(stack.Count>0){cancel();var node=stack.Pop();
            if(node is JsonArray array){foreach(JsonNode? child in array)if(child is not null)stack.Push(child);}
            else if(node is JsonObject obj){obj.Remove("frame");
                // Only arrays with exactly three entries under the listed keys are converted.
                // Every other child is pushed and searched further.
                foreach(var field in obj.ToArray())if(field.Value is JsonArray values&&values.Count==3&&
                    field.Key is "start" or "end" or "center" or "normal" or "reference_direction")
                        obj[field.Key]=JsonSerializer.SerializeToNode(Convert(values,field.Key is "start" or "end" or "center"),NanoCAD.Contracts.Wire.Json);
                    else if(field.Value is not null)stack.Push(field.Value);}}
        return NanoCAD.Contracts.Wire.Element(root);
    }
    /// <summary>
    /// For a sketch downstream of the feature, geometry is rewritten in its own frame so a sketch
    /// carried along by the rebuilt solid still compares equal. Constraints driven by affected
    /// variables lose their parameter value.
    /// </summary>
    private static JsonElement SketchDesign(JsonElement value,Plan plan,bool moving,Action cancel)
    {
        JsonObject root=JsonNode.Parse(value.GetRawText())!.AsObject();
        if(moving){JsonElement geometry=value.GetProperty("geometry");
            root["geometry"]=JsonNode.Parse(LocalGeometry(geometry,geometry.GetProperty("frame"),cancel).GetRawText())!;}
        if(root["constraints"]?["constraints"] is JsonArray constraints)foreach(JsonNode? item in constraints){
            cancel();string? id=item?["variable_id"]?.GetValue<string>();
            if(id!=null&&plan.Affected.Contains(id))item!.AsObject().Remove("parameter");}
        return NanoCAD.Contracts.Wire.Element(root);
    }
    /// <summary>
    /// Checks every variable row. No retained id may vanish, and the count must grow by exactly the
    /// created ids; for example, 10 before plus 2 created must give 12. Each retained row must
    /// match after normalization. Changed drivers must now be pure literals with their requested
    /// value, and affected ones must be near Expected. New drivers must be secondary drivers of
    /// this feature with no other consumers.
    /// </summary>
    private static void VerifyVariables(Snapshot before,Snapshot after,Plan plan,
        NanoCAD.Contracts.ModelExtrusionExtentsSpec351 edit,string[] created,Action cancel)
    {
        var left=before.Parameters.GetProperty("variables").EnumerateArray().ToDictionary(value=>
            value.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
        var right=after.Parameters.GetProperty("variables").EnumerateArray().ToDictionary(value=>
            value.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
        Need(left.Keys.All(right.ContainsKey)&&right.Count==left.Count+created.Length,
            "MODEL_DRIVER_CHANGED","A retained variable disappeared or an unrelated new variable appeared.");
        foreach(var (id,value) in left){
            cancel();var current=right[id];
            Need(Equal(NormalizeVariable(value,id,plan,cancel),NormalizeVariable(current,id,plan,cancel),cancel),
                "MODEL_DRIVER_CHANGED","A retained variable changed its identity, expression, owner or nonrequested native dependency.");
            if(plan.Changed.Contains(id)){
                Need(NanoCAD.Contracts.ModelVariableMetadata.SameTypeOrTargetReference(
                    value.GetProperty("type").GetString(),current.GetProperty("type").GetString(),true,false,false),
                "MODEL_DRIVER_CHANGED","Changing a native driver changed an unrelated type flag.");
                var parsed=NanoCAD.Contracts.ModelArithmetic.ParseStored(
                    current.GetProperty("expression").GetString(),cancel);
                // With && the literal is evaluated only when it has no references, so the throwing
                // resolver is never called.
                Need(parsed.References.Length==0&&RequestedEqual(parsed.Evaluate(_=>
                        throw new InvalidOperationException()),plan.Requested[id]),
                    "MODEL_UPDATE_FAILED",
                    "The explicitly changed driver is not its requested numeric literal.");
            }
            if(plan.Affected.Contains(id)){
                Need(current.GetProperty("value_available").GetBoolean(),
                    "MODEL_UPDATE_FAILED","An affected native variable has no finite rebuilt value.");
                double expected=plan.Expected[id];
                Need(ModelParameterSnapshot.Near(current.GetProperty("value").GetDouble(),expected),
                    "MODEL_UPDATE_FAILED","A retained native formula descendant did not rebuild to its actual referenced values.");
            }
        }
        foreach(var request in plan.Requested){
            cancel();Need(right[request.Key].GetProperty("value_available").GetBoolean()&&
                RequestedEqual(right[request.Key].GetProperty("value").GetDouble(),request.Value),
                "MODEL_UPDATE_FAILED",
                "An exact requested owning driver did not retain its requested native scalar.");
        }
        // Only the rebuilt feature's non-null secondary distance and taper ids may appear as newly
        // allocated variables.
        HashSet<string> offeredSecondary=new(new[]{
            after.Feature.Distance2ParamVarID,after.Feature.TaperAngle2ParamVarID}
            .Where(id=>!id.IsNull).Select(Key),StringComparer.OrdinalIgnoreCase);
        foreach(string id in created){
            cancel();Need(offeredSecondary.Contains(id),
                "MODEL_DRIVER_CHANGED",
                "An allocated native variable is not an observed secondary feature driver.");
            Need(right.TryGetValue(id,out var value)&&
                value.GetProperty("host_object_id").GetString()==Key(after.Feature.ID)&&
                value.GetProperty("value_available").GetBoolean(),
                "MODEL_DRIVER_CHANGED",
                "An allocated native variable is not this exact secondary feature driver.");
            // A new driver may have no downstream variables. Its downstream objects may only be
            // the selected feature.
            Need(value.GetProperty("downstream_variables") is {ValueKind:JsonValueKind.Array} also&&
                 also.GetArrayLength()==0&&value.GetProperty("downstream_objects") is
                    {ValueKind:JsonValueKind.Array} objects&&
                 objects.EnumerateArray().All(item=>item.GetString()==Key(after.Feature.ID)),
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "A newly allocated secondary driver has unexpected/unknown external consumers.");
            double created_value=value.GetProperty("value").GetDouble();
            var expression=NanoCAD.Contracts.ModelArithmetic.ParseStored(
                value.GetProperty("expression").GetString(),cancel);
            Need(expression.References.Length==0&&RequestedEqual(expression.Evaluate(_=>
                    throw new InvalidOperationException()),created_value),
                "MODEL_DRIVER_CHANGED","A new secondary native driver is not its actual numeric MCS literal.");
            // With "different" direction, a new secondary distance driver must equal the requested
            // length. A new taper driver must equal the requested radians converted to degrees.
            if(edit.Direction=="different"){
#pragma warning disable CS8629
                if(edit.Extent2=="distance"&&Same(after.Feature.Distance2ParamVarID,id))
                    Need(RequestedEqual(created_value,edit.NativeDistance2.Value),
                        "MODEL_UPDATE_FAILED",
                        "An actual allocated secondary distance driver differs from its requested native length.");
#pragma warning restore CS8629
                if(Same(after.Feature.TaperAngle2ParamVarID,id))
                    Need(RequestedEqual(created_value,
                            edit.TaperAngle2!.Value*180.0/Math.PI),
                        "MODEL_UPDATE_FAILED",
                        "An actual allocated secondary taper driver differs from its requested owning degree scalar.");
            }
        }
    }
    /// <summary>
    /// Lists ids present after but not before, compared case-insensitively and sorted. Verify uses
    /// them as the allowed allocations.
    /// </summary>
    internal static string[] CreatedVariables(Snapshot before,Snapshot after)
        =>after.Parameters.GetProperty("variables").EnumerateArray().Select(value=>value.GetProperty("mc_id")
            .GetString()!).Except(before.Parameters.GetProperty("variables").EnumerateArray().Select(value=>
            value.GetProperty("mc_id").GetString()!),StringComparer.OrdinalIgnoreCase).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// For each parameter field of a node that names an affected variable, the variable must be
    /// hosted by this node. Unless the node is a healthy suppressed item, the stored feature value
    /// must also be near the expected value. Angles are compared in radians, or in degrees through
    /// angle_degrees when present.
    /// </summary>
    private static void VerifyParameterValues(JsonElement node,Snapshot after,Plan plan,
        NanoCAD.Contracts.ModelExtrusionExtentsSpec351 edit,Action cancel)
    {
        JsonElement values=node.GetProperty("parameters");if(values.ValueKind!=JsonValueKind.Object)return;
        string id=node.GetProperty("mc_id").GetString()!;
        // The selected feature is never treated as suppressed. Other nodes skip the value check
        // only when suppressed with status Ok or Suppressed.
        bool selected=id.Equals(Key(after.Feature.ID),StringComparison.OrdinalIgnoreCase),suppressed;
        if(id.Equals(Key(after.Feature.ID),StringComparison.OrdinalIgnoreCase))suppressed=false;
        else suppressed=node.GetProperty("suppressed").ValueKind==JsonValueKind.True&&
            node.GetProperty("status").GetString() is "Ok" or "Suppressed";
        foreach(JsonProperty field in values.EnumerateObject()){
            cancel();string? target=VariableField(field.Name);if(target is null||field.Value.ValueKind!=JsonValueKind.String||
                !plan.Expected.TryGetValue(field.Value.GetString()!,out var value))continue;
            // Inactive secondary fields of the selected feature are skipped: both of them in
            // symmetric mode, and distance2 in through_all mode.
            if(selected&&edit.Direction=="symmetric"&&(target=="distance2"||target=="taper_angle2")||
                selected&&edit.Extent2=="through_all"&&target=="distance2")continue;
            JsonElement driver=after.Parameters.GetProperty("variables").EnumerateArray()
                .Single(candidate=>candidate.GetProperty("mc_id").GetString()==field.Value.GetString());
            Need(driver.GetProperty("host_object_id").GetString()==id,
                "MODEL_DRIVER_CHANGED","An affected parameter field does not identify its actual owning variable.");
            if(suppressed)continue;
            if(target=="angle"&&values.TryGetProperty("angle_degrees",out JsonElement degrees))Need(
                degrees.ValueKind==JsonValueKind.Number&&ModelParameterSnapshot.Near(degrees.GetDouble(),value),
                "MODEL_UPDATE_FAILED","A native angular feature does not match its owning degree variable.");
            else if(values.TryGetProperty(target,out JsonElement native)){
                // Expected angle values are in degrees, so 30 becomes about 0.5236 before the
                // comparison with the native radian field.
                if(target is "angle" or "angle2" or "taper_angle" or "taper_angle2")value*=Math.PI/180.0;
                Need(native.ValueKind==JsonValueKind.Number&&ModelParameterSnapshot.Near(native.GetDouble(),value),
                    "MODEL_UPDATE_FAILED","A native feature did not rebuild to its exact affected owning driver value.");
            }
        }
    }
    /// <summary>
    /// Works on a parsed copy, so the source element is unchanged.
    /// </summary>
    private static JsonElement Without(JsonElement value,string field)
    {
        JsonObject copy=JsonNode.Parse(value.GetRawText())!.AsObject();copy.Remove(field);
        return NanoCAD.Contracts.Wire.Element(copy);
    }
    /// <summary>
    /// Pairs segments regardless of order. Each left segment takes the first unmatched right
    /// segment whose non-geometry fields are equal and whose geometry SketchGeometryComparison
    /// accepts. For example, [A,B] matches [B',A']. Empty or different-length inputs give false.
    /// </summary>
    private static bool PhysicalSegmentsEqual(JsonElement[] left,JsonElement[] right,Action cancel)
    {
        if(left.Length==0||left.Length!=right.Length)return false;
        var matched=new bool[right.Length];
        foreach(JsonElement value in left){
            cancel();bool any=false;
            for(int i=0;i<right.Length;i++){
                cancel();
                if(matched[i]||!Equal(Without(value,"geometry"),Without(right[i],"geometry"),cancel)||
                    !NanoCAD.Contracts.SketchGeometryComparison.Same(value.GetProperty("geometry"),right[i].GetProperty("geometry")))
                    continue;
                matched[i]=true;any=true;break;
            }
            if(!any)return false;
        }
        return true;
    }
    /// <summary>
    /// An exact match passes. Otherwise both nodes must be profiles with complete contour summaries
    /// whose identity scope is boundary order only. Their summaries must be equal apart from
    /// elements, and their elements must pair physically. The rest of each node is then compared
    /// without the contour summary and profile_token.
    /// </summary>
    private static bool ProfileHistoryEqual(JsonElement left,JsonElement right,Action cancel)
    {
        if(Equal(left,right,cancel))return true;
        JsonElement a=left.GetProperty("parameters"),b=right.GetProperty("parameters");
        if(a.GetProperty("kind").GetString()!="profile"||
            b.GetProperty("kind").GetString()!="profile"||
            !a.TryGetProperty("contour_geometry",out JsonElement sourceSummary)||
            !b.TryGetProperty("contour_geometry",out JsonElement rebuiltSummary)||
            sourceSummary.GetProperty("kind").GetString()!="profile_contour"||
            rebuiltSummary.GetProperty("kind").GetString()!="profile_contour"||
            sourceSummary.GetProperty("geometry_details_complete").ValueKind!=JsonValueKind.True||
            rebuiltSummary.GetProperty("geometry_details_complete").ValueKind!=JsonValueKind.True||
            sourceSummary.GetProperty("identity_scope").GetString()!=
                "boundary_order_only_not_native_subentity_identity"||
            rebuiltSummary.GetProperty("identity_scope").GetString()!=
                "boundary_order_only_not_native_subentity_identity"||
            !Equal(Without(sourceSummary,"elements"),Without(rebuiltSummary,"elements"),cancel)||
            Segments(sourceSummary) is not {} source||Segments(rebuiltSummary) is not {} rebuilt||
            !PhysicalSegmentsEqual(source,rebuilt,cancel))return false;
        JsonObject sourceRoot=JsonNode.Parse(left.GetRawText())!.AsObject();
        JsonObject rebuiltRoot=JsonNode.Parse(right.GetRawText())!.AsObject();
        foreach(JsonObject root in new[]{sourceRoot,rebuiltRoot}){
            JsonObject parameters=root["parameters"]!.AsObject();
            parameters.Remove("contour_geometry");
            if(parameters["profile_editing"] is JsonObject editor)editor.Remove("profile_token");
        }
        return Equal(NanoCAD.Contracts.Wire.Element(sourceRoot),
            NanoCAD.Contracts.Wire.Element(rebuiltRoot),cancel);
        // Returns null unless every element id is its ordinal "0", "1", and so on in order, and
        // every geometry is a line or circular arc. Ids are stripped so reordered elements can
        // pair.
        JsonElement[]? Segments(JsonElement value)
        {
            JsonElement values=value.GetProperty("elements");
            if(values.ValueKind!=JsonValueKind.Array)return null;
            List<JsonElement> result=[];int ordinal=0;
            foreach(JsonElement item in values.EnumerateArray()){
                cancel();
                if(item.GetProperty("element_id").GetString()!=
                        ordinal.ToString(CultureInfo.InvariantCulture)||
                    item.GetProperty("geometry").GetProperty("kind").GetString() is not
                        ("line" or "circular_arc"))return null;
                ordinal++;result.Add(Without(item,"element_id"));
            }
            return [.. result];
        }
    }
    /// <summary>
    /// An exact match passes. Otherwise both loops must be closed and complete, with equal
    /// non-segment fields and non-empty segment arrays of the same length. Each segment's index
    /// must equal its position, with type and kind agreeing. Physical mode then pairs segments in
    /// any order; otherwise only a cyclic rotation may differ.
    /// </summary>
    private static bool ClosedLoopEqual(JsonElement left,JsonElement right,Action cancel,bool physical)
    {
        if(Equal(left,right,cancel))return true;
        if(left.ValueKind!=JsonValueKind.Object||right.ValueKind!=JsonValueKind.Object||
            !left.TryGetProperty("closed",out JsonElement leftClosed)||
            leftClosed.ValueKind!=JsonValueKind.True||
            !right.TryGetProperty("closed",out JsonElement rightClosed)||
            rightClosed.ValueKind!=JsonValueKind.True||
            !left.TryGetProperty("geometry_details_complete",out JsonElement leftComplete)||
            leftComplete.ValueKind!=JsonValueKind.True||
            !right.TryGetProperty("geometry_details_complete",out JsonElement rightComplete)||
            rightComplete.ValueKind!=JsonValueKind.True||
            !left.TryGetProperty("segments",out JsonElement leftSegments)||
            leftSegments.ValueKind!=JsonValueKind.Array||
            !right.TryGetProperty("segments",out JsonElement rightSegments)||
            rightSegments.ValueKind!=JsonValueKind.Array||leftSegments.GetArrayLength()==0||
            leftSegments.GetArrayLength()!=rightSegments.GetArrayLength()||
            !Equal(Without(left,"segments"),Without(right,"segments"),cancel))return false;
        int count=leftSegments.GetArrayLength();
        JsonElement[] source=new JsonElement[count],rebuilt=new JsonElement[count];
        for(int i=0;i<count;i++){
            if(!geometryItem(leftSegments[i],i,out source[i])||
                !geometryItem(rightSegments[i],i,out rebuilt[i]))return false;
        }
        if(physical)return PhysicalSegmentsEqual(source,rebuilt,cancel);
        // Tries every start offset. For count 3 and offset 1, source[0] is compared with
        // rebuilt[1] and source[2] with rebuilt[0].
        for(int offset=0;offset<count;offset++){
            cancel();bool matched=true;
            for(int ordinal=0;ordinal<count;ordinal++)
                if(!Equal(source[ordinal],rebuilt[(ordinal+offset)%count],cancel)){matched=false;break;}
            if(matched)return true;
        }
        return false;
        bool geometryItem(JsonElement item,int expected,out JsonElement geometry)
        {
            cancel();geometry=default;
            if(item.ValueKind!=JsonValueKind.Object||
                !item.TryGetProperty("index",out JsonElement index)||
                index.ValueKind!=JsonValueKind.Number||!index.TryGetInt32(out int value)||
                value!=expected||!item.TryGetProperty("native_segment_type",out JsonElement type)||
                type.ValueKind!=JsonValueKind.String||!item.TryGetProperty("geometry",out JsonElement description)||
                description.ValueKind!=JsonValueKind.Object||
                !description.TryGetProperty("kind",out JsonElement kind)||
                kind.ValueKind!=JsonValueKind.String||
                !(type.GetString()=="sgLine"&&kind.GetString()=="line"||
                  type.GetString()=="sgArc"&&kind.GetString()=="circular_arc"))return false;
            // The index is removed after validation so rotated segments can compare equal.
            geometry=Without(item,"index");
            return true;
        }
    }
    /// <summary>
    /// Headers must be equal without contours, and areas must have the same count in the same
    /// order. Within each area, the non-loop fields, the outer loop and each hole by position must
    /// match under ClosedLoopEqual.
    /// </summary>
    private static bool ProfileDesignEqual(JsonElement left,JsonElement right,Action cancel,bool physical)
    {
        if(Equal(left,right,cancel))return true;
        if(!Equal(Without(left,"contours"),Without(right,"contours"),cancel))return false;
        JsonElement a=left.GetProperty("contours"),b=right.GetProperty("contours");
        if(a.ValueKind!=JsonValueKind.Array||b.ValueKind!=JsonValueKind.Array||
            a.GetArrayLength()!=b.GetArrayLength())return false;
        for(int area=0;area<a.GetArrayLength();area++){
            cancel();JsonElement leftArea=a[area],rightArea=b[area];
            JsonElement leftArea2 = Without(Without(leftArea, "outer"), "holes");
            JsonElement rightArea2 = Without(Without(rightArea, "outer"), "holes");
            if(!Equal(leftArea2,rightArea2,cancel)||
                !ClosedLoopEqual(leftArea.GetProperty("outer"),rightArea.GetProperty("outer"),cancel,physical))return false;
            JsonElement leftHoles=leftArea.GetProperty("holes"),rightHoles=rightArea.GetProperty("holes");
            if(leftHoles.ValueKind!=JsonValueKind.Array||rightHoles.ValueKind!=JsonValueKind.Array||
                leftHoles.GetArrayLength()!=rightHoles.GetArrayLength())return false;
            for(int hole=0;hole<leftHoles.GetArrayLength();hole++)
                if(!ClosedLoopEqual(leftHoles[hole],rightHoles[hole],cancel,physical))return false;
        }
        return true;
    }
    /// <summary>
    /// Returns the path of the first difference, such as "$.parameters.distance", "$.items[2]" or
    /// "$.items.length", or null when the values are equal. Property names are the ordered union of
    /// both sides, and paths over 256 characters are cut. When no child differs or the kinds
    /// differ, the current path is returned.
    /// </summary>
    private static string? FirstDifference(JsonElement left,JsonElement right,Action cancel,string path="$")
    {
        cancel();if(Equal(left,right,cancel))return null;
        if(left.ValueKind==JsonValueKind.Object&&right.ValueKind==JsonValueKind.Object)
            foreach(string name in left.EnumerateObject().Select(field=>field.Name)
                .Union(right.EnumerateObject().Select(field=>field.Name),StringComparer.Ordinal)
                .OrderBy(name=>name,StringComparer.Ordinal)){
                string child=path+"."+name;
                if(child.Length>256)return child[..256];
                if(!left.TryGetProperty(name,out JsonElement a)||!right.TryGetProperty(name,out JsonElement b))
                    return child;
                string? difference=FirstDifference(a,b,cancel,child);
                if(difference is not null)return difference;
            }
        if(left.ValueKind==JsonValueKind.Array&&right.ValueKind==JsonValueKind.Array){
            if(left.GetArrayLength()!=right.GetArrayLength())return path+".length";
            for(int i=0;i<left.GetArrayLength();i++){
                string? difference=FirstDifference(left[i],right[i],cancel,path+"["+i+"]");
                if(difference is not null)return difference;
            }
        }
        return path;
    }
    /// <summary>
    /// Runs the checks in order: document and body identity, then feature, profile and sketch
    /// identity, history set and order with End-of-Part, downstream lists, and drawing membership.
    /// Then come variables, metadata, display, sources and terminals, then feature extents, then
    /// every history node, sketch and profile after normalization, and finally the view followers.
    /// </summary>
    internal static void Verify(Snapshot before,Snapshot after,NanoCAD.Contracts.ModelExtrusionExtentsSpec351 edit,
        Plan plan,Action cancel)
    {
        Need(before.DrawingDocument==after.DrawingDocument&&before.OwnerDocument==after.OwnerDocument&&
            before.Parameters.GetProperty("owner").GetString()==after.OwnerDocument&&
            before.Body.ID==after.Body.ID,"DOCUMENT_CONTEXT_MISMATCH",
            "Actual drawing lookup, body owner or body identity changed.");
        Need(before.Feature.ID==after.Feature.ID&&before.Profile.ID==after.Profile.ID&&
            before.Sketch.ID==after.Sketch.ID&&after.Feature.ProfileID==before.Profile.ID&&
            after.Profile.Dependent3dFeatureID==after.Feature.ID,"PROFILE_OWNERSHIP_MISMATCH",
            "A retained native feature/profile/parent or consumer changed.");
        Need(before.Contents.ToHashSet().SetEquals(after.Contents)&&before.FeatureOrder.SequenceEqual(after.FeatureOrder,StringComparer.OrdinalIgnoreCase)&&
            after.Body.LastPartItemID==before.Views.LastHistoryItem,"MODEL_ORDER_MISMATCH",
            "Extent revision changed retained native history identity/order or End-of-Part.");
        Need(before.DirectDownstream.SequenceEqual(after.DirectDownstream,StringComparer.OrdinalIgnoreCase)&&
            before.Downstream.SequenceEqual(after.Downstream,StringComparer.OrdinalIgnoreCase),"MODEL_DEPENDENCY_CHANGED",
            "A retained native direct/transitive extrusion consumer changed.");
        // Only the body representation may leave or join the drawing inventory. If it was
        // replaced, the old one must be gone.
        Need(before.Inventory.Except(after.Inventory).All(id=>id==before.Representation)&&
            after.Inventory.Except(before.Inventory).All(id=>id==after.Representation)&&
            (before.Representation==after.Representation||
                !after.Inventory.Contains(before.Representation)),
            "OBJECT_IDENTITY_MISMATCH",
            "Extent revision changed unrelated drawing membership or retained duplicate body representations.");
        string[] createdVariables=CreatedVariables(before,after);
        VerifyVariables(before,after,plan,edit,createdVariables,cancel);
        // Metadata may differ only in ways RetainedWithSecondaryAllocation accepts for the created
        // variables. Its difference text is passed on to the diagnostics of the exception.
        bool metadataRetained=ModelExtrusionOwnedMetadata357.RetainedWithSecondaryAllocation(
            before.Metadata,after.Metadata,createdVariables,cancel,out string? metadataDifference);
        if(!metadataRetained||before.Display.GetRawText()!=after.Display.GetRawText()||
             !Equal(before.Sources,after.Sources,cancel)||
             !Equal(before.Terminal,after.Terminal,cancel))
            throw new NanoCAD.Contracts.DomainException("MODEL_STATE_UNAVAILABLE",
                "Extent revision changed stored body/source data, appearance or retained terminal references.",false,
                ModelExtrusionGuardDiagnostics357.Describe(before,after,metadataRetained,
                    metadataDifference,cancel));
        JsonElement oldFeature=before.Parameters.GetProperty("nodes").EnumerateArray().Single(node=>
            node.GetProperty("mc_id").GetString()==Key(before.Feature.ID)).GetProperty("parameters");
        JsonElement newFeature=after.Parameters.GetProperty("nodes").EnumerateArray().Single(node=>
            node.GetProperty("mc_id").GetString()==Key(after.Feature.ID)).GetProperty("parameters");
        // A driver id field that was set before must hold the same id now. A field that was null
        // may be filled by an allocation.
        foreach(string field in new[]{"distance_variable_id","taper_angle_variable_id",
            "distance2_variable_id","taper_angle2_variable_id"})
            if(oldFeature.GetProperty(field).ValueKind!=JsonValueKind.Null)
                Need(Equal(oldFeature.GetProperty(field),newFeature.GetProperty(field),cancel),"MODEL_DRIVER_CHANGED",
                    "A retained native driver ID was replaced or removed.");
        // The direction's integer value must be 4 for "different" and 3 otherwise. The first side
        // must stay distance-angle, with the requested length and taper.
        Need((int)after.Feature.Direction==(edit.Direction=="different"?4:3)&&
            after.Feature.Extent==ExtrudeParamExtType.etDistanceAng&&
            RequestedEqual(after.Feature.Distance,edit.NativeDistance)&&
            RequestedEqual(after.Feature.Angle*180.0/Math.PI,edit.TaperAngle*180.0/Math.PI),"MODEL_UPDATE_FAILED",
            "The existing native extrusion did not retain its requested direction/first length/taper.");
        // For "different" the second side must have the requested mode and taper, and the
        // requested length in distance mode. Otherwise each existing secondary driver must be
        // unchanged after normalization; OfType drops null ids.
        if(edit.Direction=="different")
            Need(after.Feature.Extent2==SecondaryMode(edit)&&
                (edit.Extent2!="distance"||RequestedEqual(after.Feature.Distance2,edit.NativeDistance2!.Value))&&
                 RequestedEqual(after.Feature.Angle2*180.0/Math.PI,
                     edit.TaperAngle2!.Value*180.0/Math.PI),
                "MODEL_UPDATE_FAILED",
                "The exact negative-side native termination, active length and taper were not retained.");
        else foreach(string id in new[]{oldFeature.GetProperty("distance2_variable_id").GetString(),
            oldFeature.GetProperty("taper_angle2_variable_id").GetString()}.OfType<string>()){
            JsonElement left=before.Parameters.GetProperty("variables").EnumerateArray().Single(value=>
                    value.GetProperty("mc_id").GetString()==id),
                right=after.Parameters.GetProperty("variables").EnumerateArray().Single(value=>
                    value.GetProperty("mc_id").GetString()==id);
            Need(Equal(NormalizeVariable(left,id,plan,cancel),
                       NormalizeVariable(right,id,plan,cancel),cancel),"MODEL_DRIVER_CHANGED",
                "Native Symmetric activation changed inactive secondary driver design outside its proved native formula cascade.");
        }
        // Each created driver must appear among the selected feature's dependencies.
        HashSet<string> created=createdVariables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        JsonElement afterFeature=after.Parameters.GetProperty("nodes").EnumerateArray().Single(node=>
            node.GetProperty("mc_id").GetString()==Key(after.Feature.ID)).GetProperty("dependencies");
        HashSet<string> dependencies=afterFeature.EnumerateArray().Select(edge=>edge.GetString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(created.All(dependencies.Contains),"MODEL_DEPENDENCY_CHANGED",
            "An actual allocated owning secondary driver is absent from the selected feature dependencies.");
        // The feature's transitive dependents decide which sketches and profiles are compared in
        // local frames and which datums may move.
        HashSet<string> descendants=new(before.Downstream,StringComparer.OrdinalIgnoreCase);
        Dictionary<string,JsonElement> newNodes=after.Parameters.GetProperty("nodes")
            .EnumerateArray().ToDictionary(node=>node.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
        foreach(JsonElement oldNode in before.Parameters.GetProperty("nodes").EnumerateArray()){
            cancel();string id=oldNode.GetProperty("mc_id").GetString()!;
            Need(newNodes.TryGetValue(id,out var newNode),"MODEL_DEPENDENCY_CHANGED",
                "A retained history item disappeared.");
            JsonElement expected=NormalizeNode(oldNode,Key(before.Feature.ID),plan,descendants,created,cancel);
            JsonElement actual=NormalizeNode(newNode,Key(before.Feature.ID),plan,descendants,created,cancel);
            // The selected profile's node uses the looser contour comparison; every other node
            // must be equal after normalization. A failure reports the first differing path, cut
            // to 256 characters.
            if(!(id.Equals(Key(before.Profile.ID),StringComparison.OrdinalIgnoreCase)
                    ?ProfileHistoryEqual(expected,actual,cancel):Equal(expected,actual,cancel))){
                string? difference=FirstDifference(expected,actual,cancel);
                throw new NanoCAD.Contracts.DomainException("MODEL_DEPENDENCY_CHANGED",
                    "A retained history item changed outside the requested extent, proved formula descendant or native derived datum position.",
                    false,new{mc_id=id,first_difference=difference?[..Math.Min(256,difference.Length)],
                        feature=Key(before.Feature.ID),allocated_affected_drivers=created.OrderBy(
                            value=>value,StringComparer.OrdinalIgnoreCase).ToArray()});
            }
            VerifyParameterValues(newNode,after,plan,edit,cancel);
        }
        Dictionary<string,JsonElement> newSketches=after.Sketches.EnumerateArray().ToDictionary(value=>
            value.GetProperty("id").GetString()!,StringComparer.OrdinalIgnoreCase);
        foreach(JsonElement sketch in before.Sketches.EnumerateArray()){
            cancel();string id=sketch.GetProperty("id").GetString()!;
            Need(newSketches.TryGetValue(id,out var rebuilt),"MODEL_DEPENDENCY_CHANGED",
                "A retained native sketch identity disappeared.");
            JsonElement expected=SketchDesign(sketch,plan,descendants.Contains(id),cancel);
            JsonElement actual=SketchDesign(rebuilt,plan,descendants.Contains(id),cancel);
            // When either side's constraint observation is incomplete, unavailable details are
            // stripped from both so only details seen on both sides are compared.
            if(!ModelSketchConstraintObservation353.Complete(
                    sketch.GetProperty("constraints"))||
                !ModelSketchConstraintObservation353.Complete(
                    rebuilt.GetProperty("constraints"))){
                expected=ModelSketchConstraintObservation353.WithoutUnavailableDetails(expected);
                actual=ModelSketchConstraintObservation353.WithoutUnavailableDetails(actual);
            }
            Need(Equal(expected,actual,cancel),"MODEL_DEPENDENCY_CHANGED",
                "A retained sketch changed its observed local construction, source elements, available constraints or support identity.");
        }
        Dictionary<string,JsonElement> newProfiles=after.Profiles.EnumerateArray().ToDictionary(value=>
            value.GetProperty("id").GetString()!,StringComparer.OrdinalIgnoreCase);
        Dictionary<string,JsonElement> oldFrames=before.Sketches.EnumerateArray().ToDictionary(value=>
            value.GetProperty("id").GetString()!,value=>value.GetProperty("geometry").GetProperty("frame"),StringComparer.OrdinalIgnoreCase);
        Dictionary<string,JsonElement> rebuiltFrames=after.Sketches.EnumerateArray().ToDictionary(value=>
            value.GetProperty("id").GetString()!,value=>value.GetProperty("geometry").GetProperty("frame"),StringComparer.OrdinalIgnoreCase);
        foreach(JsonElement profile in before.Profiles.EnumerateArray()){
            cancel();
            string id=profile.GetProperty("id").GetString()!;
            string parent=profile.GetProperty("parent_id").GetString()!;
            Need(newProfiles.TryGetValue(id,out var rebuilt),"MODEL_DEPENDENCY_CHANGED",
                "A retained native profile disappeared.");
            JsonObject expectedProfile=JsonNode.Parse(profile.GetRawText())!.AsObject();
            JsonObject rebuiltProfile=JsonNode.Parse(rebuilt.GetRawText())!.AsObject();
            // When the parent sketch is downstream, each side's contours are made local with that
            // side's own parent frame before comparing.
            if(descendants.Contains(parent)){
                expectedProfile["contours"]=JsonNode.Parse(LocalGeometry(
                    profile.GetProperty("contours"),oldFrames[parent],cancel).GetRawText());
                rebuiltProfile["contours"]=JsonNode.Parse(LocalGeometry(
                    rebuilt.GetProperty("contours"),rebuiltFrames[parent],cancel).GetRawText());
            }
            // The selected profile requires a physical one-to-one match of segments, while other
            // profiles allow only cyclic rotation. A mismatch throws with both normalized profiles
            // attached.
            if(!ProfileDesignEqual(NanoCAD.Contracts.Wire.Element(expectedProfile),
                NanoCAD.Contracts.Wire.Element(rebuiltProfile),cancel,
                id.Equals(Key(before.Profile.ID),StringComparison.OrdinalIgnoreCase)))
                throw new NanoCAD.Contracts.DomainException("MODEL_DEPENDENCY_CHANGED",
                    "A retained profile changed selected areas/holes, parent, local contour or native forming backlink.",
                    false,ModelRepresentationDiagnostics377.Describe(new ModelRepresentationDiagnostics377.Identity(
                        "set_model_extrusion_extent",Key(after.Body.ID),
                        before.Representation.Handle.ToString(),
                        after.Representation.Handle.ToString(),
                        before.DrawingDocument,after.DrawingDocument,
                        before.OwnerDocument,after.OwnerDocument,
                        null,null,
                        before.Metadata.GetProperty("owned").GetArrayLength(),
                        after.Metadata.GetProperty("owned").GetArrayLength()),
                        new[]{new ModelRepresentationDiagnostics377.Comparison(
                        "retained_profile_"+id,false,
                        "Exact profile header/area/hole inventory; selected complete contour segments require a physical bijection; other profiles allow only cyclic ordinal rotation",
                        NanoCAD.Contracts.Wire.Element(expectedProfile),
                        NanoCAD.Contracts.Wire.Element(rebuiltProfile),null)},cancel));
        }
        // View followers are checked last, against the views captured before the edit.
        ModelViewFollowers.Verify(after.Body,before.Views,cancel,true);
    }
}
