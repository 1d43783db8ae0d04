/*
 * Keeps a list of removed blocks, one per-instance Vertex each, and draws them as instanced copies
 * of the shared block model with the HiderBlock technique. RegisterRemovedBlock appends entries,
 * DiscardRemovedBlocks drops a chunk's entries registered before its rebuild was launched, and
 * Draw ages out stale entries before uploading the list to a dynamic buffer. The registering,
 * discarding and drawing methods lock VertexData around vertexCount and the array. LoadContent
 * must run first, since it creates that array.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockData;
using Maximinus;



namespace BlockBase
{ 
    public class HiderBlocks
    {
        public const int ShadowRadius = 7;

        private static readonly string timerulerStr1 = "D HIDERS 1";
        private static readonly string timerulerStr2 = "D HIDERS 2";
        /// <summary>
        /// Age limit for Draw's periodic sweep; DiscardRemovedBlocks uses its own limit of 150
        /// frames.
        /// </summary>
        private const int MaximumVertexAgeInFrames = 60;

        private static DynamicVertexBuffer VertexBuffer;
        private static VertexBufferBinding[] VertexBufferBindings;
        private static Vertex[] VertexData;
        private static int vertexCount;
        private static EffectTechnique HiderBlockTechnique;
        public static int VertexCount { get { return vertexCount; } }

        public static void LoadContent()
        {
            // Room for 20000 instances; VertexData is sized from this, and RegisterRemovedBlock
            // ignores blocks beyond it.
            VertexBuffer = new DynamicVertexBuffer(MaximinusGame.Instance.GraphicsDevice, Vertex.VertexDeclaration, 20000, BufferUsage.WriteOnly);
            VertexBufferBindings = Drawing3D_V2.CreateVertexBufferBinding(SpecialBlocks.BlockModel.VertexBuffer, VertexBuffer);
            VertexData = new Vertex[VertexBuffer.VertexCount];
            // Each slot gets its random factor once here; Set leaves it alone, and Copy moves it
            // with the entry during compaction.
            for (int vertex = 0; vertex < VertexBuffer.VertexCount; vertex++)
                VertexData[vertex].RandomFactor = BlockData.Block.VertexBaking.GetRandom(Maximinus.Utils.Random);
            HiderBlockTechnique = Draws.Effect.Techniques["HiderBlock"];

            VertexBufferBindings[1].VertexBuffer.SetData<Vertex>(VertexData, 0, 1);
            LevelData.Device.SetVertexBuffers(VertexBufferBindings);
            LevelData.Device.SetVertexBuffers(null);
        }

        public static void StartFrame()
        {
        }

        /// <summary>
        /// Empties the list by count alone; stored entries stay in place for reuse.
        /// </summary>
        public static void Reset_Serial()
        {
            lock (VertexData)
            {
                vertexCount = 0;
            }
        }

        /// <summary>
        /// Appends in registration order; when all slots are full further blocks are ignored until
        /// entries are discarded.
        /// </summary>
        public static void RegisterRemovedBlock(ref Block.BlockAndColor block, Chunk chunk)
        {
            lock (VertexData)
            {
                if (vertexCount >= VertexData.Length)
                {
                    return;
                }
                else
                {
                    VertexData[vertexCount++].Set(ref block, chunk);
                }
            }
        }

        public static void DiscardRemovedBlocks(Chunk chunk, ref int rebuildLaunchFrame)
        {
            lock (VertexData)
            {
                // In-place compaction that keeps survivors in order. An entry goes when it is 150
                // or more frames old, or when it belongs to this chunk and was registered before
                // rebuildLaunchFrame. Example: at frame 1000 with rebuildLaunchFrame 990, this
                // chunk's entry from frame 985 goes, one from 995 stays, and any entry from frame
                // 850 or earlier goes whatever its chunk.
                int index = 0;
                int oldestVertex = MaximinusGame.CurrentFrame - 150;
                for (int scan = 0; scan < vertexCount; scan++)
                {
                    if (VertexData[scan].RegisteredOnFrame <= oldestVertex)
                        continue;
                    if (VertexData[scan].RegisteredOnFrame >= rebuildLaunchFrame
                     || chunk.PositionIndex.X != VertexData[scan].chunkX
                     || chunk.PositionIndex.Y != VertexData[scan].chunkY
                     || chunk.PositionIndex.Z != VertexData[scan].chunkZ)
                    {
                        // While nothing has been dropped, scan equals index and no copy is needed.
                        if (scan != index)
                            Vertex.Copy(ref VertexData[scan], ref VertexData[index]);
                        index++;
                    }
                }
                vertexCount = index;
            }
        }

        private static void DiscardOldHidersThatFailedToBeRemoved()
        {
            lock (VertexData)
            {
                // Same compaction, but drops only entries at least 60 frames old, whatever their
                // chunk.
                int index = 0;
                int oldestVertex = MaximinusGame.CurrentFrame - MaximumVertexAgeInFrames;
                for (int scan = 0; scan < vertexCount; scan++)
                {
                    if (VertexData[scan].RegisteredOnFrame <= oldestVertex)
                        continue;
                    if (scan != index)
                        Vertex.Copy(ref VertexData[scan], ref VertexData[index]);
                    index++;
                }
                vertexCount = index;
            }
        }

        private static bool IsNotNearChunk(ref Vector3 block, Chunk chunk)
        {
            const int margin = 1;
            return (block.X < chunk.PositionInt.X + margin)
                || (block.X >= chunk.PositionInt.X + Block.ChunkSize.X - margin)
                || (block.Y < chunk.PositionInt.Y + margin)
                || (block.Y >= chunk.PositionInt.Y + Block.ChunkSize.Y - margin)
                || (block.Z < chunk.PositionInt.Z + margin)
                || (block.Z >= chunk.PositionInt.Z + Block.ChunkSize.Z - margin);
        }

        public static void Draw(Effect Effect)
        {
            MaximinusGame.Debug_TimeRuler_BeginMark(timerulerStr1, Color.LightGreen);
            // Sweeps only on frames divisible by 60; at frame 1200 it removes entries from frame
            // 1140 or earlier.
            if ((MaximinusGame.CurrentFrame % MaximumVertexAgeInFrames) == 0)
                DiscardOldHidersThatFailedToBeRemoved();
            MaximinusGame.Debug_TimeRuler_EndMark(timerulerStr1);

            int count;
            // Snapshot of the count so an empty list skips the upload and draw.
            lock (VertexData)
                count = vertexCount;

            if (count == 0)
                return;

            MaximinusGame.Debug_TimeRuler_BeginMark(timerulerStr2, Color.Green);
            try
            {
                // Discard gives this frame's data a new buffer while the GPU still reads earlier
                // draws; the lock keeps other threads from changing the array during the upload.
                lock (VertexData)
                    VertexBuffer.SetData<Vertex>(VertexData, 0, count, SetDataOptions.Discard);
                LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
                Effect.CurrentTechnique = HiderBlockTechnique;
                Effect.CurrentTechnique.Passes[0].Apply();
                LevelData.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
                LevelData.Device.SetVertexBuffers(VertexBufferBindings);
                // Each instance draws the block model's 36 vertices as 12 triangles, count
                // instances in all.
                LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12, count);
                LevelData.Device.SetVertexBuffer(null);
            }
            catch (Exception e)
            {
                // A failed draw is logged and swallowed so the frame carries on.
                Maximinus.Utils.DebugOut(e);
            }
            MaximinusGame.Debug_TimeRuler_EndMark(timerulerStr2);
        }

        /// <summary>
        /// Per-instance data. The declaration maps Position to POSITION index 1 and the next seven
        /// 4-byte fields, in declaration order, to BLENDWEIGHT 0 to 6, so field order must match
        /// the offsets of the 40-byte stride.
        /// </summary>
        private struct Vertex : IVertexType
        {
            public Vector3 Position;
            public float ColorCode;
            public float RandomFactor;
            public float Shading;
            public int RegisteredOnFrame;
            public int chunkX;
            public int chunkY;
            public int chunkZ;

            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                    new VertexElement(sizeof(float) * 3, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0),
                    new VertexElement(sizeof(float) * 4, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1),
                    new VertexElement(sizeof(float) * 5, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 2),
                    new VertexElement(sizeof(float) * 6, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 3),
                    new VertexElement(sizeof(float) * 7, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 4),
                    new VertexElement(sizeof(float) * 8, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 5),
                    new VertexElement(sizeof(float) * 9, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 6),
                });

            /// <summary>
            /// Records the block's position, color and shading, the chunk's index and the current
            /// frame; RandomFactor stays as the slot had it.
            /// </summary>
            public void Set(ref Block.BlockAndColor block, Chunk chunk)
            {
                this.Position.X = block.Position.X;
                this.Position.Y = block.Position.Y;
                this.Position.Z = block.Position.Z;
                this.ColorCode = block.ColorCode;
                this.Shading = block.Shading;
                this.chunkX = chunk.PositionIndex.X;
                this.chunkY = chunk.PositionIndex.Y;
                this.chunkZ = chunk.PositionIndex.Z;
                this.RegisteredOnFrame = MaximinusGame.CurrentFrame;
            }

            VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }



            /// <summary>
            /// Copies every field, RandomFactor included, when compaction moves an entry down the
            /// array.
            /// </summary>
            public static void Copy(ref Vertex src, ref Vertex dest)
            {
                dest.Position.X = src.Position.X;
                dest.Position.Y = src.Position.Y;
                dest.Position.Z = src.Position.Z;
                dest.ColorCode = src.ColorCode;
                dest.RandomFactor = src.RandomFactor;
                dest.Shading = src.Shading;
                dest.RegisteredOnFrame = src.RegisteredOnFrame;
                dest.chunkX = src.chunkX;
                dest.chunkY = src.chunkY;
                dest.chunkZ = src.chunkZ;
            }
        }
    }
}
