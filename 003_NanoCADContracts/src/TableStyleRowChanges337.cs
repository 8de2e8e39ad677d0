namespace NanoCAD.Contracts;
/// <summary>Exact TableStyle row properties.</summary>
public sealed record TableStyleRowChanges337(string RowType,double? TextHeight=null,string? Alignment=null,string? TextStyleHandle=null,int? ColorAci=null,RgbColor? ColorRgb=null,TableCellBackgroundChanges? Background=null,TableGridFormatChanges[]? Grids=null);
