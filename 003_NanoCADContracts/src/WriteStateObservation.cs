/*
 * Pairs a write status and read context with observations and an optional reason.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record WriteStateObservation(string status, ReadContext context, object? observations, string? reason = null);
