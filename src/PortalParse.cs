/*
 * Turns portal reply bodies into the data objects PortalUser, RoomInfo, ConnInfo, QuotaInfo and
 * PortalStats, reading every key through MiniJson. Several methods first look for a named section
 * (user, quota, limits, stats) and fall back to the whole body, so nested and flat reply shapes
 * both parse. Rooms and Conn send each room object through Room, and OpenQuota reuses Quota. The
 * private Has helper tells a present key from an absent one, which is how Quota and Stats can tell
 * "not reported" apart from a zero value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace McRoomLauncher
{
    // 门户回包 → PortalUser.cs 里的数据类。只读最外层键（MiniJson 的规则），不抛异常。
    public static class PortalParse
    {
        // 登录 / 密码登录回包里的 token；没有给 ""。
        public static string LoginToken(string body)
        {
            // Trimmed, so a token made only of whitespace ends up with length 0 like a missing
            // one.
            return MiniJson.Str(body, "token").Trim();
        }

        // user 段，没有就把整个回包当扁平的用户对象。永不为 null。
        public static PortalUser User(string body)
        {
            // Without a user section the body itself is read, e.g. a reply
            // {"qq":"12345","nickname":"a"} is taken as the user object.
            string o = MiniJson.Section(body, "user");
            if (o.Length == 0) o = body;
            PortalUser u = new PortalUser();
            u.Qq = MiniJson.Str(o, "qq").Trim();
            u.Nickname = MiniJson.Str(o, "nickname");
            string role = MiniJson.Str(o, "role").Trim();
            // Role is written only when the reply has a non-blank value, so whatever Role a new
            // PortalUser starts with is kept otherwise.
            if (role.Length > 0) u.Role = role;
            // 有的回包只在顶层给 hasPassword（自动登录也走这里，LoginWindow 另外又算了一遍）
            u.HasPassword = MiniJson.Bool(o, "hasPassword") || MiniJson.Bool(body, "hasPassword");
            return u;
        }

        // 单个房间对象；空串或不是对象给 null。
        public static RoomInfo Room(string obj)
        {
            if (obj == null) return null;
            string t = obj.Trim();
            // After trimming, anything that does not start with an opening brace (an array, a bare
            // string) gives null, which Rooms and Conn rely on.
            if (t.Length == 0 || t[0] != '{') return null;
            RoomInfo r = new RoomInfo();
            r.Code = MiniJson.Str(t, "code").Trim();
            r.Name = MiniJson.Str(t, "name");
            r.OwnerQq = MiniJson.Str(t, "ownerQq").Trim();
            r.JoinAddr = MiniJson.Str(t, "joinAddr").Trim();
            r.Status = MiniJson.Str(t, "status").Trim();
            r.RemotePort = MiniJson.Int(t, "remotePort", 0);
            r.Players = MiniJson.Int(t, "players", 0);
            r.Unlimited = MiniJson.Bool(t, "unlimited");
            r.CreatedAt = MiniJson.Str(t, "createdAt");
            r.ExpiresAt = MiniJson.Str(t, "expiresAt");
            // Any negative value, including the -1 default for a missing key, sends control into
            // the expiresAt fallback; a reported 0 is kept as 0.
            r.RemainingSec = MiniJson.Int(t, "remainingSec", -1);
            if (r.RemainingSec < 0)
            {
                // 没给 remainingSec 时按 expiresAt 现算，否则限时房间会被当成已到点
                r.RemainingSec = 0;
                DateTime exp;
                // Parsed with invariant culture and treated as UTC when it has no offset; an empty
                // or unparseable expiresAt leaves RemainingSec at 0.
                if (DateTime.TryParse(r.ExpiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp))
                {
                    double left = (exp - DateTime.UtcNow).TotalSeconds;
                    // Truncated and clamped to int range, e.g. an expiry 90.7 s ahead gives 90, a
                    // past expiry gives 0, and anything past int.MaxValue seconds is capped.
                    r.RemainingSec = left <= 0 ? 0 : (left >= int.MaxValue ? int.MaxValue : (int)left);
                }
            }
            return r;
        }

        // rooms 数组；永不为 null，坏条目丢掉。
        public static List<RoomInfo> Rooms(string body)
        {
            List<RoomInfo> list = new List<RoomInfo>();
            // Entries for which Room returns null are skipped, so an absent rooms section gives an
            // empty list.
            foreach (string o in MiniJson.Objects(MiniJson.Section(body, "rooms")))
            {
                RoomInfo r = Room(o);
                if (r != null) list.Add(r);
            }
            return list;
        }

        // /api/rooms/conn 回包；永不为 null，Room 也永不为 null。缺的数字是 0。
        public static ConnInfo Conn(string body)
        {
            ConnInfo c = new ConnInfo();
            c.RoomCode = MiniJson.Str(body, "roomCode").Trim();
            // roomCode wins and code is the fallback; roomName and name work the same way, so both
            // key spellings are accepted.
            if (c.RoomCode.Length == 0) c.RoomCode = MiniJson.Str(body, "code").Trim();
            c.RoomName = MiniJson.Str(body, "roomName");
            if (c.RoomName.Length == 0) c.RoomName = MiniJson.Str(body, "name");
            c.JoinAddr = MiniJson.Str(body, "joinAddr").Trim();
            c.ServerAddr = MiniJson.Str(body, "serverAddr").Trim();
            c.ServerPort = MiniJson.Int(body, "serverPort", 0);
            c.RemotePort = MiniJson.Int(body, "remotePort", 0);
            c.User = MiniJson.Str(body, "user");
            c.Token = MiniJson.Str(body, "token");
            c.ProxyName = MiniJson.Str(body, "proxyName").Trim();
            c.BandwidthLimit = MiniJson.Str(body, "bandwidthLimit").Trim();
            // A missing or non-object room section makes Room return null, which is replaced by an
            // empty RoomInfo.
            c.Room = Room(MiniJson.Section(body, "room")) ?? new RoomInfo();
            return c;
        }

        // 额度：quota 段，没有就用整个回包。永不为 null；读到任何字段才算 Available。
        public static QuotaInfo Quota(string body)
        {
            string o = MiniJson.Section(body, "quota");
            if (o.Length == 0) o = body;
            QuotaInfo q = new QuotaInfo();
            // any becomes Available at the end, so a body with none of the known keys gives
            // Available false rather than a quota of zeros that looks real.
            bool any = false;
            if (Has(o, "unlimited")) { q.Unlimited = MiniJson.Bool(o, "unlimited"); any = true; }

            // Pool figures come from a nested pool object when there is one, else from the flat
            // pool* keys; HasPool is true if the nested object exists or any flat key is present.
            string pool = MiniJson.Section(o, "pool");
            if (pool.Length > 0)
            {
                q.HasPool = true;
                q.PoolTotal = MiniJson.Int(pool, "total", 0);
                q.PoolUsable = MiniJson.Int(pool, "usable", 0);
                q.PoolUsed = MiniJson.Int(pool, "used", 0);
                q.PoolFree = MiniJson.Int(pool, "free", 0);
            }
            else
            {
                q.HasPool = Has(o, "poolTotal") || Has(o, "poolUsable") || Has(o, "poolUsed") || Has(o, "poolFree");
                q.PoolTotal = MiniJson.Int(o, "poolTotal", 0);
                q.PoolUsable = MiniJson.Int(o, "poolUsable", 0);
                q.PoolUsed = MiniJson.Int(o, "poolUsed", 0);
                q.PoolFree = MiniJson.Int(o, "poolFree", 0);
            }
            if (q.HasPool) any = true;

            // The same nested-or-flat choice applies to per-user limits; the nested user object
            // alone counts toward any, even if its fields are missing.
            string user = MiniJson.Section(o, "user");
            if (user.Length > 0)
            {
                any = true;
                q.UserMaxActive = MiniJson.Int(user, "maxActive", 0);
                q.UserMaxHours = MiniJson.Int(user, "maxHours", 0);
                q.UserDefaultHours = MiniJson.Int(user, "defaultHours", 0);
                q.UserDailyOpens = MiniJson.Int(user, "dailyOpens", 0);
            }
            else
            {
                any |= Has(o, "userMaxActive") || Has(o, "userMaxHours") || Has(o, "userDefaultHours") || Has(o, "userDailyOpens");
                q.UserMaxActive = MiniJson.Int(o, "userMaxActive", 0);
                q.UserMaxHours = MiniJson.Int(o, "userMaxHours", 0);
                q.UserDefaultHours = MiniJson.Int(o, "userDefaultHours", 0);
                q.UserDailyOpens = MiniJson.Int(o, "userDailyOpens", 0);
            }

            // HasDailyLeft separates "0 opens left" from "not reported": dailyLeft:0 gives
            // HasDailyLeft true and DailyLeft 0.
            q.HasDailyLeft = Has(o, "dailyLeft");
            any |= q.HasDailyLeft || Has(o, "maxHours") || Has(o, "defaultHours") || Has(o, "activeNow")
                || Has(o, "dailyUsed") || Has(o, "resetAt");
            q.MaxHours = MiniJson.Int(o, "maxHours", 0);
            q.DefaultHours = MiniJson.Int(o, "defaultHours", 0);
            q.ActiveNow = MiniJson.Int(o, "activeNow", 0);
            q.DailyUsed = MiniJson.Int(o, "dailyUsed", 0);
            q.DailyLeft = MiniJson.Int(o, "dailyLeft", 0);
            q.ResetAt = MiniJson.Str(o, "resetAt");
            q.Available = any;
            return q;
        }

        // 开房回包里附带的额度；没带给 null。
        public static QuotaInfo OpenQuota(string body)
        {
            string o = MiniJson.Section(body, "quota");
            // Unlike Quota, there is no fallback to the whole body here: an open-room reply
            // without a quota section gives null.
            return o.Length == 0 ? null : Quota(o);
        }

        // BAD_HOURS 回包里的 limits（用户级上限）；永不为 null。
        public static QuotaInfo Limits(string body)
        {
            string o = MiniJson.Section(body, "limits");
            if (o.Length == 0) o = body;
            QuotaInfo q = new QuotaInfo();
            // The limits keys have no user prefix and go into the User* fields; the other
            // QuotaInfo fields keep their defaults and Available is left unset.
            q.UserMaxHours = MiniJson.Int(o, "maxHours", 0);
            q.UserDefaultHours = MiniJson.Int(o, "defaultHours", 0);
            q.UserMaxActive = MiniJson.Int(o, "maxActive", 0);
            q.UserDailyOpens = MiniJson.Int(o, "dailyOpens", 0);
            return q;
        }

        // 全服统计（管理员）：stats 段或整个回包；一个字段都没有给 null。
        public static PortalStats Stats(string body)
        {
            string o = MiniJson.Section(body, "stats");
            if (o.Length == 0) o = body;
            // Returns null unless at least one of the seven known keys is present, so a reply
            // without stats is not mistaken for all-zero stats.
            if (!(Has(o, "updatedAt") || Has(o, "total") || Has(o, "active") || Has(o, "poolTotal")
                || Has(o, "poolUsed") || Has(o, "poolFree") || Has(o, "onlineTunnels"))) return null;
            PortalStats s = new PortalStats();
            s.UpdatedAt = MiniJson.Str(o, "updatedAt");
            s.Total = MiniJson.Int(o, "total", 0);
            s.Active = MiniJson.Int(o, "active", 0);
            s.PoolTotal = MiniJson.Int(o, "poolTotal", 0);
            s.PoolUsed = MiniJson.Int(o, "poolUsed", 0);
            s.PoolFree = MiniJson.Int(o, "poolFree", 0);
            s.OnlineTunnels = MiniJson.Int(o, "onlineTunnels", 0);
            return s;
        }

        // 键在不在：标量由 Str 取原文，对象/数组由 Section 取；值为 null 或 "" 算不在
        static bool Has(string json, string key)
        {
            // The scalar reading is tried first; a key whose value is an object or array gives
            // nothing from Str and is found through Section.
            if (MiniJson.Str(json, key).Length > 0) return true;
            return MiniJson.Section(json, key).Length > 0;
        }
    }
}
