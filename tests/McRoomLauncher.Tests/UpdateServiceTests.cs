/*
 * Drives UpdateService end to end against an HttpListener on a free loopback port that answers
 * each request from the files map by path. The constructor points the PortalClient and Settings
 * statics at a per-test temp folder, and Dispose restores them, which is why the class joins a
 * collection shared with other tests of those statics. Each test stocks /dl/latest.json and a
 * package, calls CheckAsync and then StartDownload, and polls Phase until it leaves the busy
 * state. slowPath and slowRelease hold one response half-sent so a download can be cancelled
 * mid-flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    // UpdateService as MainWindow drives it, against a portal on 127.0.0.1. The GitHub channel is
    // pointed at the same server through PortalClient.GitHubBaseOverride, where it gets 404s, so
    // every check and download falls back to /dl/ and nothing leaves this machine.
    [Collection("PortalClient statics")]
    public class UpdateServiceTests : IDisposable
    {
        private readonly HttpListener http = new HttpListener();
        /// <summary>
        /// Response bodies keyed by absolute URL path; tests fill it before starting a check, and
        /// the serve thread only reads it.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds back the second half of the slow response; Dispose sets it so the serve thread is
        /// not left waiting.
        /// </summary>
        private readonly ManualResetEvent slowRelease = new ManualResetEvent(false);
        /// <summary>
        /// A GUID name keeps each run's settings, log and base dir apart; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "upd-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at construction so Dispose can put every redirected static back for later
        /// tests.
        /// </summary>
        private readonly string oldBase = PortalClient.Base, oldGh = PortalClient.GitHubBaseOverride;
        private readonly string oldSettings = Settings.SettingsPath, oldLog = Settings.LogPath, oldBaseDir = Settings.BaseDir;
        private string slowPath = "";

        public UpdateServiceTests()
        {
            Directory.CreateDirectory(dir);
            Settings.SettingsPath = Path.Combine(dir, "settings.txt");
            Settings.LogPath = Path.Combine(dir, "log.txt");
            Settings.BaseDir = dir;
            // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind
            // that same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            PortalClient.Base = "http://127.0.0.1:" + port;
            PortalClient.GitHubBaseOverride = PortalClient.Base + "/gh";
            http.Prefixes.Add(PortalClient.Base + "/");
            http.Start();
            // A background thread, so a Serve loop blocked in GetContext does not keep the process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Set first so a half-sent slow response is not held for the full wait.
            slowRelease.Set();
            try { http.Close(); } catch { }
            PortalClient.Base = oldBase;
            PortalClient.GitHubBaseOverride = oldGh;
            Settings.SettingsPath = oldSettings;
            Settings.LogPath = oldLog;
            Settings.BaseDir = oldBaseDir;
            // Work dirs are matched by this process's id, so the ones these tests produced are
            // removed.
            foreach (string d in WorkDirs()) Directory.Delete(d, true);
            Directory.Delete(dir, true);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and that ends the loop.
                try { c = http.GetContext(); } catch { return; }
                try
                {
                    string path = c.Request.Url.AbsolutePath;
                    byte[] body;
                    // Any path not in files answers 404 and the loop moves on to the next request.
                    if (!files.TryGetValue(path, out body)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                    // The full length is declared up front, so the client knows the total size
                    // before the rest arrives.
                    c.Response.ContentLength64 = body.Length;
                    if (path == slowPath)
                    {
                        // Half now, the rest once the test lets go: the download is in flight meanwhile.
                        c.Response.OutputStream.Write(body, 0, body.Length / 2);
                        c.Response.OutputStream.Flush();
                        // Waits at most 15 seconds, so the response still completes if the event
                        // is never set.
                        slowRelease.WaitOne(15000);
                        c.Response.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
                    }
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
                catch { }
            }
        }

        private void ServeManifest(string version, string url, byte[] payload, string sha)
        {
            // One portable entry whose size is the payload length; sha goes in as given, so a
            // caller can pass a wrong hash.
            files["/dl/latest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"notes\":[\"n\"],\"files\":{\"portable\":"
                + "{\"name\":\"pkg.zip\",\"url\":\"" + url + "\",\"size\":" + payload.Length + ",\"sha256\":\"" + sha + "\"}}}");
        }

        private static string Sha(byte[] data)
        {
            using (SHA256 s = SHA256.Create()) return McSha1.ToHex(s.ComputeHash(data));
        }

        private static UpdatePhase WaitWhile(UpdateService s, UpdatePhase busy)
        {
            // Polls every 20 ms for up to 20 seconds and returns whatever phase it ends on, so a
            // hang shows up as a failed assertion instead of a stuck run.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (s.Phase == busy && DateTime.Now < end) Thread.Sleep(20);
            return s.Phase;
        }

        private static List<string> WorkDirs()
        {
            // Update work dirs live in the temp folder under the app's prefix and end in a process
            // id; this pattern picks this process's own.
            return new List<string>(Directory.GetDirectories(Path.GetTempPath(),
                AppInfo.UpdateWorkDirPrefix + "*-" + Process.GetCurrentProcess().Id));
        }

        // Checks, then downloads the portable package as UpdateNow does.
        private UpdateService Download(byte[] payload, string sha)
        {
            files["/dl/pkg.zip"] = payload;
            ServeManifest("99.0", "/dl/pkg.zip", payload, sha);
            UpdateService s = new UpdateService();
            // CheckAsync returns at once; WaitWhile watches Checking until the phase changes.
            s.CheckAsync();
            Assert.Equal(UpdatePhase.Available, WaitWhile(s, UpdatePhase.Checking));
            // Left running: each caller waits out Downloading itself.
            s.StartDownload();
            return s;
        }

        [Theory]
        [InlineData("99.0", true)]
        [InlineData(AppInfo.Version, false)]
        public void CheckFallsBackToTheServerAndComparesVersions(string version, bool newer)
        {
            // 99.0 must compare above AppInfo.Version to give Available, while the app's own
            // version compares equal and gives UpToDate.
            UpdatePhase expected = newer ? UpdatePhase.Available : UpdatePhase.UpToDate;
            // One byte and a dummy hash are enough, since this test never starts a download.
            ServeManifest(version, "/dl/pkg.zip", new byte[1], new string('a', 64));
            UpdateService s = new UpdateService();
            s.CheckAsync();
            Assert.Equal(expected, WaitWhile(s, UpdatePhase.Checking));
            Assert.Equal(version, s.Info.Version);
            // The channel that supplied the manifest is saved in settings; here it is the server
            // because GitHub answered 404.
            Assert.Equal("server", Settings.ReadKey(AppInfo.UpdateSourcePrefName));
        }

        [Fact]
        public void UnreadableManifestFailsTheCheckOnly()
        {
            // HTML from the server while GitHub 404s, so both channels fail and the error names
            // both.
            files["/dl/latest.json"] = Encoding.UTF8.GetBytes("<html>oops</html>");
            UpdateService s = new UpdateService();
            s.CheckAsync();
            Assert.Equal(UpdatePhase.Failed, WaitWhile(s, UpdatePhase.Checking));
            // CheckOnlyFailure separates a failed check, which leaves no offer, from a failed
            // download.
            Assert.True(s.CheckOnlyFailure);
            Assert.Null(s.Info);
            Assert.Contains("GitHub", s.LastError);
            Assert.Contains("服务器", s.LastError);
        }

        [Fact]
        public void VerifiedZipEndsReadyWithPayloadInPlace()
        {
            // The package holds a file named like the running executable; GetEntryAssembly can be
            // null, and then the process module's file name is used.
            Assembly entry = Assembly.GetEntryAssembly();
            string exe = Path.GetFileName(entry != null ? entry.Location : Process.GetCurrentProcess().MainModule.FileName);
            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps ms readable after the archive is disposed, and disposing it
            // writes the central directory.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (Stream e = zip.CreateEntry("app/" + exe).Open()) e.Write(new byte[] { 77, 90, 1, 2 }, 0, 4);
                using (Stream e = zip.CreateEntry("app/lib/a.txt").Open()) e.WriteByte(65);
            }
            byte[] pkg = ms.ToArray();
            UpdateService s = Download(pkg, Sha(pkg));
            Assert.Equal(UpdatePhase.Ready, WaitWhile(s, UpdatePhase.Downloading));
            Assert.Equal(100, s.Percent);
            List<string> work = WorkDirs();
            // Exactly one work dir must exist, with the archive unpacked beneath its payload
            // folder and the app/ prefix kept.
            string app = Path.Combine(Assert.Single(work), AppInfo.UpdateWorkPayloadDirName, "app");
            Assert.Equal(new byte[] { 77, 90, 1, 2 }, File.ReadAllBytes(Path.Combine(app, exe)));
            Assert.Equal("A", File.ReadAllText(Path.Combine(app, "lib", "a.txt")));
        }

        [Fact]
        public void HashMismatchFailsTheDownloadAndKeepsTheOffer()
        {
            // The bytes begin like a zip, but the manifest hash is of a different byte, so the
            // SHA-256 check must reject them.
            byte[] pkg = Encoding.ASCII.GetBytes("PK\u0003\u0004 not what the manifest promised");
            UpdateService s = Download(pkg, Sha(new byte[] { 1 }));
            Assert.Equal(UpdatePhase.Failed, WaitWhile(s, UpdatePhase.Downloading));
            Assert.False(s.CheckOnlyFailure);
            // Info survives a download failure, so HasUpdate stays true.
            Assert.True(s.HasUpdate);
            Assert.Contains("SHA-256", s.LastError);
            // The failed download leaves no work dir behind.
            Assert.Empty(WorkDirs());
        }

        [Fact]
        public void CancelEndsCancelledAndRemovesTheWorkDir()
        {
            // One megabyte, so its first half is a visible fraction of the total.
            byte[] pkg = new byte[1 << 20];
            slowPath = "/dl/pkg.zip";
            UpdateService s = Download(pkg, Sha(pkg));
            DateTime end = DateTime.Now.AddSeconds(10);
            while (s.Percent == 0 && DateTime.Now < end) Thread.Sleep(20);
            Assert.Equal(UpdatePhase.Downloading, s.Phase);
            s.Cancel();
            // The server is released only after Cancel, so cancellation happens while data is
            // still pending.
            slowRelease.Set();
            Assert.Equal(UpdatePhase.Cancelled, WaitWhile(s, UpdatePhase.Downloading));
            Assert.Empty(WorkDirs());
        }

        [Fact]
        public void SweepRemovesOnlyOldMarkedBootstrapDirs()
        {
            // A fresh tag keeps these dirs apart from any other bootstrap dirs in the temp folder.
            string tag = Guid.NewGuid().ToString("N");
            string old = Path.Combine(Path.GetTempPath(), AppInfo.UpdateBootstrapDirPrefix + tag + "-old");
            string young = Path.Combine(Path.GetTempPath(), AppInfo.UpdateBootstrapDirPrefix + tag + "-young");
            string unmarked = Path.Combine(Path.GetTempPath(), AppInfo.UpdateBootstrapDirPrefix + tag + "-unmarked");
            // old is marked and two hours stale, young is marked but fresh, unmarked is stale with
            // no mark; only old should be swept.
            foreach (string d in new string[] { old, young, unmarked }) Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(old, AppInfo.UpdateBootstrapMarkName), "x");
            // SweepBootstrapDirs returns the report text of a dir it sweeps, as the log assertion
            // checks.
            File.WriteAllText(Path.Combine(old, AppInfo.UpdateBootstrapReportName), "更新完成：" + tag + "\r\n旧文件版本：1");
            File.WriteAllText(Path.Combine(young, AppInfo.UpdateBootstrapMarkName), "x");
            Directory.SetLastWriteTime(old, DateTime.Now.AddHours(-2));
            Directory.SetLastWriteTime(unmarked, DateTime.Now.AddHours(-2));
            string log = UpdateService.SweepBootstrapDirs();
            Assert.False(Directory.Exists(old));
            Assert.Contains("更新完成：" + tag, log);
            Assert.True(Directory.Exists(young));
            Assert.True(Directory.Exists(unmarked));
            // The sweep leaves these two, so they are removed here.
            Directory.Delete(young, true);
            Directory.Delete(unmarked, true);
        }
    }
}
