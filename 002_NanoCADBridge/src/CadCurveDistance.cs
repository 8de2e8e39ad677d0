/*
 * Measures the closest approach between two CAD curves through their geometry-kernel forms and
 * cross-checks it against each curve's own projection. Read converts both curves to kernel curves,
 * which are disposed on exit, and asks for the closest point pair and the distance. It then
 * projects each point back onto its database curve and passes all of this to
 * CurveDistanceVerification.Verify, whose result is returned as the distance. checkBudget runs
 * between native calls so a long solve can be stopped.
 */
namespace NanoCADBridge
{
    using Teigha.DatabaseServices;
    using Teigha.Geometry;
    using Teigha.Runtime;
    using NanoCAD.Contracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class CadCurveDistance
    {
        internal static (double[] First, double[] Second, double Distance) Read(Curve first, Curve second, Action checkBudget)
        {
            checkBudget();
            using var a = first.GetGeCurve();
            checkBudget();
            using var b = second.GetGeCurve();
            PointOnCurve3d[]? ge = null;
            try
            {
                checkBudget();
                ge = a.GetClosestPointTo(b);
                checkBudget();
                // Anything other than exactly two non-null points is reported as a native distance
                // mismatch.
                if (ge is not { Length: 2 } || ge[0] == null || ge[1] == null)
                {
                    throw new DomainException("NATIVE_DISTANCE_MISMATCH", "Native solver did not return two closest points.", false, null);
                }

                var source = ge[0]!.Point;
                var target = ge[1]!.Point;

                var straight = a.GetDistanceTo(b);
                checkBudget();
                // With extend set to false, projection stays on the curve's actual extent rather
                // than its extension.
                var firstProjected = first.GetClosestPointTo(source, false);
                checkBudget();
                var secondProjected = second.GetClosestPointTo(target, false);
                checkBudget();
                var aValue = Vector(source);
                var bValue = Vector(target);
                var uncertainty = CurveDistanceVerification.Verify(aValue, bValue, straight, Vector(firstProjected), Vector(secondProjected));

                return (aValue, bValue, uncertainty);
            }
            finally
            {
                // Runs even when the try block throws. It disposes each distinct returned point
                // once, using reference identity, keeps trying the rest after a failure and
                // rethrows the first failure.
                if (ge is not null)
                {
                    System.Exception? closeFailure = null;
                    foreach (var item in ge!.Distinct<PointOnCurve3d>(ReferenceEqualityComparer.Instance))
                    {
                        try { item?.Dispose(); }
                        catch (System.Exception failure) { closeFailure ??= failure; }
                    }
                    if (closeFailure is not null)
                    {
                        throw closeFailure;
                    }
                }
            }
        }

        /// <summary>
        /// Components are ordered X, Y, Z.
        /// </summary>
        internal static double[] Vector(Point3d value) => new[] { value.X, value.Y, value.Z };
    }
}
