/*
 * Runs a static loading overlay that slides in from the right edge, triggers the level change once
 * it fully covers the screen, shows a progress bar and then slides back out. InitiateLoad only
 * arms the state; the work happens in Draw2D, which must be called on every frame to move the
 * ratios. ratioGlobal drives the slide and the deferred level change. ratioLoadBar fades in the
 * thumbnail and the bar after coverage. When level data stops loading, enabled is cleared and the
 * same ratio runs back to 0.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Maximinus;

namespace BlockBase
{
    public class LoadScreen
    {
        /// <summary>
        /// Each Draw2D call moves a ratio by this step, so a full slide in or out takes 15 calls.
        /// </summary>
        const float transitionSpeed = 1f / 15f;
        /// <summary>
        /// ratioGlobal is 1 at full coverage and 0 when hidden; starting at 1 while disabled makes
        /// the overlay slide away on the first calls after startup.
        /// </summary>
        private static float ratioGlobal = 1.0f, ratioLoadBar = 0.0f, ratioProgress;
        private static int deferredIndex;
        private static bool enabled = false;
        public static bool Enabled { get { return enabled; } }
        public static bool Finished { get { return ratioGlobal <= 0; } }
        public static float Transition { get { return ratioGlobal; } }
        /// <summary>
        /// The level is not changed here; Draw2D calls ChangeLevel_Serial once the overlay fully
        /// covers the screen. Both progress values are reset so the bar does not resume from the
        /// previous load.
        /// </summary>
        public static void InitiateLoad(int levelIndex)
        {
            BlockData.LevelData.ProgressRatio = 0;
            ratioProgress = 0;
            deferredIndex = levelIndex;
            enabled = true;
            ratioLoadBar = 0;
            GUI.Menus.Enabled = false;
        }
        public static void Draw2D()
        {
            // The previous value lets the level change fire only on the single call where
            // ratioGlobal reaches 1.
            float prevAbsoluteRatio = ratioGlobal;
            if (enabled && ratioGlobal < 1)
                ratioGlobal = Math.Min(1, ratioGlobal + transitionSpeed);
            else if (!enabled && ratioGlobal > 0)
                ratioGlobal = Math.Max(0, ratioGlobal - transitionSpeed);
            if (enabled && ratioGlobal >= 1)
            {
                // Later calls in the covered state skip this and only grow the load bar, so the
                // level is changed once per load and only behind a full black screen.
                if (prevAbsoluteRatio < 1)
                {
                    if (deferredIndex == Updates.IntroLevelIndex)
                    {
                        Maximinus.Networking.Utils.DisposeSession();
                    }
                    Updates.ChangeLevel_Serial(deferredIndex);
                }
                if (ratioLoadBar < 1)
                    ratioLoadBar = Math.Min(1, ratioLoadBar + transitionSpeed);
            }
            // This also runs on the call that reaches coverage, so a load that is no longer
            // flagged as loading after ChangeLevel_Serial starts the slide-out on the next call.
            if (ratioGlobal >= 1 && !BlockData.LevelData.Loading)
            {
                enabled = false;
                if (Updates.IsIntro && !GUI.Menus.Enabled)
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDmain);
                    GUI.Menus.Enabled = true;
                }
            }
            if (ratioGlobal == 0) return;
            // Example: with a viewport 1280 wide and ratioGlobal 0.5, startX is 640 and the black
            // rectangle covers the right half; at 1 it starts at 0.
            int startX = (int)MathHelper.Lerp(MaximinusGame.ViewportSize.X, 0, ratioGlobal);
            MaximinusGame.Draw2D.SpriteBatch.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(startX, 0, MaximinusGame.ViewportSizePoint.X, MaximinusGame.ViewportSizePoint.Y), Color.Black);
            if (!Updates.IsIntro)
            {
                // The thumbnail is centred at 50% of the width and 40% of the height, shifted by
                // startX so it moves with the overlay.
                Texture2D thumb = ScreenChoice.ChooseLevel.Thumbs[Updates.CurrentLevelIndex];
                if (thumb != null)
                {
                    Rectangle destRect = new Rectangle(MaximinusGame.ViewportSizePoint.X * 5 / 10 - thumb.Width / 2 + startX, MaximinusGame.ViewportSizePoint.Y * 4 / 10 - thumb.Height / 2, thumb.Width, thumb.Height);
                    DrawOutlineAround(MaximinusGame.Draw2D.SpriteBatch, destRect, Color.White * ratioLoadBar, 2);
                    MaximinusGame.Draw2D.SpriteBatch.Draw(thumb, destRect, Color.White * ratioLoadBar);
                }
            }
            if (ratioLoadBar > 0)
            {
                // Above 5% progress, once the data is ready for display, the bar closes 20% of the
                // remaining gap per call (0.5 toward 1 gives 0.6); otherwise a lerp amount of 1
                // snaps it to the reported value.
                ratioProgress = MathHelper.Lerp(ratioProgress, BlockData.LevelData.ProgressRatio, BlockData.LevelData.ReadyForDisplay && BlockData.LevelData.ProgressRatio > 0.05f ? 0.2f : 1);
                DrawProgress(startX, ratioProgress);
            }
        }
        /// <summary>
        /// Draws four strips just outside destRect: the top and bottom ones are widened by the
        /// outline on both sides to fill the corners, and the side ones span only the rectangle's
        /// height.
        /// </summary>
        public static void DrawOutlineAround(Microsoft.Xna.Framework.Graphics.SpriteBatch SB, Rectangle destRect, Color color, int outlineWidth)
        {
            SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y - outlineWidth, destRect.Width + 2 * outlineWidth, outlineWidth), Color.White * ratioLoadBar);
            SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y + destRect.Height, destRect.Width + 2 * outlineWidth, outlineWidth), Color.White * ratioLoadBar);
            SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y, outlineWidth, destRect.Height), Color.White * ratioLoadBar);
            SB.Draw(MaximinusGame.Draw2D.BlankTex, new Rectangle(destRect.X + destRect.Width, destRect.Y, outlineWidth, destRect.Height), Color.White * ratioLoadBar);
        }
        private static void DrawProgress(int startX, float loadRatio)
        {
            float ratio = loadRatio;
            float opacity = ratioLoadBar;

            // Sizes are scaled against a 1920-pixel-wide reference, so a 1280-wide viewport gives
            // about 0.667.
            float GlobalScaleFactor = MaximinusGame.Viewport.Width / 1920f;
            Rectangle destRect, sourceRect;
            {
                Rectangle Viewport = MaximinusGame.Viewport;
                // The bar frame is centred horizontally plus startX and placed 30% of the viewport
                // height below its centre.
                destRect = new Rectangle(Viewport.Center.X + (int)(startX - MaximinusGame.splashLoadBG.Width * GlobalScaleFactor / 2), Viewport.Center.Y + (int)(Viewport.Height * 0.3f - MaximinusGame.splashLoadBG.Height * GlobalScaleFactor / 2), (int)(MaximinusGame.splashLoadBG.Width * GlobalScaleFactor), (int)(MaximinusGame.splashLoadBG.Height * GlobalScaleFactor));
                // Source and destination widths are both cut by the same ratio, so the fill
                // reveals the left part of the texture without stretching it; at 0.25 the left
                // quarter shows.
                sourceRect = new Rectangle(0, 0, (int)(MaximinusGame.splashLoadInside.Width * ratio), MaximinusGame.splashLoadInside.Height);
            }
            MaximinusGame.Draw2D.SpriteBatch.Draw(MaximinusGame.splashLoadInside, new Rectangle(destRect.X, destRect.Y, (int)(destRect.Width * ratio), destRect.Height), sourceRect, Color.White * opacity, 0f, Vector2.Zero, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
            // The frame is drawn after the fill so that it sits on top of it.
            MaximinusGame.Draw2D.SpriteBatch.Draw(MaximinusGame.splashLoadBG, destRect, null, Color.White * opacity, 0f, Vector2.Zero, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
        }
    }
}
