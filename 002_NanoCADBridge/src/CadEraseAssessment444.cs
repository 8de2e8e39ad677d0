namespace NanoCADBridge {
    /// <summary>
    /// Defines no members and is not referenced by the dispatcher or the text style reader.
    /// </summary>
    internal static class CadEraseAssessment444 {
    }
}
