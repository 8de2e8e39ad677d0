using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>User-variable creation payload. No expressions and no unit arguments.</summary>
public sealed record ModelUserVariableEdit(
    string[] Targets,
    string Name,
    double Value) : EditSpec("create_model_variable", Targets);
