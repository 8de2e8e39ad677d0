/*
 * Names a model body, carrying the expected resulting name alongside.
 */
namespace NanoCAD.Contracts;
public sealed record ModelBodyNameEdit(string[] Targets, string Name, string ExpectedName) : EditSpec("name_model_body", Targets);
