/*
 * Handles cannon and machine-gun hits. A machine-gun hit scatters a fixed burst of stone debris. A
 * cannon hit plays a sound, records the explosion, and empties every non-empty block in a
 * precomputed spherical offset table, queuing each one for removal. The blast works in two passes
 * over that shared table: it captures the visibility of all neighbours first, then turns blocks
 * into debris and clears them. Debris is spawned only when the blast is near the camera or
 * particle load is low, and it is inside the view frustum.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Maximinus;

using BlockData;
using Type = BlockData.Block.Type;
using BlockAndColor = BlockData.Block.BlockAndColor;

namespace BlockBase
{
    public partial class Projectile
    {
        /// <summary>
        /// Single static scratch buffer passed to every shading query, so shading lookups must not
        /// run on two threads at once.
        /// </summary>
        private static BlockData.FaceInfo faceInfoThreadParallel = new BlockData.FaceInfo();

        /// <summary>
        /// Spawns 10 stone debris particles at the hit point, flying back against the shot's
        /// velocity with shading 0. smallParticleCode is passed straight through, and callers here
        /// use 1 or 2.
        /// </summary>
        private static void HandleMachineGunProjectileCollision_Parallel(BlockData.Point3D blockExplosionCenter, int smallParticleCode, Microsoft.Xna.Framework.Vector3 veloDir)
        {
            for (int i = 0; i < 10; i++)
            {
                ParticleBlocks.Add_Parallel(
                    SpecialBlocks.Vertex.NewExplodingBlock(blockExplosionCenter, -veloDir, Type.T11stone,
                        Block.VertexBaking.GetRandom(Utils.Random), 0, smallParticleCode)
                    );
            }
        }
        
        /// <summary>
        /// Samples sunlight 4 units back along the incoming direction and one block up, rather than
        /// at the impact block itself. Reassigning center only changes this copy, not the caller's
        /// point.
        /// </summary>
        private static void FindShadingNear_Parallel(BlockData.Point3D center, Vector3 veloDir, out byte shading)
        {
            center += BlockData.Point3D.FromVector3(veloDir * -4);
            center.Y++;
            Block.Shading.AddSunRayInfluence_QuickApproximation(
                ref center, out shading,
                faceInfoThreadParallel //here we assume we are always running from Thread
                );
        }

        public static void HandleCannonProjectileCollision_Parallel(BlockData.Point3D blockExplosionCenter, Vector3 veloDir)
        {
            BlockAudio.PlaySFX(BlockAudio.SFXid.ExplosionRocket, blockExplosionCenter.ToVector3);

            LevelData.RecentExplosions.AddExplosion_Parallel(blockExplosionCenter);

            // Debris is drawn when the blast is within 100 units of the camera or particle load
            // allows it. In either case the center must also not be fully outside the frustum.
            bool rightLevelOfDetail = 
                Vector3.Distance(blockExplosionCenter.ToVector3, Maximinus.MaximinusGame.Instance.Camera.Pos) < 100 
                || ParticleBlocks.LoadLowEnoughForExplodingBlocks;

            rightLevelOfDetail &= Maximinus.MaximinusGame.Instance.Camera.Frustum.Contains(blockExplosionCenter.ToVector3) != ContainmentType.Disjoint;



            byte blockSunShadingComputed;
            // Centers below Y 0 skip the sample and use shading 0.
            if (blockExplosionCenter.Y < 0)
            {
                blockSunShadingComputed = 0;
            }
            else
            {
                FindShadingNear_Parallel(blockExplosionCenter, veloDir, out blockSunShadingComputed);
            }

            //Check visibility of neighbors
            for (int i = 0; i < SurroundingOffsets.Length; i++)
            {
                // Visibility for every offset is stored before the next loop clears anything.
                // Clearing first would let IsSolid see the new holes and mark buried blocks
                // visible. Entry i of SurroundingWasVisible matches entry i of SurroundingOffsets.
                explodedNeighbor = SurroundingOffsets[i];
                explodedNeighbor.X += blockExplosionCenter.X;
                explodedNeighbor.Y += blockExplosionCenter.Y;
                explodedNeighbor.Z += blockExplosionCenter.Z;

                IsProbablyVisible(ref explodedNeighbor, out SurroundingWasVisible[i]);
            }

            for (int i = 0; i < SurroundingOffsets.Length; i++)
            {
                // Rebuilds the same absolute position as the first pass, so index i still matches
                // its stored visibility.
                explodedNeighbor = SurroundingOffsets[i];
                explodedNeighbor.X += blockExplosionCenter.X;
                explodedNeighbor.Y += blockExplosionCenter.Y;
                explodedNeighbor.Z += blockExplosionCenter.Z;

                bool neighborIsBottom = explodedNeighbor.Y < 0;

                Type neighborType = neighborIsBottom ? Type.Empty : LevelData.Current.Get(explodedNeighbor);

                // Positions below Y 0 act as solid floor. They spawn debris (typed as Empty) but are
                // never changed in the level or queued.
                if (neighborIsBottom || neighborType != Type.Empty)
                {
                    // One random value is shared by the particle and the removal record.
                    int blockRandom = Block.VertexBaking.GetRandom(Utils.Random);

                    if (rightLevelOfDetail)
                    {
                        ParticleBlocks.Add_Parallel(
                            SpecialBlocks.Vertex.NewExplodingBlock(explodedNeighbor, -veloDir, neighborType, blockRandom, blockSunShadingComputed, 0)
                            );
                    }

                    if (!neighborIsBottom)
                    {
                        Updates.BlocksDetectedExplodedToRemove.Add(new BlockAndColor(explodedNeighbor, neighborType, blockSunShadingComputed, blockRandom, SurroundingWasVisible[i]));

                        // Emptying the cell right away means a later blast over the same spot
                        // finds nothing to remove.
                        LevelData.Current.Set(explodedNeighbor, Type.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a block as visible when it sits on the first or last layer of a chunk along any
        /// axis. With a size of 16, X = 16 and X = 15 both qualify. Otherwise it is visible when
        /// any of its six face neighbours is not solid.
        /// </summary>
        private static void IsProbablyVisible(ref BlockData.Point3D explodedNeighbor, out bool result)
        {
            if (explodedNeighbor.X % Block.ChunkSize.X == 0
                || (explodedNeighbor.X + 1) % Block.ChunkSize.X == 0

                || explodedNeighbor.Y % Block.ChunkSize.Y == 0
                || (explodedNeighbor.Y + 1) % Block.ChunkSize.Y == 0

                || explodedNeighbor.Z % Block.ChunkSize.Z == 0
                || (explodedNeighbor.Z + 1) % Block.ChunkSize.Z == 0
                )
            {
                result = true;
                return;
            }

            result = !LevelData.Current.IsSolid(explodedNeighbor.X + 1, explodedNeighbor.Y, explodedNeighbor.Z)
                || !LevelData.Current.IsSolid(explodedNeighbor.X - 1, explodedNeighbor.Y, explodedNeighbor.Z)
                || !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y + 1, explodedNeighbor.Z)
                || !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y - 1, explodedNeighbor.Z)
                || !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y, explodedNeighbor.Z + 1)
                || !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y, explodedNeighbor.Z - 1);
        }

        /// <summary>
        /// Only these two types run player and block collision; the others are handled in
        /// UpdateThisProjectile_Parallel.
        /// </summary>
        public static bool IsCollidable(SpecialBlocks.Vertex.Type projType)
        {
            return projType == SpecialBlocks.Vertex.Type.CannonProjectile || projType == SpecialBlocks.Vertex.Type.MachineGunProjectile;
        }

        /// <summary>
        /// Position plus RGB color. The color element starts at byte 12 because a Vector3 is three
        /// 4-byte floats. The one-argument constructor uses white (Vector3.One).
        /// </summary>
        public struct VertexRay : IVertexType
        {
            public Vector3 Position;
            public Vector3 Color;
            public static readonly VertexDeclaration VertexDeclaration;

            public VertexRay(Vector3 position)
                : this(position, Vector3.One)
            {
            }

            public VertexRay(Vector3 position, Vector3 color)
            {
                this.Position = position;
                this.Color = color;
            }

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            static VertexRay()
            {
                VertexElement[] elements = new VertexElement[]
                    {
                        new VertexElement(0,
                            VertexElementFormat.Vector3,
                            VertexElementUsage.Position, 0),
                        new VertexElement(12,
                            VertexElementFormat.Vector3,
                            VertexElementUsage.Color, 0)
                    };
                VertexDeclaration = new VertexDeclaration(elements);
            }
        }

        public struct BlockOnEdgeOfExplosion
        {
            public BlockData.Point3D Pos;
            public Type Type;
            public int Random;

            /// <summary>
            /// Draws a fresh vertex random on each call, so setting the same block twice gives a
            /// different value.
            /// </summary>
            public void Set(ref BlockData.Point3D pos, ref Type type)
            {
                this.Pos = pos;
                this.Type = type;
                this.Random = Block.VertexBaking.GetRandom(Utils.Random);
            }
        }
    }
}
