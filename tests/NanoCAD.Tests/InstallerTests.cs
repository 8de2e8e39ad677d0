using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

namespace NanoCAD.Tests;

// Runs the built installer (004_part, Setup.exe) as the README says: `xvfb-run -a mono Setup.exe`
// from stubs/powershell, where it finds the PowerShell stand-in.
public class InstallerTests
{
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif

    static string Root([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    // Where the solution build puts Setup.exe: <artifacts>/bin/Installer/<config>/ or 004_part/bin/<Config>/net48/.
    static string Installer()
    {
        var candidates = new List<string>();
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            candidates.Add(Path.Combine(dir.FullName, "bin", "Installer", Configuration.ToLowerInvariant(), "Setup.exe"));
        candidates.Add(Path.Combine(Root(), "004_part", "bin", Configuration, "net48", "Setup.exe"));
        return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("Setup.exe is not built: " + string.Join(", ", candidates));
    }

    static int Run(string exe, string dataHome, params string[] args)
    {
        var start = new ProcessStartInfo("xvfb-run") { WorkingDirectory = Path.Combine(Root(), "stubs", "powershell"), RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-a", "mono", exe }.Concat(args)) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = dataHome;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(180_000)) { process.Kill(true); Assert.Fail("installer did not finish: " + exe); }
        process.WaitForExit();
        return process.ExitCode;
    }

    static void InTemp(Action<string> test)
    {
        var temp = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try { test(temp); }
        finally { Directory.Delete(temp, true); }
    }

    [Fact]
    public void Verify_into_a_new_folder_extracts_checks_and_plans() => InTemp(temp =>
    {
        var folder = Path.Combine(temp, "new");
        Assert.Equal(0, Run(Installer(), Path.Combine(temp, "data"), "--verify", folder));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
        using var verification = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "bootstrapper-verification.json")));
        Assert.True(verification.RootElement.GetProperty("verified").GetBoolean());
        Assert.Equal(manifest.RootElement.GetProperty("files").GetArrayLength(), verification.RootElement.GetProperty("files").GetInt32());
        Assert.Contains("Plan: install", File.ReadAllText(Path.Combine(folder, "setup.log")));
        Assert.False(Directory.Exists(Path.Combine(temp, "data", "NanoCADMcp", "server")));
    });

    [Fact]
    public void Gui_install_copies_the_server_and_the_bridge_into_the_user_folder() => InTemp(temp =>
    {
        var data = Path.Combine(temp, "Иван");
        Assert.Equal(0, Run(Installer(), data));
        Assert.True(File.Exists(Path.Combine(data, "NanoCADMcp", "server", "NanoCAD.McpServer.dll")));
        var bridge = Path.Combine(data, "NanoCADMcp", "bridge", "NanoCADBridge.dll");
        Assert.True(File.Exists(bridge));
        Assert.Equal(bridge, File.ReadAllText(Path.Combine(data, "NanoCADMcp", "bridge.txt")).Trim());
    });

    [Fact]
    public void Verify_into_an_existing_folder_fails_and_writes_the_error_file() => InTemp(temp =>
    {
        var folder = Path.Combine(temp, "old");
        Directory.CreateDirectory(folder);
        Assert.Equal(1, Run(Installer(), Path.Combine(temp, "data"), "--verify", folder));
        Assert.Contains("already exists", File.ReadAllText(folder + ".error.txt"));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    });

    [Fact]
    public void A_damaged_embedded_package_is_refused() => InTemp(temp =>
    {
        var bytes = File.ReadAllBytes(Installer());
        var zip = bytes.AsSpan().IndexOf("PK\u0003\u0004"u8);
        Assert.True(zip > 0);
        bytes[zip + 14] ^= 0xFF;
        var damaged = Path.Combine(temp, "Setup.exe");
        File.WriteAllBytes(damaged, bytes);
        var folder = Path.Combine(temp, "new");
        Assert.Equal(1, Run(damaged, Path.Combine(temp, "data"), "--verify", folder));
        Assert.Contains("damaged", File.ReadAllText(folder + ".error.txt"));
        Assert.False(File.Exists(Path.Combine(folder, "manifest.json")));
    });
}
