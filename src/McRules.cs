/*
 * Decides whether a rule list lets a library or argument apply on this machine by walking every
 * rule in order, with each matching rule overwriting the running result. A rule matches only when
 * each condition it sets on OS name, architecture, OS version and features holds; conditions left
 * empty are not checked.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace McRoomLauncher
{
    /// <summary>
    /// Evaluates the rules of a library or argument for this Windows machine: no rules allow;
    /// otherwise the last matching rule decides, and nothing matching disallows.
    /// </summary>
    public static class McRules
    {
        public static bool Allow(List<McRule> rules)
        {
            return Allow(rules, null);
        }

        /// features 为 null 时所有特性都算关。
        public static bool Allow(List<McRule> rules, McFeatureSet features)
        {
            if (rules == null || rules.Count == 0) return true;
            bool allow = false;
            for (int i = 0; i < rules.Count; i++)
            {
                McRule r = rules[i];
                if (r == null || !Matches(r, features)) continue;
                // For [allow, disallow os=osx] on Windows the first rule matches and the second
                // does not, giving true; for [allow os=osx] nothing matches and the starting false
                // stands.
                allow = r.Action != "disallow";
            }
            return allow;
        }

        private static bool Matches(McRule r, McFeatureSet f)
        {
            // 本程序只在 Windows 上运行
            if (r.OsName.Length > 0 && !string.Equals(r.OsName, "windows", StringComparison.OrdinalIgnoreCase)) return false;
            if (r.OsArch.Length > 0)
            {
                string arch = r.OsArch.ToLowerInvariant();
                bool is64 = Environment.Is64BitOperatingSystem;
                // Architecture follows the operating system, not the process: x86 matches only
                // 32-bit Windows, the three 64-bit spellings only 64-bit Windows, and any other
                // value never matches.
                if (arch == "x86") { if (is64) return false; }
                else if (arch == "x64" || arch == "amd64" || arch == "x86_64") { if (!is64) return false; }
                else return false;
            }
            if (r.OsVersion.Length > 0)
            {
                try
                {
                    // The pattern is unanchored, so "^10\\." matches a version string such as
                    // 10.0.x.y; a pattern that does not compile counts as no match.
                    if (!Regex.IsMatch(Environment.OSVersion.Version.ToString(), r.OsVersion)) return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            foreach (KeyValuePair<string, bool> kv in r.Features)
            {
                // Unknown feature names read as false, so a rule requiring such a feature to be
                // false still matches.
                if (Feature(f, kv.Key) != kv.Value) return false;
            }
            return true;
        }

        private static bool Feature(McFeatureSet f, string name)
        {
            if (f == null) return false;
            switch (name)
            {
                case "is_demo_user": return f.IsDemoUser;
                case "has_custom_resolution": return f.HasCustomResolution;
                case "has_quick_plays_support": return f.HasQuickPlaysSupport;
                case "is_quick_play_singleplayer": return f.IsQuickPlaySingleplayer;
                case "is_quick_play_multiplayer": return f.IsQuickPlayMultiplayer;
                case "is_quick_play_realms": return f.IsQuickPlayRealms;
            }
            return false;
        }
    }
}
