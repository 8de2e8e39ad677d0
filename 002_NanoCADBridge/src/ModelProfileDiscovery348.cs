/*
 * Finds the sketch profiles of the native model document behind the active named drawing, along
 * with the projection bindings of a sketch, and stops with a coded DomainException as soon as a
 * document, identity, status or geometry check fails. DrawingDocument checks that the active
 * document is the session's named drawing, and each entry point that reads the model calls it
 * first. Ids lists one native type in a document as distinct ids in a fixed order, and
 * ConstructionIds, Projections and Read build on it. Read first narrows the selected bodies to one
 * owner document, then pages a profile inventory from a cursor and reads the requested profiles.
 * The cancel callback is called inside every loop and sort key, so a throwing callback can abort
 * long scans.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using McEntity = Multicad.DatabaseServices.McEntity;
using McObjectId = Multicad.McObjectId;
using McSolid = Multicad.Mc3D.Mc3dSolid;

namespace NanoCADBridge;

internal static class ModelProfileDiscovery348
{
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition held after the call, so
    /// callers can use the checked values without null warnings.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok,string code,string message){if(!ok)throw new DomainException(code,message);}

    /// <summary>
    /// A null id becomes null rather than a string, so serialized fields for an absent link hold
    /// null.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();

    /// <summary>
    /// The active document must exist, the state must be a named drawing, and both full paths must
    /// match ignoring case. For example, C:\A\..\B\x.dwg and c:\b\X.DWG match after GetFullPath.
    /// </summary>
    internal static McDocument DrawingDocument(DocumentState state)
    {
        var document=McDocument.ActiveDocument;
        Need(document!=null&&state.Document.IsNamedDrawing&&!string.IsNullOrWhiteSpace(document.Path)&&string.Equals(Path.GetFullPath(document.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the matching named native model document.");
        return document;
    }

    /// <summary>
    /// This returns the body's own owner document, which can differ from the active one; Read
    /// groups the selected bodies by it.
    /// </summary>
    internal static McDocument OwnerDocument(Mc3dSolid body,DocumentState state)
    {
        DrawingDocument(state);
        var owner=body.DbEntity.Document; Need(owner!=null&&!owner.ID.IsNull,"DOCUMENT_CONTEXT_MISMATCH","The selected body's actual native owner document is unavailable.");
        return owner;
    }

    /// <summary>
    /// The filter includes children, invisible objects, hidden layers and system layers so that no
    /// object of type T is left out. Sorting by id text ignoring case gives a stable order, and
    /// Read's cursor comparison relies on that same order.
    /// </summary>
    internal static McObjectId[] Ids<T>(McDocument doc,System.Action cancel)
    {
        cancel();
        var filter=ObjectFilter.Create().AddDoc(doc).AddType(typeof(T));filter.IncludeChildren=true;filter.IncludeInvisible=true;filter.ExcludeHiddenLayers=false;filter.ExcludeSystemLayers=false;
        var ids=filter.GetObjects(); Need(ids!=null,"PROFILE_DISCOVERY_UNAVAILABLE","Native document construction inventory is unavailable.");
        return ids.Distinct().OrderBy(id=>{cancel();return id.ToString();},StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static McObjectId[] ConstructionIds(McDocument doc,System.Action cancel)
    {
        // Distinct runs again because the same id can come back from more than one type query; the
        // combined array goes through ModelInventoryBudget.Ids before it is returned.
        var ids=Ids<PlanarSketch>(doc,cancel).Concat(Ids<SketchProfile>(doc,cancel)).Concat(Ids<ProjectionSketchEnt>(doc,cancel)).Distinct().ToArray();
        ModelInventoryBudget.Ids(ids,cancel);return ids;
    }

    internal static SketchProfile Resolve(string profileId,McDocument doc,System.Action cancel)=>ModelNativeObjectResolver415.Profile(profileId,doc,cancel);

    /// <summary>
    /// Collects the valid projection entities hosted by the sketch, describes each one, and reads
    /// Model Space geometry for drawing-object sources within the caller's transaction.
    /// </summary>
    internal static ProjectionState Projections(PlanarSketch sketch,SketchPlaneSpec plane,DocumentState state,Transaction tx,System.Action cancel,McObjectId[]? candidates=null)
    {
        DrawingDocument(state);
        var doc=sketch.DbEntity.Document;Need(doc!=null&&!doc.ID.IsNull,"DOCUMENT_CONTEXT_MISMATCH","The selected sketch's actual native owner document is unavailable.");
        var projections=new List<ProjectionSketchEnt>();
        var inventoryBudget=new ModelInventoryBudget(cancel);
        // Candidates from the caller replace a full scan of the sketch's owner document.
        foreach(var projectionId in candidates??Ids<ProjectionSketchEnt>(doc,cancel))
        {
            cancel();
            var projection=projectionId.GetObjectOfType<ProjectionSketchEnt>();
            // An unreadable id is skipped only when it came from caller candidates; an id from the
            // document's own inventory that cannot be read fails the call.
            if(projection==null){Need(candidates!=null,"PROFILE_DISCOVERY_UNAVAILABLE","A document projection identity cannot be read.");continue;}
            Need(projection.ID==projectionId,"OBJECT_IDENTITY_MISMATCH","A projection lookup returned another native identity.");
            // Projections of other sketches are skipped silently. For this sketch, a projection
            // with another document, a null source, a different planar object, a non-Ok status or
            // suppression fails the whole call.
            if(projection.HostSketchID!=sketch.ID)continue;
            if(projection.DbEntity.Document?.ID!=doc.ID
                ||projection.SrcObjectID.IsNull
                ||projection.PlanarObjectID!=sketch.PlanarEntityID
                ||projection.Status.ToString()!="Ok"
                ||projection.IsSuppressed)
                Need(false,"MODEL_STATE_UNAVAILABLE","The selected profile has an unavailable native projection binding.");
            projections.Add(projection);
        }
        // Re-sorting makes the output order independent of the order of the candidates.
        projections=projections.OrderBy(p=>{cancel();return p.ID.ToString();},StringComparer.OrdinalIgnoreCase).ToList();
        // The Model Space id lets later steps reject sources nested anywhere other than top-level
        // Model Space.
        var space=((BlockTable)tx.GetObject(state.Document.Database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var sources=new List<ProjectedHistorySources.Source>();
        var descriptors=new List<object>();
        var bindings=new List<McObjectId>();
        foreach(var projection in projections)
        {
            cancel();
            var dependencies=projection.DbEntity.GetDependsOn(false,false);
            Need(dependencies!=null,"HISTORY_UNAVAILABLE","Native projection dependency inventory is unavailable.");ModelInventoryBudget.Ids(dependencies,cancel);
            // For an edge source, its parent solid must be in the same document and, if the sketch
            // has a host solid, must be that solid. Edge ids are gathered as NativeReferences.
            if(projection.SrcObjectID.IsEdge)
            {
                var body=projection.SrcObjectID.ParentId.GetObjectOfType<Mc3dSolid>();
                Need(body!=null&&body.ID==projection.SrcObjectID.ParentId && body.DbEntity.Document?.ID==doc.ID &&(sketch.HostSolidID.IsNull||sketch.HostSolidID==body.ID),"SKETCH_OWNERSHIP_MISMATCH","The retained native reference belongs to a different part/document.");
                bindings.Add(projection.SrcObjectID);
            }
            // Dependencies are sorted ordinally, and geometry is filled only for part edges, so
            // repeated reads produce identical descriptors.
            var descriptor=new
            {
                id = projection.ID.ToString(),
                host_sketch_id = sketch.ID.ToString(),
                source_object_id = projection.SrcObjectID.ToString(),
                planar = Id(projection.PlanarObjectID),
                dependencies = dependencies.Select(id=>id.ToString()).OrderBy(id=>id,StringComparer.Ordinal).ToArray(),
                resolution = projection.SrcObjectID.IsEdge?"native_part_edge":"drawing_object",
                geometry = projection.SrcObjectID.IsEdge ? (JsonElement?)ModelSketchNativeReferences410.Geometry(projection.SrcObjectID,projection.SrcObjectID.ParentId,cancel) : null
            };
            inventoryBudget.Add(descriptor);descriptors.Add(descriptor);
        }
        // Each drawing-object source is handled once, in ordinal id order, even when several
        // projections share it.
        foreach(var sourceId in projections.Select(p=>p.SrcObjectID).Where(id=>!id.IsEdge).Distinct().OrderBy(id=>id.ToString(),StringComparer.Ordinal))
        {
            cancel();
            // The native handle has to resolve to a live database id; a zero handle, or an erased
            // or effectively erased id, is rejected.
            ulong handle=(ulong)sourceId.Handle;Need(state.Document.Database.TryGetObjectId(new Handle((long)handle),out var id)&&handle!=0&&!id.IsNull&&!id.IsErased&&!id.IsEffectivelyErased,"PROFILE_SOURCE_UNAVAILABLE","The exact drawing projection source has no current database handle.");
            var entity=tx.GetObject(id,OpenMode.ForRead)as Entity;Need(entity!=null&&entity.OwnerId==space,"PROFILE_SOURCE_UNAVAILABLE","A profile projection source is absent from current top-level Model Space.");
            // The database id must round-trip through DrawingProfileWriter.SourceOf back to the
            // same native id.
            Need(DrawingProfileWriter.SourceOf(id,state,tx,false,plane).Native==sourceId,"OBJECT_IDENTITY_MISMATCH","The projection source no longer resolves to its exact native identity.");
            var drawing=(Entity)tx.GetObject(id,OpenMode.ForRead);
            // The match is on the exact runtime type, so subclasses do not count. A Line gives 7
            // values (start xyz, end xyz, thickness) and an Arc gives 16. Any other type is cast
            // to Circle and gives 8 values (center, radius, normal, thickness).
            double[] geometry=drawing.GetType()==typeof(Line) ? [((Line)drawing).StartPoint.X,((Line)drawing).StartPoint.Y,((Line)drawing).StartPoint.Z,((Line)drawing).EndPoint.X,((Line)drawing).EndPoint.Y,((Line)drawing).EndPoint.Z,((Line)drawing).Thickness]
                : drawing.GetType()==typeof(Arc) ? [((Arc)drawing).Center.X,((Arc)drawing).Center.Y,((Arc)drawing).Center.Z,((Arc)drawing).Radius,((Arc)drawing).Normal.X,((Arc)drawing).Normal.Y,((Arc)drawing).Normal.Z,((Arc)drawing).Thickness,((Arc)drawing).StartAngle,((Arc)drawing).EndAngle,((Arc)drawing).StartPoint.X,((Arc)drawing).StartPoint.Y,((Arc)drawing).StartPoint.Z,((Arc)drawing).EndPoint.X,((Arc)drawing).EndPoint.Y,((Arc)drawing).EndPoint.Z]
                : [((Circle)drawing).Center.X,((Circle)drawing).Center.Y,((Circle)drawing).Center.Z,((Circle)drawing).Radius,((Circle)drawing).Normal.X,((Circle)drawing).Normal.Y,((Circle)drawing).Normal.Z,((Circle)drawing).Thickness];
            Need(geometry.All(double.IsFinite),"INVALID_GEOMETRY","Profile source geometry is nonfinite.");
            // Each source lists the ordinal-sorted ids of every projection that uses it.
            var source=new ProjectedHistorySources.Source(sourceId.ToString(),id.Handle.ToString(),drawing.Layer,geometry,projections.Where(p=>p.SrcObjectID==sourceId).Select(p=>p.ID.ToString()).OrderBy(id=>id,StringComparer.Ordinal).ToArray(),Array.Empty<string>(),null);
            inventoryBudget.Add(source);sources.Add(source);
        }
        return new(projections.Select(p=>p.ID).ToArray(),sources.ToArray(),Wire.Element(descriptors)){NativeReferences=bindings.Distinct().ToArray()};
    }

    /// <summary>
    /// The mode is native_host_affinity when either the profile or its sketch has a host solid, and
    /// document_construction otherwise. GetProperty throws if mc_document_id is missing.
    /// </summary>
    internal static ModelProfileOwnership348 Ownership(ModelProfileLifecycleState340.Snapshot snapshot)=>new(
        snapshot.Stored.GetProperty("mc_document_id").GetString()!,
        Id(snapshot.Profile.HostSolidID),
        Id(snapshot.Sketch.HostSolidID),
        !snapshot.Profile.HostSolidID.IsNull||!snapshot.Sketch.HostSolidID.IsNull?"native_host_affinity":"document_construction");

    internal static ModelProfileDiscoveryRead348 Read(DocumentState state,Transaction tx,System.Action cancel,bool includeInventory,string?cursor,string[]? profileIds,string[] bodyHandles)
    {
        // With nothing requested, the method returns before any document check.
        if(!includeInventory&&(profileIds==null||profileIds.Length==0))return new ModelProfileDiscoveryRead348(null,Array.Empty<ModelProfileRead340>());
        var namedDoc=DrawingDocument(state);
        var ownersById=new Dictionary<McObjectId,McDocument>();var bodies=new List<Mc3dSolid>();
        foreach(var bodyHandle in bodyHandles)
        {
            cancel();
            // Body handles are hexadecimal text, so "1A3" becomes 419. Text that does not parse
            // makes Convert throw.
            var bodyId=McObjectId.FromHandle((long)Convert.ToUInt64(bodyHandle,16),namedDoc.ID);
            var body=bodyId.IsNull?null:bodyId.GetObjectOfType<Mc3dSolid>();
            Need(body!=null&&body.ID==bodyId,"OBJECT_IDENTITY_MISMATCH","Document profile scope requires the selected current native bodies.");
            var owner=OwnerDocument(body,state);
            ownersById[owner.ID]=owner;bodies.Add(body);
        }
        // The check needs exactly one owner, so an empty bodyHandles array also fails here.
        Need(ownersById.Count==1,"PROFILE_DOCUMENT_SCOPE_AMBIGUOUS","The selected bodies do not identify one native owner document. Select bodies sharing the intended profile's native document scope; ordinary body history remains available independently.");
        var document=ownersById.Values.Single();
        ModelProfileInventory348? inventory=null;
        if(includeInventory)
        {
            var items=new List<ModelProfileIdentity348>();
            // The page is limited to 131072 bytes. Each item adds its serialized length plus one
            // to a starting count of 2. The first item is always kept, even when it alone goes
            // over the limit.
            int used=2;
            bool complete=true;
            foreach(var id in Ids<SketchProfile>(document,cancel))
            {
                cancel();
                // The cursor is exclusive and compared ignoring case, matching the order from Ids,
                // so the next page starts right after the last id returned.
                if(cursor!=null&&StringComparer.OrdinalIgnoreCase.Compare(id.ToString(),cursor)<=0)continue;
                var profile=Resolve(id.ToString(),document,cancel);
                var item=new ModelProfileIdentity348(id.ToString(),Id(profile.ParentSketchID),Id(profile.HostSolidID),Id(profile.Dependent3dFeatureID));
                int bytes=JsonSerializer.SerializeToUtf8Bytes(item,Wire.Json).Length+1;
                if(used+bytes>131072 && items.Count>0){complete=false;break;}
                used+=bytes;items.Add(item);
            }
            // When a page is cut short, the next cursor is the last included profile id; items is
            // never empty at that point because the break requires at least one item.
            inventory=new ModelProfileInventory348(document.ID.ToString(),"same_document_native_profile_identities_not_body_composition",items.ToArray(),complete,complete?null:items[^1].profile_id);
        }
        var reads=new List<ModelProfileRead340>();var readBudget=new ModelInventoryBudget(cancel);
        // Requested profile ids are resolved only within the single owner document.
        foreach(var id in profileIds??Array.Empty<string>())
        {
            cancel();
            var profile=Resolve(id,document,cancel);
            // A profile hosted by a selected body is read with that body, as the writers capture it.
            var read=ModelProfileLifecycleState340.Read(profile,bodies.FirstOrDefault(b=>b.ID==profile.HostSolidID),state,tx,cancel,document);
            readBudget.Add(read);reads.Add(read);
        }
        return new ModelProfileDiscoveryRead348(inventory,reads.ToArray());
    }

    /// <summary>
    /// NativeReferences defaults to an empty array and is set only through the initializer in
    /// Projections.
    /// </summary>
    internal sealed record ProjectionState(McObjectId[] Ids,ProjectedHistorySources.Source[] Sources,JsonElement Bindings){internal McObjectId[] NativeReferences{get;init;}=Array.Empty<McObjectId>();}
}
