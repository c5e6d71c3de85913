using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace TankOff.Updater;

/// <summary>
/// Core logic the updater runs: verify + stage + atomic-ish apply + rollback.
/// No process, console or identity dependencies here.
/// </summary>
public static class UpdateCore
{
    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool VerifyZip(string zipPath, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return true; // no integrity check offered
        return string.Equals(ComputeSha256(zipPath), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extract the update ZIP into <paramref name="stagingDir"/>, copy current target files
    /// to <paramref name="backupDir"/> (for rollback), then copy each extracted file over
    /// the install directory.
    /// </summary>
    /// <param name="selfImagePath">
    /// Optional full path of the *currently running updater image, when it lives inside
    /// <paramref name="installDir"/>* (the updater updates itself in place). Windows locks
    /// the running image, so it can't be deleted/overwritten while mapped — but it CAN be
    /// RENAMED. On detecting the self-image we MOVE it aside to <c>&lt;name&gt;.old-N</c>
    /// first, then copy the new image into the freed name, so the new updater takes effect
    /// on the *next* launch. All other files use the plain copy-with-retry path.
    /// </param>
    public static ApplyResult ApplyUpdate(string zipPath, string installDir, string stagingDir, string backupDir, string? selfImagePath = null)
    {
        if (!File.Exists(zipPath)) throw new FileNotFoundException("update zip not found", zipPath);
        if (!Directory.Exists(installDir)) throw new DirectoryNotFoundException($"install dir not found: {installDir}");

        // Fresh staging + backup dirs (wipe any junk from a prior attempt)
        ResetDir(stagingDir);
        ResetDir(backupDir);

        // 1. Extract
        ZipFile.ExtractToDirectory(zipPath, stagingDir, overwriteFiles: true);

        // Enumerate extracted files, skipping anything under the updater's own staging/backup folders
        var relPaths = Directory.EnumerateFiles(stagingDir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(stagingDir, f))
            .Where(rel => !IsControlPath(rel))
            .ToList();

        string? self = string.IsNullOrEmpty(selfImagePath) ? null : Path.GetFullPath(selfImagePath);
        var written = new List<string>(relPaths.Count);
        var skipped = new List<string>();

        try
        {
            foreach (var rel in relPaths)
            {
                string src = Path.Combine(stagingDir, rel);
                string dst = Path.Combine(installDir, rel);
                bool selfImage = self != null && string.Equals(Path.GetFullPath(dst), self, StringComparison.OrdinalIgnoreCase);

                // Back up the existing target first (so we can roll back if a later copy fails)
                if (File.Exists(dst))
                {
                    string bak = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    try
                    {
                        File.Copy(dst, bak, overwrite: true);
                    }
                    catch (IOException) when (selfImage) { /* best-effort backup of a locked self-image */ }
                    catch (UnauthorizedAccessException) when (selfImage) { /* best-effort backup of a locked self-image */ }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

                if (selfImage)
                {
                    // RELOCATE: move the mapped image aside, then copy the new image into the
                    // freed name. Never a direct copy-over.
                    if (!TrySwapSelfImage(src, dst)) { skipped.Add(rel); continue; }
                }
                else
                {
                    CopyWithRetry(src, dst);
                }
                written.Add(rel);
            }
        }
        catch
        {
            // Partial apply — undo what we wrote (self-image skips wrote nothing)
            Rollback(backupDir, installDir, written);
            throw;
        }

        return new ApplyResult(written, skipped);
    }

    /// <summary>
    /// Relocate-and-replace for the running updater's own image: move the mapped image
    /// aside (rename frees the name despite the lock — unlike delete/overwrite),
    /// then copy the new image into place. Returns false if a free candidate couldn't
    /// be found/freed, or the new image couldn't be copied (the old one is moved back),
    /// so the caller Skips that one file. Non-throwing by design: any
    /// failure resolves to false (Skip) rather than fail the apply.
    /// </summary>
    private static bool TrySwapSelfImage(string srcPath, string dstPath)
    {
        try
        {
            string dir = Path.GetDirectoryName(dstPath)!;
            string image = Path.GetFileName(dstPath);
            if (string.IsNullOrEmpty(dir)) return false;

            if (!File.Exists(dstPath))
            {
                CopyWithRetry(srcPath, dstPath);
                return true;
            }

            for (int n = 1; n <= 9999; n++)
            {
                string candidate = Path.Combine(dir, $"{image}.old-{n}");
                if (File.Exists(candidate)) continue;
                try { File.Move(dstPath, candidate); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }

                try { CopyWithRetry(srcPath, dstPath); }
                catch { File.Move(candidate, dstPath, overwrite: true); return false; }
                return true;
            }

            return false; // no free .old-N slot left (improbable); caller Skips
        }
        catch { return false; /* never fail the apply over a self-image miss */ }
    }

    /// <summary>
    /// Best-effort sweep of <c>&lt;install&gt;/&lt;exe&gt;.old-N</c> leftovers left by an
    /// earlier relocation. Each is a previously-running updater image that could not be
    /// deleted while it was mapped; it is unmapped now, so deletion should succeed.
    /// Delete-if-free, skip silently otherwise (e.g. still running this very process).
    /// </summary>
    public static void SweepOldRelocations(string dir, string exeName)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var old in Directory.EnumerateFiles(dir, exeName + ".old-*"))
        {
            try { File.Delete(old); } catch { /* still mapped by THIS process — leave it, harmless */ }
        }
    }

    public static void Rollback(string backupDir, string installDir, IReadOnlyList<string> written)
    {
        foreach (var rel in written)
        {
            string bak = Path.Combine(backupDir, rel);
            string dst = Path.Combine(installDir, rel);
            if (!File.Exists(bak)) continue; // there wasn't an original (new file) — nothing to restore
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(bak, dst, overwrite: true);
            }
            catch { /* best-effort restore */ }
        }
    }

    private static void CopyWithRetry(string src, string dst, int attempts = 10, int delayMs = 300)
    {
        for (int i = 0; ; i++)
        {
            try { File.Copy(src, dst, overwrite: true); break; }
            catch (IOException) when (i < attempts - 1) { Thread.Sleep(delayMs); }
            catch (UnauthorizedAccessException) when (i < attempts - 1) { Thread.Sleep(delayMs); }
        }
    }
    private static bool IsControlPath(string rel) =>
        rel.Replace('\\', '/').StartsWith(".update-staging/", StringComparison.OrdinalIgnoreCase)
     || rel.Replace('\\', '/').StartsWith(".update-backup/", StringComparison.OrdinalIgnoreCase);
    private static void ResetDir(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
    }

    public readonly record struct ApplyResult(IReadOnlyList<string> Written, IReadOnlyList<string> Skipped);
}
