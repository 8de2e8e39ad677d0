/*
 * Contracts that write requests implement: identity and fingerprint for every operation, document,
 * revision and units for writes, plus creation hooks for snapped geometry and dimensions.
 */
using System;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public interface IOperationArguments
{
    string Operation { get; }
    string BridgeId { get; }
    string OperationId { get; }
    string Fingerprint();
}

public interface IWriteArguments : IOperationArguments
{
    string DocumentId { get; }
    string ExpectedRevision { get; }
    string Units { get; }
}

public interface INativeSnappedCreation { EntitySpec Materialize(Func<PlanarPointInput, Point2> resolve); }

/// <summary>
/// Any entity implementing this passes the paper-space type filter in
/// WriteSpace.Check(CreateArguments).
/// </summary>
public interface IDimensionCreation { string DimensionStyle { get; } string TextOverride { get; } }
