/*
 * Parses rename_layout and set_layout_properties operations from JSON and keeps each one in a
 * request of its own. Parse reads the operation tag first, uses it to pick the third key Shape
 * accepts, normalizes the handle, and builds either a RenameLayoutEdit or a
 * SetLayoutPropertiesEdit. Batch then rejects any request in which such an edit appears alongside
 * other edits.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Rename and tab-order edit parsing boundary.</summary>
public sealed record RenameLayoutEdit(string Handle, string ExpectedName, string Name) : StructureEdit("rename_layout");
/// <summary>Layout organization fields.</summary>
public sealed record LayoutChanges(int TabOrder);
/// <summary>Set a paper layout's tab position; AutoCAD has no layout-description API.</summary>
public sealed record SetLayoutPropertiesEdit(string Handle, string ExpectedName, LayoutChanges Properties) : StructureEdit("set_layout_properties");
/// <summary>Lightweight layout identity, live layout relationship, and non-destructive recovery hint.</summary>
public sealed record StructureDependency(string target_kind, string state, EntityRef? @ref, string? label, string? reason);
/// <summary>Layout edit boundary validation.</summary>
public static class LayoutEditValidation
{
	/// <summary>Parse a rename/tab-order operation.</summary>
	public static StructureEdit Parse(JsonElement input, string path)
	{
		// Any tag other than rename_layout falls through to the properties branch.
		string operation = StructureWriteValidation.Text(input, "operation", path, 32);
		StructureWriteValidation.Shape(input, path, "operation", "handle", "expected_name", operation == "rename_layout" ? "name" : "properties");
		string handle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "handle", path, 16));
		string expected = StructureWriteValidation.Text(input, "expected_name", path, 255);
		if (operation == "rename_layout")
		{
			string name = StructureWriteValidation.Text(input, "name", path, 255);
			if (!BlockWriteValidation.OrdinaryName(name) || string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase)) throw StructureWriteValidation.Invalid(path + ".name", "Expected an ordinary paper layout name; Model is reserved.", "INVALID_ARGUMENT");
			// The check is against expected_name ignoring case, so "Sheet1" to "SHEET1" is
			// rejected as a case-only rename.
			if (string.Equals(expected, name, StringComparison.OrdinalIgnoreCase)) throw StructureWriteValidation.Invalid(path + ".name", "Specify a different layout name; case-only/no-op rename is not supported.", "INVALID_ARGUMENT");
			return new RenameLayoutEdit(handle, expected, name);
		}
		JsonElement properties = StructureWriteValidation.Required(input, "properties", path);
		StructureWriteValidation.Shape(properties, path + ".properties", "tab_order");
		JsonElement order = StructureWriteValidation.Required(properties, "tab_order", path + ".properties");
		// TryGetInt32 fails for 2.5 or values beyond Int32, and tab < 1 excludes zero and
		// negatives, so paper-tab positions start at 1.
		if (order.ValueKind != JsonValueKind.Number || !order.TryGetInt32(out int tab) || tab < 1) throw StructureWriteValidation.Invalid(path, "tab_order requires a positive integer paper-tab position.", "INVALID_ARGUMENT");
		return new SetLayoutPropertiesEdit(handle, expected, new LayoutChanges(tab));
	}
	/// <summary>Reject mixing a layout edit with anything else.</summary>
	public static void Batch(IReadOnlyCollection<StructureEdit> edits)
	{
		// A single rename passes; a rename together with any other edit, including a second
		// rename, has Count 2 and fails. Batches without layout edits are not limited by this
		// check.
		if (edits.Any(e => e is RenameLayoutEdit or SetLayoutPropertiesEdit) && edits.Count != 1) throw StructureWriteValidation.Invalid("operations", "Edit one existing layout in a separate request; tab order may move its neighboring paper tabs.", "INVALID_OPERATION_ORDER");
	}
}
