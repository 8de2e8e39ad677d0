/*
 * Records the raw native transparency of a 3D body's solid representation, then later restores it
 * and checks it through a native library that is reached by drawing path and entity handle.
 * Capture builds a Witness that holds the body, its owner document, the full drawing path and the
 * raw value. Preserve and Verify re-resolve the representation from that witness before each read.
 * Resolve refuses any body, document or representation that no longer matches the witness.
 * Preserve also compares all other stored appearance and owner properties before and after the
 * native write. Native status codes other than zero become DomainExceptions.
 */
using Multicad; using Multicad.CustomEntityData; using Multicad.DatabaseServices; using Multicad.Geometry; using Multicad.Mc3D;
using Teigha.DatabaseServices; using Teigha.Geometry; using Teigha.Runtime;
using System.Runtime.InteropServices;
using DomainException = NanoCAD.Contracts.DomainException;
namespace NanoCADBridge;

internal static partial class NativeBodyTransparency445 {
    /// <summary>
    /// Sync and loaded guard the native library binding, which is created once through Load.
    /// </summary>
    private static readonly object Sync = new();
    private static Api? loaded;

    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    private static DomainException Unavailable(string message) => new("CAPABILITY_UNAVAILABLE", message);
    /// <summary>
    /// A status of zero is success. Any other value is reported in hex, for example -1 as
    /// 0xFFFFFFFF, along with the phase, the ids and the handle.
    /// </summary>
    private static void Status(int status, string phase, Witness witness, ulong handle) { if (status != 0) throw new DomainException("MODEL_APPEARANCE_UNAVAILABLE", "The exact native body-transparency observation or preservation failed.", false, new { phase, status = $"0x{(uint)status:X8}", bodyId = witness.BodyId.ToString(), ownerId = witness.OwnerId.ToString(), handle = handle.ToString("X") }); }
    private static uint Read(Witness witness, ulong handle) { Status(Load().Read(witness.DrawingPath, handle, out var raw), "read_body_transparency", witness, handle); return raw; }

    private static (Mc3dSolid Body, ObjectId Representation, ulong Handle) Resolve(Witness witness, DocumentState state, Transaction tx, Action cancel) {
        cancel(); var body = witness.BodyId.GetObjectOfType<Mc3dSolid>(); Need(body is not null && body.ID == witness.BodyId && body.DbEntity.Document?.ID == witness.OwnerId, "OBJECT_IDENTITY_MISMATCH", "Transparency preservation requires the exact retained body and native owner.");
        Need(state.Document.IsNamedDrawing && string.Equals(Path.GetFullPath(state.Document.Name), witness.DrawingPath, StringComparison.OrdinalIgnoreCase), "DOCUMENT_CONTEXT_MISMATCH", "The original body-transparency witness belongs to another named drawing.");
        // The object returned for the representation must be exactly Solid3d, not a subclass, and
        // owned by the block that ModelFeatureReorderState345.Model returns.
        var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel); Need(tx.GetObject(representation, OpenMode.ForRead) is Solid3d && tx.GetObject(representation, OpenMode.ForRead).GetType() == typeof(Solid3d) && tx.GetObject(representation, OpenMode.ForRead).OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx), "OBJECT_IDENTITY_MISMATCH", "The current transparency target is not the exact top-level native solid representation.");
        // A zero handle is rejected, because the native calls address the entity only by path and
        // handle.
        var handle = (ulong)representation.Handle.Value; Need(handle != 0, "OBJECT_IDENTITY_MISMATCH", "The current native body representation has no real handle."); return (body, representation, handle);
    }
    /// <summary>
    /// Transparency is removed before comparing, so a restore that writes only transparency
    /// compares as unchanged. Owner block, layer and linetype handles are added, so a change in any
    /// of them is detected.
    /// </summary>
    private static System.Text.Json.JsonElement UnselectedProperties(Solid3d entity) { var node = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(EntityAdapter.StoredProperties(entity), NanoCAD.Contracts.Wire.Json))!.AsObject(); node.Remove("transparency"); return NanoCAD.Contracts.Wire.Element(new { ownerBlockId = entity.OwnerId.Handle.ToString(), layerId = entity.LayerId.Handle.ToString(), linetypeId = entity.LinetypeId.Handle.ToString(), appearance = node }); }
    private sealed record Api(nint Library, ReadNative Read, RestoreNative Restore);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AbiVersion();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int ReadNative([MarshalAs(UnmanagedType.LPWStr)] string path, ulong handle, out uint raw);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int RestoreNative([MarshalAs(UnmanagedType.LPWStr)] string path, ulong handle, uint raw);
    internal sealed record Witness(McObjectId BodyId, McObjectId OwnerId, string DrawingPath, ulong OriginalHandle, uint Raw);

    internal static Witness Capture(Mc3dSolid body, DocumentState state, Transaction tx, Action cancel) {
        Need(body.DbEntity.Document is not null && !body.DbEntity.Document.ID.IsNull && state.Document.IsNamedDrawing, "DOCUMENT_CONTEXT_MISMATCH", "Raw body transparency requires its actual named native owner.");
        // The witness is first built with a zero handle and zero raw value, only so Resolve can
        // check identity. The real values are filled in afterward.
        var witness = new Witness(body.ID, body.DbEntity.Document!.ID, Path.GetFullPath(state.Document.Name), 0, 0); var target = Resolve(witness, state, tx, cancel);
        return witness with { OriginalHandle = target.Handle, Raw = Read(witness, target.Handle) };
    }
    internal static void Preserve(Witness witness, DocumentState state, Action cancel) {
        Teigha.DatabaseServices.ObjectId representation; ulong handle; System.Text.Json.JsonElement before;
        // The baseline properties are read in a transaction that closes before the native library
        // touches the drawing.
        using (var tx = state.Document.Database.TransactionManager.StartTransaction()) { var target = Resolve(witness, state, tx, cancel); representation = target.Representation; handle = target.Handle; before = UnselectedProperties((Solid3d)tx.GetObject(representation, OpenMode.ForRead)); }
        // The raw value is rewritten only when it differs, so a body that already holds its value
        // gets no native write.
        cancel(); if (Read(witness, handle) != witness.Raw) Status(Load().Restore(witness.DrawingPath, handle, witness.Raw), "restore_body_transparency_without_subentities", witness, handle);
        Need(Read(witness, handle) == witness.Raw, "MODEL_APPEARANCE_CHANGED", "The body did not retain its original raw native transparency.");
        // A new transaction makes sure the checks see the state after the native write, not the
        // earlier snapshot.
        using var afterTx = state.Document.Database.TransactionManager.StartTransaction(); var after = Resolve(witness, state, afterTx, cancel);
        // Preservation must leave the same representation id and handle. A replaced solid with
        // equal transparency is still refused.
        Need(after.Representation == representation && after.Handle == handle, "OBJECT_IDENTITY_MISMATCH", "Body-transparency preservation changed its actual representation identity.");
        Need(ModelParameterSnapshot.Equivalent(before, UnselectedProperties((Solid3d)afterTx.GetObject(representation, OpenMode.ForRead))), "MODEL_APPEARANCE_CHANGED", "Body-transparency preservation changed another retained appearance or owner property.");
    }
    internal static void Verify(Witness witness, DocumentState state, Action cancel) {
        using var tx = state.Document.Database.TransactionManager.StartTransaction(); var target = Resolve(witness, state, tx, cancel);
        // Checks only the raw value against the witness. Nothing is restored here.
        Need(Read(witness, target.Handle) == witness.Raw, "MODEL_APPEARANCE_CHANGED", "The completed native editor update did not retain the original raw body transparency.");
    }
}
