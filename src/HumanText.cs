namespace McRoomLauncher
{
    // 给人看的短文本
    public static class HumanText
    {
        // 房间剩余时长：每次按服务端快照 RemainingSec 现算，不缓存。
        public static string RoomRemaining(RoomInfo r)
        {
            if (r == null) return "—";
            if (r.Unlimited) return "不限时";
            if (!r.IsActive) return r.Status == "expired" ? "已到期" : "—";
            int s = r.RemainingSec;
            if (s <= 0) return "即将到期";
            if (s < 60) return "不到 1 分钟";
            if (s < 3600) return (s / 60) + " 分钟";
            if (s < 86400)
            {
                int m = (s % 3600) / 60;
                return (s / 3600) + " 小时" + (m > 0 ? " " + m + " 分" : "");
            }
            return (s / 86400) + " 天 " + ((s % 86400) / 3600) + " 小时";
        }
    }
}
