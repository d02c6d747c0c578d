/*
 * Drives FrpcRunner with the frpc.exe beside the tests and a TOML file rendered by
 * FrpcToml.Render. Each test gets a fresh temp folder and a runner whose StateChanged values are
 * logged in order, and Dispose stops the runner and deletes the folder. The main test opens a room
 * on the shared portal and fetches its connection details with RoomsConn. It then puts
 * TrafficRelay in front of an echo server, waits for Online, and connects through the room's join
 * address as a friend would. Other tests cover a taken remote port, a missing exe and the rendered
 * TOML text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    [Collection("PortalClient.Base")]
    public class TunnelTests : IDisposable
    {
        /// <summary>
        /// These fields are per instance; xUnit builds a new instance for each test, so every test
        /// has its own folder, runner and state log.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "tunnel-" + Guid.NewGuid().ToString("N"));
        readonly FrpcRunner runner = new FrpcRunner();
        readonly List<FrpcState> states = new List<FrpcState>();

        public TunnelTests(PortalStub portal)
        {
            PortalClient.Base = portal.Base;
            Directory.CreateDirectory(dir);
            // Each state is appended under a lock, and the final assertion reads the list under
            // the same lock.
            runner.StateChanged += delegate(FrpcState s) { lock (states) states.Add(s); };
        }

        public void Dispose()
        {
            runner.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }

        // frpc.exe beside the tests (Mono starts a managed exe through itself, as Windows does).
        static string FrpcExe()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frpc.exe");
        }

        string StartWith(ConnInfo info, int localPort)
        {
            string toml = Path.Combine(dir, "frpc.toml");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(toml, FrpcToml.Render(info, localPort), new UTF8Encoding(false));
            runner.Start(FrpcExe(), toml, dir);
            return toml;
        }

        bool WaitFor(FrpcState s)
        {
            // Polls every 50 ms up to 300 times, about 15 s. It does not stop early on a different
            // state, so a Failed run waiting for Online uses the full time.
            for (int i = 0; i < 300 && runner.State != s; i++) Thread.Sleep(50);
            return runner.State == s;
        }

        [Fact]
        public void ConnectRoom_TunnelOnline_FriendReachesGame_Disconnect()
        {
            string tok = PortalStub.Login("20004");
            // Opens a one-hour room with an empty name; the code is read from the top level of the
            // reply.
            string code = MiniJson.Str(PortalClient.RoomsOpen("", 1, tok).Body, "code");
            // RoomsConn returns the tunnel fields for that code when called with the owner's
            // token.
            ConnInfo info = PortalParse.Conn(PortalClient.RoomsConn(code, tok).Body);
            Assert.True(info.ServerAddr.Length > 0 && info.ServerPort > 0 && info.RemotePort > 0);
            Assert.Equal(code, info.Room.Code);

            // The "game": an echo server on 127.0.0.1; the traffic relay sits in front of it.
            TcpListener game = new TcpListener(IPAddress.Loopback, 0);
            game.Start();
            // The echo server handles one connection and sends back what a single read of up to 4
            // bytes returned; errors are ignored so the pool thread does not throw.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (TcpClient c = game.AcceptTcpClient())
                    {
                        NetworkStream st = c.GetStream();
                        byte[] b = new byte[4];
                        int n = st.Read(b, 0, 4);
                        st.Write(b, 0, n);
                    }
                }
                catch { }
            });
            // frpc's local port is the relay, not the game, so tunnel traffic passes through
            // TrafficRelay to the echo server.
            int relay = TrafficRelay.Start(((IPEndPoint)game.LocalEndpoint).Port);
            try
            {
                string toml = StartWith(info, relay);
                // GetInt returns the value as text, hence the comparison with relay.ToString().
                Assert.Equal(relay.ToString(), TomlUtil.GetInt(File.ReadAllText(toml), "localPort"));
                Assert.True(WaitFor(FrpcState.Online));

                // JoinAddr is "host:port", split at the colon for the friend's connection.
                string[] hp = info.JoinAddr.Split(':');
                using (TcpClient friend = new TcpClient(hp[0], int.Parse(hp[1])))
                {
                    NetworkStream st = friend.GetStream();
                    st.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    byte[] back = new byte[4];
                    int got = 0;
                    while (got < 4) { int n = st.Read(back, got, 4 - got); if (n <= 0) break; got += n; }
                    Assert.Equal("ping", Encoding.ASCII.GetString(back, 0, got));
                }

                runner.Stop();
                Assert.Equal(FrpcState.Idle, runner.State);
                // State is already Idle right after Stop, and the full order is Starting, Online,
                // Idle with nothing in between.
                lock (states) Assert.Equal(new[] { FrpcState.Starting, FrpcState.Online, FrpcState.Idle }, states.ToArray());
            }
            finally
            {
                TrafficRelay.Stop();
                game.Stop();
                // Closing in finally keeps the room from staying active on the shared portal after
                // a failure.
                PortalClient.RoomsClose(code, tok);
            }
        }

        [Fact]
        public void RemotePortTaken_Fails()
        {
            // A loopback listener holds a port that is then requested as RemotePort. frpc is
            // expected to reach Failed and print a line containing "start error".
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                List<string> lines = new List<string>();
                runner.Line += delegate(string l) { lock (lines) lines.Add(l); };
                ConnInfo info = new ConnInfo();
                info.ServerAddr = "127.0.0.1"; info.ServerPort = 7000; info.RoomCode = "ABCD-123456";
                info.RemotePort = ((IPEndPoint)taken.LocalEndpoint).Port;
                StartWith(info, 25565);
                Assert.True(WaitFor(FrpcState.Failed));
                lock (lines) Assert.Contains(lines, l => l.Contains("start error"));
                runner.Stop();
                Assert.Equal(FrpcState.Idle, runner.State);
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void MissingExe_ThrowsAndFails()
        {
            // Start throws for a missing exe but still leaves State at Failed.
            Assert.ThrowsAny<Exception>(() => runner.Start(Path.Combine(dir, "none.exe"), Path.Combine(dir, "frpc.toml"), dir));
            Assert.Equal(FrpcState.Failed, runner.State);
        }

        [Fact]
        public void Render_ProxyHoldsLocalPort_OptionalLinesAndEscapes()
        {
            ConnInfo info = new ConnInfo();
            info.ServerAddr = "127.0.0.1"; info.ServerPort = 7000; info.RemotePort = 27750; info.RoomCode = "ABCD-123456";
            string toml = FrpcToml.Render(info, 50123);
            // MainWindow's SetInt only touches top-level lines; the proxy keeps localPort.
            toml = TomlUtil.SetInt(toml, "localPort", "50123");
            Assert.Equal("50123", TomlUtil.GetInt(toml, "localPort"));
            Assert.Equal("27750", TomlUtil.GetInt(toml, "remotePort"));
            Assert.Equal("7000", TomlUtil.GetInt(toml, "serverPort"));
            Assert.True(toml.IndexOf("[[proxies]]") < toml.IndexOf("localPort"));
            Assert.Contains("name = \"mc-ABCD-123456\"", toml);
            // With User, Token and BandwidthLimit unset, their lines are left out, and the proxy
            // name is "mc-" plus the room code.
            Assert.DoesNotContain("user =", toml);
            Assert.DoesNotContain("auth.token", toml);
            Assert.DoesNotContain("bandwidthLimit", toml);

            info.User = "u1"; info.Token = "a\"b\\c\n"; info.ProxyName = "p"; info.BandwidthLimit = "2MB";
            toml = FrpcToml.Render(info, 50123);
            Assert.Contains("auth.token = \"a\\\"b\\\\c\\u000A\"", toml);
            Assert.Contains("name = \"p\"", toml);
            Assert.Contains("transport.bandwidthLimit = \"2MB\"", toml);
        }
    }
}
