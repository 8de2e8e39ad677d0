/*
 * Creates one MultiCAD Section plus a section DrawingView linked to it, placed either in Model
 * space or in a requested Paper layout, from a request whose only operation is a
 * CreateSectionViewEdit. Preflight runs read-only checks inside a caller's transaction: runtime
 * assemblies, named drawing, layer "0" and the VIEWS layer, sheet identity, snapshot health and
 * the source solids. Execute repeats the snapshot and source checks, then builds both objects
 * under an McUndoPoint. It captures a SectionViewState snapshot before and after, and Verify
 * compares them so that only the expected section, view and link have appeared. On failure before
 * commit the undo point is undone, and the restored snapshot decides between a rolled_back outcome
 * and WRITE_OUTCOME_UNKNOWN.
 */
using System.Reflection;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Section = Multicad.Mc3D.Section;

namespace NanoCADBridge;

/// <summary>
/// Native atomic creation of a Section plus its section view.  Failures after
/// tracking starts are undone under a private undo point.
/// </summary>
internal static class SectionViewWriter
{
    /// <summary>
    /// Preflight and Execute cast Operations[0] to CreateSectionViewEdit without checking, so they
    /// depend on this test having passed first.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args)=>
        args.Operations.Length==1 && args.Operations[0] is CreateSectionViewEdit;

