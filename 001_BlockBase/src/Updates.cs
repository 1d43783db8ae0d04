/*
 * Runs each game frame in two halves, handles level changes, and keeps a game clock. UpdateSerial
 * advances the clock, the camera, a pending level reset, player movement, networking, vibration,
 * chunk rebuild and audio. It then sets UpdateThreadEvent, which wakes the UpdateParallel loop.
 * That loop runs firing, special blocks, particles and queued block removal while holding
 * LevelData.ReLoadLock. ChangeLevel_Serial and SynchronizeBeforeWorldChange_Serial take the same
 * lock and wait for rebuild threads before releasing the old level. Time keeps currentTime as the
 * local clock minus an offset, and the offset is nudged toward remote game time.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

using Maximinus;
using Maximinus.Threading;
using Maximinus.Networking;

using BlockData;

#endregion

namespace BlockBase {
	public class Updates {
		/// <summary>
		/// Auto-reset, so each Set releases a single wait in UpdateParallel. Several Sets made
		/// while a pass is running collapse into one extra pass.
		/// </summary>
		public static AutoResetEvent UpdateThreadEvent = new AutoResetEvent(false);
		#region class NewChunkCopyThread
		public class NewChunkCopyThread {
			public static void LoadContent(int nothing) {
				// Capacity is four times the most blocks one shot can explode.
				Updates.BlocksDetectedExplodedToRemove = new List<BlockData.Block.BlockAndColor>(BlockBase.Projectile.MaxBlocksExplodedCountPerShoot * 4);
			}

			public static void ReadAndLaunchParallelCopy(Microsoft.Xna.Framework.Content.ContentReader input, BlockData.Chunk chunk, int vertexToRead) {
			}

		}
		#endregion

		#region class Time
		/// <summary>
		/// currentTime is localClock minus startTime, floored at 0. Every adjustment moves
		/// startTime and then recomputes currentTime, instead of writing currentTime directly.
		/// </summary>
		public class Time {
			private static double startTime;
			private static double currentTime;

			private static double localClock;
			public static float LocalClock {
				get {
					return (float)localClock;
				}
			}

			public static void ResetStartTime(float estimatedLatency) {
				ComputeLocalClock();
				// Subtracting the latency starts the clock at estimatedLatency. A local clock of
				// 100 s and a latency of 0.2 give startTime 99.8 and currentTime 0.2.
				startTime = localClock - estimatedLatency;
				ComputeCurrentTime();
			}

			public static void ComputeCurrentTime() {
				ComputeLocalClock();
				currentTime = Math.Max(0, localClock - startTime);
			}

			private static void ComputeLocalClock() {
				localClock = Maximinus.MaximinusGame.gameTime.TotalGameTime.TotalSeconds;
			}

			public static double CurrentTime {
				get {
					return currentTime;
				}
			}

			public static void AdjustFor(float remoteGameTime, float latencySeconds) { // In seconds
				remoteGameTime += latencySeconds;

				// The correction is clamped to ten frames either way. At 1/60 s per frame, a
				// remote clock 1 s ahead moves this clock by only about 0.167 s per call, so it
				// converges over several calls.
				float displacement = remoteGameTime - (float)currentTime;
				displacement = MathHelper.Clamp(displacement, -10 * MaximinusGame.FrameTimeSeconds, 10 * MaximinusGame.FrameTimeSeconds);
				startTime -= displacement;
				ComputeCurrentTime();
			}

			public static void AdjustForBigDifference(float remoteGameTime, float latencySeconds) { // In seconds
				remoteGameTime += latencySeconds;

				// Same correction with no clamp, so the clock jumps straight to the remote time
				// plus latency.
				startTime -= (remoteGameTime - (float)currentTime);
				ComputeCurrentTime();
			}

			/// <summary>
			/// Floored at 0, so a time still in the future reads as 0 seconds since.
			/// </summary>
			public static float TimeSince(double otherTime) {
				return (float)Math.Max(0, CurrentTime - otherTime);
			}

		} // end class Time
		#endregion

		public static double IntroStartTime = 0;
		public const int IntroLevelIndex = 99;
		public static readonly Vector3 IntroPlayerPos = new Vector3(609, 100, 250);
		public static ManagedThread ThreadSave = null;
		public static bool DeferredExit = false;

		private static Maximinus.SplineTraj CamIntroPath;

		public static bool IsIntro {
			get {
				return CurrentLevelIndex == IntroLevelIndex;
			}
		}

		public static void LoadContent() {
			// Intro (only)
			List<Vector3> introPath = new List<Vector3>() {
					new Vector3(50, 90, 35),
					new Vector3(183, 12, 25),
					new Vector3(182, 89, 191),
					new Vector3(395, 95, 155),
					new Vector3(573, 101, 265),
					new Vector3(559, 84, 430),
					new Vector3(375, 24, 801),
					new Vector3(103, 44, 844),
					new Vector3(56, 179, 644),
					new Vector3(97, 101, 281),
			};
			// Close the loop
			introPath.Insert(0, introPath[introPath.Count - 1]);
			// After the insert, index 1 is the original first point. The path becomes last, all
			// ten, first, second, which gives the spline neighbours across the seam so the flight
			// loops without a jump.
			introPath.Add(introPath[1]);
			introPath.Add(introPath[2]);
			CamIntroPath = new Maximinus.SplineTraj(introPath);
		}

		private static bool DeferredReset = false;

		public static void UpdateIntroCamera(bool firstFrameFinished) {
			if (!Updates.IsIntro)
				return;

			// Compute update // Idle camera movement
			Vector3 camPos, camDir;
			if (MenusBlock.IsGarage) {
				// One full circle every 15 s at radius 20 around the player position. Height bobs
				// between 5 and 15 above it with a 10 s period.
				Vector2 circlePos = Maximinus.Utils.MoveInCircle(((float)(Updates.Time.CurrentTime / 15d)) % 1);
				camPos = IntroPlayerPos + Vector3.Up * (10 + 5 * (float)Math.Sin(((float)(Updates.Time.CurrentTime / 10d)) % 1 * MathHelper.TwoPi))
					+ new Vector3(circlePos.X, 0, circlePos.Y) * 20;
				camDir = Vector3.Normalize(IntroPlayerPos + Vector3.UnitY * 3 - camPos);
			} else {
				float timeSinceIntro = firstFrameFinished ? (float)(MaximinusGame.gameTime.TotalGameTime.TotalSeconds - IntroStartTime) : 0;
				// One full flight along the path every 25 s, measured from IntroStartTime. Before
				// the first frame finishes, the time is 0.
				camPos = CamIntroPath.GetByRatioSmooth(timeSinceIntro / 25 % 1);
				camDir = Vector3.Normalize(IntroPlayerPos - camPos);
			}

			// Blend between previous camera movement and idle camera movement (useful on game start (last frame to here))
			float blendFactorWithPrevious = firstFrameFinished ? 0.9f : 0;
			MaximinusGame.Instance.Camera.Change(
				Vector3.Lerp(camPos, MaximinusGame.Instance.Camera.Pos, blendFactorWithPrevious),
				Vector3.Lerp(camDir, MaximinusGame.Instance.Camera.LookDirection, blendFactorWithPrevious),
				Vector3.Up);
		}

		public static int CurrentLevelIndex = -1;
		public static void ChangeLevel_Serial(int newIndex) {
			// Requests made while a level is loading are dropped.
			if (LevelData.Loading)
				return;

			// Must run before Current is cleared, because freeing chunk resources reads
			// LevelData.Current.Chunks.
			SynchronizeBeforeWorldChange_Serial(true);
			LevelData.Current = null;
			GUI.Names.ReadyToPreRender = true;
			NetPlayer.ResetAll();

			// Collects the old level before the next one is allocated.
			System.GC.Collect();
			Updates.CurrentLevelIndex = newIndex;

			LevelData.Load_SetThreadedEvent(CurrentLevelIndex);
		}

		public static void SynchronizeBeforeWorldChange_Serial(bool disposeGraphicsResources) {
			// Flag this to avoid setData at allocate Dithered while not initialized (clear and put pixels [display crash + read&write in same tobj at same time])
			LevelEnvironment.WaterDitheredReady = false;

			// Reset specialblocks and particle blocks & stop waiting for udpates
			// Worker threads fill GPU buffers through this thread: run that work while their pass ends.
			Maximinus.Threading.MainThread.Enter(LevelData.ReLoadLock);
			// ReLoadLock is held through these resets, so the parallel update, which holds the
			// same lock for its whole pass, cannot run at the same time. The finally block
			// releases the lock even if a reset throws.
			try { // Blocks until threadedupdates are done
				SpecialBlocks.Reset_Serial();
				ParticleBlocks.Reset_Serial();
				HiderBlocks.Reset_Serial();
			} finally { System.Threading.Monitor.Exit(LevelData.ReLoadLock); }

			// Reset recently big explosion
			lock (LevelData.RecentExplosions.Data) {
				LevelData.RecentExplosions.Count = 0;
			}

			#region Wait for all chunk Rebuild to finish
			// While waiting, this thread runs the queued graphics work that rebuild threads hand
			// to it, so they can finish. The loop spins until none are working, then
			// ResettingWorld is cleared.
			ChunkRebuild.RebuildThread.ResettingWorld = true;
			while (ChunkRebuild.RebuildThread.AnyThreadWorking) {
				Maximinus.Threading.MainThread.RunQueuedGraphicsWork();
			}
			ChunkRebuild.RebuildThread.ResettingWorld = false;

			ChunkRebuild.Reset_Serial(); // Reset construction thread
			#endregion

			#region Free graphic ressources
			if (disposeGraphicsResources) {
				Chunk chunk;
				// When disposeGraphicsResources is true, LevelData.Current and every chunk slot
				// must be non-null.
				Chunk[, ,] AllChunks = LevelData.Current.Chunks;
				int x_upper_bound = AllChunks.GetUpperBound(0);
				int y_upper_bound = AllChunks.GetUpperBound(1);
				int z_upper_bound = AllChunks.GetUpperBound(2);
				for (int x = AllChunks.GetLowerBound(0); x <= x_upper_bound; x++)
					for (int y = AllChunks.GetLowerBound(1); y <= y_upper_bound; y++)
						for (int z = AllChunks.GetLowerBound(2); z <= z_upper_bound; z++) {
							chunk = AllChunks[x, y, z];
							chunk.DisposeGraphicResources();
						}
			}
			#endregion

			#region Reset reference to data of Columns
			Column.ForgetReferenceToData(); // New level => forget reference
			#endregion
		}

		// PARALLEL (same frame as upate serial)// Dont start network over here
		public static void ResetOnNewLevel_Parallel() {
			// Only sets a flag. The reset itself runs at the start of the next UpdateSerial, on
			// the serial thread.
			DeferredReset = true;
		}

		private static int ErrorCountThreadParallel = 0;

		public static void UpdateSerial(GameTime gameTime) {
			// Returning here also skips setting UpdateThreadEvent, so the parallel pass does not
			// run until the level is ready.
			if (!LevelData.ReadyForDisplay)
				return; // Data didnt loaded yet

			Updates.Time.ComputeCurrentTime();

			// Gameplay disabled => reset speed factor
			if (BlockBase.Input.GameplayInputDisabled || GUI.Menus.Enabled || Player.LocalPlayer.Movement.Dead) {
				// While gameplay is blocked, sensitivity rises by 0.05 per frame up to 1 and zoom
				// falls by 0.05 down to 0. Going from 0.5 to 1 takes ten frames.
				Player.LocalPlayer.Movement.inputSensitivityFactorFromTrigger = Math.Min(1, Player.LocalPlayer.Movement.inputSensitivityFactorFromTrigger + 0.05f);
				MaximinusGame.Instance.Camera.ZoomFactor = Math.Max(0, MaximinusGame.Instance.Camera.ZoomFactor - 0.05f);
			}

			Updates.UpdateIntroCamera(true);

			// Besides resetting game systems, this restarts the clock at zero and clears both
			// error counters.
			if (DeferredReset) {
				DeferredReset = false;
				Player.ResetAll_Serial();
				LevelEnvironment.Reset_Serial();
				BlockData.Chunk.Reset_Serial();
				BlockAudio.Reset_Serial();

				Updates.Time.ResetStartTime(0);
				ErrorCountThreadParallel = 0;
				BlockBaseGame.ExceptionCount = 0;
			}

			#region Move players
			Maximinus.MaximinusGame.Debug_TimeRuler_BeginMark(timerulerSerialMovement, Color.Blue);
			// Input is blocked in a network game outside the intro, during Loading, PreGame or
			// PostGame entered from a state other than Playing. It stays blocked unless the load
			// screen is enabled with its transition at 1. Watching bot results also blocks it.
			bool disableInput = NetGame.IsNetworkGame && !Updates.IsIntro
				&& (NetGame.State == NetGame.StateT.Loading || NetGame.State == NetGame.StateT.PostGame || NetGame.State == NetGame.StateT.PreGame)
				&& NetGame.PreviousState != NetGame.StateT.Playing
				&& (!LoadScreen.Enabled || LoadScreen.Transition < 1);
			disableInput |= MenusBlock.IsWatchingBotResults || MenusBlock.WasWatchingBotResults;

			foreach (Player player in Player.Instances)
				player.UpdateSerial(disableInput);
			Maximinus.MaximinusGame.Debug_TimeRuler_EndMark(timerulerSerialMovement);
			#endregion

			#region Send and receive network packets
			if (Maximinus.Networking.Utils.SessionOK) {
				NetReceive.ProcessPackets_Serial();

				if (!Updates.IsIntro) {
					foreach (Player player in Player.Instances)
						if (!player.IsTheLocalPlayer)
							player.Movement.UpdateRemote();
				}

				NetSend.SendSyncInfo();
			}
			#endregion

			#region Set gamepad vibration
			if (MaximinusGame.Input.PadIndexFound) {
				// The hit signal lasts two frames after a machine-gun hit, either given or taken.
				// The other signal lasts 20 frames after a kill or 0.66 s after death. That second
				// signal goes to the first motor argument, and the hit signal at half strength
				// goes to the second.
				float leftVibration = (MaximinusGame.CurrentFrame - Movement.LastFrameLocalPlayerHitAnyoneWithMG < 2 || MaximinusGame.CurrentFrame - Movement.LastFrameLocalPlayerWasHitByMG < 2) ? 1 : 0;
				float rightVibration = (MaximinusGame.CurrentFrame - Movement.LastFrameLocalPlayerKilledAnyone < 20 || Updates.Time.TimeSince(Player.LocalPlayer.Movement.DeathTime) < 0.66f) ? 1 : 0;

				Microsoft.Xna.Framework.Input.GamePad.SetVibration(MaximinusGame.Input.PlayerIndex, rightVibration, leftVibration * 0.5f);
			}
			#endregion

			// An offline game outside the intro ends once no seconds remain. That opens the bot
			// game-over menu and records the frame it started on.
			if (!NetGame.IsNetworkGame && !Updates.IsIntro && !LoadScreen.Enabled && !MenusBlock.IsWatchingBotResults
				&& NetGame.ComputeSecondsRemaining <= 0) {
				// End local game
				MenusBlock.ChangeMenu(MenusBlock.IDbotGameOver);
                MenusBlock.FirstFrameInPostBotGame = MaximinusGame.CurrentFrame;
			}

			Maximinus.MaximinusGame.Debug_TimeRuler_BeginMark(timerulerSerialChunkRebuild, Color.Green);
			ChunkRebuild.Update_Serial();
			Maximinus.MaximinusGame.Debug_TimeRuler_EndMark(timerulerSerialChunkRebuild);

			Draws.SetTankPositionsClosestToCam();

			BlockAudio.Update();

			// Random
			if (MaximinusGame.CurrentFrame % 60 == 0)
				Maximinus.Utils.RandomReset();

			// Set last, so the parallel pass starts only after this frame's serial work is done.
			Updates.UpdateThreadEvent.Set();
		}

		// Part 3.3 : threaded update ////////////////////////////////////////////////////////////////////

		private static readonly string timerulerSerialMovement = "U SERIAL MOVEMENT";
		private static readonly string timerulerSerialChunkRebuild = "U SERIAL CHUNK REBUILD";

		/// <summary>
		/// Never returns. Each Set on UpdateThreadEvent runs exactly one pass, so this is meant to
		/// run on its own thread.
		/// </summary>
		public static void UpdateParallel() {
			while (true) {
				Updates.UpdateThreadEvent.WaitOne();
				UpdateParallel_OneLoop();
			}
		}
		
		public static List<BlockData.Block.BlockAndColor> BlocksDetectedExplodedToRemove;
		public static bool WorkingOnCheckDirtyChunks = false;

		/// <summary>
		/// Exceptions are caught per pass, so the loop in UpdateParallel survives them.
		/// ThreadAbortException is swallowed without being counted.
		/// </summary>
		private static void UpdateParallel_OneLoop() {
			try {
				// Local player shoots (wanted)
				lock (LevelData.ReLoadLock) {
					// Local player fire (wanted), shoot spark etc
					foreach (Player player in Player.Instances) {
						player.gun.FireWantedInput_Parallel();
						if (player.Movement.DeadDeferredLaunchParticles) {
							player.Movement.DeadDeferredLaunchParticles = false;
							// The death burst deferred from movement code becomes 20 particle
							// emitters at the player's displayed position, and the flag is cleared
							// so it fires once.
							for (int k = 0; k < 20; k++)
								SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewParticleEmitter(player.Movement.StateDisplay.position));
						}
					}

					#region Save gametime into thread storage
					SpecialBlocks.CopyGameTimeBeforeUpdate_Parallel();
					#endregion

					#region Remote player projectiles (append vertex to SB)
					NetReceive.RemoteProjectiles.Fire_Parallel();
					#endregion

					#region Update particles blocks on top of SB
					MaximinusGame.Debug_TimeRuler_BeginMark(1, "U SB", Color.DeepPink);
					SpecialBlocks.Update_Parallel();
					MaximinusGame.Debug_TimeRuler_EndMark(1, "U SB");

					MaximinusGame.Debug_TimeRuler_BeginMark(1, "U PARTICLES", Color.LightPink);
					ParticleBlocks.Update_Parallel();
					MaximinusGame.Debug_TimeRuler_EndMark(1, "U PARTICLES");
					#endregion

					#region At the end, after specialblocks update (which can explode blocks)
					// Block removal comes after the special block update because that update can
					// add exploded blocks to the list. WorkingOnCheckDirtyChunks is true only
					// while the queued blocks are being removed.
					WorkingOnCheckDirtyChunks = true;

					MaximinusGame.Debug_TimeRuler_BeginMark(1, "REMOVE BLOCKS", Color.White);
					foreach (var bc in BlocksDetectedExplodedToRemove) {
						ChunkRebuild.RemoveBlock_Parallel(bc);
					}
					// Cleared each pass, so each block is removed once.
					BlocksDetectedExplodedToRemove.Clear();
					MaximinusGame.Debug_TimeRuler_EndMark(1, "REMOVE BLOCKS");

					WorkingOnCheckDirtyChunks = false;
					#endregion
				}
			} catch (System.Threading.ThreadAbortException) {
				// Normal
			} catch (Exception e) {
				Maximinus.Utils.BreakDebugger(e);
				ErrorCountThreadParallel++;
				// From the sixth failure on, outside the intro, this ends any network session and
				// loads the intro level. Only the deferred level reset sets the counter back to
				// zero.
				if (ErrorCountThreadParallel > 5) {
					if (!Updates.IsIntro) {
						// Restart game
						if (NetGame.IsNetworkGame)
							NetGame.RequestEndSession(true);
						LoadScreen.InitiateLoad(IntroLevelIndex);
					}
				}
			}
		}

	} // End class Updates
}
