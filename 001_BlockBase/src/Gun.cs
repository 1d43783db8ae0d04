/*
 * Manages one player's three weapons (mortar cannon, machine gun and block builder). It handles
 * switching between them with an animated transition, aims the builder along the cannon's forward
 * ray, and turns fire input into projectiles. Shoot_Serial applies the rate of fire and marks a
 * DeferredShoot as wanted. UpdateSerial then calls Compute on each DeferredShoot to snapshot the
 * pose and time, and FireWantedInput_Parallel later spawns the projectile, sends it over the
 * network and clears the request. StartFrame must clear the per-frame firing flags before
 * Shoot_Serial sets them, and LoadContent must run before any builder shot because it fills
 * BuilderBlocksItem.
 */
using System;
using System.Collections.Generic;
using BlockData;
using Maximinus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static BlockBase.Updates;

namespace BlockBase
{

    
    public class Gun
    {
        /// <summary>
        /// Must equal the number of Type values, because Switch wraps the gun index modulo this
        /// count.
        /// </summary>
        public const int NbGuns = 3;
        
        public static Texture2D BGtex;
        
        /// <summary>
        /// Minimum gap between builder shots, in the units of Updates.Time.CurrentTime;
        /// ShootBuilder and HasBeenFiringBuilder compare against it.
        /// </summary>
        public const float RateOfFireBuilder = 0.35f;
        /// <summary>
        /// Minimum gap between cannon shots; this also sets the length of the barrel retract
        /// animation in CannonRetractRatioAfterShoot.
        /// </summary>
        public const float RateOfFireCannon = 0.5f;
        /// <summary>
        /// Number of one-unit steps tested along the cannon's forward ray when UpdateSerial
        /// searches for a builder target.
        /// </summary>
        public const float BuilderMaxLen = 100;
        /// <summary>
        /// Length of the recoil rotation reported by CannonFireRotationImpulse after a cannon shot.
        /// </summary>
        private const float CannonFireRotationImpulseDuration = 0.33f;

        
        /// <summary>
        /// The numeric values drive the cycle in Switch: stepping forward goes Mortar, MG, Builder,
        /// then back to Mortar.
        /// </summary>
        public enum Type
        {
            Mortar = 0,
            MG = 1,
            Builder = 2
        }

        public Type type;


        /// <summary>
        /// Gun being faded out by Transition; Reset_Serial sets it to -1 so that it matches no gun.
        /// </summary>
        public Type previous;

        private readonly Player player;

        /// <summary>
        /// Eases between 0 and 1 by 0.15 per local update, toward whether the builder has a target;
        /// from 0 it reaches full after 7 updates (1.05, clamped).
        /// </summary>
        public float CanFireBuilderTransition;



        /// <summary>
        /// A pending shot, carried from the input step to the update step to the firing step. It is
        /// a struct kept in fields and mutated through calls on those fields, so copying one into a
        /// local would lose the changes.
        /// </summary>
        public struct DeferredShoot
        {
            public readonly Gun.Type GunType;
            public readonly Player Player;
            public bool Wanted;
            public bool Computed;
            public Vector3 Position, FinalPos;
            public Matrix Orientation;
            public float Time;
            public byte ColorCode;

            public DeferredShoot(Gun.Type GunType, Player Player)
            {
                this.GunType = GunType;
                this.Player = Player;
                Wanted = false;
                Computed = false;
                Position = Vector3.Zero;
                FinalPos = Vector3.Zero;
                Orientation = Matrix.Identity;
                Time = 0;
                ColorCode = 0;
            }

            /// <summary>
            /// Has no effect while a request is already pending, so holding fire does not replay
            /// the sound or reset Computed before the shot is consumed; the machine gun plays no
            /// sound here.
            /// </summary>
            public void Want()
            {
                if (Wanted)
                {
                    return;
                }

                Wanted = true;
                Computed = false;
                switch (GunType)
                {
                    case Type.Mortar:
                        BlockAudio.PlaySFX(BlockAudio.SFXid.FireRocket, Player);
                        break;
                    case Type.Builder:
                        BlockAudio.PlaySFX(BlockAudio.SFXid.FireBuilder, Player);
                        break;
                }
            }

