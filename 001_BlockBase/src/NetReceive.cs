/*
 * Reads every queued network packet once per call and dispatches it by message type to game state,
 * clocks, scores and projectiles. The first byte of each packet holds the message ID. LevelLoaded
 * and Sync packets then carry the sender's game time, which is read before any filtering.
 * DontReactOnReceivePacket drops packets that do not apply to this instance. For Sync packets,
 * remote movement is replaced by the received state and predicted forward by the estimated
 * latency, and the local clock is nudged toward the host's. Projectile packets are queued in
 * RemoteProjectiles under a lock and turned into simulated projectiles later by Fire_Parallel.
 */
using System;
using System.Diagnostics;
using Maximinus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using static BlockBase.Updates;

namespace BlockBase
{
	public class NetReceive
	{
		/// <summary>
		/// A single reader is shared by all reads in this class, including
		/// RemoteProjectiles.ReceiveNotMG, which continues reading the current packet from it.
		/// </summary>
		private static PacketReader packetReader = new PacketReader();
		/// <summary>
		/// Reset at the start of each ProcessPackets_Serial call and run only around
		/// ApplyPrediction, so it sums prediction cost over all Sync packets of one call.
		/// </summary>
		private static Stopwatch predictionWatch = new Stopwatch();

		public static int PredictionTimeMS = 0;

        /// <summary>
        /// Returns true when a packet should be skipped. For example, a Sync from the local player,
        /// or any Sync while NetGame.State is not Playing, is skipped. LevelLoaded and StartGame
        /// are always processed.
        /// </summary>
        public static bool DontReactOnReceivePacket(NetCallbacks.MessageID messageType,
                                                    Player senderLocalInstance)
        {
            switch (messageType)
            {
                case NetCallbacks.MessageID.LevelLoaded:
                case NetCallbacks.MessageID.StartGame:
                    return false;

                case NetCallbacks.MessageID.CustomSettingQuery:
                case NetCallbacks.MessageID.CustomSettingAnswer:
                case NetCallbacks.MessageID.Score:
                    return senderLocalInstance.IsTheLocalPlayer;

                case NetCallbacks.MessageID.ProjectileCannon:
                case NetCallbacks.MessageID.ProjectileBuilder:
                    // A spectator ignores all remote projectiles, and nobody re-creates
                    // projectiles their own instance sent.
                    return (Player.LocalPlayer.NetPlayer.IsSpectator || senderLocalInstance.IsTheLocalPlayer);

                case NetCallbacks.MessageID.ACKdeath:
                    // ACKdeath is processed even when it comes from the local player, so local
                    // deaths and kills reach the notifications and the scores.
                    return Player.LocalPlayer.NetPlayer.IsSpectator;

                case NetCallbacks.MessageID.Sync:
                    return (   senderLocalInstance.IsTheLocalPlayer
                            || NetGame.State != NetGame.StateT.Playing);
            }

            Utils.BreakDebugger(); //break on unknown message type
            return true;
        }

        private static MovementState stateBeforeReading;

