using System;
using System.Globalization;
using System.Net;
using System.Security.Principal;

namespace McRoomLauncher
{
    // Version, default update source, fixed strings, API paths, timeouts, UA.
    public static class AppInfo
    {
        // Default update source / panel base URL (no trailing slash).
        public const string PanelBase = "http://203.0.113.10";
        // GitHub public repository "<owner>/<repo>" used by the GitHub update channel.
        public const string GitHubRepo = "welvarix/mcroom-launcher";

        // Version (dot notation).
        public const string Version = "3.8.4";

        // Readable / window / tray title.
        public const string AppName = "MC 联机启动器";
        public const string AppTitle = "MC 联机启动器 · zalmeza";

        // Single-instance Mutex/event names.
        public const string MutexName = "McRoomLauncher-DordeTo";
        public const string ShowEventName = "McRoomLauncher-DordeTo.Show";

        // File / path names.
        public const string SettingsFileName = "启动器设置.txt";
        public const string LogFileName = "启动器日志.txt";
        public const string TomlFileName = "frpc.toml";
        public const string FrpcExeName = "frpc.exe";
        public const string AppDataFolder = "zalmeza";

        // Server API paths.
        public const string AuthCodePath = "/api/auth/code";
        public const string AuthLoginPath = "/api/auth/login";
        public const string AuthMePath = "/api/auth/me";
        public const string AuthLogoutPath = "/api/auth/logout";
        public const string AuthPasswordPath = "/api/auth/password";
        public const string AuthPasswordSetPath = "/api/auth/password/set";
        public const string AuthPasswordResetPath = "/api/auth/password/reset";
        public const string RoomsMinePath = "/api/rooms/mine";
        public const string RoomsConnPath = "/api/rooms/conn";
        public const string RoomsListPath = "/api/rooms/list";
        public const string RoomsQuotaPath = "/api/rooms/quota";
        public const string RoomsJoinPath = "/api/rooms/join";
        public const string RoomsOpenPath = "/api/rooms/open";
        public const string RoomsClosePath = "/api/rooms/close";

        // Update manifest and download paths on the panel.
        public const string UpdateManifestPath = "/dl/latest.json";
        public const string UpdateBasePath = "/dl/";

        // Updater bootstrap directory and file names.
        public const string UpdateBootstrapDirPrefix = "mcroom-updater-";
        public const string UpdateBootstrapMarkName = "bootstrap.txt";
        public const string UpdateBootstrapExeName = "mcroom-updater.exe";
        public const string UpdateBootstrapReportName = "apply-result.txt";
        public const string UpdateBootstrapLogName = LogFileName; // 启动器日志.txt
        // Minimum age (minutes) of a leftover bootstrap directory before it is swept.
        public const int UpdateBootstrapSweepAgeMinutes = 60;

        // Update-check timeout against the panel (milliseconds).
        public const int UpdateCheckTimeoutMs = 5000;

        public const string UpdateWorkDirPrefix = "mcroom-update-";
        public const string UpdateWorkSetupPrefix = "mcroom-setup-";
        public const string UpdateWorkSetupSuffix = ".exe";
        public const string UpdateWorkPortablePrefix = "mcroom-portable-";
        public const string UpdateWorkPortableSuffix = ".zip";
        public const string UpdateWorkPayloadDirName = "payload";

        // GitHub update channel: manifest of the latest release.
        public const string UpdateManifestGithubUrlTemplate = "https://github.com/{0}/releases/latest/download/latest.json";
        public const int UpdateGithubManifestTimeoutMs = 8000;   // GitHub manifest wait (the server's is 5s)
        // Assets on GitHub Releases are served through
        //   https://github.com/<owner>/<repo>/releases/download/<tag>/<file>.
        public const string UpdateGithubPathPrefix = "/releases/download/";

        // Settings keys for the remembered update source and the version it advertised.
        public const string UpdateSourcePrefName = "updatesource";
        public const string UpdateSourceVerPrefName = "updatesourcever";
        // First version whose remembered update source can be trusted.
        public const string FirstFixedSourceVersion = "2.5.1";

        // True when the remembered source version is missing, unparsable or older
        // than FirstFixedSourceVersion.
        public static bool IsSourceMemorySuspect(string marker)
        {
            try {
                // A missing or blank marker counts as suspect.
                if (marker == null || marker.Trim().Length == 0) return true;
                // System.Version needs two to four numeric parts, and anything else throws, which
                // also returns true. "2.5" compares below "2.5.1" because its missing build part
                // counts as lower.
                var mv = new System.Version(marker.Trim());
                var ffv = new System.Version(FirstFixedSourceVersion);
                return mv < ffv;
            } catch { return true; }
        }

        // Numeric SecurityProtocolType values for TLS 1.2 and TLS 1.3.
        public const int Tls12Value = 3072;
        public const int Tls13Value = 12288;

        // Forces the process-wide SecurityProtocol to Tls12 and adds Tls13 where the
        // runtime accepts it. Runs once; the outcome is kept in TlsSummary.
        public static void EnableModernTls()
        {
            // The flag is set before any work is done, so a failed attempt is never retried in
            // this process.
            if (_tlsDone) return;
            _tlsDone = true;
            try {
                // Assigning replaces the whole protocol set, which drops older protocols such as
                // Ssl3 and Tls.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                string chan = "";
                // The runtime may not accept the raw value 12288 and can throw. In that case
                // SecurityProtocol stays at Tls12 alone and the reason is recorded in the summary.
                try { System.Net.ServicePointManager.SecurityProtocol |= (System.Net.SecurityProtocolType)Tls13Value; chan = " + Tls13"; }
                catch (Exception exTls) { chan = "（Tls13 追加不上，忽略：" + exTls.Message + "）"; }
                TlsSummary = "TLS 已显式抬到 Tls12" + chan
                    + "（SecurityProtocol=" + (int)System.Net.ServicePointManager.SecurityProtocol
                    + "，.NET 4.0 语义的默认 240=Ssl3|Tls 不许回落）";
            } catch (Exception ex) {
                TlsSummary = "TLS 设置失败（继续跑，连不上会报错）：" + ex.Message;
            }
        }

