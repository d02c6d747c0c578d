/*
 * Exercises the launcher's login and room calls against the portal.exe process PortalStub starts.
 * Through ICollectionFixture, xUnit creates one PortalStub for the whole "PortalClient.Base"
 * collection and shares it with every class in it. Each test therefore logs in with its own QQ
 * number (20001 to 20003) so that rooms and passwords do not cross between tests. The tests cover
 * code login and logout, then password set, change and reset. They end with a full room cycle:
 * open, list, quota, join lookup, admin stats and close. Login codes are taken from the devCode
 * field of the AuthCode reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    // PortalClient.Base is static: every test class that sets it joins this collection.
    [CollectionDefinition("PortalClient.Base")]
    public class PortalBaseCollection : ICollectionFixture<PortalStub> { }

    // The portal stand-in (stubs/portal, copied beside the tests) on a free 127.0.0.1 port, with admin
    // QQ 10001 and a pool of five free remote ports.
    public class PortalStub : IDisposable
    {
        /// <summary>
        /// Base is the http root on the chosen loopback port; DlDir is the folder handed to
        /// portal.exe as its second argument.
        /// </summary>
        public readonly string Base, DlDir;
        readonly Process proc;

        public PortalStub()
        {
            // A GUID in the name keeps separate runs from sharing a download folder.
            DlDir = Path.Combine(Path.GetTempPath(), "portal-dl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DlDir);
            // port serves HTTP. pool is the first of five consecutive free ports, passed as
            // --ports pool-(pool+4); for example 40000 gives "--ports 40000-40004", which is why
            // PoolTotal is 5 later.
            int port = FreePort(1), pool = FreePort(5);
            proc = Run("portal.exe", port + " \"" + DlDir + "\" --admin 10001 --ports " + pool + "-" + (pool + 4));
            Base = "http://127.0.0.1:" + port;
            // Polls up to 100 times, each a 200 ms TCP check plus a 100 ms sleep, so about 30 s at
            // most. If the port never answers, the constructor still returns and later calls fail
            // instead.
            for (int i = 0; i < 100 && !PortalClient.TcpReachable("127.0.0.1:" + port, 200); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            // Errors are swallowed so a process that already exited or a folder still in use does
            // not fail disposal.
            try { proc.Kill(); } catch { }
            try { Directory.Delete(DlDir, true); } catch { }
        }

        // A managed exe beside the tests: through mono off Windows.
        public static Process Run(string exe, string args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // On Win32NT the exe starts directly; elsewhere mono runs it with the quoted exe path
            // as its first argument.
            bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo si = new ProcessStartInfo(win ? path : "mono", win ? args : "\"" + path + "\" " + args);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            return Process.Start(si);
        }

        // First of n consecutive free loopback ports.
        public static int FreePort(int n)
        {
            // Binding port 0 lets the OS pick a free port p. The loop retries until p and the next
            // n-1 ports can each be bound. All are released before returning, so another process
            // could still take them in between.
            while (true)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int p = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                // The check keeps the last port p+n-1 in range; for example n=5 with p=65533 is
                // rejected, since p+4 would be 65537.
                bool free = p + n < 65536;
                for (int i = 1; i < n && free; i++)
                {
                    try { TcpListener t = new TcpListener(IPAddress.Loopback, p + i); t.Start(); t.Stop(); }
                    catch (SocketException) { free = false; }
                }
                if (free) return p;
            }
        }

        public static string Login(string qq)
        {
            // AuthCode returns a devCode in its body and AuthLogin accepts it as the code; the
            // session token is read from the login reply.
            PortalReply c = PortalClient.AuthCode(qq);
            Assert.True(c.Ok, c.Error);
            PortalReply r = PortalClient.AuthLogin(qq, MiniJson.Str(c.Body, "devCode"));
            Assert.True(r.Ok, r.Error);
            return PortalParse.LoginToken(r.Body);
        }
    }

    [Collection("PortalClient.Base")]
    public class RoomsTests
    {
        public RoomsTests(PortalStub portal) { PortalClient.Base = portal.Base; }

        [Fact]
        public void LoginByCode_CheckSession_Logout()
        {
            PortalReply c = PortalClient.AuthCode("20001");
            string code = MiniJson.Str(c.Body, "devCode");
            Assert.Equal(6, code.Length);
            // The wrong code is picked to differ from the real one, so the 401 can never be a
            // lucky match.
            PortalReply bad = PortalClient.AuthLogin("20001", code == "000000" ? "111111" : "000000");
            Assert.True(bad.Is401);
            Assert.True(bad.Error.Length > 0);

            PortalReply r = PortalClient.AuthLogin("20001", code);
            string token = PortalParse.LoginToken(r.Body);
            PortalUser u = PortalParse.User(r.Body);
            Assert.True(token.Length > 0);
            Assert.Equal("20001", u.Qq);
            Assert.False(u.IsAdmin);
            Assert.False(u.HasPassword);

            Assert.Equal("20001", PortalParse.User(PortalClient.AuthMe(token).Body).Qq);
            // After logout the same token must be refused by AuthMe with 401.
            PortalClient.AuthLogout(token);
            Assert.True(PortalClient.AuthMe(token).Is401);
        }

        [Fact]
        public void Password_SetLoginChangeAndReset()
        {
            string tok = PortalStub.Login("20002");
            // A null old password is accepted while none is set. Once one is set, a wrong old
            // password gives code BAD_OLD_PASSWORD.
            Assert.True(PortalClient.AuthPasswordSet("secret-1", null, tok).Ok);
            Assert.Equal("BAD_OLD_PASSWORD", PortalClient.AuthPasswordSet("secret-2", "nope", tok).Code);

            PortalReply r = PortalClient.AuthPassword("20002", "secret-1");
            Assert.True(PortalParse.LoginToken(r.Body).Length > 0);
            Assert.True(PortalParse.User(r.Body).HasPassword);
            // The change to secret-2 was refused, so only secret-1 logs in.
            Assert.True(PortalClient.AuthPassword("20002", "secret-2").Is401);

            PortalReply c = PortalClient.AuthCode("20002");
            // Reset takes a fresh login code in place of the old password and replaces the
            // password with secret-3.
            Assert.True(PortalClient.AuthPasswordReset("20002", MiniJson.Str(c.Body, "devCode"), "secret-3").Ok);
            Assert.True(PortalClient.AuthPassword("20002", "secret-3").Ok);
        }

        [Fact]
        public void OpenListLookUpAndCloseRoom()
        {
            string tok = PortalStub.Login("20003");
            // The room is opened with a name and 2 hours. The new room sits under "room", and the
            // open quota is read from the top level.
            PortalReply o = PortalClient.RoomsOpen("客厅", 2, tok);
            Assert.True(o.Ok, o.Error);
            RoomInfo room = PortalParse.Room(MiniJson.Section(o.Body, "room"));
            // A code is four capital letters, a dash, then six capitals or digits.
            Assert.Matches(new Regex("^[A-Z]{4}-[A-Z0-9]{6}$"), room.Code);
            Assert.Equal(1, PortalParse.OpenQuota(o.Body).ActiveNow);

            // Asking for 99 hours gives a reply whose limits show UserMaxHours 6.
            Assert.Equal(6, PortalParse.Limits(PortalClient.RoomsOpen("", 99, tok).Body).UserMaxHours);

            RoomInfo mine = PortalParse.Rooms(PortalClient.RoomsMine(tok).Body).Find(x => x.Code == room.Code);
            Assert.True(mine.IsActive);
            Assert.Equal("客厅", mine.Name);
            // Two hours is 7200 s; the 7000 lower bound allows for time passed since opening.
            Assert.InRange(mine.RemainingSec, 7000, 7200);
            QuotaInfo q = PortalParse.Quota(PortalClient.RoomsQuota(tok).Body);
            // With this one room active, CanOpenMore is already false for this user.
            Assert.False(q.CanOpenMore());
            Assert.Equal(6, q.HoursCap());
            Assert.StartsWith("隧道 ", q.Line());

            // Looking up the join address needs no token.
            Assert.Equal(room.JoinAddr, PortalParse.Room(MiniJson.Section(PortalClient.RoomsJoin(" " + room.Code).Body, "room")).JoinAddr);

            // 10001 is the admin QQ passed to portal.exe, and its token reads the stats. PoolTotal
            // 5 matches the five ports given with --ports.
            PortalStats s = PortalParse.Stats(PortalClient.RoomsList(PortalStub.Login("10001")).Body);
            Assert.True(s.Active >= 1 && s.PoolTotal == 5);

            Assert.True(MiniJson.Bool(PortalClient.RoomsClose(room.Code, tok).Body, "changed"));
            // The closed room still appears first in RoomsMine, now with a stopped status text.
            Assert.Equal("已停止", PortalParse.Rooms(PortalClient.RoomsMine(tok).Body)[0].StatusText);
        }
    }
}
