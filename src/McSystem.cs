/*
 * Reads physical memory through the Win32 GlobalMemoryStatusEx call and free disk space through
 * DriveInfo, reporting failures as 0 or -1 instead of throwing. SuggestMemoryMb turns the memory
 * total into a default heap size in megabytes.
 */
using System.Runtime.InteropServices;
using System.IO;

namespace McRoomLauncher
{
    public static class McSystem
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        public static int TotalMemoryMb()
        {
            try
            {
                MEMORYSTATUSEX st = new MEMORYSTATUSEX();
                // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
                st.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                // Integer division truncates to whole megabytes, so 17,179,869,184 bytes gives
                // 16384.
                if (GlobalMemoryStatusEx(ref st)) return (int)(st.ullTotalPhys / (1024UL * 1024UL));
            }
            catch { }
            return 0;
        }

        public static int SuggestMemoryMb()
        {
            int total = TotalMemoryMb();
            int suggest;
            // Unknown memory falls back to 2048; otherwise the tiers are 2048 up to 8192 MB, 4096
            // up to 16384 MB and 6144 above.
            if (total <= 0) suggest = 2048;
            else if (total <= 8192) suggest = 2048;
            else if (total <= 16384) suggest = 4096;
            else suggest = 6144;
            // Caps the suggestion at 60% of total memory: with 3000 MB total, 2048 exceeds 1800,
            // so 1800 is used. The 1024 floor below still wins over this cap when total is under
            // about 1707 MB.
            if (total > 0 && suggest > total * 60 / 100) suggest = total * 60 / 100;
            if (suggest < 1024) suggest = 1024;
            return suggest;
        }

        public static long FreeDiskMb(string dir)
        {
            try
            {
                string root = Path.GetPathRoot(dir);
                // A path with no root, such as a relative one, reports -1 as unknown.
                if (root == null || root.Length == 0) return -1L;
                DriveInfo di = new DriveInfo(root);
                return di.AvailableFreeSpace / (1024L * 1024L);
            }
            catch
            {
                return -1L;
            }
        }
    }
}
