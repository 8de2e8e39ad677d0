/*
 * Shell-thickness edit request; EditSpec receives the fixed operation name
 * "set_model_shell_thickness" and the Targets.
 */
namespace NanoCAD.Contracts;

public sealed record ModelShellThicknessSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string FeatureId,
    double ExpectedThickness,
    double Thickness,
    bool ReplaceDriverFormulas = false) : EditSpec("set_model_shell_thickness", Targets);
