/*
 * Names the points a dimension can reference, each pinned to an explicit integer from 0 through
 * 15, so reordering members keeps stored numbers.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public enum DimensionPointRole
{
    Center = 0,
    XLine1 = 1,
    XLine2 = 2,
    DimLinePoint = 3,
    ChordPoint = 4,
    FarChordPoint = 5,
    XLine1Start = 6,
    XLine1End = 7,
    XLine2Start = 8,
    XLine2End = 9,
    ArcPoint = 10,
    Origin = 11,
    DefiningPoint = 12,
    LeaderEndPoint = 13,
    OverrideCenter = 14,
    JogPoint = 15
}
