/*
 * Groups optional dimension style settings into one immutable record, where a null member is a
 * value the caller did not supply.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Every parameter defaults to null, so callers can name only the values they set, and a
/// with-expression builds a variant changing a few.
/// </summary>
public sealed record DimensionStyleDefaults364(
	int? LinearPrecision = null,
	int? AngularPrecision = null,
	string? DecimalSeparator = null,
	int? LinearUnitFormat = null,
	int? AngularUnitFormat = null,
	double? Rounding = null,
	int? LinearZeroSuppression = null,
	int? AngularZeroSuppression = null,
	string? ToleranceMode = null,
	double? UpperDeviation = null,
	double? LowerDeviation = null,
	int? TolerancePrecision = null,
	int? ToleranceZeroSuppression = null,
	double? ToleranceHeightFactor = null,
	double? ExtensionOffset = null,
	double? ExtensionBeyond = null,
	double? TextGap = null);
