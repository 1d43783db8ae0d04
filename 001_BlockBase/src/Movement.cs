/*
 * Simulates, networks and presents one tank's movement for each Player. A Movement owns three
 * MovementState copies (simulation, previous, display), four Corner probes, health and death
 * timing, and the cannon, flag and camera placement derived from them. Each frame, Update gathers
 * stick input for the local player or random or bot input for other tanks, steps StateSimulation,
 * copies it into StateDisplay and then calls UpdateNonSynchronizedState. That call measures cannon
 * and flag clearance against solid blocks and, for the local player, positions the camera through
 * SetCamera. Remote tanks in a network game go through UpdateRemote instead, which blends
 * StatePrevious in while currentSmoothing decays, and ApplyPrediction can fast-forward the
 * simulation by a latency. Static fields such as the collision sphere and ray, AllPositions and
 * the last-frame counters are shared by every instance, and LoadContent must run before the
 * derived speed and frame-length values are used.
 */
namespace BlockBase
{
    using BlockData;
    using LibMaximinus;
    using Maximinus;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using static BlockBase.SpecialBlocks;
    using System;

    /// <summary>
    /// Holds one tank's movement, health and presentation state; its static members are shared by
    /// every tank and by the camera code.
    /// </summary>
    public class Movement
    {
        #region Init

        /// <summary>
        /// Subtracted from a falling Corner's velocityY on each call of
        /// ComputePositionOutsideOfSolidBlocks, so falls accelerate by this much per update.
        /// </summary>
        public const float Gravity = 0.13f;
        public const float LookSpeedDefault = 0.065f;
        public const float LookSpeedFiringFactor = 3f/13f;
        public const float LookSpeedFiringBuilderFactor = 4f/13f;
        public const float MoveSpeed = 0.15f;
        /// <summary>
        /// Multiplied by Tank.ScaleIndependentFactor in LoadContent to give MaxVeloLen.
        /// </summary>
        public const float maxVeloLenBaseScale = 1.25f;
        public const float MaxVeloLenForFiringMachineGun = 0.576f;
        /// <summary>Y below which the tank loses.</summary>
        public const float WaterDeathThreshold = -1f;
        public const float RotationCannonMax = 1.1780972f;
        /// <summary>
        /// Lowest sensitivity reached with a fully pressed trigger; UpdateRemote also subtracts it
        /// from currentSmoothing each call, and SetCamera maps it to full zoom.
        /// </summary>
        public const float MinLowSensitivityFactor = 0.25f;
        /// <summary>
        /// Stays zero until LoadContent runs; SetCamera treats a per-frame displacement above 1.5
        /// times this value as fast movement.
        /// </summary>
        public static float MaxVeloLen;
        /// <summary>
        /// Length of one target frame in seconds, copied from the game's TargetElapsedTime;
        /// ApplyPrediction needs it to be positive so its loop can end.
        /// </summary>
        public static float OneFrameInSeconds;

        /// <summary>
        /// Frame numbers from MaximinusGame.CurrentFrame, written when the local player is involved
        /// in a hit or kill; Reset_Serial sets them back to negative values.
        /// </summary>
        public static int LastFrameLocalPlayerWasHitByMG;
        public static int LastFrameLocalPlayerHitAnyoneWithMG;
        public static int LastFrameLocalPlayerKilledAnyone;

        /// <summary>RADIUS, so actually half the total size.</summary>
        public static BoundingSphere Collision_ProjectileTank_Sphere;
        /// <summary>
        /// One ray reused for every projectile test: its position and direction are overwritten
        /// before each Intersects call.
        /// </summary>
        private static Ray CollisionProjectileRay = default(Ray);

        /// <summary>
        /// When set, Update negates the Y of the local player's look input after sensitivity
        /// smoothing.
        /// </summary>
        public static bool InvertYAxis = false;
        /// <summary>
        /// Swaps which stick drives movement and which drives looking for the local player.
        /// </summary>
        public static bool MoveWithRightThumbStick = false;

        /// <summary>
        /// Must run before MaxVeloLen and OneFrameInSeconds are read, since both are zero until
        /// then.
        /// </summary>
        public static void LoadContent()
        {
            Movement.MaxVeloLen = Movement.maxVeloLenBaseScale * Tank.ScaleIndependentFactor;
            Movement.OneFrameInSeconds = (float) MaximinusGame.Instance.TargetElapsedTime.TotalSeconds;
        }

        #endregion Init

        #region Fields & properties

        /// <summary>
        /// Value restored by ResetDeathState; machine-gun hits subtract from it and any other
        /// projectile sets health straight to zero.
        /// </summary>
        public const int MaxHealth = 100;
        public int Health { get { return this.health; } }
        /// <summary>
        /// Health is clamped to zero on a kill, so zero or less means dead.
        /// </summary>
        public bool Dead { get { return this.health <= 0; } }
        /// <summary>
        /// Holds -1 while alive (set by ResetDeathState) and the Updates.Time value of the death
        /// otherwise.
        /// </summary>
        public double DeathTime { get { return this.deathTime; } }

        /// <summary>When a machine is eliminated, a cheesy effect is shown with a clown falling and the turret rotating like crazy.
        /// This is the direction the turret rotates towards.</summary>
        public Vector3 DeathTurretDirection { get { return this.deathTurretDirection; } }

        /// <summary>
        /// Example: if deathTime is 10 and TimeSince reports 5.5, then 5.5 &gt;
        /// DeadTimeBeforeAllowRespawn (5) and the tank may respawn; the deathTime &gt; 0 test
        /// excludes the -1 alive marker.
        /// </summary>
        public bool DeadLongEnoughToRespawn { get { return (this.deathTime > 0d) && (Updates.Time.TimeSince(this.deathTime) > DeadTimeBeforeAllowRespawn); } }
        /// <summary>
        /// True during the first DeadTimeBeforeAllowRespawn after a recorded death, false while
        /// alive because deathTime is then -1.
        /// </summary>
        public bool DeadButNotLongEnoughToRespawn { get { return (this.deathTime > 0d) && !DeadLongEnoughToRespawn; } }

        public const float DeadTimeBeforeAllowRespawn = 5f;

