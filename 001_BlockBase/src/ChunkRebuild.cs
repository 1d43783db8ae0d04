using System;
using System.Collections.Generic;
using System.Threading;
using LibMaximinus.Networking;
using Maximinus;
using Maximinus.Threading;
using Microsoft.Xna.Framework;
using BlockData;
using LevelData = BlockData.LevelData;
using Microsoft.Xna.Framework.Input;


namespace BlockBase
{
    /// <summary>
    /// Queues chunks whose meshes must be rebuilt and hands them, one per idle worker, to the
    /// RebuildThread pool each frame. Callers on any thread must go through the locks on
    /// DirtyChunks.
    /// </summary>
    public class ChunkRebuild
    {
        /// <summary>
        /// Front of the list is rebuilt first; chunks within 100 units of the camera are inserted
        /// at index 0. Null until LoadContent runs, so every method here throws before that.
        /// </summary>
        private static List<DirtyChunk> DirtyChunks;
        public static int DirtyChunksCount { get { return DirtyChunks.Count; } }

        public struct DirtyChunk
        {
            public readonly Point3D chunkIndex;
            /// <summary>
            /// Resolved through the current level on every read, so after a level change the same
            /// index yields a chunk of the new level.
            /// </summary>
            public Chunk Chunk { get { return BlockData.LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z]; } }
            public readonly float DistanceToCam;
            public DirtyChunk(Point3D chunkIndex, float distanceToCam)
            {
                this.chunkIndex = chunkIndex;
                this.DistanceToCam = distanceToCam;
            }
        }

        public static void LoadContent()
        {
            DirtyChunks = new List<DirtyChunk>(40);
        }



