/*
 * Checks PortalParse's JSON readers against hand-written reply bodies, with no server involved.
 * Each test feeds short JSON strings to one parser and asserts the result. Room, OpenQuota and
 * Stats give null when the input does not fit. Rooms, Conn and User give objects with empty or
 * zero fields instead, and Quota and Limits do the same when their fields are absent. The tests
 * share no state and can run in any order.
 */
using System;
using System.Globalization;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class PortalParseTests
    {
        [Fact]
        public void Room_NullWhenNotAnObject_RemainingFromExpiresAt()
        {
            Assert.Null(PortalParse.Room(null));
            Assert.Null(PortalParse.Room(" "));
            Assert.Null(PortalParse.Room("[{\"code\":\"ABCD-123456\"}]"));

            // The expiry is one hour ahead in UTC with a literal Z. By the time Room computes
            // RemainingSec it is a little under 3600, and the 3500 lower bound leaves room for a
            // slow run.
            string exp = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            RoomInfo r = PortalParse.Room("{\"status\":\"active\",\"expiresAt\":\"" + exp + "\"}");
            Assert.InRange(r.RemainingSec, 3500, 3600);
            // An expiry in the past gives 0, not a negative count.
            Assert.Equal(0, PortalParse.Room("{\"expiresAt\":\"2000-01-01T00:00:00Z\"}").RemainingSec);
            // An explicit remainingSec of 5 wins over an expiresAt an hour away.
            Assert.Equal(5, PortalParse.Room("{\"remainingSec\":5,\"expiresAt\":\"" + exp + "\"}").RemainingSec);
        }

        [Fact]
        public void ListsConnAndUser_NeverNull()
        {
            Assert.Empty(PortalParse.Rooms("{\"ok\":true}"));
            // Only the object element counts: the number 1 and the null in the rooms array are
            // skipped, so one RoomInfo comes back.
            Assert.Single(PortalParse.Rooms("{\"rooms\":[1,{\"code\":\"ABCD-123456\"},null]}"));

            // Empty text still gives a ConnInfo with a non-null Room and zero ports, so fields can
            // be read without null checks.
            ConnInfo c = PortalParse.Conn("");
            Assert.NotNull(c.Room);
            Assert.Equal(0, c.RemotePort);
            c = PortalParse.Conn("{\"code\":\"ABCD-123456\",\"name\":\"n\",\"room\":{\"code\":\"ABCD-123456\"}}");
            Assert.Equal("ABCD-123456", c.RoomCode);
            Assert.Equal("n", c.RoomName);

            // qq sent as a JSON number comes back as the string "12345", and an empty role falls
            // back to "user".
            PortalUser u = PortalParse.User("{\"qq\":12345,\"role\":\"\",\"hasPassword\":true}");
            Assert.Equal("12345", u.Qq);
            Assert.Equal("user", u.Role);
            Assert.True(u.HasPassword);
            // hasPassword at the top level counts even when the user fields sit inside a nested
            // "user" object.
            Assert.True(PortalParse.User("{\"user\":{\"qq\":\"1\"},\"hasPassword\":true}").HasPassword);
            Assert.Equal("", PortalParse.User(null).Qq);
            // A token nested under "user" is not picked up, so LoginToken gives "".
            Assert.Equal("", PortalParse.LoginToken("{\"user\":{\"token\":\"x\"}}"));
        }

        [Fact]
        public void Quota_FlatAndNestedForms_PresenceFlags()
        {
            // With no quota fields Available is false, yet CanOpenMore stays true, so missing data
            // does not block opening a room.
            QuotaInfo none = PortalParse.Quota("{\"ok\":true}");
            Assert.False(none.Available);
            Assert.True(none.CanOpenMore());

            // Pool, per-user and daily fields are all present here and CanOpenMore is false. Line
            // joins poolFree/poolTotal (0/10) with dailyLeft (0).
            QuotaInfo flat = PortalParse.Quota("{\"poolTotal\":10,\"poolFree\":0,\"userMaxActive\":2,\"activeNow\":2,\"dailyLeft\":0}");
            Assert.True(flat.Available && flat.HasPool && flat.HasDailyLeft);
            Assert.False(flat.CanOpenMore());
            Assert.Equal("隧道 0/10 可用 · 今天还能开 0 次", flat.Line());

            // maxHours nested under quota.user is found, so HoursCap gives 3 while the pool and
            // daily-left flags stay false.
            QuotaInfo nested = PortalParse.Quota("{\"quota\":{\"user\":{\"maxHours\":3}}}");
            Assert.True(nested.Available);
            Assert.False(nested.HasPool || nested.HasDailyLeft);
            Assert.Equal(3, nested.HoursCap());
        }

        [Fact]
        public void OptionalSections()
        {
            // OpenQuota and Stats return null when their section is absent, unlike Quota and
            // Limits; Stats reads a flat "active" field.
            Assert.Null(PortalParse.OpenQuota("{\"ok\":true,\"code\":\"ABCD-123456\"}"));
            Assert.Null(PortalParse.Stats("{\"ok\":true}"));
            Assert.Equal(4, PortalParse.Stats("{\"active\":4}").Active);
            Assert.Equal(0, PortalParse.Limits("{\"ok\":false}").UserMaxHours);
        }
    }
}
