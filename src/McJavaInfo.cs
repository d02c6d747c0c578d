namespace McRoomLauncher
{
    /// <summary>探测到的一个 Java：可执行文件完整路径 + 主版本号（0 = 未知）。</summary>
    public class McJavaInfo
    {
        public string Path = "";
        public int Major;
    }
}
