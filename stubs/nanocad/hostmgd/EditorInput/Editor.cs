// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
using System.Reflection;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.EditorInput;

public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

public class PromptResult
{
    internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class PromptSelectionResult : PromptResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null) { Value = value; }
    public SelectionSet Value { get; }
}

public sealed class PromptStringOptions
{
    public PromptStringOptions(string message) { Message = message; }
    public string Message { get; set; }
    public bool AllowSpaces { get; set; }
}

public sealed class SelectionSet
{
    readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) { _ids = ids; }
    public int Count => _ids.Length;
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}

/// <summary>The drawing's editor: current view, implied selection, and commands run by name.</summary>
public sealed class Editor
{
    readonly Document _document;
    readonly Queue<string> _input = new();
    ObjectId[] _implied = Array.Empty<ObjectId>();
    // The current camera of the active viewport.
    Point3d _target = Point3d.Origin;
    Vector3d _direction = Vector3d.ZAxis;
    Point2d _center = new(0, 0);
    double _width = 1280.0 / 720 * 100, _height = 100, _twist, _front, _back;
    ObjectId _visualStyle = ObjectId.Null;
    static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<Type, object> Instances = new();
    static readonly HashSet<Assembly> Scanned = new();

    internal Editor(Document document) { _document = document; }

    /// <summary>Commands running now (nested ones included).</summary>
    internal static int ActiveCommands { get; private set; }

    public Document Document => _document;
    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    /// <summary>The view table record "*Active" in model space, else the layout's overall paper viewport.</summary>
    public ObjectId CurrentViewportObjectId
    {
        get
        {
            var db = _document.Database;
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            if (db.TileMode)
            {
                var table = (ViewportTable)tr.GetObject(db.ViewportTableId, OpenMode.ForRead);
                return table.Has("*Active") ? table["*Active"] : ObjectId.Null;
            }
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
                if (tr.GetObject(id, OpenMode.ForRead) is Viewport) return id;
            return ObjectId.Null;
        }
    }

    /// <summary>A detached (new, not database-resident) copy of the current camera.</summary>
    public ViewTableRecord GetCurrentView() => new()
    {
        Target = _target, ViewDirection = _direction, CenterPoint = _center, Width = _width, Height = _height,
        ViewTwist = _twist, FrontClipDistance = _front, BackClipDistance = _back, VisualStyleId = _visualStyle,
        isNew = true,
    };

    public void SetCurrentView(ViewTableRecord value)
    {
        _target = value.Target; _direction = value.ViewDirection; _center = value.CenterPoint; _width = value.Width;
        _height = value.Height; _twist = value.ViewTwist; _front = value.FrontClipDistance; _back = value.BackClipDistance;
        _visualStyle = value.VisualStyleId;
    }

    /// <summary>
    /// Both methods do nothing here; in the host, Regen regenerates the drawing's display and
    /// UpdateScreen redraws the screen.
    /// </summary>
    public void Regen() { }
    public void UpdateScreen() { }

    public void SwitchToPaperSpace()
    {
        if (_document.Database.TileMode || !_document.PaperModelViewport) return;
        _document.PaperModelViewport = false;
        Application.OnSystemVariableChanged("CVPORT");
    }

    public void SwitchToModelSpace()
    {
        if (_document.Database.TileMode || _document.PaperModelViewport) return;
        _document.PaperModelViewport = true;
        Application.OnSystemVariableChanged("CVPORT");
    }

    public PromptSelectionResult SelectImplied() =>
        new(PromptStatus.OK, new SelectionSet(_implied.Where(id => !id.IsNull && !id.IsErased).ToArray()));

    public void SetImpliedSelection(ObjectId[] ids)
    {
        _implied = ids ?? Array.Empty<ObjectId>();
        _document.OnImpliedSelectionChanged();
    }

    /// <summary>Answers a string prompt with the next queued command argument, else cancels.</summary>
    public PromptResult GetString(PromptStringOptions options) =>
        _input.Count > 0 ? new PromptResult(PromptStatus.OK, _input.Dequeue()) : new PromptResult(PromptStatus.Cancel, "");

    public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

