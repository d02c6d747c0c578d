/*
 * Wraps the launcher's HTTP traffic with the portal. Each public API call builds a small JSON body
 * or query path and goes through Get or PostJson into Send. Send prefixes the shared static Base,
 * attaches an optional Bearer token, and folds both success and HTTP error responses into one
 * PortalReply. Base must be set first, because Send refuses to run while Configured is false.
 * Update downloads and URL fetches take a separate path: ResolveUpdateUrl checks the address
 * against the portal /dl/ area or allowed GitHub release paths, and the request then goes out
 * without a token. TcpReachable is an independent probe that only attempts a TCP connect.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>
    /// Result of one request. NetworkFail means no HTTP status was obtained, for example a refused
    /// address, a connection error or an unreadable error response, so Status is only meaningful
    /// while NetworkFail is false.
    /// </summary>
    public class PortalReply
    {
        /// <summary>
        /// Cancelled is set only by DownloadResolved, when the cancel callback returned true. A
        /// cancelled download carries no Error text.
        /// </summary>
        public bool NetworkFail, Cancelled;
        public int Status;
        /// <summary>
        /// Send fills Code and RetryAfterSec from the body's code and retryAfterSec fields.
        /// RetryAfterSec stays 0 when that field is absent or the reply was a success.
        /// </summary>
        public string Body = "", Error = "", Code = "";
        public int RetryAfterSec;
        /// <summary>
        /// Ok needs a response that arrived with a 2xx status. Send also fills Error when the body
        /// lacks "ok": true where the call requires it, so a caller should check Error as well.
        /// </summary>
        public bool Ok { get { return !NetworkFail && Status >= 200 && Status < 300; } }
        /// <summary>
        /// These status helpers all require NetworkFail to be false, so a failed connection never
        /// counts as a 401, 403 or 429.
        /// </summary>
        public bool Is401 { get { return !NetworkFail && Status == 401; } }
        public bool Is403 { get { return !NetworkFail && Status == 403; } }
        public bool Is429 { get { return !NetworkFail && Status == 429; } }
    }

    public static class PortalClient
    {
        // 超时约定
        public const int AuthTimeoutMs = 20000;   // 登录/验证码相关调用
        /// <summary>
        /// Values are in milliseconds. Send applies the chosen one to both Timeout and
        /// ReadWriteTimeout, so the limit holds for the header wait and again for each body read,
        /// not for the call as a whole.
        /// </summary>
        public const int ApiTimeoutMs = 8000;     // 普通调用慢了就是坏了
        public const int ResTimeoutMs = 12000;    // 资源文件比普通接口大一点

        // 最新发行版清单的 GitHub 地址：用户改过更新源时跟着改，否则用 AppInfo 里的默认地址
        public static string GithubManifestUrl()
        {
            // A null or whitespace-only override falls back to the AppInfo default. Otherwise
            // trailing slashes are stripped so that an override ending in '/' still yields a
            // single slash. The built path contains /releases/ and /download/ under the override,
            // which is the shape UnderOverrideBase accepts.
            string o = GitHubBaseOverride == null ? "" : GitHubBaseOverride.Trim();
            if (o.Length > 0)
                return o.TrimEnd('/') + "/releases/latest/download/latest.json";   // 用户改过更新源（测试用）：清单跟下载一起跟着改
            return AppInfo.UpdateGithubManifestUrl();
        }

        /// <summary>
        /// Send joins Base to each path by plain concatenation. A Base ending in '/' plus
        /// /api/auth/me therefore yields a double slash.
        /// </summary>
        public static string Base = "";
        /// <summary>
        /// ResolveUpdateUrl also reads this value. A non-blank override lets absolute URLs with the
        /// same scheme, host and port pass when UnderOverrideBase accepts their path, without the
        /// https or GitHub host checks.
        /// </summary>
        public static string GitHubBaseOverride = "";   // 用户在配置里改过的 GitHub 地址
        public static bool Configured { get { return Base != null && Base.Length > 0; } }

        // ---------- 对外接口 ----------
        public static PortalReply AuthCode(string qq)
        {
            return PostJson("/api/auth/code", "{\"qq\":\"" + JsonEscape(qq) + "\"}", "", AuthTimeoutMs);
        }

        public static PortalReply AuthLogin(string qq, string code)
        {
            // The QQ number and code travel in one JSON body. JsonEscape handles both values, so a
            // quote in either cannot break the object.
            string body = "{\"qq\":\"" + JsonEscape(qq) + "\",\"code\":\"" + JsonEscape(code) + "\"}";
            return PostJson("/api/auth/login", body, "", AuthTimeoutMs);
        }

        public static PortalReply AuthMe(string token)
        {
            return Get("/api/auth/me", token, ApiTimeoutMs);
        }

        // 密码登录（QQ + 密码）
        public static PortalReply AuthPassword(string qq, string password)
        {
            string body = "{\"qq\":\"" + JsonEscape(qq) + "\",\"password\":\"" + JsonEscape(password) + "\"}";
            return PostJson("/api/auth/password", body, "", AuthTimeoutMs);
        }

        // 设置 / 改密码（需 token）。oldPassword 可传 null 或空 = 首次设置密码
        public static PortalReply AuthPasswordSet(string password, string oldPassword, string token)
        {
            // The oldPassword member and its trailing comma are written before password, so the
            // object stays valid either way. With both values it reads
            // {"oldPassword":"a","password":"b"}; without an old password it is just
            // {"password":"b"}.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            if (oldPassword != null && oldPassword.Length > 0)
                sb.Append("\"oldPassword\":\"").Append(JsonEscape(oldPassword)).Append("\",");
            sb.Append("\"password\":\"").Append(JsonEscape(password)).Append("\"}");
            return PostJson("/api/auth/password/set", sb.ToString(), token, AuthTimeoutMs);
        }

        // 用验证码重置密码（忘记密码）
        public static PortalReply AuthPasswordReset(string qq, string code, string password)
        {
            string body = "{\"qq\":\"" + JsonEscape(qq) + "\",\"code\":\"" + JsonEscape(code) + "\",\"password\":\"" + JsonEscape(password) + "\"}";
            return PostJson("/api/auth/password/reset", body, "", AuthTimeoutMs);
        }

        public static PortalReply AuthLogout(string token)
        {
            // Sends an empty JSON object because PostJson always writes a body. The token goes
            // only in the Authorization header.
            return PostJson("/api/auth/logout", "{}", token, ApiTimeoutMs);
        }

        public static PortalReply RoomsMine(string token)
        {
            return Get("/api/rooms/mine", token, ApiTimeoutMs);
        }

        // 加入房间走 HTTP：/api/rooms/join?code=XXXXXX。
        //   不带 token，只凭房间码本身。
        public static PortalReply RoomsJoin(string roomCode)
        {
            // The code is trimmed and percent-encoded, so a pasted ' AB12CD ' becomes code=AB12CD.
            // A null code sends an empty value instead of failing locally. No Authorization header
            // is added.
            string path = "/api/rooms/join?code=" + Uri.EscapeDataString((roomCode == null) ? "" : roomCode.Trim());
            return Get(path, "", ApiTimeoutMs);
        }

        public static PortalReply RoomsConn(string roomCode, string token)
        {
            // Unlike RoomsJoin, the code is not trimmed here; it is only null-guarded and
            // percent-encoded. The token is attached.
            string path = "/api/rooms/conn?code=" + Uri.EscapeDataString((roomCode == null) ? "" : roomCode);
            return Get(path, token, ApiTimeoutMs);
        }

        // 房间列表
        public static PortalReply RoomsList(string token)
        {
            return Get("/api/rooms/list", token, ApiTimeoutMs);
        }

        // 查看隧道池用量和本人开房限额
        public static PortalReply RoomsQuota(string token)
        {
            return Get("/api/rooms/quota", token, ApiTimeoutMs);
        }

        // 服主开房：name 可以不传
        public static PortalReply RoomsOpen(string name, int hours, string token)
        {
            // A null or blank name omits the member entirely, and hours is written as a bare
            // number. Name ' Survival ' with 3 hours gives {"name":"Survival","hours":3}; no name
            // gives {"hours":3}.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            if (name != null && name.Trim().Length > 0)
                sb.Append("\"name\":\"").Append(JsonEscape(name.Trim())).Append("\",");
            sb.Append("\"hours\":").Append(hours);
            sb.Append("}");
            return PostJson("/api/rooms/open", sb.ToString(), token, AuthTimeoutMs == 0 ? ApiTimeoutMs : ApiTimeoutMs);
        }

        public static PortalReply RoomsClose(string roomCode, string token)
        {
            // A null room code is sent as an empty string inside the JSON body.
            string body = "{\"code\":\"" + JsonEscape((roomCode == null) ? "" : roomCode) + "\"}";
            return PostJson("/api/rooms/close", body, token, ApiTimeoutMs);
        }

        // 门户的资料仓库，使用资源超时
        public static PortalReply ResGet(string pathAndQuery)
        {
            // Goes through Send with requireOk true, so a 2xx body without "ok": true still gets
            // Error filled.
            return Send("GET", pathAndQuery, null, "", ResTimeoutMs, true);
        }

        // 取最新发行版清单：走门户 /dl/latest.json，不带 token。
        public static PortalReply GetUpdateManifest()
        {
            // requireOk is false here, so a 2xx manifest is accepted without an "ok": true member.
            // A reply of 400 or more still has Error, Code and RetryAfterSec read from its body.
            return Send("GET", "/dl/latest.json", null, "", AppInfo.EffTimeoutMs(5000), false);
        }

        // ---------- 按给定 URL 取回内容 ----------
        // url 可以是完整 http(s) 地址，也可以是以 "/" 开头的站内相对路径。
        // 信任边界跟 Download 一致：绝对地址必须落在已知门户/GitHub 下。
        public static PortalReply FetchUrl(string url, int timeoutMs)
        {
            PortalReply r = new PortalReply();
            string absolute, kindUnused;
            // A rejected address is reported as NetworkFail with no Status. Callers see it the
            // same way as an unreachable host, not as an HTTP error.
            if (!ResolveUpdateUrl(url, out absolute, out kindUnused))   // 复用下载的同一套地址白名单
            {
                r.NetworkFail = true;
                r.Error = "地址没通过安全校验，已拒绝（只允许门户地址下 /dl/ 或白名单内的 GitHub Release 地址）";
                return r;
            }
            try
            {
                AppInfo.EnableModernTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(absolute);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = AppInfo.UserAgent;
                req.Accept = "application/json";
                req.KeepAlive = false;
                // 刻意不带 Bearer token：拉取的是公开资源，也绝不能把 token 发去第三方源。
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                // The body is returned as read. Unlike Send, no JSON fields are parsed and no ok
                // check is made.
                try { r.Status = (int)resp.StatusCode; r.Body = ReadBody(resp); }
                finally { if (resp != null) resp.Dispose(); }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    // GetResponse throws WebException for 4xx and 5xx replies, but its Response
                    // still holds the status and body. These are read like a normal reply, and
                    // only a failure during this read turns into NetworkFail.
                    try { HttpWebResponse hr = (HttpWebResponse)wex.Response; r.Status = (int)hr.StatusCode; r.Body = ReadBody(hr); }
                    catch { r.NetworkFail = true; }
                }
                else r.NetworkFail = true;
                // Error is set only for network failures and statuses of 400 or more; any other
                // status leaves it empty.
                if (r.NetworkFail) r.Error = NetworkText(wex);
                else if (r.Status >= 400) r.Error = "HTTP " + r.Status;
            }
            catch (Exception ex)
            {
                r.NetworkFail = true;
                r.Error = "请求失败（" + Short(ex.Message) + "）";
            }
            return r;
        }

        // 下载：资源接口没有 JSON 包络，原样返回 HTTP 状态码
        //   progress(done, total)  total 未知时为 -1
        //   cancelled()            返回 true 时停下，已写的部分留在 destPath
        // 读取体时按块读，每块看一次 cancelled
        //
        // 单超时重载：连接和读写用同一个超时。
        public static PortalReply Download(string url, string destPath,
                                           Action<long, long> progress,
                                           Func<bool> cancelled, int timeoutMs)
        {
            return Download(url, destPath, progress, cancelled, timeoutMs, timeoutMs);
        }

        public static PortalReply Download(string url, string destPath,
                                           Action<long, long> progress,
                                           Func<bool> cancelled,
                                           int headerTimeoutMs, int readTimeoutMs)
        {
            string absolute, kind;
            // Only addresses that ResolveUpdateUrl accepts reach DownloadResolved. A rejected one
            // returns NetworkFail without touching destPath.
            if (!ResolveUpdateUrl(url, out absolute, out kind))
            {
                return new PortalReply { NetworkFail = true,
                    Error = "下载地址不在门户地址之下，已拒绝（只允许 " + Base + "/dl/ 下的产物）" };
            }
            return DownloadResolved(absolute, destPath, progress, cancelled, headerTimeoutMs, readTimeoutMs);
        }

        // 对已经解析、校验过的绝对地址下载，不带 token
        public static PortalReply DownloadResolved(string absolute, string destPath,
                                                   Action<long, long> progress,
                                                   Func<bool> cancelled,
                                                   int headerTimeoutMs, int readTimeoutMs)
        {
            PortalReply reply = new PortalReply();

            try
            {
                AppInfo.EnableModernTls();

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(absolute);
                req.Method = "GET";
                req.Timeout = headerTimeoutMs;       // 连接 + 响应头阶段的等待上限
                req.ReadWriteTimeout = readTimeoutMs; // 读取正文阶段每次读写的超时
                req.UserAgent = AppInfo.UserAgent;
                req.Accept = "*/*";
                req.KeepAlive = false;

                // GetResponse throws on 4xx/5xx and on connect errors before the file is opened.
                // destPath is therefore only created or truncated after a successful response has
                // arrived.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    reply.Status = (int)resp.StatusCode;
                    long contentLength = resp.ContentLength;

                    // FileMode.Create truncates any existing file at destPath, so a cancel or read
                    // failure after this point leaves a partial file. FileShare.None keeps other
                    // openers out while writing.
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(destPath,
                        FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[65536];
                        long got = 0L;
                        while (true)
                        {
                            // Cancellation is polled before every read, so at most the block
                            // already in hand is written after the callback starts returning true.
                            // Status keeps the HTTP code and Error stays empty, so callers must
                            // test Cancelled.
                            if (cancelled != null && cancelled()) { reply.Cancelled = true; break; }

                            int n = input.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            fs.Write(buf, 0, n);
                            got += n;

                            // contentLength is -1 when the server sent no length. For example, the
                            // first 64 KiB block of an unsized reply reports progress(65536, -1).
                            if (progress != null) progress(got, contentLength);
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    try
                    {
                        HttpWebResponse hr = (HttpWebResponse)wex.Response;
                        reply.Status = (int)hr.StatusCode;
                        // Only the status is kept. The error body is closed unread, and no JSON is
                        // parsed on the download path.
                        hr.Close();
                    }
                    catch { reply.NetworkFail = true; }
                }
                else reply.NetworkFail = true;

                if (reply.NetworkFail) reply.Error = NetworkText(wex);
                else if (reply.Status >= 400) reply.Error = "HTTP " + reply.Status;
            }
            catch (Exception ex)
            {
                // Any other exception ends as NetworkFail, including I/O errors on the file or the
                // stream partway through the body. Status may still hold the earlier 2xx code, but
                // Ok then reports false.
                reply.NetworkFail = true;
                reply.Error = "下载失败（" + Short(ex.Message) + "）";
            }
            return reply;
        }

        // ---------- 地址解析 ----------
        // 相对地址（"/dl/xxx"）算在门户地址之下：resolved = Base + url
        // 绝对地址：门户前缀下的 /dl/ 放行；GitHub 前缀下的 /releases/ 放行
        // url 必须是绝对 http(s) URL 或 / 开头的相对路径
        public static bool ResolveUpdateUrl(string url, out string absolute, out string kind)
        {
            // Both outs start empty, so every false return leaves absolute and kind as empty
            // strings.
            absolute = "";
            kind = "";
            if (url == null) return false;
            string u = url.Trim();
            if (u.Length == 0) return false;

            Uri baseUri = null;
            bool hasPortalBase = false;
            // Base only counts if it parses as an absolute URI. Otherwise relative URLs are
            // refused, and the portal branch for absolute URLs is skipped.
            if (Base != null && Base.Length > 0)
                hasPortalBase = Uri.TryCreate(Base, UriKind.Absolute, out baseUri);

            // 相对地址：必须自带 "/" 开头，且只允许指向门户 Base
            if (u[0] == '/')
            {
                if (u.Length > 1 && (u[1] == '/' || u[1] == '\\')) return false;   // "//host/..." 是协议相对地址，拒绝
                if (!hasPortalBase) return false;
                Uri combined;
                // A leading '/' makes the combined path absolute on the portal host, which
                // replaces any path segment Base carries. Base plus /dl/app.zip resolves to
                // /dl/app.zip at the portal origin.
                if (!Uri.TryCreate(baseUri, u, out combined)) return false;
                if (!SameOrigin(combined, baseUri)) return false;
                if (!UnderUpdateBasePath(combined)) return false;
                absolute = combined.AbsoluteUri;
                kind = "server";
                return true;
            }

            // 绝对地址：先按门户判
            Uri target;
            if (!Uri.TryCreate(u, UriKind.Absolute, out target)) return false;
            if (target.UserInfo != null && target.UserInfo.Length != 0) return false;  // 拒绝 user:pass@host 这种伪装

            // A portal-origin address outside /dl/ does not fail here. It falls through to the
            // GitHub checks, which then need an override match or an allowed GitHub host.
            if (hasPortalBase && SameOrigin(target, baseUri) && UnderUpdateBasePath(target))
            {
                absolute = target.AbsoluteUri;
                kind = "server";
                return true;
            }

            // 再按 GitHub 判
            if (!NoDotDot(target)) return false;

            // 用户手动改过的 GitHub 基址（测试/灾备用）
            string o = GitHubBaseOverride == null ? "" : GitHubBaseOverride.Trim();
            if (o.Length > 0)
            {
                Uri oUri;
                // The override must parse as absolute and share scheme, host and port with the
                // target. The https requirement further down does not apply to this branch.
                if (Uri.TryCreate(o, UriKind.Absolute, out oUri) && SameOrigin(target, oUri) && UnderOverrideBase(target, oUri))
                {
                    absolute = target.AbsoluteUri;
                    kind = "github";
                    return true;
                }
            }

            if (!String.Equals(target.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
            if (!IsGithubHost(target.Host)) return false;
            string repo = AppInfo.ResolveGitHubRepo();
            if (repo.Length == 0) return false;   // 没有可绑定的仓库

            // github.com 上只放行本仓库 /releases/ 下带 /download/ 的地址
            string p = target.AbsolutePath;
            // With repo owner/name, /owner/name/releases/download/v1/a.zip passes.
            // /owner/name/releases/tag/v1 fails the /download/ test, and
            // /other/repo/releases/download/v1/a.zip fails the prefix test. All of these
            // comparisons ignore case.
            if (String.Equals(target.Host, "github.com", StringComparison.OrdinalIgnoreCase))
            {
                string p1 = "/" + repo + "/releases/";
                if (p.Length <= p1.Length) return false;
                if (String.Compare(p, 0, p1, 0, p1.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
                if (p.IndexOf("/download/", StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            // 其他白名单 GitHub 主机只经过 NoDotDot 检查

            absolute = target.AbsoluteUri;
            kind = "github";
            return true;
        }

        // ---------- URL 白名单安全辅助方法 ----------
        private static bool SameOrigin(Uri a, Uri b)
        {
            // Uri.Port reports the scheme's default when no port is written, so an explicit :443
            // on https matches a URL without a port.
            if (!String.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            if (!String.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)) return false;
            if (a.Port != b.Port) return false;
            return true;
        }

        private static bool UnderUpdateBasePath(Uri t)
        {
            string p = t.AbsolutePath;
            // '..' is checked in the escaped path and again after percent-decoding, so an encoded
            // form is caught too; a decoding error keeps the raw path. Any '..' anywhere is
            // refused, even inside a file name such as a..b.zip.
            if (p.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            string unescaped = p;
            try { unescaped = Uri.UnescapeDataString(p); } catch { }
            if (unescaped.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            string pre = "/dl/";
            if (unescaped.Length < pre.Length) return false;
            // The /dl/ prefix is compared case-insensitively on the decoded path. /DL/x passes,
            // while /dl alone or /dlx/ does not.
            if (String.Compare(unescaped, 0, pre, 0, pre.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            return true;
        }

        private static bool UnderOverrideBase(Uri t, Uri o)
        {
            // Example: override path /me/repo/ trims to /me/repo. Target
            // /me/repo/releases/download/v2/a.zip leaves rest /releases/download/v2/a.zip and
            // passes. /me/repository/... fails the '/' check after the prefix. An override with no
            // path gives an empty prefix, so only the rest tests apply.
            string op = o.AbsolutePath.TrimEnd('/');
            string tp = t.AbsolutePath;
            if (tp.Length <= op.Length) return false;
            if (String.Compare(tp, 0, op, 0, op.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (tp[op.Length] != '/') return false;
            string rest = tp.Substring(op.Length);
            if (rest.IndexOf("/releases/", StringComparison.OrdinalIgnoreCase) < 0) return false;
            // 必须还带上 /download/，否则改写 /api/releases/ 或其他任意路径都能骗过白名单
            if (rest.IndexOf("/download/", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private static bool NoDotDot(Uri t)
        {
            // Same two-stage '..' test as UnderUpdateBasePath, but with no /dl/ prefix
            // requirement.
            string p = t.AbsolutePath;
            if (p.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            string unescaped = p;
            try { unescaped = Uri.UnescapeDataString(p); } catch { }
            if (unescaped.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        private static bool IsGithubHost(string host)
        {
            // Hosts must match exactly, ignoring case. A subdomain of a listed host only passes if
            // it is listed itself.
            string[] hs = AppInfo.UpdateGithubHosts;
            for (int i = 0; i < hs.Length; i++)
                if (String.Equals(hs[i], host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------- 网络细节 ----------
        static PortalReply Get(string path, string token, int timeoutMs)
        {
            return Send("GET", path, null, token, timeoutMs, true);
        }

        static PortalReply PostJson(string path, string jsonBody, string token, int timeoutMs)
        {
            // A null body becomes an empty string, and Send then writes a zero-length POST.
            return Send("POST", path, (jsonBody == null) ? "" : jsonBody, token, timeoutMs, true);
        }

        static PortalReply Send(string method, string path, string jsonBody, string token, int timeoutMs, bool requireOk)
        {
            PortalReply reply = new PortalReply();
            // Without a Base no request is made, and the reply looks like a network failure.
            if (!Configured) { reply.NetworkFail = true; reply.Error = "没配置门户地址"; return reply; }

            try
            {
                AppInfo.EnableModernTls();

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
                req.Method = method;
                req.Timeout = timeoutMs;            // 连接 + 响应头阶段的等待上限
                req.ReadWriteTimeout = timeoutMs;   // 读取响应正文阶段每次读写的超时，防止服务端写到一半挂住
                req.UserAgent = AppInfo.UserAgent;
                req.Accept = "application/json";
                req.KeepAlive = false;              // 不复用连接
                // The header is added only for a non-empty token. Unauthenticated calls such as
                // the login endpoints and RoomsJoin pass an empty string.
                if (token != null && token.Length > 0)
                    ((NameValueCollection)req.Headers)["Authorization"] = "Bearer " + token;

                if (method == "POST")
                {
                    req.ContentType = "application/json; charset=utf-8";
                    // ContentLength comes from the UTF-8 byte count, not the string length, so
                    // non-ASCII characters that take several bytes are counted correctly.
                    byte[] data = Encoding.UTF8.GetBytes((jsonBody == null) ? "" : jsonBody);
                    req.ContentLength = data.Length;
                    Stream st = req.GetRequestStream();
                    try { st.Write(data, 0, data.Length); }
                    finally { if (st != null) st.Dispose(); }
                }

                // Dispose in finally releases the connection whatever ReadBody does. ReadBody
                // itself swallows read errors and yields an empty body.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                try { reply.Status = (int)resp.StatusCode; reply.Body = ReadBody(resp); }
                finally { if (resp != null) resp.Dispose(); }
            }
            catch (WebException wex)
            {
                // GetResponse() 对 4xx/5xx 也会扔异常：这种情况里 Response 是有料的，下面分两种处理
                if (wex.Response != null)
                {
                    try
                    {
                        HttpWebResponse hr = (HttpWebResponse)wex.Response;
                        reply.Status = (int)hr.StatusCode;
                        reply.Body = ReadBody(hr);
                    }
                    catch { reply.NetworkFail = true; }
                }
                else
                {
                    reply.NetworkFail = true;
                }
                // For HTTP error replies Error is left to the parsing block below. Only a
                // NetworkFail gets the transport message here.
                if (reply.NetworkFail) reply.Error = NetworkText(wex);
            }
            catch (Exception ex)
            {
                reply.NetworkFail = true;
                reply.Error = "连不上门户（" + Short(ex.Message) + "）";
            }

            // Only non-2xx bodies get their Error, Code and RetryAfterSec fields parsed. A 2xx
            // body must also carry "ok": true, unless requireOk is false.
            if (!reply.NetworkFail)
            {
                // Example: a 429 reply whose body has error, code and retryAfterSec fills all
                // three fields. A 500 whose body has no error value gets the fallback text with
                // the status number.
                if (reply.Status >= 400)
                {
                    reply.Error = MiniJson.Str(reply.Body, "error");
                    reply.Code = MiniJson.Str(reply.Body, "code");
                    reply.RetryAfterSec = MiniJson.Int(reply.Body, "retryAfterSec", 0);
                    if (reply.Error.Length == 0) reply.Error = "门户返回 HTTP " + reply.Status;
                }
                else if (requireOk && !MiniJson.Bool(reply.Body, "ok"))
                {
                    string e = MiniJson.Str(reply.Body, "error");
                    reply.Error = e.Length > 0 ? e : "门户返回了看不懂的内容";
                    reply.Code = MiniJson.Str(reply.Body, "code");
                }
            }
            return reply;
        }

        // WebException.Status 比抓错误字符串靠谱
        static string NetworkText(WebException wex)
        {
            // Only timeout, name-resolution and connect failures get specific wording. Any other
            // status shows its enum name in parentheses, such as SecureChannelFailure.
            if (wex.Status == WebExceptionStatus.Timeout) return "连不上门户：请求超时，稍后再试";
            if (wex.Status == WebExceptionStatus.NameResolutionFailure) return "连不上门户：域名解析不了，检查网络";
            if (wex.Status == WebExceptionStatus.ConnectFailure) return "连不上门户：连接被拒绝，检查网络或门户是否在运行";
            return "连不上门户（" + wex.Status + "）";
        }

        static string Short(string s)
        {
            if (s == null) return "";
            // Line breaks become spaces so the message fits on one line, then it is cut at 60
            // characters. A 75-character message keeps its first 60.
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        static string ReadBody(HttpWebResponse resp)
        {
            Encoding enc = Encoding.UTF8;
            // An unrecognised charset name makes GetEncoding throw, and the empty catch keeps
            // UTF-8 as the fallback.
            try { if (!String.IsNullOrEmpty(resp.CharacterSet)) enc = Encoding.GetEncoding(resp.CharacterSet); }
            catch { }
            try
            {
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, enc))
                {
                    return sr.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        static string JsonEscape(string s)
        {
            if (s == null) return "";
            // 基本转义就够了：我们自己拼简单的请求体。
            // 其他控制字符统一换成空格
            StringBuilder sb = new StringBuilder();
            // Input a"b\c becomes a\"b\\c. Tab and the other control characters below 0x20 become
            // a space, while characters from 0x20 up, including non-ASCII, pass through unescaped.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c < 0x20) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // TCP 探活：告诉用户「你那边到游戏端口能不能通」。
        // 只看能不能连上 TCP，不管应用层有没有人应。
        // hostPort 格式为 "host:port"。
        // 不抛异常：连不上 / 超时 / 格式错都返回 false。
        public static bool TcpReachable(string hostPort, int timeoutMs)
        {
            if (hostPort == null) return false;
            // 找最后一个冒号：最后一个冒号才是端口分隔符
            int colon = hostPort.LastIndexOf(':');
            // The last colon splits host from port, so host:25565 gives port 25565. A colon at the
            // start or end, a non-numeric port, or a port outside 1..65535 returns false without
            // connecting.
            if (colon <= 0 || colon >= hostPort.Length - 1) return false;
            string host = hostPort.Substring(0, colon).Trim();
            int port;
            if (!Int32.TryParse(hostPort.Substring(colon + 1).Trim(), out port)) return false;
            if (host.Length == 0 || port < 1 || port > 65535) return false;
            try
            {
                using (TcpClient tc = new TcpClient())
                {
                    System.IAsyncResult ar = tc.BeginConnect(host, port, null, null);
                    // On timeout the attempt is abandoned and the using block closes the client.
                    // EndConnect throws on refusal, and the catch maps that to false.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false)) return false;   // 超时
                    tc.EndConnect(ar);
                    return tc.Connected;
                }
            }
            catch { return false; }
        }
    }
}
