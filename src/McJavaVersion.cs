namespace McRoomLauncher
{
    /// <summary>
    /// The version JSON's javaVersion; Major 0 means none was declared.
    /// </summary>
    public class McJavaVersion
    {
        public string Component = "";
        public string Type = "";
        public int Major;
    }
}
