using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Builds the native MLeader, Table and Hatch entities of create_entities. Create returns the
/// detached entity; Complete runs after it is appended and registered with the transaction
/// (a Hatch receives its boundary loops there) and does nothing for other entities.
/// </summary>
internal static class AnnotationCreator
{
    private static Point3d P(Point2 point) => new(point.X, point.Y, 0);

    private static void Need(bool value, string message)
    {
        if (!value) throw new DomainException("NATIVE_ANNOTATION_MISMATCH", message, false);
    }

    internal static Entity Create(EntitySpec spec, ObjectId style, ObjectId annotationStyle) => spec switch
    {
        MLeaderSpec leader => Leader(leader, style, annotationStyle),
        TableSpec table => Table(table, style, annotationStyle),
        HatchSpec hatch => Hatch(hatch),
        AssociativeHatchSpec => new Hatch(),
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported annotation type.", false)
    };

    private static MLeader Leader(MLeaderSpec spec, ObjectId textStyle, ObjectId leaderStyle)
    {
        var leader = new MLeader();
        try
        {
            leader.MLeaderStyle = leaderStyle;
            leader.ContentType = ContentType.MTextContent;
            var text = new MText { Contents = spec.Text, TextHeight = spec.TextHeight, TextStyleId = textStyle, Location = P(spec.TextPosition) };
            leader.MText = text;
            leader.TextLocation = P(spec.TextPosition);
            // A new leader line may start with initializer vertices; it is grown or shrunk to the
            // requested count and then every vertex is written.
            int branch = leader.AddLeaderLine(leader.AddLeader());
            int count = leader.VerticesCount(branch);
            while (count < spec.Vertices.Length)
            {
                leader.AddLastVertex(branch, P(spec.Vertices[Math.Min(count, spec.Vertices.Length - 1)]));
                int next = leader.VerticesCount(branch);
                Need(next > count, "Native leader did not append a vertex.");
                count = next;
            }
            while (count > spec.Vertices.Length)
            {
                leader.RemoveLastVertex(branch);
                int next = leader.VerticesCount(branch);
                Need(next < count, "Native leader did not remove its initializer vertex.");
                count = next;
            }
            for (int i = 0; i < spec.Vertices.Length; i++) leader.SetVertex(branch, i, P(spec.Vertices[i]));
            return leader;
        }
        catch
        {
            leader.Dispose();
            throw;
        }
    }

    private static Table Table(TableSpec spec, ObjectId textStyle, ObjectId tableStyle)
    {
        int rows = spec.Cells.Length, columns = spec.Cells.Max(row => row.Length);
        var table = new Table();
        try
        {
            table.TableStyle = tableStyle;
            table.Position = P(spec.Position);
            table.SetSize(rows, columns);
            table.SetRowHeight(spec.RowHeight);
            table.SetColumnWidth(spec.ColumnWidth);
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < spec.Cells[row].Length; column++)
                {
                    var cell = table.Cells[row, column];
                    cell.TextString = spec.Cells[row][column];
                    if (!textStyle.IsNull) cell.TextStyleId = textStyle;
                }
            table.GenerateLayout();
            return table;
        }
        catch
        {
            table.Dispose();
            throw;
        }
    }

    private static Hatch Hatch(HatchSpec spec)
    {
        var hatch = new Hatch();
        try
        {
            hatch.Normal = Vector3d.ZAxis;
            hatch.Elevation = 0;
            CadHatchPattern.Configure(hatch, spec);
            return hatch;
        }
        catch
        {
            hatch.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A Hatch from a HatchSpec gets its outer polygon as the external polyline loop and each hole
    /// as a further polyline loop (a circular hole as two half-circle bulges), then is evaluated.
    /// </summary>
    internal static void Complete(Entity entity, EntitySpec spec)
    {
        if (spec is not HatchSpec hatchSpec || entity is not Hatch hatch) return;
        Loop(hatch, HatchLoopTypes.External | HatchLoopTypes.Polyline, hatchSpec.Boundary, new double[hatchSpec.Boundary.Length]);
        foreach (var hole in hatchSpec.Holes ?? [])
        {
            if (hole.Vertices is { } points)
                Loop(hatch, HatchLoopTypes.Default | HatchLoopTypes.Polyline, points, new double[points.Length]);
            else
                Loop(hatch, HatchLoopTypes.Default | HatchLoopTypes.Polyline,
                    [new Point2(hole.Center!.X + hole.Radius, hole.Center.Y), new Point2(hole.Center.X - hole.Radius, hole.Center.Y)], [1.0, 1.0]);
        }
        hatch.EvaluateHatch(true);
        Need(hatch.NumberOfLoops == 1 + (hatchSpec.Holes?.Length ?? 0), "Native hatch did not retain its requested loops.");
    }

    private static void Loop(Hatch hatch, HatchLoopTypes type, Point2[] points, double[] bulges)
    {
        // Hatch polyline loops are closed implicitly, one bulge per vertex.
        var vertices = new Point2dCollection(points.Select(p => new Point2d(p.X, p.Y)).ToArray());
        var values = new DoubleCollection(bulges);
        hatch.AppendLoop(type, vertices, values);
    }
}
