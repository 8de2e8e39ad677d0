/*
 * Carries a structured DomainError inside a thrown exception, so a catcher can read its code,
 * message, retry flag and details.
 */
namespace NanoCAD.Contracts;

/// <summary>Exception carrying a structured error response.</summary>
public sealed class DomainException : Exception
{
    public DomainError Error { get; }

    public DomainException(string code, string message, bool retryable = false, object? details = null)
        : base(message)
    {
        // The same message feeds both Exception.Message and the error.
        Error = new DomainError(code, message, retryable, details);
    }
}
