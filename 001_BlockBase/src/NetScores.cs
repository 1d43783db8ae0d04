/*
 * Draws the score screen: a centred title, column headers, one row per active player with the best
 * score first, and, in network games, the current upload and download rates. Fixed labels and bot
 * names come from LabelsRender, which draws them once into a render-target atlas and then copies
 * slices of it. PreRender must have built that atlas before Render or LabelsRender.Draw run.
 * Enabled decides when the screen shows: with menus closed it follows the Y button, and with menus
 * open it needs post-game (network) or bot results (offline).
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LibMaximinus;
using Maximinus;
using Maximinus.DebugTools;
using Maximinus.Networking;
using BlockData;
using BlockShader;
using MaximinusDataTypes;

namespace BlockBase
{
    // Render score report screen
    //
    public class NetScores
    {
        // features-------------------------------------------------------------------
        //
        public static bool Enabled
        {
            // Loading must be finished in both modes. Offline play also rejects the intro and free
            // roam.
            get
            {
                if (NetGame.IsNetworkGame)
                {
                    if (!LoadScreen.Finished)
                        return false;

                    if (!GUI.Menus.Enabled)
                        return MaximinusGame.Input.isPressedV3(Microsoft.Xna.Framework.Input.Buttons.Y);
                    else
                        return NetGame.State == NetGame.StateT.PostGame; // show results on the score screen
                }
                else
                {
                    if (Updates.IsIntro) // showing score is not allowed during the intro
                        return false;

                    if (!LoadScreen.Finished)
                        return false;

                    if (NetGame.IsFreeRoam)
                        return false;

                    if (!GUI.Menus.Enabled)
                        return MaximinusGame.Input.isPressedV3(Microsoft.Xna.Framework.Input.Buttons.Y);
                    else
                        return MenusBlock.IsWatchingBotResults; // show results on the score screen
                }
            }
        }


        // render & resources---------------------------------------------------------
        //
        public const int GapTop = 100;
        private const float ValueScale = .8f;
        private static readonly StringBuilder scoreLabel = new StringBuilder(20);
        private static readonly string Separator             = "/";
        /// <summary>
        /// Rebuilt every Render call. Its capacity covers every player slot, so insertion does not
        /// grow it.
        /// </summary>
        private static readonly List<int> SortedIndexes      = new List<int>(Player.MaxPlayers); // sorted from the player with the more kills to the one with the less
        public static void Render()
        {
            LabelsRender.Draw(LabelsRender.Type.Scores, new Vector2(Maximinus.MaximinusGame.ViewportSize.X / 2f, 33), Color.Red);

            SortedIndexes.Clear();
            foreach (var p in Player.Instances)
            {
                // Network games list players in the session, while offline games list enabled
                // slots, bots included.
                if (NetGame.IsNetworkGame ? p.NetPlayer.IsInSession : p.NetPlayer.Enabled)
                {
                    // keeping track of where to insert it
                    bool inserted = false;
                    // Insertion sort: the player goes in front of the first listed player it
                    // beats. For example, with [A, B] listed, a new C that beats B but not A gives
                    // [A, C, B]. A player who beats no one is appended.
                    for (int i = 0; !inserted && i < SortedIndexes.Count; i++)
                        if (p.NetPlayer.HasBetterScoreThan(Player.Instances[SortedIndexes[i]].NetPlayer))
                        {
                            SortedIndexes.Insert(i, p.Index);
                            inserted = true;
                        }
                    if (!inserted)
                        SortedIndexes.Add(p.Index);
                }
            }

            
            // Column x positions build on each other. With background width W: icon at 50 + W,
            // kills at 90 + W, deaths at 170 + W, and latency at 270 + W, where GapTop's 100 also
            // serves as the latency gap.
            int currHeight = GapTop;
            int gapLeft = 50;
            int gapLeftIcon = gapLeft + MenusBlock.Background.Width;
            int gapLeftKills = gapLeftIcon + 40;
            int gapLeftDeaths = gapLeftKills + 80;
            int gapLeftLatency = gapLeftDeaths + GapTop;
            LabelsRender.Draw(LabelsRender.Type.Kills, new Vector2(gapLeftKills, 66), Color.White);
            LabelsRender.Draw(LabelsRender.Type.Deaths, new Vector2(gapLeftDeaths, 66), Color.White);
            if (NetGame.IsNetworkGame)
                LabelsRender.Draw(LabelsRender.Type.Latency, new Vector2(gapLeftLatency, 66), Color.White);
            // Values sit 20 pixels right of their column header.
            gapLeftKills        += 20;
            gapLeftDeaths       += 20;
            gapLeftLatency      += 20;
            foreach (var index in SortedIndexes)
            {
                var netPlayer = Player.Instances[index].NetPlayer;
                var color     = Player.Instances[index].IsTheLocalPlayer ? Color.Gold : Color.White;
                var sourceRect = netPlayer.SourceRect;
                // Network rows copy the gamer's name slice from NetPlayerList.Render, while
                // offline rows use the bot name atlas.
                if (NetGame.IsNetworkGame)
                    MenusBlock.SB.Draw(NetPlayerList.Render, new Rectangle(gapLeft, currHeight, sourceRect.Width, sourceRect.Height), sourceRect, Color.White);
                else
                    LabelsRender.DrawBot(index, new Vector2(gapLeft + 50, currHeight - MaximinusGame.Draw2D.Font.LineSpacing / 4));

                // The mic icon's brightness pulses between 0.4 and 1 while the gamer is talking.
                if (NetGame.IsNetworkGame && netPlayer.NetGamer.IsTalking)
                    MenusBlock.SB.Draw(NetPlayerList.IconMic,
                                       new Vector2(gapLeftIcon, currHeight),
                                       new Color((Vector3.One * MathHelper.Lerp(.4f, 1f, MaximinusGame.PulsingRatioSmooth(MaximinusGame.gameTime, .66f)))));

                // A spectator or a gamer still loading gets a label in place of the kills, deaths
                // and latency values.
                if (netPlayer.IsSpectator)
                    LabelsRender.Draw(LabelsRender.Type.Spectator, new Vector2(gapLeftKills, currHeight), color);
                else if (NetGame.IsNetworkGame && !netPlayer.HasLoadedLevel)
                    LabelsRender.Draw(LabelsRender.Type.Loading, new Vector2(gapLeftKills, currHeight), color);
                else
                {
                    DrawValue(netPlayer.Kills, gapLeftKills, currHeight, color);
                    DrawValue(netPlayer.Deaths, gapLeftDeaths, currHeight, color);
                    if (NetGame.IsNetworkGame)
                    {                  
                        DrawValue(netPlayer.LatestLatency, gapLeftLatency, currHeight, color);

                        if (ScreenChoice.ChooseDebug.ShowClockDiff)
                        {
                            MenusBlock.SB.DrawString(Maximinus.MaximinusGame.Draw2D.Font, Separator, new Vector2(gapLeftLatency + 55, currHeight), color);
                            // The clock deviation goes right of the latency, after a slash.
                            DrawValue((int)netPlayer.LatestTimeDeviation.X, gapLeftLatency + 60, currHeight, color);
                        }
                    }
                }
                // Rows are spaced by the menu background's height.
                currHeight += MenusBlock.Background.Height;
            }

            // show rates net rates
            if (NetGame.IsNetworkGame)
            {
                int gap = 60;
                int posY = MaximinusGame.ViewportSizePoint.Y - 50;

                // up
                scoreLabel.Length = 0;
                // Bytes are divided by 1000 and shown with one decimal to match the KB/S label.
                // For example, 12345 bytes per second becomes 12.345 before formatting.
                scoreLabel.AppendNumber((float) Maximinus.Networking.Utils.BytesPerSecondSent / 1000, 1);
                LabelsRender.Draw(LabelsRender.Type.RateUp, new Vector2(gap, posY), Color.White);
                MenusBlock.SB.DrawString(MaximinusGame.Draw2D.Font, scoreLabel, new Vector2(gap + 150, posY), Color.White);
                LabelsRender.Draw(LabelsRender.Type.RateUnits, new Vector2(gap + 200, posY), Color.White);

                // down
                gap = MaximinusGame.ViewportSizePoint.X / 2;
                scoreLabel.Length = 0;
                scoreLabel.AppendNumber((float) Maximinus.Networking.Utils.BytesPerSecondReceived / 1000, 1);
                LabelsRender.Draw(LabelsRender.Type.RateDown, new Vector2(gap, posY), Color.White);
                MenusBlock.SB.DrawString(MaximinusGame.Draw2D.Font, scoreLabel, new Vector2(gap + 150, posY), Color.White);
                LabelsRender.Draw(LabelsRender.Type.RateUnits, new Vector2(gap + 200, posY), Color.White);
            }
        }
        /// <summary>
        /// Overwrites the shared scoreLabel, so a caller must not keep text in it across a call.
        /// The origin is half the text size scaled by ValueScale, and adding it back to the
        /// position puts the scaled text's top-left at (gapLeft, posY - 7).
        /// </summary>
        private static void DrawValue(int value, int gapLeft, int posY, Color color)
        {
            scoreLabel.Length = 0;
            scoreLabel.AppendNumber(value);
            Vector2 middlePointCurr = MaximinusGame.Draw2D.FontTitle.MeasureString(scoreLabel) / 2 * ValueScale;
                    
            // drop shadow
            Vector2 intendedPos = new Vector2(gapLeft, posY - 7) + middlePointCurr;
            // The shadow is drawn at scale 1 behind the 0.8-scale text around the same origin, so
            // it shows as a dark rim.
            MenusBlock.SB.DrawString(MaximinusGame.Draw2D.FontTitle, scoreLabel, intendedPos, Color.Black, 0, middlePointCurr, 1f, SpriteEffects.None, 0);

            // actual font
            MenusBlock.SB.DrawString(MaximinusGame.Draw2D.FontTitle, scoreLabel, intendedPos, color, 0, middlePointCurr, ValueScale, SpriteEffects.None, 0);
        }
    
        /// <summary>
        /// Keeps the score-screen labels and the bot names in one render target, one line-high slot
        /// each, so drawing them is a rectangle copy.
        /// </summary>
        public class LabelsRender
        {
            public enum Type
            {
                Scores,
                Spectator,
                Kills,
                Deaths,
                Latency,
                Loading,
                RateUp,
                RateDown,
                RateUnits,
            }

            // this has to follow the labels offsets defined above
            private const int TypesCount = 16;
            /// <summary>
            /// PreRender does nothing while this is true, so set it to false to rebuild the atlas.
            /// </summary>
            public static bool UpToDate  = false; // toggle to update
            /// <summary>
            /// There are 16 slots: the nine Type labels take slots 0 to 8, and bot i takes slot 8 +
            /// i. Bots therefore need MaxPlayers - 1 to be at most 7, and the target's height is
            /// sized for all 16 slots.
            /// </summary>
            private static Rectangle[] SourceRects = new Rectangle[TypesCount];
            public static RenderTarget2D Render;

            /// <summary>
            /// Any value outside the nine labels throws NotSupportedException.
            /// </summary>
            private static string Label(Type type)
            {
                switch (type)
                {
                    case Type.Scores:      return "SCORES";
                    case Type.Spectator:   return "SPECTATOR";
                    case Type.Kills:       return "KILLS";
                    case Type.Deaths:      return "DEATHS";
                    case Type.Latency:     return "LATENCY";
                    case Type.Loading:     return "LOADING";
                    case Type.RateUp:      return "    UP RATE";
                    case Type.RateDown:    return "DOWN RATE";
                    case Type.RateUnits:   return "KB/S";
                    default: throw new NotSupportedException();
                }
            }
            private static SpriteFont Font(Type type)
            {
                return type == Type.Scores ? Maximinus.MaximinusGame.Draw2D.FontTitle : Maximinus.MaximinusGame.Draw2D.Font;
            }

            private static Vector2 OriginTitle;
            /// <summary>
            /// Must be called while MenusBlock.SB is not between Begin and End, because this method
            /// begins and ends that batch itself. It also leaves the device rendering to the back
            /// buffer.
            /// </summary>
            public static void PreRender()
            {
                if (UpToDate)
                    return;

                if (Render != null)
                    Render.Dispose();
                // The width is the title-font width of "SPECTATOR" plus 20, so every slot is that
                // wide.
                Render = Maximinus.Drawing3D_V2.NewRenderTarget((int)Maximinus.MaximinusGame.Draw2D.FontTitle.MeasureString(Label(LabelsRender.Type.Spectator)).X + 20,
                                                                Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing * TypesCount,
                                                                0,
                                                                RenderTargetUsage.DiscardContents);

                // Centre of the title label, used as the origin so Draw places the Scores label
                // centred on its position.
                OriginTitle = new Vector2((int)Maximinus.MaximinusGame.Draw2D.FontTitle.MeasureString(Label(LabelsRender.Type.Scores)).X / 2, Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing / 2);

                Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(Render);
                Maximinus.MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
                MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                Vector2 pos = Vector2.Zero;
                Type type = Type.Scores;
                // Walks the enum from Scores to RateUnits. It stops with type one past RateUnits
                // (9), which becomes the first bot slot below.
                for (; Enum.IsDefined(typeof(Type), type); type++)
                {
                    MenusBlock.DrawStringOutlined(Label(type), Font(type), pos, Color.White, 1, 2, false);
                    // Each slot is one title-font line high, even for labels drawn in the smaller
                    // font.
                    SourceRects[(int)type] = new Rectangle(0, (int)pos.Y, Render.Width, Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing);
                    pos.Y += Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing;
                }
                // Bot 1 goes into slot 9, bot 2 into slot 10, and so on, matching the RateUnits +
                // botIndex lookup in DrawBot.
                for (int i = 1; i < Player.MaxPlayers; i++)
                {
                    MenusBlock.DrawStringOutlined(Bot.Name(i), Maximinus.MaximinusGame.Draw2D.FontTitle, pos, Color.White, ValueScale, 2, false);
                    SourceRects[(int)type] = new Rectangle(0, (int)pos.Y, Render.Width, Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing);
                    type++;
                    pos.Y += Maximinus.MaximinusGame.Draw2D.FontTitle.LineSpacing;
                }

                MenusBlock.SB.End();
                Maximinus.MaximinusGame.Draw2D.Device.SetRenderTarget(null);

                UpToDate = true;
            }
            public static void Draw(Type type, Vector2 pos, Color color)
            {
                // Only the Scores label is centred on pos; every other label's top-left is at pos.
                MenusBlock.SB.Draw(Render, pos, SourceRects[(int)type], color, 0f, type == LabelsRender.Type.Scores ? OriginTitle : Vector2.Zero, 1f, SpriteEffects.None, 0);
            }
            public static void DrawBot(int botIndex, Vector2 pos)
            {
                // The local player's tag is drawn live in gold rather than from the atlas, which
                // holds only bot names.
                if (Player.Instances[botIndex].IsTheLocalPlayer)
                    MenusBlock.DrawStringOutlined(Player.LocalPlayerGamerTag, Maximinus.MaximinusGame.Draw2D.FontTitle, pos, Color.Gold, ValueScale, 2, false);
                else
                    MenusBlock.SB.Draw(Render, pos, SourceRects[(int)Type.RateUnits + botIndex], Color.White);
            }
        }
    }
}
