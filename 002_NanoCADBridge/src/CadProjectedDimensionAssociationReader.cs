/*
 * Reads how a Multicad dimension is associated with a drawing view, as one anonymous result
 * object. TryRead checks for cancellation first and returns null unless both the mapimgd and
 * MapiBaseTypes assemblies are loaded. It also returns null when the ordinary association is
 * already active with a handle. Otherwise it hands off to ReadLoaded. The helpers share two
 * mutable structs passed by ref: NativeState gathers the fields that Result emits, and ReadState
 * holds the flag and point buffers plus the open database, transaction and documents. Need turns
 * any failed check into a PROJECTED_DIMENSION_ASSOCIATION_UNAVAILABLE domain exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NanoCAD.Contracts;
using McDatabaseServices = Multicad.DatabaseServices;
using Multicad;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadProjectedDimensionAssociationReader
{
    internal static object? TryRead(Teigha.DatabaseServices.Dimension source,
        EntitySummary summary, object ordinaryAssociation, Action cancel)
    {
        cancel();
        var assemblies = AppDomain.CurrentDomain
            .GetAssemblies().Select(assembly => assembly.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Assembly names are compared ignoring case, so "MAPIMGD" also counts as loaded.
        if (!assemblies.Contains("mapimgd") ||
            !assemblies.Contains("MapiBaseTypes")) return null;
        var element = NanoCAD.Contracts.Wire.Element(ordinaryAssociation);
        // Only an ordinary association that is true-active and has a string handle skips the
        // projected read; any other JSON shape falls through.
        if (element.TryGetProperty("active", out var active)
            && active.ValueKind == System.Text.Json.JsonValueKind.True
            && element.TryGetProperty("association_handle", out var handle)
            && handle.ValueKind == System.Text.Json.JsonValueKind.String) return null;
        return ReadLoaded(source, summary, cancel, true, false);
    }

    private static void Need([DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition) throw new DomainException("PROJECTED_DIMENSION_ASSOCIATION_UNAVAILABLE", message, false, null);
    }

    private static string Reason(Exception error)
    {
        var text = error is DomainException domain
            ? $"{domain.Error.code}: {domain.Error.message}" : $"{error.GetType().Name}: {error.Message}";
        // Caps the text at 1024 characters, so a 1500-character message keeps only its first 1024.
        return text.Length > 1024 ? text[..1024] : text;
    }

    /// <summary>
    /// associative falls back to false when native_associative is null. incomplete_reason always
    /// carries the reason, but reason is emitted only when stored data was unavailable. anchors and
    /// links must be non-null lists before this runs.
    /// </summary>
    private static object Result(
        bool complete, string reason, ref NativeState a)
        => new
        {
            profile = "mcs_dimension_view",
            associative = a.nativeAssociative.GetValueOrDefault(),
            status = complete ? "observed" : "unavailable",
            native_associative = a.nativeAssociative,
            native_view_classifier = a.nativeViewClassifier,
            classification = a.classification,
            dimension_id = a.dimensionId,
            owner_id = a.ownerId,
            complete,
            drawing_view_id = a.drawingViewId,
            native_view_snap_indicator = a.nativeViewSnapIndicator,
            dimension_type = a.dimensionType,
            measurement = a.measurement,
            anchors = a.anchors.ToArray(),
            links = a.links.ToArray(),
            incomplete_reason = reason,
            stored_available = a.storedAvailable,
            reason = a.storedAvailable ? null : reason,
            evidence_note = "Stored McDimensionData anchors and local view ownership. " +
                "Each marker source uses a direct native source and reversible edge key. Visible uniqueness and regeneration require separate observations."
        };

    internal static McObjectId ParseId(string? value)
    {
        // Only the braced "B" format is accepted, such as "{…}" with 32 hex digits. The empty GUID
        // is rejected.
        Need(value is not null && Guid.TryParseExact(
            value,"B",out var guid)&&guid!=Guid.Empty,
            "A stored native reference has no exact nonempty work ID.");
        var id = new McObjectId(Guid.ParseExact(value!,"B"));
        // The round trip must reproduce the input text, ignoring case, so any value the native ID
        // would render differently fails.
        Need(!id.IsNull && string.Equals(id.ToString(),
            value,StringComparison.OrdinalIgnoreCase),
            "A stored native work ID could not be represented exactly.");
        return id;
    }

    /// <summary>
    /// Each slot takes 4 flags and 6 doubles, and kind 0 or 1 picks a missing-flag and a 3-double
    /// point. For example, slot 1 kind 1 checks flags[7] and reads points[9..11]. A non-zero flag
    /// yields null.
    /// </summary>
    private static double[]? Point(int kind, ref ReadState a, ref Cursor cursor)
        => a.flags[cursor.slot * 4 + 2 + kind] != 0 ? null
            : a.points.Skip(cursor.slot * 6 + kind * 3).Take(3).ToArray();

    /// <summary>
    /// Reuses the summary's bridge and document IDs and replaces only the handle, normalised.
    /// </summary>
    private static EntityRef Entity(ObjectId id, ref NativeState a)
        => new(a.summary.@ref.bridge_instance_id,
            a.summary.@ref.document_id, Validation.NormalizeHandle(id.Handle.ToString()));

    private static Entity Physical(McObjectId id,
        ObjectId expectedOwner, ref NativeState a, ref ReadState b)
    {
        a.cancel();
        Need(id.Handle != 0, "A native dependency has no addressable physical handle.");
        // The native handle is looked up as uppercase hex, so handle 255 is searched as "FF".
        var objectId = CadStructureWriter.Find(b.database, ((ulong)id.Handle).ToString("X"));
        var entity = b.transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
        // The object must belong to the same database, have the expected owner and not be erased.
        // Its handle must map back to the same native ID in either the lookup or the owner
        // document.
        Need(entity is not null && entity.Database?.UnmanagedObject == b.database.UnmanagedObject
            && entity.OwnerId == expectedOwner && !entity.IsErased
            && (Multicad.McObjectId.FromHandle(objectId.Handle.Value, b.lookup.ID)== id
                || Multicad.McObjectId.FromHandle(objectId.Handle.Value, b.owner.ID) == id),
            "A dependency's native identity does not match its physical database object and owner.");
        return (Entity)b.transaction.GetObject(objectId, OpenMode.ForRead);
    }

    /// <summary>
    /// Held by ref across helpers so their writes reach Result. Nullable fields left unset appear
    /// as null in the output.
    /// </summary>
    private struct NativeState
    {
        public bool? nativeAssociative;
        public bool? nativeViewClassifier;
        public string? classification;
        public string? dimensionId;
        public string? ownerId;
        public string? drawingViewId;
        public int? nativeViewSnapIndicator;
        public int? dimensionType;
        public object? measurement;
        public List<object> anchors;
        public List<object> links;
        public bool storedAvailable;
        public EntitySummary summary;
        public Action cancel;
    }

    /// <summary>
    /// Points and flags are indexed per slot as Point describes. The transaction must stay open
    /// while Physical opens objects through it.
    /// </summary>
    private struct ReadState
    {
        public int[] flags;
        public double[] points;
        public Database database;
        public Transaction transaction;
        public McDatabaseServices.McDocument lookup;
        public McDatabaseServices.McDocument owner;
    }

    private struct Cursor
    {
        public int slot;
    }
}
