using System;
using System.IO;

namespace MakeContent
{
    /// <summary>
    /// Writes MonoGame .xnb files: "XNB", target 'd' (DesktopGL), version 5, then the type reader
    /// manifest, no shared resource unless given, and the primary object. With compress the body is
    /// one LZ4 block (flag 0x40 and the decompressed size), which MonoGame's ContentManager reads.
    /// Unpack reads such a file back (the fonts step edits the content builder's font files).
    /// </summary>
    public static class Xnb
    {
        public const string Int32Reader = "Microsoft.Xna.Framework.Content.Int32Reader";
        public const string StringReader = "Microsoft.Xna.Framework.Content.StringReader";
        public const string Texture2DReader = "Microsoft.Xna.Framework.Content.Texture2DReader";
        public const string SoundEffectReader = "Microsoft.Xna.Framework.Content.SoundEffectReader";
        public const string SongReader = "Microsoft.Xna.Framework.Content.SongReader";
        public const string ModelReader = "Microsoft.Xna.Framework.Content.ModelReader";
        public const string VertexBufferReader = "Microsoft.Xna.Framework.Content.VertexBufferReader";
        public const string VertexDeclarationReader = "Microsoft.Xna.Framework.Content.VertexDeclarationReader";
        public const string IndexBufferReader = "Microsoft.Xna.Framework.Content.IndexBufferReader";
        public const string LevelReader = "BlockData.LevelReader, BlockData";
        public const string BoundingBoxesReader = "MaximinusDataTypes.BoundingBoxesReader, Maximinus";

        /// <summary>
        /// readers are the manifest; body writes the primary object (its type index first) and any
        /// shared resources after it; sharedCount is how many shared resources body writes.
        /// </summary>
        public static byte[] Build(string[] readers, int sharedCount, Action<BinaryWriter> body, bool compress)
        {
            var content = new MemoryStream();
            using (var w = new BinaryWriter(content, System.Text.Encoding.UTF8, true))
            {
                w.Write7BitEncodedInt(readers.Length);
                foreach (var reader in readers)
                {
                    w.Write(reader);
                    w.Write(0);
                }
                w.Write7BitEncodedInt(sharedCount);
                body(w);
            }
            return Pack(content.ToArray(), compress);
        }

        /// <summary>The file of that content (the manifest and the objects): the header, then the content, compressed or not.</summary>
        public static byte[] Pack(byte[] data, bool compress)
        {
            byte[] stored = compress ? Lz4.Compress(data) : data;

            var file = new MemoryStream();
            using (var w = new BinaryWriter(file))
            {
                w.Write((byte)'X'); w.Write((byte)'N'); w.Write((byte)'B'); w.Write((byte)'d');
                w.Write((byte)5);
                w.Write((byte)(compress ? 0x40 : 0));
                w.Write(10 + (compress ? 4 : 0) + stored.Length);
                if (compress)
                    w.Write(data.Length);
                w.Write(stored);
            }
            return file.ToArray();
        }

        /// <summary>The content of an .xnb file (the manifest and the objects), decompressed if it was compressed.</summary>
        public static byte[] Unpack(byte[] xnb)
        {
            if ((xnb[5] & 0x40) == 0)
                return xnb.AsSpan(10).ToArray();
            return Lz4.Decompress(xnb.AsSpan(14).ToArray(), BitConverter.ToInt32(xnb, 10));
        }

        public static void Save(string path, byte[] xnb)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, xnb);
        }
    }

    /// <summary>LZ4 block compressor (greedy, one hash slot per position) and decompressor.</summary>
    public static class Lz4
    {
        public static byte[] Compress(byte[] src)
        {
            var dst = new MemoryStream(src.Length / 2 + 16);
            int n = src.Length;
            var table = new int[1 << 16];
            Array.Fill(table, -1);
            int anchor = 0, i = 0;
            int matchStartLimit = n - 12;
            int matchEndLimit = n - 5;
            while (i < matchStartLimit)
            {
                uint seq = BitConverter.ToUInt32(src, i);
                int h = (int)((seq * 2654435761u) >> 16);
                int candidate = table[h];
                table[h] = i;
                if (candidate >= 0 && i - candidate <= 65535 && BitConverter.ToUInt32(src, candidate) == seq)
                {
                    int length = 4;
                    while (i + length < matchEndLimit && src[candidate + length] == src[i + length])
                        length++;
                    WriteSequence(dst, src, anchor, i - anchor, i - candidate, length);
                    i += length;
                    anchor = i;
                }
                else
                    i++;
            }
            WriteSequence(dst, src, anchor, n - anchor, 0, 0);
            return dst.ToArray();
        }

        /// <summary>Expands one LZ4 block into its size bytes.</summary>
        public static byte[] Decompress(byte[] src, int size)
        {
            var dst = new byte[size];
            int i = 0, o = 0;
            while (true)
            {
                int token = src[i++];
                int literalLength = ReadLength(src, ref i, token >> 4);
                Buffer.BlockCopy(src, i, dst, o, literalLength);
                i += literalLength;
                o += literalLength;
                if (i >= src.Length)
                    break;
                int offset = src[i] | src[i + 1] << 8;
                i += 2;
                int matchLength = ReadLength(src, ref i, token & 15) + 4;
                for (int k = 0; k < matchLength; k++, o++)
                    dst[o] = dst[o - offset];
            }
            return dst;
        }

        static int ReadLength(byte[] src, ref int i, int length)
        {
            if (length == 15)
                while (true)
                {
                    int b = src[i++];
                    length += b;
                    if (b != 255)
                        break;
                }
            return length;
        }

        static void WriteSequence(MemoryStream dst, byte[] src, int literalStart, int literalLength, int offset, int matchLength)
        {
            int matchCode = matchLength == 0 ? 0 : matchLength - 4;
            dst.WriteByte((byte)((Math.Min(literalLength, 15) << 4) | Math.Min(matchCode, 15)));
            if (literalLength >= 15)
                WriteLength(dst, literalLength - 15);
            dst.Write(src, literalStart, literalLength);
            if (matchLength == 0)
                return;
            dst.WriteByte((byte)offset);
            dst.WriteByte((byte)(offset >> 8));
            if (matchCode >= 15)
                WriteLength(dst, matchCode - 15);
        }

        static void WriteLength(MemoryStream dst, int rest)
        {
            while (rest >= 255)
            {
                dst.WriteByte(255);
                rest -= 255;
            }
            dst.WriteByte((byte)rest);
        }
    }
}
