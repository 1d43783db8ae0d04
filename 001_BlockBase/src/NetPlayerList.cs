/*
 * Keeps network gamers bound to Player slots and draws those players into an offscreen texture.
 * UpdateList_Serial unbinds players whose gamer left, binds each new gamer to a free Player, picks
 * a packet spacing, and only then marks the list up to date. Setting UpToDate to false marks the
 * texture stale and flags GUI.Names for pre-render. PreRender redraws one row per in-session
 * player, but only once the list is up to date again. LoadContent must run before PreRender,
 * because it creates the render target and the icons.
 */
#region Using Directives

using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

using Maximinus;
using Maximinus.Networking;

#endregion

namespace BlockBase {
	public class NetPlayerList {
		public static Microsoft.Xna.Framework.Graphics.RenderTarget2D Render = null;

		private static Texture2D IconHost;
		public static Texture2D IconMic;

		public static void LoadContent() {
			IconHost = MaximinusGame.ContentManager.Load<Texture2D>("UI/IconHost");


			// The target is one background wide and eight background heights tall, so it holds
			// eight rows of height interline.
			Render = Drawing3D_V2.NewRenderTarget(MenusBlock.Background.Width, MenusBlock.Background.Height * 8, DepthFormat.None, RenderTargetUsage.DiscardContents);

			IconMic = MaximinusGame.ContentManager.Load<Texture2D>("UI/IconMic");
		}

		private static bool upToDate = true;
		private static bool renderUpToDate = true;

		public static bool RenderUpToDate { set { renderUpToDate = value; } }

		/// <summary>
		/// Only false may be assigned, and true throws. The field goes back to true only at the end
		/// of a successful UpdateList_Serial, after the bindings are rebuilt.
		/// </summary>
		public static bool UpToDate { get { return upToDate; } set {
			if (value)
				throw new NotSupportedException();
			upToDate = value;
			OnChange();
		} }

		private static void OnChange() {
			renderUpToDate = false;
			GUI.Names.ReadyToPreRender = true;
		}

		public static object RenderUpToDateLock = new object();
		public static void PreRender() {
			// Skips the draw when the texture is already current, and also while the list is
			// stale, so a half-rebuilt roster is never drawn.
			if (renderUpToDate || !UpToDate)
				return;
			try {
				lock (RenderUpToDateLock) {
					MaximinusGame.Draw2D.Device.SetRenderTarget(Render);
					MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
					MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

					// Each row is one background height tall, and h is the top of the next row.
					// With a height of 32, the third player drawn starts at y=64. SourceRect
					// records that row for the player.
					int interline = MenusBlock.Background.Height; int h = 0;
					foreach (Player player in Player.Instances) {
						if (player.NetPlayer.IsInSession) {
							player.NetPlayer.SourceRect = new Rectangle(0, h, MaximinusGame.ViewportSizePoint.X, interline);
							NetworkGamer gamer = player.NetPlayer.NetGamer;

							string name = Maximinus.Utils.SafeNetName(gamer.Gamertag);
							if (Player.LocalPlayer.IsDeveloper && ScreenChoice.ChooseDebug.ShowRemoteVersion)
								name = player.NetPlayer.SubVersionAsChar + "/" + name;

							// Draw host icon?
							if (gamer.IsHost)
								MenusBlock.SB.Draw(IconHost, new Vector2(10, h), Color.White);
							// Draw gamer picture
							try {
								if (player.NetPlayer.RemotePictureReceived)
									MenusBlock.SB.Draw(player.NetPlayer.Picture, new Rectangle(10 + interline, h, interline, interline), Color.White);
							} catch (Exception e) { Maximinus.Utils.BreakDebugger(e); }

							// Draw name
							MenusBlock.DrawStringOutlined(name.Substring(0, Math.Min(17, name.Length)), MaximinusGame.Draw2D.Font, new Vector2(2 * (10 + interline), h), player.IsTheLocalPlayer ? Color.Gold : Color.White, 1, 2, false);
							// Only in-session players advance h, so rows are packed with no gaps.
							h += interline;
						}
					}

					MenusBlock.SB.End();

					// Set only after the whole draw succeeds. An exception leaves it false, so the
					// next call tries again.
					renderUpToDate = true;
				}
			} catch (Exception e) {
				Maximinus.Utils.DebugOut(e);
				Maximinus.Utils.BreakDebugger();
			}
			#region Restore render surface
			// Runs after both success and failure, so the device always returns to the back
			// buffer.
			MaximinusGame.Draw2D.Device.SetRenderTarget(null);
			#endregion
		}

