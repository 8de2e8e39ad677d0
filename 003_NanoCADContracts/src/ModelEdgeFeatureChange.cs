/*
 * Immutable positional record describing one edge feature applied to a body: which edges, its
 * size, and the body volume before and after.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelEdgeFeatureChange(
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string variable_id,
    string kind,
    string[] edge_ids,
    double size,
    double volume_before,
    double volume_after,
    bool source_representation_replaced);
