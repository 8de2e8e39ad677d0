/*
 * Records carry a block definition's replacement member geometry and expected definition token as
 * a set_block_definition_geometry structure edit.
 */
namespace NanoCAD.Contracts;

public sealed record BlockMemberGeometry388(string Handle,string Type,Point3 Start,Point3 End,Point3 Center,double? Radius,double? StartAngle=null,double? SweepAngle=null,EllipseSpec? Ellipse=null,SplineSpec? Spline=null,PolylineShape? Polyline=null);public sealed record SetBlockDefinitionGeometry388(string DefinitionHandle,string ExpectedDefinitionToken,BlockMemberGeometry388[] Members):StructureEdit("set_block_definition_geometry");
