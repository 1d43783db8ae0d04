/*
 * Wires the game into the session helper in Maximinus.Networking. LoadContent registers callbacks
 * for gamers joining and leaving, session end, create-or-join results and per-frame state updates,
 * plus the invite handler. TriggerMenuAction turns multiplayer menu buttons into session creation
 * or search. CreatedOrJoined_Serial then sets up NetGame state, with the host setting the session
 * settings and the client recording its join frame. NetPlayerList.UpToDate is a shared stale flag:
 * join and leave events clear it, and UpdateState_Serial rebuilds the list before each game-state
 * update.
 */
using System;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;
using Maximinus.Networking;

namespace BlockBase
{
    public class NetCallbacks
    {
        /// <summary>
        /// These numbers are what NetMovementSync.PackMessageID writes at the head of each packet,
        /// so peers must agree on them.
        /// </summary>
        public enum MessageID
        {
            LevelLoaded = 0,
            StartGame = 1,
            CustomSettingQuery = 2,
            CustomSettingAnswer = 3,
            Sync = 4,
            ACKdeath = 6,
            Score = 7,
            ProjectileCannon = 8,
            ProjectileBuilder = 9,
        }

        /// <summary>
        /// Set to the frame on which a client joined; the host never sets it, so it stays at its
        /// initial value there.
        /// </summary>
        public static int JoinedOnFrame = -100;
        public static bool NewerVersionFoundInOtherSessions = false;

        public static void LoadContent()
        {
            // Besides the callbacks, the call passes Player.MaxPlayers as the player limit. The
            // invite handler and player list are set up after it.
            Utils.Initialize((NetworkSessionType)(-1),
                Player.MaxPlayers, 3,
                true, true, true,
                GamerJoined, GamerLeft, SessionEnded, CreatedOrJoined_Serial, null, UpdateState_Serial);

            Utils.InviteAccepted = InviteAccepted;

            NetPlayerList.LoadContent();
        }

