/*
 * Answers read-only point-cloud analysis requests against a loaded insertion: resumable listings
 * of points or native features, section statistics, section comparisons, and single measurements.
 * Read resolves the insertion and hands off to ReadLoaded, which picks a mode. PagePoints walks
 * one native All iterator from the first point, or from an index stored in a signed cursor, until
 * a time, byte or page-size limit. It filters each point by region and section slab and either
 * lists it or feeds statistics or a comparison profile. The cursor carries the running counters,
 * statistics and profile between calls and is bound by a query digest. Each path re-verifies the
 * source before returning.
 */
using HostMgd.PointClouds;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.Geometry;
using ObjectId = Teigha.DatabaseServices.ObjectId;
using Tx = Teigha.DatabaseServices.Transaction;

namespace NanoCADBridge;

static partial class PointCloudAnalysisReader
{
    /// <summary>
    /// Time budget for one page in milliseconds, measured from the start of the request. Loops stop
    /// once it is used up, but only after at least one item was handled, so every page makes
    /// progress.
    /// </summary>
    const long PageMilliseconds = 1600;
    /// <summary>
    /// Byte budget for the serialized items of one page: 180 * 1024 = 184,320 bytes. ReadFeatures
    /// may lower it further to fit its response envelope.
    /// </summary>
    const int ItemByteBudget = 180 * 1024;
    /// <summary>
    /// A fresh HMAC key is drawn once when the type initializes. Cursors signed with it verify only
    /// while this process keeps the same key, so a cursor from an earlier bridge lifetime fails
    /// signature checking.
    /// </summary>
    static readonly byte[] CursorKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Entry point: resolves the requested insertion, then delegates all reading to ReadLoaded.
    /// </summary>
    public static object Read(PointCloudAnalysisArguments args, DocumentState state, Tx tx, ObjectId model, string instance, CancellationToken cancellation)
    {
        // Resolution errors surface here, before ReadLoaded is compiled or any point-cloud wrapper
        // is opened.
        ObjectId id = PointCloudReader.Resolve(args.Read, state, tx, model, cancellation);
        return ReadLoaded(args, id, state, tx, model, instance, cancellation);
    }

    /// <summary>
    /// Opens the loaded insertion and answers one analysis mode: a feature measurement from the
    /// native feature record, a point measurement or a page of points, section points, statistics
    /// or a section comparison from one All iterator. The source is verified after the reads, so
    /// the answer matches what was fingerprinted at Open. NoInlining keeps the point-cloud types
    /// out of the caller's compilation until Resolve has seen the runtime loaded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static object ReadLoaded(PointCloudAnalysisArguments args, ObjectId id, DocumentState state, Tx tx, ObjectId model, string instance, CancellationToken cancellation)
    {
        // Started before the source is opened, so opening and iterator setup also count against
        // PageMilliseconds.
        Stopwatch watch = Stopwatch.StartNew();
        // The source lives until the method returns, which keeps it open for the final Verify
        // below.
        using var source = PointCloudReader.Source.Open(id, state, tx, instance, cancellation);
        // Fails early for an unloaded insertion, before any iterator or feature record is
        // requested.
        source.RequireLoaded();
        // Set by exactly one of the branches below and returned only after verification.
        object result;
        // A measurement with a feature id reads only the native feature record and never creates a
        // point iterator.
        if (args.Mode == "measure" && args.Measurement!.FeatureId is not null)
            result = MeasureFeature(args, source, cancellation);
        else
        {
            using CloudSectionProfile? profile = args.Mode == "compare_section"
                ? CloudSectionProfile.Open(args, state, tx, model, cancellation) : null;
            using PointCloudVertexIterator iterator = source.AllIterator(cancellation);
            // Captured once per request and appended to the frame-observation status text of the
            // response.
            string access = ObserveIteratorAccess(iterator);
            using PointCloudInfo info = PointCloudReader.NativeRead("iterator_cloud_info", () => iterator.CloudInfo())
                ?? throw new DomainException("POINT_CLOUD_DATA_UNAVAILABLE", "The native iterator provided no cloud information.");
            // The Frame reads the iterator's transformation and back-transformation once and
            // reuses them for every point this request reads.
            var frame = new Frame(info, access);
            // Only "measure" goes to MeasurePoints. Every other mode, including statistics and
            // compare_section, is paged through PagePoints, with the profile passed in only for
            // comparisons.
            result = args.Mode == "measure"
                ? MeasurePoints(args, source, iterator, frame, cancellation)
                : PagePoints(args, source, iterator, info, frame, watch, cancellation, profile);
        }
        // Checks the source again after the mode-specific reads. PagePoints, MeasurePoints and
        // MeasureFeature have each already run their own verification before returning here.
        source.Verify(cancellation);
        return result;
    }

