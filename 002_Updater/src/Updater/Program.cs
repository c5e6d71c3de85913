using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TankOff.Updater;

/// <summary>
/// Standalone updater. After the game exits, it waits out any file lock on the old
/// executable, overlays the files from the downloaded update zip onto the install
/// directory, then relaunches the game.
///
/// Args:
///   --pid      <int>      game PID to wait for (values &lt;= 0 skip the wait)
///   --zip      <path>     path to the downloaded ZIP package
///   --install  <dir>      install directory to overlay zip files into
///   --exe      <name>     game executable to relaunch afterwards
///   --sha      <hex>      expected SHA-256 of the zip (optional)
///   --no-relaunch         don't relaunch after a successful update
///   --elevated            internal: already re-spawned via UAC, skip elevation
///
/// Exit codes: 0 ok, 1 generic failure, 2 args, 3 verification failed, 4 elevation declined.
/// </summary>
internal static class Program
{
    /// <summary>
    /// STA is kept for the shell-execute launches and the UAC prompt, which go through COM.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var opt = Options.Parse(args);
        // When --install is missing, the log goes to the temp directory so the argument error is
        // still recorded.
        var log = new Logger(Path.Combine(string.IsNullOrEmpty(opt.InstallDir) ? Path.GetTempPath() : opt.InstallDir, "update-log.txt"));

        log.Info($"Updater {ThisVersion()} starting. args: {string.Join(' ', args)}");

        try
        {
            if (string.IsNullOrEmpty(opt.ZipPath) || string.IsNullOrEmpty(opt.InstallDir) || string.IsNullOrEmpty(opt.ExeName))
            {
                log.Error("Missing required args (--zip, --install, --exe). Aborting.");
                return 2;
            }

            // ── 1. Wait for the game to exit ────────────────────────────────
            if (opt.Pid > 0)
            {
                log.Info($"Waiting for game PID {opt.Pid} to exit…");
                WaitForExit(opt.Pid, TimeSpan.FromSeconds(30), log);
            }
            Thread.Sleep(750); // let the OS release image-file mapping after the process dies

            // ── 2. Verify ───────────────────────────────────────────────────
            if (!UpdateCore.VerifyZip(opt.ZipPath, opt.Sha256))
            {
                log.Error($"SHA-256 mismatch on '{opt.ZipPath}'. Update aborted — relaunching existing build.");
                // This relaunch, and the one in the outer handler, ignores --no-relaunch so the
                // player always gets a running build.
                Relaunch(opt, log);
                return 3;
            }
            log.Info("Zip verified (or no hash provided).");

            // ── 3. Apply (with elevation retry on access denied) ────────────
            string staging = Path.Combine(opt.InstallDir, ".update-staging");
            string backup  = Path.Combine(opt.InstallDir, ".update-backup");
            string? self = SelfImagePath(opt);

            // Best-effort: delete leftovers from any earlier relocation (a previous
            // running image that couldn't be deleted while it was mapped). Safe now.
            if (!string.IsNullOrEmpty(self))
                UpdateCore.SweepOldRelocations(opt.InstallDir, Path.GetFileName(self));

            try
            {
                var applied = UpdateCore.ApplyUpdate(opt.ZipPath, opt.InstallDir, staging, backup, selfImagePath: self);
                log.Info($"Applied {applied.Written.Count} file(s) over '{opt.InstallDir}'.");
                if (applied.Skipped.Count > 0)
                    log.Info($"Skipped {applied.Skipped.Count} locked self-image file(s) (still updated everything else; the new updater takes effect next launch): {string.Join(", ", applied.Skipped)}");
            }
            catch (UnauthorizedAccessException) when (!opt.Elevated && !IsElevated())
            {
                log.Info("Access denied applying update. Relaunching updater elevated (UAC)…");
                // This returns before cleanup and relaunch, so the elevated instance does those
                // steps instead.
                return RelaunchElevated(opt, args, log);
            }

            // ── 4. Cleanup staging and temp zip ─────────────────────────────
            TryDelete(() => Directory.Delete(staging, recursive: true), log, "staging");
            TryDelete(() => File.Delete(opt.ZipPath), log, "temp zip");

            // ── 5. Relaunch ─────────────────────────────────────────────────
            if (!opt.NoRelaunch) Relaunch(opt, log);

            log.Info("Update complete.");
            return 0;
        }
        catch (Exception ex)
        {
            log.Error($"Unhandled failure: {ex}");
            try { Relaunch(opt, log); } catch { /* nothing else we can do */ }
            return 1;
        }
    }

    /// <summary>
    /// Full path of this running updater image, but ONLY when it lives inside the install
    /// dir (an exe updating itself in place). Null when it runs from outside the install
    /// dir or if it can't be determined.
    /// </summary>
    private static string? SelfImagePath(Options opt)
    {
        try
        {
            string? image = Environment.ProcessPath;
            if (string.IsNullOrEmpty(image) || string.IsNullOrEmpty(opt.InstallDir)) return null;

            string imageFull   = Path.GetFullPath(image);
            string installFull = Path.GetFullPath(opt.InstallDir);
            string? imageDir   = Path.GetDirectoryName(imageFull);

            // Windows paths are case-insensitive, so the directories are compared with
            // OrdinalIgnoreCase.
            return imageDir != null && string.Equals(Path.GetFullPath(imageDir), installFull, StringComparison.OrdinalIgnoreCase)
                ? imageFull
                : null;
        }
        catch { return null; }
    }

    private static void WaitForExit(int pid, TimeSpan timeout, Logger log)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that PID. The timeout is
            // truncated to whole milliseconds.
            if (!Process.GetProcessById(pid).WaitForExit((int)timeout.TotalMilliseconds))
                log.Error($"PID {pid} did not exit within {timeout.TotalSeconds}s — proceeding anyway (files may be locked; CopyWithRetry will cover brief overlap).");
        }
        catch (ArgumentException) { log.Info($"PID {pid} already exited."); /* already gone */ }
    }

    private static void Relaunch(Options opt, Logger log)
    {
        string exe = Path.Combine(opt.InstallDir, opt.ExeName);
        if (!File.Exists(exe)) { log.Error($"Cannot relaunch — '{exe}' not found."); return; }
        log.Info($"Relaunching '{exe}'…");
        Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = opt.InstallDir, UseShellExecute = true });
    }

    private static int RelaunchElevated(Options opt, string[] originalArgs, Logger log)
    {
        try
        {
            var self = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
            // Appending --elevated tells the child to skip elevation. The original --pid goes
            // along too, but that process has already exited, so the child's wait only logs and
            // moves on.
            var args = string.Join(' ', originalArgs.Select(Quote)) + " --elevated";
            // The runas verb only works through the shell, so UseShellExecute must stay true.
            Process.Start(new ProcessStartInfo { FileName = self, Arguments = args, UseShellExecute = true, Verb = "runas" });
            // Returning 0 here means only that the elevated copy was started. That copy applies
            // the update and does its own relaunch.
            return 0;
        }
        catch (Exception ex)
        {
            log.Error($"Elevation failed/declined: {ex.Message}. Relaunching old build so the player isn't stranded.");
            Relaunch(opt, log);
            return 4;
        }
    }

    private static void TryDelete(Action del, Logger log, string what)
    {
        try { del(); }
        catch (Exception ex) { log.Info($"Cleanup of {what} skipped: {ex.Message}"); }
    }

    private static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var p = new System.Security.Principal.WindowsPrincipal(id);
            return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Quoting follows the Windows command-line rules: backslashes are doubled only when they come
    /// before a quote, and a literal quote gets 2n+1 backslashes. For example, C:\My Dir\ becomes
    /// "C:\My Dir\\", so the closing quote is not escaped. Arguments with no space, tab or quote
    /// pass through unchanged.
    /// </summary>
    private static string Quote(string s)
    {
        if (!s.Contains(' ') && !s.Contains('\t') && !s.Contains('"')) return s;
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s)
        {
            if (c == '\\') { slashes++; continue; }
            sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }
    /// <summary>
    /// This falls back to "?" when the assembly has no version.
    /// </summary>
    private static string ThisVersion() => typeof(Program).Assembly.GetName().Version?.ToString() ?? "?";
}

