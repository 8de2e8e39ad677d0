using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using NanoCAD.McpServer;

namespace NanoCAD.Tests;

// Starts the program as README says: the stand-in host nCad.exe with the bridge DLL, and the MCP
// server over stdio, both with a private data folder, then drives tools as an MCP client does.
sealed class JobSession : IAsyncDisposable
{
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif
    readonly Process _host;
    readonly BlockingCollection<string> _hostLines = new();
    public string Data { get; }
    public McpClient Client { get; private set; } = null!;

    JobSession(Process host, string data) { _host = host; Data = data; }

    static string Root([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    // Where the solution build puts a project's output: <artifacts>/bin/<project>/<config>/ or <folder>/bin/<Config>/net10.0/.
    static string Output(string project, string folder, string file)
    {
        var candidates = new List<string>();
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            candidates.Add(Path.Combine(dir.FullName, "bin", project, Configuration.ToLowerInvariant(), file));
        candidates.Add(Path.Combine(Root(), folder, "bin", Configuration, "net10.0", file));
        return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException(file + " is not built: " + string.Join(", ", candidates));
    }

    public static Task<JobSession> StartAsync(params string[] hostArguments) => StartAsync(null, hostArguments);

    // responseMode sets NANOCAD_MCP_RESPONSE_MODE for the server (null: unset, compact mode).
    public static async Task<JobSession> StartAsync(string? responseMode, string[] hostArguments)
    {
        var data = Directory.CreateTempSubdirectory("nanocad-job-").FullName;
        var start = new ProcessStartInfo(Output("nCad", "stubs/nanocad/nCad", "nCad.exe"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Output("NanoCADBridge", "002_NanoCADBridge", "NanoCADBridge.dll"));
        foreach (var argument in hostArguments) start.ArgumentList.Add(argument);
        start.Environment["XDG_DATA_HOME"] = data;
        var session = new JobSession(Process.Start(start)!, data);
        session._host.OutputDataReceived += (_, e) => { if (e.Data != null) session._hostLines.Add(e.Data); };
        session._host.ErrorDataReceived += (_, e) => { };
        session._host.BeginOutputReadLine();
        session._host.BeginErrorReadLine();
        session.WaitHost("nCad: ready");
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "nanocad", Command = "dotnet", Arguments = [typeof(ToolCatalog).Assembly.Location],
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = data, ["NANOCAD_MCP_RESPONSE_MODE"] = responseMode }
        });
        session.Client = await McpClient.CreateAsync(transport);
        return session;
    }

    string WaitHost(string prefix)
    {
        while (_hostLines.TryTake(out var line, TimeSpan.FromSeconds(30)))
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
            if (line.StartsWith("nCad: error", StringComparison.Ordinal)) throw new InvalidOperationException(line);
        }
        throw new TimeoutException("The host did not answer " + prefix);
    }

    // A host command (README: one per line on the host's stdin); returns its "nCad: ok ..." line.
    public string Host(string command)
    {
        _host.StandardInput.WriteLine(command);
        return WaitHost("nCad: ok");
    }

    // Calls nanocad.<operation> and returns the tool's JSON payload (success or error envelope).
    public async Task<JsonElement> Call(string operation, object arguments)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments));
        var response = await Client.CallToolAsync("nanocad." + operation, values);
        return JsonDocument.Parse(((TextContentBlock)response.Content[0]).Text).RootElement.Clone();
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        if (!_host.HasExited) { _host.StandardInput.WriteLine("quit"); if (!_host.WaitForExit(10_000)) _host.Kill(true); }
        _host.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