        /// <summary>
        /// Origin of the remote blend in UpdateRemote; it is stepped alongside the simulation while
        /// smoothing lasts and set equal to it in Reset_Serial.
        /// </summary>
        public MovementState StatePrevious;

        /// <summary>Position and rotation + forces based on network traffic.</summary>
        public MovementState StateDisplay;

        /// <summary>Position and rotation + forces that represent the physical state of this tank.</summary>
        public MovementState StateSimulation;

        /// <summary>
        /// Blend weight used by UpdateRemote; it drops by MinLowSensitivityFactor per call and is
        /// clamped at zero, so a value of 1 reaches 0 in four calls (1, 0.75, 0.5, 0.25, 0).
        /// </summary>
        public float currentSmoothing;

        /// <summary>
        /// Owning player; its Scale sizes the corners and its Index selects the slot in
        /// AllPositions and the shooter check.
        /// </summary>
        public readonly Player player;

        /// <summary>Used to compute the acceleration</summary>
        private Vector3 previousRealVelo;

        /// <summary>
        /// Four probes indexed by the Corner.Index constants and built in the constructor from the
        /// tank bounds.
        /// </summary>
        public Corner[] Corners;

        /// <summary>
        /// Muzzle point recomputed in UpdateNonSynchronizedState from CannonStartPos, gun direction
        /// and CannonScale; the mortar aim trajectory starts here.
        /// </summary>
        public Vector3 CannonExitPos;

        /// <summary>Used for rendering the projectile and machine gun.</summary>
        public Vector3 CannonStartPos;

        /// <summary>Not exact, just a good approximation in this case.</summary>
        public Vector3 Acceleration;

        /// <summary>
        /// Fraction of Tank.CannonLength currently drawn, eased toward the free length found by the
        /// block probe.
        /// </summary>
        public float CannonScale;

        /// <summary>
        /// Fraction of the flag pole drawn, eased 20% per frame toward the clearance found above
        /// the turret.
        /// </summary>
        public float FlagPoleScale;

        public float DistanceToCam;

        /// <summary>
        /// Stick values for the local player, random-walk or bot values for other tanks; zeroed
        /// whenever gameplay input is blocked.
        /// </summary>
        public Vector2 inputLook;
        public Vector2 inputMove;
        /// <summary>By how much the sensitivity should be lowered because the player is firing.
        /// Effect doesn't look exactly like it can be described as the trigger isn't idle at zero,
        /// it also has an intersting lowering effect for the other triggers.</summary>
        public float inputSensitivityFactorFromTrigger;
        /// <summary>
        /// Random-walk state for intro tanks; each component drifts by at most 0.1 per frame and is
        /// kept in range by clampDoubleRatio.
        /// </summary>
        private Vector2 botMove;
        private Vector2 botLook;

        /// <summary>
        /// Backing field for Health; written by projectile hits, water death, remote death and
        /// ResetDeathState.
        /// </summary>
        private int health;
        /// <summary>
        /// Either -1 for alive or the time of death; Update uses a negative value on a dead tank to
        /// detect the first dead frame.
        /// </summary>
        private double deathTime;
        /// <summary>
        /// Set by SetKillState to a random, unnormalized direction with Y 1 and X and Z within
        /// ±0.3.
        /// </summary>
        private Vector3 deathTurretDirection;
        /// <summary>Local indices of the player who killed us, if this player is dead, otherwise null.</summary>
        public byte? DeathKillerLocalIndex;

        /// <summary>
        /// Set by SetKillState and cleared by ResetDeathState.
        /// </summary>
        public bool DeadDeferredLaunchParticles;

        #endregion Fields & properties

        #region Methods

        /// <summary>
        /// Left corners use +BoundLeft and right corners -BoundLeft, front corners +BoundFront and
        /// back corners -BoundFront, all scaled by the player's Scale; each state's player field is
        /// given this Movement.
        /// </summary>
        public Movement(Player player)
        {
            this.player = player;
            this.Corners = new Corner[4];
            this.Corners[Corner.IndexFrontLeft] = new Corner(Tank.BoundLeft * player.Scale, Tank.BoundFront * player.Scale, player.Index);
            this.Corners[Corner.IndexFrontRight] = new Corner(-Tank.BoundLeft * player.Scale, Tank.BoundFront * player.Scale, player.Index);
            this.Corners[Corner.IndexBackLeft] = new Corner(Tank.BoundLeft * player.Scale, -Tank.BoundFront * player.Scale, player.Index);
            this.Corners[Corner.IndexBackRight] = new Corner(-Tank.BoundLeft * player.Scale, -Tank.BoundFront * player.Scale, player.Index);
            this.StateSimulation.player = this;
            this.StatePrevious.player = this;
            this.StateDisplay.player = this;
        }

        public static bool BotEnabled = true;
        public static bool BotFireEnabled = true;

        /// <summary>
        /// One slot per player index, so only indices 0 to 7 fit; written by Update and
        /// UpdateRemote, and disabled remote players get Tank.NotEnabledPos.
        /// </summary>
        public static Vector3[] AllPositions = new Vector3[8];

        /// <summary>
        /// Respawns the tank: clears local-player counters, places it at Player.InitPos, makes all
        /// three states identical, restores health and input, and resets the corners' falling
        /// speed.
        /// </summary>
        public void Reset_Serial()
        {
            if(this.player.IsTheLocalPlayer)
            {
                Movement.LastFrameLocalPlayerWasHitByMG = -1;
                Movement.LastFrameLocalPlayerHitAnyoneWithMG = -1;
                Movement.LastFrameLocalPlayerKilledAnyone = -10;
                // Only offline games record the local spawn time for the bots.
                if(!NetGame.IsNetworkGame) Bot.LocalPlayerLatestSpawnTime = Updates.Time.CurrentTime;
            }
            var pos = Player.InitPos(this.player.Index, 0);
            this.StateSimulation.Reset_Serial(pos);
            // Copying the fresh simulation into both other states leaves nothing for UpdateRemote
            // to blend from the old position.
            this.StatePrevious = this.StateSimulation;
            this.StateDisplay = this.StateSimulation;

            this.ResetDeathState();

            this.inputLook = Vector2.Zero;
            this.inputMove = Vector2.Zero;
            this.inputSensitivityFactorFromTrigger = 1f;

            foreach(var corner in this.Corners) corner.Reset();
            // smoothLerp false gives a lerp ratio of 0, so the camera snaps to the respawn point
            // instead of gliding there.
            if(this.player.IsTheLocalPlayer) this.SetCamera(smoothLerp: false, realVelo: Vector3.Zero);
        }