    /// <summary>
    /// Lists native geometric features in pages, resuming from a signed cursor. It follows the
    /// native next-feature chain from the first feature or the cursor's NextFeature and stops at
    /// uint.MaxValue, the end marker. It also stops at the page size, the byte budget or the time
    /// budget, and fails on an enumeration that repeats or does not advance.
    /// </summary>
    internal static object ReadFeatures(
        PointCloudInspectArguments args,
        PointCloudReader.Source source,
        CancellationToken cancellation)
    {
        // Time budget for this listing begins here, not at the caller.
        Stopwatch watch = Stopwatch.StartNew();
        // Fails early for an unloaded insertion.
        source.RequireLoaded();
        // Feature enumeration needs the source's cloud info; without it there is nothing to
        // enumerate.
        PointCloudInfo? info = source.Info ?? throw new DomainException(
            "POINT_CLOUD_DATA_UNAVAILABLE",
            "Loaded insertion did not provide native feature metadata.");
        // Binds any cursor to this exact source fingerprint, revision, document and page size. A
        // cursor issued under different values carries a different Query and is rejected by
        // OpenCursor.
        string query = PointCloudReader.Digest(new
        {
            kind = "features",
            fingerprint = source.Fingerprint,
            source = source.SourceRef,
            revision = source.State.Revision,
            bridge_id = args.Read.BridgeId,
            document_id = args.Read.DocumentId,
            expected_revision = args.Read.ExpectedRevision,
            page_size = args.PageSize
        });
        // First page gets a fresh state. A continuation gets the decoded state with its counters
        // and feature position.
        PageState page = OpenCursor(args.Cursor, query, "features");

        // Resumes at the stored next feature. Only a first page asks the native cloud for its
        // first feature.
        uint featureId = page.NextFeature ?? PointCloudReader.NativeRead(
            "feature_first",
            () => info.getFirstGeometricFeature(FeatureType.FeaturesAll));
        // uint.MaxValue is the end-of-enumeration marker, so only a real identity that reports
        // itself invalid enters this branch.
        if (featureId != uint.MaxValue
            && !PointCloudReader.NativeRead(
                "feature_enumeration_validity",
                () => info.isGeometricFeatureValid(featureId)))
        {
            // A cursor means the native iterator has already observed a
            // feature, while an invalid first identity is accepted only for a
            // genuinely featureless cloud. Any disagreement fails closed
            // instead of being normalized to end-of-stream.
            uint observedFeatureCount = PointCloudReader.NativeRead(
                "feature_count",
                () => info.getGeometricFeaturesCount(FeatureType.FeaturesAll));
            // Accepted as an empty listing only on a first page of a cloud that reports zero
            // features.
            if (page.NextFeature != null || observedFeatureCount != 0)
            {
                // Fails rather than returning an empty or truncated listing when cursor or count
                // disagree with the invalid identity.
                throw new DomainException("POINT_CLOUD_ITERATOR_FAILED",
                    "Native feature enumeration returned an invalid identity despite an observed cursor or nonempty feature count.",
                    details: new
                    {
                        operation = "feature_enumeration_validity",
                        first_identity = featureId,
                        native_feature_count = observedFeatureCount,
                        cursor_present = page.NextFeature != null
                    });
            }
            // Verification still runs on the empty path, so even a featureless answer is tied to
            // the fingerprinted source.
            PointCloudReader.NativeRead("source_verification",
                () => source.Verify(cancellation));
            // Empty listing marked complete, with no continuation cursor.
            return source.Metadata(
                "features",
                Array.Empty<PointCloudReader.FeatureRecord>(),
                true, null);
        }
        // Set only on the first page and carried in the cursor, so later pages can still detect a
        // chain that loops back to its start.
        page.FirstFeature ??= featureId;
        // Features kept for this page.
        List<PointCloudReader.FeatureRecord> features = new();
        // Duplicate detection covers only identities seen on this page; the persisted FirstFeature
        // covers wrap-around across pages.
        HashSet<uint> visitedFeatures = new();
        // Bytes of serialized features taken so far on this page.
        int used = 0;
        // Features must fit both the per-item budget and what is left of a 224 KiB response after
        // an empty envelope. For example, an envelope of 2,000 bytes leaves 229,376 - 2,000 =
        // 227,376, so the 184,320 item budget applies. Only an envelope above 45,056 bytes lowers
        // it.
        int budget = Math.Min(ItemByteBudget,
            224 * 1024 -
            JsonSerializer.SerializeToUtf8Bytes(
                source.Metadata("features", Array.Empty<PointCloudReader.FeatureRecord>(), false, null),
                Wire.Json).Length);
        // Loops until the end marker, unless a page limit breaks out first.
        while (featureId != uint.MaxValue)
        {
            // Cancellation is checked once per feature.
            cancellation.ThrowIfCancellationRequested();
            // The time budget can end a page only after it has at least one feature.
            if (features.Count > 0 && watch.ElapsedMilliseconds >= PageMilliseconds)
            {
                break;
            }
            // HashSet.Add returns false on a repeat within this page, which would otherwise loop
            // forever.
            if (!visitedFeatures.Add(featureId))
            {
                throw new DomainException(
                    "POINT_CLOUD_ITERATOR_FAILED",
                    "Native feature enumeration repeated an identity within this page.");
            }

            // Feature throws if the identity is invalid or its wrapper reports another identity.
            PointCloudReader.FeatureRecord feature = Feature(info, featureId);
            // Measures the item exactly as it will be serialized; the extra byte per item covers
            // the separator in the JSON array.
            int bytes = JsonSerializer.SerializeToUtf8Bytes(
                feature, Wire.Json).Length + 1;
            // An item that does not fit ends the page. It is an error only when it is the first
            // item, because no later page could hold it either.
            if (used + bytes > budget)
            {
                if (features.Count != 0) break;
                throw new DomainException(
                    "ENTITY_TOO_LARGE",
                    "One native feature exceeds the response page byte budget.");
            }
            // Keeps the feature and charges its bytes to this page's budget.
            features.Add(feature);
            used += bytes;
            // Every listed feature is both scanned and matched, so the two counters advance
            // together.
            page.Scanned = Increment(page.Scanned);
            page.Matched = Increment(page.Matched);

            // Advances before the page-size check, so featureId always holds the next unread
            // identity when the loop exits.
            uint nextFeature = info.getNextGeometricFeature(featureId);
            // Stalling on the same identity, or returning to the first identity ever listed, would
            // repeat features forever. Both cases are rejected; a return to the end marker is not.
            if (nextFeature == featureId || (nextFeature != uint.MaxValue
                    && nextFeature == page.FirstFeature))
            {
                throw new DomainException(
                    "POINT_CLOUD_ITERATOR_FAILED",
                    "Native feature enumeration did not advance to a new identity.");
            }
            // Moves on to the identity that will be read next, or that the cursor will store.
            featureId = nextFeature;
            // The page-size check follows the advance, so a full page still records where to
            // resume.
            if (features.Count >= args.PageSize) break;
        }
        // Only reaching the end marker completes the listing. Time, byte or page-size breaks leave
        // featureId as the first unread feature.
        bool complete = featureId == uint.MaxValue;
        // A cleared NextFeature on completion keeps a finished state from resuming.
        page.NextFeature = complete ? null : featureId;
        // Verification runs after all native reads of this page.
        PointCloudReader.NativeRead("source_verification",
            () => source.Verify(cancellation));
        // A cursor is minted only when more features remain.
        return source.Metadata(
            "features",
            features,
            complete,
            complete ? null : MakeCursor(page));
    }

