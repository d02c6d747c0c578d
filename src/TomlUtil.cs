/*
 * Reads and rewrites integer assignments in frpc.toml text by scanning lines, with no TOML parser.
 * GetInt looks through the whole file, while SetInt changes only lines before the first section
 * header.
 */
using System;

namespace McRoomLauncher
{
    // frpc.toml 最小编辑工具：按行读取/改写整数赋值。
    public static class TomlUtil
    {
        // 端口键名
        public const string LocalPortKey = "localPort";

        // 返回 key 对应的整数值（只取开头的数字；没有数字的行跳过，全都没有返回空）。
        // 允许缩进，匹配任何以 key 开头的行。
        public static string GetInt(string body, string key)
        {
            if (body == null || key == null) return "";
            string[] lines = body.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i].TrimStart();          // 允许缩进（toml 缩进不影响语义）
                // This is a prefix match, so a key such as localPort also matches a line starting
                // localPortX. The first such line that holds digits wins.
                if (!ln.StartsWith(key, StringComparison.Ordinal)) continue;
                string rest = ln.Substring(key.Length).Trim();
                if (rest.StartsWith("=", StringComparison.Ordinal))
                    rest = rest.Substring(1).Trim();
                // 取数字段
                int end = 0;
                while (end < rest.Length && rest[end] >= '0' && rest[end] <= '9') end++;
                // For example, "localPort = 25565 # x" yields "25565". A value like -1 has no
                // leading digit, so that line is skipped.
                if (end > 0) return rest.Substring(0, end);
            }
            return "";
        }

        // 把顶层（第一个段头之前）以 key 开头的行改写成 `key = val`。
        // 返回改后文本；没有匹配的行则内容不变。
        public static string SetInt(string body, string key, string val)
        {
            if (body == null || key == null) return body;
            string[] lines = body.Replace("\r\n", "\n").Split('\n');
            bool inProxy = false;   // 遇到任何段头就认为已离开顶层
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[", StringComparison.Ordinal))
                {
                    // From the first header onward, every following line is left alone.
                    inProxy = true;
                    continue;
                }
                if (inProxy) continue;                     // 只改顶层，不碰段内字段
                if (t.StartsWith(key, StringComparison.Ordinal))
                    lines[i] = key + " = " + val;          // 顶格写
            }
            // The output always uses CRLF line endings, even when the input used LF.
            return string.Join("\r\n", lines);
        }
    }
}
