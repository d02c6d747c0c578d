/*
 * Reads single values out of raw JSON text without building a tree. FindValue walks the keys of
 * the outermost object. It uses SkipValue to jump over values it does not want and ReadString to
 * decode keys and strings. Str, Int, Bool and Section then interpret the character at the position
 * FindValue returns. Objects applies the same skipping to the elements of an array. Positions are
 * passed around as ints, with -1 meaning malformed or not found, and each public method turns that
 * into its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace McRoomLauncher
{
    // 字符串级 JSON 读取：只认最外层对象的键（嵌套对象/数组/字符串整体跳过），第一个匹配为准。
    // 空串、null、坏 JSON 一律给默认值，不抛异常。
    public static class MiniJson
    {
        public static string Str(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0) return "";
            char c = json[v];
            // A string is returned decoded, an object or array as "", and any other token as its
            // raw text, so 42 gives "42" and true gives "true"; only the literal null maps to "".
            if (c == '"')
            {
                int end;
                string s = ReadString(json, v, out end);
                // An unterminated string decodes to null and is reported as "".
                return s ?? "";
            }
            if (c == '{' || c == '[') return "";
            string tok = Token(json, v);
            return tok == "null" ? "" : tok;
        }

        public static int Int(string json, string key, int def)
        {
            int v = FindValue(json, key);
            if (v < 0) return def;
            string tok;
            // A quoted number is accepted after trimming, so " 7 " in quotes gives 7.
            if (json[v] == '"')
            {
                int end;
                tok = ReadString(json, v, out end);
                if (tok == null) return def;
                tok = tok.Trim();
            }
            else tok = Token(json, v);
            long l;
            // Whole numbers are parsed as long first so that values outside the int range can be
            // detected and answered with def; for example, 3000000000 gives def.
            if (long.TryParse(tok, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                return (l < int.MinValue || l > int.MaxValue) ? def : (int)l;
            double d;
            // Only unquoted tokens get the double fallback, which truncates toward zero: 1e3 gives
            // 1000, 3.9 gives 3 and -3.9 gives -3, while a quoted "3.9" gives def.
            if (json[v] != '"' && double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                d = Math.Truncate(d);
                return (d < int.MinValue || d > int.MaxValue) ? def : (int)d;
            }
            return def;
        }

        public static bool Bool(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0) return false;
            // A quoted value counts as true only when its trimmed text is "true" in any letter
            // case.
            if (json[v] == '"')
            {
                int end;
                string s = ReadString(json, v, out end);
                return s != null && String.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }
            string tok = Token(json, v);
            // Unquoted, only the exact token true or a nonzero number is true, so True, false,
            // null and 0 all give false.
            if (tok == "true") return true;
            double d;
            return double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d != 0;
        }

        // 对象/数组值的原文（含括号）；标量或缺键给 ""
        public static string Section(string json, string key)
        {
            int v = FindValue(json, key);
            if (v < 0 || (json[v] != '{' && json[v] != '[')) return "";
            int end = SkipValue(json, v);
            return end < 0 ? "" : json.Substring(v, end - v);
        }

        // 数组里每个对象元素的原文，其它元素跳过
        public static List<string> Objects(string arrayJson)
        {
            List<string> list = new List<string>();
            if (arrayJson == null) return list;
            int i = SkipWs(arrayJson, 0);
            // Input that does not start with '[' after whitespace gives an empty list.
            if (i >= arrayJson.Length || arrayJson[i] != '[') return list;
            i++;
            while (true)
            {
                i = SkipWs(arrayJson, i);
                if (i >= arrayJson.Length || arrayJson[i] == ']') return list;
                int end = SkipValue(arrayJson, i);
                // Scanning stops at the first malformed element or missing comma, keeping the
                // objects found so far.
                if (end < 0) return list;
                if (arrayJson[i] == '{') list.Add(arrayJson.Substring(i, end - i));
                i = SkipWs(arrayJson, end);
                if (i < arrayJson.Length && arrayJson[i] == ',') i++;
                else return list;
            }
        }

        // 最外层对象里 key 的值起点；找不到给 -1
        static int FindValue(string json, string key)
        {
            if (json == null || key == null) return -1;
            int i = SkipWs(json, 0);
            if (i >= json.Length || json[i] != '{') return -1;
            i++;
            while (true)
            {
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] != '"') return -1;
                int end;
                string k = ReadString(json, i, out end);
                if (k == null) return -1;
                i = SkipWs(json, end);
                if (i >= json.Length || json[i] != ':') return -1;
                i = SkipWs(json, i + 1);
                if (i >= json.Length) return -1;
                // Keys are compared after decoding, with ordinal equality; the first match wins,
                // so a repeated key later in the object is never seen.
                if (k == key) return i;
                // Values of other keys are skipped whole, which is why keys inside nested objects
                // never match.
                int next = SkipValue(json, i);
                if (next < 0) return -1;
                i = SkipWs(json, next);
                if (i < json.Length && json[i] == ',') i++;
                else return -1;
            }
        }

        static int SkipWs(string s, int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
            return i;
        }

        // 值的结束位置（不含）；坏 JSON 给 -1
        static int SkipValue(string s, int i)
        {
            char c = s[i];
            if (c == '"')
            {
                int end;
                return ReadString(s, i, out end) == null ? -1 : end;
            }
            if (c == '{' || c == '[')
            {
                // A single depth counter covers both bracket kinds: the value ends where opens and
                // closes first balance, with either kind counting the same.
                int depth = 0;
                for (int j = i; j < s.Length; j++)
                {
                    char d = s[j];
                    if (d == '"')
                    {
                        int end;
                        if (ReadString(s, j, out end) == null) return -1;
                        // Strings are jumped over whole so that brackets inside them do not change
                        // the depth; j is set one short because the loop increments it.
                        j = end - 1;
                    }
                    else if (d == '{' || d == '[') depth++;
                    else if (d == '}' || d == ']')
                    {
                        depth--;
                        if (depth == 0) return j + 1;
                    }
                }
                return -1;
            }
            // A bare token runs until a comma, a closing bracket or whitespace; an empty token, as
            // at a stray delimiter, counts as malformed.
            int k = i;
            while (k < s.Length && s[k] != ',' && s[k] != '}' && s[k] != ']' && !char.IsWhiteSpace(s[k])) k++;
            return k > i ? k : -1;
        }

        static string Token(string s, int i)
        {
            int end = SkipValue(s, i);
            return end < 0 ? "" : s.Substring(i, end - i);
        }

        // s[i] 是引号；返回解码后的字符串，end 为闭引号之后；没闭合给 null
        static string ReadString(string s, int i, out int end)
        {
            StringBuilder sb = new StringBuilder();
            end = -1;
            for (int j = i + 1; j < s.Length; j++)
            {
                char c = s[j];
                if (c == '"') { end = j + 1; return sb.ToString(); }
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the string unterminated.
                if (++j >= s.Length) return null;
                char e = s[j];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (j + 4 >= s.Length || !int.TryParse(s.Substring(j + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) return null;
                        sb.Append((char)code);
                        j += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            return null;
        }
    }
}
