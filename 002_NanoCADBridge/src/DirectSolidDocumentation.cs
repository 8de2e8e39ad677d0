/*
 * Checks that a direct edit of native solids leaves their dependent drawing views and sections
 * consistent. CheckReactors and RequireDependency accept a solid only when each attached reactor
 * is a healthy drawing view, or a section that is not live, and that still uses the body. Capture
 * records a JSON inventory of entities, bodies, views and section states, and RefreshAndVerify
 * takes that snapshot as its baseline. RefreshAndVerify validates the reported created and erased
 * handles, rebuilds the target bodies and views, then recaptures and compares. Every check goes
 * through Need and fails by throwing a DomainException with code UNSUPPORTED_SOLID_DEPENDENCIES.
 */
namespace NanoCADBridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
/// <summary>
/// The class keeps no state, and a caller goes on only when no check has thrown.
/// </summary>
static class DirectSolidDocumentation
    {
        /// <summary>
        /// A false value throws a DomainException with the shared dependency code and the given
        /// message; a true value does nothing.
        /// </summary>
        static void Need(bool value, string message)
        {
                if (!value) throw new DomainException("UNSUPPORTED_SOLID_DEPENDENCIES", message);
        }
        /// <summary>
        /// The dependency is tried as a drawing view first, then as a section, and it must still
        /// list source among its 3D inputs. Any other object type is rejected, with its id and type
        /// name attached.
        /// </summary>
        internal static void RequireDependency(Multicad.McObjectId dependency, Multicad.McObjectId source)
        {
                var view = dependency.GetObjectOfType<DrawingView>();
                if (view is not null)
                {
                        var entities = view.GetTop3dEntitiesInView();
                        // The view must resolve to the same id, be healthy, not be suppressed and
                        // update automatically, so that a later GeomChanged flag can regenerate
                        // it. A null entity list fails.
                        Need(view.ID == dependency && view.Status == HistoryItemStatus.Ok
                                && !view.IsSuppressed && view.EnableAutoUpdate && entities is not null
                                && entities.Contains(source), "A dependent drawing view is unavailable, unhealthy or no longer refers to this body.");
                        return;
                }
                var section = dependency.GetObjectOfType<Multicad.Mc3D.Section>();
                if (section is not null)
                {
                        var entities = section.GetTop3dEntitiesForSectioning();
                        // Live sections are refused here, as Capture also refuses them.
                        Need(section.Status == HistoryItemStatus.Ok && !section.LiveSectionEnabled
                                && entities is not null && entities.Contains(source), "A dependent section is unavailable or has a different source.");
                        return;
                }
                throw new DomainException("UNSUPPORTED_SOLID_DEPENDENCIES", "Direct editing cannot classify a dependent object as a drawing view or section.", false,
                        new { id = dependency.ToString(), type = dependency.QueryObjectType()?.FullName });
        }

        /// <summary>
        /// Each reactor on the solid is mapped to a Multicad id in the active document and checked
        /// by RequireDependency. An empty reactor list passes.
        /// </summary>
        internal static void CheckReactors(Solid3d solid, IEnumerable<ObjectId> reactors)
        {
                var document = McDocument.ActiveDocument;
                // The solid's handle is converted the same way as each reactor's handle, so
                // RequireDependency can find it in the dependency's entity list.
                var source = Multicad.McObjectId.FromHandle(solid.Handle.Value, document.ID);
                foreach (var reactor in reactors)
                {
                        // Reactors that are erased or that belong to another database are rejected
                        // before any lookup.
                        Need(!reactor.IsNull && reactor.IsValid && !reactor.IsErased
                                && !reactor.IsEffectivelyErased && reactor.Database == solid.Database,
                                "An attached reactor cannot be resolved in this drawing.");
                        var dependency = Multicad.McObjectId.FromHandle(reactor.Handle.Value, document.ID);
                        // A null id means the handle has no Multicad counterpart, and the error
                        // reports the handle and the Teigha class name.
                        if (dependency.IsNull)
                                throw new DomainException("UNSUPPORTED_SOLID_DEPENDENCIES", "An attached reactor is not an addressable native drawing dependency.",
                                        false, new { handle = reactor.Handle.ToString(), type = reactor.ObjectClass.Name });
                        RequireDependency(dependency, source);
                }
        }
        /// <summary>
        /// Common is the full observation from DrawingViewWriter.Observe. Sections maps a section
        /// id string to its read state. Targets holds the handles the caller means to edit,
        /// compared ordinally.
        /// </summary>
        internal sealed record Snapshot(JsonElement Common, Dictionary<string, JsonElement> Sections, HashSet<string> Targets);

        /// <summary>
        /// The drawing is observed first, then each listed view must be healthy and update
        /// automatically. Any attached section must not be live, and its state is read. cancel is
        /// invoked before each view and is also passed to the observation and section reads.
        /// </summary>
        internal static Snapshot Capture(Document doc, IEnumerable<string> targets, Action cancel)
        {
                var common = DrawingViewWriter.Observe(doc, cancel, false);
                var sections = new Dictionary<string, JsonElement>();
                foreach (var viewValue in common.GetProperty("views").EnumerateArray())
                {
                        cancel();
                        // Handles are stored as hexadecimal strings, so "2F" parses to 47, and
                        // they are resolved in the active document.
                        var view = Multicad.McObjectId.FromHandle(Convert.ToInt64(viewValue.GetProperty("handle").GetString(), 16), McDocument.ActiveDocument.ID)
                                .GetObjectOfType<DrawingView>();
                        Need(view is not null && view.Status == HistoryItemStatus.Ok && !view.IsSuppressed && view.EnableAutoUpdate,
                                "Existing documentation is not ready for automatic updates.");
                        if (!view!.SectionID.IsNull)
                        {
                                var section = view.SectionID.GetObjectOfType<Multicad.Mc3D.Section>();
                                Need(section is not null && !section.LiveSectionEnabled, "View section is unavailable or live.");
                                // Because the key is the section id, two views that share one
                                // section store it only once.
                                sections[view.SectionID.ToString()] = SectionViewState.Read(section, cancel);
                        }
                }
                return new Snapshot(common, sections, targets.ToHashSet(StringComparer.Ordinal));
        }

        /// <summary>
        /// Matching compares exact full type names, so a subtype matches only if
        /// CadAnnotationTransformEditor.Supported accepts its name.
        /// </summary>
        static bool IsGeneratedEntityType(string type) => type == typeof(Line).FullName || type == typeof(Arc).FullName
                || type == typeof(Circle).FullName || type == typeof(Polyline).FullName || type == typeof(Ellipse).FullName
                || type == typeof(Spline).FullName || type == typeof(DBText).FullName || type == typeof(MText).FullName
                || type == typeof(BlockReference).FullName || CadAnnotationTransformEditor.Supported(type);

        /// <summary>
        /// Each handle is read inside a read-only transaction to build one JSON snapshot per
        /// handle. The entity must still be owned directly by Model Space and be of a supported
        /// type. Add throws on a repeated handle, which RefreshAndVerify rules out before it calls
        /// this method.
        /// </summary>
        static Dictionary<string, JsonElement> CaptureCurves(Document doc, IEnumerable<string> handles)
        {
                using var tr = doc.Database.TransactionManager.StartTransaction();
                var model = ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
                var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                foreach (var handle in handles)
                {
                        var id = CadStructureWriter.Find(doc.Database, handle);
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        Need(entity is not null && entity.OwnerId == model, "A returned addition is no longer a top-level Model Space entity.");
                        Need(IsGeneratedEntityType(entity!.GetType().FullName!), "A returned entity has no supported read-only comparison.");
                        // Annotation types use their own snapshot with a no-op cancel. Other
                        // entities keep only the geometry and properties from
                        // EntityAdapter.Detail, which runs with no cancellation.
                        if (CadAnnotationTransformEditor.Supported(entity.GetType()))
                                result.Add(handle, CadAnnotationTransformEditor.Snapshot(entity, () => { }));
                        else
                        {
                                var detail = EntityAdapter.Detail(entity, EntityAdapter.Summary(entity, model, string.Empty, string.Empty, false), CancellationToken.None, false, true, true);
                                result.Add(handle, (JsonElement)Wire.Element(new { geometry = detail.geometry, properties = detail.properties }));
                        }
                }
                return result;
        }

        /// <summary>
        /// The inputs are the baseline snapshot, the handles reported as created and erased, and
        /// the bodies allowed to disappear. The method checks those lists against the original
        /// inventory, saves the committed geometry, rebuilds target bodies and views, then
        /// recaptures. Afterwards only the target geometry and the declared additions and removals
        /// may differ.
        /// </summary>
        internal static void RefreshAndVerify(Document doc, Snapshot before,
                IEnumerable<string>? addedHandles = null, IEnumerable<string>? erasedHandles = null,
                IEnumerable<string>? permittedErasedBodies = null)
        {
                // A list is valid when each handle is already in normalized form and none repeats;
                // an empty list is valid.
                static bool Valid(string[] values) => values.All(h => Validation.NormalizeHandle(h) == h) && values.Distinct(StringComparer.Ordinal).Count() == values.Length;
                var added = (addedHandles ?? Array.Empty<string>()).ToArray();
                var erasedReturned = (erasedHandles ?? Array.Empty<string>()).ToArray();
                Need(Valid(added) && Valid(erasedReturned), "Returned created or erased handles are invalid or duplicated.");
                var originalEntities = before.Common.GetProperty("entities").EnumerateArray().ToDictionary(x => x.GetProperty("handle").GetString()!, StringComparer.Ordinal);
                Need(added.All(h => !originalEntities.ContainsKey(h)), "A created handle already belonged to the original inventory.");
                var erased = erasedReturned.ToHashSet(StringComparer.Ordinal);
                var erasableBodies = (permittedErasedBodies ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
                // Each permitted body must be an original Solid3d that is also one of the targets.
                Need(erasableBodies.All(h => originalEntities.TryGetValue(h, out var original)
                        && before.Targets.Contains(h) && original.GetProperty("type").GetString() == typeof(Solid3d).FullName),
                        "The preflight body-erasure permission has an invalid original target.");
                Need(!erased.Overlaps(added) && erasedReturned.All(h => originalEntities.ContainsKey(h) && before.Targets.Contains(h)),
                        "An erased handle was not a selected original entity, or was also returned as created.");
                // Protected documentation is every original body not permitted for erasure, plus
                // every view and section. An erased body therefore passes only if
                // permittedErasedBodies lists it.
                var documentation = before.Common.GetProperty("bodies").EnumerateArray()
                        .Where(x => !erasableBodies.Contains(x.GetProperty("handle").GetString()!))
                        .Concat(before.Common.GetProperty("views").EnumerateArray())
                        .Concat(before.Common.GetProperty("sections").EnumerateArray()).Select(x => x.GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
                Need(!erased.Overlaps(documentation), "A mixed edit cannot remove native bodies, drawing views or sections through an inventory exception.");
                // Example: original entities {1A, 2B, 3C}, erased {2B} and added {4D} give
                // expected {1A, 3C, 4D}. With targets {1A, 2B}, geometryTargets is then {1A, 4D}.
                var expectedHandles = originalEntities.Keys.Where(h => !erased.Contains(h)).Concat(added).ToHashSet(StringComparer.Ordinal);
                var geometryTargets = before.Targets.Where(expectedHandles.Contains).Concat(added).ToHashSet(StringComparer.Ordinal);
                // This observation comes before any rebuild, and its inventory must already equal
                // the expected set exactly.
                var committed = DrawingViewWriter.Observe(doc, () => { }, false);
                var committedEntities = committed.GetProperty("entities").EnumerateArray().ToDictionary(x => x.GetProperty("handle").GetString()!, StringComparer.Ordinal);
                Need(expectedHandles.SetEquals(committedEntities.Keys), "The committed entity inventory differs from the original entities and exact returned changes.");
                Need(added.All(h => committedEntities[h].GetProperty("type").GetString() == typeof(Solid3d).FullName || IsGeneratedEntityType(committedEntities[h].GetProperty("type").GetString()!)),
                        "A returned addition is not a supported native solid or copied/contour entity.");
                var newSolids = added.Where(h => committedEntities[h].GetProperty("type").GetString() == typeof(Solid3d).FullName).ToArray();
                var newCurves = added.Where(h => IsGeneratedEntityType(committedEntities[h].GetProperty("type").GetString()!)).ToArray();
                // Clone keeps each geometry element usable after later observations replace the
                // committed document.
                var committedBodies = committed.GetProperty("bodies").EnumerateArray().Where(b => geometryTargets.Contains(b.GetProperty("handle").GetString()!))
                        .ToDictionary(b => b.GetProperty("handle").GetString()!, b => b.GetProperty("geometry").Clone());
                Need(newSolids.All(committedBodies.ContainsKey), "A returned solid part has no readable committed geometry.");
                var committedCurves = CaptureCurves(doc, newCurves);
                // Each surviving target that resolves to a Mc3dAlienSolid must accept a part
                // rebuild; targets of other kinds are skipped.
                foreach (var handle in before.Targets.Where(h => !erased.Contains(h)))
                {
                        Multicad.McObjectId id = Multicad.McObjectId.FromHandle(Convert.ToInt64(handle, 16), McDocument.ActiveDocument.ID);
                        if (!id.IsNull && id.GetObjectOfType<Mc3dAlienSolid>() is Mc3dAlienSolid body)
                                Need(body.RebuildPart(), "Native direct-body documentation rebuild was rejected.");
                }
                // Every original view is flagged as changed so that UpdateAll regenerates it; a
                // view that no longer resolves fails here.
                foreach (var viewValue in before.Common.GetProperty("views").EnumerateArray())
                {
                        var id = Multicad.McObjectId.FromHandle(Convert.ToInt64(viewValue.GetProperty("handle").GetString(), 16), McDocument.ActiveDocument.ID);
                        var view = id.GetObjectOfType<DrawingView>();
                        Need(view is not null, "A dependent view disappeared before regeneration.");
                        view!.GeomChanged = true;
                }
                McObjectManager.UpdateAll();
                // Recapturing repeats the view health and section checks from Capture, with no-op
                // cancellation.
                var after = Capture(doc, before.Targets, () => { });
                foreach (var key in new[] { "views", "sections" })
                        Need(SameJson(before.Common.GetProperty(key), after.Common.GetProperty(key)),
                                "Direct edit changed documentation identity, settings, source links or entity inventory.");
                var afterEntities = after.Common.GetProperty("entities").EnumerateArray().ToDictionary(x => x.GetProperty("handle").GetString()!, StringComparer.Ordinal);
                Need(expectedHandles.SetEquals(afterEntities.Keys), "Entity inventory differs from the original entities and exact returned changes after rebuilding documentation.");
                foreach (var handle in added)
                        Need(SameJson(committedEntities[handle], afterEntities[handle]), "A created entity's identity or display properties changed during documentation rebuild.");
                foreach (var entityValue in before.Common.GetProperty("entities").EnumerateArray())
                {
                        var handle = entityValue.GetProperty("handle").GetString()!;
                        if (erased.Contains(handle)) continue;
                        // Surviving entities must keep their type. Only non-target entities must
                        // match in full, because targets were edited on purpose.
                        Need(afterEntities.TryGetValue(handle, out var newValue) && SameJson(entityValue.GetProperty("type"), newValue.GetProperty("type")), "Entity identity changed.");
                        if (!before.Targets.Contains(handle))
                                Need(SameJson(entityValue, newValue), "An unrelated entity's properties changed.");
                }
                // Section states are compared in both directions, through the count and a per-key
                // lookup.
                Need(before.Sections.Count == after.Sections.Count && before.Sections.All(p => after.Sections.TryGetValue(p.Key, out var arc) && SameJson(p.Value, arc)), "Direct edit changed a section's definition or associations.");
                var afterBodies = after.Common.GetProperty("bodies").EnumerateArray().ToDictionary(x => x.GetProperty("handle").GetString()!, StringComparer.Ordinal);
                foreach (var handle in newSolids)
                        Need(afterBodies.TryGetValue(handle, out var a) && SameJson(committedBodies[handle], a.GetProperty("geometry")), "Documentation rebuild changed or removed a committed solid part.");
                foreach (var bodyValue in before.Common.GetProperty("bodies").EnumerateArray())
                {
                        var handle = bodyValue.GetProperty("handle").GetString()!;
                        // Erased bodies were already confirmed as permitted, so they are skipped.
                        // Every other original body must still exist with the same mc_id,
                        // projection_id and contents.
                        if (erased.Contains(handle) && erasableBodies.Contains(handle)) continue;
                        Need(afterBodies.TryGetValue(handle, out var newValue), "Direct body identity was lost after rebuilding documentation.");
                        foreach (var key in new[] { "mc_id", "projection_id", "contents" })
                                Need(SameJson(bodyValue.GetProperty(key), newValue.GetProperty(key)), "Direct body history or projection identity changed.");
                        // For surviving targets, the geometry after regeneration must equal the
                        // committed geometry, so the rebuild did not move the edited source.
                        if (committedBodies.TryGetValue(handle, out var original))
                                Need(SameJson(original, newValue.GetProperty("geometry")), "Documentation rebuild changed the committed source geometry.");
                        if (!before.Targets.Contains(handle))
                                Need(SameJson(bodyValue.GetProperty("geometry"), newValue.GetProperty("geometry")), "An unrelated body changed.");
                }
                var curveAfter = CaptureCurves(doc, newCurves);
                // Snapshots are compared as whole sets by count and per-handle lookup, so a
                // missing entry also fails.
                Need(committedCurves.Count == curveAfter.Count && committedCurves.All(p => curveAfter.TryGetValue(p.Key, out var box) && SameJson(p.Value, box)),
                        "Documentation rebuild changed the committed stored geometry or display properties of a created entity.");
                foreach (var viewValue in after.Common.GetProperty("views").EnumerateArray())
                {
                        // Each view that remains after regeneration must produce some projected
                        // geometry, using the same hexadecimal handle lookup.
                        var geometry = Multicad.McObjectId.FromHandle(Convert.ToInt64(viewValue.GetProperty("handle").GetString(), 16), McDocument.ActiveDocument.ID)
                                .GetObjectOfType<DrawingView>()!.GetViewGeometry(true);
                        Need(geometry is not null && geometry.Count > 0, "An updated projection has no geometry.");
                }
                doc.Editor.Regen();
        }
        /// <summary>
        /// This applies the same rule as Valid inside RefreshAndVerify: every handle is normalized
        /// and unique, and an empty array is true.
        /// </summary>
        internal static bool ValidHandles(string[] values) => values.All(h => Validation.NormalizeHandle(h) == h) && values.Distinct(StringComparer.Ordinal).Count() == values.Length;
        /// <summary>
        /// Every JSON comparison in this class goes through here, so
        /// ModelParameterSnapshot.Equivalent decides what counts as a change.
        /// </summary>
        internal static bool SameJson(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);
}