        private static bool _tlsDone = false;
        public static string TlsSummary = "（还没设置）";

        // Settings key and bounds for the update timeout override (milliseconds).
        public const string UpdateTimeoutPrefName = "updatetimeoutms";
        public const int UpdateTimeoutMinMs = 1000;
        public const int UpdateTimeoutMaxMs = 120000;

        // Reads the update timeout override from the settings file, clamped to
        // UpdateTimeoutMinMs..UpdateTimeoutMaxMs; 0 when absent or invalid.
        public static int TimeoutOverrideMs()
        {
            try {
                string raw = Settings.ReadKey(UpdateTimeoutPrefName);
                if (raw == null || raw.Trim().Length == 0) return 0;
                int v;
                // Parsed with the invariant culture. Out-of-range values are clamped rather than
                // rejected: "500" gives 1000 and "999999" gives 120000.
                if (!int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v)) return 0;
                if (v < UpdateTimeoutMinMs) v = UpdateTimeoutMinMs;
                if (v > UpdateTimeoutMaxMs) v = UpdateTimeoutMaxMs;
                return v;
            } catch { return 0; }
        }

        // Effective timeout: the override when set, otherwise the given default.
        public static int EffTimeoutMs(int defaultMs)
        {
            int guaranteeMs = TimeoutOverrideMs();
            // When an override is set, it replaces every default, whatever the channel or step.
            return guaranteeMs > 0 ? guaranteeMs : defaultMs;
        }

        // Human-readable line describing the update timeouts in effect.
        public static string TimeoutSummary()
        {
            int raw = TimeoutOverrideMs();
            string bounds;
            // These literal numbers only describe the defaults. They do not feed any timeout, so
            // they must be edited by hand whenever the defaults change.
            if (raw <= 0)
                bounds = "更新超时：清单 GitHub " + UpdateGithubManifestTimeoutMs
                    + " ms / 服务器 " + UpdateCheckTimeoutMs
                    + " ms，下载 GitHub 20000 ms / 服务器 30000 ms";
            else
                bounds = "更新超时：全部 " + raw + " ms（设置文件里的 updatetimeoutms=" + raw + "）";
            return bounds
                + "（要真机压快速落兜底，可在设置文件写 updatetimeoutms="
                + UpdateTimeoutMinMs + "~" + UpdateTimeoutMaxMs + "，范围外会被夹住）";
        }

        // Panel base URL: the override when given, otherwise PanelBase; empty when
        // PanelBase is blank or still an unfilled "{{...}}" placeholder.
        public static string ResolvePanelBase(string overridePanel)
        {
            if (overridePanel != null && overridePanel.Trim().Length > 0) return TrimEndSlash(overridePanel.Trim());
            string panel = PanelBase.Trim();
            if (panel.Length == 0) return "";
            // A value still holding "{{" counts as unconfigured and yields an empty result.
            if (panel.IndexOf("{{", StringComparison.Ordinal) >= 0) return "";
            return TrimEndSlash(panel);
        }

        private static string TrimEndSlash(string s)
        {
            if (s == null) return "";
            while (s.Length > 0 && s[s.Length - 1] == '/') s = s.Substring(0, s.Length - 1);
            return s;
        }

        // "<owner>/<repo>" when GitHubRepo is well formed (letters, digits, '-', '_', '.'),
        // otherwise empty.
        public static string ResolveGitHubRepo()
        {
            string repo = GitHubRepo.Trim();
            if (repo.Length == 0) return "";
            if (repo.IndexOf("{{", StringComparison.Ordinal) >= 0) return "";
            string[] parts = repo.Split('/');
            // Exactly one '/' is required: "a/b/c" and "ab" both give an empty string.
            if (parts.Length != 2) return "";
            for (int p = 0; p < 2; p++)
            {
                if (parts[p].Length == 0) return "";
                for (int i = 0; i < parts[p].Length; i++)
                {
                    char ch = parts[p][i];
                    bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                        || ch == '-' || ch == '_' || ch == '.';
                    if (!ok) return "";
                }
            }
            return parts[0] + "/" + parts[1];
        }

        public static string UpdateGithubManifestUrl()
        {
            string repo = ResolveGitHubRepo();
            if (repo.Length == 0) return "";
            // Callers must treat an empty return as "GitHub channel unavailable".
            return "https://github.com/" + repo + "/releases/latest/download/latest.json";
        }

        public static string UpdateGithubAssetUrl(string tag, string fileName)
        {
            string repo = ResolveGitHubRepo();
            if (repo.Length == 0) return "";
            // The tag and file name are inserted exactly as given, with no escaping, so they must
            // already be safe to use in a URL.
            return "https://github.com/" + repo + UpdateGithubPathPrefix + tag + "/" + fileName;
        }

        /// <summary>
        /// Built once from Version, so it changes whenever the version constant changes.
        /// </summary>
        public static readonly string UserAgent = "mc-room-launcher/" + Version;

        // Hosts allowed for GitHub update downloads (github.com redirects release
        // assets to githubusercontent.com).
        public static readonly string[] UpdateGithubHosts = new string[] { "github.com", "objects.githubusercontent.com", "release-assets.githubusercontent.com" };
    }
}
