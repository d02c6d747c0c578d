/*
 * Builds a McManifest from a parsed version-list tree, copying the latest release and snapshot ids
 * and one summary per usable versions entry in source order. Missing parts leave empty strings or
 * an empty list instead of failing.
 */
using System.Collections.Generic;

namespace McRoomLauncher
{
    /// <summary>
    /// Mojang's version list (version_manifest_v2.json), newest first.
    /// </summary>
    public class McManifest
    {
        public string LatestRelease = "";
        public string LatestSnapshot = "";
        public List<McVersionSummary> Versions = new List<McVersionSummary>();

        /// 从不返回 null；跳过非对象和 id 为空的条目。
        public static McManifest Parse(JsonValue root)
        {
            McManifest m = new McManifest();
            if (root == null) return m;
            JsonValue latest = root.Get("latest");
            if (latest != null)
            {
                m.LatestRelease = latest.OptString("release");
                m.LatestSnapshot = latest.OptString("snapshot");
            }
            JsonValue versions = root.Get("versions");
            // Without a versions member, the latest ids read above are still returned.
            if (versions == null) return m;
            for (int i = 0; i < versions.Arr.Count; i++)
            {
                JsonValue v = versions.Arr[i];
                McVersionSummary s = new McVersionSummary();
                // Ids are trimmed before the emptiness test, so " " is dropped and " 1.20 " is
                // stored as "1.20".
                s.Id = v.OptString("id").Trim();
                if (s.Id.Length == 0) continue;
                s.Type = v.OptString("type");
                s.Url = v.OptString("url");
                s.ReleaseTime = v.OptString("releaseTime");
                s.Sha1 = v.OptString("sha1");
                m.Versions.Add(s);
            }
            return m;
        }
    }
}
