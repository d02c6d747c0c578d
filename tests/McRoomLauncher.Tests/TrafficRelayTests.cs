/*
 * Tests TrafficRelay, which listens on a loopback port, forwards each connection to a game port
 * and counts bytes each way. The first test puts a one-shot uppercasing server behind it and
 * checks the reply and the SessionIn and SessionOut counts. The second points it at a port nothing
 * listens on. Both call Stop in finally because the relay's state is static and would otherwise
 * carry into the next test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class TrafficRelayTests
    {
        [Fact]
        public void RelaysBothWaysAndCountsTheBytes()
        {
            // The "game server": answers each read with the text upper-cased.
            TcpListener game = new TcpListener(IPAddress.Loopback, 0);
            game.Start();
            Thread srv = new Thread(delegate()
            {
                using (TcpClient c = game.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    byte[] buf = new byte[64];
                    int n = s.Read(buf, 0, buf.Length);
                    byte[] reply = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buf, 0, n).ToUpperInvariant() + "!!");
                    s.Write(reply, 0, reply.Length);
                    Thread.Sleep(300);
                }
            });
            srv.IsBackground = true;
            srv.Start();
            try
            {
                // Start returns the port it listens on, which LocalPort also reports.
                int port = TrafficRelay.Start(((IPEndPoint)game.LocalEndpoint).Port);
                Assert.True(port > 0);
                Assert.Equal(port, TrafficRelay.LocalPort);
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    NetworkStream s = c.GetStream();
                    s.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                    byte[] buf = new byte[64];
                    int got = 0;
                    // TCP may split the 7-byte reply, so reads continue until 7 bytes arrive or
                    // the stream ends; "hello" upper-cased is 5 bytes, plus "!!".
                    while (got < 7)
                    {
                        int n = s.Read(buf, got, buf.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    Assert.Equal("HELLO!!", Encoding.ASCII.GetString(buf, 0, got));
                }
                // SessionIn counts the 5 bytes sent by the client and SessionOut the 7 coming
                // back; Snapshot carries the same numbers.
                Assert.Equal(5, TrafficRelay.SessionIn);
                Assert.Equal(7, TrafficRelay.SessionOut);
                Assert.Equal(5, TrafficRelay.Snapshot().SessionIn);
            }
            finally
            {
                TrafficRelay.Stop();
                game.Stop();
            }
            // After Stop the relay reports not running and LocalPort is back to 0.
            Assert.False(TrafficRelay.IsRunning);
            Assert.Equal(0, TrafficRelay.LocalPort);
        }

        [Fact]
        public void ACallWithNoGameBehindItIsClosedCleanly()
        {
            // LocalHttp.FreePort gives a port with nothing listening, so the relay's onward
            // connection fails.
            int dead = LocalHttp.FreePort();
            try
            {
                int port = TrafficRelay.Start(dead);
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    c.ReceiveTimeout = 5000;
                    // Read returning 0 means the relay closed the client side; the 5 s timeout
                    // makes a hang throw instead of blocking.
                    Assert.Equal(0, c.GetStream().Read(new byte[8], 0, 8));
                }
                // No bytes are counted when nothing was relayed.
                Assert.Equal(0, TrafficRelay.SessionIn);
            }
            finally { TrafficRelay.Stop(); }
        }
    }
}
