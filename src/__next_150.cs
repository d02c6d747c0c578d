/*
 * Resolves a version that inherits from parent versions into one self-contained detail. Resolve
 * walks the InheritsFrom chain by loading each installed parent. It then copies the root ancestor
 * and layers each descendant over it with ApplyChild, oldest to newest. The Clone helpers build
 * fresh copies of nested lists and objects, so merging never modifies the loaded details. Client
 * jars of chain members that exist on disk are collected, root ancestor first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace McRoomLauncher
{
    /// <summary>
    /// Merged detail plus the existing client jar paths, ordered from the root ancestor to the
    /// requested version.
    /// </summary>
    public class McResolvedVersion
    {
        public McVersionDetail Detail;
        public List<string> ClientJars = new List<string>();
    }

    public static class McInherit
    {
        /// <summary>
        /// Limits parent hops: the requested version plus five ancestors passes, and a sixth parent
        /// fails, since depth is checked before each load.
        /// </summary>
        public const int MaxDepth = 5;

        /// <summary>
        /// Returns null and sets error on failure. A cyclic chain such as A to B to A keeps loading
        /// until it ends with the depth error.
        /// </summary>
        public static McResolvedVersion Resolve(McPaths paths, McVersionDetail detail, out string error)
        {
            error = "";
            if (paths == null)
            {
                error = "版本继承：路径未初始化";
                return null;
            }
            if (detail == null)
            {
                error = "版本继承：版本信息为空";
                return null;
            }
            List<McVersionDetail> chain = new List<McVersionDetail>();
            McVersionDetail cur = detail;
            int depth = 0;
            while (cur != null)
            {
                chain.Add(cur);
                // A null or blank InheritsFrom marks the root of the chain and ends the walk.
                string parentId = cur.InheritsFrom == null ? "" : cur.InheritsFrom.Trim();
                if (parentId.Length == 0) break;
                depth++;
                if (depth > MaxDepth)
                {
                    error = "版本继承链太深（超过 " + MaxDepth + " 层）：" + detail.Id;
                    return null;
                }
                // The loader's out error is reused and, on failure, wrapped with the child and
                // parent ids.
                McVersionDetail parent = McInstaller.LoadInstalledDetail(paths, parentId, out error);
                if (parent == null)
                {
                    if (error == null || error.Length == 0) error = "缺少父版本 " + parentId;
                    error = "启动 " + detail.Id + " 需要父版本 " + parentId + "：" + error;
                    return null;
                }
                cur = parent;
            }

            // chain[0] is the requested version and the last entry is its root ancestor. The root
            // is copied first so that each newer version overrides older ones: for A inherits B
            // inherits C, the order is clone C, apply B, apply A.
            McVersionDetail merged = CloneDetail(chain[chain.Count - 1]);
            for (int i = chain.Count - 2; i >= 0; i--) ApplyChild(merged, chain[i]);
            // InheritsFrom is cleared because the merged detail is already complete. Id is set to
            // the requested version's id, since the clone carried the root's id and ApplyChild
            // never changes it.
            merged.InheritsFrom = "";
            merged.Id = detail.Id;

            McResolvedVersion res = new McResolvedVersion();
            res.Detail = merged;
            // Missing jar files are skipped, so the list may be shorter than the chain or empty.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                string jar = paths.VersionJar(chain[i].Id);
                if (File.Exists(jar)) res.ClientJars.Add(jar);
            }
            return res;
        }

        /// <summary>
        /// Overrides text fields only when the child gives a non-blank value and replaces asset
        /// index, Java and logging objects when present. It replaces or appends libraries by key
        /// and appends argument lists after the parent's.
        /// </summary>
        private static void ApplyChild(McVersionDetail merged, McVersionDetail child)
        {
            if (child.MainClass != null && child.MainClass.Trim().Length > 0) merged.MainClass = child.MainClass.Trim();
            if (child.Type != null && child.Type.Trim().Length > 0) merged.Type = child.Type.Trim();
            if (child.Assets != null && child.Assets.Trim().Length > 0) merged.Assets = child.Assets.Trim();
            if (child.AssetIndex != null) merged.AssetIndex = CloneIndex(child.AssetIndex);
            // Java settings carry over only when the child declares a Java version with a positive
            // major.
            if (child.HasJavaVersion && child.Java != null && child.Java.Major > 0) merged.Java = CloneJava(child.Java);
            if (child.Logging != null && child.Logging.File != null) merged.Logging = CloneLogging(child.Logging);
            // MinecraftArguments replaces the parent's value rather than merging, and like
            // ReleaseTime it is stored untrimmed.
            if (child.MinecraftArguments != null && child.MinecraftArguments.Trim().Length > 0)
                merged.MinecraftArguments = child.MinecraftArguments;
            if (child.ReleaseTime != null && child.ReleaseTime.Trim().Length > 0) merged.ReleaseTime = child.ReleaseTime;

            if (child.Libraries != null)
            {
                for (int i = 0; i < child.Libraries.Count; i++)
                {
                    McLibrary lib = child.Libraries[i];
                    if (lib == null) continue;
                    // A library with the same group, artifact and classifier replaces the parent's
                    // entry in place, keeping its position; others are appended. A child library
                    // with a blank key is always appended.
                    string key = LibraryKey(lib.Name);
                    int existing = -1;
                    if (key.Length > 0)
                    {
                        for (int j = 0; j < merged.Libraries.Count; j++)
                        {
                            McLibrary old = merged.Libraries[j];
                            // Null entries already in the list get a blank key and never match.
                            string oldKey = LibraryKey(old == null ? "" : old.Name);
                            if (oldKey.Length > 0 && string.Equals(oldKey, key, StringComparison.Ordinal))
                            {
                                existing = j;
                                break;
                            }
                        }
                    }
                    if (existing >= 0) merged.Libraries[existing] = CloneLibrary(lib);
                    else merged.Libraries.Add(CloneLibrary(lib));
                }
            }
            if (child.JvmArgs != null)
            {
                // Child arguments go after the parent's, so both sets are kept.
                for (int i = 0; i < child.JvmArgs.Count; i++) merged.JvmArgs.Add(CloneArg(child.JvmArgs[i]));
            }
            if (child.GameArgs != null)
            {
                for (int i = 0; i < child.GameArgs.Count; i++) merged.GameArgs.Add(CloneArg(child.GameArgs[i]));
            }
        }

        /// <summary>
        /// Builds group:artifact:classifier from a colon-separated name, ignoring the third field:
        /// "a.b:c:1.0:natives" gives "a.b:c:natives" and "a.b:c:1.0" gives "a.b:c:". Fewer than two
        /// fields, or a blank group or artifact, gives an empty key.
        /// </summary>
        private static string LibraryKey(string name)
        {
            if (name == null) return "";
            string[] parts = name.Trim().Split(new char[] { ':' });
            if (parts.Length < 2) return "";
            string g = parts[0].Trim();
            string a = parts[1].Trim();
            string cls = parts.Length > 3 ? parts[3].Trim() : "";
            if (g.Length == 0 || a.Length == 0) return "";
            return g + ":" + a + ":" + cls;
        }

        /// <summary>
        /// Copies the rule fields and writes each feature flag into the new rule's Features.
        /// </summary>
        private static McRule CloneRule(McRule s)
        {
            if (s == null) return null;
            McRule r = new McRule();
            r.Action = s.Action;
            r.OsName = s.OsName;
            r.OsArch = s.OsArch;
            r.OsVersion = s.OsVersion;
            if (s.Features != null)
            {
                foreach (KeyValuePair<string, bool> kv in s.Features) r.Features[kv.Key] = kv.Value;
            }
            return r;
        }

        /// <summary>
        /// A null source yields an empty list, so cloned items never carry null Rules.
        /// </summary>
        private static List<McRule> CloneRules(List<McRule> src)
        {
            List<McRule> list = new List<McRule>();
            if (src != null)
            {
                for (int i = 0; i < src.Count; i++) list.Add(CloneRule(src[i]));
            }
            return list;
        }

        /// <summary>
        /// ExtractExclude and Rules go into new lists, so later edits to a merged library leave the
        /// loaded one untouched.
        /// </summary>
        private static McLibrary CloneLibrary(McLibrary s)
        {
            if (s == null) return null;
            McLibrary d = new McLibrary();
            d.Name = s.Name;
            d.Path = s.Path;
            d.Url = s.Url;
            d.Sha1 = s.Sha1;
            d.Size = s.Size;
            d.IsNative = s.IsNative;
            if (s.ExtractExclude != null) d.ExtractExclude.AddRange(s.ExtractExclude);
            d.Rules = CloneRules(s.Rules);
            return d;
        }

        /// <summary>
        /// Copies argument values into the new item's list and clones its rules.
        /// </summary>
        private static McArgItem CloneArg(McArgItem s)
        {
            if (s == null) return null;
            McArgItem d = new McArgItem();
            if (s.Values != null) d.Values.AddRange(s.Values);
            d.Rules = CloneRules(s.Rules);
            return d;
        }

        private static McFileRef CloneFile(McFileRef s)
        {
            if (s == null) return null;
            return new McFileRef { Id = s.Id, Path = s.Path, Url = s.Url, Sha1 = s.Sha1, Size = s.Size };
        }

        /// <summary>
        /// Copies the index and its object map entry by entry, dropping entries whose object is
        /// null.
        /// </summary>
        private static McAssetIndex CloneIndex(McAssetIndex s)
        {
            if (s == null) return null;
            McAssetIndex d = new McAssetIndex();
            d.Id = s.Id;
            d.Url = s.Url;
            d.Sha1 = s.Sha1;
            d.Size = s.Size;
            d.TotalSize = s.TotalSize;
            d.Virtual = s.Virtual;
            d.MapToResources = s.MapToResources;
            if (s.Objects != null)
            {
                foreach (KeyValuePair<string, McAssetObject> kv in s.Objects)
                {
                    McAssetObject o = kv.Value;
                    if (o == null) continue;
                    McAssetObject o2 = new McAssetObject();
                    o2.Hash = o.Hash;
                    o2.Size = o.Size;
                    d.Objects[kv.Key] = o2;
                }
            }
            return d;
        }

        private static McJavaVersion CloneJava(McJavaVersion s)
        {
            if (s == null) return null;
            return new McJavaVersion { Component = s.Component, Type = s.Type, Major = s.Major };
        }

        private static McLoggingConfig CloneLogging(McLoggingConfig s)
        {
            if (s == null) return null;
            return new McLoggingConfig { Argument = s.Argument, File = CloneFile(s.File) };
        }

        /// <summary>
        /// Deep copy used as the merge base; s must not be null, which Resolve meets because the
        /// chain always holds at least the requested detail.
        /// </summary>
        private static McVersionDetail CloneDetail(McVersionDetail s)
        {
            McVersionDetail d = new McVersionDetail();
            d.Id = s.Id;
            d.Type = s.Type;
            d.MainClass = s.MainClass;
            d.Assets = s.Assets;
            d.InheritsFrom = s.InheritsFrom;
            d.MinecraftArguments = s.MinecraftArguments;
            d.ReleaseTime = s.ReleaseTime;
            // ComplianceLevel and Client come only from the root ancestor, because ApplyChild
            // never overrides them.
            d.ComplianceLevel = s.ComplianceLevel;
            d.Client = CloneFile(s.Client);
            d.AssetIndex = CloneIndex(s.AssetIndex);
            d.Java = CloneJava(s.Java);
            d.HasJavaVersion = s.HasJavaVersion;
            d.Logging = CloneLogging(s.Logging);
            if (s.Libraries != null)
            {
                for (int i = 0; i < s.Libraries.Count; i++) d.Libraries.Add(CloneLibrary(s.Libraries[i]));
            }
            if (s.GameArgs != null)
            {
                for (int i = 0; i < s.GameArgs.Count; i++) d.GameArgs.Add(CloneArg(s.GameArgs[i]));
            }
            if (s.JvmArgs != null)
            {
                for (int i = 0; i < s.JvmArgs.Count; i++) d.JvmArgs.Add(CloneArg(s.JvmArgs[i]));
            }
            return d;
        }
    }
}
