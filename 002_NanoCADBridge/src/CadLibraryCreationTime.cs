/*
 * Reads the creation time of a newly added block reference through the MultiCAD wrapper and
 * accepts it only after matching it against the platform's own object, owner and document. Read
 * checks the active document, the local definition owner and the registered "mc3dCrTime"
 * application. It then maps the platform ObjectId to an McObjectId and compares the target, host
 * document, top document and model space across both ID systems. CreationTime is read twice with
 * an identity check in between, and the two values must be equal and nonzero. All wrappers are
 * then released, and metadata and drawing revision must be unchanged; any failure becomes a
 * NATIVE_BLOCK_LIBRARY_MISMATCH diagnostic recording the phase reached and the values gathered.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using NanoCADBridge;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Multicad;
using Multicad.AplicationServices;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Exceptions = Teigha.Runtime.Exception;
using ObjectId = Teigha.DatabaseServices.ObjectId;
using Transaction = Teigha.DatabaseServices.Transaction;

namespace NanoCADBridge;

internal static class CadLibraryCreationTime
{
    /// <summary>
    /// Stored in every returned receipt to describe which checks backed the creation-time value.
    /// </summary>
    internal const string Corroboration =
        "IMcBlockRef.CreationTime; exact native object/owner/current-document round-trips; " +
        "target/owner/RegApp metadata and revision unchanged across two reads";

    /// <summary>
    /// Error code for every failure raised here, including the wrapping exception built in Read's
    /// catch block.
    /// </summary>
    private const string Mismatch = "NATIVE_BLOCK_LIBRARY_MISMATCH";

    /// <summary>
    /// Throws a mismatch DomainException carrying the message when value is false; the attribute
    /// lets the compiler treat value as true after the call, so later null checks narrow.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool value, string message)
    {
        if (!value)
            throw new DomainException(Mismatch, message, false, null);
    }

    /// <summary>
    /// Normalized handle text, used both in the returned entity references and in failure
    /// diagnostics.
    /// </summary>
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// An ID counts as live only when it is non-null and valid, and is neither erased nor
    /// effectively erased.
    /// </summary>
    private static bool Live(ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

    /// <summary>
    /// Formats the signed value as its 64-bit two's-complement pattern in 16 uppercase hex digits,
    /// so -1 becomes FFFFFFFFFFFFFFFF.
    /// </summary>
    private static string Hex(long value) =>
        ((ulong)value).ToString("X16", CultureInfo.InvariantCulture);

    /// <summary>
    /// before is the target's metadata snapshot taken before this call and must contain an "xdata"
    /// property; metadata produces comparable snapshots for any DBObject; cancel runs before every
    /// identity check.
    /// </summary>
    internal static Observation? Read(
        string bridge, string document, string sourceHandle,
        JsonElement sourceXdata, BlockReference target, JsonElement before,
        DocumentState state, Transaction transaction, System.Action cancel,
        System.Func<DBObject, JsonElement> metadata)
    {
        // These are declared outside the try so the catch can report whatever had been learned
        // before the failure; phase names the step that was running.
        string targetText = Id(target.ObjectId);
        string ownerText = Id(target.OwnerId);
        string? regAppText = null;
        string? targetHex = null;
        string? documentHex = null;
        string? topHex = null;
        long? beforeStamp = null;
        long? afterStamp = null;
        string phase = "context";
        object? identity = null;
        // Every MultiCAD wrapper obtained is collected here so it can be disposed on both the
        // success and the failure path.
        var wrappers = new List<McObject>();
        string[] cleanup = [];
        var database = state.Document.Database;
        var targetId = target.ObjectId;
        var ownerId = target.OwnerId;

        // Registers a wrapper for later disposal and returns it unchanged, which lets registration
        // sit inline inside expressions.
        T W<T>(T value) where T : McObject
        {
            wrappers.Add(value);
            return value;
        }

        EntityRef Ref(ObjectId id) => new EntityRef(bridge, document, Id(id));

        // Calls cancel first, then requires that the document is still the active MDI document,
        // the target still belongs to the same unmanaged database, is live, keeps its ID and
        // owner, and is exactly BlockReference rather than a subtype.
        void EnsureExact()
        {
            cancel();
            Need(ReferenceEquals(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument, state.Document)
                && target.Database?.UnmanagedObject == database.UnmanagedObject
                && Live(targetId) && target.ObjectId == targetId && target.OwnerId == ownerId
                && target.GetType() == typeof(BlockReference),
                "Creation-time corroboration lost its exact active local native block-reference identity.");
        }

        try
        {
            phase = "creation_time_layout";
            // Checks the layout of the added xdata against the earlier snapshot before any native
            // access, so a layout failure reports phase creation_time_layout.
            LibraryBlockCreationTime.ParseAdded(sourceXdata, before.GetProperty("xdata"));
            phase = "context";
            EnsureExact();
            // The owner must open as a BlockTableRecord; that makes the cast on the next line
            // safe.
            Need(Live(ownerId) && transaction.GetObject(ownerId, OpenMode.ForRead) is BlockTableRecord,
                "The new block-reference creation-time field has no actual local definition owner.");
            var owner = (BlockTableRecord)transaction.GetObject(ownerId, OpenMode.ForRead);
            // Rejects owners that are layouts or come from an external reference, as well as
            // owners from another database.
            Need(owner.Database?.UnmanagedObject == database.UnmanagedObject
                && !owner.IsLayout && !owner.IsFromExternalReference,
                "Creation-time corroboration requires the actual local static definition owner.");
            var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
            Need(regApps.Has("mc3dCrTime"), "The native creation-time application is not actually registered.");
            var regAppId = regApps["mc3dCrTime"];
            Need(Live(regAppId), "The native creation-time application ID is unavailable.");
            var regApp = transaction.GetObject(regAppId, OpenMode.ForRead) as RegAppTableRecord;
            Need(regApp != null && regApp.GetType() == typeof(RegAppTableRecord)
                && regApp.ObjectId == regAppId && regApp.OwnerId == database.RegAppTableId
                && regApp.Database?.UnmanagedObject == database.UnmanagedObject
                && regApp.Name == "mc3dCrTime",
                "The creation-time application has a different native registration, type or owner.");
            regAppText = Id(regAppId);
            // Owner and RegApp metadata plus the revision are snapshotted here and compared again
            // after the native read to prove it had no side effects.
            var ownerMetadata = metadata(owner);
            var regAppMetadata = metadata(regApp);
            var revision = state.Revision;

            phase = "native_identity";
            // The wrapper ID must convert back to the same old-style pointer; otherwise the
            // McObjectId could name a different object.
            var objectIdPointer = targetId.OldIdPtr;
            McObjectId wrapperId = McObjectId.FromOldIdPtr(objectIdPointer);
            Need(!wrapperId.IsNull && wrapperId.ToOldIdPtr() == objectIdPointer,
                "The native block-reference ID did not round-trip to the exact platform ObjectId.");
            var targetRef = W(wrapperId.GetObjectOfType<McBlockRef>()
                ?? throw new DomainException(Mismatch,
                    "The exact native IMcBlockRef wrapper is unavailable.", false, null));
            // Both the entity interface and its document are registered, because each is a
            // separate wrapper needing disposal.
            McDocument targetDocument = W(W(targetRef.DbEntity
                ?? throw new DomainException(Mismatch,
                    "The native block-reference entity interface is unavailable.", false, null)).Document
                ?? throw new DomainException(Mismatch,
                    "The native containing definition document is unavailable.", false, null));
            McDocument activeTop = W(W(McDocument.ActiveDocument
                ?? throw new DomainException(Mismatch,
                    "The actual current MultiCAD document is unavailable.", false, null)).TopDoc
                ?? throw new DomainException(Mismatch,
                    "The current MultiCAD top document is unavailable.", false, null));
            McDocument targetTop = W(targetDocument.TopDoc
                ?? throw new DomainException(Mismatch,
                    "The native owner top document is unavailable.", false, null));
            // Model space ID taken from the platform block table, to compare with the ModelSpaceId
            // the MultiCAD top document reports.
            var activeSpaceId = ((BlockTable)transaction.GetObject(
                database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            // Hex forms are captured before the comparisons so the diagnostic carries them even
            // when a comparison fails.
            targetHex = wrapperId.ToString();
            documentHex = targetDocument.ID.ToString();
            topHex = activeTop.ID.ToString();
            bool sameTarget = targetRef.ID == wrapperId;
            bool sameTargetOldId = targetRef.ID.ToOldIdPtr() == objectIdPointer;
            bool sameHostDoc = targetDocument.ID == wrapperId.IdHostDoc;
            // The MultiCAD document containing the reference must map to the same pointer as the
            // platform owner record.
            bool sameHostDocOldId = targetDocument.ID.ToOldIdPtr() == ownerId.OldIdPtr;
            bool sameTopDoc = targetTop.ID == activeTop.ID && wrapperId.IdHostTopDoc == activeTop.ID;
            bool sameModelSpace = activeTop.ModelSpaceId.ToOldIdPtr() == activeSpaceId.OldIdPtr;
            // Kept for the diagnostic so it shows which of the six comparisons failed.
            identity = new
            {
                target = sameTarget,
                targetOldId = sameTargetOldId,
                hostDoc = sameHostDoc,
                hostDocOldId = sameHostDocOldId,
                topDoc = sameTopDoc,
                modelSpace = sameModelSpace,
            };
            Need(sameTarget && sameTargetOldId && sameHostDoc
                && sameHostDocOldId && sameTopDoc && sameModelSpace,
                "The native block-reference, physical BTR owner or current drawing top-document " +
                "correspondence differs.");
            phase = "native_creation_time_read";
            // Reading twice around EnsureExact catches a getter that is unavailable or drifting;
            // for example, reads of 0 and 0 fail, and so do reads of 5 and 6.
            beforeStamp = targetRef.CreationTime;
            EnsureExact();
            afterStamp = targetRef.CreationTime;
            Need(beforeStamp is { } stable && stable != 0 && stable == afterStamp,
                "The actual native block-reference creation-time getter is unavailable or unstable.");
            // The native value is checked against both xdata snapshots by ReadAdded; its result
            // supplies the stamp and raw records of the receipt.
            var stamp = LibraryBlockCreationTime.ReadAdded(
                sourceXdata, before.GetProperty("xdata"), beforeStamp.Value);
            // The same correspondences are checked again after the read, since the getter itself
            // could have disturbed them.
            Need(targetRef.ID == wrapperId && targetRef.ID.ToOldIdPtr() == objectIdPointer
                && targetDocument.ID.ToOldIdPtr() == ownerId.OldIdPtr
                && wrapperId.IdHostTopDoc == activeTop.ID,
                "Native creation-time reading changed an actual object/document correspondence.");
            var activeAfter = W(W(McDocument.ActiveDocument
                ?? throw new DomainException(Mismatch,
                    "The current native document disappeared after the creation-time read.", false, null))
                .TopDoc ?? throw new DomainException(Mismatch,
                    "The current native top document disappeared after the creation-time read.", false, null));
            Need(activeAfter.ID == activeTop.ID && activeAfter.ModelSpaceId.ToOldIdPtr() == activeSpaceId.OldIdPtr,
                "Native creation-time reading changed the actual current drawing correspondence.");
            phase = "read_side_effects";
            // On success the wrappers are released before the final checks, and any release error
            // fails the read.
            cleanup = Dispose(wrappers);
            Need(cleanup.Length == 0, "A native creation-time interface wrapper did not release normally.");
            EnsureExact();
            // The target is compared with the caller's original snapshot, while owner and RegApp
            // are compared with the snapshots taken above.
            Need(state.Revision == revision
                && NativeMetadataEquality.Same(before, metadata(target))
                && NativeMetadataEquality.Same(ownerMetadata, metadata(owner))
                && NativeMetadataEquality.Same(regAppMetadata, metadata(regApp)),
                "Native creation-time corroboration changed observed target/owner/RegApp metadata or the drawing revision.");
            return new Observation(stamp, new BlockLibraryNativeCreationTime(
                sourceHandle, Ref(targetId), Ref(ownerId), Ref(regAppId),
                Hex(beforeStamp.Value), stamp.raw_records, true, Corroboration));
        }
        catch (System.Exception exception)
        {
            // Dispose clears the list, so wrappers already released on the success path are not
            // released twice; earlier cleanup errors are kept and new ones appended.
            cleanup = [.. cleanup, .. Dispose(wrappers)];
            // Every exception, including mismatches from Need, is rewrapped; the inner error
            // survives only as validationError and exceptionType.
            throw new DomainException(Mismatch,
                "The added native block-reference creation-time field could not be independently corroborated.",
                false, new
                {
                    generation = sourceHandle,
                    targetHandle = targetText,
                    ownerHandle = ownerText,
                    regAppHandle = regAppText,
                    phase,
                    native = targetHex,
                    nativeDocument = documentHex,
                    nativeTopDocument = topHex,
                    identity,
                    beforeCreationTime = beforeStamp.HasValue ? Hex(beforeStamp.Value) : null,
                    afterCreationTime = afterStamp.HasValue ? Hex(afterStamp.Value) : null,
                    observedXdata = LibraryBlockMetadataComparison.FirstDifference(
                        JsonSerializer.SerializeToElement<object?>(null, Wire.Json), before.GetProperty("xdata"))?.actual,
                    validationError = (exception as DomainException)?.Error,
                    exceptionType = exception.GetType().FullName,
                    cleanupErrors = cleanup,
                });
        }
    }

    /// <summary>
    /// Deduplicates by reference and empties the list before disposing. Each release failure is
    /// recorded as "Type: message", so an empty array means every wrapper released normally.
    /// </summary>
    private static string[] Dispose(List<McObject> objects)
    {
        var distinct = objects.Distinct<McObject>(ReferenceEqualityComparer.Instance).ToArray();
        objects.Clear();
        var errors = new List<string>();
        foreach (var disposable in distinct)
        {
            try { disposable.Dispose(); }
            // Cleanup failures attach to the validation diagnostic instead of
            // replacing it.
            catch (System.Exception exception) { errors.Add(exception.GetType().FullName + ": " + exception.Message); }
        }
        return [.. errors];
    }

    /// <summary>
    /// Stamp is excluded from JSON, so a serialized Observation carries only the Receipt.
    /// </summary>
    internal sealed record Observation(
        LibraryBlockCreationStamp Stamp, BlockLibraryNativeCreationTime Receipt)
    {
        [JsonIgnore]
        public LibraryBlockCreationStamp Stamp { get; init; } = Stamp;
    }
}
