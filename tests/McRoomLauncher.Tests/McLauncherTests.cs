/*
 * Runs McLauncher.Start end to end against a fake game. Each test writes a version JSON under a
 * fresh temp root, compiles a small Java class into the version jar, loads the detail with
 * McInstaller.LoadInstalledDetail and launches it. Output lines and the exit callback are
 * collected to compare arguments, properties and exit code, and the launcher log is read back to
 * check that the access token is masked. The Java 21 test compiles nothing, because it must fail
 * without starting a process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    /// <summary>
    /// Launches an installed version through McLauncher.Start as MainWindow does. The game is a
    /// tiny main class compiled here with javac; it prints its properties and arguments and exits
    /// with -Dfake.exit.
    /// </summary>
    public class McLauncherTests : IDisposable
    {
        /// <summary>
        /// Each property is printed with its own prefix so lines can be sorted into properties and
        /// arguments; an unset property prints as null, which the legacy case expects for fake.ver.
        /// </summary>
        private const string FakeMain =
            "package fake;\n" +
            "public class Main {\n" +
            "  public static void main(String[] a) {\n" +
            "    System.out.println(\"brand=\" + System.getProperty(\"minecraft.launcher.brand\"));\n" +
            "    System.out.println(\"ver=\" + System.getProperty(\"fake.ver\"));\n" +
            "    System.out.println(\"prop=\" + System.getProperty(\"fake.prop\"));\n" +
            "    for (String s : a) System.out.println(\"arg=\" + s);\n" +
            "    System.exit(Integer.getInteger(\"fake.exit\", 0));\n" +
            "  }\n" +
            "}\n";
        private const string Token = "tok-SECRET-42";

        private readonly string root;
        private readonly McPaths paths;

        public McLauncherTests()
        {
            // The folder name contains a space, so the game folder path has one too and must still
            // reach the game as a single --gameDir argument.
            root = Path.Combine(Path.GetTempPath(), "mc launch " + Guid.NewGuid().ToString("N"));
            paths = new McPaths();
            paths.GameDir = Path.Combine(root, "game");
            paths.LauncherDir = Path.Combine(root, "launcher");
            paths.EnsureBaseDirs();
        }

        public void Dispose()
        {
            // Cleanup errors are ignored so that a file still held open cannot fail the test.
            try { Directory.Delete(root, true); } catch { }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartRunsTheGameWithItsArguments(bool legacy)
        {
            string id = legacy ? "fake-old" : "fake-new";
            // The new format gates --width on has_custom_resolution, which these options never
            // turn on, and --quickPlayMultiplayer on is_quick_play_multiplayer. The expected list
            // shows the first absent and the second present once QuickJoinServer is set.
            string json = legacy
                ? "{\"id\":\"fake-old\",\"type\":\"release\",\"mainClass\":\"fake.Main\",\"libraries\":[]," +
                  "\"minecraftArguments\":\"--username ${auth_player_name} --session ${auth_session} --uuid ${auth_uuid} --gameDir ${game_directory}\"}"
                : "{\"id\":\"fake-new\",\"type\":\"release\",\"mainClass\":\"fake.Main\",\"libraries\":[],\"javaVersion\":{\"majorVersion\":8}," +
                  "\"arguments\":{\"jvm\":[\"-Dfake.ver=${version_name}\",\"-cp\",\"${classpath}\"],\"game\":[" +
                  "\"--username\",\"${auth_player_name}\",\"--version\",\"${version_name}\",\"--gameDir\",\"${game_directory}\"," +
                  "\"--uuid\",\"${auth_uuid}\",\"--accessToken\",\"${auth_access_token}\"," +
                  "{\"rules\":[{\"action\":\"allow\",\"features\":{\"has_custom_resolution\":true}}],\"value\":[\"--width\",\"${resolution_width}\"]}," +
                  "{\"rules\":[{\"action\":\"allow\",\"features\":{\"is_quick_play_multiplayer\":true}}],\"value\":[\"--quickPlayMultiplayer\",\"${quickPlayMultiplayer}\"]}]}}";
            Install(id, json);

            string err;
            McVersionDetail detail = McInstaller.LoadInstalledDetail(paths, id, out err);
            Assert.True(detail != null, err);
            McLaunchOptions opt = new McLaunchOptions();
            opt.PlayerName = "Steve";
            opt.Uuid = McLauncher.GenerateOfflineUuid("Steve");
            opt.AccessToken = Token;
            opt.UserType = "legacy";
            opt.MemoryMb = 600;
            // The second JVM argument is quoted so it holds a space; prop=a b comes out only if it
            // reaches java as one argument, and fake.exit=3 sets the exit code checked below.
            opt.JvmArgs = "-Dfake.exit=3 \"-Dfake.prop=a b\"";
            opt.JavaPath = "/usr/bin/java";
            opt.GameDir = paths.GameDirOf(id, true);
            opt.QuickJoinServer = legacy ? "" : "127.0.0.1:25565";
            opt.VersionType = detail.Type;

            List<string> lines = new List<string>();
            int exits = 0, exitCode = -100;
            ManualResetEvent done = new ManualResetEvent(false);
            // Output lines may arrive on another thread, so the list is locked; the exit callback
            // records the code, counts its calls and releases the wait.
            Process p = McLauncher.Start(paths, detail, opt,
                delegate(string line) { lock (lines) lines.Add(line); },
                delegate(int code) { exitCode = code; Interlocked.Increment(ref exits); done.Set(); },
                out err);
            Assert.True(p != null, err);
            Assert.True(done.WaitOne(30000), "no exit");
            // The pause gives a duplicate exit callback time to show up before the count is
            // checked.
            Thread.Sleep(200);
            Assert.Equal(1, exits);
            Assert.Equal(3, exitCode);

            List<string> args = new List<string>();
            List<string> props = new List<string>();
            lock (lines)
            {
                foreach (string l in lines)
                {
                    if (l.StartsWith("arg=")) args.Add(l.Substring(4));
                    else if (l.StartsWith("brand=") || l.StartsWith("ver=") || l.StartsWith("prop=")) props.Add(l);
                }
            }
            // Computed again rather than read from opt, so matching arguments show the same name
            // gives the same UUID; 36 characters is the hyphenated UUID form.
            string uuid = McLauncher.GenerateOfflineUuid("Steve");
            Assert.Equal(36, uuid.Length);
            List<string> want = legacy
                ? new List<string> { "--username", "Steve", "--session", Token, "--uuid", uuid, "--gameDir", opt.GameDir }
                : new List<string> { "--username", "Steve", "--version", "fake-new", "--gameDir", opt.GameDir,
                    "--uuid", uuid, "--accessToken", Token, "--quickPlayMultiplayer", "127.0.0.1:25565" };
            Assert.Equal(want, args);
            // The legacy JSON has no jvm arguments, so -Dfake.ver is never passed and prints as
            // null.
            Assert.Equal(new List<string> { "brand=" + GameJob.Brand, "ver=" + (legacy ? "null" : "fake-new"), "prop=a b" }, props);

            // The command line in the launch log masks the token.
            string[] logs = Directory.GetFiles(Path.Combine(paths.LauncherDir, "logs"), "*.log");
            // Exactly one log file, since each test starts from a fresh root.
            Assert.Single(logs);
            string cmd = null;
            foreach (string l in File.ReadAllLines(logs[0], Encoding.UTF8))
                if (l.Contains("命令行：")) cmd = l;
            Assert.NotNull(cmd);
            Assert.Contains((legacy ? "--session" : "--accessToken") + " ***", cmd);
            Assert.DoesNotContain(Token, cmd);
        }

        [Fact]
        public void StartWithoutAFittingJavaNamesTheVersionNeeded()
        {
            Install("fake-21", "{\"id\":\"fake-21\",\"mainClass\":\"fake.Main\",\"libraries\":[],\"javaVersion\":{\"majorVersion\":21}," +
                "\"minecraftArguments\":\"--username ${auth_player_name}\"}");
            string err;
            McVersionDetail detail = McInstaller.LoadInstalledDetail(paths, "fake-21", out err);
            // Default options and null callbacks are used; Start is expected to give no process
            // and an error naming Java 21.
            Process p = McLauncher.Start(paths, detail, new McLaunchOptions(), null, null, out err);
            Assert.Null(p);
            Assert.StartsWith("此版本需要 Java 21", err);
        }

        private void Install(string id, string json)
        {
            // The version JSON is written as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(paths.VersionDir(id));
            File.WriteAllText(paths.VersionJson(id), json, new UTF8Encoding(false));
            // fake-21 is never launched, so it needs no jar.
            if (id == "fake-21") return;
            string src = Path.Combine(root, "src");
            Directory.CreateDirectory(src);
            File.WriteAllText(Path.Combine(src, "Main.java"), FakeMain);
            // --release 8 lets the class load on a Java 8 runtime, matching the javaVersion of the
            // new-format case; javac must be on the PATH.
            ProcessStartInfo psi = new ProcessStartInfo("javac", "--release 8 -d out Main.java");
            psi.WorkingDirectory = src;
            psi.UseShellExecute = false;
            using (Process javac = Process.Start(psi))
            {
                Assert.True(javac.WaitForExit(60000), "javac timed out");
                Assert.Equal(0, javac.ExitCode);
            }
            // The class goes in at fake/Main.class so that mainClass fake.Main resolves from the
            // version jar.
            using (ZipArchive zip = new ZipArchive(File.Create(paths.VersionJar(id)), ZipArchiveMode.Create))
            using (Stream s = zip.CreateEntry("fake/Main.class").Open())
            {
                byte[] cls = File.ReadAllBytes(Path.Combine(Path.Combine(Path.Combine(src, "out"), "fake"), "Main.class"));
                s.Write(cls, 0, cls.Length);
            }
        }
    }
}
