/*
 * Extracts a zip archive without a zip library. It finds the end-of-central-directory record near
 * the end of the file and loads the whole central directory into memory. For each record it reads
 * the local header to find where the data starts, then writes that data either as stored bytes or
 * through DeflateStream into a cleaned path under destDir. One FileStream is shared and
 * repositioned by seeking, so every read must seek before it runs. The first path segment of each
 * extracted entry is gathered into the returned list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>
    /// 手写的 zip 解压器，只依赖 .NET 自带的 DeflateStream。
    /// 专门处理标准 DEFLATE zip；不处理 ZIP64、非 DEFLATE 压缩。
    /// 任何不支持的情况或非法文件都抛 InvalidDataException。
    /// </summary>
    public static class MiniZip
    {
        /// <summary>单个条目解压上限：512 MB（防 zip bomb）。</summary>
        private const long MaxEntryBytes = 512L * 1024 * 1024;
        /// <summary>中央目录最大读取量：64 MB（够装几十万个条目）。</summary>
        private const long MaxCentralDirBytes = 64L * 1024 * 1024;

        /// <summary>
        /// 把 zip 里所有条目解到 destDir，返回顶层条目名（已去重、安全化，挑入口用）。
        /// 支持压缩方式 0（存储）和 8（DEFLATE）。其余方式或非法文件抛异常。
        /// 同步调用，调用方应放在后台线程。
        /// </summary>
        public static List<string> ExtractAll(string zipPath, string destDir)
        {
            // Holds the first path segment of each extracted entry, case-insensitively unique, in
            // the order each was first seen.
            List<string> top = new List<string>();
            if (zipPath == null || !File.Exists(zipPath))
                throw new FileNotFoundException("找不到 zip 文件", zipPath ?? "");
            Directory.CreateDirectory(destDir);

            using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long fileLen = fs.Length;
                // 22 bytes is the fixed size of an end-of-central-directory record with an empty
                // comment, so any shorter file cannot hold one.
                if (fileLen < 22) throw new InvalidDataException("压缩包太小，不是有效的 zip");

                // 1. 找中央目录：EOCD 签名 PK\x05\x06 在文件尾部最多 66000 字节内查找
                int tailLen = (int)Math.Min(fileLen, 66000L);
                // The tail must cover the 22-byte record plus a comment of up to 65535 bytes; a
                // 1000-byte file is read whole.
                byte[] tail = new byte[tailLen];
                fs.Seek(fileLen - tailLen, SeekOrigin.Begin);
                ReadExact(fs, tail, tailLen);

                int eocd = -1;
                // The scan runs backward from the last position where a full 22-byte record still
                // fits, so the match nearest the end of the file wins.
                for (int i = tailLen - 22; i >= 0; i--)
                {
                    if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 0x05 && tail[i + 3] == 0x06)
                    {
                        eocd = i;
                        break;
                    }
                }
                if (eocd < 0) throw new InvalidDataException("找不到 zip 中央目录（文件可能没下载完或被改过）");

                // Fields of the end record: offset 10 holds the total entry count (16 bits, at
                // most 65535), 12 the directory size and 16 its file offset.
                int entryCount = U16(tail, eocd + 10);
                long cdSize = U32(tail, eocd + 12);
                long cdOffset = U32(tail, eocd + 16);

                // A size of zero is rejected, so an archive with no entries throws instead of
                // returning an empty list.
                if (cdSize <= 0 || cdSize > MaxCentralDirBytes)
                    throw new InvalidDataException("zip 中央目录大小异常（" + cdSize + " 字节）");
                // U32 cannot return a negative value, and the sum is computed as a long, so it
                // cannot overflow.
                if (cdOffset < 0 || cdOffset + cdSize > fileLen)
                    throw new InvalidDataException("zip 中央目录超出文件范围");

                byte[] cd = new byte[(int)cdSize];
                fs.Seek(cdOffset, SeekOrigin.Begin);
                ReadExact(fs, cd, cd.Length);

                // 2. 扫描中央目录记录（每条节记录 46 字节固定头 + 名字 + 扩展 + 注释）
                int ptr = 0;
                for (int n = 0; n < entryCount; n++)
                {
                    // If entryCount claims more records than the buffer holds, the loop stops
                    // quietly and returns what it has extracted so far.
                    if (ptr + 46 > cd.Length) break;
                    if (cd[ptr] != 0x50 || cd[ptr + 1] != 0x4B || cd[ptr + 2] != 0x01 || cd[ptr + 3] != 0x02)
                        throw new InvalidDataException("zip 中央目录第 " + (n + 1) + " 条记录格式不对");

                    // Offsets within the 46-byte central record: 8 flags, 10 method, 20 and 24
                    // sizes, 28/30/32 name, extra and comment lengths, 42 local header offset.
                    int flags = U16(cd, ptr + 8);
                    int method = U16(cd, ptr + 10);
                    long compSize = U32(cd, ptr + 20);
                    long uncompSize = U32(cd, ptr + 24);
                    int nameLen = U16(cd, ptr + 28);
                    int extraLen = U16(cd, ptr + 30);
                    int commentLen = U16(cd, ptr + 32);
                    long localHeaderOff = U32(cd, ptr + 42);

                    if (ptr + 46 + nameLen > cd.Length) throw new InvalidDataException("zip 中央目录条目名越界");
                    // Flag bit 11 (0x0800) marks a UTF-8 name.
                    string rawName = DecodeName(cd, ptr + 46, nameLen, (flags & 0x0800) != 0);
                    // ptr moves on before any of the checks below, so each continue goes straight
                    // to the next record. The next loop pass bounds-checks the extra and comment
                    // lengths.
                    ptr += 46 + nameLen + extraLen + commentLen;

                    // 0xFFFFFFFF in a size field means the real value is stored in a ZIP64 extra
                    // field.
                    if (compSize == 0xFFFFFFFFL || uncompSize == 0xFFFFFFFFL)
                        throw new InvalidDataException("压缩包里含 ZIP64 条目，本解包器不支持：" + rawName);
                    // This checks only the declared sizes; CopyStream separately limits the bytes
                    // that are actually inflated.
                    if (compSize > MaxEntryBytes || uncompSize > MaxEntryBytes)
                        throw new InvalidDataException("压缩包里有超大条目，拒绝解压：" + rawName);

                    string safe = SafeRelativePath(rawName);
                    // Names that clean to nothing, such as "/" or "./", are skipped and add no
                    // top-level name.
                    if (safe.Length == 0) continue;

                    // The raw name is tested because SafeRelativePath strips trailing separators.
                    if (rawName.EndsWith("/") || rawName.EndsWith("\\"))
                    {
                        AddTop(top, safe);
                        Directory.CreateDirectory(Path.Combine(destDir, safe));
                        continue;
                    }

                    // 读局部头获取数据起始位置（局部头里也有名字/扩展长度，和中央目录可能不一样）
                    int methodFromLocal;
                    // The data offset must come from the local header because its name and extra
                    // lengths can differ from the central record's.
                    long dataStart = LocalDataOffset(fs, localHeaderOff, out methodFromLocal);

                    // compSize is capped at MaxEntryBytes above, so the cast to int fits.
                    byte[] compBuf = new byte[(int)compSize];
                    if (compSize > 0)
                    {
                        fs.Seek(dataStart, SeekOrigin.Begin);
                        ReadExact(fs, compBuf, compBuf.Length);
                    }

                    string outPath = Path.Combine(destDir, safe);
                    string parent = Path.GetDirectoryName(outPath);
                    // Parent folders are created here because an archive need not contain separate
                    // directory entries.
                    if (parent != null && parent.Length > 0) Directory.CreateDirectory(parent);

                    // The central method wins unless it is 0, in which case the local one is used;
                    // for example, central 0 with local 8 is inflated.
                    int chosenMethod = (method != 0) ? method : methodFromLocal;
                    // A zero-length entry becomes an empty file whatever its method.
                    if (compSize == 0)
                    {
                        File.WriteAllBytes(outPath, new byte[0]);
                    }
                    else if (chosenMethod == 0)
                    {
                        File.WriteAllBytes(outPath, compBuf);
                    }
                    else if (chosenMethod == 8)
                    {
                        using (MemoryStream ms = new MemoryStream(compBuf, false))
                        using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                        using (FileStream ofs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // uncompSize is passed so that CopyStream can verify the inflated
                            // length.
                            CopyStream(ds, ofs, uncompSize);
                        }
                    }
                    else
                    {
                        throw new InvalidDataException("压缩包用了不支持的压缩方式（" + chosenMethod + "）：" + safe);
                    }

                    AddTop(top, safe);
                }
            }
            return top;
        }

        #region 帮助方法

        /// <summary>
        /// Takes the first segment by splitting on the platform separator, which SafeRelativePath
        /// used to join the parts. A linear case-insensitive scan removes duplicates, so
        /// "mods\a.jar" and "Mods\b.jar" add only "mods".
        /// </summary>
        private static void AddTop(List<string> top, string safe)
        {
            // 顶层条目名 = 第一段
            int idx = safe.IndexOf(Path.DirectorySeparatorChar);
            string t = idx < 0 ? safe : safe.Substring(0, idx);
            if (t.Length == 0) return;
            for (int i = 0; i < top.Count; i++)
            {
                if (string.Equals(top[i], t, StringComparison.OrdinalIgnoreCase)) return;
            }
            top.Add(t);
        }

        /// <summary>
        /// Turns backslashes into slashes and strips leading slashes, so absolute names become
        /// relative. It rejects any colon and any ".." segment, drops empty and "." segments, and
        /// joins the rest with the platform separator; "/a//./b/" becomes "a" + separator + "b".
        /// Returns "" for null or when no segment is left.
        /// </summary>
        private static string SafeRelativePath(string name)
        {
            if (name == null) return "";
            string p = name.Replace('\\', '/').Trim();
            while (p.StartsWith("/")) p = p.Substring(1);
            if (p.Length == 0) return "";
            if (p.Length > 1 && p[1] == ':') throw new InvalidDataException("压缩包里有带盘符的路径，拒绝解压：" + name);
            if (p.IndexOf(':') >= 0) throw new InvalidDataException("压缩包里有含冒号的路径，拒绝解压：" + name);
            string[] parts = p.TrimEnd('/').Split('/');
            List<string> outp = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i];
                if (s.Length == 0 || s == ".") continue;
                if (s == "..") throw new InvalidDataException("压缩包里有 .. 路径，拒绝解压：" + name);
                outp.Add(s);
            }
            if (outp.Count == 0) return "";
            return string.Join(Path.DirectorySeparatorChar.ToString(), outp.ToArray());
        }

        /// <summary>读局部文件头（固定 30 字节），返回数据实际起始位置与压缩方式。</summary>
        private static long LocalDataOffset(FileStream fs, long localOffset, out int method)
        {
            // The local header is a fixed 30 bytes: offset 8 holds the method, 26 the name length
            // and 28 the extra length, and the data follows them. This call leaves fs positioned
            // just after the header.
            byte[] hdr = new byte[30];
            fs.Seek(localOffset, SeekOrigin.Begin);
            ReadExact(fs, hdr, 30);
            if (hdr[0] != 0x50 || hdr[1] != 0x4B || hdr[2] != 0x03 || hdr[3] != 0x04)
                throw new InvalidDataException("zip 局部文件头损坏（偏移 " + localOffset + "）");
            method = U16(hdr, 8);
            int nameLen = U16(hdr, 26);
            int extraLen = U16(hdr, 28);
            return localOffset + 30 + nameLen + extraLen;
        }

        /// <summary>文件名解码：标记了 UTF-8 时按 UTF-8，否则按 GBK（代码页 936），失败再试 UTF-8。</summary>
        private static string DecodeName(byte[] buf, int offset, int len, bool utf8Flag)
        {
            // A catch that returns "" yields an empty name, which SafeRelativePath turns into "",
            // so the entry is skipped. If GetEncoding(936) throws, for example because the code
            // page is unavailable, the name is decoded as UTF-8.
            if (len <= 0) return "";
            if (utf8Flag)
            {
                try { return Encoding.UTF8.GetString(buf, offset, len); }
                catch { return ""; }
            }
            try { return Encoding.GetEncoding(936).GetString(buf, offset, len); }
            catch { }
            try { return Encoding.UTF8.GetString(buf, offset, len); }
            catch { return ""; }
        }

        private static void ReadExact(Stream s, byte[] buf, int count)
        {
            // Stream.Read may return fewer bytes than asked for, so this loops until count bytes
            // arrive; a return of 0 means end of file and throws.
            int total = 0;
            while (total < count)
            {
                int n = s.Read(buf, total, count - total);
                if (n <= 0) throw new EndOfStreamException("读压缩包时提前结束（文件可能没下载完）");
                total += n;
            }
        }

        private static void CopyStream(Stream from, Stream to, long expected)
        {
            // The limit is checked after each 64 KB write, so up to one chunk past MaxEntryBytes
            // can reach disk before the abort. An expected value of 0 skips the length check.
            byte[] buf = new byte[65536];
            long total = 0;
            while (true)
            {
                int n = from.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                to.Write(buf, 0, n);
                total += n;
                if (total > MaxEntryBytes) throw new InvalidDataException("解压出来的条目超过上限，已中止");
            }
            if (expected > 0 && total != expected)
                throw new InvalidDataException("解压后字节数不符（期望 " + expected + "，实际 " + total + "）");
        }

        /// <summary>
        /// Little-endian order: bytes 0x34 0x12 give 0x1234.
        /// </summary>
        private static int U16(byte[] b, int i) { return b[i] | (b[i + 1] << 8); }
        private static long U32(byte[] b, int i)
        {
            // The cast through uint keeps the high bit as a magnitude, so bytes FF FF FF FF give
            // 4294967295 rather than -1.
            return (long)(uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
        }

        #endregion
    }
}
