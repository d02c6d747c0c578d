using System;
using System.Collections.Generic;
using System.Text;

namespace McRoomLauncher
{
    // 门户 /api/res/* 代理回包里的三种对象：搜索结果一条、项目详情、项目的一个版本。
    // 门户会改写上游数据，所以每个字段先认 snake_case，再认 camelCase，取第一个非空值。
    // Parse 拿到的是单个对象的原文；坏 JSON / 缺键一律给默认值，从不抛异常。

    /// <summary>/api/res/search 的 hits[] 里一条。</summary>
    public class ResItem
    {
        public string Key = "";          // slug，展开详情 / AutomationId 用；空的条目不显示
        public string TitleText = "";
        public string TitleZh = "";
        public string Type = "";
        public string Description = "";
        public string Author = "";
        public int Downloads;
        public string IconUrl = "";
        public string Updated = "";      // ISO 时间原文

        public static ResItem Parse(string json)
        {
            ResItem h = new ResItem();
            try
            {
                h.Key = First(json, "slug", "project_id", "projectId", "id", "key");
                h.TitleText = First(json, "title", "name");
                if (h.TitleText.Length == 0) h.TitleText = h.Key;
                h.TitleZh = First(json, "title_zh", "titleZh", "name_zh", "zh_name");
                h.Type = First(json, "project_type", "projectType", "type");
                h.Description = First(json, "description", "summary");
                h.Author = First(json, "author");
                h.Downloads = MiniJson.Int(json, "downloads", 0);
                h.IconUrl = First(json, "icon_url", "iconUrl");
                h.Updated = First(json, "date_modified", "dateModified", "updated", "date_updated");
            }
            catch { }
            return h;
        }

        // 依次试每个键，第一个去掉空白后非空的值为准（三个解析器共用）
        internal static string First(string json, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                string s = MiniJson.Str(json, keys[i]).Trim();
                if (s.Length > 0) return s;
            }
            return "";
        }

        // 从一段 JSON 数组文本里抠出所有字符串值（从 PanelRes 挪来，解析器不依赖 WPF）
        public static List<string> Strings(string arrayBody)
        {
            List<string> outList = new List<string>();
            if (arrayBody == null) return outList;
            int i = 0;
            while (i < arrayBody.Length)
            {
                int open = arrayBody.IndexOf('"', i);
                if (open < 0) break;
                StringBuilder sb = new StringBuilder();
                int j = open + 1;
                while (j < arrayBody.Length && arrayBody[j] != '"')
                {
                    if (arrayBody[j] == '\\' && j + 1 < arrayBody.Length)
                    {
                        j++;
                        sb.Append(arrayBody[j]);
                    }
                    else sb.Append(arrayBody[j]);
                    j++;
                }
                outList.Add(sb.ToString());
                // Continuing after the closing quote means the next search starts outside this
                // string. An unterminated string ends the loop because j has reached the end.
                i = j + 1;
            }
            return outList;
        }

