/*
 * Immutable value record holding a solid handle, segment length, capture distance and start
 * segment.
 */
namespace NanoCAD.Contracts;

public sealed record CloudProfileComparison(string SolidHandle, double SegmentLength, double CaptureDistance, long StartSegment);
