/*
 * Configures the game host with a 1280/720 screen ratio, lighting, the default and zoomed camera
 * field of view, the clip planes and a fixed time step, then drives each frame. Update restarts a
 * frame stopwatch and, once content is loaded, runs every player's gun frame start, input, the
 * base update and the serial updates. Draw renders and stops the same stopwatch, so the recorded
 * frame time covers both halves. Exceptions in either are counted, and the fifth one is rethrown
 * to end the run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;
using Maximinus;
using Maximinus.Threading;
using Maximinus.Camera3D;

namespace BlockBase
{
    public class BlockBaseGame : MaximinusGame
    {
        public static readonly float CameraFOVdefault = MathHelper.ToRadians(70);
        public static readonly float CameraFOVmaxZoom = MathHelper.ToRadians(15);
        public static readonly float CameraNearPlane = 0.1f;
        public static readonly float CameraFarPlane = 6000f;

        public static int ExceptionCount = 0;

        public BlockBaseGame(string[] args)
            : base(MaximinusGame.ID.Blockbase,
            1280,
            "TODO_GAME_NAME_TANK",
            ContentLoad.LoadPermanentThings,
            1280f / 720f, // screen ratio
            false, // replaces camera
            true, // has lighting
            MaximinusGame.ArgumentsHasFullscreen(args),
            false,
            false,
            false,
            true,
            new Setup(CameraFOVdefault, CameraFOVmaxZoom, 1280f / 720f, CameraNearPlane, CameraFarPlane))
        {
            // AvatarAnimationPrecomputed divides clip lengths by this step to get its frame
            // counts, so changing it changes how many frames each precomputed animation holds.
            TargetElapsedTime = TimeSpan.FromSeconds(0.03336670079783434);
        }

       
        protected override void Initialize()
        {
            DebugInfoOverrideSpriteBatch = false;

            base.Initialize();

            Draw2D.Font.LineSpacing -= 10;

            var cur = Thread.CurrentThread;
            // Pins the main game thread to hardware thread 1.
            cur.SetProcessorAffinity(new int[] { 1 });
        }

        protected override void LoadContent()
        {
            base.LoadContent();
        }


        protected override void Update(GameTime gameTime)
        {
            try
            {
                // Started here and stopped at the end of Draw, so frameTimePrevious measures the
                // update plus the draw of the same frame.
                Draws.chronoFrame.Reset();
                Draws.chronoFrame.Start();

                StartOfFrame(gameTime);

                UpdateGameplay = true;

                if (ContentLoadFinished)
                {
                    // Every player's gun gets StartFrame before input and gameplay run for the
                    // frame.
                    foreach (var p in Player.Instances)
                    {
                        p.gun.StartFrame();
                    }

                    Debug_TimeRuler_BeginMark("U INPUT", Color.LightPink);
                    Input.Update(gameTime);
                    Debug_TimeRuler_EndMark("U INPUT");

                    // Once a deferred exit is flagged, input still updates but the base and serial
                    // gameplay updates stop.
                    if (!Updates.DeferredExit)
                    {
                        Debug_TimeRuler_BeginMark("U BASE", Color.White);
                        base.Update(gameTime);
                        Debug_TimeRuler_EndMark("U BASE");

                        Updates.UpdateSerial(gameTime);
                    }
                }
            }
            catch (Exception e)
            {
                HandleMainThreadException(e);
                ((Utils.Input)Input).UpdatePreviousStates();
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            try
            {
                // Draws.Draw runs even while content is still loading; base.Draw waits for
                // ContentLoadFinished.
                Draws.Draw(gameTime);

                if (ContentLoadFinished)
                {
                    base.Draw(gameTime);
                }
                Draws.chronoFrame.Stop();
                Draws.frameTimePrevious = (int)Draws.chronoFrame.ElapsedMilliseconds;
            }
            catch (Exception e)
            {
                HandleMainThreadException(e);
            }
        }

        private static void HandleMainThreadException(Exception e)
        {
            Utils.BreakDebugger(e);
            ExceptionCount++;
            // ExceptionCount is static and is not reset in this class, so failures add up over the
            // whole run: the first four are absorbed after the debugger break, and the fifth
            // escapes wrapped in a new exception with an empty message and the original as its
            // inner exception.
            if (ExceptionCount >= 5)
            {
                throw new Exception(string.Empty, e);
            }
        }
    }
}
