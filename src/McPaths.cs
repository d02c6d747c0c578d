using System;
using System.IO;

namespace McRoomLauncher
{
    /// <summary>
    /// Where the game and the launcher keep their files. GameDir is the shared game root
    /// (versions, libraries, assets); LauncherDir holds the launcher's own logs, caches and natives.
    /// </summary>
    public class McPaths
    {
        public string GameDir = "";
        public string LauncherDir = "";

        public string VersionsDir { get { return Path.Combine(GameDir, "versions"); } }
        public string LibrariesDir { get { return Path.Combine(GameDir, "libraries"); } }
        public string AssetsDir { get { return Path.Combine(GameDir, "assets"); } }

        /// <summary>
        /// Game folder from the mcdir setting (relative to DataDir), else DataDir\.minecraft;
        /// launcher folder DataDir\launcher, whose logs folder OpenLogFolder opens. Never throws.
        /// </summary>
        public static McPaths Create()
        {
            McPaths p = new McPaths();
            string data = "";
            string dir = "";
            try
            {
                Settings.InitPathsIfNeeded();
                data = Path.GetFullPath(Settings.DataDir);
                // ReadKey 与 Save 共用一把锁；粘贴来的路径可能带着引号
                dir = Settings.ReadKey("mcdir").Trim('"').Trim();
                if (dir.Length > 0) dir = Path.GetFullPath(Path.Combine(data, dir));
            }
            catch
            {
                // 设置里的目录不合法：退回默认
                dir = "";
            }
            if (data.Length == 0) data = AppDomain.CurrentDomain.BaseDirectory;
            p.GameDir = dir.Length > 0 ? dir : Path.Combine(data, ".minecraft");
            p.LauncherDir = Path.Combine(data, "launcher");
            return p;
        }

        public string VersionDir(string id) { return Path.Combine(VersionsDir, id); }
        public string VersionJson(string id) { return Path.Combine(VersionDir(id), id + ".json"); }
        public string VersionJar(string id) { return Path.Combine(VersionDir(id), id + ".jar"); }

        // 每个版本的 natives 目录；安装和启动都会整个删掉再解压
        public string NativesDir(string id) { return Path.Combine(Path.Combine(LauncherDir, "natives"), id); }

        public string AssetIndexPath(string indexId)
        {
            return Path.Combine(Path.Combine(AssetsDir, "indexes"), indexId + ".json");
        }

        public string LogConfigPath(string fileId)
        {
            return Path.Combine(Path.Combine(AssetsDir, "log_configs"), Path.GetFileName(fileId));
        }

        /// <summary>
        /// The game's working folder: GameDir, or with isolate GameDir\instances\id, outside the
        /// version folder so that deleting a version keeps its saves. Not created here.
        /// </summary>
        public string GameDirOf(string id, bool isolate)
        {
            if (!isolate || id == null || id.Trim().Length == 0) return GameDir;
            return Path.Combine(Path.Combine(GameDir, "instances"), id.Trim());
        }

        public void EnsureBaseDirs()
        {
            try
            {
                McUtil.EnsureDir(VersionsDir);
                McUtil.EnsureDir(LibrariesDir);
                McUtil.EnsureDir(Path.Combine(AssetsDir, "indexes"));
                McUtil.EnsureDir(Path.Combine(AssetsDir, "objects"));
                McUtil.EnsureDir(LauncherDir);
            }
            catch
            {
                // 尽力而为：调用方不在 try 里
            }
        }
    }
}
