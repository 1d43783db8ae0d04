using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BlockBase;
using BlockData;
using Maximinus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;
using MessageID = BlockBase.NetCallbacks.MessageID;

namespace Tests
{
    /// <summary>
    /// System Link games of the game in this process with a second session over loopback (Peer), which
    /// speaks the game's protocol: the game hosts and the peer joins, or the peer hosts and the game joins.
    /// </summary>
    [Collection("game")]
    public class NetworkTests
    {
        readonly GameSession game;

        public NetworkTests(GameSession game)
        {
            this.game = game;
            // A port range of this test process's own, so that other test runs on the machine do not meet it.
            Environment.SetEnvironmentVariable("XNA_SYSTEMLINK_PORT", (20000 + Environment.ProcessId % 10000 * 4).ToString());
        }

        [Fact]
        public void HostedGameLobbyJoinStartThenSyncShotDeathScoreAndAPeerThatVanishes()
        {
            game.ToMainMenu();
            Guide.IsTrialMode = false;
            Peer peer = null;
            try
            {
                OpenMultiplayerMenu();
                game.Choose(MenusBlock.BUTTONmultiCreateSystemLink);
                game.WaitFor("the lobby", () => GameSession.MenuShown(MenusBlock.IDmultiChooseGameSettings) && NetGame.State == NetGame.StateT.PreGame, 30);
                Assert.True(Maximinus.Networking.Utils.IsHost);

                game.Choose(GameSession.Button("BUTTONmultiGameSettingsDuration"));
                game.WaitFor("GAME DURATION", () => GameSession.MenuShown(MenusBlock.IDchooseGameDuration));
                game.Choose(GameSession.Button("BUTTONduration0"));
                game.WaitFor("the lobby again", () => GameSession.MenuShown(MenusBlock.IDmultiChooseGameSettings));
                Assert.Equal(0, NetGame.DurationIndex);

                peer = Peer.JoinTheOnlySession();
                game.WaitFor("both players listed", () => Player.LocalPlayer.NetPlayer.IsInSession && Remote.NetPlayer.IsInSession
                    && Maximinus.Networking.Utils.AllGamers.Count == 2, 30);
                Assert.Equal(2, peer.Get(s => s.AllGamers.Count));
                Assert.Equal(0, peer.Get(s => s.SessionProperties[NetGame.IndexDurationIndex]));
                Assert.Equal((int)NetGame.StateT.PreGame, peer.Get(s => s.SessionProperties[NetGame.IndexState]));

                // The round trip to the peer is measured by the session's pings: above zero, and each answered ping moves it.
                TimeSpan roundtrip = TimeSpan.Zero;
                game.WaitFor("the round trip to the peer", () => (roundtrip = Remote.NetPlayer.NetGamer.RoundtripTime) > TimeSpan.Zero, 30);
                game.WaitFor("a new round trip sample", () => Remote.NetPlayer.NetGamer.RoundtripTime != roundtrip, 30);
                game.WaitFor("the peer's round trip to the host", () => peer.Get(s => s.AllGamers[0].IsHost ? s.AllGamers[0].RoundtripTime : s.AllGamers[1].RoundtripTime) > TimeSpan.Zero, 30);

                // The peer's paint (36/255 along the colour band) is shown on its tank; the host answers with its own, to the peer alone.
                peer.Send(MessageID.CustomSettingQuery, w => { w.Write((byte)36); w.Write((byte)52); });
                game.WaitFor("the host's colour answer", () => peer.Last(MessageID.CustomSettingAnswer) != null, 30);
                Assert.Equal(MenusBlock.Garage.ColorChosenAsByte, peer.Last(MessageID.CustomSettingAnswer)[1]);
                Assert.Equal(MenusBlock.Garage.ColorByRatioStatic(36 / 255f).ToVector3(), Tank.Colors[Remote.Index]);

                game.Choose(GameSession.Button("BUTTONmultiLaunchNetworkGame"));
                game.WaitFor("the peer told to load", () => peer.Get(s => s.SessionProperties[NetGame.IndexState]) == (int)NetGame.StateT.Loading, 30);
                game.WaitFor("the host's level loaded", () => Player.LocalPlayer.NetPlayer.HasLoadedLevel, 120);
                Assert.Equal(NetGame.StateT.Loading, NetGame.State);
                Assert.Null(peer.Last(MessageID.StartGame));

                peer.Send(MessageID.LevelLoaded, w => w.Write((float)0));
                game.WaitFor("the host starting the game", () => NetGame.State == NetGame.StateT.Playing && peer.Last(MessageID.StartGame) != null
                    && Player.LocalPlayer.NetPlayer.HasReceivedGameStart, 30);

                // The peer's tank reports itself a few blocks from the host's, alive.
                Vector3 target = BesideTheLandedLocalTank();
                game.WaitFor("the remote tank at the synced position", () =>
                {
                    peer.SendSync(target);
                    Vector3 shown = Movement.AllPositions[Remote.Index];
                    return Remote.NetPlayer.Enabled && Math.Abs(shown.X - target.X) < 0.5f && Math.Abs(shown.Z - target.Z) < 0.5f;
                }, 30);

                // A shot of the host (the fire key) reaches the peer; one of the peer is fired in the host's world.
                game.WaitFor("the load screen gone", () => !BlockBase.Input.GameplayInputDisabled, 30);
                // The weapon chosen in an earlier game stays: RB cycles back to the cannon.
                game.SwitchTo(Gun.Type.Mortar);
                // The fire key is held until a shot that leaves the host's tank (its origin follows the ID) reaches the peer.
                game.KeyUntil("space", "the host's cannon shot from its tank at the peer", () =>
                {
                    byte[] shot = peer.Last(MessageID.ProjectileCannon);
                    return shot != null && Vector3.Distance(new Vector3(BitConverter.ToSingle(shot, 1), BitConverter.ToSingle(shot, 5), BitConverter.ToSingle(shot, 9)),
                        Movement.AllPositions[Player.LocalPlayer.Index]) < 6;
                }, 30);
                game.WaitFor("the peer's cannon shot in the host's world", () =>
                {
                    peer.Send(MessageID.ProjectileCannon, w =>
                    {
                        w.Write(target + new Vector3(0, 2, 0));
                        w.Write(Vector3.Normalize(new Vector3(0, 0.5f, -1)));
                        w.Write((float)Updates.Time.CurrentTime);
                    });
                    return CannonShotsOf(Remote.Index) > 0;
                }, 30);

                // The peer's tank dies by the host's hand: the host counts a kill and tells the peer.
                peer.Send(MessageID.ACKdeath, w => { w.Write((float)Updates.Time.CurrentTime); w.Write(Player.LocalPlayer.NetPlayer.NetGamer.Id); });
                peer.Send(MessageID.Score, w => { w.Write((ushort)0); w.Write((ushort)1); });
                game.WaitFor("the death on the score board", () => Remote.Movement.Dead && Player.LocalPlayer.NetPlayer.Kills == 1
                    && Remote.NetPlayer.Deaths == 1 && peer.Last(MessageID.Score) != null, 30);
                byte[] score = peer.Last(MessageID.Score);
                Assert.Equal(1, BitConverter.ToUInt16(score, 1));
                Assert.Equal(0, BitConverter.ToUInt16(score, 3));

                // The peer vanishes without a word: the host sees it gone and waits alone.
                peer.Dispose();
                game.WaitFor("the peer gone", () => !Remote.NetPlayer.IsInSession && Maximinus.Networking.Utils.AllGamers.Count == 1
                    && NetGame.State == NetGame.StateT.HostIsAlone, 30);
            }
            finally
            {
                Guide.IsTrialMode = true;
                peer?.Dispose();
                LeaveAnySession();
            }
        }

