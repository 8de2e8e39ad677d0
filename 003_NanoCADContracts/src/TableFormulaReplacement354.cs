/*
 * Immutable positional record pairing a row and column with formula text.
 */
namespace NanoCAD.Contracts;

public sealed record TableFormulaReplacement354(int Row, int Column, string Formula);
