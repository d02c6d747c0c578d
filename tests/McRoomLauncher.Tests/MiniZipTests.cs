/*
 * Tests MiniZip.ExtractAll on archives built with ZipArchive. Normal extraction must return the
 * distinct top-level names, while entries that climb out with .., entries with a drive letter, a
 * file of zeros and a missing file must each throw.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class MiniZipTests
    {
        /// <summary>
        /// Arguments come in name and text pairs; the first entry is stored uncompressed and the
        /// rest are deflated, so both methods get read.
        /// </summary>
        static void Zip(string path, params string[] nameThenText)
        {
            using (FileStream fs = File.Create(path))
            using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Create))
                for (int i = 0; i < nameThenText.Length; i += 2)
                {
                    ZipArchiveEntry e = z.CreateEntry(nameThenText[i], i == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    using (StreamWriter w = new StreamWriter(e.Open(), new UTF8Encoding(false))) w.Write(nameThenText[i + 1]);
                }
        }

        [Fact]
        public void ExtractsStoredAndDeflatedEntriesAndNamesTheTopLevel()
        {
            using (TempDir d = new TempDir())
            {
                string big = new string('x', 20000);
                Zip(d.File("a.zip"), "app/readme.txt", "你好", "app/lib/big.txt", big, "root.txt", "r");
                var top = MiniZip.ExtractAll(d.File("a.zip"), d.File("out"));
                // Two entries live under app, yet app is listed once.
                Assert.Equal(new[] { "app", "root.txt" }, top.ToArray());
                Assert.Equal("你好", File.ReadAllText(Path.Combine(d.File("out"), "app", "readme.txt")));
                Assert.Equal(big, File.ReadAllText(Path.Combine(d.File("out"), "app", "lib", "big.txt")));
            }
        }

        [Fact]
        public void RefusesPathsThatLeaveTheFolderAndBrokenFiles()
        {
            using (TempDir d = new TempDir())
            {
                Zip(d.File("evil.zip"), "ok.txt", "1", "../evil.txt", "2");
                Assert.Throws<InvalidDataException>(delegate { MiniZip.ExtractAll(d.File("evil.zip"), d.File("out")); });
                // Nothing may be written to the parent folder through the .. entry.
                Assert.False(File.Exists(d.File("evil.txt")));

                Zip(d.File("drive.zip"), "C:/x.txt", "1");
                Assert.Throws<InvalidDataException>(delegate { MiniZip.ExtractAll(d.File("drive.zip"), d.File("out")); });

                // Forty zero bytes have no zip structure at all.
                File.WriteAllBytes(d.File("cut.zip"), new byte[40]);
                Assert.Throws<InvalidDataException>(delegate { MiniZip.ExtractAll(d.File("cut.zip"), d.File("out")); });
                // A missing archive raises FileNotFoundException, not InvalidDataException.
                Assert.Throws<FileNotFoundException>(delegate { MiniZip.ExtractAll(d.File("none.zip"), d.File("out")); });
            }
        }
    }
}
