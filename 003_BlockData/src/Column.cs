/*
 * Stores the block types of every vertical column of the level in one shared static byte array,
 * with two 4-bit block types packed into each byte. Each Column value holds only its start offset
 * and the number of bytes it occupies, and reads and writes through that shared array. The array
 * is either allocated at build time from the level size or read whole from a content stream.
 * FinalizeLoad must set a column's offset and length before Get or Set is used, and any height
 * past that length reads as Empty.
 */
using System;
using Microsoft.Xna.Framework.Content;

namespace BlockData
{
    public struct Column
    {
        /// <summary>
        /// Byte count read from the stream by Read, and so the length of the shared array after
        /// loading.
        /// </summary>
        public static int SizeBytesWithoutEmpty;

        /// <summary>
        /// Number of bytes this column uses; a height whose byte index y / 2 reaches this value
        /// reads as Empty, and writes to it are dropped.
        /// </summary>
        public ushort LengthWithoutEmpty;
        int startIndex;

        static byte[] dataAllColumns;
        static int dataLength;

        /// <summary>
        /// Hands out the shared array itself for writing, so every column's bytes come with it.
        /// </summary>
        public static byte[] DataForWriting { get { return dataAllColumns; } }
        public static int SizeBytes { get { return dataAllColumns.Length; } }

        /// <summary>
        /// Example: a 64 x 32 x 64 level gives 64 * 64 * 16 = 65536 bytes.
        /// </summary>
        static int ComputeTotalLength { get { return LevelData.Current.Size.X * LevelData.Current.Size.Z * ComputeDataLength; } }

        // pour validation size
        public int StartIndexBeforeSkipEmpty { get { return startIndex; } }

        /// <summary>
        /// Build-time path: caches the per-column byte count and reserves the full byte count for
        /// every column of the current level.
        /// </summary>
        public static void AllocateBuildTime()
        {
            dataLength = ComputeDataLength;
            dataAllColumns = new byte[ComputeTotalLength];
        }

        public static readonly int BlocksPerByte = 2; 

        /// <summary>
        /// Reads a 32-bit byte count and then that many bytes. dataLength becomes -1, so after
        /// loading, offsets come from FinalizeLoad rather than ComputeStartIndex.
        /// </summary>
        public static void Read(ContentReader input)
        {
            SizeBytesWithoutEmpty = input.ReadInt32();
            dataLength = -1;
            dataAllColumns = input.ReadBytes(SizeBytesWithoutEmpty);
            GC.Collect();
        }

        public static void ForgetReferenceToData()
        {
            dataAllColumns = null;
        }

        /// <summary>
        /// z varies fastest: with Size.Z = 10 and dataLength = 4, column (2, 3) starts at 2 * 10 *
        /// 4 + 3 * 4 = 92.
        /// </summary>
        static int ComputeStartIndex(int x, int z)
        {
            return x * LevelData.Current.Size.Z * dataLength + z * dataLength;
        }

        public void FinalizeLoad(int start, ushort lengthWithoutEmpty)
        {
            this.startIndex = start;
            this.LengthWithoutEmpty = lengthWithoutEmpty;
        }

        /// <summary>
        /// Half the height rounded up, one byte per pair of blocks: Y = 7 gives 3 + 1 = 4 bytes.
        /// </summary>
        public static int ComputeDataLength { get { return LevelData.Current.Size.Y / 2 + ((LevelData.Current.Size.Y % 2 == 1) ? 1 : 0); } }

        /// <summary>
        /// Rewrites the whole byte and reads the other block of the pair through Get so that block
        /// is kept; odd y goes to the high nibble and even y to the low nibble.
        /// </summary>
        public void Set(int y, Block.Type type)
        {
            int realIndex = y / 2;
            if (realIndex >= LengthWithoutEmpty)
                return;

            if (y % 2 == 1)
            {
                dataAllColumns[startIndex + realIndex] = (byte)(
                    (byte)Get(y - 1)
                    +
                    (byte)type * 16);
            }
            else
            {
                dataAllColumns[startIndex + realIndex] = (byte)(
                    (byte)type
                    +
                    (byte)Get(y + 1) * 16);
            }
        }

        public Block.Type Get(int y)
        {
            int realIndex = y / 2;

            // au dela de la longueur occupée par la column --> EMPTY aka padding
            if (realIndex >= LengthWithoutEmpty)
                return Block.Type.Empty;

            // Even y is the low nibble and odd y the high one: byte 0x3A gives type 3 at y = 5 and
            // type 10 at y = 4.
            byte column = dataAllColumns[startIndex + realIndex];

            byte high = (byte)(column / 16);
            if (y % 2 == 1)
                return (Block.Type)(high);
            else
                return (Block.Type)(column - high * 16);
        }
    }
}
