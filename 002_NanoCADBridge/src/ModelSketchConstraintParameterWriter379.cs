/*
 * Routes modify requests that contain a ModelSketchConstraintParameterSpec379 operation to
 * NativeSketchConstraintWriter385, reusing its preflight and execution unchanged.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System;
using System.Linq;

namespace NanoCADBridge;

internal static class ModelSketchConstraintParameterWriter379
{
	internal static bool Handles(ModifyArguments args)
	{
		// True when at least one operation is this spec type, so mixed batches also match.
		return args.Operations.Any(edit=>edit is ModelSketchConstraintParameterSpec379);
	}

	internal static void Preflight(ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action cancel=null)
	{
		NativeSketchConstraintWriter385.Preflight(args,state,tx,cancel);
	}

	internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
	{
		return NativeSketchConstraintWriter385.Execute(args,state,job,context,log);
	}
}
