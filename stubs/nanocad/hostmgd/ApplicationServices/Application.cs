// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.ApplicationServices;

public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

public sealed class SystemVariableChangedEventArgs : EventArgs
{
    public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
    public string Name { get; }
    public bool Changed { get; }
}

public sealed class HostWindow
{
    public bool IsEnabled { get; set; } = true;
    public bool Visible { get; set; } = true;
}

/// <summary>The host application: open drawings, system variables and the idle event of the UI thread.</summary>
public static class Application
{
    static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SCREENSIZE"] = new Point2d(1280, 720),
        ["PICKFIRST"] = (short)1,
    };

    /// <summary>The host's main window; disabled while a modal dialog is up (never, in the stand-in).</summary>
    public static HostWindow MainWindow { get; } = new();

    public static DocumentCollection DocumentManager { get; } = new();
    public static event EventHandler Idle;
    public static event SystemVariableChangedEventHandler SystemVariableChanged;

    /// <summary>Reads a variable; CTAB, CVPORT and DBMOD follow the active drawing.</summary>
    public static object GetSystemVariable(string name)
    {
        var doc = DocumentManager.MdiActiveDocument;
        switch (name.ToUpperInvariant())
        {
            case "CVPORT":
                if (doc == null) return (short)2;
                return doc.Database.TileMode ? (short)2 : doc.PaperModelViewport ? (short)2 : (short)1;
            case "CTAB":
                return doc == null ? "Model" : LayoutManager.Current.CurrentLayout;
            case "DBMOD":
                return doc == null ? (short)0 : (short)(doc.Modified ? 1 : 0);
            case "CMDACTIVE":
                return (short)(EditorInput.Editor.ActiveCommands > 0 ? 1 : 0);
            case "DWGNAME":
                return doc == null ? "" : Path.GetFileName(doc.Name);
        }
        lock (Variables) return Variables.TryGetValue(name, out var value) ? value : null;
    }

    public static void SetSystemVariable(string name, object value)
    {
        if (string.Equals(name, "CVPORT", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument is { } doc)
            doc.PaperModelViewport = Convert.ToInt32(value) != 1;
        else lock (Variables) Variables[name] = value;
        OnSystemVariableChanged(name);
    }

    internal static void OnSystemVariableChanged(string name) => SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));

    /// <summary>Raised by the host loop on the UI thread whenever it has no queued work.</summary>
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
