/*
 * Gives a test its own folder under the temp path, named by a new GUID and created on
 * construction.
 */
using System;
using System.IO;

namespace TankOff.Tests
{
    /// <summary>A fresh temporary folder for one test.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tankoff-tests", Guid.NewGuid().ToString("N"));

        public TempDir() => Directory.CreateDirectory(Path);

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // Deletes recursively; IO and access errors are swallowed so cleanup does not fail the
            // test.
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
