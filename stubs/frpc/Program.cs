// Stand-in for frpc.exe (the frp client, which no registry serves). It is not frp: there is no frps.
// It reads the frpc.toml the launcher writes (serverAddr, serverPort and the one [[proxies]] entry:
// name, localIP, localPort, remotePort), listens on 127.0.0.1:remotePort itself and relays each
// connection to localIP:localPort, printing the log lines FrpcRunner reads ("login to server success",
// "start proxy success", "login to the server failed", "start error"). Only 127.0.0.1 is ever used.
// Build: dotnet build stubs/frpc    Start: frpc.exe -c frpc.toml    (mono frpc.exe -c frpc.toml)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using McRoomLauncher;

namespace FrpcStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            string path = "frpc.toml";
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "-c") path = args[i + 1];
            string toml;
            try { toml = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { Log("E", "read config file error: " + ex.Message); return 1; }

            string serverAddr = Str(toml, "serverAddr");
            string name = Str(toml, "name");
            string localIP = Str(toml, "localIP");
            int serverPort = Int(toml, "serverPort"), localPort = Int(toml, "localPort"), remotePort = Int(toml, "remotePort");
            if (serverAddr.Length == 0 || serverPort <= 0 || localPort <= 0 || remotePort <= 0)
            {
                Log("E", "config error: serverAddr, serverPort, localPort and remotePort are required");
                return 1;
            }
            Log("I", "try to connect to server " + serverAddr + ":" + serverPort);
            if (!IsLoopback(serverAddr) || !IsLoopback(localIP))
            {
                Log("E", "login to the server failed: " + serverAddr + " / " + localIP + " is not 127.0.0.1 (this stand-in stays on this machine)");
                return 1;
            }
            Log("I", "login to server success (stand-in: no frps, the proxy listens here)");

            TcpListener l = new TcpListener(IPAddress.Loopback, remotePort);
            try { l.Start(); }
            catch (SocketException ex)
            {
                Log("W", "[" + name + "] start error: port already used (" + remotePort + ", " + ex.SocketErrorCode + ")");
                return 1;
            }
            Log("I", "[" + name + "] start proxy success, remote 127.0.0.1:" + remotePort + " -> " + localIP + ":" + localPort);
            while (true)
            {
                TcpClient inbound = l.AcceptTcpClient();
                TcpClient local = new TcpClient();
                try { local.Connect(IPAddress.Loopback, localPort); }
                catch (Exception ex)
                {
                    Log("W", "[" + name + "] connect to local service [" + localIP + ":" + localPort + "] error: " + ex.Message);
                    inbound.Close();
                    continue;
                }
                Pump(inbound, local);
                Pump(local, inbound);
            }
        }

        // 一个方向一个线程；读到头就半关对端，两边都结束后各自关闭
        static void Pump(TcpClient from, TcpClient to)
        {
            Thread t = new Thread(delegate()
            {
                try { from.GetStream().CopyTo(to.GetStream()); to.Client.Shutdown(SocketShutdown.Send); }
                catch { from.Close(); to.Close(); }
            });
            t.IsBackground = true;
            t.Start();
        }

        static bool IsLoopback(string host)
        {
            return host == "127.0.0.1" || host == "localhost";
        }

        static int Int(string toml, string key)
        {
            int v;
            return int.TryParse(TomlUtil.GetInt(toml, key), out v) ? v : 0;
        }

        // key = "value"（TOML 基本字符串，认 \" \\ \uXXXX）；第一处为准
        static string Str(string toml, string key)
        {
            // Unlike frpc, which parses the whole TOML file with its tables, this stub scans line
            // by line and takes the first line anywhere whose key matches. A top-level key and a
            // key of the same name inside [[proxies]] are therefore not told apart, and only
            // double-quoted values are read.
            foreach (string raw in toml.Replace("\r\n", "\n").Split('\n'))
            {
                string ln = raw.Trim();
                if (!ln.StartsWith(key, StringComparison.Ordinal)) continue;
                string rest = ln.Substring(key.Length).TrimStart();
                if (!rest.StartsWith("=", StringComparison.Ordinal)) continue;
                rest = rest.Substring(1).Trim();
                if (!rest.StartsWith("\"", StringComparison.Ordinal)) continue;
                StringBuilder sb = new StringBuilder();
                for (int i = 1; i < rest.Length && rest[i] != '"'; i++)
                {
                    if (rest[i] == '\\' && i + 1 < rest.Length)
                    {
                        i++;
                        if (rest[i] == 'u' && i + 4 < rest.Length) { sb.Append((char)Convert.ToInt32(rest.Substring(i + 1, 4), 16)); i += 4; }
                        else sb.Append(rest[i]);
                    }
                    else sb.Append(rest[i]);
                }
                return sb.ToString();
            }
            return "";
        }

        static void Log(string level, string text)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text);
            Console.Out.Flush();
        }
    }
}
