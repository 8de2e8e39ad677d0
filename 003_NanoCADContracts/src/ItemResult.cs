/*
 * Per-handle outcome record: a success flag plus an optional entity or error, with no check on
 * which one is set.
 */
namespace NanoCAD.Contracts
{
    public sealed record ItemResult(string handle, bool success, EntityDetail? entity, DomainError? error);
}
