using System;
using System.Collections.Generic;
using System.Globalization;

namespace McRoomLauncher
{
    /// <summary>
    /// A version's asset index: the version JSON's assetIndex (Id, Url, Sha1, sizes) and, once
    /// the index file is read, its objects by name in file order.
    /// </summary>
    public class McAssetIndex
    {
        public string Id = "";
        public string Url = "";
        public string Sha1 = "";
        public long Size;
        public long TotalSize;
        public bool Virtual;
        public bool MapToResources;
        public Dictionary<string, McAssetObject> Objects = new Dictionary<string, McAssetObject>(StringComparer.Ordinal);

        /// 读 assets\indexes\&lt;id&gt;.json 的内容；root 为空或不是对象返回 null。
        public static McAssetIndex ParseIndexFile(JsonValue root)
        {
            if (root == null || root.Kind != JsonValue.K.Obj) return null;
            McAssetIndex idx = new McAssetIndex();
            idx.Virtual = root.OptBool("virtual", false);
            idx.MapToResources = root.OptBool("map_to_resources", false);
            JsonValue objects = root.Get("objects");
            if (objects == null) return idx;
            foreach (KeyValuePair<string, JsonValue> kv in objects.Obj)
            {
                McAssetObject o = new McAssetObject();
                o.Hash = kv.Value.OptString("hash").Trim().ToLowerInvariant();
                long.TryParse(kv.Value.OptString("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out o.Size);
                idx.Objects[kv.Key] = o;
            }
            return idx;
        }
    }
}
