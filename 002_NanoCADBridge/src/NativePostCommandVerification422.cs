/*
 * Holds a deferred read for a committed write job and replies at once with an unknown-outcome
 * error, so the final observation can run once the command completes. Callers check for it with
 * Contains, remove it with TryTake and run Verification.Execute, or drop it with Clear. Each
 * pending verification runs at most once, because taking it removes it and executing it releases
 * its delegates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class NativePostCommandVerification422
{
    private static readonly object Gate=new();
    /// <summary>
    /// A weak table, so a pending entry does not keep its job alive and goes away when the job is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<WriteJob,Verification> Pending=new();

    internal static Result Defer(WriteJob job,Func<Result> read,
        Func<Exception,Result?>? failure=null)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Deferral is allowed only after the job has reached the commit boundary.
        if(job.Phase!=WritePhase.Committed)
            throw new InvalidOperationException("Final native observation requires the commit boundary.");
        // ConditionalWeakTable.Add throws if the same job is already pending.
        lock(Gate) Pending.Add(job,new Verification(read,failure));
        // This interim result reports the outcome as unknown; the real observation comes from
        // Execute.
        return job.Error("WRITE_OUTCOME_UNKNOWN",
            "Native changes await final observation after command completion; do not repeat this operation with a new ID.",
            "unknown",details:new{state="awaiting_post_command_verification"});
    }

    internal static bool Contains(WriteJob job)
    {lock(Gate) return Pending.TryGetValue(job,out _);}

    internal static bool TryTake(WriteJob job,[NotNullWhen(true)] out Verification? verification)
    {
        lock(Gate)
        {
            if(!Pending.TryGetValue(job,out verification)) return false;
            // Removing under the same lock as the lookup means only one caller can obtain a given
            // verification.
            Pending.Remove(job);return true;
        }
    }

    internal static void Clear(WriteJob job)
    {
        lock(Gate)
        {
            // Releases the delegates before removing, so a copy already taken elsewhere can no
            // longer execute.
            if(Pending.TryGetValue(job,out var verification)) verification.Dispose();
            Pending.Remove(job);
        }
    }

    internal sealed class Verification:IDisposable
    {
        private Func<Result>? _read;
        private Func<Exception,Result?>? _failure;
        internal Verification(Func<Result> read,Func<Exception,Result?>? failure)
        {_read=read;_failure=failure;}
        internal Result Execute(WriteJob job)
        {
            // Delegates are captured and then cleared before the read, so a second Execute throws
            // rather than reading again.
            var read=_read??throw new InvalidOperationException("Final verification was already released.");
            var failure=_failure;
            Dispose();
            try{return read();}
            catch(Exception exception)
            {
                // A result already committed on the job wins over any recovery from the failed
                // read.
                if(job.CommittedResult is {} committed) return committed;
                // The failure handler may return null, and then the unknown outcome below is
                // returned instead.
                try{if(failure?.Invoke(exception) is {} handled) return handled;}
                catch(Exception failureException)
                {return job.Error("WRITE_OUTCOME_UNKNOWN",
                    "Final native observation failed; inspect the model before a dependent write. Do not repeat this operation with a new ID.",
                    "unknown",details:new{verification="post_command_verification",read=exception.GetType().Name,
                        details=(exception as DomainException)?.Error.details,
                        recovery=failureException.GetType().Name});}
                // Reached when there is no failure handler or it returned null.
                return job.Error("WRITE_OUTCOME_UNKNOWN",
                    "Final native observation failed; inspect the model before a dependent write. Do not repeat this operation with a new ID.",
                    "unknown",details:new{verification="post_command_verification",read=exception.GetType().Name,
                        exception.Message,details=(exception as DomainException)?.Error.details});
            }
        }
        public void Dispose(){_read=null;_failure=null;}
    }
}
