/*
 * Exercises McJson.Parse and the JsonValue accessors on one object that starts with a byte-order
 * mark. It also feeds a list of texts that must each give null rather than a partial value.
 */
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McJsonTests
    {
        [Fact]
        public void ParsesValuesAfterABom()
        {
            // The key s appears twice and the later value, last, is kept; the first s covers an
            // escaped quote, a Unicode escape, a surrogate-pair escape and a newline.
            JsonValue v = McJson.Parse("\uFEFF {\"s\":\"a\\\"\\u00e9\\ud83d\\ude00\\n\",\"n\":-1.5e3,\"b\":true,\"z\":null,\"a\":[{}],\"s\":\"last\"} ");
            Assert.Equal(JsonValue.K.Obj, v.Kind);
            Assert.Equal("last", v.OptString("s"));
            // Numbers are read back through OptString as their source text, exponent included, and
            // OptBool on a number returns the given default.
            Assert.Equal("-1.5e3", v.OptString("n"));
            Assert.True(v.OptBool("b", false));
            Assert.True(v.OptBool("n", true));
            Assert.Equal("", v.OptString("z"));
            Assert.Equal(JsonValue.K.Null, v.Get("z").Kind);
            Assert.Equal("", v.OptString("a"));
            Assert.Equal(JsonValue.K.Obj, v.Get("a").Arr[0].Kind);
            Assert.Null(v.Get("missing"));
            Assert.Equal("a\"\u00e9\ud83d\ude00\n", McJson.Parse("\"a\\\"\\u00e9\\ud83d\\ude00\\n\"").Str);
        }

        [Fact]
        public void InvalidTextGivesNull()
        {
            // The last case is balanced nesting 600 arrays deep, which must also be refused.
            string[] bad = { "", "  ", "{", "{\"a\":1,}", "[1 2]", "{} x", "01", "1.", "-", "\"\\x\"", "\"a\nb\"", "'a'", "tru",
                             new string('[', 600) + new string(']', 600) };
            foreach (string s in bad) Assert.Null(McJson.Parse(s));
            Assert.Null(McJson.Parse(null));
        }
    }
}
