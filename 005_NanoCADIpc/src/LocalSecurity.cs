using System.Security.AccessControl;
using System.Security.Principal;

namespace NanoCAD.Ipc;

/// <summary>Private per-user folders for descriptors, logs and drawing inputs.</summary>
public static class LocalSecurity
{
    /// <summary>
    /// Creates the folder when missing and restricts it to the current user (owner-only mode on
    /// Unix, a protected ACL granting only the current user on Windows). Returns the full path.
    /// </summary>
    public static string SecureDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        var directory = Directory.CreateDirectory(full);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        else File.SetUnixFileMode(full, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return full;
    }
}
