/*
 * Record pairing a start index with a page size for paging.
 */
namespace NanoCAD.Contracts;

public sealed record MarkerDimensionPage(int StartIndex,int PageSize);
