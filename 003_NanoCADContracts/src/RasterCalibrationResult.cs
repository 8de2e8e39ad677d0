/*
 * Record pairing a millimetres-per-pixel scale with an optional check error.
 */
namespace NanoCAD.Contracts;

public sealed record RasterCalibrationResult(double mm_per_pixel, double? check_error_mm);
