/*
 * Erases whole native 3D models selected by handle in Model Space, along with any plain entities
 * named in the same request. Handles decides whether this writer applies to a request. Capture
 * validates the document context and gathers each model root's owned history. It refuses when any
 * retained object still depends on the erase scope, and it returns a Plan without writing
 * anything. Preflight and ReadAssessment only run Capture. Execute captures again, erases native
 * bodies under an undo point, then erases the ordinary targets through CadModifier. Verification
 * is deferred, and it shares the tracker, plan, started and stage locals with Fail.
 */
using System.Text.Json;
using HostMgd.ApplicationServices;
using System.Runtime.CompilerServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Section = Multicad.Mc3D.Section;

namespace NanoCADBridge;

internal static class ModelBodyEraseWriter429
{
    /// <summary>
    /// Throws a non-retryable DomainException carrying the code, message and details when ok is
    /// false. The DoesNotReturnIf(false) attribute lets flow analysis treat every null test inside
    /// ok as true after the call, so a later use such as entity.LayerId compiles without nullable
    /// warnings.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message,
        object? details = null)
    {
        if (!ok) throw new DomainException(code, message, false, details);
    }

    /// <summary>
    /// Returns true only when three things hold: the request has at least one EraseSpec, assemblies
    /// named mapimgd and MapiBaseTypes are loaded (names compared case-insensitively), and some
    /// erase handle is a Solid3d backed by a native Mc3dSolid.
    /// </summary>
    internal static bool Handles(ModifyArguments args, DocumentState state, Transaction tx)
    {
        // Cheap early exit, taken before any assembly scan or native lookup.
        if (!args.Operations.Any(op => op is EraseSpec)) return false;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The short-circuit && means HasNative is reached only when both assemblies are present.
        // NoInlining on HasNative keeps its Multicad references out of this method's own compiled
        // body.
        return assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes") && HasNative(args, state, tx);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool HasNative(ModifyArguments args, DocumentState state, Transaction tx)
    {
        // Without an active native document, no handle can be mapped to a native id, so the
        // request is not claimed.
        var active = McDocument.ActiveDocument;
        if (active is null) return false;
        // Walks the handles of every EraseSpec in the request and stops at the first one that has
        // a native body.
        foreach (var handle in args.Operations.OfType<EraseSpec>().SelectMany(static op => op.Handles))
        {
            var raw = CadStructureWriter.Find(state.Document.Database, handle);
            // Only Solid3d entities can carry a native model, so lines, blocks and other entities
            // are skipped.
            if (tx.GetObject(raw, OpenMode.ForRead) is not Solid3d) continue;
            // Converts the drawing handle into a native id inside the active document. A null id
            // means the entity has no native counterpart.
            var nativeId = McObjectId.FromHandle(raw.Handle.Value, active.ID);
            if (!nativeId.IsNull && nativeId.GetObjectOfType<Mc3dSolid>() is not null) return true;
        }

        return false;
    }

    /// <summary>
    /// Read-only validation that either throws a DomainException or returns a Plan. The cancel
    /// delegate is called between steps and is expected to throw to abort. Execute, Preflight and
    /// ReadAssessment all depend on this method raising every refusal before any native erase
    /// starts.
    /// </summary>
    static Plan Capture(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "Whole native model deletion requires Model Space.");
        // A request that mixes erasures with other operation kinds is rejected outright, while
        // several erase operations may be combined.
        Need(args.Operations.All(static op => op is EraseSpec), "INVALID_OPERATION_ORDER",
            "Batch whole-model erasures separately from other edits; all selected erase targets can share one request.");
        var db = state.Document.Database;
        var space = CadWriteSpace.Resolve(db, tx, args.TargetSpace);
        var document = McDocument.ActiveDocument;
        var top = document?.TopDoc;
        // Three conditions must hold together: the host's active document is the one being edited,
        // a native document and its top document exist, and the top document's model space maps to
        // the same OldIdPtr as the resolved target space.
        Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument == state.Document &&
            document is not null && top is not null && top.ModelSpaceId.ToOldIdPtr() == space.OldIdPtr,
            "DOCUMENT_CONTEXT_MISMATCH", "The current native drawing does not match the requested Model Space.");
        // Flattens and deduplicates the handles with ordinal comparison. For example, operations
        // ["A1","A1"] and ["B2"] give ["A1","B2"], so rawTargets.Add below never meets a duplicate
        // key.
        var handles = args.Operations.SelectMany(static op => op.Handles).Distinct(StringComparer.Ordinal).ToArray();
        var roots = new List<Root>();
        var explicitlySelected = new HashSet<McObjectId>();
        var rawTargets = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        foreach (var handle in handles)
        {
            // Cancellation is checked once per handle so a large selection can be aborted part-way
            // through.
            cancel();
            var raw = CadStructureWriter.Find(db, handle);
            var entity = tx.GetObject(raw, OpenMode.ForRead) as Entity;
            // The entity must be owned directly by the Model Space record, so entities nested
            // inside blocks are refused.
            Need(entity is not null && entity.OwnerId == space, "OUT_OF_SCOPE",
                "Erase selects existing top-level entities in the requested Model Space.", new { handle });
            rawTargets.Add(handle, raw);
            var layer = (LayerTableRecord)tx.GetObject(entity.LayerId, OpenMode.ForRead);
            Need(!layer.IsLocked && !layer.IsDependent, "LAYER_UNAVAILABLE",
                "The selected entity's layer is locked or externally owned.", new { handle });
            // Every selected entity that has a native id is recorded here, whatever its type.
            // Later dependency checks then count it as leaving with the erase rather than as a
            // retained dependent.
            var rawNativeId = McObjectId.FromHandle(raw.Handle.Value, document.ID);
            if (!rawNativeId.IsNull) explicitlySelected.Add(rawNativeId);
            // Only the exact Solid3d type is tried as a native root, not subclasses. Anything that
            // falls through stays an ordinary target, which is erased through CadModifier.
            if (entity.GetType() != typeof(Solid3d) || rawNativeId.IsNull) continue;
            var body = rawNativeId.GetObjectOfType<Mc3dSolid>();
            if (body is null) continue;
            // Guards against a native lookup that resolves the requested id to a different object.
            Need(body.ID == rawNativeId, "OBJECT_IDENTITY_MISMATCH",
                "The selected native model owner is unavailable.", new { handle });
            // Non-parametric Mc3dAlienSolid bodies take the stricter DirectRoot checks instead of
            // history discovery.
            if (rawNativeId.QueryObjectType() == typeof(Mc3dAlienSolid))
            {
                roots.Add(DirectRoot(handle, raw, (Solid3d)entity, body, document, top, space, state, tx, cancel));
                continue;
            }

            // For parametric models, the selected entity must be the body's one current drawing
            // representation, not a stale or alternate one.
            Need(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == raw,
                "OBJECT_IDENTITY_MISMATCH",
                "Select the unique current representation of the complete native model.", new { handle });
            // An operand that another Boolean feature consumes cannot be removed on its own, so
            // only bodies with a null host Boolean feature pass.
            var owner = body.HostBooleanFeatureID;
            Need(owner.IsNull, "OUT_OF_SCOPE",
                "Select a standalone complete model rather than an operand owned by another Boolean feature.",
                new { handle });
            var ownerDocument = ModelProfileDiscovery348.OwnerDocument(body, state);
            var contents = new List<McObjectId>();
            // Collects the body's history ids, deduplicated. Each id is re-read and filtered,
            // because the inventory may name items that belong to other hosts.
            foreach (var itemId in ModelInventoryBudget.History(body, cancel).Distinct())
            {
                cancel();
                var item = itemId.GetObjectOfType<HistoryItem>();
                if (item is null) continue;
                Need(item.ID == itemId, "OBJECT_IDENTITY_MISMATCH",
                    "A model history lookup returned another native identity.", new { handle, native_id = itemId.ToString() });
                // Keeps only the body itself and items hosted by this body. Other history entries
                // are skipped silently rather than rejected.
                if (itemId != body.ID && item.HostSolidID != body.ID) continue;
                // Each kept item must live in the same native document as the body's owner.
                Need(item.DbEntity.Document?.ID == ownerDocument.ID, "DEPENDENCY_OWNERSHIP_MISMATCH",
                    "An owned model history item has another native document.",
                    new { handle, native_id = itemId.ToString() });
                contents.Add(itemId);
            }

            roots.Add(new Root(handle, raw, body.ID, body, contents.ToArray()));
        }

        // Fails when every selected handle turned out to be an ordinary entity, because this
        // writer is only for requests that contain a native model.
        Need(roots.Count > 0, "OBJECT_IDENTITY_MISMATCH", "No selected native model root remains.");
        // The working scope holds each root's history, the body, its owned alien data and every
        // explicitly selected native id. It grows below with sketch inputs that will be
        // auto-erased.
        var scope = roots.SelectMany(static r => r.Contents.Append(r.Body.ID)
                .Concat(r.OwnedAlienData.Select(static data => data.Id)))
            .Concat(explicitlySelected)
            .ToHashSet();
        // The same set without the explicit selections. It becomes Plan.Scope and is the set
        // counted after erasure.
        var nativeScope = roots.SelectMany(static r => r.Contents.Append(r.Body.ID)
                .Concat(r.OwnedAlienData.Select(static data => data.Id)))
            .ToHashSet();
        var autoErasedInputs = new HashSet<McObjectId>();
        // Documents to search for retained objects: each root's owner document, plus the active
        // and top documents. They are deduplicated by ID and the first instance of each is kept.
        var validationDocuments = roots.Select(r => r.DirectOwner ?? ModelProfileDiscovery348.OwnerDocument(r.Body, state))
            .Append(document).Append(top)
            .GroupBy(static d => d.ID).Select(static g => g.First()).ToArray();
        // History items in those documents that stay after the erase: anything outside the native
        // scope and not explicitly selected.
        var retainedIds = validationDocuments
            .SelectMany(d => ModelProfileDiscovery348.Ids<HistoryItem>(d, cancel))
            .Distinct().ToArray()
            .Where(id => !nativeScope.Contains(id) && !explicitlySelected.Contains(id))
            .ToArray();
        // Retained planar sketches that are not yet erased. They are used to detect a sketch input
        // that another surviving sketch shares.
        var sketches = retainedIds.Select(static id => id.GetObjectOfType<PlanarSketch>()).Where(static s => s is not null
                && s.Status.ToString() != "Erased").ToArray();
        foreach (var root in roots)
        {
            // Every item leaving with a root is checked against the objects that depend on it.
            foreach (var id in root.Contents.Append(root.Body.ID).Distinct())
            {
                cancel();
                var item = id.GetObjectOfType<HistoryItem>();
                Need(item is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                    "A selected native item disappeared before erasure.");
                var dependents = item.GetDependent();
                Need(dependents is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                    "Native dependent inventory is unavailable.");
                foreach (var dependentId in dependents)
                {
                    cancel();
                    // Dependents already in scope go away with the model and are allowed.
                    if (scope.Contains(dependentId)) continue;
                    var dependent = dependentId.GetObjectOfType<HistoryItem>();
                    // A dependent outside the scope is tolerated only when it resolves to itself
                    // and is already erased. Any other outside dependent stops the erase.
                    Need(dependent is not null && dependent.ID == dependentId && dependent.Status.ToString() == "Erased",
                        "MODEL_HAS_EXTERNAL_DEPENDENTS",
                        "A retained native object depends on the selected model; include the intended dependent model or retain this source.",
                        new { handle = root.Handle, native_id = dependentId.ToString() });
                }

                // A planar sketch set to auto-erase its included objects will take its members
                // with it, so each member outside the scope has to be checked.
                if (item is not PlanarSketch sketch || !sketch.AutoeraseOfInclObjects) continue;
                var members = sketch.GetContainingObjects(true, false, true);
                Need(members is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                    "The selected sketch's auto-erased input inventory is unavailable.");
                foreach (var memberId in members)
                {
                    cancel();
                    if (scope.Contains(memberId)) continue;
                    var member = memberId.GetObject();
                    // A member counts as the sketch's own top entity when it is an McEntity with
                    // the right id, its parent is the sketch, and it is in the sketch's document.
                    var topEntity = member is McEntity ent && ent.ID == memberId &&
                                       ent.DbEntity.ParentId == sketch.ID &&
                                       ent.DbEntity.Document?.ID == sketch.DbEntity.Document.ID;
                    // A member with no object wrapper still qualifies when the sketch contains it
                    // and yields non-null geometry for it. The geometry is disposed as soon as it
                    // has been checked.
                    var sketchGeometry = member is null && sketch.ContainsObject(memberId);
                    if (sketchGeometry)
                    {
                        using var geometry = sketch.GetItemGeometry(memberId, false);
                        sketchGeometry = geometry != null;
                    }
                    // Rejects members that are neither kind, and members contained in any retained
                    // sketch, because erasing them would damage an unselected source.
                    Need((topEntity || sketchGeometry) &&
                              !sketches.Any(peer => peer.ContainsObject(memberId)),
                        "MODEL_ERASE_SHARED_INPUT",
                        "Native sketch erasure would also remove an unselected external or shared source. Select that source only if its removal is intended.",
                        new { handle = root.Handle, sketch = sketch.ID.ToString(), native_id = memberId.ToString() });
                    // Accepted members join the scope so later checks treat them as leaving, and
                    // they are also recorded for ReadAssessment.
                    scope.Add(memberId);
                    autoErasedInputs.Add(memberId);
                }
            }
        }

        // Reports whether an input is in scope directly or through its parent or host feature.
        // Because && binds before ||, each of the two ids counts only when it is not null and is
        // in scope. Example: a retained item whose input is a face parented to a selected body
        // returns true and is rejected.
        bool TouchesScope(McObjectId input)
        {
            if (input.IsNull) return false;
            if (scope.Contains(input)) return true;
            var parentId = input.GetParentId(false);
            var hostId = input.GetHostFeatureOrParentId(false);
            return !parentId.IsNull && scope.Contains(parentId) || !hostId.IsNull && scope.Contains(hostId);
        }

        // Drawing views and sections found by document search.
        var sketchOwnerIds = validationDocuments
            .SelectMany(d => ModelProfileDiscovery348.Ids<DrawingView>(d, cancel)
                .Concat(ModelProfileDiscovery348.Ids<Section>(d, cancel))).ToHashSet();
        var tables = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        // The block table is scanned as well so that views and sections placed in any local block
        // record are found. Dependent and xref/overlay records are skipped.
        foreach (ObjectId recordId in tables)
        {
            cancel();
            var record = (BlockTableRecord)tx.GetObject(recordId, OpenMode.ForRead);
            if (record.IsDependent || record.IsFromExternalReference || record.IsFromOverlayReference) continue;
            foreach (ObjectId id in record)
            {
                cancel();
                // Erased entries are skipped, and so are entries with no native id.
                if (id.IsErased || id.IsEffectivelyErased) continue;
                var nativeId = McObjectId.FromHandle(id.Handle.Value, document.ID);
                if (nativeId.IsNull) continue;
                if (nativeId.GetObjectOfType<DrawingView>() is not null ||
                    nativeId.GetObjectOfType<Section>() is not null) sketchOwnerIds.Add(nativeId);
            }
        }

        // Every retained view or section that is not already erased must not draw its 3D inputs
        // from the erase scope.
        foreach (var id in sketchOwnerIds.Where(id => !scope.Contains(id)))
        {
            cancel();
            // The cast to HistoryItem? lets ?? combine the two unrelated lookups into one
            // variable.
            var sketch = (HistoryItem?)id.GetObjectOfType<DrawingView>() ?? id.GetObjectOfType<Section>();
            Need(sketch is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "A retained documentation object disappeared before erasure.");
            Need(sketch.ID == id, "OBJECT_IDENTITY_MISMATCH",
                "Documentation lookup returned another native identity.");
            if (sketch.Status.ToString() == "Erased") continue;
            // Views and sections report their 3D inputs through different calls, chosen here by
            // type.
            var inputs = sketch is DrawingView view ? view.GetTop3dEntitiesInView() : ((Section)sketch).GetTop3dEntitiesForSectioning();
            Need(inputs is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "A retained view or section source inventory is unavailable.");
            foreach (var inputId in inputs)
                Need(
                    !TouchesScope(inputId), "MODEL_HAS_EXTERNAL_DEPENDENTS",
                    "Retained drawing documentation refers to the selected model. Explicitly retire its supported views and section/cut owners before erasing this source.",
                    new { id = id.ToString(), native_id = inputId.ToString(), kind = sketch is DrawingView ? "drawing_view" : "section" });
        }

        // Every retained, non-erased history item is checked for inputs that point into the scope.
        foreach (var id in retainedIds)
        {
            cancel();
            var item = id.GetObjectOfType<HistoryItem>();
            if (item is null || item.Status.ToString() == "Erased") continue;
            // Both the ordinary and the critical dependency lists are checked, and a missing list
            // is treated as a refusal rather than as empty.
            var inputs = item.GetDependsOn(false, false);
            var critical = item.GetCriticalDependsOn();
            Need(inputs is not null && critical is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "A retained native object's input inventory is unavailable.");
            foreach (var inputId in inputs.Concat(critical))
            {
                cancel();
                Need(!TouchesScope(inputId), "MODEL_HAS_EXTERNAL_DEPENDENTS",
                    "A retained native object consumes the selected model or one of its inputs.",
                    new { id = id.ToString(), native_id = inputId.ToString() });
            }

            // Projection sketches, planar sketches and profiles carry extra source links outside
            // their dependency lists, so each link is tested separately.
            if (item is ProjectionSketchEnt projection)
                Need(!TouchesScope(projection.SrcObjectID),
                    "MODEL_HAS_EXTERNAL_DEPENDENTS",
                    "A retained native projection refers to the selected model.", new { id = id.ToString() });
            if (item is PlanarSketch planarSketch)
                Need(!TouchesScope(planarSketch.PlanarEntityID), "MODEL_HAS_EXTERNAL_DEPENDENTS",
                    "A retained native sketch uses a selected support.", new { id = id.ToString() });
            if (item is SketchProfile profile)
                Need(!TouchesScope(profile.ParentSketchID) &&
                        !TouchesScope(profile.Dependent3dFeatureID), "MODEL_HAS_EXTERNAL_DEPENDENTS",
                    "A retained native profile is linked to the selected model.", new { id = id.ToString() });
        }

        // Handles without a native root become ordinary targets. Each one is wrapped in its own
        // single-handle EraseSpec, and `with` copies the other request fields. Execute relies on
        // exactly one handle per operation when it reads Handles[0].
        var nativeHandles = roots.Select(static r => r.Handle).ToHashSet(StringComparer.Ordinal);
        var ordinary = args with
        {
            Operations = handles.Where(h => !nativeHandles.Contains(h)).Select(static h => new EraseSpec([h]))
                .ToArray()
        };
        // Resolving and previewing the ordinary erasures now makes their failures surface during
        // capture, before Execute erases any native body.
        if (ordinary.Operations.Length > 0)
        {
            var resolved = CadModifier.Resolve(ordinary, db, tx, cancel);
            CadModifier.Preview(ordinary, resolved, tx, cancel);
        }

        // Targets keeps every distinct handle, native and ordinary. Scope is the native set
        // without explicit selections.
        return new Plan(roots.ToArray(), handles, rawTargets, nativeScope.ToArray(), ordinary)
            { AutoErasedInputs = autoErasedInputs.ToArray() };
    }

    /// <summary>
    /// Validates a non-parametric native solid that has no parametric history. It requires that the
    /// solid belongs to the current top document and has exactly one Model Space representation. It
    /// also requires that the solid is standalone, carries no history or fields, and passes the
    /// geometry check. All of its children must be proven-owned alien data, every dependency must
    /// stay within itself and those children, and any persistent reactors must be inactive. It
    /// returns a root whose Contents is only the body.
    /// </summary>
    static Root DirectRoot(string handle, ObjectId rawId, Solid3d raw, Mc3dSolid body, McDocument drawing, McDocument top,
        ObjectId space, DocumentState state, Transaction tx, Action cancel)
    {
        var nativeId = body.ID;
        Need(nativeId.IdHostTopDoc == top.ID, "DOCUMENT_CONTEXT_MISMATCH",
            "The direct source belongs to another native drawing.", new { handle });
        // Scans Model Space for live Solid3d entities that map to the same native body. For
        // example, two representations, or one representation that is not the selected entity, are
        // both refused.
        var representations = ((BlockTableRecord)tx.GetObject(space, OpenMode.ForRead)).Cast<ObjectId>()
            .Where(id =>
            {
                cancel();
                return !id.IsErased && !id.IsEffectivelyErased && tx.GetObject(id, OpenMode.ForRead) is Solid3d &&
                       McObjectId.FromHandle(id.Handle.Value, drawing.ID) == body.ID;
            }).ToArray();
        Need(representations.Length == 1 && representations[0] == rawId, "OBJECT_IDENTITY_MISMATCH",
            "The direct source has no unique current Model Space representation.", new { handle });
        nativeId = body.ID;
        var alien = nativeId.GetObjectOfType<Mc3dAlienSolid>();
        Need(alien is not null && alien.ID == body.ID && body.HostBooleanFeatureID.IsNull &&
             alien.HostSmFlattenFeature.IsNull, "UNSUPPORTED_SOLID_HISTORY",
            "A direct erase requires a standalone solid rather than a Boolean operand or sheet-unfold result.",
            new { handle });
        // Direct erasure requires a plain Solid3d, so solids with recorded or shown history or
        // with fields are refused.
        Need(!raw.RecordHistory && !raw.ShowHistory && !raw.HasFields, "UNSUPPORTED_SOLID_HISTORY",
            "Direct erasure requires an exact native Solid3d without enabled history or fields.", new { handle });
        CadSolidEditor.CheckGeometry(raw, cancel);
        var directEntity = ((McEntity)body).DbEntity;
        var owner = directEntity?.Document;
        // The body's entity must have a real owner document whose top document is the current one.
        Need(directEntity is not null && owner is not null &&
            !owner.ID.IsNull && owner.TopDoc?.ID == top.ID,
            "DEPENDENCY_OWNERSHIP_MISMATCH",
            "The direct source has no actual local native owner document.", new { handle });
        var childIds = directEntity.ChildrenIds;
        var owned = directEntity.GetChildrenIdsEx(ChildrenSysFilterType.AlienSolidData);
        // Both child lists must be duplicate-free and must hold the same ids, so every child is
        // classified as alien solid data. Example: children {c1,c2} with filtered {c1} is refused.
        Need(childIds is not null && owned is not null &&
            childIds.Count == childIds.Distinct().Count() && owned.Count == owned.Distinct().Count() &&
            childIds.ToHashSet().SetEquals(owned),
            "DEPENDENCY_OWNERSHIP_MISMATCH",
            "The direct source has unavailable or unclassified owned child objects.", new { handle });
        ModelInventoryBudget.Ids(owned, cancel);
        // The body and its owned children form the closed set that every dependency and history
        // entry must stay within.
        var ownedScope = owned.Append(body.ID).ToHashSet();
        // Each owned child is checked in turn, and the first failing child throws with full
        // observation context.
        var alienData = owned.Select(id => ReadOwnedAlienData(
            handle, id, body.ID, owner.ID, top.ID, drawing.ID, rawId, state, ownedScope, cancel)).ToArray();
        nativeId = body.ID;
        var item = nativeId.GetObjectOfType<HistoryItem>();
        var contents = ModelInventoryBudget.History(body, cancel);
        // The body's history item must be Ok and not suppressed. Its history must include the
        // body, contain no duplicates, and stay within the owned set, and its last part item must
        // be owned too.
        Need(item is not null && item.ID == body.ID && !item.IsSuppressed && item.Status.ToString() == "Ok" &&
            contents.Contains(body.ID) &&
            contents.Distinct().Count() == contents.Count && contents.All(ownedScope.Contains) &&
            ownedScope.Contains(body.LastPartItemID), "MODEL_HAS_EXTERNAL_DEPENDENTS",
            "The direct source has retained drawing documentation or other native history outside its exact owned self/data scope.",
            new { handle });
        var needsNative = item!.GetDependsOn(false, false); var critical = item.GetCriticalDependsOn();
        var retained = item.GetDependent();
        // Any dependency or dependent reaching outside the owned set, such as a retained drawing
        // view, stops the erase.
        Need(needsNative is not null && critical is not null && retained is not null &&
            needsNative.Concat(critical).Concat(retained).All(ownedScope.Contains), "MODEL_HAS_EXTERNAL_DEPENDENTS",
            "Retained native dependencies refer to the direct source. Explicitly retire its supported documentation owners before source erasure.",
            new { handle });
        // Each persistent reactor on the solid is observed. An observation that cannot be
        // classified is rethrown with its facts, and an active reactor is refused.
        using var persistent = raw.GetPersistentReactorIds();
        foreach (ObjectId id in persistent)
        {
            cancel();
            var observation = CadPersistentReferenceObservation.Read(raw, id, tx, cancel);
            bool inactive;
            try { inactive = NativePersistentReferences.IsInactive(observation.State); }
            catch (DomainException ex) { throw new DomainException(
                "UNSUPPORTED_SOLID_DEPENDENCIES", "The direct source has an unavailable or foreign persistent reference.",
                false, new { handle, facts = observation.Facts, error = ex.Error }); }
            Need(inactive, "UNSUPPORTED_SOLID_DEPENDENCIES",
                "The direct source has a live persistent reactor requiring its owning route.", new { handle,
                facts = observation.Facts });
        }
        return new Root(handle, rawId, body.ID, body, [body.ID])
        {
            DirectOwner = owner, DirectEntity = directEntity, OwnedAlienData = alienData
        };
    }

    /// <summary>
    /// Observes one alien-data child in named phases and returns it only when its identity,
    /// ownership and dependencies all check out. Any failure is rethrown as a DomainException whose
    /// details include Context(), showing how far observation got.
    /// </summary>
    static AlienData ReadOwnedAlienData(
        string handle, McObjectId id, McObjectId parent, McObjectId document, McObjectId topDocument,
        McObjectId drawingDocument, ObjectId rootPhysical, DocumentState state, HashSet<McObjectId> owned,
        Action cancel)
    {
        // The class id the child is expected to report. It is compared with the queried type id
        // below.
        var expectedClass = new Guid("0000001B-3D3D-AAAA-AAAA-050B00000000");
        // Updated before each step so the failure context names the step that failed.
        var phase = "native_identity";
        Guid? actualClass = null;
        string? reportedType = null;
        string? objectType = null;
        string? objectId = null;
        string? solidType = null;
        string? solidId = null;
        string? typeObservationError = null;
        object? genericEntity = null;
        object? solidEntity = null;
        object? ownerAssociation = null;
        object? solidAfterAssociation = null;
        // Built only when an exception is caught, so it captures the latest values of phase and of
        // every observation variable.
        object Context() => new
        {
            handle,
            child = id.ToString(),
            phase,
            expected_class = expectedClass.ToString("B"),
            actual_class = actualClass?.ToString("B"),
            actual_class_incompatible = actualClass is { } valid && valid != Guid.Empty,
            type_observation_error = typeObservationError,
            native_api = "IMcDbEntity.GetChildrenIdsEx(ChildrenSysFilter_AlienSolidData)",
            reported_type = reportedType,
            object_type = objectType,
            object_id = objectId,
            solid_type = solidType,
            solid_id = solidId,
            parent = parent.ToString(),
            document = document.ToString(),
            top_document = topDocument.ToString(),
            generic_entity = genericEntity,
            solid_entity = solidEntity,
            owner_association = ownerAssociation,
            solid_after_association = solidAfterAssociation
        };
        (bool Proven, bool Consistent) EntityOwnership(McDbEntity? entity, Action<object?> record)
        {
            // EntityOwnership returns (Proven, Consistent) for one entity view. The record
            // callback receives every field observed, even when the check throws partway through.
            string? genericIdText = null, genericParentText = null, physicalDocumentText = null, ownerDocumentText = null,
                genericDocumentText = null, genericTopText = null, observationError = null;
            bool? genericIdMatch = null, genericParentMatch = null, physicalDocumentMatch = null, ownerDocumentMatch = null,
                genericDocumentMatch = null, genericTopMatch = null, proven = null, consistent = null;
            uint? status = null;
            try
            {
                // A missing entity view is reported as not proven but not conflicting, so the
                // callers' Consistent checks still pass.
                if (entity is null)
                {
                    proven = false;
                    consistent = true;
                    return (false, true);
                }

                // Maps the entity's drawing object back to a native object. A null Entity gives
                // IntPtr.Zero, which is then rejected by the next check.
                var genericObject = McObjectId.FromOldIdPtr(entity.Entity?.ObjectId.OldIdPtr ?? IntPtr.Zero).GetObject();
                Need(genericObject is not null, "CAPABILITY_UNAVAILABLE",
                    "The owned data database view has no actual native entity identity.");
                var genericId = genericObject.ID;
                genericIdText = genericId.ToString();
                genericIdMatch = genericId == id;
                var genericParent = entity.ParentId;
                genericParentText = genericParent.IsNull ? null : genericParent.ToString();
                genericParentMatch = genericParent == parent;
                var genericDocument = genericId.IdHostDoc;
                genericDocumentText = genericDocument.IsNull ? null : genericDocument.ToString();
                // A null host document yields a null match, meaning unknown rather than a
                // conflict. The top, physical and owner document checks follow the same pattern.
                genericDocumentMatch = genericDocument.IsNull ? null : genericDocument == document;
                var genericTop = genericId.IdHostTopDoc;
                genericTopText = genericTop.IsNull ? null : genericTop.ToString();
                genericTopMatch = genericTop.IsNull ? null : genericTop == topDocument;
                var physicalDocument = entity.DocumentID;
                physicalDocumentText = physicalDocument.IsNull ? null : physicalDocument.ToString();
                physicalDocumentMatch = physicalDocument.IsNull ? null : physicalDocument == document;
                if (entity.Document is { } ownerDocument)
                {
                    ownerDocumentText = ownerDocument.ID.ToString();
                    ownerDocumentMatch = !ownerDocument.ID.IsNull && ownerDocument.ID == document;
                }
                status = (uint)entity.StatusFlags;
                // Consistent requires true id and parent matches, no document match that is false,
                // and a clear IsErased flag. Proven additionally needs true generic document and
                // top matches. Example: a null host document keeps the view consistent but not
                // proven, which triggers the association lookup below.
                consistent = genericIdMatch == true && genericParentMatch == true && genericDocumentMatch != false &&
                    genericTopMatch != false && physicalDocumentMatch != false && ownerDocumentMatch != false &&
                    (status.Value & (uint)McDbObjectStateFlags.IsErased) == 0;
                proven = consistent == true && genericDocumentMatch == true && genericTopMatch == true;
                return (proven.Value, consistent.Value);
            }
            catch (Exception ex) { observationError = ex.GetType().FullName; throw; }
            finally
            {
                // Runs on every exit, so the caller's context always receives the partial
                // observation.
                record(new
                {
                    exists = entity is not null,
                    generic_id = genericIdText,
                    generic_id_match = genericIdMatch,
                    generic_parent = genericParentText,
                    generic_parent_match = genericParentMatch,
                    physical_document = physicalDocumentText,
                    physical_document_match = physicalDocumentMatch,
                    owner_document = ownerDocumentText,
                    owner_document_match = ownerDocumentMatch,
                    generic_document = genericDocumentText,
                    generic_document_match = genericDocumentMatch,
                    generic_top = genericTopText,
                    generic_top_match = genericTopMatch,
                    proven_owner = proven,
                    child_owner = consistent,
                    status_flags = status,
                    observation_error = observationError
                });
            }
        }
        try
        {
            cancel();
            // Type queries may fail without ending observation; the first failure's type name is
            // kept. Cancellation and OutOfMemoryException still propagate.
            try { actualClass = id.QueryObjectTypeID(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { typeObservationError = ex.GetType().FullName; }
            try { reportedType = id.QueryObjectType()?.FullName; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { typeObservationError ??= ex.GetType().FullName; }
            var generic = id.GetObject();
            objectType = generic?.GetType().FullName;
            objectId = generic?.ID.ToString();
            phase = "generic_entity_observation";
            // The first ownership observation uses the generic object cast to McEntity. Its result
            // is stored in genericEntity for the context.
            var generated = EntityOwnership(generic?.Cast<McEntity>(false)?.DbEntity, observation => genericEntity = observation);
            phase = "native_identity";
            // An unknown or empty class id is accepted. Only a different, non-empty id is refused,
            // matching actual_class_incompatible in Context.
            Need(!id.IsNull && (actualClass is null || actualClass.Value == Guid.Empty || actualClass.Value == expectedClass),
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "The public AlienSolidData child filter conflicts with a known incompatible registered object type.");
            Need(generic is not null && generic.ID == id, "CAPABILITY_UNAVAILABLE",
                "The actual native AlienSolidData object has no supported managed object wrapper.");
            phase = "public_solid_interface";
            // The child must also expose the Mc3dSolid wrapper with the same id, since its
            // dependency inventory below is read through that wrapper.
            var alien = generic.Cast<Mc3dSolid>(false);
            solidType = alien?.GetType().FullName;
            solidId = alien?.ID.ToString();
            Need(alien is not null && alien.ID == id, "CAPABILITY_UNAVAILABLE",
                "The actual AlienSolidData object does not expose the public native IMc3dSolid wrapper.");
            phase = "native_ownership";
            var directEntity = alien.DbEntity;
            Need(directEntity is not null, "CAPABILITY_UNAVAILABLE",
                "The actual AlienSolidData entity interface is unavailable.");
            var childOwner = EntityOwnership(directEntity, observation => solidEntity = observation);
            // Both observations must be consistent. Being proven is not required here.
            Need(generated.Consistent && childOwner.Consistent, "DEPENDENCY_OWNERSHIP_MISMATCH",
                "The exact native AlienSolidData child has a conflicting actual identity, parent or document, or is erased.");
            // When document ownership cannot be proven from the entity, the native association
            // reader is asked instead.
            if (!childOwner.Proven)
            {
                phase = "native_owner_association";
                var active = McDocument.ActiveDocument;
                // Confirms three things before the reader runs: the same active document, top
                // document and drawing, and a live root in this database that still maps to the
                // parent.
                Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument == state.Document &&
                    active is not null && active.ID == drawingDocument && active.TopDoc is { } activeTop &&
                    activeTop.ID == topDocument && rootPhysical.IsValid && !rootPhysical.IsErased &&
                    !rootPhysical.IsEffectivelyErased &&
                    rootPhysical.Database?.UnmanagedObject == state.Document.Database.UnmanagedObject &&
                    McObjectId.FromHandle(rootPhysical.Handle.Value, active.ID) == parent,
                    "DOCUMENT_CONTEXT_MISMATCH",
                    "The current physical/native root context changed before the owning data lookup.");
                // The document revision must not move while the reader is loaded or called. Any
                // change means the drawing was modified and stops the erase as stale.
                var contextRevision = state.Revision;
                var reader = NativeModelHistory421.LoadOwnedAlienDataAssociation();
                Need(state.Revision == contextRevision, "STALE_DOCUMENT",
                    "Loading the owning data reader changed the document revision; no erase may start.",
                    new { previous_revision = contextRevision, current_revision = state.Revision });
                var output = new char[351];
                // The reader writes into output and reports needed. Parse then checks the status,
                // needed and text against the five expected identities.
                var status = reader(
                    drawingDocument.ToString(), document.ToString(), topDocument.ToString(),
                    (ulong)rootPhysical.Handle.Value, parent.ToString(), id.ToString(), output, output.Length, out var needed);
                // Records the raw status first, formatted as 0x plus eight uppercase hex digits,
                // so a Parse failure still reports it.
                ownerAssociation = new { status = "0x" + ((uint)status).ToString("X8"), needed, revision = contextRevision,
                    current_revision = state.Revision };
                Need(state.Revision == contextRevision, "STALE_DOCUMENT",
                    "The owning data lookup changed the document revision; no erase may start.",
                    new { previous_revision = contextRevision, current_revision = state.Revision,
                        ownerAssociation });
                var association = NativeOwnedDataAssociation.Parse(status, needed, output, new NativeOwnedDataAssociationExpected(
                    drawingDocument.ToString(), topDocument.ToString(), document.ToString(), parent.ToString(), id.ToString()));
                // Once Parse succeeds, the parsed association replaces the raw status record in
                // the context.
                ownerAssociation = association;
                // The context and the child's identity are checked again after the read, because
                // the reader could have run while the drawing changed.
                active = McDocument.ActiveDocument;
                Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument == state.Document &&
                    active is not null && active.ID == drawingDocument && active.TopDoc is { } finalTop &&
                    finalTop.ID == topDocument && rootPhysical.IsValid && !rootPhysical.IsErased &&
                    !rootPhysical.IsEffectivelyErased &&
                    rootPhysical.Database?.UnmanagedObject == state.Document.Database.UnmanagedObject &&
                    McObjectId.FromHandle(rootPhysical.Handle.Value, active.ID) == parent && alien.ID == id,
                    "OBJECT_IDENTITY_MISMATCH",
                    "The physical root or current data identity changed during the owning association read.");
                var entityAfterAssociation = alien.DbEntity;
                Need(entityAfterAssociation is not null, "CAPABILITY_UNAVAILABLE",
                    "The required native data entity view is unavailable after the owning association read.");
                // A fresh entity view must still be consistent after the association read.
                Need(EntityOwnership(entityAfterAssociation, observation => solidAfterAssociation = observation).Consistent,
                    "DEPENDENCY_OWNERSHIP_MISMATCH",
                    "The verified owning data association conflicts with its current native entity state.");
                Need(state.Revision == contextRevision, "STALE_DOCUMENT",
                    "The final owning data observation changed the document revision; no erase may start.",
                    new { previous_revision = contextRevision, current_revision = state.Revision,
                        association });
            }
            phase = "native_dependencies";
            var retained = alien.GetDependent();
            var inputs = alien.GetDependsOn(false, false);
            var critical = alien.GetCriticalDependsOn();
            Need(retained is not null && inputs is not null && critical is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
                "The actual AlienSolidData native dependency inventory is unavailable.");
            // Dependencies of the child must stay within the body and its owned siblings.
            Need(retained.Concat(inputs).Concat(critical).All(owned.Contains), "MODEL_HAS_EXTERNAL_DEPENDENTS",
                "Owned direct-solid data has an external native dependency.");
            return new AlienData(id, directEntity);
        }
        catch (OperationCanceledException) { throw; }
        catch (DomainException ex)
        { throw new DomainException(ex.Error.code, ex.Error.message, ex.Error.retryable,
            new { context = Context(), error = ex.Error.details }); }
        catch (Exception ex)
        {
            // Unexpected exceptions become a non-retryable inventory failure with the context
            // attached. Domain failures above keep their code and have the context added to their
            // details.
            throw new DomainException("DEPENDENCY_INVENTORY_UNAVAILABLE",
                "The actual native AlienSolidData child could not be completely observed.", false,
                new { context = Context(), native_error = ex.GetType().FullName });
        }
    }

    /// <summary>
    /// Runs the full Capture and discards the plan, so a request is validated without changes. With
    /// no cancel delegate, a no-op is used.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Capture(args, state, tx, cancel ?? (() => { }));

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static EraseAssessment444 ReadAssessment(
        ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // Builds one assessment entry per distinct target from a fresh Capture.
        var plan = Capture(args, state, tx, cancel);
        var roots = plan.Roots.ToDictionary(static root => root.Handle, StringComparer.Ordinal);
        var targets = plan.Targets.Select(handle =>
        {
            cancel();
            var entity = (Entity)tx.GetObject(plan.RawTargets[handle], OpenMode.ForRead);
            roots.TryGetValue(handle, out var root);
            var reference = new EntityRef(args.BridgeId, args.DocumentId, handle);
            // Only the type field of the entity summary is used.
            var type = EntityAdapter.Summary(entity, entity.OwnerId, args.BridgeId, args.DocumentId, false).type;
            // Handles with a native root are reported as native_owner with their body id and
            // history contents. Other handles are reported as ordinary with no contents.
            return new EraseAssessmentTarget444(reference, type, root is null ? "ordinary" : "native_owner",
                root is null ? null : root.Body.ID.ToString(),
                root?.Contents.Select(static id => id.ToString()).ToArray() ?? []);
        }).ToArray();
        // The reported scope adds the auto-erased sketch inputs to the native scope, deduplicated.
        var scope = plan.Scope.Concat(plan.AutoErasedInputs).Distinct()
            .Select(id =>
            {
                cancel();
                return id.ToString();
            }).ToArray();
        // Passes the request's handles as given, before deduplication.
        return EraseAssessment444.Eligible(args.Operations.SelectMany(static op => op.Handles).ToArray(), targets, scope);
    }

    /// <summary>
    /// Captures again, erases native bodies under an undo point, erases the remaining ordinary
    /// targets, and defers verification. These locals are shared with Fail and CaptureTracker,
    /// which use them to report how far the write got.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        McUndoPoint? tracker = null;
        Plan? plan = null;
        var started = false;
        var stage = "preparation";
        try
        {
            // Capture runs in its own transaction, which is disposed without commit. The writes
            // below therefore start from the validated plan.
            using (var preview = state.Document.Database.TransactionManager.StartTransaction())
                plan = Capture(args, state, preview, job.CheckCancellation);
            // The undo point starts before the first native erase.
            tracker = new McUndoPoint(false);
            tracker.Start();
            // Roots whose drawing representation is already erased are skipped, for example when
            // an earlier root's erase removed it.
            foreach (var root in plan.Roots)
                if (!root.Representation.IsErased && !root.Representation.IsEffectivelyErased)
                {
                    job.CheckCancellation();
                    stage = "native_owner_erase";
                    // Set before the erase call, so any later failure is reported as
                    // WRITE_OUTCOME_UNKNOWN instead of not started.
                    started = true;
                    log.Write(job.Operation, job.OriginalRequestId, "native_model_erase", 0,
                        root.Handle, job.OperationId);
                    // The body is erased through its native entity, and a false return stops the
                    // loop.
                    Need(((McDbObject)root.Body.DbEntity).Erase(), "NATIVE_MODEL_ERASE_FAILED",
                        "The owning native model refused erasure.", new { handle = root.Handle });
                }
            // Native objects are updated after all root erasures and before the ordinary targets
            // are resolved.
            McObjectManager.UpdateAll();
            job.CheckCancellation();
            stage = "explicit_ordinary_targets";
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // Drops ordinary targets that the native erase already removed. Each operation
                // holds one handle by construction in Capture.
                var ordinary = plan.Ordinary.Operations.Where(op =>
                {
                    var raw = plan.RawTargets[op.Handles[0]];
                    return !raw.IsErased && !raw.IsEffectivelyErased;
                }).ToArray();
                if (ordinary.Length > 0)
                {
                    var operation = plan.Ordinary with { Operations = ordinary };
                    var resolved = CadModifier.Resolve(operation, state.Document.Database, tx, job.CheckCancellation);
                    CadModifier.Preview(operation, resolved, tx, job.CheckCancellation);
                    CadModifier.Apply(operation, resolved, tx, [], job, null);
                }

                // Committed even when no ordinary targets remain.
                tx.Commit();
            }

            // BeginCommit is called and the undo point is stopped before the deferred verification
            // is handed over.
            job.BeginCommit();
            CaptureTracker();
            stage = "post_command_verification";
            // Verification runs later through Defer, with Fail as its error path.
            return NativePostCommandVerification422.Defer(job, () =>
            {
                foreach (var handle in plan.Targets)
                {
                    job.CheckCancellation();
                    var raw = plan.RawTargets[handle];
                    // Every requested handle, native or ordinary, must now be erased.
                    Need(raw.IsErased || raw.IsEffectivelyErased, "NATIVE_MODEL_ERASE_FAILED",
                        "A requested erase target remains resident.", new { handle });
                }

                foreach (var root in plan.Roots.Where(static root => root.DirectEntity is not null))
                {
                    // For direct roots, the body entity comes first and its owned alien data
                    // follows. Each entry reports its status flags, or the exception text when
                    // reading them fails.
                    var states = root.OwnedAlienData.Prepend(new AlienData(root.NativeId, root.DirectEntity!)).Select(data =>
                    {
                        job.CheckCancellation();
                        try
                        {
                            var flags = data.Entity.StatusFlags;
                            var id = data.Id;
                            return new NativeEraseState(id.ToString(), (uint)flags,
                                (flags & McDbObjectStateFlags.IsErased) != 0, null);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { var id = data.Id; return new NativeEraseState(id.ToString(), null, false, ex.GetType().FullName + ": " + ex.Message); }
                    }).ToArray();
                    var evidence = new { handle = root.Handle, native = root.NativeId.ToString(), direct_source = states[0],
                        retained_child_data = states.Skip(1).ToArray() };
                    // Any entry not reporting erased fails verification, with per-entry evidence
                    // attached.
                    Need(states.All(static state => state.erased), "NATIVE_MODEL_ERASE_FAILED",
                        "The exact native direct owner or its proven-owned AlienSolidData did not report an erased state.", evidence);
                    // The evidence log entry is best-effort, and a logging failure does not change
                    // the result.
                    try { log.Write(job.Operation, job.OriginalRequestId, "native_direct_owner_erased", 0,
                        JsonSerializer.Serialize(evidence, Wire.Json), job.OperationId); }
                    catch (Exception) { }
                }

                var explicitlyRetained = 0;
                var historyAvailabilityFailures = 0;
                // Counts scope items that are still present and not erased, and separately counts
                // those whose state could not be read. Both counts only add warnings.
                foreach (var id in plan.Scope)
                {
                    job.CheckCancellation();
                    try
                    {
                        if (id.GetObjectOfType<HistoryItem>() is { } retained && retained.Status.ToString() != "Erased")
                            explicitlyRetained++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    { historyAvailabilityFailures++; }
                }
                // All plan targets are listed as entity references, and the outcome is marked
                // committed with no rollback guarantee.
                var modified = new ModifiedEntities(args.OperationId, "committed", false, [],
                    plan.Targets.Select(h => new EntityRef(args.BridgeId, args.DocumentId, h)).ToArray(), [], [],
                    "not_guaranteed", null);
                var warnings = new List<string>
                {
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                    "NATIVE_MODEL_ERASED: Complete selected model roots were erased through their native owners; source entities were independently removed only when explicitly selected."
                };
                if (plan.Roots.Any(static root => root.DirectEntity is not null))
                    warnings.Add(
                        "NATIVE_DIRECT_OWNER_ERASED: Actual selected non-parametric owners and their proven-owned AlienSolidData reported native erased states after command completion.");
                if (explicitlyRetained > 0)
                    warnings.Add(
                        $"NATIVE_MODEL_AUXILIARIES_RETAINED: Native erase retained history storage objects: {explicitlyRetained}.");
                if (historyAvailabilityFailures > 0)
                    warnings.Add(
                        $"NATIVE_MODEL_AUXILIARIES_UNAVAILABLE: Post-erasure history storage could not be observed for {historyAvailabilityFailures} native IDs.");
                var committed = Result.Ok(job.OriginalRequestId,
                    modified, context, warnings.ToArray());
                // The serialized result must be at most 245,760 bytes or the call fails.
                Need(JsonSerializer.SerializeToUtf8Bytes(committed, Wire.Json).Length <= 245_760,
                    "RESPONSE_LIMIT_EXCEEDED", "The complete erasure result exceeds the response byte budget.");
                // Recorded so that a later call to Fail returns this committed result instead of
                // an error.
                job.RecordCommit(committed);
                return committed;
            }, Fail);
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }

        // Returns the committed result when one exists. Otherwise it stops the undo point and
        // builds an error. Example: a Capture refusal with started false and no tracker failure
        // keeps its own code and message with outcome not_started.
        Result Fail(Exception error)
        {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? trackerFailure = null;
            try { CaptureTracker(); }
            catch (Exception failure) { trackerFailure = failure; }
            var code = error is DomainException domain ? domain.Error.code : "NATIVE_MODEL_ERASE_FAILED";
            // Once native work has started, or stopping the tracker failed, the outcome is unknown
            // and the generic message is used.
            return job.Error(started || trackerFailure is not null ? "WRITE_OUTCOME_UNKNOWN" : code,
                    started
                        ? "Whole native model erasure needs current-state inspection; no rollback is claimed."
                        : error.Message,
                    started || trackerFailure is not null ? "unknown" : "not_started",
                    context, new
                    {
                        code,
                        stage,
                        error = error.Message,
                        tracker_failure = trackerFailure?.Message,
                        targets = plan?.Targets,
                        error_details = (error as DomainException)?.Error.details
                    })
                with
                {
                    warnings =
                    [
                        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
                    ]
                };
        }

        // Clears the field before stopping, so the undo point is stopped at most once. Dispose
        // still runs when Stop throws.
        void CaptureTracker()
        {
            var active = tracker;
            tracker = null;
            if (active is null) return;
            try { active.Stop(); }
            finally { active.Dispose(); }
        }
    }


    /// <summary>
    /// Result of Capture. Targets holds every distinct handle, RawTargets maps each one to its
    /// drawing id, and Ordinary holds the non-native erasures.
    /// </summary>
    sealed record Plan(Root[] Roots, string[] Targets, Dictionary<string, ObjectId> RawTargets, McObjectId[] Scope,
        ModifyArguments Ordinary)
    { internal McObjectId[] AutoErasedInputs { get; init; } = []; }
    /// <summary>
    /// One native model to erase. Contents holds its history ids. The init-only members are set
    /// only for direct roots.
    /// </summary>
    sealed record Root(
        string Handle, ObjectId Representation, McObjectId NativeId, Mc3dSolid Body, McObjectId[] Contents)
    {
        internal McDocument? DirectOwner { get; init; }
        internal McDbEntity? DirectEntity { get; init; }
        internal AlienData[] OwnedAlienData { get; init; } = [];
    }
    sealed record AlienData(McObjectId Id, McDbEntity Entity);
    /// <summary>
    /// Lowercase member names become the property names in the serialized verification evidence.
    /// </summary>
    sealed record NativeEraseState(string native_id, uint? status_flags, bool erased, string? error);
}
