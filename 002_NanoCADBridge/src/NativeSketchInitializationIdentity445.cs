/*
 * Checks live native sketch state so that a Spline creation and a sketch-editor exit are accepted
 * only when they changed exactly what was expected. Capture records a full inventory of the
 * actively edited sketch: its frame, each item's shape and resident metadata, and the resident
 * geometry ids. CreatedSpline compares two such inventories taken around one creation and returns
 * the single new item's id. CaptureExit records GS-marker witnesses and dimension variables while
 * the editor is still open. ResolveExit, run after exit, maps old member ids to current ones,
 * through the relation correspondence or through a geometry-only bijection. Failed checks throw
 * DomainException, mostly through Need, so nothing partial is returned.
 */
#nullable enable
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal static class NativeSketchInitializationIdentity445
{
    /// <summary>
    /// Kind is the native geometry type name, Geometry is the JSON shape from Shape, and Storage is
    /// the resident metadata element; CreatedSpline compares all three field by field for every
    /// prior item.
    /// </summary>
    internal sealed record Item(string Kind,JsonElement Geometry,JsonElement Storage);
    /// <summary>
    /// Residents holds the DbGeometry ids of the active sheet, plus those of the sketch's owner
    /// document when it differs, so CreatedSpline can detect resident geometry appearing outside
    /// the new item.
    /// </summary>
    internal sealed record Inventory(McObjectId Sketch,McObjectId Owner,McObjectId Context,McObjectId Drawing,McObjectId Host,McObjectId Support,
        SketchPlaneSpec Plane,Dictionary<McObjectId,Item> Items,HashSet<McObjectId> Residents);
    /// <summary>
    /// Markers lists only Splines whose GS marker was unique and reverse-resolved at capture;
    /// Relations and Variables are filled only when prior baseline relations were supplied.
    /// </summary>
    internal sealed record ExitWitness(NativeSketchMembers385.Snapshot Inputs,NativeSketchCorrespondence410.Item[] Markers,
        NativeSketchCorrespondence410.Markers? Relations,Dictionary<McObjectId,JsonElement> Variables);

    /// <summary>
    /// Ids are compared as their string form; callers that match against stored strings use
    /// case-insensitive comparison.
    /// </summary>
    private static string Key(McObjectId id)=>id.ToString();
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable flow analysis assume that ok held after
    /// the call, so later code can dereference values this method has just checked.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string message,object? details=null){
        if(!ok)throw new DomainException("SKETCH_BINDING_UNAVAILABLE",message,false,details);
    }
    /// <summary>
    /// Turns one native geometry into a comparable JSON shape; each typed sub-object is disposed by
    /// its using after reading, and cancel runs first so long inventories stay interruptible.
    /// </summary>
    private static JsonElement Shape(EntityGeometry geometry,Action cancel)
    {
        cancel();
        if(geometry.GeometryType==EntityGeomType.kLineSeg){
            using var line=geometry.LineSeg;return Wire.Element(SketchGeometryReader.Line(line));
        }
        if(geometry.GeometryType==EntityGeomType.kArc){
            using var circle=geometry.CircArc;return Wire.Element(SketchGeometryReader.Arc(circle));
        }
        if(geometry.GeometryType==EntityGeomType.kNurb){
            using var spline=geometry.Nurb;return NativeSketchCurveGeometry445.Spline(spline,cancel);
        }
        if(geometry.GeometryType==EntityGeomType.kEllipArc){
            using var ellipse=geometry.EllipArc;return NativeSketchCurveGeometry445.Ellipse(ellipse,cancel);
        }
        // Points are tested after every curve type, and all three coordinates must be finite.
        if(NativeSketchMembers385.IsPoint(geometry)){
            var point=geometry.Point;Need(new[]{point.X,point.Y,point.Z}.All(double.IsFinite),"A native initialization point is nonfinite.");
            return Wire.Element(new{kind="point",coordinates=new[]{point.X,point.Y,point.Z}});
        }
        // Any other geometry type aborts the capture rather than being approximated.
        throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE","A fresh Spline creation receipt requires complete supported native curve/point observations; no shape substitute is used.",false);
    }
    /// <summary>
    /// Valid only while this sketch is the active edit sketch in its own document; the result is
    /// meant to be taken once before and once after a creation.
    /// </summary>
    internal static Inventory Capture(PlanarSketch sketch,DocumentState state,Action cancel)
    {
        cancel();
        var owner=sketch.DbEntity.Document;var context=McDocumentsManager.GetActiveSheet();var native=Service.GetActiveEditSketch();
        // Both the edit-sketch id and the edit-sketch object from Service must name this sketch,
        // and the object must share the sketch's owner document.
        Need(sketch.IsInEditMode&&owner is not null&&!owner.ID.IsNull&&context is not null&&!context.ID.IsNull&&
            Service.GetActiveEditSketchID()==sketch.ID&&native is not null&&native.ID==sketch.ID&&native.DbEntity.Document?.ID==owner.ID,
            "A creation receipt requires the exact current native sketch editor and owner.");
        // The frame comes from the world images of the sketch origin and the points (1,0,0) and
        // (0,1,0); for example, if the origin maps to (10,0,0) and (1,0,0) maps to (10,1,0), XAxis
        // becomes (0,1,0).
        var drawing=ModelProfileDiscovery348.DrawingDocument(state);var origin=sketch.TransformPointSketchToWorld(Point3d.Origin);
        var x=sketch.TransformPointSketchToWorld(new Point3d(1,0,0))-origin;var y=sketch.TransformPointSketchToWorld(new Point3d(0,1,0))-origin;
        var plane=new SketchPlaneSpec(new(origin.X,origin.Y,origin.Z),new(x.X,x.Y,x.Z),new(y.X,y.Y,y.Z));
        // The 1e-9 tolerances require unit-length axes with a zero dot product, so a scaled or
        // sheared transform is rejected.
        Need(new[]{origin.X,origin.Y,origin.Z,x.X,x.Y,x.Z,y.X,y.Y,y.Z}.All(double.IsFinite)&&
            Math.Abs(DrawingWorkplane.Dot(plane.XAxis,plane.XAxis)-1)<1e-9&&Math.Abs(DrawingWorkplane.Dot(plane.YAxis,plane.YAxis)-1)<1e-9&&
            Math.Abs(DrawingWorkplane.Dot(plane.XAxis,plane.YAxis))<1e-9,"The native creation frame must be finite and orthonormal.");
        // The bulk read and the per-item getter below both use useTransform:false, so their shapes
        // are compared in the same coordinates.
        var raw=sketch.GetAllItemsGeometry(useTransform:false);
        Need(raw is not null,"The full pre/post native geometry-ID inventory is unavailable.");
        var items=new Dictionary<McObjectId,Item>();
        // The finally block disposes every geometry value from the bulk map, even on failure;
        // Distinct by reference keeps one shared instance from being disposed twice.
        try{
            // The ids pass ModelInventoryBudget.Ids before any per-item work or transaction
            // starts.
            ModelInventoryBudget.Ids(raw.Keys,cancel);
            using var transaction=state.Document.Database.TransactionManager.StartTransaction();
            foreach(var pair in raw){
                cancel();Need(!pair.Key.IsNull&&pair.Value is not null,"A native creation inventory has an empty identity or geometry.");
                // Each item is read twice, from the bulk map and from the single-item getter, and
                // the type and shape must agree.
                var kind=Shape(pair.Value,cancel);using var exact=sketch.GetItemGeometry(pair.Key,useTransform:false);
                Need(exact is not null&&exact.GeometryType==pair.Value.GeometryType&&ModelParameterSnapshot.Equivalent(kind,Shape(exact,cancel)),
                    "Native geometry map and exact WCS item getter disagree during creation observation.");
                // A null resident object is recorded as an absence, not rejected; a non-null one
                // must report the same id.
                var resident=pair.Key.GetObject();
                Need(resident is null||resident.ID==pair.Key,"A native geometry identity resolves a different resident object.");
                // The owning entity comes from DbGeometry.DbEntity or McEntity.DbObject; any other
                // resident type yields null and fails the next check.
                var database=resident is DbGeometry geometryObject?geometryObject.DbEntity:resident is McEntity entity?entity.DbObject:null;
                var residentDocument=database?.Document;Need(resident is null||(database is not null&&residentDocument is not null&&!residentDocument.ID.IsNull),
                    "An existing native input lacks observable resident ownership/metadata.");
                var storage=resident is null?Wire.Element(new{status="actual_global_resident_object_absence"}):
                    ModelSketchLifecycleReader362.Metadata(pair.Key,database!,residentDocument!,state,transaction,cancel,false);
                // Layer name and visibility are recorded only for DbGeometry residents, so a layer
                // change to an existing item counts as a metadata change in CreatedSpline.
                var metadata=Wire.Element(new{resident_native_object_absent=resident is null,type=resident?.GetType().FullName,
                    owner_document_id=residentDocument is null?null:Key(residentDocument.ID),
                    layer=resident is DbGeometry dbEntity?new{name=dbEntity.DbEntity.Layer,visibility=dbEntity.DbEntity.Visibility}:null,storage});
                items.Add(pair.Key,new(pair.Value.GeometryType.ToString(),kind,metadata));
            }
        }finally{foreach(var disposable in raw.Values.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>())disposable.Dispose();}
        // Residents from the active sheet, plus the owner document when it is a different
        // document.
        var residents=ModelProfileDiscovery348.Ids<DbGeometry>(context,cancel).ToHashSet();
        if(owner.ID!=context.ID)residents.UnionWith(ModelProfileDiscovery348.Ids<DbGeometry>(owner,cancel));
        return new(sketch.ID,owner.ID,context.ID,drawing.ID,sketch.HostSolidID,sketch.PlanarEntityID,plane,items,residents);
    }
    internal static McObjectId CreatedSpline(PlanarSketch sketch,Inventory before,Inventory after,NativeSketchPrimitive385 requested,
        McObjectId attempt,Action cancel)
    {
        // Every id and the plane must be identical across both captures; the plane is compared
        // through its JSON form.
        cancel();Need(before.Sketch==after.Sketch&&before.Owner==after.Owner&&before.Context==after.Context&&before.Drawing==after.Drawing&&
            before.Host==after.Host&&before.Support==after.Support&&ModelParameterSnapshot.Equivalent(Wire.Element(before.Plane),Wire.Element(after.Plane)),
            "The native sketch/owner/frame/context changed during one Spline creation.");
        // These are set differences on item ids: before {A,B} and after {A,B,C} give added [C] and
        // removed [].
        var added=after.Items.Keys.Except(before.Items.Keys).ToArray();
        var removed=before.Items.Keys.Except(after.Items.Keys).ToArray();
        // One added and none removed is required, so the after.Items indexer below cannot throw
        // for a prior key.
        Need(added.Length==1&&removed.Length==0,"One native AddGeometry did not produce one unambiguous new geometry identity; no existing object is reidentified.",
            new{operation="native_spline_creation_delta",requested=Key(attempt),added=added.Length,removed=removed.Length,before=before.Items.Count,after=after.Items.Count});
        // Each prior item must keep its kind, shape and metadata unchanged.
        foreach(var old in before.Items){cancel();var item=after.Items[old.Key];Need(old.Value.Kind==item.Kind&&
            ModelParameterSnapshot.Equivalent(old.Value.Geometry,item.Geometry)&&ModelParameterSnapshot.Equivalent(old.Value.Storage,item.Storage),
            "A prior native geometry identity, full shape, owner or metadata changed during Spline creation.");}
        var id=added[0];var current=after.Items[id];
        // The new item must be a NURBS curve that was not already resident, no prior resident may
        // vanish, and the only new resident id allowed is the new item itself.
        Need(current.Kind==EntityGeomType.kNurb.ToString()&&!before.Residents.Contains(id)&&before.Residents.IsSubsetOf(after.Residents)&&
            after.Residents.Except(before.Residents).All(value=>value==id),
            "The new Spline delta identifies a preexisting resident source or changes unrelated resident geometry.");
        // A new item with a resident object must belong to the active sheet document captured as
        // Context.
        Need(current.Storage.GetProperty("resident_native_object_absent").GetBoolean()||
                current.Storage.GetProperty("owner_document_id").GetString()==Key(after.Context),
            "The new resident Spline is outside the actual editor's owning document.");
        // The observed shape must match the full requested primitive in the captured plane.
        Need(NativeSketchCurveGeometry445.Requested(requested,current.Geometry,after.Plane,cancel),
            "The new actual native Spline does not match its full requested WCS definition.");
        // The id must be absent from the returned containing-object set, which the message treats
        // as projections.
        var roles=sketch.GetContainingObjects(false,true,false);
        Need(roles is not null&&!roles.Contains(id),"A newly observed Spline is a projection or its role is unavailable.");
        // Every other PlanarSketch in the same document is checked, and none may already list the
        // new id.
        foreach(var documentId in ModelProfileDiscovery348.Ids<PlanarSketch>(sketch.DbEntity.Document,cancel))
        {
            cancel();
            if(documentId==sketch.ID)continue;
            var peer=documentId.GetObjectOfType<PlanarSketch>();
            Need(peer is not null&&peer.ID==documentId&&peer.DbEntity.Document?.ID==after.Owner,"A new Spline's peer ownership inventory is unavailable.");
            var inventory=peer.GetAllItemsGeometry(useTransform:false);
            Need(inventory is not null,"A new Spline's peer geometry inventory is unavailable.");
            try{Need(!inventory.ContainsKey(id),"The new sketch item is already shared by another actual native sketch.");}
            finally{foreach(var disposable in inventory.Values.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>())disposable.Dispose();}
        }
        return id;
    }
    /// <summary>
    /// Counts the items of each GS marker, ignoring -1; for markers 5, 5 and 7 the result is {5:2,
    /// 7:1}, and only 7 can later serve as a unique witness.
    /// </summary>
    private static Dictionary<long,int> MarkerCounts(PlanarSketch sketch,Action cancel)
    {
        cancel();
        var inventory=sketch.GetAllItemsGeometry(useTransform:false);
        Need(inventory is not null,"The actual native marker inventory is unavailable.");
        try{return inventory.Values.Where(value=>value is not null&&value.GSMarker!=-1).GroupBy(value=>(long)value.GSMarker)
            .ToDictionary(group=>group.Key,group=>group.Count());}
        finally{foreach(var disposable in inventory.Values.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>())disposable.Dispose();}
    }
    /// <summary>
    /// Every requested retained relation id must still exist in the complete native inventory
    /// before the typed capture runs on just those relations.
    /// </summary>
    internal static NativeSketchRelations410.Baseline CapturePriorBaseline(Constraints2D manager,NativeSketchMembers385.Snapshot inputs,
        IReadOnlySet<string> actualRetainedIds,Action cancel)
    {
        cancel();var complete=NativeSketchInventory.CompleteIds(manager,cancel,inputs.Sketch);
        Need(complete is not null,"The actual retained baseline relation inventory is unavailable.");
        ModelInventoryBudget.Ids(complete,cancel);
        var retained=complete.Where(id=>actualRetainedIds.Contains(Key(id))).ToArray();
        // The count check combined with the case-insensitive set equality rejects a missing id as
        // well as duplicate or case-only collisions.
        Need(retained.Length==actualRetainedIds.Count&&retained.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(actualRetainedIds),"A retained baseline relation disappeared before its typed native helper capture.");
        return NativeSketchRelations410.Capture(manager,inputs,cancel,retained);
    }
    /// <summary>
    /// Must run before the editor closes, because ResolveExit needs markers observed while the
    /// sketch was still active.
    /// </summary>
    internal static ExitWitness CaptureExit(NativeSketchMembers385.Snapshot inputs,JsonElement? priorBaselineRelations,Action cancel)
    {
        var sketch=inputs.Sketch;
        Need(sketch.IsInEditMode&&Service.GetActiveEditSketchID()==sketch.ID&&
            McDocumentsManager.GetActiveSheet()?.ID.ToString()==inputs.Stored.GetProperty("member_context_document_id").GetString(),
            "Initialization exit witnesses may only be captured in their exact current editor.");
        var markers=MarkerCounts(sketch,cancel);var items=new List<NativeSketchCorrespondence410.Item>();
        // Only owned, non-reference, whole-object Spline members are witnessed; every other member
        // is expected to keep its id.
        foreach(var member in inputs.Members.Where(member=>member.Owned&&!member.ReferenceOnly&&
            member.Segment is null&&member.Id==member.ObjectId&&member.NativeType=="kSpline"))
        {
            cancel();using var current=sketch.GetItemGeometry(member.Id,useTransform:false);
            // Each such Spline must still be a NURBS item and a verified member, otherwise the
            // capture fails.
            Need(current is not null&&current.GeometryType==EntityGeomType.kNurb&&NativeSketchMembership445.Member(sketch,member.Id,current,cancel),
                "An initialization Spline lost its actual native membership before editor exit.");
            var marker=current.GSMarker;
            // A marker is recorded only when it is unique and reverse-resolves to this member;
            // otherwise the Spline is silently left unwitnessed, and ResolveExit fails only if its
            // id later changes.
            if(marker!=-1&&markers.TryGetValue(marker,out var count)&&count==1&&
                sketch.GetSketchEntityByGsMarker(marker)==member.Id)
                items.Add(new(member.Id,marker,member.NativeType,false,null));
        }
        NativeSketchCorrespondence410.Markers? markerWitness=null;
        var variables=new Dictionary<McObjectId,JsonElement>();
        if(priorBaselineRelations is{} relations)
        {
            NativeSketchRelations410.Capture(relations,inputs,cancel);
            // The correspondence witness starts with the retained baseline relations, the marker
            // items and a fixed mapping note.
            markerWitness=new(inputs,items.ToArray(),relations,null,
                Wire.Element(new{mapping="fresh_initialization_exit; retained_prior_baseline_only; no_invented_optional_origin_alias"}),Array.Empty<NativeSketchDimensionPresentation414.Witness>(),null);
            // Each distinct variable id named by a constraint row must match exactly one helper,
            // because Single throws on zero or several matches.
            foreach(var variable in relations.GetProperty("constraints").EnumerateArray()
                .Where(row=>row.GetProperty("variable").ValueKind==JsonValueKind.String)
                .Select(row=>row.GetProperty("variable").GetString()!).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                cancel();var id=inputs.Helpers.Single(value=>Key(value).Equals(variable,StringComparison.OrdinalIgnoreCase));
                variables.Add(id,NativeSketchCorrespondence410.OwnerVariable(inputs,id,cancel));
            }
        }
        return new(inputs,items.ToArray(),markerWitness,variables);
    }
    /// <summary>
    /// Proves that a newly created dimensional relation drives exactly one user-document variable,
    /// hosted by this sketch and holding the requested literal value.
    /// </summary>
    internal static void VerifyNewDriver(Constraints2D manager,McObjectId relation,ConstraintInfo info,NativeSketchMembers385.Snapshot inputs,
        SketchConstraintSpec requested,Action cancel)
    {
        cancel();
        // The relation's parameter id must equal the info's VarId, and its current value must be
        // near the requested value.
        Need(requested.Value is not null&&info.IsDimensional&&!info.VarId.IsNull&&manager.GetConstraintParamId(relation)==info.VarId&&
            ModelParameterSnapshot.Near(manager.GetConstraintParamValue(relation),requested.Value.Value),
            "The new persistent dimension has no actual requested native control value/binding.");
        NativeSketchDimensionBinding411.Prove(manager,relation,info,inputs,cancel);
        var complete=NativeSketchInventory.CompleteIds(manager,cancel,inputs.Sketch);
        Need(complete is not null,"The new dimensional relation inventory is unavailable.");
        // Every relation in the complete inventory is scanned, and exactly one may use this VarId.
        var bound=0;foreach(var id in complete){cancel();using var currentInfo=manager.GetConstraintInfo(id);
            Need(currentInfo is not null,"A current native relation is unavailable while proving its new driver.");if(currentInfo!.VarId==info.VarId)bound++;}
        Need(bound==1,"A newly created dimension variable does not bind one unique actual relation.");
        var document=inputs.Sketch.DbEntity.Document;
        using var variables=document.GetDocumentVariablesManager(Constraint2dNetType.kUserDocument);
        Need(variables is not null&&variables.DocumentId==document.ID&&variables.ConstraintsNetworkType==Constraint2dNetType.kUserDocument,
            "The new dimension's actual owner MCS variable manager is unavailable.");
        var all=variables.GetAllVariables();
        Need(all is not null&&all.Count(id=>id==info.VarId)==1,"The new dimension variable is not unique in its actual owning MCS network.");
        var metadata=variables.GetVariableInfo(info.VarId);
        Need(metadata is not null,"The new persistent dimensional variable metadata is unavailable.");
        // The variable type's text is split on commas into tokens; a Reference token gets its own
        // error code, and any other set besides Dim2DConstraint alone is rejected.
        var tokens=metadata!.Type.ToString().Split(',',StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        if(tokens.Contains("Reference"))throw new DomainException("REFERENCE_DIMENSION_READ_ONLY",
            "The native solver created a reference measurement rather than the requested driving dimension.",false);
        // The variable must be angular exactly when the requested kind is "angle".
        Need(tokens.SetEquals(new[]{"Dim2DConstraint"})&&variables.GetVariableHostObjectId(info.VarId)==inputs.Sketch.ID&&
            variables.IsAngularValue(info.VarId)==(requested.Kind=="angle"),
            "The new dimension has an unsupported type/unit or a different actual native sketch host.");
        // Both the evaluated value and the expression text must be near the request; for example,
        // an expression "25" passes for 25 under invariant culture, but a formula expression fails
        // TryParse.
        Need(variables.GetVariableValue(info.VarId,out var value)&&double.IsFinite(value)&&ModelParameterSnapshot.Near(value,requested.Value.Value)&&
            double.TryParse(metadata.Expression,System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,out var expression)&&ModelParameterSnapshot.Near(expression,requested.Value.Value),
            "The new persistent dimensional variable does not evaluate to its requested literal control.");
    }
    /// <summary>
    /// Runs after the editor has closed and maps witnessed ids to current ones, using relations
    /// when the witness holds them and a geometry-only member bijection otherwise.
    /// </summary>
    internal static NativeSketchCorrespondence410.Mapping ResolveExit(ExitWitness witness,NativeSketchMembers385.Snapshot current,
        JsonElement? relations,Action cancel,Constraints2D? manager=null)
    {
        var inputs=witness.Inputs;
        Need(!current.Sketch.IsInEditMode&&inputs.Sketch.ID==current.Sketch.ID&&
            inputs.Stored.GetProperty("owner_document_id").GetString()==current.Stored.GetProperty("owner_document_id").GetString()&&
            ModelParameterSnapshot.Equivalent(Wire.Element(inputs.Plane),Wire.Element(current.Plane)),
            "Initialization editor exit changed its selected native sketch, owner or frame.");
        // A member counts as changed when no current member shares its Id, ObjectId and Segment.
        var changed=inputs.Members.Where(member=>!current.Members.Any(actual=>actual.Id==member.Id&&
            actual.ObjectId==member.ObjectId&&actual.Segment==member.Segment)).ToArray();
        // Marker counts are fetched only when some member changed.
        var markers=changed.Length>0?MarkerCounts(current.Sketch,cancel):new Dictionary<long,int>();
        var items=new List<NativeSketchCorrespondence410.Item>();
        foreach(var member in changed)
        {
            // Only the Spline kind that CaptureExit witnessed may change id.
            cancel();Need(member.Owned&&!member.ReferenceOnly&&member.NativeType=="kSpline"&&member.Id==member.ObjectId&&
                member.Segment is null,"A non-Spline or immutable input changed identity during initialization exit.");
            // A changed Spline needs exactly one witness, and its marker must still be unique
            // after exit.
            var marker=witness.Markers.Where(item=>item.Original==member.Id).ToArray();
            Need(marker.Length==1&&markers.TryGetValue(marker[0].Marker,out var count)&&count==1,
                "A changed Spline identity has no unique observed native GS marker; no geometric or ordinal alias is inferred.");
            items.Add(marker[0]);
        }
        if(witness.Relations is not null){
            Need(relations is not null,"A complete pre-exit relation inventory cannot be replaced by an unavailable post-exit network.");
            // The witness items are replaced by the markers of the changed members only before
            // resolving against the post-exit relations.
            var mapping=NativeSketchCorrespondence410.Resolve(witness.Relations with{Items=items.ToArray()},current,relations.Value,
                cancel,"initialization_after_exit",preserveGeometry:true,observedManager:manager);
            // Each recorded variable is re-read through the mapped id and must equal its pre-exit
            // record after identity translation.
            foreach(var variable in witness.Variables){
                cancel();var expected=NativeSketchCorrespondence410.OwnerVariable(current,mapping.Map(variable.Key),cancel);
                Need(ModelParameterSnapshot.Equivalent(NativeSketchCorrespondence410.Identities(variable.Value,mapping,cancel),expected),
                    "Initialization exit changed a native dimension variable's owner, host, type, name, expression or evaluated value.");
            }
            return mapping;
        }
        // Geometry-only path: objects maps old ids to current ids, and matched makes the mapping
        // injective.
        var objects=new Dictionary<McObjectId,McObjectId>();var matched=new HashSet<McObjectId>();
        foreach(var member in inputs.Members)
        {
            cancel();
            var marker=items.SingleOrDefault(item=>item.Original==member.ObjectId);
            // An unchanged member keeps its object id, and a changed one is located by its
            // witnessed GS marker.
            var target=marker is null?member.ObjectId:current.Sketch.GetSketchEntityByGsMarker(marker.Marker);
            var matches=current.Members.Where(actual=>actual.ObjectId==target&&actual.Segment==member.Segment&&
                actual.NativeType==member.NativeType&&actual.Owned==member.Owned&&actual.ReferenceOnly==member.ReferenceOnly).ToArray();
            // matched.Add returns false when a current member was already claimed, so two inputs
            // cannot map to one output; curves must also be the same.
            Need(!target.IsNull&&matches.Length==1&&matched.Add(matches[0].Id)&&DrawingProfileGeometry.Same(member.Curve,matches[0].Curve),
                "Geometry-only initialization exit lost its exact native identity/role or full curve geometry.");
            if(marker is not null)
            {
                // The marker target must reverse-resolve to an item that carries the same marker
                // and is a verified member.
                using var exact=current.Sketch.GetItemGeometry(target,useTransform:false);
                Need(exact is not null&&exact.GSMarker==marker.Marker&&NativeSketchMembership445.Member(current.Sketch,target,exact,cancel),
                    "The initialization exit marker lacks its exact native reverse item.");
            }
            // Both the member id and its object id are mapped, since callers may hold either.
            objects[member.Id]=matches[0].Id;
            objects[member.ObjectId]=target;
        }
        // Equal counts plus set equality on matched ids make the mapping a full bijection.
        Need(inputs.Members.Length==current.Members.Length&&matched.SetEquals(current.Members.Select(member=>member.Id)),
            "Geometry-only initialization exit is not a complete native member bijection.");
        // Without a relation network, every construction point must keep its id and geometry.
        foreach(var point in inputs.Construction)Need(current.Construction.Any(actual=>actual.Id==point.Id&&
            ModelParameterSnapshot.Equivalent(point.Geometry,actual.Geometry)),"A construction point changed without a witnessed relation network.");
        // The three trailing nulls mark that this mapping makes no relation-preservation claim.
        return new(objects,Wire.Element(new{
            mapping="geometry_only_initialization_after_exit",
            identity="same_exact_native_ID_or_unique_observed_GS_marker; no_relation_preservation_claim"}),null,null,null);
    }
}
