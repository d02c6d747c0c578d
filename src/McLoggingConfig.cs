namespace McRoomLauncher
{
    /// <summary>
    /// logging.client of a version JSON: the JVM argument with ${path} and the config file.
    /// </summary>
    public class McLoggingConfig
    {
        public string Argument = "";
        public McFileRef File;
    }
}
