using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Copy edit with a center, a translation, a rotation and a scale for the target curves.
/// </summary>
public sealed record CopyTransform2d407(string[] Targets,Point2 Center,Point2 Translation,double Rotation,double Scale = 1)
 :EditSpec("copy_transform_2d",Targets);
