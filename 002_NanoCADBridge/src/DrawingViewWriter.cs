/*
 * Creates a front drawing view of Model Space solids, plus optional top and projected child views,
 * through the MultiCAD API, and captures JSON snapshots of model state. Preflight checks the
 * request, the loaded runtime, both layers, the source bodies and the generated names before
 * anything changes. Execute resolves the sources again, builds the views inside an undo tracker,
 * forces an update, verifies every view, then commits and maps each view to its native handle.
 * Requests carrying a layout handle go to the paper-space helpers in both steps. Observe walks
 * model space, layouts and layers in one read transaction, and Same compares two snapshots with a
 * numeric tolerance.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teigha.DatabaseServices;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using McPoint = Multicad.Geometry.Point3d;
using McVector = Multicad.Geometry.Vector3d;
using Section = Multicad.Mc3D.Section;
using ViewDirectionType = Multicad.Mc3D.DrawingView.ViewDirectionType;
namespace NanoCADBridge;

internal static class DrawingViewWriter
{
    /// <summary>
    /// Accepts only a request with exactly one operation that is a CreateDrawingViewsEdit; a view
    /// request mixed with any other edit is refused by Preflight's first check.
    /// </summary>
    public static bool Handles(StructureWriteArguments args) => args.Operations.Length == 1 && args.Operations[0] is CreateDrawingViewsEdit;
    /// <summary>
    /// Guard used by every check in this class: a false condition throws a DomainException carrying
    /// the given code and message, which Execute later reports as the error code.
    /// </summary>
    static void Need(bool condition, string code, string message) { if (!condition) throw new DomainException(code, message, false, null); }
    /// <summary>
    /// Maps a request direction to the name suffix used for the view and the native direction type,
    /// as fixed by this table. For example "left" with prefix "P" yields the view name "P Left".
    /// Any other string, including "top", throws INVALID_ARGUMENT.
    /// </summary>
    static (string Name, ViewDirectionType Type) Projection(string direction) => direction switch
    {
        "bottom" => ("Bottom", ViewDirectionType.BottomUp),
        "left" => ("Left", ViewDirectionType.LeftSide),
        "right" => ("Right", ViewDirectionType.RightSide),
        "iso_top_left" => ("IsoTopLeft", ViewDirectionType.IsoRightBack),
        "iso_top_right" => ("IsoTopRight", ViewDirectionType.IsoRightFront),
        "iso_bottom_left" => ("IsoBottomLeft", ViewDirectionType.IsoLeftFront),
        "iso_bottom_right" => ("IsoBottomRight", ViewDirectionType.IsoLeftBack),
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported projected direction.", false, null)
    };
    /// <summary>
    /// Performs read-only validation before Execute runs, inside the caller's transaction; each
    /// failed check throws, so returning normally means the request passed all of them.
    /// </summary>
    public static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(Handles(args), "INVALID_OPERATION_ORDER", "Drawing views require a separate request.");
        // A layout handle means paper-space placement, which has its own preparation, so none of
        // the Model Space checks below apply to it.
        if (args.Operations[0] is CreateDrawingViewsEdit { LayoutHandle: not null })
        {
            PaperDrawingViewScope356.Prepare(args, state, tx, cancel);
            return;
        }
        // Only inspects the assemblies already present in the AppDomain, without loading any, so
        // the check fails whenever the MultiCAD assemblies have not been loaded yet.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded.");
        var database = state.Document.Database;
        var blocks = ((BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead));
        // Views are added to the current space, so Model Space must be the active one.
        Need(database.CurrentSpaceId == blocks[BlockTableRecord.ModelSpace], "OUT_OF_SCOPE", "Activate Model Space.");
        var layer = (LayerTableRecord)tx.GetObject(database.Clayer, OpenMode.ForRead);
        // The current layer must be layer 0 and fully usable; any other current layer is refused
        // even when it is visible and unlocked.
        Need(layer.Name == "0" && !layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent, "LAYER_UNAVAILABLE", "Current layer 0 must be visible, thawed and unlocked.");
        var layers = (LayerTable)tx.GetObject(database.LayerTableId, OpenMode.ForRead);
        // The VIEWS layer is only looked up here, never created, so it must already exist in the
        // committed drawing.
        Need(layers.Has("VIEWS"), "LAYER_UNAVAILABLE", "Pre-create the native VIEWS layer with create_layer in a separate committed request before creating views.");
        var views = (LayerTableRecord)tx.GetObject(layers["VIEWS"], OpenMode.ForRead);
        Need(!views.IsLocked && !views.IsFrozen && !views.IsOff && !views.IsDependent, "LAYER_UNAVAILABLE", "The native VIEWS layer must be visible, thawed, unlocked and local.");
        var spec = (CreateDrawingViewsEdit)args.Operations[0];
        // Runs the same source resolution that Execute runs, so bad handles or non-solid sources
        // fail here before any native work starts.
        ResolveSources(spec, state, tx, cancel);
        var existing = ExistingViews(state, cancel);
        // Rebuilds every name Execute will assign: the front view, the top view if TopOrigin is
        // set, and one name per projected view from the Projection table.
        var names = new List<string> { spec.NamePrefix + " Front" };
        if (spec.TopOrigin is not null) names.Add(spec.NamePrefix + " Top");
        names.AddRange(spec.ProjectedViews.Select(p => spec.NamePrefix + " " + Projection(p.Direction).Name));
        // Names are compared case-insensitively, so "P front" already in the drawing blocks a new
        // "P Front".
        Need(!existing.Any(v => names.Contains(v.Name, StringComparer.OrdinalIgnoreCase)), "NAME_COLLISION", "A generated view name already exists; choose a different prefix.");
    }
    /// <summary>
    /// NoInlining keeps this a separate JIT unit, so its MultiCAD type references are resolved when
    /// it is first compiled rather than as part of a caller that inlined it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static List<McObjectId> ResolveSources(CreateDrawingViewsEdit spec, DocumentState state, Transaction tx, Action cancel)
    {
        var active = McDocument.ActiveDocument;
        var database = state.Document.Database;
        // The MultiCAD active document and the host document must be the same saved file; their
        // full paths are compared case-insensitively, and an unnamed drawing is refused.
        Need(state.Document.IsNamedDrawing && active is not null && string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "The named MultiCAD document must match the active drawing.");
        var blocks = (BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var result = new List<McObjectId>();
        // Validates one candidate and converts it to a MultiCAD id. The exact-type test refuses
        // classes derived from Solid3d, and the owner test refuses solids nested in blocks.
        void Add(ObjectId id)
        {
            cancel();
            Need(!id.IsErased && !id.IsEffectivelyErased, "OBJECT_ERASED", "Source body was erased.");
            var solid = tx.GetObject(id, OpenMode.ForRead) as Solid3d;
            Need(solid is not null && solid.GetType() == typeof(Solid3d) && solid.OwnerId == model.ObjectId, "UNSUPPORTED_ENTITY_TYPE", "Each source must be a top-level direct or native solid body in Model Space.");
            // Converts the database handle into a MultiCAD id within the active document; a null
            // result means the projection engine cannot address the body.
            var mc = McObjectId.FromHandle(id.Handle.Value, active!.ID);
            Need(!mc.IsNull, "UNSUPPORTED_ENTITY_TYPE", "Source cannot be addressed by the native projection engine.");
            result.Add(mc);
        }
        // Whole-model scope prefilters on the DXF name 3DSOLID and silently skips erased entries,
        // then Add applies the stricter type and owner checks.
        if (spec.SourceScope == "all_model_solids") foreach (ObjectId id in model) { cancel(); if (!id.IsErased && !id.IsEffectivelyErased && id.ObjectClass.DxfName.Equals("3DSOLID", StringComparison.OrdinalIgnoreCase)) Add(id); }
        else
            foreach (var handle in spec.SourceHandles ?? [spec.SourceHandle!])
            {
                // Handles are hexadecimal strings: "1A3" parses to 419. A string that is not hex
                // throws from Convert.ToUInt64 instead of through Need.
                Need(database.TryGetObjectId(new Handle((long)Convert.ToUInt64(handle, 16)), out var id) && !id.IsNull && id.IsValid, "OBJECT_NOT_FOUND", "Source body not found.");
                Add(id);
            }
        // An empty result, such as a model with no solids under all_model_solids, is an error
        // rather than a request for an empty view.
        Need(result.Count > 0, "OBJECT_NOT_FOUND", "The requested scope contains no top-level solid bodies.");
        return result;
    }
    /// <summary>
    /// Collects every drawing view in any layout block so Preflight can detect name collisions. It
    /// uses its own transaction, separate from the caller's.
    /// </summary>
    private static List<DrawingView> ExistingViews(DocumentState state, Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead);
        var result = new List<DrawingView>();
        foreach (ObjectId layoutId in blocks)
        {
            var layout = (BlockTableRecord)tx.GetObject(layoutId, OpenMode.ForRead);
            if (!layout.IsLayout) continue;
            foreach (ObjectId id in layout)
            {
                cancel();
                // Solids are skipped here because they are the sources, not views; only the
                // remaining entries are asked whether they are DrawingView objects.
                if (id.IsErased || id.IsEffectivelyErased || id.ObjectClass.DxfName.Equals("3DSOLID", StringComparison.OrdinalIgnoreCase)) continue;
                var mc = McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID);
                var view = mc.IsNull ? null : mc.GetObjectOfType<DrawingView>();
                if (view is not null) result.Add(view);
            }
        }
        return result;
    }
    /// <summary>
    /// Passes a coordinate through unchanged, but any NaN or infinite value aborts the whole
    /// snapshot, so a snapshot never holds nonfinite numbers.
    /// </summary>
    static double Finite(double value) { Need(double.IsFinite(value), "MODEL_STATE_UNAVAILABLE", "Nonfinite geometry cannot be verified."); return value; }
    /// <summary>
    /// Serializes a plane as origin, both in-plane directions and the normal, each as an [x, y, z]
    /// array checked by Finite.
    /// </summary>
    static object Plane(Plane3d p) => new
    {
        origin = new[] { Finite(p.Origin.X), Finite(p.Origin.Y), Finite(p.Origin.Z) },
        direction_u = new[] { Finite(p.DirU.X), Finite(p.DirU.Y), Finite(p.DirU.Z) },
        direction_v = new[] { Finite(p.DirV.X), Finite(p.DirV.Y), Finite(p.DirV.Z) },
        normal = new[] { Finite(p.Normal.X), Finite(p.Normal.Y), Finite(p.Normal.Z) }
    };
    /// <summary>
    /// Uses the request's projection plane when one is given, built from origin and X/Y axes;
    /// otherwise it falls back to a plane through the world origin built from the X axis vector.
    /// </summary>
    static Plane3d ProjectionPlane(CreateDrawingViewsEdit spec) => spec.ProjectionPlane is { } p
        ? new Plane3d(new McPoint(p.Origin.X, p.Origin.Y, p.Origin.Z), new McVector(p.XAxis.X, p.XAxis.Y, p.XAxis.Z), new McVector(p.YAxis.X, p.YAxis.Y, p.YAxis.Z))
        : new Plane3d(McPoint.Origin, McVector.XAxis);
    /// <summary>
    /// Snapshot of Model Space only; with paper views disallowed, Observe fails if any layout
    /// already holds a drawing view.
    /// </summary>
    static JsonElement Capture(DocumentState state, Action cancel) => Observe(state.Document, cancel);
    /// <summary>
    /// Builds the comparable record for one view. Child ids, source ids and other id lists are
    /// sorted ordinally so two captures of the same state list them in the same order.
    /// </summary>
    internal static object ViewSummary(string handle, Multicad.Mc3D.DrawingView view)
    {
        var visible = view.GetTop3dEntitiesInView();
        var children = view.ChildViews;
        // A null source list fails the summary, whereas a null child list becomes an empty array
        // below.
        Need(visible is not null, "MODEL_STATE_UNAVAILABLE", "View associations unavailable.");
        return new
        {
            handle,
            mc_id = view.ID.ToString(),
            name = view.Name,
            direction = view.DirectionType.ToString(),
            root = view.RootViewID.ToString(),
            parent_id = view.ParentViewID.ToString(),
            children = children?.Select(x => x.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray() ?? [],
            sources = visible.Select(x => x.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            status = view.Status.ToString(),
            suppressed = view.IsSuppressed,
            auto_update = view.EnableAutoUpdate,
            show_hidden_lines = view.ShowHiddenLines,
            show_hatches = view.ShowHatches,
            show_tangent_edges = view.ShowTangentEdges,
            view_plane = Plane(view.ViewPlane),
            projection_plane = Plane(view.ProjPlane),
            scale = Finite(view.DbEntity.DScale),
            design_scale = Finite(view.DbEntity.Scale),
            origin = new[] { Finite(view.ViewPlane.Origin.X), Finite(view.ViewPlane.Origin.Y), Finite(view.ViewPlane.Origin.Z) }
        };
    }
    /// <summary>
    /// Builds one JSON snapshot in a single read transaction. With allowPaperViews, layout views
    /// are also recorded and each recorded entry is passed to a ModelInventoryBudget; without it,
    /// any layout view aborts with OUT_OF_SCOPE.
    /// </summary>
    internal static JsonElement Observe(Document doc, Action cancel, bool allowPaperViews = false)
    {
        var sections = new List<object>();
        var paperViews = new List<object>();
        var measured = allowPaperViews ? new ModelInventoryBudget(cancel) : null;
        var identityBudget = allowPaperViews ? new ModelInventoryBudget(cancel) : null;
        // Filters a set of ids. The plain path drops only erased ids, and effectively erased ones
        // when asked. The budgeted path also drops null and invalid ids and hands every kept
        // handle to identityBudget.
        IReadOnlyList<ObjectId> Inventory(IEnumerable<ObjectId> source, bool effective = false)
        {
            if (!allowPaperViews)
                return source.Where(id => !id.IsErased && (!effective || !id.IsEffectivelyErased)).ToArray();
            var result = new List<ObjectId>();
            foreach (var id in source)
            {
                cancel();
                if (id.IsNull || !id.IsValid || id.IsErased || effective && id.IsEffectivelyErased) continue;
                var handle = id.Handle.ToString();
                identityBudget!.Add(handle);
                result.Add(id);
            }
            return result;
        }
        var active = McDocument.ActiveDocument;
        // The MultiCAD active document must still be this document's file, compared by full path
        // without case, because every id conversion below uses the active document's ID.
        Need(active is not null && string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(doc.Name), StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "MultiCAD context changed.");
        using var tx = doc.Database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        // Despite its name, this holds the block table records, used later to find layouts and to
        // list every block handle.
        var entities = Inventory(blocks.Cast<ObjectId>());
        var model = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var entityIds = Inventory(model.Cast<ObjectId>(), true);
        var layers = new List<object>();
        var bodiesList = new List<object>();
        var viewsList = new List<object>();
        // Each Model Space entity may yield up to four records: a section state, a general entity
        // row, a view summary and, for solids, body geometry.
        foreach (var id in entityIds)
        {
            cancel();
            var entity = tx.GetObject(id, OpenMode.ForRead) as Entity;
            Need(entity is not null && entity.OwnerId == model.ObjectId, "MODEL_STATE_UNAVAILABLE", "Invalid model entity ownership.");
            var mc = McObjectId.FromHandle(id.Handle.Value, active!.ID);
            var view = mc.IsNull ? null : mc.GetObjectOfType<DrawingView>();
            var section = mc.IsNull ? null : mc.GetObjectOfType<Section>();
            if (section is not null)
            {
                Need(section.ID == mc, "MODEL_STATE_UNAVAILABLE", "Section identity unavailable.");
                sections.Add(new { handle = id.Handle.ToString(), state = SectionViewState.Read(section, cancel) });
                measured?.Add(sections[^1]);
            }
            // Every entity gets this row, whether or not it is also a section, view or body; the
            // snapshot key for this list is "entities".
            layers.Add(new { handle = id.Handle.ToString(), type = entity!.GetType().FullName, layer = entity.LayerId.Handle.ToString(), color_index = entity.ColorIndex, visible = entity.Visible });
            measured?.Add(layers[^1]);
            if (view is not null)
            {
                Need(view.ID == mc, "ANALYSIS_LIMIT_EXCEEDED", "View identity is invalid.");
                viewsList.Add(ViewSummary(id.Handle.ToString(), view));
                measured?.Add(viewsList[^1]);
            }
            if (entity is Solid3d solid)
            {
                var m = solid.MassProperties;
                var e = solid.GeometricExtents;
                var body = mc.IsNull ? null : mc.GetObjectOfType<Mc3dSolid>();
                var parts = body?.GetPartContents(false);
                // A solid unknown to MultiCAD is allowed and gets null ids and empty contents; a
                // known body must report a matching id and a part list.
                Need(body is null || body.ID == mc && parts is not null, "MODEL_STATE_UNAVAILABLE", "Body part inventory unavailable.");
                bodiesList.Add(new { handle = id.Handle.ToString(), projection_id = mc.IsNull ? null : mc.ToString(), mc_id = body is null ? null : mc.ToString(), contents = parts?.Select(x => x.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray() ?? Array.Empty<string>(), geometry = new { volume = Finite(m.Volume), centroid = new[] { Finite(m.Centroid.X), Finite(m.Centroid.Y), Finite(m.Centroid.Z) }, min = new[] { Finite(e.MinPoint.X), Finite(e.MinPoint.Y), Finite(e.MinPoint.Z) }, max = new[] { Finite(e.MaxPoint.X), Finite(e.MaxPoint.Y), Finite(e.MaxPoint.Z) } } });
                measured?.Add(bodiesList[^1]);
            }
        }
        foreach (var layoutId in entities)
        {
            var layout = (BlockTableRecord)tx.GetObject(layoutId, OpenMode.ForRead);
            // Model Space was covered above, so only the other layout blocks are scanned here.
            if (!layout.IsLayout || layoutId == model.ObjectId) continue;
            foreach (var id in Inventory(layout.Cast<ObjectId>(), true))
            {
                cancel();
                var mc = McObjectId.FromHandle(id.Handle.Value, active!.ID);
                var view = mc.IsNull ? null : mc.GetObjectOfType<DrawingView>();
                if (!allowPaperViews)
                {
                    Need(view is null, "OUT_OF_SCOPE", "Existing paper-space drawing views are unsupported.");
                    continue;
                }
                if (view is null) continue;
                Need(view.ID == mc, "MODEL_STATE_UNAVAILABLE", "Paper view native identity is inconsistent.");
                var paperView = (Entity)tx.GetObject(id, OpenMode.ForRead);
                Need(paperView.OwnerId == layoutId, "MODEL_STATE_UNAVAILABLE", "Paper view has inconsistent layout ownership.");
                JsonElement? paperSectionState = null;
                // A paper view that retains a section also records that section's state, and the
                // section must resolve back to the same id.
                if (!view.SectionID.IsNull)
                {
                    var paperSection = view.SectionID.GetObjectOfType<Section>();
                    Need(paperSection is not null && paperSection.ID == view.SectionID, "MODEL_STATE_UNAVAILABLE", "Retained Paper view section identity is unavailable.");
                    paperSectionState = SectionViewState.Read(paperSection!, cancel);
                }
                var entry = new { handle = id.Handle.ToString(), layout = layoutId.Handle.ToString(), layout_id = layout.LayoutId.Handle.ToString(), properties = EntityAdapter.StoredProperties(paperView), metadata = CadDrawingViewEditState.Metadata(view), section_state = paperSectionState };
                measured!.Add(entry);
                paperViews.Add(entry);
            }
        }
        var vLayers = (LayerTable)tx.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
        var layerIds = Inventory(vLayers.Cast<ObjectId>(), false);
        // The VIEWS layer must still exist when the snapshot is taken; its handle is stored as
        // view_layer.
        Need(vLayers.Has("VIEWS"), "MODEL_STATE_UNAVAILABLE", "VIEWS layer is required.");
        // Layers are sorted by handle text, ordinally, so the order does not depend on table
        // iteration order.
        var snapshotLayers = layerIds.Select(id =>
    {
        cancel();
        var layer = (LayerTableRecord)tx.GetObject(id, OpenMode.ForRead);
        var item = new
        {
            handle = id.Handle.ToString(),
            name = layer.Name,
            color_index = layer.Color.ColorIndex,
            color_method = layer.Color.ColorMethod.ToString(),
            linetype = layer.LinetypeObjectId.Handle.ToString(),
            lineweight = (int)layer.LineWeight,
            off = layer.IsOff,
            frozen = layer.IsFrozen,
            locked = layer.IsLocked,
            plottable = layer.IsPlottable
        };
        measured?.Add(item);
        return item;
    }).OrderBy(x => x.handle, StringComparer.Ordinal).ToArray();
        var snapshot = new { current_layer = doc.Database.Clayer.Handle.ToString(), view_layer = vLayers["VIEWS"].Handle.ToString(), layers = snapshotLayers, entities = layers, blocks = entities.Select(x => x.Handle.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray(), bodies = bodiesList, views = viewsList, sections };
        // Without paper views the snapshot omits the paper_views key entirely rather than writing
        // an empty list.
        if (!allowPaperViews)
            return Wire.Element(new { snapshot.current_layer, snapshot.view_layer, snapshot.layers, snapshot.entities, snapshot.blocks, snapshot.bodies, snapshot.views, snapshot.sections });
        var paperSnapshot = new { snapshot.current_layer, snapshot.view_layer, snapshot.layers, snapshot.entities, snapshot.blocks, snapshot.bodies, snapshot.views, snapshot.sections, paper_views = paperViews };
        var element = Wire.Element(paperSnapshot);
        // The serialized paper snapshot is passed with a limit of 8 * 1024 * 1024 = 8,388,608
        // before being returned.
        CadDrawingViewLifecycleState345.Bytes(element, cancel, 8 * 1024 * 1024);
        return element;
    }
    /// <summary>
    /// Structural equality of two snapshots: objects need the same property count with every
    /// property matched by name, arrays compare pairwise in order, and strings, booleans and nulls
    /// compare by text.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        return a.ValueKind switch
        {
            JsonValueKind.Object => a.EnumerateObject().Count() == b.EnumerateObject().Count() && a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out var q) && Same(p.Value, q)),
            JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(x => Same(x.First, x.Second)),
            JsonValueKind.Number => Math.Abs(a.GetDouble() - b.GetDouble()) <= 1e-8 * Math.Max(1, Math.Max(Math.Abs(a.GetDouble()), Math.Abs(b.GetDouble()))),
            _ => a.ToString() == b.ToString()
        };
    }
    /// <summary>
    /// Creates the views after Preflight. Once native work has started, any failure before the
    /// commit is recorded is reported as an unknown outcome, never as a clean failure.
    /// </summary>
    public static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Places a view on a plane at z = 0 whose origin is the requested 2D point, with world X
        // and Y as its axes.
        Plane3d Place(Point2 point) => new(new McPoint(point.X, point.Y, 0), McVector.XAxis, McVector.YAxis);
        if (args.Operations[0] is CreateDrawingViewsEdit { LayoutHandle: not null })
            return PaperDrawingViewWriter356.Execute(args, state, job, context, log);
        // Writes a named checkpoint to the job log so an interrupted run shows how far it got.
        void Stage(string stage) => log.Write(job.Operation, job.OriginalRequestId, "view_write_checkpoint", 0, stage, job.OperationId);
        McUndoPoint? tracker = null;
        var started = false;
        var committed = false;
        var createdViews = new List<DrawingView>();
        // Created before any native work so that it can report every database object appended
        // during this operation; it is disposed in the outer finally on every path.
        var nativeChanges = new NativeOperationChanges(state.Document.Database);
        // Clears the field before stopping, so a second call, such as from the catch block after a
        // failed stop, does nothing.
        void StopTracking()
        {
            var current = tracker;
            tracker = null;
            if (current is null) return;
            try { current.Stop(); }
            finally { current.Dispose(); }
        }
        try
        {
            var spec = (CreateDrawingViewsEdit)args.Operations[0];
            List<McObjectId> sources;
            // Sources are resolved again in a short transaction that is disposed before native
            // editing starts, and the id set is kept for Verify.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) sources = ResolveSources(spec, state, tx, job.CheckCancellation);
            var expectedSources = sources.ToHashSet();
            job.CheckCancellation();
            // The undo tracker must be running before the first view is created, so the rollback
            // path can undo everything added after this point.
            tracker = new McUndoPoint(false);
            tracker.Start();
            started = true;
            Stage("tracking_started");
            // Geometry settings (direction, section flag, sources, both planes) are applied before
            // the view is added to the document; name and scales are set after it is added.
            var front = new DrawingView();
            front.DirectionType = ViewDirectionType.FrontLeftBottom;
            front.SetIsSection(false);
            front.Set3dEntsIds(sources, true);
            front.ProjPlane = ProjectionPlane(spec);
            front.ViewPlane = Place(spec.FrontOrigin);
            front.DbEntity.AddToCurrentDocument();
            front.Name = spec.NamePrefix + " Front";
            front.DbEntity.DScale = spec.Scale;
            // The design scale is always 1.0 and the requested value goes to DScale; Verify checks
            // both exactly.
            front.DbEntity.Scale = 1.0;
            job.CheckCancellation();
            createdViews.Add(front);
            if (spec.TopOrigin is { } top)
            {
                // Child views are created from the front view, so they share its sources and
                // projection plane.
                var child = front.CreateChildView(ViewDirectionType.TopDown, Place(top));
                child.DbEntity.AddToCurrentDocument();
                child.Name = spec.NamePrefix + " Top";
                child.DbEntity.DScale = spec.Scale;
                child.DbEntity.Scale = 1.0;
                createdViews.Add(child);
            }
            foreach (var projected in spec.ProjectedViews)
            {
                job.CheckCancellation();
                var projection = Projection(projected.Direction);
                var child = front.CreateChildView(projection.Type, Place(projected.Origin));
                child.DbEntity.AddToCurrentDocument();
                child.Name = spec.NamePrefix + " " + projection.Name;
                child.DbEntity.DScale = spec.Scale;
                child.DbEntity.Scale = 1.0;
                createdViews.Add(child);
            }
            Stage("update_before");
            // Forces MultiCAD to compute all projections so Verify sees real geometry rather than
            // unbuilt views.
            McObjectManager.UpdateAll();
            Stage("update_returned");
            job.CheckCancellation();
            Verify();
            job.CheckCancellation();
            // After BeginCommit the operation counts as committed: any later failure is reported
            // as an unknown outcome, and the undo tracker is no longer used for rollback.
            job.BeginCommit();
            committed = true;
            Stage("tracking_close_before");
            StopTracking();
            // Verifies again after tracking has stopped, in case closing the tracker changed the
            // views.
            Verify();
            var identities = new Dictionary<McObjectId, string>();
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // Resolve each created object inside the actual database and require it to be Model Space.
                var model = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
                var expected = createdViews.Select(v => v.ID).ToHashSet();
                // Of the objects appended during the operation, only those whose MultiCAD ids
                // match a created view are kept; each must be owned by Model Space and appear
                // exactly once.
                foreach (var id in nativeChanges.Appended)
                {
                    var mc = McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID);
                    if (expected.Contains(mc))
                    {
                        var entity = tx.GetObject(id, OpenMode.ForRead) as Entity;
                        Need(entity is not null && entity.OwnerId == model, "OBJECT_IDENTITY_MISMATCH", "Created view is outside Model Space.");
                        Need(identities.TryAdd(mc, id.Handle.ToString()), "OBJECT_IDENTITY_MISMATCH", "Created view has ambiguous native representations.");
                    }
                }
                // Every created view must have found its native handle, or the changes below could
                // not reference them.
                Need(identities.Count == expected.Count, "OBJECT_IDENTITY_MISMATCH", "Cannot resolve each created view representation.");
            }
            // Each change points to the view's native handle and carries the view name that was
            // assigned.
            var changes = createdViews.Select(v => new StructureChange(0, "create_drawing_views", new EntityRef(args.BridgeId, args.DocumentId, identities[v.ID]), "drawing_view", v.Name, true)).ToArray();
            var committedResult = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, changes, "not_guaranteed"), context, ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]);
            job.RecordCommit(committedResult);
            Stage("commit_recorded");
            return committedResult;

            // Checks each created view: status Ok, not suppressed, exact requested scales, source
            // set equal to the resolved sources, and at least one geometry item. The returned
            // items are disposed once each, even when a check fails.
            void Verify()
            {
                foreach (var view in createdViews)
                {
                    job.CheckCancellation();
                    var visible = view.GetTop3dEntitiesInView();
                    Need(view.Status.ToString() == "Ok" && !view.IsSuppressed && view.DbEntity.DScale == spec.Scale && view.DbEntity.Scale == 1.0, "MODEL_UPDATE_FAILED", "Created view status or scale differs from the request.");
                    Need(visible is not null && expectedSources.SetEquals(visible), "MODEL_UPDATE_FAILED", "A created view lost or added source bodies.");
                    var atoms = view.GetViewGeometry(true, 0);
                    try { Need(atoms is not null && atoms.Count > 0, "MODEL_UPDATE_FAILED", "A created projection has no geometry."); }
                    finally { if (atoms is not null) foreach (var atom in atoms.Distinct<object>(ReferenceEqualityComparer.Instance)) if (atom is IDisposable disposable) disposable.Dispose(); }
                }
            }
        }
        catch (Exception ex)
        {
            // A commit recorded before the failure wins, so the caller still receives the success
            // result.
            var commit = job.CommittedResult;
            if (commit is not null)
                return commit;
            var rolledBack = false;
            Exception? rollbackFailure = null;
            try
            {
                // Rollback runs only when native work started and the commit was not reached;
                // otherwise the tracker is simply stopped.
                if (started && !committed && tracker is not null)
                {
                    // Undo the tracker when possible, then report an unknown post-attempt outcome.
                    Stage("rollback_before");
                    tracker.Undo(true);
                    StopTracking();
                    McObjectManager.UpdateAll();
                    // An undo is not verified, so the result stays unknown even when Undo and the
                    // update both return normally.
                    rolledBack = false;
                    Stage("rollback_unverified");
                }
                else StopTracking();
            }
            catch (Exception rollbackEx) { rollbackFailure = rollbackEx; }
            // The outcome is unknown when the commit was reached, when rollback threw, or when
            // native work started; only failures before tracking started report their own code.
            var unknown = committed || rollbackFailure is not null || started && !rolledBack;
            // Domain errors keep their code, cancellation becomes CANCELLED, and any other
            // exception becomes MODEL_UPDATE_FAILED.
            var code = ex is DomainException de ? de.Error.code : ex is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown ? "Drawing-view outcome could not be verified; inspect the affected body and view history. Replay only the identical request." : "Drawing-view creation failed; inspect the structured outcome.", unknown ? "unknown" : rolledBack ? "rolled_back" : "not_started", context, new { exception = ex.GetType().Name, code, rollback = rollbackFailure?.GetType().Name });
        }
        finally { nativeChanges.Dispose(); }
    }
}
