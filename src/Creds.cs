using System;
using System.Security.Cryptography;
using System.Text;

namespace McRoomLauncher
{
    // 本机凭据加密：DPAPI（CurrentUser），换机器/换账户解不开。失败一律返回 ""。
    public static class Creds
    {
        static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("token");
        static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("autopassword");

        public static string Protect(string plain) { return Seal(plain, TokenEntropy); }
        public static string Unprotect(string stored) { return Open(stored, TokenEntropy); }
        public static string ProtectPassword(string plain) { return Seal(plain, PasswordEntropy); }
        public static string UnprotectPassword(string stored) { return Open(stored, PasswordEntropy); }

        static string Seal(string plain, byte[] entropy)
        {
            if (plain == null || plain.Length == 0) return "";
            try
            {
                byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(blob);
            }
            catch { return ""; }
        }

        static string Open(string stored, byte[] entropy)
        {
            if (stored == null || stored.Length == 0) return "";
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Trim()), entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }
    }
}
