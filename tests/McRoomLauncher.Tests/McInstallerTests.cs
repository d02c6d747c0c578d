/*
 * Runs McInstaller end to end against a local HttpListener. The constructor builds the byte
 * payloads and registers them in the files map by URL path, and Serve answers requests from that
 * map. The JSON builders embed baseUrl plus each payload's SHA1 and length, so the installer can
 * check every download. Publish adds the version JSON itself and returns a summary pointing at it,
 * so it must come before FetchDetail. Each test gets a fresh temp tree and server, removed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    /// <summary>
    /// Install jobs through McInstaller, with every file the version JSON names served by an
    /// HttpListener on 127.0.0.1. Asset objects come from Mojang's fixed host, so the one object
    /// of the index is put on disk beforehand and never fetched.
    /// </summary>
    public class McInstallerTests : IDisposable
    {
        /// <summary>
        /// Root temp folder, unique per test instance; GameDir and LauncherDir sit under it, and
        /// Dispose deletes it all.
        /// </summary>
        readonly string tmp;
        readonly McPaths paths;
        readonly HttpListener http;
        readonly string baseUrl;
        /// <summary>
        /// Served payloads keyed by URL path without the leading slash; locked because Serve reads
        /// it on its own thread while Publish adds to it.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly byte[] clientJar = Encoding.ASCII.GetBytes("client jar bytes");
        readonly byte[] libJar = Encoding.ASCII.GetBytes("library 1.0");
        readonly byte[] libJar2 = Encoding.ASCII.GetBytes("library 2.0 from the loader");
        readonly byte[] loaderJar = Encoding.ASCII.GetBytes("loader jar");
        readonly byte[] logXml = Encoding.ASCII.GetBytes("<Configuration/>");
        readonly byte[] asset = Encoding.ASCII.GetBytes("a sound");
        /// <summary>
        /// Built in the constructor: a zip holding one DLL and a META-INF entry, used to check
        /// native extraction and its exclude rule.
        /// </summary>
        byte[] nativesJar;
        byte[] indexJson;

        public McInstallerTests()
        {
            tmp = Path.Combine(Path.GetTempPath(), "mcinst-" + Guid.NewGuid().ToString("N"));
            paths = new McPaths();
            paths.GameDir = Path.Combine(tmp, "game");
            paths.LauncherDir = Path.Combine(tmp, "launcher");

            // Binding port 0 makes the system pick a free loopback port, which the listener takes
            // after the probe stops.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            http = new HttpListener();
            http.Prefixes.Add(baseUrl);
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the archive finishes the zip without closing ms,
                // and ToArray then returns the whole archive.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Add(zip, "foo.dll", "native code");
                    Add(zip, "META-INF/MANIFEST.MF", "Manifest-Version: 1.0");
                }
                nativesJar = ms.ToArray();
            }
            // Asset index with a single object whose hash and size match asset; PutAsset puts that
            // object where the installer looks for it.
            indexJson = Encoding.UTF8.GetBytes("{\"objects\":{\"minecraft/sounds/a.ogg\":{\"hash\":\"" + Sha1(asset) + "\",\"size\":" + asset.Length + "}}}");
            files["client.jar"] = clientJar;
            files["lib.jar"] = libJar;
            files["natives.jar"] = nativesJar;
            files["idx.json"] = indexJson;
            files["log.xml"] = logXml;
            // Maven-style paths for the loader child, whose libraries give only a repository url
            // and a name.
            files["maven/com/example/lib/2.0/lib-2.0.jar"] = libJar2;
            files["maven/net/fabricmc/loader/0.1/loader-0.1.jar"] = loaderJar;
        }

        public void Dispose()
        {
            try { http.Close(); } catch { }
            try { Directory.Delete(tmp, true); } catch { }
        }

        static void Add(ZipArchive zip, string name, string text)
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); }
                catch { return; }
                byte[] body;
                lock (files)
                {
                    // Unknown paths, such as missing.jar named by the osx-only library, find
                    // nothing and get a 404.
                    if (!files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body)) body = null;
                }
                if (body == null) ctx.Response.StatusCode = 404;
                else ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        static string Sha1(byte[] data)
        {
            using (SHA1 sha = SHA1.Create()) return McSha1.ToHex(sha.ComputeHash(data));
        }

        string FileJson(string name, byte[] data, string extra)
        {
            // Builds a download object. extra holds leading fields such as path or id and must end
            // with a comma; with extra "" and clientJar this gives url, sha1 and size 16.
            return "{" + extra + "\"url\":\"" + baseUrl + name + "\",\"sha1\":\"" + Sha1(data) + "\",\"size\":" + data.Length + "}";
        }

        /// Version t1 in the new format; libSha1 lets a test name a wrong hash for lib.jar.
        string VanillaJson(string libSha1)
        {
            // The three libraries are: a plain artifact whose hash is libSha1; a natives library
            // with a windows classifier and META-INF/ excluded from extraction; and one allowed
            // only on osx whose url would 404. totalSize 7 is the byte length of asset.
            return "{\"id\":\"t1\",\"type\":\"release\",\"mainClass\":\"net.minecraft.client.main.Main\",\"assets\":\"9\","
                + "\"javaVersion\":{\"component\":\"java-runtime-gamma\",\"majorVersion\":17},"
                + "\"downloads\":{\"client\":" + FileJson("client.jar", clientJar, "") + "},"
                + "\"assetIndex\":" + FileJson("idx.json", indexJson, "\"id\":\"9\",\"totalSize\":7,") + ","
                + "\"logging\":{\"client\":{\"argument\":\"-Dlog4j.configurationFile=${path}\",\"file\":" + FileJson("log.xml", logXml, "\"id\":\"client-1.12.xml\",") + "}},"
                + "\"arguments\":{\"game\":[\"--username\",\"${auth_player_name}\"],\"jvm\":[\"-cp\",\"${classpath}\"]},"
                + "\"libraries\":["
                + "{\"name\":\"com.example:lib:1.0\",\"downloads\":{\"artifact\":{\"path\":\"com/example/lib/1.0/lib-1.0.jar\",\"url\":\"" + baseUrl + "lib.jar\",\"sha1\":\"" + libSha1 + "\",\"size\":" + libJar.Length + "}}},"
                + "{\"name\":\"org.lwjgl:lwjgl-platform:2.9\",\"natives\":{\"windows\":\"natives-windows\"},\"extract\":{\"exclude\":[\"META-INF/\"]},"
                + "\"downloads\":{\"classifiers\":{\"natives-windows\":" + FileJson("natives.jar", nativesJar, "\"path\":\"org/lwjgl/lwjgl-platform/2.9/lwjgl-platform-2.9-natives-windows.jar\",") + "}}},"
                + "{\"name\":\"com.example:macos-only:1.0\",\"rules\":[{\"action\":\"allow\",\"os\":{\"name\":\"osx\"}}],"
                + "\"downloads\":{\"artifact\":{\"path\":\"com/example/macos-only/1.0/macos-only-1.0.jar\",\"url\":\"" + baseUrl + "missing.jar\",\"sha1\":\"\",\"size\":1}}}"
                + "]}";
        }

        McVersionSummary Publish(string json)
        {
            // The summary's Sha1 is taken from the exact bytes served, so FetchDetail can check
            // the downloaded version JSON against it.
            byte[] raw = Encoding.UTF8.GetBytes(json);
            lock (files) files["v/t1.json"] = raw;
            McVersionSummary s = new McVersionSummary();
            s.Id = "t1";
            s.Url = baseUrl + "v/t1.json";
            s.Sha1 = Sha1(raw);
            return s;
        }

        string PutAsset()
        {
            string h = Sha1(asset);
            // Layout is objects/<first two hex digits>/<full hash> under AssetsDir.
            string p = Path.Combine(Path.Combine(Path.Combine(paths.AssetsDir, "objects"), h.Substring(0, 2)), h);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, asset);
            return p;
        }

        void InstallVanilla()
        {
            PutAsset();
            string err;
            // Uses the correct lib.jar hash, so a failure here points at setup and not at the hash
            // check.
            McVersionDetail d = McInstaller.FetchDetail(Publish(VanillaJson(Sha1(libJar))), paths, null, out err);
            Assert.True(d != null, err);
            Assert.True(McInstaller.Install(paths, d, 4, null, new McCanceller(), out err), err);
        }

        [Fact]
        public void InstallsAVersionAndListsItComplete()
        {
            // The asset object is placed first because its host isn't served here; everything else
            // comes from the local listener.
            string assetPath = PutAsset();
            List<McProgress> seen = new List<McProgress>();
            McProgressHandler progress = delegate(McProgress p) { lock (seen) seen.Add(p); };
            string err;
            McVersionDetail d = McInstaller.FetchDetail(Publish(VanillaJson(Sha1(libJar))), paths, progress, out err);
            Assert.True(d != null, err);
            Assert.True(McInstaller.Install(paths, d, 4, progress, new McCanceller(), out err), err);

            Assert.Equal(clientJar, File.ReadAllBytes(paths.VersionJar("t1")));
            Assert.Equal(libJar, File.ReadAllBytes(Path.Combine(paths.LibrariesDir, "com/example/lib/1.0/lib-1.0.jar")));
            // The osx-only library is skipped by its rule, so missing.jar is never fetched.
            Assert.False(File.Exists(Path.Combine(paths.LibrariesDir, "com/example/macos-only/1.0/macos-only-1.0.jar")));
            Assert.Equal("native code", File.ReadAllText(Path.Combine(paths.NativesDir("t1"), "foo.dll")));
            // The META-INF/ exclude applies during extraction: foo.dll is unpacked but the
            // manifest folder is not.
            Assert.False(Directory.Exists(Path.Combine(paths.NativesDir("t1"), "META-INF")));
            Assert.Equal(indexJson, File.ReadAllBytes(paths.AssetIndexPath("9")));
            Assert.Equal(logXml, File.ReadAllBytes(paths.LogConfigPath("client-1.12.xml")));
            Assert.Equal(files["v/t1.json"], File.ReadAllBytes(paths.VersionJson("t1")));
            McProgress last = seen[seen.Count - 1];
            Assert.Equal("done", last.Stage);
            Assert.Equal(100, last.Percent);
            // After the install, the process-wide protocol set has TLS 1.2 on and SSL 3 off.
            Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12);

            List<McInstalledVersion> list = McInstaller.ScanInstalled(paths);
            Assert.Equal("t1", Assert.Single(list).Id);
            Assert.Equal(17, list[0].JavaMajor);
            Assert.True(list[0].Complete);
            Assert.True(McInstaller.IsComplete(paths, "t1"));

            // Removing the one asset object makes both IsComplete and ScanInstalled's Complete
            // report false, so completeness covers asset objects and not only jars.
            File.Delete(assetPath);
            Assert.False(McInstaller.IsComplete(paths, "t1"));
            Assert.False(McInstaller.ScanInstalled(paths)[0].Complete);
        }

        [Fact]
        public void InstallsALoaderChildAndMergesItWithItsParent()
        {
            // A child that inherits from t1. Its first library gives a repository url, sha1 and
            // size; the second gives only a url. Its jvm list adds one flag.
            string child = "{\"id\":\"t1-loader\",\"inheritsFrom\":\"t1\",\"type\":\"release\",\"mainClass\":\"net.fabricmc.loader.Main\","
                + "\"arguments\":{\"game\":[],\"jvm\":[\"-DloaderFlag=1\"]},\"libraries\":["
                + "{\"name\":\"com.example:lib:2.0\",\"url\":\"" + baseUrl + "maven/\",\"sha1\":\"" + Sha1(libJar2) + "\",\"size\":" + libJar2.Length + "},"
                + "{\"name\":\"net.fabricmc:loader:0.1\",\"url\":\"" + baseUrl + "maven/\"}]}";
            string err;
            // With t1 not yet installed, InstallLoader fails and names the missing parent in err.
            Assert.False(McInstaller.InstallLoader(paths, McVersionDetail.Parse(McJson.Parse(child)), child, 4, null, null, out err));
            Assert.Contains("t1", err);

            InstallVanilla();
            Assert.True(McInstaller.InstallLoader(paths, McVersionDetail.Parse(McJson.Parse(child)), child, 4, null, null, out err), err);
            Assert.Equal(loaderJar, File.ReadAllBytes(Path.Combine(paths.LibrariesDir, "net/fabricmc/loader/0.1/loader-0.1.jar")));
            Assert.Equal(child, File.ReadAllText(paths.VersionJson("t1-loader")));

            List<McInstalledVersion> list = McInstaller.ScanInstalled(paths);
            McInstalledVersion listed = list.Find(delegate(McInstalledVersion v) { return v.Id == "t1-loader"; });
            Assert.True(listed.HasInheritsFrom);
            Assert.True(listed.Complete);
            Assert.True(McInstaller.IsComplete(paths, "t1-loader"));

            // Resolve merges the child onto t1. The child's id and mainClass win; the asset index,
            // Java and logging come from the parent; and InheritsFrom is cleared to an empty
            // string.
            McResolvedVersion r = McInherit.Resolve(paths, McInstaller.LoadInstalledDetail(paths, "t1-loader", out err), out err);
            Assert.True(r != null, err);
            McVersionDetail m = r.Detail;
            Assert.Equal("t1-loader", m.Id);
            Assert.Equal("", m.InheritsFrom);
            Assert.Equal("net.fabricmc.loader.Main", m.MainClass);
            Assert.Equal("9", m.AssetIndex.Id);
            Assert.Equal(17, m.Java.Major);
            Assert.Equal("client-1.12.xml", m.Logging.File.Id);
            List<string> names = new List<string>();
            foreach (McLibrary l in m.Libraries) names.Add(l.Name);
            // Library merge: lib 2.0 takes lib 1.0's place at the front, the natives name gains
            // its classifier, the osx-only entry stays listed because its rule only acts at
            // install, and the loader is appended last.
            Assert.Equal(new[] { "com.example:lib:2.0", "org.lwjgl:lwjgl-platform:2.9:natives-windows", "com.example:macos-only:1.0",
                "net.fabricmc:loader:0.1" }, names.ToArray());
            // Parent jvm args come first: t1's -cp and ${classpath} fill indexes 0 and 1, so the
            // child's -DloaderFlag=1 lands at index 2.
            Assert.Equal(new[] { "-cp", "-DloaderFlag=1" }, new[] { m.JvmArgs[0].Values[0], m.JvmArgs[2].Values[0] });
            Assert.Equal(new[] { paths.VersionJar("t1") }, r.ClientJars.ToArray());
        }

        [Fact]
        public void AFileWhoseSha1DoesNotMatchFailsTheInstall()
        {
            PutAsset();
            string err;
            // The lib.jar hash passed to VanillaJson doesn't match libJar, while the version JSON
            // itself is published with its correct hash.
            McVersionSummary s = Publish(VanillaJson("0000000000000000000000000000000000000000"));
            McVersionSummary wrong = new McVersionSummary();
            wrong.Id = s.Id;
            wrong.Url = s.Url;
            // wrong carries libJar's hash in place of the version JSON's own, so the check on the
            // version file itself is exercised.
            wrong.Sha1 = Sha1(libJar);
            Assert.Null(McInstaller.FetchDetail(wrong, paths, null, out err));
            Assert.Contains("SHA1", err);

            McVersionDetail d = McInstaller.FetchDetail(s, paths, null, out err);
            Assert.True(d != null, err);
            Assert.False(McInstaller.Install(paths, d, 4, null, new McCanceller(), out err));
            Assert.Contains("SHA1", err);
            // A mismatched download is left neither at its final path nor as its .part file, and
            // the version isn't reported complete.
            string lib = Path.Combine(paths.LibrariesDir, "com/example/lib/1.0/lib-1.0.jar");
            Assert.False(File.Exists(lib));
            Assert.False(File.Exists(lib + ".part"));
            Assert.False(McInstaller.IsComplete(paths, "t1"));
        }
    }
}
