/*
 * Computes lowercase hex SHA-1 digests of files and checks a file against an expected digest.
 * HexFile streams the file through SHA-1 and formats the result with ToHex. MatchesFile builds on
 * HexFile, so a read failure yields an empty string and therefore a mismatch.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace McRoomLauncher
{
    public static class McSha1
    {
        public static string HexFile(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] h = sha.ComputeHash(fs);
                    return ToHex(h);
                }
            }
            catch { return ""; }
        }

        public static string ToHex(byte[] bytes)
        {
            if (bytes == null) return "";
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static bool MatchesFile(string path, string sha1)
        {
            // A null or empty expected hash means only the file's existence is checked.
            if (sha1 == null || sha1.Length == 0) return File.Exists(path);
            if (!File.Exists(path)) return false;
            string have = HexFile(path);
            // The expected hash is lowercased because ToHex always emits lowercase digits.
            return string.Equals(have, sha1.ToLowerInvariant(), StringComparison.Ordinal);
        }
    }
}
