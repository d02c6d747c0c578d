/*
 * Edits the multiplayer server list of a game folder. AddOrUpdate reads the file into a Tag tree
 * through Parse and ReadPayload, finds or creates the servers list and the named entry, then
 * serializes the whole tree back through WritePayload. Tags it does not interpret survive because
 * each payload is held as raw bytes or child tags and written back in the same order. Strings pass
 * between .NET and NBT only through Encode and Decode, and the old file is replaced only after the
 * complete new content has been written to a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace McRoomLauncher
{
    /// <summary>
    /// 游戏目录下的 servers.dat（“多人游戏”列表，未压缩的大端 NBT）：加入或更新一个服务器条目。
    /// 已有的条目和认不出的标签原样保留；没有 quick play 的旧版本靠它进房间。
    /// </summary>
    public static class McServersDat
    {
        /// <summary>
        /// Only these type ids get names; ids 1 to 7, 11 and 12 are handled by number in
        /// ReadPayload and WritePayload.
        /// </summary>
        private const byte TagEnd = 0, TagString = 8, TagList = 9, TagCompound = 10;
        /// <summary>
        /// Lists and compounds nested deeper than this below the root make the file count as
        /// corrupt.
        /// </summary>
        private const int MaxDepth = 512;

        /// <summary>NBT 标签：数值/数组/字符串只存原始字节，列表与复合标签存子项。</summary>
        private class Tag
        {
            public byte Type;
            /// <summary>
            /// Payload bytes without any length or count prefix: a string's encoded bytes, an
            /// array's element bytes or a number's big-endian bytes; empty for lists and compounds.
            /// </summary>
            public byte[] Raw = new byte[0];
            public byte ElemType;                         // 列表元素类型
            public List<string> Names = new List<string>(); // 复合标签的名字（与 Items 一一对应）
            public List<Tag> Items = new List<Tag>();
        }

        /// <summary>
        /// 名为 name 的第一个条目改 ip（ip 变了就去掉旧图标），没有就在列表最前面插入 {name, ip}。
        /// 文件坏了/格式不认识抛 InvalidDataException 且不动原文件；写失败照样抛。
        /// </summary>
        public static void AddOrUpdate(string path, string name, string ip)
        {
            if (path == null || path.Trim().Length == 0) throw new ArgumentException("servers.dat 路径为空");
            if (ip == null || ip.Trim().Length == 0) throw new ArgumentException("服务器地址为空");
            if (name == null) name = "";

            Tag root;
            string rootName = "";
            // A missing or empty file starts an unnamed empty root compound, so the first call on
            // a new game folder creates the file.
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (data.Length == 0)
            {
                root = new Tag();
                root.Type = TagCompound;
            }
            else
            {
                root = Parse(data, out rootName);
            }

            Tag servers = null;
            int si = root.Names.IndexOf("servers");
            if (si >= 0) servers = root.Items[si];
            if (servers == null)
            {
                servers = new Tag();
                servers.Type = TagList;
                servers.ElemType = TagCompound;
                root.Names.Add("servers");
                root.Items.Add(servers);
            }
            // An empty list may carry any element type, so it is accepted and then retyped as a
            // compound list; a non-empty list of another type is refused before anything is
            // written.
            if (servers.Type != TagList || (servers.Items.Count > 0 && servers.ElemType != TagCompound))
                throw new InvalidDataException("servers.dat 的 servers 不是服务器列表");
            servers.ElemType = TagCompound;

            Tag entry = null;
            // Names are compared exactly after decoding and the loop stops at the first match, so
            // later entries with the same name stay untouched.
            for (int i = 0; i < servers.Items.Count && entry == null; i++)
            {
                Tag e = servers.Items[i];
                int ni = e.Names.IndexOf("name");
                if (ni >= 0 && e.Items[ni].Type == TagString && Decode(e.Items[ni].Raw) == name) entry = e;
            }
            if (entry == null)
            {
                entry = new Tag();
                entry.Type = TagCompound;
                Set(entry, "name", name);
                servers.Items.Insert(0, entry);
            }
            int ii = entry.Names.IndexOf("ip");
            // An entry that already holds the same ip leaves changed false and keeps its icon; the
            // tree is still serialized and the file still rewritten.
            bool changed = ii < 0 || entry.Items[ii].Type != TagString || Decode(entry.Items[ii].Raw) != ip;
            if (changed)
            {
                Set(entry, "ip", ip);
                int ic = entry.Names.IndexOf("icon");
                if (ic >= 0) { entry.Names.RemoveAt(ic); entry.Items.RemoveAt(ic); }
            }

            MemoryStream ms = new MemoryStream();
            // The root is written as a full named tag, type byte then name then payload, the same
            // shape Parse reads.
            ms.WriteByte(TagCompound);
            WriteString(ms, Encode(rootName));
            WritePayload(ms, root);

            // 先写临时文件再替换：写失败时旧文件不受影响。
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ms.ToArray());
            // The old file is deleted first because File.Move throws when the target already
            // exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static void Set(Tag compound, string key, string value)
        {
            Tag t = new Tag();
            t.Type = TagString;
            t.Raw = Encode(value);
            int at = compound.Names.IndexOf(key);
            if (at >= 0) compound.Items[at] = t;
            else { compound.Names.Add(key); compound.Items.Add(t); }
        }

        private static Tag Parse(byte[] data, out string rootName)
        {
            // Any read failure, such as the file ending early, becomes InvalidDataException, so
            // callers catch one type; the file is untouched because writing only follows a
            // successful parse.
            try
            {
                Stream s = new MemoryStream(data);
                if (ReadByte(s) != TagCompound) throw new InvalidDataException("servers.dat 的根不是复合标签");
                rootName = Decode(ReadBytes(s, ReadU16(s)));
                // Bytes after the root compound's End tag are not read and so are not written
                // back.
                return ReadPayload(s, TagCompound, 0);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("servers.dat 已损坏：" + ex.Message, ex); }
        }

        private static Tag ReadPayload(Stream s, byte type, int depth)
        {
            if (depth > MaxDepth) throw new InvalidDataException("servers.dat 嵌套太深");
            Tag t = new Tag();
            t.Type = type;
            switch (type)
            {
                // Numeric tags have fixed widths: type 1 byte, 2 short, 3 int and 5 float, 4 long
                // and 6 double.
                case 1: t.Raw = ReadBytes(s, 1); break;
                case 2: t.Raw = ReadBytes(s, 2); break;
                case 3: case 5: t.Raw = ReadBytes(s, 4); break;
                case 4: case 6: t.Raw = ReadBytes(s, 8); break;
                case 7: t.Raw = ReadArray(s, 1); break;
                case 11: t.Raw = ReadArray(s, 4); break;
                case 12: t.Raw = ReadArray(s, 8); break;
                case TagString:
                    t.Raw = ReadBytes(s, ReadU16(s));
                    Decode(t.Raw);                          // 非法的 modified UTF-8 视为损坏
                    break;
                case TagList:
                    t.ElemType = ReadByte(s);
                    int n = ReadI32(s);
                    if (n < 0) throw new InvalidDataException("servers.dat 列表长度为负");
                    // An empty list may declare element type End, but a non-empty list needs a
                    // real type from 1 to 12.
                    if (n > 0 && (t.ElemType == TagEnd || t.ElemType > 12)) throw new InvalidDataException("servers.dat 列表类型不认识：" + t.ElemType);
                    for (int i = 0; i < n; i++) t.Items.Add(ReadPayload(s, t.ElemType, depth + 1));
                    break;
                case TagCompound:
                    while (true)
                    {
                        // A compound's children are type, name and payload in turn, ending at an
                        // End byte.
                        byte ct = ReadByte(s);
                        if (ct == TagEnd) break;
                        if (ct > 12) throw new InvalidDataException("servers.dat 标签类型不认识：" + ct);
                        t.Names.Add(Decode(ReadBytes(s, ReadU16(s))));
                        t.Items.Add(ReadPayload(s, ct, depth + 1));
                    }
                    break;
                default:
                    throw new InvalidDataException("servers.dat 标签类型不认识：" + type);
            }
            return t;
        }

        private static void WritePayload(Stream s, Tag t)
        {
            switch (t.Type)
            {
                // Arrays write their element count, which is the Raw length divided by the element
                // size; ReadArray reads only whole elements, so the division is exact for parsed
                // tags.
                case 7: WriteI32(s, t.Raw.Length); s.Write(t.Raw, 0, t.Raw.Length); break;
                case 11: WriteI32(s, t.Raw.Length / 4); s.Write(t.Raw, 0, t.Raw.Length); break;
                case 12: WriteI32(s, t.Raw.Length / 8); s.Write(t.Raw, 0, t.Raw.Length); break;
                case TagString: WriteString(s, t.Raw); break;
                case TagList:
                    s.WriteByte(t.ElemType);
                    WriteI32(s, t.Items.Count);
                    for (int i = 0; i < t.Items.Count; i++) WritePayload(s, t.Items[i]);
                    break;
                case TagCompound:
                    for (int i = 0; i < t.Items.Count; i++)
                    {
                        s.WriteByte(t.Items[i].Type);
                        WriteString(s, Encode(t.Names[i]));
                        WritePayload(s, t.Items[i]);
                    }
                    s.WriteByte(TagEnd);
                    break;
                // Fixed-width numeric tags have no prefix, so their raw bytes are written back as
                // read.
                default: s.Write(t.Raw, 0, t.Raw.Length); break;
            }
        }

        private static byte ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("文件提前结束");
            return (byte)b;
        }

        private static byte[] ReadBytes(Stream s, int n)
        {
            // The remaining length is checked before allocating, so a corrupt length of 65535 with
            // 10 bytes left throws at once.
            if (n > s.Length - s.Position) throw new EndOfStreamException("文件提前结束");
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException("文件提前结束");
                got += r;
            }
            return b;
        }

        private static byte[] ReadArray(Stream s, int elemSize)
        {
            int n = ReadI32(s);
            // The product is computed as long because, for example, 0x40000000 int elements times
            // 4 would wrap to 0 in int arithmetic and pass the check.
            if (n < 0 || (long)n * elemSize > s.Length - s.Position) throw new InvalidDataException("servers.dat 数组长度不对");
            return ReadBytes(s, n * elemSize);
        }

        private static int ReadU16(Stream s)
        {
            byte[] b = ReadBytes(s, 2);
            return (b[0] << 8) | b[1];
        }

        private static int ReadI32(Stream s)
        {
            byte[] b = ReadBytes(s, 4);
            // Big-endian and signed: a first byte of 0x80 or more gives a negative count, which
            // the callers reject.
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        private static void WriteI32(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteString(Stream s, byte[] raw)
        {
            // The two-byte length prefix cannot express more, so a longer name or value throws.
            if (raw.Length > 65535) throw new InvalidDataException("NBT 字符串超过 65535 字节");
            s.WriteByte((byte)(raw.Length >> 8));
            s.WriteByte((byte)raw.Length);
            s.Write(raw, 0, raw.Length);
        }

        /// <summary>Java 的 modified UTF-8：U+0000 写成 C0 80，BMP 外的字符按两个代理项各 3 字节。</summary>
        private static byte[] Encode(string v)
        {
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // U+0000 is outside 1 to 0x7F and falls to the two-byte branch, giving 0xC0|0 and
                // 0x80|0 = C0 80, so encoded strings never hold a zero byte.
                if (c >= 1 && c <= 0x7F) ms.WriteByte((byte)c);
                else if (c <= 0x7FF)
                {
                    ms.WriteByte((byte)(0xC0 | (c >> 6)));
                    ms.WriteByte((byte)(0x80 | (c & 0x3F)));
                }
                else
                {
                    // Chars from U+0800 up take three bytes, and each half of a surrogate pair is
                    // encoded on its own.
                    ms.WriteByte((byte)(0xE0 | (c >> 12)));
                    ms.WriteByte((byte)(0x80 | ((c >> 6) & 0x3F)));
                    ms.WriteByte((byte)(0x80 | (c & 0x3F)));
                }
            }
            return ms.ToArray();
        }

        private static string Decode(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length);
            for (int i = 0; i < b.Length; )
            {
                int c = b[i];
                if (c < 0x80) { sb.Append((char)c); i++; }
                else if ((c & 0xE0) == 0xC0 && i + 1 < b.Length && (b[i + 1] & 0xC0) == 0x80)
                {
                    // Example: C3 A9 gives ((0xC3 & 0x1F) << 6) | (0xA9 & 0x3F) = 0xC0 | 0x29 =
                    // 0xE9, which is é.
                    sb.Append((char)(((c & 0x1F) << 6) | (b[i + 1] & 0x3F)));
                    i += 2;
                }
                else if ((c & 0xF0) == 0xE0 && i + 2 < b.Length && (b[i + 1] & 0xC0) == 0x80 && (b[i + 2] & 0xC0) == 0x80)
                {
                    // Four-byte lead bytes and stray continuation bytes match no branch and throw,
                    // so characters outside the BMP must arrive as two three-byte surrogates.
                    sb.Append((char)(((c & 0x0F) << 12) | ((b[i + 1] & 0x3F) << 6) | (b[i + 2] & 0x3F)));
                    i += 3;
                }
                else throw new InvalidDataException("servers.dat 字符串编码不对");
            }
            return sb.ToString();
        }
    }
}
