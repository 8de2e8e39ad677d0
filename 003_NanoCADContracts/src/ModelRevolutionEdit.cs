/*
 * Edit with kind "set_model_revolution" that carries the expected last item id and angle along
 * with the new angle.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelRevolutionEdit(
    string[] Targets,
    string ExpectedLastItemId,
    double ExpectedAngleDegrees,
    double AngleDegrees) : EditSpec("set_model_revolution", Targets);
