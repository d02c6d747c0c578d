using System;
using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// One JSON value as McJson.Parse builds it. Arr and Obj are empty, never null, when the value
    /// is of another kind; a JSON null is a value of kind Null, never a C# null.
    /// </summary>
    public class JsonValue
    {
        public enum K { Null, Bool, Num, Str, Arr, Obj }

        public K Kind;
        // Str 的内容；Num 是数字原文，Bool 是 "true" / "false"
        public string Str = "";
        public List<JsonValue> Arr = new List<JsonValue>();
        // 按出现顺序；重复的键后者为准
        public Dictionary<string, JsonValue> Obj = new Dictionary<string, JsonValue>(StringComparer.Ordinal);

        /// 对象里键对应的值；不是对象或没有这个键返回 null。
        public JsonValue Get(string key)
        {
            JsonValue v;
            if (Kind != K.Obj || key == null || !Obj.TryGetValue(key, out v)) return null;
            return v;
        }

        /// <summary>
        /// The key's string, number or bool as text; "" when missing, null, an object or an array.
        /// Not trimmed.
        /// </summary>
        public string OptString(string key)
        {
            JsonValue v = Get(key);
            if (v == null || v.Kind == K.Null || v.Kind == K.Arr || v.Kind == K.Obj) return "";
            return v.Str;
        }

        public bool OptBool(string key, bool def)
        {
            JsonValue v = Get(key);
            if (v == null || v.Kind != K.Bool) return def;
            return v.Str == "true";
        }
    }
}