            /// <summary>
            /// Does nothing unless a shot is wanted. Because UpdateSerial calls this on every
            /// update, the snapshot keeps following the latest pose until FireWantedInput_Parallel
            /// consumes the shot.
            /// </summary>
            public void Compute()
            {
                if (!Wanted)
                {
                    return;
                }

                Orientation = Player.Movement.StateSimulation.Orientation(Tank.IndexCannon);
                Position = Player.Movement.StateSimulation.ComputeCannonExitPosForFiring;
                // The double clock is narrowed to float here, as it is for every stored shot time.
                Time = (float) Updates.Time.CurrentTime;
                switch (GunType)
                {
                    case Type.Builder:
                        // Aims at the selected cell's centre moved down two units; for example
                        // block (10,5,3) gives (10.5,3.5,3.5). The target comes from the last
                        // UpdateSerial search, because this Compute runs before that update's new
                        // search.
                        FinalPos = Player.gun.BuilderSelectedBlock + Vector3.One / 2 + Vector3.Down * 2;
                        Position += Orientation.Forward * 1;
                        ColorCode = Player.gun.BuilderSelectedColor;
                        Player.gun.PreviousBuildShotColor = ColorCode;
                        Player.gun.PreviousBuilderShotDistance = Vector3.Distance(FinalPos, Position);
                        // Builder shots then fall into the shared case, which marks the snapshot
                        // as computed.
                        goto case Type.Mortar;
                    case Type.Mortar:
                    case Type.MG:
                        Computed = true;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }


        /// <summary>
        /// One request per gun type, so a cannon request and a builder request can wait
        /// independently.
        /// </summary>
        private DeferredShoot DeferredWantShootCannon;
        private DeferredShoot DeferredWantShootMachineGun;
        private DeferredShoot DeferredWantShootBuilder;

        public Vector3 BuilderSelectedBlock;
        public byte BuilderSelectedColor;

        public byte PreviousBuildShotColor;
        public float PreviousBuilderShotDistance;
        /// <summary>
        /// Set only for the local player while the builder is selected; null means no valid target,
        /// which blocks ShootBuilder.
        /// </summary>
        public float? BuilderSelectedBlockDistance = null;

        public float DisplayMachineGunRayTransition;
        public float DisplayBuilderBlockTransition;
        public float IsFiringAnyGunTransition;
        public float WantsToFireAnyGunTransition;

        /// <summary>
        /// The last three machine-gun poses of the local player, newest first; UpdateSerial shifts
        /// them by one slot each update and writes null when no machine-gun shot was wanted.
        /// </summary>
        public Matrix?[] LocalMGshotsMostRecentFirst = new Matrix?[3];

        public bool IsFiringMachineGun;
        public bool IsFiringCannon;
        public bool IsFiringBuilder;
        public bool WantsToFireAnyGun;


        public Gun(Player player)
        {
            this.player = player;
            DeferredWantShootCannon = new DeferredShoot(Type.Mortar, player);
            DeferredWantShootMachineGun = new DeferredShoot(Type.MG, player);
            DeferredWantShootBuilder = new DeferredShoot(Type.Builder, player);
        }

        /// <summary>
        /// Clears timers, transitions and pending shots. Leaving transition at 0 blocks switching
        /// and shooting until UpdateSerial ramps it back up.
        /// </summary>
        public void Reset_Serial()
        {
            LastShootTimeCannon = 0;
            LastShootTimeBuilder = 0;
            DisplayMachineGunRayTransition = 0;
            DisplayBuilderBlockTransition = 0;
            IsFiringAnyGunTransition = 0;
            WantsToFireAnyGunTransition = 0;
            DeferredWantShootCannon.Wanted = false;
            DeferredWantShootMachineGun.Wanted = false;
            DeferredWantShootBuilder.Wanted = false;
            
            transition = 0;
            // No gun has the value -1, so Transition gives the previous gun no weight after a
            // reset.
            previous = (Type) (-1);
            for (int i = 0; i < LocalMGshotsMostRecentFirst.Length; i++)
            {
                LocalMGshotsMostRecentFirst[i] = null;
            }
        }

        /// <summary>
        /// Starts at 1 so that a new gun can switch and fire at once; 0 means a switch has just
        /// begun.
        /// </summary>
        private float transition = 1;




        /// <summary>
        /// sens true steps forward and false steps backward. Adding NbGuns keeps the modulo
        /// non-negative: Mortar (0) stepping back gives (0-1+3)%3 = 2, Builder. A request is
        /// ignored while a transition is still running.
        /// </summary>
        public void Switch(bool sens)
        {
            if (LevelData.Loading)
            {
                return;
            }

            if (transition < 1)
            {
                return;
            }

            previous = type;
            type = (Type) (((int) type + (sens ? 1 : -1) + NbGuns) % NbGuns);
            transition = 0;
        }

       

        /// <summary>
        /// The order matters: transition ramp, machine-gun history shift, the three Compute calls,
        /// and then the target search and display ramps, which run for the local player only.
        /// </summary>
        public void UpdateSerial(Player player)
        {
            if (transition < 1 && !LevelData.Loading)
            {
                // 0.125 is exact in binary floating point, so after 8 updates transition lands on
                // exactly 1.0, which Switch and Shoot_Serial require.
                transition += .125f;
            }



            // Shifts the history so the oldest pose is dropped before the newest is written to
            // slot 0.
            LocalMGshotsMostRecentFirst[2] = LocalMGshotsMostRecentFirst[1];
            LocalMGshotsMostRecentFirst[1] = LocalMGshotsMostRecentFirst[0];
            if (!DeferredWantShootMachineGun.Wanted)
            {
                LocalMGshotsMostRecentFirst[0] = null;
            }
            else
            {
                Matrix rotation = Player.LocalPlayer.Movement.StateSimulation.orientationGuns;
                rotation.Translation = Player.LocalPlayer.Movement.StateSimulation.ComputeCannonExitPosForFiring;
                LocalMGshotsMostRecentFirst[0] = rotation;
            }

            // Each Compute returns at once unless its shot is wanted.
            DeferredWantShootCannon.Compute();
            DeferredWantShootMachineGun.Compute();
            DeferredWantShootBuilder.Compute();

            // Remote players keep their snapshots but skip targeting and the display transitions.
            if (!player.IsTheLocalPlayer)
            {
                return;
            }

            if (type == Type.Builder)
            {
                BuilderSelectedBlockDistance = null;
                Matrix rotation = player.Movement.StateSimulation.Orientation(Tank.IndexCannon);
                Vector3 cannonExitPos = player.Movement.CannonExitPos;
                // Walks outward one unit at a time, starting at 1 so the exit position itself is
                // skipped; the first free cell that touches a solid cell wins.
                for (int i = 1; i <= BuilderMaxLen; i++)
                {
                    Point3D testedPos = Point3D.FromVector3(cannonExitPos + rotation.Forward * i);
                    Block.Type fullType;
                    if (BuilderPosAvailable(testedPos, rotation.Forward, out fullType))
                    {
                        // The new block takes the colour of the solid neighbour that qualified the
                        // cell.
                        BuilderSelectedColor = (byte) fullType;
                        BuilderSelectedBlockDistance = i;
                        BuilderSelectedBlock = testedPos.ToVector3;
                        break;
                    }
                }
            }
            else
            {
                BuilderSelectedBlockDistance = null;
            }

            // Adds +0.15 when there is a target and -0.15 when there is none, then clamps the
            // result to 0..1.
            CanFireBuilderTransition += 0.15f * (BuilderSelectedBlockDistance == null ? -1 : 1);
            CanFireBuilderTransition = Maximinus.Utils.clampRatio(CanFireBuilderTransition);

            // The machine-gun ray shows while the gun can fire and is not firing, easing by 0.25
            // per update (4 updates from 0 to full).
            DisplayMachineGunRayTransition = Maximinus.Utils.clampRatio(
                DisplayMachineGunRayTransition + .25f * ((CanFireMachineGun && !IsFiringMachineGun) ? 1 : -1));
            // The builder preview drops to 0 at once during the builder's rate-of-fire window,
            // then fades back in by 0.1 per update.
            DisplayBuilderBlockTransition =
                Maximinus.Utils.clampRatio(DisplayBuilderBlockTransition + (HasBeenFiringBuilder ? -1 : .1f));
            IsFiringAnyGunTransition =
                Maximinus.Utils.clampRatio(IsFiringAnyGunTransition + .1f * (IsFiringAnyGun ? 1 : -1));
                        WantsToFireAnyGunTransition =
                            Maximinus.Utils.clampRatio(WantsToFireAnyGunTransition + .1f * (WantsToFireAnyGun ? 1 : -1));
                
            
        }

        

        /// <summary>
        /// A cell qualifies when it is inside the level and not solid, and one of six neighbours
        /// toward the ray's direction is solid. The signs of the forward components choose the
        /// neighbours; for example forward (0.7,-0.7,0) tests +X, -Y and their diagonal. Because ||
        /// short-circuits, fullType comes from the first solid neighbour found.
        /// </summary>
        private static bool BuilderPosAvailable(Point3D pointTested, Vector3 orientationForward,
            out Block.Type fullType)
        {
            Point3D diagX = Point3D.UnitX * Math.Sign(orientationForward.X);
            Point3D diagY = Point3D.UnitY * Math.Sign(orientationForward.Y);
            Point3D diagZ = Point3D.UnitZ * Math.Sign(orientationForward.Z);
            fullType = 0;
            return LevelData.Current.IsInside(pointTested) && !LevelData.Current.IsSolid(pointTested) &&
                   (IsSolidForBuilder(pointTested + diagX, out fullType) ||
                    IsSolidForBuilder(pointTested + diagY, out fullType) ||
                    IsSolidForBuilder(pointTested + diagX + diagY, out fullType) ||
                    IsSolidForBuilder(pointTested + diagZ + diagX, out fullType) ||
                    IsSolidForBuilder(pointTested + diagZ + diagY, out fullType) ||
                    IsSolidForBuilder(pointTested + diagZ + diagX + diagY, out fullType));
        }

        /// <summary>
        /// Linear search of the pending builder blocks; returns the index of the block at this
        /// cell, or -1.
        /// </summary>
        public static int NotYetCommitted(Point3D pointTested)
        {
            for (int i = 0; i < Projectile.CreatedBlocksNotYetCommitted.Count; i++)
            {
                if (Projectile.CreatedBlocksNotYetCommitted[i].Position == pointTested)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Cells below y = 0 count as solid stone, so the builder can attach blocks to the bottom
        /// of the world.
        /// </summary>
        private static bool IsSolidForBuilder(Point3D pointTested, out Block.Type fullType)
        {
            if (pointTested.Y < 0)
            {
                fullType = Block.Type.T11stone;
                return true;
            }

            if (LevelData.Current.IsSolid(pointTested, out fullType))
            {
                return true;
            }

            fullType = 0;
            return false;
        }


        /// <summary>
        /// Cell offsets that make up one builder shot, relative to the target centre; LoadContent
        /// fills this.
        /// </summary>
        public static Vector3[] BuilderBlocksItem;
        /// <summary>
        /// Equals the length of BuilderBlocksItem.
        /// </summary>
        public static int BuilderMaxAddedBlocksPerShoot;
        private bool IsFiringAnyGun
        {
            get { return IsFiringCannon || IsFiringMachineGun || IsFiringBuilder; }
        }
        public static VertexBuffer BuilderAimingBlocksVB;
        public static VertexBuffer CannonAimingBlocksVB;

        

        /// <summary>
        /// True for RateOfFireBuilder after the last builder shot.
        /// </summary>
        public bool HasBeenFiringBuilder
        {
            get { return Time.TimeSince(LastShootTimeBuilder) < RateOfFireBuilder; }
        }

        public bool HasBeenFiringCannon
        {
            get { return Time.TimeSince(LastShootTimeCannon) < RateOfFireCannon; }
        }

        private float LastShootTimeCannon = 0;
        private float LastShootTimeBuilder = 0;

        /// <summary>
        /// The machine gun has no cooldown; it is blocked only while a level is loading.
        /// </summary>
        private bool CanFireMachineGun
        {
            get { return !LevelData.Loading; }
        }

        /// <summary>
        /// Must run before Shoot_Serial on each frame, otherwise the firing flags from a previous
        /// frame stay set.
        /// </summary>
        public void StartFrame()
        {
            IsFiringMachineGun = false;
            IsFiringCannon = false;
            IsFiringBuilder = false;
            WantsToFireAnyGun = false;
        }

        /// <summary>
        /// Fires at most one shot per call, in the priority order machine gun, cannon, builder; the
        /// other requests stay wanted for a later call. Skipped during network prediction so
        /// predicted frames spawn no projectiles.
        /// </summary>
        public void FireWantedInput_Parallel()
        {
            if (!player.Movement.IsNotNetworkPrediction)
            {
                return;
            }

            if (DeferredWantShootMachineGun.Wanted)
            {
                DeferredWantShootMachineGun.Wanted = false;
                // Unlike the cannon and the builder, the machine-gun shot is not registered with
                // NetSend here.
                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewMachineGunProjectile(DeferredWantShootMachineGun.Position, DeferredWantShootMachineGun.Orientation, DeferredWantShootMachineGun.Time, player.Index));
                return;
            }

            if (DeferredWantShootCannon.Wanted)
            {
                DeferredWantShootCannon.Wanted = false;
                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewCannonProjectile(DeferredWantShootCannon.Position, DeferredWantShootCannon.Orientation.Forward, DeferredWantShootCannon.Time, player.Index));

                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.CannonProjectile,
                    DeferredWantShootCannon.Position, DeferredWantShootCannon.Orientation.Forward, 
                    DeferredWantShootCannon.Time);

                GenerateCannonShootParticles();
                return;
            }
            
            if (DeferredWantShootBuilder.Wanted)
            {
                // The implosion is queued at the original target cell before
                // FireBuilderInput_Parallel may move the centre.
                LevelData.RecentExplosions.AddImplosion_Parallel(Point3D.FromVector3(DeferredWantShootBuilder.FinalPos));
                Vector3 finalPos = DeferredWantShootBuilder.FinalPos;
                Vector3 firePos = DeferredWantShootBuilder.Position;
                
                FireBuilderInput_Parallel(firePos, finalPos, DeferredWantShootBuilder.Time,
                    (Block.Type) DeferredWantShootBuilder.ColorCode);
                // Cleared only after FireBuilderInput_Parallel has used the snapshot, because the
                // snapshot is read directly from the field.
                DeferredWantShootBuilder.Wanted = false;

                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.BuilderProjectile, firePos, finalPos,
                    DeferredWantShootBuilder.Time);
            }
        }


