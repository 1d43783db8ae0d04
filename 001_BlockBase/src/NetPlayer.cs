/*
 * Holds the per-slot network state of a player: its link to a NetworkGamer, the gamer picture,
 * session flags and the kill and death score. Associate binds a gamer and Dissociate unbinds it;
 * both end with Reset, which clears the score and load state. RegisterKill and RegisterDeath mark
 * the score dirty, and SendScoreIfChanged turns that into one Score message. Enabled and
 * HasBetterScoreThan read the same flags to decide which slots are shown and how they rank.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Maximinus;

namespace BlockBase
{
public class NetPlayer
{
/// <summary>
/// Holds a time plus a position and direction; Set copies all three from ref arguments.
/// </summary>
public struct RemoteMGinfo
{
public float Time;
public Vector3 Pos, Dir;
public RemoteMGinfo(float time)
{
Time = time;
Pos = Vector3.Zero;
Dir = Vector3.Zero;
}
public void Set(ref float time, ref Vector3 pos, ref Vector3 dir)
{
Time = time;
Pos = pos;
Dir = dir;
}
};
/// <summary>
/// In a network game, a player counts as a spectator until the game-start message for it has been
/// received.
/// </summary>
public bool IsSpectator { get { return NetGame.IsNetworkGame && !HasReceivedGameStart; } }
public bool IsInSession = false,
HasReceivedGameStart = false,
HasLoadedLevel = false;
public Texture2D Picture = null;
public int LatestLatency = 0;
public float LatestSyncInfoTime = 0.0f;
public Rectangle SourceRect = Rectangle.Empty;
public Point LatestTimeDeviation = Point.Zero;
public NetRollingAverage ClockDelta = new NetRollingAverage(100);
public double LastTimeFiringRemoteMG = -300;
public char SubVersionAsChar = '1';
public RemoteMGinfo LastRemoteMGproj = new RemoteMGinfo(-100);
#region SCORE
/// <summary>
/// Set by RegisterKill and RegisterDeath, cleared by SendScoreIfChanged and Reset.
/// </summary>
bool Dirty;
readonly int Index;
public NetworkGamer NetGamer;
public int Kills = 0, Deaths = 0;
public NetPlayer(int index)
{
Index = index;
}
/// <summary>
/// Offline and outside free roam, slots 0 through Bot.Count are active (three bots give four
/// slots). In free roam only the local player's slot is active. Online, a slot needs a live gamer
/// in the session that has loaded the level outside the Loading state. Local gamers are then always
/// shown. A spectating local player sees no remote slots, and otherwise spectators are hidden.
/// </summary>
public bool Enabled
{
get
{
if (Updates.IsIntro)
return true;
if (!NetGame.IsNetworkGame)
{
if (!NetGame.IsFreeRoam)
return Index <= Bot.Count;
else
return Player.Instances[Index].IsTheLocalPlayer;
}
bool ret = IsInSession && NetGame.State != NetGame.StateT.Loading && NetGamer != null && !NetGamer.IsDisposed && HasLoadedLevel;
if (!ret)
return false;
if (NetGamer.IsLocal)
return true;
if (Player.LocalPlayer.NetPlayer.IsSpectator)
return false;
return !IsSpectator;
}
}
/// <summary>
/// A local gamer or the developer gamertag gets a picture right away. Other gamers keep both
/// picture flags false, so their picture stays pending.
/// </summary>
public void Associate(NetworkGamer netGamer)
{
NetGamer = netGamer;
if (NetGamer.IsLocal)
{
RemoteInfoRequested = true;
Picture = Player.LocalPlayerGamerPicture;
JustReceivedGamerPicture();
}
else
{
if (NetGamer.Gamertag == Player.developerName)
{
RemoteInfoRequested = false;
Picture = Tank.Flag.MaximinusFace;
JustReceivedGamerPicture();
}
else
{
RemoteInfoRequested = false;
RemotePictureReceived = false;
}
}
HasReceivedGameStart = false;
IsInSession = true;
ClockDelta.Reset();
LatestLatency = 0;
LatestTimeDeviation = Point.Zero;
LatestSyncInfoTime = 0.0f;
SubVersionAsChar = NetGamer.IsLocal ? '4' : '1';
Reset();
}
/// <summary>
/// Marks the cached player panels and flag as stale; the list and flag flags are changed under the
/// shared lock.
/// </summary>
void JustReceivedGamerPicture()
{
RemotePictureReceived = true;
MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
lock (NetPlayerList.RenderUpToDateLock)
{
NetPlayerList.RenderUpToDate = false;
Tank.Flag.UpToDate = false;
}
}
public bool RemoteInfoRequested = false, RemotePictureReceived = false;
/// <summary>
/// Completes the asynchronous profile request. On any exception the blank texture is used, so the
/// caches are invalidated in both cases.
/// </summary>
public void BuildPictureCB(IAsyncResult result)
{
try
{
Picture = Texture2D.FromStream(MaximinusGame.Draw2D.Device, NetGamer.EndGetProfile(result).GetGamerPicture());
}
catch (Exception e)
{
Utils.BreakDebugger(e);
Picture = MaximinusGame.Draw2D.BlankTex;
}
JustReceivedGamerPicture();
}
void Reset()
{
Kills = 0; Deaths = 0; HasLoadedLevel = false; Dirty = false; LastTimeFiringRemoteMG = -300; LastRemoteMGproj.Time = -100;
}
public static void ResetAll()
{
foreach (Player plyr in Player.Instances)
plyr.NetPlayer.Reset();
}
public static void ResetHasLoadedLevel_All()
{
foreach (Player plyr in Player.Instances)
plyr.NetPlayer.HasLoadedLevel = false;
}
public void Dissociate()
{
MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
NetGamer = null;
IsInSession = false;
Reset();
// Only a per-gamer texture is disposed; the local picture, blank texture and face are shared and
// stay in use.
if (Picture != null && !Picture.IsDisposed && Picture != Player.LocalPlayerGamerPicture && Picture != MaximinusGame.Draw2D.BlankTex && Picture != Tank.Flag.MaximinusFace)
Picture.Dispose();
}
/// <summary>
/// Online, non-spectators rank above spectators. Then more kills win, then fewer deaths, then the
/// lower gamer Id. For example, 5/2 beats 5/3. If either gamer is missing, the result is true.
/// </summary>
public bool HasBetterScoreThan(NetPlayer otherNetPlayer)
{
if (NetGame.IsNetworkGame && IsSpectator != otherNetPlayer.IsSpectator)
return otherNetPlayer.IsSpectator;
if (Kills != otherNetPlayer.Kills)
return Kills > otherNetPlayer.Kills;
if (Deaths != otherNetPlayer.Deaths)
return Deaths < otherNetPlayer.Deaths;
if (NetGamer == null || otherNetPlayer.NetGamer == null)
return true;
return NetGamer.Id < otherNetPlayer.NetGamer.Id;
}
public void RegisterKill()
{ Kills++; Dirty = true; }
public void RegisterDeath()
{ Deaths++; Dirty = true; }
/// <summary>
/// Two kills between calls still produce a single Score message.
/// </summary>
public void SendScoreIfChanged()
{
if (Dirty)
{
NetSend.Send(NetCallbacks.MessageID.Score);
Dirty = false;
}
}
#endregion
}
/// <summary>
/// A window of clock-delta samples, sized at construction; the game only creates it and empties it with Reset.
/// </summary>
public class NetRollingAverage
{
float[] samples;
/// <summary>
/// Reset zeroes the samples in place without reallocating the array.
/// </summary>
public NetRollingAverage(int windowSize) { samples = new float[windowSize]; }
public void Reset() { System.Array.Clear(samples, 0, samples.Length); }
}
}
