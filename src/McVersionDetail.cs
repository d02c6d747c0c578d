/*
 * Turns a parsed version JSON tree into a McVersionDetail. Parse reads the top-level strings
 * first. It then reads the optional downloads.client, assetIndex, javaVersion and logging.client
 * blocks, then arguments.game and arguments.jvm through ParseArgs, and each libraries entry
 * through ParseLibrary. ParseArgs and ParseLibrary both use ParseRules for their rules arrays, and
 * ParseLibrary falls back to MavenPath when a library gives no path. Every number goes through
 * Long, so a missing or unparsable number reads as 0. The helpers are static and only append to
 * the list they are handed, so each Parse call builds its own independent result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace McRoomLauncher
{
    /// <summary>
    /// A version JSON (vanilla, or a loader that inheritsFrom one). Both argument formats are
    /// read: minecraftArguments (old) and arguments.game / arguments.jvm (new). Client,
    /// AssetIndex and Logging stay null when the JSON has none.
    /// </summary>
    public class McVersionDetail
    {
        /// <summary>
        /// Parse stores Id, Type, MainClass, Assets and InheritsFrom trimmed; it keeps
        /// MinecraftArguments and ReleaseTime exactly as read.
        /// </summary>
        public string Id = "";
        public string Type = "";
        public string MainClass = "";
        public string Assets = "";
        public string InheritsFrom = "";
        public string MinecraftArguments = "";
        public string ReleaseTime = "";
        public int ComplianceLevel;
        public McFileRef Client;
        public McAssetIndex AssetIndex;
        /// <summary>
        /// Java is never null, so HasJavaVersion is what tells a JSON with a javaVersion block from
        /// one without; without the block, Java keeps its defaults.
        /// </summary>
        public McJavaVersion Java = new McJavaVersion();
        public bool HasJavaVersion;
        public McLoggingConfig Logging;
        /// <summary>
        /// Libraries keeps JSON order, and one library entry can add two items here: an artifact
        /// and a native.
        /// </summary>
        public List<McLibrary> Libraries = new List<McLibrary>();
        /// <summary>
        /// GameArgs and JvmArgs stay empty for JSONs that only carry minecraftArguments.
        /// </summary>
        public List<McArgItem> GameArgs = new List<McArgItem>();
        public List<McArgItem> JvmArgs = new List<McArgItem>();

        /// 从不返回 null；root 为空或不是对象时给一个空的版本。
        public static McVersionDetail Parse(JsonValue root)
        {
            McVersionDetail d = new McVersionDetail();
            if (root == null || root.Kind != JsonValue.K.Obj) return d;
            d.Id = root.OptString("id").Trim();
            d.Type = root.OptString("type").Trim();
            d.MainClass = root.OptString("mainClass").Trim();
            d.Assets = root.OptString("assets").Trim();
            d.InheritsFrom = root.OptString("inheritsFrom").Trim();
            d.MinecraftArguments = root.OptString("minecraftArguments");
            d.ReleaseTime = root.OptString("releaseTime");
            // complianceLevel goes through Long, so it is 0 when absent or not a plain whole
            // number.
            d.ComplianceLevel = (int)Long(root, "complianceLevel");

            JsonValue downloads = root.Get("downloads");
            if (downloads != null && downloads.Get("client") != null) d.Client = FileRef(downloads.Get("client"));

            JsonValue ai = root.Get("assetIndex");
            if (ai != null)
            {
                d.AssetIndex = new McAssetIndex();
                d.AssetIndex.Id = ai.OptString("id").Trim();
                d.AssetIndex.Url = ai.OptString("url");
                d.AssetIndex.Sha1 = ai.OptString("sha1");
                d.AssetIndex.Size = Long(ai, "size");
                d.AssetIndex.TotalSize = Long(ai, "totalSize");
            }

            JsonValue java = root.Get("javaVersion");
            if (java != null)
            {
                // The flag is set as soon as the key exists, even if component or majorVersion is
                // missing; in that case Major becomes 0.
                d.HasJavaVersion = true;
                d.Java.Component = java.OptString("component");
                d.Java.Major = (int)Long(java, "majorVersion");
            }

            JsonValue logging = root.Get("logging");
            // Only logging.client is read, and Logging stays null when the logging block has no
            // client entry.
            JsonValue client = logging == null ? null : logging.Get("client");
            if (client != null)
            {
                d.Logging = new McLoggingConfig();
                d.Logging.Argument = client.OptString("argument");
                if (client.Get("file") != null)
                {
                    d.Logging.File = FileRef(client.Get("file"));
                    // Only the id of the logging file is trimmed; its path, url and sha1 stay as
                    // written.
                    d.Logging.File.Id = d.Logging.File.Id.Trim();
                }
            }

            JsonValue args = root.Get("arguments");
            if (args != null)
            {
                // Each list is filled on its own, and a missing game or jvm key leaves that list
                // empty because ParseArgs returns on null.
                ParseArgs(args.Get("game"), d.GameArgs);
                ParseArgs(args.Get("jvm"), d.JvmArgs);
            }

            JsonValue libs = root.Get("libraries");
            if (libs != null)
            {
                // Libraries are handed over one by one in JSON order; ParseLibrary itself drops
                // entries that are not objects.
                for (int i = 0; i < libs.Arr.Count; i++) ParseLibrary(libs.Arr[i], d.Libraries);
            }
            return d;
        }

        private static long Long(JsonValue o, string key)
        {
            // TryParse leaves n at 0 on failure, so an empty value, a decimal such as "1.5" or a
            // number outside the long range all give 0. NumberStyles.Integer still accepts a sign
            // and surrounding whitespace, so " -3 " gives -3.
            long n;
            long.TryParse(o.OptString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            return n;
        }

        private static McFileRef FileRef(JsonValue o)
        {
            // Copies the common download fields of one object; size falls back to 0 through Long.
            McFileRef f = new McFileRef();
            f.Id = o.OptString("id");
            f.Path = o.OptString("path");
            f.Url = o.OptString("url");
            f.Sha1 = o.OptString("sha1");
            f.Size = Long(o, "size");
            return f;
        }

        private static List<McRule> ParseRules(JsonValue arr)
        {
            List<McRule> list = new List<McRule>();
            if (arr == null) return list;
            for (int i = 0; i < arr.Arr.Count; i++)
            {
                JsonValue r = arr.Arr[i];
                // Entries that are not objects are skipped, so the returned list can be shorter
                // than the array.
                if (r.Kind != JsonValue.K.Obj) continue;
                McRule rule = new McRule();
                // The action is stored trimmed and lower-cased, so " Allow " becomes "allow"; an
                // empty action leaves the McRule default in place.
                string action = r.OptString("action").Trim().ToLowerInvariant();
                if (action.Length > 0) rule.Action = action;
                JsonValue os = r.Get("os");
                if (os != null)
                {
                    rule.OsName = os.OptString("name");
                    rule.OsArch = os.OptString("arch");
                    rule.OsVersion = os.OptString("version");
                }
                JsonValue features = r.Get("features");
                if (features != null)
                {
                    // Each key under features is copied with OptBool and a default of false.
                    foreach (KeyValuePair<string, JsonValue> kv in features.Obj) rule.Features[kv.Key] = features.OptBool(kv.Key, false);
                }
                list.Add(rule);
            }
            return list;
        }

        /// 每项是字符串，或 {rules, value: 字符串或字符串数组}；其它跳过。${...} 留给启动时替换。
        private static void ParseArgs(JsonValue arr, List<McArgItem> output)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Arr.Count; i++)
            {
                JsonValue a = arr.Arr[i];
                McArgItem item = new McArgItem();
                // A bare string is an unconditional argument: it has one value, and Rules stays as
                // McArgItem creates it.
                if (a.Kind == JsonValue.K.Str) item.Values.Add(a.Str);
                else if (a.Kind != JsonValue.K.Obj) continue;
                else
                {
                    item.Rules = ParseRules(a.Get("rules"));
                    JsonValue v = a.Get("value");
                    // An object without a value is dropped entirely, its rules included.
                    if (v == null) continue;
                    if (v.Kind == JsonValue.K.Str) item.Values.Add(v.Str);
                    // Only string elements of an array value are kept, so an item whose array
                    // holds no strings is still added with an empty Values list.
                    for (int j = 0; j < v.Arr.Count; j++)
                    {
                        if (v.Arr[j].Kind == JsonValue.K.Str) item.Values.Add(v.Arr[j].Str);
                    }
                }
                output.Add(item);
            }
        }

        /// <summary>
        /// One library item gives an artifact entry (downloads.artifact, or the maven path of its
        /// name under its url when it has no natives map) and a native entry when natives.windows
        /// names a classifier. The native's Name ends with ":classifier" so that inheritance keeps
        /// both.
        /// </summary>
        private static void ParseLibrary(JsonValue item, List<McLibrary> output)
        {
            if (item.Kind != JsonValue.K.Obj) return;
            string name = item.OptString("name").Trim();
            JsonValue downloads = item.Get("downloads");
            // An entry with neither a name nor a downloads block has nothing to locate, so it is
            // dropped.
            if (name.Length == 0 && downloads == null) return;
            string baseUrl = item.OptString("url").Trim();
            JsonValue natives = item.Get("natives");
            JsonValue artifact = downloads == null ? null : downloads.Get("artifact");

            // The artifact entry is made when downloads.artifact exists or when there is no
            // natives map at all. A natives library without an artifact therefore yields only the
            // native entry below.
            if (artifact != null || natives == null)
            {
                McLibrary lib = new McLibrary();
                lib.Name = name;
                lib.Rules = ParseRules(item.Get("rules"));
                // Without an artifact, path, sha1 and size are read from the library object
                // itself.
                JsonValue src = artifact != null ? artifact : item;
                lib.Path = src.OptString("path");
                // Url is taken only from the artifact; the maven-style case gets its Url two lines
                // below.
                lib.Url = artifact != null ? artifact.OptString("url") : "";
                lib.Sha1 = src.OptString("sha1");
                lib.Size = Long(src, "size");
                if (lib.Path.Length == 0) lib.Path = MavenPath(name);
                // For example, name "org.ow2.asm:asm:9.6" with url "base/" and no artifact gives
                // Path "org/ow2/asm/asm/9.6/asm-9.6.jar" and Url
                // "base/org/ow2/asm/asm/9.6/asm-9.6.jar". TrimEnd keeps a trailing slash from
                // doubling. Without a base url, Url stays empty.
                if (artifact == null && baseUrl.Length > 0 && lib.Path.Length > 0) lib.Url = baseUrl.TrimEnd('/') + "/" + lib.Path;
                output.Add(lib);
            }

            // Only the windows key of natives is read; without it, no native entry is made.
            string cls = natives == null ? "" : natives.OptString("windows").Trim();
            if (cls.Length == 0) return;
            // ${arch} is filled from the OS bitness, so "natives-windows-${arch}" becomes
            // "natives-windows-64" on a 64-bit system.
            cls = cls.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
            McLibrary nat = new McLibrary();
            nat.Name = name + ":" + cls;
            nat.IsNative = true;
            // The native carries the same rules as the library entry it came from.
            nat.Rules = ParseRules(item.Get("rules"));
            JsonValue classifiers = downloads == null ? null : downloads.Get("classifiers");
            // The classifier is looked up under downloads.classifiers by its resolved name. When
            // it is missing, Path, Url, Sha1 and Size keep their McLibrary defaults until the
            // fallbacks below.
            JsonValue c = classifiers == null ? null : classifiers.Get(cls);
            if (c != null)
            {
                nat.Path = c.OptString("path");
                nat.Url = c.OptString("url");
                nat.Sha1 = c.OptString("sha1");
                nat.Size = Long(c, "size");
            }
            // 没给 path 的 natives 也要有路径：启动时只解压有路径的原生库
            if (nat.Path.Length == 0) nat.Path = MavenPath(nat.Name);
            // Unlike the artifact case, a Url from the classifier is kept, and the base url is
            // used only when that Url is empty.
            if (nat.Url.Length == 0 && baseUrl.Length > 0 && nat.Path.Length > 0) nat.Url = baseUrl.TrimEnd('/') + "/" + nat.Path;
            JsonValue extract = item.Get("extract");
            JsonValue exclude = extract == null ? null : extract.Get("exclude");
            if (exclude != null)
            {
                for (int i = 0; i < exclude.Arr.Count; i++)
                {
                    // Only string exclude entries are kept, in their original order.
                    if (exclude.Arr[i].Kind == JsonValue.K.Str) nat.ExtractExclude.Add(exclude.Arr[i].Str);
                }
            }
            output.Add(nat);
        }

        /// "g:a:v[:classifier][@ext]" → "g/a/v/a-v[-classifier].ext"（默认 jar）；格式不对返回 ""。
        private static string MavenPath(string name)
        {
            string ext = "jar";
            int at = name.IndexOf('@');
            if (at >= 0)
            {
                // Everything after the first '@' is the extension. For example,
                // "org.lwjgl:lwjgl:2.9.4:natives-windows@zip" becomes
                // "org/lwjgl/lwjgl/2.9.4/lwjgl-2.9.4-natives-windows.zip".
                ext = name.Substring(at + 1);
                name = name.Substring(0, at);
            }
            string[] p = name.Split(':');
            // Fewer than three parts, or an empty group, artifact or version, gives "", which
            // callers treat as no path. Parts after the fourth are ignored, and an empty
            // classifier adds no suffix.
            if (p.Length < 3 || p[0].Length == 0 || p[1].Length == 0 || p[2].Length == 0) return "";
            string file = p[1] + "-" + p[2] + (p.Length > 3 && p[3].Length > 0 ? "-" + p[3] : "") + "." + ext;
            return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + file;
        }
    }
}