    /// <summary>
    /// Pages through every point of the All iterator. It filters each point by region and section
    /// and, depending on mode, lists it, adds it to running statistics, or feeds the comparison
    /// profile. Counters, agreements, statistics and profile state persist across pages through the
    /// cursor. The iterator's current point when the loop stops becomes the resume index.
    /// </summary>
    static object PagePoints(PointCloudAnalysisArguments args, PointCloudReader.Source source, PointCloudVertexIterator iterator,
        PointCloudInfo info, Frame frame, Stopwatch watch, CancellationToken cancellation, CloudSectionProfile? profile)
    {
        // Any change to mode, filters, units, comparison geometry, the iterator's transforms, data
        // scheme or point count yields a different digest. A stale cursor then fails in OpenCursor
        // instead of mixing results from two queries.
        string query = PointCloudReader.Digest(new
        {
            kind = "analysis", fingerprint = source.Fingerprint, source = source.SourceRef, revision = source.State.Revision,
            bridge_id = args.Read.BridgeId, document_id = args.Read.DocumentId,
            expected_revision = args.Read.ExpectedRevision, mode = args.Mode, units = args.Units, section = args.Section,
            region = args.Region, page_size = args.PageSize, query_point = args.QueryPoint,
            include_attributes = args.IncludeAttributes, comparison = args.Comparison, geometry_key = profile?.GeometryKey,
            vertex_source = "native_insertion_iterator_vertex",
            transform = PointCloudReader.Matrix(frame.Transform), back_transform = PointCloudReader.Matrix(frame.BackTransform),
            data_scheme = PointCloudReader.Decimal(info.DataScheme),
            point_count = PointCloudReader.Decimal(info.PointsCount)
        });
        // A continuation restores the cumulative counters, agreements and statistics from earlier
        // pages.
        PageState page = OpenCursor(args.Cursor, query, "points");
        // Profile is null on a first page. On later pages it carries the comparison state saved by
        // the previous page.
        profile?.Restore(page.Profile);

        // True while the iterator stands on an unread point.
        bool hasPoint;
        // A first page starts at the iterator's first point. A continuation seeks to the exact
        // stored index, and a cursor without one is invalid.
        if (args.Cursor == null)
        {
            hasPoint = First(iterator);
        }
        else
        {
            // Seek fails with POINT_CLOUD_POINT_NOT_FOUND if the stored index no longer exists or
            // the iterator lands elsewhere.
            Seek(iterator, page.NextPoint ?? throw InvalidCursor());
            hasPoint = true;
        }
        // XYZ validity is checked only when there is a point to read. An empty cloud completes
        // with zero counts instead of failing.
        if (hasPoint && !PointCloudReader.NativeRead(
                "iterator_xyz_data_valid",
                () => info.IsDataValid(1)))
        {
            throw new DomainException("POINT_CLOUD_DATA_UNAVAILABLE",
                "This native iterator has no valid XYZ data.");
        }
        // Point records listed on this page.
        List<PointRecord> records = new();
        // Counts for this page only; page.Scanned and page.Matched hold the totals across pages.
        ulong pageScanned = 0;
        ulong pageMatched = 0;
        // Bytes charged against ItemByteBudget for listed records.
        int used = 0;
        // Runs until the iterator ends or a limit breaks out.
        while (hasPoint)
        {
            // Cancellation is checked once per point.
            cancellation.ThrowIfCancellationRequested();
            // The time budget ends a page only after at least one point of this page was scanned,
            // so each call advances.
            if (pageScanned > 0 && watch.ElapsedMilliseconds >= PageMilliseconds) break;
            // Attributes are read only when requested, and section coordinates only when a section
            // is given.
            PointRecord point = ReadPoint(iterator, frame, args.Section, args.IncludeAttributes, info);
            // Region and section slab decide inclusion.
            bool included = Included(point, args.Section, args.Region);
            // Only listing modes keep records. Statistics and comparison modes consume included
            // points without returning them, so they never hit the byte budget.
            if (included && args.Mode != "statistics" && profile == null)
            {
                // Byte size of the record as serialized, plus one byte for its separator.
                int bytes = JsonSerializer.SerializeToUtf8Bytes(point, Wire.Json).Length + 1;
                // Listing uses the full ItemByteBudget here, without the envelope adjustment that
                // ReadFeatures applies.
                if (used + bytes > ItemByteBudget)
                {
                    // Same rule as for features: an oversized record ends the page, and is an
                    // error only when it comes first.
                    if (records.Count != 0) break;
                    throw new DomainException("ENTITY_TOO_LARGE", "One point record exceeds the response page byte budget.");
                }
                // Keeps the record and charges its bytes.
                records.Add(point);
                used += bytes;
            }
            // Every point read counts as scanned and frame-checked, whether or not it is included.
            pageScanned = Increment(pageScanned);
            page.Scanned = Increment(page.Scanned);
            page.FrameChecked = Increment(page.FrameChecked);
            // Per-point agreements from Frame.Read are folded into the cursor's running values, so
            // one false or null anywhere stays in the result on all later pages.
            page.VertexAgreement = CombineAgreement(page.VertexAgreement, frame.LastVertexAgreement);
            page.BackAgreement = CombineAgreement(page.BackAgreement, frame.LastBackAgreement);
            // Matched counts, statistics and the profile see only points that passed the filters.
            if (included)
            {
                pageMatched = Increment(pageMatched);
                page.Matched = Increment(page.Matched);
                // Statistics accumulate into the cursor state, so each page reports totals over
                // everything scanned so far.
                if (args.Mode == "statistics") Accumulate(page.Statistics, point, args.QueryPoint);
                // Hands the profile each included point's index and section coordinates.
                profile?.Observe(point.point_index, point.section_coordinates);
            }
            // Advance moves to the next point; false means the iterator reached its end.
            hasPoint = Advance(iterator);
            // Page size limits matched points, not scanned ones, so a sparse filter can scan many
            // points until the time budget ends the page.
            if (pageMatched >= (ulong)args.PageSize) break;
        }
        // Only exhausting the iterator completes the scan. Every other break leaves the iterator
        // on an unread point.
        bool complete = !hasPoint;
        // The resume index is the current, still unread point, so the next page starts exactly
        // there.
        page.NextPoint = hasPoint
            ? PointCloudReader.NativeRead(
                "iterator_continuation_index",
                () => iterator.Index)
            : null;
        // Profile state is carried forward only when another page will follow.
        if (!complete && profile != null) page.Profile = profile.Save();
        // No cursor is issued once the scan is complete.
        string? next = complete ? null : MakeCursor(page);
        // Verification follows every native read of this page.
        PointCloudReader.NativeRead("source_verification",
            () => source.Verify(cancellation));
        // Scan reports this page's count next to cumulative totals and the metadata point count.
        // The comparison report is produced only when a profile was opened, which the
        // compare_section mode guarantees.
        return Analysis(args, source, records, new Scan(
            PointCloudReader.Decimal(pageScanned), PointCloudReader.Decimal(page.Scanned), PointCloudReader.Decimal(page.Matched),
            complete, next, source.Info == null ? null : PointCloudReader.Decimal(source.Info.PointsCount)),
            Observation(page.FrameChecked, page.VertexAgreement, page.BackAgreement, frame.AccessObservation),
            args.Mode == "statistics"
                ? Statistics(
                    page.Statistics,
                    args,
                    complete)
                : null,
            null,
            profile?.Report(complete, new EntityRef(source.SourceRef.bridge_instance_id, source.State.Id, args.Comparison!.SolidHandle)));
    }

