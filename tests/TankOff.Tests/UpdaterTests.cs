/*
 * Drives the updater as a child dotnet process against a temporary install folder and a zip built
 * here, and judges it by exit code and the resulting files. MakeInstallAndZip lays out old files,
 * an untouched keep.txt and an executable game.sh that writes relaunched.txt beside itself. It
 * then zips newer content whose paths mirror the install. Sha supplies the hex SHA-256 passed as
 * --sha. The tests cover a verified update (exit 0), a hash mismatch (exit 3, nothing changed) and
 * absent arguments (exit 2).
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>U1: the updater from its command line, on an install folder and a zip made here.</summary>
    public class UpdaterTests
    {
        private static int RunUpdater(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(System.IO.Path.Combine(System.AppContext.BaseDirectory, "TankOffUpdater.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            // Both redirected streams are drained before WaitForExit so a chatty updater cannot
            // stall on a full pipe buffer.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        private static (TempDir dir, string install, string zip) MakeInstallAndZip()
        {
            var dir = new TempDir();
            string install = dir.File("install");
            Directory.CreateDirectory(Path.Combine(install, "data"));
            File.WriteAllText(Path.Combine(install, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(install, "data", "d.txt"), "old d");
            File.WriteAllText(Path.Combine(install, "keep.txt"), "keep");
            string game = Path.Combine(install, "game.sh");
            File.WriteAllText(game, "#!/bin/sh\necho relaunched > \"$(dirname \"$0\")/relaunched.txt\"\n");
            // The execute bit lets the updater launch the script as the game.
            File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            string content = dir.File("content");
            Directory.CreateDirectory(Path.Combine(content, "data"));
            Directory.CreateDirectory(Path.Combine(content, "newdir"));
            File.WriteAllText(Path.Combine(content, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(content, "data", "d.txt"), "new d");
            File.WriteAllText(Path.Combine(content, "newdir", "n.txt"), "new n");
            string zip = dir.File("update.zip");
            // Entries are stored relative to content, so a.txt and data/d.txt line up with the
            // install paths, while newdir exists only in the zip.
            ZipFile.CreateFromDirectory(content, zip);
            return (dir, install, zip);
        }

        private static string Sha(string path)
        {
            using FileStream s = File.OpenRead(path);
            return System.Convert.ToHexString(SHA256.HashData(s));
        }

        [Fact]
        public void AppliesAVerifiedZipAndRelaunchesTheGame()
        {
            var (dir, install, zip) = MakeInstallAndZip();
            using (dir)
            {
                Assert.Equal(0, RunUpdater("--pid", "0", "--zip", zip, "--install", install, "--exe", "game.sh", "--sha", Sha(zip)));

                Assert.Equal("new a", File.ReadAllText(Path.Combine(install, "a.txt")));
                Assert.Equal("new d", File.ReadAllText(Path.Combine(install, "data", "d.txt")));
                Assert.Equal("new n", File.ReadAllText(Path.Combine(install, "newdir", "n.txt")));
                Assert.Equal("keep", File.ReadAllText(Path.Combine(install, "keep.txt")));
                // The replaced file's old contents are expected under .update-backup.
                Assert.Equal("old a", File.ReadAllText(Path.Combine(install, ".update-backup", "a.txt")));
                Assert.False(File.Exists(zip));
                Assert.False(Directory.Exists(Path.Combine(install, ".update-staging")));
                // The relaunched script may finish after the updater exits, so this polls up to 50
                // times at 100 ms, about 5 seconds in all.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(install, "relaunched.txt")); i++) System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(install, "relaunched.txt")));
            }
        }

        [Fact]
        public void RefusesAZipWhoseShaDoesNotMatch()
        {
            var (dir, install, zip) = MakeInstallAndZip();
            using (dir)
            {
                // A hash that does not match the zip gives exit 3 and leaves both the install
                // files and the zip in place; --no-relaunch is passed as well.
                Assert.Equal(3, RunUpdater("--zip", zip, "--install", install, "--exe", "game.sh", "--sha", "deadbeef", "--no-relaunch"));
                Assert.Equal("old a", File.ReadAllText(Path.Combine(install, "a.txt")));
                Assert.True(File.Exists(zip));
            }
        }

        [Fact]
        public void MissingArgumentsExitWithTwo()
        {
            using var dir = new TempDir();
            // Only --install and --exe are given; without --zip and --sha the updater is expected
            // to exit with 2.
            Assert.Equal(2, RunUpdater("--install", dir.Path, "--exe", "game.sh"));
        }
    }
}
