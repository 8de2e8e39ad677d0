namespace NanoCADBridge {
    /// <summary>
    /// Defines no members and is not referenced by the dispatcher or the text style reader.
    /// </summary>
    internal static class CadEraseAssessment444 {
        /// <summary>
        /// inspect_objects erase_assessment: runs the same admission the Model Space erase write
        /// runs (native-owned bodies through their eraser, others through the ordinary modify
        /// preflight) on the complete handle set, inside the read transaction, and reports the
        /// first blocker instead of throwing.
        /// </summary>
        internal static EraseAssessment444 Read(NanoCAD.Contracts.Arguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, string instance, System.Threading.CancellationToken cancellation) {
            void Cancel() => cancellation.ThrowIfCancellationRequested();
            var handles = args.Handles.Select(NanoCAD.Contracts.Validation.NormalizeHandle).ToArray();
            var request = new NanoCAD.Contracts.ModifyArguments(instance, state.Id, state.Revision, "erase_assessment", "mm",
                new NanoCAD.Contracts.EditSpec[] { new NanoCAD.Contracts.EraseSpec(handles) });
            try {
                if (ModelBodyEraseWriter429.Handles(request, state, tx))
                    return ModelBodyEraseWriter429.ReadAssessment(request, state, tx, Cancel);
                var resolved = CadModifier.Resolve(request, state.Document.Database, tx, Cancel);
                CadModifier.Preview(request, resolved, tx, Cancel);
                var targets = handles.Select(handle => {
                    Cancel();
                    var entity = (Teigha.DatabaseServices.Entity)tx.GetObject(resolved.Sources[handle], Teigha.DatabaseServices.OpenMode.ForRead);
                    var type = EntityAdapter.Summary(entity, entity.OwnerId, instance, state.Id, false).type;
                    return new EraseAssessmentTarget444(new NanoCAD.Contracts.EntityRef(instance, state.Id, handle), type, "ordinary", null, System.Array.Empty<string>());
                }).ToArray();
                return EraseAssessment444.Eligible(handles, targets, System.Array.Empty<string>());
            }
            catch (NanoCAD.Contracts.DomainException error) {
                return EraseAssessment444.Failed(handles, error.Error.retryable ? "unavailable" : "blocked", error.Error);
            }
        }
    }
}