        // 字符串数组：snake_case 没有就试 camelCase
        internal static List<string> List(string json, string snake, string camel)
        {
            List<string> l = Strings(MiniJson.Section(json, snake));
            return l.Count > 0 ? l : Strings(MiniJson.Section(json, camel));
        }
    }

    /// <summary>/api/res/project 的 project 对象。</summary>
    public class ResProject
    {
        public string Title = "";        // 原样的 title（空 = 门户没取到）
        public string TitleText = "";    // 显示用：title → slug → id
        public string TitleZh = "";
        public string Description = "";
        public string DescZh = "";
        public string Body = "";         // markdown 正文
        public string Type = "";
        public int Downloads;
        public int Followers;
        public List<string> Authors = new List<string>();
        public string LicenseName = "";
        public List<string> GameVersions = new List<string>();
        public List<string> Loaders = new List<string>();
        public string IconUrl = "";
        public string PageUrl = "";

        public static ResProject Parse(string json)
        {
            ResProject p = new ResProject();
            try
            {
                string slug = ResItem.First(json, "slug", "id", "project_id", "projectId");
                p.Title = ResItem.First(json, "title", "name");
                p.TitleText = p.Title.Length > 0 ? p.Title : slug;
                p.TitleZh = ResItem.First(json, "title_zh", "titleZh", "name_zh", "zh_name");
                p.Description = ResItem.First(json, "description", "summary");
                p.DescZh = ResItem.First(json, "description_zh", "descZh", "desc_zh", "descriptionZh");
                p.Body = MiniJson.Str(json, "body");
                p.Type = ResItem.First(json, "project_type", "projectType", "type");
                p.Downloads = MiniJson.Int(json, "downloads", 0);
                p.Followers = MiniJson.Int(json, "followers", MiniJson.Int(json, "follows", 0));
                p.Authors = ResItem.Strings(MiniJson.Section(json, "authors"));
                if (p.Authors.Count == 0)
                {
                    string author = ResItem.First(json, "author");
                    if (author.Length > 0) p.Authors.Add(author);
                }
                // license 可能是 {id,name} 对象，也可能直接是字符串
                string license = MiniJson.Section(json, "license");
                p.LicenseName = license.Length > 0
                    ? ResItem.First(license, "name", "id")
                    : ResItem.First(json, "license_name", "licenseName", "license");
                p.GameVersions = ResItem.List(json, "game_versions", "gameVersions");
                p.Loaders = ResItem.Strings(MiniJson.Section(json, "loaders"));
                p.IconUrl = ResItem.First(json, "icon_url", "iconUrl");
                p.PageUrl = ResItem.First(json, "page_url", "pageUrl", "url");
                if (!p.PageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !p.PageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    p.PageUrl = slug.Length > 0
                        ? "https://modrinth.com/" + (p.Type.Length > 0 ? p.Type : "project") + "/" + slug
                        : "";
                }
            }
            catch { }
            return p;
        }
    }

    /// <summary>/api/res/versions 的 versions[] 里一条。</summary>
    public class ResVersion
    {
        public string Id = "";
        public string VersionNumber = "";
        public string DisplayName = "";  // name → 版本号 → id
        public string Type = "";         // release / beta / alpha
        public string Published = "";    // ISO 时间原文
        public List<string> GameVersions = new List<string>();
        public List<string> Loaders = new List<string>();
        public string FileName = "";
        public string FileUrl = "";
        public int FileSize;

        public static ResVersion Parse(string json)
        {
            ResVersion v = new ResVersion();
            try
            {
                v.Id = ResItem.First(json, "id");
                v.VersionNumber = ResItem.First(json, "version_number", "versionNumber");
                v.DisplayName = ResItem.First(json, "name");
                if (v.DisplayName.Length == 0) v.DisplayName = v.VersionNumber.Length > 0 ? v.VersionNumber : v.Id;
                v.Type = ResItem.First(json, "version_type", "versionType", "type");
                v.Published = ResItem.First(json, "date_published", "datePublished", "published");
                v.GameVersions = ResItem.List(json, "game_versions", "gameVersions");
                v.Loaders = ResItem.Strings(MiniJson.Section(json, "loaders"));

                // 主文件：files[] 里标了 primary 的那个，没有就取第一个；没有 files 就看平铺的键
                string file = "";
                foreach (string f in MiniJson.Objects(MiniJson.Section(json, "files")))
                {
                    if (file.Length == 0) file = f;
                    if (MiniJson.Bool(f, "primary")) { file = f; break; }
                }
                if (file.Length > 0)
                {
                    v.FileUrl = ResItem.First(file, "url");
                    v.FileName = ResItem.First(file, "filename");
                    v.FileSize = MiniJson.Int(file, "size", 0);
                }
                else
                {
                    v.FileUrl = ResItem.First(json, "file_url", "fileUrl");
                    v.FileName = ResItem.First(json, "file_name", "fileName");
                    v.FileSize = MiniJson.Int(json, "file_size", MiniJson.Int(json, "fileSize", 0));
                }
            }
            catch { }
            return v;
        }
    }
}
