/*
 * Renders each game frame. Before content has loaded it only clears to black and shows the splash
 * screen. Once content is loaded and no level is loading, it draws the sky, the world chunks
 * nearest-first, the tank shading, the tanks and other objects into an offscreen target. It then
 * copies that target to the screen through an FXAA pass and adds the sniper overlay. The 2D GUI,
 * an optional debug readout and the splash screen are drawn on every loaded frame. LoadContent
 * must run before Draw, since it creates the shared Effect, the render target and the FXAA setup,
 * and SetTankPositionsClosestToCam fills the tank list and shaded-chunk set that Draw later
 * consumes.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Maximinus;
using Maximinus.DebugTools;

namespace BlockBase
{
	public class Draws
	{
		/// <summary>
		/// Labels for the debug readout, appended in order as "CPU TIME n", "DIRTY CHUNKS n", "BW U
		/// x / D y", with the newlines in the labels splitting it into three lines.
		/// </summary>
		private static readonly string onScreenCount_FrameTime = "CPU TIME ";
		private static readonly string onScreenCount_DirtyChunks = "\nDIRTY CHUNKS ";
		private static readonly string onScreenCount_BWU = "\nBW U ";
		private static readonly string onScreenCount_BWD = " / D ";
		/// <summary>
		/// One builder reused every frame; it is emptied by setting Length to 0 rather than
		/// reallocated.
		/// </summary>
		private static StringBuilder OnScreenCount = new StringBuilder(100);
		public static Stopwatch chronoFrame = new Stopwatch();
		/// <summary>
		/// Only this many nearest tanks shade the world; it also sizes ChunksWithShading at 3*4 =
		/// 12 entries.
		/// </summary>
		private const int MaxShadedTanks = 3;
		/// <summary>
		/// Number of tank slots scanned; Movement.AllPositions and Player.Instances are indexed
		/// 0..7, so both must hold at least 8 entries.
		/// </summary>
		private const int TankCount = 8;
		/// <summary>
		/// Bumped once per DrawBlocks call and handed to chunk.Draw, so a chunk reached twice in
		/// the same frame is recognised and skipped.
		/// </summary>
		private static int currentFrameDraw = 0;
		private static readonly string timerulerFXAA = "FXAA";
		private static readonly string timerulerGUI = "GUI";
		private static readonly string timerulerDRAWBLOCKS = "DRAWBLOCKS";
		private static readonly float[] PreComputedColorRandomization = new float[16];
		private static readonly int GlobalVerticesThreshold = 7340032; // 7*1024*1024, or 7 Meg
		/// <summary>
		/// Integer math multiplies before dividing: 7340032*3/4 = 5505024.
		/// </summary>
		public static readonly int VertexLimitSoonReached = GlobalVerticesThreshold  * 3 / 4;
		/// <summary>
		/// Starts at -5 so that at game time 0 the last slow frame counts as 5 seconds ago;
		/// WasRunningSlowlyRecently(recent) is then true only when recent exceeds 5.
		/// </summary>
		private static double LastTimeWasRunningSlowly = -5;
		private static Stopwatch chronoDraw = new Stopwatch(); // for performance purposes

		public static BlockShader.BlockEffect Effect;

		/// <summary>
		/// RGB (0, 95, 180) scaled to 0..1; also reused as the colour of block type T13.
		/// </summary>
		public static readonly Vector3 WaterCol = new Vector3(0.0f/255.0f, 95f/255.0f, 180f/255.0f);
		/// <summary>
		/// Shown as CPU TIME in the debug readout; this class only reads it.
		/// </summary>
		public static int frameTimePrevious = 0;

		/// <summary>
		/// One tank's world position in XYZ with its camera distance in W, its slot index, and
		/// whether its bounding sphere lies wholly outside the camera frustum.
		/// </summary>
		public struct TankPositionIdDistanceToCam
		{
			public Vector4 PositionAndDistanceToCam;
			public int ID;
			public bool IsNotOnScreen;

			public TankPositionIdDistanceToCam(Vector3 pos, bool isNotOnScreen, float distance, int id)
			{
				PositionAndDistanceToCam = new Vector4(pos, distance);
				ID = id;
				IsNotOnScreen = isNotOnScreen;
			}
		}

		/// <summary>
		/// Cleared and refilled with exactly TankCount entries on each SetTankPositionsClosestToCam
		/// call.
		/// </summary>
		public static List<TankPositionIdDistanceToCam> TankPositionsClosestToCam_AsList = new List<TankPositionIdDistanceToCam>(9);

		#region LOADCONTENT
		private static Vector3[] blockColors = null;
		/// <summary>
		/// Built lazily on first access as a 16-entry table indexed by the block type cast to int.
		/// Some entries derive from earlier ones, so assignment order matters. T5grassDark is
		/// grass*0.66, about (0.225, 0.336, 0.018), and T6wood is dirt lerped 33% toward black,
		/// about (0.334, 0.173, 0).
		/// </summary>
		public static Vector3[] BlockColors
		{
			get
			{
				if (blockColors == null)
				{
					blockColors = new Vector3[16];
					blockColors[(int)BlockData.Block.Type.T0sand] = new Vector3(244f/255, 200f/255, 100f/255)*1;
					blockColors[(int)BlockData.Block.Type.T1vegetation] = Vector3.Lerp(new Vector3(87f/255, 130f/255, 7f/255), Vector3.One, 0.1f);
					blockColors[(int)BlockData.Block.Type.T2grass] = new Vector3(87f/255, 130f/255, 7f/255);
					blockColors[(int)BlockData.Block.Type.T3white] = Color.White.ToVector3();
					blockColors[(int)BlockData.Block.Type.T4dirt] = new Vector3(127f/255, 66f/255, 0f) * 1;
					blockColors[(int)BlockData.Block.Type.T5grassDark] = blockColors[(int)BlockData.Block.Type.T2grass] * 0.66f;
					blockColors[(int)BlockData.Block.Type.T6wood] = Vector3.Lerp(blockColors[(int)BlockData.Block.Type.T4dirt], Vector3.Zero, 0.33f);
					blockColors[(int)BlockData.Block.Type.T7_undef] = new Vector3(0, 95f/255, 180f/255);
					blockColors[(int)BlockData.Block.Type.T8red] = new Vector3(1f, 0f, 0f);
					blockColors[(int)BlockData.Block.Type.T9gold] = Color.Orange.ToVector3() * 1;
					blockColors[(int)BlockData.Block.Type.T10black] = Vector3.One * 0.1f;
					blockColors[(int)BlockData.Block.Type.T11stone] = Vector3.One * 0.6f;
					blockColors[(int)BlockData.Block.Type.T12_orange] = Color.Chocolate.ToVector3() * 1;
					blockColors[(int)BlockData.Block.Type.T13_undef] = WaterCol;
					blockColors[(int)BlockData.Block.Type.T14_undef] = Color.Red.ToVector3() * 0.4f;
					blockColors[(int)BlockData.Block.Type.Empty] = new Vector3(0, 95f/255, 180f/255);
				}
				return blockColors;
			}
		}

		private static Effect SkyEffect;
		private static Texture2D SniperOverlay, SniperOverlayMG;
		private static RenderTarget2D renderFirstPass;
		private static Effect fxaaEffect;
		private static GameTime GameTimeDraw;

		/// <summary>
		/// Sets up the block effect with default lighting but with specular and ambient zeroed and
		/// a fixed emissive term. It loads the sky and FXAA shaders sized to the viewport at load
		/// time. It also creates the first-pass render target and binds it as the FXAA input
		/// texture, which Draw relies on.
		/// </summary>
		public static void LoadContent()
		{
			SniperOverlay = MaximinusGame.ContentManager.Load<Texture2D>("UI/SniperOverlay");
			SniperOverlayMG = MaximinusGame.ContentManager.Load<Texture2D>("UI/SniperOverlayMG");
			
			Effect = new BlockShader.BlockEffect(MaximinusGame.Draw2D.Device);
			Effect.EnableDefaultLighting();
			Effect.VertexColorEnabled = true;
			Effect.EmissiveColor = Vector3.One * 0.66f;
			Effect.DirectionalLight0.SpecularColor = Vector3.Zero;
			Effect.DirectionalLight1.SpecularColor = Vector3.Zero;
			Effect.DirectionalLight2.SpecularColor = Vector3.Zero;
			Effect.AmbientLightColor = Vector3.Zero;
			Effect.Parameters["TankShadingRadius"].SetValue(7);
			// Sixteen ratios from 0.2 to 1 along t^1.5, with t = i/15. For i=5, t=1/3 and t^1.5 is
			// about 0.192, giving 0.2 + 0.8*0.192, about 0.354.
			float[] shadingRatios = new float[16];
			for (int i = 0; i < shadingRatios.Length; i++)
			{
				float ratio = i / (float)(shadingRatios.Length - 1);
				ratio = (float)Math.Pow(ratio, 1.5);
				shadingRatios[i] = MathHelper.Lerp(0.2f, 1, ratio);
			}
			Effect.Parameters["ShadingRatios"].SetValue(shadingRatios);
			
			fxaaEffect = MaximinusGame.ContentManager.Load<Effect>("Effects/NVIDIA/FXAA");
			SkyEffect = MaximinusGame.ContentManager.Load<Effect>("Effects/Sky");
			SkyEffect.Parameters["SCREEN_WIDTH"].SetValue(MaximinusGame.ViewportSizePoint.X);
			SkyEffect.Parameters["SCREEN_HEIGHT"].SetValue(MaximinusGame.ViewportSizePoint.Y);

			// Draw renders the 3D scene here, and the same target feeds the FXAA pass as
			// gScreenTexture.
			renderFirstPass = Drawing3D_V2.NewRenderTarget(MaximinusGame.ViewportSizePoint.X, MaximinusGame.ViewportSizePoint.Y);
			fxaaEffect.Parameters["SCREEN_WIDTH"].SetValue(renderFirstPass.Width);
			fxaaEffect.Parameters["SCREEN_HEIGHT"].SetValue(renderFirstPass.Height);
			fxaaEffect.Parameters["FXAA_SCREEN_WIDTH"].SetValue(renderFirstPass.Width);
			fxaaEffect.Parameters["FXAA_SCREEN_HEIGHT"].SetValue(renderFirstPass.Height);
			fxaaEffect.Parameters["gScreenTexture"].SetValue(renderFirstPass);
		}
		#endregion LOADCONTENT
		#region WasRunningSlowlyRecently

		/// <summary>
		/// True when the last slow frame falls within `recent` seconds of the current draw time. It
		/// also returns true before any loaded frame has stored GameTimeDraw, so callers fall back
		/// to their reduced path.
		/// </summary>
		private static bool WasRunningSlowlyRecently(double recent)
		{
			if (GameTimeDraw != null)
			{
				return GameTimeDraw.TotalGameTime.TotalSeconds - LastTimeWasRunningSlowly < recent;
			}
			return true;
		}
		#endregion WasRunningSlowlyRecently
		#region DRAW
		/// <summary>
		/// Pre-renders the menus and GUI pieces, then either shows only the splash screen while
		/// content loads, or draws the 3D pass, the 2D pass and the splash overlay. Exceptions from
		/// the early splash are sent to debug output instead of propagating.
		/// </summary>
		public static void Draw(GameTime gameTime)
		{
			// Computed before the early return so both splash calls receive the same value.
			bool loadingFinished = MaximinusGame.ContentLoadFinished && !BlockData.LevelData.Loading;
			
			MenusBlock.PreRender();
			if (GUI.GameplayItems != null)
				GUI.GameplayItems.PreRender();
			if (GUI.Names != null)
				GUI.Names.PreRender();
			if (!MaximinusGame.ContentLoadFinished)
			{// global draws here
				MaximinusGame.Draw2D.Device.Clear(Color.Black);
				try
				{
					MaximinusGame.DrawSplashScreenV2(loadingFinished, 0, gameTime);
				}
				catch (Exception crap)
				{
					Maximinus.Utils.DebugOut(crap);
					Maximinus.Utils.BreakDebugger();
				}
				return;
			}
			// Stored before SetExplosionEffectParameter, which reads it for Update_Serial and for
			// the slow-frame check.
			GameTimeDraw = gameTime;
			
			
			#region running slowly test
			if (gameTime.IsRunningSlowly)
			{
				LastTimeWasRunningSlowly = gameTime.TotalGameTime.TotalSeconds;
			}
			#endregion running slowly test
			if (!BlockData.LevelData.Loading)
			{
				// The sky is drawn first with depth disabled as the background; depth is turned
				// back on before world geometry.
				MaximinusGame.Draw2D.Device.SetRenderTarget(renderFirstPass);
				
				DrawSkyEffect();
				
				MaximinusGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;
				Effect.View = MaximinusGame.Instance.Camera.View;
				Effect.Projection = MaximinusGame.Instance.Camera.Proj;
				Effect.DiffuseColor = Vector3.One;
				
				SetExplosionEffectParameter();
				
				HiderBlocks.StartFrame();
				
				// Chunks draw opaque with clockwise culling; everything drawn afterwards uses
				// non-premultiplied alpha.
				MaximinusGame.Instance.GraphicsDevice.BlendState = BlendState.Opaque;
				MaximinusGame.Draw2D.Device.RasterizerState = RasterizerState.CullClockwise;
				DrawBlocks();
				MaximinusGame.Instance.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

				DrawTankShadingOfWorld();
				HiderBlocks.Draw(Effect);
				SpecialBlocks.Draw(Effect);
				
				AvatarTank.Draw(TankPositionsClosestToCam_AsList);
				
				Tank.DrawAll();
				
				BlockData.LevelData.Device.BlendState = BlendState.NonPremultiplied;
				ParticleBlocks.Draw(Effect);
				DrawAiming.Draw(Effect);
				LevelEnvironment.DrawEnvironment();
				
				GUI.DrawAllInstances();

				MaximinusGame.Debug_TimeRuler_BeginMark(timerulerFXAA, Color.Gold);
				// Switches back to the backbuffer and draws the whole first pass through the FXAA
				// effect in one fullscreen sprite.
				MaximinusGame.Draw2D.Device.SetRenderTarget(null);
				MaximinusGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullCounterClockwise, fxaaEffect);
				MaximinusGame.Draw2D.SpriteBatch.Draw(renderFirstPass, MaximinusGame.Viewport, Color.White);
				MaximinusGame.Draw2D.SpriteBatch.End();

				MaximinusGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
				// Uses the MG overlay when the local player's gun is an MG. The colour is scaled
				// by ZoomFactor, so a factor of 0 gives zero alpha and an invisible overlay.
				MaximinusGame.Draw2D.SpriteBatch.Draw(Player.LocalPlayer.gun.type == Gun.Type.MG ? SniperOverlayMG : SniperOverlay, Vector2.Zero, Color.White * MaximinusGame.Instance.Camera.ZoomFactor);
				MaximinusGame.Draw2D.SpriteBatch.End();

				MaximinusGame.Debug_TimeRuler_EndMark(timerulerFXAA);
			}
			
			#region 2DDrawing
			// This 2D pass runs even while a level is loading, so the GUI stays visible.
			MaximinusGame.Draw2D.SpriteBatch.Begin();
			MaximinusGame.Debug_TimeRuler_BeginMark(timerulerGUI, Color.Red);
			GUI.Draw2D();
			MaximinusGame.Debug_TimeRuler_EndMark(timerulerGUI);
			if (ScreenChoice.ChooseDebug.ShowTimeCpu)
			{
				OnScreenCount.Length = 0;
				OnScreenCount.Append(onScreenCount_FrameTime);
				OnScreenCount.AppendNumber(frameTimePrevious);
				
				OnScreenCount.Append(onScreenCount_DirtyChunks);
				OnScreenCount.AppendNumber(ChunkRebuild.DirtyChunksCount);
				
				OnScreenCount.Append(onScreenCount_BWU);
				// Bytes per second divided by 1000; 25000 B/s shows as 25.
				OnScreenCount.AppendNumber(Maximinus.Networking.Utils.BytesPerSecondSent/1000f);
				OnScreenCount.Append(onScreenCount_BWD);
				OnScreenCount.AppendNumber(Maximinus.Networking.Utils.BytesPerSecondReceived/1000f);
				
				// Placed at 35% of the viewport width and 10% of its height.
				MaximinusGame.Draw2D.DrawStringOutlined(OnScreenCount,MaximinusGame.Draw2D.FontTitle,MaximinusGame.ViewportSize*new Vector2(0.35f, 0.1f), Color.Gold, 1f, 1);
			}
			#endregion
			MaximinusGame.Draw2D.SpriteBatch.End();
			
			
			// Progress is passed only once the level is ready for display, otherwise 0.
			MaximinusGame.DrawSplashScreenV2(loadingFinished, BlockData.LevelData.ReadyForDisplay ? BlockData.LevelData.ProgressRatio : 0, gameTime);
		}
		#endregion DRAW
		#region Draw Explosions, Sky, Tanks

		/// <summary>
		/// Fills the current render target with a blank texture run through the sky shader, opaque
		/// and without depth testing.
		/// </summary>
		private static void DrawSkyEffect()
		{
			MaximinusGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate,BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, SkyEffect);
			MaximinusGame.Draw2D.SpriteBatch.Draw(MaximinusGame.Draw2D.BlankTex, MaximinusGame.Draw2D.Device.Viewport.Bounds, Color.White);
			MaximinusGame.Draw2D.SpriteBatch.End();
		}
		
		/// <summary>
		/// Ages the recent explosions, then gives the block shader the one nearest the camera.
		/// ExplosionEnabled is set to -1 when there are none, or when a slow frame occurred within
		/// the explosion list's MaxTime window.
		/// </summary>
		private static void SetExplosionEffectParameter()
		{
			BlockData.LevelData.RecentExplosions.Update_Serial(GameTimeDraw, 1);
			
			if (WasRunningSlowlyRecently(BlockData.LevelData.RecentExplosions.MaxTime))
			{
				Effect.Parameters["ExplosionEnabled"].SetValue(-1);
				return;
			}
			
			if (BlockData.LevelData.RecentExplosions.Count == 0)
			{
				Effect.Parameters["ExplosionEnabled"].SetValue(-1);
				return;
			}
			
			// The first entry seeds the minimum; the strict < keeps the earlier index on ties.
			int closestExplosionIndex = -1;
			float closestExplosionDistance = -1;
			for (int i = 0; i < BlockData.LevelData.RecentExplosions.Count; i++)
			{
				if (closestExplosionIndex < 0)
				{
					closestExplosionIndex = i;
					Vector4 cei = BlockData.LevelData.RecentExplosions.Data[i];
					closestExplosionDistance = Vector3.Distance(MaximinusGame.Instance.Camera.Pos, new Vector3(cei.X, cei.Y, cei.Z));
				}
				else
				{
					Vector4 cei = BlockData.LevelData.RecentExplosions.Data[i];
					float distance = Vector3.Distance(MaximinusGame.Instance.Camera.Pos, new Vector3(cei.X, cei.Y, cei.Z));
					if (distance < closestExplosionDistance)
					{
						closestExplosionIndex = i;
						closestExplosionDistance = distance;
					}
				}
			}
			
			Vector4 ce = BlockData.LevelData.RecentExplosions.Data[closestExplosionIndex];
			// W is clamped at 0 and divided by 15. At W=7.5, progress is 0.5 and a1 = 0.75, then
			// progress becomes sqrt(0.5), about 0.707, so b1 = (1-0.707)/0.3, about 0.98. At
			// W=1.5, progress is 0.316 after the root, so b1 = 1.
			float progress = Math.Max(0, ce.W) / 15.0f;
			float a1 = 1 - (float)Math.Pow(progress, 2);
			progress = (float)Math.Sqrt(progress);
			float b1 = progress < 0.7f ? 1 : (1 - progress) / 0.3f;
			Effect.Parameters["ExplosionData"].SetValue(ce);
			Effect.Parameters["ExplosionData2"].SetValue(new Vector3(progress, b1, a1));
			Effect.Parameters["ExplosionEnabled"].SetValue(1);
		}

		/// <summary>
		/// Uploaded as TankPositions: XYZ is the tank position, and W is overwritten by
		/// UpdateShadowTransition.
		/// </summary>
		private static Vector4[] TankPositionsClosestToCam = new Vector4[TankCount];

		/// <summary>
		/// Sorts all tank slots by camera distance, uploads their positions to the block shader,
		/// and records the chunks under the nearest shaded tanks for DrawTankShadingOfWorld. It
		/// also stores each tank's camera distance on its Movement.
		/// </summary>
		public static void SetTankPositionsClosestToCam()
		{
			TankPositionsClosestToCam_AsList.Clear();
			// One shaded tank while loading or after a recent slow frame, otherwise min(3, 8) = 3.
			int maxRecordablePositions = BlockData.LevelData.Loading || WasRunningSlowlyRecently(BlockData.LevelData.RecentExplosions.MaxTime) ? 1 : Math.Min(Draws.MaxShadedTanks, TankCount);
			
			for (int i = 0; i < TankCount; i++)
			{
				Vector3 tankPos = Movement.AllPositions[i];
				float distance = Vector3.Distance(tankPos, MaximinusGame.Instance.Camera.Pos);
				
				Player.Instances[i].Movement.DistanceToCam = distance;
				var iti = new TankPositionIdDistanceToCam(tankPos, TestTankPosIsNotOnScreen(tankPos), distance, i);
				// Insertion sort. An off-screen or disabled tank walks past every entry and lands
				// at the end. Any other tank goes before the first entry whose distance is not
				// smaller, whatever that entry's flags. For example, with an off-screen tank at 50
				// already listed, an on-screen tank at 10 goes ahead of it and one at 100 goes
				// after it.
				int index = 0;
				while (
					index < TankPositionsClosestToCam_AsList.Count
					&& ((iti.IsNotOnScreen)
				        || !Player.Instances[i].NetPlayer.Enabled
				        || distance > TankPositionsClosestToCam_AsList[index].PositionAndDistanceToCam.W
				    )
				)
				{
					index++;
				}
				TankPositionsClosestToCam_AsList.Insert(index, iti);
			}
			
			// The shaded-chunk set is rebuilt from scratch on each call.
			ChunksWithShadingCount = 0;
			for (int i = 0; i < TankPositionsClosestToCam.Length; i++)
			{
				ref var tpc = ref TankPositionsClosestToCam[i];
				tpc = TankPositionsClosestToCam_AsList[i].PositionAndDistanceToCam;

				var player = Player.Instances[TankPositionsClosestToCam_AsList[i].ID];
				// The flag tells the player whether its slot is within the shaded count; the call
				// writes the W component of the uploaded vector.
				player.UpdateShadowTransition(i < maxRecordablePositions, out TankPositionsClosestToCam[i].W);
				// Only the first three slots, and only enabled players, contribute chunks to the
				// shading pass.
				if (i < Draws.MaxShadedTanks && player.NetPlayer.Enabled)
				{
					var playerOrientation = player.Movement.StateDisplay.Orientation(Tank.IndexBase);
					for (int corner = 0; corner < 4; ++corner)
					{
						// Samples four points a third of a chunk width along the tank's left,
						// right, forward and backward axes and converts each to chunk coordinates.
						Vector3 pos = player.Movement.StateDisplay.position + CornerApproximatePos(ref playerOrientation, ref corner) * BlockData.Block.ChunkSize.X/3f;
						var posBlock = (BlockData.Point3D.ConvertFromFloat(pos)/BlockData.Block.ChunkSize);
						
						if (posBlock.X >= 0 && posBlock.X < BlockData.LevelData.Current.SizeOfChunkArray.X && posBlock.Y >= 0 && posBlock.Y < BlockData.LevelData.Current.SizeOfChunkArray.Y && posBlock.Z >= 0 && posBlock.Z < BlockData.LevelData.Current.SizeOfChunkArray.Z)
						{
							bool alreadyWritten = false;
							// Linear duplicate check, so two corners in the same chunk record it
							// once; the capacity test keeps the count within the array.
							for (int al = 0; !alreadyWritten && al < ChunksWithShadingCount; ++al) alreadyWritten = ChunksWithShading[al] == posBlock;
							if (!alreadyWritten && ChunksWithShadingCount < ChunksWithShading.Length)
								ChunksWithShading[ChunksWithShadingCount++] = posBlock;
						}
					}
				}
			}
			Effect.Parameters["TankPositions"].SetValue(TankPositionsClosestToCam);
			Effect.Parameters["TankShadingCount"].SetValue(maxRecordablePositions);
		}

		/// <summary>
		/// Maps corner index 0..3 to the orientation's left, right, forward and backward vectors;
		/// any other index throws.
		/// </summary>
		private static Vector3 CornerApproximatePos(ref Matrix orientation, ref int cornerIndex)
		{
			// Hardcoded since I'm too lazy to calculate and just want something that "looks decent" (tm)
			switch (cornerIndex)
			{
				case 0: return orientation.Left;
				case 1: return orientation.Right;
				case 2: return orientation.Forward;
				case 3: return orientation.Backward;
				default: throw new NotSupportedException();
			}
		}
		
		/// <summary>
		/// Sized for four corners per shaded tank, 12 in all; ChunksWithShadingCount gives how many
		/// are valid this frame.
		/// </summary>
		private static BlockData.Point3D[] ChunksWithShading = new BlockData.Point3D[MaxShadedTanks*4];
		private static int ChunksWithShadingCount;
		
		/// <summary>
		/// Switches the block effect to the TankWorldShading technique and redraws the recorded
		/// chunks' buffers with that pass. Chunks that are not ready or are empty are skipped, and
		/// each buffer object is locked while it draws.
		/// </summary>
		private static void DrawTankShadingOfWorld()
		{
			if (!BlockData.LevelData.ReadyForDisplay) return;
			Effect.CurrentTechnique = Effect.Techniques["TankWorldShading"];
			Effect.CurrentTechnique.Passes[0].Apply();
			for (int i = 0; i < ChunksWithShadingCount; i++)
			{
				var chunkPos = ChunksWithShading[i];
				var chunk = BlockData.LevelData.Current.Chunks[chunkPos.X, chunkPos.Y, chunkPos.Z];
				if (chunk.Ready)
				{
					if (!chunk.Empty)
					{
						var chunkVBI = chunk.VBIs;
						lock (chunkVBI) chunk.VBIs.Draw(false);
					}
				}
			}
		}

		#endregion Draw Explosions, Sky, Tanks
		#region Draw Blocks
		/// <summary>
		/// The frame counter is incremented even when the level isn't ready, so every call gets a
		/// new number. The chunk drawing is timed with chronoDraw and a time-ruler mark.
		/// </summary>
		private static void DrawBlocks()
		{
			currentFrameDraw++;

			if (!BlockData.LevelData.ReadyForDisplay || !BlockData.VertexBufferIndexed.ReadyForDisplay)
				return;
			chronoDraw.Reset();
			chronoDraw.Start();
			
			MaximinusGame.Debug_TimeRuler_BeginMark(timerulerDRAWBLOCKS, Color.Red);
			
			BlockData.Chunk.StartDraw(Effect);
			DrawAllChunks(MaximinusGame.Instance.Camera.Frustum, MaximinusGame.Instance.Camera.Pos, MaximinusGame.Instance.Camera.LookDirection);
			MaximinusGame.Debug_TimeRuler_EndMark(timerulerDRAWBLOCKS);

			chronoDraw.Stop();

		}
		#endregion Draw BLOCKS


		/// <summary>
		/// Reused for each test. The radius is twice BoundFront, and only a sphere wholly outside
		/// the frustum (Disjoint) counts as off screen; partial overlap counts as on screen.
		/// </summary>
		static BoundingSphere tankSphere;
		private static bool TestTankPosIsNotOnScreen(Vector3 tankPos)
		{
			tankSphere.Center = tankPos;
			tankSphere.Radius = Tank.BoundFront*2; // pick the largest radius of the tank (taking rotations into mind)
			MaximinusGame.Instance.Camera.Frustum.Contains(ref tankSphere, out ContainmentType contain);
			return contain == ContainmentType.Disjoint;
		}

		#region CHUNK DRAWING

		/// <summary>
		/// Returns the global 7340032-vertex limit; DrawThisChunkIfPossible checks against it only
		/// when it is positive.
		/// </summary>
		private static int WorldVerticesThreshold
		{
			get
			{
				return GlobalVerticesThreshold;
			}
		}

		/// <summary>
		/// Rejects coordinates outside the chunk array first, so callers may pass out-of-range
		/// neighbours such as camID.Z - dist below 0. It then skips chunks that are not ready,
		/// empty, outside the frustum, or already drawn this frame. Once on-screen vertices pass
		/// the threshold, chunk.Draw is told to stop.
		/// </summary>
		private static void DrawThisChunkIfPossible(int x, int y, int z, BoundingFrustum camFrustum)
		{
			if (x < 0 || y < 0 || z < 0 || x >= BlockData.LevelData.Current.SizeOfChunkArray.X || y >= BlockData.LevelData.Current.SizeOfChunkArray.Y || z >= BlockData.LevelData.Current.SizeOfChunkArray.Z)
				return;
			var chunk = BlockData.LevelData.Current.Chunks[x, y, z];

			if (BlockData.LevelData.Loading && chunk == null) return;

			// draw only if this is loaded xnb/buffer created for chunk, and chunks is not empty.. (empty = all blocks air).
			if (!chunk.Ready || chunk.Empty)
				return;
			if (!chunk.CullingCheckIsInside(camFrustum))
				return;

			// A chunk counts as drawn this frame when the later of its two last-drawn frame
			// numbers equals currentFrameDraw.
			if (currentFrameDraw == Math.Max(chunk.LastDrawnOnFrameNoOverflow, chunk.LastDrawnOnFrameOverflow))
				return; // If this chunk is already displayed, I'm not displaying it again

			float threshold = WorldVerticesThreshold;
			bool shouldStopBasedOnVertex = threshold > 0 && BlockData.Chunk.onScreenVertex > threshold;

			
			chunk.Draw(false, currentFrameDraw, shouldStopBasedOnVertex, -1);
		}
		
		/// <summary>
		/// Draws the camera's chunk first, then successive cubic shells around it, so nearer chunks
		/// are drawn before farther ones. Layers at y = camY ± dist are drawn as full x-z squares.
		/// Other layers draw only the x-edge columns fully and the two z ends for inner x. At dist
		/// 1 this gives 9 + 9 + 6 + 2 = 26 chunks, the 3x3x3 cube minus its centre.
		/// </summary>
		private static void DrawAllChunks(BoundingFrustum camFrustum, Vector3 camPos, Vector3 camLookDir)
		{
			if (BlockData.LevelData.Loading)
				return;
			// Each camera axis is clamped into 0..Size-1 before ChunkID, so a camera outside the
			// level starts from the nearest edge chunk.
			var camChunkPos = BlockData.Point3D.FromVector3(camPos);
			camChunkPos = new BlockData.Point3D(Math.Max(0, Math.Min(BlockData.LevelData.Current.Size.X - 1, camChunkPos.X)),
			                                    Math.Max(0, Math.Min(BlockData.LevelData.Current.Size.Y - 1, camChunkPos.Y)),
			                                    Math.Max(0, Math.Min(BlockData.LevelData.Current.Size.Z - 1, camChunkPos.Z)));
			var camID = BlockData.Chunk.ChunkID(camChunkPos);

			DrawThisChunkIfPossible(camID.X, camID.Y, camID.Z, camFrustum);
			for (int dist = 1; NotTooLateToStillDrawBlocks && dist < BlockData.LevelData.Current.LongestDimensionInChunkArray; dist++)
			{
				for (int y = Math.Max(0, camID.Y - dist); NotTooLateToStillDrawBlocks && y <= Math.Min(BlockData.LevelData.Current.SizeOfChunkArray.Y - 1, camID.Y + dist); y++)
				{
					if (y == camID.Y - dist || y == camID.Y + dist)
					{
						for (int x = Math.Max(0, camID.X - dist); NotTooLateToStillDrawBlocks && x <= Math.Min(BlockData.LevelData.Current.SizeOfChunkArray.X - 1, camID.X + dist); x++)
							for (int z = Math.Max(0, camID.Z - dist); NotTooLateToStillDrawBlocks && z <= Math.Min(BlockData.LevelData.Current.SizeOfChunkArray.Z - 1, camID.Z + dist); z++)
								DrawThisChunkIfPossible(x, y, z, camFrustum);
					}
					else
					{
						for (int x = Math.Max(0, camID.X - dist); NotTooLateToStillDrawBlocks && x <= Math.Min(BlockData.LevelData.Current.SizeOfChunkArray.X - 1, camID.X + dist); x++)
						{
							if (x == camID.X - dist || x == camID.X + dist)
							{
								for (int z = Math.Max(0, camID.Z - dist); NotTooLateToStillDrawBlocks && z <= Math.Min(BlockData.LevelData.Current.SizeOfChunkArray.Z - 1, camID.Z + dist); z++)
									DrawThisChunkIfPossible(x, y, z, camFrustum);
							}
							else
							{
								DrawThisChunkIfPossible(x, y, camID.Z - dist, camFrustum);
								DrawThisChunkIfPossible(x, y, camID.Z + dist, camFrustum);
							}
						}
					}
				}
			}
		}

		private static bool NotTooLateToStillDrawBlocks
		{
			get { return true; }
		}
		#endregion CHUNK DRAWING
	}
}
