/*
 * Builds native sketches, profiles and extrusion features in the active drawing, checking each
 * created object at every step and throwing DomainException with structured details on the first
 * failure. Append runs CreateProfile and then AppendProfile against an existing solid.
 * CreateProfile can also build a standalone sketch in the top drawing's Model document.
 * ResolveModelDestination and RegisterFresh pin each new object to one exact owner document. A
 * caller-supplied cancel callback is invoked between steps so it can abort long geometry loops.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System;
namespace NanoCADBridge;

internal static class ModelExtrusionFactory
{
    /// <summary>
    /// Result of AppendProfile: the sketch, its profile and the extrusion built from that profile.
    /// </summary>
    internal sealed record Items(PlanarSketch Sketch, SketchProfile Profile, ExtrudeFeature Feature);
    private static Point3d Point(Point3 p) => new(p.X, p.Y, p.Z);
    private static Vector3d Vector(Point3 p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Every failed precondition in the non-diagnostic paths raises the same MODEL_UPDATE_FAILED
    /// code and differs only by message.
    /// </summary>
    private static void Need(bool valid, string message) { if (!valid) throw new DomainException("MODEL_UPDATE_FAILED", message); }
    internal static McDocument ModelDocument() => ResolveModelDestination().Model;

    /// <summary>
    /// Snapshot of the active drawing, its top document, the top's model-space id and the Model
    /// document resolved from that id.
    /// </summary>
    private sealed record ModelDestination418(McDocument Drawing, McDocument Top, McObjectId ModelSpaceId, McDocument Model);
    /// <summary>
    /// Requires a real top-level drawing, then accepts the Model document only if it has the top's
    /// model-space id and reports that same top as its parent.
    /// </summary>
    private static ModelDestination418 ResolveModelDestination() {
        var active = McDocument.ActiveDocument;
        var top = active?.TopDoc;
        var modelId = McObjectId.Null;
        McDocument? model = null;
        // The closure reads the captured locals when it runs, so an early failure reports
        // ModelSpace and Model as null.
        object Details() => new { Operation = "fresh_model_document_resolution", Drawing = active?.ID.ToString(), Top = top?.ID.ToString(), ModelSpace = modelId.IsNull ? null : modelId.ToString(), Model = model?.ID.ToString() };
        if (active is null || active.ID.IsNull || top is null || top.ID.IsNull || top.IsSub)
            throw new DomainException("MODEL_UPDATE_FAILED", "New Model construction needs the actual top drawing document.", false, Details());
        modelId = top.ModelSpaceId;

        if (!modelId.IsNull) model = modelId.GetObjectOfType<McDocument>();
        if (model is null || model.ID != modelId || model.TopDoc?.ID != top.ID)
            throw new DomainException("MODEL_UPDATE_FAILED", "The top drawing's exact native Model document is unavailable.", false, Details());
        return new(active, top, modelId, model);
    }

    /// <summary>
    /// Ensures value ends up resident in owner: an unowned object is added to owner, an object
    /// already in owner is left alone, and any other document causes a throw.
    /// </summary>
    private static void RegisterFresh(McDbObject value, McDocument owner, string role, ModelDestination418? destination = null) {
        var actual = value.Document;
        var before = actual?.ID.ToString();
        var attempted = false;
        bool? added = null;
        object Details() {
            object lifecycle;
            if (destination is not null)
                lifecycle = new { Drawing = destination.Drawing.ID.ToString(), Top = destination.Top.ID.ToString(), ModelSpace = destination.ModelSpaceId.ToString(), Model = destination.Model.ID.ToString() };
            else {
                // Lifecycle lookup is wrapped so that building diagnostics cannot replace the real
                // failure with a second exception.
                try { var t = owner.TopDoc; lifecycle = new { SourceDocument = t?.ID.ToString(), SourceModelSpace = t is null || t.IsSub ? null : t.ModelSpaceId.ToString() }; }
                catch (Exception x) { lifecycle = new { LifecycleResolutionException = x.GetType().Name }; }
            }
            return new { Operation = "new_native_construction_registration", Role = role, ValueId = value.ID.ToString(), ValueType = value.GetType().FullName, Owner = owner.ID.ToString(), DocumentBeforeContextChange = before, RuntimeDocumentBeforeRegistration = actual?.ID.ToString(), RegistrationWithExplicitOwnerAttempted = attempted, RegistrationWithExplicitOwnerSucceeded = added, Lifecycle = lifecycle };
        }
        void Require(bool valid, string message) { if (!valid) throw new DomainException("MODEL_UPDATE_FAILED", message, false, Details()); }
        Require(actual is null || actual.ID == owner.ID, "New native construction belongs to another document; no owner transfer is attempted.");
        if (actual is null) { attempted = true; added = McObjectManager.Add2Document(value, owner); actual = value.Document; Require(added == true, "Native construction registration in its explicit owner document failed."); }
        actual = value.Document;
        // This check runs on both paths, so a successful Add2Document call whose object still
        // reports another document is also rejected.
        Require(actual is not null && actual.ID == owner.ID, "New native construction lacks residency in its actual owner document.");
    }

    /// <summary>
    /// Non-null operation means the feature merges into or cuts an existing body.
    /// </summary>
    internal static Items Append(Mc3dSolid body, ModelExtrusionSpec spec, string? operation, Action cancel, Action<string> trace, McObjectId[]? externalSources = null, Action<PlanarSketch>? nativeInitializer = null, Action<PlanarSketch, SketchProfile?>? observeConstruction = null) {
        // Inline geometry is appended only when some native input (external sources, editable
        // profile, native geometry or initializer) is retained with it.
        if (operation is not null && (externalSources is null || externalSources.Length == 0) &&
            !spec.EditableProfile && spec.NativeGeometry is null && nativeInitializer is null) throw new DomainException("INLINE_PROFILE_APPEND_PERSISTENCE_UNAVAILABLE", "Appending raw inline sketch geometry without retained native inputs is unavailable: its history did not survive save/reopen.");
        // The normal computed here is passed on to AppendProfile so the extrusion direction uses
        // the same normal as the profile.
        var plane = spec.NativeGeometry is null ? ModelExtrusionGeometry.Measure(spec, cancel).Normal : DrawingWorkplane.Normal(spec.Plane);
        var (s, p) = CreateProfile(body, spec, cancel, trace, externalSources, null, nativeInitializer, observeConstruction);
        return AppendProfile(body, spec, s, p, operation, trace, Vector(plane));
    }

    /// <summary>
    /// Creates the extrusion on body from an existing profile and names it after the spec.
    /// </summary>
    internal static Items AppendProfile(Mc3dSolid body, ModelExtrusionSpec spec, PlanarSketch sketch, SketchProfile profile,
        string? operation, Action<string> trace, Vector3d? requestedNormal = null) {
        var plane = requestedNormal ?? Vector(DrawingWorkplane.Normal(spec.Plane));
        // Only the exact string "positive" starts the extrusion forward; any other value starts it
        // negative.
        var forward = spec.Direction == "positive";
        using (var geometricPlane = sketch.Plane)
            if (geometricPlane.SignedDistanceTo(Point(spec.Plane.Origin) + plane) < 0) forward = !forward;
        var f = body.AddExtrudeFeature(profile.ID, spec.Distance, 0, forward ? FeatureExtentDirection.Positive : FeatureExtentDirection.Negative);
        Need(f is not null, "Native extrusion was not created.");
        f!.Name = spec.Name + " Extrusion";
        // Only "cut" selects Difference; any other non-null operation unions, and null leaves the
        // feature's default operation.
        if (operation is not null) f.PartOperation = operation == "cut" ? PartFeatureOperation.Difference : PartFeatureOperation.Union;
        f.DbEntity.Update();
        trace("extrusion_created");
        return new(sketch, profile, f);
    }

    /// <summary>
    /// Builds a hidden, named sketch and profile either on body or, when body is null, as a
    /// standalone controlled sketch in constructionDocument.
    /// </summary>
    internal static (PlanarSketch Sketch, SketchProfile Profile) CreateProfile(Mc3dSolid? body, ModelExtrusionSpec spec, Action cancel, Action<string> trace, McObjectId[]? externalSources = null, McDocument? constructionDocument = null, Action<PlanarSketch>? nativeInitializer = null, Action<PlanarSketch, SketchProfile?>? observeConstruction = null) {
        var plane = spec.NativeGeometry is null ? ModelExtrusionGeometry.Measure(spec, cancel).Normal : DrawingWorkplane.Normal(spec.Plane);
        cancel();
        // Controlled native geometry is seeded only by the initializer and a region point, never
        // by projected drawing sources.
        if (spec.NativeGeometry is not null) Need(nativeInitializer is not null && spec.RegionPoint is not null && externalSources is null,
            "Controlled first-feature creation needs its native initializer and selected region.");
        Need(body is not null || (spec.NativeGeometry is not null && constructionDocument is not null), "Standalone controlled sketch creation needs its explicit actual document.");
        // The Model destination is needed for standalone sketches and for editable profiles, whose
        // retained source geometry lives in Model.
        var destination = body is null || spec.EditableProfile ? ResolveModelDestination() : null;
        var owner = body is null ? constructionDocument : body.DbEntity.Document;
        Need(owner is not null && !owner.ID.IsNull, "Native sketch creation needs its actual owner document.");
        // A standalone sketch is accepted only if its owner is the Model document itself.
        if (body is null) Need(owner!.ID == destination!.ModelSpaceId, "Standalone construction must use the exact native Model document.");
        if (constructionDocument is not null) Need(owner!.ID == constructionDocument.ID, "The explicit construction document is not the selected body's actual native owner.");
        var sketch = body is null ? new PlanarSketch() : body.AddPlanarSketch();
        // Adds one curve: directly for a plain profile, or for an editable profile as a hidden
        // DbGeometry in Model projected into the sketch, so the profile stays tied to its retained
        // source.
        void Add(EntityGeometry geometry) {
            if (!spec.EditableProfile) {
                Need(sketch.AddGeometry(McObjectId.NewID(), geometry), "Native sketch rejected geometry.");
                return;
            }
            var source = new DbGeometry { Geometry = geometry };
            var modelForRetainedSource = destination!.Model;
            source.DbEntity.Layer = spec.Layer;
            RegisterFresh(source.DbEntity, modelForRetainedSource, "retained_source", destination);
            source.DbEntity.Update();
            // The projection must point back to this source and this sketch before it is accepted.
            var projection = sketch.ProjectObject(source.ID, true);
            Need(projection is not null && projection.SrcObjectID == source.ID && projection.HostSketchID == sketch.ID,
                "Native sketch rejected the retained profile projection.");
            projection!.DbEntity.Layer = spec.Layer;
            projection.DbEntity.Visibility = 0;
            RegisterFresh(projection.DbEntity, owner!, "projection", destination);
            source.DbEntity.Visibility = 0;
            source.DbEntity.Update();
        }
        Need(sketch is not null, "Native sketch was not created.");
        // The observer first sees the sketch without a profile, and later again with its profile.
        if (observeConstruction is not null) observeConstruction(sketch, null);
        sketch.Name = spec.Name + " Sketch"; sketch.DbEntity.Layer = spec.Layer; sketch.DbEntity.Visibility = 0;
        RegisterFresh(sketch.DbEntity, owner!, "sketch", destination);
        var controlled = spec.NativeGeometry is not null || nativeInitializer is not null;
        // An initializer builds its own geometry, so it cannot be combined with projections or
        // retained sources.
        Need(nativeInitializer is null || (externalSources is null && !spec.EditableProfile),
            "Native owned initialization cannot be mixed with retained drawing-source construction.");
        using (var coordinateAxes = new Plane3d(Point(spec.Plane.Origin), Vector(spec.Plane.XAxis), Vector(spec.Plane.YAxis))) {
            // Controlled sketches use the non-default SetPlane overload and must report success;
            // uncontrolled ones ignore the result and rely on the check below.
            if (!controlled) sketch.SetPlane(coordinateAxes);
            else Need(sketch.SetPlane(coordinateAxes, false), "Native sketch rejected its explicit coordinate frame.");
        }
        if (controlled) sketch.DbEntity.Update();
        using (var verified = sketch.Plane) {
            var origin = Point(spec.Plane.Origin);
            var x = origin + Vector(spec.Plane.XAxis);
            var y = origin + Vector(spec.Plane.YAxis);
            // Origin, origin+X and origin+Y must each lie within 1e-7 of the resulting plane; a
            // plane offset by 0.001 along its normal fails at the origin.
            Need(Math.Abs(verified.SignedDistanceTo(origin)) < 1e-7 &&
                Math.Abs(verified.SignedDistanceTo(x)) < 1e-7 &&
                Math.Abs(verified.SignedDistanceTo(y)) < 1e-7,
                "Native sketch plane differs from the requested WCS plane.");
        }
        trace("sketch_plane_verified");

        if (controlled) {
            nativeInitializer!(sketch);
            // The initializer must leave the sketch out of edit mode before profile regions are
            // selected.
            Need(!sketch.IsInEditMode, "Native controlled initialization did not finish sketch editing.");
            trace("native_sketch_initialized");
        }
        else if (externalSources is not null && externalSources.Length > 0) {
            foreach (var id in externalSources) {
                cancel();
                var projection = sketch.ProjectObject(id);
                Need(projection is not null && projection.SrcObjectID == id && projection.HostSketchID == sketch.ID,
                    "Native sketch rejected an exact drawing-source projection.");
                RegisterFresh(projection!.DbEntity, owner!, "projection", destination);
            }
            // Projected entities are updated together once every source has been projected.
            McObjectManager.UpdateAll();
        }
        else if (spec.Profile.Kind == "circle") {
            // Circle center is mapped from plane coordinates to world space; the circle's normal
            // is the measured plane normal.
            using var c = new CircArc3d(Point(ModelExtrusionGeometry.World(spec.Plane, spec.Profile.Center)),
                Vector(plane), spec.Profile.Radius); Add(c);
        } else if (spec.Profile.Kind == "polycurve") {
            foreach (var curve in ModelPolycurve.Curves(spec.Profile, cancel)) {
                cancel();
                var s = Point(ModelExtrusionGeometry.World(spec.Plane, curve.Start));
                var e = Point(ModelExtrusionGeometry.World(spec.Plane, curve.End));
                if (curve.Kind == "line") {
                    using var line = new LineSeg3d(s, e); Add(line);
                } else {
                    // Arcs are built from three points, with the midpoint fixing which way the arc
                    // bends between start and end.
                    var middle = Point(ModelExtrusionGeometry.World(spec.Plane, ModelPolycurve.Midpoint(curve)));
                    using var arc = new CircArc3d(s, middle, e);
                    Add(arc);
                }
            }
        }
        else
            for (var i = 0; i < spec.Profile.Vertices.Length; i++) { cancel();
                using var line = new LineSeg3d(Point(ModelExtrusionGeometry.World(spec.Plane, spec.Profile.Vertices[i])), Point(ModelExtrusionGeometry.World(spec.Plane, spec.Profile.Vertices[(i + 1) % spec.Profile.Vertices.Length])));
                Add(line); }
        // Controlled sketches were already updated after SetPlane and build their geometry in the
        // initializer.
        if (spec.NativeGeometry is null) sketch.DbEntity.Update();
        trace("sketch_geometry_added");
        var profile = sketch.CreateProfile();
        Need(profile is not null, "Native sketch profile was not created.");
        if (observeConstruction is not null) observeConstruction(sketch, profile);
        profile!.Name = spec.Name + " Profile"; profile.DbEntity.Layer = spec.Layer; profile.DbEntity.Visibility = 0;
        RegisterFresh(profile.DbEntity, owner!, "profile", destination);
        // Non-controlled profiles take their closed outer contour automatically and fail if none
        // forms.
        if (spec.NativeGeometry is null) { Need(profile.AutoProcessExternalContours(), "Native sketch did not produce a closed external contour."); profile.DbEntity.Update(); }
        else {
            // Controlled profiles start with no selected regions so that only the region hit below
            // is used.
            Need(profile.Clear() && profile.IsEmpty, "The new controlled profile did not clear its selected regions.");
            // A line through the region point along the plane normal picks the sketch region that
            // contains that point.
            using var regionLine = new Line3d(Point(spec.RegionPoint!), Vector(plane));
            Need(profile.AddOrRemoveRegionByLine(regionLine) && !profile.IsEmpty, "The solved native sketch did not supply the requested region.");
            profile.DbEntity.Update();
            // Final check that the profile's region still contains the requested point.
            ModelProfileLifecycleState340.RequireRegionPoint(profile, spec.Plane, spec.RegionPoint!, cancel);
        }
        trace("profile_processed");
        return (sketch, profile);
    }
}