    /// <summary>
    /// Measures one native point against a second native point, or against a supplied reference
    /// plane. Each point is reached by seeking to its exact index, so no scan or cursor is
    /// involved.
    /// </summary>
    static object MeasurePoints(PointCloudAnalysisArguments args, PointCloudReader.Source source, PointCloudVertexIterator iterator,
        Frame frame, CancellationToken cancellation)
    {
        // Measurement arguments are required in this mode.
        PointCloudMeasurement measurement = args.Measurement!;
        using PointCloudInfo? info = PointCloudReader.NativeRead(
            "measurement_iterator_cloud_info",
            () => iterator.CloudInfo());
        // Missing cloud info and invalid XYZ data fail the same way.
        if (info == null || !PointCloudReader.NativeRead(
                "iterator_xyz_data_valid",
                () => info.IsDataValid(1)))
        {
            throw new DomainException("POINT_CLOUD_DATA_UNAVAILABLE",
                "This native iterator has no valid XYZ data for point measurement.");
        }
        // Checked before each seek, the only potentially slow native steps here.
        cancellation.ThrowIfCancellationRequested();
        // Seeks the first point by exact index.
        Seek(iterator, measurement.PointIndex!.Value);
        // Read without section or attributes; only WCS coordinates are used.
        PointRecord point = ReadPoint(iterator, frame, null, false, info);
        // Filled only for point_distance.
        PointRecord? second = null;
        double value;
        double? signed = null;
        ReferencePlane? plane = null;
        // One point read for a plane distance, two for a point distance; used for all scan counts
        // below.
        ulong scannedAndMatched = 1;
        // Any kind other than point_distance is treated as a plane measurement.
        if (measurement.Kind == "point_distance")
        {
            cancellation.ThrowIfCancellationRequested();
            // Seeks the second point by exact index.
            Seek(iterator, measurement.SecondPointIndex!.Value);
            second = ReadPoint(iterator, frame, null, false, info);
            // Distance between the two WCS coordinates.
            value = Distance(point.point_wcs, second.point_wcs);
            // Both points count toward the scan.
            scannedAndMatched = 2;
        }
        else
        {
            // The supplied origin and normal are echoed back with the result as an explicit input
            // reference.
            plane = new ReferencePlane(measurement.PlaneOrigin!,
                measurement.PlaneNormal!);
            // Projection of the point offset onto the normal as supplied. For example, point (3,
            // 0, 5), origin (0, 0, 2) and normal (0, 0, 1) give 3, so the point lies above the
            // plane.
            signed = Dot(Subtract(point.point_wcs, plane.origin),
                plane.normal);
            // Reported value is the magnitude; the signed value keeps the side.
            value = Math.Abs(signed.Value);
        }
        // Verification comes after both seeks and reads.
        PointCloudReader.NativeRead("source_verification",
            () => source.Verify(cancellation));
        // Exact-index reads always finish in one call, so the scan is complete and carries no
        // cursor. The frame observation uses the Frame's own running agreements over the one or
        // two points read.
        return Analysis(args, source, Array.Empty<PointRecord>(), new Scan(
            PointCloudReader.Decimal(scannedAndMatched),
            PointCloudReader.Decimal(scannedAndMatched),
            PointCloudReader.Decimal(scannedAndMatched),
            true, null,
            source.Info == null ? null : PointCloudReader.Decimal(source.Info.PointsCount)),
            Observation(scannedAndMatched, frame.VertexAgreement, frame.BackAgreement, frame.AccessObservation),
            null, new MeasurementRecord(
                measurement.Kind, "available", value, signed, null, point,
                second, plane, null,
                measurement.Kind == "point_distance"
                    ? "Distance between two observed native cloud indices."
                    : "Distance from one observed native cloud index to the explicitly supplied reference plane.",
                "WCS", null));
    }

    /// <summary>
    /// Reports the diameter of one stored native feature. The feature's radius is doubled only for
    /// a cylinder or sphere with a positive finite radius under an identity insertion transform. In
    /// all other cases the result is marked unavailable with a reason, and no points are read.
    /// </summary>
    static object MeasureFeature(
        PointCloudAnalysisArguments args,
        PointCloudReader.Source source,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Feature records live on the source's cloud info, not on an iterator.
        PointCloudInfo info = source.Info ?? throw new DomainException(
            "POINT_CLOUD_DATA_UNAVAILABLE",
            "Loaded insertion did not provide native feature metadata.");
        // Feature-diameter mode requires an explicit feature id.
        uint featureId = args.Measurement!.FeatureId!.Value;
        // Throws POINT_CLOUD_FEATURE_NOT_FOUND for an identity the cloud does not accept.
        PointCloudReader.FeatureRecord feature = Feature(info, featureId);
        // Only feature kinds whose geometry carries a single radius yield a candidate diameter.
        // Cones and tori fill other slots and leave it null.
        double? diameter = feature.geometry?.radius is double r
            ? PointCloudReader.Finite(2 * r)
            : null;
        // Remains null only when every check below passes.
        string? unavailableReason = null;
        // The first failing check sets the reason; later ones are skipped.
        if (feature.native_type != (int)FeatureType.FeaturesCylinder
            && feature.native_type != (int)FeatureType.FeaturesSphere)
        {
            unavailableReason = "Diameter is defined here only for an existing native Cylinder or Sphere; no fit was performed.";
        }
        else if (diameter is null or <= 0)
        {
            unavailableReason = "This stored feature has no positive finite native diameter.";
        }
        else if (!PointCloudReader.Matrix(info.Transformation)
            .SequenceEqual(PointCloudReader.Matrix(Matrix3d.Identity)))
        {
            // The stored radius is a local-feature value. Under a nonidentity
            // insertion transform it is not labeled as a drawing-unit
            // diameter, and it is not approximated from raw points.
            unavailableReason =
                "The stored feature frame is not established for this nonidentity insertion transform; native radius is not labeled as a WCS diameter.";
        }
        // Verification runs after the feature read.
        PointCloudReader.NativeRead("source_verification",
            () => source.Verify(cancellation));
        // No points are scanned, so counts are zero and Observation(0) leaves both agreement flags
        // null. The native diameter is still passed as native_value even when status is
        // unavailable.
        return Analysis(args, source, Array.Empty<PointRecord>(), new Scan(
            "0", "0", "0", true, null,
            PointCloudReader.Decimal(info.PointsCount)),
            Observation(0, null, null),
            null, new MeasurementRecord(
                "feature_diameter",
                unavailableReason == null ? "available" : "unavailable",
                unavailableReason == null ? diameter : null,
                null, unavailableReason, null, null, null, feature,
                "Stored native Cylinder/Sphere radius; no raw-point fitting or manufacturing tolerance is inferred.",
                "WCS", diameter));
    }

    /// <summary>
    /// Builds the common response envelope for every point and measurement mode. It names the
    /// source and definition, reports the drawing's INSUNITS setting as the unit, and states that
    /// source units are unknown.
    /// </summary>
    static object Analysis(PointCloudAnalysisArguments args, PointCloudReader.Source source,
        IReadOnlyList<PointRecord> items, Scan scan, FrameObservation observation, object? statistics,
        MeasurementRecord? measurement, object? comparison = null)
    {
        // Feature-diameter results are selected by native identity; every other result comes from
        // the All iterator under the exact filters.
        string coordinateFrame = args.Mode == "measure"
            && args.Measurement!.Kind == "feature_diameter"
            ? "native_feature_identity"
            : "native_all_iterator_exact_predicate";
        // Anonymous object serialized as the response; its property names become the wire names.
        return new
        {
            mode = args.Mode,
            source_ref = source.SourceRef,
            definition_ref = source.DefinitionRef,
            units = "drawing_units",
            drawing_unit = new
            {
                name = source.State.Document.Database.Insunits.ToString(),
                value = (int)source.State.Document.Database.Insunits
            },
            source_units_known = false,
            source_units_note = "The original import-source units are not established by this read. Coordinates and linear results use the current insertion and drawing units; no millimeter conversion is assumed.",
            coordinate_frame = "WCS",
            selection_method = coordinateFrame,
            items,
            scan,
            frame_observation = observation,
            statistics,
            measurement,
            comparison
        };
    }

