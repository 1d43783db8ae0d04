/*
 * Holds per-chunk vertex data for a block world and moves it between content streams, CPU arrays
 * and GPU vertex buffers. Builders write a chunk's vertices into a BakedVertex array, either
 * decoded in whole columns from a ContentReader or baked face by face, and then upload them into
 * the chunk's back slot, VBIs_Updated. SwitchVBI then makes that slot the one drawn. FaceInfo is a
 * reused scratch record that carries one face's unpacked corners, flags and intermediate values
 * between the unbaking, rearranging and baking calls. LoadContentRuntime_Finalize must run before
 * Allocate_FirstRead and before SizeVertexBufferReserved, since both use RuntimeBuilders[0].
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Content;

namespace BlockData
{
    /// <summary>
    /// One instance carries a single face's state across UnbakeFaceInfo, ReArrangeFace and
    /// Bake_And_AddFace; each call overwrites the fields it uses, so the record describes only the
    /// face last processed.
    /// </summary>
    public class FaceInfo
    {
        //IndexationData
        public int IndexOfFirstVertex;

        /// <summary>
        /// Set by UnbakeFaceInfo: true while the face's block and its neighbour along the face
        /// normal differ in solidity.
        /// </summary>
        public bool StillVisible;
        /// <summary>
        /// Set by ReArrangeFace when the face's block is close enough to a recent explosion for its
        /// shading to be recomputed.
        /// </summary>
        public bool ReComputeShading;
        /// <summary>
        /// Set by ReArrangeFace when IndexOfFirstVertex differs from the builder's current write
        /// position, so the face's vertices must move to that position.
        /// </summary>
        public bool IndexChanged;

        //For MapGen
        public Point3D Block;

        //For MapGen
        public Point3D P0;
        /// <summary>
        /// P0 to P2 receive the unpacked positions of the face's first three vertices in
        /// UnbakeFaceInfo, and their integer average becomes Block.
        /// </summary>
        public Point3D P1;
        public Point3D P2;

        public byte PreviousShading;
        public byte PreviousNormalCode;
        public byte PreviousType;
        public byte NewShading;
        public int PreviousRandom;


        //Temporary variables to avoid GC collect and speed up data conversion and prevent cache misses/aliasing
        public Point3D tmpCurrent;
        public Point3D tmpNeighborWorld;
        public byte tmpColorNeighbor;
        public byte tmpFaceNormal;
        public byte tmpFaceColor;
        public Point3D tmpVertexPos;
        public Point3D tmpVertexPosFinal; //Register to fight the Aliasing
        /// <summary>
        /// Drawn under a lock from BakedVertex.Random at the start of Bake_And_AddFace, before any
        /// vertex of the face is set.
        /// </summary>
        public int tmpRandomField;
        /// <summary>
        /// Selects the row of VertexData.FacePoints whose four corners Bake_And_AddFace writes for
        /// this face.
        /// </summary>
        public int tmpFacePointsIndex;
        /// <summary>
        /// When true, Bake_And_AddFace writes the corners in the order 3,2,1,0 instead of 0,1,2,3,
        /// which reverses the face's winding.
        /// </summary>
        public bool tmpInvertOrder;
        public byte tmpInitialShading;
        public int tmpDistanceToCeiling;
        public int tmpYsunRay;
        public float tmpSunRayShading;
        public Vector3 tmpStartPosFloat;
        public int tmpAOdist0;
        public int tmpAOdist1;
        public int tmpAOdist2;
        public int tmpAOdist3;
        public float tmpAOratio; //AO factor from 0 to 1 : 1 if full occlusion, 0 if no occlusion

        /// <summary>
        /// Packed components and unpack info written and read by the Block.VertexBaking routines
        /// that receive this FaceInfo.
        /// </summary>
        public int PackedX;
        public int PackedY;
        public int PackedZ;
        public int PackedW;
        public Vector4 PackedWord1;

        public Point3D reArrangedVertexPos;
        public int unpackInfo;
    }

    /// <summary>
    /// Owns the CPU-side array of baked vertices that a builder writes and reads, plus the random
    /// source shared by all builders for per-face random fields.
    /// </summary>
    public class BakedVertex
    {
        /// <summary>
        /// Static and shared: Bake_And_AddFace locks on the instance it reads from here, so
        /// concurrent builders draw from it one at a time.
        /// </summary>
        public static Random Random = new Random();
        public Block.VertexBaking[] VertexData;

        /// <summary>
        /// Replaces the shared generator with a new instance; builders that read the field after
        /// this point lock and draw from the new one.
        /// </summary>
        public static void RandomReset()
        {
            BakedVertex.Random = new Random();
        }


        //Provide the Point3D Translation of vertexes when doing a change in P0,P1,P2 in vertexUnPacking
        public Point3D[] FacePointsTransformed = new Point3D[4];

        public static readonly VertexDeclaration VertexDeclaration = Block.VertexBaking.VertexDeclaration;
        /// <summary>
        /// Two triangles per face.
        /// </summary>
        public static readonly int PrimitivePerFace = 2;

        /// <summary>
        /// The array is allocated once at the given length; reading or baking past it throws
        /// IndexOutOfRangeException.
        /// </summary>
        public BakedVertex(int vertexToAllocateFor)
        {
            VertexData = new Block.VertexBaking[vertexToAllocateFor];
        }

        /// <summary>
        /// Reads parent.CurrentVertexCount vertices in one block read at 12 bytes each (4 × 3) and
        /// decodes vertex i at offset i × 12; for 5 vertices, 60 bytes are read and vertex 4 starts
        /// at byte 48.
        /// </summary>
        public void Read(ContentReader input, VertexData parent)
        {
            byte[] dataRead = input.ReadBytes(parent.CurrentVertexCount * 4 * 3);
            for (int i = 0; i < parent.CurrentVertexCount; i++)
            {
                VertexData[i].ReadFromByteStream(dataRead, i * 4 * 3);
            }
            return;
        }

        /// <summary>
        /// Recovers a face's block and visibility from its baked vertices: it unpacks the first
        /// three corners, averages them into a block cell, reads the normal, then compares solidity
        /// on both sides of the face.
        /// </summary>
        public void UnbakeFaceInfo(FaceInfo faceInfo)
        {
            VertexData[faceInfo.IndexOfFirstVertex].UnpackPosition(ref faceInfo.P0, faceInfo);
            VertexData[faceInfo.IndexOfFirstVertex + 1].UnpackPosition(ref faceInfo.P1, faceInfo);
            VertexData[faceInfo.IndexOfFirstVertex + 2].UnpackPosition(ref faceInfo.P2, faceInfo);
            // The average truncates: corners (0,0,0), (1,0,0) and (1,1,0) give (2/3, 1/3, 0),
            // which is Block (0,0,0).
            faceInfo.Block.X = (faceInfo.P0.X + faceInfo.P1.X + faceInfo.P2.X) / 3;
            faceInfo.Block.Y = (faceInfo.P0.Y + faceInfo.P1.Y + faceInfo.P2.Y) / 3;
            faceInfo.Block.Z = (faceInfo.P0.Z + faceInfo.P1.Z + faceInfo.P2.Z) / 3;
            //This average computation is to avoid extrem block in bordering cases

            int code = VertexData[faceInfo.IndexOfFirstVertex].UnpackNormal(faceInfo);
            // Even codes move up to the next odd code before the lookup, so codes 4 and 5 both
            // index normalsP3[5].
            if (code % 2 == 0) code++; //Normals are packed with only odd numbers (the way around ?).

            Point3D normal = BlockData.VertexData.normalsP3[code];


            // The face is visible only when exactly one of the two cells is solid; two solid cells
            // or two empty cells hide it.
            faceInfo.StillVisible = !(LevelData.Current.IsSolid(faceInfo.Block.X, faceInfo.Block.Y, faceInfo.Block.Z) ==
                LevelData.Current.IsSolid(faceInfo.Block.X + normal.X, faceInfo.Block.Y + normal.Y, faceInfo.Block.Z + normal.Z));

        }
    }

    /// <summary>
    /// Non-indexed builder over a BakedVertex array: CurrentVertexCount is the write position for
    /// faces being added or rearranged, and uploads send vertices from 0 up to that count into the
    /// chunk's back buffer.
    /// </summary>
    public abstract class VertexDataNonIndexed : VertexData
    {
        public BakedVertex VertexData;

        /// <summary>
        /// Allow to build directly the Indexed version with the vertex array being copied in the new class. (Was not optimal)
        /// </summary>
        /// <param name="chunk"></param>
        protected VertexDataNonIndexed(int vertexPerFace, int indexPerFace, int indexItemSize, Chunk chunk, FaceInfo faceInfo, int? vertexToAllocateFor)
            : base(vertexPerFace, BakedVertex.VertexDeclaration, indexPerFace, indexItemSize, BakedVertex.PrimitivePerFace, chunk, faceInfo, vertexToAllocateFor)
        { }

        /// <summary>
        /// Six vertices per face and no indices, so each triangle of a face has its own three
        /// vertices.
        /// </summary>
        public VertexDataNonIndexed(Chunk chunk, FaceInfo faceInfo)
            : base(6, BakedVertex.VertexDeclaration, 0, 0, BakedVertex.PrimitivePerFace, chunk, faceInfo, null)//using 1 vertex reserved because it used in the shader for blocks with Word3 = 0
        { }

        /// <summary>
        /// Replaces VertexData with a new BakedVertex of the requested capacity, so earlier vertex
        /// contents are dropped.
        /// </summary>
        protected override void Allocate(int vertexToAllocateFor)
        {
            VertexData = new BakedVertex(vertexToAllocateFor);
        }

        public override int AllocatedSize()
        {
            // Counts bytes of the allocated array, not of the vertices in use.
            return VertexData.VertexData.Length * VertexItemSize;
        }

        /// <summary>
        /// Loads one column of chunks (fixed cx and cy, every cz) from a single stream read and
        /// decodes all of it into the shared vertex array. It then uploads each chunk's slice to
        /// that chunk's back buffer and switches the buffer in.
        /// </summary>
        public override void ReadDisplayData_Row(int cy, int cx, ContentReader input)
        {
            // One entry per chunk, in cz order, taken from FirstReadVertexCount.
            List<int> chunkSizes = new List<int>(LevelData.Current.Size.Z);
            int total = 0;
            for (int cz = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
            {
                int vertexesInChunk = LevelData.Current.Chunks[cx, cy, cz].FirstReadVertexCount;
                total += vertexesInChunk;
                chunkSizes.Add(vertexesInChunk);
            }

            // The read covers the whole column at once, so the vertex array must hold at least
            // total vertices.
            byte[] dataRead = input.ReadBytes(total * Block.VertexBaking.BytesPerVertexStored);
            int indexDataRead = 0;
            for (int cz = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
            {
                for (int counter = 0; counter < chunkSizes[cz]; counter++)
                {
                    // Vertices are decoded back to back in the order the chunks were counted, so
                    // vertex n comes from byte n × BytesPerVertexStored.
                    VertexData.VertexData[indexDataRead].ReadFromByteStream(dataRead, indexDataRead * Block.VertexBaking.BytesPerVertexStored);
                    indexDataRead++;
                }
            }

            // vertexLowerThreshold is the offset of each chunk's first vertex in the array: with
            // counts 10, 0 and 5, the chunks start at 0, 10 and 10.
            for (int cz = 0, vertexLowerThreshold = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
            {
                Chunk chunk = LevelData.Current.Chunks[cx, cy, cz];
                CurrentVertexCount = chunk.FirstReadVertexCount;
                // A chunk with no vertices gets no buffer allocation, but it is still switched and
                // counted toward progress.
                if (CurrentVertexCount > 0)
                {
                    chunk.VBIs_Updated.AllocateFor(this, CurrentVertexCount);
                    // Uploads VertexCount vertices, starting at the chunk's offset, into the back
                    // buffer.
                    chunk.VBIs_Updated.VB.SetData<Block.VertexBaking>(
                        VertexData.VertexData,
                        vertexLowerThreshold,
                        chunk.VBIs_Updated.VertexCount);
                }

                // Makes the newly filled buffer the one drawn and disposes the graphics resources
                // of the buffer drawn until now.
                chunk.SwitchVBI();
                // Progress grows by this chunk's share of InitialVertexCount; for example, 500
                // vertices out of 10000 adds 0.05.
                LevelData.ProgressRatio += (float)chunk.FirstReadVertexCount / LevelData.Current.InitialVertexCount;
                vertexLowerThreshold += CurrentVertexCount;
            }

        }

        public override Byte4 VertexDataWord1(int p)
        {
            return VertexData.VertexData[p].Word1;
        }

        public override float VertexDataWord3(int p)
        {
            return VertexData.VertexData[p].Word3;
        }

        /// <summary>
        /// The non-indexed layout adds no indices per face.
        /// </summary>
        public override void AddIndicesForOneFace(int indexOfLastVertexOfFace)
        {
            //Nothing, not indexed model
        }

        /// <summary>
        /// Sizes the back buffer for CurrentVertexCount vertices and uploads that many from the
        /// start of the CPU array. Nothing is uploaded when the buffer reports empty, and the
        /// buffers are not switched here.
        /// </summary>
        public override void SendDataToGPU(Chunk chunk)
        {
            chunk.VBIs_Updated.AllocateFor(this, CurrentVertexCount);
            if (chunk.VBIs_Updated.Empty) return;
            chunk.VBIs_Updated.VB.SetData<Block.VertexBaking>(VertexData.VertexData, 0, chunk.VBIs_Updated.VertexCount);
        }

        /// <summary>
        /// Moves one surviving face to the current write position. When its shading must be
        /// recomputed or its index differs, each of its VertexPerFace vertices is rewritten at
        /// CurrentVertexCount + counter from the source at IndexOfFirstVertex + counter.
        /// CurrentVertexCount is not advanced here.
        /// </summary>
        public override void ReArrangeFace(FaceInfo faceInfo)
        {
            faceInfo.ReComputeShading = LevelData.RecentExplosions.CloseEnoughForRecomputeShading(faceInfo.Block);
            // For example, a face stored at 12 while 8 vertices have been kept so far gets
            // IndexChanged and is rewritten starting at 8.
            faceInfo.IndexChanged = (faceInfo.IndexOfFirstVertex != CurrentVertexCount);
            // A face that is already in place and far from explosions is left untouched.
            if (faceInfo.ReComputeShading || faceInfo.IndexChanged)
                for (int counter = 0; counter < VertexPerFace; counter++)
                    VertexData.VertexData[CurrentVertexCount + counter].ReArrange(counter, faceInfo,
                        ref VertexData.VertexData[faceInfo.IndexOfFirstVertex + counter]);
        }

        /// <summary>
        /// Reads from the drawn buffer VBIs into the start of the CPU array, whereas SendDataToGPU
        /// writes to the back buffer.
        /// </summary>
        public override void GetDataFromGPU(Chunk chunk)
        {
            chunk.VBIs.VB.GetData<Block.VertexBaking>(
                VertexData.VertexData, 0, chunk.VBIs.VertexCount);
        }


        /// <summary>
        /// Puts the write position back at the start of the array for a new pass; stored vertices
        /// are not cleared.
        /// </summary>
        public override void ResetVertexCount()
        {
            CurrentVertexCount = 0;
        }
    }

    /// <summary>
    /// Contains the vertexes and the indexation of them for drawing along with the VertexDataInd
    /// </summary>
    public class VertexDataIndexed : VertexDataNonIndexed
    {
        /// <summary>
        /// Set in Allocate from the index size: 2 bytes per index means 16-bit indices, otherwise
        /// 32-bit.
        /// </summary>
        private bool is16bit;
        public static readonly int MaxIndex16bitCount = 98304;
        public static readonly int MaxIndex16bitValue = 65536;

        /// <summary>
        /// Quads of 4 vertices and 6 indices (two triangles sharing two corners) with 2-byte
        /// indices, and no chunk or face.
        /// </summary>
        public VertexDataIndexed(int vertexToAllocateFor)
            : base(4, 6, 2, null, null, vertexToAllocateFor)
        {
        }

        /// <summary>
        /// Index size in bytes follows the element size: 2 for SixteenBits, 4 for ThirtyTwoBits.
        /// </summary>
        public VertexDataIndexed(Chunk chunk, FaceInfo faceInfo, IndexElementSize indexElementSize)
            : base(4, 6, indexElementSize == IndexElementSize.SixteenBits ? 2 : 4, chunk, faceInfo, null)
        { }

        public override int AllocatedSize()
        {
            return base.AllocatedSize();
        }

        protected override void Allocate(int vertexToAllocateFor)
        {
            base.Allocate(vertexToAllocateFor);

            int triangleCount = vertexToAllocateFor / VertexPerFace;
            int indexCount = IndexPerFace;
            is16bit = IndexItemSize == 2;
        }

        /// <summary>
        /// Bakes one face as a quad at CurrentVertexCount to CurrentVertexCount + 3. It draws the
        /// random field, lets BakeVertex fill the corner table index and winding into faceInfo,
        /// then sets each vertex from one corner. CurrentVertexCount is not advanced here.
        /// </summary>
        public override void Bake_And_AddFace(Chunk chunk, FaceInfo faceInfo)
        {
            // The random field is drawn from the shared static Random, which is not thread-safe
            // across builders, so it is locked while drawn.
            Random random = BakedVertex.Random;
            lock (random)
                faceInfo.tmpRandomField = Block.VertexBaking.GetRandom(random);
            BakeVertex(chunk, ref faceInfo.tmpCurrent, ref faceInfo.tmpFaceNormal,
                VertexData.VertexData, out faceInfo.tmpVertexPos, out faceInfo.tmpInvertOrder, out faceInfo.tmpFacePointsIndex);
            Point3D[] FacePoints = BlockData.VertexData.FacePoints[faceInfo.tmpFacePointsIndex];
            // Vertex i takes corner i, or corner 3 − i when the order is inverted.
            VertexData.VertexData[CurrentVertexCount + 0].Set(ref FacePoints[faceInfo.tmpInvertOrder ? 3 : 0], faceInfo);
            VertexData.VertexData[CurrentVertexCount + 1].Set(ref FacePoints[faceInfo.tmpInvertOrder ? 2 : 1], faceInfo);
            VertexData.VertexData[CurrentVertexCount + 2].Set(ref FacePoints[faceInfo.tmpInvertOrder ? 1 : 2], faceInfo);
            VertexData.VertexData[CurrentVertexCount + 3].Set(ref FacePoints[faceInfo.tmpInvertOrder ? 0 : 3], faceInfo);
        }
    }

    /// <summary>
    /// A fixed-size cube of the world: its grid index and world position, a culling sphere, pending
    /// block edits, and two vertex buffer slots, one drawn and one being filled.
    /// </summary>
    public class Chunk
    {
        /// <summary>
        /// One indexed builder per updater, created by LoadContentRuntime_Finalize; entry 0 also
        /// supplies the vertex size for new buffers and for size queries.
        /// </summary>
        public static VertexDataIndexed[] RuntimeBuilders;
        /// <summary>
        /// One builder per chunk position, created by LoadContentBuildTime and filled by the chunk
        /// constructor when no vertex count is given.
        /// </summary>
        public static VertexData[,,] BuildtimeBuilders;

        public static EffectTechnique WorldTechnique;

        /// <summary>
        /// callbacks
        /// </summary>
        private static RegisterDirtyChunkCB registerDirtyChunkCB;
        public static NewChunkThreadedCB_ReadAndLaunchParallelCopyCB NewChunkThreadedCB_ReadAndLaunchParallelCopy;

        /// <summary>
        /// Grid index of the chunk; PositionInt is this index times Block.ChunkSize, and Position
        /// is the same value as floats.
        /// </summary>
        public readonly Point3D PositionIndex;
        public readonly Point3D PositionInt;
        public readonly Vector3 Position;
        /// <summary>
        /// Set only by the ContentReader constructor.
        /// </summary>
        public BoundingSphere BoundsSphere;

        public static int DirtyBlockListCapacity;
        public static int AddedBlockListCapacity;

        /// <summary>
        /// False until Allocate_FirstRead has created the buffers and edit lists.
        /// </summary>
        public bool Ready;

        /// <summary>
        /// Per-frame totals, reset by StartDraw and raised by each Draw call that renders.
        /// </summary>
        public static int onScreenChunks;
        public static int onScreenVertex;

        /// <summary>
        /// Runtime setup: shared block and vertex content, callbacks, the technique and shader
        /// constants for normals and powers of two, and the capacities chunks use for their edit
        /// lists.
        /// </summary>
        public static void LoadContentRuntime(Effect Effect,
        RegisterDirtyChunkCB registerDirtyChunk,
            NewChunkThreadedCB_ReadAndLaunchParallelCopyCB newChunkThreadedCB_ReadAndLaunchParallelCopy, int dirtyBlocksPerChunkListInitialCount, int builderMaxAddedBlocksPerShoot
            )
        {

            LoadContentBuildAndRunTime(false, (int)DateTime.Now.Ticks);
            registerDirtyChunkCB = registerDirtyChunk;

            NewChunkThreadedCB_ReadAndLaunchParallelCopy = newChunkThreadedCB_ReadAndLaunchParallelCopy;
            // The technique StartDraw applies before any chunk is drawn.
            WorldTechnique = Effect.Techniques["WorldXbox"];
            Effect.Parameters["BlockNormals"].SetValue(VertexData.normalsV3);
            Effect.Parameters["PowersOf2"].SetValue(Block.PowersOf2);
            Effect.Parameters["PowersOf2Inverse"].SetValue(Block.PowersOf2Inverse);

            // Allocate_FirstRead reads these capacities, so this method must run first for chunks
            // to get these sizes.
            DirtyBlockListCapacity = dirtyBlocksPerChunkListInitialCount;
            AddedBlockListCapacity = builderMaxAddedBlocksPerShoot;
        }

        public static void LoadContentRuntime_Finalize(int updatersCount)
        {
            // Replaces any earlier builders; each one uses 32-bit indices and has no chunk or
            // face.
            RuntimeBuilders = new VertexDataIndexed[updatersCount];
            for (int i = 0; i < updatersCount; i++)
            {
                //While the VB array is ONLY used for WRITING, it is not a problem to share the array and have it filled "simultaneously"
                RuntimeBuilders[i] = new VertexDataIndexed(null, null, IndexElementSize.ThirtyTwoBits);
            }
        }

        public static void LoadContentBuildTime()
        {
            LoadContentBuildAndRunTime(true, 0);
        }


        /// <summary>
        /// Shared by build time and run time; only build time creates the per-chunk builder grid,
        /// which is sized from LevelData.Current, so the level must be set first.
        /// </summary>
        private static void LoadContentBuildAndRunTime(bool isBuildTime, int randomSeed)
        {
            if (isBuildTime)
            {
                BuildtimeBuilders = new VertexData[LevelData.Current.SizeOfChunkArray.X, LevelData.Current.SizeOfChunkArray.Y, LevelData.Current.SizeOfChunkArray.Z];
            }

            Block.LoadContent();
            VertexData.LoadContentBuildAndRunTime(isBuildTime);



        }





        /// <summary>
        /// Each chunk (memory blocks storing the voxel information for a small volume of the whole volume) contains a list of voxels to remove (dirtyblocks) for
        /// the next rebuild time
        /// </summary>
        public System.Collections.Generic.List<Block.BlockAndColor> RemovedBlocksSinceRebuildLaunch;
        /// <summary>
        /// Each chunk (memory blocks storing the voxel information for a small volume of the whole volume) contains a list of voxels to add (added) for
        /// the next rebuild time
        /// </summary>
        public System.Collections.Generic.List<Block.BlockAndColor> AddedBlocksSinceRebuildLaunch;

        /// <summary>
        /// Callback to be trigerred each time one voxel is add/removed to the chunk
        /// </summary>
        /// <param name="dirtyBlock"></param>
        public void AddDirtyBlock_Parallel(Block.BlockAndColor dirtyBlock)
        {
            // Both add methods lock the removed-block list, so one lock object guards both lists.
            lock (RemovedBlocksSinceRebuildLaunch)
            {
                RemovedBlocksSinceRebuildLaunch.Add(dirtyBlock);
            }
        }

        public void AddDirtyNewBlock_Parallel(Block.BlockAndColor dirtyNewBlock)
        {
            lock (RemovedBlocksSinceRebuildLaunch)
            {
                AddedBlocksSinceRebuildLaunch.Add(dirtyNewBlock);
            }
        }

        /// <summary>
        /// Size and count describe the drawn buffer, not the one being filled.
        /// </summary>
        public int SizeVertexBuffer
        {
            get { return VBIs.VertexSize; }
        }

        public int VertexCount
        {
            get
            {
                return VBIs.VertexCount;
            }
        }

        public int SizeVertexBufferReserved
        {
            get
            {
                // Reserved bytes of both slots, taken from each buffer's capacity in vertices
                // times the vertex size of RuntimeBuilders[0]; a slot with no buffer counts as 0.
                return (VBIs.VB == null ? 0 :
                    VBIs.VB.VertexCount * RuntimeBuilders[0].VertexItemSize) +
                    (VBIs_Updated.VB == null ? 0 :
                    VBIs_Updated.VB.VertexCount * RuntimeBuilders[0].VertexItemSize);
            }
        }

        /// <summary>
        /// Floors toward negative infinity for negative positions, with chunk size 16: -1 / 16 is 0
        /// in C#, and the decrement makes it -1; -16 / 16 is already -1 and keeps it.
        /// </summary>
        public static Point3D ChunkID(Point3D pointPos)
        {
            Point3D tmp = new Point3D(pointPos.X / Block.ChunkSize.X,
                pointPos.Y / Block.ChunkSize.Y,
                pointPos.Z / Block.ChunkSize.Z);
            if (pointPos.X < 0 && pointPos.X % Block.ChunkSize.X != 0) tmp.X--;
            if (pointPos.Y < 0 && pointPos.Y % Block.ChunkSize.Y != 0) tmp.Y--;
            if (pointPos.Z < 0 && pointPos.Z % Block.ChunkSize.Z != 0) tmp.Z--;
            return tmp;
        }

        public static bool IsNotInSameChunk(ref Point3D blockToCompare, Chunk chunk)
        {
            // Bounds are half-open: with ChunkSize 16 and PositionInt.X 32, X from 32 to 47 is
            // inside and 48 is not.
            return (blockToCompare.X < chunk.PositionInt.X || blockToCompare.X >= chunk.PositionInt.X + Block.ChunkSize.X
                || blockToCompare.Y < chunk.PositionInt.Y || blockToCompare.Y >= chunk.PositionInt.Y + Block.ChunkSize.Y
                || blockToCompare.Z < chunk.PositionInt.Z || blockToCompare.Z >= chunk.PositionInt.Z + Block.ChunkSize.Z);
        }

        public static bool IsNotInSameChunk(ref Vector3 blockToCompare, Chunk chunk)
        {
            // The same test on floats, so a fractional X such as 47.5 still counts as inside that
            // chunk.
            return (blockToCompare.X < chunk.PositionInt.X || blockToCompare.X >= chunk.PositionInt.X + Block.ChunkSize.X
                || blockToCompare.Y < chunk.PositionInt.Y || blockToCompare.Y >= chunk.PositionInt.Y + Block.ChunkSize.Y
                || blockToCompare.Z < chunk.PositionInt.Z || blockToCompare.Z >= chunk.PositionInt.Z + Block.ChunkSize.Z);
        }

        /// <summary>
        /// Vertex count of the chunk's drawn buffer, or 0 when the index lies outside the chunk
        /// grid or a level is loading.
        /// </summary>
        public static int VertexCountForChunk(Point3D chunkID)
        {
            if (
               chunkID.X < 0 ||
     chunkID.Y < 0 ||
     chunkID.Z < 0 ||
     chunkID.X >= LevelData.Current.SizeOfChunkArray.X ||
     chunkID.Y >= LevelData.Current.SizeOfChunkArray.Y ||
     chunkID.Z >= LevelData.Current.SizeOfChunkArray.Z
                )
                return 0;
            if (LevelData.Loading)
                return 0;
            return LevelData.Current.Chunks[chunkID.X, chunkID.Y, chunkID.Z].VertexCount;
        }

        public VertexBufferIndexed VBIs
        {
            // VBIs_Index picks the drawn slot and VBIs_Updated is always the other one: (0 + 1) %
            // 2 = 1 and (1 + 1) % 2 = 0.
            get { return VBIs_Fast_Change[VBIs_Index]; }
            set { VBIs_Fast_Change[VBIs_Index] = value; }
        }

        public VertexBufferIndexed VBIs_Updated
        {
            get { return VBIs_Fast_Change[(VBIs_Index + 1) % 2]; }
            set { VBIs_Fast_Change[(VBIs_Index + 1) % 2] = value; }
        }

        public bool Empty
        {
            get { return VBIs.Empty; }
        }

        VertexBufferIndexed[] VBIs_Fast_Change;
        private int VBIs_Index = 0;

        /// <summary>
        /// Disposes the drawn slot's resources and then flips the index, so the filled slot is
        /// drawn next and the disposed slot becomes the target for updates.
        /// </summary>
        public void SwitchVBI()
        {
            // Taken on the drawn buffer, the same object Draw locks.
            lock (VBIs)
            {
                DisposeGraphicResources();
                VBIs_Index = (VBIs_Index + 1) % 2;
            }
        }


        /// <summary>
        /// The chunk's vertex count as read from the stream; ReadDisplayData_Row uses it to size
        /// and place this chunk's slice.
        /// </summary>
        public int FirstReadVertexCount;


        /// <summary>
        /// The last frames in which the chunk was passed to Draw, kept separately for calls over
        /// and under the vertex threshold.
        /// </summary>
        public int LastDrawnOnFrameNoOverflow = -1;
        public int LastDrawnOnFrameOverflow = -1;

        /// <summary>
        /// A null vertex count means build time: a builder for this chunk goes into
        /// BuildtimeBuilders, which LoadContentBuildTime must already have created. Otherwise the
        /// count is stored for the first read.
        /// </summary>
        public Chunk(Point3D PositionIndex, int? currentVertexCount, FaceInfo faceInfo)
        {
            this.PositionIndex = PositionIndex;
            // For example, index (2,0,1) with ChunkSize (16,16,16) gives (32,0,16).
            PositionInt = new Point3D(PositionIndex.X * Block.ChunkSize.X, PositionIndex.Y * Block.ChunkSize.Y, PositionIndex.Z * Block.ChunkSize.Z);
            Position = PositionInt.ToVector3;
            if (!currentVertexCount.HasValue)
                BuildtimeBuilders[PositionIndex.X, PositionIndex.Y, PositionIndex.Z] =
                    new VertexDataIndexed(this, faceInfo, IndexElementSize.ThirtyTwoBits);
            else
                FirstReadVertexCount = currentVertexCount.Value;

        }

        /// <summary>
        /// Creates both buffer slots and the edit lists, which needs RuntimeBuilders from
        /// LoadContentRuntime_Finalize and capacities from LoadContentRuntime.
        /// </summary>
        public void Allocate_FirstRead()
        {
            // The array must exist before the VBIs setters run, since they write into it.
            VBIs_Fast_Change = new VertexBufferIndexed[2];
            VBIs = new VertexBufferIndexed(RuntimeBuilders[0], 0);
            VBIs_Updated = new VertexBufferIndexed(RuntimeBuilders[0], 0);


            // The lists start at twice the configured capacities.
            RemovedBlocksSinceRebuildLaunch = new List<Block.BlockAndColor>(DirtyBlockListCapacity * 2);
            AddedBlocksSinceRebuildLaunch = new List<Block.BlockAndColor>(AddedBlockListCapacity * 2);

            Ready = true;

        }
        /// <summary>
        /// Reads four Int32 values in argument order: the three grid coordinates, then the vertex
        /// count.
        /// </summary>
        public Chunk(ContentReader input) :
            this(new Point3D(input.ReadInt32(), input.ReadInt32(), input.ReadInt32()),
            input.ReadInt32(), null)
        {
            Ready = false;
            Vector3 halfSize = Block.ChunkSize.ToVector3 / 2.0f;
            // The sphere is centred in the middle of the chunk with a radius of half its diagonal;
            // ChunkSize 16 gives a radius of √192 ≈ 13.86.
            BoundsSphere = new BoundingSphere(Position + halfSize, halfSize.Length());
        }

        public void DisposeGraphicResources()
        {
            VBIs.DisposeGraphicResources();
        }

        static float currentEffectAlpha = -1;

        /// <summary>
        /// Records the frame in one of two counters; past the vertex threshold the chunk is only
        /// recorded, not drawn or counted.
        /// </summary>
        public void Draw(bool debugBool, int currentFrame, bool overFlowVertexThreshold, int alphaChangeNBsteps)
        {
            if (overFlowVertexThreshold)
                LastDrawnOnFrameOverflow = currentFrame;
            else
                LastDrawnOnFrameNoOverflow = currentFrame;

            if (overFlowVertexThreshold) return;

            lock (VBIs)
                VBIs.Draw(debugBool);
            onScreenChunks++;
            onScreenVertex += this.VertexCount;
        }

        /// <summary>
        /// Sets shared state once before chunks are drawn: technique, alpha 1, the first pass,
        /// counter reset, and the index buffer all chunks share.
        /// </summary>
        public static void StartDraw(
            Effect effect
            )
        {
            effect.CurrentTechnique = WorldTechnique;
            currentEffectAlpha = 1;
            effect.Parameters["Alpha"].SetValue(currentEffectAlpha);
            effect.CurrentTechnique.Passes[0].Apply();
            onScreenChunks = 0;
            onScreenVertex = 0;
            LevelData.Device.Indices = VertexBufferIndexed.IB;
        }


        public bool CullingCheckIsInside(
            BoundingFrustum camFrustum
                )
        {
            // True when the sphere intersects or lies inside the frustum; only chunks wholly
            // outside are culled.
            return !(camFrustum.Contains(BoundsSphere) == ContainmentType.Disjoint);
        }

        public int SizeCPU
        {
            get
            {
                // An estimate from list capacities rather than counts; it is 0 before
                // Allocate_FirstRead creates the lists.
                if (RemovedBlocksSinceRebuildLaunch != null && AddedBlocksSinceRebuildLaunch != null)
                    return RemovedBlocksSinceRebuildLaunch.Capacity * Block.BlockAndColor.SizeBytes + AddedBlocksSinceRebuildLaunch.Capacity * Block.BlockAndColor.SizeBytes;
                else
                    return 0;
            }
        }

        /// <summary>
        /// For delegates callbacks on read and add faces, computed on distribution thread
        /// </summary>
        public static void Reset_Serial()
        {
        }

        public delegate void NewChunkThreadedCB_ReadAndLaunchParallelCopyCB(ContentReader input, Chunk chunk, int vertexToRead);
        public delegate void RegisterDirtyChunkCB(List<Block.BlockAndColor> dirtyBlocks);
    }

    public class MemoryLimits
    {
        public const int MaxVertexBufferLength = 67108863;
        public const int MaxPrimitiveCount = 1048575;
    }
}
