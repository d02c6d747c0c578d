/*
 * Tests MiniJson, which pulls single values out of a JSON body by top-level key and returns empty
 * strings or the caller's default instead of failing on bad input.
 */
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class MiniJsonTests
    {
        [Fact]
        public void ReadsOnlyTopLevelKeys()
        {
            // The nested room object has its own code key and strings holding braces and a quote,
            // none of which may confuse the scan for the top-level code.
            string body = "{\"room\":{\"code\":\"ROOM-1\",\"s\":\"}\\\"{\"},\"list\":[{\"a\":1},2,{\"b\":\"]\"}],"
                + "\"code\":\"ALREADY_ACTIVE\",\"n\":\"42\",\"f\":7.9,\"big\":9999999999,\"qq\":12345,\"t\":\"a\\u4e2d\\n\",\"x\":null,\"on\":1}";
            Assert.Equal("ALREADY_ACTIVE", MiniJson.Str(body, "code"));
            Assert.Equal("{\"code\":\"ROOM-1\",\"s\":\"}\\\"{\"}", MiniJson.Section(body, "room"));
            Assert.Equal(new[] { "{\"a\":1}", "{\"b\":\"]\"}" }, MiniJson.Objects(MiniJson.Section(body, "list")).ToArray());
            Assert.Equal(42, MiniJson.Int(body, "n", 0));
            // 7.9 truncates to 7, and 9999999999, beyond int range, falls back to the default.
            Assert.Equal(7, MiniJson.Int(body, "f", 0));
            Assert.Equal(-1, MiniJson.Int(body, "big", -1));
            Assert.Equal("12345", MiniJson.Str(body, "qq"));
            Assert.Equal("a中\n", MiniJson.Str(body, "t"));
            // Str gives empty for null and for an object value; Section gives empty for a string
            // value.
            Assert.Equal("", MiniJson.Str(body, "x"));
            Assert.Equal("", MiniJson.Str(body, "room"));
            Assert.Equal("", MiniJson.Section(body, "code"));
            // Bool is true for 1 and false for a string value.
            Assert.True(MiniJson.Bool(body, "on"));
            Assert.False(MiniJson.Bool(body, "code"));
        }

        [Fact]
        public void BadInputGivesDefaults()
        {
            foreach (string bad in new[] { null, "", "[1]", "{\"a\":\"open", "{\"a\" 1}" })
            {
                Assert.Equal("", MiniJson.Str(bad, "a"));
                Assert.Equal(5, MiniJson.Int(bad, "a", 5));
                Assert.False(MiniJson.Bool(bad, "a"));
                Assert.Equal("", MiniJson.Section(bad, "a"));
            }
            Assert.Empty(MiniJson.Objects(""));
        }
    }
}
