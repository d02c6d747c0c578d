/*
 * Parses a version manifest and checks that the latest ids are read and that only version entries
 * with a real id are kept, in file order.
 */
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McManifestTests
    {
        [Fact]
        public void ReadsLatestAndVersionsInOrder()
        {
            // Single quotes become double quotes before parsing; the entry whose id is a blank and
            // the bare number 5 are both dropped, which leaves two versions.
            McManifest m = McManifest.Parse(McJson.Parse(("{'latest':{'release':'1.21','snapshot':'24w01a'},'versions':["
                + "{'id':'24w01a','type':'snapshot','url':'u1','releaseTime':'2024-01-03T00:00:00+00:00','sha1':'s1'},"
                + "{'id':' ','type':'release'},5,"
                + "{'id':'1.21','type':'release','url':'u2','releaseTime':'2024-06-13T08:24:03+00:00','sha1':'s2'}]}").Replace('\'', '"')));
            Assert.Equal("1.21", m.LatestRelease);
            Assert.Equal("24w01a", m.LatestSnapshot);
            Assert.Equal(2, m.Versions.Count);
            Assert.Equal("snapshot", m.Versions[0].Type);
            Assert.Equal("u2", m.Versions[1].Url);
            Assert.Equal("s2", m.Versions[1].Sha1);
            Assert.Equal("2024-06-13T08:24:03+00:00", m.Versions[1].ReleaseTime);
            // A null document yields an empty Versions list, not null.
            Assert.Empty(McManifest.Parse(null).Versions);
        }
    }
}
