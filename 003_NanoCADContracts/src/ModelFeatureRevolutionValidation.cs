using System.Linq;

namespace NanoCAD.Contracts;

public static class ModelFeatureRevolutionValidation
{
    /// <summary>An add_model_revolution request has one operation; mixing it with others is an invalid order, not a mergeable batch.</summary>
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // An empty list passes. A revolution spec beside any other edit, even a second revolution,
        // is refused.
        if (edits.Any(edit => edit is ModelFeatureRevolutionSpec) && edits.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "add_model_revolution must be the sole operation in its request.", retryable: false);
    }
}