    /// <summary>
    /// Reads one native feature into a record. The identity is validated first, then checked to
    /// match what the wrapper reports. The kind-specific wrapper is disposed right after its values
    /// are copied. A feature kind without a case below keeps null geometry but still returns name,
    /// population and deviation.
    /// </summary>
    static PointCloudReader.FeatureRecord Feature(PointCloudInfo info, uint id)
    {
        // uint.MaxValue is the end marker, never a feature.
        if (id == uint.MaxValue || !info.isGeometricFeatureValid(id))
        {
            throw new DomainException("POINT_CLOUD_FEATURE_NOT_FOUND",
                "Native feature identity is not valid in this cloud.");
        }
        using GeometricFeature feature = info.getGeometricFeature(id);
        if (feature == null || feature.Feature != id)
        {
            throw new DomainException("OBJECT_IDENTITY_MISMATCH",
                "Native feature wrapper did not retain the requested feature identity.");
        }
        // Stays null for any feature kind not handled below.
        PointCloudReader.FeatureGeometry? geometry = null;
        // Each case copies the fields its kind defines into its own positional slots of the
        // geometry record; the slot order must stay aligned with the record's constructor.
        switch (feature.Type)
        {
            case FeatureType.FeaturesPlane:
                using (PlaneFeature plane = PlaneFeature.asPlaneFeature(feature))
                {
                    geometry = new(
                        "native_feature",
                        PointCloudReader.Point(plane.Origin),
                        PointCloudReader.Vector(plane.Normal));
                }
                break;
            case FeatureType.FeaturesCylinder:
                using (CylinderFeature cylinder = CylinderFeature.asCylinderFeature(feature))
                {
                    geometry = new(
                        "native_feature",
                        PointCloudReader.Point(cylinder.Origin),
                        null,
                        null,
                        PointCloudReader.Vector(cylinder.Guide),
                        null,
                        null,
                        null,
                        PointCloudReader.Finite(cylinder.Radius),
                        null,
                        null,
                        PointCloudReader.Finite(cylinder.Height));
                }
                break;
            // For a two-plane intersection, the plane ids are attached only if both are present.
            case FeatureType.FeaturesPlanes2Inter:
            {
                using Planes2IntersectionFeature intersection = Planes2IntersectionFeature.asPlanes2IntersectionFeature(feature);
                geometry = new("native_feature", null, null, null, null,
                    PointCloudReader.Point(intersection.Start),
                    PointCloudReader.Point(intersection.End),
                    null, null, null, null, null, null, null,
                    PlaneIds(intersection.Plane1, intersection.Plane2));
                break;
            }
            // For a three-plane intersection, the single intersection point and all three plane
            // ids are kept.
            case FeatureType.FeaturesPlanes3Inter:
            {
                using Planes3IntersectionFeature intersection = Planes3IntersectionFeature.asPlanes3IntersectionFeature(feature);
                geometry = new("native_feature", null, null, null, null,
                    null, null,
                    PointCloudReader.Point(intersection.Point),
                    null, null, null, null, null, null,
                    PlaneIds(intersection.Plane1, intersection.Plane2, intersection.Plane3));
                break;
            }
            case FeatureType.FeaturesSphere:
                using (SphereFeature sphere = SphereFeature.asSphereFeature(feature))
                {
                    geometry = new("native_feature", null, null,
                        PointCloudReader.Point(sphere.Center), null, null,
                        null, null,
                        PointCloudReader.Finite(sphere.Radius), null, null,
                        null, null);
                }
                break;
            case FeatureType.FeaturesCone:
                using (ConeFeature cone = ConeFeature.asConeFeature(feature))
                {
                    geometry = new("native_feature",
                        PointCloudReader.Point(cone.Origin), null, null,
                        PointCloudReader.Vector(cone.Guide), null, null, null,
                        null,
                        PointCloudReader.Finite(cone.Radius1),
                        PointCloudReader.Finite(cone.Radius2),
                        PointCloudReader.Finite(cone.Height));
                }
                break;
            case FeatureType.FeaturesTorus:
                using (TorusFeature torus = TorusFeature.asTorusFeature(feature))
                {
                    geometry = new("native_feature",
                        PointCloudReader.Point(torus.Origin), null, null,
                        PointCloudReader.Vector(torus.Guide), null, null,
                        null, null, null, null, null,
                        PointCloudReader.Finite(torus.MajorRadius),
                        PointCloudReader.Finite(torus.MinorRadius));
                }
                break;
        }
        // The native type is sent both as its enum name and as its integer, which MeasureFeature
        // compares against.
        return new(id, feature.Type.ToString(), (int)feature.Type,
            PointCloudReader.Text(feature.Name),
            PointCloudReader.Decimal(feature.Population),
            PointCloudReader.Finite(feature.Deviation), geometry);
    }

    // UInt32.MaxValue marks an absent plane identity.
    static uint[]? PlaneIds(params uint[] ids) =>
        ids.Any(id => id == uint.MaxValue) ? null : ids;

    /// <summary>
    /// Builds the access note for diagnostics. Both native and managed failures while reading
    /// IsReadOnly become text, so this diagnostic never aborts a read.
    /// </summary>
    static string ObserveIteratorAccess(PointCloudVertexIterator iterator)
    {
        string readOnly;
        try
        {
            readOnly = "Native iterator IsReadOnly=" +
                iterator.IsReadOnly.ToString().ToLowerInvariant() + ".";
        }
        catch (global::Teigha.Runtime.Exception exception)
        {
            readOnly = "Native iterator IsReadOnly is unavailable: " +
                exception.ErrorStatus + ".";
        }
        catch (Exception exception)
        {
            readOnly = "Native iterator IsReadOnly is unavailable: " +
                exception.GetType().Name + ".";
        }
        // Fixed description plus the observed read-only state.
        return "Iterator creation uses a scoped insertion access-mode lease; any acquired write-open is restored before traversal; updateOnReleasing=false; getters-only point access. " +
            readOnly;
    }

    /// <summary>
    /// Places the iterator on its first point. It returns false for an empty cloud or one that ends
    /// immediately, and throws only if a point exists but the move failed.
    /// </summary>
    static bool First(PointCloudVertexIterator iterator)
    {
        // An empty cloud is a normal end, not an error.
        if (PointCloudReader.NativeRead("iterator_first_empty", () => iterator.IsEmpty)) return false;
        bool moved = PointCloudReader.NativeRead("iterator_first",
            () => iterator.MoveFirst());
        // End is checked before the move result, so a failed move that lands at the end reads as
        // an empty traversal.
        if (PointCloudReader.NativeRead("iterator_end", () => iterator.IsEnd)) return false;
        // Reached only when the iterator is not at the end yet reports that the move failed.
        if (!moved) throw new DomainException("POINT_CLOUD_ITERATOR_FAILED", "Native iterator could not move to its first point.");
        return true;
    }

    /// <summary>
    /// Positions the iterator exactly on index. The checks run in order and stop at the first
    /// failure: the index is valid, the seek succeeds, the iterator is not at the end, and it
    /// reports the same index. Any failure means the point is gone in this cloud.
    /// </summary>
    static void Seek(PointCloudVertexIterator iterator, ulong index)
    {
        if (!PointCloudReader.NativeRead(
                "iterator_seek_validity",
                () => iterator.IsIndexValid(index))
            || !PointCloudReader.NativeRead(
                "iterator_seek",
                () => iterator.SetIteratorTo(index))
            || PointCloudReader.NativeRead("iterator_seek_end", () => iterator.IsEnd)
            || PointCloudReader.NativeRead("iterator_seek_index", () => iterator.Index) != index)
        {
            throw new DomainException("POINT_CLOUD_POINT_NOT_FOUND", "Native point index is unavailable in the current cloud and revision; obtain a fresh point page.");
        }
    }

