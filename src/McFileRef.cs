namespace McRoomLauncher
{
    /// <summary>
    /// A downloadable file named by a version JSON (client jar, log config).
    /// </summary>
    public class McFileRef
    {
        public string Id = "";
        public string Path = "";
        public string Url = "";
        public string Sha1 = "";
        public long Size;
    }
}
