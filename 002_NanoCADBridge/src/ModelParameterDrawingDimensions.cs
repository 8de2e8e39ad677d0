/*
 * Reads selected paper-space dimensions before and after a model-parameter edit and reports how
 * each one's stored anchors compare. Before runs inside the caller's transaction. It checks that
 * every requested dimension refers to one of the affected bodies and returns one snapshot per
 * handle in request order. After opens its own transaction and reads each dimension again. It
 * returns one observation per snapshot in the same order, turning failed reads into unavailable
 * observations.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class ModelParameterDrawingDimensions
{
    /// <summary>
    /// Cancellation is checked first. The dimension must be aligned, rotated, radial or diametric,
    /// and owned by a layout block rather than by model space. Its owner's normalized handle
    /// becomes the layout handle.
    /// </summary>
    private static ModelParameterDimensionBinding.Snapshot Read(
        string handle,
        ModelParameterArguments args,
        DocumentState state,
        Transaction tx,
        Action cancel)
    {
        cancel();
        var database = state.Document.Database;
        var model = ((BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var target = CadStructureWriter.Find(database, handle);
        if (tx.GetObject(target, OpenMode.ForRead) is not Dimension dimension
            || dimension is not (AlignedDimension or RotatedDimension or RadialDimension or DiametricDimension)
            || dimension.OwnerId == model
            || tx.GetObject(dimension.OwnerId, OpenMode.ForRead) is not BlockTableRecord { IsLayout: true })
        {
            throw ModelParameterDimensionBinding.Unavailable(
                handle, "A paper-space linear, radial or diametric dimension is required.");
        }

        var summary = EntityAdapter.Summary(dimension, model, args.BridgeId, state.Id, true);
        // A null result from the native reader means the dimension has no local projected
        // association.
        if (CadProjectedDimensionAssociationReader.ReadLoaded(dimension, summary, cancel,
                validateOnly: false, includeDependents: false) is not { } raw)
            throw ModelParameterDimensionBinding.Unavailable(
                handle, "No local native projected dimension is available.");
        return ModelParameterDimensionBinding.Read(
            handle,
            Validation.NormalizeHandle(dimension.OwnerId.Handle.ToString()),
            Wire.Element(raw));
    }

    internal static ModelParameterDimensionBinding.Snapshot[]? Before(
        ModelParameterArguments args,
        DocumentState state,
        Transaction tx,
        IEnumerable<string> affectedBodies,
        Action cancel)
    {
        // A null handle list means no observation was requested, and After then also returns null.
        if (args.ObserveDimensionHandles is null) return null;
        // Body ids are matched without regard to case.
        var bodies = affectedBodies.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var snapshots = new List<ModelParameterDimensionBinding.Snapshot>();
        var capacity = new SerializedCapacity357(237568L, cancel);
        foreach (var handle in args.ObserveDimensionHandles)
        {
            var snapshot = Read(handle, args, state, tx, cancel);
            if (!bodies.Contains(snapshot.BodyId))
            {
                throw new DomainException(
                    "OUT_OF_SCOPE",
                    $"Dimension {handle} does not refer to a single affected model body.");
            }

            // The snapshot's comparison with itself is the observation it would yield if nothing
            // changed, and that is what is added to capacity.
            capacity.Add(snapshot.Compare(snapshot));
            snapshots.Add(snapshot);
        }
        return snapshots.ToArray();
    }

    internal static ParameterDimensionObservation[]? After(
        ModelParameterDimensionBinding.Snapshot[]? before,
        ModelParameterArguments args,
        DocumentState state,
        Action cancel)
    {
        if (before is null) return null;
        var observations = new List<ParameterDimensionObservation>(before.Length);
        // This code is used only for snapshots that the loop never reached.
        var unavailableCode = "OBSERVATION_UNAVAILABLE";
        try
        {
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            foreach (var expected in before)
            {
                cancel();
                // A domain or native failure on one dimension is recorded for that dimension
                // alone, and the loop goes on; a cancellation escapes to the outer catch.
                try
                {
                    observations.Add(expected.Compare(Read(expected.DimensionHandle, args, state, tx, cancel)));
                }
                catch (Exception exception) when (exception is DomainException or Teigha.Runtime.Exception)
                {
                    observations.Add(expected.Compare(
                        null,
                        exception is DomainException domain ? domain.Error.code : "NATIVE_READ_FAILED"));
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or Teigha.Runtime.Exception)
        {
            // Cancellation or a native failure outside the per-dimension catch, such as when
            // starting the transaction, stops the loop.
            unavailableCode = exception is OperationCanceledException ? "CANCELLED" : "NATIVE_READ_FAILED";
        }

        // Pads the list so its length always equals before's length; after a full pass nothing is
        // skipped.
        foreach (var expected in before.Skip(observations.Count))
            observations.Add(expected.Compare(null, unavailableCode));
        return observations.ToArray();
    }
}