        /// <summary>
        /// Runs only when the level already reports the position as solid, so the block must be
        /// written to the level before this call.
        /// </summary>
        public static void AddBlock_Parallel(Block.BlockAndColor blockToAdd)
        {
            // yea, I have to call this because IsSolid is not the standard way to check
            // but checking ID==0 allows to include colorCode in ID which allows cool stealth block
            if (!LevelData.Current.IsSolid(blockToAdd.Position))
                return;

            // Integer division per axis, e.g. position (17,3,40) with a chunk size of 16 gives
            // chunk (1,0,2).
            Point3D chunk = blockToAdd.Position / Block.ChunkSize;
            AddDirtyChunk_Parallel(chunk, blockToAdd, true);

            // Only the +X, +Y and +Z neighbours are checked here; CheckChunkIsDirty_Parallel
            // ignores negative offsets.
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, new Point3D(1, 0, 0));
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, new Point3D(0, 1, 0));
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, new Point3D(0, 0, 1));
        }

        /// <summary>
        /// Mirror of AddBlock_Parallel: exits if the position is still solid, so the block must be
        /// cleared from the level first.
        /// </summary>
        public static void RemoveBlock_Parallel(Block.BlockAndColor blockToRemove)
        {
            if (LevelData.Current.IsSolid(blockToRemove.Position))
                return;

            Point3D chunk = blockToRemove.Position / Block.ChunkSize;
            AddDirtyChunk_Parallel(chunk, blockToRemove, false);

            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, new Point3D(1, 0, 0));
            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, new Point3D(0, 1, 0));
            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, new Point3D(0, 0, 1));
        }


        // Called before the thread rebuild starts
        private static void AddDirtyChunk_Parallel(Point3D chunkIndex, Block.BlockAndColor blockToActOn, bool isAddRatherThanRemove)
        {
            // 1) add dirty chunk if doesn't exist
            int dirtyChunkIndexfound = DirtyChunksContains_Parallel(chunkIndex);
            // The lookup and the insert take the lock separately, so two threads marking the same
            // chunk at once can both add it; Update_Serial then skips a chunk another worker
            // already holds.
            if (dirtyChunkIndexfound < 0)
            {
                Chunk exampleChunk = LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z];
                // Decided outside the lock; any chunk closer than 100 units jumps the whole queue,
                // so many nearby edits can keep farther chunks waiting.
                bool compareFirst = Vector3.Distance(MaximinusGame.Instance.Camera.Pos, exampleChunk.Position) < 100;

                lock (DirtyChunks)
                {
                    if (compareFirst)
                        DirtyChunks.Insert(0, new DirtyChunk(chunkIndex, 0));
                    else
                        DirtyChunks.Add(new DirtyChunk(chunkIndex, 0));
                }
            }


            // 2 bis) update chunk's properties
            var chunk = LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z];
            // The block is queued on the chunk even when the chunk was already dirty, so a rebuild
            // gets every change made before its launch.
            if (isAddRatherThanRemove)
                chunk.AddDirtyNewBlock_Parallel(blockToActOn);

            else
            {
                // 2) queue remove 
                chunk.AddDirtyBlock_Parallel(blockToActOn);

                // 3) maintain global list of visible removed blocks
                // thus the hider can be updated after each frame
                if (blockToActOn.IsVisible)
                {
                    // Passed by ref; the hider keeps showing removed visible blocks until the
                    // chunk's new mesh is swapped in.
                    HiderBlocks.RegisterRemovedBlock(ref blockToActOn, chunk);
                }
            }
        }

        /// <summary>
        /// Returns the list index of the chunk, or -1 when it is not queued.
        /// </summary>
        private static int DirtyChunksContains_Parallel(Point3D chunkIndex)
        {
            lock (DirtyChunks)
            {
                for (int i = 0; i < DirtyChunks.Count; i++)
                {
                    if (DirtyChunks[i].chunkIndex == chunkIndex)
                        return i;
                }
            }
            return -1;
        }

        // simple case first, when the extracted block is positionned on a border of its chunk
        private static void CheckChunkIsDirty_Parallel(Block.BlockAndColor blockJustChanged, bool isAddRatherThanRemove, Point3D chunk, Point3D chunkOffset)
        {
            // A block is on the edge when its next cell lies in the next chunk, e.g. with size 16
            // X=15 or X=31 gives (X+1)%16==0. Only one axis is tested per call because each offset
            // has one non-zero component.
            bool isOnEdge = false;
            if (chunkOffset.X > 0 && (blockJustChanged.Position.X + 1) % Block.ChunkSize.X == 0)
                isOnEdge = true;
            else if (chunkOffset.Y > 0 && (blockJustChanged.Position.Y + 1) % Block.ChunkSize.Y == 0)
                isOnEdge = true;
            else if (chunkOffset.Z > 0 && (blockJustChanged.Position.Z + 1) % Block.ChunkSize.Z == 0)
                isOnEdge = true;

            if (isOnEdge)
            {
                Point3D neighborBlockInNeighborChunk = blockJustChanged.Position + chunkOffset;
                // Skips the neighbour chunk at the level's outer boundary, where no chunk exists.
                if (LevelData.Current.IsInside(neighborBlockInNeighborChunk))
                {
                    // The neighbour chunk always gets the change as a removal, even for an added
                    // block, so it re-checks the faces facing the shared border.
                    AddDirtyChunk_Parallel(chunk + chunkOffset, blockJustChanged, false);
                }
            }
        }



        /// <summary>
        /// Clears the queue and detaches chunks from workers while holding the queue lock, so no
        /// new launch happens in between.
        /// </summary>
        public static void Reset_Serial()
        {
            lock (DirtyChunks)
            {
                DirtyChunks.Clear();
                foreach (var rebuildThread in RebuildThread.Threads)
                {
                    rebuildThread.ChunkToRebuild = null;
                    rebuildThread.NewDataReady = false;
                }
            }
        }


        public static void Update_Serial()
        {
            // Launching is postponed while dirty chunks are being checked elsewhere.
            if (Updates.WorkingOnCheckDirtyChunks)
                return;

            lock (DirtyChunks)
            {
                // At most one chunk is launched per idle worker per call, always from the front of
                // the list.
                for (int i = RebuildThread.Threads.Length-1; i >= 0 ; i--)
                {
                    if (DirtyChunks.Count > 0 && !RebuildThread.Threads[i].Busy)
                    {
                        var dirtyChunk = DirtyChunks[0];
                        // A chunk still held by a worker stays at the front, which also blocks the
                        // chunks behind it until that worker finishes.
                        if (NotBeingRebuiltByOtherThread(dirtyChunk.Chunk))
                        {
                            RebuildThread.Threads[i].LaunchRebuild_Serial(DirtyChunks[0].Chunk);
                            DirtyChunks.RemoveAt(0);
                        }
                    }

                }
            }
        }

        private static bool NotBeingRebuiltByOtherThread(Chunk chunk)
        {
            foreach (var rebuildThread in RebuildThread.Threads)
            {
                if (rebuildThread.ChunkToRebuild == chunk)
                    return false;
            }
            return true;
        }



/// <summary>
/// One background worker per instance; ID selects its runtime builder and its ManagedThread slot (4
/// + ID). Busy means a chunk is assigned.
/// </summary>
public class RebuildThread
{
    public static RebuildThread[] Threads;

