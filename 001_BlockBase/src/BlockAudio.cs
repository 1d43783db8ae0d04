/*
 * Plays one-shot sound effects whose volume falls off with distance from the camera, and drives
 * looping machine-gun sounds for the tanks nearest the camera. LoadContent must run first: it
 * fills a pool of instances for each SFXid and starts the looped machine-gun instances silently.
 * PlaySFX turns a distance into a volume and starts a free pooled instance, while Update, called
 * each frame, only changes the loops' volumes. Both paths use VolumeFromDistance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using BlockData;
using Maximinus;

namespace BlockBase
{
    public class BlockAudio
    {
        /// <summary>
        /// Values must stay contiguous from zero: LoadContent and Reset_Serial step through them
        /// until Enum.IsDefined fails, and each value indexes SFX and names its asset
        /// "SFX/&lt;name&gt;".
        /// </summary>
        public enum SFXid : int
        {
            FireRocket = 0,
            ExplosionRocket = 1,
            FireBuilder = 2,
            ExplosionTank = 3,
            Kaching = 4,
        }
        private class SoundEffectInstanceWithStartTime
        {
            private readonly SoundEffectInstance SFX;
            private readonly double Duration;
            private double StartTime;
            /// <summary>
            /// True for an instance never played or reset (StartTime -1), or once more than the
            /// sound's duration has passed since Play.
            /// </summary>
            public bool Finished
            {
                get { return ((StartTime < 0.0) || (Updates.Time.TimeSince(StartTime) > Duration)); }
            }

            public void Play(float volume)
            {
                StartTime = Updates.Time.CurrentTime;
                if (SFX.State != SoundState.Stopped)
                    SFX.Stop();
                SFX.Volume = volume;
                SFX.Play();
            }

            public SoundEffectInstanceWithStartTime(SoundEffect sfx)
            {
                SFX = sfx.CreateInstance();
                SFX.IsLooped = false;
                Duration = sfx.Duration.TotalSeconds;
                StartTime = -1.0;
            }

            public void Reset_Serial()
            {
                StartTime = -1.0;
            }
        }

        private const int EnginesCount = 4;
        /// <summary>
        /// Up to eight copies of one effect can overlap; PlaySFX drops a request while all eight
        /// are still within their duration.
        /// </summary>
        private const int SFXinstanceCountPerType = 8;
        private static SoundEffectInstanceWithStartTime[][] SFX;
        /// <summary>
        /// One looped instance per nearby tank; they keep playing and Update makes them audible
        /// only through Volume.
        /// </summary>
        private static SoundEffectInstance[] MachineGuns;

        public static void LoadContent()
        {
            List<SoundEffectInstanceWithStartTime[]> SFXlistOfArrays = new List<SoundEffectInstanceWithStartTime[]>();
            for (SFXid id = SFXid.FireRocket; Enum.IsDefined(typeof(SFXid), id); id++)
            {
                SoundEffectInstanceWithStartTime[] SFXlist = new SoundEffectInstanceWithStartTime[SFXinstanceCountPerType];
                var sfx = MaximinusGame.ContentManager.Load<SoundEffect>("SFX/" + id.ToString());
                for (int n = 0; n < SFXinstanceCountPerType; n++)
                    SFXlist[n] = new SoundEffectInstanceWithStartTime(sfx);
                SFXlistOfArrays.Add(SFXlist);
            }
            SFX = SFXlistOfArrays.ToArray();

            var machGunEffect = MaximinusGame.ContentManager.Load<SoundEffect>("SFX/FireMG");
            MachineGuns = new SoundEffectInstance[EnginesCount];
            for (int n = 0; n < EnginesCount; n++)
            {
                MachineGuns[n] = machGunEffect.CreateInstance();
                MachineGuns[n].IsLooped = true;
                MachineGuns[n].Volume = 0.0f;
                MachineGuns[n].Play();
            }
        }

        public static void PlaySFX(SFXid sfx, Vector3 position)
        {
            PlaySFX(sfx, Vector3.Distance(position, MaximinusGame.Instance.Camera.Pos));
        }

        public static void PlaySFX(SFXid sfx, Player player)
        {
            // A tank explosion uses 0.3 of the real distance, so it carries farther: at 600 units
            // it is treated as 180, a ratio of 0.5.
            PlaySFX(sfx, player.Movement.DistanceToCam * (sfx == SFXid.ExplosionTank ? 0.3f : 1.0f));
        }

        private static void PlaySFX(SFXid sfx, float distanceToCam)
        {
            float volume = VolumeFromDistance(distanceToCam);
            if (volume > 0.0f)
            {
                SoundEffectInstanceWithStartTime[] list = SFX[(int)sfx];
                // Uses the first finished instance; if none is finished the sound is dropped.
                foreach (SoundEffectInstanceWithStartTime sound in list)
                    if (sound.Finished)
                    {
                        sound.Play(volume);
                        break;
                    }
            }
        }

        /// <summary>
        /// Frees every pooled instance for the next PlaySFX without stopping sounds already
        /// playing.
        /// </summary>
        public static void Reset_Serial()
        {
            for (SFXid id = SFXid.FireRocket; Enum.IsDefined(typeof(SFXid), id); id++)
            {
                SoundEffectInstanceWithStartTime[] list = SFX[(int)id];
                foreach (SoundEffectInstanceWithStartTime sound in list)
                    sound.Reset_Serial();
            }
        }

        public static void Update()
        {
            // Evaluates to 4, so the first four entries of the closest-tank list are read.
            int visibleEnginesCount = Math.Min(SFXinstanceCountPerType, EnginesCount);
            for (int n = 0; n < visibleEnginesCount; n++)
            {
                int GlobalID = Draws.TankPositionsClosestToCam_AsList[n].ID;
                float distanceToCam = Draws.TankPositionsClosestToCam_AsList[n].PositionAndDistanceToCam.W;
                float volume = 0.0f;
                bool LocalPlayerHit = Player.Instances[GlobalID].IsTheLocalPlayer && (MaximinusGame.CurrentFrame - Movement.LastFrameLocalPlayerWasHitByMG < 5);
                // In a network game an enabled remote player counts as firing if its last reported
                // firing time is within 0.35 seconds of now; otherwise the gun's own
                // IsFiringMachineGun flag decides.
                bool RemotePlayerFiring = NetGame.IsNetworkGame && (!Player.Instances[GlobalID].IsTheLocalPlayer)
                                       && Player.Instances[GlobalID].NetPlayer.Enabled
                                        ? Math.Abs(Player.Instances[GlobalID].NetPlayer.LastTimeFiringRemoteMG - Updates.Time.CurrentTime) < 0.35f
                                        : Player.Instances[GlobalID].gun.IsFiringMachineGun;
                if (MaximinusGame.UpdateGameplay)
                    if (LocalPlayerHit || RemotePlayerFiring)
                        volume = VolumeFromDistance(distanceToCam);
                MachineGuns[n].Volume = volume;
            }
        }

        private static float VolumeFromDistance(float distanceToCam)
        {
            if (Updates.IsIntro)
                return 0.0f;
            // The ratio is 1 at distance 30, 0.5 at 180 and 0 at 330 before clampRatio, then
            // scaled by 1 minus LoadScreen.Transition.
            return Maximinus.Utils.clampRatio(1.0f - (distanceToCam - 30.0f) / 300.0f) * (1.0f - LoadScreen.Transition);
        }
    }
}