        /// <summary>
        /// Emits 30 particles in a ring around the barrel axis, one every 2π/30 radians, each one
        /// unit out from the cannon exit. A particle's velocity is its radial direction times the
        /// cannon projectile speed plus four times the tank's velocity.
        /// </summary>
        public void GenerateCannonShootParticles()
        {
  

            //particles
            Vector3 sideVector = player.Movement.StateDisplay.orientationGuns.Right;
            for (float angle = 0; angle < 2 * (float) Math.PI; angle += 2 * (float) Math.PI / 30)
            {
                Vector3 axialAngle = Vector3.Transform(sideVector,
                    Matrix.CreateFromAxisAngle(
                        player.Movement.StateDisplay.orientationGuns.Forward, angle));
                ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewParticleShoot(
                    player.Movement.CannonExitPos + axialAngle * 1,
                    axialAngle * SpecialBlocks.Vertex.Speeds[(int) SpecialBlocks.Vertex.Type.CannonProjectile] +
                    player.Movement.StateDisplay.velocity * 4));
            }

            // For remote players in a network game this also stamps the shot time, so that the
            // recoil and retract properties animate for them as well.
            if (NetGame.IsNetworkGame)
            {
                if (!player.IsTheLocalPlayer)
                {
                    LastShootTimeCannon = (float) Updates.Time.CurrentTime;
                }
            }
        }


