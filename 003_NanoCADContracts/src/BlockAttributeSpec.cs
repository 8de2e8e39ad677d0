/*
 * Records for one block attribute's text and placement, and for resolved layer and linetype names
 * with their handles.
 */
namespace NanoCAD.Contracts;
public sealed record BlockAttributeSpec(string Tag,string DefaultText,Point2 Position,double Height,string TextStyle,double Rotation);
public sealed record BlockPropertySymbols(string LayerName,string LayerHandle,string LinetypeName,string LinetypeHandle);
