/*
 * Tests McRules.Allow, where the last matching rule's action decides and OS name, architecture,
 * version regex and feature flags are the match conditions. The OS cases assume the tests run on
 * Windows.
 */
using System;
using System.Collections.Generic;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McRulesTests
    {
        static McRule Rule(string action, string os, string arch)
        {
            McRule r = new McRule();
            r.Action = action;
            r.OsName = os;
            r.OsArch = arch;
            return r;
        }

        [Fact]
        public void TheLastMatchingRuleDecides()
        {
            // No rules at all means allowed, whether the list is null or empty.
            Assert.True(McRules.Allow(null));
            Assert.True(McRules.Allow(new List<McRule>()));
            // Only on macOS: nothing matches on Windows.
            Assert.False(McRules.Allow(new List<McRule> { Rule("allow", "osx", "") }));
            // Everywhere but macOS.
            Assert.True(McRules.Allow(new List<McRule> { Rule("allow", "", ""), Rule("disallow", "osx", "") }));
            // A disallow naming Windows with a capital W still matches, so the OS name comparison
            // ignores case.
            Assert.False(McRules.Allow(new List<McRule> { Rule("allow", "", ""), Rule("disallow", "Windows", "") }));
            // Picks the architecture the running OS does not have, so the single allow rule cannot
            // match.
            string other = Environment.Is64BitOperatingSystem ? "x86" : "x86_64";
            Assert.False(McRules.Allow(new List<McRule> { Rule("allow", "windows", other) }));
            McRule badRegex = Rule("allow", "windows", "");
            // An OS version that is not a valid regex makes the rule not match instead of
            // throwing.
            badRegex.OsVersion = "(";
            Assert.False(McRules.Allow(new List<McRule> { badRegex }));
        }

        [Fact]
        public void FeaturesMustAllEqualTheLaunchFlags()
        {
            McRule r = Rule("allow", "", "");
            r.Features["has_custom_resolution"] = true;
            r.Features["is_demo_user"] = false;
            List<McRule> rules = new List<McRule> { r };
            McFeatureSet f = new McFeatureSet();
            // Without a feature set, the required has_custom_resolution counts as off.
            Assert.False(McRules.Allow(rules));
            Assert.False(McRules.Allow(rules, f));
            f.HasCustomResolution = true;
            Assert.True(McRules.Allow(rules, f));
            f.IsDemoUser = true;
            Assert.False(McRules.Allow(rules, f));
            McRule unknown = Rule("allow", "", "");
            unknown.Features["has_unknown_feature"] = true;
            Assert.False(McRules.Allow(new List<McRule> { unknown }, f));
        }
    }
}