    /// <summary>
    /// Moves to the next point. It returns false at the end and throws if the iterator reports a
    /// failed move or stays on the same index, which would otherwise repeat a point forever.
    /// </summary>
    static bool Advance(PointCloudVertexIterator iterator)
    {
        // Index before the move, for detecting a stalled iterator.
        ulong previous = PointCloudReader.NativeRead(
            "iterator_next_previous_index", () => iterator.Index);
        bool moved = PointCloudReader.NativeRead("iterator_next",
            () => iterator.Next());
        // End is checked first, so a move that reports failure exactly at the end still ends the
        // scan normally.
        if (PointCloudReader.NativeRead("iterator_end", () => iterator.IsEnd)) return false;
        if (!moved || PointCloudReader.NativeRead("iterator_next_index",
                () => iterator.Index) == previous)
        {
            throw new DomainException("POINT_CLOUD_ITERATOR_FAILED", "Native iterator did not advance to another point index.");
        }
        return true;
    }

    // A comparison that cannot be evaluated is unavailable, not a disagreement.
    static bool? CompareTransformed(Point3d point, Matrix3d transform, double[] observed)
    {
        // Native or domain failures while transforming or converting give null, which
        // CombineAgreement then treats as unavailable rather than false.
        try { return SamePoint(PointCloudReader.Point(point.TransformBy(transform)), observed); }
        catch (DomainException) { return null; }
        catch (global::Teigha.Runtime.Exception) { return null; }
    }
    // true/false diagnoses one compared frame; once any observation disagrees
    // or is unavailable, a true-only aggregate cannot be presented as evidence.
    static bool? CombineAgreement(bool? previous, bool? current) =>
        previous == false || current == false
            ? false
            : previous == true && current == true
                ? true
                : null;

    /// <summary>
    /// Relative tolerance comparison of the first three coordinates. The scale is the largest
    /// absolute coordinate in either point, but never below 1. For coordinates up to 1e6 the
    /// allowed difference is 1e-4; below 1 it is an absolute 1e-10.
    /// </summary>
    static bool SamePoint(double[] first, double[] second)
    {
        double scale = Math.Max(1, first.Concat(second).Max(v => Math.Abs(v)));
        return Enumerable.Range(0, 3).All(i => Math.Abs(first[i] - second[i]) <= scale * 1e-10);
    }

    /// <summary>
    /// Reads one point's WCS vertex and base vertex. With a section, it projects the offset from
    /// the section origin onto XAxis and onto Normal × XAxis for in-plane coordinates, and onto
    /// Normal for the signed distance. Attributes are read only when requested and flagged valid.
    /// </summary>
    static PointRecord ReadPoint(PointCloudVertexIterator iterator, Frame frame, PointCloudSection? section,
        bool includeAttributes, PointCloudInfo info)
    {
        (double[] vertex, double[] baseVertex) = frame.Read(iterator);
        // Both stay null without a section, which Included relies on.
        double[]? sectionCoordinates = null;
        double? signed = null;
        if (section != null)
        {
            // Offset from the section origin in WCS.
            double[] offset = Subtract(vertex, section.Origin);
            // Example: origin (0,0,0), XAxis (1,0,0) and Normal (0,0,1) make the second axis
            // (0,1,0). Point (2,3,0.05) then maps to section coordinates (2,3) with signed
            // distance 0.05.
            sectionCoordinates = new[]
            {
                Dot(offset, section.XAxis),
                Dot(offset, Cross(section.Normal, section.XAxis))
            };
            signed = Dot(offset, section.Normal);
        }
        // Each attribute is read only if the cloud flags its channel valid, using the flags the
        // read labels pair with intensity, classification and RGB. Otherwise it is null.
        PointAttributes? attributes = includeAttributes ? new PointAttributes(
            info.IsDataValid(2)
                ? PointCloudReader.NativeRead("point_intensity",
                    () => iterator.Intensity)
                : null,
            info.IsDataValid(4)
                ? PointCloudReader.NativeRead("point_classification",
                    () => iterator.Class)
                : null,
            info.IsDataValid(256)
                ? PointCloudReader.NativeRead("point_rgb",
                    () => iterator.ColorRGB)
                : null) : null;
        // The native index is sent as a decimal string, so full 64-bit values survive
        // serialization.
        return new(PointCloudReader.Decimal(PointCloudReader.NativeRead(
                "point_index", () => iterator.Index)),
            vertex, baseVertex,
            sectionCoordinates, signed, attributes);
    }

    /// <summary>
    /// Region bounds are inclusive on every axis. The section keeps a slab centered on the plane: a
    /// thickness of 0.2 keeps points with |signed distance| ≤ 0.1.
    /// </summary>
    static bool Included(PointRecord point, PointCloudSection? section, PointCloudRegion? region)
    {
        if (region != null && Enumerable.Range(0, 3).Any(i => point.point_wcs[i] < region.Min[i] || point.point_wcs[i] > region.Max[i])) return false;
        // The signed distance exists whenever a section was passed to ReadPoint, which uses the
        // same section object.
        return section == null || Math.Abs(point.signed_section_distance!.Value) <= section.Thickness / 2;
    }

    /// <summary>
    /// With a zero count both agreement flags are forced to null, because nothing was compared.
    /// </summary>
    static FrameObservation Observation(
        ulong count,
        bool? vertexAgreement = null,
        bool? backAgreement = null,
        string? accessObservation = null) => new(
        PointCloudReader.Decimal(count),
        count == 0 ? null : vertexAgreement,
        count == 0 ? null : backAgreement,
        (count == 0
            ? "No native point coordinate frame has been observed in this response."
            : "Point coordinates are the actual native insertion iterator Vertex, without another CloudInfo transformation. The diagnostic booleans describe cumulative evaluated CloudInfo Transform(BaseVertex)/BackTransform(Vertex) agreements; false is observed disagreement, null is unavailable. These are not admission conditions. A loaded insertion retained coherent sampled WCS vertices after translation and rotation in the scoped 406 assessment. Shared and unloaded placement variants require their own observations.")
        + (accessObservation == null ? "" : " " + accessObservation));