        /// <summary>
        /// If the target cell already has a pending block, the centre is pulled back toward the
        /// shooter by ImplosionRadius and snapped to a cell centre. Each offset cell that is free,
        /// inside the level and not pending then gets a builder projectile and a pending entry, so
        /// the same shot cannot queue a cell twice.
        /// </summary>
        public static void FireBuilderInput_Parallel(Vector3 startPos, Vector3 finalPosCenter, float time,
            Block.Type color)
        {
            if (NotYetCommitted(Point3D.ConvertFromFloat(finalPosCenter)) >= 0)
            {
                Vector3 direction = finalPosCenter - startPos;
                finalPosCenter = Point3D.ConvertFromFloat(finalPosCenter - Vector3.Normalize(direction) * LevelData.ImplosionRadius)
                    .ToVector3 + Vector3.One * .5f;
            }

            foreach (var point in BuilderBlocksItem)
            {
                Vector3 index = finalPosCenter + point;
                Point3D cubeIndex = Point3D.ConvertFromFloat(index);
                if (!LevelData.Current.IsSolid(cubeIndex) && LevelData.Current.IsInside(cubeIndex) &&
                    NotYetCommitted(cubeIndex) < 0)
                {
                    Block.BlockAndColor blk = new Block.BlockAndColor(cubeIndex, color, 0, 0, false);
                    SpecialBlocks.Add_Parallel(
                        SpecialBlocks.Vertex.NewBuilderProjectile(startPos, index, (byte) color, time));
                    Projectile.CreatedBlocksNotYetCommitted.Add(blk);
                }
            }
        }

