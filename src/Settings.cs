/*
 * Holds the launcher's user settings and keeps them in a UTF-8 key=value text file with no BOM.
 * InitPaths must run first: it picks the data directory (the program directory if a probe write
 * works, otherwise a folder under application data or temp) and derives the settings, log and
 * frpc.toml paths from it. Load parses the file leniently into a new instance and decrypts the
 * token and saved password through Creds. Save rewrites the whole file, while UpdateKey and
 * ReadKey touch single lines, and those three share one static lock. Storage failures go to
 * LastError and the log and are not thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>
    /// Each instance is one in-memory snapshot of the settings, with Token and Password kept in
    /// plain text until Save encrypts them.
    /// </summary>
    public class Settings
    {
        public string Qq = "";
        public string Nickname = "";
        /// <summary>
        /// Load and Save both fall back to "user" when this is empty.
        /// </summary>
        public string Role = "user";
        public string Token = "";
        /// <summary>
        /// UTC expiry text in the form SetSession writes; when it is empty, TokenFresh relies only
        /// on the token being present.
        /// </summary>
        public string TokenExp = "";
        /// <summary>
        /// Load treats any value except the exact text "false" as true, so a missing or garbled
        /// line leaves this on.
        /// </summary>
        public bool RememberLogin = true;
        /// <summary>
        /// Load sets this only on the exact text "true", so anything else means off.
        /// </summary>
        public bool AutoConnect = false;
        /// <summary>
        /// Save writes this trimmed, and only when it is not blank.
        /// </summary>
        public string PanelOverride = "";
        // 更新源偏好（""=按界面顺序；"github"=优先走GitHub主源；"server"=优先走自建镜像）
        public string UpdateSource = "";
        // ---- 联机游戏启动 ----
        public string McGameDir = "";
        /// <summary>
        /// Load keeps this on unless the value is exactly "false".
        /// </summary>
        public bool McIsolate = true;
        public string McJavaPath = "";
        /// <summary>
        /// A value of 0 means unset, and Save omits the line unless the value is positive. Load
        /// accepts any integer.
        /// </summary>
        public int McMemoryMb = 0;
        public string McJvmArgs = "";
        /// <summary>
        /// Load keeps any non-empty text, but Save writes back only "mirror" or "official".
        /// </summary>
        public string McDownloadSource = "official"; // official / mirror
        /// <summary>
        /// Load accepts only 1 to 16 and keeps this default otherwise. Save writes whatever value
        /// is held.
        /// </summary>
        public int McConcurrency = 12;
        public string McLastVersion = "";    // 上次成功启动的版本 id
        /// <summary>
        /// Save omits a blank name, so a blank name comes back as "Player" on the next Load.
        /// </summary>
        public string McPlayerName = "Player";
        // 本机累计已消耗流量（字节），跨重启持久化。
        public long TrafficInBytes = 0;
        /// <summary>
        /// Stored as plain numbers. Save writes a negative value as 0, and Load ignores one.
        /// </summary>
        public long TrafficOutBytes = 0;
        // Token 解不开时置位，主窗口据此提示重新登录
        public bool TokenDecryptFailed = false;
        // 自动登录：记住「QQ + 密码」。
        public bool AutoLogin = false;
        /// <summary>
        /// The encrypted form is written only while AutoLogin is also on.
        /// </summary>
        public string Password = "";         // 落盘前加密（与 Token 同法）
        // 密码解不开时置位：主窗口提示「密码失效，请重新输入」。
        public bool PasswordDecryptFailed = false;

        // 程序所在目录
        public static string BaseDir = "";
        // settings / 日志 / frpc.toml 实际存放目录。
        // 先探测 BaseDir 可写；不可写就换到 %APPDATA% 下的子目录（取不到则用临时目录）。
        public static string DataDir = "";
        /// <summary>
        /// Set by InitPaths from the result of a real test write into BaseDir.
        /// </summary>
        public static bool ProgramDirWritable = true;
        public static string SettingsPath = "";
        public static string LogPath = "";
        public static string TomlPath = "";
        public static string FrpcExePath = "";

        // 最近一次本地存储失败的原因（读不出/写不进），同时落进日志。
        public static string LastError = "";
        // 串行化设置文件的读写，避免多线程同时落盘互相覆盖。
        private static readonly object IoLock = new object();

        /// <summary>
        /// Sets LastError first and then appends a timestamped line to the log, but only if LogPath
        /// is already known. Any error while logging is swallowed, so Warn never throws out of the
        /// catch blocks that call it.
        /// </summary>
        private static void Warn(string what, Exception ex)
        {
            LastError = what + "：" + ex.Message;
            try
            {
                if (!string.IsNullOrEmpty(LogPath))
                    File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + LastError + "\r\n", new UTF8Encoding(false));
            }
            catch { /* 日志里还写不了就真没办法了，别再抛 */ }
        }

        // 兜底：路径还没初始化就先初始化。
        public static void InitPathsIfNeeded()
        {
            // An empty DataDir serves as the marker that InitPaths has not run yet.
            if (string.IsNullOrEmpty(DataDir)) InitPaths();
        }

        /// <summary>
        /// Recomputes every path on each call. frpc.exe is always expected next to the program,
        /// even when the data files move elsewhere.
        /// </summary>
        public static void InitPaths()
        {
            BaseDir = AppDomain.CurrentDomain.BaseDirectory;
            FrpcExePath = Path.Combine(BaseDir, "frpc.exe");
            ProgramDirWritable = ProbeWritable(BaseDir);
            if (ProgramDirWritable)
            {
                DataDir = BaseDir;
            }
            else
            {
                string ad = "";
                try { ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
                catch { /* 取不到就退到系统临时目录，至少比写进只读目录强 */ }
                // The temp folder is used when GetFolderPath threw or returned nothing.
                if (ad.Length == 0) ad = Path.GetTempPath();
                DataDir = Path.Combine(ad, "zalmeza");
                // A failure here is only reported. On a first call LogPath is still empty, so Warn
                // can only fill LastError.
                try { Directory.CreateDirectory(DataDir); }
                catch (Exception ex) { Warn("数据目录建不了（设置和日志可能都存不下）", ex); }
            }
            SettingsPath = Path.Combine(DataDir, "启动器设置.txt");
            LogPath = Path.Combine(DataDir, "启动器日志.txt");
            TomlPath = Path.Combine(DataDir, "frpc.toml");
        }

        // 真写一个临时文件试试是否可写。
        private static bool ProbeWritable(string dir)
        {
            try
            {
                // Only an actual write proves permission. If the write or the delete throws, for
                // example with access denied, the directory counts as not writable.
                string probe = Path.Combine(dir, ".mcroom-write-test.tmp");
                File.WriteAllText(probe, "x", new UTF8Encoding(false));
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns all defaults when the file is missing; while SettingsPath is still empty,
        /// File.Exists is false, so defaults are returned too. Fields are filled line by line, so
        /// an exception part-way keeps the values already read.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(SettingsPath)) return s;
                string[] lines = File.ReadAllLines(SettingsPath, Encoding.UTF8);
                // The encrypted values are kept until every line is read, so the decrypt step runs
                // after tokenexp is known whatever the line order. A failed token can therefore
                // clear an expiry that appears later in the file.
                string encToken = "";
                string encPass = "";
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    if (ln == null) continue;
                    int eq = ln.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty.
                    if (eq <= 0) continue;
                    // Keys are lowercased, so "QQ=1" matches. The value keeps everything after the
                    // first '=', so "mcjvmargs=-Dx=1" yields "-Dx=1".
                    string k = ln.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = ln.Substring(eq + 1).Trim();
                    // Unknown keys are ignored. When a key repeats, the last line wins.
                    switch (k)
                    {
                        case "qq": s.Qq = v; break;
                        case "token": encToken = v; break;
                        case "tokenexp": s.TokenExp = v; break;
                        case "nickname": s.Nickname = v; break;
                        case "role": s.Role = (v.Length > 0 ? v : "user"); break;
                        case "rememberlogin": s.RememberLogin = (v != "false"); break;
                        case "autoconnect": s.AutoConnect = (v == "true"); break;
                        case "autologin": s.AutoLogin = (v == "true"); break;
                        case "autopassword": encPass = v; break;
                        case "panel": s.PanelOverride = v; break;
                        // Any value other than github or server becomes empty.
                        case "updatesource": s.UpdateSource = NormalizeSource(v); break;
                        // ---- 联机游戏启动 ----
                        case "mcdir": s.McGameDir = v; break;
                        case "mcisolate": s.McIsolate = (v != "false"); break;
                        case "mcjava": s.McJavaPath = v; break;
                        // A non-numeric value is skipped and the default 0 is kept.
                        case "mcmem": { int n; if (int.TryParse(v, out n)) s.McMemoryMb = n; } break;
                        case "mcjvmargs": s.McJvmArgs = v; break;
                        case "mcsource": s.McDownloadSource = (v.Length > 0 ? v : "official"); break;
                        // 取值 1..16；坏值忽略，保留默认。
                        case "mcconcurrency": { int n; if (int.TryParse(v, out n) && n >= 1 && n <= 16) s.McConcurrency = n; } break;
                        case "mclastversion": s.McLastVersion = v; break;
                        case "mcname": s.McPlayerName = v; break;
                        // 坏值/负值忽略，保留默认。
                        case "trafficin":  { long n; if (long.TryParse(v, out n) && n >= 0) s.TrafficInBytes  = n; } break;
                        case "trafficout": { long n; if (long.TryParse(v, out n) && n >= 0) s.TrafficOutBytes = n; } break;
                    }
                }
                if (encToken.Length > 0)
                {
                    // An empty result from Creds.Unprotect counts as a failed decrypt.
                    s.Token = Creds.Unprotect(encToken);
                    if (s.Token.Length == 0)
                    {
                        // 解不开 → 保持未登录，并记下失败以便提示「请重新登录」。
                        s.TokenDecryptFailed = true;
                        // The expiry is cleared so it does not outlive the token that could not be
                        // read.
                        s.TokenExp = "";
                    }
                }
                if (encPass.Length > 0)
                {
                    s.Password = Creds.UnprotectPassword(encPass);
                    if (s.Password.Length == 0)
                    {
                        s.PasswordDecryptFailed = true;
                        // AutoLogin is turned off as well, so the next Save writes autologin=false
                        // and no autopassword.
                        s.AutoLogin = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // 文件读不出来/解析失败：记一笔，返回已读到的部分
                Warn("设置文件读不出来（登录状态会当没登录）", ex);
            }
            return s;
        }

        // 整份重写设置文件：Token 加密后落盘，没有 Token 就不写 token/tokenexp 的值。
        // 用 UTF8Encoding(false)，不写 BOM。
        public void Save()
        {
            // ReadKey, called below, takes this same lock again. Monitor locks are re-entrant on
            // the same thread, so this does not deadlock.
            lock (IoLock)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.Append("qq=").Append(Qq == null ? "" : Qq.Trim()).Append("\r\n");
                    // The token is written only in encrypted form. With no token, tokenexp is
                    // written empty too, so an expiry never stays on disk without its token.
                    sb.Append("token=").Append((Token != null && Token.Length > 0) ? Creds.Protect(Token) : "").Append("\r\n");
                    sb.Append("tokenexp=").Append((Token != null && Token.Length > 0) ? (TokenExp == null ? "" : TokenExp) : "").Append("\r\n");
                    sb.Append("nickname=").Append(Nickname == null ? "" : Nickname.Trim()).Append("\r\n");
                    sb.Append("role=").Append((Role != null && Role.Length > 0) ? Role : "user").Append("\r\n");
                    sb.Append("rememberlogin=").Append(RememberLogin ? "true" : "false").Append("\r\n");
                    sb.Append("autoconnect=").Append(AutoConnect ? "true" : "false").Append("\r\n");
                    // 自动登录：开着 + 密码在 → 才落加密后的 autopassword。
                    bool autoRow = AutoLogin && Password != null && Password.Length > 0;
                    sb.Append("autologin=").Append(AutoLogin ? "true" : "false").Append("\r\n");
                    sb.Append("autopassword=").Append(autoRow ? Creds.ProtectPassword(Password) : "").Append("\r\n");
                    if (!string.IsNullOrWhiteSpace(PanelOverride)) sb.Append("panel=").Append(PanelOverride.Trim()).Append("\r\n");
                    // UpdateService writes these two with UpdateKey: kept as the file holds them.
                    string src = ReadKey(AppInfo.UpdateSourcePrefName);
                    // These reads must happen before WriteAllText replaces the file, or the
                    // preserved values would be lost.
                    string srcVer = ReadKey(AppInfo.UpdateSourceVerPrefName);
                    if (src.Length > 0) sb.Append(AppInfo.UpdateSourcePrefName).Append("=").Append(src).Append("\r\n");
                    if (srcVer.Length > 0) sb.Append(AppInfo.UpdateSourceVerPrefName).Append("=").Append(srcVer).Append("\r\n");
                    // ---- 联机游戏启动 ----
                    // McGameDir / McJavaPath / McJvmArgs / McLastVersion / McPlayerName：空则省略
                    // McMemoryMb：0 则省略
                    // 其余（McIsolate / McDownloadSource / McConcurrency）：总是写
                    if (!string.IsNullOrWhiteSpace(McGameDir)) sb.Append("mcdir=").Append(McGameDir.Trim()).Append("\r\n");
                    sb.Append("mcisolate=").Append(McIsolate ? "true" : "false").Append("\r\n");
                    if (!string.IsNullOrWhiteSpace(McJavaPath)) sb.Append("mcjava=").Append(McJavaPath.Trim()).Append("\r\n");
                    if (McMemoryMb > 0) sb.Append("mcmem=").Append(McMemoryMb).Append("\r\n");
                    if (!string.IsNullOrWhiteSpace(McJvmArgs)) sb.Append("mcjvmargs=").Append(McJvmArgs.Trim()).Append("\r\n");
                    // 只有 mirror 保留，其余一律写 official → 存盘永远是合法值
                    sb.Append("mcsource=").Append(McDownloadSource == "mirror" ? "mirror" : "official").Append("\r\n");
                    // Written as held, with no range check. Load drops values outside 1 to 16.
                    sb.Append("mcconcurrency=").Append(McConcurrency).Append("\r\n");
                    if (!string.IsNullOrWhiteSpace(McLastVersion)) sb.Append("mclastversion=").Append(McLastVersion.Trim()).Append("\r\n");
                    if (!string.IsNullOrWhiteSpace(McPlayerName)) sb.Append("mcname=").Append(McPlayerName.Trim()).Append("\r\n");
                    // 累计流量明文落盘（<0 归 0 兜底）。
                    sb.Append("trafficin=").Append(TrafficInBytes  < 0 ? 0 : TrafficInBytes).Append("\r\n");
                    sb.Append("trafficout=").Append(TrafficOutBytes < 0 ? 0 : TrafficOutBytes).Append("\r\n");
                    // The file is replaced in one write. Any other line from the old file, such as
                    // an unknown key, is not carried over.
                    File.WriteAllText(SettingsPath, sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    // The caller is not told of the failure. Only LastError and the log show it.
                    Warn("设置写不进去（下次打开不会记住登录）", ex);
                }
            }
        }

        // 就地更新 settings 中「一行」而不重写整份，其它行保持不变。
        // 行格式与 Save() 一致：`key=value`，key 不区分大小写，value 可空。
        public static void UpdateKey(string key, string value)
        {
            // A null or blank key is ignored. The key is trimmed, and that trimmed form is both
            // matched and written.
            if (key == null || key.Trim().Length == 0) return;
            key = key.Trim();
            lock (IoLock)
            {
                try
                {
                    // Nothing is written before InitPaths has set the path.
                    if (string.IsNullOrEmpty(SettingsPath)) return;
                    var lines = new System.Collections.Generic.List<string>();
                    if (File.Exists(SettingsPath))
                    {
                        // If the file cannot be read, the error goes to the catch below and the
                        // file is left as it is, so the other keys are not lost.
                        lines.AddRange(File.ReadAllLines(SettingsPath, Encoding.UTF8));
                    }
                    // The value is written as given, not trimmed or encrypted. A null value writes
                    // "key=".
                    string newLine = key + "=" + (value == null ? "" : value);
                    bool found = false;
                    // Only the first matching line is replaced, and since matching ignores case,
                    // its key text takes the casing passed in.
                    for (int i = 0; i < lines.Count; i++)
                    {
                        string ln = lines[i];
                        if (ln == null) continue;
                        int eq = ln.IndexOf('=');
                        if (eq <= 0) continue;
                        if (string.Equals(ln.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = newLine;   // 只改这一行
                            found = true;
                            break;
                        }
                    }
                    // The line is appended when no match exists, and a missing file is created
                    // holding only this line.
                    if (!found) lines.Add(newLine);
                    // Lines are joined again with CRLF plus a trailing CRLF, so blank and unparsed
                    // lines stay in place.
                    File.WriteAllText(SettingsPath, string.Join("\r\n", lines.ToArray()) + "\r\n", new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    Warn("设置里写 " + key + " 失败（只影响下次优先用哪个下载源）", ex);
                }
            }
        }

        // 从 settings 里读单个原始值（key 不区分大小写）；没有或读失败返回空。
        public static string ReadKey(string key)
        {
            // Returns the trimmed value of the first matching line. A missing key, a blank key, an
            // uninitialized path and a read error all return "".
            if (key == null || key.Trim().Length == 0) return "";
            key = key.Trim();
            try
            {
                // Holding the lock keeps this read from overlapping a rewrite by Save or
                // UpdateKey.
                lock (IoLock)
                {
                    if (string.IsNullOrEmpty(SettingsPath)) return "";
                    if (!File.Exists(SettingsPath)) return "";
                    string[] lines = File.ReadAllLines(SettingsPath, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string ln = lines[i];
                        if (ln == null) continue;
                        int eq = ln.IndexOf('=');
                        if (eq <= 0) continue;
                        if (string.Equals(ln.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                            return ln.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return "";
        }

        // 把 updatesource 值规范化为「github / server / 空」（空 = 按界面顺序，不写优先）。
        // 宽容：大小写不敏感；非上述两值一律归空（保守）。
        public static string NormalizeSource(string v)
        {
            if (v == null) return "";
            // For example, " GitHub " becomes "github" and "mirror" becomes "".
            string t = v.Trim().ToLowerInvariant();
            if (t == "github" || t == "server") return t;
            return "";
        }

        public bool HasToken() { return Token != null && Token.Length > 0; }
        // 有 Token 且本地记的到期时间未过才算新鲜
        public bool TokenFresh()
        {
            if (!HasToken()) return false;
            string exp = (TokenExp == null ? "" : TokenExp.Trim());
            if (exp.Length == 0) return true;   // 没记到期就只信「有没有」
            DateTime d;
            // The expiry is parsed as UTC in the invariant culture. Text that cannot be parsed is
            // treated as fresh.
            if (!DateTime.TryParse(exp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return true;
            // This allows a 5-second grace: an expiry of 12:00:00Z still counts as fresh until the
            // UTC clock passes 12:00:05.
            return d > DateTime.UtcNow.AddSeconds(-5);
        }
        public void SetSession(string token, int ttlSec)
        {
            Token = (token == null ? "" : token);
            // For example, a ttlSec of 3600 at 10:00:00Z stores "…T11:00:00Z". A zero or negative
            // ttl gives an expiry that has already passed.
            TokenExp = DateTime.UtcNow.AddSeconds(ttlSec).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// After this call, Save writes empty token and tokenexp values.
        /// </summary>
        public void ClearSession() { Token = ""; TokenExp = ""; }

        // 与 HasToken 同形 —— 「记了密码 + 开着自动登录」两前提齐了，静默自动登录才成立。
        public bool HasAutoPassword() { return AutoLogin && Qq != null && Qq.Length > 0 && Password != null && Password.Length > 0; }
        // 记下密码并按是否有密码开关自动登录，同时清掉解密失败标记。
        public void SetAutoPassword(string pw)
        {
            Password = (pw == null ? "" : pw);
            // An empty password turns auto-login off rather than saving an empty secret.
            AutoLogin = Password.Length > 0;
            PasswordDecryptFailed = false;
        }
        // 取消自动登录时清空密码/开关。
        public void ClearAutoPassword() { Password = ""; AutoLogin = false; PasswordDecryptFailed = false; }
    }
}
