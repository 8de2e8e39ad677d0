namespace NanoCAD.Contracts;

/// <summary>Spec for editing an existing AcDbTable entity (text, color, fonts, borders, alignment, background…).</summary>
/// <remarks>
/// Semantics for ALL patch values on this spec:
/// - null = leave this property unchanged on the targeted cells/grids
/// - concrete value = set it (0 is a valid explicit value, e.g. color ACI 0 = BYBLOCK)
/// </remarks>
public sealed record TableEditingSpec(
    string Kind,
    string[] Targets,                      // object handles
    string TableToken,

    int? Index = null,
    int? Count = null,
    double? Size = null,

    string[][] Values = null,              // row-major data grid
    TableCellRangeSpec Range = null,

    TableCellFormatEdit[] Cells = null,    // per-cell format patches
    TableCellTextEdit[] TextCells = null,  // per-cell text edits
    TableFormulaReplacement354[] FormulaReplacements = null
) : EditSpec(Kind, Targets);
