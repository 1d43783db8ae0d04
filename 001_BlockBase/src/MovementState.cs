/*
 * MovementState holds the part of a tank's movement that is synchronized: position, velocity,
 * track animation offsets and the base, turret and gun orientations. Update advances one
 * simulation step. It reads the player's four corners to seat the tank on the terrain, handles
 * death and drowning, applies look and move input, resolves wall contacts, limits and damps speed,
 * then steers the base toward the velocity. Lerp blends two states for display. Both end with
 * ComputeMatrixOtherThanBase, which must run after any change to orientationBase, rotationTurret
 * or rotationCannon so that the turret and gun matrices stay consistent.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using BlockData;
using Microsoft.Xna.Framework.Graphics;

namespace BlockBase
{
    /// <summary>
    /// Defines the part of the state that will be synchronized across all players
    /// </summary>
    public struct MovementState
    {
        /// <summary>
        /// Usual position of a player
        /// </summary>
        public Vector3 position;
        /// <summary>
        /// Usual velocity of a player
        /// </summary>
        public Vector3 velocity;
        /// <summary>
        /// The computed velocity length based on the one applied so far
        /// </summary>
        public float VeloLen;
        /// <summary>
        /// Two track animation offsets; after each moving Update both are wrapped into [0, 1).
        /// </summary>
        public Vector2 TracksRatios;
        public Matrix orientationBase;
        public Matrix orientationTurret;
        public Matrix orientationGuns;
        /// <summary>
        /// Turret yaw in radians relative to the base, kept in [0, 2π) by RotateTurret.
        /// </summary>
        public float rotationTurret;
        /// <summary>
        /// Cannon pitch in radians, clamped by RotateCannon between -0.4362 and
        /// Movement.RotationCannonMax.
        /// </summary>
        public float rotationCannon;        
        /// <summary>
        /// Owning Movement, whose corners, inputs and flags drive Update.
        /// </summary>
        public Movement player;

        /// <summary>
        /// Writes into this state: amount 0 gives stateSimu and amount 1 gives statePrevious.
        /// Turret and gun matrices are rebuilt rather than blended.
        /// </summary>
        public void Lerp(ref MovementState stateSimu, ref MovementState statePrevious, float amount)
        {            
            Vector3.Lerp(ref stateSimu.position, ref statePrevious.position, amount, out position);

            Vector3.Lerp(ref stateSimu.velocity, ref statePrevious.velocity, amount, out velocity);
            VeloLen = MathHelper.Lerp( stateSimu.VeloLen,  statePrevious.VeloLen, amount);
            // Blending two velocity vectors shortens them. For example, (1,0,0) and (0,0,1) at
            // amount 0.5 give length 0.707, so the vector is rescaled to the separately blended
            // VeloLen, which is 1 here.
            if (VeloLen > 0)
            {
                float len = velocity.Length();
                if (len > 0 && len != VeloLen)
                {
                    velocity = (velocity / len) * VeloLen;
                }
            }

            Vector2.Lerp(ref stateSimu.TracksRatios, ref statePrevious.TracksRatios, amount, out TracksRatios);

            // The turret angle wraps at 2π while the cannon angle is clamped, so only the turret
            // goes through LerpAngle.
            rotationTurret = Maximinus.Utils.LerpAngle(stateSimu.rotationTurret, statePrevious.rotationTurret, amount);
            rotationCannon = MathHelper.Lerp(stateSimu.rotationCannon, statePrevious.rotationCannon, amount);            
            // Element-wise blend of the base matrix; the turret and gun matrices are derived from
            // it on the next line.
            Matrix.Lerp(ref stateSimu.orientationBase, ref statePrevious.orientationBase, amount, out orientationBase);
            ComputeMatrixOtherThanBase();
        }


        /// <summary>
        /// Puts the state back in a spawn pose. Position must be assigned first because
        /// DefaultOrientation reads it.
        /// </summary>
        public void Reset_Serial(Vector3 initPos)
        {
            position = initPos;
            velocity = new Vector3();
            VeloLen = 0;
            orientationBase = DefaultOrientation;
            // With both rotations at zero, copying the base matches what
            // ComputeMatrixOtherThanBase would produce.
            orientationTurret = orientationBase;
            orientationGuns = orientationBase;
            rotationTurret = 0;
            rotationCannon = 0;
            TracksRatios = new Vector2();           
        }

        /// <summary>
        /// Outside the intro, the yaw makes the tank face the level's centre on the XZ plane. Any
        /// exception, including the NaN case, falls through to the fixed or random yaw at the end.
        /// </summary>
        Matrix DefaultOrientation
        {
            get
            {
                try
                {
                    if (!Updates.IsIntro)
                    {
                        Matrix bo = Matrix.CreateRotationY((float)(-Math.PI / 2) - (float)Maximinus.MyMath.AngleRadFromVectorNorm(
                            Vector2.Normalize(
                                new Vector2(
                                    LevelData.Current.Size.X / 2 - position.X,
                                    LevelData.Current.Size.Z / 2 - position.Z))));

                        // At the exact level centre the normalized zero vector is NaN, so the
                        // result is rejected this way.
                        if (float.IsNaN(bo.Forward.X) || float.IsNaN(bo.Left.X) || float.IsNaN(bo.Up.X))
                        {
                            throw new Exception();
                        }
                        return bo;
                    }
                }
                catch (Exception)
                {
                }
                
                // The local player gets a fixed yaw of 3π/4, while other players get a random yaw.
                return player.player.IsTheLocalPlayer ? Matrix.CreateRotationY((float)(-Math.PI / 4) + (float)Math.PI) : Matrix.CreateRotationY((float)Math.PI * 2 * Maximinus.Utils.RandomRatio);
            }
        }

        /// <summary>
        /// Maps a BlockRel part index to its matrix; any other index throws NotSupportedException.
        /// </summary>
        public Matrix Orientation(int partIndex)
        {
            switch (partIndex)
            {
                case (int)BlockRel.PartOrientationsAre.Base: return orientationBase; 
                case (int)BlockRel.PartOrientationsAre.Turret: return orientationTurret;
                case (int)BlockRel.PartOrientationsAre.Gun: return orientationGuns; 
                default: throw new NotSupportedException();
            }
        }

        void RotateBase(Vector3 axis, float amount)
        {
            // Post-multiplying applies the rotation after the current orientation; callers pass
            // orientationBase.Up to yaw the base about its own up axis.
            orientationBase *= Matrix.CreateFromAxisAngle(axis, amount);
        }

        void RotateTurret(float amount)
        {
            // C# % keeps the dividend's sign, so 2π is added first. For example, 0.1 - 0.3 + 6.283
            // = 6.083 rather than a negative angle, for any amount above -2π.
            rotationTurret = (rotationTurret + amount + (float)Math.PI * 2) % ((float)Math.PI * 2);            
        }

        void RotateCannon(float amount)
        {
            // A NaN amount is ignored so it cannot enter rotationCannon.
            if (float.IsNaN(amount))
            {
                return;
            }
            rotationCannon = MathHelper.Clamp(rotationCannon + amount, -0.4362f, Movement.RotationCannonMax); 
        }

        void RotateCannonToCompensateForOtherChange(ref float previousOrientationGunsInUp, ref Matrix newOrientationBase)
        {
            // Computes the gun's forward Y under the current angles and the new base, then adds
            // asin of the difference to the pitch so vertical aim holds. A previous Y of 0.1
            // against a new 0.0 raises the cannon by about 0.1 rad. The clamp keeps Asin's
            // argument in [-1, 1].
            RotateCannon((float)Math.Asin(MathHelper.Clamp(previousOrientationGunsInUp - (Matrix.CreateRotationX(rotationCannon) * Matrix.CreateRotationY(rotationTurret) * newOrientationBase).Forward.Y, -1f, 1f)));
        }

        public void Update()
        {            
            // Speed before this step; used below so that a tank is snapped to rest only if it was
            // already moving.
            float savedVeloLen = velocity.Length();

            int cornersAirSupportCount = 0;
            int countBlocksAbove = 0;
            bool countBlocksAboveInitialized = false;

            // Gathers the highest positive count of solid blocks above any corner. The flag stays
            // false only if every corner reports a negative count, and then input and wall
            // handling are skipped.
            foreach (var c in player.Corners)
            {
                c.CountSolidBlocksAbove(position, orientationBase);

                if (c.SolidBlocksAboveMeCountingCurrent > 0 && countBlocksAbove < 5)
                {
                    countBlocksAbove = Math.Max(countBlocksAbove, c.SolidBlocksAboveMeCountingCurrent);
                }
                
                if (!countBlocksAboveInitialized && c.SolidBlocksAboveMeCountingCurrent >= 0)
                {
                    countBlocksAboveInitialized = true;
                }
            }

            for (int i = 0; i < 4; ++i)
            {
                // i^1 and i^2 are the two corners that differ from i by one index bit; corner 0
                // checks 1 and 2, and corner 3 checks 2 and 1. This assumes exactly four corners,
                // indexed 0 to 3.
                player.Corners[i].ComputePositionOutsideOfSolidBlocks(player.Corners[i ^ 1].NothingBelow || player.Corners[i ^ 2].NothingBelow);                
                if (player.Corners[i].NothingBelow)
                {
                    ++cornersAirSupportCount;
                }
            }

            //Variables containing values of the tank
            Vector3 cornersPositionAverage = Movement.Corner.PositionAverage(player.Corners);
            Matrix cornersOrientation = Movement.Corner.Orientation(player.Corners);

            //Compute this to know if there's some change that requires to rotate again the cannon to the same place
            float previousOrientationGunsInUp = 0;

            // The tank is reseated on its corners only when moving or when drifted more than 0.13
            // from them. A corner frame whose Up.Y is 0.2 or less is rejected, and the base
            // orientation is kept.
            if (velocity != Vector3.Zero || Vector3.Distance(position, cornersPositionAverage) > 0.13f)
            {
                previousOrientationGunsInUp = orientationGuns.Forward.Y;

                position = cornersPositionAverage;
                position.Y = Math.Max(position.Y, -1.1f);
                if (cornersOrientation.Up.Y > 0.2f)
                {
                    orientationBase = cornersOrientation;
                    RotateCannonToCompensateForOtherChange(ref previousOrientationGunsInUp, ref cornersOrientation);
                }
            }


            // A dead tank does not move. For the local player the camera turns 3% per step toward
            // an enabled killer; otherwise the camera is reset to its unchanged pose. The early
            // return also skips ComputeMatrixOtherThanBase.
            if (player.Dead)
            {
                //in that case, follow killer with the camera

                bool success = false;

                if (player.player.IsTheLocalPlayer)
                {

                    if (player.DeathKillerLocalIndex.HasValue)
                    {
                        Player pl = Player.Instances[player.DeathKillerLocalIndex.Value];
                        if (pl.NetPlayer.Enabled)
                        {
                            Maximinus.MaximinusGame.Instance.Camera.Change(Maximinus.MaximinusGame.Instance.Camera.Pos, Vector3.Lerp(Maximinus.MaximinusGame.Instance.Camera.LookDirection, Vector3.Normalize(pl.Movement.StateDisplay.position - Maximinus.MaximinusGame.Instance.Camera.Pos), 0.03f));
                            success = true;
                        }
                    }
                }
                

                if (!success)
                {
                    Maximinus.MaximinusGame.Instance.Camera.Change(Maximinus.MaximinusGame.Instance.Camera.Pos, Maximinus.MaximinusGame.Instance.Camera.LookDirection);
                }
                
                VeloLen = 0;
                velocity = new Vector3();
                return;
            }
            else
            {
                // Drowning is applied only to the authoritative simulation, not to network
                // prediction.
                if (position.Y < Movement.WaterDeathThreshold && player.IsNotNetworkPrediction)
                {
                    player.KilledByWater();
                    return;
                }
            }

            const float RotationBodyAmount = Movement.LookSpeedDefault;       
            float rotation = RotationBodyAmount;

            // Look speed is limited by the trigger factor and by a blend from 1 toward the firing
            // factor. With a transition of 0.5 and a factor of 0.4 the scale is 0.7; Builder guns
            // use their own factor.
            rotation *= Math.Min(player.inputSensitivityFactorFromTrigger, MathHelper.Lerp(1f, (player.player.gun.type == Gun.Type.Builder) ? Movement.LookSpeedFiringBuilderFactor : Movement.LookSpeedFiringFactor, player.player.gun.WantsToFireAnyGunTransition));

            // Snapshot taken before the turret yaws, because yawing on a tilted base changes the
            // gun's vertical aim, which the next call restores.
            previousOrientationGunsInUp = orientationGuns.Forward.Y;

            RotateTurret(-player.inputLook.X * rotation);
            RotateCannonToCompensateForOtherChange(ref previousOrientationGunsInUp, ref orientationBase);

            RotateCannon(player.inputLook.Y * rotation);

            // Movement input is relative to the turret's facing, not the hull's.
            Vector3 movementFromRot = (orientationTurret.Forward) * player.inputMove.Y * Movement.MoveSpeed + (orientationTurret.Right) * player.inputMove.X * Movement.MoveSpeed;

            

            if (countBlocksAboveInitialized)
            {
                Vector3 collisionLeft = Vector3.Zero;
                // Each corner blocked by a wall adds a diagonal pointing inward from that corner;
                // for example, front-left adds Backward+Right. The sum is normalized into a wall
                // normal.
                if (player.Corners[Movement.Corner.IndexFrontLeft].TouchesWallTooHighToClimb) collisionLeft += orientationBase.Backward + orientationBase.Right;
                if (player.Corners[Movement.Corner.IndexBackLeft].TouchesWallTooHighToClimb) collisionLeft += orientationBase.Forward + orientationBase.Right;
                                
                if (player.Corners[Movement.Corner.IndexFrontRight].TouchesWallTooHighToClimb) collisionLeft += orientationBase.Backward + orientationBase.Left;
                if (player.Corners[Movement.Corner.IndexBackRight].TouchesWallTooHighToClimb) collisionLeft += orientationBase.Forward + orientationBase.Left;

                float collisionLeftLen = collisionLeft.Length();

                if (collisionLeftLen > 0)
                {
                    collisionLeft /= collisionLeftLen;
                    // Equals velocity minus normal times (velocity·normal), which removes the
                    // whole velocity component along the normal.
                    velocity += collisionLeft * Vector3.Dot(velocity, -collisionLeft);
                    velocity += collisionLeft * 0.15f * Tank.ScaleIndependentFactor; //Allow user to go up based on his effort                    
                    // Input is cut to 20% while touching a wall.
                    movementFromRot *= 0.2f;
                }

                velocity += movementFromRot;

                // More blocks overhead slow the tank: a count of 5 gives 0.2 and scales velocity
                // by 0.8, and a count of 2 gives 0.08.
                float belowFactor = 0f;
                if (countBlocksAbove > 0)
                {
                    belowFactor = (float)countBlocksAbove / 5f;
                    belowFactor = MathHelper.Lerp(0f, 0.2f, belowFactor);
                }
                velocity *= 1 - belowFactor;
            }

            //Check velocity maximum
            float spdCur = velocity.Length();
            // Speed above MaxVeloLen is capped, with no damping that step. A tank that was moving
            // and drops below 0.128 stops. Otherwise speed decays by 0.93 per step, so 0.5 becomes
            // 0.465.
            if (spdCur > Movement.MaxVeloLen)
            {
                velocity = Vector3.Normalize(velocity) * Movement.MaxVeloLen;
            }
            else if (savedVeloLen > 0.0f && spdCur < 0.128f)
            {
                velocity = Vector3.Zero;
            }
            else if (spdCur > 0.0f)
            {
                velocity = Vector3.Normalize(velocity) * spdCur * 0.93f;
            }

            VeloLen = velocity.Length();            

            if (VeloLen > 0)
            {
                Vector2 prevTracks = TracksRatios;
                // Only the fractional parts survive the wrap. With forward speed 2 and turnAmount
                // 0.1, X advances by 0.05 + 0.015 = 0.065 and Y by 0.05 - 0.015 = 0.035, so
                // turning makes the two tracks differ.
                TracksRatios += Vector2.One + (Vector2.One * Vector3.Dot(velocity, orientationBase.Forward) * (1f / 40f));
                position += velocity;

                // The velocity is projected onto the base's horizontal plane; its sideways share
                // times 0.25 gives the yaw. The base yaws by turnAmount and the turret by the
                // opposite amount, which keeps the turret's world heading.
                Vector3 vturn = Vector3.Normalize(orientationBase.Left * Vector3.Dot(velocity, orientationBase.Left) + orientationBase.Forward * Vector3.Dot(velocity, orientationBase.Forward));
                float turnAmount = Vector3.Dot(vturn, orientationBase.Left) * 0.25f;                                
                RotateTurret(-turnAmount);
                RotateBase(orientationBase.Up, turnAmount);
                TracksRatios.X += (1 + turnAmount * 0.15f);
                TracksRatios.Y -= (1 + turnAmount * 0.15f);

                TracksRatios.X = TracksRatios.X % 1;
                TracksRatios.Y = TracksRatios.Y % 1;

                while (TracksRatios.X < 0) TracksRatios.X += 1;
                while (TracksRatios.Y < 0) TracksRatios.Y += 1;

                if (countBlocksAboveInitialized)
                {
                    // Particles receive the per-step change of the wrapped offsets.
                    ParticleBlocks.AddTracksParticles(TracksRatios - prevTracks, player, Orientation((byte)BlockRel.PartOrientationsAre.Base), position);
                }
            }

            // Cannon recoil pitches the base about the turret's right axis and lowers the cannon
            // by the same amount; this applies outside network prediction only.
            if (player.player.gun.CurrentlyCannonFireRotationImpulse && player.IsNotNetworkPrediction)
            {
                float rotateAmount = player.player.gun.CannonFireRotationImpulse;

                orientationBase *= Matrix.CreateFromAxisAngle(orientationTurret.Right, rotateAmount);
                RotateCannon(-rotateAmount);
            }
            // Must run last, after all changes to the base and the rotations in this step.
            ComputeMatrixOtherThanBase();
        }

        /// <summary>
        /// Computes the turret and gun orientations from the base orientation
        /// </summary>
        public void ComputeMatrixOtherThanBase()
        {
            // The turret is yawed in the base's frame, and the guns are pitched in the turret's
            // frame.
            orientationTurret = Matrix.CreateRotationY(rotationTurret) * orientationBase;
            orientationGuns = Matrix.CreateRotationX(rotationCannon) * orientationTurret;
        }

        public Vector3 ComputeCannonExitPosForFiring
        {
            get
            {
                // Muzzle point: raised along the turret's up, pushed forward along the turret,
                // then extended along the gun by a cannon length scaled by CannonScale.
                return position + (orientationTurret.Up * Tank.CannonStartHeight) + (orientationTurret.Forward * Tank.CannonStartInForward) + (orientationGuns.Forward * Tank.CannonLength * player.CannonScale);
            }
        }        
    }

    /// <summary>
    /// Part indices that MovementState.Orientation answers for, the Tank mesh indices.
    /// </summary>
    public static class BlockRel
    {
        /// <summary>
        /// Values equal the Tank part indices, so Orientation accepts those indices cast to int.
        /// </summary>
        public enum PartOrientationsAre { Base = Tank.IndexBase, Turret = Tank.IndexTurret, Gun = Tank.IndexCannon }
    }
}
