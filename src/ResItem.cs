/*
 * Each Parse starts from a new instance whose fields all have defaults, fills the fields in order
 * inside a try block, and returns the instance even if reading stops partway. All three parsers
 * share two helpers on ResItem: First, which picks a value among candidate keys, and Strings,
 * which collects the quoted strings of an array section for authors, game versions and loaders.
 * ResVersion also picks one object out of files to supply the download URL, file name and size.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace McRoomLauncher
{
    // 门户 /api/res/* 代理回包里的三种对象：搜索结果一条、项目详情、项目的一个版本。
    // 键名按门户改写后的回包（snake_case）；有几个键可选时取第一个非空值。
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
                h.Key = First(json, "slug");
                h.TitleText = First(json, "title");
                // A hit without a title shows its slug; if both are blank, TitleText stays empty.
                if (h.TitleText.Length == 0) h.TitleText = h.Key;
                h.TitleZh = First(json, "title_zh");
                h.Type = First(json, "project_type");
                h.Description = First(json, "description");
                h.Author = First(json, "author");
                h.Downloads = MiniJson.Int(json, "downloads", 0);
                h.IconUrl = First(json, "icon_url");
                h.Updated = First(json, "date_modified");
            }
            catch { }
            return h;
        }

        // 依次试每个键，第一个去掉空白后非空的值为准（三个解析器共用）
        internal static string First(string json, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                // Trimmed before the emptiness test, so a whitespace-only value falls through to
                // the next key, and the trimmed text is what is returned; with no keys, or every
                // value blank, the result is the empty string.
                string s = MiniJson.Str(json, keys[i]).Trim();
                if (s.Length > 0) return s;
            }
            return "";
        }

        // 从一段 JSON 数组文本里抠出所有字符串值（从 PanelRes 挪来，解析器不依赖 WPF）
        public static List<string> Strings(string arrayBody)
        {
            // A null input gives an empty list.
            List<string> outList = new List<string>();
            if (arrayBody == null) return outList;
            int i = 0;
            while (i < arrayBody.Length)
            {
                // Only text inside double quotes is collected; brackets, commas and unquoted
                // numbers between strings are skipped over.
                int open = arrayBody.IndexOf('"', i);
                if (open < 0) break;
                StringBuilder sb = new StringBuilder();
                int j = open + 1;
                while (j < arrayBody.Length && arrayBody[j] != '"')
                {
                    // A backslash makes the next character literal, e.g. ["1.20","a\"b"] yields
                    // 1.20 and a"b.
                    if (arrayBody[j] == '\\' && j + 1 < arrayBody.Length)
                    {
                        j++;
                        sb.Append(arrayBody[j]);
                    }
                    else sb.Append(arrayBody[j]);
                    j++;
                }
                outList.Add(sb.ToString());
                // Scanning resumes after the closing quote; an unterminated last string is still
                // added with what was read.
                i = j + 1;
            }
            return outList;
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
                string slug = ResItem.First(json, "slug");
                p.Title = ResItem.First(json, "title");
                p.TitleText = p.Title.Length > 0 ? p.Title : slug;
                p.TitleZh = ResItem.First(json, "title_zh");
                p.Description = ResItem.First(json, "description");
                p.DescZh = ResItem.First(json, "description_zh");
                p.Body = MiniJson.Str(json, "body");
                p.Type = ResItem.First(json, "project_type");
                p.Downloads = MiniJson.Int(json, "downloads", 0);
                p.Followers = MiniJson.Int(json, "followers", 0);
                // The authors array wins; a single author string is used only when the array
                // yields no strings.
                p.Authors = ResItem.Strings(MiniJson.Section(json, "authors"));
                if (p.Authors.Count == 0)
                {
                    string author = ResItem.First(json, "author");
                    if (author.Length > 0) p.Authors.Add(author);
                }
                // license 是 {id,name} 对象
                p.LicenseName = ResItem.First(MiniJson.Section(json, "license"), "name", "id");
                p.GameVersions = ResItem.Strings(MiniJson.Section(json, "game_versions"));
                p.Loaders = ResItem.Strings(MiniJson.Section(json, "loaders"));
                p.IconUrl = ResItem.First(json, "icon_url");
                p.PageUrl = ResItem.First(json, "page_url");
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
                v.VersionNumber = ResItem.First(json, "version_number");
                v.DisplayName = ResItem.First(json, "name");
                // For example, with name empty and version_number "1.2.0" the display name is
                // "1.2.0"; with both empty it is the id.
                if (v.DisplayName.Length == 0) v.DisplayName = v.VersionNumber.Length > 0 ? v.VersionNumber : v.Id;
                v.Type = ResItem.First(json, "version_type");
                v.Published = ResItem.First(json, "date_published");
                v.GameVersions = ResItem.Strings(MiniJson.Section(json, "game_versions"));
                v.Loaders = ResItem.Strings(MiniJson.Section(json, "loaders"));

                // 主文件：files[] 里标了 primary 的那个，没有就取第一个
                string file = "";
                // The first file is kept as a fallback, and the loop stops at the first file whose
                // primary is true; with no files, file stays empty and the three file fields keep
                // their defaults.
                foreach (string f in MiniJson.Objects(MiniJson.Section(json, "files")))
                {
                    if (file.Length == 0) file = f;
                    if (MiniJson.Bool(f, "primary")) { file = f; break; }
                }
                v.FileUrl = ResItem.First(file, "url");
                v.FileName = ResItem.First(file, "filename");
                v.FileSize = MiniJson.Int(file, "size", 0);
            }
            catch { }
            return v;
        }
    }
}