    private readonly int ID;
    public Chunk ChunkToRebuild;
    private int RebuildLaunchFrame;
    public List<Block.BlockAndColor> RemovedBlocks, AddedBlocks;
    private AutoResetEvent ResetEvent;

    public bool NewDataReady;
    public static bool AnyThreadWorking
    {
        get
        {
            foreach (var item in Threads)
                if (item.Busy)
                    return true;
            return false;
        }
    }

    public static void LoadContent()
    {
        // Two workers; Chunk.RuntimeBuilders needs at least this many entries.
        Threads = new RebuildThread[] { 
            new RebuildThread(0),
            new RebuildThread(1)
        };
    }

    BlockData.VertexDataIndexed MyBuilder;
    public bool Busy { get { return ChunkToRebuild != null; } }
    BlockData.ListOfNormalCodes normalsToCheckForNewBlock = new BlockData.ListOfNormalCodes();

    readonly string timerulerREBUILD;
    readonly string timerulerCOPY;
    readonly string timerulerREADFROMGPU;


    public RebuildThread(int id)
    {
        this.ID = id;
        this.ResetEvent = new AutoResetEvent(false);
        this.NewDataReady = false;
        // Capacity is a guess at the largest batch of blocks per shot, not a limit; the lists grow
        // past it.
        this.RemovedBlocks = new List<Block.BlockAndColor>(8 * Projectile.MaxBlocksExplodedCountPerShoot);
        this.AddedBlocks = new List<Block.BlockAndColor>(Gun.BuilderMaxAddedBlocksPerShoot * 4);

        timerulerREBUILD = "REBUILD" + ID;
        timerulerCOPY = "COPY " + ID;
        timerulerREADFROMGPU = "READ GPU " + ID;
        this.faceInfo = new FaceInfo();
        
        // new stuff next frame
        ManagedThread MyTask = new ManagedThread(4 + ID);
        MyTask.AddTask(new ThreadTask(WaitLoop));
    }

    // only the first rebuild is serial, because it is needed
    public void LaunchRebuild_Serial(Chunk chunkToRebuild)
    {
        if (MyBuilder == null)
            MyBuilder = Chunk.RuntimeBuilders[this.ID];

        // Setting ChunkToRebuild marks the worker Busy before the signal, so Update_Serial never
        // hands it a second chunk.
        this.ChunkToRebuild = chunkToRebuild;
        this.RebuildLaunchFrame = MaximinusGame.CurrentFrame;

        // duplicate new removed blocs in top thread's list
        lock (ChunkToRebuild.RemovedBlocksSinceRebuildLaunch)
        {
            // move new removed blocs in top thread's list
            // move
            foreach (var item in ChunkToRebuild.RemovedBlocksSinceRebuildLaunch)
                this.RemovedBlocks.Add(item);
            ChunkToRebuild.RemovedBlocksSinceRebuildLaunch.Clear();

            // move new added blocs in top thread's list
            // move
            foreach (var item in ChunkToRebuild.AddedBlocksSinceRebuildLaunch)
                this.AddedBlocks.Add(item);
            ChunkToRebuild.AddedBlocksSinceRebuildLaunch.Clear();
        }



        // AutoResetEvent wakes the worker exactly once per launch.
        this.ResetEvent.Set();
    }



    public void WaitLoop()
    {
        while (true)
        {
            this.ResetEvent.WaitOne();

            try
            {
                // Serializes use of the shared builder in case another thread also holds it.
                lock (MyBuilder)
                {
                    Rebuild_Parallel();
                }
            }
            catch (Exception e)
            {
                Utils.BreakDebugger(e);
                // Any failure falls back to compiling the whole chunk from scratch.
                PanicFullRebuildOnFail();
            }
        }
    }


    private void PanicFullRebuildOnFail()
    {
        try
        {
            // Full compile from the level data, ignoring the incremental lists; on a second
            // failure the worker empties them and frees itself.
            MyBuilder.Compile(this.ChunkToRebuild, false, faceInfo);
            NewDataReady = true;
            CopyNewDataIfAvailable_Parallel();
        }
        catch (Exception e)
        {
            Utils.BreakDebugger(e);
            RemovedBlocks.Clear();
            AddedBlocks.Clear();
            NewDataReady = false;
            ChunkToRebuild = null;
        }
    }

    public static bool ResettingWorld = false;

