/*
 * Runs the launcher's self-update as a state machine kept in phase. CheckAsync obtains and parses
 * a release manifest from an ordered pair of sources. StartDownload or StartSetupDownload fetches
 * one package from ranked candidate URLs and verifies it. Apply hands a Ready portable payload to
 * a bootstrap copy of the exe. Each long step runs on its own background thread: phase and percent
 * are volatile, and multi-field state is written under gate. Listeners get Changed for state moves
 * and Note for log text. Static helpers probe the install directory and sweep old temporary
 * leftovers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace McRoomLauncher
{
    // 自更新：查清单（GitHub 主源，门户 /dl/latest.json 兜底）→ 下载并校验大小和 SHA-256 →
    // 解出载荷 → 拉起 exe 的自举副本（带 ApplyFlag），由它等本进程退出后替换文件并重启。
    // 工作在后台线程上；Changed / Note 从后台线程发出，界面自己转回 UI 线程。
    public class UpdateService
    {
        // 自举副本的第一个参数：入口见到它就交给 UpdateApplier.Run
        public const string ApplyFlag = "--apply-update";
        // 下载的默认超时（AppInfo.TimeoutSummary 里报的就是这两个数）
        public const int DownloadGithubTimeoutMs = 20000;
        public const int DownloadServerTimeoutMs = 30000;

        /// <summary>
        /// Raised with no payload; listeners read Phase, Stage, Percent and the other properties
        /// afresh each time.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Receives human-readable log lines from the check, download and unpack steps.
        /// </summary>
        public event Action<string> Note;

        /// <summary>
        /// Guards the check-then-set of phase in CheckAsync and StartFile, so two overlapping calls
        /// cannot both start a worker. It also guards the fields that change together.
        /// </summary>
        private readonly object gate = new object();
        private volatile UpdatePhase phase = UpdatePhase.Idle;
        private volatile bool cancelFlag;
        private UpdateInfo info;
        /// <summary>
        /// Set by Fail: true when the last failure came from checking, false when it came from
        /// downloading or unpacking. StartFile clears it.
        /// </summary>
        private bool checkOnlyFailure;
        private string lastError = "", stage = "", setupPath = "";
        /// <summary>
        /// Holds 0 to 100; written by Progress on the download thread and read without the lock.
        /// </summary>
        private volatile int percent;
        // 查到清单的那个源（"github" / "server"），下载时它的地址排前面
        private string source = "";
        // 就绪后交给更新器：载荷目录（或其唯一子目录）和要清掉的工作目录
        private string payloadDir = "", workDir = "";

        public UpdatePhase Phase { get { return phase; } }
        // 只在检查期间为真，下载不算
        public bool Busy { get { return phase == UpdatePhase.Checking; } }
        public UpdateInfo Info { get { return info; } }
        /// <summary>
        /// info is copied to a local first, so the null test and the version compare see the same
        /// object. The result is true only when the manifest version compares greater than the
        /// running one.
        /// </summary>
        public bool HasUpdate { get { UpdateInfo u = info; return u != null && UpdateInfo.Compare(u.Version, AppInfo.Version) > 0; } }
        /// <summary>
        /// False whenever there is no newer version, whatever the manifest marks as mandatory.
        /// </summary>
        public bool Mandatory { get { return HasUpdate && info.IsMandatoryFor(AppInfo.Version); } }
        public bool CheckOnlyFailure { get { return checkOnlyFailure; } }
        public string LastError { get { return lastError; } }
        public string Stage { get { return stage; } }
        public int Percent { get { return percent; } }
        public string SetupPath { get { return setupPath; } }

        // ---------- 检查 ----------
        // 检查或下载进行中时忽略。
        public void CheckAsync()
        {
            // The test and the switch to Checking happen under one lock, so of two racing calls
            // only the first spawns a check thread.
            lock (gate)
            {
                if (phase == UpdatePhase.Checking || phase == UpdatePhase.Downloading) return;
                phase = UpdatePhase.Checking;
            }
            RaiseChanged();
            Spawn(RunCheck);
        }

        private void RunCheck()
        {
            // The source that worked last time is tried first. The preference is dropped when
            // IsSourceMemorySuspect rejects the version stored with it. Any value other than
            // "server" also puts GitHub first.
            string pref = Settings.NormalizeSource(Settings.ReadKey(AppInfo.UpdateSourcePrefName));
            if (AppInfo.IsSourceMemorySuspect(Settings.ReadKey(AppInfo.UpdateSourceVerPrefName))) pref = "";
            string[] order = pref == "server" ? new string[] { "server", "github" } : new string[] { "github", "server" };
            StringBuilder errors = new StringBuilder();
            for (int i = 0; i < order.Length; i++)
            {
                PortalReply r;
                if (order[i] == "github")
                {
                    string url = PortalClient.GithubManifestUrl();
                    if (url.Length == 0) continue;   // 没有可用仓库：GitHub 通道关着
                    r = PortalClient.FetchUrl(url, AppInfo.EffTimeoutMs(AppInfo.UpdateGithubManifestTimeoutMs));
                }
                else r = PortalClient.GetUpdateManifest();
                // 2xx 时只看正文能不能解析：清单没有 "ok":true，GetUpdateManifest 也不要求它
                UpdateInfo got;
                string err = "";
                // If a 2xx body fails to parse, err keeps TryParse's message; a transport failure
                // replaces it with the error text or the HTTP status.
                if (r.Ok && UpdateInfo.TryParse(r.Body, out got, out err))
                {
                    // The first source that yields a parsable manifest wins and ends the loop. Its
                    // name and the current version are saved to settings to order the next check.
                    lock (gate) { info = got; source = order[i]; }
                    Log("更新清单来自" + SourceName(order[i]) + "：最新 v" + got.Version + "，当前 v" + AppInfo.Version);
                    Settings.UpdateKey(AppInfo.UpdateSourcePrefName, order[i]);
                    Settings.UpdateKey(AppInfo.UpdateSourceVerPrefName, AppInfo.Version);
                    // Available or UpToDate is decided by HasUpdate from the info just stored.
                    SetPhase(HasUpdate ? UpdatePhase.Available : UpdatePhase.UpToDate);
                    return;
                }
                if (!r.Ok) err = r.Error.Length > 0 ? r.Error : "HTTP " + r.Status;
                if (errors.Length > 0) errors.Append("；");
                // Each failed source adds a "name: reason" entry, so if both channels fail the
                // final message lists both.
                errors.Append(SourceName(order[i])).Append("：").Append(err);
            }
            Fail(errors.Length > 0 ? errors.ToString() : "没有可用的更新源", true);
        }

        // ---------- 下载 ----------
        // 便携包：解出载荷后 Ready，界面随即调 Apply
        public void StartDownload() { StartFile(false); }

        // 安装包：校验通过后 SetupReady，界面用 ShellExecute 运行 SetupPath
        public void StartSetupDownload() { StartFile(true); }

        // 只在下载中有用
        public void Cancel()
        {
            // Only raises a flag. Download sees it through the cancel callback, and the loop
            // checks it again after each attempt and cleans up itself. Calls outside Downloading
            // are ignored.
            if (phase == UpdatePhase.Downloading) cancelFlag = true;
        }

        private void StartFile(bool setup)
        {
            UpdateInfo u;
            lock (gate)
            {
                u = info;
                // Needs a manifest and no running check or download. A portable request silently
                // becomes a setup download when the manifest's portable entry is unusable.
                if (u == null || phase == UpdatePhase.Checking || phase == UpdatePhase.Downloading) return;
                if (!setup && !u.Portable.Usable) setup = true;
                phase = UpdatePhase.Downloading;
                checkOnlyFailure = false;
                cancelFlag = false;
                percent = 0;
                stage = "准备下载 v" + u.Version;
                // Results of any earlier run are cleared, so Apply and SetupPath cannot pick up
                // stale paths.
                payloadDir = ""; workDir = ""; setupPath = "";
            }
            RaiseChanged();
            // The closure captures u and the possibly switched setup flag, so the worker uses the
            // values chosen under the lock even if info changes later.
            Spawn(delegate { RunDownload(u, setup); });
        }

        private void RunDownload(UpdateInfo u, bool setup)
        {
            UpdateFile f = setup ? u.Setup : u.Portable;
            string temp = Path.GetTempPath();
            // A portable download goes into a fresh stamped working folder, which also receives
            // the extracted payload. A setup download goes straight into the temp folder and work
            // stays "". Both file names carry the version between a fixed prefix and suffix, which
            // SweepBootstrapDirs matches.
            string work = setup ? "" : Path.Combine(temp, AppInfo.UpdateWorkDirPrefix + Stamp());
            string dest = setup
                ? Path.Combine(temp, AppInfo.UpdateWorkSetupPrefix + u.Version + AppInfo.UpdateWorkSetupSuffix)
                : Path.Combine(work, AppInfo.UpdateWorkPortablePrefix + u.Version + AppInfo.UpdateWorkPortableSuffix);
            try
            {
                // An unusable entry fails before any folder is created.
                if (!f.Usable) { Fail("清单里的" + (setup ? "安装包" : "便携包") + "不能用（缺 name/url/sha256）", false); return; }
                if (!setup) Directory.CreateDirectory(work);

                StringBuilder errors = new StringBuilder();
                bool done = false;
                List<string[]> list = Candidates(u, f);
                if (list.Count == 0) errors.Append("没有通过安全校验的下载地址");
                // Candidates are tried in order until one downloads and verifies; each attempt
                // resets the stage and sets percent back to 0.
                for (int i = 0; i < list.Count && !done; i++)
                {
                    string kind = list[i][1];
                    string err = "";
                    lock (gate) { stage = "正在下载 v" + u.Version + "（" + SourceName(kind) + "）"; percent = 0; }
                    RaiseChanged();
                    Log("下载更新：" + list[i][2]);
                    int timeout = AppInfo.EffTimeoutMs(kind == "github" ? DownloadGithubTimeoutMs : DownloadServerTimeoutMs);
                    // When the transfer reports no total, the manifest size is used for percent;
                    // with neither, Progress stays at 0.
                    PortalReply r = PortalClient.Download(list[i][0], dest, delegate(long got, long total) { Progress(got, total > 0 ? total : f.Size); },
                        delegate { return cancelFlag; }, timeout, timeout);
                    // The flag is checked even after a normal return, since cancel may arrive just
                    // after the transfer ends. The partial setup file, or the whole working
                    // folder, is deleted.
                    if (r.Cancelled || cancelFlag)
                    {
                        DeleteQuietly(setup ? dest : work, !setup);
                        Log("更新下载已取消，安装目录没有改动。");
                        lock (gate) { stage = "已取消"; }
                        SetPhase(UpdatePhase.Cancelled);
                        return;
                    }
                    if (!r.Ok) err = r.Error.Length > 0 ? r.Error : "HTTP " + r.Status;
                    else
                    {
                        lock (gate) { stage = "校验中"; }
                        RaiseChanged();
                        long len = new FileInfo(dest).Length;
                        // Size is compared only when the manifest gives a positive size; a
                        // 1000-byte file against 1024 fails without hashing. The hash is compared
                        // as an exact string with McSha1.ToHex's output, so the manifest value
                        // must match that form.
                        if (f.Size > 0 && len != f.Size) err = "大小不对（" + len + " / " + f.Size + " 字节）";
                        else if (Sha256Hex(dest) != f.Sha256) err = "SHA-256 校验不通过";
                        else done = true;
                    }
                    if (!done)
                    {
                        // A rejected file is deleted before the next candidate, so the next
                        // download starts from an empty destination.
                        DeleteQuietly(dest, false);
                        Log("这个地址不行：" + list[i][2] + " - " + err);
                        if (errors.Length > 0) errors.Append("；");
                        errors.Append(SourceName(kind)).Append("：").Append(err);
                    }
                }
                if (!done)
                {
                    // After every candidate fails, the whole working folder goes. For setup, the
                    // only file created was already removed after its attempt.
                    if (!setup) DeleteQuietly(work, true);
                    Fail("更新包下载失败：" + errors.ToString(), false);
                    return;
                }

                if (setup)
                {
                    // Setup ends here with the verified file left in temp for the caller to run.
                    // No payload or working paths are set, so Apply stays unusable.
                    lock (gate) { setupPath = dest; stage = "安装包已就绪"; percent = 100; }
                    Log("安装包已下载并校验通过：" + dest);
                    SetPhase(UpdatePhase.SetupReady);
                    return;
                }

                lock (gate) { stage = "解压中"; }
                RaiseChanged();
                // The payload is extracted inside the same working folder, so one recursive delete
                // removes package and payload together.
                string src = Unpack(dest, Path.Combine(work, AppInfo.UpdateWorkPayloadDirName));
                lock (gate) { payloadDir = src; workDir = work; stage = "更新包已就绪"; percent = 100; }
                Log("更新包已校验并解出：" + src);
                SetPhase(UpdatePhase.Ready);
            }
            catch (Exception ex)
            {
                // Any exception, whether from disk, extraction or hashing, removes the setup file
                // or the whole working folder and is reported as a download failure, not a check
                // failure.
                DeleteQuietly(setup ? dest : work, !setup);
                Fail("更新包处理失败：" + ex.Message, false);
            }
        }

        // 候选地址 {原地址, 通道, 绝对地址}：url、mirror、两个通道的兜底地址；
        // 只留通过 ResolveUpdateUrl 的，去重，查到清单的通道排前面。
        private List<string[]> Candidates(UpdateInfo u, UpdateFile f)
        {
            // The file name is URL-escaped before it is appended to the two fallback bases; the
            // mirror slot is "" when the manifest has none.
            string name = Uri.EscapeDataString(f.Name);
            string[] raw = new string[] { f.Url, f.HasMirror ? f.Mirror : "", AppInfo.UpdateBasePath + name, GithubAssetUrl("v" + u.Version, name) };
            List<string[]> first = new List<string[]>(), rest = new List<string[]>();
            List<string> seen = new List<string>();
            for (int i = 0; i < raw.Length; i++)
            {
                string abs, kind;
                // Entries ResolveUpdateUrl refuses are dropped, as are any whose absolute form was
                // already seen. The first occurrence is kept, so the manifest url outranks a
                // mirror or fallback with the same address.
                if (!PortalClient.ResolveUpdateUrl(raw[i], out abs, out kind) || seen.Contains(abs)) continue;
                // This is a stable partition: entries from the channel that supplied the manifest
                // move to the front in their original order. With source "server" and kinds
                // github, server, server, github, the result is both server entries, then both
                // github ones.
                seen.Add(abs);
                (kind == source ? first : rest).Add(new string[] { raw[i], kind, abs });
            }
            first.AddRange(rest);
            return first;
        }

        // 改过 GitHub 基址时，兜底下载跟清单一起走改过的地址
        private static string GithubAssetUrl(string tag, string fileName)
        {
            // A non-blank GitHubBaseOverride replaces the standard asset address. Trailing slashes
            // are trimmed before the path prefix, tag and file name are appended.
            string o = PortalClient.GitHubBaseOverride == null ? "" : PortalClient.GitHubBaseOverride.Trim();
            if (o.Length > 0) return o.TrimEnd('/') + AppInfo.UpdateGithubPathPrefix + tag + "/" + fileName;
            return AppInfo.UpdateGithubAssetUrl(tag, fileName);
        }

        private void Progress(long got, long total)
        {
            // Integer percent, clamped to 100 when got overshoots total: 512 of 2048 bytes gives
            // 25. Changed fires only when the whole-number value moves, so one attempt raises it
            // at most about a hundred times.
            int p = total > 0 ? (int)Math.Min(100L, got * 100L / total) : 0;
            if (p == percent) return;
            percent = p;
            RaiseChanged();
        }

        // zip（PK\3\4）解到 payload，只有一个顶层目录时用它；裸 exe（MZ）按当前 exe 名放进 payload。
        // 载荷里必须有当前 exe，返回交给更新器的源目录。
        private static string Unpack(string file, string payload)
        {
            // Only the first four bytes are read to pick the format; a file shorter than two bytes
            // matches neither branch and is rejected.
            byte[] head = new byte[4];
            int n;
            using (FileStream fs = File.OpenRead(file)) n = fs.Read(head, 0, 4);
            string exeName = Path.GetFileName(ExePath());
            string src = payload;
            if (n == 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4)
            {
                List<string> top = MiniZip.ExtractAll(file, payload);
                // When the archive has exactly one top-level entry and it is a folder, that folder
                // becomes the source, so a package wrapped in one outer folder still maps onto the
                // install directory.
                if (top.Count == 1 && Directory.Exists(Path.Combine(payload, top[0]))) src = Path.Combine(payload, top[0]);
            }
            else if (n >= 2 && head[0] == 'M' && head[1] == 'Z')
            {
                Directory.CreateDirectory(payload);
                // A bare executable is copied under the running exe's file name, whatever its own
                // name, replacing any existing copy.
                File.Copy(file, Path.Combine(payload, exeName), true);
            }
            else throw new InvalidDataException("更新包既不是 zip 也不是 exe");
            // In both formats the returned folder must contain the current exe name, or the
            // payload is refused before Apply can use it.
            if (!File.Exists(Path.Combine(src, exeName))) throw new InvalidDataException("更新包里没有 " + exeName);
            return src;
        }

        // ---------- 应用 ----------
        // 在 UI 线程上调用，只做复制和拉起：把 exe 复制成自举副本，带 ApplyFlag 启动它。失败返回 false 并填 LastError。
        public bool Apply()
        {
            // Reads the paths under the lock, then requires phase Ready and a payload folder. It
            // copies the running exe, and its .config when present, into a new stamped temp
            // folder. It writes the marker file that SweepBootstrapDirs requires before deleting
            // that folder, then starts the copy with ApplyFlag and the arguments below. Running
            // from a copy leaves the installed exe free to be replaced. Returning true only means
            // the process started; this process is still running.
            try
            {
                string src, clean;
                lock (gate) { src = payloadDir; clean = workDir; }
                if (phase != UpdatePhase.Ready || src.Length == 0) throw new InvalidOperationException("更新包还没准备好");
                string exe = ExePath();
                string boot = Path.Combine(Path.GetTempPath(), AppInfo.UpdateBootstrapDirPrefix + Stamp());
                Directory.CreateDirectory(boot);
                string bootExe = Path.Combine(boot, AppInfo.UpdateBootstrapExeName);
                File.Copy(exe, bootExe, true);
                if (File.Exists(exe + ".config")) File.Copy(exe + ".config", bootExe + ".config", true);
                int pid = Process.GetCurrentProcess().Id;
                // The marker line records the time, pid and both versions, written as UTF-8
                // without a byte-order mark.
                File.WriteAllText(Path.Combine(boot, AppInfo.UpdateBootstrapMarkName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " PID " + pid + " v" + AppInfo.Version + " → v" + info.Version + "\r\n",
                    new UTF8Encoding(false));
                // Every path goes through Quote, since any of them may contain spaces.
                string args = ApplyFlag + " --pid " + pid + " --src " + Quote(src) + " --dst " + Quote(Settings.BaseDir)
                    + " --exe " + Quote(Path.GetFileName(exe)) + " --log " + Quote(Settings.LogPath) + " --clean " + Quote(clean);
                ProcessStartInfo psi = new ProcessStartInfo(bootExe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // The working directory is temp, so the bootstrap's current directory is not the
                // install folder.
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
                Log("已拉起更新器：" + bootExe + " " + args);
                return true;
            }
            catch (Exception ex)
            {
                // Failure leaves phase at Ready, so Apply can be called again.
                lastError = "起更新器失败：" + ex.Message;
                return false;
            }
        }

        // 引号包起来；结尾的 \ 写成双份，否则 "C:\x\" 会把收尾的引号吞掉（剪掉则盘符根 "E:\" 变成 "E:"）
        private static string Quote(string s)
        {
            // "E:\" has one trailing backslash (length 3 minus trimmed length 2), so one more is
            // added and the argument becomes "E:\\" in quotes, which standard Windows argument
            // parsing reads back as E:\. A path without a trailing backslash is only wrapped.
            s = s ?? "";
            return "\"" + s + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\"";
        }

        // ---------- 静态小工具 ----------
        // 每次现探安装目录：真写一个临时文件再删掉
        public static bool InstallDirWritable()
        {
            // An empty base directory counts as not writable. The probe name carries a fresh GUID
            // so concurrent probes do not collide, and any exception from the write or the delete
            // yields false.
            if (string.IsNullOrEmpty(Settings.BaseDir)) return false;
            try
            {
                string probe = Path.Combine(Settings.BaseDir, ".mcroom-update-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // 清扫 %TEMP% 里放了超过 UpdateBootstrapSweepAgeMinutes 的自举目录（须有标记文件）、工作目录和下载的包。
        // 返回要记进日志的行（\n 分隔），没有则 ""。
        public static string SweepBootstrapDirs()
        {
            // Age is judged by last-write time against a local-time cutoff, and entries written at
            // or before it are removed. Bootstrap folders also need Apply's marker, so an
            // unrelated folder with the same prefix is left alone. Working folders and package
            // files are matched only by name pattern and age.
            StringBuilder log = new StringBuilder();
            string temp = Path.GetTempPath();
            DateTime cutoff = DateTime.Now.AddMinutes(-AppInfo.UpdateBootstrapSweepAgeMinutes);
            foreach (string d in Directory.GetDirectories(temp, AppInfo.UpdateBootstrapDirPrefix + "*"))
            {
                if (!File.Exists(Path.Combine(d, AppInfo.UpdateBootstrapMarkName)) || Directory.GetLastWriteTime(d) > cutoff) continue;
                string report = Path.Combine(d, AppInfo.UpdateBootstrapReportName);
                try
                {
                    if (File.Exists(report))
                    {
                        string[] lines = File.ReadAllLines(report, Encoding.UTF8);
                        // Only the first line of the report is surfaced. Read errors are ignored
                        // so the folder is still swept.
                        if (lines.Length > 0) log.Append("上次更新的结果：").Append(lines[0].Trim()).Append('\n');
                    }
                }
                catch { }
                SweepOne(d, true, log);
            }
            foreach (string d in Directory.GetDirectories(temp, AppInfo.UpdateWorkDirPrefix + "*"))
                if (Directory.GetLastWriteTime(d) <= cutoff) SweepOne(d, true, log);
            List<string> files = new List<string>(Directory.GetFiles(temp, AppInfo.UpdateWorkSetupPrefix + "*" + AppInfo.UpdateWorkSetupSuffix));
            files.AddRange(Directory.GetFiles(temp, AppInfo.UpdateWorkPortablePrefix + "*" + AppInfo.UpdateWorkPortableSuffix));
            foreach (string f in files)
                if (File.GetLastWriteTime(f) <= cutoff) SweepOne(f, false, log);
            // Each line ends in '\n'; the trailing one is trimmed, so a sweep with nothing to
            // report returns "".
            return log.ToString().TrimEnd('\n');
        }

        private static void SweepOne(string path, bool dir, StringBuilder log)
        {
            try
            {
                // Folders are deleted recursively. The outcome is logged either way, and a
                // failure, such as a file still in use, only adds a line.
                if (dir) Directory.Delete(path, true); else File.Delete(path);
                log.Append("已清掉更新残留：").Append(path).Append('\n');
            }
            catch (Exception ex)
            {
                log.Append("更新残留删不掉（可能被占用），跳过：").Append(path).Append(" - ").Append(ex.Message).Append('\n');
            }
        }

        // ---------- 内部 ----------
        private void SetPhase(UpdatePhase p)
        {
            // Writes the volatile field without taking gate, then notifies.
            phase = p;
            RaiseChanged();
        }

        private void Fail(string error, bool fromCheck)
        {
            // The error and its origin are stored together under gate before the phase flips to
            // Failed, so a listener reacting to Failed sees both.
            lock (gate) { lastError = error; checkOnlyFailure = fromCheck; }
            Log((fromCheck ? "检查更新失败：" : "更新失败：") + error);
            SetPhase(UpdatePhase.Failed);
        }

        private void RaiseChanged()
        {
            // The handler is copied to a local, so an unsubscribe between the test and the call
            // cannot cause a null call. Listener exceptions are swallowed so they cannot end the
            // worker thread.
            EventHandler h = Changed;
            if (h == null) return;
            try { h(this, EventArgs.Empty); }
            catch { }
        }

        private void Log(string line)
        {
            // Same snapshot-and-swallow pattern as RaiseChanged, for log lines.
            Action<string> h = Note;
            if (h == null) return;
            try { h(line); }
            catch { }
        }

        private static void Spawn(ThreadStart run)
        {
            // Background threads do not keep the process alive, so closing the launcher mid-check
            // or mid-download simply ends them.
            new Thread(run) { IsBackground = true }.Start();
        }

        private static string SourceName(string kind)
        {
            // Any kind other than "github" is labelled as the server.
            return kind == "github" ? "GitHub" : "服务器";
        }

        private static string Stamp()
        {
            // A timestamp to the millisecond plus the process id, so names differ across processes
            // and across calls at least a millisecond apart.
            return DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Process.GetCurrentProcess().Id;
        }

        // 正在运行的 exe
        private static string ExePath()
        {
            Assembly a = Assembly.GetEntryAssembly();
            // Falls back to the main module's file name when there is no entry assembly.
            return a != null ? a.Location : Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string Sha256Hex(string path)
        {
            // Hashes the file as a stream rather than loading it into memory.
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return McSha1.ToHex(sha.ComputeHash(fs));
        }

        private static void DeleteQuietly(string path, bool dir)
        {
            try
            {
                // An empty path does nothing, which covers setup downloads where work is "".
                // Missing targets and delete errors are ignored.
                if (path.Length == 0) return;
                if (dir) { if (Directory.Exists(path)) Directory.Delete(path, true); }
                else if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
