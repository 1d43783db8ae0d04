/*
 * Keeps short-lived block particles, such as track debris, in one fixed-size instance array, and
 * draws them as instanced copies of the special-block model. Add_Parallel appends while there is
 * room. Update_Parallel removes expired entries in place and copies the survivors to a dynamic
 * vertex buffer. Draw renders only the count from the last successful copy. All of this state is
 * static and shared between these methods.
 */
namespace BlockBase
{
    using BlockData;
    using Maximinus;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using static BlockBase.Updates;

    public class ParticleBlocks
    {
        private static DynamicVertexBuffer VertexBuffer;
        private static bool dirtyVB = false;
        private static int DrawnVertexCount;
        private static int MaxCount;
        private static SpecialBlocks.Vertex[] VertexDataArray;
        private static int vertexCount;
        private static VertexBufferBinding[] VertexBufferBindings;
        private static EffectTechnique Technique;

        private static bool CanAdd =>
            (vertexCount < MaxCount);

        public static void LoadContent()
        {
            // Capacity is fixed at 20000 instances, and MaxCount is read back from the buffer.
            VertexBuffer = new DynamicVertexBuffer(LevelData.Device, SpecialBlocks.Vertex.VertexDeclaration, 20000, BufferUsage.WriteOnly);
            MaxCount = VertexBuffer.VertexCount;
            VertexDataArray = new SpecialBlocks.Vertex[MaxCount];
            vertexCount = 0;
            VertexBufferBindings = Drawing3D_V2.CreateVertexBufferBinding(SpecialBlocks.BlockModel.VertexBuffer, VertexBuffer);
            Technique = Draws.Effect.Techniques["ParticleBlock"];
            // Before binding, the first element of the zeroed array is written to the instance
            // buffer.
            VertexBufferBindings[1].VertexBuffer.SetData<SpecialBlocks.Vertex>(VertexDataArray, 0, 1);
            LevelData.Device.SetVertexBuffers(VertexBufferBindings);
            LevelData.Device.SetVertexBuffers(null);
        }

        /// <summary>
        /// Clears all particles at once; the buffer contents stay, but nothing is drawn.
        /// </summary>
        public static void Reset_Serial()
        {
            vertexCount = 0;
            DrawnVertexCount = 0;
        }

        public static void Update_Parallel()
        {
            int writePos = 0;
            // Stable in-place compaction: survivors keep their order, and each moves down only
            // when an earlier entry has expired.
            for (int i = 0; i < vertexCount; i++)
            {
                SpecialBlocks.Vertex.Type unpackType = (SpecialBlocks.Vertex.Type) VertexDataArray[i].UnpackType;
                bool expired = false;
                // Lifetime depends on the particle type, looked up by the type unpacked from the
                // vertex.
                expired = Time.TimeSince(VertexDataArray[i].StartTime) > SpecialBlocks.Vertex.LifeTimes[(int) unpackType];
                if (!expired)
                {
                    if (writePos != i)
                    {
                        VertexDataArray[writePos] = VertexDataArray[i];
                    }
                    writePos++;
                }
            }
            // The dirty flag also catches removals, not just additions since the last upload.
            dirtyVB |= vertexCount != writePos;
            if (dirtyVB)
            {
                vertexCount = writePos;
            }
            if (dirtyVB)
            {
                if (vertexCount > 0)
                {
                    try
                    {
                        // If the upload throws, dirtyVB stays set and DrawnVertexCount keeps its
                        // old value, so the upload is tried again on the next update.
                        VertexBuffer.SetData<SpecialBlocks.Vertex>(VertexDataArray, 0, vertexCount, SetDataOptions.Discard);
                        DrawnVertexCount = vertexCount;
                        dirtyVB = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    DrawnVertexCount = 0;
                }
            }
        }

        /// <summary>
        /// Allows new exploding blocks only while particles are below 4000, or below 2000 when
        /// on-screen chunk vertices have passed the soon-reached limit.
        /// </summary>
        public static bool LoadLowEnoughForExplodingBlocks =>
            (vertexCount < ((Chunk.onScreenVertex > Draws.VertexLimitSoonReached) ? 2000 : 4000));

        /// <summary>
        /// When the array is full, new particles are dropped without any signal.
        /// </summary>
        public static void Add_Parallel(SpecialBlocks.Vertex vertex)
        {
            if (CanAdd)
            {
                VertexDataArray[vertexCount++] = vertex;
                dirtyVB = true;
            }
        }

        public static void Draw(Effect Effect)
        {
            // The count is read once, so one draw call uses one consistent value.
            int drawnVertexCount = DrawnVertexCount;
            if (drawnVertexCount != 0)
            {
                LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
                Effect.CurrentTechnique = Technique;
                Effect.CurrentTechnique.Passes[0].Apply();
                LevelData.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
                LevelData.Device.SetVertexBuffers(VertexBufferBindings);
                // Draws every particle as an instance of the block model: 36 indices, or 12
                // triangles, each.
                LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12, drawnVertexCount);
            }
        }

        public static void AddTracksParticles(Vector2 tracksDifference, Movement playerMovement, Matrix tankOrientation, Vector3 tankPosition)
        {
            // Samples points along each track, from the rear bound toward the front in steps of
            // 0.1; j = 1 is the right track (difference Y) and j = -1 the left (difference X).
            for (float i = 0f; i < 0.9f; i += 0.1f)
            {
                for (int j = 1; j >= -1; j -= 2)
                {
                    float trackDifference = (j < 0) ? tracksDifference.X : tracksDifference.Y;
                    // Tracks whose difference is 0.01 or less produce no particles.
                    if (Math.Abs(trackDifference) > 0.01f)
                    {
                        Vector3 position = (tankPosition + (tankOrientation.Right * Tank.Tracks.EndTracksInX * Math.Sign(j))) + (tankOrientation.Forward * MathHelper.Lerp(-Tank.BoundFront, Tank.BoundFront, i));
                        Vector3 velocity = (tankOrientation.Forward * trackDifference) + (tankOrientation.Up * 0.5f) + (tankOrientation.Right * j * 0.5f);
                        // Scaling by the difference again makes speed grow with its square. For
                        // example, 0.2 gives a forward speed of 0.04 and 0.1 both up and outward.
                        velocity *= Math.Abs(trackDifference);
                        // Points with i below 0.5 take the block type under the rear corner on
                        // that side; the rest take the front corner.
                        int cornerIndex = (j < 0) ? ((i < 0.5f) ? Movement.Corner.IndexBackLeft : Movement.Corner.IndexFrontLeft) : ((i < 0.5f) ? Movement.Corner.IndexBackRight : Movement.Corner.IndexFrontRight);
                        Add_Parallel(SpecialBlocks.Vertex.NewParticleTracks(position, velocity, playerMovement.Corners[cornerIndex].blockType));
                    }
                }
            }
        }
    }
}
