// Stand-in for the engine's game class (Maximinus.MaximinusGame): window and device set-up,
// engine content, the one-time start-up load behind the splash, frame bookkeeping, the
// per-frame engine update, the live viewport, and the crash catcher; plus the engine's 2D
// drawing kit (the type of MaximinusGame.Draw2D).
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Maximinus.Audio;
using Maximinus.Camera3D;

namespace Maximinus
{
    public class MaximinusGame : Game
    {
        public enum ID { Blockbase }

        private const float SplashFadeSeconds = 1f;

        private readonly GraphicsDeviceManager graphics;
        private readonly Action loadPermanentThings;
        private static bool loadStarted;
        private static int splashFramesDrawn;
        private static float splashOpacity = 1f;
        private static bool splashDone;
        private static volatile bool contentLoadFinished;
        private static volatile int currentFrame;

        public static MaximinusGame Instance { get; private set; }
        public static ContentManager ContentManager { get { return Instance.Content; } }
        public static Drawing2D Draw2D { get; private set; }
        public static InputV3 Input { get; set; }
        public Camera Camera { get; private set; }

        public static Texture2D splashTex, splashLoadBG, splashLoadInside;

        /// <summary>Set by the game once its start-up load is done.</summary>
        public static bool ContentLoadFinished { get { return contentLoadFinished; } set { contentLoadFinished = value; } }
        /// <summary>Update-frame counter; worker threads busy-wait on it.</summary>
        public static int CurrentFrame { get { return currentFrame; } }
        public static float FrameTimeSeconds { get; private set; }
        public static GameTime gameTime { get; private set; }
        public static bool UpdateGameplay { get; set; }
        public static bool SplashAlmostFinished { get; private set; }
        public static bool DebugInfoOverrideSpriteBatch { get; set; }

        /// <summary>Bounds of the currently bound render target (or the back buffer).</summary>
        public static Rectangle Viewport { get { return Instance.GraphicsDevice.Viewport.Bounds; } }
        public static Vector2 ViewportSize { get { var v = Instance.GraphicsDevice.Viewport; return new Vector2(v.Width, v.Height); } }
        public static Point ViewportSizePoint { get { var v = Instance.GraphicsDevice.Viewport; return new Point(v.Width, v.Height); } }

        /// <param name="loadPermanentThings">The game's one-time start-up load, run once behind the splash.</param>
        /// <param name="replacesCamera">The arguments whose meaning the callers do not show
        /// (replacesCamera, hasLighting, b9 to b12) are accepted and not used.</param>
        public MaximinusGame(ID id, int backBufferWidth, string gameName, Action loadPermanentThings, float screenRatio,
            bool replacesCamera, bool hasLighting, bool fullscreen, bool b9, bool b10, bool b11, bool b12, Setup cameraSetup)
        {
            Instance = this;
            this.loadPermanentThings = loadPermanentThings;
            graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = backBufferWidth,
                PreferredBackBufferHeight = (int)Math.Round(backBufferWidth / screenRatio),
                GraphicsProfile = GraphicsProfile.HiDef,
                IsFullScreen = fullscreen,
            };
            Content.RootDirectory = "Content";
            Window.Title = gameName;
            Camera = new Camera(cameraSetup);
        }

        /// <summary>Engine content; Game.Initialize calls this, so it is ready when the game's Initialize goes on.</summary>
        protected override void LoadContent()
        {
            var blank = new Texture2D(GraphicsDevice, 1, 1);
            blank.SetData(new[] { Color.White });
            Draw2D = new Drawing2D(GraphicsDevice, new SpriteBatch(GraphicsDevice),
                Content.Load<SpriteFont>("Engine/Font"), Content.Load<SpriteFont>("Engine/FontTitle"), blank);
            splashTex = Content.Load<Texture2D>("Engine/Splash");
            splashLoadBG = Content.Load<Texture2D>("Engine/SplashLoadBG");
            splashLoadInside = Content.Load<Texture2D>("Engine/SplashLoadInside");
            base.LoadContent();
        }

        /// <summary>
        /// Called by the game at the start of each update, loading included. Once a splash frame
        /// is on screen, runs the game's start-up load here on the main thread (GL work from other
        /// threads would wait for this thread anyway).
        /// </summary>
        public static void StartOfFrame(GameTime gameTime)
        {
            MaximinusGame.gameTime = gameTime;
            currentFrame++;
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            FrameTimeSeconds = seconds > 0 ? seconds : (float)Instance.TargetElapsedTime.TotalSeconds;

            // The load runs once only: if it threw, the game would stay on the splash, so every
            // later frame reports it (the game ends after a few main-thread exceptions).
            if (loadStarted && !ContentLoadFinished)
                throw new InvalidOperationException("The start-up load did not finish.");
            if (!loadStarted && splashFramesDrawn > 0)
            {
                loadStarted = true;
                Instance.loadPermanentThings();
                Instance.ResetElapsedTime();
            }
        }