        [Fact]
        public void TimeUpShowsTheResultsNewGameReturnsToTheLobbyAndQuitSessionEndsIt()
        {
            game.ToMainMenu();
            Guide.IsTrialMode = false;
            Peer peer = null;
            try
            {
                game.OnGameThread(() =>
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDmultiplayer);
                    NetCallbacks.TriggerMenuAction(MenusBlock.BUTTONmultiCreateSystemLink);
                });
                game.WaitFor("the lobby", () => GameSession.MenuShown(MenusBlock.IDmultiChooseGameSettings), 30);
                peer = Peer.JoinTheOnlySession();
                game.WaitFor("the peer listed", () => Remote.NetPlayer.IsInSession, 30);
                game.OnGameThread(() => NetGame.State = NetGame.StateT.Loading);
                game.WaitFor("the level loading", () => Player.LocalPlayer.NetPlayer.HasLoadedLevel, 120);
                game.WaitFor("the game started", () => { peer.Send(MessageID.LevelLoaded, w => w.Write((float)0)); return NetGame.State == NetGame.StateT.Playing; }, 30);

                // The host's clock reaches the end of the match.
                // (again while playing: the clock is reset when the match starts, which may come after)
                game.WaitFor("GAME OVER", () =>
                {
                    game.OnGameThread(() => { if (NetGame.State == NetGame.StateT.Playing) Updates.Time.AdjustForBigDifference(MenusBlock.RenderCallbacks.GameSettings.durationMinutes[NetGame.DurationIndex] * 60, 0); });
                    return GameSession.MenuShown(MenusBlock.IDwatchingPostGameResults) && NetScores.Enabled
                        && peer.Get(s => s.SessionProperties[NetGame.IndexState]) == (int)NetGame.StateT.PostGame;
                }, 30);

