/*
 * Validates the curves named by an associative hatch spec, then builds and checks a native
 * associative Hatch over them, in two calls. Resolve opens each boundary handle and rejects
 * anything other than an exact native curve in the given space on an unlocked local layer. It
 * classifies each curve's persistent reactors and records a JSON snapshot per source, then derives
 * the plane and validated loop geometry and re-snapshots to prove that step left the sources
 * untouched. Complete takes the resulting Boundary, configures and fills the Hatch, and links each
 * source back to it. It then compares the finished hatch and fresh source snapshots against the
 * request and the earlier snapshots, and any failed check throws a DomainException carrying a
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices; using Teigha.Geometry;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class CadAssociativeHatch {
    /// <summary>
    /// Throws a DomainException with the given code when the condition is false; callers pass their
    /// own code only where the default boundary code does not fit.
    /// </summary>
    private static void Need(bool condition, string message, string code = "UNSUPPORTED_HATCH_BOUNDARY") { if (!condition) throw new DomainException(code, message); }
    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    internal static Boundary Resolve(AssociativeHatchSpec spec, Database db, Transaction tr, ObjectId space, Action cancel = null) {
    cancel ??= () => { };
    // Keeps the spec's grouping, because group 0 later becomes the external loop, so the order of
    // the outer array matters downstream.
    var groups = spec.Groups().Select(group => group.Select(h => CadStructureWriter.Find(db, h)).ToArray()).ToArray();
    var sources = new List<Source>(); var budget = new ModelInventoryBudget(cancel); var dimensions = new CadHatchSourceDimensions();
    foreach (var id in groups.SelectMany(group => group)) {
      cancel(); var obj = tr.GetObject(id, OpenMode.ForRead); var ty = obj.GetType();
      // Exact type comparison excludes subclasses of the six accepted curve types.
      Need(obj is Curve && ty == typeof(Polyline) || ty == typeof(Circle) || ty == typeof(Ellipse) || ty == typeof(Line) || ty == typeof(Arc) || ty == typeof(Spline), "Every boundary must be a local exact native curve in requested Model or active ordinary Paper space.");
      Need(obj.OwnerId == space && obj.Database == db, "Every boundary must be a local exact native curve in requested Model or active ordinary Paper space.");
      var entity = (Entity)obj;
      var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
      Need(!layer.IsLocked && !layer.IsDependent, "Boundary layers must be local and unlocked.", "LAYER_UNAVAILABLE");
      Need(!entity.HasFields && entity.Annotative != AnnotativeStates.True, "Field/annotative boundaries need their owning adapter.");
      using var reactors = entity.GetPersistentReactorIds();
      foreach (ObjectId reactorId in reactors) { cancel(); var reactor = tr.GetObject(reactorId, OpenMode.ForRead);
        // A non-Hatch reactor is tolerated only when the dimension tracker claims it; anything it
        // does not claim falls through to the Hatch check below and fails there.
        if (!(reactor is Hatch) && dimensions.Observe(reactor, entity, tr, budget, cancel, false)) continue;
        Need(reactor is Hatch && reactor.GetType() == typeof(Hatch) && reactor.OwnerId == space && reactor.Database == db, "Boundary has an unclassified or foreign persistent dependency.", "UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY");
        // An existing hatch reactor is accepted only if it is associative and its forward list
        // names this same curve, so both directions of the link agree.
        var hatch = (Hatch)reactor; using var links = hatch.GetAssociatedObjectIds(); Need(hatch.Associative && links.Cast<ObjectId>().Contains(id), "A retained Hatch reverse link has no matching forward source ID.", "UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY"); }
      // The snapshot is taken after all reactor checks pass and becomes the baseline for the later
      // comparisons.
      var captured = CadHatchEditingReader.CaptureBoundary(entity, tr, cancel);
      budget.Add(captured);
      sources.Add(new(id, captured));
    }
    // Entities are reopened group by group so BoundaryGeometry sees the same grouping as the
    // handles.
    var (normal, elevation, geometry) = BoundaryGeometry(groups.Select(group => group.Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray()).ToArray(), cancel);
    // Any difference from the first snapshot means preparing the geometry altered a source, and
    // that is rejected.
    foreach (var source in sources) { cancel(); var current = CadHatchEditingReader.CaptureBoundary((Entity)tr.GetObject(source.Id, OpenMode.ForRead), tr, cancel); Need(BlockMoveGeometry.SameProperties(source.Before, current), "Native topology preparation changed a retained boundary source.", "NATIVE_HATCH_SOURCE_CHANGED"); }
    return new Boundary(spec, groups, normal, elevation, geometry, sources.ToArray(), dimensions);
  }
    internal static (Vector3d Normal, double Elevation, CadHatchAssociationGeometry362.Boundary[] Geometry) BoundaryGeometry(Entity[][] groups, Action check) {
    // Takes the normal of the first Polyline in the first group, else its first Circle, then
    // Ellipse, then Arc, whatever the entity order; Line and Spline contribute none.
    var first = groups[0]; var normal = first.OfType<Polyline>().Select(p => p.Normal).Concat(first.OfType<Circle>().Select(p => p.Normal)).Concat(first.OfType<Ellipse>().Select(p => p.Normal)).Concat(first.OfType<Arc>().Select(p => p.Normal)).FirstOrDefault();
    // A first group made only of lines and splines yields the zero vector, so the world Z axis is
    // assumed.
    if (normal == default) normal = Vector3d.ZAxis;
    Need(double.IsFinite(normal.Length) && Math.Abs(normal.Length - 1) <= Tolerance.Global.EqualVector, "Native boundary plane must have a finite unit normal.", "INVALID_GEOMETRY");
    // Elevation is the first curve's start point Z in plane coordinates, e.g. with the Z axis as
    // normal a start of (2,3,5) gives 5.
    var elevation = ((Curve)first[0]).StartPoint.TransformBy(Matrix3d.WorldToPlane(normal)).Z;
    // A throwaway non-associative Hatch carries the plane into Validate and is disposed on return.
    using var hatch = new Hatch { Normal = normal, Elevation = elevation, Associative = false };
    return (normal, elevation, CadHatchAssociationTopology362.Validate(groups, hatch, check));
  }
    private static JsonElement WithoutOwnLink(JsonElement snapshot, string hatch) {
    // Values are cloned so the returned element does not depend on the input document's lifetime.
    var properties = snapshot.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
    var metadata = properties["metadata"].EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
    // Drops only entries equal to the hatch handle, so other reactors still take part in the
    // comparison; missing metadata or reactors keys throw.
    metadata["reactors"] = Wire.Element(metadata["reactors"].EnumerateArray().Where(id => id.GetString() != hatch).Select(id => id.Clone()).ToArray());
    properties["metadata"] = Wire.Element(metadata);
    return Wire.Element(properties);
  }
    internal static void Complete(Hatch hatch, Boundary boundary, Transaction tr, Action cancel = null) {
    cancel ??= () => { };
    // Absolute slack of 1e-10 plus relative 1e-12, e.g. a=1000 and r=1000.0000000005 differ by
    // 5e-10, within 1.1e-9, so they match.
    static bool Near(double a, double r) => double.IsFinite(a) && double.IsFinite(r) && Math.Abs(a - r) <= 1e-10 + Math.Max(Math.Abs(a), Math.Abs(r)) * 1e-12;
    var spec = boundary.Spec;
    // Every source is opened for write before any hatch property is changed.
    foreach (var source in boundary.Sources) { cancel(); tr.GetObject(source.Id, OpenMode.ForWrite); }
    hatch.Normal = boundary.Normal; hatch.Elevation = boundary.Elevation; cancel(); hatch.SetHatchPattern(HatchPatternType.PreDefined, spec.PatternName);
    var solid = spec.PatternName.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
    // Scale and angle are set only for non-SOLID patterns, and the final check skips them for
    // SOLID too.
    if (!solid) { hatch.PatternScale = spec.PatternScale; hatch.PatternAngle = spec.PatternAngle; hatch.PatternDouble = false; }
    if (spec.OriginOcs is { } origin) hatch.Origin = new Point2d(origin.X, origin.Y);
    // Any style other than "normal" or "outer", including null, maps to IgnoreIslands; the check
    // at the end repeats this mapping.
    hatch.HatchStyle = spec.HatchStyle switch { "normal" => HatchStyle.Normal, "outer" => HatchStyle.Outer, _ => HatchStyle.IgnoreIslands };
    // Set before AppendLoop so the loops are appended while the hatch is associative.
    hatch.Associative = true;
    for (int index = 0; index < boundary.Groups.Length; ++index) { cancel(); using var ids = new ObjectIdCollection(boundary.Groups[index]); hatch.AppendLoop(index == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, ids); } // group 0 external, others default
    // Uses hatch.ObjectId, so the hatch must already be in the database; the reverse link is added
    // only when absent, and more than one is rejected.
    foreach (var source in boundary.Sources) { cancel(); var entity = (Entity)tr.GetObject(source.Id, OpenMode.ForWrite); using var links = entity.GetPersistentReactorIds(); Need(links.Cast<ObjectId>().Count(id => id == hatch.ObjectId) <= 1, "Native Hatch supplied duplicate source reverse links.", "NATIVE_HATCH_MISMATCH"); if (links.Cast<ObjectId>().Count(id => id == hatch.ObjectId) == 0) entity.AddPersistentReactor(hatch.ObjectId); }
    // The fill is evaluated before its loops are checked against the geometry captured in Resolve.
    cancel(); hatch.EvaluateHatch(true);
    cancel(); CadHatchAssociationGeometry362.Verify(hatch, boundary.Geometry, cancel, true);
    // Confirms every requested setting survived evaluation, using Near for doubles and exact
    // comparison for the normal.
    Need(hatch.Associative && hatch.PatternType == HatchPatternType.PreDefined && hatch.PatternName.Equals(spec.PatternName, StringComparison.OrdinalIgnoreCase) && hatch.Normal == boundary.Normal && Near(hatch.Elevation, boundary.Elevation) && hatch.HatchStyle == spec.HatchStyle switch { "normal" => HatchStyle.Normal, "outer" => HatchStyle.Outer, _ => HatchStyle.IgnoreIslands } && (spec.OriginOcs == null || Near(hatch.Origin.X, spec.OriginOcs.X) && Near(hatch.Origin.Y, spec.OriginOcs.Y)) && (solid || Near(hatch.PatternAngle, spec.PatternAngle) && Near(hatch.PatternScale, spec.PatternScale) && !hatch.PatternDouble), "Native Hatch did not retain requested source association and predefined pattern settings.", "NATIVE_HATCH_MISMATCH");
    var owner = Handle(hatch.ObjectId);
    foreach (var source in boundary.Sources) {
      cancel(); var entity = (Entity)tr.GetObject(source.Id, OpenMode.ForRead);
      // Once the hatch is complete, each source must carry exactly one reverse link to it.
      using var links = entity.GetPersistentReactorIds(); Need(links.Cast<ObjectId>().Count(id => id == hatch.ObjectId) == 1, "Native Hatch did not retain exactly one reverse source link.", "NATIVE_HATCH_MISMATCH");
      var current = CadHatchEditingReader.CaptureBoundary(entity, tr, cancel);
      // The hatch's handle is stripped from both snapshots because the baseline predates it, so
      // the new reverse link is the only permitted difference.
      Need(BlockMoveGeometry.SameProperties(WithoutOwnLink(source.Before, owner), WithoutOwnLink(current, owner)), "Native Hatch creation changed its source geometry, properties, identity or other retained dependencies.", "NATIVE_HATCH_MISMATCH"); }
    // Hands the dimension reactors observed during Resolve back for verification.
    boundary.Dimensions.Verify(tr, cancel); }
  /// <summary>
  /// Pairs a source curve with its pre-hatch snapshot, used as the comparison baseline.
  /// </summary>
  internal sealed record Source(ObjectId Id, JsonElement Before);
  /// <summary>
  /// Carries Resolve's output into Complete: grouped IDs, plane, validated loop geometry, source
  /// baselines and observed dimensions.
  /// </summary>
  internal sealed record Boundary(AssociativeHatchSpec Spec, ObjectId[][] Groups, Vector3d Normal, double Elevation, CadHatchAssociationGeometry362.Boundary[] Geometry, Source[] Sources, CadHatchSourceDimensions Dimensions);
}