    /// <summary>
    /// Folds one included point into running statistics: per-axis bounds, a running mean and
    /// Welford's sum of squared deviations (M2). It also tracks section-plane bounds,
    /// signed-distance range, and the point nearest to the optional query point.
    /// </summary>
    static void Accumulate(StatisticsState statistics, PointRecord point, double[]? query)
    {
        // Incremented first, so the weight below is 1/n including this point.
        statistics.Count = Increment(statistics.Count);
        // The first point seeds bounds and mean with copies, so later in-place updates do not
        // change the point record.
        if (statistics.Min == null)
        {
            statistics.Min = (double[])point.point_wcs.Clone();
            statistics.Max = (double[])point.point_wcs.Clone();
            statistics.Mean = (double[])point.point_wcs.Clone();
            statistics.M2 = new double[3];
        }
        else
        {
            // Example: mean 2 after one point, next point 4, n = 2, weight 0.5 gives mean 3. M2
            // then grows by (4 - 2) * (4 - 3) = 2, so variance is 2 / 2 = 1.
            double nextWeight = 1.0 / statistics.Count;
            for (int i = 0; i < 3; ++i)
            {
                statistics.Min[i] = Math.Min(statistics.Min[i], point.point_wcs[i]);
                statistics.Max![i] = Math.Max(statistics.Max[i], point.point_wcs[i]);
                double previousMean = statistics.Mean![i];
                double mean = PointCloudReader.Finite(
                    previousMean * (1.0 - nextWeight)
                    + point.point_wcs[i] * nextWeight);
                statistics.Mean[i] = mean;
                if (statistics.M2 != null)
                {
                    // A non-finite moment makes the population standard
                    // deviation unavailable.
                    double next = statistics.M2[i] +
                        (point.point_wcs[i] - previousMean) *
                        (point.point_wcs[i] - mean);
                    if (!double.IsFinite(next))
                    {
                        // Dropping M2 removes the moments for all three axes, not just the one
                        // that overflowed.
                        statistics.M2 = null;
                    }
                    else statistics.M2[i] = next;
                }
            }
        }
        // Section coordinates exist only when a section was requested.
        if (point.section_coordinates != null)
        {
            if (statistics.SectionMin == null)
            {
                statistics.SectionMin = (double[])point.section_coordinates.Clone();
                statistics.SectionMax = (double[])point.section_coordinates.Clone();
                statistics.DistanceMin = point.signed_section_distance;
                statistics.DistanceMax = point.signed_section_distance;
            }
            else
            {
                for (int i = 0; i < 2; ++i)
                {
                    statistics.SectionMin[i] = Math.Min(statistics.SectionMin[i], point.section_coordinates[i]);
                    statistics.SectionMax![i] = Math.Max(statistics.SectionMax[i], point.section_coordinates[i]);
                }
                statistics.DistanceMin = Math.Min(statistics.DistanceMin!.Value, point.signed_section_distance!.Value);
                statistics.DistanceMax = Math.Max(statistics.DistanceMax!.Value, point.signed_section_distance!.Value);
            }
        }
        // Nearest uses a strict comparison, so on ties the earliest scanned point is kept.
        if (query != null)
        {
            double d = Distance(point.point_wcs, query);
            if (statistics.NearestDistance == null || d < statistics.NearestDistance.Value)
            {
                statistics.NearestDistance = d;
                statistics.Nearest = point;
            }
        }
    }

    // Population variance per axis is M2 / n, computed online.
    // A non-finite M2 is represented as unavailable rather than converted to
    // zero.
    static object Statistics(StatisticsState state, PointCloudAnalysisArguments args, bool complete) => new
    {
        count = PointCloudReader.Decimal(state.Count),
        bounds = state.Min == null ? null : new { min = state.Min, max = state.Max! },
        mean = state.Mean,
        population_standard_deviation = state.M2 == null || state.Count == 0
            ? null
            : state.M2.Select(m => PointCloudReader.Finite(
                    Math.Sqrt(Math.Max(0d, m) / state.Count)))
                .ToArray(),
        section_bounds = state.SectionMin == null ? null : new { min = state.SectionMin, max = state.SectionMax! },
        signed_section_distance = state.DistanceMin == null
            ? null
            : new { min = state.DistanceMin.Value, max = state.DistanceMax!.Value },
        query_point = args.QueryPoint,
        nearest = state.Nearest,
        nearest_distance = state.NearestDistance,
        note = (complete
            ? "Complete native All iterator traversal of the requested subset; original file density is not independently established."
            : "Partial cumulative scan; continue the cursor before treating statistics or nearest point as final.")
            + (state.Count > 0 && state.M2 == null
                ? " Population standard deviation is unavailable because its intermediate moment exceeds floating-point range."
                : " Population standard deviation is computed from observed points; no fit is performed.")
    };

    /// <summary>
    /// Componentwise difference of three coordinates, each passed through Finite.
    /// </summary>
    static double[] Subtract(double[] first, double[] second) => Enumerable.Range(0, 3).Select(i =>
        PointCloudReader.Finite(first[i] - second[i])).ToArray();
    /// <summary>
    /// Three-component dot product passed through Finite.
    /// </summary>
    static double Dot(double[] first, double[] second) =>
        PointCloudReader.Finite(Enumerable.Range(0, 3).Sum(i => first[i] * second[i]));
    /// <summary>
    /// Standard right-handed cross product; ReadPoint uses it to build the section's second
    /// in-plane axis.
    /// </summary>
    static double[] Cross(double[] first, double[] second) => new[]
    {
        first[1]*second[2] - first[2]*second[1],
        first[2]*second[0] - first[0]*second[2],
        first[0]*second[1] - first[1]*second[0]
    };
    /// <summary>
    /// Scales by the largest component before squaring, so large coordinates do not overflow.
    /// Example: delta (3,4,0) has scale 4, and 4 * sqrt(0.5625 + 1) = 4 * 1.25 = 5. A zero delta
    /// returns 0 without dividing.
    /// </summary>
    static double Distance(double[] first, double[] second)
    {
        double[] delta = Subtract(first, second);
        double scale = delta.Max(v => Math.Abs(v));
        return scale == 0 ? 0 : PointCloudReader.Finite(scale * Math.Sqrt(delta.Sum(v => (v / scale) * (v / scale))));
    }

    /// <summary>
    /// Counters fail with a domain error rather than wrapping past UInt64.MaxValue.
    /// </summary>
    static ulong Increment(ulong count) => count == ulong.MaxValue
        ? throw new DomainException("ANALYSIS_NUMERIC_RANGE", "Native scan counter exceeds UInt64 representation.") : count + 1;

    /// <summary>
    /// Decodes a continuation of the form base64(payload).base64(HMAC-SHA256 of payload). The
    /// length limit and signature check run before any JSON parsing, and the decoded state must
    /// carry the same query digest, kind and version 1. Every format, signature or content failure
    /// becomes INVALID_CURSOR.
    /// </summary>
    static PageState OpenCursor(string? cursor, string query, string kind)
    {
        // No cursor means a first page with zeroed counters.
        if (cursor == null) return new PageState { Query = query, Kind = kind };
        try
        {
            // Same 8192-character limit that MakeCursor enforces.
            if (cursor.Length > 8192) throw InvalidCursor();
            string[] parts = cursor.Split('.');
            if (parts.Length != 2) throw InvalidCursor();
            byte[] payload = Convert.FromBase64String(parts[0]);
            byte[] signature = Convert.FromBase64String(parts[1]);
            using HMACSHA256 hmac = new(CursorKey);
            // Constant-time comparison of the supplied signature with one computed from the
            // payload.
            if (!CryptographicOperations.FixedTimeEquals(signature, hmac.ComputeHash(payload))) throw InvalidCursor();
            PageState state = JsonSerializer.Deserialize<PageState>(payload, Wire.Json)
                ?? throw InvalidCursor();
            // A cursor from another listing kind, or from a query with different parameters, is
            // refused here.
            if (state.Query != query || state.Kind != kind || state.Version != 1) throw InvalidCursor();
            return state;
        }
        catch (FormatException) { throw InvalidCursor(); }
        catch (JsonException) { throw InvalidCursor(); }
    }