        /// <summary>
        /// A shot is refused while loading, while dead, while the network player is disabled, or
        /// during a gun switch.
        /// </summary>
        public void Shoot_Serial()
        {
            if (LevelData.Loading)
            {
                return;
            }

            if (player.Movement.Dead)
            {
                return;
            }

            if (!player.NetPlayer.Enabled)
            {
                return;
            }

            if (transition < 1)
            {
                return;
            }

            // Set even when the rate of fire then prevents an actual shot, so the "wants to fire"
            // display follows held input.
            WantsToFireAnyGun = true;

            switch (type)
            {
                case Type.Mortar:
                    ShootCannon();
                    break;
                case Type.MG:
                    ShootMachineGun();
                    break;
                case Type.Builder:
                    ShootBuilder();
                    break;
            }
        }

        /// <summary>
        /// Cycles the machine-gun damage through 5, 7, 10 and 3. Index is static, so the setting is
        /// shared by every gun.
        /// </summary>
        public class MGdamage
        {
            public static int Index = 0;
            private static readonly int[] values = {5, 7, 10, 3};

            public static int Value
            {
                get { return values[Index]; }
            }

            public static void Switch()
            {
                Index = (Index + 1) % values.Length;
            }
        }

        /// <summary>
        /// Over 0.33 seconds the sine goes from sin(π/2)=1 to sin(3π/2)=-1, so the impulse moves
        /// from +0.03 through 0 at the midpoint to -0.03, and is 0 outside that window. For
        /// example, at 0.165 seconds the fraction is 0.5 and sin(π)=0.
        /// </summary>
        public float CannonFireRotationImpulse
        {
            get
            {
                float time = Time.TimeSince(LastShootTimeCannon) / CannonFireRotationImpulseDuration;
                if (time < 0 || time > 1)
                {
                    return 0;
                }

                time = (float) Math.Sin(MathHelper.Lerp((float) Math.PI / 2, (float) Math.PI * 3 / 2, time));
                return time * .03f;
            }
        }

