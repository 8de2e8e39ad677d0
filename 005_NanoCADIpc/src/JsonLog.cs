using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// One JSON line per call in Discovery.Root/logs/{component}-{yyyyMMdd}.jsonl. Never writes to
/// stdout (the server's stdout is the MCP protocol) and never throws.
/// </summary>
public sealed class JsonLog
{
    const int DetailLimit = 4096;
    static readonly object Gate = new();
    readonly string _component;
    string? _folder;

    public JsonLog(string component) => _component = component;

    public void Write(string operation, string requestId, string outcome, long elapsedMs = 0, string? detail = null, string? operationId = null)
    {
        try
        {
            var now = DateTime.UtcNow;
            var line = JsonSerializer.Serialize(new
            {
                time_utc = now.ToString("O"), component = _component, pid = Environment.ProcessId, operation, request_id = requestId,
                outcome, elapsed_ms = elapsedMs, detail = detail is { Length: > DetailLimit } ? detail[..DetailLimit] : detail, operation_id = operationId
            }, Wire.Json) + "\n";
            lock (Gate)
            {
                _folder ??= LocalSecurity.SecureDirectory(Path.Combine(Discovery.Root, "logs"));
                using var stream = new FileStream(Path.Combine(_folder, $"{_component}-{now:yyyyMMdd}.jsonl"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(Encoding.UTF8.GetBytes(line));
            }
        }
        catch (Exception) { }
    }
}
