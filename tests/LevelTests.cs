using System;
using System.IO;
using System.Linq;
using BlockBase;
using BlockData;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Levels read the way the game reads them: the load screen's level change, the read thread's
    /// ContentManagerLevel (here opening the test's file), LevelReader, LevelData and the game's
    /// ReadLevel.ReadCB, with the chunks' vertices on the GPU. The intro is reloaded afterwards.
    /// </summary>
    [Collection("game")]
    public class LevelTests
    {
        readonly GameSession game;
        public LevelTests(GameSession game) { this.game = game; }

        [Fact]
        public void SmallLevelIsReadIntoSizesChunksColumnsAndFacesAndItsBlocksFollowTheSetRules()
        {
            // 2 x 3 x 52 blocks: two chunks along z, the second clipped to 2. Column (0,0) holds grass
            // (low nibble) and dirt (high nibble) in 2 stored bytes, column (0,51) stone in 1 byte, the
            // other columns nothing. The faces, as BlockData's rules make them: none below y 0, the x 0
            // and z 0 walls closed, none on the z 52 side (no cell is visited beyond the level).
            var faces0 = new[] { Face(0, 0, 0, 3, 2), Face(0, 0, 0, 5, 2), Face(0, 0, 1, 4, 2), Face(0, 1, 0, 3, 4), Face(0, 1, 0, 5, 4),
                Face(0, 1, 1, 4, 4), Face(0, 2, 0, 0, 4), Face(1, 0, 0, 2, 2), Face(1, 1, 0, 2, 4) };
            var faces1 = new[] { Face(0, 0, 51, 3, 11), Face(0, 0, 51, 5, 11), Face(0, 1, 51, 0, 11), Face(1, 0, 51, 2, 11) };
            byte[] stored = faces0.Concat(faces1).SelectMany(f => f).ToArray();
            byte[] xnb = MakeContent.Xnb.Build(new[] { MakeContent.Xnb.LevelReader }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                foreach (int i in new[] { 2, 3, 52, 52, 1, 1, 2, 0, 0, 0, 36, 0, 0, 1, 16, 3 }) w.Write(i);
                w.Write(new byte[] { 0x42, 0xFF, 0xFB });
                for (int x = 0; x < 2; x++)
                    for (int z = 0; z < 52; z++)
                        w.Write(x > 0 ? new byte[6] : z == 0 ? new byte[] { 0, 0, 0, 0, 0, 2 } : z == 51 ? new byte[] { 0, 0, 0, 2, 0, 1 } : new byte[6]);
                w.Write(stored);
            }, false);
            var file = new Block.VertexBaking[52];
            for (int i = 0; i < file.Length; i++) file[i].ReadFromByteStream(stored, i * 7);

            LoadThroughGame(() => new MemoryStream(xnb), level =>
            {
                Assert.Equal(new[] { new Point3D(2, 3, 52), new Point3D(1, 1, 2) }, new[] { level.Size, level.SizeOfChunkArray });
                Assert.Equal(52, level.InitialVertexCount);
                Chunk[] chunks = { level.Chunks[0, 0, 0], level.Chunks[0, 0, 1] };
                Assert.Equal(new[] { new Point3D(0, 0, 0), new Point3D(0, 0, 1) }, chunks.Select(c => c.PositionIndex));
                Assert.Equal(new[] { 36, 16, 36, 16 }, chunks.Select(c => c.FirstReadVertexCount).Concat(chunks.Select(c => c.VertexCount)));
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 3; y++)
                        for (int z = 0; z < 52; z++)
                            Assert.Equal(x == 0 && z == 0 && y < 2 ? (Block.Type)(2 + 2 * y) : x == 0 && y == 0 && z == 51 ? Block.Type.T11stone : Block.Type.Empty, level.Get(x, y, z));
                Assert.Equal(Faces(file.Take(36).ToArray(), 36, -1), GpuFaces(chunks[0], -1));
                Assert.Equal(Faces(file.Skip(36).ToArray(), 16, -1), GpuFaces(chunks[1], -1));
                // The corners, their order, type and normal (the shading is the face's light, not a rule).
                Assert.Equal(Faces(file.Take(36).ToArray(), 36, ShadingAndRandomMasked), CompiledFaces(chunks[0], ShadingAndRandomMasked));
                Assert.Equal(Faces(file.Skip(36).ToArray(), 16, ShadingAndRandomMasked), CompiledFaces(chunks[1], ShadingAndRandomMasked));

                // A block set is read back, its byte's other nibble kept; writes above a column's stored
                // bytes are dropped; cells outside the level read Empty and take no write, even where the
                // column has a byte for them (y 3 is the high nibble of column (0,0)'s second byte).
                level.Set(0, 1, 0, Block.Type.T8red);
                level.Set(new Point3D(0, 2, 0), Block.Type.T11stone);
                level.Set(0, 2, 51, Block.Type.T2grass);
                level.Set(0, 3, 0, Block.Type.T2grass);
                level.Set(-1, 0, 0, Block.Type.T2grass);
                Assert.Equal(new[] { Block.Type.T2grass, Block.Type.T8red, Block.Type.T11stone, Block.Type.T11stone, Block.Type.Empty },
                    new[] { level.Get(0, 0, 0), level.Get(0, 1, 0), level.Get(0, 2, 0), level.Get(0, 0, 51), level.Get(0, 2, 51) });
                Assert.Equal(Block.Type.Empty, level.Data[0, 0].Get(3));
                Assert.All(new[] { level.Get(-1, 0, 0), level.Get(2, 0, 0), level.Get(0, -1, 0), level.Get(0, 3, 0), level.Get(0, 0, 52) },
                    t => Assert.Equal(Block.Type.Empty, t));

                // A chunk buffer of a 16-bit builder keeps and draws only the vertices its index reaches.
                VertexBufferIndexed buffer = null;
                game.OnGameThread(() => buffer = new VertexBufferIndexed(new VertexDataIndexed(70000), 70000));
                Assert.Equal(new[] { 65536, 65536, 32768 }, new[] { buffer.VB.VertexCount, buffer.VertexCount, buffer.PrimitiveCount });
                game.OnGameThread(buffer.DisposeGraphicResources);
            });
        }

        [Fact]
        public void ALevelThatFailsToReadTwiceLeavesTheReadThreadServingTheNextLoad()
        {
            int opens = 0;
            LoadThroughGame(() =>
            {
                if (++opens <= 2)
                {
                    // The read and its retry fail; the level is asked for again meanwhile.
                    if (opens == 2) LevelData.Load_SetThreadedEvent(0);
                    throw new IOException("unreadable level");
                }
                return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Content", "Levels", "L0.xnb"));
            }, level => Assert.Equal(3, opens));
        }

        /// <summary>Word3 without its shading (8-11) and its random bits (12-19), which every bake draws anew.</summary>
        const int ShadingAndRandomMasked = ~0xFFF00;

        /// <summary>
        /// From the main menu, loads level 0 in free roam as the level choice does, with the read
        /// thread's content manager opening open() instead of Levels/L0, checks the level read, then
        /// puts the game's own content manager back and returns to the intro.
        /// </summary>
        void LoadThroughGame(Func<Stream> open, Action<LevelData> check)
        {
            game.ToMainMenu();
            ContentManager content = LevelData.ContentManagerLevel;
            bool freeRoam = NetGame.IsFreeRoam;
            try
            {
                game.OnGameThread(() =>
                {
                    LevelData.ContentManagerLevel = new OneLevel(content.ServiceProvider, open);
                    // Free roam (the main menu's FREE ROAM, then the level choice): no bot changes the blocks.
                    NetGame.IsFreeRoam = true;
                    LoadScreen.InitiateLoad(0);
                });
                game.WaitFor("the level read", () => Updates.CurrentLevelIndex == 0 && !LevelData.Loading && LevelData.ReadyForDisplay, 120);
                check(LevelData.Current);
            }
            finally
            {
                game.WaitFor("the end of the read", () => !LevelData.Loading, 120);
                LevelData.ContentManagerLevel = content;
                game.ToMainMenu();
                NetGame.IsFreeRoam = freeRoam;
            }
        }

        class OneLevel : ContentManager
        {
            readonly Func<Stream> open;
            public OneLevel(IServiceProvider services, Func<Stream> open) : base(services, "") { this.open = open; }
            protected override Stream OpenStream(string assetName) { return open(); }
        }

        /// <summary>The chunk's vertices on the GPU, as faces.</summary>
        string[] GpuFaces(Chunk chunk, int mask)
        {
            var vertices = new Block.VertexBaking[chunk.VertexCount];
            game.OnGameThread(() => { if (vertices.Length > 0) chunk.VBIs.VB.GetData(vertices, 0, vertices.Length); });
            return Faces(vertices, vertices.Length, mask);
        }

        /// <summary>The chunk's faces as BlockData's VertexData.Compile makes them from the level's blocks now.</summary>
        static string[] CompiledFaces(Chunk chunk, int mask)
        {
            var builder = new VertexDataIndexed(Chunk.RuntimeBuilders[0].MaxVertexCount);
            builder.Compile(chunk, false, new FaceInfo());
            return Faces(builder.VertexData.VertexData, builder.CurrentVertexCount, mask);
        }

        /// <summary>Each face's 4 vertices (Word1, Word3 and mask) in order, the faces sorted.</summary>
        static string[] Faces(Block.VertexBaking[] vertices, int count, int mask)
        {
            return Enumerable.Range(0, count / 4).Select(f => string.Join(" ", Enumerable.Range(f * 4, 4)
                .Select(v => vertices[v].Word1.PackedValue + ":" + ((int)vertices[v].Word3 & mask)))).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// A face of cell (x, y, z) in the level format: 4 vertices of 7 bytes, the corners the cell plus
        /// the axis's face points, reversed for the negative normals (odd codes); shading 15, random 0.
        /// </summary>
        static byte[] Face(int x, int y, int z, int normal, int type)
        {
            int[] points = new[] { new[] { 0, 0, 0, 0, 0, 1, 1, 0, 1, 1, 0, 0 }, new[] { 0, 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1 },
                new[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 } }[normal / 2];
            return Enumerable.Range(0, 4).SelectMany(k =>
            {
                int c = (normal % 2 == 1 ? 3 - k : k) * 3;
                int X = x + points[c], Y = y + points[c + 1], Z = z + points[c + 2];
                return new[] { (byte)(Y >> 2), (byte)(((Y & 3) << 6) | (Z >> 5)), (byte)(((Z & 31) << 3) | (X >> 8)), (byte)X,
                    (byte)(type | normal << 4), (byte)0x0F, (byte)0 };
            }).ToArray();
        }
    }
}
