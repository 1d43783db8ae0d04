/*
 * Wraps one GPU vertex buffer per instance, plus a single static index buffer shared by all
 * instances, and draws it as an indexed triangle list. AllocateFor records the vertex and
 * primitive counts and grows the vertex buffer only when the new count exceeds its capacity. On
 * the first runtime allocation it fills the shared index buffer with a fixed quad pattern and then
 * sets ReadyForDisplay. PrintBigNumber formats counts with binary K, M and G units for messages.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace BlockData
{
    public class VertexBufferIndexed
    {
        public static bool ReadyForDisplay = false;
        public VertexBuffer VB = null;

        /// <summary>
        /// Built once by the first instance that allocates a vertex buffer and reused by all later
        /// ones, so every vertex buffer must lay its faces out the same way.
        /// </summary>
        static public IndexBuffer IB = null;

        /// <summary>
        /// Can be lower than the count passed to AllocateFor when 16-bit indices cap it.
        /// </summary>
        int vertexCount; // largest include index used

        int vertexSize;
        int primitiveCount, primitiveCountWireFrame;

        public bool Empty;

        public int VertexCount
        {
            get { return vertexCount; }
        }

        public int VertexSize
        {
            get { return vertexSize; }
        }

        public int PrimitiveCount
        {
            get { return primitiveCount; }
        }

        public int PrimitiveCountWireFrame
        {
            get { return primitiveCountWireFrame; }
        }

        /// <summary>
        /// Retries Dispose up to ten times and ignores its exceptions; the reference is dropped
        /// even if every attempt threw.
        /// </summary>
        public void DisposeGraphicResources()
        {
            if (VB != null)
            {
                int attempt = 0;
                bool success = false;
                while (!success && attempt++ < 10)
                {
                    try
                    {
                        VB.Dispose();
                        success = true;
                    }
                    catch (Exception) { }
                }
                VB = null;
            }
        }

        public VertexBufferIndexed(VertexData vData, int vertexCount)
        {
            AllocateFor(vData, vertexCount);
        }

        /// <summary>
        /// True when a non-empty allocation wants more vertices than the current buffer holds; it
        /// reads VB, so callers check VB for null first.
        /// </summary>
        bool NeedsResizing // resize grow !! pas shrink dans la meme session
        {
            get { return (!Empty) && VertexCount > VB.VertexCount; }
        }

        public void AllocateFor(VertexData vData, int vertexCount)
        {
            // With 16-bit indices only the vertices the index can reach are kept and drawn.
            if (vData.IndexElementSize == IndexElementSize.SixteenBits)
                vertexCount = Math.Min(vertexCount, VertexDataIndexed.MaxIndex16bitValue);
            this.vertexCount = vertexCount;
            // Byte size of the vertices in use.
            vertexSize = vertexCount * vData.VertexItemSize;

            primitiveCount = vertexCount / vData.VertexPerPrimitive;
            // Example: 100 triangles give 150.
            primitiveCountWireFrame = primitiveCount * 3 / 2;
            Empty = primitiveCount == 0;

            // A first buffer gets exactly the count, while a buffer that must grow gets 100 extra
            // faces of slack. With four vertices per face, growing to 1200 reserves 1200 + 400 =
            // 1600.
            int resizedVertexCount = VB == null || (!NeedsResizing)
                ? this.vertexCount
                : (this.vertexCount + vData.VertexPerFace * 100);

            // With 16-bit indices the reservation is capped at the 16-bit maximum, like the count
            // above, since vertices past that cannot be indexed.
            if (vData.IndexElementSize == IndexElementSize.SixteenBits)
                resizedVertexCount = Math.Min(resizedVertexCount, VertexDataIndexed.MaxIndex16bitValue); // cas d'un monde trop grand, reste des cubes inclus dans index

            // A buffer that is already large enough is kept, so buffers only grow and are only
            // replaced on growth.
            if (VB != null && NeedsResizing)
            {
                VB.Dispose();
                VB = null;
            }

            // Nothing is allocated outside runtime or for an empty buffer, so VB stays null there
            // and Draw skips it.
            if (!Empty && VB == null && VertexData.IsRuntime) // cas Empty : ne pas construire de VB ni d'IB !!
            {
                bool success = false;
                int attempt = 0;

                while (!success && attempt++ < 10)
                {
                    try
                    {
                        VB = new VertexBuffer(LevelData.Device,
                            vData.VertexDeclaration, resizedVertexCount, BufferUsage.None);
                        success = true;
                    }
                    catch (Exception e) { }
                    attempt++;
                }

                if (VB == null)
                    throw new Exception("VB alloc failed after 10 tries, vertex reserve count " + resizedVertexCount + " " + PrintBigNumber.Format(resizedVertexCount));

                // With 16-bit indices the whole 16-bit index count is reserved. With 32-bit
                // indices, enough indices are reserved for the largest vertex count as whole
                // faces, capped at 16777215.
                if (IB == null)
                {
                    // ici IB monde entier
                    int indexReserveCount = (vData.IndexElementSize == IndexElementSize.SixteenBits)
                        ? VertexDataIndexed.MaxIndex16bitCount
                        : Math.Min((vData.MaxVertexCount / vData.VertexPerFace) * vData.IndexPerFace, 16777215);
                    IB = new IndexBuffer(LevelData.Device, vData.IndexElementSize, indexReserveCount, BufferUsage.WriteOnly);

                    if (vData.IndexElementSize == IndexElementSize.SixteenBits)
                    {
                        ushort[] data16 = new ushort[IB.IndexCount];
                        int v = 0;
                        // Each face gets two triangles over four vertices starting at v =
                        // faceIndex * VertexPerFace. With six indices and four vertices per face,
                        // face 3 has it = 18 and v = 12, giving 12, 13, 14, 14, 15, 12.
                        for (int faceIndex = 0; faceIndex < (IB.IndexCount / vData.IndexPerFace); faceIndex++)
                        {
                            int it = faceIndex * vData.IndexPerFace;
                            v = ((it / vData.IndexPerFace) * vData.VertexPerFace);
                            data16[it + 0] = (ushort)(v + 0);
                            data16[it + 1] = (ushort)(v + 1);
                            data16[it + 2] = (ushort)(v + 2);
                            data16[it + 3] = (ushort)(v + 2); // vert num 2 est dupliqué, les cubes seront des carrés car deux triangles seront communs
                            data16[it + 4] = (ushort)(v + 3);
                            data16[it + 5] = (ushort)(v + 0);
                        }
                        IB.SetData(data16);
                    }
                    else
                    {
                        uint[] data32 = new uint[IB.IndexCount];
                        uint v = 0;
                        for (int faceIndex = 0; faceIndex < (IB.IndexCount / vData.IndexPerFace); faceIndex++)
                        {
                            int it = faceIndex * vData.IndexPerFace;
                            v = (uint)((it / vData.IndexPerFace) * vData.VertexPerFace);
                            data32[it + 0] = v + 0;
                            data32[it + 1] = v + 1;
                            data32[it + 2] = v + 2;
                            data32[it + 3] = v + 2; // vert num 2 est dupliqué, les cubes seront des carrés car deux triangles seront communs
                            data32[it + 4] = v + 3;
                            data32[it + 5] = v + 0;
                        }
                        IB.SetData(data32);
                    }

                    // Set only after the shared index buffer holds its data.
                    ReadyForDisplay = true;
                }
            }
        }

        public void Draw(bool debugBool)
        {
            if (this.VB == null)
                return;

            LevelData.Device.SetVertexBuffer(VB);
            try
            {
                // Draws from VertexCount and PrimitiveCount, so reserved slack past the used
                // vertices is never drawn.
                LevelData.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, VertexCount, 0, PrimitiveCount);
            }
            catch (Exception e)
            {
                // while recompute shading
            }
        }
    }

    public class PrintBigNumber
    {
        static readonly int K = 1024;
        static readonly int M = K * K;
        static readonly int G = M * K;

        /// <summary>
        /// Uses binary units: 1536 gives "1.5 KB", or "1.5 K" when areBytes is false, and values
        /// under 1024 print as they are, such as "512 B".
        /// </summary>
        public static string Format(int b)
        {
            return Format(b, true);
        }

        public static string Format(int b, bool areBytes)
        {
            if (b < K)
                return b + (areBytes ? " B" : "");

            if (b < M)
                return Format((float)b / K) + (areBytes ?  " KB" : " K");

            if (b < G)
                return Format((float)b / M) + (areBytes ? " MB" : " M");

            return Format((float)b / G) + (areBytes ? " GB" : " G");
        }

        static string Format(float f)
        {
            // Gives one decimal place, formatted with the current culture.
            return f.ToString("0.0");
        }
    }
}
