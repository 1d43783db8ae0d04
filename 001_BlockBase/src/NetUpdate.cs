/*
 * Runs a host-driven network match state machine once per call and shapes upload bandwidth.
 * UpdateGameState reads NetGame.State into a local, syncs shared settings, runs
 * FirstFrameInThisState when that state differs from NetGame.PreviousState, and requests remote
 * profile pictures and avatars outside play. It then applies per-state transitions, most of them
 * only on the host. State writes made during a call are seen as a new state on the next call,
 * because PreviousState is set to the value read at the start. The bandwidth methods estimate
 * non-voice upload for the current sync packet spacing and enable voice to the nearest remote
 * players while the estimate stays under a cap.
 */
using System;
using Maximinus;
using Maximinus.Networking;
using Maximinus.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace BlockBase
{
    public class NetUpdate
    {
        /// <summary>
        /// Cap that voice grants must stay under, 8 * 750 = 6000; also the fallback of MaxUpRate.
        /// </summary>
        const int MaxUpRateWithVoice = 8 * 750;

        const int voiceUpRate = 500;

        /// <summary>
        /// Per-packet sizes used by ComputeMaxUpRateWithoutVoice; the header uses the unreliable
        /// figure.
        /// </summary>
        const int headerSize = 50; // reliable = 72, unreliable = 50
        const int syncSize = 36;
        const int mgSize = 4 * 6;
        const int projectileSize = 29;

        public static bool BeenWatchingResultsForAFewSeconds
        {
            get
            {
                // True once more than 150 frames have passed since FirstFrameInThisState recorded
                // the frame PostGame began.
                return (MaximinusGame.CurrentFrame - FirstFrameInPostGame > 150);
            }
        }

        public const int MaxFBP = 6;

        static int FirstFrameInPostGame;

        public static void UpdateGameState()
        {
            var curr = NetGame.State;
            var local = Player.LocalPlayer.NetPlayer.NetGamer;

            // Nothing runs here, not even PreviousState tracking, while there is no state or no
            // local network gamer, so the first state seen afterwards counts as new if it differs
            // from the stored one.
            if (curr == NetGame.StateT.None || local == null)
            {
                return;
            }

            // Runs before the state-entry step on every call, so the advertised time and sync
            // packet spacing are refreshed even on the frame a state is entered.
            SyncProperties(curr);

            
            if (curr != NetGame.PreviousState)
            {
                // trigger any init steps when we arrive in a new state
                FirstFrameInThisState(curr);
            }

            if (curr != NetGame.StateT.Playing)
            {
                foreach (var p in Player.Instances)
                {
                    // RemoteInfoRequested makes this a one-time request per player; the picture is
                    // skipped if one was already received, while the avatar description is
                    // requested whenever this branch runs.
                    if (p.NetPlayer.IsInSession && p.NetPlayer.NetGamer != null && !p.NetPlayer.RemoteInfoRequested)
                    {
                        if (!p.NetPlayer.RemotePictureReceived)
                        {
                            p.NetPlayer.NetGamer.BeginGetProfile(p.NetPlayer.BuildPictureCB, null);
                        }
                        p.Avatar.BuildAvatarAsyncObject = AvatarDescription.BeginGetFromGamer(p.NetPlayer.NetGamer, p.Avatar.BuildAvatarCB, new object());
                        p.NetPlayer.RemoteInfoRequested = true;
                    }
                }
            }
            switch (curr)
            {
                case NetGame.StateT.PreGame:
                    if (!MenusBlock.IsChoosingGameSettings)
                    {
                        MenusBlock.ChangeToGameSettings();
                    }
                    break;


                case NetGame.StateT.Loading:
                    if (local.IsHost)
                    {
                        bool waitForOthers = false;
                        // Stops at the first in-session player who hasn't loaded. If there is
                        // none, the host sends StartGame and sets Playing, which the next call
                        // sees as a state entry with PreviousState Loading, so the level is not
                        // loaded twice.
                        foreach (var p in Player.Instances)
                        {
                            waitForOthers = p.NetPlayer.IsInSession && !p.NetPlayer.HasLoadedLevel;
                            if (waitForOthers)
                            {
                                break;
                            }
                        }
                        if (!waitForOthers)
                        {
                            NetSend.Send(NetCallbacks.MessageID.StartGame);
                            NetGame.State = NetGame.StateT.Playing;
                        }
                    }

                    break;

                case NetGame.StateT.HostIsAlone:
                    // Another gamer joining sends the host back to PreGame settings.
                    if (local.IsHost && Maximinus.Networking.Utils.AllGamers.Count > 1)
                    {
                        NetGame.State = NetGame.StateT.PreGame;
                    }
                    
                    // Marks a spectating local player as loaded once loading has finished;
                    // HasLoadedLevel is the flag the host's Loading wait checks.
                    if (Player.LocalPlayer.NetPlayer.IsSpectator && !Player.LocalPlayer.NetPlayer.HasLoadedLevel && !LoadScreen.Enabled && !BlockData.LevelData.Loading)
                    {
                        Player.LocalPlayer.NetPlayer.HasLoadedLevel = true;
                    }
                    break;

                case NetGame.StateT.Playing:
                    if (Player.LocalPlayer.NetPlayer.IsSpectator && !Player.LocalPlayer.NetPlayer.HasLoadedLevel && !LoadScreen.Enabled && !BlockData.LevelData.Loading)
                    {
                        Player.LocalPlayer.NetPlayer.HasLoadedLevel = true;
                    }
                    // Both host checks run; if the host is alone and time is up in the same call,
                    // the later assignment wins and the state becomes PostGame.
                    if (local.IsHost && Maximinus.Networking.Utils.AllGamers.Count <= 1)
                    {
                        NetGame.State = NetGame.StateT.HostIsAlone;
                    }
                    if (local.IsHost && NetGame.ComputeSecondsRemaining <= 0)
                    {
                        NetGame.State = NetGame.StateT.PostGame;
                    }
                    break;

                case NetGame.StateT.PostGame:
                    if (!MenusBlock.IsWatchingPostGameResults)
                    {
                        MenusBlock.ChangeToPostGameResults();
                    }
                    break;
            }


            // Taken from the local copy read at the start, not from NetGame.State, so a transition
            // written above is detected as new on the next call.
            NetGame.PreviousState = curr;
        }

        private static void FirstFrameInThisState(NetGame.StateT CurrentState)
        {
            switch (CurrentState)
            {
                case NetGame.StateT.None:
                case NetGame.StateT.PreGame:
                    break;
                case NetGame.StateT.Loading:
                    LoadLevel(CurrentState);
                    break;
                case NetGame.StateT.Playing:
                    // Entering Playing straight from Loading already started the level load; any
                    // other route, such as from HostIsAlone or PreGame, loads it now.
                    if (NetGame.PreviousState != NetGame.StateT.Loading)
                    {
                        LoadLevel(CurrentState);
                    }
                    break;
                case NetGame.StateT.HostIsAlone:
                    break;
                case NetGame.StateT.PostGame:
                    FirstFrameInPostGame = MaximinusGame.CurrentFrame;
                    break;
            }
        }

        private static void LoadLevel(NetGame.StateT CurrentState)
        {
            switch (CurrentState)
            {
                case NetGame.StateT.Loading:
                    // Entering Loading clears every player's loaded flag so the host's wait starts
                    // over; entering Playing by another route clears only the local flag.
                    NetPlayer.ResetHasLoadedLevel_All();
                    break;
                case NetGame.StateT.Playing:
                    Player.LocalPlayer.NetPlayer.HasLoadedLevel = false;
                    break;
            }

            LoadScreen.InitiateLoad(NetGame.Level);
        }

        private static void SyncProperties(NetGame.StateT CurrentState)
        {
            if (Player.LocalPlayer.NetPlayer.NetGamer.IsHost)
            {
                if (CurrentState == NetGame.StateT.Playing)
                {
                    var hostTime = NetGame.ComputeSecondsRemaining;
                    // When the value is an integer this rounds down to a multiple of ten, so 47
                    // becomes 40 and the advertised time changes in steps of ten.
                    hostTime /= 10;
                    hostTime *= 10;
                    NetGame.SecondsRemainingAdvertised = hostTime;
                }
                else
                {
                    NetGame.SecondsRemainingAdvertised = 0;
                }
            }

            UpdateMute();

            NetGame.DebugSettings.Sync();

            // UpdateMute already read FrameBetweenSyncPackets earlier in this call, so a changed
            // spacing reaches the voice budget one call later.
            Maximinus.Networking.Utils.FrameBetweenSyncPackets = NetGame.FrameBetweenPackets.Value;
        }

        public static int MaxUpRate(int totalPlayerCount)
        {
            // Keyed on total player count: 6 gives 5000, 7 and 8 give 4500, and any other count
            // gives 6000.
            switch (totalPlayerCount)
            {
                case 6:
                    return 5000;
                case 7:
                    return 4500;
                case 8:
                    return 4500;
                default:
                    return MaxUpRateWithVoice;
            }
        }

        public static int ComputeMaxUpRateWithoutVoice(int frameBetweenPacketsValue)
        {
            // The remote count is every gamer except the local one.
            return ComputeMaxUpRateWithoutVoice(frameBetweenPacketsValue, Maximinus.Networking.Utils.AllGamers.Count - 1);
        }

        public static int ComputeMaxUpRateWithoutVoice(int frameBetweenPacketsValue, int remotePlayerCount)
        {
            // Integer division: spacing 2 gives 15 sync packets per second, and spacing 4 gives 7.
            int nbSyncPacketsPerSec = 30 / frameBetweenPacketsValue;

            int typicalUpRateWithSyncAndMachineGun = (headerSize + syncSize + mgSize) * remotePlayerCount * nbSyncPacketsPerSec;

            // Math.Min picks 0.35, and the int cast of 1 / 0.35 ≈ 2.857 gives 2 projectile packets
            // per remote player.
            int prjSizeWithAVerySmallRatioOfMax = (headerSize + projectileSize) * remotePlayerCount * (int)(1f / Math.Min(0.35f, 0.5f));
            int typicalUpRateWithAllPossibleProjectiles = (headerSize + syncSize) * remotePlayerCount * nbSyncPacketsPerSec + prjSizeWithAVerySmallRatioOfMax;

            // With spacing 2 and 7 remote players, sync plus machine gun is 110 * 7 * 15 = 11550,
            // and sync plus projectiles is 86 * 7 * 15 + 79 * 7 * 2 = 9030 + 1106 = 10136; the
            // larger value, 11550, is returned.
            return Math.Max(typicalUpRateWithSyncAndMachineGun, typicalUpRateWithAllPossibleProjectiles);
        }

        private static void UpdateMute()
        {
            // An exception ends the loop; voice settings already made in this call stay, and the
            // remaining gamers keep their previous setting.
            try
            {
                int maxUpRateWithoutVoice = ComputeMaxUpRateWithoutVoice(Maximinus.Networking.Utils.FrameBetweenSyncPackets);

                // Goes outward from the closest tank, so nearer remote gamers get voice first, and
                // each grant adds 500 to the running total. Starting from 4000, the first three
                // are granted (4500, 5000, 5500) and the fourth is refused because 6000 is not
                // below 6000; every later one is refused too.
                foreach (var p in Draws.TankPositionsClosestToCam_AsList)
                {
                    var gamer = Player.Instances[p.ID].NetPlayer.NetGamer;
                    if (gamer != null && !gamer.IsLocal)
                    {
                        bool enableVoice = maxUpRateWithoutVoice + voiceUpRate < MaxUpRateWithVoice;
                        Maximinus.Networking.Utils.LocalNetworkGamer.EnableSendVoice(gamer, enableVoice);

                        if (enableVoice)
                        {
                            maxUpRateWithoutVoice += voiceUpRate;
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
