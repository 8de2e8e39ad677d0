/*
 * Expands a copy or polar-repeat edit into a lazy sequence of copy transforms, calling the cancel
 * callback before each one; a polar repeat yields one transform per instance after the seed.
 */
namespace NanoCAD.Contracts;

public static class CopyTransforms2d407
{
    public static bool Handles(EditSpec edit) =>
        edit is CopyTransform2d407 || edit is PolarRepeat2d407;

    /// <summary>
    /// Index 0 of a polar repeat is the seed already in place, so Count 4 gives 3 copies.
    /// </summary>
    public static int CopiesPerSource(EditSpec edit) =>
        edit is PolarRepeat2d407 repeat ? repeat.Count - 1 : 1;

    public static IEnumerable<CopyTransform2d407> Expand(
        EditSpec edit,
        Action cancel)
    {
        if (edit is CopyTransform2d407 copy)
        {
            cancel();
            yield return copy;
            yield break;
        }

        // Only a polar repeat reaches here, so callers must check Handles first or this cast
        // throws.
        var repeat = (PolarRepeat2d407)edit;
        for (var index = 1; index < repeat.Count; index++)
        {
            cancel();
            var angle = repeat.AngleStep * index;
            if (!double.IsFinite(angle))
                throw new DomainException(
                    "INVALID_GEOMETRY",
                    "Repeated rotation must remain finite.");
            if (repeat.RotateItems)
            {
                yield return new CopyTransform2d407(
                    repeat.Handles,
                    repeat.Center,
                    new(0, 0),
                    angle);
                continue;
            }

            var (vectorX, vectorY) = repeat.BasePoint;
            var dx = vectorX - repeat.Center.X;
            var dy = vectorY - repeat.Center.Y;
            // Rotates the base point's offset from the center by angle, then subtracts that
            // offset: center (0,0), base (1,0), angle π/2 gives about (-1, 1).
            var displacement = new Point2(
                dx * Math.Cos(angle) - dy * Math.Sin(angle) - dx,
                dx * Math.Sin(angle) + dy * Math.Cos(angle) - dy);
            if (!double.IsFinite(displacement.X) || !double.IsFinite(displacement.Y))
                throw new DomainException(
                    "INVALID_GEOMETRY",
                    "Repeated displacement must remain finite.");
            yield return new CopyTransform2d407(
                repeat.Handles,
                repeat.BasePoint,
                displacement,
                0);
        }
    }
}
