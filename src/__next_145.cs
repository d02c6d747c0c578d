/*
 * Plain data holders: one describes a version found on disk, the other the outcome of an install,
 * with an Ok flag and an error message.
 */
using System;

namespace McRoomLauncher
{
    public class McInstalledVersion
    {
        public string Id = "";
        public string Type = "";
        public string Dir = "";
        public string JsonPath = "";
        public long Size;
        public int JavaMajor;
        public bool Complete;
        public bool HasInheritsFrom;
    }

    public class McInstallResult
    {
        public bool Ok;
        public string Error = "";
        public string VersionId = "";
    }
}
