namespace McRoomLauncher
{
    /// <summary>
    /// One file of an asset index, stored as assets\objects\&lt;first 2 of hash&gt;\&lt;hash&gt;.
    /// </summary>
    public class McAssetObject
    {
        public string Hash = "";
        public long Size;
    }
}