		/// <summary>
		/// A local gamer always gets LocalPlayer. A remote gamer gets the first non-local Player
		/// not in a session, and this throws when none is free.
		/// </summary>
		private static Player FindAvailablePlayer(bool isForLocalPlayer) {
			if (isForLocalPlayer)
				return Player.LocalPlayer;
			foreach (var p in Player.Instances)
				if (!p.IsTheLocalPlayer && !p.NetPlayer.IsInSession)
					return p;

			throw new NotSupportedException();
		}

		private static bool NetGamerNoLongerPresent(byte ID) {
			foreach (var g in Maximinus.Networking.Utils.AllGamers)
				if (g.Id == ID)
					return false;
			return true;
		}

		public static void UpdateList_Serial() {
			try {
				#region Unbind disconnected player
				foreach (Player player in Player.Instances) {
					if (player.NetPlayer.IsInSession) {
						// A null gamer, or an Id missing from AllGamers, counts as a disconnect.
						// The left name is empty when the gamer is null.
						if (player.NetPlayer.NetGamer == null || NetGamerNoLongerPresent(player.NetPlayer.NetGamer.Id)) { // Diconnect
							string leftName = player.NetPlayer.NetGamer != null ? Maximinus.Utils.SafeNetName(player.NetPlayer.NetGamer.Gamertag) : string.Empty;
							NetNotifications.RegisterLeft(player, leftName);
							player.NetPlayer.Dissociate();
						}
					}
				}
				#endregion

				#region Assign a player to newly connected gamer
				foreach (var g in Maximinus.Networking.Utils.AllGamers) {
					// g.Tag holds the Player bound to this gamer. A Tag whose Player was just
					// dissociated by the loop above counts as unbound and gets a new binding.
					bool gamerIsAlreadySetupAsPlayer = g.Tag != null && ((Player)g.Tag).NetPlayer.IsInSession;
					if (!gamerIsAlreadySetupAsPlayer) {
						bool isForLocalPlayer = g.IsLocal;
						Player player = FindAvailablePlayer(isForLocalPlayer);
						g.Tag = player;
						player.NetPlayer.Associate(g);
						if (!g.IsLocal) // New gamer
						{
							if (NetGame.State == NetGame.StateT.Playing || NetGame.State == NetGame.StateT.PostGame) // If we are currently in game, send score to the new gamer
								NetSend.Send(NetCallbacks.MessageID.Score);
							NetNotifications.RegisterJoined(player);
						} else { // Local gamer
							NetSend.Send(NetCallbacks.MessageID.CustomSettingQuery);
						}
					}
				}
				#endregion

				#region Compute automatic frames between packets
				// Finds the smallest spacing from 1 whose upload rate without voice fits MaxUpRate
				// for the current gamer count. If spacing 1 is too much and 2 fits, the result is
				// 2. If none fits, the loop stops at MaxFBP.
				int framesBetweenPackets = 1;
				for (; framesBetweenPackets < NetUpdate.MaxFBP; framesBetweenPackets++) {
					int upRateUsed = NetUpdate.ComputeMaxUpRateWithoutVoice(framesBetweenPackets);
					if (upRateUsed <= NetUpdate.MaxUpRate(Maximinus.Networking.Utils.AllGamers.Count))
						break;
				}
				NetGame.AutomaticFrameBetweenPackets = framesBetweenPackets;
				#endregion

				// Reached only when nothing threw. On an exception UpToDate stays false, so
				// PreRender keeps skipping.
				upToDate = true;
			} catch (Exception e) {
				Maximinus.Utils.DebugOut(e);
				Maximinus.Utils.BreakDebugger();
			}
		} // End UpdateList
	}
}