                // A few seconds on, the host may start a NEW GAME: everyone is back in the lobby.
                int newGame = GameSession.Button("BUTTONresultsHostNewGame");
                game.WaitFor("NEW GAME offered", () => MenusBlock.CurrentMenu.buttons.Exists(b => b != null && b.ID == newGame && b.Selectable), 30);
                game.Choose(newGame);
                game.WaitFor("the lobby on both sides", () => GameSession.MenuShown(MenusBlock.IDmultiChooseGameSettings)
                    && peer.Get(s => s.SessionProperties[NetGame.IndexState]) == (int)NetGame.StateT.PreGame, 30);

                game.KeyUntil("Tab", "QUIT SESSION ?", () => GameSession.MenuShown(MenusBlock.IDconfirmQuitSession), 60);
                game.Choose(GameSession.Button("BUTTONconfirmQuitSession"));
                game.WaitFor("the intro", () => Updates.IsIntro && !LevelData.Loading && !LoadScreen.Enabled && GameSession.MenuShown(MenusBlock.IDmain)
                    && !NetGame.IsNetworkGame, 120);
                Assert.False(Maximinus.Networking.Utils.SessionOK);
                game.WaitFor("the peer told the session ended", () => peer.EndReason == NetworkSessionEndReason.HostEndedSession, 10);
            }
            finally
            {
                Guide.IsTrialMode = true;
                peer?.Dispose();
                LeaveAnySession();
            }
        }

        [Fact]
        public void FindGameJoinsAListedSessionPlaysAndTheLostHostShowsNetworkError()
        {
            game.ToMainMenu();
            Guide.IsTrialMode = false;
            Peer host = null;
            try
            {
                host = Peer.Host();
                host.Get(s =>
                {
                    s.SessionProperties[NetGame.IndexLevel] = 2;
                    s.SessionProperties[NetGame.IndexDurationIndex] = 1;
                    s.SessionProperties[NetGame.IndexState] = (int)NetGame.StateT.PreGame;
                    s.SessionProperties[NetGame.IndexSubVersion] = 52;
                    s.SessionProperties[NetGame.IndexProtocolVersion] = NetGame.LocalProtocolVersion;
                    return 0;
                });
                OpenMultiplayerMenu();
                game.Choose(MenusBlock.BUTTONmultiFindSystemLink);
                game.WaitFor("the search's list", () => GameSession.MenuShown(MenusBlock.IDchooseSession) && ScreenChoice.ChooseSession.UpToDate, 30);
                // A search that the host answered too late lists no session; Y on the list searches again, as a player would.
                if (ScreenChoice.ChooseSession.NotSelectable(0))
                    game.KeyUntil("y", "a new search", () => !ScreenChoice.ChooseSession.UpToDate);
                game.WaitFor("the session list", () => GameSession.MenuShown(MenusBlock.IDchooseSession)
                    && !ScreenChoice.ChooseSession.NotSelectable(0), 30);
                Assert.Single(Maximinus.Networking.Utils.AvailableSessions);
                AvailableNetworkSession listed = Maximinus.Networking.Utils.AvailableSessions[0];
                Assert.Equal(2, listed.SessionProperties[NetGame.IndexLevel]);

                game.KeyUntil("Return", "the lobby of the joined game", () => GameSession.MenuShown(MenusBlock.IDmultiChooseGameSettings)
                    && Player.LocalPlayer.NetPlayer.IsInSession && Remote.NetPlayer.IsInSession, 30);
                Assert.False(Maximinus.Networking.Utils.IsHost);
                Assert.Equal(2, NetGame.Level);
                game.WaitFor("the joiner's colour query at the host", () => host.Last(MessageID.CustomSettingQuery) != null, 10);

                // The host starts a game: the joiner loads the level, reports it loaded, starts and shows the host's tank.
                host.Get(s => s.SessionProperties[NetGame.IndexState] = (int)NetGame.StateT.Loading);
                game.WaitFor("the joiner's level loaded", () => host.Last(MessageID.LevelLoaded) != null, 120);
                Assert.Equal(2, Updates.CurrentLevelIndex);
                host.Send(MessageID.StartGame, w => { });
                host.Get(s => s.SessionProperties[NetGame.IndexState] = (int)NetGame.StateT.Playing);
                game.WaitFor("the joiner playing", () => Player.LocalPlayer.NetPlayer.HasReceivedGameStart && !Player.LocalPlayer.NetPlayer.IsSpectator, 30);
                Vector3 target = BesideTheLandedLocalTank();
                game.WaitFor("the host's tank at its synced position", () =>
                {
                    host.SendSync(target);
                    Vector3 shown = Movement.AllPositions[Remote.Index];
                    return Remote.NetPlayer.Enabled && Math.Abs(shown.X - target.X) < 0.5f && Math.Abs(shown.Z - target.Z) < 0.5f;
                }, 30);

                // The host is lost in the middle of the game: the tank stops; NETWORK ERROR shows as soon as the
                // menus open (Start), and its BACK returns to the intro.
                host.Dispose();
                game.WaitFor("the joiner's tank stopped", () => !Player.LocalPlayer.NetPlayer.Enabled, 30);
                game.WaitFor("the load screen gone", () => !BlockBase.Input.GameplayInputDisabled, 30);
                game.KeyUntil("Escape", "NETWORK ERROR", () => GameSession.MenuShown(MenusBlock.IDmultiError), 30);
                Assert.False(Maximinus.Networking.Utils.SessionOK);
                game.KeyUntil("Return", "the intro", () => Updates.IsIntro && !LevelData.Loading && GameSession.MenuShown(MenusBlock.IDmain) && !NetGame.IsNetworkGame, 120);
            }
            finally
            {
                Guide.IsTrialMode = true;
                host?.Dispose();
                LeaveAnySession();
            }
        }

        [Fact]
        public void LiveFindIsRefusedForAProfileWithoutOnlineRights()
        {
            game.ToMainMenu();
            Guide.IsTrialMode = false;
            try
            {
                OpenMultiplayerMenu();
                game.Choose(MenusBlock.BUTTONmultiFindLive);
                game.WaitFor("YOUR ACCOUNT IS NOT ALLOWED ONLINE", () => GameSession.MenuShown(MenusBlock.IDerrorLiveNotAllowed));
                Assert.True(Maximinus.Networking.Utils.CanCallNewRequest);
                Assert.False(Maximinus.Networking.Utils.SessionOK);
                game.KeyUntil("BackSpace", "the multiplayer menu", () => GameSession.MenuShown(MenusBlock.IDmultiplayer), 60);
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        /// <summary>The player slot of the one remote gamer.</summary>
        static Player Remote
        {
            get
            {
                foreach (Player p in Player.Instances)
                    if (!p.IsTheLocalPlayer && p.NetPlayer.IsInSession) return p;
                return Player.Instances[1];
            }
        }

        /// <summary>
        /// Where the remote tank is shown beside the local one: once the local tank has landed from its spawn drop (on the
        /// ground and unmoved for 30 updates, as a tank whose first corners touch an edge may still tilt or slide off it),
        /// 8 blocks off on both axes towards the level's middle, out of the tanks' collision radius (about 9.8),
        /// within which the game pushes the local tank away.
        /// </summary>
        Vector3 BesideTheLandedLocalTank()
        {
            Vector3 me = Vector3.Zero;
            int since = 0;
            game.WaitFor("the local tank landed", () =>
            {
                Vector3 now = Movement.AllPositions[Player.LocalPlayer.Index];
                if (now != me) { me = now; since = MaximinusGame.CurrentFrame; }
                return Player.LocalPlayer.Movement.Corners.Count(c => !c.NothingBelow) >= 2 && MaximinusGame.CurrentFrame - since >= 30;
            }, 30);
            return me + new Vector3(me.X < LevelData.Current.Size.X / 2 ? 8 : -8, 0, me.Z < LevelData.Current.Size.Z / 2 ? 8 : -8);
        }

        /// <summary>After a failure, leaves the session the way QUIT SESSION does, so that no other test meets it.</summary>
        void LeaveAnySession()
        {
            game.OnGameThread(() => { if (Maximinus.Networking.Utils.SessionOK) NetGame.RequestEndSession(true); });
        }

        void OpenMultiplayerMenu()
        {
            game.Choose(GameSession.Button("BUTTONmainDeathMatch"));
            game.WaitFor("the multiplayer menu", () => GameSession.MenuShown(MenusBlock.IDmultiplayer));
        }

        /// <summary>The cannon shots of that player slot now flying in the game's world.</summary>
        static int CannonShotsOf(int slot)
        {
            var vertices = (SpecialBlocks.Vertex[])typeof(SpecialBlocks).GetField("VertexDataArray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int count = (int)typeof(SpecialBlocks).GetField("vertexCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int n = 0;
            for (int i = 0; i < count; i++)
                if (vertices[i].UnpackType == (int)SpecialBlocks.Vertex.Type.CannonProjectile && vertices[i].UnpackCollidableProjectileShooterLocalIndex == slot) n++;
            return n;
        }

        /// <summary>
        /// A second System Link session in the test, updated on a thread of its own, that keeps the
        /// packets other gamers send it and writes the game's messages (layouts of NetSend and NetMovementSync).
        /// </summary>
        sealed class Peer : IDisposable
        {
            readonly NetworkSession session;
            readonly List<byte[]> received = new List<byte[]>();
            readonly Thread thread;
            volatile bool stop;
            public NetworkSessionEndReason? EndReason;

            Peer(NetworkSession session)
            {
                this.session = session;
                session.SessionEnded += (s, e) => EndReason = e.EndReason;
                thread = new Thread(() =>
                {
                    var reader = new PacketReader();
                    while (!stop)
                    {
                        lock (this)
                        {
                            session.Update();
                            LocalNetworkGamer me = session.LocalGamers[0];
                            while (me.IsDataAvailable)
                            {
                                int length = me.ReceiveData(reader, out NetworkGamer sender);
                                if (!sender.IsLocal) received.Add(reader.ReadBytes(length));
                            }
                        }
                        Thread.Sleep(10);
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            public static Peer JoinTheOnlySession()
            {
                AvailableNetworkSessionCollection found = NetworkSession.EndFind(NetworkSession.BeginFind(NetworkSessionType.SystemLink, 1, null, null, null));
                Assert.Single(found);
                return new Peer(NetworkSession.EndJoin(NetworkSession.BeginJoin(found[0], null, null)));
            }

            public static Peer Host()
            {
                return new Peer(NetworkSession.EndCreate(NetworkSession.BeginCreate(NetworkSessionType.SystemLink, 1, 8, null, null)));
            }

            public T Get<T>(Func<NetworkSession, T> read)
            {
                lock (this) return read(session);
            }

            /// <summary>The last packet received with that message ID, or null.</summary>
            public byte[] Last(MessageID id)
            {
                lock (this)
                    for (int i = received.Count - 1; i >= 0; i--)
                        if ((received[i][0] & 15) == (int)id) return received[i];
                return null;
            }

            public void Send(MessageID id, Action<PacketWriter> body)
            {
                var w = new PacketWriter();
                w.Write((byte)id);
                body(w);
                bool inOrder = id == MessageID.LevelLoaded || id == MessageID.Sync;
                lock (this) session.LocalGamers[0].SendData(w, inOrder ? SendDataOptions.InOrder : SendDataOptions.Reliable);
            }

            /// <summary>A still, alive tank at that position, facing -Z, with no MG shot.</summary>
            public void SendSync(Vector3 position)
            {
                Send(MessageID.Sync, w =>
                {
                    w.Write((float)Updates.Time.CurrentTime);
                    Vector3 size = new Vector3(LevelData.Current.Size.X, LevelData.Current.Size.Y, LevelData.Current.Size.Z);
                    for (int i = 0; i < 3; i++)
                        w.Write((ushort)(MathHelper.Clamp((Get(position, i) + 30) / (Get(size, i) + 60), 0, 1) * 65535));
                    foreach (byte b in new byte[] { 127, 127, 0, 127, 255, 127 }) w.Write(b); // forward (0,0,-1), up (0,1,0)
                    for (int i = 0; i < 9; i++) w.Write((short)0); // turret, cannon, velocity, sticks
                    w.Write((byte)0x80); // alive
                });
            }

            static float Get(Vector3 v, int i) { return i == 0 ? v.X : i == 1 ? v.Y : v.Z; }

            public void Dispose()
            {
                if (stop) return;
                stop = true;
                thread.Join();
                session.Dispose();
            }
        }
    }
}
