/*
 * Small file and formatting helpers. The read, size and delete helpers catch exceptions and return
 * a neutral value (false, 0 or an empty string) rather than throwing. WriteAllText instead lets
 * its errors propagate; it writes to a side file and then moves it into place.
 */
using System.IO;
using System.Text;

namespace McRoomLauncher
{
    public static class McUtil
    {
        public static void EnsureDir(string dir)
        {
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch { return false; }
        }

        public static long FileSize(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                return fi.Exists ? fi.Length : 0L;
            }
            catch { return 0L; }
        }

        public static bool FileExists(string path)
        {
            try { return File.Exists(path); }
            catch { return false; }
        }

        public static string ReadAllText(string path)
        {
            if (!FileExists(path)) return "";
            try { return File.ReadAllText(path, new UTF8Encoding(false)); }
            catch { return ""; }
        }

        public static void WriteAllText(string path, string text)
        {
            string dir = Path.GetDirectoryName(path);
            EnsureDir(dir);
            // Writing to path.tmp first means the old file is deleted only after the new text is
            // fully written. A failure between the delete and the move leaves the text only in the
            // .tmp file.
            string tmp = path + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(tmp, text == null ? "" : text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) bytes = 0;
            // Units step by 1024: 1536 bytes gives 1.5 KB, and 5,368,709,120 bytes gives 5.00 GB.
            if (bytes < 1024L) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024.0) return kb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024.0) return mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            double gb = mb / 1024.0;
            return gb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }

        public static string FormatSpeed(double bps)
        {
            // A zero or negative speed yields an empty string, so callers can show nothing.
            if (bps <= 0) return "";
            return FormatBytes((long)bps) + "/s";
        }

        public static string SafeName(string s, int maxLen)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            // Keeps only ASCII letters, digits, underscore and hyphen, and stops once maxLen
            // characters are kept: "My World!" with maxLen 5 gives "MyWor".
            for (int i = 0; i < s.Length && sb.Length < maxLen; i++)
            {
                char c = s[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (ok) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
