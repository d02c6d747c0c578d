/*
 * Plain data holders for portal users, rooms, connection details, statistics and open-room quotas.
 * String fields start empty, and a few derived properties turn status values and quota numbers
 * into Chinese display text. QuotaInfo adds the rules that decide whether another room may be
 * opened and which hour cap and default hours the UI shows.
 */
namespace McRoomLauncher
{
    public class PortalUser
    {
        public string Qq = "", Nickname = "", Role = "user";
        public bool HasPassword;   // 是否已设置门户密码
        /// <summary>
        /// Role must equal "admin" exactly. Any other value, including a different letter case,
        /// counts as an ordinary user.
        /// </summary>
        public bool IsAdmin { get { return Role == "admin"; } }
        public string RoleText { get { return IsAdmin ? "管理员" : "普通用户"; } }
    }

    public class RoomInfo
    {
        public string Code = "", Name = "", OwnerQq = "";
        public string JoinAddr = "";
        public string Status = "";
        public int RemotePort;
        public int Players;
        public bool Unlimited;
        public string CreatedAt = "", ExpiresAt = "";
        public int RemainingSec;
        public bool IsActive { get { return Status == "active"; } }
        public string StatusText
        {
            // Besides "active", only "expired" gets its own label. Every other value, including an
            // empty Status, shows as stopped.
            get { return IsActive ? "在线" : (Status == "expired" ? "已到期" : "已停止"); }
        }
    }

    public class ConnInfo
    {
        public string RoomCode = "", RoomName = "";
        public string JoinAddr = "";
        public string ServerAddr = "";
        public int ServerPort;
        public int RemotePort;
        public string User = "", Token = "", ProxyName = "", BandwidthLimit = "";
        public RoomInfo Room = new RoomInfo();
    }

    public class PortalStats
    {
        public string UpdatedAt = "";
        public int Total, Active, PoolTotal, PoolUsed, PoolFree, OnlineTunnels;
    }

    // 服主的开房额度
    public class QuotaInfo
    {
        public bool Available;
        /// <summary>
        /// Line reads these two flags to leave out a part, so a missing pool or daily figure never
        /// prints as zero.
        /// </summary>
        public bool HasPool, HasDailyLeft;           // 解析时是否取到对应字段
        public bool Unlimited;
        public int UserMaxActive, UserMaxHours, UserDefaultHours;
        public int UserDailyOpens;
        public int PoolTotal, PoolUsable, PoolUsed, PoolFree;
        public int MaxHours, DefaultHours;          // 全局的时长上限和默认值
        public int ActiveNow, DailyUsed, DailyLeft;
        public string ResetAt = "";

        // 能不能再开一间：不限或额度不可用时放行，否则看当前活跃房间数
        public bool CanOpenMore()
        {
            if (Unlimited) return true;
            if (!Available) return true;   // 额度信息不可用时不卡
            // A UserMaxActive below 1 is treated as a cap of 1. With 0 configured and ActiveNow at
            // 1, no further room is allowed.
            int cap = (UserMaxActive >= 1) ? UserMaxActive : 1;
            return ActiveNow < cap;
        }

        // 可开时长上限：不限时优先全局上限，否则优先用户上限
        public int HoursCap()
        {
            int g = (MaxHours >= 1) ? MaxHours : 0;
            int u = (UserMaxHours >= 1) ? UserMaxHours : 0;
            // Example: MaxHours 72 and UserMaxHours 24 give 24 normally and 72 when Unlimited. If
            // neither value is 1 or more, the result is 0.
            if (Unlimited) return (g > 0) ? g : (u > 0) ? u : 0;
            return (u > 0) ? u : (g > 0) ? g : 0;
        }

        // 默认小时
        public int DefaultHoursForUi()
        {
            int g = (DefaultHours >= 1) ? DefaultHours : 0;
            int u = (UserDefaultHours >= 1) ? UserDefaultHours : 0;
            if (Unlimited) return (g > 0) ? g : (u > 0) ? u : 1;
            // Same precedence as HoursCap, but the final fallback is 1 hour instead of 0.
            return (u > 0) ? u : (g > 0) ? g : 1;
        }

        public string Line()
        {
            var parts = new System.Text.StringBuilder();
            // Example: PoolFree 3, PoolTotal 10, not unlimited and DailyLeft 2 give 隧道 3/10 可用 ·
            // 今天还能开 2 次. With HasPool, Unlimited and HasDailyLeft all false, the line is empty.
            if (HasPool) parts.Append("隧道 ").Append(PoolFree).Append("/").Append(PoolTotal).Append(" 可用");
            if (Unlimited) {
                if (parts.Length > 0) parts.Append(" · ");
                parts.Append("管理员：开房次数不限");
            } else if (HasDailyLeft) {
                if (parts.Length > 0) parts.Append(" · ");
                parts.Append("今天还能开 ").Append(DailyLeft).Append(" 次");
            }
            return parts.ToString();
        }
    }
}
