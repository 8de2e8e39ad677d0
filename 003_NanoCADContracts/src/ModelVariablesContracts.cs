/*
 * Classifies native model-variable type strings and validates the JSON arguments of a one-body
 * model-variables request. SameTypeOrTargetReference compares comma-separated type lists.
 * ModelVariablesValidation.Parse turns the single handle into a handles array and normalizes an
 * optional brace-form ID. It then hands the remaining keys to the shared "inspect_objects" parser
 * and attaches the ID to the result. WriteValidation routes a write operation name to its parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Exact one-object wire values of a user variable change.</summary>
public sealed record ModelUserVariableChange(
    EntityRef source_ref,
    string variable_id,
    string name,
    string expression,
    double value,
    string value_unit);

/// <summary>Shared local/bridge classifier for native metadata.</summary>
public static class ModelVariableMetadata
{
    /// <summary>Returns true only for "User" or "User, Reference".</summary>
    public static bool IsUser(string type) =>
        type is "User" or "User, Reference";

    /// <summary>Bridges a body's sketch or extrusion variable edit.</summary>
    public static bool SameTypeOrTargetReference(
        string before,
        string after,
        bool target,
        bool references,
        bool provedSketchDriver = false)
    {
        // Identical strings pass before the target check, so unchanged non-target types are
        // accepted.
        if (before == after)
        {
            return true;
        }

        // A changed type is tolerated only on the target.
        if (!target)
        {
            return false;
        }

        // Splitting with trimmed entries turns "User, Reference" into {User, Reference}; matching
        // is ordinal and case-sensitive.
        var left = before.Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        var right = after.Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        // Since && binds tighter than ||, a mismatch between the after side's Reference flag and
        // references rejects on its own. Otherwise both sides must share Model3D, or User, or
        // Dim2DConstraint when provedSketchDriver is set. Example: "User" to "User, Reference"
        // with target and references true passes here.
        if ((!left.Contains("Model3D") || !right.Contains("Model3D"))
            && (!left.Contains("User") || !right.Contains("User"))
            && (!provedSketchDriver
                || !left.Contains("Dim2DConstraint") || !right.Contains("Dim2DConstraint"))
            || right.Contains("Reference") != references)
        {
            return false;
        }
        // With Reference dropped, the remaining kinds must match exactly, so the example ends as
        // {User} = {User}, giving true.
        left.Remove("Reference");
        right.Remove("Reference");
        return left.SetEquals(right);
    }
}

/// <summary>Exact one-body wire parser for model variables.</summary>
public static class ModelVariablesValidation
{
    /// <summary>Accepts one body handle, optionally one distinct native ID.</summary>
    public static Arguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object || input.EnumerateObject().Any(p =>
            p.Name is not ("bridge_instance_id" or "document_id" or "expected_revision" or "handle" or
                "feature_id" or "variable_id")))
        {
            throw new DomainException("INVALID_ARGUMENT",
                "Use a body handle and optionally one feature_id or variable_id with the current drawing context.");
        }
        // EnumerateObject yields repeated names separately, so TryAdd is what detects duplicates.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
        {
            if (!values.TryAdd(property.Name, property.Value))
            {
                throw new DomainException("INVALID_ARGUMENT", "Duplicate argument: " + property.Name);
            }
        }
        // The handle is removed so the shared parser sees only the one-element handles array added
        // below.
        if (!values.Remove("handle", out var handle) || handle.ValueKind != JsonValueKind.String)
        {
            throw new DomainException("INVALID_ARGUMENT", "A Mc3dSolid body handle is required.");
        }
        values.Add("handles", Wire.Element(new[] { handle.GetString()! }));

        // Removing the field keeps feature_id and variable_id away from the shared parser.
        string? Id(string field)
        {
            if (!values.Remove(field, out var value))
            {
                return null;
            }
            // Only the "B" format, with braces, is accepted, and the empty GUID is rejected.
            if (value.ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(value.GetString(), "B", out var parsed)
                || parsed == Guid.Empty)
            {
                throw new DomainException("INVALID_ARGUMENT", field + " requires a current native ID in braces.");
            }
            // Upper-casing the braced form lets lowercase input compare equal to native IDs.
            return parsed.ToString("B").ToUpperInvariant();
        }

        var feature = Id("feature_id");
        var variable = Id("variable_id");
        if (feature is not null && variable is not null)
        {
            throw new DomainException("INVALID_ARGUMENT", "Choose one feature_id or variable_id.");
        }
        // Only bridge_instance_id, document_id, expected_revision and handles can remain at this
        // point.
        var args = Validation.Parse("inspect_objects", Wire.Element(values));
        if (args.BridgeId is null || args.ExpectedRevision is null)
        {
            throw new DomainException("INVALID_ARGUMENT", "Model variables requires explicit bridge/document/revision.");
        }
        // The with expression returns a copy carrying at most one of the two IDs.
        return args with { VariableFeatureId = feature, ImpactVariableId = variable };
    }
}

/// <summary>Planner-side edit-operation registry.</summary>
public static class WriteValidation
{
    /// <summary>Parses write arguments for a known write operation.</summary>
    public static IOperationArguments Parse(string operation, JsonElement input) => operation switch
    {
        "create_entities" => CreateValidation.Parse(input),
        "modify_entities" => ModifyValidation.Parse(input),
        "manage_document" => DocumentValidation.Parse(input),
        "modify_structure" => StructureWriteValidation.Parse(input),
        "set_model_parameter" => ModelParameterValidation.Parse(input),
        "set_view" => CameraChangeValidation.Parse(input),
        _ => throw new DomainException("INVALID_ARGUMENT", "Unknown write operation.")
    };
}
