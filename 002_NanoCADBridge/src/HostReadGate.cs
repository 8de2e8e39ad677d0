using HostMgd.ApplicationServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Cheap, side-effect-free checks called from every idle pump before the bridge touches a
/// drawing.
/// </summary>
internal static class HostReadGate
{
    /// <summary>False when the host main window is missing or disabled by a modal dialog.</summary>
    public static bool IsWindowAvailable() => Application.MainWindow is { IsEnabled: true };

    /// <summary>True while any command, including the bridge's own, is active.</summary>
    public static bool IsBusy(Document document) =>
        Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) != 0;

    /// <summary>Implied selection can only be read when PICKFIRST is on.</summary>
    public static void RequireImpliedSelection()
    {
        if (Convert.ToInt32(Application.GetSystemVariable("PICKFIRST")) == 0)
            throw new DomainException("CAPABILITY_UNAVAILABLE", "Implied selection is unavailable while PICKFIRST is off.", false);
    }
}