        public static void ProcessPackets_Serial()
        {
            predictionWatch.Stop();
            predictionWatch.Reset();

            // Drains the whole incoming queue in one call, so every pending packet is handled in
            // the same frame.
            while (Maximinus.Networking.Utils.LocalNetworkGamer.IsDataAvailable)
            {
                NetworkGamer sender;
                Maximinus.Networking.Utils.LocalNetworkGamer.ReceiveData(packetReader, out sender);
                Player senderLocalInstance = null;
                try
                {
                    // If the tag is not a Player, the cast throws and the packet is skipped. A
                    // null tag is skipped just below.
                    senderLocalInstance = (Player)sender.Tag;
                }
                catch (Exception e)
                {
                    Utils.BreakDebugger(e);
                    continue;
                }
                if (senderLocalInstance == null)
                    continue;

                bool firingMG0;
                bool firingMG1;
                bool firingMG2;

                // The first byte carries the message ID plus three MG firing flags that
                // NetMovementSync.Read needs later for Sync packets.
                NetCallbacks.MessageID messageType = NetMovementSync.UnpackMessageID(packetReader.ReadByte(),
                                                                out firingMG0, out firingMG1, out firingMG2);

                float readTime = 0;
                float latency = 0;
                // The time float must be read right after the ID byte, before any type-specific
                // fields. The latency statistics are updated even for packets that are later
                // filtered out.
                if (NetReceive.PacketTypeHasSyncInfoAndIsInOrderNotReliable(messageType))
                {
                    readTime = packetReader.ReadSingle();
                    latency = LatencyBase(senderLocalInstance.NetPlayer);

                    // Latency is stored in whole milliseconds and only for remote senders, e.g.
                    // 0.09 s becomes 90.
                    if (!sender.IsLocal)
                        senderLocalInstance.NetPlayer.LatestLatency = (int)(1000*latency);

                    if (ScreenChoice.ChooseDebug.ShowClockDiff)
                        senderLocalInstance.NetPlayer.LatestTimeDeviation.X = (int)(1000*(Time.CurrentTime - readTime));
                }
                
                if (NetReceive.DontReactOnReceivePacket(messageType, senderLocalInstance))
                    continue;

                switch (messageType)
                {
                    case NetCallbacks.MessageID.LevelLoaded:
                        if (senderLocalInstance.NetPlayer.HasLoadedLevel)
                            break;
                        senderLocalInstance.NetPlayer.HasLoadedLevel = true;
                        break;

                    case NetCallbacks.MessageID.StartGame:
                        // The host restarts its clock at zero offset, while a client starts ahead
                        // by its one-way latency to the sender, e.g. a 100 ms round trip and no
                        // simulated latency give 0.05 s.
                        Time.ResetStartTime(Player.LocalPlayer.NetPlayer.NetGamer.IsHost ? 0 : LatencyBase(senderLocalInstance.NetPlayer));
                        Player.LocalPlayer.Reset_Serial();
                        Player.LocalPlayer.NetPlayer.HasReceivedGameStart = true;
                        break;

                    case NetCallbacks.MessageID.CustomSettingQuery:
                    case NetCallbacks.MessageID.CustomSettingAnswer:
                        // The byte following the ID is the color setting. A query is answered with
                        // this instance's own CustomSettingAnswer, and an answer is not replied
                        // to, which stops an endless exchange.
                        Tank.SetCustomColorAndSendNewColors(senderLocalInstance.Index, packetReader.ReadByte());
                        if (messageType == NetCallbacks.MessageID.CustomSettingQuery)
                            NetSend.Send(NetCallbacks.MessageID.CustomSettingAnswer, sender);

                        // The trailing sub-version byte is optional in effect: if reading it
                        // throws, the exception is ignored and the color change already applied
                        // stands.
                        try
                        {
                            senderLocalInstance.NetPlayer.SubVersionAsChar = (char) packetReader.ReadByte();
                            NetPlayerList.RenderUpToDate = false;
                            MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
                        } catch (Exception) { }
                        break;

                    case NetCallbacks.MessageID.Score:
                        // Kills and deaths arrive as two unsigned 16-bit values and replace the
                        // stored counts rather than adding to them.
                        senderLocalInstance.NetPlayer.Kills = packetReader.ReadUInt16();
                        senderLocalInstance.NetPlayer.Deaths = packetReader.ReadUInt16();
                        break;

                    case NetCallbacks.MessageID.ProjectileCannon:
                    case NetCallbacks.MessageID.ProjectileBuilder:
                        RemoteProjectiles.ReceiveNotMG(messageType, senderLocalInstance);
                        break;

                    case NetCallbacks.MessageID.ACKdeath:
                        float killedBallShotTime = packetReader.ReadSingle();
                        bool killDetectedHere = false;
                        // The remote kill is applied only if this instance has not already marked
                        // the sender dead, and killDetectedHere records that it happened in this
                        // packet.
                        if (!sender.IsLocal && !senderLocalInstance.Movement.Dead)
                        {
                            senderLocalInstance.Movement.KilledDetectedRemotely(killedBallShotTime);
                            killDetectedHere = true;
                        }

                        byte killerGamerId = packetReader.ReadByte();
                        // If no enabled player has the killer's gamer id, the dead player is used
                        // as the killer, which NetNotifications draws as a suicide.
                        Player killer = senderLocalInstance;
                        foreach (Player instance in Player.Instances)
                            if (instance.NetPlayer.Enabled && instance.NetPlayer.NetGamer.Id == killerGamerId)
                            {
                                killer = instance; break;
                            }
                            

                        NetNotifications.RegisterDeath(senderLocalInstance, killer);

                        // A packet about the local player's own death counts a death only. A
                        // remote death caused by the local player counts a kill and plays the
                        // sound.
                        if (senderLocalInstance.IsTheLocalPlayer)
                            Player.LocalPlayer.NetPlayer.RegisterDeath();
                        else if (killer.IsTheLocalPlayer)
                        {
                            Player.LocalPlayer.NetPlayer.RegisterKill();
                            BlockAudio.PlaySFX(BlockAudio.SFXid.Kaching, Player.LocalPlayer);
                            if (killDetectedHere)
                                Movement.LastFrameLocalPlayerKilledAnyone = Maximinus.MaximinusGame.CurrentFrame;
                            
                        }
                        break;

                    case NetCallbacks.MessageID.Sync:
                        // A Sync also implies the sender has started and loaded, which covers a
                        // missed LevelLoaded or StartGame packet.
                        if (!senderLocalInstance.NetPlayer.HasReceivedGameStart)
                            senderLocalInstance.NetPlayer.HasReceivedGameStart = true;
                        if (  !senderLocalInstance.NetPlayer.HasLoadedLevel)
                             senderLocalInstance.NetPlayer.HasLoadedLevel= true;

                        if (Player.LocalPlayer.NetPlayer.IsSpectator)
                        {
                            if (SyncGameTime(senderLocalInstance.NetPlayer))
                            {
                                // A spectator follows only the host's clock. For example, local
                                // 20.0 against received 18.5 differs by 1.5 (> 1), which triggers
                                // the big-difference adjustment.
                                if (Math.Abs(Time.CurrentTime - readTime) > 1)
                                    Time.AdjustForBigDifference(readTime, latency);
                                else
                                    Time.AdjustFor(readTime, latency);
                            }
                        }
                        else
                        {
                            //current memory read state is last simulated state
                            //capture current simulation state as memory display state
                            senderLocalInstance.Movement.StatePrevious = senderLocalInstance.Movement.StateDisplay;

                            //get current state from received message
                            stateBeforeReading = senderLocalInstance.Movement.StateSimulation;
                            // NetMovementSync.Read also consumes the rest of the packet, so it
                            // must run even when the result is discarded below.
                            senderLocalInstance.Movement.currentSmoothing = 1;
                            NetMovementSync.Read(packetReader, ref senderLocalInstance.Movement.StateSimulation,
                                firingMG0, firingMG1, firingMG2, senderLocalInstance, readTime);

                            //simulate forward from that state in Update,
                            //  letting simulated state lag by (latency)
                            if (!senderLocalInstance.Movement.Dead)
                            {
                                predictionWatch.Start();
                                senderLocalInstance.Movement.ApplyPrediction(latency);
                                predictionWatch.Stop();
                            }
                            else
                                senderLocalInstance.Movement.StateSimulation = stateBeforeReading;

                            // A playing client adjusts to the host only early in a game (under 10
                            // s) or when close. For example, local 30.0 against 29.6 + 0.05
                            // differs by 0.35 and adjusts, while 30.0 against 29.0 + 0.05 differs
                            // by 0.95 and does not.
                            if (SyncGameTime(senderLocalInstance.NetPlayer))
                                if (Time.CurrentTime < 10 || Math.Abs(Time.CurrentTime - (readTime + latency)) < 0.5)
                                    Time.AdjustFor(readTime, latency);
                        }

                        break;
                }
            }

            // Total milliseconds spent in ApplyPrediction during this call.
            PredictionTimeMS = (int)predictionWatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// One-way delay estimate in seconds: simulated latency plus half the round-trip time, e.g.
        /// 0.05 + 0.08 / 2 = 0.09. A gamer without a NetGamer gives 0.
        /// </summary>
        private static float LatencyBase(NetPlayer sender)
        {
            if (sender.NetGamer == null)
                return 0;
            /* Taking the remote simulated latency into account makes the clock synchroization perfect in local multiplayer.
             * However, we do not want to allow cheaters to misuse this knowledge, so it needs to be deactivated for real multiplayer. */
            return (float)(Maximinus.Networking.Utils.SimulatedLatencySeconds + sender.NetGamer.RoundtripTime.TotalSeconds / 2);
        }        

        /// <summary>
        /// True for the two packet types whose ID byte is followed by a sender time float;
        /// ProcessPackets_Serial relies on this to know the packet layout.
        /// </summary>
        public static bool PacketTypeHasSyncInfoAndIsInOrderNotReliable(NetCallbacks.MessageID packetType)
        {
            switch (packetType)
            {
                case NetCallbacks.MessageID.LevelLoaded:
                case NetCallbacks.MessageID.Sync:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sync times to the host (that is, the one with the oldest Id), so that play conditions are exactly equal across all game instances.
        /// </summary>
        private static bool SyncGameTime(NetPlayer sender)
        {
            return sender.NetGamer != null && sender.NetGamer.IsHost;
        }

		/// <summary>
		/// Buffers remote projectile launches as they are received and simulates them later in
		/// Fire_Parallel. Both the add and the drain-and-clear lock ToSync, so they never
		/// interleave.
		/// </summary>
		public class RemoteProjectiles
		{
			private struct ProjectileToSync
			{
				public SpecialBlocks.Vertex.Type Type;
				public Player SenderLocalInstance;
				public Vector3 InitPos;
				public Vector3 InitDirection;
				public float StartTime;

				public ProjectileToSync(SpecialBlocks.Vertex.Type type, Player senderLocalInstance, Vector3 initPos, Vector3 initDirection, float startTime)
				{
					this.Type = type;
					this.SenderLocalInstance = senderLocalInstance;
					this.InitPos = initPos;
					this.InitDirection = initDirection;
					this.StartTime = startTime;
				}
			}

			private static System.Collections.Generic.List<ProjectileToSync> ToSync =
				new System.Collections.Generic.List<ProjectileToSync>(16);

			/// <summary>
			/// Only cannon and builder IDs map here; any other message ID throws
			/// NotSupportedException.
			/// </summary>
			private static SpecialBlocks.Vertex.Type ProjType(NetCallbacks.MessageID messageType)
			{
				switch (messageType)
				{
					case NetCallbacks.MessageID.ProjectileCannon:
						return SpecialBlocks.Vertex.Type.CannonProjectile;
					case NetCallbacks.MessageID.ProjectileBuilder:
						return SpecialBlocks.Vertex.Type.BuilderProjectile;
					default:
						throw new NotSupportedException();
				}
			}

			/// <summary>
			/// C# evaluates arguments left to right, so the packet is read in order: exit position,
			/// direction, then sender game time. These are never machine-gun shots, so zero frames
			/// in the past is passed.
			/// </summary>
			public static void ReceiveNotMG(NetCallbacks.MessageID messageType, Player senderLocalInstance)
			{
				ReceiveAnyProj(ProjType(messageType), senderLocalInstance,
								packetReader.ReadVector3(), packetReader.ReadVector3(), packetReader.ReadSingle(), 0);
			}

			public static void ReceiveAnyProj(SpecialBlocks.Vertex.Type projType, Player senderLocalInstance,
											  Vector3 cannonExitPos, Vector3 orientationGunDir, float remoteGameTime, int MGframesInPast)
			{
				if (projType == SpecialBlocks.Vertex.Type.MachineGunProjectile)
					senderLocalInstance.NetPlayer.LastTimeFiringRemoteMG = Time.CurrentTime;

				// A remote time more than 0.4 s from the local clock is replaced by an estimate.
				// For example, local 50.0, latency 80 ms, 1/60 s frames and 2 frames in the past
				// give 50.0 - 0.08 - 0.0333 ≈ 49.887.
				if (Math.Abs(remoteGameTime - Time.CurrentTime) > 0.4f)
				{
					remoteGameTime = (float)Time.CurrentTime
									- senderLocalInstance.NetPlayer.LatestLatency / 1000f;
					remoteGameTime -= Maximinus.MaximinusGame.FrameTimeSeconds * MGframesInPast;
				}

				// Only a machine-gun shot newer than the stored one replaces LastRemoteMGproj, so
				// out-of-order packets cannot move it backwards.
				if (projType == SpecialBlocks.Vertex.Type.MachineGunProjectile
					&& remoteGameTime > senderLocalInstance.NetPlayer.LastRemoteMGproj.Time)
					senderLocalInstance.NetPlayer.LastRemoteMGproj.Set(ref remoteGameTime, ref cannonExitPos, ref orientationGunDir);

				lock (ToSync)
					ToSync.Add(new ProjectileToSync(projType, senderLocalInstance, cannonExitPos, orientationGunDir, remoteGameTime));
			}

			/// <summary>
			/// Creates each queued projectile and advances collidable ones from their launch time
			/// to the current unpaused game time, so late packets start where the shot would be
			/// now. The queue is emptied afterwards.
			/// </summary>
			public static void Fire_Parallel()
			{
				lock (ToSync)
				{
					foreach (ProjectileToSync proj in ToSync)
					{
						bool timeLimitReached;
						SpecialBlocks.Vertex vertex = new SpecialBlocks.Vertex ();
                        float elapsedTime, timeCheckedUpTo;

						switch (proj.Type)
						{
							case SpecialBlocks.Vertex.Type.MachineGunProjectile:
								vertex = SpecialBlocks.Vertex.NewMachineGunProjectile
										(proj.InitPos, Player.OrientationFromDirNotUp(proj.InitDirection), proj.StartTime, proj.SenderLocalInstance.Index);
								break;
							case SpecialBlocks.Vertex.Type.CannonProjectile:
								vertex = SpecialBlocks.Vertex.NewCannonProjectile
										(proj.InitPos, proj.InitDirection, proj.StartTime, proj.SenderLocalInstance.Index);
                                proj.SenderLocalInstance.gun.GenerateCannonShootParticles();
								break;
							case SpecialBlocks.Vertex.Type.BuilderProjectile:
								// Builder shots are handed to Gun.FireBuilderInput_Parallel with a
								// matched block color instead of building a vertex here.
								Gun.FireBuilderInput_Parallel
										(proj.InitPos, proj.InitDirection, proj.StartTime, FindNearestColor(proj.InitPos, proj.InitDirection));
								break;
						}

						if (Projectile.IsCollidable(proj.Type))
						{
							timeLimitReached = false;
							elapsedTime = proj.StartTime;
							// The simulation steps in frame-sized slices, with the last slice
							// clamped to game time. For example, start 10.00, frames 0.02 and game
							// time 10.05 give the slices 10.00-10.02, 10.02-10.04 and 10.04-10.05,
							// and the loop stops at 10.08.
							for (timeCheckedUpTo = elapsedTime + Maximinus.MaximinusGame.FrameTimeSeconds; (!timeLimitReached) && timeCheckedUpTo < (float)SpecialBlocks.GameTimeUnpaused + Maximinus.MaximinusGame.FrameTimeSeconds; timeCheckedUpTo += Maximinus.MaximinusGame.FrameTimeSeconds)
							{
								Projectile.UpdateCollidableProjectile_Parallel(proj.Type, ref vertex,
									elapsedTime, Math.Min(timeCheckedUpTo, (float)SpecialBlocks.GameTimeUnpaused), out timeLimitReached);
								elapsedTime = timeCheckedUpTo;
							}

							// A projectile that already reached its time limit during catch-up is
							// never added.
							if (!timeLimitReached)
								SpecialBlocks.Add_Parallel(vertex);
						}
					}
					ToSync.Clear();
				}
			}

			/// <summary>
			/// Tries to match the color of the last half-way behind block in the range start..end. Returns black if none found.
			/// </summary>
			private static BlockData.Block.Type FindNearestColor(Vector3 builderProjStartPos, Vector3 builderProjEndPos)
			{
				// A zero sign keeps that axis fixed, so the check on that axis looks at the end
				// cell itself.
				int signX = Math.Sign(builderProjEndPos.X - builderProjStartPos.X);
				int signY = Math.Sign(builderProjEndPos.Y - builderProjStartPos.Y);
				int signZ = Math.Sign(builderProjEndPos.Z - builderProjStartPos.Z);

				BlockData.Point3D endAsPoint = BlockData.Point3D.ConvertFromFloat(builderProjEndPos);

				BlockData.Block.Type blockAtLocation;
				// Searches outward 1 to 4 cells along X, then Y, then Z at each distance, and
				// returns the first non-empty block. For example, with signs (+1, -1, 0), distance
				// 1 checks (x+1,y,z), (x,y-1,z) and (x,y,z).
				for (int r = 1; r < 5; r++)
				{
					blockAtLocation = BlockData.LevelData.Current.Get(endAsPoint.X + signX*r, endAsPoint.Y, endAsPoint.Z);
					if (blockAtLocation != BlockData.Block.Type.Empty)
						return blockAtLocation;

					blockAtLocation = BlockData.LevelData.Current.Get(endAsPoint.X, endAsPoint.Y + signY*r, endAsPoint.Z);
					if (blockAtLocation != BlockData.Block.Type.Empty)
						return blockAtLocation;

					blockAtLocation = BlockData.LevelData.Current.Get(endAsPoint.X, endAsPoint.Y, endAsPoint.Z + signZ*r);
					if (blockAtLocation != BlockData.Block.Type.Empty)
						return blockAtLocation;
				}
				
				return BlockData.Block.Type.T10black;
			}
		}
	}
}