internal sealed class Options
{
    public int Pid;
    public string ZipPath = "";
    public string InstallDir = "";
    public string ExeName = "";
    public string? Sha256;
    public bool NoRelaunch;
    public bool Elevated;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A missing or non-numeric PID parses to 0, which skips the wait.
                case "--pid":        o.Pid = int.TryParse(Next(args, ref i), out var p) ? p : 0; break;
                case "--zip":        o.ZipPath     = Next(args, ref i); break;
                case "--install":    o.InstallDir  = Next(args, ref i); break;
                case "--exe":        o.ExeName     = Next(args, ref i); break;
                case "--sha":        o.Sha256      = Next(args, ref i); break;
                case "--no-relaunch": o.NoRelaunch = true; break;
                case "--elevated":   o.Elevated    = true; break;
            }
        }
        return o;
    }

    /// <summary>
    /// A flag with no value yields "". For --zip, --install and --exe, that empty value then fails
    /// the required-args check.
    /// </summary>
    private static string Next(string[] args, ref int i) => i + 1 < args.Length ? args[++i] : "";
}

internal sealed class Logger
{
    private readonly string _path;
    public Logger(string path) => _path = path;
    public void Info(string msg)  => Write("INFO", msg);
    public void Error(string msg) => Write("ERROR", msg);

    private void Write(string level, string msg)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}";
        // Each sink is wrapped on its own, so logging never throws and losing the file does not
        // silence the console.
        try { File.AppendAllText(_path, line + Environment.NewLine); } catch { }
        try { Console.WriteLine(line); } catch { }
    }
}
