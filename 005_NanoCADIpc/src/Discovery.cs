using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Finds local bridges. A running bridge publishes its descriptor as Root/bridges/{id}.json
/// (BridgeListener) and removes it on dispose; only descriptors of live processes are listed.
/// </summary>
public static class Discovery
{
    /// <summary>Per-user folder shared by server and bridge (logs/, drawing-inputs/, bridges/).</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "NanoCADMcp");

    internal static string Bridges => Path.Combine(Root, "bridges");

    internal static string FileOf(string bridgeInstanceId) => Path.Combine(Bridges, bridgeInstanceId + ".json");

    /// <summary>Describes this process as a bridge with a pipe name unique to the instance.</summary>
    public static Descriptor Describe(string bridgeInstanceId, string hostVersion)
    {
        using var self = Process.GetCurrentProcess();
        return new Descriptor(ComponentVersions.Protocol, bridgeInstanceId, "nanocad-mcp-" + bridgeInstanceId, Environment.ProcessId,
            self.StartTime.ToUniversalTime().Ticks, self.SessionId, hostVersion, ComponentVersions.Bridge, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Live bridges only; descriptors of ended (or reused) processes are skipped and removed.</summary>
    public static IEnumerable<Descriptor> List()
    {
        if (!Directory.Exists(Bridges)) return Array.Empty<Descriptor>();
        var live = new List<Descriptor>();
        foreach (var file in Directory.EnumerateFiles(Bridges, "*.json"))
        {
            Descriptor? descriptor;
            // A file being replaced or written may be unreadable for a moment; it is skipped, not removed.
            try { descriptor = JsonSerializer.Deserialize<Descriptor>(File.ReadAllBytes(file), Wire.Json); }
            catch (Exception error) when (error is JsonException or IOException) { continue; }
            if (descriptor?.bridge_instance_id is null || descriptor.pipe_name is null) continue;
            if (IsLive(descriptor)) live.Add(descriptor);
            else try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return live;
    }

    /// <summary>
    /// The named bridge, or the only live one when no ID is given. None is BRIDGE_UNAVAILABLE
    /// (retryable); several without an ID ask for bridge_instance_id.
    /// </summary>
    public static Descriptor Choose(string? bridgeId)
    {
        var live = List().ToArray();
        if (bridgeId is not null)
            return live.FirstOrDefault(d => d.bridge_instance_id == bridgeId) ?? throw new DomainException("BRIDGE_UNAVAILABLE",
                "No running nanoCAD bridge has this bridge_instance_id; call get_status for the current bridges.", true);
        if (live.Length == 1) return live[0];
        if (live.Length == 0) throw new DomainException("BRIDGE_UNAVAILABLE", "No nanoCAD bridge is running. Open nanoCAD and finish any startup dialogs, then retry.", true);
        throw InputError.Create("$.bridge_instance_id", "Required with multiple local bridges; choose one from get_status.",
            live.Select(d => d.bridge_instance_id).ToArray());
    }

    /// <summary>Same process ID and start time. Start times are compared to 1 s because some platforms derive them from the boot time.</summary>
    static bool IsLive(Descriptor descriptor)
    {
        try
        {
            using var process = Process.GetProcessById(descriptor.process_id);
            return !process.HasExited && Math.Abs(process.StartTime.ToUniversalTime().Ticks - descriptor.process_start_utc_ticks) < TimeSpan.TicksPerSecond;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException) { return false; }
    }

    /// <summary>Writes the descriptor atomically (temporary file, then rename).</summary>
    internal static void Publish(Descriptor descriptor)
    {
        LocalSecurity.SecureDirectory(Root); LocalSecurity.SecureDirectory(Bridges);
        var file = FileOf(descriptor.bridge_instance_id);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(descriptor, Wire.Json));
        File.Move(temporary, file, true);
    }

    internal static void Unpublish(Descriptor descriptor)
    {
        try { File.Delete(FileOf(descriptor.bridge_instance_id)); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