    static bool RunTimeOnlyCountVertex = false;
    static int LastCallGetDataOnFrame = -1;
    FaceInfo faceInfo;
    private void Rebuild_Parallel()
    {
        int MyVertexCount = ChunkToRebuild.VertexCount;


        // make sure we wait for our turn to read from GPU,
        // its needed, but it cuts a lot on performances
        // this is to avoid really big freeze when calling GetData!!!
        if (MyVertexCount > 0)
        {
            // Only one worker at a time may read a vertex buffer back, and not in the frame right
            // after the last read, e.g. after a read on frame 100 the next may start on frame 102.
            // The wait is a busy spin.
            lock (Threads)
            {
                // ResettingWorld breaks the wait so workers cannot stall a level reset.
                while (MaximinusGame.CurrentFrame - LastCallGetDataOnFrame <= 1 && !ResettingWorld)
                {
                    // do nothing
                }
                LastCallGetDataOnFrame = MaximinusGame.CurrentFrame;
            }
        }

        BakedVertex.RandomReset();

        // reset count with a settracking onvertex 
        // as we can still recompose with prevous unchanged vertex data

        if (MyVertexCount > 0)
        {
            try
            {
                MyBuilder.GetDataFromGPU(ChunkToRebuild);
            }
            catch (Exception e)
            {
                Maximinus.Utils.DebugOut(e);
                Maximinus.Utils.BreakDebugger();
                PanicFullRebuildOnFail();
                MaximinusGame.Debug_TimeRuler_EndMark(2 + ID, timerulerREBUILD);
                return;
            }
        }

        // Old faces are re-added one by one below, so the count restarts from zero.
        MyBuilder.ResetVertexCount();

        // FAR OUT OF SYNCS BUT SEEMS OK TILL NOW
        int vIt=0;
        // Walks the previous mesh face by face and keeps only faces still visible, so unchanged
        // geometry is not rebuilt.
        while (vIt < MyVertexCount)
        {
            faceInfo.IndexOfFirstVertex = vIt;
            MyBuilder.VertexData.UnbakeFaceInfo(faceInfo);
            if (faceInfo.StillVisible)
            {
                MyBuilder.ReArrangeFace(faceInfo);
                MyBuilder.EndAddFace();
            }

            vIt += MyBuilder.VertexPerFace;
        }

        Point3D removedBlockTemp, removedBlockPosInChunk;
        byte removedBlockType;
        Point3D chunkMaxPos = new Point3D(ChunkToRebuild.PositionInt.X + Block.ChunkSize.X - 1,
                                        ChunkToRebuild.PositionInt.Y + Block.ChunkSize.Y - 1,
                                        ChunkToRebuild.PositionInt.Z + Block.ChunkSize.Z - 1);

        for (int i = 0; i < RemovedBlocks.Count; i++)
        {
            normalsToCheckForNewBlock.Clear();

            removedBlockTemp = RemovedBlocks[i].Position;
            // Logic
            // if removedBlockTemp is in chunk, test all side
            // if removedBlockTemp is not in the chunk, compute the nearest border of chunk. Is this block solid ? comparetype with it ...

            if (Chunk.IsNotInSameChunk(ref removedBlockTemp, ChunkToRebuild))
            {
                Point3D neighborInMyChunk;
                neighborInMyChunk.X = Math.Max(ChunkToRebuild.PositionInt.X, Math.Min(chunkMaxPos.X, removedBlockTemp.X));
                neighborInMyChunk.Y = Math.Max(ChunkToRebuild.PositionInt.Y, Math.Min(chunkMaxPos.Y, removedBlockTemp.Y));
                neighborInMyChunk.Z = Math.Max(ChunkToRebuild.PositionInt.Z, Math.Min(chunkMaxPos.Z, removedBlockTemp.Z));

                // the color code doesn't count it is just used for type comparison
                removedBlockType = (byte)LevelData.Current.Get(neighborInMyChunk);
                normalsToCheckForNewBlock.Add(Block.Vertex.CodeFromNormal(removedBlockTemp - neighborInMyChunk));

                // update initial one to neighbor 
                removedBlockPosInChunk.X = neighborInMyChunk.X - ChunkToRebuild.PositionInt.X;
                removedBlockPosInChunk.Y = neighborInMyChunk.Y - ChunkToRebuild.PositionInt.Y;
                removedBlockPosInChunk.Z = neighborInMyChunk.Z - ChunkToRebuild.PositionInt.Z;
                removedBlockTemp.X = neighborInMyChunk.X;
                removedBlockTemp.Y = neighborInMyChunk.Y;
                removedBlockTemp.Z = neighborInMyChunk.Z;
            }
            else // is in same chunk
            {
                // Treats the removed cell as empty so every neighbour face toward it can be
                // exposed.
                removedBlockType = 15; // simulates air

                removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
                removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
                removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;

                // test all side
                normalsToCheckForNewBlock.Add((byte)3);
                normalsToCheckForNewBlock.Add((byte)1);
                normalsToCheckForNewBlock.Add((byte)5);

                // Positive directions are skipped on the chunk's max edge because that neighbour
                // lies in the next chunk, which gets its own dirty entry.
                if (removedBlockTemp.X != chunkMaxPos.X)
                    normalsToCheckForNewBlock.Add((byte)2);
                if (removedBlockTemp.Y != chunkMaxPos.Y)
                    normalsToCheckForNewBlock.Add((byte)0);
                if (removedBlockTemp.Z != chunkMaxPos.Z)
                    normalsToCheckForNewBlock.Add((byte)4);
            }

            MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild,      // which chunk
                                                    ref removedBlockPosInChunk, ref removedBlockTemp,     // relative and absolute pos
                                                    ref removedBlockType,           // the block type, it's not done by it's id but only position in chunk, as array has been resized
                                                    normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);
        }

