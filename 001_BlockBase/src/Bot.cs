/*
 * Drives a computer-controlled player by writing joystick-style look and move inputs into its
 * Movement, the way a pad would. UpdateBotInput aims at a predicted point on the current target on
 * every frame and fires once the look input is small enough. Heavier work (retargeting,
 * line-of-sight sampling and the move direction) runs only on one frame in eight, staggered by
 * player index. The target, chosen gun, aim error and visibility flag persist between frames, and
 * FindClosestTarget is what replaces the target.
 */
using System;
using Microsoft.Xna.Framework;
using Maximinus;
using System.Diagnostics;

namespace BlockBase
{
    public class Bot
    {
        /// <summary>
        /// Player indices are taken as 1-based into the name table, so index 1 gives names[0]; any
        /// index past the table's seven entries, for example 8, falls back to defaultName.
        /// </summary>
        public static string Name(int playerIndex)
        {
            if ((playerIndex - 1) >= names.Length) return defaultName;
            return names[playerIndex - 1];
        }
        /// <summary>
        /// Heavy bot logic runs only when CurrentFrame % 8 equals player.Index % 8. This spreads
        /// bots over eight frame slots, so each bot replans once every 8 frames.
        /// </summary>
        private const int frameInterval = 8;
        static readonly string defaultName = "CPU";
        static readonly string[] names = { "KASPAROV", "TESLA", "EDISON", "WOLFGANG", "PASCAL", "EINSTEIN", "CARMACK" };

        Player player;
        /// <summary>
        /// Below this distance, and with a clear line of sight, the bot strafes around the target
        /// instead of driving at it.
        /// </summary>
        float preferredDistance;
        Vector3 previousPosition;
        /// <summary>
        /// This is the gun the bot wants, not the one it holds; UpdateBotInput calls Switch each
        /// frame until player.gun.type matches it.
        /// </summary>
        Gun.Type gun;
        /// <summary>
        /// This random offset is added to the aim point and re-rolled every 60 frames, so bots do
        /// not aim perfectly.
        /// </summary>
        Vector3 ErrorInTargetPos = Vector3.Zero;

        /// <summary>
        /// The flag is computed only on the bot's throttled frame but read on every frame for the
        /// fire decision, so it can lag by up to 7 frames.
        /// </summary>
        bool canSeePlayer = true;
        /// <summary>
        /// This sets the strafing direction: true rotates the approach vector +90 degrees about Y,
        /// false rotates it -90 degrees.
        /// </summary>
        bool turnSens = true;
        Player target;

        /// <summary>
        /// Until CurrentFrame passes this value, the periodic FindClosestTarget call is suppressed,
        /// so a target chosen at random after getting stuck is kept for 150 frames.
        /// </summary>
        int dontSearchNewTargetUntilFrame;

        public Bot(Player player)
        {
            this.player = player;
            turnSens = Maximinus.Utils.RandomBool;
            // Bots get different standoff distances by index, from 150 at index 0 toward 400 at
            // MaxPlayers; an index of half MaxPlayers gives 275.
            preferredDistance = MathHelper.Lerp(150, 400, (float)player.Index / Player.MaxPlayers);
        }
        /// <summary>
        /// When set, FindClosestTarget always returns the local player, so every bot hunts that
        /// player.
        /// </summary>
        static public bool SuperHardcorePlayerVersusBots = false;
        public static int Count = 3;
        /// <summary>
        /// Firing on the local player is held off until 5 seconds after this time, a grace period
        /// after that player spawns.
        /// </summary>
        public static double LocalPlayerLatestSpawnTime = 0;

