/*
 * Gives each test its own folder under the system temp path, named with a GUID. File joins a
 * relative name onto that folder, and Dispose deletes the whole tree, ignoring errors so cleanup
 * never fails a test.
 */
using System;
using System.IO;

namespace McRoomLauncher.Tests
{
    // A fresh folder under the system temp folder, deleted on Dispose.
    public class TempDir : IDisposable
    {
        public readonly string Path;

        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mcroom-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string File(string rel) { return System.IO.Path.Combine(Path, rel); }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