    /// <summary>
    /// Serializes the page state and appends its signature. The cursor grows with stored statistics
    /// and profile state, so the length limit can reject a continuation.
    /// </summary>
    static string MakeCursor(PageState state)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(state, Wire.Json);
        using HMACSHA256 hmac = new(CursorKey);
        string value = Convert.ToBase64String(payload) + "." +
            Convert.ToBase64String(hmac.ComputeHash(payload));
        // Matches the limit OpenCursor accepts, so every issued cursor can be read back.
        if (value.Length > 8192) throw new DomainException("RESULT_TOO_LARGE", "Numerical continuation exceeds the cursor byte budget.");
        return value;
    }

    /// <summary>
    /// Single error used for every cursor rejection.
    /// </summary>
    static DomainException InvalidCursor() => new("INVALID_CURSOR",
        "Point-cloud continuation is invalid, stale, belongs to another source/query/revision, or comes from another bridge lifetime. Obtain fresh context and start a new read.");

    /// <summary>
    /// Holds the iterator's transform pair for one request. It cross-checks each point's Vertex
    /// against Transform(BaseVertex), and BaseVertex against BackTransform(Vertex). It keeps the
    /// latest per-point results and a running aggregate.
    /// </summary>
    sealed class Frame
    {
        internal readonly Matrix3d Transform;
        internal readonly Matrix3d BackTransform;
        internal readonly string AccessObservation;
        /// <summary>
        /// Aggregates start at true and can only move to false or null through CombineAgreement.
        /// </summary>
        internal bool? VertexAgreement { get; private set; } = true;
        internal bool? BackAgreement { get; private set; } = true;
        /// <summary>
        /// Results for the most recent point only; PagePoints folds these into its cursor state.
        /// </summary>
        internal bool? LastVertexAgreement { get; private set; }
        internal bool? LastBackAgreement { get; private set; }

        /// <summary>
        /// Reads both matrices once from the cloud info.
        /// </summary>
        internal Frame(PointCloudInfo info, string accessObservation)
        {
            AccessObservation = accessObservation;
            Transform = PointCloudReader.NativeRead(
                "iterator_transformation",
                () => info.Transformation);
            BackTransform = PointCloudReader.NativeRead(
                "iterator_back_transformation",
                () => info.BackTransformation);
            // The converted arrays are discarded; these calls only run Matrix's handling of each
            // matrix once at construction.
            PointCloudReader.Matrix(Transform);
            PointCloudReader.Matrix(BackTransform);
        }

        /// <summary>
        /// Returns Vertex as the point's WCS coordinates and BaseVertex alongside. The two
        /// transform comparisons are diagnostics only and never reject a point.
        /// </summary>
        internal (double[] Vertex, double[] BaseVertex) Read(
            PointCloudVertexIterator iterator)
        {
            // Both vertices are read before any comparison, so a native failure here aborts the
            // point read.
            Point3d baseVertex = PointCloudReader.NativeRead(
                "point_base_vertex", () => iterator.BaseVertex);
            Point3d noiseFreeVertex = PointCloudReader.NativeRead(
                "point_vertex", () => iterator.Vertex);
            double[] baseCoordinates = PointCloudReader.Point(baseVertex);
            double[] noiseFreeCoordinates = PointCloudReader.Point(noiseFreeVertex);
            LastVertexAgreement = CompareTransformed(baseVertex, Transform,
                noiseFreeCoordinates);
            LastBackAgreement = CompareTransformed(noiseFreeVertex, BackTransform,
                baseCoordinates);
            VertexAgreement = CombineAgreement(VertexAgreement, LastVertexAgreement);
            BackAgreement = CombineAgreement(BackAgreement, LastBackAgreement);
            return (noiseFreeCoordinates, baseCoordinates);
        }
    }

    /// <summary>
    /// Cursor payload: the state is serialized, signed, and restored for the next page. Version 1
    /// is the only value OpenCursor accepts.
    /// </summary>
    sealed class PageState
    {
        public int Version { get; set; } = 1;
        public string Query { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// Index of the next unread point; null on the first page and after completion.
        /// </summary>
        public ulong? NextPoint { get; set; }
        public uint? NextFeature { get; set; }
        /// <summary>
        /// First feature identity ever listed, kept for wrap-around detection.
        /// </summary>
        public uint? FirstFeature { get; set; }
        public ulong Scanned { get; set; }
        public ulong Matched { get; set; }
        public ulong FrameChecked { get; set; }
        public bool? VertexAgreement { get; set; } = true;
        public bool? BackAgreement { get; set; } = true;
        /// <summary>
        /// Cumulative statistics carried between pages.
        /// </summary>
        public StatisticsState Statistics { get; set; } = new();
        /// <summary>
        /// Serialized comparison-profile state; set only when another page follows.
        /// </summary>
        public string? Profile { get; set; }
    }

    /// <summary>
    /// Running statistics state; arrays hold three WCS axes, or two section axes for the Section
    /// fields.
    /// </summary>
    sealed class StatisticsState
    {
        public ulong Count { get; set; }
        public double[]? Min { get; set; }
        public double[]? Max { get; set; }
        public double[]? Mean { get; set; }
        /// <summary>
        /// Per-axis Welford sums; null once any axis overflows.
        /// </summary>
        public double[]? M2 { get; set; }
        public double[]? SectionMin { get; set; }
        public double[]? SectionMax { get; set; }
        public double? DistanceMin { get; set; }
        public double? DistanceMax { get; set; }
        public PointRecord? Nearest { get; set; }
        public double? NearestDistance { get; set; }
    }

    /// <summary>
    /// Each attribute is null when its channel is invalid in the cloud.
    /// </summary>
    sealed record PointAttributes(
        ushort? intensity,
        byte? classification,
        uint? rgb);

    /// <summary>
    /// One point as listed; point_index is decimal text, point_wcs the iterator Vertex, base_point
    /// the BaseVertex.
    /// </summary>
    sealed record PointRecord(
        string point_index,
        double[] point_wcs,
        double[] base_point,
        double[]? section_coordinates,
        double? signed_section_distance,
        PointAttributes? attributes);

    /// <summary>
    /// Counts are decimal strings; next_cursor is null whenever complete is true.
    /// </summary>
    sealed record Scan(
        string page_scanned_count,
        string total_scanned_count,
        string total_matched_count,
        bool complete,
        string? next_cursor,
        string? metadata_point_count);

    /// <summary>
    /// Agreement flags are null when nothing was compared or the comparison was unavailable.
    /// </summary>
    sealed record FrameObservation(
        string checked_point_count,
        bool? vertex_matches_transformed_base,
        bool? back_transform_matches_base,
        string status);

    /// <summary>
    /// Plane supplied by the caller; provenance marks that it was not fitted from points.
    /// </summary>
    sealed record ReferencePlane(
        double[] origin,
        double[] normal,
        string provenance = "explicit_input_reference");

    /// <summary>
    /// Common shape for point, plane and feature measurements; unused fields stay null.
    /// </summary>
    sealed record MeasurementRecord(
        string kind,
        string status,
        double? value,
        double? signed_value,
        string? reason,
        PointRecord? point,
        PointRecord? second_point,
        ReferencePlane? reference_plane,
        PointCloudReader.FeatureRecord? feature,
        string provenance,
        string coordinate_frame,
        double? native_value);
}
