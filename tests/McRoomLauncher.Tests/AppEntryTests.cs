using System;
using System.IO;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    // The entry point: a start with the apply flag goes to UpdateApplier.Run before any WPF is
    // touched (WPF isn't there under Mono, so reaching the window would fail the test). The applier
    // writes through Settings' static paths, as UpdateServiceTests set them: same collection.
    [Collection("PortalClient statics")]
    public class AppEntryTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "app-entry-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void ApplyFlagStartReachesTheApplierWithoutTheWindow()
        {
            string src = Path.Combine(dir, "payload");
            string dst = Path.Combine(dir, "install");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(dst);
            string log = Path.Combine(dir, "apply.log");

            int rc = App.Main(new string[] { UpdateService.ApplyFlag, "--pid", "0", "--src", src, "--dst", dst,
                "--exe", "absent.exe", "--log", log });

            // There is no exe in the payload to restart, so the applier reports failure.
            Assert.Equal(1, rc);
            Assert.Contains("找不到主程序", File.ReadAllText(log));
        }
    }
}
