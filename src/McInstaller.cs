/*
 * Installs game versions from the official version manifest. FetchManifest lists versions, and
 * FetchDetail downloads one version JSON, checks its SHA1, caches the raw text in a shared
 * dictionary and writes it under versions. Install then fills in the client jar, libraries,
 * extracted natives, asset index, asset objects and logging config, and finally writes the raw
 * JSON back. Every download goes through AddTask, which credits files already valid on disk, and
 * then through RunTasks, whose worker threads call DownloadFile with .part resume, size checks and
 * SHA1 checks. ScanInstalled and IsComplete only read local files, following inheritsFrom chains
 * for loader versions, and InstallLoader needs a complete parent version first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace McRoomLauncher
{
    // =====================================================================
    // 原版 Minecraft 自动安装器（Mojang 官方 API 对接）
    // ---------------------------------------------------------------------
    // 只走 Mojang 官方：
    //   版本清单   https://piston-meta.mojang.com/mc/game/version_manifest_v2.json
    //   版本 JSON  清单里给的 url
    //   客户端 jar / 库  版本 JSON 里给的 url
    //   资源索引   版本 JSON assetIndex.url
    //   资源文件   https://resources.download.minecraft.net/<前2位hash>/<hash>
    //   日志配置   版本 JSON logging.client.file.url
    //
    // 设计原则
    // ---------------------------------------------------------------------
    // * 用 System.Net.HttpWebRequest、System.Threading.Thread、
    //   System.Security.Cryptography.SHA1。Mojang 端点要求 TLS1.2，所以这里用
    //   AppInfo.EnableModernTls() 把 ServicePointManager.SecurityProtocol 设为 Tls12（能加就加 Tls13）。
    // * 并发下载 + 单文件 SHA1 校验 + 跳过已完整存在的文件（重复安装是空操作）。
    // * 原生库 jar 下载后用自带 zip 解压器（MiniZip）解压到 natives 目录。
    // * 这个类只管安装，不启动游戏。
    // =====================================================================
    public static class McInstaller
    {
        // ----- Mojang 官方地址 -----
        public const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
        /// <summary>
        /// Asset object URLs are this prefix plus the first two hex characters of the hash, a
        /// slash, and the full hash. For example, hash "ab12cd…" becomes prefix + "ab/ab12cd…".
        /// </summary>
        public const string ResourcesBase = "https://resources.download.minecraft.net/";

        // 超时。连接要给长一点（代理要先做一次 CONNECT），读写给 60s。
        private const int HttpJsonTimeoutMs = 20000;
        /// <summary>
        /// Becomes HttpWebRequest.Timeout for file downloads only. The manifest and version JSON
        /// requests use HttpJsonTimeoutMs for both the connect and the read limit instead.
        /// </summary>
        private const int HttpConnectTimeoutMs = 30000;
        /// <summary>
        /// ReadWriteTimeout applies to each single read or write on the response stream, not to the
        /// whole transfer, so a slow but steady large file does not time out.
        /// </summary>
        private const int HttpReadTimeoutMs = 60000;

        // 并发数上限 / 默认值。
        private const int MaxConcurrency = 16;
        /// <summary>
        /// Install clamps the caller's value into 1..16: zero or negative becomes 12, and 40
        /// becomes 16. RunTasks then also caps it to the number of pending files.
        /// </summary>
        private const int DefaultConcurrency = 12;

        // 进度汇报节流间隔
        private const int ProgressIntervalMs = 200;

        // 单文件下载重试次数（含第一次）
        private const int DownloadAttempts = 3;
        // JSON（版本 JSON）重试次数
        private const int JsonAttempts = 3;
        // 版本清单重试次数
        private const int ManifestAttempts = 3;

        // ----- 版本 JSON 原文缓存 -----
        // FetchDetail() 下载的版本 JSON 原文。安装时用于写
        // <gameDir>\versions\<id>\<id>.json。
        private static readonly object s_rawLock = new object();
        /// <summary>
        /// Raw version JSON text keyed by version id with ordinal comparison. FetchDetailCore
        /// writes it and Install step 6 reads it, both under s_rawLock. Fetching the same id again
        /// overwrites the earlier text.
        /// </summary>
        private static readonly Dictionary<string, string> s_rawJson = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Runs once before the class is first used. Every exception is swallowed, because a
        /// throwing static constructor would leave the whole type unusable for the rest of the
        /// process.
        /// </summary>
        static McInstaller()
        {
            // 抬高每个主机的连接数上限，否则并发下载会在同一主机上排队。
            try
            {
                // 32 is above MaxConcurrency (16), so the per-host connection pool never becomes
                // the bottleneck for the download threads.
                ServicePointManager.DefaultConnectionLimit = 32;
                // Mojang 全在 HTTPS，关掉 100-continue 省一个来回。
                ServicePointManager.Expect100Continue = false;

                // Mojang 的清单 / 版本 / 库 / 资源全在 HTTPS，需要 TLS1.2。
                AppInfo.EnableModernTls();
            }
            catch
            {
            }
        }

        /// 对 Mojang 发请求时的 User-Agent。
        public static string UserAgent
        {
            // Sent on every request built in this class: downloads, manifest and version JSON.
            get { return "mc-room-launcher/3.8.4"; }
        }

        // ==================================================================
        // 1. 版本清单
        // ==================================================================

        /// 获取 version_manifest_v2.json。失败返回 null 并写 error，绝不抛异常。
        public static McManifest FetchManifest(McProgressHandler progress, out string error)
        {
            // error stays empty on success. The tracker here only reports stage and retry
            // messages, with no byte counts.
            error = "";
            var tr = new ProgressTracker(progress);
            tr.SetStage("manifest", "正在获取版本清单…");

            string lastError = "";
            // Three attempts. There is no wait before the first, 1 s before the second and 3 s
            // before the third. A network failure, non-JSON text or an empty version list each
            // count as a failed attempt, and only the last reason reaches error.
            for (int attempt = 0; attempt < ManifestAttempts; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(attempt == 1 ? 1000 : 3000);
                    tr.SetMessage("正在重试获取版本清单（第 " + (attempt + 1) + " 次）…");
                }

                string text;
                string err;
                // A single request with no retry of its own; the loop around it provides the
                // retries.
                if (!HttpGetStringOnce(ManifestUrl, HttpJsonTimeoutMs, out text, out err))
                {
                    lastError = err;
                    continue;
                }

                // A null result from McJson.Parse is treated as invalid JSON, and the attempt is
                // retried, since a truncated body may parse on the next try.
                JsonValue root = McJson.Parse(text);
                if (root == null)
                {
                    lastError = "版本清单 JSON 解析失败（内容不是合法 JSON）";
                    continue;
                }

                McManifest m = McManifest.Parse(root);
                // A manifest that parses but yields zero versions is treated like a failure and
                // retried rather than returned empty.
                if (m.Versions.Count == 0)
                {
                    lastError = "版本清单为空或格式异常（没有解析出任何版本）";
                    continue;
                }

                tr.SetStage("manifest", "版本清单就绪：" + m.Versions.Count + " 个版本，正式版 " + m.LatestRelease);
                return m;
            }

            // Reached only after all attempts fail. The message carries just the last attempt's
            // reason.
            error = "获取版本清单失败：" + lastError;
            return null;
        }

        // ==================================================================
        // 2. 版本详情（版本 JSON）
        // ==================================================================

        /// 下载清单里一条版本对应的版本 JSON。
        /// summary.Url 就是清单里给的 url；summary.Sha1（若有）用来校验。
        public static McVersionDetail FetchDetail(McVersionSummary summary, McProgressHandler progress, out string error)
        {
            // Uses the default McPaths, so the version JSON copy is written under the default game
            // directory.
            return FetchDetailCore(summary, McPaths.Create(), progress, out error);
        }

        public static McVersionDetail FetchDetail(McVersionSummary summary, McPaths paths, McProgressHandler progress, out string error)
        {
            return FetchDetailCore(summary, paths, progress, out error);
        }

        /// <summary>
        /// Order of steps: validate the id and URL, download the bytes with retries, verify the
        /// SHA1 over those exact bytes, decode and parse, cache the text, and write the disk copy
        /// best-effort. Only the steps before the cache can fail the call.
        /// </summary>
        private static McVersionDetail FetchDetailCore(McVersionSummary summary, McPaths paths, McProgressHandler progress, out string error)
        {
            error = "";
            if (summary == null) { error = "内部错误：版本条目为空"; return null; }

            // The id is trimmed and checked with IsSafeId here, because it later becomes a folder
            // and file name under versions.
            string id = (summary.Id == null) ? "" : summary.Id.Trim();
            string idError;
            if (!IsSafeId(id, out idError)) { error = idError; return null; }

            string url = (summary.Url == null) ? "" : summary.Url.Trim();
            if (url.Length == 0)
            {
                error = "版本 " + id + " 没有版本 JSON 下载地址，无法获取版本信息";
                return null;
            }

            var tr = new ProgressTracker(progress);
            tr.SetStage("detail", "正在获取版本信息 " + id + "…");

            byte[] raw = null;
            string lastError = "";
            // Same retry schedule as the manifest: up to JsonAttempts tries, waiting 1 s and then
            // 3 s. lastError is cleared on success so a stale message never survives.
            for (int attempt = 0; attempt < JsonAttempts; attempt++)
            {
                if (attempt > 0) Thread.Sleep(attempt == 1 ? 1000 : 3000);
                string err;
                if (HttpGetBytesOnce(url, HttpJsonTimeoutMs, out raw, out err)) { lastError = ""; break; }
                // Resetting raw on failure keeps the check after the loop reliable: raw is
                // non-null only if some attempt succeeded.
                raw = null; lastError = err;
            }
            if (raw == null)
            {
                error = "获取版本 JSON 失败（" + id + "）：" + lastError;
                return null;
            }

            // 用清单给的 SHA1 校验（没给就跳过）
            if (summary.Sha1 != null && summary.Sha1.Trim().Length > 0)
            {
                // Hashed over the raw bytes before decoding, so the check covers exactly what was
                // served. The expected value is lowercased for the ordinal comparison. Sha1Of
                // yields an empty string if hashing throws, and that never equals a non-empty
                // expected hash.
                string got = Sha1Of(raw);
                if (!string.Equals(got, summary.Sha1.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    error = "版本 JSON SHA1 校验失败（" + id + "），文件可能损坏或被篡改";
                    return null;
                }
            }

            string text;
            // Decoding uses UTF-8. The catch turns any decoder exception into an error return
            // instead of throwing to the caller.
            try { text = new UTF8Encoding(false).GetString(raw); }
            catch (Exception ex) { error = "版本 JSON 解码失败（" + id + "）：" + ex.Message; return null; }

            JsonValue root = McJson.Parse(text);
            if (root == null) { error = "版本 JSON 解析失败（" + id + "），内容不是合法 JSON"; return null; }

            // The parsed id may differ from the manifest id. The next lines decide which one keys
            // the cache and the file path.
            McVersionDetail d = McVersionDetail.Parse(root);
            // 版本 JSON 自己的 id 不可用时，以清单 id 为准
            string sourceId = (d.Id == null) ? "" : d.Id.Trim();
            // If the JSON's own id is empty or unsafe as a path component, the manifest id
            // (already validated) replaces it, so the cache key and versions\<id> stay valid.
            if (!IsSafeId(sourceId, out idError)) d.Id = id;

            // 缓存下来，供 Install 回写。
            lock (s_rawLock) { s_rawJson[d.Id] = text; }

            // 顺手落盘成 <gameDir>\versions\<id>\<id>.json
            try
            {
                // This disk copy is best-effort. A failure only posts a message, and Install step
                // 6 writes the file again later. A null paths argument falls back to the default
                // McPaths.
                McPaths p = (paths != null) ? paths : McPaths.Create();
                string path = p.VersionJson(d.Id);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) McUtil.EnsureDir(dir);
                // Written without a BOM.
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // 落盘失败不影响返回对象；只在进度里提示
                tr.SetMessage("版本 JSON 缓存写入失败（不影响解析）：" + ex.Message);
            }

            // A forced report, because SetStage always calls Report(true).
            tr.SetStage("detail", "版本信息就绪：" + d.Id + "（库 " + d.Libraries.Count + " 个）");
            return d;
        }

        /// 从本地读已经安装好的版本 JSON。
        /// 返回 null 并写 error 的情况：路径配置为空 / id 非法 / JSON 不存在 / JSON 损坏。
        public static McVersionDetail LoadInstalledDetail(McPaths paths, string id, out string error)
        {
            // Local-only counterpart of FetchDetail: no network access, and it does not fill the
            // raw-JSON cache.
            error = "";
            if (paths == null) { error = "内部错误：路径配置为空"; return null; }
            string safeId = (id == null) ? "" : id.Trim();
            string idError;
            if (!IsSafeId(safeId, out idError)) { error = idError; return null; }

            string jsonPath = paths.VersionJson(safeId);
            if (!File.Exists(jsonPath)) { error = "未安装：找不到版本 JSON " + jsonPath; return null; }

            // Both a null and an empty result from McUtil.ReadAllText count as unreadable.
            string text = McUtil.ReadAllText(jsonPath);
            if (text == null || text.Length == 0) { error = "版本 JSON 为空或无法读取：" + jsonPath; return null; }

            JsonValue root = McJson.Parse(text);
            if (root == null) { error = "版本 JSON 格式损坏：" + jsonPath; return null; }

            McVersionDetail d = McVersionDetail.Parse(root);
            // A JSON with no id gets the requested id. Unlike FetchDetailCore, a non-empty id from
            // the file is kept without an IsSafeId check.
            if (d.Id == null || d.Id.Length == 0) d.Id = safeId;
            return d;
        }

        /// 扫描本地已经安装过的版本（<gameDir>\versions\ 下带同名 .json 的文件夹）。
        /// 每个 <id>.json 都先解析，读出 type/javaVersion/inheritsFrom，
        /// 再算出 Complete 和目录大小 Size。
        public static List<McInstalledVersion> ScanInstalled(McPaths paths)
        {
            // Never throws. A missing path configuration or versions directory yields an empty
            // list, and any folder that fails to read or parse is simply left out.
            var list = new List<McInstalledVersion>();
            if (paths == null) return list;
            string versionsDir = paths.VersionsDir;
            if (versionsDir == null || versionsDir.Length == 0) return list;
            if (!Directory.Exists(versionsDir)) return list;

            string[] dirs;
            try { dirs = Directory.GetDirectories(versionsDir); }
            catch { return list; }

            for (int i = 0; i < dirs.Length; i++)
            {
                try
                {
                    // The installed entry's Id is the folder name, not the id written inside the
                    // JSON.
                    string dirName = Path.GetFileName(dirs[i]);
                    if (dirName == null || dirName.Length == 0) continue;

                    // 版本 json 的文件名必须和文件夹同名
                    string jsonPath = Path.Combine(dirs[i], dirName + ".json");
                    // Folders without a same-named .json are not listed at all.
                    if (!File.Exists(jsonPath)) continue;

                    string text = McUtil.ReadAllText(jsonPath);
                    if (text == null || text.Length == 0) continue;
                    JsonValue root = McJson.Parse(text);
                    if (root == null) continue; // JSON 损坏：不显示“已安装”
                    McVersionDetail detail = McVersionDetail.Parse(root);

                    var iv = new McInstalledVersion();
                    iv.Id = dirName;
                    iv.Type = (detail.Type == null) ? "" : detail.Type;
                    iv.Dir = dirs[i];
                    iv.JsonPath = jsonPath;
                    // JavaMajor is 0 when the JSON has no javaVersion block.
                    iv.JavaMajor = (detail.Java == null) ? 0 : detail.Java.Major;
                    iv.HasInheritsFrom = detail.InheritsFrom != null && detail.InheritsFrom.Length > 0;

                    // Both calls do more disk work. DirSize walks every file recursively, and
                    // IsComplete reads and parses this JSON again and possibly the asset index, so
                    // scanning many versions is I/O-heavy.
                    iv.Size = DirSize(dirs[i]);
                    iv.Complete = IsComplete(paths, dirName);

                    list.Add(iv);
                }
                catch
                {
                }
            }

            return list;
        }

        /// 这个已装版本是否完整（jar + 库抽样 + 资源索引 + 资源抽样；加载器版本还要求父版本完整）。
        public static bool IsComplete(McPaths paths, string id)
        {
            // Starts the inheritsFrom recursion at depth 0.
            return IsCompleteCore(paths, id, 0);
        }

        private static bool IsCompleteCore(McPaths paths, string id, int depth)
        {
            if (paths == null) return false;
            // Depths 0 through 8 are allowed. A ninth level of inheritsFrom, or a cycle such as A
            // inherits B and B inherits A, returns false here instead of recursing forever.
            if (depth > 8) return false;
            string safeId = (id == null) ? "" : id.Trim();
            string idError;
            // The same id rules as installation, so an id that could never have been installed is
            // reported as incomplete.
            if (!IsSafeId(safeId, out idError)) return false;

            string jsonPath = paths.VersionJson(safeId);
            if (!File.Exists(jsonPath)) return false;

            string text = McUtil.ReadAllText(jsonPath);
            if (text == null || text.Length == 0) return false;
            JsonValue root = McJson.Parse(text);
            if (root == null) return false;
            McVersionDetail d = McVersionDetail.Parse(root);

            // 加载器：先看父版本是否装齐，再看加载器自己的库。
            string inherits = (d.InheritsFrom == null) ? "" : d.InheritsFrom.Trim();
            // For a loader version the parent must pass the full check (jar plus samples). Then
            // every allowed library of the loader itself is checked, not just a sample. The
            // loader's own jar and assets are not required.
            if (inherits.Length > 0)
            {
                if (!IsCompleteCore(paths, inherits, depth + 1)) return false;
                return CheckOwnFiles(paths, d);
            }
            // Only a version without inheritsFrom reaches the sampled check.
            return CheckComplete(paths, safeId, d);
        }

        /// 只校验这个版本自己登记的库文件是否都在（父版本的库不在这里算）。
        private static bool CheckOwnFiles(McPaths paths, McVersionDetail detail)
        {
            // A null library list counts as complete. Libraries rejected by McRules.Allow or
            // lacking a path are not expected on disk.
            if (paths == null || detail == null) return false;
            if (detail.Libraries == null) return true;
            for (int i = 0; i < detail.Libraries.Count; i++)
            {
                McLibrary lib = detail.Libraries[i];
                if (lib == null) continue;
                if (!McRules.Allow(lib.Rules)) continue;
                if (lib.Path == null || lib.Path.Trim().Length == 0) continue;
                string full;
                string err;
                // A library path that would leave LibrariesDir counts as incomplete rather than
                // being skipped.
                if (!TryCombineInside(paths.LibrariesDir, lib.Path, out full, out err)) return false;
                if (!File.Exists(full)) return false;
            }
            return true;
        }

        /// 一个已装版本是否“看起来完整”：
        ///   1. 客户端 jar 在不在
        ///   2. 抽查前几个规则放行的库文件是否在
        ///   3. 资源索引文件有没有落盘（有的话）
        ///   4. 抽查资源索引里前几个 objects 按 SHA1 分目录是否存在
        private static bool CheckComplete(McPaths paths, string id, McVersionDetail detail)
        {
            // Files are only tested for existence, never for size or hash, so this is a fast
            // heuristic. A bad library beyond the sampled ones is not detected.
            if (paths == null || detail == null) return false;

            // 1. jar
            if (!File.Exists(paths.VersionJar(id))) return false;

            // 2. 库文件（只抽查前几个）
            int checkedCount = 0;
            // Despite its name, this is the sample limit for both libraries and asset objects: at
            // most 3 of each are checked.
            int maxLogFiles = 3; // 每类最多抽查的文件数
            // 库文件
            for (int i = 0; i < detail.Libraries.Count && checkedCount < maxLogFiles; i++)
            {
                // Only libraries that pass the rules and have a path count toward the three
                // samples. Skipped entries do not use up the limit.
                McLibrary lib = detail.Libraries[i];
                if (lib == null) continue;
                if (!McRules.Allow(lib.Rules)) continue;
                if (lib.Path == null || lib.Path.Trim().Length == 0) continue;
                string full;
                string err;
                // An out-of-root library path makes the version incomplete.
                if (!TryCombineInside(paths.LibrariesDir, lib.Path, out full, out err)) return false;
                if (!File.Exists(full)) return false;
                checkedCount++;
            }

            // 3. 资源索引
            if (detail.AssetIndex != null && detail.AssetIndex.Url != null && detail.AssetIndex.Url.Length > 0)
            {
                // Steps 3 and 4 run only when the version JSON has an asset index URL. The index
                // file name comes from AssetIndexId, for example "legacy" when neither an id nor
                // assets is set.
                string idxName = AssetIndexId(detail);
                string idxPath = paths.AssetIndexPath(idxName);
                if (!File.Exists(idxPath)) return false;

                // 4. 抽查前几个 objects，按 SHA1 目录查文件存在
                string idxText = McUtil.ReadAllText(idxPath);
                JsonValue idxRoot = McJson.Parse(idxText);
                // An index file that exists but does not parse counts as incomplete.
                if (idxRoot == null) return false;
                McAssetIndex idx = McAssetIndex.ParseIndexFile(idxRoot);
                // An index with no objects passes; nothing is sampled.
                if (idx != null && idx.Objects.Count > 0)
                {
                    int checkedAsset = 0;
                    // The order of the Objects dictionary decides which three assets are sampled.
                    foreach (KeyValuePair<string, McAssetObject> kv in idx.Objects)
                    {
                        if (checkedAsset >= maxLogFiles) break;
                        McAssetObject o = kv.Value;
                        // Objects with a missing or non-hex hash are skipped and do not count
                        // toward the three.
                        if (o == null || !IsHexHash(o.Hash)) continue;
                        // Same layout as the download: hash "a1b2c3…" is expected at
                        // objects/a1/a1b2c3… under AssetsDir.
                        string rel = "objects/" + o.Hash.Substring(0, 2) + "/" + o.Hash;
                        string full;
                        string err;
                        if (!TryCombineInside(paths.AssetsDir, rel, out full, out err)) return false;
                        if (!File.Exists(full)) return false;
                        checkedAsset++;
                    }
                }
            }

            // True means the jar exists and all sampled libraries and assets exist.
            return true;
        }

        // ==================================================================
        // 3. 下载 / 校验 / 解压（Install）
        // ---------------------------------------------------------------------
        //   * 并发下载 + 单文件 SHA1 校验 + 跳过已完整存在的文件（重复安装是空操作）
        //   * 原生库 jar 下载后解压到版本的 natives 目录（见 MiniZip）
        //   * 本类不启动游戏
        // =====================================================================

        /// 这趟安装要下载的单个文件。
        private sealed class DownloadTask
        {
            /// <summary>
            /// Trimmed by AddTask; DownloadFile passes it to WebRequest.Create.
            /// </summary>
            public string Url = "";       // 下载地址
            /// <summary>
            /// The final path. DownloadFile writes Dest + ".part" and only moves it here after the
            /// checks pass.
            /// </summary>
            public string Dest = "";      // 落盘路径
            /// <summary>
            /// Compared after lowercasing the expected value. When it is empty, only the size is
            /// checked, or non-emptiness if the size is unknown.
            /// </summary>
            public string Sha1 = "";      // 为空则不校验
            /// <summary>
            /// Used for the progress totals, the .part overrun check, the exact-size check after
            /// download, and the size fallback in MatchesLocal.
            /// </summary>
            public long Size;             // 用来估算进度；可能为 0
            public string Label = "";     // 进度上显示的文件名
            /// <summary>
            /// Set only in AddTask from the pre-download check. RunTasks downloads only the tasks
            /// where this is false.
            /// </summary>
            public bool Done;             // 这趟安装里是否已经确认本地完好
        }

        /// natives 条目需要的解压数据。
        private sealed class NativeJob
        {
            /// <summary>
            /// Supplies the name used in error messages and the ExtractExclude list.
            /// </summary>
            public McLibrary Lib;
            /// <summary>
            /// The same path the library was downloaded to. One job is added for every native
            /// library entry, even when that path was already queued by an earlier entry.
            /// </summary>
            public string JarPath = "";
        }

        // =====================================================================
        // 进度追踪器
        // ---------------------------------------------------------------------
        // 并发的下载线程都要更新同一份进度：已下载字节 / 已完成数用 Interlocked，
        // 阶段、消息和总量用 gate 互斥。回调按 ProgressIntervalMs 节流。
        // =====================================================================
        private sealed class ProgressTracker
        {
            /// <summary>
            /// May be null, in which case Report does nothing.
            /// </summary>
            private readonly McProgressHandler _handler;
            private readonly object _gate = new object();
            /// <summary>
            /// Started when the tracker is constructed, so SpeedBps averages over the whole
            /// install, including time spent skipping files already present.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();

            private string _stage = "";
            private string _message = "";
            /// <summary>
            /// Updated with Interlocked from worker threads and read with Interlocked.Read, so
            /// 64-bit values are never torn on 32-bit processes.
            /// </summary>
            private long _bytesDone;      // Interlocked
            private long _bytesTotal;     // 受 _gate 保护
            private int _filesDone;       // Interlocked
            private int _filesTotal;      // 受 _gate 保护
            /// <summary>
            /// Starts at 0, so the first unforced report can fire only 200 ms after construction.
            /// </summary>
            private long _lastReportMs;   // 上次回调的毫秒数

            public ProgressTracker(McProgressHandler handler)
            {
                _handler = handler;
            }

            /// <summary>
            /// Changing stage always reports immediately, even inside the throttle window.
            /// </summary>
            public void SetStage(string stage, string message)
            {
                lock (_gate)
                {
                    _stage = (stage == null) ? "" : stage;
                    _message = (message == null) ? "" : message;
                }
                // 阶段切换必发
                Report(true);
            }

            /// <summary>
            /// Does not report. The new message appears with the next report triggered by bytes, a
            /// finished file, or a stage change. Worker threads overwrite it freely, and the last
            /// writer wins.
            /// </summary>
            public void SetMessage(string message)
            {
                lock (_gate)
                {
                    _message = (message == null) ? "" : message;
                }
            }

            /// <summary>
            /// Zero and negative values are ignored. A task with Size 0 still adds one file but no
            /// bytes.
            /// </summary>
            public void AddTotal(long bytes, int files)
            {
                lock (_gate)
                {
                    if (bytes > 0)  _bytesTotal += bytes;
                    if (files > 0)  _filesTotal += files;
                }
            }

            /// <summary>
            /// A zero delta is ignored. Otherwise the counter is updated atomically and a throttled
            /// report is attempted.
            /// </summary>
            public void AddBytes(long delta)
            {
                if (delta == 0) return;
                Interlocked.Add(ref _bytesDone, delta);
                Report(false);
            }

            /// <summary>
            /// Used to take back credited bytes when a .part is discarded. It does not report.
            /// </summary>
            public void SubBytes(long delta) { if (delta > 0) Interlocked.Add(ref _bytesDone, -delta); }

            /// <summary>
            /// Counts one finished file and attempts a throttled report.
            /// </summary>
            public void FileDone() { Interlocked.Increment(ref _filesDone); Report(false); }

            /// 强制或节流地把一份进度快照交给回调。
            public void Report(bool force)
            {
                if (_handler == null) return;
                long now = _clock.ElapsedMilliseconds;
                McProgress p;
                lock (_gate)
                {
                    // The throttle check and the timestamp update share the lock, so two threads
                    // cannot both report in the same window. For example, with the last report at
                    // 1000 ms, a call at 1150 ms is dropped and one at 1210 ms reports.
                    if (!force && (now - _lastReportMs) < ProgressIntervalMs) return;
                    _lastReportMs = now;
                    p = new McProgress();
                    p.Stage = _stage;
                    p.Message = _message;
                    // A plain int read is atomic, so this needs no Interlocked call.
                    p.FilesDone = _filesDone;
                    p.FilesTotal = _filesTotal;
                    p.BytesDone = Interlocked.Read(ref _bytesDone);
                    p.BytesTotal = _bytesTotal;
                    double seconds = _clock.ElapsedMilliseconds / 1000.0;
                    // Average speed since the tracker started; for example, 5,000,000 bytes after
                    // 2.5 s gives 2,000,000 B/s. Pre-credited bytes of skipped files are included,
                    // so the figure is high when most files already exist.
                    p.SpeedBps = (seconds > 0.2) ? (p.BytesDone / seconds) : 0.0;
                }
                // Runs outside the lock, on whichever thread triggered the report, often a
                // download worker. Exceptions from the handler are swallowed.
                try { _handler(p); } catch { /* 回调异常不能拖垮安装流程 */ }
            }
        }

        /// <summary>
        /// 把 <paramref name="detail"/> 这个版本的文件补齐。
        /// <paramref name="concurrency"/> 就是下载线程数。
        /// 已存在且与预期一致的文件直接跳过。
        /// natives jar 里的文件解压到版本的 natives 目录。
        /// 全部成功才返回 true；失败返回 false 并把原因写进 error。
        /// 绝不抛到调用方。
        /// </summary>
        public static bool Install(McPaths paths,
                                   McVersionDetail detail,
                                   int concurrency,
                                   McProgressHandler progress,
                                   McCanceller cancel,
                                   out string error)
        {
            // Each stage below adds its tasks and runs them before the next stage starts. Any
            // failure returns at once with error set, and exceptions become error strings, so the
            // caller always gets a bool.
            error = "";
            if (paths == null) { error = "内部错误：安装路径为空"; return false; }
            if (detail == null) { error = "内部错误：版本信息为空"; return false; }

            string id = (detail.Id == null) ? "" : detail.Id.Trim();
            string idError;
            // The id becomes folder names under versions, natives and the natives cache, so it is
            // validated before any path is built.
            if (!IsSafeId(id, out idError)) { error = idError; return false; }

            // Clamp examples: 0 becomes 12, and 40 becomes 16.
            if (concurrency <= 0) concurrency = DefaultConcurrency;
            if (concurrency > MaxConcurrency) concurrency = MaxConcurrency;

            var tr = new ProgressTracker(progress);

            try
            {
                paths.EnsureBaseDirs();

                tr.SetStage("client", "准备安装 " + id);

                // ---- 1. 客户端 jar ----
                string clientJar = paths.VersionJar(id);
                // Each target path is checked to lie under GameDir or LauncherDir before its
                // directory is created.
                if (!IsSafeTarget(paths, clientJar, out error)) return false;
                McUtil.EnsureDir(Path.GetDirectoryName(clientJar));

                var clientTasks = new List<DownloadTask>();
                // Without a client URL the jar step is skipped with only a message, so a JSON
                // without a jar can still pass this stage.
                if (detail.Client != null && detail.Client.Url != null && detail.Client.Url.Length > 0)
                {
                    AddTask(clientTasks, tr, detail.Client.Url, clientJar, detail.Client.Sha1, detail.Client.Size, "客户端 jar");
                }
                else
                {
                    tr.SetMessage("版本 JSON 中没有客户端 jar 下载地址，跳过 jar 下载");
                }
                // The single client jar uses one worker. Abort forces a final progress report;
                // error has already been set by RunTasks.
                if (!RunTasks(clientTasks, 1, cancel, tr, out error)) return Abort(tr);

                // ---- 2. 库文件 + natives ----
                tr.SetStage("libraries", "下载库文件（" + CountAllowedLibs(detail) + " 个）");
                // Native entries produce both a download task and an extraction job. Extraction
                // waits until every library download has succeeded.
                var libTasks = new List<DownloadTask>();
                var natJobs = new List<NativeJob>();
                // 同一路径只下一次（有的版本 JSON 把同一个库列两遍，一遍带 natives）
                var libDests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < detail.Libraries.Count; i++)
                {
                    McLibrary lib = detail.Libraries[i];
                    if (lib == null) continue;
                    // Libraries rejected by McRules.Allow are neither downloaded nor extracted.
                    if (!McRules.Allow(lib.Rules)) continue;

                    bool isNative = lib.IsNative;
                    // A library without a URL is skipped entirely. For a native library this also
                    // means no extraction job is created.
                    if (lib.Url == null || lib.Url.Length == 0)
                    {
                        // 没有下载地址的库（自定义/本地文件）不下载
                        continue;
                    }

                    // Path choice: an explicit relative path goes under LibrariesDir; a native
                    // without a path goes to the launcher natives cache; a non-native without a
                    // path is skipped.
                    string rel = lib.Path;
                    string full;
                    if (rel != null && rel.Trim().Length > 0)
                    {
                        string perr;
                        // An unsafe library path aborts the whole install, not just this library.
                        if (!TryCombineInside(paths.LibrariesDir, rel, out full, out perr))
                        {
                            error = "库 " + lib.Name + " 的路径非法：" + perr;
                            return false;
                        }
                    }
                    else if (isNative)
                    {
                        // natives 没给 path：缓存到 natives/.cache/<id>
                        string nd = Path.Combine(Path.Combine(Path.Combine(paths.LauncherDir, "natives"), ".cache"), id);
                        // The file name comes from the URL, for example ".../foo-natives.jar?x=1"
                        // becomes "foo-natives.jar" in natives\.cache\<id>.
                        full = Path.Combine(nd, FileNameOfUrl(lib.Url));
                        // Both IsSafeTarget and FileNameOfUrl protect this path, since it comes
                        // from a URL rather than a validated relative path.
                        if (!IsSafeTarget(paths, full, out error)) return false;
                    }
                    else
                    {
                        continue;
                    }

                    string label = (isNative ? "原生库 " : "库 ") + lib.Name;
                    // The set ignores case, so two entries with the same destination yield one
                    // download. The extraction job below is still added for each native entry.
                    if (libDests.Add(full)) AddTask(libTasks, tr, lib.Url, full, lib.Sha1, lib.Size, label);

                    if (isNative)
                    {
                        var job = new NativeJob();
                        job.Lib = lib;
                        job.JarPath = full;
                        natJobs.Add(job);
                    }
                }

                // Uses the full worker count. The native jars must all be on disk before the
                // extraction below.
                if (!RunTasks(libTasks, concurrency, cancel, tr, out error)) return Abort(tr);

                // ---- 3. 解压 natives ----
                if (natJobs.Count > 0)
                {
                    // 解压前先把旧的 natives 目录删掉，再把每个原生库 jar 解压进去。
                    string nativesDir = paths.NativesDir(id);
                    // The natives folder is deleted recursively just below, so its location is
                    // confirmed to be under an allowed root first.
                    if (!IsSafeTarget(paths, nativesDir, out error)) return false;
                    tr.SetMessage("解压原生库到 " + nativesDir);
                    if (Directory.Exists(nativesDir))
                    {
                        // The whole folder is removed on every install so files from an earlier
                        // extraction cannot remain. A file held open by a running game makes this
                        // fail and stops the install.
                        try { Directory.Delete(nativesDir, true); }
                        catch (Exception ex)
                        {
                            error = "清空原生库目录失败（可能游戏正在运行）：" + ex.Message;
                            return false;
                        }
                    }
                    McUtil.EnsureDir(nativesDir);

                    for (int i = 0; i < natJobs.Count; i++)
                    {
                        // Cancellation is checked between jars. ExtractNatives also checks between
                        // copied files.
                        if (IsCancelled(cancel)) { error = "已取消"; return false; }
                        string perr;
                        if (!ExtractNatives(paths, natJobs[i], nativesDir, cancel, out perr))
                        {
                            error = "解压原生库 " + natJobs[i].Lib.Name + " 失败：" + perr;
                            return false;
                        }
                    }
                }

                // ---- 4. 资源索引 ----
                tr.SetStage("assets", "下载资源索引");
                // Computed even when the JSON has no asset index, because an index file already on
                // disk under this name is still used below.
                string assetIdx = AssetIndexId(detail);
                McAssetIndex index = null;
                if (detail.AssetIndex != null && detail.AssetIndex.Url != null && detail.AssetIndex.Url.Length > 0)
                {
                    string idxPath = paths.AssetIndexPath(assetIdx);
                    // The index name comes from the JSON, so its path is confirmed to be inside an
                    // allowed root.
                    if (!IsSafeTarget(paths, idxPath, out error)) return false;
                    McUtil.EnsureDir(Path.GetDirectoryName(idxPath));

                    var idxTasks = new List<DownloadTask>();
                    AddTask(idxTasks, tr, detail.AssetIndex.Url, idxPath,
                            detail.AssetIndex.Sha1, detail.AssetIndex.Size, "资源索引 " + assetIdx);
                    // A single file, run with one worker.
                    if (!RunTasks(idxTasks, 1, cancel, tr, out error)) return Abort(tr);
                }
                else
                {
                    tr.SetMessage("版本 JSON 中没有资源索引，跳过");
                }

                
                // Runs whether or not the index was downloaded just now. Without an asset index
                // URL, an existing file for this name (for example "legacy") is still parsed and
                // its objects downloaded.
                if (File.Exists(paths.AssetIndexPath(assetIdx)))
                {
                    string idxText = McUtil.ReadAllText(paths.AssetIndexPath(assetIdx));
                    JsonValue idxRoot = McJson.Parse(idxText);
                    // An unparsable index stops the install. A valid-looking file would otherwise
                    // cause zero assets to be fetched.
                    if (idxRoot == null) { error = "资源索引 JSON 解析失败：" + paths.AssetIndexPath(assetIdx); return false; }
                    index = McAssetIndex.ParseIndexFile(idxRoot);
                }
                else if (detail.AssetIndex != null && detail.AssetIndex.Url != null && detail.AssetIndex.Url.Length > 0)
                {
                    // Only possible when a URL was given yet the file is absent after the download
                    // step reported success.
                    error = "资源索引文件没有落盘：" + paths.AssetIndexPath(assetIdx);
                    return false;
                }

                if (index != null && index.Objects.Count > 0)
                {
                    tr.SetStage("assets", "下载资源文件（" + index.Objects.Count + " 个）");
                    var assetTasks = new List<DownloadTask>();
                    // 同一 hash 可以对应多个名字，只下一次
                    var seenHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // 顺序只影响下载先后
                    foreach (KeyValuePair<string, McAssetObject> kv in index.Objects)
                    {
                        McAssetObject obj = kv.Value;
                        if (obj == null || !IsHexHash(obj.Hash)) continue;
                        // One hash may appear under several names; the ignore-case set makes the
                        // first name win and skips the rest.
                        if (!seenHashes.Add(obj.Hash)) continue;
                        // The two-character hash prefix is both the subfolder on disk and the URL
                        // segment. IsHexHash guaranteed at least 4 characters, so Substring(0, 2)
                        // is safe.
                        string sub = obj.Hash.Substring(0, 2);
                        string rel = "objects/" + sub + "/" + obj.Hash;
                        string full;
                        string perr;
                        if (!TryCombineInside(paths.AssetsDir, rel, out full, out perr))
                        {
                            error = "资源路径非法：" + perr;
                            return false;
                        }
                        // The object hash doubles as the SHA1 that DownloadFile verifies, and the
                        // label shows the first logical name.
                        AddTask(assetTasks, tr, ResourcesBase + sub + "/" + obj.Hash, full,
                                obj.Hash, obj.Size, "资源 " + kv.Key);
                    }
                    if (!RunTasks(assetTasks, concurrency, cancel, tr, out error)) return Abort(tr);
                    // Copies the parsed objects onto the caller's detail, but only when the index
                    // had entries.
                    if (detail.AssetIndex != null) detail.AssetIndex.Objects = index.Objects;
                }
                else if (index != null)
                {
                    tr.SetMessage("资源索引里没有 objects 条目");
                }

                // ---- 5. 日志配置 ----
                if (detail.Logging != null && detail.Logging.File != null
                    && detail.Logging.File.Url != null && detail.Logging.File.Url.Length > 0)
                {
                    tr.SetStage("logconfig", "下载日志配置");
                    // The id from the logging block becomes the file name, with a default
                    // otherwise. For example, id "1.20.1" gives "client-1.20.1.xml".
                    string id2 = detail.Logging.File.Id;
                    if (id2 == null || id2.Trim().Length == 0) id2 = "client-" + id + ".xml";
                    string logPath = paths.LogConfigPath(id2);
                    // The file name comes from the JSON, so LogConfigPath's result is confirmed to
                    // be under an allowed root.
                    if (!IsSafeTarget(paths, logPath, out error)) return false;
                    McUtil.EnsureDir(Path.GetDirectoryName(logPath));

                    var logTasks = new List<DownloadTask>();
                    AddTask(logTasks, tr, detail.Logging.File.Url, logPath,
                            detail.Logging.File.Sha1, detail.Logging.File.Size, "日志配置 " + id2);
                    // A single file, run with one worker.
                    if (!RunTasks(logTasks, 1, cancel, tr, out error)) return Abort(tr);
                }
                else
                {
                    tr.SetMessage("版本 JSON 中没有日志配置，跳过");
                }

                // ---- 6. 把版本 JSON 原文落盘到版本目录 ----
                // 不能单靠 FetchDetail() 里那份落盘：如果它落盘失败（磁盘满 / 权限）
                // 或者安装时用的是 LoadInstalledDetail 得到的对象（没抓过原文），
                // <id>.json 就不会出现在 versions\<id>\ 下。
                // 这里再兜底写一次，优先用内存里缓存的原文，没有缓存再读已落盘的文件。
                tr.SetStage("done", "写入版本信息 " + id);
                // Raw text comes from the first source that has it: the in-memory cache, then
                // versions\<id>\<id>.json under paths, then the same file under the default
                // McPaths.
                string rawText = "";
                bool lockTaken = false;
                try
                {
                    // Equivalent to a lock statement. lockTaken ensures Monitor.Exit runs only if
                    // the lock was actually acquired.
                    Monitor.Enter(s_rawLock, ref lockTaken);
                    string cached;
                    if (s_rawJson.TryGetValue(id, out cached)) rawText = cached;
                }
                finally { if (lockTaken) Monitor.Exit(s_rawLock); }

                if (rawText == null || rawText.Length == 0)
                {
                    // 没缓存：若已有落盘的版本 JSON，读回来用于写回
                    string existing = paths.VersionJson(id);
                    // Covers a detail fetched with the default paths but installed with a
                    // different McPaths.
                    if (!File.Exists(existing)) existing = McPaths.Create().VersionJson(id);
                    if (File.Exists(existing)) rawText = McUtil.ReadAllText(existing);
                }

                // No text from any source fails the install. The JSON file is how ScanInstalled
                // and IsComplete find a version.
                if (rawText == null || rawText.Length == 0)
                {
                    error = "缺少版本 JSON 原文：请先调用 FetchDetail 获取 " + id + " 的版本信息，再安装";
                    return false;
                }

                string targetJson = paths.VersionJson(id);
                if (!IsSafeTarget(paths, targetJson, out error)) return false;
                McUtil.EnsureDir(Path.GetDirectoryName(targetJson));
                // Written without a BOM. This may overwrite the very file just read back, with the
                // same content.
                try { File.WriteAllText(targetJson, rawText, new UTF8Encoding(false)); }
                catch (Exception ex)
                {
                    error = "写入版本 JSON 失败：" + targetJson + "（" + ex.Message + "）";
                    return false;
                }

                tr.SetStage("done", "安装完成：" + id);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Install itself does not throw this exception; the catch turns any
                // OperationCanceledException raised during the run into a cancelled result.
                error = "已取消";
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an IO error from a directory or move, becomes an
                // error string, so Install never throws to its caller.
                error = "安装失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 给一个已安装的版本安装加载器（Forge / Fabric / NeoForge / Quilt）。
        /// 流程：
        ///   1. 父版本（inheritsFrom）必须已经装齐
        ///   2. 下载加载器自己的库文件（没有下载地址的跳过）
        ///   3. 把原文落盘到 versions\&lt;加载器id&gt;\&lt;加载器id&gt;.json
        /// </summary>
        public static bool InstallLoader(McPaths paths,
                                         McVersionDetail detail,
                                         string rawJson,
                                         int concurrency,
                                         McProgressHandler progress,
                                         McCanceller cancel,
                                         out string error)
        {
            // Unlike Install, this downloads no jar, natives or assets; the parent version
            // provides them.
            error = "";
            if (paths == null) { error = "内部错误：安装路径为空"; return false; }
            // Unlike Install, an empty id has its own message here.
            if (detail == null || detail.Id == null || detail.Id.Trim().Length == 0) { error = "加载器版本信息为空"; return false; }
            string id = detail.Id.Trim();
            string idError;
            if (!IsSafeId(id, out idError)) { error = idError; return false; }
            string inherits = (detail.InheritsFrom == null) ? "" : detail.InheritsFrom.Trim();
            // Only versions with inheritsFrom are accepted, because the completeness check below
            // depends on the parent.
            if (inherits.Length == 0) { error = "这不是加载器版本（版本 JSON 里没有 inheritsFrom）"; return false; }
            // The raw text comes from the caller and is written verbatim. It is not checked
            // against detail.
            if (rawJson == null || rawJson.Trim().Length == 0) { error = "缺少加载器版本 JSON 原文"; return false; }

            var tr = new ProgressTracker(progress);

            try
            {
                // ---- 1. 父版本必须已经装齐 ----
                tr.SetStage("loader", "检查父版本 " + inherits + " …");
                // Uses the same recursive IsComplete, so the parent's own parents must also be
                // complete.
                if (!IsComplete(paths, inherits)) { error = "要先安装父版本 " + inherits + "（版本页装原版），再装加载器"; return false; }

                // ---- 2. 下载加载器自己的库（无 url 的库跳过）----
                var tasks = new List<DownloadTask>();
                // Counts libraries that have no path or no URL. They are reported after the
                // download, not treated as errors.
                int skipped = 0;
                for (int i = 0; i < detail.Libraries.Count; i++)
                {
                    McLibrary lib = detail.Libraries[i];
                    if (lib == null) continue;
                    if (!McRules.Allow(lib.Rules)) continue;
                    // Native libraries are skipped here, and nothing is extracted for a loader.
                    if (lib.IsNative) continue;
                    if (lib.Path.Length == 0 || lib.Url.Length == 0) { skipped++; continue; }
                    string full;
                    string err;
                    // An unsafe library path aborts the loader install.
                    if (!TryCombineInside(paths.LibrariesDir, lib.Path, out full, out err)) { error = "加载器库路径非法：" + err; return false; }
                    McUtil.EnsureDir(Path.GetDirectoryName(full));
                    AddTask(tasks, tr, lib.Url, full, lib.Sha1, lib.Size, "加载器库 " + lib.Name);
                }
                // The count includes tasks already marked done by AddTask.
                tr.SetStage("loader", "正在下载加载器库（" + tasks.Count + " 个文件）…");
                // concurrency is passed unclamped. RunTasks still limits threads to the pending
                // count and to at least 1.
                if (!RunTasks(tasks, concurrency, cancel, tr, out error)) return Abort(tr);
                if (skipped > 0) tr.SetMessage("有 " + skipped + " 个加载器库没有下载地址，已跳过");

                // ---- 3. 原文落盘 ----
                string jsonPath = paths.VersionJson(id);
                if (!IsSafeTarget(paths, jsonPath, out error)) return false;
                McUtil.EnsureDir(Path.GetDirectoryName(jsonPath));
                // Written last, so a failed download leaves no loader JSON, and ScanInstalled will
                // not list the loader.
                try { File.WriteAllText(jsonPath, rawJson, new UTF8Encoding(false)); }
                catch (Exception ex) { error = "写入加载器版本 JSON 失败：" + jsonPath + "（" + ex.Message + "）"; return false; }

                // Reached only after every library downloaded and the JSON was written.
                tr.SetStage("done", "加载器安装完成：" + id);
                return true;
            }
            catch (OperationCanceledException) { error = "已取消"; return false; }
            catch (Exception ex) { error = "安装加载器失败：" + ex.Message; return false; }
        }

        /// <summary>把一个待下载的文件登记进去并先算进进度。本地完好的文件直接标成完成。</summary>
        private static void AddTask(List<DownloadTask> tasks, ProgressTracker tr, string url, string dest, string sha1, long size, string label)
        {
            // Normalises the inputs and checks the local file, then registers the task in the
            // totals before any download starts.
            var t = new DownloadTask();
            t.Url = (url == null) ? "" : url.Trim();
            t.Dest = dest;
            t.Sha1 = (sha1 == null) ? "" : sha1.Trim();
            t.Size = size;
            t.Label = (label == null) ? "" : label;

            // A file that passes MatchesLocal is marked Done, and RunTasks will not download it.
            bool present = File.Exists(dest) && MatchesLocal(dest, t.Sha1, size);
            t.Done = present;
            // Every task adds to the totals, including files already present. For example, 10
            // tasks with 4 present give FilesTotal 10 with FilesDone 4 at once.
            tr.AddTotal(size, 1);
            if (present)
            {
                // Credits the full expected size for a present file; a size of 0 adds no bytes.
                tr.AddBytes(size);
                tr.FileDone();
            }
            tasks.Add(t);
        }

        /// 本地文件是否和预期一致：有 SHA1 就比 SHA1；没 SHA1 但有大小就比大小；啥也没有就存在即可。
        private static bool MatchesLocal(string path, string sha1, long size)
        {
            // sha1 must be non-null; AddTask always passes a trimmed, non-null string.
            if (!File.Exists(path)) return false;
            // A hash, when given, decides alone, even if a size is also known.
            if (sha1.Length > 0) return McSha1.MatchesFile(path, sha1);
            if (size > 0)
            {
                // An IO error reading the length counts as a mismatch, so the file is downloaded
                // again.
                try { return new FileInfo(path).Length == size; }
                catch { return false; }
            }
            // With neither hash nor size, any existing file is accepted, even an empty or
            // truncated one.
            return true;
        }

        // =====================================================================
        // 下载调度：多线程从共享下标取任务并下载，全部完成或出错再返回
        // =====================================================================

        /// 按并发数起线程跑队列；只跑尚未标记 Done 的任务。
        private static bool RunTasks(List<DownloadTask> tasks, int concurrency, McCanceller cancel, ProgressTracker tr, out string error)
        {
            // Blocks until every worker has exited. It returns true only if no task failed and
            // cancellation was not requested.
            error = "";

            // 取出待下载的；已完好的在 AddTask 里已经算进进度了
            var pending = new List<DownloadTask>();
            // Tasks marked Done were already counted by AddTask.
            for (int i = 0; i < tasks.Count; i++) if (!tasks[i].Done) pending.Add(tasks[i]);
            // Nothing pending means success with no threads started.
            if (pending.Count == 0) return true;

            // Starts at -1 so the first Interlocked.Increment hands out index 0.
            var index = -1;        // 下一个待取任务的下标（Interlocked）
            var failed = 0;        // 有任务出错就置 1，其它线程随之停下
            string firstError = "";
            object gate = new object();

            // For example, concurrency 12 with 3 pending files starts 3 threads, and concurrency 0
            // still starts 1.
            int threads = concurrency;
            if (threads > pending.Count) threads = pending.Count;
            if (threads < 1) threads = 1;

            var workers = new Thread[threads];
            for (int t = 0; t < threads; t++)
            {
                // Each worker loops: stop on cancellation or on another worker's failure, claim
                // the next index, download, and count the file.
                workers[t] = new Thread(delegate()
                {
                    while (true)
                    {
                        if (IsCancelled(cancel)) return;
                        // Checked only between files. A download already running finishes or fails
                        // on its own.
                        if (failed != 0) return;

                        // Interlocked hands each pending index to exactly one thread. Indexes past
                        // the end make the thread exit.
                        int i = Interlocked.Increment(ref index);
                        if (i >= pending.Count) return;
                        DownloadTask task = pending[i];
                        tr.SetMessage("正在下载：" + task.Label);

                        string err;
                        if (!DownloadFile(task, cancel, tr, out err))
                        {
                            // Only the first failure's message is kept. Later failures in other
                            // threads are discarded.
                            lock (gate)
                            {
                                if (firstError.Length == 0) firstError = err;
                            }
                            Interlocked.Exchange(ref failed, 1);
                            return;
                        }
                        tr.FileDone();
                    }
                });
                // Background threads cannot keep the process alive if it exits during a download.
                workers[t].IsBackground = true;
                workers[t].Name = "mc-dl-" + t.ToString(System.Globalization.CultureInfo.InvariantCulture);
                workers[t].Start();
            }

            // Waits for all workers, including those still finishing their current file after a
            // failure.
            for (int t = 0; t < threads; t++) workers[t].Join();

            // Cancellation is checked before failure, so a cancelled run reports "cancelled" even
            // if a worker also failed.
            if (IsCancelled(cancel)) { error = "已取消"; return false; }
            if (failed != 0) { error = (firstError.Length > 0) ? firstError : "下载失败"; return false; }
            return true;
        }

        /// 下载单个文件到 Dest + ".part"，校验通过后才覆盖目标。
        /// 支持从已有的 .part 续传；带重试（等待 1s / 3s / 9s）；
        /// HTTP 416 时删掉 .part 重新开始。
        private static bool DownloadFile(DownloadTask t, McCanceller cancel, ProgressTracker tr, out string error)
        {
            // Up to DownloadAttempts tries. Each try may resume an existing .part, downloads the
            // rest, checks size and SHA1, and only then moves the .part over Dest.
            error = "";
            // Dest is only ever replaced by a file that has passed the checks; partial data lives
            // in the .part file.
            string part = t.Dest + ".part";
            EnsureParent(t.Dest);

            // A value of 0 means the size is unknown: no resume skip, no exact-size check, and no
            // overrun trimming.
            long expect = t.Size;                       // 可能为 0
            // Tracks how many bytes this call has added to the tracker, so restarts can subtract
            // exactly that amount and progress is never counted twice.
            long credited = 0;                          // 这次运行里已经加进进度统计的字节
            string lastError = "";

            // Before the second attempt the loop sleeps 1 s, and before the third 3 s.
            int[] waits = { 1000, 3000, 9000 };
            for (int attempt = 0; attempt < DownloadAttempts; attempt++)
            {
                if (IsCancelled(cancel)) { error = "已取消"; return false; }
                if (attempt > 0)
                {
                    try { Thread.Sleep(waits[attempt - 1]); } catch { }
                    if (IsCancelled(cancel)) { error = "已取消"; return false; }
                }

                try
                {
                    // The length of a leftover .part, from an earlier attempt or an earlier run,
                    // is the resume offset.
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A .part longer than the expected size cannot be valid, so it is discarded
                    // and the download restarts from zero.
                    if (expect > 0 && have > expect) { TryDelete(part); have = 0; }

                    // 把“已经在本地的 .part”算进进度
                    if (have > credited) tr.AddBytes(have - credited);
                    else if (have < credited) tr.SubBytes(credited - have);
                    // Progress now includes exactly the bytes in .part. For example, a 40,000-byte
                    // leftover adds 40,000 on the first attempt, and if a retry finds it deleted
                    // the same amount is taken back.
                    credited = have;

                    // When the size is known and .part already matches it, no request is sent and
                    // the file goes straight to verification.
                    if (expect <= 0 || have != expect)
                    {
                        bool resumed = false;
                        // With have > 0 the request asks for a range starting at that byte offset.
                        HttpWebRequest req = MakeDownloadRequest(t.Url, have);
                        using (WebResponse resp = req.GetResponse())
                        {
                            // Assumes 200 for a response that is not HTTP.
                            int scode = (int)HttpStatusCode.OK;
                            HttpWebResponse hw = resp as HttpWebResponse;
                            if (hw != null) scode = (int)hw.StatusCode;
                            // Appending is allowed only on a 206 answer. A 200 to a range request
                            // carries the whole body, so the .part is recreated with
                            // FileMode.Create and the credit for the old bytes is removed.
                            resumed = (have > 0 && scode == (int)HttpStatusCode.PartialContent);
                            if (have > 0 && !resumed)
                            {
                                tr.SubBytes(credited); credited = 0;
                            }

                            using (Stream rs = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(part,
                                resumed ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.None, 65536))
                            {
                                // Returning from inside the loop on cancellation disposes both
                                // streams and keeps the .part, so a later run can resume from it.
                                byte[] buf = new byte[65536];
                                while (true)
                                {
                                    if (IsCancelled(cancel)) { error = "已取消"; return false; }
                                    int n = rs.Read(buf, 0, buf.Length);
                                    if (n <= 0) break;
                                    fs.Write(buf, 0, n);
                                    // Each chunk is credited as it is written, so throttled
                                    // reports show live progress.
                                    credited += n;
                                    tr.AddBytes(n);
                                }
                                fs.Flush();
                            }
                        }
                    }

                    // 大小校验
                    long size = File.Exists(part) ? new FileInfo(part).Length : -1;
                    // A wrong final size (for example 998 bytes when 1000 are expected) discards
                    // the .part and its credit, and the next attempt starts from zero.
                    if (expect > 0 && size != expect)
                    {
                        lastError = "文件大小不符（期望 " + expect + " 字节，实际 " + size + " 字节）";
                        TryDelete(part);
                        tr.SubBytes(credited); credited = 0;
                        continue;
                    }
                    // The hash covers the whole .part, including any resumed prefix. A mismatch
                    // discards it, because resuming a corrupt prefix would fail again.
                    if (t.Sha1.Length > 0)
                    {
                        string got = McSha1.HexFile(part);
                        if (!string.Equals(got, t.Sha1.ToLowerInvariant(), StringComparison.Ordinal))
                        {
                            lastError = "SHA1 校验失败（期望 " + t.Sha1 + "，实际 " + got + "）";
                            TryDelete(part);
                            tr.SubBytes(credited); credited = 0;
                            continue;
                        }
                    }
                    else if (size <= 0)
                    {
                        // With no hash to check, a missing (-1) or empty .part is the only content
                        // failure detected.
                        lastError = "下载内容为空";
                        TryDelete(part);
                        credited = 0;
                        continue;
                    }

                    // File.Move(string, string) throws when the destination exists, so the old
                    // file is removed first.
                    if (File.Exists(t.Dest)) TryDelete(t.Dest);
                    File.Move(part, t.Dest);
                    // Tops up progress to at least the expected size for this file when fewer
                    // bytes were credited.
                    if (expect > 0 && credited < expect) tr.AddBytes(expect - credited);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // DownloadFile does not throw this exception itself; the catch turns any
                    // OperationCanceledException raised during the attempt into a cancelled
                    // result.
                    error = "已取消";
                    return false;
                }
                catch (WebException we)
                {
                    // A 416 means the resume offset is invalid. The .part and its credit are
                    // dropped, and the next attempt starts from zero; this uses up one of the
                    // attempts.
                    HttpWebResponse hw = we.Response as HttpWebResponse;
                    if (hw != null && hw.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // 416：续传范围无效，丢掉 .part 重新下载
                        TryDelete(part);
                        tr.SubBytes(credited); credited = 0;
                        lastError = "续传范围无效（HTTP 416），已重新开始";
                        continue;
                    }
                    // For other network errors the .part is kept, so the next attempt resumes from
                    // it.
                    lastError = DescribeWebError(we);
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
            }

            // Only the last attempt's reason is reported, together with the label and URL.
            error = "下载失败（" + t.Label + "，" + t.Url + "）：" + lastError;
            return false;
        }

        /// 构造下载请求。
        private static HttpWebRequest MakeDownloadRequest(string url, long have)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.Timeout = HttpConnectTimeoutMs;
            req.ReadWriteTimeout = HttpReadTimeoutMs;
            // Each download opens its own connection instead of reusing pooled ones.
            req.KeepAlive = false;
            // No transparent decompression, so the bytes on disk are exactly what was sent. Range
            // offsets, sizes and SHA1s all refer to those raw bytes.
            req.AutomaticDecompression =
                DecompressionMethods.None;
            // Asks for everything from byte have onward.
            if (have > 0) req.AddRange(have);
            return req;
        }

        /// <summary>
        /// A single attempt with no retry. Callers decide whether to retry.
        /// </summary>
        private static bool HttpGetStringOnce(string url, int timeoutMs,
                                             out string text, out string error)
        {
            text = "";
            error = "";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // Compressed JSON is decoded transparently. That is safe here because no size or hash
            // is checked on this text.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(rs, new UTF8Encoding(false), true))
                {
                    text = sr.ReadToEnd();
                }
                if (text == null) text = "";
                // An empty body counts as a failure, so the retry loop treats it like a network
                // error.
                if (text.Length == 0) { error = "服务器返回了空内容"; return false; }
                return true;
            }
            catch (WebException we)
            {
                error = DescribeWebError(we);
                return false;
            }
            catch (Exception ex)
            {
                error = "请求失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns bytes rather than text so the caller can hash the exact body before decoding.
        /// With automatic decompression on, the hash covers the decompressed content.
        /// </summary>
        private static bool HttpGetBytesOnce(string url, int timeoutMs,
                                             out byte[] data, out string error)
        {
            data = null;
            error = "";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[65536];
                    while (true)
                    {
                        int n = rs.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        ms.Write(buf, 0, n);
                    }
                    data = ms.ToArray();
                }
                // An empty body is a failure, and data is reset to null so callers see null on
                // every failure path.
                if (data == null || data.Length == 0) { error = "服务器返回了空内容"; data = null; return false; }
                return true;
            }
            catch (WebException we)
            {
                error = DescribeWebError(we);
                return false;
            }
            catch (Exception ex)
            {
                error = "请求失败：" + ex.Message;
                return false;
            }
        }

        /// 把 WebException 说成人话。
        private static string DescribeWebError(WebException we)
        {
            // Returns a message only and never throws; reading the response is guarded.
            if (we == null) return "未知网络错误";
            string extra = "";
            try
            {
                if (we.Response != null)
                {
                    HttpWebResponse hw = we.Response as HttpWebResponse;
                    // Appends the numeric status and its description when the server answered.
                    if (hw != null) extra = "（HTTP " + (int)hw.StatusCode + " " + hw.StatusDescription + "）";
                }
            }
            catch { }
            // Timeouts, DNS failures and refused connections get specific messages. Everything
            // else falls through to the generic one with the exception text.
            if (we.Status == WebExceptionStatus.Timeout) return "请求超时" + extra;
            if (we.Status == WebExceptionStatus.NameResolutionFailure) return "域名解析失败，请检查网络或代理" + extra;
            if (we.Status == WebExceptionStatus.ConnectFailure) return "无法连接服务器，请检查网络或代理" + extra;
            return "网络请求失败" + extra + "：" + we.Message;
        }

        // =====================================================================
        // natives 解压
        // =====================================================================

        /// 把 natives jar 里的文件（排除 META-INF 和排除列表）提取到版本 natives 目录。
        private static bool ExtractNatives(McPaths paths, NativeJob job, string nativesDir, McCanceller cancel, out string error)
        {
            // The jar must already be downloaded. A missing file is an error and is not downloaded
            // here.
            error = "";
            if (job == null || job.Lib == null) { error = "内部错误：原生库任务为空"; return false; }
            if (!File.Exists(job.JarPath)) { error = "找不到已下载的原生库文件：" + job.JarPath; return false; }

            // 先解到临时目录，再逐文件复制到 natives 目录
            string tmp = Path.Combine(nativesDir, ".tmp-" + Guid.NewGuid().ToString("N"));
            // The jar is extracted whole into a fresh GUID-named folder inside nativesDir, so
            // concurrent or repeated runs never share it. Files are then filtered and copied out,
            // and the folder is always removed in finally.
            try
            {
                McUtil.EnsureDir(tmp);
                MiniZip.ExtractAll(job.JarPath, tmp);

                // Only files are listed, so empty directories inside the jar are not copied.
                string[] files = Directory.GetFiles(tmp, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    if (IsCancelled(cancel)) { error = "已取消"; return false; }

                    // The path relative to the temporary folder, for example tmp + "\org\x.dll"
                    // becomes "org\x.dll".
                    string rel = files[i].Substring(tmp.Length).TrimStart(new[] { '\\', '/' });
                    if (rel.Length == 0) continue;

                    // 过滤：排除带 .. 的条目、META-INF 和排除列表
                    if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                    // Entries under META-INF or matching the library's exclude list are never
                    // copied.
                    if (IsNativeExcluded(rel, job.Lib.ExtractExclude)) continue;

                    // The folder structure inside the jar is kept below nativesDir.
                    string dst = Path.Combine(nativesDir, rel);
                    // Any entry that would resolve outside nativesDir stops the extraction with an
                    // error instead of being skipped.
                    if (!IsUnder(nativesDir, dst)) { error = "原生库条目路径越界：" + rel; return false; }
                    EnsureParent(dst);
                    // Overwrite is on, so a file with the same name from a later native jar
                    // replaces one from an earlier jar.
                    File.Copy(files[i], dst, true);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                error = "已取消"; return false;
            }
            catch (Exception ex)
            {
                error = ex.Message; return false;
            }
            finally
            {
                // Cleanup failures are ignored. A leftover temporary folder is deleted with the
                // whole natives folder on the next install.
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
        }

        /// 这个 native 条目是不是在排除列表里？排除列表通常写目录（以 / 结尾）或具体文件名。
        private static bool IsNativeExcluded(string rel, List<string> excludes)
        {
            // Separators are normalised so the "/" patterns in the exclude list match paths on
            // Windows.
            string norm = rel.Replace('\\', '/');
            // Any path containing META-INF anywhere, in any case, is excluded even when the list
            // does not mention it.
            if (norm.IndexOf("META-INF", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (excludes == null) return false;
            for (int i = 0; i < excludes.Count; i++)
            {
                string ex = excludes[i];
                if (ex == null) continue;
                ex = ex.Replace('\\', '/').Trim();
                if (ex.Length == 0) continue;
                // A trailing slash is dropped, so "docs/" matches "docs" itself and anything under
                // "docs/", but not "docsx/a".
                if (ex.EndsWith("/", StringComparison.Ordinal)) ex = ex.Substring(0, ex.Length - 1);
                if (ex.Length == 0) continue;
                if (string.Equals(norm, ex, StringComparison.OrdinalIgnoreCase)) return true;
                if (norm.StartsWith(ex + "/", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // =====================================================================
        // 取消 / 资源索引 id / 计数 / 小工具
        // =====================================================================

        private static bool IsCancelled(McCanceller cancel)
        {
            // A null canceller means the operation can never be cancelled.
            return cancel != null && cancel.Cancelled;
        }

        /// <summary>
        /// Forces one last report so the UI shows the state at the moment of failure, then lets
        /// callers write "return Abort(tr)".
        /// </summary>
        private static bool Abort(ProgressTracker tr)
        {
            tr.Report(true);
            return false;
        }

        /// 资源索引在 assets/indexes 下的文件名（不含 .json）：优先用 assetIndex.id，其次 assets，都没有用 "legacy"。
        private static string AssetIndexId(McVersionDetail detail)
        {
            // Priority: the asset index id, then the assets field, then "legacy". For example, an
            // empty assetIndex.id with assets "1.8" gives "1.8".
            if (detail.AssetIndex != null && detail.AssetIndex.Id != null && detail.AssetIndex.Id.Trim().Length > 0)
                return detail.AssetIndex.Id.Trim();
            if (detail.Assets != null && detail.Assets.Trim().Length > 0)
                return detail.Assets.Trim();
            return "legacy";
        }

        /// 这个版本里规则放行且有下载地址的库有几个（进度参考用）。
        private static int CountAllowedLibs(McVersionDetail detail)
        {
            // Used only for the stage message. Duplicate entries and native entries are each
            // counted, so the number can exceed the downloads actually queued.
            int n = 0;
            for (int i = 0; i < detail.Libraries.Count; i++)
            {
                McLibrary lib = detail.Libraries[i];
                if (lib == null) continue;
                if (!McRules.Allow(lib.Rules)) continue;
                if (lib.Url == null || lib.Url.Length == 0) continue;
                n++;
            }
            return n;
        }

        /// 版本 id 安全检查（不能拿去当路径组件的，一律拒绝）。
        private static bool IsSafeId(string id, out string error)
        {
            // Rejects anything that cannot be a single path component, because ids are joined into
            // folder and file names.
            error = "";
            if (id == null || id.Trim().Length == 0) { error = "版本 id 为空，无法定位版本目录"; return false; }
            // The length limit applies to the untrimmed string.
            if (id.Length > 100) { error = "版本 id 过长：" + id; return false; }
            // 路径组件里绝不能出现这些
            if (id.IndexOf("..", StringComparison.Ordinal) >= 0) { error = "版本 id 非法（不能包含 ..）：" + id; return false; }
            // The colon is rejected explicitly, so drive-style ids are refused on every platform.
            if (id.IndexOf('/') >= 0 || id.IndexOf('\\') >= 0 || id.IndexOf(':') >= 0)
            {
                error = "版本 id 非法（不能包含路径分隔符）：" + id; return false;
            }
            // Also rejects the platform's invalid file name characters, such as control
            // characters.
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                if (id.IndexOf(invalid[i]) >= 0) { error = "版本 id 含非法字符：" + id; return false; }
            }
            return true;
        }

        /// 资源哈希至少 4 位十六进制。
        private static bool IsHexHash(string hash)
        {
            // At least 4 characters are required so the two-character folder prefix always exists.
            // A full 40-character length is not required.
            if (hash == null || hash.Length < 4) return false;
            for (int i = 0; i < hash.Length; i++)
            {
                char c = hash[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        /// target 是否就是 root 或位于 root 之下（按完整路径、忽略大小写比较）。
        private static bool IsUnder(string root, string target)
        {
            // Null or empty arguments, and paths GetFullPath cannot resolve, count as not inside.
            if (root == null || root.Length == 0) return false;
            if (target == null || target.Length == 0) return false;
            string fullRoot;
            string fullTarget;
            try
            {
                fullRoot = Path.GetFullPath(root);
                fullTarget = Path.GetFullPath(target);
            }
            catch
            {
                return false;
            }
            // Trailing separators are trimmed so "C:\games\" and "C:\games" compare the same.
            fullRoot = fullRoot.TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (fullRoot.Length == 0) return false;
            if (string.Equals(fullTarget, fullRoot, StringComparison.OrdinalIgnoreCase)) return true;
            // The separator is appended before StartsWith so root "C:\games" does not match
            // "C:\games2\x".
            return fullTarget.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// 校验目标位于游戏目录（GameDir）或启动器目录（LauncherDir）之下。
        private static bool IsSafeTarget(McPaths paths, string target, out string error)
        {
            // A path counts as allowed if it is under either root; no other location is accepted.
            error = "";
            if (paths == null) { error = "内部错误：路径配置为空"; return false; }
            if (IsUnder(paths.GameDir, target)) return true;
            if (IsUnder(paths.LauncherDir, target)) return true;
            error = "安装目标路径越界（必须位于游戏目录或启动器目录内）：" + target;
            return false;
        }

        /// 把一份**相对路径**安全地拼到一个根目录底下（防止 ../ 跑到根目录外面）。
        /// 成功返回 true 并给出绝对路径；失败（为空 / 绝对路径 / 越界）返回 false。
        private static bool TryCombineInside(string root, string rel, out string full, out string error)
        {
            // Checks run in order: non-empty, relative, no colon, no ".." segment, then a final
            // containment check on the fully resolved path.
            full = "";
            error = "";
            if (root == null || root.Length == 0) { error = "根目录为空"; return false; }
            if (rel == null) rel = "";

            // Both separator kinds become the platform separator, so "a/b\c" is split the same way
            // whichever style the JSON uses.
            string r = rel.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Trim();
            if (r.Length == 0) { error = "相对路径为空"; return false; }
            if (Path.IsPathRooted(r)) { error = "路径不能是绝对路径：" + rel; return false; }
            // A colon is refused anywhere, which also blocks drive-relative forms like "C:x" that
            // IsPathRooted may not catch.
            if (r.IndexOf(':') >= 0) { error = "路径里不能带盘符：" + rel; return false; }
            // 按分量检查 ..
            string[] parts = r.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // "." segments are allowed; any ".." segment is refused before the path is combined.
            for (int i = 0; i < parts.Length; i++)
            {
                string seg = parts[i];
                if (seg == ".") continue;
                if (seg == "..") { error = "路径不能包含 ..：" + rel; return false; }
            }

            string combined;
            try
            {
                // GetFullPath normalises the combined path so the containment check compares real
                // locations.
                combined = Path.GetFullPath(Path.Combine(root, r));
            }
            catch (Exception ex)
            {
                error = "路径拼接失败：" + ex.Message; return false;
            }

            // Containment is checked again on the resolved path as a final guard, independent of
            // the segment checks.
            if (!IsUnder(root, combined)) { error = "路径越界：" + combined; return false; }
            full = combined;
            return true;
        }

        /// <summary>
        /// Best-effort: any failure is swallowed, and the following file operation reports the real
        /// error.
        /// </summary>
        private static void EnsureParent(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) McUtil.EnsureDir(dir);
            }
            catch { }
        }

        /// <summary>
        /// Returns false instead of throwing when the file is locked or cannot be removed; callers
        /// here ignore the result.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); return true; }
            catch { return false; }
        }

        /// 目录总字节数（递归所有文件的 FileInfo.Length）。
        private static long DirSize(string dir)
        {
            // Files that cannot be read are skipped, and a failed listing gives 0, so the result
            // is a lower bound.
            long size = 0;
            try
            {
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    try { size += new FileInfo(files[i]).Length; }
                    catch { }
                }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Produces a single safe file name from the last URL segment.
        /// </summary>
        private static string FileNameOfUrl(string url)
        {
            string name = "download.bin";
            try
            {
                if (url != null && url.Length > 0)
                {
                    // The query string is dropped before the last "/" is looked for, so
                    // "…/a.jar?x=1" gives "a.jar".
                    int q = url.IndexOf('?');
                    string u = (q >= 0) ? url.Substring(0, q) : url;
                    int slash = u.LastIndexOf('/');
                    string n = (slash >= 0) ? u.Substring(slash + 1) : u;
                    if (n.Length > 0) name = n;
                }
            }
            catch { }

            // Each invalid file name character becomes "_" instead of being removed, which keeps
            // the name length.
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool bad = false;
                for (int j = 0; j < invalid.Length; j++) if (c == invalid[j]) { bad = true; break; }
                sb.Append(bad ? '_' : c);
            }
            string cleaned = sb.ToString().Trim();
            // Empty, "." and ".." would not name a file inside the folder, so they fall back to
            // "download.bin".
            if (cleaned.Length == 0 || cleaned == "." || cleaned == "..") cleaned = "download.bin";
            return cleaned;
        }

        /// <summary>
        /// Any hashing exception gives an empty string, which the caller's comparison treats as a
        /// mismatch.
        /// </summary>
        private static string Sha1Of(byte[] data)
        {
            try
            {
                using (SHA1 sha = SHA1.Create())
                {
                    return McSha1.ToHex(sha.ComputeHash(data));
                }
            }
            catch { return ""; }
        }
    }
}
