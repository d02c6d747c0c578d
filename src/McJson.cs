/*
 * Turns JSON text into a tree of JsonValue nodes by recursive descent over one shared cursor.
 * Parse starts at depth 0 and afterwards checks that only whitespace is left. ParseValue
 * dispatches on the first character to the object, array, string, literal or number branch, and
 * each branch moves pos past exactly what it consumed. ParseValue and ParseString report bad input
 * by returning null, and every caller passes that null straight up, so one malformed token
 * anywhere makes the whole parse null.
 */
using System;
using System.Globalization;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>
    /// Strict JSON (RFC 8259) reader for version lists, version JSONs and asset indexes. Parse
    /// returns null, never throws, for empty or invalid text or anything but whitespace after the
    /// value. A leading BOM is skipped.
    /// </summary>
    public static class McJson
    {
        /// <summary>
        /// Depths are counted from 0 at the top value, so depths 0 through 512 are accepted and a
        /// value at depth 513 fails the parse.
        /// </summary>
        private const int MaxDepth = 512;

        public static JsonValue Parse(string text)
        {
            if (text == null) return null;
            int pos = 0;
            // Only a BOM at index 0 is skipped; one after leading whitespace is not whitespace and
            // fails the parse.
            if (text.Length > 0 && text[0] == '\uFEFF') pos = 1;
            try
            {
                JsonValue v = ParseValue(text, ref pos, 0);
                SkipWs(text, ref pos);
                // Trailing content is refused: for "1 2" the number ends at position 1, whitespace
                // moves pos to 2, and 2 differs from the length 3.
                if (v == null || pos != text.Length) return null;
                return v;
            }
            catch
            {
                // Any exception raised while parsing gives the same null result as malformed text.
                return null;
            }
        }

        private static void SkipWs(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
        }

        private static JsonValue ParseValue(string s, ref int pos, int depth)
        {
            if (depth > MaxDepth) return null;
            SkipWs(s, ref pos);
            if (pos >= s.Length) return null;
            char c = s[pos];
            JsonValue v = new JsonValue();
            if (c == '{')
            {
                v.Kind = JsonValue.K.Obj;
                pos++;
                SkipWs(s, ref pos);
                // An empty object is handled before the loop because the loop demands a key, so a
                // trailing comma as in {"a":1,} fails.
                if (pos < s.Length && s[pos] == '}') { pos++; return v; }
                while (true)
                {
                    SkipWs(s, ref pos);
                    if (pos >= s.Length || s[pos] != '"') return null;
                    string key = ParseString(s, ref pos);
                    if (key == null) return null;
                    SkipWs(s, ref pos);
                    if (pos >= s.Length || s[pos] != ':') return null;
                    pos++;
                    JsonValue item = ParseValue(s, ref pos, depth + 1);
                    if (item == null) return null;
                    // A repeated key is assigned again through the indexer rather than rejected.
                    v.Obj[key] = item;
                    SkipWs(s, ref pos);
                    if (pos >= s.Length) return null;
                    if (s[pos] == ',') { pos++; continue; }
                    if (s[pos] == '}') { pos++; return v; }
                    return null;
                }
            }
            if (c == '[')
            {
                v.Kind = JsonValue.K.Arr;
                pos++;
                SkipWs(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return v; }
                while (true)
                {
                    JsonValue item = ParseValue(s, ref pos, depth + 1);
                    if (item == null) return null;
                    v.Arr.Add(item);
                    SkipWs(s, ref pos);
                    if (pos >= s.Length) return null;
                    if (s[pos] == ',') { pos++; continue; }
                    if (s[pos] == ']') { pos++; return v; }
                    return null;
                }
            }
            if (c == '"')
            {
                v.Kind = JsonValue.K.Str;
                v.Str = ParseString(s, ref pos);
                return v.Str == null ? null : v;
            }
            // Literals are matched as an exact ordinal prefix with no check of the next character;
            // "truex" consumes true and the stray x then fails in the caller.
            if (Word(s, ref pos, "true")) { v.Kind = JsonValue.K.Bool; v.Str = "true"; return v; }
            if (Word(s, ref pos, "false")) { v.Kind = JsonValue.K.Bool; v.Str = "false"; return v; }
            if (Word(s, ref pos, "null")) { v.Kind = JsonValue.K.Null; return v; }

            // 数字：-?(0|[1-9]\d*)(\.\d+)?([eE][+-]?\d+)?，保留原文
            int start = pos;
            // A minus sign must be followed by digits, so "-" alone or "-.5" fails at the integer
            // part.
            if (pos < s.Length && s[pos] == '-') pos++;
            // A leading zero stands alone: for "012" only the 0 is consumed and the leftover 12
            // then fails the parse.
            if (pos < s.Length && s[pos] == '0') pos++;
            else if (Digits(s, ref pos) == 0) return null;
            if (pos < s.Length && s[pos] == '.')
            {
                pos++;
                if (Digits(s, ref pos) == 0) return null;
            }
            if (pos < s.Length && (s[pos] == 'e' || s[pos] == 'E'))
            {
                pos++;
                if (pos < s.Length && (s[pos] == '+' || s[pos] == '-')) pos++;
                if (Digits(s, ref pos) == 0) return null;
            }
            v.Kind = JsonValue.K.Num;
            // The number keeps its source spelling, so "1.0e5" reaches callers exactly as written
            // for them to convert.
            v.Str = s.Substring(start, pos - start);
            return v;
        }

        private static bool Word(string s, ref int pos, string word)
        {
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static int Digits(string s, ref int pos)
        {
            int n = 0;
            while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') { pos++; n++; }
            return n;
        }

        /// pos 指向开头的引号；返回解出的字符串，格式错返回 null。
        private static string ParseString(string s, ref int pos)
        {
            pos++;
            StringBuilder sb = new StringBuilder();
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                // JSON requires control characters below U+0020 to be escaped, so a raw one inside
                // quotes fails the string.
                if (c < ' ') return null;
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) return null;
                char e = s[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) return null;
                        pos += 4;
                        // 代理对两半各自是一个 \uXXXX，依次追加即拼回原字符
                        sb.Append((char)code);
                        break;
                    default:
                        return null;
                }
            }
            // Running out of text before the closing quote fails the string.
            return null;
        }
    }
}
