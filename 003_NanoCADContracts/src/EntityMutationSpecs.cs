using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace NanoCAD.Contracts;

/// <summary>
/// Arrow-first straight native MLeader with explicit native block attributes.
/// </summary>
public sealed record MLeaderBlockSpec442(
    Point2[] Vertices,
    Point2 BlockPosition,
    string BlockHandle,
    double BlockScale,
    double BlockRotation,
    string BlockConnection,
    string MLeaderStyle,
    MLeaderBlockAttribute442[] Attributes,
    string LayerName) : EntitySpec("MLeader", LayerName);

/// <summary>
/// Set the native model values of one exactly bound native MLeader.
/// </summary>
public sealed record SetMLeaderInstance442(
    string[] Targets,
    string InstanceToken,
    JsonElement Properties,
    MLeaderBlockAttribute442[] Attributes) : EditSpec("set_mleader_instance", Targets);
