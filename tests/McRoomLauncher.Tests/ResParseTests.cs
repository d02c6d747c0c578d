using System.Collections.Generic;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    // The portal's /api/res/* replies, read the way PanelRes reads them: Section + Objects + Parse.
    public class ResParseTests
    {
        [Fact]
        public void SearchHitsKeepTheirOwnKeysNotNestedOnes()
        {
            string body = "{\"ok\":true,\"total\":2,\"hits\":[" +
                "{\"gallery\":[{\"title\":\"shot\",\"slug\":\"x\"}],\"slug\":\"sodium\",\"project_id\":\"AANobbMI\"," +
                "\"title\":\"Sodium\",\"title_zh\":\"钠\",\"project_type\":\"mod\",\"description\":\"fast\"," +
                "\"author\":\"jelly\",\"downloads\":123456,\"icon_url\":\"https://cdn/x.png\",\"date_modified\":\"2025-03-01T10:00:00Z\"}," +
                "{\"projectId\":\"P2\",\"name\":\"Camel\",\"titleZh\":\"驼峰\",\"type\":\"shader\",\"iconUrl\":\"u\",\"updated\":\"2024-01-02\"}]}";
            List<ResItem> hits = new List<ResItem>();
            foreach (string o in MiniJson.Objects(MiniJson.Section(body, "hits"))) hits.Add(ResItem.Parse(o));

            Assert.Equal(2, hits.Count);
            ResItem a = hits[0];
            Assert.Equal("sodium", a.Key);
            Assert.Equal("Sodium", a.TitleText);
            Assert.Equal("钠", a.TitleZh);
            Assert.Equal("mod", a.Type);
            Assert.Equal("jelly", a.Author);
            Assert.Equal(123456, a.Downloads);
            Assert.Equal("https://cdn/x.png", a.IconUrl);
            Assert.Equal("2025-03-01T10:00:00Z", a.Updated);
            ResItem b = hits[1];
            Assert.Equal("P2", b.Key);
            Assert.Equal("Camel", b.TitleText);
            Assert.Equal("驼峰", b.TitleZh);
            Assert.Equal("shader", b.Type);
            Assert.Equal("2024-01-02", b.Updated);
            Assert.Equal("", b.Description);
        }

        [Fact]
        public void ProjectReadsListsLicenceAndBuildsThePageUrl()
        {
            string body = "{\"ok\":true,\"project\":{\"slug\":\"sodium\",\"title\":\"Sodium\",\"description\":\"fast\"," +
                "\"description_zh\":\"更快\",\"body\":\"# Hi\\nline\",\"project_type\":\"mod\",\"downloads\":99,\"followers\":7," +
                "\"authors\":[\"jelly\",\"cat\"],\"license\":{\"id\":\"LGPL-3.0\",\"name\":\"GNU LGPL\"}," +
                "\"game_versions\":[\"1.20.1\",\"1.21\"],\"loaders\":[\"fabric\",\"quilt\"]}}";
            ResProject p = ResProject.Parse(MiniJson.Section(body, "project"));

            Assert.Equal("Sodium", p.Title);
            Assert.Equal("更快", p.DescZh);
            Assert.Equal("# Hi\nline", p.Body);
            Assert.Equal(7, p.Followers);
            Assert.Equal(new List<string> { "jelly", "cat" }, p.Authors);
            Assert.Equal("GNU LGPL", p.LicenseName);
            Assert.Equal(new List<string> { "1.20.1", "1.21" }, p.GameVersions);
            Assert.Equal(new List<string> { "fabric", "quilt" }, p.Loaders);
            Assert.Equal("https://modrinth.com/mod/sodium", p.PageUrl);

            ResProject flat = ResProject.Parse("{\"id\":\"abc\",\"author\":\"solo\",\"license\":\"MIT\",\"url\":\"https://x.test/p/abc\"}");
            Assert.Equal("", flat.Title);
            Assert.Equal("abc", flat.TitleText);
            Assert.Equal(new List<string> { "solo" }, flat.Authors);
            Assert.Equal("MIT", flat.LicenseName);
            Assert.Equal("https://x.test/p/abc", flat.PageUrl);
        }

        [Fact]
        public void VersionTakesThePrimaryFileElseTheFirstElseFlatKeys()
        {
            string body = "{\"ok\":true,\"versions\":[" +
                "{\"id\":\"v1\",\"version_number\":\"0.5.3\",\"name\":\"Sodium 0.5.3\",\"version_type\":\"release\"," +
                "\"date_published\":\"2024-05-01T00:00:00Z\",\"game_versions\":[\"1.20.1\"],\"loaders\":[\"fabric\"]," +
                "\"files\":[{\"url\":\"https://cdn/a-sources.jar\",\"filename\":\"a-sources.jar\",\"size\":10,\"primary\":false}," +
                "{\"url\":\"https://cdn/a.jar\",\"filename\":\"a.jar\",\"size\":2048,\"primary\":true}]}," +
                "{\"id\":\"v2\",\"version_number\":\"0.6\",\"files\":[{\"url\":\"https://cdn/b.jar\",\"filename\":\"b.jar\",\"size\":5}]}," +
                "{\"id\":\"v3\",\"type\":\"beta\",\"fileUrl\":\"https://cdn/c.jar\",\"fileName\":\"c.jar\",\"fileSize\":77}]}";
            List<ResVersion> vs = new List<ResVersion>();
            foreach (string o in MiniJson.Objects(MiniJson.Section(body, "versions"))) vs.Add(ResVersion.Parse(o));

            Assert.Equal(3, vs.Count);
            Assert.Equal("Sodium 0.5.3", vs[0].DisplayName);
            Assert.Equal("release", vs[0].Type);
            Assert.Equal("https://cdn/a.jar", vs[0].FileUrl);
            Assert.Equal("a.jar", vs[0].FileName);
            Assert.Equal(2048, vs[0].FileSize);
            Assert.Equal(new List<string> { "fabric" }, vs[0].Loaders);
            Assert.Equal("0.6", vs[1].DisplayName);
            Assert.Equal("b.jar", vs[1].FileName);
            Assert.Equal("v3", vs[2].DisplayName);
            Assert.Equal("beta", vs[2].Type);
            Assert.Equal("https://cdn/c.jar", vs[2].FileUrl);
            Assert.Equal(77, vs[2].FileSize);
        }

        [Fact]
        public void BrokenOrMissingTextGivesEmptyObjectsWithoutThrowing()
        {
            foreach (string bad in new string[] { null, "", "{", "[1,2]", "{\"title\":\"x", "{\"files\":[{\"url\":" })
            {
                ResItem h = ResItem.Parse(bad);
                ResProject p = ResProject.Parse(bad);
                ResVersion v = ResVersion.Parse(bad);
                Assert.NotNull(h.Key);
                Assert.Equal(0, p.Authors.Count + p.GameVersions.Count + p.Loaders.Count);
                Assert.NotNull(p.PageUrl);
                Assert.Equal(0, v.GameVersions.Count + v.Loaders.Count);
                Assert.NotNull(v.FileUrl);
            }
        }
    }
}
