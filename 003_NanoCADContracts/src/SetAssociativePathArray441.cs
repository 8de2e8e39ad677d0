/*
 * Edit spec passing the tag set_associative_path_array and its targets to EditSpec; each nullable
 * field, including PathHandle, which defaults to null, may be left unset.
 */
namespace NanoCAD.Contracts;

public sealed record SetAssociativePathArray441(
    string[] Targets,
    string ArrayToken,
    int? Count,
    double? ItemSpacing,
    bool? AlignItems,
    string? PathHandle = null
) : EditSpec("set_associative_path_array", Targets);
