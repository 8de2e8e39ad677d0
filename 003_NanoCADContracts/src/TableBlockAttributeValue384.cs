/*
 * Pairs an attribute definition handle with the text value to assign to it.
 */
namespace NanoCAD.Contracts;
public sealed record TableBlockAttributeValue384(string AttributeDefinitionHandle, string Value);
