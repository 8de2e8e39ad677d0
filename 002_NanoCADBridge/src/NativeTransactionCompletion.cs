/*
 * Disposes a write transaction and returns the job's committed result, adding a warning to that
 * result when disposal failed after a commit.
 */
using System;using NanoCAD.Contracts;using NanoCAD.Ipc;
namespace NanoCADBridge;internal static class NativeTransactionCompletion{
 /// <summary>
 /// A disposal exception is caught and returned through cleanupError; when no commit exists, null
 /// is returned and no warning is added.
 /// </summary>
 internal static Result DisposeAndGetCommit(IDisposable?transaction,WriteJob job,string cleanupWarning,out Exception?cleanupError){cleanupError=null;try{transaction?.Dispose();}catch(Exception ex){cleanupError=ex;}var committed=job.CommittedResult;if(committed is not null&&cleanupError is not null){committed=committed with{warnings=[..committed.warnings,cleanupWarning]};job.RecordCommit(committed);}return committed;}}