        /// <summary>
        /// Live buttons map to PlayerMatch and System Link buttons to SystemLink; any other button
        /// id throws.
        /// </summary>
        static NetworkSessionType SessionType(int buttonID)
        {
            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiFindLive) return NetworkSessionType.PlayerMatch;
            if (buttonID == MenusBlock.BUTTONmultiCreateSystemLink || buttonID == MenusBlock.BUTTONmultiFindSystemLink) return NetworkSessionType.SystemLink;
            throw new NotSupportedException();
        }
        /// <summary>
        /// Button ids other than the four multiplayer create or find buttons do nothing here.
        /// </summary>
        public static void TriggerMenuAction(int buttonID)
        {
            // Live sessions need online permission for the player on the active pad; without it
            // the error menu is shown and nothing is created.
            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiFindLive)
                if (!Maximinus.Trial.UserAllowOnlineSessions(Maximinus.MaximinusGame.Input.PlayerIndex))
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDerrorLiveNotAllowed);
                    return;
                }

            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiCreateSystemLink)
            {
                Maximinus.Networking.Utils.Type = SessionType(buttonID);
                Utils.NetworkResult result = Maximinus.Networking.Utils.CreateSession();
                MenusBlock.ChangeMenu((result == Utils.NetworkResult.Ok) ? MenusBlock.IDmultiLoading : MenusBlock.IDmultiError);
            }
            else if (buttonID == MenusBlock.BUTTONmultiFindLive || buttonID == MenusBlock.BUTTONmultiFindSystemLink)
            {
                // Searching marks the session chooser stale so it rebuilds its list from the new
                // search.
                ScreenChoice.ChooseSession.UpToDate = false;
                Utils.Type = SessionType(buttonID);
                Utils.NetworkResult result = Maximinus.Networking.Utils.JoinSession();
                MenusBlock.ChangeMenu((result == Utils.NetworkResult.Ok) ? MenusBlock.IDmultiLoading : MenusBlock.IDmultiError);
            }
        }

        /// <summary>
        /// Join and leave only mark the player list stale; the rebuild happens later in
        /// UpdateState_Serial.
        /// </summary>
        static void GamerJoined(object sender, Microsoft.Xna.Framework.Net.GamerJoinedEventArgs args)
        {
            NetPlayerList.UpToDate = false;
        }
        static void GamerLeft(object sender, Microsoft.Xna.Framework.Net.GamerLeftEventArgs args)
        {
            NetPlayerList.UpToDate = false;
        }
        static void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
        }

        /// <summary>
        /// The order matters: a session-ended result is handled first, and any other result that
        /// arrives after the loading menu is gone ends the session. Only results that arrive while
        /// loading reach the switch.
        /// </summary>
        static void CreatedOrJoined_Serial(Utils.NetworkResult result)
        {
            if (result == Utils.NetworkResult.SessionHasBeenEnded)
                NetGame.RequestEndSession(false);
            else if (!MenusBlock.IsLoadingMultiplayer)
                NetGame.RequestEndSession(true);
            else switch (result)
                {
                    // Both a new and a retrieved session reset game state and players. The host
                    // then writes the lobby settings, while a client only records its join frame.
                    case Utils.NetworkResult.Created:
                    case Utils.NetworkResult.RetrievedExistingSession:
                        NetGame.PreviousState = NetGame.StateT.None;

                        NetGame.IsNetworkGame = true;
                        NetGame.IsNetGameEndedByUserRequestNotError = false;

                        NetPlayer.ResetAll();

                        if (Maximinus.Networking.Utils.IsHost)
                        {
                            NetGame.State = NetGame.StateT.PreGame;
                            NetGame.Level = 0;
                            NetGame.DurationIndex = 1;
                            NetGame.HostProtocolVersion = NetGame.LocalProtocolVersion;
                            // 52 is the sub-version compared in CheckNewerSessionsExist and sent
                            // in custom-setting packets.
                            NetGame.SubVersionProperty = 52;
                        }
                        else
                        {
                            JoinedOnFrame = Maximinus.MaximinusGame.CurrentFrame;
                            Maximinus.Networking.Utils.SimulatedQuality = Utils.NetSimulatedQuality.Perfect;
                        }
                        break;

                    // A session needing an update sends the user back to the chooser and records
                    // whether any listed session advertises a newer sub-version.
                    case Utils.NetworkResult.SessionNeedsUpdate:
                        MenusBlock.ChangeMenu(MenusBlock.IDchooseSession);
                        // Once true, the flag is never recomputed here, so it stays set for the
                        // rest of the run.
                        if (!NewerVersionFoundInOtherSessions) NewerVersionFoundInOtherSessions = CheckNewerSessionsExist;
                        break;
                    // Every other result, such as an error, ends the session.
                    default:
                        NetGame.RequestEndSession(false);
                        break;
                }
        }
        static bool CheckNewerSessionsExist
        {
            get
            {
                foreach (AvailableNetworkSession session in Utils.AvailableSessions)
                {
                    // Sessions without the sub-version property are skipped; only a value above 52
                    // counts as newer.
                    System.Nullable<int> v = session.SessionProperties[NetGame.IndexSubVersion];
                    if (v.HasValue && 52 < v.Value) return true;
                }
                return false;
            }
        }

        static void UpdateState_Serial()
        {
            // The player list is rebuilt only after a join or leave has marked it stale, and
            // before the game state is updated.
            if (!NetPlayerList.UpToDate) NetPlayerList.UpdateList_Serial();

            NetUpdate.UpdateGameState();
        }

        /// <summary>
        /// Any exception is passed to BreakDebugger and the handler returns Leave.
        /// </summary>
        static Utils.InviteReturn InviteAccepted()
        {
            try
            {
                // Without an identified pad, or during a load transition, the invite is answered
                // with Leave.
                if (!Maximinus.MaximinusGame.Input.PadIndexFound || LoadScreen.Transition > 0) return Utils.InviteReturn.Leave;

                // Trial users and users without online permission get Stay, with no join
                // attempted.
                if (Maximinus.Trial.IsTrial || !Maximinus.Trial.UserAllowOnlineSessions(Maximinus.MaximinusGame.Input.PlayerIndex)) return Utils.InviteReturn.Stay;

                // An existing session is ended before joining the invited one.
                if (Maximinus.Networking.Utils.SessionOK) NetGame.RequestEndSession(true);

                MenusBlock.ChangeMenu(MenusBlock.IDmultiLoading);
                Maximinus.Networking.Utils.JoinInvited();
                return Utils.InviteReturn.Stay;
            }
            catch (Exception e)
            {
                Maximinus.Utils.BreakDebugger(e);
            }
            return Utils.InviteReturn.Leave;
        }

    }
}