    /// <summary>
    /// Runs a [CommandMethod] command synchronously: the first argument names it, the others answer
    /// its prompts in order.
    /// </summary>
    public void Command(params object[] parameters)
    {
        if (parameters == null || parameters.Length == 0) return;
        var name = Convert.ToString(parameters[0], System.Globalization.CultureInfo.InvariantCulture)!.TrimStart('_', '.');
        // Only [CommandMethod] methods of loaded plug-ins can run, and their prompts are answered
        // from the remaining arguments, whereas the host's Editor.Command sends the command to the
        // command line and also runs its built-in commands.
        var method = Find(name) ?? throw new InvalidOperationException("Unknown command: " + name);
        var saved = _input.ToArray();
        _input.Clear();
        foreach (var value in parameters.Skip(1)) _input.Enqueue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        var global = name.ToUpperInvariant();
        _document.OnCommandWillStart(global);
        Exception failure = null;
        ActiveCommands++;
        try
        {
            object target = null;
            if (!method.IsStatic)
                lock (Instances)
                    if (!Instances.TryGetValue(method.DeclaringType!, out target))
                        Instances[method.DeclaringType!] = target = Activator.CreateInstance(method.DeclaringType!);
            method.Invoke(target, null);
        }
        catch (TargetInvocationException error) { failure = error.InnerException ?? error; }
        finally
        {
            ActiveCommands--;
            _input.Clear();
            foreach (var value in saved) _input.Enqueue(value);
        }
        if (failure == null) _document.OnCommandEnded(global);
        else if (failure is OperationCanceledException) _document.OnCommandCancelled(global);
        else
        {
            Console.Error.WriteLine("Command " + name + " failed: " + failure);
            _document.OnCommandFailed(global);
        }
    }

    /// <summary>Finds a command by the name given in its [CommandMethod] attribute in the loaded assemblies.</summary>
    static MethodInfo Find(string name)
    {
        lock (Commands)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only plug-ins (assemblies built against the host API) declare commands.
                if (assembly.IsDynamic || !Scanned.Add(assembly) || !assembly.GetReferencedAssemblies().Any(a => a.Name == "hostdbmgd")) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                foreach (var attribute in method.CustomAttributes)
                    if (attribute.AttributeType.Name == "CommandMethodAttribute" && CommandName(attribute) is string command)
                        Commands.TryAdd(command, method);
            }
            return Commands.TryGetValue(name, out var found) ? found : null;
        }
    }

    // (name) or (name, flags), or (group, name, ...) when the first two are strings.
    static string CommandName(CustomAttributeData attribute)
    {
        var args = attribute.ConstructorArguments;
        if (args.Count > 1 && args[0].Value is string && args[1].Value is string second) return second;
        return args.Count > 0 ? args[0].Value as string : null;
    }

    /// <summary>
    /// The smallest closed curve of the current space around the point (a circle, or a closed
    /// straight-edged polyline), as a detached copy; with islands, the closed curves inside it too.
    /// </summary>
    public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
    {
        // Only circles and closed polylines of the current space count, a polyline's inside test
        // uses its vertices alone (bulges ignored), and an island is judged by its start point.
        // The host traces boundaries from any bounding curves, as its BOUNDARY command does.
        var result = new DBObjectCollection();
        var db = _document.Database;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        var closed = new List<(Curve Curve, double Area)>();
        foreach (ObjectId id in space)
            if (tr.GetObject(id, OpenMode.ForRead) is Curve curve && (curve is Circle || curve is Polyline { Closed: true }))
                closed.Add((curve, Math.Abs(curve.Area)));
        var outer = closed.Where(c => Inside(c.Curve, seedPoint)).OrderBy(c => c.Area).FirstOrDefault();
        if (outer.Curve == null) return result;
        result.Add((DBObject)outer.Curve.Clone());
        if (detectIslands)
            foreach (var island in closed)
                if (!ReferenceEquals(island.Curve, outer.Curve) && island.Area < outer.Area && !Inside(island.Curve, seedPoint)
                    && Inside(outer.Curve, island.Curve.StartPoint))
                    result.Add((DBObject)island.Curve.Clone());
        return result;
    }

    static bool Inside(Curve curve, Point3d point)
    {
        if (curve is Circle circle)
            return Math.Pow(point.X - circle.Center.X, 2) + Math.Pow(point.Y - circle.Center.Y, 2) < circle.Radius * circle.Radius;
        var polyline = (Polyline)curve;
        bool inside = false;
        int n = polyline.NumberOfVertices;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Point2d a = polyline.GetPoint2dAt(i), b = polyline.GetPoint2dAt(j);
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
}
