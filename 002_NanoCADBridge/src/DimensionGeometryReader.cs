/*
 * Turns a native dimension entity into a wire-ready anonymous object holding its kind, defining
 * points, measurement, style reference, text and helper-read format, display and association data.
 * Read, Definition and each measurement method first pass the dimension through
 * CadNativeDimensionBinding357.Bind and work on the bound value until the binding is disposed.
 * DimensionMeasurementReader reports a measurement only for plain, planar, in-range dimensions
 * whose persistent reactors are organizational or their own association. It measures on a detached
 * clone with reactors removed and Dimlfac set to 1, then checks that the clone's definition did
 * not change.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class DimensionGeometryReader
{
    /// <summary>
    /// Uses exact type equality, so a subclass of a listed type passes only if
    /// CadExtendedDimensions356 accepts it.
    /// </summary>
    public static bool Supported(Type type)
    {
        return type == typeof(AlignedDimension) ||
               type == typeof(RotatedDimension) ||
               type == typeof(RadialDimension) ||
               type == typeof(DiametricDimension) ||
               type == typeof(LineAngularDimension2) ||
               type == typeof(Point3AngularDimension) ||
               type == typeof(OrdinateDimension) ||
               CadExtendedDimensions356.Supported(type);
    }

    /// <summary>
    /// Every number written to the result goes through this check: NaN or infinity throws
    /// OBJECT_READ_FAILED instead of reaching the wire.
    /// </summary>
    private static double Number(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Non-finite dimension geometry.", false);
        }
        return value;
    }

    /// <summary>
    /// Example: Point3d(1, 2, 0) becomes [1, 2, 0], and a non-finite coordinate throws through
    /// Number.
    /// </summary>
    private static double[] Point(Point3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];

    public static object Read(Dimension dimension, NanoCAD.Contracts.EntitySummary summary, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Captured before binding so native_binding can report both the incoming runtime type and
        // the type after binding.
        var nativeType = dimension.GetType().FullName!;
        // Disposed when Read returns, so all reads of the bound dimension, including building the
        // result, happen inside this method.
        using var binding = CadNativeDimensionBinding357.Bind(dimension);
        dimension = (Dimension)binding.Value;
        // The type is checked after binding because the bound value is what Definition dispatches
        // on.
        if (!Supported(dimension.GetType()))
        {
            throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Unsupported native dimension subtype.", false, CadNativeDimensionBinding357.NativeDetails(dimension));
        }
        var definition = Definition(dimension);
        cancellation.ThrowIfCancellationRequested();
        var normal = dimension.Normal;
        var text = dimension.DimensionText;
        // The limit is inclusive: 16384 characters pass and 16385 throw ENTITY_TOO_LARGE.
        if (text.Length > 16384)
        {
            throw new NanoCAD.Contracts.DomainException("ENTITY_TOO_LARGE", "Dimension text exceeds 16384 characters.");
        }
        var style = dimension.DimensionStyle;
        // A null, invalid or erased style id aborts the read, because dimension_style needs a
        // usable handle.
        if (style.IsNull || !style.IsValid || style.IsErased)
        {
            throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Dimension style reference is invalid.");
        }
        // The measurement reader returns either a value or a reason string, so recognised
        // measuring limits fill measurement_unavailable_reason instead of failing the whole read.
        var (measurement, measurementReason) = DimensionMeasurementReader.Read(dimension, cancellation);
        var (format, formatReason) = CadDimensionFormatEditor.TryRead(dimension);
        // ThrowIfCancellationRequested is passed as an Action so the helpers can check
        // cancellation between their own steps.
        var (display, displayReason) = CadDimensionEditing341.TryReadDisplay(dimension, cancellation.ThrowIfCancellationRequested);
        var association = CadDimensionAssociation385.TryRead(dimension, cancellation.ThrowIfCancellationRequested);
        // Takes the association read on the previous line, so these two calls must stay in this
        // order.
        var sheet = CadProjectedDimensionAssociationReader.TryRead(dimension, summary, association, cancellation.ThrowIfCancellationRequested);
        var result = new
        {
            dimension_kind = dimension.GetType().Name,
            definition,
            measurement,
            measurement_unavailable_reason = measurementReason,
            measurement_unit = dimension is LineAngularDimension2 || dimension is Point3AngularDimension ? "radians" : "drawing_units",
            normal = new[] { Number(normal.X), Number(normal.Y), Number(normal.Z) },
            elevation = Number(dimension.Elevation),
            dimension_style = new NanoCAD.Contracts.EntityRef(summary.@ref.bridge_instance_id, summary.@ref.document_id, NanoCAD.Contracts.Validation.NormalizeHandle(style.Handle.ToString())),
            dimension_text = text,
            dimension_text_mode = NanoCAD.Contracts.DimensionTextContent.DisplayMode(text, dimension.HasFields),
            text_position = Point(dimension.TextPosition),
            text_rotation = Number(dimension.TextRotation),
            format,
            format_unavailable_reason = formatReason,
            display,
            display_unavailable_reason = displayReason,
            association,
            view_association = sheet,
            native_details = CadExtendedDimensions356.Details(dimension),
            native_binding = new { definition_runtime_type = nativeType, opened_runtime_type = dimension.GetType().FullName, borrowed_wrapper = binding.IsBorrowed, scope = binding.IsBorrowed ? "exact_native_RX_descriptor_binding; borrowed_wrapper_does_not_own_database_entity" : "ordinary_exact_managed_dimension_adapter; no_pointer_binding" }
        };
        // Checked again so a cancellation raised while the result was being built is not silently
        // returned.
        cancellation.ThrowIfCancellationRequested();
        return result;
    }

    internal static object Definition(Dimension dimension)
    {
        // Binds again because DimensionMeasurementReader also calls Definition directly, including
        // on the detached clone.
        using var binding = CadNativeDimensionBinding357.Bind(dimension);
        dimension = (Dimension)binding.Value;
        // The property names here are the wire keys that MeasureDetached compares through
        // SameDefinition. Arms are tried in order, and the extended check runs only when no listed
        // type matched.
        return dimension switch
        {
            AlignedDimension value => new { xline1_point = Point(value.XLine1Point), xline2_point = Point(value.XLine2Point), dimline_point = Point(value.DimLinePoint) },
            RotatedDimension value => new { xline1_point = Point(value.XLine1Point), xline2_point = Point(value.XLine2Point), dimline_point = Point(value.DimLinePoint), rotation = Number(value.Rotation) },
            RadialDimension value => new { center = Point(value.Center), chord_point = Point(value.ChordPoint), leader_length = Number(value.LeaderLength) },
            DiametricDimension value => new { chord_point = Point(value.ChordPoint), far_chord_point = Point(value.FarChordPoint), leader_length = Number(value.LeaderLength) },
            LineAngularDimension2 value => new { xline1_start = Point(value.XLine1Start), xline1_end = Point(value.XLine1End), xline2_start = Point(value.XLine2Start), xline2_end = Point(value.XLine2End), arc_point = Point(value.ArcPoint) },
            Point3AngularDimension value => new { center_point = Point(value.CenterPoint), xline1_point = Point(value.XLine1Point), xline2_point = Point(value.XLine2Point), arc_point = Point(value.ArcPoint) },
            OrdinateDimension value => new { origin = Point(value.Origin), defining_point = Point(value.DefiningPoint), leader_end_point = Point(value.LeaderEndPoint), using_x_axis = value.UsingXAxis },
            _ when CadExtendedDimensions356.Supported(dimension.GetType()) => CadExtendedDimensions356.Definition(dimension),
            _ => throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Unsupported native dimension subtype.", false, CadNativeDimensionBinding357.NativeDetails(dimension))
        };
    }
}

internal static class DimensionMeasurementReader
{
    /// <summary>
    /// Returns either a measurement with a null reason or a null measurement with a reason; failing
    /// native reads or clones still throw.
    /// </summary>
    internal static (double? Measurement, string? UnavailableReason) Read(Dimension source, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var binding = CadNativeDimensionBinding357.Bind(source);
        source = (Dimension)binding.Value;
        // Dimensions with fields, or of unsupported bound types, get
        // unsupported_dimension_content.
        if (!DimensionGeometryReader.Supported(source.GetType()) || source.HasFields)
        {
            return (null, "unsupported_dimension_content");
        }
        // A dimension with any persistent reactor is measured only if every reactor is
        // organizational or is the dimension's captured association.
        using var reactors = source.GetPersistentReactorIds();
        if (reactors.Count != 0)
        {
            // The reactor checks need the top transaction, so without one the dimension is
            // reported as having persistent dependencies.
            var transaction = source.Database?.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                return (null, "persistent_dependencies");
            }
            var persistentOwners = reactors.Cast<ObjectId>()
                .Where(id => !CadDrawingGroups431.OrganizationalReactor(source, id, transaction, cancellation.ThrowIfCancellationRequested))
                .ToArray();
            if (persistentOwners.Length != 0)
            {
                try
                {
                    var association = CadDimensionAssociation385.Capture(
                        source,
                        source.Database!,
                        transaction,
                        cancellation.ThrowIfCancellationRequested);
                    // Example: with reactors {A, B} and A organizational, B remains; an
                    // association id of B passes, while a null association or a different id
                    // returns persistent_dependencies.
                    if (association.Association.IsNull || persistentOwners.Any(id => id != association.Association))
                    {
                        return (null, "persistent_dependencies");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (NanoCAD.Contracts.DomainException)
                {
                    return (null, "unsupported_dimension_association");
                }
                catch (global::Teigha.Runtime.Exception)
                {
                    return (null, "unsupported_dimension_association");
                }
            }
        }
        // Only dimensions lying exactly in the world XY plane at elevation 0 are measured; the
        // comparisons are exact, with no tolerance.
        if (source.Normal != Vector3d.ZAxis || source.Elevation != 0)
        {
            return (null, "unsupported_dimension_plane");
        }
        // The definition is serialized to JSON so every subtype's fields can be range-checked the
        // same way and later compared with the clone's.
        var definition = NanoCAD.Contracts.Wire.Element(DimensionGeometryReader.Definition(source));
        foreach (var value in definition.EnumerateObject())
        {
            cancellation.ThrowIfCancellationRequested();
            // Each array must be a three-value point with Z exactly 0 and all values finite within
            // ±1e9. For example, [5, 1e10, 0] returns unsupported_dimension_geometry. Boolean
            // fields such as using_x_axis are skipped.
            if (value.Value.ValueKind == JsonValueKind.Array)
            {
                var coordinates = value.Value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (coordinates.Length == 3 && coordinates[2] == 0 && !coordinates.Any(item => !double.IsFinite(item) || Math.Abs(item) > 1000000000))
                {
                    continue;
                }
                return (null, "unsupported_dimension_geometry");
            }
            if (value.Value.ValueKind == JsonValueKind.Number && (!value.Value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > 1000000000))
            {
                return (null, "unsupported_dimension_geometry");
            }
        }
        return MeasureDetached(source, definition, cancellation.ThrowIfCancellationRequested);
    }

    /// <summary>
    /// Radial, diametric and aligned distances come straight from the points. Rotated uses the
    /// xline vector projected onto the rotation direction, only when the normal is Z. Example:
    /// xlines at (0,0) and (3,4) with rotation 0 give |3·1 + 4·0| = 3.
    /// </summary>
    internal static (double? Measurement, string? UnavailableReason) MeasureProjectedSheet(Dimension source, Action check)
    {
        check();
        var analytic = source switch
        {
            DiametricDimension value => (double?)value.ChordPoint.DistanceTo(value.FarChordPoint),
            RadialDimension value => value.Center.DistanceTo(value.ChordPoint),
            AlignedDimension value => value.XLine1Point.DistanceTo(value.XLine2Point),
            RotatedDimension value when value.Normal == Vector3d.ZAxis => Math.Abs((value.XLine2Point.X - value.XLine1Point.X) * Math.Cos(value.Rotation) + (value.XLine2Point.Y - value.XLine1Point.Y) * Math.Sin(value.Rotation)),
            _ => null
        };
        if (analytic.HasValue)
        {
            return double.IsFinite(analytic.Value) ? (analytic.Value, null) : (null, "nonfinite_sheet_geometry");
        }
        // A rotated dimension with a tilted normal gets a reason instead of a detached
        // measurement.
        if (source is RotatedDimension)
        {
            return (null, "tilted_rotated_dimension_sheet_geometry_unavailable");
        }
        // Other kinds fall back to clone measurement, using their own definition as the baseline,
        // without Read's plane and range checks.
        return MeasureDetached(source, NanoCAD.Contracts.Wire.Element(DimensionGeometryReader.Definition(source)), check);
    }

    internal static (double? Measurement, string? UnavailableReason) MeasureDetached(Dimension source, JsonElement definition, Action check)
    {
        check();
        // Measuring happens on the clone, so removing reactors and setting Dimlfac never touch the
        // source entity.
        using var detached = CadNativeDimensionBinding357.Clone(source);
        using var clone = CadNativeDimensionBinding357.Bind(detached);
        // The clone must have the source's exact type, a null ObjectId, be new and be
        // write-enabled, or the measurement is refused.
        if (clone.Value is not Dimension dimension || dimension.GetType() != source.GetType() || !dimension.ObjectId.IsNull || !dimension.IsNewObject || !dimension.IsWriteEnabled)
        {
            throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Expected an owned detached native dimension clone.");
        }
        ObjectId[] reactors;
        // Reactor ids are copied to an array and the collection is disposed before any reactor is
        // removed.
        using (var collection = dimension.GetPersistentReactorIds())
        {
            reactors = collection.Cast<ObjectId>().ToArray();
        }
        foreach (var reactor in reactors)
        {
            check();
            dimension.RemovePersistentReactor(reactor);
        }
        check();
        // Sets the linear measurement factor to 1 and reads it back; if it does not stay 1,
        // measuring stops with an error.
        dimension.Dimlfac = 1;
        if (dimension.Dimlfac != 1)
        {
            throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Unable to normalize the temporary dimension measurement factor.");
        }
        double measurement;
        try
        {
            measurement = dimension.Measurement;
        }
        catch (Teigha.Runtime.Exception error) when (error.ErrorStatus.ToString() == "NotOpenForWrite")
        {
            return (null, "requires_write_access");
        }
        check();
        // The clone's definition is serialized again and compared with the baseline. A change, or
        // a non-finite value, means the measurement cannot be trusted, so it throws.
        if (!double.IsFinite(measurement) || !NanoCAD.Contracts.DimensionTextGeometry.SameDefinition(definition, NanoCAD.Contracts.Wire.Element(DimensionGeometryReader.Definition(dimension))))
        {
            throw new NanoCAD.Contracts.DomainException("OBJECT_READ_FAILED", "Native dimension measurement is nonfinite or changed its temporary definition.");
        }
        return (measurement, null);
    }
}
