using System.Collections;

namespace NanoCAD.Contracts;

/// <summary>Advances an owned enumerator once and disposes it synchronously.</summary>
public static class DimensionMetadataEnumeration
{
    /// <summary>Runs the check before and after advancing the enumerator. Disposes the enumerator before returning or rethrowing; no cleanup runs on a background thread.</summary>
    public static bool HasAny(IEnumerator enumerator, Action check)
    {
        try
        {
            check();
            bool hasNext = enumerator.MoveNext();
            // Repeated after advancing, so a condition that changed during MoveNext still throws;
            // the finally disposes the enumerator either way.
            check();
            return hasNext;
        }
        finally { (enumerator as IDisposable)?.Dispose(); }
    }
}
