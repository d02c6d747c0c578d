using System;

namespace McRoomLauncher
{
    /// <summary>离线登录用的占位令牌。</summary>
    public static class McAuth
    {
        /// <summary>32 位十六进制（离线模式任何值都行；不含空格引号，命令行里占一个参数）。</summary>
        public static string DummyToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
