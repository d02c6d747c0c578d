/*
 * Table test of HumanText.RoomRemaining: a null room, an unlimited one, expired and stopped rooms
 * whose seconds don't matter, and active rooms at the edges 0, 59, 3599, 3600, 5400 (hours and
 * minutes) and 90000 (25 hours, so days and hours).
 */
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class HumanTextTests
    {
        [Theory]
        [InlineData(null, false, 0, "—")]
        [InlineData("active", true, 0, "不限时")]
        [InlineData("expired", false, 100, "已到期")]
        [InlineData("stopped", false, 100, "—")]
        [InlineData("active", false, 0, "即将到期")]
        [InlineData("active", false, 59, "不到 1 分钟")]
        [InlineData("active", false, 3599, "59 分钟")]
        [InlineData("active", false, 3600, "1 小时")]
        [InlineData("active", false, 5400, "1 小时 30 分")]
        [InlineData("active", false, 90000, "1 天 1 小时")]
        public void RoomRemaining(string status, bool unlimited, int sec, string text)
        {
            RoomInfo r = null;
            // A null status stands for no room at all, so RoomRemaining gets null.
            if (status != null) { r = new RoomInfo(); r.Status = status; r.Unlimited = unlimited; r.RemainingSec = sec; }
            Assert.Equal(text, HumanText.RoomRemaining(r));
        }
    }
}
