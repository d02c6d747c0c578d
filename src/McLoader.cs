/*
 * Looks up mod-loader builds for a given base game version and prepares them for installation,
 * using HTTP metadata endpoints for Fabric, Forge, NeoForge and OptiFine. Each Fetch method first
 * runs the version string through IsSafeToken before splicing it into a URL. It then calls
 * HttpGet, which retries and turns failures into a readable error string. Fabric stops at a parsed
 * profile. Forge, NeoForge and OptiFine go on to a download step that stores an installer jar in
 * the launcher's cache folder, and a later call reuses that file when a check on it passes. Forge
 * and NeoForge jars then run headless through RunInstaller, which waits for them to finish, while
 * the OptiFine jar is only started. Public methods hand back failures as an out error string
 * alongside a null, empty or false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace McRoomLauncher
{
    // ---------------------------------------------------------
    //  加载器版本与下载：Fabric / Forge / NeoForge / OptiFine
    //
    //  Fabric：Meta API（https://meta.fabricmc.net/v2）返回加载器列表和
    //  profile JSON（直接带 mainClass / libraries / inheritsFrom），不用跑安装器，
    //  解析一下 profile 就行。
    //
    //  Forge：在 Forge 官方 Maven 的 maven-metadata.xml 里找版本，下载
    //  forge-<ver>-installer.jar（带 sha1 校验），再用它 --installClient 装到游戏目录。
    //
    //  NeoForge：版本清单先走 BMCLAPI，失败时退回 NeoForge 官方 Maven；安装器同样
    //  镜像优先、官方兜底，装法和 Forge 一样（--installClient）。
    //
    //  OptiFine：只列 HD_U 一档，清单和安装器都走 BMCLAPI：
    //  清单 /optifine/<MC>、安装器 /optifine/<MC>/<type>/<patch>，安装器直接打开运行。
    // ---------------------------------------------------------

    public class McFabricLoaderVersion
    {
        /// <summary>
        /// Loader build string exactly as the meta list returns it; FetchFabricLoaders never adds
        /// an entry where it is empty.
        /// </summary>
        public string Version = "";
        /// <summary>
        /// Copied from the trimmed game version the caller asked for, not read from the response.
        /// </summary>
        public string McVersion = "";
        /// <summary>
        /// Taken from the loader's stable flag, and false when the response omits that flag.
        /// </summary>
        public bool Stable;
    }

    /// <summary>
    /// Result of FetchFabricProfile: the requested version pair, the exact response text and its
    /// parsed form.
    /// </summary>
    public class McFabricProfile
    {
        public string McVersion = "";
        public string LoaderVersion = "";
        /// <summary>profile JSON 原样。</summary>
        public string RawJson = "";
        /// <summary>
        /// FetchFabricProfile only returns a profile whose inheritsFrom and mainClass are non-blank
        /// and whose library list is non-empty.
        /// </summary>
        public McVersionDetail Detail;
    }

    /// <summary>
    /// Static helpers whose only shared mutable state is BmclApiBase, a static field rather than a
    /// constant that NeoForge and OptiFine calls read each time they build a URL; every network
    /// call blocks the calling thread.
    /// </summary>
    public static class McLoader
    {
        public const string MetaBase = "https://meta.fabricmc.net";
        /// <summary>
        /// Used for both connecting and reading in HttpGet; the installer downloads set their own,
        /// longer timeouts.
        /// </summary>
        private const int HttpTimeoutMs = 20000;
        /// <summary>
        /// Total tries HttpGet makes per URL, so a dead endpoint can cost three timeouts plus
        /// pauses of 1 s and 3 s.
        /// </summary>
        private const int Attempts = 3;
        public const string ForgeMavenBase = "https://maven.minecraftforge.net/net/minecraftforge/forge";
        public const string BmclApiBaseDefault = "https://bmclapi2.bangbang93.com";

        // ---------------------------------------------------------
        //  所有下载请求共用的 UserAgent
        // ---------------------------------------------------------
        public static string UserAgent { get { return "mc-room-launcher/3.8.4 (fabric-meta)"; } }

        /// <summary>
        /// 拉取指定原版版本的 Fabric 加载器列表，按 Meta 返回顺序
        /// 给出 (loader version, stable 标志) 列表。
        /// </summary>
        public static List<McFabricLoaderVersion> FetchFabricLoaders(string mcVersion, out string error)
        {
            error = "";
            // Null becomes empty, which IsSafeToken then rejects, so the caller gets an error
            // message instead of an exception.
            string mc = (mcVersion ?? "").Trim();
            if (!IsSafeToken(mc))
            {
                error = "原版版本号不合法：" + mc;
                return null;
            }

            string url = MetaBase + "/v2/versions/loader/" + mc;
            string json;
            // On failure error already holds HttpGet's reason, and it is wrapped here with the
            // version for context.
            if (!HttpGet(url, out json, out error))
            {
                error = "获取 Fabric 加载器列表失败（" + mc + "）：" + error;
                return null;
            }

            JsonValue root = McJson.Parse(json);
            if (root == null || root.Kind != JsonValue.K.Arr)
            {
                error = "Fabric 加载器列表解析失败（返回内容不是 JSON 数组）";
                return null;
            }

            List<McFabricLoaderVersion> list = new List<McFabricLoaderVersion>();
            // Entries without a loader object or a loader version are skipped silently, so the
            // list can be shorter than the response array; response order is kept.
            for (int i = 0; i < root.Arr.Count; i++)
            {
                JsonValue item = root.Arr[i];
                if (item == null) continue;
                JsonValue loader = item.Get("loader");
                if (loader == null) continue;
                string v = loader.OptString("version");
                if (v.Length == 0) continue;
                McFabricLoaderVersion lv = new McFabricLoaderVersion();
                lv.Version = v;
                lv.Stable = loader.OptBool("stable", false);
                lv.McVersion = mc;
                list.Add(lv);
            }
            // An empty result is reported as an error with null, so callers never receive an empty
            // list.
            if (list.Count == 0)
            {
                error = "这个原版版本没有可用的 Fabric 加载器（" + mc + "）";
                return null;
            }
            return list;
        }

        /// <summary>
        /// 拉取某个 (mcVersion, loaderVersion) 组合的 profile JSON 并解析：
        /// 这是 Fabric 真正的「版本清单」——带 mainClass、libraries、inheritsFrom。
        /// </summary>
        public static McFabricProfile FetchFabricProfile(
            string mcVersion, string loaderVersion, out string error)
        {
            error = "";
            string mc = (mcVersion ?? "").Trim();
            string loader = (loaderVersion ?? "").Trim();
            if (!IsSafeToken(mc)) { error = "原版版本号不合法：" + mc; return null; }
            if (!IsSafeToken(loader)) { error = "Fabric 加载器版本号不合法：" + loader; return null; }

            string url = MetaBase + "/v2/versions/loader/" + mc + "/" + loader + "/profile/json";
            string json;
            if (!HttpGet(url, out json, out error))
            {
                error = "获取 Fabric 加载器 profile 失败（" + loader + " / " + mc + "）：" + error;
                return null;
            }

            JsonValue root = McJson.Parse(json);
            if (root == null)
            {
                error = "Fabric 加载器 profile 解析失败（不是合法 JSON）";
                return null;
            }

            McVersionDetail d = McVersionDetail.Parse(root);
            // A profile that lacks the parent version, the main class or any library is rejected
            // as a whole rather than returned partially.
            if (d.InheritsFrom == null || d.InheritsFrom.Trim().Length == 0)
            {
                error = "Fabric 加载器 profile 缺少 inheritsFrom（无法确定父版本）";
                return null;
            }
            if (d.MainClass == null || d.MainClass.Trim().Length == 0)
            {
                error = "Fabric 加载器 profile 缺少 mainClass";
                return null;
            }
            if (d.Libraries.Count == 0)
            {
                error = "Fabric 加载器 profile 里没有库（清单异常）";
                return null;
            }

            McFabricProfile p = new McFabricProfile();
            p.McVersion = mc;
            p.LoaderVersion = loader;
            // The exact response text is kept next to the parsed detail, so it can be stored
            // without re-serialising.
            p.RawJson = json;
            p.Detail = d;
            return p;
        }

        /// <summary>
        /// 拉取指定原版版本对应的 Forge 版本完整号（例如 1.12.2 -> "1.12.2-14.23.5.2860"）。
        /// 走 Forge 官方 Maven 的 maven-metadata.xml；取匹配前缀的版本里最大的那个。
        /// </summary>
        public static string FetchForgeVersion(string mcVersion, out string error)
        {
            error = "";
            string mc = (mcVersion ?? "").Trim();
            if (!IsSafeToken(mc))
            {
                error = "原版版本号不合法：" + mc;
                return "";
            }

            // The whole metadata file is fetched and scanned with a regex instead of an XML
            // parser, and every version element is a candidate.
            string url = "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml";
            string xml;
            if (!HttpGet(url, out xml, out error))
            {
                error = "获取 Forge 版本列表失败：" + error;
                return "";
            }

            MatchCollection ms = Regex.Matches(xml, "<version>([^<]+)</version>");
            string best = "";
            foreach (Match m in ms)
            {
                string v = m.Groups[1].Value.Trim();
                // The dash keeps 1.12 from matching 1.12.2 builds: 1.12.2-14.23.5.2860 starts with
                // 1.12.2- but not with 1.12-.
                if (!v.StartsWith(mc + "-", StringComparison.Ordinal)) continue;
                // Keeps the numerically highest build rather than the last one listed; the
                // ordering comes from CompareForgeVersion.
                if (best.Length == 0 || CompareForgeVersion(v, best) > 0) best = v;
            }
            if (best.Length == 0)
            {
                error = "这个原版版本没有可用的 Forge（" + mc + "）";
                return "";
            }
            return best;
        }

        /// <summary>按数字段比较两个 Forge 版本，返回 &gt;0 表示 a 比 b 新</summary>
        private static int CompareForgeVersion(string a, string b)
        {
            // Example: 1.12.2-14.23.5.2860 against 1.12.2-14.23.5.2855 gives [1,12,2,14,23,5,2860]
            // and [1,12,2,14,23,5,2855]; the first six parts are equal and 2860 > 2855, so the
            // result is 1.
            int[] pa = NumericParts(a);
            int[] pb = NumericParts(b);
            int n = Math.Min(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
            }
            // When one list is a prefix of the other, the longer one wins, so 21.4.39 ranks above
            // 21.4; letters are ignored, so 1.0-beta and 1.0 compare equal.
            return pa.Length.CompareTo(pb.Length);
        }

        private static int[] NumericParts(string s)
        {
            // Each run of digits becomes one element, e.g. 21.4.39 gives [21,4,39].
            MatchCollection mc = Regex.Matches(s ?? "", "\\d+");
            int[] arr = new int[mc.Count];
            for (int i = 0; i < mc.Count; i++)
            {
                int n;
                // A digit run beyond int.MaxValue becomes 0 instead of throwing.
                if (!int.TryParse(mc[i].Value, out n)) n = 0;
                arr[i] = n;
            }
            return arr;
        }

        /// <summary>Forge 万能安装器（installer.jar）的官方下载地址（按具体版本号直接拼，不查 .json）</summary>
        public static string ForgeInstallerUrl(string fullVersion)
        {
            string v = (fullVersion ?? "").Trim();
            // An empty return signals an invalid version; DownloadForgeInstaller tests the length,
            // not null.
            if (!IsSafeToken(v)) return "";
            return "https://maven.minecraftforge.net/net/minecraftforge/forge/" + v + "/forge-" + v + "-installer.jar";
        }

        /// <summary>
        /// 下载 Forge 安装器到缓存目录（被同一个版本复用时不会重复下载）；
        /// 成功时返回本地文件路径，失败时返回 ""（error 里有原因）
        /// </summary>
        public static string DownloadForgeInstaller(string fullVersion, McPaths paths, out string error)
        {
            error = "";
            string url = ForgeInstallerUrl(fullVersion);
            if (url.Length == 0) { error = "Forge 版本号不合法：" + fullVersion; return ""; }

            // Installers for all three loaders share this cache folder, and because the file names
            // carry the loader and version they do not collide.
            string cacheDir = Path.Combine(paths.LauncherDir, "cache");
            McUtil.EnsureDir(cacheDir);
            string dest = Path.Combine(cacheDir, "forge-" + fullVersion + "-installer.jar");

            // 先拿 .sha1 做校验
            string shaUrl = url + ".sha1";
            string expect;
            // The checksum is fetched before the cache check, so even a cached installer needs the
            // network before it can be reused.
            if (!HttpGet(shaUrl, out expect, out error))
            {
                error = "获取 Forge installer 的 sha1 失败：" + error;
                return "";
            }
            // A .sha1 body of the form hash, space, file name is cut at the first space; 40 is the
            // length of a hex SHA-1, and any other length is rejected.
            expect = (expect ?? "").Trim().Split(' ')[0].ToLowerInvariant();
            if (expect.Length != 40)
            {
                error = "Forge installer sha1 格式不对：" + expect;
                return "";
            }

            // A cached file with a wrong hash is not deleted here; it is replaced once a fresh
            // download verifies.
            if (File.Exists(dest) && McSha1.MatchesFile(dest, expect)) return dest;

            // The body goes to a .part file first, so dest is only replaced after the new content
            // has passed the hash check.
            string tmp = dest + ".part";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = UserAgent;
                // 120000 ms, two minutes, for both the connection and each read; unlike HttpGet,
                // this download is not retried.
                req.Timeout = 120000;
                req.ReadWriteTimeout = 120000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream fs = File.Create(tmp))
                {
                    // Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
                    byte[] buf = new byte[81920];
                    int r;
                    while ((r = src.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, r);
                }
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so that the download error stays the one reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                error = "下载 Forge installer 失败：" + ex.Message;
                return "";
            }

            // A truncated or altered body fails here, and the partial file is removed.
            if (!McSha1.MatchesFile(tmp, expect))
            {
                try { File.Delete(tmp); } catch { }
                error = "Forge installer 的 sha1 校验不通过（可能下载不完整）";
                return "";
            }

            try
            {
                // File.Move throws if the target exists, so the stale copy is deleted first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            catch (Exception ex)
            {
                error = "保存 Forge installer 失败：" + ex.Message;
                return "";
            }
            return dest;
        }

        /// <summary>用 Forge 官方万能安装器装客户端（--installClient）</summary>
        public static bool RunForgeInstaller(string javaExe, string gameDir, string installerJar,
                                             Action<string> onLine, out string error)
        {
            return RunInstaller(javaExe, gameDir, installerJar, "Forge", onLine, out error);
        }

        /// <summary>用 NeoForge 官方安装器装客户端（--installClient）</summary>
        public static bool RunNeoForgeInstaller(string javaExe, string gameDir, string installerJar,
                                                Action<string> onLine, out string error)
        {
            return RunInstaller(javaExe, gameDir, installerJar, "NeoForge", onLine, out error);
        }

        /// <summary>
        /// 用加载器安装器装客户端（--installClient）
        ///
        /// 注意：跑之前游戏目录里要已经有 launcher_profiles.json，所以没有的话
        /// 先补一份空白的。
        /// </summary>
        public static bool RunInstaller(string javaExe, string gameDir, string installerJar, string label,
                                        Action<string> onLine, out string error)
        {
            error = "";
            // The label only feeds error text; null or empty falls back to a generic loader name.
            string name = (label == null || label.Length == 0) ? "加载器" : label;
            if (javaExe == null || javaExe.Trim().Length == 0)
            {
                error = "没有可用的 Java 来运行 " + name + " 安装器";
                return false;
            }
            // javaExe must be an existing file path; a bare command name that relies on PATH fails
            // this check.
            if (!File.Exists(javaExe)) { error = "Java 不存在：" + javaExe; return false; }
            if (!File.Exists(installerJar)) { error = name + " 安装器不存在：" + installerJar; return false; }

            // The directory is ensured before the profiles check so that the stub can be written
            // into a fresh directory.
            McUtil.EnsureDir(gameDir);
            string profiles = Path.Combine(gameDir, "launcher_profiles.json");
            if (!File.Exists(profiles))
            {
                try
                {
                    // The stub is written without a BOM, and an existing file is left untouched.
                    File.WriteAllText(profiles, "{\"profiles\":{},\"settings\":{},\"version\":3}",
                                      new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    error = "写 launcher_profiles.json 失败：" + ex.Message;
                    return false;
                }
            }

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = javaExe;
            // The game directory serves as both the install target and the working directory; both
            // paths are wrapped in double quotes so spaces survive.
            info.Arguments = "-jar \"" + installerJar + "\" --installClient \"" + gameDir + "\"";
            info.WorkingDirectory = gameDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Both streams are redirected and read asynchronously; a pipe left unread could fill
            // up and stall the installer.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = info;
                    // These handlers run on thread-pool threads, possibly for both streams at
                    // once, so onLine must cope with calls from other threads; the null Data that
                    // marks the end of a stream is not forwarded.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e != null && e.Data != null && onLine != null) onLine(e.Data);
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e != null && e.Data != null && onLine != null) onLine(e.Data);
                    };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // 30 * 60 * 1000 = 1,800,000 ms; on timeout the process is killed, and any
                    // lines already received have gone to onLine.
                    if (!p.WaitForExit(30 * 60 * 1000))
                    {
                        try { p.Kill(); } catch { }
                        error = name + " 安装器超时（30 分钟）";
                        return false;
                    }
                    // 带超时的 WaitForExit 不等异步输出读完，再等一次把最后几行日志收齐
                    p.WaitForExit();
                    // Only exit code 0 counts as success; the installer's own messages have
                    // already been passed to onLine.
                    int code = p.ExitCode;
                    if (code != 0)
                    {
                        error = name + " 安装器失败（exit=" + code + "），看日志里最后一个错误";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers start failures, such as a Java path that cannot be executed.
                error = "运行 " + name + " 安装器失败：" + ex.Message;
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------
        //  NeoForge（1.20.5+）
        // ---------------------------------------------------------
        // 清单和安装器都先走 BMCLAPI 镜像，失败就回退一次 NeoForge 官方 Maven。
        /// <summary>BMCLAPI 镜像根地址</summary>
        public static string BmclApiBase = "https://bmclapi2.bangbang93.com";
        /// <summary>NeoForge 官方 Maven：镜像失败时用它兜底</summary>
        public const string NeoForgeMavenBase = "https://maven.neoforged.net/releases";

        /// <summary>
        /// One chosen build. InstallerPath is filled only from the mirror list and stays empty when
        /// the Maven fallback picked the version.
        /// </summary>
        public class NeoForgeBuild
        {
            public string Version = "";
            /// <summary>仓库里的路径段，例如 /maven/net/neoforged/neoforge/21.4.39/neoforge-21.4.39-installer.jar</summary>
            public string InstallerPath = "";

            public string Display { get { return "NeoForge " + Version; } }
        }

        /// <summary>
        /// 拉取指定原版版本的 NeoForge 构建列表，选不带后缀的最高版本。
        /// NeoForge 版本号形如 `21.4.39`（= 对应 1.21.4）；先走 BMCLAPI 的 /neoforge/list/<mc>，
        /// 失败时退化到 NeoForge 官方 Maven 的 maven-metadata.xml。
        /// </summary>
        public static NeoForgeBuild FetchNeoForgeBuild(string mcVersion, out string error)
        {
            error = "";
            string mc = (mcVersion ?? "").Trim();
            if (!IsSafeToken(mc))
            {
                error = "原版版本号不合法：" + mc;
                return null;
            }

            // 先走 BMCLAPI，返回的是 JSON 数组，里头每项带 version
            string url1 = BmclApiBase + "/neoforge/list/" + mc;
            string json1;
            string err1 = "";
            // err1 is kept so that a later failure can report both sources.
            if (HttpGet(url1, out json1, out err1))
            {
                JsonValue root = McJson.Parse(json1);
                // A successful mirror answer that is an array decides the result outright, even
                // when no build matches; only a failed request or a non-array body falls through
                // to Maven.
                if (root != null && root.Kind == JsonValue.K.Arr)
                {
                    NeoForgeBuild best = null;
                    for (int i = 0; i < root.Arr.Count; i++)
                    {
                        JsonValue item = root.Arr[i];
                        if (item == null) continue;
                        string v = item.OptString("version");
                        // Versions with characters that IsSafeToken rejects are dropped, because
                        // the version later goes into URLs and file names.
                        if (v.Length == 0 || !IsSafeToken(v)) continue;
                        // 跳过带连字符的版本（-beta 之类）
                        if (v.IndexOf('-') >= 0) continue;
                        // The highest numeric version wins, and the installerPath of that same
                        // entry is kept, possibly empty.
                        if (best == null || CompareForgeVersion(v, best.Version) > 0)
                        {
                            best = new NeoForgeBuild();
                            best.Version = v;
                            best.InstallerPath = item.OptString("installerPath");
                        }
                    }
                    if (best != null) return best;
                    error = "这个原版版本没有可用的 NeoForge（" + mc + "）";
                    return null;
                }
            }

            // BMCLAPI 挂了 / 格式不对，再找 NeoForge 官方 Maven。
            string[] parts = mc.Split('.');  // "1.21.4" → "1","21","4"；"1.21" → "1","21"
            // Only 1.x versions map onto NeoForge numbering, and a string without a dot ends here;
            // err1 is empty when the mirror answered with a non-array body.
            if (parts.Length < 2 || parts[0] != "1")
            {
                error = "获取 NeoForge 版本列表失败：" +
                        (err1.Length > 0 ? err1 : "清单格式不对");
                return null;
            }
            // prefix 由 mc 的后两段组成，例如 "1.21.4" → "21.4."，没有第三段算 0："1.21" → "21.0."
            string prefix = parts[1] + "." + (parts.Length > 2 ? parts[2] : "0") + ".";
            string url2 = NeoForgeMavenBase + "/net/neoforged/neoforge/maven-metadata.xml";
            string xml;
            string err2 = "";
            if (!HttpGet(url2, out xml, out err2))
            {
                error = "获取 NeoForge 版本列表失败：" +
                        (err1.Length > 0 ? err1 + "；官方源 " : "") + err2;
                return null;
            }
            // Same regex scan as for Forge; the trailing dot in the prefix keeps 21.4.x and
            // excludes 21.40.x.
            MatchCollection ms = Regex.Matches(xml, "<version>([^<]+)</version>");
            string fallback = "";
            for (int i = 0; i < ms.Count; i++)
            {
                string v = ms[i].Groups[1].Value.Trim();
                if (!v.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (v.IndexOf('-') >= 0) continue; // 跳过 -beta / -alpha 后缀
                if (fallback.Length == 0 || CompareForgeVersion(v, fallback) > 0) fallback = v;
            }
            if (fallback.Length == 0)
            {
                error = "这个原版版本没有可用的 NeoForge（" + mc + "）";
                return null;
            }
            // No InstallerPath is set here, so DownloadNeoForgeInstaller builds the path from the
            // version.
            NeoForgeBuild b = new NeoForgeBuild();
            b.Version = fallback;
            return b;
        }

        public static string FetchNeoForgeVersion(string mcVersion, out string error)
        {
            // Returns empty rather than null on failure; error comes straight from
            // FetchNeoForgeBuild.
            NeoForgeBuild b = FetchNeoForgeBuild(mcVersion, out error);
            return b == null ? "" : b.Version;
        }

        /// <summary>下载 NeoForge installer.jar 到缓存目录（先走镜像，失败换官方 Maven）</summary>
        public static string DownloadNeoForgeInstaller(
            NeoForgeBuild build, McPaths paths, out string error)
        {
            error = "";
            if (build == null || build.Version.Length == 0)
            {
                error = "没有选中的 NeoForge 版本";
                return "";
            }
            // The NeoForgeBuild fields are public and settable, so the version is checked again
            // before it reaches a URL or file name.
            string v = build.Version.Trim();
            if (!IsSafeToken(v))
            {
                error = "NeoForge 版本号不合法：" + v;
                return "";
            }

            string cacheDir = Path.Combine(paths.LauncherDir, "cache");
            McUtil.EnsureDir(cacheDir);
            string dest = Path.Combine(cacheDir, "neoforge-" + v + "-installer.jar");

            // installerPath 优先用 BMCLAPI 给的那条路径，没有就按版本号拼
            string rel = build.InstallerPath;
            if (rel.Length == 0)
                rel = "/maven/net/neoforged/neoforge/" + v + "/neoforge-" + v + "-installer.jar";

            // 缓存里已有含 install_profile.json 的 jar 就直接用
            if (IsInstallerJar(dest)) return dest;

            // 优先试 BMCLAPI 镜像，失败就回退 NeoForge Maven 官方源
            string urlMirror = BmclApiBase + rel;
            // /maven is six characters, so Substring(6) keeps the leading slash: /maven/net/...
            // becomes /net/..., appended to the Maven base; a path without that prefix is appended
            // unchanged.
            string urlOrigin = NeoForgeMavenBase +
                               (rel.StartsWith("/maven/", StringComparison.Ordinal) ? rel.Substring(6) : rel);
            // These receive the error text from DownloadTo, not file paths.
            string tmpMirror = "";
            string tmpOrigin = "";

            // Both attempts use the same dest and .part names; the official source is tried only
            // when the mirror download fails outright, not when it delivers a bad file.
            if (!DownloadTo(urlMirror, dest, out tmpMirror))
            {
                if (!DownloadTo(urlOrigin, dest, out tmpOrigin))
                {
                    error = "下载 NeoForge 安装器失败：镜像 " + tmpMirror + "；官方 " + tmpOrigin;
                    return "";
                }
            }
            // A download that arrived but fails the installer check is deleted instead of being
            // left in the cache.
            if (!IsInstallerJar(dest))
            {
                try { File.Delete(dest); } catch { }
                error = "NeoForge 安装器下载完不是有效的 jar（可能被网络劫持或不完整）";
                return "";
            }
            return dest;
        }

        /// <summary>
        /// Single-attempt streaming download shared by the NeoForge and OptiFine paths; it writes
        /// to dest plus .part, swaps that in, and reports problems through the out parameter
        /// instead of throwing.
        /// </summary>
        private static bool DownloadTo(string url, string dest, out string error)
        {
            error = "";
            string tmp = dest + ".part";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = McLoader.UserAgent;
                // 180000 ms, three minutes, for the connection and each read, with HTTP redirects
                // followed.
                req.Timeout = 180000;
                req.ReadWriteTimeout = 180000;
                req.AllowAutoRedirect = true;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream fs = File.Create(tmp))
                {
                    byte[] buf = new byte[81920];
                    int r;
                    while ((r = src.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, r);
                }
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                WebException wex = ex as WebException;
                // WebExceptions are summarised as timeout text or an HTTP status code; other
                // exceptions pass their message through.
                error = wex != null ? DescribeWebError(wex) : ex.Message;
                return false;
            }

            try
            {
                // An existing dest is removed only after the full body has been written to the
                // .part file.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                error = "保存文件失败：" + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>判断是不是合法的 JAR（PK 头 + 至少 64 KiB），用于缓存是否可复用</summary>
        private static bool IsJar(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                // 65536 bytes is the minimum; anything smaller counts as not a jar.
                if (fi.Length < 64L * 1024L) return false;
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] head = new byte[4];
                    int r = fs.Read(head, 0, 4);
                    // Jars are ZIP archives, and a ZIP local file header starts with these two
                    // bytes.
                    return r == 4 && head[0] == 0x50 && head[1] == 0x4B; // P, K
                }
            }
            catch { return false; }
        }

        /// <summary>安装器 jar 必须含 install_profile.json，否则 --installClient 跑不起来。</summary>
        private static bool IsInstallerJar(string path)
        {
            if (!IsJar(path)) return false;
            try
            {
                // The whole file is read into memory; ZIP entry names are stored as plain bytes in
                // the headers, so the name shows up even when the entries are compressed.
                byte[] all = File.ReadAllBytes(path);
                byte[] needle = Encoding.ASCII.GetBytes("install_profile.json");
                return IndexOf(all, needle) >= 0;
            }
            catch { return false; }
        }

        /// <summary>在字节数组里找子串，不做 ZIP 解析</summary>
        private static int IndexOf(byte[] hay, byte[] needle)
        {
            if (hay == null || needle == null || needle.Length == 0) return -1;
            // If hay is shorter than needle, last is negative and the loop never runs, giving -1.
            int last = hay.Length - needle.Length;
            for (int i = 0; i <= last; i++)
            {
                // Naive scan: each start position compares up to needle.Length bytes and stops at
                // the first mismatch.
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        // ---------------------------------------------------------
        //  OptiFine
        // ---------------------------------------------------------
        // 只拉 type = HD_U 这一档，清单和安装器都走 BMCLAPI：
        // 清单 /optifine/<MC>，下载 /optifine/<MC>/<type>/<patch>。

        public class OptiFineBuild
        {
            public string McVersion = "";
            public string Type = "";     // 目前只会是 "HD_U"
            public string Patch = "";
            public string FileName = ""; // 例如 OptiFine_1.21.4_HD_U_G7.jar
            public string Display { get { return "OptiFine " + McVersion + " " + Type + "_" + Patch; } }
        }

        /// <summary>
        /// 拉指定 MC 版本的 OptiFine 清单，选第一条 HD_U。
        /// 返回 null 时 error 里给出"这个版本没有 HD_U / 服务器挂了"之类原因。
        /// </summary>
        public static OptiFineBuild FetchOptiFineBuild(string mcVersion, out string error)
        {
            error = "";
            string mc = (mcVersion ?? "").Trim();
            if (!IsSafeToken(mc))
            {
                error = "原版版本号不合法：" + mc;
                return null;
            }

            string url = BmclApiBase + "/optifine/" + mc;
            string json;
            if (!HttpGet(url, out json, out error))
            {
                error = "获取高清修复版本列表失败（" + mc + "）：" + error;
                return null;
            }

            JsonValue root = McJson.Parse(json);
            if (root == null || root.Kind != JsonValue.K.Arr)
            {
                error = "高清修复版本列表解析失败（返回内容不是 JSON 数组）";
                return null;
            }

            // 只认 HD_U；其它档都跳过
            for (int i = 0; i < root.Arr.Count; i++)
            {
                JsonValue item = root.Arr[i];
                if (item == null) continue;
                string t = item.OptString("type");
                string pt = item.OptString("patch");
                // The first qualifying entry in response order is taken, not the highest patch;
                // the type must equal HD_U exactly, case included.
                if (t != "HD_U" || pt.Length == 0) continue;
                // Both values must pass IsSafeToken because they become part of the download URL
                // and the cache file name.
                if (!IsSafeToken(t) || !IsSafeToken(pt)) continue;

                OptiFineBuild b = new OptiFineBuild();
                b.McVersion = mc;
                b.Type = t;
                b.Patch = pt;
                // DownloadOptiFineInstaller names its cache file from McVersion, Type and Patch
                // and ignores this field.
                b.FileName = item.OptString("filename");
                if (b.FileName.Length == 0)
                    b.FileName = "OptiFine_" + mc + "_" + t + "_" + pt + ".jar";
                return b;
            }

            error = "这个原版版本没有可用的高清修复（" + mc + "）";
            return null;
        }

        /// <summary>下载 OptiFine 安装器 jar 到缓存目录（以 BMCLAPI 的 /optifine/<MC>/<type>/<patch> 为源）</summary>
        public static string DownloadOptiFineInstaller(
            OptiFineBuild b, McPaths paths, out string error)
        {
            error = "";
            if (b == null) { error = "没有选中的高清修复版本"; return ""; }

            string cacheDir = Path.Combine(paths.LauncherDir, "cache");
            McUtil.EnsureDir(cacheDir);
            string dest = Path.Combine(
                cacheDir, "OptiFine_" + b.McVersion + "_" + b.Type + "_" + b.Patch + ".jar");
            // Reuse checks only the size and the PK header, not install_profile.json as the
            // NeoForge path does.
            if (IsJar(dest)) return dest;

            // /optifine/<MC>/<type>/<patch>：BMCLAPI 的直接下载端点
            string url = BmclApiBase + "/optifine/" + b.McVersion + "/" + b.Type + "/" + b.Patch;
            string err2;
            if (!DownloadTo(url, dest, out err2))
            {
                error = "下载高清修复安装器失败：" + err2;
                return "";
            }
            // A failed check deletes the fresh file so that the next call does not reuse it.
            if (!IsJar(dest))
            {
                try { File.Delete(dest); } catch { }
                error = "高清修复安装器下载完不是有效的 jar（可能被网络劫持或不完整）";
                return "";
            }
            return dest;
        }

        /// <summary>
        /// 打开 OptiFine installer jar（不等它结束）。
        /// 游戏目录里要先有 launcher_profiles.json，没有的话提前写一份空白的。
        /// </summary>
        public static bool LaunchOptiFineInstaller(
            string javaExe, string gameDir, string installerJar, out string error)
        {
            error = "";
            if (javaExe == null || javaExe.Trim().Length == 0)
            {
                error = "没有可用的 Java 来运行高清修复安装器";
                return false;
            }
            if (!File.Exists(javaExe)) { error = "Java 不存在：" + javaExe; return false; }
            if (!File.Exists(installerJar)) { error = "高清修复安装器不存在：" + installerJar; return false; }

            McUtil.EnsureDir(gameDir);
            string profiles = Path.Combine(gameDir, "launcher_profiles.json");
            // Same stub and encoding that RunInstaller writes.
            if (!File.Exists(profiles))
            {
                try
                {
                    File.WriteAllText(profiles, "{\"profiles\":{},\"settings\":{},\"version\":3}",
                                      new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    error = "写 launcher_profiles.json 失败：" + ex.Message;
                    return false;
                }
            }

            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = javaExe;
                info.Arguments = "-jar \"" + installerJar + "\"";
                info.WorkingDirectory = gameDir;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                // The process is started and its handle released at once; true means only that it
                // started, and its exit status is never observed.
                using (Process.Start(info)) { }
                return true;
            }
            catch (Exception ex)
            {
                error = "打开高清修复安装器失败：" + ex.Message;
                return false;
            }
        }

        // ---------------------------------------------------------
        //  基础工具
        // ---------------------------------------------------------
        private static bool IsSafeToken(string s)
        {
            // Accepts 1 to 64 ASCII letters, digits and the characters . _ - +; slashes,
            // backslashes, spaces, quotes and non-ASCII characters are rejected.
            if (s == null || s.Length == 0 || s.Length > 64) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                          || c == '.' || c == '_' || c == '-' || c == '+';
                if (!ok) return false;
            }
            return true;
        }

        private static bool HttpGet(string url, out string text, out string error)
        {
            text = "";
            error = "";
            string lastError = "";
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                // No pause before the first try, 1000 ms before the second and 3000 ms before the
                // third, so the pauses total 4 s over three attempts.
                if (attempt > 0) Thread.Sleep(attempt == 1 ? 1000 : 3000);
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = McLoader.UserAgent;
                    req.Timeout = HttpTimeoutMs;
                    req.ReadWriteTimeout = HttpTimeoutMs;
                    // With HttpWebRequest, non-success status codes arrive as a WebException from
                    // GetResponse, so a 404 is retried like a network error.
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream stream = resp.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
                    {
                        // The body is decoded as UTF-8 regardless of the response headers, though
                        // StreamReader still honours a byte order mark.
                        text = reader.ReadToEnd();
                        return true;
                    }
                }
                catch (WebException wex)
                {
                    lastError = DescribeWebError(wex);
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
                // text is reset so that a failure never returns partial content.
                text = "";
            }
            // Only the last attempt's error is reported.
            error = lastError.Length > 0 ? lastError : "网络请求失败";
            return false;
        }

        private static string DescribeWebError(WebException wex)
        {
            if (wex == null) return "网络请求失败";
            // Timeouts get a fixed message; otherwise a response with a status becomes, for
            // example, HTTP 404, and anything else uses the exception message.
            if (wex.Status == WebExceptionStatus.Timeout) return "请求超时，稍后再试";
            HttpWebResponse r = wex.Response as HttpWebResponse;
            if (r != null) return "HTTP " + (int)r.StatusCode;
            return wex.Message;
        }
    }
}
