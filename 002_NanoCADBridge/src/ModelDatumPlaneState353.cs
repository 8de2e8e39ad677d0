/*
 * Reads a native work plane and its owning solid into JSON snapshots, then checks later snapshots
 * against a request or against an earlier snapshot. CapturePart validates the selected part's
 * current B-rep and records its parameters, style and view followers. Capture checks that the
 * plane frame is orthonormal and records its definition bindings, driver variable, dependencies
 * and on-screen representation, then hashes the full design into a revision token. VerifyFixed
 * compares a newly created fixed plane with its request. MirrorAffinity and VerifyMirror compare
 * before and after snapshots taken around a feature that reuses the plane: geometry within
 * tolerance, everything else exactly, and new consumers only when the feature explains them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.Colors;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class ModelDatumPlaneState353
{
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call,
    /// which is why later code can dereference values checked here.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool value, string code, string message)
    { if(!value) throw new DomainException(code,message); }
    /// <summary>
    /// Every identifier written into the JSON is built here, so string comparisons across snapshots
    /// depend on ToString staying stable for one id.
    /// </summary>
    internal static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// A null id becomes JSON null rather than a key string.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull?null:Key(id);
    /// <summary>
    /// Compares serialized text, so the same values written with a different property order count
    /// as different.
    /// </summary>
    private static bool Exact(JsonElement a,JsonElement b)=>a.GetRawText()==b.GetRawText();
    /// <summary>
    /// Absolute tolerance of 1e-8 with no relative scaling. For example, (1.000000005, 1) passes
    /// and (1.00000002, 1) fails. NaN or an infinity on either side always fails, even against
    /// itself.
    /// </summary>
    internal static bool Requested(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-8;
    /// <summary>
    /// Rejects NaN or an infinity in native geometry before it reaches the JSON.
    /// </summary>
    private static double N(double value)=> double.IsFinite(value)?value:throw new DomainException("INVALID_GEOMETRY","Native datum geometry is nonfinite.");
    private static double[] P(Point3d value)=>new[]{N(value.X),N(value.Y),N(value.Z)};
    private static double[] V(Vector3d value)=>new[]{N(value.X),N(value.Y),N(value.Z)};
    /// <summary>
    /// Produces a deterministic id list so snapshots taken at different times can be compared
    /// element by element.
    /// </summary>
    private static string[] Sorted(IEnumerable<McObjectId> values, Action cancel)
    {
        // A null inventory is a domain error here, not a NullReferenceException.
        Need(values!=null,"DEPENDENCY_INVENTORY_UNAVAILABLE","The native datum dependency inventory is unavailable.");
        // The budget check runs before projection, so an oversized inventory fails before any
        // strings are built.
        ModelInventoryBudget.Ids(values,cancel);
        // Duplicates differing only in letter case collapse to one entry. The ordinal ignore-case
        // sort gives the same order regardless of enumeration order, and cancel is polled once per
        // id.
        return values.Select(id=>{cancel();return Key(id);}).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static WorkPlane Resolve(string planeId, McDocument document, Action cancel)=> ModelNativeObjectResolver415.Plane(planeId,document,cancel);
    /// <summary>
    /// The current representation must be an exact Solid3d, not a subclass, owned by the container
    /// returned by ModelFeatureReorderState345.Model, and nonempty. The parameter snapshot is keyed
    /// by that representation's normalized handle.
    /// </summary>
    internal static Part CapturePart(Mc3dSolid body, ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        McDocument ownDrawing=ModelFeatureReorderState345.Scope(state,tx),owner=ModelProfileDiscovery348.OwnerDocument(body,state);
        ObjectId rep=ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel);
        Solid3d? externalRep=tx.GetObject(rep,OpenMode.ForRead) as Solid3d;
        Need(externalRep!=null&&externalRep.GetType()==typeof(Solid3d)&&externalRep.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx)&&!externalRep.IsNull,"OUT_OF_SCOPE","Select a nonempty exact current top-level native part.");
        McObjectId[] contents=ModelInventoryBudget.History(body,cancel).ToArray();
        ModelViewFollowers.Snapshot views=ModelViewFollowers.Resolve(body,contents,cancel,true);
        JsonElement parameters=ModelParameterSnapshot.Capture(new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,Validation.NormalizeHandle(rep.Handle.ToString()),"","",0),state,cancel);
        ModelParameterSnapshot.Healthy(parameters);
        var warnings=new List<string>();
        cancel();
        // When B-rep validation is not implemented, the capture continues with a warning and valid
        // left null. Only an explicit false result rejects the part.
        using(var solid=new Brep(externalRep))
        {
            Need(!solid.IsNull,"INVALID_GEOMETRY","The selected part has no native B-rep.");
            bool? valid;
            try{valid=solid.CheckEntity();}
            catch(Teigha.Runtime.Exception ex) when(ex.ErrorStatus.ToString()=="NotImplemented"||ex.ErrorStatus.ToString()=="NotImplementedYet"){valid=null;warnings.Add("NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.");}
            Need(valid!=false,"INVALID_GEOMETRY","Native B-rep validation reports an invalid selected part.");
        }
        cancel();
        JsonElement style=Wire.Element(new
        {
            layerId=externalRep.LayerId.Handle.ToString(),
            linetypeId=externalRep.LinetypeId.Handle.ToString(),
            properties=EntityAdapter.StoredProperties(externalRep)});
        JsonElement style352=CadNativeStyleIdentityMetadata352.Metadata(externalRep,state.Document.Database,tx,cancel);
        // Style and parameter JSON are counted against the inventory budget together, before the
        // record is built.
        new ModelInventoryBudget(cancel).Add(new{parameters,style,style352});
        // The Part parameters are positional: style352 fills Metadata and style fills Display, so
        // swapping the argument order would silently exchange them.
        return new(body,rep,Key(ownDrawing.ID),Key(owner.ID),contents,parameters,style352,style,ModelFeatureReorderState345.Inventory(state,tx,cancel),views,warnings.ToArray());
    }
    internal static Snapshot Capture(WorkPlane plane, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel)
    {
        McDocument drawing=ModelProfileDiscovery348.DrawingDocument(state),owner=ModelProfileDiscovery348.OwnerDocument(body,state);
        // Re-resolving the plane through the owning document, then requiring the same ID, ensures
        // the plane belongs to that document and not only to the drawing.
        Need(Resolve(Key(plane.ID),owner,cancel).ID==plane.ID,"DATUM_DOCUMENT_MISMATCH","Native datum identity changed.");
        bool history=ModelInventoryBudget.History(body,cancel).Contains(plane.ID);
        using Plane3d physical=plane.Position;
        Point3d origin=physical.Origin;
        Vector3d u=physical.DirU,v=physical.DirV,w=physical.Normal;
        double[] originWcs=P(origin),uWcs=V(u),vWcs=V(v),normal=V(w),declared=V(plane.Normal);
        // u × v, used to require a right-handed frame whose normal matches.
        double[] cross={uWcs[1]*vWcs[2]-uWcs[2]*vWcs[1],uWcs[2]*vWcs[0]-uWcs[0]*vWcs[2],uWcs[0]*vWcs[1]-uWcs[1]*vWcs[0]};
        // Each test uses the 1e-8 tolerance: unit length for normal, u and v, pairwise
        // orthogonality, u × v equal to the normal, and the normal equal to the plane's declared
        // Normal. A left-handed frame with v negated fails the cross-product test.
        Need(Requested(Dot(normal,normal),1)&&Requested(Dot(uWcs,uWcs),1)&&Requested(Dot(vWcs,vWcs),1)&&Requested(Dot(uWcs,vWcs),0)&&Requested(Dot(normal,uWcs),0)&&Requested(Dot(normal,vWcs),0)&&cross.Zip(normal).All(pair=>Requested(pair.First,pair.Second))&&normal.Zip(declared).All(pair=>Requested(pair.First,pair.Second)),"INVALID_GEOMETRY","The native datum does not expose a finite coherent oriented orthonormal plane.");
        // Signed distance along the oriented normal. With origin (0,0,5), normal (0,0,1) gives 5,
        // while the flipped normal (0,0,-1) gives -5.
        double offset=Dot(originWcs,normal);
        ModelInventoryBudget budget=new ModelInventoryBudget(cancel);
        JsonElement? driver=null; double? definition=null; McObjectId driverId=plane.ParamVarID; List<object> subentities=new();
        // Fixed planes (wplDFinn) have no definition bindings to record.
        if(plane.DefinitionType!=WPLDefinitionType.wplDFinn)
        {
            List<McGeomParam>? bindings=plane.GetDefinitionParams();
            Need(bindings!=null,"DATUM_DEFINITION_UNAVAILABLE","Native plane definition parameters are unavailable.");
            foreach(var binding in bindings!)
            {
                cancel();
                Need(binding!=null,"DATUM_DEFINITION_UNAVAILABLE","A native datum definition binding is unavailable.");
                // A nonfinite binding Param is stored as null rather than rejected, unlike the
                // plane geometry.
                string? id=Id(binding.ID);bool nil=binding.IsNull;int marker=binding.GSMarker;long data=binding.Data;double? parameter=double.IsFinite(binding.Param)?binding.Param:null;
                var row=new{objectId=id,isNull=nil,gsMarker=marker,data,parameter};
                budget.Add(row);subentities.Add(row);
            }
        }
        // Only offset-angle and offset-distance planes carry a scalar definition value. Other
        // kinds leave it null.
        switch(plane.DefinitionType)
        {case WPLDefinitionType.wplDOffsetAngle:case WPLDefinitionType.wplDOffsetDist:definition=N(plane.ParamVal);break;}
        if(!driverId.IsNull)
        {
            using DocumentVariablesManager? manager=owner.GetDocumentVariablesManager(Constraint2dNetType.c2dntDynamic);
            DocumentVariableInfo? info=manager?.GetVariableInfo(driverId);
            // The variable must exist in the dynamic constraint manager and be hosted by this very
            // plane, not merely referenced by it.
            Need(manager!=null&&info!=null&&manager.GetVariableHostObjectId(driverId)==plane.ID,"MODEL_DRIVER_CHANGED","The plane's actual owning MCS driver is unavailable or belongs to another object.");
            // A missing value is allowed and recorded with hasValue false. A present value must be
            // finite.
            bool hasValue=manager!.GetVariableValue(driverId,out double value);Need(!hasValue||double.IsFinite(value),"INVALID_GEOMETRY","Native datum driver value is nonfinite.");
            driver=Wire.Element(new{objectId=Key(driverId),name=info!.Name,expression=info.Expression,type=info.Type.ToString(),value=hasValue?value:(double?)null,hasValue,offsetPlane=Key(plane.ID),dependentVariables=Sorted(manager.GetDependentOnVariables(driverId),cancel),downstream_objects=Sorted(manager.GetDependentOn3dObjects(driverId),cancel),
                bridgeSemantics=plane.DefinitionType==WPLDefinitionType.wplDOffsetDist?"native_offset_parameter_not_assumed_equal_geometric_offset":"native_angular_units_unverified"});
        }
        // All three lists come out sorted and deduplicated so the mirror checks can compare them
        // directly.
        string[] dependsOn=Sorted(plane.GetDependsOn(false,false),cancel),dependents=Sorted(plane.GetDependent(),cancel),allDependents=Sorted(plane.GetAllDependent(false),cancel);
        List<Mc3dConstraint>? attached=plane.GetAttached3dConstraints();Need(attached!=null,"DATUM_DEFINITION_UNAVAILABLE","Native datum attached constraints are unavailable.");
        // Attached constraint ids are sorted but not deduplicated, unlike the Sorted lists.
        string[] attachedIds=attached!.Select(item=>{cancel();Need(item!=null,"DATUM_DEFINITION_UNAVAILABLE","A native datum attached constraint is unavailable.");return Key(item!.ID);}).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
        // Scans the drawing inventory for entities whose handle maps back to this plane in the
        // drawing document. That yields zero or one on-screen representation.
        ObjectId[] reachable=ModelFeatureReorderState345.Inventory(state,tx,cancel).Where(id=>{cancel();return tx.GetObject(id,OpenMode.ForRead) is Entity&&McObjectId.FromHandle(id.Handle.Value,drawing.ID)==plane.ID;}).ToArray();
        Need(reachable.Length<=1,"OBJECT_IDENTITY_MISMATCH","The datum has multiple current top-level native representations.");
        ObjectId? representation=reachable.Length==1?reachable[0]:null;
        JsonElement? display=null;
        // The display JSON holds the representation's handle, stored properties and style identity
        // metadata. VerifyMirror compares it exactly.
        if(representation is ObjectId shown){Entity entity=(Entity)tx.GetObject(shown,OpenMode.ForRead);display=Wire.Element(new{handle=Validation.NormalizeHandle(entity.Handle.ToString()),properties=EntityAdapter.StoredProperties(entity),metadata=CadNativeStyleIdentityMetadata352.Metadata(entity,state.Document.Database,tx,cancel)});}
        JsonElement metadata=Wire.Element(new{origin_wcs=originWcs,u_wcs=uWcs,v_wcs=vWcs,normal_wcs=normal,oriented_plane_offset=offset});
        var relation=ModelFaceDatumPlaneState356.Relation(plane,body,cancel);
        JsonElement parameterArray=Wire.Element(subentities);
        string kind=plane.DefinitionType.ToString();
        JsonElement semanticJson=Wire.Element(new{name=plane.Name,kind,normal,oriented_plane_offset=offset,parameter=definition,driverId=Id(driverId),driver,objectParameters=parameterArray,constraint_ids=attachedIds});
        JsonElement design=Wire.Element(new{planeId=Key(plane.ID),
            hostObjectId=Key(owner.ID),
            physicalPlane=semanticJson,
            planeWcs=metadata,
            hostSolidId=Id(plane.HostSolidID),beforeObjectId=Id(plane.OrderObjBefore),status=plane.Status.ToString(),
            suppressed=plane.IsSuppressed,beyondEndOfPart=plane.IsBeyondEndOfPart,
            upstream=dependsOn,direct=dependents,downstream=allDependents,representation=display,relation});
        // The design is counted against the budget before it is hashed.
        budget.Add(design);
        // Hex SHA-256 of the serialized design becomes the revision token, so any change in the
        // recorded design, including dependency lists or display metadata, changes the token.
        string token=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(design,Wire.Json)));
        string name=plane.Name,doc=Key(owner.ID),revision=token,semantic=kind;
        ModelDatumPlaneRead353 read=new(Key(plane.ID),name,doc,revision,semantic,metadata,definition,Id(driverId),driver,parameterArray,Id(plane.HostSolidID),history,Id(plane.OrderObjBefore),plane.Status.ToString(),plane.IsSuppressed,plane.IsBeyondEndOfPart,dependsOn,dependents,allDependents,display,
            "oriented_native_physical_plane; native_origin_U_V_are_observed_representation; no_persistent_frame_axis_or_source_subentity_identity_claim",relation);
        // Stored receives the full design, while Design receives only semanticJson. VerifyMirror
        // reads normal and oriented_plane_offset from Design for that reason.
        return new(plane,owner,Key(drawing.ID),body.ID,read,design,semanticJson,token,representation);
    }
    internal static void MirrorAffinity(Snapshot datum,Mc3dSolid body)
    {
        ModelFaceDatumPlaneState356.MirrorScope(datum,body);
        Need(datum.Read.status=="Ok"&&!datum.Read.suppressed,"MODEL_STATE_UNAVAILABLE","The selected native datum must be healthy and active.");
        // && binds tighter than ||. A plane with no host passes, and a hosted plane must be hosted
        // by this body, be in its contents, and not lie beyond the end of the part.
        Need(datum.Plane.HostSolidID.IsNull||datum.Plane.HostSolidID==body.ID&&datum.Read.in_selected_body_contents&&!datum.Read.beyond_end_of_part,"DATUM_HOST_MISMATCH","Use native document construction or actual active datum affinity to this selected body; another part's host is not reassigned.");
    }
    internal static void VerifyFixed(Snapshot actual,ModelDatumPlaneCreate353 edit)
    {
        // A fixed plane must have the requested name, fixed definition type, Ok status, no
        // suppression and no driver variable.
        Need(actual.Read.name==edit.Name&&actual.Plane.DefinitionType==WPLDefinitionType.wplDFinn&&actual.Read.status=="Ok"&&!actual.Read.suppressed&&actual.Plane.ParamVarID.IsNull,"NATIVE_DATUM_MISMATCH","The new native plane name/fixed definition/health differs from the request.");
        Point3 normal=DrawingWorkplane.Normal(edit.Plane);
        // The stored normal must match the requested normal within tolerance. The stored offset
        // must equal the requested origin dotted with that normal, so a request with the opposite
        // normal fails even when it describes the same unoriented plane.
        Need(actual.Read.plane_wcs.GetProperty("normal_wcs").EnumerateArray().Select(item=>item.GetDouble()).ToArray() is var stored && new[]{normal.X,normal.Y,normal.Z}.Zip(stored).All(pair=>Requested(pair.First,pair.Second)) && Requested(actual.Read.plane_wcs.GetProperty("oriented_plane_offset").GetDouble(),DrawingWorkplane.Dot(edit.Plane.Origin,normal)),"NATIVE_DATUM_MISMATCH","The fixed native datum's actual oriented physical plane differs from the requested location/normal.");
    }
    /// <summary>
    /// The before and after snapshots must come from Capture for the same plane and body around the
    /// creation of the feature.
    /// </summary>
    internal static void VerifyMirror(Snapshot before,Snapshot after,McObjectId feature,Action cancel)
    {
        Need(before.Plane.ID==after.Plane.ID&&before.Document.ID==after.Document.ID&&before.DrawingDocument==after.DrawingDocument&&before.Body==after.Body,"DATUM_DOCUMENT_MISMATCH","The retained mirror datum identity/document changed.");
        MirrorAffinity(after,after.Body.GetObjectOfType<Mc3dSolid>());
        var item=feature.GetObjectOfType<HistoryItem>();Need(item!=null&&item.HostSolidID==after.Body&&item.GetDependsOn(false,false)?.Contains(after.Plane.ID)==true,"DATUM_DEPENDENCY_CHANGED","The actual mirror feature does not retain this native plane ID.");
        // The feature itself plus everything that depends on it. These are the only ids allowed to
        // appear as new consumers.
        var featureDependents=Sorted(item.GetAllDependent(false),cancel).Append(Key(feature)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Parsing into JsonObject copies lets keys be removed without changing the snapshots.
        // Property order is kept, so the later exact comparison stays meaningful.
        JsonObject beforeDesign=JsonNode.Parse(before.Design.GetRawText())!.AsObject(),afterDesign=JsonNode.Parse(after.Design.GetRawText())!.AsObject();
        // Geometry is compared within tolerance and then removed, so floating-point noise does not
        // fail the exact comparison that follows.
        Need(Requested(before.Design.GetProperty("oriented_plane_offset").GetDouble(),after.Design.GetProperty("oriented_plane_offset").GetDouble())&&before.Design.GetProperty("normal").EnumerateArray().Zip(after.Design.GetProperty("normal").EnumerateArray()).All(pair=>Requested(pair.First.GetDouble(),pair.Second.GetDouble())),"DATUM_DEFINITION_CHANGED","Native mirror reuse moved its retained physical plane.");
        beforeDesign.Remove("normal");afterDesign.Remove("normal");
        beforeDesign.Remove("oriented_plane_offset");afterDesign.Remove("oriented_plane_offset");
        // The driver's downstream list may only grow, and only by ids explained by the feature. It
        // is then removed so the remaining driver fields must match exactly.
        if(beforeDesign["driver"] is JsonObject beforeDriver&&afterDesign["driver"] is JsonObject afterDriver){var beforeDownstream=beforeDriver["downstream_objects"]!.AsArray().Select(item=>item!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);var afterDownstream=afterDriver["downstream_objects"]!.AsArray().Select(item=>item!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);Need(beforeDownstream.IsSubsetOf(afterDownstream)&&afterDownstream.Except(beforeDownstream,StringComparer.OrdinalIgnoreCase).All(featureDependents.Contains),"MODEL_DRIVER_CHANGED","Native datum reuse lost or acquired an unrelated owning driver consumer.");beforeDriver.Remove("downstream_objects");afterDriver.Remove("downstream_objects");}
        Need(Exact(Wire.Element(beforeDesign),Wire.Element(afterDesign)),"DATUM_DEFINITION_CHANGED","Native mirror reuse changed its retained name/definition/source/driver/constraint state.");
        // A change of predecessor is accepted only when a previously unhosted plane became hosted
        // by this body and the new predecessor is in the body's history.
        if(before.Read.native_order_before_id!=after.Read.native_order_before_id)Need(before.Read.host_solid_id is null&&after.Plane.HostSolidID==after.Body&&after.Read.in_selected_body_contents&&after.Read.native_order_before_id!=null&&ModelInventoryBudget.History(after.Body.GetObjectOfType<Mc3dSolid>(),cancel).Any(id=>Key(id).Equals(after.Read.native_order_before_id,StringComparison.OrdinalIgnoreCase)),"DATUM_ORDER_CHANGED","Only actual document-datum acquisition into the selected native body can add its verified part predecessor.");
        // The order predecessor is dropped from both lists because it may change legitimately
        // under the rule above.
        string[] beforeSourceIds=before.Read.dependency_ids.Where(id=>!id.Equals(before.Read.native_order_before_id,StringComparison.OrdinalIgnoreCase)).ToArray(),afterSourceIds=after.Read.dependency_ids.Where(id=>!id.Equals(after.Read.native_order_before_id,StringComparison.OrdinalIgnoreCase)).ToArray();
        Need(beforeSourceIds.SequenceEqual(afterSourceIds,StringComparer.OrdinalIgnoreCase),"DATUM_DEPENDENCY_CHANGED","Native plane reuse changed an explicit non-order source dependency.");
        // Every earlier consumer must remain, and the feature must appear among the direct
        // consumers.
        Need(before.Read.direct_consumer_ids.All(id=>after.Read.direct_consumer_ids.Contains(id,StringComparer.OrdinalIgnoreCase))&&before.Read.downstream_consumer_ids.All(id=>after.Read.downstream_consumer_ids.Contains(id,StringComparer.OrdinalIgnoreCase))&&after.Read.direct_consumer_ids.Contains(Key(feature),StringComparer.OrdinalIgnoreCase),"DATUM_DEPENDENCY_CHANGED","Native mirror reuse lost prior datum consumers or lacks its exact new feature relationship.");
        Need(after.Read.direct_consumer_ids.Except(before.Read.direct_consumer_ids,StringComparer.OrdinalIgnoreCase).All(featureDependents.Contains)&&after.Read.downstream_consumer_ids.Except(before.Read.downstream_consumer_ids,StringComparer.OrdinalIgnoreCase).All(featureDependents.Contains),"DATUM_DEPENDENCY_CHANGED","Native datum reuse acquired an unrelated consumer.");
        // Both representations present must match exactly. A representation that appears only
        // afterwards is accepted, while one that disappears is rejected.
        if(before.Read.representation is JsonElement a&&after.Read.representation is JsonElement b)Need(Exact(a,b),"DATUM_METADATA_CHANGED","Reusing a retained represented plane changed its display/readable owned metadata.");
        else Need(before.Read.representation is null,"DATUM_METADATA_CHANGED","The retained datum representation disappeared.");
    }
    /// <summary>
    /// Zip stops at the shorter array. For example, (1,2,3)·(4,5,6) = 4 + 10 + 18 = 32.
    /// </summary>
    internal static double Dot(double[] a,double[] b)=>a.Zip(b).Sum(pair=>pair.First*pair.Second);
    /// <summary>
    /// DrawingDocument is the drawing key string, Document is the owning document, Stored is the
    /// full design and Design is the physical-plane subset.
    /// </summary>
    internal sealed record Snapshot(WorkPlane Plane, McDocument Document, string DrawingDocument, McObjectId Body, ModelDatumPlaneRead353 Read, JsonElement Stored, JsonElement Design, string Token, ObjectId? Representation);
    /// <summary>
    /// Body and current representation of a validated part, with its history contents, parameter,
    /// style and inventory captures, view followers and any validation warnings.
    /// </summary>
    internal sealed record Part(Mc3dSolid Body, ObjectId Representation, string DrawingDocument, string OwnerDocument, McObjectId[] Contents, JsonElement Parameters, JsonElement Metadata, JsonElement Display, HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views, string[] Warnings);
}
