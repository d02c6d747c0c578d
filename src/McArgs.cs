using System;
using System.Collections.Generic;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>version.json 参数模板的展开：${变量} 替换、规则过滤、旧版 minecraftArguments 分词。</summary>
    public static class McArgs
    {
        /// <summary>
        /// 规则放行的每一项按顺序把各个值替换变量后追加到 output。空结果也保留（"" 占住 argv 位置，
        /// 让 --clientId ${clientid} 这类成对参数不错位）。
        /// </summary>
        public static void Expand(List<McArgItem> items, Dictionary<string, string> vars, McFeatureSet features, List<string> output)
        {
            if (items == null || output == null) return;
            if (features == null) features = new McFeatureSet();
            for (int i = 0; i < items.Count; i++)
            {
                McArgItem item = items[i];
                if (item == null || item.Values == null) continue;
                if (!McRules.Allow(item.Rules, features)) continue;
                for (int j = 0; j < item.Values.Count; j++)
                {
                    string v = item.Values[j];
                    if (v != null) output.Add(ReplaceVars(v, vars));
                }
            }
        }

        /// <summary>
        /// 把 vars 里有的 ${name} 换成值（一遍扫描，替换进来的文本不再展开，路径里可以有 $）。
        /// 不认识的 ${x} 和没闭合的 ${ 原样保留。
        /// </summary>
        public static string ReplaceVars(string s, Dictionary<string, string> vars)
        {
            if (s == null) return "";
            if (vars == null || s.IndexOf("${", StringComparison.Ordinal) < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length + 32);
            int pos = 0;
            while (pos < s.Length)
            {
                int at = s.IndexOf("${", pos, StringComparison.Ordinal);
                if (at < 0) break;
                int end = s.IndexOf('}', at + 2);
                if (end < 0) break;
                string name = s.Substring(at + 2, end - at - 2);
                string val;
                if (vars.TryGetValue(name, out val))
                {
                    sb.Append(s, pos, at - pos);
                    sb.Append(val == null ? "" : val);
                }
                else
                {
                    sb.Append(s, pos, end + 1 - pos);
                }
                pos = end + 1;
            }
            if (pos < s.Length) sb.Append(s, pos, s.Length - pos);
            return sb.ToString();
        }

        /// <summary>旧版 minecraftArguments 按空白分词（模板里没有引号；先分词后替换，带空格的目录仍是一个参数）。</summary>
        public static List<string> SplitLegacy(string minecraftArguments)
        {
            List<string> list = new List<string>();
            if (minecraftArguments == null) return list;
            string[] parts = minecraftArguments.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) list.Add(parts[i]);
            return list;
        }
    }
}
