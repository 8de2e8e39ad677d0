/*
 * Describes a drawing edit that creates front, top and projected views from source geometry.
 */
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;
/// <summary>
/// One extra view, placed at Origin, projected in the named Direction.
/// </summary>
public sealed record ProjectedDrawingView(string Direction,Point2 Origin);
/// <summary>
/// LayoutHandle is left out of the JSON when it is null.
/// </summary>
public sealed record CreateDrawingViewsEdit(string SourceHandle,string NamePrefix,Point2 FrontOrigin,Point2 TopOrigin,double Scale,ProjectedDrawingView[] ProjectedViews,SketchPlaneSpec? ProjectionPlane=null,string[]? SourceHandles=null,string? SourceScope=null,
 [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? LayoutHandle=null):StructureEdit("create_drawing_views");
