/*
 * Gives each player's tank an XNA avatar body and draws the visible ones every frame. The
 * constructor sets up animations shared by all instances and a per-instance list of bone
 * transforms. BuildAvatarCB then creates the renderer, either from a random description or by
 * finishing the gamer request held in BuildAvatarAsyncObject. The static Draw walks the caller's
 * tank list, places each avatar on its turret, adds a flying trail when the player is dead, and
 * mixes arm and body animation frames before rendering.
 */
namespace BlockBase {
    using static BlockBase.Draws;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.GamerServices;
    using System;
    using System.Collections.Generic;

    public class AvatarTank {
        static AvatarTank() {
        }

        readonly Player player;
        private AvatarRenderer render;
        private float height;
        private Matrix TransformForSimilarHeight;
        private List<Matrix> finalBoneTransforms;
        /// <summary>
        /// Shared by all avatars and created by the first constructor call; the null check on the
        /// hands field guards both fields, since they are assigned together.
        /// </summary>
        private static AvatarAnimationPrecomputed animPrecomputedBody;
        private static AvatarAnimationPrecomputed animPrecomputedHands;
        #region build avatar
        /// <summary>
        /// Must hold the pending gamer request before BuildAvatarCB is called with a non-null
        /// argument, because the description is read from this field rather than from the argument.
        /// </summary>
        public IAsyncResult BuildAvatarAsyncObject;
        #endregion
        public AvatarTank(Player player) {
            this.player = player;
            //--init avatars
            if (animPrecomputedHands == null) {
                animPrecomputedBody = new AvatarAnimationPrecomputed(
                    AvatarAnimationPreset.MaleIdleLookAround, true,
                    AvatarAnimationPrecomputed.SpacialRange.AllButArms);
                animPrecomputedHands = AvatarAnimationPrecomputed.ArmsBentDoingThingsWithHands;
            }
            // One entry per avatar bone, filled with identity so Draw can overwrite entries by
            // index without adding to the list.
            finalBoneTransforms = new List<Matrix>(71);
            for (int k = 0; k < 71; k++) {
                finalBoneTransforms.Add(Matrix.Identity);
            }
            // Only other players get a random body here; the local player's renderer stays null,
            // so Draw skips it until BuildAvatarCB runs.
            if (!player.IsTheLocalPlayer) { //--especial construction for local player
                this.BuildAvatarCB(null);
            }
        }
        #region avatar init
        public void BuildAvatarCB(System.IAsyncResult asyncResult) {
            try {
                AvatarDescription avatar;
                if (asyncResult == null) { //--random fake body
                    avatar = AvatarDescription.CreateRandom();
                } else { //--other bodies
                    avatar = AvatarDescription.EndGetFromGamer(BuildAvatarAsyncObject);
                }
                // Returning leaves render null, so Draw keeps skipping this avatar.
                if (!avatar.IsValid) {
                    return;
                }
                //--calc some things
                this.height = avatar.Height;
                // Lifts short avatars toward a common height: a height of 1.5 gives a lift of
                // 0.16, and 1.66 or taller gives 0 because of Math.Max.
                this.TransformForSimilarHeight =
                    Matrix.CreateTranslation(Vector3.Up * Math.Max(0, 1.66f - height)) *
                    Tank.AvatarInitialTransform;
                this.render = new AvatarRenderer(avatar, false);
            } catch (Exception e) {
                Maximinus.Utils.DebugOut(e);
                Maximinus.Utils.BreakDebugger();
            }
        }
        #endregion
        #region draw
        public static void Draw(List<TankPositionIdDistanceToCam> tankPositionsClosestToCam) {
            if (!BlockData.LevelData.ReadyForDisplay) return;
            Maximinus.MaximinusGame.Debug_TimeRuler_BeginMark("D AVATARS", Color.DeepPink);
            // Counts elapsed target frames, so 10 s at a 1/60 s step gives frame 600.
            int currentFrameNb = (int)(Updates.Time.CurrentTime /
                Maximinus.MaximinusGame.Instance.TargetElapsedTime.TotalSeconds);
            foreach (TankPositionIdDistanceToCam tpidist in tankPositionsClosestToCam) {
                try {
                    Player p = Player.Instances[tpidist.ID];
                    if (p.NetPlayer.Enabled == false) continue; //--no net bot
                    AvatarTank avatar = p.Avatar;
                    if (avatar.render != null && avatar.render.State ==
                        AvatarRendererState.Ready) {
                        //--world
                        Matrix orientation = avatar.player.Movement.StateDisplay
                            .Orientation(Tank.IndexTurret);
                        // Row-vector order: height offset first, then turret orientation, then the
                        // move to the tank position.
                        Matrix world =
                            avatar.TransformForSimilarHeight *
                            orientation *
                            Matrix.CreateTranslation(
                            avatar.player.Movement.StateDisplay.position);
                        if (avatar.player.Movement.Dead) {
                            //--death
                            world *= Matrix.CreateTranslation(
                                avatar.player.Movement.DeathTurretDirection *
                                50f * Math.Min(10, Updates.Time.TimeSince(avatar.player.Movement.DeathTime)));
                            Vector3 position = world.Translation;
                            // Steps back one target frame along the same direction, giving the
                            // short segment the trail particles are spread along.
                            Vector3 prevPosition = position - avatar.player.Movement.DeathTurretDirection *
                                50f * (float)Maximinus.MaximinusGame.Instance.TargetElapsedTime.TotalSeconds;
                            Projectile.AddParticlesProjTrail(
                                2,
                                prevPosition, position,
                                Vector3.Normalize(position - prevPosition), true);
                        }
                        //--render ready
                        avatar.render.View = Maximinus.MaximinusGame.Instance.Camera.View;
                        avatar.render.Projection = Maximinus.MaximinusGame.Instance.Camera.Proj;
                        avatar.render.LightColor = Vector3.One;
                        avatar.render.LightDirection = Vector3.Normalize(
                            orientation.Down * .5f + orientation.Backward);
                        avatar.render.World = world;
                        // Offsets each player's frame; with 240 frames, index 3 adds 3*240/8 = 90
                        // frames.
                        int frameNb = //--plus something variable depending on player index
                            currentFrameNb +
                            (avatar.player.Index * animPrecomputedBody.NbFrames / 8); //--make them not do the same stuff at the same time
                        for (int boneIndex = 0; boneIndex < 71; boneIndex++) {
                            // Arm bones come from the hands animation and all other bones from the
                            // body animation, both at the same frame.
                            if (AvatarAnimationPrecomputed.BoneInRange(boneIndex, AvatarAnimationPrecomputed.SpacialRange.OnlyArms)) {
                                avatar.finalBoneTransforms[boneIndex] = animPrecomputedHands.BoneTransform(
                                    frameNb, boneIndex);
                            } else {
                                avatar.finalBoneTransforms[boneIndex] = animPrecomputedBody.BoneTransform(
                                    frameNb, boneIndex);
                            }
                        }
                        avatar.render.Draw(avatar.finalBoneTransforms,
                            animPrecomputedBody.Expression(frameNb));
                    }
                } catch (Exception ex) {
                    Maximinus.Utils.DebugOut(ex);
                    Maximinus.Utils.BreakDebugger();
                }
            }
            // The early return above happens before the begin mark, so the begin and end marks
            // always come in pairs.
            Maximinus.MaximinusGame.Debug_TimeRuler_EndMark("D AVATARS");
        }
        #endregion
    }
}