        public bool CurrentlyCannonFireRotationImpulse =>
            Time.TimeSince(LastShootTimeCannon) < CannonFireRotationImpulseDuration;

        /// <summary>
        /// Returns 1 at rest. In the first 5% of the reload (0.025 seconds) it drops to 0 as
        /// sqrt(1-r/0.05), then rises back as sqrt((r-0.05)/0.95). For example, at 0.25 seconds
        /// r=0.5 gives sqrt(0.45/0.95)≈0.69.
        /// </summary>
        public float CannonRetractRatioAfterShoot
        {
            get
            {
                float time = Time.TimeSince(LastShootTimeCannon);
                if (time < 0 || time > RateOfFireCannon)
                {
                    return 1;
                }

                float ratio = Maximinus.Utils.clampRatio(time / RateOfFireCannon);
                if (ratio < .05f)
                {
                    float ratio2 = ratio / .05f;
                    return (float) Math.Sqrt(1 - ratio2);
                }

                return (float) Math.Sqrt((ratio - .05f) / .95f);
            }
        }

        /// <summary>
        /// IsFiringCannon is set on every frame the trigger is held, even when the reload blocks
        /// the shot.
        /// </summary>
        private void ShootCannon()
        {
            float time = (float) Updates.Time.CurrentTime;
            IsFiringCannon = true;

            // The comparison is strict, so shots are more than RateOfFireCannon apart; with a last
            // shot time of 0 the first shot waits until the clock passes 0.5.
            if (time - LastShootTimeCannon > RateOfFireCannon)
            {
                LastShootTimeCannon = time;
                DeferredWantShootCannon.Want();
            }
        }

