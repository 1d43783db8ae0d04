/*
 * Holds a fixed set of players, with slot 0 as the local player and a bot in every other slot,
 * plus each player's gun, tank, movement, avatar and network state. LoadContent must run before
 * anything reads Instances or LocalPlayer. Signed-in gamer settings fill in the local name,
 * picture, avatar and stick options, with defaults as the fallback. Spawn positions come from
 * random sampling over the level with a bounded retry. The per-frame serial update moves the
 * camera, then movement, then the gun, and a separate method yields a timed fade value for
 * shadows.
 */
using System;
using BlockData;
using LibMaximinus;
using Maximinus;
using Maximinus.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace BlockBase
{
    public class Player
    {
        public const int MaxPlayers = 8;
        const int localIndex = 0;

        public static readonly string developerName = "Sample Developer";
        /// <summary>
        /// May point at the shared face or blank texture, which must never be disposed through this
        /// field.
        /// </summary>
        public static Texture2D LocalPlayerGamerPicture = null;
        public static string LocalPlayerGamerTag = "LOCAL PLAYER";

        public readonly int Index;
        public float Scale = 1f;
        public NetPlayer NetPlayer;
        public readonly Bot Bot = null;

        public static Player LocalPlayer
        {
            get { return Player.Instances[localIndex]; }
        }
        public bool IsTheLocalPlayer
        {
            get { return Index == localIndex; }
        }

        public static Player[] Instances;
        public bool IsDeveloper = false;

        public Gun gun;
        public Movement Movement;
        public Tank Tank;
        public AvatarTank Avatar;

        /* --------------------------------------------------------------------------
        Load / Reset
        -------------------------------------------------------------------------- */

        public static void LoadContent()
        {
            // All eight slots are created up front, so every Player object exists whether or not
            // the slot is in use; NetPlayer.Enabled decides which ones update.
            Instances = new Player[MaxPlayers];
            for (int i = 0; i < MaxPlayers; i++)
            {
                Instances[i] = new Player(i);
            }

            Tank.Colors[0] = MenusBlock.Garage.ColorByRatioStatic(MenusBlock.Garage.ColorChosen).ToVector3();
            Tank.SendNewColors();
        }

        public static void LoadSignedInGamerSettings()
        {
            MenusBlock.PanelControlsReadyToRender = true;
            Tank.Flag.UpToDate = false;
            // Only the gamer signed in on the controller index that input uses is taken. On
            // success the method returns, so defaults apply only when no gamer matches or every
            // matching attempt threw.
            foreach (var signedGamer in Gamer.SignedInGamers)
            {
                if (signedGamer.PlayerIndex == ((Utils.Input)MaximinusGame.Input).PlayerIndex)
                {
                    try
                    {
                        // The old picture is disposed only when it came from a profile; the face
                        // and blank textures are shared and are left alone.
                        if ((LocalPlayerGamerPicture != null) && !LocalPlayerGamerPicture.IsDisposed && (LocalPlayerGamerPicture != Tank.Flag.MaximinusFace) && (LocalPlayerGamerPicture != MaximinusGame.Draw2D.BlankTex))
                        {
                            LocalPlayerGamerPicture.Dispose();
                        }

                        LocalPlayer.IsDeveloper = (signedGamer.Gamertag == developerName);
                        // A developer match uses the fixed face texture; otherwise a new texture
                        // is decoded from the profile picture stream.
                        LocalPlayerGamerPicture = LocalPlayer.IsDeveloper ? Tank.Flag.MaximinusFace : Texture2D.FromStream(MaximinusGame.Draw2D.Device, signedGamer.GetProfile().GetGamerPicture());
                        LocalPlayerGamerTag = Utils.SafeNetName(signedGamer.Gamertag);
                        // An empty result from SafeNetName falls back to the default name.
                        if (LocalPlayerGamerTag.Length == 0)
                        {
                            LocalPlayerGamerTag = "LOCAL PLAYER";
                        }
                        LocalPlayer.Avatar.BuildAvatarAsyncObject = AvatarDescription.BeginGetFromGamer(signedGamer, LocalPlayer.Avatar.BuildAvatarCB, new object());

                        Movement.InvertYAxis = signedGamer.GameDefaults.InvertYAxis;
                        Movement.MoveWithRightThumbStick = signedGamer.GameDefaults.MoveWithRightThumbStick;
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // if not found
            LoadDefaultSettings();
        }

        /// <summary>
        /// Used when no matching signed-in gamer loaded without error; the picture becomes the
        /// blank texture rather than staying null.
        /// </summary>
        static void LoadDefaultSettings()
        {
            LocalPlayer.Avatar.BuildAvatarCB(null);
            LocalPlayerGamerPicture = MaximinusGame.Draw2D.BlankTex;
            LocalPlayerGamerTag = "LOCAL PLAYER";
            Movement.InvertYAxis = false;
            Movement.MoveWithRightThumbStick = false;
        }

        public static void ResetAll_Serial()
        {
            foreach (Player p in Player.Instances)
            {
                p.Reset_Serial();
            }
        }

        public void Reset_Serial()
        {
            Movement.Reset_Serial();
            gun.Reset_Serial();
            
            // Setting -1 makes the next drawn shadow start a fresh fade from 0.
            timeOfStartDrawShadow = -1;
        }


        /* --------------------------------------------------------------
         Init Pos
      --------------------------------------------------------------- */

        public static Vector3 InitPosIntro(int pIndex)
        {
            var height = 120;

            // The local player starts at the intro point, while the others are scattered.
            if (pIndex == localIndex)
            {
                return new Vector3(Updates.IntroPlayerPos.X, height, Updates.IntroPlayerPos.Z);
            }

            var ratioInit = Utils.RandomRatio;
            // Z's upper bound follows the same ratio as X: a ratio of 0.5 puts X at 434 and Z
            // between 175 and 287, and a ratio of 0 keeps Z within 175 to 198.
            return new Vector3(MathHelper.Lerp(303, 565, ratioInit),
                    height,
                    MathHelper.Lerp(175, MathHelper.Lerp(198, 376, ratioInit), Utils.RandomRatio));
        }

        public static Vector3 InitPos(int pIndex, int recursiveCount)
        {
            if (Updates.IsIntro)
            {
                return InitPosIntro(pIndex);
            }

            Vector3 initPos = new Vector3();
            initPos.X = BlockData.LevelData.Current.Size.X * Utils.RandomRatio;
            // Starts at the level's top; this unadjusted point is what is returned after 50 failed
            // attempts.
            initPos.Y = BlockData.LevelData.Current.Size.Y;
            initPos.Z = BlockData.LevelData.Current.Size.Z * Utils.RandomRatio;

            // Caps the retries at 50, so there are at most 51 nested calls.
            if (recursiveCount >= 50)
            {
                return initPos;
            }

            initPos.Y += 30;

            // Probes 30 below the candidate and moves down 5 at a time until the probe hits solid,
            // so the result sits 30 above ground. With a level height of 64, the candidate starts
            // at 94 probing 64; if no ground is found, it reaches Y = 40, where 40 - 30 = 10 fails
            // the floor check and a new random column is tried.
            while (!BlockData.LevelData.Current.IsSolid(BlockData.Point3D.ConvertFromFloat(initPos + Vector3.Down * 30)))
            {
                initPos.Y -= 5;

                if (initPos.Y - 30 <= 10)
                {
                    return Player.InitPos(pIndex, recursiveCount + 1);
                }
            }

            // Ground under the centre is not enough; all four corners must reach ground too, or
            // the search restarts with a new random column.
            if (!CheckInitPos(initPos))
            {
                return Player.InitPos(pIndex, recursiveCount + 1);
            }
            return initPos;
        }

        private static bool CheckInitPos(Vector3 initPos)
        {
            const int margin = 10;
            const int marginY = 5;
            bool isSolid;
            // Tests the four corners 10 out in X and Z. Each corner scans down in steps of 5 from
            // the candidate height to no lower than 10 and passes at the first solid block.
            for (int signx = -1; signx <= 1; signx += 2)
            {
                for (int signz = -1; signz <= 1; signz += 2)
                {
                    int x = (int)initPos.X + signx * margin;
                    int z = (int)initPos.Z + signz * margin;

                    isSolid = false;
                    for (int y = (int)initPos.Y; !isSolid && y >= margin; y -= marginY)
                    {
                        isSolid = LevelData.Current.IsSolid(x, y, z);
                    }
                    if (!isSolid)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /* --------------------------------------------------------------------------
         Constructor
      -------------------------------------------------------------------------- */

        public Player(int index)
        {
            Index = index;
            gun = new Gun(this); 
            Tank = new Tank(this);
            Movement = new Movement(this);
            Avatar = new AvatarTank(this);
            // Only non-local slots get a Bot; the local slot's Bot stays null.
            if (!IsTheLocalPlayer)
            {
                Bot = new Bot(this);
            }
            NetPlayer = new NetPlayer(Index);
        }

        /// <summary>
        /// A forward straight up or down would make the cross with Up zero, so it is nudged by 0.05
        /// in X first.
        /// </summary>
        public static Matrix OrientationFromDirNotUp(Vector3 aimDir)
        {
            Matrix orientation = Matrix.Identity; // aim THEN Left THEN Up
            if (aimDir == Vector3.Up || aimDir == Vector3.Down)
            {
                aimDir.X += 0.05F;
                aimDir.Normalize();
            }

            orientation.Forward = aimDir;
            // Left = Up × Forward and Up = Forward × Left, so the axes are perpendicular. Forward
            // is normalized only in the vertical case, so callers pass a unit direction to get an
            // orthonormal matrix.
            orientation.Left = Vector3.Normalize(Vector3.Cross(Vector3.Up, orientation.Forward));

            orientation.Up = Vector3.Normalize(Vector3.Cross(orientation.Forward, orientation.Left));


            return orientation;
        }

        public void UpdateSerial(bool useAlternateCamera)
        {
            if (IsTheLocalPlayer)
            {
                if (useAlternateCamera)
                {
                    // The phase (seconds / 30) % 1 repeats every 30 seconds of game time. The
                    // offset is scaled by 0.3 of the larger horizontal level size and added to the
                    // level centre at 1.1 × level height, looking at a point 0.2 × height above
                    // the centre.
                    var roundCenter = Utils.MoveInCircle((float)MaximinusGame.gameTime.TotalGameTime.TotalSeconds / 30f % 1) * (float)Math.Max(LevelData.Current.Size.X, LevelData.Current.Size.Z) * 0.3f;
                    var eyePos = new Vector3(LevelData.Current.Size.X / 2 + roundCenter.X, LevelData.Current.Size.Y * 1.1f, LevelData.Current.Size.Z / 2 + roundCenter.Y);
                    var lookDir =
                        Vector3.Normalize(new Vector3(LevelData.Current.Size.X / 2, LevelData.Current.Size.Y * 0.2f, LevelData.Current.Size.Z / 2) - eyePos);
                    var up = Vector3.Up;

                    // Each call moves position, look direction and up 10% of the way toward the
                    // targets, so the camera eases in instead of jumping.
                    MaximinusGame.Instance.Camera.Change(Vector3.Lerp(MaximinusGame.Instance.Camera.Pos, eyePos, 0.1f), Vector3.Lerp(MaximinusGame.Instance.Camera.LookDirection, lookDir, 0.1f), Vector3.Lerp(MaximinusGame.Instance.Camera.Up, up, 0.1f));
                }
            }
            if (!NetPlayer.Enabled)
            {
                // A disabled player is parked at Tank.NotEnabledPos in the shared position table
                // and skips the movement and gun updates.
                Movement.AllPositions[Index] = Tank.NotEnabledPos;
                return;
            }

            Movement.Update(useAlternateCamera);

            gun.UpdateSerial(this);
        }

        private double timeOfStartDrawShadow = -1;
        public void UpdateShadowTransition(bool shadowDrawn, out float shadowTransition)
        {
            if (shadowDrawn)
            {
                if (timeOfStartDrawShadow < 0)
                {
                    timeOfStartDrawShadow = Updates.Time.CurrentTime;
                }
            }
            else
            {
                timeOfStartDrawShadow = -1;
            }
            // The fade starts when the shadow first appears and grows with the time since then,
            // capped at 1. Any call with shadowDrawn false drops it straight to 0, and the next
            // appearance starts over.
            shadowTransition = timeOfStartDrawShadow < 0 ? 0 : Math.Min(1, Updates.Time.TimeSince(timeOfStartDrawShadow));
        }

    }
}
