/*
 * Performs whole-body wall (shell) and offset edits on a solid in place, then proves that only its
 * geometry changed. Preserved captures an identity snapshot before each edit: handle, owner,
 * layer, display properties, history flags, reactor ids and XData. Verify compares that snapshot
 * with a fresh one taken after the edit, then calls Measure for native volume, world bounds and
 * BRep validity. ShellChange and OffsetChange only build report records from measurements that
 * have already been taken.
 */
using NanoCAD.Contracts;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class CadSolidStockEditor353
{
    /// <summary>
    /// Throws when the native BRep check reports the body invalid. If the modeler does not
    /// implement the check, validity stays null and the result carries an explanatory note instead.
    /// </summary>
    internal static SolidStockGeometry353 Measure(Solid3d body, Action cancel)
    {
        CadSolidEditor.CheckGeometry(body, cancel);
        var extents = body.GeometricExtents;
        cancel();
        using var brep = new Teigha.BoundaryRepresentation.Brep(body);
        bool? nativeValid = null;
        try
        {
            nativeValid = brep.CheckEntity();
        }
        catch (Teigha.Runtime.Exception exception) when (exception.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet")
        {
        }
        cancel();
        if (nativeValid is false)
        {
            throw new DomainException("INVALID_GEOMETRY",
                                      "Native BRep validation reports an invalid direct wall/stock result.");
        }
        return new SolidStockGeometry353(
            body.MassProperties.Volume,
            new SolidStockBounds353([extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z],
                                    [extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z]),
            nativeValid,
            nativeValid.HasValue ? null : "Native BRep validation is not implemented for this modeler; finite nonempty geometry and root preservation are observed.");
    }

    internal static JsonElement RootState(Solid3d body, Action cancel) =>
        Preserved(body, cancel);

    private static JsonElement Preserved(Solid3d body, Action cancel)
    {
        cancel();
        using var reactors = body.GetPersistentReactorIds();
        using var buffer = body.XData;
        // Reactor ids are later sorted ordinally, so the snapshot does not depend on enumeration
        // order.
        var ids = new List<string>();
        foreach (var id in reactors)
        {
            cancel();
            ids.Add(id.ToString());
        }
        var state = new List<object>();
        var inventory = new ModelInventoryBudget(cancel);
        if (buffer != null)
        {
            foreach (var value in buffer.AsArray())
            {
                cancel();
                var item = new { code = value.TypeCode, value = NativeOwnedMetadata.Value(value.Value) };
                inventory.Add(item);
                state.Add(item);
            }
        }
        var result = Wire.Element(new
        {
            kind = body.GetType().FullName,
            handle = body.ObjectId.ToString(),
            owner = body.OwnerId.ToString(),
            layer = body.LayerId.ToString(),
            linetype = body.LinetypeId.ToString(),
            material = body.MaterialId.ToString(),
            properties = EntityAdapter.StoredProperties(body),
            record_history = body.RecordHistory,
            show_history = body.ShowHistory,
            has_fields = body.HasFields,
            extension_dictionary = body.ExtensionDictionary.ToString(),
            persistent_reactors = ids.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            xdata = state
        });
        inventory.Add(result);
        return result;
    }

    private static SolidStockGeometry353 Verify(JsonElement before, Solid3d body, Action cancel)
    {
        CadSolidEditor.CheckGeometry(body, cancel);
        // Any difference between the two identity snapshots aborts with OBJECT_IDENTITY_MISMATCH
        // before measuring.
        if (!ModelParameterSnapshot.Equivalent(before, Preserved(body, cancel)))
        {
            throw new DomainException(
                "OBJECT_IDENTITY_MISMATCH",
                "Native wall/stock editing changed the body root identity, display, XData or dependency identities.");
        }
        return Measure(body, cancel);
    }

    internal static SolidStockGeometry353 Shell(
        SolidFinishingCopySpec spec,
        Solid3d body,
        SubentityId[] removed,
        Action cancel)
    {
        var before = Preserved(body, cancel);
        cancel();
        var offset = SolidShellSide353.NativeOffset(spec.ShellSide, spec.Size);
        // When faces are listed, the native shell opens the body at those faces.
        if (removed.Length != 0)
        {
            body.ShellBody(removed, offset);
        }
        else
        {
            // Without removed faces, a closed wall is built as a difference. For a negative
            // offset, the detached clone shrinks and is subtracted from the original. Otherwise
            // the original grows and the unchanged clone is subtracted, leaving a wall |offset|
            // thick.
            using var clone = (Solid3d)body.Clone();
            // A clone that has a database id is not detached, so the edit is refused.
            if (!clone.ObjectId.IsNull)
            {
                throw new DomainException("OBJECT_IDENTITY_MISMATCH",
                                          "Closed-shell offset requires an independent detached clone of the original solid.");
            }
            cancel();
            if (offset < 0)
            {
                clone.OffsetBody(offset);
                cancel();
                CadSolidEditor.CheckGeometry(clone, cancel);
            }
            else
            {
                body.OffsetBody(offset);
                cancel();
                CadSolidEditor.CheckGeometry(body, cancel);
            }
            body.BooleanOperation(BooleanOperationType.BoolSubtract, clone);
            cancel();
        }
        return Verify(before, body, cancel);
    }

    internal static (SolidStockGeometry353 Before, SolidStockGeometry353 After) Offset(
        SolidOffsetEdit353 spec,
        Solid3d body,
        EntityRef reference,
        Action cancel,
        Solid3d? residentSource = null)
    {
        var capture = SolidTopologyReader.Capture(
            body, reference, System.Threading.CancellationToken.None,
            cancel, pickRequired: false, verifyLinearTransferLedger: false,
            residentSource: residentSource);
        var topology = Wire.Element(capture);
        // The caller's topology token must match the body's current capture, so the offset is
        // never applied to topology that changed after it was read.
        if (topology.GetProperty("snapshot_token").GetString()
            != spec.TopologyToken)
        {
            throw new DomainException("STALE_TOPOLOGY",
                                      "Reacquire the direct body's current topology before its whole-body offset.");
        }
        // Geometry is measured and identity is snapshotted before the offset, so the result pairs
        // old and new measurements.
        var before = Measure(body, cancel);
        var preserved = Preserved(body, cancel);
        cancel();
        body.OffsetBody(spec.Distance);
        var after = Verify(preserved, body, cancel);
        return (before, after);
    }

    /// <summary>
    /// The subentity count chooses the closed-shell or opening-face labels, matching the branch
    /// that Shell takes.
    /// </summary>
    internal static SolidStockChange353 ShellChange(
        int index,
        SolidFinishingEditSpec spec,
        EntityRef source,
        SolidStockGeometry353 before,
        SolidStockGeometry353 after) =>
        new(index, spec.Kind, source,
            spec.Subentities.Length == 0 ? "closed_shell" : "removed_opening_faces",
            spec.ShellSide,
            SolidShellSide353.NativeOffset(spec.ShellSide, spec.Size),
            spec.Subentities, before, after,
            "actual whole-body WCS bounds and native volume; no general wall-thickness or clearance measurement",
            spec.Subentities.Length == 0 ? "native_offset_difference" : "native_shell_body");

    /// <summary>
    /// Positive distances are labelled outward; zero and negative distances are labelled inward.
    /// </summary>
    internal static SolidStockChange353 OffsetChange(
        int index,
        SolidOffsetEdit353 spec,
        EntityRef source,
        SolidStockGeometry353 before,
        SolidStockGeometry353 after) =>
        new(index, spec.Operation, source, "whole_body_offset",
            spec.Distance > 0 ? "outward" : "inward", spec.Distance,
            Array.Empty<string>(), before, after,
            "actual whole-body WCS bounds and native volume; no general wall-thickness or clearance measurement",
            "native_offset_body");
}
