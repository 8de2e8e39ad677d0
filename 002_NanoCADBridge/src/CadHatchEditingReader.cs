/*
 * Reads a stored native hatch, and optionally the boundary entities it is associated with, into
 * JSON snapshots for editing. Capture and CaptureFillBoundary first check that the hatch resolves
 * back to itself through its handle in the given database. Geometry then serializes the loops and
 * metadata, Stored adds pattern data, and Sources reads each associated boundary entity through
 * Boundary. A per-call Budget charges every serialized piece as it is read, so oversized content
 * fails early, and a final full-size check follows. Capture hashes the identity and payload into a
 * token; TryRead turns any domain failure into a code string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices; using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadHatchEditingReader {
    /// <summary>
    /// Byte ceiling for every snapshot in this class: 8 × 1024 × 1024 = 8,388,608 bytes. Both the
    /// incremental Budget and the final serialized-size checks compare against it.
    /// </summary>
    const int SnapshotByteBudget = 8_388_608;
    /// <summary>
    /// Central guard; a false condition becomes a DomainException carrying the code, which defaults
    /// to UNSUPPORTED_HATCH_CONTENT.
    /// </summary>
    internal static void Need(bool value, string message, string code = "UNSUPPORTED_HATCH_CONTENT") {
        if (!value) throw new DomainException(code, message, false, null);
    }
    /// <summary>
    /// Every numeric field in a snapshot passes through here. NaN and infinities are rejected as
    /// INVALID_GEOMETRY. Negative zero compares equal to 0 and is replaced by literal 0, so -0.0
    /// and 0.0 serialize the same way and cannot make otherwise identical states hash differently.
    /// </summary>
    internal static double Number(double value) {
        Need(double.IsFinite(value), "Stored native hatch/boundary has a nonfinite property.", "INVALID_GEOMETRY");
        return value == 0 ? 0 : value;
    }
    static double[] Point(Point2d point) => [Number(point.X), Number(point.Y)];
    static double[] Point(Point3d point) => [Number(point.X), Number(point.Y), Number(point.Z)];
    static double[] Vector(Vector2d vector) => [Number(vector.X), Number(vector.Y)];
    static double[] Vector(Vector3d vector) => [Number(vector.X), Number(vector.Y), Number(vector.Z)];

    /// <summary>
    /// Turns an object id into its normalized handle string. A null, invalid, erased or effectively
    /// erased id fails here, so no snapshot ever refers to an object that is gone.
    /// </summary>
    static string Id(ObjectId id) {
        Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased,
            "A stored native hatch/boundary identity is unavailable.");
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    /// <summary>
    /// The three known styles map to fixed lowercase names; any other value falls back to the
    /// enum's own name rather than failing.
    /// </summary>
    internal static string Style(HatchStyle style) => style switch {
        HatchStyle.Normal => "normal",
        HatchStyle.Outer => "outer",
        HatchStyle.Ignore => "ignore",
        _ => style.ToString()
    };

    /// <summary>
    /// Persistent reactor handles are sorted ordinally, so the snapshot, and therefore the token,
    /// does not depend on the order the database enumerates them in. One erased reactor makes the
    /// whole read fail through Id.
    /// </summary>
    static string[] Reactors(DBObject item, Action cancel) {
        using var ids = item.GetPersistentReactorIds();
        var values = new List<string>();
        foreach (ObjectId id in ids) { cancel(); values.Add(Id(id)); }
        return values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Shared metadata for a hatch or boundary entity. Xdata is charged to the budget through the
    /// callback while it is converted. Owned metadata is captured only when a transaction is
    /// supplied; without one the owned_metadata field is null.
    /// </summary>
    static JsonElement Metadata(Entity entity, Action cancel, Budget budget, Transaction? tr = null) {
        cancel();
        using ResultBuffer? xdata = entity.XData;
        object?[]? xdataPayload = xdata is null ? null : NativeOwnedMetadata.Buffer(
            xdata, cancel, budget.Add, "buffer");
        var common = new {
            properties = EntityAdapter.StoredProperties(entity),
            layer_handle = Id(entity.LayerId),
            linetype_handle = Id(entity.LinetypeId),
            reactors = Reactors(entity, cancel),
            extension_handle = entity.ExtensionDictionary.IsNull ? null :
                Id(entity.ExtensionDictionary),
            annotative = entity.Annotative.ToString()
        };
        JsonElement? migrationNative = tr is null ? null : NativeOwnedMetadata.Capture(
            entity, tr, cancel);
        // The common block and the owned metadata are charged here after reading, not piece by
        // piece, because they are built as whole objects.
        budget.Add(common);
        if (migrationNative is not null) budget.Add(migrationNative.Value);
        return Wire.Element(new {
            common.properties, common.layer_handle, common.linetype_handle, common.reactors,
            xdata = xdataPayload,
            common.extension_handle, common.annotative,
            owned_metadata = migrationNative
        });
    }
    /// <summary>
    /// Reads an indexed native collection of doubles. A negative count is treated as a read
    /// failure, and each value is checked, charged and stored one at a time, so a huge collection
    /// stops at the budget before it is fully copied.
    /// </summary>
    static double[] Numbers(int count, Func<int, double> getter, Action cancel, Budget budget) {
        Need(count >= 0, "Native hatch/boundary returned a negative collection count.", "OBJECT_READ_FAILED");
        var values = new List<double>();
        for (int index = 0; index < count; index++) {
            cancel();
            double value = Number(getter(index));
            budget.Add(value); values.Add(value);
        }
        return values.ToArray();
    }
    /// <summary>
    /// Public entry for a single curve. It uses a fresh Budget, so only that one curve is limited
    /// to the byte ceiling.
    /// </summary>
    internal static object? ReadStoredCurve(Curve2d curve, Action cancel) => Curve(curve, cancel, new Budget());
    /// <summary>
    /// Converts one 2D hatch edge into a JSON-shaped object without sampling. The curve's parameter
    /// interval must be bounded. Dispatch compares exact runtime types, so a subclass of a
    /// supported type falls through to the unsupported-type exception.
    /// </summary>
    static object Curve(Curve2d curve, Action cancel, Budget budget) {
        cancel();
        using Interval interval = curve.GetInterval();
        Need(interval.IsBounded, "An unbounded native hatch curve does not define a finite stored boundary.");
        object range = new { lower = Number(interval.LowerBound), upper = Number(interval.UpperBound) };
        // A line segment records only its endpoints and parameter range; it is charged once, as a
        // whole.
        if (curve.GetType() == typeof(LineSegment2d)) {
            var line = (LineSegment2d)(object)curve;
            var value = new { kind = "line_segment", parameter_range = range, start = Point(line.StartPoint), end = Point(line.EndPoint) };
            budget.Add(value); return value;
        }
        // A circular arc records its angles in radians together with its reference vector and
        // direction flag, so the arc's stored sweep is kept rather than recomputed.
        if (curve.GetType() == typeof(CircularArc2d)) {
            var arc = (CircularArc2d)(object)curve;
            var value = new { kind = "circular_arc", parameter_range = range, center = Point(arc.Center),
                reference_vector = Vector(arc.ReferenceVector), radius = Number(arc.Radius),
                start_angle_radians = Number(arc.StartAngle), end_angle_radians = Number(arc.EndAngle), clockwise = arc.IsClockWise };
            budget.Add(value); return value;
        }
        // For the elliptical arc, StartAngle and EndAngle are emitted under parameter names,
        // exactly as the native object reports them.
        if (curve.GetType() == typeof(EllipticalArc2d)) {
            var ellipse = (EllipticalArc2d)(object)curve;
            var value = new { kind = "elliptical_arc", parameter_range = range, center = Point(ellipse.Center), major_axis = Vector(ellipse.MajorAxis),
                minor_axis = Vector(ellipse.MinorAxis), major_radius = Number(ellipse.MajorRadius), minor_radius = Number(ellipse.MinorRadius),
                start_parameter = Number(ellipse.StartAngle), end_parameter = Number(ellipse.EndAngle), clockwise = ellipse.IsClockWise };
            budget.Add(value); return value;
        }
        // For a NURBS curve, control points are charged one at a time inside the loop. Knots and
        // weights are charged later through Numbers. The header is charged separately, so no array
        // is counted twice.
        if (curve.GetType() == typeof(NurbCurve2d)) {
            var nurb = (NurbCurve2d)(object)curve;
            NurbCurve2dData data = nurb.DefinitionData;
            using Point2dCollection points = data.ControlPoints; using KnotCollection knots = data.Knots;
            var controlPoints = new List<double[]>();
            for (int index = 0; index < points.Count; index++) {
                cancel(); double[] point = Point(points[index]); budget.Add(point); controlPoints.Add(point);
            }
            DoubleCollection weights = data.Weights;
            object? fitData = null;
            // Fit data exists only when fit points are stored. Tangents are read only when the fit
            // data reports that they exist, otherwise they are null.
            if (nurb.NumFitPoints > 0) {
                NurbCurve2dFitData fit = nurb.FitData;
                using Point2dCollection fitPoints = fit.FitPoints;
                var fittedPoints = new List<double[]>();
                for (int index = 0; index < fitPoints.Count; index++) {
                    cancel(); double[] point = Point(fitPoints[index]); budget.Add(point); fittedPoints.Add(point);
                }
                var tangents = new {
                    degree = fit.Degree, tangents_exist = fit.TangentsExist,
                    start_tangent = fit.TangentsExist ? Vector(fit.StartTangent) : null,
                    end_tangent = fit.TangentsExist ? Vector(fit.EndTangent) : null,
                    equal_point = Number(fit.FitTolerance.EqualPoint),
                    equal_vector = Number(fit.FitTolerance.EqualVector),
                    knot_parameterization = fit.KnotParam.ToString()
                };
                budget.Add(tangents);
                fitData = new { degree = tangents.degree, fit_points = fittedPoints, tangents.tangents_exist,
                    tangents.start_tangent, tangents.end_tangent, tangents.equal_point, tangents.equal_vector,
                    tangents.knot_parameterization };
            }
            // This object charges only the scalar header; it is not the value that is returned.
            // The returned object below also carries the arrays that were charged individually.
            budget.Add(new { kind = "nurb_curve", parameter_range = range, degree = data.Degree,
                rational = data.Rational, periodic = data.Periodic, knot_tolerance = Number(knots.Tolerance) });
            return new { kind = "nurb_curve", parameter_range = range, degree = data.Degree, rational = data.Rational,
                periodic = data.Periodic, control_points = controlPoints,
                knots = Numbers(knots.Count, index => knots[index], cancel, budget), knot_tolerance = Number(knots.Tolerance),
                weights = Numbers(weights.Count, index => weights[index], cancel, budget),
                fit_data = fitData };
        }
        // Any other curve type is refused rather than approximated, and its runtime type name is
        // attached as detail.
        throw new DomainException("UNSUPPORTED_HATCH_CONTENT", "Stored native hatch curve type requires its owning adapter; no curve sampling/reconstruction was used.", false, new { runtime_type = curve.GetType().FullName });
    }
    /// <summary>
    /// Serializes hatch loops and metadata, and returns the sorted set of handles referenced by the
    /// loops. Only an exact Hatch with no fields is accepted. Gradient fills pass only when
    /// allowGradient is set, which CaptureFillBoundary does and Stored does not.
    /// </summary>
    static GeometryValue377 Geometry(Hatch hatch, Action cancel,
        Transaction? tr = null, bool allowGradient = false) {
        cancel();
        Need(hatch.GetType() == typeof(Hatch), "Expected an exact native Hatch.", "UNSUPPORTED_ENTITY_TYPE");
        Need(hatch.HatchObjectType == HatchObjectType.HatchObject
            || allowGradient && hatch.HatchObjectType == HatchObjectType.GradientObject,
            "Gradient fill conversion requires its own adapter.");
        Need(!hatch.HasFields, "Field-bearing hatch evaluation requires its owning field adapter.");
        // The budget is local to this call, so the later pattern and source reads each start their
        // own count.
        var budget = new Budget(); int loopCount = hatch.NumberOfLoops;
        Need(loopCount > 0, "Native hatch has no stored boundary loops.");
        var loops = new List<object>(); var referenced = new HashSet<string>(StringComparer.Ordinal);
        for (int loopIndex = 0; loopIndex < loopCount; loopIndex++) {
            cancel(); HatchLoop loop = hatch.GetLoopAt(loopIndex);
            var vertices = new List<object>(); var curves = new List<object>();
            // A polyline loop is read as bulge vertices; any other loop is read as edge curves.
            // One loop never fills both lists.
            if (loop.IsPolyline) foreach (BulgeVertex vertex in loop.Polyline) {
                cancel(); var value = new { vertex = Point(vertex.Vertex), bulge = Number(vertex.Bulge) }; budget.Add(value); vertices.Add(value);
            } else {
                // The loop's curves are disposed in finally, so an OperationCanceledException from
                // cancel or a failure inside Curve still releases every native curve.
                Curve2dCollection loopCurves = loop.Curves;
                try {
                    foreach (Curve2d curve in loopCurves) { cancel(); curves.Add(Curve(curve, cancel, budget)); }
                } finally {
                    foreach (Curve2d curve in loopCurves) curve.Dispose();
                }
            }
            using ObjectIdCollection associations = hatch.GetAssociatedObjectIdsAt(loopIndex);
            var associated = new List<string>();
            // Each loop's association handles are collected per loop and also merged into one set
            // for the whole hatch.
            foreach (ObjectId id in associations) { cancel(); string value = Id(id); associated.Add(value); referenced.Add(value); }
            // A loop that yielded neither vertices nor edges is rejected instead of being emitted
            // as empty.
            Need(vertices.Count > 0 || curves.Count > 0, "Native hatch loop has no readable stored geometry.");
            var loopValue = new { loop_type = (int)loop.LoopType, polyline = loop.IsPolyline, associated_handles = associated };
            budget.Add(loopValue);
            // The emitted loop combines the charged scalars with the vertex and edge lists, which
            // were already charged item by item.
            loops.Add(new { loop_type = loopValue.loop_type, polyline = loopValue.polyline,
                polyline_vertices = vertices, edges = curves, associated_handles = loopValue.associated_handles });
        }
        using ObjectIdCollection all = hatch.GetAssociatedObjectIds();
        var allHandles = new HashSet<string>(StringComparer.Ordinal);
        foreach (ObjectId id in all) { cancel(); allHandles.Add(Id(id)); }
        // The aggregate association list must match the union of the per-loop lists as sets. For
        // example, loop 0 → {A} and loop 1 → {A, B} give {A, B}; an aggregate of {A, B} passes,
        // while {A} or {A, B, C} fails.
        Need(allHandles.SetEquals(referenced), "Native aggregate/per-loop associative references disagree.");
        // A non-associative hatch must not keep any boundary references.
        Need(hatch.Associative || referenced.Count == 0, "Non-associative hatch retains native boundary references requiring its owning adapter.");
        JsonElement preserved = Wire.Element(new { hatch_object_type = hatch.HatchObjectType.ToString(),
            associative = hatch.Associative, normal = Vector(hatch.Normal), elevation = Number(hatch.Elevation),
            metadata = Metadata(hatch, cancel, budget, tr), loops });
        // The incremental budget only approximates size, so the full preserved element is
        // serialized once more and measured exactly.
        Need(JsonSerializer.SerializeToUtf8Bytes(preserved, Wire.Json).Length <= SnapshotByteBudget,
            "Stored Hatch boundary/metadata exceeds the actual8MiB memory budget.", "RESPONSE_LIMIT_EXCEEDED");
        // Source handles are sorted ordinally so later steps and the token see a stable order.
        return new(preserved, referenced.OrderBy(value => value, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Full stored state: the loop geometry, then every pattern definition line, then the scalar
    /// pattern settings. The second budget counts only the pattern definitions; the geometry was
    /// limited separately inside Geometry.
    /// </summary>
    internal static StoredValue Stored(Hatch hatch, Action cancel, Transaction? tr = null) {
        GeometryValue377 geometry = Geometry(hatch, cancel, tr);
        var budget = new Budget(); var definitionsValue = new List<object>();
        int definitionCount = hatch.NumberOfPatternDefinitions;
        Need(definitionCount >= 0, "Native hatch returned a negative pattern-definition count.", "OBJECT_READ_FAILED");
        for (int index = 0; index < definitionCount; index++) {
            cancel();
            PatternDefinition definition = hatch.GetPatternDefinitionAt(index);
            // Each definition's angle, base and offset are charged as one object, and its dash
            // lengths are charged one by one through Numbers.
            DoubleCollection dashes = definition.GetDashes();
            var value = new { angle = Number(definition.Angle),
                    base_point = new[] { Number(definition.BaseX), Number(definition.BaseY) },
                    offset = new[] { Number(definition.OffsetX), Number(definition.OffsetY) } };
            budget.Add(value);
            definitionsValue.Add(new { value.angle, value.base_point, value.offset,
                dash_lengths = Numbers(dashes.Count, index => dashes[index], cancel, budget) });
        }
        var pattern = new PatternValue(hatch.PatternName, hatch.PatternType.ToString(),
            Number(hatch.PatternAngle), Number(hatch.PatternScale), Point(hatch.Origin),
            Style(hatch.HatchStyle), hatch.PatternDouble, Number(hatch.PatternSpace), hatch.IsSolidFill);
        JsonElement preserved = geometry.Preserved;
        // Loops, pattern and definitions are measured together exactly, because each part passed
        // its own limit separately.
        Need(JsonSerializer.SerializeToUtf8Bytes(new { loops = preserved, pattern, pattern_definitions = definitionsValue },
            Wire.Json).Length <= SnapshotByteBudget,
            "Stored hatch snapshot exceeds the actual8MiB memory budget.", "RESPONSE_LIMIT_EXCEEDED");
        return new(preserved, pattern, Wire.Element(definitionsValue), geometry.SourceHandles);
    }

    /// <summary>
    /// Public entry that reads one boundary entity with a fresh budget.
    /// </summary>
    internal static JsonElement CaptureBoundary(Entity entity, Transaction tr, Action cancel)
        => Boundary(entity, cancel, new Budget(), tr);
    /// <summary>
    /// Serializes one associative boundary entity by its exact runtime type. Only these seven kinds
    /// are accepted: lightweight and legacy polylines, lines, circles, arcs, ellipses and splines.
    /// Anything else throws with the runtime type attached.
    /// </summary>
    static JsonElement Boundary(Entity entity, Action cancel, Budget budget, Transaction tr) {
        cancel();
        Need(!entity.HasFields, "Field-bearing associative boundary evaluation requires its owning adapter.");
        object geometry;
        if (entity.GetType() == typeof(Polyline)) {
            var poly = (Polyline)entity;
            var vertices = new List<object>();
            // Lightweight polyline vertices are charged one at a time, keeping per-vertex bulge
            // and start and end widths.
            for (int index = 0; index < poly.NumberOfVertices; index++) {
                cancel();
                var vertex = new { point = Point(poly.GetPoint2dAt(index)), bulge = Number(poly.GetBulgeAt(index)),
                    start_width = Number(poly.GetStartWidthAt(index)), end_width = Number(poly.GetEndWidthAt(index)) };
                budget.Add(vertex); vertices.Add(vertex);
            }
            geometry = new { closed = poly.Closed, normal = Vector(poly.Normal),
                elevation = Number(poly.Elevation), thickness = Number(poly.Thickness),
                constant_width = Number(poly.ConstantWidth), vertices };
        } else if (entity.GetType() == typeof(Polyline2d)) {
            geometry = CadLegacyPolyline408.Geometry((Polyline2d)entity, tr, cancel);
        } else if (entity.GetType() == typeof(Line)) {
            var line = (Line)entity; geometry = new { start = Point(line.StartPoint), end = Point(line.EndPoint),
                normal = Vector(line.Normal), thickness = Number(line.Thickness) };
        } else if (entity.GetType() == typeof(Circle)) {
            var circle = (Circle)entity; geometry = new { center = Point(circle.Center), radius = Number(circle.Radius),
                normal = Vector(circle.Normal), thickness = Number(circle.Thickness) };
        } else if (entity.GetType() == typeof(Arc)) {
            var arc = (Arc)entity; geometry = new { center = Point(arc.Center), radius = Number(arc.Radius),
                normal = Vector(arc.Normal), start_angle = Number(arc.StartAngle), end_angle = Number(arc.EndAngle),
                thickness = Number(arc.Thickness) };
        } else if (entity.GetType() == typeof(Ellipse)) {
            var ellipse = (Ellipse)entity; geometry = new { center = Point(ellipse.Center), major_axis = Vector(ellipse.MajorAxis),
                minor_axis = Vector(ellipse.MinorAxis), normal = Vector(ellipse.Normal), major_radius = Number(ellipse.MajorRadius),
                minor_radius = Number(ellipse.MinorRadius), start_parameter = Number(ellipse.StartParam),
                end_parameter = Number(ellipse.EndParam) };
        } else if (entity.GetType() == typeof(Spline)) {
            // The spline reader gets the byte ceiling itself; its result is charged here once.
            geometry = CadNativeCurveInspection342.ReadSpline((Spline)entity, cancel, SnapshotByteBudget);
            budget.Add(geometry);
        } else {
            throw new DomainException("UNSUPPORTED_HATCH_CONTENT", "Associative boundary type requires its owning adapter; no boundary was reconstructed.",
                false, new { runtime_type = entity.GetType().FullName });
        }
        // Polyline vertices and the spline are already charged, so only the remaining kinds are
        // charged here as a whole. The lightweight polyline's scalar header is not charged.
        if (entity.GetType() != typeof(Polyline) && entity.GetType() != typeof(Spline)) budget.Add(geometry);
        // Identity pairs the entity's handle with its owner's handle, both validated through Id.
        var identity = new { handle = Id(entity.ObjectId), owner_handle = Id(entity.OwnerId),
            runtime_type = entity.GetType().FullName };
        budget.Add(identity);
        return Wire.Element(new { identity.handle, identity.owner_handle, identity.runtime_type, geometry,
            metadata = Metadata(entity, cancel, budget, tr) });
    }

    /// <summary>
    /// Reads every boundary entity a hatch references, sharing one budget across them. The hatch
    /// must live directly in a local, non-external layout record and must have no persistent
    /// reactors of its own. An associative hatch must have at least one source.
    /// </summary>
    static JsonElement Sources(Hatch hatch, Database db, Transaction tr, GeometryValue377 geometry, Action cancel) {
        var owner = tr.GetObject(hatch.OwnerId, OpenMode.ForRead) as BlockTableRecord;
        Need(owner is not null && owner.GetType() == typeof(BlockTableRecord) && owner.IsLayout
            && !owner.IsDependent && !owner.IsFromExternalReference && !owner.IsFromOverlayReference,
            "Hatch owner must be an ordinary local drawing space.", "OUT_OF_SCOPE");
        // The reactors read from the preserved metadata JSON are checked instead of querying the
        // hatch again, so this check matches what was captured.
        JsonElement dependants = geometry.Preserved.GetProperty("metadata").GetProperty("reactors");
        Need(dependants.GetArrayLength() == 0, "Hatch has unclassified persistent dependants requiring their owning adapter.");
        Need(!hatch.Associative || geometry.SourceHandles.Length != 0,
            "Associative native hatch has no readable boundary references.");
        var result = new List<JsonElement>(); var budget = new Budget();
        // Sources come in the sorted handle order from Geometry, so the result array order is
        // stable.
        foreach (string reference in geometry.SourceHandles) {
            cancel(); ObjectId id = CadStructureWriter.Find(db, reference);
            // A reference must resolve to an entity other than the hatch itself, and it must share
            // the hatch's owner.
            Need(id != hatch.ObjectId && tr.GetObject(id, OpenMode.ForRead) is Entity,
                "Associative boundary reference must be a local native entity.");
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Need(entity.OwnerId == hatch.OwnerId, "Associative boundary ownership differs from this Hatch's native drawing space.",
                "OUT_OF_SCOPE");
            // The link must go both ways: the boundary entity must list this hatch among its
            // persistent reactors.
            using (var reactors = entity.GetPersistentReactorIds()) {
                Need(reactors.Cast<ObjectId>().Any(value => value == hatch.ObjectId),
                    "Associative boundary must retain its reverse native hatch reactor.");
            }
            result.Add(Boundary(entity, cancel, budget, tr));
        }
        return Wire.Element(result);
    }

    /// <summary>
    /// Fill capture: the hatch must resolve back to the same object id through its handle in this
    /// database. Gradient hatches are accepted, and identity is "hatchHandle:ownerHandle".
    /// </summary>
    internal static FillBoundary377 CaptureFillBoundary(Hatch hatch, Database db, Transaction tr,
        Action cancel) {
        Need(!hatch.ObjectId.IsNull && db.TryGetObjectId(hatch.Handle, out ObjectId resident)
            && resident == hatch.ObjectId, "Hatch fill token requires its resident document.", "OUT_OF_SCOPE");
        GeometryValue377 geometry = Geometry(hatch, cancel, tr, true);
        JsonElement sources = Sources(hatch, db, tr, geometry, cancel);
        return new(geometry, sources, Id(hatch.ObjectId) + ":" + Id(hatch.OwnerId),
            Point(hatch.Origin), Style(hatch.HatchStyle));
    }

    /// <summary>
    /// Editing capture: same residency check as fill capture, but gradients are rejected through
    /// Stored. The payload of preserved state, pattern, definitions and sources must fit the
    /// ceiling before it is hashed.
    /// </summary>
    internal static Snapshot Capture(Hatch hatch, Database db, Transaction tr, Action cancel) {
        Need(!hatch.ObjectId.IsNull && db.TryGetObjectId(hatch.Handle, out ObjectId resident)
            && resident == hatch.ObjectId, "Hatch editing token requires its resident document.", "OUT_OF_SCOPE");
        var stored = Stored(hatch, cancel, tr);
        string identity = Id(hatch.ObjectId), owner = Id(hatch.OwnerId);
        JsonElement sources = Sources(hatch, db, tr, new(stored.Preserved, stored.SourceHandles), cancel);
        string sourceIdentity = identity + ":" + owner;
        JsonElement payload = Wire.Element(new { stored.Preserved, stored.Pattern, stored.Definitions, source_boundaries = sources });
        Need(JsonSerializer.SerializeToUtf8Bytes(payload, Wire.Json).Length <= SnapshotByteBudget,
            "Hatch plus associative-source snapshot exceeds the actual8MiB memory budget.", "RESPONSE_LIMIT_EXCEEDED");
        // The token is the uppercase hex SHA-256 of the serialized identity plus payload, 64
        // characters. Any change in captured state or identity therefore produces a different
        // token in practice.
        string token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { identity = sourceIdentity, state = payload }, Wire.Json)));
        return new(stored, sources, sourceIdentity, token);
    }
    /// <summary>
    /// Non-throwing wrapper for read requests. It opens its own transaction and disposes it without
    /// committing. Cancellation is rethrown. A DomainException becomes "code: message", and any
    /// other exception is reduced to its type name.
    /// </summary>
    internal static (object? Value, string? Code, PatternValue? Snapshot) TryRead(Hatch hatch, Action cancel) {
        try {
            cancel(); Need(hatch.Database is not null, "Hatch editing metadata requires its resident document.");
            using var tr = hatch.Database.TransactionManager.StartTransaction();
            Snapshot snapshot = Capture(hatch, hatch.Database, tr, cancel);
            var value = new ReadValue(snapshot.Token,
                "stored_native_loops_and_local_associations", snapshot.Stored.SourceHandles,
                CadHatchBoundaryReader349.Describe(hatch),
                CadHatchAssociationWriter358.Describe(hatch, cancel));
            // The compact response has its own limit: 229,376 bytes = 224 × 1024.
            Need(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length <= 229_376,
                "Compact hatch editing metadata exceeds the actual response-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
            return (value, null, snapshot.Stored.Pattern);
        } catch (OperationCanceledException) { throw; }
        catch (DomainException error) { return (null, error.Error.code + ": " + error.Error.message, null); }
        catch (Exception ex) { return (null, "Stored native hatch editing metadata unavailable: " + ex.GetType().Name, null); }
    }
    internal sealed record PatternValue(string Name, string Type, double Angle, double Scale,
        double[] Origin, string Style, bool Double, double Space, bool Solid);
    internal sealed record StoredValue(JsonElement Preserved, PatternValue Pattern, JsonElement Definitions,
        string[] SourceHandles);
    internal sealed record Snapshot(StoredValue Stored, JsonElement Sources, string Identity, string Token);
    internal sealed record GeometryValue377(JsonElement Preserved, string[] SourceHandles);
    internal sealed record FillBoundary377(GeometryValue377 Geometry, JsonElement Sources, string Identity,
        double[] Origin, string HatchStyle);
    /// <summary>
    /// Property names are lowercase so that they serialize as the wire field names directly.
    /// </summary>
    internal sealed record ReadValue(string hatch_token, string scope, string[] source_handles,
        HatchBoundaryRead349? boundary_replacement = null,
        HatchAssociationRead358? association_lifecycle = null);
    /// <summary>
    /// Approximate running size for one snapshot read. It starts at 2,048 bytes as fixed overhead
    /// and adds each piece's serialized length plus one for a separator. For example, a point that
    /// serializes to five bytes adds six. The first Add that pushes the total past the ceiling
    /// throws.
    /// </summary>
    sealed class Budget {
        long bytes = 2048;
        internal void Add(object value) {
            bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
            Need(bytes <= SnapshotByteBudget, "Stored native hatch snapshot exceeds the actual8MiB memory budget; no loop/edge count truncation occurred.", "RESPONSE_LIMIT_EXCEEDED");
        }
    }
}
