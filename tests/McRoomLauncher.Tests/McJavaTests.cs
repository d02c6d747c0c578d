/*
 * Checks how McJava.Pick chooses a javaw path for a required major version from a list that also
 * holds a null entry, an empty path, a major of 0 and two installs of major 17. A null list must
 * give an empty string.
 */
using System.Collections.Generic;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McJavaTests
    {
        private static McJavaInfo J(string path, int major)
        {
            McJavaInfo j = new McJavaInfo();
            j.Path = path;
            j.Major = major;
            return j;
        }

        [Fact]
        public void PickTakesExactMajorElseOldestNewerNeverOlder()
        {
            List<McJavaInfo> list = new List<McJavaInfo>();
            list.Add(null);
            list.Add(J("", 17));
            list.Add(J(@"C:\unknown\bin\javaw.exe", 0));
            list.Add(J(@"C:\jdk-25\bin\javaw.exe", 25));
            list.Add(J(@"C:\jre8\bin\javaw.exe", 8));
            list.Add(J(@"C:\jdk-21\bin\javaw.exe", 21));
            list.Add(J(@"C:\jdk-17\bin\javaw.exe", 17));
            list.Add(J(@"C:\jdk-17b\bin\javaw.exe", 17));

            // Of the two major-17 installs the first listed wins, and the empty-path 17 listed
            // before them is passed over.
            Assert.Equal(@"C:\jdk-17\bin\javaw.exe", McJava.Pick(list, 17));
            // With no 18 present, 21 is chosen as the oldest newer major, not 25.
            Assert.Equal(@"C:\jdk-21\bin\javaw.exe", McJava.Pick(list, 18));
            Assert.Equal(@"C:\jre8\bin\javaw.exe", McJava.Pick(list, 0));
            Assert.Equal("", McJava.Pick(list, 26));
            Assert.Equal("", McJava.Pick(null, 8));
        }
    }
}