        public void UpdateBotInput()
        {
            // Zeroing both inputs before returning makes the tank stop while disabled, during a
            // load transition or while a menu is open.
            if (!player.NetPlayer.Enabled || LoadScreen.Transition > 0.0f || GUI.Menus.Enabled)
            {
                player.Movement.inputMove = Vector2.Zero;
                player.Movement.inputLook = Vector2.Zero;
                return;
            }

            // The target is re-acquired immediately when it is missing or dead; if no candidate
            // exists the bot idles for this frame.
            if (target == null || target.Movement.Dead) FindClosestTarget();
            if (target == null)
            {
                player.Movement.inputMove = Vector2.Zero;
                player.Movement.inputLook = Vector2.Zero;
                return;
            }

            Vector3 start = player.Movement.CannonExitPos;
            // The aim point is the target's position raised by half the turret height, so the bot
            // aims at the body centre rather than the base.
            Vector3 end = target.Movement.StateSimulation.position
            + target.Movement.StateSimulation.orientationBase.Up * (Tank.BoundTurretUp * 0.5f)
            ;
            // This is lead prediction: the target's velocity is divided by the frame time and
            // multiplied by distance over projectile speed. MG uses the machine-gun projectile
            // speed and every other gun uses the cannon speed.
            end += target.Movement.StateSimulation.velocity / Maximinus.MaximinusGame.FrameTimeSeconds * Vector3.Distance(start, end) / (gun == Gun.Type.MG ? SpecialBlocks.Vertex.Speeds[(int)SpecialBlocks.Vertex.Type.MachineGunProjectile] : SpecialBlocks.Vertex.Speeds[(int)SpecialBlocks.Vertex.Type.CannonProjectile]);
            end += ErrorInTargetPos;

            // The mortar aim point is raised by a tenth of the distance to arc the shot, so a
            // target 300 away is aimed 30 higher.
            if (gun == Gun.Type.Mortar)
                end.Y += Vector3.Distance(end, start) / 10;
            Vector3 delta = end - start;

            // A zero delta would make the normalizations below produce no usable direction, so the
            // frame is skipped.
            if (delta == Vector3.Zero) return;

            Vector3 dirToTarget = Vector3.Zero;
            // The aim vector is expressed in the gun's own frame, so its X and Y components act
            // directly as horizontal and vertical look errors. If inversion throws, the previous
            // inputs are kept.
            try
            {
                dirToTarget = Vector3.Transform(delta, Matrix.Invert(player.Movement.StateSimulation.orientationGuns));
            }
            catch (Exception)
            {
                return;
            }

            // Yaw uses the horizontal direction only, so the target's height does not weaken the
            // turning input.
            Vector3 dirToTargetFlat = dirToTarget;
            dirToTargetFlat.Y = 0;
            dirToTargetFlat.Normalize();
            player.Movement.inputLook = Vector2.UnitX * Maximinus.Utils.clampDoubleRatio(dirToTargetFlat.X * (gun == Gun.Type.MG ? 4 : 4));
            dirToTarget.Normalize();
            // Pitch gain is 8 for MG and 2 otherwise, after which the combined look vector is
            // scaled back to length 1 if it exceeds it.
            player.Movement.inputLook += Vector2.UnitY * Maximinus.Utils.clampDoubleRatio(dirToTarget.Y * (gun == Gun.Type.MG ? 8 : 2));
            float k = player.Movement.inputLook.Length();
            if (k > 1) player.Movement.inputLook /= k;

            // A gun switch takes priority over firing: no shot is attempted on a frame where the
            // held gun still differs from the wanted one.
            if (player.gun.type != gun)
            {
                player.gun.Switch(true);
            }
            else if (canSeePlayer && player.gun.type != Gun.Type.Builder && !target.Movement.Dead)
            {
                // The mortar fires when the aim is within 0.5 and only in its staggered 15-frame
                // window: frames 0-14 serve indices 0, 3, 6, frames 15-29 serve indices 1, 4, 7,
                // and so on. Other guns need the look input below 0.1, which means nearly on
                // target.
                if (player.gun.type == Gun.Type.Mortar ? player.Movement.inputLook.Length() < 0.5f && Maximinus.MaximinusGame.CurrentFrame / 15 % 3 == player.Index % 3 : player.Movement.inputLook.Length() < 0.1f)
                    if (Movement.BotFireEnabled)
                        if (!target.IsTheLocalPlayer || Updates.Time.TimeSince(LocalPlayerLatestSpawnTime) > 5)
                            player.gun.Shoot_Serial();
            }
            // Everything below moves the tank, so when BotEnabled is off the bot still aims and
            // fires but stays put.
            if (!Movement.BotEnabled) return;

            // Every 60 frames, each axis of the aim error gets a centred random value scaled by
            // another random ratio times 10.
            if (Maximinus.MaximinusGame.CurrentFrame % 60 == 0)
            {
                ErrorInTargetPos = new Vector3((Maximinus.Utils.RandomRatio - 0.5f)*2, (Maximinus.Utils.RandomRatio - 0.5f)*2, (Maximinus.Utils.RandomRatio - 0.5f)*2) * Maximinus.Utils.RandomRatio * 10;
                // Moving less than 20 units over the last 60 frames counts as stuck. The bot then
                // picks a random other player as its target and blocks retargeting for 150 frames.
                if (Vector3.Distance(player.Movement.StateSimulation.position, previousPosition) < 20)
                {
                    int lastTargetIndex = target.Index;
                    int i = 0;
                    // The loop draws random players until one is neither this bot nor the previous
                    // target, giving up after 11 draws.
                    while (true)
                    {
                        target = Player.Instances[Maximinus.Utils.Random.Next(Player.MaxPlayers)];
                        if (target.Index != player.Index && target.Index != lastTargetIndex) break;

                        if (i++ >= 10) break;
                    }
                    dontSearchNewTargetUntilFrame = Maximinus.MaximinusGame.CurrentFrame + 150;
                }
                previousPosition = player.Movement.StateSimulation.position;
            }

            // Nothing below runs unless this is the bot's own slot in the 8-frame cycle.
            if (Maximinus.MaximinusGame.CurrentFrame % frameInterval != player.Index % frameInterval) return;

            // Within its own slots, a bot also retargets every 8th slot, which is every 64 frames,
            // unless the stuck lockout is active.
            if (target.Movement.Dead || target == null || Maximinus.MaximinusGame.CurrentFrame / frameInterval % 8 == 0)
            {
                if (Maximinus.MaximinusGame.CurrentFrame > dontSearchNewTargetUntilFrame) FindClosestTarget();
            }

            canSeePlayer = true;
            // Line of sight is sampled along the aim segment every 1/30 of its length from 10%
            // onward and stops at the first solid block.
            for (float l = 0.1f; canSeePlayer && l < (1.0f); l += (1.0f / 30.0f))
            {
                canSeePlayer = !BlockData.LevelData.Current.IsSolid(BlockData.Point3D.ConvertFromFloat(Vector3.Lerp(start, end, l)));
            }

            float distance = delta.Length();
            if (distance <= 0.0f)
            {
                player.Movement.inputMove = Vector2.Zero;
                return;
            }
            // When close and visible, the move direction is turned 90 degrees so the bot circles
            // the target; it flips direction with a chance of 1 in 333 per update.
            if (distance < preferredDistance && canSeePlayer)
            {
                delta = Vector3.Transform(delta, Matrix.CreateRotationY((float)Math.PI / 2 * (turnSens ? 1 : -1)));
                if (Maximinus.Utils.OneChanceOutOf(333)) turnSens = !turnSens;
            }

            // With a chance of 1 in 1000 per update the wanted gun toggles between MG and Mortar;
            // only these two are ever chosen here.
            if (Maximinus.Utils.OneChanceOutOf(1000)) gun = gun == Gun.Type.MG ? Gun.Type.Mortar : Gun.Type.MG;

            // The direction is converted into turret space, and X with negated Z becomes the stick
            // vector, since forward on the stick is -Z.
            Vector3 directionTurretJoystickSpace = Vector3.Transform(delta / distance, Matrix.Invert(player.Movement.StateSimulation.orientationTurret));
            Vector2 direction2D = Vector2.Normalize(new Vector2(directionTurretJoystickSpace.X, -directionTurretJoystickSpace.Z));
            player.Movement.inputMove = direction2D;
        }
        void FindClosestTarget()
        {
            // In hardcore mode every bot targets the local player, regardless of distance or death
            // state.
            if (SuperHardcorePlayerVersusBots)
            {
                target = Player.LocalPlayer;
                return;
            }
            // The starting bound is the level's horizontal diagonal. If no live, enabled other
            // player is nearer, the previous target is kept unchanged.
            float distanceClosestTarget = new Vector2(BlockData.LevelData.Current.Size.X, BlockData.LevelData.Current.Size.Z).Length();
            float d;
            foreach (Player p in Player.Instances)
                if (p.Index != player.Index && !p.Movement.Dead && p.NetPlayer.Enabled)
                {
                    if ((d = Vector3.Distance(player.Movement.StateSimulation.position, p.Movement.StateSimulation.position)) < distanceClosestTarget)
                    {
                        distanceClosestTarget = d;
                        target = p;
                    }
                }
        }
    }
}
