/*
 * Checks that UpdateInfo.TryParse turns a release manifest into its version, notes, package
 * entries and mandatory rule, and that each kind of bad manifest is refused with info null and an
 * error naming the reason.
 */
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class UpdateInfoTests
    {
        /// <summary>
        /// Sixty-four hex digits; the manifest carries them upper-cased and the parsed Sha256 must
        /// come back in this lower-case form.
        /// </summary>
        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void ManifestIsRead()
        {
            // Notes contain escaped quotes and a newline between array items, so strings must be
            // unescaped and whitespace skipped; setup lacks size and sha256.
            string json = "{\"version\":\"3.9.0\",\"minVersion\":\"3.8.5\",\"mandatory\":false,\"releasedAt\":\"2026-01-01\","
                + "\"notes\":[\"修复 \\\"登录\\\"\",\n \"新功能\"],"
                + "\"files\":{\"portable\":{\"name\":\"p.zip\",\"url\":\"/dl/p.zip\",\"size\":1234,\"sha256\":\"" + Sha.ToUpperInvariant() + "\"},"
                + "\"setup\":{\"name\":\"s.exe\",\"url\":\"/dl/s.exe\"}}}";
            UpdateInfo info; string err;
            Assert.True(UpdateInfo.TryParse(json, out info, out err), err);
            Assert.Equal("3.9.0", info.Version);
            Assert.Equal(2, info.Notes.Count);
            Assert.Equal("修复 \"登录\"", info.Notes[0]);
            Assert.True(info.Portable.Usable);
            Assert.Equal(1234, info.Portable.Size);
            Assert.Equal(Sha, info.Portable.Sha256);
            // Setup has only name and url, and that leaves it unusable while portable, with size
            // and hash, is usable.
            Assert.False(info.Setup.Usable);
            // With minVersion 3.8.5, a running 3.8.4 is below it and must update even though
            // mandatory is false, while 3.8.5 itself need not.
            Assert.True(info.IsMandatoryFor("3.8.4"));
            Assert.False(info.IsMandatoryFor("3.8.5"));
            // Parts compare as numbers, so 10 beats 9, where a plain string compare would rank
            // "3.10.0" lower.
            Assert.True(UpdateInfo.Compare("3.10.0", "3.9.9") > 0);
        }

        /// <summary>
        /// Each case fails at a different stage: empty text, a non-object, no files section, a
        /// non-numeric version, and files whose only entry lacks size and hash.
        /// </summary>
        [Theory]
        [InlineData("", "清单是空的")]
        [InlineData("[1]", "清单不是 JSON 对象")]
        [InlineData("{\"version\":\"3.9.0\"}", "清单缺 files 段")]
        [InlineData("{\"version\":\"v3.x\",\"files\":{}}", "version 不是数字版本号")]
        [InlineData("{\"version\":\"3.9.0\",\"files\":{\"portable\":{\"name\":\"p.zip\",\"url\":\"/dl/p.zip\"}}}", "portable/setup 都不能用")]
        public void BadManifestsAreRefusedWithAReason(string json, string reason)
        {
            UpdateInfo info; string err;
            Assert.False(UpdateInfo.TryParse(json, out info, out err));
            // A refused manifest leaves info null rather than half-filled.
            Assert.Null(info);
            Assert.Contains(reason, err);
        }
    }
}
