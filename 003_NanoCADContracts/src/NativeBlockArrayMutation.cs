/*
 * Native block array grid values, plus a partial change set that merges onto them.
 */
namespace NanoCAD.Contracts;

public sealed record NativeBlockArrayParameters384(int Rows, int Columns, double RowSpacing, double ColumnSpacing);

public sealed record NativeBlockArrayChanges384(int? Rows, int? Columns, double? RowSpacing, double? ColumnSpacing)
{
    /// <summary>Applies only caller-submitted native lanes to the pre-mutation metadata.</summary>
    public NativeBlockArrayParameters384 Apply(NativeBlockArrayParameters384 before)
        => new(Rows ?? before.Rows, Columns ?? before.Columns, RowSpacing ?? before.RowSpacing, ColumnSpacing ?? before.ColumnSpacing);
}
