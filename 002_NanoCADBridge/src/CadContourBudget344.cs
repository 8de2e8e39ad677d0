/*
 * Measures how large contour and copy edit responses will be once serialized to JSON, and
 * snapshots curve state so it can be compared before and after a contour edit. The instance form
 * keeps a running byte total that grows with each value added. The static methods build results
 * shaped like the real response, with sixteen-character handles, and throw
 * `RESPONSE_LIMIT_EXCEEDED` before any drawing change when a byte ceiling would be passed.
 * `Source` reads a curve into a `SourceState` of JSON elements, and `VerifySource` or
 * `VerifyProperties` reads it again later and throws if the selected parts differ. `Detached` and
 * `Replacement` check clones and source-owned data before a replacement curve is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

/// <summary>
/// Running byte counter for one JSON array being built element by element; each instance holds its
/// own total and is not shared between arrays.
/// </summary>
internal sealed class CadContourBudget344
{
    /// <summary>
    /// Called before and after each serialization, so a long run of additions can be stopped
    /// between elements.
    /// </summary>
    private readonly Action _cancel;
    private readonly long _maximum;

    /// <summary>
    /// Starts at 2 to cover the array's opening and closing brackets.
    /// </summary>
    private long _bytes = 2;

    /// <summary>
    /// The default ceiling of 8388608 bytes is the same figure `Check` passes on.
    /// </summary>
    internal CadContourBudget344(Action cancel, long maximum = 8388608)
    {
        _cancel = cancel;
        _maximum = maximum;
    }

    internal void Add(object value)
    {
        // Checks for cancellation before the serializer runs, and again after it, so an expensive
        // element cannot delay an abort.
        _cancel();
        // JSON has no comma after the final value; count exact serializer elements, separators and root brackets.
        _bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
        _cancel();
        // The check follows the addition, so the element that crosses the ceiling is itself
        // counted and causes the throw.
        if (_bytes > _maximum) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete contour verification data exceeds its actual serialized-byte budget.");
    }

    /// <summary>
    /// Checks a finished value against the same 8388608-byte ceiling used by default instances; the
    /// measuring itself is done in `NativeCurveRead342.CheckSerializedBudget`.
    /// </summary>
    internal static void Check(object value, Action cancel) => NativeCurveRead342.CheckSerializedBudget(value, 8388608, cancel);

    /// <summary>
    /// Serializes the full response envelope, the result plus an empty warnings array, so the
    /// measured size includes the wrapper and not just the result.
    /// </summary>
    internal static void Output(ModifiedEntities value, Action cancel)
    {
        cancel();
        long size = JsonSerializer.SerializeToUtf8Bytes(new { result = value, warnings = Array.Empty<string>() }, Wire.Json).Length;
        cancel();
        // The ceiling is 229376 bytes, which is below the 245760 used by `CheckCopyCapacity` and
        // `Projected`.
        if (size > 229376) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete contour result references and provenance exceed the response-byte budget; no contour root was appended or source changed.");
    }

    /// <summary>
    /// Builds `count` created references for one contour operation; each carries a
    /// sixteen-character handle, and the budget counts it as it is added.
    /// </summary>
    internal static EntityRef[] Projected(ModifyArguments args, int count, Action cancel)
    {
        var grand = new List<EntityRef>();
        // (256 - 16) * 1024 = 245760 bytes, the same ceiling `CheckCopyCapacity` applies, so a
        // very large `count` throws part-way through instead of building the whole list.
        var budget = new CadContourBudget344(cancel, (256 - 16) * 1024);
        for (var copy = 0; copy < count; copy++)
        {
            cancel();
            var created = new EntityRef(args.BridgeId, args.DocumentId, new string('F', 16));
            budget.Add(created);
            grand.Add(created);
        }
        return grand.ToArray();
    }

    /// <summary>
    /// Estimates the copy section of the response before any copy is made and throws as soon as the
    /// running estimate passes 245760 bytes.
    /// </summary>
    internal static void CheckCopyCapacity(ModifyArguments args, Action cancel)
    {
        // Starts from the serialized size of a result with every list empty, then adds a
        // 16384-byte reserve for content not modelled below.
        long rootBase = JsonSerializer.SerializeToUtf8Bytes(new ModifiedEntities(
            args.OperationId, "committed", false, Array.Empty<EntityRef>(), Array.Empty<EntityRef>(),
            Array.Empty<EntityRef>(), Array.Empty<CopyMapping>(), "single_command"), Wire.Json).Length + 16384;
        var createdRef = new EntityRef(args.BridgeId, args.DocumentId, new string('F', 16));
        // Adds one byte for the comma that separates this reference from the next in the created
        // list.
        long createdWire = JsonSerializer.SerializeToUtf8Bytes(createdRef, Wire.Json).Length + 1;
        for (var op = 0; op < args.Operations.Length; op++)
        {
            cancel();
            EditSpec spec = args.Operations[op];
            var repeated = CopyTransforms2d407.Handles(spec);
            // Only operations that produce copies add bytes here: repeated transforms, plain
            // copies and mirrors with `Copy` set.
            if (repeated || spec is CopySpec || spec is Mirror2dSpec { Copy: true })
            {
                // A repeated transform makes `CopiesPerSource` copies of each source, while a
                // plain copy or a copy-mirror makes one.
                long per = repeated ? CopyTransforms2d407.CopiesPerSource(spec) : 1;
                foreach (var source in spec.Handles)
                {
                    cancel();
                    long sourceWire = JsonSerializer.SerializeToUtf8Bytes(
                        new CopyMapping(op, new EntityRef(args.BridgeId, args.DocumentId, source), createdRef),
                        Wire.Json).Length + 1;
                    // Repeated copies list each created reference twice, once in the created list
                    // and once in the repetition result, so it is counted twice. Example: per = 3,
                    // sourceWire = 120, createdWire = 60 gives 3 * (120 + 120) = 720 bytes.
                    rootBase += per * (sourceWire + createdWire * (repeated ? 2 : 1));
                    // Checking after each source lets a large batch fail early, before every
                    // handle has been serialized.
                    if (rootBase > 245760) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete copy references and provenance exceed actual response bytes; no copies were appended. Divide the requested repetition into meaningful groups.");
                }
                // Adds the repetition result once per operation, with an empty created list,
                // because the created references were already counted above.
                if (repeated)
                    rootBase += JsonSerializer.SerializeToUtf8Bytes(new RepetitionResult407(op, spec.Operation, false, spec is PolarRepeat2d407 polar ? polar.Count : 2,
                        spec.Handles.Select(h => new EntityRef(args.BridgeId, args.DocumentId, h)).ToArray(), Array.Empty<EntityRef>()), Wire.Json).Length + 1;
                if (rootBase > 245760) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete grouped-copy response exceeds its actual serialized-byte budget.");
            }
        }
    }

    /// <summary>
    /// Builds the committed batch result in the same shape the real edit returns and passes it to
    /// `Output` for the size check. `contourCounts` must hold an entry for every contour operation
    /// that is not an extend.
    /// </summary>
    internal static void BatchOutput(ModifyArguments args, IReadOnlyDictionary<int, int> contourCounts,
        MTextFormatChange[] formatChanges, Action cancel, ToleranceFrameChange356[]? toleranceChanges = null)
    {
        // Every reference uses the request's bridge and document, so only the handle differs from
        // one entry to the next.
        EntityRef ToRef(string handle) => new EntityRef(args.BridgeId, args.DocumentId, handle);

        var modified = new List<string>();
        var erased = new List<string>();
        var copies = new List<CopyMapping>();
        var created = new List<(int Index, EntityRef Ref)>();
        var contours = new List<ContourMapping>();
        for (var op = 0; op < args.Operations.Length; op++)
        {
            cancel();
            EditSpec spec = args.Operations[op];
            foreach (var handle in spec.Handles)
            {
                cancel();
                // Operations that are not contour edits are sorted into copies, erasures or
                // modifications.
                if (!CadContourEditor.Handles(spec))
                {
                    if (spec is CopySpec || spec is Mirror2dSpec { Copy: true }
                        || spec is CopyTransform2d407 || spec is PolarRepeat2d407)
                    {
                        // Repeated transforms make `CopiesPerSource` copies of each source and
                        // other copy operations make one. Each copy is recorded both as a mapping
                        // and as a created entry tagged with its operation index.
                        for (int count = CopyTransforms2d407.Handles(spec) ? CopyTransforms2d407.CopiesPerSource(spec) : 1, copy = 0; copy < count; copy++)
                        {
                            cancel();
                            var createdRef = ToRef("");
                            copies.Add(new CopyMapping(op, ToRef(handle), createdRef));
                            created.Add((op, createdRef));
                        }
                    }
                    else if (spec is EraseSpec) erased.Add(handle);
                    else if (!modified.Contains(handle)) modified.Add(handle);
                    continue;
                }
                // Extending changes the source curve itself, so it creates no new roots. Every
                // other contour operation creates as many roots as `contourCounts` gives for that
                // operation.
                var projected = spec is ExtendCurveSpec ? Array.Empty<EntityRef>()
                    : Projected(args, contourCounts[op], cancel);
                var trim = spec is TrimCurveSpec;
                foreach (EntityRef root in projected)
                {
                    cancel();
                    created.Add((op, root));
                }
                contours.Add(new ContourMapping(op, spec.Operation, ToRef(handle), projected, trim));
                // Trimming replaces the source, so the source is reported as erased rather than
                // modified.
                if (trim) erased.Add(handle);
                else if (spec is ExtendCurveSpec && !modified.Contains(handle)) modified.Add(handle);
            }
        }
        // Repetition results are built per operation index, and each collects the created
        // references of the copies recorded under that same index.
        var repetitions = args.Operations.Select((op, index) => (op, index)).Where(pair => CopyTransforms2d407.Handles(pair.op))
            .Select(pair => new RepetitionResult407(pair.index, pair.op.Operation, false, pair.op is PolarRepeat2d407 polar ? polar.Count : 2,
                pair.op.Handles.Select(ToRef).ToArray(), copies.Where(copy => copy.operation_index == pair.index).Select(copy => copy.created).ToArray())).ToArray();
        // Erased handles are taken out of the modified list. Created references are sorted by
        // operation index with a stable sort, so entries within one operation keep the order they
        // were added. Empty format, tolerance and repetition lists are sent as null.
        Output(new ModifiedEntities(args.OperationId, "committed", false,
            modified.Where(h => !erased.Contains(h)).Select(ToRef).ToArray(), erased.Select(ToRef).ToArray(),
            created.OrderBy(v => v.Index).Select(v => v.Ref).ToArray(), copies.ToArray(), "single_command", contours.ToArray(),
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            formatChanges.Length == 0 ? null : formatChanges, null, null, null,
            toleranceChanges is { Length: > 0 } ? toleranceChanges : null, null,
            repetitions.Length == 0 ? null : repetitions), cancel);
    }

    /// <summary>
    /// Builds a format change for `handle` whose string fields are sixteen or sixty-four characters
    /// long and whose numeric fields all hold one long value. The result can be added to a size
    /// estimate before the real change is known.
    /// </summary>
    internal static MTextFormatChange ProjectedFormat(ModifyArguments args, string handle, string[] warnings)
    {
        var current = new EntityRef(args.BridgeId, args.DocumentId, handle);
        return new MTextFormatChange(current, new string('F', 64), current with { handle = new string('F', 16) },
            -1.2345678901234567e-308, -1.2345678901234567e-308, "BottomCenter", "AtLeast",
            -1.2345678901234567e-308, [-1.2345678901234567e-308, -1.2345678901234567e-308, -1.2345678901234567e-308], warnings);
    }

    /// <summary>
    /// Accepts a clone only if it has exactly the source's runtime type, belongs to no database and
    /// no owner, and has its own native object distinct from the source's. When the check fails it
    /// throws without disposing the clone.
    /// </summary>
    internal static Entity Detached(Entity source)
    {
        if (source.Clone() is not Entity clone || clone.GetType() != source.GetType() || !clone.ObjectId.IsNull ||
            !clone.OwnerId.IsNull || clone.UnmanagedObject == IntPtr.Zero || clone.UnmanagedObject == source.UnmanagedObject)
            throw new DomainException("UNSAFE_NATIVE_CLONE", "Contour preview clone did not prove an exact independent detached root; an unsafe alias was not adopted or disposed.");
        return clone;
    }

    /// <summary>
    /// Allows a source to be replaced by an independent curve only when nothing the source owns
    /// would be silently lost: no XData, and either no extension dictionary or one that is empty.
    /// </summary>
    internal static void Replacement(Entity source, Transaction tr, Action cancel)
    {
        cancel();
        using ResultBuffer? xdata = source.XData;
        if (xdata is not null && xdata.AsArray().Length != 0)
            throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "Independent replacement cannot discard source application data; retain the source or use its owning adapter.");
        if (source.ExtensionDictionary.IsNull) return;
        ObjectId extensionId = source.ExtensionDictionary;
        // The extension dictionary is opened through `tr`, so this method must be called inside an
        // open transaction. It must also be live and owned by this exact source.
        if (!extensionId.IsValid || extensionId.IsErased || extensionId.IsEffectivelyErased || tr.GetObject(extensionId, OpenMode.ForRead) is not DBDictionary extension || extension.OwnerId != source.ObjectId)
            throw new DomainException("INVALID_SOURCE_OWNERSHIP", "Cannot prove the replacement source's native extension ownership.");
        using var buffer = extension.XData;
        using var reactors = extension.GetPersistentReactorIds();
        cancel();
        // Entries, fields, persistent reactors or XData on the dictionary each count as data that
        // replacement would drop.
        if (extension.Count != 0 || extension.HasFields || reactors.Count != 0 || (buffer is not null && buffer.AsArray().Length != 0))
            throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "Independent replacement cannot discard nonempty owned source data; retain the source or use its owning adapter.");
    }

    /// <summary>
    /// A null id maps to null; any other id maps to its handle text after
    /// `Validation.NormalizeHandle`.
    /// </summary>
    internal static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// Holds a curve's state as JSON elements so two readings can be compared without keeping the
    /// native entity open.
    /// </summary>
    internal sealed record SourceState(JsonElement Geometry, JsonElement Metadata, JsonElement Display, bool HasExtension);

    /// <summary>
    /// Reads geometry, identity metadata and display properties. Reactor handles and XData items
    /// share one 8388608-byte budget, and the whole snapshot is then checked against the same
    /// ceiling.
    /// </summary>
    internal static SourceState Source(Entity source, Action cancel)
    {
        cancel();
        JsonElement geometry = Wire.Element(Geometry(source, cancel));
        var metadataBudget = new CadContourBudget344(cancel);
        using ResultBuffer? xdata = source.XData;
        using ObjectIdCollection reactors = source.GetPersistentReactorIds();
        var observedReactors = new List<string>();
        // Each reactor handle is counted before it is kept, so a very long reactor list throws
        // part-way through.
        foreach (ObjectId id in reactors)
        {
            cancel();
            var handle = Id(id)!;
            metadataBudget.Add(handle);
            observedReactors.Add(handle);
        }
        JsonElement metadata = Wire.Element(new { handle = Id(source.ObjectId), owner = Id(source.OwnerId),
            type = source.GetType().FullName, hasFields = source.HasFields, extensionDictionary = Id(source.ExtensionDictionary),
            xdataBuffer = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, metadataBudget.Add, "buffer"),
            persistentReactors = observedReactors });
        JsonElement display = Wire.Element(new { layer = Id(source.LayerId), properties = EntityAdapter.StoredProperties(source) });
        // Checks the three parts together, since each may be under the ceiling on its own but too
        // large when combined.
        Check(new { geometry, metadata, display }, cancel);
        return new SourceState(geometry, metadata, display, !source.ExtensionDictionary.IsNull);
    }

    internal static void VerifySource(Entity source, SourceState before, Action cancel)
    {
        // Reads the source again and compares geometry with an explicit stack instead of
        // recursion, so deeply nested geometry cannot overflow the call stack.
        SourceState after = Source(source, cancel);
        var proof = new Stack<(JsonElement Left, JsonElement Right)>();
        proof.Push((before.Geometry, after.Geometry));
        var same = true;
        while (proof.Count > 0 && same)
        {
            cancel();
            (JsonElement left, JsonElement right) = proof.Pop();
            if (left.ValueKind != right.ValueKind) { same = false; break; }
            if (left.ValueKind == JsonValueKind.Array)
            {
                // Arrays must have the same length, and then their elements are compared pair by
                // pair in order.
                if (left.GetArrayLength() != right.GetArrayLength()) { same = false; break; }
                using var leftValues = left.EnumerateArray();
                using var rightValues = right.EnumerateArray();
                while (leftValues.MoveNext() && rightValues.MoveNext())
                {
                    cancel();
                    proof.Push((leftValues.Current, rightValues.Current));
                }
            }
            else if (left.ValueKind == JsonValueKind.Object)
            {
                // Objects must have the same number of properties, and each left property must
                // exist by name on the right, so property order does not matter.
                if (left.EnumerateObject().Count() != right.EnumerateObject().Count()) { same = false; break; }
                foreach (JsonProperty property in left.EnumerateObject())
                {
                    cancel();
                    // This `break` leaves only the property loop, and the outer loop then stops
                    // because `same` is false.
                    if (!right.TryGetProperty(property.Name, out JsonElement other)) { same = false; break; }
                    proof.Push((property.Value, other));
                }
            }
            else same = BlockMoveGeometry.SameProperties(left, right);
        }
        cancel();
        // Metadata and display must match exactly as text. Both readings come from the same code,
        // so their property order is the same.
        if (!same || before.Metadata.GetRawText() != after.Metadata.GetRawText() || before.Display.GetRawText() != after.Display.GetRawText())
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "Independent contour construction changed an unselected source frame, identity, display or observed root metadata.");
    }

    /// <summary>
    /// Adds a warning when any snapshot had an extension dictionary. A null warnings list means no
    /// warning is recorded.
    /// </summary>
    internal static void RetentionWarning(IEnumerable<SourceState> sources, List<string>? warnings)
    {
        if (sources.Any(source => source.HasExtension))
            warnings?.Add("CONTOUR_OWNED_DATA_UNVERIFIED: Retained source extension identities are unchanged; their internal records are not deeply rechecked. Generated independent curves copy display properties without transferring application data or associations.");
    }

    // Verify frame/style/identity metadata without doubly recursing when geometry was already proved above.
    internal static void VerifyProperties(Entity source, SourceState before, Action cancel)
    {
        // Reads the source through `Source` again, so geometry is still re-read and its size
        // checked, but only metadata and display are compared.
        SourceState after = Source(source, cancel);
        cancel();
        if (before.Metadata.GetRawText() != after.Metadata.GetRawText() || before.Display.GetRawText() != after.Display.GetRawText())
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "Native contour extension changed retained root identity, display or observed source metadata.");
    }

    /// <summary>
    /// Accepts only these exact runtime types, so subclasses of a supported curve are rejected. The
    /// result is size-checked before it is returned.
    /// </summary>
    internal static object Geometry(Entity entity, Action cancel)
    {
        static double[] Point(Point3d point) => [point.X, point.Y, point.Z];
        static double[] Vector(Vector3d vector) => [vector.X, vector.Y, vector.Z];
        cancel();
        object result;
        if (entity.GetType() == typeof(Line) && entity is Line line)
            result = new { start = Point(line.StartPoint), end = Point(line.EndPoint), normal = Vector(line.Normal), thickness = line.Thickness };
        else if (entity.GetType() == typeof(Arc) && entity is Arc arc)
            result = new { center = Point(arc.Center), radius = arc.Radius, startRadians = arc.StartAngle,
                endRadians = arc.EndAngle, normal = Vector(arc.Normal), thickness = arc.Thickness };
        else if (entity.GetType() == typeof(Circle) && entity is Circle circle)
            result = new { center = Point(circle.Center), radius = circle.Radius, normal = Vector(circle.Normal), thickness = circle.Thickness };
        else if (entity.GetType() == typeof(Polyline) && entity is Polyline polyline)
        {
            var vertices = polyline.NumberOfVertices;
            // A polyline with fewer than two vertices is rejected before any vertex is read.
            if (vertices < 2) throw new DomainException("INVALID_GEOMETRY", "A contour Polyline requires at least two native vertices.");
            var values = new List<object>();
            // Vertices are counted one at a time, so a very large polyline throws before its full
            // list is built.
            var budget = new CadContourBudget344(cancel);
            for (var index = 0; index < vertices; index++)
            {
                cancel();
                var vertex = new { point = Point(polyline.GetPoint3dAt(index)), bulge = polyline.GetBulgeAt(index),
                    startWidth = polyline.GetStartWidthAt(index), endWidth = polyline.GetEndWidthAt(index) };
                budget.Add(vertex);
                values.Add(vertex);
            }
            result = new { closed = polyline.Closed, elevation = polyline.Elevation, normal = Vector(polyline.Normal),
                thickness = polyline.Thickness, constantWidth = polyline.ConstantWidth, vertices = values };
        }
        else if (entity.GetType() == typeof(Ellipse) && entity is Ellipse ellipse) result = CadEllipseReader.Read(ellipse, cancel);
        else if (entity.GetType() == typeof(Spline) && entity is Spline spline) result = CadSplineReader.Read(spline, cancel);
        else throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Contour preview byte accounting requires an existing supported curve adapter.");
        Check(result, cancel);
        return result;
    }
}
