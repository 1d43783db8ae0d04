/*
 * Draws HUD overlays as textured quads on a plane in front of a fixed camera. Each GUI subclass
 * supplies its quads from BuildVertices. The base constructor uploads them once to a vertex buffer
 * and gives each quad one slot in Transitions. Each frame Draw calls Update, which moves fade
 * values and other per-slot values, then passes Transitions and the texture to the shader in a
 * single indexed draw. GameplayGUI and NamesGUI paint their own render-target textures in
 * PreRender. LoadContent must set the plane's half extents before building any instance, because
 * Item reads them while the constructors run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Maximinus;
using Maximinus.DebugTools;
using Microsoft.Xna.Framework.Graphics;
using LevelData = BlockData.LevelData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using net = Microsoft.Xna.Framework.Net;
using BlockData;

namespace BlockBase
{
    public abstract class GUI
    {  
        /// <summary>
        /// Called from the base constructor before the subclass constructor body runs, so it may
        /// use only static data and its own locals. It must return a multiple of four vertices,
        /// because each quad is four vertices and gets one Transitions slot.
        /// </summary>
        public abstract List<Vertex> BuildVertices();

        protected readonly EffectTechnique Technique;
        /// <summary>
        /// PrimitiveCount is two triangles per four-vertex quad, so it works out to half the vertex
        /// count.
        /// </summary>
        private readonly int NumVertices, PrimitiveCount;
        private readonly VertexBuffer VB;

        /// <summary>
        /// Amount a fade moves on each Update call. For example, 1/15 takes 15 updates to go from 0
        /// to 1.
        /// </summary>
        protected float transitionSpeedGlobal;

        /// <summary>
        /// Set only at the end of the constructor. Draw does nothing until it is true.
        /// </summary>
        protected bool Ready;

        public bool Enabled;
        /// <summary>
        /// When true, base Update copies transitionGlobal into the Y of every slot. When false,
        /// subclasses drive each slot's Y themselves.
        /// </summary>
        private readonly bool onlyOneTransitionGlobal;
        /// <summary>
        /// Global fade in the range 0 to 1, moved toward Enabled by base Update. Draw skips the
        /// draw call while it is 0.
        /// </summary>
        protected float transitionGlobal;

        /// <summary>
        /// Names is drawn first, with whatever depth state is current; NamesGUI.Update sets the
        /// default depth state just before its own draw. Depth testing is then switched off, so
        /// gameplay items and menus always overlay everything. Menus are drawn only once MenusBlock
        /// reports they have been pre-rendered.
        /// </summary>
        public static void DrawAllInstances()
        {
            LevelData.Device.RasterizerState = RasterizerState.CullClockwise;
            LevelData.Device.BlendState = BlendState.NonPremultiplied;
            LevelData.Device.Indices = VertexBufferIndexed.IB;
            Names.Draw();
            LevelData.Device.DepthStencilState = DepthStencilState.None;
            GameplayItems.Draw();
            if (MenusBlock.HasBeenPreRendered)
            {
                foreach (MenusBlock.Panel panel in MenusBlock.Panel.Instances)
                    panel.Draw();
                Menus.Draw();
            }
        }

        /// <summary>
        /// Update runs inside Draw, so every fade advances once per drawn frame, not on a clock.
        /// The transitions are uploaded after Update so the shader sees this frame's values.
        /// </summary>
        private void Draw()
        {
            if (!Ready || !VertexBufferIndexed.ReadyForDisplay)
                return;
            this.Update();
            if (this.transitionGlobal > 0.0)
            {
                Draws.Effect.Parameters["TransitionsGUI"].SetValue(this.Transitions);
                Draws.Effect.Parameters["TextureGUI"].SetValue((Texture) this.Texture);
                Draws.Effect.CurrentTechnique = this.Technique;
                Draws.Effect.CurrentTechnique.Passes[0].Apply();
                LevelData.Device.SetVertexBuffer(this.VB);
                LevelData.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.NumVertices, 0, this.PrimitiveCount);
            }
        }

        public static void Draw2D()
        {
            LoadScreen.Draw2D();
        }

        /// <summary>
        /// One entry per quad, indexed by the quad's vertex Index. Each subclass decides what X
        /// holds; Y is the visibility fade.
        /// </summary>
        public readonly Vector3[] Transitions;
        protected Texture2D Texture;

        /// <summary>
        /// Moves transition one offset step toward 1 when enabled, or toward 0 otherwise, clamped
        /// to that range. It returns early once the target is reached. Example: enabled, 0.95 plus
        /// 1/15 gives 1.0167, which clamps to 1. With offset 0 the value never moves. Only
        /// transition is written, even though all three arguments are passed by ref.
        /// </summary>
        public static void UpdateTransition(ref bool enabled, ref float transition, ref float offset)
        {
            if ((enabled && transition >= 1.0) || (!enabled && transition <= 0.0))
                return;
            transition = MathHelper.Clamp(transition + offset * (enabled ? 1 : -1), 0.0f, 1f);
        }

        public virtual void Update()
        {
            UpdateTransition(ref this.Enabled, ref this.transitionGlobal, ref this.transitionSpeedGlobal);
            // Per-slot fades are left to the subclass in this case.
            if (!this.onlyOneTransitionGlobal)
                return;
            for (int index = 0; index < this.Transitions.Length; ++index)
                this.Transitions[index].Y = this.transitionGlobal;
        }

        /// <summary>
        /// Half size of the z=0 plane the quads are laid out on. The camera sits 10 units away with
        /// a 90 degree vertical field of view, so the visible half height is 10 and the half width
        /// is 17.78. HalfHeight = 17.74 * 9 / 16 ≈ 9.98 keeps the layout just inside both limits.
        /// </summary>
        private static float HalfWidth, HalfHeight;
        public static GameplayGUI GameplayItems;
        public static MenusBlock Menus;
        public static NamesGUI Names;

        /// <summary>
        /// Order matters here. The effect parameters and half extents must be set before
        /// GameplayItems is constructed, because its BuildVertices uses Item, which reads HalfWidth
        /// and HalfHeight.
        /// </summary>
        public static void LoadContent()
        {
            Draws.Effect.Parameters["SelectedColorGUI"].SetValue(Color.Gold.ToVector3());
            HalfWidth = 17.74f;
            HalfHeight = HalfWidth * 9 / 16f;
            // Camera at (0, 0, 10) looking at the origin, with a 16:9 aspect ratio. The near and
            // far planes are 0.02 and 35, which encloses the GUI plane.
            Draws.Effect.Parameters["ViewProjGUI"].SetValue(Matrix.CreateLookAt(CamPos, Vector3.Zero, Vector3.Up) * Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(90), 16f / 9f, 0.02f, 35f));
            GameplayItems = new GameplayGUI("UI/Buttons/GunsButtons");
            MenusBlock.PreLoad();
            Names = new NamesGUI();
        }


        /// <summary>
        /// Also used by Item to aim default selected offsets toward the camera.
        /// </summary>
        private static readonly Vector3 CamPos = Vector3.Backward * 10f;
        
        public GUI(Texture2D texture, string techniqueName, float transitionSpeedGlobal, bool onlyOneTransitionGlobal)
        {
            this.Enabled = false;
            // Looks up the technique by name. It must exist in Draws.Effect, so LoadContent has to
            // have run first.
            this.Technique = Draws.Effect.Techniques[techniqueName];
            this.Texture = texture;
            this.transitionSpeedGlobal = transitionSpeedGlobal;
            this.onlyOneTransitionGlobal = onlyOneTransitionGlobal;
            // This virtual call reaches the subclass override before the subclass constructor body
            // has set any of its instance fields.
            List<Vertex> vertices = this.BuildVertices();
            // Example: GameplayGUI's 12 quads give 48 vertices, which makes 12 slots and a
            // PrimitiveCount of 24.
            this.Transitions = new Vector3[vertices.Count / 4];
            this.VB = new VertexBuffer(Maximinus.MaximinusGame.Draw2D.Device, Vertex.VertexDeclaration, vertices.Count, BufferUsage.WriteOnly);
            this.VB.SetData<Vertex>(vertices.ToArray());
            this.NumVertices = vertices.Count;
            this.PrimitiveCount = this.NumVertices / 2;
            this.Ready = true;
        }

        /// <summary>
        /// HUD laid out as a 6-column by 3-row grid of cells on one render target. Each quad
        /// samples one cell, and its vertex Index matches the IndexGameplayInfo slot that Update
        /// fades. For example, slot 5 uses column 3, row 1, where PreRender writes the respawn
        /// prompt.
        /// </summary>
        public class GameplayGUI : GUI
        {
            /// <summary>
            /// Repaints one cell of the render target only when its value changes. drawnValue
            /// starts at -1, so the first visible call draws.
            /// </summary>
            private class DynamicValue
            {
                private readonly Rectangle destRect;
                private readonly int gameplayItemIndex;
                private int drawnValue= -1;

                public DynamicValue(Rectangle destRect, int gameplayItemIndex)
                {
                    this.destRect = destRect;
                    this.gameplayItemIndex = gameplayItemIndex;
                }

                /// <summary>
                /// Returns true only if the slot is at least partly visible (Y &gt; 0) and the
                /// value differs from the last one drawn. On true, it leaves the render target set
                /// and the SpriteBatch begun with alpha blending, so the caller must draw, call
                /// End, and reset the render target. Drawing transparent with opaque blending
                /// erases just this rectangle, whereas Clear would wipe every cell.
                /// </summary>
                public bool ResetBackgroundAndStoreDrawnValue(Texture2D texture, Vector3[] transitions, int valueToDraw)
                {
                    if (!(transitions[this.gameplayItemIndex].Y > 0.0 && this.drawnValue != valueToDraw))
                        return false;
                    this.drawnValue = valueToDraw;
                    RenderTarget2D renderTarget = texture as RenderTarget2D;
                    Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(renderTarget);
                    MenusBlock.SB.Begin(SpriteSortMode.BackToFront, BlendState.Opaque);
                    MenusBlock.SB.Draw(Maximinus.MaximinusGame.Draw2D.BlankTex, this.destRect, Color.Transparent);
                    MenusBlock.SB.End();
                    MenusBlock.SB.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
                    MenusBlock.SB.Draw(MenusBlock.Background, this.destRect, Color.White);
                    return true;
                }
            }

            /// <summary>
            /// Slot numbers used for Transitions and as vertex indices in BuildVertices.
            /// </summary>
            private enum IndexGameplayInfo
            {
                IndexRocket,
                IndexMG,
                IndexBuilder,
                IndexHealth,
                IndexTimer,
                IndexPromptRespawn,
                IndexPromptDead,
                IndexPromptReconnectPad,
                IndexPromptSpectating,
                IndexPromptSyncing,
                IndexPromptWaitingForPlayers,
                IndexNotification,
            }

            private readonly Rectangle TimerDestRect;
            public static Rectangle NotificationDestRect;
            private readonly Vector2 TimerLabelPos;
            private readonly Vector2 TimerRespawnLabelPos;

            private DynamicValue timerGame, timerRespawn;
            /// <summary>
            /// True after construction. PreRender then paints the static layer once and sets it
            /// back to false.
            /// </summary>
            public bool ReadyToPreRenderConstants;

            /// <summary>
            /// ratioX and ratioY place each quad on the plane, where 0 is the left or bottom edge
            /// and 1 is the right or top edge. Weapons stack on the left at heights 0.8, 0.7 and
            /// 0.6. The zero selected translation means no quad moves when selected.
            /// </summary>
            public override List<Vertex> BuildVertices()
            {
                List<Vertex> vertices = new List<Vertex>();
                float scaleOut = 0.8f;
                Vector3? noSelectedTranslation = new Vector3?(Vector3.Zero);
                new Item(vertices, 3, new Vector2(0.0f, 0.0f), new Vector2(1f / 6f, 1f / 3f), 0.97f, scaleOut, noSelectedTranslation, Vector3.One, Item.widthDefault, Item.heightDefault);
                new Item(vertices, 0, new Vector2(0.0f, 1f / 3f), new Vector2(1f / 6f, 2f / 3f), 0.03f, 0.8f, noSelectedTranslation);
                new Item(vertices, 1, new Vector2(1f / 6f, 1f / 3f), new Vector2(1 / 3f, 2f / 3f), 0.03f, 0.7f, noSelectedTranslation);
                new Item(vertices, 2, new Vector2(1 / 3f, 1f / 3f), new Vector2(0.5f, 2f / 3f), 0.03f, 0.6f, noSelectedTranslation);
                new Item(vertices, 5, new Vector2(0.5f, 1f / 3f), new Vector2(2f / 3f, 2f / 3f), 0.9f, 0.3f, noSelectedTranslation);
                new Item(vertices, 7, new Vector2(2f / 3f, 1f / 3f), new Vector2(5 / 6f, 2f / 3f), 0.9f, 0.5f, noSelectedTranslation);
                new Item(vertices, 4, new Vector2(5 / 6f, 1f/3f), new Vector2(1f, 2f / 3f), 0.97f, 0.7f, noSelectedTranslation);
                new Item(vertices, 8, new Vector2(0.0f, 2f / 3f), new Vector2(1f / 6f, 1f), 0.97f, scaleOut, noSelectedTranslation);
                new Item(vertices, 9, new Vector2(1f / 6f, 2f / 3f), new Vector2(1 / 3f, 1f), 0.97f, scaleOut, noSelectedTranslation);
                new Item(vertices, 10, new Vector2(1 / 3f, 2f / 3f), new Vector2(0.5f, 1f), 0.97f, scaleOut, noSelectedTranslation);
                new Item(vertices, 11, new Vector2(0.5f, 2f / 3f), new Vector2(2 / 3f, 1f), 0.03f, 0.25f, noSelectedTranslation, Vector3.One * 1.5f);
                new Item(vertices, 6, new Vector2(2 / 3f, 2f / 3f), new Vector2(5 / 6f, 1f), 0.9f, 0.3f, noSelectedTranslation);
                return vertices;
            }

            /// <summary>
            /// Recomputes every visibility flag on each call and eases each slot's Y toward its
            /// flag. Enabled is set before base.Update so the global fade follows the menu, intro
            /// and load-screen state.
            /// </summary>
            public override void Update()
            {
                this.Enabled = !GUI.Menus.Enabled && !Updates.IsIntro && !LoadScreen.Enabled;
                bool networkGame = this.Enabled && NetGame.IsNetworkGame;
                bool scoresShown = this.Enabled && NetScores.Enabled;
                bool spectating = networkGame && NetGame.State == NetGame.StateT.Playing && Player.LocalPlayer.NetPlayer.IsSpectator;
                bool waitingForPlayers = networkGame && NetGame.State == NetGame.StateT.HostIsAlone;
                bool syncing = networkGame && NetGame.State == NetGame.StateT.Loading;
                bool showDeadPrompt = this.Enabled && !scoresShown && Player.LocalPlayer.Movement.DeadButNotLongEnoughToRespawn;
                bool showRespawnPrompt = this.Enabled && !scoresShown && (!showDeadPrompt && Player.LocalPlayer.Movement.DeadLongEnoughToRespawn);
                bool showWeapons = this.Enabled && !Player.LocalPlayer.Movement.Dead && !syncing;
                bool showHealth = this.Enabled && (NetGame.IsNetworkGame || !NetGame.IsFreeRoam) && (!scoresShown && !spectating && !syncing) && !waitingForPlayers;
                bool showReconnectPad = this.Enabled && !scoresShown && Maximinus.MaximinusGame.Input.SinglePadDisconnected;
                bool showTimer = this.Enabled && !scoresShown && (!waitingForPlayers && !syncing && (!NetGame.IsNetworkGame || NetGame.State == NetGame.StateT.Playing));
                // Chooses the health column offset for the shader. Example: a ratio of 0.5 gives
                // column 2 and an offset of 3/6 = 0.5. A ratio of 0.9 gives column 4 and an offset
                // of 5/6, the same as full health. A ratio of 0 or below gives 0.
                float healthRatio = (float)Player.LocalPlayer.Movement.Health / Movement.MaxHealth;
                int healthColumn = (int)(healthRatio * 5f);
                Draws.Effect.Parameters["HealfOffsetUVxGUI"].SetValue(healthRatio == 1f ? 0.8333333f : (healthRatio <= 0.0f ? 0.0f : (healthColumn + 1) / 6f));
                // Weapon slots 0 to 2 take their X from the local gun's per-type transition.
                this.Transitions[0].X = Player.LocalPlayer.gun.Transition(Gun.Type.Mortar);
                this.Transitions[1].X = Player.LocalPlayer.gun.Transition(Gun.Type.MG);
                this.Transitions[2].X = Player.LocalPlayer.gun.Transition(Gun.Type.Builder);
                base.Update();
                GUI.UpdateTransition(ref showRespawnPrompt, ref this.Transitions[5].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref showDeadPrompt, ref this.Transitions[6].Y, ref this.transitionSpeedGlobal);
                for (int index = 0; index < 3; ++index)
                    GUI.UpdateTransition(ref showWeapons, ref this.Transitions[index].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref showHealth, ref this.Transitions[3].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref showReconnectPad, ref this.Transitions[7].Y, ref this.transitionSpeedGlobal);
                // Pulses X between 0.5 and 1 with sin(2t), which has a period of about 3.14
                // seconds. The modulo keeps the sine argument within one period.
                if (showReconnectPad)
                    this.Transitions[7].X = MathHelper.Lerp(0.5f, 1f, ((float)Math.Sin((float)Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds * 2f % 6.2831855f) + 1f) / 2f);
                // While the scoreboard is shown, these prompts fade out.
                bool showSpectating = spectating && !scoresShown;
                bool showSyncing = syncing && !scoresShown;
                waitingForPlayers = waitingForPlayers && !scoresShown;
                GUI.UpdateTransition(ref showTimer, ref this.Transitions[4].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref showSpectating, ref this.Transitions[8].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref showSyncing, ref this.Transitions[9].Y, ref this.transitionSpeedGlobal);
                GUI.UpdateTransition(ref waitingForPlayers, ref this.Transitions[10].Y, ref this.transitionSpeedGlobal);
                NetNotifications.Update();
                // The notification slot copies NetNotifications' own fade instead of using
                // UpdateTransition.
                this.Transitions[11].Y = NetNotifications.Transition;
            }
            /// <summary>
            /// Set while the base-constructor argument is evaluated, so it is available in the
            /// constructor body and in PreRender. It is static, so the most recently constructed
            /// instance's source wins.
            /// </summary>
            static Texture2D sourceTexture;
            private static Texture2D CreateRenderTargetAndStoreSourceTexture(string sourceTextureFilename)
            {
                sourceTexture = MaximinusGame.ContentManager.Load<Texture2D>(sourceTextureFilename);
                // The render target matches the source size. PreserveContents keeps the other
                // cells when the target is set again for a single-cell repaint.
                return Drawing3D_V2.NewRenderTarget(sourceTexture.Width, sourceTexture.Height, 0, RenderTargetUsage.PreserveContents);
            }

            /// <summary>
            /// Reused for each label. Clearing Length empties it in place.
            /// </summary>
            readonly StringBuilder timerValue = new StringBuilder(7);
            static readonly string TimerSeparator = " : ";
            static readonly string TimerLabelRespawn = "RESPAWN IN  ";
            readonly Texture2D IconClock, IconDeath;

            /// <summary>
            /// A speed of 1/15 means each prompt takes 15 updates to fully appear or disappear.
            /// </summary>
            public GameplayGUI(string sourceTextureFilename)
                : base(CreateRenderTargetAndStoreSourceTexture(sourceTextureFilename), "GUIgameplayItems", 1f / 15f, false)
            {
                this.ReadyToPreRenderConstants = true;
                // X is fixed at 1 for every slot whose X Update does not set. Slots 0 to 2 and 7
                // are left out because Update writes their X.
                this.Transitions[3].X = 1f;
                this.Transitions[4].X = 1f;
                this.Transitions[6].X = 1f;
                this.Transitions[8].X = 1f;
                this.Transitions[9].X = 1f;
                this.Transitions[10].X = 1f;
                this.Transitions[5].X = 1f;
                this.Transitions[11].X = 1f;
                // Column 5, row 1, matching the timer quad at uv (5/6, 1/3).
                this.TimerDestRect = new Rectangle(sourceTexture.Width * 5 / 6, sourceTexture.Height / 3, sourceTexture.Width / 6, sourceTexture.Height / 3);
                this.TimerLabelPos = new Vector2(TimerDestRect.Center.X + 20, TimerDestRect.Center.Y);
                this.timerGame = new DynamicValue(TimerDestRect, (int)IndexGameplayInfo.IndexTimer);
                IconClock = MaximinusGame.ContentManager.Load<Texture2D>("UI/IconClock");
                IconDeath = MaximinusGame.ContentManager.Load<Texture2D>("UI/IconDeath");
                // Column 3, row 2, matching the notification quad for slot 11.
                NotificationDestRect = new Rectangle(sourceTexture.Width * 3 / 6, sourceTexture.Height * 2 / 3, sourceTexture.Width / 6, sourceTexture.Height / 3);
                // Column 4, row 2, matching slot 6. The respawn countdown shows only while the
                // dead prompt is visible.
                Rectangle timerRespawnDestRect = new Rectangle(sourceTexture.Width * 4 / 6, sourceTexture.Height * 2 / 3, sourceTexture.Width / 6, sourceTexture.Height / 3);
                this.TimerRespawnLabelPos = new Vector2(timerRespawnDestRect.Center.X, timerRespawnDestRect.Center.Y);
                this.timerRespawn = new DynamicValue(timerRespawnDestRect, (int)IndexGameplayInfo.IndexPromptDead);
            }

            /// <summary>
            /// Runs two layers. The static labels are painted once into the whole target. After
            /// that, only the timer cells whose values changed are repainted, followed by
            /// notifications.
            /// </summary>
            public void PreRender()
            {
                try
                {
                    if (MenusBlock.SB != null && this.ReadyToPreRenderConstants)
                    {
                        var renderTarget = this.Texture as RenderTarget2D;
                        Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(renderTarget);
                        // Clears the whole target, copies the source image, then bakes each text
                        // label at its cell center. For example, (3.5/6, 1.5/3) is the center of
                        // column 3, row 1.
                        Maximinus.MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
                        MenusBlock.SB.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
                        MenusBlock.SB.Draw(sourceTexture, Vector2.Zero, Color.White);
                        MenusBlock.DrawStringOutlined("PRESS A TO RESPAWN", MaximinusGame.Draw2D.Font, new Vector2(sourceTexture.Width * 3.5f / 6f, sourceTexture.Height * 1.5f / 3), Color.Red, 1f, 2);
                        MenusBlock.DrawStringOutlined("RECONNECT PAD", MaximinusGame.Draw2D.Font, new Vector2(sourceTexture.Width * 4.5f / 6f, sourceTexture.Height * 1.5f / 3), Color.Red, 1f, 2);
                        MenusBlock.DrawStringOutlined("WAIT FOR NEW GAME", MaximinusGame.Draw2D.Font, new Vector2(sourceTexture.Width * 0.5f / 6f, sourceTexture.Height * 2.5f / 3), Color.Gold, 1f, 2);
                        MenusBlock.DrawStringOutlined("SYNCING ...", MaximinusGame.Draw2D.Font, new Vector2(sourceTexture.Width * 1.5f / 6f, sourceTexture.Height * 2.5f / 3), Color.Gold, 1f, 2);
                        MenusBlock.DrawStringOutlined("WAITING FOR PLAYERS", MaximinusGame.Draw2D.Font, new Vector2(sourceTexture.Width * 2.5f / 6f, sourceTexture.Height * 2.5f / 3), Color.Gold, 1f, 2);
                        MenusBlock.SB.End();
                        // Setting the target to null returns drawing to the back buffer.
                        Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                        this.ReadyToPreRenderConstants = false;
                    }
                    var secondsRemaining = NetGame.ComputeSecondsRemaining;
                    int minutes, seconds;
                    // On true, the SpriteBatch is already begun on this target, so this block must
                    // end it and reset the target.
                    if (timerGame.ResetBackgroundAndStoreDrawnValue(Texture, this.Transitions, secondsRemaining))
                    {
                        MenusBlock.SB.Draw(IconClock, new Vector2(TimerDestRect.X + 50 - 3, TimerDestRect.Y), Color.White);

                        // Example: 125 seconds gives 2 and 5, and the zero padding produces "2 :
                        // 05".
                        minutes = secondsRemaining / 60;
                        seconds = secondsRemaining % 60;
                        timerValue.Length = 0;
                        timerValue.AppendNumber(minutes);
                        timerValue.Append(TimerSeparator);
                        if (seconds < 10)
                            timerValue.AppendNumber(0);
                        timerValue.AppendNumber(seconds);
                        MenusBlock.DrawStringOutlined(timerValue, TimerLabelPos, Color.Gold, 1f, 2, true, true);

                        MenusBlock.SB.End();
                        Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                    }

                    // Time left before respawn is allowed, cast to int, which truncates: 3.7
                    // becomes 3. It is 0 outside that waiting phase.
                    var secondsBeforeRespawning = Player.LocalPlayer.Movement.DeadButNotLongEnoughToRespawn ?
                        (int)(Movement.DeadTimeBeforeAllowRespawn - Updates.Time.TimeSince(Player.LocalPlayer.Movement.DeathTime)) : 0;
                    
                    if (timerRespawn.ResetBackgroundAndStoreDrawnValue(this.Texture, this.Transitions, secondsBeforeRespawning))
                    {
                        timerValue.Length = 0;
                        timerValue.Append(TimerLabelRespawn);
                        timerValue.AppendNumber(secondsBeforeRespawning);
                        MenusBlock.DrawStringOutlined(timerValue, TimerRespawnLabelPos, Color.Gold, 1f, 2, true, true);

                        MenusBlock.SB.End();
                        Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                    }

                    // Notifications paint into the same render target.
                    NetNotifications.PreRender(Texture as RenderTarget2D, IconDeath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Shows each other player's name as a quad. Each quad samples one CellSize cell from a
        /// render target that stacks one cell per player vertically. Update does not call base
        /// Update. It sets transitionGlobal directly and fades each player's X instead.
        /// </summary>
        public class NamesGUI : GUI
        {
            private static readonly Point CellSize = new Point(204, 53);
            /// <summary>
            /// The world size is the pixel size times 0.06, giving 12.24 by 3.18 units.
            /// </summary>
            private static readonly Vector2 WorldSize = new Vector2(GUI.NamesGUI.CellSize.X, GUI.NamesGUI.CellSize.Y) * 0.06f;
            /// <summary>
            /// Set elsewhere and consumed by PreRender, which repaints the whole strip.
            /// </summary>
            public bool ReadyToPreRender;

            public NamesGUI()
                : base(Drawing3D_V2.NewRenderTarget(GUI.NamesGUI.CellSize.X, GUI.NamesGUI.CellSize.Y * Player.MaxPlayers, 0), "GUInames", 0.0f, true)
            {
            }

            public override void Update()
            {
                // The global fade is switched instantly rather than eased, because the speed
                // passed to the base constructor is 0.
                this.transitionGlobal = (Updates.IsIntro || !LoadScreen.Finished) ? 0.0f : 1f;
                foreach (Player player in Player.Instances)
                {
                    // Shadows the Enabled field. This flag is per player and becomes false if any
                    // visibility test fails.
                    bool Enabled = player.NetPlayer.Enabled && !player.IsTheLocalPlayer;
                    if (Enabled && !Player.LocalPlayer.Movement.Dead && !player.Movement.Dead)
                    {
                        // Tests line of sight from a point above the tank toward the camera. It
                        // samples 49 points, 2 units apart (2 to 98 units), and hides the name at
                        // the first solid block. The len > 0 check prevents dividing by zero. If
                        // the camera is exactly at that point, no test is made.
                        var basePos = player.Movement.StateDisplay.position + player.Movement.StateDisplay.orientationTurret.Up * Tank.CannonStartHeight * 0.66f;
                        var ray = MaximinusGame.Instance.Camera.Pos - basePos;
                        var len = ray.Length();
                        if (len > 0)
                        {
                            ray /= len;
                            for (int j = 1; Enabled && j < 50; j++)
                                Enabled &= !LevelData.Current.IsSolid(BlockData.Point3D.ConvertFromFloat(basePos + (ray * 2f * j)));
                        }
                    }
                    // Indexes Transitions by player.Index, so every index must be below
                    // MaxPlayers. The fade speed comes from the menu buttons.
                    GUI.UpdateTransition(ref Enabled, ref this.Transitions[player.Index].X, ref MenusBlock.Menu.transitionSpeedButton);
                }
                if (this.transitionGlobal > 0.0f)
                {
                    // The shader receives every player position and the camera position. The name
                    // quads themselves are built at the origin.
                    Draws.Effect.Parameters["PlayerPositionsGUI"].SetValue(Movement.AllPositions);
                    Draws.Effect.Parameters["CamPosGUI"].SetValue(MaximinusGame.Instance.Camera.Pos);
                    MaximinusGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;
                }
            }

            /// <summary>
            /// Builds one quad per player, centered at the origin, with no selected offset. Quad i
            /// samples the vertical band from i/8 to (i+1)/8. The top-left corner gets u = 1 and
            /// the lower edge of the band, so the cell is mapped with both axes reversed.
            /// </summary>
            public override List<Vertex> BuildVertices()
            {
                List<Vertex> vertices = new List<Vertex>();
                for (int index = 0; index < Player.MaxPlayers; ++index)
                    new Item(vertices, index, new Vector2(1f / 1f, (index + 1) / 8f), new Vector2(0.0f, index / 8f), Vector3.Zero, Vector3.Zero, GUI.NamesGUI.WorldSize.X, GUI.NamesGUI.WorldSize.Y);
                return vertices;
            }

            /// <summary>
            /// Runs only when requested and when the player list is up to date. The flag is cleared
            /// before drawing, and a failure for any single player sets it again, so the whole
            /// strip is repainted on a later call.
            /// </summary>
            public void PreRender()
            {
                try
                {
                    if (!this.ReadyToPreRender || !NetPlayerList.UpToDate)
                        return;
                    this.ReadyToPreRender = false;
                    RenderTarget2D texture = this.Texture as RenderTarget2D;
                    Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(texture);
                    Maximinus.MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
                    MenusBlock.SB.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
                    Rectangle destinationRectangle = new Rectangle(0, 0, GUI.NamesGUI.CellSize.X, GUI.NamesGUI.CellSize.Y);
                    // Cells for the local player, or for players not in the session, stay
                    // transparent after the Clear.
                    for (int index = 0; index < Player.MaxPlayers; ++index)
                    {
                        try
                        {
                            if (!NetGame.IsNetworkGame || Player.Instances[index].NetPlayer.IsInSession)
                            {
                                if (!Player.Instances[index].IsTheLocalPlayer)
                                {
                                    MenusBlock.SB.Draw(MenusBlock.Background, destinationRectangle, Color.White);
                                    // Network games use the sanitized gamertag; otherwise the bot
                                    // name for that index is used.
                                    string name = NetGame.IsNetworkGame ? Maximinus.Utils.SafeNetName(Player.Instances[index].NetPlayer.NetGamer.Gamertag) : Bot.Name(index);
                                    MenusBlock.DrawStringOutlined(GUI.NamesGUI.Format(name), MaximinusGame.Draw2D.Font, new Vector2(destinationRectangle.Center.X, destinationRectangle.Center.Y), Color.White, 1f, 2);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Maximinus.Utils.BreakDebugger(ex);
                            this.ReadyToPreRender = true;
                        }
                        // Advances even after an exception, so cell i always stays aligned with
                        // player i.
                        destinationRectangle.Y += destinationRectangle.Height;
                    }
                    MenusBlock.SB.End();
                    Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Keeps at most 20 characters and breaks the line after the tenth. Example: a
            /// 15-character name becomes 10 characters, a newline, then 5.
            /// </summary>
            private static string Format(string name)
            {
                if (name.Length > 20)
                    name = name.Substring(0, 20);
                if (name.Length > 10)
                    name = name.Insert(10, "\n");
                return name;
            }
        }

        /// <summary>
        /// Used only for its constructors. Each constructor call appends one quad of four vertices,
        /// all tagged with index, to the caller's list.
        /// </summary>
        public class Item
        {
            public const float widthDefault = 8.3333f;
            public const float heightDefault = 1.083329f;
            /// <summary>
            /// Corners of the last quad built by the ratio-based constructor. The position-based
            /// constructor does not update them.
            /// </summary>
            public static Vector3 LastCreatedItemStart, LastCreatedItemEnd;

            public Item(List<Vertex> vertices, int index, Vector2 uvStart, Vector2 uvEnd, float ratioX, float ratioY, Vector3? customSelectedTranslation)
                : this(vertices, index, uvStart, uvEnd, ratioX, ratioY, customSelectedTranslation, Vector3.One)
            {
            }

            public Item(List<Vertex> vertices, int index, Vector2 uvStart, Vector2 uvEnd, float ratioX, float ratioY, Vector3? customSelectedTranslation, Vector3 scale)
                : this(vertices, index, uvStart, uvEnd, ratioX, ratioY, customSelectedTranslation, scale, widthDefault, heightDefault)
            {
            }

            /// <summary>
            /// Places the quad so that ratio 0 puts its edge on the plane's left or bottom border
            /// and ratio 1 on the right or top. Example: width 8.3333 and ratioX 0.03 give centerX
            /// = -13.573 + 0.03 × 27.147 ≈ -12.76. min holds the top corner and max the bottom one.
            /// </summary>
            public Item(List<Vertex> vertices, int index, Vector2 uvStart, Vector2 uvEnd, float ratioX, float ratioY, Vector3? customSelectedTranslation, Vector3 scale, float width, float height)
            {
                // scale.X stretches the quad away from its anchored edge. Quads right of center
                // keep their right edge and grow leftward; the rest grow rightward. scale.Y grows
                // symmetrically around the center.
                bool anchoredRight = ratioX > 0.5;
                float centerX = MathHelper.Lerp(-GUI.HalfWidth + width / 2f, GUI.HalfWidth - width / 2f, ratioX);
                float centerY = MathHelper.Lerp(-GUI.HalfHeight + height / 2f, GUI.HalfHeight - height / 2f, ratioY);
                Vector3 min = new Vector3(centerX - width / 2f, centerY + height / 2f * scale.Y, 0f);
                Vector3 max = new Vector3(centerX + width / 2f, centerY - height / 2f * scale.Y, 0f);
                if (anchoredRight)
                    min.X = max.X - width * scale.X;
                else
                    max.X = min.X + width * scale.X;
                // With no custom value, the quad moves 4 units toward the camera when selected,
                // with the vertical part scaled by 0.66.
                Vector3 translationSelected = !customSelectedTranslation.HasValue ? Vector3.Normalize(GUI.CamPos - (min + max) / 2f) * 4f * new Vector3(1f, 0.66f, 1f) : customSelectedTranslation.Value;
                // Pivot x passed to the shader is the anchored edge.
                float rotCenterX = anchoredRight ? max.X : min.X;
                // Corner order is top-left, bottom-left, bottom-right, top-right. uvStart maps to
                // top-left and uvEnd to bottom-right, and both constructors use the same order.
                vertices.Add(new Vertex(index, new Vector3(min.X, min.Y, min.Z), new Vector2(uvStart.X, uvStart.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(min.X, max.Y, min.Z), new Vector2(uvStart.X, uvEnd.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(max.X, max.Y, min.Z), new Vector2(uvEnd.X, uvEnd.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(max.X, min.Y, min.Z), new Vector2(uvEnd.X, uvStart.Y), rotCenterX, translationSelected));
                Item.LastCreatedItemStart = min;
                Item.LastCreatedItemEnd = max;
            }

            public Item(List<Vertex> vertices, int index, Vector2 uvStart, Vector2 uvEnd, Vector3 startPos, Vector3 endPos, float width, float height)
                : this(vertices, index, uvStart, uvEnd, startPos, endPos, width, height, new float?())
            {
            }

            /// <summary>
            /// Centers a width by height quad on startPos. The selected offset is endPos minus
            /// startPos. By default, the pivot is the right edge if the quad lies entirely right of
            /// x = 0, and the left edge otherwise.
            /// </summary>
            public Item(List<Vertex> vertices, int index, Vector2 uvStart, Vector2 uvEnd, Vector3 startPos, Vector3 endPos, float width, float height, float? customRotCenterX)
            {
                Vector3 min = startPos + Vector3.Left * width / 2f + Vector3.Up * height / 2f;
                Vector3 max = startPos + Vector3.Right * width / 2f + Vector3.Down * height / 2f;
                Vector3 translationSelected = endPos - startPos;
                float rotCenterX = customRotCenterX.HasValue ? customRotCenterX.Value : (min.X > 0.0 ? max.X : min.X);
                vertices.Add(new Vertex(index, new Vector3(min.X, min.Y, min.Z), new Vector2(uvStart.X, uvStart.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(min.X, max.Y, min.Z), new Vector2(uvStart.X, uvEnd.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(max.X, max.Y, min.Z), new Vector2(uvEnd.X, uvEnd.Y), rotCenterX, translationSelected));
                vertices.Add(new Vertex(index, new Vector3(max.X, min.Y, min.Z), new Vector2(uvEnd.X, uvStart.Y), rotCenterX, translationSelected));
            }
        }

        /// <summary>
        /// The field order must match the declaration offsets below: position at 0, UV at 12, index
        /// at 20, pivot at 24, translation at 28, for 40 bytes per vertex. Reordering fields would
        /// break the layout.
        /// </summary>
        public struct Vertex : IVertexType
        {
            public Vector3 Position;
            public Vector2 UV;
            /// <summary>
            /// Stored as a float because it is declared as a Single blend weight. Whole numbers up
            /// to 2^24 convert exactly.
            /// </summary>
            public float Index;
            public float RotCenterX;
            public Vector3 TranslationSelected;
            public static readonly VertexDeclaration VertexDeclaration;

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get
                {
                    return GUI.Vertex.VertexDeclaration;
                }
            }

            /// <summary>
            /// The last three attributes reach the shader as BlendWeight usage indices 0, 1 and 2.
            /// </summary>
            static Vertex()
            {
                VertexElement[] elements = new VertexElement[5]
        {
          new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
          new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
          new VertexElement(20, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0),
          new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1),
          new VertexElement(28, VertexElementFormat.Vector3, VertexElementUsage.BlendWeight, 2)
        };
                VertexDeclaration = new VertexDeclaration(elements);
            }

            public Vertex(int index, Vector3 pos, Vector2 uv, float rotCenterX, Vector3 translationSelected)
            {
                this.Index = index;
                this.Position = pos;
                this.UV = uv;
                this.RotCenterX = rotCenterX;
                this.TranslationSelected = translationSelected;
            }
        }
    }
}
