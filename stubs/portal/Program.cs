// Stand-in for the project's portal (the web service behind AppInfo.PanelBase), written from the calls
// the launcher makes (PortalClient). Not the real portal: everything lives in memory and is lost on exit.
//   /api/auth/*   users, login codes (no mail is sent: the code comes back as devCode), tokens, passwords
//   /api/rooms/*  rooms with codes ABCD-12AB34, expiry, owner and quota rules, a pool of remote ports
//   /api/res/*    search, project and versions, answered from res.json (embedded, see its first lines)
//   /dl/*         files from the folder named on the command line (latest.json and the packages)
// It listens on 127.0.0.1 only. Point the launcher at it with panel=http://127.0.0.1:<port>.
// Build: dotnet build stubs/portal
// Start: mono portal.exe <port> <dl-folder> [--admin QQ[,QQ...]] [--ports FIRST-LAST]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using McRoomLauncher;

namespace PortalStub
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: portal.exe <port> <dl-folder> [--admin QQ,QQ] [--ports 27750-27759]"); return 2; }
            Portal p = new Portal(Path.GetFullPath(args[1]));
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--admin") p.Admins.AddRange(args[i + 1].Split(','));
                if (args[i] == "--ports")
                {
                    string[] r = args[i + 1].Split('-');
                    p.FirstPort = int.Parse(r[0]); p.LastPort = int.Parse(r[1]);
                }
            }
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            l.Start();
            Console.WriteLine("portal stand-in on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext ctx = l.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { p.Handle(ctx); });
            }
        }
    }

    class User { public string Qq = "", Nickname = "", Role = "user", Password = ""; }
    class Code { public string Value = ""; public DateTime SentAt, Expires; }
    class Room
    {
        public string Code = "", Name = "", OwnerQq = "", Status = "active";
        public int Port;
        public DateTime Created, Expires;
    }

    class Portal
    {
        const int CodeTtlSec = 300, CodeResendSec = 60;
        const int UserMaxActive = 1, UserMaxHours = 6, UserDailyOpens = 3, AdminMaxHours = 24, DefaultHours = 2;
        const int FrpsPort = 7000;   // 没有 frps：frpc 替身自己在 127.0.0.1:remotePort 上监听

        public readonly List<string> Admins = new List<string>();
        public int FirstPort = 27750, LastPort = 27759;
        readonly string dlDir;
        readonly string res;
        readonly object gate = new object();
        readonly Random rnd = new Random();
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();   // token → qq
        readonly List<Room> rooms = new List<Room>();
        readonly Dictionary<string, int> opens = new Dictionary<string, int>();           // qq|日期 → 当天开房次数

        public Portal(string dl)
        {
            dlDir = dl;
            using (Stream s = typeof(Portal).Assembly.GetManifestResourceStream("res.json"))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) res = r.ReadToEnd();
        }

        public void Handle(HttpListenerContext ctx)
        {
            string reply;
            int status = 200;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/dl/", StringComparison.Ordinal)) { ServeFile(ctx, Uri.UnescapeDataString(path.Substring(4))); return; }
                string body = "";
                if (ctx.Request.HasEntityBody)
                    using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
                lock (gate) reply = Route(ctx.Request.HttpMethod + " " + path, ctx.Request.QueryString, body, token, out status);
                // 资源文件放在 /dl/res/ 下：给出本机的绝对地址，像真门户给的下载地址一样
                reply = reply.Replace("\"url\": \"/dl/", "\"url\": \"http://" + ctx.Request.Url.Authority + "/dl/");
            }
            catch (Exception ex)
            {
                status = 500;
                reply = Err("服务出错：" + ex.Message, "INTERNAL", "");
            }
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(reply));
        }

        string Route(string route, System.Collections.Specialized.NameValueCollection q, string body, string token, out int status)
        {
            status = 200;
            DateTime now = DateTime.UtcNow;
            Expire(now);
            User me = null;
            string qqTok;
            if (token.Length > 0 && tokens.TryGetValue(token, out qqTok)) me = users[qqTok];

            switch (route)
            {
                case "POST /api/auth/code":
                {
                    string qq = MiniJson.Str(body, "qq").Trim();
                    if (!IsQq(qq)) { status = 400; return Err("QQ 号不对", "BAD_QQ", ""); }
                    Code old;
                    if (codes.TryGetValue(qq, out old) && (now - old.SentAt).TotalSeconds < CodeResendSec)
                    {
                        status = 429;
                        int wait = CodeResendSec - (int)(now - old.SentAt).TotalSeconds;
                        return Err("验证码发得太勤了，" + wait + " 秒后再试", "TOO_MANY", ",\"retryAfterSec\":" + wait);
                    }
                    Code c = new Code();
                    c.Value = rnd.Next(0, 1000000).ToString("D6");
                    c.SentAt = now; c.Expires = now.AddSeconds(CodeTtlSec);
                    codes[qq] = c;
                    return Ok(",\"ttlSec\":" + CodeTtlSec + ",\"sentTo\":" + S(qq.Substring(0, 2) + "****@qq.com") + ",\"devCode\":" + S(c.Value));
                }
                case "POST /api/auth/login":
                {
                    string qq = MiniJson.Str(body, "qq").Trim();
                    if (!TakeCode(qq, MiniJson.Str(body, "code").Trim(), now)) { status = 401; return Err("验证码不对或已过期", "BAD_CODE", ""); }
                    User u;
                    if (!users.TryGetValue(qq, out u))
                    {
                        u = new User(); u.Qq = qq; u.Nickname = "玩家" + qq.Substring(qq.Length - 4);
                        if (Admins.Contains(qq)) u.Role = "admin";
                        users[qq] = u;
                    }
                    return LoginOk(u);
                }
                case "POST /api/auth/password":
                {
                    User u;
                    if (!users.TryGetValue(MiniJson.Str(body, "qq").Trim(), out u) || u.Password.Length == 0
                        || u.Password != MiniJson.Str(body, "password")) { status = 401; return Err("QQ 或密码不对", "BAD_PASSWORD", ""); }
                    return LoginOk(u);
                }
                case "POST /api/auth/password/reset":
                {
                    string qq = MiniJson.Str(body, "qq").Trim();
                    User u;
                    if (!users.TryGetValue(qq, out u)) { status = 400; return Err("这个 QQ 还没登录过", "NO_USER", ""); }
                    string pw = MiniJson.Str(body, "password");
                    if (pw.Length < 8) { status = 400; return Err("密码至少 8 位", "BAD_PASSWORD", ""); }
                    if (!TakeCode(qq, MiniJson.Str(body, "code").Trim(), now)) { status = 400; return Err("验证码不对或已过期", "BAD_CODE", ""); }
                    u.Password = pw;
                    return Ok("");
                }
                case "GET /api/rooms/join":
                {
                    Room r = Find(q["code"]);
                    if (r == null) { status = 404; return Err("没有这个房间", "NOT_FOUND", ""); }
                    return Ok(",\"room\":" + RoomJson(r, now));
                }
                case "GET /api/res/search": return Search(q);
                case "GET /api/res/project":
                {
                    string p = Project(q["id"]);
                    if (p == null) { status = 404; return Err("没有这个项目", "NOT_FOUND", ""); }
                    return Ok(",\"project\":" + p);
                }
                case "GET /api/res/versions":
                {
                    StringBuilder sb = new StringBuilder();
                    int limit = Num(q["limit"], 10);
                    foreach (string v in MiniJson.Objects(MiniJson.Section(res, "versions")))
                        if (MiniJson.Str(v, "project") == (q["project"] ?? "") && limit-- > 0) sb.Append(sb.Length > 0 ? "," : "").Append(v);
                    return Ok(",\"versions\":[" + sb + "]");
                }
            }

            if (!route.StartsWith("GET /api/", StringComparison.Ordinal) && !route.StartsWith("POST /api/", StringComparison.Ordinal))
            { status = 404; return Err("没有这个地址", "NOT_FOUND", ""); }
            if (me == null) { status = 401; return Err("登录已失效，请重新登录", "UNAUTHORIZED", ""); }
            bool admin = me.Role == "admin";

            switch (route)
            {
                case "GET /api/auth/me": return Ok(",\"user\":" + UserJson(me));
                case "POST /api/auth/logout": tokens.Remove(token); return Ok("");
                case "POST /api/auth/password/set":
                {
                    string pw = MiniJson.Str(body, "password"), old = MiniJson.Str(body, "oldPassword");
                    if (me.Password.Length > 0 && old != me.Password) { status = 400; return Err("旧密码不对", "BAD_OLD_PASSWORD", ""); }
                    if (pw == me.Password) { status = 400; return Err("新密码和旧密码一样", "SAME_PASSWORD", ""); }
                    if (pw.Length < 8) { status = 400; return Err("密码至少 8 位", "BAD_PASSWORD", ""); }
                    me.Password = pw;
                    return Ok("");
                }
                case "GET /api/rooms/mine":
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Room r in rooms) if (r.OwnerQq == me.Qq) sb.Append(sb.Length > 0 ? "," : "").Append(RoomJson(r, now));
                    return Ok(",\"rooms\":[" + sb + "]");
                }
                case "GET /api/rooms/quota": return Ok(",\"quota\":" + QuotaJson(me, now));
                case "GET /api/rooms/list":
                {
                    if (!admin) { status = 403; return Err("只有管理员能看全服概览", "FORBIDDEN", ""); }
                    StringBuilder sb = new StringBuilder();
                    int active = 0;
                    foreach (Room r in rooms) { sb.Append(sb.Length > 0 ? "," : "").Append(RoomJson(r, now)); if (r.Status == "active") active++; }
                    int poolTotal = LastPort - FirstPort + 1;
                    return Ok(",\"stats\":{\"total\":" + rooms.Count + ",\"active\":" + active + ",\"poolTotal\":" + poolTotal
                        + ",\"poolUsed\":" + active + ",\"poolFree\":" + (poolTotal - active) + ",\"onlineTunnels\":" + active
                        + ",\"updatedAt\":" + S(Iso(now)) + "},\"rooms\":[" + sb + "]");
                }
                case "GET /api/rooms/conn":
                {
                    Room r = Find(q["code"]);
                    if (r == null) { status = 404; return Err("没有这个房间", "NOT_FOUND", ""); }
                    if (r.OwnerQq != me.Qq && !admin) { status = 403; return Err("只有房主能开这个房间的隧道", "FORBIDDEN", ""); }
                    if (r.Status != "active") { status = 409; return Err("房间已停止或已到期", "NOT_ACTIVE", ""); }
                    return Ok(",\"roomCode\":" + S(r.Code) + ",\"roomName\":" + S(r.Name) + ",\"joinAddr\":" + S(JoinAddr(r))
                        + ",\"serverAddr\":\"127.0.0.1\",\"serverPort\":" + FrpsPort + ",\"remotePort\":" + r.Port
                        + ",\"user\":" + S("u" + me.Qq) + ",\"token\":" + S("frp-" + r.Code.ToLowerInvariant())
                        + ",\"proxyName\":" + S("mc-" + r.Code) + ",\"bandwidthLimit\":" + S(admin ? "" : "2MB")
                        + ",\"room\":" + RoomJson(r, now));
                }
                case "POST /api/rooms/open":
                {
                    string name = MiniJson.Str(body, "name").Trim();
                    int hours = MiniJson.Int(body, "hours", 0), max = admin ? AdminMaxHours : UserMaxHours;
                    if (name.Length > 24) { status = 400; return Err("房名最多 24 个字", "BAD_NAME", ""); }
                    if (hours < 1 || hours > max)
                    {
                        status = 400;
                        return Err("时长要在 1 到 " + max + " 小时之间", "BAD_HOURS", ",\"limits\":{\"maxHours\":" + max
                            + ",\"defaultHours\":" + DefaultHours + ",\"maxActive\":" + UserMaxActive + "}");
                    }
                    Room mine = null;
                    foreach (Room r in rooms) if (r.OwnerQq == me.Qq && r.Status == "active") mine = r;
                    if (!admin && mine != null) { status = 409; return Err("你已经有一间开着的房间", "ALREADY_ACTIVE", ",\"room\":" + RoomJson(mine, now)); }
                    if (!admin && OpensToday(me.Qq, now) >= UserDailyOpens)
                    {
                        status = 429;
                        return Err("今天的开房次数用完了", "QUOTA_EXCEEDED", ",\"retryAfterSec\":" + (int)(now.Date.AddDays(1) - now).TotalSeconds);
                    }
                    int port = FreePort();
                    if (port == 0) { status = 503; return Err("隧道都在用", "NO_TUNNEL", ""); }
                    Room room = new Room();
                    room.Code = NewCode(); room.Name = name; room.OwnerQq = me.Qq; room.Port = port;
                    room.Created = now; room.Expires = now.AddHours(hours);
                    rooms.Add(room);
                    string day = me.Qq + "|" + now.ToString("yyyyMMdd");
                    opens[day] = OpensToday(me.Qq, now) + 1;
                    return Ok(",\"code\":" + S(room.Code) + ",\"room\":" + RoomJson(room, now) + ",\"quota\":" + QuotaJson(me, now));
                }
                case "POST /api/rooms/close":
                {
                    Room r = Find(MiniJson.Str(body, "code"));
                    if (r == null) { status = 404; return Err("没有这个房间", "NOT_FOUND", ""); }
                    if (r.OwnerQq != me.Qq && !admin) { status = 403; return Err("不是你的房间", "FORBIDDEN", ""); }
                    bool changed = r.Status == "active";
                    if (changed) r.Status = "stopped";
                    return Ok(",\"changed\":" + (changed ? "true" : "false"));
                }
            }
            status = 404;
            return Err("没有这个地址", "NOT_FOUND", "");
        }

        // ---------- 规则 ----------
        void Expire(DateTime now)
        {
            foreach (Room r in rooms) if (r.Status == "active" && now >= r.Expires) r.Status = "expired";
        }

        bool TakeCode(string qq, string code, DateTime now)
        {
            Code c;
            if (!codes.TryGetValue(qq, out c) || c.Value != code || now > c.Expires) return false;
            codes.Remove(qq);
            return true;
        }

        int OpensToday(string qq, DateTime now)
        {
            int n;
            return opens.TryGetValue(qq + "|" + now.ToString("yyyyMMdd"), out n) ? n : 0;
        }

        int FreePort()
        {
            for (int p = FirstPort; p <= LastPort; p++)
            {
                bool used = false;
                foreach (Room r in rooms) if (r.Status == "active" && r.Port == p) used = true;
                if (!used) return p;
            }
            return 0;
        }

        string NewCode()
        {
            const string L = "ABCDEFGHJKLMNPQRSTUVWXYZ", LD = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            while (true)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 4; i++) sb.Append(L[rnd.Next(L.Length)]);
                sb.Append('-');
                for (int i = 0; i < 6; i++) sb.Append(LD[rnd.Next(LD.Length)]);
                if (Find(sb.ToString()) == null) return sb.ToString();
            }
        }

        Room Find(string code)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            foreach (Room r in rooms) if (r.Code == code) return r;
            return null;
        }

        static bool IsQq(string qq)
        {
            if (qq.Length < 5 || qq.Length > 11 || qq[0] == '0') return false;
            foreach (char c in qq) if (c < '0' || c > '9') return false;
            return true;
        }

        // ---------- 回包 ----------
        string LoginOk(User u)
        {
            string tok = Guid.NewGuid().ToString("N");
            tokens[tok] = u.Qq;
            return Ok(",\"token\":" + S(tok) + ",\"user\":" + UserJson(u) + ",\"hasPassword\":" + (u.Password.Length > 0 ? "true" : "false"));
        }

        static string UserJson(User u)
        {
            return "{\"qq\":" + S(u.Qq) + ",\"nickname\":" + S(u.Nickname) + ",\"role\":" + S(u.Role)
                + ",\"hasPassword\":" + (u.Password.Length > 0 ? "true" : "false") + "}";
        }

        static string JoinAddr(Room r) { return "127.0.0.1:" + r.Port; }

        static string RoomJson(Room r, DateTime now)
        {
            int left = r.Status == "active" ? Math.Max(0, (int)(r.Expires - now).TotalSeconds) : 0;
            return "{\"code\":" + S(r.Code) + ",\"name\":" + S(r.Name) + ",\"ownerQq\":" + S(r.OwnerQq)
                + ",\"joinAddr\":" + S(JoinAddr(r)) + ",\"status\":" + S(r.Status) + ",\"remotePort\":" + r.Port
                + ",\"players\":0,\"unlimited\":false,\"createdAt\":" + S(Iso(r.Created)) + ",\"expiresAt\":" + S(Iso(r.Expires))
                + ",\"remainingSec\":" + left + "}";
        }

        string QuotaJson(User u, DateTime now)
        {
            bool admin = u.Role == "admin";
            int used = 0, mine = 0;
            foreach (Room r in rooms)
                if (r.Status == "active") { used++; if (r.OwnerQq == u.Qq) mine++; }
            int total = LastPort - FirstPort + 1, today = OpensToday(u.Qq, now);
            return "{\"unlimited\":" + (admin ? "true" : "false")
                + ",\"pool\":{\"total\":" + total + ",\"usable\":" + total + ",\"used\":" + used + ",\"free\":" + (total - used) + "}"
                + ",\"user\":{\"maxActive\":" + UserMaxActive + ",\"maxHours\":" + UserMaxHours + ",\"defaultHours\":" + DefaultHours
                + ",\"dailyOpens\":" + UserDailyOpens + "},\"maxHours\":" + AdminMaxHours + ",\"defaultHours\":" + DefaultHours
                + ",\"activeNow\":" + mine + ",\"dailyUsed\":" + today + ",\"dailyLeft\":" + Math.Max(0, UserDailyOpens - today)
                + ",\"resetAt\":" + S(Iso(now.Date.AddDays(1))) + "}";
        }

        // ---------- 资源库：在 res.json 里查 ----------
        string Search(System.Collections.Specialized.NameValueCollection q)
        {
            string type = q["type"] ?? "", text = (q["q"] ?? "").Trim().ToLowerInvariant();
            List<string> hits = new List<string>();
            foreach (string p in MiniJson.Objects(MiniJson.Section(res, "projects")))
            {
                if (type.Length > 0 && MiniJson.Str(p, "project_type") != type) continue;
                string hay = (MiniJson.Str(p, "slug") + " " + MiniJson.Str(p, "title") + " " + MiniJson.Str(p, "title_zh") + " "
                    + MiniJson.Str(p, "description")).ToLowerInvariant();
                if (text.Length > 0 && hay.IndexOf(text, StringComparison.Ordinal) < 0) continue;
                hits.Add(p);
            }
            if (q["sort"] == "downloads")
                hits.Sort(delegate(string a, string b) { return MiniJson.Int(b, "downloads", 0).CompareTo(MiniJson.Int(a, "downloads", 0)); });
            int offset = Num(q["offset"], 0), limit = Num(q["limit"], 20);
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < hits.Count && i < offset + limit; i++) sb.Append(sb.Length > 0 ? "," : "").Append(hits[i]);
            return Ok(",\"hits\":[" + sb + "],\"total\":" + hits.Count);
        }

        string Project(string slug)
        {
            foreach (string p in MiniJson.Objects(MiniJson.Section(res, "projects")))
                if (MiniJson.Str(p, "slug") == (slug ?? "")) return p;
            return null;
        }

        // ---------- /dl/ ----------
        void ServeFile(HttpListenerContext ctx, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(dlDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            bool inside = full.StartsWith(dlDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            if (!inside || !File.Exists(full)) { Send(ctx, 404, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Err("没有这个文件", "NOT_FOUND", ""))); return; }
            string type = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
            Send(ctx, 200, type, File.ReadAllBytes(full));
        }

        static void Send(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.OutputStream.Close();
            }
            catch { }
        }

        static string Ok(string rest) { return "{\"ok\":true" + rest + "}"; }

        static string Err(string text, string code, string rest)
        {
            return "{\"ok\":false,\"error\":" + S(text) + ",\"code\":" + S(code) + rest + "}";
        }

        static int Num(string s, int def)
        {
            int v;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0 ? v : def;
        }

        static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        static string S(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
