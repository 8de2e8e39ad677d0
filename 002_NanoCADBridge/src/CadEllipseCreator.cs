/*
 * Builds a native Ellipse from an EllipseSpec in the XY plane with a Z-axis normal, trims it to a
 * partial arc when the sweep is not a full turn, then reads it back and requires it to match the
 * spec. Parameter setters are looked up by reflection on each call. If any step after construction
 * throws, the new ellipse is disposed before the exception propagates.
 */
using System;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadEllipseCreator
{
    private static System.Reflection.MethodInfo ParameterSetter(string name)
    {
        // Matches only a public instance method declared on Ellipse itself that takes one double,
        // so inherited members do not qualify.
        var method = typeof(Ellipse).GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, new[] { typeof(double) }, null);
        return method is not null && method.ReturnType == typeof(void)
            ? method
            : throw new DomainException("UNSUPPORTED_API", "Native Ellipse parameter setter is unavailable.");
    }
    internal static void SetParameter(Ellipse ellipse, string name, double value)
    {
        try { ParameterSetter(name).Invoke(ellipse, new object[] { value }); }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }
    internal static Ellipse Create(EllipseSpec spec)
    {
        var ellipse = new Ellipse(new Point3d(spec.Center.X, spec.Center.Y, 0.0), Vector3d.ZAxis, new Vector3d(spec.MajorAxis.X, spec.MajorAxis.Y, 0.0), spec.RadiusRatio, 0.0, Math.PI * 2.0);
        try
        {
            // Exact comparison: a full sweep keeps the constructor's 0 to 2π range untouched.
            if (spec.SweepParameter != Math.PI * 2.0)
            {
                SetParameter(ellipse, "set_StartParam", spec.StartParameter);
                var endParameter = spec.StartParameter + spec.SweepParameter;
                // Wraps once past a full turn, e.g. start 5, sweep 3 gives 8, which is above 2π
                // (about 6.283), so the end becomes about 1.717.
                SetParameter(ellipse, "set_EndParam", endParameter > Math.PI * 2.0 ? endParameter - Math.PI * 2.0 : endParameter);
            }
            Verify(ellipse, spec, () => { });
            return ellipse;
        }
        catch { ellipse.Dispose(); throw; }
    }
    internal static void Verify(Ellipse ellipse, EllipseSpec spec, Action check)
        => EllipseCreation.RequireMatch(spec, CadEllipseReader.Read(ellipse, check));
}
