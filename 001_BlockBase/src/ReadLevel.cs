/*
 * Reads a level from LevelData.Current's input stream in three passes, updating the load message
 * and progress ratio as it goes. It first creates every chunk, then reads the column table and a
 * block of six bytes per column that finishes each column. It then marks world data ready and
 * reads per-chunk display data row by row. The passes must keep this order because they consume
 * one stream in sequence. LoadContent fills the powers-of-two table that the big-endian decoder
 * needs.
 */
using System;
using Microsoft.Xna.Framework;

namespace BlockBase
{
    public class ReadLevel
    {
        /// <summary>
        /// Entries 2^0 through 2^24, enough for the byte shifts of a 4-byte value.
        /// </summary>
        static int[] PowersOf2 = new int[3 * 8 + 1]; // up to 4 bytes, indexed by byte position * 8

        public static float AllocateBlocksProgression = 0;

        public static void LoadContent()
        {
            // populate array
            for (int i = 0; i < PowersOf2.Length; i++)
            {
                PowersOf2[i] = (int)Math.Pow(2, i);
            }
        }

        private static int DecodeUIntFromBytes(byte[] columnInfo, int columnInfoIndex, int numberOfBytes)
        {
            var val = 0;
            var k = 0;
            for (int i = numberOfBytes - 1; i >= 0; i--)
            {
                // Big-endian, so the first byte is the most significant: bytes 0x01 0x02 with
                // numberOfBytes 2 give 1 * 256 + 2 = 258. Until LoadContent has run, every table
                // entry is 0 and every decode returns 0.
                val += columnInfo[columnInfoIndex + k] * PowersOf2[i * 8];
                k++;
            }

            return val;
        }

        public static void ReadCB()
        {
            BlockData.LevelData.LoadString = "ALLOCATE CHUNKS";
            // first create everything, so that all objects can be linked to each other
            for (int y = 0; y < BlockData.LevelData.Current.SizeOfChunkArray.Y; y++)
            {
                for (int x = 0; x < BlockData.LevelData.Current.SizeOfChunkArray.X; x++)
                {
                    for (int z = 0; z < BlockData.LevelData.Current.SizeOfChunkArray.Z; z++)
                    {
                        BlockData.LevelData.Current.Chunks[x, y, z] = new BlockData.Chunk(BlockData.LevelData.Current.input);
                    }
                }
            }


            // read Col info
            BlockData.LevelData.LoadString = "READ BLOCKS";
            BlockData.LevelData.ProgressRatio = 0; // to restart display animation
            BlockData.Column.Read(BlockData.LevelData.Current.input);
            var data = BlockData.LevelData.Current.input.ReadBytes(BlockData.LevelData.Current.Size.X * BlockData.LevelData.Current.Size.Z * 6); // 4 + 2

            var index = 0;
            for (int x = 0; x < BlockData.LevelData.Current.Size.X; x++)
            {
                for (int z = 0; z < BlockData.LevelData.Current.Size.Z; z++)
                {
                    // For each column, four bytes hold the block data index and two hold
                    // firstZsolid; columns are stored X-major, with Z changing fastest.
                    var blockDataIndex = DecodeUIntFromBytes(data, index, 4);
                    var firstZsolid = (ushort)DecodeUIntFromBytes(data, index + 4, 2);

                    BlockData.LevelData.Current.Data[x, z].FinalizeLoad(blockDataIndex, firstZsolid);
                    index += 6;
                    // Grows by 1/(X*Z) per column, so it reaches about 1 after the last one.
                    BlockData.LevelData.ProgressRatio += 1f / (BlockData.LevelData.Current.Size.X * BlockData.LevelData.Current.Size.Z);
                }
            }

            BlockData.LevelData.Current.worldDataReady = true;
            BlockData.LevelData.StartReadLevelCB();

            // need to have read all the columns, since they can influence the lighting of the chunk
            BlockData.LevelData.LoadString = "READ VERTEX";
            BlockData.LevelData.ProgressRatio = 0; // to restart display animation
            for (int y = 0; y < BlockData.LevelData.Current.SizeOfChunkArray.Y; y++)
            {
                for (int x = 0; x < BlockData.LevelData.Current.SizeOfChunkArray.X; x++)
                {
                    // Each chunk in a (y, x) row is allocated before that row's display data is
                    // read from the stream.
                    for (int z = 0; z < BlockData.LevelData.Current.SizeOfChunkArray.Z; z++)
                    {
                        BlockData.LevelData.Current.Chunks[x, y, z].Allocate_FirstRead();
                    }
                    ((BlockData.VertexData)BlockData.Chunk.RuntimeBuilders[0]).ReadDisplayData_Row(y, x, BlockData.LevelData.Current.input);
                }
            }

            if (Updates.IsIntro)
            {
                // Falls back to 0 when no game time exists yet.
                Updates.IntroStartTime = Maximinus.MaximinusGame.gameTime == null ? 0 : Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds;
                Updates.UpdateIntroCamera(false);
            }
        }
    }
}
