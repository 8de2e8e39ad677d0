/*
 * Exposes the multi-expression model write as two entry points, Preflight against an open
 * transaction and Execute with a write job, read context and log. Both pass their arguments
 * unchanged to ModelParameterGraphWriter410.
 */
using System;
using System.Text.Json;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.DocumentVariables;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class ModelMultiExpressionWriter
{
    internal static void Preflight(
        ModelParameterArguments args,
        DocumentState state,
        Transaction tx,
        Action? cancel = null) =>
        ModelParameterGraphWriter410.Preflight(args, state, tx, cancel);

    internal static Result Execute(
        ModelParameterArguments args,
        DocumentState state,
        WriteJob job,
        ReadContext context,
        JsonLog log) =>
        ModelParameterGraphWriter410.Execute(
            args,
            state,
            job,
            context,
            log);
}
