using System.Text;

namespace McRoomLauncher
{
    // 按门户给的连接参数生成 frpc.toml（frpc ≥ 0.52 的 TOML 格式，一个 tcp 代理）。
    public static class FrpcToml
    {
        // localPort 写在 [[proxies]] 里：TomlUtil.SetInt 只改顶层，改不到它。
        public static string Render(ConnInfo info, int localPort)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("serverAddr = ").Append(Q(info.ServerAddr)).Append("\n");
            sb.Append("serverPort = ").Append(info.ServerPort).Append("\n");
            if (info.User.Length > 0) sb.Append("user = ").Append(Q(info.User)).Append("\n");
            sb.Append("auth.method = \"token\"\n");
            if (info.Token.Length > 0) sb.Append("auth.token = ").Append(Q(info.Token)).Append("\n");
            sb.Append("loginFailExit = true\n");
            sb.Append("log.to = \"console\"\n");
            sb.Append("log.level = \"info\"\n");
            sb.Append("log.disablePrintColor = true\n");
            sb.Append("\n[[proxies]]\n");
            sb.Append("name = ").Append(Q(info.ProxyName.Length > 0 ? info.ProxyName : "mc-" + info.RoomCode)).Append("\n");
            sb.Append("type = \"tcp\"\n");
            sb.Append("localIP = \"127.0.0.1\"\n");
            sb.Append("localPort = ").Append(localPort).Append("\n");
            sb.Append("remotePort = ").Append(info.RemotePort).Append("\n");
            if (info.BandwidthLimit.Length > 0)
            {
                sb.Append("transport.bandwidthLimit = ").Append(Q(info.BandwidthLimit)).Append("\n");
                sb.Append("transport.bandwidthLimitMode = \"client\"\n");
            }
            return sb.ToString();
        }

        // TOML 基本字符串：转义 \ 和 "，控制字符写成 \uXXXX
        static string Q(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '\\' || c == '"') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("X4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
