/*
 * Checks create_layout requests from parsed JSON through to the read-back after creation. Parse
 * validates the object's keys and operation tag, normalizes handles, builds a CreateLayoutEdit and
 * passes it through Validate. ValidateBatch runs Validate again on each edit, demands a
 * layout-only batch with names unique ignoring case, and adds four reads per layout before the
 * object budget check. NextTabOrder places new tabs after the current maximum, Expected derives
 * the new layout's properties from its base, and RequireNew/RequireSame compare the read-back
 * properties with that expectation as serialized JSON bytes.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Core create_layout boundary and ordering checks.</summary>
public static class LayoutCreateValidation
{
	/// <summary>
	/// NextTabOrder subtracts additions from this ceiling so that Max() + offset + 1 cannot
	/// overflow: with additions 2, the largest allowed order is int.MaxValue - 2, and the largest
	/// offset 1 yields exactly int.MaxValue.
	/// </summary>
	public const int MaxTabOrder = int.MaxValue;
	/// <summary>
	/// No byte-order mark, and throwOnInvalidBytes is true, so encoding a name with an unpaired
	/// surrogate throws instead of substituting a character.
	/// </summary>
	static readonly UTF8Encoding StrictUtf8 = new(false, true);
	public static void Validate(CreateLayoutEdit operation)
	{
		// The reserved-name test ignores case, so "MODEL" and "model" are rejected too.
		if (!BlockWriteValidation.OrdinaryName(operation.Name) || string.Equals(operation.Name, "Model", StringComparison.OrdinalIgnoreCase))
			throw StructureWriteValidation.Invalid("name", "Expected an ordinary new paper layout name; Model is reserved.", "INVALID_ARGUMENT");
		// The byte count is thrown away; the call exists only so that invalid UTF-16 in the name
		// raises EncoderFallbackException.
		try { _ = StrictUtf8.GetByteCount(operation.Name); } catch (EncoderFallbackException) { throw StructureWriteValidation.Invalid("name", "Invalid Unicode.", "INVALID_ARGUMENT"); }
		// The handle must already equal its normalized form; Parse normalizes before constructing,
		// so this mostly affects edits built in code.
		if (Validation.NormalizeHandle(operation.BaseLayoutHandle) != operation.BaseLayoutHandle)
			throw StructureWriteValidation.Invalid("base_layout_handle", "Expected a normalized nonzero layout handle.", "INVALID_ARGUMENT");
		string[]? decorations = operation.DecorationHandles;
		// Null means no decorations and an empty array passes; Distinct compares ordinally, which
		// is enough because every handle must already be normalized.
		if (decorations != null && (decorations.Any(handle => Validation.NormalizeHandle(handle) != handle) || decorations.Distinct().Count() != decorations.Length))
			throw StructureWriteValidation.Invalid("decoration_handles", "Select unique normalized decoration handles from the base layout.", "INVALID_ARGUMENT");
	}
	/// <summary>Parse create_layout.</summary>
	public static CreateLayoutEdit Parse(JsonElement input, string path = "$")
	{
		// The four accepted keys are passed to Shape before any value is read.
		StructureWriteValidation.Shape(input, path, "operation", "name", "base_layout_handle", "decoration_handles");
		// The tag is read with a 32-character limit and must match exactly.
		if (StructureWriteValidation.Text(input, "operation", path, 32) != "create_layout") throw StructureWriteValidation.Invalid(path, "Expected create_layout.", "INVALID_ARGUMENT");
		string[]? handles = null;
		// An absent key leaves handles null, which differs from an empty array.
		if (input.TryGetProperty("decoration_handles", out JsonElement array))
		{
			if (array.ValueKind != JsonValueKind.Array) throw StructureWriteValidation.Invalid(path + ".decoration_handles", "Expected an array of handles.", "INVALID_ARGUMENT");
			// Each element must be a JSON string and is normalized here, so Validate's
			// normalization check passes and only duplicates remain for it to catch.
			handles = array.EnumerateArray().Select(value => { if (value.ValueKind != JsonValueKind.String) throw StructureWriteValidation.Invalid(path + ".decoration_handles", "Expected a handle.", "INVALID_ARGUMENT"); return Validation.NormalizeHandle(value.GetString()!); }).ToArray();
		}
		// The name may be up to 255 characters; the base handle text up to 16 before
		// normalization.
		var operation = new CreateLayoutEdit(StructureWriteValidation.Text(input, "name", path, 255), Validation.NormalizeHandle(StructureWriteValidation.Text(input, "base_layout_handle", path, 16)), handles);
		Validate(operation); return operation;
	}
	/// <summary>Validate exact create-only batch and its combined read/write budget.</summary>
	public static int ValidateBatch(IEnumerable<StructureEdit> operations)
	{
		// The input is materialized once because it is scanned twice and passed to the viewport
		// check.
		StructureEdit[] changes = operations.ToArray();
		CreateLayoutEdit[] layouts = changes.OfType<CreateLayoutEdit>().ToArray();
		if (layouts.Length != 0)
		{
			// For example, two layouts plus one other edit gives lengths 2 and 3 and fails.
			if (layouts.Length != changes.Length) throw StructureWriteValidation.Invalid("operations", "Layout creation requires a separate batch.", "INVALID_OPERATION_ORDER");
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Uniqueness covers only this batch: "Sheet1" and "SHEET1" collide here.
			foreach (CreateLayoutEdit operation in layouts) { Validate(operation); if (!names.Add(operation.Name)) throw StructureWriteValidation.Invalid("name", "Duplicate layout name ignoring case.", "INVALID_OPERATION_ORDER"); }
		}
		// Three layouts add 12 reads to the viewport count; a batch with no layouts adds nothing.
		int reads = ViewportWriteValidation.ValidateBatch(changes) + 4 * layouts.Length;
		BlockWriteValidation.CheckObjectBudget(reads);
		return reads;
	}
	/// <summary>Complete model plus paper-layout order domain.</summary>
	public static int NextTabOrder(IEnumerable<int> orders, int offset, int additions)
	{
		int[] existing = orders.ToArray();
		// Existing orders must be non-empty and within bounds, additions at least 1, and offset in
		// [0, additions).
		if (existing.Length == 0 || existing.Any(n => n < 0 || n > MaxTabOrder - additions) || additions < 1 || offset < 0 || offset >= additions) throw new DomainException("UNSUPPORTED_LAYOUT", "Existing layout count or tab order exceeds the bounded creation scope.");
		// With existing orders {0, 1, 2} and two additions, offsets 0 and 1 give 3 and 4.
		return existing.Max() + offset + 1;
	}
	/// <summary>Expected layout after adding exactly one selected-tab change.</summary>
	public static LayoutProperties Expected(LayoutProperties source, int order, EntityRef block) => source with { tab_order = order, is_model = false, block_record = block, tab_selected = false };
	/// <summary>New read may provide only AutoCAD's normalized empty limits.</summary>
	public static void RequireNew(LayoutProperties expected, LayoutProperties actual)
	{
		// Each limit must have two finite components of magnitude at most 1e9, with min not
		// exceeding max on either axis.
		if (actual.limits_min.Length != 2 || actual.limits_max.Length != 2 || actual.limits_min.Concat(actual.limits_max).Any(n => !double.IsFinite(n) || Math.Abs(n) > 1e9) || Enumerable.Range(0, 2).Any(i => actual.limits_min[i] > actual.limits_max[i])) throw new DomainException("API_EXCEPTION", "New layout has invalid native limits; batch cannot commit.");
		// The new layout's limits are taken as read; every other field must match exactly.
		RequireSame(expected with { limits_min = actual.limits_min, limits_max = actual.limits_max }, actual);
	}
	/// <summary>Exact metadata postcondition.</summary>
	public static void RequireSame(LayoutProperties expected, LayoutProperties actual)
	{
		// Equal records serialize to identical bytes with the same options, so one byte comparison
		// covers every field.
		if (!JsonSerializer.SerializeToUtf8Bytes(expected, Wire.Json).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json)))
		{
			JsonElement left = Wire.Element(expected), right = Wire.Element(actual);
			// The first top-level property whose raw JSON differs is the one named in the error.
			string field = left.EnumerateObject().First(p => p.Value.GetRawText() != right.GetProperty(p.Name).GetRawText()).Name;
			throw new DomainException("API_EXCEPTION", "Layout creation changed unexpected metadata; batch cannot commit.", false, new { field, expected = left.GetProperty(field), actual = right.GetProperty(field) });
		}
	}
}
