/*
 * Turns an update manifest's JSON text into an UpdateInfo, checks that it is usable, and decides
 * whether the running version must update. TryParse reads the top-level fields and the files
 * section through MiniJson, then hands the pieces to ParseFile and ParseStringArray. Validation
 * runs only after every field is read, and info is assigned only on success, so any failure leaves
 * it null with a message in error. Compare and VersionParts give numeric dotted-version ordering,
 * used both by that validation and by IsMandatoryFor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace McRoomLauncher
{
    // 更新清单（刊登在 gitee 仓库 update/latest.json），结构：
    // { "version":"3.8.2", "minVersion":"3.7.0", "mandatory":false, "releasedAt":"2026-07-06",
    //   "notes":["…更新内容…"],
    //   "files":{
    //     "portable":{"name":"MC联机启动器_便携版.exe","url":"https://gitee.com/…","mirror":"https://github.com/…","size":1234567,"sha256":"…"},
    //     "setup":  {"name":"MC联机启动器_安装版.exe", … }
    //   } }
    // minVersion：当前启动器版本低于它就视为强更；mandatory：清单自带强更标记。
    public class UpdateInfo
    {
        public string Version = "";
        public string MinVersion = "";
        public string ReleasedAt = "";
        public bool   Mandatory = false;
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Both packages start as empty objects, and ParseFile returns an empty one for a missing
        /// section, so neither is null after parsing.
        /// </summary>
        public UpdateFile Portable = new UpdateFile();
        public UpdateFile Setup    = new UpdateFile();

        // 当前版本是否走强更对话框
        public bool IsMandatoryFor(string currentVersion)
        {
            if (Mandatory) return true;
            // An empty MinVersion means there is no floor. With minVersion "3.7.0" and current
            // "3.6.9", Compare returns 1 at the second segment (7 > 6), so the update is forced.
            if (MinVersion.Length > 0 && Compare(MinVersion, currentVersion) > 0) return true;
            return false;
        }

        // "· a\n· b…"，给对话框/通知看
        public string NotesText()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Notes.Count; i++)
            {
                // The separator goes only between entries, so there is no trailing newline, and an
                // empty Notes list gives "".
                if (i > 0) sb.Append('\n');
                sb.Append("· ").Append(Notes[i]);
            }
            return sb.ToString();
        }

        public static bool TryParse(string json, out UpdateInfo info, out string error)
        {
            info = null; error = "";
            if (json == null || json.Trim().Length == 0) { error = "清单是空的"; return false; }
            string t = json.Trim();
            // Only the first character is checked, after trimming, so leading whitespace is
            // allowed.
            if (t[0] != '{') { error = "清单不是 JSON 对象"; return false; }
            UpdateInfo u = new UpdateInfo();
            u.Version     = MiniJson.Str(t, "version").Trim();
            u.MinVersion  = MiniJson.Str(t, "minVersion").Trim();
            u.ReleasedAt  = MiniJson.Str(t, "releasedAt").Trim();
            u.Mandatory   = MiniJson.Bool(t, "mandatory");
            u.Notes       = ParseStringArray(MiniJson.Section(t, "notes"));
            string files  = MiniJson.Section(t, "files");
            // A missing files section fails before any version check, so this error takes
            // priority.
            if (files.Length == 0) { error = "清单缺 files 段"; return false; }
            u.Portable    = ParseFile(MiniJson.Section(files, "portable"));
            u.Setup       = ParseFile(MiniJson.Section(files, "setup"));
            if (u.Version.Length == 0) { error = "清单缺 version"; return false; }
            if (VersionParts(u.Version) == null) { error = "version 不是数字版本号：" + u.Version; return false; }
            if (u.MinVersion.Length > 0 && VersionParts(u.MinVersion) == null) { error = "minVersion 不是数字版本号：" + u.MinVersion; return false; }
            // At least one of the two packages must report Usable; one unusable package alone is
            // accepted.
            if (!u.Portable.Usable && !u.Setup.Usable) { error = "清单里 portable/setup 都不能用（缺 name/url/sha256）"; return false; }
            info = u;
            return true;
        }

        private static UpdateFile ParseFile(string section)
        {
            UpdateFile f = new UpdateFile();
            if (section == null || section.Length == 0) return f;
            f.Name   = MiniJson.Str(section, "name").Trim();
            f.Url    = MiniJson.Str(section, "url").Trim();
            f.Mirror = MiniJson.Str(section, "mirror").Trim();
            f.Size   = MiniJson.Int(section, "size", 0);
            // Lowercased, so an uppercase hex digest in the manifest is stored the same as a
            // lowercase one.
            f.Sha256 = MiniJson.Str(section, "sha256").Trim().ToLowerInvariant();
            return f;
        }

        // ["a","b"] 这种纯字符串数组，括号一换行的版本也得吃
        private static List<string> ParseStringArray(string arrayBody)
        {
            List<string> list = new List<string>();
            // Text shorter than two characters cannot hold a quoted string, so an empty list is
            // returned.
            if (arrayBody == null || arrayBody.Length < 2) return list;
            int i = 0;
            while (i < arrayBody.Length)
            {
                // Only quoted strings are collected. Brackets, commas, whitespace and any unquoted
                // values are skipped one character at a time.
                if (arrayBody[i] == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    int j = i + 1;
                    while (j < arrayBody.Length)
                    {
                        char c = arrayBody[j];
                        // A backslash that is the very last character fails this test and is
                        // appended literally by the final else.
                        if (c == '\\' && j + 1 < arrayBody.Length)
                        {
                            j++; char e = arrayBody[j];
                            int code;
                            // \uXXXX, as JSON writers escape non-ASCII text; surrogate pairs join up in sb.
                            if (e == 'u' && j + 4 < arrayBody.Length && int.TryParse(arrayBody.Substring(j + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out code)) { sb.Append((char)code); j += 4; }
                            else if (e == 'n') sb.Append('\n');
                            else if (e == 'r') sb.Append('\r');
                            else if (e == 't') sb.Append('\t');
                            else sb.Append(e);
                            j++;
                        }
                        else if (c == '"') break;
                        else { sb.Append(c); j++; }
                    }
                    // Trimming and dropping blanks means "" or "  " entries never reach Notes.
                    string s = sb.ToString().Trim();
                    if (s.Length > 0) list.Add(s);
                    // j is on the closing quote, or at the end for an unterminated string, which
                    // then ends the loop.
                    i = j + 1;
                }
                else i++;
            }
            return list;
        }

        // 比两个版本号，返回：a>b 正数，a<b 负数，相等 0（"3.8.3" vs "3.8"、"3.9" vs "3.10"，按数字逐段比，短的补 0）
        public static int Compare(string a, string b)
        {
            int[] pa = VersionParts(a), pb = VersionParts(b);
            // If either side is not a numeric version, this falls back to ordinal string order,
            // with null treated as "".
            if (pa == null || pb == null) return string.CompareOrdinal(a == null ? "" : a, b == null ? "" : b);
            int n = pa.Length > pb.Length ? pa.Length : pb.Length;
            for (int i = 0; i < n; i++)
            {
                // Missing segments count as 0, so "3.8" equals "3.8.0". "3.10" beats "3.9" because
                // 10 > 9.
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }
        // "3.8.3" → {3,8,3}；最多 4 段、每段 1~6 位纯数字，解析不出→null
        private static int[] VersionParts(string v)
        {
            if (v == null) return null;
            v = v.Trim();
            if (v.Length == 0) return null;
            string[] bits = v.Split('.');
            if (bits.Length == 0 || bits.Length > 4) return null;
            int[] parts = new int[bits.Length];
            for (int i = 0; i < bits.Length; i++)
            {
                string b = bits[i].Trim();
                // Empty segments, as in "3..8" or "3.8.", are rejected. The six-digit cap keeps
                // int.Parse within int range.
                if (b.Length == 0 || b.Length > 6) return null;
                // Digits only, so signs, spaces and prefixes like "v3" are rejected and int.Parse
                // cannot throw.
                for (int k = 0; k < b.Length; k++) if (b[k] < '0' || b[k] > '9') return null;
                parts[i] = int.Parse(b);
            }
            return parts;
        }
    }
}
