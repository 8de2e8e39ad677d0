/*
 * Declares a loft edit spec whose profile selections each pair a profile ID with an expected
 * sketch ID and token.
 */
namespace NanoCAD.Contracts;
public sealed record ModelProfileSelection446(string ProfileId,string ExpectedSketchId,string ExpectedProfileToken);
public sealed record ModelProfileLoft446(string[]Targets,string ExpectedLastItemId,ModelProfileSelection446[]Profiles,string PartOperation,string Name,string PathHandle,string[][]GuideHandles):EditSpec("add_model_loft_from_profiles",Targets);
