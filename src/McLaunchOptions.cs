/*
 * Carries every input of one launch as public fields that start as empty strings, zero or false,
 * so a fresh instance describes a default launch.
 */
using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// 一次启动的参数。new McLaunchOptions() 即“全默认”：空串/0/false 都由 McLauncher.BuildArgs 补默认值。
    /// </summary>
    public class McLaunchOptions
    {
        public string PlayerName = "";
        public string Uuid = "";
        public string AccessToken = "";
        public string UserType = "";
        public string ClientId = "";
        public string Xuid = "";
        public string VersionType = "";
        public string LauncherName = "";
        public string LauncherVersion = "";
        /// <summary>
        /// Only ExtraGameArgs is allocated up front; every string starts as "" rather than null, so
        /// callers can append to that list at once.
        /// </summary>
        public int MemoryMb;
        public int MinMemoryMb;
        public int Width;
        public int Height;
        public string JvmArgs = "";
        public string JavaPath = "";
        public bool Debug;
        public string GameDir = "";
        /// <summary>host:port；非空时打开 quick play 特性并传 --quickPlayMultiplayer。</summary>
        public string QuickJoinServer = "";
        /// <summary>追加在最后的游戏参数（null/空项跳过）。</summary>
        public List<string> ExtraGameArgs = new List<string>();
    }
}
