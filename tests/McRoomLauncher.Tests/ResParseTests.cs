/*
 * Fetches search, project and versions replies from the portal.exe process that PortalStub starts
 * and checks the parsed fields. Each body is cut to its "hits", "project" or "versions" part with
 * MiniJson.Section, split into element texts by MiniJson.Objects, and handed to ResItem,
 * ResProject or ResVersion.Parse. A second test feeds hand-written JSON to check the fallbacks:
 * title from slug, a single author, and primary-versus-first file. A third feeds broken text and
 * expects empty objects. The class joins the "PortalClient.Base" collection because its
 * constructor writes that static field.
 */
using System.Collections.Generic;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    // The portal stand-in's /api/res/* replies, read the way PanelRes reads them: Section + Objects + Parse.
    [Collection("PortalClient.Base")]
    public class ResParseTests
    {
        /// <summary>
        /// xUnit passes in the shared PortalStub fixture. Setting the static Base here points every
        /// PortalClient call in these tests at that process.
        /// </summary>
        public ResParseTests(PortalStub portal) { PortalClient.Base = portal.Base; }

        [Fact]
        public void SearchProjectAndVersionsFromThePortal()
        {
            // The query is empty with limit=20, yet exactly two hits are expected, so these
            // assertions depend on the data portal.exe returns.
            PortalReply r = PortalClient.ResGet("/api/res/search?type=mod&sort=downloads&limit=20&offset=0&q=");
            Assert.True(r.Ok, r.Error);
            List<ResItem> hits = new List<ResItem>();
            // Section takes the "hits" value from the body, Objects yields each element as its own
            // JSON text, and Parse builds one ResItem per element.
            foreach (string o in MiniJson.Objects(MiniJson.Section(r.Body, "hits"))) hits.Add(ResItem.Parse(o));
            Assert.Equal(2, hits.Count);
            ResItem h = hits[0];
            Assert.Equal("swift-chunks", h.Key);
            Assert.Equal("Swift Chunks", h.TitleText);
            Assert.Equal("快速区块", h.TitleZh);
            Assert.Equal("mod", h.Type);
            Assert.Equal("blockwright", h.Author);
            Assert.Equal(182000, h.Downloads);
            Assert.Equal("2025-11-02T08:00:00Z", h.Updated);
            Assert.Equal("cozy-minimap", hits[1].Key);

            PortalReply pr = PortalClient.ResGet("/api/res/project?id=swift-chunks");
            Assert.True(pr.Ok, pr.Error);
            // The "project" value is a single object, so it goes to Parse directly without
            // Objects.
            ResProject p = ResProject.Parse(MiniJson.Section(pr.Body, "project"));
            Assert.Equal("Swift Chunks", p.Title);
            Assert.Equal("让低配电脑更快加载和渲染区块。", p.DescZh);
            // Body is long Markdown text; only its leading heading line is checked.
            Assert.StartsWith("# Swift Chunks\n", p.Body);
            Assert.Equal(3100, p.Followers);
            // Authors, GameVersions and Loaders are lists kept in reply order and compared element
            // by element.
            Assert.Equal(new List<string> { "blockwright", "tessa" }, p.Authors);
            Assert.Equal("MIT License", p.LicenseName);
            Assert.Equal(new List<string> { "1.20.1", "1.21.1" }, p.GameVersions);
            Assert.Equal(new List<string> { "fabric", "neoforge" }, p.Loaders);
            // page_url is empty: the project's page is built from its type and slug
            Assert.Equal("https://modrinth.com/mod/swift-chunks", p.PageUrl);

            PortalReply vr = PortalClient.ResGet("/api/res/versions?project=swift-chunks&limit=10");
            Assert.True(vr.Ok, vr.Error);
            List<ResVersion> vs = new List<ResVersion>();
            foreach (string o in MiniJson.Objects(MiniJson.Section(vr.Body, "versions"))) vs.Add(ResVersion.Parse(o));
            Assert.Equal(2, vs.Count);
            // vs[1] is the second version in the reply, the beta one.
            ResVersion v = vs[1];
            Assert.Equal("0.6.0-beta.1", v.VersionNumber);
            Assert.Equal("Swift Chunks 0.6.0 beta 1", v.DisplayName);
            Assert.Equal("beta", v.Type);
            Assert.Equal("2025-08-20T08:00:00Z", v.Published);
            Assert.Equal(new List<string> { "fabric" }, v.Loaders);
            Assert.Equal("swift-chunks-0.6.0-beta.1.jar", v.FileName);
            Assert.Equal(900001, v.FileSize);
            // The expected FileUrl is built from PortalClient.Base with its trailing slash
            // trimmed, so it changes with the port PortalStub picked for this run.
            Assert.Equal(PortalClient.Base.TrimEnd('/') + "/dl/res/swift-chunks-0.6.0-beta.1.jar", v.FileUrl);
        }

        [Fact]
        public void FallbacksAndFileShapes()
        {
            // With no title, Title stays "" while TitleText falls back to the slug "abc". A single
            // "author" string becomes a one-item Authors list. A non-empty page_url is used as is
            // rather than being built from type and slug.
            ResProject p = ResProject.Parse("{\"slug\":\"abc\",\"author\":\"solo\",\"page_url\":\"https://x.test/p/abc\"}");
            Assert.Equal("", p.Title);
            Assert.Equal("abc", p.TitleText);
            Assert.Equal(new List<string> { "solo" }, p.Authors);
            Assert.Equal("https://x.test/p/abc", p.PageUrl);

            // Two files are given and only the second is marked primary. Its url and size are
            // taken even though it is not first, and DisplayName falls back to the id "v1" since
            // no name or number is given.
            ResVersion primary = ResVersion.Parse("{\"id\":\"v1\",\"files\":[{\"url\":\"https://cdn/src.jar\",\"filename\":\"src.jar\",\"size\":1}," +
                "{\"url\":\"https://cdn/a.jar\",\"filename\":\"a.jar\",\"size\":2048,\"primary\":true}]}");
            Assert.Equal("v1", primary.DisplayName);
            Assert.Equal("https://cdn/a.jar", primary.FileUrl);
            Assert.Equal(2048, primary.FileSize);
            // With no primary flag the first file wins, and version_number "3.0" is used for
            // DisplayName ahead of the id.
            ResVersion first = ResVersion.Parse("{\"id\":\"v2\",\"version_number\":\"3.0\",\"files\":[{\"url\":\"https://cdn/b.jar\",\"filename\":\"b.jar\"},{\"url\":\"https://cdn/c.jar\"}]}");
            Assert.Equal("3.0", first.DisplayName);
            Assert.Equal("b.jar", first.FileName);
        }

        [Fact]
        public void BrokenOrMissingTextGivesEmptyObjectsWithoutThrowing()
        {
            // The inputs cover null, empty, an unclosed object, a top-level array, a cut-off
            // string value and a cut-off nested array.
            foreach (string bad in new string[] { null, "", "{", "[1,2]", "{\"title\":\"x", "{\"files\":[{\"url\":" })
            {
                ResItem h = ResItem.Parse(bad);
                ResProject p = ResProject.Parse(bad);
                ResVersion v = ResVersion.Parse(bad);
                // Joining the fields checks all three are "" in one assertion. Reading Count on
                // each list also shows the lists are non-null.
                Assert.Equal("", h.Key + h.TitleText + h.Updated);
                Assert.Equal(0, p.Authors.Count + p.GameVersions.Count + p.Loaders.Count);
                Assert.Equal("", p.PageUrl);
                Assert.Equal(0, v.GameVersions.Count + v.Loaders.Count);
                Assert.Equal("", v.FileUrl + v.DisplayName);
            }
        }
    }
}