    /// <summary>
    /// The checks run in a fixed order: loaded runtime, named document, sheet identity, current
    /// layer, VIEWS layer, snapshot health, supported scope, and finally each source solid. Nothing
    /// here writes, and the snapshot captured here is used only for validation; Execute captures
    /// its own.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args,DocumentState state,
        Transaction tx,Action cancel)
    {
        // Only inspects the assemblies already in the AppDomain and never loads any. Name matching
        // ignores case.
        var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        SectionViewState.Need(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes"),
            "MultiCAD runtime not already loaded.","CAPABILITY_UNAVAILABLE");
        var db=state.Document.Database;
        SectionViewState.Need(state.Document.IsNamedDrawing,"A named DWG is required.","OUT_OF_SCOPE");
        var spec=(CreateSectionViewEdit)args.Operations[0];
        var sheets=Sheets(spec,state,tx,cancel);
        // The current layer must be "0" and usable, because Verify requires the new Section
        // entity's layer to equal the snapshot's current_layer.
        var layer=(LayerTableRecord)tx.GetObject(db.Clayer,OpenMode.ForRead);
        SectionViewState.Need(layer.Name=="0"&&!layer.IsLocked&&!layer.IsFrozen&&!layer.IsOff&&!layer.IsDependent,
            "Current layer0 must be available.","LAYER_UNAVAILABLE");
        var layers=(LayerTable)tx.GetObject(db.LayerTableId,OpenMode.ForRead);
        // VIEWS must already exist, since this writer never creates layers. In Model mode Verify
        // requires the view entity to sit on the snapshot's view_layer.
        SectionViewState.Need(layers.Has("VIEWS"),"Pre-create VIEWS in a separate committed create_layer request.",
            "LAYER_UNAVAILABLE");
        var viewLayer=(LayerTableRecord)tx.GetObject(layers["VIEWS"],OpenMode.ForRead);
        SectionViewState.Need(!viewLayer.IsLocked&&!viewLayer.IsFrozen&&!viewLayer.IsOff&&!viewLayer.IsDependent,
            "VIEWS must be available.","LAYER_UNAVAILABLE");
        var before=SectionViewState.Capture(state.Document,cancel);
        ValidateSources(spec,before);
        SectionSourceSelection357.RequireSupportedScope(spec,before,cancel);
        ResolveSources(spec,state,tx,cancel);
    }
    /// <summary>
    /// Returns Resident, the model sheet that receives the Section; Sheet, the sheet that receives
    /// the view; and Space, the block record of the target space. For a Model request all three
    /// refer to model space.
    /// </summary>
    private static (McDocument Resident,McDocument Sheet,ObjectId Space) Sheets(
        CreateSectionViewEdit spec,DocumentState state,Transaction tx,Action cancel)
    {
        var db=state.Document.Database;var context=CadDrawingViewEditState.Context(state);
        var model=((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))
            [BlockTableRecord.ModelSpace];
        // Converts the model-space block handle into a native id within the drawing's context
        // document. The resolved sheet must carry exactly this id and share the context's TopDoc.
        var modelDocument=McObjectId.FromHandle(model.Handle.Value,context.ID);
        // With no layout handle the active sheet is used. Otherwise the model document is looked
        // up directly, so the Section still lands in Model space while the view goes to paper.
        var sheet=spec.LayoutHandle==null?McDocumentsManager.GetActiveSheet():
            McDocumentsManager.GetDocument(modelDocument);
        SectionViewState.Need(sheet!=null&&sheet.IsModel&&sheet.ID==modelDocument&&
            sheet.TopDoc.ID==context.TopDoc.ID,"Model space has no exact native sheet identity.",
            "DOCUMENT_CONTEXT_MISMATCH");
        if(spec.LayoutHandle==null)
        {
            // For a Model request, model space must be both the database's current space and the
            // active native sheet.
            SectionViewState.Need(db.CurrentSpaceId==model&&McDocumentsManager.GetActiveSheet()?.ID==modelDocument,
                "Activate Model Space for a Model section view.","DOCUMENT_CONTEXT_MISMATCH");
            return (sheet,sheet,model);
        }
        // For a Paper request, the current writable paper space must belong to exactly the
        // requested layout handle. The view's sheet is then taken from PaperDrawingViewScope356
        // for that space.
        var space=CadBlockSpace.RequireWriteSpace(db,tx,"paper",cancel);
        SectionViewState.Need(CadDrawingViewLifecycleState345.Handle(CadBlockSpace.RequireSpace(db,tx,space).Layout)==spec.LayoutHandle,
            "Activate the requested Paper layout outside its model viewport.","DOCUMENT_CONTEXT_MISMATCH");
        return (sheet,PaperDrawingViewScope356.RequireSheet(context,space),space);
    }
    /// <summary>
    /// Maps each hex handle to a live ObjectId, then to a Solid3d owned directly by model space and
    /// on a usable layer, and finally to a native McObjectId. For example, handle "2A" parses to
    /// 42. A non-hex handle makes Convert throw FormatException before the Need message is reached.
    /// </summary>
    private static McObjectId[] ResolveSources(CreateSectionViewEdit spec,DocumentState state,
        Transaction tx,Action cancel)
    {
        var context=CadDrawingViewEditState.Context(state);
        var db=state.Document.Database;
        var model=((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))
            [BlockTableRecord.ModelSpace];
        var result=new List<McObjectId>();var budget=new ModelInventoryBudget(cancel);
        foreach(var handle in spec.SourceHandles)
        {
            cancel();
            SectionViewState.Need(db.TryGetObjectId(new Handle((long)Convert.ToUInt64(handle,16)),out var id)&&!id.IsNull&&
                id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"Source body not found.","OBJECT_NOT_FOUND");
            var solid=tx.GetObject(id,OpenMode.ForRead) as Solid3d;
            // The exact type comparison rejects subclasses of Solid3d, which the "as" cast alone
            // would accept.
            SectionViewState.Need(solid!=null&&solid.GetType()==typeof(Solid3d)&&solid.OwnerId==model,
                "Selected source must be an exact current top-level Model solid.","SOURCE_SCOPE_MISMATCH");
            var layer=(LayerTableRecord)tx.GetObject(solid.LayerId,OpenMode.ForRead);
            SectionViewState.Need(!layer.IsLocked&&!layer.IsFrozen&&!layer.IsOff&&!layer.IsDependent,
                "Every source layer must be available.","LAYER_UNAVAILABLE");
            var mc=McObjectId.FromHandle(id.Handle.Value,context.ID);
            SectionViewState.Need(!mc.IsNull,"Selected source has no native projection identity.",
                "SOURCE_SCOPE_MISMATCH");
            // Each resolved id is also added to the inventory budget, which was built with the
            // cancellation callback.
            budget.Add(mc.ToString());result.Add(mc);
        }
        // Rejects the request when two handles resolve to the same native id. For example, "2A"
        // listed twice gives two equal entries, a Distinct count of 1 and a list count of 2.
        SectionViewState.Need(result.Count==spec.SourceHandles.Length&&result.Distinct().Count()==result.Count,
            "Selected source identities are incomplete/duplicated.","SOURCE_SCOPE_MISMATCH");
        return result.ToArray();
    }
    /// <summary>
    /// Works only on the JSON snapshot. Existing sections and views must be Ok, not live and not
    /// suppressed. The view name must be new, compared case-insensitively across model views and
    /// paper views. Every requested handle must match a body that has a string projection_id. The
    /// cut plane must cross at least one selected body.
    /// </summary>
    private static void ValidateSources(CreateSectionViewEdit spec,JsonElement snapshot)
    {
        var common=snapshot.GetProperty("common");
        var sections=snapshot.GetProperty("sections").EnumerateArray().ToArray();
        var views=common.GetProperty("views").EnumerateArray().ToArray();
        SectionViewState.Need(sections.All(s=>s.GetProperty("data").GetProperty("status").GetString()=="Ok"&&
            !s.GetProperty("data").GetProperty("live_section_enabled").GetBoolean())&&
            views.All(v=>v.GetProperty("status").GetString()=="Ok"&&!v.GetProperty("suppressed").GetBoolean()),
            "Existing sections/views must be healthy, unsuppressed and not live.","MODEL_STATE_UNAVAILABLE");
        SectionViewState.Need(!views.Any(v=>string.Equals(v.GetProperty("name").GetString(),spec.Name,StringComparison.OrdinalIgnoreCase))&&
            !common.GetProperty("paper_views").EnumerateArray().Any(v=>string.Equals(v.GetProperty("metadata").GetProperty("name").GetString(),spec.Name,StringComparison.OrdinalIgnoreCase)),
            "View name already exists.","NAME_COLLISION");
        var bodies=common.GetProperty("bodies").EnumerateArray().ToArray();
        // The set collapses duplicate handles, so ["2A","2A"] passes here with a count of 1.
        // ResolveSources rejects that case instead. selected.Length exceeds chosen.Count if the
        // snapshot lists one handle twice.
        var chosen=spec.SourceHandles.ToHashSet(StringComparer.Ordinal);
        var selected=bodies.Where(body=>chosen.Contains(body.GetProperty("handle").GetString()!)).ToArray();
        SectionViewState.Need(selected.Length==chosen.Count&&selected.All(body=>body.GetProperty("projection_id").ValueKind==JsonValueKind.String),
            "source_handles must identify current addressable top-level direct/native Model solids.",
            "SOURCE_SCOPE_MISMATCH");
        // For each axis, the box extents are offset by the first section-line point and multiplied
        // by that axis's viewing-direction component. Summing the per-axis min and max gives the
        // box's signed extent along the direction. Example: direction (1,0,0), point x=5 and box x
        // 0..10 give -5..5, which passes; a box at 6..10 gives 1..5, which fails. A box touching
        // the plane yields 0 and fails. Only the sign matters, so the direction need not be unit
        // length.
        SectionViewState.Need(selected.Any(body=>
        {
            var geometry=body.GetProperty("geometry");
            var direction=Coordinates(spec.ViewingDirection);var o=Coordinates(spec.SectionLine[0]);
            double lower=0,upper=0;
            for(var i=0;i<3;i++)
            {
                var a=(geometry.GetProperty("min")[i].GetDouble()-o[i])*direction[i];
                var b=(geometry.GetProperty("max")[i].GetDouble()-o[i])*direction[i];
                lower+=Math.Min(a,b);upper+=Math.Max(a,b);
            }
            return lower<0&&upper>0;
        }),"Cut plane must lie strictly inside at least one selected source body's bounds.","OUT_OF_SCOPE");
    }
    /// <summary>
    /// Used to compare request points and vectors with snapshot arrays.
    /// </summary>
    private static double[] Coordinates(Point3 p)=>new[]{p.X,p.Y,p.Z};
    /// <summary>
    /// Returns the after-entries whose handle was absent before, compared ordinally. Removed
    /// entries are not reported here; Retained covers them.
    /// </summary>
    private static JsonElement[] Added(JsonElement before,JsonElement after)
    {
        var oldHandles=before.EnumerateArray().Select(v=>v.GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
        return after.EnumerateArray().Where(v=>!oldHandles.Contains(v.GetProperty("handle").GetString()!)).ToArray();
    }
    private static void Retained(JsonElement before,JsonElement after)
    {
        var handles=before.EnumerateArray().Select(v=>v.GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
        // Filters the after-list down to handles known before, then compares it with the
        // before-list. Any deleted or altered pre-existing entry therefore fails.
        SectionViewState.Need(SectionViewState.Same(before,Wire.Element(after.EnumerateArray().Where(v=>handles.Contains(v.GetProperty("handle").GetString()!)).ToArray())),
            "Existing section/view state changed.","MODEL_UPDATE_FAILED");
    }
    /// <summary>
    /// The resident argument is the DrawingView that Execute created. Checks run in order: existing
    /// state retained, exact additions, section data, association, view properties, unrelated keys,
    /// entity delta and layers.
    /// </summary>
    private static void Verify(JsonElement before,JsonElement after,CreateSectionViewEdit spec,DrawingView resident,Action cancel)
    {
        var oldCommon=before.GetProperty("common");var newCommon=after.GetProperty("common");
        Retained(before.GetProperty("sections"),after.GetProperty("sections"));
        Retained(oldCommon.GetProperty("views"),newCommon.GetProperty("views"));
        Retained(before.GetProperty("view_links"),after.GetProperty("view_links"));
        var addedSections=Added(before.GetProperty("sections"),after.GetProperty("sections"));
        var layout=spec.LayoutHandle!=null;
        var viewKey=layout?"paper_views":"views";
        var addedViews=Added(oldCommon.GetProperty(viewKey),newCommon.GetProperty(viewKey));
        var addedLinks=Added(before.GetProperty("view_links"),after.GetProperty("view_links"));
        // A Model view adds one view_links entry. A Paper view adds none, so its link data is
        // built from the DrawingView's own properties further below.
        SectionViewState.Need(addedSections.Length==1&&addedViews.Length==1&&
            addedLinks.Length==(layout?0:1),
            "Expected exactly one added Section and one view in the selected space.","MODEL_UPDATE_FAILED");
        var section=addedSections[0];var sd=section.GetProperty("data");var view=addedViews[0];
        if(layout)
        {
            Retained(oldCommon.GetProperty("paper_views"),newCommon.GetProperty("paper_views"));
            SectionViewState.Need(view.GetProperty("layout_id").GetString()==spec.LayoutHandle&&
                view.GetProperty("metadata").GetProperty("id").GetString()==resident.ID.ToString(),
                "Fresh Paper view ownership or identity differs from the selected layout.","MODEL_UPDATE_FAILED");
            // Later checks read sources, mc_id, name, scale and origin from this summary of the
            // created view rather than from the paper_views entry.
            view=Wire.Element(DrawingViewWriter.ViewSummary(addedViews[0].GetProperty("handle").GetString()!,resident));
        }
        var link=layout?Wire.Element(new{section_id=resident.SectionID.ToString(),is_section=resident.IsBasedOnSection,
            is_root_section=resident.IsRootSectionView,is_slice=resident.IsSlice}):addedLinks[0];
        var oldSettings=before.GetProperty("section_settings");
        var newSettings=after.GetProperty("section_settings");
        SectionSourceSelection357.Retained(oldSettings,newSettings,section.GetProperty("handle").GetString()!,cancel);
        var requested=spec.SourceHandles.ToHashSet(StringComparer.Ordinal);
        // The expected list is built from pre-write bodies and sorted ordinally, so the view must
        // report exactly these projection ids in that order.
        var expectedIds=oldCommon.GetProperty("bodies").EnumerateArray()
            .Where(body=>requested.Contains(body.GetProperty("handle").GetString()!)).Select(b=>b.GetProperty("projection_id").GetString()!)
            .OrderBy(s=>s,StringComparer.Ordinal).ToArray();
        SectionViewState.Need(SectionViewState.Same(view.GetProperty("sources"),Wire.Element(expectedIds)),
            "Native section view source set differs from requested Model bodies.","MODEL_UPDATE_FAILED");
        var topIds=sd.GetProperty("top_source_ids").EnumerateArray().Select(item=>item.GetString()!).ToArray();
        SectionViewState.Need(topIds.All(id=>!string.IsNullOrEmpty(id))&&
            topIds.Distinct(StringComparer.Ordinal).Count()==topIds.Length,
            "Section processing inventory contains invalid/duplicate identities.","MODEL_UPDATE_FAILED");
        // Matches what Execute sets: plane state, live sectioning off, and no associated plane.
        SectionViewState.Need(sd.GetProperty("state").GetString()=="Plane"&&sd.GetProperty("status").GetString()=="Ok"&&
            !sd.GetProperty("live_section_enabled").GetBoolean()&&sd.GetProperty("associated_plane_id").ValueKind==JsonValueKind.Null,
            "Section state changed.","MODEL_UPDATE_FAILED");
        SectionViewState.Need(SectionViewState.Same(sd.GetProperty("vertices"),Wire.Element(spec.SectionLine.Select(Coordinates).ToArray()))&&
            SectionViewState.Same(sd.GetProperty("viewing_direction"),Wire.Element(Coordinates(spec.ViewingDirection)))&&
            SectionViewState.Same(sd.GetProperty("vertical_direction"),Wire.Element(Coordinates(spec.VerticalDirection))),
            "Section placement/direction differs from request.","MODEL_UPDATE_FAILED");
        // The association must be one-to-one: the Section lists only this view, and the link names
        // this Section as a root section that is not a slice.
        SectionViewState.Need(sd.GetProperty("view_ids").GetArrayLength()==1&&
            sd.GetProperty("view_ids")[0].GetString()==view.GetProperty("mc_id").GetString()&&
            link.GetProperty("section_id").GetString()==sd.GetProperty("mc_id").GetString()&&
            link.GetProperty("is_section").GetBoolean()&&link.GetProperty("is_root_section").GetBoolean()&&
            !link.GetProperty("is_slice").GetBoolean(),"Section-view association mismatch.","MODEL_UPDATE_FAILED");
        // Execute sets DScale to spec.Scale and Scale to 1, and the view must report scale as
        // spec.Scale and design_scale as 1. The origin's Z is 0 because the ViewPlane is built at
        // Z 0.
        SectionViewState.Need(view.GetProperty("status").GetString()=="Ok"&&view.GetProperty("name").GetString()==spec.Name&&
            view.GetProperty("scale").GetDouble()==spec.Scale&&view.GetProperty("design_scale").GetDouble()==1&&
            view.GetProperty("root").GetString()==view.GetProperty("mc_id").GetString()&&view.GetProperty("children").GetArrayLength()==0&&
            view.GetProperty("direction").GetString()=="kViewFront"&&
            SectionViewState.Same(view.GetProperty("origin"),Wire.Element(new[]{spec.Origin.X,spec.Origin.Y,0})),
            "Section view properties differ from request.","MODEL_UPDATE_FAILED");
        // The view list of the space not written to must be unchanged: model views for a Paper
        // request, paper views for a Model request.
        foreach(var key in new[]{"bodies","blocks","layers","current_layer","view_layer",
            layout?"views":"paper_views"})
            SectionViewState.Need(SectionViewState.Same(oldCommon.GetProperty(key),newCommon.GetProperty(key)),
                "Unrelated observed state changed: "+key,"MODEL_UPDATE_FAILED");
        var handles=new[]{section.GetProperty("handle").GetString()!,view.GetProperty("handle").GetString()!}.ToHashSet(StringComparer.Ordinal);
        var entities=newCommon.GetProperty("entities").EnumerateArray().ToArray();
        // A Model write adds two entities (section and view); a Paper write adds one, because the
        // paper view is not in this list. Example: 10 entities before gives 12 or 11 after. All
        // remaining entities must equal the old list.
        SectionViewState.Need(handles.Count==2&&entities.Length==oldCommon.GetProperty("entities").GetArrayLength()+(layout?1:2)&&
            SectionViewState.Same(oldCommon.GetProperty("entities"),Wire.Element(entities.Where(entity=>!handles.Contains(entity.GetProperty("handle").GetString()!)).ToArray())),
            "Unexpected model entity changes.","MODEL_UPDATE_FAILED");
        // Single throws unless the section handle appears exactly once. The Section must be on the
        // old current layer, and a Model view on the old view_layer.
        var sectionLayer=entities.Single(e=>e.GetProperty("handle").GetString()==section.GetProperty("handle").GetString())
            .GetProperty("layer").GetString();
        SectionViewState.Need(sectionLayer==oldCommon.GetProperty("current_layer").GetString()&&
            (layout||entities.Single(e=>e.GetProperty("handle").GetString()==view.GetProperty("handle").GetString())
                .GetProperty("layer").GetString()==oldCommon.GetProperty("view_layer").GetString()),
            "Created object layer differs.","MODEL_UPDATE_FAILED");
    }
    /// <summary>
    /// Runs validation, then tracked creation, then verification and commit. Any exception is
    /// turned into a job error that says whether the model was rolled back, never touched, or left
    /// in an unknown state.
    /// </summary>
    internal static Result Execute(StructureWriteArguments args,DocumentState state,
        WriteJob job,ReadContext context,JsonLog log)
    {
        // tracking becomes true once the undo point starts, and committed once BeginCommit has
        // been called. The catch block chooses between undo and an unknown outcome from these
        // flags.
        var tracking=false;var committed=false;JsonElement before=default;McUndoPoint? tracker=null;
        // Reference equality keeps every distinct geometry object, even ones that compare equal,
        // so each is disposed.
        var geometryResources=new HashSet<IDisposable>(ReferenceEqualityComparer.Instance);
        try
        {
            var spec=(CreateSectionViewEdit)args.Operations[0];
            // The snapshot and source checks are repeated here because the model may have changed
            // since Preflight.
            before=SectionViewState.Capture(state.Document,job.CheckCancellation);
            ValidateSources(spec,before);
            SectionSourceSelection357.RequireSupportedScope(spec,before,job.CheckCancellation);
            McObjectId[] modelSources;
            McDocument resident,sheet;ObjectId space;
            // This transaction is used only for resolving. It is disposed without Commit before
            // any native object is created.
            using(var tx=state.Document.Database.TransactionManager.StartTransaction())
            {
                modelSources=ResolveSources(spec,state,tx,job.CheckCancellation);
                (resident,sheet,space)=Sheets(spec,state,tx,job.CheckCancellation);
            }
            // Last cancellation point before tracking starts. Cancellation after this goes through
            // undo.
            job.CheckCancellation();
            // Everything from here until EndTracking can be reversed by tracker.Undo in the catch
            // block.
            tracker=new McUndoPoint(false);tracker.Start();tracking=true;Trace("tracking_started");
            var section=new Section();var sectionId=section.ID;
            // A fresh Section must have a non-null id and be either unassigned or already in the
            // resident model document. Registration must succeed without changing that id or
            // document.
            SectionViewState.Need(!sectionId.IsNull&&(section.DbEntity.DocumentID.IsNull||section.DbEntity.DocumentID==resident.ID),
                "Fresh Section has invalid/foreign native identity.","OBJECT_IDENTITY_MISMATCH");
            SectionViewState.Need(McObjectManager.Add2Document(section.DbEntity,resident)&&section.ID==sectionId&&
                section.DbEntity.DocumentID==resident.ID,
                "Fresh Section registration rejected or changed native identity/document.","OBJECT_IDENTITY_MISMATCH");
            SectionViewState.Need(section.SetVertices(spec.SectionLine.Select(p=>new Point3d(p.X,p.Y,p.Z)).ToArray()),
                "Section vertices rejected.","MODEL_UPDATE_FAILED");
            // These are the values Verify later checks: Plane state, live sectioning off, and both
            // directions copied from the request.
            section.State=Section.StateType.Plane;section.LiveSectionEnabled=false;
            section.VerticalDirection=new Vector3d(spec.VerticalDirection.X,spec.VerticalDirection.Y,spec.VerticalDirection.Z);
            section.ViewingDirection=new Vector3d(spec.ViewingDirection.X,spec.ViewingDirection.Y,spec.ViewingDirection.Z);
            section.DbEntity.Update();
            Trace("section_source_configuration_before");
            // The returned plan is checked after UpdateAll and again after tracking ends.
            var sourcePlan=SectionSourceSelection357.Configure(section,resident,modelSources,
                before.GetProperty("section_settings"),state,job.CheckCancellation);
            Trace("section_source_configuration_returned");
            job.CheckCancellation();
            var view=new DrawingView();var viewId=view.ID;
            // The view must get an id distinct from the Section's and belong to the target sheet,
            // which is the paper sheet for layout requests.
            SectionViewState.Need(!viewId.IsNull&&viewId!=sectionId&&
                (view.DbEntity.DocumentID.IsNull||view.DbEntity.DocumentID==sheet.ID),
                "Fresh section view has invalid/foreign native identity.","OBJECT_IDENTITY_MISMATCH");
            SectionViewState.Need(McObjectManager.Add2Document(view.DbEntity,sheet)&&
                view.ID==viewId&&view.DbEntity.DocumentID==sheet.ID,
                "Fresh section view registration rejected or changed native identity/document.","OBJECT_IDENTITY_MISMATCH");
            // Links the view to the new Section as a front-direction section view.
            view.SectionID=section.ID;view.SetIsSection(true);view.DirectionType=DrawingView.ViewDirectionType.kViewFront;
            var up=new Vector3d(spec.VerticalDirection.X,spec.VerticalDirection.Y,spec.VerticalDirection.Z);
            var toward=new Vector3d(spec.ViewingDirection.X,spec.ViewingDirection.Y,spec.ViewingDirection.Z);
            // The first axis is up × toward. For example, up (0,0,1) and toward (0,1,0) give
            // (-1,0,0), with up as the second axis.
            view.ProjPlane=new Plane3d(Point3d.Origin,up.CrossProduct(toward),up);
            // Places the view at the requested origin in the sheet's XY plane with Z fixed at 0.
            view.ViewPlane=new Plane3d(new Point3d(spec.Origin.X,spec.Origin.Y,0),Vector3d.XAxis,Vector3d.YAxis);
            view.Name=spec.Name;view.DbEntity.DScale=spec.Scale;view.DbEntity.Scale=1;
            view.Set3dEntsIds(modelSources,true);
            // Regenerates all native objects before the association, source and geometry checks
            // read them back.
            Trace("update_before");McObjectManager.UpdateAll();Trace("update_returned");
            job.CheckCancellation();
            SectionViewState.Need(view.ID==viewId&&view.DbEntity.DocumentID==sheet.ID&&view.SectionID==sectionId&&
                view.IsBasedOnSection&&view.IsRootSectionView,"Resident native section view did not retain the exact Section association/document identity.","MODEL_UPDATE_FAILED");
            SectionSourceSelection357.Verify(sourcePlan,section,view,state,
                job.CheckCancellation,space);
            // Every disposable in the projection is collected before the emptiness check, so the
            // objects are released even when that check fails.
            var projection=view.GetViewGeometry(true,0);
            if(projection!=null)
                foreach(IDisposable disposableResource in projection)
                    if(disposableResource!=null)
                        geometryResources.Add(disposableResource);
            SectionViewState.Need(projection!=null&&projection.Count>0,"Section projection has no geometry.",
                "MODEL_UPDATE_FAILED");
            // The after snapshot is verified while the undo point is still active, so a mismatch
            // can still be undone.
            var after=SectionViewState.Capture(state.Document,job.CheckCancellation);
            Verify(before,after,spec,view,job.CheckCancellation);
            // Releases geometry before commit. A release failure is thrown and takes the undo
            // path. The set is cleared, so the finally block does not dispose these objects again.
            var releaseFailure=ReleaseResidentGeometry();
            if(releaseFailure!=null) throw releaseFailure;
            // Single cannot fail here because Verify already proved exactly one added section and
            // one added view.
            var createdSection=Added(before.GetProperty("sections"),after.GetProperty("sections")).Single();
            var common=before.GetProperty("common");
            var beforeViews=common.GetProperty(spec.LayoutHandle==null?"views":"paper_views");
            var afterCommon=after.GetProperty("common");
            var afterViews=afterCommon.GetProperty(spec.LayoutHandle==null?"views":"paper_views");
            var createdView=Added(beforeViews,afterViews).Single();
            var changes=new[]{
                new StructureChange(0,"create_section_view",new EntityRef(args.BridgeId,args.DocumentId,createdSection.GetProperty("handle").GetString()!),
                    "section","Section",true),
                new StructureChange(0,"create_section_view",new EntityRef(args.BridgeId,args.DocumentId,createdView.GetProperty("handle").GetString()!),
                    "drawing_view",spec.Name,true)};
            // Paper view entries nest their native data under metadata, while Model view entries
            // hold it at top level.
            var native=spec.LayoutHandle==null?createdView:createdView.GetProperty("metadata");
            var projectionPlane=native.GetProperty("projection_plane");
            var returnedBasis=projectionPlane.GetProperty("normal");
            var warnings=Array.Empty<string>();
            // Only a warning: the Section's viewing direction was verified exactly, but the
            // DrawingView's reported projection normal is only compared here.
            if(!SectionViewState.Same(returnedBasis,Wire.Element(Coordinates(spec.ViewingDirection))))
                warnings=new[]{
                    "SECTION_VIEW_BASIS_REQUIRES_VISUAL_CHECK: Section viewing_direction is verified, "+
                    "but native DrawingView projection normal differs (requested="+Wire.Element(Coordinates(spec.ViewingDirection)).GetRawText()+
                    ", observed="+returnedBasis.GetRawText()+
                    "). Inspect get_drawing_views and the rendered section before relying on its orientation."};
            // This informational warning is appended on every successful write.
            warnings=warnings.Append("Native Section settings select the explicit requested Model sources in each fresh generation mode; complete selected view participants are verified separately from the broader configuration-derived Section processing inventory and sliced intersections. Existing Section settings and model sources remain checked. Inspect the intended section through MCP; projected indices are not persistent annotation edges.").ToArray();
            var result=Result.Ok(job.OriginalRequestId,new ModifiedStructure(args.OperationId,"committed",false,changes,
                    "native_command_grouping_not_yet_accepted"),
                context,warnings);
            // The order matters: a final cancellation check, then BeginCommit, then
            // committed=true, then EndTracking, which stops and disposes the undo point without
            // undoing it. From committed onward, any failure is reported as WRITE_OUTCOME_UNKNOWN.
            job.CheckCancellation();job.BeginCommit();committed=true;EndTracking();
            // The post-commit re-checks pass a no-op callback, so cancellation cannot interrupt
            // them.
            SectionSourceSelection357.Verify(sourcePlan,section,view,state,()=>{},space);
            SectionViewState.Need(SectionViewState.Same(after,SectionViewState.Capture(state.Document,()=>{})),
                "Observed state changed after ending tracking.","MODEL_UPDATE_FAILED");
            // Once the result is recorded, the catch block returns it instead of an error if a
            // later line throws.
            job.RecordCommit(result);Trace("commit_recorded");
            return result;
        }
        catch(Exception exception)
        {
            // A commit that was already recorded takes precedence over any exception raised
            // afterwards.
            var preserved=job.CommittedResult;if(preserved!=null) return preserved;
            bool rolledBack=false;Exception? rollbackFailure=null;
            try
            {
                // Undo runs only when tracking started and commit did not. Rollback counts as
                // successful only if a fresh snapshot equals the before snapshot.
                if(tracking&&!committed&&tracker!=null)
                {
                    tracker.Undo(true);EndTracking();McObjectManager.UpdateAll();
                    var restored=SectionViewState.Capture(state.Document,()=>{});
                    rolledBack=SectionViewState.Same(before,restored);
                }
                else EndTracking();
            }
            catch(Exception exception2){rollbackFailure=exception2;}
            // The outcome is unknown when commit began, rollback threw, or tracked changes were
            // not fully restored. An exception before tracking gives "not_started" with the
            // exception's own code; cancellation maps to "CANCELLED".
            var unknown=committed||rollbackFailure!=null||(tracking&&!rolledBack);
            var code=exception is DomainException domain?domain.Error.code:
                exception is OperationCanceledException?"CANCELLED":"MODEL_UPDATE_FAILED";
            return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,
                unknown?"Section outcome unverified; inspect the affected section and model history. Replay only the identical request.":"Section creation failed; inspect the structured outcome.",
                unknown?"unknown":(rolledBack?"rolled_back":"not_started"),context,
                new{native_exception=exception.GetType().Name,stable_code=code,exception.Message,details=(object?)(exception as DomainException)?.Error.details,rollback_exception=rollbackFailure?.GetType().Name});
        }
        finally
        {
            // A release failure here is only logged, so it cannot replace the result or error
            // already being returned.
            var releaseFailure=ReleaseResidentGeometry();
            if(releaseFailure!=null)
                log.Write(job.Operation,job.OriginalRequestId,"section_geometry_release_failed",0,
                    releaseFailure.GetType().Name,job.OperationId);
        }
        // The tracker is cleared first so that a second call does nothing. Dispose runs even if
        // Stop throws.
        void EndTracking(){var point=tracker;tracker=null;if(point==null)return;try{point.Stop();}finally{point.Dispose();}}
        // Copies and clears the set before disposing, so repeated calls never dispose the same
        // object twice. Every failure is gathered into one AggregateException.
        Exception? ReleaseResidentGeometry()
        {
            var failures=new List<Exception>();
            var resources=geometryResources.ToArray();
            geometryResources.Clear();
            foreach(var resource in resources)
                try{resource.Dispose();}catch(Exception releaseException){failures.Add(releaseException);}
            return failures.Count==0?null:
                new AggregateException("Section projection resource release failed.",failures);
        }
        // Writes a named checkpoint for this operation so that logs show how far a write
        // progressed.
        void Trace(string stage)=>log.Write(job.Operation,job.OriginalRequestId,
            "section_write_checkpoint",0,stage,job.OperationId);
    }
}
