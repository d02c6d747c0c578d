using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class MiniJsonTests
    {
        [Fact]
        public void LooksOnlyAtTopLevelKeys()
        {
            string body = "{\"room\":{\"code\":\"ROOM-1\",\"s\":\"}\\\"{\"},\"code\":\"ALREADY_ACTIVE\",\"n\":42}";
            Assert.Equal("ALREADY_ACTIVE", MiniJson.Str(body, "code"));
            Assert.Equal(42, MiniJson.Int(body, "n", 0));
            Assert.Equal("{\"code\":\"ROOM-1\",\"s\":\"}\\\"{\"}", MiniJson.Section(body, "room"));
        }
    }
}
