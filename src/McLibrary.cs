using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// One library file of a version. Path is relative to the libraries folder with forward
    /// slashes; an empty Url means the file is not downloaded. Natives are extracted, not put on
    /// the classpath.
    /// </summary>
    public class McLibrary
    {
        public string Name = "";
        public string Path = "";
        public string Url = "";
        public string Sha1 = "";
        public long Size;
        public bool IsNative;
        public List<string> ExtractExclude = new List<string>();
        public List<McRule> Rules = new List<McRule>();
    }
}
