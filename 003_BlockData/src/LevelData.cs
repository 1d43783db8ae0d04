/*
 * Holds the currently loaded block level: its size, the per-column block storage and the chunk
 * grid, plus the static machinery that loads levels on a worker thread. LoadContent must run
 * first, because it stores the callbacks, device and content manager that loading relies on.
 * Load_SetThreadedEvent records a level index and wakes ReadTask, which loads the level through
 * the level content manager. The content reader then builds a LevelData whose constructor parses
 * the header, publishes itself as Current and calls the read callback. Block queries treat any
 * position outside the level as Empty, and RecentExplosions tracks short-lived blast points that
 * decide which blocks need their shading recomputed.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BlockData
{
    public class LevelData
    {
        public const int ThreadAffinityDraw = 1;
        public const int ThreadAffinityRead = 3;
        public const int ThreadAffinityUpdate = 3;
        public const int ThreadAffinityRebuild1 = 4;
        public const int ThreadAffinityRebuild2 = 5;

        /// <summary>
        /// True only once a level is published and its worldDataReady flag has been set; the
        /// constructor starts that flag as false.
        /// </summary>
        public static bool ReadyForDisplay { get { return Current != null && Current.worldDataReady; } }

        /// <summary>
        /// The constructor sets this before ReadCallback runs, so the callback and the Column
        /// helpers that read LevelData.Current see the level being loaded.
        /// </summary>
        public static LevelData Current = null;
        static bool loading = false;
        /// <summary>
        /// Also true before any level exists, and for the whole of each ReadTask pass.
        /// </summary>
        public static bool Loading { get { return Current == null || loading; } }

        public readonly Point3D Size;

        // structure de type 3D array of 16x16x16 chunks readily read and transmitted by GPU
        public readonly Point3D SizeOfChunkArray;
        public readonly int ChunkCount;
        public readonly int InitialVertexCount;
        public readonly int LongestDimensionInChunkArray;

        /// <summary>
        /// One Column per (x, z). Column is a struct, so data[x, z].Set changes the array element
        /// in place.
        /// </summary>
        readonly Column[,] data; // rle

        public Column[,] Data { get { return data; } }
        public readonly Chunk[,,] Chunks; // plusieurs chunk ne se recouvrent pas, et partagent donc leurs bord maintenant

        /// <summary>
        /// Kept after the header is parsed, so the stream stays reachable through this field while
        /// ReadCallback runs.
        /// </summary>
        public ContentReader input;
        public bool worldDataReady = false;
        static ReadCB ReadCallback = null;

        public BuildMessageCallback buildMessageCB = null;

        public LevelData(ContentReader input)
        {
            {
                this.input = input;
                // Header order is size X, Y, Z, then the initial vertex count, then chunk array X,
                // Y, Z; the stream must follow exactly this order.
                Size = new Point3D(input.ReadInt32(), input.ReadInt32(), input.ReadInt32());

                data = new Column[Size.X, Size.Z]; // rle, partial occupation par chunks

                worldDataReady = false;

                InitialVertexCount = input.ReadInt32();

                SizeOfChunkArray = new Point3D(input.ReadInt32(), input.ReadInt32(), input.ReadInt32());
                // Example: 4 x 2 x 8 chunks give 8.
                LongestDimensionInChunkArray = Math.Max(Math.Max(SizeOfChunkArray.X, SizeOfChunkArray.Y), SizeOfChunkArray.Z);

                Chunks = new Chunk[SizeOfChunkArray.X, SizeOfChunkArray.Y, SizeOfChunkArray.Z]; // more chunks == less visibility conservation == lower perfs
                ChunkCount = SizeOfChunkArray.X * SizeOfChunkArray.Y * SizeOfChunkArray.Z;

                Current = this;

                // LoadContent must have stored this delegate beforehand, because calling a null
                // delegate throws.
                ReadCallback();

                // When the reader is flagged as reading a non-level asset, Current is cleared
                // again after the callback has run.
                if (LevelReader.ReadingNonLevel)
                    Current = null; // will be set to non-null by reload if needed
            }
        }

        static int DeferredLevelIndexToLoad = -1;
        /// <summary>
        /// Each Set releases one waiting ReadTask; several Set calls made before it wakes count as
        /// one, and the last index stored is the one loaded.
        /// </summary>
        static System.Threading.AutoResetEvent readEvent = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// The index is written before the signal so the woken thread reads the new value.
        /// </summary>
        public static void Load_SetThreadedEvent(int newIndex)
        {
            DeferredLevelIndexToLoad = newIndex;
            readEvent.Set();
        }

        public bool IsInside(Point3D block)
        {
            return IsInside(block.X, block.Y, block.Z);
        }

        public bool IsInside(int blockX, int blockY, int blockZ)
        {
            return (blockX >= 0) && (blockY >= 0) && (blockZ >= 0) && (blockX < Size.X) && (blockY < Size.Y) && (blockZ < Size.Z);
        }

        public Block.Type Get(Point3D block)
        {
            return Get(block.X, block.Y, block.Z);
        }
        /// <summary>
        /// The bounds check keeps x and z inside the data array; a y beyond a column's stored bytes
        /// is handled by Column.Get, which returns Empty.
        /// </summary>
        public Block.Type Get(int x, int y, int z)
        {
            // la structure glissante doit renvoyer le palier exact!!! et non celui du chunk abandonné --> reinitialiser le rle a 0
            if (!IsInside(x, y, z))
                return Block.Type.Empty;

            return data[x, z].Get(y);
        }

        /// <summary>
        /// Writes outside the level are ignored.
        /// </summary>
        public void Set(Point3D block, Block.Type newType)
        {
            if (IsInside(block))
                data[block.X, block.Z].Set(block.Y, newType);
        }

        /// <summary>
        /// Writes outside the level are ignored, as in the Point3D overload.
        /// </summary>
        public void Set(int x, int y, int z, Block.Type newType)
        {
            if (IsInside(x, y, z))
                data[x, z].Set(y, newType);
        }


        // return current block
        public void ComputeAmbientOcclusionLength(Vector3 startPosFloat, ref Vector3 directionNormalized, out int ambientOcclusionDistance)
        {
            // Marches along the direction one unit step at a time and finds each sampled cell by
            // truncating to int. It reports the step number of the first solid cell, or
            // AmbientInfluenceRadius when none is hit. The first sample is already one step away,
            // so the start cell is never tested, and directionNormalized is not changed.
            startPosFloat = startPosFloat + directionNormalized;

            int x = (int)startPosFloat.X;
            int y = (int)startPosFloat.Y;
            int z = (int)startPosFloat.Z;

            // -100 marks that no cell has been sampled yet, so the first cell is tested.
            int x_old = -100;
            int y_old = -100;
            int z_old = -100;

            for (int i = 1; i <= Block.Shading.AmbientInfluenceRadius; i++)
            {
                // Consecutive samples can fall in the same cell; solidity is tested only when the
                // cell changes.
                if (x != x_old || y != y_old || z != z_old)
                {
                    // changement de block
                    if (IsSolid(x, y, z))
                    {
                        // i counts steps taken, so a solid cell at the first sample gives 1.
                        ambientOcclusionDistance = i;

                        return;
                    }
                }

                x_old = x;
                y_old = y;
                z_old = z;

                startPosFloat = startPosFloat + directionNormalized;

                x = (int)startPosFloat.X;
                y = (int)startPosFloat.Y;
                z = (int)startPosFloat.Z;
            }

            ambientOcclusionDistance = Block.Shading.AmbientInfluenceRadius;
        }

        public bool IsSolid(Point3D p, out Block.Type type)
        {
            type = Get(p);
            return type != Block.Type.Empty;
        }

        public bool IsSolid(Point3D p)
        {
            return Get(p) != Block.Type.Empty;
        }

        public bool IsSolid(int x, int y, int z)
        {
            return Get(x, y, z) != Block.Type.Empty;
        }

        /// <summary>
        /// Tests the 27 cells from p - 1 to p + 1 on each axis, p included, and stops at the first
        /// solid one.
        /// </summary>
        public bool IsSolidInNeighborhood(Point3D p, int neighborhoodLength)
        {
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        if (IsSolid(p + new Point3D(x, y, z)))
                            return true;
                    }
            return false;
        }


        public static Point3D BlockIndexFromFloatPosition(Vector3 position)
        {
            return Point3D.ConvertFromFloat(position);
        }

#region EMISSION SCATTERING EXPLOSION DATA

        // propagation de l'influence du soleil (x < 0) et explosion (portée constante)

        // explosion radius effect
        public static readonly int BlastRadius = 7;
        public static readonly int ImplosionRadius = 5;

        /// <summary>
        /// Ranges read by CloseEnoughForRecomputeShading: each blast radius plus the ambient
        /// radius, and for blocks below the centre, the blast radius plus the sun radius.
        /// </summary>
        public static readonly int MaxDistanceFromExplosionForRecomputeShading = Block.Shading.AmbientInfluenceRadius + BlastRadius;
        public static readonly int MaxDistanceFromImplosionForRecomputeShading = Block.Shading.AmbientInfluenceRadius + ImplosionRadius;

        public static readonly int MaxDistanceYFromExplosionForSunRayInfluence = Block.Shading.SunInfluenceRadius + BlastRadius;
        public static readonly int MaxDistanceYFromImplosionForSunRayInfluence = Block.Shading.SunInfluenceRadius + ImplosionRadius;

        public class RecentExplosions
        {
            // emission scattering
            public static readonly float MaxTime = 0.5f;
            /// <summary>
            /// (int)(0.5 / 0.0333) = (int)15.015 = 15 frames.
            /// </summary>
            public static readonly int MaxFrames = (int)(MaxTime / 0.0333f);
            public static readonly int MaxFramesImplosions = 30; // ensure multiple of 3

            /// <summary>
            /// Entries 0 to Count - 1 of Data are the live ones; later slots hold stale values.
            /// </summary>
            public static int Count = 0;
            public static int CountImplosions = 0;
            /// <summary>
            /// Each entry holds the block centre in XYZ and its age in frames in W.
            /// </summary>
            public static Vector4[] Data;
            public static Vector4[] DataImplosions;

            public static void Load()
            {
                // Both arrays have six slots, and unused slots start with W = -1.
                Data = new Vector4[6];
                DataImplosions = new Vector4[Data.Length];

                Count = 0;
                CountImplosions = 0;

                for (int i = 0; i < Data.Length; i++)
                {
                    Data[i] = new Vector4(Vector3.Zero, -1);
                    DataImplosions[i] = new Vector4(Vector3.Zero, -1);
                }
            }

            public static void AddExplosion_Parallel(Point3D blockCenter)
            {
                // The last slot is never filled, so at most 5 of the 6 entries are in use. The
                // check runs inside the lock, so racing callers cannot go past it.
                lock (Data)
                {
                    if (Count >= Data.Length - 1)
                        return;

                    // Adding 0.5 moves the point to the centre of the block, and W starts just
                    // above zero as the entry's age.
                    Data[Count++] = new Vector4(blockCenter.ToVector3 + Vector3.One * 0.5f, 0.001f);
                }
            }

            public static void AddImplosion_Parallel(Point3D blockCenter)
            {
                // Uses the same lock object as AddExplosion_Parallel, so adds of either kind and
                // Update_Serial never run at the same time.
                lock (Data)
                {
                    if (CountImplosions >= DataImplosions.Length - 1)
                        return;

                    DataImplosions[CountImplosions++] = new Vector4(blockCenter.ToVector3 + Vector3.One * 0.5f, 0.001f);
                }
            }

            /// <summary>
            /// Ages every live entry by slowMoFactor and moves the survivors to the front in their
            /// original order. At slowMoFactor 1, an explosion added with W = 0.001 survives 14
            /// updates and is dropped on the 15th, when W reaches 15.001.
            /// </summary>
            public static void Update_Serial(GameTime gameTime, float slowMoFactor)
            {
                lock (Data)
                {
                    int count = 0;
                    for (int i = 0; i < Count; i++)
                    {
                        Data[i].W += 1 * slowMoFactor;
                        if (Data[i].W < MaxFrames)
                            Data[count++] = Data[i];
                    }
                    Count = count;

                    count = 0;
                    for (int i = 0; i < CountImplosions; i++)
                    {
                        DataImplosions[i].W += 1 * slowMoFactor;
                        if (DataImplosions[i].W < MaxFramesImplosions)
                            DataImplosions[count++] = DataImplosions[i];
                    }
                    CountImplosions = count;
                }
            }

            /// <summary>
            /// True when the block lies in a box around any live entry. The box is bounded on X and
            /// Z by the recompute range. On Y it reaches up by that range, and down by the sun
            /// range; for implosions it also reaches down by the recompute range.
            /// </summary>
            public static bool CloseEnoughForRecomputeShading(Point3D block)
            {
                for (int i = 0; i < Count; i++)
                {
                    Vector4 current = Data[i];
                    // Casting the centre back to int drops the added 0.5 and gives the block
                    // coordinates for non-negative positions.
                    Point3D diff = new Point3D(
                        block.X - (int)current.X,
                        block.Y - (int)current.Y,
                        block.Z - (int)current.Z);

                    if (Math.Abs(diff.X) < MaxDistanceFromExplosionForRecomputeShading
                        && Math.Abs(diff.Z) < MaxDistanceFromExplosionForRecomputeShading)
                    {
                        // Example: with an explosion at y = 20, a block at y = 15 has diff.Y = -5,
                        // fails this test and is checked against the sun range below.
                        if (diff.Y >= 0 && diff.Y < MaxDistanceFromExplosionForRecomputeShading)
                            return true;

                        if (diff.Y < 0 && diff.Y > -MaxDistanceYFromExplosionForSunRayInfluence)
                            // sun can influence if -7 (add 7) beebing the explosion block
                            // ou plus pour tous les blocks -> 15 elementBlock
                            return true;
                    }
                }

                for (int i = 0; i < CountImplosions; i++)
                {
                    Vector4 current = DataImplosions[i];
                    Point3D diff = new Point3D(
                        block.X - (int)current.X,
                        block.Y - (int)current.Y,
                        block.Z - (int)current.Z);

                    if (Math.Abs(diff.X) < MaxDistanceFromImplosionForRecomputeShading
                        && Math.Abs(diff.Z) < MaxDistanceFromImplosionForRecomputeShading)
                    {
                        if (Math.Abs(diff.Y) < MaxDistanceFromImplosionForRecomputeShading)
                            return true;

                        if (diff.Y < 0 && diff.Y > -MaxDistanceYFromImplosionForSunRayInfluence)
                            // sun can influence if -7 (add 7) beebing the explosion block
                            // ou plus pour tous les blocks -> 15 elementBlock
                            return true;
                    }
                }

                return false;
            }
        }
#endregion

#region Content Managment
        public static string LoadString = "";
        public delegate void callback();
        public delegate void ReadCB();

        // bridging of parameters to content of level reader which gets here loaded from 
        public static GraphicsDevice Device;
        public static ContentManager ContentManagerLevel;
        public static readonly object ReLoadLock = new object();

        public static callback StartReadLevelCB = null;

        public static float ProgressRatio = 0;

        public delegate void BuildMessageCallback(string message);

        /// <summary>
        /// Must run before any level is read. It stores ReadCallback, which the LevelData
        /// constructor calls, the graphics device that vertex buffers are created on, and the
        /// content manager that ReadTask loads through. The shading tables are computed before
        /// Block.PreCompute.
        /// </summary>
        public static void LoadContent(
            Microsoft.Xna.Framework.Game game,
            Effect Effect,
            DirectionalLight dirLight0,
            DirectionalLight dirLight1, DirectionalLight dirLight2, Vector3 diffuseColor, Vector3 emissiveColor, Vector3[] blockColors, // block type color mapping effect
            callback startReadLevelCB,
            Chunk.RegisterDirtyChunkCB registerDirtyChunkCB,
            Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopyCB newChunkThreadedCB_ReadAndLaunchParallelCopy,
            ReadCB readCB,
            int dirtyBlocksPerChunkListInitialCount,
            int builderMaxAddedBlocksPerShoot
            )
        {
            Block.Shading.PreCompute(); // independant of level size, only block type LUT
            ReadCallback = readCB; // called after read to banter upper class the end of IO activity

            Block.PreCompute(Effect, dirLight0, dirLight1, dirLight2, diffuseColor, emissiveColor, blockColors);

            Device = game.GraphicsDevice;
            // A separate manager with the game's services and root, so ReadTask can unload level
            // content without unloading the game's own assets.
            ContentManagerLevel = new ContentManager(game.Content.ServiceProvider, game.Content.RootDirectory);

            StartReadLevelCB = startReadLevelCB;

            Chunk.LoadContentRuntime(Effect, registerDirtyChunkCB, newChunkThreadedCB_ReadAndLaunchParallelCopy, dirtyBlocksPerChunkListInitialCount, builderMaxAddedBlocksPerShoot);

            RecentExplosions.Load();
        }

        /// <summary>
        /// Runs forever on a worker thread and loads one level per signal. A failed load is retried
        /// once; a second failure is written out and the thread waits for the next signal.
        /// </summary>
        public static void ReadTask()
        {
            while (true)
            {
                // Blocks until Load_SetThreadedEvent signals. loading stays true from here until
                // the pass ends, even when both attempts fail.
                readEvent.WaitOne();

                loading = true;
                try
                {
                    // Index 3 loads "Levels/L3"; the level reader builds the LevelData, which
                    // stays reachable through Current after the manager is unloaded.
                    LevelData.ContentManagerLevel.Load<LevelData>("Levels/L" + LevelData.DeferredLevelIndexToLoad.ToString("0"));
                    LevelData.ContentManagerLevel.Unload();
                }
                catch (Exception e)
                {
                    System.Console.Write(e);
                    try
                    {
                        LevelData.ContentManagerLevel.Load<LevelData>("Levels/L" + LevelData.DeferredLevelIndexToLoad.ToString("0"));
                        LevelData.ContentManagerLevel.Unload();
                    }
                    catch (Exception e2)
                    {
                        System.Console.Write(e2);
                    }
                }

                // Runs after every pass, whether the load worked or not, calling the chunk
                // callback with null, null and -1.
                if (Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy != null)
                    Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy(null, null, -1);

                System.GC.Collect();
                loading = false;
            }
        }

        #endregion

        /// <summary>
        /// Sums only non-null chunks whose Ready flag is set, so chunks still being built are left
        /// out.
        /// </summary>
        public int VertexCount
        {
            get
            {
                int ret = 0;
                if (this.Chunks != null)
                    foreach (Chunk chunk in Chunks)
                        if (chunk != null && chunk.Ready)
                            ret += chunk.VertexCount;
                return ret;
            }
        }
        /// <summary>
        /// Same filter as VertexCount: only ready, non-null chunks count.
        /// </summary>
        public int SizeVertexBuffer
        {
            get
            {
                int ret = 0;
                if (this.Chunks != null)
                    foreach (Chunk chunk in Chunks)
                        if (chunk != null && chunk.Ready)
                            ret += chunk.SizeVertexBuffer;
                return ret;
            }
        }

        /// <summary>
        /// Same filter again, summing reserved rather than used buffer sizes.
        /// </summary>
        public int SizeVertexBufferReserved
        {
            get
            {
                int ret = 0;
                if (this.Chunks != null)
                    foreach (Chunk chunk in Chunks)
                        if (chunk != null && chunk.Ready)
                            ret += chunk.SizeVertexBufferReserved;
                return ret;
            }
        }
    }

}
