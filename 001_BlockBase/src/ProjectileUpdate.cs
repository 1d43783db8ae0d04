/*
 * Builds the spherical set of block offsets a cannon blast clears, and advances live projectiles
 * each frame. UpdateThisProjectile_Parallel dispatches by type: builder shots place their block
 * once a quarter of their lifetime has passed, emitters leave a trail, and cannon and machine-gun
 * shots go through UpdateCollidableProjectile_Parallel. That method turns the frame's time span
 * into whole block steps, tests players first and then each step against the level, and hands hits
 * to the handlers in Projectile.cs. LoadContent must run before any explosion, because it sizes
 * the offset and visibility arrays those handlers index together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BlockData;
using Type = BlockData.Block.Type;
using BlockAndColor = BlockData.Block.BlockAndColor;

using Maximinus;

namespace BlockBase
{
    public partial class Projectile
    {
        /// <summary>
        /// Per-offset visibility captured by a cannon blast, with the same length and order as
        /// SurroundingOffsets.
        /// </summary>
        private static bool[] SurroundingWasVisible;
        private static Point3D[] SurroundingOffsets;
        /// <summary>
        /// Scratch point reused by both explosion loops, so blasts are processed one at a time.
        /// </summary>
        private static Point3D explodedNeighbor;
        public static int MaxBlocksExplodedCountPerShoot { get { return SurroundingOffsets.Length; } }
        /// <summary>
        /// Builder blocks already shot but not yet placed. An entry is removed when its projectile
        /// writes the block into the level.
        /// </summary>
        public static System.Collections.Generic.List<BlockAndColor> CreatedBlocksNotYetCommitted;

        public static void LoadContent(Effect Effect)
        {
            List<Point3D> sameRad = new List<Point3D>();
            List<Point3D> onRad = new List<Point3D>();
            int intRad = BlockData.LevelData.BlastRadius;
            sameRad.Clear();
            // Scans the cube of half-width BlastRadius + 1 and keeps offsets whose length is
            // strictly below BlastRadius. With radius 2 it keeps the center, 6 face, 12 edge
            // (≈1.41) and 8 corner (≈1.73) offsets, 27 in all. (2,0,0), with length exactly 2, is
            // left out.
            for (int x = -intRad - 1; x <= intRad + 1; x++)
            {
                for (int y = -intRad - 1; y <= intRad + 1; y++)
                {
                    for (int z = -intRad - 1; z <= intRad + 1; z++)
                    {
                        Point3D thisPos = new Point3D(x, y, z);

                        float lenThisPos = thisPos.ToVector3.Length();

                        if (lenThisPos < intRad)
                        {
                            sameRad.Add(thisPos);
                        }

                        if ((int)lenThisPos == intRad)
                        {
                            onRad.Add(thisPos);
                        }
                    }
                }
            }

            SurroundingOffsets = sameRad.ToArray();

            SurroundingWasVisible = new bool[SurroundingOffsets.Length];

            DrawAiming.CannonRayLeft = new VertexRay[100]; //initial rayCount
            // The up ray is sized from the left one, so both buffers always hold the same number
            // of vertices.
            DrawAiming.CannonRayUp = new VertexRay[DrawAiming.CannonRayLeft.Length];
        }

        public static void LoadContent_Finalize()
        {
            // Must run before any builder update, since those remove entries from this list.
            // Capacity is four times the builder's per-shot block limit.
            Projectile.CreatedBlocksNotYetCommitted = new List<BlockAndColor>(Gun.BuilderMaxAddedBlocksPerShoot * 4);
        }

        #region Update

        public static void UpdateThisProjectile_Parallel(SpecialBlocks.Vertex.Type type, ref SpecialBlocks.Vertex projectileVertex,
            out bool dead)
        {
            if (type == SpecialBlocks.Vertex.Type.BuilderProjectile)
            {
                // This passes on every frame after a quarter of the builder's lifetime, so the
                // flag checked below keeps placement to one time only.
                if (SpecialBlocks.GameTimeUnpaused - projectileVertex.StartTime > SpecialBlocks.Vertex.LifeTimes[(int)SpecialBlocks.Vertex.Type.BuilderProjectile] / 4)
                {
                    // Info packs the block type in bits 4–7 and a placed flag from bit 11 up. For
                    // Info 0x35 the type is (0x35 >> 4) & 0xf = 3 and the flag is 0. Adding 2^11
                    // later makes info >> 11 equal 1.
                    int info = (int)projectileVertex.Info;
                    int beenAdded = info >> 11;
                    if (beenAdded == 0)
                    {
                        // The placement point uses only the initial position and velocity at the
                        // quarter-lifetime mark, not the current game time.
                        Vector3 center = projectileVertex.InitialPosition + projectileVertex.InitialVelo * SpecialBlocks.Vertex.LifeTimes[(int)SpecialBlocks.Vertex.Type.BuilderProjectile] / 4;
                        BlockData.Point3D centerPoint = BlockData.Point3D.FromVector3(center);
                        Type blockType = (Type)((info >> 4) & 0xf);
                        LevelData.Current.Set(centerPoint, blockType);

                        // The result of Gun.NotYetCommitted is used as the index of the pending
                        // entry to drop.
                        Projectile.CreatedBlocksNotYetCommitted.RemoveAt(Gun.NotYetCommitted(centerPoint));
                        projectileVertex.Info = projectileVertex.Info + BlockData.Block.PowersOf2[11];

                        ChunkRebuild.AddBlock_Parallel(new BlockAndColor(centerPoint, blockType, 0, 0, false));
                    }
                }
                // Builder projectiles are never reported dead here, whether placed or not.
                dead = false;
                return;
            }

            if (type == SpecialBlocks.Vertex.Type.ParticleEmitter)
            {
                // Emitters trail over the span travelled since last frame and never die here.
                Vector3 start = projectileVertex.ComputePositionWithGameTime((float)SpecialBlocks.GameTimeUnpausedPrevious);
                Vector3 end = projectileVertex.ComputePositionWithGameTime((float)SpecialBlocks.GameTimeUnpaused);
                Vector3 dir = end - start;


                AddParticlesProjTrail(5, start, end, dir, false);
                dead = false;
                return;
            }

            if (!IsCollidable(type))
            {
                Utils.BreakDebugger();
                dead = false;
                return;
            }

            UpdateCollidableProjectile_Parallel(type, ref projectileVertex, (float)SpecialBlocks.GameTimeUnpausedPrevious, (float)SpecialBlocks.GameTimeUnpaused, out dead);
        }

        public static void UpdateCollidableProjectile_Parallel(SpecialBlocks.Vertex.Type type, ref SpecialBlocks.Vertex projectileVertex,
            float gameTimePreviousParameter, float gameTimeCurrentParameter,
            out bool dead)
        {
            // Time before launch is clamped away, and a span with no forward time does nothing.
            if (gameTimePreviousParameter < projectileVertex.StartTime)
                gameTimePreviousParameter = projectileVertex.StartTime;
            if (gameTimePreviousParameter >= gameTimeCurrentParameter)
            {
                dead = false;
                return;
            }

            float previousElapsedGunTime = gameTimePreviousParameter - projectileVertex.StartTime;
            float currentElapsedGunTime = gameTimeCurrentParameter - projectileVertex.StartTime;
            // Elapsed times are truncated to whole block steps. With a step time of 0.01, elapsed
            // 0.025 and 0.047 give steps 2 and 4. A frame that stays within one step yields a
            // zero-length ray and returns below.
            int previousPos = (int)(previousElapsedGunTime / SpecialBlocks.CannonProjTimeNeededToMoveOneBlock);
            int currentPos = (int)(currentElapsedGunTime / SpecialBlocks.CannonProjTimeNeededToMoveOneBlock);

            Vector3 rayStart = projectileVertex.ComputePositionWithElapsedTime(previousPos * SpecialBlocks.CannonProjTimeNeededToMoveOneBlock);
            Vector3 rayEnd = projectileVertex.ComputePositionWithElapsedTime(currentPos * SpecialBlocks.CannonProjTimeNeededToMoveOneBlock);

            Vector3 rayDir = rayEnd - rayStart;
            float rayLen = rayDir.Length();
            if (rayLen <= 0)
            {
                dead = false;
                return;
            }

            try
            {
                rayDir /= rayLen;
            }
            catch (Exception)
            {
                Utils.BreakDebugger();
                dead = false;
                return;
            }

            if (float.IsNaN(rayDir.X))
            {
                Utils.BreakDebugger();

                dead = false;
                return;
            }

            // Players are tested before blocks, so a span that crosses both a player and a wall
            // ends at the player.
            foreach (Player player in Player.Instances)
            {
                Vector3 collisionBlockCenter;
                if (player.Movement.CheckCollisionProjectile_Parallel(type, ref projectileVertex, rayStart, rayDir, rayLen, out collisionBlockCenter))
                {
                    dead = true;

                    // A machine-gun hit on a player spawns debris with code 1. A cannon hit stays
                    // alive in a network game and is marked dead otherwise, with no explosion
                    // spawned here in either case.
                    if (type == SpecialBlocks.Vertex.Type.MachineGunProjectile)
                    {
                        HandleMachineGunProjectileCollision_Parallel(BlockData.Point3D.ConvertFromFloat(collisionBlockCenter), 1, rayDir);
                    }
                    else
                    {
                        if (type == SpecialBlocks.Vertex.Type.CannonProjectile && NetGame.IsNetworkGame)
                            dead = false;
                    }
                    return;
                }
            }

            // Walks each step from previousPos to one past currentPos, so the next step's block is
            // also tested. Any point below Y 0 counts as floor.
            for (int i = previousPos; i <= currentPos + 1; i++)
            {
                Vector3 rayCurrentTip = projectileVertex.ComputePositionWithElapsedTime(i * SpecialBlocks.CannonProjTimeNeededToMoveOneBlock);
                BlockData.Point3D rayCurrentPoint = BlockData.Point3D.FromVector3(rayCurrentTip);

                if (rayCurrentPoint.Y < 0 || LevelData.Current.IsSolid(rayCurrentPoint))
                {
                    switch (type)
                    {
                        case SpecialBlocks.Vertex.Type.CannonProjectile:
                            HandleCannonProjectileCollision_Parallel(rayCurrentPoint, rayDir);
                            break;
                        case SpecialBlocks.Vertex.Type.MachineGunProjectile:
                            Type colBlock = LevelData.Current.Get(rayCurrentPoint);
                            // Dirt and stone give particle code 2; every other block gives 1.
                            int colorForGraySand_Else1 = colBlock == Type.T4dirt || colBlock == Type.T11stone ? 2 : 1;
                            HandleMachineGunProjectileCollision_Parallel(rayCurrentPoint, colorForGraySand_Else1, rayDir);
                            break;
                    }
                    dead = true;
                    return;
                }
            }
            dead = false;

            // A cannon shot that survives leaves a trail once more than 0.1 has elapsed since
            // launch.
            if (type == SpecialBlocks.Vertex.Type.CannonProjectile)
            {
                float totalTimeObject = gameTimeCurrentParameter - projectileVertex.StartTime;
                if (totalTimeObject > 0.1f)
                {
                    AddParticlesProjTrail(5, rayStart, rayEnd, rayDir, false);
                }
            }
        }

        /// <summary>
        /// Uses interpolation amounts 0, -1/n, …, -(n-1)/n, which lie behind posStartOfFrame,
        /// opposite the direction of travel. With 5 particles the amounts 0, -0.2, -0.4, -0.6 and
        /// -0.8 cover 80% of one frame's segment behind the start.
        /// </summary>
        public static void AddParticlesProjTrail(int trailPerFrame, Vector3 posStartOfFrame, Vector3 posEndOfFrame, Vector3 posTranslation, bool isSpecialWhite)
        {
            for (int times = 0; times < trailPerFrame; times++)
            {
                ParticleBlocks.Add_Parallel(
                    SpecialBlocks.Vertex.NewParticleProjTrail(Vector3.Lerp(posStartOfFrame, posEndOfFrame, -(float)times / trailPerFrame), posTranslation, isSpecialWhite)
                    );
            }
        }

        #endregion
    }
}