        /// <summary>
        /// Returns the tank to full health with the -1 alive marker and no killer; it does not move
        /// the tank.
        /// </summary>
        public void ResetDeathState()
        {
            this.health = Movement.MaxHealth;
            this.deathTime = -1d;

            this.DeadDeferredLaunchParticles = false;

            this.DeathKillerLocalIndex = null;
            // Enabled remote players drop any running blend so their display snaps to the
            // simulation.
            if(this.player.NetPlayer.Enabled && !this.player.IsTheLocalPlayer) this.currentSmoothing = 0f;
        }

        /// <summary>
        /// True offline, during the intro, or for the local player; machine-gun damage is only
        /// subtracted in these cases.
        /// </summary>
        public bool IsNotNetworkPrediction { get { return (!NetGame.IsNetworkGame || Updates.IsIntro || this.player.IsTheLocalPlayer); } }

        /// <summary>Only impacts the local player which then informs other peers.
        /// Handles internally health and deathTime modification.</summary>
        /// <param name="posStartOfFrame">The exact starting position of the frame (which means the previous projectile update already took place at that moment).</param>
        /// <param name="posCollision">The position where the collision with the impacted tank occurs.</param>
        /// <returns>true if there is a collision between the projectile and the impacted tank.</returns>
        public bool CheckCollisionProjectile_Parallel(
            Vertex.Type type
            , ref Vertex projectileVertex
            , Vector3 posStartOfFrame, Vector3 translationNorm, float translationLength
            , out Vector3 posCollision)
        {
            // Dead tanks and disabled players cannot be hit, and posCollision is zeroed so the out
            // parameter is always set.
            if(this.Dead || !this.player.NetPlayer.Enabled)
            {
                posCollision = Vector3.Zero;
                return false;
            }
            // The sphere follows the simulation position, not the smoothed display position.
            Movement.Collision_ProjectileTank_Sphere.Center = this.StateSimulation.position;
            Movement.CollisionProjectileRay.Position = posStartOfFrame;
            Movement.CollisionProjectileRay.Direction = translationNorm;
            // Intersects gives the distance along the unit direction; the hit counts only when it
            // lies between 0 and translationLength. Example: translationLength 2 and intersect 1.5
            // give a hit at posStartOfFrame + translationNorm * 1.5, while intersect 2.5 is left
            // for a later frame.
            Movement.Collision_ProjectileTank_Sphere.Intersects(ref Movement.CollisionProjectileRay, out var intersect);
            // A projectile never hits the tank whose local index is packed into it as the shooter.
            if( intersect.HasValue && (intersect >= 0f) && (intersect <= translationLength)
                && (byte) this.player.Index != projectileVertex.UnpackCollidableProjectileShooterLocalIndex)
            {
                var playerIndex = projectileVertex.UnpackCollidableProjectileShooterLocalIndex;
                int futureHealth = this.health;
                // Machine-gun rounds report the exact entry point and subtract Gun.MGdamage; every
                // other projectile type reports the tank centre and is lethal at once.
                if(type == Vertex.Type.MachineGunProjectile)
                {
                    posCollision = posStartOfFrame + translationNorm * intersect.Value;
                    if(this.IsNotNetworkPrediction) futureHealth -= Gun.MGdamage.Value;
                    // These frame stamps drive the hit camera shake and let other code react to
                    // hits given or taken by the local player.
                    if(this.player.IsTheLocalPlayer) Movement.LastFrameLocalPlayerWasHitByMG = MaximinusGame.CurrentFrame;
                    else if(Player.Instances[playerIndex].IsTheLocalPlayer) Movement.LastFrameLocalPlayerHitAnyoneWithMG = MaximinusGame.CurrentFrame;
                }
                else
                {
                    posCollision = this.StateSimulation.position;
                    futureHealth = 0;
                    if(Player.Instances[playerIndex].IsTheLocalPlayer) Movement.LastFrameLocalPlayerKilledAnyone = MaximinusGame.CurrentFrame;
                }
                // On a kill the health is clamped to zero and the killer is stored; offline, the
                // kill is registered here and a sound plays when the killer is the local player.
                if(futureHealth <= 0)
                {
                    futureHealth = 0;
                    this.DeathKillerLocalIndex = projectileVertex.UnpackCollidableProjectileShooterLocalIndex;
                    if(!NetGame.IsNetworkGame)
                    {
                        Player.Instances[this.DeathKillerLocalIndex.Value].NetPlayer.RegisterKill();
                        if(Player.Instances[this.DeathKillerLocalIndex.Value].IsTheLocalPlayer) BlockAudio.PlaySFX(BlockAudio.SFXid.Kaching, Player.LocalPlayer);
                    }
                }
                // Health is written but deathTime is not, so the next Update detects the death and
                // runs SetKillState.
                this.health = futureHealth;
                return true;
            }
            posCollision = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Pushes this tank away from each enabled tank whose centre is closer than
        /// Tank.Collision_TankTank_SphereRadius, by 5% of that radius per overlapping tank. It
        /// moves both position and velocity, and tanks at exactly the same point get no push
        /// because dist must be above 0.
        /// </summary>
        private void RepositionImpulse()
        {
            Vector3 repositionTranslateInTraffic = Vector3.Zero;
            foreach(var tank in Player.Instances)
            {
                if(tank.Index == this.player.Index) continue;
                if(!tank.NetPlayer.Enabled) continue;
                var distVector = this.StateSimulation.position - tank.Movement.StateSimulation.position;
                float dist = distVector.Length();
                if(dist > 0f && dist < Tank.Collision_TankTank_SphereRadius) repositionTranslateInTraffic += Vector3.Normalize(distVector) * Tank.Collision_TankTank_SphereRadius * 0.05f;
            }
            this.StateSimulation.position += repositionTranslateInTraffic;
            this.StateSimulation.velocity += repositionTranslateInTraffic;
        }

        /// <summary>Touches only the local player.</summary>
        public void KilledByWater()
        {
            // Only health changes; the next Update stamps deathTime, plays the kill effects and
            // sends or registers the death.
            this.health = 0;
        }

        /// <summary>
        /// Stores the reported time directly, so Update's first-dead-frame branch is skipped and no
        /// ACKdeath or RegisterDeath comes from this client.
        /// </summary>
        public void KilledDetectedRemotely(float timeOfDeath)
        {
            this.health = 0;
            this.deathTime = timeOfDeath;
            this.SetKillState();
        }

        /// <summary>
        /// Starts the death visuals and explosion sound; the turret direction gets random X and Z
        /// within ±0.3 around straight up.
        /// </summary>
        private void SetKillState()
        {
            this.DeadDeferredLaunchParticles = true;
            this.deathTurretDirection = new Vector3(MathHelper.Lerp(-1f, 1f, Utils.RandomRatio) * 0.3f, 1f, MathHelper.Lerp(-1f, 1f, Utils.RandomRatio) * 0.3f);
            BlockAudio.PlaySFX(BlockAudio.SFXid.ExplosionTank, this.player);
        }

        /// <summary>
        /// Per-frame step for the local tank and for tanks simulated locally, in order: death
        /// detection, traffic push, input, then simulation and presentation.
        /// </summary>
        public void Update(bool useAlternateCamera)
        {
            // A dead tank still carrying the -1 marker is in its first dead frame; stamping
            // deathTime makes this block run once per death.
            if(this.Dead && (this.deathTime < 0d))
            {
                this.deathTime = Updates.Time.CurrentTime;
                this.SetKillState();
                if(NetGame.IsNetworkGame)
                {
                    // In a network game only the local player acknowledges its death to peers;
                    // offline the death is counted directly.
                    if(this.player.IsTheLocalPlayer) NetSend.Send(NetCallbacks.MessageID.ACKdeath);
                }
                else this.player.NetPlayer.RegisterDeath();
            }

            // The traffic push runs before input and the simulation step, so the step starts from
            // the separated position.
            this.RepositionImpulse();

            if(this.player.IsTheLocalPlayer)
            {
                // The local sticks are read only when no free camera, menu or input lock is
                // active; otherwise both inputs are zeroed.
                if(!QuakeCam.Enabled && !GUI.Menus.Enabled && !Input.GameplayInputDisabled)
                {
                    if (!MoveWithRightThumbStick)
                    {
                        this.inputMove = InputV3.StickLeft;
                        this.inputLook = InputV3.StickRight;
                    }
                    else
                    {
                        this.inputMove = InputV3.StickRight;
                        this.inputLook = InputV3.StickLeft;
                    }
                    InputV3.DeadZoneRemoval(ref this.inputMove);
                    InputV3.DeadZoneRemoval(ref this.inputLook);

                    var triggers = InputV3.Triggers;
                    // A released trigger gives 1 and a full trigger gives 0.25; half pressed gives
                    // 0.625.
                    float desiredSensitivity = MathHelper.Lerp(1f, Movement.MinLowSensitivityFactor, triggers.X.clampRatio());

                    // Max builder sensitivity not lowered because this only helps envisaging obstacles while building them.
                    if(this.player.gun.type == Gun.Type.Builder && desiredSensitivity < 1f) desiredSensitivity = 1f;
                    
                    // Exponential smoothing: the old value keeps the Utils.OldPosWeightVal share
                    // and the target supplies the rest each frame.
                    this.inputSensitivityFactorFromTrigger = MathHelper.Lerp(desiredSensitivity, this.inputSensitivityFactorFromTrigger, Utils.OldPosWeightVal);

                    // When we reach the extreme limits we better force the value to the exact limit to avoid considering the tank being on move when on indeed still.
                    if(  (desiredSensitivity <= Movement.MinLowSensitivityFactor || desiredSensitivity >= 1f)
                        && Math.Abs(desiredSensitivity - this.inputSensitivityFactorFromTrigger) < 0.01f) this.inputSensitivityFactorFromTrigger = desiredSensitivity;

                    if (Movement.InvertYAxis) { this.inputLook.Y *= -1f; }
                }
                else
                {
                    this.inputLook = Vector2.Zero;
                    this.inputMove = Vector2.Zero;
                }
            }

            // Input is forced only for tanks that are not the local player, while no level is
            // loading, and either offline or during the intro.
            bool forceInput = !LevelData.Loading;
            forceInput &= (!NetGame.IsNetworkGame || Updates.IsIntro);
            forceInput &= !this.player.IsTheLocalPlayer; // This is the intro for players that don't have their cam on this tank.
            
            if(forceInput && Updates.IsIntro && this.player.IsTheLocalPlayer) forceInput = false;
            if(forceInput)
            {
                if(Updates.IsIntro)
                {
                    // Random walk: each move component changes by up to ±0.1 per frame, and the
                    // look Y drift lies between -0.1 and 0.03, so it tends toward negative values.
                    this.botMove = new Vector2((this.botMove.X + MathHelper.Lerp(-1f, 1f, Utils.RandomRatio) * 0.1f).clampDoubleRatio(), (this.botMove.Y + MathHelper.Lerp(-1f, 1f, Utils.RandomRatio) * 0.1f).clampDoubleRatio());
                    this.inputMove = this.botMove;
                    this.botLook = new Vector2((this.botLook.X + MathHelper.Lerp(-1f, 1f, Utils.RandomRatio) * 0.1f).clampDoubleRatio(), (this.botLook.Y + MathHelper.Lerp(-1f, 0.3f, Utils.RandomRatio) * 0.1f).clampDoubleRatio());
                    this.inputLook = this.botLook;
                }
                else this.player.Bot.UpdateBotInput();
                
                // Forced tanks respawn by themselves once they have been dead long enough.
                if(this.DeadLongEnoughToRespawn) this.Reset_Serial();
            }
            else if(!NetGame.IsNetworkGame && !this.player.IsTheLocalPlayer)
            {
                // Offline tanks that are not forced, such as while a level is loading, get no
                // input.
                this.inputLook = Vector2.Zero;
                this.inputMove = Vector2.Zero;
            }

            // In a network game, tanks stay still in every state except Playing and HostIsAlone.
            if(NetGame.IsNetworkGame && (NetGame.State != NetGame.StateT.Playing && NetGame.State != NetGame.StateT.HostIsAlone))
            {
                this.inputLook = Vector2.Zero;
                this.inputMove = Vector2.Zero;
            }

            // Remote tanks in a network game are not stepped here; UpdateRemote handles them.
            if(Updates.IsIntro || !NetGame.IsNetworkGame || this.player.IsTheLocalPlayer)
            {
                // The start position lets UpdateNonSynchronizedState derive this frame's
                // displacement.
                var oldRealPos = this.StateSimulation.position;
                this.StateSimulation.Update();
                this.StateDisplay = this.StateSimulation;
                
                Movement.AllPositions[this.player.Index] = this.StateDisplay.position;
                // Dead tanks keep their last cannon, flag and camera placement.
                if(!this.Dead) this.UpdateNonSynchronizedState(oldRealPos, useAlternateCamera);
            }
        }

        /// <summary>
        /// Steps a remote tank and blends the display from StatePrevious while currentSmoothing is
        /// above zero, then updates cannon and flag without touching the camera.
        /// </summary>
        public void UpdateRemote()
        {
            if(!this.player.NetPlayer.Enabled)
            {
                Movement.AllPositions[this.player.Index] = Tank.NotEnabledPos;
                return;
            }

            var realSmooth = Movement.MinLowSensitivityFactor; // Smooth increment proportional to nb of frames considered (problem when by chance a frame takes more time...)
            this.currentSmoothing -= realSmooth;
            if(this.currentSmoothing < 0f) this.currentSmoothing = 0f;
            var oldRealPos = this.StateSimulation.position;
            this.StateSimulation.Update();
            // StatePrevious is stepped too, so both blend ends move forward by one frame.
            if(this.currentSmoothing > 0f) this.StatePrevious.Update();
            if(this.currentSmoothing > 0f) this.StateDisplay.Lerp(ref this.StateSimulation, ref this.StatePrevious, this.currentSmoothing);
            else this.StateDisplay = this.StateSimulation;

            Movement.AllPositions[this.player.Index] = this.StateDisplay.position;

            // useAlternateCamera true keeps a remote tank from driving the local camera.
            this.UpdateNonSynchronizedState(oldRealPos, useAlternateCamera: true);
        }

        /// <summary>
        /// Advances the simulation by whole frames covering the latency, capped at 0.5 s. Example:
        /// with a frame of 1/60 s and 0.09 s latency, five steps run and the remaining 0.0067 s is
        /// dropped.
        /// </summary>
        public void ApplyPrediction(float latencySeconds)
        {
            latencySeconds = Math.Min(0.5f, latencySeconds); // Not too long, otherwise the game simulation displayed on this client takes lots of time/non available resources to compute.
            while(latencySeconds >= Movement.OneFrameInSeconds)
            {
                this.StateSimulation.Update();
                latencySeconds -= Movement.OneFrameInSeconds;
            }
        }

        /// <summary>Does not affect gameplay though. Gameplay uses only simulation state.</summary>
        /// <param name="posStartOfFrame">Position when entering update function.</param>
        /// <param name="useAlternateCamera"></param>
        public void UpdateNonSynchronizedState(Vector3 posStartOfFrame, bool useAlternateCamera)
        {
            // Cannon base sits above and ahead of the display position along the turret axes.
            this.CannonStartPos = this.StateDisplay.position + this.StateDisplay.orientationTurret.Up * Tank.CannonStartHeight + this.StateDisplay.orientationTurret.Forward * Tank.CannonStartInForward;

            // Probes forward along the gun in 1-unit steps from 1, stopping at the first point
            // with solid blocks nearby; the last step is capped at CannonLength. Example: with
            // CannonLength 4.5 the points 1, 2, 3, 4 and 4.5 are tested, and a block near 3 leaves
            // the length at 3.
            float cannonLengthComputed = 1f;
            while(cannonLengthComputed < Tank.CannonLength-0.05f)
            {
                if(LevelData.Current.IsSolidInNeighborhood(LevelData.BlockIndexFromFloatPosition(this.CannonStartPos + this.StateDisplay.orientationGuns.Forward * cannonLengthComputed), 2)) break;
                cannonLengthComputed = Math.Min(cannonLengthComputed + 1f, Tank.CannonLength);
            }

            // Retraction a little after firing projectile for 'x' frames. (using the actual model, not the firing higher precision machine gun).
            float retractRatio = this.player.gun.CannonRetractRatioAfterShoot;
            // A retract ratio of 0 shortens the cannon to 40% of its free length, and 1 leaves it
            // full.
            cannonLengthComputed *= MathHelper.Lerp(0.4f, 1f, retractRatio);

            // While retracting (ratio below 1) the scale snaps to the target; otherwise it moves
            // 60% of the way each frame.
            this.CannonScale = MathHelper.Lerp(this.CannonScale, cannonLengthComputed / Tank.CannonLength, (retractRatio < 1f) ? 1f : 0.6f);
            this.CannonExitPos = this.CannonStartPos + this.StateDisplay.orientationGuns.Forward * Tank.CannonLength * this.CannonScale;

            // Raises the test point along the turret's up axis in steps of 1/FlagPoleLength of the
            // pole until a solid block is near; the result is clamped to 1 and then eased in.
            float targetFlagScale = 0f;
            while(targetFlagScale < 1f)
            {
                if(LevelData.Current.IsSolidInNeighborhood(LevelData.BlockIndexFromFloatPosition(this.StateDisplay.position + Vector3.Transform(-Tank.FlagInitialOffset + Vector3.Up * targetFlagScale * Tank.FlagPoleLength, this.StateDisplay.orientationTurret)), 1)) break;
                targetFlagScale += 1f / Tank.FlagPoleLength;
            }
            targetFlagScale = Math.Min(targetFlagScale, 1f);
            this.FlagPoleScale = MathHelper.Lerp(this.FlagPoleScale, targetFlagScale, 0.2f);

            // realVelo is the display displacement over this frame, and Acceleration is its change
            // since the previous call.
            var realVelo = this.StateDisplay.position - posStartOfFrame;
            this.Acceleration = realVelo - this.previousRealVelo;
            this.previousRealVelo = realVelo;

            // Only the local player's own update moves the camera, and only when the alternate
            // camera is off.
            if(this.player.IsTheLocalPlayer && !useAlternateCamera) this.SetCamera(smoothLerp: true, realVelo: realVelo);
        }

        /// <summary>
        /// Places a chase camera behind and above the turret, pulls it toward the cannon when
        /// blocks are in the way, and applies zoom, hit shake and smoothing.
        /// </summary>
        private void SetCamera(bool smoothLerp, Vector3 realVelo)
        {
            // During the intro this method leaves the camera untouched.
            if(Updates.IsIntro) return;
            // The view axis follows the turret's horizontal heading plus the gun's vertical
            // component, so the camera pitches with the gun.
            var xzDir = Vector3.Normalize(Vector3.Normalize(new Vector3(this.StateDisplay.orientationTurret.Forward.X, 0f, this.StateDisplay.orientationTurret.Forward.Z))
                + Vector3.Up * this.StateDisplay.orientationGuns.Forward.Y);
            var mo = Player.OrientationFromDirNotUp(xzDir);

            // lerpRatio is the weight kept from the previous camera; 0 snaps.
            float lerpRatio = (smoothLerp ? 0.75f : 0f);

            // Desired spot is 12 up, 12 back and 4 left of the tank, scaled; tankPos is the
            // fallback close to the cannon.
            var camPos = this.StateDisplay.position + (mo.Up * 12f + mo.Backward * 12f + mo.Left * 4f) * Tank.ScaleIndependentFactor;
            var tankPos = this.CannonStartPos + mo.Left * Tank.BoundLeft * 0.7f + mo.Up * Tank.BoundUp * 1f + mo.Backward * Tank.BoundFront * 0f;

            var cameraViewDirection = Vector3.Normalize(mo.Forward + mo.Down * 0.3f);
            var cameraUpDirection = mo.Up;

            Vector3 computedPos;
            // mulFactor turns one world unit into a fraction of the path. Example: at distance 10
            // the step is 0.1, and the probe tests fractions 0.3, 0.4, and so on (3 units ahead),
            // stopping at the first solid cell.
            var mulFactor = 1f / Vector3.Distance(camPos, tankPos);
            float availableFactor = 0f;
            while(availableFactor < 1f)
            {
                var currentPos = Movement.ComputeCamPos(camPos, tankPos, availableFactor + 3 * mulFactor);
                if(PosNotAvailableForCamera(Point3D.ConvertFromFloat(currentPos))) break;
                availableFactor += 1f * mulFactor;
            }
            // If the desired spot itself is free, the camera goes fully there even when a block
            // lies on the path.
            if(availableFactor < 1f && !PosNotAvailableForCamera(Point3D.ConvertFromFloat(camPos))) availableFactor = 1f;
            availableFactor = Utils.clampRatio(availableFactor);
            computedPos = Movement.ComputeCamPos(camPos, tankPos, availableFactor);
            // The camera never goes below Y 9.
            computedPos.Y = Math.Max(9f, computedPos.Y);

            // Fast movement uses 0.5 and a blocked path 0.65; otherwise 0.75 is kept.
            if(realVelo.Length() > Movement.MaxVeloLen * 1.5f) lerpRatio = 0.5f;
            else if(availableFactor < 1f) lerpRatio = 0.65f;

            // Keeps the camera at least BoundTurretUp + 1 above the tank along the turret's up
            // axis.
            var distToTurret = Vector3.Dot(computedPos - this.StateDisplay.position, this.StateDisplay.orientationTurret.Up);
            float minTurretDist = Tank.BoundTurretUp + 1;

            if(distToTurret < minTurretDist) computedPos += this.StateDisplay.orientationTurret.Up * (minTurretDist - distToTurret);

            // Maps sensitivity to zoom: 1 gives 0, 0.25 gives 1, and 0.625 gives 0.5.
            MaximinusGame.Instance.Camera.ZoomFactor = 1f - (this.inputSensitivityFactorFromTrigger - MinLowSensitivityFactor) / 0.75f;
            if(MaximinusGame.Instance.Camera.ZoomFactor > 0f)
            {
                // While zoomed, the view turns toward the predicted mortar landing point or along
                // the gun; with the machine gun the camera also moves toward the muzzle.
                cameraViewDirection = Vector3.Lerp(cameraViewDirection, this.player.gun.type == Gun.Type.Mortar ? Vector3.Normalize(this.ComputeMortarProjEndPos - MaximinusGame.Instance.Camera.Pos) : this.StateDisplay.orientationGuns.Forward, MaximinusGame.Instance.Camera.ZoomFactor);
                if(this.player.gun.type == Gun.Type.MG) computedPos = Vector3.Lerp(computedPos, this.CannonStartPos + this.StateDisplay.orientationGuns.Forward * Tank.CannonLength + this.StateDisplay.orientationGuns.Up * 2f, MaximinusGame.Instance.Camera.ZoomFactor);
            }

            // For the first five frames after a machine-gun hit the position jitters by up to 1
            // per axis without smoothing; the look and up directions are always smoothed.
            MaximinusGame.Instance.Camera.Change(newPos: ((MaximinusGame.CurrentFrame - Movement.LastFrameLocalPlayerWasHitByMG) < 5) ? computedPos + new Vector3(Utils.RandomBetween(-1f, 1f), Utils.RandomBetween(-1f, 1f), Utils.RandomBetween(-1f, 1f)) * 1f : Vector3.Lerp(computedPos, MaximinusGame.Instance.Camera.Pos, lerpRatio)
                , newLookDirection: Vector3.Lerp(cameraViewDirection, MaximinusGame.Instance.Camera.LookDirection, lerpRatio), newUp: Vector3.Lerp(cameraUpDirection, MaximinusGame.Instance.Camera.Up, lerpRatio));
        }

        /// <summary>
        /// Walks the cannon projectile's gravity path in 0.2 steps of the delay argument, stopping
        /// below 3, at Y 0 or lower, or inside a solid block, and returns the last sample.
        /// </summary>
        private Vector3 ComputeMortarProjEndPos
        {
            get
            {
                float testedGravityDelay = 0f;
                Vector3 testedEndPos;
                var initialSpeed = this.StateDisplay.orientationGuns.Forward * Vertex.Speeds[(int) Vertex.Type.CannonProjectile];
                do
                {
                    testedEndPos = Vertex.ComputePositionProjWithGravity(this.CannonExitPos, initialSpeed, testedGravityDelay, 0);
                    testedGravityDelay += 0.2f;
                }
                while(testedGravityDelay < 3f && (testedEndPos.Y > 0f && !LevelData.Current.IsSolid((int) testedEndPos.X, (int) testedEndPos.Y, (int) testedEndPos.Z)));
                return testedEndPos;
            }
        }
        
        /// <summary>
        /// Neighbourhood 0 is passed, the smallest value used in this file.
        /// </summary>
        private static bool PosNotAvailableForCamera(Point3D camPos) { return LevelData.Current.IsSolidInNeighborhood(camPos, 0); }

        /// <summary>
        /// Factor 0 gives the fallback position and factor 1 gives the desired one.
        /// </summary>
        private static Vector3 ComputeCamPos(Vector3 newPosIfAvailable, Vector3 newPosIfNotAvailable, float availableFactor)
        {
            return Vector3.Lerp(newPosIfNotAvailable, newPosIfAvailable, availableFactor);
        }

        #endregion Methods

        #region Corner computing Nested Type

        /// <summary>
        /// A probe at a fixed offset from the tank centre that counts the solid block column under
        /// and above it, letting the tank fall, climb or stop at walls.
        /// </summary>
        public class Corner
        {
            public const int IndexFrontLeft = 0;
            public const int IndexFrontRight = 1;
            public const int IndexBackLeft = 2;
            public const int IndexBackRight = 3;
            /// <summary>
            /// A column this tall counts as a wall too high to climb.
            /// </summary>
            public const int MaxSolidBlocksAboveMe = 5;

            /// <summary>
            /// The signs of these offsets pick the side: positive left and positive front.
            /// </summary>
            private readonly float OffsetLeft, OffsetFront;
            private Vector3 position;
            /// <summary>
            /// Type of the cell below the last sample that returned a non-empty type; it keeps its
            /// old value when all samples are empty.
            /// </summary>
            public BlockData.Block.Type blockType;
            /// <summary>
            /// Falling speed, grown by gravity while nothing is below and cleared on the floor.
            /// </summary>
            private float velocityY;
            /// <summary>
            /// -1 means no floor below, 0 means resting on a floor, and 1 to MaxSolidBlocksAboveMe
            /// is the height of the column to climb.
            /// </summary>
            private int solidBlocksAboveMeCountingCurrent;
            private readonly int MyPlayerIndex;

            public Vector3 Position { get { return this.position; } }

            public Corner(float offsetLeft, float offsetFront, int myPlayerIndex)
            {
                this.OffsetLeft = offsetLeft;
                this.OffsetFront = offsetFront;
                this.MyPlayerIndex = myPlayerIndex;
            }

            /// <summary>
            /// Clears only the falling speed; position and counts are recomputed by
            /// CountSolidBlocksAbove.
            /// </summary>
            public void Reset() { this.velocityY = 0f; }

            private Vector3 ComputePos(Vector3 centerPos, Matrix orientation) { return centerPos + orientation.Left * this.OffsetLeft + orientation.Forward * this.OffsetFront; }

            /// <summary>
            /// Samples points from just outside the corner inward toward the centre in steps of 3
            /// and keeps the highest count, stopping early at a wall. Example: OffsetLeft 4.2 and
            /// OffsetFront -6.5 give left steps 5, 2 and front steps 7, 4, 1 (backward because of
            /// the sign), six samples in all.
            /// </summary>
            public void CountSolidBlocksAbove(
                 Vector3 centerPos
                , Matrix orientation
                )
            {
                this.position = this.ComputePos(centerPos, orientation);
                BlockData.Block.Type myBlockType;
                // Reset every call; the loops always take at least one sample, since each start
                // value is 1 or more.
                this.solidBlocksAboveMeCountingCurrent = -1;
                // Do not try to climb showers (heights lower than Y(=3)).
                var buffer = 3;
                for(int offsetBy1Left = (int)(Math.Abs(this.OffsetLeft)+1); this.solidBlocksAboveMeCountingCurrent < Corner.MaxSolidBlocksAboveMe && offsetBy1Left >= 1; offsetBy1Left -= buffer)
                {
                    for(int offsetBy1Front = (int)(Math.Abs(this.OffsetFront)+1); this.solidBlocksAboveMeCountingCurrent < Corner.MaxSolidBlocksAboveMe && offsetBy1Front >= 1; offsetBy1Front -= buffer)
                    {
                        this.solidBlocksAboveMeCountingCurrent = Math.Max(this.solidBlocksAboveMeCountingCurrent,
                            Corner.CountSolidBlocksAboveMeCountingCurrent(BlockData.Point3D.ConvertFromFloat(centerPos
                                + orientation.Left * offsetBy1Left * Math.Sign(this.OffsetLeft)
                                + orientation.Forward * offsetBy1Front * Math.Sign(this.OffsetFront)),
                            out myBlockType));
                        // The last solid block type sampled is kept. Empty never overwrites it.
                        if(myBlockType != BlockData.Block.Type.Empty) this.blockType = myBlockType;
                    }
                }
            }

            /// <summary>
            /// True when no sampled point had a solid block beneath it.
            /// </summary>
            public bool NothingBelow { get { return this.solidBlocksAboveMeCountingCurrent < 0; } }

            public int SolidBlocksAboveMeCountingCurrent { get { return this.solidBlocksAboveMeCountingCurrent; } }

            /// <summary>
            /// The count is capped at MaxSolidBlocksAboveMe, so this is true only at the cap.
            /// </summary>
            public bool TouchesWallTooHighToClimb { get { return (this.SolidBlocksAboveMeCountingCurrent >= MaxSolidBlocksAboveMe); } }

            /// <param name="anyNeighborCornerAlsoNothingBelow">If no floor around, the gravity plays at full.</param>
            public void ComputePositionOutsideOfSolidBlocks(bool anyNeighborCornerAlsoNothingBelow)
            {
                // Without a floor the corner keeps its falling speed but gains gravity only if a
                // neighbour also has nothing below. Example: starting at 0, velocityY becomes
                // -0.13 and then -0.26, lowering Y by 0.13 and then 0.26.
                if(this.NothingBelow)
                {
                    this.velocityY -= Movement.Gravity * (anyNeighborCornerAlsoNothingBelow ? 1f : 0f);
                    this.position.Y += this.velocityY;
                    return;
                }
                // Climbable steps lift the corner by a quarter block per block of height each
                // call, so a 2-block step lifts it 0.5; walls leave it in place, and velocityY is
                // not cleared here.
                if(this.solidBlocksAboveMeCountingCurrent > 0)
                {
                    if(this.TouchesWallTooHighToClimb) return;
                    float vel = this.solidBlocksAboveMeCountingCurrent * 1f / 4f;
                    this.position.Y += vel;
                    return;
                }
                // Resting on a floor stops any fall.
                this.velocityY = 0f;
            }

            /// <summary>
            /// Applies only when all four corners rest on a floor and are within 2 of the back-left
            /// corner's height; each corner more than 0.05 above its truncated Y is lowered by
            /// 0.04, so 5.30 becomes 5.26.
            /// </summary>
            public static void CorrectHeightOnFlatFloor(Corner[] corners)
            {
                // A little gap can occur when nearly flat surface and the tank is close to being summited until it finally is able to climb.
                // When this gap also occurs sideways (non only in the direction of movement), we have a problem producing an unwanted oscillation effect often accompanied of walking on walls.
                // So we attempt at correcting this tiny oscillation when we test a little above the floor (d'oh!!).
                float futureHeight = corners[Corner.IndexBackLeft].position.Y;
                float limitInHalfBlocks = 2f;
                bool correctHeight = true;
                correctHeight &= corners[Corner.IndexBackLeft].SolidBlocksAboveMeCountingCurrent == 0
                    && corners[Corner.IndexBackRight].SolidBlocksAboveMeCountingCurrent == 0
                    && corners[Corner.IndexFrontLeft].SolidBlocksAboveMeCountingCurrent == 0
                    && corners[Corner.IndexFrontRight].SolidBlocksAboveMeCountingCurrent == 0;

                correctHeight &= Math.Abs(corners[Corner.IndexBackRight].position.Y - futureHeight) < limitInHalfBlocks
                    && Math.Abs(corners[Corner.IndexFrontLeft].position.Y - futureHeight) < limitInHalfBlocks
                    && Math.Abs(corners[Corner.IndexFrontRight].position.Y - futureHeight) < limitInHalfBlocks;
                if(correctHeight)
                {
                    foreach(var corner in corners)
                    {
                        int truncY = (int) corner.Position.Y;
                        float gap = corner.position.Y - truncY;
                        float hackShift = 1f;
                        if(gap > 0.05f * hackShift) corner.position.Y -= 0.04f * hackShift;
                    }
                }
            }

            /// <summary>
            /// Plain mean of the four corner positions.
            /// </summary>
            public static Vector3 PositionAverage(Corner[] corners)
            {
                return (corners[Corner.IndexFrontLeft].position + corners[Corner.IndexFrontRight].position + corners[Corner.IndexBackLeft].position + corners[Corner.IndexBackRight].position) / 4f;
            }

            /// <summary>
            /// Forward runs from the back-edge midpoint to the front-edge midpoint, up is forward
            /// crossed with the right-to-left span, and left is up crossed with forward. Coincident
            /// corners give NaN from Normalize, and Identity is returned instead.
            /// </summary>
            public static Matrix Orientation(Corner[] corners)
            {
                var middleFrontPos = (corners[Corner.IndexFrontLeft].position + corners[Corner.IndexFrontRight].position) / 2f;
                var middleBackPos = (corners[Corner.IndexBackLeft].position + corners[Corner.IndexBackRight].position) / 2f;
                var middleLeftPos = (corners[Corner.IndexFrontLeft].position + corners[Corner.IndexBackLeft].position) / 2f;
                var middleRightPos = (corners[Corner.IndexFrontRight].position + corners[Corner.IndexBackRight].position) / 2f;
                var orienDir_FB = Vector3.Normalize(middleFrontPos - middleBackPos);
                var cross_FB_LR = Vector3.Cross(orienDir_FB, middleLeftPos - middleRightPos);
                var orienDir_UD = Vector3.Normalize(cross_FB_LR);
                var orienDir_LR = Vector3.Normalize(Vector3.Cross(orienDir_UD, orienDir_FB));
                if(float.IsNaN(orienDir_UD.X) || float.IsNaN(orienDir_FB.X) || float.IsNaN(orienDir_LR.X)) return Matrix.Identity;
                var finalOrientation = Matrix.Identity;
                finalOrientation.Forward = orienDir_FB;
                finalOrientation.Up = orienDir_UD;
                finalOrientation.Left = orienDir_LR;
                return finalOrientation;
            }

            /// <summary>
            /// Cells below Y 0 count as not solid but still report T11stone as their type.
            /// </summary>
            private static bool IsSolid(BlockData.Point3D block, out BlockData.Block.Type type)
            {
                if(block.Y < 0)
                {
                    type = BlockData.Block.Type.T11stone;
                    return false;
                }
                type = BlockData.LevelData.Current.Get(block);
                return (type != BlockData.Block.Type.Empty);
            }

            /// <summary>
            /// Same test with the block type discarded.
            /// </summary>
            private static bool IsSolid(BlockData.Point3D block)
            {
                BlockData.Block.Type t;
                return Corner.IsSolid(block, out t);
            }

            /// <summary>
            /// Returns -1 when the cell below is not solid, 0 when the cell itself is empty, and
            /// otherwise the solid run from this cell upward, capped at MaxSolidBlocksAboveMe; the
            /// type reported is that of the cell below. Example: this cell and the one above solid,
            /// the next empty, gives 2.
            /// </summary>
            private static int CountSolidBlocksAboveMeCountingCurrent(BlockData.Point3D block, out BlockData.Block.Type type)
            {
                if(!Corner.IsSolid(block - BlockData.Point3D.UnitY, out type)) return -1;
                if(!Corner.IsSolid(block)) return 0;
                for(int result = 1; result <= Corner.MaxSolidBlocksAboveMe; result++) { if(!Corner.IsSolid(block + BlockData.Point3D.UnitY * result)) return result; }
                return Movement.Corner.MaxSolidBlocksAboveMe;
            }
        }

        #endregion Nested Type

    }

}