        private void ShootMachineGun()
        {
            if (CanFireMachineGun)
            {
                DeferredWantShootMachineGun.Want();
                IsFiringMachineGun = true;
            }
        }

        /// <summary>
        /// Without a target there is no shot and IsFiringBuilder stays false.
        /// </summary>
        private void ShootBuilder()
        {
            if (BuilderSelectedBlockDistance == null)
            {
                return;
            }

            IsFiringBuilder = true;
            float time = (float) Updates.Time.CurrentTime;
            if (time - LastShootTimeBuilder > RateOfFireBuilder)
            {
                LastShootTimeBuilder = time;
                DeferredWantShootBuilder.Want();
            }
        }

        /// <summary>
        /// Builds the builder's ball of cell offsets. For each cell it adds an aiming face on every
        /// side whose neighbour falls outside the range or fails the radius test, so only the outer
        /// shell is drawn. It also builds the cannon's aiming mesh: a unit cube at the origin, one
        /// cube BlastRadius-1 along each of the six normals, and stretched boxes for the even
        /// normals.
        /// </summary>
        public static void LoadContent()
        {
            BGtex = MaximinusGame.ContentManager.Load<Texture2D>("UI/gunBG");
            List<Vector3> builderBlocksItem = new List<Vector3>();
            List<Projectile.VertexRay> aimingBlocksVD = new List<Projectile.VertexRay>();
            BuilderMaxAddedBlocksPerShoot = 0;
            // Scans the full cube from -ImplosionRadius to +ImplosionRadius on each axis, (2R+1)³
            // cells.
            for (int a = -LevelData.ImplosionRadius; a <= LevelData.ImplosionRadius; a++)
            for (int b = -LevelData.ImplosionRadius; b <= LevelData.ImplosionRadius; b++)
            for (int c = -LevelData.ImplosionRadius; c <= LevelData.ImplosionRadius; c++)
            {
                Point3D signedDifference = new Point3D(a, b, c);
                if (IsInsideBuilderRadius(signedDifference))
                {
                    BuilderMaxAddedBlocksPerShoot++;
                    Vector3 offset = new Vector3(a, b, c);
                    builderBlocksItem.Add(offset);
                    offset += Vector3.One * .5f;
                    for (byte normal = 0; normal < 6; normal++)
                    {
                        Point3D neighbor = new Point3D(a, b, c) + VertexData.normalsP3[normal];
                        neighbor = new Point3D(Math.Abs(neighbor.X), Math.Abs(neighbor.Y), Math.Abs(neighbor.Z));
                        if (neighbor.X > LevelData.ImplosionRadius || neighbor.Y > LevelData.ImplosionRadius ||
                            neighbor.Z > LevelData.ImplosionRadius ||
                            !IsInsideBuilderRadius(neighbor))
                        {
                            AddAimingBlockFace(aimingBlocksVD, offset, Vector3.One, normal);
                        }
                    }
                }
            }

            BuilderBlocksItem = builderBlocksItem.ToArray();
            BuilderAimingBlocksVB = new VertexBuffer(MaximinusGame.Draw2D.Device, Projectile.VertexRay.VertexDeclaration,
                aimingBlocksVD.Count, BufferUsage.WriteOnly);
            BuilderAimingBlocksVB.SetData(aimingBlocksVD.ToArray());
            // The list is reused for the cannon mesh once its contents are in the builder buffer.
            aimingBlocksVD.Clear();

            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 0);
            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 1);
            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 2);
            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 3);
            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 4);
            AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, Vector3.One, 5);
            for (byte normal = 0; normal < 6; normal++)
            {
                Vector3 nor = VertexData.normalsV3[normal];
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 0);
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 1);
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 2);
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 3);
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 4);
                AddAimingBlockFace(aimingBlocksVD, nor * (LevelData.BlastRadius - 1), Vector3.One, 5);
                // Stretched boxes only for even indices; each is scaled by 0.2 along the
                // components of cornerRay and by (BlastRadius-1)*2-1 along nor, with no offset.
                if (normal % 2 == 0)
                {
                    Vector3 cornerRay = VertexData.normalsV3[(normal + 2) % 6] + VertexData.normalsV3[(normal + 4) % 6];
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 0);
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 1);
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 2);
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 3);
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 4);
                    AddAimingBlockFace(aimingBlocksVD, Vector3.Zero, cornerRay * .2f + nor * ((LevelData.BlastRadius - 1) * 2 - 1), 5);
                }
            }


            CannonAimingBlocksVB = new VertexBuffer(MaximinusGame.Draw2D.Device, Projectile.VertexRay.VertexDeclaration,
                aimingBlocksVD.Count, BufferUsage.WriteOnly);
            CannonAimingBlocksVB.SetData(aimingBlocksVD.ToArray());
        }

        /// <summary>
        /// Cells with y ≥ 0 are tested one unit higher, which trims the upper half of the ball. For
        /// example, with a radius of 3 the limit is 2.79: (0,2,0) is tested as length 3 and is left
        /// out, while (0,-2,0) has length 2 and is kept.
        /// </summary>
        private static bool IsInsideBuilderRadius(Point3D signedDifference)
        {
            if (signedDifference.Y >= 0)
            {
                signedDifference.Y += 1;
            }

            return signedDifference.ToVector3.Length() < .93f * LevelData.ImplosionRadius;
        }

        /// <summary>
        /// Adds one face as two triangles (six vertices). The face lies 0.55 from the offset along
        /// the normal and is 1.1 wide, slightly larger than a cell; scale multiplies each corner
        /// component by component. The winding order differs between even and odd normals, and each
        /// face gets a random grey between 0.9 and 1.
        /// </summary>
        private static void AddAimingBlockFace(List<Projectile.VertexRay> aimingBlocksVD,
            Vector3 offset, Vector3 scale, byte normal)
        {
            const float size = .55f;
            Vector3 a, b, c;
            a = VertexData.normalsV3[normal] * size;
            b = VertexData.normalsV3[(normal + 2) % 6] * size;
            c = VertexData.normalsV3[(normal + 4) % 6] * size;

            Vector3 a2, b2, c2, d;
            a2 = scale * (offset + a + b + c);
            b2 = scale * (offset + a + b - c);
            c2 = scale * (offset + a - b - c);
            d = scale * (offset + a - b + c);

            Vector3 color = Vector3.One * MathHelper.Lerp(.9f, 1f, Utils.RandomRatio);
            if (normal % 2 == 0)
            {
                aimingBlocksVD.Add(new Projectile.VertexRay(a2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(c2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(b2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(c2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(a2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(d, color));
            }
            else
            {
                aimingBlocksVD.Add(new Projectile.VertexRay(a2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(b2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(c2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(c2, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(d, color));
                aimingBlocksVD.Add(new Projectile.VertexRay(a2, color));
            }
        }

        /// <summary>
        /// The current gun's weight rises with transition and the previous gun's weight falls as 1
        /// - transition; any other gun gets 0. SmoothStep eases the result.
        /// </summary>
        public float Transition(Type g)
        {
            return MathHelper.SmoothStep(0, 1, type == g ? transition : (previous == g ? 1 - transition : 0));
        }
    }
}
