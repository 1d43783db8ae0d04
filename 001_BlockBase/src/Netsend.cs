/*
 * Builds and sends game packets over the local network gamer. Send writes the packed message id,
 * an optional timestamp and a message-specific payload, then sends it in order for timestamped
 * sync types and reliably otherwise. RegisterLocalProjectile_Parallel, which may run on another
 * thread, stores the latest local shot under a lock. SendSyncInfo, called from the update, sends
 * that pending shot, the periodic Sync or LevelLoaded packet, and the score.
 */
using System;
using Maximinus;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;
using Maximinus.Networking;
using static BlockBase.SpecialBlocks;
using Microsoft.Xna.Framework.GamerServices;
using BlockData;

namespace BlockBase
{
    public class NetSend
    {
        /// <summary>
        /// A single writer is reused by every Send call; each packet is written into it and handed
        /// to SendData.
        /// </summary>
        static PacketWriter packetWriter = new PacketWriter();

        /// <summary>
        /// This class holds a single pending projectile: a second registration before SendSyncInfo
        /// runs replaces the first.
        /// </summary>
        public class ProjectileToSyncT
        {
            public bool NeedsSyncing;

            public Vertex.Type Type;
            public Vector3 InitPos;
            public Vector3 InitDirection;
            public float StartTime;

            /// <summary>
            /// Only cannon and builder projectiles have a message id; any other type throws when
            /// the packet is being sent.
            /// </summary>
            public NetCallbacks.MessageID MessageID
            {
                get
                {
                    switch (Type)
                    {
                        case Vertex.Type.CannonProjectile: return NetCallbacks.MessageID.ProjectileCannon;
                        case Vertex.Type.BuilderProjectile: return NetCallbacks.MessageID.ProjectileBuilder;
                        default: throw new NotSupportedException();
                    }
                }
            }
        }
        static ProjectileToSyncT ProjectileToSync = new ProjectileToSyncT();

        public static void Send(NetCallbacks.MessageID messageID)
        { Send(messageID, null); }
        /// <summary>
        /// A null recipient sends to every gamer in the session; otherwise the packet goes to that
        /// gamer only.
        /// </summary>
        public static void Send(NetCallbacks.MessageID messageID, NetworkGamer recipient)
        {
            // Spectators never send movement sync, death acknowledgements or projectiles, but may
            // still send scores, settings and load status.
            if (Player.LocalPlayer.NetPlayer.IsSpectator)
                switch (messageID)
                {
                    case NetCallbacks.MessageID.Sync:
                    case NetCallbacks.MessageID.ACKdeath:
                    case NetCallbacks.MessageID.ProjectileBuilder:
                    case NetCallbacks.MessageID.ProjectileCannon:
                    return;
                }

            // During the intro, only the custom setting query and answer are sent.
            if (Updates.IsIntro && (messageID != NetCallbacks.MessageID.CustomSettingQuery && messageID != NetCallbacks.MessageID.CustomSettingAnswer)) return;

            packetWriter.Write(NetMovementSync.PackMessageID(messageID));

            // The timestamp is written only for message types that NetReceive treats as
            // timestamped, in-order and unreliable, and the same test picks InOrder below.
            if (NetReceive.PacketTypeHasSyncInfoAndIsInOrderNotReliable(messageID))
                packetWriter.Write((Single)Updates.Time.CurrentTime);

            switch (messageID)
            {
                case NetCallbacks.MessageID.CustomSettingQuery:
                case NetCallbacks.MessageID.CustomSettingAnswer:
                    packetWriter.Write(MenusBlock.Garage.ColorChosenAsByte);
                    // The value 52 is sent with the colour, the same sub-version the host puts in
                    // the session properties.
                    packetWriter.Write((byte)52);
                    break;

                case NetCallbacks.MessageID.Sync:
                    NetMovementSync.Write(packetWriter);
                    break;

                case NetCallbacks.MessageID.ACKdeath:
                    packetWriter.Write((Single)Updates.Time.CurrentTime);
                    // The killer is sent as a gamer Id. With no killer index, the player's own Id
                    // is sent instead.
                    byte? killerLocalIndex = Player.LocalPlayer.Movement.DeathKillerLocalIndex;
                    packetWriter.Write(!killerLocalIndex.HasValue ? Player.LocalPlayer.NetPlayer.NetGamer.Id : Player.Instances[killerLocalIndex.Value].NetPlayer.NetGamer.Id);
                    break;

                case NetCallbacks.MessageID.Score:
                    // Kills and deaths are cast to 16 bits, so values above 65535 wrap.
                    packetWriter.Write((UInt16)Player.LocalPlayer.NetPlayer.Kills);
                    packetWriter.Write((UInt16)Player.LocalPlayer.NetPlayer.Deaths);
                    break;

                case NetCallbacks.MessageID.ProjectileBuilder:
                case NetCallbacks.MessageID.ProjectileCannon:
                    packetWriter.Write(ProjectileToSync.InitPos);
                    packetWriter.Write(ProjectileToSync.InitDirection);
                    packetWriter.Write(ProjectileToSync.StartTime);
                    break;
            }

            SendDataOptions sendDataOptions = NetReceive.PacketTypeHasSyncInfoAndIsInOrderNotReliable(messageID) ? SendDataOptions.InOrder : SendDataOptions.Reliable;
            if (recipient != null)
                Maximinus.Networking.Utils.LocalNetworkGamer.SendData(packetWriter, sendDataOptions, recipient);
            else
                Maximinus.Networking.Utils.LocalNetworkGamer.SendData(packetWriter, sendDataOptions);
        }

        /// <summary>
        /// The lock covers the send, so a projectile registered on another thread cannot change the
        /// fields while they are being written.
        /// </summary>
        public static void SendSyncInfo()
        {
            lock (ProjectileToSync)
                if (ProjectileToSync.NeedsSyncing)
                {
                    Send(ProjectileToSync.MessageID);
                    ProjectileToSync.NeedsSyncing = false;
                }

            // Every FrameBetweenSyncPackets frames, a playing peer sends Sync and a loading peer
            // sends LevelLoaded once its level and load screen are finished.
            if (Maximinus.MaximinusGame.CurrentFrame % Maximinus.Networking.Utils.FrameBetweenSyncPackets == 0)
                if (NetGame.State == NetGame.StateT.Playing)
                    Send(NetCallbacks.MessageID.Sync);
                else if (NetGame.State == NetGame.StateT.Loading && !LoadScreen.Enabled && !LevelData.Loading)
                    Send(NetCallbacks.MessageID.LevelLoaded);

            Player.LocalPlayer.NetPlayer.SendScoreIfChanged();
        }

        /// <summary>
        /// Registration is skipped outside network games, so nothing is queued in single-player.
        /// </summary>
        public static void RegisterLocalProjectile_Parallel(Vertex.Type type, Vector3 initPos, Vector3 initDirection, float startTime)
        {
            if (!NetGame.IsNetworkGame) return;

            lock (ProjectileToSync)
            {
                ProjectileToSync.Type = type;
                ProjectileToSync.InitPos = initPos;
                ProjectileToSync.InitDirection = initDirection;
                ProjectileToSync.StartTime = startTime;

                ProjectileToSync.NeedsSyncing = true;
            }
        }

    }
}
