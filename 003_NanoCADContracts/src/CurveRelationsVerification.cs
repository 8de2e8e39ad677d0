namespace NanoCAD.Contracts;

/// <summary>Canonical structural helpers shared by overlap and offset intent verifiers.</summary>
public static class CurveRelationsVerification
{
    /// <summary>Numeric verifier tolerance for native overlap and offset intent relations.</summary>
    public const double Tolerance = 1e-7;

    private static DomainException Invalid() => new("NATIVE_RELATION_MISMATCH", "Native overlap intervals, lengths or witnesses are inconsistent with finite source curves.", false);
    /// <summary>Validates a non-degenerate finite interval within the source interval.</summary>
    public static void Range(double lower, double upper, double sourceLower, double sourceUpper)
    {
        // Both intervals must be finite and strictly increasing. The bounds may spill past the
        // source by 1e-9, which is tighter than Tolerance: with source [0,1], a lower of -5e-10
        // passes and -2e-9 fails.
        if (new[]{ lower, upper, sourceLower, sourceUpper}.Any(v=>!double.IsFinite(v))||upper<=lower||sourceUpper<=sourceLower||lower<sourceLower-1e-9||upper>sourceUpper+1e-9) throw Invalid();
    }
    /// <summary>Validates two native lengths and returns their common finite value.</summary>
    public static double Lengths(double first, double second)
    {
        // Lengths 2.0 and 2.00000005 pass and return 2.0.
        if (!double.IsFinite(first)||!double.IsFinite(second)||first<=Tolerance||second<=Tolerance||Math.Abs(first-second)>Tolerance) throw Invalid();
        return first;
    }
    /// <summary>Validates endpoint witnesses preserving direct or reversed orientation.</summary>
    public static void Endpoints(double[] firstStart,double[] firstEnd,double[] secondStart,double[] secondEnd)
    {
        bool Near(double[] a,double[] b)=>CurveDistanceVerification.Distance(a,b)<=Tolerance;
        // Ends may match in the same order or swapped, so a reversed curve still passes.
        if(!(Near(firstStart,secondStart)&&Near(firstEnd,secondEnd))&&!(Near(firstStart,secondEnd)&&Near(firstEnd,secondStart))) throw Invalid();
    }
}
