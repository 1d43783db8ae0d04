/*
 * Builds a text report of memory use for the current level. It covers managed heap size, CPU-side
 * data (column data, builder buffers, per-chunk data), graphics buffer reservations, vertex and
 * face counts, and per-builder allocation. The report is assembled on each call from
 * LevelData.Current and Chunk.RuntimeBuilders, and the first builder is cast to VertexData for the
 * per-item sizes. With no level loaded, only the caller's message is returned.
 */
using System;
using Microsoft.Xna.Framework;
using BlockShader;
using BlockData;

namespace BlockBase
{
    public class MemoryUsage
    {
        /// <summary>
        /// This reports the reserved vertex buffer size rather than the used size; Print shows both
        /// as used / reserved.
        /// </summary>
        static public int GraphicsVariableDataSize
        {
            get
            {
                return LevelData.Current.SizeVertexBufferReserved;
            }
        }


        static readonly char newLine = '\n';
        static public readonly string separator = "================\n";

        static public string Print(int additionalDataGraphic, string additionalMessage)
        {
            // Without a loaded level there is nothing to measure, so the extra message is returned
            // unchanged.
            if (LevelData.Current == null) return additionalMessage;

            int vCount = LevelData.Current.VertexCount;
            int varBuffer = GraphicsVariableDataSize;
            // Index buffer bytes are index count times the first builder's index size, or 0 when
            // no index buffer exists.
            int additionalIndex = VertexBufferIndexed.IB != null ? VertexBufferIndexed.IB.IndexCount * ((VertexData)Chunk.RuntimeBuilders[0]).IndexItemSize : 0;
            // The graphics total is reserved vertex bytes plus index bytes plus whatever extra
            // graphics size the caller passes in.
            int variableData = varBuffer + additionalIndex + additionalDataGraphic;
            int buffers;
            int cpu;
            int managed;
            string ret;

            int managedChunkData = 0;


            // Null entries in the chunk grid are skipped, so they contribute nothing to the chunk
            // total.
            foreach (Chunk chunk in LevelData.Current.Chunks)
            {
                if (chunk == null) continue;
                managedChunkData += chunk.SizeCPU;
            }

            int dataPerColumn = Column.SizeBytes;

            // Only the first one or two builders count toward CPU memory here, while the loop
            // below lists every builder's allocation.
            buffers = ((VertexData)Chunk.RuntimeBuilders[0]).AllocatedSize()
                + (Chunk.RuntimeBuilders.Length > 1 ? ((VertexData)Chunk.RuntimeBuilders[1]).AllocatedSize() : 0);
            cpu = dataPerColumn + buffers + managedChunkData;
            // GC.GetTotalMemory(false) reads the heap size without forcing a collection, so the
            // figure includes garbage not yet collected.
            managed = (int)MemoryUsage.Managed;

            // Face count is vertex count divided by vertices per face, using integer division; if
            // VertexPerFace were 4, 1000 vertices would report 250 faces.
            ret = "MANAGED "+PrintBigNumber.Format(managed) + newLine +
                "CPU " + PrintBigNumber.Format(cpu) + newLine +
                "GRAPHIC " + PrintBigNumber.Format(variableData) + newLine +
                "MANAGED + GRAPHIC " + PrintBigNumber.Format(managed + variableData) + newLine +
                separator +
                "VERTEX (C/S) " + PrintBigNumber.Format(vCount, false) + "/"
                + PrintBigNumber.Format(((VertexData)Chunk.RuntimeBuilders[0]).VertexItemSize) + newLine +
                "FACE   (C/S) " + PrintBigNumber.Format(vCount / ((VertexData)Chunk.RuntimeBuilders[0]).VertexPerFace, false) + "/"
                + PrintBigNumber.Format(((VertexData)Chunk.RuntimeBuilders[0]).FaceSize) + newLine +
                separator +
                "VERTEX BUFFER (used/reserved)" + PrintBigNumber.Format(LevelData.Current.SizeVertexBuffer) + " / " + PrintBigNumber.Format(varBuffer) + newLine +
                "INDEX BUFFER " + PrintBigNumber.Format(additionalIndex) + newLine;
            ret += separator;
            for (int i = 0; i < Chunk.RuntimeBuilders.Length; i++)
            {
                ret += "DATA BUILDER [" + i + "] " + PrintBigNumber.Format(((VertexData)Chunk.RuntimeBuilders[i]).AllocatedSize()) + newLine;
            }
            ret += separator + "WORLD DATA " + PrintBigNumber.Format(dataPerColumn) + newLine;
            ret += separator + "CHUNKS DATA " + PrintBigNumber.Format(managedChunkData) + newLine +
                LevelData.Current.ChunkCount + " chunks" + newLine;
            return ret + additionalMessage;
        }
        static public long Managed
        {
            get { return System.GC.GetTotalMemory(false); }
        }
    }
}
