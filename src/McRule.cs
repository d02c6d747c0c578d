using System;
using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// One rule of a version JSON: allow or disallow when the os and features match.
    /// </summary>
    public class McRule
    {
        public string Action = "allow";
        public string OsName = "";
        public string OsArch = "";
        public string OsVersion = "";
        public Dictionary<string, bool> Features = new Dictionary<string, bool>(StringComparer.Ordinal);
    }
}