        protected override void Update(GameTime gameTime)
        {
            global::Maximinus.Networking.Utils.Pump();
            SongPlaylist.Update();
            base.Update(gameTime);
        }

        /// <summary>
        /// Start-up splash with a progress bar, drawn over the frame while loading; once loading
        /// has finished it fades out, and is never shown again.
        /// </summary>
        public static void DrawSplashScreenV2(bool loadingFinished, float progressRatio, GameTime gameTime)
        {
            if (splashDone) return;
            if (loadingFinished)
            {
                splashOpacity -= (float)gameTime.ElapsedGameTime.TotalSeconds / SplashFadeSeconds;
                if (splashOpacity < 0.25f) SplashAlmostFinished = true;
                if (splashOpacity <= 0) { splashDone = true; return; }
            }
            splashFramesDrawn++;

            SpriteBatch sb = Draw2D.SpriteBatch;
            Rectangle vp = Viewport;
            Color tint = Color.White * splashOpacity;
            sb.Begin();
            sb.Draw(Draw2D.BlankTex, vp, Color.Black * splashOpacity);
            float scale = Math.Min(vp.Width / (float)splashTex.Width, vp.Height / (float)splashTex.Height);
            int w = (int)(splashTex.Width * scale), h = (int)(splashTex.Height * scale);
            sb.Draw(splashTex, new Rectangle(vp.Center.X - w / 2, vp.Center.Y - h / 2, w, h), tint);

            // The bar art is laid out for a 1920-wide screen.
            float barScale = vp.Width / 1920f;
            int bw = (int)(splashLoadBG.Width * barScale), bh = (int)(splashLoadBG.Height * barScale);
            var bar = new Rectangle(vp.Center.X - bw / 2, vp.Center.Y + (int)(vp.Height * 0.3f) - bh / 2, bw, bh);
            float ratio = MathHelper.Clamp(progressRatio, 0f, 1f);
            sb.Draw(splashLoadInside, new Rectangle(bar.X, bar.Y, (int)(bar.Width * ratio), bar.Height),
                new Rectangle(0, 0, (int)(splashLoadInside.Width * ratio), splashLoadInside.Height), tint);
            sb.Draw(splashLoadBG, bar, tint);
            sb.End();
        }

        /// <summary>Smooth 0..1 oscillation with the given period.</summary>
        public static float PulsingRatioSmooth(GameTime gameTime, float periodSeconds)
        {
            return ((float)Math.Sin(gameTime.TotalGameTime.TotalSeconds / periodSeconds * MathHelper.TwoPi) + 1f) / 2f;
        }

        public static bool ArgumentsHasFullscreen(string[] args)
        {
            foreach (string a in args)
            {
                string s = a.TrimStart('-', '/').ToLowerInvariant();
                if (s == "fullscreen" || s == "f") return true;
            }
            return false;
        }

        /// <summary>Runs the game; an exception that escapes is written to the console and ends the process with code 1.</summary>
        public static void CrashCatcher(Game game)
        {
            try
            {
                using (game) game.Run();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Unhandled exception: " + e);
                Environment.Exit(1);
            }
        }

        // Debug time ruler: not drawn in this stand-in.
        public static void Debug_TimeRuler_BeginMark(string name, Color color) { }
        public static void Debug_TimeRuler_BeginMark(int barIndex, string name, Color color) { }
        public static void Debug_TimeRuler_EndMark(string name) { }
        public static void Debug_TimeRuler_EndMark(int barIndex, string name) { }
    }

    /// <summary>The engine's 2D drawing kit: device, shared batch, fonts and a 1x1 white texture.</summary>
    public class Drawing2D
    {
        public GraphicsDevice Device { get; private set; }
        public SpriteBatch SpriteBatch { get; private set; }
        public SpriteFont Font { get; private set; }
        public SpriteFont FontTitle { get; private set; }
        public Texture2D BlankTex { get; private set; }

        public Drawing2D(GraphicsDevice device, SpriteBatch spriteBatch, SpriteFont font, SpriteFont fontTitle, Texture2D blankTex)
        {
            Device = device;
            SpriteBatch = spriteBatch;
            Font = font;
            FontTitle = fontTitle;
            BlankTex = blankTex;
        }

        /// <summary>Black outline at +-outlineWidth, then the text; inside a begun SpriteBatch.</summary>
        public void DrawStringOutlined(StringBuilder text, SpriteFont font, Vector2 position, Color color, float scale, int outlineWidth)
        {
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    SpriteBatch.DrawString(font, text, position + new Vector2(x, y) * outlineWidth, Color.Black * (color.A / 255f), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            SpriteBatch.DrawString(font, text, position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }
}
