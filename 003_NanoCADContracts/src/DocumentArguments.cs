using System.Globalization;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// manage_document arguments. DocumentId and ExpectedRevision are null for new and open; Path is
/// null for new, activate and activate_layout, and for save without Save As.
/// </summary>
public sealed record DocumentArguments(string BridgeId, string OperationId, string Action, string? DocumentId,
    string? ExpectedRevision, string? Path, bool Overwrite, bool ReadOnly, string? LayoutHandle) : IOperationArguments
{
    public string Operation => "manage_document";

    /// <summary>OperationId is left out, as for the other write arguments.</summary>
    public string Fingerprint() => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(new { Operation, BridgeId, Action, DocumentId, ExpectedRevision, Path, Overwrite, ReadOnly, LayoutHandle }, Wire.Json)));
}

/// <summary>Closed grammar of manage_document, one field set per action.</summary>
public static class DocumentValidation
{
    public static readonly string[] Actions = ["new", "open", "activate", "save", "export_dxf", "activate_layout"];

    static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message, false, new { path });

    public static DocumentArguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw Invalid("$", "Expected an object.");
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
            if (!fields.TryAdd(property.Name, property.Value)) throw Invalid("$." + property.Name, "Duplicate field.");
        string? Text(string key, int max, bool required)
        {
            if (!fields.TryGetValue(key, out var value)) return required ? throw Invalid("$." + key, "Required field is missing.") : null;
            if (value.ValueKind != JsonValueKind.String) throw Invalid("$." + key, "Expected string.");
            var text = value.GetString()!;
            if (text.Length == 0 || text.Length > max || text.Any(char.IsControl)) throw Invalid("$." + key, $"Expected 1-{max} characters without control characters.");
            return text;
        }
        string Id(string key) => Guid.TryParseExact(Text(key, 36, true), "D", out var id) && id != Guid.Empty
            ? id.ToString("D") : throw Invalid("$." + key, "Expected a UUID.");
        bool Flag(string key)
        {
            if (!fields.TryGetValue(key, out var value)) return false;
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid("$." + key, "Expected boolean.");
            return value.GetBoolean();
        }

        var action = Text("action", 32, true)!;
        if (!Actions.Contains(action)) throw Invalid("$.action", "Use new, open, activate, save, export_dxf or activate_layout.");
        // The allowed fields follow the action, as in the published input schema.
        var allowed = new List<string> { "bridge_instance_id", "operation_id", "action" };
        bool existing = action is not ("new" or "open");
        if (existing) allowed.AddRange(["document_id", "expected_revision"]);
        if (action is "open" or "save" or "export_dxf") allowed.Add("path");
        if (action == "open") allowed.Add("read_only");
        if (action is "save" or "export_dxf") allowed.Add("overwrite");
        if (action == "activate_layout") allowed.Add("layout_handle");
        foreach (var key in fields.Keys)
            if (!allowed.Contains(key)) throw Invalid("$." + key, "Unknown field for action " + action + ".");

        var bridge = Id("bridge_instance_id");
        var operation = Id("operation_id");
        string? document = existing ? Id("document_id") : null;
        string? revision = null;
        if (existing)
        {
            revision = Text("expected_revision", 20, true)!;
            // Leading zeros are dropped so the revision compares equal to the one the bridge reports.
            if (revision.Any(c => c is < '0' or > '9') || !ulong.TryParse(revision, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                throw Invalid("$.expected_revision", "expected_revision must be a decimal uint64 string.");
            revision = number.ToString(CultureInfo.InvariantCulture);
        }
        var path = Text("path", 240, action is "open" or "export_dxf");
        if (path != null) path = NormalizePath(path, action);
        string? layout = action == "activate_layout" ? Validation.NormalizeHandle(Text("layout_handle", 16, true)!) : null;
        return new DocumentArguments(bridge, operation, action, document, revision, path, Flag("overwrite"), Flag("read_only"), layout);
    }

    /// <summary>
    /// Accepts a fully qualified local file path of at most 240 characters: a DWG or DXF for open,
    /// a DWG for save and a DXF for export_dxf. Returns the full path.
    /// </summary>
    public static string NormalizePath(string path, string action)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 240 || path.Any(char.IsControl) || path.StartsWith(@"\\", StringComparison.Ordinal) || !System.IO.Path.IsPathFullyQualified(path))
            throw new DomainException("INVALID_PATH", "Use an absolute local drive path of at most 240 characters; network/device/relative paths are outside this route.", false, null);
        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        bool supported = action switch
        {
            "open" => extension is ".dwg" or ".dxf",
            "export_dxf" => extension == ".dxf",
            _ => extension == ".dwg"
        };
        if (!supported) throw new DomainException("UNSUPPORTED_FORMAT", action == "open" ? "Open a .dwg or .dxf file." : action == "export_dxf" ? "Export to a .dxf path." : "Save to a .dwg path.", false, null);
        return System.IO.Path.GetFullPath(path);
    }
}

/// <summary>File-system preconditions of document open, save and export.</summary>
public static class DocumentFilePolicy
{
    /// <param name="source">True for a file that is read (open), false for a destination.</param>
    /// <param name="overwrite">Whether an existing destination may be replaced.</param>
    public static void Check(string path, bool source, bool overwrite)
    {
        if (source)
        {
            if (!File.Exists(path)) throw new DomainException("FILE_NOT_FOUND", "The drawing file does not exist.", false, new { path });
            return;
        }
        var directory = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            throw new DomainException("DIRECTORY_NOT_FOUND", "The destination folder does not exist.", false, new { path });
        if (Directory.Exists(path)) throw new DomainException("INVALID_PATH", "The destination is a folder.", false, new { path });
        if (File.Exists(path) && !overwrite)
            throw new DomainException("FILE_EXISTS", "The destination exists; set overwrite=true to replace it.", false, new { path });
    }
}
