using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BlockData;

namespace MakeContent
{
    /// <summary>
    /// Writes Levels/L{n}.xnb in the format LevelData and ReadLevel.ReadCB read. The blocks are set
    /// through BlockData's build-time path (Column.AllocateBuildTime, Chunk.LoadContentBuildTime,
    /// VertexData.IsRuntime false) and the faces come from BlockData's own VertexData.Compile.
    /// </summary>
    public static class Levels
    {
        public static readonly int[] Indices = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 99 };
        public const int IntroIndex = 99;

        /// <summary>Builds level index and writes it to path (an .xnb file).</summary>
        public static void Write(int index, string path)
        {
            Xnb.Save(path, Build(index));
        }

        /// <summary>
        /// The .xnb bytes of level index (0..8 play levels, 99 the intro). BlockData keeps one level's
        /// blocks in static storage: afterwards LevelData.Current is the built level (its blocks are
        /// those of Terrain), and a level read before is no longer usable. VertexData.IsRuntime and the
        /// level read callback are put back as they were.
        /// </summary>
        public static byte[] Build(int index)
        {
            var readCallback = typeof(LevelData).GetField("ReadCallback", BindingFlags.NonPublic | BindingFlags.Static);
            object previousCallback = readCallback.GetValue(null);
            bool wasRuntime = VertexData.IsRuntime;
            try
            {
                return BuildTimeWrite(index == IntroIndex ? Terrain.Intro() : Terrain.PlayLevel(index));
            }
            finally
            {
                readCallback.SetValue(null, previousCallback);
                VertexData.IsRuntime = wasRuntime;
            }
        }

