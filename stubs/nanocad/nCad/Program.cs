// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// nCad.exe <plug-in.dll>... [drawing file] [--control <file>]
// Opens the drawing (or a new one), loads each plug-in as NETLOAD does, calls its
// IExtensionApplication.Initialize on the one UI thread and runs the UI loop until Ctrl-C/SIGTERM
// or `quit`. Host commands come one per line on stdin or appended to the --control file:
//   select <handle>...            set the implied selection of the active drawing (get_selection)
//   attach-pointcloud <file> [dx dy dz]   attach a point cloud (x y z [intensity [class [r g b]]] per line)
//   new | open <path> | save <path> | close | command <NAME> [args...] | quit
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace NCad;

public static class Program
{
    public static int Main(string[] args)
    {
        // The host libraries sit in bin/ beside the program.
        var bin = Path.Combine(AppContext.BaseDirectory, "bin");
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var path = Path.Combine(bin, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
        return Host.Run(args);
    }
}

static class Host
{
    static readonly List<Teigha.Runtime.IExtensionApplication> Applications = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Run(string[] args)
    {
        string drawing = null, control = null;
        var plugins = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--control" && i + 1 < args.Length) control = args[++i];
            else if (args[i].EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) plugins.Add(Path.GetFullPath(args[i]));
            else drawing = args[i];
        }
        HostMgd.ApplicationServices.UiLoop.Enter();
        var documents = HostMgd.ApplicationServices.Application.DocumentManager;
        var active = drawing != null && File.Exists(drawing) ? documents.Open(drawing, false) : documents.Add("");
        Console.WriteLine("nCad: drawing " + active.Name);
        LoadNativeModelHistory();
        foreach (var plugin in plugins)
        {
            try { Load(plugin); }
            catch (Exception error) { Console.Error.WriteLine("nCad: error loading " + plugin + ": " + error); }
        }

        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; HostMgd.ApplicationServices.UiLoop.Stop(); });
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; HostMgd.ApplicationServices.UiLoop.Stop(); };
        new Thread(() =>
        {
            string line;
            try { while ((line = Console.In.ReadLine()) != null) Post(line); } catch (IOException) { }
        }) { IsBackground = true, Name = "stdin" }.Start();
        if (control != null) new Thread(() => Watch(control)) { IsBackground = true, Name = "control" }.Start();
        Console.WriteLine("nCad: ready");
        HostMgd.ApplicationServices.UiLoop.Run();
        foreach (var application in Applications)
        {
            try { application.Terminate(); }
            catch (Exception error) { Console.Error.WriteLine("nCad: Terminate failed: " + error.Message); }
        }
        Console.WriteLine("nCad: stopped");
        return 0;
    }

    /// <summary>
    /// Loads the stand-in of the native model-history module from bin/, hands it the host's functions and
    /// answers a plug-in's load of that module (beside the plug-in, where it is not) with it.
    /// </summary>
    static void LoadNativeModelHistory()
    {
        const string name = "NanoCAD.NativeModelHistory421.dll";
        var path = Path.Combine(AppContext.BaseDirectory, "bin", name);
        if (!File.Exists(path)) return;
        Multicad.Mc3D.NativeModelHistoryHost.Bind(NativeLibrary.Load(path));
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, requested) => Path.GetFileName(requested) == name ? NativeLibrary.Load(path) : 0;
    }

    /// <summary>Loads a plug-in and initializes its extension application, as NETLOAD does.</summary>
    static void Load(string path)
    {
        var assembly = Assembly.LoadFrom(path);
        var declared = assembly.GetCustomAttributes<Teigha.Runtime.ExtensionApplicationAttribute>().Select(a => a.Type);
        var types = declared.Any() ? declared : assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Teigha.Runtime.IExtensionApplication).IsAssignableFrom(t));
        foreach (var type in types)
        {
            var application = (Teigha.Runtime.IExtensionApplication)Activator.CreateInstance(type);
            application.Initialize();
            Applications.Add(application);
            Console.WriteLine("nCad: loaded " + type.FullName + " from " + path);
        }
    }

    /// <summary>Follows lines appended to the control file.</summary>
    static void Watch(string path)
    {
        long read = 0;
        var pending = "";
        while (!HostMgd.ApplicationServices.UiLoop.Stopping)
        {
            try
            {
                if (File.Exists(path))
                {
                    using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (file.Length < read) read = 0;
                    file.Position = read;
                    using var reader = new StreamReader(file);
                    pending += reader.ReadToEnd();
                    read = file.Length;
                    int end;
                    while ((end = pending.IndexOf('\n')) >= 0) { Post(pending[..end]); pending = pending[(end + 1)..]; }
                }
            }
            catch (IOException) { }
            Thread.Sleep(100);
        }
    }

    static void Post(string line) => HostMgd.ApplicationServices.UiLoop.Post(() => Execute(line.Trim()));

    static void Execute(string line)
    {
        if (line.Length == 0) return;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var documents = HostMgd.ApplicationServices.Application.DocumentManager;
        var doc = documents.MdiActiveDocument;
        try
        {
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": HostMgd.ApplicationServices.UiLoop.Stop(); Reply("ok quit"); break;
                case "new": Reply("ok " + documents.Add("").Name); break;
                case "open": Reply("ok " + documents.Open(line[5..].Trim(), false).Name); break;
                case "save": doc.SaveAs(line[5..].Trim()); Reply("ok " + doc.Name); break;
                case "close": documents.Close(doc); Reply("ok closed"); break;
                case "select":
                {
                    var ids = parts.Skip(1).Select(h => doc.Database.TryGetObjectId(new Teigha.DatabaseServices.Handle(Convert.ToInt64(h, 16)), out var id) ? id : throw new ArgumentException("No object with handle " + h)).ToArray();
                    doc.Editor.SetImpliedSelection(ids);
                    Reply("ok selected " + ids.Length);
                    break;
                }
                case "attach-pointcloud":
                {
                    var offset = parts.Length >= 5 ? new Teigha.Geometry.Vector3d(double.Parse(parts[2]), double.Parse(parts[3]), double.Parse(parts[4])) : new Teigha.Geometry.Vector3d(0, 0, 0);
                    var id = HostMgd.PointClouds.PointCloudHost.Attach(doc.Database, Path.GetFullPath(parts[1]), offset);
                    Reply("ok pointcloud " + id.Handle);
                    break;
                }
                case "command": doc.Editor.Command(parts.Skip(1).Cast<object>().ToArray()); Reply("ok command " + parts[1]); break;
                default: Reply("error unknown host command " + parts[0]); break;
            }
        }
        catch (Exception error) { Reply("error " + error.GetType().Name + ": " + error.Message); }
    }

    static void Reply(string text) { Console.WriteLine("nCad: " + text); }
}
