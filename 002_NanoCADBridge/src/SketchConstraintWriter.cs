/*
 * Routes sketch-constraint edits in a modify request to the native writer, which does both the
 * preflight check and the execution.
 */
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;

/// <summary>Dispatches approved sketch-constraint modifications to the exact-action adapter.</summary>
static class SketchConstraintWriter
{
    /// <summary>
    /// True when at least one operation is a sketch-constraint edit, even if the request also holds
    /// other edit types.
    /// </summary>
    internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is SketchConstraintsEdit);
    internal static void Preflight(ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action? cancel=null)=>NativeSketchConstraintWriter385.Preflight(args,state,tx,cancel);
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,NanoCAD.Ipc.JsonLog log)=>NativeSketchConstraintWriter385.Execute(args,state,job,context,log);
}
