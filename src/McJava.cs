using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace McRoomLauncher
{
    /// <summary>
    /// 找本机的 Java（Windows：启动器/游戏目录的 runtime、JAVA_HOME、注册表、Program Files、
    /// 官方启动器的 runtime、PATH），并按版本要求挑一个。非 Windows 返回空列表。
    /// </summary>
    public static class McJava
    {
        private static readonly string[] Vendors = { "Java", "Eclipse Adoptium", "AdoptOpenJDK", "Zulu", "Microsoft", "BellSoft", "Amazon Corretto" };

        /// <summary>按优先顺序列出找到的 Java（路径不重复、文件都存在）；从不返回 null、从不抛异常。</summary>
        public static List<McJavaInfo> Detect(McPaths paths)
        {
            List<McJavaInfo> list = new List<McJavaInfo>();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return list;
            List<string> homes = new List<string>();
            // Each source has its own try, so one failing source does not lose the others.
            if (paths != null)
            {
                try { FindHomes(Path.Combine(paths.LauncherDir, "runtime"), 4, homes); } catch { }
                try { FindHomes(Path.Combine(paths.GameDir, "runtime"), 4, homes); } catch { }
            }
            try
            {
                string jh = Environment.GetEnvironmentVariable("JAVA_HOME");
                if (jh != null && jh.Trim().Length > 0) FindHomes(jh.Trim().Trim('"'), 0, homes);
            }
            catch { }
            try { RegistryHomes(RegistryView.Registry64, homes); } catch { }
            try { RegistryHomes(RegistryView.Registry32, homes); } catch { }
            string[] pf = { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramW6432") };
            for (int i = 0; i < pf.Length; i++)
            {
                if (pf[i] == null || pf[i].Length == 0) continue;
                for (int v = 0; v < Vendors.Length; v++)
                {
                    try { FindHomes(Path.Combine(pf[i], Vendors[v]), 2, homes); } catch { }
                }
            }
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (appData.Length > 0) FindHomes(Path.Combine(Path.Combine(appData, ".minecraft"), "runtime"), 4, homes);
            }
            catch { }
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                string[] dirs = path == null ? new string[0] : path.Split(';');
                for (int i = 0; i < dirs.Length; i++)
                {
                    string d = dirs[i].Trim().Trim('"');
                    if (d.Length == 0) continue;
                    try
                    {
                        if (McUtil.FileExists(Path.Combine(d, "javaw.exe")) || McUtil.FileExists(Path.Combine(d, "java.exe")))
                            AddHome(Path.GetDirectoryName(d.TrimEnd('\\', '/')), homes);
                    }
                    catch { }
                }
            }
            catch { }

            for (int i = 0; i < homes.Count; i++)
            {
                try
                {
                    string bin = Path.Combine(homes[i], "bin");
                    string exe = Path.Combine(bin, "javaw.exe");
                    if (!McUtil.FileExists(exe)) exe = Path.Combine(bin, "java.exe");
                    if (!McUtil.FileExists(exe)) continue;
                    bool dup = false;
                    for (int k = 0; k < list.Count; k++)
                        if (string.Equals(list[k].Path, exe, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (dup) continue;
                    McJavaInfo info = new McJavaInfo();
                    info.Path = exe;
                    info.Major = ReadMajor(homes[i], exe);
                    list.Add(info);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// 挑一个 Java：先找主版本正好等于 major 的；没有就取比它新的里面最旧的；
        /// 绝不挑比要求旧的（游戏会 UnsupportedClassVersionError）。没有合适的返回 ""。
        /// </summary>
        public static string Pick(List<McJavaInfo> list, int major)
        {
            if (list == null) return "";
            if (major <= 0) major = 8;
            McJavaInfo newer = null;
            for (int i = 0; i < list.Count; i++)
            {
                McJavaInfo j = list[i];
                if (j == null || j.Path == null || j.Path.Length == 0 || j.Major <= 0) continue;
                if (j.Major == major) return j.Path;
                if (j.Major > major && (newer == null || j.Major < newer.Major)) newer = j;
            }
            return newer == null ? "" : newer.Path;
        }

        /// <summary>dir 自己是 Java 主目录（有 bin\javaw.exe 或 bin\java.exe）就收下，否则往下找 depth 层。</summary>
        private static void FindHomes(string dir, int depth, List<string> homes)
        {
            if (dir == null || dir.Length == 0 || !Directory.Exists(dir)) return;
            string bin = Path.Combine(dir, "bin");
            if (McUtil.FileExists(Path.Combine(bin, "javaw.exe")) || McUtil.FileExists(Path.Combine(bin, "java.exe")))
            {
                AddHome(dir, homes);
                return;
            }
            if (depth <= 0) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { return; }
            for (int i = 0; i < subs.Length; i++) FindHomes(subs[i], depth - 1, homes);
        }

        private static void AddHome(string dir, List<string> homes)
        {
            if (dir == null || dir.Length == 0) return;
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            for (int i = 0; i < homes.Count; i++)
                if (string.Equals(homes[i], full, StringComparison.OrdinalIgnoreCase)) return;
            homes.Add(full);
        }

        private static void RegistryHomes(RegistryView view, List<string> homes)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                string[] javaSoft = { "Java Runtime Environment", "Java Development Kit", "JRE", "JDK" };
                for (int i = 0; i < javaSoft.Length; i++)
                    RegistryValues(hklm, @"SOFTWARE\JavaSoft\" + javaSoft[i], "", "JavaHome", homes);
                RegistryValues(hklm, @"SOFTWARE\Eclipse Adoptium\JDK", @"\hotspot\MSI", "Path", homes);
                RegistryValues(hklm, @"SOFTWARE\Eclipse Adoptium\JRE", @"\hotspot\MSI", "Path", homes);
                RegistryValues(hklm, @"SOFTWARE\Microsoft\JDK", @"\hotspot\MSI", "Path", homes);
                RegistryValues(hklm, @"SOFTWARE\Azul Systems\Zulu", "", "InstallationPath", homes);
            }
        }

        /// <summary>root 下每个子键（版本号）的 tail 子键里读 valueName 作为 Java 主目录。</summary>
        private static void RegistryValues(RegistryKey hklm, string root, string tail, string valueName, List<string> homes)
        {
            using (RegistryKey rk = hklm.OpenSubKey(root))
            {
                if (rk == null) return;
                string[] names = rk.GetSubKeyNames();
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        using (RegistryKey k = rk.OpenSubKey(names[i] + tail))
                        {
                            if (k == null) continue;
                            string home = k.GetValue(valueName) as string;
                            if (home != null && home.Trim().Length > 0) FindHomes(home.Trim().Trim('"'), 0, homes);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>主版本：先读 release 文件的 JAVA_VERSION，再看 exe 的产品版本，最后看目录名（jdk-17.0.9+9、jre1.8.0_391）。</summary>
        private static int ReadMajor(string home, string exe)
        {
            try
            {
                string[] lines = File.ReadAllLines(Path.Combine(home, "release"));
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].StartsWith("JAVA_VERSION=", StringComparison.Ordinal)) continue;
                    int m = ParseMajor(lines[i].Substring("JAVA_VERSION=".Length).Trim().Trim('"'));
                    if (m > 0) return m;
                }
            }
            catch { }
            try
            {
                int m = FileVersionInfo.GetVersionInfo(exe).ProductMajorPart;
                if (m > 0) return m;
            }
            catch { }
            try
            {
                string name = Path.GetFileName(home).ToLowerInvariant();
                int at = name.IndexOf("jdk", StringComparison.Ordinal);
                if (at < 0) at = name.IndexOf("jre", StringComparison.Ordinal);
                if (at >= 0) return ParseMajor(name.Substring(at + 3).TrimStart('-', '_'));
            }
            catch { }
            return 0;
        }

        /// <summary>"1.8.0_392" → 8，"17.0.9" → 17，"21" → 21；认不出 → 0。</summary>
        private static int ParseMajor(string v)
        {
            if (v == null) return 0;
            if (v.StartsWith("1.", StringComparison.Ordinal)) v = v.Substring(2);
            int n = 0, digits = 0;
            while (digits < v.Length && digits < 4 && v[digits] >= '0' && v[digits] <= '9')
            {
                n = n * 10 + (v[digits] - '0');
                digits++;
            }
            return n;
        }
    }
}
