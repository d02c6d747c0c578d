namespace McRoomLauncher
{
    /// <summary>
    /// One version of the manifest; Url is its version JSON and Sha1 checks it.
    /// </summary>
    public class McVersionSummary
    {
        public string Id = "";
        public string Type = "";
        public string Url = "";
        public string ReleaseTime = "";
        public string Sha1 = "";
    }
}
