/*
 * Checks McServersDat.AddOrUpdate, which adds or rewrites a named entry in a servers.dat NBT file,
 * by comparing the written bytes with files built by hand from small NBT helpers. Cases cover a
 * new file, an existing file whose other entries, extra root tags and unknown tags must survive,
 * and a truncated file that must throw and stay as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McServersDatTests : IDisposable
    {
        private readonly string dir;

        public McServersDatTests()
        {
            dir = Path.Combine(Path.GetTempPath(), "srvdat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        // NBT pieces, big-endian: a string is a u16 length and its bytes (plain UTF-8 is the same
        // as Java's modified UTF-8 for these texts).
        private static byte[] Str(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            // The u16 length is written high byte first, so the 11-byte text [::1]:25565 gives 0,
            // 11.
            return Cat(new byte[] { (byte)(b.Length >> 8), (byte)b.Length }, b);
        }

        /// <summary>
        /// A named tag is its type byte, its name as an NBT string, then its payload; the tests use
        /// 8 for string, 1 for byte and 3 for int.
        /// </summary>
        private static byte[] Named(byte type, string name, params byte[][] payload)
        {
            return Cat(new byte[] { type }, Str(name), Cat(payload));
        }

        /// <summary>
        /// A compound's contents end with the end tag 0.
        /// </summary>
        private static byte[] Entry(params byte[][] tags)
        {
            return Cat(Cat(tags), new byte[] { 0 });
        }

        private static byte[] File1(byte[] rootTags, params byte[][] entries)
        {
            // The servers list is tag 9, its name, element type 10 for compound, then a big-endian
            // 4-byte count of which only the low byte is filled.
            byte[] list = Cat(new byte[] { 9 }, Str("servers"), new byte[] { 10, 0, 0, 0, (byte)entries.Length }, Cat(entries));
            // The root compound has an empty name (type 10, length 0, 0) and holds the list first,
            // then any extra root tags, then the end tag.
            return Cat(new byte[] { 10, 0, 0 }, list, rootTags, new byte[] { 0 });
        }

        private static byte[] Cat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        [Fact]
        public void NewFileHoldsOneUncompressedEntry()
        {
            string path = Path.Combine(dir, "servers.dat");
            McServersDat.AddOrUpdate(path, "MC联机房间", "[::1]:25565");
            byte[] want = File1(new byte[0],
                Entry(Named(8, "name", Str("MC联机房间")), Named(8, "ip", Str("[::1]:25565"))));
            Assert.Equal(want, File.ReadAllBytes(path));
            // No file with the .tmp suffix may be left behind.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void ExistingFileKeepsOtherEntriesAndUpdatesOurs()
        {
            string path = Path.Combine(dir, "servers.dat");
            byte[] friends = Entry(Named(8, "name", Str("Friends")), Named(8, "ip", Str("a.example:1")),
                Named(8, "icon", Str("QUJD")), Named(1, "acceptTextures", new byte[] { 1 }));
            byte[] extra = Named(3, "version", new byte[] { 0, 0, 0, 7 });
            byte[] old = File1(extra, friends,
                Entry(Named(8, "name", Str("MC联机房间")), Named(8, "ip", Str("old:1")), Named(8, "icon", Str("WFla")),
                    Named(1, "hidden", new byte[] { 0 })));
            File.WriteAllBytes(path, old);

            McServersDat.AddOrUpdate(path, "MC联机房间", "127.0.0.1:25566");

            // After the update the ip is new, the icon is gone and hidden stays, while the root
            // version tag and the Friends entry are unchanged.
            byte[] want = File1(extra, friends,
                Entry(Named(8, "name", Str("MC联机房间")), Named(8, "ip", Str("127.0.0.1:25566")),
                    Named(1, "hidden", new byte[] { 0 })));
            Assert.Equal(want, File.ReadAllBytes(path));

            // A second name goes first in the list.
            McServersDat.AddOrUpdate(path, "Other", "b:2");
            byte[] after = File.ReadAllBytes(path);
            // The count becomes 3, and the new entry, with only name and ip, comes before Friends.
            byte[] head = Cat(new byte[] { 10, 0, 0, 9 }, Str("servers"), new byte[] { 10, 0, 0, 0, 3 },
                Named(8, "name", Str("Other")), Named(8, "ip", Str("b:2")), new byte[] { 0 }, friends);
            Assert.Equal(head, Sub(after, 0, head.Length));
        }

        [Fact]
        public void CorruptFileThrowsAndStaysUntouched()
        {
            string path = Path.Combine(dir, "servers.dat");
            byte[] cut = File1(new byte[0], Entry(Named(8, "name", Str("x")), Named(8, "ip", Str("y:1"))));
            // Dropping the last 5 bytes cuts into the final ip string and removes both end tags.
            cut = Sub(cut, 0, cut.Length - 5);
            File.WriteAllBytes(path, cut);
            Assert.Throws<InvalidDataException>(delegate { McServersDat.AddOrUpdate(path, "MC联机房间", "h:1"); });
            // The failing call must leave the file byte-for-byte as it was.
            Assert.Equal(cut, File.ReadAllBytes(path));
        }

        private static byte[] Sub(byte[] b, int from, int n)
        {
            byte[] r = new byte[n];
            Array.Copy(b, from, r, 0, n);
            return r;
        }
    }
}