        static byte[] BuildTimeWrite(Terrain terrain)
        {
            var level = CreateBuildTimeLevel(terrain.SizeX, terrain.SizeY, terrain.SizeZ);

            // Every column owns its bytes up to the level top (empty headroom for the builder).
            Column.AllocateBuildTime();
            int length = Column.ComputeDataLength;
            for (int x = 0; x < terrain.SizeX; x++)
                for (int z = 0; z < terrain.SizeZ; z++)
                {
                    level.Data[x, z].FinalizeLoad((x * terrain.SizeZ + z) * length, (ushort)length);
                    for (int y = 0; y < terrain.SizeY; y++)
                        level.Set(x, y, z, terrain.TypeAt(x, y, z));
                }

            Chunk.LoadContentBuildTime();
            Block.Shading.PreCompute();
            var faceInfo = new FaceInfo();
            var counts = new int[level.SizeOfChunkArray.X, level.SizeOfChunkArray.Y, level.SizeOfChunkArray.Z];
            int totalVertices = 0;
            for (int cy = 0; cy < level.SizeOfChunkArray.Y; cy++)
                for (int cx = 0; cx < level.SizeOfChunkArray.X; cx++)
                    for (int cz = 0; cz < level.SizeOfChunkArray.Z; cz++)
                    {
                        // The build-time constructor counts the chunk's faces and allocates its builder.
                        var chunk = new Chunk(new Point3D(cx, cy, cz), null, faceInfo);
                        level.Chunks[cx, cy, cz] = chunk;
                        var builder = Chunk.BuildtimeBuilders[cx, cy, cz];
                        builder.Compile(chunk, false, faceInfo);
                        counts[cx, cy, cz] = builder.CurrentVertexCount;
                        totalVertices += builder.CurrentVertexCount;
                    }

            return Xnb.Build(new[] { Xnb.LevelReader }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(terrain.SizeX); w.Write(terrain.SizeY); w.Write(terrain.SizeZ);
                w.Write(totalVertices);
                w.Write(level.SizeOfChunkArray.X); w.Write(level.SizeOfChunkArray.Y); w.Write(level.SizeOfChunkArray.Z);
                for (int cy = 0; cy < level.SizeOfChunkArray.Y; cy++)
                    for (int cx = 0; cx < level.SizeOfChunkArray.X; cx++)
                        for (int cz = 0; cz < level.SizeOfChunkArray.Z; cz++)
                        {
                            w.Write(cx); w.Write(cy); w.Write(cz);
                            w.Write(counts[cx, cy, cz]);
                        }
                WriteColumns(w, level, length, terrain.ShareColumns);
                for (int cy = 0; cy < level.SizeOfChunkArray.Y; cy++)
                    for (int cx = 0; cx < level.SizeOfChunkArray.X; cx++)
                        for (int cz = 0; cz < level.SizeOfChunkArray.Z; cz++)
                        {
                            var vertices = ((VertexDataNonIndexed)Chunk.BuildtimeBuilders[cx, cy, cz]).VertexData.VertexData;
                            for (int v = 0; v < counts[cx, cy, cz]; v++)
                            {
                                w.Write(vertices[v].Word1.PackedValue);
                                int info = (int)vertices[v].Word3;
                                w.Write((byte)info); w.Write((byte)(info >> 8)); w.Write((byte)(info >> 16));
                            }
                        }
            }, true);
        }

        /// <summary>
        /// Pool of column bytes then the x-major table (4-byte big-endian start, 2-byte big-endian
        /// length). With share, equal columns point at the same bytes (only for a level nobody edits).
        /// </summary>
        static void WriteColumns(BinaryWriter w, LevelData level, int length, bool share)
        {
            byte[] all = Column.DataForWriting;
            var pool = new MemoryStream();
            var table = new MemoryStream();
            var seen = new Dictionary<string, int>();
            for (int x = 0; x < level.Size.X; x++)
                for (int z = 0; z < level.Size.Z; z++)
                {
                    int start = level.Data[x, z].StartIndexBeforeSkipEmpty;
                    int offset;
                    string key = share ? Convert.ToBase64String(all, start, length) : null;
                    if (!share || !seen.TryGetValue(key, out offset))
                    {
                        offset = (int)pool.Length;
                        pool.Write(all, start, length);
                        if (share) seen[key] = offset;
                    }
                    table.WriteByte((byte)(offset >> 24)); table.WriteByte((byte)(offset >> 16));
                    table.WriteByte((byte)(offset >> 8)); table.WriteByte((byte)offset);
                    table.WriteByte((byte)(length >> 8)); table.WriteByte((byte)length);
                }
            w.Write((int)pool.Length);
            w.Write(pool.ToArray());
            w.Write(table.ToArray());
        }

        /// <summary>
        /// LevelData is only made from a ContentReader: a header-only stream (sizes and chunk counts)
        /// is read through a ContentManager with no graphics device, and the read callback is left
        /// empty, so LevelData.Current becomes an empty level of that size to fill at build time.
        /// </summary>
        static LevelData CreateBuildTimeLevel(int sizeX, int sizeY, int sizeZ)
        {
            typeof(LevelData).GetField("ReadCallback", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, (LevelData.ReadCB)(() => { }));
            byte[] header = Xnb.Build(new[] { Xnb.LevelReader }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(sizeX); w.Write(sizeY); w.Write(sizeZ);
                w.Write(1);
                w.Write((sizeX + 49) / 50); w.Write((sizeY + 49) / 50); w.Write((sizeZ + 49) / 50);
            }, false);
            var services = new Microsoft.Xna.Framework.GameServiceContainer();
            services.AddService(typeof(IGraphicsDeviceService), new NoGraphicsDevice());
            using (var manager = new HeaderContentManager(services, header))
                return manager.Load<LevelData>("header");
        }

        class HeaderContentManager : ContentManager
        {
            readonly byte[] header;
            public HeaderContentManager(IServiceProvider services, byte[] header) : base(services, "") { this.header = header; }
            protected override Stream OpenStream(string assetName) { return new MemoryStream(header); }
        }

        class NoGraphicsDevice : IGraphicsDeviceService
        {
            public GraphicsDevice GraphicsDevice { get { return null; } }
            public event EventHandler<EventArgs> DeviceCreated { add { } remove { } }
            public event EventHandler<EventArgs> DeviceDisposing { add { } remove { } }
            public event EventHandler<EventArgs> DeviceReset { add { } remove { } }
            public event EventHandler<EventArgs> DeviceResetting { add { } remove { } }
        }
    }

    /// <summary>
    /// Simple terrain: a height map (solid from y 0 up to the height), grass on top, dirt, stone
    /// below, sand near the water plane (y 4.5). The last x, z and y layers stay empty so the +X, +Z
    /// sides and the top get faces.
    /// </summary>
    public class Terrain
    {
        public int SizeX, SizeY, SizeZ;
        public bool ShareColumns;
        int[,] height;

        public static Terrain PlayLevel(int index)
        {
            // Ground top between 13 and 19: the spawn search probes Size.Y - 5k (32, 27, ..., 12)
            // and needs ground 10 blocks around, so all but a 10-block border is spawnable (never
            // the rim).
            var t = new Terrain { SizeX = 72, SizeY = 32, SizeZ = 72 };
            var noise = new ValueNoise(1000 + index);
            t.height = new int[t.SizeX, t.SizeZ];
            for (int x = 0; x < t.SizeX - 1; x++)
                for (int z = 0; z < t.SizeZ - 1; z++)
                    // A rim 8 blocks thick (one cannon blast does not open it) and at least 7 above
                    // the ground: tanks (up to 75 units a second) cannot climb it and drive off the
                    // level to fall below y -1.
                    t.height[x, z] = Math.Min(Math.Min(x, z), Math.Min(t.SizeX - 2 - x, t.SizeZ - 2 - z)) < 8 ? 26
                        : 13 + (int)(noise.At(x / 20f, z / 20f) * 4.5f + noise.At(x / 8f + 50, z / 8f) * 2.5f);
            return t;
        }

        /// <summary>
        /// The intro: an island under the intro tanks (x 303..565, z 175..376), low (y 6..10) so the
        /// camera path stays above it; the rest is open water. The local tank stands where the intro
        /// and paint shop cameras look (Updates.IntroPlayerPos, 609, 100, 250): on a pillar 99 high at
        /// the end of a causeway joining the area.
        /// </summary>
        public static Terrain Intro()
        {
            var t = new Terrain { SizeX = 640, SizeY = 112, SizeZ = 400, ShareColumns = true };
            var noise = new ValueNoise(99);
            t.height = new int[t.SizeX, t.SizeZ];
            for (int x = 0; x < t.SizeX - 1; x++)
                for (int z = 0; z < t.SizeZ - 1; z++)
                {
                    float inside = 6 + noise.At(x / 16f, z / 16f) * 8 - DistanceToIntroArea(x, z);
                    if (inside > 0)
                        t.height[x, z] = 5 + (int)Math.Min(inside / 3, 2) + (int)(noise.At(x / 11f + 30, z / 11f) * 2.99f);
                    if ((x - 609) * (x - 609) + (z - 250) * (z - 250) <= 36)
                        t.height[x, z] = 99;
                }
            return t;
        }

        static float DistanceToIntroArea(int x, int z)
        {
            float d = Math.Max(0, Math.Max(303 - x, x - 565));
            float ratio = Math.Clamp((x - 303) / 262f, 0, 1);
            float zMax = 198 + (376 - 198) * ratio;
            float dz = Math.Max(0, Math.Max(175 - z, z - zMax));
            float area = (float)Math.Sqrt(d * d + dz * dz);
            // The local tank (609, 250) stands at the end of a causeway joining the area.
            float alongX = Math.Clamp(x, 540, 609);
            float local = (float)Math.Sqrt((x - alongX) * (x - alongX) + (z - 250) * (z - 250)) - 14;
            return Math.Min(area, Math.Max(0, local));
        }

        public Block.Type TypeAt(int x, int y, int z)
        {
            int h = height[x, z];
            if (y >= h) return Block.Type.Empty;
            if (h <= 6 && y >= h - 2) return Block.Type.T0sand;
            if (y == h - 1) return Block.Type.T2grass;
            if (y >= h - 4) return Block.Type.T4dirt;
            return Block.Type.T11stone;
        }
    }

    /// <summary>Smooth 2D value noise in 0..1 from a seeded lattice.</summary>
    class ValueNoise
    {
        readonly float[] lattice = new float[256 * 256];
        public ValueNoise(int seed)
        {
            var random = new Random(seed);
            for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)random.NextDouble();
        }
        float L(int x, int z) { return lattice[(x & 255) * 256 + (z & 255)]; }
        public float At(float x, float z)
        {
            int x0 = (int)Math.Floor(x), z0 = (int)Math.Floor(z);
            float fx = x - x0, fz = z - z0;
            fx = fx * fx * (3 - 2 * fx); fz = fz * fz * (3 - 2 * fz);
            float a = L(x0, z0) + (L(x0 + 1, z0) - L(x0, z0)) * fx;
            float b = L(x0, z0 + 1) + (L(x0 + 1, z0 + 1) - L(x0, z0 + 1)) * fx;
            return a + (b - a) * fz;
        }
    }
}
