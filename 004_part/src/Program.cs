/*
 * Extracts a zip package embedded in the executable into a new folder, checks it, and runs the
 * Setup.ps1 script it contains. With no arguments Main shows a small progress window. With
 * "--verify <folder>" it runs without a window into the given folder. The payload's SHA-256 is
 * compared with BuildInfo.PayloadSha256 before extraction, each entry path goes through Confined,
 * and VerifyFiles then rehashes the files listed in manifest.json. The PowerShell output is saved
 * to setup.log, and Main returns 0 on success, 1 on failure and 2 on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Verification needs exactly two arguments with "--verify" first, and args[1] is then the
        // target folder. Any other non-empty argument list is rejected below.
        bool verificationMode = args.Length == 2 && args[0] == "--verify";
        Form form = null;
        try
        {
            if (args.Length != 0 && !verificationMode)
                throw new ArgumentException("Unknown installer arguments.");
            if (!Environment.Is64BitOperatingSystem)
                throw new InvalidOperationException("Windows x64 is required.");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The FormClosing handler sets this when the user closes the window. It is only
            // checked between zip entries and after file verification, so a close during a file
            // copy takes effect at the next check.
            bool cancelled = false;
            ProgressBar bar = null;
            if (!verificationMode)
            {
                form = new Form();
                form.Text = "nanoCAD MCP Setup";
                form.ClientSize = new System.Drawing.Size(470, 120);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.Controls.Add(new Label { Text = "Preparing local installation...", Left = 22, Top = 22, Width = 420, Height = 24 });
                bar = new ProgressBar { Left = 22, Top = 62, Width = 420, Height = 22 };
                form.Controls.Add(bar);
                form.FormClosing += delegate { cancelled = true; };
                form.Show();
                // No message loop runs on this thread, so this lets the window paint before the
                // blocking work starts.
                Application.DoEvents();
            }
            // Normal runs get a fresh GUID-named folder, so the existence check below mainly stops
            // verification mode from writing into an existing path.
            string folder = verificationMode
                ? Path.GetFullPath(args[1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NanoCADMcp", "SetupCache", "465-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(folder) || File.Exists(folder)) throw new IOException("The preparation folder already exists; its contents will not be changed.");
            Directory.CreateDirectory(folder);
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (payload == null) throw new InvalidDataException("The embedded package is missing.");
                // Hashing reads the resource stream to its end, so it must be rewound before
                // ZipArchive reads it.
                if (!string.Equals(Hash(payload), BuildInfo.PayloadSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The embedded package is damaged. Obtain a fresh copy of the installer.");
                payload.Position = 0;
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count > 4096) throw new InvalidDataException("The package contains too many files.");
                    long total = 0;
                    int completed = 0;
                    HashSet<string> pathsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        Application.DoEvents();
                        if (cancelled) throw new OperationCanceledException();
                        // The total adds up the declared uncompressed lengths. Once it passes 512
                        // MiB, or a name contains a colon, extraction stops and any files already
                        // written stay in the folder.
                        total += entry.Length;
                        if (total > 512L * 1024 * 1024 || entry.FullName.Contains(":")) throw new InvalidDataException("Invalid file size or path.");
                        string target = Confined(folder, entry.FullName);
                        // Targets are compared after full resolution and without regard to case,
                        // so "a/B.txt" and "A/b.txt" count as duplicates.
                        if (!pathsSeen.Add(target)) throw new InvalidDataException("Duplicate file path in the package.");
                        // An entry with an empty Name has a FullName ending in a slash, and is
                        // created as a directory.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // FileMode.CreateNew throws if the file already exists instead of
                            // overwriting it.
                            using (Stream source = entry.Open())
                            using (FileStream destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                                source.CopyTo(destination);
                        }
                        // This uses integer division, so with 200 entries the third entry sets
                        // 3*100/200 = 1. Math.Min keeps the value within the bar's default maximum
                        // of 100.
                        if (bar != null) bar.Value = Math.Min(100, ++completed * 100 / archive.Entries.Count);
                    }
                }
            }
            // This checks the extracted files on disk, not the zip. The returned count appears in
            // the verification JSON.
            int verified = VerifyFiles(folder);
            if (cancelled) throw new OperationCanceledException();

            string windowsPowerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(windowsPowerShell);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = folder;
            // Verification runs the script in Plan mode and normal runs use Gui. The script path
            // is quoted so folders containing spaces still work.
            startInfo.Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + Path.Combine(folder, "Setup.ps1") + "\" -Mode " + (verificationMode ? "Plan" : "Gui");
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // This clears the variable for this process only, so the PowerShell child does not
            // inherit the current value.
            Environment.SetEnvironmentVariable("PSModulePath", null, EnvironmentVariableTarget.Process);
            if (form != null) form.Hide();
            Process process = Process.Start(startInfo);
            using (process)
            {
                // Both pipes are drained asynchronously before WaitForExit, so a full buffer on
                // either one cannot stall the child.
                Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> standardError = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                // The log is written before the exit code is checked, so failed runs leave it
                // behind too.
                File.WriteAllText(Path.Combine(folder, "setup.log"), standardOutput.Result + Environment.NewLine + standardError.Result, Encoding.UTF8);
                if (process.ExitCode != 0) throw new InvalidOperationException("Setup did not complete. Log: " + Path.Combine(folder, "setup.log"));
            }
            if (verificationMode) File.WriteAllText(Path.Combine(folder, "bootstrapper-verification.json"), "{\"verified\":true,\"files\":" + verified + ",\"mode\":\"extract_hash_and_plan_only\",\"installed\":false}", Encoding.UTF8);
            return 0;
        }
        catch (OperationCanceledException) { return 2; }
        catch (Exception ex)
        {
            // The error file sits next to the target folder, named from args[1]. A failure to
            // write it is swallowed so that exit code 1 is still returned.
            if (verificationMode)
            {
                try { File.WriteAllText(args[1] + ".error.txt", ex.ToString(), Encoding.UTF8); } catch { }
            }
            else
            {
                string message = "Setup could not start. Please try again. If the problem continues, obtain a fresh copy of the installer or contact support.";
                if (!Environment.Is64BitOperatingSystem) message = "This installer requires 64-bit Windows.";
                try
                {
                    // If any step of writing the log fails, the message box still appears, just
                    // without the path.
                    string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NanoCADMCP", "Logs");
                    Directory.CreateDirectory(log);
                    string file = Path.Combine(log, "setup-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(file, ex.ToString(), Encoding.UTF8);
                    message += "\r\n\r\nDetails for support: " + file;
                }
                catch { }
                MessageBox.Show(message, "nanoCAD MCP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
        finally { if (form != null) form.Dispose(); }
    }
    /// <summary>
    /// Resolves an archive or manifest path under root and throws if the result escapes it. For
    /// example, with root C:\x, "../y" resolves to C:\y, which does not start with C:\x\, so it
    /// throws.
    /// </summary>
    private static string Confined(string root, string relativePath)
    {
        // The trailing separator stops a sibling such as C:\x2 from passing the prefix test for
        // root C:\x.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The file path is outside the package folder.");
        return candidate;
    }
    /// <summary>
    /// This returns uppercase hex with the dashes removed, and callers compare it without regard to
    /// case.
    /// </summary>
    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    private static int VerifyFiles(string directory)
    {
        // The manifest may be at most 4194304 characters long, or deserialization fails.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
        Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "manifest.json")));
        // A manifest without a "platform" key throws from the indexer, and Main reports that as a
        // failure.
        if ((string)manifest["platform"] != "win-x64") throw new InvalidDataException("Unsupported package platform.");
        int files = 0;
        // Each item must provide "path" and "sha256". Only listed files are checked, so extracted
        // files missing from the list are not verified.
        foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)manifest["files"])
        {
            using (FileStream stream = File.OpenRead(Confined(directory, (string)item["path"])))
                if (!string.Equals(Hash(stream), (string)item["sha256"], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Damaged file: " + item["path"]);
            // The count covers manifest entries, so a path listed twice is counted twice.
            files++;
        }
        return files;
    }
}
