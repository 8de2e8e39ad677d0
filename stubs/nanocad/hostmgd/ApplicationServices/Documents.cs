// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
using System.Collections;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;

namespace HostMgd.ApplicationServices;

public delegate void CommandEventHandler(object sender, CommandEventArgs e);
public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

public sealed class CommandEventArgs : EventArgs
{
    public CommandEventArgs(string name) { GlobalCommandName = name; }
    public string GlobalCommandName { get; }
}

public sealed class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public sealed class DocumentLock : IDisposable
{
    public void Dispose() { }
}

/// <summary>The open drawings; one of them is active.</summary>
public sealed class DocumentCollection : IEnumerable
{
    readonly List<Document> _documents = new();
    Document _active;
    int _untitled;

    public event DocumentCollectionEventHandler DocumentCreated;
    public event DocumentCollectionEventHandler DocumentToBeDestroyed;
    public event DocumentCollectionEventHandler DocumentActivated;

    public int Count => _documents.Count;
    public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

    public Document MdiActiveDocument
    {
        get => _active;
        set
        {
            if (value == null || ReferenceEquals(value, _active) || !_documents.Contains(value)) return;
            _active = value;
            HostApplicationServices.WorkingDatabase = value.Database;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }

    /// <summary>A new unnamed drawing (the template name is not used by the stand-in).</summary>
    public Document Add(string template)
    {
        var database = new Database(true, false);
        return Register(new Document(database, "Drawing" + (++_untitled) + ".dwg", false, false));
    }

    /// <summary>Opens a drawing saved in the stand-in's own file format.</summary>
    public Document Open(string fileName, bool forReadOnly)
    {
        var path = Path.GetFullPath(fileName);
        var database = new Database(false, true);
        database.ReadDwgFile(path, forReadOnly ? FileOpenMode.OpenForReadAndAllShare : FileOpenMode.OpenForReadAndWriteNoShare, true, "");
        return Register(new Document(database, path, true, forReadOnly));
    }

    public Document Open(string fileName) => Open(fileName, false);

    Document Register(Document document)
    {
        _documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        MdiActiveDocument = document;
        return document;
    }

    /// <summary>Closes a drawing without saving; another one becomes active.</summary>
    public void Close(Document document)
    {
        if (!_documents.Contains(document)) return;
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        _documents.Remove(document);
        if (ReferenceEquals(_active, document))
        {
            _active = null;
            if (_documents.Count > 0) MdiActiveDocument = _documents[^1];
            else HostApplicationServices.WorkingDatabase = null;
        }
        document.Database.Dispose();
    }
}

/// <summary>An open drawing: its database, editor and command events.</summary>
public sealed class Document
{
    readonly string _untitledName;

    internal Document(Database database, string name, bool named, bool readOnly)
    {
        Database = database;
        _untitledName = named ? null : name;
        IsReadOnly = readOnly;
        Editor = new Editor(this);
        database.ObjectAppended += (_, _) => Modified = true;
        database.ObjectModified += (_, _) => Modified = true;
        database.ObjectErased += (_, _) => Modified = true;
        database.SaveComplete += (_, _) => Modified = false;
        // Header variables of an open drawing (CTAB, TILEMODE, INSUNITS...) are host system variables too.
        database.SystemVariableChanged += (_, e) => Application.OnSystemVariableChanged(e.Name);
    }

    public Database Database { get; }
    public Editor Editor { get; }
    public bool IsReadOnly { get; }
    /// <summary>The file path once the drawing has one, else its untitled name.</summary>
    public string Name => string.IsNullOrEmpty(Database.Filename) ? _untitledName : Database.Filename;
    public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
    public GraphicsManager GraphicsManager { get; } = new();
    internal bool Modified { get; set; }
    /// <summary>True when a model viewport of the current paper layout is active (CVPORT != 1).</summary>
    internal bool PaperModelViewport { get; set; }

    public event CommandEventHandler CommandWillStart;
    public event CommandEventHandler CommandEnded;
    public event CommandEventHandler CommandCancelled;
    public event CommandEventHandler CommandFailed;
    public event EventHandler ImpliedSelectionChanged;

    public DocumentLock LockDocument() => new();

    internal void OnCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
    internal void OnCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
    internal void OnCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
    internal void OnCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
    internal void OnImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Saves in the stand-in's own file format under the given path (the drawing takes that name).</summary>
    public void SaveAs(string path) => Database.SaveAs(Path.GetFullPath(path), DwgVersion.AC1032);
}

/// <summary>Hands out the host's off-screen graphics devices (blank rasters in the stand-in).</summary>
public sealed class GraphicsManager
{
    public Teigha.GraphicsSystem.Device CreateAutoCADOffScreenDevice() => new Teigha.GraphicsSystem.Device();
}
