/*
 * Builds the Java command line for a game version and starts it as a child process. BuildArgs
 * merges an inherited version into one detail, fills placeholder dictionaries and expands the
 * version's JVM and game argument lists through McArgs, with a feature set deciding which
 * rule-guarded arguments apply. Start resolves inheritance again for its own needs, picks a Java
 * executable, extracts native libraries and opens a per-launch log before starting the process
 * with redirected output. Two background threads read stdout and stderr line by line into the log
 * and the onLine callback. The Exited handler waits for both readers before it reports the exit
 * code once and closes the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace McRoomLauncher
{
    /// <summary>组装 java 命令并启动游戏进程（捕获 stdout/stderr 给日志窗口）。</summary>
    public static class McLauncher
    {
        /// <summary>
        /// Flag name that is matched exactly when checking whether the version's game arguments
        /// declare quick-play multiplayer and when adding it back after expansion.
        /// </summary>
        private const string QuickPlayMultiplayerArg = "--quickPlayMultiplayer";
        /// <summary>
        /// Bounds for the -Xmx value in megabytes: a requested or suggested 300 becomes 512, and
        /// 100000 becomes 65536.
        /// </summary>
        private const int MinMemoryLimitMb = 512;
        private const int MaxMemoryLimitMb = 65536;

        /// <summary>
        /// Returns the full argument list in order: heap options, library path and brand
        /// properties, the logging argument, the version's expanded JVM args, user JVM args, -cp if
        /// still missing, the main class, game args, a restored quick-play pair, and extra game
        /// args. On any failure it returns null and sets error to a message. The java executable
        /// itself is not included.
        /// </summary>
        public static List<string> BuildArgs(McPaths paths, McVersionDetail detail, McLaunchOptions opt, out string error)
        {
            error = "";
            if (paths == null) { error = "启动参数：路径未初始化"; return null; }
            if (detail == null) { error = "启动参数：版本信息为空"; return null; }

            List<string> clientJars = null;                      // 继承链上所有 client.jar（回落时）
            if (detail.InheritsFrom != null && detail.InheritsFrom.Trim().Length > 0)
            {
                // From here on, detail is the merged result of the inheritance chain, so
                // mainClass, libraries and arguments may come from a parent version; ClientJars is
                // later used for the classpath instead of this version's single jar.
                McResolvedVersion rv = McInherit.Resolve(paths, detail, out error);
                if (rv == null) return null;
                detail = rv.Detail;
                clientJars = rv.ClientJars;
            }
            // This check runs after merging, so a child version can take its mainClass from a
            // parent.
            if (detail.MainClass == null || detail.MainClass.Trim().Length == 0)
            {
                error = "启动参数：版本 JSON 缺少 mainClass（版本可能没装完整）";
                return null;
            }

            McLaunchOptions o = opt == null ? new McLaunchOptions() : opt;

            // ---- 参数属性 ----
            string playerName = McUtil.SafeName(o.PlayerName, 16);
            // SafeName keeps at most 16 characters; if nothing usable is left, the name falls back
            // to "Player", and that name also seeds the offline UUID below.
            if (playerName.Length == 0) playerName = "Player";
            string uuid = McUtil.SafeName(o.Uuid, 36);
            if (uuid.Length == 0) uuid = GenerateOfflineUuid(playerName);
            string accessToken = o.AccessToken == null ? "" : o.AccessToken.Trim();
            // An empty token is replaced by McAuth.DummyToken(), so the auth placeholders are
            // never blank in the expanded arguments.
            if (accessToken.Length == 0) accessToken = McAuth.DummyToken();
            string gameDir = ResolveGameDir(paths, o);

            // 联机房直连地址（--quickPlayMultiplayer <地址>）。
            string quickServer = o.QuickJoinServer == null ? "" : o.QuickJoinServer.Trim();
            // The address is checked before it reaches the argument list and fails the whole build
            // if it holds anything outside the allowed characters or is over 128 characters.
            if (quickServer.Length > 0 && !IsSafeServerAddress(quickServer))
            {
                error = "启动参数：直连地址不合法（只允许字母/数字/._-:[]，最长 128）：" + quickServer;
                return null;
            }

            // 特性开关（决定 arguments 里哪些规则生效）：
            //   自定义分辨率 + 联机直连（quickPlaysSupport/isQuickPlayMultiplayer）。
            //   单人直连/Realms 直连 及 IsDemoUser 始终关闭。
            McFeatureSet features = new McFeatureSet();
            // Custom resolution is only on when both Width and Height are positive; one positive
            // side alone leaves it off.
            features.HasCustomResolution = o.Width > 0 && o.Height > 0;
            features.IsDemoUser = false;
            // Both quick-play flags follow the same condition, so rule-guarded quick-play
            // arguments are only kept when a server address was given.
            features.HasQuickPlaysSupport = quickServer.Length > 0;
            features.IsQuickPlayMultiplayer = quickServer.Length > 0;
            features.IsQuickPlaySingleplayer = false;
            features.IsQuickPlayRealms = false;

            string launcherName = o.LauncherName == null || o.LauncherName.Trim().Length == 0 ? "mc-room-launcher" : o.LauncherName.Trim();
            string launcherVersion = o.LauncherVersion == null || o.LauncherVersion.Trim().Length == 0 ? "3.8.4" : o.LauncherVersion.Trim();
            // The natives path uses the merged detail's Id, and the same directory is put in
            // -Djava.library.path and in the natives_directory placeholder.
            string natives = paths.NativesDir(detail.Id);

            List<string> a = new List<string>();

            // ---- JVM 参数 ----
            int mem = o.MemoryMb > 0 ? o.MemoryMb : McSystem.SuggestMemoryMb();
            // Example: MemoryMb 0 uses the system suggestion, and 300 is raised to 512. For -Xms,
            // 100 becomes 256, and 4096 with an -Xmx of 2048 is lowered to 2048, so -Xms never
            // exceeds -Xmx.
            if (mem < MinMemoryLimitMb) mem = MinMemoryLimitMb;
            if (mem > MaxMemoryLimitMb) mem = MaxMemoryLimitMb;
            a.Add("-Xmx" + mem.ToString(CultureInfo.InvariantCulture) + "M");
            if (o.MinMemoryMb > 0)
            {
                int mi = o.MinMemoryMb;
                if (mi < 256) mi = 256;
                if (mi > mem) mi = mem;
                a.Add("-Xms" + mi.ToString(CultureInfo.InvariantCulture) + "M");
            }

            // 始终显式声明 java.library.path → natives 目录。
            a.Add("-Djava.library.path=" + natives);
            a.Add("-Dminecraft.launcher.brand=" + launcherName);
            a.Add("-Dminecraft.launcher.version=" + launcherVersion);

            // version.json 的 logging.client.argument：${path} 替换为日志配置文件路径。
            Dictionary<string, string> extra = null;
            // The logging argument is only added when the version declares both the argument text
            // and a logging file id; its ${path} points to that config file under the launcher's
            // log config location.
            if (detail.Logging != null && detail.Logging.Argument != null
                && detail.Logging.Argument.Trim().Length > 0
                && detail.Logging.File != null && detail.Logging.File.Id != null && detail.Logging.File.Id.Trim().Length > 0)
            {
                extra = new Dictionary<string, string>();
                extra["path"] = paths.LogConfigPath(detail.Logging.File.Id.Trim());
                string lv = McArgs.ReplaceVars(detail.Logging.Argument.Trim(), extra);
                if (lv.Trim().Length > 0) a.Add(lv);
            }
            // The classpath is built before the vars dictionary because both the ${classpath}
            // placeholder and the -cp fallback below use the same string.
            string classpath = BuildClasspath(paths, detail, features, clientJars);

            Dictionary<string, string> vars = new Dictionary<string, string>();
            vars["natives_directory"] = natives;
            vars["library_directory"] = paths.LibrariesDir;
            vars["classpath"] = classpath;
            // Entries are joined with ';' both here and in BuildClasspath, matching the Windows
            // path list format.
            vars["classpath_separator"] = ";";
            vars["launcher_name"] = launcherName;
            vars["launcher_version"] = launcherVersion;
            vars["version_name"] = detail.Id == null ? "" : detail.Id;
            // Expand appends the expanded JVM arguments straight into a, using features to decide
            // which rule-guarded entries apply.
            McArgs.Expand(detail.JvmArgs, vars, features, a);

            // User JVM args must come before the main class, since anything after it would be
            // passed to the game instead of the JVM.
            AddUserJvmArgs(a, o.JvmArgs);   // 在 -cp/mainClass 之前

            // Newer version JSON usually carries -cp ${classpath} in its JVM arguments; the pair
            // is only added here when neither -cp nor -classpath came out of the expansion, so it
            // is never given twice.
            if (!HasArg(a, "-cp") && !HasArg(a, "-classpath"))
            {
                a.Add("-cp");
                a.Add(classpath);
            }

            a.Add(detail.MainClass.Trim());

            // ---- 游戏参数 ----
            string assetsIndex = detail.AssetIndex != null && detail.AssetIndex.Id != null && detail.AssetIndex.Id.Trim().Length > 0
                ? detail.AssetIndex.Id.Trim()
                : (detail.Assets == null ? "" : detail.Assets.Trim());

            Dictionary<string, string> gv = new Dictionary<string, string>();
            gv["auth_player_name"] = playerName;
            gv["version_name"] = detail.Id == null ? "" : detail.Id;
            gv["game_directory"] = gameDir;
            gv["assets_root"] = paths.AssetsDir;
            gv["assets_index_name"] = assetsIndex;
            gv["auth_uuid"] = uuid;
            gv["auth_access_token"] = accessToken;
            gv["auth_session"] = accessToken;        // 旧版用它作会话参数
            gv["clientid"] = o.ClientId == null ? "" : o.ClientId.Trim();
            gv["auth_xuid"] = o.Xuid == null ? "" : o.Xuid.Trim();
            gv["user_type"] = o.UserType == null || o.UserType.Trim().Length == 0 ? "legacy" : o.UserType.Trim();
            gv["version_type"] = o.VersionType == null || o.VersionType.Trim().Length == 0 ? "release" : o.VersionType.Trim();
            // An empty JSON object is passed as user properties.
            gv["user_properties"] = "{}";
            // 旧版资源走 virtual/legacy 目录
            gv["game_assets"] = Path.Combine(Path.Combine(paths.AssetsDir, "virtual"), "legacy");
            // When a side is not positive the placeholder is empty, and because
            // HasCustomResolution is then false, the rules guarding the resolution arguments
            // normally drop them anyway.
            gv["resolution_width"] = o.Width > 0 ? o.Width.ToString(CultureInfo.InvariantCulture) : "";
            gv["resolution_height"] = o.Height > 0 ? o.Height.ToString(CultureInfo.InvariantCulture) : "";
            gv["quickPlayPath"] = QuickPlayLogPath(gameDir);
            gv["quickPlayMultiplayer"] = quickServer;
            gv["quickPlaySingleplayer"] = "";
            gv["quickPlayRealms"] = "";

            // This scans the raw, unexpanded game argument items for the literal flag, so it shows
            // whether the version declares quick play at all, whichever way its rules evaluate.
            bool quickPlayValueHasToken = HasArgValue(detail.GameArgs, QuickPlayMultiplayerArg);
            // Newer versions use the structured arguments.game list; older ones use a single
            // minecraftArguments string that is split into tokens and substituted one by one
            // without rule checks.
            if (detail.GameArgs != null && detail.GameArgs.Count > 0)
            {
                McArgs.Expand(detail.GameArgs, gv, features, a);
            }
            else if (detail.MinecraftArguments != null && detail.MinecraftArguments.Trim().Length > 0)
            {
                List<string> toks = McArgs.SplitLegacy(detail.MinecraftArguments);
                for (int i = 0; i < toks.Count; i++) a.Add(McArgs.ReplaceVars(toks[i], gv));
            }
            else
            {
                error = "启动参数：版本 JSON 既没有 arguments.game 也没有 minecraftArguments";
                return null;
            }

            // 版本声明了 quickPlayMultiplayer 但展开结果里没有时补上。
            if (quickServer.Length > 0 && quickPlayValueHasToken && !HasArg(a, QuickPlayMultiplayerArg))
            {
                a.Add(QuickPlayMultiplayerArg);
                a.Add(quickServer);
            }

            // Extra game args go last, as given, with no placeholder substitution; null and empty
            // entries are skipped.
            if (o.ExtraGameArgs != null)
            {
                for (int i = 0; i < o.ExtraGameArgs.Count; i++)
                {
                    string e = o.ExtraGameArgs[i];
                    if (e != null && e.Length > 0) a.Add(e);
                }
            }
            return a;
        }

        /// <summary>把参数拼成一条可贴进 cmd 的命令行（有空格/引号就加引号）。</summary>
        public static string BuildCommandLine(List<string> args)
        {
            // Each argument goes through QuoteArg and is joined with single spaces. The same
            // string is used as ProcessStartInfo.Arguments and, through BuildSafeCommandLine, as
            // the logged command line.
            if (args == null || args.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < args.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(QuoteArg(args[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 日志里记录的命令行：把 accessToken 的值替换成 ***（token 落盘即泄露）。
        /// 找到 --accessToken / --auth_session / --session 后的下一个参数即视为其值。
        /// </summary>
        private static string BuildSafeCommandLine(List<string> args)
        {
            // Example: ["--username","Bob","--accessToken","abc","--x"] becomes "--username Bob
            // --accessToken *** --x". A flag in last position has no value to mask and stays as it
            // is.
            if (args == null || args.Count == 0) return "";
            List<string> safe = new List<string>(args.Count);
            for (int i = 0; i < args.Count; i++)
            {
                safe.Add(args[i]);
                if ((string.Equals(args[i], "--accessToken", StringComparison.Ordinal)
                        || string.Equals(args[i], "--auth_session", StringComparison.Ordinal)
                        || string.Equals(args[i], "--session", StringComparison.Ordinal))
                    && i + 1 < args.Count)
                {
                    safe.Add("***");
                    // Skipping the original value keeps the copy aligned: each masked flag
                    // produces exactly two entries, the flag and ***.
                    i++;
                }
            }
            return BuildCommandLine(safe);
        }

        /// <summary>CreateProcess argv quoting（MS C 运行时规则）：仅含空白/双引号才加引号；
        /// 连续反斜杠遇收尾引号/要转义的引号要同步翻倍。</summary>
        private static string QuoteArg(string arg)
        {
            if (arg == null) arg = "";
            // An empty argument must be quoted as "", otherwise it would vanish from the command
            // line.
            bool needs = arg.Length == 0;
            if (!needs)
                for (int i = 0; i < arg.Length; i++)
                {
                    char c = arg[i];
                    if (c == ' ' || c == '\t' || c == '\n' || c == '\v' || c == '"') { needs = true; break; }
                }
            if (!needs) return arg;

            StringBuilder sb = new StringBuilder(arg.Length + 8);
            sb.Append('"');
            int backslashes = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                // Backslashes are only counted here, because how many to write depends on what
                // follows: a quote, the closing quote, or an ordinary character.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // N 个反斜杠 + 引号：反斜杠翻倍（N*2），引号再加一个以转义
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                // Backslashes before an ordinary character have no special meaning to the parser
                // and are written unchanged.
                if (backslashes > 0)
                {
                    sb.Append('\\', backslashes);
                    backslashes = 0;
                }
                sb.Append(c);
            }
            // 末尾反斜杠翻倍（否则会吃掉下面加的收尾引号）
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>启动游戏进程；onLine 接收 stdout/stderr 每一行（可为 null）。</summary>
        /// <param name="onExit">进程真正退出时调用一次（退出码）；null 则不监听。</param>
        public static Process Start(McPaths paths, McVersionDetail detail, McLaunchOptions opt,
            Action<string> onLine, Action<int> onExit, out string error)
        {
            error = "";
            // Start needs the merged detail for the log message, Java selection and native
            // extraction, while BuildArgs is given the original detail and resolves the chain
            // again on its own.
            McVersionDetail detailResolved = detail;
            if (detail != null && detail.InheritsFrom != null && detail.InheritsFrom.Trim().Length > 0)
            {
                McResolvedVersion rv = McInherit.Resolve(paths, detail, out error);
                if (rv == null) return null;
                detailResolved = rv.Detail;
            }
            // If BuildArgs fails, its error is passed on and no process, log file or natives work
            // is created.
            List<string> args = BuildArgs(paths, detail, opt, out error);   // 内部会解析继承链
            if (args == null) return null;
            McLaunchOptions o = opt == null ? new McLaunchOptions() : opt;

            if (onLine != null)
                onLine("[启动器] 版本 " + (detailResolved.Id == null ? "" : detailResolved.Id)
                    + "：mainClass=" + (detailResolved.MainClass == null ? "" : detailResolved.MainClass)
                    + "，Java 要求=" + (detailResolved.Java != null && detailResolved.Java.Major > 0 ? detailResolved.Java.Major.ToString() : "未声明")
                    + "，库=" + detailResolved.Libraries.Count);

            // ResolveJava returns an empty string and sets error when no suitable executable is
            // found, which stops the launch here.
            string java = ResolveJava(paths, detailResolved, o, out error);
            if (java.Length == 0) return null;

            string gameDir = ResolveGameDir(paths, o);
            // Failure to create the game directory is ignored here; it is also the working
            // directory of the process.
            try { McUtil.EnsureDir(gameDir); } catch { }
            // 启动前解压 natives
            PrepareNatives(paths, detailResolved, onLine);

            // The log stays open for the process's lifetime and is closed either in the
            // start-failure path below or once in the Exited handler.
            LaunchLog log = LaunchLog.Open(paths, detailResolved.Id);
            log.WriteLine("[启动器] 开始启动版本 " + (detailResolved.Id == null ? "" : detailResolved.Id)
                + "（" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "）");
            log.WriteLine("[启动器] Java：" + java);
            log.WriteLine("[启动器] 工作目录：" + gameDir);
            string qp = QuickPlayLogPath(gameDir);
            if (qp.Length > 0)
            {
                try { McUtil.EnsureDir(Path.GetDirectoryName(qp)); } catch { }
            }
            // 日志里的命令行把 token 擦掉（日志落盘会泄露 accessToken）
            string cmdLine = BuildSafeCommandLine(args);
            log.WriteLine("[启动器] 命令行：" + cmdLine);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = java;
            psi.Arguments = BuildCommandLine(args);
            psi.WorkingDirectory = gameDir;
            // UseShellExecute must be false for stdout and stderr to be redirected; CreateNoWindow
            // keeps a console window from appearing.
            psi.UseShellExecute = false;            // 必须 false 才能重定向 + 不弹黑窗
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            Process p = new Process();
            p.StartInfo = psi;

            // 统一输出入口：写启动日志 + onLine 回调；两路输出复用。
            Action<string> emit = delegate(string line)
            {
                log.WriteLine(line);
                if (onLine != null) { try { onLine(line); } catch { } }
            };
            // One count per output stream: each PumpStream call signals once when its stream ends,
            // so Wait returns as soon as both are drained.
            CountdownEvent streamsDone = new CountdownEvent(2);
            // 退出回调只派发一次：用 exitGate 加锁保证。
            object exitGate = new object();
            bool exitRaised = false;

            // EnableRaisingEvents must be set for Exited to fire at all.
            p.EnableRaisingEvents = true;
            p.Exited += delegate(object s, EventArgs e)
            {
                int code = -1;
                // ExitCode can throw if it cannot be read; the code then stays -1.
                try { code = p.ExitCode; } catch { }
                // 进程上报退出时 stdout/stderr 可能还在 flush，最多再等 5s，保证不丢末尾行。
                try { streamsDone.Wait(5000); } catch { }
                bool raise = false;
                // The flag is tested and set under the lock, so even if Exited fires more than
                // once, the exit line, Close and onExit happen only once.
                lock (exitGate)
                {
                    if (!exitRaised) { exitRaised = true; raise = true; }
                }
                if (!raise) return;
                emit("[启动器] 游戏进程已退出，退出码 " + code);
                // The log is closed after the final line; any later emit calls become no-ops
                // because Close clears the writer.
                log.Close();
                if (onExit != null) { try { onExit(code); } catch { } }
            };

            try
            {
                p.Start();
                // Attach only affects the wording of the log line; a false result does not stop
                // the launch.
                bool jobIn = GameJob.Attach(p);
                log.WriteLine("[启动器] 游戏进程已启动（PID " + p.Id + "），作业对象（job）"
                    + (jobIn ? "已接管" : "接管失败，停止走兜底方案"));
            }
            catch (Exception ex)
            {
                log.WriteLine("[启动器] 进程启动失败：" + ex.Message);
                log.Close();
                error = "启动游戏失败：" + ex.Message;
                // On a failed start the log is closed and the Process object disposed, and null is
                // returned with error set.
                try { p.Dispose(); } catch { }
                return null;
            }

            try
            {
                // Background threads do not keep the host alive after its main thread ends; each
                // reads the raw BaseStream so PumpStream can do its own byte-level decoding.
                Thread tOut = new Thread(delegate() { PumpStream(p.StandardOutput.BaseStream, emit, streamsDone); });
                tOut.IsBackground = true;
                tOut.Name = "mc-launcher-stdout";
                tOut.Start();
                Thread tErr = new Thread(delegate() { PumpStream(p.StandardError.BaseStream, emit, streamsDone); });
                tErr.IsBackground = true;
                tErr.Name = "mc-launcher-stderr";
                tErr.Start();
            }
            catch
            {
                // 线程起不来就直接释放两个计数，免得退出回调白等 5s。
                try { streamsDone.Signal(); } catch { }
                try { streamsDone.Signal(); } catch { }
            }
            // The started process is returned to the caller, who keeps the handle; exit handling
            // and log closing run in the Exited handler.
            return p;
        }

        /// <summary>按字节逐行读取再解码（先严格 UTF-8，失败回落系统编码），避免多字节字符被切断变乱码。</summary>
        private static void PumpStream(Stream stream, Action<string> emit, CountdownEvent done)
        {
            // Bytes are collected per line before decoding, so a multi-byte UTF-8 character split
            // across two 8192-byte reads is still decoded whole.
            byte[] chunk = new byte[8192];
            MemoryStream line = new MemoryStream();
            try
            {
                while (true)
                {
                    int n = stream.Read(chunk, 0, chunk.Length);
                    // Read returns 0 once the child closes the pipe, which ends the loop.
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        byte b = chunk[i];
                        if (b == 10)                                       // \n
                        {
                            byte[] raw = line.ToArray();
                            int rawLen = raw.Length;
                            // A line ending in \r\n loses its \r, so CRLF and LF output give the
                            // same text; lone \r characters inside a line are kept.
                            if (rawLen > 0 && raw[rawLen - 1] == 13) rawLen--;   // \r\n 去掉 \r
                            emit(DecodeLine(raw, rawLen));
                            // The same buffer is reused for the next line instead of allocating a
                            // new one.
                            line.SetLength(0);
                        }
                        else
                        {
                            line.WriteByte(b);
                        }
                    }
                }
                // Output that ends without a final newline is still emitted as one last line.
                if (line.Length > 0)
                {
                    byte[] raw = line.ToArray();
                    int rawLen = raw.Length;
                    if (rawLen > 0 && raw[rawLen - 1] == 13) rawLen--;
                    emit(DecodeLine(raw, rawLen));
                }
            }
            catch { }
            finally
            {
                try { line.Close(); } catch { }
                // 必须计数：不然游戏崩溃时 Wait(5000) 只能干等超时。
                try { done.Signal(); } catch { }
            }
        }

        private static string DecodeLine(byte[] bytes, int len)
        {
            if (len <= 0) return "";
            // The strict decoder throws on invalid bytes instead of inserting replacement
            // characters, which lets output in another code page fall through to Encoding.Default.
            try { return new UTF8Encoding(false, true).GetString(bytes, 0, len); }
            catch
            {
                try { return Encoding.Default.GetString(bytes, 0, len); }
                catch { return ""; }
            }
        }

        private static string ResolveJava(McPaths paths, McVersionDetail detail, McLaunchOptions o, out string error)
        {
            error = "";
            // Surrounding quotes are removed, so a path pasted with quotes still resolves; a user
            // path that does not exist fails the launch instead of falling back to auto-detection.
            string user = o.JavaPath == null ? "" : o.JavaPath.Trim().Trim('"');
            if (user.Length > 0)
            {
                if (!McUtil.FileExists(user))
                {
                    error = "指定的 Java 不存在：" + user;
                    return "";
                }
                return SwapJavaExe(user, o.Debug);
            }

            // Versions that declare no Java major version are treated as needing 8. Pick returns
            // an empty string when none of the detected installs fits, and the error names the
            // required version.
            int need = detail.Java != null && detail.Java.Major > 0 ? detail.Java.Major : 8;
            List<McJavaInfo> javas = McJava.Detect(paths);
            string picked = McJava.Pick(javas, need);
            if (picked.Length == 0)
            {
                error = "此版本需要 Java " + need + "：设置 → Java → 手动选择（或安装 Java " + need + " 后重试）。";
                return "";
            }
            return SwapJavaExe(picked, o.Debug);
        }

        /// <summary>默认用 javaw.exe（无控制台）；开 debug 换 java.exe（有控制台才能看到输出）。</summary>
        private static string SwapJavaExe(string path, bool debug)
        {
            // Example: for C:\jdk\bin\java.exe with debug off, C:\jdk\bin\javaw.exe is returned if
            // that file exists; otherwise the given path is kept unchanged.
            string want = debug ? "java.exe" : "javaw.exe";
            string name = "";
            try { name = Path.GetFileName(path); }
            catch { }
            if (string.Equals(name, want, StringComparison.OrdinalIgnoreCase)) return path;
            string dir = "";
            try { dir = Path.GetDirectoryName(path); }
            catch { }
            if (dir == null || dir.Length == 0) return path;
            string alt = Path.Combine(dir, want);
            return McUtil.FileExists(alt) ? alt : path;
        }

        private static string ResolveGameDir(McPaths paths, McLaunchOptions o)
        {
            // A blank or quotes-only option falls back to paths.GameDir. BuildArgs and Start both
            // call this so the game_directory placeholder and the working directory agree.
            string gameDir = o.GameDir == null ? "" : o.GameDir.Trim().Trim('"');
            if (gameDir.Length == 0) gameDir = paths.GameDir;
            return gameDir;
        }

        /// <summary>
        /// 拼 classpath：先 libraries 里所有非 native 且规则放行的 jar，再接 client.jar（继承链时接多个）。
        /// </summary>
        private static string BuildClasspath(McPaths paths, McVersionDetail detail, McFeatureSet features, List<string> clientJars)
        {
            // Library jars come first and client jars last, in list order.
            List<string> parts = new List<string>();
            if (detail.Libraries != null)
            {
                for (int i = 0; i < detail.Libraries.Count; i++)
                {
                    McLibrary l = detail.Libraries[i];
                    if (l == null) continue;
                    if (l.IsNative) continue;          // 原生库不进 classpath
                    // Library rules are evaluated with the same feature set used for argument
                    // expansion.
                    if (!McRules.Allow(l.Rules, features)) continue;
                    if (l.Path == null || l.Path.Trim().Length == 0) continue;
                    parts.Add(Path.Combine(paths.LibrariesDir, NormalizeRelPath(l.Path)));
                }
            }
            if (clientJars != null && clientJars.Count > 0)
            {
                for (int i = 0; i < clientJars.Count; i++) parts.Add(clientJars[i]);
            }
            else
            {
                // Without an inheritance chain, this version's own jar under the versions
                // directory is the only client jar.
                parts.Add(paths.VersionJar(detail.Id));
            }
            return string.Join(";", parts.ToArray());           // Windows 用 ';'
        }

        /// <summary>
        /// libraries 路径可能是 '\' 也可能是 '/'：统一成当前分隔符再拼接
        /// </summary>
        private static string NormalizeRelPath(string rel)
        {
            if (rel == null) return "";
            // Both separators are converted, so a/b\c.jar becomes a path with only the current
            // separator before Path.Combine.
            return rel.Trim().Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 解压原生库：先清空旧 natives 目录，再把规则放行的原生库 jar 解到
        /// java.library.path 指向的目录（默认即 natives 目录）。
        /// </summary>
        private static void PrepareNatives(McPaths paths, McVersionDetail detail, Action<string> onLine)
        {
            // extractDir starts as the natives directory and is only changed when a
            // -Djava.library.path JVM argument points to a subfolder of it.
            string preferred = paths.NativesDir(detail.Id);
            string extractDir = preferred;                       // 最终解压目录
            List<string> extraCandidates = new List<string>();
            CollectNativesDirs(detail, preferred, ref extractDir, extraCandidates);

            // 删除旧 natives 目录，避免残留旧 DLL。
            try
            {
                // Deleting the whole natives tree also removes any subfolder chosen as extractDir;
                // both are recreated below before extraction.
                if (Directory.Exists(preferred)) Directory.Delete(preferred, true);
            }
            catch { }

            try { McUtil.EnsureDir(extractDir); }
            catch (Exception ex) { Warn(onLine, "创建 natives 目录失败（" + extractDir + "）：" + ex.Message); return; }

            // Every other directory referenced through ${natives_directory} in the JVM args is
            // created too, so those paths exist even though nothing is extracted into them.
            for (int ci = 0; ci < extraCandidates.Count; ci++)
            {
                try { McUtil.EnsureDir(extraCandidates[ci]); }
                catch { }
            }

            if (detail.Libraries == null) return;
            // Native library rules are evaluated with a fresh, default feature set, not the launch
            // options' features.
            McFeatureSet features = new McFeatureSet();
            for (int i = 0; i < detail.Libraries.Count; i++)
            {
                McLibrary l = detail.Libraries[i];
                if (l == null || !l.IsNative) continue;
                if (!McRules.Allow(l.Rules, features)) continue;
                if (l.Path == null || l.Path.Trim().Length == 0) continue;
                string jar = Path.Combine(paths.LibrariesDir, NormalizeRelPath(l.Path));
                // A missing native jar only produces a warning, and the loop moves on to the next
                // library.
                if (!McUtil.FileExists(jar))
                {
                    Warn(onLine, "本地原生库缺失（跳过解压）：" + jar + " —— 版本可能没装完整，请先在版本页重新安装。");
                    continue;
                }

                // Each jar gets its own fresh temp folder under the launcher cache, so files from
                // different jars never mix before the filtered copy. The folder is deleted in
                // finally whether or not extraction worked.
                string tmp = Path.Combine(Path.Combine(Path.Combine(paths.LauncherDir, "cache"), "natives-tmp"), Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(tmp);
                    MiniZip.ExtractAll(jar, tmp);
                    CopyTreeFiltered(tmp, extractDir, l.ExtractExclude);
                }
                catch (Exception ex)
                {
                    Warn(onLine, "解压原生库失败（" + Path.GetFileName(jar) + "）：" + ex.Message);
                }
                finally
                {
                    try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 扫 jvmArgs，找出所有含 ${natives_directory} 的参数：
        ///   * -Djava.library.path=...   → 作为解压目录
        ///   * 其余参数里 ${natives_directory} 及其子路径都收进 extraDirs（去重）
        /// </summary>
        private static void CollectNativesDirs(McVersionDetail detail, string nativesDir, ref string extractDir, List<string> extraDirs)
        {
            if (detail == null || detail.JvmArgs == null) return;
            for (int i = 0; i < detail.JvmArgs.Count; i++)
            {
                McArgItem it = detail.JvmArgs[i];
                if (it == null || it.Values == null) continue;
                for (int j = 0; j < it.Values.Count; j++)
                {
                    string v = it.Values[j];
                    if (v == null) continue;
                    // Only the first ${natives_directory} occurrence in a value is considered.
                    int at = v.IndexOf("${natives_directory}", StringComparison.Ordinal);
                    if (at < 0) continue;
                    // 计算最终的目录
                    string rest = v.Substring(at + "${natives_directory}".Length);
                    rest = rest.Replace('/', Path.DirectorySeparatorChar).Trim();
                    // Example: "${natives_directory}/x" gives rest "\x" and the directory
                    // natives\x, while "${natives_directory}foo" is skipped because rest does not
                    // start with a separator. An exact "${natives_directory}" gives rest "" and
                    // maps to the natives directory itself.
                    if (rest.Length > 0 && rest[0] != Path.DirectorySeparatorChar) continue;
                    string d;
                    if (rest.Length <= 1) d = nativesDir;
                    else d = Path.Combine(nativesDir, rest.TrimStart(Path.DirectorySeparatorChar));
                    // If more than one -Djava.library.path value matches, the last one wins as
                    // extractDir. Every matching directory, including that one, is also added to
                    // extraDirs.
                    if (v.StartsWith("-Djava.library.path=", StringComparison.Ordinal)) extractDir = d;
                    bool dup = false;
                    for (int k = 0; k < extraDirs.Count; k++)
                    {
                        // Duplicates are compared without regard to case, so the same folder is
                        // only listed once.
                        if (string.Equals(extraDirs[k], d, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    }
                    if (!dup) extraDirs.Add(d);
                }
            }
        }

        /// <summary>
        /// 把目录树里非 META-INF、非 exclude 的文件，按相对路径复制到 destDir
        /// </summary>
        private static void CopyTreeFiltered(string srcDir, string destDir, List<string> excludes)
        {
            string[] files;
            try { files = Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories); }
            catch { return; }
            string srcFull;
            try { srcFull = Path.GetFullPath(srcDir); }
            catch { return; }
            for (int i = 0; i < files.Length; i++)
            {
                string rel = "";
                try
                {
                    // Files are located relative to the fully resolved source folder; a file whose
                    // path does not start with that prefix is skipped.
                    if (!files[i].StartsWith(srcFull, StringComparison.OrdinalIgnoreCase)) continue;
                    // Relative paths are turned into '/' form so the META-INF and exclude checks
                    // below compare in one style.
                    rel = files[i].Substring(srcFull.Length).TrimStart('\\', '/').Replace('\\', '/');
                }
                catch { continue; }
                if (rel.Length == 0) continue;
                // META-INF content is always skipped, whatever the exclude list says.
                if (rel.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsExcluded(rel, excludes)) continue;
                string dest = Path.Combine(destDir, rel.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    string parent = Path.GetDirectoryName(dest);
                    if (parent != null && parent.Length > 0) McUtil.EnsureDir(parent);
                    // Existing files are overwritten, so if two native jars contain the same path,
                    // the one extracted later wins.
                    File.Copy(files[i], dest, true);
                }
                catch (Exception ex)
                {
                    // Warn is given no callback here, so a failed copy produces no message; the
                    // loop goes on with the remaining files.
                    Warn(null, "复制原生库文件失败（" + rel + "）：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// extract.exclude 命中判定：支持完整相对路径（'/' 分隔）和单文件名两种写法
        /// 例：exclude 里写着 "META-INF/" 或 "MANIFEST.MF" 都跳过。
        /// </summary>
        private static bool IsExcluded(string rel, List<string> excludes)
        {
            if (excludes == null || excludes.Count == 0) return false;
            string norm = rel;
            // 比对文件名时尝试再取一份最后一段
            string baseName = norm;
            // Example: for rel "a/b/lib.dll" the baseName is "lib.dll", so an exclude of
            // "lib.dll", "a/b/lib.dll" or "a/" matches it.
            int lastSlash = rel.LastIndexOf('/');
            if (lastSlash >= 0) baseName = rel.Substring(lastSlash + 1);
            for (int i = 0; i < excludes.Count; i++)
            {
                string e = excludes[i];
                if (e == null) continue;
                e = e.Trim().Replace('\\', '/');
                if (e.Length == 0) continue;
                // An exclude ending in '/' is only tested as a path prefix; plain entries are
                // tested as a full path, a file name, or a folder prefix.
                if (e.EndsWith("/"))    // 目录匹配
                {
                    if (rel.StartsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
                    continue;
                }
                if (string.Equals(norm, e, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(baseName, e, StringComparison.OrdinalIgnoreCase)) return true;
                if (rel.StartsWith(e + "/", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// 把 "OfflinePlayer:" + 名字 的 UTF-8 字节算 MD5 后按 UUID v3 格式化（离线玩家 UUID 的标准做法）。
        /// </summary>
        public static string GenerateOfflineUuid(string name)
        {
            // A null or blank name is treated as "Player", the same fallback BuildArgs uses, so it
            // yields the same UUID.
            string n = name == null ? "" : name.Trim();
            if (n.Length == 0) n = "Player";
            byte[] hash;
            using (MD5 md5 = MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + n));
            // Byte 6's high nibble becomes 3, marking a version 3 UUID, and byte 8's two top bits
            // become 10, the RFC 4122 variant.
            hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            // {8}-{4}-{4}-{4}-{12}
            StringBuilder sb = new StringBuilder(36);
            for (int i = 0; i < 16; i++)
            {
                // Dashes go before bytes 4, 6, 8 and 10, which gives 8-4-4-4-12 lowercase hex
                // digits and 36 characters in total.
                if (i == 4 || i == 6 || i == 8 || i == 10) sb.Append('-');
                sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns gameDir\quickPlay\logs\quickPlay.log, or an empty string for an empty game
        /// directory; Start creates the parent folder before launch.
        /// </summary>
        private static string QuickPlayLogPath(string gameDir)
        {
            if (gameDir == null || gameDir.Length == 0) return "";
            try { return Path.Combine(Path.Combine(Path.Combine(gameDir, "quickPlay"), "logs"), "quickPlay.log"); }
            catch { return ""; }
        }

        private static bool IsSafeServerAddress(string s)
        {
            // Only ASCII letters, digits and . - _ : [ ] are accepted, with a length of 1 to 128;
            // bracketed IPv6 forms with a port pass, while spaces, quotes or non-ASCII text fail.
            if (s == null || s.Length == 0 || s.Length > 128) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '_' || c == ':' || c == '[' || c == ']';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>args 里是否已有某参数名（精确匹配，`-cp` 判重用）。</summary>
        private static bool HasArg(List<string> args, string name)
        {
            // The comparison is ordinal and against whole entries, so "-cp" does not match "-cpx"
            // or a value that merely contains it.
            if (args == null || name == null) return false;
            for (int i = 0; i < args.Count; i++)
                if (string.Equals(args[i], name, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Looks at the raw item values before placeholder substitution or rule checks, so a value
        /// listed under any rule counts.
        /// </summary>
        private static bool HasArgValue(List<McArgItem> items, string value)
        {
            if (items == null || value == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                McArgItem item = items[i];
                if (item == null || item.Values == null) continue;
                for (int j = 0; j < item.Values.Count; j++)
                    if (string.Equals(item.Values[j], value, StringComparison.Ordinal))
                        return true;
            }
            return false;
        }

        /// <summary>追加用户 JVM 参数（按空白分词，引号内空格保留）。
        /// 在 -cp/mainClass 之前调用。</summary>
        private static void AddUserJvmArgs(List<string> args, string text)
        {
            if (text == null) return;
            string t = text.Trim();
            if (t.Length == 0) return;
            // Tokens that are empty after quote removal, such as from "", are dropped here.
            List<string> parts = SplitCommandLine(t);
            for (int i = 0; i < parts.Count; i++)
                if (parts[i] != null && parts[i].Length > 0) args.Add(parts[i]);
        }

        /// <summary>简易命令行分词（仅用于 JVM 参数拼装；不处理 \" 等转义）。</summary>
        private static List<string> SplitCommandLine(string s)
        {
            // Example: -Da="x y" -Xss1M splits into -Da=x y and -Xss1M; quote characters toggle
            // grouping and are not kept.
            List<string> list = new List<string>();
            if (s == null) return list;
            StringBuilder cur = new StringBuilder();
            bool inQuote = false;
            bool has = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Setting has on a quote means a bare "" still creates a token, though an empty
                // one.
                if (c == '"') { inQuote = !inQuote; has = true; continue; }
                if (!inQuote && (c == ' ' || c == '\t'))
                {
                    if (has) { list.Add(cur.ToString()); cur.Length = 0; has = false; }
                    continue;
                }
                cur.Append(c);
                has = true;
            }
            if (has) list.Add(cur.ToString());
            return list;
        }

        private static void Warn(Action<string> onLine, string message)
        {
            // Warnings only go to the onLine callback with the launcher prefix; with no callback
            // they are dropped, and nothing is written to the launch log.
            if (onLine == null) return;
            try { onLine("[启动器] " + (message == null ? "" : message)); }
            catch { }
        }

        // ---- 启动日志 ----
        private class LaunchLog
        {
            private readonly object gate = new object();
            private StreamWriter writer;
            private string filePath = "";

            public string FilePath { get { return filePath; } }

            public static LaunchLog Open(McPaths paths, string versionId)
            {
                LaunchLog log = new LaunchLog();
                // When no launcher directory is known, or opening fails, the returned log has no
                // writer and every later WriteLine is a no-op.
                if (paths == null || paths.LauncherDir == null || paths.LauncherDir.Length == 0) return log;
                try
                {
                    string dir = Path.Combine(paths.LauncherDir, "logs");
                    McUtil.EnsureDir(dir);
                    string name = McUtil.SafeName(versionId, 40);
                    if (name.Length == 0) name = "mc";
                    // The name joins the sanitized version id (up to 40 characters, or "mc") with
                    // a second-precision timestamp, so each launch normally gets its own file.
                    string fn = name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                    log.filePath = Path.Combine(dir, fn);
                    // FileShare.Read lets other programs read the log while it is still open, and
                    // AutoFlush writes each line right away.
                    FileStream fs = new FileStream(log.filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    log.writer = new StreamWriter(fs, new UTF8Encoding(false));
                    log.writer.AutoFlush = true;
                }
                catch { log.writer = null; log.filePath = ""; }
                return log;
            }

            public void WriteLine(string line)
            {
                // The first check skips the lock once Close has run; the second, under the lock,
                // handles a Close that happens between the two checks.
                if (writer == null) return;
                lock (gate)
                {
                    if (writer == null) return;
                    try
                    {
                        // Every line is prefixed with the time of day as [HH:mm:ss].
                        writer.Write("[");
                        writer.Write(DateTime.Now.ToString("HH:mm:ss"));
                        writer.Write("] ");
                        writer.WriteLine(line == null ? "" : line);
                    }
                    catch { }
                }
            }

            public void Close()
            {
                // Flush and Close run under the same lock as writes, so a reader thread never
                // writes into a writer that is being closed.
                lock (gate)
                {
                    try { if (writer != null) writer.Flush(); }
                    catch { }
                    try { if (writer != null) writer.Close(); }
                    catch { }
                    writer = null;  // 再有写入直接无操作
                }
            }
        }
    }
}
