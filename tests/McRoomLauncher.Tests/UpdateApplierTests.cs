/*
 * Runs UpdateApplier.Run in-process on payload and install folders built inside a TempDir. It
 * checks that payload files overwrite the install, that files not in the payload stay, that the
 * main exe is replaced after the others, and that the --clean folder is removed. It also checks
 * that Run returns 1 and logs the failure when a support file cannot be written or a folder is
 * missing. Results are read back from the --log file.
 */
using System;
using System.IO;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class UpdateApplierTests
    {
        /// <summary>
        /// The main exe name, passed with --exe in the runs below.
        /// </summary>
        const string Exe = "MC联机启动器.exe";

        [Fact]
        public void CopiesThePayloadMainExeLastAndReports()
        {
            using (TempDir d = new TempDir())
            {
                string src = d.File("payload"), dst = d.File("install"), clean = d.File("work"), log = d.File("log.txt");
                Directory.CreateDirectory(Path.Combine(src, "lib"));
                Directory.CreateDirectory(dst);
                Directory.CreateDirectory(clean);
                File.WriteAllText(Path.Combine(src, Exe), "new exe");
                File.WriteAllText(Path.Combine(src, "lib", "a.dll"), "new dll");
                File.WriteAllText(Path.Combine(src, "frpc.exe"), "new frpc");
                File.WriteAllText(Path.Combine(dst, Exe), "old exe");
                File.WriteAllText(Path.Combine(dst, "keep.txt"), "mine");

                // Every folder is passed explicitly, so Run reads and writes only inside the
                // TempDir.
                UpdateApplier.Run(new[] { "--apply", "--pid", "0", "--src", src, "--dst", dst, "--exe", Exe, "--log", log, "--clean", clean });

                Assert.Equal("new exe", File.ReadAllText(Path.Combine(dst, Exe)));
                Assert.Equal("new dll", File.ReadAllText(Path.Combine(dst, "lib", "a.dll")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(dst, "keep.txt")));
                // keep.txt is not in the payload and survives, while the --clean work folder is
                // gone.
                Assert.False(Directory.Exists(clean));

                string text = File.ReadAllText(log);
                // The log line for replacing Exe must come after the lines for frpc.exe and lib,
                // which shows the main exe is replaced last.
                int exeAt = text.IndexOf("已替换 " + Exe, StringComparison.Ordinal);
                Assert.True(exeAt > text.IndexOf("已替换 frpc.exe", StringComparison.Ordinal));
                Assert.True(exeAt > text.IndexOf("已替换 lib", StringComparison.Ordinal));
                // 3 / 3 counts the three payload files: the main exe, frpc.exe and lib/a.dll.
                Assert.Contains("已替换文件数：3 / 3", text);
            }
        }

        [Fact]
        public void ASupportFileLeftOldFailsTheRunEvenWhenTheRestartWorks()
        {
            using (TempDir d = new TempDir())
            {
                string src = d.File("payload"), dst = d.File("install"), log = d.File("log.txt");
                Directory.CreateDirectory(Path.Combine(src, "lib"));
                Directory.CreateDirectory(dst);
                // An exe that starts here, so only the support file can fail; "lib" in the install is a file, so lib/a.dll can't be written.
                File.WriteAllText(Path.Combine(src, Exe), "#!/bin/sh\nexit 0\n");
                // The payload exe is an sh script that exits 0 and is made executable with chmod,
                // so the restart step can start it.
                System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(src, Exe) + "\"").WaitForExit();
                File.WriteAllText(Path.Combine(src, "lib", "a.dll"), "new dll");
                // A plain file named lib in the install blocks creating the lib folder.
                File.WriteAllText(Path.Combine(dst, "lib"), "in the way");

                int rc = UpdateApplier.Run(new[] { "--apply", "--pid", "0", "--src", src, "--dst", dst, "--exe", Exe, "--log", log });

                string text = File.ReadAllText(log);
                Assert.Contains("已重启：", text);
                // rc is 1 even though the restart is logged, so a single support file left old
                // fails the whole run.
                Assert.Equal(1, rc);
                Assert.Contains("更新未完全成功", text);
            }
        }

        [Fact]
        public void TheBuiltExeCarriesAppInfoVersionForTheReport()
        {
            string exe = typeof(AppInfo).Assembly.Location;
            // AppInfo.Version must equal the file version stamped on the built assembly.
            Assert.Equal(AppInfo.Version, System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion);
        }

        [Fact]
        public void MissingPayloadStopsBeforeTouchingTheInstall()
        {
            using (TempDir d = new TempDir())
            {
                string dst = d.File("install"), log = d.File("log.txt");
                Directory.CreateDirectory(dst);
                File.WriteAllText(Path.Combine(dst, Exe), "old exe");
                // A missing --src folder makes Run return 1 before copying anything, so the old
                // exe stays.
                int rc = UpdateApplier.Run(new[] { "--apply", "--src", d.File("nope"), "--dst", dst, "--log", log });
                Assert.Equal(1, rc);
                Assert.Equal("old exe", File.ReadAllText(Path.Combine(dst, Exe)));
                Assert.Contains("载荷目录不存在", File.ReadAllText(log));
                // A missing --dst folder also returns 1, here with no --log given.
                Assert.Equal(1, UpdateApplier.Run(new[] { "--apply", "--src", d.Path, "--dst", d.File("gone") }));
            }
        }
    }
}
