/*
 * Records describe multileader topology edits, where each action names an operation and optionally
 * carries leader, line and vertex indexes and points.
 */
using System.Linq;namespace NanoCAD.Contracts;public sealed record MLeaderTopologyAction431(string Action,int?LeaderIndex=null,int?LeaderLineIndex=null,int?VertexIndex=null,Point3[]? Points=null);
/// <summary>
/// Hands EditSpec the fixed kind "edit_mleader_topology" along with the targets.
/// </summary>
public sealed record MLeaderTopologyEdit431(string[] Targets,string ExpectedGeometryToken,MLeaderTopologyAction431[] Edits):EditSpec("edit_mleader_topology",Targets);
