/*
 * Shows one network event at a time (a remote player joining or leaving, or a death) as a short
 * on-screen notification. The Register methods overwrite a single shared event record and clear
 * UpToDate. PreRender then redraws that event into a render target, but only once the old
 * notification has faded out (Transition at or below zero) and the player list image is current.
 * After that it sets UpToDate again. Update lets the notification appear only while the drawing is
 * current, the event is still enabled and less than five seconds have passed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Maximinus;

namespace BlockBase
{
    public class NetNotifications
    {
        /// <summary>
        /// One record is reused for every event, so each Register call overwrites the previous
        /// event, and only the newest one is ever shown.
        /// </summary>
        private class EventInfo
        {
            public enum Type : int
            {
                Joined, Left, Died
            }

            public Type type;
            public Player Player;
            public Player Killer;
            /// <summary>
            /// Used only for Left events, where the gamer tag is drawn as text instead of the
            /// player's portrait.
            /// </summary>
            public string LeavingGamerTag = "";

            public bool Enabled;
            /// <summary>
            /// Game time in seconds when the event was registered; Update compares against it for
            /// the five-second display window.
            /// </summary>
            public double startTime;

            public EventInfo()
            {
                this.Enabled = false;
            }
        }
        
        private static bool enabled = false;
        /// <summary>
        /// Passed by ref to GUI.UpdateTransition on each Update; PreRender redraws only when this
        /// is at or below zero, so a new event never replaces a notification that is still visible.
        /// </summary>
        public static float Transition = 0;
        /// <summary>
        /// False while the render target does not yet show mostRecentEvent; while false, Update
        /// keeps the notification hidden, and PreRender sets it back to true after drawing.
        /// </summary>
        public static bool UpToDate = true;

        private static EventInfo mostRecentEvent = new EventInfo();

        private static readonly string LabelJoined = "JOINED";
        private static readonly string LabelLeft = "LEFT";

        /// <summary>
        /// Unlike joins and leaves, deaths skip the frame and local-player filters, so deaths
        /// involving the local player are shown too. When killer equals dead, PreRender uses the
        /// suicide layout with no killer portrait.
        /// </summary>
        public static void RegisterDeath(Player dead, Player killer)
        {
            mostRecentEvent.Enabled = true;
            mostRecentEvent.Player = dead;
            mostRecentEvent.Killer = killer;
            mostRecentEvent.startTime = Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds;
            mostRecentEvent.type = EventInfo.Type.Died;

            UpToDate = false;
        }

        public static void RegisterJoined(Player player)
        {
            RegisterJoinedLeft(player, true);
        }

        public static void RegisterLeft(Player player, string gamerTag)
        {
            // The tag is stored before RegisterJoinedLeft applies its filters.
            mostRecentEvent.LeavingGamerTag = gamerTag;
            RegisterJoinedLeft(player, false);
        }

        private static void RegisterJoinedLeft(Player player, bool isJoinedRatherThanLeft)
        {
            // For example, if JoinedOnFrame is 500 and this runs on frame 505, then 505 - 500 = 5
            // < 10 and the event is dropped.
            if (Maximinus.MaximinusGame.CurrentFrame - NetCallbacks.JoinedOnFrame < 10)
                return; //There can be such a notification right after touching start... that's for the local player always, and we don't need it.
            if (player.IsTheLocalPlayer)
                return;

            mostRecentEvent.Enabled = true;
            mostRecentEvent.Player = player;
            mostRecentEvent.startTime = Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds;
            mostRecentEvent.type = isJoinedRatherThanLeft ? EventInfo.Type.Joined : EventInfo.Type.Left;

            UpToDate = false;
        }

        public static void Update()
        {
            // Opening menus or a load screen cancels the event for good, not just while they are
            // open, because Enabled stays false until the next Register call.
            if (GUI.Menus.Enabled || LoadScreen.Transition > 0)
                mostRecentEvent.Enabled = false;

            // For example, an event registered at 12.0 s is still shown at 16.9 s (4.9 < 5) and is
            // gone at 17.0 s.
            enabled = UpToDate && mostRecentEvent.Enabled && (Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds - mostRecentEvent.startTime) < 5;

            GUI.UpdateTransition(ref enabled, ref Transition, ref MenusBlock.Menu.transitionSpeedButton);
        }

        public static void PreRender(RenderTarget2D render, Texture2D IconDeath)
        {
            // Waits for NetPlayerList.UpToDate because every portrait is copied out of
            // NetPlayerList.Render through the player's SourceRect.
            if (!UpToDate && NetPlayerList.UpToDate && Transition <= 0)
            {
                MaximinusGame.Draw2D.Device.SetRenderTarget(render);
                // The opaque pass writes transparent pixels over the notification area, which
                // clears whatever the previous event left there before the alpha-blended
                // background is drawn.
                MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                MenusBlock.SB.Draw(MaximinusGame.Draw2D.BlankTex, GUI.GameplayGUI.NotificationDestRect, Color.Transparent);
                MenusBlock.SB.End();

                MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                MenusBlock.SB.Draw(MenusBlock.Background, GUI.GameplayGUI.NotificationDestRect, Color.White);

                Vector2 Position = new Vector2(GUI.GameplayGUI.NotificationDestRect.X, GUI.GameplayGUI.NotificationDestRect.Y);
                if (mostRecentEvent.type == EventInfo.Type.Died)
                {
                    // Death layout starts a quarter of the width in, with portraits at half scale.
                    Position.X += GUI.GameplayGUI.NotificationDestRect.Width / 4;
                    // Equality happens when NetReceive finds no enabled player matching the killer
                    // id and falls back to the dead player.
                    bool actualSuicide = mostRecentEvent.Player == mostRecentEvent.Killer;
                    if (!actualSuicide)
                    {
                        MenusBlock.SB.Draw(NetPlayerList.Render, Position,
                            new Rectangle?(mostRecentEvent.Killer.NetPlayer.SourceRect), Color.White,
                            0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0);

                        Position.Y += GUI.GameplayGUI.NotificationDestRect.Height / 2;
                    }
                    else
                        Position.Y += GUI.GameplayGUI.NotificationDestRect.Height / 4;
                    // The death icon sits 40 pixels left of the victim portrait, raised 10 pixels
                    // in the two-portrait layout or 3 in the suicide layout.
                    MenusBlock.SB.Draw(IconDeath, Position - Vector2.UnitX * 40 - Vector2.UnitY * (actualSuicide ? 3 : 10), Color.White);
                    MenusBlock.SB.Draw(NetPlayerList.Render, Position,
                        new Rectangle?(mostRecentEvent.Player.NetPlayer.SourceRect), Color.White,
                        0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                }
                else
                {
                    MenusBlock.DrawStringOutlined(mostRecentEvent.type == EventInfo.Type.Joined ? LabelJoined : LabelLeft,
                                                  MaximinusGame.Draw2D.Font,
                                                  Position + new Vector2(GUI.GameplayGUI.NotificationDestRect.Width / 2,
                                                                         GUI.GameplayGUI.NotificationDestRect.Height * 3/4),
                                                  Color.White, 0.5f, 1);
                    if (mostRecentEvent.type == EventInfo.Type.Joined)
                    {
                        Position.X += GUI.GameplayGUI.NotificationDestRect.Width / 4;
                        MenusBlock.SB.Draw(NetPlayerList.Render, Position,
                            new Rectangle?(mostRecentEvent.Player.NetPlayer.SourceRect), Color.White,
                            0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0);

                    }
                    else
                        MenusBlock.DrawStringOutlined(mostRecentEvent.LeavingGamerTag, MaximinusGame.Draw2D.Font,
                                                      Position + new Vector2(GUI.GameplayGUI.NotificationDestRect.Width / 2,
                                                                             GUI.GameplayGUI.NotificationDestRect.Height / 4),
                                                      Color.White, 0.5f, 1);
				}
                MenusBlock.SB.End();

                MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                // Set only after a completed redraw, so Update will now let the new notification
                // fade in.
                UpToDate = true;
            }
        }
    }
}
