/*
 * Forwards parameter preflight and execution to ModelParameterGraphWriter410 with the trailing
 * flag set to true; Preflight uses the caller's transaction, while Execute takes the write job,
 * read context and log.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelParameterWriter
{
    public static void Preflight(ModelParameterArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        ModelParameterGraphWriter410.Preflight(args, state, tx, cancel, true);

    public static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) =>
        ModelParameterGraphWriter410.Execute(args, state, job, context, log, true);
}
