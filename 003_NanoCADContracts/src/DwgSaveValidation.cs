namespace NanoCAD.Contracts;

/// <summary>Precedes persistent file creation: linetypes with more than 255 elements block DWG saving.</summary>
public static class DwgSaveValidation
{
    public static void RequireLinetypeElementCount(int count)
    {
        // A negative count is treated as a failed read, not as unsupported content.
        if (count < 0) throw new DomainException("OBJECT_READ_FAILED", "Invalid linetype element count; DWG save was not started.");
        // Exactly 255 elements still passes.
        if (count > 255) throw new DomainException("UNSUPPORTED_DWG_CONTENT", "DWG saving is blocked: a linetype exceeds 255 elements and this host loses its pattern on SaveAs/readback. Source and destination are unchanged.");
    }
}