        // Added blocks reuse one direction list for both the block and its neighbours.
        normalsToCheckForNewBlock.Clear();
        normalsToCheckForNewBlock.Add((byte)3);
        normalsToCheckForNewBlock.Add((byte)1);
        normalsToCheckForNewBlock.Add((byte)5);

        for (int i = 0; i < AddedBlocks.Count; i++)
        {
            removedBlockType = (byte)AddedBlocks[i].ColorCode;
            removedBlockTemp.X = this.AddedBlocks[i].Position.X;
            removedBlockTemp.Y = this.AddedBlocks[i].Position.Y;
            removedBlockTemp.Z = this.AddedBlocks[i].Position.Z;
            removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
            removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
            removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;

            MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild,      // which chunk
                                                     ref removedBlockPosInChunk, ref removedBlockTemp,     // relative and absolute pos
                                                     ref removedBlockType,           // the block type, it's not done by it's id but only position in chunk, as array has been resized
                                                     normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);

            // check the blocks around
            foreach (var normalC in normalsToCheckForNewBlock.Data)
            {
                if (normalC == 6 /* Block.normalCode.Null*/)
                    continue;
                // Steps against each normal to reach the neighbour whose face may now be hidden;
                // neighbours outside this chunk are left alone.
                removedBlockTemp.X = this.AddedBlocks[i].Position.X - BlockData.VertexData.normalsP3[normalC].X;
                removedBlockTemp.Y = this.AddedBlocks[i].Position.Y - BlockData.VertexData.normalsP3[normalC].Y;
                removedBlockTemp.Z = this.AddedBlocks[i].Position.Z - BlockData.VertexData.normalsP3[normalC].Z;

                if (Chunk.IsNotInSameChunk(ref removedBlockTemp, ChunkToRebuild))
                    continue;

                removedBlockType = (byte)LevelData.Current.Get(removedBlockTemp);
                // update initial one to neighbor 
                removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
                removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
                removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;

                // we also need to relocalize in our chunk for the initial block
                MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild,      // which chunk
                                                        ref removedBlockPosInChunk, ref removedBlockTemp,     // relative and absolute pos
                                                        ref removedBlockType,           // the block type, it's not done by it's id but only position in chunk, as array has been resized
                                                        normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);
            }
        }

        // Upload happens on this worker thread right after the rebuild.
        NewDataReady = true;
        CopyNewDataIfAvailable_Parallel();
    }


    /// <summary>
    /// Uploads the new mesh, swaps buffers, then frees the worker. Clearing ChunkToRebuild must
    /// stay last since it is what lets Update_Serial launch again.
    /// </summary>
    public void CopyNewDataIfAvailable_Parallel()
    {
        MyBuilder.SendDataToGPU(ChunkToRebuild);
        ChunkToRebuild.SwitchVBI();

        // we need to keep making discarded fakerender blocks appear
        // even though vbi has been rebuilt.
        // so this have to be done after discarding the new vbi
        // however that will miss starting frame which will remain hidden

        // In fact we should also keep appearing removed blocks by chunk effects
        // because of the time elapsed between remove and rebuild of vbi:
        // a block hidden could appear again just after rebuild
        HiderBlocks.DiscardRemovedBlocks(ChunkToRebuild, ref RebuildLaunchFrame);

        RemovedBlocks.Clear();
        AddedBlocks.Clear();

        NewDataReady = false;
        ChunkToRebuild = null;
    }


}
    	}
}
