// Stand-in for the engine's network session wrapper, Maximinus.Networking.Utils: one session at a
// time over XNA's NetworkSession (here the System Link stand-in of XnaServices). Create, find and
// join run asynchronously; MaximinusGame.Update calls Pump once per frame, which completes them
// and calls the game back on the main thread.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Maximinus.Networking
{
    public static class Utils
    {
        /// <summary>Debug network simulation: added latency and loss of unreliable packets.</summary>
        public enum NetSimulatedQuality { Perfect, Good, Average, Poor, Bad }

        /// <summary>Ok: a request has started. The others are passed to the createdOrJoined callback.</summary>
        public enum NetworkResult { Ok, RequestInProgress, Failed, Created, RetrievedExistingSession, SessionNeedsUpdate, SessionHasBeenEnded }

        /// <summary>Leave: the invite could not be handled now, ask again; Stay: handled or refused.</summary>
        public enum InviteReturn { Leave, Stay }

        static readonly double[] simulatedLatencies = { 0, 0.05, 0.1, 0.2, 0.4 };
        static readonly float[] simulatedLosses = { 0, 0.01f, 0.02f, 0.05f, 0.1f };

        static NetworkSession session;
        static bool sessionEnded;
        static IAsyncResult request;
        static Func<IAsyncResult, NetworkResult> finishRequest;
        static int maxGamers = 8;
        static int frameBetweenSyncPackets = 3;
        static NetSimulatedQuality simulatedQuality;
        static EventHandler<GamerJoinedEventArgs> gamerJoined;
        static EventHandler<GamerLeftEventArgs> gamerLeft;
        static EventHandler<NetworkSessionEndedEventArgs> sessionEndedHandler;
        static Action<NetworkResult> createdOrJoined;
        static Action updateState;

        /// <summary>
        /// Stores the settings and the game's callbacks. The System Link session always lets gamers
        /// join a game in progress, ends with its host (no migration) and carries no voice, whatever
        /// the three flags say. requestFailed is not used: a failed request is reported as Failed.
        /// </summary>
        public static void Initialize(NetworkSessionType type, int maxGamers, int framesBetweenSyncPackets,
            bool allowJoinInProgress, bool allowHostMigration, bool enableVoice,
            EventHandler<GamerJoinedEventArgs> gamerJoined, EventHandler<GamerLeftEventArgs> gamerLeft,
            EventHandler<NetworkSessionEndedEventArgs> sessionEnded, Action<NetworkResult> createdOrJoined,
            Action<Exception> requestFailed, Action updateState)
        {
            Type = type;
            Utils.maxGamers = maxGamers;
            FrameBetweenSyncPackets = framesBetweenSyncPackets;
            Utils.gamerJoined = gamerJoined;
            Utils.gamerLeft = gamerLeft;
            sessionEndedHandler = sessionEnded;
            Utils.createdOrJoined = createdOrJoined;
            Utils.updateState = updateState;
        }

        /// <summary>Called when the user accepts a game invite. Invites come through Xbox LIVE, so none arrives here.</summary>
        public static Func<InviteReturn> InviteAccepted;

        /// <summary>The session type of the next create or find.</summary>
        public static NetworkSessionType Type { get; set; }

        public static bool CanCallNewRequest { get { return request == null; } }

        public static NetworkResult CreateSession()
        {
            return StartRequest(() => NetworkSession.BeginCreate(Type, 1, maxGamers, null, null),
                r => { Attach(NetworkSession.EndCreate(r)); return NetworkResult.Created; });
        }

        /// <summary>Searches for sessions; the result is SessionNeedsUpdate with AvailableSessions filled.</summary>
        public static NetworkResult JoinSession()
        {
            return StartRequest(() => NetworkSession.BeginFind(Type, 1, null, null, null),
                r => { AvailableSessions = NetworkSession.EndFind(r); return NetworkResult.SessionNeedsUpdate; });
        }

        public static NetworkResult JoinThisSession(int availableSessionIndex)
        {
            AvailableNetworkSession available = AvailableSessions[availableSessionIndex];
            return StartRequest(() => NetworkSession.BeginJoin(available, null, null),
                r => { Attach(NetworkSession.EndJoin(r)); return NetworkResult.RetrievedExistingSession; });
        }

        public static NetworkResult JoinInvited()
        {
            return StartRequest(() => NetworkSession.BeginJoinInvited(1, null, null),
                r => { Attach(NetworkSession.EndJoinInvited(r)); return NetworkResult.RetrievedExistingSession; });
        }

        static NetworkResult StartRequest(Func<IAsyncResult> begin, Func<IAsyncResult, NetworkResult> finish)
        {
            if (request != null) return NetworkResult.RequestInProgress;
            request = begin();
            finishRequest = finish;
            return NetworkResult.Ok;
        }

        static void Attach(NetworkSession newSession)
        {
            if (session != null) session.Dispose();
            session = newSession;
            sessionEnded = false;
            session.GamerJoined += gamerJoined;
            session.GamerLeft += gamerLeft;
            session.SessionEnded += sessionEndedHandler;
            session.SessionEnded += (sender, e) => { if (sender == session) sessionEnded = true; };
            ApplySimulation();
        }

        /// <summary>Leaves (or, as host, ends) the current session. Requests in flight still complete.</summary>
        public static void DisposeSession()
        {
            if (session == null) return;
            session.Dispose();
            session = null;
        }

        /// <summary>
        /// Once per frame on the main thread: completes gamer-services calls, finishes a completed
        /// request (createdOrJoined), updates the session (its events, packets, bandwidth), reports
        /// its end (createdOrJoined(SessionHasBeenEnded)), then calls updateState while it lives.
        /// </summary>
        internal static void Pump()
        {
            GamerServicesDispatcher.Update();
            if (request != null && request.IsCompleted)
            {
                IAsyncResult done = request;
                request = null;
                NetworkResult result;
                try { result = finishRequest(done); }
                catch (Exception) { result = NetworkResult.Failed; }
                if (createdOrJoined != null) createdOrJoined(result);
            }
            if (session != null)
            {
                session.Update();
                if (sessionEnded)
                {
                    sessionEnded = false;
                    DisposeSession();
                    if (createdOrJoined != null) createdOrJoined(NetworkResult.SessionHasBeenEnded);
                }
            }
            if (SessionOK && updateState != null) updateState();
        }

        public static bool SessionOK { get { return session != null && !session.IsDisposed; } }

        public static bool IsHost { get { return SessionOK && session.IsHost; } }

        /// <summary>The local gamer, or null without a session.</summary>
        public static LocalNetworkGamer LocalNetworkGamer { get { return SessionOK ? session.LocalGamers[0] : null; } }

        /// <summary>Every gamer of the session, the local one included; empty without a session.</summary>
        public static GamerCollection<NetworkGamer> AllGamers
        {
            get { return SessionOK ? session.AllGamers : new GamerCollection<NetworkGamer>(new List<NetworkGamer>()); }
        }

        /// <summary>The sessions of the last search.</summary>
        public static AvailableNetworkSessionCollection AvailableSessions { get; private set; }
            = new AvailableNetworkSessionCollection(new List<AvailableNetworkSession>());

        /// <summary>The session's properties (the host writes them), or null without a session.</summary>
        public static NetworkSessionProperties SessionProperties { get { return SessionOK ? session.SessionProperties : null; } }

        public static int BytesPerSecondSent { get { return SessionOK ? session.BytesPerSecondSent : 0; } }

        public static int BytesPerSecondReceived { get { return SessionOK ? session.BytesPerSecondReceived : 0; } }

        /// <summary>Frames between two sync packets, at least 1.</summary>
        public static int FrameBetweenSyncPackets
        {
            get { return frameBetweenSyncPackets; }
            set { frameBetweenSyncPackets = Math.Max(1, value); }
        }

        /// <summary>Values past the last one wrap around to Perfect.</summary>
        public static NetSimulatedQuality SimulatedQuality
        {
            get { return simulatedQuality; }
            set
            {
                int n = simulatedLatencies.Length;
                simulatedQuality = (NetSimulatedQuality)((((int)value % n) + n) % n);
                ApplySimulation();
            }
        }

        /// <summary>The latency that SimulatedQuality adds to each received packet.</summary>
        public static double SimulatedLatencySeconds { get { return simulatedLatencies[(int)simulatedQuality]; } }

        static void ApplySimulation()
        {
            if (session == null) return;
            session.SimulatedLatency = TimeSpan.FromSeconds(SimulatedLatencySeconds);
            session.SimulatedPacketLoss = simulatedLosses[(int)simulatedQuality];
        }

        /// <summary>Whether the gamer on that pad may chat and invite online.</summary>
        public static GamerPrivilegeSetting AllowOnlineCommunication(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return gamer == null ? GamerPrivilegeSetting.Blocked : gamer.Privileges.AllowCommunication;
        }
    }
}
