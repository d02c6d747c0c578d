/*
 * Applies a staged update from command-line options and returns 0 only when every file was
 * replaced and the main program was restarted; otherwise it returns 1. Run must set the static
 * fields logTarget, ownDir and dstDir before anything else, because Note and RequestSelfDelete
 * read them. The main executable is copied only after all other files. Every exit path from Run
 * goes through Finish, which writes the report and then schedules removal of the updater's own
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace McRoomLauncher
{
    // 自动更新的最后一步：下载器把新版文件解到载荷目录后启动本程序并退出自己；
    // 本程序先等主程序退出（进程占着 exe），再把载荷目录里的文件逐个复制到安装目录
    // （File.Copy overwrite，带重试），然后重启主程序。
    // 结果写进日志和本程序目录下的 apply-result.txt。
    public static class UpdateApplier
    {
        /// <summary>
        /// Log file given by --log; empty means Note writes only to the console and the launcher
        /// log.
        /// </summary>
        private static string logTarget = "";
        /// <summary>
        /// Directory of the running updater; it decides where apply-result.txt goes and which
        /// directory RequestSelfDelete may remove.
        /// </summary>
        private static string ownDir = "";
        /// <summary>
        /// Install directory from --dst; RequestSelfDelete compares against it so it never removes
        /// a directory that overlaps the install.
        /// </summary>
        private static string dstDir = "";

        /// <summary>
        /// Parses "--name value" pairs, checks both directories, waits for the old process, copies
        /// files, restarts the main exe and cleans up. Returns 1 when a directory is missing, any
        /// file stays old, or the restart fails.
        /// </summary>
        public static int Run(string[] args)
        {
            int pid = 0;
            string src = "", dst = "", exe = "", logPath = "", clean = "";
            // Parsing starts at args[1], so args[0] is never read as an option. Unknown tokens are
            // skipped. A flag in the last position gets "" as its value. A pid that is not numeric
            // stays 0, so no waiting happens.
            for (int i = 1; args != null && i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : "";
                if (a == "--pid") { int.TryParse(next, out pid); i++; continue; }
                if (a == "--src") { src = next; i++; continue; }
                if (a == "--dst") { dst = next; i++; continue; }
                if (a == "--exe") { exe = next; i++; continue; }
                if (a == "--log") { logPath = next; i++; continue; }
                if (a == "--clean") { clean = next; i++; continue; }
            }
            string own = "";
            // If the entry assembly location can't be read, own stays "" and the report file is
            // not written.
            try { own = Assembly.GetEntryAssembly().Location; }
            catch { own = ""; }
            logTarget = logPath ?? "";
            dstDir = dst;

            string ownLog = "";
            try
            {
                ownDir = Path.GetDirectoryName(own);
                // The report goes next to the updater itself, not into the install directory, so
                // it survives even if the install copy fails.
                if (ownDir != null && ownDir.Length > 0) ownLog = Path.Combine(ownDir, "apply-result.txt");
            }
            catch { }

            StringBuilder report = new StringBuilder();
            Note("更新器启动：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Note("  载荷 " + src);
            Note("  安装目录 " + dst);
            Note("  主程序 " + exe + "（等 PID " + pid + " 退出）");

            // Both directory checks run before any waiting or copying, so a bad argument returns 1
            // without touching the install.
            if (src.Length == 0 || !Directory.Exists(src))
            {
                Finish(report, "载荷目录不存在，更新中止：" + src, logPath, ownLog);
                return 1;
            }
            if (dst.Length == 0 || !Directory.Exists(dst))
            {
                Finish(report, "安装目录不存在，更新中止：" + dst, logPath, ownLog);
                return 1;
            }
            if (exe.Length == 0) exe = "MC联机启动器.exe";

            // A timeout doesn't abort: copying is still attempted, and the copy retries then
            // decide whether the exe can be overwritten.
            if (WaitForExit(pid, 120000)) Note("主程序已退出，开始替换文件");
            else Note("等主程序退出超时（120 秒），仍按当前状态尝试替换");
            // 主程序关闭后句柄常晚几百毫秒释放，先多等一会儿再替换。
            Thread.Sleep(400);

            string targetExe = Path.Combine(dst, exe);
            // The version is read before copying so the summary can show old → new; unreadable
            // versions are shown as "(读不到)" here and "?" in the summary.
            string oldVersion = FileVersionOf(targetExe);
            report.Append("旧文件版本：").Append(oldVersion.Length > 0 ? oldVersion : "(读不到)").Append("\r\n");

            int copied = 0;
            StringBuilder failed = new StringBuilder();
            // Includes subdirectories; RelPath keeps each file's subfolder so it lands at the same
            // relative place under dst. files.Length is the denominator of the "replaced / total"
            // report line.
            string[] files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
            // 两遍扫描，第二遍才处理主程序。
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < files.Length; i++)
                {
                    string rel = RelPath(src, files[i]);
                    string fileName = Path.GetFileName(files[i]);
                    // Matching is by file name only and ignores case, so a file with the exe's
                    // name in any subfolder is also held back for the second pass.
                    bool isRoomExe = String.Equals(fileName, exe, StringComparison.OrdinalIgnoreCase);
                    if (pass == 0 && isRoomExe) continue;
                    if (pass == 1 && !isRoomExe) continue;
                    string to = Path.Combine(dst, rel);
                    // 80 attempts with 250 ms between them is about the 20 seconds stated in the
                    // failure note below.
                    if (CopyWithRetry(files[i], to, 80, 250))
                    {
                        copied++;
                        Note("  已替换 " + rel);
                    }
                    else
                    {
                        failed.Append(rel).Append("；");
                        Note("  【失败】替换不了 " + rel + "（重试 20 秒仍被占用）");
                    }
                }

            string newVersion = FileVersionOf(targetExe);
            report.Append("新文件版本：").Append(newVersion.Length > 0 ? newVersion : "(读不到)").Append("\r\n");
            report.Append("已替换文件数：").Append(copied).Append(" / ").Append(files.Length).Append("\r\n");
            if (failed.Length > 0) report.Append("失败文件：").Append(failed.ToString()).Append("\r\n");

            // Detects whether the main exe is among the failed entries; the failed list is a
            // "；"-separated string of relative paths.
            bool roomStuck = failed.ToString().IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0;
            // Any file left old fails the run, not only the main exe.
            int rc = failed.Length > 0 ? 1 : 0;
            // When the exe copy failed, the old exe is still started, and the log says so instead
            // of printing its path.
            string who = roomStuck ? "(安装目录里的主程序维持旧版)" : targetExe;
            try
            {
                if (File.Exists(targetExe))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(targetExe);
                    psi.UseShellExecute = true;
                    psi.WorkingDirectory = dst;
                    Process.Start(psi);
                    Note("已重启：" + who);
                    report.Append("重启：").Append(who).Append("\r\n");
                }
                else
                {
                    Note("找不到主程序，没法重启：" + targetExe);
                    report.Append("重启：失败（找不到 ").Append(targetExe).Append("）\r\n");
                    rc = 1;
                }
            }
            catch (Exception ex)
            {
                Note("重启主程序失败：" + ex.Message);
                report.Append("重启：失败（").Append(ex.Message).Append("）\r\n");
                rc = 1;
            }

            // Cleanup runs after the restart, and a failure here is only logged: it never changes
            // rc.
            if (!String.IsNullOrEmpty(clean) && Directory.Exists(clean))
            {
                try
                {
                    Directory.Delete(clean, true);
                    Note("已清理临时目录 " + clean);
                }
                catch (Exception ex)
                {
                    Note("临时目录没删掉（不影响使用）：" + clean + " - " + ex.Message);
                }
            }

            // Finish is called on both outcomes, so the report file and self-delete scheduling
            // happen whether or not the update fully succeeded.
            if (rc == 0) Finish(report, "更新完成：版本 " + (oldVersion.Length > 0 ? oldVersion : "?") + " → " + (newVersion.Length > 0 ? newVersion : "?"), logPath, ownLog);
            else Finish(report, "更新未完全成功，请看上面的失败文件清单", logPath, ownLog);
            return rc;
        }

        // --- 替换用的小助手 ---

        private static bool WaitForExit(int pid, int timeoutMs)
        {
            // A pid of 0 or less means none was given or it didn't parse, so the caller proceeds
            // at once.
            if (pid <= 0) return true;
            int waited = 0;
            while (waited < timeoutMs)
            {
                try
                {
                    // GetProcessById throws when no process has that id, and the catch below
                    // treats that as already exited.
                    using (Process p = Process.GetProcessById(pid))
                    {
                        if (p == null) return true;
                        if (p.HasExited) return true;
                    }
                }
                catch { return true; } // 进程已不在了
                // Polls every 200 ms, so the 120000 ms passed by Run means at most 600 checks.
                Thread.Sleep(200);
                waited += 200;
            }
            return false;
        }

        // 文件被占用时等一会儿通常就行，所以循环重试。覆盖不上就先把旧文件换个名字挪开，
        // 再复制新文件，最后尽力删掉挪开的旧文件。
        private static bool CopyWithRetry(string from, string to, int attempts, int delayMs)
        {
            string dir = Path.GetDirectoryName(to);
            // The retry delay only follows a failed attempt; the first success returns
            // immediately.
            for (int n = 0; n < attempts; n++)
            {
                try
                {
                    if (dir != null && dir.Length > 0) Directory.CreateDirectory(dir);
                    if (File.Exists(to))
                    {
                        // Overwriting a locked file throws IOException. Renaming it aside and
                        // copying into the freed name is the fallback. The rename and the cleanup
                        // delete swallow their own errors, but a failing copy here falls through
                        // to the outer retry.
                        try { File.Copy(from, to, true); }
                        catch (IOException)
                        {
                            // The millisecond timestamp keeps each attempt's parked name distinct,
                            // e.g. "a.dll.old-142305123".
                            string parked = to + ".old-" + DateTime.Now.ToString("HHmmssfff");
                            try { File.Move(to, parked); } catch { }
                            File.Copy(from, to, true);
                            try { File.Delete(parked); } catch { }
                        }
                    }
                    else File.Copy(from, to, true);
                    return true;
                }
                catch (Exception) { Thread.Sleep(delayMs); }
            }
            return false;
        }

        // 取文件相对于根目录的路径；不在根目录下时只取文件名。
        private static string RelPath(string root, string full)
        {
            // TrimEnd then one separator makes "C:\p" and "C:\p\" both give prefix "C:\p\", so
            // "C:\p\sub\a.dll" becomes "sub\a.dll".
            string r = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return full.Substring(r.Length);
            return Path.GetFileName(full);
        }

        private static string FileVersionOf(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                // FileVersion is preferred and ProductVersion is the fallback. Any error or an
                // empty result gives "", which callers show as unreadable.
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);
                if (vi.FileVersion != null && vi.FileVersion.Length > 0) return vi.FileVersion;
                if (vi.ProductVersion != null && vi.ProductVersion.Length > 0) return vi.ProductVersion;
            }
            catch { }
            return "";
        }

        // --- 报告 ---

        private static void Note(string line)
        {
            // The console gets the bare line; the log files get it with a timestamp and CRLF.
            string stamped = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + line + "\r\n";
            try { Console.WriteLine(line); } catch { }
            try
            {
                if (logTarget.Length > 0)
                {
                    string parent = Path.GetDirectoryName(logTarget);
                    if (parent != null && parent.Length > 0) Directory.CreateDirectory(parent);
                    File.AppendAllText(logTarget, stamped, new UTF8Encoding(false));
                }
            }
            catch { }
            // 同时记进启动器日志。
            try
            {
                if (Settings.LogPath == null || Settings.LogPath.Length == 0) Settings.InitPaths();
                // Skips the launcher log when it is the same file as --log (compared ignoring
                // case), so a line isn't written twice.
                if (logTarget.Length == 0 || !String.Equals(Settings.LogPath, logTarget, StringComparison.OrdinalIgnoreCase))
                    File.AppendAllText(Settings.LogPath, stamped, new UTF8Encoding(false));
            }
            catch { }
        }

        private static void Finish(StringBuilder report, string summary, string logPath, string ownLog)
        {
            Note(summary);
            // The summary goes first in the report, so it is the first line of apply-result.txt.
            report.Insert(0, summary + "\r\n");
            try
            {
                // Replays the report lines into the logs indented. Index 0 is the summary just
                // inserted, and Note already logged it above.
                string[] lines = report.ToString().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length; i++)
                {
                    string l = lines[i].Trim();
                    if (l.Length == 0) continue;
                    if (i == 0) continue; // summary 已经记过
                    Note("  " + l);
                }
            }
            catch { }
            // Overwrites apply-result.txt on each run; write errors are ignored so they can't
            // change the return code.
            try { if (ownLog != null && ownLog.Length > 0) File.WriteAllText(ownLog, report.ToString(), new UTF8Encoding(false)); } catch { }
            // Called from every Finish, so self-delete is attempted on success and on early abort
            // alike.
            RequestSelfDelete();
        }

        // 以自举副本运行时，启动一个后台 cmd：本进程退出释放 exe 后，cmd 带重试地删掉自举目录。
        private static void RequestSelfDelete()
        {
            try
            {
                if (ownDir == null || ownDir.Length == 0 || !Directory.Exists(ownDir)) return;
                // Only a copy whose file name is mcroom-updater.exe removes its own folder. Any
                // other name, such as the main exe acting as updater, leaves its directory alone.
                string fileName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                if (!String.Equals(fileName, "mcroom-updater.exe", StringComparison.OrdinalIgnoreCase))
                {
                    Note("（我不是自举副本，不安排自删目录：" + ownDir + "）");
                    return;
                }
                string mine = TrimDir(ownDir);
                if (dstDir != null && dstDir.Length > 0)
                {
                    string target = TrimDir(dstDir);
                    // Refuses when the two directories are equal or either one lies inside the
                    // other, since rmdir /s would then take install files with it.
                    if (String.Equals(mine, target, StringComparison.OrdinalIgnoreCase)
                        || mine.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        || target.StartsWith(mine + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        Note("（自举目录与安装目录重叠，不安排自删：" + mine + "）");
                        return;
                    }
                }
                // A quote would end the quoted path inside the cmd string, and % would be expanded
                // by cmd, so such paths are not passed to it.
                if (mine.IndexOf('"') >= 0 || mine.IndexOf('%') >= 0)
                {
                    Note("（自举目录路径含特殊字符，不安排自删：" + mine + "）");
                    return;
                }
                // Up to 60 rounds: rmdir runs, and only when it fails does ping -n 2 pause about a
                // second, giving the updater time to exit and release its exe.
                string cmd = "/c for /l %i in (1,1,60) do @(rmdir /s /q \"" + mine + "\" >nul 2>&1 || ping -n 2 127.0.0.1 >nul)";
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmd);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetTempPath(); // 别占着自举目录当工作目录
                Process.Start(psi);
                Note("已安排自删自举目录（本进程退出后执行，最多重试 60 次）：" + mine);
            }
            catch (Exception ex)
            {
                Note("安排自删自举目录失败（不影响更新结果）：" + ex.Message);
            }
        }

        private static string TrimDir(string s)
        {
            if (s == null) return "";
            string t = s.Trim();
            while (t.Length > 1 && (t[t.Length - 1] == '\\' || t[t.Length - 1] == '/')) t = t.Substring(0, t.Length - 1);
            return t;
        }
    }
}
