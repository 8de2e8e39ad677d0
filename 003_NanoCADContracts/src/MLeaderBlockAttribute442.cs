/*
 * Pairs an attribute definition handle with a value and an optional ExpectedValue that defaults to
 * null.
 */
namespace NanoCAD.Contracts;

public sealed record MLeaderBlockAttribute442(
    string AttributeDefinitionHandle, string Value, string? ExpectedValue = null);
