using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace BlockData
{
    /// <summary>
    /// VertexData classes are used to generate a <see cref="Chunk.VertexData">vertexBuffer</see> for each Chunk.
    /// <see cref="VertexDataColored"/> is the abstract implementation for shift/color vertexTypes.
    /// Descendant of VertexDataColored (<see cref="VertexDataLinear"/> ; <see cref="VertexDataStrip"/> ; <see cref="VertexDataPacked">VertexDataQuads</see>) generates a packed vertexBuffer
    /// that drastically reduces the vertex memory usage (base=48bytes per face/vertex; Packed=7 or 8 bytes per vertex) and uses a few calculations to reduce the currentVertexCount.
    /// </summary>
    public abstract class VertexData
    {
        #region declarations

        /// <summary>
        /// VertexData subclass that is loaded in runtime.
        /// Since this class stores the vertexDataRead in runtime, if we load X+Y we will double the memory.
        /// If we chose to use VertexDataQuad in buildtime, we could
        /// read it as is in runtime by making the the vertexData readable.
        /// </summary>
        public static VertexData RuntimeReader;

        public static bool IsRuntime;
        #endregion

        #region Properties

        public readonly int VertexPerFace;
        public readonly int VertexItemSize;
        public readonly int IndexPerFace;
        public readonly int IndexItemSize;
        public readonly int FaceSize;
        public readonly int PrimitivePerFace;
        public readonly int VertexPerPrimitive;
        public readonly int MaxVertexCount;
        public readonly bool IsIndexed;
        public readonly IndexElementSize IndexElementSize;
        public readonly VertexDeclaration VertexDeclaration;
        public int CurrentVertexCount;

        /// <summary>
        /// These point3Ds define the corner points of each face. The vertex normal defines the face. These can be used to offset each vertex position within that face (allowing you to control the Corner's position)
        /// </summary>
        protected static Point3D[][] FacePoints;
        #endregion

        #region Methods

        public abstract int AllocatedSize();
        public abstract void Bake_And_AddFace(Chunk chunk, FaceInfo faceInfo);
        public abstract void ReArrangeFace(FaceInfo faceInfo);
        public abstract void SendDataToGPU(Chunk chunk);
        public abstract void GetDataFromGPU(Chunk chunk);
        public abstract void AddIndicesForOneFace(int indexOfLastVertexOfFace);

        /// <summary>
        /// Abstraction so that we don't have to know the VertexType
        /// </summary>
        public abstract Byte4 VertexDataWord1(int v);

        /// <summary>
        /// Abstraction so that we don't have to know the VertexType
        /// </summary>
        public abstract float VertexDataWord3(int v);

        /// <summary>
        /// Called in buildtime, need to be Allocate AFTER <see cref="Compile"/>
        /// </summary>
        /// <param name="vertexToAllocateFor"></param>
        protected abstract void Allocate(int vertexToAllocateFor);

        public abstract void ResetVertexCount();

        public abstract void ReadDisplayData_Row(int cy, int cx, ContentReader input);
        #endregion

        #region Constructors

        /// <summary>
        /// </summary>
        /// <param name="vertexPerFace"></param>
        /// <param name="vertexDeclaration"></param>
        /// <param name="indexPerFace">if non indexed 0 else multiple of primitivePerFace x PrimitiveType.IndicePerPrimitive</param>
        /// <param name="indexItemSize"></param>
        /// <param name="primitivePerFace"></param>
        /// <param name="chunk"></param>
        /// <param name="faceInfo"></param>
        /// <param name="alreadyComputedVertexCountToAllocateFor"></param>
        public VertexData(int vertexPerFace, VertexDeclaration vertexDeclaration, int indexPerFace, int indexItemSize, int primitivePerFace,
            Chunk chunk, FaceInfo faceInfo, int? alreadyComputedVertexCountToAllocateFor)
        {
            VertexPerFace = vertexPerFace;
            VertexItemSize = vertexDeclaration.VertexStride;
            IndexPerFace = indexPerFace;
            IndexItemSize = indexItemSize;
            VertexDeclaration = vertexDeclaration;
            PrimitivePerFace = primitivePerFace;
            // This uses integer division, so VertexPerFace must be a multiple of PrimitivePerFace.
            // For example, 6 vertices over 2 primitives gives 3 per primitive. PrimitivePerFace
            // must not be zero.
            VertexPerPrimitive = VertexPerFace / PrimitivePerFace;
            // A subclass signals non-indexed drawing by passing 0 for indexPerFace.
            IsIndexed = IndexPerFace > 0;

            // Only index sizes of 2 and 4 bytes map to a real IndexElementSize. Any other size,
            // including 0 for non-indexed data, gets the value -1, which is not a defined enum
            // member.
            IndexElementSize = IndexItemSize == 2 ? IndexElementSize.SixteenBits : (IndexItemSize == 4 ? IndexElementSize.ThirtyTwoBits : (IndexElementSize)(-1));

            // For example, 4 vertices of 8 bytes plus 6 indices of 2 bytes gives 44 bytes per
            // face.
            FaceSize = VertexPerFace * VertexItemSize + IndexPerFace * IndexItemSize;
            CurrentVertexCount = 0;

            // This reads VertexPerFace and PrimitivePerFace, so it must run after both are
            // assigned above.
            MaxVertexCount = this.ComputeMaxVertexCount;

            // A known count skips the counting pass, so no Compile is needed.
            if (alreadyComputedVertexCountToAllocateFor != null)
                this.Allocate(alreadyComputedVertexCountToAllocateFor.Value);
            else
            {
                // At build time the chunk is compiled once only to count vertices, and exactly
                // that many are allocated. At runtime the counting pass is skipped and the fixed
                // maximum is reserved instead.
                if (VertexData.IsRuntime == false) // VertexData Build
                {
                    this.Compile(chunk, true, faceInfo);
                    // Compile leaves CurrentVertexCount holding the counted total, so this call
                    // must follow it.
                    this.Allocate(this.CurrentVertexCount);
                }
                else
                {
                    this.Allocate(this.MaxVertexCount);
                }
            }
        }

        #endregion

        #region Public

        public void EndAddFace()
        {
            // Call this only after a face's vertices are written. The next face starts at this
            // offset.
            this.CurrentVertexCount += VertexPerFace;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Our algorithm to reduce vertexCount avoids duplicating vertices at a particular position with the same attributes.
        /// Example: A block has 4 vertices on its top face, plus neighbors vertices if they have the same color.
        /// Every block needs 4 vertices, but vertices on a single face have the same normal/position/color, so we virtually
        /// remove 75% of the vertices (they exist because we don't need their attributes).
        /// </summary>
        /// <param name="chunk"></param>
        /// <param name="indexOfBlockInChunk"></param>
        /// <param name="normalCode">Normal of the block that we will eventually compute the lighning and add to the VertexData array. The normal is represented from the Vertex FaceNormal class with codes 0-5.</param>
        /// <param name="vertices">Corners of the faces of the block (0-3). This codes can be used to find the corresponding normal using the FaceNormal class.</param>
        /// <param name="currentPos"></param>
        /// <param name="invertOrder"></param>
        /// <param name="facePointsIndex"></param>
        protected void BakeVertex(Chunk chunk, ref Point3D indexOfBlockInChunk, ref byte normalCode, Block.VertexBaking[] vertices, out Point3D currentPos, out bool invertOrder, out int facePointsIndex)
        {
            // Relative position of the current block
            currentPos.X = indexOfBlockInChunk.X + chunk.PositionInt.X;
            // Even normal codes use the face points and winding of the odd code that follows them.
            // Both faces of an axis therefore share one FacePoints entry.
            currentPos.Y = indexOfBlockInChunk.Y + chunk.PositionInt.Y;
            currentPos.Z = indexOfBlockInChunk.Z + chunk.PositionInt.Z;

            // Ensure each face's pair of vertices contains a vertex from each triangle (meaning that the addition of the VertexNormals is always the same, before normalization)
            invertOrder = normalCode % 2 == 1;

            // Even normal codes use the face points of the following (odd) normal code
            facePointsIndex = (normalCode % 2 == 0) ? normalCode + 1 : normalCode;
        }
        #endregion

        /// <summary>
        /// Whether we want to load in build mode (intensive ram, no CPU computation) or runtime mode (no ram need, intensive CPU computation) is decided here
        /// </summary>
        public static void LoadContentBuildAndRunTime(bool isBuildTime)
        {
            // This is set on every call, even when FacePoints is already built.
            VertexData.IsRuntime = !isBuildTime;

            // The corner tables are built only once, whatever mode is passed later.
            if (FacePoints != null)
                return;

            // Only the odd slots (Down, Left, Front) are filled. BakeVertex never asks for an even
            // index, since it maps even codes to the following odd one.
            FacePoints = new Point3D[6][];
            // Corners of a Down face in the XZ plane, listed in winding order.
            FacePoints[1] = new Point3D[] { Point3D.Zero, Point3D.Zero + Point3D.UnitZ, Point3D.Zero + Point3D.UnitX + Point3D.UnitZ, Point3D.Zero + Point3D.UnitX };
            FacePoints[3] = new Point3D[] { Point3D.Zero, Point3D.Zero + Point3D.UnitY, Point3D.Zero + Point3D.UnitY + Point3D.UnitZ, Point3D.Zero + Point3D.UnitZ };
            FacePoints[5] = new Point3D[] { Point3D.Zero, Point3D.Zero + Point3D.UnitX, Point3D.Zero + Point3D.UnitX + Point3D.UnitY, Point3D.Zero + Point3D.UnitY };
        }

        #region Public Methods

        public bool IsLastVertexOfFace(int p)
        {
            // This is true for the last vertex of each face. With 4 vertices per face, that is
            // indices 3, 7, 11 and so on.
            return p % this.VertexPerFace == this.VertexPerFace - 1;
        }
        #endregion

        #region Protected Properties
        /// <summary>
        /// Maximum number of vertices a VertexData may have to hold, based on a fixed number of visible faces.
        /// </summary>
        protected int ComputeMaxVertexCount
        {
            // The computed normalStorage value is not part of the result. Only vertexCount is
            // returned.
            get
            {
                // Most blocks of a chunk are surrounded by others and therefore not visible,
                // so we only reserve room for a fixed number of visible elements
                int maxBlockVisible = 196608;

                // For example, 196608 faces times 4 vertices gives 786432 vertices.
                int vertexCount = maxBlockVisible * VertexPerFace;

                // 1 primitive is stored using multiple vertex but we will require only one normal to draw it
                int normalStorage = VertexPerFace / PrimitivePerFace;

                return vertexCount;
            }
        }
        #endregion

        public void Compile(Chunk chunk, bool onlyCountVertex, FaceInfo faceInfo)
        {
            // The random generator is reset only for a real bake, so a counting pass does not
            // consume random values.
            if (!onlyCountVertex)
                BakedVertex.RandomReset();

            // This restarts counting, so a chunk can be compiled more than once.
            CurrentVertexCount = 0;

            // The last chunk of each axis is clipped to the size of the level
            Point3D clippedChunkSize = Block.ChunkSize;
            // This gives the level's remainder along the axis, between 1 and ChunkSize. For
            // example, a size of 120 with a chunk size of 50 gives 20 blocks in the last chunk. An
            // exact multiple such as 100 gives the full 50, not 0.
            if (chunk.PositionIndex.X == LevelData.Current.SizeOfChunkArray.X - 1)
                clippedChunkSize.X = ((LevelData.Current.Size.X - 1) % Block.ChunkSize.X) + 1;

            if (chunk.PositionIndex.Y == LevelData.Current.SizeOfChunkArray.Y - 1)
                clippedChunkSize.Y = ((LevelData.Current.Size.Y - 1) % Block.ChunkSize.Y) + 1;

            if (chunk.PositionIndex.Z == LevelData.Current.SizeOfChunkArray.Z - 1)
                clippedChunkSize.Z = ((LevelData.Current.Size.Z - 1) % Block.ChunkSize.Z) + 1;

            Point3D currentParameter;
            Point3D currentWorld;
            byte colorCodeCurrent;

            // Only the three negative neighbours are tested for each block, so every shared face
            // is visited exactly once.
            for (int cx = 0; cx < clippedChunkSize.X; ++cx)
                for (int cy = 0; cy < clippedChunkSize.Y; ++cy)
                    for (int cz = 0; cz < clippedChunkSize.Z; ++cz)
                    {
                        currentParameter = new Point3D(cx, cy, cz);
                        currentWorld = currentParameter + chunk.PositionInt;

                        colorCodeCurrent = (byte)LevelData.Current.Get(currentWorld.X, currentWorld.Y, currentWorld.Z);

                        // V2
                        CheckBlock_InTheseDirections(chunk
                            , ref currentParameter
                            , ref currentWorld
                            , ref colorCodeCurrent
                            , ListOfNormalCodes.Normals_In3NegativeDirections
                            , ref onlyCountVertex, faceInfo);
                    }
        }

        /// <summary>
        /// V2 method vs previous V1 brute force algorithm that would check the 6 directions,
        /// now we only check 3 directions since the 3 opposite direction would lead to a check two times for the same face
        /// (the normal is still known as the previous negative direction normal is inverted)
        /// </summary>
        /// <param name="chunk"></param>
        /// <param name="currentParameter"></param>
        /// <param name="currentWorld"></param>
        /// <param name="colorCodeCurrent"></param>
        /// <param name="normalsToCheck"></param>
        /// <param name="onlyCountVertex"></param>
        /// <param name="faceInfo"></param>
        public void CheckBlock_InTheseDirections(
            Chunk chunk
            , ref Point3D currentParameter
            , ref Point3D currentWorld
            , ref byte colorCodeCurrent
            , ListOfNormalCodes normalsToCheck
            , ref bool onlyCountVertex
            , FaceInfo faceInfo)
        {
            // This is only the default position. A face on the positive side overwrites it with
            // the neighbour's position below.
            faceInfo.tmpCurrent.X = currentParameter.X;
            faceInfo.tmpCurrent.Y = currentParameter.Y;
            faceInfo.tmpCurrent.Z = currentParameter.Z;

            foreach (byte iNormalCode in normalsToCheck.Data)
            {
                // Invalid (6) marks unused slots left by Clear.
                if (iNormalCode == ListOfNormalCodes.Invalid) continue;
                // A neighbour at -1 may lie in the previous chunk, so it is read in world
                // coordinates.
                faceInfo.tmpNeighborWorld.X = currentWorld.X + normalsP3[iNormalCode].X;
                faceInfo.tmpNeighborWorld.Y = currentWorld.Y + normalsP3[iNormalCode].Y;
                faceInfo.tmpNeighborWorld.Z = currentWorld.Z + normalsP3[iNormalCode].Z;

                // We read non-visible blocks, so that when a chunk is build, and the one near it isn't yet (will be built)
                // then when we check for next/previous block, the Block.Empty check will work.
                faceInfo.tmpColorNeighbor = (byte)LevelData.Current.Get(faceInfo.tmpNeighborWorld.X, faceInfo.tmpNeighborWorld.Y, faceInfo.tmpNeighborWorld.Z);

                // Faces exist only between a solid & an empty block
                // Also^, we don't draw vertices below 0, they are hidden under terrain
                if ((faceInfo.tmpColorNeighbor == BlockTypeEmpty) == (colorCodeCurrent == BlockTypeEmpty)
                    || currentWorld.Y < 0 || faceInfo.tmpNeighborWorld.Y < 0
                )
                { continue; }

                // Even codes are Up, Right and Back. In that case the face belongs to the solid
                // neighbour and faces back toward this block.
                if (iNormalCode % 2 == 0)
                {
                    faceInfo.tmpFaceNormal = (byte)(iNormalCode + 1);

                    // We iterate for next iteration that is negative.
                    faceInfo.tmpFaceColor = faceInfo.tmpColorNeighbor;

                    // Since our face is traveling negatively its pos is that of the next one
                    faceInfo.tmpCurrent = faceInfo.tmpNeighborWorld;
                    // This wraps the neighbour's world position back into chunk-local range. For
                    // example, a world X of -1 with a chunk size of 50 gives -1 % 50 = -1, because
                    // C# % keeps the sign.
                    faceInfo.tmpCurrent.X %= Block.ChunkSize.X;
                    faceInfo.tmpCurrent.Y %= Block.ChunkSize.Y;
                    faceInfo.tmpCurrent.Z %= Block.ChunkSize.Z;
                }
                else // direction is negative
                {
                    // Chunk.PositionInt gives us the corner position of the chunk
                    // Then we use the local position of the current block to augment that cornerPosition
                    if (faceInfo.tmpColorNeighbor == BlockTypeEmpty)
                    {
                        // The current block is solid and its neighbour is empty, so the face
                        // points toward the neighbour using the negative code.
                        faceInfo.tmpFaceNormal = iNormalCode;

                        // Since our normal is negative we draw for the block itself (the normal of the block pointing towards the empty neighbor)
                        faceInfo.tmpFaceColor = colorCodeCurrent;
                    }
                    else
                    {
                        // The neighbour is the solid block, so its face points back using the
                        // positive code paired with this one.
                        faceInfo.tmpFaceNormal = (byte)(iNormalCode - 1); // Thus we need the normal of the block to point towards the non color[i] block
                        faceInfo.tmpFaceColor = faceInfo.tmpColorNeighbor;
                    }
                }
                // A counting pass (build time, before the vertex array exists) writes nothing.
                if (!onlyCountVertex) this.Bake_And_AddFace(chunk, faceInfo);

                // The count always advances, so counting and baking yield the same total.
                this.EndAddFace();
            }
        }

        /// <summary>
        /// The array order must match NormalType (Up, Down, Right, Left, Back, Front), because it
        /// is indexed by normal code.
        /// </summary>
        public static readonly Vector3[] normalsV3 =
            { Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Up)    , Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Down)
            , Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Right)  , Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Left)
            , Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Back)   , Block.Vertex.NormalFromCode((int)Block.Vertex.NormalType.Front)};

        public static readonly Point3D[] normalsP3 =
            {Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Up]),    Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Down])
            ,Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Right]), Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Left])
            ,Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Back]),  Point3D.FromVector3(normalsV3[(int)Block.Vertex.NormalType.Front])};

        const byte BlockTypeEmpty = (byte)Block.Type.Empty;
    }

    /// <summary>
    /// In certain contexts we need to list multiple normals (we use list rather than linked lists
    /// because we will add/remove only at the end of the list, and Array[0...Length] will be accessed faster than a Linked List for ex.
    /// </summary>
    public class ListOfNormalCodes
    {
        /// <summary>
        /// There is one slot for each of the six normal codes.
        /// </summary>
        public const int Max = 6;
        /// <summary>
        /// This equals Max, which is one past the last valid normal code, so it can never be
        /// mistaken for a real direction.
        /// </summary>
        public const byte Invalid = 6;
        public readonly byte[] Data;
        int index;

        public void Clear()
        {
            this.index = 0;
            for (int i = 0; i < Max; i++)
                this.Data[i] = Invalid;
        }

        public ListOfNormalCodes()
        {
            this.Data = new byte[Max];
            this.Clear();
        }
        /// <summary>
        /// The preset array is used as it is. The index stays at 0, so calling Add on such a list
        /// overwrites from slot 0.
        /// </summary>
        ListOfNormalCodes(byte[] initializedData)
        {
            this.Data = initializedData;
        }

        public void Add(byte b)
        {
            // There is no bounds check. A seventh Add throws IndexOutOfRangeException.
            this.Data[this.index++] = b;
        }
        /// <summary>
        /// The order is Down, Left, Front, which are all odd codes. No slot is Invalid, so the skip
        /// in the loop never fires for this list.
        /// </summary>
        public static readonly ListOfNormalCodes Normals_In3NegativeDirections = new ListOfNormalCodes(new byte[]
        {
            Block.Vertex.CodeFromNormal(Point3D.FromVector3(Vector3.UnitY * -1)), Block.Vertex.CodeFromNormal(Point3D.FromVector3(Vector3.UnitX * -1)), Block.Vertex.CodeFromNormal(Point3D.FromVector3(Vector3.UnitZ * -1)),
        });
    }
}
