namespace NanoCADBridge;

/// <summary>Ownership token for one queued AutoLISP action; only a running match may mutate state.</summary>
internal sealed class NativeCommandAttempt409<TJob, TDocument> where TJob : class where TDocument : class
{
    internal string Token { get; } = "NCMCP" + System.Guid.NewGuid().ToString("N");
    internal TJob Job { get; }
    internal TDocument Document { get; }
    internal bool Entered { get; private set; }
    internal bool WriteStarted { get; private set; }
    internal NativeCommandAttempt409(TJob job, TDocument document) { Job = job; Document = document; }

    /// <summary>Starts a write under the same job and document as the enqueued attempt, exactly once.</summary>
    internal bool TryEnter(string token, TJob currentJob, TDocument document, System.Func<bool> tryStart)
    {
        // Rejects a second entry, a foreign token, or a job or document replaced since enqueue;
        // ordinal comparison makes the token match exact.
        if (Entered || !string.Equals(Token, token, System.StringComparison.Ordinal) ||
            !ReferenceEquals(Job, currentJob) || !ReferenceEquals(Document, document)) return false;
        // Entered is set before tryStart runs, so even a throwing or false start cannot be entered
        // again.
        Entered = true;
        WriteStarted = tryStart();
        return true;
    }

    /// <summary>A retired attempt cannot commit even if nanoCAD resumes its suspended AutoLISP callback.</summary>
    internal bool CanComplete(NativeCommandAttempt409<TJob, TDocument> current,
        NativeCommandAttempt409<TJob, TDocument> entered, TJob currentJob, TDocument document) => Entered &&
        ReferenceEquals(this, current) && ReferenceEquals(this, entered) &&
        ReferenceEquals(Job, currentJob) && ReferenceEquals(Document, document);

    /// <summary>A finished attempt can be retired only if its write never started.</summary>
    internal bool CanRetireNotStarted(TJob currentJob, bool finished) => finished && !WriteStarted && ReferenceEquals(Job, currentJob);

    /// <summary>Preserves a worker-returned verdict or an observed native callback, even if already retired.</summary>
    internal (TOutcome? Outcome, bool BecomesRetired) ResolveCompletion<TOutcome>(
        TOutcome? outcome, TOutcome? committed, System.Func<bool, TOutcome> missingOutcome) where TOutcome : class
    {
        var value = outcome ?? committed;
        // A missing verdict after a write began marks the attempt retired; with no write,
        // missingOutcome gets false and nothing is retired.
        return (value ?? missingOutcome(WriteStarted), value is null && WriteStarted);
    }
}
