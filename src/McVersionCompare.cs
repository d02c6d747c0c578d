/*
 * Extracts a major version number from version strings, returning 0 when none can be read.
 */
using System;

namespace McRoomLauncher
{
    public static class McVersionCompare
    {
        public static int MajorOf(string javaVersionString)
        {
            if (javaVersionString == null) return 0;
            string s = javaVersionString.Trim();
            if (s.Length == 0) return 0;
            string[] parts = s.Split(new char[] { '.', '_', '-', '+' });
            int first;
            if (!int.TryParse(parts[0], out first)) return 0;
            // Old-style strings such as "1.8.0_301" report their second field, giving 8, while
            // "17.0.2" gives 17.
            if (first == 1 && parts.Length > 1)
            {
                int second;
                if (int.TryParse(parts[1], out second)) return second;
                return 1;
            }
            return first;
        }

        public static int ParseMajorLoose(string s)
        {
            if (s == null) return 0;
            int i = 0;
            while (i < s.Length && (s[i] < '0' || s[i] > '9')) i++;
            // Takes the first run of digits anywhere in the string, so "jre-21u" gives 21. A run
            // too long for int fails TryParse and gives 0.
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            if (i == start) return 0;
            int v;
            if (!int.TryParse(s.Substring(start, i - start), out v)) return 0;
            return v;
        }
    }
}
