/*
 * Edit with kind "add_model_shell" that carries the expected last item id, a face token, open face
 * ids and a thickness.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelShellSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string FaceToken,
    string[] OpenFaceIds,
    double Thickness) : EditSpec("add_model_shell", Targets);
