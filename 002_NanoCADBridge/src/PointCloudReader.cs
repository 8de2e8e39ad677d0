/*
 * Resolves a hex handle to a point-cloud insertion that sits directly in Model Space, opens
 * read-only native wrappers for it and its definition, and returns either a metadata object or a
 * feature read built by PointCloudAnalysisReader. Source holds those wrappers and, when the
 * definition is already loaded, its CloudInfo. It also holds a SHA-256 fingerprint of identity and
 * metadata taken at open, which Verify recomputes to detect changes during the read. The call
 * order is Resolve, Source.Open, then Verify before Metadata, and Source must be disposed to
 * release the wrappers. NativeRead turns failures from native getters into
 * POINT_CLOUD_NATIVE_READ_FAILED tagged with a stage name.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCADBridge;

internal static class PointCloudReader
{
    /// <summary>
    /// Emitted verbatim as source_units_note in every Metadata result.
    /// </summary>
    internal const string SourceUnitsNote = "The original import-source units are not established by this read. Coordinates and linear results use the current insertion and drawing units; no millimeter conversion is assumed.";
    internal const string FeatureScope = "Observed stored native features; geometry is in the native feature frame, without a WCS transformation or fitting claim.";
    /// <summary>
    /// These flag values go to CloudInfo.IsDataValid to fill local_data_valid,
    /// layer_attributes_valid and native_features_valid in Metadata.
    /// </summary>
    private const ulong LocalDataFlag = 2;
    private const ulong AttributesDataFlag = 4;
    private const ulong FeaturesDataFlag = 256;
    /// <summary>
    /// Wraps plain arguments as an inspect request whose mode is "metadata", then takes the same
    /// path as the overload below.
    /// </summary>
    public static object Read(NanoCAD.Contracts.Arguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Teigha.DatabaseServices.ObjectId model, string instance, CancellationToken cancellation)
        => Read(new NanoCAD.Contracts.PointCloudInspectArguments(args, "metadata", 100), state, tx, model, instance, cancellation);

    public static object Read(NanoCAD.Contracts.PointCloudInspectArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Teigha.DatabaseServices.ObjectId model, string instance, CancellationToken cancellation)
    {
        // Resolve runs first so that handle, erase and ownership failures surface before any
        // native wrapper is opened.
        var insertion = Resolve(args.Read, state, tx, model, cancellation);
        return ReadLoaded(args, insertion, state, tx, instance, cancellation);
    }

    internal static Teigha.DatabaseServices.ObjectId Resolve(NanoCAD.Contracts.Arguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Teigha.DatabaseServices.ObjectId model, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        PointCloudRuntime.RequireLoaded();
        // Only the first handle is read, as hexadecimal with the invariant culture; for example
        // "2A" gives 42. Non-hex text makes ulong.Parse throw a FormatException rather than a
        // DomainException.
        var value = ulong.Parse(args.Handles[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // An unknown handle, a null id and an invalid id all report OBJECT_NOT_FOUND.
        if (!state.Document.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle((long)value), out var id) || id.IsNull || !id.IsValid)
            throw new NanoCAD.Contracts.DomainException("OBJECT_NOT_FOUND", "Point cloud insertion not found.");
        if (id.IsErased || id.IsEffectivelyErased)
            throw new NanoCAD.Contracts.DomainException("OBJECT_ERASED", "Point cloud insertion was erased.");
        // Non-entities and entities owned by anything other than the given model block, such as
        // block definitions, are rejected as OUT_OF_SCOPE.
        if (tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.Entity entity || entity.OwnerId != model)
            throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE", "Cloud insertion must be top-level Model Space.");
        return id;
    }


    /// <summary>
    /// NoInlining keeps this body, which references the HostMgd point-cloud types, as its own JIT
    /// unit. Those types are therefore resolved only when it runs, after Resolve has called
    /// PointCloudRuntime.RequireLoaded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static object ReadLoaded(NanoCAD.Contracts.PointCloudInspectArguments args, Teigha.DatabaseServices.ObjectId id, DocumentState state, Teigha.DatabaseServices.Transaction tx, string instance, CancellationToken cancellation)
    {
        // The using declaration disposes the Source on every exit, including the features return
        // and any exception.
        using var source = Source.Open(id, state, tx, instance, cancellation);
        // Feature mode returns here without the Verify call below.
        if (args.Mode == "features") return PointCloudAnalysisReader.ReadFeatures(args, source, cancellation);
        // Metadata is returned only if identity and fingerprint still match those captured by
        // Open.
        source.Verify(cancellation);
        return source.Metadata("metadata", null, null, null);
    }

    /// <summary>
    /// Null passes through; a string longer than 8192 characters throws, and exactly 8192 is
    /// accepted.
    /// </summary>
    internal static string? Text(string? value) => value is { Length: > 8192 } ? throw new NanoCAD.Contracts.DomainException("ENTITY_TOO_LARGE", "Cloud metadata text exceeds the per-value transport budget.") : value;
    /// <summary>
    /// NaN and both infinities throw INVALID_GEOMETRY; Point and Vector apply this check to every
    /// component.
    /// </summary>
    internal static double Finite(double value) => double.IsFinite(value) ? value : throw new NanoCAD.Contracts.DomainException("INVALID_GEOMETRY", "A point-cloud value is not finite.");
    internal static double[] Point(Teigha.Geometry.Point3d point) => [Finite(point.X), Finite(point.Y), Finite(point.Z)];
    internal static double[] Vector(Teigha.Geometry.Vector3d vector) => [Finite(vector.X), Finite(vector.Y), Finite(vector.Z)];
    /// <summary>
    /// The invariant culture keeps output free of group separators, so 1234567 is written as
    /// "1234567" whatever the thread culture.
    /// </summary>
    internal static string Decimal(ulong value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The value is serialized with the shared wire options and returned as 64 uppercase hex
    /// characters. Two digests match only if the anonymous shapes keep the same property order and
    /// values.
    /// </summary>
    internal static string Digest(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, NanoCAD.Contracts.Wire.Json)));

    internal static double[] Matrix(Teigha.Geometry.Matrix3d value)
    {
        var values = value.ToArray();
        // Any length other than 16, or any non-finite entry, raises POINT_CLOUD_FRAME_UNAVAILABLE.
        if (values.Length != 16 || values.Any(v => !double.IsFinite(v)))
            throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_FRAME_UNAVAILABLE", "Native cloud transformation is not a finite 4x4 matrix.");
        return values;
    }

    internal static T NativeRead<T>(string stage, Func<T> read)
    {
        // The stage scope is disposed after the read on both success and failure.
        using var scope = PointCloudReadScope402.Stage(stage);
        // DomainException and cancellation are rethrown untouched so their codes and cancellation
        // semantics survive; only other exceptions are rewrapped.
        try { return read(); }
        catch (NanoCAD.Contracts.DomainException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Teigha.Runtime.Exception e)
        {
            // Teigha errors keep their native ErrorStatus as text in the details. This catch must
            // stay ahead of the general Exception catch.
            throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_NATIVE_READ_FAILED",
                "nanoCAD could not complete the point-cloud read at " + stage + ".", false,
                new { stage, native_status = e.ErrorStatus.ToString(), source_state_changed = false,
                    mutation = "getters_only_no_source_update", transaction_rolled_back = false });
        }
        catch (Exception e)
        {
            // Other exceptions expose only their type name, not their message.
            throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_NATIVE_READ_FAILED",
                "The point-cloud read could not complete at " + stage + ".", false,
                new { stage, exception_type = e.GetType().Name, source_state_changed = false,
                    mutation = "getters_only_no_source_update", transaction_rolled_back = false });
        }
    }
    /// <summary>
    /// Adapts a void call to the Func overload so it gets the same stage scope and error mapping.
    /// </summary>
    internal static void NativeRead(string stage, Action read) => NativeRead(stage, () => { read(); return true; });

    internal sealed class Source : IDisposable
    {
        internal readonly HostMgd.PointClouds.PointCloudInsertion Insertion;
        private readonly HostMgd.PointClouds.PointCloudDefinition _definition;
        /// <summary>
        /// The transaction-opened entity, used for identity checks, the temporary open-mode change
        /// and the owner handle in observation proofs.
        /// </summary>
        private readonly Teigha.DatabaseServices.Entity _resident;
        /// <summary>
        /// Null when the definition was not loaded at open time; every Info-derived metadata field
        /// is then null.
        /// </summary>
        internal readonly HostMgd.PointClouds.PointCloudInfo? Info;
        internal readonly DocumentState State;
        internal readonly Teigha.DatabaseServices.ObjectId Id;
        internal readonly Teigha.DatabaseServices.ObjectId DefinitionId;
        internal readonly NanoCAD.Contracts.EntityRef SourceRef;
        internal readonly NanoCAD.Contracts.EntityRef DefinitionRef;
        internal readonly string Fingerprint;
        internal readonly bool Loaded;
        internal readonly string? Path;
        internal readonly string? Name;
        /// <summary>
        /// Null when the definition was unloaded or the extents read failed, and in that case
        /// ObservationProof is null.
        /// </summary>
        private readonly object? _bounds;
        /// <summary>
        /// Starts with a fixed note and gains extra sentences for missing bounds or an unloaded
        /// source.
        /// </summary>
        private readonly string _scope;
        private Source(HostMgd.PointClouds.PointCloudInsertion insertion, HostMgd.PointClouds.PointCloudDefinition definition, HostMgd.PointClouds.PointCloudInfo? info, Teigha.DatabaseServices.ObjectId id, Teigha.DatabaseServices.ObjectId definitionId, Teigha.DatabaseServices.Entity resident, DocumentState state, string instance, object? bounds, string scope)
        {
            Insertion = insertion; _definition = definition; _resident = resident; Info = info; Id = id; DefinitionId = definitionId; State = state;
            SourceRef = new NanoCAD.Contracts.EntityRef(instance, state.Id, id.Handle.ToString());
            DefinitionRef = new NanoCAD.Contracts.EntityRef(instance, state.Id, definitionId.Handle.ToString());
            // Fingerprint is assigned last because CurrentFingerprint reads Id, DefinitionId and
            // _definition, which must already be set.
            Loaded = definition.isLoaded; Path = Text(definition.CloudFileName); Name = Text(definition.CloudName); _bounds = bounds; _scope = scope; Fingerprint = CurrentFingerprint(info);
        }

        internal static Source Open(Teigha.DatabaseServices.ObjectId id, DocumentState state, Teigha.DatabaseServices.Transaction tx, string instance, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // The type is checked on the native pointer before any wrapper is created.
            if (!HostMgd.PointClouds.PointCloudBridgeMdg.isPointCloudInsertion(id.OldIdPtr)) throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE", "Source is not a point cloud insertion.");
            if (tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.Entity resident || resident.ObjectId != id) throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH", "Cloud insertion resident identity mismatch.");
            var insertion = HostMgd.PointClouds.PointCloudBridgeMdg.asPointCloudInsertion(id.OldIdPtr, HostMgd.PointClouds.OpenModeMdg.ForRead);
            // These start as null so the catch below can dispose only what was actually created.
            HostMgd.PointClouds.PointCloudDefinition? definition = null;
            HostMgd.PointClouds.PointCloudInfo? metadata = null;
            try
            {
                if (insertion is null || insertion.ObjectId != id) throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH", "Cloud insertion wrapper identity mismatch.");
                var definitionId = insertion.PointCloudDefinitionID;
                // The definition must be live and belong to the same database as the document.
                if (definitionId.IsNull || !definitionId.IsValid || definitionId.IsErased || definitionId.IsEffectivelyErased || definitionId.Database != state.Document.Database) throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH", "Cloud definition is unavailable in this database.");
                // The definition wrapper is built from the unmanaged pointer of the object opened
                // in this transaction.
                definition = HostMgd.PointClouds.PointCloudBridgeMdg.asPointCloudDefinitionByObject(tx.GetObject(definitionId, Teigha.DatabaseServices.OpenMode.ForRead).UnmanagedObject, HostMgd.PointClouds.OpenModeMdg.ForRead);
                if (definition is null || definition.ObjectId != definitionId) throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH", "Cloud definition wrapper identity mismatch.");
                cancellation.ThrowIfCancellationRequested();
                object? bounds = null; var scope = "CloudInfo default-parameter metadata is an observation, not a verified raw-point total. Insertion bounds are native GeometricExtents in WCS; coordinate_system does not describe stored feature geometry. Transformation/back_transformation are native CloudInfo observations, not an instruction to transform the insertion iterator Vertex again.";
                // Only an already loaded definition is queried; an unloaded one leaves Info and
                // bounds null, and nothing is loaded.
                if (definition.isLoaded)
                {
                    metadata = insertion.CloudInfo();
                    // A failed extents read does not abort the open; the status is appended to the
                    // scope note and bounds stay null.
                    try { var e = insertion.GeometricExtents; bounds = new { min = Point(e.MinPoint), max = Point(e.MaxPoint) }; }
                    catch (Teigha.Runtime.Exception e) { scope += " Insertion bounds are unavailable: " + e.ErrorStatus + "."; }
                }
                else scope += " Source is not already loaded; no load or metadata update was requested.";
                cancellation.ThrowIfCancellationRequested();
                // From here on, the new Source owns the three wrappers and releases them in
                // Dispose.
                return new Source(insertion, definition, metadata, id, definitionId, resident, state, instance, bounds, scope);
            }
            catch
            {
                // Wrappers are disposed in reverse order of creation, and the original exception
                // is rethrown.
                metadata?.Dispose(); definition?.Dispose(); insertion?.Dispose(); throw;
            }
        }

        internal HostMgd.PointClouds.PointCloudVertexIterator AllIterator(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_resident.ObjectId != Id || Insertion.ObjectId != Id) throw new NanoCAD.Contracts.DomainException("OBJECT_IDENTITY_MISMATCH", "Iterator factory source identity mismatch.");
            var temporarilyUpgraded = false; HostMgd.PointClouds.PointCloudVertexIterator? iterator = null;
            try
            {
                // The resident entity is upgraded only if it is not already write-enabled.
                if (!NativeRead("iterator_factory_open_mode", () => _resident.IsWriteEnabled))
                {
                    NativeRead("iterator_factory_upgrade", () => _resident.UpgradeOpen());
                    // The flag is set only after UpgradeOpen succeeds, so finally never downgrades
                    // an entity that was not upgraded.
                    temporarilyUpgraded = true;
                    PointCloudReadScope402.LeaseAcquired();
                }
                iterator = NativeRead("iterator_creation", () => Insertion.AllVertexIterator(0, false, false));
                // A null iterator throws, but the finally block still restores the open mode.
                return iterator ?? throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_DATA_UNAVAILABLE", "Native All iterator is unavailable.");
            }
            finally
            {
                // The downgrade runs whether iterator creation succeeded or failed, so callers
                // receive the iterator with the resident back in its prior mode.
                if (temporarilyUpgraded)
                {
                    try { NativeRead("iterator_factory_downgrade", () => _resident.DowngradeOpen()); PointCloudReadScope402.LeaseRestored(); }
                    catch (Exception downgrade)
                    {
                        // If the downgrade fails, the created iterator is disposed and the
                        // downgrade exception is rethrown. If disposal also fails, both types are
                        // reported as POINT_CLOUD_ACCESS_RESTORE_FAILED. An exception thrown here
                        // replaces any exception from the try block.
                        try { if (iterator is not null) NativeRead("iterator_release_after_mode_failure", iterator.Dispose); }
                        catch (Exception release) { throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_ACCESS_RESTORE_FAILED", "Iterator access mode and release could not be completed.", false, new { stage = "iterator_factory_downgrade", exception_type = downgrade.GetType().Name, release_type = release.GetType().Name, source_state_changed = false, transaction_rolled_back = false }); }
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// The digest covers the handles, the live load state, the path, the name and, when info
        /// exists, counts, scheme, encoder state and both matrices. If the definition is unloaded
        /// or reloaded after open, loaded or info changes and so does the digest.
        /// </summary>
        private string CurrentFingerprint(HostMgd.PointClouds.PointCloudInfo? info) => Digest(new { id = Id.Handle.ToString(), definition = DefinitionId.Handle.ToString(), loaded = _definition.isLoaded, path = Text(_definition.CloudFileName), name = Text(_definition.CloudName), info = info is null ? null : new { points = Decimal(info.PointsCount), nodes = info.NodesCount, depth = info.TreeDepth, scheme = Decimal(info.DataScheme), state = info.DataEncoderState, transform = Matrix((Teigha.Geometry.Matrix3d)info.Transformation), inverse = Matrix((Teigha.Geometry.Matrix3d)info.BackTransformation) } });

        internal void RequireLoaded() { if (!Loaded) throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_NOT_LOADED", "Cloud data is not already loaded; this operation does not load or alter the source."); }
        internal void Verify(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // The identity comparisons run first because they are cheap and need no native
            // metadata.
            if (Insertion.ObjectId != Id || Insertion.PointCloudDefinitionID != DefinitionId || _definition.ObjectId != DefinitionId) throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_SOURCE_CHANGED", "The cloud insertion or definition identity changed during this read.");
            // A fresh CloudInfo is fetched only when the source was loaded at open, and it is
            // disposed after the comparison.
            using var current = Loaded ? Insertion.CloudInfo() : null;
            if (CurrentFingerprint(current) != Fingerprint) throw new NanoCAD.Contracts.DomainException("POINT_CLOUD_SOURCE_CHANGED", "Native source metadata or its transformation changed during this read; obtain fresh context before another query.");
        }
        /// <summary>
        /// Combines the fingerprint, the owner handle and the bounds captured at open; it is null
        /// when there were no bounds.
        /// </summary>
        internal string? ObservationProof => _bounds is null ? null : Digest(new { metadata = Fingerprint, owner = _resident.OwnerId.Handle.ToString(), bounds = _bounds });
        internal string? VerifyObservationProof(CancellationToken cancellation)
        {
            // Verify throws on any identity or metadata change before the extents are re-read.
            Verify(cancellation); if (_bounds is null) return null;
            var extents = Insertion.GeometricExtents; object bounds = new { min = Point(extents.MinPoint), max = Point(extents.MaxPoint) };
            // Equal to ObservationProof only if the owner and the live extents still match those
            // captured at open.
            return Digest(new { metadata = Fingerprint, owner = _resident.OwnerId.Handle.ToString(), bounds });
        }
        /// <summary>
        /// Large counts and the data scheme are decimal strings; drawing_units carries both the
        /// enum name and its integer value.
        /// </summary>
        internal object Metadata(string mode, IReadOnlyList<FeatureRecord>? features, bool? complete, string? nextCursor) => new
        {
            mode, insertion = SourceRef, definition = DefinitionRef, loaded = Loaded, path = Path, name = Name,
            points = Info is null ? null : Decimal(Info.PointsCount), bounds = _bounds, coordinate_system = "WCS",
            drawing_units = new { unit = State.Document.Database.Insunits.ToString(), value = (int)State.Document.Database.Insunits },
            source_units_known = false, source_units_note = SourceUnitsNote, scope_note = _scope,
            data_scheme = Info is null ? null : Decimal(Info.DataScheme), local_data_valid = Info?.IsDataValid(LocalDataFlag),
            layer_attributes_valid = Info?.IsDataValid(AttributesDataFlag),
            native_features_valid = Info?.IsDataValid(FeaturesDataFlag), depth = (int?)Info?.TreeDepth,
            transformation = Info is null ? null : Matrix((Teigha.Geometry.Matrix3d)Info.Transformation), back_transformation = Info is null ? null : Matrix((Teigha.Geometry.Matrix3d)Info.BackTransformation),
            features, feature_scope = FeatureScope, complete, next_cursor = nextCursor
        };
        /// <summary>
        /// Nested finally blocks release Info, the definition and then the insertion, so each
        /// release runs even if an earlier one throws.
        /// </summary>
        public void Dispose() { using var _ = PointCloudReadScope402.Stage("point_cloud_source_release"); try { Info?.Dispose(); } finally { try { _definition.Dispose(); } finally { Insertion.Dispose(); } } }
    }

    /// <summary>
    /// Property names are the snake_case wire names; each feature kind fills only its own fields
    /// and leaves the rest null.
    /// </summary>
    internal sealed record FeatureGeometry(string coordinate_frame = "native_feature", double[]? origin = null, double[]? normal = null, double[]? center = null, double[]? guide = null, double[]? start = null, double[]? end = null, double[]? point = null, double? radius = null, double? radius1 = null, double? radius2 = null, double? height = null, double? major_radius = null, double? minor_radius = null, uint[]? plane_ids = null);
    internal sealed record FeatureRecord(uint feature_id, string kind, int native_type, string? name, string population, double deviation, FeatureGeometry geometry);
}
